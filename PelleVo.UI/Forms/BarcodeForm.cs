/*
 * Builds a barcode sticker editor window. On load it fetches the active BARCODE sticker templates,
 * then a merged and sorted product list, and fills the editor fields from whichever product is
 * picked. A preview is kept in step with the fields: a classic bitmap row in a PictureBox, or
 * template HTML shown in WebView2. _suppressPreview silences the field-change handlers while code
 * fills many fields at once, and _activeTemplateId, copied from the template combo by
 * SyncTemplateFromCombo, picks the classic or template path for preview, print and PDF. Print and
 * PDF export reserve quota for rows × labels-per-row stickers, capped at 999, before rendering,
 * and use the classic layout when template HTML comes back empty.
 */
using System.Collections.Generic;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>
/// Product barcode sticker generator. Picks a product (FP or PR), pre-fills a barcode from its
/// stored value, lets the user tweak shop / unit / UOM / MRP / packed / expiry / item-code,
/// and either previews or sends stickers to the printer configured in Master Control → Print & Barcode.
/// </summary>
public sealed class BarcodeForm : Form
{
    /// <summary>
    /// Shared API client. The bearer token from SessionContext is set on it before the template and
    /// product list requests.
    /// </summary>
    private readonly DorreViaApiClient _api;
    /// <summary>
    /// Products from both lists merged into one, rebuilt on every load; the same objects are the
    /// items of _cmbProduct.
    /// </summary>
    private readonly List<ProductPickItem> _products = [];
    /// <summary>
    /// Holds the schema-driven extra sticker fields. Its values feed the template field merge and
    /// can override unit value and UOM through a "size" or "dyn_size" entry.
    /// </summary>
    private readonly StickerDynFieldsHost _dynFields;
    /// <summary>
    /// Loaded for each selected product and reset to an empty case-insensitive map when the product
    /// is cleared; passed into every template field merge.
    /// </summary>
    private Dictionary<string, string> _specialPrices = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// While true, OnFieldChanged and the template combo handler skip their refresh, so a bulk
    /// programmatic fill produces no burst of preview requests.
    /// </summary>
    private bool _suppressPreview;
    /// <summary>
    /// Zero means the classic layout; any positive value is the sticker template id used for
    /// preview, print and PDF.
    /// </summary>
    private long _activeTemplateId;
    /// <summary>
    /// Raised on every forced template preview request; a fetched result is shown only if no newer
    /// request has started since.
    /// </summary>
    private int _previewSeq;

    private readonly ComboBox _cmbStickerTemplate;
    private readonly ComboBox _cmbProduct;
    private readonly TextBox _txtBarcode;
    private readonly TextBox _txtShop;
    private readonly TextBox _txtProductName;
    private readonly TextBox _txtUnitValue;
    private readonly TextBox _txtUom;
    private readonly NumericUpDown _numMrp;
    private readonly NumericUpDown _numSp;
    private readonly DateTimePicker _dtPacked;
    private readonly DateTimePicker _dtExpiry;
    private readonly TextBox _txtItemCode;
    private readonly TextBox _txtBatch;
    private readonly TextBox _txtHsn;
    private readonly NumericUpDown _numCopies;
    private readonly Label _lblCopiesHint;
    private readonly Label _lblCopiesCaption;
    private readonly PictureBox _picPreview;
    private readonly Microsoft.Web.WebView2.WinForms.WebView2 _webPreview;
    private readonly Label _lblPreviewTitle;
    private readonly Label _lblStatus;

