/*
 * Starts the real tray program over a temporary config folder and a local HTTP server, then drives
 * it through its menu items. The first test checks uploads after Check Now, that nothing is sent
 * while paused, and the start and stop lines in the log. The second lets a timer close every setup
 * dialog, then checks that a setup which ends the app also ends Application.Run and logs why.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using AceResultsUploader.App;
using AceResultsUploader.Core.Config;

namespace AceResultsUploader.Tests;

/// <summary>Starts the tray program itself over a temporary ApplicationData and a local server.</summary>
[Collection("Desktop")]
public class TrayTests
{
    [Fact]
    public void TrayStartsUploadsOnCheckNowPausesAndExits()
    {
        var appData = Temp.Dir();
        var results = Directory.CreateDirectory(Path.Combine(appData, "results")).FullName;
        File.WriteAllText(Path.Combine(results, "race1.json"), "{\"laps\":1}");
        // Listening on port 0 gets a free port from the OS; the probe is stopped so HttpListener
        // can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        using var server = new HttpListener { Prefixes = { url } };
        server.Start();
        var tokens = new List<string?>();
        // Answers every request with success and records its token header, until the listener
        // stops.
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var context = await server.GetContextAsync();
                lock (tokens) tokens.Add(context.Request.Headers["X-Install-Token"]);
                var reply = Encoding.UTF8.GetBytes("{\"success\":true}");
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(reply, 0, reply.Length);
                context.Response.Close();
            }
        });
        // On Linux .NET takes ApplicationData from XDG_CONFIG_HOME, so the app reads its config
        // and writes its log under appData.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
        // Already enrolled and pointed at the local server and the results folder.
        new ConfigStore(Path.Combine(appData, "ACEResultsUploader", "config.json")).Save(new AppConfig
        {
            ApiBaseUrl = url, InstallToken = "tok-1", UserId = "user-1", ResultsFolder = results, StartWithWindows = false
        });

        var tray = new TrayApplicationContext();
        // Reads the private _notifyIcon field by reflection, so renaming that field breaks this
        // test.
        var icon = (NotifyIcon)typeof(TrayApplicationContext).GetField("_notifyIcon", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(tray)!;
        var items = icon.ContextMenuStrip!.Items.Cast<ToolStripItem>().ToList();
        ToolStripItem Item(string text) => items.Single(i => i.Text == text);
        // Runs up to 100 rounds of DoEvents with a 50 ms sleep, about 5 seconds, and returns
        // whether done holds at the end.
        bool Pump(Func<bool> done)
        {
            for (var i = 0; i < 100 && !done(); i++) { Application.DoEvents(); Thread.Sleep(50); }
            return done();
        }

        Assert.True(icon.Visible);
        // The first menu item is the status line.
        Assert.True(Pump(() => items[0].Text == "● Running"));
        Item("Check Now").PerformClick();
        Assert.True(Pump(() => items[0].Text == "● Running — up to date"));
        // Only race1.json was sent, with the configured token.
        Assert.Equal(new[] { "tok-1" }, tokens);

        Item("Pause Uploading").PerformClick();
        Assert.Equal("● Paused", items[0].Text);
        File.WriteAllText(Path.Combine(results, "race2.json"), "{\"laps\":2}");
        Item("Check Now").PerformClick();
        // While paused, Check Now must send nothing, so this waits the full 5 seconds and expects
        // no second request.
        Assert.False(Pump(() => tokens.Count > 1));
        Item("Resume Uploading").PerformClick();
        Item("Check Now").PerformClick();
        // After Resume, race2.json is the one new upload.
        Assert.True(Pump(() => tokens.Count == 2));

        Item("Exit").PerformClick();
        Assert.False(icon.Visible);
        var log = File.ReadAllText(Path.Combine(appData, "ACEResultsUploader", "app.log"));
        Assert.Contains("Application started", log);
        Assert.Contains("Application stopped", log);
    }

    /// <summary>
    /// Both rows leave the results folder missing. With a reachable-looking URL, the closed folder
    /// dialog cancels setup; with a base URL that has no scheme, setup is expected to fail.
    /// </summary>
    [Theory]
    [InlineData("http://127.0.0.1:9/", "Setup cancelled by user (folder step)")]
    [InlineData("results.example/api", "Setup failed: ")]
    public void SetupThatEndsTheAppEndsItsMessageLoop(string apiBaseUrl, string expected)
    {
        var appData = Temp.Dir();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
        var logPath = Path.Combine(appData, "ACEResultsUploader", "app.log");
        new ConfigStore(Path.Combine(appData, "ACEResultsUploader", "config.json")).Save(new AppConfig
        {
            ApiBaseUrl = apiBaseUrl, InstallToken = "tok-1", UserId = "user-1", ResultsFolder = Path.Combine(appData, "missing")
        });
        // Closes each dialog as the user would, and stops a loop that never ends.
        var ticks = 0;
        // Declared before the timer so its handler can end the loop once the tray exists; the ?.
        // covers ticks that come before that.
        TrayApplicationContext? tray = null;
        using var closer = new System.Windows.Forms.Timer { Interval = 100 };
        closer.Tick += (_, _) =>
        {
            foreach (var form in Application.OpenForms.Cast<Form>().ToList()) form.Close();
            // 100 ticks of 100 ms is about 10 seconds, after which the loop is ended by force.
            if (++ticks == 100) tray?.ExitThread();
        };
        closer.Start();

        tray = new TrayApplicationContext();
        // Nothing about the setup outcome is logged during construction; it appears only once the
        // message loop runs.
        Assert.DoesNotContain(expected, File.ReadAllText(logPath));
        Application.Run(tray);

        // If setup ended the app, Run returns before the timer has to force it.
        Assert.True(ticks < 100, "the message loop kept running after setup ended the app");
        var log = File.ReadAllText(logPath);
        Assert.Contains(expected, log);
        Assert.Contains("Application stopped", log);
    }
}
