/*
 * Shows a read-only grid of customers' outstanding balances, fetched from the credit-summary
 * report endpoint, with client-side search and paging. LoadAsync runs both when the form loads and
 * when Load is clicked; it replaces the shared `all` table and resets the page. Refill is the one
 * place that turns `all`, the search text and `gpage` into grid contents and pager state. Paging
 * events, the debounced search box and loading each set `gpage` and then call Refill. The summary
 * line uses the server's own count and total, not the rows held in the grid.
 */
using System.Data;
using System.Globalization;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>Customers who still have a balance to pay — only the outstanding amount, paid entries are not shown.</summary>
public sealed class CreditSummaryReportForm : Form
{
    public CreditSummaryReportForm(DorreViaApiClient api)
    {
        Tag = "ReadOnlyDataOnly";
        Text = "Report — Credit Summary";
        Width = 900;
        Height = 640;

        // LoadAsync later overwrites both labels with server data or with an error message.
        var (lblT, lblP) = ReportFormUtil.CreateReportHeadingLabels();
        lblT.Text = "Credit Summary";
        lblP.Text = "Amount each customer still has to pay. Paid amounts are not included.";

        var grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
        var pager = new GridPaginationBar { Dock = DockStyle.Fill };

        var headerPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 2, 0, 8) };
        headerPanel.Controls.Add(lblT);
        headerPanel.Controls.Add(lblP);

        // `all` holds the full, unfiltered result of the last successful load, or null after a
        // failed or empty load. `gpage` is the 1-based page on screen. The local functions and
        // handlers below capture both variables, so together they act as the form's shared state.
        DataTable? all = null;
        int gpage = 1;
        SearchDebounceHelper? searchDeb = null;
        TextBox txtReportSearch = new() { BorderStyle = BorderStyle.FixedSingle, Width = 320, Height = 34 };

        // The requested page is stored and the grid is rebuilt from data already loaded; no new
        // server request is made.
        pager.PageRequested += (_, p) =>
        {
            gpage = p;
            Refill();
        };
        // A new page size changes how many pages exist, so the view returns to page 1 rather than
        // keeping a page number that may now be past the end.
        pager.PageSizeChanged += (_, _) =>
        {
            gpage = 1;
            Refill();
        };
        // Headers are reworked after every binding because each Refill assigns a new DataSource.
        grid.DataBindingComplete += (_, _) => DataGridViewPresentationHelper.ApplyFriendlyHeaders(grid);

        // Filters `all` by the search text, binds page `gpage` of `pager.PageSize` rows, and
        // passes the total reported by Slice to the pager.
        void Refill()
        {
            var f = ReportDataFilterHelper.FilterRows(all, txtReportSearch.Text);
            // A null filter result means there is nothing to show, so the grid is unbound and the
            // pager is reset to page 1 with zero rows.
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

        // Runs when the debounce helper fires after typing pauses. A new search can shrink the
        // result, so the page goes back to 1 before refilling.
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

        // ConfigureAwait(true) resumes on the UI thread, which the direct label and grid updates
        // after the request rely on.
        async Task LoadAsync()
        {
            // The token is set before every request, so each load uses the session's token at that
            // moment.
            api.SetBearerToken(SessionContext.BearerToken);
            var r = await api.GetAsync("/reports/credit-summary").ConfigureAwait(true);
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

            lblT.Text = doc.TryGetProperty("report", out var rep) && rep.ValueKind == System.Text.Json.JsonValueKind.String
                ? rep.GetString() ?? "Credit Summary"
                : "Credit Summary";

            // The total may arrive as a JSON number or as a string. Strings are parsed with the
            // invariant culture, so "1234.50" reads the same whatever the machine locale. Any
            // other shape, or a missing property, leaves the total at 0.
            var totalBalance = 0m;
            if (doc.TryGetProperty("totalBalanceToPay", out var tbp))
            {
                if (tbp.ValueKind == System.Text.Json.JsonValueKind.Number && tbp.TryGetDecimal(out var bd)) totalBalance = bd;
                else if (tbp.ValueKind == System.Text.Json.JsonValueKind.String && decimal.TryParse(tbp.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var bd2)) totalBalance = bd2;
            }
            // The customer count comes from the server's rowCount, not from the rows array. A
            // missing or non-integer value shows 0.
            var rc = doc.TryGetProperty("rowCount", out var rcEl) && rcEl.ValueKind == System.Text.Json.JsonValueKind.Number && rcEl.TryGetInt32(out var rcVal) ? rcVal : 0;
            lblP.Text = $"Customers with a balance to pay: {rc}    Total still to pay: {totalBalance:N2}. Paid amounts are not included.";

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

        // The button and the form's Load event share LoadAsync, so a manual reload follows the
        // same path as the first load.
        async void BtnLoad(object? _, EventArgs __) => await LoadAsync().ConfigureAwait(true);
        var btnLoad = new Button { Text = "Load", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Tag = "Primary" };
        btnLoad.Click += BtnLoad;
        var btnCsv = new Button { Text = "Export CSV", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var btnXlsx = new Button { Text = "Export Excel", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var btnPrint = new Button { Text = "Print", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        btnCsv.Click += (_, _) => GridExportHelper.TryExportCsv(this, grid, "credit-summary.csv");
        btnXlsx.Click += (_, _) => GridExportHelper.TryExportExcel(this, grid, "Credit Summary", "credit-summary.xlsx");
        btnPrint.Click += (_, _) => GridPrintHelper.PrintDataGridView(this, grid, Text);

        var (root, top) = ReportFormUtil.BuildRootWithTop();
        var branch = new ReportBranchPicker { Dock = DockStyle.Fill };
        top.Controls.Add(branch, 0, 0);
        var searchRow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
        searchRow.Controls.Add(new Label { Text = "Search", AutoSize = true, Padding = new Padding(0, 6, 8, 0) });
        searchRow.Controls.Add(txtReportSearch);
        top.Controls.Add(searchRow, 0, 1);
        var rowBtns = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
        rowBtns.Controls.AddRange(new Control[] { btnLoad, btnCsv, btnXlsx, btnPrint });
        top.Controls.Add(rowBtns, 0, 2);
        root.Controls.Add(top, 0, 0);
        root.Controls.Add(wrap, 0, 1);
        Controls.Add(root);

        // DebounceRefill runs only after typing pauses for the given delay, so filtering does not
        // run on every keystroke. `searchDeb` was declared earlier so the FormClosed handler can
        // dispose it.
        searchDeb = new SearchDebounceHelper(txtReportSearch, DebounceRefill, 380);
        FormClosed += (_, _) => searchDeb.Dispose();

        // Theming runs only after every control has been added to the form.
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        ReportFormUtil.ApplyTitleTheme(lblT, SessionContext.CurrentTheme);

        GridScreenWidthHelper.ApplyMinimumFromControlRow(this, top, root.Padding);
        GridScreenWidthHelper.ApplyForStandardGridScreen(this, root.Padding, null, pager);

        // The report loads automatically when the form's Load event fires, before the form is
        // first shown.
        async void OnLoad(object? _, EventArgs __) => await LoadAsync().ConfigureAwait(true);
        Load += OnLoad;
    }
}
