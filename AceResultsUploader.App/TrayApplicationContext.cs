/*
 * A tray-only application context that owns the app's lifetime. The constructor prepares the
 * app-data folder, config store, logger and tray icon, then starts setup asynchronously. Setup
 * loads the config, builds the API client, self-enrolls when no token is stored, asks for the
 * results folder when none is valid, may register launch at sign-in, and then wires the queue,
 * processor, watcher and a 5-second timer. The watcher feeds paths into the processor. Timer
 * ticks, Check Now and folder changes run ProcessPendingAsync with the stored credentials, one
 * pass at a time through a semaphore. _config is shared mutable state: ticks read it, menu actions
 * rewrite and save it.
 */
using System.Diagnostics;
using AceResultsUploader.App.Forms;
using AceResultsUploader.App.Startup;
using AceResultsUploader.App.Watching;
using AceResultsUploader.Core.Config;
using AceResultsUploader.Core.Files;
using AceResultsUploader.Core.Logging;
using AceResultsUploader.Core.Queue;
using AceResultsUploader.Core.Upload;

namespace AceResultsUploader.App;

public sealed class TrayApplicationContext : ApplicationContext
{
    private readonly string _appDataDir;
    private readonly ConfigStore _configStore;
    /// <summary>
    /// Holds defaults until InitializeAsync replaces it with the loaded config.
    /// </summary>
    private AppConfig _config = new();
    private readonly FileLogger _log;

    /// <summary>
    /// Assigned early in InitializeAsync and usable only from that point on.
    /// </summary>
    private AceResultsApiClient _api = null!;
    /// <summary>
    /// The processor, watcher and timer stay null until StartProcessing, so ticks and folder
    /// changes check for null.
    /// </summary>
    private QueueProcessor? _processor;
    private ResultsWatcherService? _watcher;
    private System.Windows.Forms.Timer? _processTimer;
    /// <summary>
    /// A single-permit gate. ProcessTickAsync takes it with zero timeout, so an overlapping pass is
    /// skipped instead of queued.
    /// </summary>
    private readonly SemaphoreSlim _processGate = new(1, 1);
    /// <summary>
    /// Read only by ProcessTickAsync. The watcher keeps enqueuing while paused, and those files
    /// upload after resume.
    /// </summary>
    private bool _paused;

    /// <summary>
    /// Assigned in InitializeTrayIcon, which the constructor calls before setup can post any
    /// status.
    /// </summary>
    private NotifyIcon _notifyIcon = null!;
    private ToolStripMenuItem _statusMenuItem = null!;
    private ToolStripMenuItem _pauseMenuItem = null!;

    public TrayApplicationContext()
    {
        // The per-user roaming folder that holds config.json, app.log and queue.jsonl.
        _appDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ACEResultsUploader");
        Directory.CreateDirectory(_appDataDir);
        _configStore = new ConfigStore(Path.Combine(_appDataDir, "config.json"));
        _log = new FileLogger(Path.Combine(_appDataDir, "app.log"));
        _log.Info("Application started");

        SelfUnblocker.TryUnblockSelf();

        InitializeTrayIcon();
        // Fire-and-forget so the constructor returns and the message loop starts; the dialogs
        // shown during setup need that loop running. A failure is logged and ends the app, like a
        // failed self-enrollment.
        InitializeAsync().ContinueWith(t =>
        {
            // OnlyOnFaulted makes t.Exception non-null here. GetBaseException unwraps the
            // AggregateException to its innermost message. The scheduler captured from the UI
            // context runs this on the UI thread.
            var error = t.Exception!.GetBaseException().Message;
            _log.Error("Setup failed: " + error);
            MessageBox.Show("Could not start ACE Results Uploader.\r\n\r\n" + error,
                "ACE Results Uploader", MessageBoxButtons.OK, MessageBoxIcon.Error);
            ExitApplication();
        }, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.FromCurrentSynchronizationContext());
    }

