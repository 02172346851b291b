using ManicTime.Client.Plugins;
using ManicTime.Client.Plugins.Brave;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Microsoft.Extensions.Logging;

namespace ManicTime.Client.Plugins.Brave;

/// <summary>
/// Attribute used by MT to attach this documentretriever to browser application
/// </summary>
[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.ByProcess, CallOrder = 3)]
public class Brave88UrlRetreiver : IDocumentRetreiver
{
    private readonly ILogger<Brave88UrlRetreiver> log;

    private Brave88Automation automation;

    public Brave88UrlRetreiver(ILoggerFactory loggerFactory)
    {
        log = loggerFactory.CreateLogger<Brave88UrlRetreiver>();
        automation = new Brave88Automation(loggerFactory);
    }

    /// <summary>
    /// Interface method used to get document from application
    /// </summary>
    public DocumentInfo? GetDocument(ApplicationInfo application)
    {
        if (IsClientApplication(application.ProcessName, application.ProductMajorPart, application.WindowTitle))
        {
            try
            {
                //Here tracker asks our automation component to get document from window.
                return automation.GetDocumentFromProcess(application.WindowHandle);
            }
            catch (Exception e)
            {
                log.LogError(e, "Unable to retrieve document from Brave client");
            }
        }
        return default;
    }

    /// <summary>
    /// internal method used by DocumentRetreiver to identify application
    /// </summary>
    private static bool IsClientApplication(string? processName, int? productMajor, string windowTitle)
    {
        return WindowHelpers.IsProcessNamed(processName) && productMajor >= 88;
    }
}
