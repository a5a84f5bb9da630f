using System;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using CalbeRen.Platform;

namespace CalbeRen.App;

public sealed partial class SelectionBubble : IDisposable
{
    private async void MuteCurrentContext()
    {
        try
        {
            var siteKey = await RunOffThreadWithTimeoutAsync<string?>(CurrentMuteTargetKey, UiaReadTimeoutMs, null).ConfigureAwait(true);
            if (string.IsNullOrWhiteSpace(siteKey) && IsBrowser())
            {
                // Muting without a site key would silence the whole browser.
                Diag.Log("[bubble] mute: couldn't identify the site — not muting the whole browser");
                _window?.SetError("Couldn't identify this site — try again.");
                return;
            }
            // Outside browsers, an unreadable site key falls back to the key captured when the
            // bubble appeared.
            var muteKey = string.IsNullOrWhiteSpace(siteKey) ? _capturedMuteKey : siteKey;
            if (!string.IsNullOrWhiteSpace(muteKey) && !IsContextMuted(muteKey))
            {
                _settings.BubbleMutedContexts.Add(muteKey);
                _capturedMuteKey = muteKey;
                (System.Windows.Application.Current as App)?.PersistSettings();
            }
        }
        catch (Exception ex)
        {
            Diag.Log("[bubble] MuteCurrentContext EXCEPTION: " + ex.GetType().Name);
        }
        // The bubble closes after any mute attempt, including a failed one. The only exception is
        // the browser case above, which leaves its error visible.
        _window?.HideBubble();
    }

    private async void OnAction(BubbleAction action)
    {
        try
        {
            _window?.SetWorking();
            if (_window?.IsFieldBadge == true && !await CaptureForBadgeAsync().ConfigureAwait(true))
            {
                // A transform may already be running from an earlier action. Its working state
                // must not be cleared by this aborted one.
                if (!_busy)
                {
                    _window?.ClearWorking();
                }
                return;
            }
            if (!await ReadDeferredExcelSelectionAsync().ConfigureAwait(true))
            {
                if (!_busy)
                {
                    _window?.ClearWorking();
                }
                return;
            }
            // Badge mode has just captured the field itself. Only a selection bubble depends on
            // the selection captured earlier.
            if (_window?.IsFieldBadge != true && string.IsNullOrWhiteSpace(_capturedText))
            {
                Diag.Log("[bubble] action ignored: the captured selection is gone");
                HideBubbleNow();
                return;
            }
            if (action == BubbleAction.Translate)
            {
                // Text and app are copied into locals before the bubble is hidden, so the
                // translate lambda uses the values from this action.
                var text = _capturedText;
                var app = _capturedApp;
                // The cursor is read before hiding, so the card opens where the user clicked.
                GetCursorPos(out var cursor);
                HideBubbleNow();
                TranslateIntoCardAsync(cursor, () => Task.FromResult((text, (string?)null)), app);
                return;
            }
            var mode = action == BubbleAction.Fix ? "direct" : "improve";
            var (customPrompt, promptMode) = _settings.ComposePrompt(true);
            RunTransformAsync(mode, _settings.OutputLanguage, customPrompt, promptMode);
        }
        catch (Exception ex)
        {
            // This handler is async void, so an exception not caught here would escape to the
            // dispatcher.
            Diag.Log("[bubble] OnAction EXCEPTION: " + ex.GetType().Name + ": " + ex.Message);
            _window?.SetError("Something went wrong.");
        }
    }

    private async void OnBadgeTick(object? sender, EventArgs e)
    {
        if (_badgeBusy || _busy || _hook == null)
        {
            return;
        }
        if (!_settings.FieldBadgeMode)
        {
            _window?.HideFieldBadge();
            return;
        }
        if (_promptBox != null)
        {
            _window?.HideFieldBadge();
            return;
        }
        if (ClipboardShortcutSuppressed())
        {
            return;
        }
        var processName = ForegroundProcessName();
        if (IsSpreadsheetApp(processName) || IsGoogleSheetsWindow())
        {
            // Leaving the spreadsheet path drops the remembered cell corner, so a later cell badge
            // starts fresh.
            _haveLastCellCorner = false;
            _window?.HideFieldBadge();
            return;
        }
        var decision = EvaluatePassiveBadgeSurface(null, processName, false, false);
        if (!decision.AllowsBadge)
        {
            // The surface's mute key is kept even when the badge is refused, so the current
            // context still has a key.
            _capturedMuteKey = decision.MuteKey;
            _haveLastCellCorner = false;
            _window?.HideFieldBadge();
            LogSurfaceDecision("badge", decision);
            return;
        }
        if (_window != null && _window.IsVisible && !_window.IsFieldBadge)
        {
            return;
        }
        _badgeTickCount++;
        // Spreadsheets are probed on every third tick only.
        if (IsSpreadsheetForeground() && _badgeTickCount % 3 != 0)
        {
            return;
        }
        // Ticks keep arriving while the off-thread read is awaited. This flag makes any
        // overlapping tick return at once instead of starting a second read.
        _badgeBusy = true;
        try
        {
            try
            {
                var badgeInfo = await RunOffThreadWithTimeoutAsync<(double, double, FieldBadgeAnchor)?>(
                    ReadFocusedFieldBadgeInfo, UiaReadTimeoutMs, null).ConfigureAwait(true);
                // State can change during the await. The hook may be gone, or a selection bubble
                // may have taken the window, so both are checked again before the badge is shown.
                if (_hook == null)
                {
                    return;
                }
                if (_window != null && _window.IsVisible && !_window.IsFieldBadge)
                {
                    return;
                }
                if (badgeInfo is { } badge)
                {
                    if (_window == null)
                    {
                        _window = new BubbleWindow(OnAction, MuteCurrentContext, GetCustomPrompts, OnCustomPrompt, OpenPromptBox);
                    }
                    // The badge mutes per app. Only MuteCurrentContext can upgrade this to a site
                    // key.
                    _capturedMuteKey = AppMuteKey(processName);
                    _window.SetTranslateTarget(TranslateTarget());
                    _window.ShowFieldBadge(badge.Item1, badge.Item2, badge.Item3);
                }
                else
                {
                    _haveLastCellCorner = false;
                    _window?.HideFieldBadge();
                }
            }
            catch (Exception ex)
            {
                Diag.Log("[bubble] badge tick EXCEPTION: " + ex.GetType().Name);
            }
        }
        finally
        {
            _badgeBusy = false;
        }
    }

