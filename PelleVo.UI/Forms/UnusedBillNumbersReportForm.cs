/*
 * Lists bill numbers that are missing from the live sequence, fetched in one unfiltered call to
 * the reports API and then searched and paged in memory. LoadAsync runs on form load and on the
 * Load button; it fills the title and a summary line from the response flags and converts the
 * "rows" array into the DataTable held in _all. ApplyBoundView filters _all by the search text and
 * slices one page from it using _gpage and the pager's page size, and every page, page-size,
 * search and load event goes through it. _gpage is reset to 1 whenever the row set or page size
 * changes, so it never points past the last page.
 */
using System.Data;
using System.Text;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;
using PelleVo.Services;

namespace PelleVo.UI.Forms;

/// <summary>
/// Read-only report of bill numbers missing from the live sequence.
/// </summary>
public sealed class UnusedBillNumbersReportForm : Form
{
    private readonly DorreViaApiClient _api;
    /// <summary>
    /// Unfiltered rows from the last successful load; null after a failed or empty load.
    /// </summary>
    private DataTable? _all;
    private readonly TextBox txtReportSearch;
    private readonly DataGridView grid;
    private readonly GridPaginationBar pager;
    /// <summary>
    /// One-based page number shared by the pager, search and load handlers.
    /// </summary>
    private int _gpage = 1;
    private readonly SearchDebounceHelper _searchDeb;

    private readonly Label lblT;
    private readonly Label lblP;
    private readonly Label lblSum;

    public UnusedBillNumbersReportForm(DorreViaApiClient api)
    {
        _api = api;
        Tag = "ReadOnlyDataOnly";
        Text = "Report — Unused bill numbers";
        Width = 1200;
        Height = 680;

        grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells };
        pager = new GridPaginationBar { Dock = DockStyle.Fill };
        (lblT, lblP) = ReportFormUtil.CreateReportHeadingLabels();
        lblSum = new Label { AutoSize = true, Tag = "Welcome", MaximumSize = new System.Drawing.Size(2200, 0) };

