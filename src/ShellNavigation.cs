/*
 * Opens an Explorer window on a folder, quoting the path so spaces keep it one argument, and
 * releases the started process handle at once.
 */
using System.Diagnostics;

namespace DiskClaimerExplorer;

internal static class ShellNavigation
{
    /// <summary>Opens an Explorer window at the folder.</summary>
    public static void OpenFolder(string path)
    {
        Process.Start(new ProcessStartInfo
        {
            FileName = "explorer.exe",
            Arguments = "\"" + path + "\"",
            UseShellExecute = true
        })?.Dispose();
    }
}
