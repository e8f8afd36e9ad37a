/*
 * Shows a read-only stock balance report built by the server. The filter controls (as-of date,
 * item kind, category, name and the zero-balance flag) become query parameters for the report
 * request. The JSON reply fills the heading labels and a DataTable kept in _all, which is
 * normalized once after each load. The search box and the pager never call the server: they re-run
 * ApplyGridFilterAndPage over _all, with gpage as the shared current page. When the form opens,
 * categories load first and then the report.
 */
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>Current stock only (no debit/credit). Server builds the report; UI filters and pages client-side.</summary>
public sealed class StockBalanceReportForm : Form
{
    /// <summary>
    /// Assigned in the constructor and used with the null-forgiving operator in the load methods.
    /// </summary>
    private DorreViaApiClient? _api;
    /// <summary>
    /// Full normalized result of the last load. It is null after a failed request or a reply
    /// without a rows array, and every filter and page pass reads from it.
    /// </summary>
    private DataTable? _all;
    private TextBox? txtReportSearch;
    private DataGridView? grid;
    private GridPaginationBar? pager;
    /// <summary>
    /// Current page, starting at 1. It is reset to 1 on a new load, a page-size change or a search
    /// change.
    /// </summary>
    private int gpage = 1;
    /// <summary>
    /// Column names kept by NormalizeStockBalanceDataTable, in the order they are placed in the
    /// table.
    /// </summary>
    private string[]? stockBalanceColumns;

    public StockBalanceReportForm(DorreViaApiClient api)
    {
        _api = api;
        Tag = "ReadOnlyDataOnly";
        Text = "Report — Stock balance";
        Width = 1200;
        Height = 720;

        // The order of this list becomes the column order of the normalized table.
        stockBalanceColumns =
        [
            "Name", "Code", "BalanceQty", "AvailableStockBalance", "PurchasePricePerUnit", "StockValue", "LowStockAlertLimit", "IsLowStock", "Date"
        ];

        var dtAsOf = DatePickerHelper.CreateDatePicker(IstTimeHelper.Today);
        var cmbKind = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 180 };
        // Item positions must match the indexes mapped in ItemKindParam.
        cmbKind.Items.AddRange(["All item types", "Product", "Finished product", "Raw material"]);
        cmbKind.SelectedIndex = 0;
        var cmbCat = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
        // Id 0 marks "no category filter"; LoadAsync sends categoryId only when Id is above 0.
        cmbCat.Items.Add(new CatItem { Id = 0, Name = "(All categories)" });
        cmbCat.SelectedIndex = 0;
        var txtName = new TextBox { BorderStyle = BorderStyle.FixedSingle, Width = 220, Height = 34 };
        var chkZero = new CheckBox { Text = "Include zero balance", AutoSize = true, Padding = new Padding(8, 6, 0, 0) };
        txtReportSearch = new TextBox { BorderStyle = BorderStyle.FixedSingle, Width = 280, Height = 34 };

        grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
        pager = new GridPaginationBar { Dock = DockStyle.Fill };
        var (lblT, lblP) = ReportFormUtil.CreateReportHeadingLabels();
        var stockBottomHelp = ReportFormUtil.CreateStockQtyHelpLabel();
        var header = new Panel { Dock = DockStyle.Top, Padding = new Padding(0, 2, 0, 8) };
        header.Controls.Add(lblT);
        header.Controls.Add(lblP);
        header.Controls.Add(stockBottomHelp);
        // Changing page only reslices the loaded rows; it does not query the server.
        pager.PageRequested += (_, p) =>
        {
            gpage = p;
            ApplyGridFilterAndPage();
        };
        // Goes back to page 1 because the old page number may be past the end at the new page
        // size.
        pager.PageSizeChanged += (_, _) =>
        {
            gpage = 1;
            ApplyGridFilterAndPage();
        };
        // Headers and column help are applied again after every binding, because each new
        // DataSource rebuilds the grid columns.
        grid.DataBindingComplete += (_, _) =>
        {
            DataGridViewPresentationHelper.ApplyFriendlyHeaders(grid);
            ReportFormUtil.ApplyStockQtyColumnHelp(grid);
        };

