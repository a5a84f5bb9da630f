using System.Text.RegularExpressions;

namespace CalbeRen.Core.Text;

// The user's dictionary: each rule's "from" becomes its "to", as whole words, ignoring case.
public static class DictionaryReplacer
{
    public static string Apply(IEnumerable<Dictionary<string, string>> rules, string text) =>
        Replace(rules.Select(r => (r.GetValueOrDefault("from")?.Trim() ?? "", r.GetValueOrDefault("to") ?? "")), text, null);

    // One pass, so a replacement is never replaced again; the longer of two overlapping keys wins.
    internal static string Replace(IEnumerable<(string Key, string Value)> pairs, string text, List<string>? fired)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in pairs)
            if (key.Length > 0) values.TryAdd(key, value);
        if (values.Count == 0 || string.IsNullOrEmpty(text)) return text;

        var keys = values.Keys.OrderByDescending(k => k.Length).Select(Regex.Escape);
        var pattern = new Regex($@"(?<!\w)(?:{string.Join("|", keys)})(?!\w)", RegexOptions.IgnoreCase);
        return pattern.Replace(text, m =>
        {
            if (!values.TryGetValue(m.Value, out var value)) return m.Value;
            if (fired is not null && !fired.Contains(value)) fired.Add(value);
            return value;
        });
    }
}

public sealed record SnippetResult(string Text, IReadOnlyList<string> Fired);

// Voice snippets: a spoken trigger is replaced by its expansion before the text is sent on.
public static class SnippetExpander
{
    // A trigger saved with a closing full stop or comma matches without it.
    public static SnippetResult Apply(IEnumerable<Dictionary<string, string>> snippets, string text)
    {
        var fired = new List<string>();
        var pairs = snippets.Select(s => (s.GetValueOrDefault("trigger")?.Trim().TrimEnd('.', ',').TrimEnd() ?? "",
            s.GetValueOrDefault("expansion") ?? ""));
        return new SnippetResult(DictionaryReplacer.Replace(pairs, text, fired), fired);
    }
}
