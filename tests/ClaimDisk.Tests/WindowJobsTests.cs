using DiskClaimerExplorer;

namespace ClaimDisk.Tests;

// Re-scan and Stop, sort, type filter, Reset View, status bar and live refresh through the
// window's own handlers, on the scanned temp folder (root: big.bin 20 KB, sub 8 KB on disk,
// small.txt 4 KB).
public sealed class WindowJobsTests : ScannedWindow
{
    private void Sort(int column) => Call("OnColumnClick", _list, new ColumnClickEventArgs(column));

    private void TypeFilter(string label)
    {
        var combo = Get<ToolStripComboBox>("_typeFilterCombo");
        combo.SelectedIndex = combo.Items.Cast<string>().ToList().FindIndex(i => i.StartsWith(label));
    }

    [Fact]
    public void TreeAndStatusBarShowTheScanBiggestFirst()
    {
        Assert.Equal(new[] { "root", "big.bin", "sub", "small.txt" }, Names());
        Assert.Equal("3 files | 1 folders | " + NativeMethods.FormatSize(32768), Get<ToolStripStatusLabel>("_statsLabel").Text);
    }

    [Fact]
    public void ColumnClickSortsAndASecondClickReverses()
    {
        Sort(0);
        Assert.Equal(new[] { "root", "big.bin", "small.txt", "sub" }, Names());
        Sort(0);
        Assert.Equal(new[] { "root", "sub", "small.txt", "big.bin" }, Names());
        Assert.Equal("Sorted by Name (descending)", Status);
    }

    [Fact]
    public void TypeFilterListsOnlyThatKindAndResetViewRestoresTheTree()
    {
        TypeFilter("Files Only");
        Assert.Equal(new[] { "big.bin", "inner.txt", "small.txt" }, Names().OrderBy(n => n));
        TypeFilter("Documents");
        Assert.Equal(new[] { "inner.txt", "small.txt" }, Names().OrderBy(n => n));
        TypeFilter("Folders Only");
        Assert.Equal(new[] { "sub" }, Names());

        Sort(0);
        Call("ResetView");
        Assert.Equal(new[] { "root", "big.bin", "sub", "small.txt" }, Names());
        Assert.Equal("All", Get<string>("_activeTypeFilter"));
    }

    [Fact]
    public void ClearingAFilterOrLocateInTreeInAFolderOpenedFromTheIndexShowsThatFolderScaledOnItsRows()
    {
        Scan(_dir);                                             // "root" is now a folder of the loaded tree
        Assert.True((bool)Call("TryEnterScope", Path.Combine(_dir, "root"))!);
        var tree = new[] { "root", "big.bin", "sub", "small.txt" };
        Assert.Equal(tree, Names());

        Assert.Equal(new[] { "small.txt" }, Filter("small.txt"));
        Assert.Equal(Row(0).Size, (ulong)Call("GetUsageScaleMax")!);
        Assert.Equal(tree, Filter(""));
        Assert.Equal(Row(1).Size, (ulong)Call("GetUsageScaleMax")!);   // big.bin, the biggest row shown

        Filter("small.txt");
        Set("_contextRowIndex", 0);
        Call("OnContextLocateInTree", null, EventArgs.Empty);   // the row menu's Locate in Tree
        Assert.Equal(tree, Names());
        Assert.Equal(3, _list.SelectedIndices[0]);
        Assert.Equal(Row(1).Size, (ulong)Call("GetUsageScaleMax")!);
    }

    [Fact]
    public void PickingOrBrowsingToTheScanRootFromAFolderOpenedFromTheIndexShowsTheWholeTreeWithNoOverlay()
    {
        _form.Show();                                           // the overlay is visible only in a shown window
        Scan(_dir);
        Assert.True((bool)Call("TryEnterScope", Path.Combine(_dir, "root"))!);
        Call("ScanTypedPath", _dir);                            // File ▸ Browse to the scan root
        Assert.False(Get<Panel>("_switchOverlay").Visible);
        Assert.Equal(new[] { Path.GetFileName(_dir), "root", "big.bin", "sub", "small.txt" }, Names());
    }

    [Fact]
    public void RescanReplacesTheScanAndStopKeepsWhatWasFound()
    {
        Call("OnScanClick", Get<Button>("_scanButton"), EventArgs.Empty);     // the Re-scan button
        Assert.False(Get<bool>("_scanComplete"));
        WaitForScan();
        Assert.StartsWith("Scan complete", Status);
        Assert.Equal(new[] { "root", "big.bin", "sub", "small.txt" }, Names());

        Call("StartDirectoryScan", "/", "");            // a walk far longer than the moment to stop it
        Thread.Sleep(300);
        Call("OnStopScanClick", null, EventArgs.Empty);
        Assert.EndsWith("(partial)", Status);
        Assert.True(_list.VirtualListSize > 1);
    }

    [Fact]
    public void RefreshOfAVolumeWithoutChangeJournalSaysToRescan()
    {
        Call("DoRefresh", false);
        Assert.StartsWith("Live updates aren't available on this volume", Status);
    }
}
