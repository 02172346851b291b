using ManicTime.Client.Plugins;
using ManicTime.Client.Plugins.Brave;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win;
using Microsoft.Extensions.Logging;
using System.Text;
using System.Text.RegularExpressions;
using UIAComWrapper;
using WindowsFunctions = Finkit.ManicTime.Common.Win32.WindowsFunctions;

namespace ManicTime.Client.Plugins.Brave;

#pragma warning restore CS1591
/// <summary>
/// This is how Manic Time detects which process is *principle* process. 
/// Some processes (f.e. Skype) can have more than 1 window, in this case this class helps MT make decision which process to track
/// </summary>
[ApplicationStatusProvider(ApplicationStatusCacheOption = default(ApplicationStatusCacheOption))]
public class BraveApplicationStatusProvider : IApplicationStatusProvider
{
    private readonly BraveUserProfileAutomation braveProfileAutomation;
    private readonly ILogger<BraveApplicationStatusProvider> log;

    public BraveApplicationStatusProvider(ILoggerFactory loggerFactory)
    {
        log = loggerFactory.CreateLogger<BraveApplicationStatusProvider>();
        braveProfileAutomation = new BraveUserProfileAutomation(loggerFactory);
    }

    private bool IsBraveMainDialog(IntPtr windowHandle)
    {
        var automationElement = AutomationElement.FromHandle(windowHandle);
        if (automationElement != null && !string.IsNullOrEmpty(automationElement.Current.Name))
        {
            try
            {
                return IsBraveMainDialog(windowHandle, automationElement.Current.Name);
            }
            catch (Exception e)
            {
                log.LogError(e, "Error");
            }
        }

        return false;
    }

    public ApplicationStatus? GetApplicationStatus(ActiveProcess process, IntPtr windowHandle)
    {
        if (WindowHelpers.IsProcessNamed(process.ProcessName) && process.ProductMajorPart >= 88)
        {
            return IsBraveMainDialog(windowHandle) ? ApplicationStatus.Dominant : ApplicationStatus.Supervised;
        }

        return default;
    }

    private bool IsBraveMainDialog(IntPtr windowHandle, string windowTitle)
    {
        string? windowText = GetTitle(windowHandle);

        if (!windowTitle.StartsWith(windowText, StringComparison.OrdinalIgnoreCase))
        {
            return windowTitle.EndsWith(" - Brave", StringComparison.OrdinalIgnoreCase);
        }

        string trim = windowTitle.Substring(windowText.Length).Trim();

        var match = Regex.Match(trim, "^Brave \\(.*\\) - \\w+.*$");

        if (match.Success)
        {
            var user = match.Groups[0].ToString().Trim();
            var strippedUsername = user.TrimStart('(').TrimEnd(')');
            return IsUserProfileMainDialog(windowHandle, strippedUsername);
        }

        return false;
    }

    private bool IsUserProfileMainDialog(IntPtr windowHandle, string user)
    {
        if (!braveProfileAutomation.TestRules(windowHandle, user))
        {
            return true;
        }

        return braveProfileAutomation.GetUserProfile(windowHandle, user) == default;
    }

    private static string? GetTitle(IntPtr windowHandle)
    {
        var stringBuilder = new StringBuilder(WindowsFunctions.GetWindowTextLength(windowHandle) + 1);

        if (WindowsFunctions.GetWindowText(windowHandle, stringBuilder, stringBuilder.Capacity) == 0)
        {
            return default;
        }

        return stringBuilder.ToString();
    }
}
