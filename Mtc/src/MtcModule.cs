/*
 * Sets up the Autofac registrations the tracker needs: a SQLite document database provider,
 * local-disk screenshot storage, one shared settings file updater and a database update notifier
 * that does nothing. It then scans the loaded assemblies and registers database services for four
 * databases under the SQLite provider, three as core and one as reporting. Last, it makes local
 * disk the default screenshot storage provider.
 */
using System;
using System.IO;
using System.Linq;
using Autofac;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Databases;
using Finkit.ManicTime.Shared.DatabaseInitialization;
using Finkit.ManicTime.Shared.Screenshots;
using Finkit.ManicTime.Shared.Screenshots.Storage;
using Shared.ScreenshotStorage.LocalDisk;
using Shared.Storage.Sqlite.DocumentDb;

namespace Mtc;

public class MtcModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<ScreenshotStorageConfigurationService>();
		builder.RegisterType<SqliteDocumentDatabaseServiceProvider>().As<IDatabaseServiceProvider>();
		builder.RegisterType<LocalDiskScreenshotStorageServiceProvider>().As<IScreenshotStorageServiceProvider>();
		// The updater is built on first resolve and then reused for the whole container, so
		// GlobalAppSettings must be resolvable by then.
		builder.Register<SettingsFileUpdater>(CreateSettingsFileUpdater).SingleInstance();
		builder.RegisterType<DatabaseUpdateNotifier>().As<IDatabaseUpdateNotifier>().SingleInstance();

		var assemblies = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).ToArray(); // We must not include dynamic assemblies
		const string providerName = "SQLite";
		DatabaseServiceProviderHelper.RegisterAssemblyServices(builder, assemblies, new DynamicSettings(), "Document", DatabaseTypes.Core, providerName);
		DatabaseServiceProviderHelper.RegisterAssemblyServices(builder, assemblies, new DynamicSettings(), "Timeline", DatabaseTypes.Core, providerName);
		DatabaseServiceProviderHelper.RegisterAssemblyServices(builder, assemblies, new DynamicSettings(), "ChangeLogIndex", DatabaseTypes.Core, providerName);
		DatabaseServiceProviderHelper.RegisterAssemblyServices(builder, assemblies, new DynamicSettings(), "ActivityReport", DatabaseTypes.Reporting, providerName);
		// This is set on the type itself, so the default applies to every
		// ScreenshotStorageConfigurationService, not only ones this container creates.
		ScreenshotStorageConfigurationService.DefaultProviderName = "LocalDisk";
	}

	private SettingsFileUpdater CreateSettingsFileUpdater(IComponentContext componentContext)
	{
		// The settings file is placed in the data directory read from a snapshot of the global app
		// settings.
		var settingsDirPath = componentContext.Resolve<GlobalAppSettings>().GetSnapshot(null, false).DataDir();
		var settingsFilePath = Path.Combine(settingsDirPath, "ManicTimeTrackerSettings.json");
		return new SettingsFileUpdater(settingsFilePath, false);
	}

	/// <summary>
	/// Both callbacks are empty, so upgrade and initialization events are ignored.
	/// </summary>
	private class DatabaseUpdateNotifier : IDatabaseUpdateNotifier
	{
		public void UpgradeStarted()
		{
		}

		public void DatabaseInitializationCompleted()
		{
		}
	}
}
