using System.Text.Json;
using AceResultsUploader.Core.Models;

namespace AceResultsUploader.Core.Queue
{
    /// <summary>
    /// In-memory queue backed by a JSONL file on disk.
    /// Every mutation appends a fresh JSON line and flushes; on startup the file is
    /// replayed with the last-wins rule per id. Periodic compaction (in-memory state →
    /// fresh file) keeps the JSONL from growing forever.
    /// </summary>
    public sealed class JsonlQueueStore : IQueueStore
    {
        /// <summary>
        /// Append-only log; an id may appear on many lines and the last one read wins on replay.
        /// </summary>
        private readonly string _logPath;
        private readonly object _lock = new();
        private readonly Dictionary<string, QueueItem> _items = new();
        /// <summary>
        /// Lines must stay single-line JSON, since replay splits the file by line.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = false,
        };

        /// <summary>
        /// After 200 appends the file is rewritten, so it holds about one line per item plus at
        /// most 199 stale ones.
        /// </summary>
        private const int CompactionThreshold = 200;
        /// <summary>
        /// Counts appends since the last compaction; Load does not reset it.
        /// </summary>
        private int _writesSinceCompaction;

        public JsonlQueueStore(string logPath)
        {
            _logPath = logPath;
        }

        public void Load()
        {
            lock (_lock)
            {
                // Clearing first makes a second Load replace the state rather than merge into it.
                _items.Clear();
                if (!File.Exists(_logPath)) return;

                foreach (var raw in File.ReadLines(_logPath))
                {
                    // Blank lines, such as one left by a partial write, are skipped quietly.
                    if (string.IsNullOrWhiteSpace(raw)) continue;
                    QueueItem? item;
                    try
                    {
                        item = JsonSerializer.Deserialize<QueueItem>(raw, JsonOptions);
                    }
                    catch (JsonException)
                    {
                        // Skip corrupt lines — the JSONL design means we can lose a few lines
                        // without taking down the whole queue.
                        continue;
                    }
                    // A line that deserializes to null is dropped; a later line for the same id
                    // overwrites an earlier one.
                    if (item is not null) _items[item.Id] = item;
                }
            }
        }

        public bool TryAdd(QueueItem item)
        {
            lock (_lock)
            {
                // An id already present makes this return false with nothing written, so
                // rediscovering the same path leaves its status and attempts untouched.
                if (_items.ContainsKey(item.Id)) return false;
                _items[item.Id] = item;
                AppendLine(item);
                return true;
            }
        }

        public void Update(QueueItem item)
        {
            lock (_lock)
            {
                // Also inserts when the id is unknown, so Update doubles as an upsert.
                _items[item.Id] = item;
                AppendLine(item);
            }
        }

        public IReadOnlyList<QueueItem> GetAll()
        {
            // Returns a copied list so callers can iterate without holding the lock; the items
            // themselves are shared instances.
            lock (_lock) return _items.Values.ToList();
        }

        public IReadOnlyList<QueueItem> GetByStatus(QueueItemStatus status)
        {
            lock (_lock) return _items.Values.Where(i => i.Status == status).ToList();
        }

        public QueueItem? Get(string id)
        {
            lock (_lock)
            {
                return _items.TryGetValue(id, out var v) ? v : null;
            }
        }

        /// <summary>
        /// Callers must already hold _lock; compaction reads _items and moves the file.
        /// </summary>
        private void AppendLine(QueueItem item)
        {
            var json = JsonSerializer.Serialize(item, JsonOptions);

            // Ensure directory exists
            var dir = Path.GetDirectoryName(_logPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            // FileShare.Read lets readers open the log while the append is in progress.
            using (var fs = new FileStream(_logPath, FileMode.Append, FileAccess.Write, FileShare.Read))
            using (var writer = new StreamWriter(fs))
            {
                writer.WriteLine(json);
                writer.Flush();
                // Flushing to disk makes each state change durable before the call returns.
                fs.Flush(flushToDisk: true);
            }

            _writesSinceCompaction++;
            if (_writesSinceCompaction >= CompactionThreshold)
            {
                // Runs inside the caller's lock, so no append can land between the rewrite and the
                // rename.
                CompactInternal();
            }
        }

        /// <summary>
        /// Rewrites the JSONL file from the current in-memory state.
        /// Holds the lock for the duration; cheap because the queue is at most a few thousand items.
        /// </summary>
        public void Compact()
        {
            lock (_lock)
            {
                CompactInternal();
            }
        }

        private void CompactInternal()
        {
            // Written next to the log so the move below stays on one volume and swaps the file
            // whole.
            var tempPath = _logPath + ".compact.tmp";
            using (var fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(fs))
            {
                foreach (var item in _items.Values)
                {
                    writer.WriteLine(JsonSerializer.Serialize(item, JsonOptions));
                }
                writer.Flush();
                fs.Flush(flushToDisk: true);
            }
            // Until this move the old log is intact, so a crash during compaction loses nothing.
            File.Move(tempPath, _logPath, overwrite: true);
            _writesSinceCompaction = 0;
        }
    }
}