        var flowHead = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            Padding = new Padding(0, 2, 0, 8)
        };
        flowHead.Controls.Add(lblT);
        flowHead.Controls.Add(lblP);
        flowHead.Controls.Add(lblSum);

        txtReportSearch = new TextBox { BorderStyle = BorderStyle.FixedSingle, Width = 320, Height = 34 };
        pager.PageRequested += (_, p) =>
        {
            _gpage = p;
            ApplyBoundView();
        };
        // Changing page size alters the page count, so the view restarts at page 1.
        pager.PageSizeChanged += (_, _) =>
        {
            _gpage = 1;
            ApplyBoundView();
        };
        // Runs after each rebind, so column visibility and alignment survive page changes and
        // searches.
        grid.DataBindingComplete += (_, _) =>
        {
            DataGridViewPresentationHelper.ApplyFriendlyHeaders(grid);
            foreach (DataGridViewColumn c in grid.Columns)
            {
                // SequenceKey stays in the table for searching but is hidden from the grid.
                if (c.DataPropertyName == "SequenceKey")
                {
                    c.Visible = false;
                }
            }

            var no = grid.Columns["SequenceNo"];
            if (no is not null)
            {
                no.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            }
        };

        var rootSplit = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1 };
        rootSplit.RowStyles.Add(new RowStyle(SizeType.Absolute, 78));
        rootSplit.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        rootSplit.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        rootSplit.Controls.Add(flowHead, 0, 0);
        rootSplit.Controls.Add(grid, 0, 1);
        rootSplit.Controls.Add(pager, 0, 2);

        var mid = new Panel { Dock = DockStyle.Fill };
        mid.Controls.Add(rootSplit);

        var (root, top) = ReportFormUtil.BuildRootWithTop();
        // With no period toolbar the top area has only two rows: search, then buttons.
        top.RowCount = 2;
        top.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        var flowSearchTop = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
        flowSearchTop.Controls.Add(new Label { Text = "Search", AutoSize = true, Padding = new Padding(0, 6, 8, 0) });
        flowSearchTop.Controls.Add(txtReportSearch);
        top.Controls.Add(flowSearchTop, 0, 0);

        var btn = new Button { Text = "Load", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Tag = "Primary" };
        var csv = new Button { Text = "Export CSV", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var xlsx = new Button { Text = "Export Excel", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var prn = new Button { Text = "Print", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
        flow.Controls.AddRange(new Control[] { btn, csv, xlsx, prn });
        top.Controls.Add(flow, 0, 1);
        root.Controls.Add(top, 0, 0);
        root.Controls.Add(mid, 0, 1);
        Controls.Add(root);

        // The search is debounced with the 380 value passed here and restarts at page 1 because
        // filtering can reduce the number of pages.
        _searchDeb = new SearchDebounceHelper(txtReportSearch, () =>
        {
            _gpage = 1;
            ApplyBoundView();
        }, 380);
        // The form owns the debounce helper and disposes it on close.
        FormClosed += (_, __) => _searchDeb.Dispose();

        btn.Click += async (_, __) => await LoadAsync();
        csv.Click += (_, __) => GridExportHelper.TryExportCsv(this, grid, "unused-bill-numbers.csv");
        xlsx.Click += (_, __) => GridExportHelper.TryExportExcel(this, grid, "Unused bill numbers", "unused-bill-numbers.xlsx");
        prn.Click += (_, __) => GridPrintHelper.PrintDataGridView(this, grid, Text);
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        ReportFormUtil.ApplyTitleTheme(lblT, SessionContext.CurrentTheme);
        GridScreenWidthHelper.ApplyMinimumFromControlRow(this, top, root.Padding);
        GridScreenWidthHelper.ApplyForStandardGridScreen(this, root.Padding, null, pager);
        Load += async (_, __) => await LoadAsync();
    }

    private void ApplyBoundView()
    {
        // Page count is computed from the filtered view, not from _all, so the pager matches what
        // the search leaves.
        var view = ReportDataFilterHelper.FilterRows(_all, txtReportSearch.Text);
        // With no view the grid is unbound and the pager shows page 1 of 0.
        if (view is null)
        {
            grid.DataSource = null;
            pager.SetClientPageInfo(1, 0, pager.PageSize);
            return;
        }

        var psz = pager.PageSize;
        grid.DataSource = ClientPagedTable.Slice(view, _gpage, psz, out _, out var totalPages);
        pager.SetClientPageInfo(_gpage, totalPages, psz);
    }

    /// <summary>
    /// No query is sent; the whole list comes back in one response and paging stays on the client.
    /// ConfigureAwait(true) resumes on the UI thread, which the label and grid updates need.
    /// </summary>
    private async Task LoadAsync()
    {
        // The current session token is set before each request.
        _api.SetBearerToken(SessionContext.BearerToken);
        var resp = await _api.GetAsync("/reports/unused-bill-numbers").ConfigureAwait(true);
        // On failure the API message takes the title, the other labels are blanked and _all is
        // cleared before rebinding.
        if (!resp.Success || resp.Data is not { } data)
        {
            lblT.Text = resp.Message;
            lblP.Text = "";
            lblSum.Text = "";
            _all = null;
            ApplyBoundView();
            return;
        }

        lblT.Text = data.TryGetProperty("report", out var nE) && nE.ValueKind == JsonValueKind.String
            ? nE.GetString() ?? "Unused bill numbers"
            : "Unused bill numbers";
        lblP.Text = "Bill numbers missing from the live sequence (e.g. after a power-user delete).";
        // Counts default to 0 when absent, not numeric or not an Int32.
        var rowCount = data.TryGetProperty("rowCount", out var trE) && trE.ValueKind == JsonValueKind.Number && trE.TryGetInt32(out var trI) ? trI : 0;
        var seriesCount = data.TryGetProperty("seriesCount", out var soE) && soE.ValueKind == JsonValueKind.Number && soE.TryGetInt32(out var soI) ? soI : 0;
        // Only a JSON true counts; false, a missing property or a string such as "true" reads as
        // Off, and the same applies to capped.
        var reuse = data.TryGetProperty("reuseEnabled", out var reE) && reE.ValueKind == JsonValueKind.True;
        var capped = data.TryGetProperty("capped", out var capE) && capE.ValueKind == JsonValueKind.True;
        // Worked example: rowCount 12, seriesCount 2, reuseEnabled true, capped false gives
        // "Unused: 12  |  Series: 2  |  Reuse deleted numbers: On"; capped true appends "  |  List
        // capped".
        lblSum.Text =
            $"Unused: {rowCount}  |  Series: {seriesCount}  |  Reuse deleted numbers: {(reuse ? "On" : "Off")}" +
            (capped ? "  |  List capped" : "");

        // A missing, non-array or empty "rows" value leaves _all null instead of building an empty
        // table.
        if (data.TryGetProperty("rows", out var arrE) && arrE.ValueKind == JsonValueKind.Array && arrE.GetArrayLength() > 0)
        {
            _all = arrE.JsonArrayToDataTable();
            _gpage = 1;
            ApplyBoundView();
        }
        else
        {
            _all = null;
            ApplyBoundView();
        }
    }
}
