// Stand-ins for the client's timeline model and registries, which the calendar plug-ins use:
// timelines, their entities, the registries the plug-ins fill, and the day-view and activity
// contracts.
using System.Text.Json;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    /// <summary>Identifies the plug-in that registers a timeline type.</summary>
    public record PluginSpec(string Name);

    public partial class PluginContext
    {
        public PluginSpec Spec => new(Path.GetFileName(ContentDir));
    }
}

namespace Finkit.ManicTime.Plugins.Timelines
{
    public class TimelineType
    {
        private readonly Func<string> _getDisplayName;

        public TimelineType(Shared.Plugins.ServiceProviders.Manager.PluginSpec spec, string typeName, Func<string> getDisplayName)
        {
            Spec = spec;
            TypeName = typeName;
            _getDisplayName = getDisplayName;
        }

        public Shared.Plugins.ServiceProviders.Manager.PluginSpec Spec { get; }

        public string TypeName { get; }

        public bool AllowMultipleInstances { get; private set; }

        public TimelineType WithAllowMultipleInstances(bool allow)
        {
            AllowMultipleInstances = allow;
            return this;
        }

        public string GetDefaultDisplayName() => _getDisplayName();
    }

    /// <summary>A timeline: its type, its settings, and the plug-in's own values in <see cref="Properties"/>.</summary>
    public class Timeline
    {
        private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
        private readonly Func<Timeline, string> _getDefaultDisplayName;
        private string? _displayName;

        public Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
        {
            TimelineType = timelineType;
            TypeName = typeName;
            GenericTypeName = genericTypeName;
            _getDefaultDisplayName = getDefaultDisplayName;
        }

        public TimelineType TimelineType { get; }

        public string TypeName { get; }

        public string GenericTypeName { get; }

        public Dictionary<string, object?> Properties { get; } = new();

        public string DisplayName
        {
            get => _displayName ?? _getDefaultDisplayName(this);
            set => _displayName = value;
        }

        public TimeSpan UpdateInterval { get; set; }

        public string? SourceTypeName { get; set; }

        public string? SourceAddress { get; set; }

        public string TimelineKey { get; set; } = Guid.NewGuid().ToString();

        public object? Timestamp { get; set; }

        /// <summary>
        /// The stored value as <typeparamref name="T"/>; a value read from JSON is converted, and a
        /// missing one gives the default.
        /// </summary>
        public T GetPropertyValueOrDefault<T>(string key)
        {
            if (!Properties.TryGetValue(key, out var value) || value == null)
                return default!;
            if (value is T typed)
                return typed;
            if (value is JsonElement json)
                return json.Deserialize<T>(JsonOptions)!;
            return (T)Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public interface ITimelineTypeRegistry
    {
        void RegisterTimeline(TimelineType timelineType);

        void RegisterTimelineFactory(string timelineTypeName, Func<Timeline> create);

        void RegisterTimelineEntityFactory<T>(string timelineTypeName, Func<T> create) where T : class;
    }

    /// <summary>
    /// The registered timeline types and factories; timelines and their entities are made through
    /// them.
    /// </summary>
    public class TimelineTypeRegistry : ITimelineTypeRegistry, ITimelineFactory, ITimelineEntityFactory
    {
        public Dictionary<string, TimelineType> TimelineTypes { get; } = new();

        public Dictionary<string, Func<Timeline>> TimelineFactories { get; } = new();

        private readonly Dictionary<(string, Type), Func<object>> _entityFactories = new();

        public void RegisterTimeline(TimelineType timelineType) => TimelineTypes[timelineType.TypeName] = timelineType;

        public void RegisterTimelineFactory(string timelineTypeName, Func<Timeline> create) => TimelineFactories[timelineTypeName] = create;

        public void RegisterTimelineEntityFactory<T>(string timelineTypeName, Func<T> create) where T : class
            => _entityFactories[(timelineTypeName, typeof(T))] = create;

        public Timeline Create(string timelineTypeName, string sourceTypeName)
        {
            if (!TimelineFactories.TryGetValue(timelineTypeName, out var create))
                throw new KeyNotFoundException($"No timeline type {timelineTypeName} is registered");
            var timeline = create();
            timeline.SourceTypeName = sourceTypeName;
            return timeline;
        }

        /// <summary>The entity from the timeline type's own factory, else a plain one.</summary>
        public T Create<T>(Timeline timeline) where T : class
            => _entityFactories.TryGetValue((timeline.TimelineType.TypeName, typeof(T)), out var create)
                ? (T)create()
                : Activator.CreateInstance<T>();
    }
}

namespace Finkit.ManicTime.Plugins
{
    public interface ITimelineEntityFactory
    {
        T Create<T>(Timeline timeline) where T : class;
    }
}

namespace Finkit.ManicTime.Client.Views
{
    public interface ITimelineFactory
    {
        Timeline Create(string timelineTypeName, string sourceTypeName);
    }
}

namespace Finkit.ManicTime.Client.ActivityTimelines
{
    /// <summary>An activity of a timeline whose activities all belong to one group.</summary>
    public class SingleGroupActivity : Activity
    {
    }
}

namespace Finkit.ManicTime.Client.Timelines.Messaging
{
    public class SaveTimelineResult
    {
        public object? Timestamp { get; init; }
    }

