/*
 * Lists purchase orders from /purchase/orders, filtered by the date range, status and search boxes
 * and paged by the pagination bar, and shows the lines of the current row in a lower grid loaded
 * from /purchase/orders/{id}. The current grid row drives every action: SelectedOrderId reads its
 * PurchaseOrderId, and opening, receiving, cancelling and line loading all stop when it gives 0.
 * _page is shared by the Load button, the pager events and ReloadAsync, which overwrites it with
 * the page the server reports. Receive and cancel go ahead only for Open or PartiallyReceived
 * rows, and the list reloads after a successful post. Each API call first sets the session's
 * bearer token on the shared client.
 */
using System.Data;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>
/// Saved purchase orders with their lines: open one on Purchase Order, mark the remaining
/// quantity received, or cancel an open order. Modelled on the sales Order Book.
/// </summary>
public sealed partial class PurchaseOrderListForm : Form
{
    private readonly DorreViaApiClient _api;
    /// <summary>
    /// When set, this is called with the order id; when null, Open shows a standalone
    /// PurchaseOrderForm instead.
    /// </summary>
    private readonly Action<int>? _openOrder;
    /// <summary>
    /// Starts on the first day of the current month: on the 17th, AddDays(1 - 17) moves back 16
    /// days to the 1st.
    /// </summary>
    private readonly PasteableDateField _from = DatePickerHelper.CreateDatePicker(IstTimeHelper.Today.AddDays(1 - IstTimeHelper.Today.Day));
    private readonly PasteableDateField _to = DatePickerHelper.CreateDatePicker(IstTimeHelper.Today);
    private readonly ComboBox _cmbStatus = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 170 };
    private readonly TextBox _txtSearch = new() { Width = 180, BorderStyle = BorderStyle.FixedSingle };
    private readonly DataGridView _grid = new() { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
    private readonly DataGridView _lines = new() { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
    private readonly GridPaginationBar _pager = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// One-based page to request next; ReloadAsync replaces it with the page number the server
    /// returns.
    /// </summary>
    private int _page = 1;

    public PurchaseOrderListForm(DorreViaApiClient api, Action<int>? openOrder = null)
    {
        _api = api;
        _openOrder = openOrder;
        Text = "Purchase Order List";
        Width = 1200;
        Height = 700;
        // An empty Value means every status, which the list opens on.
        _cmbStatus.Items.AddRange(
        [
            new StatusOption("Open", "Open"),
            new StatusOption("PartiallyReceived", "Partially received"),
            new StatusOption("Received", "Received"),
            new StatusOption("Cancelled", "Cancelled"),
            new StatusOption("", "All statuses")
        ]);
        // Index 4 is the "All statuses" entry, whose empty Value keeps ReloadAsync from sending a
        // status filter.
        _cmbStatus.SelectedIndex = 4;

        var top = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true, AutoSize = true, Padding = new Padding(4, 6, 4, 6) };
        Label Lab(string t) => new() { Text = t, AutoSize = true, Padding = new Padding(8, 8, 4, 0) };
        top.Controls.Add(Lab("From"));
        top.Controls.Add(_from);
        top.Controls.Add(Lab("To"));
        top.Controls.Add(_to);
        top.Controls.Add(Lab("Status"));
        top.Controls.Add(_cmbStatus);
        top.Controls.Add(Lab("Search"));
        top.Controls.Add(_txtSearch);
        // Buttons land in the toolbar in call order, so the PDF and Share buttons from
        // AddPdfActions sit between Open and Receive; only Load passes primary and gets the
        // "Primary" tag.
        Button Btn(string text, Func<Task> onClick, bool primary = false)
        {
            var b = new Button { Text = text, AutoSize = true, Tag = primary ? "Primary" : null };
            b.Click += async (_, _) => await onClick().ConfigureAwait(true);
            top.Controls.Add(b);
            return b;
        }
        // A load with new filters starts again from page 1.
        Btn("Load", () => { _page = 1; return ReloadAsync(); }, true);
        Btn("New Order", () => { Open(0); return Task.CompletedTask; });
        Btn("Open", () => { OpenSelected(); return Task.CompletedTask; });
        AddPdfActions(top);
        Btn("Receive", ReceiveSelectedAsync);
        Btn("Cancel Order", CancelSelectedAsync);
        PurchaseScreenHelp.Add(top, this, "PURCHASE_ORDER_LIST");

        var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 320 };
        split.Panel1.Controls.Add(_grid);
        split.Panel2.Controls.Add(_lines);
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(6) };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        layout.Controls.Add(top, 0, 0);
        layout.Controls.Add(split, 0, 1);
        layout.Controls.Add(_pager, 0, 2);
        Controls.Add(layout);
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);

        // Line loading follows every selection change; ReloadAsync also calls it once after
        // rebinding.
        _grid.SelectionChanged += async (_, _) => await LoadSelectedLinesAsync().ConfigureAwait(true);
        _grid.CellDoubleClick += (_, e) =>
        {
            // A row index of -1 is the header row, so a header double-click opens nothing.
            if (e.RowIndex >= 0)
                OpenSelected();
        };
        _pager.PageRequested += async (_, p) => { _page = p; await ReloadAsync().ConfigureAwait(true); };
        // A new page size changes which rows each page holds, so the list returns to page 1.
        _pager.PageSizeChanged += async (_, _) => { _page = 1; await ReloadAsync().ConfigureAwait(true); };
        Load += async (_, _) => await ReloadAsync().ConfigureAwait(true);
    }

    /// <summary>The PDF and Share buttons (PurchaseOrderPdf), in PurchaseOrderListForm.Pdf.cs.</summary>
    partial void AddPdfActions(FlowLayoutPanel bar);

    /// <summary>
    /// Dates, page and page size are always sent, while status and search are sent only when
    /// non-empty. On a failed call the server message is shown and the grid keeps its previous
    /// rows.
    /// </summary>
    private async Task ReloadAsync()
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        var query = new Dictionary<string, string>
        {
            ["from"] = DatePickerHelper.ToApiDate(_from),
            ["to"] = DatePickerHelper.ToApiDate(_to),
            ["page"] = _page.ToString(),
            ["pageSize"] = _pager.PageSize.ToString()
        };
        // No selection and the "All statuses" entry both give "", so the status key is left out.
        var status = (_cmbStatus.SelectedItem as StatusOption)?.Value ?? "";
        if (status.Length > 0)
            query["status"] = status;
        var search = _txtSearch.Text.Trim();
        if (search.Length > 0)
            query["search"] = search;

        var r = await _api.GetAsync("/purchase/orders", query: query).ConfigureAwait(true);
        if (!r.Success || r.Data is not { } data)
        {
            MessageBox.Show(this, r.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (data.TryGetProperty("items", out var items))
            _grid.DataSource = JsonGridHelper.JsonArrayToDataTable(items);
        DataGridViewPresentationHelper.ApplyFriendlyHeaders(_grid);
        // Names match ignoring case, and a "lines" column is hidden if the rows carry one, because
        // lines are shown in the lower grid.
        HideColumns(_grid, "PurchaseOrderId", "SupplierId", "BusinessId", "CreatedByUserId", "lines");
        // A reply without "page" resets the current page to 1.
        _page = data.TryGetProperty("page", out var p) ? p.GetInt32() : 1;
        _pager.SetPageInfo(_page, 0, data.TryGetProperty("totalCount", out var tc) ? tc.GetInt32() : 0);
        // After rebinding, the lower grid is refreshed for whichever row is now current.
        await LoadSelectedLinesAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Clears the lower grid when nothing is selected; otherwise it fetches the full order and
    /// binds its "lines" array.
    /// </summary>
    private async Task LoadSelectedLinesAsync()
    {
        var id = SelectedOrderId();
        if (id <= 0)
        {
            _lines.DataSource = null;
            return;
        }
        _api.SetBearerToken(SessionContext.BearerToken);
        var r = await _api.GetAsync("/purchase/orders/" + id).ConfigureAwait(true);
        // The selection can move during the await: if the user goes from order 12 to order 15
        // before 12's reply arrives, SelectedOrderId is 15, so the stale reply is dropped instead
        // of showing 12's lines under 15.
        if (SelectedOrderId() != id) return;
        // A failed call or a reply without "lines" empties the grid, and no message is shown.
        _lines.DataSource = r.Success && r.Data is { } data && data.TryGetProperty("lines", out var lines)
            ? JsonGridHelper.JsonArrayToDataTable(lines)
            : null;
        DataGridViewPresentationHelper.ApplyFriendlyHeaders(_lines);
        HideColumns(_lines, "PurchaseOrderLineId", "PurchaseOrderId", "BusinessId");
    }

    /// <summary>
    /// Returns 0 when there is no usable selection: no current row, no PurchaseOrderId column, or a
    /// value that does not parse as an int.
    /// </summary>
    private int SelectedOrderId() =>
        _grid.CurrentRow?.DataBoundItem is DataRowView row && row.Row.Table.Columns.Contains("PurchaseOrderId")
        && int.TryParse(row.Row["PurchaseOrderId"]?.ToString(), out var id) ? id : 0;

    /// <summary>
    /// Returns the status as last loaded into the grid, trimmed, or "" when there is no current row
    /// or no Status column.
    /// </summary>
    private string SelectedStatus() =>
        _grid.CurrentRow?.DataBoundItem is DataRowView row && row.Row.Table.Columns.Contains("Status")
            ? (row.Row["Status"]?.ToString() ?? "").Trim()
            : "";

    /// <summary>Id 0 asks for a new order. Without a host the order opens in its own window.</summary>
    private void Open(int id)
    {
        if (_openOrder != null)
            _openOrder(id);
        else
            new PurchaseOrderForm(_api, id).Show();
    }

    private void OpenSelected()
    {
        var id = SelectedOrderId();
        if (id > 0)
            Open(id);
    }

    /// <summary>
    /// This is an exact, case-sensitive match, so any other text, including "", counts as not open.
    /// </summary>
    private static bool IsOpen(string status) => status is "Open" or "PartiallyReceived";

    private async Task ReceiveSelectedAsync()
    {
        var id = SelectedOrderId();
        if (id <= 0)
            return;
        // The check uses the status from the last load, so a stale row can still reach the server,
        // and the server's reply is then shown.
        if (!IsOpen(SelectedStatus()))
        {
            MessageBox.Show(this, $"Order status \"{SelectedStatus()}\" cannot be received.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (MessageBox.Show(this, "Mark the remaining quantity of this order as received?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        _api.SetBearerToken(SessionContext.BearerToken);
        // Posts an empty JSON object, and the server's message is shown whether the post succeeds
        // or fails.
        var r = await _api.PostJsonAsync($"/purchase/orders/{id}/receive", new { }).ConfigureAwait(true);
        MessageBox.Show(this, r.Message, Text, MessageBoxButtons.OK, r.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        if (r.Success)
            await ReloadAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Unlike receive, this asks for a reason instead of a yes/no answer and shows a message only
    /// on failure; a success just reloads the list.
    /// </summary>
    private async Task CancelSelectedAsync()
    {
        var id = SelectedOrderId();
        if (id <= 0)
            return;
        if (!IsOpen(SelectedStatus()))
        {
            MessageBox.Show(this, $"Order status \"{SelectedStatus()}\" cannot be cancelled.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var reason = ReasonPromptDialog.Prompt(this, "Reason to cancel purchase order");
        // An empty or whitespace reason aborts without calling the server.
        if (string.IsNullOrWhiteSpace(reason))
            return;
        _api.SetBearerToken(SessionContext.BearerToken);
        var r = await _api.PostJsonAsync($"/purchase/orders/{id}/cancel", new { reason }).ConfigureAwait(true);
        if (!r.Success)
        {
            MessageBox.Show(this, r.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        await ReloadAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Hides each column whose Name matches any given name, ignoring case; names with no matching
    /// column are skipped.
    /// </summary>
    private static void HideColumns(DataGridView grid, params string[] names)
    {
        foreach (DataGridViewColumn col in grid.Columns)
            if (names.Contains(col.Name, StringComparer.OrdinalIgnoreCase))
                col.Visible = false;
    }

    /// <summary>
    /// ToString returns Label, so the combo shows the friendly text while Value is what goes into
    /// the query.
    /// </summary>
    private sealed record StatusOption(string Value, string Label)
    {
        public override string ToString() => Label;
    }
}
