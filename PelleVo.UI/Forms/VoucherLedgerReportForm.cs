/*
 * Shows a read-only voucher ledger report for one dealer or customer and can save the last loaded
 * result as an Excel file. When the form loads, LoadPagesAsync fills the party combo from the
 * dealer and customer master lists. The Load button then runs OnLoadAsync, which sends the chosen
 * party key and the toolbar's date range to the report endpoint. It parses the JSON reply into
 * heading text, totals and ledger lines, and binds those lines to the grid. The same parse is kept
 * in _lastExport, which the Export button needs, so exporting works only after a successful load.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;
using PelleVo.UI.Forms;

namespace PelleVo.UI.Forms;

public sealed class VoucherLedgerReportForm : Form
{
    /// <summary>
    /// The shared API client; the session bearer token is set on it again before each group of
    /// requests.
    /// </summary>
    private readonly DorreViaApiClient _api;
    private readonly ComboBox _cmbParty;
    private readonly ReportPeriodToolbar _period;
    private readonly Label _lblT;
    private readonly Label _lblP;
    private readonly Label _lblTotals;
    private readonly DataGridView _grid;
    /// <summary>
    /// Holds the last successfully parsed report. It is null until a load succeeds and is reset to
    /// null when no party is picked or the request fails.
    /// </summary>
    private VoucherLedgerExcelExportModel? _lastExport;

    public VoucherLedgerReportForm(DorreViaApiClient api)
    {
        _api = api;
        Tag = "ReadOnlyDataOnly";
        Text = "Report — Voucher";
        Width = 1200;
        Height = 680;

        _period = new ReportPeriodToolbar();
        _cmbParty = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 360 };

        _grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells };
        (_lblT, _lblP) = ReportFormUtil.CreateReportHeadingLabels();
        _lblTotals = new Label { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(0, 4, 0, 0),
            Font = new System.Drawing.Font("Segoe UI", 9.5f, System.Drawing.FontStyle.Bold) };

        var hdr = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 2, 0, 8) };
        hdr.Controls.Add(_lblT);
        hdr.Controls.Add(_lblP);
        hdr.Controls.Add(_lblTotals);
        _lastExport = null;

        // The top table takes the period toolbar in row 0, the party picker in row 1 and the two
        // buttons in row 2.
        var (root, top) = ReportFormUtil.BuildRootWithTop();
        top.RowCount = 4;
        top.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        top.Controls.Add(_period.Top, 0, 0);
        var rowP = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
        rowP.Controls.Add(new Label { Text = "Party", AutoSize = true, Padding = new Padding(0, 6, 8, 0) });
        rowP.Controls.Add(_cmbParty);
        top.Controls.Add(rowP, 0, 1);

        var btn = new Button { Text = "Load", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Tag = "Primary" };
        // The handler awaits OnLoadAsync, so the UI thread stays responsive while the report
        // request runs.
        btn.Click += async (_, _) => await OnLoadAsync();
        var btnX = new Button { Text = "Export Excel", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Tag = "Primary" };
        btnX.Click += (_, _) =>
        {
            // Export is refused both before any load and when the loaded report has no lines, so
            // an empty workbook is never written.
            if (_lastExport == null || _lastExport.Lines.Count == 0)
            {
                MessageBox.Show(this, "Load the report first.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            using var dlg = new SaveFileDialog { Filter = "Excel|*.xlsx", FileName = "voucher-ledger.xlsx" };
            // Cancelling the save dialog ends the handler without a message.
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            // Any exception from the export helper is shown in an error box instead of leaving the
            // click handler.
            try
            {
                VoucherLedgerExcelExportHelper.Export(_lastExport, dlg.FileName);
                MessageBox.Show(this, "Excel file saved.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Export failed: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        };
        var rowB = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
        rowB.Controls.AddRange(new Control[] { btn, btnX });
        top.Controls.Add(rowB, 0, 2);

        // The header row sizes to its labels, and the grid row takes all remaining height.
        var contentPanel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 2,
            ColumnCount = 1
        };

        contentPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        contentPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        contentPanel.Controls.Add(hdr, 0, 0);
        contentPanel.Controls.Add(_grid, 0, 1);
        root.Controls.Add(top, 0, 0);
        root.Controls.Add(contentPanel, 0, 1);
        Controls.Add(root);

        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        ReportFormUtil.ApplyTitleTheme(_lblT, SessionContext.CurrentTheme);
        _period.ApplyFilterMode();
        GridScreenWidthHelper.ApplyMinimumFromControlRow(this, top, root.Padding);

        // The party list is filled on the form's Load event, so the combo holds only what has
        // arrived until both master reads finish.
        Load += async (_, _) => await LoadPagesAsync();
    }

    private async Task LoadPagesAsync()
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        _cmbParty.Items.Clear();
        // This placeholder at index 0 has an empty Key, which OnLoadAsync treats as no selection;
        // the method selects it again at the end.
        _cmbParty.Items.Add(new PartyPick { Key = "", Label = "(Select party)" });
        // Both master lists are read page by page with a page size of 500, moving on until a page
        // comes back with fewer than 500 entries.
        for (var page = 1; ; page++)
        {
            var q = new Dictionary<string, string> { ["pageSize"] = "500", ["page"] = page.ToString(CultureInfo.InvariantCulture) };
            // A new CancellationToken() can never be cancelled. ConfigureAwait(true) resumes on
            // the UI thread, which the combo updates below rely on.
            var d = await _api.GetAsync("/masters/dealers", new CancellationToken(), q).ConfigureAwait(true);
            // A failed request or a reply without an "items" array ends the dealer loop silently;
            // the combo keeps whatever earlier pages added.
            if (d.Success && d.Data is { } ddd && ddd.TryGetProperty("items", out var di) && di.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in di.EnumerateArray())
                {
                    var id = el.TryGetProperty("DealerId", out var idi) ? idi.GetInt32() : 0;
                    // Entries with no DealerId, or a zero or negative one, are skipped.
                    if (id <= 0) continue;
                    var code = el.TryGetProperty("DealerCode", out var cci) ? cci.GetString() ?? "" : "";
                    var nm = el.TryGetProperty("DealerName", out var nn) ? nn.GetString() ?? "" : "";
                    // The key is "D:" plus the id, e.g. 42 gives "D:42". The label is "[Dealer]
                    // AB01 — Name", or "[Dealer] Name" when the code is blank.
                    _cmbParty.Items.Add(new PartyPick
                    {
                        Key = "D:" + id.ToString(),
                        Label = "[Dealer] " + (string.IsNullOrWhiteSpace(code) ? nm : code + " — " + nm)
                    });
                }
                // Only a full page moves on to the next one. For 1200 dealers, pages 1, 2 and 3
                // return 500, 500 and 200 entries, and the loop stops after page 3. For exactly
                // 1000 dealers, a third, empty page is still requested.
                if (di.GetArrayLength() >= 500) continue;
            }
            break;
        }
        // Customers follow the same paging and skip rules, with a "C:" key prefix, so they are
        // listed after all dealers.
        for (var page = 1; ; page++)
        {
            var q = new Dictionary<string, string> { ["pageSize"] = "500", ["page"] = page.ToString(CultureInfo.InvariantCulture) };
            var c = await _api.GetAsync("/masters/customers", new CancellationToken(), q).ConfigureAwait(true);
            if (c.Success && c.Data is { } dd && dd.TryGetProperty("items", out var ci) && ci.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in ci.EnumerateArray())
                {
                    var id = el.TryGetProperty("CustomerId", out var idi) ? idi.GetInt32() : 0;
                    if (id <= 0) continue;
                    var code = el.TryGetProperty("CustomerCode", out var cci) ? cci.GetString() ?? "" : "";
                    var nm = el.TryGetProperty("CustomerName", out var nn) ? nn.GetString() ?? "" : "";
                    _cmbParty.Items.Add(new PartyPick
                    {
                        Key = "C:" + id.ToString(),
                        Label = "[Customer] " + (string.IsNullOrWhiteSpace(code) ? nm : code + " — " + nm)
                    });
                }
                if (ci.GetArrayLength() >= 500) continue;
            }
            break;
        }
        _cmbParty.SelectedIndex = 0;
        // The dropdown is at least 420 pixels wide; with the combo's width of 360 it becomes 440.
        _cmbParty.DropDownWidth = Math.Max(420, _cmbParty.Width + 80);
    }

    /// <summary>
    /// ToString returns Label so the combo shows it. Key is the value sent to the report as
    /// partyKey.
    /// </summary>
    private sealed class PartyPick
    {
        public string Key { get; init; } = "";
        public string Label { get; init; } = "";
        public override string ToString() => Label;
    }

    private async Task OnLoadAsync()
    {
        // If nothing is selected or the placeholder is chosen, the grid and export model are
        // cleared so stale results cannot be exported.
        if (_cmbParty.SelectedItem is not PartyPick pick || pick.Key.Length == 0)
        {
            MessageBox.Show(this, "Select a party.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            _grid.DataSource = null;
            _lastExport = null;
            return;
        }
        _api.SetBearerToken(SessionContext.BearerToken);
        // The toolbar's date query gets the party key added, e.g. partyKey=C:17.
        var q = _period.ToDateQuery();
        q["partyKey"] = pick.Key;
        var r = await _api.GetAsync("/reports/party/voucher-ledger", new CancellationToken(), q).ConfigureAwait(true);
        // On failure the server's message replaces the report title, the other labels are emptied,
        // and export is blocked.
        if (!r.Success || r.Data == null)
        {
            _lblT.Text = r.Message;
            _lblP.Text = "";
            _lblTotals.Text = "";
            _grid.DataSource = null;
            _lastExport = null;
            return;
        }
        var el = r.Data.Value;
        // The formatted from and to texts are used both in the header and in the export model.
        var f = el.TryGetProperty("from", out var fe) ? FormatDDMMYY(fe) : "";
        var to = el.TryGetProperty("to", out var te) ? FormatDDMMYY(te) : "";
        // The title falls back to "Party Ledger Report" when "report" is missing or is not a
        // string.
        _lblT.Text = el.TryGetProperty("report", out var rp) && rp.ValueKind == JsonValueKind.String ? rp.GetString() ?? "Party Ledger Report" : "Party Ledger Report";
        _lblP.Text = "Dated: " + f + " - " + to + "   ·   " + (el.TryGetProperty("partyName", out var pnm) ? pnm.GetString() ?? "" : "");
        // Missing or unparseable totals come out as 0 through GetDec.
        var recv = GetDec(el, "totalReceivable");
        var over = GetDec(el, "totalOverdue");
        var sales = GetDec(el, "totalSales");
        var rec2 = GetDec(el, "totalReceived");
        _lblTotals.Text = $"Receivable: {recv:N2}   ·   Overdue: {over:N2}   ·   Sales: {sales:N2}   ·   Received: {rec2:N2}";
        var lines = new List<VoucherLedgerLine>();
        if (el.TryGetProperty("lines", out var larr) && larr.ValueKind == JsonValueKind.Array)
        {
            foreach (var cell in larr.EnumerateArray())
            {
                var dueD = cell.TryGetProperty("dueDate", out var dd) ? dd.GetString() ?? "" : "";
                var overBy = cell.TryGetProperty("dueDateOverdueBy", out var doOb) ? doOb.GetString() ?? "" : "";
                lines.Add(
                    new VoucherLedgerLine
                        {
                            TxnDate = cell.TryGetProperty("txnDate", out var td) ? td.GetString() ?? "" : "",
                            Voucher = cell.TryGetProperty("voucher", out var vr) ? vr.GetString() ?? "" : "",
                            SrNo = cell.TryGetProperty("srNo", out var sn) ? sn.GetString() ?? "" : "",
                            PaymentMode = cell.TryGetProperty("paymentMode", out var pm) ? pm.GetString() ?? "" : "",
                            Credit = GetDec(cell, "credit"),
                            Debit = GetDec(cell, "debit"),
                            Balance = GetDec(cell, "balance"),
                            DueDate = dueD,
                            DueDateOverdueBy = overBy,
                            PaymentStatus = cell.TryGetProperty("paymentStatus", out var psx) ? psx.GetString() ?? "" : "",
                            IsSummaryRow = cell.TryGetProperty("isSummaryRow", out var isum) && isum.ValueKind == JsonValueKind.True
                        });
            }
        }
        // The export model is built from the same parsed lines the grid shows, so the workbook
        // matches the screen.
        _lastExport = new VoucherLedgerExcelExportModel
        {
            FromDate = f,
            ToDate = to,
            PartyName = el.TryGetProperty("partyName", out var p2) ? p2.GetString() ?? "" : "",
            PartyPhone = el.TryGetProperty("partyPhone", out var p3) ? p3.GetString() ?? "" : "",
            PartyGstin = el.TryGetProperty("partyGstin", out var p4) ? p4.GetString() ?? "" : "",
            TotalReceivable = recv,
            TotalOverdue = over,
            TotalSales = sales,
            TotalReceived = rec2,
            Lines = lines
        };
        // Credit, Debit and Balance are decimal columns, so they sort numerically and take the N2
        // format set below.
        var dt = new DataTable();
        dt.Columns.Add("Date", typeof(string));
        dt.Columns.Add("Voucher", typeof(string));
        dt.Columns.Add("SrNo", typeof(string));
        dt.Columns.Add("PaymentMode", typeof(string));
        dt.Columns.Add("Credit", typeof(decimal));
        dt.Columns.Add("Debit", typeof(decimal));
        dt.Columns.Add("Balance", typeof(decimal));
        dt.Columns.Add("DueDate", typeof(string));
        dt.Columns.Add("PaymentStatus", typeof(string));
        foreach (var ln in lines)
        {
            // For due date "10-04-2024" with overdue "12", the cell shows "10-04-2024 (12)".
            // Overdue "0", a negative number or non-numeric text shows the date alone. An empty
            // due date shows nothing, whatever the overdue value.
            var due = ln.DueDate.Length == 0 ? "" : (ln.DueDateOverdueBy.Length > 0 && int.TryParse(ln.DueDateOverdueBy, out var days) && days > 0
                ? (ln.DueDate + " (" + days + ")")
                : ln.DueDate);
            // The date is blank for summary rows and empty dates; otherwise it goes through the
            // string overload as dd/MM/yyyy. Zero credit or debit becomes DBNull so the cell is
            // blank, while Balance is always shown, including 0.
            dt.Rows.Add(
                ln.IsSummaryRow || ln.TxnDate.Length == 0 ? "" : FormatDDMMYY(ln.TxnDate),
                ln.Voucher,
                ln.SrNo,
                ln.PaymentMode,
                ln.Credit == 0 ? DBNull.Value : ln.Credit,
                ln.Debit == 0 ? DBNull.Value : ln.Debit,
                ln.Balance,
                due,
                ln.PaymentStatus);
        }
        _grid.DataSource = dt;
        DataGridViewPresentationHelper.ApplyFriendlyHeaders(_grid);
        // Columns are matched by Name, which comes from the DataTable column names, so the number
        // format applies after the friendly headers are set.
        foreach (DataGridViewColumn c in _grid.Columns)
        {
            var n = c.Name;
            if (n == "Credit" || n == "Debit" || n == "Balance")
            {
                c.DefaultCellStyle.Format = "N2";
                c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            }
        }
    }

    /// <summary>
    /// Returns the value's display text, which is already dd-MM-yyyy for a date, e.g. "2024-03-05"
    /// becomes "05-03-2024"; other text is returned unchanged.
    /// </summary>
    internal static string FormatDDMMYY(JsonElement el) => JsonDisplayHelper.ScalarToDisplayString(el);

    /// <summary>
    /// Returns the value as dd/MM/yyyy when it parses as a date under the invariant culture, e.g.
    /// "2024-03-05" becomes "05/03/2024"; otherwise the text is returned unchanged, so bad input is
    /// shown as is rather than failing; an empty string comes back empty.
    /// </summary>
    internal static string FormatDDMMYY(string ymd)
    {
        // Text with a time part, such as "2024-03-05T10:30:00", also parses, and the time is
        // dropped from the output.
        if (DateTime.TryParse(ymd, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
        {
            return d.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        }
        return ymd;
    }

    /// <summary>
    /// A missing property gives 0. A JSON number is read directly, but one too large for decimal
    /// gives 0. A string is parsed with NumberStyles.Any under the invariant culture, so "1,250.50"
    /// gives 1250.50 and "(100)" gives -100. Null, booleans and other kinds give 0.
    /// </summary>
    internal static decimal GetDec(JsonElement el, string prop)
    {
        if (!el.TryGetProperty(prop, out var e)) return 0m;
        if (e.ValueKind == JsonValueKind.Number && e.TryGetDecimal(out var d)) return d;
        if (e.ValueKind == JsonValueKind.String && decimal.TryParse(e.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var d2)) return d2;
        return 0m;
    }
}
