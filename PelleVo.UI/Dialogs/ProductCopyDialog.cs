/*
 * Lets a user copy chosen products from one business to another through admin endpoints of the API
 * client. When the form loads, it fetches the user's businesses, preselects the current business
 * as the source and a different one as the destination, and fills the destination's category list.
 * Load then fetches the source products, filtered by type and search text, into a checked list.
 * Copy validates the choices, asks for confirmation and posts the checked ids with the category
 * and image options. The two product-type pickers decide whether this is a catalog copy
 * (organic/finished) or a raw-materials copy, which turns the category and image controls on or
 * off. `_loadedOnce`, `_sourceEcommEnabled` and the checked list are set by the product load and
 * read by the copy and by the UI updaters.
 */
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Dialogs;

/// <summary>
/// Every control is a readonly field built inline and placed by the constructor, so handlers and
/// helpers can reach any of them directly.
/// </summary>
internal sealed class ProductCopyDialog : Form
{
    /// <summary>
    /// One client serves all requests. Each method sets the session's bearer token on it before
    /// calling, so a token refreshed elsewhere is picked up.
    /// </summary>
    private readonly DorreViaApiClient _api;
    private readonly ComboBox _source = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _dest = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
    /// <summary>
    /// The source list offers "all" as well as the concrete types, while the destination list below
    /// offers only concrete types, because each copied product has to land as one type.
    /// </summary>
    private readonly ComboBox _sourceKind = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _destKind = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox _search = new() { Dock = DockStyle.Fill };
    private readonly Button _load = new() { Text = "Load", AutoSize = true };
    private readonly CheckedListBox _products = new() { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false };
    private readonly ComboBox _categoryMode = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _destCategory = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox _newCategoryName = new() { Dock = DockStyle.Fill };
    private readonly CheckBox _copyPrimaryImage = new() { Text = "Copy primary product image", Checked = true, AutoSize = true };
    private readonly CheckBox _copyEcommProperties = new() { Text = "Copy ecommerce properties", Checked = true, AutoSize = true };
    private readonly CheckBox _copyEcommGallery = new() { Text = "Copy ecommerce gallery images", Checked = false, AutoSize = true };
    /// <summary>
    /// Text is set by UpdateCategoryUi to say why the ecommerce or image options are disabled.
    /// </summary>
    private readonly Label _ecommHint = new() { AutoSize = true, ForeColor = Color.DimGray };
    private readonly Button _selectAll = new() { Text = "Select all", AutoSize = true };
    private readonly Button _clearSel = new() { Text = "Clear", AutoSize = true };
    private readonly Button _copy = new() { Text = "Copy selected products", AutoSize = true };
    /// <summary>
    /// Matches what UpdateSelectionLabel shows while `_loadedOnce` is false, so the label is right
    /// before any handler has run.
    /// </summary>
    private readonly Label _selectionLabel = new() { AutoSize = true, Text = "Selected 0 · tap Load" };
    private readonly Label _busyLabel = new() { AutoSize = true, ForeColor = Color.DarkSlateGray, Text = "" };
    /// <summary>
    /// Taken from the latest product load response. It gates the two ecommerce checkboxes and the
    /// matching flags in the copy request.
    /// </summary>
    private bool _sourceEcommEnabled;
    /// <summary>
    /// Set by every finished product load, including failed ones, and cleared when the source
    /// business or kind changes. CopyAsync refuses to run while it is false.
    /// </summary>
    private bool _loadedOnce;
    /// <summary>
    /// Bumped by each product load; a load whose number is no longer current throws away its
    /// response.
    /// </summary>
    private int _productLoadSeq;
    /// <summary>
    /// Rows built by the latest product load; the same objects are the items of `_products`.
    /// </summary>
    private List<ProductRow> _productRows = new();

