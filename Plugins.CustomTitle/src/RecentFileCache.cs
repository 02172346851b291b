/*
 * Keeps at most one found document and hands it back only while the same window and application
 * still match; otherwise it drops it and resets the retry counter, which
 * CheckJumpListFileRetryExceeded raises on each counted lookup try.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle;

public class RecentFileCache
{
    private WindowCache _documentCache;

    public int _retryCount;

    public void Cache(ApplicationInfo applicationInfo, DocumentInfo documentInfo)
    {
        _documentCache = new WindowCache(applicationInfo, documentInfo, DocumentCacheOption.AllowProcessInstances);
    }

    /// <summary>
    /// Only if <paramref name="applicationInfo"/> is same, otherwise, discard
    /// </summary>
    public DocumentInfo? GetOrClearFromCache(ApplicationInfo applicationInfo)
    {
        if (_documentCache == null)
        {
            return null;
        }

        if (_documentCache.IsValidFor(applicationInfo))
        {
            return _documentCache.Document;
        }

        // Any mismatch drops the entry and restarts the count, so tries for a previous window do
        // not carry over.
        _documentCache = null!;
        _retryCount = 0;

        return null;
    }

    /// <summary>
    /// Passing false only reads the counter; each counted try also drops the cached document, and
    /// the eighth counted try is the first to return true.
    /// </summary>
    public bool CheckJumpListFileRetryExceeded(bool incrementCounter = true)
    {
        if (incrementCounter)
        {
            _documentCache = null!;
            _retryCount++;
        }

        return _retryCount > 7;
    }

    internal class WindowCache : DocumentCache
    {
        public WindowCache(ApplicationInfo info, DocumentInfo document, DocumentCacheOption option)
            : base(info, document, option)
        {
            WindowHandle = info.WindowHandle;
        }

        public nint WindowHandle { get; set; }

        public bool IsValidFor(ApplicationInfo applicationInfo)
        {
            // The base cache must be up to date, the window handle must be the one captured at
            // construction, and IsMatch must agree.
            return IsUpToDate() && applicationInfo.WindowHandle.Equals(WindowHandle) && IsMatch(applicationInfo);
        }
    }
}
