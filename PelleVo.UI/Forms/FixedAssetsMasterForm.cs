/*
 * Shows a paged, searchable grid of fixed assets from the API, with add, edit, delete, export and
 * print actions. ReloadAsync is the one path that loads data. It builds the query from _page, the
 * pager's page size and the trimmed search text, binds the returned items to the grid and passes
 * the totals back to the pager. Typing in search, pager events, Clear, F5 and each successful add,
 * edit or delete all end in ReloadAsync. Payment modes are loaded on Load before the first reload
 * and again before each edit, and the dialogs receive that list.
 */
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Text.Json;
using System.Windows.Forms;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Dialogs;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>Fixed assets with paging and search.</summary>
public sealed class FixedAssetsMasterForm : Form
{
    private readonly DorreViaApiClient _api;
    private readonly TextBox _txtSearch = new();
    private readonly DataGridView _grid = new();
    private readonly GridPaginationBar _pager = new();
    /// <summary>
    /// Both 20-pixel glyphs are reused each time DataBindingComplete makes sure the edit and delete
    /// icon columns exist.
    /// </summary>
    private readonly Image _editGlyph = ActionGlyphFactory.CreateEditGlyph(20);
    private readonly Image _deleteGlyph = ActionGlyphFactory.CreateDeleteGlyph(20);
    private readonly SearchDebounceHelper _searchDebounce;
    /// <summary>
    /// One-based page number. It goes back to 1 whenever the search, the page size or Clear changes
    /// the result set.
    /// </summary>
    private int _page = 1;
    /// <summary>
    /// ReloadAsync overwrites this from _pager.PageSize on every call, so the pager's value is the
    /// one that counts.
    /// </summary>
    private int _pageSize = 50;
    /// <summary>
    /// Column holding the record id. It is hidden from view but read by DeleteRowAsync to build the
    /// delete URL.
    /// </summary>
    private const string PkColumn = "FixedAssetId";
    /// <summary>
    /// Active payment mode names, with case-insensitive duplicates removed and sorted. The list is
    /// replaced as a whole and never changed in place, and it becomes empty if loading throws.
    /// </summary>
    private List<string> _paymentModes = new();

