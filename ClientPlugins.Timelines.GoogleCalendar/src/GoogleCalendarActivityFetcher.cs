/*
 * Supplies Google Calendar activities for a range of day numbers, newest first, by fetching each
 * day's events from GoogleCalendarImporter separately and sorting them by end time, latest first.
 * The timeline is cast to GoogleCalendarTimeline for its key and calendar selection, and the
 * entity factory creates Group and Activity objects for that timeline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Time;

#nullable enable
namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarActivityFetcher : IActivityFetcher
{
  private readonly ITimelineEntityFactory timelineEntityFactory;

  private readonly GoogleCalendarImporter googleCalendarImporter;

  private readonly GlobalAppSettings globalAppSettings;

  public GoogleCalendarActivityFetcher(
    ITimelineEntityFactory timelineEntityFactory,
    GoogleCalendarImporter googleCalendarImporter,
    GlobalAppSettings globalAppSettings)
  {
    this.timelineEntityFactory = timelineEntityFactory;
    this.googleCalendarImporter = googleCalendarImporter;
    this.globalAppSettings = globalAppSettings;
  }

  public IEnumerable<Activity> Enumerate(
    Timeline timeline,
    int startDate,
    int endDate,
    string query,
    bool matchAdditionalData)
  {
    // Read once when enumeration starts, then used to set each day's bounds: day N covers
    // N.AsStartDateTime(shift) up to (N+1).AsStartDateTime(shift).
    DayStartShift shift = globalAppSettings.GetSnapshot(null, false).GetDayStartShift();
    // Counting down from endDate keeps the newest day first; if startDate exceeds endDate nothing
    // is yielded, and a day is fetched only when the caller reads that far.
    for (int day = endDate; day >= startDate; --day)
    {
      IOrderedEnumerable<Activity> source = googleCalendarImporter.GetEvents(((GoogleCalendarTimeline) timeline).TimelineKey, () => timelineEntityFactory.Create<Group>(timeline), () => timelineEntityFactory.Create<Activity>(timeline), ((GoogleCalendarTimeline) timeline).CalendarsToShow, day.AsStartDateTime(shift), (day + 1).AsStartDateTime(shift)).OrderByDescending(a => a.EndTime);
      foreach (Activity activity in source)
        yield return activity;
    }
  }
}