        var btn = new Button { Text = "Load", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Tag = "Primary" };
        var btnCsv = new Button { Text = "Export CSV", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var btnXlsx = new Button { Text = "Export Excel", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var btnPrint = new Button { Text = "Print", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };

        // Maps the combo index to the API itemKind value, e.g. index 2 gives "FINISHED_PRODUCT".
        // Index 0 and any other index, including -1, give "ALL".
        string ItemKindParam()
        {
            var i = cmbKind.SelectedIndex;
            return i switch
            {
                1 => "PRODUCT",
                2 => "FINISHED_PRODUCT",
                3 => "RAW_MATERIAL",
                _ => "ALL"
            };
        }

        // Refills the category combo from the masters endpoint. Any exception is swallowed, so the
        // report can still load with only "(All categories)" listed.
        async Task LoadCategoriesAsync()
        {
            try
            {
                _api!.SetBearerToken(SessionContext.BearerToken);
                // Requests up to 500 categories in a single page.
                var cat = await _api.GetAsync("/masters/categories", default, new Dictionary<string, string> { ["pageSize"] = "500" }).ConfigureAwait(true);
                // Clearing and re-adding the placeholder keeps index 0 as "all categories".
                cmbCat.Items.Clear();
                cmbCat.Items.Add(new CatItem { Id = 0, Name = "(All categories)" });
                if (cat.Success && cat.Data is { } c0)
                {
                    // Accepts the list under either "items" or "rows". Otherwise the default
                    // JsonElement has ValueKind Undefined, and the loop is skipped.
                    var arr = c0.TryGetProperty("items", out var it) && it.ValueKind == JsonValueKind.Array ? it : c0.TryGetProperty("rows", out var rw) && rw.ValueKind == JsonValueKind.Array ? rw : default;
                    if (arr.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var row in arr.EnumerateArray())
                        {
                            var id = 0;
                            // CategoryId may arrive as a number or as text. A text value that
                            // fails to parse leaves id at 0.
                            if (row.TryGetProperty("CategoryId", out var c1))
                            {
                                if (c1.ValueKind == JsonValueKind.Number)
                                    id = c1.GetInt32();
                                else
                                    int.TryParse(c1.ToString(), out id);
                            }
                            var nm = "";
                            if (row.TryGetProperty("CategoryName", out var c2) && c2.ValueKind == JsonValueKind.String)
                                nm = c2.GetString() ?? "";
                            // Rows without a positive id or a name are dropped, so 0 stays unique
                            // to the placeholder.
                            if (id > 0 && nm.Length > 0)
                                cmbCat.Items.Add(new CatItem { Id = id, Name = nm });
                        }
                    }
                }
                cmbCat.SelectedIndex = 0;
            }
            catch
            {
            }
        }

        // Builds the query from the current filter controls, fetches the report, then updates the
        // labels and _all.
        async Task LoadAsync()
        {
            _api!.SetBearerToken(SessionContext.BearerToken);
            // Invariant yyyy-MM-dd text, sent as both asOf and to.
            var asOf = dtAsOf.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var q = new Dictionary<string, string>
            {
                ["asOf"] = asOf,
                ["to"] = asOf,
                ["itemKind"] = ItemKindParam(),
                ["includeZero"] = chkZero.Checked ? "1" : "0"
            };
            // The name filter is sent only when it is non-blank after trimming.
            if (txtName.Text.Trim().Length > 0)
                q["q"] = txtName.Text.Trim();
            // Before categories load, SelectedItem is the placeholder, so no categoryId is added.
            var cItem = cmbCat.SelectedItem as CatItem;
            if (cItem is not null && cItem.Id > 0)
                q["categoryId"] = cItem.Id.ToString(CultureInfo.InvariantCulture);
            var json = await _api.GetAsync("/reports/stock-balance", default, q).ConfigureAwait(true);
            // On failure the server message replaces the title, and clearing _all empties the grid
            // and the pager.
            if (!json.Success || !json.Data.HasValue)
            {
                lblT.Text = json.Message;
                lblP.Text = "";
                _all = null;
                ApplyGridFilterAndPage();
                return;
            }
            var r = json.Data.Value;
            // Falls back to "Stock balance" when "report" is missing or is not a string.
            var title = r.TryGetProperty("report", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() ?? "Stock balance" : "Stock balance";
            lblT.Text = title;

            // Totals that are missing or not numeric are shown as 0.
            var rowCount = r.TryGetProperty("rowCount", out var n) && n.ValueKind == JsonValueKind.Number ? n.GetInt32() : 0;
            var sumStock = r.TryGetProperty("totalBalanceQty", out var sq) && sq.ValueKind == JsonValueKind.Number ? sq.GetDouble() : 0;
            var sumV = r.TryGetProperty("totalStockValue", out var sv) && sv.ValueKind == JsonValueKind.Number ? sv.GetDouble() : 0;
            // "0.####" trims trailing zeros, so 12.5 shows as 12.5 and 3 shows as 3. The value
            // uses two decimals, so 1234.5 shows as 1234.50.
            lblP.Text = "As of " + asOf + " · " + rowCount + " item(s) · Stock on selected date " + sumStock.ToString("0.####", CultureInfo.InvariantCulture) + " · Stock value " + sumV.ToString("0.00", CultureInfo.InvariantCulture);

            if (r.TryGetProperty("rows", out var rows) && rows.ValueKind == JsonValueKind.Array)
            {
                _all = JsonGridHelper.JsonArrayToDataTable(rows);
                // Normalizes before paging, so the grid binds only the allowed columns in their
                // defined order.
                NormalizeStockBalanceDataTable(_all);
                gpage = 1;
                ApplyGridFilterAndPage();
            }
            else
            {
                _all = null;
                ApplyGridFilterAndPage();
            }
        }

        // After 380 ms of typing pause, the search filters the rows already loaded, on the client,
        // and returns to page 1.
        var searchDeb = new SearchDebounceHelper(txtReportSearch, () =>
        {
            gpage = 1;
            ApplyGridFilterAndPage();
        }, 380);
        // Besides the form's Load event, this button is the only way to query the server again;
        // changing a filter control alone does not reload.
        btn.Click += async (_, _) => await LoadAsync();
        // Export and print receive the grid, whose data source is the current page's slice.
        btnCsv.Click += (_, _) => GridExportHelper.TryExportCsv(this, grid, "stock-balance.csv");
        btnXlsx.Click += (_, _) => GridExportHelper.TryExportExcel(this, grid, "Stock balance", "stock-balance.xlsx");
        btnPrint.Click += (_, _) => GridPrintHelper.PrintDataGridView(this, grid, Text);
        // The debouncer is disposed with the form.
        FormClosed += (_, _) => searchDeb.Dispose();

        var topFilters = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(0, 4, 0, 4) };
        topFilters.Controls.Add(new Label { Text = "As of", AutoSize = true, Padding = new Padding(0, 8, 6, 0) });
        topFilters.Controls.Add(dtAsOf);
        topFilters.Controls.Add(new Label { Text = "Item type", AutoSize = true, Padding = new Padding(12, 8, 6, 0) });
        topFilters.Controls.Add(cmbKind);
        topFilters.Controls.Add(new Label { Text = "Category", AutoSize = true, Padding = new Padding(12, 8, 6, 0) });
        topFilters.Controls.Add(cmbCat);
        topFilters.Controls.Add(new Label { Text = "Product / item name", AutoSize = true, Padding = new Padding(12, 8, 6, 0) });
        topFilters.Controls.Add(txtName);
        topFilters.Controls.Add(chkZero);

        var filterRow = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(0, 4, 0, 8) };
        filterRow.Controls.Add(new Label { Text = "Search", AutoSize = true, Padding = new Padding(0, 6, 8, 0) });
        filterRow.Controls.Add(txtReportSearch);
        filterRow.Controls.Add(btn);
        filterRow.Controls.Add(btnCsv);
        filterRow.Controls.Add(btnXlsx);
        filterRow.Controls.Add(btnPrint);

