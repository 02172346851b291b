/*
 * Takes the first argument as the backup file path, even if it looks like an option. Every later
 * argument must start with a common prefix. A missing path or a bad argument is reported through
 * Error.
 */
#nullable disable

using System;
using System.Linq;

namespace Mtc.Commands.Restore;

public class RestoreCommandArguments
{
    public string Error { get; }
    public string BackupFilePath { get; }

    public RestoreCommandArguments(string[] args)
    {
        if (args.Length > 0)
        {
            BackupFilePath = args[0];
        }

        foreach (var arg in args.Skip(1))
        {
            // The first bad argument stops parsing.
            if (!CommonCommandArguments.CommonStartsWithArguments.Any(a => arg.StartsWith(a)))
            {
                Error = "Invalid command argument: " + arg;

                return;
            }
        }

        if (BackupFilePath == null)
        {
            Error = "Backup file path not set";
        }
    }
}
