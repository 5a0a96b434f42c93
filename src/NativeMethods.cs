/*
 * Exposes a managed Scanner through opaque IntPtr handles so callers drive it with a flat, C-style
 * API. The start and load entry points wrap the new Scanner in a GCHandle, every other entry point
 * turns the handle back into that Scanner and forwards the call, and scanner_free ends its life. A
 * handle must therefore be freed exactly once and not used afterwards. Paths arrive with an
 * explicit length, and row strings leave as pointer-and-length UTF-8 pairs. Size and count
 * formatting helpers sit alongside.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using DiskClaimerExplorer.Native;

namespace DiskClaimerExplorer;

public enum MonitorMode
{
    Continuous = 0,
    Periodic = 1,
}

/// <summary>
/// Row record filled by TryGetRow and GetRows; the name and full path come as UTF-8 pointer and
/// byte-length pairs that GetFfiString turns into strings.
/// </summary>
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

/// <summary>
/// The scan engine's entry points, as the window, the self-test and the indexer call them. A handle
/// is a GCHandle to one <see cref="Scanner"/>; rows hand out UTF-8 strings that stay valid until
/// scanner_free.
/// </summary>
public static class NativeMethods
{
    /// <summary>
    /// Resolves a handle from Handle back to its Scanner; GCHandle.FromIntPtr throws on
    /// IntPtr.Zero, so a failed start must not reach these calls.
    /// </summary>
    private static Scanner Scan(IntPtr h) => (Scanner)GCHandle.FromIntPtr(h).Target!;
    /// <summary>
    /// A null Scanner from Start or Load becomes IntPtr.Zero, which callers test as failure;
    /// otherwise a new GCHandle keeps the Scanner alive until scanner_free.
    /// </summary>
    private static IntPtr Handle(Scanner? scan) => scan == null ? IntPtr.Zero : GCHandle.ToIntPtr(GCHandle.Alloc(scan));
    /// <summary>
    /// Caps the string at len characters; a len past its end keeps it whole, so ("C:\data", 4)
    /// gives "C:\d".
    /// </summary>
    private static string Text(string s, uint len) => len < s.Length ? s.Substring(0, (int)len) : s;

    /// <summary>
    /// Passes true where scanner_start passes false, marking this as a directory scan rather than a
    /// volume scan.
    /// </summary>
    public static IntPtr scanner_start_directory(string path, uint len) => Handle(Scanner.Start(Text(path, len), true));

    /// <summary>A volume scan of X:\ (Windows reads its MFT; here the volume is walked).</summary>
    public static IntPtr scanner_start(char driveLetter) => Handle(Scanner.Start(char.ToUpperInvariant(driveLetter) + ":\\", false));

    /// <summary>
    /// Returns the scan phase; the self-test reads 2 as complete and -1 as error.
    /// </summary>
    public static int scanner_poll(IntPtr h) => Scan(h).Poll();

    public static void scanner_get_progress(IntPtr h, out uint phase, out ulong processed, out ulong total, out IntPtr pathPtr, out uint pathLen)
        => Scan(h).Progress(out phase, out processed, out total, out pathPtr, out pathLen);

    public static void scanner_get_summary(IntPtr h, out ulong files, out ulong folders, out ulong bytes, out ulong elapsedMs)
        => Scan(h).Summary(out files, out folders, out bytes, out elapsedMs);

    public static void scanner_cancel(IntPtr h) => Scan(h).Cancel();

    public static int scanner_was_incomplete(IntPtr h) => Scan(h).WasIncomplete ? 1 : 0;

    /// <summary>
    /// Scanner.Free runs before handle.Free, because the Target is no longer reachable once the
    /// handle is released.
    /// </summary>
    public static void scanner_free(IntPtr h)
    {
        var handle = GCHandle.FromIntPtr(h);
        ((Scanner)handle.Target!).Free();
        handle.Free();
    }

    public static void SetFilter(IntPtr h, string text) => Scan(h).SetFilter(text);

    public static void SetFilterScope(IntPtr h, string folder) => Scan(h).SetScope(folder);

    public static void scanner_expand(IntPtr h, uint row) => Scan(h).SetExpanded(row, true);

    public static void scanner_collapse(IntPtr h, uint row) => Scan(h).SetExpanded(row, false);

    /// <summary>
    /// Expand passes true, collapse false and toggle null to the same SetExpanded.
    /// </summary>
    public static void scanner_toggle(IntPtr h, uint row) => Scan(h).SetExpanded(row, null);

    public static uint scanner_get_row_count(IntPtr h) => Scan(h).RowCount();

    /// <summary>
    /// Maps the bool from TryGetRow to 0 on success and 1 otherwise.
    /// </summary>
    public static int scanner_get_row(IntPtr h, uint index, out FfiRow row) => Scan(h).TryGetRow(index, out row) ? 0 : 1;

    public static uint scanner_get_rows(IntPtr h, uint start, uint count, FfiRow[] buffer) => Scan(h).GetRows(start, count, buffer);

    public static int scanner_navigate_to(IntPtr h, ulong mftIndex) => Scan(h).NavigateTo(mftIndex);

    /// <summary>
    /// Decodes at most len bytes, clamped to the array length, so an oversized len cannot read past
    /// the buffer.
    /// </summary>
    public static int scanner_rename_entry(IntPtr h, uint row, byte[] utf8Name, uint len)
        => Scan(h).Rename(row, Encoding.UTF8.GetString(utf8Name, 0, (int)Math.Min(len, (uint)utf8Name.Length)));

    public static int scanner_save_snapshot(IntPtr h, string path, uint len) => Scan(h).Save(Text(path, len));

    public static int scanner_snapshot_info(string path, uint len, out long savedMs, out ulong entries, out ulong totalSize, out uint isDirectoryScan)
        => Scanner.ReadInfo(Text(path, len), out savedMs, out entries, out totalSize, out isDirectoryScan);

    public static IntPtr scanner_load_snapshot(string path, uint len) => Handle(Scanner.Load(Text(path, len)));

    /// <summary>
    /// The three counts always come back as zero; only Refresh's return value is reported.
    /// </summary>
    public static int scanner_refresh(IntPtr h, out uint added, out uint removed, out uint modified)
    {
        added = removed = modified = 0;
        return Scan(h).Refresh();
    }

    /// <summary>Loads a volume scan's full paths; a walk has them already.</summary>
    public static int scanner_read_sizes(IntPtr h) => 0;

    public static string GetErrorText(IntPtr h) => Scan(h).Error;

    public static string[] GetLogLines(int max) => EngineLog.Last(max);

    /// <summary>
    /// Copies len bytes out of unmanaged memory and decodes them as UTF-8; a zero pointer or zero
    /// length yields an empty string without reading.
    /// </summary>
    public static string GetFfiString(IntPtr ptr, uint len)
    {
        if (ptr == IntPtr.Zero || len == 0) return "";
        var bytes = new byte[len];
        Marshal.Copy(ptr, bytes, 0, (int)len);
        return Encoding.UTF8.GetString(bytes);
    }

    /// <summary>"512 B", "4.0 KB", "1.5 GB".</summary>
    public static string FormatSize(ulong bytes)
    {
        // Below 1024 the exact byte count is shown. Above it the value is divided by 1024 until it
        // drops below 1024 or reaches EB. For example, 1536 gives 1.5 and "1.5 KB", while 1048575
        // gives about 1023.999 and prints as "1024.0 KB" after rounding.
        if (bytes < 1024) return bytes + " B";
        string[] units = { "KB", "MB", "GB", "TB", "PB", "EB" };
        double value = bytes / 1024.0;
        int unit = 0;
        for (; value >= 1024 && unit < units.Length - 1; unit++) value /= 1024;
        return value.ToString("0.0", CultureInfo.InvariantCulture) + " " + units[unit];
    }

    /// <summary>"1,234,567".</summary>
    public static string FormatNumber(ulong value) => value.ToString("N0", CultureInfo.InvariantCulture);
}
