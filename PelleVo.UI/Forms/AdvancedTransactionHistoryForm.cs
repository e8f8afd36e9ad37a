/*
 * Shows a per-day, per-product stock movement report from the API, and lets the user page, search,
 * export and print it. When the form loads, the product picker is filled first and the report is
 * fetched next. The Load button fetches the report again with the current period and product
 * selection. The response rows become a DataTable held in _all. Every page change, page-size
 * change and debounced search filters that table again and slices it into the grid through BindG.
 * Each binding then runs FormatGridColumns to set headers, widths and alignment.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

public sealed class AdvancedTransactionHistoryForm : Form
{
    private readonly DorreViaApiClient _api;
    private readonly ReportPeriodToolbar _period = new();
    private readonly SearchableProductMultiSelect _products = new() { Width = 280, Height = 42, Margin = new Padding(0, 0, 0, 0) };
    private readonly RoundInfoButton _btnInfo = new() { Margin = new Padding(8, 6, 0, 0) };
    private readonly TextBox _txtReportSearch = new() { BorderStyle = BorderStyle.FixedSingle, Width = 280, Height = 34 };
    private readonly DataGridView _grid = new() { Dock = DockStyle.Fill, ReadOnly = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None, AllowUserToResizeColumns = true };
    private readonly GridPaginationBar _pager = new() { Dock = DockStyle.Fill };
    private readonly Label _lblT;
    private readonly Label _lblP;
    /// <summary>
    /// The full, unfiltered report table; null means there is nothing to show, and BindG then
    /// clears the grid.
    /// </summary>
    private DataTable? _all;
    /// <summary>
    /// The 1-based page shown in the grid; it goes back to 1 whenever the search text, the page
    /// size or the loaded data changes, so each new view starts at its first page.
    /// </summary>
    private int _gpage = 1;
    /// <summary>
    /// Help lines for the info button; they start as the built-in defaults and are replaced only
    /// when a response carries a non-empty instructions list.
    /// </summary>
    private string[] _instructions = Array.Empty<string>();

    public AdvancedTransactionHistoryForm(DorreViaApiClient api)
    {
        _api = api;
        Tag = "ReadOnlyDataOnly";
        Text = "Advanced Transaction History";
        Width = 1280;
        Height = 760;

        (_lblT, _lblP) = ReportFormUtil.CreateReportHeadingLabels();
        var titleRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowOnly,
            WrapContents = false,
            FlowDirection = FlowDirection.LeftToRight,
            Padding = new Padding(0, 2, 0, 4),
            MinimumSize = new Size(0, 34)
        };
        _lblT.AutoSize = true;
        _lblT.Dock = DockStyle.None;
        _lblT.Margin = new Padding(0, 4, 8, 0);
        ToolTip tip = new();
        tip.SetToolTip(_btnInfo, "How columns are calculated");
        titleRow.Controls.Add(_lblT);
        titleRow.Controls.Add(_btnInfo);

        var topPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 2, 0, 8) };
        _lblP.Dock = DockStyle.Top;
        _lblP.Height = 30;
        topPanel.Controls.Add(_lblP);
        topPanel.Controls.Add(titleRow);

        var btn = new Button { Text = "Load", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowOnly, Tag = "Primary" };
        var btnCsv = new Button { Text = "Export CSV", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowOnly };
        var btnXlsx = new Button { Text = "Export Excel", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowOnly };
        var btnPrint = new Button { Text = "Print", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowOnly };

        // Column 9 of the period toolbar is auto-sized to hold the products row added at (9, 0);
        // column 11, or a newly added last column, takes the remaining width as a percentage
        // filler.
        _period.Top.ColumnStyles[9] = new ColumnStyle(SizeType.AutoSize);
        if (_period.Top.ColumnStyles.Count > 11)
            _period.Top.ColumnStyles[11] = new ColumnStyle(SizeType.Percent, 100f);
        else
            _period.Top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        var lblProducts = new Label
        {
            Text = "Products",
            AutoSize = true,
            TextAlign = ContentAlignment.MiddleLeft,
            Margin = new Padding(0, 6, 6, 0),
            Padding = Padding.Empty
        };
        _products.Margin = new Padding(0, 0, 0, 0);
        var productsRow = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowOnly,
            WrapContents = false,
            FlowDirection = FlowDirection.LeftToRight,
            Margin = new Padding(12, 2, 0, 0),
            Padding = Padding.Empty
        };
        productsRow.Controls.Add(lblProducts);
        productsRow.Controls.Add(_products);
        _period.Top.Controls.Add(productsRow, 9, 0);

        var searchPanel = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(0, 4, 0, 8) };
        searchPanel.Controls.Add(new Label { Text = "Search", AutoSize = true, Padding = new Padding(0, 6, 8, 0) });
        searchPanel.Controls.Add(_txtReportSearch);
        searchPanel.Controls.AddRange(new Control[] { btn, btnCsv, btnXlsx, btnPrint });

        // Inner layout: a fixed 84 px heading row, the grid filling all remaining height, and a
        // fixed 52 px pager row.
        var tlp = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1 };
        tlp.RowStyles.Add(new RowStyle(SizeType.Absolute, 84f));
        tlp.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        tlp.RowStyles.Add(new RowStyle(SizeType.Absolute, 52f));
        tlp.Controls.Add(topPanel, 0, 0);
        tlp.Controls.Add(_grid, 0, 1);
        tlp.Controls.Add(_pager, 0, 2);
        _grid.ScrollBars = ScrollBars.Both;
        _grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;

        var outer = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1, Padding = new Padding(8) };
        outer.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        outer.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        var header = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1 };
        header.Controls.Add(_period.Top, 0, 0);
        header.Controls.Add(searchPanel, 0, 1);
        outer.Controls.Add(header, 0, 0);
        outer.Controls.Add(tlp, 0, 1);
        Controls.Add(outer);

        // A requested page is stored and bound at once; a page-size change returns to page 1,
        // because the old page number may not exist at the new size.
        _pager.PageRequested += (_, p) => { _gpage = p; BindG(); };
        _pager.PageSizeChanged += (_, _) => { _gpage = 1; BindG(); };

        // Setting DataSource rebuilds the grid's columns, so headers and widths are applied again
        // after every binding rather than once here.
        _grid.DataBindingComplete += (_, _) => FormatGridColumns();
        // Typing filters the table again only after a 380 ms pause, starting from page 1; the
        // helper is disposed when the form closes.
        var searchDeb = new SearchDebounceHelper(_txtReportSearch, () =>
        {
            _gpage = 1;
            BindG();
        }, 380);
        FormClosed += (_, _) => searchDeb.Dispose();
        _btnInfo.Click += (_, _) => ShowInstructions();
        // ConfigureAwait(true) keeps the continuation on the UI thread, because LoadAsync writes
        // to labels and the grid.
        btn.Click += async (_, _) => await LoadAsync().ConfigureAwait(true);
        btnCsv.Click += (_, _) => GridExportHelper.TryExportCsv(this, _grid, "advanced-transaction-history.csv");
        btnXlsx.Click += (_, _) => GridExportHelper.TryExportExcel(this, _grid, "Advanced Transaction History", "advanced-transaction-history.xlsx");
        btnPrint.Click += (_, _) => GridPrintHelper.PrintDataGridView(this, _grid, Text);

        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        ReportFormUtil.ApplyTitleTheme(_lblT, SessionContext.CurrentTheme);
        _period.ApplyFilterMode();
        GridScreenWidthHelper.ApplyMinimumFromControlRow(this, header, outer.Padding);
        GridScreenWidthHelper.ApplyForStandardGridScreen(this, outer.Padding, null, _pager);
        SetDefaultInstructions();

        // The products must be loaded before the report, since LoadAsync reads the picker's
        // selection and stops early if nothing is selected.
        Load += async (_, _) =>
        {
            await LoadProductsAsync().ConfigureAwait(true);
            await LoadAsync().ConfigureAwait(true);
        };
    }

    /// <summary>
    /// Friendly headers are applied first; the switch below then overrides them for known report
    /// fields and leaves every other column's header as the helper set it. For example, a column
    /// bound to StockSoldToCustomer gets the header "Stock Sold to Customer", width 160, minimum
    /// width 160, centred cells and "-" for null values.
    /// </summary>
    private void FormatGridColumns()
    {
        DataGridViewPresentationHelper.ApplyFriendlyHeaders(_grid);
        foreach (DataGridViewColumn col in _grid.Columns)
        {
            var name = col.Name ?? "";
            var prop = col.DataPropertyName ?? "";
            // The SNo column from the data is hidden; the grid's own __grid_sno column is shown in
            // its place at the end of this method.
            if (prop.Equals("SNo", StringComparison.OrdinalIgnoreCase) || name.Equals("SNo", StringComparison.OrdinalIgnoreCase))
            {
                col.Visible = false;
                continue;
            }

            col.HeaderText = prop switch
            {
                "DateTime" => "Date Time",
                "ItemCode" => "Item Code",
                "ItemName" => "Item Name",
                "StockInward" => "Stock Inward",
                "StockSoldToDealer" => "Stock Sold to Dealer",
                "StockSoldToCustomer" => "Stock Sold to Customer",
                "NumberOfInvoices" => "Number of Invoices",
                "TotalStockSold" => "Total Stock Sold",
                "AvailableStock" => "Available Stock",
                _ => col.HeaderText
            };
            col.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            col.Width = prop switch
            {
                "DateTime" => 110,
                "ItemCode" => 100,
                "ItemName" => 220,
                "StockInward" => 110,
                "StockSoldToDealer" => 150,
                "StockSoldToCustomer" => 160,
                "NumberOfInvoices" => 130,
                "TotalStockSold" => 130,
                "AvailableStock" => 130,
                _ => 100
            };
            // The minimum width equals the set width, so the user can widen a column by resizing
            // but cannot narrow it below that width.
            col.MinimumWidth = col.Width;
            if (prop is "StockInward" or "StockSoldToDealer" or "StockSoldToCustomer"
                or "NumberOfInvoices" or "TotalStockSold" or "AvailableStock")
            {
                col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                col.DefaultCellStyle.NullValue = "-";
                // An empty format shows each quantity cell's value as it stands, including the "-"
                // placed by NormalizeDashColumns.
                col.DefaultCellStyle.Format = "";
            }
        }

        // The serial-number column, when present, is moved to the first display position with a
        // fixed width of 52 px.
        if (_grid.Columns.Contains("__grid_sno"))
        {
            var sn = _grid.Columns["__grid_sno"]!;
            sn.Visible = true;
            sn.DisplayIndex = 0;
            sn.MinimumWidth = 52;
            sn.Width = 52;
            sn.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
        }
    }

    /// <summary>
    /// For each of the six quantity columns present in the table, values that mean "none" are
    /// replaced with a plain hyphen, so every such cell shows and is searched the same way. Columns
    /// missing from the table are skipped.
    /// </summary>
    private static void NormalizeDashColumns(DataTable table)
    {
        string[] cols = { "StockInward", "StockSoldToDealer", "StockSoldToCustomer", "NumberOfInvoices", "TotalStockSold", "AvailableStock" };
        foreach (var cn in cols)
        {
            if (!table.Columns.Contains(cn))
                continue;
            foreach (DataRow r in table.Rows)
            {
                var v = r[cn];
                if (v == null || v == DBNull.Value)
                {
                    r[cn] = "-";
                    continue;
                }

                // The value is converted with the invariant culture and trimmed. For example, " –
                // " becomes "–" and is then replaced by "-", while a quantity such as 12 is left
                // as it is.
                var s = Convert.ToString(v, CultureInfo.InvariantCulture)?.Trim() ?? "";
                if (s.Length == 0 || s == "—" || s == "–")
                    r[cn] = "-";
            }
        }
    }

    /// <summary>
    /// Filters _all by the search text, then slices page _gpage at the pager's page size into the
    /// grid. The pager receives the page count that the slice reports.
    /// </summary>
    private void BindG()
    {
        var view = ReportDataFilterHelper.FilterRows(_all, _txtReportSearch.Text);
        if (view is null)
        {
            _grid.DataSource = null;
            // A null view leaves the grid empty, and the pager shows page 1 of 0.
            _pager.SetClientPageInfo(1, 0, _pager.PageSize);
            return;
        }

        var ps = _pager.PageSize;
        _grid.DataSource = ClientPagedTable.Slice(view, _gpage, ps, out var tr, out var tp);
        _pager.SetClientPageInfo(_gpage, tp, ps);
    }

    /// <summary>
    /// Built-in help text, used until a response supplies its own instructions.
    /// </summary>
    private void SetDefaultInstructions()
    {
        _instructions = new[]
        {
            "S.No — Running serial number of rows in the filtered result.",
            "Date Time — Business date of the activity (purchases use stock entry date; sales use invoice date).",
            "Item Code / Item Name — Product master code and name.",
            "Stock Inward — Purchases (Product Stock Entry qty) on that date; (-) if none.",
            "Stock Sold to Dealer / Customer — Invoice line qty by Sale Type on that date; (-) if none.",
            "Number of Invoices — Distinct invoices selling the product that day; (-) if none.",
            "Total Stock Sold — Dealer + Customer sold that day; (-) if none.",
            "Available Stock — Unsold qty in hand as of end of that date = all purchases up to that date minus all sales up to that date."
        };
    }

    private void ShowInstructions()
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("How columns are calculated");
        sb.AppendLine();
        foreach (var line in _instructions)
            sb.AppendLine("• " + line);
        // The message box is owned by this form, and each help line is shown as a bullet.
        MessageBox.Show(this, sb.ToString(), "Advanced Transaction History — help", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Fills the product picker with active products. Any failure is swallowed so that the report
    /// load that follows still runs, and the busy state is always cleared in finally.
    /// </summary>
    private async Task LoadProductsAsync()
    {
        FormBusy.Enter(this, "Loading…", true);
        try
        {
            var entries = await ProductListHelper.LoadActiveAsync(_api).ConfigureAwait(true);
            _products.SetProducts(entries);
        }
        catch
        {
            // Report-specific controls; ignore if lookup fails
        }
        finally
        {
            FormBusy.Exit(this);
        }
    }

    /// <summary>
    /// Fetches the report for the toolbar's date range and the selected products, then updates the
    /// heading labels, the help text and _all. The bearer token is taken from the session on every
    /// call.
    /// </summary>
    private async Task LoadAsync()
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        var q = _period.ToDateQuery();
        // With no product chosen, the method stops before any request is made, shows a prompt and
        // clears the grid.
        if (_products.IsNoneSelected)
        {
            _lblT.Text = "Advanced Transaction History";
            _lblP.Text = "Select at least one product (or All).";
            _all = null;
            BindG();
            return;
        }

        var selectedIds = _products.GetSelectedProductIds();
        // Selected IDs are sent as one comma-separated list, for example 3, 17 and 42 become
        // "3,17,42". An empty ID list adds no productIds parameter, so the request carries no
        // product filter.
        if (selectedIds.Count > 0)
            q["productIds"] = string.Join(",", selectedIds.Select(i => i.ToString(CultureInfo.InvariantCulture)));
        FormBusy.Enter(this, "Loading…", true);
        try
        {
            var r = await _api.GetAsync("/reports/advanced-product-txn-history", query: q).ConfigureAwait(true);
            // On a failed or empty response, the title shows the API message and the grid is
            // cleared.
            if (!r.Success || r.Data is null)
            {
                _lblT.Text = r.Message;
                _lblP.Text = "";
                _all = null;
                BindG();
                return;
            }

            // Each heading field is optional. The title falls back to the form's name, and
            // rowCount falls back to 0 unless it is a JSON number that fits in an int. A rowCount
            // of 125, for example, shows "Rows: 125".
            var d = r.Data.Value;
            _lblT.Text = d.TryGetProperty("report", out var rep) && rep.ValueKind == JsonValueKind.String
                ? rep.GetString() ?? "Advanced Transaction History"
                : "Advanced Transaction History";
            var from = d.TryGetProperty("from", out var fp) ? JsonDisplayHelper.ScalarToDisplayString(fp) : "";
            var to = d.TryGetProperty("to", out var tp) ? JsonDisplayHelper.ScalarToDisplayString(tp) : "";
            var rowCount = d.TryGetProperty("rowCount", out var cnt) && cnt.ValueKind == JsonValueKind.Number && cnt.TryGetInt32(out var n) ? n : 0;
            _lblP.Text = $"Period: {from} → {to}  ·  Rows: {rowCount.ToString(CultureInfo.InvariantCulture)}";

            // Non-string entries and blank strings are skipped; the help text is replaced only
            // when at least one line remains.
            if (d.TryGetProperty("instructions", out var instr) && instr.ValueKind == JsonValueKind.Array)
            {
                var list = new List<string>();
                foreach (var e in instr.EnumerateArray())
                {
                    if (e.ValueKind != JsonValueKind.String)
                        continue;
                    var s = (e.GetString() ?? "").Trim();
                    if (s.Length > 0)
                        list.Add(s);
                }
                if (list.Count > 0)
                    _instructions = list.ToArray();
            }

            // A missing or empty rows array clears the grid the same way a failed request does.
            if (d.TryGetProperty("rows", out var rows) && rows.ValueKind == JsonValueKind.Array && rows.GetArrayLength() > 0)
            {
                _all = JsonGridHelper.JsonArrayToDataTable(rows);
                NormalizeDashColumns(_all);
                // New data always starts at page 1.
                _gpage = 1;
                BindG();
            }
            else
            {
                _all = null;
                BindG();
            }
        }
        finally
        {
            // There is no catch here, so an exception from the request is not handled in this
            // method, but the busy state is still cleared.
            FormBusy.Exit(this);
        }
    }
}
