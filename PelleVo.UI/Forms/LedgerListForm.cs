/*
 * Generic paged list over one API route, extended by screens through Toolbar, AddQuery,
 * OnRowsLoaded and the AddAction and EditAction overrides. ReloadAsync builds a query from the
 * page, the page size, optional dates, the search text and the screen's own keys. It binds the
 * reply's "items" into a DataTable and updates the pager from the reply's paging fields. The
 * shared _page field drives every reload: Load, the search box and page-size changes reset it to
 * 1, and the pager sets it to the page asked for. Edit and delete are routed from the icon
 * columns, double-click, F2 and Delete through the row's primary-key column.
 */
using System.Data;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>
/// The stock-ledger list screens (raw material stock, production entries, stock history, staff
/// stock…) laid out as <see cref="ProductStockForm"/>: optional From / To dates, a search box, a
/// paged grid of the route's rows, and where the screen allows it Add, edit (F2, double-click or
/// the edit icon) and delete with a mandatory reason.
/// </summary>
public class LedgerListForm : Form
{
    protected readonly DorreViaApiClient Api;
    private readonly string _route;
    /// <summary>
    /// Name of the bound table's column that holds a row's id. It is hidden from view and parsed
    /// for edit and delete.
    /// </summary>
    private readonly string _pkColumn;
    private readonly Func<IWin32Window, Task<bool>>? _add;
    private readonly Func<IWin32Window, int, Task<bool>>? _edit;
    private readonly bool _canDelete;
    private readonly bool _dateFilter;
    private readonly TextBox _txtSearch = new() { Width = 240, BorderStyle = BorderStyle.FixedSingle, Tag = "SearchTextBox" };
    /// <summary>
    /// The default range covers the last 30 days, ending today.
    /// </summary>
    private readonly PasteableDateField _from = DatePickerHelper.CreateDatePicker(IstTimeHelper.Today.AddDays(-30));
    private readonly PasteableDateField _to = DatePickerHelper.CreateDatePicker(IstTimeHelper.Today);
    private readonly GridPaginationBar _pager = new() { Dock = DockStyle.Fill };
    private readonly SearchDebounceHelper _searchDebounce;
    private readonly Image _editGlyph = ActionGlyphFactory.CreateEditGlyph(20);
    private readonly Image _deleteGlyph = ActionGlyphFactory.CreateDeleteGlyph(20);
    /// <summary>
    /// The 1-based page to request next; ReloadAsync clamps it to what the reply reports.
    /// </summary>
    private int _page = 1;

    protected readonly DataGridView Grid = new() { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, MultiSelect = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells };

    /// <summary>The filter and button row; screens add their own filters to it.</summary>
    protected readonly FlowLayoutPanel Toolbar = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Padding = new Padding(0, 4, 0, 2) };

    public LedgerListForm(
        DorreViaApiClient api,
        string title,
        string route,
        string pkColumn,
        Func<IWin32Window, Task<bool>>? add = null,
        Func<IWin32Window, int, Task<bool>>? edit = null,
        bool canDelete = false,
        bool dateFilter = true)
    {
        Api = api;
        _route = route;
        _pkColumn = pkColumn;
        _add = add;
        _edit = edit;
        _canDelete = canDelete;
        _dateFilter = dateFilter;
        Text = title;
        Width = 1100;
        Height = 680;
        StartPosition = FormStartPosition.CenterScreen;

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(8) };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48f));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 78f));

        if (dateFilter)
        {
            Toolbar.Controls.Add(new Label { Text = "From", AutoSize = true, Padding = new Padding(0, 8, 6, 0) });
            Toolbar.Controls.Add(_from);
            Toolbar.Controls.Add(new Label { Text = "To", AutoSize = true, Padding = new Padding(10, 8, 6, 0) });
            Toolbar.Controls.Add(_to);
        }

        Toolbar.Controls.Add(new Label { Text = "Search", AutoSize = true, Padding = new Padding(10, 8, 6, 0) });
        Toolbar.Controls.Add(_txtSearch);
        ProductStockForm.Btn(Toolbar, "Load", async (_, _) =>
        {
            _page = 1;
            await ReloadAsync().ConfigureAwait(true);
        }, primary: true);
        // AddAction is read while the derived constructor's body has not yet run. An override is
        // already dispatched here, so it must not depend on state that body sets.
        if (AddAction != null)
            ProductStockForm.Btn(Toolbar, AppShortcuts.AddLabel, async (_, _) =>
            {
                if (await AddAction!(this).ConfigureAwait(true))
                    await ReloadAsync().ConfigureAwait(true);
            }, primary: true);
        // The file name comes from the route; for example "/raw-material/stock" becomes
        // "raw-material-stock.csv".
        ProductStockForm.Btn(Toolbar, "Export CSV", (_, _) => GridExportHelper.TryExportCsv(this, Grid, route.Trim('/').Replace('/', '-') + ".csv"));
        ProductStockForm.Btn(Toolbar, "Print", (_, _) => GridPrintHelper.PrintDataGridView(this, Grid, Text));

        // A search change restarts at page 1. The reload is started without being awaited, since
        // this callback is a plain Action.
        _searchDebounce = new SearchDebounceHelper(_txtSearch, () =>
        {
            _page = 1;
            _ = ReloadAsync();
        }, 380);

        // The column names "__cb_edit" and "__cb_delete" must match the icon columns the helper
        // adds. Header cells (index -1) and rows without data are ignored.
        Grid.CellContentClick += async (_, e) =>
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || !GridActionColumnHelper.TryGetRowData(Grid, e.RowIndex, out var row))
                return;
            var name = Grid.Columns[e.ColumnIndex].Name;
            if (name == "__cb_edit")
                await EditRowAsync(row!).ConfigureAwait(true);
            else if (name == "__cb_delete")
                await DeleteRowAsync(row!).ConfigureAwait(true);
        };
        Grid.CellDoubleClick += async (_, e) =>
        {
            // Chrome columns, such as the icons, are skipped here; clicks on them are handled by
            // CellContentClick above.
            if (e.RowIndex >= 0 && e.ColumnIndex >= 0 && !GridActionColumnHelper.IsChromeColumn(Grid.Columns[e.ColumnIndex])
                && GridActionColumnHelper.TryGetRowData(Grid, e.RowIndex, out var row))
                await EditRowAsync(row!).ConfigureAwait(true);
        };
        // Handled is set so the grid does not also act on the key. Delete reaches DeleteRowAsync
        // even when deleting is off, and that method then returns at once.
        Grid.KeyDown += async (_, e) =>
        {
            if (Grid.CurrentRow is null || !GridActionColumnHelper.TryGetRowData(Grid, Grid.CurrentRow.Index, out var row))
                return;
            if (e.KeyCode == Keys.F2)
            {
                e.Handled = true;
                await EditRowAsync(row!).ConfigureAwait(true);
            }
            else if (e.KeyCode == Keys.Delete)
            {
                e.Handled = true;
                await DeleteRowAsync(row!).ConfigureAwait(true);
            }
        };
        // Runs after every bind, because each load replaces the table and its columns. The delete
        // icon appears only with both an edit action and deleting allowed. With deleting allowed
        // but no edit action, no icons are added and only the Delete key remains.
        Grid.DataBindingComplete += (_, _) =>
        {
            DataGridViewPresentationHelper.ApplyFriendlyHeaders(Grid);
            DataGridViewPresentationHelper.HideTechnicalColumns(Grid, _pkColumn, true);
            if (EditAction != null && _canDelete)
                GridActionColumnHelper.EnsureEditDeleteIconColumns(Grid, _editGlyph, _deleteGlyph, 44);
            else if (EditAction != null)
                GridActionColumnHelper.EnsureEditIconOnly(Grid, _editGlyph, 44);
        };

        _pager.PageRequested += async (_, target) =>
        {
            _page = target;
            await ReloadAsync().ConfigureAwait(true);
        };
        _pager.PageSizeChanged += async (_, _) =>
        {
            _page = 1;
            await ReloadAsync().ConfigureAwait(true);
        };

        var gridFrame = new Panel { Dock = DockStyle.Fill, Tag = "GridFrame", Padding = new Padding(2) };
        gridFrame.Controls.Add(Grid);
        layout.Controls.Add(Toolbar, 0, 0);
        layout.Controls.Add(gridFrame, 0, 1);
        layout.Controls.Add(_pager, 0, 2);
        Controls.Add(layout);
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        // Set after theming, so the pager row is at least as tall as the pager's minimum height,
        // with 78 as the floor.
        layout.RowStyles[2] = new RowStyle(SizeType.Absolute, Math.Max(78, _pager.MinimumSize.Height));

        // The first load happens on Load, once the constructor and any subclass set-up have
        // finished.
        Load += async (_, _) => await ReloadAsync().ConfigureAwait(true);
        // The debounce helper is disposed with the form, so no reload fires after closing.
        FormClosed += (_, _) => _searchDebounce.Dispose();
    }

    /// <summary>Add: true when something was saved (the list then reloads). Defaults to the constructor's.</summary>
    protected virtual Func<IWin32Window, Task<bool>>? AddAction => _add;

    /// <summary>Edit of the row with this id: true when saved. Defaults to the constructor's.</summary>
    protected virtual Func<IWin32Window, int, Task<bool>>? EditAction => _edit;

    /// <summary>The rows shown now (null before the first load).</summary>
    protected DataTable? Table => Grid.DataSource as DataTable;

    /// <summary>Extra query keys of the screen's own filters.</summary>
    protected virtual void AddQuery(Dictionary<string, string> query)
    {
    }

    protected async Task ReloadAsync()
    {
        FormBusy.Enter(this, "Loading…", true);
        try
        {
            // page and pageSize are always sent; the other keys are added only when they apply.
            var q = new Dictionary<string, string> { ["page"] = _page.ToString(), ["pageSize"] = _pager.PageSize.ToString() };
            if (_dateFilter)
            {
                q["from"] = DatePickerHelper.ToApiDate(_from);
                q["to"] = DatePickerHelper.ToApiDate(_to);
            }

            // The trimmed search text is sent only when something other than spaces was typed.
            if (_txtSearch.Text.Trim().Length > 0)
                q["search"] = _txtSearch.Text.Trim();
            // The screen's keys are added last; a subclass writing through the indexer replaces
            // any standard key of the same name.
            AddQuery(q);
            Api.SetBearerToken(SessionContext.BearerToken);
            var res = await Api.GetAsync(_route, query: q).ConfigureAwait(true);
            // On failure the message is shown and the grid keeps its previous rows; the finally
            // block still clears the busy state.
            if (!res.Success || res.Data is not { } root)
            {
                MessageBox.Show(this, res.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Without an "items" array the old rows stay.
            if (root.TryGetProperty("items", out var items))
            {
                Grid.DataSource = JsonGridHelper.JsonArrayToDataTable(items);
                OnRowsLoaded(root);
            }

            // Missing fields default to 1 page, 0 rows and the page that was requested. Example:
            // requested page 5, reply page 5 with totalPages 3 gives page 3. totalPages 0 gives
            // Min 0, then Max 1.
            var tp = root.TryGetProperty("totalPages", out var t) ? t.GetInt32() : 1;
            var tc = root.TryGetProperty("totalCount", out var c) ? c.GetInt32() : 0;
            _page = Math.Max(1, Math.Min(tp, root.TryGetProperty("page", out var p) ? p.GetInt32() : _page));
            _pager.SetPageInfo(_page, tp, tc);
        }
        finally
        {
            FormBusy.Exit(this);
        }
    }

    /// <summary>Runs after each load with the whole reply (totals the screen shows).</summary>
    protected virtual void OnRowsLoaded(System.Text.Json.JsonElement reply)
    {
    }

    /// <summary>
    /// False when the column is missing, the value does not parse, or the value is zero or less. A
    /// database null turns into "" and so fails the parse.
    /// </summary>
    private static bool TryGetId(DataRow row, string column, out int id)
    {
        id = 0;
        return row.Table.Columns.Contains(column) && int.TryParse(row[column]?.ToString(), out id) && id > 0;
    }

    private async Task EditRowAsync(DataRow row)
    {
        // The list is reloaded only when the edit action reports that something was saved.
        if (EditAction != null && TryGetId(row, _pkColumn, out var id) && await EditAction(this, id).ConfigureAwait(true))
            await ReloadAsync().ConfigureAwait(true);
    }

    private async Task DeleteRowAsync(DataRow row)
    {
        if (!_canDelete || !TryGetId(row, _pkColumn, out var id))
            return;
        // Deleting takes two steps: a Yes/No confirmation, then a reason. A blank or cancelled
        // reason stops before any request is sent.
        if (MessageBox.Show(this, "Delete this entry? A reason will be required.", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        var reason = ReasonPromptDialog.Prompt(this, "Delete reason", "Enter reason for deleting this entry (mandatory):");
        if (string.IsNullOrWhiteSpace(reason))
            return;
        FormBusy.Enter(this, "Deleting…", true);
        try
        {
            Api.SetBearerToken(SessionContext.BearerToken);
            // Sends DELETE to route/id with the reason in the JSON body. The reload follows only
            // on success, inside the same busy scope.
            var del = await Api.DeleteJsonAsync($"{_route}/{id}", new { reason }).ConfigureAwait(true);
            if (!del.Success)
                MessageBox.Show(this, del.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            else
                await ReloadAsync().ConfigureAwait(true);
        }
        finally
        {
            FormBusy.Exit(this);
        }
    }
}
