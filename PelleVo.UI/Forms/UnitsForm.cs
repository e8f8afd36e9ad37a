/*
 * Shows the unit-of-measure master list as a paged, searchable grid backed by the "/masters/uoms"
 * API, and lets the user add, edit and deactivate units. Every data change goes through
 * ReloadAsync, which asks the API for the current page and search term, rebinds the grid and syncs
 * the pager. The current page and page size live in _page and _pageSize, which the search box, the
 * Clear button and the pager reset or change before each reload. Add and edit both build a JSON
 * object, pass it through MasterEntityEditDialog, and send the edited JSON back to the server. The
 * bearer token is set again from SessionContext before every request.
 */
using System.Data;
using System.Text.Json;
using System.Text.Json.Nodes;
using PelleVo.ApiClient;
using PelleVo.UI.Dialogs;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

public sealed class UnitsForm : Form
{
    /// <summary>
    /// Entity key passed to MasterEntityEditDialog so it knows which master it is editing.
    /// </summary>
    private const string Entity = "uoms";
    /// <summary>
    /// Primary-key column name: hidden in the grid, read to build the edit and delete URLs, and
    /// stripped from PUT bodies.
    /// </summary>
    private const string PkColumn = "UomId";

    private readonly DorreViaApiClient _api;
    private readonly TextBox _txtSearch = new();
    private readonly DataGridView _grid = new();
    private readonly GridPaginationBar _pager = new();
    private readonly SearchDebounceHelper _searchDebounce;
    private readonly Image _editGlyph = ActionGlyphFactory.CreateEditGlyph(20);
    private readonly Image _deleteGlyph = ActionGlyphFactory.CreateDeleteGlyph(20);
    /// <summary>
    /// One-based page number, clamped against the server's page count after each reload.
    /// </summary>
    private int _page = 1;
    private int _pageSize = 50;

