/*
 * Holds two extra timeline settings, a group color and the names of calendars to show, in the base
 * class's Properties dictionary keyed by each property's own name. Reads go through
 * GetPropertyValueOrDefault, and the constructor passes all its arguments to the base class
 * unchanged.
 */
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarTimeline : Timeline
    {
        public int GroupColor
        {
            get { return GetPropertyValueOrDefault<int>(nameof(GroupColor)); }
            // Because the key comes from nameof, the setter and getter always share one key, and
            // renaming the property also renames the stored key.
            set { Properties[nameof(GroupColor)] = value; }
        }
        public string[] CalendarsToShow
        {
            get { return GetPropertyValueOrDefault<string[]>(nameof(CalendarsToShow)); }
            set { Properties[nameof(CalendarsToShow)] = value; }
        }
        public GoogleCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, System.Func<Finkit.ManicTime.Plugins.Timelines.Timeline, string> getDefaultDisplayName) 
            : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}
