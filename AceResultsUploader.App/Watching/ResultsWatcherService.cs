/*
 * Finds .json result files in one folder and hands their paths to the queue processor by two
 * routes: a FileSystemWatcher for created and renamed files, and a periodic safety scan, every 60
 * seconds by default, that lists the folder. The safety scan also creates the watcher whenever it
 * is missing or not raising events, so watching starts on the first scan and resumes once a
 * missing folder comes back. Enqueue gets false from watcher events and true from scans, and its
 * result is used only for logging. Timer and watcher callbacks run on thread-pool threads, and a
 * lock serializes the replacement of the watcher.
 */
using AceResultsUploader.Core.Logging;
using AceResultsUploader.Core.Upload;

namespace AceResultsUploader.App.Watching;

public sealed class ResultsWatcherService : IDisposable
{
    private readonly string _folder;
    private readonly QueueProcessor _processor;
    private readonly FileLogger _log;
    private readonly TimeSpan _safetyScanInterval;

    private FileSystemWatcher? _watcher;
    private System.Threading.Timer? _safetyTimer;
    private readonly object _restartLock = new();

    public ResultsWatcherService(string folder, QueueProcessor processor, FileLogger log, TimeSpan? safetyScanInterval = null)
    {
        _folder = folder;
        _processor = processor;
        _log = log;
        // A null interval means 60 seconds.
        _safetyScanInterval = safetyScanInterval ?? TimeSpan.FromSeconds(60);
    }

    public void Start()
    {
        // The first scan runs synchronously on the caller's thread and also creates the watcher.
        // After that, the timer fires once per interval.
        SafetyScan();
        _safetyTimer = new System.Threading.Timer(_ => SafetyScan(), null, _safetyScanInterval, _safetyScanInterval);
        _log.Info("Watcher started: " + _folder);
    }

    private void StartWatcher()
    {
        lock (_restartLock)
        {
            // When the folder is gone, the watcher is dropped, and a later safety scan that finds
            // the folder rebuilds it.
            if (!Directory.Exists(_folder))
            {
                _watcher?.Dispose();
                _watcher = null;
                return;
            }

            _watcher?.Dispose();
            // The 64 KB internal buffer leaves more room for bursts of events before the watcher
            // reports an overflow error.
            _watcher = new FileSystemWatcher(_folder)
            {
                Filter = "*.json",
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
                InternalBufferSize = 65536
            };
            // Created and Renamed cover files written directly under a .json name and files
            // renamed into one.
            _watcher.Created += OnFileEvent;
            _watcher.Renamed += OnFileEvent;
            _watcher.Error += OnWatcherError;
            _watcher.EnableRaisingEvents = true;
        }
    }

    private void OnFileEvent(object sender, FileSystemEventArgs e)
    {
        try
        {
            // A true result means the path was newly accepted, so only those paths are logged.
            if (_processor.Enqueue(e.FullPath, false))
            {
                _log.Info("File detected via watcher: " + e.Name);
            }
        }
        catch (Exception ex)
        {
            _log.Warning($"Error handling watcher event for {e.Name}: {ex.Message}");
        }
    }

    private void OnWatcherError(object sender, ErrorEventArgs e)
    {
        // Rebuilds the watcher, or drops it if the folder is gone. The safety scan also catches
        // any files missed meanwhile.
        _log.Error("FileSystemWatcher error, restarting: " + e.GetException().Message);
        try
        {
            StartWatcher();
        }
        catch (Exception ex)
        {
            _log.Error("Failed to restart watcher: " + ex.Message);
        }
    }

    private void SafetyScan()
    {
        try
        {
            if (!Directory.Exists(_folder))
            {
                _log.Warning("Results folder not found during safety scan: " + _folder);
                return;
            }

            // A missing or disabled watcher is rebuilt here, which restores event-driven detection
            // after a folder outage.
            if (_watcher is null || !_watcher.EnableRaisingEvents)
            {
                _log.Info("Restarting watcher: results folder is available again");
                StartWatcher();
            }

            var added = 0;
            // Offers every existing .json file on each scan, and added counts only the paths
            // Enqueue accepted. For example, ten files with two new ones logs "2 new file(s)".
            foreach (var path in Directory.EnumerateFiles(_folder, "*.json"))
            {
                if (_processor.Enqueue(path, true))
                {
                    added++;
                }
            }

            if (added > 0)
            {
                _log.Info($"Safety scan found {added} new file(s)");
            }
        }
        catch (Exception ex)
        {
            _log.Error("Safety scan failed: " + ex.Message);
        }
    }

    public void Dispose()
    {
        // The timer is disposed before the watcher, so no further scans are scheduled that could
        // rebuild it.
        _safetyTimer?.Dispose();
        _watcher?.Dispose();
    }
}
