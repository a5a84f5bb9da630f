using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CalbeRen.Core;
using CalbeRen.Core.Api;
using CalbeRen.Core.Auth;
using CalbeRen.Core.Dictation;
using CalbeRen.Platform;
using Velopack;

namespace CalbeRen.App;

public partial class App : System.Windows.Application
{
    private GlobalHotKey? _hotKey;
    private LowLevelHotKey? _cycleHook;
    private PushToTalk? _pushToTalk;
    private TrayIcon? _tray;
    private DictationController? _controller;
    private HudController? _hud;
    private MainWindow? _main;
    private AuthService? _auth;
    private CalbeRenApi? _api;
    private DicTextSettings _settings = new();
    private TextInjector? _injector;
    private SelectionBubble? _selectionBubble;
    private FileHistoryStore? _history;
    private readonly UpdateService _update = new();
    private PortableUpdateService? _portableUpdates;
    /// <summary>
    /// Hourly recheck. It starts at the end of Initialize and stops once an update is flagged.
    /// </summary>
    private readonly DispatcherTimer _updateRecheckTimer = new() { Interval = TimeSpan.FromHours(1) };
    private bool _updateAvailable;

    /// <summary>Single-instance guard: a global mutex plus a named event that
    /// lets a second launch ask the running one to show its window (instead of
    /// silently exiting and leaving the user thinking the click did nothing).</summary>
    private Mutex? _singleInstance;
    private EventWaitHandle? _showSignal;
    private bool _startMinimized;

    /// <summary>Show the "we typed it on your clipboard instead" hint at most once per session
    /// — the foreground app doesn't change mid-dictation, so repeating it is just noise.</summary>
    private bool _blockedHintShown;

    /// <summary>Flipped at the end of Initialize(). Before it, an exception surfaced to the dispatcher
    /// is a startup failure and gets the crash dialog. After it, such an exception is only logged.
    /// Either way it is marked handled.</summary>
    private static bool _startupComplete;

    /// <summary>The mode + shortcut combo we've applied to hooks/tray. Lets ApplyActivationMode
    /// be called without restarting everything when the mode hasn't changed (re-applying on
    /// every save used to tear down and rebuild every hook even when nothing selection-related
    /// moved).</summary>
    private ActivationMode? _appliedMode;
    private HoldShortcut _appliedHoldShortcut;
    private ToggleShortcut _appliedToggleShortcut;

    /// <summary>Elevated-target hint shows at most once per session — more annoying than
    /// informative after the first time.</summary>
    private bool _elevatedHintShown;

    /// <summary>Level-two self-healing: hooks die silently (the OS disowns them after a hiccup,
    /// e.g. post-sleep/RDP) and the user just sees "hold to talk stopped working". This re-arms
    /// the global hooks once a minute — cheap, invisible when nothing's wrong.</summary>
    private DispatcherTimer? _hookWatchdog;

    /// <summary>Preset "cycle pair" shortcuts the user can switch between in Settings. Ctrl+Alt+Space
    /// is excluded: in toggle mode it's the dictate shortcut, and two features on one chord is a contradiction.
    /// Modifiers 3 = Ctrl + Alt.</summary>
    public static readonly HotkeyPreset[] CycleHotKeyPresets =
    {
        new("Ctrl + Alt + G", 3, 0x47),
        new("Ctrl + Alt + J", 3, 0x4A),
        new("Ctrl + Alt + ;", 3, 0xBA),
    };

    /// <summary>
    /// ToString returns Label, so a list bound to these presets displays the label text.
    /// </summary>
    public sealed record HotkeyPreset(string Label, uint Modifiers, uint VirtualKey)
    {
        public override string ToString() => Label;
    }

    private static string SettingsPath => Path.Combine(AppPaths.BaseDir, "settings.json");
    private static string LogPath => Path.Combine(AppPaths.BaseDir, "log.txt");

    public event Action? SettingsPersisted;

    internal static void Log(string message) => Diag.Log(message);

