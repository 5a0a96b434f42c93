/*
 * Opens the service settings dialog against a per-test data folder and service-control folder
 * chosen through environment variables, clicks its buttons by caption and checks the saved config
 * and the service state shown. Dispose deletes the service and the folder.
 */
using System.Diagnostics;
using System.Reflection;
using DiskClaimerExplorer;

namespace ClaimDisk.Tests;

// File ▸ Service Settings, driven through the dialog's own controls.
public class ServiceSettingsTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "cd-settings-" + Guid.NewGuid().ToString("N"));

    public ServiceSettingsTests()
    {
        Directory.CreateDirectory(Path.Combine(_dir, "watched"));
        Environment.SetEnvironmentVariable("CLAIMDISK_DATA_DIR", _dir);
        Environment.SetEnvironmentVariable("CLAIMDISK_SCM_DIR", Path.Combine(_dir, "scm"));
        // An empty config is written first so a test that reads the file before saving finds one.
        ServiceStore.SaveConfig(new ServiceConfig());
    }

    public void Dispose()
    {
        // Removes the service the start-and-stop test creates; elsewhere the call fails and its
        // exit code is ignored.
        Sc("delete ClaimDiskIndexer");
        Environment.SetEnvironmentVariable("CLAIMDISK_DATA_DIR", null);
        Environment.SetEnvironmentVariable("CLAIMDISK_SCM_DIR", null);
        try { Directory.Delete(_dir, true); } catch { }
    }

    /// <summary>
    /// Reads a private field of the dialog by name; a renamed field fails here with a null
    /// reference.
    /// </summary>
    private static T Get<T>(Form form, string name) =>
        (T)typeof(ServiceSettingsForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;

    /// <summary>
    /// Searches direct children first, then recurses into each child control, so buttons inside
    /// panels are found; null when none matches.
    /// </summary>
    private static Button ButtonNamed(Control parent, string text) =>
        parent.Controls.OfType<Button>().FirstOrDefault(b => b.Text == text)
        ?? parent.Controls.Cast<Control>().Select(c => ButtonNamed(c, text)).FirstOrDefault(b => b != null)!;

    private static int Sc(string args)
    {
        using var p = Process.Start(new ProcessStartInfo("sc.exe", args) { UseShellExecute = false, RedirectStandardOutput = true });
        // Output is read to the end before waiting, so a full pipe cannot block the exit.
        p!.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return p.ExitCode;
    }

    private static ServiceSettingsForm Open()
    {
        var form = new ServiceSettingsForm();
        form.Show();
        return form;
    }

    [Fact]
    public void AddedFolderAndShareAreSavedWithProtectedPassword()
    {
        var folder = Path.Combine(_dir, "watched");
        using (var form = Open())
        {
            var pathBox = Get<TextBox>(form, "_pathBox");
            pathBox.Text = folder;
            ButtonNamed(form, "Add").PerformClick();
            pathBox.Text = @"\\server\share";
            ButtonNamed(form, "Add").PerformClick();
            Get<TextBox>(form, "_userBox").Text = "alice";
            Get<TextBox>(form, "_passwordBox").Text = "s3cret";
            ButtonNamed(form, "Set Credential").PerformClick();
            ButtonNamed(form, "OK").PerformClick();
            Assert.Equal(DialogResult.OK, form.DialogResult);
        }

        var saved = ServiceStore.LoadConfig();
        Assert.True(saved.Find(folder)!.Enabled);
        var share = saved.Find(@"\\server\share")!;
        Assert.Equal("alice", share.Username);
        Assert.Equal("s3cret", ServiceStore.UnprotectSecret(share.PasswordProtected));
        // The password is stored only in protected form: unprotecting returns it, and the plain
        // text appears nowhere in the config file.
        Assert.DoesNotContain("s3cret", File.ReadAllText(ServiceStore.ConfigPath));
    }

    [Fact]
    public void CancelKeepsTheFile()
    {
        var before = File.ReadAllText(ServiceStore.ConfigPath);
        using (var form = Open())
        {
            Get<TextBox>(form, "_pathBox").Text = Path.Combine(_dir, "watched");
            ButtonNamed(form, "Add").PerformClick();
            ButtonNamed(form, "Cancel").PerformClick();
        }
        // Cancel leaves the config file exactly as before, though a folder was added in the
        // dialog.
        Assert.Equal(before, File.ReadAllText(ServiceStore.ConfigPath));
    }

    [Fact]
    public void StopAndStartChangeTheStateShown()
    {
        var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ClaimDisk.exe");
        // The escaped quotes keep the exe path one token in the service command line, ahead of
        // --service.
        Assert.Equal(0, Sc($"create ClaimDiskIndexer binPath= \"\\\"{exe}\\\" --service\""));
        using var form = Open();
        var state = Get<Label>(form, "_stateLabel");
        Assert.EndsWith("stopped", state.Text);

        ButtonNamed(form, "Start").PerformClick();
        Assert.EndsWith("running", state.Text);
        ButtonNamed(form, "Stop").PerformClick();
        Assert.EndsWith("stopped", state.Text);
    }
}
