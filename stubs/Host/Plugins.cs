// Stand-ins for the host's plug-in contracts: how a plug-in assembly is joined to the host.
namespace ManicTime
{
    /// <summary>A plug-in's registration of its services, run by the host before the container is built.</summary>
    public interface IServiceConfigurator
    {
        void ConfigureServices(Microsoft.Extensions.DependencyInjection.IServiceCollection services);
    }
}

namespace Finkit.ManicTime.Shared.Plugins
{
    /// <summary>Marks the class the host creates from the container when it loads the plug-in.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    /// <summary>Where a plug-in's assembly lies and where it may keep its own files.</summary>
    public partial class PluginContext
    {
        public PluginContext(string assemblyDir, string contentDir)
        {
            AssemblyDir = assemblyDir;
            ContentDir = contentDir;
        }

        public string AssemblyDir { get; }

        public string ContentDir { get; }
    }
}
