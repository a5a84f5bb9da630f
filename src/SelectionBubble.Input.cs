using System.Runtime.InteropServices;
using System.Windows.Automation;
using System.Windows.Automation.Text;
using System.Windows.Threading;
using CalbeRen.Core.Abstractions;
using CalbeRen.Platform;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;

namespace CalbeRen.App;

/// <summary>
/// The "Edit this selection" bubble: a small, unfocused overlay that appears
/// by the cursor when the user ends an **intentional** text selection
/// (mouse-up after a drag or double/triple click, a Shift/Ctrl navigation
/// key, or Ctrl+A) inside a writable text box. Bare clicks never trigger it.
/// The captured selection is handed to the transform pipeline and the edited
/// text is swapped back in place.
/// </summary>
public sealed partial class SelectionBubble : IDisposable
{
    // ── hook-free COM activation ─────────────────────────────────────────────
    //
    // Running Office instances are looked up by hand: CLSIDFromProgIDEx (with
    // CLSIDFromProgID as the fallback) resolves the class id, then
    // GetActiveObject returns the running instance.

    /// <summary>
    /// Initializes COM (multithreaded) on the calling thread. Returns whether
    /// the call succeeded (S_OK or S_FALSE); never throws.
    /// </summary>
    private static bool InitializeComForThread()
    {
        // CoInitializeEx returns an HRESULT; any non-negative value (S_OK, or S_FALSE when COM is
        // already initialized on this thread) counts as success, and a failed or missing native
        // call reports false instead of throwing.
        try { return CoInitializeEx(nint.Zero, COINIT_MULTITHREADED) >= 0; } // S_OK or S_FALSE
        catch { return false; }
    }

    /// <summary>
    /// Hook-free drop-in for <c>Marshal.GetActiveObject</c>. Returns the
    /// running Office instance to bind on, or null — never throws.
    /// </summary>
    private static object GetActiveComObject(string progId)
    {
        try
        {
            Guid clsid;
            // If the Ex variant fails or is unavailable, the plain lookup fills the same class id;
            // a failure there falls through to the outer catch and yields null.
            try { CLSIDFromProgIDEx(progId, out clsid); }
            catch { CLSIDFromProgID(progId, out clsid); }
            // A failing lookup or no running instance ends in the outer catch, so callers only
            // ever see an object or null.
            NativeGetActiveObject(ref clsid, nint.Zero, out var obj);
            return obj;
        }
        catch { return null; }
    }

    private static void ReleaseComObject(object obj)
    {
        try
        {
            // Non-COM objects and null are skipped, and a failing release is swallowed so cleanup
            // never throws.
            if (obj != null && Marshal.IsComObject(obj)) Marshal.ReleaseComObject(obj);
        }
        catch { }
    }

    /// <summary>
    /// Whether a UIA bounding rect actually corresponds to the control that
    /// received the click. PDF.js viewers and some canvas apps report their
    /// whole page here, which would put the bubble mid-document.
    /// </summary>
    private static bool IsPlausibleFieldRect(Rect rect, WinRect win, bool haveWin)
    {
        // Rejects empty, tiny (18x8 or smaller) and absurdly large rects before any window
        // comparison, because those cannot anchor a bubble.
        if (rect.IsEmpty || rect.Width <= 18 || rect.Height <= 8
            || rect.Width >= 100000 || rect.Height >= 100000)
            return false;
        // Without a window rect only the size checks apply, so any rect that passes them is
        // accepted.
        if (!haveWin)
            return true;
        double winW = win.Right - win.Left, winH = win.Bottom - win.Top;
        // A thin full-width strip at the very top edge is chrome (a toolbar), not text
        double chromeLimit = win.Top + Math.Min(150, winH * 0.2);
        // Example: in a 1000px-tall window whose top is 0, the limit is min(150, 200) = 150, so a
        // strip ending at or above y=150, wider than half the window and under 64px tall, is
        // rejected.
        if (rect.Bottom <= chromeLimit && rect.Width > winW * 0.5 && rect.Height < 64)
            return false;
        // Nearly the whole window usually means "the document", i.e. not a field
        if (rect.Width > winW * 0.92 && rect.Height > winH * 0.85)
            return false;
        return true;
    }