    public UnitsForm(DorreViaApiClient api)
    {
        _api = api;
        Text = "Units";
        Width = 1000;
        Height = 640;
        StartPosition = FormStartPosition.CenterParent;

        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4,
            Padding = new Padding(8)
        };
        // Four rows in order: a fixed 48 px search bar, an auto-sized help panel, the grid taking
        // all remaining height, and a fixed 52 px pager; the Controls.Add calls below must use the
        // same row indices.
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));

        var top = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Padding = new Padding(0, 4, 0, 4)
        };
        top.Controls.Add(new Label
        {
            Text = "Search",
            AutoSize = true,
            Padding = new Padding(0, 8, 8, 0)
        });
        _txtSearch.BorderStyle = BorderStyle.FixedSingle;
        _txtSearch.Width = 320;
        // A multiline TextBox is used here so that the Height of 34 is honoured.
        _txtSearch.Multiline = true;
        _txtSearch.Height = 34;
        _txtSearch.Margin = new Padding(3, 2, 3, 2);
        top.Controls.Add(_txtSearch);

        var btnAdd = new Button { Text = AppShortcuts.AddLabel, Tag = "Primary", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var btnClear = new Button { Text = AppShortcuts.ClearLabel, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        top.Controls.Add(btnAdd);
        top.Controls.Add(btnClear);
        // A new search term changes the result set, so the page is reset to 1 before reloading;
        // the reload task is discarded because the callback returns nothing to await.
        _searchDebounce = new SearchDebounceHelper(_txtSearch, () =>
        {
            _page = 1;
            _ = ReloadAsync();
        }, 380);

        _grid.Dock = DockStyle.Fill;
        // The grid as a whole stays editable; only the data columns are made read-only after each
        // binding, by SetDataColumnsReadOnly.
        _grid.ReadOnly = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.MultiSelect = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
        // ConfigureAwait(true) keeps each handler's continuation on the UI thread, which is needed
        // because they all touch controls and show message boxes.
        _grid.CellContentClick += async (_, e) => await OnGridCellContentClickAsync(e).ConfigureAwait(true);
        _grid.CellDoubleClick += async (_, e) => await OnGridCellDoubleClickAsync(e).ConfigureAwait(true);
        _grid.KeyDown += async (_, e) => await OnGridKeyDownAsync(e).ConfigureAwait(true);
        // Each DataSource assignment in ReloadCoreAsync binds a new DataTable, so headers, hidden
        // columns, icon columns and read-only flags are applied again after every binding.
        _grid.DataBindingComplete += (_, _) =>
        {
            DataGridViewPresentationHelper.ApplyFriendlyHeaders(_grid);
            DataGridViewPresentationHelper.HideTechnicalColumns(_grid, PkColumn, true);
            GridActionColumnHelper.EnsureEditDeleteIconColumns(_grid, _editGlyph, _deleteGlyph, 44);
            GridActionColumnHelper.SetDataColumnsReadOnly(_grid, true);
        };

        _pager.Dock = DockStyle.Fill;
        _pager.PageRequested += async (_, targetPage) =>
        {
            _page = targetPage;
            await ReloadAsync().ConfigureAwait(true);
        };
        // A new page size changes how rows split across pages, so the view goes back to page 1.
        _pager.PageSizeChanged += async (_, newSize) =>
        {
            _pageSize = newSize;
            _page = 1;
            await ReloadAsync().ConfigureAwait(true);
        };

        btnAdd.Click += async (_, _) => await AddAsync().ConfigureAwait(true);
        btnClear.Click += async (_, _) =>
        {
            _txtSearch.Clear();
            _page = 1;
            await ReloadAsync().ConfigureAwait(true);
        };

        var gridHost = new Panel { Dock = DockStyle.Fill, Tag = "GridFrame", Padding = new Padding(2) };
        gridHost.Controls.Add(_grid);
        var help = BuildHelpPanel(panel);

        panel.Controls.Add(top, 0, 0);
        panel.Controls.Add(help, 0, 1);
        panel.Controls.Add(gridHost, 0, 2);
        panel.Controls.Add(_pager, 0, 3);
        Controls.Add(panel);
        // The theme is applied only after every control is in the tree.
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        GridScreenWidthHelper.ApplyForStandardGridScreen(this, panel.Padding, top, _pager);

        Load += async (_, _) => await ReloadAsync().ConfigureAwait(true);
        // The debounce helper is disposed when the form closes.
        FormClosed += (_, _) => _searchDebounce.Dispose();
    }

    private const string HelpTitle = "What is a unit (UOM)?";

    private const string HelpText =
        "A Unit of Measure (UOM) tells how an item is counted or measured — for example PCS (pieces), BOX, KG, GM, LTR or ML.\n\n" +
        "Where it is used\n" +
        "  •  Organic product, finished product and raw material masters — each item has a Default UOM.\n" +
        "  •  Billing, sales orders, purchase orders, credit notes and debit notes — the unit shown with each line quantity.\n" +
        "  •  Stock, production and low-stock alerts — quantities are tracked in the item’s unit.\n" +
        "  •  Reports, printed invoices and the online store — quantities are shown with their unit.\n\n" +
        "Why it matters\n" +
        "  •  Keeps quantities consistent, so \"10\" always means the same thing (10 PCS vs 10 KG) in bills, stock and reports.\n" +
        "  •  Add each unit once here and pick it everywhere else. The code is generated automatically; the name is what users see.";

    /// <summary>Collapsible help panel: toggle link + wrapped body.</summary>
    private static Control BuildHelpPanel(TableLayoutPanel root)
    {
        // Stacks the toggle link above the body text; the body starts visible, which matches the
        // "(hide)" caption.
        var panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = new Padding(0, 0, 0, 6)
        };

        var toggle = new LinkLabel
        {
            Text = "ⓘ  What is a unit (UOM)?  (hide)",
            AutoSize = true,
            Font = new Font(SystemFonts.MessageBoxFont ?? SystemFonts.DefaultFont, FontStyle.Bold),
            Margin = new Padding(0, 0, 0, 4)
        };

        var body = new Label
        {
            Text = HelpText,
            AutoSize = true,
            Margin = new Padding(16, 0, 0, 0)
        };

        toggle.LinkClicked += (_, _) =>
        {
            // Each click flips the body's visibility and rewrites the caption to name the action
            // the next click will take.
            body.Visible = !body.Visible;
            toggle.Text = "ⓘ  What is a unit (UOM)?" + (body.Visible ? "  (hide)" : "  (show)");
        };

        // A fixed MaximumSize width with height 0 makes the auto-sized label wrap its text at that
        // width. For example, a root 1000 px wide with 8 px padding each side gives 1000 - 16 - 16
        // - 8 = 960; the width never goes below 240.
        void ApplyWrapWidth() =>
            body.MaximumSize = new Size(Math.Max(240, root.ClientSize.Width - root.Padding.Horizontal - body.Margin.Horizontal - 8), 0);
        // The wrap width is recomputed whenever the root resizes, and set once straight away for
        // the first layout.
        root.SizeChanged += (_, _) => ApplyWrapWidth();
        ApplyWrapWidth();

        panel.Controls.Add(toggle);
        panel.Controls.Add(body);
        return panel;
    }

    private async Task ReloadAsync()
    {
        // Wraps every reload in a FormBusy Enter/Exit pair; the finally block makes sure Exit runs
        // even if the request throws.
        FormBusy.Enter(this, "Loading…", true);
        try
        {
            await ReloadCoreAsync().ConfigureAwait(true);
        }
        finally
        {
            FormBusy.Exit(this);
        }
    }

    private async Task ReloadCoreAsync()
    {
        // The page size is read back from the pager on every reload, so the pager is the source
        // for this value.
        _pageSize = _pager.PageSize;
        _api.SetBearerToken(SessionContext.BearerToken);
        var q = new Dictionary<string, string>
        {
            ["page"] = _page.ToString(),
            ["pageSize"] = _pageSize.ToString()
        };
        var searchTerm = _txtSearch.Text.Trim();
        // The search parameter is sent only when the trimmed text is non-empty.
        if (searchTerm.Length > 0)
        {
            q["search"] = searchTerm;
        }

        var response = await _api.GetAsync("/masters/uoms", default, q).ConfigureAwait(true);
        // On failure the message is shown and the grid and pager keep their previous contents.
        if (!response.Success || response.Data is null)
        {
            MessageBox.Show(this, response.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var data = response.Data.Value;
        // If the response has no "items" property, the grid keeps its old rows.
        if (data.TryGetProperty("items", out var items))
        {
            _grid.DataSource = JsonGridHelper.JsonArrayToDataTable(items);
        }

        int returnedPage = data.TryGetProperty("page", out var p) ? p.GetInt32() : _page;
        int returnedTotalPages = data.TryGetProperty("totalPages", out var tp) ? tp.GetInt32() : 1;
        int returnedTotalCount = data.TryGetProperty("totalCount", out var tc) ? tc.GetInt32() : 0;
        // The returned page is clamped between 1 and the page count. For example, page 7 with 5
        // total pages becomes 5, and page 1 with 0 total pages (no matches) gives Min(0, 1) = 0,
        // which is raised to 1.
        _page = Math.Max(1, Math.Min(returnedTotalPages, returnedPage));
        _pager.SetPageInfo(_page, returnedTotalPages, returnedTotalCount);
    }

    private async Task AddAsync()
    {
        FormBusy.Enter(this, "Loading…", true);
        try
        {
            // The code preview is fetched first, so the add dialog opens already showing the code
            // the server proposes, or an empty code if the preview failed.
            var assignedCode = await GetPreviewCodeAsync().ConfigureAwait(true);
            var json = new JsonObject
            {
                ["UomCode"] = assignedCode,
                ["DisplayName"] = "",
                ["SortOrder"] = 0,
                ["IsActive"] = true
            }.ToJsonString();
            // ShowEdit returns false when the user cancels; the finally block still ends the busy
            // state.
            if (!MasterEntityEditDialog.ShowEdit(
                    this,
                    Entity,
                    "Add — units",
                    json,
                    out var edited))
            {
                return;
            }

            // Runs while this method's busy state is still entered; the reload inside SaveNewAsync
            // opens and closes its own Enter/Exit pair within it.
            await SaveNewAsync(edited).ConfigureAwait(true);
        }
        finally
        {
            FormBusy.Exit(this);
        }
    }

    private async Task<string> GetPreviewCodeAsync()
    {
        try
        {
            _api.SetBearerToken(SessionContext.BearerToken);
            // Uses the list endpoint with previewCode=1 and expects a string "code" property in
            // the response data.
            var resp = await _api.GetAsync("/masters/uoms", default, new Dictionary<string, string>
            {
                ["previewCode"] = "1"
            }).ConfigureAwait(true);
            // Any other outcome, including a non-string code, falls through to the empty result.
            if (resp.Success && resp.Data is { } data && data.TryGetProperty("code", out var codeEl) && codeEl.ValueKind == JsonValueKind.String)
            {
                return codeEl.GetString() ?? string.Empty;
            }
        }
        catch
        {
            // Keep empty code if preview is unavailable.
        }

        return string.Empty;
    }

    /// <summary>
    /// Server failures and exceptions are both shown as error boxes; the grid is reloaded only
    /// after a successful POST.
    /// </summary>
    private async Task SaveNewAsync(string json)
    {
        try
        {
            _api.SetBearerToken(SessionContext.BearerToken);
            var response = await _api.PostJsonRawAsync("/masters/uoms", json).ConfigureAwait(true);
            if (!response.Success)
            {
                MessageBox.Show(this, response.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            await ReloadAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private async Task OnGridCellContentClickAsync(DataGridViewCellEventArgs e)
    {
        // A negative row index means the header row was clicked, so there is no data row to act
        // on.
        if (e.RowIndex < 0)
        {
            return;
        }

        var columnName = _grid.Columns[e.ColumnIndex].Name;
        if (!GridActionColumnHelper.TryGetRowData(_grid, e.RowIndex, out var row))
        {
            return;
        }

        // The action columns are matched by their exact column names, ordinal comparison.
        if (string.Equals(columnName, "__cb_edit", StringComparison.Ordinal))
        {
            await EditRowAsync(row).ConfigureAwait(true);
            return;
        }

        if (string.Equals(columnName, "__cb_delete", StringComparison.Ordinal))
        {
            await DeleteRowAsync(row).ConfigureAwait(true);
        }
    }

    private async Task OnGridCellDoubleClickAsync(DataGridViewCellEventArgs e)
    {
        if (e.RowIndex < 0)
        {
            return;
        }

        // A column index of -1 (the row header) is checked first so that Columns is never indexed
        // with it; columns IsChromeColumn flags are ignored, so double-clicks there do not open
        // the editor.
        if (e.ColumnIndex >= 0 && GridActionColumnHelper.IsChromeColumn(_grid.Columns[e.ColumnIndex]))
        {
            return;
        }

        if (!GridActionColumnHelper.TryGetRowData(_grid, e.RowIndex, out var row))
        {
            return;
        }

        await EditRowAsync(row).ConfigureAwait(true);
    }

    private async Task OnGridKeyDownAsync(KeyEventArgs e)
    {
        // Keys act on the current row; with no current row, for example an empty grid, nothing
        // happens.
        if (_grid.CurrentRow is null)
        {
            return;
        }

        if (!GridActionColumnHelper.TryGetRowData(_grid, _grid.CurrentRow.Index, out var row))
        {
            return;
        }

        if (e.KeyCode == Keys.F2)
        {
            // Handled is set so the grid does not also run its own handling of F2 or Delete.
            e.Handled = true;
            await EditRowAsync(row).ConfigureAwait(true);
            return;
        }

        if (e.KeyCode == Keys.Delete)
        {
            e.Handled = true;
            await DeleteRowAsync(row).ConfigureAwait(true);
        }
    }

    private async Task EditRowAsync(DataRow row)
    {
        FormBusy.Enter(this, "Loading…", true);
        try
        {
            // Without a non-blank primary key there is nothing to update, so the method returns;
            // the finally block still ends the busy state.
            var id = row.Table.Columns.Contains(PkColumn) ? row[PkColumn]?.ToString() : null;
            if (string.IsNullOrWhiteSpace(id))
            {
                return;
            }

            var dict = new Dictionary<string, object?>();
            foreach (DataColumn col in row.Table.Columns)
            {
                // DBNull cells become null, so they serialize as JSON null and not as an empty
                // object.
                dict[col.ColumnName] = row.IsNull(col) ? null : row[col];
            }

            // The JSON sent to the dialog includes the primary-key column; UpdateAsync removes it
            // again before the PUT.
            var json = System.Text.Json.JsonSerializer.Serialize(dict, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            if (!MasterEntityEditDialog.ShowEdit(
                    this,
                    Entity,
                    "Edit — units",
                    json,
                    out var edited))
            {
                return;
            }

            await UpdateAsync(id, edited).ConfigureAwait(true);
        }
        finally
        {
            FormBusy.Exit(this);
        }
    }

    private async Task UpdateAsync(string id, string json)
    {
        try
        {
            var node = JsonNode.Parse(json);
            if (node is JsonObject obj)
            {
                // The keys are copied into a list first because removing from a JsonObject while
                // enumerating it would fail; matching ignores case, so any casing of the key name
                // is removed.
                foreach (var key in obj.Select(p => p.Key).ToList())
                {
                    if (string.Equals(key, PkColumn, StringComparison.OrdinalIgnoreCase))
                    {
                        obj.Remove(key);
                    }
                }
            }

            _api.SetBearerToken(SessionContext.BearerToken);
            // The id is carried in the URL; a parse error or failed request ends in the catch
            // below.
            var response = await _api.PutJsonRawAsync($"/masters/uoms/{id}", node!.ToJsonString()).ConfigureAwait(true);
            if (!response.Success)
            {
                MessageBox.Show(this, response.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            await ReloadAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private async Task DeleteRowAsync(DataRow row)
    {
        var id = row.Table.Columns.Contains(PkColumn) ? row[PkColumn]?.ToString() : null;
        if (string.IsNullOrWhiteSpace(id))
        {
            return;
        }

        // Confirmation is asked before the busy state starts, so choosing No leaves the form
        // untouched.
        if (MessageBox.Show(this, "Deactivate this unit?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        FormBusy.Enter(this, "Deleting…", true);
        try
        {
            _api.SetBearerToken(SessionContext.BearerToken);
            var response = await _api.DeleteAsync($"/masters/uoms/{id}").ConfigureAwait(true);
            if (!response.Success)
            {
                MessageBox.Show(this, response.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            await ReloadAsync().ConfigureAwait(true);
        }
        finally
        {
            FormBusy.Exit(this);
        }
    }
}
