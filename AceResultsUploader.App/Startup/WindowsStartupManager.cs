/*
 * Turns launch at sign-in on and off through a per-user value under the HKCU Run key. Each method
 * opens and disposes its own key handle.
 */
using Microsoft.Win32;

namespace AceResultsUploader.App.Startup;

public sealed class WindowsStartupManager
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "ACEResultsUploader";

    private readonly string _executablePath;

    public WindowsStartupManager(string executablePath)
    {
        _executablePath = executablePath;
    }

    public bool IsEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
        // Counts as enabled when any non-empty string value exists under this name, whatever path
        // it holds.
        return !string.IsNullOrEmpty(key?.GetValue(ValueName) as string);
    }

    public void Enable()
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
        // The path is quoted so that a path with spaces is read as one command.
        key?.SetValue(ValueName, '"' + _executablePath + '"');
    }

    public void Disable()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
        if (key?.GetValue(ValueName) is not null)
        {
            key.DeleteValue(ValueName, throwOnMissingValue: false);
        }
    }
}
