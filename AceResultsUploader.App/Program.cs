/*
 * The entry point, which allows one running instance through a named mutex. A second launch tries
 * to load the saved config: if setup is done, it opens the leaderboard in the default browser and
 * exits; if not, or if loading throws, it shows an "already running" message and exits. The first
 * instance applies the WinForms defaults, reports UI-thread exceptions in a message box and runs
 * the tray context until Application.Exit.
 */
using AceResultsUploader.App.Forms;
using AceResultsUploader.Core.Config;

namespace AceResultsUploader.App;

internal static class Program
{
    /// <summary>
    /// Kept in a static field so the owned mutex stays referenced for the whole life of the
    /// process.
    /// </summary>
    private static Mutex? _singleInstanceMutex;

    [STAThread]
    private static void Main()
    {
        // initiallyOwned is true. createdNew comes back false when another process already created
        // a mutex with this name.
        _singleInstanceMutex = new Mutex(true, @"ACEResultsUploader.SingleInstance", out var createdNew);
        if (!createdNew)
        {
            try
            {
                var config = ConfigStore.CreateDefault().Load();
                if (config.IsConfigured)
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(config.LeaderboardUrl) { UseShellExecute = true });
                    return;
                }
            }
            catch
            {
                // fall through to generic message
            }

            MessageBox.Show("ACE Results Uploader is already running (check the system tray icon).", "ACE Results Uploader", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        ApplicationConfiguration.Initialize();
        // UI-thread exceptions are shown in a message box instead of ending the process.
        Application.ThreadException += (_, e) =>
        {
            MessageBox.Show("Unexpected error: " + e.Exception.Message);
        };
        Application.Run(new TrayApplicationContext());
    }
}