    /// <summary>
    /// Rect sanity used for spreadsheet cell anchors — additionally rejects
    /// rects outside the window, document-sized padded cells, and cells taller
    /// than max(260px, 45% of the window).
    /// </summary>
    private static bool IsPlausibleSpreadsheetCellRect(Rect rect, WinRect win, bool haveWin)
    {
        if (!IsPlausibleFieldRect(rect, win, haveWin)) return false;
        if (!haveWin) return true;

        double winW = win.Right - win.Left, winH = win.Bottom - win.Top;
        // A cell rect that only touches or lies fully outside the window bounds cannot be a
        // visible anchor.
        if (rect.Right <= win.Left || rect.Left >= win.Right
            || rect.Bottom <= win.Top || rect.Top >= win.Bottom)
            return false;
        // Excel's padded document-sized cell rectangles are not user anchors.
        if (rect.Width > Math.Max(700, winW * 0.8) && rect.Height > 90) return false;
        // Example: in a 1000px-tall window the cap is max(260, 450) = 450px; in a 400px window it
        // stays at 260px.
        if (rect.Height > Math.Max(260, winH * 0.45)) return false;
        return true;
    }

    /// <summary>
    /// Whether the focused element looks like a spreadsheet/grid surface: a
    /// data item, grid or table, or a pane/custom/document element whose name,
    /// id, class or type mentions a worksheet, sheet, grid or cell.
    /// </summary>
    private static bool IsSpreadsheetSurfaceFocus(AutomationElement element)
    {
        if (element == null) return false;
        try
        {
            // Each Current property read crosses into the target process and may throw, so every
            // read stays inside the try and a failure answers false.
            var cur = element.Current;
            var ct = cur.ControlType;
            if (ct == ControlType.DataItem || ct == ControlType.DataGrid || ct == ControlType.Table) return true;
            // Only pane, custom and document elements get the name-based test; any other control
            // type is not a spreadsheet surface.
            if (ct != ControlType.Pane && ct != ControlType.Custom && ct != ControlType.Document) return false;
            // Matching runs across name, id, class and localized type together, so a term in any
            // one of them is enough.
            string meta = $"{cur.Name} {cur.AutomationId} {cur.ClassName} {cur.LocalizedControlType}";
            return new[] { "worksheet", "sheet", "grid", "cell", "excel7" }
                .Any(term => meta.Contains(term, StringComparison.OrdinalIgnoreCase));
        }
        catch { return false; }
    }

    /// <summary>
    /// Whether the focused element is a canvas-style surface (document, pane,
    /// custom, data item, grid or table) rather than an edit control.
    /// </summary>
    private static bool IsGoogleCanvasSurfaceFocus(AutomationElement element)
    {
        if (element == null) return false;
        try
        {
            var ct = element.Current.ControlType;
            // Sheets' formula bar Edit must still use text range scoping.
            if (ct == ControlType.Edit) return false;
            return ct == ControlType.Document || ct == ControlType.Pane || ct == ControlType.Custom
                || ct == ControlType.DataItem || ct == ControlType.DataGrid || ct == ControlType.Table;
        }
        catch { return false; }
    }

    // ── in-place badge diagnostics ───────────────────────────────────────────
    //
    // These lines say WHY a spreadsheet badge was refused; the same message is
    // logged at most once every 5 seconds so polling doesn't flood the log.

    private void LogSpreadsheetBadgeDiag(string message)
    {
        long now = Environment.TickCount64;
        // Only an identical repeated message is throttled; a different message is logged at once
        // and restarts the 5-second window.
        if (message == _lastSpreadsheetBadgeDiag
            && now - _lastSpreadsheetBadgeDiagAtTick < 5000)
            return;
        _lastSpreadsheetBadgeDiag = message;
        _lastSpreadsheetBadgeDiagAtTick = now;
        Diag.Log("[bubble/diag] spreadsheet badge: " + message);
    }

