// Stand-ins for the host services that the command-line tool (Mtc) uses: its container modules
// and client registrations, startup services, the message client to the running tracker (not
// here: connecting times out unless a test puts a tracker in), screenshot storage and devices,
// database ids reset, and helpers.
using System.Data.Common;
using System.Reflection;
using Autofac;
using Finkit.ManicTime.Common.Export.Messaging;
using Finkit.ManicTime.Common.Messaging;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DatabaseInitialization;
using Finkit.ManicTime.Shared.Screenshots;
using Finkit.ManicTime.Shared.Screenshots.Storage;
using Finkit.ManicTime.Shared.Screenshots.Storage.Entities;
using Finkit.ManicTime.Shared.StartupServices;
using ManicTime.Client.ResetDatabaseIds;
using Microsoft.Extensions.DependencyInjection;

namespace Finkit.ManicTime.Shared
{
    public static class MainAssembly
    {
        public static Assembly? Current { get; set; }
    }

    /// <summary>A calendar date; as an int it is its day number.</summary>
    public readonly struct Date(DateTime date)
    {
        public static implicit operator int(Date date) => DateOnly.FromDateTime(date.Value).DayNumber;

        public DateTime Value { get; } = date.Date;
    }

    public static class Paths
    {
        public static string ApplicationDir => AppContext.BaseDirectory;

        public static string GetRelativePath(string relativeTo, string path) => Path.GetRelativePath(relativeTo, path);
    }

    /// <summary>Files downloaded from the internet carry a Zone.Identifier stream on Windows.</summary>
    public static class FileHelper
    {
        public static bool IsBlocked(string path) => File.Exists(path + ":Zone.Identifier");

        public static void Unblock(string path) => File.Delete(path + ":Zone.Identifier");
    }

    public class SharedModule : Autofac.Module
    {
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class StringExtensions
    {
        public static bool EqualsIgnoringCase(this string? text, string? other) => string.Equals(text, other, StringComparison.OrdinalIgnoreCase);
    }
}

namespace Finkit.ManicTime.Shared.Ioc.Autofac
{
    public static class ContainerBuilderExtensions
    {
        /// <summary>Adds the builder's registrations to a container that is already built.</summary>
        public static void UpdateContainer(this ContainerBuilder builder, IContainer container)
        {
#pragma warning disable CS0618 // Update is what adds to a built container in Autofac 4.
            builder.Update(container);
#pragma warning restore CS0618
        }
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders
{
    public static class AssemblyLoadHelper
    {
        public static Assembly LoadAssembly(string path) => Assembly.LoadFrom(path);
    }
}

namespace Finkit.ManicTime.Shared.SystemInformation
{
    public class SystemInfo
    {
        public static SystemInfo? Current { get; set; }
    }
}

namespace Finkit.ManicTime.Common.SystemInformation
{
    public class WindowsSystemInfo(DateTimeOffset startTime, string[] arguments, string? a, string? b, string? c) : Shared.SystemInformation.SystemInfo
    {
        public DateTimeOffset StartTime { get; } = startTime;

        public string[] Arguments { get; } = arguments;
    }
}

namespace Finkit.ManicTime.Common.UserSettings
{
    public static class ManicTimeSettings
    {
        public static string ManicTimeSettingsPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TimeTracker", "settings.json");
    }
}

namespace Finkit.ManicTime.Shared.UserSettings.Dto
{
    public class StartupArguments(string[] arguments)
    {
        public string[] Arguments { get; } = arguments;
    }

    public class ApplicationSettings(StartupArguments startupArguments, GlobalAppSettings globalAppSettings)
    {
        public StartupArguments StartupArguments { get; } = startupArguments;

        public GlobalAppSettings GlobalAppSettings { get; } = globalAppSettings;
    }
}

namespace Finkit.ManicTime.Common
{
    public class CommonModule : Autofac.Module
    {
    }

    public class CommonOModule : Autofac.Module
    {
    }

    /// <summary>Part of the hiding of the product's own resources: gives no data here.</summary>
    public class Rd
    {
        public byte[]? G() => null;
    }
}

namespace Finkit.ManicTime.Tracker.Main
{
    public class TrackerModule : Autofac.Module
    {
    }
}

namespace Finkit.ManicTime.Shared.StartupServices
{
    public enum StartupServiceStartResult
    {
        Started,
        Failed
    }