    public ProductCopyDialog(DorreViaApiClient api)
    {
        _api = api;
        Text = "Copy Products Between Businesses";
        Width = 960;
        Height = 760;
        FormBorderStyle = FormBorderStyle.Sizable;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(780, 600);

        _sourceKind.Items.AddRange(
        [
            new KindItem("all", "All (organic + finished)"),
            new KindItem("organic", "Organic products"),
            new KindItem("finished", "Finished products"),
            new KindItem("raw-materials", "Raw materials")
        ]);
        _sourceKind.SelectedIndex = 0;

        _destKind.Items.AddRange(
        [
            new KindItem("organic", "Organic products"),
            new KindItem("finished", "Finished products"),
            new KindItem("raw-materials", "Raw materials")
        ]);
        _destKind.SelectedIndex = 0;

        _categoryMode.Items.AddRange(
        [
            new CategoryModeItem("match_source", "Match source category name (create if missing)"),
            new CategoryModeItem("existing", "Map to existing destination category"),
            new CategoryModeItem("create_new", "Create one new category for all")
        ]);
        _categoryMode.SelectedIndex = 0;

        // Row plan: 0 intro, 1–4 business and type pickers, 5 search, 6 options, 7–9 category
        // mapping, 10 selection bar, 11 footer buttons, 13 product list.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 14, Padding = new Padding(12) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        for (var r = 1; r <= 12; r++)
        {
            // Heights for r = 1..12: r = 11 (footer) gets 78, r = 5 (search) and r = 10 (selection
            // bar) get 42, every other row gets 34.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, r == 11 ? 78 : r is 5 or 10 ? 42 : 34));
        }

        // The final percent row lets the product list take whatever height remains when the form
        // is resized.
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var intro = new Label
        {
            Text = "Set filters → Load → multi-select → copy into the destination product type. “All” loads organic + finished (not raw).",
            Dock = DockStyle.Fill,
            AutoSize = false
        };
        layout.Controls.Add(intro, 0, 0);
        layout.SetColumnSpan(intro, 2);

        AddRow(layout, 1, "Source business", _source);
        AddRow(layout, 2, "Destination business", _dest);
        AddRow(layout, 3, "Source product type", _sourceKind);
        AddRow(layout, 4, "Dest. product type", _destKind);

        var searchRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
        searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        searchRow.Controls.Add(_search, 0, 0);
        searchRow.Controls.Add(_load, 1, 0);
        layout.Controls.Add(new Label { Text = "Search / Load", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 5);
        layout.Controls.Add(searchRow, 1, 5);

        var options = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true
        };
        options.Controls.Add(_copyPrimaryImage);
        options.Controls.Add(_copyEcommProperties);
        options.Controls.Add(_copyEcommGallery);
        options.Controls.Add(_ecommHint);
        layout.Controls.Add(new Label { Text = "Options", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 6);
        layout.Controls.Add(options, 1, 6);

        AddRow(layout, 7, "Category mapping", _categoryMode);
        AddRow(layout, 8, "Dest. category", _destCategory);
        AddRow(layout, 9, "New category name", _newCategoryName);

        var mid = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
        mid.Controls.Add(_selectionLabel);
        mid.Controls.Add(_selectAll);
        mid.Controls.Add(_clearSel);
        mid.Controls.Add(_busyLabel);
        layout.Controls.Add(new Label { Text = "Products", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 10);
        layout.Controls.Add(mid, 1, 10);

        var close = new Button { Text = "Close", DialogResult = DialogResult.Cancel };
        var bottom = DialogChromeHelper.BuildStandardFooter(_copy, close);
        bottom.Dock = DockStyle.Fill;
        _copy.MaximumSize = new Size(200, 40);
        _copy.Width = 180;
        layout.Controls.Add(bottom, 0, 11);
        layout.SetColumnSpan(bottom, 2);

        layout.Controls.Add(_products, 0, 13);
        layout.SetColumnSpan(_products, 2);
        Controls.Add(layout);

        // Enter runs Load rather than Copy, so pressing Enter in the search box reruns the query
        // without starting a copy.
        AcceptButton = _load;
        CancelButton = close;

        // Loaded product ids belong to the previous source business, so switching source empties
        // the list and forces a new Load.
        _source.SelectedIndexChanged += (_, _) =>
        {
            ClearLoadedProducts();
        };
        // The destination category list depends on the chosen destination business.
        _dest.SelectedIndexChanged += async (_, _) => await ReloadCategoriesAsync().ConfigureAwait(true);
        // SyncDestKindChoices runs first so that UpdateCategoryUi sees a destination kind that is
        // already valid for the new source kind.
        _sourceKind.SelectedIndexChanged += (_, _) =>
        {
            SyncDestKindChoices();
            ClearLoadedProducts();
            UpdateCategoryUi();
        };
        _destKind.SelectedIndexChanged += (_, _) => UpdateCategoryUi();
        _categoryMode.SelectedIndexChanged += (_, _) => UpdateCategoryUi();
        _load.Click += async (_, _) => await ReloadProductsAsync().ConfigureAwait(true);
        // ItemCheck fires before the checked state changes, so the count is deferred with
        // BeginInvoke until the change has been applied.
        _products.ItemCheck += (_, _) => BeginInvoke(new Action(UpdateSelectionLabel));
        _selectAll.Click += (_, _) =>
        {
            for (var i = 0; i < _products.Items.Count; i++)
            {
                _products.SetItemChecked(i, true);
            }

            // Updates the label at once as well, so it does not wait for the deferred updates
            // queued by each SetItemChecked.
            UpdateSelectionLabel();
        };
        _clearSel.Click += (_, _) =>
        {
            for (var i = 0; i < _products.Items.Count; i++)
            {
                _products.SetItemChecked(i, false);
            }

            UpdateSelectionLabel();
        };
        _copy.Click += async (_, _) => await CopyAsync().ConfigureAwait(true);
        // The business list is fetched when the form loads, not in the constructor. The kind sync
        // and category UI run after it so they see the selected businesses.
        Load += async (_, _) =>
        {
            await LoadBusinessesAsync().ConfigureAwait(true);
            SyncDestKindChoices();
            UpdateCategoryUi();
        };
        // Applied last so the theme reaches every control added above.
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
    }

    private static void AddRow(TableLayoutPanel layout, int row, string label, Control control)
    {
        layout.Controls.Add(new Label { Text = label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, row);
        layout.Controls.Add(control, 1, row);
    }

    /// <summary>
    /// Fallbacks apply when nothing is selected, such as while a combo box is being refilled.
    /// </summary>
    private string SourceKindId => (_sourceKind.SelectedItem as KindItem)?.Id ?? "all";
    private string DestKindId => (_destKind.SelectedItem as KindItem)?.Id ?? "organic";
    private bool IsSourceRaw => SourceKindId == "raw-materials";
    private bool IsDestRaw => DestKindId == "raw-materials";
    /// <summary>
    /// A catalog copy means neither side is raw materials. Only catalog copies use categories,
    /// images and ecommerce options.
    /// </summary>
    private bool CatalogCopy => !IsSourceRaw && !IsDestRaw;

    /// <summary>
    /// Returns the dialog to the "not loaded" state that CopyAsync checks.
    /// </summary>
    private void ClearLoadedProducts()
    {
        _products.Items.Clear();
        _productRows = new List<ProductRow>();
        _loadedOnce = false;
        UpdateSelectionLabel();
    }

    /// <summary>
    /// Rebuilds the destination choices from the source kind: a raw source allows only raw
    /// materials, and any other source allows organic or finished. "finished" stays selected if it
    /// was; anything else becomes organic. For example, a destination of raw-materials followed by
    /// a switch of the source to organic gives index 0, organic.
    /// </summary>
    private void SyncDestKindChoices()
    {
        var rawSource = IsSourceRaw;
        // Read before Items.Clear, because clearing drops the selection and DestKindId would then
        // fall back to "organic".
        var current = DestKindId;
        _destKind.Items.Clear();
        if (rawSource)
        {
            _destKind.Items.Add(new KindItem("raw-materials", "Raw materials"));
            _destKind.SelectedIndex = 0;
            return;
        }

        _destKind.Items.Add(new KindItem("organic", "Organic products"));
        _destKind.Items.Add(new KindItem("finished", "Finished products"));
        _destKind.SelectedIndex = current == "finished" ? 1 : 0;
    }

    private void UpdateCategoryUi()
    {
        var catalog = CatalogCopy;
        // With no mode selected, "match_source" is assumed, the same fallback CopyAsync uses.
        var mode = (_categoryMode.SelectedItem as CategoryModeItem)?.Id ?? "match_source";
        _categoryMode.Enabled = catalog;
        _destCategory.Enabled = catalog && mode == "existing";
        _newCategoryName.Enabled = catalog && mode == "create_new";
        _copyPrimaryImage.Enabled = catalog;
        // Ecommerce options need both a catalog copy and a source business whose last load
        // reported ecommerce as enabled.
        _copyEcommProperties.Enabled = catalog && _sourceEcommEnabled;
        _copyEcommGallery.Enabled = catalog && _sourceEcommEnabled;
        _ecommHint.Text = !catalog
            ? "Raw materials copy without categories or product images."
            : _sourceEcommEnabled
                ? "Source ecommerce is enabled."
                : "Source business does not have ecommerce enabled.";
    }

    private void UpdateSelectionLabel()
    {
        // Example after a load of 12 rows with 3 checked: "Selected 3 / 12".
        _selectionLabel.Text = _loadedOnce
            ? $"Selected {_products.CheckedItems.Count} / {_products.Items.Count}"
            : "Selected 0 · tap Load";
    }

    /// <summary>
    /// Shows or clears the busy overlay and locks the form. A blank message gives the overlay
    /// "Please wait…", while the inline label stays empty.
    /// </summary>
    private void SetBusy(bool busy, string message = "")
    {
        UseWaitCursor = busy;
        if (busy)
        {
            FormBusy.Enter(this, string.IsNullOrWhiteSpace(message) ? "Please wait…" : message, lockForm: true);
        }
        else
        {
            FormBusy.Exit(this);
        }

        _busyLabel.Text = message;
        _load.Enabled = !busy;
        // Copy needs at least two businesses in the list, since source and destination must
        // differ.
        _copy.Enabled = !busy && _source.Items.Count > 1;
        Cursor = busy ? Cursors.WaitCursor : Cursors.Default;
    }

    /// <summary>
    /// Fills both business lists from the power-user business query, then picks defaults and loads
    /// destination categories.
    /// </summary>
    private async Task LoadBusinessesAsync()
    {
        SetBusy(true, "Loading businesses…");
        try
        {
            _api.SetBearerToken(SessionContext.BearerToken);
            var auth = new PelleVo.Services.AuthService(_api);
            var (ok, message, rows) = await auth.GetPowerUserBusinessesAsync().ConfigureAwait(true);
            // On failure the lists are left as they were; the finally block still clears the busy
            // state.
            if (!ok)
            {
                MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            _source.Items.Clear();
            _dest.Items.Clear();
            // The same summary objects go into both combo boxes, so the source and destination
            // choices can be compared by BusinessId.
            foreach (var row in rows)
            {
                _source.Items.Add(row);
                _dest.Items.Add(row);
            }

            var currentId = CurrentBusinessId();
            var currentIndex = rows.FindIndex(b => b.BusinessId == currentId);
            // Example: if the current business id is 0 or absent from the list, the first row is
            // used. An empty list gives -1, meaning no selection.
            _source.SelectedIndex = currentIndex >= 0 ? currentIndex : _source.Items.Count > 0 ? 0 : -1;
            // The destination becomes the first business whose id differs from the source. With
            // only one business, FindIndex returns -1 and no destination is selected.
            _dest.SelectedIndex = rows.FindIndex(b => b.BusinessId != (_source.SelectedItem as PelleVo.Models.Auth.BusinessSummary)?.BusinessId);
            await ReloadCategoriesAsync().ConfigureAwait(true);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Reads BusinessId from the bootstrap JSON. A JSON number is used directly, and a numeric
    /// string is parsed, so "42" gives 42. A missing object or property, or an unparsable string,
    /// gives 0.
    /// </summary>
    private static long CurrentBusinessId()
    {
        var business = SessionContext.Bootstrap?.Business;
        if (business is null || business.Value.ValueKind != JsonValueKind.Object
            || !business.Value.TryGetProperty("BusinessId", out var el))
        {
            return 0;
        }

        if (el.ValueKind == JsonValueKind.Number && el.TryGetInt64(out var id))
        {
            return id;
        }

        return long.TryParse(el.GetString(), out id) ? id : 0;
    }

    /// <summary>
    /// Fetches up to 1000 source products matching the chosen kind and trimmed search text, and
    /// rebuilds the checked list.
    /// </summary>
    private async Task ReloadProductsAsync()
    {
        var src = _source.SelectedItem as PelleVo.Models.Auth.BusinessSummary;
        if (src is null)
        {
            MessageBox.Show(this, "Select a source business first.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var seq = Interlocked.Increment(ref _productLoadSeq);
        SetBusy(true, "Loading products…");
        try
        {
            var kind = SourceKindId;
            var q = _search.Text.Trim();
            _api.SetBearerToken(SessionContext.BearerToken);
            var res = await _api.GetAsync("/admin/copy-products/source", query: new Dictionary<string, string>
            {
                ["sourceBusinessId"] = src.BusinessId.ToString(),
                ["kind"] = kind,
                ["q"] = q,
                ["limit"] = "1000"
            }).ConfigureAwait(true);
            // A newer load started while this one was waiting, so this response is dropped and the
            // newer load owns the list and the busy state.
            if (seq != _productLoadSeq)
            {
                return;
            }

            // The list is cleared even when the request failed, and `_loadedOnce` is set, so the
            // label then reads "Selected 0 / 0".
            _products.Items.Clear();
            _productRows = new List<ProductRow>();
            _loadedOnce = true;
            if (!res.Success)
            {
                MessageBox.Show(this, res.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                UpdateSelectionLabel();
                return;
            }

            // Only a literal JSON true enables ecommerce; a missing property or any other value
            // counts as disabled.
            _sourceEcommEnabled = res.Data?.TryGetProperty("sourceEcommEnabled", out var ecomm) == true
                                  && ecomm.ValueKind == JsonValueKind.True;
            if (res.Data is { } data && data.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in items.EnumerateArray())
                {
                    // Items whose id is missing, not an integer, or not positive are skipped.
                    var id = item.TryGetProperty("id", out var idEl) && idEl.TryGetInt64(out var lid) ? lid : 0;
                    if (id <= 0)
                    {
                        continue;
                    }

                    // Each row keeps its own kind because an "all" load mixes organic and
                    // finished. A missing or null kind falls back to the requested kind, and "all"
                    // or an empty kind becomes organic. For example, an "all" request whose item
                    // has no sourceKind gives "organic".
                    var itemKind = item.TryGetProperty("sourceKind", out var kindEl)
                        ? kindEl.GetString() ?? kind
                        : kind;
                    if (itemKind is "all" or "")
                    {
                        itemKind = "organic";
                    }

                    var name = item.TryGetProperty("name", out var nameEl) ? nameEl.GetString() ?? "" : "";
                    var code = item.TryGetProperty("itemCode", out var codeEl) ? codeEl.GetString() ?? "" : "";
                    var cat = item.TryGetProperty("categoryName", out var catEl) ? catEl.GetString() ?? "" : "";
                    // The kind always comes first, then the optional code, category, "img" and
                    // "ecomm" tags.
                    var tags = new List<string> { itemKind };
                    if (!string.IsNullOrWhiteSpace(code))
                    {
                        tags.Add(code);
                    }

                    if (!string.IsNullOrWhiteSpace(cat))
                    {
                        tags.Add(cat);
                    }

                    if (item.TryGetProperty("hasImage", out var img) && img.ValueKind == JsonValueKind.True)
                    {
                        tags.Add("img");
                    }

                    if (item.TryGetProperty("ecommEnabled", out var em) && em.ValueKind == JsonValueKind.True)
                    {
                        tags.Add("ecomm");
                    }

                    // Example: name "Soap", kind finished, code "S1", with an image gives "Soap
                    // (finished · S1 · img)".
                    var tagText = tags.Count > 0 ? $"{name} ({string.Join(" · ", tags)})" : name;
                    var row = new ProductRow { Id = id, SourceKind = itemKind, Label = tagText };
                    _productRows.Add(row);
                    _products.Items.Add(row, false);
                }
            }

            // Refreshed because the load may have changed `_sourceEcommEnabled`.
            UpdateCategoryUi();
            UpdateSelectionLabel();
            if (_products.Items.Count == 0)
            {
                MessageBox.Show(this, "No products found for the current filters.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        finally
        {
            // Only the latest load clears the busy state, so an older load finishing cannot unlock
            // the form while a newer one is running.
            if (seq == _productLoadSeq)
            {
                SetBusy(false);
            }
        }
    }

    /// <summary>
    /// Rebuilds the destination category list. It stays empty for raw-material copies, when no
    /// destination is chosen, or when the request fails, and errors are not reported.
    /// </summary>
    private async Task ReloadCategoriesAsync()
    {
        _destCategory.Items.Clear();
        if (!CatalogCopy)
        {
            return;
        }

        var dest = _dest.SelectedItem as PelleVo.Models.Auth.BusinessSummary;
        if (dest is null)
        {
            return;
        }

        _api.SetBearerToken(SessionContext.BearerToken);
        var res = await _api.GetAsync("/admin/copy-products/dest-categories", query: new Dictionary<string, string>
        {
            ["destBusinessId"] = dest.BusinessId.ToString()
        }).ConfigureAwait(true);
        if (!res.Success || res.Data?.TryGetProperty("items", out var items) != true || items.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        // Cleared again after the await: opening the dialog runs two loads at once (the
        // destination's SelectedIndexChanged and LoadBusinessesAsync), which listed each category twice.
        _destCategory.Items.Clear();
        // Entries without a positive integer id are skipped.
        foreach (var item in items.EnumerateArray())
        {
            var id = item.TryGetProperty("id", out var idEl) && idEl.TryGetInt64(out var lid) ? lid : 0;
            if (id <= 0)
            {
                continue;
            }

            // A missing or null label is shown as "Category {id}", for example "Category 7".
            var label = item.TryGetProperty("label", out var labelEl) ? labelEl.GetString() ?? $"Category {id}" : $"Category {id}";
            _destCategory.Items.Add(new CategoryRow { Id = id, Label = label });
        }

        if (_destCategory.Items.Count > 0)
        {
            _destCategory.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// Checks each precondition in turn and stops at the first one that fails: both businesses
    /// chosen and different, products loaded, at least one checked, raw only paired with raw, and
    /// the inputs the category mode needs. It then confirms with the user and posts the copy.
    /// </summary>
    private async Task CopyAsync()
    {
        var src = _source.SelectedItem as PelleVo.Models.Auth.BusinessSummary;
        var dest = _dest.SelectedItem as PelleVo.Models.Auth.BusinessSummary;
        if (src is null || dest is null)
        {
            MessageBox.Show(this, "Select source and destination businesses.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (src.BusinessId == dest.BusinessId)
        {
            MessageBox.Show(this, "Source and destination must be different.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (!_loadedOnce)
        {
            MessageBox.Show(this, "Tap Load to fetch source products first.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The checked items are the ProductRow objects added by the last load.
        var selected = _products.CheckedItems.Cast<ProductRow>().ToList();
        if (selected.Count == 0)
        {
            MessageBox.Show(this, "Select at least one product.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var sourceKind = SourceKindId;
        var destKind = DestKindId;
        // Raw materials may only pair with raw materials. SyncDestKindChoices normally keeps the
        // two pickers consistent, and this check stops a mismatched request being posted.
        if (IsSourceRaw != IsDestRaw)
        {
            MessageBox.Show(this, "Raw materials can only be copied to Raw materials. Organic/finished map to organic or finished.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var mapping = (_categoryMode.SelectedItem as CategoryModeItem)?.Id ?? "match_source";
        // 0 when no category is selected, which the "existing" mode rejects below.
        var destCategoryId = (_destCategory.SelectedItem as CategoryRow)?.Id ?? 0;
        if (CatalogCopy && mapping == "existing" && destCategoryId <= 0)
        {
            MessageBox.Show(this, "Select a destination category.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (CatalogCopy && mapping == "create_new" && string.IsNullOrWhiteSpace(_newCategoryName.Text))
        {
            MessageBox.Show(this, "Enter a name for the new category.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (MessageBox.Show(
                this,
                $"Copy {selected.Count} product(s)\nFrom \"{src.BusinessName}\" ({sourceKind})\nto \"{dest.BusinessName}\" as {destKind}?",
                Text,
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        SetBusy(true, "Copying products…");
        try
        {
            _api.SetBearerToken(SessionContext.BearerToken);
            // For raw-material copies, the category mode is forced to match_source and all image
            // and ecommerce flags become false. The category id and new name are sent whatever the
            // mode.
            var body = new
            {
                sourceBusinessId = src.BusinessId,
                destBusinessId = dest.BusinessId,
                sourceKind,
                destKind,
                productIds = selected.Select(p => new { id = p.Id, sourceKind = p.SourceKind }).ToList(),
                categoryMapping = CatalogCopy ? mapping : "match_source",
                destCategoryId = destCategoryId,
                newCategoryName = _newCategoryName.Text.Trim(),
                copyPrimaryImage = CatalogCopy && _copyPrimaryImage.Checked,
                copyEcommProperties = CatalogCopy && _sourceEcommEnabled && _copyEcommProperties.Checked,
                copyEcommGallery = CatalogCopy && _sourceEcommEnabled && _copyEcommGallery.Checked
            };

            var res = await _api.PostJsonAsync("/admin/copy-products", body).ConfigureAwait(true);
            if (!res.Success)
            {
                MessageBox.Show(this, res.Message, "Copy failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Missing counts are shown as 0.
            var copied = res.Data?.TryGetProperty("copied", out var c) == true ? c.GetInt32() : 0;
            var skipped = res.Data?.TryGetProperty("skipped", out var s) == true ? s.GetInt32() : 0;
            var errorDetail = "";
            if (res.Data?.TryGetProperty("errors", out var errArr) == true && errArr.ValueKind == JsonValueKind.Array)
            {
                // Shows at most eight non-empty error messages under the counts.
                var lines = errArr.EnumerateArray()
                    .Select(e => e.GetString() ?? "")
                    .Where(x => x.Length > 0)
                    .Take(8)
                    .ToList();
                if (lines.Count > 0)
                {
                    errorDetail = "\n\n" + string.Join("\n", lines);
                }
            }

            MessageBox.Show(this, $"Copied: {copied}\nSkipped: {skipped}{errorDetail}", "Copy completed", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // The loaded rows stay in the list; only their checks are cleared, so another batch
            // can be picked without reloading.
            for (var i = 0; i < _products.Items.Count; i++)
            {
                _products.SetItemChecked(i, false);
            }

            UpdateSelectionLabel();
            // Per the mode labels, match_source and create_new can add destination categories, so
            // the list is fetched again.
            await ReloadCategoriesAsync().ConfigureAwait(true);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Type option for the kind pickers: Id is what the requests send, and ToString gives the text
    /// the combo box shows.
    /// </summary>
    private sealed class KindItem
    {
        public KindItem(string id, string label)
        {
            Id = id;
            Label = label;
        }

        public string Id { get; }
        public string Label { get; }
        public override string ToString() => Label;
    }

    /// <summary>
    /// Category-mode option; Id is sent as categoryMapping.
    /// </summary>
    private sealed class CategoryModeItem
    {
        public CategoryModeItem(string id, string label)
        {
            Id = id;
            Label = label;
        }

        public string Id { get; }
        public string Label { get; }
        public override string ToString() => Label;
    }

    /// <summary>
    /// One loaded product. SourceKind is the concrete kind sent back with its id in the copy
    /// request.
    /// </summary>
    private sealed class ProductRow
    {
        public long Id { get; init; }
        public string SourceKind { get; init; } = "organic";
        public string Label { get; init; } = "";
        public override string ToString() => Label;
    }

    /// <summary>
    /// Destination category entry; Id is sent as destCategoryId when the "existing" mode is used.
    /// </summary>
    private sealed class CategoryRow
    {
        public long Id { get; init; }
        public string Label { get; init; } = "";
        public override string ToString() => Label;
    }
}
