using System.Text.Json;
using CalbeRen.Core.Abstractions;

namespace CalbeRen.Platform;

// Dictation history in a JSON file (BaseDir\history.json by default), newest first.
public sealed class FileHistoryStore : IHistoryStore
{
    private readonly string _path;
    private readonly object _gate = new();
    private List<HistoryEntry>? _entries;

    public FileHistoryStore() : this(Path.Combine(AppPaths.BaseDir, "history.json")) { }

    public FileHistoryStore(string path) { _path = path; }

    // Entries older than this many days go at PruneExpired; 0 keeps everything.
    public int RetentionDays { get; set; }

    public IReadOnlyList<HistoryEntry> LoadAll()
    {
        lock (_gate) return Entries().ToList();
    }

    public void Add(HistoryEntry e)
    {
        lock (_gate)
        {
            Entries().Insert(0, e);
            Save();
        }
    }

    public void Delete(IEnumerable<string> ids)
    {
        var doomed = ids.ToHashSet();
        lock (_gate)
        {
            if (Entries().RemoveAll(e => doomed.Contains(e.Id)) > 0) Save();
        }
    }

    public void PruneExpired()
    {
        if (RetentionDays <= 0) return;
        var cutoff = DateTime.UtcNow.AddDays(-RetentionDays);
        lock (_gate)
        {
            if (Entries().RemoveAll(e => e.CreatedAt < cutoff) > 0) Save();
        }
    }

    // Read once; a missing or unreadable file starts an empty history.
    private List<HistoryEntry> Entries()
    {
        if (_entries != null) return _entries;
        try
        {
            _entries = File.Exists(_path) ? JsonSerializer.Deserialize<List<HistoryEntry>>(File.ReadAllText(_path)) : null;
        }
        catch (Exception ex)
        {
            Diag.Log("history: unreadable, starting empty: " + ex.Message);
        }
        return _entries ??= [];
    }

    // Written to a temporary file first, so a crash mid-write leaves the old history intact.
    private void Save()
    {
        try
        {
            var temp = _path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(_entries));
            File.Move(temp, _path, overwrite: true);
        }
        catch (Exception ex)
        {
            Diag.Log("history: save failed: " + ex.Message);
        }
    }
}
