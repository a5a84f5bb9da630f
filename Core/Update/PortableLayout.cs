namespace CalbeRen.Core.Update;

// The shapes of an extracted portable update. Launcher layout: a launcher exe beside app\CalbeRen.exe.
// Legacy layout: CalbeRen.exe at the root. Either may sit inside one wrapping folder.
public static class PortableLayout
{
    private const string AppExe = "CalbeRen.exe";

    // The folder holding the app files, or null when the download is incomplete.
    public static string? ResolvePayloadRoot(string extractDir)
    {
        if (IsPayload(extractDir)) return extractDir;
        var folders = Directory.GetDirectories(extractDir);
        return folders.Length == 1 && IsPayload(folders[0]) ? folders[0] : null;
    }

    public static bool HasLauncherLayout(string payloadRoot) =>
        File.Exists(Path.Combine(payloadRoot, "app", AppExe)) && FindPackagedLauncher(payloadRoot) != null;

    // The launcher exe at the payload's root, or null.
    public static string? FindPackagedLauncher(string payloadRoot) =>
        Directory.GetFiles(payloadRoot, "*.exe").Order(StringComparer.OrdinalIgnoreCase).FirstOrDefault();

    // The launcher in the portable root to overwrite: the same name if present, else the one exe
    // there, else a new file with that name.
    public static string ResolveLauncherTarget(string portableRoot, string launcherFileName)
    {
        var same = Path.Combine(portableRoot, launcherFileName);
        if (File.Exists(same)) return same;
        var exes = Directory.GetFiles(portableRoot, "*.exe");
        return exes.Length == 1 ? exes[0] : same;
    }

    private static bool IsPayload(string dir) => File.Exists(Path.Combine(dir, AppExe)) || HasLauncherLayout(dir);
}
