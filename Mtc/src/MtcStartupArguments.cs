/*
 * Splits command-line arguments into a /ui flag, a command and the command's own arguments.
 */
using System.Linq;
using Finkit.ManicTime.Shared.Helpers;

namespace Mtc;

public class MtcStartupArguments
{
	private const string UiToken = "/ui";
	public bool Ui { get; set; }
	public string Command { get; set; }
	public string[] CommandArgs { get; set; }
	public string[] AllArguments { get; set; }

	public MtcStartupArguments(string[] args)
	{
		AllArguments = args;
		var argumentsStart = 0;
		foreach (var arg in args)
		{
			argumentsStart++;
			if (arg.EqualsIgnoringCase(UiToken))
			{
				Ui = true;
			}
			else if (!arg.StartsWith("/"))
			{
				Command = arg;
				// argumentsStart already counts the command, so for "/ui sync a b" it is 2 and
				// CommandArgs is [a, b]; with no command, Command and CommandArgs stay null.
				CommandArgs = args.Skip(argumentsStart).ToArray();
				break;
			}
		}
	}
}
