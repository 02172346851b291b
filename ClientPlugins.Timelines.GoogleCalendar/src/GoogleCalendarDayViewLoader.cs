/*
 * Loads Google Calendar events for day view timelines in a background work item and reports each
 * timeline through the callback as soon as its own load ends. Each result holds the importer's
 * events for the requested local time range, an empty folder array and null as its third argument.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;

#nullable enable
namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarDayViewLoader : IDayViewLoader
{
  private readonly ITimelineEntityFactory timelineEntityFactory;

  private readonly GoogleCalendarImporter googleCalendarImporter;

  public GoogleCalendarDayViewLoader(
    ITimelineEntityFactory timelineEntityFactory,
    GoogleCalendarImporter googleCalendarImporter)
  {
    this.timelineEntityFactory = timelineEntityFactory;
    this.googleCalendarImporter = googleCalendarImporter;
  }

  public void BeginLoad(
    Dictionary<Timeline, object> timelinesWithTimestamps,
    DateTime fromLocalTime,
    DateTime toLocalTime,
    Action<Dictionary<Timeline, DayViewLoadResult?>, Exception?> onLoadComplete)
  {
    // BeginLoad returns at once, and onLoadComplete is invoked from the queued work item rather
    // than from the caller's thread.
    ThreadHelper.QueueUserWorkItem(() =>
    {
      try
      {
        foreach (Timeline timeline in timelinesWithTimestamps.Keys)
        {
          try
          {
            // Each call passes a one-entry dictionary, so the callback fires once per timeline
            // instead of once for the whole batch.
            onLoadComplete(new[] { timeline }.ToDictionary<Timeline, Timeline, DayViewLoadResult?>(a => a, a => new DayViewLoadResult(googleCalendarImporter.GetEvents(((GoogleCalendarTimeline) a).TimelineKey, () => timelineEntityFactory.Create<Group>(timeline), () => timelineEntityFactory.Create<Activity>(timeline), ((GoogleCalendarTimeline) a).CalendarsToShow, fromLocalTime, toLocalTime), new Folder[0], null)), null);
          }
          catch (Exception ex)
          {
            // A failing timeline is reported with a null result and its exception, and the loop
            // goes on to the remaining timelines.
            onLoadComplete(new[] { timeline }.ToDictionary<Timeline, Timeline, DayViewLoadResult?>(a => a, a => null), ex);
          }
        }
      }
      catch (Exception ex)
      {
        // Reached only for errors outside the per-timeline handling, and every timeline is then
        // reported as null with that exception.
        onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary<Timeline, Timeline, DayViewLoadResult?>(a => a, a => null), ex);
      }
    });
  }
}
