using PelleVo.UI.Helpers;

namespace PelleVo.UI.Forms;

/// <summary>
/// Asks for the password (and the period) to remember on this computer. The settings form signs
/// in with them before <see cref="RememberedLoginStore.Save"/> keeps them.
/// </summary>
public sealed class RememberLoginSetupDialog : Form
{
    private readonly TextBox _txtUser = new() { Width = 260 };
    private readonly TextBox _txtPassword = new() { Width = 260, UseSystemPasswordChar = true };
    private readonly NumericUpDown _numDays = new() { Minimum = 1, Maximum = 365, Width = 70 };

    public string UserName => _txtUser.Text.Trim();
    public string Password => _txtPassword.Text;
    public int Days => (int)_numDays.Value;

    public RememberLoginSetupDialog(string? userName, int days)
    {
        Text = "Remember login";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(440, 220);
        Font = new("Segoe UI", 10F);
        UITheme.ApplyForm(this);

        _txtUser.Text = userName ?? "";
        _numDays.Value = Math.Clamp(days, 1, 365);

        var content = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new(16, 12, 16, 8) };
        content.ColumnStyles.Add(new(SizeType.Absolute, 120F));
        content.ColumnStyles.Add(new(SizeType.Percent, 100F));
        void Row(string caption, Control editor)
        {
            content.RowStyles.Add(new(SizeType.AutoSize));
            content.Controls.Add(new Label { Text = caption, AutoSize = true, Margin = new(0, 8, 8, 0) }, 0, content.RowCount - 1);
            content.Controls.Add(editor, 1, content.RowCount - 1);
            content.RowCount++;
        }

        content.RowCount = 1;
        Row("User name", _txtUser);
        Row("Password", _txtPassword);
        Row("Remember for", _numDays);

        var btnOk = new Button { Text = "Remember", Tag = "KeepTextDialogButton" };
        var btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Tag = "KeepTextDialogButton" };
        UITheme.ApplyPrimaryButton(btnOk);
        btnOk.Click += (_, _) =>
        {
            if (UserName.Length == 0 || Password.Length == 0)
            {
                MessageBox.Show(this, "Enter your user name and password.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            DialogResult = DialogResult.OK;
            Close();
        };

        Controls.Add(content);
        Controls.Add(DialogChromeHelper.BuildStandardFooter(btnOk, btnCancel));
        AcceptButton = btnOk;
        CancelButton = btnCancel;
        Shown += (_, _) => _txtPassword.Focus();
    }
}
