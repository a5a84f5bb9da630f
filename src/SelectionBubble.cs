/*
 * Tracks global mouse, keyboard and hotkey input to place a floating bubble or field badge beside
 * selected or focused text in other applications. Start installs low-level mouse and keyboard
 * hooks and a Ctrl+Alt+E hotkey that posts Summon to the UI dispatcher, then starts a 300 ms
 * background timer whose ticks run OnBadgeTick. ReadFocusedFieldBadgeInfo picks the badge anchor
 * from the UI Automation focused element, then falls back to spreadsheet cell rectangles, Excel's
 * running COM object, a remembered cell corner and finally the foreground window's corner.
 * Clipboard shortcuts and a context-menu generation counter suppress or drop the bubble, and the
 * Probe members expose the window's visible state. The Excel COM helpers initialize COM for the
 * calling thread and release each object they obtained.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Text;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using CalbeRen.Core;
using CalbeRen.Core.Abstractions;
using CalbeRen.Core.Api;
using CalbeRen.Core.Auth;
using CalbeRen.Platform;
using Application = System.Windows.Application;
using AutomationText = System.Windows.Automation.Text;
using FormsClipboard = System.Windows.Forms.Clipboard;
using FormsIDataObject = System.Windows.Forms.IDataObject;
using FormsTextDataFormat = System.Windows.Forms.TextDataFormat;
using MessageBox = System.Windows.MessageBox;
using MouseButton = System.Windows.Input.MouseButton;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using MouseButtonState = System.Windows.Input.MouseButtonState;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;

namespace CalbeRen.App;

public sealed partial class SelectionBubble : IDisposable
{
    /// <summary>
    /// Collaborators handed in by the constructor; this code only reads these references.
    /// </summary>
    private readonly CalbeRenApi _api;
    private readonly AuthService _auth;
    private readonly ITextInjector _injector;
    private readonly DicTextSettings _settings;
    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// Stays null until Start runs; IsRunning and Start's already-running guard both test this
    /// field.
    /// </summary>
    private LowLevelMouseHook? _hook;
    private LowLevelKeyboardHook? _keyHook;
    private LowLevelHotKey? _summonHotKey;
    /// <summary>
    /// ProbeState, ProbeWindowRect and the other Probe members read this into a local and treat
    /// null or hidden as "nothing shown".
    /// </summary>
    private BubbleWindow? _window;
    /// <summary>
    /// SuppressForClipboardShortcut stops this timer so a pending selection check does not fire
    /// while a clipboard shortcut is being handled.
    /// </summary>
    private DispatcherTimer? _checkTimer;
    private bool _busy;
    private bool _checkBusy;

    // Bumped by OnContextMenuRequested when a right-click or the menu key
    // arrives. It is compared with _checkContextMenuGen after a selection
    // check: a context menu that went up during the check drops the bubble
    // instead of showing it.
    private int _contextMenuGen;
    /// <summary>
    /// ContextMenuOpenedDuringCheck compares this with _contextMenuGen; a difference means at least
    /// one context-menu request arrived after this value was recorded.
    /// </summary>
    private int _checkContextMenuGen;
    private bool _testPinned;
    private string _capturedText = "";
    private string _capturedHtml;
    private string _capturedApp = "";
    private string _capturedMuteKey = "";
    private string _pressFocusClass = "";

    private TextPatternRange _scopeRange;
    /// <summary>
    /// Uses an OrdinalIgnoreCase comparer, so entries that differ only in letter case count as one.
    /// </summary>
    private readonly HashSet<string> _readTranslateDeclines = new(StringComparer.OrdinalIgnoreCase);
    private bool _readTranslateMatchedSiteOrPdf;

    private bool _wholeFieldCapture;
    private bool _deferredExcelCapture;

    private bool _excelEditorCapture;
    private IntPtr _capturedTarget;
    private IntPtr _excelEditorHwnd;
    private const string ExcelGridClass = "EXCEL7";
    private WinRect _excelEditorRect;

    private DispatcherTimer? _badgeTimer;
    private bool _badgeBusy;
    private int _badgeTickCount;

    // Last known bottom-right corner of the active spreadsheet cell, per window.
    private double _lastCellCornerX;
    private double _lastCellCornerY;
    /// <summary>
    /// Window the remembered corner belongs to; ReadFocusedFieldBadgeInfo clears
    /// _haveLastCellCorner when the foreground window changes, so a corner from another window is
    /// never reused.
    /// </summary>
    private IntPtr _lastCellHwnd;
    private bool _haveLastCellCorner;

    private string _lastSpreadsheetBadgeDiag = "";
    private long _lastSpreadsheetBadgeDiagAtTick;
    private string _lastSurfaceDecisionLog = "";
    private long _lastSurfaceDecisionLogAtTick;

    private IntPtr _browserDomainCacheHwnd;
    private string _browserDomainCacheValue;
    private string _browserDomainCacheTitle = "";
    private long _browserDomainCacheAtTick;
    /// <summary>
    /// 10 000 ms, so an entry is reused for up to ten seconds after _browserDomainCacheAtTick.
    /// </summary>
    private const int BrowserDomainCacheMs = 10000;

    private PromptComposer? _promptBox;
    private string _lastTypedPrompt;

    // Screen point of the left-button-DOWN.
    private POINT _mouseDownPoint;

    // Last left-button-UP point + time, for double/triple-click recognition.
    private POINT _lastClickPoint;
    private long _lastClickTick;

    private bool _lastMouseSelectionLikely;
    private int _clickRun;
    private bool _lastMouseDragged;
    private long _lastPlainClickLogTick;

    // How long after showing the bubble dismissing it stays blocked.
    private const int DismissGraceMs = 250;
    /// <summary>
    /// DismissBlocked returns true while Environment.TickCount64 is still below this value.
    /// </summary>
    private long _dismissSuppressedUntilTick;

    // After the user issues a clipboard shortcut, the field badge stays
    // hidden until this much time has passed.
    private const int ClipboardShortcutSuppressMs = 1400;
    /// <summary>
    /// This value only moves forward because SuppressForClipboardShortcut applies Math.Max; a later
    /// shortcut can lengthen the quiet period but never shorten it.
    /// </summary>
    private long _clipboardShortcutSuppressUntilTick;

    private const int WholeFieldCharCap = 2000;
    private const int ParagraphCharCap = 2000;

    private SelectionTrigger _pendingTrigger;
    private bool _recheckPending;

    /// <summary>
    /// Both timeouts are in milliseconds.
    /// </summary>
    private const int UiaReadTimeoutMs = 700;
    private const int CellRectReadTimeoutMs = 500;

    /// <summary>
    /// These cache fields are static, so every instance shares them.
    /// </summary>
    private static IntPtr _outlookComposeCacheHwnd;
    private static bool _outlookComposeCacheResult;
    private static long _outlookComposeCacheAtTick;
    private static long _lastNonWritingLogTick;
    private static long _lastSensitiveLogTick;
    private static string _lastSensitiveTerm;
    private static long _lastNonProseLogTick;
    private static IntPtr _fgNameCacheHwnd;
    private static long _fgNameCacheAtTick;
    private const int ForegroundNameCacheMs = 3000;
    internal static string ProbeForegroundAppOverride;
    private static IntPtr _browserAddressCacheHwnd;
    private static string _browserAddressCacheValue;
    private static long _browserAddressCacheAtTick;

    #region Win32

    // SM_CXDRAG / SM_CYDRAG: system drag threshold, in pixels.
    private const int SM_CXDRAG = 68;
    private const int SM_CYDRAG = 69;

    private const int SelectionHitSlackX = 64;
    private const int SelectionHitSlackY = 24;

    // Double/triple-click recognition (GetDoubleClickTime ~500 ms; the 8 px
    // is the usual DoubleClickSize).
    private const int DoubleClickMs = 500;
    private const int DoubleClickPx = 8;

    /// <summary>
    /// Called with SM_CXDRAG or SM_CYDRAG; it returns pixel counts.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int nIndex);


    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT lpPoint);

    /// <summary>
    /// The high bit of the returned short is set while the key is held down.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    [DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(IntPtr hWnd, System.Text.StringBuilder lpClassName, int nMaxCount);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr hWnd, System.Text.StringBuilder lpString, int nMaxCount);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

    /// <summary>
    /// The caller must set cbSize in the structure before the call, or the call fails.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool GetGUIThreadInfo(uint idThread, ref GUITHREADINFO lpgui);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr hWnd, out WinRect lpRect);

    /// <summary>
    /// Zero selects the multithreaded apartment for CoInitializeEx.
    /// </summary>
    private const uint COINIT_MULTITHREADED = 0;

    /// <summary>
    /// Returns an HRESULT; S_FALSE means COM was already initialized on this thread, but the call
    /// still has to be balanced by CoUninitialize.
    /// </summary>
    [DllImport("ole32.dll")]
    private static extern int CoInitializeEx(IntPtr pvReserved, uint dwCoInit);

    [DllImport("ole32.dll")]
    private static extern void CoUninitialize();

    /// <summary>
    /// PreserveSig = false makes a failing HRESULT throw instead of returning a code, so callers
    /// need try/catch.
    /// </summary>
    [DllImport("ole32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    private static extern void CLSIDFromProgIDEx(
        [MarshalAs(UnmanagedType.LPWStr)] string progId, out Guid clsid);

    [DllImport("ole32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    private static extern void CLSIDFromProgID(
        [MarshalAs(UnmanagedType.LPWStr)] string progId, out Guid clsid);

    /// <summary>
    /// Fetches an already-running COM instance from the running object table; because PreserveSig
    /// is false, it throws when no instance is registered.
    /// </summary>
    [DllImport("oleaut32.dll", EntryPoint = "GetActiveObject", PreserveSig = false)]
    private static extern void NativeGetActiveObject(
        ref Guid rclsid, IntPtr pvReserved,
        [MarshalAs(UnmanagedType.IUnknown)] out object ppunk);
    #endregion

    /// <summary>
    /// Only stores dependencies; no hook, hotkey or timer exists until Start is called.
    /// </summary>
    public SelectionBubble(CalbeRenApi api, AuthService auth, ITextInjector injector, DicTextSettings settings, Dispatcher dispatcher)
    {
        _api = api;
        _auth = auth;
        _injector = injector;
        _settings = settings;
        _dispatcher = dispatcher;
    }

    /// <summary>
    /// True only after Start has created the mouse hook and that hook reports itself installed.
    /// </summary>
    public bool IsRunning => _hook != null && _hook.Installed;

    /// <summary>
    /// Returns "none" when there is no window or it is hidden, "globe" for the read-only icon, and
    /// otherwise "badge" or "bubble".
    /// </summary>
    internal string ProbeState
    {
        get
        {
            BubbleWindow? window = _window;
            if (window == null || !window.IsVisible)
                return "none";
            if (window.IsReadOnlyIcon)
                return "globe";
            return window.IsFieldBadge ? "badge" : "bubble";
        }
    }

    /// <summary>
    /// Returns the window's Left/Top and actual size in WPF units, or Rect.Empty when nothing is
    /// visible.
    /// </summary>
    internal Rect ProbeWindowRect
    {
        get
        {
            BubbleWindow? window = _window;
            if (window == null || !window.IsVisible)
                return Rect.Empty;
            return new Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight);
        }
    }

    /// <summary>
    /// Returns "active|" or "inactive|" followed by the composer's current text, or "(closed)" when
    /// there is no composer.
    /// </summary>
    internal string ProbePromptBox
    {
        get
        {
            if (_promptBox != null)
                return (_promptBox.IsActive ? "active|" : "inactive|") + _promptBox.CurrentText;
            return "(closed)";
        }
    }

    /// <summary>
    /// The null-conditional call together with ?? yields Rect.Empty whenever no window exists.
    /// </summary>
    internal Rect ProbeCustomButtonRect => _window?.ProbeCustomButtonRect() ?? Rect.Empty;

    internal Rect ProbeFlyoutRowRect(int index) => _window?.ProbeFlyoutRowRect(index) ?? Rect.Empty;

    /// <summary>
    /// Sends a virtual-key code through the same handler the keyboard hook uses.
    /// </summary>
    internal void ProbeKeyDown(int vk) => OnKeyDown(vk);

    /// <summary>
    /// Exceptions are swallowed, so callers never see a failure from this keep-alive check.
    /// </summary>
    public void EnsureHooksAlive()
    {
        try
        {
            _hook?.EnsureAlive();
            _keyHook?.EnsureAlive();
            _summonHotKey?.EnsureAlive();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns false when no context-menu request arrived; otherwise it logs, hides the bubble at
    /// once and returns true. Callers test this before showing anything.
    /// </summary>
    private bool ContextMenuOpenedDuringCheck(string where)
    {
        if (_contextMenuGen == _checkContextMenuGen)
            return false;
        Diag.Log("[bubble] right-click / menu key during the selection check — dropped before " + where);
        HideBubbleNow();
        return true;
    }

    /// <summary>
    /// Always calls Stop first, so enabling an instance that is already running reinstalls fresh
    /// hooks instead of hitting Start's early return.
    /// </summary>
    public void SetEnabled(bool enabled)
    {
        Stop();
        if (enabled)
            Start();
    }

    /// <summary>
    /// Guarded by _hook: a second call only logs. Setup order is mouse hook, keyboard hook, hotkey,
    /// clipboard watcher, then badge polling.
    /// </summary>
    public void Start()
    {
        if (_hook != null)
        {
            Diag.Log("[bubble] Start: already running");
            return;
        }

        _hook = new LowLevelMouseHook(OnLeftUp, OnButtonDown, OnScroll, OnContextMenuRequested);
        _hook.Start();
        _keyHook = new LowLevelKeyboardHook(OnKeyDown);
        _keyHook.Start();
        // Ctrl+Alt+E summons the bubble.
        _summonHotKey = new LowLevelHotKey(0x45, LowLevelHotKey.Mods.Control | LowLevelHotKey.Mods.Alt,
            () => _dispatcher.BeginInvoke(new Action(Summon)), true);
        // The hotkey callback only posts Summon through BeginInvoke, so Summon runs on the
        // dispatcher thread and not inside the callback.
        _summonHotKey.Start();
        _clipboardWatcher = new ClipboardWatcher();
        StartBadgePoll();
        Diag.Log($"[bubble] Start: mouseHook={_hook.Installed} keyHook={_keyHook.Installed} badge=on (summon Ctrl+Alt+E armed)");
    }

    /// <summary>
    /// Compares against a tick deadline rather than a timer, so nothing has to be cancelled once
    /// the grace period ends.
    /// </summary>
    private bool DismissBlocked() => Environment.TickCount64 < _dismissSuppressedUntilTick;

    /// <summary>
    /// ??= keeps one timer for the object's lifetime. Removing the handler before adding it means
    /// repeated calls leave exactly one OnBadgeTick subscription. Background priority lets input
    /// and rendering run before badge ticks.
    /// </summary>
    private void StartBadgePoll()
    {
        _badgeTimer ??= new DispatcherTimer(DispatcherPriority.Background, _dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(300)
        };
        _badgeTimer.Tick -= OnBadgeTick;
        _badgeTimer.Tick += OnBadgeTick;
        _badgeTimer.Start();
    }

    private bool ClipboardShortcutSuppressed() => Environment.TickCount64 < _clipboardShortcutSuppressUntilTick;

    /// <summary>
    /// Notifies TextInjector only when the shortcut affects the user's clipboard. It then pushes
    /// the deadline forward, stops the pending check and hides the badge. Example: at tick 10 000
    /// the deadline becomes 11 400; a second call at 10 500 moves it to 11 900.
    /// </summary>
    private void SuppressForClipboardShortcut(string label, bool theirClipboardNow = true)
    {
        if (theirClipboardNow)
            TextInjector.NoteUserClipboardKey();
        _clipboardShortcutSuppressUntilTick = Math.Max(_clipboardShortcutSuppressUntilTick,
            Environment.TickCount64 + ClipboardShortcutSuppressMs);
        _checkTimer?.Stop();
        _window?.HideFieldBadge();
        Diag.Log("[bubble] suppress: user " + label);
    }

    /// <summary>
    /// Returns a screen point plus an anchor kind for the badge, or null. Checks run in this order:
    /// surface policy, then spreadsheet cells, Google Sheets and Docs window edges, a plausible
    /// ancestor rectangle, and finally the window corner. Any exception gives null.
    /// </summary>
    private (double, double, FieldBadgeAnchor)? ReadFocusedFieldBadgeInfo()
    {
        try
        {
            string process = ForegroundProcessName();
            AutomationElement focused = AutomationElement.FocusedElement;
            WritingSurfaceDecision decision = EvaluatePassiveBadgeSurface(focused, process, true, true);
            if (!decision.AllowsBadge)
            {
                LogSurfaceDecision("badge/read", decision);
                return null;
            }

            bool spreadsheet = IsSpreadsheetApp(process);
            bool googleDocs = IsGoogleDocsWindow();
            bool googleSheets = IsGoogleSheetsWindow();
            bool docsCanvas = googleDocs && IsGoogleCanvasSurfaceFocus(focused);
            bool sheetsCanvas = googleSheets && IsGoogleCanvasSurfaceFocus(focused);
            bool spreadsheetFocus = (spreadsheet && IsSpreadsheetSurfaceFocus(focused)) || sheetsCanvas;
            bool eligible = focused != null && IsBadgeEligible(focused);
            bool caret = ForegroundHasTextCaret();
            // The badge is shown only when at least one of these signals holds: an eligible
            // element, a text caret, spreadsheet focus or a Docs canvas.
            if (!eligible && !caret && !spreadsheetFocus && !docsCanvas)
                return null;

            IntPtr foreground = GetForegroundWindow();
            WinRect windowRect = default;
            // A window narrower or shorter than 41 pixels counts as no window, so anchors never
            // fall back to a degenerate rectangle.
            bool haveWindow = foreground != IntPtr.Zero && GetWindowRect(foreground, out windowRect)
                && windowRect.Right - windowRect.Left > 40 && windowRect.Bottom - windowRect.Top > 40;

            if (spreadsheet)
            {
                // Switching to another spreadsheet window forgets the old corner, so "hold" never
                // shows the badge at the previous window's cell.
                if (_lastCellHwnd != foreground)
                {
                    _haveLastCellCorner = false;
                    _lastCellHwnd = foreground;
                }

                Rect rect = Rect.Empty;
                ControlType? controlType = null;
                string name = "";
                if (focused != null)
                {
                    try { rect = focused.Current.BoundingRectangle; } catch { rect = Rect.Empty; }
                    try { controlType = focused.Current.ControlType; } catch { }
                    try { name = focused.Current.Name ?? ""; } catch { }
                }

                // Default state string for the diagnostics; the Excel COM branch replaces it
                // through its out parameter.
                string comState = string.Equals(process, "excel", StringComparison.OrdinalIgnoreCase) ? "com=not-read" : "com=not-excel";
                // A focused Edit control is the in-cell editor, and its bottom-right corner
                // anchors the badge.
                if (controlType == ControlType.Edit && IsPlausibleFieldRect(rect, windowRect, haveWindow))
                {
                    RememberSpreadsheetCellCorner(foreground, rect.Right, rect.Bottom);
                    LogSpreadsheetBadgeDiag($"uia-edit {comState} ct={SafeControlTypeName(controlType)} name='{TrimForLog(name)}' rect={FmtRect(rect)}");
                    return (rect.Right, rect.Bottom, FieldBadgeAnchor.FieldCorner);
                }
                if (controlType == ControlType.DataItem && IsPlausibleSpreadsheetCellRect(rect, windowRect, haveWindow))
                {
                    RememberSpreadsheetCellCorner(foreground, rect.Right, rect.Bottom);
                    LogSpreadsheetBadgeDiag($"uia-cell {comState} ct={SafeControlTypeName(controlType)} name='{TrimForLog(name)}' rect={FmtRect(rect)}");
                    return (rect.Right, rect.Bottom, FieldBadgeAnchor.FieldCorner);
                }
                // Reached only when UIA gave neither a usable editor nor a usable cell; Excel's
                // COM object is asked for the active cell instead.
                if (string.Equals(process, "excel", StringComparison.OrdinalIgnoreCase)
                    && TryReadExcelActiveCellRect(windowRect, haveWindow, out Rect cellRect, out comState))
                {
                    RememberSpreadsheetCellCorner(foreground, cellRect.Right, cellRect.Bottom);
                    LogSpreadsheetBadgeDiag("excel-com " + comState + " rect=" + FmtRect(cellRect));
                    return (cellRect.Right, cellRect.Bottom, FieldBadgeAnchor.FieldCorner);
                }

                // When nothing could be read, the last corner remembered for this window keeps the
                // badge in place; without one it goes to the window corner.
                LogSpreadsheetBadgeDiag($"hold {comState} ct={SafeControlTypeName(controlType)} name='{TrimForLog(name)}' rect={FmtRect(rect)}");
                if (_haveLastCellCorner && _lastCellHwnd == foreground)
                    return (_lastCellCornerX, _lastCellCornerY, FieldBadgeAnchor.FieldCorner);
                if (haveWindow)
                    return (windowRect.Right, windowRect.Bottom, FieldBadgeAnchor.WindowCorner);
                return null;
            }

            // Google Sheets has no per-cell rectangle here, so the badge sits at the window's
            // bottom-right corner.
            if (haveWindow && googleSheets && (sheetsCanvas || eligible || caret))
                return (windowRect.Right, windowRect.Bottom, FieldBadgeAnchor.WindowCorner);

            // Places the badge at the right edge, halfway down: with Top 100 and Bottom 900, y =
            // 100 + 800/2 = 500.
            if (haveWindow && googleDocs && (docsCanvas || eligible || caret))
                return (windowRect.Right, windowRect.Top + (windowRect.Bottom - windowRect.Top) / 2d, FieldBadgeAnchor.WindowCenterRight);

            if (focused != null)
            {
                AutomationElement? node = focused;
                // Examines the focused element and up to four ancestors (depth 0–4) and stops at
                // the first plausible field rectangle. A failed parent lookup ends the walk.
                for (int depth = 0; depth < 5 && node != null; depth++)
                {
                    Rect bounds;
                    try { bounds = node.Current.BoundingRectangle; } catch { bounds = Rect.Empty; }
                    if (IsPlausibleFieldRect(bounds, windowRect, haveWindow))
                        return (bounds.Right, bounds.Bottom, FieldBadgeAnchor.FieldCorner);
                    try
                    {
                        node = TreeWalker.ControlViewWalker.GetParent(node);
                    }
                    catch
                    {
                        break;
                    }
                }
            }

            // Last fallback when no rectangle in the walk was plausible.
            if (haveWindow)
                return (windowRect.Right, windowRect.Bottom, FieldBadgeAnchor.WindowCorner);
            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Records the corner together with its window so the "hold" path can reuse it while that
    /// window stays in front.
    /// </summary>
    private void RememberSpreadsheetCellCorner(IntPtr hwnd, double cornerX, double cornerY)
    {
        _lastCellHwnd = hwnd;
        _lastCellCornerX = cornerX;
        _lastCellCornerY = cornerY;
        _haveLastCellCorner = true;
    }

    /// <summary>
    /// Follows the same order as the spreadsheet branch above (Edit, then DataItem, then Excel COM)
    /// but never uses a remembered corner. Any failure gives null.
    /// </summary>
    private Rect? TryReadActiveSpreadsheetCellRect()
    {
        try
        {
            IntPtr foreground = GetForegroundWindow();
            WinRect windowRect = default;
            bool haveWindow = foreground != IntPtr.Zero && GetWindowRect(foreground, out windowRect)
                && windowRect.Right - windowRect.Left > 40 && windowRect.Bottom - windowRect.Top > 40;
            AutomationElement focused = AutomationElement.FocusedElement;
            if (focused != null)
            {
                Rect rect;
                ControlType? controlType = null;
                try { rect = focused.Current.BoundingRectangle; } catch { rect = Rect.Empty; }
                try { controlType = focused.Current.ControlType; } catch { }
                if (controlType == ControlType.Edit && IsPlausibleFieldRect(rect, windowRect, haveWindow))
                    return rect;
                if (controlType == ControlType.DataItem && IsPlausibleSpreadsheetCellRect(rect, windowRect, haveWindow))
                    return rect;
            }
            if (string.Equals(ForegroundProcessName(), "excel", StringComparison.OrdinalIgnoreCase)
                && TryReadExcelActiveCellRect(windowRect, haveWindow, out Rect cellRect, out _))
                return cellRect;
        }
        catch
        {
        }
        return null;
    }

    /// <summary>
    /// In Excel, the selection's cell count decides. If that read fails, or the app is not Excel, a
    /// tab in the captured text means several columns were copied: "a\tb" gives true, while null or
    /// "ab" gives false.
    /// </summary>
    private static bool SpreadsheetSelectionIsMultiCell(string capturedText)
    {
        if (string.Equals(ForegroundProcessName(), "excel", StringComparison.OrdinalIgnoreCase)
            && TryReadExcelSelectionCellCount(out long count))
            return count > 1;
        return capturedText != null && capturedText.Contains('\t');
    }

    /// <summary>
    /// Reads Application.Selection.Cells.Count through late binding. Returns true only for a count
    /// above zero; otherwise it returns false with count left at zero unless the read itself
    /// succeeded.
    /// </summary>
    private static bool TryReadExcelSelectionCellCount(out long count)
    {
        count = 0;
        object? excel = null;
        object? selection = null;
        object? cells = null;
        // The result decides whether finally calls CoUninitialize, keeping each initialization
        // paired with exactly one uninitialization.
        bool comInitialized = InitializeComForThread();
        try
        {
            excel = GetActiveComObject("Excel.Application");
            if (excel == null)
                return false;
            selection = ((dynamic)excel).Selection;
            if (selection == null)
                return false;
            cells = ((dynamic)selection).Cells;
            if (cells == null)
                return false;
            count = Convert.ToInt64(((dynamic)cells).Count);
            // A count of zero returns false even though the read succeeded.
            return count > 0;
        }
        catch
        {
            return false;
        }
        finally
        {
            // Releases run in reverse order of acquisition (cells, selection, application) before
            // COM is uninitialized.
            ReleaseComObject(cells);
            ReleaseComObject(selection);
            ReleaseComObject(excel);
            if (comInitialized)
                CoUninitialize();
        }
    }
}
