/*
 * Drives one dictation at a time through Idle, Listening and Transcribing. BeginHoldAsync
 * remembers the window that has focus and starts the recorder; EndHoldAsync stops it. ProcessAsync
 * then sends the WAV for transcription, applies replacements and snippets, optionally asks the
 * review panel, inserts into the remembered window and logs the result to history. Every path ends
 * in Idle, directly or through Fail, which also plays the error sound. Each entry point checks the
 * state first, so a call in the wrong state does nothing.
 */
using CalbeRen.Core.Abstractions;
using CalbeRen.Core.Api;
using CalbeRen.Core.Auth;
using CalbeRen.Core.Text;

namespace CalbeRen.Core.Dictation;

public enum DictationState { Idle, Listening, Transcribing }

// Records, has the service transcribe (and translate), lets the user review a translation and
// types the result into the app that had focus. Events may be raised from any thread.
public sealed class DictationController
{
    private readonly CalbeRenApi _api;
    private readonly IAudioRecorder _recorder;
    private readonly ITextInjector _injector;
    private readonly DicTextSettings _settings;
    private readonly AuthService _auth;
    private readonly IReviewPanel _review;
    private readonly ISounds _sounds;
    private readonly IHistoryStore _history;

    private DictationState _state = DictationState.Idle;
    /// <summary>
    /// The window focused when recording began; text goes there, not to wherever focus is when
    /// processing ends.
    /// </summary>
    private IntPtr _target;
    /// <summary>
    /// The last text handed to insertion, reused by PasteLastAsync and CopyLast; a discard or
    /// failure keeps the previous value.
    /// </summary>
    private string? _lastText;
    // A recording whose processing failed for a reason a retry can fix (service unreachable).
    private string? _retryWav;
    /// <summary>
    /// Kept with _retryWav so a retry inserts into the window of the original dictation.
    /// </summary>
    private IntPtr _retryTarget;

    /// <summary>
    /// Carries the message and whether it reports an error.
    /// </summary>
    public event Action<string, bool>? Status;
    public event Action<DictationState>? StateChanged;
    public event Action<float>? AudioLevel;
    public event Action? SignInRequired;

    public DictationController(CalbeRenApi api, IAudioRecorder recorder, ITextInjector injector,
        DicTextSettings settings, AuthService auth, IReviewPanel review, ISounds sounds, IHistoryStore history)
    {
        _api = api;
        _recorder = recorder;
        _injector = injector;
        _settings = settings;
        _auth = auth;
        _review = review;
        _sounds = sounds;
        _history = history;
        // Recorder levels arrive on the capture thread, so AudioLevel handlers run there too.
        _recorder.Level += level => AudioLevel?.Invoke(level);
    }

    /// <summary>
    /// False while recording or transcribing, so a retry cannot overlap an active dictation.
    /// </summary>
    public bool CanRetryLast => _retryWav != null && _state == DictationState.Idle;

    /// <summary>
    /// One shortcut both starts and stops recording; while transcribing it is ignored.
    /// </summary>
    public Task ToggleAsync() => _state switch
    {
        DictationState.Idle => BeginHoldAsync(),
        DictationState.Listening => EndHoldAsync(),
        _ => Task.CompletedTask,
    };

    public Task BeginHoldAsync()
    {
        if (_state != DictationState.Idle) return Task.CompletedTask;
        if (!_auth.IsLoggedIn)
        {
            SignInRequired?.Invoke();
            return Task.CompletedTask;
        }
        // The target is taken before the user speaks, so focus changes during recording do not
        // move the insertion point.
        StartRecording(_injector.CurrentTarget());
        return Task.CompletedTask;
    }

    public async Task EndHoldAsync()
    {
        if (_state != DictationState.Listening) return;
        // Set before the await so a second end or toggle during the stop is ignored.
        SetState(DictationState.Transcribing);
        string wav;
        try
        {
            wav = await _recorder.StopAsync();
        }
        catch (Exception ex)
        {
            // Fail returns the state to Idle, so a new recording can start.
            Fail("Recording failed: " + ex.Message);
            return;
        }
        // The stop cue plays only after the recorder stopped without error.
        _sounds.Stop();
        await ProcessAsync(wav, _target);
    }

