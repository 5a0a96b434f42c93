namespace DiskClaimerExplorer;

public partial class MainForm
{
    // The host's path separator, which the engine joins paths with ('\' on Windows, '/' on Unix),
    // and the other slash, which a typed pattern may use as well.
    private static readonly char Sep = Path.DirectorySeparatorChar;
    private static readonly char OtherSep = Sep == '\\' ? '/' : '\\';

    // The Unix root "/" trims to "" as "C:\" trims to "C:", and that "" is the first part of every
    // path ("/tmp" is "" + Sep + "tmp"). There an empty trimmed path is the root, not a missing one.
    private static readonly bool EmptyIsRoot = Sep == '/';

    // A path's parts, empty ones dropped; on Unix a rooted path keeps the root's "" as its first.
    private static string[] PathParts(string path, params char[] seps)
    {
        var parts = path.Split(seps, StringSplitOptions.RemoveEmptyEntries);
        return EmptyIsRoot && (path.Length == 0 || path[0] == Sep) ? new[] { "" }.Concat(parts).ToArray() : parts;
    }
}
