/*
 * Registers the Exchange calendar timeline with the client when the plugin is constructed. All
 * registrations share one type name, so the timeline type and its factories, the source type and
 * its add-timeline view model factory, the day view loader and the activity fetcher stay linked.
 * The dependencies come in through the constructor, and the constructor only performs
 * registration.
 */
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using System;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
	[Plugin]
	public class ExchangeCalendarPlugin
	{
		private const string NameTranslationKey = "ManicTime.Plugin.ExchangeCalendar.Name";

		/// <summary>
		/// Every registry call uses the same type name. A mismatch would leave the timeline without
		/// its loader, fetcher or view model.
		/// </summary>
		public ExchangeCalendarPlugin(
			ITranslator translator,
			ITimelineTypeRegistry timelineTypeRegistry,
			ISourceTypeRegistry sourceTypeRegistry,
			PluginContext pluginContext,
			ExchangeCalendarDayViewLoader loader,
			Func<AddExchangeCalendarSourceTimelineViewModel> createAddExchangeCalendarSourceTimelineViewModel,
			ExchangeCalendarActivityFetcher exchangeCalendarActivityFetcher)
		{
			const string timelineTypeName = "ManicTime/ExchangeCalendar";

			var tt = new TimelineType(
				pluginContext.Spec,
				timelineTypeName,
				() => translator.GetTranslation(NameTranslationKey))
				.WithAllowMultipleInstances(true);

			timelineTypeRegistry.RegisterTimeline(tt);
			// Each new timeline instance is created with the shared timeline type and the
			// translation key used for its name.
			timelineTypeRegistry.RegisterTimelineFactory(timelineTypeName, () => new ExchangeCalendarTimeline(
				tt,
				"ManicTime/ExchangeCalendar",
				NameTranslationKey,
				t => t.TimelineType.GetDefaultDisplayName()));
			timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(
				timelineTypeName,
				() => new SingleGroupActivity());

			// The translated name and description are supplied as delegates, so each is looked up
			// when it is needed rather than once here.
			sourceTypeRegistry.RegisterSourceType(new SourceType(
				timelineTypeName,
				() => translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.Description"),
				0)
				.WithHelpTopic(WebTopics.HelpAddExchangeTimeline)
				.WithIcon32Path("Resources/ExchangeCalendar/exchange_icon_32.png")
				.WithGetDescription(() => translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.AddTimelineViewModel.Description")));

			sourceTypeRegistry.RegisterAddTimelineViewModelFactory(
				timelineTypeName,
				createAddExchangeCalendarSourceTimelineViewModel);

			sourceTypeRegistry.RegisterDayViewLoader(timelineTypeName, loader);
			sourceTypeRegistry.RegisterActivityFetcher(timelineTypeName, exchangeCalendarActivityFetcher);
		}
	}
}
