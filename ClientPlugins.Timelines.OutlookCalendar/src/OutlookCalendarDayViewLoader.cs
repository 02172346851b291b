/*
 * Loads calendar events for a day view on a worker thread, so BeginLoad returns at once and
 * results arrive only through the callback. Each timeline is imported for the whole requested
 * range and reported on its own, so the callback runs once per timeline, off the calling thread,
 * with a one-entry dictionary. A failing timeline is logged and reported with a null result and
 * its exception while the remaining timelines still load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarDayViewLoader : IDayViewLoader
{
    private readonly ITimelineEntityFactory timelineEntityFactory;
    private readonly GlobalAppSettings globalAppSettings;

    public OutlookCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
    {
        this.timelineEntityFactory = timelineEntityFactory;
        this.globalAppSettings = globalAppSettings;
    }

    public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception?> onLoadComplete)
    {
        ThreadHelper.QueueUserWorkItem(() =>
        {
            try
            {
                foreach (var timeline in timelinesWithTimestamps.Keys)
                {
                    // The cast sits outside the inner try, so a timeline of another type escapes
                    // to the outer handler and ends the loop.
                    var t = (OutlookCalendarTimeline)timeline;

                    try
                    {
                        var events = OutlookCalendarImporter.GetEvents
                        (
                            t.OutlookCalendars,
                            t.UseCategories,
                            () => timelineEntityFactory.Create<Group>(t),
                            () => timelineEntityFactory.Create<Activity>(t),
                            fromLocalTime,
                            toLocalTime,
                            globalAppSettings.GetSnapshot().GetDayStartShift()
                        );

                        // The folder list is empty here; only the imported events are returned.
                        onLoadComplete.Invoke
                        (
                            new[] { timeline }.ToDictionary(x => x, _ => new DayViewLoadResult(events, Array.Empty<Finkit.ManicTime.Plugins.Folders.Folder>(), null)),
                            null
                        );
                    }
                    catch (Exception ex)
                    {
                        ApplicationLog.WriteError(ex);
                        onLoadComplete.Invoke(new[] { timeline }.ToDictionary(x => x, _ => (DayViewLoadResult)null!), ex);
                    }
                }
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);

                // Reports every timeline with a null result and the exception, including any
                // already delivered, since the loop stops at this point.
                onLoadComplete.Invoke(timelinesWithTimestamps.Keys.ToDictionary(x => x, _ => (DayViewLoadResult)null!), ex);
            }
        });
    }
}
