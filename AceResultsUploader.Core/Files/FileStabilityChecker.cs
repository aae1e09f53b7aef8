namespace AceResultsUploader.Core.Files
{
    /// <summary>
    /// Decides whether an ACE result file is "done writing" before we upload it.
    /// The result-json plugin flushes its own output explicitly, but FSW can fire on
    /// Created before the writer's first byte is committed; this gives the writer a
    /// settle window first, then tries to open the file with shared read.
    /// </summary>
    public sealed class FileStabilityChecker
    {
        /// <summary>
        /// All three are fixed at construction; defaults 400 ms settle, 5 opens, 500 ms between
        /// them.
        /// </summary>
        private readonly TimeSpan _settleDelay;
        private readonly int _maxAttempts;
        private readonly TimeSpan _retryDelay;

        public FileStabilityChecker(
            TimeSpan? settleDelay = null,
            int maxAttempts = 5,
            TimeSpan? retryDelay = null)
        {
            _settleDelay = settleDelay ?? TimeSpan.FromMilliseconds(400);
            _maxAttempts = maxAttempts;
            _retryDelay = retryDelay ?? TimeSpan.FromMilliseconds(500);
        }

        /// <summary>
        /// Returns the file's text content, or null if it isn't readable after the retry budget.
        /// Skips the initial settle delay for items already known stable (found by the safety scan).
        /// </summary>
        public async Task<string?> WaitAndReadAsync(string path, bool skipSettleDelay = false, CancellationToken ct = default)
        {
            // Catch-up items skip the settle delay because their last write is already old.
            if (!skipSettleDelay)
            {
                // Cancellation throws OperationCanceledException here and in the retry waits; it
                // is not turned into null.
                await Task.Delay(_settleDelay, ct);
            }

            // One-pass retry: try to open with shared read; if still locked, back off and retry.
            for (int attempt = 0; attempt < _maxAttempts; attempt++)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                    using var reader = new StreamReader(stream);
                    return await reader.ReadToEndAsync(ct);
                }
                catch (FileNotFoundException)
                {
                    // A file that is gone is not retried; null means unreadable or missing alike.
                    return null;
                }
                catch (IOException)
                {
                    // A sharing violation while the game still writes shows up as IOException;
                    // wait and try again.
                    await Task.Delay(_retryDelay, ct);
                }
                catch (UnauthorizedAccessException)
                {
                    await Task.Delay(_retryDelay, ct);
                }
            }
            return null;
        }
    }
}
