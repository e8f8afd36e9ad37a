/*
 * Shows edited invoices for a chosen period, fetched from the reporting API, in a read-only grid
 * with client-side search and paging. On open and on each Load click, LoadAsync queries the API
 * and writes the response's title, period and summary into the heading labels. It then rebuilds
 * the cached table _all from the rows array. ApplyPage is the single refresh path: it applies the
 * search text to _all, takes the current page, binds it and tells the pager the page count. Pager
 * events and the debounced search box only adjust _gpage before calling it.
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

public sealed class EditedInvoicesReportForm : Form
{
    private readonly DorreViaApiClient _api;
    /// <summary>
    /// Last loaded rows, kept so filtering and paging work without another request; null when
    /// nothing was loaded.
    /// </summary>
    private DataTable? _all;
    private readonly TextBox _txtReportSearch;
    private readonly DataGridView _grid;
    private readonly GridPaginationBar _pager;
    /// <summary>
    /// Current one-based page; every event that changes the row set or page size resets it to 1
    /// before refreshing.
    /// </summary>
    private int _gpage = 1;
    /// <summary>
    /// Disposed in FormClosed so its pending search callback does not outlive the form.
    /// </summary>
    private readonly SearchDebounceHelper _searchDeb;

    public EditedInvoicesReportForm(DorreViaApiClient api)
    {
        _api = api;
        Tag = "ReadOnlyDataOnly";
        Text = "Report — Edited invoices";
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

        // A page choice only re-slices the cached rows; no request is sent.
        _pager.PageRequested += (_, p) =>
        {
            _gpage = p;
            ApplyPage();
        };
        // A new page size can make the current page number invalid, so paging restarts at 1.
        _pager.PageSizeChanged += (_, _) =>
        {
            _gpage = 1;
            ApplyPage();
        };

        // Each ApplyPage binds a new slice and raises this event again, which is why the column
        // setup lives here.
        _grid.DataBindingComplete += (_, _) =>
        {
            DataGridViewPresentationHelper.ApplyFriendlyHeaders(_grid);
            foreach (DataGridViewColumn col in _grid.Columns)
            {
                var dp = col.DataPropertyName;
                // Hidden by data property name; besides the usual identifiers, the previous
                // invoice and editing user ids stay bound but are not shown.
                if (dp is "InvoiceId" or "PreviousInvoiceId" or "EditedByUserId" or "BusinessId" or "CreatedByUserId")
                {
                    col.Visible = false;
                }
            }

            // Both totals are formatted only when present in the returned rows, e.g. 99.5 shows as
            // 99.50, right-aligned for comparison.
            foreach (var name in new[] { "OldGrandTotal", "NewGrandTotal" })
            {
                var c = _grid.Columns[name];
                if (c is not null)
                {
                    c.DefaultCellStyle.Format = "N2";
                    c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                }
            }
        };

        // Fixed 78 px for the labels and 52 px for the pager; the grid fills the middle row.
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

        // Search text is applied 380 ms after typing stops, always from the first page of the
        // filtered result.
        _searchDeb = new SearchDebounceHelper(_txtReportSearch, () =>
        {
            _gpage = 1;
            ApplyPage();
        }, 380);
        FormClosed += (_, _) => _searchDeb.Dispose();

        load.Click += async (_, _) => await LoadAsync();
        csv.Click += (_, _) => GridExportHelper.TryExportCsv(this, _grid, "edited-invoices.csv");
        xlsx.Click += (_, _) => GridExportHelper.TryExportExcel(this, _grid, "Edited invoices", "edited-invoices.xlsx");
        prn.Click += (_, _) => GridPrintHelper.PrintDataGridView(this, _grid, Text);

        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        ReportFormUtil.ApplyTitleTheme(lblT, SessionContext.CurrentTheme);
        period.ApplyFilterMode();
        GridScreenWidthHelper.ApplyMinimumFromControlRow(this, top3, root.Padding);
        GridScreenWidthHelper.ApplyForStandardGridScreen(this, root.Padding, pagers: new[] { _pager });
        // The form fetches data as soon as it loads, using the toolbar's initial period.
        Load += async (_, _) => await LoadAsync();

        void ApplyPage()
        {
            var view = ReportDataFilterHelper.FilterRows(_all, _txtReportSearch.Text);
            // When there is nothing to show, the grid is unbound and the pager is set to page 1 of
            // 0 pages.
            if (view is null)
            {
                _grid.DataSource = null!;
                _pager.SetClientPageInfo(1, 0, _pager.PageSize);
                return;
            }

            var ps = _pager.PageSize;
            // tp is the total page count of the filtered view; the discarded out value is not used
            // here.
            var slice = ClientPagedTable.Slice(view, _gpage, ps, out _, out var tp);
            _grid.DataSource = slice;
            _pager.SetClientPageInfo(_gpage, tp, ps);
        }

        async Task LoadAsync()
        {
            // The session token is applied before every request so the call uses whatever token is
            // current.
            _api.SetBearerToken(SessionContext.BearerToken);
            var query = period.ToDateQuery();
            // Continuing on the captured UI context keeps the later control updates on the UI
            // thread.
            var res = await _api.GetAsync("/reports/edited-invoices", query: query).ConfigureAwait(true);
            // A failed call shows the API message as the title and clears the cache, so the grid
            // no longer shows rows from the previous load.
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
            // A missing or non-string report field falls back to the fixed title.
            lblT.Text = root.TryGetProperty("report", out var r) && r.ValueKind == JsonValueKind.String
                ? r.GetString() ?? "Edited invoices"
                : "Edited invoices";
            lblP.Text = $"Period: {(root.TryGetProperty("from", out var f) ? JsonDisplayHelper.ScalarToDisplayString(f) : "")} → {(root.TryGetProperty("to", out var t) ? JsonDisplayHelper.ScalarToDisplayString(t) : "")}";
            // rowCount shows 0 unless it is a JSON number that fits in an int.
            var rc = root.TryGetProperty("rowCount", out var rcv) && rcv.ValueKind == JsonValueKind.Number && rcv.TryGetInt32(out var n) ? n : 0;
            // The total is displayed as the server sent it; without the field, "0" is shown.
            var tot = root.TryGetProperty("totalAmount", out var tv) ? JsonDisplayHelper.ScalarToDisplayString(tv) : "0";
            lblSum.Text = $"Rows: {rc}  |  Total amount: {tot}";

            // Only a non-empty array replaces the cache; anything else clears the grid.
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
