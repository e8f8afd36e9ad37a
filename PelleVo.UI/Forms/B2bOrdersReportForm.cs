/*
 * Shows a read-only report of B2B orders. When the form loads it fills the status list and then
 * fetches rows from the reports endpoint, narrowed on the server by period, status and search
 * text. The rows are kept in _all as a DataTable. ApplyFilters filters them again by the current
 * search text, cuts out the current page and binds it to the grid. The Load button, the pager
 * events and the debounced search box all end in either LoadData or ApplyFilters. _all, _gpage and
 * _loadedSearch carry the state between these calls.
 */
using System.Net.Http;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

public sealed class B2bOrdersReportForm : Form
{
    private readonly DorreViaApiClient _api;
    /// <summary>
    /// Null when nothing has loaded, the request failed or the server returned no rows;
    /// ApplyFilters then clears the grid and the pager.
    /// </summary>
    private System.Data.DataTable? _all;
    private readonly TextBox txtReportSearch;
    private readonly DataGridView grid;
    private readonly GridPaginationBar pager;
    private readonly Label lblT;
    private readonly Label lblP;
    /// <summary>
    /// One-based page that ApplyFilters slices. It is set back to 1 on new data, on a page-size
    /// change and on each debounced search.
    /// </summary>
    private int _gpage = 1;
    /// <summary>The search text the rows in _all were loaded with; the server narrowed them by it.</summary>
    private string _loadedSearch = "";
    private readonly SearchDebounceHelper _searchDeb;

    public B2bOrdersReportForm(DorreViaApiClient api)
    {
        _api = api;
        Tag = "ReadOnlyDataOnly";
        Text = "Report — B2B Orders";
        Width = 1200;
        Height = 700;

        var period = new ReportPeriodToolbar();
        var status = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
        // The "(All)" placeholder starts with "(", so StatusCodeForApiParam turns it into an empty
        // code and no status parameter is sent.
        status.Items.Add("(All)");
        status.SelectedIndex = 0;
        grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells };
        pager = new GridPaginationBar { Dock = DockStyle.Fill };
        (lblT, lblP) = ReportFormUtil.CreateReportHeadingLabels();

