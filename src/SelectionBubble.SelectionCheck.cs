using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using CalbeRen.Core;
using CalbeRen.Core.Abstractions;
using CalbeRen.Core.Text;
using CalbeRen.Platform;

namespace CalbeRen.App;

/// <summary>
/// DicText's bubble: select text in an edit field → a small UI appears near
/// the mouse with its action buttons; the result replaces the selection.
/// Text is captured via UIA, with a clipboard fallback; pasting uses the
/// existing clipboard-preserving inserter.
/// </summary>
public sealed partial class SelectionBubble : IDisposable
{
    /// <summary>
    /// Runs on the UI thread (every await resumes there via ConfigureAwait(true)), so the
    /// _busy/_checkBusy flags need no locking. The timer is stopped first so one selection produces
    /// one check.
    /// </summary>
    private async void OnCheckTick(object? sender, EventArgs e)
    {
        _checkTimer?.Stop();
        Diag.Log($"[bubble] checkTick (busy={_busy})");
        if (_busy) return;                       // an action is in flight — don't fight it
        // One check at a time. A new selection arriving mid-check queues a
        // re-check instead of overlapping — overlapping checks read the
        // clipboard at the same instant and once pasted one selection's text
        // into another field.
        if (_checkBusy) { _recheckPending = true; Diag.Log("[bubble] a new selection arrived mid-check — queued a re-check"); return; }
        // The user's own clipboard shortcut just happened (Ctrl+C…): the
        // globe's silent copy would scribble over what they copied. It's
        // off-limits until they next act with us.
        if (ClipboardShortcutSuppressed()) { Diag.Log("[bubble] skip: user clipboard shortcut"); return; }
        _checkBusy = true;
        // Snapshot of the context-menu generation; ContextMenuOpenedDuringCheck compares against
        // it so a menu opened while this check awaited wins over showing anything.
        _checkContextMenuGen = _contextMenuGen;
        try
        {
            GetCursorPos(out var pt);
            var captureTarget = _injector.CurrentTarget();
            var trigger = _pendingTrigger;
            var surface = await EvaluateSelectionSurfaceAsync(pt, trigger).ConfigureAwait(true);
            // Kept even when the surface refuses the selection, so muting from whatever appears
            // next targets this context.
            _capturedMuteKey = surface.MuteKey;
            if (!surface.AllowsSelection)
            {
                // A muted context or a console never gets the read-only globe; otherwise the globe
                // is offered only when the reading list allows it and the selection is not in
                // something editable.
                bool readTranslate = !surface.Reason.StartsWith("muted", StringComparison.Ordinal)
                    && surface.Reason != "foreground is console"
                    && await ReadTranslateAllowedAsync().ConfigureAwait(true)
                    && !await SelectionIsInEditableAsync(pt).ConfigureAwait(true);
                if (readTranslate)
                {
                    if (ContextMenuOpenedDuringCheck("the globe")) return;
                    ShowReadOnlyTranslateIcon(pt);
                    return;
                }
                LogSurfaceDecision("selection", surface);
                HideBubbleNow();
                return;
            }
            if (_hook is null) return;
            // Excel selections are not captured now: the text is read when the bubble is clicked
            // (see ShowDeferredExcelBubble). A Summon trigger skips this and captures immediately.
            if (trigger != SelectionTrigger.Summon && ForegroundProcessName() == "excel")
            {
                if (ContextMenuOpenedDuringCheck("the Excel bubble")) return;
                ShowDeferredExcelBubble(pt, trigger);
                return;
            }
            Diag.Log($"[bubble] capturing selection ({surface.MuteKey}) via UIA trigger={trigger} surface={surface.Access} reason={surface.Reason}");
            // A deliberate selection checks whether it sits in something we can
            // edit. A context-menu hotkey is explicit capture intent, so it may
            // fall back to the clipboard path without the globe-only filter.
            bool uiaTimedOut = false;
            SelectionCapture? capture = null;
            // Spreadsheet cells skip UIA entirely and go straight to the direct read / clipboard
            // path below.
            if (!IsSpreadsheetCellSurface())
            {
                var uiaWatch = System.Diagnostics.Stopwatch.StartNew();
                // Off-thread with a timeout, so a slow UIA provider cannot stall the UI thread; on
                // timeout capture stays null and the clipboard path is tried, with uiaTimedOut
                // only noted in the log.
                var (uiaCapture, timedOut) = await RunOffThreadTimedAsync(
                    () => TryCaptureSelectionViaAutomation(pt, trigger),
                    UiaReadTimeoutMs, null).ConfigureAwait(true);
                capture = uiaCapture;
                uiaTimedOut = timedOut;
                Diag.Log($"[bubble] UIA read took {uiaWatch.ElapsedMilliseconds}ms → {(capture is null ? "nothing" : $"len={capture.Text.Length}")}");
            }
            if (capture is null)
            {
                // A mouse gesture that does not look like a selection never triggers the silent
                // copy, which would otherwise run on every ordinary click.
                if (trigger == SelectionTrigger.Mouse && !_lastMouseSelectionLikely)
                { Diag.Log("[bubble] skip: plain click — no clipboard fallback"); HideBubbleNow(); return; }
                if (IsSpreadsheetCellSurface())
                    Diag.Log("[bubble] spreadsheet selection gesture — capturing via clipboard");
                bool editable = false, focusEditFallback = false;
                // focusEditFallback is the timed-out-but-focused-edit case; it lets the check
                // continue instead of dropping the selection.
                if (!IsSpreadsheetCellSurface())
                {
                    (editable, focusEditFallback) = await RunOffThreadTimedAsync(
                        () => ClipboardSelectionIsEditable(pt, trigger), UiaReadTimeoutMs, false).ConfigureAwait(true);
                }
                // An app that draws its own selection UI counts only with a real
                // text caret.
                bool ownSelectionUi = ForegroundShowsOwnSelectionUi() && ForegroundHasTextCaret();
                bool googleDocs = IsGoogleDocsWindow();
                if (googleDocs) Diag.Log("[bubble] Google Docs canvas — capturing via clipboard");
                // Only when no path says the context is writable does it fall to the read-only
                // globe or hide.
                if (!editable && !focusEditFallback && !ownSelectionUi && !IsSpreadsheetCellSurface() && !googleDocs)
                {
                    if (await ReadTranslateAllowedAsync().ConfigureAwait(true)
                        && !await SelectionIsInEditableAsync(pt).ConfigureAwait(true))
                    {
                        if (ContextMenuOpenedDuringCheck("the globe")) return;
                        ShowReadOnlyTranslateIcon(pt);
                        return;
                    }
                    Diag.Log("[bubble] skip: selection context is not editable");
                    HideBubbleNow(); return;
                }
                if (focusEditFallback && !editable && !ownSelectionUi)
                    Diag.Log("[bubble] editable check timed out — carrying on rather than dropping the selection");
                Diag.Log("[bubble] UIA capture empty but "
                    + (editable ? "context is editable" : "office edit-mode (focused editable Edit)")
                    + "; trying direct read then clipboard fallback");
                // Spreadsheet cells: read the focused edit control directly first,
                // without touching the clipboard.
                string? text = null;
                if (IsSpreadsheetCellSurface())
                {
                    // Half a second at most; a null result (including the "timeout" fallback)
                    // moves on to the clipboard copy.
                    var (directText, directDetail) = await RunOffThreadWithTimeoutAsync<(string?, string?)>(
                        () => {
                            var read = FocusedEditReader.TryReadSelection(out var readDetail);
                            return (read, readDetail);
                        },
                        500, (null, "timeout")).ConfigureAwait(true);
                    Diag.Log("[bubble] direct edit-control read: " + directDetail);
                    text = directText;
                }
                if (text is null)
                {
                    // Checked again here because the user may have pressed their clipboard
                    // shortcut during the awaits above.
                    if (ClipboardShortcutSuppressed()) { Diag.Log("[bubble] skip clipboard fallback: user clipboard shortcut"); HideBubbleNow(); return; }
                    // The explainer for a measured regression: this busy copy
                    // interleaved with UIA uncached property reads to lock an app
                    // for ~30 s — the first thing to check if that lands again.
                    if (ContextMenuOpenedDuringCheck("the silent copy")) return;
                    if (uiaTimedOut) Diag.Log("[bubble] the app was slow to answer — using the clipboard fallback anyway");
                    var fallbackWatch = System.Diagnostics.Stopwatch.StartNew();
                    text = await _injector.CopySelectionAsync().ConfigureAwait(true);
                    Diag.Log($"[bubble] clipboard captured in {fallbackWatch.ElapsedMilliseconds}ms: {(text is null ? "null" : $"len={text.Length}")}");
                }
                // A multi-cell range is not a writing task. Single-cell selections
                // still offer Correct/Better directly on the cell.
                if (!string.IsNullOrWhiteSpace(text) && IsSpreadsheetCellSurface())
                {
                    // Runs after the copy because the multi-cell test is given the copied text; a
                    // timeout counts as single-cell and the bubble is shown.
                    if (await RunOffThreadWithTimeoutAsync(
                            () => SpreadsheetSelectionIsMultiCell(text), 500, false).ConfigureAwait(true))
                    {
                        Diag.Log("[bubble] spreadsheet range selected (multi-cell) — not a writing task, skipping");
                        HideBubbleNow();
                        return;
                    }
                }
                if (!string.IsNullOrWhiteSpace(text))
                {
                    // Anchor the bubble to the active cell's bottom-right corner.
                    System.Windows.Rect? anchor = null;
                    if (IsSpreadsheetForeground())
                    {
                        var cellRect = await RunOffThreadWithTimeoutAsync(
                            () => TryReadActiveSpreadsheetCellRect(), CellRectReadTimeoutMs, default(System.Windows.Rect?)).ConfigureAwait(true);
                        // Zero-size rect at the cell's bottom-right corner, so the bubble sits at
                        // that point rather than over the cell.
                        if (cellRect is System.Windows.Rect r)
                            anchor = new Rect(r.Right, r.Bottom, 0, 0);
                    }
                    capture = new SelectionCapture(text, anchor, pt, Range: null);
                }
            }
            else
            {
                Diag.Log($"[bubble] UIA captured editable selection len={capture.Text.Length} bounds={(capture.Bounds is { } bounds ? $"{bounds.Left:0},{bounds.Top:0},{bounds.Width:0}x{bounds.Height:0}" : "none")}");
            }
            // _hook can be cleared while the awaits above were pending; nothing is shown after
            // that.
            if (_hook is null) return; // stopped while capturing
            // Empty, whitespace-only or over-4000-character selections never get a bubble; the
            // same 4000 cap applies to the deferred Excel read and the translation card.
            if (capture is null || string.IsNullOrWhiteSpace(capture.Text) || capture.Text.Length > 4000)
            { HideBubbleNow(); return; }
            // The gesture has to touch the selection — see
            // GestureTouchedSelection for the two ways a click-run otherwise
            // inherits an earlier selection's text.
            if (!GestureTouchedSelection(capture, trigger))
            {
                Diag.Log($"[bubble] click at {pt.X},{pt.Y} (press {_mouseDownPoint.X},{_mouseDownPoint.Y}) is not on the selection at {capture.Bounds} — it belongs to an earlier selection, not this click");
                HideBubbleNow();
                return;
            }
            if (ContextMenuOpenedDuringCheck("the bubble")) return;

            // All capture state is reset together here; stale _capturedHtml or Excel flags from a
            // previous bubble would otherwise steer the paste.
            _capturedText = capture.Text;
            _capturedHtml = null;
            _capturedTarget = captureTarget;
            _deferredExcelCapture = false;
            _excelEditorCapture = false;
            _scopeRange = capture.Range;
            _wholeFieldCapture = false;
            _capturedApp = ForegroundProcessName();
            ShowBubble(capture);
            // Shield the first post-show click from a conclusion armed by the
            // mouse-up that summoned — an edge placement lands that click on the
            // bubble itself, and the conclusion condition cannot see the window
            // (Focusable=False).
            _dismissSuppressedUntilTick = Environment.TickCount64 + DismissGraceMs;
            Diag.Log("[bubble] shown edit");
        }
        catch (Exception ex)
        {
            Diag.Log($"[bubble] check EXCEPTION: {ex.GetType().Name}: {ex.Message}");
            HideBubbleNow();
        }
        finally
        {
            // Runs on every exit path, including the early returns, so a queued re-check is never
            // lost; it reuses the latest _pendingTrigger.
            _checkBusy = false;
            if (_recheckPending)
            {
                _recheckPending = false;
                ScheduleCheck(_pendingTrigger);
            }
        }
    }

