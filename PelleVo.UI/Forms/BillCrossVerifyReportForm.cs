/*
 * Builds a read-only report screen that fetches bill cross-verify lines for a chosen period, sales
 * channel and bill status, then shows them in a searchable, client-paged grid with headline
 * totals. LoadReportAsync sends the filters to the API, fills the heading labels from the response
 * and turns its rows array into the _all table. ApplyGridPage then filters _all by the search box
 * and binds one page of the result to the grid. Search edits, page changes and page-size changes
 * all return to ApplyGridPage. The export buttons use the whole filtered table.
 */
using System.Data;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

public sealed class BillCrossVerifyReportForm : Form
{
    private readonly DorreViaApiClient _api;
    /// <summary>
    /// The full table from the last successful load; null after a failed load or when the response
    /// has no rows array, and ApplyGridPage then shows an empty grid.
    /// </summary>
    private DataTable? _all;
    private readonly TextBox txtReportSearch;
    private readonly DataGridView grid;
    private readonly GridPaginationBar pager;
    /// <summary>
    /// Current page, 1-based; set back to 1 on a new load, a page-size change or a debounced search
    /// edit.
    /// </summary>
    private int _gPage = 1;
    private readonly ComboBox cmbChannel;
    private readonly ComboBox cmbScope;
    private readonly ReportPeriodToolbar period;
    private readonly Label lblT;
    private readonly Label lblP;
    private readonly Label lblInclude;
    private readonly Label lblSum;
    private SearchDebounceHelper? _searchDeb;

    public BillCrossVerifyReportForm(DorreViaApiClient api)
    {
        _api = api;
        Tag = "ReadOnlyDataOnly";
        Text = "Report — Bill cross-verify";
        Width = 1360;
        Height = 740;
        period = new ReportPeriodToolbar();
        cmbChannel = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
        cmbChannel.Items.AddRange(["Offline and Online", "Offline only", "Online / ecommerce only"]);
        cmbChannel.SelectedIndex = 0;
        cmbScope = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 320 };
        cmbScope.Items.AddRange(["Live bills only (like Invoice Summary)", "All bills (incl. deleted / superseded / cancelled)",
            "Soft-deleted only", "Superseded only", "Cancelled only"]);
        cmbScope.SelectedIndex = 0;
        txtReportSearch = new TextBox { BorderStyle = BorderStyle.FixedSingle, Width = 300, Height = 34 };
        grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
        pager = new GridPaginationBar { Dock = DockStyle.Fill };
        pager.PageRequested += (_, p) => { _gPage = p; ApplyGridPage(); };
        pager.PageSizeChanged += (_, _) => { _gPage = 1; ApplyGridPage(); };
        // Each ApplyGridPage binds a new slice as DataSource, so this runs after every page change
        // and formatting is re-applied each time.
        grid.DataBindingComplete += (_, _) =>
        {
            DataGridViewPresentationHelper.ApplyFriendlyHeaders(grid);
            foreach (var num in new[] { "UnitRate", "Discount", "TaxableAmount", "LineTotal", "NetLineAmount", "BillGrandTotal", "Qty" })
            {
                if (grid.Columns.Contains(num))
                {
                    // Qty shows up to four decimals with no trailing zeros, so 2.5000 shows as
                    // 2.5; money columns use N2, so 1234.5 shows as 1,234.50.
                    grid.Columns[num]!.DefaultCellStyle.Format = num == "Qty" ? "0.####" : "N2";
                    grid.Columns[num]!.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                }
            }

            // These columns stay in the bound data and are only hidden from view.
            foreach (var hide in new[] { "EcommOrderId", "BillChannel" })
            {
                if (grid.Columns.Contains(hide))
                    grid.Columns[hide]!.Visible = false;
            }
        };

