using System.Collections.ObjectModel;
using System.ComponentModel;

namespace CalbeRen.App;

using System.Windows;
using System.Linq;

/// <summary>
/// Header row for one history day-or-session cluster. Holds its own rows
/// observable so the page can swap entire groups in/out without rebinding
/// rows individually. The group's checkbox reads/writes selection state
/// across its rows; group changes propagate back to rows via the
/// owning page (which has access to both the rows and the group).
/// </summary>
public sealed class HistoryGroupVm : INotifyPropertyChanged
{
    /// <summary>Bucket key, e.g. "2026-05-09" or "Recording". Stable across
    /// reloads so the expanded state can be remembered.</summary>
    public string Key { get; init; } = "";

    /// <summary>Display label shown in the group header row.</summary>
    public string Title { get; init; } = "";

    /// <summary>
    /// This class does not watch Rows. Adding or removing rows leaves CountText, DeleteLabel and
    /// GroupChecked stale until RefreshDerived, and rows added later do not receive the current
    /// SelectionMode.
    /// </summary>
    public ObservableCollection<HistoryRowVm> Rows { get; } = new();

    private bool _isExpanded;
    private bool _selectionMode;

    /// <summary>Header count of the group's rows, e.g. "8".</summary>
    public string CountText => Rows.Count.ToString(System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>"Delete N" label shown on the group's bulk-delete button.</summary>
    public string DeleteLabel => $"Delete {Rows.Count}";

    /// <summary>Tri-state for the header checkbox: True when every row in
    /// the group is selected, False when none, Indeterminate when some.
    /// Computed lazily on demand; the page calls RefreshDerived after
    /// any per-row selection change.</summary>
    public bool? GroupChecked
    {
        get
        {
            // An empty group reports unchecked rather than all-selected.
            if (Rows.Count == 0) return false;
            // Recounted on every read, so each GroupChecked read is linear in the row count.
            var selected = Rows.Count(r => r.IsSelected);
            if (selected == 0) return false;
            if (selected == Rows.Count) return true;
            // Null renders as the indeterminate state on a three-state checkbox.
            return null;
        }
    }

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            // Repeating the current value raises nothing.
            if (_isExpanded == value) return;
            _isExpanded = value;
            Raise(nameof(IsExpanded));
            Raise(nameof(RowsVisibility));
            Raise(nameof(ChevronGlyph));
        }
    }

    /// <summary>Rows list visibility — tied to IsExpanded so the page can
    /// flip the whole block via a single property change.</summary>
    public Visibility RowsVisibility => IsExpanded ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Chevron glyph for the header (Right when collapsed, Down
    /// when expanded), as symbol font character codes.</summary>
    public string ChevronGlyph => IsExpanded ? "\uE70D" : "\uE76C";

    public bool SelectionMode
    {
        get => _selectionMode;
        set
        {
            if (_selectionMode == value) return;
            // The cascade reaches only the rows present right now.
            _selectionMode = value;
            Raise(nameof(SelectionMode));
            Raise(nameof(SelectVisibility));
            // Cascade to children so the per-row checkboxes match the group
            // header's visibility state without rebinding.
            foreach (var row in Rows) row.SelectionMode = value;
        }
    }

    public Visibility SelectVisibility => SelectionMode ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Re-raise derived properties after the page mutates this
    /// group's rows (sub-group select-all, individual row toggle, etc.).
    /// Cheap because the bindings are mostly Visibility / Checked.</summary>
    public void RefreshDerived()
    {
        // GroupChecked has no setter; the page writes row selection, then calls this method so the
        // header re-reads it.
        Raise(nameof(CountText));
        Raise(nameof(DeleteLabel));
        Raise(nameof(GroupChecked));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Raise(string? name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
