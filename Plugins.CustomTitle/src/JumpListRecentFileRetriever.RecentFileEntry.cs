/*
 * Holds one jumplist file found on disk with its path, its last write time, and an AppId taken
 * from its file name, which the retriever uses for age and exclusion checks.
 */
using System;
using System.IO;

namespace Plugins.CustomTitle;

public partial class JumpListRecentFileRetriever
{
    internal class RecentFileEntry
    {
        public RecentFileEntry(string filePath, string appId, DateTime date)
        {
            FilePath = filePath;
            AppId = appId;
            LastAccess = date;
        }

        public string FilePath { get; }

        public string AppId { get; }

        public DateTime LastAccess { get; }

        public static RecentFileEntry Create(string file, DateTime fileWriteDateTime)
        {
            // Only the last extension is removed, so "x.automaticDestinations-ms" gives the AppId
            // "x".
            string appId = Path.GetFileNameWithoutExtension(file);
            return new RecentFileEntry(file, appId, fileWriteDateTime);
        }
    }
}
