/*
 * Two read-only report screens fetch a date-bounded report from the API, turn its JSON "rows"
 * array into a DataTable, and show it in a grid with client-side search and paging. Each
 * constructor builds the layout, then wires the pager, the debounced search box and the load
 * routine to one local filter-and-slice routine. The full table lives in a captured local that the
 * load routine replaces and the filter routine reads. The current page number is also captured,
 * and it resets to 1 on each successful load, search change or page-size change. The raw-material
 * screen shows more totals in its summary line and formats more numeric columns.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>Transaction history report over a selectable date period.</summary>
public class StockTxnHistoryReportForm : Form
{
    /// <summary>
    /// endpoint is the API path queried with the period's date query, and title is the fallback
    /// heading when the response has no string "report" field. exportStem names both export files,
    /// so "stock-history" gives "stock-history.csv" and "stock-history.xlsx".
    /// </summary>
    public StockTxnHistoryReportForm(DorreViaApiClient api, string title, string endpoint, string exportStem, string excelSheetName)
    {
        Tag = "ReadOnlyDataOnly";
        Text = $"Report — {title}";
        Width = 1200;
        Height = 680;
        var period = new ReportPeriodToolbar();
        var grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells };
        var pager = new GridPaginationBar { Dock = DockStyle.Fill };
        var (lblT, lblP) = ReportFormUtil.CreateReportHeadingLabels();
        var lblSum = new Label { AutoSize = true, Tag = "Welcome", MaximumSize = new Size(2200, 0) };
        var headerPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Padding = new Padding(0, 2, 0, 8) };
        headerPanel.Controls.Add(lblT);
        headerPanel.Controls.Add(lblP);
        headerPanel.Controls.Add(lblSum);

        // null means nothing is loaded, or the last load failed or returned no rows;
        // ReportFilterPageUi then clears the grid instead of slicing.
        DataTable? all = null;
        // One-based page number shared by the pager handlers, the search callback and the load
        // routine.
        var gpage = 1;
        var txtReportSearch = new TextBox { BorderStyle = BorderStyle.FixedSingle, Width = 320, Height = 34 };
        pager.PageRequested += (_, p) =>
        {
            gpage = p;
            ReportFilterPageUi();
        };
        // Going back to page 1 keeps the page number in range: page 5 at 10 rows per page is row
        // 41 onward, but with 100 rows per page the same 50 rows fit on page 1.
        pager.PageSizeChanged += (_, _) =>
        {
            gpage = 1;
            ReportFilterPageUi();
        };
        // The grid is rebound on every page change, so header renaming, hiding and formatting are
        // reapplied after each binding.
        grid.DataBindingComplete += (_, _) =>
        {
            DataGridViewPresentationHelper.ApplyFriendlyHeaders(grid);
            // Hide raw GUIDs / machine columns; keep PO and reference codes for audit.
            foreach (DataGridViewColumn col in grid.Columns)
            {
                var dp = col.DataPropertyName;
                // Columns are matched by DataPropertyName, so a column that the response does not
                // contain is simply never hidden.
                if (dp is "StockTransactionId" or "ItemId" or "BusinessId" or "TxnUtc" or "ComboPackId")
                {
                    col.Visible = false;
                }
            }

            // The name indexer returns null for a column that is not present, so each formatting
            // block applies only when the report includes that field.
            var qtyCol = grid.Columns["QuantityDelta"];
            if (qtyCol is not null)
            {
                // The digit count is formatted with the invariant culture so the format string is
                // always "N" plus ASCII digits; a count of 3 gives "N3", showing 1234.5 as
                // 1,234.500 in the current culture.
                qtyCol.DefaultCellStyle.Format = "N" + NumberDisplayHelper.FractionDigits().ToString(CultureInfo.InvariantCulture);
                qtyCol.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            }
            var unitcostCol = grid.Columns["UnitCost"];
            if (unitcostCol is not null)
            {
                // Direct money display ("2000", not "RS. 2000") avoids symbol ambiguity and
                // right-aligns consistently with money columns elsewhere.
                unitcostCol.DefaultCellStyle.Format = "N2";
                unitcostCol.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            }

            // "Products" combines finished-item + combo "Name (SKU)" lists; give it
            // breathing room and force-wrap the content so long lines are visible.
            var productsCol = grid.Columns["Products"];
            if (productsCol is not null)
            {
                productsCol.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
                productsCol.DefaultCellStyle.Alignment = DataGridViewContentAlignment.TopLeft;
                productsCol.MinimumWidth = 280;
                productsCol.FillWeight = 220f;
                // Row heights grow to fit the wrapped Products text only when that column exists;
                // this sizing measures every row of the bound slice.
                grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
                grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            }
        };

        // Filters the full table by the search text, binds one page of the result, and tells the
        // pager the page, the filtered total and the page size so it can show the page count. With
        // no data it shows page 1 of 0 rows.
        void ReportFilterPageUi()
        {
            var view = ReportDataFilterHelper.FilterRows(all, txtReportSearch.Text);
            if (view is null)
            {
                grid.DataSource = null;
                pager.SetClientPageInfo(1, 0, pager.PageSize);
                return;
            }

            var ps = pager.PageSize;
            // tc is the row count after filtering, not the count in the loaded table.
            var slice = ClientPagedTable.Slice(view, gpage, ps, out _, out var tc);
            grid.DataSource = slice;
            pager.SetClientPageInfo(gpage, tc, ps);
        }

        // The callback resets to page 1 because a narrower filter can leave fewer pages than the
        // current page number. The helper is disposed when the form closes.
        var searchDeb = new SearchDebounceHelper(txtReportSearch, () =>
        {
            gpage = 1;
            ReportFilterPageUi();
        }, 380);
        // A fixed 78-pixel header row, the grid in all remaining height, and a fixed 52-pixel
        // pager row.
        var body = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1 };
        body.RowStyles.Add(new RowStyle(SizeType.Absolute, 78));
        body.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        body.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        body.Controls.Add(headerPanel, 0, 0);
        body.Controls.Add(grid, 0, 1);
        body.Controls.Add(pager, 0, 2);
        var scroll = new Panel { Dock = DockStyle.Fill };
        scroll.Controls.Add(body);
        // The top area stacks three rows: the period toolbar in row 0, the search box in row 1 and
        // the action buttons in row 2.
        var (root, filterRow) = ReportFormUtil.BuildRootWithTop();
        filterRow.RowCount = 3;
        filterRow.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        filterRow.Controls.Add(period.Top, 0, 0);
        var searchFlow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
        searchFlow.Controls.Add(new Label { Text = "Search", AutoSize = true, Padding = new Padding(0, 6, 8, 0) });
        searchFlow.Controls.Add(txtReportSearch);
        filterRow.Controls.Add(searchFlow, 0, 1);
        var load = new Button { Text = "Load", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Tag = "Primary" };
        var exp = new Button { Text = "Export CSV", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var xl = new Button { Text = "Export Excel", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var prn = new Button { Text = "Print", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var fl = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
        fl.Controls.AddRange([load, exp, xl, prn]);
        filterRow.Controls.Add(fl, 0, 2);
        root.Controls.Add(filterRow, 0, 0);
        root.Controls.Add(scroll, 0, 1);
        Controls.Add(root);

        // The token is set from the session before every request, so a token changed since the
        // form opened is still used. ConfigureAwait(true) resumes on the UI thread, which the
        // label and grid updates below need.
        async Task DoLoadAsync()
        {
            api.SetBearerToken(SessionContext.BearerToken);
            var dq = period.ToDateQuery();
            var r = await api.GetAsync(endpoint, default, dq).ConfigureAwait(true);
            // On failure the error message replaces the heading, the other labels are cleared and
            // the table is dropped, so stale rows from an earlier load are not left on screen.
            if (!r.Success || !r.Data.HasValue)
            {
                lblT.Text = r.Message;
                lblP.Text = "";
                lblSum.Text = "";
                all = null;
                ReportFilterPageUi();
                return;
            }

            var x = r.Data.Value;
            lblT.Text = x.TryGetProperty("report", out var rep) && rep.ValueKind == JsonValueKind.String ? rep.GetString() ?? title : title;
            // A missing "from" or "to" leaves that side blank, giving text such as "Period:  → "
            // followed by the end date.
            lblP.Text = $"Period: {(x.TryGetProperty("from", out var a) ? JsonDisplayHelper.ScalarToDisplayString(a) : "")} → {(x.TryGetProperty("to", out var b) ? JsonDisplayHelper.ScalarToDisplayString(b) : "")}";
            // The count comes from the server's rowCount field, not from the parsed rows; a
            // non-number, or a value outside the int range, shows as 0.
            var n = x.TryGetProperty("rowCount", out var rc) && rc.ValueKind == JsonValueKind.Number && rc.TryGetInt32(out var ival) ? ival : 0;
            lblSum.Text = $"Rows: {n}";

            // Only a non-empty array becomes a table; a missing or empty "rows" sets the table to
            // null, so the grid is cleared and the pager reports 0 rows.
            if (x.TryGetProperty("rows", out var rows) && rows.ValueKind == JsonValueKind.Array && rows.GetArrayLength() > 0)
            {
                all = JsonGridHelper.JsonArrayToDataTable(rows);
                gpage = 1;
                ReportFilterPageUi();
            }
            else
            {
                all = null;
                ReportFilterPageUi();
            }
        }

        // The button and the form's Load event run the same routine, so every load rereads the
        // current period toolbar values.
        load.Click += async (_, _) => await DoLoadAsync().ConfigureAwait(true);
        // Export and print read the grid, which is bound only to the current page slice of the
        // filtered rows.
        exp.Click += (_, _) => GridExportHelper.TryExportCsv(this, grid, $"{exportStem}.csv");
        xl.Click += (_, _) => GridExportHelper.TryExportExcel(this, grid, excelSheetName, $"{exportStem}.xlsx");
        prn.Click += (_, _) => GridPrintHelper.PrintDataGridView(this, grid, Text);

        FormClosed += (_, _) => searchDeb.Dispose();

        // Theming runs after every control is added so that all of them are styled. The width
        // helpers then measure the finished filter row and pager.
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        ReportFormUtil.ApplyTitleTheme(lblT, SessionContext.CurrentTheme);
        period.ApplyFilterMode();
        GridScreenWidthHelper.ApplyMinimumFromControlRow(this, filterRow, root.Padding);
        GridScreenWidthHelper.ApplyForStandardGridScreen(this, root.Padding, null, pager);
        // The first load is attached last, so it runs only after the form is fully built and
        // themed.
        Load += async (_, _) => await DoLoadAsync().ConfigureAwait(true);
    }
}

/// <summary>Raw material consumed in production over a date window.</summary>
public sealed class RmConsumedReportForm : Form
{
    /// <summary>
    /// Same structure and flow as StockTxnHistoryReportForm, but with a fixed endpoint, heading and
    /// export names, a taller header and a longer summary line.
    /// </summary>
    public RmConsumedReportForm(DorreViaApiClient api)
    {
        Tag = "ReadOnlyDataOnly";
        Text = "Report — Raw material consumed";
        Width = 1280;
        Height = 720;
        var period = new ReportPeriodToolbar();
        var grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells };
        var pager = new GridPaginationBar { Dock = DockStyle.Fill };
        var (lblT, lblP) = ReportFormUtil.CreateReportHeadingLabels();
        var lblSum = new Label { AutoSize = true, Tag = "Welcome", MaximumSize = new Size(2400, 0) };
        var headerPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Padding = new Padding(0, 2, 0, 8) };
        headerPanel.Controls.Add(lblT);
        headerPanel.Controls.Add(lblP);
        headerPanel.Controls.Add(lblSum);

        DataTable? all = null;
        var gpage = 1;
        var txtReportSearch = new TextBox { BorderStyle = BorderStyle.FixedSingle, Width = 320, Height = 34 };
        pager.PageRequested += (_, p) =>
        {
            gpage = p;
            ReportFilterPageUi();
        };
        pager.PageSizeChanged += (_, _) =>
        {
            gpage = 1;
            ReportFilterPageUi();
        };
        grid.DataBindingComplete += (_, _) =>
        {
            DataGridViewPresentationHelper.ApplyFriendlyHeaders(grid);
            // Audit / join keys only; header first column should read as a human qty, not a GUID.
            foreach (DataGridViewColumn col in grid.Columns)
            {
                var dp = col.DataPropertyName;
                // Only these three columns are hidden, so any other identifier columns in the
                // response stay visible.
                if (dp is "StockTransactionId" or "TxnUtc" or "RefId")
                {
                    col.Visible = false;
                }
            }

            // All five quantity and money columns get the same "N" format and right alignment; a
            // name that the response lacks is skipped.
            foreach (var n in new[] { "Qty", "QtyInCostUom", "RecordedUnitCost", "UnitCost", "LineValue" })
            {
                var c = grid.Columns[n];
                if (c is null)
                {
                    continue;
                }

                c.DefaultCellStyle.Format = "N" + NumberDisplayHelper.FractionDigits().ToString(CultureInfo.InvariantCulture);
                c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            }
        };

        void ReportFilterPageUi()
        {
            var view = ReportDataFilterHelper.FilterRows(all, txtReportSearch.Text);
            if (view is null)
            {
                grid.DataSource = null;
                pager.SetClientPageInfo(1, 0, pager.PageSize);
                return;
            }

            var ps = pager.PageSize;
            var slice = ClientPagedTable.Slice(view, gpage, ps, out _, out var tc);
            grid.DataSource = slice;
            pager.SetClientPageInfo(gpage, tc, ps);
        }

        var searchDeb = new SearchDebounceHelper(txtReportSearch, () =>
        {
            gpage = 1;
            ReportFilterPageUi();
        }, 380);
        var body = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1 };
        // The header row is 90 pixels here, leaving room for the server note that can follow the
        // summary on a second line.
        body.RowStyles.Add(new RowStyle(SizeType.Absolute, 90));
        body.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        body.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        body.Controls.Add(headerPanel, 0, 0);
        body.Controls.Add(grid, 0, 1);
        body.Controls.Add(pager, 0, 2);
        var scroll = new Panel { Dock = DockStyle.Fill };
        scroll.Controls.Add(body);
        var (root, filterRow) = ReportFormUtil.BuildRootWithTop();
        filterRow.RowCount = 3;
        filterRow.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        filterRow.Controls.Add(period.Top, 0, 0);
        var searchFlow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
        searchFlow.Controls.Add(new Label { Text = "Search", AutoSize = true, Padding = new Padding(0, 6, 8, 0) });
        searchFlow.Controls.Add(txtReportSearch);
        filterRow.Controls.Add(searchFlow, 0, 1);
        var load = new Button { Text = "Load", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Tag = "Primary" };
        var exp = new Button { Text = "Export CSV", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var xl = new Button { Text = "Export Excel", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var prn = new Button { Text = "Print", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var fl = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
        fl.Controls.AddRange([load, exp, xl, prn]);
        filterRow.Controls.Add(fl, 0, 2);
        root.Controls.Add(filterRow, 0, 0);
        root.Controls.Add(scroll, 0, 1);
        Controls.Add(root);

        async Task DoLoadAsync()
        {
            api.SetBearerToken(SessionContext.BearerToken);
            var dq = period.ToDateQuery();
            var r = await api.GetAsync("/reports/raw-material-consumed", default, dq).ConfigureAwait(true);
            if (!r.Success || !r.Data.HasValue)
            {
                lblT.Text = r.Message;
                lblP.Text = "";
                lblSum.Text = "";
                all = null;
                ReportFilterPageUi();
                return;
            }

            var x = r.Data.Value;
            lblT.Text = x.TryGetProperty("report", out var rep) && rep.ValueKind == JsonValueKind.String ? rep.GetString() ?? "Raw material consumed" : "Raw material consumed";
            lblP.Text = $"Period: {(x.TryGetProperty("from", out var a) ? JsonDisplayHelper.ScalarToDisplayString(a) : "")} → {(x.TryGetProperty("to", out var b) ? JsonDisplayHelper.ScalarToDisplayString(b) : "")}";
            var n = x.TryGetProperty("rowCount", out var rc) && rc.ValueKind == JsonValueKind.Number && rc.TryGetInt32(out var ival) ? ival : 0;
            // Totals are shown as the server formats them, with "0" when a field is missing. For
            // example, the summary can read "Rows: 12  |  Total qty: 40  |  Total consumed value
            // (P&L COGS match): 900".
            var sumQty = x.TryGetProperty("totalQty", out var tq) ? JsonDisplayHelper.ScalarToDisplayString(tq) : "0";
            var sumVal = x.TryGetProperty("totalConsumedValue", out var tv) ? JsonDisplayHelper.ScalarToDisplayString(tv) : "0";
            // The note is added on a new line only when it is not blank, so an empty note does not
            // leave a blank line.
            var note = x.TryGetProperty("note", out var nt) && nt.ValueKind == JsonValueKind.String ? nt.GetString() ?? "" : "";
            lblSum.Text = $"Rows: {n}  |  Total qty: {sumQty}  |  Total consumed value (P&L COGS match): {sumVal}" + (string.IsNullOrWhiteSpace(note) ? "" : $"\n{note}");

            if (x.TryGetProperty("rows", out var rows) && rows.ValueKind == JsonValueKind.Array && rows.GetArrayLength() > 0)
            {
                all = JsonGridHelper.JsonArrayToDataTable(rows);
                gpage = 1;
                ReportFilterPageUi();
            }
            else
            {
                all = null;
                ReportFilterPageUi();
            }
        }

        load.Click += async (_, _) => await DoLoadAsync().ConfigureAwait(true);
        // The file and sheet names are fixed for this report, unlike the generic form, which
        // builds them from its constructor arguments.
        exp.Click += (_, _) => GridExportHelper.TryExportCsv(this, grid, "raw-material-consumed.csv");
        xl.Click += (_, _) => GridExportHelper.TryExportExcel(this, grid, "RM consumed", "raw-material-consumed.xlsx");
        prn.Click += (_, _) => GridPrintHelper.PrintDataGridView(this, grid, Text);

        FormClosed += (_, _) => searchDeb.Dispose();

        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        ReportFormUtil.ApplyTitleTheme(lblT, SessionContext.CurrentTheme);
        period.ApplyFilterMode();
        GridScreenWidthHelper.ApplyMinimumFromControlRow(this, filterRow, root.Padding);
        GridScreenWidthHelper.ApplyForStandardGridScreen(this, root.Padding, null, pager);
        Load += async (_, _) => await DoLoadAsync().ConfigureAwait(true);
    }
}
