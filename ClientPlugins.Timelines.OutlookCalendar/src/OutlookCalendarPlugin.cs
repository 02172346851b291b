/*
 * Registers the Outlook calendar timeline with the host when this plugin class is constructed. The
 * constructor builds one TimelineType and registers it, along with a factory that creates
 * OutlookCalendarTimeline instances bound to that type. It then registers a source type that shows
 * the same translated name, plus the wizard view-model factory, the day view loader and the
 * activity fetcher. The source and timeline type names are the same string, so registrations keyed
 * by either name refer to one kind.
 */
using System;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    [Plugin]
    public class OutlookCalendarPlugin
    {
        /// <summary>
        /// Used both to look up the translated display name and as the generic type name given to
        /// each created timeline.
        /// </summary>
        const string NameTranslationKey = "ManicTime.Plugin.OutlookCalendar.Name";

        /// <summary>
        /// The wizard factory is keyed by this name, while the loader and fetcher are keyed by
        /// TimelineTypeName below.
        /// </summary>
        public const string SourceTypeName = "ManicTime/OutlookCalendar";
        public const string TimelineTypeName = "ManicTime/OutlookCalendar";

        /// <summary>
        /// Registers the timeline type, its factory, source type, wizard, loader and fetcher.
        /// </summary>
        public OutlookCalendarPlugin(
            ITranslator translator,
            ITimelineTypeRegistry timelineTypeRegistry,
            ISourceTypeRegistry sourceTypeRegistry,
            PluginContext pluginContext,
            OutlookCalendarDayViewLoader loader,
            Func<AddOutlookCalendarSourceTimelineViewModel> createAddOutlookCalendarSourceTimelineViewModel,
            OutlookCalendarActivityFetcher outlookCalendarActivityFetcher)
        {
            // The display name is a lambda, so the translation is looked up when the name is asked
            // for, not at registration.
            var tt = new TimelineType(
                pluginContext.Spec,
                TimelineTypeName,
                () => translator.GetTranslation(NameTranslationKey))
                .WithAllowMultipleInstances(true);

            timelineTypeRegistry.RegisterTimeline(tt);
            // The factory captures tt, so every timeline it creates shares this one type instance
            // and defaults its display name to that type's default.
            timelineTypeRegistry.RegisterTimelineFactory(TimelineTypeName, () => new OutlookCalendarTimeline(
                tt,
                TimelineTypeName,
                NameTranslationKey,
                t => t.TimelineType.GetDefaultDisplayName()));

            sourceTypeRegistry.RegisterSourceType(new SourceType(
                SourceTypeName,
                () => translator.GetTranslation(NameTranslationKey),
                0)
                .WithHelpTopic(WebTopics.HelpAddOutlookTimeline));

            // The delegate is stored rather than called, so a wizard view model is only requested
            // when the add-timeline wizard needs one.
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(
                SourceTypeName,
                createAddOutlookCalendarSourceTimelineViewModel);

            sourceTypeRegistry.RegisterDayViewLoader(TimelineTypeName, loader);
            sourceTypeRegistry.RegisterActivityFetcher(TimelineTypeName, outlookCalendarActivityFetcher);
        }
    }
}
