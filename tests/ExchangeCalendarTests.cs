using ClientPlugins.Timelines.ExchangeCalendar;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.DayStartShifting;
using Microsoft.Extensions.DependencyInjection;

namespace Tests;

public class ExchangeCalendarTests
{
    private const string TypeName = ExchangeCalendarLoaderPluginConstants.TimelineTypeName;

    private static TestHost Host(params (string, object)[] settings)
        => new([(Office365CalendarService.CalendarViewAddressKey, TestCalendarServer.CalendarViewAddress), .. settings]);

    private static ExchangeCalendarTimeline Timeline(TestHost host, string? validUntilUtc = "2099-01-01T00:00:00Z")
    {
        var timeline = (ExchangeCalendarTimeline)host.Host.TimelineTypes.Create(TypeName, TypeName);
        if (validUntilUtc != null)
        {
            timeline.AccessToken = "test-token";
            timeline.ValidUntilUtc = validUntilUtc;
            timeline.SerializedTokenCache = [];
        }

        return timeline;
    }

    private static string Line(Activity a) => $"{a.StartTime:MM-dd HH:mm}-{a.EndTime:MM-dd HH:mm} {a.Group!.DisplayName} {a.DisplayName}{(a.IsActive ? "" : " inactive")}";

    [Fact]
    public void PluginRegistersTimelineTypeFactoryLoaderFetcherAndWizard()
    {
        using var host = Host();
        Assert.IsType<ExchangeCalendarTimeline>(host.Host.TimelineTypes.Create(TypeName, TypeName));
        Assert.IsType<ExchangeCalendarDayViewLoader>(host.Host.SourceTypes.DayViewLoaders[TypeName]);
        Assert.IsType<ExchangeCalendarActivityFetcher>(host.Host.SourceTypes.ActivityFetchers[TypeName]);
        Assert.IsType<AddExchangeCalendarSourceTimelineViewModel>(host.Host.SourceTypes.AddTimelineViewModelFactories[TypeName]());
        Assert.Equal("Resources/ExchangeCalendar/exchange_icon_32.png", host.Host.SourceTypes.SourceTypes[TypeName].Icon32Path);
        Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, "Resources/ExchangeCalendar/exchange_icon_32.png")));
    }

    [Fact]
    public void DayViewMapsAndClipsEventsOfOneGroup()
    {
        using var host = Host();
        var (result, error) = host.Host.LoadDayView(Timeline(host), new DateTime(2026, 12, 7, 10, 0, 0), new DateTime(2026, 12, 7, 20, 0, 0));
        Assert.Null(error);
        Assert.Equal([
            "12-07 09:00-12-07 09:15 exchange-calendar Standup @ Room 1 (Team,Daily)",
            "12-07 16:00-12-07 17:30 exchange-calendar Call",
            "12-07 00:00-12-07 01:00 exchange-calendar Early"], result!.Activities.Select(Line));
        Assert.Equal(0x4d94ff, result.Activities[0].Group!.Color);

        // An all-day event is kept only where it starts at the range's shifted start.
        var (day8, _) = host.Host.LoadDayView(Timeline(host), new DateTime(2026, 12, 8, 12, 0, 0), new DateTime(2026, 12, 8, 13, 0, 0));
        Assert.Equal(["12-08 00:00-12-09 00:00 exchange-calendar Conference @ Berlin inactive", "12-08 23:00-12-09 00:00 exchange-calendar Night deploy"],
            day8!.Activities.Select(Line));

        // Two timelines: one callback each, with that timeline's own result.
        var timelines = new[] { Timeline(host), Timeline(host) };
        var calls = new List<Dictionary<Timeline, DayViewLoadResult>>();
        using var done = new CountdownEvent(2);
        host.Host.SourceTypes.DayViewLoaders[TypeName].BeginLoad(timelines.ToDictionary(t => (Timeline)t, t => new object()),
            new DateTime(2026, 12, 7, 10, 0, 0), new DateTime(2026, 12, 7, 20, 0, 0), (results, _) => { lock (calls) calls.Add(results); done.Signal(); });
        Assert.True(done.Wait(TimeSpan.FromSeconds(30)));
        Assert.Equal(timelines, calls.Select(c => c.Keys.Single()));
        Assert.All(calls, c => Assert.Equal(3, c.Values.Single().Activities.Length));
    }

    [Fact]
    public void FetchOverSeveralDaysIsByEndTime()
    {
        using var host = Host();
        var activities = host.Host.FetchActivities(Timeline(host), new DateOnly(2026, 12, 7), new DateOnly(2026, 12, 8));
        Assert.Equal(["Early", "Standup @ Room 1 (Team,Daily)", "Call", "Night deploy"], activities.Select(a => a.DisplayName));
        Assert.Equal(new DateTime(2026, 12, 9), activities[^1].EndTime);
    }

    [Fact]
    public void AllDayEventUnderDayStartShiftAndMissingCredentials()
    {
        using var host = Host((WindowsDayStartShiftHelper.DayStartShiftKey, "04:00"));
        var day8 = host.Host.FetchActivities(Timeline(host), new DateOnly(2026, 12, 8), new DateOnly(2026, 12, 8));
        Assert.Equal(["12-08 23:00-12-09 01:00 exchange-calendar Night deploy", "12-08 04:00-12-09 04:00 exchange-calendar Conference @ Berlin inactive"], day8.Select(Line));

        var error = Assert.ThrowsAny<Exception>(() => host.Host.FetchActivities(Timeline(host, validUntilUtc: null), new DateOnly(2026, 12, 8), new DateOnly(2026, 12, 8)));
        Assert.Contains("missing credentials", error.Message);
        var (_, loadError) = host.Host.LoadDayView(Timeline(host, validUntilUtc: null), new DateTime(2026, 12, 8), new DateTime(2026, 12, 9));
        Assert.Contains("missing credentials", loadError!.Message);
    }

    [Fact]
    public void CredentialsReadBackFromTimeline()
    {
        using var host = Host();
        var credentials = new Office365Credentials();
        var timeline = (ExchangeCalendarTimeline)host.Host.TimelineTypes.Create(TypeName, TypeName);
        timeline.ValidUntilUtc = "not a date";
        timeline.AccessToken = "token";
        timeline.SerializedTokenCache = [1, 255, 256, 513];
        credentials.SetGlobalCredentialsFromTimelineOptions(timeline);
        Assert.Equal(DateTimeOffset.MinValue, credentials.ValidUntilUtc);
        Assert.Equal(new byte[] { 1, 255, 0, 1 }, credentials.SerializedTokenCache);

        timeline.ValidUntilUtc = "2030-05-06T07:08:09.0000000+00:00";
        credentials.SetGlobalCredentialsFromTimelineOptions(timeline);
        Assert.Equal(new DateTimeOffset(2030, 5, 6, 7, 8, 9, TimeSpan.Zero), credentials.ValidUntilUtc);
    }

    [Fact]
    public void TokenExpiringWithinFiveMinutesIsRenewedAndSaved()
    {
        using var host = Host();
        var saved = host.Host.Services.GetRequiredService<TimelinesMessageClient>().SavedTimelines;
        var day = new DateOnly(2026, 12, 7);

        host.Host.FetchActivities(Timeline(host, DateTime.UtcNow.AddMinutes(30).ToString("o")), day, day);
        Assert.Empty(saved);

        var expiring = Timeline(host, DateTime.UtcNow.AddMinutes(4).ToString("o"));
        Assert.NotEmpty(host.Host.FetchActivities(expiring, day, day));
        Assert.Equal([expiring], saved);
        Assert.NotNull(expiring.Timestamp);
    }
}
