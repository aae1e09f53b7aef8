/*
 * Builds the setup windows with real dependencies and checks what they show and enable. The
 * welcome form follows what ResultsFolderLocator finds under a temporary profile, and the enrol
 * form refuses an empty code before any request is sent.
 */
using System.Net;
using AceResultsUploader.App.Forms;
using AceResultsUploader.Core.Files;

namespace AceResultsUploader.Tests;

/// <summary>These create real windows: they need a display (the tests run under xvfb-run).</summary>
[Collection("Desktop")]
public class FormTests
{
    /// <summary>
    /// Searches only the form's direct child controls; Single throws unless exactly one has the
    /// text, so a bare call also works as an assertion.
    /// </summary>
    private static T Find<T>(Form form, string text) where T : Control
        => form.Controls.OfType<T>().Single(c => c.Text == text);

    [Fact]
    public void WelcomeFormShowsTheFoundFolderAndOnlyThenEnablesConfirm()
    {
        // A new empty profile folder, so the locator finds no results folder and the form has
        // nothing to confirm.
        var profile = Temp.Dir();
        using (var none = new WelcomeForm(new ResultsFolderLocator(profile)))
        {
            Assert.False(Find<Button>(none, "Confirm").Enabled);
            Assert.Null(none.SelectedFolder);
        }

        var folder = Directory.CreateDirectory(Path.Combine(profile, "Saved Games", "ACE", "results")).FullName;
        using var found = new WelcomeForm(new ResultsFolderLocator(profile));
        Assert.True(Find<Button>(found, "Confirm").Enabled);
        Assert.Equal(folder, found.SelectedFolder);
        Find<Label>(found, folder);
    }

    [Fact]
    public void EnrollFormAsksForACodeWithoutCallingTheServer()
    {
        var server = new ReplyHandler(_ => (HttpStatusCode.OK, """{"success":true}"""));
        using var form = new EnrollForm(ReplyHandler.Client(server));

        // Button.PerformClick raises Click only when the button can be selected, which needs the
        // form to be visible.
        form.Show();
        Find<Button>(form, "Continue").PerformClick();

        Find<Label>(form, "Please enter a setup code.");
        Assert.Empty(server.Requests);
    }
}
