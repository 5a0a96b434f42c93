namespace DiskClaimerExplorer;

public enum MonitorMode
{
    Continuous = 0,
    Periodic = 1,
}

public struct FfiRow
{
    public ulong MftIndex;
    public ulong Size;
    public uint Depth;
    public byte IsDirectory;
    public byte HasChildren;
    public byte IsExpanded;
    public IntPtr NamePtr;
    public uint NameLen;
    public IntPtr FullPathPtr;
    public uint FullPathLen;

    public ulong ParentSize;
    public long ModifiedTime;
}

public enum ServiceState
{
    NotInstalled = 0,
    Stopped = 1,
    StartPending = 2,
    StopPending = 3,
    Running = 4,
    Paused = 5,
    Other = 6,
}

public enum LocationKind
{
    LocalFixed = 0,
    LocalFolder = 1,
    Removable = 2,
    NetworkDrive = 3,
    NetworkShare = 4,
    Unknown = 5,
}
