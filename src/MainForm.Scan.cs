using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using DiskClaimerExplorer.Native;
using System.Threading;
using System.Windows.Forms;

namespace DiskClaimerExplorer
{
    public partial class MainForm : Form
    {
        // ==================== Scan Control ====================
        private void StartDirectoryScan(string path, string modeNote = "")
        {
            CancelServiceWait(false);
            _scanModeNote = modeNote;
            ClearScope();
            path = ServiceStore.TranslateMappedPath(path, true);
            _scanRootPath = path;
            // Cancel any in-progress scan
            if (_scanHandle != IntPtr.Zero)
            {
                if (!_scanComplete)
                {
                    try { NativeMethods.scanner_cancel(_scanHandle); } catch (EntryPointNotFoundException) { }
                }
                _pollTimer.Stop();
                NativeMethods.scanner_free(_scanHandle);
                _scanHandle = IntPtr.Zero;
            }

            if (_switchOverlay != null && !_switchOverlay.Visible)
                ShowSwitchOverlay(SwitchTitle(path), "Starting folder scan…");
            else
                UpdateSwitchOverlay("Starting folder scan…");
            _scanComplete = false;
            _sizesLoaded = false;
            _pathsVisible = false;
            _userResizedColumns = false;
            _searchSortApplied = false;
            _userPickedSort = false;
            _autoPathsTimer?.Stop(); _autoPathsTimer?.Dispose(); _autoPathsTimer = null;
            _readingSizes = false;
            _lastPartialFilterRebuild = DateTime.MinValue;
            _progressReached100 = false;
            _cleanedBytes = 0;
            _deletedPaths.Clear();
            _filteredRowMap = null;
            _sortColumn = -1;
            _sortAscending = true;
            _renamedNames.Clear();
            _isDirectoryScan = true;
            _directoryScanPath = path;
            _listView.VirtualListSize = 0;

            ShowScanProgress(true);
            _progressBar.Value = 0;
            _progressLabel.Text = "Scanning folder...";
            _stopScanButton.Enabled = true;
            _statusLabel.Text = "Scanning " + path + " ...";
            _itemCountLabel.Text = "";
            _scanButton.Enabled = false;
            _refreshTimer.Stop();
            _statsLabel.Text = "";
            SetBreadcrumb(path.EndsWith("\\") ? path : path + "\\");

            // Select location in combo box
            _suppressLocationChange = true;
            bool found = false;
            for (int i = 0; i < _driveCombo.Items.Count; i++)
            {
                if (string.Equals(_driveCombo.Items[i]?.ToString(), path, StringComparison.OrdinalIgnoreCase))
                {
                    _driveCombo.SelectedIndex = i;
                    found = true;
                    break;
                }
            }
            if (!found)
            {
                _driveCombo.Items.Add(path);
                _driveCombo.SelectedIndex = _driveCombo.Items.Count - 1;
            }
            _suppressLocationChange = false;
            FitLocationComboWidth();

            // Show disk info for drive-letter paths
            if (path.Length >= 2 && path[1] == ':')
                UpdateDiskInfo();
            else
                _freeSpaceLabel.Text = "";

            try
            {
                _scanHandle = NativeMethods.scanner_start_directory(path, (uint)path.Length);
                SyncDllFilter();
                if (_scanHandle == IntPtr.Zero)
                {
                    ShowScanProgress(false);
                    _scanButton.Enabled = true;
                    _statusLabel.Text = $"Cannot scan '{path}' — invalid path.";
                    MessageBox.Show(this, $"Cannot scan '{path}'.\nThe path is empty or invalid.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                _pollTimer.Start();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to start directory scan:\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                _scanButton.Enabled = true;
                ShowScanProgress(false);
            }
        }

        private void BrowseForFolderAndScan()
        {
            using var dlg = new FolderBrowserDialog
            {
                Description = "Browse to a folder, drive or network share — or type / paste a path such as \\\\server\\share",
                ShowNewFolderButton = false,
            };

            // Start the browser where the current scan is — including a network share or a
            // path typed by hand, which the drive-letter items don't otherwise select.
            string current = (_isDirectoryScan && !string.IsNullOrEmpty(_directoryScanPath))
                ? _directoryScanPath
                : _driveCombo.SelectedItem?.ToString() ?? "";
            if (!string.IsNullOrEmpty(current) && current != BrowseItemText)
            {
                if (current.Length == 2 && current[1] == ':') current += "\\";
                try { if (Directory.Exists(current)) dlg.SelectedPath = current; }
                catch { /* not browsable (unmapped drive, etc.) — start at the Desktop */ }
            }

            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            string path = dlg.SelectedPath ?? "";
            if (string.IsNullOrWhiteSpace(path)) return;   // keeps the last good location
            ScanTypedPath(path);
        }

        private void OnLocationChanged(object? sender, EventArgs e)
        {
            if (_suppressLocationChange) return;   // programmatic sync, not a user pick
            // "Browse..." — pick an un-mapped folder; the combo snaps back to the scan being shown
            if ((_driveCombo.SelectedItem?.ToString() ?? "") == BrowseItemText)
            {
                _suppressLocationChange = true;
                if (_lastLocationIndex >= 0 && _lastLocationIndex < _driveCombo.Items.Count)
                    _driveCombo.SelectedIndex = _lastLocationIndex;
                _suppressLocationChange = false;
                BrowseForFolderAndScan();
                return;
            }
            // Changing the location starts a scan of the chosen location, as the user
            // expects from a location combo box.
            _lastLocationIndex = _driveCombo.SelectedIndex;
            OnScanClick(null, EventArgs.Empty);
        }

        private void OnScanClick(object? sender, EventArgs e)
        {
            string selected = _driveCombo.SelectedItem?.ToString() ?? "C:";
            if (selected == BrowseItemText)
            {
                BrowseForFolderAndScan();
                return;
            }
            CancelServiceWait(false);
            bool rescan = sender == _scanButton;       // the Re-scan button, not a location pick
            ShowSwitchOverlay(SwitchTitle(selected, rescan), "Preparing…");

            // Instant results from the background service, wherever it already has this location on
            // disk — works from a normal (non-elevated) account too, with no UAC prompt. Needs no
            // live scan, so Elevate still stays available. A scan-button click re-scans instead.
            if (!rescan && TryLoadServiceSnapshot(selected)) return;
            if (!IsDriveItem(selected))
            {
                // A tracked folder under a drive switches scope in place — no rescan — exactly
                // like a drive that is already indexed.
                if (!rescan && TryEnterScope(selected)) return;
                StartDirectoryScan(selected);
                return;
            }

            char driveLetter = char.ToUpperInvariant(selected[0]);
            string path = $"{driveLetter}:\\";

            // The kind of volume decides how it is scanned.
            var driveClass = ClassifyDrive(driveLetter);
            if (driveClass == DriveClass.Network)
            {
                StartDirectoryScan(path);   // folder walk — scanner_start only reads NTFS volumes
                return;
            }
            if (driveClass != DriveClass.LocalNtfs)
            {
                StartDirectoryScan(path, driveClass == DriveClass.LocalOther
                    ? " — not an NTFS volume, so this is a folder walk (no MFT to read)" : "");
                return;
            }

            // Reading the raw MFT requires administrator rights. Without them, offer the
            // background indexer first — an instant MFT scan with no elevation at all.
            if (!IsElevated())
            {
                if (TryBeginServiceScan(path)) return;

                StartDirectoryScan(path, " — no administrator rights, so this is the slower folder walk (File ▸ Elevate for the instant MFT scan)");
                return;
            }

            _scanModeNote = "";   // a proper MFT scan needs no caveat banner
            if (_scanHandle != IntPtr.Zero)
            {
                if (!_scanComplete)
                {
                    try { NativeMethods.scanner_cancel(_scanHandle); } catch (EntryPointNotFoundException) { }
                }
                _pollTimer.Stop();
                NativeMethods.scanner_free(_scanHandle);
                _scanHandle = IntPtr.Zero;
            }
            _scanRootPath = $"{driveLetter}:\\";
            ClearScope();
            UpdateSwitchOverlay("Opening the volume…");
            _scanComplete = false;
            _sizesLoaded = false;
            _pathsVisible = false;
            _userResizedColumns = false;
            _searchSortApplied = false;
            _userPickedSort = false;
            _autoPathsTimer?.Stop(); _autoPathsTimer?.Dispose(); _autoPathsTimer = null;
            _readingSizes = false;
            _lastPartialFilterRebuild = DateTime.MinValue;
            _progressReached100 = false;
            _cleanedBytes = 0;
            _isDirectoryScan = false;
            _directoryScanPath = null;
            _deletedPaths.Clear();
            _filteredRowMap = null;
            _sortColumn = -1;
            _sortAscending = true;
            _renamedNames.Clear();

            _listView.VirtualListSize = 0;
            ShowScanProgress(true);
            _progressBar.Value = 0;
            _progressLabel.Text = "Starting scan...";
            _stopScanButton.Enabled = true;
            _statusLabel.Text = $"Scanning {driveLetter}:\\ ...";
            _itemCountLabel.Text = "";
            _scanButton.Enabled = false;
            UpdateDiskInfo();
            _refreshTimer.Stop();
            _statsLabel.Text = "";

            // Set breadcrumb to drive root
            SetBreadcrumb($"{driveLetter}:\\");

            try
            {
                _scanHandle = NativeMethods.scanner_start(driveLetter);
                SyncDllFilter();
                if (_scanHandle == IntPtr.Zero)
                {
                    _scanButton.Enabled = true;
                    ShowScanProgress(false);
                    _statusLabel.Text = $"Could not start scan for '{driveLetter}:'.";
                    MessageBox.Show($"Could not start a scan for drive '{driveLetter}:'.\n\n" +
                        "The drive letter was not accepted.",
                        "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                _pollTimer.Start();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to start scan:\n" + ex.Message,
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                _scanButton.Enabled = true;
                ShowScanProgress(false);
            }
        }

        private void OnStopScanClick(object? sender, EventArgs e)
        {
            // Stop a service wait before any live scan is consulted: the wait may have
            // been entered while the request still read back as "in service mode".
            if (_serviceWait is { } svc)
            {
                string waited = svc.Location;
                CancelServiceWait(withdrawRequest: true);
                ShowScanProgress(false);
                _scanButton.Enabled = true;
                SetScanButtonHint("Re-start Scan");
                _statusLabel.Text = "Scan of " + waited + " canceled.";
                return;
            }
            if (_scanHandle == IntPtr.Zero) return;
            try { NativeMethods.scanner_cancel(_scanHandle); } catch (EntryPointNotFoundException) { }
            _stopScanButton.Enabled = false;

            _pollTimer.Stop();
            _scanComplete = true;
            ShowScanProgress(false);
            _scanButton.Enabled = true;
            SetScanButtonHint("Re-start Scan");

            if (_isDirectoryScan) _pathsVisible = true;

            // Populate list with whatever was found. If a filter or type filter is active,
            // build a filtered map; otherwise use direct index mapping.
            bool hasFilter = !string.IsNullOrEmpty(_filterBox.Text.Trim());
            bool hasTypeFilter = _activeTypeFilter != "All";
            if (hasFilter || hasTypeFilter)
            {
                RebuildFilteredMap();
            }
            else
            {
                _filteredRowMap = null;
                _sortColumn = ColSize;
                _sortAscending = false;
            }
            SetColumnSortIcon(_sortColumn, _sortAscending);
            _listView.VirtualListSize = GetVisibleRowCount();
            _listView.Invalidate();
            AutoFitNameColumn();
            UpdateStats();

            NativeMethods.scanner_get_summary(_scanHandle, out ulong files, out ulong dirs, out ulong bytes, out _);
            _statusLabel.Text = $"Scan stopped: {NativeMethods.FormatNumber(files)} files, " +
                                $"{NativeMethods.FormatNumber(dirs)} folders, " +
                                $"{NativeMethods.FormatSize(bytes)} (partial)";
            UpdateEmptyState();
        }

        // ==================== Lazy Path Loading ====================
        private void EnsurePathsLoaded()
        {
            if (_pathsVisible || _scanHandle == IntPtr.Zero || !_scanComplete) return;
            BeginBusy("Loading file paths…");
            try
            {
                int rc = NativeMethods.scanner_read_sizes(_scanHandle);
                if (rc != 0) return;
            }
            catch (EntryPointNotFoundException) { return; }
            finally { EndBusy(); }

            _pathsVisible = true;
            AdjustColumnWidths();
            _listView.Invalidate();
        }

        // ==================== Refresh Timer Tick ====================
        private void OnRefreshTick(object? sender, EventArgs e)
        {
            // Holding off while a button is held keeps the listview from being rebuilt
            // under a cursor that is already pressing it — a rebuild then lands the click
            // on the row that happens to be underneath.
            if (Control.MouseButtons != MouseButtons.None) return;

            // Recent activity anywhere postpones the poll — the drive will be polled again
            // once the user has been still for a couple of seconds.
            if ((DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond) - _lastInteractionMs < 2000) return;
            // Tearing the sorted snapshot from under an open menu or the inline editor
            // leaves the editor pointed at a file that is gone.
            if (_contextMenu.Visible || _renameBox is not null) return;

            var sw = Stopwatch.StartNew();
            DoRefresh(silent: true);
            sw.Stop();

            // Slow the cadence on a big index: eight times the cost of one refresh,
            // kept between 15 seconds and 2 minutes.
            _refreshTimer.Interval = Math.Min(Math.Max((int)sw.ElapsedMilliseconds * 8, 15000), 120000);
        }

        private void DoRefresh(bool silent)
        {
            if (_scanHandle == IntPtr.Zero || !_scanComplete) return;

            try
            {
                int rc = NativeMethods.scanner_refresh(_scanHandle, out uint added, out uint removed, out uint modified);

                if (rc < 0)
                {
                    // Error — e.g. rescan required
                    string err = NativeMethods.GetErrorText(_scanHandle);
                    if (err.Contains("Rescan required", StringComparison.OrdinalIgnoreCase))
                    {
                        // The index is stale; stop polling until the user re-scans.
                        _refreshTimer?.Stop();
                        _statusLabel.Text = "The drive changed too much to track — data may be stale. Press Re-start Scan.";
                        SetScanButtonHint("Re-start Scan");
                        _scanButton.Enabled = true;
                    }
                    else if (err.Contains("change journal", StringComparison.OrdinalIgnoreCase))
                    {
                        // Ordinary for a non-NTFS target: there is no change journal to poll.
                        _refreshTimer?.Stop();
                        _statusLabel.Text = "Live updates aren't available on this volume (it has no NTFS change journal) — use Re-scan to refresh.";
                    }
                    else if (!silent)
                    {
                        _statusLabel.Text = "Refresh failed: " + err;
                    }
                    return;
                }

                if (added + removed + modified > 0)
                {
                    if (removed > 0)
                        _deletedPaths.Clear();   // indices shifted — stale paths would hide real files
                    RebuildFilteredMap();
                    int newCount = GetVisibleRowCount();
                    int oldCount = _listView.VirtualListSize;

                    if (newCount != oldCount)
                    {
                        // This listview is in detail mode, where a changed virtual count
                        // relayouts every row. A polling tick can fire while the user is
                        // mid-click — the relayout then moves rows out from under the
                        // cursor and a click stops registering.
                        _selectionTimer?.Stop();
                        _listView.BeginUpdate();
                        _listView.VirtualListSize = newCount;
                        _listView.EndUpdate();
                    }
                    _listView.Invalidate();
                    UpdateStats();

                    // Reload the paths that were shown before the refresh
                    if (_pathsVisible) { _pathsVisible = false; EnsurePathsLoaded(); }

                    if (added > 0 || removed > 0)
                    {
                        _statusLabel.Text = $"Auto-refresh: +{added} new, -{removed} removed, ~{modified} changed";
                    }
                }
                else if (!silent)
                {
                    _statusLabel.Text = "Refresh: no changes detected";
                }
            }
            catch (EntryPointNotFoundException)
            {
                _refreshTimer.Stop();
                if (!silent) _statusLabel.Text = "Refresh not supported — update scanner_dll.dll";
            }
        }

        // Maps a scanner phase to the flat progress bar: 0..400 enumeration, 450 building
        // the folder tree, 450..900 reading file sizes, 1000 for the final phases. "animate"
        // marks the phases where the bar should creep toward its target instead of jumping.
        internal static (int target, bool animate, string text) DescribeScanPhase(uint phase, ulong processed, ulong total)
        {
            switch (phase)
            {
                case 1:
                    return (0, false, "Opening volume...");
                case 2:  // enumerating the volume
                    return (total > 0 ? (int)(processed * 400 / total) : 0, false,
                            total > 0 ? "Enumerating files...  " + NativeMethods.FormatNumber(processed)
                                                                 + " / " + NativeMethods.FormatNumber(total)
                                      : "Enumerating files...");
                case 4:  // building the folder tree
                    return (450, true, "Building folder tree...");
                case 3:
                    string detail = total > 0
                        ? "  " + NativeMethods.FormatNumber(processed) + " / " + NativeMethods.FormatNumber(total) : "";
                    return (total > 0 ? 450 + (int)(processed * 450 / total) : 450, false,
                            "Reading file sizes..." + detail);
                case 5:  // summing folder sizes
                    return (1000, true, "Calculating folder sizes...");
                case 6:  // sorting the roots
                    return (1000, false, "Sorting results...");
                case 8:  // stopped before finishing
                    return (0, false, "Scan stopped early — results incomplete");
                default:
                    return (0, false, "");
            }
        }

        // Moves the bar toward its target. A non-animated phase jumps straight to its target.
        // An animated phase advances at most 15 units per tick, which spreads a long phase
        // over several seconds. The bar never goes backwards.
        private void AdvanceProgressBar(int target, bool animate)
        {
            int shown = _progressBar.Value;
            int next;
            if (target <= shown)
            {
                next = shown;                 // never go backwards
            }
            else if (animate)
            {
                next = Math.Min(shown + 15, target);
            }
            else
            {
                next = target;
            }
            _progressBar.Value = Math.Min(next, 1000);
        }

        /// <summary>False once the window can no longer show or take input (shutting down,
        /// being disposed, or its native handle is destroyed). A delayed UI callback that
        /// slips past a Timer.Stop() during shutdown can check this and bail out cleanly.
        /// </summary>
        private bool WindowUsable => !_shuttingDown && !IsDisposed && !Disposing && IsHandleCreated;

        private void FocusFilterBox()
        {
            // IsDisposed as well as the handle: this can run while the window is closing,
            // where focusing the control throws.
            if (!WindowUsable || _filterBox == null) return;
            try { _filterBox.Focus(); }
            catch (ObjectDisposedException) { /* window went away between the test and Focus() */ }
        }

        /// <summary>Sizes the Location combo to the width its longest item needs, clamped to
        /// 150–430 px, and gives the dropdown its own, wider width. Width is only assigned when
        /// it actually changes.</summary>
        private void FitLocationComboWidth()
        {
            if (_driveCombo == null || !_driveCombo.ComboBox.IsHandleCreated) return;
            try
            {
                int widest = 0;
                using (var g = _driveCombo.ComboBox.CreateGraphics())
                    foreach (var item in _driveCombo.Items)
                        widest = Math.Max(widest,
                            TextRenderer.MeasureText(g, item?.ToString() ?? "", _driveCombo.ComboBox.Font).Width);
                int chrome = SystemInformation.VerticalScrollBarWidth + 12;   // dropdown scrollbar + arrow, padding
                int width = Math.Min(Math.Max(widest + chrome, 150), 430);
                if (_driveCombo.Width != width) _driveCombo.Width = width;
                // And a wider dropdown when the path itself won't fit the closed combo.
                _driveCombo.ComboBox.DropDownWidth = Math.Min(Math.Max(widest + chrome + SystemInformation.VerticalScrollBarWidth, 350), 800);
            }
            catch { }   // cosmetic only; never let a measuring hiccup affect the scan
        }

        /// <summary>The Filter box takes the toolbar's space that the other items leave free,
        /// between 380 and 560 px. Width is only assigned when it actually changes.</summary>
        private void FitFilterBoxToToolbar()
        {
            if (_fittingFilterBox || _toolStrip == null || _filterBox == null || !_toolStrip.IsHandleCreated) return;
            _fittingFilterBox = true;
            try
            {
                int used = _toolStrip.Padding.Horizontal + _toolStrip.GripRectangle.Width;
                foreach (ToolStripItem item in _toolStrip.Items)
                    if (item != _filterBox && item.Available)
                        used += (item.AutoSize ? item.GetPreferredSize(Size.Empty).Width : item.Width) + item.Margin.Horizontal;
                used += _filterBox.Margin.Horizontal;   // the Filter label is counted among the items above
                int free = _toolStrip.ClientSize.Width - used - 12;   // a little padding at the window edge
                int width = Math.Max(380, Math.Min(free, 560));       // wide enough to read a typed path comfortably
                if (_filterBox.Width != width)
                {
                    _filterBox.Width = width;
                    // Mono 6.8 doesn't move the items after the box otherwise, and drops a layout asked during one
                    _toolStrip.BeginInvoke(new Action(_toolStrip.PerformLayout));
                }
            }
            catch { }   // a fitting hiccup must never disturb the scan
            finally { _fittingFilterBox = false; }
        }

        // ==================== Background service (instant elevated scans) ====================

        /// <summary>Scans <paramref name="location"/> via the service and waits for it. Returns true
        /// when a wait began. False means the service cannot take this job (not installed, not
        /// running, or the request could not be written) and the caller should take the folder
        /// walk — whose banner then says why the MFT scan is not available.</summary>
        private bool TryBeginServiceScan(string location)
        {
            if (IsElevated()) return false;   // elevated: the in-app scan is the fast path already
            string root = location.Length == 2 ? location + "\\" : location;
            if (!IsDriveItem(root) || ClassifyDrive(root[0]) != DriveClass.LocalNtfs) return false;
            if (!ServiceStore.IsServiceInstalled() || !ServiceStore.IsServiceRunning()) return false;

            bool alreadyTracked = ServiceStore.IsLocationTracked(root);
            if (!alreadyTracked && !ServiceStore.WriteScanRequest(root)) return false;

            BeginServiceWait(root, requested: !alreadyTracked);
            return true;
        }

        /// <summary>
        /// Puts the GUI into its waiting state: it shows progress (the service publishes phases)
        /// but holds no scan handle and loads files from the snapshot exactly once. The wait ends
        /// when the snapshot lands, when the service reports an error, or when the service stops.
        /// </summary>
        private void BeginServiceWait(string root, bool requested)
        {
            CancelServiceWait(false);
            if (_scanHandle != IntPtr.Zero)
            {
                if (!_scanComplete)
                {
                    try { NativeMethods.scanner_cancel(_scanHandle); } catch (EntryPointNotFoundException) { }
                }
                _pollTimer.Stop();
                NativeMethods.scanner_free(_scanHandle);
                _scanHandle = IntPtr.Zero;
            }
            _scanComplete = false;
            _refreshTimer.Stop();
            _autoPathsTimer?.Stop(); _autoPathsTimer?.Dispose(); _autoPathsTimer = null;
            _selectionTimer?.Stop();
            _deletedPaths.Clear();
            _filteredRowMap = null;
            _renamedNames.Clear();
            _sortColumn = -1;
            _sortAscending = true;
            _listView.VirtualListSize = 0;
            _itemCountLabel.Text = "";
            _statsLabel.Text = "";
            _scanRootPath = root;
            _isDirectoryScan = false;
            _directoryScanPath = null;
            _scanModeNote = "";
            ClearScope();
            SetBreadcrumb(root);
            SelectLocationInCombo(root);
            UpdateDiskInfo();

            ShowScanProgress(true);
            _progressBar.Value = 0;
            _progressBar.Style = ProgressBarStyle.Marquee;
            _progressLabel.Text = requested ? "Asking the background service to scan..."
                                            : "Waiting for the background index...";
            if (!_switchOverlay.Visible)
                ShowSwitchOverlay(SwitchTitle(root), _progressLabel.Text);
            else
                UpdateSwitchOverlay(_progressLabel.Text);
            _statusLabel.Text = requested
                ? "Scanning " + root + " through the background indexing service (instant MFT scan, no administrator prompt)..."
                : "The background service is still building its index of " + root + " — it appears here the moment it is ready.";
            _stopScanButton.Enabled = true;
            _scanButton.Enabled = false;

            _serviceWait = new ServiceWait
            {
                Location = root,
                SnapshotPath = ServiceStore.SnapshotPathFor(root),
                Requested = requested,
                StartedUtc = DateTime.UtcNow,
                LastServiceCheckUtc = DateTime.UtcNow,
                LastProgressUtc = DateTime.UtcNow,
            };
            if (_serviceWaitTimer is null)
            {
                _serviceWaitTimer = new System.Windows.Forms.Timer { Interval = 700 };
                _serviceWaitTimer.Tick += OnServiceWaitTick;
            }
            _serviceWaitTimer.Start();
        }

        private void OnServiceWaitTick(object? sender, EventArgs e)
        {
            var wait = _serviceWait;
            if (wait is null) { _serviceWaitTimer?.Stop(); return; }
            var waited = DateTime.UtcNow - wait.StartedUtc;

            // 1. The snapshot is the answer for this location — and it is ONLY an answer once it
            //    was written after this wait began. A leftover snapshot from an earlier run of the
            //    same location must not finish a new scan.
            try
            {
                if (File.Exists(wait.SnapshotPath) &&
                    File.GetLastWriteTimeUtc(wait.SnapshotPath) >= wait.StartedUtc.AddSeconds(-15))
                {
                    EndServiceWait();
                    if (TryLoadSnapshotFile(wait.SnapshotPath, wait.Location))
                    {
                        _statusLabel.Text = _statusLabel.Text.Replace("Loaded instantly from the background index", "Scanned by the background indexing service");
                        return;
                    }
                    FailServiceWait(wait, "its index file could not be read");
                    return;
                }
            }
            catch { /* raced with the writer — check again next tick */ }

            // 2. Live progress from the service's status file.
            LocationStatus? status = null;
            try { status = ServiceStore.LoadStatus()?.Locations.FirstOrDefault(l => ServiceStore.PathsEqual(l.Path, wait.Location)); }
            catch { /* partially written — check again next tick */ }

            if (status is not null)
            {
                if ((status.State.StartsWith("Error", StringComparison.OrdinalIgnoreCase) ||
                     status.State.StartsWith("Cancel", StringComparison.OrdinalIgnoreCase) ||
                     status.State.StartsWith("Unreachable", StringComparison.OrdinalIgnoreCase)) &&
                    waited > TimeSpan.FromSeconds(5))
                {
                    FailServiceWait(wait, status.State);
                    return;
                }
                if (status.ScanPhase > 0)
                {
                    wait.LastProgressUtc = DateTime.UtcNow;
                    var (target, animate, text) = DescribeScanPhase(status.ScanPhase, status.ScanProcessed, status.ScanTotal);
                    if (_progressBar.Style != ProgressBarStyle.Continuous)
                        _progressBar.Style = ProgressBarStyle.Continuous;
                    AdvanceProgressBar(target, animate);
                    if (text.Length > 0) _progressLabel.Text = text;
                    _statusLabel.Text = _progressLabel.Text + " — " + wait.Location + " via the background indexing service";
                    UpdateSwitchOverlay(_progressLabel.Text + " (background service)", target);
                }
                else if (status.State.StartsWith("Scanning", StringComparison.OrdinalIgnoreCase) ||
                         status.State.StartsWith("Saving", StringComparison.OrdinalIgnoreCase) ||
                         status.State.StartsWith("Loading", StringComparison.OrdinalIgnoreCase))
                {
                    wait.LastProgressUtc = DateTime.UtcNow;   // working, just not on an NTFS scan just now
                    _progressLabel.Text = status.State;
                    UpdateSwitchOverlay(status.State + " (background service)");
                }
            }

            // 3. Silence for too long means the service never started on this location. Every
            //    5 seconds the wait also checks that the service still runs and that the request
            //    is still pending.
            if (DateTime.UtcNow - wait.LastProgressUtc > TimeSpan.FromSeconds(20))
            {
                FailServiceWait(wait, wait.Requested ? "the indexing service has not started on it" : "its index is not ready yet");
                return;
            }
            if ((DateTime.UtcNow - wait.LastServiceCheckUtc).TotalSeconds >= 5)
            {
                wait.LastServiceCheckUtc = DateTime.UtcNow;
                if (!ServiceStore.IsServiceRunning())
                {
                    FailServiceWait(wait, "the background indexing service stopped");
                    return;
                }
                // A request the service removed without publishing a snapshot was dropped —
                // use the service's own reason when it gave one.
                if (wait.Requested && waited > TimeSpan.FromSeconds(5) && !File.Exists(ServiceStore.RequestPathFor(wait.Location)))
                {
                    FailServiceWait(wait, status?.State is { Length: > 0 } stateReason ? status.State : "the service dropped the request");
                    return;
                }
            }

            if (waited > TimeSpan.FromMinutes(20))
                FailServiceWait(wait, "it took too long");
        }

        private void FailServiceWait(ServiceWait wait, string reason)
        {
            EndServiceWait();
            if (wait.Requested) ServiceStore.CancelScanRequest(wait.Location);   // don't leave an unserved approval behind
            AppLog("Service scan of " + wait.Location + " failed: " + reason);
            // The ordinary fallback: a normal in-app scan whose banner explains the outcome.
            StartDirectoryScan(wait.Location, " — the background service could not scan this volume (" + reason + "), so this is the slower folder walk");
        }

        private void EndServiceWait()
        {
            _serviceWaitTimer?.Stop();
            _serviceWait = null;
            _progressBar.Style = ProgressBarStyle.Continuous;
        }

        private void CancelServiceWait(bool withdrawRequest)
        {
            var wait = _serviceWait;
            if (wait is null) return;
            EndServiceWait();
            if (withdrawRequest && wait.Requested) ServiceStore.CancelScanRequest(wait.Location);
        }

        /// <summary>Pushes the active folder scope to the DLL so its filtering matches what is on
        /// screen. No-op once the DLL is known not to export it.</summary>
        private void PushFilterScope()
        {
            if (_scanHandle == IntPtr.Zero || !_dllFilterScopeSupported) return;
            try { NativeMethods.SetFilterScope(_scanHandle, _scopePath ?? ""); }
            catch (EntryPointNotFoundException) { _dllFilterScopeSupported = false; AppLog("scanner_dll.dll predates scanner_set_filter_scope — filtering a scoped view stays on the app side."); }
        }

        private void SyncDllFilter()
        {
            if (_scanHandle == IntPtr.Zero) return;
            PushFilterScope();
            string filterText = _filterBox.Text.Trim();
            bool hasFilter = !string.IsNullOrEmpty(filterText);
            bool hasTypeFilter = _activeTypeFilter != "All";

            if (!hasFilter && !hasTypeFilter)
            {
                _wildcardFilter = "";
                NativeMethods.SetFilter(_scanHandle, "");
                return;
            }

            // Wildcard: extract a hint for the DLL (literal for '*', no-op for '?')
            if (hasFilter && (filterText.Contains('*') || filterText.Contains('?')))
            {
                string hint = ExtractFilterHint(filterText);
                NativeMethods.SetFilter(_scanHandle, string.IsNullOrEmpty(hint) ? "*" : hint);
                _wildcardFilter = filterText;
                return;
            }

            // Path pattern (has \ only, no extension wildcard): match filenames only —
            // the path is applied post-scan.
            if (hasFilter && IsPathPattern(filterText))
            {
                _wildcardFilter = filterText;           // path applied post-scan
                NativeMethods.SetFilter(_scanHandle, "*");
                return;
            }

            // Plain text filter: filenames only — path excluded by default
            if (hasFilter)
            {
                _wildcardFilter = "";
                NativeMethods.SetFilter(_scanHandle, filterText);
                return;
            }

            // Type filter only: the DLL matches every name
            _wildcardFilter = "";
            NativeMethods.SetFilter(_scanHandle, "*");
        }

    }
}
