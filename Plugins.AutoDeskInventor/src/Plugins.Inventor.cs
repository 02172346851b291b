/*
 * Supplies the document open in Autodesk Inventor for a tracked window by asking the running
 * Inventor instance over COM for its active document's full file name. The result is remembered
 * per window handle, so that when the COM call fails with one specific error code, the last
 * document found for that window is reported instead. Other COM failures yield no document.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common.Win32.COM;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.AutoDeskInventor;

public class AutoDeskInventorPluginServiceConfigurator : IServiceConfigurator
{
    /// <summary>
    /// Registered as a singleton, so one retriever instance, and with it the per-window cache,
    /// serves all queries.
    /// </summary>
    public void ConfigureServices(IServiceCollection services)
    { services.AddSingleton<IDocumentRetreiver, InventorRetriever>(); }
}

[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.UntilProcessStopped)]
public class InventorRetriever : DocumentRetreiverBase
{
    /// <summary>
    /// Compared after casting ErrorCode to uint, because COMException.ErrorCode is a signed int and
    /// this value exceeds int.MaxValue.
    /// </summary>
    private const uint RpcCallError = 0x8001000A;

    protected override bool CheckForProcess(ApplicationInfo application)
    { return string.Equals(application.ProcessName, "Inventor", StringComparison.OrdinalIgnoreCase); }

    private readonly Dictionary<string, DocumentInfo> documents = new Dictionary<string, DocumentInfo>();

    /// <summary>
    /// The full file name of Inventor's active document, kept for the window; while the call to
    /// Inventor fails, the document last kept for the window. No document while Inventor is not
    /// running.
    /// </summary>
    protected override DocumentInfo GetProcessDocument(ApplicationInfo application)
    {
        // The window handle's text is the cache key.
        string window = application.WindowHandle.ToString();
        dynamic inventorApplication = null;
        try
        {
            inventorApplication = MarshalEx.GetActiveObject("Inventor.Application");

            dynamic activeDocument = ReflectionDynamicWrapperExtension.GetReflectionDynamicWrapper(inventorApplication).ActiveDocument;
            // Returning here leaves any earlier cached entry for the window in place.
            if (activeDocument == null)
                return null;

            string fullFileName = ReflectionDynamicWrapperExtension.GetReflectionDynamicWrapper(activeDocument).FullFileName;
            if (string.IsNullOrEmpty(fullFileName))
                return null;

            var document = new DocumentInfo
            {
                DocumentGroupName = Path.GetFileName(fullFileName),
                DocumentName = fullFileName,
                DocumentType = "inventor"
            };
            // Stored before returning so the error branch below can fall back to it.
            documents[window] = document;
            return document;
        }
        catch (COMException ex) when ((uint)ex.ErrorCode == RpcCallError)
        {
            // Gives null when nothing was cached yet for this window.
            return documents.GetValueOrDefault(window);
        }
        catch (COMException)
        {
            return null;
        }
        finally
        {
            // Null when GetActiveObject threw before assigning, so there is nothing to release.
            if (inventorApplication != null)
                Marshal.ReleaseComObject(inventorApplication);
        }
    }
}