    private void ShowDeferredExcelBubble(POINT pt, SelectionTrigger trigger)
    {
        // The drag just ended over an Excel cell. Whether the user actually
        // started editing it (F2 / double-click) is known only at click time.
        // Gate on keyboard focus — the same check ExcelCellIsBeingEdited makes —
        // and read the text when the bubble is clicked. A mouse gesture that
        // began on the grid itself is grid intent, not cell text.
        var focusCls = ForegroundFocusClass();
        // An empty class means focus could not be read and counts as not editing.
        var beingEdited = focusCls.Length > 0 && focusCls != ExcelGridClass;
        // A mouse press that landed on the grid means grid intent, even if focus moved to an
        // editor afterwards.
        if (trigger == SelectionTrigger.Mouse && _pressFocusClass == ExcelGridClass) beingEdited = false;
        if (!beingEdited)
        {
            Diag.Log($"[bubble] excel: not editing a cell (focus={focusCls}, press={_pressFocusClass}) — skipping");
            HideBubbleNow();
            return;
        }
        Diag.Log($"[bubble] excel: in-cell selection (focus={focusCls}) — shown, text read on click");
        // Empty text marks the deferred state; ReadDeferredExcelSelectionAsync fills it on click.
        _capturedText = "";
        _capturedTarget = _injector.CurrentTarget();
        _excelEditorHwnd = FocusedWindow();      // the cell editor; GetGUIThreadInfo reports it focused
        // Remembered so SameExcelCellStillEditing can tell whether the same editor is still in
        // place.
        GetWindowRect(_excelEditorHwnd, out _excelEditorRect);
        _deferredExcelCapture = true;
        _excelEditorCapture = true;
        _scopeRange = null;
        _wholeFieldCapture = false;
        _capturedApp = "excel";
        ShowBubble(new SelectionCapture("", Bounds: null, pt, Range: null));
        _dismissSuppressedUntilTick = Environment.TickCount64 + DismissGraceMs;
    }

