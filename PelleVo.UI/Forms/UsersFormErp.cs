/*
 * Lists the business's users page by page from the admin users API, with a debounced search box
 * and a pager. A user is edited in UserEditDialog, opened by the edit icon, a double-click or F2.
 * Search, the pager, Clear, F5, Load and an OK from the dialog all call ReloadAsync. ReloadAsync
 * builds the query from _page, _pageSize and the search text, then clamps _page to what the server
 * reports. Login as user passes the selected row's UserId to the main window for impersonation.
 */
using System.Data;
using System.Globalization;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>
/// Power user (USERS): the users of the current business — search, page, add and edit them in
/// <see cref="UserEditDialog"/>, the way <see cref="MasterCrudForm"/> lists a master.
/// </summary>
public sealed class UsersFormErp : Form
{
    private readonly DorreViaApiClient _api;
    private readonly TextBox _txtSearch = new() { Width = 320, BorderStyle = BorderStyle.FixedSingle, Tag = "SearchTextBox" };
    private readonly DataGridView _grid = new();
    private readonly GridPaginationBar _pager = new() { Dock = DockStyle.Fill };
    private readonly SearchDebounceHelper _searchDebounce;
    private readonly Image _editGlyph = ActionGlyphFactory.CreateEditGlyph(20);
    /// <summary>
    /// The current page counts from 1; it and the rows per page are sent with every request. Both
    /// change through the pager, search and Clear.
    /// </summary>
    private int _page = 1;
    private int _pageSize = 50;

