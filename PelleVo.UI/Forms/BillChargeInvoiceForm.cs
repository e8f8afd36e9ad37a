using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>Power user: generates one business's bill charge invoice for a period.</summary>
public sealed class BillChargeInvoiceForm : Form
{
    private readonly DorreViaApiClient _api;
    private readonly ComboBox _business = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
    private readonly PasteableDateField _from;
    private readonly PasteableDateField _to;

    public BillChargeInvoiceForm(DorreViaApiClient api)
    {
        _api = api;
        Text = "Generate bill charge invoice";
        Width = 520;
        Height = 240;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;

        // The default period is the previous calendar month.
        var firstOfMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        _from = DatePickerHelper.CreateDatePicker(firstOfMonth.AddMonths(-1));
        _to = DatePickerHelper.CreateDatePicker(firstOfMonth.AddDays(-1));

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3, Padding = new Padding(12) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        AddRow(0, "Business", _business);
        AddRow(1, "From", _from);
        AddRow(2, "To", _to);

        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 48, Padding = new Padding(8) };
        var close = new Button { Text = "Close", DialogResult = DialogResult.Cancel, AutoSize = true };
        var generate = new Button { Text = "Generate invoice", Tag = "Primary", AutoSize = true };
        generate.Click += async (_, _) => await GenerateAsync().ConfigureAwait(true);
        actions.Controls.Add(close);
        actions.Controls.Add(generate);

        Controls.Add(layout);
        Controls.Add(actions);
        CancelButton = close;
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        Load += async (_, _) => await BillChargeBusinessList.FillAsync(_api, _business, this).ConfigureAwait(true);

        void AddRow(int r, string label, Control c)
        {
            layout.Controls.Add(new Label { Text = label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, r);
            layout.Controls.Add(c, 1, r);
        }
    }

    private async Task GenerateAsync()
    {
        if (_business.SelectedItem is not BillChargeBusiness business)
        {
            MessageBox.Show(this, "Select a business.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        var from = DatePickerHelper.ToApiDate(_from);
        var to = DatePickerHelper.ToApiDate(_to);
        // ISO dates compare in date order as text.
        if (string.CompareOrdinal(from, to) > 0)
        {
            MessageBox.Show(this, "From date must be on or before To date.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        _api.SetBearerToken(SessionContext.BearerToken);
        var response = await _api.PostJsonAsync("/admin/bill-charges/invoices", new { businessId = business.Id, periodFrom = from, periodTo = to }).ConfigureAwait(true);
        if (!response.Success || response.Data is not JsonElement data)
        {
            MessageBox.Show(this, response.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        var invoice = data.TryGetProperty("item", out var item) ? item : data;
        MessageBox.Show(this,
            $"Invoice {BillChargeJson.Text(invoice, "InvoiceNumber")} for {business.Name}: {BillChargeJson.Int(invoice, "BillCount")} bills, amount {BillChargeJson.MoneyText(BillChargeJson.Money(invoice, "TotalAmount"))}.",
            Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
}
