// Stand-in for the host's application settings: keys and values in memory, set by the example
// or a test; subscribers are told of each change.
namespace Finkit.ManicTime.Shared.AppSettings
{
    public interface IGlobalAppSettingsSnapshot
    {
        T? Get<T>(string key);
    }

    public class GlobalAppSettings
    {
        private readonly Dictionary<string, object?> _values = new();
        private readonly List<Action<IGlobalAppSettingsSnapshot>> _subscribers = new();

        private readonly List<MemorySettingsSource> _readOnlySources = new();

        /// <summary>The values, with those of the read-only sources over them.</summary>
        public IGlobalAppSettingsSnapshot GetSnapshot(string? profile = null, bool useCache = true)
        {
            lock (_values)
            {
                var values = new Dictionary<string, object?>(_values);
                foreach (var source in _readOnlySources)
                    foreach (var (key, value) in source.Settings.Values)
                        values[key] = value;
                return new Snapshot(values);
            }
        }

        /// <summary>Values that stand over the settings' own, such as a command's temporary database.</summary>
        public void AddReadOnlySource(MemorySettingsSource source)
        {
            lock (_values)
                _readOnlySources.Add(source);
        }

        /// <summary>The Windows client's defaults: the directories that the settings don't name keep their defaults.</summary>
        public void SetWinClientDefaults()
        {
        }

        /// <summary>Reads no settings file here; the settings stay those set in memory.</summary>
        public void InitializeSettings(IServiceProvider services, DynamicSettings defaults, string settingsPath, Func<byte[]?> readProtectedDefaults, out bool created)
        {
            lock (_values)
                foreach (var (key, value) in defaults.Values)
                    _values.TryAdd(key, value);
            created = false;
        }

        /// <summary>Settings are not written back to a file here.</summary>
        public void InitializeP(SettingsFileUpdater fileUpdater)
        {
        }

        public void Set(string key, object? value)
        {
            Action<IGlobalAppSettingsSnapshot>[] subscribers;
            lock (_values)
            {
                _values[key] = value;
                subscribers = _subscribers.ToArray();
            }

            var snapshot = GetSnapshot();
            foreach (var subscriber in subscribers)
                subscriber(snapshot);
        }

        /// <summary>
        /// Calls <paramref name="onChange"/> on every change until the result is disposed; an
        /// exception in a subscriber does not reach the caller that changed the setting.
        /// </summary>
        public IDisposable SafeSubscribe(Action<IGlobalAppSettingsSnapshot> onChange)
        {
            void Safe(IGlobalAppSettingsSnapshot s)
            {
                try { onChange(s); }
                catch (Exception ex) { Logging.ApplicationLog.WriteError(ex); }
            }

            lock (_values)
                _subscribers.Add(Safe);
            return new Unsubscriber(() => { lock (_values) _subscribers.Remove(Safe); });
        }

        private sealed class Unsubscriber(Action dispose) : IDisposable
        {
            public void Dispose() => dispose();
        }

        private sealed class Snapshot(Dictionary<string, object?> values) : IGlobalAppSettingsSnapshot
        {
            public T? Get<T>(string key)
            {
                if (!values.TryGetValue(key, out var value) || value == null)
                    return default;
                if (value is T typed)
                    return typed;
                var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
                return (T)System.ComponentModel.TypeDescriptor.GetConverter(type).ConvertFrom(null, System.Globalization.CultureInfo.InvariantCulture, value)!;
            }
        }
    }

    /// <summary>Settings given in code: keys and values.</summary>
    public class DynamicSettings
    {
        public Dictionary<string, object?> Values { get; } = new();

        public DynamicSettings Update(string key, object? value)
        {
            Values[key] = value;
            return this;
        }
    }

    public class MemorySettingsSource(DynamicSettings settings)
    {
        public DynamicSettings Settings { get; } = settings;
    }

    /// <summary>Writes changed settings to the settings file at <see cref="Path"/>.</summary>
    public class SettingsFileUpdater(string path, bool createIfMissing)
    {
        public string Path { get; } = path;

        public bool CreateIfMissing { get; } = createIfMissing;
    }

    public static class SettingsDirectories
    {
        public const string DataDirKey = "DataDir";
        public const string TempDirKey = "TempDir";
        public const string LogsDirKey = "LogsDir";

        public static string DataDir(this IGlobalAppSettingsSnapshot snapshot)
            => snapshot.Get<string>(DataDirKey) ?? Path.Combine(Path.GetTempPath(), "host-data");

        public static string TempDir(this IGlobalAppSettingsSnapshot snapshot)
            => snapshot.Get<string>(TempDirKey) ?? Path.GetTempPath();

        public static string LogsDir(this IGlobalAppSettingsSnapshot snapshot)
            => snapshot.Get<string>(LogsDirKey) ?? Path.Combine(snapshot.DataDir(), "Logs");
    }
}
