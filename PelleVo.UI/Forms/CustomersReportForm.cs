/*
 * Shows a read-only report of one party type registered in a chosen period, either as a detail
 * list or as counts per day, with client-side search and paging. The party name drives the
 * endpoint path, the labels and the export file names. The public constructor passes "Customers",
 * and derived forms can pass another name through the protected constructor. LoadAsync sends the
 * toolbar's period plus a mode code, stores the returned rows in the shared `all` table and resets
 * the page. Refill filters `all` by the search text and shows page `gpage`; paging, page-size
 * changes and search only re-slice data already loaded.
 */
using System.Data;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

public class CustomersReportForm : Form
{
    public CustomersReportForm(DorreViaApiClient api)
        : this(api, "Customers")
    {
    }

    /// <summary>The same report for another party (<paramref name="party"/>, e.g. "Dealers").</summary>
    protected CustomersReportForm(DorreViaApiClient api, string party)
    {
        // Lowercased once and reused for the mode text, the request path and the file names. For
        // example, party "Dealers" gives the path "/reports/party/dealers" and the file
        // "dealers-report.csv", while Text stays "Report — Dealers".
        var lower = party.ToLowerInvariant();
        Tag = "ReadOnlyDataOnly";
        Text = "Report — " + party;
        Width = 1000;
        Height = 640;

        var period = new ReportPeriodToolbar();
        var mode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
        // Item order matters: LoadAsync maps index 1 to COUNT and every other index to DETAIL.
        mode.Items.AddRange(new object[] { $"Detail list (new {lower} in period)", "Count by day (registrations in period)" });
        mode.SelectedIndex = 0;

        var (lblT, lblP) = ReportFormUtil.CreateReportHeadingLabels();

        var grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
        var pager = new GridPaginationBar { Dock = DockStyle.Fill };
        // `all` holds the full result of the last successful load, or null after a failure or an
        // empty result. `gpage` is the 1-based page on screen. The local functions and handlers
        // capture both variables, so they serve as the form's shared state.
        DataTable? all = null;
        int gpage = 1;
        SearchDebounceHelper? searchDeb = null;
        TextBox txtReportSearch = new()
        {
            BorderStyle = BorderStyle.FixedSingle,
            Width = 320,
            Height = 34
        };

        var headerPanel = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(0, 2, 0, 8)
        };
        headerPanel.Controls.Add(lblT);
        headerPanel.Controls.Add(lblP);

        // Changing page only re-slices the loaded table; no request is sent.
        pager.PageRequested += (_, p) =>
        {
            gpage = p;
            Refill();
        };
        // A new page size changes the page count, so the view goes back to page 1 instead of
        // staying on a page that may no longer exist.
        pager.PageSizeChanged += (_, _) =>
        {
            gpage = 1;
            Refill();
        };
        // Headers are reworked after each binding because Refill assigns a new DataSource every
        // time.
        grid.DataBindingComplete += (_, _) => DataGridViewPresentationHelper.ApplyFriendlyHeaders(grid);

        // Filters `all` by the search box text, binds the requested page of `pager.PageSize` rows,
        // and passes the total reported by Slice to the pager.
        void Refill()
        {
            var f = ReportDataFilterHelper.FilterRows(all, txtReportSearch.Text);
            // Null means nothing to show, so the grid is unbound and the pager is reset to page 1
            // with zero rows.
            if (f is null)
            {
                grid.DataSource = null;
                pager.SetClientPageInfo(1, 0, pager.PageSize);
                return;
            }

            var ps = pager.PageSize;
            grid.DataSource = ClientPagedTable.Slice(f, gpage, ps, out var r, out var total);
            pager.SetClientPageInfo(gpage, total, ps);
        }

        // Runs when the debounce helper fires. A new search can shrink the results, so paging
        // restarts at page 1.
        void DebounceRefill()
        {
            gpage = 1;
            Refill();
        }

