/*
 * Lists the online store's orders a page at a time, shows the selected order's header and lines in
 * tabs below the grid, and moves an order to another status. When the form opens, the status list
 * is fetched before the first page, so both status boxes are filled when the filter is read. A
 * successful page load clears the remembered order id and then loads the detail of the current
 * row. Selecting a row fetches that order's detail only when its id differs from the one already
 * shown, and the detail sets the status box to the order's current status. A successful status
 * change reloads the page, which fetches the detail again.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>
/// The online store's orders: list by status and search, an order's lines, and status changes
/// (the statuses come from Ecommerce Order Statuses), the way <see cref="B2bOrdersForm"/> does for
/// B2B orders.
/// </summary>
public sealed class EcommOrdersForm : Form
{
    /// <summary>
    /// Shared API client. Each request sets the session bearer token on it first.
    /// </summary>
    private readonly DorreViaApiClient _api;
    private readonly ComboBox _cmbFilterStatus = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
    private readonly TextBox _txtSearch = new() { BorderStyle = BorderStyle.FixedSingle, Width = 240, Height = 30, PlaceholderText = "Order / customer / mobile" };
    private readonly DataGridView _grid = new() { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells };
    private readonly DataGridView _gridLines = new() { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
    private readonly Label _lblHeader = new() { AutoSize = false, Dock = DockStyle.Fill, Padding = new Padding(4) };
    private readonly ComboBox _cmbStatus = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 };
    private readonly TextBox _txtStatusNotes = new() { BorderStyle = BorderStyle.FixedSingle, Width = 360, Height = 30, PlaceholderText = "Optional note for the customer timeline" };
    /// <summary>
    /// Shows either the row summary of the last load or its error message.
    /// </summary>
    private readonly Label _status = new() { AutoSize = true, Tag = "Welcome", Padding = new Padding(8, 8, 0, 0) };
    private readonly GridPaginationBar _pager = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Id of the order whose detail is shown or being fetched. 0 means none, and UpdateStatusAsync
    /// refuses to act then.
    /// </summary>
    private int _selectedOrderId;
    /// <summary>
    /// Status code of the shown order, compared case-insensitively in UpdateStatusAsync to block
    /// changing an order to the status it already has.
    /// </summary>
    private string _currentStatusCode = "";
    /// <summary>
    /// 1-based page to request next. Filter, search and page-size changes reset it to 1, the pager
    /// sets it directly, and ReloadAsync replaces it with the page the server reports.
    /// </summary>
    private int _page = 1;

    public EcommOrdersForm(DorreViaApiClient api)
    {
        _api = api;
        Text = "Ecommerce Orders";
        Width = 1200;
        Height = 780;
        StartPosition = FormStartPosition.CenterScreen;

        var topBar = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, Padding = new Padding(0, 4, 0, 6) };
        var btnReload = new Button { Text = "Load", Tag = "Primary", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        topBar.Controls.AddRange(new Control[] { Lbl("Status"), _cmbFilterStatus, Lbl("Search"), _txtSearch, btnReload, _status });

        var actionBar = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, Padding = new Padding(4) };
        var btnStatus = new Button { Text = "Update status", Tag = "Primary", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        actionBar.Controls.AddRange(new Control[] { Lbl("Status"), _cmbStatus, Lbl("Note (optional)"), _txtStatusNotes, btnStatus });

        var detailTabs = new TabControl { Dock = DockStyle.Fill };
        var tabHeader = new TabPage("Order");
        tabHeader.Controls.Add(_lblHeader);
        var tabLines = new TabPage("Lines");
        tabLines.Controls.Add(_gridLines);
        detailTabs.TabPages.Add(tabHeader);
        detailTabs.TabPages.Add(tabLines);

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(8) };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 55));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 78));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 45));
        var gridFrame = new Panel { Dock = DockStyle.Fill, Tag = "GridFrame", Padding = new Padding(2) };
        gridFrame.Controls.Add(_grid);
        layout.Controls.Add(topBar, 0, 0);
        layout.Controls.Add(gridFrame, 0, 1);
        layout.Controls.Add(_pager, 0, 2);
        layout.Controls.Add(actionBar, 0, 3);
        layout.Controls.Add(detailTabs, 0, 4);
        Controls.Add(layout);

        // Runs after each binding: friendly headers, and the id columns and the nested lines and
        // notes are hidden from the order list.
        _grid.DataBindingComplete += (_, _) =>
        {
            DataGridViewPresentationHelper.ApplyFriendlyHeaders(_grid);
            B2bUi.HideColumns(_grid, "orderId", "customerId", "lines", "notes");
        };
        _gridLines.DataBindingComplete += (_, _) =>
        {
            DataGridViewPresentationHelper.ApplyFriendlyHeaders(_gridLines);
            B2bUi.HideColumns(_gridLines, "lineId", "productId");
        };
        // ConfigureAwait(true) keeps the continuations on the UI thread, which the detail code
        // needs because it writes to controls.
        _grid.SelectionChanged += async (_, _) => await LoadDetailAsync().ConfigureAwait(true);
        _txtSearch.KeyDown += async (_, e) =>
        {
            // Only Enter runs the search. SuppressKeyPress keeps the Enter key from reaching the
            // TextBox.
            if (e.KeyCode != Keys.Enter)
                return;
            e.SuppressKeyPress = true;
            _page = 1;
            await ReloadAsync().ConfigureAwait(true);
        };
        // A new filter starts again at page 1, because the old page number may lie past the end of
        // the new result.
        _cmbFilterStatus.SelectionChangeCommitted += async (_, _) => { _page = 1; await ReloadAsync().ConfigureAwait(true); };
        _pager.PageRequested += async (_, p) => { _page = p; await ReloadAsync().ConfigureAwait(true); };
        _pager.PageSizeChanged += async (_, _) => { _page = 1; await ReloadAsync().ConfigureAwait(true); };
        btnReload.Click += async (_, _) => { _page = 1; await ReloadAsync().ConfigureAwait(true); };
        btnStatus.Click += async (_, _) => await UpdateStatusAsync().ConfigureAwait(true);

        // Page sizes offered, with 20 as the default. The first ReloadAsync reads PageSize, and it
        // only runs on Load, after this line.
        _pager.ConfigurePageSizes(new[] { 10, 20, 50, 100 }, 20);
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        Load += async (_, _) =>
        {
            // Statuses are loaded first so the filter box has its "All" entry selected before
            // ReloadAsync reads it.
            await LoadStatusesAsync().ConfigureAwait(true);
            await ReloadAsync().ConfigureAwait(true);
        };
    }

    private static Label Lbl(string t) => new() { Text = t, AutoSize = true, Padding = new Padding(0, 8, 8, 0) };

    /// <summary>
    /// Fills both status boxes from one response, sharing each StatusItem. A failed call leaves
    /// only "All" in the filter and nothing in the status box.
    /// </summary>
    private async Task LoadStatusesAsync()
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        var r = await _api.GetAsync("/ecomm/admin/statuses").ConfigureAwait(true);
        _cmbFilterStatus.Items.Clear();
        _cmbStatus.Items.Clear();
        // The empty code means no status filter; ReloadAsync omits "status" for it.
        _cmbFilterStatus.Items.Add(new StatusItem("", "All"));
        if (r.Success && r.Data is { } data && data.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
        {
            foreach (var it in items.EnumerateArray())
            {
                var code = B2bUi.GetStr(it, "StatusCode", "statusCode");
                var name = B2bUi.GetStr(it, "StatusName", "statusName");
                // Entries with a blank code are skipped, and so are entries GetBool reports as
                // inactive. A blank name falls back to the code as the label.
                if (string.IsNullOrWhiteSpace(code) || !B2bUi.GetBool(it, true, "IsActive", "isActive"))
                    continue;
                var item = new StatusItem(code, string.IsNullOrWhiteSpace(name) ? code : name);
                _cmbFilterStatus.Items.Add(item);
                _cmbStatus.Items.Add(item);
            }
        }
        // Setting SelectedIndex in code does not raise SelectionChangeCommitted, so this does not
        // trigger an extra reload.
        _cmbFilterStatus.SelectedIndex = 0;
        if (_cmbStatus.Items.Count > 0)
            _cmbStatus.SelectedIndex = 0;
    }

    /// <summary>
    /// Builds the query from the current page, the page size, the search text and the filter, then
    /// binds the returned items. Example: page 2, size 20, search "1042", filter All gives
    /// page=2&amp;pageSize=20&amp;search=1042.
    /// </summary>
    private async Task ReloadAsync()
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        var q = new Dictionary<string, string>
        {
            ["page"] = _page.ToString(CultureInfo.InvariantCulture),
            ["pageSize"] = _pager.PageSize.ToString(CultureInfo.InvariantCulture)
        };
        var search = _txtSearch.Text.Trim();
        if (search.Length > 0)
            q["search"] = search;
        var statusCode = (_cmbFilterStatus.SelectedItem as StatusItem)?.Code ?? "";
        if (statusCode.Length > 0)
            q["status"] = statusCode;

        var r = await _api.GetAsync("/ecomm/admin/orders", default, q).ConfigureAwait(true);
        // A failure empties the grid, sets the pager to one empty page and shows the message in
        // both the label and a message box.
        if (!r.Success || r.Data is not { } data || !data.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
        {
            _grid.DataSource = null;
            _status.Text = r.Message ?? "Failed to load orders.";
            _pager.SetPageInfo(1, 1, 0);
            MessageBox.Show(this, r.Message ?? "Failed to load orders.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Cleared before binding so the current row's detail is fetched again even when it is the
        // same order. For example, after a status update this refreshes its header and status.
        _selectedOrderId = 0;
        _grid.DataSource = JsonGridHelper.JsonArrayToDataTable(items);
        var total = B2bUi.GetInt(data, "totalCount", "total");
        // The page the server reports is adopted, so a clamped page number follows the server; a
        // reported 0 becomes 1.
        _page = Math.Max(1, B2bUi.GetInt(data, "page"));
        _pager.SetPageInfo(_page, Math.Max(1, B2bUi.GetInt(data, "totalPages")), total);
        // For example, 20 rows with a total of 57 reads "20 on this page / 57 order(s)".
        _status.Text = $"{items.GetArrayLength()} on this page / {total} order(s)";
        // If binding already raised SelectionChanged for the same row, this call returns at the id
        // check instead of fetching twice.
        await LoadDetailAsync().ConfigureAwait(true);
    }

    private async Task LoadDetailAsync()
    {
        if (_grid.CurrentRow?.DataBoundItem is not DataRowView drv)
            return;
        // The id is read from whichever of the three column names the row has.
        var orderId = B2bUi.ToInt(B2bUi.Cell(drv, "orderId", "OrderId", "id"));
        // Skips rows without a positive id and the order that is already shown.
        if (orderId <= 0 || orderId == _selectedOrderId)
            return;
        // Set before the await so a row selected while this request is pending replaces it.
        _selectedOrderId = orderId;
        _api.SetBearerToken(SessionContext.BearerToken);
        var r = await _api.GetAsync($"/ecomm/admin/orders/{orderId}").ConfigureAwait(true);
        // Drops a stale reply. Example: the user selects order 5 and then order 8 before 5
        // returns; the reply for 5 finds 8 here and is ignored.
        if (orderId != _selectedOrderId) return;
        if (!r.Success || r.Data is not { } data)
        {
            MessageBox.Show(this, r.Message ?? "Failed to load order.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The detail may wrap the order in an "order" object or be the order itself. Lines are
        // read from the outer object in both cases.
        var order = data.TryGetProperty("order", out var o) && o.ValueKind == JsonValueKind.Object ? o : data;
        _lblHeader.Text = B2bUi.FormatOrderHeader(order, showCustomer: true);
        _currentStatusCode = B2bUi.GetStr(order, "statusCode", "StatusCode");
        // Selects the matching status case-insensitively. With no match, the box keeps its
        // previous selection.
        for (var i = 0; i < _cmbStatus.Items.Count; i++)
        {
            if (_cmbStatus.Items[i] is StatusItem s && string.Equals(s.Code, _currentStatusCode, StringComparison.OrdinalIgnoreCase))
                _cmbStatus.SelectedIndex = i;
        }
        // Without a "lines" array, the lines grid is emptied.
        _gridLines.DataSource = data.TryGetProperty("lines", out var lines) && lines.ValueKind == JsonValueKind.Array
            ? JsonGridHelper.JsonArrayToDataTable(lines)
            : null;
    }

    /// <summary>
    /// Checks run in order: an order is shown, a status is chosen, it differs from the current one,
    /// and the user confirms. The confirm defaults to No.
    /// </summary>
    private async Task UpdateStatusAsync()
    {
        if (_selectedOrderId <= 0)
        {
            MessageBox.Show(this, "Select an order first.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (_cmbStatus.SelectedItem is not StatusItem selected)
        {
            MessageBox.Show(this, "Select a status.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (string.Equals(selected.Code, _currentStatusCode, StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show(this, "This order is already in that status.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (MessageBox.Show(this, $"Change status to \"{selected.Label}\"?", "Change status", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;

        // Sends the code together with its display label and a fixed source tag. Notes are added
        // only when something was typed.
        var payload = new Dictionary<string, object?> { ["statusCode"] = selected.Code, ["statusName"] = selected.Label, ["source"] = "ERPWindows" };
        var notes = _txtStatusNotes.Text.Trim();
        if (notes.Length > 0)
            payload["notes"] = notes;
        _api.SetBearerToken(SessionContext.BearerToken);
        var r = await _api.PutJsonAsync($"/ecomm/admin/orders/{_selectedOrderId}", payload).ConfigureAwait(true);
        if (!r.Success)
        {
            MessageBox.Show(this, r.Message ?? "Status update failed.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        // The note is cleared only after success, so a failed attempt keeps the typed text. The
        // reload then refreshes the detail and _currentStatusCode.
        _txtStatusNotes.Text = "";
        await ReloadAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Holds a status code with its display label. ToString returns the label, which is what the
    /// ComboBoxes display.
    /// </summary>
    private sealed record StatusItem(string Code, string Label)
    {
        public override string ToString() => Label;
    }
}
