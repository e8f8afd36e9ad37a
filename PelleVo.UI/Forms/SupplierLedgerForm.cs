/*
 * Loads one supplier's ledger rows for a date range from the purchase API. It adds a running
 * Balance column worked out on the client, and totals billed, paid, advance and pending in a
 * summary label. The supplier list fills when the form loads. Choosing a supplier and pressing
 * Load both call ReloadAsync, which reads the current supplier and both dates each time. Export
 * copies whatever the grid shows to Excel.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>
/// One supplier's bills and payments in date order with the running balance, and what was billed,
/// paid, is pending or is held as advance. Saves nothing.
/// </summary>
public sealed class SupplierLedgerForm : Form
{
    private readonly DorreViaApiClient _api;
    private readonly ComboBox _cmbSupplier = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 };
    /// <summary>
    /// The default From date is the 1 April that starts the current April-to-March year. From
    /// January to March it is 1 April of the previous year; from April onward it is 1 April of this
    /// year.
    /// </summary>
    private readonly PasteableDateField _from = DatePickerHelper.CreateDatePicker(new DateTime(IstTimeHelper.Today.Month >= 4 ? IstTimeHelper.Today.Year : IstTimeHelper.Today.Year - 1, 4, 1));
    private readonly PasteableDateField _to = DatePickerHelper.CreateDatePicker(IstTimeHelper.Today);
    private readonly DataGridView _grid = new() { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
    private readonly Label _lblSummary = new() { AutoSize = true, Padding = new Padding(0, 8, 0, 0), Font = new Font("Segoe UI", 10f, FontStyle.Bold) };

    public SupplierLedgerForm(DorreViaApiClient api)
    {
        _api = api;
        Text = "Supplier Ledger";
        Width = 1100;
        Height = 680;

        var top = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true, AutoSize = true, Padding = new Padding(4, 6, 4, 6) };
        Label Lab(string t) => new() { Text = t, AutoSize = true, Padding = new Padding(8, 8, 4, 0) };
        top.Controls.Add(Lab("Supplier"));
        top.Controls.Add(_cmbSupplier);
        top.Controls.Add(Lab("From"));
        top.Controls.Add(_from);
        top.Controls.Add(Lab("To"));
        top.Controls.Add(_to);
        var btnLoad = new Button { Text = "Load", AutoSize = true, Tag = "Primary" };
        var btnExcel = new Button { Text = "Export Excel", AutoSize = true };
        btnLoad.Click += async (_, _) => await ReloadAsync().ConfigureAwait(true);
        btnExcel.Click += (_, _) => GridExportHelper.TryExportExcel(this, _grid, "Supplier ledger", "supplier-ledger.xlsx");
        top.Controls.Add(btnLoad);
        top.Controls.Add(btnExcel);
        PurchaseScreenHelp.Add(top, this, "SUPPLIER_LEDGER");

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(8) };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        layout.Controls.Add(top, 0, 0);
        layout.Controls.Add(_grid, 0, 1);
        layout.Controls.Add(_lblSummary, 0, 2);
        Controls.Add(layout);
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);

        // Every change of supplier reloads straight away with the current From and To dates.
        _cmbSupplier.SelectedIndexChanged += async (_, _) => await ReloadAsync().ConfigureAwait(true);
        Load += async (_, _) => await PurchaseEntryHelper.LoadSuppliersAsync(_api, _cmbSupplier).ConfigureAwait(true);
    }

    private async Task ReloadAsync()
    {
        // This runs on every selection change and Load click. Without a SupplierItem selected it
        // warns and leaves the grid as it was.
        if (_cmbSupplier.SelectedItem is not PurchaseEntryHelper.SupplierItem s)
        {
            MessageBox.Show(this, "Select a supplier.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // The session's current bearer token is applied before each request.
        _api.SetBearerToken(SessionContext.BearerToken);
        var r = await _api.GetAsync("/purchase/supplier-ledger", default, new Dictionary<string, string>
        {
            ["supplierId"] = s.Id.ToString(CultureInfo.InvariantCulture),
            ["from"] = DatePickerHelper.ToApiDate(_from),
            ["to"] = DatePickerHelper.ToApiDate(_to)
        }).ConfigureAwait(true);
        if (!r.Success || r.Data is not { } data)
        {
            MessageBox.Show(this, r.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // With no "rows" property the table is empty, so the balance stays at the opening balance
        // and billed and paid stay at zero.
        var table = data.TryGetProperty("rows", out var rows) ? JsonGridHelper.JsonArrayToDataTable(rows) : new DataTable();
        // Bills raise what is owed and payments lower it; the balance runs from the opening
        // balance of the period. A balance below zero is an advance with the supplier.
        decimal balance = Dec(data, "openingBalance"), billed = 0m, paid = 0m;
        // Balance is stored as formatted text rather than as a number.
        table.Columns.Add("Balance", typeof(string));
        foreach (DataRow row in table.Rows)
        {
            var bill = Dec(row, "BillAmount");
            var pay = Dec(row, "PaidAmount");
            billed += bill;
            paid += pay;
            // Worked example: an opening balance of 1000, a bill of 500, then a payment of 2000
            // gives 1500 and then -500. The summary then shows Advance 500 and Pending 0.
            balance += bill - pay;
            row["Balance"] = PurchaseEntryHelper.Money(balance);
        }
        _grid.DataSource = table;
        DataGridViewPresentationHelper.ApplyFriendlyHeaders(_grid);
        DataGridViewPresentationHelper.HideTechnicalColumns(_grid);
        // Advance and Pending are the negative and positive sides of the closing balance, so at
        // most one of them is above zero.
        _lblSummary.Text = $"Billed ₹{PurchaseEntryHelper.Money(billed)}   Paid ₹{PurchaseEntryHelper.Money(paid)}   "
            + $"Advance ₹{PurchaseEntryHelper.Money(Math.Max(0m, -balance))}   Pending ₹{PurchaseEntryHelper.Money(Math.Max(0m, balance))}";
    }

    /// <summary>
    /// Values from the response header are parsed in invariant culture, while row cells in the next
    /// overload use the current culture. Any value that fails to parse counts as 0.
    /// </summary>
    private static decimal Dec(JsonElement el, string name) =>
        decimal.TryParse(ConstructionLookupsHelper.ReadString(el, name), NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : 0m;

    private static decimal Dec(DataRow row, string column) =>
        decimal.TryParse(ConstructionLookupsHelper.Cell(row, column), NumberStyles.Number, CultureInfo.CurrentCulture, out var d) ? d : 0m;
}
