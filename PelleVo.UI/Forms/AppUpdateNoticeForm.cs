using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>
/// Power user (APP_UPDATE_NOTICE): the update notice that the Windows app's start-up check
/// (<c>/app-update/check</c>) shows — latest version, title, message, download link, and whether
/// it is shown and mandatory.
/// </summary>
public sealed class AppUpdateNoticeForm : Form
{
    private const string AppCode = "WINDOWS_APP";

    private readonly DorreViaApiClient _api;
    private readonly CheckBox _show = new() { Text = "Show the notice", AutoSize = true };
    private readonly CheckBox _mandatory = new() { Text = "Mandatory (the app stops until updated)", AutoSize = true };
    private readonly TextBox _latest = new() { Dock = DockStyle.Fill };
    private readonly TextBox _title = new() { Dock = DockStyle.Fill };
    private readonly TextBox _message = new() { Dock = DockStyle.Fill, Multiline = true, Height = 90, ScrollBars = ScrollBars.Vertical };
    private readonly TextBox _url = new() { Dock = DockStyle.Fill };

    public AppUpdateNoticeForm(DorreViaApiClient api)
    {
        _api = api;
        Text = "App update notice";
        Width = 620;
        Height = 420;
        StartPosition = FormStartPosition.CenterParent;

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(12) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        AddRow(0, "", _show);
        AddRow(1, "", _mandatory);
        AddRow(2, "Latest version", _latest);
        AddRow(3, "Title", _title);
        AddRow(4, "Message", _message);
        AddRow(5, "Download URL", _url);

        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 48, Padding = new Padding(8) };
        var save = new Button { Text = "Save notice", Tag = "Primary", AutoSize = true };
        save.Click += async (_, _) => await SaveAsync().ConfigureAwait(true);
        actions.Controls.Add(save);

        Controls.Add(layout);
        Controls.Add(actions);
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        Load += async (_, _) => await LoadAsync().ConfigureAwait(true);

        void AddRow(int r, string label, Control c)
        {
            layout.Controls.Add(new Label { Text = label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, r);
            layout.Controls.Add(c, 1, r);
        }
    }

    private async Task LoadAsync()
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        var response = await _api.GetAsync("/admin/app-update-notice", query: new Dictionary<string, string> { ["app"] = AppCode }).ConfigureAwait(true);
        if (!response.Success || response.Data is not { ValueKind: JsonValueKind.Object } d)
        {
            MessageBox.Show(this, response.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        _show.Checked = d.TryGetProperty("show", out var show) && show.ValueKind == JsonValueKind.True;
        _mandatory.Checked = d.TryGetProperty("mandatory", out var mand) && mand.ValueKind == JsonValueKind.True;
        _latest.Text = BillChargeJson.Text(d, "latestVersion");
        _title.Text = BillChargeJson.Text(d, "title");
        _message.Text = BillChargeJson.Text(d, "message");
        _url.Text = BillChargeJson.Text(d, "updateUrl");
    }

    private async Task SaveAsync()
    {
        if (_show.Checked && string.IsNullOrWhiteSpace(_latest.Text))
        {
            MessageBox.Show(this, "Enter the latest version to show the notice.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        _api.SetBearerToken(SessionContext.BearerToken);
        var response = await _api.PutJsonAsync("/admin/app-update-notice", new
        {
            app = AppCode,
            show = _show.Checked,
            mandatory = _mandatory.Checked,
            latestVersion = _latest.Text.Trim(),
            title = _title.Text.Trim(),
            message = _message.Text.Trim(),
            updateUrl = _url.Text.Trim(),
        }).ConfigureAwait(true);
        MessageBox.Show(this, response.Message, response.Success ? Text : "Error", MessageBoxButtons.OK, response.Success ? MessageBoxIcon.Information : MessageBoxIcon.Error);
    }
}
