/*
 * Fetches GSTR-2B rows for the period chosen in the toolbar and keeps them in a local table;
 * search, paging, totals and export all run on the client from that table. State lives in locals
 * captured by the constructor's local functions: `all` holds the loaded rows, `gpage` the 1-based
 * page. Refill rebuilds the grid from these whenever the search, page, page size or data changes.
 * A failed load or an empty result clears `all`, which clears the grid.
 */
using System.Data;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>
/// GSTR-2B (inward supplies from suppliers, from GET /finance/gst/gstr2b): the GSTR-1 screen's
/// layout on the purchase side, with a Total row over the tax columns.
/// </summary>
public sealed class Gstr2bReportForm : Form
{
    /// <summary>
    /// Columns summed into the Total row. The "Total" label goes in the SupplierName column.
    /// </summary>
    private static readonly string[] SumColumns =
        ["InvoiceValue", "TaxableValue", "IntegratedTaxAmount", "CentralTaxAmount", "StateTaxAmount", "CessAmount", "TotalTaxAmount"];

    public Gstr2bReportForm(DorreViaApiClient api)
    {
        Tag = "ReadOnlyDataOnly";
        Text = "GSTR-2B (Inward supplies)";
        Width = 1100;
        Height = 640;

        var period = new ReportPeriodToolbar();
        var (lblT, lblP) = ReportFormUtil.CreateReportHeadingLabels();
        var grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells };
        var pager = new GridPaginationBar { Dock = DockStyle.Fill };
        var txtSearch = new TextBox { BorderStyle = BorderStyle.FixedSingle, Width = 300, Height = 30 };
        // Null before the first load, after a failure, or when the period has no rows.
        DataTable? all = null;
        var gpage = 1;

        // The Total row sums the rows on the shown page; the export totals the whole filtered set.
        void Refill()
        {
            // Applies the search text to the loaded rows. With nothing loaded, the grid is emptied
            // and the pager shows no rows.
            var work = ReportDataFilterHelper.FilterRows(all, txtSearch.Text);
            if (work is null)
            {
                grid.DataSource = null;
                pager.SetClientPageInfo(1, 0, pager.PageSize);
                return;
            }

            // Cuts the current page out of the filtered rows and returns the filtered row count,
            // which the pager uses to size its page list.
            var page = ClientPagedTable.Slice(work, gpage, pager.PageSize, out _, out var tc);
            // The page is both the source and the target, so this Total covers only the shown
            // rows.
            ReportDataFilterHelper.AppendTotalsRow(page, page, "SupplierName", SumColumns);
            grid.DataSource = page;
            pager.SetClientPageInfo(gpage, tc, pager.PageSize);
        }

        DataTable? ExportData()
        {
            var work = ReportDataFilterHelper.FilterRows(all, txtSearch.Text);
            if (work == null || work.Rows.Count == 0) return null;
            // Totals are computed over the whole filtered set but appended to a copy, so the
            // filtered table gets no extra row.
            var copy = work.Copy();
            ReportDataFilterHelper.AppendTotalsRow(copy, work, "SupplierName", SumColumns);
            return copy;
        }

        pager.PageRequested += (_, p) => { gpage = p; Refill(); };
        pager.PageSizeChanged += (_, _) => { gpage = 1; Refill(); };
        // Bolds and shades the last row only when its SupplierName reads "Total".
        grid.DataBindingComplete += (_, _) =>
        {
            DataGridViewPresentationHelper.ApplyFriendlyHeaders(grid);
            if (grid.Rows.Count == 0 || !grid.Columns.Contains("SupplierName")) return;
            var last = grid.Rows[grid.Rows.Count - 1];
            if (last.Cells["SupplierName"].Value?.ToString() != "Total") return;
            last.DefaultCellStyle.Font = new Font(grid.Font, FontStyle.Bold);
            last.DefaultCellStyle.BackColor = SystemColors.ControlLight;
        };
        // Re-filters from page 1 once typing pauses for 380 ms. The helper is disposed when the
        // form closes.
        var searchDeb = new SearchDebounceHelper(txtSearch, () => { gpage = 1; Refill(); }, 380);
        FormClosed += (_, _) => searchDeb.Dispose();

