/*
 * Covers the stored settings: the config file round trip and its fallback to defaults, the
 * enrolment rule, the Start with Windows entry in the user's Run registry key, and the rotation of
 * the log file.
 */
using AceResultsUploader.App.Startup;
using AceResultsUploader.Core.Config;
using AceResultsUploader.Core.Logging;
using Microsoft.Win32;

namespace AceResultsUploader.Tests;

public class SettingsTests
{
    private readonly string _dir = Temp.Dir();

    [Fact]
    public void ConfigRoundTripsAndMissingOrCorruptFilesGiveDefaults()
    {
        var path = Path.Combine(_dir, "config.json");
        var store = new ConfigStore(path);
        // With no file yet, Load gives defaults, including the built-in API address.
        Assert.Equal("https://results-import.example", store.Load().ApiBaseUrl);

        store.Save(new AppConfig { InstallToken = "tok", UserId = "user", ResultsFolder = "/r", ApiBaseUrl = "http://127.0.0.1:5080", StartWithWindows = false });
        var loaded = store.Load();
        // All five fields survive Save and Load together.
        Assert.Equal(("tok", "user", "/r", "http://127.0.0.1:5080", false), (loaded.InstallToken, loaded.UserId, loaded.ResultsFolder, loaded.ApiBaseUrl, loaded.StartWithWindows));
        Assert.True(loaded.IsConfigured);
        // Save leaves no temporary file beside the config.
        Assert.False(File.Exists(path + ".tmp"));

        // A truncated file gives defaults again, so the token reads as null instead of throwing.
        File.WriteAllText(path, "{ \"InstallToken\": ");
        Assert.Null(store.Load().InstallToken);
    }

    /// <summary>
    /// A token or user id that is null or only whitespace means the install is not enrolled.
    /// </summary>
    [Theory]
    [InlineData("tok", "user", true)]
    [InlineData("  ", "user", false)]
    [InlineData("tok", "\t", false)]
    [InlineData(null, "user", false)]
    public void EnrolledNeedsNonBlankTokenAndUserId(string? token, string? userId, bool enrolled)
    {
        Assert.Equal(enrolled, new AppConfig { InstallToken = token, UserId = userId }.IsEnrolled);
    }

    [Fact]
    public void StartWithWindowsStoresTheQuotedPathUntilDisabled()
    {
        // The space in the path is why the stored value must be quoted.
        var manager = new WindowsStartupManager("/opt/ace uploader/AceResultsUploader.App.exe");
        try
        {
            manager.Enable();
            Assert.True(manager.IsEnabled());
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            {
                Assert.Equal("\"/opt/ace uploader/AceResultsUploader.App.exe\"", key!.GetValue("ACEResultsUploader"));
            }
        }
        finally
        {
            // In finally, so the Run entry is removed even when an assertion above fails.
            manager.Disable();
        }
        Assert.False(manager.IsEnabled());
    }

    [Fact]
    public void LogRotatesPastTheLimitAndDropsTheOldest()
    {
        var path = Path.Combine(_dir, "app.log");
        // A 10-byte limit means every message starts a new file; with 3 rotated files kept, five
        // messages leave fifth in the live file, fourth, third and second in .1 to .3, and first
        // is gone.
        var log = new FileLogger(path, maxSizeBytes: 10, maxRotatedFiles: 3);

        foreach (var message in new[] { "first", "second", "third", "fourth", "fifth" }) log.Info(message);

        Assert.Contains("fifth", File.ReadAllText(path));
        Assert.Contains("fourth", File.ReadAllText(path + ".1"));
        Assert.Contains("third", File.ReadAllText(path + ".2"));
        Assert.Contains("second", File.ReadAllText(path + ".3"));
        Assert.False(File.Exists(path + ".4"));
        Assert.DoesNotContain(Directory.GetFiles(_dir), f => File.ReadAllText(f).Contains("first"));
    }
}
