/*
 * Supplies a timeline's activities from the Office 365 calendar service, using the injected
 * credentials and settings, and returns them sorted by end time. The entity factory is passed to
 * the service as two callbacks, so each group and activity the service builds is created for the
 * requested timeline.
 */
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly Office365Credentials _credentials;
        private readonly Office365CalendarService _office365CalendarService;
        private readonly IPE _ipe;
        private readonly GlobalAppSettings _globalAppSettings;

        public ExchangeCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials, Office365CalendarService office365CalendarService, IPE ipe, GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _credentials = credentials;
            _office365CalendarService = office365CalendarService;
            _ipe = ipe;
            _globalAppSettings = globalAppSettings;
        }

        /// <summary>
        /// Because this is an iterator, no calendar request is made until the caller starts
        /// enumerating. OrderBy then buffers and sorts the whole result before the first activity
        /// is yielded, so events with equal end times keep the service's order.
        /// </summary>
        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, bool matchAdditionalData)
        {
            foreach (var exchangeEvent in _office365CalendarService.GetCalendarEvents(timeline, () => _timelineEntityFactory.Create<Group>(timeline), () => _timelineEntityFactory.Create<Activity>(timeline), _credentials, startDate, endDate, string.Empty, _ipe, _globalAppSettings).OrderBy(a => a.EndTime))
            {
                yield return exchangeEvent;
            }
        }
    }
}
