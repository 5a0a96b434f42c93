using System.Runtime.InteropServices;

namespace DiskClaimerExplorer;

/// <summary>
/// Small shell icons for the list: the folder icon and one icon per file extension, cached.
/// Every icon handed out is a managed copy; the shell's HICON is destroyed at once.
/// </summary>
internal static class ShellIcons
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEINFO
    {
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr hIcon);

    private const uint SHGFI_ICON = 0x100, SHGFI_SMALLICON = 0x1, SHGFI_USEFILEATTRIBUTES = 0x10;
    private const uint FILE_ATTRIBUTE_DIRECTORY = 0x10, FILE_ATTRIBUTE_NORMAL = 0x80;

    private static readonly object Gate = new();
    // Keyed by extension ("" for none); a null entry remembers that the shell had no icon.
    private static readonly Dictionary<string, Icon?> ByExtension = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, string> RealPaths = new(StringComparer.OrdinalIgnoreCase);

    public static Icon? FolderIcon { get; private set; }

    public static void LoadShellIcons()
    {
        FolderIcon ??= Query("folder", FILE_ATTRIBUTE_DIRECTORY, SHGFI_USEFILEATTRIBUTES);
    }

    /// <summary>The first real file seen with an extension supplies that extension's icon.</summary>
    public static void HintRealPath(string ext, string realPath)
    {
        if (string.IsNullOrEmpty(ext) || string.IsNullOrEmpty(realPath)) return;
        lock (Gate)
        {
            if (!RealPaths.ContainsKey(ext)) RealPaths[ext] = realPath;
        }
    }

    public static Icon? GetFileIcon(string name)
    {
        string ext = Path.GetExtension(name);
        lock (Gate)
        {
            if (ByExtension.TryGetValue(ext, out var cached)) return cached;
            Icon? icon = null;
            if (RealPaths.TryGetValue(ext, out var realPath))
                icon = Query(realPath, 0, 0);
            // Without a real file (or when it is gone) the extension alone decides.
            icon ??= Query("file" + ext, FILE_ATTRIBUTE_NORMAL, SHGFI_USEFILEATTRIBUTES);
            ByExtension[ext] = icon;
            return icon;
        }
    }

    /// <summary>An Icon drawn from the bitmap that holds no GDI icon handle of its own.</summary>
    public static Icon IconFromBitmapNoLeak(Bitmap bmp) => CopyAndDestroy(bmp.GetHicon());

    public static void Cleanup()
    {
        lock (Gate)
        {
            foreach (var icon in ByExtension.Values) icon?.Dispose();
            ByExtension.Clear();
            RealPaths.Clear();
            FolderIcon?.Dispose();
            FolderIcon = null;
        }
    }

    private static Icon? Query(string path, uint attributes, uint extraFlags)
    {
        var info = new SHFILEINFO();
        IntPtr ok = SHGetFileInfo(path, attributes, ref info, (uint)Marshal.SizeOf<SHFILEINFO>(), SHGFI_ICON | SHGFI_SMALLICON | extraFlags);
        return ok == IntPtr.Zero || info.hIcon == IntPtr.Zero ? null : CopyAndDestroy(info.hIcon);
    }

    private static Icon CopyAndDestroy(IntPtr hIcon)
    {
        try
        {
            using var borrowed = Icon.FromHandle(hIcon);
            return (Icon)borrowed.Clone();
        }
        finally
        {
            DestroyIcon(hIcon);
        }
    }
}
