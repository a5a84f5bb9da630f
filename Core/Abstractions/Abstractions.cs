namespace CalbeRen.Core.Abstractions;

public enum InsertResult { Applied, ClipboardOnly, Failed }

// What a silent copy of the selection put on the clipboard: the plain text and the HTML fragment.
public sealed record RichCopy(string Text, string Html);

// Types text into the app that had focus, and reads and writes the clipboard for the bubble.
public interface ITextInjector
{
    IntPtr CurrentTarget();
    Task<InsertResult> InsertAsync(string text, IntPtr target);
    Task<InsertResult> InsertRichAsync(string text, string html, IntPtr target);
    Task<string?> CopySelectionAsync(bool preferAll = false);
    Task<bool> SelectAllAsync(IntPtr target);
    Task CollapseSelectionAsync();
    RichCopy? LastRichCopy { get; }
    string? ReadClipboardText();
    void CopyToClipboard(string text);
    void CopyToClipboardIfSafe(string text);
    void FocusWindow(IntPtr hwnd);
}

public sealed class HistoryEntry
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public string FinalText { get; set; } = "";
    public string Transcript { get; set; } = "";
    public string InputLanguage { get; set; } = "";
    public string OutputLanguage { get; set; } = "";
    public string Mode { get; set; } = "";
}

public interface IHistoryStore
{
    IReadOnlyList<HistoryEntry> LoadAll();
    void Add(HistoryEntry e);
    void Delete(IEnumerable<string> ids);
}

public enum ReviewDecision { Insert, Discard, ReRecord }

public sealed class ReviewContext
{
    public string YouSaid { get; set; } = "";
    public string YouSaidLanguage { get; set; } = "";
    public string Means { get; set; } = "";
    public string WillInsert { get; set; } = "";
    public string InsertLanguage { get; set; } = "";
    public bool EscInserts { get; set; }
}

public interface IReviewPanel
{
    Task<ReviewDecision> PresentAsync(ReviewContext context);
}

public interface IAudioRecorder
{
    event Action<float>? Level;
    void Start(string? deviceId);
    // The path of the finished WAV file.
    Task<string> StopAsync();
}

public interface ISounds
{
    void Start();
    void Stop();
    void Error();
}
