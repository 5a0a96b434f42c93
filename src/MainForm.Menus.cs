using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DiskClaimerExplorer;

public partial class MainForm : Form
{
    private void PopulateDrives()
    {
        _driveCombo.Items.Clear();

        try
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                switch (drive.DriveType)
                {
                    case DriveType.NoRootDirectory or DriveType.CDRom:
                        continue;
                    // Probe unknown-status drives off the UI thread so a vanished mapping
                    // cannot hang the init. Synchronous because we need the readiness now.
                    case DriveType.Unknown:
                    {
                        var ready = false;
                        var root = drive.Name;
                        RunBounded(() =>
                        {
                            try { ready = new DriveInfo(root).IsReady; }
                            catch { }
                        }, 750, "drive-probe-" + root.TrimEnd(':', '\\'));
                        if (!ready) continue;
                        break;
                    }
                }

                _driveCombo.Items.Add(drive.Name);
            }
        }
        catch { /* Drives may be unreadable */ }

        // Persistent service mappings that DriveInfo does not list.
        foreach (var letter in ServiceStore.PersistentMappedLetters())
        {
            var root = $"{letter}:\\";
            var present = false;
            for (var i = 0; i < _driveCombo.Items.Count; i++)
            {
                if (string.Equals(_driveCombo.Items[i]?.ToString(), root, StringComparison.OrdinalIgnoreCase))
                { present = true; break; }
            }
            if (!present) _driveCombo.Items.Add(root);
        }

        if (_driveCombo.Items.Count == 0)
        {
            _driveCombo.Items.Add("C:\\"); // Fallback
        }

        // Always offer a way back to a folder scan.
        _driveCombo.Items.Add(BrowseItemText);

        _driveCombo.SelectedIndex = 0;
        _lastLocationIndex = 0;
        FitLocationComboWidth();
    }


    /// <summary>
    /// The points where local analysis is expected to be slow, throttled, or impossible (a
    /// network/UNC location, or a removable/optical/unformatted/unreachable drive) are flagged rather
    /// than silently scanned. Local NTFS is the fast path.
    /// </summary>
    private static DriveClass ClassifyDrive(char letter)
    {
        try
        {
            var info = new DriveInfo(char.ToUpperInvariant(letter) + ":");
            switch (info.DriveType)
            {
                case DriveType.Network: return DriveClass.Network;
                case DriveType.CDRom: return info.IsReady ? DriveClass.LocalOther : DriveClass.Unavailable;
                case DriveType.NoRootDirectory: break;
                default:
                    if (!info.IsReady) return DriveClass.Unavailable;
                    return string.Equals(info.DriveFormat, "NTFS", StringComparison.OrdinalIgnoreCase)
                        ? DriveClass.LocalNtfs : DriveClass.LocalOther;
            }
        }
        catch { }
        // mapped drives can be DriveType.Unknown while the mapping lives in another (elevated)
        // session's registry -- the native resolver does the authoritative lookup
        return ServiceStore.ResolveDriveToUnc(letter) == null
            ? DriveClass.Unavailable : DriveClass.Network;
    }

    private static bool IsDriveItem(string s)
        => s.Length >= 2 && char.IsLetter(s[0]) && s[1] == ':' && (s.Length == 2 || (s.Length == 3 && s[2] == '\\'));

    private void ResetView()
    {
        _filterTimer?.Stop();
        _selectionTimer?.Stop();
        ResetFiltersSilently();
        _userResizedColumns = false;   // Reset View reflows columns to the fit layout
        ClearScope();     // back to the whole index

        if (_scanHandle == IntPtr.Zero)
        {
            AdjustColumnWidths();
            _statusLabel.Text = "View reset.";
            return;
        }

        BeginBusy("Resetting view…");
        try
        {
            NativeMethods.SetFilter(_scanHandle, "");          // clear any text/ext/age/size/dll filter
            CollapseAllBelowRoot();                             // collapse every expanded folder, keep the root

            // Back to the default sort rules: by size, biggest first (the load default).
            _sortColumn = ColSize;
            _sortAscending = false;
            _userPickedSort = false;
            _searchSortApplied = false;
            _hoveredRowIndex = -1;

            RebuildFilteredMap();

            // Fresh virtual list over the collapsed tree, drawn on top of a clean background.
            _listView.SelectedIndices.Clear();
            _listView.VirtualMode = false;
            _listView.Items.Clear();
            _listView.VirtualMode = true;

            var rows = GetVisibleRowCount();
            _listView.VirtualListSize = rows;
            SetColumnSortIcon(_sortColumn, _sortAscending);

            AdjustColumnWidths();   // restore the original fit-to-window column layout
            AutoFitNameColumn();    // Name column last, sized to its longest collapsed name (bounded scan)

            if (rows > 0) _listView.EnsureVisible(0);
            _listView.Invalidate();

            // Reset the "Current Location" bar back to the scanned root so the location path and
            // breadcrumb agree with the restored default view instead of a stale drilled-in folder.
            if (!string.IsNullOrEmpty(_scanRootPath))
                SetBreadcrumb(_scanRootPath.EndsWith("\\") ? _scanRootPath : _scanRootPath + "\\", false);

            UpdateStats();
        }
        finally { EndBusy(); }

        _statusLabel.Text = "View reset: filters cleared, tree collapsed, default sort and column layout restored.";
        UpdateEmptyState();
    }

    /// <summary>Collapse every expanded directory below the tree root (leaves the root expanded),
    /// so the tree returns to its freshly-loaded collapsed state. Iterates high-to-low so
    /// collapsing a row never shifts the indices of the rows still to process.</summary>
    private void CollapseAllBelowRoot()
    {
        var total = NativeMethods.scanner_get_row_count(_scanHandle);
        for (long i = total - 1; i >= 0; i--)
        {
            if (NativeMethods.scanner_get_row(_scanHandle, (uint)i, out var probe) != 0) continue;
            if (probe.Depth >= 1 && probe.IsDirectory != 0 && probe.IsExpanded != 0)
                NativeMethods.scanner_collapse(_scanHandle, (uint)i);
        }

        if (total > 0 && NativeMethods.scanner_get_row(_scanHandle, 0, out var root) == 0
            && root.IsDirectory != 0 && root.HasChildren != 0 && root.IsExpanded == 0)
            NativeMethods.scanner_expand(_scanHandle, 0);
    }

    // ==================== LICENSING ====================

    private void OnMenuAboutLicense(object? sender, EventArgs e)
    {
        using var dialog = new AboutLicenseDialog(Icon);
        dialog.ShowDialog(this);
        UpdateLicenseUi();
    }

    /// <summary>Opens the bundled THIRD-PARTY-NOTICES.txt in Notepad.</summary>
    private void OnMenuOpenSourceLicenses(object? sender, EventArgs e)
    {
        var exeDir = Path.GetDirectoryName(Application.ExecutablePath ?? "") ?? "";
        var noticesPath = Path.Combine(exeDir, "THIRD-PARTY-NOTICES.txt");
        if (!File.Exists(noticesPath))
        {
            MessageBox.Show(this, "The notices file was not found:\n" + noticesPath,
                "Open Source Licenses", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "notepad.exe",
                Arguments = "\"" + noticesPath + "\"",
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Notepad could not be started:\n" + ex.Message,
                "Open Source Licenses", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>File > New Window: start another copy of the running executable. Unlike Restart
    /// this keeps this window running.</summary>
    private void OnMenuNewWindow(object? sender, EventArgs e)
    {
        var exe = Application.ExecutablePath ?? "";
        if (exe.Length == 0) return;
        try
        {
            Process.Start(new ProcessStartInfo { FileName = exe, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "A second window could not be opened:\n" + ex.Message,
                "Claim Disk", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>Finds the uninstaller. Prefers uninstall.exe next to the running exe; otherwise
    /// reads the registry's ClaimDisk uninstall entry, e.g. one whose install folder was moved.
    /// thisCopy = true when the uninstaller belongs to the EXE you are running.</summary>
    private static string? InstalledUninstallerPath(out bool thisCopy)
    {
        thisCopy = false;
        var exeDir = Path.GetDirectoryName(Application.ExecutablePath ?? "") ?? "";
        try
        {
            var beside = Path.Combine(exeDir, "uninstall.exe");
            if (exeDir.Length > 0 && File.Exists(beside)) { thisCopy = true; return beside; }
        }
        catch { }

        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var hk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using var key = hk.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ClaimDisk");
                var loc = key?.GetValue("InstallLocation") as string;
                var str = key?.GetValue("UninstallString") as string;
                if (string.IsNullOrWhiteSpace(str)) continue;
                var path = str.Trim().Trim('"');
                if (!File.Exists(path)) continue;
                thisCopy = !string.IsNullOrWhiteSpace(loc)
                    && string.Equals(exeDir.TrimEnd('\\'), loc.TrimEnd('\\'),
                        StringComparison.OrdinalIgnoreCase);
                return path;
            }
            catch { }
        }
        return null;
    }

    /// <summary>File > Uninstall. Runs the uninstaller elevated (it needs admin), then closes
    /// this window.</summary>
    private void OnMenuUninstall(string uninstaller, bool thisCopy)
    {
        var where = thisCopy
            ? "This removes the application, the background indexing service and its index files."
            : "This removes the INSTALLED copy of Claim Disk (Program Files), the background indexing service and its index files. " +
              "The copy you are running now is a separate portable or development copy; it closes while the uninstaller runs but its files stay.";
        if (MessageBox.Show(this,
                "Uninstall Claim Disk from this computer?\n\n" + where + "\n\n" +
                "Windows will ask for administrator approval. Your license activation stays on this " +
                "computer and is picked up again if you reinstall.",
                "Uninstall Claim Disk", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;

        // The uninstaller runs elevated (it removes the service and files under Program Files), so
        // the verb must be "runas".
        try
        {
            Process.Start(new ProcessStartInfo { FileName = uninstaller, UseShellExecute = true, Verb = "runas" });
            _shuttingDown = true;
            Close();
        }
        catch (System.ComponentModel.Win32Exception wex) when (wex.NativeErrorCode == 1223)
        {
            _statusLabel.Text = "Uninstall canceled — administrator approval was declined.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "The uninstaller could not be started:\n" + ex.Message,
                "Uninstall Claim Disk", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    internal static bool IsElevated()
    {
        try
        {
            using var id = System.Security.Principal.WindowsIdentity.GetCurrent();
            return new System.Security.Principal.WindowsPrincipal(id)
                .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }

    /// <summary>Re-runs Claim Disk elevated (single UAC prompt), then this copy closes.</summary>
    private void OnMenuElevate(object? sender, EventArgs e)
    {
        if (IsElevated())
        {
            MessageBox.Show(this,
                "Claim Disk is already running as administrator.\n\nFull-drive (MFT) scanning is available.",
                "Already elevated", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        try
        {
            var exe = Application.ExecutablePath;
            if (string.IsNullOrEmpty(exe))
                return;
            Process.Start(new ProcessStartInfo
            {
                FileName = exe,
                UseShellExecute = true,
                Verb = "runas",
                Arguments = "--elevated-relaunch"
            });
            _shuttingDown = true;
            Close();
        }
        catch (System.ComponentModel.Win32Exception)
        {
            _statusLabel.Text = "⚠ Elevation canceled — large scans will be slower.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not restart elevated:\n" + ex.Message, "Error",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    // A full-drive (MFT) scan is dramatically faster elevated. When the user enters a drive
    // without elevation and hasn't been asked recently, offer to restart elevated first.
    private void PromptElevateOrContinueUnelevated()
    {
        if (Program.ElevatedRelaunch || Program.ElevationPromptRecentlyShown())
        {
            OnScanClick(null, EventArgs.Empty);
            return;
        }
        Program.MarkElevationPromptShown();

        var choice = MessageBox.Show(this,
            "Restart as administrator?\n\nWith admin rights, a full drive scans in seconds.\n" +
            "Without, everything still works — big scans just take longer.",
            "Faster scans with admin rights",
            MessageBoxButtons.YesNo, MessageBoxIcon.Information);

        if (choice == DialogResult.Yes)
        {
            OnMenuElevate(null, EventArgs.Empty);   // restarts elevated and closes this copy
            if (!WindowUsable) return;
        }
        OnScanClick(null, EventArgs.Empty);
    }

    // ==================== LICENSE UI ====================

    private void UpdateLicenseUi()
    {
        Text = LicenseManager.IsLicensed && LicenseManager.Current is { } ls
            ? $"{AppInfo.NameWithVersion} — Licensed to {ls.Company} ({ls.SeatsLabel})"
            : $"{AppInfo.NameWithVersion} - Fast Disk Space Analyzer — {TrialManager.TitleSuffix ?? "Free for personal use"}";
    }

    /// <summary>Resolves a textual "special" folder — Desktop, Downloads, Pictures, Program Files,
    /// $Recycle.Bin, Temp, AppData, ... — to a concrete path. $Recycle.Bin is per volume, hence
    /// the drive parameter. Unknown names return null.</summary>
    private static string? ResolveSpecialFolder(string name, char driveLetter)
    {
        var key = name.Trim().ToLowerInvariant();
        return key switch
        {
            "desktop" or "my desktop" => Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
            "documents" or "my documents" or "docs" => Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "downloads" or "my downloads" => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"),
            "pictures" or "my pictures" or "photos" => Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
            "my music" or "music" => Environment.GetFolderPath(Environment.SpecialFolder.MyMusic),
            "my videos" or "videos" => Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
            "appdata" or "app data" => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "local appdata" or "local app data" => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "program files" => Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "program files (x86)" or "program files x86" => Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            "temp" or "tmp" => Path.GetTempPath().TrimEnd('\\'),
            "$recycle.bin" or "recycle bin" => $"{char.ToUpperInvariant(driveLetter)}:\\$Recycle.Bin",
            "windows" or "system" => Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            "system32" => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32"),
            "startup" => Environment.GetFolderPath(Environment.SpecialFolder.Startup),
            "fonts" => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Fonts"),
            "profile" or "user" or "home" or "userprofile" => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            _ => null,
        };
    }

    // ==================== MENU ACTIONS ====================

    private void OnMenuRestart(object? sender, EventArgs e)
    {
        Process.Start(Application.ExecutablePath);
        Application.Exit();
    }

    /// <summary>A path typed in the box: a drive switch, or a folder the loaded index or the
    /// service's index can serve without a rescan; otherwise the folder is scanned.</summary>
    private void ScanTypedPath(string path)
    {
        var typed = path.Trim();
        if (typed.Length is >= 2 and <= 3 && char.IsLetter(typed[0]) && typed[1] == ':'
            && (typed.Length == 2 || typed[2] == '\\'))
        {
            ScanLocation(char.ToUpperInvariant(typed[0]) + ":\\");
            return;
        }
        var dir = typed.TrimEnd('\\');

        ShowSwitchOverlay(SwitchTitle(dir, rescan: false), "Looking for it in the loaded index…");
        if (TryEnterScope(dir)) return;                       // an already-loaded drive root or scan
        if (dir.Length >= 2 && char.IsLetter(dir[0]) && dir[1] == ':'
            && TryLoadServiceSnapshot(char.ToUpperInvariant(dir[0]) + ":\\")
            && TryEnterScope(dir)) return;                    // the service's index of that drive
        StartDirectoryScan(dir, "");
    }

    private void OnMenuServiceSettings(object? sender, EventArgs e)
    {
        using var dialog = new ServiceSettingsForm();
        dialog.ShowDialog(this);
    }

    /// <summary>True when the running EXE is the portable copy -- a sibling portable.source marker
    /// exists, or a setup is bundled beside it. The marker carries the installer's path.</summary>
    private static (bool Portable, string? Setup, string? Source) PortableSetupInfo()
    {
        try
        {
            var exeDir = Path.GetDirectoryName(Application.ExecutablePath ?? "") ?? "";
            if (exeDir.Length == 0) return (false, null, "");
            var marker = Path.Combine(exeDir, "portable.source");
            var bundled = Path.Combine(exeDir, "ClaimDiskSetup.exe");

            var portable = File.Exists(marker);
            var recorded = "";
            if (portable)
            {
                recorded = File.ReadAllText(marker).Trim();   // path of the setup .exe that made this copy
                if (recorded.Length > 0 && File.Exists(recorded))
                    return (true, recorded, recorded);
            }
            // no marker left (e.g. after installing), or it points nowhere -- use a setup bundled here
            if (File.Exists(bundled)) return (true, bundled, bundled);
            return (portable, null, recorded);
        }
        catch { return (false, null, ""); }
    }

    private void OnMenuInstallService(object? sender, EventArgs e)
    {
        var portable = PortableSetupInfo();
        if (portable.Portable)
        {
            if (portable.Setup is null)
            {
                MessageBox.Show(this,
                    "This is the portable copy of Claim Disk. To install it, run ClaimDiskSetup.exe " +
                    "(the file you started Claim Disk from) and choose Install." +
                    (portable.Source?.Length > 0 ? "\n\nIt was last seen at:\n" + portable.Source : ""),
                    "Install Claim Disk", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (MessageBox.Show(this,
                    "Install Claim Disk on this computer?\n\nThis installs the full application (Program " +
                    "Files, Start menu and desktop shortcuts, an uninstaller) together with the background " +
                    "indexing service, and then starts the installed copy. This portable copy is removed.\n\n" +
                    "Windows will ask for administrator approval.",
                    "Install Claim Disk", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            try
            {
                // the portable folder the running copy lives in, for the setup to clean up
                var portableDir = Path.GetDirectoryName(Application.ExecutablePath ?? "") ?? "";
                Process.Start(new ProcessStartInfo
                {
                    FileName = portable.Setup,
                    Arguments = "/INSTALL /CLEANPORTABLE=\"" + portableDir + "\" /USAGE=" + TrialManager.ModeName,
                    UseShellExecute = true,
                });
                _shuttingDown = true;   // /CLEANPORTABLE removes this folder once it exits
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "The setup file could not be started:\n" + ex.Message,
                    "Install Claim Disk", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return;
        }

        if (MessageBox.Show(this,
                "Install the Claim Disk background indexing service?\n\n" +
                "The service keeps your main drive's index continuously up to date (network locations " +
                "on a schedule), so Claim Disk opens instantly current — no scanning and no " +
                "administrator prompt at launch.\n\nInstalling needs administrator approval once.",
                "Enable background indexing",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        int error = 0;
        ServiceInstaller.ControlOutcome outcome;
        if (IsElevated())
        {
            error = ServiceInstaller.Install();
            outcome = error == 0 ? ServiceInstaller.ControlOutcome.Ok : ServiceInstaller.ControlOutcome.Failed;
        }
        else
        {
            // Not elevated: the install runs in an elevated helper.
            outcome = ServiceInstaller.RunElevatedWithCode("--install-service", out error);
        }

        if (outcome == ServiceInstaller.ControlOutcome.Ok && ServiceStore.IsServiceInstalled())
        {
            _statusLabel.Text = "Background indexing service installed — building the first index now.";
            MessageBox.Show(this,
                "Service installed. It is building the first index in the background now.\n\n" +
                "Choose what gets indexed under File > Service Settings.",
                "Claim Disk", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (outcome == ServiceInstaller.ControlOutcome.Declined)
        {
            MessageBox.Show(this,
                "Installing the service needs administrator approval, and the prompt was declined.\n\n" +
                "Nothing was changed. You can try again from File > Enable Background Indexing.",
                "Claim Disk", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        MessageBox.Show(this, "The service could not be installed: " + ServiceInstaller.DescribeError(error) + ".",
            "Claim Disk", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>How old an indexed snapshot or row is, for the instant-load message: "just now",
    /// "42 min ago", "7 hours ago", "3 days ago".</summary>
    private static string FormatAge(TimeSpan age)
    {
        if (age < TimeSpan.Zero) age = TimeSpan.Zero;
        if (age.TotalSeconds < 45) return "just now";
        if (age.TotalMinutes < 90) return $"{Math.Max(1, (int)Math.Round(age.TotalMinutes))} min ago";
        if (age.TotalHours < 36) return $"{(int)Math.Round(age.TotalHours)} hours ago";
        return $"{(int)Math.Round(age.TotalDays)} days ago";
    }

    /// <summary>
    /// Loads the background service's snapshot for a location. A snapshot under an hour old is
    /// used as is; an older one only while the service runs and tracks that location. Returns
    /// false — the caller scans the ordinary way — on any mismatch.
    /// Bypassed under CLAIMDISK_DATA_DIR: a developer's private directory is the truth there.
    /// </summary>
    private bool TryLoadServiceSnapshot(string location)
    {
        try
        {
            if (string.IsNullOrEmpty(location) || location == BrowseItemText) return false;
            var devDataDir = !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("CLAIMDISK_DATA_DIR"));
            if (!devDataDir && !ServiceStore.IsServiceInstalled()) return false;

            var snap = ServiceStore.SnapshotPathFor(location);
            if (!File.Exists(snap)) return false;

            if (NativeMethods.scanner_snapshot_info(snap, (uint)snap.Length,
                    out var savedMsRaw, out _, out _, out var kind) != 0)
                return false;                                  // unreadable header → scan the slow way

            var age = DateTime.UtcNow - DateTimeOffset.FromUnixTimeMilliseconds(savedMsRaw).UtcDateTime;
            if (!devDataDir && age > TimeSpan.FromHours(1))
            {
                if (!ServiceStore.IsServiceRunning() || !ServiceStore.IsLocationTracked(location))
                    return false;                              // the merger is gone → rescan, as before
            }

            return TryLoadSnapshotFile(snap, location);
        }
        catch (EntryPointNotFoundException) { return false; }  // engine without the FFI (stale library)
        catch { return false; }
    }

    /// <summary>
    /// The shared tail of every load path: reads the snapshot's header, loads it, and installs it
    /// as the completed in-memory scan with the ordinary bookkeeping.
    /// </summary>
    private bool TryLoadSnapshotFile(string snap, string location)
    {
        try
        {
            if (NativeMethods.scanner_snapshot_info(snap, (uint)snap.Length,
                    out var savedMsRaw, out _, out _, out var kind) != 0)
                return false;

            UpdateSwitchOverlay("Loading from the background index…", 0);

            var handle = NativeMethods.scanner_load_snapshot(snap, (uint)snap.Length);
            if (handle == IntPtr.Zero) return false;

            AdoptCompletedScan(handle, ServiceStore.TranslateMappedPath(location, toDevice: false),
                kind != 0, savedMsRaw);
            return true;
        }
        catch (EntryPointNotFoundException) { return false; }
        catch { return false; }
    }

    /// <summary>
    /// Installs an already-loaded, already-completed scan handle as the active view: free the
    /// previous scan, reset all per-scan bookkeeping, and wire the title / location / stats /
    /// tree.
    /// </summary>
    private void AdoptCompletedScan(nint handle, string location, bool isDirScan, long savedUnixMs)
    {
        CancelServiceWait(false);     // a viewer result must not arrive mid-install
        _scanModeNote = "";                  // a fresh load: the previous scan's note is stale
        ClearScope();                        // a fresh load always starts back up at the tree root
        if (_scanHandle != IntPtr.Zero)
        {
            if (!_scanComplete)
            {
                try { NativeMethods.scanner_cancel(_scanHandle); }
                catch (EntryPointNotFoundException) { }   // engine predates parallel scanning
            }
            _pollTimer.Stop();
            NativeMethods.scanner_free(_scanHandle);
        }
        _scanHandle = handle;

        var locationNorm = StripNtPrefix(location).TrimEnd('\\');
        var root = locationNorm.Length == 2 && char.IsLetter(locationNorm[0]) && locationNorm[1] == ':'
            ? locationNorm + "\\" : locationNorm;

        _scanComplete = true;
        _sizesLoaded = true;
        _pathsVisible = isDirScan;
        _userResizedColumns = false;   // fresh scan: columns start at the auto-fit layout
        _searchSortApplied = false;
        _userPickedSort = false;
        _autoPathsTimer?.Stop();
        _autoPathsTimer?.Dispose();
        _autoPathsTimer = null;
        _readingSizes = false;
        _lastPartialFilterRebuild = DateTime.MinValue;
        _progressReached100 = false;
        _cleanedBytes = 0;
        _deletedPaths?.Clear();
        _filteredRowMap = null;
        _sortColumn = -1;
        _sortAscending = true;
        _renamedNames?.Clear();
        _isDirectoryScan = isDirScan;
        _directoryScanPath = isDirScan ? locationNorm : null;
        _scanRootPath = root;

        _refreshTimer.Stop();
        _pollTimer.Stop();
        ShowScanProgress(false);

        _scanButton.Enabled = true;
        SetScanButtonHint("Re-scan");

        _listView.VirtualListSize = 0;
        _suppressLocationChange = true;
        var found = false;
        for (var i = 0; i < _driveCombo.Items.Count; i++)
        {
            if (string.Equals(_driveCombo.Items[i]?.ToString(), root, StringComparison.OrdinalIgnoreCase))
            {
                _driveCombo.SelectedIndex = i;
                found = true;
                break;
            }
        }
        if (!found)
        {
            _driveCombo.Items.Add(root);
            _driveCombo.SelectedIndex = _driveCombo.Items.Count - 1;
        }
        _lastLocationIndex = _driveCombo.SelectedIndex;
        _suppressLocationChange = false;
        FitLocationComboWidth();

        SetBreadcrumb(root.EndsWith("\\") ? root : root + "\\");
        UpdateDiskInfo();
        SyncDllFilter();

        _sortColumn = ColSize;
        _sortAscending = false;
        RebuildFilteredMap();
        _listView.VirtualListSize = GetVisibleRowCount();
        _listView.Invalidate();
        SetColumnSortIcon(_sortColumn, _sortAscending);
        AutoFitNameColumn();
        UpdateStats();

        // A drive snapshot holds a tree, not flat paths: fill them in shortly after the load.
        var liveUpdates = false;
        if (!isDirScan)
        {
            _autoPathsTimer = new System.Windows.Forms.Timer { Interval = 10000 };
            _autoPathsTimer.Tick += (_, _) =>
            {
                _autoPathsTimer.Stop();
                _autoPathsTimer.Dispose();
                _autoPathsTimer = null;
                EnsurePathsLoaded();
            };
            _autoPathsTimer.Start();

            // Live updates from the USN journal need an elevated session.
            if (IsElevated())
            {
                DoRefresh(true);
                _refreshTimer.Start();
                liveUpdates = true;
            }
        }

        NativeMethods.scanner_get_summary(_scanHandle, out var files, out var folders, out var bytes, out _);

        // This load was the active scan — drop the labelled cover now.
        HideSwitchOverlay();

        var age = FormatAge(DateTime.UtcNow - DateTimeOffset.FromUnixTimeMilliseconds(savedUnixMs).UtcDateTime);
        _statusLabel.Text = $"Loaded instantly from the background index (updated {age}): " +
            $"{NativeMethods.FormatNumber(files)} files, {NativeMethods.FormatNumber(folders)} folders, " +
            $"{NativeMethods.FormatSize(bytes)}" +
            (liveUpdates ? " — live updates on" : "");

        UpdateEmptyState();
    }
}
