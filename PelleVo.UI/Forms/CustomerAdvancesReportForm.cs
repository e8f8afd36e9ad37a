/*
 * Shows a read-only report of customer and dealer advances fetched from the API, narrowed by
 * period, party kind and an open-only flag. LoadAsync builds the query from the toolbar controls,
 * fills the heading labels from the response summary and turns the rows array into a DataTable
 * cached in _all. ApplyGridView filters that cache by the search text and binds one page of it.
 * The pager, the debounced search box and every load all end in ApplyGridView, each first setting
 * or resetting _gpage.
 */
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;
using System.Data;
using System.Text.Json;

namespace PelleVo.UI.Forms;

public sealed class CustomerAdvancesReportForm : Form
{
    /// <summary>
    /// Full unfiltered result of the last load. It is null after a failed load or one with no rows,
    /// and ApplyGridView then shows an empty grid.
    /// </summary>
    private DataTable? _all;
    private readonly TextBox _txtReportSearch;
    private readonly DataGridView _grid;
    private readonly GridPaginationBar _pager;
    /// <summary>
    /// One-based page number. It goes back to 1 whenever the data, search text or page size
    /// changes, so an old page number is not carried into a shorter result.
    /// </summary>
    private int _gpage = 1;
    private readonly SearchDebounceHelper _searchDeb;
    private readonly ComboBox _party;
    private readonly ReportPeriodToolbar _period;
    private readonly CheckBox _chkOpenOnly;
    private readonly Label _lblT;
    private readonly Label _lblP;

