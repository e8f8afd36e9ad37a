using System.Data;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>
/// Read-only report of dealers registered in the chosen period, loaded from the server and then
/// searched and paged on the client (the dealer side of CustomersReportForm).
/// </summary>
public sealed class DealersReportForm : Form
{
    public DealersReportForm(DorreViaApiClient api)
    {
        Tag = "ReadOnlyDataOnly";
        Text = "Report — Dealers";
        Width = 1000;
        Height = 640;

        var period = new ReportPeriodToolbar();
        var mode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
        // Index 1 is sent as mode COUNT, every other index as DETAIL.
        mode.Items.AddRange(new object[] { "Detail list (new dealers in period)", "Count by day (registrations in period)" });
        mode.SelectedIndex = 0;

        var (lblT, lblP) = ReportFormUtil.CreateReportHeadingLabels();
        var grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
        var pager = new GridPaginationBar { Dock = DockStyle.Fill };
        DataTable? all = null;
        int gpage = 1;
        TextBox txtReportSearch = new() { BorderStyle = BorderStyle.FixedSingle, Width = 320, Height = 34 };
        var headerPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 2, 0, 8) };
        headerPanel.Controls.Add(lblT);
        headerPanel.Controls.Add(lblP);

        pager.PageRequested += (_, p) =>
        {
            gpage = p;
            Refill();
        };
        pager.PageSizeChanged += (_, _) =>
        {
            gpage = 1;
            Refill();
        };
        grid.DataBindingComplete += (_, _) => DataGridViewPresentationHelper.ApplyFriendlyHeaders(grid);

        // Filters the cached table by the search text and shows one page; no server call.
        void Refill()
        {
            var f = ReportDataFilterHelper.FilterRows(all, txtReportSearch.Text);
            if (f is null)
            {
                grid.DataSource = null;
                pager.SetClientPageInfo(1, 0, pager.PageSize);
                return;
            }

            var ps = pager.PageSize;
            grid.DataSource = ClientPagedTable.Slice(f, gpage, ps, out _, out var total);
            pager.SetClientPageInfo(gpage, total, ps);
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

        async Task LoadAsync()
        {
            api.SetBearerToken(SessionContext.BearerToken);
            var q = period.ToDateQuery();
            q["mode"] = mode.SelectedIndex == 1 ? "COUNT" : "DETAIL";
            var r = await api.GetAsync("/reports/party/dealers", default, q).ConfigureAwait(true);
            // A failed load shows the server message and clears the rows.
            if (!r.Success || r.Data is not { } doc)
            {
                lblT.Text = r.Message;
                lblP.Text = "";
                all = null;
                Refill();
                return;
            }

            lblT.Text = doc.TryGetProperty("report", out var rep) && rep.ValueKind == System.Text.Json.JsonValueKind.String
                ? rep.GetString() ?? "Dealers"
                : "Dealers";
            lblP.Text = $"Period: {(doc.TryGetProperty("from", out var f) ? JsonDisplayHelper.ScalarToDisplayString(f) : "")} → {(doc.TryGetProperty("to", out var t) ? JsonDisplayHelper.ScalarToDisplayString(t) : "")}";
            all = doc.TryGetProperty("rows", out var rows) && rows.ValueKind == System.Text.Json.JsonValueKind.Array && rows.GetArrayLength() > 0
                ? JsonGridHelper.JsonArrayToDataTable(rows)
                : null;
            gpage = 1;
            Refill();
        }

        async void BtnLoad(object? _, EventArgs __) => await LoadAsync().ConfigureAwait(true);
        btnLoad.Click += BtnLoad;
        btnCsv.Click += (_, _) => GridExportHelper.TryExportCsv(this, grid, "dealers-report.csv");
        btnXlsx.Click += (_, _) => GridExportHelper.TryExportExcel(this, grid, "Dealers report", "dealers-report.xlsx");
        btnPrint.Click += (_, _) => GridPrintHelper.PrintDataGridView(this, grid, Text);

        var searchDeb = new SearchDebounceHelper(txtReportSearch, () =>
        {
            gpage = 1;
            Refill();
        }, 380);
        FormClosed += (_, _) => searchDeb.Dispose();

        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        ReportFormUtil.ApplyTitleTheme(lblT, SessionContext.CurrentTheme);
        period.ApplyFilterMode();
        GridScreenWidthHelper.ApplyMinimumFromControlRow(this, top, root.Padding);
        GridScreenWidthHelper.ApplyForStandardGridScreen(this, root.Padding, null, pager);
        Load += BtnLoad;
    }
}
