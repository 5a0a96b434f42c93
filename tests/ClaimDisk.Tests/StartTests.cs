namespace ClaimDisk.Tests;

public class StartTests
{
    // The window builds as Program builds it for --smoke-test.
    [Fact]
    public void MainFormIsBuilt()
    {
        using var form = new DiskClaimerExplorer.MainForm();
        Assert.NotEqual(IntPtr.Zero, form.Handle);
    }
}
