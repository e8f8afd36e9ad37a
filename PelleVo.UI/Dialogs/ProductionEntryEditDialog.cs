/*
 * Runs a modal dialog that adds or edits one production entry for a finished product, loading
 * lookups from the API and then posting or putting the result back. On load it fetches stock-alert
 * settings, categories, HSN GST rates and active finished products in that order. For an edit, it
 * then fills the fields from the stored entry. Choosing an item code fills the read-only product
 * fields, GST rates, category, default quantity and expiry, and rebuilds one price box per active
 * special-price master. The flags _suppressFp and _loadingEntry keep event handlers from reacting
 * to programmatic changes, and a debounce timer groups quantity edits into one stock-alert
 * evaluation.
 */
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Dialogs;

/// <summary>
/// The constructor is private, so the dialog is reached only through ShowAdd and ShowEdit. A null
/// _entryId selects add mode everywhere: it sets the title, makes Save use POST instead of PUT, and
/// lets product defaults fill Qty and expiry.
/// </summary>
public sealed class ProductionEntryEditDialog : Form
{
    private readonly DorreViaApiClient _api;
    /// <summary>
    /// Null means add; a value is the id of the entry being edited and is placed in the PUT path on
    /// save.
    /// </summary>
    private readonly int? _entryId;
    /// <summary>
    /// Active finished products, filled in OnLoadAsync; it starts empty so resolving typed text
    /// before load finds nothing instead of hitting a null list.
    /// </summary>
    private IReadOnlyList<FinishedProductListHelper.Entry> _fpList = Array.Empty<FinishedProductListHelper.Entry>();
    /// <summary>
    /// The empty case-insensitive map is replaced in OnLoadAsync by the map the helper returns, and
    /// TryResolve reads it when a product is applied.
    /// </summary>
    private IReadOnlyDictionary<string, HsnGstRateListHelper.Rates> _hsnRates =
        new Dictionary<string, HsnGstRateListHelper.Rates>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Maps each special-price master id to its amount box. LoadSpecialPriceBoxesAsync rebuilds it
    /// together with _spPanel, and TrySaveAsync reads it to build the specialPrices payload, so the
    /// map and the boxes on screen must change together.
    /// </summary>
    private readonly Dictionary<long, TextBox> _spBoxes = new();

    /// <summary>
    /// Set while code fills or selects items in the item combo, so that SelectedIndexChanged does
    /// not rerun ApplyFinishedProductSelection and clear or overwrite the fields.
    /// </summary>
    private bool _suppressFp;
    /// <summary>
    /// Set for the whole of LoadEntryAsync. It blocks the Leave handler, stock-alert requests and
    /// the background price-box load in ApplyFinishedProductSelection, because LoadEntryAsync
    /// awaits that load itself before writing the saved amounts.
    /// </summary>
    private bool _loadingEntry;
    /// <summary>
    /// RequestStockAlertEvaluation restarts this timer, so evaluation runs only after 420 ms with
    /// no further changes; the Tick handler stops it, so each start fires once.
    /// </summary>
    private readonly System.Windows.Forms.Timer _stockAlertDebounce = new()
    {
        Interval = 420
    };

    /// <summary>
    /// The alert level used when a product has no parsable limit of its own; it is reset to 10
    /// before each settings load and replaced by LowStockAlertQty when that value parses.
    /// </summary>
    private decimal _lowStockGlobalFallback = 10;
    private bool _enableFpStockAlert = true;
    private bool _enableRmStockAlert = true;
    /// <summary>
    /// The key (product id plus trimmed Qty) and the joined message text from the last evaluation;
    /// an evaluation with both unchanged returns early, and both reset to null when no product
    /// resolves.
    /// </summary>
    private string? _lastStockAlertKey;
    private string? _lastStockAlertSignature;

    private readonly ComboBox _cmbItemCode = new() { DropDownStyle = ComboBoxStyle.DropDown, Width = 420 };
    private readonly TextBox _txtProductName = new() { ReadOnly = true };
    private readonly TextBox _txtDescription = new() { ReadOnly = true };
    private readonly TextBox _txtHsn = new() { ReadOnly = true };
    private readonly TextBox _txtBarcode = new();
    private readonly ComboBox _cmbCategory = new();
    /// <summary>
    /// Holds the same picks as _cmbCategory's items, so lookups by id or text can run without
    /// walking the combo.
    /// </summary>
    private readonly List<ProdCategoryPick> _categoryOptions = new();
    private readonly TextBox _txtMrp = new();
    private readonly TextBox _txtSgst = new();
    private readonly TextBox _txtCgst = new();
    private readonly TextBox _txtIgst = new();
    private readonly TextBox _txtQty = new();
    /// <summary>
    /// An unchecked picker means no expiry, and the payload then carries a null date.
    /// </summary>
    private readonly PasteableDateField _dtpExpiry = DatePickerHelper.CreateOptionalDatePicker();
    private readonly TextBox _txtBatchNumber = new();
    private readonly TextBox _txtNotes = new();
    private readonly FlowLayoutPanel _spPanel = new()
    {
        Dock = DockStyle.Top,
        AutoSize = true,
        FlowDirection = FlowDirection.TopDown,
        WrapContents = false
    };

    /// <summary>
    /// Returns true only when a save succeeded, because TrySaveAsync alone sets DialogResult.OK;
    /// Cancel or closing the window gives false.
    /// </summary>
    public static bool ShowAdd(IWin32Window owner, DorreViaApiClient api)
    {
        using var d = new ProductionEntryEditDialog(api, null);
        return d.ShowDialog(owner) == DialogResult.OK;
    }

    public static bool ShowEdit(IWin32Window owner, DorreViaApiClient api, int entryId)
    {
        using var d = new ProductionEntryEditDialog(api, entryId);
        return d.ShowDialog(owner) == DialogResult.OK;
    }

