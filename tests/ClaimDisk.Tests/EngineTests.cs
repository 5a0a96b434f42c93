/*
 * Drives the scan engine's native entry points on the made tree and checks row order, sizes on
 * disk, filtering, expansion, rename, snapshots, cancel and what the walk skips. Each test gets
 * its own temp folder. Every handle opened is recorded and freed in Dispose, then the folder is
 * removed.
 */
using System.Diagnostics;
using System.Text;
using DiskClaimerExplorer;
using static DiskClaimerExplorer.NativeMethods;

namespace ClaimDisk.Tests;

// The scan engine through NativeMethods, as the window and the self-test call it, on a made tree:
// Proj/big/a.bin (10,000 B), Proj/big/sub/c.txt (1 B), Proj/b.txt (4,096 B), Proj/empty.log (0 B).
public sealed class EngineTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "cd-engine-" + Guid.NewGuid().ToString("N"));
    private readonly string _root;
    /// <summary>
    /// Every handle from Start and every loaded snapshot is kept here so Dispose frees it even when
    /// an assertion fails midway.
    /// </summary>
    private readonly List<IntPtr> _handles = new();

    public EngineTests()
    {
        _root = Path.Combine(_dir, "Proj");
        Directory.CreateDirectory(Path.Combine(_root, "big", "sub"));
        File.WriteAllBytes(Path.Combine(_root, "big", "a.bin"), new byte[10000]);
        File.WriteAllBytes(Path.Combine(_root, "big", "sub", "c.txt"), new byte[1]);
        File.WriteAllBytes(Path.Combine(_root, "b.txt"), new byte[4096]);
        File.WriteAllBytes(Path.Combine(_root, "empty.log"), new byte[0]);
    }

    public void Dispose()
    {
        _handles.ForEach(scanner_free);
        // chmod first restores access to folders a test made unreadable, so rm -rf can remove
        // them.
        Sh($"chmod -R u+rwx '{_dir}'; rm -rf '{_dir}'");
    }

    private static void Sh(string script)
    {
        using var p = Process.Start(new ProcessStartInfo("sh") { RedirectStandardInput = true, UseShellExecute = false })!;
        p.StandardInput.Write(script);
        p.StandardInput.Close();
        p.WaitForExit();
    }

    private IntPtr Start(string path)
    {
        var h = scanner_start_directory(path, (uint)path.Length);
        // A zero handle means the engine refused the path, as it does below for a plain file and
        // for an unknown drive letter.
        Assert.NotEqual(IntPtr.Zero, h);
        _handles.Add(h);
        return h;
    }

    private IntPtr Scan(string path)
    {
        var h = Start(path);
        var clock = Stopwatch.StartNew();
        while (scanner_poll(h) == 1 && clock.Elapsed.TotalSeconds < 30) Thread.Sleep(10);
        Assert.Equal(2, scanner_poll(h));
        return h;
    }

    private static FfiRow Row(IntPtr h, uint i)
    {
        Assert.Equal(0, scanner_get_row(h, i, out var row));
        return row;
    }

    private static string Name(FfiRow r) => GetFfiString(r.NamePtr, r.NameLen);
    private static string FullPath(FfiRow r) => GetFfiString(r.FullPathPtr, r.FullPathLen);
    private static string[] Names(IntPtr h)
        => Enumerable.Range(0, (int)scanner_get_row_count(h)).Select(i => Name(Row(h, (uint)i))).ToArray();

    [Fact]
    public void ScanShowsTreeBiggestFirstWithSizesOnDisk()
    {
        // The trailing slash checks that the root row's full path comes back without it.
        var h = Scan(_root + "/");
        Assert.Equal(new[] { "Proj", "big", "b.txt", "empty.log" }, Names(h));
        FfiRow root = Row(h, 0), big = Row(h, 1), b = Row(h, 2);
        Assert.Equal(_root, FullPath(root));
        Assert.Equal(Path.Combine(_root, "big"), FullPath(big));
        Assert.Equal((0u, 1u, (byte)1, (byte)1, (byte)0), (root.Depth, big.Depth, root.IsExpanded, big.HasChildren, big.IsExpanded));
        // Whole 4 KB clusters: 10,000 B takes three, 1 B one, 0 B none.
        Assert.Equal((16384UL, 20480UL, 20480UL, 4096UL), (big.Size, big.ParentSize, root.Size, b.Size));
        // ModifiedTime is a Windows FILETIME, so it converts through FromFileTimeUtc and must
        // equal the write time the file system reports.
        Assert.Equal(File.GetLastWriteTimeUtc(Path.Combine(_root, "b.txt")), DateTime.FromFileTimeUtc(b.ModifiedTime));
        scanner_get_summary(h, out var files, out var folders, out var bytes, out _);
        Assert.Equal((4UL, 2UL, 20480UL), (files, folders, bytes));
        Assert.Equal(4u, scanner_get_rows(h, 0, 10, new FfiRow[10]));
        Assert.NotEqual(0, scanner_get_row(h, 4, out _));

        // Refresh on a directory scan fails with -1 and an error text naming the change journal.
        Assert.Equal(-1, scanner_refresh(h, out _, out _, out _));
        Assert.Contains("change journal", GetErrorText(h));
        var file = Path.Combine(_root, "b.txt");
        Assert.Equal(IntPtr.Zero, scanner_start_directory(file, (uint)file.Length));
        Assert.Equal(IntPtr.Zero, scanner_start('Q'));
    }

    [Fact]
    public void FilterListsMatchesFlatWithinScope()
    {
        var h = Scan(_root);
        SetFilter(h, "TXT");
        // Matching ignores case and lists hits flat in tree order, so c.txt under the larger big
        // folder precedes b.txt.
        Assert.Equal(new[] { "c.txt", "b.txt" }, Names(h));
        SetFilter(h, "*");
        Assert.Equal(new[] { "big", "a.bin", "sub", "c.txt", "b.txt", "empty.log" }, Names(h));
        // A scope limits the flat list to that folder and everything below it, the folder itself
        // included.
        SetFilterScope(h, Path.Combine(_root, "big"));
        Assert.Equal(new[] { "big", "a.bin", "sub", "c.txt" }, Names(h));
        SetFilter(h, "");
        Assert.Equal(new[] { "Proj", "big", "b.txt", "empty.log" }, Names(h));
    }

    [Fact]
    public void ExpandCollapseToggleAndNavigate()
    {
        var h = Scan(_root);
        scanner_expand(h, 1);
        Assert.Equal(new[] { "Proj", "big", "a.bin", "sub", "b.txt", "empty.log" }, Names(h));
        scanner_collapse(h, 1);
        scanner_toggle(h, 0);
        Assert.Equal(new[] { "Proj" }, Names(h));

        SetFilter(h, "c.txt");
        var c = Row(h, 0);
        // Navigating by c.txt's MftIndex leaves the filtered list, expands every folder above it
        // and returns the row it lands on, 4; an unknown index returns -1.
        Assert.Equal(4, scanner_navigate_to(h, c.MftIndex));
        Assert.Equal(new[] { "Proj", "big", "a.bin", "sub", "c.txt", "b.txt", "empty.log" }, Names(h));
        Assert.Equal(-1, scanner_navigate_to(h, 1000));
    }

    [Fact]
    public void RenameMovesFullPathsBelow()
    {
        var h = Scan(_root);
        var name = Encoding.UTF8.GetBytes("größer");
        // The new name goes in as UTF-8 bytes with their byte count, so ö and ß test the encoding.
        Assert.Equal(0, scanner_rename_entry(h, 1, name, (uint)name.Length));
        scanner_expand(h, 1);
        // With big expanded at row 1, its sub folder sits at row 3; expanding it puts c.txt at row
        // 4, whose full path must carry the new name.
        scanner_expand(h, 3);
        Assert.Equal("größer", Name(Row(h, 1)));
        Assert.Equal(Path.Combine(_root, "größer", "sub", "c.txt"), FullPath(Row(h, 4)));
    }

    [Fact]
    public void SnapshotRoundTrip()
    {
        Assert.Equal(0, SnapshotSelfTest.Run(_root));

        var h = Scan(_root);
        var file = Path.Combine(_dir, "proj.cdsnap");
        Assert.Equal(0, scanner_save_snapshot(h, file, (uint)file.Length));
        Assert.Equal(0, scanner_save_snapshot(h, file, (uint)file.Length));   // replaces the first
        Assert.Equal(0, scanner_snapshot_info(file, (uint)file.Length, out var savedMs, out var entries, out var size, out var isDir));
        Assert.Equal((6UL, 20480UL, 1u), (entries, size, isDir));
        Assert.InRange(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - savedMs, 0, 60000);

        var loaded = scanner_load_snapshot(file, (uint)file.Length);
        _handles.Add(loaded);
        Assert.Equal(2, scanner_poll(loaded));
        SetFilter(h, "*");
        SetFilter(loaded, "*");
        Assert.Equal(Names(h), Names(loaded));
        // Row 3 of the flat * list is c.txt; the loaded copy, navigated by the same MftIndex, must
        // give equal path, size and time.
        FfiRow c = Row(h, 3), copy = Row(loaded, (uint)scanner_navigate_to(loaded, c.MftIndex));
        Assert.Equal((FullPath(c), c.Size, c.ModifiedTime), (FullPath(copy), copy.Size, copy.ModifiedTime));

        var notSnapshot = Path.Combine(_root, "b.txt");
        Assert.NotEqual(0, scanner_snapshot_info(notSnapshot, (uint)notSnapshot.Length, out _, out _, out _, out _));
        Assert.Equal(IntPtr.Zero, scanner_load_snapshot(notSnapshot, (uint)notSnapshot.Length));
    }

    [Fact]
    public void CancelStopsTheWalkAndKeepsWhatWasFound()
    {
        // Three hundred extra folders, each holding a one-byte file, make the walk long enough for
        // the cancel to land first.
        for (int i = 0; i < 300; i++)
            File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(Path.Combine(_root, "many", "d" + i)).FullName, "f"), new byte[1]);
        var h = Start(_root);
        scanner_cancel(h);
        // Cancel turns the poll result to -1 with a "canceled" error, yet the rows found so far
        // stay readable.
        Assert.Equal(-1, scanner_poll(h));
        Assert.Contains("canceled", GetErrorText(h));
        scanner_get_progress(h, out var phase, out _, out _, out _, out _);
        Assert.Equal(8u, phase);
        Assert.Equal("Proj", Name(Row(h, 0)));
        scanner_get_summary(h, out var files, out _, out _, out _);
        Assert.True(files < 304);
    }

    [Fact]
    public void WalkSkipsReparsePointsAndUnreadableFolders()
    {
        Sh($"ln -s '{Path.Combine(_root, "big")}' '{Path.Combine(_root, "link")}'");
        var locked = Directory.CreateDirectory(Path.Combine(_root, "locked")).FullName;
        File.WriteAllBytes(Path.Combine(locked, "x.bin"), new byte[5]);
        // chmod 000 makes the folder unreadable for a normal user; the read below tells whether
        // this process can still list it.
        Sh($"chmod 000 '{locked}'");
        bool readable = true;
        try { Directory.GetFiles(locked); } catch (UnauthorizedAccessException) { readable = false; }
        if (readable)   // root reads through chmod 000; Mono cannot read a folder whose name is no UTF-8
            Sh($"cd '{_root}' && mv locked \"$(printf 'locked\\377')\"");

        var h = Scan(_root);
        scanner_get_summary(h, out var files, out var folders, out var bytes, out _);
        // The link and the locked folder raise the folder count by two, but the link is not
        // followed and x.bin's 5 bytes are never seen, so files and bytes stay those of the base
        // tree.
        Assert.Equal((4UL, 4UL, 20480UL), (files, folders, bytes));
        SetFilter(h, "link");
        var link = Row(h, 0);
        Assert.Equal(("link", (byte)1, (byte)0, 0UL), (Name(link), link.IsDirectory, link.HasChildren, link.Size));
        Assert.Contains(GetLogLines(20), line => line.Contains("Skipped " + locked));
    }
}
