/*
 * Collects the current password and a new password typed twice, checks them locally, then posts
 * the current and new passwords to the change-password endpoint using the session's bearer token.
 * The Update button and the Enter key both run ChangePasswordAsync, while Close and Escape cancel.
 * The dialog result becomes OK only when the server reports success, so a caller can tell a
 * completed change from a cancel or a rejected attempt.
 */
namespace PelleVo.UI.Forms;

public sealed class ChangePasswordForm : Form
{
    private readonly TextBox _currentPassword = new() { Dock = DockStyle.Fill, UseSystemPasswordChar = true };
    private readonly TextBox _newPassword = new() { Dock = DockStyle.Fill, UseSystemPasswordChar = true };
    private readonly TextBox _confirmPassword = new() { Dock = DockStyle.Fill, UseSystemPasswordChar = true };
    /// <summary>
    /// Supplied by the caller; the form sets its bearer token before each request but neither
    /// creates nor disposes it.
    /// </summary>
    private readonly ApiClient.DorreViaApiClient _api;

    public ChangePasswordForm(ApiClient.DorreViaApiClient api)
    {
        _api = api;
        Text = "Change password";
        Width = 460;
        Height = 240;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3, Padding = new Padding(16) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Three fixed 36-pixel rows, one for each label and text box pair placed by AddRow.
        for (var i = 0; i < 3; i++)
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));

        AddRow(0, "Current password", _currentPassword);
        AddRow(1, "New password", _newPassword);
        AddRow(2, "Confirm password", _confirmPassword);

        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 48, Padding = new Padding(12, 4, 12, 8) };
        var btnClose = new Button { Text = "Close", DialogResult = DialogResult.Cancel, AutoSize = true };
        var btnSave = new Button { Text = "Update password", Tag = "Primary", AutoSize = true, MinimumSize = new Size(120, 32) };
        // ConfigureAwait(true) resumes on the UI thread, which the message boxes and the
        // DialogResult change in ChangePasswordAsync need.
        btnSave.Click += async (_, _) => await ChangePasswordAsync().ConfigureAwait(true);

        actions.Controls.Add(btnClose);
        actions.Controls.Add(btnSave);
        Controls.Add(layout);
        Controls.Add(actions);
        // Enter runs the same save handler as a click, and Escape closes with DialogResult.Cancel
        // through the Close button.
        AcceptButton = btnSave;
        CancelButton = btnClose;
        ActiveControl = _currentPassword;
        UI.Theming.ThemeEngine.ApplyTheme(this, Services.SessionContext.CurrentTheme);

        // Puts the label in column 0 and the given control in column 1 of row r.
        void AddRow(int r, string label, Control c)
        {
            layout.Controls.Add(new Label { Text = label, Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft }, 0, r);
            layout.Controls.Add(c, 1, r);
        }
    }

    /// <summary>
    /// Checks run in order: current password not empty, new password at least 6 characters, then an
    /// exact ordinal match with the confirmation. The first failure shows a warning and returns
    /// without calling the server, so "abc12" is rejected for length even when the confirmation
    /// matches.
    /// </summary>
    private async Task ChangePasswordAsync()
    {
        if (string.IsNullOrEmpty(_currentPassword.Text))
        {
            MessageBox.Show(this, "Enter your current password.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        if (_newPassword.Text.Length < 6)
        {
            MessageBox.Show(this, "New password must be at least 6 characters.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        if (!string.Equals(_newPassword.Text, _confirmPassword.Text, StringComparison.Ordinal))
        {
            MessageBox.Show(this, "New password and confirmation do not match.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The token is read from the session on each attempt rather than kept by the form.
        _api.SetBearerToken(Services.SessionContext.BearerToken);
        UI.Helpers.FormBusy.Enter(this, "Saving…", true);
        Models.Api.ApiResponseDto response;
        try
        {
            response = await _api.PostJsonAsync("/auth/change-password", new
            {
                currentPassword = _currentPassword.Text,
                newPassword = _newPassword.Text
            }).ConfigureAwait(true);
        }
        finally
        {
            // The busy state is cleared even if the request throws; in that case the exception
            // propagates and no result message appears.
            UI.Helpers.FormBusy.Exit(this);
        }

        // The server's message is shown on success and on failure. Only success sets DialogResult
        // to OK, which closes a form shown with ShowDialog; on failure the fields stay filled for
        // another try.
        MessageBox.Show(this, response.Message, Text, MessageBoxButtons.OK, response.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        if (response.Success)
            DialogResult = DialogResult.OK;
    }
}
