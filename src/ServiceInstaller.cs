using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace DiskClaimerExplorer;

/// <summary>
/// Installs / removes the ClaimDiskIndexer Windows service. The elevated paths (install / uninstall /
/// start / stop) run this exe with the matching flag; the main app can also start and stop the
/// already-installed service directly via the Service Control Manager once elevated.
/// </summary>
public static class ServiceInstaller
{
    /// <summary>Result of an elevated service-control request.</summary>
    public enum ControlOutcome
    {
        /// <summary>The service reached the requested state.</summary>
        Ok,
        /// <summary>The UAC prompt was declined.</summary>
        Declined,
        /// <summary>Elevation succeeded but the service could not be controlled.</summary>
        Failed
    }

    // advapi32 handles for controlling the already-installed service synchronously so the app can
    // surface a real failure. The install/remove paths shell out to sc.exe.
    internal const uint SCM_CONNECT = 0x0001;           // SC_MANAGER_CONNECT
    internal const uint SVC_QUERY_STATUS = 0x0004;      // SERVICE_QUERY_STATUS
    private const uint SVC_START = 0x0010;             // SERVICE_START
    private const uint SVC_STOP = 0x0020;              // SERVICE_STOP
    private const uint SVC_CONTROL_STOP = 0x00000001;  // SERVICE_CONTROL_STOP
    internal const uint SVC_STATE_STOPPED = 1;          // SERVICE_STOPPED
    internal const uint SVC_STATE_START_PENDING = 2;    // SERVICE_START_PENDING
    internal const uint SVC_STATE_STOP_PENDING = 3;     // SERVICE_STOP_PENDING
    internal const uint SVC_STATE_RUNNING = 4;          // SERVICE_RUNNING
    // Win32 error codes the Svc* paths below special-case:
    private const int ERROR_SERVICE_ALREADY_RUNNING = 1056;    // ERROR_SERVICE_ALREADY_RUNNING
    private const int ERROR_SERVICE_CANNOT_ACCEPT_CTRL = 1061; // ERROR_SERVICE_CANNOT_ACCEPT_CTRL
    private const int ERROR_SERVICE_NOT_ACTIVE = 1062;         // ERROR_SERVICE_NOT_ACTIVE
    private const int ERROR_SERVICE_REQUEST_TIMEOUT = 1053;    // ERROR_SERVICE_REQUEST_TIMEOUT
    private const int ERROR_PROCESS_ABORTED = 1067;            // ERROR_PROCESS_ABORTED

    [StructLayout(LayoutKind.Sequential)]
    internal struct SvcStatus
    {
        public uint dwServiceType;
        public uint dwCurrentState;
        public uint dwControlsAccepted;
        public uint dwWin32ExitCode;
        public uint dwServiceSpecificExitCode;
        public uint dwCheckPoint;
        public uint dwWaitHint;
    }

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern nint OpenSCManagerW(string? machine, string? database, uint access);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern nint OpenServiceW(nint scm, string name, uint access);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool StartServiceW(nint service, uint argc, nint argv);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool ControlService(nint service, uint control, ref SvcStatus status);
    [DllImport("advapi32.dll", SetLastError = true)]
    internal static extern bool QueryServiceStatus(nint service, ref SvcStatus status);
    [DllImport("advapi32.dll", SetLastError = true)]
    internal static extern bool CloseServiceHandle(nint handle);

