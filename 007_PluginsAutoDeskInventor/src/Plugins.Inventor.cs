using System;
using System.Collections.Generic;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.AutoDeskInventor;

/// <summary>
/// Registers the Inventor retriever so the tracker can resolve it through dependency injection
/// alongside other document retrievers.
/// </summary>
public class AutoDeskInventorPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    { services.AddSingleton<IDocumentRetreiver, InventorRetriever>(); }
}

/// <summary>
/// Cached documents are kept until the Inventor process stops, so lookups are not repeated while it
/// runs.
/// </summary>
[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.UntilProcessStopped)]
public class InventorRetriever : DocumentRetreiverBase
{
    private const uint RpcCallError = 0x8001000A;

    /// <summary>
    /// Matches the process name case-insensitively, so "inventor" and "INVENTOR" both select this
    /// retriever.
    /// </summary>
    protected override bool CheckForProcess(ApplicationInfo application)
    { return string.Equals(application.ProcessName, "Inventor", StringComparison.OrdinalIgnoreCase); }

    private readonly Dictionary<string, DocumentInfo> documents = new Dictionary<string, DocumentInfo>();
}