    /// <summary>
    /// Reloads happen on form Load, on the Load button and when the open-only box is toggled.
    /// Changing the party combo has no handler, so its value is only read at the next load.
    /// </summary>
    public CustomerAdvancesReportForm(DorreViaApiClient api)
    {
        Tag = "ReadOnlyDataOnly";
        Text = "Report — Customer / dealer advances";
        Width = 1100;
        Height = 680;

        _period = new ReportPeriodToolbar();
        _party = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
        _party.Items.AddRange(["Customer and dealer", "Customer only", "Dealer only"]);
        _party.SelectedIndex = 0;
        _chkOpenOnly = new CheckBox
        {
            Text = "Open advances only",
            AutoSize = true,
            Checked = true,
            Margin = new Padding(12, 8, 0, 0),
            Padding = Padding.Empty
        };

        var (lblT, lblP) = ReportFormUtil.CreateReportHeadingLabels();
        _lblT = lblT;
        _lblP = lblP;

        var topPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 2, 0, 8) };
        topPanel.Controls.Add(_lblT);
        topPanel.Controls.Add(_lblP);

        _txtReportSearch = new TextBox { BorderStyle = BorderStyle.FixedSingle, Width = 320, Height = 34 };

        _grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells };
        _pager = new GridPaginationBar { Dock = DockStyle.Fill };
        // Paging only rebinds from the cached _all and makes no API call.
        _pager.PageRequested += (_, p) =>
        {
            _gpage = p;
            ApplyGridView();
        };
        _pager.PageSizeChanged += (_, __) =>
        {
            _gpage = 1;
            ApplyGridView();
        };
        // DataBindingComplete fires after each DataSource assignment, so hidden id columns,
        // display order and headers are reapplied to every page that is bound.
        _grid.DataBindingComplete += (_, _) =>
        {
            DataGridViewPresentationHelper.ApplyFriendlyHeaders(_grid);
            foreach (DataGridViewColumn c in _grid.Columns)
            {
                var dp = c.DataPropertyName;
                if (!string.IsNullOrEmpty(dp) && (dp == "CustomerId" || dp == "DealerId" || dp == "AdvanceEntryId" ||
                        dp == "SourceInvoiceId" || dp == "BusinessId"))
                {
                    c.Visible = false;
                }
            }

            // When a "__grid_sno" column exists, display indexes start at 1 so it stays first.
            // Columns missing from the result are skipped without using up an index: with the
            // serial column present and no Notes column, PartyKind gets 1, PartyName 2, and so on
            // up to SourceBillNumber at 6.
            var next = _grid.Columns.Contains("__grid_sno") ? 1 : 0;
            foreach (var n in new[] { "PartyKind", "PartyName", "AdvanceDate", "Amount", "RemainingAmount", "SourceBillNumber", "Notes" })
            {
                var col = _grid.Columns[n];
                if (col is not null)
                {
                    col.Visible = true;
                    col.DisplayIndex = next++;
                }
            }

            // These header overrides run after ApplyFriendlyHeaders, so they replace whatever text
            // it set.
            var pk = _grid.Columns["PartyKind"];
            if (pk is not null)
            {
                pk.HeaderText = "Party";
            }

            var rem = _grid.Columns["RemainingAmount"];
            if (rem is not null)
            {
                rem.HeaderText = "Remaining";
            }

            var src = _grid.Columns["SourceBillNumber"];
            if (src is not null)
            {
                src.HeaderText = "Source bill";
            }
        };

        var rootSplit = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 3,
            ColumnCount = 1
        };
        // The heading labels get a fixed 78 px row, the pager a fixed 52 px row, and the grid
        // takes all remaining height.
        rootSplit.RowStyles.Add(new RowStyle(SizeType.Absolute, 78));
        rootSplit.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        rootSplit.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        rootSplit.Controls.Add(topPanel, 0, 0);
        rootSplit.Controls.Add(_grid, 0, 1);
        rootSplit.Controls.Add(_pager, 0, 2);
        var rootPanel = new Panel { Dock = DockStyle.Fill };
        rootPanel.Controls.Add(rootSplit);

        var (root, topFlow) = ReportFormUtil.BuildRootWithTop();
        // Four rows from top to bottom: period toolbar, party filter with the open-only box,
        // search line, and action buttons.
        topFlow.RowCount = 4;
        topFlow.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        topFlow.Controls.Add(_period.Top, 0, 0);
        var partyFlow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            Padding = new Padding(0, 4, 0, 0)
        };
        partyFlow.Controls.Add(new Label
        {
            Text = "Party",
            AutoSize = true,
            Margin = new Padding(0, 8, 8, 0),
            Padding = Padding.Empty
        });
        partyFlow.Controls.Add(_party);
        partyFlow.Controls.Add(_chkOpenOnly);
        topFlow.Controls.Add(partyFlow, 0, 1);

        var searchLine = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
        searchLine.Controls.Add(new Label { Text = "Search", AutoSize = true, Padding = new Padding(0, 6, 8, 0) });
        searchLine.Controls.Add(_txtReportSearch);
        topFlow.Controls.Add(searchLine, 0, 2);

        var btnLoad = new Button { Text = "Load", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Tag = "Primary" };
        var btnCsv = new Button { Text = "Export CSV", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var btnXls = new Button { Text = "Export Excel", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var btnPrint = new Button { Text = "Print", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var exportRow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
        exportRow.Controls.AddRange([btnLoad, btnCsv, btnXls, btnPrint]);
        topFlow.Controls.Add(exportRow, 0, 3);

        root.Controls.Add(topFlow, 0, 0);
        root.Controls.Add(rootPanel, 0, 1);
        Controls.Add(root);

        // The search filters the cached rows locally, so a settled change in the text only returns
        // to page 1 and rebinds.
        _searchDeb = new SearchDebounceHelper(_txtReportSearch, () =>
        {
            _gpage = 1;
            ApplyGridView();
        }, 380);

        // The debouncer is disposed when the form closes.
        FormClosed += (_, _) => _searchDeb.Dispose();

        btnLoad.Click += async (_, _) => await LoadAsync(api);
        // The open-only filter is applied by the server, so toggling it sends a new request
        // instead of refiltering _all.
        _chkOpenOnly.CheckedChanged += async (_, _) => await LoadAsync(api);
        btnCsv.Click += (_, _) => GridExportHelper.TryExportCsv(this, _grid, "customer-advances.csv");
        btnXls.Click += (_, _) => GridExportHelper.TryExportExcel(this, _grid, "Customer / dealer advances", "customer-advances.xlsx");
        btnPrint.Click += (_, _) => GridPrintHelper.PrintDataGridView(this, _grid, Text);

        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        ReportFormUtil.ApplyTitleTheme(_lblT, SessionContext.CurrentTheme);
        _period.ApplyFilterMode();
        GridScreenWidthHelper.ApplyMinimumFromControlRow(this, topFlow, root.Padding);
        GridScreenWidthHelper.ApplyForStandardGridScreen(this, root.Padding, null, _pager);

        Load += async (_, _) => await LoadAsync(api);
    }

    /// <summary>
    /// Maps the combo index to the partyKind query value. Index 0, or any index other than 1 or 2,
    /// sends "ALL".
    /// </summary>
    private string PartyKindQuery()
    {
        return _party.SelectedIndex switch
        {
            1 => "CUSTOMER",
            2 => "DEALER",
            _ => "ALL"
        };
    }

    /// <summary>
    /// FilterRows narrows _all by the search text. A null result clears the grid and reports page 1
    /// of 0. Otherwise Slice cuts out the requested page and returns the total page count, which is
    /// passed on to the pager.
    /// </summary>
    private void ApplyGridView()
    {
        var v = ReportDataFilterHelper.FilterRows(_all, _txtReportSearch.Text);
        if (v is null)
        {
            _grid.DataSource = null;
            _pager.SetClientPageInfo(1, 0, _pager.PageSize);
            return;
        }

        var ps = _pager.PageSize;
        var slice = ClientPagedTable.Slice(v, _gpage, ps, out _, out var tp);
        _grid.DataSource = slice;
        _pager.SetClientPageInfo(_gpage, tp, ps);
    }

    /// <summary>
    /// The bearer token is copied from the session on every call, so the request uses the current
    /// login.
    /// </summary>
    private async Task LoadAsync(DorreViaApiClient api)
    {
        api.SetBearerToken(SessionContext.BearerToken);
        // The period toolbar supplies the base date query, and the party kind and open-only values
        // are added to it as "1" or "0".
        var query = _period.ToDateQuery();
        query["partyKind"] = PartyKindQuery();
        query["openOnly"] = _chkOpenOnly.Checked ? "1" : "0";
        // ConfigureAwait(true) keeps the continuation on the UI thread, which the label and grid
        // updates below require.
        var r = await api.GetAsync("/reports/customer-advances", query: query).ConfigureAwait(true);
        // On failure the API message replaces the title, the summary line is cleared and the cache
        // is dropped, so the grid empties instead of showing rows from the previous load.
        if (!r.Success || r.Data is not { } rep)
        {
            _lblT.Text = r.Message;
            _lblP.Text = "";
            _all = null;
            ApplyGridView();
            return;
        }

        // The fixed title is used when "report" is missing, is not a string, or holds null.
        _lblT.Text = rep.TryGetProperty("report", out var ra) && ra.ValueKind == JsonValueKind.String
            ? ra.GetString() ?? "Customer / dealer advances"
            : "Customer / dealer advances";
        // Each total accepts either a JSON number or a numeric string parsed with the invariant
        // culture, so "1234.50" reads as 1234.5 under any user locale. A missing or unparseable
        // total stays 0.
        decimal tot = 0, trem = 0;
        if (rep.TryGetProperty("totalAmount", out var ta))
        {
            if (ta.ValueKind == JsonValueKind.Number && ta.TryGetDecimal(out var d1))
            {
                tot = d1;
            }
            else if (ta.ValueKind == JsonValueKind.String && decimal.TryParse(ta.GetString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var d2))
            {
                tot = d2;
            }
        }

        if (rep.TryGetProperty("totalRemaining", out var trv))
        {
            if (trv.ValueKind == JsonValueKind.Number && trv.TryGetDecimal(out var d1))
            {
                trem = d1;
            }
            else if (trv.ValueKind == JsonValueKind.String && decimal.TryParse(trv.GetString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var d2))
            {
                trem = d2;
            }
        }

        // The row count is taken from the server's rowCount, not from the length of the rows
        // array. It falls back to 0 when that value is absent, not a number, or outside Int32.
        var rc = rep.TryGetProperty("rowCount", out var rcEl) && rcEl.ValueKind == JsonValueKind.Number && rcEl.TryGetInt32(out var ic) ? ic : 0;
        var f = rep.TryGetProperty("from", out var fe)
            ? JsonDisplayHelper.ScalarToDisplayString(fe)
            : "";
        var t = rep.TryGetProperty("to", out var te)
            ? JsonDisplayHelper.ScalarToDisplayString(te)
            : "";
        // N2 uses the current culture with two decimals, so under en-US a total of 1234.5 prints
        // as "1,234.50".
        _lblP.Text = $"Period: {f} → {t}    Rows: {rc}    Total: {tot:N2}    Remaining: {trem:N2}";
        // An absent or empty rows array clears the cache instead of binding an empty table.
        if (rep.TryGetProperty("rows", out var row) && row.ValueKind == JsonValueKind.Array && row.GetArrayLength() > 0)
        {
            _all = JsonGridHelper.JsonArrayToDataTable(row);
            // A fresh result always opens on its first page.
            _gpage = 1;
            ApplyGridView();
        }
        else
        {
            _all = null;
            ApplyGridView();
        }
    }
}