    /// <summary>
    /// Reads the text the user selected inside an Excel cell editor, at the
    /// moment they click the bubble — and not a minute earlier.
    /// </summary>
    /// <remarks>Returns false when the cell is no longer being edited, the
    /// user's clipboard shortcut is still paused, or nothing usable was read.</remarks>
    private async Task<bool> ReadDeferredExcelSelectionAsync()
    {
        // True for any bubble that was not deferred, so callers can await this unconditionally
        // before acting.
        if (!_deferredExcelCapture) return true;
        if (_busy) return false;
        if (!ExcelCellIsBeingEdited())
        {
            Diag.Log("[bubble] excel: action clicked but the cell is no longer being edited");
            HideBubbleNow();
            return false;
        }
        if (ClipboardShortcutSuppressed())
        {
            _window?.SetError("Paused — run it again when you're ready.");
            return false;
        }
        // The copy happens only now, at click time, so the text matches what is selected when the
        // action runs.
        var text = await _injector.CopySelectionAsync().ConfigureAwait(true);
        Diag.Log($"[bubble] excel: read on click: {(text is null ? "null" : $"len={text.Length}")}");
        if (string.IsNullOrWhiteSpace(text) || text.Length > 4000)
        {
            _window?.SetError("Couldn't read the selection — select the text again.");
            return false;
        }
        _capturedText = text;
        // Cleared only on a successful read; after a failure the next click tries again.
        _deferredExcelCapture = false;
        return true;
    }

