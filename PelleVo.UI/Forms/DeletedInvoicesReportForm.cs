/*
 * Shows deleted invoices for a chosen period, fetched from the reporting API, in a read-only grid
 * that can be searched and paged. LoadAsync runs when the form opens and on each Load click. It
 * fills the three heading labels from the response's summary fields and replaces the cached table
 * _all. Every view change goes through ApplyPage: a new load, a search pause, or a page or
 * page-size change. ApplyPage filters _all by the search text, slices out the current page, binds
 * it and updates the pager, so paging and searching never call the API again.
 */
using System.Data;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

public sealed class DeletedInvoicesReportForm : Form
{
    private readonly DorreViaApiClient _api;
    /// <summary>
    /// Full table from the last load that returned rows, or null after a failed or empty load;
    /// ApplyPage reads it on every refresh.
    /// </summary>
    private DataTable? _all;
    private readonly TextBox _txtReportSearch;
    private readonly DataGridView _grid;
    private readonly GridPaginationBar _pager;
    /// <summary>
    /// One-based page number; it goes back to 1 whenever the filtered set or page size changes, so
    /// it cannot point past the last page of a smaller result.
    /// </summary>
    private int _gpage = 1;
    /// <summary>
    /// Created after the search box exists and disposed when the form closes.
    /// </summary>
    private readonly SearchDebounceHelper _searchDeb;

    public DeletedInvoicesReportForm(DorreViaApiClient api)
    {
        _api = api;
        Tag = "ReadOnlyDataOnly";
        Text = "Report — Deleted invoices";
        Width = 1200;
        Height = 680;

        var period = new ReportPeriodToolbar();

        _grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells };
        _pager = new GridPaginationBar { Dock = DockStyle.Fill };
        var (lblT, lblP) = ReportFormUtil.CreateReportHeadingLabels();
        var lblSum = new Label { AutoSize = true, Tag = "Welcome", MaximumSize = new Size(2200, 0) };

