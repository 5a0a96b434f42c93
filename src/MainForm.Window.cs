/*
 * Runs the main window's startup, shutdown, zoom, folder scoping, location-switch overlay, busy
 * header strip and breadcrumb bar. OnLoad loads the license and trial state and selects C:, then
 * queues a callback that shows the overlay and picks a source: a service snapshot, an elevated
 * scan, a service scan, or a folder walk. TryEnterScope, ExitScope, DisplayDepth, RowInScope and
 * UpdateEmptyState all share the scope fields (_scopePath, _scopeBaseDepth, _scopeSize). BeginBusy
 * and EndBusy nest through a depth counter, so every BeginBusy needs a matching EndBusy.
 * SetBreadcrumb builds the segments, and the paint handler fills in their hit areas, so click
 * hit-testing depends on a paint having happened since the last rebuild.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DiskClaimerExplorer
{
    public partial class MainForm : Form
    {
        protected override void OnLoad(EventArgs e)
        {
            Program.StartupLog("MainForm: OnLoad");
            base.OnLoad(e);

            SyncTypeListSize();

            // Reduce flicker
            typeof(ListView).GetProperty("DoubleBuffered",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                ?.SetValue(_listView, true);

            // License: load the cached verdict first, then (re)validate it if stale.
            LicenseManager.Load();

            // Local trial
            TrialManager.Load();
            // The returned value is not awaited, so OnLoad carries on at once.
            TrialManager.PingIfDueAsync();

            // The cached license verdict is shown right away. The continuation below refreshes the
            // display after revalidation finishes.
            UpdateLicenseUi();
            // ContinueWith runs whatever the task's outcome, and by default off the UI thread, so
            // the refresh is marshalled with BeginInvoke. The empty catch absorbs the exception
            // BeginInvoke throws if the window handle is already gone.
            _ = LicenseManager.RevalidateIfDueAsync().ContinueWith(_ =>
            {
                try { BeginInvoke(new Action(UpdateLicenseUi)); } catch { }
            });

            // If the combo has no "C:\" entry, the selection stays as it was, and the startup
            // callback falls back to "C:\" on its own.
            SelectDrive('C');

            // Load last scan result if available for instant result on first show.
            // Let the form paint first, then start the scan, so the busy overlay
            // does not hold up the initial repaint.
            BeginInvoke(new Action(() =>
            {
                // The queued callback runs after the current message has been handled, so it
                // checks WindowUsable before touching any control.
                if (!WindowUsable)
                    return;

                // With nothing selected, for example when no C: entry exists, startup still
                // targets "C:\".
                string startupLoc = _driveCombo.SelectedItem?.ToString() ?? "C:\\";

                // Show the drive overlay now, before the possibly-slow snapshot
                // load, and keep it up while a scan runs.
                ShowSwitchOverlay(SwitchTitle(startupLoc, false), "Preparing…");

                // When a snapshot loads, the callback ends here. The toolbar fitting and trial
                // reminder further down run only on the scan paths.
                if (TryLoadServiceSnapshot(startupLoc))
                {
                    FocusFilterBox();
                    return;
                }

                // Sources are tried in a fixed order: an elevated process scans directly, then an
                // installed service is asked to scan, and otherwise the user is prompted.
                if (IsElevated())
                {
                    OnScanClick(null, EventArgs.Empty);
                }
                else if (ServiceStore.IsServiceInstalled())
                {
                    if (!TryBeginServiceScan(startupLoc))
                    {
                        // The reason is chosen by whether the service is running. It is appended
                        // to the status so the user knows why the slower walk was used.
                        string why = ServiceStore.IsServiceRunning()
                            ? "the indexing service could not be asked to scan"
                            : "the indexing service is installed but not running " +
                              "(start it under File ▸ Service Settings)";
                        // The folder walk starts on the same location the overlay announced.
                        StartDirectoryScan(startupLoc, " — " + why + ", so this is the slower folder walk");
                    }
                }
                else
                {
                    // Neither elevated nor served by the service, so the choice of how to scan is
                    // left to the user.
                    PromptElevateOrContinueUnelevated();
                }

                // Blinking caret in the (initially empty) filter box
                FocusFilterBox();

                // Fit the filter to its placement region in the toolbar.
                if (!WindowUsable)
                    return;
                // WindowUsable is checked again at this point because the scan start sits between
                // the two checks.
                FitFilterBoxToToolbar();

                // Trial reminder — shown last so it never competes with the scan.
                MaybeShowTrialReminder();
            }));
        }

        /// <summary>When a trial reminder is due, show it and open the license
        /// section if the user asks to.</summary>
        private void MaybeShowTrialReminder()
        {
            // Nothing is shown on a window being torn down or when no reminder is due.
            if (IsDisposed || Disposing || !TrialManager.ReminderDue)
                return;

            // The reminder is marked before the dialog opens, so it counts as given however the
            // dialog is closed.
            TrialManager.MarkReminded();
            using TrialReminderDialog dlg = new TrialReminderDialog(Icon);
            // Only a Retry result opens the license section. Any other result just closes the
            // reminder.
            if (dlg.ShowDialog(this) == DialogResult.Retry)
                OnMenuAboutLicense(null, EventArgs.Empty);
        }

        /// <summary>
        /// Builds the combo text from the letter, so 'C' gives "C:\". It compares the item's
        /// ToString exactly, so the match is case-sensitive.
        /// </summary>
        private void SelectDrive(char letter)
        {
            string target = letter + ":\\";
            for (int i = 0; i < _driveCombo.Items.Count; i++)
            {
                if (_driveCombo.Items[i]?.ToString() == target)
                {
                    // The flag is true only around the assignment, which marks this selection
                    // change as programmatic rather than a user pick.
                    _suppressLocationChange = true;
                    _driveCombo.SelectedIndex = i;
                    _suppressLocationChange = false;
                    break;
                }
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Set before the base call, so handlers raised during closing already see the shutdown
            // state.
            _shuttingDown = true;
            base.OnFormClosing(e);
            // Timers are stopped before the scanner handle is freed, so no tick can reach freed
            // native data. The null-conditional ones may never have been created.
            _pollTimer.Stop();
            _refreshTimer.Stop();
            _filterTimer?.Stop();
            _selectionTimer?.Stop();
            _autoPathsTimer?.Stop();
            CancelServiceWait(false);
            // The handle is freed once and zeroed, so every IntPtr.Zero check in this class
            // afterwards treats the form as having no scan.
            if (_scanHandle != IntPtr.Zero)
            {
                NativeMethods.scanner_free(_scanHandle);
                _scanHandle = IntPtr.Zero;
            }

            // Shell icon cleanup runs last, after everything that could draw has stopped.
            ShellIcons.Cleanup();
        }

        /// <summary>
        /// A wParam of 1 keeps the cue text visible while the box has focus, which matters because
        /// startup puts focus in the filter box. Reading Handle creates the control's handle if it
        /// does not exist yet.
        /// </summary>
        internal static void SetCueText(TextBox textBox, string cueText)
        {
            SendMessage(textBox.Handle, EM_SETCUEBANNER, 1, cueText);
        }

        // ==================== App Icon ====================
        private static Icon CreateAppIcon()
        {
            // Draws a 32×32 pie-chart icon: an offset shadow, a gray disc, three coloured slices,
            // an outline and a highlight arc.
            using (Bitmap bmp = new(32, 32))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.Clear(Color.Transparent);

                    // The disc spans pixels 3 to 29. The shadow is shifted by (1,2), so it ends at
                    // 30 and 31 and still fits inside 32.
                    const int x = 3, y = 3, s = 26;

                    using (SolidBrush shadow = new(Color.FromArgb(40, 0, 0, 0)))
                    {
                        g.FillEllipse(shadow, x + 1, y + 2, s, s);
                        using SolidBrush grayBg = new(Color.FromArgb(224, 224, 224));
                        g.FillEllipse(grayBg, x, y, s, s);

                        Rectangle rect = new(x, y, s, s);
                        using SolidBrush blue = new(Color.FromArgb(30, 136, 229));
                        // GDI+ angles run clockwise from the positive x-axis, so -90 is straight
                        // up. Blue covers -90 to 110, cyan 110 to 180 and orange 180 to 216, which
                        // leaves 216 to 270 showing the gray disc.
                        g.FillPie(blue, rect, -90, 200);
                        using SolidBrush cyan = new(Color.FromArgb(0, 172, 193));
                        g.FillPie(cyan, rect, 110, 70);
                        using SolidBrush orange = new(Color.FromArgb(255, 152, 0));
                        g.FillPie(orange, rect, 180, 36);

                        using Pen gray = new(Color.FromArgb(80, 66, 66, 66), 0.8f);
                        g.DrawEllipse(gray, x, y, s, s);
                        using Pen shine = new(Color.FromArgb(60, 255, 255, 255), 1.5f);
                        g.DrawArc(shine, x + 2, y + 2, s - 4, s - 4, 200, 70);

                        // The icon is made while the bitmap and graphics are still alive. All the
                        // using blocks dispose their objects after this return.
                        return ShellIcons.IconFromBitmapNoLeak(bmp);
                    }
                }
            }
        }

        /// <summary>
        /// Zoom scales the list font.
        /// </summary>
        private void ApplyZoom(float zoom)
        {
            // Rounds to one decimal and then clamps, so 1.26 becomes 1.3, 2.4 becomes 2.0 and 0.5
            // becomes 0.7.
            zoom = (float)Math.Round(zoom, 1);
            zoom = Math.Min(Math.Max(zoom, 0.7f), 2.0f);
            // An unchanged zoom returns early. Repeated wheel steps at a limit then leave the
            // fonts and column widths alone.
            if (Math.Abs(zoom - _zoom) < 0.01f) return;
            _zoom = zoom;

            // The font replaced is disposed unless it is the one inherited from the parent.
            var oldFont = _listView.Font;
            // The base size is 9 pt scaled by the zoom, so 1.3 gives 11.7 pt.
            _listView.Font = new Font("Segoe UI", 9f * _zoom);
            if (oldFont != _listView.Parent?.Font) oldFont.Dispose();
            // Cleared so the width passes that follow treat the columns as not sized by the user.
            _userResizedColumns = false;
            AdjustColumnWidths();
            AutoFitNameColumn();
            _listView.Invalidate();
            // The percentage is the rounded zoom times 100, so 1.3 shows "Zoom 130%".
            _statusLabel.Text = $"Zoom {(int)Math.Round(_zoom * 100)}%  (Ctrl + mouse wheel; Ctrl 0 resets)";
        }

        /// <summary>Depth below the focused folder when scoped, else absolute.</summary>
        private int DisplayDepth(uint depth)
        {
            // While scoped, depth is measured from the scope folder's own depth. With a base of 3,
            // a row at depth 5 shows as 2, and Math.Max keeps any shallower row at 0.
            return _scopePath != null ? Math.Max(0, (int)(depth - _scopeBaseDepth)) : (int)depth;
        }

        private void ClearScope()
        {
            // A null _scopePath means unscoped. All three fields are reset together so none keeps
            // a stale value from the old folder.
            _scopePath = null;
            _scopeBaseDepth = 0;
            _scopeSize = 0;
        }

        /// <summary>Row is the scope folder itself or anything under it.</summary>
        private bool RowInScope(FfiRow r)
        {
            // The stripped full path has its trailing backslash removed before comparing. A row
            // with no path is never in scope.
            string path = StripNtPrefix(NativeMethods.GetFfiString(r.FullPathPtr, r.FullPathLen)).TrimEnd('\\');
            if (path.Length == 0)
                return false;
            // The added backslash stops "C:\Foo" from matching "C:\FooBar". Only the folder itself
            // or paths below it pass.
            return path.Equals(_scopePath, StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(_scopePath + Sep, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Locate a row by full path on the scanner queue: walks down from the
        /// root by matching each component at the right depth, expanding the
        /// folders on the way. For a directory scan the path is rebased onto the
        /// scan root's own name.
        /// </summary>
        private int FindRowByPath(string targetPath, bool expandTarget)
        {
            // With no scanner there is nothing to search, so -1 is returned.
            if (_scanHandle == IntPtr.Zero)
                return -1;

            string target = StripNtPrefix(targetPath).TrimEnd(Sep);

            // Rebasing example: with a scan root of "D:\Work\Proj" and a target of
            // "D:\Work\Proj\src", nameOnly is "Proj" and rest is "src", so the search runs on
            // "Proj\src". A target outside the root returns -1.
            if (_isDirectoryScan && !string.IsNullOrEmpty(_directoryScanPath))
            {
                string root = StripNtPrefix(_directoryScanPath).TrimEnd(Sep);
                if (!target.Equals(root, StringComparison.OrdinalIgnoreCase) &&
                    !target.StartsWith(root + Sep, StringComparison.OrdinalIgnoreCase))
                    return -1;
                int lastSep = root.LastIndexOf(Sep);
                string nameOnly = lastSep >= 0 ? root.Substring(lastSep + 1) : root;
                string rest = target.Length > root.Length ? target.Substring(root.Length + 1) : "";
                target = rest.Length > 0 ? nameOnly + Sep + rest : nameOnly;
            }

            // For a drive scan, "C:\Users\Bob" splits into "C:", "Users" and "Bob". Component n is
            // looked for among rows at depth n.
            string[] components = PathParts(target, Sep);
            if (components.Length == 0)
                return -1;

            // searchStart moves just past each matched parent, so each level searches only the
            // rows after it.
            uint searchStart = 0;
            for (int level = 0; level < components.Length; level++)
            {
                bool isTarget = level == components.Length - 1;
                int foundIndex = -1;
                // The count is re-read on every level, because the expansion on the level before
                // adds rows.
                uint count = NativeMethods.scanner_get_row_count(_scanHandle);
                for (uint i = searchStart; i < count; i++)
                {
                    // A row that cannot be read (nonzero result) is skipped, not treated as a
                    // miss.
                    if (NativeMethods.scanner_get_row(_scanHandle, i, out FfiRow r) != 0)
                        continue;
                    // Once past the first row, a row shallower than this level means the parent's
                    // block has ended without a match, so the search stops.
                    if (r.Depth < level && i > searchStart)
                        break; // left the region of the previous component
                    // Only rows at exactly this depth are compared. Deeper descendants of sibling
                    // folders are skipped.
                    if (r.Depth != level)
                        continue;

                    // Names are compared case-insensitively, with a trailing backslash trimmed, so
                    // a root row named "C:\" matches "C:".
                    string name = NativeMethods.GetFfiString(r.NamePtr, r.NameLen).TrimEnd(Sep);
                    if (!string.Equals(name, components[level], StringComparison.OrdinalIgnoreCase))
                        continue;

                    // The full-path suffix check rejects a same-named folder reached through a
                    // different parent. Rows with an empty full path skip this check.
                    string fullPath = StripNtPrefix(NativeMethods.GetFfiString(r.FullPathPtr, r.FullPathLen)).TrimEnd('\\');
                    if (fullPath.Length > 0 && !fullPath.EndsWith(string.Join(Sep.ToString(), components, 0, level + 1), StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Intermediate folders are always expanded so their children become rows to
                    // search. The target is expanded only when expandTarget is set. Only
                    // unexpanded directories with children are expanded.
                    if ((!isTarget || expandTarget) && r.IsDirectory != 0 && r.HasChildren != 0 && r.IsExpanded == 0)
                        NativeMethods.scanner_expand(_scanHandle, i);

                    foundIndex = (int)i;
                    break;
                }

                if (foundIndex < 0)
                    return -1;
                if (isTarget)
                    return foundIndex;

                // The next component is looked for right after the matched folder, where its newly
                // expanded children are listed.
                searchStart = (uint)foundIndex + 1;
            }

            return -1;
        }

        /// <summary>
        /// Make <paramref name="folderPath"/> the current location using the
        /// indexed tree we already have — no scan at all. Returns false when the
        /// path is outside the loaded tree, so the caller can fall back to
        /// navigating by path instead.
        /// </summary>
        private bool TryEnterScope(string folderPath)
        {
            // Scoping works only on a completed scan with a live handle. Otherwise the caller
            // falls back to navigating by path.
            if (_scanHandle == IntPtr.Zero || !_scanComplete)
                return false;

            string path = StripNtPrefix(folderPath).TrimEnd(Sep);

            if (!LocationInCurrentTree(path))
                return false;

            // The root itself → just leave any scope.
            string root = StripNtPrefix(_scanRootPath ?? "").TrimEnd(Sep);
            // Asking for the scan root returns true after leaving any scope. ExitScope does
            // nothing if no scope was active.
            if (path.Equals(root, StringComparison.OrdinalIgnoreCase))
            {
                HideSwitchOverlay();
                ExitScope();
                return true;
            }

            // A search view scopes while keeping its filters, handled by ScopeToKeepingFilters.
            if (IsSearchView)
                return ScopeToKeepingFilters(path);

            // EndBusy in the finally block pairs with this call on every exit, including the early
            // false returns.
            BeginBusy("Opening " + path + " from the loaded index…");
            try
            {
                // Pending filter and selection timers are stopped and the native filter cleared,
                // so no earlier filter is applied to the new folder's rows.
                CancelServiceWait(false);
                _filterTimer?.Stop();
                _selectionTimer?.Stop();
                ResetFiltersSilently();
                NativeMethods.SetFilter(_scanHandle, "");

                // The scope and row map are reset before the lookup. If the lookup fails, the view
                // is left unscoped with its filters cleared.
                ClearScope();
                _filteredRowMap = null;

                // Paths are loaded first because FindRowByPath compares each row's full path.
                EnsurePathsLoaded();
                int idx = FindRowByPath(path, expandTarget: true);
                if (idx < 0)
                    return false;

                // The folder's own row supplies the base depth and size. For example, a folder at
                // depth 2 shows its children at display depth 1.
                if (NativeMethods.scanner_get_row(_scanHandle, (uint)idx, out FfiRow folder) != 0)
                    return false;

                _scopePath = path;
                _scopeBaseDepth = folder.Depth;
                _scopeSize = folder.Size;

                // Like Explorer, a drilled-in folder shows biggest first.
                _sortColumn = ColSize;
                _sortAscending = false;
                _userPickedSort = false;
                _searchSortApplied = false;
                _hoveredRowIndex = -1;
                _userResizedColumns = false; // fit the new folder's content

                // Old delete marks can't match the scoped view.
                _deletedPaths.Clear();

                // The row map is rebuilt only after the scope fields are set, so it reflects the
                // new folder.
                RebuildFilteredMap();
                _listView.SelectedIndices.Clear();
                // Selection is cleared, and virtual mode is switched off around Items.Clear and
                // back on before the new VirtualListSize is set.
                _listView.VirtualMode = false;
                _listView.Items.Clear();
                _listView.VirtualMode = true;

                int total = GetVisibleRowCount();
                _listView.VirtualListSize = total;
                SetColumnSortIcon(_sortColumn, _sortAscending);
                AdjustColumnWidths();
                AutoFitNameColumn();
                // Guarded because an empty list has no row 0 to scroll to.
                if (total > 0)
                    _listView.EnsureVisible(0);
                _listView.Invalidate();

                SelectLocationInCombo(path);
                // The trailing backslash gives no extra segment because SetBreadcrumb drops empty
                // parts. That call also records the visit in the navigation history.
                SetBreadcrumb(path + "\\");
                UpdateStats();
                _statusLabel.Text = $"Showing {path} from the loaded index — no rescan needed " +
                                    $"({NativeMethods.FormatSize(folder.Size)} on disk).";
                // The overlay is hidden before UpdateEmptyState runs, because that method keeps
                // the empty label off while the overlay is visible.
                HideSwitchOverlay();
                UpdateEmptyState();
                return true;
            }
            finally
            {
                EndBusy();
            }
        }

        private void ExitScope()
        {
            // Does nothing when unscoped, so callers may call it unconditionally.
            if (_scopePath == null)
                return;

            // The scope is cleared first, so the filter scope and row map that follow are built
            // for the whole tree before the list size is read from them.
            ClearScope();
            PushFilterScope();
            RebuildFilteredMap();

            _listView.VirtualMode = false;
            _listView.Items.Clear();
            _listView.VirtualMode = true;
            _listView.VirtualListSize = GetVisibleRowCount();
            _listView.Invalidate();
            UpdateStats();
            UpdateEmptyState();
        }

        /// <summary>
        /// Centered "nothing here" label over the empty list — shown when a
        /// folder has no children or a filter/scope view matches nothing, so an
        /// empty white pane isn't mistaken for a finished scan with a hole in it.
        /// </summary>
        private void UpdateEmptyState()
        {
            // The label exists only after BuildSwitchOverlay has run.
            if (_emptyLabel == null)
                return;

            // The label is shown only for a finished scan whose visible list is empty, and never
            // while the switch overlay covers the pane.
            bool show = _scanHandle != IntPtr.Zero
                        && _scanComplete
                        && _listView.VirtualListSize == 0
                        && _switchOverlay?.Visible != true;

            if (!show)
            {
                // The list is brought back to the front only when the label was actually showing.
                if (_emptyLabel.Visible)
                {
                    _emptyLabel.Visible = false;
                    _listView.BringToFront();
                }
                return;
            }

            // A bare drive such as "C:" gets a backslash, so messages read "C:\".
            string where = _scopePath ?? StripNtPrefix(_scanRootPath ?? "").TrimEnd('\\');
            if (where.Length == 2 && where[1] == ':')
                where += "\\";

            string message;
            if (IsSearchView)
            {
                // A type filter of "All" adds no wording. For example, filter text "tmp" with no
                // type filter gives: Nothing matches "tmp" in C:\.
                string typeFilter = _activeTypeFilter != "All" ? _activeTypeFilter.ToLowerInvariant() : "";
                string filterText = _filterBox.Text.Trim();
                message = filterText.Length > 0
                    ? "Nothing matches \"" + filterText + "\"" + (typeFilter.Length > 0 ? " among " + typeFilter : "") + " in " + where + "."
                    : $"No {typeFilter} in {where}.";
                message += "\n\nChange the filter, or use View ▸ Reset View.";
            }
            else
            {
                message = where + " is empty — no files or folders were found.";
            }

            _emptyLabel.Text = message;
            _emptyLabel.Visible = true;
            _emptyLabel.BringToFront();
        }

        // ==================== Location switch overlay ====================

        /// <summary>
        /// Build the white "switching" overlay once: drive glyph, title, detail
        /// text and a progress bar, plus the centered empty-state label.
        /// </summary>
        private void BuildSwitchOverlay()
        {
            // The overlay starts hidden and fills Panel1, so when shown it covers the whole list
            // pane.
            _switchOverlay = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                Visible = false
            };

            _overlayGlyph = new Label
            {
                Text = "\uEDA2", // drive glyph
                Font = new Font("Segoe MDL2 Assets", 44),
                ForeColor = Color.FromArgb(30, 136, 229),
                AutoSize = true
            };

            _overlayTitle = new Label
            {
                Font = new Font("Segoe UI Semibold", 20),
                ForeColor = Color.FromArgb(30, 30, 30),
                AutoSize = true
            };

            _overlayDetail = new Label
            {
                Font = new Font("Segoe UI", 10.5f),
                ForeColor = Color.FromArgb(95, 99, 104),
                AutoSize = true
            };

            // Maximum is 1000, so UpdateSwitchOverlay's per-mille value maps straight onto the
            // bar. It starts as a marquee.
            _overlayBar = new ProgressBar
            {
                Size = new Size(380, 14),
                Style = ProgressBarStyle.Marquee,
                MarqueeAnimationSpeed = 30,
                Maximum = 1000
            };

            _switchOverlay.Controls.AddRange(new Control[] { _overlayGlyph, _overlayTitle, _overlayDetail, _overlayBar });
            // The block is re-centred whenever the pane resizes.
            _switchOverlay.Resize += (s, e) => LayoutSwitchOverlay();
            // Covers the list pane.
            _splitContainer.Panel1.Controls.Add(_switchOverlay);

            // Centered message over an empty list, in the same pane.
            _emptyLabel = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 11f),
                ForeColor = Color.FromArgb(95, 99, 104),
                BackColor = Color.White,
                Visible = false
            };
            // The overlay, the empty label and the list share Panel1, and BringToFront decides
            // which one shows.
            _splitContainer.Panel1.Controls.Add(_emptyLabel);
        }

        private void LayoutSwitchOverlay()
        {
            // The block height adds the four control heights and the 6, 8 and 18 gaps. The top is
            // centred, lifted 24 px and kept at least 16. For example, ph=600 and blockH=160 give
            // y=196.
            int pw = _switchOverlay.ClientSize.Width;
            int ph = _switchOverlay.ClientSize.Height;
            int blockH = _overlayGlyph.Height + 6 + _overlayTitle.Height + 8
                        + _overlayDetail.Height + 18 + _overlayBar.Height;
            int y = Math.Max(16, (ph - blockH) / 2 - 24);

            // Centres each control horizontally, clamping at 0 if it is wider than the pane, then
            // moves y below it. The calls add the same gaps that blockH counted.
            void Place(Control c)
            {
                c.Location = new Point(Math.Max(0, (pw - c.Width) / 2), y);
                y += c.Height;
            }

            Place(_overlayGlyph);
            y += 6;
            Place(_overlayTitle);
            y += 8;
            Place(_overlayDetail);
            y += 18;
            Place(_overlayBar);
        }

        /// <summary>"Rescanning" on a rescan, "Loading" before any location has
        /// been shown, else "Switching to" a drive or "Opening" a folder.</summary>
        private string SwitchTitle(string location, bool rescan = false)
        {
            // For "D:\", the first load reads "Loading D:\ drive" and later switches read
            // "Switching to D:\". A folder gives "Loading" or "Opening" instead.
            if (rescan)
                return "Rescanning " + location;
            bool isDrive = IsDriveItem(location);
            if (!_hasShownLocation)
                return isDrive ? "Loading " + location + " drive" : "Loading " + location;
            return isDrive ? "Switching to " + location : "Opening " + location;
        }

        private void ShowSwitchOverlay(string title, string detail)
        {
            // A no-op until BuildSwitchOverlay has created the controls.
            if (_switchOverlay == null)
                return;

            _overlayTitle.Text = title;
            _overlayDetail.Text = detail;
            // Reset to marquee because an earlier UpdateSwitchOverlay may have left the bar
            // continuous.
            _overlayBar.Style = ProgressBarStyle.Marquee;

            LayoutSwitchOverlay();

            // The empty-state label must not show while the overlay is up.
            if (_emptyLabel != null)
                _emptyLabel.Visible = false;

            _switchOverlay.Visible = true;
            _switchOverlay.BringToFront();
            // Refresh paints at once, so the overlay appears before any slow work that follows on
            // the UI thread.
            _switchOverlay.Refresh();
        }

        private void UpdateSwitchOverlay(string detail, int permille = 0)
        {
            // Updates are dropped while the overlay is hidden.
            if (_switchOverlay == null || !_switchOverlay.Visible)
                return;

            // Re-laid out only when the text changes, since the auto-sized label's width changes
            // with it.
            if (_overlayDetail.Text != detail)
            {
                _overlayDetail.Text = detail;
                LayoutSwitchOverlay();
                _switchOverlay.Refresh();
            }

            // Zero or negative values keep the marquee. The first positive value switches to a
            // continuous bar, and the value is clamped, so 1250 shows as 1000.
            if (permille > 0)
            {
                if (_overlayBar.Style != ProgressBarStyle.Continuous)
                    _overlayBar.Style = ProgressBarStyle.Continuous;
                _overlayBar.Value = Math.Min(Math.Max(permille, 0), 1000);
            }
        }

        private void HideSwitchOverlay()
        {
            if (_switchOverlay == null || !_switchOverlay.Visible)
                return;
            _switchOverlay.Visible = false;
            _listView.BringToFront();
            // Set only when a visible overlay is hidden, so SwitchTitle stops saying "Loading"
            // after the first location has been shown.
            _hasShownLocation = true;
        }

        /// <summary>Lay the header strip's contents out for the current mode: a
        /// full-width busy label while a location switch is being prepared,
        /// else the scan label / bar / Stop button row.</summary>
        private void LayoutProgressStrip()
        {
            int left = _progressPanel.Padding.Left;
            int right = _progressPanel.ClientSize.Width - _progressPanel.Padding.Right;

            // In busy mode the label takes the full inner width, with a minimum of 60.
            if (_busyOverlay)
            {
                _progressLabel.Width = Math.Max(60, right - left);
                return;
            }

            // The Stop button sits at the right edge, and the bar fills the gap between the label
            // (plus 6) and the button (minus 6), with a minimum of 40. For example, a right edge
            // of 792, a left of 8, a label of 200 and a button of 80 give barLeft 214 and a width
            // of 492.
            _progressLabel.Width = ProgressLabelWidth;
            _stopScanButton.Location = new Point(right - _stopScanButton.Width, 2);

            const int gap = 6;
            int barLeft = left + _progressLabel.Width + gap;
            _progressBar.Location = new Point(barLeft, 4);
            _progressBar.Width = Math.Max(40, right - barLeft - _stopScanButton.Width - gap);
        }

        /// <summary>Replace the header strip (breadcrumbs / scan progress) with
        /// plain status text for the duration of a location switch, so the user
        /// sees the new location being prepared instead of a hanging click.
        /// Nested calls just deepen the count.</summary>
        private void BeginBusy(string text)
        {
            // The post-increment means only the outermost call (depth 0 to 1) changes the UI.
            // Nested calls just count.
            if (_busyDepth++ > 0)
                return;

            _busyText = text;
            // The previous status is kept so EndBusy can restore it.
            _busyPrevStatus = _statusLabel.Text;

            // Show the spinner BEFORE the (potentially slow) synchronous listing
            // rebuild that follows, so the user sees immediate feedback.
            System.Windows.Forms.Cursor.Current = Cursors.WaitCursor;
            UseWaitCursor = true;

            // The strip is taken over only when it is hidden, meaning no scan strip is showing.
            // _busyOverlay records this so EndBusy restores only what was changed here.
            if (!_progressPanel.Visible)
            {
                _busyOverlay = true;
                _stopScanButton.Visible = false;
                _progressBar.Visible = false;
                _progressLabel.Text = text; // wider strip while the Stop button is away
                LayoutProgressStrip();
                _copyPathButton.Visible = false;
                _progressPanel.Visible = true;
                _progressPanel.Refresh();
            }
            _statusLabel.Text = text;
            _statusStrip.Refresh();
        }

        private void EndBusy()
        {
            // An EndBusy without a matching BeginBusy is ignored, so the count never goes below
            // zero.
            if (_busyDepth == 0)
                return;
            // Only the call that brings the depth back to zero restores the UI.
            if (--_busyDepth > 0)
                return;

            if (_busyOverlay)
            {
                _busyOverlay = false;
                _progressPanel.Visible = false;
                _stopScanButton.Visible = true;
                _progressBar.Visible = true;
                LayoutProgressStrip(); // restore the scan-mode geometry
                _copyPathButton.Visible = _breadcrumbSegments.Count > 0;
                // Repaint the breadcrumbs the busy text covered.
                _breadcrumbPanel.Invalidate();
            }
            // The saved status comes back only if nothing replaced the busy text in the meantime.
            if (_statusLabel.Text == _busyText)
                _statusLabel.Text = _busyPrevStatus;

            UseWaitCursor = false;
            System.Windows.Forms.Cursor.Current = Cursors.Default;
        }

        private void OnBreadcrumbPanelPaint(object? sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Rectangle rect = _breadcrumbPanel.ClientRectangle;

            // Bottom border
            using (Pen borderPen = new Pen(Color.FromArgb(217, 217, 217)))
            {
                g.DrawLine(borderPen, 0, rect.Height - 1, rect.Width, rect.Height - 1);
            }

            const TextFormatFlags flags = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix
                                          | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;

            using Font font = new Font("Segoe UI", 9f);
            using Font activeFont = new Font("Segoe UI Semibold", 9f);
            Color textColor = Color.FromArgb(30, 30, 30);
            Color separatorColor = Color.FromArgb(130, 130, 130);
            // Unlimited width lets each measurement return the text's full natural width.
            Size measureArea = new Size(int.MaxValue, rect.Height);

            // Text starts after the copy button when it is visible, otherwise 8 px in.
            int x = _copyPathButton != null && _copyPathButton.Visible
                ? _copyPathButton.Width + 10
                : 8;

            for (int i = 0; i < _breadcrumbSegments.Count; i++)
            {
                var (text, _, _, _, _) = _breadcrumbSegments[i];
                bool isHot = i == _breadcrumbHoverIndex;
                bool isLast = i == _breadcrumbSegments.Count - 1;

                // The last segment, the current location, is drawn semibold.
                Font drawFont = isLast ? activeFont : font;
                Size textSize = TextRenderer.MeasureText(g, text, drawFont, measureArea, flags);

                // The hover and hit area extends 4 px on each side of the text.
                int hotLeft = x - 4;
                int hotWidth = textSize.Width + 8;

                // Hover chip (rounded) like Explorer
                if (isHot)
                {
                    using (GraphicsPath chip = RoundedRect(hotLeft, 3, hotWidth, rect.Height - 8, 3))
                    using (SolidBrush hotBrush = new SolidBrush(HoverFill))
                    using (Pen chipBorder = new Pen(SelectionBorder))
                    {
                        // Anti-aliasing is turned on only for the chip, then the previous mode is
                        // restored for the text.
                        SmoothingMode prev = g.SmoothingMode;
                        g.SmoothingMode = SmoothingMode.AntiAlias;
                        g.FillPath(hotBrush, chip);
                        g.DrawPath(chipBorder, chip);
                        g.SmoothingMode = prev;
                    }
                }

                TextRenderer.DrawText(g, text, drawFont, new Rectangle(x, 0, textSize.Width, rect.Height), textColor, flags);

                // Store hit area before advancing x.
                _breadcrumbSegments[i] = (text, _breadcrumbSegments[i].FullPath, hotLeft, hotLeft + hotWidth, _breadcrumbSegments[i].IsDirectory);

                // Each segment advances by its width plus 7, and a separator adds its own width
                // plus 7. For example, a 40 px segment at x=8 gets a hit area from 4 to 52, and
                // the separator is drawn at 55.
                x += textSize.Width + 7;

                if (!isLast)
                {
                    Size sepSize = TextRenderer.MeasureText(g, "›", font, measureArea, flags);
                    TextRenderer.DrawText(g, "›", font, new Rectangle(x, 0, sepSize.Width, rect.Height), separatorColor, flags);
                    x += sepSize.Width + 7;
                }
            }
        }

        private void ShowScanProgress(bool scanning)
        {
            // Scan finished: drop any switch overlay still up.
            if (!scanning)
                HideSwitchOverlay();

            // The progress strip shows only while scanning. The copy button shows only when idle
            // and there is a path to copy.
            _progressPanel.Visible = scanning;
            _copyPathButton.Visible = !scanning && _breadcrumbSegments.Count > 0;
            if (scanning)
            {
                SetScanButtonHint("Re-scan");
            }
            else
                _breadcrumbPanel.Invalidate();
        }

        private void SetBreadcrumb(string fullPath, bool lastIsFile = false)
        {
            // New segments get zero hit areas until the next paint fills them in.
            _breadcrumbSegments.Clear();
            _breadcrumbHoverIndex = -1;

            if (!string.IsNullOrEmpty(fullPath))
            {
                string cleanPath = StripNtPrefix(fullPath);

                // UNC paths keep the server\share pair as ONE segment.
                bool unc = cleanPath.StartsWith(@"\\", StringComparison.Ordinal);
                // Both slash kinds split, and empty parts are dropped.
                string[] parts = PathParts(cleanPath, '\\', '/');

                // With lastIsFile set, "C:\Users\Bob\a.txt" gives the segments "C:\", "Users" and
                // "Bob", with full paths "C:\", "C:\Users" and "C:\Users\Bob".
                int total = lastIsFile ? parts.Length - 1 : parts.Length;
                int first = 0;
                string uncRoot = "";
                // For "\\srv\share\dir", the first segment is "\\srv\share". Then "dir" gets the
                // path "\\srv\share\dir", built by joining the parts from index 2.
                if (unc && total >= 2)
                {
                    uncRoot = @"\\" + parts[0] + @"\" + parts[1];
                    _breadcrumbSegments.Add((uncRoot, uncRoot, 0, 0, true));
                    first = 2;
                }
                for (int i = first; i < total; i++)
                {
                    string fullAccum;
                    if (uncRoot.Length > 0)
                        fullAccum = uncRoot + @"\" + string.Join(@"\", parts, 2, i - 1);
                    else if (i == 0)
                        fullAccum = parts[0] + Sep;  // root: "C:\"
                    else
                        fullAccum = string.Join(Sep.ToString(), parts, 0, i + 1);

                    string segmentText = parts[i].Length > 0 ? parts[i] : fullAccum;
                    // A leading drive part such as "c:" is shown as "C:\".
                    if (i == 0 && segmentText.Length >= 1 && segmentText.Length <= 3 && char.IsLetter(segmentText[0]) && (segmentText.Length == 1 || segmentText[1] == ':'))
                    {
                        segmentText = char.ToUpperInvariant(segmentText[0]) + ":\\";
                    }

                    _breadcrumbSegments.Add((segmentText, fullAccum, 0, 0, true));
                }
            }

            if (_copyPathButton != null)
            {
                // The copy button is hidden while the progress strip covers the bar.
                _copyPathButton.Visible = _breadcrumbSegments.Count > 0 && !_progressPanel.Visible;
            }

            _breadcrumbPanel.Invalidate();

            // Track the visit for navigation history.
            if (_breadcrumbSegments.Count > 0)
                RecordNavigation(_breadcrumbSegments[^1].FullPath);
        }

        private void CopyBreadcrumbPath()
        {
            if (_breadcrumbSegments.Count == 0)
                return;

            string fullPath = _breadcrumbSegments[^1].FullPath;
            try
            {
                // Clipboard access can throw while the clipboard is held elsewhere, so a failure
                // only changes the status text.
                Clipboard.SetText(fullPath);
                _statusLabel.Text = "Path copied to clipboard: " + fullPath;
            }
            catch
            {
                _statusLabel.Text = "Could not access the clipboard — try again.";
            }
        }

        private void OnBreadcrumbMouseClick(object? sender, MouseEventArgs e)
        {
            // A click outside every segment copies the full path on a left click and does nothing
            // on other buttons.
            int idx = BreadcrumbHitTest(e.X);
            if (idx < 0 || idx >= _breadcrumbSegments.Count)
            {
                if (e.Button == MouseButtons.Left)
                    CopyBreadcrumbPath();
                return;
            }

            string path = _breadcrumbSegments[idx].FullPath;

            if (e.Button == MouseButtons.Right)
            {
                // Same context menu as a list row (Explorer-like properties)
                _contextPath = path;
                // The context fields are set for the shared row menu. A row index of -1 and the
                // breadcrumb flag mark that no list row is involved.
                _contextIsDirectory = _breadcrumbSegments[idx].IsDirectory;
                _contextRowIndex = -1;
                _contextFromBreadcrumb = true;
                _contextMenu.Show(_breadcrumbPanel, e.Location);
                return;
            }

            // Left click navigates to the segment.
            if (e.Button == MouseButtons.Left)
                GoToBreadcrumbPath(path);
        }
    }
}