    public BarcodeForm(DorreViaApiClient api)
    {
        // A null client is rejected at once, because every load, preview and print path calls it.
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _cmbStickerTemplate = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
        _dynFields = new StickerDynFieldsHost(_api);
        // An editable drop-down with list autocomplete, so the user can type to find a product;
        // the selection-change handler then fills the fields.
        _cmbProduct     = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, AutoCompleteMode = AutoCompleteMode.SuggestAppend, AutoCompleteSource = AutoCompleteSource.ListItems, Dock = DockStyle.Fill };
        _txtBarcode     = new TextBox { Dock = DockStyle.Fill };
        _txtShop        = new TextBox { Dock = DockStyle.Fill };
        _txtProductName = new TextBox { Dock = DockStyle.Fill };
        _txtUnitValue   = new TextBox { Dock = DockStyle.Fill };
        _txtUom         = new TextBox { Dock = DockStyle.Fill };
        // The 9,999,999 ceiling is why product prices pass through ClampDecimal before being
        // assigned.
        _numMrp         = new NumericUpDown { DecimalPlaces = 2, Maximum = 9999999, Minimum = 0, Dock = DockStyle.Fill, ThousandsSeparator = true };
        _numSp          = new NumericUpDown { DecimalPlaces = 2, Maximum = 9999999, Minimum = 0, Dock = DockStyle.Fill, ThousandsSeparator = true };
        _dtPacked       = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "dd-MM-yyyy", Dock = DockStyle.Fill };
        _dtExpiry       = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "dd-MM-yyyy", Dock = DockStyle.Fill };
        // Read-only because the item code only ever comes from the selected product.
        _txtItemCode    = new TextBox { Dock = DockStyle.Fill, ReadOnly = true };
        _txtBatch       = new TextBox { Dock = DockStyle.Fill };
        _txtHsn         = new TextBox { Dock = DockStyle.Fill };
        // This counts print rows, not stickers. Each row holds LabelsPerRow stickers, and the
        // total is capped at 999 when printing or exporting.
        _numCopies      = new NumericUpDown { Minimum = 1, Maximum = 999, Value = 1, Dock = DockStyle.Fill };
        _lblCopiesHint      = new Label { AutoSize = false, Dock = DockStyle.Fill, ForeColor = System.Drawing.Color.FromArgb(70, 70, 70), Font = new System.Drawing.Font("Segoe UI", 8.5f), TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Text = "" };
        _lblCopiesCaption   = new Label { Text = "Count (rows)", Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
        _picPreview     = new PictureBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle, BackColor = System.Drawing.Color.White, SizeMode = PictureBoxSizeMode.Zoom };
        // Starts hidden. ShowClassicPreview and ShowTemplatePreview switch which of the two
        // preview controls is visible.
        _webPreview = new Microsoft.Web.WebView2.WinForms.WebView2 { Dock = DockStyle.Fill, Visible = false };
        _lblPreviewTitle = new Label { Text = "Preview (1 print row)", Dock = DockStyle.Top, Height = 28, Font = new System.Drawing.Font("Segoe UI", 10f, System.Drawing.FontStyle.Bold), TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
        _lblStatus      = new Label { AutoSize = true, ForeColor = System.Drawing.Color.FromArgb(90, 90, 90), Padding = new Padding(4, 8, 4, 4) };

        Text = "Barcode Generator";
        Width = 980;
        Height = 720;
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new System.Drawing.Size(820, 560);

        var split = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Padding = new Padding(10)
        };
        // Editor column gets 52% of the width and preview column 48%.
        split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52));
        split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48));
        split.Controls.Add(BuildEditorPanel(), 0, 0);
        split.Controls.Add(BuildPreviewPanel(), 1, 0);

        Controls.Add(split);
        Controls.Add(BuildButtonBar());

        // Applied to both combos so the mouse wheel cannot change a closed combo's selection and
        // set off a reload or preview.
        ComboBoxMouseWheelHelper.SuppressClosedWheelSelection(_cmbProduct);
        ComboBoxMouseWheelHelper.SuppressClosedWheelSelection(_cmbStickerTemplate);
        // A placeholder with Id 0 gives the combo a valid selection before templates arrive;
        // LoadStickerTemplatesAsync re-adds it as the first item.
        _cmbStickerTemplate.Items.Add(new StickerTemplatePick { Id = 0, Name = "(None — classic)" });
        _cmbStickerTemplate.SelectedIndex = 0;
        // Hooked after the placeholder is selected, so that initial selection does not fire a
        // preview.
        HookPreviewRefresh();

        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        // Templates load before products because LoadProductsAsync ends with a forced preview,
        // which needs the restored template id already in place.
        Load += async (_, _) =>
        {
            await LoadStickerTemplatesAsync().ConfigureAwait(true);
            await LoadProductsAsync().ConfigureAwait(true);
        };
        // Releases the last preview bitmap and the WebView2 control when the window closes.
        FormClosed += (_, _) =>
        {
            _picPreview.Image?.Dispose();
            _picPreview.Image = null;
            _webPreview.Dispose();
        };
    }

    private Control BuildEditorPanel()
    {
        // Sixteen fixed 34 px rows: fourteen field rows, the count row and the hint row.
        var grid = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 2,
            RowCount = 16,
            Padding = new Padding(0, 0, 8, 0)
        };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Must match RowCount, or the count and hint rows would get no fixed height.
        for (var i = 0; i < 16; i++)
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));

        AddRow(grid, 0, "Product", _cmbProduct);
        AddRow(grid, 1, "Sticker template", _cmbStickerTemplate);
        AddRow(grid, 2, "Barcode", _txtBarcode);
        AddRow(grid, 3, "Shop / Brand", _txtShop);
        AddRow(grid, 4, "Product name", _txtProductName);
        AddRow(grid, 5, "Unit value", _txtUnitValue);
        AddRow(grid, 6, "UOM", _txtUom);
        AddRow(grid, 7, "MRP", _numMrp);
        AddRow(grid, 8, "Selling price", _numSp);
        AddRow(grid, 9, "Packed date", _dtPacked);
        AddRow(grid, 10, "Expiry date", _dtExpiry);
        AddRow(grid, 11, "Item code", _txtItemCode);
        AddRow(grid, 12, "Batch", _txtBatch);
        AddRow(grid, 13, "HSN", _txtHsn);

        // Added by hand instead of through AddRow because the caption label is a field whose text
        // RefreshCopiesHint rewrites.
        grid.Controls.Add(_lblCopiesCaption, 0, 14);
        grid.Controls.Add(_numCopies, 1, 14);
        // Empty placeholder so the hint label sits in the right-hand column.
        grid.Controls.Add(new Label { Text = "", Dock = DockStyle.Fill }, 0, 15);
        grid.Controls.Add(_lblCopiesHint, 1, 15);

        _numCopies.ValueChanged += (_, _) => RefreshCopiesHint();
        // Called once here so the caption shows labels per row before the count is first changed.
        RefreshCopiesHint();

        // The dynamic fields and the fixed grid share one auto-sized panel inside an
        // auto-scrolling panel, so a long schema can be scrolled.
        var dynHost = new Panel { Dock = DockStyle.Top, AutoSize = true };
        dynHost.Controls.Add(_dynFields.Host);
        dynHost.Controls.Add(grid);

        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        scroll.Controls.Add(dynHost);
        var panel = new Panel { Dock = DockStyle.Fill };
        panel.Controls.Add(scroll);
        panel.Controls.Add(_lblStatus);
        // The status label is docked under the scroll area of the editor column and reports
        // progress of loads, previews, prints and exports.
        _lblStatus.Dock = DockStyle.Bottom;
        return panel;
    }

    /// <summary>
    /// Puts a caption label in column 0 and the field in column 1 of the given row.
    /// </summary>
    private static void AddRow(TableLayoutPanel grid, int row, string label, Control field)
    {
        grid.Controls.Add(new Label { Text = label, Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft }, 0, row);
        grid.Controls.Add(field, 1, row);
    }

    private Control BuildPreviewPanel()
    {
        // Both preview controls fill the same area and only one is visible at a time; the title
        // label docks above them.
        return new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(8, 0, 0, 0),
            Controls =
            {
                _picPreview,
                _webPreview,
                _lblPreviewTitle
            }
        };
    }

    private Control BuildButtonBar()
    {
        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 52,
            Padding = new Padding(10, 8, 10, 8),
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false
        };

        var btnPreview = new Button { Text = "Generate Preview", AutoSize = true, MinimumSize = new System.Drawing.Size(130, 34), Tag = "Primary" };
        var btnPrint   = new Button { Text = "Print Stickers", AutoSize = true, MinimumSize = new System.Drawing.Size(120, 34), Tag = "Primary" };
        var btnExportPdf = new Button { Text = "Export PDF", AutoSize = true, MinimumSize = new System.Drawing.Size(110, 34), Tag = "Primary" };
        var btnClear   = new Button { Text = "Clear", AutoSize = true, MinimumSize = new System.Drawing.Size(90, 34) };
        var btnRefresh = new Button { Text = "Refresh products", AutoSize = true, MinimumSize = new System.Drawing.Size(130, 34) };

        // Generate Preview forces a template fetch; plain field edits do not.
        btnPreview.Click += async (_, _) => await RefreshPreviewAsync(forceTemplate: true).ConfigureAwait(true);
        btnPrint.Click   += async (_, _) => await PrintStickersAsync().ConfigureAwait(true);
        btnExportPdf.Click += async (_, _) => await ExportPdfAsync().ConfigureAwait(true);
        btnClear.Click   += (_, _) => ClearFields();
        // Reloads only products. The template list is fetched only when the form loads.
        btnRefresh.Click += async (_, _) => await LoadProductsAsync().ConfigureAwait(true);

        bar.Controls.Add(btnPreview);
        bar.Controls.Add(btnPrint);
        bar.Controls.Add(btnExportPdf);
        bar.Controls.Add(btnClear);
        bar.Controls.Add(btnRefresh);
        return bar;
    }

    private void HookPreviewRefresh()
    {
        // ApplySelectedProductAsync fills fields under suppression, so one forced preview follows
        // instead of one per field.
        _cmbProduct.SelectedIndexChanged += async (_, _) =>
        {
            await ApplySelectedProductAsync().ConfigureAwait(true);
            await RefreshPreviewAsync(forceTemplate: true).ConfigureAwait(true);
        };
        _cmbStickerTemplate.SelectedIndexChanged += async (_, _) =>
        {
            // The flag is checked here because LoadStickerTemplatesAsync clears and refills this
            // combo from code.
            if (_suppressPreview) return;
            // The id must be synced before the refresh, because RefreshPreviewAsync reads
            // _activeTemplateId and not the combo.
            SyncTemplateFromCombo();
            await RefreshPreviewAsync(forceTemplate: true).ConfigureAwait(true);
        };
        // Every editable field sends its change event to the same handler.
        _txtBarcode.TextChanged     += OnFieldChanged;
        _txtShop.TextChanged        += OnFieldChanged;
        _txtProductName.TextChanged += OnFieldChanged;
        _txtUnitValue.TextChanged   += OnFieldChanged;
        _txtUom.TextChanged         += OnFieldChanged;
        _numMrp.ValueChanged        += OnFieldChanged;
        _numSp.ValueChanged         += OnFieldChanged;
        _dtPacked.ValueChanged      += OnFieldChanged;
        _dtExpiry.ValueChanged      += OnFieldChanged;
        _txtItemCode.TextChanged    += OnFieldChanged;
        _txtBatch.TextChanged       += OnFieldChanged;
        _txtHsn.TextChanged         += OnFieldChanged;
    }

    /// <summary>
    /// Starts a non-forced refresh. With a template active this only updates the status line, so
    /// the server is not asked for template HTML on every keystroke; the classic bitmap is redrawn
    /// on each change.
    /// </summary>
    private void OnFieldChanged(object? sender, EventArgs e)
    {
        if (!_suppressPreview)
            _ = RefreshPreviewAsync(forceTemplate: false);
    }

    /// <summary>
    /// Asks the API for active BARCODE templates and rebuilds the combo, keeping the previous
    /// selection by id. Any exception is swallowed; if the request itself throws, the combo keeps
    /// the items it had.
    /// </summary>
    private async Task LoadStickerTemplatesAsync()
    {
        try
        {
            _api.SetBearerToken(SessionContext.BearerToken);
            // Uses the combo's current id, or the last active id if nothing is selected. It is
            // matched after the reload, so template 7 stays selected if it is still returned and
            // otherwise selection falls back to classic.
            var prevId = (_cmbStickerTemplate.SelectedItem as StickerTemplatePick)?.Id ?? _activeTemplateId;
            var response = await _api.GetAsync(
                "/sticker-templates",
                default,
                new Dictionary<string, string> { ["activeOnly"] = "1", ["kind"] = "BARCODE" }).ConfigureAwait(true);
            // Set before Items.Clear so selection changes made while refilling do not start
            // previews.
            _suppressPreview = true;
            try
            {
                _cmbStickerTemplate.Items.Clear();
                // The classic entry is always re-added first, so index 0 means classic in this
                // combo.
                _cmbStickerTemplate.Items.Add(new StickerTemplatePick { Id = 0, Name = "(None — classic)" });
                // Items are added only for a successful response whose data has an "items" array;
                // otherwise only the classic entry remains.
                if (response.Success &&
                    response.Data.HasValue &&
                    response.Data.Value.TryGetProperty("items", out var items) &&
                    items.ValueKind == JsonValueKind.Array)
                {
                    foreach (var it in items.EnumerateArray())
                    {
                        var id = StickerTemplateUiHelper.ReadLong(it, "StickerTemplateId");
                        var name = StickerTemplateUiHelper.ReadStr(it, "TemplateName");
                        // Entries without a positive id or with a blank name are skipped.
                        if (id <= 0 || string.IsNullOrWhiteSpace(name)) continue;
                        _cmbStickerTemplate.Items.Add(new StickerTemplatePick
                        {
                            Id = id,
                            Name = name,
                            WidthMm = StickerTemplateUiHelper.ReadDecimal(it, "WidthMm"),
                            HeightMm = StickerTemplateUiHelper.ReadDecimal(it, "HeightMm")
                        });
                    }
                }

                // Defaults to index 0, the classic entry, when the previous id is not found.
                var pick = 0;
                for (var i = 0; i < _cmbStickerTemplate.Items.Count; i++)
                {
                    if (_cmbStickerTemplate.Items[i] is StickerTemplatePick p && p.Id == prevId)
                    {
                        pick = i;
                        break;
                    }
                }

                _cmbStickerTemplate.SelectedIndex = pick;
                // Synced explicitly, because the combo handler returned early while suppression
                // was on.
                SyncTemplateFromCombo();
            }
            finally
            {
                _suppressPreview = false;
            }
        }
        catch
        {
            // keep classic sticker only
        }
    }

    /// <summary>
    /// No selection, or an item that is not a template pick, gives 0, which means classic.
    /// </summary>
    private void SyncTemplateFromCombo()
    {
        _activeTemplateId = (_cmbStickerTemplate.SelectedItem as StickerTemplatePick)?.Id ?? 0L;
    }

    /// <summary>
    /// Loads both product lists, maps them into ProductPickItem, sorts them, fills the combo,
    /// defaults the shop name and forces a preview. Any failure sets the status line and shows the
    /// exception message.
    /// </summary>
    private async Task LoadProductsAsync()
    {
        _lblStatus.Text = "Loading products…";
        try
        {
            _api.SetBearerToken(SessionContext.BearerToken);
            // Both requests start before the await, so they run at the same time.
            var fpTask = FinishedProductListHelper.LoadActiveAsync(_api);
            var prTask = ProductListHelper.LoadActiveAsync(_api);
            // After WhenAll completes, reading Result below does not block; if either task
            // faulted, WhenAll throws into the catch.
            await Task.WhenAll(fpTask, prTask).ConfigureAwait(true);

            _products.Clear();
            foreach (var fp in fpTask.Result)
            {
                _products.Add(new ProductPickItem
                {
                    Kind = "FP",
                    Id = fp.FinishedProductId,
                    ItemCode = fp.ItemCode,
                    ProductName = fp.ProductName,
                    Barcode = fp.Barcode,
                    HsnCode = fp.HsnCode,
                    DefaultUom = fp.DefaultUom,
                    Mrp = ParseDecimal(fp.Mrp),
                    SellingPrice = ParseDecimal(fp.SpecialPrice),
                    MonthNumber = fp.MonthNumber,
                    DurationType = fp.DurationType,
                    StickerFieldValues = fp.StickerFieldValues
                });
            }
            foreach (var pr in prTask.Result)
            {
                _products.Add(new ProductPickItem
                {
                    Kind = "PR",
                    Id = pr.ProductId,
                    ItemCode = pr.ItemCode,
                    ProductName = pr.ProductName,
                    Barcode = pr.Barcode,
                    HsnCode = pr.HsnCode,
                    DefaultUom = pr.DefaultUom,
                    Mrp = ParseDecimal(pr.Mrp),
                    SellingPrice = ParseDecimal(pr.SpecialPrice),
                    MonthNumber = pr.MonthNumber,
                    DurationType = pr.DurationType,
                    StickerFieldValues = pr.StickerFieldValues
                });
            }
            // Sorted case-insensitively by display text, so every "FP: …" entry comes before every
            // "PR: …" entry, then by item code or name.
            _products.Sort((a, b) => string.Compare(a.ToString(), b.ToString(), StringComparison.OrdinalIgnoreCase));

            // Suppression and BeginUpdate/EndUpdate surround the refill, so field-change handlers
            // stay quiet and the list redraws once.
            _suppressPreview = true;
            _cmbProduct.BeginUpdate();
            _cmbProduct.Items.Clear();
            foreach (var p in _products) _cmbProduct.Items.Add(p);
            _cmbProduct.EndUpdate();
            _suppressPreview = false;

            // The shop name is filled only when empty, so a value the user typed survives a
            // reload.
            if (string.IsNullOrWhiteSpace(_txtShop.Text))
                _txtShop.Text = SessionContext.BusinessName ?? "";

            _lblStatus.Text = $"{_products.Count} products loaded.";
            // Forced so a selected template is fetched again against the reloaded data.
            await RefreshPreviewAsync(forceTemplate: true).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _lblStatus.Text = "Could not load products.";
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// A null selection only clears the dynamic fields and special prices; the text fields keep
    /// their values. Otherwise all fields are filled under suppression, then the dynamic field
    /// schema and special prices are loaded for the product.
    /// </summary>
    private async Task ApplySelectedProductAsync()
    {
        var item = _cmbProduct.SelectedItem as ProductPickItem;
        if (item is null)
        {
            _dynFields.Clear();
            _specialPrices = new(StringComparer.OrdinalIgnoreCase);
            return;
        }
        // Suppression stops each assignment from starting a refresh; the product handler runs one
        // forced refresh after this returns.
        _suppressPreview = true;
        try
        {
            SyncTemplateFromCombo();
            // Falls back to the item code when the product has no barcode; both are trimmed.
            var barcode = !string.IsNullOrWhiteSpace(item.Barcode) ? item.Barcode.Trim() : item.ItemCode.Trim();
            _txtBarcode.Text = barcode;
            _txtProductName.Text = item.ProductName;
            _txtItemCode.Text = item.ItemCode;
            _txtHsn.Text = item.HsnCode;
            // A blank product UOM shows as "PCS".
            _txtUom.Text = string.IsNullOrWhiteSpace(item.DefaultUom) ? "PCS" : item.DefaultUom;
            // Unit value is set to "1" only when empty, so an earlier value stays unless a size
            // entry below replaces it.
            if (string.IsNullOrWhiteSpace(_txtUnitValue.Text)) _txtUnitValue.Text = "1";
            // Assigning a value outside a NumericUpDown's Minimum and Maximum throws, so product
            // prices are clamped first.
            _numMrp.Value = ClampDecimal(item.Mrp, _numMrp.Minimum, _numMrp.Maximum);
            // A zero or negative selling price falls back to MRP, for example MRP 120 with selling
            // price 0 gives 120 in both fields.
            _numSp.Value  = ClampDecimal(item.SellingPrice > 0m ? item.SellingPrice : item.Mrp, _numSp.Minimum, _numSp.Maximum);
            if (string.IsNullOrWhiteSpace(_txtShop.Text))
                _txtShop.Text = SessionContext.BusinessName ?? "";

            // Packed date becomes today's date from IstTimeHelper, and expiry is derived from it.
            var packed = IstTimeHelper.Today;
            _dtPacked.Value = packed;
            _dtExpiry.Value = ComputeExpiry(packed, item.MonthNumber, item.DurationType);

            // A stored "size" such as "500 GM" splits at the first space into at most two parts:
            // unit "500" and UOM "GM"; "1 KG PACK" gives "1" and "KG PACK".
            if (item.StickerFieldValues.TryGetValue("size", out var sz0) && !string.IsNullOrWhiteSpace(sz0))
            {
                var parts0 = sz0.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                if (parts0.Length >= 1)
                    _txtUnitValue.Text = parts0[0];
                if (parts0.Length >= 2)
                    _txtUom.Text = parts0[1];
            }

            // Stored values are handed over before LoadAsync so the loaded schema fields can show
            // them.
            _dynFields.SetStored(item.StickerFieldValues);
            // Kind "FP" loads the "finished" schema; any other kind loads "organic".
            var type = item.Kind == "FP" ? "finished" : "organic";
            await _dynFields.LoadAsync(type, item.Id).ConfigureAwait(true);
            _specialPrices = await SpecialPriceStickerHelper.LoadAsync(_api, item.Kind, item.Id).ConfigureAwait(true);

            // Values from the loaded schema are checked after the stored-size split, so a schema
            // "size", or else "dyn_size", takes precedence for unit value and UOM.
            var schemaVals = _dynFields.CollectValues();
            if (schemaVals.TryGetValue("size", out var sz) && !string.IsNullOrWhiteSpace(sz))
            {
                var parts = sz.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 1)
                    _txtUnitValue.Text = parts[0];
                if (parts.Length >= 2)
                    _txtUom.Text = parts[1];
            }
            else if (schemaVals.TryGetValue("dyn_size", out sz) && !string.IsNullOrWhiteSpace(sz))
            {
                var parts = sz.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 1)
                    _txtUnitValue.Text = parts[0];
                if (parts.Length >= 2)
                    _txtUom.Text = parts[1];
            }
        }
        finally
        {
            _suppressPreview = false;
        }
    }

    /// <summary>
    /// Merges stored values, the editor payload, current dynamic values and special prices through
    /// one helper. Preview, print and PDF all call it, so they send the same template fields.
    /// </summary>
    private Dictionary<string, string> BuildTemplateFields(BarcodeStickerPayload payload) =>
        StickerTemplatePrintHelper.MergePayloadFields(
            _dynFields.StoredFieldValues,
            payload,
            _dynFields.CollectValues(),
            _specialPrices);

    /// <summary>
    /// A missing or non-positive duration gives packed plus 4 months. Otherwise "Day"/"Days" adds
    /// days and "Year"/"Years" adds years, ignoring case; any other text, even empty, adds months.
    /// For example, 15 with "days" adds 15 days, and 6 with "Month" adds 6 months.
    /// </summary>
    private static DateTime ComputeExpiry(DateTime packed, int? monthNumber, string? durationType)
    {
        if (monthNumber is null or <= 0)
            return packed.AddMonths(4);
        var n = monthNumber.Value;
        var dt = (durationType ?? "").Trim();
        if (dt.Equals("Days", StringComparison.OrdinalIgnoreCase) ||
            dt.Equals("Day", StringComparison.OrdinalIgnoreCase))
            return packed.AddDays(n);
        if (dt.Equals("Years", StringComparison.OrdinalIgnoreCase) ||
            dt.Equals("Year", StringComparison.OrdinalIgnoreCase))
            return packed.AddYears(n);
        return packed.AddMonths(n);
    }

    /// <summary>
    /// Resets every field under suppression, then runs one forced refresh. Expiry defaults to today
    /// plus 4 months, the same as ComputeExpiry's fallback.
    /// </summary>
    private void ClearFields()
    {
        _suppressPreview = true;
        try
        {
            _cmbProduct.SelectedIndex = -1;
            // Also clears any text typed into the editable product box.
            _cmbProduct.Text = "";
            // The template combo is not touched, so this keeps the current template id.
            SyncTemplateFromCombo();
            _txtBarcode.Clear();
            _txtProductName.Clear();
            _txtUnitValue.Clear();
            _txtUom.Clear();
            _txtItemCode.Clear();
            _txtBatch.Clear();
            _txtHsn.Clear();
            _numMrp.Value = 0;
            _numSp.Value  = 0;
            _numCopies.Value = 1;
            _dtPacked.Value = IstTimeHelper.Today;
            _dtExpiry.Value = IstTimeHelper.Today.AddMonths(4);
            _txtShop.Text = SessionContext.BusinessName ?? "";
            _dynFields.Clear();
            _specialPrices = new(StringComparer.OrdinalIgnoreCase);
        }
        finally { _suppressPreview = false; }

        // With barcode and name both empty, this refresh clears the preview image.
        _ = RefreshPreviewAsync(forceTemplate: true);
    }

    /// <summary>
    /// Re-render the copies hint ("Will print: N × C = N·C sticker(s)").
    /// Called whenever the Count value changes or the preview is refreshed.
    /// </summary>
    private void RefreshCopiesHint()
    {
        // The labels-per-row value comes from the barcode layout in the bootstrap settings; a
        // setting of 0 or less counts as one column.
        var layout = PrinterSettingsHelper.ReadBarcodeLayout(SessionContext.Bootstrap?.Settings);
        var cols = Math.Max(1, layout.LabelsPerRow);
        var rows = (int)_numCopies.Value;
        // For example, 5 rows with 3 labels per row gives "Will print: 5 × 3 = 15 sticker(s)".
        var total = rows * cols;
        _lblCopiesCaption.Text = $"Count (×{cols}/row)";
        _lblCopiesHint.Text = $"Will print: {rows} × {cols} = {total} sticker(s)";
    }

    /// <summary>
    /// Text fields are trimmed and both dates have their time part removed.
    /// </summary>
    private BarcodeStickerPayload BuildPayload() => new()
    {
        ShopName        = _txtShop.Text.Trim(),
        ProductName     = _txtProductName.Text.Trim(),
        UnitValue       = _txtUnitValue.Text.Trim(),
        MeasureUnitCode = _txtUom.Text.Trim(),
        BarcodeId       = _txtBarcode.Text.Trim(),
        ItemCode        = _txtItemCode.Text.Trim(),
        BatchNumber     = _txtBatch.Text.Trim(),
        HsnCode         = _txtHsn.Text.Trim(),
        MRP             = _numMrp.Value,
        SellingPrice    = _numSp.Value,
        PackedDate      = _dtPacked.Value.Date,
        ExpiryDate      = _dtExpiry.Value.Date
    };

    /// <summary>Show in-process GDI preview (no template selected).</summary>
    private void ShowClassicPreview()
    {
        _webPreview.Visible = false;
        _picPreview.Visible = true;
        _lblPreviewTitle.Text = "Preview (1 print row)";
    }

    /// <summary>Show WebView2 sticker-template preview.</summary>
    private void ShowTemplatePreview()
    {
        _picPreview.Visible = false;
        _webPreview.Visible = true;
        _lblPreviewTitle.Text = "Template preview";
    }

    /// <summary>
    /// Sizes the layout and updates the hint, then shows nothing, the classic bitmap, or template
    /// HTML. Template HTML is fetched only when forceTemplate is true; an empty result falls back
    /// to the classic bitmap. Exceptions only reach the status line.
    /// </summary>
    private async Task RefreshPreviewAsync(bool forceTemplate)
    {
        try
        {
            var layout = PrinterSettingsHelper.ReadBarcodeLayout(SessionContext.Bootstrap?.Settings);
            // The template's size overrides the layout before the hint is updated and the bitmap
            // is rendered.
            ApplySelectedTemplateSize(layout);
            RefreshCopiesHint();
            var payload = BuildPayload();
            // With no barcode and no product name there is nothing to draw, so the image is
            // disposed and the empty classic view is shown.
            if (string.IsNullOrWhiteSpace(payload.BarcodeId) && string.IsNullOrWhiteSpace(payload.ProductName))
            {
                _picPreview.Image?.Dispose();
                _picPreview.Image = null;
                ShowClassicPreview();
                return;
            }

            if (_activeTemplateId > 0)
            {
                // A non-forced refresh with a template active keeps the current web preview and
                // only asks the user to click Generate Preview.
                if (!forceTemplate)
                {
                    ShowTemplatePreview();
                    _lblStatus.Text = "Using sticker template — click Generate Preview to refresh.";
                    return;
                }

                // If another forced request starts while this fetch is awaited, the counter moves
                // on and this older result is dropped.
                var seq = ++_previewSeq;
                _lblStatus.Text = "Loading template preview…";
                var fields = BuildTemplateFields(payload);
                var url = await StickerTemplatePrintHelper.FetchPreviewHtmlAsync(_api, _activeTemplateId, fields)
                    .ConfigureAwait(true);
                if (seq != _previewSeq)
                    return;

                // An empty result means no template preview, so the classic bitmap is drawn
                // instead.
                if (string.IsNullOrEmpty(url))
                {
                    _lblStatus.Text = "Template preview failed; showing classic layout.";
                    RenderClassicBitmap(payload, layout);
                    return;
                }

                ShowTemplatePreview();
                await StickerTemplatePrintHelper.NavigatePreviewAsync(_webPreview, url).ConfigureAwait(true);
                _lblStatus.Text = "Template preview ready.";
                return;
            }

            RenderClassicBitmap(payload, layout);
        }
        catch (Exception ex)
        {
            _lblStatus.Text = "Preview failed: " + ex.Message;
        }
    }

    /// <summary>
    /// The new image is assigned before the old one is disposed, so the PictureBox never holds a
    /// disposed bitmap.
    /// </summary>
    private void RenderClassicBitmap(BarcodeStickerPayload payload, BarcodeStickerLayout layout)
    {
        ShowClassicPreview();
        var bmp = BarcodeStickerPrinter.RenderPreviewRowBitmap(payload, layout);
        var old = _picPreview.Image;
        _picPreview.Image = bmp;
        old?.Dispose();
    }

    /// <summary>
    /// Needs a barcode, computes the sticker count and reserves quota, then prints by template or
    /// the classic layout. A template with empty HTML prints classic; with HTML, an empty template
    /// body prints repeated HTML, otherwise template rows are printed. Errors show a message box.
    /// </summary>
    private async Task PrintStickersAsync()
    {
        var payload = BuildPayload();
        if (string.IsNullOrWhiteSpace(payload.BarcodeId))
        {
            MessageBox.Show(this, "Enter a barcode (or select a product).", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _txtBarcode.Focus();
            return;
        }
        var bootstrap = SessionContext.Bootstrap;
        var settings = bootstrap?.Settings;
        var layout = PrinterSettingsHelper.ReadBarcodeLayout(settings);
        ApplySelectedTemplateSize(layout);
        // A blank printer name is passed on as null, and the status line then reports the default
        // printer.
        var printer = PrinterSettingsHelper.ResolveBarcodePrinter(settings);
        var cols = Math.Max(1, layout.LabelsPerRow);
        var rows = (int)_numCopies.Value;
        // For example, 400 rows × 3 per row is 1,200, so 999 stickers are sent.
        var copies = Math.Min(999, rows * cols);
        // Quota is reserved before any rendering; a non-null result is the message to show, and
        // nothing is printed.
        var reserveError = await LabelPrintQuota.ReserveAsync(_api, "Barcode", copies).ConfigureAwait(true);
        if (reserveError != null)
        {
            MessageBox.Show(this, reserveError, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        try
        {
            if (_activeTemplateId > 0)
            {
                _lblStatus.Text = "Rendering sticker template…";
                var fields = BuildTemplateFields(payload);
                var html = await StickerTemplatePrintHelper.FetchPreviewHtmlAsync(_api, _activeTemplateId, fields)
                    .ConfigureAwait(true);
                if (string.IsNullOrEmpty(html))
                {
                    MessageBox.Show(this, "Could not render sticker template. Printing classic layout instead.",
                        Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    BarcodeStickerPrinter.Print(payload, copies, string.IsNullOrWhiteSpace(printer) ? null : printer, layout);
                }
                else
                {
                    var bodyJson = await StickerTemplatePrintHelper.FetchBodyJsonAsync(_api, _activeTemplateId)
                        .ConfigureAwait(true);
                    if (string.IsNullOrEmpty(bodyJson))
                    {
                        // With no template body, the single-sticker HTML is repeated for every
                        // copy and printed on a page that is one row wide: sticker width × columns
                        // by sticker height.
                        html = StickerTemplatePrintHelper.RepeatForCopies(html, copies);
                        await StickerTemplatePrintHelper.PrintHtmlAsync(
                            this,
                            html,
                            string.IsNullOrWhiteSpace(printer) ? null : printer,
                            widthMm: layout.WidthMm * cols,
                            heightMm: layout.HeightMm).ConfigureAwait(true);
                    }
                    else
                    {
                        // With a template body, rows are printed from it and the merged fields at
                        // single-sticker size, with the column count passed separately.
                        StickerTemplatePrintHelper.PrintTemplateRows(
                            bodyJson,
                            fields,
                            copies,
                            layout.WidthMm,
                            layout.HeightMm,
                            cols,
                            preferredPrinterName: string.IsNullOrWhiteSpace(printer) ? null : printer);
                    }
                }
            }
            else
            {
                BarcodeStickerPrinter.Print(payload, copies, string.IsNullOrWhiteSpace(printer) ? null : printer, layout);
            }

            // The counts come from the capped total, so 400 rows × 3 reports "= 999".
            _lblStatus.Text = string.IsNullOrWhiteSpace(printer)
                ? $"Sent {rows} row(s) × {cols} = {copies} sticker(s) to default printer."
                : $"Sent {rows} row(s) × {cols} = {copies} sticker(s) to {printer}.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Print failed: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Build the stickers as HTML (sticker template, or classic row bitmaps sized to the
    /// barcode layout's row width and height) and export it to a PDF chosen via a save dialog.
    /// </summary>
    private async Task ExportPdfAsync()
    {
        // Uses the same barcode check, layout, 999 cap and quota reservation as printing.
        var payload = BuildPayload();
        if (string.IsNullOrWhiteSpace(payload.BarcodeId))
        {
            MessageBox.Show(this, "Enter a barcode (or select a product).", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _txtBarcode.Focus();
            return;
        }
        var layout = PrinterSettingsHelper.ReadBarcodeLayout(SessionContext.Bootstrap?.Settings);
        ApplySelectedTemplateSize(layout);
        var cols = Math.Max(1, layout.LabelsPerRow);
        var rows = (int)_numCopies.Value;
        var copies = Math.Min(999, rows * cols);
        var reserveError = await LabelPrintQuota.ReserveAsync(_api, "Barcode", copies).ConfigureAwait(true);
        if (reserveError != null)
        {
            MessageBox.Show(this, reserveError, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        try
        {
            _lblStatus.Text = "Building PDF…";
            string html;
            if (_activeTemplateId > 0)
            {
                var fields = BuildTemplateFields(payload);
                // A null result becomes "" so the empty check below covers both cases.
                html = await StickerTemplatePrintHelper.FetchPreviewHtmlAsync(_api, _activeTemplateId, fields)
                    .ConfigureAwait(true) ?? "";
                if (string.IsNullOrEmpty(html))
                {
                    MessageBox.Show(this, "Could not render sticker template for PDF. Using classic layout.",
                        Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // The fallback bitmap is rendered at most 720 px wide and disposed once its
                    // HTML has been built.
                    using var fallback = BarcodeStickerPrinter.RenderPreviewRowBitmap(payload, layout, maxBoardWidthPx: 720);
                    // Takes rows rather than copies, since each bitmap is one full row of stickers
                    // that is RowWidthMm wide.
                    html = StickerTemplatePrintHelper.BitmapCopiesToHtml(fallback, rows, RowWidthMm(layout), layout.HeightMm);
                }
                else
                    html = StickerTemplatePrintHelper.RepeatForCopies(html, copies);
            }
            else
            {
                using var composite = BarcodeStickerPrinter.RenderPreviewRowBitmap(payload, layout, maxBoardWidthPx: 720);
                html = StickerTemplatePrintHelper.BitmapCopiesToHtml(composite, rows, RowWidthMm(layout), layout.HeightMm);
            }

            var ok = await StickerTemplatePrintHelper.ExportPdfWithDialogAsync(
                this,
                html,
                defaultFileName: "barcode-stickers.pdf").ConfigureAwait(true);
            // A false result from the save dialog path is reported as cancelled.
            _lblStatus.Text = ok ? "PDF exported." : "PDF export cancelled.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "PDF export failed: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            _lblStatus.Text = "PDF export failed.";
        }
    }

    /// <summary>
    /// Changes the layout object in place, and only when a real template (Id above 0) is selected
    /// in the combo and both of its sizes are at least 10 mm. For example, a 50 × 25 mm template
    /// replaces the printer layout size, but a template reporting width 0 keeps it.
    /// </summary>
    private void ApplySelectedTemplateSize(BarcodeStickerLayout layout)
    {
        if (_cmbStickerTemplate.SelectedItem is not StickerTemplatePick pick || pick.Id <= 0)
            return;
        if (pick.WidthMm >= 10 && pick.HeightMm >= 10)
        {
            layout.WidthMm = (double)pick.WidthMm;
            layout.HeightMm = (double)pick.HeightMm;
        }
    }

    /// <summary>
    /// For example, 38 mm stickers at 3 per row give a 114 mm row; a labels-per-row value of 0 or
    /// less counts as 1.
    /// </summary>
    private static double RowWidthMm(BarcodeStickerLayout layout)
    {
        var cols = Math.Max(1, layout.LabelsPerRow);
        return layout.WidthMm * cols;
    }

    /// <summary>
    /// Commas are removed and the text is parsed with invariant culture, so "1,250.50" gives
    /// 1250.50. If that fails, the original text is tried with the current culture; blank or
    /// unparsable text gives 0.
    /// </summary>
    private static decimal ParseDecimal(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return 0m;
        if (decimal.TryParse(raw.Replace(",", ""), System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var v)) return v;
        if (decimal.TryParse(raw, System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.CurrentCulture, out var v2)) return v2;
        return 0m;
    }

    /// <summary>
    /// Keeps a value within the given range, for example 12,000,000 becomes 9,999,999 for the price
    /// fields.
    /// </summary>
    private static decimal ClampDecimal(decimal value, decimal min, decimal max)
    {
        if (value < min) return min;
        if (value > max) return max;
        return value;
    }

    /// <summary>
    /// One entry in the product combo; its ToString text is both what the combo displays and the
    /// sort key.
    /// </summary>
    private sealed class ProductPickItem
    {
        public string Kind { get; init; } = "";
        public int Id { get; init; }
        public string ItemCode { get; init; } = "";
        public string ProductName { get; init; } = "";
        public string Barcode { get; init; } = "";
        public string HsnCode { get; init; } = "";
        /// <summary>
        /// A product without a UOM is shown with "PCS".
        /// </summary>
        public string DefaultUom { get; init; } = "PCS";
        public decimal Mrp { get; init; }
        public decimal SellingPrice { get; init; }
        /// <summary>
        /// Together with DurationType, this drives ComputeExpiry; null means the 4-month default.
        /// </summary>
        public int? MonthNumber { get; init; }
        public string DurationType { get; init; } = "";
        /// <summary>
        /// Case-insensitive, so a stored "Size" key is still found by the "size" lookup.
        /// </summary>
        public Dictionary<string, string> StickerFieldValues { get; init; } =
            new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// For example, kind "FP", item code "A12", name "Tea" and barcode "111" give "FP: A12 -
        /// Tea [111]"; with no item code, "FP: Tea [111]". Any kind other than "FP" is shown as
        /// "PR".
        /// </summary>
        public override string ToString()
        {
            var kindTag = Kind == "FP" ? "FP" : "PR";
            var barcodeTag = string.IsNullOrWhiteSpace(Barcode) ? "" : $" [{Barcode}]";
            return string.IsNullOrWhiteSpace(ItemCode)
                ? $"{kindTag}: {ProductName}{barcodeTag}"
                : $"{kindTag}: {ItemCode} - {ProductName}{barcodeTag}";
        }
    }

    /// <summary>
    /// One entry in the template combo. Id 0 is the classic placeholder, and the sizes are in
    /// millimetres, used by ApplySelectedTemplateSize.
    /// </summary>
    private sealed class StickerTemplatePick
    {
        public long Id { get; init; }
        public string Name { get; init; } = "";
        public decimal WidthMm { get; init; }
        public decimal HeightMm { get; init; }

        /// <summary>
        /// The combo shows the template name.
        /// </summary>
        public override string ToString() => Name;
    }
}
