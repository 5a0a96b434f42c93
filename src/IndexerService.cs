/*
 * Runs a background indexer that keeps one scan per enabled configured location, either held in
 * memory and refreshed from the change journal or rescanned on an interval, and writes snapshots
 * plus a status file that the app reads. A single worker thread loops about once a second. Each
 * pass reloads the configuration when the config file's write time or length changes, serves
 * scan-request files from the request folder, then tends each watch. Classify decides whether a
 * path is held continuously (a local fixed volume's root) or rescanned periodically. Status
 * changes only set a flag and are written together by PublishIfChanged; on stop, held scans are
 * saved and then freed.
 */
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace DiskClaimerExplorer;

/// <summary>
/// The background indexer: keeps a snapshot of each enabled configured location current and publishes
/// its progress in the status file (ServiceStore), serves the app's scan requests and follows changes
/// of the configuration. Runs as the service ClaimDiskIndexer (--service) or in a console (--index-console).
/// </summary>
public static class IndexerService
{
    /// <summary>Runs the indexer in the console, printing what it does, until Enter or Ctrl+C.</summary>
    public static void RunConsole()
    {
        // Signalled by Ctrl+C or by the Enter reader thread; RunConsole blocks on it before
        // stopping the indexer.
        using var done = new ManualResetEventSlim();
        // Setting Cancel keeps the process alive on Ctrl+C, so Stop can still save held scans.
        ConsoleCancelEventHandler onCancel = (_, e) => { e.Cancel = true; done.Set(); };
        Console.CancelKeyPress += onCancel;
        var indexer = new Indexer(console: true);
        Console.WriteLine($"Claim Disk indexer: data in {ServiceStore.BaseDir}. Press Enter or Ctrl+C to stop.");
        // Start returns at once; the work runs on the indexer's own background thread.
        indexer.Start();
        // Enter stops; an input at its end (no terminal) leaves Ctrl+C.
        new Thread(() => { try { if (Console.In.ReadLine() != null) done.Set(); } catch { } }) { IsBackground = true }.Start();
        done.Wait();
        // The handler is removed before Stop, so a second Ctrl+C during a slow shutdown falls back
        // to the default console behaviour.
        Console.CancelKeyPress -= onCancel;
        indexer.Stop();
    }

    /// <summary>Hands the indexer to the Service Control Manager as the service ClaimDiskIndexer.</summary>
    public static void RunAsService() => ServiceBase.Run(new Host());

    /// <summary>How the indexer watches a location: Continuous for a local fixed volume's root, Periodic otherwise.</summary>
    public static (LocationKind Kind, MonitorMode Mode) Classify(string path)
    {
        // A null path is classified as an empty string, which KindOf reports as Unknown, giving
        // Periodic.
        var kind = KindOf(path ?? "");
        return (kind, kind == LocationKind.LocalFixed ? MonitorMode.Continuous : MonitorMode.Periodic);
    }

