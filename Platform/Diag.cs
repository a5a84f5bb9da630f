namespace CalbeRen.Platform;

// The diagnostic log, BaseDir\log.txt (the crash dialog sends the user there).
public static class Diag
{
    private static readonly object Gate = new();

    public static void Log(string message)
    {
        try
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}";
            lock (Gate) File.AppendAllText(Path.Combine(AppPaths.BaseDir, "log.txt"), line);
        }
        catch { } // logging must never take the app down
    }
}
