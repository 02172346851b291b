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

        public IGlobalAppSettingsSnapshot GetSnapshot(string? profile = null, bool useCache = true)
        {
            lock (_values)
                return new Snapshot(new Dictionary<string, object?>(_values));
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