    /// <summary>
    /// Text checks come before DriveInfo: UNC forms and letters listed by
    /// ServiceStore.PersistentMappedLetters are decided without asking the volume.
    /// </summary>
    private static LocationKind KindOf(string path)
    {
        // Strips the long-path prefix, so \\?\C:\ is judged as C:\ and \\?\UNC\srv\share reaches
        // the next check as UNC\srv\share.
        var p = path.StartsWith(@"\\?\", StringComparison.Ordinal) ? path.Substring(4) : path;
        if (p.StartsWith(@"\\", StringComparison.Ordinal) || p.StartsWith(@"UNC\", StringComparison.OrdinalIgnoreCase))
            return LocationKind.NetworkShare;
        // A lettered path needs at least two characters: "C" fails, "C:" passes.
        bool letter = p.Length >= 2 && char.IsLetter(p[0]) && p[1] == ':';
        if (letter && ServiceStore.PersistentMappedLetters().Contains(char.ToUpperInvariant(p[0])))
            return LocationKind.NetworkDrive;
        // A relative path such as data\logs has no volume to ask about, so it is Unknown.
        if (!letter && !Path.IsPathRooted(p)) return LocationKind.Unknown;
        try
        {
            // DriveInfo gets only the letter for lettered paths and the whole path otherwise; any
            // exception it throws makes the location Unknown.
            var drive = new DriveInfo(letter ? p.Substring(0, 1) : p);
            switch (drive.DriveType)
            {
                case DriveType.Network: return LocationKind.NetworkDrive;
                case DriveType.Removable:
                case DriveType.CDRom: return LocationKind.Removable;
                case DriveType.Fixed:
                case DriveType.Ram:
                    // Only a path PathsEqual matches to the volume root counts as LocalFixed: C:\
                    // gives LocalFixed, C:\Users gives LocalFolder. RAM disks are treated like
                    // fixed volumes.
                    return ServiceStore.PathsEqual(drive.RootDirectory.FullName, p) ? LocationKind.LocalFixed : LocationKind.LocalFolder;
                default: return LocationKind.Unknown;
            }
        }
        catch { return LocationKind.Unknown; }
    }

    /// <summary>
    /// Adapts Indexer to ServiceBase: a start from the Service Control Manager creates and starts a
    /// service-mode Indexer, and both stop and system shutdown call its Stop, which saves held
    /// scans.
    /// </summary>
    private sealed class Host : ServiceBase
    {
        private Indexer? _indexer;

        public Host()
        {
            ServiceName = ServiceStore.ServiceName;
            CanStop = true;
            CanShutdown = true;
            // With AutoLog off, ServiceBase writes no start or stop event-log entries; the indexer
            // keeps its own log file.
            AutoLog = false;
        }

        /// <summary>
        /// Start only spawns the worker thread, so OnStart returns quickly.
        /// </summary>
        protected override void OnStart(string[] args) => (_indexer = new Indexer(console: false)).Start();
        protected override void OnStop() => _indexer?.Stop();
        protected override void OnShutdown() => OnStop();
    }

    // ---- Network credentials: mpr.dll

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NetResource
    {
        /// <summary>
        /// Field order and Unicode strings follow the Win32 NETRESOURCEW layout that
        /// WNetAddConnection2W reads.
        /// </summary>
        public uint dwScope, dwType, dwDisplayType, dwUsage;
        public string? lpLocalName, lpRemoteName, lpComment, lpProvider;
    }

    private const uint RESOURCETYPE_DISK = 1;

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetAddConnection2W(ref NetResource resource, string? password, string? user, uint flags);
    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetCancelConnection2W(string name, uint flags, bool force);

    /// <summary>\\server\share of a UNC path.</summary>
    private static string ShareOf(string unc)
    {
        // All leading backslashes are trimmed and the first two segments form the share:
        // \\srv\data\sub gives \\srv\data, while \\srv alone is returned unchanged.
        var parts = unc.TrimStart('\\').Split('\\');
        return parts.Length >= 2 ? @"\\" + parts[0] + @"\" + parts[1] : unc;
    }

    /// <summary>One watched location.</summary>
    private sealed class Watch
    {
        public MonitoredLocation Location = new();
        public string Device = "";              // the path scanned (a mapped letter as its share)
        public LocationKind Kind;
        public MonitorMode Mode;
        public IntPtr Handle;                   // kept for a Continuous location
        /// <summary>
        /// Set when a refresh reports changes and cleared by a successful Save.
        /// </summary>
        public bool Dirty;
        /// <summary>
        /// LastAttemptUtc starts at MinValue, so a new watch without a usable snapshot is scanned
        /// on its first Tend; NextRefreshUtc paces the journal refreshes.
        /// </summary>
        public DateTime LastAttemptUtc = DateTime.MinValue, NextRefreshUtc, LastSaveUtc;
        /// <summary>
        /// The same object is stored in the indexer's status list, so changes to it are what gets
        /// published.
        /// </summary>
        public LocationStatus Status = new();
    }

    private sealed class Indexer
    {
        private readonly bool _console;
        private readonly object _logLock = new();
        /// <summary>
        /// Cuts short the idle wait between passes, so Stop is noticed at once.
        /// </summary>
        private readonly AutoResetEvent _wake = new(false);
        /// <summary>
        /// Keyed by ServiceStore.LocationKey of each enabled location's path.
        /// </summary>
        private readonly Dictionary<string, Watch> _watches = new();
        /// <summary>
        /// The published list; besides watched locations, it can hold entries for rejected scan
        /// requests.
        /// </summary>
        private readonly Dictionary<string, LocationStatus> _statuses = new();
        private ServiceConfig _config = new();
        /// <summary>
        /// Write time and length of the config file at its last read; default means not yet read.
        /// </summary>
        private (DateTime, long) _configStamp;
        private bool _statusChanged;
        /// <summary>
        /// Volatile because Stop sets it on another thread, while the worker loop and a running
        /// scan read it.
        /// </summary>
        private volatile bool _stopping;
        private Thread? _thread;

        public Indexer(bool console) => _console = console;

        public void Start()
        {
            _thread = new Thread(Run) { IsBackground = true, Name = "indexer" };
            _thread.Start();
        }

        /// <summary>Cancels a running scan, saves what changed and waits for the worker to end.</summary>
        public void Stop()
        {
            _stopping = true;
            _wake.Set();
            // Waits up to 60 seconds; a running scan checks _stopping between its 100 ms sleeps,
            // and the worker's finally block saves held scans before the thread ends.
            if (_thread != null && !_thread.Join(TimeSpan.FromSeconds(60))) Log("the indexer did not stop within a minute");
        }

        private void Run()
        {
            try
            {
                Log($"indexer started (data in {ServiceStore.BaseDir})");
                // Both folders exist before the first pass, so ServeRequests and Save can rely on
                // them.
                Directory.CreateDirectory(ServiceStore.SnapshotDir);
                Directory.CreateDirectory(ServiceStore.RequestDir);
                // A default file is written only when none exists; an existing but unreadable file
                // is left alone and reported by ReloadConfigIfChanged.
                if (!File.Exists(ServiceStore.ConfigPath))
                {
                    ServiceStore.SaveConfig(ServiceStore.DefaultConfig());
                    Log("wrote the default configuration to " + ServiceStore.ConfigPath);
                }
                while (!_stopping)
                {
                    try
                    {
                        ReloadConfigIfChanged();
                        ServeRequests();
                        foreach (var w in _watches.Values.ToList())
                        {
                            // Stop is checked between locations; a scan that is already running
                            // checks it itself.
                            if (_stopping) break;
                            Tend(w);
                        }
                    }
                    catch (Exception e) { Log("unexpected: " + e); }
                    // Runs even after an exception, so status changes already made are still
                    // written.
                    PublishIfChanged();
                    // Sleeps up to one second, or until Stop sets the event; this pass rate bounds
                    // how finely intervals, refreshes and saves are timed.
                    _wake.WaitOne(1000);
                }
            }
            catch (Exception e) { Log("the indexer failed: " + e); }
            finally
            {
                // On exit, every held scan with unsaved changes is saved before it is freed.
                foreach (var w in _watches.Values) Release(w, save: true);
                PublishIfChanged();
                Log("indexer stopped");
            }
        }

        // ---- Configuration

        private void ReloadConfigIfChanged()
        {
            var stamp = ConfigStamp();
            // An equal write time and length means the file is unchanged and is not parsed again.
            if (stamp == _configStamp) return;
            ServiceConfig config;
            try { config = ServiceStore.LoadConfig(); }
            catch (Exception e)
            {
                Log("the configuration could not be read, keeping the previous one: " + e.Message);
                // The stamp is recorded even on failure, so a bad file is reported once rather
                // than every second, and is read again only after it changes.
                _configStamp = stamp;
                return;
            }
            // A default stamp means this is the first load, which is not logged as a change.
            if (_configStamp != default) Log("configuration changed");
            _configStamp = stamp;
            Apply(config);
        }

        private static (DateTime, long) ConfigStamp()
        {
            var info = new FileInfo(ServiceStore.ConfigPath);
            // Pairing the length with the write time lets a rewrite with the same timestamp but a
            // different size still count as a change.
            return info.Exists ? (info.LastWriteTimeUtc, info.Length) : default;
        }

        /// <summary>
        /// Reconciles the watches with the configuration. Dropped or disabled locations are saved
        /// and removed. Kept ones only take the new settings. New ones are classified, given a
        /// waiting status and loaded from any snapshot; kind and mode are decided only when a watch
        /// is created.
        /// </summary>
        private void Apply(ServiceConfig config)
        {
            _config = config;
            var wanted = new Dictionary<string, MonitoredLocation>();
            foreach (var l in config.Locations.Where(l => l.Enabled && !string.IsNullOrWhiteSpace(l.Path)))
            {
                var key = ServiceStore.LocationKey(l.Path);
                // When two entries map to the same key, the first one wins.
                if (!wanted.ContainsKey(key)) wanted[key] = l;
            }
            foreach (var key in _watches.Keys.Where(k => !wanted.ContainsKey(k)).ToList())
            {
                Log("no longer indexing " + _watches[key].Location.Path);
                // Saved before removal so recent changes reach the snapshot; its status then
                // leaves the published list.
                Release(_watches[key], save: true);
                _watches.Remove(key);
                _statuses.Remove(key);
                _statusChanged = true;
            }
            foreach (var pair in wanted)
            {
                // An existing watch keeps its handle, kind and mode; settings read later, such as
                // the interval or credentials, take effect on the next use.
                if (_watches.TryGetValue(pair.Key, out var known)) { known.Location = pair.Value; continue; }
                var (kind, mode) = Classify(pair.Value.Path);
                var w = new Watch
                {
                    Location = pair.Value,
                    Device = ServiceStore.TranslateMappedPath(pair.Value.Path, true),
                    Kind = kind,
                    Mode = mode,
                    Status = new LocationStatus { Path = pair.Value.Path, State = "Waiting to scan" },
                };
                _watches[pair.Key] = w;
                _statuses[pair.Key] = w.Status;
                _statusChanged = true;
                Log($"indexing {w.Location.Path} ({kind}, {mode})");
                // Can mark the watch Ready at once when a readable snapshot exists.
                LoadSnapshot(w);
            }
        }

        private TimeSpan Interval(Watch w)
        {
            // A positive per-location interval wins, otherwise DefaultNetworkIntervalMinutes
            // applies, and anything below 1 becomes one minute: 0 with a default of 0 gives 1
            // minute.
            int minutes = w.Location.IntervalMinutes > 0 ? w.Location.IntervalMinutes : _config.DefaultNetworkIntervalMinutes;
            return TimeSpan.FromMinutes(Math.Max(1, minutes));
        }

        // ---- Requests

        private void ServeRequests()
        {
            string[] files;
            // A missing or unreadable request folder just skips this pass.
            try { files = Directory.GetFiles(ServiceStore.RequestDir, "*.request"); }
            catch { return; }
            foreach (var file in files)
            {
                if (_stopping) return;
                string location;
                try { location = File.ReadAllText(file).Trim(); }
                catch { continue; }                                   // still being written
                Log("scan requested: " + location);
                // The check uses the device path, so a mapped letter is judged as its share.
                var device = ServiceStore.TranslateMappedPath(location, true);
                var kind = Classify(device).Kind;
                // Rejects an empty request, an Unknown kind or a folder that does not exist. The
                // status under the request's key gets an Unreachable or Error state, the file is
                // deleted, and the configuration is left unchanged.
                if (location.Length == 0 || kind == LocationKind.Unknown || !Directory.Exists(device))
                {
                    var key = ServiceStore.LocationKey(location);
                    if (!_statuses.ContainsKey(key)) _statuses[key] = new LocationStatus { Path = location };
                    SetState(_statuses[key], kind is LocationKind.NetworkShare or LocationKind.NetworkDrive
                        ? $"Unreachable: {location} cannot be reached"
                        : $"Error: {location} is no folder this service can scan");
                    PublishIfChanged();
                    TryDelete(file);
                    continue;
                }

                // The location becomes tracked: added to (or enabled in) the configuration.
                var config = _config;
                // Adds the location or re-enables a disabled entry, then saves; the stamp taken
                // right after saving keeps the loop from reloading the file it just wrote.
                var entry = config.Find(location);
                if (entry == null) config.Locations.Add(entry = new MonitoredLocation { Path = location, Enabled = true });
                entry.Enabled = true;
                try { ServiceStore.SaveConfig(config); _configStamp = ConfigStamp(); }
                catch (Exception e) { Log("the configuration could not be saved: " + e.Message); }
                Apply(config);
                // The requested location is scanned right away instead of waiting for Tend; a
                // watch that was loaded from a snapshot is rescanned too.
                if (_watches.TryGetValue(ServiceStore.LocationKey(location), out var w)) Scan(w);
                PublishIfChanged();
                TryDelete(file);
            }
        }

        private static void TryDelete(string file)
        {
            try { File.Delete(file); } catch { }
        }

        // ---- Watching

        /// <summary>At start, a snapshot on disk stands for the last scan.</summary>
        private void LoadSnapshot(Watch w)
        {
            var snap = ServiceStore.SnapshotPathFor(w.Location.Path);
            if (!File.Exists(snap)) return;
            SetState(w.Status, "Loading…");
            PublishIfChanged();
            // The header is read first; a non-zero result leaves the watch waiting, and since
            // LastAttemptUtc is still MinValue, the first Tend scans it.
            if (NativeMethods.scanner_snapshot_info(snap, (uint)snap.Length, out _, out var entries, out var total, out _) != 0)
            {
                Log("unreadable snapshot, rescanning: " + snap);
                SetState(w.Status, "Waiting to scan");
                return;
            }
            // Only a Continuous watch keeps the loaded scan in memory, with a refresh due at once;
            // a Periodic watch only publishes the snapshot's totals.
            if (w.Mode == MonitorMode.Continuous)
            {
                w.Handle = NativeMethods.scanner_load_snapshot(snap, (uint)snap.Length);
                if (w.Handle == IntPtr.Zero) { SetState(w.Status, "Waiting to scan"); return; }
                w.NextRefreshUtc = DateTime.UtcNow;
            }
            // The file's write time stands for the last attempt and save, so the next periodic
            // rescan follows one interval after it: a snapshot written 10 minutes ago with a
            // 60-minute interval is rescanned in about 50 minutes.
            var saved = File.GetLastWriteTimeUtc(snap);
            w.LastAttemptUtc = w.LastSaveUtc = saved;
            Ready(w, entries, total, saved);
            Log($"loaded {w.Location.Path} from its snapshot ({entries} entries)");
        }

        private void Tend(Watch w)
        {
            var now = DateTime.UtcNow;
            // With no held scan, the watch is rescanned once Interval has passed since the last
            // attempt, whether that attempt succeeded or failed.
            if (w.Handle == IntPtr.Zero)
            {
                if (now - w.LastAttemptUtc >= Interval(w)) Scan(w);
                return;
            }
            if (now >= w.NextRefreshUtc)
            {
                // The next refresh is scheduled before calling, so a failing or slow refresh does
                // not repeat within UsnPollSeconds; values below 1 act as one second.
                w.NextRefreshUtc = now.AddSeconds(Math.Max(1, _config.UsnPollSeconds));
                if (NativeMethods.scanner_refresh(w.Handle, out var added, out var removed, out var modified) < 0)
                {
                    // No change journal: rescanned on the interval instead.
                    Log($"{w.Location.Path}: {NativeMethods.GetErrorText(w.Handle)}; rescanning every {Interval(w).TotalMinutes} min instead");
                    // Release saves pending changes first; with the handle cleared, the next Tend
                    // treats the watch as periodic.
                    Release(w, save: true);
                    w.Mode = MonitorMode.Periodic;
                    return;
                }
                // Only a refresh that changed something marks the watch dirty and updates the
                // counts; LastScanUtc keeps showing the full scan's time.
                if (added + removed + modified > 0)
                {
                    w.Dirty = true;
                    NativeMethods.scanner_get_summary(w.Handle, out var files, out var folders, out var bytes, out _);
                    Ready(w, files + folders, bytes, w.Status.LastScanUtc);
                }
            }
            // Changes are batched: a dirty scan is saved once SnapshotSaveSeconds (at least 1)
            // have passed since the last save.
            if (w.Dirty && now - w.LastSaveUtc >= TimeSpan.FromSeconds(Math.Max(1, _config.SnapshotSaveSeconds)))
                Save(w);
        }

        private void Scan(Watch w)
        {
            // Any held scan is freed unsaved because this scan replaces it; setting the attempt
            // time first makes a failure also wait a full interval.
            Release(w, save: false);
            w.LastAttemptUtc = DateTime.UtcNow;
            var path = w.Device;
            string? share = null;
            try
            {
                // Credentials apply only to a UNC device path with a username, and the connection
                // is made to the share root, not the subfolder.
                if (path.StartsWith(@"\\", StringComparison.Ordinal) && !string.IsNullOrEmpty(w.Location.Username))
                {
                    var remote = ShareOf(path);
                    var res = new NetResource { dwType = RESOURCETYPE_DISK, lpRemoteName = remote };
                    // A non-zero result aborts the scan and is shown as the Win32 error code in
                    // the state.
                    int rc = WNetAddConnection2W(ref res, ServiceStore.UnprotectSecret(w.Location.PasswordProtected), w.Location.Username, 0);
                    if (rc != 0)
                    {
                        Fail(w, $"Unreachable: {remote} refused {w.Location.Username} (error {rc})");
                        return;
                    }
                    // Recorded only on success, so the finally block cancels only a connection
                    // this scan made.
                    share = remote;
                    Log($"connected to {share} as {w.Location.Username}");
                }
                if (!Directory.Exists(path))
                {
                    // A missing network or removable location reads as Unreachable; a missing
                    // local one reads as Error.
                    Fail(w, w.Kind is LocationKind.NetworkShare or LocationKind.NetworkDrive or LocationKind.Removable
                        ? $"Unreachable: {path} cannot be reached" : $"Error: {path} does not exist");
                    return;
                }
                Log("scanning " + path);
                SetState(w.Status, "Scanning…");
                PublishIfChanged();
                // A Continuous watch on a bare volume such as C: or C:\ is scanned by drive
                // letter; anything else, like C:\Users, uses the directory scan.
                bool volume = w.Mode == MonitorMode.Continuous && path.Length <= 3 && path.Length >= 2 && char.IsLetter(path[0]) && path[1] == ':';
                var h = volume ? NativeMethods.scanner_start(path[0]) : NativeMethods.scanner_start_directory(path, (uint)path.Length);
                if (h == IntPtr.Zero) { Fail(w, $"Error: the scan of {path} could not start"); return; }
                int poll;
                bool canceled = false;
                var published = DateTime.MinValue;
                // Polls every 100 ms while the native state is Running; on Stop, the scan is
                // cancelled once and the loop waits for it to end.
                while ((poll = NativeMethods.scanner_poll(h)) == Native.Scanner.Running)
                {
                    if (_stopping && !canceled) { NativeMethods.scanner_cancel(h); canceled = true; }
                    // Progress is published at most every 500 ms, which limits writes of the
                    // status file.
                    if (DateTime.UtcNow - published > TimeSpan.FromMilliseconds(500))
                    {
                        NativeMethods.scanner_get_progress(h, out var phase, out var processed, out var total, out _, out _);
                        w.Status.ScanPhase = phase;
                        w.Status.ScanProcessed = processed;
                        w.Status.ScanTotal = total;
                        _statusChanged = true;
                        PublishIfChanged();
                        published = DateTime.UtcNow;
                    }
                    Thread.Sleep(100);
                }
                // Any end other than Finished frees the handle; an error text containing "cancel"
                // is shown as Canceled.
                if (poll != Native.Scanner.Finished)
                {
                    var error = NativeMethods.GetErrorText(h);
                    NativeMethods.scanner_free(h);
                    Fail(w, error.IndexOf("cancel", StringComparison.OrdinalIgnoreCase) >= 0 ? "Canceled" : "Error: " + error);
                    return;
                }
                // On success the handle is kept for saving; a Continuous watch keeps holding it
                // and refreshes after UsnPollSeconds, while a Periodic one frees it right after.
                w.Handle = h;
                w.Status.LastScanUtc = DateTime.UtcNow;
                Save(w);
                if (w.Mode == MonitorMode.Continuous) w.NextRefreshUtc = DateTime.UtcNow.AddSeconds(Math.Max(1, _config.UsnPollSeconds));
                else Release(w, save: false);
            }
            catch (Exception e) { Fail(w, "Error: " + e.Message); }
            finally
            {
                // Cancels the share connection this scan made, whether the scan finished, failed
                // or threw.
                if (share != null) WNetCancelConnection2W(share, 0, false);
            }
        }

        /// <summary>Writes the snapshot of a held scan and publishes it as ready.</summary>
        private void Save(Watch w)
        {
            SetState(w.Status, "Saving…");
            PublishIfChanged();
            var snap = ServiceStore.SnapshotPathFor(w.Location.Path);
            // The folder is created again in case it was removed while the indexer ran.
            Directory.CreateDirectory(ServiceStore.SnapshotDir);
            // On failure Dirty stays set and LastSaveUtc stays old, so Tend retries the save on a
            // later pass.
            if (NativeMethods.scanner_save_snapshot(w.Handle, snap, (uint)snap.Length) != 0)
            {
                Fail(w, "Error: the snapshot could not be saved: " + NativeMethods.GetErrorText(w.Handle));
                return;
            }
            w.Dirty = false;
            w.LastSaveUtc = DateTime.UtcNow;
            // Entries are published as files plus folders.
            NativeMethods.scanner_get_summary(w.Handle, out var files, out var folders, out var bytes, out _);
            Ready(w, files + folders, bytes, w.Status.LastScanUtc);
            Log($"saved {w.Location.Path}: {files + folders} entries, {bytes} bytes");
        }

        /// <summary>Frees a held scan, saving its changes first when asked.</summary>
        private void Release(Watch w, bool save)
        {
            if (w.Handle == IntPtr.Zero) return;
            try
            {
                if (save && w.Dirty) Save(w);
                NativeMethods.scanner_free(w.Handle);
            }
            catch (Exception e) { Log("releasing " + w.Location.Path + ": " + e.Message); }
            // The handle is cleared even when saving or freeing threw, so it is not freed a second
            // time.
            w.Handle = IntPtr.Zero;
        }

        // ---- Status

        private void Ready(Watch w, ulong entries, ulong totalSize, DateTime lastScanUtc)
        {
            var s = w.Status;
            s.Entries = entries;
            s.TotalSize = totalSize;
            s.LastScanUtc = lastScanUtc;
            // Copies the watch's save time so the status shows when the snapshot was written.
            s.LastSaveUtc = w.LastSaveUtc;
            SetState(s, "Ready");
            PublishIfChanged();
        }

        private void Fail(Watch w, string state)
        {
            Log(w.Location.Path + ": " + state);
            SetState(w.Status, state);
            PublishIfChanged();
        }

        private void SetState(LocationStatus s, string state)
        {
            s.State = state;
            // Every state change zeroes the scan progress; a running scan sets it again on its
            // next update.
            s.ScanPhase = 0;
            s.ScanProcessed = 0;
            s.ScanTotal = 0;
            _statusChanged = true;
        }

        private void PublishIfChanged()
        {
            if (!_statusChanged) return;
            try
            {
                ServiceStore.SaveStatus(new ServiceStatus { UpdatedUtc = DateTime.UtcNow, Locations = _statuses.Values.ToList() });
                // Cleared only after a successful write, so a failed write is retried on the next
                // call.
                _statusChanged = false;
            }
            catch (Exception e) { Log("the status could not be written (tried again later): " + e.Message); }
        }

        private void Log(string line)
        {
            var text = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {line}";
            // Log runs on the worker and, through Stop, on the caller's thread, so the console and
            // file writes are serialized.
            lock (_logLock)
            {
                if (_console) Console.WriteLine(text);
                try
                {
                    var log = ServiceStore.LogPath;
                    Directory.CreateDirectory(ServiceStore.BaseDir);
                    // Once the log file exceeds 1 MiB (1 << 20 bytes), it is deleted and started
                    // over.
                    if (File.Exists(log) && new FileInfo(log).Length > 1 << 20) File.Delete(log);
                    File.AppendAllText(log, text + Environment.NewLine);
                }
                catch { /* logging never stops the indexer */ }
            }
        }
    }
}
