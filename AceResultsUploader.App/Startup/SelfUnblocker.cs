/*
 * Deletes the Zone.Identifier alternate data stream, which Windows attaches to downloaded files,
 * from the running executable, and swallows every error.
 */
using System.Diagnostics;

namespace AceResultsUploader.App.Startup;

public static class SelfUnblocker
{
    public static void TryUnblockSelf()
    {
        try
        {
            var exePath = Process.GetCurrentProcess().MainModule?.FileName;
            if (string.IsNullOrEmpty(exePath))
            {
                return;
            }

            var zoneIdPath = exePath + ":Zone.Identifier";
            if (File.Exists(zoneIdPath))
            {
                File.Delete(zoneIdPath);
            }
        }
        catch
        {
            // best-effort; never block startup on this
        }
    }
}
