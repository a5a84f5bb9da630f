/*
 * Covers the DicTextSettings helpers. These include moving saved language pairs into writing
 * profiles, applying and comparing profiles, filtering the active lists, choosing glossary
 * entries, composing the prompt, and reading older JSON.
 */
using System.Text.Json;
using CalbeRen.Core;

namespace CalbeRen.Tests;

public class SettingsTests
{
    [Fact]
    public void EnsureWritingProfiles_turns_saved_pairs_into_profiles_once()
    {
        var s = new DicTextSettings
        {
            TransformMode = "direct", Tone = "friendly", FormatStyle = "bullets",
            SavedLanguagePairs = [new() { ["input"] = "de-DE", ["output"] = "en-US" }, new() { ["input"] = "auto", ["output"] = "fr-FR" }],
        };
        // The call returns true when it creates profiles. Each profile takes one pair's languages
        // plus the current mode, tone and format. A second call finds the profiles already there
        // and returns false.
        Assert.True(s.EnsureWritingProfiles());
        Assert.Equal(2, s.WritingProfiles!.Count);
        var p = s.WritingProfiles[0];
        Assert.Equal(("de-DE", "en-US", "direct", "friendly", "bullets"), (p.InputLanguage, p.OutputLanguage, p.TransformMode, p.Tone, p.FormatStyle));
        Assert.False(s.EnsureWritingProfiles());
    }

    [Fact]
    public void A_profile_applied_elsewhere_is_the_same_profile_whatever_its_name()
    {
        var source = new DicTextSettings { InputLanguage = "es-ES", OutputLanguage = "de-DE", TransformMode = "direct", Tone = "professional", FormatStyle = "none" };
        var profile = source.CurrentWritingProfile();
        // The profile is renamed, but the comparison still treats it as the same, so the name
        // takes no part in SameWritingProfile.
        profile.Name = "Formal German";
        var target = new DicTextSettings { TranslateLanguage = "it-IT" };
        target.ApplyWritingProfile(profile);
        // Applying a profile clears any TranslateLanguage override on the target.
        Assert.Equal("", target.TranslateLanguage);
        Assert.True(DicTextSettings.SameWritingProfile(profile, target.CurrentWritingProfile()));
        Assert.False(DicTextSettings.SameWritingProfile(profile, new DicTextSettings().CurrentWritingProfile()));
    }

    [Fact]
    public void EffectiveInputLanguage_prefers_the_override_and_reads_blank_as_auto()
    {
        // A TranslateLanguage override wins over InputLanguage, and an input of whitespace only
        // reads as auto.
        Assert.Equal("it-IT", new DicTextSettings { InputLanguage = "de-DE", TranslateLanguage = "it-IT" }.EffectiveInputLanguage);
        Assert.Equal("auto", new DicTextSettings { InputLanguage = " " }.EffectiveInputLanguage);
    }

    [Fact]
    public void Active_lists_drop_switched_off_and_blank_entries()
    {
        var s = new DicTextSettings
        {
            Replacements = [new() { ["from"] = "teh", ["to"] = "the" }, new() { ["from"] = "x", ["to"] = "y", ["enabled"] = "false" }, new() { ["from"] = " ", ["to"] = "z" }],
            Snippets = [new() { ["trigger"] = "sig", ["expansion"] = "Best" }, new() { ["trigger"] = "", ["expansion"] = "none" }],
            Vocabulary = [" Kubernetes ", "kubernetes", "", "Zoë"],
        };
        // A rule with enabled set to false and a rule whose from is blank are both dropped.
        Assert.Equal(["teh"], s.ActiveReplacements.Select(r => r["from"]));
        Assert.Equal(["sig"], s.ActiveSnippets.Select(r => r["trigger"]));
        // Vocabulary is trimmed, blanks are dropped, and a duplicate that differs only in case is
        // dropped, keeping the first spelling.
        Assert.Equal(["Kubernetes", "Zoë"], s.ActiveVocabulary);
    }

    [Fact]
    public void Glossary_matches_the_base_output_language_and_keeps_entries_for_any_language()
    {
        var s = new DicTextSettings
        {
            OutputLanguage = "de-AT",
            Glossary = [new() { ["term"] = "invoice", ["translation"] = "Rechnung", ["language"] = "de" },
                        new() { ["term"] = "Acme", ["translation"] = "Acme", ["language"] = "" },
                        new() { ["term"] = "invoice", ["translation"] = "facture", ["language"] = "fr-FR" }],
        };
        // For output de-AT the base code de matches the de entry, an entry with an empty language
        // applies to every output, and the fr-FR entry is left out. That is why the two invoice
        // terms do not collide.
        var g = s.GlossaryForOutputLanguage();
        Assert.Equal(2, g.Count);
        Assert.Equal("Rechnung", g["invoice"]);
        Assert.Equal("Acme", g["Acme"]);
    }

    [Fact]
    public void ComposePrompt_adds_the_layout_only_for_dictation()
    {
        // Without custom instructions, smart formatting adds nothing, so both parts are null.
        Assert.Equal((null, null), new DicTextSettings { FormatStyle = "smart" }.ComposePrompt(false));
        var s = new DicTextSettings { CustomInstructions = "Use British spelling.", FormatStyle = "bullets" };
        // With false, the bullets layout text is appended after the instructions, and the mode is
        // append.
        var (dictation, mode) = s.ComposePrompt(false);
        Assert.Equal("append", mode);
        Assert.StartsWith("Use British spelling.", dictation);
        Assert.True(dictation!.Length > "Use British spelling.".Length);
        // With true, only the instructions are returned, and a paragraphs layout on its own gives
        // nothing.
        Assert.Equal(("Use British spelling.", "append"), s.ComposePrompt(true));
        Assert.Equal((null, null), new DicTextSettings { FormatStyle = "paragraphs" }.ComposePrompt(true));
    }

    [Fact]
    public void Json_of_an_older_version_loads_with_defaults_and_a_saved_file_reads_back()
    {
        // JSON from an older version that lacks newer properties still loads, and those properties
        // keep their defaults.
        var old = JsonSerializer.Deserialize<DicTextSettings>("""{"DeviceId":"abc","OutputLanguage":"fr-FR"}""")!;
        Assert.Equal(("abc", "fr-FR"), (old.DeviceId, old.OutputLanguage));
        Assert.False(old.FieldBadgeMigrated);
        Assert.True(old.FieldBadgeMode);
        Assert.Equal(30, old.HistoryRetentionDays);

        var s = new DicTextSettings
        {
            ActivationMode = ActivationMode.HoldToTalk, HoldShortcut = HoldShortcut.RightControl, Plan = "pro",
            Glossary = [new() { ["term"] = "a", ["translation"] = "b" }], BubbleMutedContexts = ["site:example.com"],
            WritingProfiles = [new WritingProfile { Name = "n", Tone = "friendly" }],
        };
        var json = JsonSerializer.Serialize(s);
        // EffectiveInputLanguage is computed and is not written. Serialising the deserialised copy
        // must give identical JSON, so enums, dictionaries, lists and profiles all round-trip.
        Assert.DoesNotContain(nameof(DicTextSettings.EffectiveInputLanguage), json);
        Assert.Equal(json, JsonSerializer.Serialize(JsonSerializer.Deserialize<DicTextSettings>(json)));
    }
}
