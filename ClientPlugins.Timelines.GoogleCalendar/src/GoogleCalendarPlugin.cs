/*
 * Wires the Google Calendar timeline into the ManicTime plugin host, which constructs this
 * [Plugin] class with its dependencies. The constructor builds one timeline type that allows
 * several instances and registers it together with a factory that creates GoogleCalendarTimeline
 * objects. It also registers a source type with a help topic, the add-timeline wizard view model
 * factory, the day view loader and the activity fetcher. The same translation key supplies the
 * display name of both the timeline type and the source type.
 */
using System;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.GoogleCalendar
{
	[Plugin]
	public class GoogleCalendarPlugin
	{
		/// <summary>
		/// Both type names hold the same string, and the registrations below are keyed by one or
		/// the other, so they must be changed together.
		/// </summary>
		public const string SourceTypeName = "ManicTime/GoogleCalendar";
		public const string TimelineTypeName = "ManicTime/GoogleCalendar";
		private const string GoogleCalendarPluginNameTranslationKey = "ManicTime.Plugin.GoogleCalendar.Name";

		/// <summary>
		/// Registers the timeline type, its factory, source type, wizard, loader and fetcher.
		/// </summary>
		public GoogleCalendarPlugin(
			ITranslator translator,
			ITimelineTypeRegistry timelineTypeRegistry,
			ISourceTypeRegistry sourceTypeRegistry,
			PluginContext pluginContext,
			GoogleCalendarDayViewLoader loader,
			Func<AddGoogleCalendarTimelineViewModel> createAddGoogleCalendarTimelineViewModel,
			GoogleCalendarActivityFetcher googleCalendarActivityFetcher)
		{
			var tt = new TimelineType(
				pluginContext.Spec,
				TimelineTypeName,
				() => translator.GetTranslation(GoogleCalendarPluginNameTranslationKey))
				.WithAllowMultipleInstances(true);

			timelineTypeRegistry.RegisterTimeline(tt);
			// The factory runs for each new timeline, and each instance shares the registered
			// TimelineType and takes its default display name from that type.
			timelineTypeRegistry.RegisterTimelineFactory(TimelineTypeName, () => new GoogleCalendarTimeline(
				tt,
				TimelineTypeName,
				GoogleCalendarPluginNameTranslationKey,
				t => t.TimelineType.GetDefaultDisplayName()));

			sourceTypeRegistry.RegisterSourceType(new SourceType(
				SourceTypeName,
				() => translator.GetTranslation(GoogleCalendarPluginNameTranslationKey),
				0)
				.WithHelpTopic(WebTopics.HelpAddGoogleTimeline));

			sourceTypeRegistry.RegisterAddTimelineViewModelFactory(
				SourceTypeName,
				createAddGoogleCalendarTimelineViewModel);

			sourceTypeRegistry.RegisterDayViewLoader(TimelineTypeName, loader);
			sourceTypeRegistry.RegisterActivityFetcher(TimelineTypeName, googleCalendarActivityFetcher);
		}
	}
}