    /// <summary>
    /// Builds the layout and wires the events only; all data loading waits for the Load event,
    /// which runs OnLoadAsync.
    /// </summary>
    private ProductionEntryEditDialog(DorreViaApiClient api, int? entryId)
    {
        _api = api;
        _entryId = entryId;
        Text = entryId is null ? "Add — Production Entry" : "Edit — Production Entry";
        Width = 900;
        Height = 820;
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;

        var fields = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 2,
            Padding = new Padding(12)
        };
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220));
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        var row = 0;
        // Appends one row to the two-column grid: the label goes in column 0 with an auto-size
        // row, and the control fills column 1. It then advances the shared row counter, so the
        // order of calls is the order on screen.
        void Add(string label, Control c)
        {
            fields.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            fields.Controls.Add(
                new Label { Text = label, Anchor = AnchorStyles.Left, AutoSize = true, Padding = new Padding(0, 8, 8, 0) }, 0, row);
            c.Dock = DockStyle.Fill;
            fields.Controls.Add(c, 1, row);
            row++;
        }

        _cmbItemCode.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
        // BindFinishedProducts fills the custom source with display text, item codes and barcodes,
        // so a suggestion can match any of them.
        _cmbItemCode.AutoCompleteSource = AutoCompleteSource.CustomSource;
        Add("Item code", _cmbItemCode);
        Add("Product name", _txtProductName);
        Add("Description", _txtDescription);
        Add("HSN code", _txtHsn);
        // The barcode row is shown only when the setting allows it, but _txtBarcode is still
        // filled from the product or entry and its text is still sent on save.
        if (UiBarcodeSettings.ShowProductionEntryField())
        {
            Add("Barcode (optional)", _txtBarcode);
        }

        _cmbCategory.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
        _cmbCategory.AutoCompleteSource = AutoCompleteSource.CustomSource;
        Add("Category (required)", _cmbCategory);
        Add("MRP", _txtMrp);
        Add("SGST %", _txtSgst);
        Add("CGST %", _txtCgst);
        Add("IGST %", _txtIgst);
        GstPercentHelper.WireDerivedIgstReadOnly(_txtSgst, _txtCgst, _txtIgst);
        Add("Qty", _txtQty);
        Add("Expiry date", _dtpExpiry);
        Add("Batch #", _txtBatchNumber);
        Add("Notes", _txtNotes);

        var spWrap = new GroupBox
        {
            Text = "Dynamic Special Prices",
            Dock = DockStyle.Top,
            AutoSize = true,
            Padding = new Padding(10)
        };
        spWrap.Controls.Add(_spPanel);

        // Stacks the field grid, the special-price group and a fixed-height spacer in a single
        // column inside the scroll host.
        var content = DialogChromeHelper.CreateScrollHost(new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            ColumnCount = 1,
            Padding = new Padding(0),
            Controls =
            {
                { fields, 0, 0 },
                { spWrap, 0, 1 },
                { new Panel { Height = 48, Dock = DockStyle.Top }, 0, 2 }
            }
        }, 72);

        // DialogResult.None keeps a click, or Enter through AcceptButton, from closing the form;
        // TrySaveAsync closes it only after the API accepts the entry.
        var btnSave = new Button { Text = "Save", DialogResult = DialogResult.None };
        var btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
        // ConfigureAwait(true) keeps the continuation on the UI thread, which is needed because
        // TrySaveAsync touches controls after each await.
        btnSave.Click += async (_, _) => await TrySaveAsync().ConfigureAwait(true);
        var footer = DialogChromeHelper.BuildStandardFooter(btnSave, btnCancel);

        Controls.Add(content);
        Controls.Add(footer);
        AcceptButton = btnSave;
        CancelButton = btnCancel;

        // A pick from the list refills every product-driven field; picks made by code are ignored
        // while _suppressFp is set.
        _cmbItemCode.SelectedIndexChanged += (_, _) =>
        {
            if (_suppressFp) return;
            ApplyFinishedProductSelection();
        };
        // When the combo loses focus, typed text is matched to a product. Because that selection
        // is made under _suppressFp, the fields are refilled here: when nothing is selected (which
        // clears them) or when the match changed the selection. Example: typing "AB" selects the
        // first product whose code or name starts with it, and its details fill in.
        _cmbItemCode.Leave += (_, _) =>
        {
            if (_loadingEntry) return;
            var before = _cmbItemCode.SelectedItem;
            EnsureFinishedProductSelectedFromText();
            if (_cmbItemCode.SelectedItem is null || !ReferenceEquals(before, _cmbItemCode.SelectedItem))
                ApplyFinishedProductSelection();
        };
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        // Each tick starts one evaluation and drops the task; exceptions inside it are caught
        // there.
        _stockAlertDebounce.Tick += (_, _) =>
        {
            _stockAlertDebounce.Stop();
            _ = EvaluateLowStockAlertsAsync();
        };
        _txtQty.TextChanged += (_, _) => RequestStockAlertEvaluation();
        Load += async (_, _) => await OnLoadAsync().ConfigureAwait(true);
        // The timer is stopped and disposed when the form closes, so a pending tick cannot run
        // against a closed dialog.
        FormClosed += (_, _) =>
        {
            _stockAlertDebounce.Stop();
            _stockAlertDebounce.Dispose();
        };
    }

    /// <summary>
    /// The loads run in a fixed order. Categories and HSN rates must exist before
    /// BindFinishedProducts and LoadEntryAsync, because applying a product reads _categoryOptions
    /// and _hsnRates. FormBusy wraps the whole sequence and is exited in finally even if a request
    /// throws.
    /// </summary>
    private async Task OnLoadAsync()
    {
        FormBusy.Enter(this, "Loading…");
        try
        {
            _api.SetBearerToken(SessionContext.BearerToken);
            await LoadStockAlertSettingsAsync().ConfigureAwait(true);
            await LoadProdCategoriesAsync().ConfigureAwait(true);
            _hsnRates = await HsnGstRateListHelper.LoadActiveMapAsync(_api).ConfigureAwait(true);
            _fpList = await FinishedProductListHelper.LoadActiveAsync(_api).ConfigureAwait(true);
            BindFinishedProducts();
            if (_entryId is int id)
                await LoadEntryAsync(id).ConfigureAwait(true);
            // LoadEntryAsync clears _loadingEntry before returning, so this first evaluation
            // request is not skipped.
            RequestStockAlertEvaluation();
        }
        finally
        {
            FormBusy.Exit(this);
        }
    }

    /// <summary>
    /// Refills the item combo and its suggestion source from _fpList. _suppressFp keeps the Clear
    /// and the reset to index -1 from triggering ApplyFinishedProductSelection, and the finally
    /// restores the flag even if adding throws.
    /// </summary>
    private void BindFinishedProducts()
    {
        _suppressFp = true;
        try
        {
            _cmbItemCode.Items.Clear();
            var ac = new AutoCompleteStringCollection();
            foreach (var e in _fpList)
            {
                _cmbItemCode.Items.Add(e);
                ac.Add(e.ToString());
                if (!string.IsNullOrWhiteSpace(e.ItemCode))
                    ac.Add(e.ItemCode);
                if (!string.IsNullOrWhiteSpace(e.Barcode))
                    ac.Add(e.Barcode);
            }

            _cmbItemCode.AutoCompleteCustomSource = ac;
            _cmbItemCode.SelectedIndex = -1;
            _cmbItemCode.Text = "";
        }
        finally
        {
            _suppressFp = false;
        }
    }

    /// <summary>
    /// Finds the product meant by the combo. A selected item wins; otherwise the trimmed text is
    /// compared, ignoring case, with item code, product name, barcode, display text, item-code
    /// prefix and name prefix. The first product in _fpList that passes any test is returned, so
    /// list order decides ties: with "ABC1" listed before "AB", the text "AB" returns "ABC1" by
    /// prefix. Empty text returns null.
    /// </summary>
    private FinishedProductListHelper.Entry? ResolveFinishedProductFromText()
    {
        if (_cmbItemCode.SelectedItem is FinishedProductListHelper.Entry selected)
            return selected;
        var text = _cmbItemCode.Text.Trim();
        if (text.Length == 0)
            return null;
        return _fpList.FirstOrDefault(e =>
            string.Equals(e.ItemCode, text, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(e.ProductName, text, StringComparison.OrdinalIgnoreCase) ||
            (!string.IsNullOrWhiteSpace(e.Barcode) && string.Equals(e.Barcode, text, StringComparison.OrdinalIgnoreCase)) ||
            string.Equals(e.ToString(), text, StringComparison.OrdinalIgnoreCase) ||
            (!string.IsNullOrEmpty(e.ItemCode) && e.ItemCode.StartsWith(text, StringComparison.OrdinalIgnoreCase)) ||
            e.ProductName.StartsWith(text, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Turns a text match into a real combo selection by finding the item with the same
    /// FinishedProductId. The index is set under _suppressFp, so nothing is refilled here and each
    /// caller decides whether to apply the product. With no match the combo is left as it is.
    /// </summary>
    private void EnsureFinishedProductSelectedFromText()
    {
        var fp = ResolveFinishedProductFromText();
        if (fp is null)
            return;
        _suppressFp = true;
        try
        {
            for (var i = 0; i < _cmbItemCode.Items.Count; i++)
            {
                if (_cmbItemCode.Items[i] is not FinishedProductListHelper.Entry e)
                    continue;
                if (e.FinishedProductId != fp.FinishedProductId)
                    continue;
                _cmbItemCode.SelectedIndex = i;
                return;
            }
        }
        finally
        {
            _suppressFp = false;
        }
    }

    /// <summary>
    /// Copies the selected product into the form, or clears the product-driven fields when nothing
    /// is selected. GST rates come from TryResolve, using the HSN map and the product's own
    /// percentages. Qty and the default expiry come from the product only in add mode, so an edit
    /// keeps its stored values. Special-price boxes reload in the background unless an entry is
    /// loading.
    /// </summary>
    private void ApplyFinishedProductSelection()
    {
        if (_cmbItemCode.SelectedItem is not FinishedProductListHelper.Entry e)
        {
            _txtProductName.Clear();
            _txtDescription.Clear();
            _txtHsn.Clear();
            _txtBarcode.Clear();
            _cmbCategory.SelectedIndex = -1;
            _cmbCategory.Text = "";
            _txtMrp.Clear();
            _txtSgst.Clear();
            _txtCgst.Clear();
            _txtIgst.Clear();
            _txtQty.Clear();
            _spPanel.Controls.Clear();
            _spBoxes.Clear();
            RequestStockAlertEvaluation();
            return;
        }

        _txtProductName.Text = e.ProductName;
        _txtDescription.Text = e.Description;
        _txtHsn.Text = e.HsnCode;
        _txtBarcode.Text = e.Barcode;
        _txtMrp.Text = e.Mrp;
        // The out values are written to the three GST boxes whatever TryResolve returns.
        HsnGstRateListHelper.TryResolve(_hsnRates, e.HsnCode, e.SgstPercent, e.CgstPercent, e.IgstPercent,
            out var sgst, out var cgst, out var igst);
        _txtSgst.Text = sgst;
        _txtCgst.Text = cgst;
        _txtIgst.Text = igst;
        if (_entryId is null)
            _txtQty.Text = e.Qty;
        if (_entryId is null)
            ApplyDefaultExpiryFromProduct(e);
        SelectProdCategoryById(e.CategoryId);
        if (!_loadingEntry)
            _ = LoadSpecialPriceBoxesAsync(e.FinishedProductId);
        RequestStockAlertEvaluation();
    }

    /// <summary>
    /// Loads up to 500 categories from the first page. It skips rows marked inactive (only an
    /// explicit JSON false counts) and rows without a positive integer CategoryId. Both lists are
    /// cleared before the response is checked, so a failed request leaves an empty combo and an
    /// empty suggestion source.
    /// </summary>
    private async Task LoadProdCategoriesAsync()
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        var r = await _api.GetAsync("/masters/categories", query: new Dictionary<string, string>
        {
            ["pageSize"] = "500",
            ["page"] = "1"
        }).ConfigureAwait(true);
        _categoryOptions.Clear();
        _cmbCategory.Items.Clear();
        var ac = new AutoCompleteStringCollection();
        if (!r.Success || r.Data is not { } d || !d.TryGetProperty("items", out var items) ||
            items.ValueKind != JsonValueKind.Array)
        {
            _cmbCategory.AutoCompleteCustomSource = ac;
            return;
        }

        foreach (var row in items.EnumerateArray())
        {
            // A missing IsActive property counts as active.
            if (row.TryGetProperty("IsActive", out var activeEl) && activeEl.ValueKind == JsonValueKind.False)
                continue;
            var id = row.TryGetProperty("CategoryId", out var idEl) && idEl.TryGetInt32(out var v) ? v : 0;
            if (id <= 0)
                continue;
            var code = row.TryGetProperty("CategoryCode", out var c) && c.ValueKind == JsonValueKind.String
                ? c.GetString()?.Trim() ?? ""
                : "";
            var name = row.TryGetProperty("CategoryName", out var n) && n.ValueKind == JsonValueKind.String
                ? n.GetString()?.Trim() ?? ""
                : "";
            var pick = new ProdCategoryPick { Id = id, Code = code, Name = name };
            _categoryOptions.Add(pick);
            _cmbCategory.Items.Add(pick);
            ac.Add(pick.ToString());
            if (!string.IsNullOrWhiteSpace(code))
                ac.Add(code);
            if (!string.IsNullOrWhiteSpace(name))
                ac.Add(name);
        }

        _cmbCategory.AutoCompleteCustomSource = ac;
    }

    /// <summary>
    /// Selects the pick with the given id. Null, zero, a negative value or an id not among the
    /// loaded active categories clears the selection and text, so the user must choose a category
    /// before saving.
    /// </summary>
    private void SelectProdCategoryById(int? categoryId)
    {
        if (categoryId is null or <= 0)
        {
            _cmbCategory.SelectedIndex = -1;
            _cmbCategory.Text = "";
            return;
        }

        var target = _categoryOptions.FirstOrDefault(x => x.Id == categoryId.Value);
        if (target is not null)
            _cmbCategory.SelectedItem = target;
        else
        {
            _cmbCategory.SelectedIndex = -1;
            _cmbCategory.Text = "";
        }
    }

    /// <summary>
    /// Finds the category to save. A selected pick comes first; otherwise the trimmed text is
    /// compared, ignoring case, with display text, code and name, and then tried as a name prefix.
    /// The first pick that passes any test wins, so "Sw" returns the first category whose name
    /// starts with "Sw".
    /// </summary>
    private ProdCategoryPick? ResolveProdCategoryFromUi()
    {
        if (_cmbCategory.SelectedItem is ProdCategoryPick p)
            return p;
        var t = _cmbCategory.Text.Trim();
        if (t.Length == 0)
            return null;
        return _categoryOptions.FirstOrDefault(x =>
            string.Equals(x.ToString(), t, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(x.Code, t, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(x.Name, t, StringComparison.OrdinalIgnoreCase) ||
            x.Name.StartsWith(t, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Fills the form from a stored entry. _loadingEntry is set first, so selecting the product
    /// only fills the product fields, which the stored values then overwrite. A failed or malformed
    /// response clears the flag, shows the API message and leaves the form unfilled. Price boxes
    /// are built and awaited before the saved amounts are written into them by master id.
    /// </summary>
    private async Task LoadEntryAsync(int entryId)
    {
        _loadingEntry = true;
        var r = await _api.GetAsync($"/inventory/production-entries/{entryId}").ConfigureAwait(true);
        if (!r.Success || r.Data is not JsonElement root || !root.TryGetProperty("item", out var item) || item.ValueKind != JsonValueKind.Object)
        {
            _loadingEntry = false;
            MessageBox.Show(this, r.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var fpId = item.TryGetProperty("FinishedProductId", out var fpIdEl) && fpIdEl.TryGetInt32(out var fpIdVal) ? fpIdVal : 0;
        // The flag _suppressFp is off here, so setting the index raises SelectedIndexChanged and
        // runs ApplyFinishedProductSelection, which in edit mode leaves Qty and expiry alone.
        if (fpId > 0)
        {
            for (var i = 0; i < _cmbItemCode.Items.Count; i++)
            {
                if (_cmbItemCode.Items[i] is FinishedProductListHelper.Entry x && x.FinishedProductId == fpId)
                {
                    _cmbItemCode.SelectedIndex = i;
                    break;
                }
            }
        }

        // When a property is missing or null, the value the product selection already put in the
        // box is kept; non-string values arrive as their raw JSON text.
        _txtSgst.Text = ValueText(item, "SgstPercent", _txtSgst.Text);
        _txtCgst.Text = ValueText(item, "CgstPercent", _txtCgst.Text);
        _txtIgst.Text = ValueText(item, "IgstPercent", _txtIgst.Text);
        _txtQty.Text = ValueText(item, "Qty", _txtQty.Text);
        _txtMrp.Text = ValueText(item, "Mrp", _txtMrp.Text);
        _txtBatchNumber.Text = ValueText(item, "BatchNumber", _txtBatchNumber.Text);
        _txtBarcode.Text = ValueText(item, "Barcode", _txtBarcode.Text);

        // The expiry is parsed with the invariant culture; a missing or unparsable date unchecks
        // the picker, so saving sends no expiry.
        var expiry = ValueText(item, "ExpiryDate", "");
        if (!string.IsNullOrWhiteSpace(expiry) && DateTime.TryParse(expiry, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var ed))
        {
            _dtpExpiry.Checked = true;
            _dtpExpiry.Value = ed.Date;
        }
        else
        {
            _dtpExpiry.Checked = false;
        }

        _txtNotes.Text = ValueText(item, "Notes", "");
        // CategoryId may arrive as a JSON number or as a numeric string. Anything else gives 0,
        // which keeps the category chosen from the product.
        var catId = item.TryGetProperty("CategoryId", out var cjEl) && cjEl.ValueKind == JsonValueKind.Number &&
                    cjEl.TryGetInt32(out var c) ? c
            : item.TryGetProperty("CategoryId", out var cEl) && cEl.ValueKind == JsonValueKind.String &&
              int.TryParse(cEl.GetString(), out var cParsed) ? cParsed
            : 0;
        if (catId > 0)
            SelectProdCategoryById(catId);

        if (_cmbItemCode.SelectedItem is FinishedProductListHelper.Entry selFp)
            await LoadSpecialPriceBoxesAsync(selFp.FinishedProductId).ConfigureAwait(true);

        // Saved amounts are written only into boxes that exist, meaning active masters with names.
        // Amounts for other masters do not appear on the form, and TrySaveAsync does not send
        // them, since it reads only _spBoxes.
        if (root.TryGetProperty("specialPrices", out var sp) && sp.ValueKind == JsonValueKind.Array)
        {
            foreach (var row in sp.EnumerateArray())
            {
                var mid = row.TryGetProperty("FinishedProductsSpMasterId", out var midEl) ? midEl.GetInt64() : 0L;
                var amt = row.TryGetProperty("Amount", out var amtEl) ? amtEl.GetString() ?? "" : "";
                if (mid > 0 && _spBoxes.TryGetValue(mid, out var tb))
                    tb.Text = amt;
            }
        }

        // The flag is cleared before requesting an evaluation, because RequestStockAlertEvaluation
        // ignores calls while it is set.
        _loadingEntry = false;
        RequestStockAlertEvaluation();
    }

    /// <summary>
    /// Both alerts are reset to on and the level to 10 before fetching, so a failed or oddly shaped
    /// settings response keeps these defaults.
    /// </summary>
    private async Task LoadStockAlertSettingsAsync()
    {
        _enableFpStockAlert = true;
        _enableRmStockAlert = true;
        _lowStockGlobalFallback = 10;
        var r = await _api.GetAsync("/settings").ConfigureAwait(true);
        if (!r.Success || r.Data is not { } dto || !dto.TryGetProperty("settings", out var s) || s.ValueKind != JsonValueKind.Object)
            return;
        _enableFpStockAlert = ReadBoolSetting(s, "LowStockAlertEnabledFinishedProduct", defaultValue: true);
        _enableRmStockAlert = ReadBoolSetting(s, "LowStockAlertEnabledRawMaterial", defaultValue: true);
        if (s.TryGetProperty("LowStockAlertQty", out var qtyEl) && TryParseSettingsDecimal(qtyEl, out var g))
            _lowStockGlobalFallback = g;
    }

    /// <summary>
    /// Stopping and restarting the timer pushes the evaluation back by the full interval on every
    /// call; calls made while an entry loads are dropped.
    /// </summary>
    private void RequestStockAlertEvaluation()
    {
        if (_loadingEntry)
            return;
        _stockAlertDebounce.Stop();
        _stockAlertDebounce.Start();
    }

    /// <summary>
    /// Builds low-stock messages for the resolved product. The finished-product check compares the
    /// on-hand Qty from the product list with its effective limit. The raw-material check runs only
    /// for a positive planned quantity and asks the issue-preview endpoint which materials end up
    /// low. The result is stored as a key and a signature, and an unchanged repeat returns early.
    /// Exceptions are caught and ignored.
    /// </summary>
    private async Task EvaluateLowStockAlertsAsync()
    {
        if (_loadingEntry || IsDisposed)
            return;
        try
        {
            // The match is selected under _suppressFp, so this step does not refill the fields.
            EnsureFinishedProductSelectedFromText();
            var fp = ResolveFinishedProductFromText();
            if (fp is null)
            {
                _lastStockAlertKey = null;
                _lastStockAlertSignature = null;
                return;
            }

            var lines = new List<string>();
            if (_enableFpStockAlert)
            {
                var limit = ResolveEffectiveFpLimit(fp);
                // Example: an on-hand of "8", no product limit and the fallback of 10 give 8 <=
                // 10, so a line is added; an on-hand equal to the limit also counts.
                if (TryParseDecimalLoose(fp.Qty, out var onHand) && onHand <= limit)
                {
                    // An empty item code makes the message use the product name instead.
                    var label = fp.ItemCode.Length > 0 ? fp.ItemCode : fp.ProductName;
                    lines.Add(
                        $"Finished product “{label}” on-hand is {NumberDisplayHelper.FormatDecimal(onHand)} {fp.DefaultUom} (at or below alert level {NumberDisplayHelper.FormatDecimal(limit)}).");
                }
            }

            if (_enableRmStockAlert &&
                TryParseDecimalLoose(_txtQty.Text, out var plannedQty) &&
                plannedQty > 0m)
            {
                _api.SetBearerToken(SessionContext.BearerToken);
                var q = new Dictionary<string, string>
                {
                    ["finishedProductId"] = fp.FinishedProductId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["plannedQty"] = plannedQty.ToString(System.Globalization.CultureInfo.InvariantCulture)
                };
                var pr = await _api.GetAsync("/inventory/production-issue-preview", query: q).ConfigureAwait(true);
                if (pr.Success && pr.Data is { } dv && dv.TryGetProperty("lines", out var linesArr) &&
                    linesArr.ValueKind == JsonValueKind.Array)
                {
                    foreach (var ln in linesArr.EnumerateArray())
                    {
                        if (!ln.TryGetProperty("isLowStockAfterConsumption", out var lowEl) || !JsonBoolLike(lowEl))
                            continue;
                        var ic = ln.TryGetProperty("itemCode", out var icEl) ? icEl.GetString()?.Trim() ?? "" : "";
                        var mn = ln.TryGetProperty("materialName", out var mnEl) ? mnEl.GetString()?.Trim() ?? "" : "";
                        var uom = ln.TryGetProperty("uom", out var uomEl) ? uomEl.GetString()?.Trim() ?? "" : "";
                        // Balance and limit are shown as the API gave them: strings are trimmed
                        // and numbers keep their raw JSON text, so no culture formatting is
                        // applied.
                        var bal = ln.TryGetProperty("projectedBalance", out var balEl)
                            ? (balEl.ValueKind == JsonValueKind.String ? balEl.GetString()?.Trim() ?? "" : balEl.GetRawText())
                            : "";
                        var lim = ln.TryGetProperty("effectiveLowStockLimit", out var limEl)
                            ? (limEl.ValueKind == JsonValueKind.String ? limEl.GetString()?.Trim() ?? "" : limEl.GetRawText())
                            : "";
                        // A line with neither an item code nor a material name has no label and is
                        // skipped.
                        var disp = ic.Length > 0 ? ic : mn;
                        if (disp.Length == 0)
                            continue;
                        lines.Add(
                            $"Raw material “{disp}”: after this batch, projected stock is {bal} {uom} (alert limit {lim}).");
                    }
                }
            }

            // Puts a control character between product id and trimmed Qty, so id 12 with qty "3"
            // gives a different key from id 1 with qty "23".
            var key = $"{fp.FinishedProductId}\u001f{_txtQty.Text.Trim()}";
            var sig = string.Join("\n", lines);
            // The key and signature are recorded even when there are no messages.
            if (lines.Count == 0)
            {
                _lastStockAlertKey = key;
                _lastStockAlertSignature = sig;
                return;
            }

            if (key == _lastStockAlertKey && sig == _lastStockAlertSignature)
                return;

            _lastStockAlertKey = key;
            _lastStockAlertSignature = sig;
        }
        catch
        {
        }
    }

    /// <summary>
    /// The product's own limit wins when it parses; blank or unparsable text falls back to the
    /// global level. Example: "5" gives 5, while "n/a" gives the settings value.
    /// </summary>
    private decimal ResolveEffectiveFpLimit(FinishedProductListHelper.Entry fp)
    {
        if (!string.IsNullOrWhiteSpace(fp.LowStockAlertLimit) &&
            TryParseDecimalLoose(fp.LowStockAlertLimit, out var req))
        {
            return req;
        }

        return _lowStockGlobalFallback;
    }

    /// <summary>
    /// Empty or whitespace text gives false with 0. Otherwise the current culture is tried with any
    /// number style, then the text with commas turned into dots under the invariant culture. In a
    /// culture with comma decimals, "2,5" gives 2.5 on the first try.
    /// </summary>
    private static bool TryParseDecimalLoose(string text, out decimal value)
    {
        var t = text.Trim();
        if (t.Length == 0)
        {
            value = 0m;
            return false;
        }

        return decimal.TryParse(t, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out value) ||
               decimal.TryParse(t.Replace(',', '.'), System.Globalization.NumberStyles.Any,
                   System.Globalization.CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Accepts a JSON number or a numeric string parsed with the invariant culture; any other kind
    /// gives false and 0.
    /// </summary>
    private static bool TryParseSettingsDecimal(JsonElement el, out decimal d)
    {
        if (el.ValueKind == JsonValueKind.Number && el.TryGetDecimal(out d))
            return true;
        if (el.ValueKind == JsonValueKind.String &&
            decimal.TryParse(el.GetString(), System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out d))
        {
            return true;
        }

        d = 0m;
        return false;
    }

    /// <summary>
    /// Reads a setting as a flag. JSON true or false, a nonzero or zero integer, and the strings
    /// true/false (any case), integers, yes and no are understood. A missing key or anything else,
    /// such as "on", returns the default. Example: "0" gives false and 2 gives true.
    /// </summary>
    private static bool ReadBoolSetting(JsonElement settings, string key, bool defaultValue)
    {
        if (!settings.TryGetProperty(key, out var el))
            return defaultValue;
        if (el.ValueKind == JsonValueKind.True)
            return true;
        if (el.ValueKind == JsonValueKind.False)
            return false;
        if (el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var ni))
            return ni != 0;
        if (el.ValueKind == JsonValueKind.String)
        {
            var str = (el.GetString() ?? string.Empty).Trim();
            if (bool.TryParse(str, out var b))
                return b;
            if (int.TryParse(str, out var si))
                return si != 0;
            if (str.Equals("yes", StringComparison.OrdinalIgnoreCase))
                return true;
            if (str.Equals("no", StringComparison.OrdinalIgnoreCase))
                return false;
        }

        return defaultValue;
    }

    /// <summary>
    /// Reads a preview field as a flag: true, a nonzero integer, or the strings "true" (any case)
    /// or "1" count as true. Everything else, including "yes", counts as false.
    /// </summary>
    private static bool JsonBoolLike(JsonElement el)
    {
        if (el.ValueKind == JsonValueKind.True)
            return true;
        if (el.ValueKind == JsonValueKind.False)
            return false;
        if (el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var i))
            return i != 0;
        if (el.ValueKind == JsonValueKind.String)
        {
            var s = el.GetString()?.Trim() ?? "";
            return s.Equals("true", StringComparison.OrdinalIgnoreCase) || s == "1";
        }

        return false;
    }

    /// <summary>
    /// Rebuilds the price boxes for one product. It fetches up to 500 master rows, then this
    /// product's stored amounts, and makes one labelled box per active, named master, prefilled
    /// with its amount. If the master request fails, the current panel stays; if only the price
    /// request fails, the boxes start blank. Rebuilding drops any amounts already typed.
    /// </summary>
    private async Task LoadSpecialPriceBoxesAsync(int finishedProductId)
    {
        var masterRes = await _api.GetAsync("/masters/finished-products-sp-master", query: new Dictionary<string, string>
        {
            ["pageSize"] = "500",
            ["page"] = "1"
        }).ConfigureAwait(true);
        if (!masterRes.Success || masterRes.Data is not { } masterDto ||
            !masterDto.TryGetProperty("items", out var masters) || masters.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        var existing = new Dictionary<long, string>();
        var spRes = await _api.GetAsync("/pricing/product-special-prices", query: new Dictionary<string, string>
        {
            ["finishedProductId"] = finishedProductId.ToString(System.Globalization.CultureInfo.InvariantCulture)
        }).ConfigureAwait(true);
        if (spRes.Success && spRes.Data is { } spDto && spDto.TryGetProperty("items", out var spItems) &&
            spItems.ValueKind == JsonValueKind.Array)
        {
            foreach (var row in spItems.EnumerateArray())
            {
                var mid = row.TryGetProperty("FinishedProductsSpMasterId", out var midEl) ? midEl.GetInt64() : 0L;
                var amt = row.TryGetProperty("Amount", out var amtEl) ? amtEl.GetString() ?? "" : "";
                // Empty amounts are not recorded, so their boxes start blank.
                if (mid > 0 && amt.Length > 0)
                    existing[mid] = amt;
            }
        }

        _spPanel.Controls.Clear();
        _spBoxes.Clear();

        foreach (var row in masters.EnumerateArray())
        {
            var id = row.TryGetProperty("FinishedProductsSpMasterId", out var idEl) ? idEl.GetInt64() : 0L;
            var label = row.TryGetProperty("SpName", out var lblEl) ? lblEl.GetString() ?? "" : "";
            // A master counts as active only for JSON true or a nonzero number; a missing flag or
            // a string value counts as inactive.
            var isActive = row.TryGetProperty("IsActive", out var activeEl) &&
                           (activeEl.ValueKind == JsonValueKind.True || (activeEl.ValueKind == JsonValueKind.Number && activeEl.GetInt32() != 0));
            if (id <= 0 || !isActive || string.IsNullOrWhiteSpace(label))
                continue;

            var line = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                AutoSize = true,
                WrapContents = false,
                Margin = new Padding(0, 0, 0, 6)
            };
            var lbl = new Label
            {
                Text = label,
                AutoSize = false,
                Width = 240,
                Height = 34,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                Padding = new Padding(0, 8, 8, 0),
                Margin = new Padding(0, 0, 0, 0)
            };
            var tb = new TextBox
            {
                Width = 220,
                Text = existing.TryGetValue(id, out var cur) ? cur : ""
            };
            line.Controls.Add(lbl);
            line.Controls.Add(tb);
            _spPanel.Controls.Add(line);
            _spBoxes[id] = tb;
        }

        // The group box gets a fixed height from the larger of the panel's preferred and current
        // height, plus 40, with a floor of 60. Example: a needed height of 120 gives 160.
        if (_spPanel.Parent is GroupBox gb)
        {
            _spPanel.PerformLayout();
            var need = Math.Max(_spPanel.PreferredSize.Height, _spPanel.Height);
            gb.AutoSize = false;
            gb.Height = Math.Max(60, need + 40);
        }

        DialogChromeHelper.RefreshScrollExtent(_spPanel);
    }

    /// <summary>
    /// Validates the form, builds one payload and sends it with PUT for an edit or POST for an add.
    /// Empty GST boxes count as 0; MRP and Qty must parse and be non-negative, and a category must
    /// resolve. Blank or unparsable price boxes are left out. Success sets DialogResult.OK and
    /// closes the form.
    /// </summary>
    private async Task TrySaveAsync()
    {
        EnsureFinishedProductSelectedFromText();
        var fp = ResolveFinishedProductFromText();
        if (fp is null)
        {
            MessageBox.Show(this, "Select a valid finished product item code.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        if (!TryParseDecimalOrZero(_txtSgst.Text, out var sgst)) { MessageBox.Show(this, "Enter valid SGST %.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        if (!TryParseDecimalOrZero(_txtCgst.Text, out var cgst)) { MessageBox.Show(this, "Enter valid CGST %.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        if (!TryParseDecimalOrZero(_txtIgst.Text, out var igst)) { MessageBox.Show(this, "Enter valid IGST %.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        if (!TryParseDecimal(_txtMrp.Text, out var mrp) || mrp < 0m) { MessageBox.Show(this, "Enter valid MRP.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        if (!TryParseDecimal(_txtQty.Text, out var qty) || qty < 0m) { MessageBox.Show(this, "Enter valid Qty.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        var catPick = ResolveProdCategoryFromUi();
        if (catPick is null || catPick.Id <= 0) { MessageBox.Show(this, "Select a category.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

        var spItems = new List<object>();
        foreach (var kv in _spBoxes)
        {
            var raw = kv.Value.Text.Trim();
            if (raw.Length == 0)
                continue;
            if (TryParseDecimal(raw, out var amt))
                spItems.Add(new { masterId = kv.Key, amount = amt });
        }

        FormBusy.Enter(this, "Saving…");
        try
        {
            _api.SetBearerToken(SessionContext.BearerToken);
            // Builds the body on each call, so the retry differs only in mismatchReason. The
            // parsed numbers are fixed, but expiry, batch, barcode and notes are read from their
            // controls at each call.
            object Payload(string? mismatchReason) => new
            {
                finishedProductId = fp.FinishedProductId,
                categoryId = catPick!.Id,
                sgstPercent = sgst,
                cgstPercent = cgst,
                igstPercent = igst,
                mrp = mrp,
                qty = qty,
                expiryDate = DatePickerHelper.ToApiDateOrNull(_dtpExpiry),
                batchNumber = string.IsNullOrWhiteSpace(_txtBatchNumber.Text) ? null : _txtBatchNumber.Text.Trim(),
                barcode = string.IsNullOrWhiteSpace(_txtBarcode.Text) ? null : _txtBarcode.Text.Trim(),
                mismatchReason = string.IsNullOrWhiteSpace(mismatchReason) ? null : mismatchReason.Trim(),
                notes = _txtNotes.Text.Trim(),
                specialPrices = spItems
            };
            var r = _entryId is int id
                ? await _api.PutJsonAsync($"/inventory/production-entries/{id}", Payload(null)).ConfigureAwait(true)
                : await _api.PostJsonAsync("/inventory/production-entry", Payload(null)).ConfigureAwait(true);
            // A rejection whose message contains "Quantity mismatch detected" asks for a reason
            // and resends the same payload with it; a cancelled or empty reason returns without
            // closing the dialog.
            if (!r.Success && (r.Message ?? "").Contains("Quantity mismatch detected", StringComparison.OrdinalIgnoreCase))
            {
                // Busy state is left before the modal prompt and entered again for the retry.
                FormBusy.Exit(this);
                var reason = PromptMismatchReason();
                if (string.IsNullOrWhiteSpace(reason))
                    return;
                FormBusy.Enter(this, "Saving…");
                r = _entryId is int id2
                    ? await _api.PutJsonAsync($"/inventory/production-entries/{id2}", Payload(reason)).ConfigureAwait(true)
                    : await _api.PostJsonAsync("/inventory/production-entry", Payload(reason)).ConfigureAwait(true);
            }
            if (!r.Success)
            {
                MessageBox.Show(this, r.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            DialogResult = DialogResult.OK;
            Close();
        }
        finally
        {
            FormBusy.Exit(this);
        }
    }

    /// <summary>
    /// Shows a modal text prompt. It returns null when cancelled, or when the trimmed text is empty
    /// (after a warning), and otherwise the trimmed reason.
    /// </summary>
    private string? PromptMismatchReason()
    {
        using var dlg = new Form
        {
            Text = "Quantity mismatch reason",
            Width = 520,
            Height = 300,
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false
        };
        var txt = new TextBox { Multiline = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical };
        var lbl = new Label
        {
            Text = "Production qty differs from linked stock issue qty. Enter reason:",
            Dock = DockStyle.Top,
            Height = 28,
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft
        };
        var btnSave = new Button { Text = "Save", DialogResult = DialogResult.OK };
        var btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
        var footer = DialogChromeHelper.BuildStandardFooter(btnSave, btnCancel);
        // The fill control is added first and the label and footer after it, so docking places the
        // label and footer before the text box takes the remaining space.
        dlg.Controls.Add(txt);
        dlg.Controls.Add(lbl);
        dlg.Controls.Add(footer);
        dlg.AcceptButton = btnSave;
        dlg.CancelButton = btnCancel;
        ThemeEngine.ApplyTheme(dlg, SessionContext.CurrentTheme);
        if (dlg.ShowDialog(this) != DialogResult.OK)
            return null;
        var text = txt.Text.Trim();
        if (text.Length == 0)
        {
            MessageBox.Show(this, "Please enter reason for quantity mismatch.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return null;
        }
        return text;
    }

    /// <summary>
    /// Parses the numbers to save. The current culture is tried first, without thousands
    /// separators, then the invariant culture with any style. In a comma-decimal culture "12,5"
    /// gives 12.5 at once, while "12.5" fails the first attempt and the fallback reads it as 12.5.
    /// </summary>
    private static bool TryParseDecimal(string text, out decimal value)
    {
        return decimal.TryParse(text.Trim(), System.Globalization.NumberStyles.Any & ~System.Globalization.NumberStyles.AllowThousands,
                   System.Globalization.CultureInfo.CurrentCulture, out value) ||
               decimal.TryParse(text.Trim(), System.Globalization.NumberStyles.Any,
                   System.Globalization.CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Blank text is valid and means 0, which lets the GST boxes be left empty.
    /// </summary>
    private static bool TryParseDecimalOrZero(string text, out decimal value)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            value = 0m;
            return true;
        }

        return TryParseDecimal(text, out value);
    }

    /// <summary>
    /// Reads a JSON property as text. A missing or null property gives the fallback, a string gives
    /// its value, and any other kind gives its raw JSON, so 18.0 stays "18.0" and true becomes
    /// "true".
    /// </summary>
    private static string ValueText(JsonElement root, string name, string fallback = "")
    {
        if (!root.TryGetProperty(name, out var el))
            return fallback;
        if (el.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
            return fallback;
        if (el.ValueKind != JsonValueKind.String)
            return el.GetRawText();
        return el.GetString() ?? fallback;
    }

    /// <summary>
    /// Presets expiry from today. MonthNumber is the count, and DurationType picks days, years or,
    /// when blank or any other word, months. A missing or non-positive count unchecks the picker.
    /// Example: a count of 6 with a blank type gives today plus six months. A date out of range is
    /// caught and unchecks the picker.
    /// </summary>
    private void ApplyDefaultExpiryFromProduct(FinishedProductListHelper.Entry e)
    {
        if (e.MonthNumber is null or <= 0)
        {
            _dtpExpiry.Checked = false;
            return;
        }

        var type = (e.DurationType ?? "").Trim().ToLowerInvariant();
        if (type.Length == 0)
            type = "month";

        var n = e.MonthNumber.Value;
        try
        {
            var baseDate = IstTimeHelper.Today;
            var add = type switch
            {
                "day" or "days" => baseDate.AddDays(n),
                "year" or "years" => baseDate.AddYears(n),
                _ => baseDate.AddMonths(n) // default month
            };
            _dtpExpiry.Checked = true;
            _dtpExpiry.Value = add.Date;
        }
        catch
        {
            _dtpExpiry.Checked = false;
        }
    }

    /// <summary>
    /// A category choice in the combo, also searched by ResolveProdCategoryFromUi. It shows "Code —
    /// Name", or just the name when the code is blank.
    /// </summary>
    private sealed class ProdCategoryPick
    {
        public int Id { get; init; }
        public string Code { get; init; } = "";
        public string Name { get; init; } = "";

        public override string ToString() =>
            string.IsNullOrWhiteSpace(Code) ? Name : $"{Code} — {Name}";
    }
}
