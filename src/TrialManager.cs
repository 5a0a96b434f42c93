using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DiskClaimerExplorer;

/// <summary>
/// 14-day business trial. Personal use never expires: every rule here gates on
/// IsBusiness. Business use runs a one-time local trial after which a
/// reminder is due every 2 days.
/// </summary>
internal static class TrialManager
{
    public const int TrialDays = 14;
    public const int ReminderIntervalDays = 2;

    // Trial activity cadence (business only, randomized: first check-in ten
    // minutes to twenty-four hours after the trial starts, then weekly).
    public const string TrialPingUrl =
        "https://billing.vendor.example/assets/components/licenseportal/trial.php";
    public const int PingIntervalDays = 7;

    public static bool IsBusiness { get; private set; }

    /// <summary>UTC timestamps; null means not yet started / never.</summary>
    public static DateTime? TrialStartUtc { get; private set; }
    public static DateTime? LastReminderUtc { get; private set; }
    public static DateTime? LastPingUtc { get; private set; }
    public static DateTime? NextPingUtc { get; private set; }

    /// <summary>One trial-activity check-in time: from + base + uniform jitter
    /// [0, jitterMax). Each check-in reschedules the next (no fixed grid).</summary>
    private static DateTime Jittered(DateTime from, TimeSpan baseSpan, TimeSpan jitterMax) =>
        from + baseSpan + TimeSpan.FromSeconds(new Random().NextDouble() * jitterMax.TotalSeconds);

    // ── Persistence: %APPDATA%\ClaimDisk\usage.json ──

    private static string StatePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ClaimDisk", "usage.json");

    /// <summary>
    /// A "business" or "personal" choice in usage.txt beside the exe wins over
    /// the saved mode.
    /// </summary>
    private static string ChoicePath =>
        Path.Combine(Path.GetDirectoryName(Application.ExecutablePath ?? "") ?? "", "usage.txt");

    public static string ModeName => IsBusiness ? "business" : "personal";

    public static void Load()
    {
        IsBusiness = false;
        TrialStartUtc = null;
        LastReminderUtc = null;
        LastPingUtc = null;
        NextPingUtc = null;

        try
        {
            string choice = "";
            try
            {
                if (File.Exists(ChoicePath))
                    choice = File.ReadAllText(ChoicePath).Trim().ToLowerInvariant();
            }
            catch { }

            State state = new State();
            try
            {
                if (File.Exists(StatePath))
                    state = JsonSerializer.Deserialize<State>(File.ReadAllText(StatePath)) ?? new State();
            }
            catch { state = new State(); }

            string mode = choice.Length > 0 ? choice : state.Mode;
            IsBusiness = mode == "business";

            if (DateTime.TryParse(state.TrialStartUtc, null,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime start))
                TrialStartUtc = start;
            if (DateTime.TryParse(state.LastReminderUtc, null,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime rem))
                LastReminderUtc = rem;
            if (DateTime.TryParse(state.LastTrialPingUtc, null,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime ping))
                LastPingUtc = ping;
            if (DateTime.TryParse(state.NextTrialPingUtc, null,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime next))
                NextPingUtc = next;

            bool changed = state.Mode != mode;
            if (IsBusiness && TrialStartUtc == null)
            {
                // Rule: the trial starts on first use in business mode.
                TrialStartUtc = DateTime.UtcNow;
                changed = true;
            }
            if (IsBusiness && NextPingUtc == null)
            {
                // First check-in ten minutes to twenty-four hours in.
                NextPingUtc = Jittered(DateTime.UtcNow,
                    TimeSpan.FromMinutes(10), TimeSpan.FromHours(24));
                changed = true;
            }
            if (changed) Save(mode);
        }
        catch
        {
            // Persistence must never block startup.
        }
    }

    public static DateTime? TrialEndUtc => TrialStartUtc?.AddDays(TrialDays);

    /// <summary>Business mode past its trial. Personal mode never is.</summary>
    public static bool TrialExpired =>
        IsBusiness && TrialEndUtc != null && DateTime.UtcNow > TrialEndUtc.Value;

    public static int DaysLeft =>
        TrialEndUtc == null ? 0
            : Math.Max(0, (int)Math.Ceiling((TrialEndUtc.Value - DateTime.UtcNow).TotalDays));

    /// <summary>Expired, unlicensed business use: the reminder is due.</summary>
    public static bool ReminderDue =>
        TrialExpired && !LicenseManager.IsLicensed &&
        (LastReminderUtc == null || (DateTime.UtcNow - LastReminderUtc.Value).TotalDays >= ReminderIntervalDays);

    public static void MarkReminded()
    {
        LastReminderUtc = DateTime.UtcNow;
        Save(ModeName);
    }

