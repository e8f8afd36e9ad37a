using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>
/// Admin → Billing columns: the company-wide extra columns of the billing grid
/// (<see cref="BillingCustomColumns"/>): add a column header, show it on or hide it from the grid.
/// </summary>
public sealed class BillingColumnsForm : Form
{
    private readonly DorreViaApiClient _api;
    private readonly DataGridView _grid = new();
    private readonly TextBox _txtNew = new() { Width = 260, PlaceholderText = "New column name" };

    public BillingColumnsForm(DorreViaApiClient api)
    {
        _api = api;
        Text = "Billing columns";
        Width = 720;
        Height = 520;
        StartPosition = FormStartPosition.CenterScreen;

        var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 48, Padding = new Padding(8), FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
        void Btn(string text, Func<Task> h, bool primary = false)
        {
            var b = new Button { Text = text, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            if (primary)
                b.Tag = "Primary";
            b.Click += async (_, _) => await RunAsync(h).ConfigureAwait(true);
            top.Controls.Add(b);
        }

        top.Controls.Add(_txtNew);
        Btn("Add column", AddAsync, primary: true);
        Btn("Show on grid", () => BillingCustomColumns.ShowOnGridAsync(_api, SelectedIds()));
        Btn("Hide from grid", HideAsync);
        Btn("Refresh", ReloadAsync);

        _grid.Dock = DockStyle.Fill;
        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.RowHeadersVisible = false;
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Label", HeaderText = "Column", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Id", HeaderText = "Key", Width = 180 });
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Shown", HeaderText = "On billing grid", Width = 110 });

        Controls.Add(_grid);
        Controls.Add(top);
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        BillingCustomColumns.Changed += OnChanged;
        FormClosed += (_, _) => BillingCustomColumns.Changed -= OnChanged;
        Load += async (_, _) => await RunAsync(ReloadAsync).ConfigureAwait(true);
    }

    private void OnChanged(object? sender, EventArgs e)
    {
        if (IsHandleCreated && !IsDisposed)
            BeginInvoke(new Action(Bind));
    }

    private async Task RunAsync(Func<Task> work)
    {
        try
        {
            await work().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>The catalog and the shown ids as the API holds them.</summary>
    private async Task ReloadAsync()
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        var res = await _api.GetAsync("/billing/custom-columns").ConfigureAwait(true);
        var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (res.Success && res.Data is { } d)
        {
            if (d.TryGetProperty("columns", out var cols))
                settings[BillingCustomColumns.SettingKey] = cols.GetRawText();
            if (d.TryGetProperty("shownIds", out var shown))
                settings[BillingCustomColumns.ShownSettingKey] = shown.GetRawText();
        }

        BillingCustomColumns.LoadFromSettings(settings);
        Bind();
    }

    private void Bind()
    {
        _grid.Rows.Clear();
        foreach (var c in BillingCustomColumns.All)
            _grid.Rows.Add(c.Label, c.Id, BillingCustomColumns.IsShown(c.Id));
    }

    private async Task AddAsync()
    {
        var err = await BillingCustomColumns.AddAsync(_api, _txtNew.Text).ConfigureAwait(true);
        if (err != null)
        {
            MessageBox.Show(this, err, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        _txtNew.Clear();
    }

    private async Task HideAsync()
    {
        foreach (var id in SelectedIds())
            await BillingCustomColumns.HideFromGridAsync(_api, id).ConfigureAwait(true);
    }

    private List<string> SelectedIds() =>
        _grid.SelectedRows.Cast<DataGridViewRow>().Select(r => r.Cells["Id"].Value?.ToString() ?? "").Where(id => id.Length > 0).ToList();
}
