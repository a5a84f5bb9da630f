using System.Net;
using System.Text.RegularExpressions;

namespace CalbeRen.Core.Text;

// Puts new text into the copied HTML of a selection so its formatting survives the paste.
public static class HtmlSelection
{
    static readonly Regex Markup = new(@"<!--.*?-->|<(script|style|title)\b.*?</\1\s*>|<[^>]*>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
    static readonly Regex BlockTag = new(
        @"^</?(?:p|div|li|ul|ol|br|hr|h[1-6]|td|th|tr|table|tbody|thead|tfoot|blockquote|pre|dt|dd|section|article|header|footer|body|html)\b",
        RegexOptions.IgnoreCase);

    // Block i (paragraph, list item, div, or a line ended by <br>) gets line i in the place of its
    // first text run; its other runs are emptied and every tag stays. Null when the counts differ.
    public static string? Rewrite(string capturedHtml, string[] newLines)
    {
        var lines = newLines.Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        var parts = new List<string>();
        var blockOf = new List<int>(); // -1 for markup and blank text
        int pos = 0, blocks = 0;
        var inText = false;
        void AddText(int end)
        {
            var text = capturedHtml[pos..end];
            if (text.Length == 0) return;
            var blank = string.IsNullOrWhiteSpace(WebUtility.HtmlDecode(text));
            if (!blank && !inText) { inText = true; blocks++; }
            parts.Add(text);
            blockOf.Add(blank ? -1 : blocks - 1);
        }
        foreach (Match m in Markup.Matches(capturedHtml))
        {
            AddText(m.Index);
            if (BlockTag.IsMatch(m.Value)) inText = false;
            parts.Add(m.Value);
            blockOf.Add(-1);
            pos = m.Index + m.Length;
        }
        AddText(capturedHtml.Length);
        if (blocks != lines.Count) return null;

        var done = -1;
        for (var i = 0; i < parts.Count; i++)
        {
            if (blockOf[i] < 0) continue;
            parts[i] = blockOf[i] == done ? "" : WebUtility.HtmlEncode(lines[blockOf[i]]);
            done = blockOf[i];
        }
        return string.Concat(parts);
    }
}

// The visibly selected text out of a copy, without what the copy added around it.
public static class VisibleSelectionTrimming
{
    // Zero-width space, word joiner and byte-order mark. The zero-width (non-)joiners stay:
    // they shape Persian and Indic words and emoji.
    static readonly char[] ZeroWidth = ['\u200B', '\u2060', '\uFEFF'];

    public static string Exact(string? copied) =>
        string.Concat((copied ?? "").Where(c => !ZeroWidth.Contains(c))).TrimEnd();
}
