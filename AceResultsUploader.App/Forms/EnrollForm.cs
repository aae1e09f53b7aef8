/*
 * A fixed-size dialog that enrolls this device with a setup code and an optional device name.
 * Continue, or Enter through AcceptButton, runs SubmitAsync, which checks the code and calls the
 * API client's EnrollAsync. The status label shows validation, progress and server errors. Only on
 * success are InstallToken and UserId filled from the result and the dialog closed with OK, so a
 * caller should read them only after ShowDialog returns OK.
 */
using AceResultsUploader.Core.Upload;

namespace AceResultsUploader.App.Forms;

public sealed class EnrollForm : Form
{
    private readonly AceResultsApiClient _api;
    private readonly TextBox _codeBox;
    private readonly TextBox _deviceNameBox;
    private readonly Label _statusLabel;
    private readonly Button _enrollButton;

    /// <summary>
    /// Stays null unless enrollment succeeded, and is set together with UserId just before the
    /// dialog closes with OK.
    /// </summary>
    public string? InstallToken { get; private set; }
    public string? UserId { get; private set; }

    public EnrollForm(AceResultsApiClient api)
    {
        _api = api;
        Text = "ACE Results Uploader — Setup";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(420, 230);

        var titleLabel = new Label
        {
            Text = "Enter your setup code",
            Font = new Font(Font.FontFamily, 12, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(24, 20)
        };

        var hintLabel = new Label
        {
            Text = "Ask your team admin for a setup code (e.g. ABCD-EFGH-1234).\r\nIt can only be used once and expires after 48 hours.",
            AutoSize = true,
            Location = new Point(24, 52),
            ForeColor = Color.DimGray
        };

        var codeLabel = new Label { Text = "Setup code:", AutoSize = true, Location = new Point(24, 96) };
        // Upper casing is applied as the user types, so "abcd-efgh-1234" is sent as
        // "ABCD-EFGH-1234".
        _codeBox = new TextBox
        {
            Location = new Point(24, 116),
            Size = new Size(370, 24),
            CharacterCasing = CharacterCasing.Upper,
            Font = new Font(FontFamily.GenericMonospace, 11)
        };

        var nameLabel = new Label { Text = "This device's name (optional):", AutoSize = true, Location = new Point(24, 150) };
        // Prefilled with the machine name. The user may clear it, and then an empty string is sent
        // after trimming.
        _deviceNameBox = new TextBox { Location = new Point(24, 170), Size = new Size(370, 24), Text = SafeMachineName() };

        _statusLabel = new Label
        {
            AutoSize = true,
            Location = new Point(24, 200),
            MaximumSize = new Size(370, 0),
            ForeColor = Color.Firebrick
        };

        _enrollButton = new Button { Text = "Continue", Location = new Point(294, 196), Size = new Size(100, 30) };
        _enrollButton.Click += async (_, _) => await SubmitAsync();

        Controls.Add(titleLabel);
        Controls.Add(hintLabel);
        Controls.Add(codeLabel);
        Controls.Add(_codeBox);
        Controls.Add(nameLabel);
        Controls.Add(_deviceNameBox);
        Controls.Add(_statusLabel);
        Controls.Add(_enrollButton);
        AcceptButton = _enrollButton;
    }

    /// <summary>
    /// Environment.MachineName can throw when the name cannot be read, so this falls back to an
    /// empty device name instead of failing the dialog.
    /// </summary>
    private static string SafeMachineName()
    {
        try { return Environment.MachineName; } catch { return ""; }
    }

    private async Task SubmitAsync()
    {
        var code = _codeBox.Text.Trim();
        // A blank or all-space code is rejected locally, so no request is made for it.
        if (string.IsNullOrWhiteSpace(code))
        {
            _statusLabel.Text = "Please enter a setup code.";
            return;
        }

        // The button stays disabled while the request is awaited, so a second click or Enter
        // cannot start a parallel enrollment. Only the failure path enables it again.
        _enrollButton.Enabled = false;
        _statusLabel.ForeColor = Color.DimGray;
        _statusLabel.Text = "Checking…";

        var result = await _api.EnrollAsync(code, _deviceNameBox.Text.Trim());
        if (!result.Success)
        {
            _statusLabel.ForeColor = Color.Firebrick;
            // The server's error text is preferred, and the generic message is shown when the
            // result carries none.
            _statusLabel.Text = result.Error ?? "Setup failed. Please check the code and try again.";
            _enrollButton.Enabled = true;
            return;
        }

        InstallToken = result.InstallToken;
        UserId = result.UserId;
        // Setting DialogResult before Close makes ShowDialog return OK, and that is the signal the
        // caller uses to read the credentials.
        DialogResult = DialogResult.OK;
        Close();
    }
}
