/*
 * A generic paged list-and-edit screen for one server resource. It is used directly and through
 * small subclasses that pass only a resource name, a title and an optional route. ReloadAsync
 * sends page, pageSize and an optional search to the route, and keeps both a DataTable for the
 * grid and a clone of the raw items array in _items, which editing reads back by row position.
 * Add, edit, F2, double-click and the grid's icon columns open an editor chosen by resource in
 * ShowEditorAsync, whose JSON is then posted or put. AfterSaveAsync then pushes images,
 * finished-product prices and dynamic field values before reloading, and Delete sends a DELETE
 * after a deactivate prompt.
 */
using System.Data;
using System.Text.Json;
using System.Text.Json.Nodes;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Dialogs;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>
/// List, search, page, add, edit and deactivate the rows of one master, <c>/masters/{resource}</c>,
/// the way <see cref="UnitsForm"/> does for units. The key column is the first column whose name
/// ends in "Id"; records are edited in <see cref="MasterEntityEditDialog"/>, products and finished
/// products in their own dialogs.
/// </summary>
public class MasterCrudForm : Form
{
    private readonly DorreViaApiClient _api;
    private readonly string _resource;
    /// <summary>
    /// Null means the default route, /masters/{resource}; see Route.
    /// </summary>
    private readonly string? _route;
    private readonly TextBox _txtSearch = new();
    private readonly DataGridView _grid = new();
    private readonly GridPaginationBar _pager = new();
    /// <summary>
    /// Waits 380 ms after typing stops before reloading from page 1; it is disposed when the form
    /// closes.
    /// </summary>
    private readonly SearchDebounceHelper _searchDebounce;
    private readonly Image _editGlyph = ActionGlyphFactory.CreateEditGlyph(20);
    private readonly Image _deleteGlyph = ActionGlyphFactory.CreateDeleteGlyph(20);
    /// <summary>
    /// The page is 1-based, and page and page size are sent on every load. ReloadAsync corrects
    /// _page from the server's answer.
    /// </summary>
    private int _page = 1;
    private int _pageSize = 50;
    /// <summary>
    /// A clone of the last items array, so it outlives the response's JSON document. EditRowAsync
    /// indexes it by the row's position in the grid table, taking both to be in the same order.
    /// </summary>
    private JsonElement _items;
    /// <summary>A finished product's ecommerce price pick and dynamic field values from its dialog, saved with its id.</summary>
    private long? _ecommSpMasterId;
    /// <summary>
    /// Set by the finished-product dialog through out parameters in ShowEditorAsync and read by
    /// AfterSaveAsync; "{}" means there are no dynamic values to send.
    /// </summary>
    private string _dynValues = "{}";

    /// <summary>
    /// The fields of a new record of each master, named as the screens that read the master read
    /// them (HSN rates as <see cref="HsnGstRateListHelper"/>, customers and dealers as billing,
    /// suppliers as purchase, heads, projects and materials as <see cref="ConstructionLookupsHelper"/>),
    /// the way <see cref="MasterQuickAddHelper"/> builds a new category or unit.
    /// </summary>
    private static readonly Dictionary<string, string> NewRecords = new()
    {
        ["expense-heads"] = """{"ExpenseName":""}""",
        ["income-heads"] = """{"IncomeName":""}""",
        ["construction-projects"] = """{"ProjectName":""}""",
        ["construction-employees"] = """{"EmployeeName":""}""",
        ["construction-materials"] = """{"MaterialName":""}""",
        ["hsn-gst-rates"] = """{"HsnCode":"","SgstPercent":0,"CgstPercent":0,"IgstPercent":0}""",
        ["uom-mappings"] = """{"BaseUomCode":"","RelatedUomCode":"","FactorToBase":1}""",
        ["customers"] = """{"CustomerCode":"","CustomerName":"","Mobile":"","Email":"","CreditDays":0}""",
        ["dealers"] = """{"DealerCode":"","DealerName":"","Mobile":"","Email":"","PaymentMode":"Cash","CreditDays":0}""",
        ["raw-materials"] = """{"ItemCode":"","MaterialName":"","DefaultUom":"","HsnCode":"","SgstPercent":0,"CgstPercent":0,"IgstPercent":0,"Barcode":""}""",
        ["finished-products"] = """{"ItemCode":"","ProductName":""}""",
        ["products"] = """{"ItemCode":"","ProductName":""}""",
        ["combo-masters"] = """{"ComboName":""}""",
        ["suppliers"] = """{"SupplierName":"","Mobile":""}""",
        ["milk-suppliers"] = """{"Name":""}""",
    };

