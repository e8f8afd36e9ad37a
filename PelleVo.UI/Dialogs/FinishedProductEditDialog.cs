/*
 * Builds a modal editor for a finished product: the constructor parses the caller's JSON into form
 * fields and lays them out in a scrolling table, and the Shown handler then fetches feature flags,
 * HSN GST rates, categories, duration types, special-price masters and dynamic fields from the
 * API. On Save, the Click handler first checks the dynamic fields and then sets the OK result,
 * which runs OnFormClosing. That override validates the inputs and writes ProductJson,
 * SpecialPrices and EcommSpMasterId, or cancels the close with a warning. ShowEdit wraps the whole
 * cycle and copies those results, plus an image sync request and dynamic values, into out
 * parameters. The flags _ignoreCategoryChange and _spEcommSyncing keep changes made by code from
 * re-entering the combo and checkbox handlers.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Controls;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Dialogs;

public sealed class FinishedProductEditDialog : Form
{
    /// <summary>
    /// Indented JSON of the product fields, written by OnFormClosing only when it accepts an OK
    /// close; it stays "{}" otherwise.
    /// </summary>
    public string ProductJson { get; private set; } = "{}";

    /// <summary>
    /// Pairs of special-price master id and amount, one for each amount box whose trimmed text
    /// parses as a decimal; blank or unparseable boxes are left out, so a cleared price is simply
    /// absent from the list.
    /// </summary>
    public IReadOnlyList<(long SpMasterId, decimal Amount)> SpecialPrices { get; private set; } =
        Array.Empty<(long, decimal)>();

    /// <summary>
    /// Master id of the special price whose Ecommerce box is checked, or null when none is checked
    /// or the boxes were not built because the ecommerce feature was off.
    /// </summary>
    public long? EcommSpMasterId { get; private set; }

    /// <summary>
    /// Forwards to the dynamic fields panel; the id comes from the caller rather than from
    /// _finishedProductId, so it can be an id that was obtained after this dialog was built.
    /// </summary>
    public Task<bool> SaveDynValuesAsync(int productId) => _dynFields.SaveValuesAsync(productId);

    /// <summary>
    /// Null when the image panel was never created because the image setting was off at
    /// construction.
    /// </summary>
    public ProductImageSyncRequest? BuildImageSyncRequest() => _imagePanel?.BuildSyncRequest();

    /// <summary>
    /// Runs the dialog modally and returns true only for an accepted Save. On cancel, productJson
    /// is "", specialPrices is empty, imageSync and ecommSpMasterId are null and dynValues is "{}";
    /// itemCodeReadOnly locks the item code box.
    /// </summary>
    public static bool ShowEdit(
        IWin32Window owner,
        DorreViaApiClient api,
        int finishedProductId,
        string title,
        string initialJson,
        IReadOnlyList<string> uomCodes,
        out string productJson,
        out IReadOnlyList<(long SpMasterId, decimal Amount)> specialPrices,
        out ProductImageSyncRequest? imageSync,
        out long? ecommSpMasterId,
        out string dynValues,
        bool itemCodeReadOnly = false)
    {
        // Set first so the out parameters are assigned on the cancel path too.
        imageSync = null;
        ecommSpMasterId = null;
        dynValues = "{}";
        using var dlg = new FinishedProductEditDialog(api, finishedProductId, title, initialJson, uomCodes, itemCodeReadOnly);
        // Any result other than OK, including closing from the window's close box, is handled as a
        // cancel.
        if (dlg.ShowDialog(owner) != DialogResult.OK)
        {
            productJson = "";
            specialPrices = Array.Empty<(long, decimal)>();
            return false;
        }

        productJson = dlg.ProductJson;
        specialPrices = dlg.SpecialPrices;
        ecommSpMasterId = dlg.EcommSpMasterId;
        // A fresh sync request and the dynamic field values are read here, after the dialog has
        // closed but before it is disposed, because the panels go away with the dialog.
        imageSync = dlg._imagePanel?.BuildSyncRequest();
        // The Save handler has already called CollectValues once and kept the dialog open if it
        // threw a validation error, so this call repeats a check that passed.
        dynValues = dlg._dynFields.CollectValues();
        return true;
    }

    private readonly DorreViaApiClient _api;
    private readonly int _finishedProductId;
    private readonly bool _itemCodeReadOnly;
    /// <summary>
    /// Read once from the bootstrap settings; when false, the stock-mode and sell-price-unit rows
    /// are not shown, and save writes COUNT with a null SellPriceUom.
    /// </summary>
    private readonly bool _measureStockEnabled;
    /// <summary>
    /// Barcode from the initial JSON, written back unchanged when the barcode row is hidden, so a
    /// hidden field does not clear the stored value.
    /// </summary>
    private readonly string _barcodeFallback;
    /// <summary>
    /// True while code is rebuilding or unchecking the ecommerce boxes, so OnEcommSpCheckedChanged
    /// ignores those changes.
    /// </summary>
    private bool _spEcommSyncing;
    /// <summary>
    /// Null when the image setting is off at construction.
    /// </summary>
    private ProductMasterImagePanel? _imagePanel;
    private readonly PelleVo.UI.Controls.DynamicFieldsPanel _dynFields;
    /// <summary>
    /// Month and duration text taken from the initial JSON; it is applied again after the combos
    /// are refilled during OnShownAsync.
    /// </summary>
    private readonly string _initialMonthUi;
    private readonly string _initialDurationType;
    /// <summary>
    /// Set while the category combo is cleared or selected by code, so OnCategoryComboChangedAsync
    /// skips the events this raises.
    /// </summary>
    private bool _ignoreCategoryChange;
    /// <summary>
    /// Last real category chosen; it is restored when the user picks the "+ Add category" entry.
    /// </summary>
    private CategoryPick? _lastCategory;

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
    /// Real categories from the API, without the add entry; used for matching typed text and for
    /// reselecting after a quick add.
    /// </summary>
    private readonly List<CategoryPick> _categories = new();
    private readonly Label _lblLowStockCap = new() { AutoSize = true, Padding = new Padding(0, 8, 8, 0) };
    private readonly ToolTip _helpTip = ProductFieldHelp.CreateToolTip();
    private readonly TextBox _txtLowStock = new();
    private readonly CheckBox _chkActive = new() { AutoSize = true, Visible = false };
    private readonly CheckBox _chkEcommEnabled = new() { AutoSize = true, Visible = false, Text = "Show on ecommerce website and app" };
    private readonly TextBox _txtBarcode = new();
    private readonly FlowLayoutPanel _spPanel = new()
    {
        Dock = DockStyle.Top,
        AutoSize = true,
        FlowDirection = FlowDirection.TopDown,
        WrapContents = false
    };
    /// <summary>
    /// Keyed by special-price master id: one amount box for each active, named master, rebuilt on
    /// every load.
    /// </summary>
    private readonly Dictionary<long, TextBox> _spAmountBoxes = new();
    /// <summary>
    /// Same keys as the amount boxes, but filled only when the ecommerce feature was on during the
    /// load.
    /// </summary>
    private readonly Dictionary<long, CheckBox> _spEcommChecks = new();
    private readonly B2bProductFields _b2b = new();
    /// <summary>
    /// Empty until OnShownAsync replaces it with the loaded map, so GST lookups made during
    /// construction see no rates.
    /// </summary>
    private IReadOnlyDictionary<string, HsnGstRateListHelper.Rates> _hsnRates =
        new Dictionary<string, HsnGstRateListHelper.Rates>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Fills every control from initialJson, builds the layout and wires the events; the API loads
    /// listed in OnShownAsync wait for the Shown event.
    /// </summary>
    internal FinishedProductEditDialog(
        DorreViaApiClient api,
        int finishedProductId,
        string title,
        string initialJson,
        IReadOnlyList<string> uomCodes,
        bool itemCodeReadOnly)
    {
        _api = api;
        _finishedProductId = finishedProductId;
        _itemCodeReadOnly = itemCodeReadOnly;
        _measureStockEnabled = ReadBootstrapBool("BillingEnableMeasureStock", false);
        _dynFields = new PelleVo.UI.Controls.DynamicFieldsPanel(_api, "finished");

        // A positive id means an existing product; zero or less means a new one, and the same test
        // gates the detail buttons and the saved-price lookup.
        Text = finishedProductId > 0 ? "Edit finished product" : "Add finished product";

        var workingArea = Screen.FromControl(this).WorkingArea;
        // Width is the working-area width minus 80, clamped to 640..720; a 1366-wide area gives
        // min(720, max(640, 1286)) = 720, and a 700-wide area gives 640.
        Width = Math.Min(720, Math.Max(640, workingArea.Width - 80));
        // Height is 90% of the working area but at least 860, then capped at the area minus 48; a
        // 1040-high area gives max(860, 936) = 936, under the 992 cap, while a 768-high area gives
        // 860, capped to 720.
        Height = Math.Min(Math.Max(860, (int)(workingArea.Height * 0.9)), workingArea.Height - 48);
        MinimumSize = new Size(640, 700);
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true;
        MinimizeBox = false;
        ShowInTaskbar = false;
        Padding = new Padding(0);

        JsonElement root;
        // Blank or malformed JSON falls back to an empty object, so every field takes its empty
        // default. Clone keeps root usable after the document is disposed, which matters because
        // OnShownAsync reads root again later.
        try
        {
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(initialJson) ? "{}" : initialJson);
            root = doc.RootElement.Clone();
        }
        catch
        {
            root = JsonDocument.Parse("{}").RootElement;
        }

        _txtItemCode.Text = S(root, "ItemCode");
        _txtItemCode.ReadOnly = _itemCodeReadOnly;
        _txtName.Text = S(root, "ProductName");
        var savedThanglish = S(root, "Thanglish");
        // For an existing product, the Tanglish box is checked only when a saved Thanglish value
        // exists and differs from the name (both trimmed, compared case-sensitively); a new
        // product takes the UI setting's default.
        _chkTanglish.Checked = _finishedProductId > 0
            ? !string.IsNullOrWhiteSpace(savedThanglish)
                && !string.Equals(savedThanglish.Trim(), _txtName.Text.Trim(), StringComparison.Ordinal)
            : PelleVo.UI.Helpers.UiTanglishSettings.DefaultCheckboxChecked();
        TanglishTextBoxBinder.Attach(_txtName, _chkTanglish);
        // Existing products seed the binder with the saved Thanglish, or with the name when none
        // was saved.
        if (_finishedProductId > 0)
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
        // IsActive defaults to true when absent; the box is hidden, but its value is still saved.
        _chkActive.Checked = B(root, "IsActive", true);
        _chkEcommEnabled.Checked = B(root, "EcommEnabled", false);
        _b2b.Load(root);
        _cmbUom.DropDownStyle = ComboBoxStyle.DropDownList;
        // UoM codes are trimmed, blanks are dropped and duplicates are removed case-insensitively,
        // keeping the first spelling; a null list gives an empty combo.
        foreach (var u in (uomCodes ?? Array.Empty<string>()).Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()).Distinct(StringComparer.OrdinalIgnoreCase))
            _cmbUom.Items.Add(u);
        UomListHelper.SelectSavedUom(_cmbUom, S(root, "DefaultUom"));
        MasterQuickAddHelper.AttachUomQuickAdd(_cmbUom, _api, this);

        _cmbStockMeasureMode.DropDownStyle = ComboBoxStyle.DropDownList;
        _cmbStockMeasureMode.Items.AddRange(new object[] { "Quantity (pcs)", "Weight (gm/kg)", "Liquid (ml/L)" });
        _cmbSellPriceUom.DropDownStyle = ComboBoxStyle.DropDownList;
        // The saved mode is normalised first, so aliases such as KG or LIQUID map to WEIGHT or
        // VOLUME; the index order matches SelectedMeasureMode.
        var savedMode = NormalizeMeasureMode(S(root, "StockMeasureMode"));
        _cmbStockMeasureMode.SelectedIndex = savedMode switch
        {
            "WEIGHT" => 1,
            "VOLUME" => 2,
            _ => 0
        };
        // Called before the SelectedIndexChanged handler is attached and with forceDefaults false,
        // so the saved sell unit is kept and a COUNT product keeps its loaded default UoM.
        RefreshMeasureUoms(savedMode, S(root, "SellPriceUom"), false);
        // A user change of mode resets the sell unit to that mode's default and forces the default
        // UoM to the mode's stock unit.
        _cmbStockMeasureMode.SelectedIndexChanged += (_, _) => RefreshMeasureUoms(SelectedMeasureMode(), "", true);
        _txtLowStock.Text = MasterEditUiHelper.PlainAmountFromJson(root, "LowStockAlertLimit");
        UpdateLowStockCaption();
        _cmbUom.SelectedIndexChanged += (_, _) => UpdateLowStockCaption();
        _txtPackWeight.Text = MasterEditUiHelper.PlainAmountFromJson(root, "PackWeightValue");
        _cmbPackWeightUnit.DropDownStyle = ComboBoxStyle.DropDownList;
        _cmbPackWeightUnit.Items.AddRange(new object[] { "GM", "KG" });
        // Only GM or KG are kept; anything else, including blank, becomes GM.
        var savedPwu = S(root, "PackWeightUnit").ToUpperInvariant();
        _cmbPackWeightUnit.SelectedItem = savedPwu is "KG" or "GM" ? savedPwu : "GM";
        _initialMonthUi = MasterEditUiHelper.MonthNumberToUiString(root);
        _initialDurationType = MasterEditUiHelper.DurationTypeToUiString(root);

        _cmbMonthNumber.DropDownStyle = ComboBoxStyle.DropDownList;
        // The empty first item means no month; ParseMonthNumber turns it into null on save.
        _cmbMonthNumber.Items.Add("");
        for (var i = 1; i <= 12; i++)
            _cmbMonthNumber.Items.Add(i.ToString(System.Globalization.CultureInfo.InvariantCulture));
        var monthIdx = _cmbMonthNumber.FindStringExact(_initialMonthUi);
        _cmbMonthNumber.SelectedIndex = monthIdx >= 0 ? monthIdx : 0;

        _cmbDurationType.DropDownStyle = ComboBoxStyle.DropDownList;
        _cmbDurationType.Items.AddRange(new object[] { "Days", "Month", "Year" });
        // This built-in list is replaced later by the API's duration types, after which the saved
        // type is looked up again.
        var duIdx = MasterEditUiHelper.FindDurationComboIndex(_cmbDurationType, _initialDurationType);
        _cmbDurationType.SelectedIndex = duIdx >= 0 ? duIdx : 0;

        _txtDesc.Multiline = true;
        _txtDesc.Height = 56;
        _txtDesc.ScrollBars = ScrollBars.Vertical;
        _txtDesc.AcceptsReturn = true;

        // Three columns: fixed 168-pixel labels, editors that stretch, and an auto-sized column
        // for help icons.
        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 3,
            Padding = new Padding(16, 14, 16, 8)
        };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 168));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        // The shared help tooltip is released when the form closes.
        FormClosed += (_, _) => _helpTip.Dispose();

        var row = 0;
        // Puts the help icon in column 2 of the current row, or nothing when the helper returns
        // null; it reads the captured row, so it must run before row is incremented.
        void AddRowHelp(string helpKey, string title)
        {
            var icon = ProductFieldHelp.CreateIcon(helpKey, title, _helpTip);
            if (icon is not null)
                table.Controls.Add(icon, 2, row);
        }

        // Standard row: label, a control that fills its cell with a 26-pixel minimum height (not
        // applied to checkboxes or the image panel), the help icon, then the next row.
        void AddRow(string label, Control c, string helpKey)
        {
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.Controls.Add(MasterEditUiHelper.CreateFormLabel(label), 0, row);
            c.Dock = DockStyle.Fill;
            c.Margin = new Padding(0, 2, 0, 6);
            if (c.MinimumSize.Height < 26 && c is not CheckBox && c is not ProductMasterImagePanel)
                c.MinimumSize = new Size(0, 26);
            table.Controls.Add(c, 1, row);
            AddRowHelp(helpKey, label);
            row++;
        }

        // Variant for controls that keep their own height: anchored left and right instead of
        // docked to fill, with no minimum height added.
        void AddRowCheckbox(string label, Control c, string helpKey)
        {
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.Controls.Add(MasterEditUiHelper.CreateFormLabel(label), 0, row);
            c.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            c.Dock = DockStyle.None;
            c.Margin = new Padding(0, 2, 0, 6);
            table.Controls.Add(c, 1, row);
            AddRowHelp(helpKey, label);
            row++;
        }

        AddRow("Item code", _txtItemCode, "ItemCode");
        AddRow("Product name", _txtName, "ProductName");
        // The empty label places the Tanglish box under the name, and it shares the name's help
        // text.
        AddRowCheckbox("", _chkTanglish, "ProductName");
        // Description uses the anchored variant so its 56-pixel multiline height is kept.
        AddRowCheckbox("Description", _txtDesc, "Description");
        AddRow("HSN code", _txtHsn, "HsnCode");
        // The barcode row appears only when the setting allows it; otherwise _barcodeFallback is
        // what gets saved.
        if (UiBarcodeSettings.ShowFinishedProductMasterField())
            AddRow("Barcode (optional)", _txtBarcode, "Barcode");
        _cmbCategory.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
        _cmbCategory.AutoCompleteSource = AutoCompleteSource.CustomSource;
        // The async handler continues on the UI thread because of ConfigureAwait(true), which lets
        // it touch the controls after its awaits.
        _cmbCategory.SelectedIndexChanged += async (_, _) => await OnCategoryComboChangedAsync().ConfigureAwait(true);
        AddRow("Category (required)", _cmbCategory, "CategoryId");
        if (UiProductImageSettings.ShowFinishedProductMaster())
        {
            // Tells the image panel whether the saved product already has an image, based on a
            // non-blank ImagePath.
            var editHasImage = !string.IsNullOrWhiteSpace(S(root, "ImagePath"));
            _imagePanel = new ProductMasterImagePanel(_api, "finished-products", _finishedProductId, editHasImage, async: false);
            AddRowCheckbox(
                UiProductImageSettings.MultiProductImagesFeatureEnabled()
                    ? "Primary image (ERP)"
                    : "Product image",
                _imagePanel,
                "Image");
        }
        AddRow("MRP", _txtMrp, "Mrp");
        if (UiProductImageSettings.ComboPackPriceEnabled())
            AddRow("Combo pack price", _txtComboPackPrice, "ComboPackPrice");
        AddRow("SGST %", _txtSgst, "SgstPercent");
        AddRow("CGST %", _txtCgst, "CgstPercent");
        AddRow("IGST %", _txtIgst, "IgstPercent");
        GstPercentHelper.WireDerivedIgstReadOnly(_txtSgst, _txtCgst, _txtIgst);
        // GST is derived again on every keystroke in the HSN box and once more when focus leaves
        // it.
        _txtHsn.Leave += (_, _) => ApplyGstFromHsn();
        _txtHsn.TextChanged += (_, _) => ApplyGstFromHsn();
        if (_measureStockEnabled)
        {
            AddRow("Stock by", _cmbStockMeasureMode, "StockMeasureMode");
            AddRow("Special price unit", _cmbSellPriceUom, "SellPriceUom");
        }
        AddRow("Default UoM", _cmbUom, "DefaultUom");
        AddRowCheckbox("Pack weight (shipping)", MasterEditUiHelper.BuildSplitFieldRow(_txtPackWeight, _cmbPackWeightUnit, 62f), "PackWeightValue");
        // The low-stock row is built by hand because its caption is a field label that changes
        // whenever the default UoM changes.
        table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _lblLowStockCap.Padding = new Padding(0, 6, 8, 0);
        table.Controls.Add(_lblLowStockCap, 0, row);
        _txtLowStock.Dock = DockStyle.Fill;
        _txtLowStock.Margin = new Padding(0, 2, 0, 6);
        table.Controls.Add(_txtLowStock, 1, row);
        AddRowHelp("LowStockAlertLimit", "Low stock alert limit");
        row++;
        var monthDurationRow = MasterEditUiHelper.BuildSplitFieldRow(_cmbMonthNumber, _cmbDurationType, 50f);
        AddRow("Month no / Duration", monthDurationRow, "MonthNumber");

        // The checkbox appears only when the ecommerce feature is on; OnFormClosing checks the
        // same setting before writing EcommEnabled.
        if (UiProductImageSettings.EcommerceFeatureEnabled())
        {
            _chkEcommEnabled.Visible = true;
            _chkEcommEnabled.AutoSize = true;
            AddRowCheckbox("Ecommerce", _chkEcommEnabled, "EcommEnabled");
        }

        // The B2B rows appear only when the feature is on; OnFormClosing checks the same setting
        // before applying them to the JSON.
        if (UiProductImageSettings.B2bFeatureEnabled())
        {
            AddRow("B2B price", _b2b.Price, "B2bPrice");
            AddRow("B2B special price", _b2b.SpMaster, "B2bSpMasterId");
            AddRowCheckbox("B2B", _b2b.Enabled, "B2bEnabled");
        }

        var specialPriceGroup = new GroupBox
        {
            Text = "Dynamic special prices",
            Dock = DockStyle.Top,
            AutoSize = true,
            Padding = new Padding(12, 8, 12, 10),
            Margin = new Padding(16, 4, 16, 12)
        };
        specialPriceGroup.Controls.Add(_spPanel);

        // Stacks the field table, the dynamic fields panel and the special-price group in
        // auto-size rows.
        var contentHost = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(0),
            Margin = new Padding(0)
        };
        contentHost.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        contentHost.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        contentHost.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        contentHost.Controls.Add(table, 0, 0);
        contentHost.Controls.Add(_dynFields, 0, 1);
        contentHost.Controls.Add(ProductFieldHelp.WithIcon(specialPriceGroup, "SpecialPrices", "Dynamic special prices", _helpTip), 0, 2);

        // A 48-pixel fourth row holding an empty panel ends the scrollable content.
        var btnPanel = new Panel { Height = 48, Dock = DockStyle.Top, Margin = new Padding(0) };
        contentHost.RowCount = 4;
        contentHost.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        contentHost.Controls.Add(btnPanel, 0, 3);

        var scrollHost = DialogChromeHelper.CreateScrollHost(contentHost, 72);

        // DialogResult.None keeps the button from closing the form on its own, so the Click
        // handler can check the dynamic fields first.
        var ok = new Button { Text = "Save", DialogResult = DialogResult.None };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };

        // The story and gallery buttons start hidden; UpdateDetailButtons shows them for saved
        // products when their features are on.
        var btnStory = new Button
        {
            Text = "Product story…",
            Visible = false
        };
        btnStory.Click += (_, _) => ProductStoryEditDialog.ShowEditor(this, _api, "finished", _finishedProductId);

        var btnImages = new Button
        {
            Text = "Storefront gallery…",
            Visible = false
        };
        btnImages.Click += (_, _) =>
        {
            // The caption is the trimmed name alone when there is no item code; otherwise it is
            // the item code, a dash and the name.
            var caption = string.IsNullOrWhiteSpace(_txtItemCode.Text)
                ? _txtName.Text.Trim()
                : $"{_txtItemCode.Text.Trim()} — {_txtName.Text.Trim()}";
            using var g = new Forms.EcommProductImagesForm(_api, "finished", _finishedProductId, caption);
            g.ShowDialog(this);
        };

        // Dynamic field errors are shown and the dialog stays open; only when they pass is OK set,
        // which hands the remaining validation to OnFormClosing.
        ok.Click += (_, _) =>
        {
            try
            {
                _dynFields.CollectValues();
            }
            catch (DynamicFieldValidationException dex)
            {
                MessageBox.Show(this, dex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            DialogResult = DialogResult.OK;
            // Mono runs OnFormClosing inside the DialogResult setter of a modal form and, when a
            // check cancels it, resets the result to None; a Close() after that would close the
            // dialog as Cancel, so it only follows a result that still stands.
            if (DialogResult == DialogResult.OK)
                Close();
        };

        var footer = DialogChromeHelper.BuildStandardFooter(ok, cancel, btnImages, btnStory);
        Controls.Add(scrollHost);
        Controls.Add(footer);
        AcceptButton = ok;
        CancelButton = cancel;
        // Called once with the flags known now, and again in OnShownAsync after the flags are
        // refreshed.
        UpdateDetailButtons();
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        Shown += OnShownAsync;
        // Ends the constructor; the local functions below run only when they are called.
        return;

        // Both detail buttons need an existing product, since they open editors for its id.
        void UpdateDetailButtons()
        {
            btnStory.Visible = _finishedProductId > 0 && UiProductImageSettings.ProductStoryFeatureEnabled();
            btnImages.Visible = _finishedProductId > 0 && UiProductImageSettings.MultiProductImagesFeatureEnabled();
        }

        // Steps run one after another: flags are refreshed before the buttons update, the HSN map
        // loads before GST is applied, and categories load before the saved category is selected.
        // The busy state ends in finally even when a load throws.
        async void OnShownAsync(object? sender, EventArgs e)
        {
            FormBusy.Enter(this, "Loading…", true);
            try
            {
                await UiProductImageSettings.RefreshFeatureFlagsAsync(_api).ConfigureAwait(true);
                UpdateDetailButtons();
                _hsnRates = await HsnGstRateListHelper.LoadActiveMapAsync(_api).ConfigureAwait(true);
                ApplyGstFromHsn();

                await LoadCategoriesAsync().ConfigureAwait(true);
                ApplyInitialCategory(root);
                await LoadDurationTypesAsync().ConfigureAwait(true);
                ApplyInitialMonthNumberSelection();
                await LoadSpecialPriceBoxesAsync().ConfigureAwait(true);
                if (_imagePanel is not null && _finishedProductId > 0)
                    await _imagePanel.LoadPreviewAsync().ConfigureAwait(true);
                await _dynFields.LoadAsync(_finishedProductId).ConfigureAwait(true);
                // The scroll extent is refreshed after the dynamic fields load, since they change
                // the height of the content.
                DialogChromeHelper.RefreshScrollExtent(_dynFields);
            }
            finally
            {
                FormBusy.Exit(this);
            }
        }
    }

    /// <summary>
    /// Asks the helper to resolve GST from the HSN code and the current percent values; when it
    /// returns false, the three boxes are left unchanged.
    /// </summary>
    private void ApplyGstFromHsn()
    {
        if (!HsnGstRateListHelper.TryResolve(
                _hsnRates,
                _txtHsn.Text,
                _txtSgst.Text,
                _txtCgst.Text,
                _txtIgst.Text,
                out var sgst,
                out var cgst,
                out var igst))
            return;

        _txtSgst.Text = sgst;
        _txtCgst.Text = cgst;
        _txtIgst.Text = igst;
    }

    /// <summary>
    /// Selects the saved month again, or the blank entry when the saved text is not one of 1..12.
    /// </summary>
    private void ApplyInitialMonthNumberSelection()
    {
        var idx = _cmbMonthNumber.FindStringExact(_initialMonthUi);
        _cmbMonthNumber.SelectedIndex = idx >= 0 ? idx : 0;
    }

    /// <summary>
    /// Combo item for a category; Id -1 marks the "+ Add category" entry, which never reaches the
    /// saved JSON because OnFormClosing rejects ids of zero or less.
    /// </summary>
    private sealed class CategoryPick
    {
        public long Id { get; init; }
        public string Code { get; init; } = "";
        public string Name { get; init; } = "";

        /// <summary>
        /// Code "C01" with name "Soap" shows "C01 — Soap"; a blank code shows only the name.
        /// </summary>
        public override string ToString()
            => string.IsNullOrWhiteSpace(Code) ? Name : $"{Code} — {Name}";
    }

    /// <summary>
    /// Fetches the first page of up to 500 categories and rebuilds both the combo and _categories.
    /// The add entry goes in first, only for users with write permission on CATEGORY, and the
    /// clearing is fenced by _ignoreCategoryChange so no change event runs. On a failed call, the
    /// combo holds only that entry and autocomplete is empty.
    /// </summary>
    private async Task LoadCategoriesAsync()
    {
        // The session token is set before each call.
        _api.SetBearerToken(SessionContext.BearerToken);
        var r = await _api.GetAsync(
            "/masters/categories",
            query: new Dictionary<string, string>
            {
                ["pageSize"] = "500",
                ["page"] = "1"
            }).ConfigureAwait(true);

        _categories.Clear();
        var source = new AutoCompleteStringCollection();
        _ignoreCategoryChange = true;
        try
        {
            _cmbCategory.Items.Clear();
            if (ScreenPermissionHelper.GetPermission("CATEGORY").CanWrite)
                _cmbCategory.Items.Add(new CategoryPick { Id = -1, Name = "+ Add category" });
        }
        finally
        {
            _ignoreCategoryChange = false;
        }

        if (!r.Success || r.Data is null || !r.Data.Value.TryGetProperty("items", out var items)
            || items.ValueKind != JsonValueKind.Array)
        {
            _cmbCategory.AutoCompleteCustomSource = source;
            return;
        }

        foreach (var el in items.EnumerateArray())
        {
            // Only an explicit JSON false skips a category; a missing IsActive counts as active.
            if (el.TryGetProperty("IsActive", out var act) && act.ValueKind == JsonValueKind.False)
                continue;
            // Entries without a positive integer CategoryId are skipped.
            var id = el.TryGetProperty("CategoryId", out var li) && li.TryGetInt64(out var v) ? v : 0L;
            if (id <= 0)
                continue;
            var code = el.TryGetProperty("CategoryCode", out var lc) && lc.ValueKind == JsonValueKind.String
                ? lc.GetString()?.Trim() ?? ""
                : "";
            var name = el.TryGetProperty("CategoryName", out var cn) && cn.ValueKind == JsonValueKind.String
                ? cn.GetString()?.Trim() ?? ""
                : "";
            var pick = new CategoryPick { Id = id, Code = code, Name = name };
            _categories.Add(pick);
            _cmbCategory.Items.Add(pick);
            // Autocomplete offers the display text, the code alone and the name alone, so typing
            // any of them suggests the category.
            source.Add(pick.ToString());
            if (!string.IsNullOrWhiteSpace(code))
                source.Add(code);
            if (!string.IsNullOrWhiteSpace(name))
                source.Add(name);
        }

        _cmbCategory.AutoCompleteCustomSource = source;
    }

    /// <summary>
    /// A real category becomes _lastCategory. The add entry restores the previous pick, runs the
    /// quick-add flow and, when a new id comes back, reloads the categories and selects it; any
    /// other id is ignored.
    /// </summary>
    private async Task OnCategoryComboChangedAsync()
    {
        if (_ignoreCategoryChange || _cmbCategory.SelectedItem is not CategoryPick pick)
            return;

        if (pick.Id > 0)
        {
            _lastCategory = pick;
            return;
        }

        if (pick.Id != -1)
            return;

        // The guard stays set across the awaits, so the restore and reload selections do not
        // re-enter this handler.
        _ignoreCategoryChange = true;
        try
        {
            // Restoring first means the add entry does not stay selected if the quick add is
            // cancelled.
            if (_lastCategory is null)
                _cmbCategory.SelectedIndex = -1;
            else
                _cmbCategory.SelectedItem = _lastCategory;

            var newId = await MasterQuickAddHelper.AddCategoryAsync(this, _api).ConfigureAwait(true);
            // Zero or a negative id means nothing was added, and the restored selection stays.
            if (newId <= 0)
                return;
            await LoadCategoriesAsync().ConfigureAwait(true);
            // The new category is not found when the reload leaves it out, for example when it
            // falls outside the first 500 or is inactive; the restored selection then stays.
            var added = _categories.FirstOrDefault(x => x.Id == newId);
            if (added is not null)
            {
                _cmbCategory.SelectedItem = added;
                _lastCategory = added;
            }
        }
        finally
        {
            _ignoreCategoryChange = false;
        }
    }

    /// <summary>
    /// Selects the saved CategoryId, read as a JSON number or a numeric string; zero, a missing id
    /// or an id not in the loaded list leaves the combo unselected.
    /// </summary>
    private void ApplyInitialCategory(JsonElement root)
    {
        long want = 0;
        if (root.TryGetProperty("CategoryId", out var cid) && cid.ValueKind == JsonValueKind.Number && cid.TryGetInt64(out var v))
            want = v;
        else if (root.TryGetProperty("CategoryId", out cid) && cid.ValueKind == JsonValueKind.String && long.TryParse(cid.GetString(), out var v2))
            want = v2;
        if (want <= 0)
            return;
        var match = _categories.FirstOrDefault(x => x.Id == want);
        if (match is not null)
            _cmbCategory.SelectedItem = match;
    }

    /// <summary>
    /// Prefers the selected item. Otherwise it matches the typed text case-insensitively against
    /// display text, code, name or a name prefix and returns the first category in list order, so
    /// typing "so" picks the first category whose name starts with "So".
    /// </summary>
    private CategoryPick? ResolveCategoryFromUi()
    {
        if (_cmbCategory.SelectedItem is CategoryPick sel)
            return sel;
        var text = _cmbCategory.Text.Trim();
        // Blank text yields null, which OnFormClosing reports as a missing category.
        if (text.Length == 0)
            return null;
        return _categories.FirstOrDefault(x =>
            string.Equals(x.ToString(), text, StringComparison.OrdinalIgnoreCase)
            || string.Equals(x.Code, text, StringComparison.OrdinalIgnoreCase)
            || string.Equals(x.Name, text, StringComparison.OrdinalIgnoreCase)
            || x.Name.StartsWith(text, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Validation runs only for an OK close; a Cancel goes straight to the base. The first failing
    /// rule throws, its message is shown, and e.Cancel keeps the dialog open.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (DialogResult == DialogResult.OK)
        {
            try
            {
                var (nameTa, nameEn, checkbox) = TanglishTextBoxBinder.ResolveSavedNames(_txtName, _chkTanglish);
                var name = nameTa;
                var thanglish = nameEn;
                if (name.Trim().Length == 0)
                    throw new InvalidOperationException("Product name is required.");
                // The UoM comes from the selected item, so text that is not in the list does not
                // count.
                var uom = _cmbUom.SelectedItem?.ToString()?.Trim() ?? "";
                if (uom.Length == 0)
                    throw new InvalidOperationException("Select a default UoM.");

                var cat = ResolveCategoryFromUi();
                if (cat is null || cat.Id <= 0)
                    throw new InvalidOperationException("Please select a category from Category Master.");

                // Thousands commas are stripped before parsing, so "1,250" becomes "1250".
                var lowRaw = _txtLowStock.Text.Trim().Replace(",", "");
                if (lowRaw.Length > 0)
                    LowStockLimitInputHelper.ValidateOptionalLimit(uom, lowRaw);

                JsonNode? lowNode = null;
                if (lowRaw.Length > 0)
                {
                    // Tries invariant first, then the current culture, as for MRP, pack weight and
                    // combo price.
                    if (!decimal.TryParse(lowRaw, System.Globalization.NumberStyles.Any,
                            System.Globalization.CultureInfo.InvariantCulture, out var lowDec)
                        && !decimal.TryParse(lowRaw, System.Globalization.NumberStyles.Any,
                            System.Globalization.CultureInfo.CurrentCulture, out lowDec))
                        throw new InvalidOperationException("Low stock alert limit must be a valid number.");
                    // Stored as a JSON number node, so the payload carries 1250 rather than
                    // "1250".
                    lowNode = lowDec;
                }

                // MRP is required: blank text fails both parses and raises the message.
                // NumberStyles.Any also accepts a sign, a currency symbol and an exponent.
                var mrpRaw = _txtMrp.Text.Trim().Replace(",", "");
                if (!decimal.TryParse(mrpRaw, System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out var mrp)
                    && !decimal.TryParse(mrpRaw, System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.CurrentCulture, out mrp))
                    throw new InvalidOperationException("Enter a valid MRP.");

                // When the barcode row is hidden, the value from the initial JSON is written back.
                var barcodeSave = UiBarcodeSettings.ShowFinishedProductMasterField()
                    ? _txtBarcode.Text.Trim()
                    : _barcodeFallback;

                var packWeightRaw = _txtPackWeight.Text.Trim().Replace(",", "");
                JsonNode? packWeightNode = null;
                string? packWeightUnit = null;
                // A blank pack weight saves a null value and unit; a given weight must be above
                // zero and takes the selected unit, GM by default.
                if (packWeightRaw.Length > 0)
                {
                    if (!decimal.TryParse(packWeightRaw, System.Globalization.NumberStyles.Any,
                            System.Globalization.CultureInfo.InvariantCulture, out var pw)
                        && !decimal.TryParse(packWeightRaw, System.Globalization.NumberStyles.Any,
                            System.Globalization.CultureInfo.CurrentCulture, out pw))
                        throw new InvalidOperationException("Enter a valid pack weight, or leave it blank.");
                    if (pw <= 0)
                        throw new InvalidOperationException("Pack weight must be greater than zero.");
                    packWeightNode = pw;
                    packWeightUnit = _cmbPackWeightUnit.SelectedItem?.ToString() ?? "GM";
                }

                // Keys match those read in the constructor. Barcode, PackWeightValue,
                // PackWeightUnit, LowStockAlertLimit and MonthNumber may be JSON null, and the GST
                // percents go out as trimmed text rather than numbers.
                var obj = new JsonObject
                {
                    ["ItemCode"] = _txtItemCode.Text.Trim(),
                    ["ProductName"] = name.Trim(),
                    ["Thanglish"] = thanglish.Trim(),
                    ["Description"] = _txtDesc.Text.Trim(),
                    ["HsnCode"] = _txtHsn.Text.Trim(),
                    ["Barcode"] = string.IsNullOrWhiteSpace(barcodeSave) ? null : barcodeSave,
                    ["Mrp"] = mrp,
                    ["SgstPercent"] = _txtSgst.Text.Trim(),
                    ["CgstPercent"] = _txtCgst.Text.Trim(),
                    ["IgstPercent"] = _txtIgst.Text.Trim(),
                    ["DefaultUom"] = uom,
                    ["PackWeightValue"] = packWeightNode,
                    ["PackWeightUnit"] = packWeightUnit,
                    ["LowStockAlertLimit"] = lowNode,
                    ["CategoryId"] = cat.Id,
                    ["MonthNumber"] = ParseMonthNumber(_cmbMonthNumber.SelectedItem?.ToString()),
                    ["DurationType"] = _cmbDurationType.SelectedItem?.ToString() ?? "",
                    ["IsActive"] = _chkActive.Checked
                };
                if (_measureStockEnabled)
                {
                    obj["StockMeasureMode"] = SelectedMeasureMode();
                    // Falls back to PCS when no sell unit is selected.
                    obj["SellPriceUom"] = _cmbSellPriceUom.SelectedItem?.ToString() ?? "PCS";
                }
                else
                {
                    obj["StockMeasureMode"] = "COUNT";
                    obj["SellPriceUom"] = null;
                }
                if (UiProductImageSettings.EcommerceFeatureEnabled())
                {
                    obj["EcommEnabled"] = _chkEcommEnabled.Checked;
                }
                if (UiProductImageSettings.B2bFeatureEnabled())
                {
                    _b2b.Apply(obj);
                }
                // Combo price: blank sends null; otherwise the value must parse and be zero or
                // more.
                if (UiProductImageSettings.ComboPackPriceEnabled())
                {
                    var comboRaw = _txtComboPackPrice.Text.Trim().Replace(",", "");
                    if (comboRaw.Length == 0)
                        obj["ComboPackPrice"] = null;
                    else
                    {
                        if (!decimal.TryParse(comboRaw, System.Globalization.NumberStyles.Any,
                                System.Globalization.CultureInfo.InvariantCulture, out var cp)
                            && !decimal.TryParse(comboRaw, System.Globalization.NumberStyles.Any,
                                System.Globalization.CultureInfo.CurrentCulture, out cp))
                            throw new InvalidOperationException("Enter a valid combo pack price, or leave it blank.");
                        if (cp < 0m)
                            throw new InvalidOperationException("Combo pack price cannot be negative.");
                        obj["ComboPackPrice"] = cp;
                    }
                }

                ProductJson = obj.ToJsonString(new JsonSerializerOptions { WriteIndented = true });

                var apl = new List<(long, decimal)>();
                foreach (var kv in _spAmountBoxes)
                {
                    var t = kv.Value.Text.Trim();
                    if (t.Length == 0)
                        continue;
                    // Unlike the other fields, a bad amount here raises no message; that entry is
                    // simply left out.
                    if (!decimal.TryParse(t, System.Globalization.NumberStyles.Any,
                            System.Globalization.CultureInfo.InvariantCulture, out var a)
                        && !decimal.TryParse(t, System.Globalization.NumberStyles.Any,
                            System.Globalization.CultureInfo.CurrentCulture, out a))
                        continue;
                    apl.Add((kv.Key, a));
                }

                SpecialPrices = apl;
                // Null when no ecommerce box is checked, which the panel's note ties to showing
                // MRP instead.
                EcommSpMasterId = ReadSelectedEcommSpMasterId();
            }
            catch (Exception ex)
            {
                // Any exception, not only the validation messages above, is shown and cancels the
                // close.
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                e.Cancel = true;
            }
        }

        // The base runs after validation, so FormClosing handlers see the final value of Cancel.
        base.OnFormClosing(e);
    }

    /// <summary>
    /// Loads up to 500 special-price masters and fills the B2B master choices when B2B is on. For
    /// an existing product it also reads the saved amounts and the ecommerce price, then rebuilds
    /// one row per active, named master. A failed master call returns early and leaves the panel as
    /// it was.
    /// </summary>
    private async Task LoadSpecialPriceBoxesAsync()
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        var before = await _api.GetAsync(
            "/masters/finished-products-sp-master",
            query: new Dictionary<string, string>
            {
                ["pageSize"] = "500",
                ["page"] = "1"
            }).ConfigureAwait(true);

        if (!before.Success || before.Data is null || !before.Data.Value.TryGetProperty("items", out var items)
            || items.ValueKind != JsonValueKind.Array)
            return;

        if (UiProductImageSettings.B2bFeatureEnabled())
        {
            var options = new List<(long Id, string Name)>();
            foreach (var el in items.EnumerateArray())
            {
                var id = el.TryGetProperty("FinishedProductsSpMasterId", out var idEl) ? JsonNumberId(idEl) : 0L;
                var name = el.TryGetProperty("SpName", out var nameEl) ? (nameEl.GetString() ?? "") : "";
                var active = el.TryGetProperty("IsActive", out var activeEl) && JsonTruthy(activeEl);
                if (id > 0 && active && !string.IsNullOrWhiteSpace(name))
                    options.Add((id, name));
            }

            _b2b.PopulateMasters(options);
        }

        var existing = new Dictionary<long, string>();
        var ecommSpIds = new HashSet<long>();
        // New products have no saved prices, so the second call is skipped.
        if (_finishedProductId > 0)
        {
            var ex = await _api.GetAsync(
                "/pricing/product-special-prices",
                query: new Dictionary<string, string>
                {
                    ["finishedProductId"] = _finishedProductId.ToString(System.Globalization.CultureInfo.InvariantCulture)
                }).ConfigureAwait(true);

            if (ex.Success && ex.Data is not null)
            {
                // The ecommerce id is read from either the camelCase or the PascalCase key.
                if (ex.Data.Value.TryGetProperty("ecommSpMasterId", out var ecommEl) || ex.Data.Value.TryGetProperty("EcommSpMasterId", out ecommEl))
                {
                    var ecommId = JsonNumberId(ecommEl);
                    if (ecommId > 0)
                        ecommSpIds.Add(ecommId);
                }
                if (ex.Data.Value.TryGetProperty("items", out var ei) && ei.ValueKind == JsonValueKind.Array)
                {
                    foreach (var r in ei.EnumerateArray())
                    {
                        var spId = r.TryGetProperty("FinishedProductsSpMasterId", out var sid) ? JsonNumberId(sid) : 0L;
                        var amount = r.TryGetProperty("Amount", out var am) ? JsonText(am) : "";
                        // Amounts keep their JSON text, so 125.50 stays "125.50"; only entries
                        // with a positive id and non-empty text are kept.
                        if (spId > 0 && amount.Length > 0)
                            existing[spId] = amount;
                        // Ids flagged IsEcommPrice are added next to the top-level ecommerce id.
                        if (spId > 0 && r.TryGetProperty("IsEcommPrice", out var ec) && JsonTruthy(ec))
                            ecommSpIds.Add(spId);
                    }
                }
            }
        }

        // Old rows are removed and both dictionaries reset before the rebuild, with the sync flag
        // held for the whole rebuild.
        _spPanel.Controls.Clear();
        _spAmountBoxes.Clear();
        _spEcommChecks.Clear();
        _spEcommSyncing = true;
        try
        {
            if (UiProductImageSettings.EcommerceFeatureEnabled())
            {
                var note = new Label
                {
                    Text = "Check one special price to show it on the ecommerce product card. If none is checked, MRP is used.",
                    AutoSize = true,
                    MaximumSize = new Size(640, 0),
                    Margin = new Padding(0, 0, 0, 8)
                };
                _spPanel.Controls.Add(note);
            }

            // Inactive or unnamed masters are skipped, the same as for the B2B list.
            foreach (var el in items.EnumerateArray())
            {
                var id = el.TryGetProperty("FinishedProductsSpMasterId", out var idEl) ? JsonNumberId(idEl) : 0L;
                var name = el.TryGetProperty("SpName", out var nameEl) ? (nameEl.GetString() ?? "") : "";
                var active = el.TryGetProperty("IsActive", out var activeEl) && JsonTruthy(activeEl);
                if (id <= 0)
                    continue;
                if (!active || string.IsNullOrWhiteSpace(name))
                    continue;

                var row = new FlowLayoutPanel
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
                // Prefilled with the saved amount for this master, or left blank.
                var tb = new TextBox
                {
                    Width = 160,
                    Text = existing.TryGetValue(id, out var e0) ? e0 : ""
                };
                row.Controls.Add(lbl);
                row.Controls.Add(tb);
                if (UiProductImageSettings.EcommerceFeatureEnabled())
                {
                    // Each box starts checked when its id is in the ecommerce set.
                    var chk = new CheckBox
                    {
                        Text = "Ecommerce",
                        AutoSize = true,
                        Checked = ecommSpIds.Contains(id),
                        Padding = new Padding(8, 8, 0, 0)
                    };
                    chk.CheckedChanged += OnEcommSpCheckedChanged;
                    row.Controls.Add(chk);
                    _spEcommChecks[id] = chk;
                }
                _spPanel.Controls.Add(row);
                _spAmountBoxes[id] = tb;
            }
        }
        finally
        {
            _spEcommSyncing = false;
        }

        // The group box is given a fixed height: the panel's larger measured height plus 40, at
        // least 60; a panel that prefers 200 pixels gives 240.
        if (_spPanel.Parent is GroupBox gb)
        {
            _spPanel.PerformLayout();
            var inner = Math.Max(_spPanel.PreferredSize.Height, _spPanel.Height);
            gb.AutoSize = false;
            gb.Height = Math.Max(60, inner + 40);
        }

        // The scroll host's extent is refreshed after the rows change.
        DialogChromeHelper.RefreshScrollExtent(_spPanel);
    }

    /// <summary>
    /// Keeps at most one ecommerce box checked: when the user checks one, every other box is
    /// unchecked under the sync flag, so those unchecks do not re-enter. Unchecking a box does
    /// nothing, which can leave none checked.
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
                if (chk is null || chk.IsDisposed || ReferenceEquals(chk, changed))
                    continue;
                chk.Checked = false;
            }
        }
        catch
        {
            // Keep save flow alive if a control was disposed during save.
        }
        finally
        {
            _spEcommSyncing = false;
        }
    }

    /// <summary>
    /// Returns the key of the first checked box in the dictionary's enumeration order, or null.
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
    /// Accepts an integral number or a numeric string; anything else, such as 12.5 or "abc", gives
    /// 0, which callers treat as no id.
    /// </summary>
    private static long JsonNumberId(JsonElement el)
    {
        if (el.ValueKind == JsonValueKind.Number && el.TryGetInt64(out var v))
            return v;
        if (el.ValueKind == JsonValueKind.String && long.TryParse(el.GetString(), out var s))
            return s;
        return 0L;
    }

    /// <summary>
    /// Turns a value into amount-box text: strings as they are, numbers by their raw JSON text,
    /// booleans as 1 or 0, and other kinds as empty.
    /// </summary>
    private static string JsonText(JsonElement el)
        => el.ValueKind switch
        {
            JsonValueKind.String => el.GetString() ?? "",
            JsonValueKind.Number => el.GetRawText(),
            JsonValueKind.True => "1",
            JsonValueKind.False => "0",
            _ => ""
        };

    /// <summary>
    /// True for JSON true, a non-zero integer, or the trimmed strings 1, true, True, yes or YES;
    /// everything else is false, including 1.5, because it does not read as an Int64.
    /// </summary>
    private static bool JsonTruthy(JsonElement el)
    {
        if (el.ValueKind == JsonValueKind.True)
            return true;
        if (el.ValueKind == JsonValueKind.False || el.ValueKind == JsonValueKind.Null)
            return false;
        if (el.ValueKind == JsonValueKind.Number && el.TryGetInt64(out var v))
            return v != 0;
        if (el.ValueKind == JsonValueKind.String)
        {
            var s = (el.GetString() ?? "").Trim();
            return s == "1" || s == "true" || s == "True" || s == "yes" || s == "YES";
        }
        return false;
    }

    /// <summary>
    /// Replaces the built-in Days/Month/Year list with active duration types from the API, drops
    /// case-insensitive duplicates and selects the saved type again. If the call fails, returns no
    /// usable items or throws, the built-in list and its selection stay.
    /// </summary>
    private async Task LoadDurationTypesAsync()
    {
        try
        {
            _api.SetBearerToken(SessionContext.BearerToken);
            var r = await _api.GetAsync(
                "/masters/duration-types",
                query: new Dictionary<string, string>
                {
                    ["pageSize"] = "200",
                    ["page"] = "1"
                }).ConfigureAwait(true);

            if (!r.Success || r.Data is null || !r.Data.Value.TryGetProperty("items", out var items)
                || items.ValueKind != JsonValueKind.Array)
                return;

            var names = new List<string>();
            foreach (var el in items.EnumerateArray())
            {
                // Active means JSON true or a non-zero number; an entry without IsActive is
                // skipped.
                if (!el.TryGetProperty("IsActive", out var act)
                    || !(act.ValueKind == JsonValueKind.True || (act.ValueKind == JsonValueKind.Number && act.GetInt32() != 0)))
                    continue;
                var n = el.TryGetProperty("TypeName", out var tn) ? (tn.GetString() ?? "").Trim() : "";
                if (n.Length != 0)
                    names.Add(n);
            }

            if (names.Count == 0)
                return;

            _cmbDurationType.Items.Clear();
            foreach (var n in names.Distinct(StringComparer.OrdinalIgnoreCase))
                _cmbDurationType.Items.Add(n);

            if (_cmbDurationType.Items.Count == 0)
                return;

            var idx = MasterEditUiHelper.FindDurationComboIndex(_cmbDurationType, _initialDurationType);
            _cmbDurationType.SelectedIndex = idx >= 0 ? idx : 0;
        }
        catch
        {
            // keep defaults
        }
    }

    /// <summary>
    /// Reads a property as text: missing or null gives "", strings give their value, and other
    /// kinds give their raw JSON, so 18 becomes "18" and true becomes "true".
    /// </summary>
    private static string S(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var el) || el.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
            return "";
        return el.ValueKind == JsonValueKind.String ? el.GetString() ?? "" : el.GetRawText();
    }

    /// <summary>
    /// Maps the combo index to a mode code; no selection (-1) counts as COUNT.
    /// </summary>
    private string SelectedMeasureMode() => _cmbStockMeasureMode.SelectedIndex switch
    {
        1 => "WEIGHT",
        2 => "VOLUME",
        _ => "COUNT"
    };

    /// <summary>
    /// Refills the sell-price units for a mode and picks the saved unit if it belongs to the mode,
    /// otherwise the mode's default (KG, L or PCS). With forceDefaults, or for WEIGHT and VOLUME at
    /// load, it also sets the default UoM to the stock unit (GM, ML or PCS) and adds that unit to
    /// the list if it is missing. Loading WEIGHT with a saved "gm" selects GM for both.
    /// </summary>
    private void RefreshMeasureUoms(string mode, string savedSellUom, bool forceDefaults)
    {
        mode = NormalizeMeasureMode(mode);
        var stockUom = mode == "WEIGHT" ? "GM" : mode == "VOLUME" ? "ML" : "PCS";
        var defaultSellUom = mode == "WEIGHT" ? "KG" : mode == "VOLUME" ? "L" : "PCS";
        var options = mode == "WEIGHT" ? new[] { "GM", "KG" } : mode == "VOLUME" ? new[] { "ML", "L" } : new[] { "PCS" };

        _cmbSellPriceUom.Items.Clear();
        _cmbSellPriceUom.Items.AddRange(options);
        var sellUom = forceDefaults ? defaultSellUom : (savedSellUom ?? "").Trim().ToUpperInvariant();
        _cmbSellPriceUom.SelectedItem = options.Contains(sellUom, StringComparer.OrdinalIgnoreCase)
            ? options.First(x => x.Equals(sellUom, StringComparison.OrdinalIgnoreCase))
            : defaultSellUom;

        // At load, a COUNT product keeps its saved default UoM instead of being forced to PCS.
        if (!forceDefaults && mode == "COUNT")
            return;
        if (!_cmbUom.Items.Cast<object>().Any(x => string.Equals(x?.ToString(), stockUom, StringComparison.OrdinalIgnoreCase)))
            _cmbUom.Items.Add(stockUom);
        _cmbUom.SelectedItem = _cmbUom.Items.Cast<object>()
            .First(x => string.Equals(x?.ToString(), stockUom, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Folds aliases into WEIGHT, VOLUME or COUNT; blank or unknown text gives COUNT.
    /// </summary>
    private static string NormalizeMeasureMode(string? mode)
    {
        var u = (mode ?? "").Trim().ToUpperInvariant();
        if (u is "WEIGHT" or "GM" or "KG" or "MASS") return "WEIGHT";
        if (u is "VOLUME" or "LIQUID" or "ML" or "L") return "VOLUME";
        return "COUNT";
    }

    /// <summary>
    /// Reads a yes/no bootstrap setting and strips any quotes around it, so a quoted Yes reads as
    /// true; missing settings, a missing key or an unrecognised value gives fallback.
    /// </summary>
    private static bool ReadBootstrapBool(string key, bool fallback)
    {
        var settings = SessionContext.Bootstrap?.Settings;
        if (settings is null || !settings.TryGetValue(key, out var raw))
            return fallback;
        var v = (raw ?? "").Trim().Trim('"');
        if (v.Equals("true", StringComparison.OrdinalIgnoreCase) || v == "1" || v.Equals("yes", StringComparison.OrdinalIgnoreCase))
            return true;
        if (v.Equals("false", StringComparison.OrdinalIgnoreCase) || v == "0" || v.Equals("no", StringComparison.OrdinalIgnoreCase))
            return false;
        return fallback;
    }

    /// <summary>
    /// Reads a boolean leniently: JSON booleans as they are, numbers by whether they are non-zero,
    /// and strings by true/yes/y/on/1 or false/no/n/off/0 ignoring case, else by numeric parse.
    /// Missing, blank, null or unrecognised values return def, and "0.0" parses to 0 and gives
    /// false.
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
            // Fractions such as 0.5 fail the Int64 read and are tested as decimals instead.
            if (el.TryGetInt64(out var intV))
                return intV != 0;
            if (el.TryGetDecimal(out var dec))
                return dec != 0m;
            return def;
        }
        if (el.ValueKind == JsonValueKind.String)
        {
            var s = (el.GetString() ?? "").Trim();
            if (s.Length == 0)
                return def;
            if (s.Equals("true", StringComparison.OrdinalIgnoreCase)
                || s.Equals("yes", StringComparison.OrdinalIgnoreCase)
                || s.Equals("y", StringComparison.OrdinalIgnoreCase)
                || s.Equals("on", StringComparison.OrdinalIgnoreCase)
                || s == "1")
                return true;
            if (s.Equals("false", StringComparison.OrdinalIgnoreCase)
                || s.Equals("no", StringComparison.OrdinalIgnoreCase)
                || s.Equals("n", StringComparison.OrdinalIgnoreCase)
                || s.Equals("off", StringComparison.OrdinalIgnoreCase)
                || s == "0")
                return false;
            if (decimal.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var invD)
                || decimal.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out invD))
                return invD != 0m;
        }
        return def;
    }

    /// <summary>
    /// Only 1 to 12 are kept; the blank entry or any other text yields null, which is saved as JSON
    /// null.
    /// </summary>
    private static int? ParseMonthNumber(string? text)
    {
        if (int.TryParse((text ?? "").Trim(), out var n) && n >= 1 && n <= 12)
            return n;
        return null;
    }

    /// <summary>
    /// The caption names the selected default UoM, as in "(qty in KG)", or says "selected UoM" when
    /// none is chosen.
    /// </summary>
    private void UpdateLowStockCaption()
    {
        _lblLowStockCap.Text = $"Low stock alert limit (qty in {_cmbUom.SelectedItem?.ToString() ?? "selected UoM"})";
    }
}