    public FixedAssetsMasterForm(DorreViaApiClient api)
    {
        _api = api;
        Text = "Fixed assets";
        Width = 1100;
        Height = 640;
        StartPosition = FormStartPosition.CenterScreen;

        var shell = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(8) };
        shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
        var top = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoScroll = false, Padding = new Padding(0, 4, 0, 4), Margin = new Padding(0) };
        top.Controls.Add(new Label { Text = "Search", AutoSize = true, Padding = new Padding(0, 8, 8, 0) });
        _txtSearch.BorderStyle = BorderStyle.FixedSingle;
        _txtSearch.Width = 320;
        // Multiline is set so the 34-pixel Height applies; a single-line TextBox sizes its height
        // to the font.
        _txtSearch.Multiline = true;
        _txtSearch.Height = 34;
        _txtSearch.Margin = new Padding(3, 2, 3, 2);
        top.Controls.Add(_txtSearch);
        AddButton("Add", (_, _) => AddSync(), true);
        AddButton("Export CSV", (_, _) => GridExportHelper.TryExportCsv(this, _grid, "fixed-assets.csv"));
        AddButton("Export Excel", (_, _) => GridExportHelper.TryExportExcel(this, _grid, "Fixed assets", "fixed-assets.xlsx"));
        AddButton("Clear", async (_, _) => await ClearAndReloadAsync().ConfigureAwait(true));
        var printPic = PrintIconFactory.CreatePrintPicture(36, 44);
        printPic.Click += (_, _) => GridPrintHelper.PrintDataGridView(this, _grid, Text);
        new ToolTip().SetToolTip(printPic, AppShortcuts.PrintToolTip);
        top.Controls.Add(printPic);
        // About 380 ms after typing stops, the search returns to page 1 and starts a reload
        // without awaiting it.
        _searchDebounce = new SearchDebounceHelper(_txtSearch, () =>
        {
            _page = 1;
            _ = ReloadAsync();
        }, 380);

        _grid.Dock = DockStyle.Fill;
        _grid.ReadOnly = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.MultiSelect = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells;
        // These async lambdas resume on the UI thread through ConfigureAwait(true), because the
        // handlers then touch the grid and show message boxes.
        _grid.CellContentClick += async (_, e) => await OnGridCellContentClickAsync(e).ConfigureAwait(true);
        _grid.CellDoubleClick += async (_, e) => await OnGridCellDoubleClickAsync(e).ConfigureAwait(true);
        _grid.KeyDown += async (_, e) => await OnGridKeyDownAsync(e).ConfigureAwait(true);
        // Runs after every new DataSource. Each page arrives as a fresh DataTable, so headers,
        // hidden columns, icon columns and column order are applied again for every page.
        _grid.DataBindingComplete += (_, _) =>
        {
            DataGridViewPresentationHelper.ApplyFriendlyHeaders(_grid);
            DataGridViewPresentationHelper.HideTechnicalColumns(_grid, PkColumn, false);
            if (_grid.Columns.Contains("CreatedByUserId"))
            {
                _grid.Columns["CreatedByUserId"].Visible = false;
            }

            GridActionColumnHelper.EnsureEditDeleteIconColumns(_grid, _editGlyph, _deleteGlyph, 44);
            GridActionColumnHelper.SetDataColumnsReadOnly(_grid);
            // Missing names are skipped, so only the columns present are moved to the front in
            // this order.
            MoveColumnsFirst(_grid, ["AssetName", "Category", "PurchaseDate", "LineBookValue", "PurchaseAmount", "Quantity", "PaymentMode", "VendorName", "Status"]);
        };

        _pager.Dock = DockStyle.Fill;
        _pager.PageRequested += async (_, p) =>
        {
            _page = p;
            await ReloadAsync().ConfigureAwait(true);
        };
        // A new page size returns to page 1, because the old page number may lie past the end of
        // the new paging.
        _pager.PageSizeChanged += async (_, s) =>
        {
            _pageSize = s;
            _page = 1;
            await ReloadAsync().ConfigureAwait(true);
        };

        var gridBand = new Panel { Dock = DockStyle.Fill, Tag = "GridFrame", Padding = new Padding(2) };
        gridBand.Controls.Add(_grid);
        shell.Controls.Add(top, 0, 0);
        shell.Controls.Add(gridBand, 0, 1);
        shell.Controls.Add(_pager, 0, 2);
        Controls.Add(shell);
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        GridScreenWidthHelper.ApplyForStandardGridScreen(this, shell.Padding, top, _pager);
        AppShortcuts.Attach(this,
            new AppShortcuts.ShortcutBinding { KeyCode = Keys.F5, Execute = () => _ = ReloadAsync() },
            new AppShortcuts.ShortcutBinding { KeyCode = Keys.N, Modifiers = Keys.Control, Execute = AddSync },
            new AppShortcuts.ShortcutBinding { KeyCode = Keys.P, Modifiers = Keys.Control, Execute = () => GridPrintHelper.PrintDataGridView(this, _grid, Text) },
            new AppShortcuts.ShortcutBinding { KeyCode = Keys.C, Modifiers = Keys.Control | Keys.Shift, Execute = () => GridExportHelper.TryExportCsv(this, _grid, "fixed-assets.csv") },
            new AppShortcuts.ShortcutBinding { KeyCode = Keys.X, Modifiers = Keys.Control | Keys.Shift, Execute = () => GridExportHelper.TryExportExcel(this, _grid, "Fixed assets", "fixed-assets.xlsx") },
            new AppShortcuts.ShortcutBinding { KeyCode = Keys.L, Modifiers = Keys.Control | Keys.Shift, Execute = () => _ = ClearAndReloadAsync() });

        // Payment modes are awaited before the first reload, so the list is ready before any row
        // can be opened.
        Load += async (_, _) =>
        {
            await LoadPaymentModesAsync().ConfigureAwait(true);
            await ReloadAsync().ConfigureAwait(true);
        };
        FormClosed += (_, _) => _searchDebounce.Dispose();

        // Local helper that adds toolbar buttons to top. The primary one gets the same "Primary"
        // tag as the preview form's Print button.
        void AddButton(string text, EventHandler h, bool primary = false)
        {
            var b = new Button { Text = text, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            if (primary)
            {
                b.Tag = "Primary";
            }

            b.Click += h;
            top.Controls.Add(b);
        }
    }

    /// <summary>
    /// The dialog is modal and returns true when it saved. It receives the cached payment modes,
    /// while edits load them again first.
    /// </summary>
    private void AddSync()
    {
        if (FixedAssetEditDialog.ShowAdd(this, _api, _paymentModes))
        {
            _ = ReloadAsync();
        }
    }

    /// <summary>
    /// Empties the search box and returns to page 1 so the reload shows the whole unfiltered list.
    /// </summary>
    private async Task ClearAndReloadAsync()
    {
        _txtSearch.Clear();
        _page = 1;
        await ReloadAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Requests the first 500 payment modes and keeps only items whose IsActive reads as true. An
    /// item with no IsActive property is skipped; an unreadable IsActive falls back to true and is
    /// kept. Names are trimmed and blank names are dropped. For example "Cash", " cash " and "Bank"
    /// become Bank and Cash, since Distinct keeps the first spelling it sees. A failed or malformed
    /// response returns early and leaves the previous list in place.
    /// </summary>
    private async Task LoadPaymentModesAsync()
    {
        try
        {
            _api.SetBearerToken(SessionContext.BearerToken);
            var q = new Dictionary<string, string>
            {
                ["pageSize"] = "500",
                ["page"] = "1"
            };
            var r = await _api.GetAsync("/masters/payment-modes", query: q).ConfigureAwait(true);
            if (!r.Success || r.Data is not JsonElement data || !data.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
            {
                return;
            }

            var values = new List<string>();
            foreach (var it in items.EnumerateArray())
            {
                if (!it.TryGetProperty("IsActive", out var activeEl) || !ReadBoolValue(activeEl, true))
                {
                    continue;
                }

                var name = it.TryGetProperty("Name", out var nameEl) ? (nameEl.GetString() ?? string.Empty).Trim() : string.Empty;
                if (name.Length > 0)
                {
                    values.Add(name);
                }
            }

            _paymentModes = values.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch
        {
            _paymentModes = new List<string>();
        }
    }

    /// <summary>
    /// Accepts JSON true/false, whole numbers (any nonzero value is true) and strings holding
    /// "true"/"false" in any case or integer text. For example "0" gives false, while "yes" or 1.5
    /// gives the fallback.
    /// </summary>
    private static bool ReadBoolValue(JsonElement value, bool fallback)
    {
        if (value.ValueKind == JsonValueKind.True)
        {
            return true;
        }

        if (value.ValueKind == JsonValueKind.False)
        {
            return false;
        }

        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var n))
        {
            return n != 0;
        }

        if (value.ValueKind == JsonValueKind.String)
        {
            var text = (value.GetString() ?? string.Empty).Trim();
            if (bool.TryParse(text, out var parsedBool))
            {
                return parsedBool;
            }

            if (int.TryParse(text, out var parsedInt))
            {
                return parsedInt != 0;
            }
        }

        return fallback;
    }

    /// <summary>
    /// Header clicks (row -1) are ignored. The row is read first, then the column name decides
    /// between edit and delete. A click on any other column does nothing.
    /// </summary>
    private async Task OnGridCellContentClickAsync(DataGridViewCellEventArgs e)
    {
        if (e.RowIndex < 0)
        {
            return;
        }

        if (!GridActionColumnHelper.TryGetRowData(_grid, e.RowIndex, out var data))
        {
            return;
        }

        var colName = _grid.Columns[e.ColumnIndex].Name;
        if (string.Equals(colName, GridActionColumnHelper.ColEdit, StringComparison.Ordinal))
        {
            await EditRowAsync(data).ConfigureAwait(true);
        }
        else if (string.Equals(colName, GridActionColumnHelper.ColDelete, StringComparison.Ordinal))
        {
            await DeleteRowAsync(data).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Double-clicking the edit or delete icon columns does not also open the editor, because the
    /// helper's chrome columns are excluded.
    /// </summary>
    private async Task OnGridCellDoubleClickAsync(DataGridViewCellEventArgs e)
    {
        if (e.RowIndex < 0 || e.ColumnIndex < 0)
        {
            return;
        }

        if (GridActionColumnHelper.IsChromeColumn(_grid.Columns[e.ColumnIndex]))
        {
            return;
        }

        if (!GridActionColumnHelper.TryGetRowData(_grid, e.RowIndex, out var data))
        {
            return;
        }

        await EditRowAsync(data).ConfigureAwait(true);
    }

    private async Task OnGridKeyDownAsync(KeyEventArgs e)
    {
        if (_grid.CurrentRow == null)
        {
            return;
        }

        if (!GridActionColumnHelper.TryGetRowData(_grid, _grid.CurrentRow.Index, out var data))
        {
            return;
        }

        // Handled is set before the await. The KeyDown handler hands control back to the grid at
        // its first await, so setting it later would have no effect.
        if (e.KeyCode == Keys.F2)
        {
            e.Handled = true;
            await EditRowAsync(data).ConfigureAwait(true);
        }
        else if (e.KeyCode == Keys.Delete)
        {
            e.Handled = true;
            await DeleteRowAsync(data).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Payment modes are loaded again before each edit, so the dialog lists modes added or
    /// deactivated since the form opened.
    /// </summary>
    private async Task EditRowAsync(DataRow row)
    {
        await LoadPaymentModesAsync().ConfigureAwait(true);
        if (FixedAssetEditDialog.ShowEdit(this, _api, row, _paymentModes))
        {
            await ReloadAsync().ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Deletes only when the row carries a positive id and the user confirms. The server's message
    /// is shown either way, and the grid reloads only on success.
    /// </summary>
    private async Task DeleteRowAsync(DataRow row)
    {
        if (!row.Table.Columns.Contains(PkColumn))
        {
            return;
        }

        if (!TryParseFixedAssetGridId(row[PkColumn], out var id))
        {
            return;
        }

        if (MessageBox.Show(this, "Delete this fixed asset?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        _api.SetBearerToken(SessionContext.BearerToken);
        var r = await _api.DeleteAsync($"/finance/fixed-assets/{id.ToString()}").ConfigureAwait(true);
        MessageBox.Show(this, r.Message, r.Success ? "OK" : "Error", MessageBoxButtons.OK, r.Success ? MessageBoxIcon.Information : MessageBoxIcon.Error);
        if (r.Success)
        {
            await ReloadAsync().ConfigureAwait(true);
        }
    }

    private async Task ReloadAsync()
    {
        _pageSize = _pager.PageSize;
        _api.SetBearerToken(SessionContext.BearerToken);
        var q = new Dictionary<string, string>
        {
            ["page"] = _page.ToString(),
            ["pageSize"] = _pageSize.ToString()
        };
        var s = _txtSearch.Text.Trim();
        if (s.Length > 0)
        {
            q["search"] = s;
        }

        var r = await _api.GetAsync("/finance/fixed-assets", query: q).ConfigureAwait(true);
        // On failure a warning is shown and the grid keeps its current rows.
        if (!r.Success || r.Data is not JsonElement data)
        {
            MessageBox.Show(this, r.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // If the response has no items, the old DataSource stays, but the pager below is still
        // updated.
        if (data.TryGetProperty("items", out var items))
        {
            _grid.DataSource = JsonGridHelper.JsonArrayToDataTable(items);
        }

        // Uses the server's page and totalCount when present; otherwise it falls back to the
        // requested page and a total of 0.
        var page = data.TryGetProperty("page", out var pg) ? pg.GetInt32() : _page;
        var totalCount = data.TryGetProperty("totalCount", out var tc) ? tc.GetInt32() : 0;
        _pager.SetPageInfo(page, 0, totalCount);
        // Reads the pager's current page back so _page matches what the pager shows.
        _page = _pager.CurrentPage;
    }

    /// <summary>
    /// Tries a cascade of parses so ids shown with grouping separators or stray text still resolve.
    /// "1,234" succeeds in an invariant-style culture and gives 1234. "-5" fails both integer
    /// parses, because no sign is allowed, and the decimal parse then rejects it as non-positive.
    /// </summary>
    private static bool TryParseFixedAssetGridId(object? cell, out long id)
    {
        id = 0;
        var s = cell?.ToString()?.Trim() ?? "";
        if (s.Length == 0)
        {
            return false;
        }

        if (long.TryParse(s, NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out id) && id > 0)
        {
            return true;
        }

        if (long.TryParse(s, NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out id) && id > 0)
        {
            return true;
        }

        // A whole decimal value such as "99.0" is read as 99; a fraction, negative or zero fails.
        if (decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var d))
        {
            id = d > 0 && d == decimal.Truncate(d) && d <= long.MaxValue ? (long)d : 0;
            return id > 0;
        }

        // Last resort: keeps only the digits, so "#42" gives 42. A digit run too long for a long
        // fails to parse and returns false.
        var digits = new string(s.Where(char.IsDigit).ToArray());
        return long.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out id) && id > 0;
    }

    /// <summary>
    /// Gives the listed columns display positions 0, 1, 2 and so on in order, leaving no gaps where
    /// a name is absent.
    /// </summary>
    private static void MoveColumnsFirst(DataGridView grid, IReadOnlyList<string> names)
    {
        var idx = 0;
        foreach (var n in names)
        {
            if (grid.Columns.Contains(n))
            {
                grid.Columns[n]!.DisplayIndex = idx++;
            }
        }
    }
}
