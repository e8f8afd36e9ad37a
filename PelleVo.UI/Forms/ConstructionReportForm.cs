/*
 * Fetches one construction report from an API route, filtered by a period and optionally a
 * project, and shows it as heading labels, either a summary line or a profit-and-loss panel, and a
 * searchable grid paged on the client. The constructor builds the controls and wires their events.
 * On form load, the project lookups are awaited before the first LoadAsync. LoadAsync replaces
 * _all with the returned rows. BindReportPage then filters _all by the search text and binds only
 * the page at _gpage, so paging and searching never call the API again. Whether the route contains
 * "transport" decides if the project filter and project column exist at all.
 */
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace PelleVo.UI.Forms;

/// <summary>Generic construction report (route + optional export params).</summary>
public sealed class ConstructionReportForm : Form
{
    private readonly DorreViaApiClient _api;
    private readonly string _title;
    private readonly string _route;
    private readonly string _exportStem;
    private readonly string _excelSheet;
    /// <summary>
    /// JSON property names read from the response and shown in _lblSum. Keys missing from a
    /// response are skipped.
    /// </summary>
    private readonly string[] _summaryKeys;
    private readonly Label _lblT, _lblP, _lblSum, _lblIncome, _lblExpense, _lblFormula, _lblNet;
    private readonly FlowLayoutPanel _pnlPl;
    /// <summary>
    /// Every row from the last successful load, unfiltered. It is null after a failed call or an
    /// empty or missing "rows" array, and BindReportPage then clears the grid.
    /// </summary>
    private DataTable? _all;
    private readonly TextBox _txtReportSearch;
    private readonly DataGridView _grid;
    private readonly GridPaginationBar _pager;
    /// <summary>
    /// One-based page into the filtered rows. It is reset to 1 on new data, a new search or a page
    /// size change.
    /// </summary>
    private int _gpage = 1;
    /// <summary>
    /// True when the route contains "transport" in any letter case. It hides the project combo,
    /// skips the project lookup and query parameter, and hides the ProjectName column.
    /// </summary>
    private readonly bool _isTransport;
    private readonly SearchDebounceHelper _searchDeb;
    private readonly ComboBox _cmbProject;
    private readonly ReportPeriodToolbar _period;

    public ConstructionReportForm(
        DorreViaApiClient api,
        string title,
        string route,
        string exportStem,
        string excelSheet,
        params string[] summaryKeys)
    {
        _api = api;
        _title = title;
        _route = route;
        _exportStem = exportStem;
        _excelSheet = excelSheet;
        // Calling with no summary keys makes the summary line show only rowCount.
        _summaryKeys = summaryKeys.Length == 0 ? new[] { "rowCount" } : summaryKeys;
        Tag = "ReadOnlyDataOnly";
        Text = "Report — " + title;
        Width = 1200;
        Height = 680;

        _period = new ReportPeriodToolbar();
        _isTransport = _route.Contains("transport", StringComparison.OrdinalIgnoreCase);
        _cmbProject = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 260,
            Visible = !_isTransport,
        };
        // Placeholder with id 0, so the first selection means no project filter. LoadAsync sends
        // projectId only when the id is above 0.
        _cmbProject.Items.Add(new ConstructionIdName(0, "All projects", 0));
        _cmbProject.SelectedIndex = 0;

