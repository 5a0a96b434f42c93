/*
 * Moves the view around an already-loaded scan index and builds the filtered, sorted list of rows
 * that the list view shows. A location request goes through NavigateToLocation. That call either
 * scopes the current search to a folder while keeping its filters, walks the loaded tree through
 * GoToBreadcrumbPath and NavigateToPath, or starts a new scan through ScanLocation.
 * RecordNavigation keeps the back and forward stacks. NavigateBack and NavigateForward set
 * _suppressHistoryRecord while they move, so their own moves are not recorded a second time.
 * RebuildFilteredMap turns the deleted-path set, the wildcard and type filters, the scope folder
 * and the sort column into _filteredRowMap, a list of scanner row indices; a null map means
 * display index equals scanner index. ToScannerIndex and ToDisplayIndex convert between the two
 * index spaces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace DiskClaimerExplorer
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Turns an absolute path into a location inside the loaded tree and selects it there,
        /// leaving the scope or starting a new directory scan when the path lies outside what is
        /// loaded.
        /// </summary>
        private void GoToBreadcrumbPath(string targetPath)
        {
            // Nothing can be found without a loaded scan, so empty paths and a zero handle stop
            // here.
            if (string.IsNullOrEmpty(targetPath) || _scanHandle == IntPtr.Zero) return;

            // Removes the long-path prefix and trailing separators so the path compares equal to
            // the stored roots whether or not either has a trailing separator.
            var target = StripNtPrefix(targetPath).TrimEnd(Sep);

            // In a finished search view, a successful scope move keeps the active filters, so the
            // plain tree walk below is skipped.
            if (IsSearchView && _scanComplete && ScopeToKeepingFilters(target)) return;

            // Appending Sep before the StartsWith test means a scope of "D:\work" does not count
            // "D:\workshop" as inside it.
            if (_scopePath != null && !target.Equals(_scopePath, StringComparison.OrdinalIgnoreCase) &&
                !target.StartsWith(_scopePath + Sep, StringComparison.OrdinalIgnoreCase))
                ExitScope();

            // For a scan that is not a directory scan, the full path goes to NavigateToPath
            // unchanged, and its parts are matched against rows starting at depth 0.
            if (!_isDirectoryScan)
            {
                NavigateToPath(target);
                return;
            }

            // A null directory-scan root becomes an empty string. That empty string only counts as
            // a real root when EmptyIsRoot is true.
            var root = StripNtPrefix(_directoryScanPath ?? "").TrimEnd(Sep);
            // The target is inside the tree when it equals the root or lies under root plus Sep.
            // An empty root is accepted only in EmptyIsRoot mode.
            var insideDirectoryTree = (root.Length > 0 || EmptyIsRoot) &&
                (string.Equals(target, root, StringComparison.OrdinalIgnoreCase) ||
                 target.StartsWith(root + Sep, StringComparison.OrdinalIgnoreCase));

            // A target outside the scanned folder cannot be reached in the current rows, so a new
            // directory scan is started at the target.
            if (!insideDirectoryTree)
            {
                StartDirectoryScan(target.Length == 0 && EmptyIsRoot ? Sep.ToString() : target);   // the root "/" trims to ""
                return;
            }

            // The tree's top row is named after the scanned folder's last segment, so the target
            // is rewritten relative to it. With Sep as '\', root "D:\work\proj" and target
            // "D:\work\proj\src\a" give folderName "proj" and remainder "src\a", and the walk goes
            // to "proj\src\a". A target equal to the root gives just "proj".
            var lastSlash = root.LastIndexOf(Sep);
            var folderName = lastSlash >= 0 ? root.Substring(lastSlash + 1) : root;
            var remainder = target.Length > root.Length ? target.Substring(root.Length + 1) : "";
            NavigateToPath(remainder.Length > 0 ? folderName + Sep + remainder : folderName);
        }

        /// <summary>
        /// Records a move to newLocation in the history. Re-entering the current location only
        /// refreshes the buttons.
        /// </summary>
        private void RecordNavigation(string newLocation)
        {
            if (string.IsNullOrEmpty(newLocation)) return;
            // Both sides are normalised by PathsEqual, so "C:\Work\" and "c:\work" count as the
            // same place and add no history entry.
            if (!string.IsNullOrEmpty(_currentLocation) && PathsEqual(_currentLocation, newLocation))
            {
                UpdateNavButtons();
                return;
            }

            // Back and Forward set _suppressHistoryRecord and adjust the stacks themselves. The
            // very first location also has nothing to push.
            if (!_suppressHistoryRecord && !string.IsNullOrEmpty(_currentLocation))
            {
                _backHistory.Add(_currentLocation);
                // The back stack holds at most 100 entries; when a push makes it 101, the oldest
                // entry is dropped.
                if (_backHistory.Count > 100)
                    _backHistory.RemoveAt(0);
                // Any new move that is not a Back or Forward step makes the forward entries
                // unreachable, so they are cleared.
                _forwardHistory.Clear();
            }

            _currentLocation = newLocation;
            UpdateNavButtons();
        }

        /// <summary>
        /// Returns the parent of a location, or null when there is none. A null result disables the
        /// Up button and makes NavigateUp do nothing.
        /// </summary>
        private static string? GetParentLocation(string location)
        {
            if (string.IsNullOrEmpty(location)) return null;
            // After the prefix is stripped and trailing backslashes are trimmed, "C:\work\a\"
            // becomes "C:\work\a", and its parent is "C:\work".
            var trimmed = StripNtPrefix(location).TrimEnd('\\');
            if (trimmed.Length == 0) return null;
            // Any exception from Path.GetDirectoryName is treated as having no parent.
            try
            {
                var parent = Path.GetDirectoryName(trimmed);
                return string.IsNullOrEmpty(parent) ? null : parent;
            }
            catch { return null; }
        }

        private void UpdateNavButtons()
        {
            // The buttons may not exist yet while the form is being built, so the method returns
            // early until they do.
            if (_backButton == null) return;
            _backButton.Enabled = _backHistory.Count > 0;
            _forwardButton.Enabled = _forwardHistory.Count > 0;
            _upButton.Enabled = GetParentLocation(_currentLocation) != null;
        }

        /// True when `loc` is the loaded scan root or one of its descendants.
        private bool LocationInCurrentTree(string loc)
        {
            // Without a loaded scan or a known root, no location counts as part of the tree.
            if (_scanHandle == IntPtr.Zero || string.IsNullOrEmpty(_scanRootPath)) return false;
            var p = StripNtPrefix(loc).TrimEnd(Sep);
            var root = StripNtPrefix(_scanRootPath).TrimEnd(Sep);
            // An empty root or empty path only makes sense in EmptyIsRoot mode, where the root "/"
            // trims to "" and "/x" still matches through the root-plus-Sep test below.
            if (!EmptyIsRoot && (root.Length == 0 || p.Length == 0)) return false;
            return p.Equals(root, StringComparison.OrdinalIgnoreCase) ||
                   p.StartsWith(root + Sep, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Handles a location chosen in the combo box, the history or the Up button. A location
        /// inside a finished scan is shown from the loaded rows; any other location, or any
        /// location while the scan is still running, triggers ScanLocation.
        /// </summary>
        private void NavigateToLocation(string loc)
        {
            if (string.IsNullOrEmpty(loc)) return;

            if (LocationInCurrentTree(loc) && _scanComplete)
            {
                // If a search filter is active, scope to the clicked folder
                // while keeping the filter, instead of navigating the unfiltered tree.
                if (IsSearchView && ScopeToKeepingFilters(loc)) return;

                // Scoping failed, for example because the folder row was not found, so the search
                // filters are dropped and the plain tree is walked instead.
                if (IsSearchView)
                    ResetToTreeView();
                // GoToBreadcrumbPath checks _scanComplete again, and it also exits a scope that
                // does not contain loc.
                GoToBreadcrumbPath(StripNtPrefix(loc).TrimEnd('\\'));
                return;
            }
            ScanLocation(loc);
        }

        // Keep the current search filter but move the view into `folder` (a row of the
        // already-scanned index). This clears no filter, so the tree stays filtered.
        private bool ScopeToKeepingFilters(string folder)
        {
            // Returns true only when the view was moved into folder with the filters kept. On
            // false, callers fall back to their own navigation.
            if (_scanHandle == IntPtr.Zero || !_scanComplete) return false;

            var trimmed = StripNtPrefix(folder).TrimEnd(Sep);
            // Only folders inside the loaded tree can be scoped to, without a rescan.
            if (!LocationInCurrentTree(trimmed)) return false;

            var root = StripNtPrefix(_scanRootPath ?? "").TrimEnd(Sep);
            // At the root, the scope is simply removed and the whole filtered tree is shown again.
            bool atRoot = trimmed.Equals(root, StringComparison.OrdinalIgnoreCase);

            // BeginBusy is paired with EndBusy in the finally block, so the early false return
            // also ends the busy state.
            BeginBusy("Moving to " + (atRoot ? _scanRootPath : trimmed) + "…");
            try
            {
                if (atRoot)
                {
                    ClearScope();
                }
                else
                {
                    // Rebuild the filter from the unscoped set.
                    NativeMethods.SetFilter(_scanHandle, "");
                    // The native filter was reset just above, and the scope is cleared here, so
                    // the lookup that follows runs against the unscoped row set.
                    ClearScope();
                    PushFilterScope();
                    // The overlay text only appears when paths are not yet visible, because the
                    // row lookup by path needs the path data loaded first.
                    if (!_pathsVisible) UpdateSwitchOverlay("Preparing file paths…");
                    EnsurePathsLoaded();

                    UpdateSwitchOverlay("Locating the folder…");
                    // If the folder row cannot be found or read, the filter is reapplied so the
                    // view is not left without a filter, and false lets the caller fall back.
                    int row = FindRowByPath(trimmed, true);
                    if (row < 0 || NativeMethods.scanner_get_row(_scanHandle, (uint)row, out var fr) != 0)
                    {
                        ApplyEffectiveFilterCore();
                        return false;
                    }

                    // The scope is the folder's path plus its depth and size, taken from its row.
                    // The scope test and the statistics use them later.
                    _scopePath = trimmed;
                    _scopeBaseDepth = fr.Depth;
                    _scopeSize = fr.Size;
                }

                UpdateSwitchOverlay("Applying the filter…");
                ApplyEffectiveFilterCore();    // rows are valid after the reload

                // At the root, the user-supplied root string is shown; otherwise the trimmed
                // folder path is shown.
                string shown = atRoot ? (_scanRootPath ?? trimmed) : trimmed;
                SelectLocationInCombo(shown);
                // The breadcrumb is always given a trailing backslash, so "D:\work" is shown as
                // "D:\work\".
                SetBreadcrumb(shown.EndsWith("\\") ? shown : shown + "\\");
                UpdateStats();
                HideSwitchOverlay();
                UpdateEmptyState();

                // The status text names the text filter when there is one. Otherwise it names the
                // type filter in lower case, so "Images" reads "images only".
                string filterInfo = _filterBox.Text.Trim().Length > 0 ? "filter \"" + _filterBox.Text.Trim() + "\""
                                                                      : _activeTypeFilter.ToLowerInvariant() + " only";
                _statusLabel.Text = atRoot
                    ? $"Showing all of {shown} from the loaded index — {filterInfo} kept."
                    : $"Showing {trimmed} from the loaded index — no rescan needed, {filterInfo} kept.";
                return true;
            }
            finally { EndBusy(); }
        }

        /// <summary>
        /// Clears every search filter, the deleted-path hiding and the sort, then shows all scanner
        /// rows in their native order.
        /// </summary>
        private void ResetToTreeView()
        {
            if (_scanHandle == IntPtr.Zero) return;
            _filterTimer?.Stop();
            // The handler is detached while the text is cleared so that the programmatic change
            // does not start a filter pass; it is reattached right after.
            _filterBox.TextChanged -= OnFilterChanged;
            _filterBox.Text = "";
            _wildcardFilter = "";
            _filterBox.TextChanged += OnFilterChanged;
            // The same detach and reattach keeps setting index 0 ("All") from firing the
            // type-filter handler.
            _typeFilterCombo.SelectedIndexChanged -= OnTypeFilterChanged;
            _typeFilterCombo.SelectedIndex = 0;
            _activeTypeFilter = "All";
            _typeFilterCombo.SelectedIndexChanged += OnTypeFilterChanged;
            NativeMethods.SetFilter(_scanHandle, "");
            _selectionTimer?.Stop();
            _hoveredRowIndex = -1;
            _deletedPaths.Clear();
            // A null map makes display and scanner indices identical again.
            _filteredRowMap = null;
            _sortColumn = -1;
            _sortAscending = true;
            _searchSortApplied = false;
            SetColumnSortIcon(-1, true);
            AdjustColumnWidths();
            _listView.SelectedIndices.Clear();
            // The items are cleared with virtual mode switched off, then virtual mode is restored
            // before the list size is set.
            _listView.VirtualMode = false;
            _listView.Items.Clear();
            _listView.VirtualMode = true;
            // With no map, the list shows every scanner row, so the virtual size is the full row
            // count.
            var count = (int)NativeMethods.scanner_get_row_count(_scanHandle);
            _listView.VirtualListSize = count;
            _itemCountLabel.Text = NativeMethods.FormatNumber((ulong)count) + " items";
        }

        /// <summary>
        /// Selects location in the combo box, adding it if it is missing, and starts a scan of it
        /// through the normal scan-button path.
        /// </summary>
        private void ScanLocation(string location)
        {
            int idx = -1;
            // The match ignores case, so "c:\" reuses an existing "C:\" entry instead of adding a
            // duplicate.
            for (int i = 0; i < _driveCombo.Items.Count; i++)
            {
                if (string.Equals(_driveCombo.Items[i]?.ToString(), location, StringComparison.OrdinalIgnoreCase))
                {
                    idx = i;
                    break;
                }
            }

            // The flag is set around the programmatic selection so the combo's change handler
            // ignores it; the scan is started explicitly below.
            _suppressLocationChange = true;
            if (idx >= 0)
            {
                _driveCombo.SelectedIndex = idx;
            }
            else
            {
                _driveCombo.Items.Add(location);
                _driveCombo.SelectedIndex = _driveCombo.Items.Count - 1;
            }
            _suppressLocationChange = false;
            FitLocationComboWidth();

            OnScanClick(null, EventArgs.Empty);
        }

        /// <summary>
        /// Pops the newest back entry and pushes the current location onto the forward stack before
        /// moving.
        /// </summary>
        private void NavigateBack()
        {
            if (_backHistory.Count == 0) return;
            var dest = _backHistory[^1];
            _backHistory.RemoveAt(_backHistory.Count - 1);
            if (!string.IsNullOrEmpty(_currentLocation))
                _forwardHistory.Add(_currentLocation);
            // Suppression stops RecordNavigation from pushing again and from clearing the forward
            // stack during this move. The finally block resets it even if navigation throws.
            _suppressHistoryRecord = true;
            try { NavigateToLocation(dest); }
            finally { _suppressHistoryRecord = false; UpdateNavButtons(); }
        }

        /// <summary>
        /// Mirror of NavigateBack: the newest forward entry is popped and the current location is
        /// pushed onto the back stack.
        /// </summary>
        private void NavigateForward()
        {
            if (_forwardHistory.Count == 0) return;
            var dest = _forwardHistory[^1];
            _forwardHistory.RemoveAt(_forwardHistory.Count - 1);
            if (!string.IsNullOrEmpty(_currentLocation))
                _backHistory.Add(_currentLocation);
            _suppressHistoryRecord = true;
            try { NavigateToLocation(dest); }
            finally { _suppressHistoryRecord = false; UpdateNavButtons(); }
        }

        /// <summary>
        /// Moves to the parent of the current location through the same path as any other location
        /// request.
        /// </summary>
        private void NavigateUp()
        {
            var parent = GetParentLocation(_currentLocation);
            if (parent == null) return;
            // A bare "X:" would mean the current directory on that drive, so a backslash is added
            // to name the drive root.
            if (parent.Length == 2 && parent[1] == ':')
                parent += "\\";
            NavigateToLocation(parent);
        }

        private void OnBreadcrumbMouseMove(object? sender, MouseEventArgs e)
        {
            // The panel is repainted and the cursor changed only when the hovered segment changes,
            // not on every mouse move.
            int segIndex = BreadcrumbHitTest(e.X);
            if (segIndex != _breadcrumbHoverIndex)
            {
                _breadcrumbHoverIndex = segIndex;
                _breadcrumbPanel.Cursor = segIndex >= 0 ? Cursors.Hand : Cursors.Default;
                _breadcrumbPanel.Invalidate();
            }
        }

        private void OnBreadcrumbMouseLeave(object? sender, EventArgs e)
        {
            // Leaving the panel clears the hover highlight, but only when a segment was actually
            // highlighted.
            if (_breadcrumbHoverIndex >= 0)
            {
                _breadcrumbHoverIndex = -1;
                _breadcrumbPanel.Cursor = Cursors.Default;
                _breadcrumbPanel.Invalidate();
            }
        }

        /// <summary>
        /// Returns the index of the first segment whose range x1 to x2 contains mouseX, with x1
        /// included and x2 excluded. Returns -1 when no segment does.
        /// </summary>
        private int BreadcrumbHitTest(int mouseX)
        {
            for (int i = 0; i < _breadcrumbSegments.Count; i++)
            {
                var (_, _, x1, x2, _) = _breadcrumbSegments[i];
                if (mouseX >= x1 && mouseX < x2)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Removes a leading "\\?\" of four characters, compared ordinally. "\\?\C:\a" becomes
        /// "C:\a", and "\\?\UNC\srv\x" becomes "UNC\srv\x".
        /// </summary>
        private static string StripNtPrefix(string path)
        {
            if (path.StartsWith("\\\\?\\", StringComparison.Ordinal))
                return path.Substring(4);
            return path;
        }

        /// <summary>
        /// Equality that ignores the long-path prefix, trailing backslashes and case.
        /// "\\?\c:\work\" equals "C:\Work".
        /// </summary>
        private static bool PathsEqual(string a, string b)
        {
            var s1 = StripNtPrefix(a).TrimEnd('\\');
            var s2 = StripNtPrefix(b).TrimEnd('\\');
            return string.Equals(s1, s2, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Walks the flat row list one path part at a time and expands each collapsed folder on the
        /// way, so the next part's rows exist. The final part is then selected and scrolled into
        /// view.
        /// </summary>
        private void NavigateToPath(string targetPath)
        {
            // && binds tighter than ||, so an empty path passes this check only when EmptyIsRoot
            // is true.
            if (_scanHandle == IntPtr.Zero || targetPath == null || targetPath.Length == 0 && !EmptyIsRoot) return;
            EnsurePathsLoaded();

            var target = StripNtPrefix(targetPath).TrimEnd('\\');
            var parts = PathParts(target, Sep);
            // A path with no parts names nothing, so the walk does not start.
            if (parts.Length == 0) return;

            DebugLog($"NavigateToPath: target=[{targetPath}] clean=[{target}] parts={parts.Length}");

            // Rows are in tree order, with a folder's children right after it, so each level's
            // search starts just past the row found for the level above.
            uint searchFrom = 0;

            for (int depth = 0; depth < parts.Length; depth++)
            {
                var name = parts[depth];
                bool isLast = (depth == parts.Length - 1);
                bool found = false;

                // The count is read again at each depth because each expansion inserts rows.
                uint count = NativeMethods.scanner_get_row_count(_scanHandle);
                for (uint i = searchFrom; i < count; i++)
                {
                    if (NativeMethods.scanner_get_row(_scanHandle, i, out var row) != 0) continue;
                    // A row shallower than the current depth means the search has left the
                    // parent's subtree. The first row examined does not stop the search.
                    if (row.Depth < (uint)depth && i > searchFrom) break;

                    if (row.Depth == (uint)depth)
                    {
                        // Trailing separators are trimmed from row names so a root row such as
                        // "C:\" matches the part "C:".
                        var rowName = NativeMethods.GetFfiString(row.NamePtr, row.NameLen).TrimEnd(Sep);
                        if (!string.Equals(rowName, name, StringComparison.OrdinalIgnoreCase)) continue;

                        // Verify the full path matches (not just the name at this depth)
                        var rowPath = NativeMethods.GetFfiString(row.FullPathPtr, row.FullPathLen);
                        if (!string.IsNullOrEmpty(rowPath))
                        {
                            var rowNorm = StripNtPrefix(rowPath).TrimEnd('\\');
                            // Checking that the row's full path ends with the parts joined so far
                            // rejects a same-named folder under a different parent. Row
                            // "D:\x\proj\src" passes for parts "proj","src".
                            var expectedPrefix = string.Join(Sep.ToString(), parts, 0, depth + 1);
                            if (!rowNorm.EndsWith(expectedPrefix, StringComparison.OrdinalIgnoreCase)) continue;
                        }

                        DebugLog($"  Step {depth}: found [{rowName}] at row {i}");
                        if (isLast)
                        {
                            // The last part may be a file or a folder; either way it is selected,
                            // not expanded.
                            SelectAndScrollToRow(i, row);
                            return;
                        }

                        // Only collapsed folders that have children are expanded, and the list
                        // view is refreshed because rows after this one have shifted.
                        if (row.IsDirectory != 0 && row.HasChildren != 0 && row.IsExpanded == 0)
                        {
                            NativeMethods.scanner_expand(_scanHandle, i);
                            UpdateListView();
                            DebugLog($"  Expanded row {i}");
                        }

                        searchFrom = i + 1;
                        found = true;
                        break;
                    }
                }

                // As a fallback when the name search at this depth fails, every row's full path is
                // compared with the parts joined so far.
                if (!found && !isLast)
                {
                    var partialPath = string.Join(Sep.ToString(), parts, 0, depth + 1);
                    count = NativeMethods.scanner_get_row_count(_scanHandle);
                    for (uint i = 0; i < count; i++)
                    {
                        if (NativeMethods.scanner_get_row(_scanHandle, i, out var row) != 0) continue;
                        if (!PathsEqual(NativeMethods.GetFfiString(row.FullPathPtr, row.FullPathLen), partialPath)) continue;

                        if (row.IsDirectory != 0 && row.HasChildren != 0 && row.IsExpanded == 0)
                        {
                            NativeMethods.scanner_expand(_scanHandle, i);
                            UpdateListView();
                        }
                        searchFrom = i + 1;
                        found = true;
                        break;
                    }
                }

                // A missing folder part stops the walk and reports which part failed and at what
                // depth.
                if (!found && !isLast)
                {
                    _statusLabel.Text = $"Cannot navigate to: {parts[depth]} (depth {depth})";
                    DebugLog($"  FAILED at step {depth}: [{parts[depth]}]");
                    return;
                }
            }

            // This is reached only when the final part was not found: earlier failures and a
            // successful match both return before it.
            _statusLabel.Text = "Path not found: " + target;
        }

        private void SelectAndScrollToRow(uint scannerIndex, FfiRow row)
        {
            // A row that the current filter hides has no display index, so nothing is selected.
            int viewIndex = ToDisplayIndex(scannerIndex);
            if (viewIndex < 0) return;
            // Expansions change the number of visible rows, so the virtual size is refreshed
            // before the list is indexed.
            _listView.VirtualListSize = GetVisibleRowCount();
            _listView.SelectedIndices.Clear();
            _listView.Items[viewIndex].Selected = true;
            _listView.Items[viewIndex].Focused = true;
            _listView.EnsureVisible(viewIndex);

            var fullPath = NativeMethods.GetFfiString(row.FullPathPtr, row.FullPathLen);
            SetBreadcrumb(fullPath);
            _statusLabel.Text = "Navigated to: " + StripNtPrefix(fullPath);
        }

        /// <summary>
        /// When DebugEnabled is set, appends a line stamped with the time to a log file under the
        /// local application data folder. Any I/O exception is swallowed so logging cannot
        /// interrupt navigation.
        /// </summary>
        private static void DebugLog(string msg)
        {
            if (!DebugEnabled) return;
            try
            {
                var dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ClaimDisk");
                Directory.CreateDirectory(dir);
                var path = Path.Combine(dir, "claimdisk-debug.log");
                File.AppendAllText(path, $"[{DateTime.Now:HH:mm:ss.fff}] {msg}{Environment.NewLine}");
            }
            catch { }
        }

        /// <summary>
        /// With a map, an in-range display index is looked up in it; any other index is returned
        /// unchanged as a scanner index.
        /// </summary>
        private uint ToScannerIndex(int displayIndex)
        {
            if (_filteredRowMap != null && displayIndex >= 0 && displayIndex < _filteredRowMap.Count)
                return _filteredRowMap[displayIndex];
            return (uint)displayIndex;
        }

        /// <summary>
        /// Searches the map linearly for the row. It returns -1 when the row is filtered out, and
        /// returns the row index itself when there is no map.
        /// </summary>
        private int ToDisplayIndex(uint scannerIndex)
        {
            if (_filteredRowMap == null)
                return (int)scannerIndex;
            return _filteredRowMap.IndexOf(scannerIndex);
        }

        /// <summary>
        /// Turns a simple name wildcard into a case-insensitive regex that must match the whole
        /// name. "*.log" becomes "^.*\.log$", which matches "a.log" but not "a.log.bak". Returns
        /// null for an empty pattern.
        /// </summary>
        private static System.Text.RegularExpressions.Regex? WildcardToRegex(string pattern)
        {
            if (string.IsNullOrEmpty(pattern)) return null;
            // Regex.Escape turns '*' into "\*" and '?' into "\?", and only those escaped forms are
            // turned back into wildcard syntax.
            string escaped = System.Text.RegularExpressions.Regex.Escape(pattern)
                .Replace(@"\*", ".*")
                .Replace(@"\?", ".");
            return new System.Text.RegularExpressions.Regex(
                "^" + escaped + "$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                System.Text.RegularExpressions.RegexOptions.Compiled);
        }

        // A filter that contains a path separator is matched against the full path.
        private static bool IsPathPattern(string? pattern)
            => !string.IsNullOrEmpty(pattern) && (pattern.Contains('\\') || pattern.Contains('/'));

        // Path-aware wildcard for paths like "work/**/foo*" or "D:\work\foma*.txt":
        // '/' matches a literal '\', '*' spans any chars (including '\'), '?' any single char.
        // A bare subfolder name without '*'/'?' matches that folder and everything beneath it.
        private static System.Text.RegularExpressions.Regex? WildcardToPathRegex(string pattern)
        {
            if (string.IsNullOrEmpty(pattern)) return null;
            // Both separator characters are normalised to Sep before escaping, so '/' and '\' are
            // written the same way.
            string norm = pattern.Replace(OtherSep, Sep);
            string escaped = System.Text.RegularExpressions.Regex.Escape(norm)
                .Replace(@"\*", ".*")
                .Replace(@"\?", ".");
            bool hasWildcard = norm.Contains('*') || norm.Contains('?');
            // Only a drive-letter path, or a "/" path in EmptyIsRoot mode, is anchored at the
            // start. A relative pattern may match anywhere in a full path.
            bool isAbsolute = norm.Length >= 3 && char.IsLetter(norm[0]) && norm[1] == ':' && norm[2] == '\\' || EmptyIsRoot && norm.StartsWith("/");
            // "work\*.txt" gets a "$" and must end in ".txt", while "D:\work\foo*" has none and
            // also matches paths below the matched folder.
            bool requireEnd = hasWildcard && !norm.EndsWith("*");   // a trailing '*' lets it continue below
            string rx = (isAbsolute ? "^" : "") + escaped + (requireEnd ? "$" : "");
            return new System.Text.RegularExpressions.Regex(rx,
                System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                System.Text.RegularExpressions.RegexOptions.Compiled);
        }

        // Longest literal chunk of a pattern's file-name segment.
        private static string ExtractFilterHint(string pattern)
        {
            var name = pattern;
            int lastSep = Math.Max(name.LastIndexOf('\\'), name.LastIndexOf('/'));
            if (lastSep >= 0) name = name.Substring(lastSep + 1);         // last path segment
            string best = "";
            int i = 0;
            while (i < name.Length)
            {
                if (name[i] == '*' || name[i] == '?') { i++; continue; }
                int start = i;
                while (i < name.Length && name[i] != '*' && name[i] != '?') i++;
                var chunk = name.Substring(start, i - start);
                // The strict > keeps the first chunk when two chunks have the same length.
                if (chunk.Length > best.Length) best = chunk;
            }
            return best;
        }

        /// <summary>
        /// Builds _filteredRowMap, the scanner indices to display. Each row is tested in this
        /// order: deleted paths, the path or name pattern, the type filter, then the scope. The
        /// result is then sorted if a sort column is set.
        /// </summary>
        private void RebuildFilteredMap()
        {
            // Any rebuild marks the usage scale for recomputation, because the set of visible rows
            // may change.
            _usageScaleDirty = true;
            bool hasWildcard = !string.IsNullOrEmpty(_wildcardFilter);
            bool hasTypeFilter = _activeTypeFilter != "All";

            // With no filter, no sort, no scope and no deletions, a null map shows every row in
            // native order.
            if (_deletedPaths.Count == 0 && _sortColumn < 0 && !hasWildcard && !hasTypeFilter && _scopePath == null) { _filteredRowMap = null; return; }

            bool pathFilter = hasWildcard && IsPathPattern(_wildcardFilter);
            if (pathFilter) EnsurePathsLoaded();            // the filter needs the path column

            // If path data is still not loaded, the map is empty on purpose and the status says
            // why. This way rows are not reported as misses against a missing path column.
            if (pathFilter && !_pathsVisible)
            {
                // Paths weren't loaded — don't wrongly report a miss.
                // Wait for a reliable match.
                string step = _scanComplete
                    ? "Path filter: no path data yet — click Load File Paths"
                    : "Path filter active — paths will load when the scan completes";
                AppLog(step);
                _statusLabel.Text = step;
                _filteredRowMap = new List<uint>();
                return;
            }

            // A pattern with no '*'/'?' is a prefix: it matches that exact
            // folder/file and every item beneath it, and a relative one does so under any folder.
            // Wildcards without a trailing '*' stay end-anchored, so a bare file-name filter
            // can't scoop up the folder's contents.
            bool isFolderPrefix = pathFilter && !_wildcardFilter!.Contains('*') && !_wildcardFilter.Contains('?');
            // The folder prefix is normalised for matching, so "work/proj/" becomes "work" Sep
            // "proj".
            string prefixNorm = isFolderPrefix
                ? _wildcardFilter!.Replace(OtherSep, Sep).TrimEnd(Sep)
                : "";
            bool relativePrefix = isFolderPrefix && !Path.IsPathRooted(prefixNorm);
            // A regex is built only for patterns with wildcards; plain folder prefixes are
            // compared directly below.
            var wildcardRegex = hasWildcard && !isFolderPrefix
                ? (pathFilter ? WildcardToPathRegex(_wildcardFilter!) : WildcardToRegex(_wildcardFilter!))
                : null;
            uint totalRows = NativeMethods.scanner_get_row_count(_scanHandle);
            int pathMatches = 0;    // rows whose path matched the filter (pre-type-filter)
            string samplePath = ""; // first visited path — shown when nothing matched
            var filtered = new List<uint>();
            // One buffer of 4096 rows is reused across batches.
            var batch = new FfiRow[4096];

            // Walk the rows in batches
            for (uint scanIdx = 0; scanIdx < totalRows; scanIdx += 4096)
            {
                // scanner_get_rows returns how many rows it filled, which is fewer than 4096 on
                // the last batch.
                uint batchCount = NativeMethods.scanner_get_rows(_scanHandle, scanIdx, 4096, batch);
                for (uint i = 0; i < batchCount; i++)
                {
                    // The scanner index is the batch start plus the offset within the batch.
                    uint row = scanIdx + i;
                    var r = batch[i];

                    // A deleted path hides the row itself and everything under it. Appending Sep
                    // keeps "D:\a\b" from hiding "D:\a\bc".
                    if (_deletedPaths.Count > 0)
                    {
                        var rowPath = StripNtPrefix(NativeMethods.GetFfiString(r.FullPathPtr, r.FullPathLen)).TrimEnd('\\');
                        if (!string.IsNullOrEmpty(rowPath))
                        {
                            bool del = false;
                            foreach (var deletedPath in _deletedPaths)
                            {
                                if (string.IsNullOrEmpty(deletedPath)) continue;
                                if (string.Equals(rowPath, deletedPath, StringComparison.OrdinalIgnoreCase) ||
                                    rowPath.StartsWith(deletedPath + Sep, StringComparison.OrdinalIgnoreCase))
                                { del = true; break; }
                            }
                            if (del) continue;
                        }
                    }

                    // The name is fetched lazily and shared between the name-pattern match and the
                    // type filters, so it is read at most once per row.
                    string? nameStr = null;

                    if (isFolderPrefix)
                    {
                        var full = StripNtPrefix(NativeMethods.GetFfiString(r.FullPathPtr, r.FullPathLen)).TrimEnd('\\');
                        // Preview rename: match against the path with the staged (unapplied)
                        // name so the filter reflects it before Apply.
                        if (_renamedNames.TryGetValue(r.MftIndex, out var prevName))
                        {
                            var parentDir = Path.GetDirectoryName(full);
                            if (parentDir != null) full = Path.Combine(parentDir, prevName);
                        }
                        // The first non-empty path is recorded before the match test, so the
                        // diagnostic can show an example even when nothing matches.
                        if (string.IsNullOrEmpty(samplePath) && !string.IsNullOrEmpty(full)) samplePath = full;
                        if (string.IsNullOrEmpty(full)) continue;
                        // A relative prefix such as "proj\src" matches paths ending in Sep plus
                        // "proj\src" and paths containing Sep plus "proj\src" plus Sep.
                        // "D:\a\proj\src\x.cs" passes; "D:\a\myproj\src" does not. An absolute
                        // prefix must equal the path or start it, followed by Sep.
                        if (relativePrefix
                            ? !full.EndsWith(Sep + prefixNorm, StringComparison.OrdinalIgnoreCase) &&
                              full.IndexOf(Sep + prefixNorm + Sep, StringComparison.OrdinalIgnoreCase) < 0
                            : !full.Equals(prefixNorm, StringComparison.OrdinalIgnoreCase) &&
                              !full.StartsWith(prefixNorm + Sep, StringComparison.OrdinalIgnoreCase))
                            continue;
                        pathMatches++;
                    }
                    else if (wildcardRegex != null)
                    {
                        if (pathFilter)
                        {
                            var full = StripNtPrefix(NativeMethods.GetFfiString(r.FullPathPtr, r.FullPathLen)).TrimEnd('\\');
                            if (_renamedNames.TryGetValue(r.MftIndex, out var prevName))
                            {
                                var parentDir = Path.GetDirectoryName(full);
                                if (parentDir != null) full = Path.Combine(parentDir, prevName);
                            }
                            if (string.IsNullOrEmpty(samplePath) && !string.IsNullOrEmpty(full)) samplePath = full;
                            if (string.IsNullOrEmpty(full) || !wildcardRegex.IsMatch(full)) continue;
                            pathMatches++;
                        }
                        else
                        {
                            // A name-only pattern is matched against the staged rename when one
                            // exists, so the filter reflects the new name before it is applied.
                            nameStr = _renamedNames.TryGetValue(r.MftIndex, out var rn)
                                ? rn : NativeMethods.GetFfiString(r.NamePtr, r.NameLen);
                            if (!wildcardRegex.IsMatch(nameStr)) continue;
                        }
                    }

                    // A type value with no matching case below leaves the row in.
                    if (hasTypeFilter)
                    {
                        bool isDir = r.IsDirectory != 0;
                        switch (_activeTypeFilter)
                        {
                            // The extension groups below drop folders. Each then compares
                            // Path.GetExtension of the name, which includes the dot as in ".pdf",
                            // with its extension set.
                            case "Folders Only":  if (!isDir) continue; break;
                            case "Files Only":    if (isDir) continue; break;
                            case "Documents":
                                if (isDir) continue;
                                nameStr ??= _renamedNames.TryGetValue(r.MftIndex, out var rnN) ? rnN : NativeMethods.GetFfiString(r.NamePtr, r.NameLen);
                                if (!DocumentExtensions.Contains(Path.GetExtension(nameStr))) continue;
                                break;
                            case "Email":
                                if (isDir) continue;
                                nameStr ??= _renamedNames.TryGetValue(r.MftIndex, out var rnE) ? rnE : NativeMethods.GetFfiString(r.NamePtr, r.NameLen);
                                if (!EmailExtensions.Contains(Path.GetExtension(nameStr))) continue;
                                break;
                            case "Images":
                                if (isDir) continue;
                                nameStr ??= _renamedNames.TryGetValue(r.MftIndex, out var rnI) ? rnI : NativeMethods.GetFfiString(r.NamePtr, r.NameLen);
                                if (!ImageExtensions.Contains(Path.GetExtension(nameStr))) continue;
                                break;
                            case "Videos":
                                if (isDir) continue;
                                nameStr ??= _renamedNames.TryGetValue(r.MftIndex, out var rnV) ? rnV : NativeMethods.GetFfiString(r.NamePtr, r.NameLen);
                                if (!VideoExtensions.Contains(Path.GetExtension(nameStr))) continue;
                                break;
                            case "Audio":
                                if (isDir) continue;
                                nameStr ??= _renamedNames.TryGetValue(r.MftIndex, out var rnA) ? rnA : NativeMethods.GetFfiString(r.NamePtr, r.NameLen);
                                if (!AudioExtensions.Contains(Path.GetExtension(nameStr))) continue;
                                break;
                            case "Archives":
                                if (isDir) continue;
                                nameStr ??= _renamedNames.TryGetValue(r.MftIndex, out var rnR) ? rnR : NativeMethods.GetFfiString(r.NamePtr, r.NameLen);
                                if (!ArchiveExtensions.Contains(Path.GetExtension(nameStr))) continue;
                                break;
                            case "Executables":
                                if (isDir) continue;
                                nameStr ??= _renamedNames.TryGetValue(r.MftIndex, out var rnX) ? rnX : NativeMethods.GetFfiString(r.NamePtr, r.NameLen);
                                if (!ExecutableExtensions.Contains(Path.GetExtension(nameStr))) continue;
                                break;
                        }
                    }
                    // Scoped: keep only the scoped folder and its descendants
                    // (applied last, so it can't be bypassed by the type/pattern paths above).
                    if (_scopePath != null && !RowInScope(r)) continue;
                    filtered.Add(row);
                }
            }

            // Sort by the user-selected column.
            if (_sortColumn >= 0)
            {
                // Any search or filter gives flat results that are sorted directly; otherwise the
                // tree order is kept by SortSiblings.
                if (hasWildcard || hasTypeFilter || !string.IsNullOrEmpty(_filterBox.Text))
                {
                    // Flat filter/search results: sort on the column you clicked.
                    filtered.Sort((a, b) =>
                    {
                        // Rows are looked up again by scanner index for each comparison.
                        NativeMethods.scanner_get_row(_scanHandle, a, out var ra);
                        NativeMethods.scanner_get_row(_scanHandle, b, out var rb);
                        int cmp = CompareRows(ra, rb);
                        return _sortAscending ? cmp : -cmp;
                    });
                }
                else
                {
                    // Full tree: depth-first recursion — children render beneath their
                    // parent and are sorted on the same column within that parent.
                    var sorted = new List<uint>();
                    SortSiblings(filtered, 0, filtered.Count, sorted);
                    filtered = sorted;
                }
            }

            // A path filter always writes a count of rows scanned and matched, with a sample path
            // or the reason paths are missing, to the log and the status bar.
            if (pathFilter)
            {
                string sampleHint = string.IsNullOrEmpty(samplePath)
                    ? (_scanComplete ? "no path data yet — click Load File Paths" : "paths will load when the scan completes")
                    : "e.g. '" + samplePath + "'";
                string diag = $"Path filter '{_wildcardFilter}': scanned {totalRows}, matched {pathMatches} — {sampleHint}";
                AppLog(diag);
                _statusLabel.Text = diag;
            }

            // The map is assigned only once it is complete.
            _filteredRowMap = filtered;
        }

        /// <summary>
        /// Sorts rows[start..end), a stretch in tree order, by moving each sibling together with
        /// its subtree. It appends the result to result.
        /// </summary>
        private void SortSiblings(List<uint> rows, int start, int end, List<uint> result)
        {
            if (start >= end) return;

            // Find the depth of the first row in this range
            NativeMethods.scanner_get_row(_scanHandle, rows[start], out var firstRow);
            // The first row's depth sets the sibling level for this range.
            uint siblingDepth = firstRow.Depth;

            var groups = new List<(int groupStart, int groupEnd)>();

            // Scan through rows, collecting groups of rows at the same depth
            int i = start;
            while (i < end)
            {
                NativeMethods.scanner_get_row(_scanHandle, rows[i], out var row);
                // Each row at the sibling depth opens a group that runs over the following deeper
                // rows, which are its subtree.
                if (row.Depth == siblingDepth)
                {
                    int groupStart = i;
                    i++;
                    while (i < end)
                    {
                        NativeMethods.scanner_get_row(_scanHandle, rows[i], out var child);
                        if (child.Depth <= siblingDepth) break;
                        i++;
                    }
                    groups.Add((groupStart, i));
                }
                else
                {
                    // A row that is not at the sibling depth and not inside a group is appended at
                    // once, so it comes before every sorted group of this range.
                    result.Add(rows[i]);
                    i++;
                }
            }

            // Groups are ordered by their head rows, and the sort direction is applied here
            // because CompareRows always compares in ascending order.
            groups.Sort((a, b) =>
            {
                NativeMethods.scanner_get_row(_scanHandle, rows[a.groupStart], out var ra);
                NativeMethods.scanner_get_row(_scanHandle, rows[b.groupStart], out var rb);
                int cmp = CompareRows(ra, rb);
                return _sortAscending ? cmp : -cmp;
            });

            // Emit sorted groups, recursively sorting their children
            foreach (var (groupStart, groupEnd) in groups)
            {
                // Each head is emitted before its subtree, and the subtree is sorted recursively
                // without the head.
                result.Add(rows[groupStart]);
                if (groupEnd > groupStart + 1)
                    SortSiblings(rows, groupStart + 1, groupEnd, result);
            }
        }

        /// <summary>
        /// Compares two rows in ascending order on the current sort column, using staged renames
        /// for names and paths. An unknown column compares as equal.
        /// </summary>
        private int CompareRows(FfiRow ra, FfiRow rb)
        {
            switch (_sortColumn)
            {
                case ColName:
                    string rna = _renamedNames.TryGetValue(ra.MftIndex, out var renA) ? renA : NativeMethods.GetFfiString(ra.NamePtr, ra.NameLen);
                    string rnb = _renamedNames.TryGetValue(rb.MftIndex, out var renB) ? renB : NativeMethods.GetFfiString(rb.NamePtr, rb.NameLen);
                    return string.Compare(rna, rnb, StringComparison.OrdinalIgnoreCase);
                case ColSize:
                case ColUsage:
                case ColPercent:
                {
                    // All three key on the row's size.
                    return ra.Size.CompareTo(rb.Size);
                }
                case ColPath:
                {
                    var fullA = StripNtPrefix(NativeMethods.GetFfiString(ra.FullPathPtr, ra.FullPathLen));
                    var fullB = StripNtPrefix(NativeMethods.GetFfiString(rb.FullPathPtr, rb.FullPathLen));
                    // Swap in renamed filename
                    if (_renamedNames.TryGetValue(ra.MftIndex, out var renPA))
                        fullA = Path.Combine(Path.GetDirectoryName(fullA) ?? "", renPA);
                    if (_renamedNames.TryGetValue(rb.MftIndex, out var renPB))
                        fullB = Path.Combine(Path.GetDirectoryName(fullB) ?? "", renPB);
                    return string.Compare(fullA, fullB, StringComparison.OrdinalIgnoreCase);
                }
                case ColDate:
                    return ra.ModifiedTime.CompareTo(rb.ModifiedTime);
                case ColType:
                {
                    string na, nb;
                    na = _renamedNames.TryGetValue(ra.MftIndex, out var n1) ? n1 : NativeMethods.GetFfiString(ra.NamePtr, ra.NameLen);
                    nb = _renamedNames.TryGetValue(rb.MftIndex, out var n2) ? n2 : NativeMethods.GetFfiString(rb.NamePtr, rb.NameLen);
                    string extA = GetExtensionLabel(na, ra.IsDirectory != 0);
                    string extB = GetExtensionLabel(nb, rb.IsDirectory != 0);
                    int cmp = string.Compare(extA, extB, StringComparison.OrdinalIgnoreCase);
                    if (cmp != 0) return cmp;
                    // Rows of the same type are ordered largest first. Because the caller negates
                    // the result for descending order, a descending type sort puts the smallest of
                    // each type first.
                    return rb.Size.CompareTo(ra.Size);
                }
                default: return 0;
            }
        }

        /// <summary>
        /// The map's count applies whenever a map exists; otherwise every scanner row is visible,
        /// and none are visible without a scan.
        /// </summary>
        private int GetVisibleRowCount()
        {
            if (_filteredRowMap != null) return _filteredRowMap.Count;
            if (_scanHandle == IntPtr.Zero) return 0;
            return (int)NativeMethods.scanner_get_row_count(_scanHandle);
        }
    }
}
