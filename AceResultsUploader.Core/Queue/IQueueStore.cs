using AceResultsUploader.Core.Models;

namespace AceResultsUploader.Core.Queue
{
    /// <summary>
    /// Persists per-state-change snapshots and replays them on startup, picking up where
    /// the last session left off. Implementations must be thread-safe for concurrent
    /// FSW-driven enqueue + background-worker mutate + UI-driven reads.
    /// </summary>
    public interface IQueueStore
    {
        /// <summary>Replay the on-disk log into the in-memory queue. Call once at startup.</summary>
        void Load();

        /// <summary>Returns false if an item with the same Id is already in the queue.</summary>
        bool TryAdd(QueueItem item);

        /// <summary>Mutate an existing item; the implementation snapshots it to disk.</summary>
        void Update(QueueItem item);

        /// <summary>
        /// Reads return snapshots; changing an item requires Update to persist it.
        /// </summary>
        IReadOnlyList<QueueItem> GetAll();
        IReadOnlyList<QueueItem> GetByStatus(QueueItemStatus status);
        QueueItem? Get(string id);
    }
}
