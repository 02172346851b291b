using ClientPlugins.Timelines.OutlookCalendar;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;

namespace Tests;

public class OutlookCalendarTests
{
    private const string TypeName = OutlookCalendarPlugin.TimelineTypeName;

    [Fact]
    public void PluginRegistersTimelineTypeFactoryLoaderFetcherAndWizard()
    {
        using var host = new TestHost();
        Assert.True(host.Host.TimelineTypes.TimelineTypes.ContainsKey(TypeName));
        var timeline = Assert.IsType<OutlookCalendarTimeline>(host.Host.TimelineTypes.Create(TypeName, OutlookCalendarPlugin.SourceTypeName));
        Assert.Same(host.Host.TimelineTypes.TimelineTypes[TypeName], timeline.TimelineType);
        Assert.IsType<OutlookCalendarDayViewLoader>(host.Host.SourceTypes.DayViewLoaders[TypeName]);
        Assert.IsType<OutlookCalendarActivityFetcher>(host.Host.SourceTypes.ActivityFetchers[TypeName]);
        Assert.IsType<AddOutlookCalendarSourceTimelineViewModel>(host.Host.SourceTypes.AddTimelineViewModelFactories[OutlookCalendarPlugin.SourceTypeName]());
        Assert.NotNull(host.Host.SourceTypes.SourceTypes[OutlookCalendarPlugin.SourceTypeName].HelpTopic);
    }

    [Fact]
    public void LoaderReportsEachTimelineWithItsErrorWhenOutlookCannotBeReached()
    {
        using var host = new TestHost();
        var timelines = new[] { host.Host.TimelineTypes.Create(TypeName, TypeName), host.Host.TimelineTypes.Create(TypeName, TypeName) };
        var calls = new List<(Dictionary<Timeline, DayViewLoadResult> results, Exception? error)>();
        using var done = new CountdownEvent(2);
        host.Host.SourceTypes.DayViewLoaders[TypeName].BeginLoad(timelines.ToDictionary(t => t, t => new object()),
            DateTime.Today, DateTime.Today.AddDays(1), (results, error) => { lock (calls) calls.Add((results, error)); done.Signal(); });
        Assert.True(done.Wait(TimeSpan.FromSeconds(30)));
        Assert.Equal(timelines, calls.Select(c => c.results.Keys.Single()));
        Assert.All(calls, c => Assert.NotNull(c.error));
        Assert.All(calls, c => Assert.Null(c.results.Values.Single()));

        Assert.ThrowsAny<Exception>(() => host.Host.FetchActivities(timelines[0], DateOnly.FromDateTime(DateTime.Today), DateOnly.FromDateTime(DateTime.Today)));
    }

    [Fact]
    public void OutlookColorsMapWithinTheirRange()
    {
        Assert.Equal(0xFFFFFF, OutlookGroups.MapOutlookColorToColor(0));
        Assert.Equal(0xFF8080, OutlookGroups.MapOutlookColorToColor(1));
        Assert.Equal(0x808000, OutlookGroups.MapOutlookColorToColor(25));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(26));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(-1));
    }

    [Fact]
    public void GroupIsTheFirstKnownCategoryElseTheDefault()
    {
        var groups = new OutlookGroups();
        Assert.ThrowsAny<Exception>(() => groups.GetGroup("Work"));

        var work = new Group { DisplayName = "Work" };
        var home = new Group { DisplayName = "Home" };
        groups.Add(work);
        groups.Add(home);
        var calendar = new Group { DisplayName = "Calendar" };
        groups.SetDefaultGroup(calendar);

        Assert.Same(home, groups.GetGroup("Home, Work"));
        Assert.Same(calendar, groups.GetGroup("Travel, Home"));
        Assert.Same(calendar, groups.GetGroup(null));
        Assert.Same(calendar, groups.GetGroup(""));

        var other = new Group { DisplayName = "Other" };
        groups.SetDefaultGroup(other);
        Assert.DoesNotContain(calendar, groups);
        Assert.Same(other, groups.GetGroup("Unknown"));
    }
}