    private static string FmtRect(Rect rect) => rect.IsEmpty
        ? "empty"
        : $"{rect.Left:F0},{rect.Top:F0},{rect.Width:F0}x{rect.Height:F0}";

    /// <summary>
    /// Callers must pass a non-null value, because Length is read directly.
    /// </summary>
    private static string TrimForLog(string value) => value.Length > 40
        ? value.Substring(0, 40)
        : value;

    private static string SafeControlTypeName(ControlType controlType)
        => controlType?.ProgrammaticName ?? "?";

    /// <summary>
    /// Whether this focused element supports an in-place badge that is
    /// meant for editing. Regular-selection capture is narrower and is handled
    /// by <see cref="AutomationSelectionIsEditable"/> after a range exists.
    /// </summary>
    private static bool IsBadgeEligible(AutomationElement focused)
    {
        try
        {
            // The block check runs first, so a blocked field never gets a badge even if it is
            // editable.
            if (WritingSupportIsBlocked(focused)) return false;
            if (IsEditableAutomationContext(focused))
                return LooksLikeProseWritingSurface(focused);
            // A text pattern alone isn't enough: the element must not report read-only, and the
            // foreground must show a text caret.
            if (focused.TryGetCurrentPattern(TextPattern.Pattern, out var patternObj)
                && !ValuePatternSaysReadOnly(focused) && ForegroundHasTextCaret())
                return LooksLikeProseWritingSurface(focused);
            if (ValuePatternSaysWritable(focused))      // e.g. ChatGPT's ProseMirror input
                return LooksLikeProseWritingSurface(focused);
            // Spreadsheet cells show up as DataItem elements.
            if (focused.Current.ControlType == ControlType.DataItem && IsSpreadsheetForeground())
                return true;
        }
        catch { }
        // Any UIA failure in the checks above counts as not eligible.
        return false;
    }

    /// <summary>Desktop spreadsheet app in the foreground (process allowlist).</summary>
    private static bool IsSpreadsheetForeground() => IsSpreadsheetApp(ForegroundProcessName());
    private static bool IsSpreadsheetApp(string processName)
        => SpreadsheetApps.Contains(processName);

    /// <summary>Desktop spreadsheet OR Google Sheets tab.</summary>
    private static bool IsSpreadsheetCellSurface()
        => IsSpreadsheetForeground() || IsGoogleSheetsWindow();

    /// <summary>Any browser process in the foreground.</summary>
    private static bool IsBrowser() => IsBrowserProcess(ForegroundProcessName());
    private static bool IsBrowserProcess(string processName)
        => Browsers.Contains(processName);

