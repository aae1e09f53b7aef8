/*
 * Runs QueueProcessor and ResultsWatcherService over a temporary results folder, with a fake
 * server whose reply depends on the uploaded file's name. Files are enqueued by the watcher or
 * directly, a pass then uploads the items that are due, and each item's status, attempt count and
 * next attempt time are read back from the store.
 */
using System.Net;
using AceResultsUploader.App.Watching;
using AceResultsUploader.Core.Files;
using AceResultsUploader.Core.Logging;
using AceResultsUploader.Core.Models;
using AceResultsUploader.Core.Queue;
using AceResultsUploader.Core.Upload;

namespace AceResultsUploader.Tests;

public class UploadTests
{
    /// <summary>
    /// A new folder for each test, because xUnit makes a new instance for each test.
    /// </summary>
    private readonly string _dir = Temp.Dir();
    private readonly string _results;
    private readonly JsonlQueueStore _store;
    private readonly ReplyHandler _server;
    private readonly QueueProcessor _processor;
    private readonly FileLogger _log;

    public UploadTests()
    {
        _results = Directory.CreateDirectory(Path.Combine(_dir, "results")).FullName;
        _store = new JsonlQueueStore(Path.Combine(_dir, "queue.jsonl"));
        _log = new FileLogger(Path.Combine(_dir, "app.log"));
        // The server's reply depends on the uploaded file's name.
        _server = new ReplyHandler(body =>
            body.Contains("dup") ? (HttpStatusCode.OK, """{"success":true,"duplicate":true}""")
            : body.Contains("busy") ? (HttpStatusCode.ServiceUnavailable, """{"success":false}""")
            : body.Contains("denied") ? (HttpStatusCode.Unauthorized, """{"success":false,"error":"Invalid token"}""")
            : (HttpStatusCode.OK, """{"success":true}"""));
        // Zero waits make the stability check read each file at once.
        _processor = new QueueProcessor(_store, ReplyHandler.Client(_server), new FileStabilityChecker(TimeSpan.Zero, 1, TimeSpan.Zero), _log);
    }

    private string Result(string name, string content = """{"laps":[1,2]}""")
    {
        var path = Path.Combine(_results, name);
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>
    /// Null-forgiving only; it gives null when the path was never queued, and the polling loop
    /// below relies on that.
    /// </summary>
    private QueueItem Item(string name) => _store.Get(QueueItem.MakeId(Path.Combine(_results, name)))!;

    [Fact]
    public async Task WatchedFilesAreQueuedOnceAndUploaded()
    {
        Result("race1.json");
        using var watcher = new ResultsWatcherService(_results, _processor, _log, TimeSpan.FromHours(1));
        watcher.Start();
        // A file that already exists is queued during Start, with no polling needed.
        Assert.NotNull(Item("race1.json"));

        Result("race2.json");
        // A new file is noticed through a watcher event, so this polls for up to 10 seconds.
        for (var i = 0; i < 100 && Item("race2.json") is null; i++) await Task.Delay(100);
        Assert.NotNull(Item("race2.json"));
        // Enqueuing a path that is already queued returns false.
        Assert.False(_processor.Enqueue(Path.Combine(_results, "race1.json"), true));

        var reloaded = new JsonlQueueStore(Path.Combine(_dir, "queue.jsonl"));
        reloaded.Load();
        Assert.Equal(2, reloaded.GetAll().Count);

        var progress = await _processor.ProcessPendingAsync("user-1", "tok-1");

        // Two items processed, both uploaded, none left for retry, none failed.
        Assert.Equal(new QueueProgress(2, 2, 0, 0), progress);
        Assert.All(_server.Requests, r => Assert.Equal(("/api/import", "tok-1"), (r.Path, r.Token)));
        // The upload carries the file name and the file's parsed content under "json", not the raw
        // text.
        Assert.Contains(_server.Requests, r => r.Body.Contains("\"file_name\":\"race2.json\"") && r.Body.Contains("\"json\":{\"laps\":[1,2]}"));
        Assert.Equal(QueueItemStatus.Success, Item("race1.json").Status);
        Assert.Contains("File detected: race2.json", File.ReadAllText(Path.Combine(_dir, "app.log")));
    }

    [Fact]
    public async Task PassSortsOutSuccessDuplicateAndInvalidJson()
    {
        // The fake server answers dup.json as a duplicate, and broken.json is not valid JSON.
        _processor.Enqueue(Result("good.json"), true);
        _processor.Enqueue(Result("dup.json"), true);
        _processor.Enqueue(Result("broken.json", "{not json"), true);

        var progress = await _processor.ProcessPendingAsync("user-1", "tok-1");

        Assert.Equal(QueueItemStatus.Success, Item("good.json").Status);
        Assert.Equal(QueueItemStatus.Duplicate, Item("dup.json").Status);
        Assert.Equal(QueueItemStatus.Failed, Item("broken.json").Status);
        Assert.Equal(1, Item("broken.json").Attempts);
        // Only two requests: invalid JSON fails locally on its first attempt and is never sent.
        Assert.Equal(2, _server.Requests.Count);
        Assert.Equal(new QueueProgress(3, 2, 0, 1), progress);
    }

    [Fact]
    public async Task FailuresAreRetriedLaterAndPermanentOnesStopAtTheTenthAttempt()
    {
        // busy.json gets a 503, which is temporary; both denied files get a 401, which is
        // permanent.
        _processor.Enqueue(Result("busy.json"), true);
        _processor.Enqueue(Result("denied-new.json"), true);
        _processor.Enqueue(Result("denied-old.json"), true);
        var seen = Item("denied-old.json");
        // Nine earlier attempts make this pass its tenth.
        seen.Attempts = 9;
        _store.Update(seen);

        var before = DateTimeOffset.UtcNow;
        var progress = await _processor.ProcessPendingAsync("user-1", "tok-1");

        var busy = Item("busy.json");
        Assert.Equal((QueueItemStatus.Pending, 1), (busy.Status, busy.Attempts));
        // No attempts had been made before, so the delay is the first 5 s step, checked with a
        // second of slack each way.
        Assert.InRange(busy.NextAttemptAt!.Value, before.AddSeconds(4), DateTimeOffset.UtcNow.AddSeconds(6));
        // A permanent error before the tenth attempt still leaves the item pending, to be tried
        // again.
        Assert.Equal((QueueItemStatus.Pending, 1), (Item("denied-new.json").Status, Item("denied-new.json").Attempts));
        var old = Item("denied-old.json");
        Assert.Equal((QueueItemStatus.Failed, 10, "Invalid token"), (old.Status, old.Attempts, old.LastError));
        Assert.Equal(new QueueProgress(3, 0, 2, 1), progress);

        // Nothing is due again until the backoff has passed.
        await _processor.ProcessPendingAsync("user-1", "tok-1");
        // Still only the three requests from the first pass, so neither pending item was due yet.
        Assert.Equal(3, _server.Requests.Count);
    }
}
