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

    public static partial class ServiceStore
    {
        private static Exception Todo() => new NotImplementedException("issue 4: the background indexer");
        public static string BaseDir => throw Todo();
        public static string ConfigPath => throw Todo();
        public static string SnapshotDir => throw Todo();
        public static string SnapshotPathFor(string location) => throw Todo();
        public static string RequestPathFor(string location) => throw Todo();
        public static ServiceConfig LoadConfig() => throw Todo();
        public static void SaveConfig(ServiceConfig config) => throw Todo();
        public static ServiceConfig DefaultConfig() => throw Todo();
        public static ServiceStatus? LoadStatus() => throw Todo();
        public static bool IsLocationTracked(string location) => throw Todo();
        public static bool WriteScanRequest(string location) => throw Todo();
        public static void CancelScanRequest(string location) => throw Todo();
        public static bool PathsEqual(string a, string b) => throw Todo();
        public static string ProtectSecret(string text) => throw Todo();
        public static string? UnprotectSecret(string blob) => throw Todo();
        public static IEnumerable<char> PersistentMappedLetters() => throw Todo();
        public static string? ResolveDriveToUnc(char letter) => throw Todo();
        public static string TranslateMappedPath(string path, bool toDevice) => throw Todo();
        public static ServiceState GetServiceState() => throw Todo();
        public static bool IsServiceInstalled() => throw Todo();
        public static bool IsServiceRunning() => throw Todo();
    }

    public static class IndexerService
    {
        private static Exception Todo() => new NotImplementedException("issue 4: the background indexer");
        public static void RunAsService() => throw Todo();
        public static void RunConsole() => throw Todo();
    }

    internal sealed class ServiceSettingsForm : Form
    {
        public ServiceSettingsForm() => throw new NotImplementedException("issue 6: the Service Settings dialog");
    }
}
