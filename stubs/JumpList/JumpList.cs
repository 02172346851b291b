// Stand-in for the JumpList package, which is not served: reads the DestList stream of an
// automatic-destinations jumplist (a compound file, opened with OpenMcdf). Only the members the
// custom-title plug-in calls.
using System.Text;
using JumpList.Automatic;
using JumpList.Shared;
using OpenMcdf;

namespace JumpList
{
    public static class JumpList
    {
        public static AutomaticDestination LoadAutoJumplist(string path)
        {
            using var root = RootStorage.OpenRead(path);
            using var stream = root.OpenStream("DestList");
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            return new AutomaticDestination(path, DestList.Parse(memory.ToArray()));
        }
    }
}

namespace JumpList.Shared
{
    public class AppIdInfo
    {
        public AppIdInfo(string appId) => AppId = appId;

        public string AppId { get; }
    }
}

namespace JumpList.Automatic
{
    public class AutomaticDestination
    {
        public AutomaticDestination(string sourceFile, IReadOnlyList<DestListEntry> entries)
        {
            SourceFile = sourceFile;
            // The AppId is the file name up to its first dot: "<appid>.automaticDestinations-ms".
            AppId = new AppIdInfo(Path.GetFileName(sourceFile).Split('.')[0]);
            DestListEntries = entries;
        }

        public string SourceFile { get; }

        public AppIdInfo AppId { get; }

        public IReadOnlyList<DestListEntry> DestListEntries { get; }
    }

    public class DestListEntry
    {
        public DestListEntry(string path, DateTimeOffset lastModified)
        {
            Path = path;
            LastModified = lastModified;
        }

        public string Path { get; }

        public DateTimeOffset LastModified { get; }
    }

    /// <summary>
    /// DestList layout: a 32-byte header (version, entry count, ...), then one entry per file:
    /// 100 bytes of ids, host name and counters, the FILETIME last modified at 100, then (from
    /// version 2 on) 20 more bytes before the UTF-16 path's character count, the path itself and
    /// 4 trailing bytes.
    /// </summary>
    public static class DestList
    {
        private const int HeaderSize = 32;
        private const int LastModifiedOffset = 100;

        public static IReadOnlyList<DestListEntry> Parse(byte[] data)
        {
            int version = BitConverter.ToInt32(data, 0);
            int count = BitConverter.ToInt32(data, 4);
            bool extended = version > 1;
            int pathLengthOffset = extended ? 128 : 112;

            var entries = new List<DestListEntry>(count);
            int offset = HeaderSize;
            for (int i = 0; i < count; i++)
            {
                long fileTime = BitConverter.ToInt64(data, offset + LastModifiedOffset);
                int pathLength = BitConverter.ToUInt16(data, offset + pathLengthOffset);
                int pathStart = offset + pathLengthOffset + 2;
                string path = Encoding.Unicode.GetString(data, pathStart, pathLength * 2);
                entries.Add(new DestListEntry(path, DateTimeOffset.FromFileTime(fileTime)));
                offset = pathStart + pathLength * 2 + (extended ? 4 : 0);
            }

            return entries;
        }
    }
}
