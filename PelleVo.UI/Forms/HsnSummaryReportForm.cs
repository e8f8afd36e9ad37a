/*
 * A Windows Forms report that fetches HSN-wise outward supply totals from the API for a chosen
 * period, GST mode and invoice type, then searches, pages and totals the rows on the client. The
 * constructor builds the layout and wires every event. The Load button handler calls the endpoint
 * with the query built by _q and keeps the returned rows in _fullData. ClientRenderPage and
 * GetExportClientTable derive the visible page and the export table from that stored data without
 * calling the API again. ResolvePeriod turns the date-range, quarter or financial-year choice into
 * from/to dates, and _loadSeq makes sure only the newest response updates the screen.
 */
using System.Data;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>HSN-wise Outward supplies summary (from GET /finance/gst/hsn-summary).</summary>
public sealed class HsnSummaryReportForm : Form
{
    private readonly DorreViaApiClient _api;
    private GridPaginationBar _pager = null!;
    /// <summary>
    /// Holds every row of the last successful load. It is null after a failed load or an empty
    /// result, and paging, search and export all read from it.
    /// </summary>
    private DataTable? _fullData;
    private TextBox _txtSearch = null!;
    private DataGridView _grid = null!;
    /// <summary>
    /// The current page is 1-based. It resets to 1 on new data, a page size change or a new search.
    /// </summary>
    private int _page = 1;
    /// <summary>
    /// Holds the numeric columns that AppendTotalsRow sums into the "Grand Total" row, both for the
    /// screen and for exports.
    /// </summary>
    private string[] _hsnSumColumns = null!;
    /// <summary>
    /// Holds the start year of the financial year that contains today, with the year starting in
    /// April. FyStartFromCombo falls back to it when the combo text can't be parsed.
    /// </summary>
    private int _currentFyStartYear;
    private RadioButton _rDate = null!;
    private PasteableDateField _from = null!;
    private PasteableDateField _to = null!;
    private ComboBox _cmbFy = null!;
    private RadioButton _rFy = null!;
    private ComboBox _cmbQuarter = null!;
    private RadioButton _rQuarter = null!;
    private ComboBox _cmbGstMode = null!;
    private ComboBox _cmbInvoiceType = null!;
    private Button _btnLoad = null!;
    private SearchDebounceHelper? _searchDeb;
    /// <summary>
    /// Builds the query fresh from the current controls on each load, so what is sent always
    /// matches what is shown.
    /// </summary>
    private readonly Func<Dictionary<string, string>> _q;
    private Label _lblTitle = null!;
    private Label _lblPeriod = null!;
    /// <summary>
    /// Goes up by one on each load. A response is applied only while its own number is still the
    /// latest.
    /// </summary>
    private int _loadSeq;

