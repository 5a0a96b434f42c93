namespace ClaimDisk.Tests;

// On the host's paths, the window's breadcrumb, history and path filter meet
// the paths the engine hands out, and moving within the loaded tree rescans nothing.
public sealed class NavigationTests : ScannedWindow
{
    private readonly string _root, _sub;

    public NavigationTests()
    {
        _root = Path.Combine(_dir, "root");
        _sub = Path.Combine(_root, "sub");
    }

    private List<(string Label, string FullPath, int Left, int Width, bool IsDirectory)> Segments()
        => Get<List<(string, string, int, int, bool)>>("_breadcrumbSegments");

    private void Click(string name)
    {
        Select(name);
        Call("UpdateSelectionStatus");      // as the selection timer does after a click on the row
    }

    // Where the window is, and that it is still the scan it loaded.
    private void AssertAt(string path, IntPtr scan)
    {
        Assert.Equal("Navigated to: " + path, Status);
        Assert.Equal(path, Get<string>("_currentLocation"));
        Assert.Equal(scan, Get<IntPtr>("_scanHandle"));
    }

    [Fact]
    public void BreadcrumbShowsTheRootedPathAndASegmentMovesIntoItsFolderFromTheLoadedIndex()
    {
        Click("sub");
        var paths = new List<string>();
        for (string? p = _sub; p != null; p = Path.GetDirectoryName(p)) paths.Insert(0, p);
        Assert.Equal(paths, Segments().Select(s => s.FullPath));
        Assert.Equal(paths.Select(p => Path.GetFileName(p) is { Length: > 0 } name ? name : p), Segments().Select(s => s.Label));

        var scan = Get<IntPtr>("_scanHandle");
        Call("GoToBreadcrumbPath", Segments()[^2].FullPath);   // a click on the "root" segment
        AssertAt(_root, scan);
        Assert.Equal("root", Names()[_list.SelectedIndices[0]]);

        Call("CopyBreadcrumbPath");                             // the copy button
        Assert.Equal("Path copied to clipboard: " + _root, Status);

        // A right-click on a segment opens the row menu for that folder, whatever rows are selected.
        Click("sub");
        _list.SelectedIndices.Add(Names().IndexOf("big.bin"));
        _form.Show();
        Get<Control>("_breadcrumbPanel").Refresh();             // its paint lays the segments out
        var menu = Get<ContextMenuStrip>("_contextMenu");
        foreach (var (item, status) in new[] { (4, "Copied to clipboard: sub"), (5, "Cut to clipboard: sub — paste in Explorer to move") })
        {
            Call("OnBreadcrumbMouseClick", null, new MouseEventArgs(MouseButtons.Right, 1, Segments()[^1].Left + 2, 5, 0));
            menu.Items[item].PerformClick();
            menu.Close();
            Assert.Equal(status, Status);
        }
    }

    [Fact]
    public void RootSegmentAboveAFolderScannedOnItsOwnScansTheRoot()
    {
        Click("sub");
        Call("GoToBreadcrumbPath", Segments()[0].FullPath);   // a click on the "/" segment
        Assert.Equal("/", Get<string>("_directoryScanPath"));
        Assert.Equal("/", Get<ToolStripComboBox>("_driveCombo").Text);
        Assert.Equal("Scanning / ...", Status);
        Call("OnStopScanClick", null, EventArgs.Empty);
    }

    [Fact]
    public void BackForwardAndUpMoveWithinTheLoadedTree()
    {
        var scan = Get<IntPtr>("_scanHandle");
        Click("sub");
        Call("NavigateUp");
        AssertAt(_root, scan);
        Call("NavigateBack");
        AssertAt(_sub, scan);
        Call("NavigateForward");
        AssertAt(_root, scan);
    }

    [Fact]
    public void PathPatternsMatchTheFullPathWithEitherSlash()
    {
        Assert.Equal(new[] { "inner.txt" }, Filter(@"sub\*.txt"));
        Assert.Equal(new[] { "inner.txt" }, Filter("sub/*.txt"));
        Assert.Equal(new[] { "inner.txt", "sub" }, Filter(_sub).OrderBy(n => n));
        Assert.Equal(new[] { "inner.txt", "sub" }, Filter(Path.Combine("root", "sub")).OrderBy(n => n));
        // A rooted pattern starts at the root, as one with a drive does.
        Assert.Empty(Filter(Path.DirectorySeparatorChar + Path.Combine("sub", "*.txt")));
    }
}
