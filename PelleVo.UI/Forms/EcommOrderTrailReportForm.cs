/*
 * Shows a read-only, server-paged timeline of ecommerce order status changes. The constructor
 * builds a filter toolbar (period, status, search, actions) above a grid and a pagination bar,
 * then wires every trigger into LoadReportAsync. That method turns the filters, page and page size
 * into a query, calls the report endpoint, and fills the heading labels, grid and pager from the
 * JSON reply. _page and _pageSize are shared by the pager events and the loader: filter changes,
 * Load and page-size changes restart at page 1, while a page request keeps the chosen page.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>Ecomm order status timeline (read-only). Server-paged.</summary>
public sealed class EcommOrderTrailReportForm : Form
{
    private readonly DorreViaApiClient _api;
    private readonly DataGridView _grid = new() { Dock = DockStyle.Fill, ReadOnly = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells };
    /// <summary>
    /// One-based page number, set by pager requests and then replaced by the page the server echoes
    /// back.
    /// </summary>
    private int _page = 1;
    /// <summary>
    /// Only a starting value; LoadReportAsync re-reads the pager's PageSize on every call.
    /// </summary>
    private int _pageSize = 50;
    private readonly GridPaginationBar _pager = new() { Dock = DockStyle.Fill };
    private readonly ReportPeriodToolbar _period = new();
    private readonly ComboBox _status = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
    private readonly TextBox txtReportSearch;
    private readonly Label lblT;
    private readonly Label lblP;

    public EcommOrderTrailReportForm(DorreViaApiClient api)
    {
        _api = api;
        Tag = "ReadOnlyDataOnly";
        Text = "Report — Ecommerce Order Trail";
        Width = 1200;
        Height = 700;
        // "(All)" at index 0 means no filter; LoadReportAsync skips any entry starting with "(" so
        // no status parameter is sent.
        _status.Items.AddRange(new object[] { "(All)", "PENDING", "CONFIRMED", "PACKED", "SHIPPED", "DELIVERED", "CANCELLED" });
        _status.SelectedIndex = 0;
        (lblT, lblP) = ReportFormUtil.CreateReportHeadingLabels();
        var pnlTitle = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 2, 0, 8) };
        pnlTitle.Controls.Add(lblT);
        pnlTitle.Controls.Add(lblP);
        txtReportSearch = new TextBox { BorderStyle = BorderStyle.FixedSingle, Width = 320, Height = 34 };

        var mainTable = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1 };
        // A fixed 78-pixel heading row, a grid row taking all remaining height, and a fixed
        // 52-pixel pager row.
        mainTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 78));
        mainTable.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        mainTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        mainTable.Controls.Add(pnlTitle, 0, 0);
        mainTable.Controls.Add(_grid, 0, 1);
        mainTable.Controls.Add(_pager, 0, 2);

        var pnlMainContainer = new Panel { Dock = DockStyle.Fill };
        pnlMainContainer.Controls.Add(mainTable);

        var (root, topPanel) = ReportFormUtil.BuildRootWithTop();
        // Rows 0 to 3 hold the period toolbar, status filter, search box and action buttons.
        topPanel.RowCount = 4;
        topPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        topPanel.Controls.Add(_period.Top, 0, 0);
        var rf = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
        rf.Controls.Add(new Label { Text = "Status", AutoSize = true, Padding = new Padding(0, 6, 8, 0) });
        rf.Controls.Add(_status);
        topPanel.Controls.Add(rf, 0, 1);
        var rs = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
        rs.Controls.Add(new Label { Text = "Search", AutoSize = true, Padding = new Padding(0, 6, 8, 0) });
        rs.Controls.Add(txtReportSearch);
        topPanel.Controls.Add(rs, 0, 2);
        var btnLoad = new Button { Text = "Load", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowOnly, Tag = "Primary" };
        var btnCsv = new Button { Text = "Export CSV", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowOnly };
        var btnXls = new Button { Text = "Export Excel", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowOnly };
        var btnPrint = new Button { Text = "Print", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowOnly };
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
        actions.Controls.AddRange([btnLoad, btnCsv, btnXls, btnPrint]);
        topPanel.Controls.Add(actions, 0, 3);
        root.Controls.Add(topPanel, 0, 0);
        root.Controls.Add(pnlMainContainer, 0, 1);
        Controls.Add(root);

        _grid.DataBindingComplete += (_, _) =>
        {
            DataGridViewPresentationHelper.ApplyFriendlyHeaders(_grid);
            // Columns are rebuilt from the JSON on each bind, so the id columns must be hidden
            // again every time; absent names return null and are skipped.
            foreach (var h in new[] { "HistoryId", "EcommOrderId", "ChangedByUserId", "BusinessId" })
            {
                var c = _grid.Columns[h];
                if (c != null)
                    c.Visible = false;
            }
        };
        // A page request keeps the requested page, so resetPage is false here.
        _pager.PageRequested += async (_, p) => { _page = p; await LoadReportAsync(false); };
        _pager.PageSizeChanged += async (_, _) => { _pageSize = _pager.PageSize; await LoadReportAsync(true); };
        btnLoad.Click += async (_, _) => await LoadReportAsync(true);
        txtReportSearch.KeyDown += async (_, e) =>
        {
            if (e.KeyCode != Keys.Enter)
                return;
            // Stops the Enter key press from reaching the text box after it has triggered a
            // search.
            e.SuppressKeyPress = true;
            await LoadReportAsync(true);
        };
        // Exports and printing read the grid, so they cover only the currently loaded server page.
        btnCsv.Click += (_, _) => GridExportHelper.TryExportCsv(this, _grid, "ecomm-order-trail.csv");
        btnXls.Click += (_, _) => GridExportHelper.TryExportExcel(this, _grid, "Ecommerce order trail", "ecomm-order-trail.xlsx");
        btnPrint.Click += (_, _) => GridPrintHelper.PrintDataGridView(this, _grid, Text);
        Load += async (_, _) => await LoadReportAsync(true);
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        ReportFormUtil.ApplyTitleTheme(lblT, SessionContext.CurrentTheme);
        _period.ApplyFilterMode();
        GridScreenWidthHelper.ApplyMinimumFromControlRow(this, topPanel, root.Padding);
        GridScreenWidthHelper.ApplyForStandardGridScreen(this, root.Padding, null, _pager);
    }

    private async Task LoadReportAsync(bool resetPage)
    {
        if (resetPage)
            _page = 1;
        _pageSize = _pager.PageSize;
        // The token is set before each request so the call uses the session's current token.
        _api.SetBearerToken(SessionContext.BearerToken);
        var q = _period.ToDateQuery();
        // Invariant culture keeps the numbers free of locale-specific formatting in the query.
        q["page"] = _page.ToString(CultureInfo.InvariantCulture);
        q["pageSize"] = _pageSize.ToString(CultureInfo.InvariantCulture);
        var st = _status.SelectedItem?.ToString() ?? "";
        // For example "SHIPPED" adds status=SHIPPED, while "(All)" or an empty selection leaves
        // the key out.
        if (st.Length > 0 && !st.StartsWith("(", StringComparison.Ordinal))
            q["status"] = st;
        var searchText = txtReportSearch.Text.Trim();
        if (searchText.Length > 0)
            q["search"] = searchText;

        var r = await _api.GetAsync("/reports/ecomm-order-trail", default, q);
        // On failure the server message replaces the title, the grid is emptied and the pager
        // shows page 1 of 1 with zero rows.
        if (!r.Success || r.Data is not { } data)
        {
            lblT.Text = r.Message;
            lblP.Text = "";
            _grid.DataSource = null;
            _pager.SetPageInfo(1, 1, 0);
            return;
        }

        // Falls back to the fixed title when "report" is missing or not a string.
        lblT.Text = data.TryGetProperty("report", out var rep) && rep.ValueKind == JsonValueKind.String
            ? rep.GetString() ?? "Ecommerce order trail"
            : "Ecommerce order trail";
        // A missing bound leaves that side of the period text blank.
        var from = data.TryGetProperty("from", out var a) ? a.ToString() : "";
        var to = data.TryGetProperty("to", out var b) ? b.ToString() : "";
        lblP.Text = $"Period: {from} → {to} (server page)";
        if (data.TryGetProperty("rows", out var rows) && rows.ValueKind == JsonValueKind.Array)
            _grid.DataSource = JsonGridHelper.JsonArrayToDataTable(rows);
        else
            _grid.DataSource = null;

        // Paging values from the reply win; if absent or not an Int32, the page falls back to the
        // requested _page, total pages to 1 and total count to 0.
        var returnedPage = data.TryGetProperty("page", out var pp) && pp.TryGetInt32(out var pg) ? pg : _page;
        var tp = data.TryGetProperty("totalPages", out var ptp) && ptp.TryGetInt32(out var tpv) ? tpv : 1;
        var tc = data.TryGetProperty("totalCount", out var ptc) && ptc.TryGetInt32(out var tcv) ? tcv : 0;
        // Clamping keeps the pager valid: a returned page 0 becomes 1, totalPages 0 becomes 1 and
        // a negative count becomes 0.
        _page = Math.Max(1, returnedPage);
        _pager.SetPageInfo(_page, Math.Max(1, tp), Math.Max(0, tc));
    }
}
