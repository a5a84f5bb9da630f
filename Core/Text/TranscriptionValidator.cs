using System.Text.RegularExpressions;

namespace CalbeRen.Core.Text;

public enum ValidationResult { Ok, Reject, NotAuthorized, FabricatedContent }

// Checks what the service answered for a rewrite or translation before it reaches the user's text.
public static class TranscriptionValidator
{
    static readonly Regex Fence = new(@"^```[^\n]*\n(.*?)\n?```$", RegexOptions.Singleline);
    static readonly (char Open, char Close)[] Quotes = [('"', '"'), ('\'', '\''), ('“', '”'), ('‘', '’')];

    // A refusal written in place of the text.
    static readonly Regex Refusal = new(
        @"^(?:(?:i'?m |i am )?sorry,? (?:but )?)?i(?: can'?t| cannot| won'?t|'?m unable to| am unable to|'?m not able to| am not able to) (?:help|assist|comply|do that|fulfil|provide|translate|rewrite|process)\b|^as an ai\b|^as a (?:large )?language model\b",
        RegexOptions.IgnoreCase);

    // A reply addressed to the user about the text instead of the text itself.
    static readonly Regex Preamble = new(
        @"^(?:sure|certainly|of course|absolutely|okay)\b[\s!,.:]*(?:here\b|below\b|i'?ll\b|i will\b|i'?ve\b|i have\b|\n)|^here(?: is|'s| are)\b[^\n]*:|^below is\b",
        RegexOptions.IgnoreCase);

    // Strips a Markdown code fence, then one pair of quotes around the whole answer.
    public static string CleanTransformOutput(string output)
    {
        var text = output.Trim();
        if (Fence.Match(text) is { Success: true } fence) text = fence.Groups[1].Value.Trim();
        foreach (var (open, close) in Quotes)
            if (text.Length >= 2 && text[0] == open && text[^1] == close
                && text.IndexOf(open, 1, text.Length - 2) < 0 && text.IndexOf(close, 1, text.Length - 2) < 0)
                return text[1..^1].Trim();
        return text;
    }

    // A phrase the user wrote themselves (the source opens with it too) is the text, not a reply.
    public static ValidationResult ValidateTransform(string source, string output, bool preserveShape)
    {
        var said = Plain(output);
        var wrote = Plain(source);
        if (said.Length == 0 || Refusal.IsMatch(said) && !Refusal.IsMatch(wrote)) return ValidationResult.Reject;
        if (Preamble.IsMatch(said) && !Preamble.IsMatch(wrote)) return ValidationResult.NotAuthorized;
        if (preserveShape && (said.Length > 3 * wrote.Length + 200 || Lines(said) > 2 * Lines(wrote) + 2))
            return ValidationResult.FabricatedContent;
        return ValidationResult.Ok;
    }

    static string Plain(string? text) => (text ?? "").Trim().Replace('’', '\'');

    static int Lines(string text) => text.Count(c => c == '\n') + 1;
}
