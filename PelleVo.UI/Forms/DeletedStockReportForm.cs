/*
 * Shows deleted stock rows for the period picked in the toolbar, fetched from the reports API and
 * paged and filtered in memory. LoadAsync runs when the form loads and when Load is clicked: it
 * fills the three heading labels from the response's summary fields and turns the "rows" array
 * into the DataTable kept in _all. ApplyBoundView is the single path that rebinds the grid: it
 * filters _all by the search text, then slices one page using _gpage and the pager's page size.
 * Searching, changing page size and a successful load all reset _gpage to 1 before rebinding,
 * while page requests set it directly.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;
using PelleVo.Services;

namespace PelleVo.UI.Forms;

/// <summary>
/// Read-only report of deleted stock rows for a period.
/// </summary>
public sealed class DeletedStockReportForm : Form
{
    private readonly DorreViaApiClient _api;
    /// <summary>
    /// Full unfiltered result of the last successful load; null when the load failed or returned no
    /// rows.
    /// </summary>
    private DataTable? _all;
    private readonly TextBox txtReportSearch;
    private readonly DataGridView grid;
    private readonly ReportPeriodToolbar period;
    private readonly GridPaginationBar pager;
    /// <summary>
    /// One-based page currently shown, shared by the pager, search and load handlers.
    /// </summary>
    private int _gpage = 1;
    private readonly SearchDebounceHelper _searchDeb;

    private readonly Label lblT;
    private readonly Label lblP;
    private readonly Label lblSum;

    public DeletedStockReportForm(DorreViaApiClient api)
    {
        _api = api;
        Tag = "ReadOnlyDataOnly";
        Text = "Report — Deleted stock";
        Width = 1200;
        Height = 680;

        period = new ReportPeriodToolbar();
        grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells };
        pager = new GridPaginationBar { Dock = DockStyle.Fill };
        (lblT, lblP) = ReportFormUtil.CreateReportHeadingLabels();
        lblSum = new Label { AutoSize = true, Tag = "Welcome", MaximumSize = new System.Drawing.Size(2200, 0) };

        var flowHead = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            Padding = new Padding(0, 2, 0, 8)
        };
        flowHead.Controls.Add(lblT);
        flowHead.Controls.Add(lblP);
        flowHead.Controls.Add(lblSum);

        txtReportSearch = new TextBox { BorderStyle = BorderStyle.FixedSingle, Width = 320, Height = 34 };

        // The pager reports the chosen page; it only takes effect through the rebind below.
        pager.PageRequested += (_, p) =>
        {
            _gpage = p;
            ApplyBoundView();
        };
        // A new page size changes the page count, so the old page number could fall past the end;
        // start again at page 1.
        pager.PageSizeChanged += (_, _) =>
        {
            _gpage = 1;
            ApplyBoundView();
        };
        // Fires after every rebind, including each page change, so headers, hidden columns and
        // formats are reapplied to the freshly generated columns each time.
        grid.DataBindingComplete += (_, _) =>
        {
            DataGridViewPresentationHelper.ApplyFriendlyHeaders(grid);
            foreach (DataGridViewColumn c in grid.Columns)
            {
                var n = c.DataPropertyName;
                // Id columns stay in the bound table, and so remain searchable, but are hidden
                // from view.
                if (n is "ProductStockDeleteReasonId" or "ProductId" or "DeletedByUserId" or "BusinessId")
                {
                    c.Visible = false;
                }
            }

            var dq = grid.Columns["DeletedQty"];
            if (dq is not null)
            {
                // The precision comes from the shared number settings, e.g. FractionDigits() of 3
                // gives "N3", so 1234.5 shows as 1,234.500 in the current culture;
                // InvariantCulture keeps the digit in the format string plain.
                dq.DefaultCellStyle.Format = "N" + NumberDisplayHelper.FractionDigits().ToString(CultureInfo.InvariantCulture);
                dq.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            }

            var oq = grid.Columns["OriginalQty"];
            if (oq is not null)
            {
                oq.DefaultCellStyle.Format = "N" + NumberDisplayHelper.FractionDigits().ToString(CultureInfo.InvariantCulture);
                oq.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            }

            var up = grid.Columns["UnitPrice"];
            if (up is not null)
            {
                // Unit price always uses two decimals, unlike the quantity columns.
                up.DefaultCellStyle.Format = "N2";
                up.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            }
        };

        // Heading block gets a fixed 78 px row, the grid takes all remaining height and the pager
        // a fixed 52 px row.
        var rootSplit = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1 };
        rootSplit.RowStyles.Add(new RowStyle(SizeType.Absolute, 78));
        rootSplit.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        rootSplit.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        rootSplit.Controls.Add(flowHead, 0, 0);
        rootSplit.Controls.Add(grid, 0, 1);
        rootSplit.Controls.Add(pager, 0, 2);

        var mid = new Panel { Dock = DockStyle.Fill };
        mid.Controls.Add(rootSplit);

        var (root, top) = ReportFormUtil.BuildRootWithTop();
        // Top area stacks three rows: period toolbar, search box, then the action buttons.
        top.RowCount = 3;
        top.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        top.Controls.Add(period.Top, 0, 0);

        var flowSearchTop = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
        flowSearchTop.Controls.Add(new Label { Text = "Search", AutoSize = true, Padding = new Padding(0, 6, 8, 0) });
        flowSearchTop.Controls.Add(txtReportSearch);
        top.Controls.Add(flowSearchTop, 0, 1);

        var btn = new Button { Text = "Load", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Tag = "Primary" };
        var csv = new Button { Text = "Export CSV", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var xlsx = new Button { Text = "Export Excel", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var prn = new Button { Text = "Print", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
        flow.Controls.AddRange(new Control[] { btn, csv, xlsx, prn });
        top.Controls.Add(flow, 0, 2);
        root.Controls.Add(top, 0, 0);
        root.Controls.Add(mid, 0, 1);
        Controls.Add(root);

        // Typing is debounced with the 380 value passed here; each settled search restarts at page
        // 1 because the filtered row count can shrink.
        _searchDeb = new SearchDebounceHelper(txtReportSearch, () =>
        {
            _gpage = 1;
            ApplyBoundView();
        }, 380);
        // The debounce helper is owned by this form and disposed when it closes.
        FormClosed += (_, __) => _searchDeb.Dispose();

        btn.Click += async (_, __) => await LoadAsync();
        csv.Click += (_, __) => GridExportHelper.TryExportCsv(this, grid, "deleted-stock.csv");
        xlsx.Click += (_, __) => GridExportHelper.TryExportExcel(this, grid, "Deleted stock", "deleted-stock.xlsx");
        prn.Click += (_, __) => GridPrintHelper.PrintDataGridView(this, grid, Text);
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        ReportFormUtil.ApplyTitleTheme(lblT, SessionContext.CurrentTheme);
        period.ApplyFilterMode();
        GridScreenWidthHelper.ApplyMinimumFromControlRow(this, top, root.Padding);
        GridScreenWidthHelper.ApplyForStandardGridScreen(this, root.Padding, null, pager);
        // The first load runs as the form opens; later loads come only from the Load button.
        Load += async (_, __) => await LoadAsync();
    }

    /// <summary>
    /// Filter first, then page: the page count reflects only the rows that match the search, and
    /// the pager is told the current page, the total and the size so its controls stay in step.
    /// </summary>
    private void ApplyBoundView()
    {
        var view = ReportDataFilterHelper.FilterRows(_all, txtReportSearch.Text);
        // No filtered view means nothing to show; the pager is reset to page 1 of 0.
        if (view is null)
        {
            grid.DataSource = null;
            pager.SetClientPageInfo(1, 0, pager.PageSize);
            return;
        }

        var psz = pager.PageSize;
        grid.DataSource = ClientPagedTable.Slice(view, _gpage, psz, out _, out var totalPages);
        pager.SetClientPageInfo(_gpage, totalPages, psz);
    }

    /// <summary>
    /// Reads the period as a query, calls the API and updates labels and data; ConfigureAwait(true)
    /// resumes on the UI thread so controls can be set after the await.
    /// </summary>
    private async Task LoadAsync()
    {
        // The session token is applied before every call, so a token that changed since the form
        // opened is picked up.
        _api.SetBearerToken(SessionContext.BearerToken);
        var q = period.ToDateQuery();
        var resp = await _api.GetAsync("/reports/deleted-stock", query: q).ConfigureAwait(true);
        // On failure the API message replaces the title and the other labels are blanked, and _all
        // is dropped so the grid rebinds with no table.
        if (!resp.Success || resp.Data is not { } data)
        {
            lblT.Text = resp.Message;
            lblP.Text = "";
            lblSum.Text = "";
            _all = null;
            ApplyBoundView();
            return;
        }

        lblT.Text = data.TryGetProperty("report", out var nE) && nE.ValueKind == JsonValueKind.String
            ? nE.GetString() ?? "Deleted stock"
            : "Deleted stock";
        lblP.Text = $"Period: {(data.TryGetProperty("from", out var fE) ? JsonDisplayHelper.ScalarToDisplayString(fE) : "")} → {(data.TryGetProperty("to", out var tE) ? JsonDisplayHelper.ScalarToDisplayString(tE) : "")}";
        // Falls back to 0 when rowCount is absent, not a number or outside Int32, e.g. 3.5 fails
        // TryGetInt32 and shows as 0.
        var rowCount = data.TryGetProperty("rowCount", out var trE) && trE.ValueKind == JsonValueKind.Number && trE.TryGetInt32(out var trI) ? trI : 0;
        // Any scalar is turned into display text; a missing total shows "0".
        var totalQty = data.TryGetProperty("totalDeletedQty", out var toE) ? JsonDisplayHelper.ScalarToDisplayString(toE) : "0";
        lblSum.Text = $"Rows: {rowCount}  |  Total deleted qty: {totalQty}";

        // Only a non-empty "rows" array builds a table; a missing, non-array or empty value leaves
        // _all null.
        if (data.TryGetProperty("rows", out var arrE) && arrE.ValueKind == JsonValueKind.Array && arrE.GetArrayLength() > 0)
        {
            _all = arrE.JsonArrayToDataTable();
            _gpage = 1;
            ApplyBoundView();
        }
        else
        {
            _all = null;
            ApplyBoundView();
        }
    }
}
