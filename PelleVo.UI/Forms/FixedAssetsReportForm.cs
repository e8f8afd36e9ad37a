/*
 * Builds a read-only fixed-assets register report window with a toolbar (period, status, search,
 * buttons), heading labels, a grid and a pager. Loading asks the API for the report using the
 * period and an optional status, fills the headings from the response, and keeps the returned rows
 * in one DataTable captured by the local functions. Search and paging do not call the API again;
 * they refilter and slice that table locally. Export and print briefly bind every filtered row,
 * then restore the current page.
 */
using System.Data;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

public sealed class FixedAssetsReportForm : Form
{
    public FixedAssetsReportForm(DorreViaApiClient api)
    {
        Tag = "ReadOnlyDataOnly";
        Text = "Report — Fixed assets register";
        Width = 1200;
        Height = 680;
        var period = new ReportPeriodToolbar();
        var status = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
        status.Items.AddRange(new object[] { "All statuses", "Active", "Inactive", "Under maintenance", "Disposed" });
        status.SelectedIndex = 0;
        var (lblT, lblP) = ReportFormUtil.CreateReportHeadingLabels();
        var lblSum = new Label { AutoSize = true, TextAlign = ContentAlignment.MiddleLeft, Tag = "Welcome", MaximumSize = new Size(2000, 0) };
        var txtReportSearch = new TextBox { BorderStyle = BorderStyle.FixedSingle, Width = 320, Height = 34 };
        lblT.AutoSize = true; lblT.MaximumSize = new Size(2000, 0);
        lblP.AutoSize = true; lblP.MaximumSize = new Size(2000, 0);
        var topPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Padding = new Padding(0, 2, 0, 8) };
        topPanel.Controls.Add(lblT);
        topPanel.Controls.Add(lblP);
        topPanel.Controls.Add(lblSum);

