using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace DiskClaimerExplorer;

/// <summary>
/// The store the app and the indexing service share: the configuration, the status file, one snapshot
/// and one scan-request file per location, and service.log, all under <see cref="BaseDir"/>; plus the
/// service's state from the Service Control Manager, the protected share passwords and the user's mapped drives.
/// </summary>
public static class ServiceStore
{
    internal const string ServiceName = "ClaimDiskIndexer";
    private const int ERROR_SERVICE_DOES_NOT_EXIST = 1060;
    private const uint SERVICE_PAUSED = 7;

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    /// <summary>CommonApplicationData\ClaimDisk, or the folder in CLAIMDISK_DATA_DIR when that is set.</summary>
    public static string BaseDir
    {
        get
        {
            var dev = Environment.GetEnvironmentVariable("CLAIMDISK_DATA_DIR");
            return !string.IsNullOrWhiteSpace(dev)
                ? dev!
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ClaimDisk");
        }
    }

    public static string ConfigPath => Path.Combine(BaseDir, "config.json");
    internal static string StatusPath => Path.Combine(BaseDir, "status.json");
    public static string SnapshotDir => Path.Combine(BaseDir, "snapshots");
    internal static string RequestDir => Path.Combine(BaseDir, "requests");
    internal static string LogPath => Path.Combine(BaseDir, "service.log");

    public static string SnapshotPathFor(string location) => Path.Combine(SnapshotDir, FileStem(location) + ".snapshot");
    public static string RequestPathFor(string location) => Path.Combine(RequestDir, FileStem(location) + ".request");