    private async Task InitializeAsync()
    {
        // Yields first, so setup runs inside the message loop even when nothing below awaits (an
        // enrolled install); an exit from a dialog before Application.Run would leave it looping.
        await Task.Yield();
        _config = _configStore.Load();
        // ApiBaseUrl must be an absolute URI or this throws, and setup fails.
        var httpClient = new System.Net.Http.HttpClient { BaseAddress = new Uri(_config.ApiBaseUrl) };
        // The local and the field refer to the same client, so EnterSetupCode later uses the same
        // HttpClient.
        var api = _api = new AceResultsApiClient(httpClient);

        // Silent self-enroll with no onboarding (first run with no valid token).
        if (!_config.IsEnrolled)
        {
            // Shows in the menu item and tooltip while self-enrollment awaits the server.
            UpdateStatus("Setting up…");
            var deviceName = SafeMachineName();
            var result = await api.SelfEnrollAsync(deviceName);
            if (!result.Success)
            {
                MessageBox.Show(
                    "Could not connect to the server to set up this installation.\r\n\r\n" + result.Error + "\r\n\r\nPlease check your internet connection and try again.",
                    "ACE Results Uploader", MessageBoxButtons.OK, MessageBoxIcon.Error);
                _log.Error("Self-enrollment failed: " + result.Error);
                ExitApplication();
                return;
            }

            // Credentials are saved before the folder step, so cancelling that step keeps the
            // enrollment for the next launch.
            _config.InstallToken = result.InstallToken;
            _config.UserId = result.UserId;
            _config.DeviceName = deviceName;
            _configStore.Save(_config);
            _log.Info("Self-enrollment completed");
        }

        // Onboarding only for the results folder (shown once, reused on next launches).
        if (string.IsNullOrWhiteSpace(_config.ResultsFolder) || !Directory.Exists(_config.ResultsFolder))
        {
            // This also runs when a saved folder has since been deleted or moved.
            using var welcome = new WelcomeForm(new ResultsFolderLocator());
            if (welcome.ShowDialog() != DialogResult.OK || welcome.SelectedFolder is null)
            {
                _log.Warning("Setup cancelled by user (folder step)");
                ExitApplication();
                return;
            }

            _config.ResultsFolder = welcome.SelectedFolder;
            _configStore.Save(_config);
            _log.Info("Results folder selected: " + welcome.SelectedFolder);

            // The shortcut, the completion message and the opening of the leaderboard happen only
            // on this folder setup, not on launches where the saved folder is still valid.
            CreateLeaderboardShortcut();
            MessageBox.Show(
                "Setup complete!\r\n\r\nACE Results Uploader will now run quietly in the background and upload your session results automatically — you don't need to do anything else with this window or with the .exe file.\r\n\r\nTo see your results, go to:\r\n" + _config.LeaderboardUrl + "\r\n\r\nWe've added an \"ACE Results\" shortcut to your Start Menu so you can get back to this page any time. Opening it now…",
                "ACE Results Uploader — Setup Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
            OpenLeaderboard();
        }

        // Enable runs on every launch with this setting and rewrites the Run value to the current
        // path. Nothing here calls Disable.
        if (_config.StartWithWindows)
        {
            try
            {
                // The entry executable itself: under Mono the process module is the runtime.
                var exePath = Application.ExecutablePath;
                // An empty path skips registration quietly, without a log entry.
                if (!string.IsNullOrEmpty(exePath))
                {
                    new WindowsStartupManager(exePath).Enable();
                }
            }
            catch (Exception ex)
            {
                _log.Warning("Could not register Windows startup: " + ex.Message);
            }
        }

        // Reached only when every setup step succeeded, because each failure path returns before
        // it.
        StartProcessing(api);
    }

    /// <summary>
    /// Loads the persisted queue before building the processor, so earlier entries are kept. The
    /// watcher's Start then scans the folder at once into that processor, and the timer begins
    /// periodic upload passes.
    /// </summary>
    private void StartProcessing(AceResultsApiClient api)
    {
        var stability = new FileStabilityChecker();
        var queuePath = Path.Combine(_appDataDir, "queue.jsonl");
        var queue = new JsonlQueueStore(queuePath);
        queue.Load();
        _processor = new QueueProcessor(queue, api, stability, _log);
        _watcher = new ResultsWatcherService(_config.ResultsFolder, _processor, _log);
        _watcher.Start();

        // A WinForms timer ticks on the UI thread, so each pass starts there and its awaits resume
        // there, which UpdateStatus needs.
        _processTimer = new System.Windows.Forms.Timer { Interval = 5000 };
        _processTimer.Tick += async (_, _) => await ProcessTickAsync();
        _processTimer.Start();

        UpdateStatus("Running");
    }

    private async Task ProcessTickAsync()
    {
        // Passes are skipped silently while paused, before StartProcessing, or while either
        // credential is missing.
        if (_paused || _processor is null || _config.UserId is null || _config.InstallToken is null)
        {
            return;
        }

        // WaitAsync(0) returns false at once when a pass already holds the gate, for example when
        // Check Now is clicked during a timer pass.
        if (!await _processGate.WaitAsync(0))
        {
            return;
        }

        try
        {
            // Credentials are read fresh on each pass, so values saved by EnterSetupCode apply
            // from the next tick.
            var progress = await _processor.ProcessPendingAsync(_config.UserId, _config.InstallToken);
            UpdateStatus(BuildStatusText(progress));
        }
        catch (Exception ex)
        {
            // A failed pass is only logged, and the status keeps its last text.
            _log.Error("Error while processing queue: " + ex.Message);
        }
        finally
        {
            _processGate.Release();
        }
    }

    private static string BuildStatusText(QueueProgress progress)
    {
        // Pending work wins over failures: Pending 3 with Failed 1 gives "Uploading… 3 pending",
        // and Pending 0 with Failed 2 gives "Running — 2 need attention".
        if (progress.Pending > 0)
        {
            return $"Uploading… {progress.Pending} pending";
        }

        return progress.Failed > 0
            ? $"Running — {progress.Failed} need attention"
            : "Running — up to date";
    }

    private void InitializeTrayIcon()
    {
        var menu = new ContextMenuStrip();

        // Disabled, so it acts only as a status line that UpdateStatus rewrites.
        _statusMenuItem = new ToolStripMenuItem("Starting…") { Enabled = false };
        menu.Items.Add(_statusMenuItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Open Leaderboard", null, (_, _) => OpenLeaderboard());
        menu.Items.Add("Open Results Folder", null, (_, _) => OpenResultsFolder());
        menu.Items.Add("Open Log", null, (_, _) => OpenLogFile());
        menu.Items.Add("Change Folder…", null, async (_, _) => await ChangeFolderAsync());
        menu.Items.Add("Enter Setup Code…", null, (_, _) => EnterSetupCode());
        menu.Items.Add(new ToolStripSeparator());
        // CheckOnClick is off. TogglePause shows the state by swapping the item's text instead of
        // a check mark.
        _pauseMenuItem = new ToolStripMenuItem("Pause Uploading", null, (_, _) => TogglePause()) { CheckOnClick = false };
        menu.Items.Add(_pauseMenuItem);
        menu.Items.Add("Check Now", null, async (_, _) => await ProcessTickAsync());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => ExitApplication());

        _notifyIcon = new NotifyIcon
        {
            Icon = SystemIcons.Application,
            Text = "ACE Results Uploader",
            ContextMenuStrip = menu,
            Visible = true
        };
        // Double-clicking the icon opens the results folder, the same as the menu entry.
        _notifyIcon.DoubleClick += (_, _) => OpenResultsFolder();
    }

    private void UpdateStatus(string text)
    {
        if (_statusMenuItem.IsDisposed)
        {
            return;
        }

        // The status appears in two places: the prefixed menu item and the icon's tooltip.
        _statusMenuItem.Text = "● " + text;
        // NotifyIcon rejects tooltip text longer than 127 characters, so the combined text is cut
        // to that length.
        _notifyIcon.Text = Truncate("ACE Results Uploader — " + text, 127);
    }

    /// <summary>
    /// For example, a 130-character string keeps its first 127 characters, and shorter strings are
    /// returned as they are.
    /// </summary>
    private static string Truncate(string s, int max) => s.Length <= max ? s : s[..max];

    private void TogglePause()
    {
        // Pausing stops only the upload ticks, and the watcher and safety scan keep running.
        _paused = !_paused;
        _pauseMenuItem.Text = _paused ? "Resume Uploading" : "Pause Uploading";
        UpdateStatus(_paused ? "Paused" : "Running");
        _log.Info(_paused ? "Uploading paused by user" : "Uploading resumed by user");
    }

    /// <summary>
    /// Falls back to an empty device name when the machine name cannot be read.
    /// </summary>
    private static string SafeMachineName()
    {
        try { return Environment.MachineName; } catch { return ""; }
    }

    private void OpenLeaderboard()
    {
        try
        {
            // Shell execution opens the URL in the default browser. A failure is logged, not
            // shown.
            Process.Start(new ProcessStartInfo(_config.LeaderboardUrl) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _log.Warning("Could not open leaderboard: " + ex.Message);
        }
    }

    private void CreateLeaderboardShortcut()
    {
        try
        {
            // The per-user Start Menu Programs folder. An existing shortcut there is overwritten.
            var programs = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu) + @"\Programs";
            var path = Path.Combine(programs, "ACE Results.url");
            var exePath = Process.GetCurrentProcess().MainModule?.FileName;
            // Internet Shortcut INI format. The icon lines are added only when a module path is
            // known.
            var lines = new List<string> { "[InternetShortcut]", "URL=" + _config.LeaderboardUrl };
            if (!string.IsNullOrEmpty(exePath))
            {
                lines.Add("IconFile=" + exePath);
                lines.Add("IconIndex=0");
            }
            File.WriteAllLines(path, lines);
            _log.Info("Start Menu shortcut created");
        }
        catch (Exception ex)
        {
            _log.Warning("Could not create Start Menu shortcut: " + ex.Message);
        }
    }

    private void OpenResultsFolder()
    {
        if (!string.IsNullOrWhiteSpace(_config.ResultsFolder) && Directory.Exists(_config.ResultsFolder))
        {
            // Opens the folder through the shell. It does nothing when the folder is unset or
            // missing.
            Process.Start(new ProcessStartInfo(_config.ResultsFolder) { UseShellExecute = true });
        }
    }

    private void OpenLogFile()
    {
        var logPath = Path.Combine(_appDataDir, "app.log");
        if (File.Exists(logPath))
        {
            Process.Start(new ProcessStartInfo(logPath) { UseShellExecute = true });
        }
    }

    /// <summary>
    /// Reuses the welcome dialog. On OK it saves the new folder, replaces the watcher so the new
    /// folder is watched, and runs a pass at once. When processing has not started, only the config
    /// changes, and StartProcessing later picks the folder up from it.
    /// </summary>
    private async Task ChangeFolderAsync()
    {
        using var welcome = new WelcomeForm(new ResultsFolderLocator());
        if (welcome.ShowDialog() == DialogResult.OK && welcome.SelectedFolder is not null)
        {
            _config.ResultsFolder = welcome.SelectedFolder;
            _configStore.Save(_config);
            _log.Info("Results folder changed: " + welcome.SelectedFolder);

            // The old watcher is disposed first, so the old folder's events and scans stop.
            _watcher?.Dispose();
            if (_processor is not null)
            {
                _watcher = new ResultsWatcherService(_config.ResultsFolder, _processor, _log);
                _watcher.Start();
            }

            // An immediate pass uploads files from the new folder's initial scan without waiting
            // for the next 5-second tick.
            await ProcessTickAsync();
        }
    }

    private void EnterSetupCode()
    {
        using var enroll = new EnrollForm(_api);
        // Cancel changes nothing; the next upload tick reads the new credentials from the config.
        if (enroll.ShowDialog() == DialogResult.OK)
        {
            // A successful setup code overwrites both credentials, replacing those from
            // self-enrollment.
            _config.InstallToken = enroll.InstallToken;
            _config.UserId = enroll.UserId;
            _configStore.Save(_config);
            _log.Info("Enrollment with setup code completed");
        }
    }

    private void ExitApplication()
    {
        _log.Info("Application stopped");
        // The timer is stopped and disposed before the watcher, so no new pass starts during
        // teardown.
        _processTimer?.Stop();
        _processTimer?.Dispose();
        _watcher?.Dispose();
        // The icon is hidden before disposal so it does not linger in the tray. Application.Exit
        // then ends the message loop.
        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
        Application.Exit();
    }
}
