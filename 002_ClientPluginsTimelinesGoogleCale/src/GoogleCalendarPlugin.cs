using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;

namespace ClientPlugins.Timelines.GoogleCalendar
{
	[Plugin]
	public class GoogleCalendarPlugin
	{
		/// <summary>
		/// Source and timeline type names are the same string; code that matches one against the
		/// other depends on that.
		/// </summary>
		public const string SourceTypeName = "ManicTime/GoogleCalendar";
		public const string TimelineTypeName = "ManicTime/GoogleCalendar";
		private const string GoogleCalendarPluginNameTranslationKey = "ManicTime.Plugin.GoogleCalendar.Name";
	}
}
