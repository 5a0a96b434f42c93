namespace ClaimDisk.Tests;

public class StartTests
{
    // G1 / C1: the window builds as Program builds it for --smoke-test.
    [Fact]
    public void MainFormIsBuilt()
    {
        using var form = new DiskClaimerExplorer.MainForm();
        Assert.NotEqual(IntPtr.Zero, form.Handle);
    }
}
