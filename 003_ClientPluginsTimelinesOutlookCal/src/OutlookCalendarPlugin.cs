using Finkit.ManicTime.Shared.Plugins;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    [Plugin]
    public class OutlookCalendarPlugin
    {
        const string NameTranslationKey = "ManicTime.Plugin.OutlookCalendar.Name";

        /// <summary>
        /// Source and timeline type names share the same string; each identifies a different
        /// registry, so they can diverge independently.
        /// </summary>
        public const string SourceTypeName = "ManicTime/OutlookCalendar";
        public const string TimelineTypeName = "ManicTime/OutlookCalendar";
    }
}
