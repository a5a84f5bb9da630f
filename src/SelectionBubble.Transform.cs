using System.Runtime.InteropServices;                       // GetGUIThreadInfo
using System.Runtime.Versioning;
using System.Windows;                                      // Clipboard
using System.Windows.Automation;                            // UI Automation — text READ
using System.Windows.Threading;                             // DispatcherTimer
using CalbeRen.Core.Abstractions;
using CalbeRen.Core.Api;
using CalbeRen.Core.Text;
using CalbeRen.Platform;
using WinFormsScreen = System.Windows.Forms.Screen;

namespace CalbeRen.App;

/// <summary>The selection bubble: takes the captured text, runs it through the backend transform
/// and pastes the result back into the app that owned the selection — or copies it to the
/// clipboard when pasting is not safe.</summary>
public sealed partial class SelectionBubble : IDisposable
{
    private async Task RunTransformAsync(string mode, string? target, string? customPrompt = null,
                                      string? promptMode = null)
    {
        // One action at a time: a second click while a rewrite is in flight, or with nothing
        // captured, does nothing.
        if (_busy || String.IsNullOrEmpty(_capturedText)) return;
        _busy = true;
        _window?.SetWorking();
        try
        {
            // The dictionary terms are rewritten into the text before it is sent.
            var replacedText = DictionaryReplacer.Apply(_settings.ActiveReplacements, _capturedText);

            // Voice snippets — expanded BEFORE the model, so the expansion is brought along
            // verbatim instead of being rephrased.
            var snippetResult = SnippetExpander.Apply(_settings.ActiveSnippets, replacedText);
            var sourceText = snippetResult.Text;
            // Only the snippets that actually fired become preserved terms, so the model keeps
            // their expansions word for word.
            var preservedTerms = PreserveTerms(snippetResult.Fired);

            // The glossary, narrowed to THIS transform's output language before it travels.
            var glossary = _settings.GlossaryForOutputLanguage();

            // The surrounding context is read off-thread, capped by a timeout — only for inputs
            // shorter than 600 chars; longer text is sent without it.
            var context = sourceText.Length >= ContextMaxLength
                ? null
                : await RunOffThreadWithTimeoutAsync(() => ReadSurroundingsContext(sourceText), UiaReadTimeoutMs);
            // A null context, from long text or a timed-out read, still goes through
            // ReadingContext, so the request shape stays the same.
            var readingContext = ReadingContext(context);

            // The selection's markup, so formatting survives the model round trip.
            _capturedHtml = await ReadSelectionMarkupAsync(_capturedText);

            var request = new TransformRequest
            {
                Text = sourceText,
                TransformMode = mode,
                Tone = _settings.Tone,
                ReadingLevel = "standard",
                TargetLanguage = target!,
                InputLanguage = "auto",
                InputAlreadyMetered = false,
                CustomPrompt = customPrompt,
                PromptMode = promptMode,
                PreserveTerms = preservedTerms.Count > 0 ? preservedTerms : null,
                Glossary = glossary.Count > 0 ? glossary : null,
                AppContext = _capturedApp,
                Context = readingContext
            };
            // ConfigureAwait(true) resumes on the UI thread, which the window calls and clipboard
            // work below need. Result is read only after the await, so it never blocks.
            var transform = TransformWithAuthRetryAsync(request);
            await transform.ConfigureAwait(true);

            // Validate: clean the wrapper, reject an empty or refused answer.
            var raw = (transform.Result.Text ?? "").Trim();
            // Quote-wrapped source stays as-is; plain sources get the wrapper strip.
            var cleaned = StartsWithQuote(sourceText) ? raw : TranscriptionValidator.CleanTransformOutput(raw);
            if (cleaned.Length == 0) throw new InvalidOperationException("empty result");
            // In promptOnly mode the third argument is false, so the output is checked under the
            // relaxed rule; every other mode passes true.
            if (TranscriptionValidator.ValidateTransform(sourceText, cleaned, promptMode != "promptOnly") == ValidationResult.Reject)
            {
                Diag.Log($"[bubble] rejected the model's output (len={cleaned.Length}) — leaving the text alone");
                _window?.SetError("Couldn't do that — try again.");
                return;
            }

            // ---- paste (with the original-selection restore) ------------------
            try
            {
                // If the user pressed a real clipboard shortcut while the rewrite was in flight,
                // clobbering the clipboard would lose their copy.
                if (ClipboardShortcutSuppressed())
                {
                    Diag.Log("[bubble] insert skipped: user clipboard shortcut during transform");
                    _window?.SetError("Paused — run it again when you're ready.");
                    return;
                }
                // Focus-switch guard: if the user moved to another WINDOW while the rewrite
                // was in flight, don't ship the result into it — copy + error instead.
                if (_capturedTarget != IntPtr.Zero && _injector.CurrentTarget() != _capturedTarget)
                {
                    Diag.Log("[bubble] window changed during the rewrite — result copied instead of pasted");
                    _injector.CopyToClipboard(cleaned);
                    _window?.SetError("Result copied — paste it manually.");
                    return;
                }
                // A result pasted into a different Excel cell would overwrite the wrong data, so a
                // lost edit session falls back to the clipboard.
                if (_excelEditorCapture && !SameExcelCellStillEditing())
                {
                    Diag.Log("[bubble] excel: no longer editing the same cell — result copied instead of pasted");
                    _injector.CopyToClipboard(cleaned);
                    _window?.SetError("Result copied — paste it manually.");
                    return;
                }
                // A whole-field capture replaces the entire field, so the field must be
                // re-selected first; if that fails, pasting would insert rather than replace.
                if (_wholeFieldCapture)
                {
                    var selected = false;
                    try { selected = await _injector.SelectAllAsync(_capturedTarget); } catch { }
                    if (!selected)
                    {
                        Diag.Log("[bubble] couldn't re-select the field — result copied instead of pasted");
                        _injector.CopyToClipboard(cleaned);
                        _window?.SetError("Result copied — paste it manually.");
                        return;
                    }
                }
                else
                {
                    // Restores the original selection range so the paste replaces exactly the
                    // captured text. A range that can no longer be selected is ignored, and the
                    // paste goes wherever the caret is.
                    try { _scopeRange?.Select(); } catch { }
                }
                var result = await PasteResultAsync(cleaned);
                switch (result)
                {
                    case InsertResult.Applied: _window?.HideBubble(); break;
                    // ClipboardOnly copies only when the injector deems the clipboard safe to
                    // overwrite; other non-applied results leave the clipboard as it was.
                    case InsertResult.ClipboardOnly: _injector.CopyToClipboardIfSafe(cleaned); _window?.SetError("Result copied — paste it manually."); break;
                    default: _window?.SetError("Result copied — paste it manually."); break;
                }
            }
            catch (Exception ex)
            {
                Diag.Log($"[bubble] insert FAILED: {ex}");
                // The copy is best-effort; a clipboard failure here must not hide the insert error
                // behind a second exception.
                try { _injector.CopyToClipboard(cleaned); } catch { }
                _window?.SetError("Result copied — paste it manually.");
            }
        }
        catch (Exception ex)
        {
            // Every reason you can't act → a calm error in the bubble.
            Diag.Log($"[bubble] action FAILED: {ex}");
            // 402 and 429 both show the service's own limit text when it sends one; an auth error
            // asks for a fresh sign-in, and anything else gets the generic retry message.
            _window?.SetError(ex is ApiException a && a.StatusCode is 402 or 429
                                  ? a.LimitMessage ?? "Free limit reached — upgrade in SyroLio."
                                  : ex is ApiException { IsAuthError: true } ? "Please sign in again in SyroLio."
                                  : "Couldn't do that — try again.");
        }
        finally
        {
            // The reset runs on every exit, including the early returns after a rejected answer or
            // a skipped paste, so the next action never sees a stale busy flag, range or
            // whole-field mode.
            _busy = false;
            _scopeRange = null;
            _wholeFieldCapture = false;
        }
    }
    #region Nested types

    /// <summary>
    /// Sequential layout matches the native struct the P/Invoke fills; cbSize must be set to the
    /// struct size before the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct GUITHREADINFO
    {
        public int cbSize;

        public int flags;

        public IntPtr hwndActive;

        public IntPtr hwndFocus;

        public IntPtr hwndCapture;

        public IntPtr hwndMenuOwner;

        public IntPtr hwndMoveSize;

        public IntPtr hwndCaret;

        public int rcCaretLeft;

        public int rcCaretTop;

        public int rcCaretRight;

        public int rcCaretBottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT
    {
        public int X;

        public int Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WinRect
    {
        public int Left;

        public int Top;

        public int Right;

        public int Bottom;
    }
    #endregion
}