    /// <summary>Last-resort crash report: log it and show one plain-language dialog.</summary>
    private static void ReportCrash(Exception? ex)
    {
        Log("CRASH: " + ex);
        try
        {
            MessageBox.Show(
                "DicText couldn't start:\n\n" + ex?.Message + "\n\nDetails were saved to:\n" + LogPath,
                "DicText", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch
        {
        }
    }

    /// <summary>The install folder (the parent of the app's own folder) — used to find and remove any
    /// "start with Windows" entries that point at it. Best-effort; empty if it can't be determined.</summary>
    private static string InstallRoot()
    {
        try
        {
            var appDir = Path.GetDirectoryName(Environment.ProcessPath);
            // Returns the parent of the exe's folder, for example "C:\X\current\app.exe" gives
            // "C:\X". A folder with no parent falls back to the folder itself, and a missing
            // ProcessPath gives "".
            return (appDir != null ? Directory.GetParent(appDir)?.FullName ?? appDir : "") ?? "";
        }
        catch
        {
            return "";
        }
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        // A domain-level unhandled exception cannot be marked handled, so this only records it and
        // shows the dialog.
        AppDomain.CurrentDomain.UnhandledException += (_, args) => ReportCrash(args.ExceptionObject as Exception);
        DispatcherUnhandledException += (_, args) =>
        {
            // Before _startupComplete flips, a dispatcher error gets the crash dialog. Handled is
            // set in both branches, so the dispatcher never ends the app on its own.
            if (!_startupComplete) ReportCrash(args.Exception);
            // Runtime — never exit the app for a UI error (rare in itself); just record it.
            else Log("Dispatcher error (post-startup, ignored): " + args.Exception);
            args.Handled = true;
        };
        // SetObserved stops an unobserved faulted task from being escalated. The fire-and-forget
        // calls such as _update.CheckAsync() rely on this.
        TaskScheduler.UnobservedTaskException += (_, args) => { Log("Task error: " + args.Exception); args.SetObserved(); };

        // Velopack: handle install/update/uninstall lifecycle before any UI work.
        try
        {
            // Store build: never let Velopack react to anything (it won't be there, but stay out of any toolkit path).
            if (PackagedApp.IsPackaged)
            {
                Log("Store build: Velopack hooks skipped");
            }
            else
            {
                VelopackApp.Build()
                    .OnBeforeUninstallFastCallback(_ =>
                    {
                        // Best-effort cleanup on uninstall (runs before files are removed).
                        StartupManager.RemoveEntriesTargeting(InstallRoot());
                    })
                    .Run();
            }
        }
        catch (Exception ex)
        {
            Log("Velopack: " + ex);
        }

        ThemeManager.Initialize();
        _startMinimized = e.Args.Any(a => string.Equals(a, "--startup", StringComparison.OrdinalIgnoreCase));

        Log($"=== startup === portable={AppPaths.IsPortable} dir={AppPaths.BaseDir} minimized={_startMinimized}");

        // Single instance.
        _singleInstance = new Mutex(true, "Local\\CalbeRen.SingleInstance", out bool createdNew);
        // Auto-reset means each Set from a later launch wakes the waiting thread once, then
        // resets. The result is one ShowFromTray per launch.
        _showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\CalbeRen.Show");

        // Second launch: signal the running instance and shut down before base.OnStartup and
        // Initialize run, so no hooks, tray or settings are touched.
        if (!createdNew)
        {
            Log("Another instance is already running — signalling it and exiting.");
            try { _showSignal.Set(); } catch { }
            Shutdown();
            return;
        }

        // The first instance waits for "show yourself" signals from any later launches.
        var signalThread = new Thread(() =>
        {
            while (true)
            {
                try { _showSignal.WaitOne(); }
                catch { break; }
                // A signal can arrive before Initialize has built _main, and then the
                // null-conditional call does nothing.
                try { Dispatcher.Invoke(() => _main?.ShowFromTray()); }
                catch (Exception ex) { Log("show-from-tray failed: " + ex.Message); }
            }
        }) { IsBackground = true };
        signalThread.Start();

        base.OnStartup(e);

        try
        {
            Initialize();
            // Set only when Initialize returns normally. A throw leaves it false and goes to
            // ReportCrash plus Shutdown.
            _startupComplete = true;
            Log("startup ok");
        }
        catch (Exception ex)
        {
            ReportCrash(ex);
            Shutdown();
        }
    }

    /// <summary>Portable build hygiene: every support file/folder inside the deliverable gets the hidden
    /// attribute so the folder shows only the app's own exe (and its CalbeRenData folder).
    /// Idempotent and cheap; runs once at startup.</summary>
    private static void HideSupportFiles()
    {
        try
        {
            var appExe = Environment.ProcessPath;
            var dir = appExe == null ? null : Path.GetDirectoryName(appExe);
            if (dir == null) return;
            // Only the exe itself and the data folder stay visible. The Hidden bit is only ever
            // added, never cleared, and an entry that fails is skipped so the rest still get
            // hidden.
            var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                Path.GetFileName(appExe!),
                "CalbeRenData",
            };
            foreach (var entry in Directory.EnumerateFileSystemEntries(dir))
            {
                if (keep.Contains(Path.GetFileName(entry))) continue;
                try
                {
                    var attrs = File.GetAttributes(entry);
                    if ((attrs & FileAttributes.Hidden) == 0)
                        File.SetAttributes(entry, attrs | FileAttributes.Hidden);
                }
                catch { }
            }
        }
        catch { }
    }

    private void Initialize()
    {
        if (AppPaths.IsPortable) HideSupportFiles();

        // One-time carry-over from an earlier unpackaged install (runs before anything reads settings,
        // tokens, or history paths).
        AppPaths.ImportFromUnpackagedInstallOnce();

        // Settings must be loaded before the mic migration and everything below reads them.
        _settings = LoadSettings();
        MigrateMicDeviceSetting();

        // Sweep abandoned recordings.
        AudioRecorder.SweepAbandonedRecordings();

        // First run after install on this machine+user profile: default to "start with Windows on"
        // (the user can change it later; separate from the silent auto-update flow).
        ApplyStartupDefault();

        ThemeManager.ApplyPreference(_settings.Theme);

        _auth = new AuthService(new DpapiTokenStore(), _settings.DeviceId, "Windows - " + Environment.MachineName);
        _api = new CalbeRenApi(null, HardwareId.Value);
        var recorder = new AudioRecorder();
        _injector = new TextInjector { ReadPrecedingCharacter = CaretReader.PrecedingCharacter };
        // KeystrokeBlocked may be raised off the UI thread. Invoke marshals it, because the hint
        // flags and tray are touched only on the dispatcher.
        _injector.KeystrokeBlocked += reason => Application.Current.Dispatcher.Invoke(() => ShowKeystrokeBlockedHint(reason));
        _history = new FileHistoryStore { RetentionDays = _settings.HistoryRetentionDays };
        // RetentionDays is set by the initializer above, so pruning uses the user's setting rather
        // than the default.
        _history.PruneExpired();
        _controller = new DictationController(_api, recorder, _injector, _settings, _auth, new ReviewPanel(), new Sounds(), _history);
        _hud = new HudController(_controller, Application.Current.Dispatcher);
        _selectionBubble = new SelectionBubble(_api, _auth, _injector, _settings, Application.Current.Dispatcher);
        if (_settings.SelectionBubbleEnabled) _selectionBubble.Start();

        _tray = new TrayIcon(
            onOpen: () => _main?.ShowFromTray(),
            onToggle: () => _controller.ToggleAsync(),
            onPasteLast: () => _controller.PasteLastAsync(),
            onCopyLast: () => _controller.CopyLast(),
            onRetry: () => _controller.RetryLastAsync(),
            onSignIn: () => ShowLogin(),
            onSignOut: SignOut,
            onAccount: () => _main?.ShowTab("account"),
            onPlans: () => _main?.ShowTab("plans"),
            onHistory: () => _main?.ShowTab("history"),
            onSettings: () => _main?.ShowTab("dictation"),
            onFeedback: ShowFeedback,
            onCheckUpdates: CheckForUpdates,
            onAbout: ShowAbout,
            onExit: () => { if (_main is not null) _main.AllowClose = true; Shutdown(); },
            activation: _settings.ActivationMode,
            holdShortcut: _settings.HoldShortcut,
            onSetActivation: SetActivationMode,
            onSetHoldShortcut: SetHoldShortcut,
            transformMode: _settings.TransformMode,
            onSetTransformMode: SetTransformMode,
            onCyclePair: CycleSavedPair);

        _controller.Status += (text, isError) =>
            Application.Current.Dispatcher.InvokeAsync(() => _tray?.ShowStatus(text, isError));
        _controller.StateChanged += state =>
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                _tray?.SetRecording(state == DictationState.Listening);
                _tray?.SetCanRetry(_controller.CanRetryLast);
            });

