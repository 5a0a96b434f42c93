/*
 * Walks a folder tree on a background thread into a flat entry list, whose index is each entry's
 * Id, and serves rows of that tree to the window while the walk goes on. Start adds the root and
 * launches Walk, which pops folders from a stack, lists each through List under a time limit, adds
 * the children and adds their size to every ancestor. All shared state sits behind _gate; _version
 * rises with each folder, so RowCount rebuilds the rows, and children are sorted biggest first at
 * the end or, while running, on each rebuild. Rows carry UTF-8 name and path buffers that are
 * allocated on first use and kept until Free.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace DiskClaimerExplorer.Native;

/// <summary>
/// One scan: a walk of a folder tree on its own thread, and the rows read from it. Every member
/// that touches the tree holds _gate, so the window can read rows while the walk goes on.
/// </summary>
internal sealed partial class Scanner
{
    /// <summary>
    /// Values Poll returns; once the state has left Running, Fail and Cancel both return without
    /// changing anything.
    /// </summary>
    public const int Running = 1, Finished = 2, Failed = -1;
    /// <summary>
    /// File lengths round up to whole multiples of this, e.g. 5000 bytes counts as 8192 and 1 byte
    /// as 4096.
    /// </summary>
    private const ulong Cluster = 4096;
    private const int ListTimeoutMs = 30_000;
    private static readonly char[] Seps = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };

    /// <summary>
    /// Taken by every member that reads or changes entries, rows, counters or state, from the
    /// window and the walk thread alike.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<ScanEntry> _entries = new();
    /// <summary>
    /// Every buffer from Alloc, including ones an entry no longer points to; all of them are
    /// released only in Free.
    /// </summary>
    private readonly List<IntPtr> _allocs = new();
    private readonly CancellationTokenSource _cts = new();
    private readonly Stopwatch _clock = new();
    private readonly bool _isDirectoryScan;
    private Thread? _walker;
    private string _rootPath;
    /// <summary>
    /// _elapsedMs is time carried in from a loaded snapshot; reported times add the clock to it.
    /// </summary>
    private ulong _files, _folders, _elapsedMs;
    private int _state = Running;
    private uint _phase = 1;
    /// <summary>
    /// Once _sorted is set, Rows stops re-sorting children on each rebuild.
    /// </summary>
    private bool _incomplete, _sorted;
    private string _error = "";
    /// <summary>
    /// The folder being listed, reported by Progress; null when the walk is not in a folder.
    /// </summary>
    private ScanEntry? _current;

    // Rows: rebuilt when a call changed the view (_dirty), or on a row count after the walk moved on.
    private readonly List<ScanEntry> _rows = new();
    private bool _dirty = true;
    /// <summary>
    /// _version rises after each listed folder and at the end; _builtVersion is the version the
    /// rows were last built at.
    /// </summary>
    private int _version, _builtVersion = -1;
    private string _filter = "", _scope = "";

    /// <summary>
    /// Private: scans come only from Start or Load, and both add the root as entry 0 before
    /// anything reads Root.
    /// </summary>
    private Scanner(string rootPath, bool isDirectoryScan)
    {
        _rootPath = rootPath;
        _isDirectoryScan = isDirectoryScan;
    }

    private ScanEntry Root => _entries[0];

    /// <summary>Starts walking a folder; null when it is no folder. The root row is named after
    /// the folder ("Proj" for D:\Work\Proj, "C:\" for a volume root).</summary>
    public static Scanner? Start(string path, bool isDirectoryScan)
    {
        if (path.Length == 0 || !Directory.Exists(path)) return null;
        // For "D:\Work\Proj\" trimmed is "D:\Work\Proj"; for "C:\" it would be "C:", shorter than
        // the root, so it goes back to "C:\".
        string root = Path.GetPathRoot(path) ?? "", trimmed = path.TrimEnd(Seps);
        if (trimmed.Length < root.Length) trimmed = root;
        string name = Path.GetFileName(trimmed);

        var scan = new Scanner(trimmed, isDirectoryScan);
        long modified = Directory.GetLastWriteTimeUtc(trimmed).ToFileTimeUtc();
        // The root's size starts at 0 and grows as each folder below it is listed.
        scan.Add(name.Length > 0 ? name : trimmed, null, true, 0, modified).Expanded = true;
        EngineLog.Add("Scanning " + trimmed);
        scan._clock.Start();
        // A background thread, so an unfinished walk does not keep the process alive.
        scan._walker = new Thread(scan.Walk) { IsBackground = true, Name = "scan " + trimmed };
        scan._walker.Start();
        return scan;
    }

    /// <summary>
    /// Children lists are created on the first child only, so an entry with no children keeps
    /// Children null.
    /// </summary>
    private ScanEntry Add(string name, ScanEntry? parent, bool isDirectory, ulong size, long modified)
    {
        var e = new ScanEntry(_entries.Count, name, parent, isDirectory, size, modified);
        _entries.Add(e);
        if (parent != null) (parent.Children ??= new List<ScanEntry>()).Add(e);
        return e;
    }

    // ── The walk ────────────────────────────────────────────────────────────

    private readonly struct Item
    {
        /// <summary>
        /// The item is built inside the listing task, so its attribute and time reads fall under
        /// List's time limit.
        /// </summary>
        public Item(FileSystemInfo info)
        {
            Name = info.Name;
            IsDirectory = info is DirectoryInfo;
            var attributes = info.Attributes;
            bool known = (int)attributes != -1;             // -1: Mono could not stat it
            IsReparsePoint = known && (attributes & FileAttributes.ReparsePoint) != 0;
            // Folders and unreadable items get length 0.
            Length = known && info is FileInfo file ? file.Length : 0;
            Modified = known ? info.LastWriteTimeUtc.ToFileTimeUtc() : 0;
        }

        public readonly string Name;
        public readonly bool IsDirectory, IsReparsePoint;
        public readonly long Length, Modified;
    }

    /// <summary>
    /// Depth-first through a stack; a skipped folder stays with no children and size 0, and the
    /// walk goes on.
    /// </summary>
    private void Walk()
    {
        try
        {
            var pending = new Stack<ScanEntry>();
            pending.Push(Root);
            while (pending.Count > 0 && !_cts.IsCancellationRequested)
            {
                var dir = pending.Pop();
                string path;
                // The path is built under the lock because Rename can change names and _rootPath
                // meanwhile.
                lock (_gate) { _current = dir; path = PathOf(dir); }
                var items = List(path, dir == Root);
                if (items == null) continue;
                lock (_gate)
                {
                    if (_state != Running) break;           // canceled while this folder was read
                    ulong sum = 0;
                    foreach (var it in items)
                    {
                        // Size on disk: whole clusters; a reparse point holds none of its target's.
                        ulong size = it.IsDirectory || it.IsReparsePoint ? 0
                            : ((ulong)it.Length + Cluster - 1) / Cluster * Cluster;
                        var e = Add(it.Name, dir, it.IsDirectory, size, it.Modified);
                        // A reparse-point folder is counted but never pushed, so the walk does not
                        // descend into it.
                        if (!it.IsDirectory) _files++;
                        else { _folders++; if (!it.IsReparsePoint) pending.Push(e); }
                        sum += size;
                    }
                    // The folder's sum is added to it and every ancestor up to the root: three
                    // files of 1, 4096 and 5000 bytes add 4096 + 4096 + 8192 = 16384 to each.
                    for (var p = dir; p != null; p = p.Parent) p.Size += sum;
                    _phase = 2;
                    // The raised version makes the next RowCount rebuild the rows with the new
                    // entries.
                    _version++;
                }
            }
            lock (_gate)
            {
                _current = null;
                if (_state != Running) return;              // canceled or failed meanwhile
                _phase = 6;
                // Sizes are final here, so sorting once lets Rows skip sorting from now on.
                foreach (var e in _entries) e.Children?.Sort(BiggestFirst);
                _sorted = true;
                _version++;
                _state = Finished;
                _clock.Stop();
            }
            EngineLog.Add($"Scanned {_rootPath}: {NativeMethods.FormatNumber(_files)} files, "
                + $"{NativeMethods.FormatNumber(_folders)} folders, {NativeMethods.FormatSize(Root.Size)} in {_clock.ElapsedMilliseconds / 1000.0:F1} s"
                + (_incomplete ? " (incomplete)" : ""));
        }
        catch (Exception ex)
        {
            Fail("Scan failed: " + ex.Message);
        }
    }

    /// <summary>Lists one folder on a worker, so a folder that stops responding costs the walk
    /// no more than the time limit. Null when it was skipped.</summary>
    private Item[]? List(string path, bool isRoot)
    {
        // On a timeout the task is left running and its result is never read.
        var listing = Task.Run(() => new DirectoryInfo(path).GetFileSystemInfos().Select(i => new Item(i)).ToArray());
        try
        {
            // Wait returns false on timeout, throws OperationCanceledException on cancel, and
            // AggregateException when the listing threw.
            if (listing.Wait(ListTimeoutMs, _cts.Token)) return listing.Result;
            lock (_gate) _incomplete = true;
            EngineLog.Add($"{path} did not answer within {ListTimeoutMs / 1000} s; went on without it");
        }
        catch (OperationCanceledException) { }
        catch (AggregateException ex)
        {
            string why = ex.InnerException?.Message ?? ex.Message;
            // An unreadable root fails the scan; Walk then sees the state is no longer Running and
            // stops.
            if (isRoot) Fail("Cannot read " + path + ": " + why);
            else EngineLog.Add("Skipped " + path + ": " + why);
        }
        return null;
    }

    /// <summary>
    /// Larger size first; equal sizes by name, case-insensitive, so rows keep a fixed order between
    /// rebuilds.
    /// </summary>
    private static int BiggestFirst(ScanEntry a, ScanEntry b)
    {
        int bySize = b.Size.CompareTo(a.Size);
        return bySize != 0 ? bySize : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
    }

    private void Fail(string error)
    {
        lock (_gate)
        {
            if (_state != Running) return;
            _state = Failed;
            _error = error;
            _clock.Stop();
        }
        EngineLog.Add(error);
    }

    public void Cancel()
    {
        lock (_gate)
        {
            // State and error are set before the token is cancelled, so the walk's checks of
            // _state already see Failed.
            if (_state != Running) return;
            _state = Failed;
            _error = "Scan canceled by user";
            _phase = 8;
            _clock.Stop();
        }
        _cts.Cancel();
        // Join waits for the walk to leave; the cancelled token ends any pending List wait.
        _walker?.Join();
        EngineLog.Add("Scan of " + _rootPath + " canceled");
    }

    public void Free()
    {
        // Cancel returns early on a finished or failed scan, so the token is cancelled and the
        // thread joined again here before the buffers go.
        Cancel();
        _cts.Cancel();
        _walker?.Join();
        lock (_gate)
        {
            // After this, every name and path pointer handed out in rows or by Progress is
            // invalid.
            foreach (var p in _allocs) Marshal.FreeHGlobal(p);
            _allocs.Clear();
        }
    }

    // ── State ───────────────────────────────────────────────────────────────

    public int Poll() { lock (_gate) return _state; }

    public string Error { get { lock (_gate) return _error; } }

    public bool WasIncomplete { get { lock (_gate) return _incomplete; } }

    public void Progress(out uint phase, out ulong processed, out ulong total, out IntPtr path, out uint pathLen)
    {
        lock (_gate)
        {
            phase = _phase;
            processed = _files + _folders;
            total = 0;                                      // a walk cannot know it in advance
            path = IntPtr.Zero;
            pathLen = 0;
            if (_current == null) return;
            // The path is the scan's own buffer, valid until Free.
            AllocStrings(_current);
            path = _current.PathPtr;
            pathLen = _current.PathLen;
        }
    }

    public void Summary(out ulong files, out ulong folders, out ulong bytes, out ulong elapsedMs)
    {
        lock (_gate)
        {
            files = _files;
            folders = _folders;
            bytes = Root.Size;
            // Includes the time from a loaded snapshot on top of the clock.
            elapsedMs = _elapsedMs + (ulong)_clock.ElapsedMilliseconds;
        }
    }

    /// <summary>Live updates read an NTFS change journal; a walked tree has none.</summary>
    public int Refresh()
    {
        // Always fails, leaving the message for Error.
        lock (_gate) _error = "This volume has no NTFS change journal; re-scan to refresh it";
        return -1;
    }

    // ── Rows ────────────────────────────────────────────────────────────────

    public void SetFilter(string text) { lock (_gate) { _filter = text; _dirty = true; } }

    public void SetScope(string folder) { lock (_gate) { _scope = folder; _dirty = true; } }

    public uint RowCount()
    {
        lock (_gate)
        {
            // Only the count picks up new walk results; TryGetRow and GetRows then index the same
            // list the count came from.
            if (_builtVersion != _version) _dirty = true;
            return (uint)Rows().Count;
        }
    }

    public bool TryGetRow(uint index, out FfiRow row)
    {
        lock (_gate)
        {
            var rows = Rows();
            row = index < rows.Count ? MakeRow(rows[(int)index]) : default;
            return index < rows.Count;
        }
    }

    public uint GetRows(uint start, uint count, FfiRow[] buffer)
    {
        lock (_gate)
        {
            var rows = Rows();
            uint n = 0;
            // Stops at whichever comes first: count, the buffer's length, or the last row.
            for (; n < count && n < buffer.Length && start + n < rows.Count; n++)
                buffer[n] = MakeRow(rows[(int)(start + n)]);
            return n;
        }
    }

    /// <summary>Expands (true), collapses (false) or toggles (null) the folder at a row.</summary>
    public void SetExpanded(uint row, bool? expand)
    {
        lock (_gate)
        {
            var rows = Rows();
            // Out-of-range rows and files are ignored.
            if (row >= rows.Count || !rows[(int)row].IsDirectory) return;
            var e = rows[(int)row];
            e.Expanded = expand ?? !e.Expanded;
            _dirty = true;
        }
    }

    /// <summary>Back to tree mode with the entry's ancestors expanded; its row, or -1.</summary>
    public int NavigateTo(ulong id)
    {
        lock (_gate)
        {
            // The id is the entry's index, as MftIndex in its row gives it.
            if (id >= (ulong)_entries.Count) return -1;
            var e = _entries[(int)id];
            for (var p = e.Parent; p != null; p = p.Parent) p.Expanded = true;
            // Clearing the filter returns to tree mode, where the expanded ancestors make the
            // entry a row.
            _filter = "";
            _dirty = true;
            return Rows().IndexOf(e);
        }
    }

    /// <summary>Renames the entry at a row; its full path and those below it follow. The old
    /// strings stay allocated until Free, since the window may still hold them.</summary>
    public int Rename(uint row, string name)
    {
        lock (_gate)
        {
            var rows = Rows();
            if (row >= rows.Count || name.Length == 0) return -1;
            var e = rows[(int)row];
            // Renaming the root replaces the last part of the root path, e.g. D:\Work\Proj becomes
            // D:\Work\New.
            if (e.Parent == null) _rootPath = Path.Combine(Path.GetDirectoryName(_rootPath) ?? "", name);
            e.Name = name;
            // A zero pointer makes AllocStrings build a new buffer on next use; the old one stays
            // in _allocs.
            e.NamePtr = IntPtr.Zero;
            // Every path below the entry holds its name, so all of them are dropped; their names
            // stay.
            var below = new Stack<ScanEntry>();
            below.Push(e);
            while (below.Count > 0)
            {
                var x = below.Pop();
                x.PathPtr = IntPtr.Zero;
                x.Children?.ForEach(below.Push);
            }
            return 0;
        }
    }

    /// <summary>
    /// Callers hold _gate; the list is rebuilt only when marked dirty.
    /// </summary>
    private List<ScanEntry> Rows()
    {
        if (!_dirty) return _rows;
        _dirty = false;
        _builtVersion = _version;
        _rows.Clear();

        // Tree mode: the root and the children of expanded folders. Flat mode: every entry below
        // the scope (the root when none) whose name holds the filter text. Both depth-first,
        // biggest first.
        bool flat = _filter.Length > 0;
        // A scope applies only in flat mode; a scope that matches no entry gives no rows.
        var start = flat && _scope.Length > 0 ? Find(_scope) : Root;
        if (start == null) return _rows;
        var stack = new Stack<ScanEntry>();
        stack.Push(start);
        while (stack.Count > 0)
        {
            var e = stack.Pop();
            // Flat mode never lists the root; "*" matches every name.
            if (!flat || (e != Root && (_filter == "*" || e.Name.IndexOf(_filter, StringComparison.OrdinalIgnoreCase) >= 0)))
                _rows.Add(e);
            if (e.Children == null || !(flat || e.Expanded)) continue;
            if (!_sorted) e.Children.Sort(BiggestFirst);    // sizes still grow during the walk
            // Pushed last to first, so the first child pops first and depth-first order keeps
            // biggest first.
            for (int i = e.Children.Count - 1; i >= 0; i--) stack.Push(e.Children[i]);
        }
        return _rows;
    }

    private ScanEntry? Find(string path)
    {
        // Walks down by name, case-insensitive: a scope D:\Work\Proj\src\lib under root
        // D:\Work\Proj follows "src" then "lib".
        string root = _rootPath.TrimEnd(Seps), target = path.TrimEnd(Seps);
        if (target.Equals(root, StringComparison.OrdinalIgnoreCase)) return Root;
        if (!target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return null;
        ScanEntry? e = Root;
        foreach (var part in target.Substring(root.Length + 1).Split(Seps, StringSplitOptions.RemoveEmptyEntries))
        {
            e = e.Children?.Find(c => c.Name.Equals(part, StringComparison.OrdinalIgnoreCase));
            if (e == null) return null;
        }
        return e;
    }

    private FfiRow MakeRow(ScanEntry e)
    {
        AllocStrings(e);
        return new FfiRow
        {
            MftIndex = (ulong)e.Id,
            Size = e.Size,
            ParentSize = e.Parent?.Size ?? e.Size,
            Depth = e.Depth,
            IsDirectory = (byte)(e.IsDirectory ? 1 : 0),
            HasChildren = (byte)(e.Children?.Count > 0 ? 1 : 0),
            IsExpanded = (byte)(e.Expanded ? 1 : 0),
            ModifiedTime = e.Modified,
            NamePtr = e.NamePtr,
            NameLen = e.NameLen,
            FullPathPtr = e.PathPtr,
            FullPathLen = e.PathLen,
        };
    }

    private void AllocStrings(ScanEntry e)
    {
        if (e.NamePtr == IntPtr.Zero) e.NamePtr = Alloc(e.Name, out e.NameLen);
        if (e.PathPtr == IntPtr.Zero) e.PathPtr = Alloc(PathOf(e), out e.PathLen);
    }

    private IntPtr Alloc(string text, out uint length)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        // At least one byte is requested, so an empty name still gets a buffer; the returned
        // length stays 0.
        var p = Marshal.AllocHGlobal(Math.Max(bytes.Length, 1));
        Marshal.Copy(bytes, 0, p, bytes.Length);
        _allocs.Add(p);
        length = (uint)bytes.Length;
        return p;
    }

    private string PathOf(ScanEntry e)
    {
        if (e.Parent == null) return _rootPath;
        string dir = PathOf(e.Parent);
        // A path already ending in a separator, as "C:\" does, gets no second one.
        return Seps.Contains(dir[dir.Length - 1]) ? dir + e.Name : dir + Path.DirectorySeparatorChar + e.Name;
    }
}
