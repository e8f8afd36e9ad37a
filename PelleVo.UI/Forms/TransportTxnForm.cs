/*
 * Shows transport transactions fetched page by page from "/construction/transport-txns", filtered
 * by an optional customer and a search text. The customer combo, the debounced search box and the
 * pagination bar each set or reset _page and then call ReloadAsync. ReloadAsync rebuilds the query
 * from the current control values and binds the returned "items" array to the grid. On load,
 * lookups are fetched before the first reload so that the customer filter is filled. Edit and
 * delete are reached through icon columns, double-click, F2 and Delete; each path resolves the
 * row's TransportTxnId and reloads only after a successful dialog or delete.
 */
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Dialogs;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;
using System.Data;
using System.Globalization;
using System.Text.Json;

namespace PelleVo.UI.Forms;

public sealed class TransportTxnForm : Form
{
    /// <summary>
    /// Key column: it stays hidden in the grid and is the source of the id used for edit and
    /// delete.
    /// </summary>
    private const string PkColumn = "TransportTxnId";
    private readonly DorreViaApiClient _api;
    private readonly SearchDebounceHelper _searchDebounce;
    private readonly TextBox _txtSearch = new();
    private readonly ComboBox _cmbCustomer = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 };
    private readonly DataGridView _grid = new();
    private readonly GridPaginationBar _pager = new();
    private readonly Image _editGlyph = ActionGlyphFactory.CreateEditGlyph(20);
    private readonly Image _deleteGlyph = ActionGlyphFactory.CreateDeleteGlyph(20);
    /// <summary>
    /// One-based page number. Each filter change resets it to 1, and after every successful reload
    /// it is read back from the pager.
    /// </summary>
    private int _page = 1;
    private int _pageSize = 50;
    /// <summary>
    /// Replaced by each RefreshLookupsAsync call; only its Customers list is used here.
    /// </summary>
    private ConstructionLookups _lookups = new();

    public TransportTxnForm(DorreViaApiClient api)
    {
        _api = api;
        Text = "Transport transaction";
        Width = 1100;
        Height = 640;
        StartPosition = FormStartPosition.CenterParent;

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(8)
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));

        var top = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoScroll = true, Padding = new Padding(0, 4, 0, 4) };
        top.Controls.Add(new Label { Text = "Customer", AutoSize = true, Padding = new Padding(0, 8, 8, 0) });
        top.Controls.Add(_cmbCustomer);
        top.Controls.Add(new Label { Text = "Search", AutoSize = true, Padding = new Padding(12, 8, 8, 0) });
        _txtSearch.BorderStyle = BorderStyle.FixedSingle;
        _txtSearch.Width = 260;
        // Multiline is needed so the 34-pixel Height takes effect, because a single-line TextBox
        // derives its height from its font.
        _txtSearch.Multiline = true;
        _txtSearch.Height = 34;
        top.Controls.Add(_txtSearch);
        FlowButton(top, "Add", (_, _) => AddSync(), true);
        FlowButton(top, "Export CSV", (_, _) => GridExportHelper.TryExportCsv(this, _grid, "transport-transactions.csv"));
        FlowButton(top, "Export Excel", (_, _) => GridExportHelper.TryExportExcel(this, _grid, "Transport transactions", "transport-transactions.xlsx"));
        FlowButton(top, "Clear", async (_, _) => await ClearAndReloadAsync().ConfigureAwait(true));
        var print = PrintIconFactory.CreatePrintPicture(36, 44);
        print.Click += (_, _) => GridPrintHelper.PrintDataGridView(this, _grid, Text);
        new ToolTip().SetToolTip(print, AppShortcuts.PrintToolTip);
        top.Controls.Add(print);

        // Runs after 380 ms without typing. It resets to page 1 because the filtered result set
        // changes, and it does not await the reload.
        _searchDebounce = new SearchDebounceHelper(_txtSearch, () =>
        {
            _page = 1;
            _ = ReloadAsync();
        }, 380);

        // A new customer changes the result set, so paging restarts at page 1.
        _cmbCustomer.SelectedIndexChanged += (_, _) =>
        {
            _page = 1;
            _ = ReloadAsync();
        };

        _grid.Dock = DockStyle.Fill;
        _grid.ReadOnly = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.MultiSelect = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells;
        _grid.CellContentClick += async (_, e) => await OnGridCellContentClickAsync(e).ConfigureAwait(true);
        _grid.CellDoubleClick += async (_, e) => await OnGridCellDoubleClickAsync(e).ConfigureAwait(true);
        _grid.KeyDown += async (_, e) => await OnGridKeyDownAsync(e).ConfigureAwait(true);
        // Fires after every new DataSource, and each reload binds a fresh DataTable. The hiding
        // and the icon columns therefore have to be reapplied every time.
        _grid.DataBindingComplete += (_, _) =>
        {
            DataGridViewPresentationHelper.ApplyFriendlyHeaders(_grid);
            DataGridViewPresentationHelper.HideTechnicalColumns(_grid, PkColumn, false);
            // Both casings of the lines column are checked, so whichever casing the JSON carries
            // is hidden.
            foreach (var n in new[] { "ProjectId", "ProjectName", "CustomerId", "lines", "Lines" })
            {
                if (_grid.Columns.Contains(n))
                    _grid.Columns[n].Visible = false;
            }

            // The cell-click handler acts only on columns named "__cb_edit" and "__cb_delete".
            GridActionColumnHelper.EnsureEditDeleteIconColumns(_grid, _editGlyph, _deleteGlyph, 44);
            GridActionColumnHelper.SetDataColumnsReadOnly(_grid, true);
        };

        _pager.Dock = DockStyle.Fill;
        // The pager supplies the target page directly.
        _pager.PageRequested += async (_, p) =>
        {
            _page = p;
            await ReloadAsync().ConfigureAwait(true);
        };
        // Switching the page size returns to page 1, since the old page number refers to the old
        // page size.
        _pager.PageSizeChanged += async (_, s) =>
        {
            _pageSize = s;
            _page = 1;
            await ReloadAsync().ConfigureAwait(true);
        };

        var usage = new Panel { Dock = DockStyle.Fill, Tag = "GridFrame", Padding = new Padding(2) };
        usage.Controls.Add(_grid);
        layout.Controls.Add(top, 0, 0);
        layout.Controls.Add(usage, 0, 1);
        layout.Controls.Add(_pager, 0, 2);
        Controls.Add(layout);
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        GridScreenWidthHelper.ApplyForStandardGridScreen(this, layout.Padding, top, _pager);

        // Lookups load first so the customer combo is populated before ReloadAsync reads its
        // selected id.
        Load += async (_, _) =>
        {
            await RefreshLookupsAsync().ConfigureAwait(true);
            await ReloadAsync().ConfigureAwait(true);
        };

        // Disposed on close so the debounce callback cannot start a reload on a closed form.
        FormClosed += (_, _) => _searchDebounce.Dispose();
    }

    private void AddSync()
    {
        // Reloads only when the dialog reports a save. The reload is not awaited.
        if (TransportTxnEditDialog.ShowAdd(this, _api))
            _ = ReloadAsync();
    }

    private async Task ClearAndReloadAsync()
    {
        _txtSearch.Clear();
        // Id 0 counts as "no customer filter", because ReloadAsync adds customerId only when the
        // id is greater than 0.
        ConstructionLookupsHelper.SelectId(_cmbCustomer, 0);
        _page = 1;
        await ReloadAsync().ConfigureAwait(true);
    }

    private async Task RefreshLookupsAsync()
    {
        // The current selection is remembered so that FillCombo can restore it after refilling the
        // list.
        var keep = ConstructionLookupsHelper.SelectedId(_cmbCustomer);
        _lookups = await ConstructionLookupsHelper.LoadAsync(_api, 0).ConfigureAwait(true);
        ConstructionLookupsHelper.FillCombo(_cmbCustomer, _lookups.Customers, true, "All customers", keep);
    }

    private async Task ReloadAsync()
    {
        // The pager holds the authoritative page size, so the field is synced from it before the
        // query is built.
        _pageSize = _pager.PageSize;
        // The token is set from SessionContext before each request so the call uses the current
        // session.
        _api.SetBearerToken(SessionContext.BearerToken);
        var query = new Dictionary<string, string>
        {
            ["page"] = _page.ToString(CultureInfo.InvariantCulture),
            ["pageSize"] = _pageSize.ToString(CultureInfo.InvariantCulture)
        };
        // Empty or whitespace-only search text is left out of the query entirely.
        var s = _txtSearch.Text.Trim();
        if (s.Length > 0)
            query["search"] = s;

        var cx = ConstructionLookupsHelper.SelectedId(_cmbCustomer);
        if (cx > 0)
            query["customerId"] = cx.ToString(CultureInfo.InvariantCulture);

        var r = await _api.GetAsync("/construction/transport-txns", default, query).ConfigureAwait(true);
        // On failure only a warning is shown; the grid and the pager keep their previous contents.
        if (!r.Success || r.Data is null)
        {
            MessageBox.Show(this, r.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var root = r.Data.Value;
        // If "items" is missing, the old rows stay bound while the page info below is still
        // updated.
        if (root.TryGetProperty("items", out var items))
            _grid.DataSource = JsonGridHelper.JsonArrayToDataTable(items);

        // Falls back to the requested page and a total of 0. Example: a response with page 3 and
        // totalCount 120 leads to SetPageInfo(3, 0, 120), and _page is then read back from the
        // pager so the two agree.
        var pg = root.TryGetProperty("page", out var pgEl) ? pgEl.GetInt32() : _page;
        var total = root.TryGetProperty("totalCount", out var tcEl) ? tcEl.GetInt32() : 0;
        _pager.SetPageInfo(pg, 0, total);
        _page = _pager.CurrentPage;
    }

    private async Task OnGridCellContentClickAsync(DataGridViewCellEventArgs e)
    {
        // A negative row index is the header row.
        if (e.RowIndex < 0)
            return;

        var colName = _grid.Columns[e.ColumnIndex].Name;
        if (!GridActionColumnHelper.TryGetRowData(_grid, e.RowIndex, out var row))
            return;

        // Clicks on ordinary data cells match neither name and do nothing.
        if (string.Equals(colName, "__cb_edit", StringComparison.Ordinal))
            await EditRowAsync(row).ConfigureAwait(true);
        else if (string.Equals(colName, "__cb_delete", StringComparison.Ordinal))
            await DeleteRowAsync(row).ConfigureAwait(true);
    }

    private async Task OnGridCellDoubleClickAsync(DataGridViewCellEventArgs e)
    {
        if (e.RowIndex < 0 || e.ColumnIndex < 0)
            return;
        // Icon columns are skipped so that double-clicking an edit or delete icon does not also
        // open the editor through this path.
        if (GridActionColumnHelper.IsChromeColumn(_grid.Columns[e.ColumnIndex]))
            return;
        if (!GridActionColumnHelper.TryGetRowData(_grid, e.RowIndex, out var row))
            return;
        await EditRowAsync(row).ConfigureAwait(true);
    }

    private async Task OnGridKeyDownAsync(KeyEventArgs e)
    {
        // Without a current row, such as in an empty grid, keys are ignored.
        if (_grid.CurrentRow is null)
            return;
        if (!GridActionColumnHelper.TryGetRowData(_grid, _grid.CurrentRow.Index, out var row))
            return;

        if (e.KeyCode == Keys.F2)
        {
            // Handled must be set before the await, because the key event has already returned
            // once the await yields.
            e.Handled = true;
            await EditRowAsync(row).ConfigureAwait(true);
        }
        else if (e.KeyCode == Keys.Delete)
        {
            e.Handled = true;
            await DeleteRowAsync(row).ConfigureAwait(true);
        }
    }

    private async Task EditRowAsync(DataRow row)
    {
        // If the key column is absent or unparsable, the row is silently ignored.
        if (!row.Table.Columns.Contains(PkColumn))
            return;
        if (!ConstructionLookupsHelper.TryParseId(row[PkColumn], out var id))
            return;
        // The list reloads only when the edit dialog reports a change.
        if (await TransportTxnEditDialog.ShowEditAsync(this, _api, id).ConfigureAwait(true))
            await ReloadAsync().ConfigureAwait(true);
    }

    private async Task DeleteRowAsync(DataRow row)
    {
        if (!row.Table.Columns.Contains(PkColumn))
            return;
        if (!ConstructionLookupsHelper.TryParseId(row[PkColumn], out var id))
            return;

        // Nothing is sent unless the user confirms with Yes.
        if (MessageBox.Show(this, "Delete this transport transaction?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        _api.SetBearerToken(SessionContext.BearerToken);
        var r = await _api.DeleteAsync("/construction/transport-txns/" + id).ConfigureAwait(true);
        // The server message is shown for both outcomes, but only success triggers a reload.
        MessageBox.Show(this, r.Message, r.Success ? "OK" : "Error", MessageBoxButtons.OK, r.Success ? MessageBoxIcon.Information : MessageBoxIcon.Error);
        if (r.Success)
            await ReloadAsync().ConfigureAwait(true);
    }

    private static void FlowButton(FlowLayoutPanel top, string text, EventHandler onClick, bool primary = false)
    {
        var b = new Button { Text = text, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        // Only buttons created with primary set get the "Primary" tag; in this form that is the
        // Add button.
        if (primary)
            b.Tag = "Primary";
        b.Click += onClick;
        top.Controls.Add(b);
    }
}
