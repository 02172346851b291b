// Stand-ins for the tracker's application-status contracts: which of a process's windows is the
// one to track.
using ManicTime.Client.Tracker.Win;

namespace ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking
{
    public enum ApplicationStatus
    {
        Supervised,
        Dominant
    }

    public enum ApplicationStatusCacheOption
    {
        Disabled,
        ByWindow
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ApplicationStatusProviderAttribute : Attribute
    {
        public ApplicationStatusCacheOption ApplicationStatusCacheOption { get; set; }
    }
}

namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    public interface IApplicationStatusProvider
    {
        ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking.ApplicationStatus? GetApplicationStatus(ActiveProcess process, IntPtr windowHandle);
    }
}

namespace ManicTime.Client.Tracker.Win
{
    public class ActiveProcess
    {
        public string? ProcessName { get; set; }

        public int? ProductMajorPart { get; set; }
    }
}

namespace ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking
{
    /// <summary>Reads a document from a window through UI Automation.</summary>
    public interface IAutomationDocumentRetreiver
    {
        bool TestRules(IntPtr windowHandle);

        ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking.DocumentInfo? GetDocumentFromProcess(IntPtr windowHandle);
    }
}

namespace Finkit.ManicTime.Shared
{
    public static class ValueExtensions
    {
        public static bool IsAnyOf<T>(this T value, params T[] values) => values.Contains(value);
    }
}
