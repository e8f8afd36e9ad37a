/*
 * Shows a fixed-size dialog for editing the license key and API secret sent with ERP API requests,
 * and shows this PC's machine ID with a button that copies it. The constructor builds a one-column
 * layout row by row through local helpers, and stored values fill the fields when the form loads.
 * Save writes both values to the app configuration, then refreshes the request headers on the API
 * client if one was supplied. The dialog closes with OK. Cancel closes without writing anything.
 */
using PelleVo.ApiClient;
using PelleVo.UI.Helpers;

namespace PelleVo.UI.Dialogs;

/// <summary>ERP API license / device. Edit all fields, then Save; nothing is persisted until Save.</summary>
public sealed class LoginPortalSettingsDialog : Form
{
    /// <summary>
    /// Optional client; when null, Save still stores the values but no request headers are
    /// refreshed.
    /// </summary>
    private readonly DorreViaApiClient? _api;
    private readonly TextBox _txtLicense = new();
    private readonly TextBox _txtSecret = new();
    private readonly TextBox _txtDeviceId = new();
    private readonly Button _btnCopyDevice = new();
    private readonly Button _btnSave = new();
    private readonly Button _btnCancel = new();

    public LoginPortalSettingsDialog(DorreViaApiClient? api = null)
    {
        _api = api;
        Text = "Online license settings";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(520, 480);
        Font = new("Segoe UI", 10F);
        UITheme.ApplyForm(this);

        // The shared row counter is advanced by every helper and inline block, each adding a row
        // style before placing its control at row++, so styles and controls stay paired by index.
        TableLayoutPanel content = new() { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, Padding = new(16, 12, 16, 8) };
        content.ColumnStyles.Add(new(SizeType.Percent, 100F));
        int row = 0;

        AddHintRow("Sign-in and registration use your ERP API. API base URL is in appsettings.json. License key and API secret are optional; when set, they are sent on each request as X-Dorrevia-License / X-Dorrevia-Secret (same as DorreVia SmartPOS). Values are stored locally on this PC.", 72);

        _txtLicense.PlaceholderText = "License key (matches MySQL license_key)";
        AddCaption("License key");
        AddField(_txtLicense, 28);

        _txtSecret.UseSystemPasswordChar = true;
        _txtSecret.PlaceholderText = "API secret (matches MySQL api_secret)";
        AddCaption("API secret");
        AddField(_txtSecret, 28);

        AddCaption("XQ-LINK");
        _txtDeviceId.ReadOnly = true;
        _txtDeviceId.BackColor = Color.FromArgb(248, 248, 250);
        _txtDeviceId.Font = new("Consolas", 8.5F);
        _btnCopyDevice.Text = "Copy";
        _btnCopyDevice.Size = new(88, 30);
        _btnCopyDevice.FlatStyle = FlatStyle.Flat;
        // The machine ID is read again at click time. Clipboard failures are ignored, and after a
        // successful copy the caption stays "Copied" until the dialog closes.
        _btnCopyDevice.Click += (_, _) =>
        {
            try
            {
                Clipboard.SetText(MachineIdProvider.GetMachineId());
                _btnCopyDevice.Text = "Copied";
            }
            catch
            {
            }
        };
        TableLayoutPanel deviceRow = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            Margin = new(0),
        };
        deviceRow.ColumnStyles.Add(new(SizeType.Percent, 100F));
        // The button fills a fixed 96-pixel column and the read-only ID box takes the remaining
        // width.
        deviceRow.ColumnStyles.Add(new(SizeType.Absolute, 96F));
        _txtDeviceId.Dock = DockStyle.Fill;
        _btnCopyDevice.Dock = DockStyle.Fill;
        deviceRow.Controls.Add(_txtDeviceId, 0, 0);
        deviceRow.Controls.Add(_btnCopyDevice, 1, 0);
        content.RowStyles.Add(new(SizeType.Absolute, 38F));
        content.Controls.Add(deviceRow, 0, row++);

        content.RowStyles.Add(new(SizeType.Absolute, 48F));
        // Empty 48-pixel spacer row between the fields and the footer.
        content.Controls.Add(new Panel { Height = 48, Dock = DockStyle.Top }, 0, row++);

        _btnSave.Text = "Save";
        _btnSave.Tag = "KeepTextDialogButton";
        UITheme.ApplyPrimaryButton(_btnSave);
        _btnSave.Click += (_, _) => Save();

        _btnCancel.Text = "Cancel";
        _btnCancel.DialogResult = DialogResult.Cancel;
        _btnCancel.Tag = "KeepTextDialogButton";

        Panel footer = DialogChromeHelper.BuildStandardFooter(_btnSave, _btnCancel);
        Controls.Add(footer);
        Controls.Add(DialogChromeHelper.CreateScrollHost(content, 72));

        // Fields are filled on Load rather than in the constructor, so each showing of the dialog
        // reads the settings at that moment.
        Load += (_, _) => LoadValues();
        AcceptButton = _btnSave;
        CancelButton = _btnCancel;

        void AddHintRow(string text, int height)
        {
            content.RowStyles.Add(new(SizeType.Absolute, height));
            content.Controls.Add(new Label
            {
                Text = text,
                ForeColor = Color.FromArgb(100, 100, 110),
                Dock = DockStyle.Fill,
                AutoSize = false,
            }, 0, row++);
        }

        void AddCaption(string caption)
        {
            content.RowStyles.Add(new(SizeType.AutoSize));
            content.Controls.Add(new Label
            {
                Text = caption,
                AutoSize = true,
                ForeColor = Color.FromArgb(60, 60, 65),
                Margin = new(0, 8, 0, 2),
            }, 0, row++);
        }

        void AddField(Control editor, int height = 28)
        {
            // Each row is 8 pixels taller than its editor, so the default 28-pixel field sits in a
            // 36-pixel row.
            content.RowStyles.Add(new(SizeType.Absolute, height + 8));
            editor.Dock = DockStyle.Top;
            editor.Height = height;
            editor.Font = new("Segoe UI", 9.5F);
            content.Controls.Add(editor, 0, row++);
        }
    }

    private void LoadValues()
    {
        // Reloading first makes the fields show what is currently stored rather than a value
        // cached earlier in the session.
        AppConfiguration.ReloadCachedSettings();
        _txtLicense.Text = AppConfiguration.GetDorreviaLicenseKey();
        _txtSecret.Text = AppConfiguration.GetDorreviaApiSecret();
        _txtDeviceId.Text = MachineIdProvider.GetMachineId();
    }

    private void Save()
    {
        // Only the license key is trimmed; the secret is saved exactly as typed, including any
        // surrounding spaces.
        AppConfiguration.SetPortalCredentials(_txtLicense.Text.Trim(), _txtSecret.Text);
        // The machine ID is passed along so the client's headers reflect the new values without a
        // restart.
        _api?.ApplyPortalRequestHeaders(MachineIdProvider.GetMachineId());
        MessageBox.Show(this, "Saved. Requests will include these headers when values are set.", "Online license settings", MessageBoxButtons.OK, MessageBoxIcon.Information);
        // Setting OK before closing lets the caller tell a save apart from Cancel, whose button
        // returns Cancel.
        DialogResult = DialogResult.OK;
        Close();
    }
}
