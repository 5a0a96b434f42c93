/*
 * Opens a MainForm, scans a temp folder and drives the window through its private members via
 * reflection. ScannedWindow builds the folder and form and waits for the scan to finish. It gives
 * helpers to read rows in view order, filter and select. A timer answers or closes any dialog so
 * modal prompts don't block. ShellTests points XDG_DATA_HOME into the temp folder so the trash
 * shows up at _trash. Its tests then delete, take properties and use keys and mouse through the
 * window's handlers.
 */
using System.Reflection;
using DiskClaimerExplorer;

namespace ClaimDisk.Tests;

// A window that scanned a temp folder (root: big.bin, small.txt, sub/inner.txt) as it scans one,
// with its members reached by reflection: the shell and navigation tests run their jobs on it.
public abstract class ScannedWindow : IDisposable
{
    protected readonly string _dir = Path.Combine(Path.GetTempPath(), "claimdisk-shell-" + Guid.NewGuid().ToString("N"));
    protected readonly MainForm _form;
    protected readonly ListView _list;
    /// <summary>
    /// Timer ticks run only while messages are pumped, as in a modal dialog's own loop or the
    /// DoEvents waits below.
    /// </summary>
    private readonly System.Windows.Forms.Timer _dialogs = new() { Interval = 50 };
    /// <summary>
    /// Defaults to No, so a confirmation a test didn't expect never deletes anything.
    /// </summary>
    protected DialogResult _answer = DialogResult.No;

    protected ScannedWindow()
    {
        Directory.CreateDirectory(Path.Combine(_dir, "root", "sub"));
        File.WriteAllBytes(Path.Combine(_dir, "root", "big.bin"), new byte[20000]);
        File.WriteAllBytes(Path.Combine(_dir, "root", "small.txt"), new byte[10]);
        File.WriteAllBytes(Path.Combine(_dir, "root", "sub", "inner.txt"), new byte[5000]);

        _form = new MainForm();
        // Reading Handle creates the native windows without showing the form, so the list and
        // handlers work.
        _ = _form.Handle;
        _list = Get<ListView>("_listView");
        _ = _list.Handle;
        // Each test starts from a finished scan of root.
        Scan(Path.Combine(_dir, "root"));

        // Answers the window's own Yes/No dialog with _answer; any other dialog (a failure report)
        // is closed, so a broken job fails its test instead of blocking it.
        _dialogs.Tick += (_, _) =>
        {
            foreach (var dialog in Application.OpenForms.Cast<Form>().Where(f => f != _form && f.Visible).ToList())
            {
                // Setting DialogResult on a modal form closes it with that answer.
                if (dialog.Text.StartsWith("Permanently Delete")) dialog.DialogResult = _answer;
                else dialog.Close();
            }
        };
        _dialogs.Start();
    }

