/*
 * Checks that FileHistoryStore keeps entries in a JSON file, orders them, prunes them and recovers
 * from a bad file. xUnit creates a fresh instance for each test, so every test gets its own
 * temporary directory, and Dispose removes it. Opening a new store on the same path shows what
 * actually reached the disk.
 */
using CalbeRen.Core.Abstractions;
using CalbeRen.Platform;

namespace CalbeRen.Tests;

public sealed class FileHistoryStoreTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("calberen-history-").FullName;
    private string FilePath => Path.Combine(_dir, "history.json");

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// CreatedAt is moved back by the given number of days so that retention can be tested.
    /// </summary>
    private static HistoryEntry Entry(string text, double daysAgo = 0) =>
        new() { FinalText = text, CreatedAt = DateTime.UtcNow.AddDays(-daysAgo) };

    [Fact]
    public void Entries_come_newest_first_survive_a_reopen_and_delete_by_id()
    {
        var store = new FileHistoryStore(FilePath);
        var first = Entry("first");
        var second = Entry("second");
        var third = Entry("third");
        store.Add(first);
        store.Add(second);
        store.Add(third);

        var reopened = new FileHistoryStore(FilePath);
        Assert.Equal(["third", "second", "first"], reopened.LoadAll().Select(e => e.FinalText));
        // The oldest entry's timestamp must read back exactly after a reopen.
        Assert.Equal(first.CreatedAt, reopened.LoadAll()[2].CreatedAt);

        // Unknown ids are ignored, and the remaining entries are deleted in whatever order their
        // ids are given.
        reopened.Delete([third.Id, first.Id, "unknown"]);
        Assert.Equal([second.Id], new FileHistoryStore(FilePath).LoadAll().Select(e => e.Id));
    }

    [Fact]
    public void PruneExpired_drops_entries_past_the_retention_and_zero_keeps_all()
    {
        var store = new FileHistoryStore(FilePath);
        store.Add(Entry("old", daysAgo: 40));
        store.Add(Entry("recent", daysAgo: 2));

        // With RetentionDays left at its default, pruning keeps even the entry from 40 days ago.
        store.PruneExpired();
        Assert.Equal(2, store.LoadAll().Count);

        store.RetentionDays = 30;
        // With 30 days, the 40-day-old entry is dropped and the 2-day-old one is kept. The reopen
        // proves that pruning wrote the file.
        store.PruneExpired();
        Assert.Equal(["recent"], new FileHistoryStore(FilePath).LoadAll().Select(e => e.FinalText));
    }

    [Fact]
    public void An_unreadable_file_starts_an_empty_history_that_still_saves()
    {
        // A file that is not valid JSON gives an empty history rather than an exception, and the
        // next Add overwrites it with valid content.
        File.WriteAllText(FilePath, "{ not json");
        var store = new FileHistoryStore(FilePath);
        Assert.Empty(store.LoadAll());

        store.Add(Entry("after"));
        Assert.Equal(["after"], new FileHistoryStore(FilePath).LoadAll().Select(e => e.FinalText));
    }
}
