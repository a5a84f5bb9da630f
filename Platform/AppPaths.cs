namespace CalbeRen.Platform;

// Where the app keeps its data (settings.json, tokens.dat, history.json, log.txt, recordings\).
public static class AppPaths
{
    private static readonly string[] ImportedFiles = ["settings.json", "tokens.dat", "history.json"];
    private static readonly Lazy<string> Base = new(() => Directory.CreateDirectory(ResolveBaseDir()).FullName);

    // The app's own folder (the exe's, also for a single-file build).
    private static string ExeDir => Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
    private static string UnpackagedDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalbeRen");

    public static string BaseDir => Base.Value;

    // The ZIP layout: not a Store package, and not installed by Velopack (whose Update.exe sits one folder up).
    public static bool IsPortable { get; } = !PackagedApp.IsPackaged
        && !File.Exists(Path.Combine(Path.GetDirectoryName(ExeDir) ?? ExeDir, "Update.exe"));

    private static string ResolveBaseDir()
    {
        if (PackagedApp.FamilyName is { } family)
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages", family, "LocalState");
        return IsPortable ? Path.Combine(ExeDir, "CalbeRenData") : UnpackagedDir;
    }

    // A packaged build starts with an empty data folder: once, carry over what an earlier
    // unpackaged install left behind, without overwriting anything already here.
    public static void ImportFromUnpackagedInstallOnce()
    {
        if (!PackagedApp.IsPackaged) return;
        try
        {
            var marker = Path.Combine(BaseDir, "imported-from-unpackaged");
            if (File.Exists(marker)) return;
            foreach (var name in ImportedFiles)
            {
                var from = Path.Combine(UnpackagedDir, name);
                var to = Path.Combine(BaseDir, name);
                if (File.Exists(from) && !File.Exists(to)) File.Copy(from, to);
            }
            File.WriteAllText(marker, DateTime.UtcNow.ToString("o"));
            Diag.Log("import: carried over the unpackaged install's data");
        }
        catch (Exception ex)
        {
            Diag.Log("import from the unpackaged install failed: " + ex.Message);
        }
    }
}
