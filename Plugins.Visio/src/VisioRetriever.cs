using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Finkit.ManicTime.Common.Win32.COM;

namespace Plugins.Visio;

[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.Disabled)]
public class VisioRetriever : DocumentRetreiverBase
{
    private const uint RpcServerCallRetryLater = 0x8001010A;

    protected override bool CheckForProcess(ApplicationInfo application)
        => string.Equals(application.ProcessName, "visio", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The active document, kept for the window; while Visio rejects the call to retry later, the
    /// document last kept for the window. No document while Visio is not running.
    /// </summary>
    protected override DocumentInfo GetProcessDocument(ApplicationInfo application)
    {
        string window = application.WindowHandle.ToString();
        try
        {
            DocumentInfo document = GetDocument();
            if (document != null)
                cachedDocuments[window] = document;
            return document;
        }
        catch (COMException ex) when ((uint)ex.ErrorCode == RpcServerCallRetryLater)
        {
            return cachedDocuments.GetValueOrDefault(window);
        }
        catch (COMException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns info about the document that is active in Visio.
    /// </summary>
    private DocumentInfo GetDocument()
    {
        DocumentInfo result = null;
        dynamic visioApplication = null;
        try
        {
            // Get active Visio application
            visioApplication = MarshalEx.GetActiveObject("Visio.Application");

            // Get active Visio window
            dynamic visioWindow = ReflectionDynamicWrapperExtension.GetReflectionDynamicWrapper(visioApplication).ActiveWindow;

            // Get active Visio document
            dynamic activeDoc = ReflectionDynamicWrapperExtension.GetReflectionDynamicWrapper(visioWindow).Document;

            if (!string.IsNullOrEmpty(activeDoc))
            {
                // Create document info
                result = new DocumentInfo
                {
                    // Set document group name
                    DocumentGroupName = System.IO.Path.GetFileName(activeDoc),

                    // Set document name
                    DocumentName = activeDoc
                };

                // Set document type
                result.DocumentType = "vsd";
            }
        }
        finally
        {
            // Release com interop object
            if (visioApplication != null)
                Marshal.ReleaseComObject(visioApplication);
        }

        return result;
    }

    private readonly Dictionary<string, DocumentInfo> cachedDocuments = new();
}