    private async void OnCustomPrompt(string promptText)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(promptText))
            {
                return;
            }
            if (_window?.IsFieldBadge == true && !await CaptureForBadgeAsync().ConfigureAwait(true))
            {
                return;
            }
            if (!await ReadDeferredExcelSelectionAsync().ConfigureAwait(true))
            {
                return;
            }
            // A custom prompt replaces the composed settings prompt. It is always sent trimmed, in
            // direct mode, as prompt-only.
            RunTransformAsync("direct", _settings.OutputLanguage, promptText.Trim(), "promptOnly");
        }
        catch (Exception ex)
        {
            Diag.Log("[bubble] OnCustomPrompt EXCEPTION: " + ex.GetType().Name + ": " + ex.Message);
            _window?.SetError("Something went wrong.");
        }
    }

    // Reports which selection source answers at a screen point: UI Automation first,
    // then the clipboard when UIA yields no text.
    internal static async Task<string> DescribeSelectionSourcesAsync(int x, int y, TextInjector injector, bool userJustCopied)
    {
        const string AncestorPrefix = "[ancestor] ";
        var pt = new POINT { X = x, Y = y };
        var report = new StringBuilder();
        var stopwatch = Stopwatch.StartNew();
        var uiaRead = Task.Run<string?>(() =>
        {
            foreach (var candidate in AutomationCandidates(pt, SelectionTrigger.Mouse, false))
            {
                if (TryGetSelectedText(candidate, out var selected, out _, out _, out _, out _) &&
                    !string.IsNullOrWhiteSpace(selected))
                {
                    return selected;
                }
            }
            var ancestorText = SelectionFromAncestors(pt);
            if (ancestorText != null)
            {
                // The prefix tags text that came from an ancestor element rather than a real
                // selection, so the report can say where it came from. It is stripped again below.
                return AncestorPrefix + ancestorText;
            }
            return null;
        });
        // Same race as in RunOffThreadTimedAsync: on timeout the UIA read keeps running
        // in the background. Result is read only when the read finished first, so it never blocks.
        var finished = await Task.WhenAny(uiaRead, Task.Delay(UiaReadTimeoutMs)).ConfigureAwait(true) == uiaRead;
        var text = finished ? uiaRead.Result : null;
        var fromAncestor = text?.StartsWith(AncestorPrefix, StringComparison.Ordinal) ?? false;
        if (fromAncestor)
        {
            // This is non-null because fromAncestor is true only when text starts with the prefix.
            text = text!.Substring(AncestorPrefix.Length);
        }
        string uiaOutcome;
        if (!finished)
        {
            uiaOutcome = "TIMED OUT";
        }
        else if (text != null)
        {
            uiaOutcome = $"len={text.Length}{(fromAncestor ? " (from the page/document)" : "")}";
        }
        else
        {
            uiaOutcome = "no text";
        }
        report.Append($"uia: {uiaOutcome} in {stopwatch.ElapsedMilliseconds}ms");
        // The clipboard fallback runs only when UIA produced no text or timed out.
        if (text != null)
        {
            return report.ToString();
        }
        // Restart so the clipboard time is reported apart from the UIA time.
        stopwatch.Restart();
        var copied = await GlobeClipboardFallbackAsync(injector, userJustCopied).ConfigureAwait(true);
        report.Append($" | {(userJustCopied ? "their copy" : "ctrl+c")}: {(copied == null ? "EMPTY" : $"len={copied.Length}")} in {stopwatch.ElapsedMilliseconds}ms");
        return report.ToString();
    }

    // Runs a synchronous probe on the thread pool; a timeout yields onTimeout and
    // TimedOut=true, a failed probe yields onTimeout and TimedOut=false.
    private static async Task<(T Result, bool TimedOut)> RunOffThreadTimedAsync<T>(Func<T> work, int timeoutMs, T onTimeout)
    {
        var task = Task.Run(work);
        // The probe is not cancelled on timeout. It keeps running on the pool and its result is
        // dropped, so a hung cross-process call can only delay itself, never the caller.
        if (await Task.WhenAny(task, Task.Delay(timeoutMs)).ConfigureAwait(false) != task)
        {
            Diag.Log($"[bubble] cross-process read timed out after {timeoutMs}ms — degrading");
            return (onTimeout, true);
        }
        try
        {
            // Awaiting rather than reading Result means a probe that threw surfaces its own
            // exception here instead of an AggregateException.
            return (await task.ConfigureAwait(false), false);
        }
        catch (Exception ex)
        {
            Diag.Log("[bubble] cross-process read failed: " + ex.GetType().Name);
            return (onTimeout, false);
        }
    }
}
