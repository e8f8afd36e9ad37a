/*
 * Builds product QR stickers from an editor of label fields, a preview pane and a button bar. On
 * load it reads the QR layout and the remembered label size from the session's bootstrap settings,
 * selects that size, and fills the product list with active items from FinishedProductListHelper
 * and then ProductListHelper, tagged FP and PR. Choosing a product fills the editor through
 * ApplyProduct. Payload gathers the fields, and CurrentLayout turns the QR settings, the chosen
 * size and the labels per row into a BarcodeStickerLayout. RefreshPreview and PrintAsync both pass
 * these to BarcodeStickerPrinter with qr set, and printing first reserves the sticker count with
 * LabelPrintQuota and stops if that returns an error.
 */
using System.Globalization;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>
/// Product QR sticker generator, the QR sibling of <see cref="BarcodeForm"/>: pick a product (FP or
/// PR), adjust the sticker text, choose a label size (a preset, the printer settings' size or a
/// custom size) and labels per row, preview one print row and print to the QR label printer
/// configured in Master Control → Print &amp; Barcode.
/// </summary>
public sealed class QrCodeForm : Form
{
    private readonly DorreViaApiClient _api;
    /// <summary>
    /// The box is editable, with autocomplete over the list. Typed text that matches no item leaves
    /// no Pick selected, so ApplyProduct does nothing and Payload sends an empty ItemCode.
    /// </summary>
    private readonly ComboBox _cmbProduct = new() { DropDownStyle = ComboBoxStyle.DropDown, AutoCompleteMode = AutoCompleteMode.SuggestAppend, AutoCompleteSource = AutoCompleteSource.ListItems, Dock = DockStyle.Fill };
    private readonly TextBox _txtCode = new() { Dock = DockStyle.Fill };
    private readonly TextBox _txtShop = new() { Dock = DockStyle.Fill };
    private readonly TextBox _txtName = new() { Dock = DockStyle.Fill };
    private readonly TextBox _txtUnit = new() { Dock = DockStyle.Fill };
    private readonly TextBox _txtUom = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// NumericUpDown throws when Value is set outside Minimum and Maximum, so ApplyProduct's Dec
    /// clamps prices to this same range of 0 to 9999999.
    /// </summary>
    private readonly NumericUpDown _numMrp = new() { DecimalPlaces = 2, Maximum = 9999999, Dock = DockStyle.Fill };
    private readonly NumericUpDown _numSp = new() { DecimalPlaces = 2, Maximum = 9999999, Dock = DockStyle.Fill };
    private readonly DateTimePicker _dtPacked = new() { Format = DateTimePickerFormat.Custom, CustomFormat = "dd-MM-yyyy", Dock = DockStyle.Fill };
    private readonly DateTimePicker _dtExpiry = new() { Format = DateTimePickerFormat.Custom, CustomFormat = "dd-MM-yyyy", Dock = DockStyle.Fill };
    private readonly TextBox _txtBatch = new() { Dock = DockStyle.Fill };
    private readonly ComboBox _cmbSize = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
    /// <summary>
    /// Custom size in millimetres, from 10 to 200; these boxes are enabled only while the custom
    /// preset is selected.
    /// </summary>
    private readonly NumericUpDown _numCustomW = new() { Minimum = 10, Maximum = 200, DecimalPlaces = 1, Value = 40, Dock = DockStyle.Fill };
    private readonly NumericUpDown _numCustomH = new() { Minimum = 10, Maximum = 200, DecimalPlaces = 1, Value = 40, Dock = DockStyle.Fill };
    /// <summary>
    /// Values from settings pass through ClampLabelsPerRow before they reach this box, because an
    /// out-of-range Value would throw.
    /// </summary>
    private readonly NumericUpDown _numPerRow = new() { Minimum = 1, Maximum = QrLabelSizes.MaxLabelsPerRow, Value = 1, Dock = DockStyle.Fill };
    /// <summary>
    /// Allows up to 999 rows, although PrintAsync also caps the total sticker count at 999.
    /// </summary>
    private readonly NumericUpDown _numRows = new() { Minimum = 1, Maximum = 999, Value = 1, Dock = DockStyle.Fill };
    private readonly PictureBox _picPreview = new() { Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White, SizeMode = PictureBoxSizeMode.Zoom };
    private readonly Label _lblStatus = new() { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(4, 8, 4, 4) };
    /// <summary>
    /// Maps a preset Id, ignoring case, to its remembered labels per row; it stays empty until
    /// LoadAsync replaces it from settings.
    /// </summary>
    private Dictionary<string, int> _rowMap = new(StringComparer.OrdinalIgnoreCase);

