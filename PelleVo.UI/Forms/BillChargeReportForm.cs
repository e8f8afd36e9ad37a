/*
 * Shows a date-range report of bill charge invoices. The user picks a business, a date range and a
 * status, and a single GET to the report endpoint returns both the invoice rows and their charge
 * lines. The lines are kept as cloned JSON in a list. The lower grid is rebuilt from that list
 * whenever the invoice selection changes, matched on the hidden invoice id column. On Load, the
 * business combo gets an "All businesses" entry with id 0, followed by the businesses from the
 * rates endpoint, added through a static helper that can either append to or replace the combo's
 * items.
 */
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>Outlet bill charge invoices by date range.</summary>
public sealed class BillChargeReportForm : Form
{
    private readonly DorreViaApiClient _api;
    private readonly ComboBox _business;
    private readonly ComboBox _status;
    private readonly PasteableDateField _from;
    private readonly PasteableDateField _to;
    private readonly DataGridView _invoices;
    private readonly DataGridView _lines;
    /// <summary>
    /// Holds every charge line from the last report, so ShowLines can filter locally on each
    /// selection change without another request; it is cleared each time a report response arrives.
    /// </summary>
    private readonly List<JsonElement> _lineRows = [];

    public BillChargeReportForm(DorreViaApiClient api)
    {
        _api = api;
        Text = "Bill charge report";
        Width = 980;
        Height = 700;
        StartPosition = FormStartPosition.CenterParent;

        _business = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 };
        _status = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };
        // Index 0 "All" becomes an empty status in RunAsync, which then leaves the status
        // parameter out of the query.
        _status.Items.AddRange(["All", "Generated", "Paid"]);
        _status.SelectedIndex = 0;
        // The default range runs from the first day of the current month to today.
        _from = DatePickerHelper.CreateDatePicker(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1));
        _to = DatePickerHelper.CreateDatePicker(DateTime.Today);

        _invoices = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
        _invoices.Columns.Add("id", "Id");
        _invoices.Columns.Add("biz", "Business");
        _invoices.Columns.Add("no", "Invoice");
        _invoices.Columns.Add("period", "Period");
        _invoices.Columns.Add("bills", "Bills");
        _invoices.Columns.Add("amt", "Amount");
        _invoices.Columns.Add("status", "Status");
        // The column is hidden but still read by ShowLines, which only proceeds when the cell
        // value is an int.
        _invoices.Columns["id"]!.Visible = false;
        // Any selection change, including those raised while rows are added or cleared, rebuilds
        // the lines grid.
        _invoices.SelectionChanged += (_, _) => ShowLines();

        _lines = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
        _lines.Columns.Add("no", "Bill");
        _lines.Columns.Add("date", "Date");
        _lines.Columns.Add("amt", "Charge");

        var split = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
        split.RowStyles.Add(new RowStyle(SizeType.Percent, 55F));
        split.RowStyles.Add(new RowStyle(SizeType.Percent, 45F));
        split.Controls.Add(_invoices, 0, 0);
        split.Controls.Add(_lines, 0, 1);

        var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 48, Padding = new Padding(8) };
        var run = new Button { Text = "Show report", AutoSize = true, Tag = "Primary" };
        // ConfigureAwait(true) keeps the continuation on the UI thread, which the grid updates and
        // message boxes after the await rely on.
        run.Click += async (_, _) => await RunAsync().ConfigureAwait(true);
        top.Controls.Add(new Label { Text = "Business", AutoSize = true, Padding = new Padding(0, 8, 6, 0) });
        top.Controls.Add(_business);
        top.Controls.Add(new Label { Text = "From", AutoSize = true, Padding = new Padding(8, 8, 6, 0) });
        top.Controls.Add(_from);
        top.Controls.Add(new Label { Text = "To", AutoSize = true, Padding = new Padding(8, 8, 6, 0) });
        top.Controls.Add(_to);
        top.Controls.Add(_status);
        top.Controls.Add(run);

        Controls.Add(split);
        Controls.Add(top);
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        // Businesses load when the form loads rather than in the constructor, so the form can
        // already act as owner for the busy state and any warning box.
        Load += async (_, _) => await LoadBusinessesAsync().ConfigureAwait(true);
    }

    private async Task LoadBusinessesAsync()
    {
        _business.Items.Clear();
        // The id 0 entry goes in first, and keepExisting: true stops the helper from clearing it;
        // RunAsync treats id 0 as no business filter.
        _business.Items.Add(new BillChargeBusiness(0, "All businesses"));
        await BillChargeBusinessList.FillAsync(_api, _business, this, keepExisting: true).ConfigureAwait(true);
        // Index 0 is the "All businesses" entry added above, so it is selected even when the
        // business request failed.
        if (_business.Items.Count > 0)
            _business.SelectedIndex = 0;
    }

    private async Task RunAsync()
    {
        // A missing or non-business selection gives id 0, and "All" or no status selection gives
        // an empty string; either way, that filter is left out of the query.
        var selectedBusiness = _business.SelectedItem as BillChargeBusiness;
        var businessId = selectedBusiness?.Id ?? 0;
        var status = _status.SelectedItem?.ToString() == "All" ? "" : _status.SelectedItem?.ToString() ?? "";
        FormBusy.Enter(this, "Loading…", true);
        try
        {
            // The bearer token is read from the session on each run rather than once at
            // construction.
            _api.SetBearerToken(SessionContext.BearerToken);
            var query = new Dictionary<string, string>
            {
                ["from"] = DatePickerHelper.ToApiDate(_from),
                ["to"] = DatePickerHelper.ToApiDate(_to),
            };
            // The id is formatted with invariant culture, so the query text doesn't depend on the
            // user's locale.
            if (businessId > 0) query["businessId"] = businessId.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (status.Length > 0) query["status"] = status;
            var response = await _api.GetAsync("/admin/bill-charges/report", query: query).ConfigureAwait(true);
            // All three are cleared before the success check, so a failed request leaves empty
            // grids rather than the previous report.
            _invoices.Rows.Clear();
            _lines.Rows.Clear();
            _lineRows.Clear();
            if (!response.Success || response.Data is not JsonElement item)
            {
                MessageBox.Show(this, response.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Each element is cloned because a JsonElement is tied to its JsonDocument; the clone
            // stays usable after the response document is released.
            if (item.TryGetProperty("lines", out var lines) && lines.ValueKind == JsonValueKind.Array)
                foreach (var line in lines.EnumerateArray())
                    _lineRows.Add(line.Clone());
            // A response without an invoices array leaves the upper grid empty, even if lines were
            // cached.
            if (item.TryGetProperty("invoices", out var invoices) && invoices.ValueKind == JsonValueKind.Array)
            {
                // The lines cache is filled before the invoice rows, so that a SelectionChanged
                // raised while they are added shows that row's lines; Mono raises none then, so
                // ShowLines runs once more below for the current row.
                foreach (var row in invoices.EnumerateArray())
                    _invoices.Rows.Add(
                        BillChargeJson.Int(row, "ChargeInvoiceId"),
                        BillChargeJson.Text(row, "BusinessName"),
                        BillChargeJson.Text(row, "InvoiceNumber"),
                        BillChargeJson.DateText(BillChargeJson.Text(row, "PeriodFrom")) + " to " + BillChargeJson.DateText(BillChargeJson.Text(row, "PeriodTo")),
                        BillChargeJson.Int(row, "BillCount"),
                        BillChargeJson.MoneyText(BillChargeJson.Money(row, "TotalAmount")),
                        BillChargeJson.Text(row, "Status"));
            }
            // Runs once after all rows are in, so the lines grid matches whichever row is current
            // at the end, whether or not a selection event fired during the adds.
            ShowLines();
            return;
        }
        finally
        {
            // Exit in finally pairs with the Enter above, so the busy state also ends on the early
            // return after a warning and on exceptions.
            FormBusy.Exit(this);
        }
    }

    private void ShowLines()
    {
        _lines.Rows.Clear();
        // With no current row, or an id cell that isn't a boxed int, the lines grid stays empty.
        if (_invoices.CurrentRow?.Cells["id"].Value is not int id)
            return;
        // Linear filter over all cached lines on each selection. For example, selecting invoice id
        // 7 shows only the lines whose ChargeInvoiceId is 7.
        foreach (var row in _lineRows.Where(row => BillChargeJson.Int(row, "ChargeInvoiceId") == id))
            _lines.Rows.Add(BillChargeJson.Text(row, "SourceInvoiceNumber"), BillChargeJson.DateText(BillChargeJson.Text(row, "SourceInvoiceDate")), BillChargeJson.MoneyText(BillChargeJson.Money(row, "ChargeAmount")));
    }
}

/// <summary>
/// Combo item pairing a business id with its display name; ToString returns the name, so the
/// ComboBox shows it as the item text.
/// </summary>
internal sealed class BillChargeBusiness
{
    public BillChargeBusiness(long id, string name)
    {
        Id = id;
        Name = name;
    }

    public long Id { get; }
    public string Name { get; }

    public override string ToString() => Name;
}

internal static class BillChargeBusinessList
{
    /// <summary>
    /// Loads businesses from the rates endpoint and appends one BillChargeBusiness per entry. With
    /// keepExisting false, the combo is cleared once the request returns, and index 0 is selected
    /// when any items end up in it. With true, existing items stay and the selection is left to the
    /// caller.
    /// </summary>
    public static async Task FillAsync(DorreViaApiClient api, ComboBox box, Form owner, bool keepExisting = false)
    {
        FormBusy.Enter(owner, "Loading…", true);
        try
        {
            api.SetBearerToken(SessionContext.BearerToken);
            var response = await api.GetAsync("/admin/bill-charges/rates").ConfigureAwait(true);
            // Clearing happens after the await, so the old items stay visible during the request
            // and are removed even when it then fails.
            if (!keepExisting)
                box.Items.Clear();
            if (!response.Success || response.Data is not JsonElement root)
            {
                MessageBox.Show(owner, response.Message, owner.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // A successful response without a businesses array returns with no items added and no
            // message.
            if (!root.TryGetProperty("businesses", out var businesses) || businesses.ValueKind != JsonValueKind.Array)
                return;
            foreach (var row in businesses.EnumerateArray())
                box.Items.Add(new BillChargeBusiness(BillChargeJson.Int(row, "BusinessId"), BillChargeJson.Text(row, "BusinessName")));
            if (!keepExisting && box.Items.Count > 0)
                box.SelectedIndex = 0;
        }
        finally
        {
            FormBusy.Exit(owner);
        }
    }
}
