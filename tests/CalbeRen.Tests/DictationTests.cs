/*
 * Drives DictationController end to end against the fixture server, using fakes for the recorder,
 * text injector, review panel, sounds and history. RigAsync wires the controller to a real
 * CalbeRenApi and AuthService and records every StateChanged and Status event it raises. Each pair
 * of ToggleAsync calls starts and then stops a recording. The stop sends the WAV to the service,
 * and the result is then inserted, passed to review, or reported as an error.
 */
using CalbeRen.Core;
using CalbeRen.Core.Abstractions;
using CalbeRen.Core.Api;
using CalbeRen.Core.Auth;
using CalbeRen.Core.Dictation;

namespace CalbeRen.Tests;

public class DictationTests(ApiServerFixture server) : IClassFixture<ApiServerFixture>
{
    /// <summary>
    /// Fake recorder that counts Start calls and raises one level reading. Each StopAsync writes a
    /// new WAV of the fixed length.
    /// </summary>
    sealed class Recorder(double seconds) : IAudioRecorder
    {
        public int Starts;
        public event Action<float>? Level;
        public void Start(string? deviceId) { Starts++; Level?.Invoke(0.5f); }
        public Task<string> StopAsync() => Task.FromResult(ApiServerFixture.WriteWav(seconds));
    }

    sealed class Injector : ITextInjector
    {
        /// <summary>
        /// Target starts at 7. Tests change it to 99 after recording has begun, to tell the window
        /// captured at start from the current one.
        /// </summary>
        public IntPtr Target = 7;
        public readonly List<(string Text, IntPtr Target)> Inserted = [];
        public readonly List<string> Copied = [];
        public IntPtr CurrentTarget() => Target;
        /// <summary>
        /// Records each insertion with its target and always reports Applied. InsertRichAsync goes
        /// through the same list.
        /// </summary>
        public Task<InsertResult> InsertAsync(string text, IntPtr target) { Inserted.Add((text, target)); return Task.FromResult(InsertResult.Applied); }
        public Task<InsertResult> InsertRichAsync(string text, string html, IntPtr target) => InsertAsync(text, target);
        public Task<string?> CopySelectionAsync(bool preferAll = false) => Task.FromResult<string?>(null);
        public Task<bool> SelectAllAsync(IntPtr target) => Task.FromResult(false);
        public Task CollapseSelectionAsync() => Task.CompletedTask;
        public RichCopy? LastRichCopy => null;
        /// <summary>
        /// Reading the clipboard returns the last text copied, so copy and read stay consistent
        /// within a test.
        /// </summary>
        public string? ReadClipboardText() => Copied.LastOrDefault();
        public void CopyToClipboard(string text) => Copied.Add(text);
        public void CopyToClipboardIfSafe(string text) => Copied.Add(text);
        public void FocusWindow(IntPtr hwnd) { }
    }

    /// <summary>
    /// Returns the scripted decisions in order. Queue.Dequeue throws if the controller asks for
    /// more decisions than were given, and a Review built with no decisions throws the first time
    /// it is asked.
    /// </summary>
    sealed class Review(params ReviewDecision[] decisions) : IReviewPanel
    {
        readonly Queue<ReviewDecision> _decisions = new(decisions);
        public readonly List<ReviewContext> Shown = [];
        public Task<ReviewDecision> PresentAsync(ReviewContext context) { Shown.Add(context); return Task.FromResult(_decisions.Dequeue()); }
    }

    sealed class Sounds : ISounds
    {
        public void Start() { }
        public void Stop() { }
        public void Error() { }
    }

    sealed class History : IHistoryStore
    {
        public readonly List<HistoryEntry> Entries = [];
        public IReadOnlyList<HistoryEntry> LoadAll() => Entries;
        /// <summary>
        /// New entries go to the front, so LoadAll lists them newest first.
        /// </summary>
        public void Add(HistoryEntry e) => Entries.Insert(0, e);
        public void Delete(IEnumerable<string> ids) => Entries.RemoveAll(e => ids.Contains(e.Id));
    }

    /// <summary>
    /// Bundles the controller with its fakes and the event logs the tests assert on.
    /// </summary>
    sealed record Rig(DictationController Controller, Recorder Recorder, Injector Injector, Review Review, History History,
        List<DictationState> States, List<(string Text, bool IsError)> Statuses);

    static async Task<Rig> RigAsync(string baseUrl, DicTextSettings? settings = null, Review? review = null, bool signIn = true)
    {
        var auth = new AuthService(new ApiTests.MemoryStore(), "device-1", "Tests", baseUrl);
        if (signIn) await auth.SignInAsync($"{Guid.NewGuid():N}@example.test", "secret");
        // The rig is built before the controller because the controller needs the rig's fakes. The
        // with expression then fills in the controller while keeping the same list objects the
        // event handlers write to.
        var rig = new Rig(null!, new Recorder(2.4), new Injector(), review ?? new Review(), new History(), [], []);
        var controller = new DictationController(new CalbeRenApi(baseUrl, "hw-1"), rig.Recorder, rig.Injector,
            settings ?? new DicTextSettings(), auth, rig.Review, new Sounds(), rig.History);
        controller.StateChanged += rig.States.Add;
        controller.Status += (text, isError) => rig.Statuses.Add((text, isError));
        return rig with { Controller = controller };
    }

