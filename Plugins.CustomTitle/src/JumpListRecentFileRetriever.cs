using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Logging;
using JumpList;
using JumpList.Automatic;
using JumpList.Shared;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle;

public partial class JumpListRecentFileRetriever
{
    /// <summary>
    /// Jumplists older than this are neither loaded nor kept in the cache.
    /// </summary>
    private readonly TimeSpan _maxAge = TimeSpan.FromDays(7);
    private readonly TimeSpan _maxWaitForExplorerRestart = TimeSpan.FromHours(12);

    /// AppIds whose jumplists are skipped when collecting the recent jumplist files.
    private readonly string[] _excludedAppIds =
    [
        "ca319643419bb0d0",
        "a9c29ac18683c302"
    ];

    /// Parsed jumplists by AppId, so a jumplist file is only parsed again once it has changed.
    private readonly Dictionary<string, AutomaticDestinationWithTimestamp> _automaticDestinationCache = [];
    /// <summary>
    /// Holds up to 100 process ids mapped to their AppId, each kept for four hours.
    /// </summary>
    private readonly LruCache<int, string> _appIdCacheByPid = new(100, TimeSpan.FromHours(4), null, null);

    // Only needed once, first call, or update on enable
    private readonly object _lockValue = new();
    private bool _encodingInitialized;
    public bool IsEnabled { get; private set; }

    public void SetIsEnabled(bool enabled)
    {
        IsEnabled = enabled;

        if (enabled)
        {
            // The encoding provider has to be registered before any jumplist parsing.
            EnsureEncodingProvider();
        }
    }

    /// <summary>
    /// Full path of the most recent jumplist entry named <paramref name="documentName"/>, searched
    /// first in the jumplist that served <paramref name="processId"/> before, else in all recent
    /// ones. countTries is false when the jumplists could not be read, so that the caller does not
    /// count this try toward its retry limit.
    /// </summary>
    public (string? path, bool countTries) GetRecentFilePathDocument(string documentName, int processId)
    {
        try
        {
            AutomaticDestinationWithTimestamp? automaticDestination = GetAutomaticDestination(processId);

            (string? appId, string? path, DateTimeOffset? modified) = automaticDestination == null
                ? GetMostRecentFileAny(documentName)
                : GetMostRecent(automaticDestination, documentName);

            if (appId != null)
            {
                _appIdCacheByPid.Set(processId, appId);
            }

            return (path, true);
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(ex);
            return (null, false);
        }
    }

    /// <summary>
    /// Retrieve the most recent file for this <paramref name="documentName"/>
    /// </summary>
    private (string? appId, string? path, DateTimeOffset? modified) GetMostRecentFileAny(string documentName)
    {
        EnsureFreshCacheByDate(null);

        return GetMostRecentFile(documentName, [.._automaticDestinationCache.Values]);
    }

    private (string? appId, string? path, DateTimeOffset? modified) GetMostRecent(
        AutomaticDestinationWithTimestamp specificAutomaticDestination, string documentName)
    {
        EnsureFreshCacheByDate(specificAutomaticDestination);

        (string? appId, string? path, DateTimeOffset? modified) result =
            GetMostRecentFile(documentName, specificAutomaticDestination);

        // Falls back to searching all cached jumplists when the specific one yields no match for
        // the document name.
        return result.IsNull()
            ? GetMostRecentFileAny(documentName)
            : result;
    }

    private AutomaticDestinationWithTimestamp? GetAutomaticDestination(int pid)
    {
        string? appId = _appIdCacheByPid.GetValueOrDefault(pid);

        return appId == null
            ? null
            : _automaticDestinationCache.GetValueOrDefault(appId);
    }

