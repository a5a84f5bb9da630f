using System.Text;

namespace CalbeRen.Core.Text;

// Which way a text reads, so each piece of text can be laid out by its own script.
public static class TextDirection
{
    static readonly HashSet<string> RightToLeftLanguages = ["ar", "he", "iw", "fa", "ur", "ps", "yi", "dv", "ug", "ckb", "sd"];

    // The first strongly directional letter decides; text without one takes the preference.
    public static bool IsRightToLeft(string? text, bool preferRightToLeft)
    {
        foreach (var rune in (text ?? "").EnumerateRunes())
            if (Rune.IsLetter(rune)) return IsRightToLeftScript(rune.Value);
        return preferRightToLeft;
    }

    public static bool PrefersRightToLeft(string? languageCode) =>
        RightToLeftLanguages.Contains(DicTextSettings.BaseLanguage(languageCode));

    // Hebrew, Arabic, Syriac, Thaana, N'Ko, Samaritan, Mandaic and their presentation forms,
    // and the right-to-left blocks of the supplementary planes (Imperial Aramaic … Adlam).
    static bool IsRightToLeftScript(int c) =>
        c is >= 0x0590 and <= 0x08FF or >= 0xFB1D and <= 0xFDFF or >= 0xFE70 and <= 0xFEFF
            or >= 0x10800 and <= 0x10FFF or >= 0x1E800 and <= 0x1EFFF;
}
