/*
 * Checks JsonlQueueStore's append-only file: each add or update writes a line, a reload keeps the
 * newest line per id, and the file is rewritten to one line per item on the 200th write.
 */
using AceResultsUploader.Core.Models;
using AceResultsUploader.Core.Queue;

namespace AceResultsUploader.Tests;

public class QueueStoreTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own queue file.
    /// </summary>
    private readonly string _path = Path.Combine(Temp.Dir(), "queue.jsonl");

    private static QueueItem NewItem(string path) => new() { Id = QueueItem.MakeId(path), FilePath = path, FileName = Path.GetFileName(path) };

    [Fact]
    public void ReloadKeepsTheLastLinePerIdAndSkipsCorruptLines()
    {
        var store = new JsonlQueueStore(_path);
        var item = NewItem("/r/a.json");
        store.TryAdd(item);
        store.TryAdd(NewItem("/r/b.json"));
        item.Status = QueueItemStatus.Success;
        store.Update(item);
        // A malformed line at the end of the file, which Load must skip without losing the good
        // lines.
        File.AppendAllText(_path, "{\"Id\": broken\n");

        var reloaded = new JsonlQueueStore(_path);
        reloaded.Load();

        // Item a has two lines (the add and the update) but is counted once, and its later Success
        // line is the one kept.
        Assert.Equal(2, reloaded.GetAll().Count);
        Assert.Equal(QueueItemStatus.Success, reloaded.Get(item.Id)!.Status);
        Assert.False(reloaded.TryAdd(NewItem("/r/a.json")));
    }

    [Fact]
    public void TheTwoHundredthWriteCompactsToOneLinePerItem()
    {
        var store = new JsonlQueueStore(_path);
        var a = NewItem("/r/a.json");
        store.TryAdd(a);
        store.TryAdd(NewItem("/r/b.json"));
        // Two adds and 197 updates make 199 lines; the next update is the 200th write, and it
        // leaves two lines, one per item.
        for (var i = 0; i < 197; i++) store.Update(a);
        Assert.Equal(199, File.ReadAllLines(_path).Length);

        a.Attempts = 3;
        store.Update(a);

        Assert.Equal(2, File.ReadAllLines(_path).Length);
        var reloaded = new JsonlQueueStore(_path);
        reloaded.Load();
        // The rewrite kept the newest state, so the change made just before it survives a reload.
        Assert.Equal(3, reloaded.Get(a.Id)!.Attempts);
    }
}
