using PelleVo.ApiClient;
using PelleVo.Models.Auth;
using PelleVo.Services;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Dialogs;

/// <summary>
/// Power user: copies the chosen parts of one business's configuration (settings, themes, roles
/// with their permissions) into another business, like <see cref="ProductCopyDialog"/> copies products.
/// </summary>
internal sealed class BusinessConfigurationCopyDialog : Form
{
    private readonly DorreViaApiClient _api;
    private readonly ComboBox _source = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _dest = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly CheckBox _settings = new() { Text = "Settings", Checked = true, AutoSize = true };
    private readonly CheckBox _themes = new() { Text = "Themes", Checked = true, AutoSize = true };
    private readonly CheckBox _roles = new() { Text = "Roles and permissions", AutoSize = true };

    public BusinessConfigurationCopyDialog(DorreViaApiClient api)
    {
        _api = api;
        Text = "Copy Business Configuration";
        Width = 560;
        Height = 300;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3, Padding = new Padding(12) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        var options = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, AutoSize = true };
        options.Controls.Add(_settings);
        options.Controls.Add(_themes);
        options.Controls.Add(_roles);
        layout.Controls.Add(new Label { Text = "Source business", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
        layout.Controls.Add(_source, 1, 0);
        layout.Controls.Add(new Label { Text = "Destination business", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 1);
        layout.Controls.Add(_dest, 1, 1);
        layout.Controls.Add(new Label { Text = "Copy", Dock = DockStyle.Fill }, 0, 2);
        layout.Controls.Add(options, 1, 2);

        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 48, Padding = new Padding(8) };
        var close = new Button { Text = "Close", DialogResult = DialogResult.Cancel, AutoSize = true };
        var copy = new Button { Text = "Copy configuration", Tag = "Primary", AutoSize = true };
        copy.Click += async (_, _) => await CopyAsync().ConfigureAwait(true);
        actions.Controls.Add(close);
        actions.Controls.Add(copy);

        Controls.Add(layout);
        Controls.Add(actions);
        CancelButton = close;
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        Load += async (_, _) => await LoadBusinessesAsync().ConfigureAwait(true);
    }

    private async Task LoadBusinessesAsync()
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        var (ok, message, rows) = await new AuthService(_api).GetPowerUserBusinessesAsync().ConfigureAwait(true);
        if (!ok)
        {
            MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        foreach (var row in rows)
        {
            _source.Items.Add(row);
            _dest.Items.Add(row);
        }
        // The current business is the default source, the first other business the destination.
        var current = rows.FindIndex(b => b.BusinessId == SessionContext.BusinessId);
        _source.SelectedIndex = current >= 0 ? current : rows.Count > 0 ? 0 : -1;
        _dest.SelectedIndex = rows.FindIndex(b => b.BusinessId != (_source.SelectedItem as BusinessSummary)?.BusinessId);
    }

    private async Task CopyAsync()
    {
        if (_source.SelectedItem is not BusinessSummary src || _dest.SelectedItem is not BusinessSummary dest)
        {
            MessageBox.Show(this, "Select source and destination businesses.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (src.BusinessId == dest.BusinessId)
        {
            MessageBox.Show(this, "Source and destination must be different.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (!_settings.Checked && !_themes.Checked && !_roles.Checked)
        {
            MessageBox.Show(this, "Select at least one part to copy.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (MessageBox.Show(this, $"Copy the selected configuration from {src.BusinessName} to {dest.BusinessName}? Matching entries in {dest.BusinessName} are overwritten.",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        _api.SetBearerToken(SessionContext.BearerToken);
        var response = await _api.PostJsonAsync("/admin/copy-business-configuration", new
        {
            sourceBusinessId = src.BusinessId,
            destBusinessId = dest.BusinessId,
            copySettings = _settings.Checked,
            copyThemes = _themes.Checked,
            copyRoles = _roles.Checked,
        }).ConfigureAwait(true);
        MessageBox.Show(this, response.Message, response.Success ? "Copy completed" : "Copy failed", MessageBoxButtons.OK,
            response.Success ? MessageBoxIcon.Information : MessageBoxIcon.Error);
    }
}