    public interface IStartupService
    {
        Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken);

        Task StopAsync(CancellationToken cancellationToken);
    }

    /// <summary>A startup service with nothing to start or stop here.</summary>
    public abstract class StartupService : IStartupService
    {
        public virtual Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken) => Task.FromResult(StartupServiceStartResult.Started);

        public virtual Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}

namespace Finkit.ManicTime.Shared.Databases
{
    public interface IDatabaseServiceProvider
    {
    }

    public enum DatabaseTypes
    {
        Core,
        Reporting
    }

    public static class DatabaseServiceProviderHelper
    {
        public const string ConnectionStringKey = "database.connectionString";
        public const string ReportingConnectionStringKey = "reporting.database.connectionString";

        /// <summary>The database services of the scanned assemblies; none of them is here, so nothing is registered.</summary>
        public static void RegisterAssemblyServices(ContainerBuilder builder, Assembly[] assemblies, DynamicSettings settings, string name, DatabaseTypes type, string providerName)
        {
        }

        /// <summary>The file of the core database that the settings' connection string names.</summary>
        public static string? DatabaseFile(this IGlobalAppSettingsSnapshot snapshot)
            => snapshot.Get<string>(ConnectionStringKey) is { } connectionString ? new DbConnectionStringBuilder { ConnectionString = connectionString }["Data Source"] as string : null;
    }
}

namespace Shared.Storage.Sqlite.DocumentDb
{
    public class SqliteDocumentDatabaseServiceProvider : Finkit.ManicTime.Shared.Databases.IDatabaseServiceProvider
    {
    }
}

namespace Shared.ScreenshotStorage.LocalDisk
{
    public class LocalDiskScreenshotStorageServiceProvider : IScreenshotStorageServiceProvider
    {
    }
}

namespace Finkit.ManicTime.Shared.DatabaseInitialization
{
    public interface IDatabaseUpdateNotifier
    {
        void UpgradeStarted();

        void DatabaseInitializationCompleted();
    }

    public class DatabaseInitializationService(IDatabaseUpdateNotifier notifier) : StartupService
    {
        public override Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            notifier.DatabaseInitializationCompleted();
            return base.StartAsync(cancellationToken);
        }
    }

    public class DatabaseSettingsSourceStartupService : StartupService
    {
    }
}

namespace Finkit.ManicTime.Shared.Screenshots
{
    public class ScreenshotStorageConfigurationService : StartupService
    {
        public static string? DefaultProviderName { get; set; }
    }

    /// <summary>This computer's screenshot folder, under the settings' screenshots folder.</summary>
    public class ScreenshotDeviceService(GlobalAppSettings settings)
    {
        public DeviceCaptureDirectory BuildDevice()
            => new(Path.Combine(settings.GetSnapshot().ScreenshotsDir(), Environment.MachineName));

        public Task DeleteDeviceAsync(DeviceCaptureDirectory device, Storage.Events.ScreenshotDeleteReason reason, CancellationToken cancellationToken)
        {
            if (Directory.Exists(device.Path))
                Directory.Delete(device.Path, true);
            return Task.CompletedTask;
        }
    }

    public static class ScreenshotSettings
    {
        public const string ScreenshotsDirKey = "ScreenshotsDir";

        public static string ScreenshotsDir(this IGlobalAppSettingsSnapshot snapshot)
            => snapshot.Get<string>(ScreenshotsDirKey) ?? Path.Combine(snapshot.DataDir(), "Screenshots");
    }
}

namespace Finkit.ManicTime.Shared.Screenshots.Storage
{
    public interface IScreenshotStorageServiceProvider
    {
    }

