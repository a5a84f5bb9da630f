namespace CalbeRen.Core.Text;

// The language a "Reading" translation is shown in.
public static class TranslateTarget
{
    // The user's chosen input language; "auto" or none falls back to the UI culture, then English.
    public static string Reading(string? effectiveInputLanguage, string? uiCultureName)
    {
        var chosen = effectiveInputLanguage?.Trim();
        if (!string.IsNullOrEmpty(chosen) && !chosen.Equals("auto", StringComparison.OrdinalIgnoreCase)) return chosen;
        return string.IsNullOrWhiteSpace(uiCultureName) ? "en-US" : uiCultureName.Trim();
    }
}
