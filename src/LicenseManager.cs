using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Utilities.Encoders;

namespace DiskClaimerExplorer;

/// <summary>
/// Claim Disk's licensing, mirroring the desktop-app client of the license system.
/// Whenever a key is checked against the license server (at activation and at
/// each revalidation) the returned license payload — company, tier, seats, machine,
/// dates, product — is verified client-side before it is trusted:
///   1. the Ed25519 signature over the payload's canonical JSON verifies against the
///      embedded public key — the client never holds the signing key, so a license
///      cannot be forged locally;
///   2. the payload's product (app identifier) is Claim Disk;
///   3. the payload's machineId matches this computer's fingerprint — a license is
///      bound to the computer it was activated on; an unseatable machine is refused;
///   4. the expiry (if any) has not passed.
///
/// The signed license payload is cached so a later revalidation outage does not lock out
/// a paying user; the revalidation interval is enforced from the most recent successful
/// exchange, plus a grace window for prolonged connection outages.
///
/// Debug logging: every exchange with the license server is appended to
/// %LOCALAPPDATA%\ClaimDisk\license.log (activation and revalidation alike) — the request
/// sent, the HTTP status, and the action taken afterwards, so field
/// problems can be diagnosed from that file alone.
///
/// Wire contract (mirrors the desktop client — keys/responses are case-sensitive):
///   — activate: POST JSON {app,key,machineId,hostname,version} to PortalApi + '/activate.php'
///   — check:    GET  PortalApi + '/check.php?app&key&machineId&hostname&version' (parameter names case-sensitive)
///   — both respond JSON {success} or
///     {checked:true, valid, revoked[, license, signature]}.
/// </summary>
internal static class LicenseManager
{
    public const string AppId = "claim-disk";
    // Short code stamped on every license key (e.g. CD-XXXXX-XXXXX-XXXXX-XXXXX), so a key
    // is recognisable as Claim Disk at a glance. AppId above is mixed into the machine
    // fingerprint, so it must NOT be changed without re-issuing every installed license.
    public const string KeyPrefix = "CD";
    public const string PortalBase = "https://billing.portal.example";
    // CLAIMDISK_PORTAL_API points the client at another license server (a local stand-in, say).
    internal static readonly string PortalApi =
        Environment.GetEnvironmentVariable("CLAIMDISK_PORTAL_API") is { Length: > 0 } api
            ? api.TrimEnd('/')
            : "https://billing.portal.example/assets/components/licenseportal";
    public const string BuyUrl = "https://billing.portal.example/buy?app=claim-disk";

    // Per-seat pricing (one seat = one computer), shown in the About dialog.
    public const string PricingSummary =
        "Small Organization, 1–10 seats:  $19.99 per seat\n" +
        "Medium-sized Organization, 11–50 seats:  $14.99 per seat\n" +
        "Over 50 seats:  $9.99 per seat";

    private static readonly string ActivateUrl = PortalApi + "/activate.php";
    private static readonly string CheckUrl = PortalApi + "/check.php";
    private static readonly string DeactivateUrl = PortalApi + "/deactivate.php";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public const int RevalidationIntervalDays = 30;
    private const int GraceDays = 30;

    // Ed25519 public key — asserts that only signed license payloads issued by the
    // billing system are genuine; the private key never leaves the server.
    private const string PublicKeyHex = "877d3f675d51271076c1c4fcde887dfaa550a88c9e0dcfe71121dc7772da8e33";

    // ---------------------------------------------------------------------
    // Debug log: %LOCALAPPDATA%\ClaimDisk\license.log
    // ---------------------------------------------------------------------

    private static string LogPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ClaimDisk", "license.log");

    /// Appends one line to the license log (allowing a subsystem to mirror its operations
    /// here, e.g. auto-update re-validation).
    internal static void LogPortal(string message) => Log(message);