        // When a hotkey/tap tries to dictate without an account, bring the sign-in page up
        // instead of leaving the user to discover the tray menu by accident.
        _controller.SignInRequired += () => Application.Current.Dispatcher.Invoke(
            () => ShowLogin("Sign in to start dictating — your free plan is included."));

        _auth.AuthStateChanged += loggedIn =>
            Application.Current.Dispatcher.Invoke(() => _tray!.SetSignedIn(loggedIn, _auth!.UserEmail, _settings.Plan));
        // Syncs the tray with the sign-in state as it is right now. The handler above covers later
        // changes.
        _tray.SetSignedIn(_auth.IsLoggedIn, _auth.UserEmail, _settings.Plan);

        // This builds the initial hooks. RegisterLanguageHotKeys may migrate and save the cycle
        // shortcut.
        ApplyActivationMode(_settings.ActivationMode);
        RegisterLanguageHotKeys();
        StartHookWatchdog();

        _update.UpdateReady += msg => Application.Current.Dispatcher.Invoke(() =>
        {
            _tray!.ShowStatus("Update ready", false); _tray.Announce("DicText update ready", msg);
            FlagUpdateAvailable();
        });
        // Store builds update through the Store, not Velopack.
        if (!PackagedApp.IsPackaged) _update.CheckAsync();

        _portableUpdates = new PortableUpdateService(() => Application.Current.Dispatcher.Invoke(() =>
                {
                    // User accepted a portable update.
                    if (_main is not null) _main.AllowClose = true;
                    Shutdown();
                }));

        _main = new MainWindow(_controller, _auth, _api, _settings, _history, _injector,
            onSignIn: () => ShowLogin(),
            onFeedback: ShowFeedback,
            onCheckUpdates: CheckForUpdates,
            onSaveSettings: OnSaveSettings,
            portableUpdates: _portableUpdates,
            installedUpdates: _update);
        // UpdateReady can fire before this window exists, because the check starts above.
        // _updateAvailable records it, and the badge is applied here instead.
        if (_updateAvailable) _main.SetUpdateAvailable(true);

        if (_startMinimized)
        {
            _tray.ShowStatus("DicText is running in the tray.", false);
        }
        else
        {
            _main.Show();
            // The sign-in prompt and bubble intro only appear when the window is shown, not on a
            // --startup tray launch.
            if (!_auth.IsLoggedIn) ShowLogin();
            MaybeShowBubbleIntro();
        }

        if (AppPaths.IsPortable)
        {
            // Probe right away instead of waiting for the hourly tick.
            _ = CheckPortableUpdateInBackgroundAsync();
        }