    /// <summary>
    /// The client's messages to its server about timelines. Here a save is kept in memory and gets
    /// a new timestamp.
    /// </summary>
    public class TimelinesMessageClient
    {
        public List<Timeline> SavedTimelines { get; } = new();

        public Task<SaveTimelineResult> SaveTimeline(Timeline timeline, CancellationToken cancellationToken)
        {
            lock (SavedTimelines)
                SavedTimelines.Add(timeline);
            return Task.FromResult(new SaveTimelineResult { Timestamp = DateTime.UtcNow.Ticks });
        }
    }
}

namespace Finkit.ManicTime.Common.Servers.Repositories
{
    /// <summary>
    /// Decrypts the passwords that timelines store. The client encrypts them for the Windows user;
    /// here passwords are stored as they are, so decrypting gives the text back.
    /// </summary>
    public class IPE
    {
        public string Decrypt(string encrypted) => encrypted;
    }
}

namespace Finkit.ManicTime.Shared.Json
{
    public static class JsonSettings
    {
        public static Newtonsoft.Json.JsonSerializerSettings Default { get; } = new();
    }

    public static class Iso8601Extensions
    {
        /// <summary>Round-trip ISO 8601 text, as DateTimeOffset.Parse reads back.</summary>
        public static string FormatIso8601(this DateTimeOffset time) => time.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
    }
}

namespace Finkit.ManicTime.Plugins.Groups
{
    public class Group
    {
        public string? SourceId { get; set; }

        public string? DisplayName { get; set; }

        public string? DisplayKey { get; set; }

        /// <summary>RGB colour, as ColorHelper gives it.</summary>
        public int Color { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Folders
{
    public class Folder
    {
    }
}

namespace Finkit.ManicTime.Plugins.Activities
{
    public class Activity
    {
        public string? SourceId { get; set; }

        public string? DisplayName { get; set; }

        public string? AdditionalData { get; set; }

        public Group? Group { get; set; }

        public DateTimeOffset StartTime { get; set; }

        public DateTimeOffset EndTime { get; set; }

        public bool IsActive { get; set; } = true;
    }
}

namespace Finkit.ManicTime.Client.Views.DayView
{
    public class DayViewLoadResult
    {
        public DayViewLoadResult(IEnumerable<Activity> activities, Folder[] folders, object? timestamp)
        {
            Activities = activities.ToArray();
            Folders = folders;
            Timestamp = timestamp;
        }

        public Activity[] Activities { get; }

        public Folder[] Folders { get; }

        public object? Timestamp { get; }
    }

    public interface IDayViewLoader
    {
        void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception?> onLoadComplete);
    }
}

namespace Finkit.ManicTime.Client.Plugins
{
    public interface IActivityFetcher
    {
        IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string? query, bool matchAdditionalData);
    }

    public class SourceType
    {
        public SourceType(string typeName, Func<string> getName, int order)
        {
            TypeName = typeName;
            GetName = getName;
            Order = order;
        }

        public string TypeName { get; }

        public Func<string> GetName { get; }

        public int Order { get; }

        public string? HelpTopic { get; private set; }

        public string? Icon32Path { get; private set; }

        public Func<string>? GetDescription { get; private set; }

        public SourceType WithHelpTopic(string helpTopic)
        {
            HelpTopic = helpTopic;
            return this;
        }

        public SourceType WithIcon32Path(string path)
        {
            Icon32Path = path;
            return this;
        }

        public SourceType WithGetDescription(Func<string> getDescription)
        {
            GetDescription = getDescription;
            return this;
        }
    }

    public interface ISourceTypeRegistry
    {
        void RegisterSourceType(SourceType sourceType);

        void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<object> create);

        void RegisterDayViewLoader(string timelineTypeName, IDayViewLoader loader);

        void RegisterActivityFetcher(string timelineTypeName, IActivityFetcher fetcher);
    }

    /// <summary>The registered source types, wizards, day-view loaders and activity fetchers.</summary>
    public class SourceTypeRegistry : ISourceTypeRegistry
    {
        public Dictionary<string, SourceType> SourceTypes { get; } = new();

        public Dictionary<string, Func<object>> AddTimelineViewModelFactories { get; } = new();

        public Dictionary<string, IDayViewLoader> DayViewLoaders { get; } = new();

        public Dictionary<string, IActivityFetcher> ActivityFetchers { get; } = new();

        public void RegisterSourceType(SourceType sourceType) => SourceTypes[sourceType.TypeName] = sourceType;

        public void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<object> create) => AddTimelineViewModelFactories[sourceTypeName] = create;

        public void RegisterDayViewLoader(string timelineTypeName, IDayViewLoader loader) => DayViewLoaders[timelineTypeName] = loader;

        public void RegisterActivityFetcher(string timelineTypeName, IActivityFetcher fetcher) => ActivityFetchers[timelineTypeName] = fetcher;
    }
}