        _grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells,
        };

        _pager = new GridPaginationBar { Dock = DockStyle.Fill };
        // Changing page rebinds from _all in memory and does not refetch.
        _pager.PageRequested += (_, p) =>
        {
            _gpage = p;
            BindReportPage();
        };
        // Back to page 1, because the old page number may not exist at the new page size.
        _pager.PageSizeChanged += (_, _) =>
        {
            _gpage = 1;
            BindReportPage();
        };
        // Runs after every bind, because each new page slice brings fresh columns that must be
        // hidden again.
        _grid.DataBindingComplete += (_, _) =>
        {
            DataGridViewPresentationHelper.ApplyFriendlyHeaders(_grid);
            DataGridViewPresentationHelper.HideTechnicalColumns(_grid);
            foreach (DataGridViewColumn c in _grid.Columns)
            {
                if (DataGridViewPresentationHelper.IsSerialColumn(c))
                    continue;
                // Falls back to the column name when there is no data property name.
                var prop = string.IsNullOrEmpty(c.DataPropertyName) ? c.Name : c.DataPropertyName;
                if (string.IsNullOrEmpty(prop))
                    continue;
                // The "Id" suffix is matched case-sensitively. "projectId" is hidden, but a column
                // such as "Paid" stays visible.
                if (prop.Equals("lines", StringComparison.OrdinalIgnoreCase)
                    || prop.EndsWith("Id", StringComparison.Ordinal))
                {
                    c.Visible = false;
                    continue;
                }
                if (_isTransport && prop.Equals("ProjectName", StringComparison.OrdinalIgnoreCase))
                    c.Visible = false;
            }
        };
        _grid.CellFormatting += ReportGridCellFormatting;

        _txtReportSearch = new TextBox { BorderStyle = BorderStyle.FixedSingle, Width = 320, Height = 34 };
        // Search text is not applied on every keystroke. It goes through the debounce helper, with
        // 380 as its delay argument, into RebuildReportFilteredPage.
        _searchDeb = new SearchDebounceHelper(_txtReportSearch, RebuildReportFilteredPage, 380);
        // The debounce helper is disposed with the form, so its callback cannot touch the disposed
        // controls.
        FormClosed += (_, _) => _searchDeb.Dispose();

        var (lblT, lblP) = ReportFormUtil.CreateReportHeadingLabels();
        _lblT = lblT;
        _lblP = lblP;
        _lblSum = new Label { AutoSize = true, Tag = "Welcome", MaximumSize = new System.Drawing.Size(2200, 0) };
        _lblIncome = new Label
        {
            AutoSize = true,
            Font = new System.Drawing.Font("Segoe UI", 11f, System.Drawing.FontStyle.Bold),
            ForeColor = System.Drawing.Color.FromArgb(0, 128, 80),
        };
        _lblExpense = new Label
        {
            AutoSize = true,
            Font = new System.Drawing.Font("Segoe UI", 11f, System.Drawing.FontStyle.Bold),
            ForeColor = System.Drawing.Color.FromArgb(192, 57, 43),
        };
        _lblFormula = new Label
        {
            AutoSize = true,
            Font = new System.Drawing.Font("Segoe UI", 10f, System.Drawing.FontStyle.Regular),
            ForeColor = System.Drawing.Color.FromArgb(100, 110, 130),
        };
        _lblNet = new Label
        {
            AutoSize = true,
            Font = new System.Drawing.Font("Segoe UI", 13f, System.Drawing.FontStyle.Bold),
        };
        // Hidden until a profit-and-loss or transport route loads. It then replaces _lblSum.
        _pnlPl = new FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = true,
            Visible = false,
            Padding = new Padding(0, 6, 0, 4),
        };
        // The order income, "minus", expense, net makes the panel read as one equation.
        _pnlPl.Controls.AddRange(new Control[] { _lblIncome, _lblFormula, _lblExpense, _lblNet });
        var header = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            Padding = new Padding(0, 2, 0, 8),
        };
        header.Controls.Add(_lblT);
        header.Controls.Add(_lblP);
        header.Controls.Add(_pnlPl);
        header.Controls.Add(_lblSum);
        var mid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 3,
            ColumnCount = 1,
        };
        // Fixed height for the header, the grid takes the remaining space, and a fixed strip holds
        // the pager.
        mid.RowStyles.Add(new RowStyle(SizeType.Absolute, 128f));
        mid.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        mid.RowStyles.Add(new RowStyle(SizeType.Absolute, 52f));
        mid.Controls.Add(header, 0, 0);
        mid.Controls.Add(_grid, 0, 1);
        mid.Controls.Add(_pager, 0, 2);
        var midWrap = new Panel { Dock = DockStyle.Fill };
        midWrap.Controls.Add(mid);
        var (root, top) = ReportFormUtil.BuildRootWithTop();
        top.RowCount = 3;
        top.Controls.Add(_period.Top, 0, 0);
        var searchRow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
        searchRow.Controls.Add(new Label { Text = "Search", AutoSize = true, Padding = new Padding(0, 6, 8, 0) });
        searchRow.Controls.Add(_txtReportSearch);
        // Project controls are added only for non-transport routes, matching the query built in
        // LoadAsync.
        if (!_isTransport)
        {
            searchRow.Controls.Add(new Label { Text = "Project", AutoSize = true, Padding = new Padding(16, 6, 8, 0) });
            searchRow.Controls.Add(_cmbProject);
        }
        top.Controls.Add(searchRow, 0, 1);
        var bLoad = new Button { Text = "Load", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowOnly, Tag = "Primary" };
        // Refetches using the current period and project selection.
        bLoad.Click += async (_, _) => await LoadAsync();
        var bCsv = new Button { Text = "Export CSV", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowOnly };
        // After BindReportPage, _grid is bound only to the current page slice, not to all of _all.
        bCsv.Click += (_, _) => GridExportHelper.TryExportCsv(this, _grid, _exportStem + ".csv");
        var bXlsx = new Button { Text = "Export Excel", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowOnly };
        bXlsx.Click += (_, _) => GridExportHelper.TryExportExcel(this, _grid, _excelSheet, _exportStem + ".xlsx");
        var bPrint = new Button { Text = "Print", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowOnly };
        bPrint.Click += (_, _) => GridPrintHelper.PrintDataGridView(this, _grid, this.Text);
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
        actions.Controls.AddRange(new Control[] { bLoad, bCsv, bXlsx, bPrint });
        top.Controls.Add(actions, 0, 2);
        root.Controls.Add(top, 0, 0);
        root.Controls.Add(midWrap, 0, 1);
        Controls.Add(root);
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        ReportFormUtil.ApplyTitleTheme(_lblT, SessionContext.CurrentTheme);
        _period.ApplyFilterMode();
        GridScreenWidthHelper.ApplyMinimumFromControlRow(this, top, root.Padding);
        GridScreenWidthHelper.ApplyForStandardGridScreen(this, root.Padding, null, _pager);
        // The lookups are awaited first, so the project combo is filled before the first fetch
        // reads its selection.
        Load += async (_, _) =>
        {
            await LoadConstructionLookupsAsync();
            await LoadAsync();
        };
    }

    /// <summary>
    /// Colours ProfitLoss and netAmount cells by the sign of their amount, and Result cells by the
    /// words "Profit" and "Loss". Both are drawn bold.
    /// </summary>
    private void ReportGridCellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
    {
        // Header cells arrive with negative indices and are left alone.
        if (e.RowIndex < 0 || e.ColumnIndex < 0)
            return;
        var name = _grid.Columns[e.ColumnIndex].Name;
        if (name.Equals("ProfitLoss", StringComparison.OrdinalIgnoreCase)
            || name.Equals("netAmount", StringComparison.OrdinalIgnoreCase))
        {
            // Tries the invariant culture first, then the current culture, so both "1234.50" and a
            // locally formatted amount parse. NumberStyles.Any also accepts separators and
            // currency signs. A value that fails both keeps the default style.
            if (decimal.TryParse(Convert.ToString(e.Value, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out var amount)
                || decimal.TryParse(Convert.ToString(e.Value), NumberStyles.Any, CultureInfo.CurrentCulture, out amount))
            {
                e.CellStyle.ForeColor = amount > 0
                    ? Color.FromArgb(0, 128, 80)
                    : amount < 0
                        ? Color.FromArgb(192, 57, 43)
                        : Color.Gray;
                e.CellStyle.Font = new Font(_grid.Font, FontStyle.Bold);
            }
        }
        else if (name.Equals("Result", StringComparison.OrdinalIgnoreCase))
        {
            // A Result text other than Profit or Loss keeps the default colour but is still bold.
            var text = Convert.ToString(e.Value) ?? "";
            if (text.Equals("Profit", StringComparison.OrdinalIgnoreCase))
                e.CellStyle.ForeColor = Color.FromArgb(0, 128, 80);
            else if (text.Equals("Loss", StringComparison.OrdinalIgnoreCase))
                e.CellStyle.ForeColor = Color.FromArgb(192, 57, 43);
            e.CellStyle.Font = new Font(_grid.Font, FontStyle.Bold);
        }
    }

    /// <summary>
    /// Fills the project combo, with "All projects" passed as the all-items text. Transport reports
    /// have no project filter, so nothing is loaded for them.
    /// </summary>
    private async Task LoadConstructionLookupsAsync()
    {
        if (_isTransport)
            return;
        var lk = await ConstructionLookupsHelper.LoadAsync(_api);
        ConstructionLookupsHelper.FillCombo(_cmbProject, lk.Projects, true, "All projects");
    }

    private async Task LoadAsync()
    {
        // The token is taken from the session before each request, so a token renewed since the
        // form opened is used.
        _api.SetBearerToken(SessionContext.BearerToken);
        var q = _period.ToDateQuery();
        if (!_isTransport)
        {
            var projectId = ConstructionLookupsHelper.SelectedId(_cmbProject);
            if (projectId > 0) q["projectId"] = projectId.ToString(CultureInfo.InvariantCulture);
        }
        var r = await _api.GetAsync(_route, query: q);
        // On failure, the API message takes the place of the title, the other labels are cleared
        // and the grid is emptied through BindReportPage.
        if (!r.Success || !r.Data.HasValue)
        {
            _lblT.Text = r.Message;
            _lblP.Text = "";
            _lblSum.Text = "";
            _pnlPl.Visible = false;
            _all = null;
            BindReportPage();
            return;
        }

        var el = r.Data.Value;
        // Uses the report name from the response only when it is a JSON string. A missing or JSON
        // null "report" falls back to the title passed in.
        _lblT.Text = el.TryGetPropertyInsensitive("report", out var rep) && rep.ValueKind == JsonValueKind.String
            ? rep.GetString() ?? _title
            : _title;
        // A missing "from" or "to" leaves that side blank, e.g. "Period:  → " when both are
        // absent.
        _lblP.Text = "Period: "
            + (el.TryGetPropertyInsensitive("from", out var f) ? JsonDisplayHelper.ScalarToDisplayString(f) : "")
            + " → "
            + (el.TryGetPropertyInsensitive("to", out var t) ? JsonDisplayHelper.ScalarToDisplayString(t) : "");
        var parts = new List<string>();
        // Each part pairs a friendly column name with its value, and the parts are joined with "
        // |  " in the order of _summaryKeys.
        foreach (var key in _summaryKeys)
        {
            if (el.TryGetPropertyInsensitive(key, out var v))
                parts.Add(GridColumnFriendlyNames.Get(key) + ": " + JsonDisplayHelper.ScalarToDisplayString(v));
        }
        _lblSum.Text = string.Join("  |  ", parts);

        // The layout is chosen by route substrings, not by the response. Project P&L and summary
        // routes use income and expense, transport ones use amounts received and purchased.
        var hasPl = _route.Contains("project-pl", StringComparison.OrdinalIgnoreCase)
            || _route.Contains("project-summary", StringComparison.OrdinalIgnoreCase);
        var hasTransP = _route.Contains("transport-pl", StringComparison.OrdinalIgnoreCase)
            || _route.Contains("transport-summary", StringComparison.OrdinalIgnoreCase);
        if (hasPl || hasTransP)
        {
            if (hasPl)
            {
                _lblIncome.Text = "Total income  ₹" + SummaryValue(el, "totalIncome");
                _lblExpense.Text = "Total expense  ₹" + SummaryValue(el, "totalExpense");
                _lblFormula.Text = "  minus  ";
            }
            else
            {
                _lblIncome.Text = "Amount received  ₹" + SummaryValue(el, "totalAmountReceived");
                _lblExpense.Text = "Purchase amount  ₹" + SummaryValue(el, "totalPurchaseAmount");
                _lblFormula.Text = "  minus  ";
            }

            // netAmount wins over profitLoss, and each is read only when it is a JSON number. A
            // string or missing value leaves dNet at 0, which then shows as break even.
            decimal dNet = 0m;
            if (el.TryGetPropertyInsensitive("netAmount", out var ne) && ne.ValueKind == JsonValueKind.Number)
                dNet = ne.GetDecimal();
            else if (el.TryGetPropertyInsensitive("profitLoss", out var neNet) && neNet.ValueKind == JsonValueKind.Number)
                dNet = neNet.GetDecimal();
            // A "result" string sent by the server is shown as it stands. Otherwise the word comes
            // from the sign, e.g. dNet = -250 gives "Loss" and the negative colour.
            var resS = el.TryGetPropertyInsensitive("result", out var resEl) && resEl.ValueKind == JsonValueKind.String
                ? resEl.GetString() ?? ""
                : dNet > 0 ? "Profit" : dNet < 0 ? "Loss" : "Break even";
            // N2 in the current culture gives two decimals with grouping, e.g. 1234.5 becomes
            // "1,234.50" in an English culture.
            _lblNet.Text = resS + "  ₹" + dNet.ToString("N2", CultureInfo.CurrentCulture);
            _lblNet.ForeColor = dNet > 0
                ? Color.FromArgb(0, 128, 80)
                : dNet < 0
                    ? Color.FromArgb(192, 57, 43)
                    : Color.Gray;
            _pnlPl.Visible = true;
            _lblSum.Visible = false;
        }
        else
        {
            _pnlPl.Visible = false;
            _lblSum.Visible = true;
        }

        // An empty array is treated like a missing one. _all becomes null and the grid is cleared.
        if (el.TryGetPropertyInsensitive("rows", out var rows) && rows.ValueKind == JsonValueKind.Array && rows.GetArrayLength() > 0)
        {
            _all = JsonGridHelper.JsonArrayToDataTable(rows);
            // New data always starts at page 1, whatever page was shown before.
            _gpage = 1;
            BindReportPage();
        }
        else
        {
            _all = null;
            BindReportPage();
        }
    }

    /// <summary>
    /// Called by the debounce helper. A new search text starts again at page 1.
    /// </summary>
    private void RebuildReportFilteredPage()
    {
        _gpage = 1;
        BindReportPage();
    }

    /// <summary>
    /// Filters the full table by the search text, then binds only the slice for _gpage and updates
    /// the pager.
    /// </summary>
    private void BindReportPage()
    {
        var filtered = ReportDataFilterHelper.FilterRows(_all, _txtReportSearch.Text);
        // No rows to show: the grid is unbound and the pager is told page 1 of 0 pages.
        if (filtered is null)
        {
            _grid.DataSource = null;
            _pager.SetClientPageInfo(1, 0, _pager.PageSize);
            return;
        }

        var ps = _pager.PageSize;
        // The slice uses the pager's current page size. Its total page count drives the pager.
        var slice = ClientPagedTable.Slice(filtered, _gpage, ps, out var tot, out var tp);
        _grid.DataSource = slice;
        _pager.SetClientPageInfo(_gpage, tp, ps);
    }

    /// <summary>
    /// Returns "0" for a missing key, so the label reads "₹0" rather than being empty.
    /// </summary>
    private static string SummaryValue(JsonElement data, string k)
    {
        return data.TryGetPropertyInsensitive(k, out var x) ? JsonDisplayHelper.ScalarToDisplayString(x) : "0";
    }
}
