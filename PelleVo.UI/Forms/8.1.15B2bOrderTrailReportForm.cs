/*
 * Shows one page of B2B order history rows at a time, with paging done on the server. The period
 * toolbar, status list and search box feed the query that LoadAsync sends to the endpoint. The
 * Load button, the Enter key in the search box, the form's Load event and the pager's events all
 * funnel into LoadAsync. LoadAsync fills the heading labels, binds the rows to the grid and hands
 * the server's page numbers back to the pager. The captured locals page and pageSize carry paging
 * state between those calls.
 */
namespace PelleVo.UI.Forms;

using System.Data;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

/// <summary>Report screen for GET /reports/b2b-order-trail.</summary>
public sealed class B2bOrderTrailReportForm : Form
{
    public B2bOrderTrailReportForm(DorreViaApiClient api)
    {
        Tag = "ReadOnlyDataOnly";
        Text = "Report — B2B Order Trail";
        Width = 1200;
        Height = 700;

        var period = new ReportPeriodToolbar();
        var status = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
        status.Items.AddRange(new object[] { "(All)", "PENDING", "CONFIRMED", "PACKED", "SHIPPED", "DELIVERED", "CANCELLED" });
        status.SelectedIndex = 0;
        var grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells };
        var pager = new GridPaginationBar { Dock = DockStyle.Fill };
        var (lblT, lblP) = ReportFormUtil.CreateReportHeadingLabels();
        var pageHeading = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 2, 0, 8) };
        pageHeading.Controls.Add(lblT);
        pageHeading.Controls.Add(lblP);
        // Page number to request next; LoadAsync overwrites it with the page the server reports
        // back.
        var page = 1;
        var pageSize = 50;

        var txtReportSearch = new TextBox { BorderStyle = BorderStyle.FixedSingle, Width = 320, Height = 34 };

        // Runs after each bind; hiding is by column name, so a response without one of these
        // columns just skips it.
        grid.DataBindingComplete += (_, _) =>
        {
            DataGridViewPresentationHelper.ApplyFriendlyHeaders(grid);
            foreach (var hide in new[] { "HistoryId", "B2bOrderId", "ChangedByUserId", "BusinessId" })
            {
                var c = grid.Columns[hide];
                if (c is not null)
                    c.Visible = false;
            }
        };

        // resetPage is true for a fresh query (Load, Enter, page-size change) so results start at
        // page 1; the pager passes false to keep the page it just set.
        async Task LoadAsync(bool resetPage)
        {
            if (resetPage)
                page = 1;
            pageSize = pager.PageSize;
            // The token is re-read from the session on every call, so each request carries
            // whatever token the session currently holds.
            api.SetBearerToken(SessionContext.BearerToken);
            var q = period.ToDateQuery();
            q["page"] = page.ToString(System.Globalization.CultureInfo.InvariantCulture);
            q["pageSize"] = pageSize.ToString(System.Globalization.CultureInfo.InvariantCulture);
            var stSel = status.SelectedItem?.ToString() ?? "";
            // The "(All)" entry starts with "(", so it adds no status filter and the server
            // returns every status.
            if (stSel.Length > 0 && !stSel.StartsWith("("))
                q["status"] = stSel;
            var q2 = txtReportSearch.Text.Trim();
            if (q2.Length > 0)
                q["search"] = q2;

            // ConfigureAwait(true) resumes on the UI thread, which the label, grid and pager
            // updates below require.
            var res = await api.GetAsync("/reports/b2b-order-trail", query: q).ConfigureAwait(true);
            // On failure the server message replaces the title and the grid and pager are reset to
            // an empty single page.
            if (!res.Success || res.Data is null)
            {
                lblT.Text = res.Message;
                lblP.Text = "";
                grid.DataSource = null;
                pager.SetPageInfo(1, 1, 0);
                return;
            }

            var d = res.Data.Value;
            lblT.Text = d.TryGetProperty("report", out var rep) && rep.ValueKind == JsonValueKind.String
                ? rep.GetString() ?? "B2B order trail"
                : "B2B order trail";
            var from = d.TryGetProperty("from", out var f) ? f.ToString() : "";
            var to = d.TryGetProperty("to", out var t) ? t.ToString() : "";
            lblP.Text = $"Period: {from} → {to} (server page)";
            // A missing or non-array rows value clears the grid rather than keeping the previous
            // page's rows.
            if (d.TryGetProperty("rows", out var rows) && rows.ValueKind == JsonValueKind.Array)
                grid.DataSource = JsonGridHelper.JsonArrayToDataTable(rows);
            else
                grid.DataSource = null;
            // Missing or non-integer paging fields fall back to the requested page, 1 total page
            // and 0 rows. A server page of 0 becomes page 1 and a totalPages of 0 becomes 1, so
            // the pager never shows an empty range.
            var serverPage = d.TryGetProperty("page", out var pg) && pg.TryGetInt32(out var ppage) ? ppage : page;
            var totalPages = d.TryGetProperty("totalPages", out var tp) && tp.TryGetInt32(out var ptp) ? ptp : 1;
            var totalCount = d.TryGetProperty("totalCount", out var tc) && tc.TryGetInt32(out var ptc) ? ptc : 0;
            page = Math.Max(1, serverPage);
            pager.SetPageInfo(page, Math.Max(1, totalPages), Math.Max(0, totalCount));
        }

        pager.PageRequested += async (_, p) =>
        {
            // Stores the page the pager asked for before loading, because LoadAsync(false) leaves
            // page unchanged when building the query.
            page = p;
            await LoadAsync(false).ConfigureAwait(true);
        };
        pager.PageSizeChanged += async (_, _) =>
        {
            pageSize = pager.PageSize;
            await LoadAsync(true).ConfigureAwait(true);
        };

        var btnLoad = new Button { Text = "Load", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Tag = "Primary" };
        btnLoad.Click += async (_, _) => await LoadAsync(true).ConfigureAwait(true);
        txtReportSearch.KeyDown += async (_, e) =>
        {
            if (e.KeyCode != Keys.Enter)
                return;
            // Suppressing the key press keeps the Enter keystroke from reaching the text box after
            // it has triggered the load.
            e.SuppressKeyPress = true;
            await LoadAsync(true).ConfigureAwait(true);
        };
        var btnCsv = new Button { Text = "Export CSV", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        btnCsv.Click += (_, _) => GridExportHelper.TryExportCsv(this, grid, "b2b-order-trail.csv");
        var btnXl = new Button { Text = "Export Excel", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        btnXl.Click += (_, _) => GridExportHelper.TryExportExcel(this, grid, "B2B order trail", "b2b-order-trail.xlsx");
        var btnPr = new Button { Text = "Print", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        btnPr.Click += (_, _) => GridPrintHelper.PrintDataGridView(this, grid, Text);

        var content = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 3,
            ColumnCount = 1,
        };
        // Heading row and pager row have fixed heights; the grid row takes all remaining height.
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 78));
        content.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        content.Controls.Add(pageHeading, 0, 0);
        content.Controls.Add(grid, 0, 1);
        content.Controls.Add(pager, 0, 2);
        var gridHost = new Panel { Dock = DockStyle.Fill };
        gridHost.Controls.Add(content);

        var (root, topBar) = ReportFormUtil.BuildRootWithTop();
        // Four rows, in order: period, status, search and action buttons.
        topBar.RowCount = 4;
        topBar.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        topBar.Controls.Add(period.Top, 0, 0);
        var statusRow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
        statusRow.Controls.Add(new Label { Text = "Status", AutoSize = true, Padding = new Padding(0, 6, 8, 0) });
        statusRow.Controls.Add(status);
        topBar.Controls.Add(statusRow, 0, 1);
        var searchRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            Padding = new Padding(0, 4, 0, 0),
        };
        searchRow.Controls.Add(new Label { Text = "Search", AutoSize = true, Padding = new Padding(0, 6, 8, 0) });
        searchRow.Controls.Add(txtReportSearch);
        topBar.Controls.Add(searchRow, 0, 2);
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
        actions.Controls.AddRange(new Control[] { btnLoad, btnCsv, btnXl, btnPr });
        topBar.Controls.Add(actions, 0, 3);
        root.Controls.Add(topBar, 0, 0);
        root.Controls.Add(gridHost, 0, 1);
        Controls.Add(root);

        // The first query runs when the form loads, using the default period, "(All)" status and
        // empty search.
        Load += async (_, _) => await LoadAsync(true).ConfigureAwait(true);

        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        ReportFormUtil.ApplyTitleTheme(lblT, SessionContext.CurrentTheme);
        period.ApplyFilterMode();
        GridScreenWidthHelper.ApplyMinimumFromControlRow(this, topBar, root.Padding);
        GridScreenWidthHelper.ApplyForStandardGridScreen(this, root.Padding, null, pager);
    }
}