    private bool SameExcelCellStillEditing()
    {
        if (!ExcelCellIsBeingEdited()) return false;
        // Zero handle means no editor was recorded, so editing anywhere in Excel counts as the
        // same cell.
        if (_excelEditorHwnd == IntPtr.Zero) return true;
        if (FocusedWindow() != _excelEditorHwnd) return false;
        if (!GetWindowRect(_excelEditorHwnd, out var rect)) return false;
        // A 3-pixel tolerance on the editor's left/top; a larger move is treated as a different
        // cell.
        return Math.Abs(rect.Left - _excelEditorRect.Left) <= 3
            && Math.Abs(rect.Top - _excelEditorRect.Top) <= 3;
    }

    /// <summary>True when the text opens with a quotation mark — the convention
    /// for writing ABOUT a word, which a Better rewrite would quietly rewrite.</summary>
    private static bool StartsWithQuote(string text)
    {
        var t = text.TrimStart();
        // Only the first non-whitespace character is tested; a quote later in the text does not
        // count.
        return t.Length > 0 && t[0] is '"' or '\'' or '«' or '»' or '‘' or '’' or '“' or '”' or '「' or '『';
    }

    /// <summary>The handle of the window holding keyboard focus — for a cell
    /// editor, the Edit (or Formula Bar) child.</summary>
    private static IntPtr FocusedWindow()
    {
        var fg = GetForegroundWindow();
        if (fg == IntPtr.Zero) return IntPtr.Zero;
        var tid = GetWindowThreadProcessId(fg, out _);
        if (tid == 0) return IntPtr.Zero;
        var info = new GUITHREADINFO { cbSize = Marshal.SizeOf<GUITHREADINFO>() };
        // cbSize must be set before the call or GetGUIThreadInfo fails; failure returns
        // IntPtr.Zero.
        return GetGUIThreadInfo(tid, ref info) ? info.hwndFocus : IntPtr.Zero;
    }

