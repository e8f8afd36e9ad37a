/*
 * Shows combo packs one server page at a time in a read-only grid, filtered by a debounced search
 * box and an Active check box, with add, edit, delete and CSV or Excel export. Search, filter,
 * pager and a saved edit all set _listPage and call ReloadListAsync, which binds a new DataTable;
 * the DataBindingComplete handler then adds the icon and image columns, hides internal columns,
 * starts thumbnail loads and styles rows. On the first page, masters without a pack are appended
 * as placeholder rows with pack id 0, and opening one starts a new pack for that master.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Dialogs;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;
using DrawingFont = System.Drawing.Font;
using DrawingImage = System.Drawing.Image;
using DrawingFontStyle = System.Drawing.FontStyle;
using DrawingSize = System.Drawing.Size;

namespace PelleVo.UI.Forms;

public sealed class ComboPackForm : Form
{
    private readonly ApiClient.DorreViaApiClient _api;
    /// <summary>
    /// Runs the search reload after typing pauses; disposed with the image cache when the form
    /// closes.
    /// </summary>
    private readonly SearchDebounceHelper _searchDeb;
    /// <summary>
    /// Thumbnail cache built on the same API client, owned by this form and disposed in the
    /// FormClosed handler.
    /// </summary>
    private readonly BillingProductImageCache _imageCache;
    private readonly TextBox _txtSearch = new() { PlaceholderText = "Search combo name" };
    private readonly CheckBox _chkActive = new() { Text = "Active", AutoSize = true, Checked = true, Margin = new Padding(16, 6, 0, 0) };
    private readonly DataGridView _grid = new();
    private readonly DrawingImage _editGlyph = ActionGlyphFactory.CreateEditGlyph(20);
    private readonly DrawingImage _deleteGlyph = ActionGlyphFactory.CreateDeleteGlyph(20);
    /// <summary>
    /// Name of the image column that is inserted, or moved, to the first position after each
    /// binding.
    /// </summary>
    private const string ColPackImage = "PackImage";
    /// <summary>
    /// Text written into the activeNow cell of placeholder rows for masters that have no pack.
    /// </summary>
    private const string PackNotSetUp = "Pack not set up";
    private readonly GridPaginationBar _pager = new();
    /// <summary>
    /// Requested page number, starting at 1. It goes back to 1 when the search text, the active
    /// filter or the page size changes, and it is overwritten with the page number the server
    /// returns.
    /// </summary>
    private int _listPage = 1;

    public ComboPackForm(ApiClient.DorreViaApiClient api)
    {
        _api = api;
        _imageCache = new BillingProductImageCache(api);
        Text = "Combo Pack Setup";
        Width = 1100;
        Height = 680;
        StartPosition = FormStartPosition.CenterScreen;

        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Padding = new Padding(12, 10, 12, 10)
        };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _txtSearch.BorderStyle = BorderStyle.FixedSingle;
        _txtSearch.Width = 280;
        _txtSearch.Height = 32;
        var leftPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        leftPanel.Controls.Add(_txtSearch);
        leftPanel.Controls.Add(_chkActive);
        root.Controls.Add(leftPanel, 0, 0);

        var btns = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        // Pack id 0 with no master starts the editor for a brand-new pack.
        AddBtn("Add", async (_, _) => await OpenEditorAsync(0).ConfigureAwait(true), true);
        AddBtn("Refresh", async (_, _) => await ReloadListAsync().ConfigureAwait(true));
        AddBtn("Export CSV", (_, _) => GridExportHelper.TryExportCsv(this, _grid, "combo-packs.csv"));
        AddBtn("Export Excel", (_, _) => GridExportHelper.TryExportExcel(this, _grid, "Combo packs", "combo-packs.xlsx"));
        root.Controls.Add(btns, 1, 0);

        _grid.Dock = DockStyle.Fill;
        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // Runs after every DataSource assignment, so headers, hidden columns, icon columns,
        // thumbnails and highlighting are reapplied to whatever columns the new table produced.
        // The image and action columns are ensured before the thumbnail and highlight passes,
        // which write into those columns.
        _grid.DataBindingComplete += delegate
        {
            DataGridViewPresentationHelper.ApplyFriendlyHeaders(_grid);
            if (_grid.Columns.Contains("productCodes"))
                _grid.Columns["productCodes"].HeaderText = "Product code";
            if (_grid.Columns.Contains("activeNow"))
                _grid.Columns["activeNow"].HeaderText = "Active";
            foreach (DataGridViewColumn col in _grid.Columns)
            {
                var name = col.DataPropertyName;
                // Ids, description, nested lines and image fields stay in the table for row
                // lookups but are hidden; both camelCase and PascalCase spellings of the image
                // fields are matched.
                var hide = name is "comboPackId" or "description" or "comboMasterId" or "lines" or "isActive" or "hasImage" or "HasImage" or "imagePath" or "ImagePath";
                if (hide)
                    col.Visible = false;
            }
            GridActionColumnHelper.EnsureEditDeleteIconColumns(_grid, _editGlyph, _deleteGlyph, 44);
            GridActionColumnHelper.SetDataColumnsReadOnly(_grid, true);
            EnsurePackImageColumn();
            LoadPackRowImages();
            HighlightRowsWithoutPack();
        };
        _grid.CellDoubleClick += async delegate (object? _, DataGridViewCellEventArgs e)
        {
            // A header double-click has RowIndex -1 and is ignored.
            if (e.RowIndex < 0)
                return;
            if (!GridActionColumnHelper.TryGetRowData(_grid, e.RowIndex, out var row))
                return;

            // A placeholder row opens the editor for a new pack with its master preselected; see
            // OpenRowAsync.
            await OpenRowAsync(row!).ConfigureAwait(true);
        };
        _grid.CellContentClick += async delegate (object? _, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0)
                return;
            if (!GridActionColumnHelper.TryGetRowData(_grid, e.RowIndex, out var row))
                return;

            // The column name picks the action: the edit icon opens the row, the delete icon
            // deletes, and clicks on other cells do nothing. For a placeholder row, DeleteAsync
            // receives 0 and returns at once.
            var colName = _grid.Columns[e.ColumnIndex].Name;
            if (string.Equals(colName, GridActionColumnHelper.ColEdit, StringComparison.Ordinal))
                await OpenRowAsync(row!).ConfigureAwait(true);
            else if (string.Equals(colName, GridActionColumnHelper.ColDelete, StringComparison.Ordinal))
                await DeleteAsync(PackId(row!)).ConfigureAwait(true);
        };

        _pager.Dock = DockStyle.Fill;
        // A page-size change returns to page 1, because the old page number may lie past the new
        // last page.
        _pager.PageRequested += async (_, p) => { _listPage = p; await ReloadListAsync().ConfigureAwait(true); };
        _pager.PageSizeChanged += async (_, _) => { _listPage = 1; await ReloadListAsync().ConfigureAwait(true); };

        var belowBar = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 2,
            ColumnCount = 1,
            Padding = new Padding(12, 0, 12, 12)
        };
        belowBar.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        belowBar.RowStyles.Add(new RowStyle(SizeType.Absolute, 78));
        belowBar.Controls.Add(_grid, 0, 0);
        belowBar.Controls.Add(_pager, 0, 1);

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2 };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.Controls.Add(root, 0, 0);
        layout.Controls.Add(belowBar, 0, 1);
        Controls.Add(layout);

        // After a typing pause, the search restarts from page 1 and starts the reload without
        // awaiting it.
        _searchDeb = new SearchDebounceHelper(_txtSearch, () =>
        {
            _listPage = 1;
            _ = ReloadListAsync();
        }, 380);
        _chkActive.CheckedChanged += async delegate
        {
            _listPage = 1;
            await ReloadListAsync().ConfigureAwait(true);
        };
        FormClosed += delegate
        {
            _searchDeb.Dispose();
            _imageCache.Dispose();
        };
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        // The first load runs once the form is displayed rather than inside the constructor.
        Shown += async delegate { await ReloadListAsync().ConfigureAwait(true); };

        // Adds a button to the right-hand strip; a primary button is marked with the Tag
        // "Primary".
        void AddBtn(string text, EventHandler h, bool primary = false)
        {
            var b = new Button { Text = text, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new DrawingSize(96, 34) };
            if (primary)
                b.Tag = "Primary";
            b.Click += h;
            b.Margin = new Padding(6, 4, 0, 4);
            btns.Controls.Add(b);
        }
    }

    /// <summary>
    /// Accepts any value whose string form parses as an int, from either the camelCase or
    /// PascalCase column. It returns 0 when neither column exists or parses, and 0 is also the id
    /// given to placeholder rows, so every caller treats a result of 0 or less as "no pack yet".
    /// </summary>
    private static int PackId(DataRow row)
    {
        if (row.Table.Columns.Contains("comboPackId") && int.TryParse(Convert.ToString(row["comboPackId"]), out var id0))
            return id0;
        if (row.Table.Columns.Contains("ComboPackId") && int.TryParse(Convert.ToString(row["ComboPackId"]), out var id1))
            return id1;

        return 0;
    }

    private void EnsurePackImageColumn()
    {
        // On later bindings the column already exists, so only its display position is reset to
        // first.
        if (_grid.Columns.Contains(ColPackImage))
        {
            _grid.Columns[ColPackImage].DisplayIndex = 0;
            return;
        }

        var imgCol = new DataGridViewImageColumn
        {
            Name = ColPackImage,
            HeaderText = "Image",
            Width = 56,
            ImageLayout = DataGridViewImageCellLayout.Zoom
        };
        _grid.Columns.Insert(0, imgCol);
        // Rows are made 48 high to fit the 56-wide zoomed thumbnails. NullValue null leaves rows
        // without an image blank instead of showing the column's default placeholder picture.
        _grid.RowTemplate.Height = 48;
        imgCol.DefaultCellStyle.NullValue = null;
    }

    /// <summary>
    /// A bool or int hasImage decides on its own. Any other value counts as true only when it reads
    /// "1" or "true" in any case, and otherwise the result falls back to a non-blank imagePath. For
    /// example, the string "0" with imagePath "a.png" gives true, while bool false gives false
    /// whatever imagePath holds.
    /// </summary>
    private static bool PackHasImage(DataRow row)
    {
        if (row.Table.Columns.Contains("hasImage"))
        {
            var v = row["hasImage"];
            if (v is bool b)
                return b;
            if (v is int i)
                return i != 0;
            var s = Convert.ToString(v) ?? "";
            if (s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return row.Table.Columns.Contains("imagePath") && !string.IsNullOrWhiteSpace(Convert.ToString(row["imagePath"]));
    }

    /// <summary>
    /// Starts one thumbnail load for each row with a positive pack id and an image. The loads are
    /// not awaited, so the grid appears first and images fill in as they arrive.
    /// </summary>
    private void LoadPackRowImages()
    {
        foreach (DataGridViewRow row in _grid.Rows)
        {
            if (!GridActionColumnHelper.TryGetRowData(_grid, row.Index, out var data))
                continue;

            var packId = PackId(data!);
            if (packId <= 0 || !PackHasImage(data!) || !_grid.Columns.Contains(ColPackImage))
                continue;

            _ = LoadPackThumbAsync(row, packId);
        }
    }

    private async Task LoadPackThumbAsync(DataGridViewRow row, int packId)
    {
        var img = await _imageCache.GetAsync(0, 0, true, packId).ConfigureAwait(true);
        // A rebind while the image was loading can drop the row from the grid; a null DataGridView
        // means it is gone, so nothing is written.
        if (img is null || row.DataGridView is null)
            return;

        try
        {
            row.Cells[ColPackImage].Value = img;
        }
        catch
        {
        }
    }

    /// <summary>
    /// The busy state is cleared in finally, even when the reload throws.
    /// </summary>
    private async Task ReloadListAsync()
    {
        FormBusy.Enter(this, "Loading…", true);
        try
        {
            await ReloadListCoreAsync().ConfigureAwait(true);
        }
        finally
        {
            FormBusy.Exit(this);
        }
    }

    private async Task ReloadListCoreAsync()
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        var query = new Dictionary<string, string>
        {
            ["page"] = _listPage.ToString(CultureInfo.InvariantCulture),
            ["pageSize"] = _pager.PageSize.ToString(CultureInfo.InvariantCulture)
        };
        // Search is trimmed and sent only when something is left; whitespace alone means no search
        // filter.
        var search = _txtSearch.Text.Trim();
        if (search.Length > 0)
            query["search"] = search;
        // Active is always sent, so an unchecked box asks for "0" rather than leaving the filter
        // off.
        query["active"] = _chkActive.Checked ? "1" : "0";
        var response = await _api.GetAsync("/combos/packs", default, query).ConfigureAwait(true);
        // A failed call, or a successful one without data, clears the grid and resets the pager to
        // an empty single page; the warning appears only for a failed call.
        if (!response.Success || response.Data is not { } d)
        {
            _grid.DataSource = null;
            _pager.SetClientPageInfo(1, 0, _pager.PageSize);
            if (!response.Success)
                MessageBox.Show(this, response.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The total comes from totalCount, else from total, else stays 0.
        var totalCount = 0;
        if (d.TryGetProperty("totalCount", out var te) && te.TryGetInt32(out var tc))
            totalCount = tc;
        else if (d.TryGetProperty("total", out var to) && to.TryGetInt32(out var tt))
            totalCount = tt;

        var page = d.TryGetProperty("page", out var pe) && pe.TryGetInt32(out var pr) ? pr : _listPage;
        // The server's totalPages is used when present, raised to at least 1. Otherwise it is
        // computed: totalCount 45 with page size 20 gives Ceiling(2.25) = 3, and totalCount 0
        // gives 1. Math.Max(1, PageSize) keeps the division away from zero.
        var tp = d.TryGetProperty("totalPages", out var te2) && te2.TryGetInt32(out var tpv)
            ? Math.Max(1, tpv)
            : Math.Max(1, (int)Math.Ceiling(totalCount / (double)Math.Max(1, _pager.PageSize)));
        // The page number the server returns replaces the requested one, so the pager shows the
        // page that was actually returned.
        _listPage = page;
        _pager.SetPageInfo(_listPage, tp, totalCount);

        // A missing or empty items array leaves dt null, so the placeholder block below can still
        // build its own table.
        var dt = d.TryGetProperty("items", out var itemsEl) && itemsEl.ValueKind == JsonValueKind.Array && itemsEl.GetArrayLength() > 0
            ? JsonGridHelper.JsonArrayToDataTable(itemsEl)
            : null;

        // Masters without a pack are appended only on the first page, so they appear once rather
        // than on every page.
        if (_listPage <= 1 && d.TryGetProperty("mastersWithoutPack", out var missEl) && missEl.ValueKind == JsonValueKind.Array && missEl.GetArrayLength() > 0)
        {
            dt ??= new DataTable();
            // Adds, as string columns, any of the four columns the placeholder rows fill that the
            // items table lacks or that a new empty table has no columns for.
            string[] gridCols = ["comboPackId", "comboMasterId", "comboName", "activeNow"];
            foreach (var c in gridCols)
            {
                if (!dt.Columns.Contains(c))
                    dt.Columns.Add(c, typeof(string));
            }

            foreach (var item in missEl.EnumerateArray())
            {
                // Entries without a positive comboMasterId are skipped, since OpenRowAsync passes
                // that id on as the master to preselect.
                var mid = item.TryGetProperty("comboMasterId", out var midEl) && midEl.TryGetInt32(out var mv) ? mv : 0;
                if (mid <= 0)
                    continue;

                var row = dt.NewRow();
                // "0" makes PackId return 0, which marks the row for highlighting, for opening as
                // a new pack and for being skipped by delete.
                row["comboPackId"] = "0";
                row["comboMasterId"] = mid.ToString(CultureInfo.InvariantCulture);
                row["comboName"] = item.TryGetProperty("comboName", out var nm) ? nm.GetString() ?? "" : "";
                row["activeNow"] = PackNotSetUp;
                dt.Rows.Add(row);
            }
        }

        // Binding fires DataBindingComplete, which finishes the columns, thumbnails and row
        // styling.
        _grid.DataSource = dt;
    }

    /// <summary>
    /// Returns 0 when the column is absent or does not parse, in which case the editor is opened
    /// without a preselected master.
    /// </summary>
    private static int MasterId(DataRow row)
    {
        return row.Table.Columns.Contains("comboMasterId") && int.TryParse(Convert.ToString(row["comboMasterId"]), out var id) ? id : 0;
    }

    /// <summary>
    /// Placeholder rows get a distinct text colour, italic text and an edit-icon tooltip explaining
    /// that the pack will be created.
    /// </summary>
    private void HighlightRowsWithoutPack()
    {
        foreach (DataGridViewRow row in _grid.Rows)
        {
            if (!GridActionColumnHelper.TryGetRowData(_grid, row.Index, out var data))
                continue;

            if (PackId(data!) <= 0)
            {
                row.DefaultCellStyle.ForeColor = System.Drawing.Color.FromArgb(192, 112, 53);
                row.DefaultCellStyle.Font = new DrawingFont(_grid.Font, DrawingFontStyle.Italic);
                if (_grid.Columns.Contains(GridActionColumnHelper.ColEdit))
                    row.Cells[GridActionColumnHelper.ColEdit].ToolTipText = "Create the combo pack for this combo name";
            }
        }
    }

    private Task OpenRowAsync(DataRow row)
    {
        var id = PackId(row);
        return id <= 0 ? OpenEditorAsync(0, MasterId(row)) : OpenEditorAsync(id);
    }

    /// <summary>
    /// The editor is modal, and the list reloads only after OK, so cancelling leaves the current
    /// page unchanged. The busy state stays entered while the dialog is open and is cleared in
    /// finally.
    /// </summary>
    private async Task OpenEditorAsync(int packId, int preselectMasterId = 0)
    {
        FormBusy.Enter(this, "Loading…", true);
        try
        {
            // OpenRowAsync passes pack id 0 plus the master id for a placeholder row; Add passes 0
            // with no master.
            using var dlg = new ComboPackEditDialog(_api, packId, preselectMasterId);
            if (dlg.ShowDialog(this) == DialogResult.OK)
                await ReloadListAsync().ConfigureAwait(true);
        }
        finally
        {
            FormBusy.Exit(this);
        }
    }

    private async Task DeleteAsync(int packId)
    {
        // Placeholder rows and unparsable ids give 0 and return without asking for confirmation.
        if (packId <= 0)
            return;
        if (MessageBox.Show(this, "Delete this combo pack?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        FormBusy.Enter(this, "Deleting…", true);
        try
        {
            _api.SetBearerToken(SessionContext.BearerToken);
            var response = await _api.DeleteAsync($"/combos/packs/{packId}").ConfigureAwait(true);
            // The caption is "OK" or "Error" instead of the form title; a success reloads the
            // current page.
            MessageBox.Show(this, response.Message, response.Success ? "OK" : "Error", MessageBoxButtons.OK, response.Success ? MessageBoxIcon.Information : MessageBoxIcon.Error);
            if (response.Success)
                await ReloadListAsync().ConfigureAwait(true);
        }
        finally
        {
            FormBusy.Exit(this);
        }
    }
}
