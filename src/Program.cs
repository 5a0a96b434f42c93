using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using DiskClaimerExplorer;

namespace DiskClaimerExplorer {
internal static class Program {
    // Named event that tells other launches an instance is already running.
    private const string RunningEventName = "Local\\ClaimDiskAppRunning";
    private static System.Threading.EventWaitHandle? _runningEvent;

    // Set when this process was started with --elevated-relaunch.
    public static bool ElevatedRelaunch { get; private set; }

    // Cross-process guard so an elevation prompt shown in the last few minutes is not shown again.
    private static string ElevationStampPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ClaimDisk", "elevation-prompt.stamp");
    public static bool ElevationPromptRecentlyShown() {
        try { return File.Exists(ElevationStampPath) && DateTime.UtcNow - File.GetLastWriteTimeUtc(ElevationStampPath) < TimeSpan.FromMinutes(10); }
        catch { return false; }
    }
    public static void MarkElevationPromptShown() {
        try { Directory.CreateDirectory(Path.GetDirectoryName(ElevationStampPath)!); File.WriteAllText(ElevationStampPath, DateTime.UtcNow.ToString("o")); } catch { }
    }

    [STAThread]
    static int Main(string[] args) {
        StartupLog($"start · exe={Application.ExecutablePath} · args=[{string.Join(" ", args)}] · cwd={Environment.CurrentDirectory}");
        ElevatedRelaunch = Array.Exists(args, a => string.Equals(a, "--elevated-relaunch", StringComparison.OrdinalIgnoreCase));
        if (args.Length > 0) {
            // Switches are matched case-insensitively.
            switch ((args[0] ?? "").ToLowerInvariant()) {
                case "--service":
                    IndexerService.RunAsService();
                    return 0;
                case "--index-console":
                    IndexerService.RunConsole();
                    return 0;
                case "--install-service":
                    return ServiceInstaller.Install();
                case "--uninstall-service":
                    return ServiceInstaller.Uninstall();
                case "--start-service":
                    return ServiceInstaller.ControlServiceDirect(true);
                case "--stop-service":
                    return ServiceInstaller.ControlServiceDirect(false);
                case "--selftest-dpapi": {
                    // Proves the secret round-trip: a ciphertext this user produces must decrypt.
                    var plain = "p@ss wörd ✓" + Environment.TickCount;
                    var blob = ServiceStore.ProtectSecret(plain);
                    bool ok = (string.IsNullOrEmpty(blob) ? null : ServiceStore.UnprotectSecret(blob)) == plain;
                    Console.WriteLine(ok ? "PASS: dpapi round-trip" : "FAIL: dpapi round-trip");
                    foreach (var letter in ServiceStore.PersistentMappedLetters())
                        Console.WriteLine($"[info] mapped {letter}: -> {ServiceStore.ResolveDriveToUnc(letter) ?? "(unresolved)"} | {letter}:\\sub -> {ServiceStore.TranslateMappedPath($@"{letter}:\sub", true)}");
                    return ok ? 0 : 1;
                }
                case "--selftest-snapshot":
                    return SnapshotSelfTest.Run(args.Length > 1 ? args[1] : ".");
                case "--smoke-test":
                    // Builds the real window and prints PASS/FAIL — used to verify the GUI starts.
                    try {
                        Application.EnableVisualStyles();
                        Application.SetCompatibleTextRenderingDefault(false);
                        using (var form = new MainForm()) { _ = form.Handle; }
                        Console.WriteLine("PASS: MainForm constructed");
                        MessageBox.Show("PASS: " + AppInfo.NameWithVersion + " constructed its window.", "Claim Disk", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return 0;
                    } catch (Exception ex) {
                        Console.WriteLine("FAIL: " + ex);
                        var logPath = LogUnexpected(ex);
                        MessageBox.Show("FAIL: " + ex.GetType().Name + ": " + ex.Message + "\n\n" + (logPath.Length > 0 ? "The full details were saved to:\n" + logPath : ""), "Claim Disk", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return 1;
                    }
            }
        }

        StartupLog("window mode");
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        InstallCrashGuard();
        SignalRunning();

        StartupLog("building the window");
        try {
            var main = new MainForm();
            StartupLog("window built - starting the message loop");
            Application.Run(main);
            StartupLog("message loop ended");
        } catch (Exception ex) {
            var logPath = LogUnexpected(ex);
            StartupLog("FAILED to start: " + ex.GetType().Name + ": " + ex.Message);
            try {
                MessageBox.Show($"{AppInfo.Name} could not start.\n\n{ex.GetType().Name}: {ex.Message}\n\n" + (logPath.Length > 0 ? "The full details were saved to:\n" + logPath : ""),
                    AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
            } catch {
                // No window available — the log above already says why.
            }
            return 1;
        }
        StartupLog("exit 0");
        return 0;
    }

    // Breadcrumb written next to errors.log, so early startup failures leave a trace.
    internal static void StartupLog(string step) {
        try {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ClaimDisk");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "startup.log");
            var info = new FileInfo(path);
            if (info.Exists && info.Length > 64 * 1024) File.Delete(path); // the most recent launches are what matter
            File.AppendAllText(path, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] pid {System.Diagnostics.Process.GetCurrentProcess().Id,-6} {step}{Environment.NewLine}");
        } catch {
            // The breadcrumb itself must never be what breaks startup.
        }
    }

    // Tells other instances "the window is already open".
    private static void SignalRunning() {
        try { _runningEvent = new System.Threading.EventWaitHandle(true, System.Threading.EventResetMode.ManualReset, RunningEventName); }
        catch { /* Not critical. */ }
    }

    // Anything thrown on the UI thread (button clicks, timer ticks, grid events) is reported and the app keeps running.
    private static void InstallCrashGuard() {
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => ReportUnexpected(e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => { if (e.ExceptionObject is Exception ex) LogUnexpected(ex); };
    }

    // Appends the full details to errors.log in the local application data folder.
    private static string LogUnexpected(Exception ex) {
        var path = "";
        try {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ClaimDisk");
            Directory.CreateDirectory(dir);
            path = Path.Combine(dir, "errors.log");
            File.AppendAllText(path, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {AppInfo.NameWithVersion}{Environment.NewLine}{ex}{Environment.NewLine}{Environment.NewLine}");
        } catch {
        }
        return path;
    }

    private static readonly HashSet<string> _reported = new HashSet<string>();

    // Logs the full details, then tells the user once (repeats of the same error stay in the log only).
    private static void ReportUnexpected(Exception ex) {
        var path = LogUnexpected(ex);
        var signature = ex.GetType().Name + "|" + ex.Message;
        if (!_reported.Add(signature)) return;
        try {
            MessageBox.Show(
                "Something went wrong, but Claim Disk can continue.\n\n" + ex.GetType().Name + ": " + ex.Message +
                "\n\n" + (path.Length > 0 ? "Details were saved to:\n" + path : ""),
                AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        } catch {
            // A failing reporter must not crash the app.
        }
    }
}
}
