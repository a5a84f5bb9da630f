using System.Windows.Automation;
using System.Windows.Automation.Text;

namespace CalbeRen.App;

/// <summary>
/// Reads a short run of text before the system caret via UI Automation's TextPattern.
/// Best-effort by design: the target app exposes its caret through TextPattern when it
/// implements one (WPF text boxes, modern edit controls, Word, most rich text areas).
/// The caller must fall back cleanly when this returns null.
/// </summary>
internal static class CaretReader {
    /// <summary>
    /// Every failure path returns null rather than throwing, so callers only ever need one fallback
    /// check.
    /// </summary>
    public static char? PrecedingCharacter() {
        try {
            var element = AutomationElement.FocusedElement;
            if (element == null) return null;
            if (!element.TryGetCurrentPattern(TextPattern.Pattern, out var patternObj)) return null;
            if (patternObj is not TextPattern pattern) return null;

            var selection = pattern.GetSelection();
            if (selection == null || selection.Length == 0) return null;

            // Only the first selection range is inspected; any further ranges are ignored.
            var start = selection[0];
            if (!string.IsNullOrEmpty(start.GetText(1))) return null; // selection present, not a caret

            var range = start.Clone();
            // Moving only the Start endpoint back one character widens the empty caret range to
            // cover just the character before it.
            if (range.MoveEndpointByUnit(TextPatternRangeEndpoint.Start, TextUnit.Character, -1) == 0)
                return null; // caret already at the beginning

            // The range covers one character unit, so the last char returned is the one taken.
            var text = range.GetText(2);
            return string.IsNullOrEmpty(text) ? null : text[^1];
        } catch {
            // UI Automation calls can throw when the focused element or its provider goes away;
            // every such failure maps to null.
            return null;
        }
    }
}
