using Finkit.ManicTime.Shared;
using ManicTime.Client.Plugins;
using ManicTime.Client.Plugins.Brave;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win;
using Microsoft.Extensions.Logging;
using Plugins.Common;
using System.Text.RegularExpressions;
using UIAComWrapper;

namespace Plugins.Brave;

/// <summary>
/// This is how Manic Time detects which process is *principal* process. 
/// Some processes (f.e. Skype) can have more than 1 window, in this case this 
/// class helps MT make decision which process to track.
/// </summary>
[ApplicationStatusProvider(ApplicationStatusCacheOption = default(ApplicationStatusCacheOption))]
public class Brave70ApplicationStatusProvider : IApplicationStatusProvider
{
    private readonly ILogger<Brave70ApplicationStatusProvider> log;
    private readonly Brave70RussianClientAutomation brave70RussianClientAutomation;
    
    public Brave70ApplicationStatusProvider(ILoggerFactory loggerFactory)
    {
        log = loggerFactory.CreateLogger<Brave70ApplicationStatusProvider>();
        brave70RussianClientAutomation = new Brave70RussianClientAutomation(loggerFactory);
    }

    private bool IsMainWindow(IntPtr windowHandle)
    {
        var automationElement = AutomationElement.FromHandle(windowHandle);
        if (automationElement != null && !string.IsNullOrEmpty(automationElement.Current.Name))
        {
            try
            {
                return IsMainWindow(windowHandle, automationElement.Current.Name);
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
        if (!IsCandidate(process.ProcessName, process.ProductMajorPart))
        {
            return default;
        }

        return IsMainWindow(windowHandle) ? ApplicationStatus.Dominant : ApplicationStatus.Supervised;
    }

    private bool IsMainWindow(IntPtr windowHandle, string windowTitle)
    {
        var windowText = WindowHelpers.GetWindowText(windowHandle);

        if (windowText == null)
        {
            return false;
        }

        if (!windowTitle.StartsWith(windowText, StringComparison.OrdinalIgnoreCase))
        {
            return windowTitle.EndsWith(" - Brave", StringComparison.OrdinalIgnoreCase);
        }

        string suffix = windowTitle.Substring(windowText.Length).Trim();
        if (HasProfileName(windowHandle))
        {
            return suffix.EndsWith(" - Brave", StringComparison.OrdinalIgnoreCase);
        }

        if (Regex.IsMatch(suffix, "^Brave - .+ -"))
        {
            char c = suffix[0];
            return !c.IsAnyOf(new[] { 'p', 'â' });
        }

        return false;
    }

    private static bool IsCandidate(string? processName, int? productMajor)
    {
        return
            WindowHelpers.IsProcessNamed(processName) &&
            productMajor < 79;
    }

    private bool HasProfileName(IntPtr windowHandle) => brave70RussianClientAutomation.TestRules(windowHandle);

    /// <summary>
    /// Inner class to detect "Profile selector" on Brave.
    /// </summary>
    public class Brave70RussianClientAutomation
    {
        private readonly AutomationPath path;
        private readonly ILogger<Brave70RussianClientAutomation> log;

        public Brave70RussianClientAutomation(ILoggerFactory loggerFactory)
        {
            log = loggerFactory.CreateLogger<Brave70RussianClientAutomation>();
            path = new AutomationPath(new[]
                {
                    new AutomationNodeRule(ControlType.Pane),
                    new AutomationNodeRule(ControlType.Pane),
                    new AutomationNodeRule(ControlType.Pane),
                    new AutomationNodeRule(ControlType.Button, a => a.Current.Name == "Ñ‡ÐµÐ»Ð¾Ð²ÐµÐº Ivan"),
                }, log, true);
        }

        /// <summary>
        /// Method used to detect "Profile selector"
        /// </summary>
        public bool TestRules(IntPtr windowHandle)
        {
            log.LogDebug("Testing automation path for Brave user profile");
            return path.TestPath(windowHandle);
        }
    }
}