        (lblT, lblP) = ReportFormUtil.CreateReportHeadingLabels();
        lblSum = new Label { AutoSize = true, TextAlign = ContentAlignment.MiddleLeft, Tag = "Welcome", MaximumSize = new Size(2400, 0) };
        lblInclude = new Label { AutoSize = true, TextAlign = ContentAlignment.MiddleLeft, Tag = "Welcome", MaximumSize = new Size(2400, 0), ForeColor = Color.DimGray };
        var pHead = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            Padding = new Padding(0, 2, 0, 8),
        };

        lblT.AutoSize = true;
        lblP.AutoSize = true;
        pHead.Controls.Add(lblT);
        pHead.Controls.Add(lblP);
        pHead.Controls.Add(lblInclude);
        pHead.Controls.Add(lblSum);

        var flowFilters = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(0, 4, 0, 0) };
        flowFilters.Controls.Add(new Label { Text = "Channel", AutoSize = true, Padding = new Padding(0, 8, 8, 0) });
        flowFilters.Controls.Add(cmbChannel);
        flowFilters.Controls.Add(new Label { Text = "Bill status", AutoSize = true, Padding = new Padding(12, 8, 8, 0) });
        flowFilters.Controls.Add(cmbScope);
        var btnGo = new Button { Text = "Load", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Tag = "Primary" };
        var btnCsv = new Button { Text = "Export CSV", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var btnExcel = new Button { Text = "Export Excel", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var btnPrint = new Button { Text = "Print", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var flowSearch = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(0, 4, 0, 0) };
        flowSearch.Controls.Add(new Label { Text = "Search", AutoSize = true, Padding = new Padding(0, 8, 8, 0) });
        flowSearch.Controls.Add(txtReportSearch);
        flowSearch.Controls.AddRange([btnGo, btnCsv, btnExcel, btnPrint]);
        // Heading labels size to their content, the grid takes all remaining height, and the pager
        // keeps a fixed 52-pixel row.
        var innerStack = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1 };
        innerStack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        innerStack.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        innerStack.RowStyles.Add(new RowStyle(SizeType.Absolute, 52f));
        innerStack.Controls.Add(pHead, 0, 0);
        innerStack.Controls.Add(grid, 0, 1);
        innerStack.Controls.Add(pager, 0, 2);
        (TableLayoutPanel root, TableLayoutPanel top) = ReportFormUtil.BuildRootWithTop();
        // Rows of the top block, from the top: period toolbar, channel and status filters, then
        // search and action buttons.
        top.RowCount = 4;
        top.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        top.Controls.Add(period.Top, 0, 0);
        top.Controls.Add(flowFilters, 0, 1);
        top.Controls.Add(flowSearch, 0, 2);
        root.Controls.Add(top, 0, 0);
        root.Controls.Add(innerStack, 0, 1);
        Controls.Add(root);
        btnGo.Click += async (_, _) => await LoadReportAsync();
        // Exports take every row that matches the search, not just the page on screen.
        btnCsv.Click += (_, _) => GridExportHelper.TryExportCsv(this, grid, GetFilteredAll(), "bill-cross-verify.csv");
        btnExcel.Click += (_, _) => GridExportHelper.TryExportExcel(this, grid, GetFilteredAll(), "Bill cross-verify", "bill-cross-verify.xlsx");
        btnPrint.Click += (_, _) => GridPrintHelper.PrintDataGridView(this, grid, Text);
        // Search runs 380 ms after typing stops and starts again from page 1.
        _searchDeb = new SearchDebounceHelper(txtReportSearch, () => { _gPage = 1; ApplyGridPage(); }, 380);
        FormClosed += (_, _) => _searchDeb.Dispose();
        // The first load runs with the default filters: both channels and live bills only.
        Load += async (_, _) => await LoadReportAsync();
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        ReportFormUtil.ApplyTitleTheme(lblT, SessionContext.CurrentTheme);
        period.ApplyFilterMode();
        GridScreenWidthHelper.ApplyMinimumFromControlRow(this, top, root.Padding);
        GridScreenWidthHelper.ApplyForStandardGridScreen(this, root.Padding, null, new[] { pager });
    }

    /// <summary>
    /// Filters first and pages second, so page numbers count only the rows that match the search.
    /// </summary>
    private void ApplyGridPage()
    {
        var f = ReportDataFilterHelper.FilterRows(_all, txtReportSearch.Text);
        if (f == null)
        {
            grid.DataSource = null;
            // No data shows as page 1 of 0 pages.
            pager.SetClientPageInfo(1, 0, pager.PageSize);
            return;
        }

        var ps = pager.PageSize;
        // Slice returns the rows of the requested page and, through tp, the total page count for
        // the filtered table.
        grid.DataSource = ClientPagedTable.Slice(f, _gPage, ps, out _, out var tp);
        pager.SetClientPageInfo(_gPage, tp, ps);
    }

    /// <summary>
    /// Index 0 and any unexpected index map to ALL.
    /// </summary>
    private string GetChannelQuery() => cmbChannel.SelectedIndex switch { 1 => "OFFLINE", 2 => "ONLINE", _ => "ALL" };

    /// <summary>
    /// Index 0, and anything outside 1–4, is sent as LIVE.
    /// </summary>
    private string GetBillScope() => cmbScope.SelectedIndex switch
    {
        1 => "ALL",
        2 => "DELETED",
        3 => "SUPERSEDED",
        4 => "CANCELLED",
        _ => "LIVE",
    };

    private async Task LoadReportAsync()
    {
        // The token is set again on every load, so a token changed during the session is used.
        _api.SetBearerToken(SessionContext.BearerToken);
        // Starts from the period's date parameters, then adds channel and billScope to the same
        // query.
        var q = period.ToDateQuery();
        q["channel"] = GetChannelQuery();
        q["billScope"] = GetBillScope();
        // ConfigureAwait(true) resumes on the UI thread, which the label and grid updates below
        // need.
        var r = await _api.GetAsync("/reports/bill-cross-verify", CancellationToken.None, q).ConfigureAwait(true);
        // On failure the API message replaces the title, the other labels are cleared and the grid
        // is emptied.
        if (!r.Success || r.Data is not { } d)
        {
            lblT.Text = r.Message;
            lblP.Text = "";
            lblInclude.Text = "";
            lblSum.Text = "";
            _all = null;
            ApplyGridPage();
            return;
        }

        // Uses "Bill cross-verify" when "report" is missing or not a string.
        lblT.Text = d.TryGetProperty("report", out var a) && a.ValueKind == JsonValueKind.String ? a.GetString() ?? "Bill cross-verify" : "Bill cross-verify";
        lblP.Text = "Period: " + (d.TryGetProperty("from", out var f) ? JsonDisplayHelper.ScalarToDisplayString(f) : "") + " → "
            + (d.TryGetProperty("to", out var t) ? JsonDisplayHelper.ScalarToDisplayString(t) : "");
        lblInclude.Text = d.TryGetProperty("inclusionNote", out var inc) && inc.ValueKind == JsonValueKind.String
            ? "Included: " + inc.GetString() : "";
        // Line and bill counts are shown as the server sent them, or "0" when missing.
        var rows = d.TryGetProperty("rowCount", out var rc) ? JsonDisplayHelper.ScalarToDisplayString(rc) : "0";
        var bills = d.TryGetProperty("billCount", out var bc2) ? JsonDisplayHelper.ScalarToDisplayString(bc2) : "0";
        // Format 0 rounds the line counts to whole numbers; the money totals use N2. Any missing
        // field shows as 0 through Jd.
        lblSum.Text = $"Lines: {rows}  ·  Bills: {bills}  ·  Offline lines: {Jd(d, "offlineLineCount"):0}  ·  Online lines: {Jd(d, "onlineLineCount"):0}  ·  Discount: {Jd(d, "totalDiscount"):N2}  ·  Gross: {Jd(d, "totalLineAmount"):N2}  ·  Net: {Jd(d, "totalNetLineAmount"):N2}";

        if (d.TryGetProperty("rows", out var rowsEl) && rowsEl.ValueKind == JsonValueKind.Array)
        {
            _all = JsonGridHelper.JsonArrayToDataTable(rowsEl);
            // A new result set always opens on its first page.
            _gPage = 1;
            ApplyGridPage();
        }
        else
        {
            _all = null;
            ApplyGridPage();
        }
    }

    /// <summary>
    /// Uses the same search filter as the grid, without paging.
    /// </summary>
    private DataTable? GetFilteredAll() => ReportDataFilterHelper.FilterRows(_all, txtReportSearch.Text);

    /// <summary>
    /// Reads a number field from the response. A JSON number is read directly. Any other value is
    /// parsed from its text with invariant culture and NumberStyles.Any, so the string "1,234.50"
    /// gives 1234.50. A missing field or text that won't parse gives 0.
    /// </summary>
    private static decimal Jd(JsonElement data, string name)
    {
        if (!data.TryGetProperty(name, out var p))
            return 0;

        return p.ValueKind == JsonValueKind.Number && p.TryGetDecimal(out var v) ? v
            : decimal.TryParse(p.ToString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out v)
                ? v
                : 0;
    }
}
