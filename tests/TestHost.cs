using Finkit.ManicTime.Shared.AppSettings;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Tests;

/// <summary>A host over a fresh data directory, as example/PluginHost makes it.</summary>
public sealed class TestHost : IDisposable
{
    public TestHost(params (string key, object value)[] settings)
    {
        DataDir = Directory.CreateTempSubdirectory("host-data").FullName;
        Settings = new GlobalAppSettings();
        Settings.Set(SettingsDirectories.DataDirKey, DataDir);
        foreach (var (key, value) in settings)
            Settings.Set(key, value);
        Host = new PluginHost.Host(Settings);
    }

    public string DataDir { get; }

    public GlobalAppSettings Settings { get; }

    public PluginHost.Host Host { get; }

    public static ApplicationInfo Window(string process, string title, int handle = 1, int pid = 100, int? version = null)
        => new() { ProcessName = process, WindowTitle = title, WindowHandle = handle, ProcessId = pid, ProductMajorPart = version };

    public void Dispose()
    {
        Host.Dispose();
        Directory.Delete(DataDir, true);
    }
}
