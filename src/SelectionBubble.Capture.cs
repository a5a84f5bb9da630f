using System.Diagnostics;
using System.Text;
using System.Windows.Automation;
using System.Windows.Automation.Text;
using CalbeRen.Platform;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;

namespace CalbeRen.App;

/// <summary>
/// Surface checks and selection capture: which app and site is in front, whether the place the
/// user selected in is a writing surface, and the UI Automation reads that capture the selection
/// and the text around it.
/// </summary>
public sealed partial class SelectionBubble
{
    /// <summary>Selections shorter than this get their surrounding paragraph as context.</summary>
    private const int ContextMaxLength = 600;

    private static readonly object FgNameCacheLock = new();

    // ── foreground app and window ────────────────────────────────────────────

    /// <summary>
    /// Lower-case process name of the foreground window, without ".exe"; "" when unknown.
    /// Cached per window for ForegroundNameCacheMs, because the UI thread and pool threads ask
    /// many times per check.
    /// </summary>
    private static string ForegroundProcessName()
    {
        if (!string.IsNullOrEmpty(ProbeForegroundAppOverride))
            return ProbeForegroundAppOverride.ToLowerInvariant();
        IntPtr fg = GetForegroundWindow();
        if (fg == IntPtr.Zero) return "";
        long now = Environment.TickCount64;
        lock (FgNameCacheLock)
        {
            if (fg == _fgNameCacheHwnd && now - _fgNameCacheAtTick < ForegroundNameCacheMs)
                return _fgNameCache;
        }
        string name = "";
        try
        {
            GetWindowThreadProcessId(fg, out uint pid);
            if (pid != 0)
            {
                using var process = Process.GetProcessById((int)pid);
                name = process.ProcessName.ToLowerInvariant();
            }
        }
        catch { }
        lock (FgNameCacheLock)
        {
            _fgNameCacheHwnd = fg;
            _fgNameCache = name;
            _fgNameCacheAtTick = now;
        }
        return name;
    }

