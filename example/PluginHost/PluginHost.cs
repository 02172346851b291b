using System.Reflection;
using System.Text.Json;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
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
        typeof(ClientPlugins.Timelines.ExchangeCalendar.ExchangeCalendarPlugin).Assembly,
        typeof(ClientPlugins.Timelines.GoogleCalendar.GoogleCalendarPlugin).Assembly,
        typeof(ClientPlugins.Timelines.OutlookCalendar.OutlookCalendarPlugin).Assembly,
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
        services.AddSingleton<ITranslator, Translator>();
        services.AddSingleton(TimelineTypes);
        services.AddSingleton<ITimelineTypeRegistry>(TimelineTypes);
        services.AddSingleton<ITimelineFactory>(TimelineTypes);
        services.AddSingleton<ITimelineEntityFactory>(TimelineTypes);
        services.AddSingleton<ISourceTypeRegistry>(SourceTypes);
        services.AddSingleton<IPE>();
        services.AddSingleton<TimelinesMessageClient>();

        var contexts = PluginAssemblies.ToDictionary(a => a, a => new PluginContext(
            Path.GetDirectoryName(a.Location)!,
            Path.Combine(dataDir, "Plugins", a.GetName().Name!)));

        foreach (var (assembly, context) in contexts)
        {
            foreach (var type in LoadableTypes(assembly).Where(t => typeof(IServiceConfigurator).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var needsContext = type.GetConstructors().Single().GetParameters().Length == 1;
                var configurator = (IServiceConfigurator)Activator.CreateInstance(type, needsContext ? [context] : [])!;
                configurator.ConfigureServices(services);
            }
        }

        Services = services.BuildServiceProvider();

        foreach (var (assembly, context) in contexts)
        {
            foreach (var type in LoadableTypes(assembly).Where(t => t.GetCustomAttribute<PluginAttribute>() != null))
            {
                var constructor = type.GetConstructors().Single();
                var arguments = constructor.GetParameters()
                    .Select(p => p.ParameterType == typeof(PluginContext) ? context : Resolve(p.ParameterType));
                _plugins.Add(constructor.Invoke(arguments.ToArray()));
            }
        }
    }

    public GlobalAppSettings Settings { get; }

    public TimelineTypeRegistry TimelineTypes { get; } = new();

    public SourceTypeRegistry SourceTypes { get; } = new();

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

    /// <summary>
    /// Makes a timeline through its type's registered factory, with the display name, key and
    /// properties stored in a JSON file ({"displayName", "timelineKey", "properties": {...}}).
    /// </summary>
    public Timeline LoadTimeline(string timelineTypeName, string file)
    {
        var timeline = TimelineTypes.Create(timelineTypeName, timelineTypeName);
        var stored = JsonDocument.Parse(File.ReadAllText(file)).RootElement;
        if (stored.TryGetProperty("displayName", out var displayName))
            timeline.DisplayName = displayName.GetString()!;
        if (stored.TryGetProperty("timelineKey", out var key))
            timeline.TimelineKey = key.GetString()!;
        if (stored.TryGetProperty("properties", out var properties))
        {
            foreach (var property in properties.EnumerateObject())
            {
                timeline.Properties[property.Name] = property.Value.ValueKind switch
                {
                    JsonValueKind.String => property.Value.GetString(),
                    JsonValueKind.True or JsonValueKind.False => property.Value.GetBoolean(),
                    JsonValueKind.Null => null,
                    _ => property.Value.Clone(),
                };
            }
        }

        return timeline;
    }

    /// <summary>Runs the timeline type's day-view loader and waits for its result for this timeline.</summary>
    public (DayViewLoadResult? result, Exception? error) LoadDayView(Timeline timeline, DateTime fromLocalTime, DateTime toLocalTime)
    {
        var done = new TaskCompletionSource<(DayViewLoadResult?, Exception?)>();
        SourceTypes.DayViewLoaders[timeline.TimelineType.TypeName].BeginLoad(
            new Dictionary<Timeline, object> { [timeline] = timeline.Timestamp ?? new object() },
            fromLocalTime,
            toLocalTime,
            (results, error) => done.TrySetResult((results.GetValueOrDefault(timeline), error)));
        return done.Task.Wait(TimeSpan.FromSeconds(10)) ? done.Task.Result : (null, new TimeoutException("The day view did not load"));
    }

    /// <summary>The timeline type's activity fetcher over the days, both included.</summary>
    public Activity[] FetchActivities(Timeline timeline, DateOnly from, DateOnly to)
        => SourceTypes.ActivityFetchers[timeline.TimelineType.TypeName]
            .Enumerate(timeline, from.DayNumber, to.DayNumber, null, false).ToArray();

    private object Resolve(Type type)
    {
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Func<>))
        {
            return typeof(Host).GetMethod(nameof(Factory), BindingFlags.NonPublic | BindingFlags.Instance)!
                .MakeGenericMethod(type.GetGenericArguments()).Invoke(this, [])!;
        }

        return Services.GetRequiredService(type);
    }

    private Func<T> Factory<T>() where T : notnull => () => Services.GetRequiredService<T>();

    /// <summary>The assembly's types that load here (views need WPF, which is not here).</summary>
    private static IEnumerable<Type> LoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            return ex.Types.OfType<Type>();
        }
    }

    public void Dispose()
    {
        foreach (var plugin in _plugins.OfType<IDisposable>())
        {
            plugin.Dispose();
        }

        Services.Dispose();
    }
}
