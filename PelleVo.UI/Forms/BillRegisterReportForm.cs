/*
 * Fetches the bill register for a chosen period and bill type from the API, then shows a heading,
 * summary totals and the returned rows in a paged, read-only grid. LoadCoreAsync runs when the
 * form loads and when Load is clicked. It fills the labels and caches the rows in _all, then
 * Render filters _all by the search text and shows one page of it. Search edits, pager page
 * changes and page-size changes all call Render on the cached rows without a new request. The
 * export buttons pass the whole filtered view along with the grid.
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

/// <summary>Bill register report (<c>/reports/bill-register</c>).</summary>
public sealed class BillRegisterReportForm : Form
{
    private readonly DorreViaApiClient _api;
    /// <summary>
    /// Rows from the last successful load. Set to null after a failed request or a response without
    /// a "rows" array, and Render then shows an empty grid.
    /// </summary>
    private DataTable? _all;
    private readonly TextBox _txtReportSearch;
    private readonly DataGridView _grid;
    private readonly GridPaginationBar _pager;
    /// <summary>
    /// One-based current page. It is set back to 1 on new data, search changes and page-size
    /// changes, so each new result starts at its first page.
    /// </summary>
    private int _gpage = 1;
    private SearchDebounceHelper? _searchDeb;
    private readonly ComboBox _cmbBillType;
    private readonly ReportPeriodToolbar _period;
    private readonly Label _lblT;
    private readonly Label _lblP;
    private readonly Label _lblSum;

    public BillRegisterReportForm(DorreViaApiClient api)
    {
        _api = api;
        Tag = "ReadOnlyDataOnly";
        Text = "Report — Bill register";
        Width = 1100;
        Height = 660;

        _period = new ReportPeriodToolbar();
        _txtReportSearch = new TextBox { BorderStyle = BorderStyle.FixedSingle, Width = 320, Height = 34 };
        _cmbBillType = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 210 };
        // The order of these items matters because BillTypeQuery maps index 1 to CUSTOMER and
        // index 2 to DEALER.
        _cmbBillType.Items.AddRange(new object[] { "All bills", "Customer bills only", "Dealer bills only" });
        _cmbBillType.SelectedIndex = 0;
        _grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells
        };
        _pager = new GridPaginationBar { Dock = DockStyle.Fill };
        (_lblT, _lblP) = ReportFormUtil.CreateReportHeadingLabels();
        _lblSum = new Label
        {
            AutoSize = true,
            TextAlign = ContentAlignment.MiddleLeft,
            Tag = "Welcome",
            MaximumSize = new Size(2200, 0)
        };
        var heading = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            Padding = new Padding(0, 2, 0, 8)
        };
        _lblT.AutoSize = true;
        _lblP.AutoSize = true;
        heading.Controls.Add(_lblT);
        heading.Controls.Add(_lblP);
        heading.Controls.Add(_lblSum);

        _pager.PageRequested += (_, p) =>
        {
            _gpage = p;
            Render();
        };
        _pager.PageSizeChanged += (_, _) =>
        {
            _gpage = 1;
            Render();
        };
        // Fires after every DataSource assignment in Render, so headers and money formatting are
        // applied again on each page change. The Contains check is needed because the columns come
        // from whatever keys the JSON rows carry.
        _grid.DataBindingComplete += (_, _) =>
        {
            DataGridViewPresentationHelper.ApplyFriendlyHeaders(_grid);
            foreach (string c in new[] { "TotalBillAmount", "PaidAmount", "BalanceAmount" })
            {
                if (_grid.Columns.Contains(c))
                {
                    // N2 adds group separators and two decimals, so 1234.5 shows as 1,234.50 under
                    // an en-US culture.
                    _grid.Columns[c]!.DefaultCellStyle.Format = "N2";
                    _grid.Columns[c]!.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                }
            }
        };

        var center = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 3,
            ColumnCount = 1
        };
        center.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        center.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        center.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        center.Controls.Add(heading, 0, 0);
        center.Controls.Add(_grid, 0, 1);
        center.Controls.Add(_pager, 0, 2);
        var wrap = new Panel { Dock = DockStyle.Fill };
        wrap.Controls.Add(center);

        var (root, top) = ReportFormUtil.BuildRootWithTop();
        // The top area stacks four rows: the period toolbar, the bill type picker, the search box
        // and the button bar.
        top.RowCount = 4;
        top.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        top.Controls.Add(_period.Top, 0, 0);
        var hb = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
        hb.Controls.Add(new Label { Text = "Bill type", AutoSize = true, Padding = new Padding(0, 6, 8, 0) });
        hb.Controls.Add(_cmbBillType);
        top.Controls.Add(hb, 0, 1);
        var searchRow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
        searchRow.Controls.Add(new Label { Text = "Search", AutoSize = true, Padding = new Padding(0, 6, 8, 0) });
        searchRow.Controls.Add(_txtReportSearch);
        top.Controls.Add(searchRow, 0, 2);
        var load = new Button
        {
            Text = "Load", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Tag = "Primary"
        };
        var exp = new Button { Text = "Export CSV", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var expX = new Button { Text = "Export Excel", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var btnPrint = new Button { Text = "Print", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var btns = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
        btns.Controls.AddRange(new Control[] { load, exp, expX, btnPrint });
        top.Controls.Add(btns, 0, 3);
        root.Controls.Add(top, 0, 0);
        root.Controls.Add(wrap, 0, 1);
        Controls.Add(root);
        // The callback only resets to page 1 and re-renders the cached rows locally. It makes no
        // API call.
        _searchDeb = new SearchDebounceHelper(_txtReportSearch, () =>
        {
            _gpage = 1;
            Render();
        }, 380);
        // The debounce helper is disposed when the form closes.
        FormClosed += (_, _) => _searchDeb?.Dispose();
        load.Click += async (_, _) => await LoadCoreAsync().ConfigureAwait(true);
        exp.Click += (_, _) => GridExportHelper.TryExportCsv(this, _grid, GetView(), "bill-register.csv");
        expX.Click += (_, _) => GridExportHelper.TryExportExcel(this, _grid, GetView(), "Bill register", "bill-register.xlsx");
        btnPrint.Click += (_, _) => GridPrintHelper.PrintDataGridView(this, _grid, Text);
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        ReportFormUtil.ApplyTitleTheme(_lblT, SessionContext.CurrentTheme);
        _period.ApplyFilterMode();
        GridScreenWidthHelper.ApplyMinimumFromControlRow(this, top, root.Padding);
        GridScreenWidthHelper.ApplyForStandardGridScreen(this, root.Padding, null, _pager);
        // Runs the first load when the form opens. ConfigureAwait(true) keeps the label and grid
        // updates after the await on the UI thread.
        Load += async (_, _) => await LoadCoreAsync().ConfigureAwait(true);
    }

    private void Render()
    {
        // Rebuilds the grid from _all each time, so the search text always applies to the full
        // cached set, not just the visible page.
        var view = ReportDataFilterHelper.FilterRows(_all, _txtReportSearch.Text);
        if (view == null)
        {
            // When the filter helper gives null, the grid is cleared and the pager is told page 1
            // of 0 pages.
            _grid.DataSource = null;
            _pager.SetClientPageInfo(1, 0, _pager.PageSize);
            return;
        }
        int ps = _pager.PageSize;
        // Slice supplies the page count pc, which the pager uses to bound its navigation.
        _grid.DataSource = ClientPagedTable.Slice(view, _gpage, ps, out int tc, out int pc);
        _pager.SetClientPageInfo(_gpage, pc, ps);
    }

    private string BillTypeQuery()
    {
        // Any index other than 1 or 2, including -1 when nothing is selected, falls back to ALL.
        switch (_cmbBillType.SelectedIndex)
        {
            case 1:
                return "CUSTOMER";
            case 2:
                return "DEALER";
            default:
                return "ALL";
        }
    }

    private async Task LoadCoreAsync()
    {
        // The token is re-read from the session on every load, so each request uses the current
        // login.
        _api.SetBearerToken(SessionContext.BearerToken);
        // The date filters come from the period toolbar, and partyKind from the bill type picker
        // is added to the same query.
        var q = _period.ToDateQuery();
        q["partyKind"] = BillTypeQuery();
        ApiResponseDto r = await _api.GetAsync("/reports/bill-register", CancellationToken.None, q).ConfigureAwait(true);
        // On failure the API message takes the title's place, the other labels are blanked, and
        // the cached rows are dropped so the grid empties.
        if (!r.Success || r.Data == null)
        {
            _lblT.Text = r.Message;
            _lblP.Text = "";
            _lblSum.Text = "";
            _all = null;
            Render();
            return;
        }
        var data = r.Data.Value;
        // Uses the server's "report" title only when it is a JSON string. Otherwise it keeps the
        // default title.
        _lblT.Text = data.TryGetProperty("report", out var t) && t.ValueKind == JsonValueKind.String
            ? t.GetString() ?? "Bill register"
            : "Bill register";
        // Builds "Period: from → to". A missing bound leaves its side blank.
        _lblP.Text = "Period: " + (data.TryGetProperty("from", out var a) ? JsonDisplayHelper.ScalarToDisplayString(a) : "") +
                     " → " + (data.TryGetProperty("to", out var b2) ? JsonDisplayHelper.ScalarToDisplayString(b2) : "");
        // If billCount is absent, the summary shows 0 bills.
        var count = data.TryGetProperty("billCount", out var c) ? JsonDisplayHelper.ScalarToDisplayString(c) : "0";
        _lblSum.Text =
            $"Bills: {count}  ·  Bill total: {JsonToDec(data, "totalBillAmount"):N2}  ·  Paid: {JsonToDec(data, "totalPaidAmount"):N2}  ·  Balance: {JsonToDec(data, "totalBalanceAmount"):N2}";
        if (data.TryGetProperty("rows", out var rows) && rows.ValueKind == JsonValueKind.Array)
        {
            _all = JsonGridHelper.JsonArrayToDataTable(rows);
            // New data always opens on the first page.
            _gpage = 1;
            Render();
        }
        else
        {
            _all = null;
            Render();
        }
    }

    /// <summary>
    /// Reads a money total from the response. A missing property gives 0. A JSON number that fits a
    /// decimal is used as is. Anything else is parsed as invariant text with NumberStyles.Any, so
    /// the string "1,250.75" gives 1250.75, and text that cannot be parsed gives 0.
    /// </summary>
    internal static decimal JsonToDec(JsonElement data, string name)
    {
        if (!data.TryGetProperty(name, out var n))
        {
            return 0m;
        }
        if (n.ValueKind == JsonValueKind.Number && n.TryGetDecimal(out var d))
        {
            return d;
        }
        return !decimal.TryParse(n.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var p) ? 0m : p;
    }

    /// <summary>
    /// Returns the whole filtered table, not just the current page. This is what the CSV and Excel
    /// exports receive.
    /// </summary>
    private DataTable? GetView() => ReportDataFilterHelper.FilterRows(_all, _txtReportSearch.Text);
}
