// Stand-ins for the tracker's document-tracking contracts.
namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    public interface IDocumentRetreiver
    {
        DocumentInfo? GetDocument(ApplicationInfo application);
    }

    public enum DocumentCacheOption
    {
        Disabled,
        ByProcess,
        UntilProcessStopped,
        AllowProcessInstances
    }

    /// <summary>How the tracker caches a retriever's documents and in which order it asks it.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DocumentRetreiverAttribute : Attribute
    {
        public DocumentCacheOption DocumentCacheOption { get; set; }

        public int CallOrder { get; set; }
    }

    public class DocumentInfo
    {
        public string? DocumentGroupName { get; set; }

        public string? DocumentName { get; set; }

        public string? DocumentType { get; set; }
    }

    /// <summary>The foreground window the tracker asks about.</summary>
    public class ApplicationInfo
    {
        public string? ProcessName { get; set; }

        public string WindowTitle { get; set; } = "";

        public int? ProcessId { get; set; }

        public IntPtr WindowHandle { get; set; }

        public int? ProductMajorPart { get; set; }
    }

    /// <summary>
    /// A document kept for the application it was found in. It matches the same process name and
    /// window title, and the same process id unless the option allows other instances.
    /// </summary>
    public class DocumentCache
    {
        private readonly ApplicationInfo _application;
        private readonly DocumentCacheOption _option;

        public DocumentCache(ApplicationInfo application, DocumentInfo document, DocumentCacheOption option)
        {
            _application = application;
            Document = document;
            _option = option;
        }

        public DocumentInfo Document { get; }

        public bool IsUpToDate() => _option != DocumentCacheOption.Disabled;

        public bool IsMatch(ApplicationInfo application)
            => string.Equals(application.ProcessName, _application.ProcessName, StringComparison.OrdinalIgnoreCase)
               && application.WindowTitle == _application.WindowTitle
               && (_option == DocumentCacheOption.AllowProcessInstances || application.ProcessId == _application.ProcessId);
    }
}