    /// <summary>One name per location: locations that <see cref="PathsEqual"/> (a mapped letter as its share) share it.</summary>
    private static string FileStem(string location)
    {
        var key = LocationKey(location);
        byte[] hash;
        using (var sha = SHA256.Create()) hash = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
        var slug = new string(key.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray()).Trim('_');
        if (slug.Length > 40) slug = slug.Substring(slug.Length - 40);
        return (slug.Length == 0 ? "root" : slug) + "-" + BitConverter.ToString(hash, 0, 8).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>The form of a location that equal locations share.</summary>
    internal static string LocationKey(string location)
        => Trimmed(TranslateMappedPath(location, true)).ToUpperInvariant();

    private static string Trimmed(string path)
        => (path.StartsWith(@"\\?\", StringComparison.Ordinal) ? path.Substring(4) : path).TrimEnd('\\', '/');

    /// <summary>As MainForm's own: the \\?\ prefix and trailing separators aside, case ignored.</summary>
    public static bool PathsEqual(string a, string b)
        => string.Equals(Trimmed(a ?? ""), Trimmed(b ?? ""), StringComparison.OrdinalIgnoreCase);

    // ---- Configuration and status

    /// <summary>The configuration in <see cref="ConfigPath"/>, or <see cref="DefaultConfig"/> when there is none.
    /// Throws when the file is no configuration.</summary>
    public static ServiceConfig LoadConfig()
    {
        if (!File.Exists(ConfigPath)) return DefaultConfig();
        var config = JsonSerializer.Deserialize<ServiceConfig>(File.ReadAllText(ConfigPath), Json) ?? DefaultConfig();
        config.Locations ??= new List<MonitoredLocation>();
        config.Locations.RemoveAll(l => l is null);
        return config;
    }

    public static void SaveConfig(ServiceConfig config)
        => WriteReplacing(ConfigPath, JsonSerializer.Serialize(config, Json));

    /// <summary>The system drive's root ("/" on Unix), enabled.</summary>
    public static ServiceConfig DefaultConfig()
    {
        var root = Path.DirectorySeparatorChar == '/' ? "/" : Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";
        return new ServiceConfig { Locations = { new MonitoredLocation { Path = root, Enabled = true } } };
    }

    /// <summary>The indexer's last published status; null when there is none yet.</summary>
    public static ServiceStatus? LoadStatus()
    {
        if (!File.Exists(StatusPath)) return null;
        var status = JsonSerializer.Deserialize<ServiceStatus>(File.ReadAllText(StatusPath), Json);
        if (status != null) status.Locations ??= new List<LocationStatus>();
        return status;
    }

    internal static void SaveStatus(ServiceStatus status)
        => WriteReplacing(StatusPath, JsonSerializer.Serialize(status, Json));

    /// <summary>Writes a temporary file and puts it in place, so a reader never sees half of it.</summary>
    private static void WriteReplacing(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
        File.WriteAllText(temp, text);
        if (File.Exists(path)) File.Replace(temp, path, null);
        else File.Move(temp, path);
    }

    // ---- Tracking and requests

    /// <summary>An enabled configured location equals <paramref name="location"/>.</summary>
    public static bool IsLocationTracked(string location)
    {
        try
        {
            var key = LocationKey(location);
            return LoadConfig().Locations.Any(l => l.Enabled && LocationKey(l.Path) == key);
        }
        catch { return false; }
    }

    /// <summary>Asks the service to scan a location it does not track yet. False when the request could not be written.</summary>
    public static bool WriteScanRequest(string location)
    {
        try
        {
            WriteReplacing(RequestPathFor(location), TranslateMappedPath(location, true));
            return true;
        }
        catch { return false; }
    }

    public static void CancelScanRequest(string location)
    {
        try { File.Delete(RequestPathFor(location)); }
        catch { /* already gone or not ours to delete */ }
    }

    // ---- Secrets (DPAPI, machine scope: the service runs under another account)

    /// <summary>The protected blob as base64; "" on failure.</summary>
    public static string ProtectSecret(string text)
    {
        try { return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.LocalMachine)); }
        catch { return ""; }
    }

    /// <summary>The text of a blob from <see cref="ProtectSecret"/>; null when it cannot be read.</summary>
    public static string? UnprotectSecret(string blob)
    {
        if (string.IsNullOrEmpty(blob)) return null;
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(blob), null, DataProtectionScope.LocalMachine)); }
        catch { return null; }
    }

    // ---- Mapped drives (HKCU\Network\<letter>)

    /// <summary>The letters of the user's persistent mapped drives.</summary>
    public static IEnumerable<char> PersistentMappedLetters()
    {
        try
        {
            using var network = Registry.CurrentUser.OpenSubKey("Network");
            if (network is null) return Array.Empty<char>();
            return network.GetSubKeyNames()
                .Where(n => n.Length == 1 && char.IsLetter(n[0]))
                .Select(n => char.ToUpperInvariant(n[0])).OrderBy(c => c).ToList();
        }
        catch { return Array.Empty<char>(); }
    }

    /// <summary>The \\server\share a persistent mapping of the letter points at, or null.</summary>
    public static string? ResolveDriveToUnc(char letter)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Network\" + char.ToUpperInvariant(letter));
            var remote = (key?.GetValue("RemotePath") as string)?.TrimEnd('\\');
            return string.IsNullOrWhiteSpace(remote) ? null : remote;
        }
        catch { return null; }
    }

    /// <summary>
    /// <paramref name="toDevice"/> true: Z:\sub of a mapped Z: becomes \\server\share\sub (the service cannot see
    /// the user's mappings); false: such a UNC path becomes its letter again. Other paths pass unchanged.
    /// </summary>
    public static string TranslateMappedPath(string path, bool toDevice)
    {
        if (string.IsNullOrEmpty(path)) return path;
        if (toDevice)
        {
            if (path.Length < 2 || !char.IsLetter(path[0]) || path[1] != ':' || (path.Length > 2 && path[2] != '\\'))
                return path;
            var unc = ResolveDriveToUnc(path[0]);
            return unc is null ? path : unc + path.Substring(2);
        }
        if (!path.StartsWith(@"\\", StringComparison.Ordinal)) return path;
        foreach (var letter in PersistentMappedLetters())
        {
            var unc = ResolveDriveToUnc(letter);
            if (unc is null || !path.StartsWith(unc, StringComparison.OrdinalIgnoreCase)) continue;
            if (path.Length == unc.Length) return letter + @":\";
            if (path[unc.Length] == '\\') return letter + ":" + path.Substring(unc.Length);
        }
        return path;
    }

    // ---- The service, from the Service Control Manager

    /// <summary>The state of the service ClaimDiskIndexer; NotInstalled when the SCM does not know it (or cannot be asked).</summary>
    public static ServiceState GetServiceState()
    {
        try
        {
            nint scm = ServiceInstaller.OpenSCManagerW(null, null, ServiceInstaller.SCM_CONNECT);
            if (scm == 0) return ServiceState.NotInstalled;
            try
            {
                nint svc = ServiceInstaller.OpenServiceW(scm, ServiceName, ServiceInstaller.SVC_QUERY_STATUS);
                if (svc == 0)
                    return Marshal.GetLastWin32Error() == ERROR_SERVICE_DOES_NOT_EXIST ? ServiceState.NotInstalled : ServiceState.Other;
                try
                {
                    var st = new ServiceInstaller.SvcStatus();
                    if (!ServiceInstaller.QueryServiceStatus(svc, ref st)) return ServiceState.Other;
                    return st.dwCurrentState switch
                    {
                        ServiceInstaller.SVC_STATE_STOPPED => ServiceState.Stopped,
                        ServiceInstaller.SVC_STATE_START_PENDING => ServiceState.StartPending,
                        ServiceInstaller.SVC_STATE_STOP_PENDING => ServiceState.StopPending,
                        ServiceInstaller.SVC_STATE_RUNNING => ServiceState.Running,
                        SERVICE_PAUSED => ServiceState.Paused,
                        _ => ServiceState.Other,
                    };
                }
                finally { ServiceInstaller.CloseServiceHandle(svc); }
            }
            finally { ServiceInstaller.CloseServiceHandle(scm); }
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            return ServiceState.NotInstalled;   // no Service Control Manager on this host
        }
    }

    public static bool IsServiceInstalled() => GetServiceState() != ServiceState.NotInstalled;

    public static bool IsServiceRunning() => GetServiceState() == ServiceState.Running;
}
