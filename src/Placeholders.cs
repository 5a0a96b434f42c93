// Temporary: members delivered by open issues; each throws until its issue lands.
using DiskClaimerExplorer;

namespace DiskClaimerExplorer
{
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