        // Fixed 132 px header, a grid that takes the remaining height, and a fixed 52 px pager
        // row.
        var paginationDock = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1 };
        paginationDock.RowStyles.Add(new RowStyle(SizeType.Absolute, 132F));
        paginationDock.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        paginationDock.RowStyles.Add(new RowStyle(SizeType.Absolute, 52F));
        paginationDock.Controls.Add(header, 0, 0);
        paginationDock.Controls.Add(grid, 0, 1);
        paginationDock.Controls.Add(pager, 0, 2);

        var topStack = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1, Padding = new Padding(8) };
        topStack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        topStack.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        var filterBlock = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1 };
        filterBlock.Controls.Add(topFilters, 0, 0);
        filterBlock.Controls.Add(filterRow, 0, 1);
        topStack.Controls.Add(filterBlock, 0, 0);
        topStack.Controls.Add(paginationDock, 0, 1);
        Controls.Add(topStack);

        // Categories are awaited first, so the combo is rebuilt before the first report query
        // reads its selection.
        Load += async (_, _) =>
        {
            await LoadCategoriesAsync().ConfigureAwait(true);
            await LoadAsync().ConfigureAwait(true);
        };
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        ReportFormUtil.ApplyTitleTheme(lblT, SessionContext.CurrentTheme);
        GridScreenWidthHelper.ApplyForStandardGridScreen(this, topStack.Padding, null, pager);
    }

    /// <summary>
    /// Filters _all by the search text, binds the slice for gpage, hides the code, name and
    /// CreatedOn columns, and then updates the pager.
    /// </summary>
    private void ApplyGridFilterAndPage()
    {
        var nameF = txtReportSearch is null ? "" : txtReportSearch.Text;
        var f = ReportDataFilterHelper.FilterRows(_all, nameF);
        // A null result from the filter helper clears the grid and shows page 1 of 0 pages.
        if (f is null)
        {
            grid!.DataSource = null;
            pager?.SetClientPageInfo(1, 0, pager.PageSize);
            return;
        }
        var pSize = pager!.PageSize;
        // tp receives the total page count, which is passed to the pager below.
        var slice = ClientPagedTable.Slice(f, gpage, pSize, out _, out var tp);
        grid!.DataSource = slice;
        // These columns survive normalization through its second list, but they are hidden after
        // every bind.
        foreach (DataGridViewColumn c in grid.Columns)
        {
            var dpn = c.DataPropertyName ?? "";
            if (dpn.Equals("ProductCode", StringComparison.OrdinalIgnoreCase)
                || dpn.Equals("ProductName", StringComparison.OrdinalIgnoreCase)
                || dpn.Equals("FinishedProductCode", StringComparison.OrdinalIgnoreCase)
                || dpn.Equals("FinishedProductName", StringComparison.OrdinalIgnoreCase)
                || dpn.Equals("RawMaterialCode", StringComparison.OrdinalIgnoreCase)
                || dpn.Equals("RawMaterialName", StringComparison.OrdinalIgnoreCase)
                || dpn.Equals("CreatedOn", StringComparison.OrdinalIgnoreCase))
            {
                c.Visible = false;
            }
        }
        pager.SetClientPageInfo(gpage, tp, pSize);
    }

    /// <summary>Align with report API: Name, Code, BalanceQty, … Database aliases ItemName / ItemCode.</summary>
    private void NormalizeStockBalanceDataTable(DataTable? table)
    {
        // A null table from a failed conversion is left alone.
        if (table is null)
            return;
        // Renames the alias only when the target name is absent, because renaming onto an existing
        // column name makes DataTable throw.
        if (table.Columns.Contains("ItemName") && !table.Columns.Contains("Name"))
            table.Columns["ItemName"]!.ColumnName = "Name";
        if (table.Columns.Contains("ItemCode") && !table.Columns.Contains("Code"))
            table.Columns["ItemCode"]!.ColumnName = "Code";
        if (table.Columns.Contains("AsOfDate") && !table.Columns.Contains("Date"))
            table.Columns["AsOfDate"]!.ColumnName = "Date";
        var def = stockBalanceColumns;
        if (def is null)
            return;
        var reject = new[]
        {
            "ProductCode", "ProductName", "FinishedProductCode", "FinishedProductName", "RawMaterialCode", "RawMaterialName", "CreatedOn"
        };
        // Walks backwards, so RemoveAt does not shift the indexes still to be visited.
        for (var i = table.Columns.Count - 1; i >= 0; i--)
        {
            var n = table.Columns[i].ColumnName;
            var keep = false;
            foreach (var d in def)
                if (string.Equals(n, d, StringComparison.OrdinalIgnoreCase)) { keep = true; break; }
            // Names in this second list are kept in the table as well; the grid hides them later.
            if (!keep)
                foreach (var r in reject)
                    if (string.Equals(n, r, StringComparison.OrdinalIgnoreCase)) { keep = true; break; }
            if (!keep)
                table.Columns.RemoveAt(i);
        }
        // Moves the defined columns to the front in definition order. Absent ones are skipped, so
        // the ordinals stay contiguous: if Code is missing, Name gets 0 and BalanceQty gets 1.
        var ordinal = 0;
        for (var idx = 0; idx < def.Length; idx++)
        {
            var c = def[idx];
            if (table.Columns.Contains(c))
                table.Columns[c]!.SetOrdinal(ordinal++);
        }
    }

    /// <summary>
    /// Combo entry pairing a category id with its name. ToString supplies the text the combo
    /// displays.
    /// </summary>
    private sealed class CatItem
    {
        public int Id { get; init; }
        public string Name { get; init; } = "";

        public override string ToString() => Name;
    }
}
