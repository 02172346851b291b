using System.Reflection;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win;
using Microsoft.Extensions.DependencyInjection;

namespace PluginHost;

/// <summary>
/// Does the host's part: the host stand-in's services, every plug-in's service configurator, the
/// container, and each plug-in class made from it.
/// </summary>
public sealed class Host : IDisposable
{
    public static readonly Assembly[] PluginAssemblies =
    [
        typeof(ManicTime.Client.Plugins.Brave.Brave88UrlRetreiver).Assembly,
        typeof(Plugins.CustomTitle.CustomTitlePlugin).Assembly,
        typeof(Plugins.AutoDeskInventor.InventorRetriever).Assembly,
        typeof(Plugins.Visio.VisioRetriever).Assembly,
    ];

    private readonly List<object> _plugins = new();

    public Host(GlobalAppSettings settings)
    {
        Settings = settings;
        var dataDir = settings.GetSnapshot().DataDir();
        var services = new ServiceCollection();
        services.AddSingleton(settings);
        services.AddLogging();

        var contexts = PluginAssemblies.ToDictionary(a => a, a => new PluginContext(
            Path.GetDirectoryName(a.Location)!,
            Path.Combine(dataDir, "Plugins", a.GetName().Name!)));

        foreach (var (assembly, context) in contexts)
        {
            foreach (var type in assembly.GetTypes().Where(t => typeof(IServiceConfigurator).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var needsContext = type.GetConstructors().Single().GetParameters().Length == 1;
                var configurator = (IServiceConfigurator)Activator.CreateInstance(type, needsContext ? [context] : [])!;
                configurator.ConfigureServices(services);
            }
        }

        Services = services.BuildServiceProvider();

        foreach (var (assembly, context) in contexts)
        {
            foreach (var type in assembly.GetTypes().Where(t => t.GetCustomAttribute<PluginAttribute>() != null))
            {
                var constructor = type.GetConstructors().Single();
                var arguments = constructor.GetParameters()
                    .Select(p => p.ParameterType == typeof(PluginContext) ? context : Services.GetRequiredService(p.ParameterType));
                _plugins.Add(constructor.Invoke(arguments.ToArray()));
            }
        }
    }

    public GlobalAppSettings Settings { get; }

    public ServiceProvider Services { get; }

    /// <summary>Asks every document retriever in call order; the first document found wins.</summary>
    public DocumentInfo? GetDocument(ApplicationInfo application)
    {
        var retrievers = Services.GetServices<IDocumentRetreiver>()
            .OrderBy(r => r.GetType().GetCustomAttribute<DocumentRetreiverAttribute>()?.CallOrder ?? 0);
        foreach (var retriever in retrievers)
        {
            var document = retriever.GetDocument(application);
            if (document != null)
            {
                return document;
            }
        }

        return null;
    }

    /// <summary>Asks every application-status provider; the first status given wins.</summary>
    public ApplicationStatus? GetApplicationStatus(ActiveProcess process, IntPtr windowHandle)
        => Services.GetServices<IApplicationStatusProvider>()
            .Select(p => p.GetApplicationStatus(process, windowHandle))
            .FirstOrDefault(s => s != null);

    public void Dispose()
    {
        foreach (var plugin in _plugins.OfType<IDisposable>())
        {
            plugin.Dispose();
        }

        Services.Dispose();
    }
}
