/*
 * Fills an observable list of day groups from the history store and keeps the view models in step
 * with the user's actions. Entries are ordered newest first and grouped by local calendar date.
 * Each group is keyed by the date as yyyy-MM-dd and titled Today, Yesterday or the long date.
 * Ticks and selection mode live in the view models, and every change calls RefreshDerived on the
 * affected group. Deleting confirms, removes the ids from the store and then prunes the in-memory
 * rows; changing retention saves through the callback and reloads.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CalbeRen.Core;
using CalbeRen.Core.Abstractions;

namespace CalbeRen.App;

/// <summary>
/// Past dictations grouped by local day, newest first, with copy, bulk delete and the retention
/// choice. MainWindow calls ReloadFromStore on every visit.
/// </summary>
public partial class HistoryWindow : UserControl
{
    private readonly IHistoryStore _store;
    private readonly ITextInjector _injector;
    private readonly DicTextSettings _settings;
    private readonly Action<DicTextSettings> _onSave;
    private readonly ObservableCollection<HistoryGroupVm> _groups = [];
    /// <summary>
    /// Kept here so groups rebuilt by ReloadFromStore start in the current mode.
    /// </summary>
    private bool _selectionMode;

    public HistoryWindow(IHistoryStore store, ITextInjector injector, DicTextSettings settings, Action<DicTextSettings> onSave)
    {
        InitializeComponent();
        _store = store;
        _injector = injector;
        _settings = settings;
        _onSave = onSave;
        GroupsList.ItemsSource = _groups;
        // Selected before the handler is attached, so showing the saved value saves nothing.
        RetentionCombo.SelectedItem = RetentionCombo.Items.Cast<ComboBoxItem>()
            .FirstOrDefault(i => (string)i.Tag == settings.HistoryRetentionDays.ToString(CultureInfo.InvariantCulture));
        RetentionCombo.SelectionChanged += OnRetentionChanged;
    }

    public void ReloadFromStore()
    {
        // Groups the user opened or closed keep that state; a day not seen before opens only when it is the newest.
        var wasExpanded = _groups.ToDictionary(g => g.Key, g => g.IsExpanded);
        _groups.Clear();
        var today = DateTime.Today;
        // Sorting before grouping gives newest days first and newest rows first within a day;
        // local time puts an entry made just after local midnight on that day.
        foreach (var day in _store.LoadAll().OrderByDescending(e => e.CreatedAt).GroupBy(e => e.CreatedAt.ToLocalTime().Date))
        {
            // Invariant format so the key does not depend on the user's culture.
            var key = day.Key.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var group = new HistoryGroupVm
            {
                Key = key,
                Title = day.Key == today ? "Today" : day.Key == today.AddDays(-1) ? "Yesterday" : day.Key.ToString("D", CultureInfo.CurrentCulture),
            };
            foreach (var e in day)
            {
                group.Rows.Add(new HistoryRowVm
                {
                    Id = e.Id,
                    FinalText = e.FinalText,
                    OutputLanguage = e.OutputLanguage,
                    Meta = $"{e.CreatedAt.ToLocalTime():t} · {App.LanguageName(e.InputLanguage)} → {App.LanguageName(e.OutputLanguage)} · {App.ModeName(e.Mode)}",
                });
            }
            // Set after the rows are in, so the cascade reaches them.
            group.SelectionMode = _selectionMode;
            // _groups.Count == 0 holds only for the first group added, the newest day, so a day
            // not seen before opens only in that position.
            group.IsExpanded = wasExpanded.TryGetValue(key, out var open) ? open : _groups.Count == 0;
            _groups.Add(group);
        }
        EmptyText.Visibility = _groups.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnSelectMode(object sender, RoutedEventArgs e)
    {
        _selectionMode = SelectToggle.IsChecked == true;
        DeleteSelectedButton.Visibility = _selectionMode ? Visibility.Visible : Visibility.Collapsed;
        foreach (var g in _groups)
        {
            g.SelectionMode = _selectionMode;
            // Leaving Select mode drops the ticks, so hidden boxes hold no choice.
            if (!_selectionMode) foreach (var r in g.Rows) r.IsSelected = false;
            // Called after the ticks change so the group's own tick follows them.
            g.RefreshDerived();
        }
    }

    private void OnRowChecked(object sender, RoutedEventArgs e)
    {
        // The row does not know its group, so every group is searched for it.
        if (((FrameworkElement)sender).DataContext is HistoryRowVm row)
            _groups.FirstOrDefault(g => g.Rows.Contains(row))?.RefreshDerived();
    }

    private void OnGroupChecked(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is not HistoryGroupVm group) return;
        // All ticked → clear them; none or some → tick all.
        var select = group.GroupChecked != true;
        foreach (var r in group.Rows) r.IsSelected = select;
        group.RefreshDerived();
    }

    private void OnGroupHeaderClick(object sender, MouseButtonEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is HistoryGroupVm group) group.IsExpanded = !group.IsExpanded;
    }

    private void OnCopy(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is HistoryRowVm row) _injector.CopyToClipboard(row.FinalText);
    }

    private void OnDeleteGroup(object sender, RoutedEventArgs e)
    {
        // Copied into a list because Delete removes these rows from the group's collection while
        // looping over them.
        if (((FrameworkElement)sender).DataContext is HistoryGroupVm group) Delete(group.Rows.ToList());
    }

    private void OnDeleteSelected(object sender, RoutedEventArgs e) =>
        Delete(_groups.SelectMany(g => g.Rows).Where(r => r.IsSelected).ToList());

    private void Delete(List<HistoryRowVm> rows)
    {
        if (rows.Count == 0) return;
        var what = rows.Count == 1 ? "this entry" : $"these {rows.Count} entries";
        // Nothing changes unless the user answers Yes.
        if (MessageBox.Show(Window.GetWindow(this), $"Delete {what} from your history?", "History",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // The store is updated first; the rows are then removed from every group, since a
        // selection can span several days.
        _store.Delete(rows.Select(r => r.Id).ToList());
        foreach (var group in _groups.ToList())
        {
            foreach (var r in rows) group.Rows.Remove(r);
            // _groups.ToList() lets the loop remove an emptied group from the live collection
            // without breaking the enumeration.
            if (group.Rows.Count == 0) _groups.Remove(group);
            else group.RefreshDerived();
        }
        EmptyText.Visibility = _groups.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnRetentionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores a selection without a string tag, such as a cleared selection.
        if (RetentionCombo.SelectedItem is not ComboBoxItem { Tag: string days }) return;
        // Parsed with the invariant culture, matching the invariant formatting the constructor
        // compared against.
        _settings.HistoryRetentionDays = int.Parse(days, CultureInfo.InvariantCulture);
        // App saves the settings and prunes the store; the list then shows what is left.
        _onSave(_settings);
        ReloadFromStore();
    }
}
