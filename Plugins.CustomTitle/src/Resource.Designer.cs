using System.CodeDom.Compiler;

namespace Plugins.CustomTitle;

[GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
[System.Diagnostics.DebuggerNonUserCode]
internal class Resource
{
    private static System.Resources.ResourceManager? _resourceManager;

    internal Resource()
    {
    }

    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
    internal static System.Resources.ResourceManager ResourceManager
    {
        get
        {
            if (_resourceManager == null)
            {
                _resourceManager = new System.Resources.ResourceManager(typeof(Resource).FullName!,
                    typeof(Resource).Assembly);
            }

            return _resourceManager;
        }
    }

    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
    internal static System.Globalization.CultureInfo? Culture { get; set; }

    internal static string Text => ResourceManager.GetString("Unknown", Culture)!;

    internal static string BuiltinRulesFileName => ResourceManager.GetString("BuiltinRulesFileName", Culture)!;
}
