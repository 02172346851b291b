#nullable disable

using System;

namespace Mtc.Commands;

/// <summary>
/// Describes a command: its info line and help, another name it answers to, the text shown while
/// it runs, whether it can be cancelled, whether it works on temporary copies of the databases,
/// and the startup services it needs.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public class CommandAttribute : Attribute
{
    public CommandAttribute(
        string info,
        string help,
        string name = null,
        string displayText = null,
        bool canCancel = false,
        bool useTemporaryDatabase = false,
        Type[] startupServices = null)
    {
        Info = info;
        Help = help;
        Name = name;
        DisplayText = displayText;
        CanCancel = canCancel;
        UseTemporaryDatabase = useTemporaryDatabase;
        StartupServices = startupServices ?? [];
    }

    public string Info { get; }

    public string Help { get; }

    /// <summary>Another name of the command, beside the class name less "Command".</summary>
    public string Name { get; }

    /// <summary>Shown when the command starts.</summary>
    public string DisplayText { get; }

    public bool CanCancel { get; }

    public bool UseTemporaryDatabase { get; }

    /// <summary>The IStartupService types started before the command runs.</summary>
    public Type[] StartupServices { get; }
}
