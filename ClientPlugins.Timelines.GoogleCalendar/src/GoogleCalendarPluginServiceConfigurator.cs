/*
 * Registers the plugin's services with the dependency injection container. The calendar service is
 * built once, rooted at the plugin's content directory. The loader, fetcher and importer are
 * singletons. The wizard view model is transient, so each request gets a fresh one.
 */
using ManicTime;
using Microsoft.Extensions.DependencyInjection;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.GoogleCalendar
{
	public class GoogleCalendarPluginServiceConfigurator : IServiceConfigurator
	{
		private readonly PluginContext pluginContext;

		public GoogleCalendarPluginServiceConfigurator(PluginContext pluginContext)
		{
			this.pluginContext = pluginContext;
		}

		public void ConfigureServices(IServiceCollection services)
		{
			services.AddSingleton(new GoogleCalendarService(pluginContext.ContentDir));
			services.AddSingleton<GoogleCalendarDayViewLoader>();
			services.AddSingleton<GoogleCalendarActivityFetcher>();
			services.AddSingleton<GoogleCalendarImporter>();

			services.AddTransient<Wizard.AddGoogleCalendarTimelineViewModel>();
		}
	}
}
