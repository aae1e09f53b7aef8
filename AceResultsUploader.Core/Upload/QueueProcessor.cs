using System.Text.Json;
using AceResultsUploader.Core.Files;
using AceResultsUploader.Core.Logging;
using AceResultsUploader.Core.Models;
using AceResultsUploader.Core.Queue;
using AceResultsUploader.Core.Retry;

namespace AceResultsUploader.Core.Upload;

public sealed record QueueProgress(int Total, int Done, int Pending, int Failed);

/// <summary>
/// Drives a single pass over the queue. Picks pending items that are ready
/// to retry, uploads up to <paramref name="maxConcurrency"/> concurrently,
/// and classifies the result.
/// </summary>
public sealed class QueueProcessor
{
    private readonly IQueueStore _store;
    private readonly AceResultsApiClient _api;
    private readonly FileStabilityChecker _stability;
    private readonly FileLogger _log;
    private readonly int _maxConcurrency;

    public QueueProcessor(
        IQueueStore store,
        AceResultsApiClient api,
        FileStabilityChecker stability,
        FileLogger log,
        int maxConcurrency = 4)
    {
        _store = store;
        _api = api;
        _stability = stability;
        _log = log;
        _maxConcurrency = maxConcurrency;
    }

    /// <summary>
    /// Add a discovered file if it isn't already in the queue. The caller
    /// pre-filters by mtime cutoff before calling this — here we just dedupe.
    /// <paramref name="likelyStable"/> tells the uploader to skip the
    /// settle-wait when we already know the file is final (e.g. found by
    /// shallow scan after session end).
    /// </summary>
    public bool Enqueue(string filePath, bool likelyStable = false)
    {
        // The Id comes from the path alone, so re-enqueuing the same path is refused by TryAdd and
        // returns false.
        var item = new QueueItem
        {
            Id = QueueItem.MakeId(filePath),
            FilePath = filePath,
            FileName = Path.GetFileName(filePath),
            LikelyStableAtDiscovery = likelyStable
        };
        var added = _store.TryAdd(item);
        if (added)
            _log.Info($"File detected: {item.FileName}");
        return added;
    }

    /// <summary>
    /// Process every pending item that's currently ready. Returns a progress
    /// snapshot the UI can show.
    /// </summary>
    public async Task<QueueProgress> ProcessPendingAsync(
        string userId,
        string installToken,
        IProgress<QueueProgress>? progress = null,
        CancellationToken ct = default)
    {
        var now = DateTimeOffset.UtcNow;
        // Items are picked from a snapshot taken once at the start. Items that become ready or get
        // enqueued during the pass wait for the next call.
        var ready = _store.GetByStatus(QueueItemStatus.Pending)
            .Where(i => i.IsReadyForAttempt(now))
            .ToList();

        // This caps how many uploads run at once, including their file stability waits. A value of
        // zero would make every WaitAsync block until ct is cancelled.
        using var gate = new SemaphoreSlim(_maxConcurrency);
        var tasks = ready.Select(async item =>
        {
            await gate.WaitAsync(ct);
            try
            {
                await ProcessOneAsync(item, userId, installToken, ct);
            }
            finally
            {
                gate.Release();
            }
            // Progress is reported after the slot is released, once per finished item. It can be
            // raised from several tasks at once.
            ReportProgress(progress);
        });

        // A cancelled WaitAsync or an unhandled exception from ProcessOneAsync surfaces here after
        // all tasks finish.
        await Task.WhenAll(tasks);
        return CurrentProgress();
    }

