/*
 * Lazily lists a calendar timeline's activities one day at a time, newest day first. For each day
 * it asks the Outlook importer for that day's shifted window and yields the events sorted by end
 * time, latest first. Because the method is an iterator, no import runs until the caller
 * enumerates, and stopping early skips the older days.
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

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly GlobalAppSettings globalAppSettings;

        public OutlookCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.globalAppSettings = globalAppSettings;
        }

        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string? query, bool matchAdditionalData)
        {
            var timelineTyped = (OutlookCalendarTimeline)timeline;
            var shift = globalAppSettings.GetSnapshot().GetDayStartShift();

            // Counts down from endDate: with startDate 10 and endDate 12, days 12, 11 and 10 are
            // fetched in that order, and if startDate exceeds endDate nothing is yielded.
            var start = endDate;

            while (start >= startDate)
            {
                // Each window runs from this day's shifted start up to the next day's shifted
                // start.
                var events = OutlookCalendarImporter.GetEvents(
                    timelineTyped.OutlookCalendars,
                    timelineTyped.UseCategories,
                    () => timelineEntityFactory.Create<Group>(timelineTyped),
                    () => timelineEntityFactory.Create<Activity>(timelineTyped),
                    start.AsStartDateTime(shift),
                    (start + 1).AsStartDateTime(shift),
                    shift
                );

                foreach (var activity in events.OrderByDescending(a => a.EndTime))
                {
                    yield return activity;
                }

                start--;
            }
        }
    }
}