    public QrCodeForm(DorreViaApiClient api)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        Text = "QR Code Generator";
        Width = 980;
        Height = 720;
        StartPosition = FormStartPosition.CenterParent;

        var grid = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2 };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Next free row: each Add puts the label in column 0 and the control in column 1 at a
        // fixed height of 32 pixels, so the order of calls is the on-screen order.
        var row = 0;
        void Add(string label, Control c)
        {
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            grid.Controls.Add(new Label { Text = label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, row);
            grid.Controls.Add(c, 1, row++);
        }

        Add("Product", _cmbProduct);
        Add("QR code value", _txtCode);
        Add("Shop / Brand", _txtShop);
        Add("Product name", _txtName);
        Add("Unit value", _txtUnit);
        Add("UOM", _txtUom);
        Add("MRP", _numMrp);
        Add("Selling price", _numSp);
        Add("Packed date", _dtPacked);
        Add("Expiry date", _dtExpiry);
        Add("Batch", _txtBatch);
        Add("Label size", _cmbSize);
        Add("Custom width mm", _numCustomW);
        Add("Custom height mm", _numCustomH);
        Add("Labels per row", _numPerRow);
        Add("Count (rows)", _numRows);

        var editor = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        editor.Controls.Add(grid);
        var left = new Panel { Dock = DockStyle.Fill };
        left.Controls.Add(editor);
        // The status label is added after the editor, so WinForms docks it to the bottom first and
        // the editor fills the space that remains.
        left.Controls.Add(_lblStatus);
        var split = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(10) };
        split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52));
        split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48));
        split.Controls.Add(left, 0, 0);
        split.Controls.Add(_picPreview, 1, 0);

        var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, Padding = new Padding(10, 8, 10, 8) };
        ProductStockForm.Btn(bar, "Generate Preview", (_, _) => RefreshPreview(), primary: true);
        ProductStockForm.Btn(bar, "Print Stickers", async (_, _) => await PrintAsync().ConfigureAwait(true), primary: true);
        // The same docking rule applies here: the bar, added last, takes the bottom strip and the
        // split fills the rest.
        Controls.Add(split);
        Controls.Add(bar);

        _cmbSize.Items.AddRange(QrLabelSizes.Presets);
        _cmbSize.DisplayMember = nameof(QrLabelSizePreset.Label);
        // This runs on every size change, including the change that LoadAsync triggers by
        // selecting the saved size.
        _cmbSize.SelectedIndexChanged += (_, _) =>
        {
            // A size remembered with its own labels per row (settings' size-row map) brings that back.
            if (_cmbSize.SelectedItem is QrLabelSizePreset p && _rowMap.TryGetValue(p.Id, out var perRow))
                _numPerRow.Value = QrLabelSizes.ClampLabelsPerRow(perRow);
            // The custom width and height matter only for the custom preset, so they are disabled
            // for any other selection.
            _numCustomW.Enabled = _numCustomH.Enabled = (_cmbSize.SelectedItem as QrLabelSizePreset)?.IsCustom == true;
            // The preview is redrawn on a size or product change; edits to the other boxes show
            // only after Generate Preview.
            RefreshPreview();
        };
        _cmbProduct.SelectedIndexChanged += (_, _) => ApplyProduct();
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        Load += async (_, _) => await LoadAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Order matters here: _rowMap is parsed before the size is selected, so the
    /// SelectedIndexChanged raised by that selection can override the labels per row just taken
    /// from the layout. For example, if the layout says 2 per row and the map remembers 3 for the
    /// saved preset, the box ends on 3.
    /// </summary>
    private async Task LoadAsync()
    {
        var settings = SessionContext.Bootstrap?.Settings;
        var layout = PrinterSettingsHelper.ReadQrLayout(settings);
        _rowMap = QrLabelSizes.ParseSizeRowMap(settings != null && settings.TryGetValue(QrLabelSizes.SettingSizeRowMap, out var map) ? map : null);
        _numPerRow.Value = QrLabelSizes.ClampLabelsPerRow(layout.LabelsPerRow);
        // With no saved selection, the id "settings" is looked up instead.
        var selected = settings != null && settings.TryGetValue(QrLabelSizes.SettingSelectedId, out var sel) ? sel : "settings";
        _cmbSize.SelectedItem = QrLabelSizes.Find(selected);
        // The shop name defaults to the business name, and ApplyProduct does not overwrite it.
        _txtShop.Text = SessionContext.BusinessName ?? "";
        try
        {
            // Both lists are fetched before any item is added, so a failure in either fetch leaves
            // the product list empty and only the message explains why.
            var fps = await FinishedProductListHelper.LoadActiveAsync(_api).ConfigureAwait(true);
            var prs = await ProductListHelper.LoadActiveAsync(_api).ConfigureAwait(true);
            // FP items come first in the list, then PR items, each tagged with its kind.
            foreach (var fp in fps)
                _cmbProduct.Items.Add(new Pick("FP", fp.ItemCode, fp.ProductName, fp.Barcode, fp.DefaultUom, fp.Mrp, fp.SpecialPrice));
            foreach (var pr in prs)
                _cmbProduct.Items.Add(new Pick("PR", pr.ItemCode, pr.ProductName, pr.Barcode, pr.DefaultUom, pr.Mrp, pr.SpecialPrice));
            _lblStatus.Text = $"{_cmbProduct.Items.Count} products loaded.";
        }
        catch (Exception ex)
        {
            _lblStatus.Text = "Could not load products.";
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Overwrites the code, name, UOM, prices and both dates from the pick, but keeps the shop
    /// name, the batch and any unit already typed.
    /// </summary>
    private void ApplyProduct()
    {
        if (_cmbProduct.SelectedItem is not Pick p)
            return;
        // Strips commas, parses invariantly and clamps to the boxes' range, giving 0 on failure:
        // "1,250.50" becomes 1250.50 and "abc" becomes 0.
        static decimal Dec(string s) => decimal.TryParse(s.Replace(",", ""), NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? Math.Max(0, Math.Min(9999999, d)) : 0m;
        // No stored barcode: the item code is what the QR code carries.
        _txtCode.Text = p.Barcode.Length > 0 ? p.Barcode : p.ItemCode;
        _txtName.Text = p.Name;
        // A blank UOM falls back to "PCS".
        _txtUom.Text = string.IsNullOrWhiteSpace(p.Uom) ? "PCS" : p.Uom;
        if (_txtUnit.Text.Length == 0)
            _txtUnit.Text = "1";
        _numMrp.Value = Dec(p.Mrp);
        // A special price that is missing, unparseable or 0 falls back to the MRP: Sp "" with Mrp
        // "120" gives 120 for both.
        _numSp.Value = Dec(p.Sp) > 0 ? Dec(p.Sp) : _numMrp.Value;
        _dtPacked.Value = IstTimeHelper.Today;
        // Expiry defaults to four months after today, replacing any date entered earlier.
        _dtExpiry.Value = IstTimeHelper.Today.AddMonths(4);
        RefreshPreview();
    }

    /// <summary>
    /// The QR settings as a sticker layout at the chosen label size: "From settings" keeps the
    /// settings' size, a preset or the custom size replaces it, and labels per row come from the box.
    /// </summary>
    private BarcodeStickerLayout CurrentLayout()
    {
        // Settings are read again on every call, so preview and print use the current session
        // settings rather than a copy kept by the form.
        var qr = PrinterSettingsHelper.ReadQrLayout(SessionContext.Bootstrap?.Settings);
        QrLabelSizes.ApplyToLayout(qr,
            QrLabelSizes.Resolve(_cmbSize.SelectedItem as QrLabelSizePreset, (double)_numCustomW.Value, (double)_numCustomH.Value),
            (int)_numPerRow.Value);
        // The QR-specific values travel in the barcode layout's fields: QrSizePercent goes to
        // BarcodeHeightPercent, ShowQr to ShowBarcode and ShowQrText to ShowBarcodeText.
        return new BarcodeStickerLayout
        {
            LabelsPerRow = qr.LabelsPerRow, WidthMm = qr.WidthMm, HeightMm = qr.HeightMm, BarcodeHeightPercent = qr.QrSizePercent,
            ShowShopName = qr.ShowShopName, ShowProductName = qr.ShowProductName, ShowUnit = qr.ShowUnit, ShowBarcode = qr.ShowQr,
            ShowBarcodeText = qr.ShowQrText, ShowItemCode = qr.ShowItemCode, ShowBatchNumber = qr.ShowBatchNumber, ShowMrp = qr.ShowMrp,
            ShowSellingPrice = qr.ShowSellingPrice, ShowPackedDate = qr.ShowPackedDate, ShowExpiryDate = qr.ShowExpiryDate, ShowHsn = qr.ShowHsn,
            IncludeUnitInScanCode = qr.IncludeUnitInScanCode, FontShopPt = qr.FontShopPt, FontProductPt = qr.FontProductPt,
            FontPricePt = qr.FontPricePt, FontDatePt = qr.FontDatePt, FontHriPt = qr.FontHriPt, FontItemCodePt = qr.FontItemCodePt,
            BoldShop = qr.BoldShop, BoldProduct = qr.BoldProduct, BoldPrice = qr.BoldPrice, BoldDate = qr.BoldDate
        };
    }

    /// <summary>
    /// Text fields are trimmed and dates are cut to midnight. ItemCode is "" when the product box
    /// holds typed text instead of a pick, while BarcodeId is whatever the code box holds.
    /// </summary>
    private BarcodeStickerPayload Payload() => new()
    {
        ShopName = _txtShop.Text.Trim(),
        ProductName = _txtName.Text.Trim(),
        UnitValue = _txtUnit.Text.Trim(),
        MeasureUnitCode = _txtUom.Text.Trim(),
        BarcodeId = _txtCode.Text.Trim(),
        ItemCode = (_cmbProduct.SelectedItem as Pick)?.ItemCode ?? "",
        BatchNumber = _txtBatch.Text.Trim(),
        MRP = _numMrp.Value,
        SellingPrice = _numSp.Value,
        PackedDate = _dtPacked.Value.Date,
        ExpiryDate = _dtExpiry.Value.Date
    };

    private void RefreshPreview()
    {
        var old = _picPreview.Image;
        // Nothing is drawn while both the code and the name are blank.
        _picPreview.Image = _txtCode.Text.Trim().Length == 0 && _txtName.Text.Trim().Length == 0
            ? null
            : BarcodeStickerPrinter.RenderPreviewRowBitmap(Payload(), CurrentLayout(), qr: true);
        // The old bitmap is disposed only after the picture box holds the new one, so the box
        // never shows a disposed image, and each refresh releases the previous bitmap's GDI
        // resources.
        old?.Dispose();
    }

    /// <summary>
    /// Needs a QR code value, then computes the sticker count, reserves it and prints to the
    /// configured QR printer; a print exception is reported in a message box.
    /// </summary>
    private async Task PrintAsync()
    {
        var payload = Payload();
        if (payload.BarcodeId.Length == 0)
        {
            MessageBox.Show(this, "Enter a QR code value (or select a product).", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var layout = CurrentLayout();
        // Max(1, ...) stops a per-row value of zero from producing zero stickers.
        var cols = Math.Max(1, layout.LabelsPerRow);
        // The total is rows times labels per row, capped at 999: 5 rows of 3 print 15 stickers,
        // and 400 rows of 3 print 999.
        var copies = Math.Min(999, (int)_numRows.Value * cols);
        // The reservation comes before printing; a non-null result is an error text, which is
        // shown as it is, and nothing prints.
        var reserveError = await LabelPrintQuota.ReserveAsync(_api, "QR", copies).ConfigureAwait(true);
        if (reserveError != null)
        {
            MessageBox.Show(this, reserveError, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // A blank printer name is passed as null, which the status text reports as the default
        // printer.
        var printer = PrinterSettingsHelper.ResolveQrPrinter(SessionContext.Bootstrap?.Settings);
        try
        {
            BarcodeStickerPrinter.Print(payload, copies, string.IsNullOrWhiteSpace(printer) ? null : printer, layout, qr: true);
            _lblStatus.Text = $"Sent {_numRows.Value} row(s) × {cols} = {copies} sticker(s) to {(string.IsNullOrWhiteSpace(printer) ? "default printer" : printer)}.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Print failed: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Prices stay as the list's strings and are parsed by ApplyProduct. ToString gives text such
    /// as "FP: code - name", or "FP: name" when there is no item code, and autocomplete matches
    /// against that text.
    /// </summary>
    private sealed record Pick(string Kind, string ItemCode, string Name, string Barcode, string Uom, string Mrp, string Sp)
    {
        public override string ToString() => $"{Kind}: {(ItemCode.Length > 0 ? ItemCode + " - " : "")}{Name}";
    }
}
