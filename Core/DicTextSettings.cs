/*
 * Holds every user preference in one JSON-serialized object and derives from it what dictation and
 * the selection bubble send to the service. The lists are dictionaries of plain string keys such
 * as from, trigger, enabled, term and language. The [JsonIgnore] members and the methods turn them
 * into filtered sequences, a glossary map and a prompt. Writing profiles snapshot the language,
 * mode, tone and format fields. ApplyWritingProfile copies one back and clears the
 * TranslateLanguage override so the profile's input language takes effect.
 */
using System.Text.Json.Serialization;

namespace CalbeRen.Core;

public enum ActivationMode { HoldToTalk, ClickToToggle }

public enum HoldShortcut { CtrlAlt, AltWin, RightAlt, RightControl }

public enum ToggleShortcut { CtrlAltSpace, DoubleTapRightCtrl }

// A language pair plus the layout, tone and behaviour that go with it.
public sealed class WritingProfile
{
    public string? Name { get; set; }
    public string InputLanguage { get; set; } = "auto";
    public string OutputLanguage { get; set; } = "en-US";
    public string? TransformMode { get; set; }
    public string? Tone { get; set; }
    public string? FormatStyle { get; set; }
}

// The one settings class, read and written whole as settings.json.
// A value missing from an older file keeps the initializer's default.
public sealed class DicTextSettings
{
    public string DeviceId { get; set; } = "";
    public string Theme { get; set; } = "system";
    public ActivationMode ActivationMode { get; set; } = ActivationMode.ClickToToggle;
    public HoldShortcut HoldShortcut { get; set; } = HoldShortcut.CtrlAlt;
    public ToggleShortcut ToggleShortcut { get; set; } = ToggleShortcut.CtrlAltSpace;
    public uint CycleHotKeyModifiers { get; set; } = 3;
    public uint CycleHotKeyVirtualKey { get; set; } = 0x47;
    public string InputLanguage { get; set; } = "auto";
    public string OutputLanguage { get; set; } = "en-US";
    /// <summary>
    /// Blank means no override; when set it takes precedence over InputLanguage in
    /// EffectiveInputLanguage.
    /// </summary>
    public string TranslateLanguage { get; set; } = "";
    public string TransformMode { get; set; } = "improve";
    public string? Tone { get; set; }
    public string? FormatStyle { get; set; }
    public string CustomInstructions { get; set; } = "";
    public List<Dictionary<string, string>> CustomPrompts { get; set; } = [];
    /// <summary>
    /// Null, not empty, marks that profiles were never created; EnsureWritingProfiles relies on
    /// that difference.
    /// </summary>
    public List<WritingProfile>? WritingProfiles { get; set; }
    /// <summary>
    /// Read only by EnsureWritingProfiles, through the input and output keys.
    /// </summary>
    public List<Dictionary<string, string>>? SavedLanguagePairs { get; set; }
    public List<Dictionary<string, string>> Replacements { get; set; } = [];
    public List<Dictionary<string, string>> Snippets { get; set; } = [];
    public List<string> Vocabulary { get; set; } = [];
    public List<Dictionary<string, string>> Glossary { get; set; } = [];
    public bool ReviewTranslations { get; set; } = true;
    public bool EscInserts { get; set; }
    public string? MicrophoneDeviceId { get; set; }
    public int MicrophoneDeviceNumber { get; set; } = -1;
    public int HistoryRetentionDays { get; set; } = 30;
    public bool SelectionBubbleEnabled { get; set; }
    public bool SawSelectionBubbleIntro { get; set; }
    public bool FieldBadgeMode { get; set; } = true;
    public bool FieldBadgeMigrated { get; set; }
    public List<string> BubbleMutedContexts { get; set; } = [];
    public List<string> ReadTranslateContexts { get; set; } = [];
    public bool ReadTranslatePdfs { get; set; } = true;
    public bool StartupDefaultApplied { get; set; }
    public string? Plan { get; set; }

    // The input language in force: the old TranslateLanguage override wins; blank reads "auto".
    [JsonIgnore]
    public string EffectiveInputLanguage =>
        !string.IsNullOrWhiteSpace(TranslateLanguage) ? TranslateLanguage
        : string.IsNullOrWhiteSpace(InputLanguage) ? "auto" : InputLanguage;

    /// <summary>
    /// Active returns a lazy query, so these are re-evaluated against the current lists each time
    /// they are enumerated.
    /// </summary>
    [JsonIgnore]
    public IEnumerable<Dictionary<string, string>> ActiveReplacements => Active(Replacements, "from");

    [JsonIgnore]
    public IEnumerable<Dictionary<string, string>> ActiveSnippets => Active(Snippets, "trigger");

