/*
 * Shows a modal editor for one product record that fills its controls from a JSON object, lays
 * them out in a three-column table, and on Save turns them back into a JSON payload sent to the
 * masters API. ShowEdit creates the dialog. The constructor reads the initial JSON and builds the
 * form synchronously, while the Shown handler fetches feature flags, HSN rates, categories,
 * duration types, special-price masters and dynamic fields one after another. Saving runs
 * TryBuildPayload, which validates the input and fills ProductJson, SpecialPrices and
 * EcommSpMasterId. TrySaveAsync then sends the product, followed by the special prices, image
 * changes and dynamic field values for the resulting id. Category selection, the single ecommerce
 * special-price choice and the measure-mode units are kept consistent through shared flags and
 * event handlers.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Controls;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Dialogs;

/// <summary>
/// The only public entry point is ShowEdit. The constructor is private, so callers get results
/// through ShowEdit's out values rather than by holding the form.
/// </summary>
public sealed class ProductEditDialog : Form
{
    private readonly DorreViaApiClient _api;
    /// <summary>
    /// Zero or less means a new product: it selects the POST route on save, the "Add" title, skips
    /// the stored-price and image-preview lookups, and keeps the story and gallery buttons hidden.
    /// </summary>
    private readonly int _productId;
    private readonly bool _itemCodeReadOnly;
    /// <summary>
    /// Read once, when the dialog is built, from the bootstrap setting BillingEnableMeasureStock.
    /// It decides whether the stock-mode rows are shown and which StockMeasureMode and SellPriceUom
    /// values are written.
    /// </summary>
    private readonly bool _measureStockEnabled;

    private readonly TextBox _txtItemCode = new();
    private readonly TextBox _txtName = new();
    private readonly CheckBox _chkTanglish = new() { Text = "Tamil (Tanglish)", AutoSize = true };
    private readonly TextBox _txtDesc = new();
    private readonly TextBox _txtHsn = new();
    private readonly TextBox _txtMrp = new();
    private readonly TextBox _txtComboPackPrice = new();
    private readonly TextBox _txtSgst = new();
    private readonly TextBox _txtCgst = new();
    private readonly TextBox _txtIgst = new();
    private readonly ComboBox _cmbMonthNumber = new();
    private readonly ComboBox _cmbDurationType = new();
    private readonly ComboBox _cmbUom = new();
    private readonly ComboBox _cmbStockMeasureMode = new();
    private readonly ComboBox _cmbSellPriceUom = new();
    private readonly TextBox _txtPackWeight = new();
    private readonly ComboBox _cmbPackWeightUnit = new();
    private readonly ComboBox _cmbCategory = new();
    /// <summary>
    /// Active categories from the last successful load, in the API's order. The combo holds the
    /// same entries sorted, plus an entry with Id -1 when the user has write permission.
    /// </summary>
    private readonly List<CategoryPick> _categories = [];
    /// <summary>
    /// Set while the category list is rebuilt or a quick-add result is applied, so that
    /// SelectedIndexChanged does not treat those programmatic changes as user picks.
    /// </summary>
    private bool _ignoreCategoryChange;
    /// <summary>
    /// Index of the last real category chosen, so a cancelled quick add can put the combo back. A
    /// value of -1 means none.
    /// </summary>
    private int _lastCategoryIndex = -1;
    /// <summary>
    /// RefreshLowStockCaption rewrites this label's text whenever the default UoM changes, which is
    /// why the label is a field and its row is added by hand.
    /// </summary>
    private readonly Label _lblLowStockCap = new()
    {
        AutoSize = true,
        Padding = new Padding(0, 8, 8, 0)
    };
    private readonly ToolTip _helpTip = ProductFieldHelp.CreateToolTip();
    private readonly TextBox _txtLowStock = new();
    /// <summary>
    /// Hidden but still read and written: it carries IsActive from the loaded JSON (true when
    /// absent) into the payload unchanged.
    /// </summary>
    private readonly CheckBox _chkActive = new() { AutoSize = true, Visible = false };
    private readonly CheckBox _chkEcommEnabled = new() { AutoSize = true, Visible = false, Text = "Show on ecommerce website and app" };
    private readonly TextBox _txtBarcode = new();
    private readonly B2bProductFields _b2b = new();
    private readonly FlowLayoutPanel _spPanel = new()
    {
        Dock = DockStyle.Top,
        AutoSize = true,
        FlowDirection = FlowDirection.TopDown,
        WrapContents = false
    };
    /// <summary>
    /// Special-price amount boxes keyed by special-price master id. They are rebuilt on each load
    /// and read by TryBuildPayload.
    /// </summary>
    private readonly Dictionary<long, TextBox> _spAmountBoxes = new();
    /// <summary>
    /// The Ecommerce checkbox beside each special price, under the same keys. It stays empty when
    /// the ecommerce feature is off.
    /// </summary>
    private readonly Dictionary<long, CheckBox> _spEcommChecks = new();
    /// <summary>
    /// Guards OnEcommSpCheckedChanged while the rows are being built and while the handler unchecks
    /// the other boxes itself.
    /// </summary>
    private bool _spEcommSyncing;
    private readonly string _barcodeFallback;
    /// <summary>
    /// Starts empty so ApplyGstFromHsn can run before the rate list arrives. The Shown handler
    /// replaces it with the loaded map, whose keys compare case-insensitively.
    /// </summary>
    private IReadOnlyDictionary<string, HsnGstRateListHelper.Rates> _hsnRates =
        new Dictionary<string, HsnGstRateListHelper.Rates>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The month and duration strings are taken from the JSON once and kept, so the selection can
    /// be reapplied after the combos are refilled from the API.
    /// </summary>
    private readonly string _initialMonthUi;
    private readonly string _initialDurationType;
    /// <summary>
    /// Null when the image feature flag is off at construction time; the preview and save steps
    /// check for null first.
    /// </summary>
    private ProductMasterImagePanel? _imagePanel;
    /// <summary>
    /// Created for the "organic" kind. It loads values for the product id in the Shown handler and
    /// saves them only after the product has an id.
    /// </summary>
    private readonly DynamicFieldsPanel _dynFields;

    /// <summary>
    /// Holds "{}" until TryBuildPayload succeeds. After that it holds the built payload, and the
    /// next build starts from it.
    /// </summary>
    public string ProductJson { get; private set; } = "{}";
    public IReadOnlyList<(long FinishedProductsSpMasterId, decimal Amount)> SpecialPrices { get; private set; } = Array.Empty<(long, decimal)>();
    /// <summary>
    /// Master id of the special price chosen for ecommerce, or null. TryBuildPayload fills it and
    /// SaveSpecialPricesAsync sends it.
    /// </summary>
    public long? EcommSpMasterId { get; private set; }

    /// <summary>
    /// Returns false, with an empty JSON string and no special prices, whenever the dialog closes
    /// without a successful save. The dialog is disposed only after its results have been copied
    /// into the out values.
    /// </summary>
    public static bool ShowEdit(
        IWin32Window? owner,
        DorreViaApiClient api,
        int productId,
        string title,
        string initialJson,
        IReadOnlyList<string> uomCodes,
        out string productJson,
        out IReadOnlyList<(long FinishedProductsSpMasterId, decimal Amount)> specialPrices,
        bool itemCodeReadOnly = false)
    {
        using var dlg = new ProductEditDialog(api, productId, title, initialJson, uomCodes, itemCodeReadOnly);
        if (dlg.ShowDialog(owner) != DialogResult.OK)
        {
            productJson = "";
            specialPrices = Array.Empty<(long, decimal)>();
            return false;
        }

        productJson = dlg.ProductJson;
        specialPrices = dlg.SpecialPrices;
        return true;
    }

    /// <summary>
    /// All of this runs before the window appears. Network loads are deferred to the Shown handler
    /// at the end, so the form opens with the JSON values already in place.
    /// </summary>
    private ProductEditDialog(
        DorreViaApiClient api,
        int productId,
        string title,
        string? initialJson,
        IReadOnlyList<string> uomCodes,
        bool itemCodeReadOnly)
    {
        _api = api;
        _productId = productId;
        _itemCodeReadOnly = itemCodeReadOnly;
        _measureStockEnabled = ReadBootstrapBool("BillingEnableMeasureStock", false);
        _dynFields = new DynamicFieldsPanel(_api, "organic");

        Text = productId > 0 ? "Edit organic product" : "Add organic product";
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true;
        MinimizeBox = false;
        ShowInTaskbar = false;
        Padding = new Padding(0);
        DialogChromeHelper.ApplyPopupWindowSize(this, preferredWidth: 720, preferredHeight: 860, minWidth: 640, minHeight: 700);

        JsonElement root;
        try
        {
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(initialJson) ? "{}" : initialJson!);
            // The element is cloned because the document is disposed at the end of the using
            // block, yet root is read again later by ApplyInitialCategory in the Shown handler.
            root = doc.RootElement.Clone();
        }
        catch
        {
            // Malformed JSON lands here. With an empty object every S lookup gives "" and every B
            // lookup gives its default, so the form opens blank instead of failing.
            root = JsonDocument.Parse("{}").RootElement;
        }

        _txtItemCode.Text = S(root, "ItemCode");
        _txtItemCode.ReadOnly = _itemCodeReadOnly;
        _txtName.Text = S(root, "ProductName");
        var savedThanglish = S(root, "Thanglish");
        // For an existing product the box starts checked only when a saved Thanglish value exists
        // and differs from the product name. For example, name "Rice" with Thanglish "Rice" leaves
        // it unchecked. New products take the user-level default.
        _chkTanglish.Checked = productId > 0
            ? !string.IsNullOrWhiteSpace(savedThanglish) &&
              !string.Equals(savedThanglish.Trim(), _txtName.Text.Trim(), StringComparison.Ordinal)
            : UiTanglishSettings.DefaultCheckboxChecked();
        TanglishTextBoxBinder.Attach(_txtName, _chkTanglish);
        // Seeding hands the binder both names. A blank saved Thanglish falls back to the product
        // name.
        if (productId > 0)
            TanglishTextBoxBinder.SeedNames(_txtName, string.IsNullOrWhiteSpace(savedThanglish) ? _txtName.Text : savedThanglish, _txtName.Text);
        _txtDesc.Text = S(root, "Description");
        _txtHsn.Text = S(root, "HsnCode");
        _barcodeFallback = S(root, "Barcode");
        _txtBarcode.Text = _barcodeFallback;
        _txtMrp.Text = MasterEditUiHelper.PlainAmountFromJson(root, "Mrp");
        _txtComboPackPrice.Text = MasterEditUiHelper.PlainAmountFromJson(root, "ComboPackPrice");
        _txtSgst.Text = S(root, "SgstPercent");
        _txtCgst.Text = S(root, "CgstPercent");
        _txtIgst.Text = S(root, "IgstPercent");
        _chkActive.Checked = B(root, "IsActive", true);
        _chkEcommEnabled.Checked = B(root, "EcommEnabled", false);
        _b2b.Load(root);

        _cmbUom.DropDownStyle = ComboBoxStyle.DropDownList;
        // UoM codes are trimmed, blanks are dropped and duplicates are removed ignoring case,
        // keeping the first spelling. So " kg" followed by "KG" adds only "kg".
        foreach (var code in (uomCodes ?? Array.Empty<string>())
                     .Where(s => !string.IsNullOrWhiteSpace(s))
                     .Select(s => s.Trim())
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            _cmbUom.Items.Add(code);
        }
        // This selects the saved DefaultUom, but RefreshMeasureUoms below replaces it with GM or
        // ML when the saved stock mode is weight or volume.
        UomListHelper.SelectSavedUom(_cmbUom, S(root, "DefaultUom"));
        MasterQuickAddHelper.AttachUomQuickAdd(_cmbUom, _api, this);
        _cmbStockMeasureMode.DropDownStyle = ComboBoxStyle.DropDownList;
        _cmbStockMeasureMode.Items.AddRange(new object[] { "Quantity (pcs)", "Weight (gm/kg)", "Liquid (ml/L)" });
        _cmbSellPriceUom.DropDownStyle = ComboBoxStyle.DropDownList;
        var savedMode = NormalizeMeasureMode(S(root, "StockMeasureMode"));
        // Setting the index before the handler is attached below keeps the initial load from
        // forcing default units. A saved mode of "kg" normalises to WEIGHT and selects index 1.
        _cmbStockMeasureMode.SelectedIndex = savedMode == "WEIGHT" ? 1 : savedMode == "VOLUME" ? 2 : 0;
        RefreshMeasureUoms(savedMode, S(root, "SellPriceUom"), forceDefaults: false);
        // When the user changes the mode, the sell unit resets to the mode's default and the
        // default UoM switches to the mode's stock unit.
        _cmbStockMeasureMode.SelectedIndexChanged += (_, _) => RefreshMeasureUoms(SelectedMeasureMode(), "", forceDefaults: true);
        _txtLowStock.Text = MasterEditUiHelper.PlainAmountFromJson(root, "LowStockAlertLimit");
        RefreshLowStockCaption();
        _cmbUom.SelectedIndexChanged += (_, _) => RefreshLowStockCaption();
        _txtPackWeight.Text = MasterEditUiHelper.PlainAmountFromJson(root, "PackWeightValue");
        _cmbPackWeightUnit.DropDownStyle = ComboBoxStyle.DropDownList;
        _cmbPackWeightUnit.Items.AddRange(new object[] { "GM", "KG" });
        var packUnit = S(root, "PackWeightUnit").ToUpperInvariant();
        // Anything other than GM or KG, including a missing value, shows GM.
        _cmbPackWeightUnit.SelectedItem = packUnit is "KG" or "GM" ? packUnit : "GM";

        _initialMonthUi = MasterEditUiHelper.MonthNumberToUiString(root);
        _initialDurationType = MasterEditUiHelper.DurationTypeToUiString(root);

        _cmbMonthNumber.DropDownStyle = ComboBoxStyle.DropDownList;
        // Index 0 is an empty entry meaning no month, and entries 1 to 12 follow it. A saved month
        // "3" is therefore found at index 3.
        _cmbMonthNumber.Items.Add("");
        for (var m = 1; m <= 12; m++)
            _cmbMonthNumber.Items.Add(m.ToString(CultureInfo.InvariantCulture));
        {
            var idx = _cmbMonthNumber.FindStringExact(_initialMonthUi);
            _cmbMonthNumber.SelectedIndex = idx >= 0 ? idx : 0;
        }

        _cmbDurationType.DropDownStyle = ComboBoxStyle.DropDownList;
        _cmbDurationType.Items.AddRange(new object[] { "Days", "Month", "Year" });
        {
            // Falls back to the first entry when the saved duration is not in the list.
            var idxDt = MasterEditUiHelper.FindDurationComboIndex(_cmbDurationType, _initialDurationType);
            _cmbDurationType.SelectedIndex = idxDt >= 0 ? idxDt : 0;
        }

        // Column 0 holds labels at a fixed 180 pixels, column 1 stretches to hold the input, and
        // column 2 sizes itself to the optional help icon.
        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 3,
            Padding = new Padding(12)
        };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        // Shared row counter captured by the local helpers below. Each helper places its controls
        // in the current row and then advances the counter.
        var row = 0;
        // The tooltip is a field rather than a child control, so it is disposed explicitly when
        // the form closes.
        FormClosed += (_, _) => _helpTip.Dispose();

        // Help icons are optional. When CreateIcon returns null, column 2 of that row stays empty.
        void AddHelpIcon(string? helpKey, string title)
        {
            var icon = ProductFieldHelp.CreateIcon(helpKey, title, _helpTip);
            if (icon != null)
                table.Controls.Add(icon, 2, row);
        }

        // Standard row: a plain label, the input docked to fill the middle column, and a help
        // icon.
        void Add(string label, Control c, string? helpKey)
        {
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.Controls.Add(new Label
            {
                Text = label,
                Anchor = AnchorStyles.Left,
                AutoSize = true,
                Padding = new Padding(0, 8, 8, 0)
            }, 0, row);
            c.Dock = DockStyle.Fill;
            table.Controls.Add(c, 1, row);
            AddHelpIcon(helpKey, label);
            row++;
        }

        // Used for controls that should keep their own height, such as checkboxes and composite
        // rows. The control is anchored left and right instead of docked to fill.
        void AddCheckRow(string label, Control c, string? helpKey)
        {
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.Controls.Add(MasterEditUiHelper.CreateFormLabel(label), 0, row);
            c.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            c.Dock = DockStyle.None;
            c.Margin = new Padding(0, 2, 0, 4);
            table.Controls.Add(c, 1, row);
            AddHelpIcon(helpKey, label);
            row++;
        }

        Add("Item code", _txtItemCode, "ItemCode");
        Add("Product name", _txtName, "ProductName");
        // The empty label places the Tanglish checkbox directly beneath the name box, and it
        // shares the name's help entry.
        AddCheckRow("", _chkTanglish, "ProductName");
        Add("Description", _txtDesc, "Description");
        Add("HSN code", _txtHsn, "HsnCode");
        Add("Barcode (optional)", _txtBarcode, "Barcode");

        _cmbCategory.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
        _cmbCategory.AutoCompleteSource = AutoCompleteSource.ListItems;
        // Every index change, programmatic ones included, goes through
        // OnCategoryComboChangedAsync. The _ignoreCategoryChange flag decides which changes are
        // ignored.
        _cmbCategory.SelectedIndexChanged += async (_, _) => await OnCategoryComboChangedAsync().ConfigureAwait(true);
        Add("Category (required)", _cmbCategory, "CategoryId");

        // The flags here are read from whatever is already cached. The Shown handler refreshes
        // them but does not rebuild these rows, so only the button visibilities follow the
        // refreshed values.
        if (UiProductImageSettings.ShowOrganicProductMaster())
        {
            var hasImg = !string.IsNullOrWhiteSpace(S(root, "ImagePath"));
            _imagePanel = new ProductMasterImagePanel(_api, "products", _productId, hasImg, showChangeButton: false);
            var imgLabel = UiProductImageSettings.MultiProductImagesFeatureEnabled() ? "Primary image (ERP)" : "Product image";
            Add(imgLabel, _imagePanel, "Image");
        }
        Add("MRP", _txtMrp, "Mrp");
        if (UiProductImageSettings.ComboPackPriceEnabled())
            Add("Combo pack price", _txtComboPackPrice, "ComboPackPrice");
        Add("SGST %", _txtSgst, "SgstPercent");
        Add("CGST %", _txtCgst, "CgstPercent");
        Add("IGST %", _txtIgst, "IgstPercent");
        GstPercentHelper.WireDerivedIgstReadOnly(_txtSgst, _txtCgst, _txtIgst);
        // Editing the HSN code re-runs the rate lookup on every keystroke and again when focus
        // leaves the box. ApplyGstFromHsn changes the GST boxes only when a lookup succeeds.
        _txtHsn.Leave += (_, _) => ApplyGstFromHsn();
        _txtHsn.TextChanged += (_, _) => ApplyGstFromHsn();
        // Without the measure-stock setting these rows are never added, and the payload is written
        // as COUNT with no sell unit.
        if (_measureStockEnabled)
        {
            Add("Stock by", _cmbStockMeasureMode, "StockMeasureMode");
            Add("Special price unit", _cmbSellPriceUom, "SellPriceUom");
        }

        Add("Default UoM", _cmbUom, "DefaultUom");
        AddCheckRow("Pack weight (shipping)", MasterEditUiHelper.BuildSplitFieldRow(_txtPackWeight, _cmbPackWeightUnit, unitComboWidth: 62), "PackWeightValue");
        // The low-stock row is built by hand so its label can be the field whose caption tracks
        // the selected UoM.
        table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        table.Controls.Add(_lblLowStockCap, 0, row);
        _txtLowStock.Dock = DockStyle.Fill;
        table.Controls.Add(_txtLowStock, 1, row);
        AddHelpIcon("LowStockAlertLimit", "Low stock alert limit");
        row++;
        var monthRow = MasterEditUiHelper.BuildSplitFieldRow(_cmbMonthNumber, _cmbDurationType, unitComboWidth: 50);
        Add("Month no / Duration", monthRow, "MonthNumber");
        if (UiProductImageSettings.EcommerceFeatureEnabled())
        {
            _chkEcommEnabled.Visible = true;
            _chkEcommEnabled.AutoSize = true;
            AddCheckRow("Ecommerce", _chkEcommEnabled, "EcommEnabled");
        }
        if (UiProductImageSettings.B2bFeatureEnabled())
        {
            Add("B2B price", _b2b.Price, "B2bPrice");
            Add("B2B special price", _b2b.SpMaster, "B2bSpMasterId");
            AddCheckRow("B2B", _b2b.Enabled, "B2bEnabled");
        }

        // The special-price rows are added later by LoadSpecialPriceBoxesAsync, so this box starts
        // empty.
        var spWrap = ProductFieldHelp.WithIcon(new GroupBox
        {
            Text = "Dynamic Special Prices",
            Dock = DockStyle.Top,
            AutoSize = true,
            Padding = new Padding(10),
            Controls = { _spPanel }
        }, "SpecialPrices", "Dynamic special prices", _helpTip);

        // Three stacked sections: the field table, the dynamic fields panel and the special prices
        // box. A fourth row is added below for spacing.
        var inner = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(0)
        };
        inner.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        inner.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        inner.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        inner.Controls.Add(table, 0, 0);
        inner.Controls.Add(_dynFields, 0, 1);
        inner.Controls.Add(spWrap, 0, 2);

        // A fixed 48-pixel empty row at the bottom of the scrolling content.
        var footerHost = new Panel { Height = 48, Dock = DockStyle.Top, Margin = new Padding(0) };
        inner.RowCount = 4;
        inner.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        inner.Controls.Add(footerHost, 0, 3);

        var scroll = DialogChromeHelper.CreateScrollHost(inner, 72);

        // Save keeps DialogResult None, so clicking it does not close the dialog by itself.
        // TrySaveAsync sets OK and closes only after the product save succeeds.
        var ok = new Button { Text = "Save", DialogResult = DialogResult.None };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
        // Both extra buttons start hidden. They are shown only for an existing product whose
        // feature flag is on, because they work on a saved product id.
        var btnStory = new Button { Text = "Product story…", Visible = false };
        btnStory.Click += (_, _) => ProductStoryEditDialog.ShowEditor(this, _api, "organic", _productId);
        var btnImages = new Button { Text = "Storefront gallery…", Visible = false };
        btnImages.Click += (_, _) =>
        {
            // The gallery caption is the name alone, or the item code and name joined by a dash
            // when an item code is present.
            var label = string.IsNullOrWhiteSpace(_txtItemCode.Text)
                ? _txtName.Text.Trim()
                : _txtItemCode.Text.Trim() + " — " + _txtName.Text.Trim();
            using var gallery = new Forms.EcommProductImagesForm(_api, "organic", _productId, label);
            gallery.ShowDialog(this);
        };
        ok.Click += async (_, _) => await TrySaveAsync(ok);
        var footer = DialogChromeHelper.BuildStandardFooter(ok, cancel, [btnImages, btnStory]);
        Controls.Add(scroll);
        Controls.Add(footer);
        AcceptButton = ok;
        CancelButton = cancel;

        // Visibility is set once from the cached flags here, and again in the Shown handler after
        // the flags are refreshed.
        btnStory.Visible = _productId > 0 && UiProductImageSettings.ProductStoryFeatureEnabled();
        btnImages.Visible = _productId > 0 && UiProductImageSettings.MultiProductImagesFeatureEnabled();

        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        // The loads run one after another in a fixed order: categories must exist before
        // ApplyInitialCategory can select one, and HSN rates must exist before ApplyGstFromHsn can
        // use them. The busy state is cleared in finally even if a load throws.
        Shown += async (_, _) =>
        {
            FormBusy.Enter(this, "Loading…");
            try
            {
                await UiProductImageSettings.RefreshFeatureFlagsAsync(_api).ConfigureAwait(true);
                btnStory.Visible = _productId > 0 && UiProductImageSettings.ProductStoryFeatureEnabled();
                btnImages.Visible = _productId > 0 && UiProductImageSettings.MultiProductImagesFeatureEnabled();
                _hsnRates = await HsnGstRateListHelper.LoadActiveMapAsync(_api).ConfigureAwait(true);
                // Applied once the rates are loaded, so the GST boxes can be filled from the HSN
                // code shown when the dialog opens.
                ApplyGstFromHsn();
                await LoadCategoriesAsync().ConfigureAwait(true);
                ApplyInitialCategory(root);
                await LoadDurationTypesAsync().ConfigureAwait(true);
                // Reapplies the month captured from the initial JSON after the duration list may
                // have been replaced.
                ApplyInitialMonthNumberSelection();
                await LoadSpecialPriceBoxesAsync().ConfigureAwait(true);
                // A new product has no stored image to preview.
                if (_imagePanel != null && _productId > 0)
                    await _imagePanel.LoadPreviewAsync().ConfigureAwait(true);
                await _dynFields.LoadAsync(_productId).ConfigureAwait(true);
                DialogChromeHelper.RefreshScrollExtent(_dynFields);
            }
            finally
            {
                FormBusy.Exit(this);
            }
        };
    }

    /// <summary>
    /// Overwrites all three GST boxes together, and only when TryResolve succeeds for the current
    /// HSN text and existing percentages. Otherwise the user's values stay as they are.
    /// </summary>
    private void ApplyGstFromHsn()
    {
        if (!HsnGstRateListHelper.TryResolve(_hsnRates, _txtHsn.Text, _txtSgst.Text, _txtCgst.Text, _txtIgst.Text, out var s, out var c, out var i))
            return;
        _txtSgst.Text = s;
        _txtCgst.Text = c;
        _txtIgst.Text = i;
    }

    private void ApplyInitialMonthNumberSelection()
    {
        var idx = _cmbMonthNumber.FindStringExact(_initialMonthUi);
        _cmbMonthNumber.SelectedIndex = idx >= 0 ? idx : 0;
    }

    /// <summary>
    /// Display item for the category combo. Id -1 marks the add-category entry, and ToString
    /// supplies the text that is shown, matched and autocompleted.
    /// </summary>
    private sealed class CategoryPick
    {
        public int Id { get; init; }
        public string Code { get; init; } = "";
        public string Name { get; init; } = "";

        /// <summary>
        /// With a code the text is, for example, "C01 — Rice". Without a code it is just "Rice".
        /// </summary>
        public override string ToString()
        {
            if (!string.IsNullOrWhiteSpace(Code))
                return $"{Code} — {Name}";
            return Name;
        }
    }

    /// <summary>
    /// Prefers the selected item. Otherwise it walks the loaded categories in API order and returns
    /// the first whose display text, code or name equals the typed text ignoring case, or whose
    /// name starts with it. Typing "ri" therefore picks the first category whose name begins with
    /// "Ri". Empty text gives null.
    /// </summary>
    private CategoryPick? ResolveCategoryFromUi()
    {
        if (_cmbCategory.SelectedItem is CategoryPick pick)
            return pick;
        var typed = _cmbCategory.Text.Trim();
        if (typed.Length == 0)
            return null;
        return _categories.FirstOrDefault(c =>
            string.Equals(c.ToString(), typed, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(c.Code, typed, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(c.Name, typed, StringComparison.OrdinalIgnoreCase) ||
            c.Name.StartsWith(typed, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Validation works by throwing: each failed check throws with a user-facing message, which the
    /// catch turns into errorMessage and a false result. Nothing is sent here. On success,
    /// ProductJson, SpecialPrices and EcommSpMasterId hold the values to save.
    /// </summary>
    private bool TryBuildPayload(out string? errorMessage)
    {
        errorMessage = null;
        try
        {
            var cat = ResolveCategoryFromUi();
            // The add-category entry has Id -1, so selecting it fails here just like having no
            // selection.
            if (cat == null || cat.Id <= 0)
                throw new InvalidOperationException("Please select a category from Category Master.");
            var (productName, thanglish, _) = TanglishTextBoxBinder.ResolveSavedNames(_txtName, _chkTanglish);
            if (productName.Trim().Length == 0)
                throw new InvalidOperationException("Product name is required.");
            var selectedUom = _cmbUom.SelectedItem?.ToString()?.Trim() ?? "";
            if (selectedUom.Length == 0)
                throw new InvalidOperationException("Select a default UoM.");

            // Commas are removed before parsing, as for every amount below, so "1,250" becomes
            // "1250".
            var lowStockTxt = _txtLowStock.Text.Trim().Replace(",", "");
            // The UoM-aware check runs only for non-blank text. The same text is parsed again into
            // the payload further down.
            if (lowStockTxt.Length > 0)
                LowStockLimitInputHelper.ValidateOptionalLimit(selectedUom, lowStockTxt);

            // The payload starts from ProductJson, which is "{}" on the first build, so keys from
            // the initial JSON that this method does not write are not included. If a build
            // succeeded but its save failed, the previous payload becomes the base, and keys
            // written only under a condition keep their earlier values when that condition is
            // false.
            var obj = JsonNode.Parse(ProductJson) as JsonObject ?? new JsonObject();
            obj["ItemCode"] = _txtItemCode.Text.Trim();
            obj["ProductName"] = productName.Trim();
            obj["Thanglish"] = thanglish.Trim();
            obj["Description"] = _txtDesc.Text.Trim();
            obj["HsnCode"] = _txtHsn.Text.Trim();
            obj["Barcode"] = _txtBarcode.Text.Trim();

            var mrpText = _txtMrp.Text.Trim().Replace(",", "");
            // MRP is required, because blank text fails both parses. Invariant culture is tried
            // before the current culture, so "1250.50" parses as 1250.50 whatever the user's
            // locale.
            if (!decimal.TryParse(mrpText, NumberStyles.Any, CultureInfo.InvariantCulture, out var mrp) &&
                !decimal.TryParse(mrpText, NumberStyles.Any, CultureInfo.CurrentCulture, out mrp))
            {
                throw new FormatException("Enter a valid MRP.");
            }
            obj["Mrp"] = mrp;

            // Written only while the feature is on. Blank stores null, negative values are
            // rejected, and zero is allowed.
            if (UiProductImageSettings.ComboPackPriceEnabled())
            {
                var comboTxt = _txtComboPackPrice.Text.Trim().Replace(",", "");
                if (comboTxt.Length == 0)
                {
                    obj["ComboPackPrice"] = null;
                }
                else if (!decimal.TryParse(comboTxt, NumberStyles.Any, CultureInfo.InvariantCulture, out var comboPack) &&
                    !decimal.TryParse(comboTxt, NumberStyles.Any, CultureInfo.CurrentCulture, out comboPack))
                {
                    throw new FormatException("Enter a valid combo pack price, or leave it blank.");
                }
                else if (comboPack < 0)
                    throw new FormatException("Combo pack price cannot be negative.");
                else
                    obj["ComboPackPrice"] = comboPack;
            }
            // GST percentages are stored as the trimmed text, without any numeric check.
            obj["SgstPercent"] = _txtSgst.Text.Trim();
            obj["CgstPercent"] = _txtCgst.Text.Trim();
            obj["IgstPercent"] = _txtIgst.Text.Trim();
            // With the setting on, the mode comes from the combo, and the sell unit falls back to
            // PCS if none is selected.
            if (_measureStockEnabled)
            {
                obj["StockMeasureMode"] = SelectedMeasureMode();
                obj["SellPriceUom"] = _cmbSellPriceUom.SelectedItem?.ToString() ?? "PCS";
            }
            else
            {
                obj["StockMeasureMode"] = "COUNT";
                obj["SellPriceUom"] = null;
            }
            obj["DefaultUom"] = selectedUom;
            // A blank pack weight clears both value and unit. Otherwise the value must parse and
            // be above zero ("0" is rejected), and the unit defaults to GM.
            var packW = _txtPackWeight.Text.Trim().Replace(",", "");
            if (packW.Length == 0)
            {
                obj["PackWeightValue"] = null;
                obj["PackWeightUnit"] = null;
            }
            else if (!decimal.TryParse(packW, NumberStyles.Any, CultureInfo.InvariantCulture, out var packVal) &&
                     !decimal.TryParse(packW, NumberStyles.Any, CultureInfo.CurrentCulture, out packVal))
                throw new FormatException("Enter a valid pack weight, or leave it blank.");
            else if (packVal <= 0)
                throw new FormatException("Pack weight must be greater than zero.");
            else
            {
                obj["PackWeightValue"] = packVal;
                obj["PackWeightUnit"] = _cmbPackWeightUnit.SelectedItem?.ToString() ?? "GM";
            }

            // Blank stores null. Otherwise the value already checked above is parsed again for the
            // payload.
            if (lowStockTxt.Length == 0)
                obj["LowStockAlertLimit"] = null;
            else if (decimal.TryParse(lowStockTxt, NumberStyles.Any, CultureInfo.InvariantCulture, out var ls) ||
                     decimal.TryParse(lowStockTxt, NumberStyles.Any, CultureInfo.CurrentCulture, out ls))
                obj["LowStockAlertLimit"] = ls;
            else
                throw new FormatException("Enter a valid low stock alert limit, or leave it blank.");
            {
                // The empty first entry, or anything outside 1 to 12, is written as null.
                var monthNum = ParseMonthNumber(_cmbMonthNumber.SelectedItem?.ToString());
                obj["MonthNumber"] = monthNum.HasValue ? monthNum.Value : null;
            }
            {
                var durationText = (_cmbDurationType.SelectedItem?.ToString() ?? "").Trim();
                obj["DurationType"] = durationText.Length > 0 ? durationText : null;
            }
            // cat is non-null with a positive id at this point, which the first check guarantees.
            obj["CategoryId"] = cat.Id;
            obj["IsActive"] = _chkActive.Checked;
            // EcommEnabled is written only while the ecommerce feature is on. Likewise, B2B fields
            // are applied only while that feature is on.
            if (UiProductImageSettings.EcommerceFeatureEnabled())
                obj["EcommEnabled"] = _chkEcommEnabled.Checked;
            if (UiProductImageSettings.B2bFeatureEnabled())
                _b2b.Apply(obj);
            ProductJson = obj.ToJsonString(new JsonSerializerOptions { WriteIndented = true });

            // Blank special-price boxes are skipped. Text that does not parse is dropped without
            // any message. Invariant culture is tried first, then the current culture, as for the
            // other amounts.
            var sp = new List<(long, decimal)>();
            foreach (var kv in _spAmountBoxes)
            {
                var t = kv.Value.Text.Trim();
                if (t.Length == 0) continue;
                if (decimal.TryParse(t, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ||
                    decimal.TryParse(t, NumberStyles.Any, CultureInfo.CurrentCulture, out v))
                    sp.Add((kv.Key, v));
            }
            SpecialPrices = sp;
            // Takes the first checked ecommerce box in dictionary order, or null when none is
            // checked.
            EcommSpMasterId = ReadSelectedEcommSpMasterId();

            return true;
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Order matters here. Both validations run before any request is made. The product is sent
    /// first, and the special prices, image changes and dynamic fields follow because they need its
    /// id. Failures in those later steps only show a warning, and the dialog still closes with OK.
    /// </summary>
    private async Task TrySaveAsync(Button btnOk)
    {
        if (!TryBuildPayload(out var err))
        {
            MessageBox.Show(this, err!, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // A dynamic-field validation error is reported and stops the save before the button is
        // disabled.
        try { _dynFields.CollectValues(); }
        catch (DynamicFieldValidationException dex)
        {
            MessageBox.Show(this, dex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The button is disabled while requests are pending, so a second click cannot send a
        // duplicate save. The finally block re-enables it on every path.
        btnOk.Enabled = false;
        FormBusy.Enter(this, "Saving…");
        try
        {
            _api.SetBearerToken(SessionContext.BearerToken);
            var body = JsonNode.Parse(ProductJson)!;
            if (body is JsonObject meta)
            {
                // These keys are removed from the body when present, so neither is sent on insert
                // or update.
                meta.Remove("ProductId");
                meta.Remove("CategoryName");
            }
            var jsonBody = body.ToJsonString();

            int productId;
            ApiResponseDto resp;
            // An existing id is updated in place with PUT. Otherwise POST creates the product, and
            // its id must be read from the response.
            if (_productId > 0)
            {
                productId = _productId;
                resp = await _api.PutJsonRawAsync(
                    $"/masters/products/{productId}",
                    jsonBody).ConfigureAwait(true);
            }
            else
            {
                resp = await _api.PostJsonRawAsync("/masters/products", jsonBody).ConfigureAwait(true);
                if (!resp.Success)
                {
                    MessageBox.Show(this, resp.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // The new id is read from data.item.ProductId. A missing or non-positive id ends
                // the save with an error and leaves the dialog open.
                if (!resp.Data.HasValue || !resp.Data.Value.TryGetProperty("item", out var item) ||
                    !item.TryGetProperty("ProductId", out var idEl) || idEl.GetInt32() <= 0)
                {
                    MessageBox.Show(this, "Product was saved but the server did not return a product id.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                productId = idEl.GetInt32();
            }

            // For updates this is the only success check; for inserts it has already passed above.
            if (!resp.Success)
            {
                MessageBox.Show(this, resp.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Sent after the product itself because the route needs the product id, which for a
            // new product exists only at this point.
            var spResp = await SaveSpecialPricesAsync(productId).ConfigureAwait(true);
            if (!spResp.Success)
                MessageBox.Show(this, spResp.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);

            if (_imagePanel != null)
            {
                // A null request means there is nothing to sync for the image.
                var imgReq = _imagePanel.BuildSyncRequest();
                if (imgReq != null)
                {
                    var imgResp = await ProductImageUploadHelper.SyncAsync(_api, "products", productId, imgReq).ConfigureAwait(true);
                    if (imgResp is { Success: false })
                        MessageBox.Show(this, imgResp.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }

            var dynOk = await _dynFields.SaveValuesAsync(productId).ConfigureAwait(true);
            if (!dynOk)
                MessageBox.Show(this, "Dynamic fields could not be saved (product was saved).", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);

            // Reached only after the product save succeeded. The OK result tells ShowEdit to copy
            // out ProductJson and SpecialPrices.
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            FormBusy.Exit(this);
            btnOk.Enabled = true;
        }
    }

    /// <summary>
    /// Sends every non-blank amount gathered by TryBuildPayload as FinishedProductsSpMasterId and
    /// Amount pairs. The ecommerce choice is added only while that feature is on, and it is null
    /// when no box is checked. The target header is set to "products".
    /// </summary>
    private async Task<ApiResponseDto> SaveSpecialPricesAsync(int productId)
    {
        var items = SpecialPrices
            .Select(x => new { FinishedProductsSpMasterId = x.FinishedProductsSpMasterId, Amount = x.Amount })
            .ToList();
        object body = UiProductImageSettings.EcommerceFeatureEnabled()
            ? new { items, ecommSpMasterId = EcommSpMasterId }
            : new { items };
        return await _api.PutJsonAsync(
            $"/pricing/product-special-prices/{productId}",
            body,
            extraHeaders: new Dictionary<string, string> { ["target"] = "products" }).ConfigureAwait(true);
    }

    /// <summary>
    /// Fetches the first page of up to 500 categories. On any failure or unexpected response shape
    /// it returns before touching the list or the combo, so their previous contents remain.
    /// </summary>
    private async Task LoadCategoriesAsync()
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        var resp = await _api.GetAsync(
            "/masters/categories",
            query: new Dictionary<string, string?> { ["pageSize"] = "500", ["page"] = "1" }).ConfigureAwait(true);
        if (!resp.Success || resp.Data is null || !resp.Data.Value.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
            return;

        _categories.Clear();
        var src = new AutoCompleteStringCollection();
        foreach (var row in items.EnumerateArray())
        {
            if (row.ValueKind != JsonValueKind.Object)
                continue;
            var id = row.TryGetProperty("CategoryId", out var cid) ? cid.GetInt32() : 0;
            var code = row.TryGetProperty("CategoryCode", out var cc) ? cc.GetString() ?? "" : "";
            var name = row.TryGetProperty("CategoryName", out var cn) ? cn.GetString() ?? "" : "";
            // IsActive counts as true only for JSON true or a non-zero number. A missing flag,
            // false, a string or zero skips the row, and so does an id of zero or less.
            var active = row.TryGetProperty("IsActive", out var ia) && (ia.ValueKind == JsonValueKind.True || (ia.ValueKind == JsonValueKind.Number && ia.GetInt32() != 0));
            if (id <= 0 || !active)
                continue;
            var pick = new CategoryPick { Id = id, Code = code, Name = name };
            _categories.Add(pick);
            // The autocomplete list gets the combined display text plus the code and name
            // separately, so typing either part alone offers a match.
            src.Add(pick.ToString());
            if (!string.IsNullOrWhiteSpace(code))
                src.Add(code);
            if (!string.IsNullOrWhiteSpace(name))
                src.Add(name);
        }

        // Clearing and refilling the items raises SelectedIndexChanged. The flag makes the handler
        // ignore those events.
        _ignoreCategoryChange = true;
        try
        {
            _cmbCategory.Items.Clear();
            // The add-category entry goes first, and only for users with write permission on
            // CATEGORY.
            if (ScreenPermissionHelper.GetPermission("CATEGORY").CanWrite)
                _cmbCategory.Items.Add(new CategoryPick { Id = -1, Name = "+ Add category" });
            // Sorted by display text, ignoring case.
            foreach (var c in _categories.OrderBy(x => x.ToString(), StringComparer.OrdinalIgnoreCase))
                _cmbCategory.Items.Add(c);
            _cmbCategory.AutoCompleteCustomSource = src;
        }
        finally
        {
            _ignoreCategoryChange = false;
        }
    }

    /// <summary>
    /// A real category only records its index. The Id -1 entry opens the quick-add dialog, then
    /// selects the new category or restores the previous choice. The index to restore is read
    /// before the quick add is awaited.
    /// </summary>
    private async Task OnCategoryComboChangedAsync()
    {
        if (_ignoreCategoryChange)
            return;
        if (_cmbCategory.SelectedItem is not CategoryPick pick)
            return;
        if (pick.Id > 0)
        {
            _lastCategoryIndex = _cmbCategory.SelectedIndex;
            return;
        }
        // Any other non-positive id is ignored.
        if (pick.Id != -1)
            return;

        var restore = _lastCategoryIndex;
        var newId = await AddCategoryAsync().ConfigureAwait(true);

        _ignoreCategoryChange = true;
        try
        {
            // The list is reloaded only when a category was created. LoadCategoriesAsync clears
            // the flag in its own finally, so the selection made next can reach this handler
            // again, where a real category only records its index.
            if (newId > 0)
                await LoadCategoriesAsync().ConfigureAwait(true);
            SelectCategory(newId, restore);
        }
        finally
        {
            _ignoreCategoryChange = false;
        }
    }

    /// <summary>
    /// Chooses, in order: the item with the given id, the fallback index if it still points at a
    /// real category, the first real category, and finally no selection. _lastCategoryIndex follows
    /// whatever is chosen. For example, an id of 0 with fallback 3 pointing at a category reselects
    /// index 3.
    /// </summary>
    private void SelectCategory(int id, int fallbackIndex)
    {
        if (id > 0)
        {
            for (var i = 0; i < _cmbCategory.Items.Count; i++)
            {
                if (_cmbCategory.Items[i] is CategoryPick p && p.Id == id)
                {
                    _cmbCategory.SelectedIndex = i;
                    _lastCategoryIndex = i;
                    return;
                }
            }
        }

        if (fallbackIndex >= 0 && fallbackIndex < _cmbCategory.Items.Count &&
            _cmbCategory.Items[fallbackIndex] is CategoryPick keep && keep.Id > 0)
        {
            _cmbCategory.SelectedIndex = fallbackIndex;
            _lastCategoryIndex = fallbackIndex;
            return;
        }

        for (var i = 0; i < _cmbCategory.Items.Count; i++)
        {
            if (_cmbCategory.Items[i] is CategoryPick p && p.Id > 0)
            {
                _cmbCategory.SelectedIndex = i;
                _lastCategoryIndex = i;
                return;
            }
        }

        _cmbCategory.SelectedIndex = -1;
        _lastCategoryIndex = -1;
    }

    private Task<int> AddCategoryAsync() =>
        MasterQuickAddHelper.AddCategoryAsync(this, _api);

    /// <summary>
    /// Selects the category whose id matches the saved CategoryId. If the id is missing or matches
    /// nothing, it selects the first real category, skipping the add entry, so a new product always
    /// starts with a category when any exist. Setting SelectedIndex raises the change handler,
    /// which records the index for a real category.
    /// </summary>
    private void ApplyInitialCategory(JsonElement root)
    {
        if (int.TryParse(S(root, "CategoryId"), out var id) && id > 0)
        {
            for (var i = 0; i < _cmbCategory.Items.Count; i++)
            {
                if (_cmbCategory.Items[i] is CategoryPick c && c.Id == id)
                {
                    _cmbCategory.SelectedIndex = i;
                    return;
                }
            }
        }

        for (var i = 0; i < _cmbCategory.Items.Count; i++)
        {
            if (_cmbCategory.Items[i] is CategoryPick c && c.Id > 0)
            {
                _cmbCategory.SelectedIndex = i;
                _lastCategoryIndex = i;
                return;
            }
        }
    }

    /// <summary>
    /// Builds one row per active, named special-price master: a label, an amount box prefilled with
    /// the product's stored amount, and, when ecommerce is on, a checkbox marking the price used on
    /// the product card. The same master list also feeds the B2B selector. If the master list fails
    /// to load, nothing is rebuilt.
    /// </summary>
    private async Task LoadSpecialPriceBoxesAsync()
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        var mastersResp = await _api.GetAsync(
            "/masters/finished-products-sp-master",
            query: new Dictionary<string, string?> { ["pageSize"] = "500", ["page"] = "1" }).ConfigureAwait(true);
        if (!mastersResp.Success || mastersResp.Data is null ||
            !mastersResp.Data.Value.TryGetProperty("items", out var items) ||
            items.ValueKind != JsonValueKind.Array)
            return;

        if (UiProductImageSettings.B2bFeatureEnabled())
        {
            var b2bMasters = new List<(long Id, string Name)>();
            foreach (var row in items.EnumerateArray())
            {
                var mid = row.TryGetProperty("FinishedProductsSpMasterId", out var m) ? JsonNumberId(m) : 0;
                var nm = row.TryGetProperty("SpName", out var n) ? n.GetString() ?? "" : "";
                var ca = row.TryGetProperty("IsActive", out var a) && JsonTruthy(a);
                if (mid > 0 && ca && !string.IsNullOrWhiteSpace(nm))
                    b2bMasters.Add((mid, nm));
            }
            _b2b.PopulateMasters(b2bMasters);
        }

        // existing maps master id to stored amount text. ecommIds collects the ids marked for
        // ecommerce, both from a top-level ecommSpMasterId in either casing and from items whose
        // IsEcommPrice is truthy. Both stay empty for a new product.
        var existing = new Dictionary<long, string>();
        var ecommIds = new HashSet<long>();
        if (_productId > 0)
        {
            var existingResp = await _api.GetAsync(
                "/pricing/product-special-prices",
                query: new Dictionary<string, string?> { ["productId"] = _productId.ToString(CultureInfo.InvariantCulture) }).ConfigureAwait(true);
            if (existingResp.Success && existingResp.Data is not null)
            {
                var data = existingResp.Data.Value;
                if (data.TryGetProperty("ecommSpMasterId", out var ecommEl) || data.TryGetProperty("EcommSpMasterId", out ecommEl))
                {
                    var ecommId = JsonNumberId(ecommEl);
                    if (ecommId > 0)
                        ecommIds.Add(ecommId);
                }
                if (data.TryGetProperty("items", out var spItems) && spItems.ValueKind == JsonValueKind.Array)
                {
                    foreach (var sp in spItems.EnumerateArray())
                    {
                        var mid = sp.TryGetProperty("FinishedProductsSpMasterId", out var m) ? JsonNumberId(m) : 0;
                        // Amounts are kept as text. A JSON number keeps its raw text, so 120.50
                        // stays "120.50".
                        var amt = sp.TryGetProperty("Amount", out var a) ? JsonText(a) : "";
                        if (mid > 0 && amt.Length > 0)
                            existing[mid] = amt;
                        if (mid > 0 && sp.TryGetProperty("IsEcommPrice", out var ie) && JsonTruthy(ie))
                            ecommIds.Add(mid);
                    }
                }
            }
        }

        _spPanel.Controls.Clear();
        _spAmountBoxes.Clear();
        _spEcommChecks.Clear();
        // Checkboxes get their initial state before the handler is attached, and the flag is set
        // as well, so building the rows cannot uncheck anything. If more than one id was marked,
        // more than one box starts checked.
        _spEcommSyncing = true;
        try
        {
            if (UiProductImageSettings.EcommerceFeatureEnabled())
            {
                var hint = new Label
                {
                    Text = "Check one special price to show it on the ecommerce product card. If none is checked, MRP is used.",
                    AutoSize = true,
                    MaximumSize = new System.Drawing.Size(640, 0),
                    Margin = new Padding(0, 0, 0, 8)
                };
                _spPanel.Controls.Add(hint);
            }
            foreach (var row in items.EnumerateArray())
            {
                var mid = row.TryGetProperty("FinishedProductsSpMasterId", out var m) ? JsonNumberId(m) : 0;
                var name = row.TryGetProperty("SpName", out var n) ? n.GetString() ?? "" : "";
                var active = row.TryGetProperty("IsActive", out var a) && JsonTruthy(a);
                // Rows without a positive id, inactive masters and masters with blank names are
                // left out, so they get neither a box nor a saved price.
                if (mid <= 0)
                    continue;
                if (!active || string.IsNullOrWhiteSpace(name))
                    continue;

                var wrap = new FlowLayoutPanel
                {
                    FlowDirection = FlowDirection.LeftToRight,
                    AutoSize = true,
                    WrapContents = false,
                    Margin = new Padding(0, 0, 0, 6)
                };

                var lbl = new Label
                {
                    Text = name,
                    AutoSize = false,
                    Width = 220,
                    Height = 34,
                    TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                    Padding = new Padding(0, 8, 8, 0),
                    Margin = new Padding(0, 0, 0, 0)
                };

                var txt = new TextBox
                {
                    Width = 160,
                    Text = existing.TryGetValue(mid, out var ex) ? ex : ""
                };

                wrap.Controls.Add(lbl);
                wrap.Controls.Add(txt);

                if (UiProductImageSettings.EcommerceFeatureEnabled())
                {
                    var choose = new CheckBox
                    {
                        Text = "Ecommerce",
                        AutoSize = true,
                        Checked = ecommIds.Contains(mid),
                        Padding = new Padding(8, 8, 0, 0)
                    };
                    choose.CheckedChanged += OnEcommSpCheckedChanged;
                    wrap.Controls.Add(choose);
                    _spEcommChecks[mid] = choose;
                }

                _spPanel.Controls.Add(wrap);
                _spAmountBoxes[mid] = txt;
            }
        }
        finally
        {
            _spEcommSyncing = false;
        }

        // The group box stops auto-sizing and gets an explicit height: the panel's height plus 40,
        // with a minimum of 60. A 200-pixel panel therefore gives 240.
        if (_spPanel.Parent is GroupBox gb)
        {
            _spPanel.PerformLayout();
            var innerH = Math.Max(_spPanel.PreferredSize.Height, _spPanel.Height);
            gb.AutoSize = false;
            gb.Height = Math.Max(60, innerH + 40);
        }

        DialogChromeHelper.RefreshScrollExtent(_spPanel);
    }

    /// <summary>
    /// Makes the ecommerce checkboxes behave as a single choice: when one becomes checked, every
    /// other one is unchecked. Unchecking a box is ignored, so all can be left clear and MRP is
    /// used, as the hint says. The flag stops the unchecks made here from re-entering this handler.
    /// </summary>
    private void OnEcommSpCheckedChanged(object? sender, EventArgs e)
    {
        if (_spEcommSyncing || sender is not CheckBox changed || changed.IsDisposed || !changed.Checked)
            return;
        if (_spEcommChecks.Count == 0)
            return;

        _spEcommSyncing = true;
        try
        {
            foreach (var chk in _spEcommChecks.Values)
            {
                if (chk != null && !chk.IsDisposed && !ReferenceEquals(chk, changed))
                    chk.Checked = false;
            }
        }
        catch
        {
            // ignore
        }
        finally
        {
            _spEcommSyncing = false;
        }
    }

    /// <summary>
    /// Returns the master id of the first checked box. Several can be checked at once only when
    /// several were marked on load.
    /// </summary>
    private long? ReadSelectedEcommSpMasterId()
    {
        foreach (var kv in _spEcommChecks)
        {
            if (kv.Value.Checked)
                return kv.Key;
        }
        return null;
    }

    /// <summary>
    /// Accepts an integer number or a numeric string: 42 and "42" both give 42. A value such as
    /// 4.5, other text or any other kind gives 0, which callers treat as no id.
    /// </summary>
    private static long JsonNumberId(JsonElement el)
    {
        if (el.ValueKind == JsonValueKind.Number && el.TryGetInt64(out var n))
            return n;
        if (el.ValueKind == JsonValueKind.String && long.TryParse(el.GetString(), out var p))
            return p;
        return 0;
    }

    /// <summary>
    /// Booleans become "1" and "0". Null, objects and arrays give an empty string, which callers
    /// treat as no value.
    /// </summary>
    private static string JsonText(JsonElement el) =>
        el.ValueKind switch
        {
            JsonValueKind.String => el.GetString() ?? "",
            JsonValueKind.Number => el.GetRawText(),
            JsonValueKind.True => "1",
            JsonValueKind.False => "0",
            _ => ""
        };

    /// <summary>
    /// Numbers count as true when they are non-zero integers. Strings count only for the listed
    /// spellings, so "yes" and "True" are true while "Yes" and "TRUE" are false.
    /// </summary>
    private static bool JsonTruthy(JsonElement el)
    {
        if (el.ValueKind == JsonValueKind.True)
            return true;
        if (el.ValueKind == JsonValueKind.False || el.ValueKind == JsonValueKind.Null)
            return false;
        if (el.ValueKind == JsonValueKind.Number)
            return el.TryGetInt64(out var n) && n != 0;
        if (el.ValueKind == JsonValueKind.String)
        {
            var t = (el.GetString() ?? "").Trim();
            return t is "1" or "true" or "True" or "yes" or "YES";
        }
        return false;
    }

    /// <summary>
    /// Replaces the built-in Days, Month, Year list with active TypeName values from the API, with
    /// duplicates removed ignoring case. It then reselects the duration from the initial JSON, or
    /// the first entry. When no active names come back, the built-in list stays.
    /// </summary>
    private async Task LoadDurationTypesAsync()
    {
        try
        {
            _api.SetBearerToken(SessionContext.BearerToken);
            var durationResp = await _api.GetAsync(
                "/masters/duration-types",
                query: new Dictionary<string, string?>
                {
                    ["pageSize"] = "200",
                    ["page"] = "1"
                }).ConfigureAwait(true);
            if (!durationResp.Success || durationResp.Data is null ||
                !durationResp.Data.Value.TryGetProperty("items", out var items) ||
                items.ValueKind != JsonValueKind.Array)
                return;

            var names = new List<string>();
            foreach (var row in items.EnumerateArray())
            {
                var active = row.TryGetProperty("IsActive", out var ia) &&
                             (ia.ValueKind == JsonValueKind.True ||
                              (ia.ValueKind == JsonValueKind.Number && ia.GetInt32() != 0));
                if (!active)
                    continue;

                var name = row.TryGetProperty("TypeName", out var tn)
                    ? (tn.GetString() ?? "").Trim()
                    : "";
                if (name.Length > 0)
                    names.Add(name);
            }

            if (names.Count == 0)
                return;

            _cmbDurationType.Items.Clear();
            foreach (var name in names.Distinct(StringComparer.OrdinalIgnoreCase))
                _cmbDurationType.Items.Add(name);

            if (_cmbDurationType.Items.Count == 0)
                return;

            var idx = MasterEditUiHelper.FindDurationComboIndex(_cmbDurationType, _initialDurationType);
            _cmbDurationType.SelectedIndex = idx >= 0 ? idx : 0;
        }
        catch
        {
            // Keep defaults if API fetch fails.
        }
    }

    /// <summary>
    /// Reads a property as text. Strings give their value, and numbers and booleans give their raw
    /// JSON text, so 5 gives "5" and true gives "true". A missing or null property gives "".
    /// </summary>
    private static string S(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var el) || el.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
            return "";
        return el.ValueKind == JsonValueKind.String ? el.GetString() ?? "" : el.GetRawText();
    }

    /// <summary>
    /// Maps the combo index to the stored mode. No selection (-1) counts as COUNT.
    /// </summary>
    private string SelectedMeasureMode() => _cmbStockMeasureMode.SelectedIndex switch
    {
        1 => "WEIGHT",
        2 => "VOLUME",
        _ => "COUNT"
    };

    /// <summary>
    /// Refills the sell-unit combo with the units allowed for the mode, and selects the saved unit
    /// if it is allowed, otherwise the mode's default. Then, unless this is the initial load of a
    /// COUNT product, it makes sure the stock unit (GM, ML or PCS) is in the default UoM list and
    /// selects it. For example, WEIGHT with a saved sell unit "gm" selects GM for selling and GM as
    /// the default UoM.
    /// </summary>
    private void RefreshMeasureUoms(string mode, string? savedSellUom, bool forceDefaults)
    {
        mode = NormalizeMeasureMode(mode);
        var stockUom = mode == "WEIGHT" ? "GM" : mode == "VOLUME" ? "ML" : "PCS";
        var defaultSell = mode == "WEIGHT" ? "KG" : mode == "VOLUME" ? "L" : "PCS";
        var sellAllowed = mode == "WEIGHT" ? new[] { "GM", "KG" } : mode == "VOLUME" ? new[] { "ML", "L" } : new[] { "PCS" };
        _cmbSellPriceUom.Items.Clear();
        _cmbSellPriceUom.Items.AddRange(sellAllowed);
        // A user change of mode passes forceDefaults, so the saved unit is ignored and KG, L or
        // PCS is chosen.
        var sell = forceDefaults ? defaultSell : (savedSellUom ?? "").Trim().ToUpperInvariant();
        _cmbSellPriceUom.SelectedItem = sellAllowed.Contains(sell, StringComparer.OrdinalIgnoreCase)
            ? sellAllowed.First(x => x.Equals(sell, StringComparison.OrdinalIgnoreCase))
            : defaultSell;
        if (!forceDefaults && mode == "COUNT") return;
        // The stock unit is added when the configured UoM list lacks it, so the First call below
        // always finds a match.
        if (!_cmbUom.Items.Cast<object>().Any(x => string.Equals(x?.ToString(), stockUom, StringComparison.OrdinalIgnoreCase)))
            _cmbUom.Items.Add(stockUom);
        _cmbUom.SelectedItem = _cmbUom.Items.Cast<object>()
            .First(x => string.Equals(x?.ToString(), stockUom, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Unknown or blank modes become COUNT. Unit names are accepted as modes, so "kg" gives WEIGHT
    /// and "l" gives VOLUME.
    /// </summary>
    private static string NormalizeMeasureMode(string? mode)
    {
        var m = (mode ?? "").Trim().ToUpperInvariant();
        return m is "WEIGHT" or "GM" or "KG" or "MASS" ? "WEIGHT"
            : m is "VOLUME" or "LIQUID" or "ML" or "L" ? "VOLUME"
            : "COUNT";
    }

    /// <summary>
    /// Surrounding whitespace and double quotes are stripped before matching true, 1 or yes, or
    /// false, 0 or no, ignoring case. Anything else, a missing key or missing settings returns the
    /// fallback.
    /// </summary>
    private static bool ReadBootstrapBool(string key, bool fallback)
    {
        var settings = SessionContext.Bootstrap?.Settings;
        if (settings == null || !settings.TryGetValue(key, out var raw)) return fallback;

        var text = (raw ?? "").Trim().Trim('"');
        if (text.Equals("true", StringComparison.OrdinalIgnoreCase) || text == "1" || text.Equals("yes", StringComparison.OrdinalIgnoreCase))
            return true;
        if (text.Equals("false", StringComparison.OrdinalIgnoreCase) || text == "0" || text.Equals("no", StringComparison.OrdinalIgnoreCase))
            return false;

        return fallback;
    }

    /// <summary>
    /// Lenient boolean read with a default. Missing or null values, empty strings and unrecognised
    /// text give def. Numbers and numeric strings are true when non-zero, so "2.5" is true and
    /// "0.0" is false. Words such as on, y, off and n are also recognised.
    /// </summary>
    private static bool B(JsonElement root, string name, bool def)
    {
        if (!root.TryGetProperty(name, out var el))
            return def;

        if (el.ValueKind == JsonValueKind.True)
            return true;
        if (el.ValueKind == JsonValueKind.False)
            return false;
        if (el.ValueKind == JsonValueKind.Number)
        {
            if (el.TryGetInt64(out var intVal))
                return intVal != 0;
            if (el.TryGetDecimal(out var dec))
                return dec != 0;
            return def;
        }
        if (el.ValueKind == JsonValueKind.String)
        {
            var s = (el.GetString() ?? "").Trim();
            if (s.Length == 0)
                return def;
            if (s.Equals("true", StringComparison.OrdinalIgnoreCase) ||
                s.Equals("yes", StringComparison.OrdinalIgnoreCase) ||
                s.Equals("y", StringComparison.OrdinalIgnoreCase) ||
                s.Equals("on", StringComparison.OrdinalIgnoreCase) ||
                s == "1")
                return true;
            if (s.Equals("false", StringComparison.OrdinalIgnoreCase) ||
                s.Equals("no", StringComparison.OrdinalIgnoreCase) ||
                s.Equals("n", StringComparison.OrdinalIgnoreCase) ||
                s.Equals("off", StringComparison.OrdinalIgnoreCase) ||
                s == "0")
                return false;
            if (decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var sv) ||
                decimal.TryParse(s, NumberStyles.Any, CultureInfo.CurrentCulture, out sv))
                return sv != 0;
        }

        return def;
    }

    /// <summary>
    /// Only whole numbers from 1 to 12 count as months. The empty entry, or anything else, gives
    /// null.
    /// </summary>
    private static int? ParseMonthNumber(string? text)
    {
        var t = (text ?? "").Trim();
        if (int.TryParse(t, out var n) && n >= 1 && n <= 12)
            return n;
        return null;
    }

    /// <summary>
    /// With no UoM selected, the caption reads "Low stock alert limit (qty in selected UoM)".
    /// </summary>
    private void RefreshLowStockCaption()
    {
        var u = _cmbUom.SelectedItem?.ToString() ?? "selected UoM";
        _lblLowStockCap.Text = $"Low stock alert limit (qty in {u})";
    }
}
