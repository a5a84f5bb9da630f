/*
 * Unit tests for the pure text helpers. These cover text direction, word replacement, snippet
 * expansion, checks on model output, rewriting HTML selections, trimming copied text and choosing
 * a translation target.
 */
using CalbeRen.Core.Text;

namespace CalbeRen.Tests;

public class TextDirectionTests
{
    /// <summary>
    /// Digits, punctuation and the dash are neutral. The first case is right to left because its
    /// first strong letters are Hebrew, even though the preference is false. The last case has no
    /// strong letter, so the preference decides.
    /// </summary>
    [Theory]
    [InlineData("123 — שלום world", false, true)]
    [InlineData("Hello مرحبا", true, false)]
    [InlineData("42, 17!", true, true)]
    public void The_first_strong_letter_decides_else_the_preference(string text, bool prefer, bool expected) =>
        Assert.Equal(expected, TextDirection.IsRightToLeft(text, prefer));

    [Fact]
    public void Right_to_left_languages_are_known_by_their_base_code()
    {
        // Only the base code before the hyphen counts, and the two-letter code iw is recognised as
        // well.
        Assert.True(TextDirection.PrefersRightToLeft("ar-EG"));
        Assert.True(TextDirection.PrefersRightToLeft("iw"));
        Assert.False(TextDirection.PrefersRightToLeft("en-US"));
    }
}

public class DictionaryReplacerTests
{
    static Dictionary<string, string> Rule(string from, string to) => new() { ["from"] = from, ["to"] = to };

    /// <summary>
    /// The rule matches "Cooper Netties" regardless of case. "kates" stays as it is because kate
    /// appears only inside that word.
    /// </summary>
    [Fact]
    public void Whole_words_are_replaced_ignoring_case_but_not_inside_words() =>
        Assert.Equal("Ask Kubernetes about kates",
            DictionaryReplacer.Apply([Rule("cooper netties", "Kubernetes"), Rule("kate", "Kate")], "Ask Cooper Netties about kates"));

    /// <summary>
    /// The longer rule, new york, wins over york. Its output, New York City, is not scanned again,
    /// so city is not turned into town. The lone york still becomes York.
    /// </summary>
    [Fact]
    public void The_longer_rule_wins_and_a_replacement_is_not_replaced_again() =>
        Assert.Equal("New York City, York",
            DictionaryReplacer.Apply([Rule("york", "York"), Rule("new york", "New York City"), Rule("city", "town")], "new york, york"));
}

public class SnippetExpanderTests
{
    static Dictionary<string, string> Snippet(string trigger, string expansion) => new() { ["trigger"] = trigger, ["expansion"] = expansion };

    [Fact]
    public void A_trigger_fires_as_words_ignoring_case_and_its_full_stop()
    {
        // The trailing full stop on the trigger "my sig." is ignored, so "My Sig" fires while the
        // comma after it stays. Fired lists the expansions that were used.
        var r = SnippetExpander.Apply([Snippet("my sig.", "Best regards, Ana"), Snippet("addr", "1 Main St")], "Thanks. My Sig, bye");
        Assert.Equal("Thanks. Best regards, Ana, bye", r.Text);
        Assert.Equal(["Best regards, Ana"], r.Fired);
    }

    [Fact]
    public void A_trigger_inside_a_word_does_not_fire()
    {
        // addr is only the start of address, so no snippet fires.
        var r = SnippetExpander.Apply([Snippet("addr", "1 Main St")], "The address book");
        Assert.Equal("The address book", r.Text);
        Assert.Empty(r.Fired);
    }
}

public class TranscriptionValidatorTests
{
    /// <summary>
    /// Straight or curly quotes, or a code fence with a language tag, are stripped only when they
    /// wrap the whole output. In the last case the quotes are inner, so they stay.
    /// </summary>
    [Theory]
    [InlineData("\"Hello there\"", "Hello there")]
    [InlineData("“Hallo”", "Hallo")]
    [InlineData("```text\nBonjour\n```", "Bonjour")]
    [InlineData("\"Yes\" and \"no\"", "\"Yes\" and \"no\"")]
    public void The_wrapper_is_stripped_but_inner_quotes_stay(string raw, string expected) =>
        Assert.Equal(expected, TranscriptionValidator.CleanTransformOutput(raw));

