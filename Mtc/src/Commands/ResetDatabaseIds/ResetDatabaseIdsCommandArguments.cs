/*
 * Checks that every argument starts with one of the common prefixes. The first argument that does
 * not sets Error and stops the check; no arguments at all is valid.
 */
#nullable disable

using System.Linq;

namespace Mtc.Commands.ResetDatabaseIds;

public class ResetDatabaseIdsCommandArguments
{
    public string Error { get; }

    public ResetDatabaseIdsCommandArguments(string[] args)
    {
        foreach (string arg in args)
        {
            if (!CommonCommandArguments.CommonStartsWithArguments.Any(a => arg.StartsWith(a)))
            {
                Error = "Invalid command argument: " + arg;

                return;
            }
        }
    }
}
