namespace Plugins.CustomTitle;

internal static class Constants
{
    /// <summary>Turns the jumplist lookup of a document's full path on or off.</summary>
    public const string SettingKey_IsEnabled = "Plugins.CustomTitle.RecentFilePathIsEnabled";

    public const string BuiltinRulesFileNotFoundWarning = "Custom title rules file not found, default rules written to {0}";
}