    /// <summary>
    /// The cell is being edited when the foreground is Excel and keyboard focus sits
    /// in one of its windows other than the grid (EXCEL7) — the in-cell editor,
    /// or the Name Box / formula bar.
    /// </summary>
    private static bool ExcelCellIsBeingEdited()
    {
        if (ForegroundProcessName() != "excel") return false;
        var cls = ForegroundFocusClass();
        return cls.Length > 0 && cls != ExcelGridClass;
    }

    /// <summary>Window class of the window holding keyboard focus.</summary>
    private static string ForegroundFocusClass()
    {
        var fg = GetForegroundWindow();
        if (fg == IntPtr.Zero) return "";
        var tid = GetWindowThreadProcessId(fg, out _);
        if (tid == 0) return "";
        var info = new GUITHREADINFO { cbSize = Marshal.SizeOf<GUITHREADINFO>() };
        if (!GetGUIThreadInfo(tid, ref info)) return "";
        return WindowClassName(info.hwndFocus);
    }

    private (string?, string?) LanguageChip()
    {
        var code = _settings.OutputLanguage ?? "";
        // No output language set means no chip at all: both parts are null.
        if (code.Length == 0) return (null, null);
        return (ShortLanguageCode(code),
            "Fix and Improve write in " + LanguageName(code) + " — click to change it (this is the app's output language)");
    }

    /// <summary>
    /// The language reading is asked in: the one the user set, or their own
    /// UI language when they haven't chosen any.
    /// </summary>
    /// <remarks>Resolved when the click happens, not cached at summon.</remarks>
    private string ReadingLanguage() => CalbeRen.Core.Text.TranslateTarget.Reading(
        _settings.EffectiveInputLanguage, System.Globalization.CultureInfo.CurrentUICulture.Name);

    /// <summary>Where a Reading translation lands — the language it is read
    /// back in. One target for everything "Reading".</summary>
    private string TranslationLanguage() => ReadingLanguage();

    /// <summary>The translation card's chip was used: the picked language
    /// becomes the next translation's target too (home Settings agree — one
    /// value). The app's reply language is left alone: translating is not an
    /// instruction change, and a chip that was opened by mistake would strand
    /// it with no visible way back. The caller refills the open card.</summary>
    private void PickTranslationLanguage(string code)
    {
        var was = _settings.InputLanguage;
        _settings.InputLanguage = code;
        // Cleared so the translation target is decided only by InputLanguage, the one value both
        // surfaces share.
        _settings.TranslateLanguage = "";    // single control — old overrides do not survive either surface
        Diag.Log($"[bubble] the language you speak is now {code} (set from the translation card; was {(string.IsNullOrWhiteSpace(was) ? "auto-detect" : was)})");
        // Persist failures are swallowed; the in-memory setting still applies for this session.
        try { (System.Windows.Application.Current as App)?.PersistSettings(); } catch { }
    }

    private (string Name, string Code)? TranslateTarget()
    {
        var tl = TranslationLanguage();
        return (LanguageName(tl), ShortLanguageCode(tl));
    }

    private void PickOutputLanguage(string code)
    {
        if (string.IsNullOrWhiteSpace(code)) return;
        _settings.OutputLanguage = code; Diag.Log("[bubble] output language set to " + code + " from the bubble");
        try { (System.Windows.Application.Current as App)?.PersistSettings(); } catch { }
        var (lang, tip) = LanguageChip();
        _window?.SetLanguageChip(lang, tip);
    }

    /// <summary>"en-GB" → "en".</summary>
    private static string BaseLanguage(string? code)
        => (code ?? "").Split('-')[0].Trim().ToLowerInvariant();

    /// <summary>"en-GB" → "EN"; "nb" and "no" both become "NO".</summary>
    private static string ShortLanguageCode(string? code)
    {
        var b = BaseLanguage(code);
        // "nb-NO" → "NB" would otherwise differ from "no"; both show as "NO".
        return b is "nb" or "no" ? "NO" : b.ToUpperInvariant();
    }

    private static string LanguageName(string code)
    {
        // GetCultureInfo throws on unknown codes; the short code is shown instead.
        try { return System.Globalization.CultureInfo.GetCultureInfo(code).EnglishName; }
        catch { return ShortLanguageCode(code); }
    }

