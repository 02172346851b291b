/*
 * Restores the data from a backup file. The current core and reports databases are first moved to
 * temporary paths from the execution context, then the backup is extracted or copied into place. A
 * .zip backup must hold the core database and may hold the reports database and screenshot files,
 * which replace the current device's screenshots. If restoring fails, the moved databases are put
 * back over whatever was restored, and the error is logged and printed. Screenshot failures are
 * only logged and do not fail the restore.
 */
#nullable disable

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Screenshots;
using Finkit.ManicTime.Shared.Screenshots.Storage;
using Finkit.ManicTime.Shared.Screenshots.Storage.Entities;
using Finkit.ManicTime.Shared.Screenshots.Storage.Events;

namespace Mtc.Commands.Restore;

[Command(
    Info,
    Help,
    displayText: "Restoring database...",
    startupServices: [
        typeof(ScreenshotStorageConfigurationService),
    ])]
public class RestoreCommand(
    ScreenshotStorageService screenshotStorageService,
    ScreenshotDeviceService screenshotDeviceService,
    GlobalAppSettings globalAppSettings,
    CommandExecutionContext executionContext)
    : ICommand
{
    public const string Info = "Restores ManicTime database from backup";
    public const string Help = @"Warning: ManicTime must not be running during restore

Usage: mtc restore <backup file path> [/d:<db directory>] [/t:<temp directory>] [/c:<shell command>]
                                      [/ca:<shell command args>] [/w:<process id list>]

  <backup file path>       Backup file path
  /d:<db directory>        Data directory
                           If not set, default data directory will be used
  /t:<temp directory>      Directory for temporary files
                           If not set, data directory will be used
  /w:<process id list>     Comma-separated id list of processes to wait
  /c:<shell command>       Shell command to execute after restore
  /ca:<shell command args> Shell command arguments

Example:  mtc restore c:\backup\ManicTime.zip";

    /// <summary>
    /// Name of the folder at the root of the archive that holds the screenshot entries.
    /// </summary>
    private const string _screenshotRoot = "Screenshots";

    private readonly ScreenshotStorageService _screenshotStorageService = screenshotStorageService;
    private readonly ScreenshotDeviceService _screenshotDeviceService = screenshotDeviceService;
    private readonly GlobalAppSettings _globalAppSettings = globalAppSettings;
    private readonly CommandExecutionContext _executionContext = executionContext;

    public CommandResult Execute(string[] args)
    {
        // Argument errors are reported before any file is touched.
        var arguments = new RestoreCommandArguments(args);
        if (!string.IsNullOrEmpty(arguments.Error))
        {
            Output.WriteLine(arguments.Error);

            return CommandResult.WaitForButtonThenClose;
        }

        try
        {
            // Checked before the databases are moved, so a wrong path leaves the current data in
            // place.
            if (!File.Exists(arguments.BackupFilePath))
            {
                throw new FileNotFoundException("Backup file does not exist");
            }

            // All these paths come from the execution context; the parsed arguments supply only
            // the backup path.
            var databasePath = _executionContext.DatabasePath;
            var reportsDatabasePath = _executionContext.ReportsDatabasePath;
            var databaseDirectory = _executionContext.DatabaseDirectory;
            var temporaryDirectory = _executionContext.TemporaryDirectory;
            var temporaryDatabasePath = _executionContext.TemporaryDatabasePath;
            var temporaryReportsDatabasePath = _executionContext.TemporaryReportsDatabasePath;

            // Moving empties the target paths, which the extraction and copy below depend on
            // because they do not overwrite. A missing current core database also makes this
            // false, so the command ends here without restoring.
            bool hasMovedDatabases = TryMoveDatabases(databasePath, reportsDatabasePath, temporaryDatabasePath, temporaryReportsDatabasePath);

            if (!hasMovedDatabases)
            {
                return CommandResult.WaitForButtonThenClose;
            }

            try
            {
                Output.WriteLine($"Restoring data from '{arguments.BackupFilePath}' to '{databasePath}'");

                if (!File.Exists(arguments.BackupFilePath))
                {
                    throw new ArgumentException("Backup file not found.");
                }

                // Matched exactly against the extension string. Any extension other than .sdf and
                // .zip is treated as a raw core database file.
                switch (Path.GetExtension(arguments.BackupFilePath))
                {
                    case ".sdf":
                        throw new NotSupportedException("Restoring old database (.sdf) is not supported.");
                    case ".zip":

                        using (var s = File.OpenRead(arguments.BackupFilePath))
                        using (var zip = new ZipArchive(s, ZipArchiveMode.Read))
                        {
                            ZipArchiveEntry coreDatabaseEntry = null;
                            ZipArchiveEntry reportsDatabaseEntry = null;
                            List<ZipArchiveEntry> screenshotsDirectoryEntries = [];

                            // find entries
                            foreach (var entry in zip.Entries)
                            {
                                // Entries are matched by full name, so the databases must sit at
                                // the archive root. A later entry with the same name replaces an
                                // earlier one.
                                switch (entry.FullName)
                                {
                                    case "ManicTimeCore.db":
                                        coreDatabaseEntry = entry;
                                        break;
                                    case "ManicTimeReports.db":
                                        reportsDatabaseEntry = entry;
                                        break;
                                    default:
                                        // Screenshot entries are those under the Screenshots
                                        // folder, matched case-insensitively using this platform's
                                        // separator.
                                        if (entry.FullName.StartsWith(_screenshotRoot + Path.DirectorySeparatorChar,
                                                StringComparison.OrdinalIgnoreCase))
                                        {
                                            screenshotsDirectoryEntries.Add(entry);
                                        }

                                        break;
                                }
                            }

                            // Thrown inside the inner try, so the moved databases are put back.
                            if (coreDatabaseEntry == null)
                            {
                                throw new ArgumentException("Invalid Backup data, core database not found.");
                            }

                            // Screenshot storage is initialized before anything is extracted, so a
                            // failure there aborts while the original databases can still be put
                            // back untouched.
                            var screenshotsRestoreEnabled = screenshotsDirectoryEntries.Any();
                            if (screenshotsRestoreEnabled)
                            {
                                try
                                {
                                    // Wait blocks on the task, and its failure is rewrapped with a
                                    // clearer message.
                                    _screenshotStorageService.Initialize(throwOnFailure: true).Wait();
                                }
                                catch (Exception e)
                                {
                                    throw new InvalidOperationException("Unable to establish screenshots directory.", e);
                                }
                            }

                            Output.WriteLine("Restoring core database...");
                            // Extracts without overwrite; the path is free because the earlier
                            // move emptied it.
                            coreDatabaseEntry.ExtractToFile(databasePath);

                            // If the backup has no reports entry, no reports database is written
                            // here.
                            if (reportsDatabaseEntry != null)
                            {
                                Output.WriteLine("Restoring reports database...");
                                reportsDatabaseEntry.ExtractToFile(reportsDatabasePath);
                            }

                            if (screenshotsRestoreEnabled)
                            {
                                RestoreScreenshots(arguments, screenshotsDirectoryEntries);
                            }
                        }

                        break;
                    default:
                        // The backup is copied directly as the core database; File.Copy without
                        // overwrite relies on the emptied path.
                        File.Copy(arguments.BackupFilePath, databasePath);
                        break;
                }

                Output.WriteLine("Data restored successfully!");
            }
            catch (Exception)
            {
                // move back old database to original location, over what was restored of it
                File.Move(temporaryDatabasePath, databasePath, true);
                // The reports database is moved back only if one was moved away, and overwriting
                // replaces any partly extracted file.
                if (File.Exists(temporaryReportsDatabasePath))
                {
                    File.Move(temporaryReportsDatabasePath, reportsDatabasePath, true);
                }

                Output.WriteLine("Current databases moved back to original location.");

                // Rethrown so the outer handler logs the error and prints the message.
                throw;
            }

            // A successful restore also waits for a key before closing.
            return CommandResult.WaitForButtonThenClose;
        }
        catch (Exception e)
        {
            // Logs any failure, from the missing backup file through the put-back above.
            ApplicationLog.WriteError(e);

            Output.WriteLine("Error restoring data: " + e.Message + "\nSee log for more details:\n" +
                             _globalAppSettings.GetSnapshot().LogsDir());
        }

        return CommandResult.WaitForButtonThenClose;
    }

    /// <summary>
    /// Returns true once the file is moved, and false only when there is no file to move. On
    /// IOException it makes up to three attempts five seconds apart, then rethrows the last
    /// failure. Other exception types propagate at once.
    /// </summary>
    private static bool MoveDatabaseFile(string databasePath, string temporaryDatabasePath, string databaseType)
    {
        if (File.Exists(databasePath))
        {
            for (int attempt = 0; attempt < 3; attempt++)
            {
                Output.WriteLine("Moving current " + databaseType + " database to temporary location.");

                try
                {
                    File.Move(databasePath, temporaryDatabasePath);
                    return true;
                }
                catch (IOException e)
                {
                    // For example, a failure on attempt 0 leaves 2, on attempt 1 leaves 1, and on
                    // attempt 2 leaves 0, so the third IOException is rethrown unchanged.
                    int attemptsLeft = 3 - attempt - 1;

                    if (attemptsLeft == 0)
                    {
                        throw;
                    }

                    ApplicationLog.WriteError(e);
                    Output.WriteLine($"Unable to move {databaseType} database. Please make sure ManicTime is not running.\n" +
                                     $"Retrying in 5 seconds. {attemptsLeft} {(attemptsLeft == 1 ? "attempt" : "attempts")} left.");

                    // Blocks the thread for five seconds before the next attempt.
                    Thread.Sleep(5000);
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Clears the screenshots of the device built by the device service, then extracts each entry
    /// under that device's path. If one entry fails, the failure is logged and the loop continues.
    /// If the delete fails, the failure is logged and no entries are extracted.
    /// </summary>
    private void RestoreScreenshots(RestoreCommandArguments arguments, List<ZipArchiveEntry> screenshotsDirectoryEntries)
    {
        try
        {
            Output.WriteLine("Restoring screenshots...");

            DeviceCaptureDirectory device = _screenshotDeviceService.BuildDevice();
            // Deleting first means the device ends up holding only the backup's screenshots.
            _screenshotDeviceService.DeleteDeviceAsync(device, ScreenshotDeleteReason.RestoredFromBackup, CancellationToken.None).Wait();

            var totalScreenshotEntriesCount = screenshotsDirectoryEntries.Count;

            foreach (var (screenshotEntry, i) in screenshotsDirectoryEntries.Select((x, i) => (x, i)))
            {
                // The counter is zero-based, so it prints 0/N up to N-1/N.
                Output.WriteLine($"Restoring screenshots ({i}/{totalScreenshotEntriesCount})");

                try
                {
                    // resolve relative path
                    string screenshotRelativePath = GetRelativeScreenshotPath(_screenshotRoot, screenshotEntry.FullName);
                    // get full device path
                    var devicePath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(device.Path));
                    // Combine followed by GetFullPath resolves any ".." segments, so the check
                    // below sees where the file would actually land.
                    var newPath = Path.GetFullPath(Path.Combine(devicePath, screenshotRelativePath));

                    // Appending the separator means a sibling folder whose name merely starts with
                    // the device folder's name also fails the check. Entries that fail are logged
                    // by the catch and skipped.
                    if (!newPath.StartsWith(devicePath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException(
                            "Screenshot entry path is outside of the device directory: " + screenshotEntry.FullName);
                    }

                    // Directory creation and extraction run as one action through IOHelper's retry
                    // helper.
                    IOHelper.PerformIOActionWithRetry(() =>
                    {
                        var targetFileInfo = new FileInfo(newPath);

                        DirectoryInfo directory = targetFileInfo.Directory;

                        // A target path with no parent directory is skipped silently.
                        if (directory == null)
                        {
                            return;
                        }

                        if (!directory.Exists)
                        {
                            directory.Create();
                        }

                        // Overwrites any existing file at the same path.
                        screenshotEntry.ExtractToFile(newPath, true);
                    });
                }
                catch (Exception e)
                {
                    ApplicationLog.WriteError(e);
                }
            }
        }
        catch (Exception e)
        {
            ApplicationLog.WriteError(e);
        }
    }

    /// <summary>
    /// Strips leading separators so Path.Combine treats the result as relative. A rooted second
    /// argument would make Combine discard the device path.
    /// </summary>
    internal static string GetRelativeScreenshotPath(string rootDir, string path)
        => Paths.GetRelativePath(rootDir, path).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    /// <summary>
    /// Returns false when the core database is missing or its move fails without throwing. The
    /// reports database is optional. Moves done before a false return or a throw are undone in the
    /// finally block.
    /// </summary>
    private static bool TryMoveDatabases(
        string databasePath,
        string reportsDatabasePath,
        string temporaryDatabasePath,
        string temporaryReportsDatabasePath)
    {
        // Each is set only after a successful move, so the finally undoes just the moves that
        // actually happened.
        string movedDatabasePath = null;
        string movedReportsDatabasePath = null;
        bool restore = false;

        try
        {
            if (!MoveDatabaseFile(databasePath, temporaryDatabasePath, "core"))
            {
                Output.WriteLine("Error restoring core database.");
                // The core move returns false only when there is no file, so nothing has been
                // moved yet and the finally has nothing to undo.
                restore = true;

                return false;
            }

            movedDatabasePath = temporaryDatabasePath;

            // The reports database is not required; if it is absent, only the core database is
            // moved.
            if (File.Exists(reportsDatabasePath))
            {
                if (!MoveDatabaseFile(reportsDatabasePath, temporaryReportsDatabasePath, "reports"))
                {
                    Output.WriteLine("Error restoring reports database.");
                    restore = true;

                    return false;
                }

                movedReportsDatabasePath = temporaryReportsDatabasePath;
            }
        }
        catch
        {
            // An exception from a move, such as the third IOException, also triggers the put-back
            // before it propagates.
            restore = true;
            throw;
        }
        finally
        {
            if (restore)
            {
                // move back old database to original location
                if (movedDatabasePath != null)
                {
                    // Moves without overwrite, back to the path that the earlier move emptied.
                    File.Move(temporaryDatabasePath, databasePath);
                }

                if (movedReportsDatabasePath != null)
                {
                    File.Move(movedReportsDatabasePath, reportsDatabasePath);
                }
            }
        }

        return true;
    }
}
