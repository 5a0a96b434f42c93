/*
 * Runs the indexer in a temp data folder and checks what it leaves there: status entries, snapshot
 * files, request files and the service state. Each test gets its own folder, and the environment
 * variables point ServiceStore's paths into it. A test saves a configuration first and then runs
 * the indexer on a thread with a fake console. Until polls status until the work shows. Pressing
 * the fake Enter key ends the run. Store path rules, mapped-drive translation and the mono-run
 * service commands are checked directly.
 */
using System.Diagnostics;
using DiskClaimerExplorer;
using Microsoft.Win32;
using static DiskClaimerExplorer.ServiceStore;

namespace ClaimDisk.Tests;

// The indexer as --index-console runs it (IndexerService.RunConsole, Enter stops it), the service through
// the SCM stand-ins, and ServiceStore's rules; all in a made CLAIMDISK_DATA_DIR and CLAIMDISK_SCM_DIR.
public sealed class ServiceTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own unique folder.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "cd-service-" + Guid.NewGuid().ToString("N"));

    public ServiceTests()
    {
        // Set before any ServiceStore call, so config, status and snapshots all land under
        // _dir/data; the snapshot test at the end checks data/snapshots.
        Environment.SetEnvironmentVariable("CLAIMDISK_DATA_DIR", Path.Combine(_dir, "data"));
        Environment.SetEnvironmentVariable("CLAIMDISK_SCM_DIR", Path.Combine(_dir, "scm"));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("CLAIMDISK_DATA_DIR", null);
        Environment.SetEnvironmentVariable("CLAIMDISK_SCM_DIR", null);
        // The recursive delete also removes whatever snapshots and requests the indexer wrote.
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    /// <summary>A folder holding one file of <paramref name="bytes"/> bytes.</summary>
    private string Folder(string name, int bytes = 5000)
    {
        var path = Path.Combine(_dir, name);
        Directory.CreateDirectory(path);
        File.WriteAllBytes(Path.Combine(path, "f.bin"), new byte[bytes]);
        return path;
    }

    /// <summary>
    /// With no arguments this saves an empty location list, which ServesScanRequests uses so that
    /// only requests are served.
    /// </summary>
    private static void Configure(params MonitoredLocation[] locations)
        => SaveConfig(new ServiceConfig { Locations = locations.ToList() });

    /// <summary>
    /// Null means either no status file yet or no entry for the path. The match goes through
    /// PathsEqual, so case and trailing separators don't matter.
    /// </summary>
    private static LocationStatus? Status(string path)
        => LoadStatus()?.Locations.FirstOrDefault(l => PathsEqual(l.Path, path));

    private static bool IsReady(string path) => Status(path)?.State == "Ready";

    /// <summary>
    /// Polls every 100 ms up to the limit, then asserts once more, so a timeout fails the test
    /// instead of returning quietly.
    /// </summary>
    private static void Until(Func<bool> done, int seconds = 30)
    {
        var clock = Stopwatch.StartNew();
        while (!done() && clock.Elapsed.TotalSeconds < seconds) Thread.Sleep(100);
        Assert.True(done());
    }

    private sealed class EnterKey : TextReader
    {
        public readonly ManualResetEventSlim Pressed = new();
        /// <summary>
        /// Blocks the indexer's ReadLine until Pressed is set, then hands back an empty line as
        /// Enter would.
        /// </summary>
        public override string ReadLine() { Pressed.Wait(); return ""; }
    }

    /// <summary>Runs --index-console's indexer during <paramref name="body"/>, then presses Enter.</summary>
    private static void WithConsoleIndexer(Action body)
    {
        var enter = new EnterKey();
        // The real console streams are kept so the finally block can restore them. Output is muted
        // while the indexer logs.
        var (input, output) = (Console.In, Console.Out);
        Console.SetIn(enter);
        Console.SetOut(TextWriter.Null);
        // RunConsole blocks waiting for Enter, so it needs its own thread while the body polls.
        var run = new Thread(IndexerService.RunConsole);
        run.Start();
        try { body(); }
        finally
        {
            // Enter is pressed even when the body throws, so the indexer thread always ends. The
            // 30 s Join fails the test if it doesn't stop.
            enter.Pressed.Set();
            Assert.True(run.Join(30000));
            Console.SetIn(input);
            Console.SetOut(output);
        }
    }

    // Each enabled location is scanned, its snapshot saved, its results published; a disabled one is not.
    [Fact]
    public void IndexesEachEnabledLocation()
    {
        string a = Folder("a", 5000), b = Folder("b", 1), off = Folder("off");
        Configure(new MonitoredLocation { Path = a }, new MonitoredLocation { Path = b }, new MonitoredLocation { Path = off, Enabled = false });
        WithConsoleIndexer(() => Until(() => IsReady(a) && IsReady(b)));
        // TotalSize is size on disk: the 5000-byte file counts as 8192, the 1-byte file in b as
        // 4096.
        Assert.Equal((1UL, 8192UL), (Status(a)!.Entries, Status(a)!.TotalSize));
        Assert.Equal((1UL, 4096UL), (Status(b)!.Entries, Status(b)!.TotalSize));
        Assert.True(File.Exists(SnapshotPathFor(a)) && File.Exists(SnapshotPathFor(b)));
        Assert.Null(Status(off));
        Assert.False(File.Exists(SnapshotPathFor(off)));
    }

    // A request is scanned, published and removed, and its location becomes tracked; one that
    // cannot be served is removed with an Error state.
    [Fact]
    public void ServesScanRequests()
    {
        var c = Folder("c");
        var missing = Path.Combine(_dir, "missing");
        Configure();
        WithConsoleIndexer(() =>
        {
            // Both writes report success, even for the missing folder. Its failure only shows
            // later, in its status.
            Assert.True(WriteScanRequest(c) && WriteScanRequest(missing));
            // The indexer removes each request file once it has handled it, so their absence marks
            // both as served.
            Until(() => !File.Exists(RequestPathFor(c)) && !File.Exists(RequestPathFor(missing)));
        });
        Assert.True(IsReady(c) && File.Exists(SnapshotPathFor(c)) && IsLocationTracked(c));
        Assert.StartsWith("Error", Status(missing)!.State);
        Assert.False(IsLocationTracked(missing));
    }

    // At the start, a snapshot on disk is loaded, not rescanned, until its interval has passed.
    [Fact]
    public void RescansOnlyWhenTheIntervalHasPassed()
    {
        string stale = Folder("stale"), fresh = Folder("fresh");
        foreach (var path in new[] { stale, fresh })
        {
            // The native scanner builds a snapshot of the one-file folder, polling while
            // scanner_poll returns 1. new.txt is then added, so each snapshot is one entry behind
            // its folder.
            var h = NativeMethods.scanner_start_directory(path, (uint)path.Length);
            while (NativeMethods.scanner_poll(h) == 1) Thread.Sleep(10);
            // The snapshot folder must exist before scanner_save_snapshot, which must return 0.
            Directory.CreateDirectory(SnapshotDir);
            Assert.Equal(0, NativeMethods.scanner_save_snapshot(h, SnapshotPathFor(path), (uint)SnapshotPathFor(path).Length));
            NativeMethods.scanner_free(h);
            File.WriteAllText(Path.Combine(path, "new.txt"), "x");
        }
        // Backdating by 2 hours puts stale past its 60-minute interval, while fresh's snapshot was
        // just written.
        File.SetLastWriteTimeUtc(SnapshotPathFor(stale), DateTime.UtcNow.AddHours(-2));
        Configure(new MonitoredLocation { Path = stale, IntervalMinutes = 60 }, new MonitoredLocation { Path = fresh, IntervalMinutes = 60 });
        // stale reaching 2 entries shows it was rescanned. fresh staying at 1 (next line) shows
        // its snapshot was loaded as is.
        WithConsoleIndexer(() => Until(() => Status(stale)?.Entries == 2 && IsReady(stale) && IsReady(fresh)));
        Assert.Equal(1UL, Status(fresh)!.Entries);
    }

    // A configuration saved while the indexer runs is followed: an added location is indexed, a disabled one dropped.
    [Fact]
    public void FollowsASavedConfiguration()
    {
        string a = Folder("a"), b = Folder("b");
        Configure(new MonitoredLocation { Path = a });
        WithConsoleIndexer(() =>
        {
            Until(() => IsReady(a));
            // Saved while the indexer runs: a is disabled and b added, and the indexer must notice
            // the change itself.
            Configure(new MonitoredLocation { Path = a, Enabled = false }, new MonitoredLocation { Path = b });
            Until(() => IsReady(b) && Status(a) is null);
        });
    }

    // --selftest-dpapi round-trips a secret; a blob that is no protected secret reads as null.
    [Fact]
    public void SelftestDpapiPasses()
    {
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        // Calls the program's entry point with the flag as a command line would. Exit code 0 and
        // PASS in the output both count.
        try { Assert.Equal(0, typeof(ServiceStore).Assembly.EntryPoint!.Invoke(null, new object[] { new[] { "--selftest-dpapi" } })); }
        finally { Console.SetOut(console); }
        Assert.Contains("PASS", output.ToString());
        // A blob that was never protected gives null rather than an exception.
        Assert.Null(UnprotectSecret(Convert.ToBase64String(new byte[40])));
    }

    // --install-service creates and starts the service, which indexes; stop, start and uninstall
    // do what they say (sc.exe, advapi32 and mono-service stand in for the SCM).
    [Fact]
    public void InstallsStopsStartsAndUninstallsTheService()
    {
        var a = Folder("a");
        Configure(new MonitoredLocation { Path = a });
        // Runs ClaimDisk.exe from the test output folder under mono. It reads stdout to the end
        // before WaitForExit so a full pipe can't stall the child.
        int Run(string arg)
        {
            var psi = new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ClaimDisk.exe")}\" {arg}") { UseShellExecute = false, RedirectStandardOutput = true };
            using var p = Process.Start(psi)!;
            p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return p.ExitCode;
        }
        try
        {
            Assert.Equal(0, Run("--install-service"));
            // Running alone isn't enough: the started service must also have indexed a.
            Until(() => GetServiceState() == ServiceState.Running && IsReady(a));
            Assert.Equal(0, Run("--stop-service"));
            Assert.Equal(ServiceState.Stopped, GetServiceState());
            // The log's last line shows the stop went through the indexer's own shutdown.
            Assert.EndsWith("indexer stopped", File.ReadAllText(Path.Combine(BaseDir, "service.log")).Trim());
            Assert.Equal(0, Run("--start-service"));
            Assert.Equal(ServiceState.Running, GetServiceState());
        }
        finally { Run("--uninstall-service"); }
        Assert.Equal(ServiceState.NotInstalled, GetServiceState());
    }

    [Fact]
    public void PathsEqualIgnoresPrefixTrailingSeparatorsAndCase()
    {
        // The \\?\ prefix, a trailing separator and letter case are all ignored, but a longer name
        // (Data2) is still a different path.
        Assert.True(PathsEqual(@"\\?\C:\Data\", @"c:\data"));
        Assert.True(PathsEqual("/tmp/x/", "/tmp/x"));
        Assert.False(PathsEqual(@"C:\Data", @"C:\Data2"));
    }

    // A mapped letter (HKCU\Network\<letter> in Mono's registry) and its share are one location.
    [Fact]
    public void TranslatesMappedDrivesBothWays()
    {
        // Writes a persistent mapping of Q: to \\srv\share in the registry and deletes it in
        // finally.
        using (var key = Registry.CurrentUser.CreateSubKey(@"Network\Q")) key.SetValue("RemotePath", @"\\srv\share");
        try
        {
            Assert.Contains('Q', PersistentMappedLetters());
            Assert.Equal(@"\\srv\share\sub", TranslateMappedPath(@"Q:\sub", true));
            Assert.Equal(@"Q:\sub", TranslateMappedPath(@"\\srv\share\sub", false));
            // The bare share maps to the drive root Q:\.
            Assert.Equal(@"Q:\", TranslateMappedPath(@"\\srv\share", false));
            // \\srv\shared only starts with \\srv\share as text, not by whole component, so it
            // stays unchanged.
            Assert.Equal(@"\\srv\shared\sub", TranslateMappedPath(@"\\srv\shared\sub", false));
            // R: has no mapping, so it passes through unchanged.
            Assert.Equal(@"R:\sub", TranslateMappedPath(@"R:\sub", true));
            // The mapped and UNC spellings of one folder share a single snapshot file.
            Assert.Equal(SnapshotPathFor(@"\\srv\share\sub"), SnapshotPathFor(@"q:\sub\"));
            // Through a mapped letter the location counts as a network drive; given directly, the
            // share counts as a network share. Both get Periodic monitoring.
            Assert.Equal((LocationKind.NetworkDrive, MonitorMode.Periodic), IndexerService.Classify(@"Q:\sub"));
            Assert.Equal((LocationKind.NetworkShare, MonitorMode.Periodic), IndexerService.Classify(@"\\srv\share"));
        }
        finally { Registry.CurrentUser.DeleteSubKeyTree(@"Network\Q"); }
    }

    [Fact]
    public void OneSnapshotAndRequestFilePerLocation()
    {
        Assert.Equal(SnapshotPathFor("/tmp/a/"), SnapshotPathFor("/TMP/A"));
        // Case and a trailing slash are folded away, but a space and an underscore still give
        // different snapshot names.
        Assert.NotEqual(SnapshotPathFor("/tmp/a b"), SnapshotPathFor("/tmp/a_b"));
        Assert.Equal(RequestPathFor(@"\\?\C:\Data"), RequestPathFor(@"c:\data\"));
        Assert.Equal(Path.Combine(_dir, "data", "snapshots"), Path.GetDirectoryName(SnapshotPathFor("/x")));
    }
}