    /// <summary>
    /// Trims, turns null entries into blanks and drops them, then removes case-insensitive
    /// duplicates keeping the first spelling: [" Hi", "hi", ""] yields ["Hi"].
    /// </summary>
    [JsonIgnore]
    public IEnumerable<string> ActiveVocabulary =>
        Vocabulary.Select(v => v?.Trim() ?? "").Where(v => v.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// An entry is active when its key field is non-blank and its enabled value is anything but
    /// "false" in any casing, so a missing enabled key counts as enabled.
    /// </summary>
    static IEnumerable<Dictionary<string, string>> Active(List<Dictionary<string, string>> entries, string key) =>
        entries.Where(e => !string.IsNullOrWhiteSpace(e.GetValueOrDefault(key))
                           && !string.Equals(e.GetValueOrDefault("enabled"), "false", StringComparison.OrdinalIgnoreCase));

    // term → translation for the entries meant for the output language (same base language) or for any.
    public Dictionary<string, string> GlossaryForOutputLanguage()
    {
        // Matching is by base language only, so an entry tagged en-GB applies when the output is
        // en-US.
        var output = BaseLanguage(OutputLanguage);
        // Case-insensitive keys make Term and term one entry, and the later entry in the list
        // overwrites the earlier.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in Glossary)
        {
            var term = e.GetValueOrDefault("term")?.Trim();
            if (string.IsNullOrEmpty(term)) continue;
            var language = e.GetValueOrDefault("language");
            // A blank language makes the entry apply to every output language.
            if (!string.IsNullOrWhiteSpace(language) && BaseLanguage(language) != output) continue;
            // A missing translation maps to an empty string rather than dropping the term.
            result[term] = e.GetValueOrDefault("translation") ?? "";
        }
        return result;
    }

    /// <summary>
    /// Keeps the part before the first hyphen or underscore, lower-cased: "pt_BR" and "PT-pt" both
    /// give "pt", null gives "" and "auto" stays "auto".
    /// </summary>
    internal static string BaseLanguage(string? code) =>
        (code ?? "").Trim().Split('-', '_')[0].ToLowerInvariant();

    // The user's instructions, plus for dictation the layout FormatStyle asks for.
    // A selection keeps its own layout, so the bubble passes forSelection: true.
    public (string? customPrompt, string? promptMode) ComposePrompt(bool forSelection)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(CustomInstructions)) parts.Add(CustomInstructions.Trim());
        if (!forSelection)
        {
            // Any other FormatStyle, null included, adds no layout line.
            var layout = FormatStyle switch
            {
                "paragraphs" => "Lay the text out in short paragraphs.",
                "bullets" => "Lay the text out as a bulleted list.",
                "none" => "Keep the text as one block with no line breaks.",
                _ => null,
            };
            if (layout != null) parts.Add(layout);
        }
        // Instructions "Be brief" with FormatStyle "bullets" give "Be brief\nLay the text out as a
        // bulleted list." with mode "append"; with neither, both values are null.
        return parts.Count == 0 ? (null, null) : (string.Join("\n", parts), "append");
    }

    /// <summary>
    /// Name is left empty, and the effective input language is used, so a pending TranslateLanguage
    /// override is captured into the snapshot.
    /// </summary>
    public WritingProfile CurrentWritingProfile() => new()
    {
        Name = "",
        InputLanguage = EffectiveInputLanguage,
        OutputLanguage = OutputLanguage,
        TransformMode = TransformMode,
        Tone = Tone,
        FormatStyle = FormatStyle,
    };

    /// <summary>
    /// Compares every field except Name, ignoring case and treating null as empty, so a profile
    /// with Tone null matches one with Tone "".
    /// </summary>
    public static bool SameWritingProfile(WritingProfile a, WritingProfile b) =>
        Same(a.InputLanguage, b.InputLanguage) && Same(a.OutputLanguage, b.OutputLanguage)
        && Same(a.TransformMode, b.TransformMode) && Same(a.Tone, b.Tone) && Same(a.FormatStyle, b.FormatStyle);

    static bool Same(string? a, string? b) =>
        string.Equals(a ?? "", b ?? "", StringComparison.OrdinalIgnoreCase);

    public void ApplyWritingProfile(WritingProfile p)
    {
        InputLanguage = p.InputLanguage;
        OutputLanguage = p.OutputLanguage;
        // A profile without a mode stores an empty TransformMode rather than null.
        TransformMode = p.TransformMode ?? "";
        Tone = p.Tone;
        FormatStyle = p.FormatStyle;
        // Cleared so EffectiveInputLanguage follows the applied profile instead of an older
        // override.
        TranslateLanguage = "";
    }

    // Creates the profile list once: one profile per saved language pair, with the current mode, tone and format.
    public bool EnsureWritingProfiles()
    {
        // Any existing list, even an empty one, returns false, so building from saved pairs
        // happens once; true reports that the list was just created.
        if (WritingProfiles != null) return false;
        // A pair without an input key becomes "auto" and one without an output key "en-US"; every
        // profile takes the current mode, tone and format.
        WritingProfiles = (SavedLanguagePairs ?? []).Select(pair => new WritingProfile
        {
            Name = "",
            InputLanguage = pair.GetValueOrDefault("input") ?? "auto",
            OutputLanguage = pair.GetValueOrDefault("output") ?? "en-US",
            TransformMode = TransformMode,
            Tone = Tone,
            FormatStyle = FormatStyle,
        }).ToList();
        return true;
    }
}
