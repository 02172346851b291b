/*
 * Registers the plugin's services: the loader and fetcher as singletons, so one instance is shared
 * by every consumer, and the wizard view model as transient.
 */
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarPluginServiceConfigurator : IServiceConfigurator
    {
        /// <summary>
        /// Configures services that are needed for this plugin.
        /// </summary>
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton<OutlookCalendarDayViewLoader>();
            services.AddSingleton<OutlookCalendarActivityFetcher>();

            services.AddTransient<Wizard.AddOutlookCalendarSourceTimelineViewModel>();
        }
    }
}
