/*
 * Registers the plugin's services as singletons. A single JumpListRecentFileRetriever instance is
 * shared by the container and by the CustomTitleRetreiver, which is built from the plugin's
 * assembly and content directories.
 */
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
    public class CustomTitlePluginServiceConfigurator : IServiceConfigurator
    {
        private readonly PluginContext _pluginContext;

        public CustomTitlePluginServiceConfigurator(PluginContext pluginContext)
        {
            _pluginContext = pluginContext;
        }

        public void ConfigureServices(IServiceCollection services)
        {
            var jumpListRecentFileRetriever = new JumpListRecentFileRetriever();

            services.AddSingleton(jumpListRecentFileRetriever);
            CustomTitleRetreiver? retreiver;
            services.AddSingleton<IDocumentRetreiver>(
                retreiver = new CustomTitleRetreiver(_pluginContext.AssemblyDir, _pluginContext.ContentDir, jumpListRecentFileRetriever));

            // The same retriever is registered a second time under its concrete type, so the
            // CustomTitlePlugin constructor receives the object already registered as
            // IDocumentRetreiver.
            services.AddSingleton(retreiver);
        }
    }
}