        var info = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            Padding = new Padding(0, 2, 0, 8),
        };
        info.Controls.Add(lblT);
        info.Controls.Add(lblP);
        info.Controls.Add(lblSum);

        _all = null;
        _gpage = 1;

        _txtReportSearch = new TextBox { BorderStyle = BorderStyle.FixedSingle, Width = 320, Height = 34 };

        // The pager passes the page the user picked; only the cached table is re-sliced.
        _pager.PageRequested += (_, p) =>
        {
            _gpage = p;
            ApplyPage();
        };
        // Back to page 1, because the old page number may not exist under the new page size.
        _pager.PageSizeChanged += (_, _) =>
        {
            _gpage = 1;
            ApplyPage();
        };

        // This fires each time DataSource is replaced, and every page change binds a new slice, so
        // hiding and formatting must be reapplied here rather than set once.
        _grid.DataBindingComplete += (_, _) =>
        {
            DataGridViewPresentationHelper.ApplyFriendlyHeaders(_grid);
            foreach (DataGridViewColumn col in _grid.Columns)
            {
                var dp = col.DataPropertyName;
                // Columns are matched by source field name, so identifier fields stay bound but
                // hidden.
                if (dp is "InvoiceId" or "DeletedByUserId" or "BusinessId" or "CreatedByUserId")
                {
                    col.Visible = false;
                }
            }

            // The column exists only if the returned rows carried that field, hence the null
            // check; with N2, 1234.5 shows as 1,234.50 under a culture that groups with commas.
            var grandTotalCol = _grid.Columns["GrandTotal"];
            if (grandTotalCol is not null)
            {
                grandTotalCol.DefaultCellStyle.Format = "N2";
                grandTotalCol.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            }
        };

        // Heading labels get a fixed 78 px, the pager 52 px, and the grid takes all remaining
        // height.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1 };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 78));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        layout.Controls.Add(info, 0, 0);
        layout.Controls.Add(_grid, 0, 1);
        layout.Controls.Add(_pager, 0, 2);

        var report = new Panel { Dock = DockStyle.Fill };
        report.Controls.Add(layout);

        var (root, top3) = ReportFormUtil.BuildRootWithTop();
        top3.RowCount = 3;
        top3.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        top3.Controls.Add(period.Top, 0, 0);

        var searchRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            Padding = new Padding(0, 4, 0, 0),
        };
        searchRow.Controls.Add(new Label { Text = "Search", AutoSize = true, Padding = new Padding(0, 6, 8, 0) });
        searchRow.Controls.Add(_txtReportSearch);
        top3.Controls.Add(searchRow, 0, 1);

        var load = new Button { Text = "Load", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Tag = "Primary" };
        var csv = new Button { Text = "Export CSV", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var xlsx = new Button { Text = "Export Excel", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var prn = new Button { Text = "Print", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var bl = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
        bl.Controls.AddRange([load, csv, xlsx, prn]);
        top3.Controls.Add(bl, 0, 2);

        root.Controls.Add(top3, 0, 0);
        root.Controls.Add(report, 0, 1);
        Controls.Add(root);

        // The search runs once typing pauses for 380 ms and starts again from page 1, since the
        // match count may shrink.
        _searchDeb = new SearchDebounceHelper(_txtReportSearch, () =>
        {
            _gpage = 1;
            ApplyPage();
        }, 380);
        FormClosed += (_, _) => _searchDeb.Dispose();

        load.Click += async (_, _) => await LoadAsync();
        csv.Click += (_, _) => GridExportHelper.TryExportCsv(this, _grid, "deleted-invoices.csv");
        xlsx.Click += (_, _) => GridExportHelper.TryExportExcel(this, _grid, "Deleted invoices", "deleted-invoices.xlsx");
        prn.Click += (_, _) => GridPrintHelper.PrintDataGridView(this, _grid, Text);

        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        ReportFormUtil.ApplyTitleTheme(lblT, SessionContext.CurrentTheme);
        period.ApplyFilterMode();
        GridScreenWidthHelper.ApplyMinimumFromControlRow(this, top3, root.Padding);
        GridScreenWidthHelper.ApplyForStandardGridScreen(this, root.Padding, pagers: new[] { _pager });
        // Loads immediately with whatever period the toolbar starts with, so the report is filled
        // without a click.
        Load += async (_, _) => await LoadAsync();

        void ApplyPage()
        {
            var view = ReportDataFilterHelper.FilterRows(_all, _txtReportSearch.Text);
            // No data or no cached table: the grid is cleared and the pager shows page 1 of 0.
            if (view is null)
            {
                _grid.DataSource = null!;
                _pager.SetClientPageInfo(1, 0, _pager.PageSize);
                return;
            }

            var ps = _pager.PageSize;
            // Slice gives back the rows of page _gpage and the total page count tp; the other out
            // value is not used.
            var slice = ClientPagedTable.Slice(view, _gpage, ps, out _, out var tp);
            _grid.DataSource = slice;
            _pager.SetClientPageInfo(_gpage, tp, ps);
        }

        async Task LoadAsync()
        {
            // The token is read from the session on each call, so a token replaced after the form
            // opened is still used.
            _api.SetBearerToken(SessionContext.BearerToken);
            var query = period.ToDateQuery();
            // ConfigureAwait(true) resumes on the UI thread, which the label and grid updates
            // below require.
            var res = await _api.GetAsync("/reports/deleted-invoices", query: query).ConfigureAwait(true);
            // On failure the message goes into the title label and the old rows are dropped, so
            // results from an earlier period do not stay on screen.
            if (!res.Success || res.Data is null)
            {
                lblT.Text = res.Message;
                lblP.Text = "";
                lblSum.Text = "";
                _all = null;
                ApplyPage();
                return;
            }

            var root = res.Data.Value;
            lblT.Text = root.TryGetProperty("report", out var r) && r.ValueKind == JsonValueKind.String
                ? r.GetString() ?? "Deleted invoices"
                : "Deleted invoices";
            // A missing from or to value leaves that side blank, e.g. "Period:  → 2024-03-31".
            lblP.Text = $"Period: {(root.TryGetProperty("from", out var f) ? JsonDisplayHelper.ScalarToDisplayString(f) : "")} → {(root.TryGetProperty("to", out var t) ? JsonDisplayHelper.ScalarToDisplayString(t) : "")}";
            // The count comes from the server's rowCount field, not from the rows array; a missing
            // value, a non-number or one outside int range shows 0.
            var rc = root.TryGetProperty("rowCount", out var rcv) && rcv.ValueKind == JsonValueKind.Number && rcv.TryGetInt32(out var n) ? n : 0;
            var tot = root.TryGetProperty("totalAmount", out var tv) ? JsonDisplayHelper.ScalarToDisplayString(tv) : "0";
            lblSum.Text = $"Rows: {rc}  |  Total amount: {tot}";

            // A missing or empty rows array is treated like no data, which clears the grid.
            if (root.TryGetProperty("rows", out var rows) && rows.ValueKind == JsonValueKind.Array && rows.GetArrayLength() > 0)
            {
                _all = JsonGridHelper.JsonArrayToDataTable(rows);
                _gpage = 1;
                ApplyPage();
            }
            else
            {
                _all = null;
                ApplyPage();
            }
        }
    }
}