        var head = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 2, 0, 8) };
        head.Controls.Add(lblT);
        head.Controls.Add(lblP);
        var body = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1 };
        body.RowStyles.Add(new RowStyle(SizeType.Absolute, 78));
        body.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        body.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        body.Controls.Add(head, 0, 0);
        body.Controls.Add(grid, 0, 1);
        body.Controls.Add(pager, 0, 2);

        var btnLoad = new Button { Text = "Load", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Tag = "Primary" };
        var btnCsv = new Button { Text = "Export CSV", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var btnXlsx = new Button { Text = "Export Excel", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var btnPrint = new Button { Text = "Print", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var row = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = false, Padding = new Padding(0, 4, 0, 0) };
        row.Controls.Add(new Label { Text = "Search", AutoSize = true, Padding = new Padding(0, 6, 6, 0) });
        row.Controls.AddRange([txtSearch, btnLoad, btnCsv, btnXlsx, btnPrint]);
        var (root, top) = ReportFormUtil.BuildRootWithTop();
        top.Controls.Add(period.Top, 0, 0);
        top.Controls.Add(row, 0, 1);
        root.Controls.Add(top, 0, 0);
        root.Controls.Add(body, 0, 1);
        Controls.Add(root);

        // Fetches the report for the toolbar's date range, fills the heading labels and replaces
        // `all`.
        async Task LoadAsync()
        {
            api.SetBearerToken(SessionContext.BearerToken);
            var r = await api.GetAsync("/finance/gst/gstr2b", default, period.ToDateQuery()).ConfigureAwait(true);
            // A failed call shows the server message and drops the old rows.
            if (!r.Success || r.Data is not { } d)
            {
                lblT.Text = r.Message;
                lblP.Text = "";
                all = null;
                Refill();
                return;
            }

            // The title comes from the "report" string, falling back to "GSTR-2B".
            lblT.Text = d.TryGetProperty("report", out var rn) && rn.ValueKind == JsonValueKind.String ? rn.GetString() ?? "GSTR-2B" : "GSTR-2B";
            // For example: "Period: <from>  ->  <to>", with either side blank when the property is
            // missing.
            lblP.Text = $"Period: {(d.TryGetProperty("from", out var f) ? f.ScalarToDisplayString() : "")}  ->  {(d.TryGetProperty("to", out var t) ? t.ScalarToDisplayString() : "")}";
            // An empty "rows" array is treated the same as no data.
            all = d.TryGetProperty("rows", out var rows) && rows.ValueKind == JsonValueKind.Array && rows.GetArrayLength() > 0
                ? JsonGridHelper.JsonArrayToDataTable(rows)
                : null;
            // New data starts at page 1.
            gpage = 1;
            Refill();
        }

        btnLoad.Click += async (_, _) => await LoadAsync().ConfigureAwait(true);
        // Both exports use ExportData: all filtered rows with one grand Total. With no rows it
        // passes null.
        btnCsv.Click += (_, _) => GridExportHelper.TryExportCsv(this, grid, ExportData(), "gstr2b.csv");
        btnXlsx.Click += (_, _) => GridExportHelper.TryExportExcel(this, grid, ExportData(), "GSTR-2B", "gstr2b.xlsx");
        // Printing uses the grid, so it prints the shown page with that page's Total.
        btnPrint.Click += (_, _) => GridPrintHelper.PrintDataGridView(this, grid, Text);

        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        ReportFormUtil.ApplyTitleTheme(lblT, SessionContext.CurrentTheme);
        period.ApplyFilterMode();
        GridScreenWidthHelper.ApplyMinimumFromControlRow(this, top, root.Padding);
        GridScreenWidthHelper.ApplyForStandardGridScreen(this, root.Padding, row, pager);
        // The report loads once when the form opens, and again on each Load click.
        Load += async (_, _) => await LoadAsync().ConfigureAwait(true);
    }
}