    public UsersFormErp(DorreViaApiClient api)
    {
        _api = api;
        Text = "Users";
        Width = 1000;
        Height = 640;
        StartPosition = FormStartPosition.CenterParent;

        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(8) };
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));

        var top = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Padding = new Padding(0, 4, 0, 4) };
        var btnAdd = new Button { Text = AppShortcuts.WithShortcut("Add user...", "Ctrl+N"), Tag = "Primary", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var btnClear = new Button { Text = AppShortcuts.ClearLabel, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var btnLoginAs = new Button { Text = "Login as user", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        top.Controls.Add(new Label { Text = "Search", AutoSize = true, Padding = new Padding(0, 8, 8, 0) });
        top.Controls.Add(_txtSearch);
        top.Controls.Add(btnAdd);
        top.Controls.Add(btnClear);
        top.Controls.Add(btnLoginAs);
        // When the debounce helper fires, paging restarts at page 1 and a reload starts without
        // being awaited.
        _searchDebounce = new SearchDebounceHelper(_txtSearch, () =>
        {
            _page = 1;
            _ = ReloadAsync();
        }, 380);

        _grid.Dock = DockStyle.Fill;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.MultiSelect = false;
        _grid.AllowUserToAddRows = false;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // Only clicks on the edit icon column open the editor, and header clicks, where the row
        // index is -1, are ignored.
        _grid.CellContentClick += async (_, e) =>
        {
            if (e.RowIndex >= 0 && e.ColumnIndex >= 0 && _grid.Columns[e.ColumnIndex].Name == GridActionColumnHelper.ColEdit)
                await EditAsync(e.RowIndex).ConfigureAwait(true);
        };
        _grid.CellDoubleClick += async (_, e) =>
        {
            if (e.RowIndex >= 0)
                await EditAsync(e.RowIndex).ConfigureAwait(true);
        };
        _grid.KeyDown += async (_, e) =>
        {
            // F2 edits the current row and marks the key as handled.
            if (e.KeyCode != Keys.F2 || _grid.CurrentRow is null)
                return;
            e.Handled = true;
            await EditAsync(_grid.CurrentRow.Index).ConfigureAwait(true);
        };
        // This runs after each bind, because a new DataSource rebuilds the columns. The edit icon
        // column is added and the data columns made read-only here.
        _grid.DataBindingComplete += (_, _) =>
        {
            DataGridViewPresentationHelper.ApplyFriendlyHeaders(_grid);
            DataGridViewPresentationHelper.HideTechnicalColumns(_grid, "UserId", false);
            GridActionColumnHelper.EnsureEditIconOnly(_grid, _editGlyph);
            GridActionColumnHelper.SetDataColumnsReadOnly(_grid, true);
        };

        _pager.PageRequested += async (_, targetPage) =>
        {
            _page = targetPage;
            await ReloadAsync().ConfigureAwait(true);
        };
        // A new page size resets to page 1, because the old page number may be past the new last
        // page.
        _pager.PageSizeChanged += async (_, newSize) =>
        {
            _pageSize = newSize;
            _page = 1;
            await ReloadAsync().ConfigureAwait(true);
        };
        btnAdd.Click += async (_, _) =>
        {
            // An id of 0 with no row opens the dialog for a new user.
            using var dlg = new UserEditDialog(_api, 0, null);
            if (dlg.ShowDialog(this) == DialogResult.OK)
                await ReloadAsync().ConfigureAwait(true);
        };
        btnLoginAs.Click += async (_, _) =>
        {
            // This needs a current row with a numeric UserId and this form hosted inside MainForm;
            // otherwise the click does nothing.
            if (_grid.CurrentRow is { } current && GridActionColumnHelper.TryGetRowData(_grid, current.Index, out var row) && row is not null
                && int.TryParse(row["UserId"]?.ToString(), out var userId) && TopLevelControl is MainForm main)
                await main.ImpersonateUserAsync(userId).ConfigureAwait(true);
        };
        btnClear.Click += async (_, _) =>
        {
            _txtSearch.Clear();
            _page = 1;
            await ReloadAsync().ConfigureAwait(true);
        };

        panel.Controls.Add(top, 0, 0);
        panel.Controls.Add(_grid, 0, 1);
        panel.Controls.Add(_pager, 0, 2);
        Controls.Add(panel);
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        GridScreenWidthHelper.ApplyForStandardGridScreen(this, panel.Padding, top, _pager);
        // F5 starts a reload without awaiting it. Ctrl+N clicks Add, so both paths share the same
        // handler.
        AppShortcuts.Attach(this,
            new AppShortcuts.ShortcutBinding { KeyCode = Keys.F5, Modifiers = Keys.None, Execute = () => _ = ReloadAsync() },
            new AppShortcuts.ShortcutBinding { KeyCode = Keys.N, Modifiers = Keys.Control, Execute = () => btnAdd.PerformClick() });

        Load += async (_, _) => await ReloadAsync().ConfigureAwait(true);
        // The debounce helper is disposed when the form closes.
        FormClosed += (_, _) => _searchDebounce.Dispose();
    }

    private async Task ReloadAsync()
    {
        // The busy state is entered before the request and left in finally, so an early return on
        // error also clears it.
        FormBusy.Enter(this, "Loading…", true);
        try
        {
            var q = new Dictionary<string, string>
            {
                ["page"] = _page.ToString(CultureInfo.InvariantCulture),
                ["pageSize"] = _pageSize.ToString(CultureInfo.InvariantCulture),
            };
            // A blank or whitespace-only search is left out of the query.
            if (_txtSearch.Text.Trim().Length > 0)
                q["search"] = _txtSearch.Text.Trim();
            _api.SetBearerToken(SessionContext.BearerToken);
            var response = await _api.GetAsync("/admin/users", default, q).ConfigureAwait(true);
            if (!response.Success || response.Data is not { } data)
            {
                MessageBox.Show(this, response.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // A response without items keeps the old rows in the grid, while the pager still
            // updates.
            if (data.TryGetProperty("items", out var items))
                _grid.DataSource = JsonGridHelper.JsonArrayToDataTable(items);
            var returnedPage = data.TryGetProperty("page", out var p) ? p.GetInt32() : _page;
            var totalPages = data.TryGetProperty("totalPages", out var tp) ? tp.GetInt32() : 1;
            var totalCount = data.TryGetProperty("totalCount", out var tc) ? tc.GetInt32() : 0;
            // The server's page is clamped to the range 1 to totalPages. For example, page 5 with
            // 3 total pages becomes 3, and 0 total pages gives 1.
            _page = Math.Max(1, Math.Min(totalPages, returnedPage));
            _pager.SetPageInfo(_page, totalPages, totalCount);
        }
        finally
        {
            FormBusy.Exit(this);
        }
    }

    private async Task EditAsync(int rowIndex)
    {
        // Rows without a positive numeric UserId are skipped, so nothing opens for them.
        if (!GridActionColumnHelper.TryGetRowData(_grid, rowIndex, out var row) || row is null
            || !row.Table.Columns.Contains("UserId") || !int.TryParse(row["UserId"]?.ToString(), out var userId) || userId <= 0)
            return;
        using var dlg = new UserEditDialog(_api, userId, row);
        if (dlg.ShowDialog(this) == DialogResult.OK)
            await ReloadAsync().ConfigureAwait(true);
    }
}
