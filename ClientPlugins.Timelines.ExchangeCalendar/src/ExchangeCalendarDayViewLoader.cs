/*
 * Loads Office 365 calendar events for a day view on a worker thread and reports them through a
 * callback. Each timeline is fetched separately over the same date range. The callback runs once
 * per timeline with a single-entry dictionary, so the caller receives results one timeline at a
 * time rather than in one batch. Failures are caught per timeline, so a failing fetch still lets
 * the remaining timelines load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly Office365Credentials _credentials;
        private readonly Office365CalendarService _office365CalendarService;
        private readonly IPE _ipe;
        private readonly GlobalAppSettings _globalAppSettings;

        public ExchangeCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials, Office365CalendarService office365CalendarService, IPE ipe, GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _credentials = credentials;
            _office365CalendarService = office365CalendarService;
            _ipe = ipe;
            _globalAppSettings = globalAppSettings;
        }

        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            // BeginLoad returns at once, and onLoadComplete runs on the queued work item's thread
            // rather than the calling thread.
            ThreadHelper.QueueUserWorkItem(() =>
            {
                // With no timelines the callback still fires once, here with an empty dictionary,
                // because the loop below would otherwise never call it.
                if (timelinesWithTimestamps.Count == 0)
                {
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult)null), null);
                    return;
                }

                // One callback per timeline, with that timeline's own events.
                foreach (var timeline in timelinesWithTimestamps.Keys)
                {
                    try
                    {
                        // Only the day ids of fromLocalTime and toLocalTime reach the conversion,
                        // so their time of day is discarded. For example, 09:30 and 17:00 on the
                        // same day yield equal start and end values.
                        var activities = _office365CalendarService.GetCalendarEvents(timeline, () => _timelineEntityFactory.Create<Group>(timeline), () => _timelineEntityFactory.Create<Activity>(timeline), _credentials, (int) TimeHelper.ToStartTime(fromLocalTime.AsDayId()), (int) TimeHelper.ToStartTime(toLocalTime.AsDayId()), string.Empty, _ipe, _globalAppSettings);
                        if (activities == null || activities.Count == 0)
                        {
                            // A null or empty result reports null for the timeline rather than an
                            // empty DayViewLoadResult.
                            onLoadComplete(new[] { timeline }.ToDictionary(a => a, a => (DayViewLoadResult)null), null);
                            continue;
                        }
                        // The array is built once here and captured by the lambda below, so the
                        // result holds a fixed copy of the list.
                        var activityArray = activities.ToArray();
                        onLoadComplete(new[] { timeline }.ToDictionary(a => a, _ => new DayViewLoadResult(activityArray, new Folder[0], null)), null);
                    }
                    catch (Exception ex)
                    {
                        // A failed timeline is reported with a null result and its exception.
                        onLoadComplete(new[] { timeline }.ToDictionary(a => a, a => (DayViewLoadResult)null), ex);
                    }
                }
            });
        }
    }
}
