namespace DiskClaimerExplorer.Native;

internal sealed class Placeholder { }
