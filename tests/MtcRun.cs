using System.Reflection;
using Autofac;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Ioc.Autofac;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.StartupServices;
using Finkit.ManicTime.Shared.UserSettings.Dto;
using Mtc;
using Mtc.Commands;
using Mtc.Outputs;

namespace Tests;

/// <summary>
/// Runs an Mtc command as Program.Main does on the console, through Program's own setup (its
/// output, container and database context), without Main's WPF dispatcher.
/// </summary>
public static class MtcRun
{
    private static readonly Type Program = typeof(CommandFactory).Assembly.GetType("Mtc.Program")!;

    private static object? Call(string method, params object?[] args)
    {
        try
        {
            return Program.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);
        }
        catch (TargetInvocationException e)
        {
            throw e.InnerException!;
        }
    }

    public static (string output, CommandResult? result) Run(string dataDir, string[] args, Action<IContainer>? prepare = null)
    {
        SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
        var startup = new MtcStartupArguments(args);
        var lines = new List<string>();
        Output.Outs.Clear();
        Output.Outs.Add(new OutputText(lines.Add));

        // Program.InitializeOutput for the console (the method itself also names the WPF window).
        var settings = new GlobalAppSettings();
        settings.Set(SettingsDirectories.DataDirKey, dataDir);
        Program.GetField("_globalAppSettings", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, settings);
        Program.GetField("_applicationSettings", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, new ApplicationSettings(new StartupArguments(startup.AllArguments), settings));
        var container = (IContainer)Call("ConfigureServices", new object[] { args })!;

        var commandTypes = CommandHelper.FindAssemblyCommandTypes(Program.Assembly);
        var commandName = startup.Command ?? "help";
        var commandType = commandTypes.GetCommandTypeWithName(commandName);
        var attribute = commandType.GetCommandAttribute();
        var (context, dispose) = ((CommandExecutionContext, Mtc.Helpers.DisposableWithResult<CommandResult>))Call("CreateCommandDatabaseContext",
            new CommonCommandArguments(startup.CommandArgs), commandName, attribute.UseTemporaryDatabase, CancellationToken.None)!;

        var builder = new ContainerBuilder();
        builder.RegisterAssemblyModules(Program.Assembly);
        builder.RegisterInstance(context);
        builder.Register(c => new CommandFactory(c)).SingleInstance();
        commandTypes.Each(t => builder.RegisterType(t));
        commandTypes.SelectMany(t => t.GetCommandAttribute().StartupServices).Distinct().Each(t => builder.RegisterType(t));
        builder.UpdateContainer(container);
        prepare?.Invoke(container);

        CommandResult? result = null;
        var services = attribute.StartupServices.Select(t => (IStartupService)container.Resolve(t)).ToArray();
        try
        {
            Assert.All(services, s => Assert.Equal(StartupServiceStartResult.Started, s.StartAsync(CancellationToken.None).Result));
            result = container.Resolve<CommandFactory>().Create(commandType).Execute(startup.CommandArgs ?? []);
        }
        finally
        {
            services.Reverse().Each(s => s.StopAsync(CancellationToken.None).Wait());
            dispose.Dispose(result!);
        }

        return (string.Join("\n", lines), result);
    }
}
