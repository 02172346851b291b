/*
 * Resets the ids of the database by calling ResetDatabaseIdsService, with the startup services
 * named in its attribute. Execute validates the arguments, then blocks on ExecuteAsync and unwraps
 * cancellation from the AggregateException. The outcome is printed as a success or failure
 * message, returning Close on success and WaitForButtonThenClose on failure.
 */
#nullable disable

using System;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Client.ResetDatabaseIds;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DatabaseInitialization;
using Finkit.ManicTime.Shared.Logging;

namespace Mtc.Commands.ResetDatabaseIds;

[Command(
    Info,
    Help,
    "resetdb",
    displayText: "Resetting database ids...",
    true,
    true,
    startupServices: [
        typeof(DatabaseInitializationService),
        typeof(DatabaseSettingsSourceStartupService),
    ])]
public class ResetDatabaseIdsCommand(CommandExecutionContext executionContext, ResetDatabaseIdsService resetDatabaseIdsService) : ICommand
{
    public const string Info = "Resets database ids for ManicTime database";
    public const string Help = @"Warning: ManicTime must not be running during database ids reset

Usage: mtc resetdatabaseids    [/c:<shell command>]
                               [/ca:<shell command args>] [/w:<process id list>]

  /w:<process id list>     Comma-separated id list of processes to wait
  /c:<shell command>       Shell command to execute after restore
  /ca:<shell command args> Shell command arguments

Example:  mtc resetdb";

    public CommandResult Execute(string[] args)
    {
        try
        {
            var arguments = new ResetDatabaseIdsCommandArguments(args);
            // Invalid arguments end the command before the service is called.
            if (!string.IsNullOrEmpty(arguments.Error))
            {
                Output.WriteLine(arguments.Error);

                return CommandResult.WaitForButtonThenClose;
            }

            // Blocking on .Result surfaces failures as an AggregateException, which is handled
            // below.
            return ExecuteAsync(arguments, executionContext.CancellationToken).Result;
        }
        catch (AggregateException e)
        {
            var innerException = e.Flatten().InnerException;

            if (innerException is OperationCanceledException)
            {
                // Only cancellation is rethrown unwrapped; other failures keep the wrapper.
                throw innerException;
            }

            throw;
        }
    }

    public async Task<CommandResult> ExecuteAsync(ResetDatabaseIdsCommandArguments arguments, CancellationToken cancellationToken)
    {
        if (await ResetDatabaseIdsAsync(cancellationToken).ConfigureAwait(false))
        {
            Output.WriteLine("Database ids reset successfully!");

            // On success the command closes without waiting for a key.
            return CommandResult.Close;
        }

        Output.WriteLine("Failed to reset database ids!");

        return CommandResult.WaitForButtonThenClose;
    }

    private async Task<bool> ResetDatabaseIdsAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Every exception, cancellation included, is logged and turned into false, so the
            // caller sees only success or failure.
            await resetDatabaseIdsService.ResetAsync(cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (Exception e)
        {
            ApplicationLog.WriteError(e);
            return false;
        }
    }
}
