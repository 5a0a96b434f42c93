/*
 * Supplies the display name and a three-part version string, computed once and preferring the
 * assembly version over the product version.
 */
namespace DiskClaimerExplorer;

internal static class AppInfo
{
    public const string Name = "Claim Disk";
    public static string Version { get; } = ComputeVersion();
    public static string NameWithVersion => $"{Name} v{Version}";

    private static string ComputeVersion()
    {
        try
        {
            var asmVer = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            if (asmVer != null)
            {
                return $"{asmVer.Major}.{asmVer.Minor}.{asmVer.Build}";
            }
        }
        catch
        {
        }

        // Any suffix from a '+' onward is dropped, e.g. "1.2.3+abc" becomes "1.2.3"; a '+' at
        // index 0 leaves the string unchanged.
        var raw = Application.ProductVersion;
        var plusIdx = raw.IndexOf('+');
        return plusIdx > 0 ? raw[..plusIdx] : raw;
    }
}
