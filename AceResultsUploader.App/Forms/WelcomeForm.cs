/*
 * A dialog for choosing the game's results folder. The constructor asks the locator for a folder
 * at once: if it finds one, that path is shown and Confirm is enabled; if not, Confirm stays
 * disabled until the user picks a folder in a folder browser. SelectedFolder holds the current
 * choice, and the caller reads it after ShowDialog returns OK. Confirm refuses to close while no
 * folder is chosen.
 */
using AceResultsUploader.Core.Files;

namespace AceResultsUploader.App.Forms;

public sealed class WelcomeForm : Form
{
    private readonly ResultsFolderLocator _locator;
    private readonly Label _statusLabel;
    private readonly Label _pathLabel;
    private readonly Button _confirmButton;
    private readonly Button _chooseButton;

    /// <summary>
    /// Null until detection or a manual choice gives a path. A later manual choice replaces a
    /// detected one.
    /// </summary>
    public string? SelectedFolder { get; private set; }

    public WelcomeForm(ResultsFolderLocator locator)
    {
        _locator = locator;
        Text = "ACE Results Uploader";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(460, 210);

        var titleLabel = new Label
        {
            Text = "ACE Results Uploader",
            Font = new Font(Font.FontFamily, 14, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(24, 20)
        };

        _statusLabel = new Label
        {
            AutoSize = true,
            Location = new Point(24, 56),
            MaximumSize = new Size(410, 0)
        };

        _pathLabel = new Label
        {
            AutoSize = true,
            Font = new Font(Font.FontFamily, 9, FontStyle.Italic),
            Location = new Point(24, 84),
            MaximumSize = new Size(410, 0),
            ForeColor = Color.DimGray
        };

        // The button's own DialogResult closes the modal dialog with OK on click, so Confirm must
        // set None to keep the dialog open when nothing is selected.
        _confirmButton = new Button { Text = "Confirm", Location = new Point(240, 150), Size = new Size(96, 32), DialogResult = DialogResult.OK };
        _confirmButton.Click += (_, _) => Confirm();

        _chooseButton = new Button { Text = "Choose folder…", Location = new Point(340, 150), Size = new Size(100, 32) };
        _chooseButton.Click += (_, _) => ChooseManually();

        Controls.Add(titleLabel);
        Controls.Add(_statusLabel);
        Controls.Add(_pathLabel);
        Controls.Add(_confirmButton);
        Controls.Add(_chooseButton);
        AcceptButton = _confirmButton;

        // Detection runs synchronously in the constructor, so the form opens already showing its
        // result, and a slow locator delays the dialog.
        RunAutoDetection();
    }

    private void RunAutoDetection()
    {
        var detected = _locator.TryLocate();
        if (detected is not null)
        {
            SelectedFolder = detected;
            _statusLabel.Text = "✓ Results folder found:";
            _pathLabel.Text = detected;
            _confirmButton.Enabled = true;
        }
        else
        {
            _statusLabel.Text = "Could not automatically find the Assetto Corsa EVO results folder.\r\nPlease select it manually.";
            _pathLabel.Text = "";
            _confirmButton.Enabled = false;
        }
    }

    private void ChooseManually()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "Select your Assetto Corsa EVO \"results\" folder",
        };

        // Cancelling the browser leaves the earlier selection, labels and button state as they
        // were.
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            SelectedFolder = dialog.SelectedPath;
            _statusLabel.Text = "Selected folder:";
            _pathLabel.Text = SelectedFolder;
            _confirmButton.Enabled = true;
        }
    }

    private void Confirm()
    {
        if (string.IsNullOrWhiteSpace(SelectedFolder))
        {
            MessageBox.Show(this, "Please select a folder first.", "ACE Results Uploader", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // Resetting to None cancels the close that the Confirm button's DialogResult would
            // otherwise cause.
            DialogResult = DialogResult.None;
            return;
        }

        DialogResult = DialogResult.OK;
        Close();
    }
}