    /// <summary>
    /// False when there is no <paramref name="processName"/> or it is a writing
    /// assistant, which shows its own selection UI: reading its text back out
    /// would translate our card.
    /// </summary>
    internal static bool CanOfferReadTranslate(string? processName)
        => !string.IsNullOrWhiteSpace(processName) && !WritingAssistantExcludedApps.Contains(processName);

    /// <summary>
    /// The read-only translate gate. Never in a writing assistant; a PDF reader
    /// or a browser tab showing a PDF is allowed when PDFs are enabled; an app
    /// on the reading list is allowed by its process; otherwise a browser is
    /// allowed when the current site (or a parent domain) is on the list as a
    /// <c>site:</c> entry.
    /// </summary>
    private async Task<bool> ReadTranslateAllowedAsync()
    {
        var contexts = _settings.ReadTranslateContexts;
        var process = ForegroundProcessName();
        if (!CanOfferReadTranslate(process))
            return false;
        if (_settings.ReadTranslatePdfs && PdfReaderProcesses.Contains(process))
        {
            // Marks the match as site/PDF so a plain double-click still shows the globe (see
            // ShowReadOnlyTranslateIcon).
            _readTranslateMatchedSiteOrPdf = true;
            return true;
        }

        if (_settings.ReadTranslatePdfs && IsBrowserProcess(process)
            && await RunOffThreadWithTimeoutAsync(
                () => ForegroundBrowserShowsPdf(), UiaReadTimeoutMs, false).ConfigureAwait(true))
        {
            _readTranslateMatchedSiteOrPdf = true;
            return true;
        }

        if (contexts is null || contexts.Count == 0)
        {
            NoteReadTranslateDeclined("nothing on the reading list yet", process, null);
            return false;
        }
        // An app entry is its AppMuteKey, compared case-insensitively.
        if (contexts.Any(k => string.Equals(k, AppMuteKey(process), StringComparison.OrdinalIgnoreCase)))
        {
            // An app on the list matches by its process — no site or PDF involved.
            _readTranslateMatchedSiteOrPdf = false;
            return true;
        }
        if (!IsBrowserProcess(process)
            || !contexts.Any(k => k.StartsWith("site:", StringComparison.OrdinalIgnoreCase)))
        {
            NoteReadTranslateDeclined("this app is not on the reading list", process, null);
            return false;
        }

        var site = await RunOffThreadWithTimeoutAsync(
            () => CurrentSiteMuteKey(process, false), UiaReadTimeoutMs, default(string?)).ConfigureAwait(true);
        if (site is null)
        {
            NoteReadTranslateDeclined("could not read which website this is", process, null);
            return false;
        }
        // site is expected as "site:" + domain; [5..] strips that prefix from both sides.
        var domain = site[5..];
        // A parent-domain entry matches subdomains: "example.org" allows "docs.example.org" but
        // not "badexample.org", because of the leading dot.
        var ok = contexts.Where(k => k.StartsWith("site:", StringComparison.OrdinalIgnoreCase)).Select(k => k[5..])
            .Any(allowed => domain.Equals(allowed, StringComparison.OrdinalIgnoreCase)
                         || domain.EndsWith("." + allowed, StringComparison.OrdinalIgnoreCase));
        if (!ok)
            NoteReadTranslateDeclined("not on the reading list", process, domain);
        else
            _readTranslateMatchedSiteOrPdf = true;
        return ok;
    }

    private void NoteReadTranslateDeclined(string reason, string? process, string? domain)
    {
        // Each distinct app/site/reason is logged once; HashSet.Add returns false for a repeat.
        if (!_readTranslateDeclines.Add($"{process}|{domain ?? "-"}|{reason}"))
            return;
        Diag.Log($"[bubble] read-only translate not offered — {reason} (app={process} site={domain ?? "-"})");
    }