    public class ScreenshotStorageService(GlobalAppSettings settings)
    {
        /// <summary>Makes sure the screenshots folder is there.</summary>
        public Task Initialize(bool throwOnFailure)
        {
            try
            {
                Directory.CreateDirectory(settings.GetSnapshot().ScreenshotsDir());
            }
            catch (Exception) when (!throwOnFailure)
            {
            }

            return Task.CompletedTask;
        }
    }
}

namespace Finkit.ManicTime.Shared.Screenshots.Storage.Entities
{
    public class DeviceCaptureDirectory(string path)
    {
        public string Path { get; } = path;
    }
}

namespace Finkit.ManicTime.Shared.Screenshots.Storage.Events
{
    public enum ScreenshotDeleteReason
    {
        RestoredFromBackup
    }
}

namespace Finkit.ManicTime.Shared.DataExport
{
    public enum ExportType
    {
        Csv,
        Xlsx
    }
}

namespace Finkit.ManicTime.Common.Export.Messaging
{
    public record ExportActivityRequest(string timelineSchema, string fileName, Shared.DataExport.ExportType exportType, int? fromDate, int? toDate, bool orderAscending, string queryText)
        : IStreamRequest<ExportActivityProgressResponse>;

    public record ExportActivityProgressResponse(int CurrentProgress, int MaximumProgress);
}

namespace Finkit.ManicTime.Common.Messaging
{
    /// <summary>A request that the tracker answers with a stream of <typeparamref name="TResponse"/>.</summary>
    public interface IStreamRequest<TResponse>
    {
    }

    public class ExceptionInfo(string message)
    {
        public string Message { get; } = message;
    }

    /// <summary>The tracker's handler failed on a request.</summary>
    public class MessageHandlerException(string message) : Exception(message)
    {
        public ExceptionInfo ExceptionInfo { get; } = new(message);
    }

    /// <summary>
    /// Messages to the running tracker. No tracker runs here: connecting times out, unless a test
    /// puts in a <see cref="Tracker"/> that answers requests with responses.
    /// </summary>
    public class MessageClient
    {
        public Func<object, IEnumerable<object>>? Tracker { get; set; }

        public bool IsConnected { get; private set; }

        public async Task ConnectAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            if (Tracker == null)
            {
                await Task.Delay(timeout, cancellationToken).ConfigureAwait(false);
                throw new TimeoutException("The tracker did not answer.");
            }

            IsConnected = true;
        }

        public async Task EnumerateAsync<TResponse>(IStreamRequest<TResponse> request, Func<TResponse, CancellationToken, Task> onResponse, CancellationToken cancellationToken)
        {
            if (!IsConnected || Tracker == null)
                throw new InvalidOperationException("Not connected");
            foreach (var response in Tracker(request))
            {
                cancellationToken.ThrowIfCancellationRequested();
                await onResponse((TResponse)response, cancellationToken).ConfigureAwait(false);
            }
        }

        public Task DisconnectAsync(CancellationToken cancellationToken)
        {
            IsConnected = false;
            return Task.CompletedTask;
        }
    }
}

namespace ManicTime.Client.ResetDatabaseIds
{
    /// <summary>
    /// Gives the database new ids. Here it checks that the database the settings name (the
    /// command's temporary copy) is there; the ids themselves are not rewritten.
    /// </summary>
    public class ResetDatabaseIdsService(GlobalAppSettings settings)
    {
        public Task ResetAsync(CancellationToken cancellationToken)
        {
            var file = Finkit.ManicTime.Shared.Databases.DatabaseServiceProviderHelper.DatabaseFile(settings.GetSnapshot());
            if (file == null || !File.Exists(file))
                throw new FileNotFoundException("Database not found", file);
            return Task.CompletedTask;
        }
    }
}

namespace ManicTime.Client
{
    public class ManicTimeClientModule : Autofac.Module
    {
    }

    public static class ClientServiceCollectionExtensions
    {
        /// <summary>The client's services that the tool uses.</summary>
        public static IServiceCollection AddClient(this IServiceCollection services, GlobalAppSettings settings, string[] commandLineArgs, string applicationName)
            => services
                .AddSingleton<MessageClient>()
                .AddSingleton<ScreenshotStorageService>()
                .AddSingleton<ScreenshotDeviceService>()
                .AddSingleton<ResetDatabaseIdsService>();

        /// <summary>The Windows client's own services; none of them is used here.</summary>
        public static IServiceCollection AddWindowsClient(this IServiceCollection services) => services;
    }
}
