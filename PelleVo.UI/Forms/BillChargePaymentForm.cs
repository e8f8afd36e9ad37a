using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>Power user: marks a business's generated bill charge invoice as paid.</summary>
public sealed class BillChargePaymentForm : Form
{
    private readonly DorreViaApiClient _api;
    private readonly ComboBox _business = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 };
    private readonly DataGridView _invoices;
    private readonly PasteableDateField _paidOn = DatePickerHelper.CreateDatePicker(DateTime.Today);
    private readonly TextBox _reference = new() { Width = 200 };

    public BillChargePaymentForm(DorreViaApiClient api)
    {
        _api = api;
        Text = "Mark bill charge paid";
        Width = 900;
        Height = 560;
        StartPosition = FormStartPosition.CenterParent;

        _invoices = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
        _invoices.Columns.Add("id", "Id");
        _invoices.Columns.Add("no", "Invoice");
        _invoices.Columns.Add("period", "Period");
        _invoices.Columns.Add("bills", "Bills");
        _invoices.Columns.Add("amt", "Amount");
        _invoices.Columns.Add("status", "Status");
        _invoices.Columns["id"]!.Visible = false;

        var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 48, Padding = new Padding(8) };
        top.Controls.Add(new Label { Text = "Business", AutoSize = true, Padding = new Padding(0, 8, 6, 0) });
        top.Controls.Add(_business);
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, Padding = new Padding(8) };
        var markPaid = new Button { Text = "Mark paid", AutoSize = true, Tag = "Primary" };
        bottom.Controls.Add(new Label { Text = "Paid on", AutoSize = true, Padding = new Padding(0, 8, 6, 0) });
        bottom.Controls.Add(_paidOn);
        bottom.Controls.Add(new Label { Text = "Reference", AutoSize = true, Padding = new Padding(8, 8, 6, 0) });
        bottom.Controls.Add(_reference);
        bottom.Controls.Add(markPaid);

        _business.SelectedIndexChanged += async (_, _) => await LoadInvoicesAsync().ConfigureAwait(true);
        markPaid.Click += async (_, _) => await MarkPaidAsync().ConfigureAwait(true);
        Controls.Add(_invoices);
        Controls.Add(bottom);
        Controls.Add(top);
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        Load += async (_, _) => await BillChargeBusinessList.FillAsync(_api, _business, this).ConfigureAwait(true);
    }

    /// <summary>The selected business's invoices still waiting for payment.</summary>
    private async Task LoadInvoicesAsync()
    {
        if (_business.SelectedItem is not BillChargeBusiness business)
            return;
        _api.SetBearerToken(SessionContext.BearerToken);
        var response = await _api.GetAsync("/admin/bill-charges/invoices", query: new Dictionary<string, string>
        {
            ["businessId"] = business.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["status"] = "Generated",
        }).ConfigureAwait(true);
        // Cleared when the answer is in, so the last of two quick selections decides the list.
        _invoices.Rows.Clear();
        if (!response.Success || response.Data is not JsonElement data)
        {
            MessageBox.Show(this, response.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (data.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
            foreach (var row in items.EnumerateArray())
                _invoices.Rows.Add(
                    BillChargeJson.Int(row, "ChargeInvoiceId"),
                    BillChargeJson.Text(row, "InvoiceNumber"),
                    BillChargeJson.DateText(BillChargeJson.Text(row, "PeriodFrom")) + " to " + BillChargeJson.DateText(BillChargeJson.Text(row, "PeriodTo")),
                    BillChargeJson.Int(row, "BillCount"),
                    BillChargeJson.MoneyText(BillChargeJson.Money(row, "TotalAmount")),
                    BillChargeJson.Text(row, "Status"));
    }

    private async Task MarkPaidAsync()
    {
        if (_invoices.CurrentRow?.Cells["id"].Value is not int id || id <= 0)
        {
            MessageBox.Show(this, "Select an invoice to mark paid.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        _api.SetBearerToken(SessionContext.BearerToken);
        var response = await _api.PutJsonAsync($"/admin/bill-charges/invoices/{id}", new
        {
            Status = "Paid",
            PaidOn = DatePickerHelper.ToApiDate(_paidOn),
            PaymentReference = _reference.Text.Trim(),
        }).ConfigureAwait(true);
        MessageBox.Show(this, response.Message, response.Success ? Text : "Error", MessageBoxButtons.OK, response.Success ? MessageBoxIcon.Information : MessageBoxIcon.Error);
        if (response.Success)
            await LoadInvoicesAsync().ConfigureAwait(true);
    }
}