    private static string WindowClassName(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero) return "";
        var sb = new StringBuilder(256);
        return GetClassName(hwnd, sb, sb.Capacity) > 0 ? sb.ToString() : "";
    }

    private static string ForegroundWindowTitle()
    {
        IntPtr fg = GetForegroundWindow();
        if (fg == IntPtr.Zero) return "";
        var sb = new StringBuilder(512);
        return GetWindowText(fg, sb, sb.Capacity) > 0 ? sb.ToString() : "";
    }

    private static bool ForegroundShowsOwnSelectionUi() => OwnSelectionUiApps.Contains(ForegroundProcessName());

    // Cheap enough for the UI thread: the cached process name and the window title.
    private static bool IsGoogleDocsWindow()
        => IsBrowser() && ForegroundWindowTitle().Contains("Google Docs", StringComparison.OrdinalIgnoreCase);

    private static bool IsGoogleSheetsWindow()
        => IsBrowser() && ForegroundWindowTitle().Contains("Google Sheets", StringComparison.OrdinalIgnoreCase);

    /// <summary>Web documents drawn on a canvas, whose UI Automation text is not the document.</summary>
    private static bool IsCanvasWebDoc() => IsGoogleDocsWindow() || IsGoogleSheetsWindow();

    /// <summary>The browser in front shows a PDF: its title or its address names a .pdf file.</summary>
    private static bool ForegroundBrowserShowsPdf()
    {
        if (!IsBrowser()) return false;
        string title = ForegroundWindowTitle();
        if (title.Contains(".pdf", StringComparison.OrdinalIgnoreCase)) return true;
        IntPtr fg = GetForegroundWindow();
        long now = Environment.TickCount64;
        string? address;
        if (fg == _browserAddressCacheHwnd && title == _browserAddressCacheTitle
            && now - _browserAddressCacheAtTick < BrowserDomainCacheMs)
        {
            address = _browserAddressCacheValue;
        }
        else
        {
            address = ReadBrowserAddress(fg);
            _browserAddressCacheHwnd = fg;
            _browserAddressCacheTitle = title;
            _browserAddressCacheValue = address;
            _browserAddressCacheAtTick = now;
        }
        return address != null
            && address.Split('?', '#')[0].TrimEnd('/').EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The text of the browser's address bar: the first edit box of the window, which
    /// comes before the page in the browsers' automation trees.</summary>
    private static string? ReadBrowserAddress(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero) return null;
        try
        {
            var edit = AutomationElement.FromHandle(hwnd).FindFirst(TreeScope.Descendants,
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit));
            if (edit != null && edit.TryGetCurrentPattern(ValuePattern.Pattern, out var pattern))
                return ((ValuePattern)pattern).Current.Value;
        }
        catch { }
        return null;
    }

    /// <summary>"https://www.Example.org/a" and "example.org/a" → "example.org"; null for a
    /// search term or an address with no domain.</summary>
    internal static string? DomainOf(string? address)
    {
        if (string.IsNullOrWhiteSpace(address)) return null;
        string url = address.Trim();
        if (!url.Contains("://", StringComparison.Ordinal)) url = "https://" + url;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !uri.Host.Contains('.')) return null;
        string host = uri.Host.ToLowerInvariant();
        return host.StartsWith("www.", StringComparison.Ordinal) ? host[4..] : host;
    }

    /// <summary>
    /// Classic and new Outlook: whether the window in front is composing (it has a Send button).
    /// Cached per window like the process name.
    /// </summary>
    private static bool IsOutlookComposeWindow()
    {
        IntPtr fg = GetForegroundWindow();
        long now = Environment.TickCount64;
        if (fg == _outlookComposeCacheHwnd && now - _outlookComposeCacheAtTick < ForegroundNameCacheMs)
            return _outlookComposeCacheResult;
        bool compose = false;
        try
        {
            var sendNames = OutlookSendLabels
                .Select(label => (Condition)new PropertyCondition(AutomationElement.NameProperty, label)).ToArray();
            compose = fg != IntPtr.Zero && AutomationElement.FromHandle(fg).FindFirst(TreeScope.Descendants,
                new AndCondition(
                    new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button),
                    new OrCondition(sendNames))) != null;
        }
        catch { }
        _outlookComposeCacheHwnd = fg;
        _outlookComposeCacheResult = compose;
        _outlookComposeCacheAtTick = now;
        return compose;
    }

    // ── mute keys ────────────────────────────────────────────────────────────

    internal static string AppMuteKey(string process) => "app:" + process;

    /// <summary>
    /// "site:" + the domain in the browser's address bar, or null. The domain is cached per window
    /// and title for BrowserDomainCacheMs; <paramref name="refresh"/> reads it again.
    /// </summary>
    private string? CurrentSiteMuteKey(string process, bool refresh)
    {
        if (!IsBrowserProcess(process)) return null;
        IntPtr fg = GetForegroundWindow();
        string title = ForegroundWindowTitle();
        long now = Environment.TickCount64;
        if (refresh || _browserDomainCacheValue == null || fg != _browserDomainCacheHwnd
            || title != _browserDomainCacheTitle || now - _browserDomainCacheAtTick >= BrowserDomainCacheMs)
        {
            _browserDomainCacheValue = DomainOf(ReadBrowserAddress(fg));
            _browserDomainCacheHwnd = fg;
            _browserDomainCacheTitle = title;
            _browserDomainCacheAtTick = now;
        }
        return _browserDomainCacheValue is { } domain ? "site:" + domain : null;
    }

    /// <summary>What the mute button silences: the site in a browser (null when it cannot be
    /// read, so a whole browser is never muted), else the app.</summary>
    private string? CurrentMuteTargetKey()
    {
        string process = ForegroundProcessName();
        if (process.Length == 0) return null;
        return IsBrowserProcess(process) ? CurrentSiteMuteKey(process, true) : AppMuteKey(process);
    }

    private bool IsContextMuted(string key)
        => _settings.BubbleMutedContexts.Any(muted => string.Equals(muted, key, StringComparison.OrdinalIgnoreCase));

    // ── surface decisions ────────────────────────────────────────────────────

    /// <summary>
    /// The gate before a selection is captured: the app and site lists and mutes on the UI
    /// thread, then the cross-process checks (site key, Outlook compose) off it.
    /// </summary>
    private async Task<WritingSurfaceDecision> EvaluateSelectionSurfaceAsync(POINT pt, SelectionTrigger trigger)
    {
        string process = ForegroundProcessName();
        var quick = EvaluatePassiveBadgeSurface(null, process, false, false);
        if (!quick.AllowsSelection) return quick;
        return await RunOffThreadWithTimeoutAsync(
            () => EvaluatePassiveBadgeSurface(null, process, true, true), UiaReadTimeoutMs, quick).ConfigureAwait(true);
    }

    /// <summary>
    /// Whether the bubble may work in the app in front. Without <paramref name="inspectWindow"/>
    /// and <paramref name="inspectSite"/> it reads nothing across processes (the badge poll runs
    /// it on the UI thread); with them it also checks the focused element, Outlook's compose
    /// state and the muted sites.
    /// </summary>
    private WritingSurfaceDecision EvaluatePassiveBadgeSurface(AutomationElement? focused, string processName,
        bool inspectWindow, bool inspectSite)
    {
        string appKey = AppMuteKey(processName);
        if (processName.Length == 0)
            return new(WritingSurfaceAccess.Blocked, "no foreground app", "");
        if (ForegroundIsConsole())
            return new(WritingSurfaceAccess.Blocked, "foreground is console", appKey);
        if (WritingAssistantExcludedApps.Contains(processName))
            return new(WritingSurfaceAccess.Blocked, "excluded app " + processName, appKey);
        // In a browser the mute key is the site; a site that cannot be read has none.
        string muteKey = IsBrowserProcess(processName)
            ? (inspectSite ? CurrentSiteMuteKey(processName, false) : null) ?? ""
            : appKey;
        if (IsContextMuted(appKey))
            return new(WritingSurfaceAccess.Blocked, "muted " + appKey, muteKey);
        if (muteKey.Length > 0 && IsContextMuted(muteKey))
            return new(WritingSurfaceAccess.Blocked, "muted " + muteKey, muteKey);
        if (inspectWindow && WritingSupportIsBlocked(focused))
            return new(WritingSurfaceAccess.Blocked, "sensitive field", muteKey);
        // Reading a mail is no place for a badge; a selection there is judged by its editability.
        if (inspectWindow && OutlookApps.Contains(processName) && !IsOutlookComposeWindow())
            return new(WritingSurfaceAccess.SelectionOnly, "outlook is not composing", muteKey);
        return new(WritingSurfaceAccess.BadgeAllowed, "writing surface", muteKey);
    }

    /// <summary>Logs a refused surface; the same line at most every 5 seconds (the badge polls
    /// every 300 ms).</summary>
    private void LogSurfaceDecision(string where, WritingSurfaceDecision decision)
    {
        string message = $"[bubble] {where}: {decision.Access} — {decision.Reason} (key={decision.MuteKey})";
        long now = Environment.TickCount64;
        if (message == _lastSurfaceDecisionLog && now - _lastSurfaceDecisionLogAtTick < 5000)
            return;
        _lastSurfaceDecisionLog = message;
        _lastSurfaceDecisionLogAtTick = now;
        Diag.Log(message);
    }

    /// <summary>Whether the selection sits in something editable; the globe is offered only when
    /// it does not. A slow app counts as not editable.</summary>
    private Task<bool> SelectionIsInEditableAsync(POINT pt)
    {
        var trigger = _pendingTrigger;
        return RunOffThreadWithTimeoutAsync(() => ClipboardSelectionIsEditable(pt, trigger), UiaReadTimeoutMs, false);
    }

    /// <summary>
    /// UI Automation found no selection text: whether the element under the gesture or with the
    /// focus is an editable writing surface, so a silent copy may capture the selection.
    /// </summary>
    private static bool ClipboardSelectionIsEditable(POINT pt, SelectionTrigger trigger)
    {
        foreach (var element in AutomationCandidates(pt, trigger, allowAncestors: false))
        {
            if (WritingSupportIsBlocked(element)) return false;
            if (IsBadgeEligible(element)) return true;
        }
        return false;
    }

    /// <summary>
    /// A mouse gesture must touch the selection it captured: the release or the press lies within
    /// the selection's bounds plus the hit slack. Otherwise a click-run inherits an earlier
    /// selection's text. Keyboard and summon gestures, and captures without bounds, pass; so do
    /// spreadsheet captures, whose zero-size rect only anchors the bubble at the cell's corner.
    /// </summary>
    private bool GestureTouchedSelection(SelectionCapture capture, SelectionTrigger trigger)
    {
        if (trigger != SelectionTrigger.Mouse || capture.Bounds is not { IsEmpty: false, Width: > 0 } bounds)
            return true;
        bounds.Inflate(SelectionHitSlackX, SelectionHitSlackY);
        return bounds.Contains(capture.FallbackPoint.X, capture.FallbackPoint.Y)
            || bounds.Contains(_mouseDownPoint.X, _mouseDownPoint.Y);
    }

    // ── element checks ───────────────────────────────────────────────────────

    /// <summary>
    /// Password fields and fields for credentials, contact and payment data, codes and browser
    /// address or search boxes. Null is not blocked. Field labels are read only for edit boxes,
    /// since a text element's name is the text itself.
    /// </summary>
    private static bool WritingSupportIsBlocked(AutomationElement? element)
    {
        if (element is null) return false;
        try
        {
            var cur = element.Current;
            if (cur.IsPassword)
                return LogSensitive("password field");
            bool field = cur.ControlType == ControlType.Edit || cur.ControlType == ControlType.ComboBox;
            string label = $"{(field ? cur.Name : "")} {cur.AutomationId} {cur.HelpText}";
            foreach (var term in SensitiveAutomationTerms)
            {
                if (label.Contains(term, StringComparison.OrdinalIgnoreCase))
                    return LogSensitive(term);
            }
        }
        catch { }
        return false;
    }

    private static bool LogSensitive(string term)
    {
        long now = Environment.TickCount64;
        if (term != _lastSensitiveTerm || now - _lastSensitiveLogTick >= 5000)
        {
            _lastSensitiveTerm = term;
            _lastSensitiveLogTick = now;
            Diag.Log("[bubble] no writing support here: " + term);
        }
        return true;
    }

    /// <summary>An enabled, focusable edit box or document that does not say it is read-only. A
    /// document is a web page as often as an editor, so it needs a writable value.</summary>
    private static bool IsEditableAutomationContext(AutomationElement element)
    {
        try
        {
            var cur = element.Current;
            bool edit = cur.ControlType == ControlType.Edit;
            if (!edit && cur.ControlType != ControlType.Document) return false;
            if (!cur.IsEnabled || !cur.IsKeyboardFocusable || ValuePatternSaysReadOnly(element)) return false;
            if (!edit) return ValuePatternSaysWritable(element);
            return !(TryTextPattern(element, out var text) && TryGetReadOnlyAttribute(text.DocumentRange) == true);
        }
        catch { return false; }
    }

    /// <summary>
    /// Editable, but is it for prose? File-name, path and shell fields, and fields of file
    /// dialogs, are not; in a word processor or text editor only its dialogs are ruled out.
    /// </summary>
    private static bool LooksLikeProseWritingSurface(AutomationElement element)
    {
        try
        {
            var cur = element.Current;
            // Editors name their pages after the file, so only their dialogs and classes count.
            string label = DocumentEditorApps.Contains(ForegroundProcessName())
                ? ""
                : $"{cur.Name} {cur.AutomationId} {cur.HelpText}";
            string elementClass = cur.ClassName ?? "";
            string windowClass = WindowClassName(GetForegroundWindow());
            string? why = NonWritingAutomationTerms.FirstOrDefault(term => label.Contains(term, StringComparison.OrdinalIgnoreCase))
                ?? NonWritingClassTerms.FirstOrDefault(cls => cls != "#32770"
                    && (cls.Equals(elementClass, StringComparison.OrdinalIgnoreCase) || cls.Equals(windowClass, StringComparison.OrdinalIgnoreCase)));
            if (why != null)
            {
                LogThrottled(ref _lastNonWritingLogTick, "[bubble] not a writing field: " + why);
                return false;
            }
            // "#32770" is every dialog; only a file, print or settings dialog's title rules it out.
            string title = ForegroundWindowTitle();
            if (windowClass == "#32770"
                && NonWritingDialogTitleTerms.FirstOrDefault(term => title.Contains(term, StringComparison.OrdinalIgnoreCase)) is { } dialog)
            {
                LogThrottled(ref _lastNonProseLogTick, "[bubble] not prose: a '" + dialog + "' dialog");
                return false;
            }
            return true;
        }
        catch { return false; }
    }

    private static void LogThrottled(ref long lastTick, string message)
    {
        long now = Environment.TickCount64;
        if (now - lastTick < 5000) return;
        lastTick = now;
        Diag.Log(message);
    }

    private static bool? ValuePatternIsReadOnly(AutomationElement element)
    {
        try
        {
            return element.TryGetCurrentPattern(ValuePattern.Pattern, out var pattern)
                ? ((ValuePattern)pattern).Current.IsReadOnly
                : null;
        }
        catch { return null; }
    }

    private static bool ValuePatternSaysReadOnly(AutomationElement element) => ValuePatternIsReadOnly(element) == true;

    private static bool ValuePatternSaysWritable(AutomationElement element) => ValuePatternIsReadOnly(element) == false;

    /// <summary>
    /// The narrower check of a captured selection: its range must not be read-only, and the
    /// element holding it (or else the candidate) must be an editable prose field. A rich
    /// document with no such element counts when a caret shows and its range is writable; a
    /// keyboard or summoned selection, made where the caret is, may leave the range unknown.
    /// </summary>
    private static bool AutomationSelectionIsEditable(AutomationElement element, AutomationElement? enclosing,
        bool? rangeReadOnly, POINT pt, SelectionTrigger trigger)
    {
        if (rangeReadOnly == true) return false;
        try
        {
            foreach (var candidate in new[] { enclosing, element })
            {
                if (candidate is null) continue;
                if (WritingSupportIsBlocked(candidate) || ValuePatternSaysReadOnly(candidate)) return false;
                if (IsEditableAutomationContext(candidate) || ValuePatternSaysWritable(candidate))
                    return LooksLikeProseWritingSurface(candidate);
            }
            if ((rangeReadOnly == false || trigger != SelectionTrigger.Mouse) && ForegroundHasTextCaret())
                return LooksLikeProseWritingSurface(element);
        }
        catch { }
        return false;
    }

    // ── UI Automation plumbing ───────────────────────────────────────────────

    private static AutomationElement? ElementAtPoint(POINT pt)
    {
        try { return AutomationElement.FromPoint(new Point(pt.X, pt.Y)); }
        catch { return null; }
    }

    /// <summary>
    /// The elements that may hold the selection: the one under the point and the focused one, in
    /// the gesture's order (a mouse selection is under the pointer, a keyboard or summoned one at
    /// the focus), with their ancestors when <paramref name="allowAncestors"/>.
    /// </summary>
    private static IEnumerable<AutomationElement> AutomationCandidates(POINT pt, SelectionTrigger trigger, bool allowAncestors)
    {
        AutomationElement? atPoint = ElementAtPoint(pt);
        AutomationElement? focused = null;
        try { focused = AutomationElement.FocusedElement; } catch { }
        var seen = new HashSet<string>();
        var elements = new List<AutomationElement>();
        var ordered = trigger == SelectionTrigger.Mouse ? new[] { atPoint, focused } : new[] { focused, atPoint };
        foreach (var element in ordered)
        {
            if (allowAncestors) AddCandidateWithAncestors(element, seen, elements);
            else AddCandidate(element, seen, elements);
        }
        return elements;
    }

    /// <summary>The element's runtime id, which is the same for every handle to one element.</summary>
    private static string AutomationKey(AutomationElement element)
    {
        try
        {
            if (element.GetRuntimeId() is { Length: > 0 } id) return string.Join(".", id);
        }
        catch { }
        return "hash:" + element.GetHashCode();
    }

    private static bool TryTextPattern(AutomationElement element, out TextPattern pattern)
    {
        pattern = null!;
        try
        {
            if (element.TryGetCurrentPattern(TextPattern.Pattern, out var found) && found is TextPattern text)
            {
                pattern = text;
                return true;
            }
        }
        catch { }
        return false;
    }

    /// <summary>True or false when the range says so; null when mixed, unsupported or unreadable.</summary>
    private static bool? TryGetReadOnlyAttribute(TextPatternRange range)
    {
        try { return range.GetAttributeValue(TextPattern.IsReadOnlyAttribute) is bool readOnly ? readOnly : null; }
        catch { return null; }
    }

    private static AutomationElement? TryGetEnclosingElement(TextPatternRange range)
    {
        try { return range.GetEnclosingElement(); }
        catch { return null; }
    }

    /// <summary>
    /// The element's first selected range, its text (one character past the 4000 the bubble takes,
    /// so callers see the overflow), its screen bounds, its read-only attribute and the element
    /// that encloses it.
    /// </summary>
    private static bool TryGetSelectedText(AutomationElement element, out string text, out Rect? bounds,
        out bool? readOnly, out AutomationElement? enclosing, out TextPatternRange? range)
    {
        text = "";
        bounds = null;
        readOnly = null;
        enclosing = null;
        range = null;
        if (!TryTextPattern(element, out var pattern)) return false;
        try
        {
            var ranges = pattern.GetSelection();
            if (ranges == null || ranges.Length == 0) return false;
            range = ranges[0];
            text = range.GetText(4001) ?? "";
            if (text.Length == 0) return false;
            var rects = range.GetBoundingRectangles();
            if (rects is { Length: > 0 })
            {
                var union = rects[0];
                foreach (var rect in rects) union.Union(rect);
                bounds = union;
            }
            readOnly = TryGetReadOnlyAttribute(range);
            enclosing = TryGetEnclosingElement(range);
            return true;
        }
        catch
        {
            text = "";
            bounds = null;
            readOnly = null;
            enclosing = null;
            range = null;
            return false;
        }
    }

    /// <summary>A selection held by an ancestor of the element under the point (the page or the
    /// document around a text run).</summary>
    private static string? SelectionFromAncestors(POINT pt)
    {
        var chain = new List<AutomationElement>();
        AddCandidateWithAncestors(ElementAtPoint(pt), new HashSet<string>(), chain);
        foreach (var ancestor in chain.Skip(1))
        {
            if (TryGetSelectedText(ancestor, out var text, out _, out _, out _, out _) && !string.IsNullOrWhiteSpace(text))
                return text;
        }
        return null;
    }

    /// <summary>Any selection at the point, editable or not, with its range for the context
    /// read.</summary>
    private static SelectionCapture? TryCaptureAnySelection(POINT pt)
    {
        foreach (var element in AutomationCandidates(pt, SelectionTrigger.Mouse, false))
        {
            // An element that reports a selection made only of whitespace is skipped, and the
            // search moves on.
            if (TryGetSelectedText(element, out var text, out var bounds, out _, out _, out var range)
                && !string.IsNullOrWhiteSpace(text))
                return new SelectionCapture(text, bounds, pt, range);
        }
        return null;
    }

    /// <summary>
    /// The gesture's selection through UI Automation, when it lies in an editable writing
    /// surface; null otherwise, and for canvas documents and blocked fields. Runs off the UI
    /// thread.
    /// </summary>
    private SelectionCapture? TryCaptureSelectionViaAutomation(POINT pt, SelectionTrigger trigger)
    {
        if (IsCanvasWebDoc()) return null;
        foreach (var element in AutomationCandidates(pt, trigger, allowAncestors: ForegroundShowsOwnSelectionUi()))
        {
            // One blocked candidate ends the search, as in SelectCurrentParagraph.
            if (WritingSupportIsBlocked(element)) return null;
            if (!TryGetSelectedText(element, out var text, out var bounds, out var readOnly, out var enclosing, out var range)
                || string.IsNullOrWhiteSpace(text))
                continue;
            if (!AutomationSelectionIsEditable(element, enclosing, readOnly, pt, trigger)) continue;
            return new SelectionCapture(text, bounds, pt, range);
        }
        return null;
    }

    /// <summary>The paragraph around a range, for context; null when it is no more than the
    /// selection itself.</summary>
    private static string? SurroundingParagraph(TextPatternRange range, string selectedText)
    {
        try
        {
            var paragraph = range.Clone();
            paragraph.ExpandToEnclosingUnit(TextUnit.Paragraph);
            string text = (paragraph.GetText(ParagraphCharCap) ?? "").Trim();
            if (text.Length == 0 || Normalize(text) == Normalize(selectedText)) return null;
            return text;
        }
        catch { return null; }
    }

    /// <summary>The text around the captured selection, when it was captured with a range.</summary>
    private string? ReadSurroundingsContext(string selectedText)
        => _scopeRange is { } range ? SurroundingParagraph(range, selectedText) : null;
}
