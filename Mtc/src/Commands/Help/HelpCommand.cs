/*
 * Prints help text. If the first argument names a known command, it shows that command's Info and
 * Help texts from its Command attribute. Otherwise it shows the general usage and a list of the
 * other commands. Output is buffered and flushed at the end.
 */
#nullable disable

using System;
using System.Linq;

namespace Mtc.Commands.Help;

[Command(
    Info,
    Help)]
public class HelpCommand : ICommand
{
    public const string Info = "Displays help for selected command";
    public const string Help = "usage: mtc help <command>";

    private readonly CommandFactory _commandFactory;

    public HelpCommand(CommandFactory commandFactory)
    {
        _commandFactory = commandFactory;
    }

    public CommandResult Execute(string[] args)
    {
        Output.SetConsoleMode(true);
        Output.StartBuffer();

        // Null when there are no arguments or the factory returns no type for the name, so unknown
        // names fall back to the general help.
        var attribute = args is { Length: not 0 } ? _commandFactory.GetCommandType(args[0])?.GetCommandAttribute() : null;

        if (attribute == null)
        {
            DisplayHelp();
        }
        else
        {
            Output.WriteLine(attribute.Info);
            Output.WriteLine();
            Output.WriteLine(attribute.Help);
        }

        Output.FlushBuffer();

        return CommandResult.WaitForButtonThenClose;
    }

    public void DisplayHelp()
    {
        Output.WriteLine("usage: mtc [/ui] <command> [<args>]");
        Output.WriteLine();
        Output.WriteLine("Available commands:");

        // The help command leaves itself out of the list.
        var commands = _commandFactory
            .GetAllTypes()
            .Where(c => c != GetType())
            .ToArray();

        foreach (var command in commands)
        {
            // Names are lowercased and left-aligned in a 12-character column, followed by the
            // command's Info text.
            Output.WriteLine("  {0, -12} {1}", command.GetCommandName().ToLowerInvariant(), command.GetCommandAttribute().Info);
        }

        Output.WriteLine();
        Output.WriteLine("Run 'mtc help <command>' for more help on each command.");
    }
}
