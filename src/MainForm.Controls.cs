/*
 * Builds the main window's menus, toolbar, breadcrumb bar, list, log and status bar.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace DiskClaimerExplorer;

public partial class MainForm : Form
{
    private void InitializeComponent()
    {
        Text = AppInfo.NameWithVersion + " - Fast Disk Space Analyzer";
        Size = new Size(1050, 700);
        MinimumSize = new Size(750, 450);
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;
        Font = new Font("Segoe UI", 9f);
        Icon = CreateAppIcon();

        // ---- Menu
        Program.StartupLog("controls: shell icons");
        // Shell icons can block briefly on first extraction — never let that stall startup.
        RunBounded(ShellIcons.LoadShellIcons, 2000, "shell-icons");

        Program.StartupLog("controls: menus");
        var menuStrip = new MenuStrip { RenderMode = ToolStripRenderMode.System, Padding = new Padding(0) };

        var fileMenu = new ToolStripMenuItem("&File");
        fileMenu.DropDownItems.Add(new ToolStripMenuItem("&New Window", null, OnMenuNewWindow)   // ⌃N
        { ShortcutKeys = Keys.Control | Keys.N, ToolTipText = "Open a second Claim Disk window, for comparing two locations" });
        fileMenu.DropDownItems.Add(new ToolStripMenuItem("&Browse for Folder, Drive or Share…", null,
            (s, ev) => BrowseForFolderAndScan())
        { ShortcutKeys = Keys.Control | Keys.O });
        if (!IsElevated())
            fileMenu.DropDownItems.Add(new ToolStripMenuItem("Elevate for Instant Full-&Drive (MFT) Scan...", null, OnMenuElevate));
        bool svcInstalled = false;
        RunBounded(() => svcInstalled = ServiceStore.IsServiceInstalled(), 1500, "service-state");
        _serviceSettingsItem = new ToolStripMenuItem("Service &Settings...", null, OnMenuServiceSettings) { Visible = svcInstalled };
        fileMenu.DropDownItems.Add(_serviceSettingsItem);
        _installServiceItem = new ToolStripMenuItem(PortableSetupInfo().Portable
            ? "&Install Claim Disk (with Background Indexing)..."
            : "Enable &Background Indexing (Install Service)...", null, OnMenuInstallService) { Visible = !svcInstalled };
        fileMenu.DropDownItems.Add(_installServiceItem);
        // Toggle the service entries when the menu opens (install/uninstall takes effect next open).
        fileMenu.DropDownOpening += (s, ev) =>
        {
            bool installed = ServiceStore.IsServiceInstalled();
            _serviceSettingsItem.Visible = installed;
            _installServiceItem.Visible = !installed;
        };
        fileMenu.DropDownItems.Add(new ToolStripMenuItem("&Restart Application", null, OnMenuRestart) { ShortcutKeys = Keys.Control | Keys.Shift | Keys.R });
        fileMenu.DropDownItems.Add(new ToolStripMenuItem("E&xit", null, (s, ev) => Close()) { ShortcutKeys = Keys.Alt | Keys.F4 });

        menuStrip.Items.Add(fileMenu);

        var viewMenu = new ToolStripMenuItem("&View");
        var resetViewItem = new ToolStripMenuItem("&Reset View", null, (s, ev) => ResetView());
        resetViewItem.ToolTipText = "Clear the filters, collapse the tree, and restore the default sort and column layout";
        viewMenu.DropDownItems.Add(resetViewItem);
        menuStrip.Items.Add(viewMenu);

        var helpMenu = new ToolStripMenuItem("&Help");
        helpMenu.DropDownItems.Add(new ToolStripMenuItem("&Open Source Licenses…", null, OnMenuOpenSourceLicenses)
        { ToolTipText = "Every third-party component in Claim Disk and its license, in Notepad" });
        // Uninstall only when an installed copy exists; a portable run does not offer another copy's uninstaller.
        string uninstaller = InstalledUninstallerPath(out bool thisCopy);
        if (uninstaller != null && !thisCopy && PortableSetupInfo().Portable) uninstaller = null;
        if (uninstaller != null)
            helpMenu.DropDownItems.Add(new ToolStripMenuItem(
                thisCopy ? "&Uninstall Claim Disk…" : "&Uninstall Claim Disk (installed copy)…", null, (s, ev) => OnMenuUninstall(uninstaller, thisCopy)));
        helpMenu.DropDownItems.Add(new ToolStripSeparator());
        helpMenu.DropDownItems.Add(new ToolStripMenuItem("&About Claim Disk", null, OnMenuAboutLicense));

        menuStrip.Items.Add(helpMenu);

        MainMenuStrip = menuStrip;

        // ---- Toolbar
        Program.StartupLog("controls: toolbar");
        _toolStrip = new ToolStrip
        {
            GripStyle = ToolStripGripStyle.Hidden,
            RenderMode = ToolStripRenderMode.System,
            // Bottom padding lifts the control row clear of the focus rectangle, which otherwise
            // draws right across the boxes' bottom edges.
            Padding = new Padding(2, 3, 2, 7)
        };

        _driveCombo = new ToolStripComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            AutoSize = false,
            Size = new Size(220, 25),
            Overflow = ToolStripItemOverflow.Never
        };
        _driveCombo.ComboBox.DropDownWidth = 520;  // wider than the control: the list can grow

        _backButton = new ToolStripButton("\uE72B")
        {
            DisplayStyle = ToolStripItemDisplayStyle.Text,
            Font = new Font("Segoe MDL2 Assets", 10f),
            ToolTipText = "Back to the previous location",
            AutoSize = false,
            Size = new Size(30, 25),
            Enabled = false,
            Overflow = ToolStripItemOverflow.Never
        };
        _backButton.Click += (s, ev) => NavigateBack();
        _toolStrip.Items.Add(_backButton);

        _forwardButton = new ToolStripButton("\uE72A")
        {
            DisplayStyle = ToolStripItemDisplayStyle.Text,
            Font = new Font("Segoe MDL2 Assets", 10f),
            ToolTipText = "Forward",
            AutoSize = false,
            Size = new Size(30, 25),
            Enabled = false,
            Overflow = ToolStripItemOverflow.Never
        };
        _forwardButton.Click += (s, ev) => NavigateForward();
        _toolStrip.Items.Add(_forwardButton);

        _upButton = new ToolStripButton("\uE74A")
        {
            DisplayStyle = ToolStripItemDisplayStyle.Text,
            Font = new Font("Segoe MDL2 Assets", 10f),
            ToolTipText = "Up one level",
            AutoSize = false,
            Size = new Size(30, 25),
            Enabled = false,
            Overflow = ToolStripItemOverflow.Never
        };
        _upButton.Click += (s, ev) => NavigateUp();
        _toolStrip.Items.Add(_upButton);

        Program.StartupLog("controls: drives");
        PopulateDrives();
        Program.StartupLog("controls: drives listed");
        _driveCombo.SelectedIndexChanged += OnLocationChanged;
        _toolStrip.Items.Add(_driveCombo);

        _browseButton = new ToolStripButton("Browse")
        {
            ToolTipText = "Browse for a folder, drive, or network share to scan…",
            ImageScaling = ToolStripItemImageScaling.None,
            Overflow = ToolStripItemOverflow.Never,
            DisplayStyle = ToolStripItemDisplayStyle.ImageAndText,
            TextImageRelation = TextImageRelation.ImageBeforeText
        };
        // A neutral folder icon so it reads as "pick a folder" at a glance.
        Bitmap browseIc = null;
        try { browseIc = ShellIcons.FolderIcon?.ToBitmap(); } catch { }
        if (browseIc != null) _browseButton.Image = browseIc;
        _browseButton.Click += (s, ev) => BrowseForFolderAndScan();
        _toolStrip.Items.Add(_browseButton);

        _toolbarTip = new ToolTip();

        _scanButton = new Button
        {
            Image = GlyphBitmap("\uE72C", Color.FromArgb(60, 60, 60)),
            ImageAlign = ContentAlignment.MiddleCenter,
            AutoSize = false,
            Size = new Size(34, 25),
            UseVisualStyleBackColor = true,
            TabStop = false,
        };
        SetScanButtonHint("Re-scan");
        _scanButton.Click += OnScanClick;
        var scanHost = new ToolStripControlHost(_scanButton)
        {
            Overflow = ToolStripItemOverflow.Never,
            Margin = new Padding(2, 1, 2, 1)
        };
        _toolStrip.Items.Add(scanHost);

        var filterLabel = new ToolStripLabel("Filter:") { Overflow = ToolStripItemOverflow.Never };
        _toolStrip.Items.Add(filterLabel);

        _filterBox = new ToolStripTextBox
        {
            AutoSize = false,
            Size = new Size(380, 25),
            Overflow = ToolStripItemOverflow.Never
        };
        _filterBox.TextChanged += OnFilterChanged;
        _filterBox.TextBox.MinimumSize = new Size(380, 0);   // Mono 6.8 lays a ToolStripTextBox out 0 px wide otherwise
        _toolStrip.Items.Add(_filterBox);
        SetCueText(_filterBox.TextBox, "E.g. *.xlsx   C:\\Users\\*.pdf   Downloads\\*.iso");
        _filterBox.ToolTipText =
            "Filter by name or path. Examples:\r\n" +
            "  *.pdf                — all PDFs anywhere\r\n" +
            "  report*.xlsx         — names starting with 'report'\r\n" +
            "  Downloads\\*         — anything under a Downloads folder\r\n" +
            "  C:\\Users\\*.iso     — every .iso under C:\\Users\r\n" +
            "  *backup*\\*.zip      — .zip files under any 'backup' folder\r\n" +
            "Use \\ in the pattern to match against the full path; otherwise the name only.";

        // "Clear filter" button just right of the textbox.
        var clearFilterButton = new ToolStripButton("X")
        {
            ToolTipText = "Clear filter",
            DisplayStyle = ToolStripItemDisplayStyle.Text,
            Font = new Font("Segoe UI", 8f, FontStyle.Bold),
            Overflow = ToolStripItemOverflow.Never
        };
        clearFilterButton.Click += (s, ev) => { _filterBox.Text = ""; _filterBox.Focus(); };
        _toolStrip.Items.Add(clearFilterButton);

        // File-type filter
        _typeFilterCombo = new ToolStripComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            AutoSize = false,
            Size = new Size(180, 24),
            Overflow = ToolStripItemOverflow.Never,
            Margin = new Padding(4, 5, 6, 5)
        };
        _typeFilterCombo.ComboBox.DropDownWidth = 300;
        _typeFilterCombo.ComboBox.DrawMode = DrawMode.OwnerDrawVariable;
        _typeFilterCombo.ComboBox.ItemHeight = 19;
        _typeFilterCombo.ComboBox.MeasureItem += (s, ev) =>
        {
            if (_typeRowHeight <= 0) _typeRowHeight = MeasureTypeRowHeight(ev.Graphics);
            ev.ItemHeight = _typeRowHeight;
        };
        _typeFilterCombo.ComboBox.DrawItem += OnTypeFilterDrawItem;
        _typeFilterCombo.Items.AddRange(new object[]
        {
            "All",
            "Folders Only",
            "Files Only",
            "Documents (.pdf, .docx, .xlsx, .txt, …)",
            "Email (.eml, .msg, .pst, …)",
            "Images (.jpg, .png, .gif, .heic, …)",
            "Videos (.mp4, .mkv, .avi, .mov, …)",
            "Audio (.mp3, .flac, .wav, .m4a, …)",
            "Archives (.zip, .rar, .7z, .iso, …)",
            "Executables (.exe, .dll, .msi, .bat, …)"
        });
        _typeFilterCombo.SelectedIndex = 0;
        _typeFilterCombo.SelectedIndexChanged += OnTypeFilterChanged;
        _toolStrip.Items.Add(_typeFilterCombo);

        // Blue rounded outline around the type filter — drawn after the toolbar's own painting
        // so it rides on top.
        _toolStrip.Paint += (s, ev) =>
        {
            if (!_typeFilterCombo.Visible) return;
            Rectangle r = _typeFilterCombo.Bounds;
            r.Inflate(3, 3);
            ev.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (var pen = new Pen(Color.FromArgb(0, 120, 215), 1.6f))
            {
                ev.Graphics.DrawRoundedRectangle(pen, r.X, r.Y, r.Width, r.Height, 6f);
                ev.Graphics.SmoothingMode = SmoothingMode.Default;
            }
        };

        _freeSpaceLabel = new ToolStripLabel("")
        {
            Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            Alignment = ToolStripItemAlignment.Right,
            Overflow = ToolStripItemOverflow.Never
        };
        _toolStrip.Items.Add(_freeSpaceLabel);

        // Keep the filter box fitted to the toolbar as it resizes and lays out.
        _toolStrip.SizeChanged += (s, ev) => FitFilterBoxToToolbar();
        _toolStrip.LayoutCompleted += (s, ev) => FitFilterBoxToToolbar();

        // ---- Progress panel (hidden until scanning). Fills the breadcrumb bar while a scan runs.
        _progressPanel = new Panel
        {
            Dock = DockStyle.Fill,
            Visible = false,
            Padding = new Padding(8, 2, 8, 2),
            BackColor = Color.FromArgb(245, 246, 247)
        };
        _progressLabel = new Label
        {
            AutoSize = false,
            Location = new Point(8, 2),
            Size = new Size(ProgressLabelWidth, 20),
            Text = "Ready",
            TextAlign = ContentAlignment.MiddleLeft
        };
        _progressBar = new ProgressBar
        {
            Location = new Point(252, 4),
            Height = 16,
            Style = ProgressBarStyle.Continuous,
            Maximum = 1000
        };
        _stopScanButton = new Button { Text = "Stop", Size = new Size(54, 20) };
        _stopScanButton.FlatStyle = FlatStyle.System;  // native button rendering
        _stopScanButton.Click += OnStopScanClick;
        _progressPanel.Controls.Add(_progressBar);
        _progressPanel.Controls.Add(_stopScanButton);
        _progressPanel.Controls.Add(_progressLabel);
        _progressPanel.Resize += (s, ev) => LayoutProgressStrip();

        // ---- Breadcrumb bar (path shown as clickable folder links).
        _breadcrumbPanel = new Panel { Dock = DockStyle.Top, Height = 26, BackColor = Color.FromArgb(245, 246, 247) };
        _breadcrumbPanel.Paint += OnBreadcrumbPanelPaint;
        _breadcrumbPanel.MouseClick += OnBreadcrumbMouseClick;
        _breadcrumbPanel.MouseMove += OnBreadcrumbMouseMove;
        _breadcrumbPanel.MouseLeave += OnBreadcrumbMouseLeave;
        _breadcrumbTip = new ToolTip();
        _breadcrumbTip.SetToolTip(_breadcrumbPanel, "Click a folder to go there • Click empty space to copy the full path • Right-click for more");

        // Copy-path button at the left edge of the breadcrumb bar (hidden until shown).
        _copyPathButton = new Button
        {
            Dock = DockStyle.Left,
            Width = 30,
            FlatStyle = FlatStyle.Flat,
            Text = "\uE8C8",
            Font = new Font("Segoe MDL2 Assets", 9.5f),
            ForeColor = Color.FromArgb(70, 70, 70),
            BackColor = Color.FromArgb(245, 246, 247),
            TabStop = false,
            Cursor = Cursors.Hand,
            Visible = false
        };
        _copyPathButton.FlatAppearance.BorderSize = 0;
        _copyPathButton.FlatAppearance.MouseOverBackColor = HoverFill;
        _copyPathButton.Click += (s, ev) => CopyBreadcrumbPath();
        _breadcrumbTip.SetToolTip(_copyPathButton, "Copy the full path to the clipboard");
        _breadcrumbPanel.Controls.Add(_copyPathButton);
        _copyPathButton.BringToFront();
        _breadcrumbPanel.Controls.Add(_progressPanel);

        // ---- Status bar
        _statusStrip = new StatusStrip { ShowItemToolTips = true };
        _statusLabel = new ToolStripStatusLabel(
            AppInfo.NameWithVersion + " — Free for personal use. Business, government and non-profit use requires a license. Select a drive and click Scan.")
        { Spring = true };
        _statusLabel.TextAlign = ContentAlignment.MiddleLeft;

        _itemCountLabel = new ToolStripStatusLabel("")
        {
            TextAlign = ContentAlignment.MiddleRight,
            BorderSides = ToolStripStatusLabelBorderSides.Left,
            Padding = new Padding(8, 0, 8, 0)
        };

        _diskInfoLabel = new ToolStripStatusLabel("")
        {
            TextAlign = ContentAlignment.MiddleRight,
            BorderSides = ToolStripStatusLabelBorderSides.Left,
            Padding = new Padding(8, 0, 8, 0),
            ForeColor = Color.FromArgb(0, 128, 0),
            Font = new Font(Font.FontFamily, Font.Size, FontStyle.Bold)
        };

        _statsLabel = new ToolStripStatusLabel("")
        {
            TextAlign = ContentAlignment.MiddleRight,
            BorderSides = ToolStripStatusLabelBorderSides.Left,
            Padding = new Padding(8, 0, 8, 0),
            ToolTipText = "All sizes shown are size ON DISK (allocated clusters; compressed/sparse files at their stored size) — what actually occupies drive space."
        };

        _statusStrip.Items.Add(_statusLabel);
        _statusStrip.Items.Add(_statsLabel);
        _statusStrip.Items.Add(_diskInfoLabel);
        _statusStrip.Items.Add(_itemCountLabel);

        // ---- Split container: main view and resizable log panel.
        _splitContainer = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Vertical,
            Panel2Collapsed = true,
            SplitterDistance = 700,
            FixedPanel = FixedPanel.Panel2
        };

        // ---- Main list view
        Program.StartupLog("controls: list");
        _listView = new FastListView
        {
            Dock = DockStyle.Fill,
            View = System.Windows.Forms.View.Details,
            FullRowSelect = true,
            VirtualMode = true,
            VirtualListSize = 0,
            OwnerDraw = true,
            HeaderStyle = ColumnHeaderStyle.Clickable,
            BorderStyle = BorderStyle.None,
            MultiSelect = true,
            BackColor = Color.White
        };
        _listView.Columns.Add("Name", 220);
        _listView.Columns.Add("Size on Disk", 110, HorizontalAlignment.Right);
        _listView.Columns.Add("Usage", 140);
        _listView.Columns.Add("%", 60, HorizontalAlignment.Right);
        _listView.Columns.Add("Date Modified", 140);
        _listView.Columns.Add("Extension", 90);
        _listView.Columns.Add("Path", 0); // hidden column

        _listView.RetrieveVirtualItem += OnRetrieveVirtualItem;
        _listView.DrawColumnHeader += OnDrawColumnHeader;
        _listView.DrawItem += OnDrawItem;
        _listView.DrawSubItem += OnDrawSubItem;
        _listView.MouseClick += OnListViewClick;
        _listView.MouseDoubleClick += OnListViewDoubleClick;
        _listView.MouseMove += OnListViewMouseMove;
        _listView.MouseLeave += OnListViewMouseLeave;
        _listView.Resize += OnListViewResize;
        _listView.KeyDown += OnListViewKeyDown;
        _listView.SelectedIndexChanged += OnListViewSelectionChanged;
        _listView.ColumnClick += OnColumnClick;        // sorting
        _listView.DividerDoubleClick += OnColumnDividerDoubleClick;
        _listView.ColumnWidthChanging += OnColumnWidthChanging;
        _listView.ColumnWidthChanged += OnColumnWidthChanged;
        _listView.ItemDrag += OnListViewItemDrag;
        _splitContainer.Panel1.Controls.Add(_listView);
        _listView.ZoomWheel += delta => ApplyZoom(_zoom + (delta > 0 ? 0.1f : -0.1f));

        BuildSwitchOverlay();

        // ---- Log listbox
        _logList = new ListBox
        {
            Dock = DockStyle.Fill,
            Font = new Font("Consolas", 8.5f),
            BorderStyle = BorderStyle.None,
            IntegralHeight = false,
            SelectionMode = SelectionMode.MultiExtended,
            HorizontalScrollbar = true
        };
        var logContextMenu = new ContextMenuStrip();
        logContextMenu.Items.Add("Copy Selected", null, (s, ev) =>
        {
            if (_logList.SelectedItems.Count > 0)
            {
                var sb = new System.Text.StringBuilder();
                foreach (var item in _logList.SelectedItems)
                    sb.AppendLine(item.ToString());
                SafeClipboard(() => Clipboard.SetText(sb.ToString()));
            }
        });
        logContextMenu.Items.Add("Copy All", null, (s, ev) =>
        {
            if (_logList.Items.Count > 0)
            {
                var sb = new System.Text.StringBuilder();
                foreach (var item in _logList.Items)
                    sb.AppendLine(item.ToString());
                SafeClipboard(() => Clipboard.SetText(sb.ToString()));
            }
        });
        _logList.ContextMenuStrip = logContextMenu;
        _splitContainer.Panel2.Controls.Add(_logList);

        Controls.Add(_splitContainer);
        Controls.Add(_statusStrip);
        Controls.Add(_breadcrumbPanel);
        Controls.Add(_toolStrip);
        Controls.Add(menuStrip);

        // ---- Context menu
        _contextMenu = new ContextMenuStrip();
        _ctxOpenFile = new ToolStripMenuItem("Open File", null, OnContextOpenFile);
        _ctxOpenFolder = new ToolStripMenuItem("Open Folder", null, OnContextOpenFolder);
        _ctxOpenLocation = new ToolStripMenuItem("Open in Explorer", null, OnContextOpenExplorer);
        _ctxOpenFile.Font = new Font(_ctxOpenFile.Font, FontStyle.Bold);
        _ctxOpenFolder.Font = new Font(_ctxOpenFolder.Font, FontStyle.Bold);
        _contextMenu.Items.Add(_ctxOpenFile);
        _contextMenu.Items.Add(_ctxOpenFolder);
        _contextMenu.Items.Add(_ctxOpenLocation);
        var locateItem = new ToolStripMenuItem("Locate in Tree", null, OnContextLocateInTree);
        locateItem.Font = new Font(locateItem.Font, FontStyle.Bold);
        _contextMenu.Items.Add(locateItem);
        _contextMenu.Items.Add("Copy File", null, OnContextCopyToClipboard);
        _contextMenu.Items.Add("Cut", null, OnContextCutToClipboard);
        _contextMenu.Items.Add("Copy Name", null, OnContextCopyName);
        _contextMenu.Items.Add("Copy Path", null, OnContextCopyPath);
        _contextMenu.Items.Add("Copy Size", null, OnContextCopySize);
        _contextMenu.Items.Add("Rename", null, (s, ev) => RenameSelected());
        _contextMenu.Items.Add(new ToolStripSeparator());
        var deleteItem = new ToolStripMenuItem("Delete");
        deleteItem.Click += (s, ev) => DoDelete(false);
        _contextMenu.Items.Add(deleteItem);
        var deletePermanentItem = new ToolStripMenuItem("Delete Permanently");
        deletePermanentItem.ForeColor = Color.DarkRed;
        deletePermanentItem.Click += (s, ev) => DoDelete(true);
        _contextMenu.Items.Add(deletePermanentItem);
        _contextMenu.Items.Add(new ToolStripSeparator());
        _contextMenu.Items.Add("Properties", null, OnContextProperties);
        _contextMenu.Opening += OnContextMenuOpening;
        _listView.ContextMenuStrip = _contextMenu;

        _pollTimer = new System.Windows.Forms.Timer { Interval = 100, Enabled = false };
        _pollTimer.Tick += OnPollTick;

        // Auto-refresh timer (disabled by default)
        _refreshTimer = new System.Windows.Forms.Timer { Interval = 15000, Enabled = false };
        _refreshTimer.Tick += OnRefreshTick;

        // Row tooltip
        _rowToolTip = new ToolTip
        {
            InitialDelay = 400,
            ReshowDelay = 200,
            AutoPopDelay = 10000,
            UseAnimation = false,
            UseFading = false,
            ShowAlways = true
        };

        AdjustColumnWidths();
        Program.StartupLog("controls: laid out");
    }
}
