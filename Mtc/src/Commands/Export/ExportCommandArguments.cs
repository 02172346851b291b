/*
 * Parses the export command line. The first two arguments are the timeline schema and the file
 * path, and each later argument must be a known option or start with one of the common prefixes.
 * Problems are reported through Error, not exceptions. A bad date or an unknown option stops
 * parsing at once, while missing values are checked at the end.
 */
#nullable disable

using System;
using System.Globalization;
using System.Linq;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DataExport;

namespace Mtc.Commands.Export;

public class ExportCommandArguments
{
    public string Error { get; }
    public string TimelineSchema { get; }
    public string FilePath { get; }
    /// <summary>
    /// Holds an int, produced by converting a Date built from the parsed DateTime.
    /// </summary>
    public int? From { get; }
    public int? To { get; }
    /// <summary>
    /// Stays at the enum's default value unless /excel is given.
    /// </summary>
    public ExportType ExportType { get; }
    public string QueryText { get; }

    public ExportCommandArguments(string[] args)
    {
        // With fewer than two arguments both values stay null, and the final checks report the
        // problem.
        if (args.Length > 1)
        {
            TimelineSchema = args[0];
            FilePath = args[1];
        }

        foreach (var arg in args.Skip(2))
        {
            if (arg.StartsWith("/fd:"))
            {
                // GetArgumentValue returns null for an empty value, which TryParseExact rejects,
                // so "/fd:" alone counts as an invalid date.
                if (!DateTime.TryParseExact(GetArgumentValue(arg), ExportCommand.InputDateFormat,
                    DateTimeFormatInfo.CurrentInfo, DateTimeStyles.AssumeLocal, out DateTime dateTime))
                {
                    Error = "Invalid 'from date' parameter";

                    return;
                }

                From = new Date(dateTime);
            }
            else if (arg.StartsWith("/td:"))
            {
                if (!DateTime.TryParseExact(GetArgumentValue(arg), ExportCommand.InputDateFormat,
                    DateTimeFormatInfo.CurrentInfo, DateTimeStyles.AssumeLocal, out DateTime dateTime))
                {
                    Error = "Invalid 'to date' parameter";

                    return;
                }

                To = new Date(dateTime);
            }
            else if (arg.StartsWith("/q:"))
            {
                QueryText = GetArgumentValue(arg);
            }
            else if (arg == "/excel")
            {
                ExportType = ExportType.Xlsx;
            }
            else if (!CommonCommandArguments.CommonStartsWithArguments.Any(a => arg.StartsWith(a)))
            {
                Error = "Invalid command argument: " + arg;

                return;
            }
        }

        // Later checks overwrite Error, so only the last failure is kept. With no arguments at
        // all, the message is "File path not set".
        if (TimelineSchema == null)
        {
            Error = "Timeline schema not set";
        }

        if (FilePath == null)
        {
            Error = "File path not set";
        }

        // A date range needs both ends; giving only one date is an error.
        if (From != null || To != null)
        {
            if (From == null || To == null)
            {
                Error = "When limiting export date, both 'from' and 'to' parameters have to be specified.";
            }
        }
    }

    private static string GetArgumentValue(string arg)
    {
        // Splits at the first colon, so a query such as "/q:a:b" yields "a:b".
        var splitIndex = arg.IndexOf(':');

        if (splitIndex != -1)
        {
            var value = arg.Substring(splitIndex + 1);

            // Blank or whitespace-only values give null; other values are returned trimmed.
            if (value.Trim() != "")
            {
                return value.Trim();
            }
        }

        return null;
    }
}
