/*
 * Drives a virtual ListView over rows held by a native scanner handle, where a zero handle means
 * no scan and most methods return early. A poll timer tick advances the scan and refreshes
 * progress, grows the list while the scan runs, and on finish sorts by size and posts a summary;
 * on failure it reports an error or a cancel. Navigation, column clicks and filter changes update
 * shared filter and sort state, rebuild the filtered row map, and then re-set VirtualListSize.
 * Owner drawing fetches the scanner row behind each display index on every paint, and
 * _renamedNames overrides scanner names wherever a name is shown.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace DiskClaimerExplorer;

public partial class MainForm : Form
{
    /// <summary>
    /// Clears the text filter and resets the type combo to index 0 ("All") without running either
    /// change handler. Each handler is unhooked around its assignment and re-attached, so no
    /// rebuild fires and the caller decides when to rebuild. The backing fields are set by hand so
    /// they match the controls.
    /// </summary>
    private void ResetFiltersSilently()
    {
        _filterBox.TextChanged -= OnFilterChanged;
        _filterBox.Text = "";
        _wildcardFilter = "";
        _filterBox.TextChanged += OnFilterChanged;

        _typeFilterCombo.SelectedIndexChanged -= OnTypeFilterChanged;
        _typeFilterCombo.SelectedIndex = 0;
        _activeTypeFilter = "All";
        _typeFilterCombo.SelectedIndexChanged += OnTypeFilterChanged;
    }

    /// Select a location in the combo by its display string, adding it if it
    /// isn't there yet.
    private void SelectLocationInCombo(string display)
    {
        // The flag stays raised while this method changes the combo's selection, and the finally
        // block lowers it even if a step throws.
        _suppressLocationChange = true;
        try
        {
            int idx = -1;
            // Matching ignores case, so "c:\" finds an existing "C:\" entry and no duplicate is
            // added.
            for (int i = 0; i < _driveCombo.Items.Count; i++)
            {
                if (string.Equals(_driveCombo.Items[i]?.ToString(), display,
                        StringComparison.OrdinalIgnoreCase))
                {
                    idx = i;
                    break;
                }
            }

            // When the entry is absent and the last item is the Browse sentinel, the new entry
            // goes just above it, so Browse stays at the bottom. For example, with three drives
            // plus Browse (Count 4), the entry is inserted at 3 and Browse moves to 4. Otherwise
            // the entry is appended.
            if (idx < 0)
            {
                // Insert just above the "Browse…" sentinel.
                int browseIdx = _driveCombo.Items.Count - 1;
                if (browseIdx >= 0 &&
                    _driveCombo.Items[browseIdx]?.ToString() == BrowseItemText)
                {
                    _driveCombo.Items.Insert(browseIdx, display);
                    idx = browseIdx;
                }
                else
                {
                    _driveCombo.Items.Add(display);
                    idx = _driveCombo.Items.Count - 1;
                }
            }

            _driveCombo.SelectedIndex = idx;
            _lastLocationIndex = idx;
        }
        finally
        {
            _suppressLocationChange = false;
        }

        // Runs after the flag is lowered, because a new entry may be wider than the combo's
        // current width.
        FitLocationComboWidth();
    }

    /// <summary>
    /// Each tick polls the scanner once and refreshes progress, then acts on the returned state.
    /// Running grows the virtual list, with a throttled rebuild while filtered or sorted. Finished
    /// stops polling and shows the results sorted by size. Failed reports an error, or a quiet
    /// cancel. Nothing happens while no scan handle is open.
    /// </summary>
    private void OnPollTick(object? sender, EventArgs e)
    {
        if (_scanHandle == IntPtr.Zero) return;

        // Polling happens before progress is read, so the labels reflect the state this tick just
        // produced.
        int result = NativeMethods.scanner_poll(_scanHandle);

        NativeMethods.scanner_get_progress(_scanHandle,
            out uint phase, out ulong filesScanned, out ulong totalItems,
            out IntPtr progressPathPtr, out uint progressPathLen);

        string scanningPath = NativeMethods.GetFfiString(progressPathPtr, progressPathLen);

        // The phase and counters become a bar target, an animate flag and label text. An empty
        // text keeps the previous label.
        var (target, animate, progressText) = DescribeScanPhase(phase, filesScanned, totalItems);
        AdvanceProgressBar(target, animate);
        if (progressText.Length > 0)
            _progressLabel.Text = progressText;

        // Once the scan is complete, the status label holds the summary, so progress text stops
        // overwriting it.
        if (!_scanComplete)
            _statusLabel.Text = _progressLabel.Text + _scanModeNote;

        // The switch overlay is shown only while the list is still empty, and it is hidden as soon
        // as any row exists.
        if (_listView.VirtualListSize > 0)
            HideSwitchOverlay();
        else
            UpdateSwitchOverlay(_progressLabel.Text, target);

        switch (result)
        {
            case Native.Scanner.Running:
                // Directory scans produce paths and sizes during the walk, so both are marked
                // available as soon as rows arrive.
                if (_isDirectoryScan)
                {
                    _pathsVisible = true;
                    _sizesLoaded = true;
                }
                // This is the same test as IsSearchView. A sort column of -1 means unsorted.
                bool isSearching = !string.IsNullOrEmpty(_filterBox.Text.Trim())
                    || _activeTypeFilter != "All";
                bool isSorted = _sortColumn >= 0;
                if (isSearching || isSorted)
                {
                    // Searching/sorting needs a fresh filter map, but rebuilding it
                    // on every 100ms poll during the path phase can take a while.
                    // Throttle it instead.
                    double minInterval = _isDirectoryScan ? 1.0 : 4.0;
                    // Directory scans rebuild at most once a second and other scans at most every
                    // 4 seconds. With 100 ms ticks, a 4 s window allows about one rebuild per 40
                    // ticks.
                    if ((DateTime.Now - _lastPartialFilterRebuild).TotalSeconds >= minInterval)
                    {
                        _lastPartialFilterRebuild = DateTime.Now;
                        int prevCount = _listView.VirtualListSize;
                        // The count label is rewritten only when the filtered count changed since
                        // the previous size.
                        RebuildFilteredMap();
                        int filteredCount = GetVisibleRowCount();
                        _listView.VirtualListSize = filteredCount;
                        _listView.Invalidate();
                        if (filteredCount != prevCount)
                            _itemCountLabel.Text = NativeMethods.FormatNumber((ulong)filteredCount) + " items (loading...)";
                    }
                }
                else
                {
                    // Without a filter or sort, the list size simply follows the scanner's row
                    // count.
                    int rowCount = (int)NativeMethods.scanner_get_row_count(_scanHandle);
                    if (rowCount != _listView.VirtualListSize)
                    {
                        _listView.VirtualListSize = rowCount;
                        _itemCountLabel.Text = NativeMethods.FormatNumber((ulong)rowCount) + " items (loading...)";
                    }
                    // The list is invalidated on every tick, even with an unchanged count, so rows
                    // filled in since the last poll repaint.
                    _listView.Invalidate();
                }
                break;

            case Native.Scanner.Finished:
                // Polling stops first, so later ticks don't process the finished state again.
                _pollTimer.Stop();
                _scanComplete = true;
                _progressBar.Value = 1000;
                _sizesLoaded = true;
                if (_isDirectoryScan)
                {
                    _pathsVisible = true;
                }
                else
                {
                    if (!_pathsVisible)
                    {
                        // Paths aren't included in the live scan yet; give them ~10s to land,
                        // then fetch them anyway so the Path column and path filters are complete.
                        _autoPathsTimer?.Stop();
                        _autoPathsTimer?.Dispose();
                        // Any earlier pending timer is disposed first, so only one auto-fetch is
                        // armed. Its tick stops and disposes it and clears the field before
                        // calling EnsurePathsLoaded, so it fires once.
                        _autoPathsTimer = new System.Windows.Forms.Timer { Interval = 10_000 };
                        _autoPathsTimer.Tick += (_, _) => { _autoPathsTimer.Stop(); _autoPathsTimer.Dispose(); _autoPathsTimer = null; EnsurePathsLoaded(); };
                        _autoPathsTimer.Start();
                    }
                    // `refresh` is only available for MFT scans; directory scans
                    // compute sizes inline during the walk.
                    _refreshTimer.Start();
                }

                _progressLabel.Text = "Sorting results...";
                _statusLabel.Text = "Sorting results...";
                // Refresh paints the panel immediately, so the "Sorting results..." text is
                // visible before the rebuild below blocks the UI thread.
                _progressPanel.Refresh();

                SyncDllFilter();

                // Always sort descending by size on first display
                _sortColumn = ColSize;
                _sortAscending = false;
                // The rebuild applies the size sort and the current filters, and the list is then
                // sized from its result.
                RebuildFilteredMap();

                _listView.VirtualListSize = GetVisibleRowCount();
                _listView.Invalidate();
                SetColumnSortIcon(_sortColumn, _sortAscending);
                ShowScanProgress(false);
                _scanButton.Enabled = true;
                AutoFitNameColumn();
                UpdateStats();

                ulong sFiles, sFolders, sSize, sElapsed;
                // Elapsed is in milliseconds and is divided by 1000 with one decimal, so 12345 ms
                // shows as "12.3s".
                NativeMethods.scanner_get_summary(_scanHandle, out sFiles, out sFolders, out sSize, out sElapsed);
                // `scanner_was_incomplete` is newer than the bundled FFI, so
                // guard against an older NativeScanner.dll that lacks it.
                bool wasIncomplete = false;
                // A missing export leaves wasIncomplete false, so an older library reports an
                // ordinary completion.
                try { wasIncomplete = NativeMethods.scanner_was_incomplete(_scanHandle) != 0; }
                catch (EntryPointNotFoundException) { }
                string summary =
                    $"{NativeMethods.FormatNumber(sFiles)} files, {NativeMethods.FormatNumber(sFolders)} folders, {NativeMethods.FormatSize(sSize)} — {sElapsed / 1000.0:F1}s";
                if (wasIncomplete)
                {
                    _statusLabel.Text = "Scan INCOMPLETE (stopped early — some folders may be missing): " + summary;
                    MessageBox.Show(this,
                        "The scan stopped early before finishing.\n\nA folder stopped responding (this often happens on slow or disconnected network shares), so some folders may be missing from the results and totals may be understated.\n\nRe-scan to try again.",
                        "Scan incomplete", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                else
                {
                    _statusLabel.Text = "Scan complete: " + summary;
                }
                UpdateEmptyState();
                break;

            case Native.Scanner.Failed: // includes user cancel
                // Polling stops on failure just as on success, and the scan button is re-enabled
                // so a new scan can start.
                _pollTimer.Stop();
                ShowScanProgress(false);
                _scanButton.Enabled = true;
                string error = NativeMethods.GetErrorText(_scanHandle);
                // A user-requested cancel is detectable from the wording the
                // scanner uses ("Scan canceled by user") — it isn't
                // structurally distinct from a real failure.
                if (System.Text.RegularExpressions.Regex.IsMatch(
                    error, @"\bcancel(l)?ed\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                {
                    _statusLabel.Text = "Scan canceled.";
                }
                else
                {
                    _statusLabel.Text = "Scan failed: " + error;
                    // Only genuine failures get a modal box. A cancel only updates the status
                    // text.
                    MessageBox.Show("Scan failed:\n" + error, "Error",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                break;
        }

        // The log is refreshed only while its panel is expanded.
        if (!_splitContainer.Panel2Collapsed)
            RefreshLog();
    }

    /// <summary>
    /// Rebuilds the filtered map, resizes the virtual list to the visible count and sets the item
    /// label. BeginUpdate/EndUpdate wrap the size change. Does nothing without a scan handle.
    /// </summary>
    private void UpdateListView()
    {
        if (_scanHandle == IntPtr.Zero) return;

        RebuildFilteredMap();
        int visibleCount = GetVisibleRowCount();

        _listView.BeginUpdate();
        _listView.VirtualListSize = visibleCount;
        _listView.EndUpdate();
        _listView.Invalidate();

        _itemCountLabel.Text = NativeMethods.FormatNumber((ulong)visibleCount) + " items";
    }

    /// <summary>
    /// Silently clears the text and type filters, asks the scanner to navigate to the given index,
    /// and resets sort state and _deletedPaths. It then rebuilds the list and selects the returned
    /// row when that row lies within the new list. A negative result, or a missing
    /// scanner_navigate_to export, leaves nothing selected.
    /// </summary>
    private void NavigateToFolder(ulong mftIndex)
    {
        if (_scanHandle == IntPtr.Zero) return;

        _filterBox.TextChanged -= OnFilterChanged;
        _filterBox.Text = "";
        _wildcardFilter = "";
        _filterBox.TextChanged += OnFilterChanged;

        // Reset type filter silently (don't call OnTypeFilterChanged which would rebuild)
        _typeFilterCombo.SelectedIndexChanged -= OnTypeFilterChanged;
        _typeFilterCombo.SelectedIndex = 0;
        _activeTypeFilter = "All";
        _typeFilterCombo.SelectedIndexChanged += OnTypeFilterChanged;

        int rowIdx = -1;
        // rowIdx stays -1 when the export is missing, which later skips the selection step.
        try { rowIdx = NativeMethods.scanner_navigate_to(_scanHandle, mftIndex); }
        catch (EntryPointNotFoundException) { /* needs updated NativeScanner.dll */ }
        // The map is dropped before the rebuild, so stale filtered indices are never applied to
        // the navigated rows.
        _filteredRowMap = null;

        // Reset sort when navigating
        _sortColumn = -1;
        _sortAscending = true;

        _deletedPaths.Clear();

        SetColumnSortIcon(-1, true);

        RebuildFilteredMap();   // the open folder's tree while scoped, and the usage scale of the rows shown
        // The scanner row is converted to a display position only after the rebuild, because that
        // conversion depends on the rebuilt map. The >= 0 check makes the uint cast valid.
        if (rowIdx >= 0) rowIdx = ToDisplayIndex((uint)rowIdx);
        int visibleCount = GetVisibleRowCount();
        _listView.BeginUpdate();
        _listView.VirtualListSize = visibleCount;
        _listView.EndUpdate();

        // The bounds check keeps EnsureVisible and selection away from a position outside the
        // rebuilt list.
        if (rowIdx >= 0 && rowIdx < visibleCount)
        {
            _listView.EnsureVisible(rowIdx);
            _listView.SelectedIndices.Clear();
            _listView.SelectedIndices.Add(rowIdx);
        }

        _listView.Invalidate();
        _itemCountLabel.Text = NativeMethods.FormatNumber((ulong)visibleCount) + " items";
        UpdateStats();
    }

    /// <summary>
    /// While scoped, the stats label shows the scope path and size; otherwise it shows scan-wide
    /// totals. When both totals are zero and nothing is scoped, the label keeps its previous text.
    /// The item count and disk info are refreshed afterwards.
    /// </summary>
    private void UpdateStats()
    {
        if (_scanHandle == IntPtr.Zero) return;

        NativeMethods.scanner_get_summary(_scanHandle,
            out ulong totalFiles, out ulong totalFolders, out ulong totalSize, out _);

        if (_scopePath != null)
            _statsLabel.Text = _scopePath + "  |  " + NativeMethods.FormatSize(_scopeSize);
        else if (totalFiles > 0 || totalFolders > 0)
            _statsLabel.Text = $"{NativeMethods.FormatNumber(totalFiles)} files | {NativeMethods.FormatNumber(totalFolders)} folders | {NativeMethods.FormatSize(totalSize)}";

        int visible = GetVisibleRowCount();
        _itemCountLabel.Text = NativeMethods.FormatNumber((ulong)visible) + " items";

        UpdateDiskInfo();
    }

    /// <summary>
    /// Treats the first character of the selected location as a drive letter and shows free and
    /// total space from DriveInfo. An empty selection or any exception clears both labels, while a
    /// drive that isn't ready leaves them as they were.
    /// </summary>
    private void UpdateDiskInfo()
    {
        string drive = _driveCombo.SelectedItem?.ToString() ?? "";
        if (drive.Length == 0)
        {
            _diskInfoLabel.Text = "";
            _freeSpaceLabel.Text = "";
            return;
        }

        // "D:\Data" gives 'D'. A location that doesn't start with a drive letter may make
        // DriveInfo throw, and the catch below turns that into cleared labels.
        char driveLetter = drive[0];
        try
        {
            var di = new DriveInfo(driveLetter.ToString());
            if (di.IsReady)
            {
                ulong free = (ulong)di.AvailableFreeSpace;
                ulong total = (ulong)di.TotalSize;
                ulong used = total - free;

                string freeStr = NativeMethods.FormatSize(free);
                string totalStr = NativeMethods.FormatSize(total);
                // 100 GB free of 400 GB gives 25.0, shown as "25% free". A zero total yields 0
                // instead of dividing by zero.
                double freePct = total > 0 ? (double)free / total * 100.0 : 0;

                string diskInfo = $"Free: {freeStr} / {totalStr}";
                // The cleaned amount is appended only once something has been cleaned.
                if (_cleanedBytes > 0)
                    diskInfo += $"  |  Cleaned: {NativeMethods.FormatSize(_cleanedBytes)}";
                _diskInfoLabel.Text = diskInfo;
                _freeSpaceLabel.Text = $"{freeStr} free out of {totalStr} ({freePct:F0}% free)";
            }
        }
        catch
        {
            _diskInfoLabel.Text = "";
            _freeSpaceLabel.Text = "";
        }

        // Label text just changed, so the filter box is refitted to the remaining toolbar space.
        // The early return for an empty selection skips this step.
        FitFilterBoxToToolbar();
    }

    /// <summary>
    /// Enforces a minimum width of 60 px for every column. For the Name column, the minimum becomes
    /// the larger of 200 px and the measured name width of the rows on screen plus five below. A
    /// narrower drag is clamped and canceled.
    /// </summary>
    private void OnColumnWidthChanging(object? sender, ColumnWidthChangingEventArgs e)
    {
        // Only changes made while the left button is held count as user resizes, so programmatic
        // width changes leave the flag alone.
        if (Control.MouseButtons.HasFlag(MouseButtons.Left))
            _userResizedColumns = true;
        // This is a millisecond timestamp derived from UTC ticks, where 10,000 ticks make one
        // millisecond.
        _lastInteractionMs = (DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond);

        int minWidth = 60;
        if (e.ColumnIndex == ColName && _scanHandle != IntPtr.Zero)
        {
            int maxNameWidth = 200;
            int topIdx = 0;
            // Any exception from TopItem falls back to measuring from row 0.
            try { topIdx = _listView.TopItem?.Index ?? 0; } catch { }
            // Row height is estimated as font height plus 4 px. A 400 px client with a 16 px font
            // gives 20 rows, and then up to 25 rows are measured, capped at the list size.
            int visCount = _listView.ClientSize.Height / (_listView.Font.Height + 4);
            int end = Math.Min(topIdx + visCount + 5, _listView.VirtualListSize);
            using (var g = _listView.CreateGraphics())
            {
                for (int i = topIdx; i < end; i++)
                {
                    // Rows the scanner can't return are skipped rather than measured.
                    if (NativeMethods.scanner_get_row(_scanHandle, ToScannerIndex(i), out FfiRow row) != 0) continue;
                    string name = _renamedNames.TryGetValue(row.MftIndex, out var ren)
                        ? ren : NativeMethods.GetFfiString(row.NamePtr, row.NameLen);
                    int indent = IsSearchView ? 0 : DisplayDepth(row.Depth) * 18;
                    // The 42 px offset is the 4 px margin, 18 px glyph slot and 20 px icon slot
                    // that DrawNameCell places before the text, so the measurement lines up with
                    // what is drawn. At depth 2 the text starts 36 + 42 = 78 px in, and 10 px of
                    // slack is added after it.
                    int textLeft = indent + 42;
                    int fullW = (int)g.MeasureString(name, _listView.Font).Width + textLeft + 10;
                    if (fullW > maxNameWidth)
                        maxNameWidth = fullW;
                }
                minWidth = maxNameWidth;
            }
        }

        if (e.NewWidth < minWidth)
        {
            e.NewWidth = minWidth;
            e.Cancel = true;
        }
    }

    private void OnColumnWidthChanged(object? sender, ColumnWidthChangedEventArgs e)
    {
        if (Control.MouseButtons.HasFlag(MouseButtons.Left))
            _userResizedColumns = true;
    }

    private void OnColumnClick(object? sender, ColumnClickEventArgs e)
    {
        if (_scanHandle == IntPtr.Zero) return;
        if (!_scanComplete && !_isDirectoryScan) return;

        // The Usage bar is drawn from size, so clicking it sorts by Size. Clicking Usage while
        // already sorted by Size toggles the direction.
        int col = e.Column == ColUsage ? ColSize : e.Column;

        _userPickedSort = true;

        if (col == _sortColumn)
        {
            _sortAscending = !_sortAscending;
        }
        else
        {
            _sortColumn = col;
            _sortAscending = col switch
            {
                ColName or ColPath or ColType => true,
                _ => false
            };
        }

        // BeginBusy and EndBusy bracket the rebuild, and the finally block ensures EndBusy runs
        // even if the rebuild throws.
        BeginBusy($"Sorting by {_listView.Columns[e.Column].Text}…");
        try
        {
            RebuildFilteredMap();
            _listView.VirtualListSize = GetVisibleRowCount();
            _listView.Invalidate();
            SetColumnSortIcon(_sortColumn, _sortAscending);
        }
        finally
        {
            EndBusy();
        }
        // The status names the clicked header, so a Usage click reports "Usage" even though Size
        // is the sort key.
        _statusLabel.Text = $"Sorted by {_listView.Columns[e.Column].Text} ({(_sortAscending ? "ascending" : "descending")})";
    }

    /// <summary>
    /// Gets the native header from the ListView and, for each column, reads its format, clears both
    /// sort-arrow flags and sets the up or down arrow only on columnIndex. Passing -1 clears every
    /// arrow.
    /// </summary>
    private void SetColumnSortIcon(int columnIndex, bool ascending)
    {
        IntPtr header = SendMessage(_listView.Handle, LVM_GETHEADER, IntPtr.Zero, IntPtr.Zero);
        for (int i = 0; i < _listView.Columns.Count; i++)
        {
            // Only the format field is requested, so this read-modify-write touches just the
            // format bits.
            HDITEM hdi = new HDITEM { mask = HDI_FORMAT };
            SendMessage(header, HDM_GETITEM, i, ref hdi);
            hdi.fmt &= ~(HDF_SORTUP | HDF_SORTDOWN);
            if (i == columnIndex)
                hdi.fmt |= ascending ? HDF_SORTUP : HDF_SORTDOWN;
            SendMessage(header, HDM_SETITEM, i, ref hdi);
        }
    }

    /// <summary>
    /// Supplies a blank item with seven empty subitems for each requested index. Visible content is
    /// painted in OnDrawSubItem from the scanner row, so no text is stored on the item.
    /// </summary>
    private void OnRetrieveVirtualItem(object? sender, RetrieveVirtualItemEventArgs e)
    {
        const int STANDARD_COLUMN_COUNT = 7;
        var subItems = new string[STANDARD_COLUMN_COUNT];
        e.Item = new ListViewItem(subItems);
    }

    /// <summary>
    /// Headers use system drawing; only rows and cells are owner-drawn.
    /// </summary>
    private void OnDrawColumnHeader(object? sender, DrawListViewColumnHeaderEventArgs e)
    {
        e.DrawDefault = true;
    }

    /// <summary>
    /// Paints only the row background: a selection fill with outline, a hover fill for the hovered
    /// row when it isn't selected, or plain white. Cell content is drawn by OnDrawSubItem.
    /// </summary>
    private void OnDrawItem(object? sender, DrawListViewItemEventArgs e)
    {
        bool selected = e.Item.Selected;
        bool hovered = e.ItemIndex == _hoveredRowIndex && !selected;
        if (selected)
        {
            using var fill = new SolidBrush(SelectionFill);
            e.Graphics.FillRectangle(fill, e.Bounds);
            using var outline = new Pen(SelectionBorder);
            // Subtracting 1 from width and height keeps the outline inside the bounds, since
            // DrawRectangle covers one pixel past the given width and height.
            e.Graphics.DrawRectangle(outline, e.Bounds.X, e.Bounds.Y, e.Bounds.Width - 1, e.Bounds.Height - 1);
        }
        else if (hovered)
        {
            using var fill = new SolidBrush(HoverFill);
            e.Graphics.FillRectangle(fill, e.Bounds);
            using var outline = new Pen(HoverBorder);
            e.Graphics.DrawRectangle(outline, e.Bounds.X, e.Bounds.Y, e.Bounds.Width - 1, e.Bounds.Height - 1);
        }
        else
        {
            e.Graphics.FillRectangle(Brushes.White, e.Bounds);
        }
    }

    /// <summary>
    /// Fetches the scanner row behind this display index and draws one column's content. A row the
    /// scanner fails to return leaves the cell blank.
    /// </summary>
    private void OnDrawSubItem(object? sender, DrawListViewSubItemEventArgs e)
    {
        if (_scanHandle == IntPtr.Zero) return;
        if (NativeMethods.scanner_get_row(_scanHandle, ToScannerIndex(e.ItemIndex), out FfiRow row) != 0) return;

        Rectangle b = e.SubItem.Bounds;
        using var textBrush = new SolidBrush(Color.FromKnownColor(KnownColor.ControlText));
        using var sf = new StringFormat { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };

        switch (e.ColumnIndex)
        {
            case ColName:
                // The name cell is drawn across the column's full width and clipped to it. The
                // previous clip is put back and the saved region disposed.
                int nameWidth = _listView.Columns[ColName].Width;
                var nameBounds = new Rectangle(b.X, b.Y, nameWidth, b.Height);
                var oldClip = e.Graphics.Clip;
                e.Graphics.SetClip(nameBounds);
                DrawNameCell(e.Graphics, nameBounds, row, textBrush, sf, e.ItemIndex);
                e.Graphics.Clip = oldClip;
                oldClip.Dispose();
                return;

            case ColSize:
                sf.Alignment = StringAlignment.Far;
                string sizeStr = NativeMethods.FormatSize(row.Size);
                var sizeRect = new RectangleF(b.X, b.Y, b.Width - 6, b.Height);
                e.Graphics.DrawString(sizeStr, _listView.Font, textBrush, sizeRect, sf);
                break;

            case ColPercent:
                sf.Alignment = StringAlignment.Far;
                // The percentage is size over parent size, and a zero parent shows "0%". Precision
                // grows as the value shrinks: 3 of 8 gives "37.5%", 0.5 of 100 gives "0.500%", and
                // anything above zero but under 0.01 shows "<0.01%".
                double pct = row.ParentSize > 0 ? (double)row.Size / (double)row.ParentSize * 100.0 : 0.0;
                string pctStr;
                if (pct >= 10.0) pctStr = $"{pct:F1}%";
                else if (pct >= 1.0) pctStr = $"{pct:F2}%";
                else if (pct >= 0.01) pctStr = $"{pct:F3}%";
                else if (pct > 0) pctStr = "<0.01%";
                else pctStr = "0%";
                var pctRect = new RectangleF(b.X, b.Y, b.Width - 6, b.Height);
                e.Graphics.DrawString(pctStr, _listView.Font, textBrush, pctRect, sf);
                break;

            case ColPath:
                // The Path column shows the containing folder. Trimming the trailing backslash
                // first makes "C:\a\b\" yield "C:\a" instead of "C:\a\b". An empty or null result
                // draws nothing.
                string fullPath = StripNtPrefix(NativeMethods.GetFfiString(row.FullPathPtr, row.FullPathLen));
                string parentPath = Path.GetDirectoryName(fullPath.TrimEnd('\\'));
                if (!string.IsNullOrEmpty(parentPath))
                {
                    sf.Alignment = StringAlignment.Near;
                    var pathRect = new RectangleF(b.X + 4, b.Y, b.Width - 8, b.Height);
                    // The path font scales with _zoom, so a zoom of 1.25 gives 10 pt.
                    using var pathFont = new Font("Segoe UI", 8f * _zoom);
                    using var pathBrush = new SolidBrush(System.Drawing.Color.FromArgb(96, 96, 96));
                    e.Graphics.DrawString(parentPath, pathFont, pathBrush, pathRect, sf);
                }
                break;

            case ColDate:
                // Zero or negative values, and values above the upper bound, draw nothing, so
                // FromFileTime is only given values within that range. It converts to local time.
                if (row.ModifiedTime > 0 && row.ModifiedTime <= 2650467743999999999L)
                {
                    string modStr = DateTime.FromFileTime(row.ModifiedTime).ToString("yyyy-MM-dd  HH:mm");
                    sf.Alignment = StringAlignment.Near;
                    var modRect = new RectangleF(b.X + 4, b.Y, b.Width - 8, b.Height);
                    using var modFont = new Font("Segoe UI", 8f * _zoom);
                    e.Graphics.DrawString(modStr, modFont, textBrush, modRect, sf);
                }
                break;

            case ColType:
                {
                    // A renamed entry's new name decides its type label, so the Type column
                    // follows renames.
                    string nameExt = _renamedNames.TryGetValue(row.MftIndex, out var renExt) ? renExt : NativeMethods.GetFfiString(row.NamePtr, row.NameLen);
                    string extStr = GetExtensionLabel(nameExt, row.IsDirectory != 0);
                    sf.Alignment = StringAlignment.Near;
                    var extRect = new RectangleF(b.X + 4, b.Y, b.Width - 8, b.Height);
                    e.Graphics.DrawString(extStr, _listView.Font, textBrush, extRect, sf);
                }
                break;

            case ColUsage:
                DrawUsageBar(e.Graphics, b, row);
                break;
        }
    }

    private static string GetExtensionLabel(string name, bool isDirectory)
    {
        // Directories read "Folder". Files get their extension, dot included, in lower case:
        // "Report.PDF" gives ".pdf", and a name without an extension gives an empty label.
        if (isDirectory) return "Folder";
        string ext = System.IO.Path.GetExtension(name);
        return string.IsNullOrEmpty(ext) ? "" : ext.ToLowerInvariant();
    }

    /// <summary>
    /// True when the trimmed filter text is non-empty or a type other than "All" is chosen.
    /// Whitespace-only filter text doesn't count as a search.
    /// </summary>
    private bool IsSearchView =>
        !string.IsNullOrEmpty(_filterBox.Text.Trim()) || _activeTypeFilter != "All";

    /// <summary>
    /// Lays the name cell out left to right. First comes a 4 px margin, then 18 px of indent per
    /// display depth (none in search view), then an 18 px slot holding the expand glyph for
    /// directories with children. A 16 px icon follows in a 20 px slot, then the name, drawn bold
    /// at display depth 0.
    /// </summary>
    private void DrawNameCell(Graphics g, Rectangle bounds, FfiRow row, Brush textBrush, StringFormat sf, int itemIndex)
    {
        string name = _renamedNames.TryGetValue(row.MftIndex, out var renamed) ? renamed : NativeMethods.GetFfiString(row.NamePtr, row.NameLen);

        // Search results are a flat list (no hierarchy to show indentation for),
        // and the type filter's "All" still matches every file, so checking the
        // type filter alone wouldn't catch plain unfiltered listings.
        bool searchView = IsSearchView;

        int indentPx = searchView ? 0 : DisplayDepth(row.Depth) * 18;
        int x = bounds.X + 4 + indentPx;

        if (!searchView && row.IsDirectory != 0 && row.HasChildren != 0)
        {
            // The glyph is centered vertically: a 24 px row puts its 16 px box 4 px down.
            var tb = new Rectangle(x, bounds.Y + (bounds.Height - 16) / 2, 16, 16);
            DrawTreeGlyph(g, tb, row.IsExpanded != 0);
            x += 18;
        }
        else
        {
            // The slot is reserved even without a glyph, so names at the same depth line up.
            x += 18;
        }

        Icon? icon;
        if (row.IsDirectory != 0)
        {
            icon = ShellIcons.FolderIcon;
        }
        else
        {
            // Seed the shell icon cache with this file's real system path the
            // first time its extension is seen — otherwise the extension alone
            // gives it no idea where e.g. a python.exe actually lives.
            string ext = System.IO.Path.GetExtension(name);
            // HashSet.Add returns false for a repeat, so the real-path hint is sent once per
            // lower-cased extension; ".EXE" and ".exe" share one hint.
            if (!string.IsNullOrEmpty(ext) && _hintedExtensions.Add(ext.ToLowerInvariant()))
            {
                string realPath = StripNtPrefix(NativeMethods.GetFfiString(row.FullPathPtr, row.FullPathLen));
                ShellIcons.HintRealPath(ext, realPath);
            }
            icon = ShellIcons.GetFileIcon(name);
        }

        if (icon != null)
        {
            int iy = bounds.Y + (bounds.Height - 16) / 2;
            g.DrawIcon(icon, new Rectangle(x, iy, 16, 16));
        }
        x += 20;

        bool isTopLevel = DisplayDepth(row.Depth) == 0;
        using var nameFont = new Font(_listView.Font,
            isTopLevel ? FontStyle.Bold : FontStyle.Regular);
        // Text runs to 4 px short of the cell's right edge, and the caller's ellipsis trimming and
        // no-wrap flag shorten long names.
        var textRect = new RectangleF(x, bounds.Y, bounds.Right - x - 4, bounds.Height);
        sf.Alignment = StringAlignment.Near;
        g.DrawString(name, nameFont, textBrush, textRect, sf);
    }

    /// <summary>
    /// Draws the expand glyph with the visual-style TreeView glyph when styles are on and the
    /// element is defined. Otherwise, or if rendering throws, it falls back to a grey triangle
    /// pointing down when expanded and right when collapsed.
    /// </summary>
    private void DrawTreeGlyph(Graphics g, Rectangle bounds, bool expanded)
    {
        try
        {
            if (Application.RenderWithVisualStyles)
            {
                var element = expanded
                    ? System.Windows.Forms.VisualStyles.VisualStyleElement.TreeView.Glyph.Opened
                    : System.Windows.Forms.VisualStyles.VisualStyleElement.TreeView.Glyph.Closed;
                if (System.Windows.Forms.VisualStyles.VisualStyleRenderer.IsElementDefined(element))
                {
                    var renderer = new System.Windows.Forms.VisualStyles.VisualStyleRenderer(element);
                    renderer.DrawBackground(g, bounds);
                    return;
                }
            }
        }
        catch { }

        // Anti-aliasing is turned on only for the triangle and set back to Default afterwards, so
        // later drawing on the shared Graphics is unaffected.
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        int cx = bounds.X + bounds.Width / 2;
        int cy = bounds.Y + bounds.Height / 2;
        Point[] pts;
        if (expanded)
        {
            // In a 16 px box at (0,0) the center is (8,8), so the expanded triangle spans (4,6),
            // (12,6) and (8,11).
            pts = new[] { new Point(cx - 4, cy - 2), new Point(cx + 4, cy - 2), new Point(cx, cy + 3) };
        }
        else
        {
            pts = new[] { new Point(cx - 2, cy - 4), new Point(cx + 3, cy), new Point(cx - 2, cy + 4) };
        }
        using var brush = new SolidBrush(Color.FromArgb(100, 100, 100));
        g.FillPolygon(brush, pts);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.Default;
    }

    /// <summary>
    /// Returns the largest size among displayed rows below display depth 0, cached until
    /// _usageScaleDirty is set. The floor of 1 keeps callers from dividing by zero. Without a map
    /// it reads rows by index in 4096-row batches; with a map it fetches each mapped scanner index.
    /// With no handle or no rows it returns 1 and leaves the dirty flag set.
    /// </summary>
    private ulong GetUsageScaleMax()
    {
        if (!_usageScaleDirty)
            return _usageScaleMax;

        if (_scanHandle == IntPtr.Zero) return 1;
        int visibleCount = GetVisibleRowCount();
        if (visibleCount <= 0) return 1;
        ulong maxSize = 1;
        const int batchSize = 4096;

        if (_filteredRowMap == null)
        {
            var rows = new FfiRow[batchSize];
            // 10,000 visible rows take at most three calls, starting at 0, 4096 and 8192. A batch
            // shorter than requested means the scanner has no more rows.
            for (uint batchStart = 0; batchStart < (uint)visibleCount; batchStart += (uint)batchSize)
            {
                uint fetched = NativeMethods.scanner_get_rows(_scanHandle, batchStart, (uint)batchSize, rows);
                for (uint r = 0; r < fetched; r++)
                {
                    // Top-level rows are left out, so one large root doesn't make every other bar
                    // tiny.
                    if (DisplayDepth(rows[r].Depth) == 0) continue;
                    if (rows[r].Size > maxSize) maxSize = rows[r].Size;
                }
                if (fetched < (uint)batchSize) break;
            }
        }
        else
        {
            foreach (uint scanIdx in _filteredRowMap)
            {
                if (NativeMethods.scanner_get_row(_scanHandle, scanIdx, out FfiRow row) != 0)
                    continue;
                if (DisplayDepth(row.Depth) == 0) continue;
                if (row.Size > maxSize) maxSize = row.Size;
            }
        }

        _usageScaleMax = maxSize;
        _usageScaleDirty = false;
        return maxSize;
    }

    /// Filled bar + thin outline (greyish so it's visible over the white list).
    /// Sized by the square root of the fraction of the largest visible row
    /// below the top level.
    private void DrawUsageBar(Graphics g, Rectangle bounds, FfiRow row)
    {
        ulong scaleMax = GetUsageScaleMax();
        // A 25 MB row against a 100 MB max gives 0.25, whose square root 0.5 fills half the track,
        // so small rows stay visible. Rows above the max, such as the excluded top-level rows, are
        // clamped to a full bar.
        double fraction = scaleMax > 0 ? (double)row.Size / scaleMax : 0;
        if (fraction > 1.0) fraction = 1.0;
        if (fraction > 0.0) fraction = Math.Sqrt(fraction);

        int x = bounds.X + 4;
        int y = bounds.Y + 5;
        int maxW = bounds.Width - 12;
        int h = bounds.Height - 10;
        // The track is inset 4 px on the left, 8 px on the right and 5 px top and bottom. A cell
        // too small for that draws nothing.
        if (maxW < 4 || h < 2) return;

        int barW = (int)(fraction * maxW);
        // Any nonzero size gets at least 1 px of width, and the colored fill is drawn only when
        // the width exceeds 1 px.
        if (barW < 1 && row.Size > 0) barW = 1;

        int radius = 2;

        using (var fillPath = RoundedRect(x, y, maxW, h, radius))
        using (var fillBrush = new SolidBrush(Color.FromArgb(230, 230, 235)))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.FillPath(fillBrush, fillPath);

            using (var outlinePen = new Pen(Color.FromArgb(200, 200, 205)))
            g.DrawPath(outlinePen, fillPath);
            if (barW > 1)
            {
                // A second rounded path intersects the clip, so the bar's right end follows the
                // track's rounded corners. The previous clip is restored afterwards.
                using var barClip = RoundedRect(x, y, maxW, h, radius);
                using var oldClip = g.Clip;
                g.SetClip(barClip, System.Drawing.Drawing2D.CombineMode.Intersect);
                // The color comes from SizeToColor at the square-rooted fraction times 100, and
                // the gradient runs from a lighter tint at the top to the full color at the
                // bottom.
                var col = SizeToColor((float)(fraction * 100));
                var colLight = ControlPaint.Light(col, 0.3f);
                var r = new Rectangle(x, y, barW, h);
                using var gradBrush = new System.Drawing.Drawing2D.LinearGradientBrush(
                    new Point(x, y), new Point(x, y + h), colLight, col);
                g.FillRectangle(gradBrush, r);
                g.Clip = oldClip;
            }
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.Default;
        }
    }
}
