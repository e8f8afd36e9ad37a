/*
 * Base form for entering dated amounts under a named head and listing the saved entries of one API
 * route. Subclasses supply the route, the JSON keys for the id, head and date, and the head names
 * offered. One entry row serves both create and edit: with _editingId at 0, Save posts a new
 * entry, a positive id turns it into a PUT to route/id, and ClearEntry returns to create mode. On
 * load the head names and the optional payment modes are filled before the first page is fetched.
 * A successful save or delete reloads the list.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>
/// Dated amounts entered under a head (expenses, current assets): an entry row on top, the saved
/// entries below with search and paging. Double-click (or F2) loads an entry to change it, Delete
/// removes it.
/// </summary>
public abstract class FinanceEntryForm : Form
{
    private readonly DorreViaApiClient _api;
    /// <summary>
    /// Base path for listing and posting. PUT and DELETE append "/" and the id, and the export file
    /// name is derived from it.
    /// </summary>
    private readonly string _route;
    /// <summary>
    /// Column holding an entry's id. Edit and delete parse it from the selected row.
    /// </summary>
    private readonly string _pkColumn;
    /// <summary>
    /// JSON key for the head. It is used both to read a grid row into the form and to build the
    /// save body, so loaded and saved entries share one shape.
    /// </summary>
    private readonly string _headKey;
    private readonly string _dateKey;
    /// <summary>
    /// Appears as the label before the head box and, lower-cased, in the missing-head warning.
    /// </summary>
    private readonly string _headLabel;
    /// <summary>
    /// An editable drop-down, so a head not in the loaded list can still be typed and saved.
    /// </summary>
    private readonly ComboBox _cmbHead = new() { DropDownStyle = ComboBoxStyle.DropDown, Width = 200 };
    private readonly PasteableDateField _dtp = DatePickerHelper.CreateDatePicker(IstTimeHelper.Today);
    private readonly TextBox _txtAmount = new() { Width = 110, BorderStyle = BorderStyle.FixedSingle };
    /// <summary>
    /// Null unless the subclass asks for a payment mode. Each use checks for null, and the
    /// PaymentMode field is sent only when it exists.
    /// </summary>
    private readonly ComboBox? _cmbPay;
    private readonly TextBox _txtNotes = new() { Width = 220, BorderStyle = BorderStyle.FixedSingle };
    private readonly TextBox _txtSearch = new() { Width = 200, BorderStyle = BorderStyle.FixedSingle };
    private readonly DataGridView _grid = new() { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
    private readonly GridPaginationBar _pager = new() { Dock = DockStyle.Fill };
    private readonly Button _btnSave = new() { Text = "Save", AutoSize = true, Tag = "Primary" };
    /// <summary>
    /// 0 while creating, otherwise the id of the entry loaded by EditSelected. The Save button text
    /// follows it ("Save" or "Update").
    /// </summary>
    private long _editingId;
    private int _page = 1;

    protected FinanceEntryForm(DorreViaApiClient api, string title, string route, string pkColumn, string headLabel, string headKey, string dateKey, bool withPaymentMode)
    {
        _api = api;
        _route = route;
        _pkColumn = pkColumn;
        _headKey = headKey;
        _dateKey = dateKey;
        _headLabel = headLabel;
        Text = title;
        Width = 1100;
        Height = 660;
        if (withPaymentMode)
            _cmbPay = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };

        var entry = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true, AutoSize = true, Padding = new Padding(4, 6, 4, 2) };
        Label Lab(string t) => new() { Text = t, AutoSize = true, Padding = new Padding(8, 8, 4, 0) };
        entry.Controls.Add(Lab(headLabel));
        entry.Controls.Add(_cmbHead);
        entry.Controls.Add(Lab("Date"));
        entry.Controls.Add(_dtp);
        entry.Controls.Add(Lab("Amount (₹)"));
        entry.Controls.Add(_txtAmount);
        if (_cmbPay != null)
        {
            entry.Controls.Add(Lab("Payment mode"));
            entry.Controls.Add(_cmbPay);
        }
        entry.Controls.Add(Lab("Notes"));
        entry.Controls.Add(_txtNotes);
        var btnNew = new Button { Text = "New", AutoSize = true };
        _btnSave.Click += async (_, _) => await SaveAsync().ConfigureAwait(true);
        btnNew.Click += (_, _) => ClearEntry();
        entry.Controls.Add(_btnSave);
        entry.Controls.Add(btnNew);

        var listBar = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, AutoSize = true, Padding = new Padding(4, 2, 4, 2) };
        listBar.Controls.Add(Lab("Search"));
        listBar.Controls.Add(_txtSearch);
        var btnLoad = new Button { Text = "Load", AutoSize = true };
        var btnDelete = new Button { Text = "Delete", AutoSize = true };
        var btnExcel = new Button { Text = "Export Excel", AutoSize = true };
        btnLoad.Click += async (_, _) => { _page = 1; await ReloadAsync().ConfigureAwait(true); };
        btnDelete.Click += async (_, _) => await DeleteSelectedAsync().ConfigureAwait(true);
        // Export file name from the route: "/finance/expenses" becomes "finance-expenses.xlsx".
        btnExcel.Click += (_, _) => GridExportHelper.TryExportExcel(this, _grid, title, route.Trim('/').Replace('/', '-') + ".xlsx");
        listBar.Controls.Add(btnLoad);
        listBar.Controls.Add(btnDelete);
        listBar.Controls.Add(btnExcel);

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(8) };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        layout.Controls.Add(entry, 0, 0);
        layout.Controls.Add(listBar, 0, 1);
        layout.Controls.Add(_grid, 0, 2);
        layout.Controls.Add(_pager, 0, 3);
        Controls.Add(layout);
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);

        _grid.DataBindingComplete += (_, _) =>
        {
            DataGridViewPresentationHelper.ApplyFriendlyHeaders(_grid);
            // The id column is passed to HideTechnicalColumns.
            DataGridViewPresentationHelper.HideTechnicalColumns(_grid, _pkColumn, false);
        };
        // Header double-clicks have RowIndex -1 and are ignored.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) EditSelected(); };
        // F2 edits the selected row. Delete goes through the confirm-and-call path in
        // DeleteSelectedAsync.
        _grid.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.F2)
                EditSelected();
            else if (e.KeyCode == Keys.Delete)
                await DeleteSelectedAsync().ConfigureAwait(true);
        };
        _pager.PageRequested += async (_, p) => { _page = p; await ReloadAsync().ConfigureAwait(true); };
        _pager.PageSizeChanged += async (_, _) => { _page = 1; await ReloadAsync().ConfigureAwait(true); };
        Load += async (_, _) =>
        {
            // Heads are loaded before the list. Cast<object> is needed because Items.AddRange
            // takes an object array.
            _cmbHead.Items.AddRange((await LoadHeadsAsync(_api).ConfigureAwait(true)).Cast<object>().ToArray());
            if (_cmbPay != null)
                await LoadPaymentModesAsync(_cmbPay).ConfigureAwait(true);
            await ReloadAsync().ConfigureAwait(true);
        };
    }

    /// <summary>The names offered in the head box; another name may be typed.</summary>
    protected abstract Task<IEnumerable<string>> LoadHeadsAsync(DorreViaApiClient api);

    /// <summary>The active names of a master list (its "items"), e.g. the expense heads.</summary>
    protected static async Task<IEnumerable<string>> LoadMasterNamesAsync(DorreViaApiClient api, string route, string nameKey)
    {
        // Reads one page of up to 500 rows. Entries whose IsActive is JSON false are skipped, and
        // a missing IsActive counts as active. Blank names are dropped, duplicates are kept, and
        // the result is ordered case-insensitively. A failed call gives an empty list.
        api.SetBearerToken(SessionContext.BearerToken);
        var r = await api.GetAsync(route, default, new Dictionary<string, string> { ["page"] = "1", ["pageSize"] = "500" }).ConfigureAwait(true);
        var names = new List<string>();
        // The "== true" comparison treats a null Data the same as a missing "items" property.
        if (r.Success && r.Data?.TryGetProperty("items", out var items) == true && items.ValueKind == JsonValueKind.Array)
            foreach (var it in items.EnumerateArray())
                if (!(it.TryGetProperty("IsActive", out var a) && a.ValueKind == JsonValueKind.False) && ConstructionLookupsHelper.ReadString(it, nameKey) is { Length: > 0 } name)
                    names.Add(name);
        return names.OrderBy(n => n, StringComparer.OrdinalIgnoreCase);
    }

    private async Task LoadPaymentModesAsync(ComboBox combo)
    {
        combo.Items.AddRange((await LoadMasterNamesAsync(_api, "/masters/payment-modes", "Name").ConfigureAwait(true)).Cast<object>().ToArray());
        // Selects the first mode so a new entry does not start with an empty payment mode.
        if (combo.Items.Count > 0)
            combo.SelectedIndex = 0;
    }

    private async Task ReloadAsync()
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        var q = new Dictionary<string, string> { ["page"] = _page.ToString(), ["pageSize"] = _pager.PageSize.ToString() };
        // Search is sent only when the trimmed text is non-empty.
        if (_txtSearch.Text.Trim() is { Length: > 0 } s)
            q["search"] = s;
        var r = await _api.GetAsync(_route, default, q).ConfigureAwait(true);
        // On failure the grid keeps its previous rows.
        if (!r.Success || r.Data is not { } data)
        {
            MessageBox.Show(this, r.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Without "items", the grid is left as it was.
        if (data.TryGetProperty("items", out var items))
            _grid.DataSource = JsonGridHelper.JsonArrayToDataTable(items);
        // Passes the server's page (or the current one), 0 for the page count, and totalCount (or
        // 0). _page is then read back so it matches the page the pager settled on.
        _pager.SetPageInfo(data.TryGetProperty("page", out var pg) ? pg.GetInt32() : _page, 0, data.TryGetProperty("totalCount", out var tc) ? tc.GetInt32() : 0);
        _page = _pager.CurrentPage;
    }

    /// <summary>
    /// Null when no row is current or the helper cannot read the row's data.
    /// </summary>
    private DataRow? SelectedRow() =>
        _grid.CurrentRow != null && GridActionColumnHelper.TryGetRowData(_grid, _grid.CurrentRow.Index, out var row) ? row : null;

    /// <summary>
    /// Copies the selected row into the entry row, using the same keys SaveAsync sends. A row whose
    /// id does not parse is ignored.
    /// </summary>
    private void EditSelected()
    {
        if (SelectedRow() is not { } row || !ConstructionLookupsHelper.TryParseId(ConstructionLookupsHelper.Cell(row, _pkColumn), out var id))
            return;
        _editingId = id;
        _cmbHead.Text = ConstructionLookupsHelper.Cell(row, _headKey);
        // If the date does not parse, the picker keeps its previous value.
        if (DatePickerHelper.TryParsePastedValue(ConstructionLookupsHelper.Cell(row, _dateKey), out var d, false))
            _dtp.Value = d;
        _txtAmount.Text = ConstructionLookupsHelper.Cell(row, "Amount");
        // Only an exact match changes the payment mode; otherwise the previous selection stays.
        if (_cmbPay != null && _cmbPay.FindStringExact(ConstructionLookupsHelper.Cell(row, "PaymentMode")) is var i and >= 0)
            _cmbPay.SelectedIndex = i;
        _txtNotes.Text = ConstructionLookupsHelper.Cell(row, "Notes");
        _btnSave.Text = "Update";
    }

    /// <summary>
    /// Returns to create mode. The payment mode selection is left as it was.
    /// </summary>
    private void ClearEntry()
    {
        _editingId = 0;
        _cmbHead.Text = "";
        _dtp.Value = IstTimeHelper.Today;
        _txtAmount.Clear();
        _txtNotes.Clear();
        _btnSave.Text = "Save";
    }

    /// <summary>
    /// Validates the head and amount, then posts or puts the body. On success the entry row is
    /// cleared and the list reloaded; on failure the entry stays for correction.
    /// </summary>
    private async Task SaveAsync()
    {
        var head = _cmbHead.Text.Trim();
        if (head.Length == 0)
        {
            MessageBox.Show(this, "Enter the " + _headLabel.ToLowerInvariant() + ".", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Parsed with the invariant culture: "1,250.50" gives 1250.50. Zero, negative and
        // unparsable amounts are rejected.
        if (!decimal.TryParse(_txtAmount.Text.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) || amount <= 0m)
        {
            MessageBox.Show(this, "Enter the amount.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        var body = new Dictionary<string, object?>
        {
            [_headKey] = head,
            [_dateKey] = DatePickerHelper.ToApiDate(_dtp),
            ["Amount"] = amount,
            ["Notes"] = _txtNotes.Text.Trim()
        };
        if (_cmbPay != null)
            body["PaymentMode"] = _cmbPay.SelectedItem?.ToString() ?? "";
        _api.SetBearerToken(SessionContext.BearerToken);
        // A positive _editingId updates that entry at route/id; 0 creates a new one.
        var r = _editingId > 0
            ? await _api.PutJsonAsync(_route + "/" + _editingId, body).ConfigureAwait(true)
            : await _api.PostJsonAsync(_route, body).ConfigureAwait(true);
        if (!r.Success)
        {
            MessageBox.Show(this, r.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        ClearEntry();
        await ReloadAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// After confirmation, deletes the selected row's entry and shows the server's message for
    /// either outcome. The list reloads only on success.
    /// </summary>
    private async Task DeleteSelectedAsync()
    {
        if (SelectedRow() is not { } row || !ConstructionLookupsHelper.TryParseId(ConstructionLookupsHelper.Cell(row, _pkColumn), out var id))
            return;
        if (MessageBox.Show(this, "Delete this entry?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        _api.SetBearerToken(SessionContext.BearerToken);
        var r = await _api.DeleteAsync(_route + "/" + id).ConfigureAwait(true);
        MessageBox.Show(this, r.Message, r.Success ? "OK" : "Error", MessageBoxButtons.OK, r.Success ? MessageBoxIcon.Information : MessageBoxIcon.Error);
        if (r.Success)
            await ReloadAsync().ConfigureAwait(true);
    }
}

/// <summary>Business expenses (/finance/expenses) under the heads of Expense Master.</summary>
public sealed class ExpenseEntryForm(DorreViaApiClient api)
    : FinanceEntryForm(api, "Expense Entry", "/finance/expenses", "ExpenseId", "Expense head", "ExpenseName", "ExpenseDate", true)
{
    /// <summary>
    /// Heads come from the expense-head master, read under the ExpenseName key.
    /// </summary>
    protected override Task<IEnumerable<string>> LoadHeadsAsync(DorreViaApiClient client) =>
        LoadMasterNamesAsync(client, "/masters/expense-heads", "ExpenseName");
}

/// <summary>Current assets (/finance/current-assets): cash, bank balances, deposits and the like, as on a date.</summary>
public sealed class CurrentAssetsForm(DorreViaApiClient api)
    : FinanceEntryForm(api, "Current Assets", "/finance/current-assets", "CurrentAssetId", "Asset", "AssetName", "AsOnDate", false)
{
    /// <summary>
    /// A fixed list of asset heads with no payment mode. Other names can still be typed into the
    /// head box.
    /// </summary>
    protected override Task<IEnumerable<string>> LoadHeadsAsync(DorreViaApiClient client) =>
        Task.FromResult<IEnumerable<string>>(["Cash in hand", "Bank balance", "Fixed deposit", "Receivables", "Other"]);
}