    private async Task ProcessOneAsync(QueueItem item, string userId, string installToken, CancellationToken ct)
    {
        // Uploading is persisted before the slow stability wait. CurrentProgress counts the item
        // as pending while it is in flight.
        item.Status = QueueItemStatus.Uploading;
        item.LastAttemptAt = DateTimeOffset.UtcNow;
        _store.Update(item);

        // Wait for the file to settle so we don't send a half-written JSON.
        // If the target is locked by another process, treat as temporary
        // failure — almost always means the server is still flushing.
        var raw = await _stability.WaitAndReadAsync(item.FilePath, item.LikelyStableAtDiscovery, ct);
        if (raw is null)
        {
            ScheduleRetry(item, "File not readable yet");
            return;
        }

        // Parse to JsonElement so we send an object rather than a double-encoded
        // string. Server still gets raw_json for the audit trail.
        JsonElement parsed;
        try
        {
            parsed = JsonSerializer.Deserialize<JsonElement>(raw);
        }
        catch (JsonException ex)
        {
            // Bad JSON isn't recoverable by retry — surface a permanent
            // failure so the user can investigate.
            item.Status = QueueItemStatus.Failed;
            // Invalid JSON sets Failed on the first try, without going through the permanent-error
            // attempt limit.
            item.Attempts++;
            item.LastError = $"Invalid JSON: {ex.Message}";
            _store.Update(item);
            _log.Error($"Invalid JSON, will not retry automatically: {item.FileName} — {ex.Message}");
            return;
        }

        var outcome = await _api.ImportAsync(installToken, userId, item.FileName, raw, parsed, ct);

        if (outcome.Success && outcome.IsDuplicate)
        {
            item.Status = QueueItemStatus.Duplicate;
            _store.Update(item);
            _log.Info($"Duplicate detected: {item.FileName}");
            return;
        }

        if (outcome.Success)
        {
            item.Status = QueueItemStatus.Success;
            _store.Update(item);
            _log.Info($"Upload completed: {item.FileName}");
            return;
        }

        // Attempts counts every earlier failure, temporary ones included. For example, after 7
        // temporary failures, 3 permanent failures in a row reach 10 and stop.
        var attempt = item.Attempts + 1;
        item.LastError = outcome.ErrorMessage;
        // Temporary and unclassified failures are always rescheduled. Only permanent ones ever
        // stop, on the attempt that reaches the limit.
        if (outcome.ErrorKind == ErrorKind.Permanent
            && attempt >= BackoffCalculator.MaxAutomaticAttemptsForPermanentErrors)
        {
            item.Attempts = attempt;
            item.Status = QueueItemStatus.Failed;
            _store.Update(item);
            _log.Error($"Upload failed permanently after {item.Attempts} attempts: {item.FileName} — {outcome.ErrorMessage}");
            return;
        }

        // On this path Attempts is not yet incremented. ScheduleRetry does that, so each failure
        // counts exactly once.
        ScheduleRetry(item, outcome.ErrorMessage);
    }

    private void ScheduleRetry(QueueItem item, string? reason)
    {
        item.Attempts++;
        item.LastError = reason;
        item.Status = QueueItemStatus.Pending;
        // The delay uses the count before this failure. First failure: Attempts becomes 1,
        // DelayFor(0) = 5s. Sixth failure: DelayFor(5) = 1h.
        item.NextAttemptAt = BackoffCalculator.NextAttemptAt(item.Attempts - 1, DateTimeOffset.UtcNow);
        _store.Update(item);
        _log.Warning($"Retry scheduled for {item.FileName} at {item.NextAttemptAt:HH:mm:ss} — {reason}");
    }

    public QueueProgress CurrentProgress()
    {
        var all = _store.GetAll();
        // Duplicate counts as done, and Uploading counts as pending, so Total = Done + Pending +
        // Failed when no other status exists.
        var done = all.Count(i => i.Status is QueueItemStatus.Success or QueueItemStatus.Duplicate);
        var failed = all.Count(i => i.Status == QueueItemStatus.Failed);
        var pending = all.Count(i => i.Status is QueueItemStatus.Pending or QueueItemStatus.Uploading);
        return new QueueProgress(all.Count, done, pending, failed);
    }

    private void ReportProgress(IProgress<QueueProgress>? progress)
    {
        progress?.Report(CurrentProgress());
    }
}
