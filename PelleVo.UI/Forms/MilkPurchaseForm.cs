/*
 * Lists milk purchases for a date range one server page at a time and edits a single purchase with
 * its quantity lines. Selecting a grid row fetches that purchase and binds it into the editor.
 * Cell edits recompute line amounts and totals. Save posts or puts the editor contents and reloads
 * the list, and Delete asks for a reason, then clears the editor and reloads. The fields shared
 * across these steps are: _page and _pageSize for the list query, _editingId to choose between
 * create and update and to pick the delete target, and _loadingRow to mute selection handling
 * while the grid is rebound.
 */
using System.Globalization;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Dialogs;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>
/// Milk purchase — server-paginated main grid + dynamic lines grid (ALDEFEN).
/// </summary>
public sealed class MilkPurchaseForm : Form
{
    private readonly DorreViaApiClient _api;
    private readonly PasteableDateField _from;
    private readonly PasteableDateField _to;
    private readonly PasteableDateField _purchaseDate;
    private readonly ComboBox _supplier;
    private readonly TextBox _remarks;
    private readonly Label _totals;
    private readonly Label _status;
    private readonly DataGridView _grid;
    private readonly DataGridView _lines;
    private readonly GridPaginationBar _pager;

    /// <summary>
    /// One-based page sent in the list query; after each successful load it is replaced by the page
    /// the server reports.
    /// </summary>
    private int _page = 1;
    private int _pageSize = 50;
    /// <summary>
    /// Id of the purchase shown in the editor; 0 means a new purchase, so Save posts instead of
    /// putting. LoadSelectedAsync also uses it to skip refetching the row already being edited.
    /// </summary>
    private int _editingId;
    /// <summary>
    /// Rate from the lookups call. It stays 0 if lookups fail, and ClearEditor seeds a starter line
    /// with it only when it is positive.
    /// </summary>
    private decimal _defaultRate;
    /// <summary>
    /// Set only while the grid's DataSource is replaced, so selection events raised by the rebind
    /// do not start a detail fetch.
    /// </summary>
    private bool _loadingRow;

