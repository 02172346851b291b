#nullable disable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autofac;

namespace Mtc.Commands;

public static class CommandHelper
{
    private const string CommandSuffix = "Command";

    /// <summary>The command types among the assembly's types that load (as Autofac scans them).</summary>
    public static Type[] FindAssemblyCommandTypes(Assembly assembly)
        => LoadableTypes(assembly)
            .Where(t => typeof(ICommand).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<CommandAttribute>(false) != null)
            .OrderBy(GetCommandName)
            .ToArray();

    private static IEnumerable<Type> LoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException e)
        {
            return e.Types.Where(t => t != null);
        }
    }

    /// <summary>The command answering to <paramref name="name"/>; an unknown name throws with a message that says so.</summary>
    public static Type GetCommandTypeWithName(this IEnumerable<Type> commandTypes, string name)
        => commandTypes.FindCommandType(name) ?? throw new ArgumentException($"'{name}' is not a valid command.");

    /// <summary>The command whose name (the class name less "Command") or attribute name is <paramref name="name"/>, in any case.</summary>
    public static Type FindCommandType(this IEnumerable<Type> commandTypes, string name)
        => commandTypes.FirstOrDefault(t =>
            string.Equals(t.GetCommandName(), name, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(t.GetCommandAttribute().Name, name, StringComparison.OrdinalIgnoreCase));

    public static CommandAttribute GetCommandAttribute(this Type commandType) => commandType.GetCustomAttribute<CommandAttribute>(false);

    public static string GetCommandName(this Type commandType)
        => commandType.Name.EndsWith(CommandSuffix) ? commandType.Name[..^CommandSuffix.Length] : commandType.Name;
}

/// <summary>Makes the commands of this program from the container.</summary>
public class CommandFactory
{
    private readonly ILifetimeScope _scope;
    private readonly Type[] _commandTypes = CommandHelper.FindAssemblyCommandTypes(typeof(CommandFactory).Assembly);

    public CommandFactory(IComponentContext context)
    {
        _scope = context.Resolve<ILifetimeScope>();
    }

    public ICommand Create(Type commandType) => commandType == null ? null : (ICommand)_scope.Resolve(commandType);

    public Type GetCommandType(string name) => _commandTypes.FindCommandType(name);

    public Type[] GetAllTypes() => _commandTypes;
}
