using Finkit.ManicTime.Common.Win32;
using ManicTime.Client.Plugins;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Microsoft.Extensions.Logging;
using Plugins.Common;
using System.Text.RegularExpressions;
using UIAComWrapper;
#pragma warning restore CS1591

namespace ManicTime.Client.Plugins.Brave;

/// <summary>
/// Class used to retrieve document from Brave client application
/// </summary>
public class Brave88Automation : IAutomationDocumentRetreiver
{
    private readonly ILogger<Brave88Automation> log;

    private readonly AutomationPath path;

    /// <summary>
    /// ctor where we define our automation path. 
    /// </summary>
    public Brave88Automation(ILoggerFactory loggerFactory)
    {
        log = loggerFactory.CreateLogger<Brave88Automation>();
        path = new AutomationPath(new[]
        {
            new AutomationNodeRule(ControlType.Pane),
            new AutomationNodeRule(ControlType.Pane),
            new AutomationNodeRule(ControlType.Pane),
            new AutomationNodeRule(ControlType.Pane),
            new AutomationNodeRule(ControlType.Group),
            new AutomationNodeRule(ControlType.Edit)
        }, log, true);
    }

    /// <summary>
    /// method used to test if we are able to reach edit element
    /// </summary>
    public bool TestRules(IntPtr windowHandle)
    {
        log.LogDebug("Testing automation path for Brave");
        return path.TestPath(windowHandle);
    }

    /// <summary>
    /// Method used to read document from process
    /// </summary>
    public DocumentInfo? GetDocumentFromProcess(IntPtr windowHandle)
    {
        var urlInTheAddressBar = path.GetTextValue(windowHandle);
        var uri = WindowHelpers.ParseUrl(urlInTheAddressBar);
        if (uri != default)
        {
            //If url is valid then we return document itself
            var document = new DocumentInfo
            {
                DocumentGroupName = uri.Host,
                DocumentName = uri.ToString(),
                DocumentType = "Web page",
            };
            return document;
        }

        return default;
    }
}
