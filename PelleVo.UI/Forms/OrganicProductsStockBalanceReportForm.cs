/*
 * A Windows Forms report screen that fetches an organic-products stock balance from the API for
 * one as-of date, with optional category, product-name and zero-balance filters, then searches and
 * pages the returned rows locally. When the form loads it fills the category dropdown first and
 * then runs the report; the Load button reruns it. RunAsync stores the full result in _all and
 * fills the heading labels. ApplyClientLocal builds the visible page from _all, the search text
 * and _gpage, and runs again whenever the pager or the search box changes, with no new request.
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

public sealed class OrganicProductsStockBalanceReportForm : Form
{
    private readonly DorreViaApiClient _api;
    /// <summary>
    /// Full, unfiltered result of the last report run. It is null when the call failed or the
    /// response had no rows array, and ApplyClientLocal then clears the grid.
    /// </summary>
    private DataTable? _all;
    private readonly TextBox txtReportSearch;
    private readonly DataGridView grid;
    private readonly GridPaginationBar pager;
    private readonly Label lblT;
    private readonly Label lblP;
    /// <summary>
    /// One-based page number for local paging. It is reset to 1 whenever the data, the page size or
    /// the search text changes, so it never points past the end of a smaller result.
    /// </summary>
    private int _gpage = 1;
    /// <summary>
    /// Dropdown entry. ToString returns Name so the ComboBox shows it. Id 0 is the "all" entry and
    /// is never sent as a filter.
    /// </summary>
    private sealed class CatItem
    {
        public int Id { get; init; }
        public string Name { get; init; } = "";
        public override string ToString() => Name;
    }

    private readonly SearchDebounceHelper? _searchDeb;
    private readonly ComboBox cmbCat;
    private readonly PasteableDateField dtAsOf;
    private readonly CheckBox chkZero;
    private readonly TextBox txtName;

    public OrganicProductsStockBalanceReportForm(DorreViaApiClient api)
    {
        _api = api;
        Tag = "ReadOnlyDataOnly";
        Text = "Report — Organic products stock balance";
        Width = 1200;
        Height = 720;
        dtAsOf = DatePickerHelper.CreateDatePicker(IstTimeHelper.Today);
        cmbCat = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
        // Placeholder so the dropdown has a valid selection before categories arrive.
        // LoadCategoriesAsync rebuilds the list around it.
        cmbCat.Items.Add(new CatItem { Id = 0, Name = "(All categories)" });
        cmbCat.SelectedIndex = 0;
        txtName = new TextBox { BorderStyle = BorderStyle.FixedSingle, Width = 220, Height = 34 };
        chkZero = new CheckBox { Text = "Include zero balance", AutoSize = true, Padding = new Padding(8, 6, 0, 0) };
        txtReportSearch = new TextBox { BorderStyle = BorderStyle.FixedSingle, Width = 280, Height = 34 };
        (lblT, lblP) = ReportFormUtil.CreateReportHeadingLabels();
        var lblHelp = ReportFormUtil.CreateStockQtyHelpLabel();

        grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells };
        pager = new GridPaginationBar { Dock = DockStyle.Fill };
        var head = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 2, 0, 8) };
        head.Controls.Add(lblT);
        head.Controls.Add(lblP);
        head.Controls.Add(lblHelp);
        _all = null;
        _gpage = 1;
        // Changing the page only re-slices the cached table and does not call the API.
        pager.PageRequested += (_, p) =>
        {
            _gpage = p;
            ApplyClientLocal();
        };
        pager.PageSizeChanged += (_, _) =>
        {
            _gpage = 1;
            ApplyClientLocal();
        };
        // Runs after every bind. A second DataBindingComplete handler, added further down, also
        // runs and hides serial-number columns.
        grid.DataBindingComplete += (_, _) =>
        {
            DataGridViewPresentationHelper.ApplyFriendlyHeaders(grid);
            ReportFormUtil.ApplyStockQtyColumnHelp(grid);
        };

        var btn = new Button { Text = "Load", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Tag = "Primary" };
        var b2 = new Button { Text = "Export CSV", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var bEx = new Button { Text = "Export Excel", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var b3 = new Button { Text = "Print", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var flowFilter = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(0, 4, 0, 4) };
        flowFilter.Controls.Add(new Label { Text = "As of", AutoSize = true, Padding = new Padding(0, 8, 6, 0) });
        flowFilter.Controls.Add(dtAsOf);
        flowFilter.Controls.Add(new Label { Text = "Category", AutoSize = true, Padding = new Padding(12, 8, 6, 0) });
        flowFilter.Controls.Add(cmbCat);
        flowFilter.Controls.Add(new Label { Text = "Product name", AutoSize = true, Padding = new Padding(12, 8, 6, 0) });
        flowFilter.Controls.Add(txtName);
        flowFilter.Controls.Add(chkZero);
        var flowActions = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            Padding = new Padding(0, 4, 0, 8)
        };
        flowActions.Controls.Add(new Label { Text = "Search", AutoSize = true, Padding = new Padding(0, 6, 8, 0) });
        flowActions.Controls.Add(txtReportSearch);
        flowActions.Controls.AddRange(new Control[] { btn, b2, bEx, b3 });
        var bottom = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3
        };
        // Rows are a fixed 132-pixel heading area, the grid taking all remaining height, and a
        // fixed 52-pixel pager strip.
        bottom.RowStyles.Add(new RowStyle(SizeType.Absolute, 132));
        bottom.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        bottom.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        bottom.Controls.Add(head, 0, 0);
        bottom.Controls.Add(grid, 0, 1);
        bottom.Controls.Add(pager, 0, 2);

        var topStack = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Padding = new Padding(8)
        };
        topStack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        topStack.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        var filters = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 1
        };
        filters.Controls.Add(flowFilter, 0, 0);
        filters.Controls.Add(flowActions, 0, 1);
        topStack.Controls.Add(filters, 0, 0);
        topStack.Controls.Add(bottom, 0, 1);
        Controls.Add(topStack);

        // Debounced search (delay argument 380) filters only the cached rows, so typing never
        // triggers a request; each pass restarts at page 1.
        _searchDeb = new SearchDebounceHelper(txtReportSearch, () =>
        {
            _gpage = 1;
            ApplyClientLocal();
        }, 380);
        FormClosed += (_, _) => _searchDeb.Dispose();

        btn.Click += async (_, _) => await RunAsync();
        b2.Click += (_, _) => GridExportHelper.TryExportCsv(this, grid, "organic-products-stock-balance.csv");
        bEx.Click += (_, _) => GridExportHelper.TryExportExcel(this, grid, "Organic products stock balance", "organic-products-stock-balance.xlsx");
        b3.Click += (_, _) => GridPrintHelper.PrintDataGridView(this, grid, Text);
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        // Hides serial-number columns. A column matches if its Name is exactly "__grid_sno"
        // (case-sensitive), or if its Name or DataPropertyName is "SerialNumber" in any letter
        // case.
        grid.DataBindingComplete += (_, _) =>
        {
            foreach (DataGridViewColumn col in grid.Columns)
            {
                var cn = col.Name ?? "";
                var dp = col.DataPropertyName ?? "";
                if (cn.Equals("__grid_sno", StringComparison.Ordinal)
                    || dp.Equals("SerialNumber", StringComparison.OrdinalIgnoreCase)
                    || cn.Equals("SerialNumber", StringComparison.OrdinalIgnoreCase))
                {
                    col.Visible = false;
                }
            }
        };
        ReportFormUtil.ApplyTitleTheme(lblT, SessionContext.CurrentTheme);
        GridScreenWidthHelper.ApplyForStandardGridScreen(this, topStack.Padding, null, pager);
        // Categories are awaited before the first run. Because LoadCategoriesAsync resets the
        // selection to index 0, the first report always uses all categories.
        Load += async (_, _) =>
        {
            await LoadCategoriesAsync();
            await RunAsync();
        };
    }

    private void ApplyClientLocal()
    {
        // The search text filters the cached table. A null view clears the grid and tells the
        // pager it is on page 1 of 0.
        var view = ReportDataFilterHelper.FilterRows(_all, txtReportSearch.Text);
        if (view is null)
        {
            grid.DataSource = null;
            pager.SetClientPageInfo(1, 0, pager.PageSize);
            return;
        }

        var ps = pager.PageSize;
        // Slice returns only the current page and gives the total page count in tp. The pager is
        // then synced to the same page, total and size.
        grid.DataSource = ClientPagedTable.Slice(view, _gpage, ps, out _, out var tp);
        pager.SetClientPageInfo(_gpage, tp, ps);
    }

    private async Task LoadCategoriesAsync()
    {
        try
        {
            // The session token is reapplied on every call so the request uses the current token.
            _api.SetBearerToken(SessionContext.BearerToken);
            // Requests a page size of 500, so the dropdown shows at most what the server returns
            // for that size.
            var resp = await _api.GetAsync("/masters/categories", default, new Dictionary<string, string> { ["pageSize"] = "500" }).ConfigureAwait(true);
            // The list is cleared and the placeholder re-added first, so a repeated load does not
            // duplicate entries.
            cmbCat.Items.Clear();
            cmbCat.Items.Add(new CatItem { Id = 0, Name = "(All categories)" });
            if (resp.Success && resp.Data is { } d)
            {
                JsonElement items = default;
                // Accepts the list under either "items" or "rows". If neither is an array, only
                // the placeholder remains.
                if (d.TryGetProperty("items", out var it) && it.ValueKind == JsonValueKind.Array)
                    items = it;
                else if (d.TryGetProperty("rows", out var rw) && rw.ValueKind == JsonValueKind.Array)
                    items = rw;
                if (items.ValueKind == JsonValueKind.Array)
                {
                    foreach (var el in items.EnumerateArray())
                    {
                        var id = 0;
                        if (el.TryGetProperty("CategoryId", out var cidp))
                        {
                            // CategoryId may be a JSON number or a numeric string; anything else
                            // gives 0.
                            id = cidp.ValueKind == JsonValueKind.Number ? cidp.GetInt32() : int.TryParse(cidp.ToString(), out var p) ? p : 0;
                        }
                        var name = "";
                        if (el.TryGetProperty("CategoryName", out var nameProp) && nameProp.ValueKind == JsonValueKind.String)
                        {
                            name = nameProp.GetString() ?? "";
                        }
                        // Entries with a non-positive id or an empty name are skipped. For
                        // example, {"CategoryId":"7","CategoryName":"Grains"} is added with Id 7,
                        // while an entry with CategoryId 0 is dropped.
                        if (id > 0 && name.Length > 0)
                            cmbCat.Items.Add(new CatItem { Id = id, Name = name });
                    }
                }
            }

            // After the rebuild, the selection goes back to the placeholder.
            cmbCat.SelectedIndex = 0;
        }
        catch
        {
            // leave (All) only
        }
    }

    private async Task RunAsync()
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        // Invariant culture keeps the date as ISO year-month-day digits whatever the user's locale
        // is.
        var asOf = dtAsOf.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // The same date is sent as both asOf and to. includeZero is sent as "1" or "0".
        var q = new Dictionary<string, string>
        {
            ["asOf"] = asOf,
            ["to"] = asOf,
            ["includeZero"] = chkZero.Checked ? "1" : "0"
        };
        var nm = txtName.Text.Trim();
        // The name filter is sent only when it is non-empty after trimming.
        if (nm.Length > 0) q["q"] = nm;
        // categoryId is sent only for a real category; the placeholder's Id 0 means no filter.
        if (cmbCat.SelectedItem is CatItem c && c.Id > 0)
            q["categoryId"] = c.Id.ToString(CultureInfo.InvariantCulture);
        var resp = await _api.GetAsync("/reports/organic-products-stock", default, q).ConfigureAwait(true);
        // On failure the server message replaces the title, the summary is cleared and the cached
        // rows are dropped, so the grid empties.
        if (!resp.Success || resp.Data is not { } d)
        {
            lblT.Text = resp.Message;
            lblP.Text = "";
            _all = null;
            ApplyClientLocal();
            return;
        }

        // Falls back to a fixed title when "report" is missing or is not a string.
        var title = d.TryGetProperty("report", out var r1) && r1.ValueKind == JsonValueKind.String ? r1.GetString() ?? "Organic products stock balance" : "Organic products stock balance";
        lblT.Text = title;
        // rowCount and the two totals come from the server, not from the rows array, and default
        // to 0 when missing or not numbers.
        var rowCount = d.TryGetProperty("rowCount", out var rc1) && rc1.ValueKind == JsonValueKind.Number ? rc1.GetInt32() : 0;
        var totalQty = d.TryGetProperty("totalBalanceQty", out var tb) && tb.ValueKind == JsonValueKind.Number ? tb.GetDouble() : 0.0;
        var totalVal = d.TryGetProperty("totalStockValue", out var tv) && tv.ValueKind == JsonValueKind.Number ? tv.GetDouble() : 0.0;
        // Quantity shows up to four decimals without trailing zeros, so 12.5 stays "12.5" and
        // 3.14159 becomes "3.1416". Value always has two decimals, so 1234.5 becomes "1234.50".
        lblP.Text = "As of " + asOf + " · " + rowCount.ToString() + " product(s) · Stock on selected date " + totalQty.ToString("0.####", CultureInfo.InvariantCulture) + " · Stock value " + totalVal.ToString("0.00", CultureInfo.InvariantCulture);

        // The rows array becomes the new cache and paging restarts at page 1.
        if (d.TryGetProperty("rows", out var rows) && rows.ValueKind == JsonValueKind.Array)
        {
            _all = JsonGridHelper.JsonArrayToDataTable(rows);
            _gpage = 1;
            ApplyClientLocal();
        }
        else
        {
            // With no rows array the grid is cleared, but the summary labels set above stay.
            _all = null;
            ApplyClientLocal();
        }
    }
}