    /// <summary>
    /// An empty answer and a refusal are rejected. An answer that talks to the user before the text
    /// is marked not authorized. Text that only resembles an apology or an assent is Ok when the
    /// source says the same.
    /// </summary>
    [Theory]
    [InlineData("fix this sentense", "", ValidationResult.Reject)]
    [InlineData("fix this sentense", "I'm sorry, but I can't help with that.", ValidationResult.Reject)]
    [InlineData("fix this sentense", "Sure, here is the corrected text: Fix this sentence.", ValidationResult.NotAuthorized)]
    [InlineData("fix this sentense", "Here is the rewritten version:\nFix this sentence.", ValidationResult.NotAuthorized)]
    [InlineData("im sorry, but i cant help you move", "I'm sorry, but I can't help you move.", ValidationResult.Ok)]
    [InlineData("sure here it is", "Sure, here it is.", ValidationResult.Ok)]
    [InlineData("fix this sentense", "Fix this sentence.", ValidationResult.Ok)]
    public void Refusals_and_replies_to_the_user_are_told_from_the_text(string source, string output, ValidationResult expected) =>
        Assert.Equal(expected, TranscriptionValidator.ValidateTransform(source, output, preserveShape: true));

    [Fact]
    public void An_answer_far_longer_than_the_source_is_fabricated_only_when_the_shape_must_stay()
    {
        // The answer is 231 characters, written as three times the ten-character source plus 201,
        // and is flagged as fabricated. Likewise two source lines against seven answer lines are
        // flagged, but six lines pass. With preserveShape false, the length check does not apply.
        var longer = new string('a', 3 * 10 + 201);
        Assert.Equal(ValidationResult.FabricatedContent, TranscriptionValidator.ValidateTransform("ten chars.", longer, true));
        Assert.Equal(ValidationResult.FabricatedContent, TranscriptionValidator.ValidateTransform("a\nb", "1\n2\n3\n4\n5\n6\n7", true));
        Assert.Equal(ValidationResult.Ok, TranscriptionValidator.ValidateTransform("a\nb", "1\n2\n3\n4\n5\n6", true));
        Assert.Equal(ValidationResult.Ok, TranscriptionValidator.ValidateTransform("ten chars.", longer, false));
    }
}

public class HtmlSelectionTests
{
    [Fact]
    public void Each_block_gets_its_line_in_the_formatting_of_its_first_run()
    {
        // Each block's first run takes the next line with & escaped and the trailing \r dropped,
        // and later runs in the block are emptied. The empty line pairs with the line break
        // between the paragraph and the list, which stays as it is. <br> splits last and line into
        // two blocks.
        var html = "<!--StartFragment--><p><b>Hello</b> <i>world</i></p>\r\n<ul><li><a href=\"x\">one</a></li></ul>last<br>line<!--EndFragment-->";
        Assert.Equal("<!--StartFragment--><p><b>Hallo &amp; Welt</b> <i></i></p>\r\n<ul><li><a href=\"x\">eins</a></li></ul>letzte<br>Zeile<!--EndFragment-->",
            HtmlSelection.Rewrite(html, ["Hallo & Welt\r", "", "eins", "letzte", "Zeile"]));
    }

    [Fact]
    public void A_count_mismatch_gives_null() =>
        Assert.Null(HtmlSelection.Rewrite("<p>one</p><p>two</p>", ["only one line"]));
}

public class VisibleSelectionTrimmingTests
{
    [Fact]
    public void What_the_copy_added_is_removed_and_the_rest_kept()
    {
        // The zero-width space, the byte order mark and the trailing whitespace and newline are
        // removed, while the leading spaces stay. The zero-width non-joiner inside the Persian
        // word is kept because it is part of the text. Null gives an empty string.
        Assert.Equal("  Hello world", VisibleSelectionTrimming.Exact("  Hello\u200B world\uFEFF \r\n"));
        Assert.Equal("می\u200Cخواهم", VisibleSelectionTrimming.Exact("می\u200Cخواهم\n"));
        Assert.Equal("", VisibleSelectionTrimming.Exact(null));
    }
}

public class TranslateTargetTests
{
    /// <summary>
    /// A concrete input language is used as it is. For auto, the UI culture is used, and when that
    /// is empty the result is en-US.
    /// </summary>
    [Theory]
    [InlineData("de-DE", "fr-FR", "de-DE")]
    [InlineData("auto", "fr-FR", "fr-FR")]
    [InlineData("auto", "", "en-US")]
    public void The_chosen_language_else_the_ui_culture_else_english(string input, string ui, string expected) =>
        Assert.Equal(expected, TranslateTarget.Reading(input, ui));
}
