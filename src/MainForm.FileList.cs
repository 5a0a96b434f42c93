/*
 * Provides the file-list control, a rounded-rectangle drawing helper and the main form's delete
 * and column-width logic. FastListView intercepts native messages before default handling: it
 * clears a focused index that lies past VirtualListSize, turns Ctrl+wheel into ZoomWheel, and
 * raises DividerDoubleClick with the header column index. OnColumnDividerDoubleClick takes that
 * index and measures the visible rows to fit one column. DoDelete gathers targets from the
 * breadcrumb, the selection or the context item, removes or recycles them, and then rebuilds the
 * filtered map and shrinks VirtualListSize without rescanning. Shrinking the list is exactly the
 * case the stale-focus guards in FastListView handle.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace DiskClaimerExplorer;

/// <summary>
/// Wraps ListView to provide live column resizing (divider drag shows content in real time).
/// </summary>
class FastListView : ListView
{
    /// <summary>
    /// Raised with the header column index when a divider is double-clicked; WndProc then returns
    /// without default processing.
    /// </summary>
    public event Action<int>? DividerDoubleClick;

    // Mono's ListView has no native header, so no HDN_DIVIDERDBLCLICK reaches WndProc: its managed
    // header control raises MouseDoubleClick, with the divider's column in resize_column.
    public FastListView()
    {
        const System.Reflection.BindingFlags Private = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
        if (typeof(ListView).GetField("header_control", Private)?.GetValue(this) is Control header)
            header.MouseDoubleClick += (_, _) =>
            {
                if (header.GetType().GetField("resize_column", Private)?.GetValue(header) is ColumnHeader column)
                    DividerDoubleClick?.Invoke(column.Index);
            };
    }

    /// <summary>
    /// Used here only to send LVM_GETNEXTITEM, reading native focus state without touching the
    /// managed Items collection.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Applied once a native handle exists, since there is nothing to configure before that;
        // WndProc applies it again at each HDN_BEGINTRACK.
        ListViewNative.EnableLiveColumnResize(this);
    }

    /// <summary>
    /// Safely returns the focused item index, bypassing ListView.FocusedItem property.
    /// In virtual (owner data) mode, if the ListView's internal focused item index exceeds
    /// the current virtual list size (e.g. after clearing a search filter), the
    /// FocusedItem property getter crashes with ArgumentOutOfRangeException.
    /// This uses the native LVM_GETNEXTITEM message which safely handles stale indices.
    /// </summary>
    public int SafeFocusedIndex()
    {
        // Without a handle there is no native focus state to ask, so -1 means no focused item.
        if (!IsHandleCreated)
            return -1;
        // A start index of -1 with LVNI_FOCUSED searches from the first item; the native call
        // returns -1 when nothing has focus.
        int idx = (int)SendMessage(Handle, LVM_GETNEXTITEM, (IntPtr)(-1), (IntPtr)LVNI_FOCUSED);
        // An index at or past VirtualListSize is stale; for example, focus at 500 after the list
        // shrank to 20 rows yields -1.
        if (idx < 0 || idx >= VirtualListSize)
            return -1;
        return idx;
    }

    /// <summary>
    /// Resets the native ListView focus state if the stored focused index is beyond
    /// the current VirtualListSize. This prevents WM_KILLFOCUS and WM_SETFOCUS from
    /// triggering internal ListView code paths that crash with ArgumentOutOfRangeException.
    /// </summary>
    private void ClearStaleFocus()
    {
        if (!IsHandleCreated) return;
        // Only stale indices trigger a reset. A result of -1 (no focus) is below any
        // VirtualListSize, including 0, so it is left alone. Focus at 500 with 20 rows calls
        // ClearFocus.
        int idx = (int)SendMessage(Handle, LVM_GETNEXTITEM, (IntPtr)(-1), (IntPtr)LVNI_FOCUSED);
        if (idx >= VirtualListSize)
            ListViewNative.ClearFocus(this);
    }

    // Prevent the ListView internal FocusedItem from exceeding VirtualListSize.
    // This can happen when VirtualListSize shrinks (e.g., after clearing a search filter)
    // while the old focused index is still stored in the ListView's internal state.
    // WM_KILLFOCUS gets dispatched before OnGotFocus/OnLostFocus are called, so we
    // must clear stale focus FIRST to prevent Control.Focus()/Control.Select() from
    // searching the ListView.Items collection.
    protected override void OnGotFocus(EventArgs e)
    {
        ClearStaleFocus();
        // The catch absorbs an out-of-range error if the base handler still reaches a stale index
        // after the reset.
        try { base.OnGotFocus(e); }
        catch (ArgumentOutOfRangeException) { }
    }

    protected override void OnLostFocus(EventArgs e)
    {
        ClearStaleFocus();
        // Same guard as OnGotFocus, so losing focus while the list is shrinking does not throw.
        try { base.OnLostFocus(e); }
        catch (ArgumentOutOfRangeException) { }
    }

    /// <summary>
    /// Both messages are tested at the top of WndProc so stale focus is cleared before default
    /// focus handling runs.
    /// </summary>
    const int WM_SETFOCUS = 0x0007;
    const int WM_KILLFOCUS = 0x0008;

    const int WM_NOTIFY = 0x004E;
    /// <summary>
    /// Both the direct and reflected forms are checked, so header notifications are caught
    /// whichever way they arrive.
    /// </summary>
    const int OCM_NOTIFY = 0x204E;  // reflected from child control
    /// <summary>
    /// ANSI and Unicode codes are both accepted, so the match does not depend on which header
    /// variant sends them.
    /// </summary>
    const int HDN_DIVIDERDBLCLICKA = -305;
    const int HDN_DIVIDERDBLCLICKW = -325;

    // Tracking events

    const int HDN_BEGINTRACKA = -306;
    const int HDN_BEGINTRACKW = -326;

    /// <summary>
    /// Raised with the signed wheel delta while Ctrl is held; the message is consumed, so the list
    /// does not scroll.
    /// </summary>
    public event Action<int>? ZoomWheel;
    const int WM_MOUSEWHEEL = 0x020A;
    const int LVM_GETNEXTITEM = 0x100C;
    const int LVNI_FOCUSED = 0x0001;
    protected override void WndProc(ref Message m)
    {
        // Clear stale focus BEFORE processing WM_SETFOCUS / WM_KILLFOCUS.
        // Without this, DefWndProc dispatches internal ListView focus handling code
        // that searches the Items collection with the stale index and crashes
        // with ArgumentOutOfRangeException.
        if (m.Msg == WM_SETFOCUS || m.Msg == WM_KILLFOCUS)
        {
            ClearStaleFocus();
        }

        // Control.ModifierKeys reads the current keyboard state rather than the key flags carried
        // in wParam.
        if (m.Msg == WM_MOUSEWHEEL && (Control.ModifierKeys & Keys.Control) == Keys.Control)
        {
            // The high word of wParam is the wheel delta; the short cast keeps its sign, so a high
            // word of 0xFF88 gives -120 and 0x0078 gives 120.
            int delta = (short)((long)m.WParam >> 16);
            ZoomWheel?.Invoke(delta);
            // Returning before base.WndProc keeps the zoom gesture from also scrolling the list.
            return;
        }
        if (m.Msg == WM_NOTIFY || m.Msg == OCM_NOTIFY)
        {
            if (m.LParam != IntPtr.Zero)
            {
                // lParam points to an NMHDR, whose code field follows two pointer-sized fields
                // (hwndFrom, idFrom), so it sits at IntPtr.Size * 2.
                int code = Marshal.ReadInt32(m.LParam, IntPtr.Size * 2);
                if (code == HDN_BEGINTRACKW || code == HDN_BEGINTRACKA)
                {
                    // Column resize starting - force live resize
                    ListViewNative.EnableLiveColumnResize(this);
                }
                if (code == HDN_DIVIDERDBLCLICKW || code == HDN_DIVIDERDBLCLICKA)
                {
                    // NMHEADER.iItem follows the NMHDR; with alignment it sits at IntPtr.Size * 3
                    // on both 32-bit (offset 12) and 64-bit (offset 24) processes.
                    int col = Marshal.ReadInt32(m.LParam, IntPtr.Size * 3);
                    DividerDoubleClick?.Invoke(col);
                    // Returning before base.WndProc keeps default handling from processing this
                    // notification after the event handler has set the width.
                    m.Result = (IntPtr)1;
                    return;
                }
            }
        }
        // Every other message, including focus messages after stale focus is cleared, goes to
        // default handling.
        base.WndProc(ref m);
    }
}

static class GraphicsExtensions
{
    /// <summary>
    /// Four corner arcs of diameter 2r are joined clockwise from the top-left, and CloseFigure adds
    /// the last edge. For x=0, y=0, w=100, h=40, r=8, the arcs' 16x16 boxes sit at (0,0), (84,0),
    /// (84,24) and (0,24). When 2r exceeds w or h, the arcs overlap.
    /// </summary>
    private static GraphicsPath RoundedRect(float x, float y, float w, float h, float r)
    {
        var path = new GraphicsPath();
        float d = r * 2;
        path.AddArc(x, y, d, d, 180, 90);
        path.AddArc(x + w - d, y, d, d, 270, 90);
        path.AddArc(x + w - d, y + h - d, d, d, 0, 90);
        path.AddArc(x, y + h - d, d, d, 90, 90);
        path.CloseFigure();
        return path;
    }

    public static void FillRoundedRectangle(this Graphics g, Brush brush, float x, float y, float w, float h, float r)
    {
        // The path wraps an unmanaged GDI+ object, so each call builds its own path and disposes
        // it once the fill ends.
        using var path = RoundedRect(x, y, w, h, r);
        g.FillPath(brush, path);
    }

    public static void DrawRoundedRectangle(this Graphics g, Pen pen, float x, float y, float w, float h, float r)
    {
        // Uses the same outline as FillRoundedRectangle, so a fill and a border with the same
        // arguments line up.
        using var path = RoundedRect(x, y, w, h, r);
        g.DrawPath(pen, path);
    }
}

public partial class MainForm : Form
{
    // Enables [DEBUG] AppLog calls.
    internal static readonly bool DebugEnabled = ComputeDebugEnabled();

    /// <summary>
    /// OrdinalIgnoreCase makes ".PDF" and ".pdf" match. Entries include the leading dot, so lookup
    /// keys must carry it too.
    /// </summary>
    private static readonly HashSet<string> DocumentExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".pdf", ".psd", ".ai", ".indd", ".one",
        ".odt", ".ods", ".odp", ".rtf", ".txt", ".csv", ".pages", ".numbers", ".key", ".epub", ".xps"
    };

    private static readonly HashSet<string> EmailExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".eml", ".msg", ".pst", ".ost", ".mbox", ".dbx", ".emlx"
    };

    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".tif", ".tiff", ".webp", ".ico", ".raw", ".cr2",
        ".nef", ".arw", ".dng", ".heic", ".heif", ".avif", ".jxl"
    };

    private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".avi", ".mkv", ".mov", ".wmv", ".flv", ".webm", ".m4v", ".mpg", ".mpeg", ".vob", ".m2ts", ".3gp"
    };

    private static readonly HashSet<string> AudioExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp3", ".flac", ".wav", ".aac", ".ogg", ".wma", ".m4a", ".opus", ".aiff", ".alac", ".ape", ".mid", ".midi"
    };

    private static readonly HashSet<string> ArchiveExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".zip", ".rar", ".7z", ".tar", ".tgz", ".gz", ".bz2", ".xz", ".cab", ".iso"
    };

    private static readonly HashSet<string> ExecutableExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".msi", ".msp", ".mst", ".bat", ".cmd", ".com", ".ps1", ".vbs", ".scr", ".dll", ".sys"
    };

    private static readonly Color SelectionFill = Color.FromArgb(204, 232, 255);
    private static readonly Color SelectionBorder = Color.FromArgb(153, 209, 255);
    private static readonly Color HoverFill = Color.FromArgb(229, 243, 255);
    private static readonly Color HoverBorder = Color.FromArgb(204, 232, 255);

    private static readonly string[] SpecialFolderNames =
    {
        "Desktop", "Documents", "Downloads", "Pictures", "Music", "Videos", "AppData",
        "Program Files", "Program Files (x86)", "Temp", "Recycle Bin", "Windows"
    };

    /// <summary>
    /// Timestamps are kept in UTC; Location and SnapshotPath start empty rather than null.
    /// </summary>
    private sealed class ServiceWait
    {
        public bool Requested;
        public DateTime StartedUtc;
        public DateTime LastServiceCheckUtc;
        public DateTime LastProgressUtc;
        public string Location = "";
        public string SnapshotPath = "";
    }

    /// <summary>
    /// Values are set explicitly, so each member keeps its number if members are reordered.
    /// </summary>
    private enum DriveClass
    {
        LocalNtfs = 0,
        LocalOther = 1,
        Network = 2,
        Unavailable = 3,
    }

    /// <summary>
    /// Field order and types follow the native header item layout, since the struct is marshalled
    /// field by field in sequence.
    /// </summary>
    private struct HDITEM
    {
        public uint mask;
        public int cxy;
        public IntPtr pszText;
        public IntPtr hbm;
        public int cchTextMax;
        public int fmt;
        public IntPtr lParam;
        public int iImage;
        public int iOrder;
        public uint type;
        public IntPtr pvFilter;
        public uint state;
    }

    // === DELETE FUNCTIONALITY ===
    // Supports both Recycle Bin (soft delete) and Permanent Delete (Shift+Delete)
    private void DoDelete(bool permanent)
    {
        // With no scanner handle there are no rows to read, so there is nothing to delete.
        if (_scanHandle == IntPtr.Zero) return;

        if (!_scanComplete)
        {
            _statusLabel.Text = "Deletion is available once the scan finishes (or after pressing Stop).";
            return;
        }

        // Runs before any row's FullPathPtr is read below.
        EnsurePathsLoaded();

        // Collect paths and sizes to delete
        var itemsToDelete = new List<(string path, bool isDir, ulong size)>();

        // Targets come from one source, in this priority: a breadcrumb context target (the
        // breadcrumb menu's Delete items; the Del key clears it), then the list selection, then
        // the right-clicked item. Breadcrumb targets carry size 0, so they add nothing to the
        // confirmation total or to _cleanedBytes.
        if (_contextTargetsBreadcrumb && !string.IsNullOrEmpty(_contextPath))
        {
            itemsToDelete.Add((_contextPath, _contextIsDirectory, 0));
        }
        else if (_listView.SelectedIndices.Count >= 1)
        {
            foreach (int idx in _listView.SelectedIndices)
            {
                // Selected indices are view positions, so they are mapped to scanner rows first.
                // Rows the scanner cannot return (non-zero result) are skipped without notice.
                var scannerIdx = ToScannerIndex(idx);
                if (NativeMethods.scanner_get_row(_scanHandle, scannerIdx, out var row) == 0)
                {
                    string path = NativeMethods.GetFfiString(row.FullPathPtr, row.FullPathLen);
                    if (!string.IsNullOrEmpty(path))
                    {
                        // Use renamed name if available
                        if (_renamedNames.TryGetValue(row.MftIndex, out var renamedName))
                        {
                            // The scanner still holds the old name of a renamed item, so the path
                            // is rebuilt from its parent folder; for example, C:\a\old.txt renamed
                            // to new.txt becomes C:\a\new.txt.
                            var dir = Path.GetDirectoryName(StripNtPrefix(path).TrimEnd('\\'));
                            if (dir != null)
                            {
                                path = Path.Combine(dir, renamedName);
                            }
                        }
                        itemsToDelete.Add((path, row.IsDirectory != 0, row.Size));
                    }
                }
            }
        }
        else if (!string.IsNullOrEmpty(_contextPath))
        {
            // No selection, use context item
            ulong size = 0;
            // The size is read only when the context row index is valid; otherwise the item counts
            // as 0 bytes.
            if (_contextRowIndex >= 0 && NativeMethods.scanner_get_row(_scanHandle, ToScannerIndex(_contextRowIndex), out var row) == 0)
            {
                size = row.Size;
            }
            itemsToDelete.Add((_contextPath, _contextIsDirectory, size));
        }

        // Remove empty paths and paths nested under a selected ancestor directory
        // Windows handles recursive deletion when a parent folder is deleted
        itemsToDelete.RemoveAll(t => string.IsNullOrEmpty(StripNtPrefix(t.path).TrimEnd('\\')));
        // Entries that are empty once the prefix and trailing backslashes are stripped have been
        // removed; with none left there is nothing to do.
        if (itemsToDelete.Count == 0) return;
        // Each prefix ends in a backslash, so a selected C:\foo matches C:\foo\x but not
        // C:\foobar.
        var dirPrefixes = itemsToDelete.Where(t => t.isDir).Select(t => StripNtPrefix(t.path).TrimEnd(Sep) + Sep).ToList();

        // remove any file/folder whose path is inside a selected folder
        itemsToDelete.RemoveAll(t =>
        {
            string clean = StripNtPrefix(t.path).TrimEnd('\\');
            // The length test requires a strict descendant. With C:\a selected, C:\a\b.txt is
            // dropped and C:\ab.txt is kept; the folder itself stays because its clean path is
            // shorter than its own prefix.
            return dirPrefixes.Any(p => clean.Length > p.Length && clean.StartsWith(p, StringComparison.OrdinalIgnoreCase));
        });

        // pathsToDelete and names stay index-aligned with itemsToDelete, so element 0 of each
        // refers to the same item.
        var pathsToDelete = itemsToDelete.Select(t => StripNtPrefix(t.path).TrimEnd('\\')).ToList();
        var names = pathsToDelete.Select(p => Path.GetFileName(p)).ToList();

        if (permanent)
        {
            // Calculate total size for confirmation dialog
            ulong selectedTotalBytes = 0;
            // The total is only as exact as the sizes gathered above; breadcrumb targets add 0.
            foreach (var item in itemsToDelete)
            {
                selectedTotalBytes += item.size;
            }

            var message = itemsToDelete.Count == 1
                ? $"Are you sure you want to permanently delete:\n\n{pathsToDelete[0]}\n\n({NativeMethods.FormatSize(selectedTotalBytes)})\n\nThis item will NOT be sent to the Recycle Bin."
                : $"Are you sure you want to permanently delete {itemsToDelete.Count} items?\n\n{string.Join("\n", names.Take(10))}{(names.Count > 10 ? $"\n... and {names.Count - 10} more" : "")}\n\nTotal: {NativeMethods.FormatSize(selectedTotalBytes)}\n\nThese items will NOT be sent to the Recycle Bin.";

            var title = itemsToDelete.Count == 1
                ? $"Permanently Delete {names[0]}?"
                : $"Permanently Delete {itemsToDelete.Count} items?";

            // A No answer leaves everything untouched.
            if (!ConfirmYesNo(title, message)) return;

            // Delete each path permanently
            var deletedCount = 0;
            var failedPaths = new List<string>();
            var failedPathsForOpen = new List<string>();
            foreach (var item in itemsToDelete)
            {
                var originalPath = item.path;
                var isDir = item.isDir;
                var itemSize = item.size;
                try
                {
                    var path = StripNtPrefix(originalPath).TrimEnd('\\');
                    if (isDir)
                    {
                        // Directory.Delete with recursive removes the contents too. File.Delete
                        // does not throw for a missing file, so the existence check below decides
                        // success.
                        Directory.Delete(path, recursive: true);
                    }
                    else
                    {
                        File.Delete(path);
                    }

                    // An item counts as deleted only once its path no longer exists; only then is
                    // it added to _deletedPaths and its size to _cleanedBytes.
                    if (!(isDir ? Directory.Exists(path) : File.Exists(path)) && !string.IsNullOrEmpty(path))
                    {
                        _deletedPaths.Add(path);
                        _cleanedBytes += itemSize;
                        deletedCount++;
                    }
                    else
                    {
                        failedPaths.Add(path);
                        failedPathsForOpen.Add(path);
                    }
                }
                catch (Exception ex)
                {
                    // One failure does not stop the loop. The message goes into the report, and
                    // the bare path is kept for opening its folder.
                    var path = StripNtPrefix(originalPath).TrimEnd('\\');
                    failedPaths.Add(path + ": " + ex.Message);
                    failedPathsForOpen.Add(path);
                }
            }

            if (failedPaths.Count > 0)
            {
                var errorSummary = $"Failed to delete {failedPaths.Count} {(failedPaths.Count == 1 ? "item" : "items")}:\n\n{string.Join("\n", failedPaths.Take(10))}\n\nTry running Claim Disk as Administrator for elevated permissions.";
                // At most the first ten failures are listed. The offer to open a folder always
                // targets the first failed path.
                var offerLocationOpen = failedPathsForOpen.Count > 1
                    ? "\n\nOpen first location in Windows Explorer?"
                    : "\n\nOpen location in Windows Explorer?";
                
                if (MessageBox.Show(errorSummary + offerLocationOpen, "Delete Failed", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes && failedPathsForOpen.Count > 0)
                {
                    var dirPath = Path.GetDirectoryName(failedPathsForOpen[0]);
                    if (!string.IsNullOrEmpty(dirPath))
                    {
                        try
                        {
                            // UseShellExecute opens the folder with its default shell handler
                            // rather than starting it as a program.
                            Process.Start(new ProcessStartInfo
                            {
                                FileName = dirPath,
                                UseShellExecute = true
                            });
                        }
                        catch (Exception ex) { AppLog("Fallback open failed: " + ex.Message); }
                    }
                }
            }

            // Only a non-zero count refreshes the view, so a batch where everything failed leaves
            // the list and selection as they were.
            if (deletedCount > 0)
            {
                // Refresh view to hide deleted items (don't re-scan)
                _listView.SelectedIndices.Clear();
                if (_isDirectoryScan && !string.IsNullOrEmpty(_directoryScanPath))
                {
                    // The directory scan root is given a trailing backslash, so C:\Data becomes
                    // C:\Data\.
                    var scanRoot = _directoryScanPath.EndsWith("\\") ? _directoryScanPath : _directoryScanPath + "\\";
                    SetBreadcrumb(scanRoot);
                }
                else
                {
                    // Reset breadcrumb to show all items (not just drive root)
                    SetBreadcrumb(_driveCombo.Text.DefaultIfEmpty('C').First() + ":\\");
                }
                // Order matters: the breadcrumb is reset, the map is rebuilt, and only then are
                // visible rows counted for the new VirtualListSize.
                RebuildFilteredMap();
                var newCount = GetVisibleRowCount();
                _listView.VirtualListSize = newCount;
                _listView.Invalidate();

                _statusLabel.Text = $"Permanently deleted {deletedCount} {(deletedCount == 1 ? "item" : "items")}";
                _itemCountLabel.Text = NativeMethods.FormatNumber((ulong)newCount) + " items";
                UpdateDiskInfo();
            }
        }
        else
        {
            // === RECYCLE BIN DELETE (soft delete) ===
            int result = ShellRecycleBin.RecycleFiles(Handle, pathsToDelete);
            if (result != 0)
            {
                var msg = itemsToDelete.Count == 1
                    ? $"Cannot delete:\n\n{pathsToDelete[0]}\n\nAccess denied or file is protected. Try running as Administrator, or use Shift+Delete for permanent deletion."
                    : $"Cannot delete {itemsToDelete.Count} items.\n\nAccess denied or files are protected. Try running as Administrator, or use Shift+Delete for permanent deletion.";
                MessageBox.Show(this, msg,
                    "Delete Failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            else
            {
                // SHFileOperation succeeded - remove deleted paths from tree view
                var deletedCount = 0;
                var failedNames = new List<string>();
                // A successful shell call is not taken as proof, so each path is checked; ones
                // that still exist are reported by file name.
                foreach (var item in itemsToDelete)
                {
                    var originalPath = item.path;
                    var isDir = item.isDir;
                    var itemSize = item.size;
                    var path = StripNtPrefix(originalPath).TrimEnd('\\');
                    if (!(isDir ? Directory.Exists(path) : File.Exists(path)) && !string.IsNullOrEmpty(path))
                    {
                        _deletedPaths.Add(path);
                        _cleanedBytes += itemSize;
                        deletedCount++;
                    }
                    else if (!string.IsNullOrEmpty(path))
                    {
                        failedNames.Add(Path.GetFileName(path));
                    }
                }

                if (deletedCount > 0)
                {
                    // Refresh view to hide deleted items (don't re-scan)
                    _listView.SelectedIndices.Clear();
                    if (_isDirectoryScan && !string.IsNullOrEmpty(_directoryScanPath))
                    {
                        var scanRoot = _directoryScanPath.EndsWith("\\") ? _directoryScanPath : _directoryScanPath + "\\";
                        SetBreadcrumb(scanRoot);
                    }
                    else
                    {
                        // Reset breadcrumb to show all items (not just drive root)
                        SetBreadcrumb(_driveCombo.Text.DefaultIfEmpty('C').First() + ":\\");
                    }
                    RebuildFilteredMap();
                    var newCount = GetVisibleRowCount();
                    _listView.VirtualListSize = newCount;
                    _listView.Invalidate();

                    _statusLabel.Text = $"Moved {deletedCount} {(deletedCount == 1 ? "item" : "items")} to Recycle Bin";
                    _itemCountLabel.Text = NativeMethods.FormatNumber((ulong)newCount) + " items";
                    UpdateDiskInfo();
                }
                // One batch can produce both a success status and a failure dialog, for example
                // when three items are recycled and one is still present.
                if (failedNames.Count > 0)
                {
                    var msg = failedNames.Count == 1
                        ? $"Could not delete:\n\n{failedNames[0]}\n\nThe file may be protected or in use. Try running as Administrator."
                        : $"Could not delete {failedNames.Count} items:\n\n{string.Join("\n", failedNames.Take(10))}{(failedNames.Count > 10 ? $"\n... and {failedNames.Count - 10} more" : "")}\n\nFiles may be protected or in use. Try running as Administrator.";
                    MessageBox.Show(this, msg, "Delete Failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }
    }

    private void OnListViewResize(object? sender, EventArgs e)
    {
        // Only adjust if user hasn't manually resized columns
        if (_userResizedColumns) return;
        
        // Applies proportional widths only while the user has not resized any column.
        AdjustColumnWidths();
    }

    private void AdjustColumnWidths()
    {
        // Every index used below up to 6 must exist, so fewer than seven columns means no change.
        const int colCount = 7;
        if (_listView == null || _listView.Columns.Count < colCount) return;

        // If user dragged sliders, only grow Paths column (if visible) - never shrink user columns
        if (_userResizedColumns)
        {
            // After a manual resize, the only change is giving a hidden-then-shown Paths column
            // (width 0) 22 percent of the client width.
            if (_pathsVisible && _listView.Columns[ColPath].Width == 0)
                _listView.Columns[ColPath].Width = (int)(_listView.ClientSize.Width * 0.22);
            return;
        }

        // Each width is a share of the client width. At 1000 px with Paths shown: size 80, percent
        // 50, paths 280, date 100, type 80, usage 120, making 710.
        int totalWidth = _listView.ClientSize.Width;

        // Proportional column widths
        int sizeWidth = (int)(totalWidth * 0.08);
        int pctWidth = (int)(totalWidth * 0.05);
        int pathsWidth = _pathsVisible ? (int)(totalWidth * 0.28) : 0;
        int dateWidth = (int)(totalWidth * 0.10);
        int typeWidth = (int)(totalWidth * 0.08);
        int usageWidth = (int)(totalWidth * 0.12);

        int fixedWidth = sizeWidth + pctWidth + pathsWidth + dateWidth + typeWidth + usageWidth;

        // Name column: use proportional default only - don't auto-grow to fit (causes ellipsis)
        int nameWidth = _listView.Columns[ColName].Width;
        // After a scan, a name width of at least 100 is kept; otherwise 20 percent is used (200 at
        // 1000 px).
        if (!_scanComplete || nameWidth < 100)
            nameWidth = (int)(totalWidth * 0.20);

        int maxName = totalWidth - fixedWidth - 10;
        // The name column gets what the others leave minus 10 px; at 1000 px with Paths shown that
        // caps it at 280.
        if (nameWidth > maxName) nameWidth = maxName;

        _listView.Columns[ColName].Width = nameWidth;
        _listView.Columns[ColSize].Width = sizeWidth;
        _listView.Columns[ColPercent].Width = pctWidth;
        _listView.Columns[ColPath].Width = _pathsVisible ? pathsWidth : 0;
        _listView.Columns[ColDate].Width = dateWidth;
        _listView.Columns[ColType].Width = typeWidth;
        _listView.Columns[ColUsage].Width = usageWidth;
    }

    private void OnColumnDividerDoubleClick(int col)
    {

        // Receives the header index reported with the notification and fits that one column.
        FitColumnToVisible(col);
    }

    // Measure visible rows only; capped so divider double-click stays cheap in huge lists.
    private void FitColumnToVisible(int col)
    {
        if (_scanHandle == IntPtr.Zero || col < 0 || col >= _listView.Columns.Count) return;

        // Name uses AutoFitNameColumn (account for indent).
        if (col == ColName)
        {
            // The name column needs indent-aware measuring, so it goes to AutoFitNameColumn.
            AutoFitNameColumn();
            return;
        }

        // The usage column keeps its current width
        if (col == ColUsage)
            return;

        int firstVisible = 0;
        // TopItem can throw while the native state is stale, so measuring then starts from row 0.
        try { firstVisible = _listView.TopItem?.Index ?? 0; } catch { }
        // Row height is estimated as font height plus 4, and two extra rows cover partly shown
        // rows; a 400 px client with a 16 px font gives 20 px rows and 22 rows.
        int rowHeight = Math.Max(1, _listView.Font.Height + 4);
        int visibleRows = _listView.ClientSize.Height / rowHeight + 2;
        int last = Math.Min(firstVisible + visibleRows, _listView.VirtualListSize);

        using var g = _listView.CreateGraphics();
        // The header text plus 24 px sets the minimum, so the caption always fits.
        int maxWidth = TextRenderer.MeasureText(g, _listView.Columns[col].Text, _listView.Font).Width + 24;

        for (int i = firstVisible; i < last; i++)
        {
            var scannerIdx = ToScannerIndex(i);
            if (NativeMethods.scanner_get_row(_scanHandle, scannerIdx, out var row) != 0)
                continue;

            string text = "";
            // The percent column is measured with a fixed sample string rather than row values, so
            // every row gives the same width.
            if (col == ColSize) text = NativeMethods.FormatSize(row.Size);
            else if (col == ColPercent) text = "100.00%";
            else if (col == ColDate) text = row.ModifiedTime > 0 && row.ModifiedTime <= 2650467743999999999
                ? DateTime.FromFileTime(row.ModifiedTime).ToString("yyyy-MM-dd  HH:mm") : "";
            else if (col == ColType)
            {
                if (!_renamedNames.TryGetValue(row.MftIndex, out var rn))
                    rn = NativeMethods.GetFfiString(row.NamePtr, row.NameLen);
                text = GetExtensionLabel(rn, row.IsDirectory != 0);
            }
            else if (col == ColPath) text = StripNtPrefix(NativeMethods.GetFfiString(row.FullPathPtr, row.FullPathLen)).TrimEnd('\\');

            if (!string.IsNullOrEmpty(text))
            {
                // Cells get 16 px of padding, against 24 px for the header caption.
                int w = TextRenderer.MeasureText(g, text, _listView.Font).Width + 16;
                if (w > maxWidth) maxWidth = w;
            }
        }

        // The width is capped at the client width minus 60 but never below 80: a 500 px client
        // caps at 440, a 100 px client at 80.
        _listView.Columns[col].Width = Math.Min(maxWidth, Math.Max(80, _listView.ClientSize.Width - 60));
        // Marking the columns user-sized stops later list resizes from replacing this width with
        // proportions.
        _userResizedColumns = true;
    }

    private void AutoFitNameColumn()
    {
        if (_scanHandle == IntPtr.Zero || _listView.VirtualListSize == 0) return;

        // Names narrower than 150 px still get at least that width.
        int maxWidth = 150;
        int firstVisible = 0;
        try { firstVisible = _listView.TopItem?.Index ?? 0; } catch { }
        // Five more rows than fit are added as margin.
        int visibleRows = _listView.ClientSize.Height / (_listView.Font.Height + 4);
        int last = Math.Min(firstVisible + visibleRows + 5, _listView.VirtualListSize);

        using var g = _listView.CreateGraphics();
        for (int i = firstVisible; i < last; i++)
        {
            var scannerIdx = ToScannerIndex(i);
            if (NativeMethods.scanner_get_row(_scanHandle, scannerIdx, out var row) == 0)
            {
                string name = _renamedNames.TryGetValue(row.MftIndex, out var rn) ? rn : NativeMethods.GetFfiString(row.NamePtr, row.NameLen);
                // The indent is 18 px per display depth level plus 42 px for the icon and spacing,
                // so depth 2 adds 78 px before the text.
                int indent = DisplayDepth(row.Depth) * 18 + 18 + 24;
                int w = (int)g.MeasureString(name, _listView.Font).Width + indent + 10;
                if (w > maxWidth) maxWidth = w;
            }
        }
        // Cap at the width left over by the proportional widths of the other columns.
        int totalWidth = _listView.ClientSize.Width;
        // Uses the same shares as AdjustColumnWidths without the name column. At 1000 px without
        // Paths this is 430, leaving 560 available.
        int fixedWidth = (int)(totalWidth * 0.08) + (int)(totalWidth * 0.05) + (int)(totalWidth * 0.10) + (int)(totalWidth * 0.08) + (int)(totalWidth * 0.12);
        if (_pathsVisible)
            fixedWidth += (int)(totalWidth * 0.28);
        int available = totalWidth - fixedWidth - 10;
        // The column is set to the smaller value, so this can shrink it as well as grow it.
        _listView.Columns[ColName].Width = Math.Min(maxWidth, available);
    }
    // Returns true when the rendered text for 'name' at the column-0 indent would
    // be cut off (GDI+ would append "..."). Mirrors DrawNameCell's layout so a detector
    // run vs paint run can't diverge.
    private bool IsNameTruncated(string name, uint depth)
    {
        // An empty name cannot be cut off.
        if (string.IsNullOrEmpty(name)) return false;

        // Search results get no depth indent, so every name there starts at the same position.
        int depthIndent = IsSearchView ? 0 : DisplayDepth(depth) * 18;
        // Text region = column width - icon column (4 left margin + 18 icon + 20 indent)
        //                - trailing padding.
        int textAreaWidth = _listView.Columns[ColName].Width - (4 + depthIndent + 18 + 20) - 4;
        // With no text area left, any non-empty name counts as cut off.
        if (textAreaWidth <= 0) return true;

        using var g = _listView.CreateGraphics();
        // Display depth 0 is bold, as when drawn, and bold text is wider, so measuring with the
        // regular style would miss truncation.
        using var font = new Font(_listView.Font, DisplayDepth(depth) == 0 ? FontStyle.Bold : FontStyle.Regular);
        using var fmt = new StringFormat(StringFormatFlags.NoWrap);
        // NoWrap keeps the text on one line; when fewer characters fit the given width than the
        // name holds, it would be drawn cut off.
        g.MeasureString(name, font, new SizeF(textAreaWidth, 100f), fmt, out int charsFit, out _);
        return charsFit < name.Length;
    }

    // Grows column 0 just enough to fit the longest visible name without "..."
    // truncation. Uses the same indent math as DrawNameCell (including the depth
    // indent) so the measurement stays in lockstep with rendering.
    private void GrowNameColumnToFit()
    {
        if (_scanHandle == IntPtr.Zero || _listView.VirtualListSize == 0) return;

        int firstVisible = 0;
        try { firstVisible = _listView.TopItem?.Index ?? 0; } catch { }
        int rowHeight = Math.Max(1, _listView.Font.Height + 4);
        // Counts visible rows from the top item with a margin of five, never past VirtualListSize.
        int last = Math.Min(firstVisible + _listView.ClientSize.Height / rowHeight + 5, _listView.VirtualListSize);

        bool inSearch = IsSearchView;
        // Mirror DrawNameCell exactly - column width is the source of truth for available text space.
        // required = iconLeftMargin(4) + depthIndent + iconSlot(18) + indentFromSubItem(20) + textWidth + cellRightPad(8).
        int maxRequired = 0;
        using (var g = _listView.CreateGraphics())
        {
            for (int i = firstVisible; i < last; i++)
            {
                var scannerIdx = ToScannerIndex(i);
                if (NativeMethods.scanner_get_row(_scanHandle, scannerIdx, out var row) != 0)
                    continue;

                string name = _renamedNames.TryGetValue(row.MftIndex, out var rn)
                    ? rn : NativeMethods.GetFfiString(row.NamePtr, row.NameLen);

                // Each row gets a font matching its display depth, and it is disposed each time
                // round the loop.
                using var font = new Font(_listView.Font, DisplayDepth(row.Depth) == 0 ? FontStyle.Bold : FontStyle.Regular);
                int depthIndent = inSearch ? 0 : DisplayDepth(row.Depth) * 18;
                // For example, display depth 1 with a measured text width of 120.3 px needs 4 + 18
                // + 18 + 20 + 121 + 8 = 189 px; Ceiling keeps fractional widths from being cut.
                int required = 4 + depthIndent + 18 + 20 + (int)Math.Ceiling(g.MeasureString(name, font).Width) + 8;
                if (required > maxRequired) maxRequired = required;
            }
        }

        // Sums the other columns' actual current widths, unlike AutoFitNameColumn, which uses
        // fixed shares.
        int othersWidth = 0;
        foreach (ColumnHeader c in _listView.Columns)
            if (c.Index != ColName) othersWidth += c.Width;
        int available = _listView.ClientSize.Width - othersWidth - 4;
        int needed = Math.Min(maxRequired, available);
        // Only grows the column; a wider column than needed stays as it is.
        if (needed > _listView.Columns[ColName].Width)
            _listView.Columns[ColName].Width = needed;
    }
}
