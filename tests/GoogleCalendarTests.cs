using ClientPlugins.Timelines.GoogleCalendar;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Shared.DayStartShifting;
using Google.Apis.Calendar.v3.Data;

namespace Tests;

public class GoogleCalendarTests
{
    private const string TypeName = GoogleCalendarPlugin.TimelineTypeName;

    /// <summary>A Google timeline whose stored token is fresh, so no sign-in is needed.</summary>
    private static GoogleCalendarTimeline Timeline(TestHost host, string accessToken = "test-token", params string[] calendars)
    {
        _ = TestCalendarServer.Url;
        var timeline = (GoogleCalendarTimeline)host.Host.TimelineTypes.Create(TypeName, TypeName);
        timeline.CalendarsToShow = calendars.Length == 0 ? ["work", "holidays"] : calendars;
        var tokens = Path.Combine(host.DataDir, "Plugins", "ClientPlugins.Timelines.GoogleCalendar");
        Directory.CreateDirectory(tokens);
        File.WriteAllText(Path.Combine(tokens, "Google.Apis.Auth.OAuth2.Responses.TokenResponse-" + timeline.TimelineKey),
            $$"""{ "access_token": "{{accessToken}}", "token_type": "Bearer", "expires_in": 3153600000, "IssuedUtc": "{{DateTime.UtcNow:O}}" }""");
        return timeline;
    }

    private static string Line(Activity a) => $"{a.StartTime:MM-dd HH:mm}-{a.EndTime:MM-dd HH:mm} {a.Group!.DisplayName} {a.DisplayName}{(a.IsActive ? "" : " inactive")}";

    private static DateOnly Day(int day) => new(2026, 12, day);

    [Fact]
    public void PluginRegistersTimelineTypeFactoryLoaderFetcherAndWizard()
    {
        using var host = new TestHost();
        Assert.IsType<GoogleCalendarTimeline>(host.Host.TimelineTypes.Create(TypeName, TypeName));
        Assert.IsType<GoogleCalendarDayViewLoader>(host.Host.SourceTypes.DayViewLoaders[TypeName]);
        Assert.IsType<GoogleCalendarActivityFetcher>(host.Host.SourceTypes.ActivityFetchers[TypeName]);
        var wizard = Assert.IsType<AddGoogleCalendarTimelineViewModel>(host.Host.SourceTypes.AddTimelineViewModelFactories[GoogleCalendarPlugin.SourceTypeName]());

        // Editing a timeline whose calendar list can't be read shows the error.
        wizard.State = new TimelineEditorWizardState { EditedTimeline = Timeline(host, accessToken: "") };
        using var shown = new ManualResetEventSlim();
        wizard.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(wizard.Error)) shown.Set(); };
        Task.Run(() => wizard.OnViewLoaded(false));
        Assert.True(shown.Wait(TimeSpan.FromSeconds(30)));
        Assert.NotNull(wizard.Error);
        Assert.False(wizard.ConnectionSuccessful);
    }

    [Fact]
    public void DayViewGroupsShownCalendarsAndClipsEvents()
    {
        using var host = new TestHost();
        var (result, error) = host.Host.LoadDayView(Timeline(host), new DateTime(2026, 12, 8, 0, 0, 0), new DateTime(2026, 12, 9, 0, 0, 0));
        Assert.Null(error);
        Assert.Equal(["12-08 22:00-12-09 00:00 Work Late release", "12-08 10:00-12-08 11:00 Work Review", "12-08 00:00-12-09 00:00 Holidays Day off inactive"],
            result!.Activities.Select(Line));
        Assert.Equal(0xac725e, result.Activities[0].Group!.Color);
        Assert.Equal(0x7bd148, result.Activities[2].Group!.Color);

        // An all-day event that covers only part of the range is left out.
        var (twoDays, _) = host.Host.LoadDayView(Timeline(host, calendars: "holidays"), new DateTime(2026, 12, 7), new DateTime(2026, 12, 9));
        Assert.Empty(twoDays!.Activities);
    }

    [Fact]
    public void FetchGivesNewestDayFirstEachDayLatestEndFirst()
    {
        using var host = new TestHost();
        var activities = host.Host.FetchActivities(Timeline(host), Day(7), Day(8));
        Assert.Equal([
            "12-08 22:00-12-09 00:00 Work Late release", "12-08 00:00-12-09 00:00 Holidays Day off inactive", "12-08 10:00-12-08 11:00 Work Review",
            "12-07 13:00-12-07 15:00 Work Planning", "12-07 09:00-12-07 09:15 Work Standup (Room 1)"], activities.Select(Line));
    }

    [Fact]
    public void AllDayFilterFollowsDayStartShift()
    {
        using var host = new TestHost((WindowsDayStartShiftHelper.DayStartShiftKey, "04:00"));
        var timeline = Timeline(host, calendars: "holidays");
        Assert.Equal(["12-08 04:00-12-09 04:00 Holidays Day off inactive"], host.Host.FetchActivities(timeline, Day(8), Day(8)).Select(Line));

        // From midnight, under a 4-hour shift, the range starts on the day before the event.
        var (result, _) = host.Host.LoadDayView(timeline, new DateTime(2026, 12, 8), new DateTime(2026, 12, 9));
        Assert.Empty(result!.Activities);
    }

    [Fact]
    public void LoaderReportsTheTimelineWithItsErrorWhenTheServerRefuses()
    {
        using var host = new TestHost();
        var (result, error) = host.Host.LoadDayView(Timeline(host, accessToken: ""), new DateTime(2026, 12, 8), new DateTime(2026, 12, 9));
        Assert.Null(result);
        Assert.NotNull(error);
    }

    [Fact]
    public void GoogleEventsTimedAndAllDay()
    {
        var timed = CalendarEvent.FromGoogleEvent(new Event
        {
            Id = "e", Summary = "s", Location = "l",
            Start = new EventDateTime { DateTime = new DateTime(2026, 1, 2, 9, 0, 0) },
            End = new EventDateTime { DateTime = new DateTime(2026, 1, 2, 10, 0, 0) },
        });
        Assert.False(timed.IsAllDay);
        Assert.Equal((new DateTime(2026, 1, 2, 9, 0, 0), new DateTime(2026, 1, 2, 10, 0, 0)), (timed.StartTime, timed.EndTime));

        var allDay = CalendarEvent.FromGoogleEvent(new Event { Start = new EventDateTime { Date = "2026-01-02" }, End = new EventDateTime { Date = "2026-01-04" } });
        Assert.True(allDay.IsAllDay);
        Assert.Equal((new DateTime(2026, 1, 2), new DateTime(2026, 1, 4)), (allDay.StartTime, allDay.EndTime));
        Assert.Throws<FormatException>(() => CalendarEvent.FromGoogleEvent(new Event { Start = new EventDateTime { Date = "2.1.2026" }, End = new EventDateTime { Date = "2026-01-04" } }));
    }
}
