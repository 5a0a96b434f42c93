/*
 * Handles the file list's mouse, keyboard and drag input, the selection summary, launching rows,
 * and filtering of rows by wildcard text and file type. It also holds small drawing helpers, the
 * owner-drawn type dropdown and the log panel refresh. Rows are read from the native scanner
 * through _scanHandle with scanner_get_row, using display indices mapped by ToScannerIndex, and
 * names or paths are patched from _renamedNames for renamed items. Selection and filter-box
 * changes are debounced with one-shot timers; filter changes end in ApplyEffectiveFilterCore,
 * which chooses between the tree view and a flat filtered list. That choice sets the engine
 * filter, rebuilds the filtered map and resets the virtual list. Hover, tooltip, last-click and
 * sort fields are shared state across these handlers.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace DiskClaimerExplorer;

public partial class MainForm : Form
{
    // ── Drawing helpers ────────────────────────────────────────────────────

    static GraphicsPath RoundedRect(int x, int y, int w, int h, int r)
    {
        // Builds a closed rounded rectangle from four quarter arcs: top-left, top-right,
        // bottom-right, bottom-left. GraphicsPath joins consecutive arcs with straight edges. For
        // example, x=0, y=0, w=100, h=40, r=8 gives d=16 and arc boxes at (0,0), (84,0), (84,24)
        // and (0,24). The returned GraphicsPath is disposable and belongs to the caller.
        var p = new GraphicsPath();
        int d = r * 2;
        p.AddArc(x, y, d, d, 180, 90);
        p.AddArc(x + w - d, y, d, d, 270, 90);
        p.AddArc(x + w - d, y + h - d, d, d, 0, 90);
        p.AddArc(x, y + h - d, d, d, 90, 90);
        p.CloseFigure();
        return p;
    }

    /// <summary>
    /// Heat-bar gradient used for the usage bar: green, then yellow, then red.
    /// </summary>
    static Color SizeToColor(float percentage)
    {
        // Clamps to 0..1, so 150 becomes 1 and -5 becomes 0.
        float p = Math.Min(Math.Max(percentage / 100f, 0f), 1f);
        if (p < 0.33f)
        {
            // First band, green toward yellow: red rises 76→255 and green 175→255, with blue fixed
            // at 80. For example, p=0.165 gives t=0.5 and (165,215,80).
            float t = p / 0.33f;
            return Color.FromArgb((int)(76 + t * 179), (int)(175 + t * 80), 80);
        }
        if (p < 0.66f)
        {
            // Second band, yellow toward orange: red stays 255, green falls 255→125 and blue is
            // 60.
            float t = (p - 0.33f) / 0.33f;
            return Color.FromArgb(255, (int)(255 - t * 130), 60);
        }
        // Last band spans the remaining 0.34 so that t2 reaches 1 at p=1. Green falls 125→40 and
        // blue 60→30, so 100% gives (255,40,30).
        float t2 = (p - 0.66f) / 0.34f;
        return Color.FromArgb(255, (int)(125 - t2 * 85), (int)(60 - t2 * 30));
    }

    // ── ListView & Drag Event Handlers ─────────────────────────────────────

    void OnListViewMouseMove(object? sender, MouseEventArgs e)
    {
        // Mono's HitTest throws for a point left of or above the list, which a drag out of it reports.
        var pointResult = _listView.ClientRectangle.Contains(e.Location) ? _listView.HitTest(e.Location) : null;
        // -1 means the pointer is over no row, including when it is outside the client rectangle
        // and HitTest was skipped.
        int idx = pointResult?.Item?.Index ?? -1;

        // Repaints only when the hovered row changes: the old row to drop its highlight and the
        // new row to show it. The bounds checks skip an index that is no longer inside the virtual
        // list.
        if (idx != _hoveredRowIndex)
        {
            int old = _hoveredRowIndex;
            _hoveredRowIndex = idx;
            if (old >= 0 && old < _listView.VirtualListSize)
            {
                _listView.RedrawItems(old, old, true);
            }

            if (idx >= 0 && idx < _listView.VirtualListSize)
            {
                _listView.RedrawItems(idx, idx, true);
            }
        }

        // The native row is looked up only when the pointer enters a different row, so moving
        // within one row does not query the scanner again.
        if (idx >= 0 && idx != _tooltipRowIndex && _scanHandle != IntPtr.Zero)
        {
            _tooltipRowIndex = idx;
            if (NativeMethods.scanner_get_row(_scanHandle, ToScannerIndex(idx), out var row) == 0)
            {
                string raw = NativeMethods.GetFfiString(row.NamePtr, row.NameLen);
                string displayName = _renamedNames.TryGetValue(row.MftIndex, out var newName) ? newName : raw;
                // The tooltip appears only when the name is drawn truncated at this row's depth.
                // It uses the renamed name if there is one, sits just below the row 14px right of
                // the cursor, and lasts 8000 ms.
                if (!string.IsNullOrEmpty(displayName) && IsNameTruncated(displayName, row.Depth))
                {
                    var bounds = _listView.GetItemRect(idx);
                    _rowToolTip.Show(displayName, _listView, e.X + 14, bounds.Bottom + 1, 8000);
                }
                else
                {
                    _rowToolTip.Hide(_listView);
                }
            }
        }
        else if (idx < 0 && _tooltipRowIndex >= 0)
        {
            // Leaving all rows clears the tracked tooltip row, so re-entering the same row shows
            // its tooltip again.
            _tooltipRowIndex = -1;
            _rowToolTip.Hide(_listView);
        }
    }

    void OnListViewMouseLeave(object? sender, EventArgs e)
    {
        // Removes the hover highlight when the pointer leaves the list.
        if (_hoveredRowIndex >= 0)
        {
            int old = _hoveredRowIndex;
            _hoveredRowIndex = -1;
            if (old < _listView.VirtualListSize)
            {
                _listView.RedrawItems(old, old, true);
            }
        }
        // Resets tooltip tracking so the next hover performs a fresh lookup.
        _tooltipRowIndex = -1;
        _rowToolTip.SetToolTip(_listView, "");
    }

    void OnListViewItemDrag(object? sender, ItemDragEventArgs e)
    {
        // Only left-button drags start a file drag.
        if (e.Button != MouseButtons.Left)
        {
            return;
        }

        if (_scanHandle == IntPtr.Zero || _listView.SelectedIndices.Count == 0)
        {
            return;
        }

        // Called before the full-path fields of the selected rows are read.
        EnsurePathsLoaded();

        var paths = new System.Collections.Specialized.StringCollection();
        foreach (int idx in _listView.SelectedIndices)
        {
            if (NativeMethods.scanner_get_row(_scanHandle, ToScannerIndex(idx), out var row) == 0)
            {
                // The scanner path keeps the old name of a renamed item, so its parent is combined
                // with the new name. For example, C:\a\old.txt renamed to new.txt becomes
                // C:\a\new.txt.
                string path = StripNtPrefix(NativeMethods.GetFfiString(row.FullPathPtr, row.FullPathLen)).TrimEnd('\\');
                if (!string.IsNullOrEmpty(path))
                {
                    if (_renamedNames.TryGetValue(row.MftIndex, out var newName))
                    {
                        string? parent = Path.GetDirectoryName(path);
                        if (parent != null)
                        {
                            path = Path.Combine(parent, newName);
                        }
                    }
                    // Only paths that still exist on disk go into the drop list, so deleted or
                    // moved items are dropped silently.
                    if (File.Exists(path) || Directory.Exists(path))
                    {
                        paths.Add(path);
                    }
                }
            }
        }

        // No draggable path remains, so no drag operation starts.
        if (paths.Count == 0)
        {
            return;
        }

        // The file drop list offers copy, move and link; the drop target chooses the effect.
        var data = new DataObject();
        data.SetFileDropList(paths);
        _listView.DoDragDrop(data, DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Link);
    }

    void OnListViewSelectionChanged(object? sender, EventArgs e)
    {
        // Debounce: fast keyboard navigation fires this per keypress, and each call marshals a
        // row lookup across the native boundary plus a toolbar refresh. Wait out the burst.
        _selectionTimer?.Stop();
        // Each change cancels the pending timer and starts a new 50 ms one. UpdateSelectionStatus
        // therefore runs once, 50 ms after the last change in a burst.
        _selectionTimer?.Dispose();
        _selectionTimer = new System.Windows.Forms.Timer { Interval = 50 };
        _selectionTimer.Tick += (_, _) =>
        {
            // The timer disposes itself and clears the field, so the next change starts from a
            // null timer.
            _selectionTimer.Stop();
            _selectionTimer.Dispose();
            _selectionTimer = null;
            UpdateSelectionStatus();
        };
        _selectionTimer.Start();
    }

    void UpdateSelectionStatus()
    {
        int count = _listView.SelectedIndices.Count;
        if (count == 0)
        {
            // With nothing selected, the label shows the total visible row count instead.
            _itemCountLabel.Text = NativeMethods.FormatNumber((ulong)GetVisibleRowCount()) + " items";
            return;
        }

        // A single selected row also drives the breadcrumb, so arrow-key navigation updates it too.
        if (count == 1 && !IsSearchView && _scanHandle != IntPtr.Zero)
        {
            // The second SetBreadcrumb argument is true when the row is a file rather than a
            // folder.
            if (NativeMethods.scanner_get_row(_scanHandle, ToScannerIndex(_listView.SelectedIndices[0]), out var row) == 0)
            {
                string rawPath = NativeMethods.GetFfiString(row.FullPathPtr, row.FullPathLen);
                if (!string.IsNullOrEmpty(rawPath))
                {
                    SetBreadcrumb(rawPath, row.IsDirectory == 0);
                }
            }
        }

        // Above 50000 selected rows, the per-row native lookups are skipped and only the count is
        // shown.
        if (count > 50000)
        {
            _itemCountLabel.Text = NativeMethods.FormatNumber((ulong)count) + " items selected";
            return;
        }

        // Counts files and folders and sums their sizes; rows whose lookup fails are left out of
        // every total.
        ulong totalSize = 0;
        int fileCount = 0, dirCount = 0;
        if (_scanHandle != IntPtr.Zero)
        {
            foreach (int idx in _listView.SelectedIndices)
            {
                if (NativeMethods.scanner_get_row(_scanHandle, ToScannerIndex(idx), out var row) == 0)
                {
                    if (row.IsDirectory != 0)
                    {
                        dirCount++;
                    }
                    else
                    {
                        fileCount++;
                    }
                    totalSize += row.Size;
                }
            }
        }

        // Builds text like "1 file, 3 folders selected — " plus the formatted size, using singular
        // or plural per count and omitting a zero count.
        var parts = new List<string>();
        if (fileCount > 0)
        {
            parts.Add(NativeMethods.FormatNumber((ulong)fileCount) + " " + (fileCount == 1 ? "file" : "files"));
        }

        if (dirCount > 0)
        {
            parts.Add(NativeMethods.FormatNumber((ulong)dirCount) + " " + (dirCount == 1 ? "folder" : "folders"));
        }

        _itemCountLabel.Text = string.Join(", ", parts) + " selected — " + NativeMethods.FormatSize(totalSize);
    }

    void OnListViewKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Control && e.KeyCode == Keys.A)
        {
            // Selection is wrapped in BeginUpdate/EndUpdate so the list repaints once, and the
            // status is refreshed at once instead of through the debounce.
            _listView.BeginUpdate();
            ListViewNative.SelectAll(_listView);
            _listView.EndUpdate();
            UpdateSelectionStatus();
            e.Handled = true;
            e.SuppressKeyPress = true;
        }
        else if (e.Control && (e.KeyCode == Keys.Oemplus || e.KeyCode == Keys.Add))
        {
            // Ctrl+plus and Ctrl+minus step the zoom by 0.1; Ctrl+0 resets it to 1.0.
            ApplyZoom(_zoom + 0.1f);
            e.Handled = true;
            e.SuppressKeyPress = true;
        }
        else if (e.Control && (e.KeyCode == Keys.OemMinus || e.KeyCode == Keys.Subtract))
        {
            ApplyZoom(_zoom - 0.1f);
            e.Handled = true;
            e.SuppressKeyPress = true;
        }
        else if (e.Control && (e.KeyCode == Keys.D0 || e.KeyCode == Keys.NumPad0))
        {
            ApplyZoom(1.0f);
            e.Handled = true;
            e.SuppressKeyPress = true;
        }
        else if (e.KeyCode == Keys.F2)
        {
            // F2 renames, and the key press is suppressed so it goes no further.
            RenameSelected();
            e.Handled = true;
            e.SuppressKeyPress = true;
        }
        else if (e.KeyCode == Keys.Delete && _listView.SelectedIndices.Count > 0)
        {
            // The key acts on the selected rows, not on a breadcrumb menu's earlier target.
            _contextTargetsBreadcrumb = false;
            // Shift+Delete passes true to DoDelete.
            DoDelete(e.Shift);
            e.Handled = true;
            e.SuppressKeyPress = true;
        }
        else if (e.Alt && e.KeyCode == Keys.Enter && _listView.SelectedIndices.Count > 0)
        {
            // _contextPath is the row last right-clicked; the key acts on the selected row.
            if (_scanHandle != IntPtr.Zero && NativeMethods.scanner_get_row(_scanHandle, ToScannerIndex(_listView.SelectedIndices[0]), out var selected) == 0)
                _contextPath = NativeMethods.GetFfiString(selected.FullPathPtr, selected.FullPathLen);
            // This Alt+Enter branch must come before the plain Enter branch below, which would
            // otherwise also match Alt+Enter and launch the item.
            OnContextProperties(sender!, e);
            e.Handled = true;
            e.SuppressKeyPress = true;
        }
        else if (e.KeyCode == Keys.Enter && _listView.SelectedIndices.Count > 0)
        {
            // Plain Enter opens the item the same way a double-click does.
            LaunchSelectedItem();
            e.Handled = true;
            e.SuppressKeyPress = true;
        }
    }

    /// <summary>Enter on the focused row or selection, mirroring Explorer: the file's own app,
    /// or the folder in Explorer.</summary>
    void LaunchSelectedItem()
    {
        if (_scanHandle == IntPtr.Zero)
        {
            return;
        }
        // Prefers the focused row and falls back to the first selected row. If neither exists, idx
        // stays negative and LaunchRowItem ignores it.
        int idx = _listView.SafeFocusedIndex();
        if (idx < 0 && _listView.SelectedIndices.Count > 0)
        {
            idx = _listView.SelectedIndices[0];
        }
        LaunchRowItem(idx);
    }

    void LaunchRowItem(int displayIndex)
    {
        // Both the double-click and the Enter paths end here.
        if (_scanHandle == IntPtr.Zero || displayIndex < 0)
        {
            return;
        }
        EnsurePathsLoaded();
        if (NativeMethods.scanner_get_row(_scanHandle, ToScannerIndex(displayIndex), out var row) != 0)
        {
            return;
        }
        // Builds the path the same way as the drag handler: NT prefix and trailing backslash
        // removed, and a renamed item's new name put in place of the last segment.
        string path = StripNtPrefix(NativeMethods.GetFfiString(row.FullPathPtr, row.FullPathLen)).TrimEnd('\\');
        if (_renamedNames.TryGetValue(row.MftIndex, out var newName))
        {
            string? parent = Path.GetDirectoryName(path);
            if (parent != null)
            {
                path = Path.Combine(parent, newName);
            }
        }
        // An empty path means the row's full path has not been filled in.
        if (string.IsNullOrEmpty(path))
        {
            _statusLabel.Text = "The full path for this item is not available yet.";
            return;
        }
        // Folders are checked for existence and opened in Explorer instead of being passed to the
        // shell.
        if (row.IsDirectory != 0)
        {
            if (!Directory.Exists(path))
            {
                _statusLabel.Text = "Cannot open " + path + " — it no longer exists.";
                return;
            }
            // Open a File Explorer window at this folder.
            ShellNavigation.OpenFolder(path);
            _statusLabel.Text = "Opened in Windows Explorer: " + path;
            return;
        }
        try
        {
            // Files open with their associated app through shell execution. No existence check is
            // made first, so a missing file falls into the catch block.
            Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
            _statusLabel.Text = "Opened: " + path;
        }
        catch
        {
            try
            {
                // Fallback when shell execution throws: the Windows "Open with" chooser, with the
                // path quoted so spaces survive. If this also fails, the error is logged and shown
                // in the status bar.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "OpenWith.exe",
                    Arguments = "\"" + path + "\"",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                AppLog("Open item: FAILED - " + ex.Message);
                _statusLabel.Text = "Could not open " + path + ": " + ex.Message;
            }
        }
    }

    void OnListViewClick(object? sender, MouseEventArgs e)
    {
        // No scan or an empty list leaves nothing to click.
        if (_scanHandle == IntPtr.Zero || _listView.VirtualListSize == 0)
        {
            return;
        }

        // Mono also reports a drag released outside the list, where its HitTest can throw.
        if (!_listView.ClientRectangle.Contains(e.Location))
        {
            return;
        }

        // Find the clicked row
        var pointResult = _listView.HitTest(e.Location);
        // A click on empty space below the rows has no item.
        if (pointResult.Item == null)
        {
            return;
        }

        int clicked = pointResult.Item.Index;

        if (e.Button == MouseButtons.Left)
        {
            // Records left clicks only; OnListViewDoubleClick compares against this index.
            _lastClickedRowIndex = clicked;
        }

        if (e.Button != MouseButtons.Left)
        {
            return;
        }

        // Update breadcrumb bar to reflect the clicked row
        if (NativeMethods.scanner_get_row(_scanHandle, ToScannerIndex(clicked), out var row) != 0)
        {
            // A failed row lookup leaves the breadcrumb and the tree unchanged.
            return;
        }

        string rawPath = NativeMethods.GetFfiString(row.FullPathPtr, row.FullPathLen);
        if (!string.IsNullOrEmpty(rawPath))
        {
            // The breadcrumb follows any left-clicked row, in tree or search view.
            SetBreadcrumb(rawPath, row.IsDirectory == 0);
        }

        // Only expand/collapse directories in tree view mode (not search mode)
        if (IsSearchView)
        {
            return;
        }

        // Only folders with children have an expand/collapse toggle.
        if (row.IsDirectory == 0 || row.HasChildren == 0)
        {
            return;
        }

        // Check if click is on the toggle indicator area, based on the display depth
        int xOffset = DisplayDepth(row.Depth) * 18;
        // The toggle is an 18px band starting 4 + 18×display-depth pixels from the row's left
        // edge. For example, depth 2 gives a band from 40 to 58, so a click at x=50 within the row
        // toggles and a click at x=70 does not.
        var itemBounds = pointResult.Item.GetBounds(ItemBoundsPortion.Entire);
        int toggleAreaLeft = 4 + xOffset;
        int toggleAreaRight = toggleAreaLeft + 18;
        int clickX = e.X - itemBounds.Left;

        if (clickX < toggleAreaLeft || clickX > toggleAreaRight)
        {
            return;
        }

        // Toggle only the clicked folder
        NativeMethods.scanner_toggle(_scanHandle, ToScannerIndex(clicked));
        // Toggling changes the visible row count, so the list is refreshed and the Name column is
        // widened to fit any newly shown rows.
        UpdateListView();
        GrowNameColumnToFit();
    }

    void OnListViewDoubleClick(object? sender, MouseEventArgs e)
    {
        if (_scanHandle == IntPtr.Zero || _listView.VirtualListSize == 0)
        {
            return;
        }
        // The double-click point is hit-tested again to find its row.
        var pointResult = _listView.HitTest(e.Location);
        if (pointResult.Item == null)
        {
            return;
        }
        int clicked = pointResult.Item.Index;

        // Only launch when the double-click landed on the row that was last clicked.
        if (clicked != _lastClickedRowIndex)
        {
            // Launches only when the double-click's row matches the row stored by the last left
            // click in OnListViewClick.
            return;
        }

        LaunchRowItem(clicked);
    }

    void OnFilterChanged(object? sender, EventArgs e)
    {
        _filterTimer?.Stop();
        _filterTimer?.Dispose();
        // Restarts the debounce on every keystroke. Broad wildcards wait 3000 ms, other text waits
        // 350 ms.
        int debounce = IsBroadWildcard(_filterBox.Text.Trim()) ? 3000 : 350;
        _filterTimer = new System.Windows.Forms.Timer { Interval = debounce };
        _filterTimer.Tick += (_, _) =>
        {
            _filterTimer.Stop();
            _filterTimer.Dispose();
            _filterTimer = null;
            // The scan handle may have been released while the timer was waiting.
            if (_scanHandle == IntPtr.Zero)
            {
                return;
            }

            ApplyEffectiveFilter();
        };
        _filterTimer.Start();
    }

    /// <summary>
    /// A wildcard pattern with fewer than three letters or digits (such as "*" or "*.") matches
    /// nearly every path, so it gets a longer debounce.
    /// </summary>
    static bool IsBroadWildcard(string text)
    {
        // Text without '*' or '?' is never broad, whatever its length.
        if (string.IsNullOrEmpty(text) || (text.IndexOf('*') < 0 && text.IndexOf('?') < 0))
        {
            return false;
        }
        int nonPunct = 0;
        foreach (char ch in text)
        {
            if (char.IsLetterOrDigit(ch))
            {
                nonPunct++;
            }
        }
        // For example, "*.mp" has two letters and counts as broad, while "*.mp4" has three and
        // does not.
        return nonPunct < 3;
    }

    /// <summary>The part of a dropdown label before its trailing " (...)" section.</summary>
    static string TypeKey(string label)
    {
        // For example, "Images (.jpg, .png)" gives "Images". A label without " (" comes back
        // whole.
        int parenAt = label.IndexOf(" (", StringComparison.Ordinal);
        return parenAt < 0 ? label : label.Substring(0, parenAt);
    }

    /// <summary>
    /// Each call returns a new Font that callers dispose with using.
    /// </summary>
    static Font TypeNameFont() => new("Segoe UI Semibold", 9.75f);
    static Font TypeExtFont() => new("Segoe UI", 8.5f);

    /// <summary>Measures a dropdown row's natural height from the real glyph metrics.</summary>
    static int MeasureTypeRowHeight(Graphics g)
    {
        try
        {
            using var font = TypeNameFont();
            // "Wgy" includes a tall capital and descenders, so its height covers the full line.
            // 9px of padding is added, and 26 is used if measuring throws.
            var size = TextRenderer.MeasureText(g, "Wgy", font);
            return size.Height + 9;
        }
        catch
        {
            return 26;
        }
    }

    /// <summary>The uniform height used for every row of the type dropdown.</summary>
    int TypeRowHeight()
    {
        // The height is measured once and cached; 0 means not yet measured. The 26px fallback is
        // cached as well.
        if (_typeRowHeight > 0)
        {
            return _typeRowHeight;
        }
        try
        {
            using var g = _typeFilterCombo.ComboBox.CreateGraphics();
            _typeRowHeight = MeasureTypeRowHeight(g);
        }
        catch
        {
            _typeRowHeight = 26;
        }
        return _typeRowHeight;
    }

    /// <summary>
    /// Sizes the type dropdown's open list to fit its longest entry and all of its rows.
    /// </summary>
    void SyncTypeListSize()
    {
        // _sizingTypeList blocks nested calls while a resize is in progress and is cleared in
        // finally.
        if (_sizingTypeList)
        {
            return;
        }
        // CreateGraphics needs the combo's window handle, so sizing waits until the handle exists.
        if (_typeFilterCombo == null || !_typeFilterCombo.ComboBox.IsHandleCreated)
        {
            return;
        }
        _sizingTypeList = true;
        try
        {
            int wantedWidth;
            using (var g = _typeFilterCombo.ComboBox.CreateGraphics())
            {
                using var typeFont = TypeNameFont();
                using var extFont = TypeExtFont();
                int content = 0;
                foreach (var item in _typeFilterCombo.Items)
                {
                    string label = item?.ToString() ?? "";
                    string name = TypeKey(label);
                    string ext = TypeExtras(label);
                    // Row width is the name plus 20px, plus the extension text and a 24px gap when
                    // there is one. The widest row sets the content width.
                    int w = TextRenderer.MeasureText(g, name, typeFont).Width + 20;
                    if (ext.Length > 0)
                    {
                        w += TextRenderer.MeasureText(g, ext, extFont).Width + 24;
                    }
                    if (w > content)
                    {
                        content = w;
                    }
                }
                // Clamped to 260..620, so a 700px entry gets a 620px list and a 150px entry gets
                // 260px.
                wantedWidth = Math.Min(Math.Max(content, 260), 620);
            }

            // Assigns only when the value changes.
            if (_typeFilterCombo.ComboBox.DropDownWidth != wantedWidth)
            {
                _typeFilterCombo.ComboBox.DropDownWidth = wantedWidth;
            }
            // Every row fits without scrolling. For example, 10 items at 26px give 266px.
            int wantedHeight = _typeFilterCombo.Items.Count * TypeRowHeight() + 6;
            if (_typeFilterCombo.ComboBox.DropDownHeight != wantedHeight)
            {
                _typeFilterCombo.ComboBox.DropDownHeight = wantedHeight;
            }
        }
        catch
        {
            // Non-critical
        }
        finally
        {
            _sizingTypeList = false;
        }
    }

    /// <summary>The trailing "(.ext, …)" extension list of a dropdown label, if any.</summary>
    static string TypeExtras(string label)
    {
        string name = TypeKey(label);
        // For example, "Images (.jpg, .png)" gives ".jpg, .png", and a label with no " (" part
        // gives an empty string.
        return label.Length <= name.Length ? "" : label.Substring(name.Length).Trim().Trim('(', ')');
    }

    /// <summary>
    /// Draws each row of the type dropdown: the semibold type name first, with its extension list
    /// right-aligned in a quieter secondary color. The closed box shows a bold "Type:" label
    /// followed by the current value.
    /// </summary>
    private void OnTypeFilterDrawItem(object? sender, DrawItemEventArgs e)
    {
        // ComboBoxEdit marks drawing of the closed box's face rather than of a row in the open
        // list.
        bool toolbarFace = (e.State & DrawItemState.ComboBoxEdit) != 0;
        e.DrawBackground();
        // An index outside the items, such as -1, falls back to the combo's current text.
        string text = e.Index >= 0 && e.Index < _typeFilterCombo.Items.Count
            ? (_typeFilterCombo.Items[e.Index]?.ToString() ?? "")
            : _typeFilterCombo.Text;
        // The selection colour applies only to rows in the open list, never to the closed face.
        bool selected = !toolbarFace && (e.State & DrawItemState.Selected) != 0;
        var textColor = selected ? SystemColors.HighlightText : SystemColors.ControlText;
        const TextFormatFlags flags = TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.SingleLine
            | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix;
        using var valueFont = new Font("Segoe UI", 9.5f);
        if (toolbarFace)
        {
            // The closed box: a plain "Type:" label first, then the current value.
            int x = e.Bounds.X + 4;
            using var labelFont = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            // The bold "Type:" label is measured so the value starts 5px after it. The value gets
            // the remaining width, minus a 2px margin, and is clipped at zero.
            int labelW = TextRenderer.MeasureText(e.Graphics, "Type:", labelFont, e.Bounds.Size, flags).Width;
            TextRenderer.DrawText(e.Graphics, "Type:", labelFont,
                new Rectangle(x, e.Bounds.Y, labelW, e.Bounds.Height), textColor, flags);
            x += labelW + 5;
            TextRenderer.DrawText(e.Graphics, TypeKey(text), valueFont,
                new Rectangle(x, e.Bounds.Y, Math.Max(0, e.Bounds.Right - x - 2), e.Bounds.Height), textColor, flags);
            return;
        }
        // List rows keep a 10px margin on both sides.
        int left = e.Bounds.X + 10;
        int right = e.Bounds.Right - 10;
        string name = TypeKey(text);
        string ext = TypeExtras(text);
        using var nameFont = TypeNameFont();
        using var extFont = TypeExtFont();
        // The extension text is capped at half the row's inner width, and the name gets the rest
        // less a 14px gap. For example, a 300px row gives 280px inside, a 200px extension is
        // capped to 140px, and the name gets 126px.
        int extWidth = ext.Length > 0
            ? Math.Min(TextRenderer.MeasureText(e.Graphics, ext, extFont).Width, Math.Max(0, (right - left) / 2))
            : 0;
        int nameWidth = Math.Max(0, right - left - (extWidth > 0 ? extWidth + 14 : 0));
        TextRenderer.DrawText(e.Graphics, name, nameFont,
            new Rectangle(left, e.Bounds.Y, nameWidth, e.Bounds.Height), textColor, flags);
        if (extWidth > 0)
        {
            // Extensions draw in gray unless the row is selected.
            var extColor = selected ? SystemColors.HighlightText : Color.FromArgb(122, 122, 122);
            TextRenderer.DrawText(e.Graphics, ext, extFont,
                new Rectangle(right - extWidth, e.Bounds.Y, extWidth, e.Bounds.Height), extColor,
                flags | TextFormatFlags.Right);
        }
        e.DrawFocusRectangle();
    }

    private void OnTypeFilterChanged(object? sender, EventArgs e)
    {
        // A null selection counts as "All", and the " (...)" part of the label is dropped before
        // comparing.
        string newType = TypeKey(_typeFilterCombo.SelectedItem?.ToString() ?? "All");
        // Choosing the type already active does nothing.
        if (newType == _activeTypeFilter)
        {
            return;
        }
        // The previous type tells ApplyTypeFilterChange whether flat mode is being entered or is
        // already active.
        string prevType = _activeTypeFilter;
        _activeTypeFilter = newType;

        // Without a scan the choice is only recorded for later.
        if (_scanHandle == IntPtr.Zero)
        {
            return;
        }

        // The busy state ends in finally, even if applying the filter throws.
        BeginBusy(newType == "All" ? "Showing all files and folders…" : "Filtering: " + newType + " only…");
        try
        {
            ApplyTypeFilterChange(prevType);
        }
        finally
        {
            EndBusy();
        }
    }

    /// <summary>
    /// Applies a type-filter change: without a wildcard, the type filter alone drives a flat list
    /// (or the tree is restored when both are cleared); with a wildcard, the combined filter is reapplied.
    /// </summary>
    void ApplyTypeFilterChange(string prevType)
    {
        // Only the presence of wildcard text decides the path taken here.
        bool hasWildcard = !string.IsNullOrEmpty(_filterBox.Text.Trim());
        bool hasType = _activeTypeFilter != "All";

        if (!hasWildcard)
        {
            if (!hasType)
            {
                // Both filters cleared → back to normal tree mode
                _wildcardFilter = "";
                // Clears the engine filter, then ApplyEffectiveFilter restores the tree view.
                NativeMethods.SetFilter(_scanHandle, "");
                ApplyEffectiveFilter();
                return;
            }

            // No wildcard, but now a type filter
            if (prevType == "All")
            {
                // entering flat mode — seed engine filter with "*" then apply type filter
                _wildcardFilter = "";
                // "*" lets the engine list every row so the type filter can narrow them.
                NativeMethods.SetFilter(_scanHandle, "*");
            }
            // else: flat mode already active, just reapply type filter.

            if (!_searchSortApplied)
            {
                // The first entry into a flat list sorts by size descending unless the user picked
                // a sort. _searchSortApplied prevents repeating this until the tree view resets
                // it.
                if (!_userPickedSort)
                {
                    _sortColumn = ColSize;  // default: size descending
                    _sortAscending = false;
                }
                _searchSortApplied = true;
            }
            // The pending selection refresh is stopped and the selection cleared, because the row
            // indices are about to change meaning.
            _selectionTimer?.Stop();
            _listView.SelectedIndices.Clear();
            RebuildFilteredMap();

            int typeVisible = GetVisibleRowCount();
            // Virtual mode is turned off so Items.Clear can run, then turned back on with the new
            // row count.
            _listView.VirtualMode = false;
            _listView.Items.Clear();
            _listView.VirtualMode = true;
            _listView.VirtualListSize = typeVisible;
            _itemCountLabel.Text = NativeMethods.FormatNumber((ulong)typeVisible) + " items";
            SetColumnSortIcon(_sortColumn, _sortAscending);
            // Scrolls to the top only when the list has rows.
            if (typeVisible > 0)
            {
                _listView.EnsureVisible(0);
            }
            UpdateEmptyState();
            return;
        }

        // Wildcard present — reuse the combined resolver.
        ApplyEffectiveFilter();
    }

    void ApplyEffectiveFilter()
    {
        // The busy label describes the wildcard when there is one, otherwise the type filter.
        string label = string.IsNullOrEmpty(_filterBox.Text.Trim())
            ? (_activeTypeFilter == "All" ? "Showing all files and folders…" : "Filtering: " + _activeTypeFilter + " only…")
            : "Filtering: " + _filterBox.Text.Trim() + "…";
        BeginBusy(label);
        try
        {
            ApplyEffectiveFilterCore();
        }
        finally
        {
            EndBusy();
        }
        // Runs after EndBusy so the empty-state display reflects the finished list.
        UpdateEmptyState();
    }

    void ApplyEffectiveFilterCore()
    {
        // Always send the current scope first.
        PushFilterScope();

        string text = _filterBox.Text.Trim();
        bool hasWild = !string.IsNullOrEmpty(text);
        bool hasType = _activeTypeFilter != "All";

        // A wildcard pattern without any letter or digit (such as "*" or "*.") matches everything,
        // so it is treated like an empty wildcard.
        bool wildcardIsNoop = hasWild && (text.IndexOf('*') >= 0 || text.IndexOf('?') >= 0)
            && !text.Any(char.IsLetterOrDigit);

        // Flat mode is needed for a type filter or a wildcard that narrows anything. "*" alone
        // keeps the tree, while "*.log" or "foo" switches to a flat list. "*.mp" is slow-debounced
        // yet still filters, because it has letters.
        bool needsFlatMode = hasType || (hasWild && !wildcardIsNoop);

        if (!needsFlatMode)
        {
            // No effective filter - restore normal tree mode
            _wildcardFilter = "";
            // An empty engine filter puts the scanner back in tree mode.
            NativeMethods.SetFilter(_scanHandle, "");
        }
        else
        {
            // Flat mode: engine filter = simple text or scope-restricted wildcard
            if (hasWild && (text.Contains('*') || text.Contains('?')))
            {
                // Engine gets a plain-text hint; the full pattern is kept in _wildcardFilter.
                string hint = ExtractFilterHint(text);
                // The engine gets a plain-text hint from the pattern, or "*" if none can be
                // extracted. The full pattern stays in _wildcardFilter.
                NativeMethods.SetFilter(_scanHandle, string.IsNullOrEmpty(hint) ? "*" : hint);
                _wildcardFilter = text;
            }
            else if (hasWild && IsPathPattern(text))
            {
                // Path-pattern search: keep the whole phrase in _wildcardFilter so it can be
                // matched against the full path. The engine filter itself stays permissive ("*").
                _wildcardFilter = text;
                NativeMethods.SetFilter(_scanHandle, "*");
            }
            else if (hasWild)
            {
                _wildcardFilter = "";
                // Plain text without wildcards is given to the engine directly, so no wildcard
                // pattern is kept.
                NativeMethods.SetFilter(_scanHandle, text);
            }
            else
            {
                _wildcardFilter = "";
                // Type filter only: the engine lists everything and the type filter narrows it.
                NativeMethods.SetFilter(_scanHandle, "*");
            }
        }

        if (!needsFlatMode)
        {
            // Restore normal tree mode
            _selectionTimer?.Stop();
            // Resets per-view state: hover, remembered deleted paths, the filtered row map, and
            // the sort (back to none), plus the search-sort flag.
            _hoveredRowIndex = -1;
            _deletedPaths.Clear();
            _filteredRowMap = null;
            _sortColumn = -1;
            _sortAscending = true;
            _searchSortApplied = false;
            AdjustColumnWidths();

            // Auto-expand root folder
            if (NativeMethods.scanner_get_row_count(_scanHandle) > 0 &&
                NativeMethods.scanner_get_row(_scanHandle, 0, out var rootRow) == 0 &&
                rootRow.IsDirectory != 0 && rootRow.HasChildren != 0 && rootRow.IsExpanded == 0)
            {
                // Expands row 0 when it is a collapsed folder with children, so the tree view
                // opens one level deep.
                NativeMethods.scanner_expand(_scanHandle, 0);
            }

            // Restore breadcrumb from the selected drive at tree-mode root
            SetColumnSortIcon(-1, true);
            // The breadcrumb goes back to the scan root. A folder scan uses its path with a
            // trailing backslash, a drive uses the combo text's first character (for example
            // "D:\"), and anything else gets an empty breadcrumb.
            string driveLabel = _driveCombo.Text;
            if (_isDirectoryScan && !string.IsNullOrEmpty(_directoryScanPath))
            {
                string crumb = _directoryScanPath!.EndsWith("\\") ? _directoryScanPath : _directoryScanPath + "\\";
                SetBreadcrumb(crumb);
            }
            else if (IsDriveItem(driveLabel))
            {
                char driveChar = driveLabel[0];
                SetBreadcrumb($"{driveChar}:\\");
            }
            else
            {
                SetBreadcrumb("");
            }

            _listView.SelectedIndices.Clear();
            // The virtual size is set to zero before rebuilding, so the list never asks for rows
            // beyond the new count.
            _listView.VirtualListSize = 0;
            RebuildFilteredMap();   // the open folder's tree while scoped, and the usage scale of the rows shown
            int restored = GetVisibleRowCount();
            _listView.VirtualMode = false;
            _listView.Items.Clear();
            _listView.VirtualMode = true;
            _listView.VirtualListSize = restored;
            _itemCountLabel.Text = NativeMethods.FormatNumber((ulong)restored) + " items";
            if (restored > 0)
            {
                _listView.EnsureVisible(0);
            }
            return;
        }

        // Filtered flat list
        if (!_searchSortApplied)
        {
            // Same one-time default sort as in the type-only path.
            if (!_userPickedSort)
            {
                _sortColumn = ColSize;  // default: size descending
                _sortAscending = false;
            }
            _searchSortApplied = true;
        }
        // The selection is cleared before rebuilding because the old indices point to different
        // rows.
        _selectionTimer?.Stop();
        _listView.SelectedIndices.Clear();
        RebuildFilteredMap();

        int visible = GetVisibleRowCount();

        // Fit the Name column of the filtered flat view into what the other columns' shares leave
        int lvw = _listView.ClientSize.Width;
        // Column shares of the client width. For example, at 1000px: Name 220, and the other
        // columns total 430, or 630 with the path column. nameMax is then 1000-630-10=360, so Name
        // stays 220. The cap only takes over in very narrow windows.
        int nameW = (int)(lvw * 0.22);
        int sizeW = (int)(lvw * 0.08);
        int percentW = (int)(lvw * 0.05);
        int dateW = (int)(lvw * 0.10);
        int typeW = (int)(lvw * 0.08);
        int usageW = (int)(lvw * 0.12);
        int fixedW = sizeW + percentW + dateW + typeW + usageW;
        if (_pathsVisible)
        {
            fixedW += (int)(lvw * 0.20);
        }

        int nameMax = lvw - fixedW - 10;
        _listView.Columns[ColName].Width = Math.Min(nameW, nameMax);

        // Same clear-and-resize step as in the type-only path, which forces the list to request
        // every row again.
        _listView.VirtualMode = false;
        _listView.Items.Clear();
        _listView.VirtualMode = true;
        _listView.VirtualListSize = visible;
        _itemCountLabel.Text = NativeMethods.FormatNumber((ulong)visible) + " items";

        // Shows the flat list's sort column and direction in the header.
        SetColumnSortIcon(_sortColumn, _sortAscending);

        if (visible > 0)
        {
            _listView.EnsureVisible(0);
        }
    }

    // ── Log panel ──────────────────────────────────────────────────────────

    void OnLogToggle(object? sender, EventArgs e)
    {
    }

    void RefreshLog()
    {
        try
        {
            // Fetches up to 200 recent log lines and replaces the list's contents with them.
            string[] lines = NativeMethods.GetLogLines(200);
            _logList.BeginUpdate();
            _logList.Items.Clear();
            foreach (string line in lines)
            {
                _logList.Items.Add(line);
            }
            if (_logList.Items.Count > 0)
            {
                // Scrolls so the newest line, the last one, is in view.
                _logList.TopIndex = _logList.Items.Count - 1;
            }
            _logList.EndUpdate();
        }
        catch
        {
            // Non-critical - log display failure doesn't affect functionality
        }
    }
}