    public MilkPurchaseForm(DorreViaApiClient api)
    {
        _api = api;
        Text = "Milk purchase";
        Width = 1280;
        Height = 820;
        StartPosition = FormStartPosition.CenterScreen;

        // Default range runs from the first day of the current month to today, both taken from
        // IstTimeHelper.Today.
        _from = DatePickerHelper.CreateDatePicker(new DateTime(IstTimeHelper.Today.Year, IstTimeHelper.Today.Month, 1));
        _to = DatePickerHelper.CreateDatePicker(IstTimeHelper.Today);
        _purchaseDate = DatePickerHelper.CreateDatePicker(IstTimeHelper.Today);
        _supplier = AldefenMilkJsonHelper.CreateSearchCombo(260);
        _remarks = new TextBox { BorderStyle = BorderStyle.FixedSingle, Width = 280, Height = 28 };
        _totals = new Label { AutoSize = true, Tag = "Welcome", Padding = new Padding(8, 8, 0, 0) };
        _status = new Label { AutoSize = true, Tag = "Welcome", Padding = new Padding(8, 8, 0, 0) };
        _grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells };
        _lines = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = true, AllowUserToDeleteRows = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, SelectionMode = DataGridViewSelectionMode.CellSelect };
        _pager = new GridPaginationBar { Dock = DockStyle.Fill };

        var filters = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, Padding = new Padding(0, 4, 0, 4) };
        filters.Controls.Add(Lbl("From")); filters.Controls.Add(_from);
        filters.Controls.Add(Lbl("To")); filters.Controls.Add(_to);
        var load = new Button { Text = "Load", Tag = "Primary", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var clearBtn = new Button { Text = "New", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var save = new Button { Text = "Save", Tag = "Primary", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var delete = new Button { Text = "Delete", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        filters.Controls.Add(load); filters.Controls.Add(clearBtn); filters.Controls.Add(save); filters.Controls.Add(delete);
        filters.Controls.Add(_status);

        var form = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, Padding = new Padding(0, 2, 0, 2) };
        form.Controls.Add(Lbl("Purchase date"));
        form.Controls.Add(_purchaseDate);
        form.Controls.Add(Lbl("Supplier"));
        form.Controls.Add(_supplier);
        form.Controls.Add(Lbl("Remarks"));
        form.Controls.Add(_remarks);
        form.Controls.Add(_totals);

        // Columns must exist before any rows are added, because BindEditor and ClearEditor add
        // rows by position in this column order.
        InitLinesGrid();

        var editorSplit = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
        editorSplit.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        editorSplit.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        editorSplit.Controls.Add(form, 0, 0);
        var linesFrame = new Panel { Dock = DockStyle.Fill, Tag = "GridFrame", Padding = new Padding(2) };
        linesFrame.Controls.Add(_lines);
        editorSplit.Controls.Add(linesFrame, 0, 1);

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(8) };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 42));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 58));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 78));
        var gridFrame = new Panel { Dock = DockStyle.Fill, Tag = "GridFrame", Padding = new Padding(2) };
        gridFrame.Controls.Add(_grid);
        layout.Controls.Add(filters, 0, 0);
        layout.Controls.Add(editorSplit, 0, 1);
        layout.Controls.Add(gridFrame, 0, 2);
        layout.Controls.Add(_pager, 0, 3);
        Controls.Add(layout);

        // Runs after every rebind. HideCols ignores names the returned table does not contain, so
        // a server omitting a field does not throw.
        _grid.DataBindingComplete += (_, _) =>
        {
            DataGridViewPresentationHelper.ApplyFriendlyHeaders(_grid);
            DataGridViewPresentationHelper.HideTechnicalColumns(_grid, "MilkPurchaseId", true);
            HideCols(_grid, "MilkSupplierId", "CreatedByUserId", "BusinessId");
        };
        // Any selection change outside a rebind fetches the selected purchase; LoadSelectedAsync
        // itself filters repeats and stale results.
        _grid.SelectionChanged += async (_, _) =>
        {
            if (_loadingRow)
            {
                return;
            }

            await LoadSelectedAsync();
        };
        _pager.PageRequested += async (_, p) =>
        {
            _page = p;
            await ReloadListAsync();
        };
        // Resets to page 1 because the old page number may be past the last page at the new size.
        _pager.PageSizeChanged += async (_, _) =>
        {
            _pageSize = _pager.PageSize;
            _page = 1;
            await ReloadListAsync();
        };
        load.Click += async (_, _) =>
        {
            _page = 1;
            await ReloadListAsync();
        };
        clearBtn.Click += (_, _) => ClearEditor();
        save.Click += async (_, _) => await SaveAsync();
        delete.Click += async (_, _) => await DeleteAsync();

        // Finishing any cell edit recomputes every line's amount; adding or deleting rows only
        // needs the totals refreshed.
        _lines.CellEndEdit += (_, _) => RecalcLineAmounts();
        _lines.RowsAdded += (_, _) => RecalcTotals();
        _lines.UserDeletedRow += (_, _) => RecalcTotals();

        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        GridScreenWidthHelper.ApplyForStandardGridScreen(this, layout.Padding, filters, _pager);
        // Lookups are awaited before the first list load so the supplier combo is filled before a
        // selection tries to match a supplier id.
        Load += async (_, _) =>
        {
            await LoadLookupsAsync();
            await ReloadListAsync();
        };
    }

    /// <summary>
    /// Column names are the keys ParseCell reads, and their order is the positional order used by
    /// Rows.Add; all columns are right-aligned as numbers.
    /// </summary>
    private void InitLinesGrid()
    {
        _lines.Columns.Add(new DataGridViewTextBoxColumn { Name = "QtyLtr", HeaderText = "Qty (Ltr)", Width = 90 });
        _lines.Columns.Add(new DataGridViewTextBoxColumn { Name = "FatPercent", HeaderText = "Fat %", Width = 70 });
        _lines.Columns.Add(new DataGridViewTextBoxColumn { Name = "WaterPercent", HeaderText = "Water %", Width = 80 });
        _lines.Columns.Add(new DataGridViewTextBoxColumn { Name = "SnfPercent", HeaderText = "SNF %", Width = 70 });
        _lines.Columns.Add(new DataGridViewTextBoxColumn { Name = "RatePerLtr", HeaderText = "Rate / Ltr", Width = 90 });
        _lines.Columns.Add(new DataGridViewTextBoxColumn { Name = "Amount", HeaderText = "Amount", Width = 90 });
        foreach (DataGridViewColumn c in _lines.Columns)
        {
            c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        }
    }

    private static Label Lbl(string t) => new() { Text = t, AutoSize = true, Padding = new Padding(4, 8, 4, 0) };

    /// <summary>
    /// Hides each named column that exists and skips names that are absent.
    /// </summary>
    private static void HideCols(DataGridView grid, params string[] names)
    {
        foreach (var n in names)
        {
            var c = grid.Columns[n];
            if (c is not null) c.Visible = false;
        }
    }

    /// <summary>
    /// On failure it returns silently, leaving _defaultRate at 0 and the supplier combo unfilled.
    /// </summary>
    private async Task LoadLookupsAsync()
    {
        // The session token is copied onto the client before each request, as in every other call
        // in this form.
        _api.SetBearerToken(SessionContext.BearerToken);
        var res = await _api.GetAsync("/aldefen-milk/lookups");
        if (!res.Success || res.Data is not { } data)
        {
            return;
        }

        _defaultRate = AldefenMilkJsonHelper.Dec(data, "milkRatePerLitre");
        if (data.TryGetPropertyInsensitive("suppliers", out var suppliers))
        {
            AldefenMilkJsonHelper.FillIdCombo(_supplier, suppliers, "MilkSupplierId", new[] { "Name" }, false, "");
        }
    }

    private async Task ReloadListAsync()
    {
        // Page size is re-read from the pager on each load, so the query always matches what the
        // pager shows.
        _pageSize = _pager.PageSize;
        _api.SetBearerToken(SessionContext.BearerToken);
        var query = new Dictionary<string, string>
        {
            ["page"] = _page.ToString(CultureInfo.InvariantCulture),
            ["pageSize"] = _pageSize.ToString(CultureInfo.InvariantCulture),
            ["from"] = DatePickerHelper.ToApiDate(_from),
            ["to"] = DatePickerHelper.ToApiDate(_to),
        };
        var res = await _api.GetAsync("/aldefen-milk/purchases", default, query);
        // Any failure, including a response without an "items" array, clears the grid, shows the
        // server message or a generic one, and resets the pager to page 1 of 1 with no items.
        if (!res.Success || res.Data is not { } data ||
            !data.TryGetPropertyInsensitive("items", out var items) || items.ValueKind != JsonValueKind.Array)
        {
            _grid.DataSource = null;
            _status.Text = res.Message ?? "Failed to load.";
            _pager.SetPageInfo(1, 1, 0);
            return;
        }

        _loadingRow = true;
        _grid.DataSource = JsonGridHelper.JsonArrayToDataTable(items);
        _loadingRow = false;

        // Missing paging fields fall back: page to the requested page, totalPages to 1, and
        // totalCount to the number of items on this page. For example, 20 items with no totalCount
        // report "20 purchase(s)".
        int reportedPage = data.TryGetPropertyInsensitive("page", out var pj)
            ? (int)AldefenMilkJsonHelper.Int64(pj, _page)
            : _page;
        int totalPages = data.TryGetPropertyInsensitive("totalPages", out var tp)
            ? (int)AldefenMilkJsonHelper.Int64(tp, 1L)
            : 1;
        int totalCount = data.TryGetPropertyInsensitive("totalCount", out var tc)
            ? (int)AldefenMilkJsonHelper.Int64(tc, items.GetArrayLength())
            : items.GetArrayLength();

        // Clamped so a server answer of page 0 or 0 total pages still gives the pager a valid
        // state.
        _page = Math.Max(1, reportedPage);
        _pager.SetPageInfo(_page, Math.Max(1, totalPages), Math.Max(0, totalCount));
        _status.Text = totalCount + " purchase(s)";
    }

    private async Task LoadSelectedAsync()
    {
        if (_grid.CurrentRow is null)
        {
            return;
        }

        var id = ReadGridId(_grid.CurrentRow, "MilkPurchaseId");
        // Skips when the row has no usable id, or when it is already in the editor, so a repeated
        // selection event on the same row does not rebind and drop unsaved line edits.
        if (id <= 0 || id == _editingId)
        {
            return;
        }

        _api.SetBearerToken(SessionContext.BearerToken);
        var res = await _api.GetAsync($"/aldefen-milk/purchases/{id}");
        // The user may have moved to another row during the await. The result is dropped unless
        // the current row still carries this id, so a slow response cannot overwrite the editor
        // for a newer selection.
        if (_grid.CurrentRow is null || ReadGridId(_grid.CurrentRow, "MilkPurchaseId") != id)
        {
            return;
        }

        // A failed fetch leaves the editor as it was, with no message.
        if (!res.Success || res.Data is not { } data)
        {
            return;
        }

        BindEditor(data, id);
    }

    private void BindEditor(JsonElement data, int id)
    {
        _editingId = id;
        // Header fields come from an "item" object when one is present, otherwise from the
        // response root. Lines are always read from the root's "lines" array.
        var item = data.TryGetPropertyInsensitive("item", out var it) && it.ValueKind == JsonValueKind.Object
            ? it
            : data;
        var pd = AldefenMilkJsonHelper.Str(item, "PurchaseDate");
        // Tries a general invariant parse, then exact yyyy-MM-dd. If both fail, the date picker
        // keeps its previous value; the time part is dropped.
        if (DateTime.TryParse(pd, CultureInfo.InvariantCulture, DateTimeStyles.None, out var pdt)
            || DateTime.TryParseExact(pd, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out pdt))
        {
            _purchaseDate.Value = pdt.Date;
        }

        _remarks.Text = AldefenMilkJsonHelper.Str(item, "Remarks");
        var s = AldefenMilkJsonHelper.Int64(item, "MilkSupplierId");
        // If the supplier id is not in the combo, the previous supplier stays selected.
        SelectId(_supplier, s);

        _lines.Rows.Clear();
        if (data.TryGetPropertyInsensitive("lines", out var linesEl) && linesEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var ln in linesEl.EnumerateArray())
            {
                // Values are added as decimals in InitLinesGrid's column order, so ParseCell
                // returns them directly without text parsing.
                _lines.Rows.Add(
                    AldefenMilkJsonHelper.Dec(ln, "QtyLtr"),
                    AldefenMilkJsonHelper.Dec(ln, "FatPercent"),
                    AldefenMilkJsonHelper.Dec(ln, "WaterPercent"),
                    AldefenMilkJsonHelper.Dec(ln, "SnfPercent"),
                    AldefenMilkJsonHelper.Dec(ln, "RatePerLtr"),
                    AldefenMilkJsonHelper.Dec(ln, "Amount"));
            }
        }

        // Needed for a purchase with no lines: Rows.Clear raises no handler that recalculates, so
        // the old total would otherwise remain.
        RecalcTotals();
        _status.Text = $"Editing purchase #{id}";
    }

    /// <summary>
    /// The supplier selection is not reset, so a new purchase starts with whichever supplier was
    /// last selected.
    /// </summary>
    private void ClearEditor()
    {
        _editingId = 0;
        _purchaseDate.Value = IstTimeHelper.Today;
        _remarks.Text = "";
        _lines.Rows.Clear();
        if (_defaultRate > 0)
        {
            // Starter line with zero quantity and the default rate. Its amount is filled once a
            // quantity is entered and the edit ends.
            _lines.Rows.Add(0, 0, 0, 0, _defaultRate, 0);
        }

        RecalcTotals();
        _status.Text = "New purchase";
    }

    /// <summary>
    /// Recomputes every row, not just the edited one. Rows with quantity 0 or less keep whatever
    /// amount they have. Any typed amount on a row with positive quantity is overwritten.
    /// </summary>
    private void RecalcLineAmounts()
    {
        foreach (DataGridViewRow row in _lines.Rows)
        {
            if (row.IsNewRow)
            {
                continue;
            }

            var qty = ParseCell(row, "QtyLtr");
            var rate = ParseCell(row, "RatePerLtr");
            if (qty > 0)
            {
                // For example, qty 12.5 at rate 42.35 gives 529.375, which rounds away from zero
                // to 529.38.
                row.Cells["Amount"].Value = Math.Round(qty * rate, 2, MidpointRounding.AwayFromZero);
            }
        }

        RecalcTotals();
    }

    /// <summary>
    /// Only rows with positive quantity count. An empty Amount cell falls back to qty × rate,
    /// unrounded; for example, qty 10 at rate 40 with a blank amount adds 400.
    /// </summary>
    private void RecalcTotals()
    {
        decimal ltr = 0, amt = 0;
        foreach (DataGridViewRow row in _lines.Rows)
        {
            if (row.IsNewRow)
            {
                continue;
            }

            var q = ParseCell(row, "QtyLtr");
            if (q <= 0)
            {
                continue;
            }

            ltr += q;
            amt += ParseCell(row, "Amount", q * ParseCell(row, "RatePerLtr"));
        }

        _totals.Text = $"Total {AldefenMilkJsonHelper.Ltr(ltr)} Ltr  |  ₹{AldefenMilkJsonHelper.Money(amt)}";
    }

    /// <summary>
    /// Validation runs in order: supplier first, then at least one valid line. Nothing is sent
    /// until both pass.
    /// </summary>
    private async Task SaveAsync()
    {
        var supplier = _supplier.SelectedItem as AldefenIdName;
        if (supplier is null || supplier.Id <= 0)
        {
            MessageBox.Show(this, "Select a supplier.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var lines = new List<object>();
        foreach (DataGridViewRow row in _lines.Rows)
        {
            if (row.IsNewRow)
            {
                continue;
            }

            // Rows with empty, unparsable or non-positive quantity are dropped without notice, the
            // same rule RecalcTotals uses.
            var qty = ParseCell(row, "QtyLtr");
            if (qty <= 0)
            {
                continue;
            }

            var rate = ParseCell(row, "RatePerLtr");
            // Anonymous object whose camel-case property names become the request body's line
            // fields; amount falls back to unrounded qty × rate.
            lines.Add(new
            {
                qtyLtr = qty,
                fatPercent = ParseCell(row, "FatPercent"),
                waterPercent = ParseCell(row, "WaterPercent"),
                snfPercent = ParseCell(row, "SnfPercent"),
                ratePerLtr = rate,
                amount = ParseCell(row, "Amount", qty * rate),
            });
        }

        if (lines.Count == 0)
        {
            MessageBox.Show(this, "Add at least one line with Qty (Ltr).", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        _api.SetBearerToken(SessionContext.BearerToken);
        var body = new
        {
            purchaseDate = DatePickerHelper.ToApiDate(_purchaseDate),
            milkSupplierId = supplier.Id,
            remarks = _remarks.Text.Trim(),
            lines,
        };
        // An existing purchase is updated by id; a new one is created.
        var res = _editingId > 0
            ? await _api.PutJsonAsync($"/aldefen-milk/purchases/{_editingId}", body)
            : await _api.PostJsonAsync("/aldefen-milk/purchases", body);
        if (!res.Success)
        {
            MessageBox.Show(this, res.Message ?? "Save failed.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Takes the new id from the response's "item" so a second Save updates instead of creating
        // another purchase. If no id is returned, the current id is kept.
        if (res.Data is { } d && d.TryGetPropertyInsensitive("item", out var it))
        {
            _editingId = (int)AldefenMilkJsonHelper.Int64(it, "MilkPurchaseId", _editingId);
        }

        // Because _editingId already equals the saved id, a selection event on the same row after
        // reload does not rebind the editor.
        await ReloadListAsync();
        MessageBox.Show(this, "Purchase saved.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private async Task DeleteAsync()
    {
        // Prefers the purchase in the editor, otherwise the grid's current row; with neither,
        // nothing happens.
        var id = _editingId > 0 ? _editingId : _grid.CurrentRow is null ? 0 : ReadGridId(_grid.CurrentRow, "MilkPurchaseId");
        if (id <= 0)
        {
            return;
        }

        var reason = ReasonPromptDialog.Prompt(
            this,
            "Delete milk purchase",
            "Enter reason for deleting this milk purchase (mandatory):");
        // Cancelling or entering only whitespace aborts the delete before any request is made.
        if (string.IsNullOrWhiteSpace(reason))
        {
            return;
        }

        _api.SetBearerToken(SessionContext.BearerToken);
        // The reason travels in the JSON body of the DELETE request.
        var res = await _api.DeleteJsonAsync($"/aldefen-milk/purchases/{id}", new { reason });
        if (!res.Success)
        {
            MessageBox.Show(this, res.Message ?? "Delete failed.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The editor is cleared before the reload so _editingId no longer points at the deleted
        // purchase.
        ClearEditor();
        await ReloadListAsync();
    }

    /// <summary>
    /// Returns 0 when the column is missing or the cell is empty or not an integer; callers treat 0
    /// or less as no selection.
    /// </summary>
    private static int ReadGridId(DataGridViewRow row, string col)
    {
        if (!row.DataGridView.Columns.Contains(col))
        {
            return 0;
        }

        return row.Cells[col].Value is { } v
            && int.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), out var i) ? i : 0;
    }

    /// <summary>
    /// Linear scan comparing each AldefenIdName's Id. If nothing matches, the current selection is
    /// left unchanged.
    /// </summary>
    private static void SelectId(ComboBox cmb, long id)
    {
        for (var i = 0; i < cmb.Items.Count; i++)
        {
            if (cmb.Items[i] is AldefenIdName x && x.Id == id)
            {
                cmb.SelectedIndex = i;
                return;
            }
        }
    }

    /// <summary>
    /// Returns the fallback for null or DBNull, returns decimals as they are, and otherwise parses
    /// the cell text.
    /// </summary>
    private static decimal ParseCell(DataGridViewRow row, string col, decimal fallback = 0m)
    {
        var v = row.Cells[col].Value;
        if (v is null or DBNull)
        {
            return fallback;
        }

        if (v is decimal d)
        {
            return d;
        }

        var text = Convert.ToString(v, CultureInfo.CurrentCulture) ?? "";
        // The first try uses the current culture but rejects group separators. In a culture with a
        // comma decimal separator, "1.5" then fails instead of being read with a thousands
        // separator, and the invariant try reads it as 1.5. Text neither try can parse yields the
        // fallback.
        return decimal.TryParse(text, NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out d)
               || decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out d)
            ? d
            : fallback;
    }
}
