using ManicTime.Client.Plugins.Brave;
using Microsoft.Extensions.DependencyInjection;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.Brave;

namespace ManicTime.Client.Plugins.Brave;

public class BravePluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        //This registration will be called when MT client detects web browser window as a foreground window.
        services.AddSingleton<IDocumentRetreiver, Brave88UrlRetreiver>();

        //This registration will allow us to search which processes should be tracked.
        services.AddSingleton<IApplicationStatusProvider, BraveApplicationStatusProvider>();
        services.AddSingleton<IApplicationStatusProvider, Brave70ApplicationStatusProvider>();

    }
}
