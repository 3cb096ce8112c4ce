// Stand-in of the JumpList package, which is not served here: the members that the plug-ins call.
// It really reads an .automaticDestinations-ms file: OpenMcdf opens the compound file and the
// DestList stream, the list of recently used paths, is parsed here.
using System.Text;
using JumpList.Automatic;
using OpenMcdf;

namespace JumpList
{
    public static class JumpList
    {
        public static AutomaticDestination LoadAutoJumplist(string path)
        {
            using var root = RootStorage.OpenRead(path);
            using var stream = root.OpenStream("DestList");
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            return new AutomaticDestination(path, DestList.Parse(buffer.ToArray()));
        }
    }
}

namespace JumpList.Automatic
{
    /// <summary>The application id: the hex name of the jump list's file.</summary>
    public class AppIdInfo(string appId)
    {
        public string AppId { get; } = appId;
    }

    public class DestListEntry(string path, DateTimeOffset lastModified)
    {
        public string Path { get; } = path;
        public DateTimeOffset LastModified { get; } = lastModified;
    }

    public class AutomaticDestination(string sourceFile, List<DestListEntry> destListEntries)
    {
        public string SourceFile { get; } = sourceFile;
        public AppIdInfo AppId { get; } = new(System.IO.Path.GetFileName(sourceFile).Split('.')[0]);
        public List<DestListEntry> DestListEntries { get; } = destListEntries;
    }

    /// <summary>
    /// The DestList stream: a 32-byte header (format version, entry count, ...) and one record per
    /// entry. Version 1 records put the path length at byte 112; later versions at byte 128 and
    /// add 4 bytes after the path. The last access time is a FILETIME at byte 100; the path is
    /// UTF-16, its length given in characters.
    /// </summary>
    internal static class DestList
    {
        private const int HeaderSize = 32;

        public static List<DestListEntry> Parse(byte[] data)
        {
            var version = BitConverter.ToInt32(data, 0);
            var count = BitConverter.ToInt32(data, 4);
            var pathLengthAt = version == 1 ? 112 : 128;
            var trailer = version == 1 ? 0 : 4;
            var entries = new List<DestListEntry>(count);
            for (int i = 0, offset = HeaderSize; i < count; i++)
            {
                var lastModified = DateTimeOffset.FromFileTime(BitConverter.ToInt64(data, offset + 100));
                var pathLength = BitConverter.ToUInt16(data, offset + pathLengthAt) * 2;
                var path = Encoding.Unicode.GetString(data, offset + pathLengthAt + 2, pathLength);
                entries.Add(new DestListEntry(path, lastModified));
                offset += pathLengthAt + 2 + pathLength + trailer;
            }
            return entries;
        }
    }
}