    public HsnSummaryReportForm(DorreViaApiClient api)
    {
        _api = api;
        Tag = "ReadOnlyDataOnly";
        Text = "HSN Summary (Outward supplies)";
        Width = 900;
        Height = 600;

        var today = PelleVo.UI.Helpers.IstTimeHelper.Today;
        // The From picker defaults to the first day of the current month, and the To picker
        // defaults to today.
        _from = DatePickerHelper.CreateDatePicker(new DateTime(today.Year, today.Month, 1));
        _to = DatePickerHelper.CreateDatePicker(PelleVo.UI.Helpers.IstTimeHelper.Today);
        _rDate = new RadioButton { Text = "Date range", AutoSize = true, Checked = true };
        _rQuarter = new RadioButton { Text = "Quarterly", AutoSize = true };
        _rFy = new RadioButton { Text = "Financial year", AutoSize = true };
        _cmbQuarter = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 90 };
        _cmbQuarter.Items.AddRange(new object[] { "Q1", "Q2", "Q3", "Q4" });
        _cmbQuarter.SelectedIndex = 0;
        _cmbFy = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };
        var now = PelleVo.UI.Helpers.IstTimeHelper.Today;
        // A month of 4 or later keeps the calendar year. For example, month 2 of year Y gives Y-1.
        _currentFyStartYear = now.Month >= 4 ? now.Year : now.Year - 1;
        // Adds six entries, from four years back through next year. The label is the start year
        // and the two-digit end year: start 2023 gives "2023-24", and the :00 format keeps a
        // leading zero, so 2099 gives "2099-00".
        for (var y = _currentFyStartYear - 4; y <= _currentFyStartYear + 1; y++)
            _cmbFy.Items.Add($"{y}-{(y + 1) % 100:00}");
        // This string always matches one entry, because the loop includes _currentFyStartYear.
        _cmbFy.SelectedItem = $"{_currentFyStartYear}-{(_currentFyStartYear + 1) % 100:00}";
        _cmbGstMode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 118, Margin = new Padding(0, 4, 0, 0) };
        _cmbGstMode.Items.AddRange(new object[] { "All", "Include GST", "Exclude GST" });
        _cmbGstMode.SelectedIndex = 0;
        _cmbInvoiceType = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 72, Margin = new Padding(0, 4, 0, 0) };
        _cmbInvoiceType.Items.AddRange(new object[] { "All", "B2C", "B2B" });
        _cmbInvoiceType.SelectedIndex = 0;
        _hsnSumColumns = new[] { "TotalQty", "DiscountAmount", "TaxableValue", "CgstAmount", "SgstAmount", "IgstAmount", "TotalGstAmount", "TotalValue", "NetValue" };
        _grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
        _lblTitle = new Label { Dock = DockStyle.Top, AutoSize = false, Height = 34, TextAlign = ContentAlignment.MiddleCenter };
        _lblPeriod = new Label { Dock = DockStyle.Top, AutoSize = false, Height = 30, TextAlign = ContentAlignment.MiddleCenter, Tag = "Welcome" };
        _pager = new GridPaginationBar { Dock = DockStyle.Fill };
        _txtSearch = new TextBox { BorderStyle = BorderStyle.FixedSingle, Width = 300, Height = 30 };
        // Page and page-size changes only re-slice _fullData and never query the API.
        _pager.PageRequested += (_, p) => { _page = p; ClientRenderPage(); };
        _pager.PageSizeChanged += (_, _) => { _page = 1; ClientRenderPage(); };
        // Runs after each DataSource assignment in ClientRenderPage. The generic friendly headers
        // are applied first, so the SetColHeader overrides below take precedence.
        _grid.DataBindingComplete += (_, _) =>
        {
            DataGridViewPresentationHelper.ApplyFriendlyHeaders(_grid);
            SetColHeader("HsnCode", "HSN Code");
            SetColHeader("Description", "Description");
            SetColHeader("Uqc", "UQC");
            SetColHeader("TotalQty", "Total Qty");
            SetColHeader("DiscountAmount", "Discount (Rs.)");
            SetColHeader("TaxableValue", "Taxable Value (Rs.)");
            SetColHeader("CgstAmount", "CGST (Rs.)");
            SetColHeader("SgstAmount", "SGST (Rs.)");
            SetColHeader("IgstAmount", "IGST (Rs.)");
            SetColHeader("TotalGstAmount", "Total GST (Rs.)");
            SetColHeader("TotalValue", "Gross Value (Rs.)");
            SetColHeader("NetValue", "Net Value (Rs.)");
            // The last row is bolded only if its Description reads "Grand Total", the label passed
            // to AppendTotalsRow, so both strings must change together. Without a Description
            // column, descCell is null and nothing is styled.
            if (_grid.Rows.Count == 0) return;
            var lastRow = _grid.Rows[_grid.Rows.Count - 1];
            var descCell = _grid.Columns.Contains("Description") ? lastRow.Cells["Description"] : null;
            if (descCell?.Value?.ToString() != "Grand Total") return;
            lastRow.DefaultCellStyle.Font = new Font(_grid.Font, FontStyle.Bold);
            lastRow.DefaultCellStyle.BackColor = SystemColors.ControlLight;
        };

        // The rows are the title area fixed at 78, the grid taking all remaining height, and the
        // pager fixed at 52.
        var gridPanel = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, Visible = true, Padding = new Padding(0) };
        gridPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 78));
        gridPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        gridPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        var titlePanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 2, 0, 8) };
        titlePanel.Controls.Add(_lblTitle);
        titlePanel.Controls.Add(_lblPeriod);
        gridPanel.Controls.Add(titlePanel, 0, 0);
        gridPanel.Controls.Add(_grid, 0, 1);
        gridPanel.Controls.Add(_pager, 0, 2);
        var gridHost = new Panel { Dock = DockStyle.Fill };
        gridHost.Controls.Add(gridPanel);
        // Each radio change re-applies which period inputs are editable.
        _rDate.CheckedChanged += (_, _) => SyncPeriodFields();
        _rQuarter.CheckedChanged += (_, _) => SyncPeriodFields();
        _rFy.CheckedChanged += (_, _) => SyncPeriodFields();
        // In quarterly mode, picking a quarter copies its resolved range into the disabled date
        // pickers so they show the period. It doesn't start a load.
        _cmbQuarter.SelectedIndexChanged += (_, _) =>
        {
            if (!_rQuarter.Checked) return;
            var (fromD, toD) = ResolvePeriod();
            _from.Value = fromD;
            _to.Value = toD;
        };
        // The FY choice drives both quarterly and financial-year mode, so it is ignored only in
        // date-range mode.
        _cmbFy.SelectedIndexChanged += (_, _) =>
        {
            if (_rDate.Checked) return;
            var (fromD, toD) = ResolvePeriod();
            _from.Value = fromD;
            _to.Value = toD;
        };
        var headerPanel = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 12,
            RowCount = 2,
            Padding = new Padding(0, 0, 0, 0)
        };
        headerPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        headerPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // Column 10 holds the spacer panel and takes all leftover width, which pushes nothing but
        // keeps the other columns at their natural size.
        for (var ci = 0; ci < 12; ci++)
            headerPanel.ColumnStyles.Add(ci == 10
                ? new ColumnStyle(SizeType.Percent, 100)
                : new ColumnStyle(SizeType.AutoSize, 0));
        var gstFilterStrip = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Margin = Padding.Empty,
            Padding = new Padding(8, 4, 0, 4)
        };
        gstFilterStrip.Controls.Add(new Label { Text = "GST type", AutoSize = true, Margin = new Padding(0, 6, 2, 0) });
        gstFilterStrip.Controls.Add(_cmbGstMode);
        gstFilterStrip.Controls.Add(new Label { Text = "Invoice type", AutoSize = true, Margin = new Padding(12, 6, 2, 0) });
        gstFilterStrip.Controls.Add(_cmbInvoiceType);
        var pad = new Padding(0, 4, 0, 4);
        headerPanel.Controls.Add(_rDate, 0, 0);
        headerPanel.Controls.Add(new Label { Text = "From", Anchor = AnchorStyles.Left, AutoSize = true, Padding = pad }, 1, 0);
        headerPanel.Controls.Add(_from, 2, 0);
        headerPanel.Controls.Add(new Label { Text = "To", Anchor = AnchorStyles.Left, AutoSize = true, Padding = pad }, 3, 0);
        headerPanel.Controls.Add(_to, 4, 0);
        headerPanel.Controls.Add(_rQuarter, 5, 0);
        headerPanel.Controls.Add(_cmbQuarter, 6, 0);
        headerPanel.Controls.Add(_rFy, 7, 0);
        headerPanel.Controls.Add(_cmbFy, 8, 0);
        headerPanel.Controls.Add(gstFilterStrip, 9, 0);
        headerPanel.Controls.Add(new Panel { Dock = DockStyle.Fill }, 10, 0);
        _btnLoad = new Button { Text = "Load", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Tag = "Primary" };
        var btnCsv = new Button { Text = "Export CSV", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var btnXlsx = new Button { Text = "Export Excel", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var btnExport = new Button { Text = "Export JSON", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var btnPrint = new Button { Text = "Print", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var searchRow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
        searchRow.Controls.Add(new Label { Text = "Search", AutoSize = true, Padding = new Padding(0, 6, 6, 0) });
        searchRow.Controls.Add(_txtSearch);
        searchRow.Controls.Add(_btnLoad);
        searchRow.Controls.Add(new Label { Text = "", AutoSize = true, Width = 8 });
        searchRow.Controls.Add(btnCsv);
        searchRow.Controls.Add(btnXlsx);
        searchRow.Controls.Add(btnExport);
        searchRow.Controls.Add(btnPrint);
        headerPanel.Controls.Add(searchRow, 0, 1);
        // The search and action row takes the whole second row, across all 12 columns.
        headerPanel.SetColumnSpan(searchRow, 12);
        _q = () =>
        {
            var (from, to) = ResolvePeriod();
            var gstPick = _cmbGstMode.SelectedItem?.ToString();
            // Maps the display text to the API's values. A null or unknown selection becomes
            // "All".
            var gst = gstPick switch { "Include GST" => "Inclusive", "Exclude GST" => "Exclusive", _ => "All" };
            var invPick = _cmbInvoiceType.SelectedItem?.ToString();
            var inv = invPick switch { "B2B" => "B2B", "B2C" => "B2C", _ => "All" };
            return new Dictionary<string, string>
            {
                ["from"] = from.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                ["to"] = to.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                ["gstMode"] = gst,
                ["invoiceType"] = inv
            };
        };
        // Changing GST mode or invoice type reloads at once, but a period change waits for Load.
        // These handlers are attached after SelectedIndex was set to 0, so setup doesn't trigger a
        // load.
        _cmbGstMode.SelectedIndexChanged += (_, _) => _btnLoad.PerformClick();
        _cmbInvoiceType.SelectedIndexChanged += (_, _) => _btnLoad.PerformClick();
        // Each search goes back to page 1 and re-filters locally, with 380 passed as the helper's
        // delay.
        _searchDeb = new SearchDebounceHelper(_txtSearch, () => { _page = 1; ClientRenderPage(); }, 380);
        FormClosed += (_, _) => _searchDeb.Dispose();
        // Exports cover every row that matches the search plus a Grand Total row, not just the
        // visible page.
        btnCsv.Click += (_, _) => GridExportHelper.TryExportCsv(this, _grid, GetExportClientTable(), "hsn-summary.csv");
        btnXlsx.Click += (_, _) => GridExportHelper.TryExportExcel(this, _grid, GetExportClientTable(), "HSN Summary", "hsn-summary.xlsx");
        btnExport.Click += (_, _) =>
        {
            var dt = GetExportClientTable();
            // A null table means there is no loaded data or the search matched nothing.
            if (dt == null || dt.Rows.Count == 0) { MessageBox.Show(this, "Nothing to export.", "Export", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            using (var sfd = new SaveFileDialog { Filter = "JSON|*.json", FileName = "hsn-summary.json" })
            {
                if (sfd.ShowDialog(this) != DialogResult.OK) return;
                var list = new List<Dictionary<string, object?>>();
                foreach (DataRow r in dt.Rows)
                {
                    var d = new Dictionary<string, object?>();
                    foreach (DataColumn c in dt.Columns)
                        d[c.ColumnName] = r.IsNull(c) ? null : r[c];
                    list.Add(d);
                }
                var json = System.Text.Json.JsonSerializer.Serialize(list, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(sfd.FileName, json);
                MessageBox.Show(this, "Exported.", "Export", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        };
        btnPrint.Click += (_, _) => GridPrintHelper.PrintDataGridView(this, _grid, Text);
        _btnLoad.Click += async (_, _) =>
        {
            // The token is re-read from the session on each load.
            _api.SetBearerToken(SessionContext.BearerToken);
            var seq = ++_loadSeq;
            // ConfigureAwait(true) resumes on the UI thread, which the following control updates
            // require.
            var r = await _api.GetAsync("/finance/gst/hsn-summary", default, _q()).ConfigureAwait(true);
            // A newer load was started while this one was waiting, so its result is discarded.
            if (seq != _loadSeq) return;
            // On failure the title shows the API message and the grid is emptied through a null
            // _fullData.
            if (!r.Success || r.Data is not { } d)
            {
                _lblTitle.Text = r.Message;
                _lblPeriod.Text = "";
                _fullData = null;
                ClientRenderPage();
                return;
            }
            // The title comes from a string "report" property when present, and otherwise "HSN
            // Summary".
            _lblTitle.Text = d.TryGetProperty("report", out var rn) && rn.ValueKind == JsonValueKind.String ? rn.GetString() ?? "HSN Summary" : "HSN Summary";
            var fromOut = d.TryGetProperty("from", out var fr) ? JsonDisplayHelper.ScalarToDisplayString(fr) : "";
            var toOut = d.TryGetProperty("to", out var tr) ? JsonDisplayHelper.ScalarToDisplayString(tr) : "";
            // The label shows the combo text at the moment the response arrives.
            var gsPick = _cmbGstMode.SelectedItem?.ToString() ?? "All";
            var invPick = _cmbInvoiceType.SelectedItem?.ToString() ?? "All";
            _lblPeriod.Text = $"Period: {fromOut}  ->  {toOut}    |    GST: {gsPick}    |    Invoice: {invPick}";
            // A missing, non-array or empty "rows" clears the grid. Only a non-empty result resets
            // the page to 1.
            if (d.TryGetProperty("rows", out var rows) && rows.ValueKind == JsonValueKind.Array && rows.GetArrayLength() > 0)
            {
                _fullData = JsonGridHelper.JsonArrayToDataTable(rows);
                _page = 1;
                ClientRenderPage();
            }
            else
            {
                _fullData = null;
                ClientRenderPage();
            }
        };

        var formRoot = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new Padding(8) };
        formRoot.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        formRoot.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        formRoot.Controls.Add(headerPanel, 0, 0);
        formRoot.Controls.Add(gridHost, 0, 1);
        Controls.Add(formRoot);
        // The title font is assigned after the theme is applied, so this bold font is the one in
        // effect.
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        var headerTheme = SessionContext.CurrentTheme;
        // A non-positive theme font size falls back to 9 points.
        var headerFontSize = headerTheme.FontSize > 0 ? (float)headerTheme.FontSize : 9f;
        _lblTitle.Font = new Font("Segoe UI", headerFontSize, FontStyle.Bold, GraphicsUnit.Point);
        GridScreenWidthHelper.ApplyMinimumFromControlRow(this, headerPanel, formRoot.Padding);
        GridScreenWidthHelper.ApplyForStandardGridScreen(this, formRoot.Padding, searchRow, _pager);
        // Sets the initial enabled state for date-range mode.
        SyncPeriodFields();
        // The first load starts as soon as the form loads.
        Load += (_, _) => _btnLoad.PerformClick();
    }

    /// <summary>
    /// Filters _fullData by the search text, slices out the current page and appends a Grand Total
    /// row built from that page alone. On-screen totals are therefore per page, while exports total
    /// every matching row.
    /// </summary>
    private void ClientRenderPage()
    {
        var pageSize = _pager.PageSize;
        var filtered = ReportDataFilterHelper.FilterRows(_fullData, _txtSearch.Text);
        if (filtered is null)
        {
            _grid.DataSource = null;
            // With no data, the pager shows page 1 of 0.
            _pager.SetClientPageInfo(1, 0, pageSize);
            return;
        }
        var table = ClientPagedTable.Slice(filtered, _page, pageSize, out var totalRows, out var totalPages);
        ReportDataFilterHelper.AppendTotalsRow(table, table, "Description", _hsnSumColumns, "Grand Total");
        _grid.DataSource = table;
        _pager.SetClientPageInfo(_page, totalPages, pageSize);
    }

    /// <summary>
    /// Copies the filtered rows so the totals row goes into a separate table, while the sums are
    /// taken from the uncopied selection, which has no totals row.
    /// </summary>
    private DataTable? GetExportClientTable()
    {
        var selected = ReportDataFilterHelper.FilterRows(_fullData, _txtSearch.Text);
        if (selected == null || selected.Rows.Count == 0) return null;
        var dt = selected.Copy();
        ReportDataFilterHelper.AppendTotalsRow(dt, selected, "Description", _hsnSumColumns, "Grand Total");
        return dt;
    }

    /// <summary>
    /// The FY combo stays enabled in quarterly mode too, because the quarters are counted within
    /// the chosen financial year.
    /// </summary>
    private void SyncPeriodFields()
    {
        _from.Enabled = _rDate.Checked;
        _to.Enabled = _rDate.Checked;
        _cmbQuarter.Enabled = _rQuarter.Checked;
        _cmbFy.Enabled = _rQuarter.Checked || _rFy.Checked;
    }

    /// <summary>
    /// Columns missing from the current data are ignored.
    /// </summary>
    private void SetColHeader(string col, string text)
    {
        if (_grid.Columns.Contains(col)) _grid.Columns[col].HeaderText = text;
    }

    /// <summary>
    /// Reads the year before the hyphen, so "2023-24" gives 1 April of 2023. A blank or unparsable
    /// value falls back to the current financial year.
    /// </summary>
    private DateTime FyStartFromCombo(string? fy)
    {
        if (string.IsNullOrWhiteSpace(fy)) return new DateTime(_currentFyStartYear, 4, 1);
        var parts = fy.Split('-', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        return parts.Length >= 1 && int.TryParse(parts[0], out var yr) ? new DateTime(yr, 4, 1) : new DateTime(_currentFyStartYear, 4, 1);
    }

    /// <summary>
    /// Date-range mode returns the pickers with the time stripped. FY mode returns 1 April through
    /// the day before the next 1 April. For quarters, with FY 2023-24 and Q3, the offset is 6
    /// months, giving 1 October 2023 through 31 December 2023.
    /// </summary>
    private (DateTime from, DateTime to) ResolvePeriod()
    {
        if (_rDate.Checked)
            return (_from.Value.Date, _to.Value.Date);
        var fyStart = FyStartFromCombo(_cmbFy.SelectedItem?.ToString());
        if (_rFy.Checked)
            return (fyStart, fyStart.AddYears(1).AddDays(-1));
        var quarter = _cmbQuarter.SelectedItem?.ToString() ?? "Q1";
        var monthOffset = quarter switch { "Q1" => 0, "Q2" => 3, "Q3" => 6, "Q4" => 9, _ => 0 };
        var from = fyStart.AddMonths(monthOffset);
        var to = from.AddMonths(3).AddDays(-1);
        return (from, to);
    }
}
