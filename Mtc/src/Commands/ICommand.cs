#nullable disable

namespace Mtc.Commands;

public interface ICommand
{
    CommandResult Execute(string[] args);
}

/// <summary>How the output window ends after a command, and whether the temporary reports database is kept.</summary>
public class CommandResult
{
    public static readonly CommandResult Close = new();

    public static readonly CommandResult WaitForButtonThenClose = new() { WaitForCloseButton = true };

    public bool WaitForCloseButton { get; init; }

    public bool RestoreTemporaryReportsDatabase { get; init; }
}
