/*
 * Registers the plugin's services with the dependency injection container.
 */
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarPluginServiceConfigurator : ManicTime.IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            // Authentication, credentials, the calendar service, the loader and the fetcher are
            // each shared as one instance.
            services.AddSingleton<Office365Authentication>();

            services.AddSingleton<ExchangeCalendarDayViewLoader>();
            services.AddSingleton<ExchangeCalendarActivityFetcher>();

            services.AddSingleton<Office365CalendarService>();
            services.AddSingleton<Office365Credentials>();

            // Transient, so each resolution of the add-timeline view model gets a fresh instance.
            services.AddTransient<AddExchangeCalendarSourceTimelineViewModel>();
        }
    }
}