    /// <summary>
    /// Whether the foreground window title names a document, mail or notes
    /// app (Google Docs, Gmail, Outlook, Notion, Office and similar).
    /// </summary>
    private static bool IsDocumentOrEmailWeb()
    {
        var title = ForegroundWindowTitle();
        foreach (var marker in new[]
        {
            "Google Docs", "Google Sheets", "Google Slides", "Gmail", "Outlook",
            "Proton Mail", "Notion", "Confluence", "Overleaf", "Word", "Excel",
            "PowerPoint", "OneNote", "Google Keep",
        })
        {
            if (title.Contains(marker, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Whole-field grab is offered for apps on the whole-field list and for
    /// browser pages that aren't document or mail apps.
    /// </summary>
    private static bool IsWholeFieldTarget()
        => WholeFieldApps.Contains(ForegroundProcessName())
            || (IsBrowser() && !IsDocumentOrEmailWeb());

    /// <summary>
    /// Captures the text the badge will edit: the current selection (UIA, then
    /// clipboard), else a whole-field Ctrl+A grab in message fields, else the
    /// current paragraph. Returns false and shows an error when nothing usable
    /// was found.
    /// </summary>
    private async Task<bool> CaptureForBadgeAsync()
    {
        if (_busy) return false;
        var badgeTarget = _injector.CurrentTarget();
        // Every capture re-evaluates from scratch — a stale whole-field flag
        // from a previous click would misroute the read/write afterwards.
        _wholeFieldCapture = false;
        if (ClipboardShortcutSuppressed()) return false;

        // UIA on another app's selection can stall for seconds — run off
        // the hook thread with a timeout; never aborts the whole capture.
        try
        {
            // On timeout the result is false, which lets capture continue; an exception is
            // swallowed for the same reason.
            bool blocked = await RunOffThreadWithTimeoutAsync(
                () => WritingSupportIsBlocked(AutomationElement.FocusedElement),
                UiaReadTimeoutMs,
                false).ConfigureAwait(true);
            if (blocked)
            {
                _window?.SetError("Not available here.");
                return false;
            }
        }
        catch { }

        string text = await CaptureCurrentSelectionAsync().ConfigureAwait(true);

        if (string.IsNullOrWhiteSpace(text) && IsWholeFieldTarget())
        {
            // Nothing selected in a message field: grab the whole field, and
            // collapse our own selection again if the grab is rejected.
            if (ClipboardShortcutSuppressed()) return false;
            // Select-all changes the user's selection in the target, so a rejected grab has to
            // undo it below.
            bool selected = await _injector.SelectAllAsync(badgeTarget).ConfigureAwait(true);
            string whole = selected
                ? await _injector.CopySelectionAsync().ConfigureAwait(true)
                : null;
            // Whole-field grabs over 2000 characters are rejected, like oversized paragraphs.
            if (!string.IsNullOrWhiteSpace(whole) && whole.Length <= WholeFieldCharCap)
            {
                text = whole;
                // The whole-field text came from the clipboard, so there is no UIA range to write
                // back through.
                _scopeRange = null;
                _wholeFieldCapture = true;
                Diag.Log($"[bubble] badge: grabbed whole message field len={whole.Length}");
            }
            else if (selected)
            {
                Diag.Log("[bubble] badge: whole-field grab rejected — collapsing the selection we made");
                try { await _injector.CollapseSelectionAsync().ConfigureAwait(true); } catch { }
            }
        }

        // Paragraph fallback: still no text, so select the paragraph around
        // the caret. SelectCurrentParagraph rejects canvas/read-only anchors
        // and paragraphs over 2000 characters.
        if (string.IsNullOrWhiteSpace(text))
        {
            // A timed-out paragraph lookup yields null and leaves the text empty.
            var scoped = await RunOffThreadWithTimeoutAsync(
                    SelectCurrentParagraph,
                    UiaReadTimeoutMs,
                    null).ConfigureAwait(true);
            if (scoped != null)
            {
                text = scoped.Text;
                _scopeRange = scoped.Range;
            }
        }

        // The selection and clipboard paths have no 2000-character limit, so the overall ceiling
        // here is 4000.
        if (string.IsNullOrWhiteSpace(text) || text.Length > 4000)
        {
            _window?.SetError("Select some text to edit.");
            return false;
        }

        _capturedText = text;
        _capturedTarget = badgeTarget;
        // A fresh capture always clears the Excel-specific capture modes so they can't leak into
        // this edit.
        _deferredExcelCapture = false;
        _excelEditorCapture = false;
        // Remember which app this was captured in.
        _capturedApp = ForegroundProcessName();
        return true;
    }

    /// <summary>
    /// Narrow paragraph fallback for the capture path: the current paragraph
    /// as a scoped range, or null — whole-document attributions (canvas apps)
    /// and read-only/huge paragraphs are rejected the same way as selections.
    /// </summary>
    private SelectionCapture SelectCurrentParagraph()
    {
        // Canvas web documents attribute the whole document to one range, so no paragraph can be
        // scoped there.
        if (IsCanvasWebDoc()) return null;
        GetCursorPos(out var pt);
        foreach (var element in AutomationCandidates(
            pt,
            SelectionTrigger.Summon,
            allowAncestors: ForegroundShowsOwnSelectionUi()))
        {
            // One blocked candidate ends the whole search instead of moving on to the next
            // candidate.
            if (WritingSupportIsBlocked(element)) return null;
            if (!TryTextPattern(element, out var pattern)) continue;
            TextPatternRange[] ranges;
            try { ranges = pattern.GetSelection(); }
            catch { continue; }
            if (ranges == null || ranges.Length == 0) continue;
            TextPatternRange scoped;
            try
            {
                // The clone is expanded instead of the live selection range.
                scoped = ranges[0].Clone();
                scoped.ExpandToEnclosingUnit(TextUnit.Paragraph);
            }
            catch { continue; }
            string text;
            // Reading one character past the limit shows overflow without pulling the whole
            // document.
            try { text = scoped.GetText(ParagraphCharCap + 1); }
            catch { continue; }
            if (string.IsNullOrWhiteSpace(text)) continue;
            // An oversized paragraph stops the search rather than trying other candidates.
            if (text.Length > ParagraphCharCap) return null;
            var scopedReadOnly = TryGetReadOnlyAttribute(scoped);
            // Only an explicit read-only answer rejects; an unknown (null) value is passed on to
            // the editability check.
            if (scopedReadOnly == true) return null;
            var scopedElement = TryGetEnclosingElement(scoped);
            if (!AutomationSelectionIsEditable(
                element,
                scopedElement,
                scopedReadOnly,
                pt,
                SelectionTrigger.Summon))
            {
                continue;
            }
            // Selecting the paragraph in the target lets the edit replace it later; if selection
            // fails, the range is still returned.
            try { scoped.Select(); } catch { }
            Diag.Log($"[bubble] badge: scoped to current paragraph len={text.Length}");
            return new SelectionCapture(text, null, default, scoped);
        }
        return null;
    }

    private async Task<string> CaptureCurrentSelectionAsync()
    {
        _scopeRange = null;
        if (ClipboardShortcutSuppressed()) return "";

        // Canvas web documents go straight to the clipboard copy, since their UIA read isn't used.
        if (!IsCanvasWebDoc())   // canvas web docs: skip the UIA read
        {
            var capture = await RunOffThreadWithTimeoutAsync(
                TryReadFocusedSelectionUia,
                UiaReadTimeoutMs,
                null).ConfigureAwait(true);
            if (capture != null && !string.IsNullOrWhiteSpace(capture.Text))
            {
                // A UIA capture keeps its range so the edit can be written back through it.
                _scopeRange = capture.Range;
                return capture.Text; // clipboard untouched
            }
        }

        // UIA found nothing — fall back to copying the selection via the clipboard.
        try
        {
            // The suppression is checked again because the UIA read may have taken until the
            // timeout.
            if (ClipboardShortcutSuppressed()) return "";
            string copied = await _injector.CopySelectionAsync().ConfigureAwait(true);
            if (!string.IsNullOrWhiteSpace(copied))
            {
                _scopeRange = null; // clipboard capture: no UIA range to replace
                return copied;
            }
        }
        catch { }
        return "";
    }

    /// <summary>
    /// Attempts to read the focused element's current selection via UI
    /// Automation, without touching the clipboard. Returns null for blocked
    /// (e.g. password) fields or when nothing is selected.
    /// </summary>
    private SelectionCapture TryReadFocusedSelectionUia()
    {
        try
        {
            var focused = AutomationElement.FocusedElement;
            // A blocked field returns null before any selection text is read.
            if (WritingSupportIsBlocked(focused)) return null;   // password fields never
            if (focused != null && TryGetSelectedText(focused, out var text, out _, out _, out _, out var scoped)
                && !string.IsNullOrWhiteSpace(text))
            {
                return new SelectionCapture(text, null, default, scoped);
            }
        }
        catch { }
        return null;
    }

    // ── hotkey / hook event handlers ──────────────────────────────────────────

    /// <summary>
    /// Summon hotkey: checks the current selection on demand.
    /// </summary>
    private void Summon()
    {
        Diag.Log($"[bubble] summon hotkey fired (hookNull={_hook == null} busy={_busy})");
        // Without the mouse hook the bubble isn't running, and while busy a rewrite owns the
        // bubble.
        if (_hook == null || _busy) return;
        ScheduleCheck(SelectionTrigger.Summon);
    }

    /// <summary>
    /// Test entry point: pops the bubble with stand-in text so the UI can be
    /// exercised without a real selection. The bubble stays pinned for
    /// 8 seconds, then hides.
    /// </summary>
    public void Test()
    {
        if (_busy) return;
        // The window is created lazily with the same callbacks as the normal path.
        if (_window == null)
            _window = new BubbleWindow(
                OnAction,
                MuteCurrentContext,
                () => GetCustomPrompts(),
                OnCustomPrompt,
                OpenPromptBox);
        _capturedText = "this is a quick test of the dictext edit bubble";
        _deferredExcelCapture = false;
        _excelEditorCapture = false;
        _testPinned = true;
        _window.ShowTest();
        // Unpin and hide after 8 seconds.
        var clearTimer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher)
        {
            Interval = TimeSpan.FromSeconds(8),
        };
        clearTimer.Tick += (_, _) =>
        {
            // Stopping first makes the timer fire only once.
            clearTimer.Stop();
            _testPinned = false;
            _window?.HideBubble();
        };
        clearTimer.Start();
    }

    private void OnScroll()
    {
        // Read-only icon: scroll/repaint will move the selection — dismiss.
        if (_window is not { IsReadOnlyIcon: true }) return;
        // A scroll with the cursor over the bubble doesn't dismiss it.
        if (CursorOverBubble()) return;
        // The hide runs through the application dispatcher, not on the hook callback thread.
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(HideBubbleNow));
    }

    /// <summary>
    /// The mouse button-up half of selection detection. Records the release
    /// point and classifies it against the matching button-down. Only
    /// releases that look like a selection gesture (drag or double/triple
    /// click) are passed on; Press already dismisses on any other click.
    /// </summary>
    private void OnLeftUp()
    {
        // Releases over the bubble are its own button clicks, not text selections.
        if (CursorOverBubble()) return;                    // Edit/✕ live inside the bubble window
        if (ClipboardShortcutSuppressed()) return;

        GetCursorPos(out var pt);
        long t = Environment.TickCount64;
        long sinceLastClick = t - _lastClickTick;
        bool dragged = Math.Abs(pt.X - _mouseDownPoint.X) >= MouseSelectionDragX
            || Math.Abs(pt.Y - _mouseDownPoint.Y) >= MouseSelectionDragY;
        // A repeat click is one within 500ms and 8px of the previous release; each such release
        // extends the click run.
        bool repeatClick = t - _lastClickTick <= DoubleClickMs
            && Math.Abs(pt.X - _lastClickPoint.X) <= DoubleClickPx
            && (Math.Abs(pt.Y - _lastClickPoint.Y) <= DoubleClickPx);

        // A drag or a repeated click (double/triple) is a likely selection gesture.
        _lastMouseSelectionLikely = dragged || repeatClick;
        // A non-repeat release resets the run to 1, so a double click counts 2 and a triple click
        // 3.
        _clickRun = repeatClick ? _clickRun + 1 : 1;
        _lastMouseDragged = dragged;

        // The release is recorded even for plain clicks, so the next release can be judged as a
        // repeat of it.
        _lastClickTick = t;
        _lastClickPoint = pt;
        if (!_lastMouseSelectionLikely)
        {
            // Log plain clicks (throttled) so failed drag detection shows up.
            if (t - _lastPlainClickLogTick > 2000)
            {
                _lastPlainClickLogTick = t;
                Diag.Log($"[bubble] click ignored: moved {Math.Abs(pt.X - _mouseDownPoint.X)}x{Math.Abs(pt.Y - _mouseDownPoint.Y)}px " +
                    $"(drag needs {MouseSelectionDragX}x{MouseSelectionDragY}), {sinceLastClick}ms since the last click");
            }
            return;
        }

        // prompt-box interlock: while the compose window is open a click
        // inside it is "selection-likely"; a new check must not close the
        // window holding the user's unsent message.
        if (_promptBox != null) return;

        // Don't dismiss on the mouse-up itself — the double/triple-click's
        // intended selection is often only created on button-UP, not on
        // button-down. The previous badge stays put until the debounced
        // recheck below replaces or clears it.
        Diag.Log($"[bubble] mouse left-up selection-likely drag={dragged} double={repeatClick}");
        // Each selection-likely release restarts the 180ms debounce, so a triple click leads to a
        // single check.
        ScheduleCheck(SelectionTrigger.Mouse);
    }

    private void OnButtonDown()
    {
        // prompt-box interlock (see OnLeftUp): only a bubble-window click
        // may end the compose window.
        if (_promptBox != null) return;
        if (CursorOverBubble()) return;   // let clicks on the bubble itself reach its buttons
        // Sample the foreground focus class before any other work.
        _pressFocusClass = ForegroundFocusClass();
        // In blocked contexts the press doesn't dismiss, and the down point isn't updated either.
        if (DismissBlocked()) return;     // blocked contexts aren't dismissed by a click
        // Recorded before any return below, so OnLeftUp can measure a drag from this point.
        GetCursorPos(out _mouseDownPoint);
        if (_window is { IsFieldBadge: true })
        {
            // The advisory badge stays visible; a press outside the window
            // only collapses it.
            _window.CollapseFieldBadge();
            return;
        }
        // Every left-button-down dismisses the current badge: clicking
        // somewhere else starts a NEW selection, and the stale badge must not
        // linger while the recheck is still debouncing. This click only
        // RECORDS its position — the button-UP half (OnLeftUp) decides whether
        // anything was selected and kicks off the debounced recheck.
        HideBubbleNow();
    }

    /// <summary>
    /// A context-menu request (right-click, the menu key or Shift+F10) signals
    /// that the current selection is gone: cancels any pending check and hides
    /// the bubble, unless it is a field badge.
    /// </summary>
    private void OnContextMenuRequested()
    {
        if (_promptBox != null) return;
        if (CursorOverBubble()) return;
        // Bumping the generation marks any check already in flight as stale.
        _contextMenuGen++;
        _checkTimer?.Stop();
        // The pending timer and recheck are cancelled even when a field badge is kept.
        _recheckPending = false;
        if (_window is { IsFieldBadge: true }) return;
        HideBubbleNow();
    }

    /// <summary>
    /// A Shift/Ctrl navigation key or Ctrl+A can finish a selection with no
    /// mouse-up at all (e.g. Ctrl+Shift+Left) — without watching for it, a
    /// selection made by pure keyboard wouldn't produce a badge until the next
    /// unrelated left-click. Any other ordinary key ends the gesture and
    /// dismisses the bubble.
    /// </summary>
    private void OnKeyDown(int vk)
    {
        // Only an active prompt box absorbs keys; one that is open but inactive doesn't.
        if (_promptBox is { IsActive: true }) return;   // typing in our own window
        // The high bit of GetAsyncKeyState shows whether the key is down right now.
        bool shiftDown = (GetAsyncKeyState(0x10) & 0x8000) != 0;
        bool ctrlDown = (GetAsyncKeyState(0x11) & 0x8000) != 0;

        // Clipboard shortcuts (copy/cut and paste) are handed to the
        // clipboard-shortcut suppression instead of being treated as a
        // selection change.
        bool clipboardShortcut =
            ctrlDown && (vk == 0x43 || vk == 0x58 || vk == 0x2D);              // C X Ins
        // Ctrl+V and Shift+Insert are passed as non-copy shortcuts (false) to the suppression.
        bool pasteShortcut =
            (ctrlDown && vk == 0x56)                                            // Ctrl+V
            || (shiftDown && vk == 0x2D);                                       // Shift+Insert
        if (clipboardShortcut || pasteShortcut)
        {
            // Ctrl+Insert reaches the default arm, and the ctrlDown test there tells it apart from
            // Shift+Insert.
            string combo = vk switch
            {
                0x43 => "Ctrl+C",
                0x58 => "Ctrl+X",
                0x56 => "Ctrl+V",
                _ => ctrlDown ? "Ctrl+Insert" : "Shift+Insert",
            };
            SuppressForClipboardShortcut(combo, clipboardShortcut);
            return;
        }

        bool isNavCombo =
            (shiftDown && NavKeys.Contains(vk))   // shift+arrow/home/end, etc.
            || (ctrlDown && vk == 0x41);          // Ctrl+A (select all)
        if (isNavCombo)
        {
            Diag.Log($"[bubble] keyboard selection gesture (vk=0x{vk:X2})");
            ScheduleCheck(SelectionTrigger.Keyboard);
            return;
        }

        // Lone modifier presses aren't themselves a selection change — only
        // act on an actual selection-CHANGING key (a real key while shift/
        // ctrl is held), not on the shift going down by itself.
        bool isModifierOnly = vk is 0x10 or 0x11 or 0x12 or 0x14 or 0x5B or 0x5C; // shift/ctrl/alt/capslock/win
        // A lone modifier returns before the dismiss path, so pressing Shift to start a keyboard
        // selection keeps the bubble.
        if (isModifierOnly) return;
        // Keyboard context-menu request.
        if (vk == 0x5D || (shiftDown && vk == 0x79))   // AppKey or Shift+F10
        {
            OnContextMenuRequested();
            return;
        }

        // Ctrl+A is handled as a keyboard selection gesture in the isNavCombo
        // block above. Every other Ctrl-held key here is a text-manipulation
        // shortcut (Ctrl+Backspace/Delete/Left/Right) and doesn't dismiss.
        if (ctrlDown) return;

        // Keys only dismiss a visible bubble, and never in a blocked context.
        if (_window is { IsVisible: true } && !DismissBlocked())
        {
            Diag.Log($"[bubble] key ended the selection (vk=0x{vk:X2}) — dismissing");
            HideBubbleNow();
        }
    }

    private void HideBubbleNow()
    {
        // An in-flight rewrite must own the bubble's hide — a stray key/scroll
        // from the user would otherwise yank it out from under an active edit.
        if (_busy || _testPinned) return;
        ClosePromptBox();
        // The captured text is cleared together with the hide, so a later action can't reuse the
        // old selection.
        _capturedText = "";
        _deferredExcelCapture = false;
        _window?.HideBubble();
    }

    private bool CursorOverBubble()
    {
        // With no window there is nothing to hit-test against.
        if (_window == null) return false;
        GetCursorPos(out var p);
        return _window.HitTestScreen(p.X, p.Y);
    }

    public void Stop()
    {
        ClosePromptBox();
        // Hooks are disposed and nulled first, so Summon and later events find no hook and stop.
        _hook?.Dispose(); _hook = null;
        _keyHook?.Dispose(); _keyHook = null;
        _summonHotKey?.Dispose(); _summonHotKey = null;
        _clipboardWatcher = null;
        _checkTimer?.Stop();
        _badgeTimer?.Stop();
        // Busy is forced off so a stop in the middle of a rewrite doesn't leave the bubble locked.
        _busy = false;
        _window?.HideBubble();
    }

    // ── capture + show ────────────────────────────────────────────────────────

    private void ScheduleCheck(SelectionTrigger trigger)
    {
        if (ClipboardShortcutSuppressed()) return;

        // Debounce: the check runs 180ms after the last gesture.
        _checkTimer ??= new DispatcherTimer(DispatcherPriority.Background, _dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(180),
        };
        // Stopping and restarting resets the 180ms interval, so only the last gesture's trigger is
        // checked.
        _checkTimer.Stop();
        // Removing the handler before adding it keeps exactly one subscription across repeated
        // calls.
        _checkTimer.Tick -= OnCheckTick;
        _checkTimer.Tick += OnCheckTick;
        _pendingTrigger = trigger;
        _checkTimer.Start();
    }

    /// <summary>Like RunOffThreadTimedAsync but returns only the work result.</summary>
    private static async Task<T> RunOffThreadWithTimeoutAsync<T>(
        Func<T> work, int timeoutMs, T onTimeout = default!)
    {
        // Without a captured context, the continuation may run on a pool thread; callers resume
        // their own context through their own await.
        var result = await RunOffThreadTimedAsync(work, timeoutMs, onTimeout).ConfigureAwait(false);
        return result.Item1;
    }
}