    public async Task RetryLastAsync()
    {
        if (!CanRetryLast) return;
        // Cleared before processing; if the service fails again, ProcessAsync stores it once more.
        var wav = _retryWav!;
        _retryWav = null;
        SetState(DictationState.Transcribing);
        await ProcessAsync(wav, _retryTarget);
    }

    public async Task PasteLastAsync()
    {
        if (string.IsNullOrEmpty(_lastText)) return;
        await _injector.InsertAsync(_lastText, _injector.CurrentTarget());
    }

    public void CopyLast()
    {
        if (!string.IsNullOrEmpty(_lastText)) _injector.CopyToClipboard(_lastText);
    }

    private void StartRecording(IntPtr target)
    {
        _target = target;
        try
        {
            _recorder.Start(_settings.MicrophoneDeviceId);
        }
        catch (Exception ex)
        {
            Fail("Could not start the microphone: " + ex.Message);
            return;
        }
        _sounds.Start();
        SetState(DictationState.Listening);
    }

    private async Task ProcessAsync(string wav, IntPtr target)
    {
        bool keepWav = false;
        // A newer recording replaces one kept for a retry, so "Retry last" never brings back an older one.
        if (_retryWav != null) { TryDelete(_retryWav); _retryWav = null; }
        try
        {
            var result = await TranscribeWithAuthRetryAsync(wav);
            // Replacements run before snippet expansion, so a replacement's output can itself
            // match a snippet trigger.
            var text = DictionaryReplacer.Apply(_settings.ActiveReplacements, result.Text ?? "");
            text = SnippetExpander.Apply(_settings.ActiveSnippets, text).Text.Trim();
            // Empty text after trimming is treated as silence; the finally block still deletes the
            // WAV.
            if (text.Length == 0)
            {
                Fail("Nothing was heard. Try again a little closer to the microphone.");
                return;
            }

            // The language the user speaks: the one chosen, or what the service heard when on auto.
            var input = _settings.EffectiveInputLanguage;
            // On auto with no language reported, spoken is empty and the review step is skipped.
            var spoken = input != "auto" ? input : result.Language ?? "";
            // Review appears only when the base languages differ: speaking fr-CA with output fr-FR
            // inserts directly, speaking de with output en-US asks first.
            if (_settings.ReviewTranslations && spoken.Length > 0
                && DicTextSettings.BaseLanguage(spoken) != DicTextSettings.BaseLanguage(_settings.OutputLanguage))
            {
                var decision = await _review.PresentAsync(new ReviewContext
                {
                    YouSaid = result.Transcript ?? "",
                    YouSaidLanguage = spoken,
                    Means = result.Meaning ?? "",
                    WillInsert = text,
                    InsertLanguage = _settings.OutputLanguage,
                    EscInserts = _settings.EscInserts,
                });
                // Discard ends in Idle without inserting and is not reported as an error.
                if (decision == ReviewDecision.Discard)
                {
                    Status?.Invoke("Discarded", false);
                    SetState(DictationState.Idle);
                    return;
                }
                if (decision == ReviewDecision.ReRecord)
                {
                    // Idle first, because StartRecording does not check the state; the new
                    // recording targets the same window, and this WAV is still deleted by the
                    // finally block.
                    SetState(DictationState.Idle);
                    StartRecording(target);
                    return;
                }
            }

            // Stored before inserting, so Paste last can recover the text even when insertion
            // fails.
            _lastText = text;
            var inserted = await _injector.InsertAsync(text, target);
            // The entry is logged whatever the insertion result.
            _history.Add(new HistoryEntry
            {
                FinalText = text,
                Transcript = result.Transcript ?? "",
                InputLanguage = spoken,
                OutputLanguage = _settings.OutputLanguage,
                Mode = _settings.TransformMode,
            });
            // Only a Failed insertion is reported as an error; clipboard-only counts as success
            // with a hint.
            Status?.Invoke(inserted switch
            {
                InsertResult.Applied => "Inserted",
                InsertResult.ClipboardOnly => "Copied to the clipboard — paste it with Ctrl+V",
                _ => "Could not type the text — use Paste last transcript",
            }, inserted == InsertResult.Failed);
            SetState(DictationState.Idle);
        }
        catch (ApiException ex) when (ex.StatusCode is 402 or 429)
        {
            // Payment and rate-limit answers show the service's own limit message when it sent
            // one.
            Fail(string.IsNullOrWhiteSpace(ex.LimitMessage) ? ex.Message : ex.LimitMessage);
        }
        catch (ApiException ex) when (ex.IsAuthError)
        {
            // Auth failures that survive TranscribeWithAuthRetryAsync end here, and the recording
            // is not kept for a retry.
            Fail("Your session has ended. Please sign in again in DicText.");
        }
        catch (Exception ex)
        {
            // Any other exception, including network errors, ApiExceptions with other codes and
            // failures of review or insertion, keeps the WAV and target for Retry last.
            keepWav = true;
            _retryWav = wav;
            _retryTarget = target;
            Fail("Could not reach the service (" + ex.Message + "). Use Retry last dictation.");
        }
        finally
        {
            // Runs on every path, including Discard, ReRecord and empty text, so only a retryable
            // failure leaves the file on disk.
            if (!keepWav) TryDelete(wav);
        }
    }

