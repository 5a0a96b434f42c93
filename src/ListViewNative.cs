/*
 * Sends list-view and header messages through user32 to turn on full-drag column resizing and to
 * set the focus or selection state of all items at once, with a managed fallback for selecting
 * everything.
 */
using System.Runtime.InteropServices;

namespace DiskClaimerExplorer;

/// <summary>List-view tweaks the managed ListView does not expose.</summary>
internal static class ListViewNative
{
    [StructLayout(LayoutKind.Sequential)]
    private struct LVITEM
    {
        public uint mask;
        public int iItem;
        public int iSubItem;
        public uint state;
        public uint stateMask;
        public IntPtr pszText;
        public int cchTextMax;
        public int iImage;
        public IntPtr lParam;
    }

    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, ref LVITEM lParam);

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hWnd, int index);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hWnd, int index, int value);

    private const int LVM_SETITEMSTATE = 0x102B, LVM_GETHEADER = 0x101F;
    private const uint LVIS_FOCUSED = 0x1, LVIS_SELECTED = 0x2;
    private const int GWL_STYLE = -16, HDS_FULLDRAG = 0x80;

    /// <summary>Columns redraw their content while a divider is dragged.</summary>
    public static void EnableLiveColumnResize(ListView lv)
    {
        if (!lv.IsHandleCreated) return;
        // The header's style is written only when HDS_FULLDRAG is missing.
        IntPtr header = SendMessage(lv.Handle, LVM_GETHEADER, IntPtr.Zero, IntPtr.Zero);
        if (header == IntPtr.Zero) return;
        int style = GetWindowLong(header, GWL_STYLE);
        if ((style & HDS_FULLDRAG) == 0)
            SetWindowLong(header, GWL_STYLE, style | HDS_FULLDRAG);
    }

    /// <summary>
    /// A state of 0 under the LVIS_FOCUSED mask removes focus from every item and leaves selection
    /// unchanged.
    /// </summary>
    public static void ClearFocus(ListView lv) => SetState(lv, 0, LVIS_FOCUSED);

    public static void SelectAll(ListView lv)
    {
        SetState(lv, LVIS_SELECTED, LVIS_SELECTED);
        // Where the control takes no native messages, select through the managed API.
        int count = lv.VirtualMode ? lv.VirtualListSize : lv.Items.Count;
        // When the native message already selected everything, the counts match and the loop is
        // skipped; otherwise each index is added, so 3 items adds 0, 1 and 2.
        if (lv.SelectedIndices.Count == count) return;
        for (int i = 0; i < count; i++)
            lv.SelectedIndices.Add(i);
    }

    // Item -1 applies the state to every item.
    private static void SetState(ListView lv, uint state, uint mask)
    {
        if (!lv.IsHandleCreated) return;
        // Only the bits in stateMask are changed; the items' other state bits keep their values.
        var item = new LVITEM { mask = 0x8 /* LVIF_STATE */, state = state, stateMask = mask };
        SendMessage(lv.Handle, LVM_SETITEMSTATE, (IntPtr)(-1), ref item);
    }
}
