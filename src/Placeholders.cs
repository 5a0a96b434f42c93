// Temporary: members delivered by open issues; each throws until its issue lands.
using DiskClaimerExplorer;

namespace DiskClaimerExplorer
{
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
