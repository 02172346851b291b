/*
 * Runs one command chosen from the command line, either in a console or in a WPF output window,
 * and waits for it to finish. Main sets up output and settings, builds an Autofac container and
 * finds the command type by name, defaulting to "help". It then builds a database context that may
 * point the command at temporary copies of the databases. After waiting for any listed processes
 * to exit, it starts the command's startup services in order, runs the command, stops the services
 * in reverse order and disposes the context with the command result. That result decides whether
 * the temporary copies replace the originals or are discarded. An assembly-resolve handler loads
 * two storage plugins from a temp copy of their package folder, and other dependencies from the
 * folder of the assembly that asked for them.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.SystemInformation;
using Finkit.ManicTime.Common.UserSettings;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Ioc.Autofac;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Logging.LogEntries;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders;
using Finkit.ManicTime.Shared.UserSettings.Dto;
using Finkit.ManicTime.Tracker.Main;
using Finkit.ManicTime.Shared.SystemInformation;
using Finkit.ManicTime.Shared.StartupServices;
using ManicTime.Client;
using Microsoft.Extensions.DependencyInjection;
using Mtc.Commands;
using Mtc.Helpers;
using Mtc.Outputs;

namespace Mtc;

internal class Program
{
    /// <summary>
    /// Set when the type is initialized, before Main runs, and later passed to WindowsSystemInfo as
    /// the application start time.
    /// </summary>
    static readonly DateTimeOffset ApplicationStartTime = DateTimeOffset.Now;
    
    /// <summary>
    /// Set only when the Ui argument is given. When it is not null, Main takes the windowed path
    /// and ends in Application.Run instead of returning.
    /// </summary>
    private static OutputWindow? _outputWindow;
    /// <summary>
    /// Both settings objects are created in InitializeOutput. That must run before
    /// ConfigureServices, ResolvePluginAssembly or CreateCommandDatabaseContext use them through
    /// the null-forgiving operator.
    /// </summary>
    private static ApplicationSettings? _applicationSettings;
    private static GlobalAppSettings? _globalAppSettings;
    
    /// <summary>
    /// WPF windows and Application need a single-threaded apartment thread.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        try
        {
            MainAssembly.Current = typeof(Program).Assembly;
            // The dispatcher context is set before the container is built, because
            // ConfigureServices registers SynchronizationContext.Current as an instance.
            SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext());

            // Registered before any code that may load the storage plugins, so their assemblies
            // can be found outside the application folder.
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;

            var mtcStartupArguments = new MtcStartupArguments(args);
            // Output targets are chosen before anything is written, so that even early errors
            // reach the window or the console.
            InitializeOutput(mtcStartupArguments);

            // Failures from here on are logged and point to the logs folder. The outer catch only
            // prints the exception.
            try
            {
                CommandResult? commandResult = null;
                
                Output.WriteLine();
                var container = ConfigureServices(args);
                // Client defaults are applied before InitializeSettings reads the settings path.
                // Its out value is discarded.
                _globalAppSettings!.SetWinClientDefaults();
                _globalAppSettings!.InitializeSettings(
                    new AutofacServiceProvider(container),
                    new DynamicSettings(),
                    ManicTimeSettings.ManicTimeSettingsPath,
                    () => new Rd().G(),
                    out _);

                var commandTypes = CommandHelper.FindAssemblyCommandTypes(Assembly.GetExecutingAssembly());
                // With no command given, the help command runs. Its attribute then drives
                // everything else: temporary database, cancelling, display text and startup
                // services.
                var commandName = mtcStartupArguments.Command ?? "help";
                var commandType = commandTypes.GetCommandTypeWithName(commandName);
                var commandAttributes = commandType.GetCustomAttribute<CommandAttribute>(false);
                
                var cancellationTokenSource = new CancellationTokenSource();
                var commandArgs = new CommonCommandArguments(mtcStartupArguments.CommandArgs);
                // The shell command is only prepared here. It runs after the command ends: in the
                // window only when there was no fault or cancel, and on the console also after a
                // cancel, but not after an exception escapes.
                var processStartInfo = commandArgs.ShellCommand == null
                    ? null
                    : new ProcessStartInfo(commandArgs.ShellCommand, commandArgs.ShellCommandArguments);
                // The context is created before the second registration pass, so its instance can
                // be put into the container. With a temporary database, this call also overrides
                // the connection strings in the settings.
                var (commandExecutionContext, disposeContext) = CreateCommandDatabaseContext(commandArgs, commandName, commandAttributes.UseTemporaryDatabase,
                    cancellationTokenSource.Token);

                var waitProcessIds = commandArgs.ProcessIds;

                // From this point, lines written to Output are also written to the application
                // log.
                Output.Outs.Add(new ApplicationLogOutput());
                ApplicationLog.WriteInfo(new ApplicationStartLogEntry());

                var builder = new ContainerBuilder();
                // This second builder adds to the already built container. It registers this
                // assembly's modules, the context, a single CommandFactory, every command type,
                // and each startup service type once, even when several commands list it.
                builder.RegisterAssemblyModules(Assembly.GetExecutingAssembly());
                builder.RegisterInstance(commandExecutionContext);
                builder.Register(c => new CommandFactory(c)).SingleInstance();
                
                commandTypes.Each(t => builder.RegisterType(t));
                commandTypes.SelectMany(t => t.GetCommandAttribute().StartupServices).Distinct().Each(t => builder.RegisterType(t));

                builder.UpdateContainer(container);
                
                _globalAppSettings.InitializeP(container.Resolve<SettingsFileUpdater>());

                // StartStartupServices adds each service here before starting it. So
                // DisposeStartupServices also stops a service whose start failed or threw.
                var startupServiceList = new List<IStartupService>();
                
                // In the window, the work runs on a background task so the UI thread can reach
                // Application.Run at the end of Main. The console path runs the work inline.
                if (_outputWindow != null)
                {
                    if (commandAttributes.CanCancel)
                    {
                        _outputWindow.SetCancellationAction(() => cancellationTokenSource.Cancel());
                    }
                    
                    _outputWindow.SetTitle(commandName);
                    
                    Task.Factory
                        .StartNew(() =>
                        {
                            // Inside the task, cancelling is offered while waiting for processes
                            // and starting services, whatever CanCancel says.
                            _outputWindow.SetCancellationAction(() => cancellationTokenSource.Cancel());
                            // A cancel is thrown unwrapped, so the task ends as cancelled.
                            ProcessHelper.WaitForProcessShutdownAsync(waitProcessIds, cancellationTokenSource.Token).GetAwaiter().GetResult();
                            
                            if (!string.IsNullOrEmpty(commandAttributes.DisplayText))
                            {
                                Output.WriteLine(commandAttributes.DisplayText);
                            }

                            try
                            {
                                StartStartupServices(cancellationTokenSource.Token).Wait();
                            }
                            catch (Exception e)
                            {
                                // The continuation stops the services and disposes the context.
                                Output.WriteLine($"Error starting services\n{e}");
                                throw;
                            }
                            
                            var command = CreateCommand(commandType);

                            _outputWindow.AllowClose();

                            if (commandAttributes.CanCancel)
                            {
                                _outputWindow.SetCancellationAction(() => cancellationTokenSource.Cancel());
                            }

                            // The result is stored in the captured variable so the continuation
                            // can pass it on. It stays null if Execute throws or the run is
                            // cancelled first.
                            return commandResult = command.Execute(mtcStartupArguments.CommandArgs);
                        }, cancellationTokenSource.Token)
                        .ContinueWith(t =>
                        {
                            // The continuation runs for every outcome. Services are stopped and
                            // the context disposed before the window reports faulted, cancelled or
                            // finished.
                            try
                            {
                                // Null commandResult (failure or cancel) makes the context discard
                                // the temporary copies instead of restoring them. If stopping takes
                                // longer than 10 seconds, WaitAsync throws a TimeoutException,
                                // which is logged here.
                                DisposeStartupServices(commandResult, CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(10)).Wait();
                            }
                            catch (Exception e)
                            {
                                // A failure while stopping is only reported. The outcome of the
                                // command is still shown below.
                                ApplicationLog.WriteError(e);
                                Output.WriteLine(e.ToString());
                            }

                            // On failure the method returns here, after the startup services were
                            // stopped and the database context disposed above.
                            if (t.Exception != null)
                            {
                                // t.Exception is the AggregateException that wraps what the task
                                // threw.
                                ApplicationLog.WriteError(t.Exception);
                                Output.StartBuffer();
                                Output.WriteLine("Error executing command: {0}", t.Exception);
                                Output.WriteLine("See log for more details: {0}", _globalAppSettings!.GetSnapshot().LogsDir());
                                Output.FlushBuffer();
                                
                                _outputWindow.AllowClose();

                                return;
                            }

                            // The task is cancelled when it throws an OperationCanceledException
                            // for its own token, or when the token was cancelled before it
                            // started.
                            if (t.IsCanceled)
                            {
                                _outputWindow.Close(() => Output.WriteLine("Cancelled."));
                            }
                            else if (commandResult?.WaitForCloseButton ?? false)
                            {
                                // The command asked to keep the window open, so AllowClose is used
                                // instead of Close, and StartProcess is passed to it as its
                                // action.
                                _outputWindow.AllowClose(() => StartProcess(processStartInfo));
                            }
                            else
                            {
                                _outputWindow.Close(() => StartProcess(processStartInfo));
                            }
                        });
                }
                else
                {
                    // The lock orders the token cancel and the read of cancellable in the handler.
                    // Setting e.Cancel to true keeps the process alive so the run can unwind. Once
                    // cancellable takes CanCancel and that is false, Ctrl+C still cancels the
                    // token, but the process then ends.
                    var cancellationLock = new object();
                    var cancellable = true;
                    ConsoleCancelEventHandler cancelKeyPressHandler = (_, e) =>
                    {
                        lock (cancellationLock)
                        {
                            cancellationTokenSource.Cancel();
                            e.Cancel = cancellable;
                        }
                    };
                    Console.CancelKeyPress += cancelKeyPressHandler;

                    try
                    {
                        // A cancel is thrown unwrapped, so the filter below reports it.
                        ProcessHelper.WaitForProcessShutdownAsync(waitProcessIds, cancellationTokenSource.Token).GetAwaiter().GetResult();

                        if (!string.IsNullOrEmpty(commandAttributes.DisplayText))
                        {
                            Output.WriteLine(commandAttributes.DisplayText);
                        }

                        try
                        {
                            StartStartupServices(cancellationTokenSource.Token).Wait();
                        }
                        catch (Exception e)
                        {
                            // The finally block stops the services and disposes the context.
                            Output.WriteLine($"Error starting services\n{e}");
                            throw;
                        }

                        // Until the command is created, Ctrl+C always unwinds the run without
                        // ending the process. From here, CanCancel decides.
                        cancellable = commandAttributes.CanCancel;
                        var command = CreateCommand(commandType);
                        
                        if (command == null)
                        {
                            // CreateCommand has already reported the unknown name. The finally
                            // block still stops the services and discards the temporary copies,
                            // because commandResult is null.
                            return;
                        }

                        commandResult = command.Execute(mtcStartupArguments.CommandArgs);

                        Output.WriteLine();
                    }
                    catch (OperationCanceledException e) when (e.CancellationToken == cancellationTokenSource.Token)
                    {
                        Output.WriteLine("Cancelled.");
                    }
                    finally
                    {
                        // The handler is removed first, so Ctrl+C during clean-up falls back to
                        // the default console behaviour.
                        Console.CancelKeyPress -= cancelKeyPressHandler;

                        // Same 10-second limit as in the window path. CancellationToken.None keeps
                        // clean-up from stopping early when the run itself was cancelled.
                        DisposeStartupServices(commandResult, CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(10)).Wait();
                    }

                    if (processStartInfo != null)
                    {
                        StartProcess(processStartInfo);
                    }
                }

                // These local functions share the container, the attribute and startupServiceList
                // with both paths above.
                async Task StartStartupServices(CancellationToken cancellationToken)
                {
                    foreach (var startupServiceType in commandAttributes.StartupServices)
                    {
                        var startupService = (IStartupService)container.Resolve(startupServiceType);
                        startupServiceList.Add(startupService);
                        
                        // A Failed result stops the loop, so later services are never started. The
                        // exception goes to the caller's catch.
                        if (await startupService.StartAsync(cancellationToken).ConfigureAwait(false) == StartupServiceStartResult.Failed)
                        {
                            throw new Exception($"Failed to start startup service {startupServiceType.Name}.");
                        }
                    }
                }

                async Task DisposeStartupServices(CommandResult? result, CancellationToken cancellationToken)
                {
                    try
                    {
                        // ToArray takes a snapshot, and Reverse stops the services in the opposite
                        // order to their start. If one StopAsync throws, the rest are skipped, but
                        // the finally block still disposes the context.
                        foreach (var startupService in startupServiceList.ToArray().Reverse())
                        {
                            await startupService.StopAsync(cancellationToken).ConfigureAwait(false);
                        }
                    }
                    finally
                    {
                        // A null result makes the context discard the temporary databases. A
                        // non-null result lets it copy them back over the originals.
                        disposeContext.Dispose(result);
                    }
                }

                ICommand? CreateCommand(Type type)
                {
                    var command = container.Resolve<CommandFactory>().Create(type);
                    
                    if (command == null)
                    {
                        // The name comes from the arguments, so with no command given, the text
                        // shows an empty name even though "help" was looked up.
                        Output.WriteLine("'{0}' is not a valid command.", mtcStartupArguments.Command);
                    }

                    return command;
                }
            }
            catch (Exception e)
            {
                // This catches setup failures, such as container, settings, command lookup or
                // database context errors, as well as exceptions that escape the console path.
                // Only the message is shown. The full exception goes to the log.
                ApplicationLog.WriteError(e);
                Output.StartBuffer();
                Output.WriteLine("Error executing command: {0}", e.Message);
                Output.WriteLine("See log for more details: {0}", _globalAppSettings!.GetSnapshot().LogsDir());
                Output.FlushBuffer();
                
                _outputWindow?.AllowClose();
            }
        }
        catch (Exception e)
        {
            // Reached when output or settings setup itself fails. Output may then have no targets.
            Output.WriteLine(e.ToString());
        }

        if (_outputWindow != null)
        {
            // Blocks until the window closes. Meanwhile the background task writes to it and
            // closes it or allows it to close.
            new Application().Run(_outputWindow);
        }
    }

    /// <summary>
    /// Returning null lets the load fail in the usual way. Any error while resolving is printed and
    /// also turned into null.
    /// </summary>
    private static Assembly? CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
    {
        try
        {
            // Contains matches against the full display name, so any version or culture of these
            // two assemblies is sent to the plugin copy.
            if (args.Name.Contains("Shared.Storage.Sqlite"))
            {
                return ResolvePluginAssembly("ManicTime.Storage.Sqlite", "Shared.Storage.Sqlite.dll");
            }

            if (args.Name.Contains("Shared.ScreenshotStorage.LocalDisk"))
            {
                return ResolvePluginAssembly("ManicTime.ScreenshotStorage.LocalDisk", "Shared.ScreenshotStorage.LocalDisk.dll");
            }

            // Any other assembly is looked up next to the assembly that requested it.
            if (TryResolvePluginDependencyAssembly(args, out var pluginDependencyAssembly))
            {
                return pluginDependencyAssembly;
            }

            return null;
        }
        catch (Exception e)
        {
            Output.WriteLine("Error resolving assembly '{0}' from {1}': {2}", args.Name, args.RequestingAssembly?.FullName, e);
            return null;
        }
    }

    /// <summary>
    /// Loads a plugin assembly from a temp copy of its package Lib folder, not from the package
    /// itself. The whole folder is copied again when the temp copy of the requested file is missing
    /// or differs in length or last write time. For example, a 120000-byte package file against a
    /// 118000-byte temp file recopies every file.
    /// </summary>
    private static Assembly? ResolvePluginAssembly(string pluginName, string assemblyName)
    {
        var settings = _globalAppSettings!.GetSnapshot();

        var packagesDir = new DirectoryInfo(Path.Combine(Path.Combine(Paths.ApplicationDir, "Plugins", "Packages"), pluginName + "\\Lib"));
        
        var tempDir = new DirectoryInfo(Path.Combine(settings.TempDir(), pluginName));

        var assemblyFile = new FileInfo(Path.Combine(packagesDir.FullName, assemblyName));
        var tempAssemblyFile = new FileInfo(Path.Combine(tempDir.FullName, assemblyName));
        
        if (!assemblyFile.Exists)
        {
            // A missing package file turns into an exception, which the resolve handler reports
            // before returning null.
            throw new FileNotFoundException(assemblyFile.FullName);
        }

        if (!tempAssemblyFile.Exists || tempAssemblyFile.Length != assemblyFile.Length || tempAssemblyFile.LastWriteTime != assemblyFile.LastWriteTime)
        {
            if (!tempDir.Exists)
            {
                tempDir.Create();
            }
            
            foreach (var file in packagesDir.GetFiles("*.*", SearchOption.AllDirectories))
            {
                // The relative path keeps each file's subfolder under the temp folder. Files are
                // overwritten, not merged.
                var dir = Paths.GetRelativePath(packagesDir.FullName, file.DirectoryName!);
                
                var destDir = new DirectoryInfo(Path.Join(tempDir.FullName, dir));
                if (!destDir.Exists)
                {
                    destDir.Create();
                }
                
                var destPath = Path.Combine(destDir.FullName, file.Name);
                file.CopyTo(destPath, true);
                // Blocked copies are unblocked before the load.
                if (FileHelper.IsBlocked(destPath))
                {
                    FileHelper.Unblock(destPath);
                }
            }   
        }

        return AssemblyLoadHelper.LoadAssembly(tempAssemblyFile.FullName);
    }
    
    private static bool TryResolvePluginDependencyAssembly(ResolveEventArgs args, out Assembly? requestedAssembly)
    {
        var requestingAssemblyDirectory = args.RequestingAssembly == null ? null : Path.GetDirectoryName(args.RequestingAssembly.Location);
        var requestedAssemblyName = new AssemblyName(args.Name);
        var assemblyFile = new FileInfo(Path.Combine(requestingAssemblyDirectory!, requestedAssemblyName.Name + ".dll"));

        if (!assemblyFile.Exists)
        {
            requestedAssembly = null;
            return false;
        }

        requestedAssembly = Assembly.LoadFile(assemblyFile.FullName);
        return true;
    }
    
    /// <summary>
    /// A null start info means there is nothing to run. Start failures are only logged, never shown
    /// in Output.
    /// </summary>
    private static void StartProcess(ProcessStartInfo? start)
    {
        if (start == null) return;

        try
        {
            ApplicationLog.WriteInfo("Starting {0} {1}", start.FileName, start.Arguments);
            Process.Start(start);
        }
        catch (Exception e)
        {
            ApplicationLog.WriteError(e);
        }
    }
    
    /// <summary>
    /// In UI mode the window is shown at once with "Initializing..." and becomes an Output target.
    /// Otherwise the console is. Both settings objects are created from the full argument list.
    /// </summary>
    private static void InitializeOutput(MtcStartupArguments args)
    {
        if (args.Ui)
        {
            _outputWindow = new OutputWindow();
            _outputWindow.OutputTextBox.Text = "Initializing...";
            _outputWindow.Show();

            Output.Outs.Add(_outputWindow);
        }
        else
        {
            Output.Outs.Add(new ConsoleOutput());
        }

        // SystemInfo is set before the settings objects are created from the same arguments.
        SystemInfo.Current = new WindowsSystemInfo(ApplicationStartTime, args.AllArguments, null, null, null);
        
        var startupArgs = new StartupArguments(args.AllArguments) ;
        _globalAppSettings = new GlobalAppSettings();
        _applicationSettings = new ApplicationSettings(startupArgs,  _globalAppSettings);
    }

    private static IContainer ConfigureServices(string[] commandLineArgs)
    {
        var builder = new ContainerBuilder();
        
        builder.RegisterInstance(_applicationSettings!);
        builder.RegisterInstance(_globalAppSettings!);
        // The first snapshot resolved is reused for the lifetime of the container.
        builder.Register(c => _globalAppSettings!.GetSnapshot()).SingleInstance();
        builder.RegisterInstance(SynchronizationContext.Current!);

        builder.RegisterAssemblyModules(typeof(CommonModule).Assembly);
        builder.RegisterAssemblyModules(typeof(CommonOModule).Assembly);
        builder.RegisterAssemblyModules(typeof(TrackerModule).Assembly);
        builder.RegisterAssemblyModules(typeof(ManicTimeClientModule).Assembly);
        builder.RegisterAssemblyModules(typeof(SharedModule).Assembly);

        // The container registers itself through a closure over this variable. The lambda runs
        // only at resolve time, after Build has assigned it, so resolving IContainer returns the
        // built container.
        IContainer container = null;
        builder.Register<IContainer>(c => container);
        // Populate adds the client's Microsoft DI registrations to the same Autofac builder.
        builder.Populate(
            new ServiceCollection()
            .AddClient(_globalAppSettings, commandLineArgs, "Mtc")
            .AddWindowsClient());

        container = builder.Build();

        return container;
    }

    /// <summary>
    /// Returns the paths the command works with, together with a disposable that finishes the run.
    /// Arguments can override the database and temporary folders; the logs folder always comes from
    /// settings.
    /// </summary>
    private static (CommandExecutionContext, DisposableWithResult<CommandResult>) CreateCommandDatabaseContext(CommonCommandArguments? arguments, string commandName, bool useTemporaryDatabase, CancellationToken cancellationToken)
    {
        var databaseDirectory = arguments?.DatabaseDirectory ?? _globalAppSettings!.GetSnapshot().DataDir();
        var temporaryDirectory = arguments?.TemporaryDirectory ?? _globalAppSettings!.GetSnapshot().TempDir();
        var logsDirectory = _globalAppSettings!.GetSnapshot().LogsDir();

        var databasePath = Path.Combine(databaseDirectory, "ManicTimeCore.db");
        var hasDatabaseFile = File.Exists(databasePath);
        var reportsDatabasePath = Path.Combine(databaseDirectory, "ManicTimeReports.db");
        var hasReportsDatabaseFile = File.Exists(reportsDatabasePath);

        // Each temporary name is made free by a suffix built from the command name, so two
        // commands do not share a copy.
        var temporaryDatabasePath = PathGenerator.GetNextFreeFilePath(Path.Combine(temporaryDirectory, "ManicTimeCore.db"), $".{commandName}");
        var temporaryReportsDatabasePath = PathGenerator.GetNextFreeFilePath(Path.Combine(temporaryDirectory, "ManicTimeReports.db"), $".{commandName}");

        var commandExecutionContext = new CommandExecutionContext(databaseDirectory, temporaryDirectory, databasePath, reportsDatabasePath, temporaryDatabasePath, temporaryReportsDatabasePath, logsDirectory, hasDatabaseFile, hasReportsDatabaseFile, cancellationToken);
        
        // Without a temporary database, the command works on the real files and disposal does
        // nothing.
        if (!useTemporaryDatabase) return (commandExecutionContext, new DisposableWithResult<CommandResult>(_ =>
        {
        }));

        // The settings source is added before the directory check and the copies. So later readers
        // of the settings see the temporary paths even if this method then throws.
        _globalAppSettings!.AddReadOnlySource(new MemorySettingsSource(new DynamicSettings()
            .Update("database.connectionString",
                new SqlConnectionStringBuilder() { DataSource = temporaryDatabasePath }.ConnectionString)
            .Update("reporting.database.connectionString",
                new SqlConnectionStringBuilder() { DataSource = temporaryReportsDatabasePath }
                    .ConnectionString)));
        
        if (!Directory.Exists(databaseDirectory))
        {
            // Thrown to the catch in Main, which logs it and reports the logs folder.
            throw new DirectoryNotFoundException("Database directory does not exist.");
        }

        var disposeContext = new DisposableWithResult<CommandResult>(result =>
        {
            // The original is first moved aside to a free ".Backup" name, then the temporary copy
            // is moved into its place. If that move fails, the backup is moved back before the
            // exception is rethrown. Without a temporary copy to restore, the original stays.
            void RestoreDatabase(string sourcePath, string tempPath, bool restoreFromTemp)
            {
                // Without a temporary copy, or when restoring it is not asked for, nothing is
                // moved.
                if (!(File.Exists(tempPath) & restoreFromTemp)) return;

                var fileName = Path.GetFileName(sourcePath);
                // The backup is left in the temporary folder under a free ".Backup" name. Nothing
                // here deletes it.
                var backupPath = PathGenerator.GetNextFreeFilePath(Path.Combine(temporaryDirectory, fileName), ".Backup");
                File.Move(sourcePath, backupPath);
                
                try
                {
                    File.Move(tempPath, sourcePath);
                }
                catch (Exception e)
                {
                    ApplicationLog.WriteError(e);
                    File.Move(backupPath, sourcePath);
                    throw;
                }
            }
            
            try
            {
                // Only a finished command brings its changes back. The core database is always
                // restored, and the reports database only when the result sets
                // RestoreTemporaryReportsDatabase.
                if (result != null)
                {
                    // RestoreDatabase moves the original away first, so it runs only when the
                    // original still exists.
                    if (File.Exists(databasePath))
                    {
                        RestoreDatabase(databasePath, temporaryDatabasePath, true);
                    }

                    if (File.Exists(reportsDatabasePath))
                    {
                        RestoreDatabase(reportsDatabasePath, temporaryReportsDatabasePath, result.RestoreTemporaryReportsDatabase);
                    }
                }
            }
            finally
            {
                // After a restore the temporary file was moved, so only copies that were not
                // restored, or whose restore failed, are still deleted here.
                if (File.Exists(temporaryDatabasePath)) File.Delete(temporaryDatabasePath);
                if (File.Exists(temporaryReportsDatabasePath)) File.Delete(temporaryReportsDatabasePath);
            }
        });

        try
        {
            // Only existing databases are copied. A missing original leaves no file at the
            // temporary path, and the command starts without one.
            if (hasDatabaseFile)
            {
                File.Copy(databasePath, temporaryDatabasePath, true);
            }
            if (hasReportsDatabaseFile)
            {
                File.Copy(reportsDatabasePath, temporaryReportsDatabasePath, true);
            }
        }
        catch (Exception e)
        {
            ApplicationLog.WriteError(e);
            Output.WriteLine("Error occurred: "
                + e.Message
                + "\nSee log for more details:\n"
                + logsDirectory);
            // If copying fails, the context is disposed at once so partial copies are deleted, and
            // the error ends the run before the command starts.
            disposeContext.Dispose();
            throw;
        }

        // The caller must dispose the context with the command result once the startup services
        // have stopped.
        return (commandExecutionContext, disposeContext);
    }
}
