/*
 * Timeline subclass that keeps its settings in the base Properties dictionary under string keys
 * instead of fields. Each getter treats a missing value as a default and writes that default back,
 * so the key exists after the first read.
 */
using System;
using System.Collections.Generic;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarTimeline : Timeline
    {
        public List<OutlookCalendar> OutlookCalendars
        {
            get
            {
                // Creating the empty list through the setter stores it, so later reads return the
                // same list and items added to it stay in Properties.
                var outlookCalendars = GetPropertyValueOrDefault<List<OutlookCalendar>>("OutlookCalendars");
                if (outlookCalendars == null)
                {
                    outlookCalendars = OutlookCalendars = new List<OutlookCalendar>();
                }

                return outlookCalendars;
            }
            set => Properties["OutlookCalendars"] = value;
        }

        public bool UseCategories
        {
            get
            {
                var useCategories = GetPropertyValueOrDefault<bool?>("UseCategories");
                if (useCategories == null)
                {
                    // Assigns false to the local and, through the setter, to Properties in one
                    // statement, so a missing flag reads as false from then on.
                    UseCategories = (bool)(useCategories = false);
                    return useCategories.Value;
                }

                return useCategories.Value;
            }
            set => Properties["UseCategories"] = value;
        }

        public OutlookCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
            : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}
