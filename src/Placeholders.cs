// Temporary: members delivered by open issues; each throws until its issue lands.
using DiskClaimerExplorer;

namespace DiskClaimerExplorer
{
    public static partial class NativeMethods
    {
        private static Exception Todo() => new NotImplementedException("issue 3: the scan engine");
        public static IntPtr scanner_start_directory(string path, uint len) => throw Todo();
        public static IntPtr scanner_start(char driveLetter) => throw Todo();
        public static int scanner_poll(IntPtr h) => throw Todo();
        public static void scanner_get_progress(IntPtr h, out uint phase, out ulong processed, out ulong total, out IntPtr pathPtr, out uint pathLen) => throw Todo();
        public static void scanner_get_summary(IntPtr h, out ulong files, out ulong folders, out ulong bytes, out ulong elapsedMs) => throw Todo();
        public static void scanner_cancel(IntPtr h) => throw Todo();
        public static int scanner_was_incomplete(IntPtr h) => throw Todo();
        public static void scanner_free(IntPtr h) => throw Todo();
        public static void SetFilter(IntPtr h, string text) => throw Todo();
        public static void SetFilterScope(IntPtr h, string folder) => throw Todo();
        public static void scanner_expand(IntPtr h, uint row) => throw Todo();
        public static void scanner_collapse(IntPtr h, uint row) => throw Todo();
        public static void scanner_toggle(IntPtr h, uint row) => throw Todo();
        public static uint scanner_get_row_count(IntPtr h) => throw Todo();
        public static int scanner_get_row(IntPtr h, uint index, out FfiRow row) => throw Todo();
        public static uint scanner_get_rows(IntPtr h, uint start, uint count, FfiRow[] buffer) => throw Todo();
        public static int scanner_navigate_to(IntPtr h, ulong mftIndex) => throw Todo();
        public static int scanner_rename_entry(IntPtr h, uint row, byte[] utf8Name, uint len) => throw Todo();
        public static int scanner_save_snapshot(IntPtr h, string path, uint len) => throw Todo();
        public static int scanner_snapshot_info(string path, uint len, out long savedMs, out ulong entries, out ulong totalSize, out uint isDirectoryScan) => throw Todo();
        public static IntPtr scanner_load_snapshot(string path, uint len) => throw Todo();
        public static int scanner_refresh(IntPtr h, out uint added, out uint removed, out uint modified) => throw Todo();
        public static int scanner_read_sizes(IntPtr h) => throw Todo();
        public static string GetErrorText(IntPtr h) => throw Todo();
        public static string[] GetLogLines(int max) => throw Todo();
        public static string GetFfiString(IntPtr ptr, uint len) => throw Todo();
        public static string FormatSize(ulong bytes) => throw Todo();
        public static string FormatNumber(ulong value) => throw Todo();
    }

    internal static class ShellIcons
    {
        private static Exception Todo() => new NotImplementedException("issue 5: the shell helpers");
        public static Icon? FolderIcon => throw Todo();
        public static void LoadShellIcons() => throw Todo();
        public static Icon? GetFileIcon(string name) => throw Todo();
        public static void HintRealPath(string ext, string realPath) => throw Todo();
        public static Icon IconFromBitmapNoLeak(Bitmap bmp) => throw Todo();
        public static void Cleanup() => throw Todo();
    }

    internal static class ShellNavigation
    {
        public static void OpenFolder(string path) => throw new NotImplementedException("issue 5: the shell helpers");
    }

    internal static class ShellProperties
    {
        public static int LastError => throw new NotImplementedException("issue 5: the shell helpers");
        public static bool Show(IntPtr owner, string path) => throw new NotImplementedException("issue 5: the shell helpers");
    }

    internal static class ShellRecycleBin
    {
        public static int RecycleFiles(IntPtr owner, List<string> paths) => throw new NotImplementedException("issue 5: the shell helpers");
    }

    internal static class ListViewNative
    {
        public static void EnableLiveColumnResize(ListView lv) { }
        public static void ClearFocus(ListView lv) => throw new NotImplementedException("issue 5: the shell helpers");
        public static void SelectAll(ListView lv) => throw new NotImplementedException("issue 5: the shell helpers");
    }

    internal sealed class ServiceSettingsForm : Form
    {
        public ServiceSettingsForm() => throw new NotImplementedException("issue 6: the Service Settings dialog");
    }
}