        // Shared state for all handlers below: `all` is the last loaded table, or null after a
        // failed or empty load; `gpage` is the 1-based page currently shown.
        DataTable? all = null;
        int gpage = 1;
        var grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells };
        // Runs after every rebind, because page slices and the export bindings each replace
        // DataSource and regenerate the columns.
        grid.DataBindingComplete += (_, _) => DataGridViewPresentationHelper.ApplyFriendlyHeaders(grid);
        var pager = new GridPaginationBar { Dock = DockStyle.Fill };
        pager.PageRequested += (_, p) =>
        {
            gpage = p;
            refreshLocalView();
        };
        pager.PageSizeChanged += (_, _) =>
        {
            // Restarts at page 1 instead of keeping a page number that was counted with the old
            // page size.
            gpage = 1;
            refreshLocalView();
        };
        var bodyTable = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1 };
        bodyTable.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        bodyTable.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        // The middle row takes all remaining height for the grid; the pager keeps a fixed 52-pixel
        // strip.
        bodyTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        bodyTable.Controls.Add(topPanel, 0, 0);
        bodyTable.Controls.Add(grid, 0, 1);
        bodyTable.Controls.Add(pager, 0, 2);
        var contentPanel = new Panel { Dock = DockStyle.Fill };
        contentPanel.Controls.Add(bodyTable);
        var (root, toolbar) = ReportFormUtil.BuildRootWithTop();
        // Four rows in order: period (0), status (1), search (2), buttons (3).
        toolbar.RowCount = 4;
        toolbar.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        toolbar.Controls.Add(period.Top, 0, 0);
        var statusRow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
        statusRow.Controls.Add(new Label { Text = "Status", AutoSize = true, Padding = new Padding(0, 6, 8, 0) });
        statusRow.Controls.Add(status);
        toolbar.Controls.Add(statusRow, 0, 1);
        var searchRow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
        searchRow.Controls.Add(new Label { Text = "Search", AutoSize = true, Padding = new Padding(0, 6, 8, 0) });
        searchRow.Controls.Add(txtReportSearch);
        toolbar.Controls.Add(searchRow, 0, 2);
        var btns = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
        var btnLoad = new Button { Text = "Load", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Tag = "Primary" };
        var btnCsv = new Button { Text = "Export CSV", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var btnXlsx = new Button { Text = "Export Excel", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var btnPrint = new Button { Text = "Print", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        btns.Controls.AddRange(new Control[] { btnLoad, btnCsv, btnXlsx, btnPrint });
        toolbar.Controls.Add(btns, 0, 3);
        root.Controls.Add(toolbar, 0, 0);
        root.Controls.Add(contentPanel, 0, 1);
        Controls.Add(root);
        // Typing waits 380 ms before refiltering; a new search always jumps back to page 1, and no
        // API call is made.
        var searchDeb = new SearchDebounceHelper(txtReportSearch, () =>
        {
            gpage = 1;
            refreshLocalView();
        }, 380);

        void refreshLocalView()
        {
            // A null result, such as when nothing is loaded, clears the grid and tells the pager
            // there are zero rows on page 1.
            var filtered = ReportDataFilterHelper.FilterRows(all, txtReportSearch.Text);
            if (filtered is null)
            {
                grid.DataSource = null;
                pager.SetClientPageInfo(1, 0, pager.PageSize);
                return;
            }
            var ps = pager.PageSize;
            // `tr` is the total filtered row count, which the pager needs in order to show the
            // page count.
            var pageSlice = ClientPagedTable.Slice(filtered, gpage, ps, out _, out var tr);
            grid.DataSource = pageSlice;
            pager.SetClientPageInfo(gpage, tr, ps);
        }

        // Binds every filtered row while the action runs, then puts the current page back.
        void withAllFilteredRows(Action act)
        {
            var filtered = ReportDataFilterHelper.FilterRows(all, txtReportSearch.Text);
            // If nothing is loaded, the grid keeps its current binding. The finally block restores
            // the paged view even when the export or print throws.
            if (filtered is not null) grid.DataSource = filtered;
            try { act(); }
            finally { refreshLocalView(); }
        }

        // Stops the debounce helper once the form is gone.
        FormClosed += (_, _) => searchDeb.Dispose();

        async Task LoadAsync()
        {
            // The token is set again on each load so that the current session token is used.
            api.SetBearerToken(SessionContext.BearerToken);
            var q = period.ToDateQuery();
            // Index 0 ("All statuses") gives an empty string, so no status key is sent. Choosing
            // "Disposed" sends status=Disposed and adds ", status Disposed" to the summary label.
            var st = status.SelectedIndex <= 0 ? "" : status.SelectedItem?.ToString()?.Trim() ?? "";
            if (st.Length > 0) q["status"] = st;
            var r = await api.GetAsync("/reports/fixed-assets", query: q);
            // On failure, the API message replaces the title, the other labels are cleared, and
            // dropping `all` empties the grid.
            if (!r.Success || r.Data is not { } d) { lblT.Text = r.Message; lblP.Text = ""; lblSum.Text = ""; all = null; refreshLocalView(); return; }
            lblT.Text = d.TryGetProperty("report", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() ?? "Report" : "Report";
            lblP.Text = "Period: " + (d.TryGetProperty("from", out var a) ? JsonDisplayHelper.ScalarToDisplayString(a) : "") + " → " + (d.TryGetProperty("to", out var b) ? JsonDisplayHelper.ScalarToDisplayString(b) : "");
            if (d.TryGetProperty("totalBookValue", out var tot))
                lblSum.Text = "Total book value (lines in period" + (st.Length > 0 ? ", status " + st : "") + "): " + JsonDisplayHelper.ScalarToDisplayString(tot);
            else
                lblSum.Text = "";
            // Appended to the summary, so it still appears when totalBookValue is absent.
            if (d.TryGetProperty("lineCount", out var lc))
                lblSum.Text += "  ·  Rows: " + JsonDisplayHelper.ScalarToDisplayString(lc);
            // Missing, non-array or empty rows clear the grid, but the heading labels set above
            // stay visible.
            if (!d.TryGetProperty("rows", out var rows) || rows.ValueKind != JsonValueKind.Array || rows.GetArrayLength() == 0) { all = null; refreshLocalView(); return; }
            all = JsonGridHelper.JsonArrayToDataTable(rows);
            // New data always opens on the first page.
            gpage = 1;
            refreshLocalView();
        }
        btnLoad.Click += async (_, _) => await LoadAsync();
        btnCsv.Click += (_, _) => withAllFilteredRows(() => GridExportHelper.TryExportCsv(this, grid, "fixed-assets-register.csv"));
        btnXlsx.Click += (_, _) => withAllFilteredRows(() => GridExportHelper.TryExportExcel(this, grid, "Fixed assets register", "fixed-assets-register.xlsx"));
        btnPrint.Click += (_, _) => withAllFilteredRows(() => GridPrintHelper.PrintDataGridView(this, grid, Text));
        // The theme is applied after every control has been added, so that it reaches all of them.
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        ReportFormUtil.ApplyTitleTheme(lblT, SessionContext.CurrentTheme);
        period.ApplyFilterMode();
        // Sets the window's minimum width from the toolbar's control rows, then applies the
        // standard grid sizing, with the pager passed as an extra control.
        GridScreenWidthHelper.ApplyMinimumFromControlRow(this, toolbar, root.Padding);
        GridScreenWidthHelper.ApplyForStandardGridScreen(this, root.Padding, null, new[] { pager });
        // The report loads once when the window opens; the Load button runs the same LoadAsync to
        // fetch again with the current filters.
        Load += async (_, _) => await LoadAsync();
    }
}
