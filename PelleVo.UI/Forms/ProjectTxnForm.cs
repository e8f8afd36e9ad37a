/*
 * Lists project income and expense entries page by page, filtered by the project combo and the
 * search box, and lets the user add, edit or delete them through a nested modal dialog. Load
 * fetches the construction lookups once, fills the project filter from them and then calls
 * ReloadAsync, which every filter, pager and save path also goes through. _page is the only paging
 * state: filter changes reset it to 1, the pager sets it, and ReloadAsync sets it to the page the
 * pager ends on. The dialog gets the same lookups, and a successful save there leads to a reload
 * here.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Dialogs;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>
/// Income and expense entries of the construction projects (/construction/project-txns), with a
/// project filter, search, paging, add, edit and delete. Built like <see cref="TransportTxnForm"/>.
/// </summary>
public sealed class ProjectTxnForm : Form
{
    /// <summary>
    /// Key column of each row: read from grid rows to build the edit and delete URLs, hidden after
    /// binding, and read by the dialog as the record id that picks PUT over POST.
    /// </summary>
    private const string PkColumn = "ProjectTxnId";
    private readonly DorreViaApiClient _api;
    private readonly SearchDebounceHelper _searchDebounce;
    private readonly TextBox _txtSearch = new() { BorderStyle = BorderStyle.FixedSingle, Width = 260 };
    private readonly ComboBox _cmbProject = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 };
    private readonly DataGridView _grid = new();
    private readonly GridPaginationBar _pager = new();
    /// <summary>
    /// Glyphs are made once per form at 20 pixels and handed to the action columns after every
    /// binding.
    /// </summary>
    private readonly Image _editGlyph = ActionGlyphFactory.CreateEditGlyph(20);
    private readonly Image _deleteGlyph = ActionGlyphFactory.CreateDeleteGlyph(20);
    /// <summary>
    /// Page the next ReloadAsync asks for; starts at 1 and goes back to 1 whenever the search, the
    /// project filter or the page size changes.
    /// </summary>
    private int _page = 1;
    /// <summary>
    /// Empty until Load replaces it with the fetched lookups; Add and edit both pass whatever
    /// instance this holds when the dialog opens.
    /// </summary>
    private ConstructionLookups _lookups = new();

    public ProjectTxnForm(DorreViaApiClient api)
    {
        _api = api;
        Text = "Project transaction";
        Width = 1100;
        Height = 640;
        StartPosition = FormStartPosition.CenterParent;

        // Three rows: a fixed 52-pixel toolbar, the grid taking all remaining height, and a fixed
        // 52-pixel pager.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(8) };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));

        var top = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, AutoScroll = true, Padding = new Padding(0, 4, 0, 4) };
        top.Controls.Add(new Label { Text = "Project", AutoSize = true, Padding = new Padding(0, 8, 8, 0) });
        top.Controls.Add(_cmbProject);
        top.Controls.Add(new Label { Text = "Search", AutoSize = true, Padding = new Padding(12, 8, 8, 0) });
        top.Controls.Add(_txtSearch);
        // A null record opens the dialog for a new entry; only a true result, meaning the save
        // succeeded, starts a reload, which is not awaited.
        FlowButton(top, "Add", (_, _) => { if (ProjectTxnEditDialog.Show(this, _api, _lookups, null)) _ = ReloadAsync(); }, true);
        FlowButton(top, "Export Excel", (_, _) => GridExportHelper.TryExportExcel(this, _grid, "Project transactions", "project-transactions.xlsx"));
        FlowButton(top, "Clear", async (_, _) =>
        {
            _txtSearch.Clear();
            // Id 0 is the value ReloadAsync treats as no project filter, since it sends projectId
            // only for ids above 0.
            ConstructionLookupsHelper.SelectId(_cmbProject, 0);
            _page = 1;
            await ReloadAsync().ConfigureAwait(true);
        });
        var print = PrintIconFactory.CreatePrintPicture(36, 44);
        print.Click += (_, _) => GridPrintHelper.PrintDataGridView(this, _grid, Text);
        top.Controls.Add(print);

        // The callback, given 380 as the delay, resets the page to 1 before reloading, so a new
        // search never starts on a page past its results.
        _searchDebounce = new SearchDebounceHelper(_txtSearch, () => { _page = 1; _ = ReloadAsync(); }, 380);
        // Changing the project also restarts at page 1, for the same reason as the search.
        _cmbProject.SelectedIndexChanged += (_, _) => { _page = 1; _ = ReloadAsync(); };

        _grid.Dock = DockStyle.Fill;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.MultiSelect = false;
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells;
        // Clicks on the header row (index -1) or on a row with no bound data are ignored;
        // otherwise the clicked column's name picks edit or delete, and clicks on data columns do
        // nothing.
        _grid.CellContentClick += async (_, e) =>
        {
            if (e.RowIndex < 0 || !GridActionColumnHelper.TryGetRowData(_grid, e.RowIndex, out var row))
                return;
            if (_grid.Columns[e.ColumnIndex].Name == GridActionColumnHelper.ColEdit)
                await EditRowAsync(row!).ConfigureAwait(true);
            else if (_grid.Columns[e.ColumnIndex].Name == GridActionColumnHelper.ColDelete)
                await DeleteRowAsync(row!).ConfigureAwait(true);
        };
        // Keyboard shortcuts act on the current row: F2 edits and Delete deletes.
        _grid.KeyDown += async (_, e) =>
        {
            if (_grid.CurrentRow == null || !GridActionColumnHelper.TryGetRowData(_grid, _grid.CurrentRow.Index, out var row))
                return;
            if (e.KeyCode == Keys.F2)
            {
                // Handled is set before the await because an async handler returns to the grid at
                // its first await, so a later assignment would come too late.
                e.Handled = true;
                await EditRowAsync(row!).ConfigureAwait(true);
            }
            else if (e.KeyCode == Keys.Delete)
            {
                e.Handled = true;
                await DeleteRowAsync(row!).ConfigureAwait(true);
            }
        };
        // Runs after every new DataSource, so headers, the hidden key column, the icon columns and
        // read-only data cells are applied again on each reload.
        _grid.DataBindingComplete += (_, _) =>
        {
            DataGridViewPresentationHelper.ApplyFriendlyHeaders(_grid);
            DataGridViewPresentationHelper.HideTechnicalColumns(_grid, PkColumn, false);
            GridActionColumnHelper.EnsureEditDeleteIconColumns(_grid, _editGlyph, _deleteGlyph, 44);
            GridActionColumnHelper.SetDataColumnsReadOnly(_grid, true);
        };

        _pager.Dock = DockStyle.Fill;
        // The pager reports the wanted page p; it becomes _page before the reload.
        _pager.PageRequested += async (_, p) => { _page = p; await ReloadAsync().ConfigureAwait(true); };
        // A new page size changes how rows split into pages, so the list goes back to page 1.
        _pager.PageSizeChanged += async (_, _) => { _page = 1; await ReloadAsync().ConfigureAwait(true); };

        var frame = new Panel { Dock = DockStyle.Fill, Tag = "GridFrame", Padding = new Padding(2) };
        frame.Controls.Add(_grid);
        layout.Controls.Add(top, 0, 0);
        layout.Controls.Add(frame, 0, 1);
        layout.Controls.Add(_pager, 0, 2);
        Controls.Add(layout);
        // Both calls run after every control has been added, so they act on the finished layout.
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        GridScreenWidthHelper.ApplyForStandardGridScreen(this, layout.Padding, top, _pager);

        // Lookups must load before the project combo can be filled and before Add or edit open,
        // since both hand _lookups to the dialog; the first reload runs only after that.
        Load += async (_, _) =>
        {
            _lookups = await ConstructionLookupsHelper.LoadAsync(_api).ConfigureAwait(true);
            ConstructionLookupsHelper.FillCombo(_cmbProject, _lookups.Projects, true, "All projects", 0);
            await ReloadAsync().ConfigureAwait(true);
        };
        FormClosed += (_, _) => _searchDebounce.Dispose();
    }

    private async Task ReloadAsync()
    {
        // The token is read from the session on each call, so every request carries the current
        // session's token.
        _api.SetBearerToken(SessionContext.BearerToken);
        var query = new Dictionary<string, string>
        {
            ["page"] = _page.ToString(CultureInfo.InvariantCulture),
            ["pageSize"] = _pager.PageSize.ToString(CultureInfo.InvariantCulture)
        };
        // Search is sent only when it is non-blank after trimming; whitespace-only text counts as
        // no search.
        if (_txtSearch.Text.Trim() is { Length: > 0 } s)
            query["search"] = s;
        var projectId = ConstructionLookupsHelper.SelectedId(_cmbProject);
        // An id of 0 (all projects) or less sends no projectId, so the request has no project
        // filter.
        if (projectId > 0)
            query["projectId"] = projectId.ToString(CultureInfo.InvariantCulture);

        var r = await _api.GetAsync("/construction/project-txns", default, query).ConfigureAwait(true);
        // On failure the message is shown and the grid keeps the rows it already had.
        if (!r.Success || r.Data is not { } root)
        {
            MessageBox.Show(this, r.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (root.TryGetProperty("items", out var items))
            _grid.DataSource = JsonGridHelper.JsonArrayToDataTable(items);
        // The page comes from the response, falling back to the requested page; a missing
        // totalCount counts as 0. Example: asking for page 3 with no page field and totalCount 45
        // passes (3, 0, 45).
        _pager.SetPageInfo(root.TryGetProperty("page", out var pg) ? pg.GetInt32() : _page, 0, root.TryGetProperty("totalCount", out var tc) ? tc.GetInt32() : 0);
        // Read back so _page matches the page the pager shows after SetPageInfo.
        _page = _pager.CurrentPage;
    }

    /// <summary>
    /// Opens the dialog with the record fetched again by its key rather than with the grid row's
    /// cells, and reloads the list only when the dialog saved.
    /// </summary>
    private async Task EditRowAsync(DataRow row)
    {
        // A row whose key cell is missing or does not parse is ignored without a message.
        if (!ConstructionLookupsHelper.TryParseId(ConstructionLookupsHelper.Cell(row, PkColumn), out var id))
            return;
        _api.SetBearerToken(SessionContext.BearerToken);
        var r = await _api.GetAsync("/construction/project-txns/" + id).ConfigureAwait(true);
        if (!r.Success || r.Data is not { } data)
        {
            MessageBox.Show(this, r.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // The record may arrive wrapped in an item property or as the object itself; either is
        // passed on.
        if (ProjectTxnEditDialog.Show(this, _api, _lookups, data.TryGetProperty("item", out var item) ? item : data))
            await ReloadAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Deletes the row's record after a Yes answer; the result message is shown either way, titled
    /// OK or Error, and the list reloads only on success.
    /// </summary>
    private async Task DeleteRowAsync(DataRow row)
    {
        if (!ConstructionLookupsHelper.TryParseId(ConstructionLookupsHelper.Cell(row, PkColumn), out var id))
            return;
        if (MessageBox.Show(this, "Delete this project transaction?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        _api.SetBearerToken(SessionContext.BearerToken);
        var r = await _api.DeleteAsync("/construction/project-txns/" + id).ConfigureAwait(true);
        MessageBox.Show(this, r.Message, r.Success ? "OK" : "Error", MessageBoxButtons.OK, r.Success ? MessageBoxIcon.Information : MessageBoxIcon.Error);
        if (r.Success)
            await ReloadAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Adds an auto-sized button to the toolbar; only the Add button passes true and so gets the
    /// Primary tag.
    /// </summary>
    private static void FlowButton(FlowLayoutPanel top, string text, EventHandler onClick, bool primary = false)
    {
        var b = new Button { Text = text, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Tag = primary ? "Primary" : null };
        b.Click += onClick;
        top.Controls.Add(b);
    }

    /// <summary>
    /// One entry: project, income or expense, its head (the project's income heads, or the expense
    /// heads), date, amount and notes. POST for a new entry, PUT for a saved one.
    /// </summary>
    private sealed class ProjectTxnEditDialog : Form
    {
        private readonly DorreViaApiClient _api;
        private readonly ConstructionLookups _lookups;
        /// <summary>
        /// Key of the record being edited, or 0 for a new entry; above 0 selects the edit title and
        /// PUT on save.
        /// </summary>
        private readonly long _id;
        private readonly ComboBox _cmbProject = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
        private readonly ComboBox _cmbType = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
        private readonly ComboBox _cmbHead = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
        /// <summary>
        /// Starts at today; the constructor changes it only when the record's TxnAt parses.
        /// </summary>
        private readonly PasteableDateField _dtp = DatePickerHelper.CreateDatePicker(IstTimeHelper.Today);
        private readonly TextBox _txtAmount = new() { Dock = DockStyle.Fill };
        private readonly TextBox _txtNotes = new() { Dock = DockStyle.Fill };

        /// <summary>
        /// Runs the dialog modally and disposes it on return; true only when SaveAsync set
        /// DialogResult.OK after a successful request.
        /// </summary>
        public static bool Show(IWin32Window owner, DorreViaApiClient api, ConstructionLookups lookups, JsonElement? record)
        {
            using var dlg = new ProjectTxnEditDialog(api, lookups, record);
            return dlg.ShowDialog(owner) == DialogResult.OK;
        }

        private ProjectTxnEditDialog(DorreViaApiClient api, ConstructionLookups lookups, JsonElement? record)
        {
            _api = api;
            _lookups = lookups;
            // With no record, rec is a default JsonElement; Id and Str test record for null first,
            // so rec is read only when a record exists, and they give 0 or an empty string
            // otherwise.
            var rec = record ?? default;
            int Id(string name) => record == null ? 0 : ConstructionLookupsHelper.ReadInt(rec, name);
            string Str(string name) => record == null ? "" : ConstructionLookupsHelper.ReadString(rec, name);
            _id = Id(PkColumn);
            // A record whose key is 0 or less is treated as new and will be POSTed.
            Text = _id > 0 ? "Edit — Project transaction" : "Add — Project transaction";
            Width = 520;
            Height = 380;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;

            ConstructionLookupsHelper.FillCombo(_cmbProject, lookups.Projects, false, "", Id("ProjectId"));
            // A new entry starts with no project chosen, so SaveAsync's project check forces a
            // choice.
            if (record == null)
                _cmbProject.SelectedIndex = -1;
            _cmbType.Items.AddRange(["Income", "Expense"]);
            // Only a case-insensitive Expense selects index 1; any other value, including none,
            // means Income.
            _cmbType.SelectedIndex = Str("TxnType").Equals("Expense", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            // The handlers are attached after the type is set, and FillHeads then runs once with
            // the saved head id; later project or type changes refill the heads with 0 as the
            // selection, so an earlier head choice is not kept.
            _cmbProject.SelectedIndexChanged += (_, _) => FillHeads(0);
            _cmbType.SelectedIndexChanged += (_, _) => FillHeads(0);
            FillHeads(Id("HeadId"));
            // If TxnAt is missing or does not parse, the date stays at today.
            if (DatePickerHelper.TryParsePastedValue(Str("TxnAt"), out var at, false))
                _dtp.Value = at;
            _txtAmount.Text = Str("Amount");
            // Notes are read only when present as a JSON string; null or any other kind gives an
            // empty box.
            _txtNotes.Text = record != null && rec.TryGetProperty("Notes", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() : "";

            var table = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(12) };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            var r = 0;
            // Each label and editor pair takes the next row, labels in the 130-pixel column; r
            // advances once per pair.
            foreach (var (label, editor) in new (string, Control)[]
                     {
                         ("Project *", _cmbProject), ("Type", _cmbType), ("Head", _cmbHead), ("Date", _dtp),
                         ("Amount (₹) *", _txtAmount), ("Notes", _txtNotes)
                     })
            {
                table.Controls.Add(MasterEditUiHelper.CreateFormLabel(label), 0, r);
                table.Controls.Add(editor, 1, r++);
            }
            var save = new Button { Text = "Save", Tag = "Primary" };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            // Save does not close the dialog by itself; SaveAsync sets DialogResult only on
            // success.
            save.Click += async (_, _) => await SaveAsync().ConfigureAwait(true);
            Controls.Add(table);
            Controls.Add(DialogChromeHelper.BuildStandardFooter(save, cancel));
            // Escape and the Cancel button both close with DialogResult.Cancel, so Show returns
            // false.
            CancelButton = cancel;
            ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        }

        /// <summary>Income heads belong to a project (those of another project are left out); expense heads are shared.</summary>
        private void FillHeads(int selectedId)
        {
            // Income heads with ProjectId 0 are listed for every project. Example: with project 7
            // selected, income heads of projects 0 and 7 are listed and those of project 5 are
            // not; for Expense every expense head is listed whatever the project.
            var projectId = ConstructionLookupsHelper.SelectedId(_cmbProject);
            var heads = _cmbType.SelectedIndex == 1
                ? _lookups.Expenses
                : _lookups.Incomes.Where(i => i.ProjectId == 0 || i.ProjectId == projectId);
            // The given id is the head to select; 0 is passed after a project or type change.
            ConstructionLookupsHelper.FillCombo(_cmbHead, heads, false, "", selectedId);
        }

        private async Task SaveAsync()
        {
            // The project must be a chosen item with an id above 0.
            if (_cmbProject.SelectedItem is not ConstructionIdName project || project.Id <= 0)
            {
                MessageBox.Show(this, "Select a project.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Invariant culture with NumberStyles.Number accepts thousands separators, so 1,250.50
            // parses to 1250.50; blank, zero or negative amounts are rejected.
            if (!decimal.TryParse(_txtAmount.Text.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) || amount <= 0m)
            {
                MessageBox.Show(this, "Enter the amount.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // A head is optional: with none chosen, HeadId is sent as null and HeadName as an
            // empty string.
            var head = _cmbHead.SelectedItem as ConstructionIdName;
            var body = new
            {
                ProjectId = project.Id,
                ProjectName = project.Name,
                TxnType = _cmbType.SelectedItem?.ToString() ?? "Income",
                HeadId = head?.Id,
                HeadName = head?.Name ?? "",
                TxnAt = DatePickerHelper.ToApiDate(_dtp),
                Amount = amount,
                Notes = _txtNotes.Text.Trim()
            };
            _api.SetBearerToken(SessionContext.BearerToken);
            // A saved record (id above 0) is updated with PUT on its URL; a new one is created
            // with POST.
            var res = _id > 0
                ? await _api.PutJsonAsync("/construction/project-txns/" + _id, body).ConfigureAwait(true)
                : await _api.PostJsonAsync("/construction/project-txns", body).ConfigureAwait(true);
            // On failure the dialog stays open with the user's input so it can be corrected and
            // saved again.
            if (!res.Success)
            {
                MessageBox.Show(this, res.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // Setting DialogResult closes the modal dialog and makes Show return true.
            DialogResult = DialogResult.OK;
        }
    }
}
