namespace DiskClaimerExplorer.Native;

/// <summary>One file or folder of a scan. Its Id is its index in the scan's entry list, so a
/// parent always has a smaller Id than its children.</summary>
internal sealed class ScanEntry
{
    public ScanEntry(int id, string name, ScanEntry? parent, bool isDirectory, ulong size, long modified)
    {
        Id = id;
        Name = name;
        Parent = parent;
        Depth = parent == null ? 0 : parent.Depth + 1;
        IsDirectory = isDirectory;
        Size = size;
        Modified = modified;
    }

    public readonly int Id;
    public string Name;
    public readonly ScanEntry? Parent;
    public readonly uint Depth;
    public readonly bool IsDirectory;
    public ulong Size;              // on disk; a folder's is the sum below it
    public readonly long Modified;  // last write, FILETIME (UTC)
    public List<ScanEntry>? Children;
    public bool Expanded;

    // UTF-8 copies handed out in rows; allocated once, freed with the scan.
    public IntPtr NamePtr, PathPtr;
    public uint NameLen, PathLen;
}
