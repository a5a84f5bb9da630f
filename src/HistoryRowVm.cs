using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CalbeRen.App;

using System.Windows;
using CalbeRen.Core.Text;

/// <summary>One history entry. Selection-checkbox state lives
/// here so the UI can flip in bulk-delete mode without rebinding the list.
/// The group-checkbox cascade lives on HistoryGroupVm — each row belongs
/// to exactly one group container, kept in sync by the page when bulk
/// delete toggles or a delete succeeds.</summary>
public sealed class HistoryRowVm : INotifyPropertyChanged
{
    /// <summary>
    /// Init-only, so values derived from FinalText (TextFlow, IsClamped, ExpandVisibility) never
    /// need change notifications.
    /// </summary>
    public string Id { get; init; } = "";
    public string FinalText { get; init; } = "";
    public string Meta { get; init; } = "";

    /// <summary>BCP-47 language the transcript was dictated in, used to pick the
    /// text flow direction via the script-based heuristic.</summary>
    public string OutputLanguage { get; init; } = "";

    /// <summary>
    /// Shared by IsClamped and Shorten, so the toggle appears exactly when collapsing would cut
    /// text or flatten a line break.
    /// </summary>
    private const int CollapsedChars = 150;
    private bool _selectionMode;
    private bool _isSelected;

    /// <summary>Per-row flow direction by script, so each transcription renders
    /// its own way (Arabic/Hebrew right-to-left, English/German etc. left-to-right)
    /// regardless of the app's overall language.</summary>
    public FlowDirection TextFlow =>
        TextDirection.IsRightToLeft(FinalText, TextDirection.PrefersRightToLeft(OutputLanguage))
            ? FlowDirection.RightToLeft
            : FlowDirection.LeftToRight;

    public bool SelectionMode
    {
        get => _selectionMode;
        // SelectVisibility is derived, so it is re-raised only when the mode really changed.
        set { if (Set(ref _selectionMode, value)) Raise(nameof(SelectVisibility)); }
    }

    public Visibility SelectVisibility => SelectionMode
        ? Visibility.Visible : Visibility.Collapsed;

    public bool IsSelected
    {
        get => _isSelected;
        set => Set(ref _isSelected, value);
    }

    // History text is collapsed to a couple of lines by default with a Show
    // more / Show less toggle when there's enough to reveal.
    private bool _expanded;

    public bool Expanded
    {
        get => _expanded;
        set
        {
            // Unchanged values raise nothing; otherwise the three bound properties derived from
            // Expanded are refreshed too.
            if (!Set(ref _expanded, value)) return;
            Raise(nameof(DisplayText));
            Raise(nameof(ExpandLabel));
            Raise(nameof(TextMaxHeight));
        }
    }

    /// <summary>Whether the item is long enough to collapse (so the toggle shows).</summary>
    public bool IsClamped => FinalText.Length > CollapsedChars || FinalText.Contains('\n');

    public Visibility ExpandVisibility => IsClamped ? Visibility.Visible : Visibility.Collapsed;

    public string ExpandLabel => Expanded ? "Show less" : "Show more";

    /// <summary>Cap the text block's height: a couple of lines while collapsed,
    /// a taller cap once expanded.</summary>
    public double TextMaxHeight => Expanded ? 280 : 38;

    /// <summary>The transcript to render: one flat line (newlines→spaces) and
    /// truncated at 150 chars with an ellipsis while collapsed so the overlay stays
    /// tight; the full text once expanded.</summary>
    public string DisplayText => !Expanded ? Shorten(FinalText) : FinalText;

    private static string Shorten(string text)
    {
        var oneLine = text.ReplaceLineEndings(" ").Trim();
        // Line endings are flattened before counting. For example, 200 chars become the first 150,
        // trailing spaces trimmed, plus "…", so at most 151 chars.
        return oneLine.Length > CollapsedChars ? oneLine[..CollapsedChars].TrimEnd() + "…" : oneLine;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Equal values raise no event and return false so callers skip their dependent raises.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        // The name comes from CallerMemberName, i.e. the property whose setter called Set.
        Raise(name);
        return true;
    }

    private void Raise(string? name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
