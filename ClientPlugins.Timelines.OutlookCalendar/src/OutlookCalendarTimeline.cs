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
                // A missing or null stored value yields a new empty list that is written back, so
                // later additions to the returned list persist in Properties.
                var OutlookCalendars = GetPropertyValueOrDefault<List<OutlookCalendar>>("OutlookCalendars");
                if (OutlookCalendars == null)
                {
                    OutlookCalendars = this.OutlookCalendars = new List<OutlookCalendar>();
                }

                return OutlookCalendars;
            }
            // Stores the list reference itself; callers mutating it afterwards change the stored
            // settings.
            set => Properties["OutlookCalendars"] = value;
        }

        public bool UseCategories
        {
            get
            {
                // Read as a nullable bool so an absent setting can be told apart from an explicit
                // false.
                var UseCategories = GetPropertyValueOrDefault<bool?>("UseCategories");
                if (UseCategories == null)
                {
                    // Writes false back into Properties so the default is saved with the timeline.
                    this.UseCategories = (bool)(UseCategories = false);
                    return UseCategories.Value;
                }

                return UseCategories.Value;
            }
            set => Properties["UseCategories"] = value;
        }

        public OutlookCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
            : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}