    /// <summary>
    /// Background trial-activity check-in (fire-and-forget). Business only,
    /// never when licensed; after a success, about once a week. Strictly
    /// best-effort: a failure is logged, never shown. Sends the machine
    /// fingerprint and the trial status. There is no reply to act on.
    /// </summary>
    public static async System.Threading.Tasks.Task PingIfDueAsync()
    {
        try
        {
            if (!IsBusiness || LicenseManager.IsLicensed || TrialStartUtc == null) return;
            if (NextPingUtc == null || DateTime.UtcNow < NextPingUtc.Value) return;

            // Reschedule up front (with jitter) so a failed or skipped attempt
            // never becomes a no-backoff retry on next launch — the next try
            // lands a day plus jitter later regardless.
            NextPingUtc = Jittered(DateTime.UtcNow,
                TimeSpan.FromDays(1), TimeSpan.FromHours(6));
            Save(ModeName);

            // Random one-to-fifteen-minute spread after startup.
            await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(
                60 + new Random().NextDouble() * 14 * 60));
            if (LicenseManager.IsLicensed) return;

            var body = new
            {
                product = "claim-disk",
                fp = LicenseManager.MachineFingerprint(),
                version = AppInfo.Version,
                mode = "business",
                trialStart = TrialStartUtc.Value.ToString("o"),
                trialEnd = TrialEndUtc!.Value.ToString("o"),
                expired = TrialExpired,
            };
            var json = JsonSerializer.Serialize(body);
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            using var resp = await http.PostAsync(TrialPingUrl,
                new StringContent(json, Encoding.UTF8, "application/json"));
            LicenseManager.LogPortal($"trial check-in: HTTP {(int)resp.StatusCode}");
            if (resp.IsSuccessStatusCode)
            {
                // Reschedule from the actual success time (8-day max interval).
                LastPingUtc = DateTime.UtcNow;
                NextPingUtc = Jittered(LastPingUtc.Value,
                    TimeSpan.FromDays(PingIntervalDays), TimeSpan.FromHours(24));
                Save(ModeName);
                LicenseManager.LogPortal($"trial check-in: next at {NextPingUtc:u}");
            }
        }
        catch (Exception ex)
        {
            // Never pesters the user.
            LicenseManager.LogPortal("trial check-in failed — " + ex.Message);
        }
    }

    /// <summary>
    /// Window/status suffix describing trial state, or null in personal mode.
    /// </summary>
    public static string? TitleSuffix
    {
        get
        {
            if (!IsBusiness) return null; // Personal: never mention a trial.
            if (TrialExpired) return "Business trial ended — license required";
            int left = DaysLeft;
            return $"Business trial, {left} day{(left == 1 ? "" : "s")} left";
        }
    }

    private sealed class State
    {
        [JsonPropertyName("mode")] public string Mode { get; set; } = "";
        [JsonPropertyName("trialStartUtc")] public string TrialStartUtc { get; set; } = "";
        [JsonPropertyName("lastReminderUtc")] public string LastReminderUtc { get; set; } = "";
        [JsonPropertyName("lastTrialPingUtc")] public string LastTrialPingUtc { get; set; } = "";
        [JsonPropertyName("nextTrialPingUtc")] public string NextTrialPingUtc { get; set; } = "";
    }

    private static void Save(string mode)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
            State state = new State
            {
                Mode = mode,
                TrialStartUtc = TrialStartUtc?.ToString("o") ?? "",
                LastReminderUtc = LastReminderUtc?.ToString("o") ?? "",
                LastTrialPingUtc = LastPingUtc?.ToString("o") ?? "",
                NextTrialPingUtc = NextPingUtc?.ToString("o") ?? ""
            };
            File.WriteAllText(StatePath, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { /* best-effort persistence */ }
    }
}

/// <summary>
/// Trial-ended reminder: a notice with buy / enter-key / remind-later.
/// </summary>
internal sealed class TrialReminderDialog : Form
{
    public TrialReminderDialog(Icon? appIcon)
    {
        Text = "Claim Disk — business trial ended";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 9f);
        AutoScaleDimensions = new SizeF(7f, 15f);
        AutoScaleMode = AutoScaleMode.Font;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        if (appIcon != null) Icon = appIcon;

        string endDate = TrialManager.TrialEndUtc?.ToLocalTime().ToString("d MMMM yyyy") ?? "";
        var headline = new Label
        {
            Text = $"The {TrialManager.TrialDays}-day business trial of Claim Disk ended on {endDate}.",
            Font = new Font("Segoe UI Semibold", 10f),
            AutoSize = true,
            MaximumSize = new Size(480, 0),
            Margin = new Padding(0, 0, 0, 8)
        };
        var body = new Label
        {
            Text =
                "Business, government and non-profit use requires a license.\n" +
                "Everything keeps working; this reminder appears every other day until a license key is activated.\n\n" +
                "Small Organization, 1–10 seats:  $19.99 per seat\n" +
                "Medium-sized Organization, 11–50 seats:  $14.99 per seat\n" +
                "Over 50 seats:  $9.99 per seat",
            AutoSize = true,
            MaximumSize = new Size(480, 0),
            Margin = new Padding(0, 0, 0, 18)
        };

        var buy = new Button { Text = "Purchase a license…", AutoSize = true, Padding = new Padding(12, 3, 12, 3), Margin = new Padding(0, 0, 8, 0) };
        buy.Click += (_, _) =>
        {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://billing.vendor.example/buy?app=claim-disk") { UseShellExecute = true }); }
            catch { }
        };
        var enter = new Button { Text = "Enter license key…", AutoSize = true, Padding = new Padding(12, 3, 12, 3), Margin = new Padding(0, 0, 8, 0), DialogResult = DialogResult.Retry };
        var later = new Button { Text = "Remind me later", AutoSize = true, Padding = new Padding(12, 3, 12, 3), Margin = new Padding(0), DialogResult = DialogResult.Cancel };

        var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Margin = new Padding(0) };
        buttons.Controls.Add(buy);
        buttons.Controls.Add(enter);
        buttons.Controls.Add(later);

        var layout = new TableLayoutPanel
        {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1,
            Padding = new Padding(16, 14, 16, 14)
        };
        layout.Controls.Add(headline);
        layout.Controls.Add(body);
        layout.Controls.Add(buttons);

        Controls.Add(layout);
        AcceptButton = later;
        CancelButton = later;
    }
}