    /// <summary>
    /// The read-only gesture: no Correct/Better, just one globe. It is offered
    /// only when the selection's context is one the user listed (see
    /// <see cref="ReadTranslateAllowedAsync"/>).
    /// </summary>
    private void ShowReadOnlyTranslateIcon(POINT pt)
    {
        // A plain double-click in a NON-browser app may be a stale range; a
        // browser reader declared its context through site:/PDF — keep the
        // icon. Triple-click and a real drag remain the read gesture.
        if (_pendingTrigger == SelectionTrigger.Mouse && _clickRun == 2
            && !_lastMouseDragged && !_readTranslateMatchedSiteOrPdf)
        {
            Diag.Log("[bubble] read-only double-click in an added APP — no globe; drag or triple-click to translate");
            HideBubbleNow();
            return;
        }

        // Created lazily and reused across shows.
        _window ??= new BubbleWindow(OnAction, MuteCurrentContext, GetCustomPrompts, OnCustomPrompt, OpenPromptBox);
        var target = LanguageName(TranslationLanguage());
        Diag.Log("[bubble] read-only selection on an allowed app/site — offering translation into " + target);
        _window.ShowReadOnlyIcon(pt.X, pt.Y, target, () => _ = TranslateReadOnlySelectionAsync(pt));
        _dismissSuppressedUntilTick = Environment.TickCount64 + DismissGraceMs;
    }

    /// <summary>The read-only globe was clicked: translate the selection into
    /// the reading language on a card. Nothing is inserted back.</summary>
    private Task TranslateReadOnlySelectionAsync(POINT pt)
    {
        return TranslateIntoCardAsync(pt, async () =>
        {
            // Within ten seconds of the user's own copy, that clipboard text is used instead of
            // issuing another copy.
            var selection = await GlobeClipboardFallbackAsync(_injector, userJustCopied: _clipboardWatcher.TenSecondsSinceCopy).ConfigureAwait(true);
            return (text: VisibleSelectionTrimming.Exact(selection), around: (string?)null);
        }, null);
    }

