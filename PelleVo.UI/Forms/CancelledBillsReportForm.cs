/*
 * Shows the cancelled-bills report for a chosen period. One API call returns a JSON payload; its
 * heading and summary values fill the labels, and its row array is kept in memory as a DataTable.
 * Searching and paging then work only on that cached table, so neither contacts the server again.
 * LoadAsync replaces the cache, and ApplyClientPage builds the visible slice from the cache, the
 * search text and the current page. Every grid rebind then re-runs the column formatting handler.
 */
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;
using System.Data;
using System.Text.Json;

namespace PelleVo.UI.Forms;

public sealed class CancelledBillsReportForm : Form
{
    private readonly DorreViaApiClient _api;
    /// <summary>
    /// Full unfiltered result of the last load. It is null after a failed or empty load, which
    /// makes ApplyClientPage clear the grid.
    /// </summary>
    private DataTable? _all;
    private readonly TextBox txtReportSearch;
    private readonly DataGridView grid;
    private readonly GridPaginationBar pager;
    /// <summary>
    /// One-based page index into the filtered rows. It is reset to 1 whenever the row set or the
    /// page size changes.
    /// </summary>
    private int _gpage = 1;
    private readonly SearchDebounceHelper _searchDeb;
    private readonly ReportPeriodToolbar period;
    private readonly Label lblT;
    private readonly Label lblP;
    private readonly Label lblSum;

    public CancelledBillsReportForm(DorreViaApiClient api)
    {
        _api = api;
        Tag = "ReadOnlyDataOnly";
        Text = "Report — Cancelled bills";
        Width = 1200;
        Height = 680;

        period = new ReportPeriodToolbar();
        grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells };
        pager = new GridPaginationBar { Dock = DockStyle.Fill };
        (lblT, lblP) = ReportFormUtil.CreateReportHeadingLabels();
        lblSum = new Label { AutoSize = true, Tag = "Welcome", MaximumSize = new Size(2200, 0) };