    public virtual void Dispose()
    {
        _dialogs.Dispose();
        _form.Dispose();
        // An IOException while deleting is ignored, so cleanup can't fail a test that already
        // passed.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    protected void Scan(string folder)
    {
        Call("StartDirectoryScan", folder, "");
        WaitForScan();
    }

    protected void WaitForScan()
    {
        // Pumps messages every 20 ms for up to 20 s so the window can finish the scan while the
        // test waits.
        for (var until = DateTime.Now.AddSeconds(20); !Get<bool>("_scanComplete") && DateTime.Now < until;)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
        Assert.True(Get<bool>("_scanComplete"));
    }

    protected T Get<T>(string field) => (T)typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(_form)!;
    protected void Set(string field, object value) => typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(_form, value);
    protected object? Call(string method, params object?[] args) => typeof(MainForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(_form, args);
    protected string Status => Get<ToolStripStatusLabel>("_statusLabel").Text;

    protected FfiRow Row(int viewIndex)
    {
        var h = Get<IntPtr>("_scanHandle");
        // The list's order can differ from the scanner's after sorting or filtering, so
        // ToScannerIndex maps the view index first. A return of 0 means the row was read.
        Assert.Equal(0, NativeMethods.scanner_get_row(h, (uint)Call("ToScannerIndex", viewIndex)!, out var row));
        return row;
    }

    protected List<string> Names() => Enumerable.Range(0, _list.VirtualListSize)
        .Select(i => Row(i)).Select(r => NativeMethods.GetFfiString(r.NamePtr, r.NameLen)).ToList();

    protected List<string> Filter(string text)
    {
        Get<ToolStripTextBox>("_filterBox").Text = text;      // its timer applies the filter
        // The filter counts as applied once _filterTimer is null again. Until then messages are
        // pumped so the timer fires.
        for (var until = DateTime.Now.AddSeconds(5); Get<object?>("_filterTimer") != null && DateTime.Now < until;)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
        return Names();
    }

    protected int Select(string name)
    {
        int i = Names().IndexOf(name);
        Assert.True(i >= 0, name + " is not listed");
        // The selection is cleared first, so the named row ends up the only one selected.
        _list.SelectedIndices.Clear();
        _list.SelectedIndices.Add(i);
        return i;
    }
}

// The row menu and keys through MainForm with the shell32 stand-in: rows are picked as the user picks them,
// and the window's own handlers run.
public sealed class ShellTests : ScannedWindow
{
    private readonly string _trash;

    public ShellTests()
    {
        // Set after the base constructor has scanned, but before any delete, so the trash lands
        // under _dir/data.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_dir, "data"));
        _trash = Path.Combine(_dir, "data", "Trash", "files");
    }

    public override void Dispose()
    {
        base.Dispose();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
    }

    [Fact]
    public void DeleteMovesTheFileToTheTrashAndDropsItsRow()
    {
        Select("big.bin");
        // false moves to the trash; true deletes for good after asking, as the permanent-delete
        // test shows.
        Call("DoDelete", false);
        Assert.Equal("Moved 1 item to Recycle Bin", Status);
        Assert.False(File.Exists(Path.Combine(_dir, "root", "big.bin")));
        Assert.True(File.Exists(Path.Combine(_trash, "big.bin")));
        Assert.DoesNotContain("big.bin", Names());
    }

    [Fact]
    public void DelAfterABreadcrumbMenuRemovesTheSelectedRowNotTheBreadcrumbFolder()
    {
        string folder = Path.Combine(_dir, "root", "sub");
        // Leaves breadcrumb context state behind to check that the Delete key ignores it.
        Set("_contextPath", folder);  // as a right-click on the breadcrumb segment sets them
        Set("_contextIsDirectory", true);
        Set("_contextFromBreadcrumb", true);
        Call("OnContextMenuOpening", null, new System.ComponentModel.CancelEventArgs());  // then dismissed
        Select("big.bin");
        Call("OnListViewKeyDown", _list, new KeyEventArgs(Keys.Delete));
        Assert.True(File.Exists(Path.Combine(_trash, "big.bin")));
        Assert.True(Directory.Exists(folder));
    }

    [Fact]
    public void DeletePermanentlyAsksFirstAndRemovesOnlyOnYes()
    {
        string path = Path.Combine(_dir, "root", "sub");
        Select("sub");
        _answer = DialogResult.No;
        // Answered No, so the folder must survive.
        Call("DoDelete", true);
        Assert.True(Directory.Exists(path));

        Select("sub");
        _answer = DialogResult.Yes;
        Call("DoDelete", true);
        Assert.False(Directory.Exists(path));
        // A permanent delete leaves nothing in the trash.
        Assert.False(Directory.Exists(_trash) && Directory.EnumerateFileSystemEntries(_trash).Any());
        Assert.Equal("Permanently deleted 1 item", Status);
        Assert.DoesNotContain("sub", Names());
    }

    [Fact]
    public void CtrlASelectsEveryRowAndTheStatusBarSumsThem()
    {
        Call("OnListViewKeyDown", _list, new KeyEventArgs(Keys.Control | Keys.A));
        int rows = _list.VirtualListSize;
        // At least root, big.bin, sub and small.txt are listed.
        Assert.True(rows >= 4);
        Assert.Equal(rows, _list.SelectedIndices.Count);
        ulong sum = 0;
        // The expected total adds the scanner's size for every row in the view.
        for (int i = 0; i < rows; i++) sum += Row(i).Size;
        Assert.EndsWith(" selected — " + NativeMethods.FormatSize(sum), Get<ToolStripStatusLabel>("_itemCountLabel").Text);
    }

    [Fact]
    public void PropertiesOfOneItemReachTheShellAndReportItsError()
    {
        string path = Path.Combine(_dir, "root", "small.txt");
        Select("small.txt");
        Set("_contextPath", path);  // as OnContextMenuOpening sets it for the row under the cursor
        Call("OnContextProperties", null, EventArgs.Empty);
        Assert.DoesNotContain("Properties failed", Status);

        File.Delete(path);
        Call("OnContextProperties", null, EventArgs.Empty);
        // With the file gone, the shell's failure code (2) appears in the status text.
        Assert.Equal($"Properties failed for: {path} (error 2)", Status);
    }

    [Fact]
    public void AltEnterShowsPropertiesOfTheSelectedRowNotTheLastRightClickedOne()
    {
        string path = Path.Combine(_dir, "root", "small.txt");
        Set("_contextPath", Path.Combine(_dir, "root", "big.bin"));
        Select("small.txt");
        // Only the selected small.txt is gone, so the error message shows which path Alt+Enter
        // used.
        File.Delete(path);  // so the shell's failure names the file it was asked about
        Call("OnListViewKeyDown", _list, new KeyEventArgs(Keys.Alt | Keys.Enter));
        Assert.Equal($"Properties failed for: {path} (error 2)", Status);
    }

    // Under Mono, a drag (or box selection) out of the list reports points left of it.
    [Fact]
    public void DraggingOutOfTheListToItsLeftRaisesNoError()
    {
        // X is -30, left of the list; the test passes if neither handler throws.
        Call("OnListViewMouseMove", _list, new MouseEventArgs(MouseButtons.Left, 0, -30, 40, 0));
        Call("OnListViewClick", _list, new MouseEventArgs(MouseButtons.Left, 1, -30, 40, 0));
    }

    // Under Mono, a divider double-click reaches only the list's own header control.
    [Fact]
    public void DoubleClickingAColumnDividerFitsThatColumn()
    {
        var header = (Control)typeof(ListView).GetField("header_control", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(_list)!;
        // Column 4 is narrowed to 20. The sum of columns 0–4 then puts the divider at column 4's
        // right edge.
        _list.Columns[4].Width = 20;
        int divider = Enumerable.Range(0, 5).Sum(i => _list.Columns[i].Width);
        // A move and then a double-click at the divider go straight to the header control's own
        // handlers.
        foreach (var (name, args) in new[] { ("OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, divider, 5, 0)), ("OnMouseDoubleClick", new MouseEventArgs(MouseButtons.Left, 2, divider, 5, 0)) })
            typeof(Control).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(header, new object[] { args });
        Assert.True(_list.Columns[4].Width > 40);
        Assert.True(Get<bool>("_userResizedColumns"));
    }
}
