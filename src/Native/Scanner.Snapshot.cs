using System.Text;

namespace DiskClaimerExplorer.Native;

// Snapshot file: the header (magic, save time in Unix ms UTC, entries = files + folders, total size,
// 1 for a folder scan / 0 for a volume scan), then files, elapsed ms, the root path and every entry
// in Id order as (parent Id, name, is folder, size, modified).
internal sealed partial class Scanner
{
    private const string Magic = "CDSNAP01";

    /// <summary>Writes the whole tree to a temporary file, then puts it in place, so a reader
    /// never sees half a snapshot.</summary>
    public int Save(string path)
    {
        string tmp = path + ".tmp";
        try
        {
            lock (_gate)
            {
                using var w = new BinaryWriter(File.Create(tmp), Encoding.UTF8);
                w.Write(Encoding.ASCII.GetBytes(Magic));
                w.Write(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                w.Write(_files + _folders);
                w.Write(Root.Size);
                w.Write((byte)(_isDirectoryScan ? 1 : 0));
                w.Write(_files);
                w.Write(_elapsedMs + (ulong)_clock.ElapsedMilliseconds);
                w.Write(_rootPath);
                w.Write(_entries.Count);
                foreach (var e in _entries)
                {
                    w.Write(e.Parent?.Id ?? -1);
                    w.Write(e.Name);
                    w.Write(e.IsDirectory);
                    w.Write(e.Size);
                    w.Write(e.Modified);
                }
            }
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
            EngineLog.Add("Snapshot saved: " + path);
            return 0;
        }
        catch (Exception ex)
        {
            lock (_gate) _error = "Cannot save the snapshot: " + ex.Message;
            try { File.Delete(tmp); } catch { }
            return -1;
        }
    }

    public static int ReadInfo(string path, out long savedMs, out ulong entries, out ulong totalSize, out uint isDirectoryScan)
    {
        savedMs = 0; entries = 0; totalSize = 0; isDirectoryScan = 0;
        try
        {
            using var r = new BinaryReader(File.OpenRead(path), Encoding.UTF8);
            return ReadHeader(r, out savedMs, out entries, out totalSize, out isDirectoryScan) ? 0 : -1;
        }
        catch (Exception) { return -1; }
    }

    private static bool ReadHeader(BinaryReader r, out long savedMs, out ulong entries, out ulong totalSize, out uint isDirectoryScan)
    {
        bool isSnapshot = Encoding.ASCII.GetString(r.ReadBytes(Magic.Length)) == Magic;
        savedMs = r.ReadInt64();
        entries = r.ReadUInt64();
        totalSize = r.ReadUInt64();
        isDirectoryScan = r.ReadByte();
        return isSnapshot;
    }

    /// <summary>A finished scan as saved, its root expanded; null when the file is no snapshot.</summary>
    public static Scanner? Load(string path)
    {
        try
        {
            using var r = new BinaryReader(File.OpenRead(path), Encoding.UTF8);
            if (!ReadHeader(r, out _, out ulong entries, out _, out uint isDirectoryScan)) return null;
            ulong files = r.ReadUInt64(), elapsedMs = r.ReadUInt64();
            var scan = new Scanner(r.ReadString(), isDirectoryScan == 1)
            {
                _files = files, _folders = entries - files, _elapsedMs = elapsedMs,
                _state = Finished, _phase = 6, _sorted = true,
            };
            int count = r.ReadInt32();
            if ((ulong)count != entries + 1) return null;
            for (int i = 0; i < count; i++)
            {
                int parent = r.ReadInt32();
                if (parent >= i || (parent < 0) != (i == 0)) return null;
                scan.Add(r.ReadString(), parent < 0 ? null : scan._entries[parent], r.ReadBoolean(), r.ReadUInt64(), r.ReadInt64());
            }
            foreach (var e in scan._entries) e.Children?.Sort(BiggestFirst);
            scan.Root.Expanded = true;
            EngineLog.Add("Snapshot loaded: " + path);
            return scan;
        }
        catch (Exception) { return null; }
    }
}