        var toolsHeading = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 2, 0, 8) };
        toolsHeading.Controls.Add(lblT);
        toolsHeading.Controls.Add(lblP);

        _all = null;
        _gpage = 1;

        txtReportSearch = new TextBox
        {
            BorderStyle = BorderStyle.FixedSingle,
            Width = 320,
            Height = 34
        };
        // Paging only re-slices the rows already held in _all; nothing is fetched again.
        pager.PageRequested += (_, p) =>
        {
            _gpage = p;
            ApplyFilters();
        };
        pager.PageSizeChanged += (_, _) =>
        {
            // Going back to page 1 keeps the page inside range, since a larger page size can lower
            // the page count.
            _gpage = 1;
            ApplyFilters();
        };
        // Columns are rebuilt from the JSON on every load, so headers, hidden id columns and
        // number formats are applied again after each bind. Each column is looked up first because
        // a response may lack it.
        grid.DataBindingComplete += (_, _) =>
        {
            DataGridViewPresentationHelper.ApplyFriendlyHeaders(grid);
            foreach (var c in new[] { "B2bOrderId", "BusinessId", "StatusId" })
            {
                if (grid.Columns[c] is { } col)
                    col.Visible = false;
            }

            foreach (var c in new[] { "SubTotal", "DiscountAmount", "TaxAmount", "GrandTotal" })
            {
                if (grid.Columns.Contains(c))
                {
                    grid.Columns[c].DefaultCellStyle.Format = "N2";
                    grid.Columns[c].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                }
            }
        };

        // Three rows: a fixed 78 px heading, the grid filling the rest, and a fixed 52 px pager.
        var gridHost = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1 };
        gridHost.RowStyles.Add(new RowStyle(SizeType.Absolute, 78F));
        gridHost.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        gridHost.RowStyles.Add(new RowStyle(SizeType.Absolute, 52F));
        gridHost.Controls.Add(toolsHeading, 0, 0);
        gridHost.Controls.Add(grid, 0, 1);
        gridHost.Controls.Add(pager, 0, 2);
        var panelCenter = new Panel { Dock = DockStyle.Fill };
        panelCenter.Controls.Add(gridHost);

        var (root, controlBand) = ReportFormUtil.BuildRootWithTop();
        // Four rows hold the period, status, search and action rows, added in that order.
        controlBand.RowCount = 4;
        controlBand.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        controlBand.Controls.Add(period.Top, 0, 0);
        var statusRow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
        statusRow.Controls.Add(new Label { Text = "Status", AutoSize = true, Padding = new Padding(0, 6, 8, 0) });
        statusRow.Controls.Add(status);
        controlBand.Controls.Add(statusRow, 0, 1);
        var searchRow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
        searchRow.Controls.Add(new Label { Text = "Search", AutoSize = true, Padding = new Padding(0, 6, 8, 0) });
        searchRow.Controls.Add(txtReportSearch);
        controlBand.Controls.Add(searchRow, 0, 2);
        var load = new Button { Text = "Load", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Tag = "Primary" };
        var csv = new Button { Text = "Export CSV", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var xlsx = new Button { Text = "Export Excel", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var prnt = new Button { Text = "Print", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var actionRow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
        actionRow.Controls.AddRange(new Control[] { load, csv, xlsx, prnt });
        controlBand.Controls.Add(actionRow, 0, 3);
        root.Controls.Add(controlBand, 0, 0);
        root.Controls.Add(panelCenter, 0, 1);
        Controls.Add(root);

        // Typing waits 380 ms after the last keystroke before filtering, and restarts at page 1 as
        // the match count changes. Rows loaded with a search hold only what the server found for
        // it, so they are fetched again.
        _searchDeb = new SearchDebounceHelper(txtReportSearch, async () =>
        {
            _gpage = 1;
            if (_loadedSearch.Length > 0)
                await LoadData(period, status).ConfigureAwait(true);
            else
                ApplyFilters();
        }, 380);
        // Disposing the debouncer on close stops its callback from touching controls after the
        // form is gone.
        FormClosed += (_, _) => _searchDeb.Dispose();

        load.Click += async (_, _) => await LoadData(period, status).ConfigureAwait(true);
        csv.Click += (_, _) => GridExportHelper.TryExportCsv(this, grid, "b2b-orders.csv");
        xlsx.Click += (_, _) => GridExportHelper.TryExportExcel(this, grid, "B2B orders", "b2b-orders.xlsx");
        prnt.Click += (_, _) => GridPrintHelper.PrintDataGridView(this, grid, this.Text);
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        ReportFormUtil.ApplyTitleTheme(lblT, SessionContext.CurrentTheme);
        period.ApplyFilterMode();
        GridScreenWidthHelper.ApplyMinimumFromControlRow(this, controlBand, root.Padding);
        GridScreenWidthHelper.ApplyForStandardGridScreen(this, root.Padding, null, pager);
        // Statuses load first, and LoadStatuses sets the selection to index 0. The first data load
        // therefore always asks for all statuses.
        Load += async (_, _) =>
        {
            await LoadStatuses(status).ConfigureAwait(true);
            await LoadData(period, status).ConfigureAwait(true);
        };
    }


    /// <summary>Extracts status code for API from display entry "Pending (PENDING)" or code-only.</summary>
    internal static string StatusCodeForApiParam(object? item)
    {
        // A null item or a "(" prefix, as in "(All)", gives "". For "Pending (PENDING)" the last
        // "(" is at 8 and the last ")" at 16, so Substring(9, 7) gives "PENDING". Plain "shipped"
        // becomes "SHIPPED".
        if (item == null) return "";
        var s = item.ToString() ?? "";
        if (s.Length == 0 || s.StartsWith("(", StringComparison.Ordinal)) return "";
        var i = s.LastIndexOf('(');
        var j = s.LastIndexOf(')');
        if (i >= 0 && j > i) return s.Substring(i + 1, j - i - 1).Trim().ToUpperInvariant();
        return s.Trim().ToUpperInvariant();
    }

    private async Task LoadStatuses(ComboBox status)
    {
        try
        {
            _api.SetBearerToken(SessionContext.BearerToken);
            var res = await _api.GetAsync("/b2b/order-statuses", CancellationToken.None).ConfigureAwait(true);
            // Clearing and adding "(All)" again keeps repeated loads from duplicating entries.
            status.Items.Clear();
            status.Items.Add("(All)");
            if (res.Success && res.Data is { } d && d.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
            {
                foreach (var row in items.EnumerateArray())
                {
                    string sc = "";
                    string sn = "";
                    var active = true;
                    // Both PascalCase and camelCase property names are accepted, with PascalCase
                    // checked first.
                    if (row.TryGetProperty("StatusCode", out var scEl) && scEl.ValueKind == JsonValueKind.String)
                        sc = (scEl.GetString() ?? "").Trim();
                    else if (row.TryGetProperty("statusCode", out var scEl2) && scEl2.ValueKind == JsonValueKind.String)
                        sc = (scEl2.GetString() ?? "").Trim();
                    if (row.TryGetProperty("StatusName", out var snEl) && snEl.ValueKind == JsonValueKind.String)
                        sn = (snEl.GetString() ?? "").Trim();
                    else if (row.TryGetProperty("statusName", out var snEl2) && snEl2.ValueKind == JsonValueKind.String)
                        sn = (snEl2.GetString() ?? "").Trim();
                    // Only a JSON false or the number 0 marks a status inactive. A missing
                    // IsActive or any other value counts as active.
                    if (row.TryGetProperty("IsActive", out var act))
                    {
                        if (act.ValueKind == JsonValueKind.False) active = false;
                        else if (act.ValueKind == JsonValueKind.Number && act.TryGetInt32(out var n) && n == 0)
                            active = false;
                    }

                    if (sc.Length == 0 || !active) continue;
                    // Entries read "Name (CODE)", or just the code when there is no name.
                    // StatusCodeForApiParam parses the code back out of either form.
                    status.Items.Add(string.IsNullOrWhiteSpace(sn) ? sc : $"{sn} ({sc})");
                }
            }

            // A count of 1 means only "(All)" is present, because the call failed or returned no
            // usable statuses. A fixed list of codes is offered instead.
            if (status.Items.Count == 1)
                status.Items.AddRange(new object[] { "PENDING", "CONFIRMED", "PACKED", "SHIPPED", "DELIVERED", "CANCELLED" });
            status.SelectedIndex = 0;
        }
        catch
        {
            // Any exception is swallowed here. The placeholder is added again only if the list was
            // left empty, otherwise the current entries stay.
            if (status.Items.Count == 0)
            {
                status.Items.Add("(All)");
                status.SelectedIndex = 0;
            }
        }
    }

    private async Task LoadData(ReportPeriodToolbar period, ComboBox status)
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        var q = period.ToDateQuery();
        var sc = StatusCodeForApiParam(status.SelectedItem);
        if (sc.Length > 0) q["status"] = sc;
        var s = txtReportSearch.Text.Trim();
        // Recording the search used for this fetch lets the debounced search reload from the
        // server when the held rows were narrowed by an earlier term.
        _loadedSearch = s;
        if (s.Length > 0) q["search"] = s;
        var res = await _api.GetAsync("/reports/b2b-orders", CancellationToken.None, q).ConfigureAwait(true);
        // On failure the server message takes the title label and the rows are dropped, so the
        // grid shows empty instead of stale data.
        if (!res.Success || res.Data is not { } d)
        {
            lblT.Text = res.Message;
            lblP.Text = "";
            _all = null;
            ApplyFilters();
            return;
        }

        lblT.Text = d.TryGetProperty("report", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() ?? "B2B orders" : "B2B orders";
        var us = d.TryGetProperty("from", out var f) ? f.ToString() : "";
        var ut = d.TryGetProperty("to", out var t) ? t.ToString() : "";
        // A missing or non-numeric rowCount or totalGrandTotal falls back to 0. Both describe the
        // server result, not the client-filtered page.
        var rc = d.TryGetProperty("rowCount", out var rcEl) && rcEl.ValueKind == JsonValueKind.Number && rcEl.TryGetInt32(out var rci) ? rci : 0;
        var tot = d.TryGetProperty("totalGrandTotal", out var ag) && ag.ValueKind == JsonValueKind.Number && ag.TryGetDouble(out var ad) ? ad : 0;
        // The total is formatted with the invariant culture, so 1234.5 shows as "1,234.50"
        // whatever the user's locale.
        lblP.Text = $"Period: {us} → {ut} · {rc} order(s) · Total {tot.ToString("N2", System.Globalization.CultureInfo.InvariantCulture)}";

        // An empty rows array is handled like a missing one: _all becomes null.
        if (d.TryGetProperty("rows", out var rj) && rj.ValueKind == JsonValueKind.Array && rj.GetArrayLength() > 0)
        {
            _all = JsonGridHelper.JsonArrayToDataTable(rj);
            _gpage = 1;
            ApplyFilters();
        }
        else
        {
            _all = null;
            ApplyFilters();
        }
    }

    private void ApplyFilters()
    {
        // Rows are filtered again on the client with whatever text is in the box now, which may
        // differ from the text the server used.
        var filtered = ReportDataFilterHelper.FilterRows(_all, txtReportSearch.Text);
        if (filtered is null)
        {
            grid.DataSource = null;
            // With no rows the pager shows page 1 of 0 and keeps its page size.
            pager.SetClientPageInfo(1, 0, pager.PageSize);
            return;
        }

        var ps = pager.PageSize;
        // Slice returns the rows of the requested page and gives the total page count through tp,
        // which the pager then displays.
        grid.DataSource = ClientPagedTable.Slice(filtered, _gpage, ps, out _, out var tp);
        pager.SetClientPageInfo(_gpage, tp, ps);
    }
}
