using System.Runtime.InteropServices;

namespace DiskClaimerExplorer;

internal static class ShellRecycleBin
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCT
    {
        public IntPtr hwnd;
        public uint wFunc;
        public string pFrom;
        public string? pTo;
        public ushort fFlags;
        public bool fAnyOperationsAborted;
        public IntPtr hNameMappings;
        public string? lpszProgressTitle;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref SHFILEOPSTRUCT op);

    private const uint FO_DELETE = 3;
    private const ushort FOF_ALLOWUNDO = 0x40;

    /// <summary>Sends the paths to the Recycle Bin; 0 on success, else the shell's error code.</summary>
    public static int RecycleFiles(IntPtr owner, List<string> paths)
    {
        if (paths.Count == 0) return 0;
        var op = new SHFILEOPSTRUCT
        {
            hwnd = owner,
            wFunc = FO_DELETE,
            // A list of names, each ending in NUL; the marshaller adds the list's closing NUL.
            pFrom = string.Concat(paths.Select(p => p + "\0")),
            fFlags = FOF_ALLOWUNDO
        };
        return SHFileOperation(ref op);
    }
}