        _updateRecheckTimer.Tick += (_, _) => RecheckForUpdates();
        _updateRecheckTimer.Start();
    }

    public void PersistSettings()
    {
        SaveSettings(_settings);
        SettingsPersisted?.Invoke();
    }

    /// <summary>"Try it": turn the bubble on if needed and pop its bar over the current
    /// selection so the feature is demonstrated instead of explained.</summary>
    public void TestSelectionBubble()
    {
        if (!_settings.SelectionBubbleEnabled)
        {
            _settings.SelectionBubbleEnabled = true;
            PersistSettings();
            _selectionBubble?.SetEnabled(true);
        }
        _selectionBubble?.Test();
    }

    /// <summary>Once, the first time MainWindow is shown with the bubble still off, offer it.
    /// Gate = SawSelectionBubbleIntro flag, NOT inferred from the current settings.</summary>
    private void MaybeShowBubbleIntro()
    {
        if (_settings.SawSelectionBubbleIntro) return;
        // The flag is saved before the dialog, so the offer appears at most once even if it is
        // dismissed or the app exits while it is open.
        _settings.SawSelectionBubbleIntro = true;
        PersistSettings();
        if (_settings.SelectionBubbleEnabled) return;
        // Queued at ApplicationIdle so the dialog comes up after the main window has finished
        // loading, owned by it.
        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
        {
            if (MessageBox.Show(_main,
                    "Select text in any app and a small Fix / Improve / Translate bar appears over it — it rewrites the text in place and follows your custom instructions. You can also summon it on the current selection any time with Ctrl+Alt+E.\n\nTurn it on now? You can change this later in Settings → Insertion.",
                    "New: edit any text, anywhere",
                    MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
            {
                _settings.SelectionBubbleEnabled = true;
                PersistSettings();
                _selectionBubble?.SetEnabled(true);
            }
        }), DispatcherPriority.ApplicationIdle);
    }

    private void RecheckForUpdates()
    {
        // Once one is pending, stop polling — every further check is wasted work.
        if (_updateAvailable) { _updateRecheckTimer.Stop(); return; }

        // Portable builds never use Velopack (it has no per-user install home).
        if (AppPaths.IsPortable) _ = CheckPortableUpdateInBackgroundAsync();
        else if (!PackagedApp.IsPackaged) _update.CheckAsync(); // Store builds update through the Store.
    }

    private void ApplyActivationMode(ActivationMode mode)
    {
        // Already applied for this exact mode + shortcut combo? Nothing to rebuild — every
        // hotkey tear-down/recreate closes a real window where a fast hold/double-tap can be
        // missed, so we only pay it when something actually changed.
        HoldShortcut hold = _settings.HoldShortcut;
        ToggleShortcut toggle = _settings.ToggleShortcut;
        // The hold shortcut is compared only in HoldToTalk mode and the toggle shortcut only in
        // ClickToToggle mode. Changing the toggle shortcut while in hold mode rebuilds nothing. On
        // the first call _appliedMode is null, so hooks are always built.
        if (_appliedMode == mode && (mode != ActivationMode.HoldToTalk || hold == _appliedHoldShortcut)
            && (mode != ActivationMode.ClickToToggle || toggle == _appliedToggleShortcut))
            return;
        _appliedMode = mode;
        _appliedHoldShortcut = hold;
        _appliedToggleShortcut = toggle;

        _tray?.SetDictateShortcut(mode == ActivationMode.HoldToTalk ? ""
            : toggle == ToggleShortcut.DoubleTapRightCtrl ? "Right Ctrl"
            : "Ctrl+Alt+Space");

        // Both hook kinds are torn down first, so at most one of _hotKey and _pushToTalk is live
        // afterwards.
        _hotKey?.Dispose(); _hotKey = null;
        _pushToTalk?.Dispose(); _pushToTalk = null;
        if (mode == ActivationMode.HoldToTalk)
        {
            _pushToTalk = new PushToTalk(_settings.HoldShortcut);
            // Hook callbacks only queue work with BeginInvoke, so the controller call never runs
            // inside the hook callback.
            _pushToTalk.HoldStarted += () => Application.Current.Dispatcher.BeginInvoke(() => _ = _controller!.BeginHoldAsync());
            _pushToTalk.HoldEnded += () => Application.Current.Dispatcher.BeginInvoke(() => _ = _controller!.EndHoldAsync());
            _pushToTalk.Start();
        }
        else if (_settings.ToggleShortcut == ToggleShortcut.DoubleTapRightCtrl)
        {
            // Double-tap mode reuses PushToTalk on Right Ctrl with tap notifications, not hold
            // events.
            _pushToTalk = new PushToTalk(HoldShortcut.RightControl, notifyTap: true);
            _pushToTalk.Tapped += () => Application.Current.Dispatcher.BeginInvoke(() => _ = _controller!.ToggleAsync());
            _pushToTalk.Start();
        }
        else
        {
            _hotKey = new GlobalHotKey(() => Application.Current.Dispatcher.BeginInvoke(() => _ = _controller!.ToggleAsync()),
                GlobalHotKey.Modifiers.Ctrl | GlobalHotKey.Modifiers.Alt | GlobalHotKey.Modifiers.NoRepeat, 0x20);
            _hotKey.Start();
            // There is no retry if registration fails. The tray says so, and dictation stays
            // reachable from the tray menu.
            if (!_hotKey.Registered)
            {
                Log($"hotkey registration failed (err {_hotKey.RegistrationError})");
                _tray?.ShowStatus("Ctrl+Alt+Space is in use by another app — use the tray menu to dictate.", true);
            }
        }
    }

    private void SetActivationMode(ActivationMode mode)
    {
        _settings.ActivationMode = mode;
        // Saved before applying, so the file reflects the mode even if rebuilding the hooks fails.
        SaveSettings(_settings);
        ApplyActivationMode(mode);
        _tray?.ShowStatus(mode == ActivationMode.HoldToTalk
            ? "Hold to talk enabled"
            : "Toggle mode enabled", false);
    }

    // ---------- language ⇄ settings ----------

    /// <summary>Register (or re-register) the global shortcut from the persisted modifiers/key.</summary>
    public void RegisterLanguageHotKeys()
    {
        // One-time migration: a shortcut that isn't one of the presets moves to the first preset.
        if (!CycleHotKeyPresets.Any(p => p.Modifiers == _settings.CycleHotKeyModifiers && p.VirtualKey == _settings.CycleHotKeyVirtualKey))
        {
            Log($"cycle hotkey: migrating {_settings.CycleHotKeyModifiers}+0x{_settings.CycleHotKeyVirtualKey:X2} to {CycleHotKeyPresets[0].Label}");
            _settings.CycleHotKeyModifiers = CycleHotKeyPresets[0].Modifiers;
            _settings.CycleHotKeyVirtualKey = CycleHotKeyPresets[0].VirtualKey;
            SaveSettings(_settings);
        }
        // The old hook is disposed before the new one is armed, so two cycle hooks never fire
        // together.
        _cycleHook?.Dispose();
        // The persisted modifiers are the Win32 MOD_* bits, which LowLevelHotKey.Mods mirrors.
        _cycleHook = new LowLevelHotKey(_settings.CycleHotKeyVirtualKey,
            (LowLevelHotKey.Mods)_settings.CycleHotKeyModifiers,
            () => Application.Current.Dispatcher.BeginInvoke(new Action(CycleSavedPair)), swallow: true);
        _cycleHook.Start();
    }

    /// <summary>Switch to the next saved profile or pair in sequence (wraps around). With fewer
    /// than two saved pairs, input and output are swapped instead.</summary>
    public void CycleSavedPair()
    {
        // Writing profiles take precedence, and language pairs are only used when fewer than two
        // profiles exist.
        _settings.EnsureWritingProfiles();
        var profiles = _settings.WritingProfiles;
        if (profiles is not null && profiles.Count >= 2)
        {
            var current = _settings.CurrentWritingProfile();
            int idx = profiles.FindIndex(p => DicTextSettings.SameWritingProfile(p, current));
            // This wraps around, for example with three profiles idx 2 gives next 0. A current
            // profile not in the list starts at 0.
            int next = idx < 0 ? 0 : (idx + 1) % profiles.Count;
            _settings.ApplyWritingProfile(profiles[next]);
            SaveSettings(_settings);
            ShowWritingProfileToast(profiles[next]);
            return;
        }

        var pairs = _settings.SavedLanguagePairs;
        if (pairs is null || pairs.Count < 2)
        {
            SwapInputOutput();
            return;
        }

        // Position of the current pair in the sequence.
        string curIn = _settings.EffectiveInputLanguage, curOut = _settings.OutputLanguage;
        // Compared against EffectiveInputLanguage, not the raw InputLanguage.
        int pairIndex = pairs.FindIndex(p => PairVal(p, "input") == curIn && PairVal(p, "output") == curOut);
        int nextPairIndex = pairIndex < 0 ? 0 : (pairIndex + 1) % pairs.Count;
        var pair = pairs[nextPairIndex];
        _settings.InputLanguage = PairVal(pair, "input");
        _settings.OutputLanguage = PairVal(pair, "output");
        SaveSettings(_settings);
        ShowLanguageToast();
    }

    /// <summary>Flip the current pair — you're writing for the reader, not yourself, so the
    /// swap has a reason. Auto-input swaps to English in, the real language out.</summary>
    public void SwapInputOutput()
    {
        string inLang = _settings.EffectiveInputLanguage;
        string outLang = _settings.OutputLanguage;
        // "auto" or "" on either side becomes "en-US". For example, input "auto" with output
        // "fr-FR" becomes input "fr-FR" and output "en-US".
        _settings.InputLanguage = outLang is "auto" or "" ? "en-US" : outLang;
        _settings.OutputLanguage = inLang is "auto" or "" ? "en-US" : inLang;
        SaveSettings(_settings);
        ShowLanguageToast();
    }

    /// <summary>Apply one saved or hotkey-cycled writing profile: input/output language, layout, tone, and behavior.</summary>
    public void ApplyWritingProfileFromSettings(WritingProfile profile)
    {
        _settings.ApplyWritingProfile(profile);
        SaveSettings(_settings);
        ShowWritingProfileToast(profile);
    }

    /// <summary>Save the current full writing profile (language pair + layout + tone + behavior).
    /// <paramref name="name"/> labels it (e.g. "Claude formal"); null/blank derives the title from
    /// the language pair. Re-saving the same full profile keeps its structure and renames it.</summary>
    public void SaveCurrentWritingProfile(string? name = null)
    {
        _settings.WritingProfiles ??= new List<WritingProfile>();
        var current = _settings.CurrentWritingProfile();
        var label = (name ?? "").Trim();
        // Blank or null names are stored as "", which WritingProfileTitle turns into the
        // language-pair title.
        current.Name = label;
        var existing = _settings.WritingProfiles.FirstOrDefault(p => DicTextSettings.SameWritingProfile(p, current));
        if (existing is null) _settings.WritingProfiles.Add(current);
        else
        {
            // A blank name never overwrites an existing name when the same profile is re-saved.
            if (label.Length > 0) existing.Name = label;
            // Points at the stored instance so the toast shows that entry's name.
            current = existing;
        }

        // Keep the lightweight language-only subset too, so hotkeys and older UI paths continue to work.
        _settings.SavedLanguagePairs ??= new List<Dictionary<string, string>>();
        string curIn = _settings.EffectiveInputLanguage, curOut = _settings.OutputLanguage;
        // The language-only list is deduplicated on the input/output pair.
        bool dup = _settings.SavedLanguagePairs.Any(p => PairVal(p, "input") == curIn && PairVal(p, "output") == curOut);
        if (!dup)
            _settings.SavedLanguagePairs.Add(new Dictionary<string, string> { ["input"] = curIn, ["output"] = curOut });
        SaveSettings(_settings);
        ShowWritingProfileToast(current, saved: true);
    }

    /// <summary>Back-compat name for language-pair-only saving; now stores the current full profile.</summary>
    public void SaveCurrentLanguagePair() => SaveCurrentWritingProfile();

    private void ShowWritingProfileToast(WritingProfile profile, bool saved = false)
    {
        // For example "Saved: German → English · Improve".
        LanguageToast.Show((saved ? "Saved: " : "") + WritingProfileTitle(profile) + " · " + ModeName(profile.TransformMode));
    }

    private void ShowLanguageToast()
    {
        var text = LanguageName(_settings.EffectiveInputLanguage) + " → " + LanguageName(_settings.OutputLanguage);
        LanguageToast.Show(text);
        _tray?.ShowNotification(text);
    }

    private static string PairVal(Dictionary<string, string> p, string k)
        => p.TryGetValue(k, out var v) ? v : "";

    public static string WritingProfileTitle(WritingProfile profile)
    {
        var name = (profile.Name ?? "").Trim();
        // An unnamed profile is titled from its languages, for example "German → English".
        return name.Length > 0 ? name : $"{LanguageName(profile.InputLanguage)} → {LanguageName(profile.OutputLanguage)}";
    }

    public static string WritingProfileSubtitle(WritingProfile profile)
    {
        var lang = string.IsNullOrWhiteSpace(profile.Name)
            ? ""
            : $"{LanguageName(profile.InputLanguage)} → {LanguageName(profile.OutputLanguage)} · ";
        return $"{lang}{ModeName(profile.TransformMode)} · {ToneName(profile.Tone)} · {FormatName(profile.FormatStyle)}";
    }

    /// <summary>
    /// "direct" and "keep_words" both show as Direct, and any unknown or null mode shows as Auto.
    /// </summary>
    public static string ModeName(string? mode) => mode switch { "direct" => "Direct", "keep_words" => "Direct", "improve" => "Improve", _ => "Auto" };
    public static string ToneName(string? tone) => tone switch { "professional" => "Professional", "friendly" => "Friendly", _ => "Neutral" };
    public static string FormatName(string? format) => format switch { "paragraphs" => "Paragraphs", "bullets" => "Bullets", "none" => "One Block", _ => "Smart" };

    /// <summary>BCP-47 code → English name of its language, e.g. "pt-BR" → "Portuguese". Auto stays Auto.</summary>
    public static string LanguageName(string? code)
    {
        if (string.IsNullOrEmpty(code) || code == "auto") return "Auto";
        try
        {
            var c = new System.Globalization.CultureInfo(code);
            // Region-specific codes use their neutral parent, for example "pt-BR" gives
            // "Portuguese". A code CultureInfo rejects throws and is returned unchanged.
            var neutral = c.IsNeutralCulture ? c : c.Parent;
            return string.IsNullOrEmpty(neutral.EnglishName) ? code : neutral.EnglishName;
        }
        catch { return code; }
    }

    /// <summary>Called by the Settings shortcut picker.</summary>
    public void SetCycleHotKey(uint modifiers, uint virtualKey)
    {
        _settings.CycleHotKeyModifiers = modifiers;
        _settings.CycleHotKeyVirtualKey = virtualKey;
        SaveSettings(_settings);
        RegisterLanguageHotKeys();
    }

    // ---------- tray actions ----------

    private void SetHoldShortcut(HoldShortcut shortcut)
    {
        _settings.HoldShortcut = shortcut;
        SaveSettings(_settings);
        if (_settings.ActivationMode == ActivationMode.HoldToTalk)
            ApplyActivationMode(ActivationMode.HoldToTalk); // re-arm PushToTalk on the new key
    }

    private void SetTransformMode(string mode)
    {
        _settings.TransformMode = mode;
        SaveSettings(_settings);
        _tray?.ShowStatus(mode == "improve" ? "Polish: on" : "Polish: off (exact words)", false);
    }

    private void ShowLogin(string? reason = null)
    {
        // No-op when already signed in, so repeated SignInRequired events never stack login
        // windows.
        if (_auth is null || _auth.IsLoggedIn) return;
        _main?.ShowFromTray();
        var win = new LoginWindow(_auth, reason);
        // WPF refuses an Owner that has not been shown, so the owner is set only when the main
        // window is visible.
        if (_main is not null && _main.IsVisible) win.Owner = _main;
        // Belt and braces: a login window that opens behind the app or never receives
        // focus leaves "I clicked and nothing happened". Force it to the front once on
        // open, then hand z-order back to the user (a sticky Topmost is its own annoyance).
        win.Topmost = true;
        win.Loaded += (_, _) => { win.Activate(); win.Topmost = false; };
        if (win.ShowDialog() == true) _tray?.ShowStatus("Signed in as " + _auth.UserEmail, false);
    }


    private void SignOut()
    {
        _auth?.SignOut();
        _tray?.ShowStatus("Signed out", false);
    }

    private async void ShowFeedback()
    {
        // An expired token would be refused; an unreachable service still ends in the mail fallback.
        try { if (_auth is not null) await _auth.EnsureValidAccessTokenAsync(false); }
        catch (Exception ex) { Log("feedback: token refresh failed: " + ex.Message); }
        new FeedbackWindow(_api!, _auth?.EffectiveApiKey ?? "", _auth?.DeviceId ?? "").ShowDialog();
    }

    private void ShowKeystrokeBlockedHint(TextInjector.PasteBlockReason reason)
    {
        // The elevated hint has its own once-per-session flag, separate from the generic blocked
        // hint.
        if (reason == TextInjector.PasteBlockReason.TargetElevated)
        {
            if (_elevatedHintShown) return;
            _elevatedHintShown = true;
            _tray?.Announce("That app is running as administrator",
                "Windows doesn't let DicText type into apps started with \"Run as administrator\". Your text is on the clipboard — just press Ctrl+V to paste it.");
            return;
        }
        // NotForeground: nothing is announced.
        if (reason == TextInjector.PasteBlockReason.NotForeground) return;
        if (_blockedHintShown) return;
        _blockedHintShown = true;
        _tray?.Announce("Auto-paste blocked",
            "Your computer's security is blocking DicText from pasting. Your text is on the clipboard — just press Ctrl+V to paste it. (This is your PC's policy, not a DicText problem.)");
    }

    private void OnSaveSettings(DicTextSettings saved)
    {
        // Order: persist, rebuild hooks only if the mode or shortcut changed, toggle the bubble,
        // then notify listeners.
        SaveSettings(saved);
        if (_history is not null) { _history.RetentionDays = saved.HistoryRetentionDays; _history.PruneExpired(); }
        ApplyActivationMode(saved.ActivationMode);
        _selectionBubble?.SetEnabled(saved.SelectionBubbleEnabled);
        SettingsPersisted?.Invoke();
    }

    // The update channel depends on how the app was delivered: Store builds have no update
    // channel of their own (the Store delivers updates), portable builds check through the
    // main window, installer builds use Velopack. Every outcome gets a spoken line.
    private async void CheckForUpdates()
    {
        try
        {
            // Packaged is checked before portable, so a Store build never reaches either update
            // path.
            if (PackagedApp.IsPackaged) { _tray?.ShowStatus("Updates come from the Microsoft Store", false); return; }
            if (AppPaths.IsPortable) { _main?.ShowUpdatesAndCheck(); return; }
            _tray?.ShowStatus("Checking for updates…", false);
            if (await _update.CheckAsync())
            {
                _tray?.ShowStatus("Update ready", false);
                var pending = _update.PendingVersion;
                // A null or empty PendingVersion falls back to the generic wording.
                var detail = (pending != null && pending.Length > 0 ? "DicText " + pending : "A new version of DicText")
                    + " is ready to install.\n\nDicText will close and open again — it takes a few seconds, and your computer is NOT restarted.\n\nInstall it now?";
                if (MessageBox.Show(detail, "Install update", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                    _update.RestartToUpdate();
            }
            else
            {
                _tray?.ShowStatus("You're up to date", false);
            }
        }
        catch (Exception ex)
        {
            Log("CheckForUpdates error: " + ex);
            _tray?.ShowStatus("Update check failed", false);
        }
    }

    /// <summary>A portable build checks for a newer release package without requiring the About tab.
    /// Silent unless there is something to install, at which point the tray announces it.</summary>
    private async Task CheckPortableUpdateInBackgroundAsync()
    {
        if (_portableUpdates is null) return;
        // ConfigureAwait(false) may continue on a pool thread, so the UI work below goes through
        // Dispatcher.Invoke.
        var result = await _portableUpdates.CheckAsync().ConfigureAwait(false);
        if (!result.Available || string.IsNullOrEmpty(result.Url)) return;                            // offline, up to date, or unavailable — ignore
        Application.Current.Dispatcher.Invoke(() =>
        {
            _tray?.ShowStatus("Update available", false);
            _tray?.Announce("DicText update available", $"Version {result.Latest} is ready. Open App & updates to install it.");
            FlagUpdateAvailable();
        });
    }

    private void FlagUpdateAvailable()
    {
        _updateAvailable = true;
        _main?.SetUpdateAvailable(true);
    }

    private void ShowAbout()
    {
        // ToString(3) gives major.minor.build. "0.1.0" is shown only when the assembly has no
        // version.
        var ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.1.0";
        MessageBox.Show("DicText for Windows\nVersion " + ver + "\n\nTalk in your language, write in theirs.\n© GalnoZa",
            "About DicText", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void StartHookWatchdog()
    {
        // Background priority keeps the watchdog from competing with input and rendering.
        _hookWatchdog = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMinutes(1) };
        _hookWatchdog.Tick += (_, _) =>
        {
            try
            {
                _cycleHook?.EnsureAlive();
                _pushToTalk?.EnsureAlive();
                _selectionBubble?.EnsureHooksAlive();
            }
            catch (Exception ex) { Log("hook watchdog: " + ex.Message); }
        };
        _hookWatchdog.Start();
    }

    private void ApplyStartupDefault()
    {
        if (_settings.StartupDefaultApplied) return;
        // The flag is saved before the background call, so a failed enable is not retried on later
        // launches.
        _settings.StartupDefaultApplied = true;
        SaveSettings(_settings);
        // Registering startup runs off the UI thread, and failures are only logged.
        _ = Task.Run(() =>
        {
            try
            {
                StartupManager.SetEnabled(true);
                Log("startup: enabled by default (first run on this profile)");
            }
            catch (Exception ex)
            {
                Log("startup: default enable failed: " + ex.Message);
            }
        });
    }

    // ---------- settings persistence ----------

    /// <summary>One-time migration from the index-based mic setting to the device-id key.</summary>
    private void MigrateMicDeviceSetting()
    {
        if (!string.IsNullOrEmpty(_settings.MicrophoneDeviceId)) return;
        // A negative number means "Default microphone", which has no device id to look up.
        if (_settings.MicrophoneDeviceNumber < 0) return; // "Default microphone" choice — nothing to migrate
        try
        {
            foreach (var d in AudioDevices.List())
            {
                // Matched by the old index. A device without an Id is skipped, so the setting
                // stays unmigrated.
                if (d.Number != _settings.MicrophoneDeviceNumber || string.IsNullOrEmpty(d.Id)) continue;
                _settings.MicrophoneDeviceId = d.Id;
                SaveSettings(_settings);
                break;
            }
        }
        catch { }
    }

    private static DicTextSettings LoadSettings()
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                // A file that throws while reading or parsing, or deserializes to null, falls
                // through to fresh defaults, which are then written over it.
                var settings = JsonSerializer.Deserialize<DicTextSettings>(File.ReadAllText(SettingsPath));
                if (settings is not null)
                {
                    // First launch after install: assign the device identity and persist it.
                    if (string.IsNullOrEmpty(settings.DeviceId))
                    {
                        // DeviceId is created once and persisted. AuthService receives it, so it
                        // should stay stable across launches.
                        settings.DeviceId = Guid.NewGuid().ToString();
                        SaveSettings(settings);
                    }
                    // Saved only when EnsureWritingProfiles reports a change.
                    if (settings.EnsureWritingProfiles()) SaveSettings(settings);

                    // Existing install, first launch after the field-badge default landed:
                    // turn it on once. FieldBadgeMigrated keeps an explicit later
                    // choice from being reset by a re-save.
                    if (!settings.FieldBadgeMigrated)
                    {
                        settings.FieldBadgeMode = true;
                        settings.FieldBadgeMigrated = true;
                        SaveSettings(settings);
                    }
                    return settings;
                }
            }
        }
        catch { }
        var fresh = new DicTextSettings { DeviceId = Guid.NewGuid().ToString() };
        SaveSettings(fresh);
        return fresh;
    }

    /// <summary>The most recent background settings write. Serialization is synchronous on the
    /// caller's thread — only the file I/O goes async, and each write is chained after the one
    /// before it, so they land in call order.</summary>
    private static readonly object _settingsWriteLock = new();
    private static Task _lastSettingsWrite = Task.CompletedTask;

    private static void SaveSettings(DicTextSettings s)
    {
        string json;
        // If serialization fails, the save is dropped without any write.
        try { json = JsonSerializer.Serialize(s, new JsonSerializerOptions { WriteIndented = true }); }
        catch { return; }
        // The JSON was captured above on the caller's thread, so later edits to s never leak into
        // this write. Only the newest task is kept: OnExit waits on it, and it runs after all the others.
        _lastSettingsWrite = _lastSettingsWrite.ContinueWith(_ =>
        {
            lock (_settingsWriteLock)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
                    File.WriteAllText(SettingsPath, json);
                }
                catch { }
            }
        }, TaskScheduler.Default);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Hooks and the tray are released before the pending update is applied and before the
        // settings flush.
        _hotKey?.Dispose();
        _cycleHook?.Dispose();
        _pushToTalk?.Dispose();
        _selectionBubble?.Dispose();
        _tray?.Dispose();
        _update.ApplyPendingOnExit();
        // Flush any settings write still in flight on the background task (see
        // SaveSettings) — without this, a setting the user just changed right before
        // quitting could be lost. Bounded by a 1.5s ceiling in case the disk is stalled.
        try { _lastSettingsWrite.Wait(1500); } catch { }
        // In a second instance this process never owned the mutex, so ReleaseMutex throws and the
        // catch swallows it. Only the first instance actually releases it.
        try { _singleInstance?.ReleaseMutex(); } catch { }
        _singleInstance?.Dispose();
        _showSignal?.Dispose();
        base.OnExit(e);
    }
}