    /// <param name="route">The list's route when it is not <c>/masters/{resource}</c> (admin lists).</param>
    public MasterCrudForm(DorreViaApiClient api, string resource, string title, string? route = null)
    {
        _api = api;
        _resource = resource;
        _route = route;
        Text = title;
        Width = 1000;
        Height = 640;
        StartPosition = FormStartPosition.CenterParent;

        // Three rows: a fixed 48-pixel search bar, the grid taking the rest, and a fixed 52-pixel
        // pager.
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(8) };
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));

        var top = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Padding = new Padding(0, 4, 0, 4) };
        top.Controls.Add(new Label { Text = "Search", AutoSize = true, Padding = new Padding(0, 8, 8, 0) });
        _txtSearch.BorderStyle = BorderStyle.FixedSingle;
        _txtSearch.Width = 320;
        _txtSearch.Tag = "SearchTextBox";
        top.Controls.Add(_txtSearch);
        var btnAdd = new Button { Text = AppShortcuts.AddLabel, Tag = "Primary", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var btnClear = new Button { Text = AppShortcuts.ClearLabel, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        top.Controls.Add(btnAdd);
        top.Controls.Add(btnClear);
        // A new search always restarts at page 1. The reload is started without being awaited, so
        // the debounce callback returns at once.
        _searchDebounce = new SearchDebounceHelper(_txtSearch, () =>
        {
            _page = 1;
            _ = ReloadAsync();
        }, 380);

        _grid.Dock = DockStyle.Fill;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.MultiSelect = false;
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
        // Clicks on the icon columns arrive here as content clicks, and OnCellClickAsync chooses
        // edit or delete by column name.
        _grid.CellContentClick += async (_, e) => await OnCellClickAsync(e).ConfigureAwait(true);
        _grid.CellDoubleClick += async (_, e) =>
        {
            // Header cells (index -1) and chrome columns are ignored, and TryGetRowData must also
            // yield the bound DataRow.
            if (e.RowIndex >= 0 && e.ColumnIndex >= 0 && !GridActionColumnHelper.IsChromeColumn(_grid.Columns[e.ColumnIndex])
                && GridActionColumnHelper.TryGetRowData(_grid, e.RowIndex, out var row))
                await EditRowAsync(row!).ConfigureAwait(true);
        };
        _grid.KeyDown += async (_, e) =>
        {
            if (_grid.CurrentRow is null || !GridActionColumnHelper.TryGetRowData(_grid, _grid.CurrentRow.Index, out var row))
                return;
            // F2 edits and Delete deactivates the current row; setting Handled stops the grid's
            // own handling of these keys.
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
        _grid.DataBindingComplete += (_, _) =>
        {
            DataGridViewPresentationHelper.ApplyFriendlyHeaders(_grid);
            // After every bind, headers are renamed, technical columns are hidden with the key
            // column passed in, icon columns are added if missing, and data columns are made
            // read-only. This has to run per load because each load binds a new table.
            DataGridViewPresentationHelper.HideTechnicalColumns(_grid, KeyColumn(), true);
            GridActionColumnHelper.EnsureEditDeleteIconColumns(_grid, _editGlyph, _deleteGlyph, 44);
            GridActionColumnHelper.SetDataColumnsReadOnly(_grid, true);
        };

        _pager.Dock = DockStyle.Fill;
        // Page buttons set the page directly, while a page-size change restarts at page 1.
        _pager.PageRequested += async (_, targetPage) =>
        {
            _page = targetPage;
            await ReloadAsync().ConfigureAwait(true);
        };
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
        panel.Controls.Add(top, 0, 0);
        panel.Controls.Add(gridHost, 0, 1);
        panel.Controls.Add(_pager, 0, 2);
        Controls.Add(panel);
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        GridScreenWidthHelper.ApplyForStandardGridScreen(this, panel.Padding, top, _pager);

        Load += async (_, _) => await ReloadAsync().ConfigureAwait(true);
        FormClosed += (_, _) => _searchDebounce.Dispose();
    }

    /// <summary>
    /// Admin lists pass their own route; masters default to /masters/{resource}, e.g.
    /// /masters/payment-modes.
    /// </summary>
    private string Route => _route ?? "/masters/" + _resource;

    /// <summary>
    /// Null before the first successful load, or when the grid is bound to something other than a
    /// DataTable.
    /// </summary>
    private DataTable? Table => _grid.DataSource as DataTable;

    /// <summary>The first column whose name ends in "Id", e.g. CustomerId.</summary>
    private string KeyColumn() =>
        Table?.Columns.Cast<DataColumn>().Select(c => c.ColumnName).FirstOrDefault(n => n.EndsWith("Id", StringComparison.Ordinal)) ?? "Id";

    private async Task ReloadAsync()
    {
        // The busy state is always left in the finally block, including on the early return after
        // a failed response.
        FormBusy.Enter(this, "Loading…", true);
        try
        {
            // The search is trimmed and left out entirely when blank, so an empty box asks for the
            // unfiltered page.
            var q = new Dictionary<string, string> { ["page"] = _page.ToString(), ["pageSize"] = _pageSize.ToString() };
            if (_txtSearch.Text.Trim().Length > 0)
                q["search"] = _txtSearch.Text.Trim();
            _api.SetBearerToken(SessionContext.BearerToken);
            var response = await _api.GetAsync(Route, default, q).ConfigureAwait(true);
            // On failure the grid keeps its previous rows, and _items stays in step with them.
            if (!response.Success || response.Data is not { } data)
            {
                MessageBox.Show(this, response.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // _items and the grid are replaced together, which keeps EditRowAsync's index lookup
            // aligned; a response without items leaves both as they were.
            if (data.TryGetProperty("items", out var items))
                _grid.DataSource = JsonGridHelper.JsonArrayToDataTable(_items = items.Clone());
            // Missing paging fields fall back to the requested page, one page and zero rows.
            var returnedPage = data.TryGetProperty("page", out var p) ? p.GetInt32() : _page;
            var totalPages = data.TryGetProperty("totalPages", out var tp) ? tp.GetInt32() : 1;
            var totalCount = data.TryGetProperty("totalCount", out var tc) ? tc.GetInt32() : 0;
            // The page is clamped into 1 to totalPages: an answer of page 5 with 3 total pages
            // shows page 3, and an empty result with totalPages 0 still gives page 1.
            _page = Math.Max(1, Math.Min(totalPages, returnedPage));
            _pager.SetPageInfo(_page, totalPages, totalCount);
        }
        finally
        {
            FormBusy.Exit(this);
        }
    }

    private async Task OnCellClickAsync(DataGridViewCellEventArgs e)
    {
        if (e.RowIndex < 0 || !GridActionColumnHelper.TryGetRowData(_grid, e.RowIndex, out var row))
            return;
        // Only the two icon columns act; clicks on data cells do nothing here.
        var column = _grid.Columns[e.ColumnIndex].Name;
        if (column == GridActionColumnHelper.ColEdit)
            await EditRowAsync(row!).ConfigureAwait(true);
        else if (column == GridActionColumnHelper.ColDelete)
            await DeleteRowAsync(row!).ConfigureAwait(true);
    }

    /// <summary>
    /// A new record starts with the master's fields (<see cref="NewRecords"/>), else with the fields
    /// of the listed rows, blank (a flag off, a number 0), active, and the next code the server
    /// previews for the first "…Code" field.
    /// </summary>
    private async Task AddAsync()
    {
        // Masters listed in NewRecords start from their template; others start empty and take
        // their fields from the grid's columns below.
        var record = NewRecords.TryGetValue(_resource, out var fields) ? JsonNode.Parse(fields)!.AsObject() : new JsonObject();
        // The first listed row, if there is one, supplies the sample values used to guess each
        // field's type.
        var first = Table?.Rows.Count > 0 ? Table.Rows[0] : null;
        // Walks the grid's columns only when there is no template and a table is bound; otherwise
        // it walks the columns of an empty table, so the loop does not run.
        foreach (DataColumn c in (fields == null ? Table : null)?.Columns ?? new DataTable().Columns)
        {
            if (c.ColumnName.EndsWith("Id", StringComparison.Ordinal))
                continue;
            // The first row's cell text is the sample: a column the dialog reads as a flag starts
            // false, one it reads as a number starts at 0, and any other starts blank. With no
            // rows, every sample is empty.
            JsonNode? sample = JsonValue.Create(first?[c]?.ToString() ?? "");
            record[c.ColumnName] = MasterEntityEditDialog.IsFlag(c.ColumnName, sample, out _) ? JsonValue.Create(false)
                : MasterEntityEditDialog.IsNumber(c.ColumnName, sample) ? JsonValue.Create(0) : JsonValue.Create("");
        }
        // With neither a template nor columns, the record still gets a Name field to edit.
        if (record.Count == 0)
            record["Name"] = "";
        // Every new record, from a template or not, starts active.
        record["IsActive"] = true;
        // The first key ending in "Code" (case-sensitive) gets the server's previewed next code:
        // CustomerCode for customers, BaseUomCode for uom-mappings.
        var codeKey = record.Select(p => p.Key).FirstOrDefault(k => k.EndsWith("Code", StringComparison.Ordinal));
        if (codeKey != null)
            record[codeKey] = await MasterQuickAddHelper.GetPreviewCodeAsync(_api, _resource).ConfigureAwait(true);

        // Record id 0 marks a new record. A cancelled dialog, and every product dialog, returns ok
        // as false and ends the add here.
        var (ok, json, imageSync, prices) = await ShowEditorAsync("Add — " + Text, record.ToJsonString(), 0).ConfigureAwait(true);
        if (!ok)
            return;
        _api.SetBearerToken(SessionContext.BearerToken);
        // The editor's JSON is posted unchanged.
        var response = await _api.PostJsonRawAsync(Route, json).ConfigureAwait(true);
        if (!response.Success)
        {
            MessageBox.Show(this, response.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        // The new id is read from data.item under its first property ending in "Id". Any miss
        // leaves 0, and AfterSaveAsync then skips images and prices but still reloads.
        var newId = response.Data is { } data && data.TryGetProperty("item", out var item)
            && item.TryGetPropertyInsensitive(KeyColumnOf(item), out var idEl) && idEl.TryGetInt32(out var n) ? n : 0;
        await AfterSaveAsync(newId, imageSync, prices).ConfigureAwait(true);
    }

    private async Task EditRowAsync(DataRow row)
    {
        var key = KeyColumn();
        // A row without the key column, or with a blank key, cannot be edited or deleted.
        var id = row.Table.Columns.Contains(key) ? row[key]?.ToString() : null;
        if (string.IsNullOrWhiteSpace(id))
            return;
        // The record as the list answered it: the grid's cells are display text (dates, ids, flags).
        var json = _items[row.Table.Rows.IndexOf(row)].GetRawText();
        // recordId stays 0 for a key that is not numeric. The PUT still uses the key text, but
        // AfterSaveAsync then skips images and prices.
        int.TryParse(id, out var recordId);
        var (ok, edited, imageSync, prices) = await ShowEditorAsync("Edit — " + Text, json, recordId).ConfigureAwait(true);
        if (!ok)
            return;
        // Dialog output that is not a JSON object becomes an empty object.
        var node = JsonNode.Parse(edited) as JsonObject ?? new JsonObject();
        // The key is removed from the body because the id travels in the URL.
        node.Remove(key);
        _api.SetBearerToken(SessionContext.BearerToken);
        var response = await _api.PutJsonRawAsync($"{Route}/{id}", node.ToJsonString()).ConfigureAwait(true);
        if (!response.Success)
        {
            MessageBox.Show(this, response.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        await AfterSaveAsync(recordId, imageSync, prices).ConfigureAwait(true);
    }

    /// <summary>
    /// Opens the record with the unit codes in its master's dialog: a finished product in
    /// <see cref="FinishedProductEditDialog"/>, a product in <see cref="ProductEditDialog"/>, which
    /// saves it itself (the list is then reloaded and there is nothing left to save), any other
    /// record in <see cref="MasterEntityEditDialog"/>.
    /// </summary>
    private async Task<(bool Ok, string Json, ProductImageSyncRequest? ImageSync, IReadOnlyList<(long SpMasterId, decimal Amount)>? Prices)> ShowEditorAsync(string title, string json, int recordId)
    {
        // Unit codes are loaded each time before an editor opens and are handed to every dialog.
        var uoms = await UomListHelper.LoadUomCodesAsync(_api).ConfigureAwait(true);
        if (_resource == "finished-products")
            return (FinishedProductEditDialog.ShowEdit(this, _api, recordId, title, json, uoms, out var product, out var prices, out var image, out _ecommSpMasterId, out _dynValues), product, image, prices);
        // Every resource other than products and finished-products goes to the generic dialog,
        // which gets the image client only for categories and returns no prices.
        if (_resource != "products")
            return (MasterEntityEditDialog.ShowEdit(this, _resource, title, json, out var edited, uoms, null, ImageApi, recordId, out var imageSync), edited, imageSync, null);
        // Products are saved by their own dialog, so the list reloads after a save, and false is
        // returned so the caller sends nothing.
        if (ProductEditDialog.ShowEdit(this, _api, recordId, title, json, uoms, out _, out _))
            await ReloadAsync().ConfigureAwait(true);
        return (false, "", null, null);
    }

    /// <summary>
    /// After a save: the record's image change, a finished product's special prices with its
    /// ecommerce pick (sent only when ecommerce is on) and its dynamic field values, the list again.
    /// </summary>
    private async Task AfterSaveAsync(int id, ProductImageSyncRequest? imageSync, IReadOnlyList<(long SpMasterId, decimal Amount)>? prices)
    {
        // Image work runs only when the dialog recorded a change and the id is known.
        if (imageSync is { HasWork: true } && id > 0)
            await ProductImageUploadHelper.SyncAsync(_api, _resource, id, imageSync).ConfigureAwait(true);
        if (prices != null && id > 0)
        {
            // Prices are reshaped into FinishedProductsSpMasterId and Amount items and put for the
            // record, with a target header carrying the resource name.
            var items = prices.Select(p => new { FinishedProductsSpMasterId = p.SpMasterId, p.Amount }).ToList();
            // The ecommerce pick is sent only while the ecommerce feature is enabled; otherwise
            // the body holds the items alone.
            await _api.PutJsonAsync($"/pricing/product-special-prices/{id}", UiProductImageSettings.EcommerceFeatureEnabled() ? new { items, ecommSpMasterId = _ecommSpMasterId } : (object)new { items },
                extraHeaders: new Dictionary<string, string> { ["target"] = _resource }).ConfigureAwait(true);
            // Dynamic field values are sent only together with a prices save, and only when they
            // are not "{}".
            if (_dynValues != "{}")
                await _api.PutJsonRawAsync($"/dynamic-fields/values/finished/{id}", _dynValues).ConfigureAwait(true);
        }
        // The list reloads in every case, even when id is 0.
        await ReloadAsync().ConfigureAwait(true);
    }

    private async Task DeleteRowAsync(DataRow row)
    {
        var key = KeyColumn();
        var id = row.Table.Columns.Contains(key) ? row[key]?.ToString() : null;
        if (string.IsNullOrWhiteSpace(id))
            return;
        // The prompt speaks of deactivation; the request sent is a DELETE to the record's URL.
        if (MessageBox.Show(this, "Deactivate this record?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        _api.SetBearerToken(SessionContext.BearerToken);
        var response = await _api.DeleteAsync($"{Route}/{id}").ConfigureAwait(true);
        if (!response.Success)
        {
            MessageBox.Show(this, response.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        await ReloadAsync().ConfigureAwait(true);
    }

    /// <summary>The client for the edit dialog's image, for the masters that have one.</summary>
    private DorreViaApiClient? ImageApi => _resource == "categories" ? _api : null;

    /// <summary>
    /// Finds the key in a saved item the way KeyColumn does in the grid: the first property ending
    /// in "Id", else "Id".
    /// </summary>
    private static string KeyColumnOf(JsonElement item) =>
        item.EnumerateObject().Select(p => p.Name).FirstOrDefault(n => n.EndsWith("Id", StringComparison.Ordinal)) ?? "Id";
}

/// <summary>Category master (CATEGORY): the categories with their images.</summary>
public sealed class CategoryMasterForm(DorreViaApiClient api) : MasterCrudForm(api, "categories", "Category Master");

/// <summary>Payment modes (PAYMENT_MODE) offered in billing and payments.</summary>
public sealed class PaymentModesForm(DorreViaApiClient api) : MasterCrudForm(api, "payment-modes", "Payment Modes");

/// <summary>Delivery modes (DELIVERY_MODE) offered in billing.</summary>
public sealed class DeliveryModesForm(DorreViaApiClient api) : MasterCrudForm(api, "delivery-modes", "Delivery Modes");
