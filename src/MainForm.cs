/*
 * Holds the main window's controls and the shared navigation, scan, filter, sort, rename and busy
 * state that the form's methods read and update. It also has a few helpers: Win32 SendMessage
 * imports for edit-box placeholders and header sort arrows, a debug switch read from the
 * environment, a runner that does work on a background STA thread but waits only a bounded time,
 * and a renderer that draws icon-font glyphs into small bitmaps. The constructor builds the
 * controls through InitializeComponent and writes to Program.StartupLog before and after, and the
 * form logs again when it is first shown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;

namespace DiskClaimerExplorer;

public partial class MainForm : Form
{
    // ── Native message: the cue-banner placeholder in an edit box ────────────

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SendMessage(nint hWnd, int msg, nint wParam, string lParam);

    /// <summary>
    /// Sent through the string overload above. With CharSet.Unicode the text is marshalled as a
    /// UTF-16 pointer in lParam, which the edit control shows as its greyed placeholder.
    /// </summary>
    private const int EM_SETCUEBANNER = 0x1501;

    // ── Diagnostics ──────────────────────────────────────────────────────────
    //
    // Debug tracing is switched on by the CLAIMDISK_DEBUG environment variable;
    // any value other than empty, "0" or "false" turns it on.

    private static bool ComputeDebugEnabled()
    {
        var switchValue = Environment.GetEnvironmentVariable("CLAIMDISK_DEBUG");
        // A missing variable comes back as null, and IsNullOrWhiteSpace treats that the same as an
        // empty or all-space value.
        if (string.IsNullOrWhiteSpace(switchValue))
        {
            return false;
        }

        // Trimming first means " 0 " and " false " also count as off. The false comparison ignores
        // case, so "FALSE" is off too, while values like "no" or "off" switch tracing on.
        switchValue = switchValue.Trim();

        return switchValue != "0" &&
               !switchValue.Equals("false", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Run work off the UI thread, but only wait for it a bounded time.
    /// </summary>
    private static bool RunBounded(Action work, int milliseconds, string what)
    {
        // The event is set in the finally block, so it fires whether the work returns or throws. A
        // work item that throws quickly therefore still makes the method return true.
        var done = new ManualResetEventSlim(false);

        var thread = new Thread(() =>
        {
            try
            {
                work();
            }
            catch
            {
                // Failures of the work are swallowed; the caller only sees the timeout.
            }
            finally
            {
                done.Set();
            }
        })
        {
            // A background thread does not keep the process alive, so work that never finishes
            // cannot hold up exit after the wait has given up.
            IsBackground = true,
            Name = "ClaimDisk-" + what,
        };

        try
        {
            // SetApartmentState only takes effect before Start, which is why it is called here
            // rather than after the thread is running.
            thread.SetApartmentState(ApartmentState.STA);
        }
        catch
        {
            // Not supported here; a plain OS thread is still enough to wait on.
        }

        thread.Start();

        // On timeout, Wait returns false but nothing stops the thread. For example, with 2000 ms
        // and work that takes 5 s, this returns false and logs a warning, and the work still
        // finishes 3 s later with nobody observing it.
        if (done.Wait(milliseconds))
        {
            return true;
        }

        Program.StartupLog($"WARNING: {what} did not answer within {milliseconds} ms - carrying on without it");
        return false;
    }

    // ── State ────────────────────────────────────────────────────────────────

    private FastListView _listView = null!;
    /// <summary>
    /// Like the other fields initialised with null!, this only silences the nullable warning. It
    /// holds null until something assigns it, so it must not be used before the controls exist.
    /// </summary>
    private ToolStrip _toolStrip = null!;
    private StatusStrip _statusStrip = null!;
    private SplitContainer _splitContainer = null!;
    private ToolStripComboBox _driveCombo = null!;
    private Button _scanButton = null!;
    private ToolTip _toolbarTip = null!;
    private Label? _emptyLabel;
    private Panel? _switchOverlay;
    private Label? _overlayGlyph;
    private Label? _overlayTitle;
    private Label? _overlayDetail;
    private ProgressBar? _overlayBar;
    /// <summary>
    /// Replaces the scan button's hover text through the shared toolbar ToolTip, so _toolbarTip and
    /// _scanButton must both be assigned before this is called.
    /// </summary>
    private void SetScanButtonHint(string hint) => _toolbarTip.SetToolTip(_scanButton, hint);
    private TextBox? _renameBox;
    private bool _renameIsDir;

    // Navigation history (browser-style back/forward) + current scan scope.
    private readonly System.Collections.Generic.List<string> _backHistory = new();
    private readonly System.Collections.Generic.List<string> _forwardHistory = new();
    private System.Collections.Generic.List<(string Label, string FullPath, int Left, int Right, bool IsDirectory)> _breadcrumbSegments = new();
    private int _breadcrumbHoverIndex = -1;  // which segment is hovered (-1 = none)
    private bool _hasShownLocation;
    private string? _currentLocation;
    private string? _scanRootPath;
    private string? _scopePath;
    private uint _scopeBaseDepth;
    private ulong _scopeSize;
    private bool _suppressHistoryRecord;
    private ToolStripButton _backButton = null!;
    private ToolStripButton _forwardButton = null!;
    private ToolStripButton _upButton = null!;
    private ToolStripButton _browseButton = null!;
    /// <summary>
    /// Starts at DateTime.MinValue, the earliest possible value, so it is older than any real
    /// timestamp it is compared with.
    /// </summary>
    private DateTime _lastPartialFilterRebuild = DateTime.MinValue;
    private const int ProgressLabelWidth = 240;
    private int _busyDepth = 0;
    private bool _busyOverlay = false;
    private float _zoom = 1f;
    private ToolStripStatusLabel _statusLabel = null!;
    private ToolStripStatusLabel _statsLabel = null!;
    private ToolStripStatusLabel _itemCountLabel = null!;
    private ToolStripStatusLabel _diskInfoLabel = null!;
    private ToolStripLabel _freeSpaceLabel = null!;
    private ListBox _logList = null!;
    private ToolStripButton _logButton = null!;
    private System.Windows.Forms.Timer _pollTimer = null!;
    private System.Windows.Forms.Timer _refreshTimer = null!;
    private IntPtr _scanHandle = IntPtr.Zero;
    private ContextMenuStrip _contextMenu = null!;
    private ToolStripMenuItem _ctxOpenFile = null!;
    private ToolStripMenuItem _ctxOpenFolder = null!;
    private ToolStripMenuItem _ctxOpenLocation = null!;
    private int _contextRowIndex = -1;
    private string _contextPath = "";
    private bool _contextIsDirectory = false;
    private bool _contextFromBreadcrumb = false;
    private bool _contextTargetsBreadcrumb = false;
    private int _hoveredRowIndex = -1;
    private int _lastClickedRowIndex = -1;
    private int _tooltipRowIndex = -1;
    private ToolTip _rowToolTip = null!;
    /// <summary>
    /// The case-insensitive comparer makes paths that differ only in letter case count as one
    /// entry.
    /// </summary>
    private System.Collections.Generic.HashSet<string> _deletedPaths = new(StringComparer.OrdinalIgnoreCase);
    private List<uint>? _filteredRowMap = null;
    private int _sortColumn = -1;
    private bool _sortAscending = true;
    private string _wildcardFilter = "";
    private bool _searchSortApplied = false;
    private bool _userPickedSort = false;
    private bool _isDirectoryScan = false;
    private string _directoryScanPath = "";
    private Button _stopScanButton = null!;
    private Panel _progressPanel = null!;
    private ProgressBar _progressBar = null!;
    private Label _progressLabel = null!;
    private Panel _breadcrumbPanel = null!;
    private ToolTip _breadcrumbTip = null!;
    private Button _copyPathButton = null!;
    private ToolStripComboBox _typeFilterCombo = null!;
    /// <summary>
    /// Also compared without regard to case, so ".TXT" and ".txt" are the same extension here.
    /// </summary>
    private HashSet<string> _hintedExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private string _activeTypeFilter = "All";
    private bool _sizesLoaded = false;
    private bool _scanComplete = false;
    private bool _pathsVisible = false;
    private ToolStripTextBox _filterBox = null!;
    private System.Windows.Forms.Timer _autoPathsTimer = null!;
    private bool _userResizedColumns = false;
    private ToolStripMenuItem _serviceSettingsItem = null!;
    private ToolStripMenuItem _installServiceItem = null!;
    private bool _readingSizes = false;
    private ulong _cleanedBytes = 0;
    private bool _progressReached100 = false;
    private Dictionary<ulong, string> _renamedNames = new Dictionary<ulong, string>();
    private int _renameRowIndex = -1;
    private string _renameOldPath = "";
    private bool _dllFilterScopeSupported = true;
    private ulong _usageScaleMax = 1;
    private bool _usageScaleDirty = true;
    private bool _suppressLocationChange = false;
    private bool _shuttingDown = false;
    private string _scanModeNote = "";

    // ── Busy state ───────────────────────────────────────────────────────────

    private string _busyText = "";
    private string _busyPrevStatus = "";

    private bool _fittingFilterBox;

    private const string BrowseItemText = "Browse for a folder…";

    private int _lastLocationIndex;

    private long _lastInteractionMs;

    private ServiceWait? _serviceWait = null;
    private System.Windows.Forms.Timer? _serviceWaitTimer = null;

    private int _typeRowHeight;
    private System.Windows.Forms.Timer? _selectionTimer = null;
    private System.Windows.Forms.Timer? _filterTimer = null;
    private bool _sizingTypeList;

    // ── Win32: sort indicators in a real header ──────────────────────────────

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SendMessage(nint hWnd, int msg, nint wParam, ref HDITEM lParam);

    /// <summary>
    /// Overload for messages whose lParam is a plain number or handle, such as LVM_GETHEADER, which
    /// returns the list view's header control handle.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);

    /// <summary>
    /// Mask bit that tells HDM_GETITEM and HDM_SETITEM to read or write only the fmt field of
    /// HDITEM. HDF_SORTUP and HDF_SORTDOWN are fmt flags that draw the header's up or down sort
    /// arrow.
    /// </summary>
    private const uint HDI_FORMAT = 0x0004;
    private const int HDF_SORTUP = 0x0400;
    private const int HDF_SORTDOWN = 0x0200;
    private const int HDM_GETITEM = 0x120B;
    private const int HDM_SETITEM = 0x120C;
    private const int LVM_GETHEADER = 0x101F;

    // ── Column indices ───────────────────────────────────────────────────────

    private const bool ShowPathColumn = true;

    /// <summary>
    /// Fixed column positions used to index the list view's columns. They have to agree with the
    /// order the columns are created in, or sizes, dates and types end up read from the wrong
    /// column.
    /// </summary>
    private const int ColName = 0;
    private const int ColSize = 1;
    private const int ColUsage = 2;
    private const int ColPercent = 3;
    private const int ColDate = 4;
    private const int ColType = 5;
    private const int ColPath = 6;

    public MainForm()
    {
        // Logging on both sides of InitializeComponent brackets control construction. A startup
        // log that has this line but not the next one points to a failure or hang while building
        // controls.
        Program.StartupLog("MainForm: building controls");
        InitializeComponent();
        Program.StartupLog("MainForm: controls built");
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        Program.StartupLog("MainForm: window shown");
    }

    // Renders a Segoe MDL2 Assets glyph centred in a 16x16 bitmap.
    private static Bitmap GlyphBitmap(string glyph, Color color)
    {
        // The caller owns the returned bitmap and must dispose it. Only the Graphics and Font are
        // released inside this method.
        var bmp = new Bitmap(16, 16);
        using (var g = Graphics.FromImage(bmp))
        {
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            // Pixel units keep the 11 px glyph the same size regardless of screen DPI, so it fits
            // the fixed 16x16 canvas. NoPadding with both centre flags places it in the middle
            // without GDI's extra margins.
            using var font = new Font("Segoe MDL2 Assets", 11f, GraphicsUnit.Pixel);
            TextRenderer.DrawText(
                g, glyph, font, new Rectangle(0, 0, 16, 16), color,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
        return bmp;
    }
}
