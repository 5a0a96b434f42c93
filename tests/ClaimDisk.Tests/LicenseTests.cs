/*
 * Runs the licence and trial code against a local server script and a settings folder private to
 * this test process. A module initializer points XDG_CONFIG_HOME at that folder and sets the
 * server address variable to the script's port before any test runs. The licence tests check
 * refused activation, revalidation and deactivation; the trial tests write usage.json directly and
 * then read title text, expiry and reminders.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using DiskClaimerExplorer;

namespace ClaimDisk.Tests;

/// <summary>The licence server's stand-in and a private settings folder, set up before any
/// test touches LicenseManager (its server address is read once).</summary>
internal static class LicenseServer
{
    /// <summary>
    /// The process id keeps concurrent test runs from sharing one settings folder.
    /// </summary>
    public static readonly string ConfigHome = Path.Combine(Path.GetTempPath(), "claimdisk-tests-" + Process.GetCurrentProcess().Id);

    [ModuleInitializer]
    internal static void Start()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
        // The port lies between 20000 and 39999; a process id of 45123, for example, gives 20000 +
        // 5123 = 25123.
        int port = 20000 + Process.GetCurrentProcess().Id % 20000;
        // Five levels up from the test output folder reaches the folder holding
        // stubs/license-server.
        var stub = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/license-server"));
        var server = Process.Start(new ProcessStartInfo("python3", $"\"{stub}\" {port}") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        // The server is killed when the domain unloads; a failure to kill it is ignored.
        AppDomain.CurrentDomain.DomainUnload += (_, _) => { try { server.Kill(); } catch { } };
        Environment.SetEnvironmentVariable("CLAIMDISK_PORTAL_API", $"http://127.0.0.1:{port}");
        // A fixed half-second pause gives the script time to start listening before the first
        // request.
        Thread.Sleep(500);
    }
}

public class LicenseTests
{
    private static string AppData => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ClaimDisk");

    // Activation against the server is refused; nothing is stored.
    [Fact]
    public async Task ActivationIsRefusedAndNothingStored()
    {
        // ApplicationData must resolve under the private folder, so the license.json check below
        // looks there.
        Assert.StartsWith(LicenseServer.ConfigHome, AppData);
        var (ok, message) = await LicenseManager.ActivateAsync("CD-ABCDE-FGHIJ-KLMNO-PQRST");
        Assert.False(ok);
        Assert.Equal("invalid_key", LicenseManager.LastError);
        Assert.Contains("did not recognize this key", message);
        Assert.False(LicenseManager.IsLicensed);
        Assert.False(File.Exists(Path.Combine(AppData, "license.json")));
    }

    // A stored key is revalidated and deactivated against the same server, which refuses both.
    [Fact]
    public async Task RevalidationAndDeactivationReachTheServer()
    {
        // Reflection sets StoredKey directly, so revalidation has a key without a successful
        // activation.
        typeof(LicenseManager).GetProperty("StoredKey")!.SetValue(null, "CD-ABCDE-FGHIJ-KLMNO-PQRST");
        var (ok, message) = await LicenseManager.RevalidateAsync();
        Assert.False(ok);
        Assert.Equal("invalid", LicenseManager.LastError);
        (ok, message) = await LicenseManager.DeactivateAsync();
        Assert.Contains("did not release the seat: No activation of this key", message);
        // Although the server refuses, deactivation still clears the stored key and the licensed
        // state.
        Assert.Null(LicenseManager.StoredKey);
        Assert.False(LicenseManager.IsLicensed);
    }
}

public class TrialTests
{
    private static void SetState(string mode, double startedDaysAgo, double? remindedDaysAgo = null)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ClaimDisk");
        Directory.CreateDirectory(dir);
        string Ago(double days) => DateTime.UtcNow.AddDays(-days).ToString("o");
        File.WriteAllText(Path.Combine(dir, "usage.json"),
            $"{{\"mode\":\"{mode}\",\"trialStartUtc\":\"{Ago(startedDaysAgo)}\",\"lastReminderUtc\":\"{(remindedDaysAgo is { } r ? Ago(r) : "")}\"}}");
        TrialManager.Load();
    }

    // Business use shows the days left in the window's title.
    [Fact]
    public void BusinessTrialShowsDaysLeftInTitle()
    {
        SetState("business", 3.5);
        using var form = new MainForm();
        typeof(MainForm).GetMethod("UpdateLicenseUi", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(form, null);
        Assert.EndsWith("Business trial, 11 days left", form.Text);
        Assert.False(TrialManager.ReminderDue);
    }

    [Fact]
    public void ExpiredTrialRemindsEveryTwoDays()
    {
        SetState("business", 15);
        Assert.True(TrialManager.TrialExpired);
        Assert.Equal(0, TrialManager.DaysLeft);
        Assert.True(TrialManager.ReminderDue);
        TrialManager.MarkReminded();
        Assert.False(TrialManager.ReminderDue);
        // A reminder is due again only two days after the last: 1.9 days gives none, 2.1 gives
        // one.
        SetState("business", 20, remindedDaysAgo: 1.9);
        Assert.False(TrialManager.ReminderDue);
        SetState("business", 20, remindedDaysAgo: 2.1);
        Assert.True(TrialManager.ReminderDue);
    }

    [Fact]
    public void PersonalUseNeverExpiresNorReminds()
    {
        SetState("personal", 60);
        Assert.False(TrialManager.TrialExpired);
        Assert.False(TrialManager.ReminderDue);
        Assert.Null(TrialManager.TitleSuffix);
    }
}
