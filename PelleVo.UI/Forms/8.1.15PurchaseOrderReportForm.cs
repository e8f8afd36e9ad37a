/*
 * Fetches purchase orders for the chosen period and status once, then pages and searches them in
 * memory. LoadAsync stores the response rows in the captured table all. RefreshClientGridPage
 * filters that table by the search text, cuts out page gpage and updates the pager. Pager events
 * and the debounced search box only reslice the cached rows, except when the cached rows were
 * loaded with a search. The Load button, the form's Load event and the debounced search in that
 * case call the server again.
 */
using System.Data;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>Purchase order report with client-paginated grid (GET /reports/purchase-orders).</summary>
public sealed class PurchaseOrderReportForm : Form
{
    public PurchaseOrderReportForm(DorreViaApiClient api)
    {
        Tag = "ReadOnlyDataOnly";
        Text = "Report — Purchase Orders";
        Width = 1100;
        Height = 640;

        var period = new ReportPeriodToolbar();
        var status = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
        status.Items.AddRange(new object[] { "(All)", "Open", "PartiallyReceived", "Received", "Cancelled" });
        status.SelectedIndex = 0;
        var grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells };
        var pager = new GridPaginationBar { Dock = DockStyle.Fill };
        var (lblT, lblP) = ReportFormUtil.CreateReportHeadingLabels();
        var pageHeading = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 2, 0, 8) };
        pageHeading.Controls.Add(lblT);
        pageHeading.Controls.Add(lblP);
        // Every row from the last successful, non-empty load; null after a failure or an empty
        // result.
        DataTable? all = null;
        // The search text the rows in all were loaded with; the server narrowed them by it.
        var loadedSearch = "";
        // One-based page within the filtered rows.
        var gpage = 1;
        SearchDebounceHelper? searchDeb = null;
        var txtReportSearch = new TextBox { BorderStyle = BorderStyle.FixedSingle, Width = 320, Height = 34 };

        // Filtering always starts from the full cached table, so narrowing and then widening the
        // search brings rows back without a reload.
        void RefreshClientGridPage()
        {
            var filtered = ReportDataFilterHelper.FilterRows(all, txtReportSearch.Text);
            if (filtered is null)
            {
                grid.DataSource = null;
                // Null filtered rows show zero pages at the current page size.
                pager.SetClientPageInfo(1, 0, pager.PageSize);
                return;
            }

            int ps = pager.PageSize;
            // Slice reports the total page count through tp, which the pager then shows beside the
            // current page.
            grid.DataSource = ClientPagedTable.Slice(filtered, gpage, ps, out _, out var tp);
            pager.SetClientPageInfo(gpage, tp, ps);
        }

        // Paging only reslices the cached rows; no request is sent.
        pager.PageRequested += (_, p) =>
        {
            gpage = p;
            RefreshClientGridPage();
        };
        pager.PageSizeChanged += (_, _) =>
        {
            // A new page size changes the page count, so the view restarts at page 1 rather than
            // at a page that may no longer exist.
            gpage = 1;
            RefreshClientGridPage();
        };

        grid.DataBindingComplete += (_, _) =>
        {
            DataGridViewPresentationHelper.ApplyFriendlyHeaders(grid);
            var c = grid.Columns["CreatedByUserId"];
            if (c is not null)
                c.Visible = false;
        };

        // Typing re-filters the loaded rows after 380 ms without input and goes back to page 1, so
        // the page number never points past the end of a shorter filtered list. Rows loaded with a
        // search hold only what the server found for it, so they are fetched again.
        searchDeb = new SearchDebounceHelper(
            txtReportSearch,
            async () =>
            {
                gpage = 1;
                if (loadedSearch.Length > 0)
                    await LoadAsync().ConfigureAwait(true);
                else
                    RefreshClientGridPage();
            },
            380);
        // Disposes the debounce helper when the form closes.
        FormClosed += (_, _) => searchDeb.Dispose();

        // Every call fetches the full result for the current filters and replaces the cached rows.
        async Task LoadAsync()
        {
            api.SetBearerToken(SessionContext.BearerToken);
            var q = period.ToDateQuery();
            var stSel = status.SelectedItem?.ToString() ?? "";
            if (stSel.Length > 0 && !stSel.StartsWith("("))
                q["status"] = stSel;
            var q2 = txtReportSearch.Text.Trim();
            // Recorded before the request, so it holds the search text of the last attempt even if
            // that request fails. For example, after loading with "acme", typing "acm" triggers a
            // reload with "acm". After loading with an empty search, typing only filters locally.
            loadedSearch = q2;
            if (q2.Length > 0)
                q["search"] = q2;

            var res = await api.GetAsync("/reports/purchase-orders", query: q).ConfigureAwait(true);
            // A failed request drops the cached rows and redraws, which leaves the grid empty with
            // zero pages.
            if (!res.Success || res.Data is null)
            {
                lblT.Text = res.Message;
                lblP.Text = "";
                all = null;
                RefreshClientGridPage();
                return;
            }

            var d = res.Data.Value;
            // The title here is fixed text; the response is only read for rows.
            lblT.Text = "Purchase Orders";
            lblP.Text = "Period filters applied";
            // An empty rows array is handled like a missing one: the cache is set to null instead
            // of holding an empty table.
            if (d.TryGetProperty("rows", out var rows) && rows.ValueKind == JsonValueKind.Array && rows.GetArrayLength() > 0)
            {
                all = JsonGridHelper.JsonArrayToDataTable(rows);
                // New data always starts at page 1, because the previous page number may exceed
                // the new page count.
                gpage = 1;
                RefreshClientGridPage();
            }
            else
            {
                all = null;
                RefreshClientGridPage();
            }
        }

        var btnLoad = new Button { Text = "Load", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Tag = "Primary" };
        btnLoad.Click += async (_, _) => await LoadAsync().ConfigureAwait(true);
        var btnCsv = new Button { Text = "Export CSV", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        btnCsv.Click += (_, _) => GridExportHelper.TryExportCsv(this, grid, "purchase-orders-report.csv");
        var btnXl = new Button { Text = "Export Excel", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        btnXl.Click += (_, _) => GridExportHelper.TryExportExcel(this, grid, "Purchase orders report", "purchase-orders-report.xlsx");
        var btnPr = new Button { Text = "Print", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        btnPr.Click += (_, _) => GridPrintHelper.PrintDataGridView(this, grid, Text);

        var content = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 3,
            ColumnCount = 1,
        };
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 78));
        content.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        content.Controls.Add(pageHeading, 0, 0);
        content.Controls.Add(grid, 0, 1);
        content.Controls.Add(pager, 0, 2);
        var gridHost = new Panel { Dock = DockStyle.Fill };
        gridHost.Controls.Add(content);

        var (root, topBar) = ReportFormUtil.BuildRootWithTop();
        topBar.RowCount = 4;
        topBar.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        topBar.Controls.Add(period.Top, 0, 0);
        var statusRow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
        statusRow.Controls.Add(new Label { Text = "Status", AutoSize = true, Padding = new Padding(0, 6, 8, 0) });
        statusRow.Controls.Add(status);
        topBar.Controls.Add(statusRow, 0, 1);
        var searchRow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
        searchRow.Controls.Add(new Label { Text = "Search", AutoSize = true, Padding = new Padding(0, 6, 8, 0) });
        searchRow.Controls.Add(txtReportSearch);
        topBar.Controls.Add(searchRow, 0, 2);
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
        actions.Controls.AddRange(new Control[] { btnLoad, btnCsv, btnXl, btnPr });
        topBar.Controls.Add(actions, 0, 3);
        root.Controls.Add(topBar, 0, 0);
        root.Controls.Add(gridHost, 0, 1);
        Controls.Add(root);
        // The first load uses the default period, "(All)" status and an empty search, so later
        // typing filters those rows locally.
        Load += async (_, _) => await LoadAsync().ConfigureAwait(true);

        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        ReportFormUtil.ApplyTitleTheme(lblT, SessionContext.CurrentTheme);
        period.ApplyFilterMode();
        GridScreenWidthHelper.ApplyMinimumFromControlRow(this, topBar, root.Padding);
        GridScreenWidthHelper.ApplyForStandardGridScreen(this, root.Padding, null, pager);
    }
}