        var header = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            Padding = new Padding(0, 2, 0, 8)
        };
        header.Controls.Add(lblT);
        header.Controls.Add(lblP);
        header.Controls.Add(lblSum);

        _all = null;
        _gpage = 1;
        txtReportSearch = new TextBox { BorderStyle = BorderStyle.FixedSingle, Width = 320, Height = 34 };
        // The pager only reports which page was requested; this form stores it and reslices the
        // cached table itself.
        pager.PageRequested += (_, p) =>
        {
            _gpage = p;
            ApplyClientPage();
        };
        // The page is reset because the old index may no longer exist. With 45 rows, page 5 at
        // size 10 has no counterpart once the size becomes 50 and only one page remains.
        pager.PageSizeChanged += (_, _) =>
        {
            _gpage = 1;
            ApplyClientPage();
        };
        // Fires after every DataSource assignment, so each page change or search reapplies
        // friendly headers, hides the identifier columns and formats Amount as N2. For example,
        // 1234.5 shows as 1,234.50 under an English culture.
        grid.DataBindingComplete += (_, _) =>
        {
            DataGridViewPresentationHelper.ApplyFriendlyHeaders(grid);
            foreach (DataGridViewColumn c in grid.Columns)
            {
                var n = c.DataPropertyName;
                if (n is "InvoiceId" or "BusinessId" or "CreatedByUserId")
                {
                    c.Visible = false;
                }
            }

            var amt = grid.Columns["Amount"];
            if (amt is not null)
            {
                amt.DefaultCellStyle.Format = "N2";
                amt.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            }
        };

        // The header takes a fixed 78-unit row, the grid fills the remaining height, and the pager
        // sits in a fixed 52-unit bottom row.
        var tableMain = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1 };
        tableMain.RowStyles.Add(new RowStyle(SizeType.Absolute, 78F));
        tableMain.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        tableMain.RowStyles.Add(new RowStyle(SizeType.Absolute, 52F));
        tableMain.Controls.Add(header, 0, 0);
        tableMain.Controls.Add(grid, 0, 1);
        tableMain.Controls.Add(pager, 0, 2);
        var tablePanel = new Panel { Dock = DockStyle.Fill };
        tablePanel.Controls.Add(tableMain);

        var (root, top) = ReportFormUtil.BuildRootWithTop();
        top.RowCount = 3;
        top.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        top.Controls.Add(period.Top, 0, 0);
        var filterRow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
        filterRow.Controls.Add(new Label { Text = "Search", AutoSize = true, Padding = new Padding(0, 6, 8, 0) });
        filterRow.Controls.Add(txtReportSearch);
        top.Controls.Add(filterRow, 0, 1);
        var btn = new Button { Text = "Load", Tag = "Primary", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var csv = new Button { Text = "Export CSV", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var btnXlsx = new Button { Text = "Export Excel", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var btnPrint = new Button { Text = "Print", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var actionRow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
        actionRow.Controls.AddRange(new Control[] { btn, csv, btnXlsx, btnPrint });
        top.Controls.Add(actionRow, 0, 2);

        root.Controls.Add(top, 0, 0);
        root.Controls.Add(tablePanel, 0, 1);
        Controls.Add(root);

        // Search edits reach ApplyTextboxFilter through the debounce helper rather than directly
        // from the text box. The helper is disposed when the form closes.
        _searchDeb = new SearchDebounceHelper(txtReportSearch, ApplyTextboxFilter, 380);
        FormClosed += (_, _) => _searchDeb.Dispose();

        // The Load button and the form's Load event run the same fetch. The report therefore
        // appears when the form opens and can be reloaded after the period changes.
        btn.Click += async (_, _) => await LoadAsync().ConfigureAwait(true);
        csv.Click += (_, _) => GridExportHelper.TryExportCsv(this, grid, "cancelled-bills.csv");
        btnXlsx.Click += (_, _) => GridExportHelper.TryExportExcel(this, grid, "Cancelled bills", "cancelled-bills.xlsx");
        btnPrint.Click += (_, _) => GridPrintHelper.PrintDataGridView(this, grid, Text);
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        ReportFormUtil.ApplyTitleTheme(lblT, SessionContext.CurrentTheme);
        period.ApplyFilterMode();
        GridScreenWidthHelper.ApplyMinimumFromControlRow(this, top, root.Padding);
        GridScreenWidthHelper.ApplyForStandardGridScreen(this, root.Padding, null, pager);
        Load += async (_, _) => await LoadAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Rebuilds the visible page in three steps. It filters the cached table by the search box
    /// text, slices out page _gpage at the pager's current size, and then reports the resulting
    /// page count back to the pager.
    /// </summary>
    private void ApplyClientPage()
    {
        var view = ReportDataFilterHelper.FilterRows(_all, txtReportSearch.Text);
        // A null filter result means there is nothing to show. The grid is unbound and the pager
        // is set to page 1 of 0.
        if (view is null)
        {
            grid.DataSource = null;
            pager.SetClientPageInfo(1, 0, pager.PageSize);
            return;
        }

        var size = pager.PageSize;
        grid.DataSource = ClientPagedTable.Slice(view, _gpage, size, out _, out var totalPages);
        pager.SetClientPageInfo(_gpage, totalPages, size);
    }

    /// <summary>
    /// A new search term can shrink the row set, so paging restarts at page 1 before reslicing.
    /// </summary>
    private void ApplyTextboxFilter()
    {
        _gpage = 1;
        ApplyClientPage();
    }

    private async Task LoadAsync()
    {
        // The token is read from the session on each load, so a token that changed after the form
        // opened is still used.
        _api.SetBearerToken(SessionContext.BearerToken);
        var query = period.ToDateQuery();
        var r = await _api.GetAsync("/reports/cancelled-bills", cancellationToken: default, query: query).ConfigureAwait(true);
        // On an API failure or a missing payload, the error message replaces the title, the period
        // and summary lines are blanked, and the cached rows are dropped before the grid is
        // refreshed.
        if (!r.Success || r.Data is not { } d)
        {
            lblT.Text = r.Message;
            lblP.Text = "";
            lblSum.Text = "";
            _all = null;
            ApplyClientPage();
            return;
        }

        // The server-supplied title is used only when it is a JSON string; otherwise the fixed
        // fallback title is shown.
        lblT.Text = d.TryGetProperty("report", out var rep) && rep.ValueKind == JsonValueKind.String ? rep.GetString() ?? "Cancelled bills" : "Cancelled bills";
        lblP.Text =
            $"Period: {(d.TryGetProperty("from", out var f) ? JsonDisplayHelper.ScalarToDisplayString(f) : "")} → {(d.TryGetProperty("to", out var t) ? JsonDisplayHelper.ScalarToDisplayString(t) : "")}";
        // This is the server's reported count, not the number of rows received. A missing value, a
        // non-number, a fraction such as 12.5, or a value beyond Int32 range all show as 0.
        var rc = d.TryGetProperty("rowCount", out var rcEl) && rcEl.ValueKind == JsonValueKind.Number && rcEl.TryGetInt32(out var rci) ? rci : 0;
        var amt = d.TryGetProperty("totalAmount", out var ta) ? JsonDisplayHelper.ScalarToDisplayString(ta) : "0";
        lblSum.Text = $"Rows: {rc}  |  Total amount: {amt}";

        // Only a non-empty rows array is converted. If rows is missing, not an array or empty, no
        // table is cached and the grid clears, while the summary line still shows the server's
        // totals.
        if (d.TryGetProperty("rows", out var rows) && rows.ValueKind == JsonValueKind.Array && rows.GetArrayLength() > 0)
        {
            _all = JsonGridHelper.JsonArrayToDataTable(rows);
            _gpage = 1;
            ApplyClientPage();
        }
        else
        {
            _all = null;
            ApplyClientPage();
        }
    }
}
