/*
 * Runs an export of a local timeline through a running tracker process. ExportCommandArguments
 * parses the command line, ExecuteAsync connects the message client, and ExportAsync sends one
 * export request whose progress responses are printed as percentages. Execute is the synchronous
 * entry point: it blocks on ExecuteAsync and unwraps cancellation. The client is disconnected in a
 * finally block if it is connected. Errors other than cancellation are logged and printed, and
 * ExecuteAsync returns WaitForButtonThenClose on every path that returns.
 */
#nullable disable

using System;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Common.Export.Messaging;
using Finkit.ManicTime.Common.Messaging;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DataExport;
using Finkit.ManicTime.Shared.Logging;

namespace Mtc.Commands.Export;

[Command(
    Info,
    Help,
    null,
    displayText: "Exporting...",
    true)]
public class ExportCommand(
    MessageClient messageClient,
    CommandExecutionContext executionContext,
    GlobalAppSettings globalAppSettings)
    : ICommand
{
    /// <summary>
    /// Cancellation uses the execution context's token, which is passed to both the connect call
    /// and the export call.
    /// </summary>
    public bool CanCancel => true;

    /// <summary>
    /// Parse format for /fd and /td. The single-letter M and d also accept two digits, so both
    /// 2017-1-5 and 2017-01-05 parse.
    /// </summary>
    public const string InputDateFormat = "yyyy-M-d";

    public const string Info = "Exports timeline activities";
    public const string Help = @"Usage: mtc export <timeline schema> <file path> [/fd:<from date>] [/td:<to date>]
                                                [/excel] [/q:<query filter>]

  <timeline schema>        Schema of local timeline to export
                           Available schemas:
                           ManicTime/Tags
                           ManicTime/ComputerUsage
                           ManicTime/Applications
                           ManicTime/Documents
  <file path>              Full path with file name
  /fd:<from date>          From date (yyyy-mm-dd)
  /td:<to date>            To date (yyyy-mm-dd)
  /excel                   Export data to MS Excel file 
                           (default is Comma-separated values(CSV) file)
  /q:<query filter>        Filter

Example: mtc export ManicTime/Tags C:\path\filename.csv /fd:2017-1-1 /td:2017-1-31";

    public CommandResult Execute(string[] args)
    {
        try
        {
            // Blocking on .Result wraps any failure in an AggregateException, which is handled
            // below.
            return ExecuteAsync(args, executionContext.CancellationToken).Result;
        }
        catch (AggregateException e)
        {
            // Flatten unwraps nested aggregates so the cancellation check sees the real first
            // inner exception.
            var innerException = e.Flatten().InnerException;

            if (innerException is OperationCanceledException)
            {
                // Cancellation is rethrown unwrapped so the caller sees an
                // OperationCanceledException. Any other failure keeps its AggregateException
                // wrapper.
                throw innerException;
            }

            throw;
        }
    }

    public async Task<CommandResult> ExecuteAsync(string[] args, CancellationToken cancellationToken)
    {
        // The snapshot is taken up front only to print the logs directory in the error messages.
        var snapshot = globalAppSettings.GetSnapshot();

        var arguments = new ExportCommandArguments(args);

        // A parse error stops the command before any connection is attempted.
        if (!string.IsNullOrEmpty(arguments.Error))
        {
            Output.WriteLine(arguments.Error);

            return CommandResult.WaitForButtonThenClose;
        }

        try
        {
            try
            {
                // Waits at most one second for the tracker; a timeout is taken to mean it is not
                // running.
                await messageClient.ConnectAsync(TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                Output.WriteLine(
                    "Unable to establish connection with ManicTime Tracker. Export command requires ManicTime Tracker to be running.");

                // Returning from inside the try still runs the finally, which disconnects only if
                // the connect left the client connected.
                return CommandResult.WaitForButtonThenClose;
            }

            await ExportAsync(
                arguments.TimelineSchema,
                arguments.FilePath,
                arguments.From,
                arguments.To,
                arguments.ExportType,
                true,
                arguments.QueryText,
                cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException e) when (e.CancellationToken == cancellationToken)
        {
            // Only cancellation of this command's own token propagates. A cancellation raised with
            // another token falls through to the generic handler and is logged as an error.
            throw;
        }
        catch (MessageHandlerException e)
        {
            // A MessageHandlerException carries the remote failure in ExceptionInfo, so that
            // message is printed instead of the wrapper's.
            ApplicationLog.WriteError(e);

            Output.WriteLine("Error exporting timeline: " + e.ExceptionInfo.Message + "\nSee log for more details:\n" +
                             snapshot.LogsDir());
        }
        catch (Exception e)
        {
            ApplicationLog.WriteError(e);

            Output.WriteLine("Error exporting timeline: " + e.Message + "\nSee log for more details:\n" +
                             snapshot.LogsDir());
        }
        finally
        {
            if (messageClient.IsConnected)
            {
                // CancellationToken.None lets the disconnect complete even when the command's
                // token is already canceled.
                await messageClient.DisconnectAsync(CancellationToken.None).ConfigureAwait(false);
            }
        }

        return CommandResult.WaitForButtonThenClose;
    }

    private async Task ExportAsync(
        string timelineSchema,
        string fileName,
        int? fromDate,
        int? toDate,
        ExportType type,
        bool orderAscending,
        string queryText,
        CancellationToken cancellationToken)
    {
        // Shared by both local functions. Starting at -1 ensures the first computed percentage,
        // even 0, is printed.
        int lastReportedProgress = -1;

        await messageClient.EnumerateAsync(
                new ExportActivityRequest(
                    timelineSchema: timelineSchema,
                    fileName: fileName,
                    exportType: type,
                    fromDate: fromDate,
                    toDate: toDate,
                    orderAscending: orderAscending,
                    queryText: queryText),
                ReportResponse,
                cancellationToken)
            .ConfigureAwait(false);

        // Forces a final 100% after the enumeration completes; nothing is printed if the last
        // response already rounded to 100.
        Report(100, 100);

        return;

        // Called for each progress response. It returns an already completed task because printing
        // is synchronous.
        Task ReportResponse(ExportActivityProgressResponse t, CancellationToken ct)
        {
            Report(t.CurrentProgress, t.MaximumProgress);

            return Task.FromResult(true);
        }

        void Report(int currentProgress, int maximumProgress)
        {
            // Rounds the ratio to one decimal, giving steps of 10. For example, 37 of 100 gives
            // 0.37, which rounds to 0.4 and prints as 40%.
            var reportProgress = (int)(Math.Round(currentProgress / (double)maximumProgress, 1) * 100);

            // Only changes are printed, so many responses within the same 10% step produce a
            // single line.
            if (reportProgress != lastReportedProgress)
            {
                ReportProgress(lastReportedProgress = reportProgress);
            }
        }
    }

    internal static void ReportProgress(int progress)
    {
        Output.WriteLine($"{progress}%");
    }
}
