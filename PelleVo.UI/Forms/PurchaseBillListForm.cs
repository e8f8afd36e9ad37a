/*
 * Browses purchase bills page by page for a date range and optional search, with the selected
 * bill's item lines shown beneath. ReloadAsync fills the bill grid and then loads the lines for
 * whichever row is current, and each later selection change loads lines again through
 * LoadSelectedLinesAsync. Line loading and deletion both read the selected bill's id through Cell,
 * which also gives deletion its paid amount. _page is reset by Load and by page-size changes, set
 * by the pager and replaced with the page each response reports.
 */
using System.Data;
using System.Globalization;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>Saved purchase bills with their lines; a bill with nothing paid on it can be deleted.</summary>
public sealed class PurchaseBillListForm : Form
{
    private readonly DorreViaApiClient _api;
    /// <summary>
    /// Defaults to the first of the current month: on the 17th, AddDays(1 - 17) moves back 16 days
    /// to the 1st.
    /// </summary>
    private readonly PasteableDateField _from = DatePickerHelper.CreateDatePicker(IstTimeHelper.Today.AddDays(1 - IstTimeHelper.Today.Day));
    private readonly PasteableDateField _to = DatePickerHelper.CreateDatePicker(IstTimeHelper.Today);
    private readonly TextBox _txtSearch = new() { Width = 180, BorderStyle = BorderStyle.FixedSingle };
    private readonly DataGridView _grid = new() { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
    private readonly DataGridView _lines = new() { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
    private readonly GridPaginationBar _pager = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Page requested next; ReloadAsync replaces it with the page the response reports, or 1.
    /// </summary>
    private int _page = 1;

    public PurchaseBillListForm(DorreViaApiClient api)
    {
        _api = api;
        Text = "Purchase Bills";
        Width = 1200;
        Height = 700;

        var top = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true, AutoSize = true, Padding = new Padding(4, 6, 4, 6) };
        Label Lab(string t) => new() { Text = t, AutoSize = true, Padding = new Padding(8, 8, 4, 0) };
        top.Controls.Add(Lab("From"));
        top.Controls.Add(_from);
        top.Controls.Add(Lab("To"));
        top.Controls.Add(_to);
        top.Controls.Add(Lab("Search"));
        top.Controls.Add(_txtSearch);
        var btnLoad = new Button { Text = "Load", AutoSize = true, Tag = "Primary" };
        var btnDelete = new Button { Text = "Delete Bill", AutoSize = true };
        // Load starts again at page 1 because the range or the search may have changed.
        btnLoad.Click += async (_, _) => { _page = 1; await ReloadAsync().ConfigureAwait(true); };
        btnDelete.Click += async (_, _) => await DeleteSelectedAsync().ConfigureAwait(true);
        top.Controls.Add(btnLoad);
        top.Controls.Add(btnDelete);
        PurchaseScreenHelp.Add(top, this, "PURCHASE_BILL_LIST");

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

        // Each selection change loads the newly selected bill's lines.
        _grid.SelectionChanged += async (_, _) => await LoadSelectedLinesAsync().ConfigureAwait(true);
        _pager.PageRequested += async (_, p) => { _page = p; await ReloadAsync().ConfigureAwait(true); };
        _pager.PageSizeChanged += async (_, _) => { _page = 1; await ReloadAsync().ConfigureAwait(true); };
        // The first page loads for the default range when the form opens.
        Load += async (_, _) => await ReloadAsync().ConfigureAwait(true);
    }

    private async Task ReloadAsync()
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        // From and to are always sent; search only when it is non-blank after trimming.
        var query = new Dictionary<string, string>
        {
            ["from"] = DatePickerHelper.ToApiDate(_from),
            ["to"] = DatePickerHelper.ToApiDate(_to),
            ["page"] = _page.ToString(),
            ["pageSize"] = _pager.PageSize.ToString()
        };
        var search = _txtSearch.Text.Trim();
        if (search.Length > 0)
            query["search"] = search;
        var r = await _api.GetAsync("/purchase/bills", query: query).ConfigureAwait(true);
        // On failure the message is shown and both grids keep what they had.
        if (!r.Success || r.Data is not { } data)
        {
            MessageBox.Show(this, r.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (data.TryGetProperty("items", out var items))
            _grid.DataSource = JsonGridHelper.JsonArrayToDataTable(items);
        DataGridViewPresentationHelper.ApplyFriendlyHeaders(_grid);
        // The id column is hidden from view but stays in the row data, where Cell reads it.
        DataGridViewPresentationHelper.HideTechnicalColumns(_grid, "PurchaseBillId");
        // A lines column, if the list response has one, is hidden; lines are fetched per bill
        // instead.
        if (_grid.Columns.Contains("lines"))
            _grid.Columns["lines"].Visible = false;
        // The response's page wins; a missing page field gives 1.
        _page = data.TryGetProperty("page", out var p) ? p.GetInt32() : 1;
        _pager.SetPageInfo(_page, 0, data.TryGetProperty("totalCount", out var tc) ? tc.GetInt32() : 0);
        // Awaited so the lines pane matches the row that is current after rebinding, or clears
        // when no row is current.
        await LoadSelectedLinesAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Fetches the selected bill by id and shows its lines; with no valid id the lines grid is
    /// cleared.
    /// </summary>
    private async Task LoadSelectedLinesAsync()
    {
        // Cell returns a decimal, cast to int for the id; 0 means there is no usable selection.
        var id = (int)Cell("PurchaseBillId");
        if (id <= 0)
        {
            _lines.DataSource = null;
            return;
        }
        _api.SetBearerToken(SessionContext.BearerToken);
        var r = await _api.GetAsync("/purchase/bills/" + id).ConfigureAwait(true);
        // If the selection moved while the request ran, the result is dropped so an older bill's
        // lines cannot replace those of the newer selection.
        if ((int)Cell("PurchaseBillId") != id) return;
        // A failed request or a response without lines clears the grid instead of leaving the
        // previous bill's lines.
        _lines.DataSource = r.Success && r.Data is { } data && data.TryGetProperty("lines", out var lines)
            ? JsonGridHelper.JsonArrayToDataTable(lines)
            : null;
        DataGridViewPresentationHelper.ApplyFriendlyHeaders(_lines);
    }

    /// <summary>A number from the selected row; 0 with no selection, no such column or no number.</summary>
    private decimal Cell(string column) =>
        _grid.CurrentRow?.DataBoundItem is DataRowView row && row.Row.Table.Columns.Contains(column)
        && decimal.TryParse(row.Row[column]?.ToString(), NumberStyles.Number, CultureInfo.CurrentCulture, out var d) ? d : 0m;

    /// <summary>
    /// Deletes the selected bill only when it has an id, no paid amount above 0 and the user
    /// confirms.
    /// </summary>
    private async Task DeleteSelectedAsync()
    {
        var id = (int)Cell("PurchaseBillId");
        if (id <= 0)
            return;
        // A bill with any payment applied is refused before the question; a missing or unparsable
        // PaidAmount reads as 0 and passes this check.
        if (Cell("PaidAmount") > 0m)
        {
            MessageBox.Show(this, "This bill has payments applied. Only an unpaid bill can be deleted.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (MessageBox.Show(this, "Delete this purchase bill?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        _api.SetBearerToken(SessionContext.BearerToken);
        var r = await _api.DeleteAsync("/purchase/bills/" + id).ConfigureAwait(true);
        MessageBox.Show(this, r.Message, r.Success ? "OK" : "Error", MessageBoxButtons.OK, r.Success ? MessageBoxIcon.Information : MessageBoxIcon.Error);
        // Reloading after success also refreshes the lines pane.
        if (r.Success)
            await ReloadAsync().ConfigureAwait(true);
    }
}
