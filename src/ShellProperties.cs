/*
 * Shows the shell's Properties sheet for a path by calling ShellExecuteEx with the "properties"
 * verb, and keeps the Win32 error of a failed call for the caller to read.
 */
using System.Runtime.InteropServices;

namespace DiskClaimerExplorer;

/// <summary>The shell's Properties sheet for one file or folder.</summary>
internal static class ShellProperties
{
    /// <summary>
    /// Mirrors the Win32 SHELLEXECUTEINFO field by field; reordering or dropping a field breaks the
    /// native layout that cbSize describes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHELLEXECUTEINFO
    {
        public int cbSize;
        public uint fMask;
        public IntPtr hwnd;
        public string lpVerb;
        public string lpFile;
        public string? lpParameters;
        public string? lpDirectory;
        public int nShow;
        public IntPtr hInstApp;
        public IntPtr lpIDList;
        public string? lpClass;
        public IntPtr hkeyClass;
        public uint dwHotKey;
        public IntPtr hIcon;
        public IntPtr hProcess;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool ShellExecuteEx(ref SHELLEXECUTEINFO info);

    private const uint SEE_MASK_INVOKEIDLIST = 0x0000000C;
    private const int SW_SHOW = 5;

    /// <summary>The Win32 error of the last failed Show.</summary>
    public static int LastError { get; private set; }

    public static bool Show(IntPtr owner, string path)
    {
        var info = new SHELLEXECUTEINFO
        {
            cbSize = Marshal.SizeOf<SHELLEXECUTEINFO>(),
            fMask = SEE_MASK_INVOKEIDLIST,
            hwnd = owner,
            lpVerb = "properties",
            lpFile = path,
            nShow = SW_SHOW
        };
        if (ShellExecuteEx(ref info)) return true;
        // Read right after the failing call, which SetLastError on the import makes possible; a
        // later success leaves the old value in place.
        LastError = Marshal.GetLastWin32Error();
        return false;
    }
}