    private static void Log(string message)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
            // keep the log bounded — start over once it passes 512 KB
            var info = new FileInfo(LogPath);
            if (info.Exists && info.Length > 512 * 1024)
                File.Delete(LogPath);
            File.AppendAllText(LogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
        }
        catch
        {
            // logging must never break licensing
        }
    }

    private static string MaskKey(string key) =>
        key.Length <= 5 ? "•••••" : new string('•', Math.Max(0, key.Length - 5)) + key[^5..];

    private static string ConnectionFailure(Exception ex)
    {
        var reason = ex.InnerException?.Message ?? ex.Message;
        return "Could not reach the license server at billing.portal.example.\n" +
               "The license was not checked — this is a connection problem, not a refusal.\n" +
               $"Details: {reason}\n" +
               $"A log was written to {LogPath}";
    }

    // ---------------------------------------------------------------------

    /// The license currently in effect, or null if the app is in free mode.
    public static LicenseInfo? Current { get; private set; }

    /// True once a key has been stored locally and a signed license obtained.
    public static bool IsLicensed => Current is not null && !RevalidationOverdue;

    /// The key as stored locally (used when re-validating later), or null if unlicensed.
    public static string? StoredKey { get; private set; }

    /// The time of the last successful exchange with the license server.
    /// Kept across app launches so an outage does not turn off the grace period.
    public static DateTime LastCheckUtc { get; private set; } = DateTime.MinValue;

    /// The last refusal reason (from activate/check): "revoked", "expired",
    /// "invalid_key", "invalid", "bad_machine", "seat_limit", "product_mismatch", "error" or null.
    public static string? LastError { get; private set; }

    /// True when a license is stored locally but failed verification (e.g. moved to a
    /// different computer) — it must be re-activated here to bind a seat.
    public static bool NeedsReactivation { get; private set; }

    public static DateTime EffectiveRevalidateByUtc => Current is null
        ? DateTime.MaxValue
        : LastCheckUtc != DateTime.MinValue
            ? LastCheckUtc.AddDays(RevalidationIntervalDays)
            : Current.RevalidateByUtc;

    public static bool RevalidationOverdue =>
        Current is not null && DateTime.UtcNow > EffectiveRevalidateByUtc.AddDays(GraceDays);

    /// One-line license summary for the About dialog.
    public static string StatusText
    {
        get
        {
            if (Current is null)
            {
                if (NeedsReactivation)
                    return "The license needs to be reactivated on this computer — " +
                           "open Help > About Claim Disk.";
                return "Free for personal use. Business, government and non-profit use requires a license.";
            }

            if (RevalidationOverdue)
                return $"License for {Current.Company} needs revalidation — connect to the internet and " +
                       "open Help > About Claim Disk.";

            return $"Licensed to {Current.Company} — {Current.SeatsLabel}";
        }
    }

    private static string LicenseFilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ClaimDisk", "license.json");

    // ---------------------------------------------------------------------
    // Storage
    // ---------------------------------------------------------------------

    public static void Load()
    {
        Current = null;
        StoredKey = null;
        NeedsReactivation = false;
        LastCheckUtc = DateTime.MinValue;
        try
        {
            if (!File.Exists(LicenseFilePath)) return;
            var stored = JsonSerializer.Deserialize<StoredLicense>(File.ReadAllText(LicenseFilePath));
            if (stored?.License is null) return;
            var verified = Verify(stored.License, stored.Signature);
            if (verified is null)
            {
                // A genuine license that no longer fits this computer's fingerprint (a moved
                // disk image / cloned VM) is re-seated by the next activation;
                // anything invalid or for another product is ignored.
                if (VerifyIgnoringMachine(stored.License, stored.Signature))
                {
                    NeedsReactivation = true;
                    StoredKey = string.IsNullOrEmpty(stored.Key) ? stored.License.Key : stored.Key;
                }
                return;
            }
            Current = verified;
            StoredKey = string.IsNullOrEmpty(stored.Key) ? verified.Key : stored.Key;
            StoredSignature = stored.Signature;
            if (DateTime.TryParse(stored.LastCheck, null,
                    System.Globalization.DateTimeStyles.AdjustToUniversal |
                    System.Globalization.DateTimeStyles.AssumeUniversal, out var lc))
                LastCheckUtc = lc;
        }
        catch { }
    }

    // ---------------------------------------------------------------------
    // Verification
    // ---------------------------------------------------------------------

    private static LicenseInfo? Verify(LicenseInfo? license, string? signatureB64)
    {
        try
        {
            if (license is null || string.IsNullOrEmpty(signatureB64)) return null;
            if (!string.Equals(license.App, AppId, StringComparison.Ordinal)) return null;
            if (!string.Equals(license.MachineId, MachineFingerprint(), StringComparison.OrdinalIgnoreCase)
                && !string.Equals(license.MachineId, LegacyMachineFingerprint(), StringComparison.OrdinalIgnoreCase))
                return null;
            if (!license.IsPerpetual && DateTime.UtcNow > license.ExpiresAtUtc) return null;

            var message = Encoding.UTF8.GetBytes(license.CanonicalMessage());
            var signature = Convert.FromBase64String(signatureB64);
            return VerifyEd25519(message, signature) ? license : null;
        }
        catch { return null; }
    }

    /// Signature + product + expiry, without the machine check — used only by Load to
    /// recognise a genuine license whose stored fingerprint no longer matches this
    /// computer and re-seat it by activating again.
    private static bool VerifyIgnoringMachine(LicenseInfo? license, string? signatureB64)
    {
        try
        {
            if (license is null || string.IsNullOrEmpty(signatureB64)) return false;
            if (!string.Equals(license.App, AppId, StringComparison.Ordinal)) return false;
            if (!license.IsPerpetual && DateTime.UtcNow > license.ExpiresAtUtc) return false;

            var message = Encoding.UTF8.GetBytes(license.CanonicalMessage());
            var signature = Convert.FromBase64String(signatureB64);
            return VerifyEd25519(message, signature);
        }
        catch { return false; }
    }

    private static bool VerifyEd25519(byte[] message, byte[] signature)
    {
        try
        {
            if (signature.Length != 64) return false;
            var key = new Ed25519PublicKeyParameters(Hex.Decode(PublicKeyHex), 0);
            var verifier = new Ed25519Signer();
            verifier.Init(false, key);
            verifier.BlockUpdate(message, 0, message.Length);
            return verifier.VerifySignature(signature);
        }
        catch { return false; }
    }

    // ---------------------------------------------------------------------
    // Portal activation & revalidation
    // ---------------------------------------------------------------------

    /// Activates a license key against the portal. Returns (succeeded, message).
    public static Task<(bool ok, string message)> ActivateAsync(string key) => ActivateInternalAsync(key);

    /// Re-checks the stored key against the portal. Keeps the local license on
    /// network failure.
    public static Task<(bool ok, string message)> RevalidateAsync()
    {
        if (StoredKey is null) return Task.FromResult((false, "No license key stored."));
        return CheckInternalAsync(StoredKey);
    }

    /// Runs an automatic revalidation if one is due (called at launch).
    public static async Task RevalidateIfDueAsync()
    {
        try
        {
            if (Current is null || StoredKey is null) return;
            if (DateTime.UtcNow <= EffectiveRevalidateByUtc) return;
            var (ok, _) = await CheckInternalAsync(StoredKey);
            if (!ok && LastError == "revoked")
                RemoveLocalLicense();
        }
        catch
        {
            // network or parsing problem — keep the current license
        }
    }

    /// Releases this computer's seat on the portal (so the seat can be used elsewhere)
    /// and removes the local license. Always removes the local license; reports
    /// whether the server was reached to free the seat.
    public static async Task<(bool ok, string message)> DeactivateAsync()
    {
        if (StoredKey is null)
            return (false, "No license is active on this computer.");

        var key = StoredKey;
        Log($"deactivate: key {MaskKey(key)} → POST {DeactivateUrl}");
        var serverOk = false;
        string? serverError = null;
        var reached = false;
        try
        {
            var body = new
            {
                app = AppId,
                key,
                machineId = Current?.MachineId ?? MachineFingerprint(),
                hostname = Environment.MachineName,
                version = System.Windows.Forms.Application.ProductVersion,
            };
            using var resp = await Http.PostAsync(DeactivateUrl, new StringContent(
                JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"));
            reached = true;
            var raw = await resp.Content.ReadAsStringAsync();
            Log($"deactivate: HTTP {(int)resp.StatusCode}, body: {raw[..Math.Min(300, raw.Length)]}");
            try
            {
                var pr = JsonSerializer.Deserialize<PortalResponse>(raw);
                serverOk = pr?.Success == true;
                serverError = pr?.Error ?? pr?.Message;
            }
            catch
            {
                serverError = $"unexpected response (HTTP {(int)resp.StatusCode})";
            }
        }
        catch (Exception ex)
        {
            Log($"deactivate: connection failed — {ex.Message}");
        }

        // Remove from this computer regardless of what the server said.
        RemoveLocalLicense();

        if (serverOk)
            return (true, "License deactivated on this computer. The seat has been released.");
        if (reached)
            return (true, "License removed from this computer, but the license server did not release the " +
                          "seat" + (string.IsNullOrEmpty(serverError) ? "." : $": {serverError}") +
                          " Contact support if the seat is still counted.");
        return (true, "License removed from this computer. The license server could not be reached, so the " +
                      "seat is still counted until it is released there or this activation expires.");
    }

    /// Deletes the stored license file and clears the in-memory license state, leaving the
    /// application in free mode (re-activation possible).
    private static void RemoveLocalLicense()
    {
        try { if (File.Exists(LicenseFilePath)) File.Delete(LicenseFilePath); } catch { }
        Current = null;
        StoredKey = null;
        StoredSignature = null;
    }

    private sealed class StoredLicense
    {
        [System.Text.Json.Serialization.JsonPropertyName("license")]
        public LicenseInfo? License { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("key")]
        public string Key { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("signature")]
        public string Signature { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("lastCheck")]
        public string LastCheck { get; set; } = ""; // UTC ISO-8601; written after every successful activation or check-in
    }

    private static string? StoredSignature;

    private static async Task<(bool ok, string message)> ActivateInternalAsync(string key)
    {
        LastError = null;
        key = key.Trim().ToUpperInvariant();
        Log($"activate: key {MaskKey(key)} → POST {ActivateUrl}");
        try
        {
            var body = new
            {
                app = AppId,
                key,
                machineId = MachineFingerprint(),
                hostname = Environment.MachineName,
                version = System.Windows.Forms.Application.ProductVersion,
            };
            using var resp = await Http.PostAsync(ActivateUrl, new StringContent(
                JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"));
            return await HandlePortalResponse(resp, key);
        }
        catch (HttpRequestException ex)
        {
            Log($"activate: connection failed — {ex}");
            return (false, ConnectionFailure(ex));
        }
        catch (TaskCanceledException ex)
        {
            Log($"activate: timed out — {ex.Message}");
            return (false, "The license server did not respond in time. Please try again.");
        }
        catch (Exception ex)
        {
            Log($"activate: error — {ex}");
            return (false, $"Activation error: {ex.Message}");
        }
    }

    private static async Task<(bool ok, string message)> CheckInternalAsync(string key)
    {
        LastError = null;
        key = key.Trim().ToUpperInvariant();
        Log($"check: key {MaskKey(key)} → GET {CheckUrl}");
        try
        {
            var machine = Current?.MachineId ?? MachineFingerprint();
            var url = $"{CheckUrl}?app={Uri.EscapeDataString(AppId)}&key={Uri.EscapeDataString(key)}" +
                      $"&machineId={Uri.EscapeDataString(machine)}" +
                      $"&hostname={Uri.EscapeDataString(Environment.MachineName)}" +
                      $"&version={Uri.EscapeDataString(AppInfo.Version)}";
            using var resp = await Http.GetAsync(url);
            return await HandlePortalResponse(resp, key);
        }
        catch (HttpRequestException ex)
        {
            Log($"check: connection failed — {ex}");
            return (false, ConnectionFailure(ex));
        }
        catch (TaskCanceledException ex)
        {
            Log($"check: timed out — {ex.Message}");
            return (false, "The license server did not respond in time. Please try again.");
        }
        catch (Exception ex)
        {
            Log($"check: error — {ex}");
            return (false, $"Revalidation error: {ex.Message}");
        }
    }

    /// Parses a portal JSON response and applies it: stores a newly returned license
    /// (verified first), or reports a check-in result or refusal.
    private static async Task<(bool ok, string message)> HandlePortalResponse(HttpResponseMessage resp, string key)
    {
        var body = await resp.Content.ReadAsStringAsync();
        Log($"portal: HTTP {(int)resp.StatusCode} {resp.StatusCode}, {body.Length} bytes");

        PortalResponse? response;
        try
        {
            response = JsonSerializer.Deserialize<PortalResponse>(body);
        }
        catch (Exception ex)
        {
            Log($"portal: response is not JSON — {ex.Message}; body starts: {body[..Math.Min(200, body.Length)]}");
            return (false, $"Unexpected response from the license server (HTTP {(int)resp.StatusCode}). " +
                           $"A log was written to {LogPath}");
        }

        if (response is null)
            return (false, $"Unexpected response from the license server (HTTP {(int)resp.StatusCode}).");

        if (response.Checked == true && (response.License is null || string.IsNullOrEmpty(response.Signature)))
        {
            if (response.Revoked == true)
            {
                LastError = "revoked";
                Log("portal: check — REVOKED");
                return (false, "This license key has been revoked by the license server.");
            }
            if (response.Valid != true)
            {
                LastError = "invalid";
                Log("portal: check — not valid for this key/computer");
                return (false, "The license server no longer recognizes this key for this computer. " +
                               "Click Activate to bind it again, or contact support.");
            }

            LastError = null;
            if (Current is not null && !string.IsNullOrEmpty(StoredSignature))
            {
                var now = DateTime.UtcNow;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LicenseFilePath)!);
                    File.WriteAllText(LicenseFilePath, JsonSerializer.Serialize(new StoredLicense
                    {
                        Key = key,
                        License = Current,
                        Signature = StoredSignature ?? "",
                        LastCheck = now.ToString("o"),
                    }));
                    LastCheckUtc = now;
                }
                catch (Exception ex)
                {
                    Log($"portal: could not record check-in — {ex.Message}");
                }
            }

            Log("portal: check — valid");
            return (true, "License verified with the license server.");
        }

        if (!response.Success || response.License is null || string.IsNullOrEmpty(response.Signature))
        {
            // Classify the refusal so the UI can give a cause-specific guide; a seat/activation
            // limit is reported as its own reason. Prefer the server's structured code.
            var reason = (response.Error ?? response.Message ?? "").Trim();
            var code = (response.Code ?? "").Trim().ToLowerInvariant();
            if (code.Length == 0)
                code = ClassifyRefusal(reason, response.Revoked == true);
            LastError = code.Length > 0 ? code : "error";
            Log($"portal: refused — code={code} error={response.Error} message={response.Message}");
            return (false, RefusalMessage(code, reason));
        }

        var verified = Verify(response.License, response.Signature);
        if (verified is null)
        {
            Log("portal: license returned but failed local verification (signature / app / machine / expiry)");
            return (false, "The license returned by the server failed verification.");
        }

        Log($"portal: OK — {verified.Company}, {verified.TierLabel}, seats {verified.Seats}");

        // store locally
        var storedAt = DateTime.UtcNow;
        var stored = new StoredLicense
        {
            Key = key,
            License = response.License,
            Signature = response.Signature,
            LastCheck = storedAt.ToString("o"),
        };
        Directory.CreateDirectory(Path.GetDirectoryName(LicenseFilePath)!);
        File.WriteAllText(LicenseFilePath, JsonSerializer.Serialize(stored));

        Current = verified;
        StoredKey = key;
        StoredSignature = response.Signature;
        LastCheckUtc = storedAt;
        NeedsReactivation = false;
        return (true, $"Activated: {verified.Company} — {verified.SeatsLabel}");
    }

    private sealed class PortalResponse
    {
        [System.Text.Json.Serialization.JsonPropertyName("success")]
        public bool Success { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("code")]
        public string? Code { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("message")]
        public string? Message { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("error")]
        public string? Error { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("license")]
        public LicenseInfo? License { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("signature")]
        public string? Signature { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("checked")]
        public bool? Checked { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("valid")]
        public bool? Valid { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("revoked")]
        public bool? Revoked { get; set; }
    }

    /// Classifies a refusal's server reason text into a stable code (fallback when the
    /// server sends no structured "code").
    private static string ClassifyRefusal(string reason, bool revoked)
    {
        if (revoked) return "revoked";
        var r = reason.ToLowerInvariant();
        if (r.Contains("seat") || r.Contains("limit") || r.Contains("maximum") || r.Contains("too many") || r.Contains("no activations left")) return "seat_limit";
        if (r.Contains("revok")) return "revoked";
        if (r.Contains("expire")) return "expired";
        if (r.Contains("not valid") || r.Contains("invalid") || r.Contains("unknown") || r.Contains("not found")) return "invalid_key";
        if (r.Contains("machine") || r.Contains("fingerprint")) return "bad_machine";
        return "";
    }

    /// A friendly multi-line message for a refusal code, with the server reason added.
    private static string RefusalMessage(string code, string reason)
    {
        var tip = reason.Length > 0 ? "\n" + reason : "";
        return code switch
        {
            "seat_limit" or "too_many" =>
                "Every seat on this license is already in use, so this computer was not activated." + tip + "\n\n" +
                "To move a seat here, open About Claim Disk on a computer that no longer needs the license and click " +
                "Deactivate this computer, then activate here again.\n" +
                "More seats can be added at " + BuyUrl,
            "revoked" =>
                "This license key has been revoked by the license server, so it cannot be activated." + tip + "\n\n" +
                "Contact the place of purchase if this is unexpected.",
            "expired" =>
                "This license has expired, so it cannot be activated." + tip,
            "invalid_key" =>
                "The license server did not recognize this key." + tip + "\n\n" +
                "Check it against the purchase email — the key looks like CD-XXXXX-XXXXX-XXXXX-XXXXX.",
            "bad_machine" =>
                "The license server refused this computer's identification." + tip + "\n\n" +
                "Restart Claim Disk and try again; if it persists, contact support.",
            "product_mismatch" =>
                "This key belongs to a different product, so it cannot be used for Claim Disk." + tip,
            _ => reason.Length > 0 ? reason : "The license server refused the activation.",
        };
    }

    // ---------------------------------------------------------------------
    // Machine fingerprint
    // ---------------------------------------------------------------------

    /// Stable per-installation fingerprint. Derived from MachineGuid plus a per-product
    /// tag — deliberately NOT the computer name, so renaming the machine keeps the
    /// license activated.
    public static string MachineFingerprint()
    {
        var raw = $"{MachineGuid()}|{AppId}";
        return BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(raw))).Replace("-", "").ToLowerInvariant();
    }

    /// The fingerprint used before 0.9 (machine guid + computer name), recognised so a
    /// license is not re-seated merely for upgrading.
    public static string LegacyMachineFingerprint()
    {
        var raw = $"{MachineGuid()}|{Environment.MachineName}|{AppId}";
        return BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(raw))).Replace("-", "").ToLowerInvariant();
    }

    private static string MachineGuid()
    {
        try
        {
            var value = Registry.GetValue(
                @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string;
            if (!string.IsNullOrEmpty(value)) return value;
        }
        catch { }
        return "";
    }
}