        var grids = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1 };
        grids.RowStyles.Add(new RowStyle(SizeType.Absolute, 78));
        grids.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        grids.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        grids.Controls.Add(headerPanel, 0, 0);
        grids.Controls.Add(grid, 0, 1);
        grids.Controls.Add(pager, 0, 2);

        var wrap = new Panel { Dock = DockStyle.Fill };
        wrap.Controls.Add(grids);

        var (root, top) = ReportFormUtil.BuildRootWithTop();
        // The top area gets a fourth row so the action buttons can sit at index 3. The appended
        // AutoSize style sizes that row to its content.
        top.RowCount = 4;
        top.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        top.Controls.Add(period.Top, 0, 0);
        var modeRow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
        modeRow.Controls.Add(new Label { Text = "Report type", AutoSize = true, Padding = new Padding(0, 6, 8, 0) });
        modeRow.Controls.Add(mode);
        top.Controls.Add(modeRow, 0, 1);
        var searchRow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
        searchRow.Controls.Add(new Label { Text = "Search", AutoSize = true, Padding = new Padding(0, 6, 8, 0) });
        searchRow.Controls.Add(txtReportSearch);
        top.Controls.Add(searchRow, 0, 2);
        var btnLoad = new Button { Text = "Load", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Tag = "Primary" };
        var btnCsv = new Button { Text = "Export CSV", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var btnXlsx = new Button { Text = "Export Excel", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var btnPrint = new Button { Text = "Print", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var act = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
        act.Controls.AddRange(new Control[] { btnLoad, btnCsv, btnXlsx, btnPrint });
        top.Controls.Add(act, 0, 3);
        root.Controls.Add(top, 0, 0);
        root.Controls.Add(wrap, 0, 1);
        Controls.Add(root);

        // ConfigureAwait(true) resumes on the UI thread, which the label and grid updates after
        // the request rely on.
        async Task LoadAsync()
        {
            // The token is set from the current session before every request.
            api.SetBearerToken(SessionContext.BearerToken);
            // The mode code is added to the toolbar's date query, so a single request carries both
            // the period and the report type.
            var q = period.ToDateQuery();
            var modeCode = mode.SelectedIndex == 1 ? "COUNT" : "DETAIL";
            q["mode"] = modeCode;
            var r = await api.GetAsync("/reports/party/" + lower, default, q).ConfigureAwait(true);
            // On failure, or on a response without data, the title shows the server message and
            // Refill with a null table clears the grid.
            if (!r.Success || r.Data is not { } doc)
            {
                lblT.Text = r.Message;
                lblP.Text = "";
                all = null;
                Refill();
                return;
            }

            // The server's "report" string becomes the title when present; otherwise the party
            // name is used.
            lblT.Text = doc.TryGetProperty("report", out var rep) && rep.ValueKind == System.Text.Json.JsonValueKind.String
                ? rep.GetString() ?? party
                : party;
            // Each period bound is shown only if the response contains it, and a missing bound
            // leaves that side blank. For example, a response with only "from" renders "Period:
            // <from> → ".
            lblP.Text = $"Period: {(doc.TryGetProperty("from", out var f) ? JsonDisplayHelper.ScalarToDisplayString(f) : "")} → {(doc.TryGetProperty("to", out var t) ? JsonDisplayHelper.ScalarToDisplayString(t) : "")}";

            // Only a non-empty rows array replaces the table and restarts at page 1. An empty or
            // missing array sets `all` to null, so the grid shows nothing.
            if (doc.TryGetProperty("rows", out var rows) && rows.ValueKind == System.Text.Json.JsonValueKind.Array && rows.GetArrayLength() > 0)
            {
                all = JsonGridHelper.JsonArrayToDataTable(rows);
                gpage = 1;
                Refill();
            }
            else
            {
                all = null;
                Refill();
            }
        }

        // The button and the form's Load event share LoadAsync, so a reload follows the same path
        // as the first load.
        async void BtnLoad(object? _, EventArgs __) => await LoadAsync().ConfigureAwait(true);
        btnLoad.Click += BtnLoad;
        // Export file names follow the lowercased party, for example "customers-report.csv" and
        // "customers-report.xlsx".
        btnCsv.Click += (_, _) => GridExportHelper.TryExportCsv(this, grid, lower + "-report.csv");
        btnXlsx.Click += (_, _) => GridExportHelper.TryExportExcel(this, grid, party + " report", lower + "-report.xlsx");
        btnPrint.Click += (_, _) => GridPrintHelper.PrintDataGridView(this, grid, Text);

        // DebounceRefill runs only after typing pauses for the given delay. The helper is released
        // when the form closes.
        searchDeb = new SearchDebounceHelper(txtReportSearch, DebounceRefill, 380);
        FormClosed += (_, _) => searchDeb.Dispose();

        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        ReportFormUtil.ApplyTitleTheme(lblT, SessionContext.CurrentTheme);
        period.ApplyFilterMode();

        GridScreenWidthHelper.ApplyMinimumFromControlRow(this, top, root.Padding);
        GridScreenWidthHelper.ApplyForStandardGridScreen(this, root.Padding, null, pager);

        // The report loads automatically with the period and mode set when the form's Load event
        // fires.
        async void OnLoad(object? _, EventArgs __) => await LoadAsync().ConfigureAwait(true);
        Load += OnLoad;
    }
}
