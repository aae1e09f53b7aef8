/*
 * Appends timestamped, level-tagged lines to one log file and rotates it by size into numbered
 * backups. Each write takes a single lock, rotates if needed, then opens, appends and closes the
 * file, so no handle is held between calls.
 */
namespace AceResultsUploader.Core.Logging
{
    public enum LogLevel { Info, Warning, Error }

    public sealed class FileLogger : IDisposable
    {
        private readonly string _logPath;
        private readonly long _maxSizeBytes;
        private readonly int _maxRotatedFiles;
        private readonly object _lock = new();

        public FileLogger(string logPath, long maxSizeBytes = 5L * 1024 * 1024, int maxRotatedFiles = 5)
        {
            _logPath = logPath;
            _maxSizeBytes = maxSizeBytes;
            _maxRotatedFiles = maxRotatedFiles;
            var dir = Path.GetDirectoryName(_logPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        }

        public void Info(string message) => Write(LogLevel.Info, message);
        public void Warning(string message) => Write(LogLevel.Warning, message);
        public void Error(string message) => Write(LogLevel.Error, message);

        private void Write(LogLevel level, string message)
        {
            lock (_lock)
            {
                RotateIfNeeded();
                var line = $"{DateTimeOffset.UtcNow:yyyy-MM-dd HH:mm:ss} [{level}] {message}";
                File.AppendAllText(_logPath, line + Environment.NewLine);
            }
        }

        private void RotateIfNeeded()
        {
            if (!File.Exists(_logPath)) return;
            var info = new FileInfo(_logPath);
            // With the default 5 MiB (5,242,880 bytes), rotation happens on the first write after
            // the file reaches that size, so the file can run one line past the limit.
            if (info.Length < _maxSizeBytes) return;

            // Drop oldest, shift up the rest, move the current file to .1.
            var oldest = $"{_logPath}.{_maxRotatedFiles}";
            if (File.Exists(oldest)) File.Delete(oldest);
            // With 5 rotated files: delete .5, move .4 to .5, .3 to .4, .2 to .3 and .1 to .2,
            // then move the live file to .1. Descending order keeps each destination free, since
            // File.Move without overwrite would otherwise throw.
            for (int i = _maxRotatedFiles - 1; i >= 1; i--)
            {
                var src = $"{_logPath}.{i}";
                var dst = $"{_logPath}.{i + 1}";
                if (File.Exists(src)) File.Move(src, dst);
            }
            File.Move(_logPath, _logPath + ".1");
        }

        public void Dispose()
        {
            // FileLogger is per-call open/close, no resource to release.
        }
    }
}
