using System.Globalization;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>Power user: the charge per bill of each outlet business, from and back to the rates endpoint.</summary>
public sealed class BillChargeRatesForm : Form
{
    private readonly DorreViaApiClient _api;
    private readonly DataGridView _grid;

    public BillChargeRatesForm(DorreViaApiClient api)
    {
        _api = api;
        Text = "Bill charge rates";
        Width = 720;
        Height = 520;
        StartPosition = FormStartPosition.CenterParent;

        _grid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
        _grid.Columns.Add("id", "Id");
        _grid.Columns.Add("biz", "Business");
        _grid.Columns.Add("rate", "Charge per bill");
        _grid.Columns["id"]!.Visible = false;
        _grid.Columns["biz"]!.ReadOnly = true;

        var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 48, Padding = new Padding(8) };
        var reload = new Button { Text = AppShortcuts.ReloadLabel, AutoSize = true };
        var save = new Button { Text = "Save rates", AutoSize = true, Tag = "Primary" };
        reload.Click += async (_, _) => await LoadAsync().ConfigureAwait(true);
        save.Click += async (_, _) => await SaveAsync().ConfigureAwait(true);
        top.Controls.Add(reload);
        top.Controls.Add(save);

        Controls.Add(_grid);
        Controls.Add(top);
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        Load += async (_, _) => await LoadAsync().ConfigureAwait(true);
    }

    private async Task LoadAsync()
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        var response = await _api.GetAsync("/admin/bill-charges/rates").ConfigureAwait(true);
        _grid.Rows.Clear();
        if (!response.Success || response.Data is not JsonElement root)
        {
            MessageBox.Show(this, response.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (root.TryGetProperty("businesses", out var businesses) && businesses.ValueKind == JsonValueKind.Array)
            foreach (var row in businesses.EnumerateArray())
                _grid.Rows.Add(BillChargeJson.Int(row, "BusinessId"), BillChargeJson.Text(row, "BusinessName"), BillChargeJson.MoneyText(BillChargeJson.Money(row, "ChargePerBill")));
    }

    private async Task SaveAsync()
    {
        _grid.EndEdit();
        var rates = new List<object>();
        foreach (DataGridViewRow row in _grid.Rows)
        {
            var name = row.Cells["biz"].Value?.ToString() ?? "";
            if (!decimal.TryParse(row.Cells["rate"].Value?.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var rate) || rate < 0)
            {
                MessageBox.Show(this, $"Enter a valid charge per bill for {name}.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            rates.Add(new { BusinessId = row.Cells["id"].Value, BusinessName = name, ChargePerBill = rate });
        }

        _api.SetBearerToken(SessionContext.BearerToken);
        var response = await _api.PutJsonAsync("/admin/bill-charges/rates", new { businesses = rates }).ConfigureAwait(true);
        MessageBox.Show(this, response.Message, response.Success ? Text : "Error", MessageBoxButtons.OK, response.Success ? MessageBoxIcon.Information : MessageBoxIcon.Error);
        if (response.Success)
            await LoadAsync().ConfigureAwait(true);
    }
}
