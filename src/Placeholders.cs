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

    internal sealed class ServiceSettingsForm : Form
    {
        public ServiceSettingsForm() => throw new NotImplementedException("issue 6: the Service Settings dialog");
    }
}