    /// <summary>Puts the result back where the user selected it. When
    /// formatting was captured as markup, that markup is rewritten for the
    /// new text and pasted back, so the formatting (bold, links, the lot)
    /// survives; when the shapes don't line up it falls back to the plain
    /// paste.</summary>
    private async Task<InsertResult> PasteResultAsync(string result)
    {
        var html = _capturedHtml is null ? null
            : HtmlSelection.Rewrite(_capturedHtml, result.Split('\n'));
        if (_capturedHtml is not null)
            Diag.Log($"[bubble] formatting: markup {_capturedHtml.Length} chars → {(html is null ? "shapes don't line up, pasting plain" : $"pasting with formatting ({html.Length} chars)")}");
        return html is null
            ? await _injector.InsertAsync(result, _capturedTarget).ConfigureAwait(true)
            : await _injector.InsertRichAsync(result, html, _capturedTarget).ConfigureAwait(true);
    }

    /// <summary>
    /// Headless paste-path probe: runs the real paste decision — markup read,
    /// shape rewrite, targeted paste — against whatever editor window is
    /// focused, with capture set by hand. Independent of mouse/UIA capture.
    /// </summary>
    internal async Task<string> ProbePasteAsync(string capturedText, string result)
    {
        _capturedText = capturedText;
        _capturedTarget = _injector.CurrentTarget();
        _wholeFieldCapture = false;
        // Clears or sets _capturedHtml before the paste so PasteResultAsync sees exactly this
        // probe's markup.
        _capturedHtml = await ReadSelectionMarkupAsync(capturedText).ConfigureAwait(true);
        var r = await PasteResultAsync(result).ConfigureAwait(true);
        return $"markup={(_capturedHtml is null ? "none" : _capturedHtml.Length + " chars")} insert={r}";
    }

    /// <summary>
    /// Reads the captured selection's markup straight after our own copy, so
    /// it is unmistakably this selection's markup — no hope that a headless
    /// window's clipboard hadn't changed in between.
    /// </summary>
    private async Task<string?> ReadSelectionMarkupAsync(string captured)
    {
        // Single-line selections paste plain; a whole-field capture, an Excel
        // cell edit and any spreadsheet skip the markup read too.
        if (!captured.Contains('\n')
            || _wholeFieldCapture || _deferredExcelCapture || _excelEditorCapture || IsSpreadsheetForeground())
            return null;
        try
        {
            // While the user's own clipboard shortcut is still suppressed, reuse
            // the last recorded rich copy when it is this selection, rather than
            // issuing another clipboard gesture.
            if (ClipboardShortcutSuppressed()
                && _injector.LastRichCopy is { } recorded
                && SameSelection(recorded.Text, captured))
                return recorded.Html;

            // The copy refreshes LastRichCopy, which is what is read below.
            await _injector.CopySelectionAsync().ConfigureAwait(true);
            if (_injector.LastRichCopy is not { } m)
                return null; // the clipboard formats read as empty
            // The fresh copy must match the captured text, otherwise its markup would belong to
            // another selection.
            if (!SameSelection(m.Text, captured))
            {
                Diag.Log("[bubble] markup is of a different selection than the bubble captured — pasting plain");
                return null;
            }
            return m.Html;
        }
        catch (Exception ex)
        {
            Diag.Log($"[bubble] couldn't read the selection's markup: {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    /// <summary>The captured text versus a fresh copy of the selection — for
    /// the markup read: it must be the bubble's own selection (whitespace
    /// and the field's no-break spaces may differ).</summary>
    private static bool SameSelection(string a, string b)
        => string.Equals(Normalize(a), Normalize(b), StringComparison.Ordinal);

    private static string Normalize(string text)
        => text.Replace("\r\n", "\n").Replace('\r', '\n').Replace('\u00A0', ' ').Trim();

    /// <summary>What the globe translates: the text the user copied moments
    /// ago when there is one, otherwise a fresh copy of the selection.</summary>
    internal static async Task<string?> GlobeClipboardFallbackAsync(ITextInjector injector, bool userJustCopied)
    {
        if (userJustCopied)
        {
            var copied = injector.ReadClipboardText();  // the watcher's own read: fresh
            Diag.Log($"[bubble] globe: used the text the user just copied (len={copied?.Length ?? 0})");
            return copied;
        }
        // preferAll is passed for this globe copy only.
        return await injector.CopySelectionAsync(preferAll: true).ConfigureAwait(true);
    }

    /// <summary>The shared read-only gesture behind the globe. Reads the
    /// selection (<paramref name="read"/> also yields the surrounding text,
    /// for context), shows the card, translates and fills it; the card's
    /// language chip switches the target and refills it.</summary>
    /// <remarks>Never pastes into the captured window.</remarks>
    private async Task TranslateIntoCardAsync(
        POINT pt,
        Func<Task<(string text, string? around)>> read,
        string? appContext = null)
    {
        // Shares _busy with the edit actions, so a translation never runs alongside one; the
        // finally clears it on every path.
        if (_busy) return;
        _busy = true;
        // Resolved at click time, matching ReadingLanguage's rule.
        var language = TranslationLanguage();
        var card = new TranslationCard(text => _injector.CopyToClipboard(text));
        try
        {
            try
            {
                var (text, around) = await read().ConfigureAwait(true);
                string? context = ReadingContext(around);
                string app = appContext ?? ForegroundProcessName();
                // The card is shown before the length checks so empty or oversized input still
                // gets a visible error.
                card.ShowNear(pt.X, pt.Y, LanguageName(language), language);
                if (string.IsNullOrWhiteSpace(text))
                {
                    card.ShowError("Couldn't read the selected text. Select it again, then click the globe.");
                    return;
                }
                if (text.Length > 4000)
                {
                    card.ShowError("That's more than DicText translates at once. Select a shorter passage.");
                    return;
                }
                // The chip switches target on click: picking a language is the
                // question being answered, so the card refills immediately — and
                // the pick becomes the saved language, like the output chip.
                card.LanguagePicked += code =>
                {
                    PickTranslationLanguage(code);
                    // PickTranslationLanguage already persists; this second call repeats it.
                    try { (System.Windows.Application.Current as App)?.PersistSettings(); } catch { }
                    card.ShowTranslating(LanguageName(code), code);
                    // Fire-and-forget: a refill may still be running when another pick starts one;
                    // _busy is not held for these.
                    _ = FillTranslationCardAsync(card, text, context, app, code, switchWhenAlreadyInIt: false);
                };
                // switchWhenAlreadyInIt is true only for the first fill; a refill from the chip is
                // an explicit choice and is passed false.
                await FillTranslationCardAsync(card, text, context, app, language, switchWhenAlreadyInIt: true).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                Diag.Log($"[bubble] translation into the card FAILED: {ex.GetType().Name}: {ex.Message}");
                card.ShowError("Couldn't translate that — check your connection and try again.");
            }
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>Context sent along with a translation: the app, the window
    /// title and any surrounding text.</summary>
    private static string? ReadingContext(string? around)
    {
        var parts = new List<string>();
        var app = ForegroundProcessName();
        if (!string.IsNullOrWhiteSpace(app)) parts.Add($"App: {app}.");
        var title = ForegroundWindowTitle().Trim();
        if (title.Length > 0) parts.Add($"Window: {title}.");
        if (!string.IsNullOrWhiteSpace(around)) parts.Add("Surrounding text: " + around.Trim());
        // Returns an empty string, not null, when there is no app, title or surrounding text.
        return string.Join(" ", parts);
    }
}
