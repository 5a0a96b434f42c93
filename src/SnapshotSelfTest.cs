/*
 * Runs a console round-trip check and returns 0 on pass or 1 at the first failed step. The steps
 * are a directory scan, polling to completion, saving a snapshot and checking its header, then
 * loading it and comparing the summary, the visible row count and the root row. The finally block
 * frees whichever handles were obtained, so early returns do not leak them.
 */
using System.Diagnostics;
using System.IO;

namespace DiskClaimerExplorer;

/// <summary>
/// Headless end-to-end check of the snapshot interop: start a directory scan,
/// poll to completion, save to a temp file, load it back, compare counts.
/// No UI involved.
/// </summary>
public static class SnapshotSelfTest
{
    // scanner_poll phases.
    private const int PhaseComplete = 2;
    /// <summary>
    /// Mirror the values returned by scanner_poll.
    /// </summary>
    private const int PhaseError = -1;

    public static int Run(string dir)
    {
        void Log(string s) => Console.WriteLine(s);

        IntPtr scanner = IntPtr.Zero;
        IntPtr loaded = IntPtr.Zero;

        try
        {
            // Drops trailing backslashes, so "C:\data\" becomes "C:\data" before its length is
            // passed.
            dir = Path.GetFullPath(dir).TrimEnd('\\');
            Log("[selftest] scanning " + dir);

            scanner = NativeMethods.scanner_start_directory(dir, (uint)dir.Length);
            if (scanner == IntPtr.Zero)
            {
                Log("FAIL: scan did not start");
                return 1;
            }

            var sw = Stopwatch.StartNew();
            int phase;
            // Polls every 100 ms; an error phase or more than 120 seconds ends the run as a
            // failure.
            while ((phase = NativeMethods.scanner_poll(scanner)) != PhaseComplete)
            {
                if (phase == PhaseError)
                {
                    Log("FAIL: scan error: " + NativeMethods.GetErrorText(scanner));
                    return 1;
                }
                if (sw.Elapsed.TotalSeconds > 120)
                {
                    Log("FAIL: scan timeout");
                    return 1;
                }
                Thread.Sleep(100);
            }

            NativeMethods.scanner_get_summary(scanner,
                out var files, out var folders, out var bytes, out _);
            var visible = NativeMethods.scanner_get_row_count(scanner);
            Log($"[selftest] scanned: {files} files, {folders} dirs, {bytes} bytes, {visible} visible rows");

            // A fixed name in the temp folder, so each run overwrites the previous snapshot.
            var tmp = Path.Combine(Path.GetTempPath(), "claimdisk-selftest.cdsnap");
            if (NativeMethods.scanner_save_snapshot(scanner, tmp, (uint)tmp.Length) != 0)
            {
                Log("FAIL: save: " + NativeMethods.GetErrorText(scanner));
                return 1;
            }
            var savedLen = new FileInfo(tmp).Length;
            Log($"[selftest] snapshot saved: {savedLen} bytes");

            // Header inspection.
            if (NativeMethods.scanner_snapshot_info(tmp, (uint)tmp.Length,
                out var infoSavedMs, out var infoEntries, out var infoSize, out var infoIsDir) != 0)
            {
                Log("FAIL: snapshot_info");
                return 1;
            }
            Log($"[selftest] info: entries={infoEntries} totalSize={infoSize} isDir={infoIsDir} savedMs={infoSavedMs}");
            // The scan was started with scanner_start_directory, so the header flag must read 1.
            if (infoIsDir != 1)
            {
                Log("FAIL: isDirectoryScan flag wrong");
                return 1;
            }
            // The header counts files and folders together: 10 files and 3 folders must give 13
            // entries.
            if (infoEntries != files + folders)
            {
                Log($"FAIL: entry count {infoEntries} != files+dirs {files + folders}");
                return 1;
            }
            // Accepts a save time up to 5 seconds in the future or 300 seconds in the past.
            var age = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - infoSavedMs;
            if (age < -5000 || age > 300000)
            {
                Log($"FAIL: implausible savedMs (age {age} ms)");
                return 1;
            }

            loaded = NativeMethods.scanner_load_snapshot(tmp, (uint)tmp.Length);
            if (loaded == IntPtr.Zero)
            {
                Log("FAIL: load returned null");
                return 1;
            }
            // A loaded snapshot runs no scan, so its first poll must already report complete.
            if (NativeMethods.scanner_poll(loaded) != PhaseComplete)
            {
                Log("FAIL: loaded handle does not report complete");
                return 1;
            }

            NativeMethods.scanner_get_summary(loaded,
                out var lFiles, out var lFolders, out var lBytes, out _);
            var lVisible = NativeMethods.scanner_get_row_count(loaded);
            Log($"[selftest] loaded: {lFiles} files, {lFolders} dirs, {lBytes} bytes, {lVisible} visible rows");

            // Files, folders and bytes must survive the round trip unchanged.
            if (files != lFiles || folders != lFolders || bytes != lBytes)
            {
                Log("FAIL: summary mismatch");
                return 1;
            }
            if (visible != lVisible)
            {
                Log($"FAIL: visible row count mismatch {visible} vs {lVisible}");
                return 1;
            }

            // Root row content must match.
            NativeMethods.scanner_get_row(scanner, 0, out var origRow);
            // The return codes of both row reads are not checked; the name and path comparisons
            // below catch a bad row.
            NativeMethods.scanner_get_row(loaded, 0, out var copyRow);
            var origName = NativeMethods.GetFfiString(origRow.NamePtr, origRow.NameLen);
            var copyName = NativeMethods.GetFfiString(copyRow.NamePtr, copyRow.NameLen);
            var copyPath = NativeMethods.GetFfiString(copyRow.FullPathPtr, copyRow.FullPathLen);
            Log($"[selftest] root row: '{origName}' vs '{copyName}', path '{copyPath}'");
            if (origName != copyName)
            {
                Log("FAIL: root name mismatch");
                return 1;
            }
            // The loaded root must come back with a non-empty full path.
            if (string.IsNullOrEmpty(copyPath))
            {
                Log("FAIL: loaded root has no full path");
                return 1;
            }

            // Reached only on a pass; failing runs leave the snapshot in the temp folder.
            File.Delete(tmp);
            Log("PASS: snapshot round-trip OK");
            return 0;
        }
        catch (Exception ex)
        {
            // Any exception counts as a failure and logs its full text.
            Log($"FAIL: exception {ex}");
            return 1;
        }
        finally
        {
            // Each nonzero handle is freed once, whichever return was taken.
            if (scanner != IntPtr.Zero) NativeMethods.scanner_free(scanner);
            if (loaded != IntPtr.Zero) NativeMethods.scanner_free(loaded);
        }
    }
}
