namespace DiskClaimerExplorer.Native;

/// <summary>The engine's recent log lines, as the window's log panel shows them.</summary>
internal static class EngineLog
{
    private const int Keep = 1000;
    private static readonly Queue<string> Lines = new();

    public static void Add(string line)
    {
        lock (Lines)
        {
            Lines.Enqueue(DateTime.Now.ToString("HH:mm:ss  ") + line);
            while (Lines.Count > Keep) Lines.Dequeue();
        }
    }

    public static string[] Last(int max)
    {
        lock (Lines) return Lines.Skip(Math.Max(0, Lines.Count - max)).ToArray();
    }
}
