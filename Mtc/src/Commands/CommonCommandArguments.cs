#nullable disable

using System;
using System.Linq;
using System.Threading;

namespace Mtc.Commands;

/// <summary>
/// The switches every command takes: /d: data directory, /t: temporary directory (the data
/// directory when not set), /c: and /ca: a shell command and its arguments to run afterwards,
/// /w: a comma-separated list of process ids to wait for.
/// </summary>
public class CommonCommandArguments
{
    public static readonly string[] CommonStartsWithArguments = ["/d:", "/t:", "/c:", "/ca:", "/w:"];

    public CommonCommandArguments(string[] args)
    {
        foreach (var arg in args ?? [])
        {
            var value = arg.Substring(arg.IndexOf(':') + 1);
            if (arg.StartsWith("/d:"))
                DatabaseDirectory = value;
            else if (arg.StartsWith("/t:"))
                TemporaryDirectory = value;
            else if (arg.StartsWith("/ca:"))
                ShellCommandArguments = value;
            else if (arg.StartsWith("/c:"))
                ShellCommand = value;
            else if (arg.StartsWith("/w:"))
                ProcessIds = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(int.Parse).ToArray();
        }

        TemporaryDirectory ??= DatabaseDirectory;
    }

    public string DatabaseDirectory { get; }

    public string TemporaryDirectory { get; }

    public string ShellCommand { get; }

    public string ShellCommandArguments { get; }

    public int[] ProcessIds { get; } = [];
}

/// <summary>Where a command's databases are, and the token that cancels it.</summary>
public class CommandExecutionContext(
    string databaseDirectory,
    string temporaryDirectory,
    string databasePath,
    string reportsDatabasePath,
    string temporaryDatabasePath,
    string temporaryReportsDatabasePath,
    string logsDirectory,
    bool hasDatabaseFile,
    bool hasReportsDatabaseFile,
    CancellationToken cancellationToken)
{
    public string DatabaseDirectory { get; } = databaseDirectory;
    public string TemporaryDirectory { get; } = temporaryDirectory;
    public string DatabasePath { get; } = databasePath;
    public string ReportsDatabasePath { get; } = reportsDatabasePath;
    public string TemporaryDatabasePath { get; } = temporaryDatabasePath;
    public string TemporaryReportsDatabasePath { get; } = temporaryReportsDatabasePath;
    public string LogsDirectory { get; } = logsDirectory;
    public bool HasDatabaseFile { get; } = hasDatabaseFile;
    public bool HasReportsDatabaseFile { get; } = hasReportsDatabaseFile;
    public CancellationToken CancellationToken { get; } = cancellationToken;
}