    /// <summary>
    /// Retrieve the most recent file for <paramref name="documentName"/> in the array of
    /// <see cref="AutomaticDestinationWithTimestamp"/>
    /// </summary>
    private (string? appId, string? path, DateTimeOffset? modified) GetMostRecentFile(string documentName,
        params AutomaticDestinationWithTimestamp[] fromAutomaticDestinations)
    {
        var mostRecent = fromAutomaticDestinations
            .SelectMany(automaticDestination =>
                automaticDestination.AutomaticDestination.DestListEntries.Select(recentFile => new
                { recentFile, automaticDestination.AutomaticDestination.AppId.AppId }))
            .Where(x => x.recentFile.Path.Contains(documentName, StringComparison.OrdinalIgnoreCase))
            .Select(x =>
            {
                try
                {
                    return new
                    {
                        path = x.recentFile.Path,
                        name = Path.GetFileName(x.recentFile.Path),
                        folder = Path.GetFileName(Path.GetDirectoryName(x.recentFile.Path)),
                        modified = x.recentFile.LastModified,
                        x.AppId
                    };
                }
                catch (Exception)
                {
                    return null;
                }
            })
            .Where(x => x is not null)
            .OrderByDescending(x => x!.modified)
            .ToArray()
            // The file itself, or a file directly in a folder of that name.
            .FirstOrDefault(x => IsDirectChildPath(x!.name, documentName) || IsDirectChildPath(x.folder + @"\" + x.name, documentName));

        return (mostRecent?.AppId, mostRecent?.path, mostRecent?.modified);
    }

    internal static bool IsDirectChildPath(string? path, string documentName)
    {
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }

        if (!path.StartsWith(documentName, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Remainder after the document name, e.g. for "app" the name "app\x.txt" gives "\x.txt",
        // which has one backslash and counts as a direct child; "app\a\x.txt" has two and does
        // not. An exact match leaves an empty remainder and also counts.
        string appendix = path[documentName.Length..];
        return (appendix.StartsWith(@"\") && appendix.LastIndexOf('\\') == appendix.IndexOf('\\')) || appendix == string.Empty;
    }

    private bool IsOutdated(AutomaticDestinationWithTimestamp destination)
    {
        // Age is measured from midnight today, so with a max age of 7 days anything stamped before
        // midnight seven days ago is outdated.
        return destination.Timestamp < DateTime.Today.Subtract(_maxAge);
    }

    /// <summary>
    /// Verify given entry is within the max age and its AppId is not excluded.
    /// </summary>
    private bool IsRecentFile(RecentFileEntry file)
    {
        // skip everything older than the max age and everything with an excluded AppId
        return file.LastAccess <= DateTime.Today.Subtract(_maxAge) ? false : !_excludedAppIds.Contains(file.AppId);
    }

    /// <summary>
    /// Check and refresh cache. Pass <paramref name="specificAutomaticDestination"/> if you want to
    /// enforce its update.
    /// </summary>
    private void EnsureFreshCacheByDate(AutomaticDestinationWithTimestamp? specificAutomaticDestination = null)
    {
        RecentFileEntry[] allAutomaticDestinationFiles =
            GetAutomaticDestinationFiles(specificAutomaticDestination?.AutomaticDestination.SourceFile);

        foreach (RecentFileEntry file in allAutomaticDestinationFiles)
        {
            AutomaticDestinationWithTimestamp? cachedDestinationWithTimestamp =
                _automaticDestinationCache.GetValueOrDefault(file.AppId);

            // Skips reparsing while the file's write time is not newer than the cached timestamp;
            // a new or changed file replaces the cache entry for its AppId.
            if (cachedDestinationWithTimestamp != null &&
                file.LastAccess <= cachedDestinationWithTimestamp.Timestamp)
            {
                continue;
            }

            AutomaticDestination automaticDestination = JumpList.JumpList.LoadAutoJumplist(file.FilePath);

            _automaticDestinationCache[file.AppId] =
                new AutomaticDestinationWithTimestamp(automaticDestination, file.LastAccess);
        }

        // Delete all items which are not within allowed age (regardless if this exists anymore or not)
        string[] areOutdated = _automaticDestinationCache.Values.Where(IsOutdated)
            .Select(x => x.AutomaticDestination.AppId.AppId).ToArray();

        for (int index = 0; index < areOutdated.Length; index++)
        {
            string key = areOutdated[index];
            _ = _automaticDestinationCache.Remove(key);
        }
    }

    /// <summary>
    /// Get all automatic destination files within allowed max age, except for excluded apps,
    /// unless <paramref name="sourceFile"/> is specified in which case we fetch this file regardless
    /// of date, app-id, etc.
    /// </summary>
    private RecentFileEntry[] GetAutomaticDestinationFiles(string? sourceFile)
    {
        // A given source file is read regardless of age or exclusion so that the specific jumplist
        // can be refreshed.
        if (sourceFile != null)
        {
            FileInfo fileInfo = new(sourceFile);

            // The AppId is taken from the file name, not from the parsed content.
            return [RecentFileEntry.Create(sourceFile, fileInfo.LastWriteTime)];
        }

        FileInfo[] jumpLists = new DirectoryInfo(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Microsoft\\Windows\\Recent\\AutomaticDestinations")).
                GetFiles("*.automaticDestinations-ms");

        // Only recent jumplist files of apps that are not excluded
        return jumpLists.Select(jumpList => RecentFileEntry.Create(jumpList.FullName, jumpList.LastWriteTime))
            .Where(IsRecentFile).ToArray();
    }

    /// <summary>
    /// Registers the code page encodings, which the jumplist parsing may need. Done only once.
    /// </summary>
    private void EnsureEncodingProvider()
    {
        lock (_lockValue)
        {
            // Checked under the lock, so concurrent enables register the provider only once.
            if (_encodingInitialized)
            {
                return;
            }

            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            _encodingInitialized = true;
        }
    }
}