    /// <summary>Run <c>sc.exe</c> with the given arguments; returns its exit code (-1 on error).</summary>
    private static int Sc(string args)
    {
        var psi = new ProcessStartInfo
        {
            FileName = "sc.exe",
            Arguments = args,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        using var p = Process.Start(psi);
        if (p is null) return -1;
        p.WaitForExit(60000);
        return p.HasExited ? p.ExitCode : -1;
    }

    /// <summary>Install (or reinstall) the service. Run elevated. Returns 0 on success.</summary>
    public static int Install()
    {
        var exe = Application.ExecutablePath ?? "";
        if (string.IsNullOrEmpty(exe)) return 1;
        try
        {
            // Machine-wide store owned by an elevated process; grant the local Users group modify
            // rights on the whole store (inherited by files and folders) so the user-run app can write
            // the config and delete/replace files created by the service.
            Directory.CreateDirectory(ServiceStore.SnapshotDir);
            var grant = new ProcessStartInfo
            {
                FileName = "icacls.exe",
                Arguments = "\"" + ServiceStore.BaseDir + "\" /grant *S-1-5-32-545:(OI)(CI)M",
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var icacls = Process.Start(grant);
            icacls?.WaitForExit(30000);
        }
        catch { /* not a reason to fail install */ }
        try { if (!File.Exists(ServiceStore.ConfigPath)) ServiceStore.SaveConfig(ServiceStore.DefaultConfig()); }
        catch { /* not a reason to fail install */ }

        Sc("stop ClaimDiskIndexer");
        Sc("delete ClaimDiskIndexer");
        // The path must be quoted for the parser even without spaces.
        int code = Sc($"create ClaimDiskIndexer binPath= \"\\\"{exe}\\\" --service\" " +
                      "start= auto DisplayName= \"Claim Disk Indexing Service\"");
        if (code != 0) return code;
        Sc("description ClaimDiskIndexer \"Keeps the Claim Disk file index continuously up to date so the app opens instantly current, without scanning.\"");
        // Restart after failures twice, then give up until the daily reset.
        Sc("failure ClaimDiskIndexer reset= 86400 actions= restart/10000/restart/60000//");
        return Sc("start ClaimDiskIndexer");
    }

    /// <summary>Stop and remove the service. Run elevated. Always returns (idempotent).</summary>
    public static int Uninstall()
    {
        Sc("stop ClaimDiskIndexer");
        return Sc("delete ClaimDiskIndexer");
    }

    /// <summary>Re-launch this exe elevated (UAC) with the given argument and wait for it. True on success;
    /// false if the user declined the UAC prompt or the child failed.</summary>
    public static bool RunElevated(string arg)
        => RunElevatedWithCode(arg, out _) == ControlOutcome.Ok;

    /// <summary>
    /// Re-launch this exe elevated (UAC) with the given argument and wait for it.
    /// <paramref name="exitCode"/> is the child's exit code, or -1 when it did not run or finish.
    /// </summary>
    public static ControlOutcome RunElevatedWithCode(string arg, out int exitCode)
    {
        exitCode = -1;
        try
        {
            var exe = Application.ExecutablePath ?? "";
            if (string.IsNullOrEmpty(exe)) return ControlOutcome.Failed;
            using var p = Process.Start(new ProcessStartInfo
                { FileName = exe, Arguments = arg, UseShellExecute = true, Verb = "runas" });
            if (p is null) return ControlOutcome.Failed;
            if (!p.WaitForExit(120000)) return ControlOutcome.Failed;
            exitCode = p.ExitCode;
            return exitCode == 0 ? ControlOutcome.Ok : ControlOutcome.Failed;
        }
        catch (System.ComponentModel.Win32Exception e) when (e.NativeErrorCode == 1223) // ERROR_CANCELLED — UAC said no
        {
            return ControlOutcome.Declined;
        }
        catch
        {
            return ControlOutcome.Failed;
        }
    }

    /// <summary>Start the already-installed service directly (SCM) when the process is already elevated;
    /// otherwise relaunches elevated. <paramref name="error"/> is the Win32 code on failure and 0 on success.</summary>
    public static ControlOutcome StartService(out int error) => Control(start: true, out error);

    /// <summary>Stop the already-installed service directly (SCM). <paramref name="error"/> is the Win32 code (0 on success).</summary>
    public static ControlOutcome StopService(out int error) => Control(start: false, out error);

    private static ControlOutcome Control(bool start, out int error)
    {
        ControlOutcome outcome;
        if (MainForm.IsElevated())
        {
            error = ControlServiceDirect(start);
            outcome = error == 0 ? ControlOutcome.Ok : ControlOutcome.Failed;
        }
        else
        {
            outcome = RunElevatedWithCode(start ? "--start-service" : "--stop-service", out error);
        }

        // UAC (runas) denial needs no recovery. When the attempt failed but the service ends up in the
        // wanted state anyway (for example it was still settling), report success.
        if (outcome == ControlOutcome.Failed)
        {
            var want = start ? ServiceState.Running : ServiceState.Stopped;
            var settle = Stopwatch.StartNew();
            while (settle.ElapsedMilliseconds < 20000)
            {
                var state = ServiceStore.GetServiceState();
                if (state == want) { error = 0; return ControlOutcome.Ok; }
                if (state != ServiceState.StartPending && state != ServiceState.StopPending) break;
                System.Threading.Thread.Sleep(500);
            }
        }
        return outcome;
    }

    /// <summary>Human-readable cause for a Win32 service failure. The catch-all names the code instead
    /// of hiding it.</summary>
    public static string DescribeError(int code) => code switch
    {
        0 => "no error",
        -1 => "the helper did not finish",
        2 => "the service's program file was not found (error 2) — re-install Claim Disk to repair it",
        5 => "access was denied (error 5)",
        ERROR_SERVICE_REQUEST_TIMEOUT => "the service did not respond in time (error 1053)",
        ERROR_SERVICE_ALREADY_RUNNING => "the service is already running",
        1060 => "the service is not installed (error 1060)",
        ERROR_SERVICE_CANNOT_ACCEPT_CTRL => "the service was busy starting or stopping (error 1061) — it settles within a few seconds; try again",
        ERROR_SERVICE_NOT_ACTIVE => "the service is not running",
        ERROR_PROCESS_ABORTED => "the service stopped unexpectedly (error 1067) — see %ProgramData%\\ClaimDisk\\service.log",
        1069 => "the service could not log on (error 1069)",
        _ => $"{new System.ComponentModel.Win32Exception(code).Message} (error {code})"
    };

    /// <summary>Block until the service leaves a pending state, for at most a minute.</summary>
    private static int WaitWhilePending(nint svc, ref SvcStatus st)
    {
        var sw = Stopwatch.StartNew();
        while (true)
        {
            if (!QueryServiceStatus(svc, ref st)) return Marshal.GetLastWin32Error();
            if (st.dwCurrentState != SVC_STATE_START_PENDING && st.dwCurrentState != SVC_STATE_STOP_PENDING)
                return 0;
            if (sw.ElapsedMilliseconds > 60000) return ERROR_SERVICE_REQUEST_TIMEOUT;
            System.Threading.Thread.Sleep(250);
        }
    }

    /// <summary>Elevated SCM start/stop of the service without shelling sc.exe; waits until the service is in the requested state. Returns 0 on success.</summary>
    public static int ControlServiceDirect(bool start)
    {
        nint scm = OpenSCManagerW(null, null, SCM_CONNECT);
        if (scm == 0) return Marshal.GetLastWin32Error();
        try
        {
            nint svc = OpenServiceW(scm, "ClaimDiskIndexer", SVC_QUERY_STATUS | SVC_START | SVC_STOP);
            if (svc == 0) return Marshal.GetLastWin32Error();
            try
            {
                var st = new SvcStatus();
                uint desired = start ? SVC_STATE_RUNNING : SVC_STATE_STOPPED;

                // Never issue a control onto a pending state.
                int pending = WaitWhilePending(svc, ref st);
                if (pending != 0) return pending;
                if (st.dwCurrentState == desired) return 0;

                if (start)
                {
                    if (!StartServiceW(svc, 0, 0))
                    {
                        int e = Marshal.GetLastWin32Error();
                        // Already running means the state was reached.
                        if (e != ERROR_SERVICE_ALREADY_RUNNING) return e;
                    }
                }
                else
                {
                    if (!ControlService(svc, SVC_CONTROL_STOP, ref st))
                    {
                        int e = Marshal.GetLastWin32Error();
                        // 1062 already exited (reached), 1061 turned pending between the query and the
                        // control; both are followed by the wait below.
                        if (e != ERROR_SERVICE_NOT_ACTIVE && e != ERROR_SERVICE_CANNOT_ACCEPT_CTRL) return e;
                    }
                }

                // Wait for the service to leave the pending state; the service reports a wait hint, so
                // scale the total bound by it rather than a fixed budget.
                var sw = Stopwatch.StartNew();
                while (true)
                {
                    if (!QueryServiceStatus(svc, ref st)) return Marshal.GetLastWin32Error();
                    if (st.dwCurrentState == desired) return 0;
                    if (st.dwCurrentState != SVC_STATE_START_PENDING && st.dwCurrentState != SVC_STATE_STOP_PENDING)
                        // A service that could not start reports its cause in the exit code; report it
                        // instead of the catch-all.
                        return start
                            ? (st.dwWin32ExitCode != 0 ? (int)st.dwWin32ExitCode : ERROR_PROCESS_ABORTED)
                            : ERROR_SERVICE_CANNOT_ACCEPT_CTRL;
                    long limit = Math.Min(Math.Max(st.dwWaitHint * 2L, 30000), 90000);
                    if (sw.ElapsedMilliseconds > limit) return ERROR_SERVICE_REQUEST_TIMEOUT;
                    System.Threading.Thread.Sleep(250);
                }
            }
            finally { CloseServiceHandle(svc); }
        }
        finally { CloseServiceHandle(scm); }
    }
}
