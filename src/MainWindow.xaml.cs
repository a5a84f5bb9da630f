/*
 * Hosts the main shell: sidebar buttons carry a string Tag that picks which page goes into
 * ContentHost, alongside an account line, a sign-in/out button, a version label with an
 * update-check button and a pulsing update badge. Pages are built on first visit and kept for
 * reuse, and the five settings keys all share one SettingsWindow that is told which section to
 * show. Auth changes and the App's SettingsPersisted event are marshalled onto the UI thread to
 * refresh the account text and the settings view. Closing only hides the window unless AllowClose
 * is set, so the window and its cached pages survive between tray reopenings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using CalbeRen.Core;
using CalbeRen.Core.Abstractions;
using CalbeRen.Core.Api;
using CalbeRen.Core.Auth;
using CalbeRen.Core.Dictation;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;

namespace CalbeRen.App;

public partial class MainWindow : Window
{
    private readonly DictationController _controller;
    private readonly AuthService _auth;
    private readonly CalbeRenApi _api;
    private readonly DicTextSettings _appSettings;
    private readonly IHistoryStore _historyStore;
    private readonly ITextInjector _injector;
    private readonly Action _onSignIn;
    private readonly Action _onFeedback;
    private readonly Action _onCheckUpdates;
    private readonly Action<DicTextSettings> _onSaveSettings;
    private readonly PortableUpdateService _portableUpdates;
    private readonly UpdateService _installedUpdates;
    /// <summary>
    /// Page instances created lazily by Navigate and reused afterwards, so each page keeps its
    /// state across tab switches.
    /// </summary>
    private HistoryWindow? _historyView;
    private PlansWindow? _plansView;
    private AccountWindow? _accountView;
    private SettingsWindow? _settingsView;
    /// <summary>
    /// Set while a sidebar update check is awaiting, so repeated clicks don't start overlapping
    /// checks.
    /// </summary>
    private bool _checkingSidebarUpdate;
    /// <summary>
    /// Keys served by the shared SettingsWindow; Navigate treats any other key as a standalone
    /// page.
    /// </summary>
    private static readonly HashSet<string> SettingsSections = new()
    {
        "dictation", "formatting", "dictionary", "snippets", "general",
    };

    /// <summary>Tray Quit sets true; otherwise Close only hides (Start menu reopen).</summary>
    public bool AllowClose { get; set; }

    /// <summary>
    /// Events are wired before the first Navigate so the initial page and sidebar reflect current
    /// state.
    /// </summary>
    public MainWindow(DictationController controller, AuthService auth, CalbeRenApi api,
        DicTextSettings settings, IHistoryStore history, ITextInjector injector,
        Action onSignIn, Action onFeedback, Action onCheckUpdates, Action<DicTextSettings> onSaveSettings,
        PortableUpdateService portableUpdates, UpdateService installedUpdates)
    {
        InitializeComponent();
        _controller = controller;
        _auth = auth;
        _api = api;
        _appSettings = settings;
        _historyStore = history;
        _injector = injector;
        _onSignIn = onSignIn;
        _onFeedback = onFeedback;
        _onCheckUpdates = onCheckUpdates;
        _onSaveSettings = onSaveSettings;
        _portableUpdates = portableUpdates;
        _installedUpdates = installedUpdates;
        // Dispatcher.Invoke lets an auth change raised on another thread still update controls on
        // the UI thread.
        _auth.AuthStateChanged += _ => Dispatcher.Invoke(RefreshAccount);
        RefreshAccount();
        VersionLabel.Text = $"SyroLio {_portableUpdates.CurrentVersion}";
        // Subscribes only when the running application is the App type; OnClosed unsubscribes
        // under the same check.
        if (Application.Current is App app) app.SettingsPersisted += OnSettingsPersisted;
        Navigate("dictation");
    }

    private void OnNav(object sender, RoutedEventArgs e)
    {
        // Senders that are not a Button with a string Tag are ignored.
        if (sender is Button { Tag: string key }) Navigate(key);
    }

    public void ShowFromTray()
    {
        Show();
        WindowState = WindowState.Normal;
        Activate();
        // Re-reads the account line in case the plan or sign-in state changed while the window was
        // hidden.
        RefreshAccount();
    }

    public void ShowTab(string key)
    {
        ShowFromTray();
        Navigate(key);
    }

    public void ShowUpdatesAndCheck()
    {
        ShowFromTray();
        // forceUpdateCheck makes the General section skip taking key selection (selectKey false)
        // and starts an update check.
        Navigate("general", forceUpdateCheck: true);
    }

    /// <summary>
    /// Settings keys show the matching SettingsWindow section; history, plans and account reuse or
    /// create their page; any other key leaves ContentHost unchanged but still restyles the nav
    /// buttons and refreshes the account line.
    /// </summary>
    private void Navigate(string key, bool forceUpdateCheck = false)
    {
        if (SettingsSections.Contains(key))
        {
            _settingsView ??= new SettingsWindow(_appSettings, _onSaveSettings, _portableUpdates, _onFeedback, _installedUpdates);
            _settingsView.ShowSection(key, selectKey: !forceUpdateCheck);
            ContentHost.Content = _settingsView;
            // The check task is started and not awaited, so navigation returns at once.
            if (forceUpdateCheck && key == "general")
                _ = _settingsView.CheckForUpdatesFromShellAsync();
        }
        else
        {
            // The account page gets a callback that navigates to the plans page.
            ContentHost.Content = key switch
            {
                "history" => _historyView ??= new HistoryWindow(_historyStore, _injector, _appSettings, _onSaveSettings),
                "plans" => _plansView ??= new PlansWindow(_api, _auth),
                "account" => _accountView ??= new AccountWindow(_auth, _api, _appSettings, () => Navigate("plans")),
                _ => ContentHost.Content,
            };
            // Reloads on every visit, not just on creation, so entries added since the last visit
            // appear; the switch arm above has just assigned _historyView for this key.
            if (key == "history") _historyView!.ReloadFromStore();
        }
        foreach (var child in Nav.Children)
        {
            if (child is not Button btn) continue;
            var tag = btn.Tag as string;
            if (tag == key)
            {
                // Resource references rather than fixed brushes keep the selected button following
                // later changes to those resources.
                btn.SetResourceReference(Button.BackgroundProperty, "SelectionBg");
                btn.SetResourceReference(Button.ForegroundProperty, "Text");
                btn.SetResourceReference(Button.BorderBrushProperty, "Brand");
            }
            else
            {
                btn.Background = Brushes.Transparent;
                btn.SetResourceReference(Button.ForegroundProperty, "TextMuted");
                btn.BorderBrush = Brushes.Transparent;
            }
        }
        RefreshAccount();
    }

    private void RefreshAccount()
    {
        var signedIn = _auth.IsLoggedIn;
        var email = _auth.UserEmail;
        var plan = _appSettings.Plan;
        // For example, signed in with plan "pro" and no email gives "Pro · Signed in".
        if (signedIn)
            SidebarAccount.Text = PlanDisplayName(plan) + " · " + (email ?? "Signed in");
        else
            SidebarAccount.Text = "Not signed in";
        SignInOutButton.Content = signedIn ? "Sign out" : "Sign in";
    }

    /// <summary>
    /// Matching uses the lowercased value, but the fallback arm uses the original text: null or ""
    /// gives "Free", "PRO" gives "Pro", "tEAM" gives "TEAM". Null never reaches the fallback
    /// because it maps to "free" first.
    /// </summary>
    internal static string PlanDisplayName(string? plan) => (plan ?? "free").ToLowerInvariant() switch
    {
        "pro" => "Pro",
        "premium" => "Premium",
        "" or "free" => "Free",
        _ => char.ToUpperInvariant(plan![0]) + plan[1..],
    };

    private void OnSignInOut(object sender, RoutedEventArgs e)
    {
        // Sign-out is handled here; sign-in is delegated to the shell callback.
        if (_auth.IsLoggedIn) _auth.SignOut();
        else _onSignIn();
    }

    /// <summary>
    /// When portable updates aren't supported, the shell callback handles the check. Otherwise an
    /// available update with a URL goes to the callback, a clean "no update" result flashes a check
    /// mark, and an error result or exception shows nothing.
    /// </summary>
    private async void OnSidebarCheckUpdates(object sender, RoutedEventArgs e)
    {
        if (!_portableUpdates.IsSupported)
        {
            _onCheckUpdates();
            return;
        }
        // The flag together with the disabled button blocks a second click until the check
        // finishes.
        if (_checkingSidebarUpdate) return;
        _checkingSidebarUpdate = true;
        VersionRefreshButton.IsEnabled = false;
        try
        {
            var r = await _portableUpdates.CheckAsync();
            if (r.Available && !string.IsNullOrEmpty(r.Url))
                _onCheckUpdates();
            else if (r.Error is null)
                FlashSidebarUpToDate();
        }
        catch
        {
            // Offline — no prompt
        }
        finally
        {
            _checkingSidebarUpdate = false;
            VersionRefreshButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Shows a check mark in the Success colour for 3 seconds, then restores the refresh glyph. The
    /// timer stops itself, so its tick runs once.
    /// </summary>
    private void FlashSidebarUpToDate()
    {
        VersionRefreshButton.Content = "✓";
        VersionRefreshButton.Foreground = (Brush)FindResource("Success");
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            VersionRefreshButton.Content = "↻";
            // Clearing the local value lets the styled foreground apply again.
            VersionRefreshButton.ClearValue(Button.ForegroundProperty);
        };
        timer.Start();
    }

    /// <summary>Shows or hides the pulsing update badge; safe to call from any thread.</summary>
    public void SetUpdateAvailable(bool available)
    {
        // Invoke runs synchronously, so the caller waits until the badge has been updated on the
        // UI thread.
        Dispatcher.Invoke(() =>
        {
            UpdateBadge.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
            if (available)
            {
                // Opacity fades from 1 to 0.45 over 0.9 s and back, so each full pulse takes 1.8
                // s.
                var pulse = new DoubleAnimation(1, 0.45, TimeSpan.FromSeconds(0.9))
                {
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                };
                UpdateBadge.BeginAnimation(UIElement.OpacityProperty, pulse);
            }
            else
            {
                // A null animation removes the pulse; opacity is then set to 1 so the badge does
                // not keep a faded value.
                UpdateBadge.BeginAnimation(UIElement.OpacityProperty, null);
                UpdateBadge.Opacity = 1;
            }
        });
    }

    private void OnSettingsPersisted()
    {
        // Re-enters itself on the UI thread when the event is raised elsewhere.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(OnSettingsPersisted);
            return;
        }

        // Nothing is refreshed if the settings page has never been opened.
        _settingsView?.RefreshMutedContexts();
        _settingsView?.RefreshLanguageSelection();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!AllowClose)
        {
            // Cancelling keeps this instance and its cached pages alive for ShowFromTray; only
            // AllowClose lets the window really close.
            e.Cancel = true;
            Hide();
        }
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Unsubscribes so the App no longer calls into a closed window.
        if (Application.Current is App app) app.SettingsPersisted -= OnSettingsPersisted;
        base.OnClosed(e);
    }
}
