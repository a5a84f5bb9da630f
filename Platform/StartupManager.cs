using Microsoft.Win32;

namespace CalbeRen.Platform;

// "Start with Windows": a value under HKCU\...\Run that starts the exe with --startup (tray only).
public static class StartupManager
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "CalbeRen";

    public static bool IsEnabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(ValueName) is string;
        }
    }

    public static void SetEnabled(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled) key.SetValue(ValueName, $"\"{Environment.ProcessPath}\" --startup");
        else key.DeleteValue(ValueName, throwOnMissingValue: false);
    }

    // Uninstall cleanup: drops every Run value whose program lies under installRoot. Best effort.
    public static void RemoveEntriesTargeting(string installRoot)
    {
        try
        {
            var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installRoot)) + Path.DirectorySeparatorChar;
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
            if (key == null) return;
            foreach (var name in key.GetValueNames())
            {
                if (key.GetValue(name) is string command
                    && Path.GetFullPath(ProgramOf(command)).StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    key.DeleteValue(name, throwOnMissingValue: false);
            }
        }
        catch (Exception ex)
        {
            Diag.Log("startup: removing Run entries failed: " + ex.Message);
        }
    }

    // The program part of a command line: the quoted path, or everything up to ".exe".
    private static string ProgramOf(string command)
    {
        var c = command.Trim();
        if (c.StartsWith('"'))
        {
            var end = c.IndexOf('"', 1);
            return end > 0 ? c[1..end] : c[1..];
        }
        var exe = c.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        return exe >= 0 ? c[..(exe + 4)] : c;
    }
}
