using ManicTime.Client.Plugins;
using ManicTime.Client.Plugins.Brave;
using Plugins.Common;
using Microsoft.Extensions.Logging;
using UIAComWrapper;

namespace ManicTime.Client.Plugins.Brave;

/// <summary>
/// class used to find the user profile button in Brave window.
/// </summary>
public class BraveUserProfileAutomation
{
    private readonly ILogger<BraveUserProfileAutomation> log;

    public BraveUserProfileAutomation(ILoggerFactory loggerFactory)
    {
        log = loggerFactory.CreateLogger<BraveUserProfileAutomation>();
    }

    private AutomationPath GetPath(string user)
    {
        return new AutomationPath(new[]
        {
            new AutomationNodeRule(ControlType.Pane),
            new AutomationNodeRule(ControlType.Pane),
            new AutomationNodeRule(ControlType.Pane),
            new AutomationNodeRule(ControlType.Pane),
            new AutomationNodeRule(ControlType.Button, a => a.Current.IsEnabled && a.Current.Name == user && AutomationHelpers.TryExtractPattern<LegacyIAccessiblePattern>(a, LegacyIAccessiblePattern.Pattern).Current.Description == "" && AutomationHelpers.TryExtractPattern<LegacyIAccessiblePattern>(a, LegacyIAccessiblePattern.Pattern).Current.DefaultAction != ""),
        }, log, true);
    }

    /// <summary>
    /// Method used to test whether the user profile button is present
    /// </summary>
    public bool TestRules(IntPtr windowHandle, string user)
    {
        log.LogDebug("Testing automation path for Brave user profile");
        return GetPath(user).TestPath(windowHandle);
    }

    /// <summary>
    /// method used to read the name of the user profile button
    /// </summary>
    public string? GetUserProfile(IntPtr windowHandle, string user)
    {
        return GetPath(user).GetNameValue(windowHandle);
    }
}