    // Refreshes only when needed; an auth error is retried once after a forced refresh.
    private async Task<TranscriptionResult> TranscribeWithAuthRetryAsync(string wav)
    {
        // With force false the token is refreshed only when needed; a failed refresh is raised as
        // a 401 ApiException so ProcessAsync handles it as a service error.
        if (!await _auth.EnsureValidAccessTokenAsync(false))
            throw new ApiException(401, "Could not refresh session");
        try
        {
            return await _api.TranscribeAsync(wav, Options(), _auth.EffectiveApiKey, _auth.DeviceId, default);
        }
        catch (ApiException ex) when (ex.IsAuthError && _auth.IsLoggedIn)
        {
            // At most one forced refresh and one resend; if the refresh fails, the original
            // exception is rethrown.
            if (!await _auth.EnsureValidAccessTokenAsync(true)) throw;
            return await _api.TranscribeAsync(wav, Options(), _auth.EffectiveApiKey, _auth.DeviceId, default);
        }
    }

    /// <summary>
    /// Built from the settings at send time. forSelection false adds FormatStyle's layout line, and
    /// only the glossary entries meant for the output language are sent.
    /// </summary>
    private TranscriptionOptions Options()
    {
        var (customPrompt, promptMode) = _settings.ComposePrompt(false);
        return new TranscriptionOptions
        {
            InputLanguage = _settings.EffectiveInputLanguage,
            OutputLanguage = _settings.OutputLanguage,
            TransformMode = _settings.TransformMode,
            Tone = _settings.Tone,
            CustomPrompt = customPrompt,
            PromptMode = promptMode,
            Vocabulary = _settings.ActiveVocabulary,
            Glossary = _settings.GlossaryForOutputLanguage(),
        };
    }

    private void Fail(string message)
    {
        _sounds.Error();
        Status?.Invoke(message, true);
        SetState(DictationState.Idle);
    }

    private void SetState(DictationState state)
    {
        _state = state;
        StateChanged?.Invoke(state);
        // Both EndHoldAsync and RetryLastAsync enter Transcribing here, so both post the same
        // status.
        if (state == DictationState.Transcribing) Status?.Invoke("Transcribing…", false);
    }

    private static void TryDelete(string path)
    {
        // Only file-system errors are swallowed; File.Delete does not throw for a file that is
        // already gone.
        try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