    [Fact]
    public async Task Toggling_twice_inserts_the_transcript_into_the_remembered_target_and_keeps_it_in_history()
    {
        var rig = await RigAsync(server.BaseUrl);
        // The first toggle starts listening and remembers target 7. Changing the target before the
        // second toggle shows that the insert goes to the remembered window.
        await rig.Controller.ToggleAsync();
        rig.Injector.Target = 99;
        await rig.Controller.ToggleAsync();

        Assert.Equal([DictationState.Listening, DictationState.Transcribing, DictationState.Idle], rig.States);
        Assert.Equal([("Recording of 2.4 seconds.", (IntPtr)7)], rig.Injector.Inserted);
        Assert.Equal("Recording of 2.4 seconds.", Assert.Single(rig.History.Entries).FinalText);
        Assert.Equal([("Transcribing…", false), ("Inserted", false)], rig.Statuses);
        // A dictation that succeeded leaves nothing to retry.
        Assert.False(rig.Controller.CanRetryLast);
    }

    [Fact]
    public async Task Signed_out_asks_for_sign_in_and_records_nothing()
    {
        var rig = await RigAsync(server.BaseUrl, signIn: false);
        var asked = 0;
        rig.Controller.SignInRequired += () => asked++;
        await rig.Controller.ToggleAsync();
        // Signed out, the controller raises SignInRequired once and never starts the recorder or
        // changes state.
        Assert.Equal((1, 0), (asked, rig.Recorder.Starts));
        Assert.Empty(rig.States);
    }

    [Fact]
    public async Task A_reviewed_translation_can_be_discarded_or_recorded_again()
    {
        // Input and output languages differ here, so each result goes to the review panel. The
        // panel first answers Discard and then ReRecord.
        var settings = new DicTextSettings { InputLanguage = "de-DE", OutputLanguage = "en-US" };
        var rig = await RigAsync(server.BaseUrl, settings, new Review(ReviewDecision.Discard, ReviewDecision.ReRecord));
        await rig.Controller.ToggleAsync();
        await rig.Controller.ToggleAsync();
        Assert.Empty(rig.Injector.Inserted);
        Assert.Equal(("de-DE", "en-US"), (rig.Review.Shown[0].YouSaidLanguage, rig.Review.Shown[0].InsertLanguage));

        // ReRecord at once starts a third recording. That is why Starts reaches 3, the last state
        // is Listening and nothing is inserted.
        await rig.Controller.ToggleAsync();
        await rig.Controller.ToggleAsync();
        Assert.Equal(2, rig.Review.Shown.Count);
        Assert.Equal(3, rig.Recorder.Starts);
        Assert.Equal(DictationState.Listening, rig.States.Last());
        Assert.Empty(rig.Injector.Inserted);
    }

    [Fact]
    public async Task The_quota_answer_shows_the_service_limit_text()
    {
        // With a free quota of 0, the first transcription gets 402.
        await using var limited = await ApiServerFixture.StartNewAsync(freeTransforms: 0);
        var rig = await RigAsync(limited.BaseUrl);
        await rig.Controller.ToggleAsync();
        await rig.Controller.ToggleAsync();
        var (text, isError) = rig.Statuses.Last();
        Assert.True(isError);
        // The error status quotes the service's limit text, the controller returns to Idle, and a
        // refused quota is not offered for retry.
        Assert.Contains("today's 0 free transforms", text);
        Assert.Equal(DictationState.Idle, rig.States.Last());
        Assert.False(rig.Controller.CanRetryLast);
    }

    [Fact]
    public async Task A_dictation_the_service_missed_is_retried_once_it_is_back()
    {
        await using var flaky = await ApiServerFixture.StartNewAsync();
        var rig = await RigAsync(flaky.BaseUrl);
        // The server stops after sign-in, so the stored token is valid but the transcription
        // request cannot reach the service.
        await flaky.StopAsync();
        await rig.Controller.ToggleAsync();
        await rig.Controller.ToggleAsync();
        Assert.True(rig.Statuses.Last().IsError);
        Assert.True(rig.Controller.CanRetryLast);
        Assert.Empty(rig.Injector.Inserted);

        await flaky.StartAsync();
        // The retry uses the missed dictation and inserts it into target 7, the window remembered
        // when that dictation began.
        await rig.Controller.RetryLastAsync();
        Assert.Equal([("Recording of 2.4 seconds.", (IntPtr)7)], rig.Injector.Inserted);
        Assert.False(rig.Controller.CanRetryLast);

        // A missed dictation followed by a newer one that goes through leaves nothing to retry.
        await flaky.StopAsync();
        await rig.Controller.ToggleAsync();
        await rig.Controller.ToggleAsync();
        await flaky.StartAsync();
        // The newer dictation succeeds, which clears the earlier miss. Only two inserts exist in
        // total, and there is nothing left to retry.
        await rig.Controller.ToggleAsync();
        await rig.Controller.ToggleAsync();
        Assert.Equal(2, rig.Injector.Inserted.Count);
        Assert.False(rig.Controller.CanRetryLast);
    }

    [Fact]
    public async Task Paste_and_copy_last_use_the_last_text()
    {
        var rig = await RigAsync(server.BaseUrl);
        await rig.Controller.ToggleAsync();
        await rig.Controller.ToggleAsync();
        rig.Injector.Target = 99;
        // PasteLastAsync inserts into the current target, 99, not the remembered one. CopyLast
        // puts the same text on the clipboard.
        await rig.Controller.PasteLastAsync();
        rig.Controller.CopyLast();
        Assert.Equal(("Recording of 2.4 seconds.", (IntPtr)99), rig.Injector.Inserted.Last());
        Assert.Equal(["Recording of 2.4 seconds."], rig.Injector.Copied);
    }
}
