using System.Security.Cryptography;
using System.Text;

namespace AceResultsUploader.Core.Models
{
    /// <summary>
    /// Only Pending items are picked for attempts; see IsReadyForAttempt.
    /// </summary>
    public enum QueueItemStatus
    {
        Pending,
        Uploading,
        Success,
        Duplicate,
        Failed,
    }

    /// <summary>
    /// One ACE result file the uploader has seen and is responsible for delivering.
    /// Persisted as one line of JSON per state change in queue.jsonl.
    /// </summary>
    public sealed class QueueItem
    {
        /// <summary>Stable id anchored to the file path so re-discovery doesn't duplicate the row.</summary>
        public required string Id { get; init; }

        /// <summary>
        /// Two paths that differ only in slash direction or case share one Id, yet each row keeps
        /// the FilePath it was first seen with.
        /// </summary>
        public required string FilePath { get; init; }
        public required string FileName { get; init; }

        /// <summary>Local clock at first discovery — for "discovered N ago" UIs.</summary>
        public DateTimeOffset DiscoveredAt { get; init; } = DateTimeOffset.UtcNow;

        /// <summary>True when the file's last-write time was old enough at discovery that no FSW damper is needed (e.g. the safety scan).</summary>
        public bool LikelyStableAtDiscovery { get; init; }

        public QueueItemStatus Status { get; set; } = QueueItemStatus.Pending;
        public int Attempts { get; set; } = 0;
        public string? LastError { get; set; }
        public DateTimeOffset? LastAttemptAt { get; set; }

        /// <summary>Earliest time this item should be attempted next. Backoff + per-item rate limit live here.</summary>
        public DateTimeOffset? NextAttemptAt { get; set; }

        /// <summary>
        /// Same input always yields the same id, so replay and rediscovery match existing rows.
        /// </summary>
        public static string MakeId(string filePath)
        {
            // Normalize separators & case once, then hash for a stable opaque id.
            var normalized = filePath.Replace('/', '\\').Trim().ToLowerInvariant();
            // Separators and case are folded first, so "C:/R/a.json" and "c:\r\A.json" hash to the
            // same id.
            var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(normalized));
            // Keeps the first 24 hex characters, which is 96 bits of the 256-bit hash.
            return Convert.ToHexString(bytes)[..24].ToLowerInvariant();
        }

        /// <summary>True if pending and ready to be tried now.</summary>
        public bool IsReadyForAttempt(DateTimeOffset now)
        {
            // A null NextAttemptAt means attempt now; otherwise the item waits until that time.
            return Status == QueueItemStatus.Pending && (NextAttemptAt == null || NextAttemptAt <= now);
        }
    }
}
