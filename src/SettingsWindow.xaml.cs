/*
 * Binds one settings page to a shared DicTextSettings object. The constructor fills the combo
 * boxes first, then LoadSettings copies each value into the controls while _loading is set, so the
 * change events that filling fires write and save nothing. Each later user edit goes through
 * Change, which mutates the settings and calls the save callback with the same instance. The list
 * sections are rebuilt in full after every add or remove, with each row holding its own Remove and
 * toggle. The update area picks the portable updater, the packaged-app message or the installed
 * updater, in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CalbeRen.Core;
using CalbeRen.Platform;

namespace CalbeRen.App;

/// <summary>
/// The five settings sections (dictation, formatting, dictionary, snippets, general) in one page.
/// It edits the shared settings instance in place and hands it to onSave after each change.
/// </summary>
public partial class SettingsWindow : UserControl
{
    private readonly DicTextSettings _settings;
    private readonly Action<DicTextSettings> _onSave;
    private readonly PortableUpdateService _portableUpdates;
    private readonly Action _onFeedback;
    private readonly UpdateService _installedUpdates;
    /// <summary>
    /// Keys are the names ShowSection accepts; an unknown key hides every panel.
    /// </summary>
    private readonly Dictionary<string, StackPanel> _sections;
    /// <summary>True while controls are filled from the settings, so their change events save nothing.</summary>
    private bool _loading = true;
    /// <summary>
    /// Set for the length of one update check, so the button and calls from the shell never
    /// overlap.
    /// </summary>
    private bool _checkingUpdates;
    /// <summary>
    /// Set by each keystroke in the instructions box and cleared when the save runs on lost focus.
    /// </summary>
    private bool _instructionsEdited;
    /// <summary>
    /// Download URL of the update found by the last portable check; null when none, and then
    /// OnInstall does nothing for a portable build.
    /// </summary>
    private string? _portableUrl;

    /// <summary>The languages offered for input and output (the bubble's output picker lists them too).</summary>
    public static IReadOnlyList<(string Code, string Label)> Languages { get; } = new[]
    {
        "ar-SA", "bg-BG", "cs-CZ", "da-DK", "de-DE", "el-GR", "en-US", "es-ES", "fa-IR", "fi-FI", "fr-FR",
        "he-IL", "hi-IN", "hr-HR", "hu-HU", "id-ID", "it-IT", "ja-JP", "ko-KR", "ms-MY", "nb-NO", "nl-NL",
        "pl-PL", "pt-BR", "ro-RO", "ru-RU", "sk-SK", "sv-SE", "th-TH", "tr-TR", "uk-UA", "ur-PK", "vi-VN",
        "zh-CN", "zh-TW",
    }.Select(code => (code, App.LanguageName(code))).OrderBy(l => l.Item2, StringComparer.CurrentCulture).ToList();

    /// <summary>
    /// null when Application.Current is not an App, and each Shell?. call below is then skipped
    /// without a message.
    /// </summary>
    private static App? Shell => Application.Current as App;

    /// <summary>
    /// _loading is still true from its initializer here, so events raised by InitializeComponent,
    /// Fill and LoadSettings save nothing; it goes false only as the last step.
    /// </summary>
    public SettingsWindow(DicTextSettings settings, Action<DicTextSettings> onSave, PortableUpdateService portableUpdates,
        Action onFeedback, UpdateService installedUpdates)
    {
        InitializeComponent();
        _settings = settings;
        _onSave = onSave;
        _portableUpdates = portableUpdates;
        _onFeedback = onFeedback;
        _installedUpdates = installedUpdates;
        _sections = new()
        {
            ["dictation"] = DictationSection, ["formatting"] = FormattingSection, ["dictionary"] = DictionarySection,
            ["snippets"] = SnippetsSection, ["general"] = GeneralSection,
        };
        // "auto" is the input box's only extra choice; the glossary box gets "" instead, which
        // FillLists shows as "any language".
        Fill(InputLanguageBox, Languages.Prepend(("auto", "Auto-detect")));
        Fill(OutputLanguageBox, Languages);
        Fill(GlossaryLanguageBox, Languages.Prepend(("", "Any language")));
        // Starts on "Any language", so a glossary entry added without picking a language stores
        // "".
        GlossaryLanguageBox.SelectedIndex = 0;
        CycleKeyBox.ItemsSource = App.CycleHotKeyPresets;
        VersionText.Text = $"Version {_portableUpdates.CurrentVersion}";
        LoadSettings();
        _loading = false;
    }

    /// <summary>Shows one section. selectKey false (the forced update check) shows it without
    /// re-reading the settings or scrolling back to the top.</summary>
    public void ShowSection(string key, bool selectKey)
    {
        // Re-reading first makes the controls match the shared settings as they are now.
        if (selectKey)
        {
            LoadSettings();
            Scroller.ScrollToTop();
        }
        foreach (var (k, panel) in _sections)
            panel.Visibility = k == key ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Re-reads the bubble's muted and read-only translate places.</summary>
    public void RefreshMutedContexts() => Loading(() =>
    {
        // Plain strings show as they are; their Remove buttons drop the matching entry.
        FillList(MutedList, _settings.BubbleMutedContexts, c => c);
        FillList(ReadTranslateList, _settings.ReadTranslateContexts, c => c);
        ReadPdfCheck.IsChecked = _settings.ReadTranslatePdfs;
    });

    /// <summary>Re-reads the languages and what a writing profile carries with them.</summary>
    public void RefreshLanguageSelection() => Loading(() =>
    {
        // SelectLanguage, not Select, so a code missing from Languages is still shown.
        SelectLanguage(InputLanguageBox, _settings.EffectiveInputLanguage);
        SelectLanguage(OutputLanguageBox, _settings.OutputLanguage);
        // The legacy "keep_words" is Direct.
        Select(ModeBox, _settings.TransformMode == "keep_words" ? "direct" : _settings.TransformMode);
        // A null tone or format selects the item whose Tag is "", the reverse of NullIfEmpty when
        // saving.
        Select(ToneBox, _settings.Tone);
        Select(FormatBox, _settings.FormatStyle);
        // A null profile list shows as empty; each row gets an Apply button that runs
        // ApplyProfile.
        FillList(ProfileList, _settings.WritingProfiles ?? [],
            p => App.WritingProfileTitle(p) + "\n" + App.WritingProfileSubtitle(p), action: ("Apply", ApplyProfile));
    });

    /// <summary>
    /// Nested Refresh and FillLists calls also go through Loading, which restores true rather than
    /// false, so the whole fill stays silent.
    /// </summary>
    private void LoadSettings() => Loading(() =>
    {
        Select(ActivationBox, _settings.ActivationMode.ToString());
        Select(HoldKeyBox, _settings.HoldShortcut.ToString());
        Select(ToggleKeyBox, _settings.ToggleShortcut.ToString());
        // After the activation mode is selected, since it decides which shortcut box is enabled.
        EnableShortcutBoxes();
        // No preset with both the stored modifiers and key leaves the box blank.
        CycleKeyBox.SelectedItem = App.CycleHotKeyPresets.FirstOrDefault(p =>
            p.Modifiers == _settings.CycleHotKeyModifiers && p.VirtualKey == _settings.CycleHotKeyVirtualKey);
        FillMicrophones();
        ReviewCheck.IsChecked = _settings.ReviewTranslations;
        EscInsertsCheck.IsChecked = _settings.EscInserts;
        InstructionsInput.Text = _settings.CustomInstructions;
        Select(ThemeBox, _settings.Theme);
        // Reading the startup state can throw; it is logged and the box keeps its value.
        try { StartupCheck.IsChecked = StartupManager.IsEnabled; }
        catch (Exception ex) { App.Log("settings: startup state: " + ex.Message); }
        BubbleCheck.IsChecked = _settings.SelectionBubbleEnabled;
        BadgeCheck.IsChecked = _settings.FieldBadgeMode;
        RefreshLanguageSelection();
        RefreshMutedContexts();
        FillLists();
    });

    /// <summary>
    /// Restores the previous flag instead of clearing it: LoadSettings sets true, the inner
    /// RefreshLanguageSelection sets true and restores true, and only the outermost call brings
    /// back false.
    /// </summary>
    private void Loading(Action fill)
    {
        var was = _loading;
        _loading = true;
        try { fill(); }
        finally { _loading = was; }
    }

    /// <summary>Applies one user change to the shared settings and hands them to App.OnSaveSettings.</summary>
    private void Change(Action change)
    {
        // While loading, neither the edit nor the save runs.
        if (_loading) return;
        change();
        _onSave(_settings);
    }

    // ---------- dictation ----------

    private void OnActivation(object sender, SelectionChangedEventArgs e) => Change(() =>
    {
        // The item Tags must be the enum names exactly, since LoadSettings selects them by
        // ToString().
        _settings.ActivationMode = Enum.Parse<ActivationMode>(Selected(ActivationBox));
        EnableShortcutBoxes();
    });

    private void OnHoldKey(object sender, SelectionChangedEventArgs e) =>
        Change(() => _settings.HoldShortcut = Enum.Parse<HoldShortcut>(Selected(HoldKeyBox)));

    private void OnToggleKey(object sender, SelectionChangedEventArgs e) =>
        Change(() => _settings.ToggleShortcut = Enum.Parse<ToggleShortcut>(Selected(ToggleKeyBox)));

    private void EnableShortcutBoxes()
    {
        // Exactly one of the two shortcut boxes is enabled at a time.
        HoldKeyBox.IsEnabled = _settings.ActivationMode == ActivationMode.HoldToTalk;
        ToggleKeyBox.IsEnabled = !HoldKeyBox.IsEnabled;
    }

    private void OnInputLanguage(object sender, SelectionChangedEventArgs e) => Change(() =>
    {
        _settings.InputLanguage = Selected(InputLanguageBox);
        // The old override would otherwise still win over the choice made here.
        _settings.TranslateLanguage = "";
    });

    private void OnOutputLanguage(object sender, SelectionChangedEventArgs e) =>
        Change(() => _settings.OutputLanguage = Selected(OutputLanguageBox));

    // The App methods below save the settings themselves; the page then re-reads what they changed.
    private void OnSwap(object sender, RoutedEventArgs e)
    {
        Shell?.SwapInputOutput();
        RefreshLanguageSelection();
    }

    private void OnSaveProfile(object sender, RoutedEventArgs e)
    {
        // RefreshLanguageSelection redraws ProfileList, so the new profile shows.
        Shell?.SaveCurrentWritingProfile(ProfileNameInput.Text);
        ProfileNameInput.Clear();
        RefreshLanguageSelection();
    }

    private void ApplyProfile(WritingProfile profile)
    {
        Shell?.ApplyWritingProfileFromSettings(profile);
        RefreshLanguageSelection();
    }

    /// <summary>Drops the language pair of a removed profile unless another profile still uses it,
    /// so the cycling shortcut no longer offers it.</summary>
    private void ForgetPair(WritingProfile removed)
    {
        // Runs inside Change after items.Remove, so the removed profile no longer counts;
        // comparison ignores case, so a remaining en-us to de-DE profile keeps the en-US to de-DE
        // pair.
        bool Match(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        if (_settings.WritingProfiles?.Any(p => Match(p.InputLanguage, removed.InputLanguage) && Match(p.OutputLanguage, removed.OutputLanguage)) == true)
            return;
        // A pair missing a key gives null there, which matches only a removed profile whose
        // language is also null.
        _settings.SavedLanguagePairs?.RemoveAll(p =>
            Match(p.GetValueOrDefault("input"), removed.InputLanguage) && Match(p.GetValueOrDefault("output"), removed.OutputLanguage));
    }

    private void OnCycleKey(object sender, SelectionChangedEventArgs e)
    {
        // Checks _loading itself because it skips Change; App.SetCycleHotKey applies and stores
        // the preset.
        if (!_loading && CycleKeyBox.SelectedItem is App.HotkeyPreset p) Shell?.SetCycleHotKey(p.Modifiers, p.VirtualKey);
    }

    private void FillMicrophones()
    {
        // Rebuilt on every load; the first item's "" Tag stands for the default device.
        MicrophoneBox.Items.Clear();
        MicrophoneBox.Items.Add(new ComboBoxItem { Tag = "", Content = "Default microphone" });
        try
        {
            // Devices with no Id are skipped, since "" already means the default.
            foreach (var d in AudioDevices.List())
                if (!string.IsNullOrEmpty(d.Id)) MicrophoneBox.Items.Add(new ComboBoxItem { Tag = d.Id, Content = d.Name });
        }
        catch (Exception ex) { App.Log("settings: microphone list: " + ex.Message); }
        // A null id selects Default; a stored id of a device no longer listed matches nothing and
        // leaves the box blank.
        Select(MicrophoneBox, _settings.MicrophoneDeviceId);
    }

    private void OnMicrophone(object sender, SelectionChangedEventArgs e) => Change(() =>
    {
        var id = Selected(MicrophoneBox);
        // Default's "" is stored as null.
        _settings.MicrophoneDeviceId = id.Length > 0 ? id : null;
        // The old index setting is superseded; left set, App's migration would bring it back over "Default".
        _settings.MicrophoneDeviceNumber = -1;
    });

    private void OnReview(object sender, RoutedEventArgs e) => Change(() => _settings.ReviewTranslations = ReviewCheck.IsChecked == true);

    private void OnEscInserts(object sender, RoutedEventArgs e) => Change(() => _settings.EscInserts = EscInsertsCheck.IsChecked == true);

    // ---------- formatting ----------

    private void OnMode(object sender, SelectionChangedEventArgs e) => Change(() => _settings.TransformMode = Selected(ModeBox));

    private void OnTone(object sender, SelectionChangedEventArgs e) => Change(() => _settings.Tone = NullIfEmpty(Selected(ToneBox)));

    private void OnFormat(object sender, SelectionChangedEventArgs e) => Change(() => _settings.FormatStyle = NullIfEmpty(Selected(FormatBox)));

    // Each keystroke takes effect at once; the file is written when the box loses focus.
    private void OnInstructionsChanged(object sender, TextChangedEventArgs e)
    {
        // Bypasses Change, so typing saves nothing until the box loses focus.
        if (_loading) return;
        _settings.CustomInstructions = InstructionsInput.Text;
        _instructionsEdited = true;
    }

    private void OnInstructionsLostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Change with only a flag reset, used to run the save callback once per edit session.
        if (_instructionsEdited) Change(() => _instructionsEdited = false);
    }

    // The body is required (the bubble's button sends it); a blank name shows as "Untitled".
    private void OnAddPrompt(object sender, RoutedEventArgs e) =>
        AddEntry(_settings.CustomPrompts, null, ("body", PromptBodyInput), ("name", PromptNameInput));

    // ---------- dictionary and snippets ----------

    private void OnAddReplacement(object sender, RoutedEventArgs e) =>
        AddEntry(_settings.Replacements, null, ("from", ReplaceFromInput), ("to", ReplaceToInput));

    private void OnAddVocabulary(object sender, RoutedEventArgs e)
    {
        // Trimmed; blank input only refocuses the box, and duplicates are not checked.
        var term = VocabularyInput.Text.Trim();
        if (term.Length == 0) { VocabularyInput.Focus(); return; }
        Change(() => _settings.Vocabulary.Add(term));
        VocabularyInput.Clear();
        // Redraws the lists so the new word shows.
        FillLists();
    }

    /// <summary>
    /// The glossary language comes from the box; "" means any language.
    /// </summary>
    private void OnAddGlossary(object sender, RoutedEventArgs e) =>
        AddEntry(_settings.Glossary, ("language", Selected(GlossaryLanguageBox)),
            ("term", GlossaryTermInput), ("translation", GlossaryTranslationInput));

    private void OnAddSnippet(object sender, RoutedEventArgs e) =>
        AddEntry(_settings.Snippets, null, ("trigger", SnippetTriggerInput), ("expansion", SnippetExpansionInput));

    /// <summary>Adds one entry from the boxes (the first one must be filled), saves and redraws the lists.</summary>
    private void AddEntry(List<Dictionary<string, string>> list, (string Key, string Value)? extra, params (string Key, TextBox Box)[] fields)
    {
        // Only the first field must hold text; the rest may be empty and are stored as "".
        if (string.IsNullOrWhiteSpace(fields[0].Box.Text)) { fields[0].Box.Focus(); return; }
        // Keys must be distinct, as ToDictionary rejects repeats; the extra pair overwrites a
        // field of the same name.
        var entry = fields.ToDictionary(f => f.Key, f => f.Box.Text.Trim());
        if (extra is { } x) entry[x.Key] = x.Value;
        Change(() => list.Add(entry));
        // Boxes are cleared only after the entry is stored.
        foreach (var f in fields) f.Box.Clear();
        FillLists();
    }

    private void FillLists() => Loading(() =>
    {
        // A missing key reads as "".
        static string V(Dictionary<string, string> d, string key) => d.GetValueOrDefault(key) ?? "";
        FillList(PromptList, _settings.CustomPrompts, d => V(d, "name") + ": " + V(d, "body"));
        // Replacements and snippets get the on/off box; other lists don't.
        FillList(ReplacementList, _settings.Replacements, d => V(d, "from") + " → " + V(d, "to"), toggle: true);
        FillList(VocabularyList, _settings.Vocabulary, v => v);
        FillList(GlossaryList, _settings.Glossary, d => V(d, "term") + " → " + V(d, "translation") + " · "
            + (string.IsNullOrWhiteSpace(V(d, "language")) ? "any language" : App.LanguageName(V(d, "language"))));
        FillList(SnippetList, _settings.Snippets, d => V(d, "trigger") + " → " + V(d, "expansion"), toggle: true);
    });

    /// <summary>One row per item: its text, Remove, an optional action button and, for toggled
    /// lists, an on/off box that writes "enabled".</summary>
    private void FillList<T>(Panel host, List<T> items, Func<T, string> text, bool toggle = false,
        (string Label, Action<T> Run)? action = null)
    {
        // The host is emptied first, so every call draws the list afresh from the items.
        host.Children.Clear();
        foreach (var item in items)
        {
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            AddRowButton(row, "Remove", () =>
            {
                Change(() =>
                {
                    // Removes the first item equal to this one: the same dictionary or profile, or
                    // for strings the first equal word.
                    items.Remove(item);
                    if (item is WritingProfile p) ForgetPair(p);
                });
                // One Remove handler serves every list, so all of them are redrawn.
                RefreshLanguageSelection();
                RefreshMutedContexts();
                FillLists();
            });
            // The action runs outside Change and must save on its own, as ApplyProfile does
            // through App.
            if (action is { } a) AddRowButton(row, a.Label, () => a.Run(item));
            if (toggle && item is Dictionary<string, string> d)
            {
                var on = new CheckBox
                {
                    IsChecked = !string.Equals(d.GetValueOrDefault("enabled"), "false", StringComparison.OrdinalIgnoreCase),
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0), ToolTip = "On",
                };
                // Stores the strings "true" or "false", not a bool.
                on.Click += (_, _) => Change(() => d["enabled"] = on.IsChecked == true ? "true" : "false");
                row.Children.Add(on);
            }
            // Added last, so the DockPanel gives the text the width left beside the buttons.
            row.Children.Add(new TextBlock { Text = text(item), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
            host.Children.Add(row);
        }
        // FindResource throws if no "Label" style is in reach.
        if (items.Count == 0) host.Children.Add(new TextBlock { Text = "None yet.", Style = (Style)FindResource("Label") });
    }

    private static void AddRowButton(DockPanel row, string label, Action click)
    {
        var button = new Button { Content = label, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        button.Click += (_, _) => click();
        // Each button docks right of the ones after it, so Remove, added first, ends up rightmost.
        DockPanel.SetDock(button, Dock.Right);
        row.Children.Add(button);
    }

    // ---------- general ----------

    private void OnTheme(object sender, SelectionChangedEventArgs e) => Change(() =>
    {
        _settings.Theme = Selected(ThemeBox);
        // Applied at once as well as stored.
        ThemeManager.ApplyPreference(_settings.Theme);
    });

    private void OnStartup(object sender, RoutedEventArgs e)
    {
        // Start with Windows is kept by StartupManager, not in the settings, so this skips Change.
        try { StartupManager.SetEnabled(StartupCheck.IsChecked == true); }
        catch (Exception ex)
        {
            App.Log("settings: start with Windows: " + ex.Message);
            MessageBox.Show("Couldn't change \"Start with Windows\": " + ex.Message, "DicText", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        // Re-read so the box shows the real state, also after a failed change.
        try { StartupCheck.IsChecked = StartupManager.IsEnabled; } catch { }
    }

    private void OnBubble(object sender, RoutedEventArgs e) => Change(() => _settings.SelectionBubbleEnabled = BubbleCheck.IsChecked == true);

    // The user's own choice completes the one-time badge migration, so App.LoadSettings keeps it.
    private void OnBadge(object sender, RoutedEventArgs e) => Change(() =>
    {
        _settings.FieldBadgeMode = BadgeCheck.IsChecked == true;
        _settings.FieldBadgeMigrated = true;
    });

    // Reading-list entries are written as the bubble compares them: "site:" + host, "app:" + process.
    private void OnAddReadSite(object sender, RoutedEventArgs e) =>
        AddReadContext(SelectionBubble.DomainOf(ReadTranslateInput.Text) is { } host ? "site:" + host : null);

    private void OnAddReadApp(object sender, RoutedEventArgs e)
    {
        // Lower-cased first so ".EXE" is stripped too: "Notepad.EXE" becomes "notepad".
        var name = ReadTranslateInput.Text.Trim().ToLowerInvariant();
        if (name.EndsWith(".exe", StringComparison.Ordinal)) name = name[..^4];
        AddReadContext(name.Length > 0 ? SelectionBubble.AppMuteKey(name) : null);
    }

    private void AddReadContext(string? key)
    {
        // null means no usable site or app name; nothing is saved and the input keeps its text.
        if (key is null) { ReadTranslateInput.Focus(); return; }
        // Duplicate keys are not checked.
        Change(() => _settings.ReadTranslateContexts.Add(key));
        ReadTranslateInput.Clear();
        RefreshMutedContexts();
    }

    private void OnReadPdf(object sender, RoutedEventArgs e) => Change(() => _settings.ReadTranslatePdfs = ReadPdfCheck.IsChecked == true);

    private void OnTryBubble(object sender, RoutedEventArgs e)
    {
        // Turns the bubble on (and saves) when it is off, then shows it on the current selection.
        Shell?.TestSelectionBubble();
        // Re-read because the test may have turned the bubble on.
        BubbleCheck.IsChecked = _settings.SelectionBubbleEnabled;
    }

    private void OnReportIssue(object sender, RoutedEventArgs e) => _onFeedback();

    /// <summary>
    /// Not awaited; the method catches its own exceptions.
    /// </summary>
    private void OnCheckUpdates(object sender, RoutedEventArgs e) => _ = CheckForUpdatesFromShellAsync();

    /// <summary>Checks for an update and shows the outcome here: for a portable build its version,
    /// notes and Install; for an installed build a restart button once it is downloaded.</summary>
    public async Task CheckForUpdatesFromShellAsync()
    {
        // A call while a check runs returns at once without waiting for it.
        if (_checkingUpdates) return;
        _checkingUpdates = true;
        CheckUpdatesButton.IsEnabled = false;
        // Clears the last result before the new check.
        InstallButton.Visibility = Visibility.Collapsed;
        UpdateNotes.Text = "";
        UpdateStatus.Text = "Checking for updates…";
        try
        {
            if (_portableUpdates.IsSupported)
            {
                var r = await _portableUpdates.CheckAsync();
                // The URL is kept only when an update is available and has one.
                _portableUrl = r.Available && !string.IsNullOrEmpty(r.Url) ? r.Url : null;
                // An error wins over any other result.
                if (r.Error is not null) UpdateStatus.Text = "Couldn't check for updates: " + r.Error;
                else if (_portableUrl is null) UpdateStatus.Text = "You're up to date.";
                else
                {
                    UpdateStatus.Text = $"Version {r.Latest} is available.";
                    UpdateNotes.Text = r.Notes ?? "";
                    InstallButton.Content = "Install";
                    InstallButton.Visibility = Visibility.Visible;
                }
            }
            else if (PackagedApp.IsPackaged) UpdateStatus.Text = "Updates come from the Microsoft Store.";
            else if (await _installedUpdates.CheckAsync())
            {
                UpdateStatus.Text = $"Version {_installedUpdates.PendingVersion} is ready to install. DicText will close and open again.";
                InstallButton.Content = "Restart to update";
                InstallButton.Visibility = Visibility.Visible;
            }
            else UpdateStatus.Text = "You're up to date.";
        }
        catch (Exception ex)
        {
            // The log gets the full exception, the page only its message.
            App.Log("settings: update check failed: " + ex);
            UpdateStatus.Text = "Couldn't check for updates: " + ex.Message;
        }
        finally
        {
            _checkingUpdates = false;
            CheckUpdatesButton.IsEnabled = true;
        }
    }

    private async void OnInstall(object sender, RoutedEventArgs e)
    {
        // Non-portable builds only show Install after a downloaded update, and then it restarts.
        if (!_portableUpdates.IsSupported)
        {
            _installedUpdates.RestartToUpdate();
            return;
        }
        if (_portableUrl is null) return;
        InstallButton.IsEnabled = CheckUpdatesButton.IsEnabled = false;
        try
        {
            // Progress<T> reports on the UI thread it was created on.
            await _portableUpdates.DownloadAndApplyAsync(_portableUrl, new Progress<string>(s => UpdateStatus.Text = s));
        }
        catch (Exception ex)
        {
            App.Log("settings: portable update failed: " + ex);
            UpdateStatus.Text = "The update failed: " + ex.Message;
            // Only on failure are the buttons turned back on, so the user can try again.
            InstallButton.IsEnabled = CheckUpdatesButton.IsEnabled = true;
        }
    }

    // ---------- combo box helpers (items carry their value in Tag) ----------

    private static void Fill(ComboBox box, IEnumerable<(string Code, string Label)> items)
    {
        // Tag holds the code, Content the label shown.
        foreach (var (code, label) in items) box.Items.Add(new ComboBoxItem { Tag = code, Content = label });
    }

    private static ComboBoxItem? Select(ComboBox box, string? tag)
    {
        // Case-insensitive match on Tag; null looks for "". Setting SelectedItem fires
        // SelectionChanged, which is why callers run inside Loading.
        var item = box.Items.OfType<ComboBoxItem>().FirstOrDefault(i =>
            string.Equals(i.Tag as string, tag ?? "", StringComparison.OrdinalIgnoreCase));
        // No match sets null, which clears the box; the item is returned so callers can tell.
        box.SelectedItem = item;
        return item;
    }

    /// <summary>A code the list doesn't offer (set elsewhere) is added, so the box never shows blank.</summary>
    private static void SelectLanguage(ComboBox box, string code)
    {
        // A code like "eu-ES" not in the list is added under its language name and selected; later
        // calls find it; "" adds nothing and leaves the box blank.
        if (Select(box, code) is null && code.Length > 0)
            box.SelectedIndex = box.Items.Add(new ComboBoxItem { Tag = code, Content = App.LanguageName(code) });
    }

    /// <summary>
    /// "" when nothing is selected or the Tag is not a string.
    /// </summary>
    private static string Selected(ComboBox box) => (box.SelectedItem as ComboBoxItem)?.Tag as string ?? "";

    private static string? NullIfEmpty(string s) => s.Length > 0 ? s : null;
}
