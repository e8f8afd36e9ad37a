/*
 * Loads product-master rows into the shared _productAll list, reads the /settings response into
 * form fields and applies them to the grid and controls, and keeps measure-stock rows (a measured
 * amount with a unit) in step with their stock quantity and rate. LoadBillingSettingsAsync sets
 * _enableMeasureStock and _enableWeighingScale, and these gate every measure method below. Measure
 * rows are recalculated in two directions: RecalculateMeasureRow turns the measure into Qty, and
 * RecalculateMeasureRowFromQty turns Qty back into a measure. Both go through MeasureStockUiHelper
 * and ApplyResolvedMeasure, with _updatingMeasureRow raised while they write cells. Scale readings
 * arrive on the listener's thread and are marshalled onto the UI thread before they touch the
 * current row.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using WinPrint = System.Drawing.Printing.PrintDocument;

namespace PelleVo.UI.Forms;

public sealed partial class BillingFormErp : Form, IAppBarShortcutsProvider
{
    /// <summary>
    /// Replaces only the product-master entries in _productAll and leaves finished-product and
    /// combo-pack entries in place, so a reload does not duplicate master products.
    /// </summary>
    private async Task ReloadOrganicProductsAsync()
    {
        // Example: an entry with ProductId 5, FinishedProductId 0 and ComboPackId 0 is removed;
        // the same entry with ComboPackId 3, or with FinishedProductId 7, is kept.
        _productAll.RemoveAll(x => x.ProductId > 0 && x.FinishedProductId <= 0 && !(x.ComboPackId > 0));
        // The removal runs before this await, so the list lacks master products until the fetched
        // rows are added back.
        var rowsOr = await GetAllMasterRowsAsync("/masters/products");
        AddOrganicProductRows(rowsOr);
    }

    private void AddOrganicProductRows(List<JsonElement> rows)
    {
        // A null list is treated as empty, so nothing is added.
        foreach (var row in rows ?? new List<JsonElement>())
        {
            // Only an explicit JSON false skips the row. A missing IsActive, or any other value
            // kind, keeps it.
            if (row.TryGetProperty("IsActive", out var activeEl)
                && activeEl.ValueKind == JsonValueKind.False)
                continue;

            // Rows without a positive ProductId are dropped. ProductId > 0 together with
            // FinishedProductId 0 is what the reload filter uses to find these entries again.
            var pid = row.TryGetProperty("ProductId", out var ipEl) ? JsonInt(ipEl) : 0;
            if (pid <= 0)
                continue;

            // Barcode and ImagePath are read only when they are JSON strings, and are trimmed, so
            // a whitespace-only image path gives HasImage false.
            var bcOr = row.TryGetProperty("Barcode", out var bcEl) && bcEl.ValueKind == JsonValueKind.String
                ? (bcEl.GetString() ?? "").Trim()
                : "";
            var imgPathOr = row.TryGetProperty("ImagePath", out var imgPathEl) && imgPathEl.ValueKind == JsonValueKind.String
                ? (imgPathEl.GetString() ?? "").Trim()
                : "";

            // StockQty stays null when the quantity column is absent, while the other numbers
            // default to 0. StockMeasureMode defaults to "COUNT" and the unit fields default to
            // empty strings.
            _productAll.Add(new ProductItem
            {
                FinishedProductId = 0,
                ProductId = pid,
                CategoryId = row.TryGetProperty("CategoryId", out var categoryEl) ? JsonInt(categoryEl) : 0,
                CategoryName = row.TryGetProperty("CategoryName", out var categoryNameEl) && categoryNameEl.ValueKind == JsonValueKind.String ? categoryNameEl.GetString() ?? "" : "",
                ItemCode = row.TryGetProperty(ColItemCode, out var icEl) ? icEl.GetString() ?? "" : "",
                ProductName = row.TryGetProperty(ColProductName, out var pnEl) ? pnEl.GetString() ?? "" : "",
                Thanglish = row.TryGetProperty("Thanglish", out var th) && th.ValueKind == JsonValueKind.String ? th.GetString() ?? "" : "",
                HsnCode = row.TryGetProperty(ColHsn, out var hsnEl) ? hsnEl.GetString() ?? "" : "",
                Barcode = bcOr,
                HasImage = imgPathOr.Length > 0,
                SgstPercent = row.TryGetProperty(ColSgst, out var se) ? ScalarNumber(se) : 0,
                CgstPercent = row.TryGetProperty(ColCgst, out var ce) ? ScalarNumber(ce) : 0,
                Mrp = row.TryGetProperty("Mrp", out var mr) ? ScalarNumber(mr) : 0,
                StockQty = row.TryGetProperty(ColQty, out var qe) ? ScalarNumber(qe) : null,
                StockMeasureMode = JsonString(row, ColStockMeasureMode, "COUNT"),
                SellPriceUom = JsonString(row, ColSellPriceUom, ""),
                DefaultUom = JsonString(row, "DefaultUom", "")
            });
        }
    }

    /// <summary>
    /// On a failed call, or a response with no settings object, only the GST mode is set to
    /// Inclusive and every other field keeps the value it already had.
    /// </summary>
    private async Task LoadBillingSettingsAsync()
    {
        var st = await GetStartupAsync("/settings");

        if (!st.Success
            || st.Data is not { } root
            || !root.TryGetProperty("settings", out var settings)
            || settings.ValueKind != JsonValueKind.Object)
        {
            SetGstCalculationMode("Inclusive");
            return;
        }

        _customerPartyDisplayOrder = ParsePartyDisplayOrder(
            settings.TryGetProperty("CustomerPartyDisplayOrder", out var customerPartyOrderEl) ? customerPartyOrderEl.GetString() : null);
        _dealerPartyDisplayOrder = ParsePartyDisplayOrder(
            settings.TryGetProperty("DealerPartyDisplayOrder", out var dealerPartyOrderEl) ? dealerPartyOrderEl.GetString() : null);
        // Both party-code read-only flags default to true when the setting is absent.
        _customerCodeReadOnly = ReadBoolSetting(settings, "CustomerCodeReadOnly", true);
        _dealerCodeReadOnly = ReadBoolSetting(settings, "DealerCodeReadOnly", true);

        // GST counts as enabled when the key is missing, and JsonBool falls back to true as well.
        if (settings.TryGetProperty("EnableGst", out var enableGstEl))
            _enableGstSetting = JsonBool(enableGstEl, true);
        else
            _enableGstSetting = true;

        _defaultGstCalculationMode = settings.TryGetProperty("BillingGstCalculationMode", out var gstModeEl) && gstModeEl.ValueKind == JsonValueKind.String
            ? gstModeEl.GetString() ?? "Inclusive"
            : "Inclusive";

        // With GST disabled, the active mode is forced to WithoutGst, while
        // _defaultGstCalculationMode still holds the configured mode.
        if (!_enableGstSetting)
        {
            SetGstCalculationMode(PelleVo.UI.Helpers.GstCalculationHelper.ToApiValue(PelleVo.UI.Helpers.GstCalculationMode.WithoutGst));
        }
        else
        {
            SetGstCalculationMode(_defaultGstCalculationMode);
        }
        ApplyGstModeUiFromSettings();

        // This field is assigned only when the key is present; otherwise it keeps its earlier
        // value, which then drives the IGST checkbox.
        if (settings.TryGetProperty("EnableIgst", out var enableIgstEl)) _enableIgstSetting = JsonBool(enableIgstEl, false);

        _chkUseIgstOnBill.Checked = _enableIgstSetting;
        _invoiceTitle = settings.TryGetProperty("InvoiceTitle", out var titleEl) ? titleEl.GetString() ?? "" : "";
        _defaultCreditCustomer = ReadBoolSetting(settings, "CreditDefaultCustomer", false);
        _defaultCreditDealer = ReadBoolSetting(settings, "CreditDefaultDealer", false);
        _showSmsButton = ReadBoolSetting(settings, "BillingShowSmsButton", true);
        _showWhatsappButton = ReadBoolSetting(settings, "BillingShowWhatsappButton", true);
        // In order mode, bill-only products are off whatever the setting says, and the
        // custom-product button is hidden to match.
        _allowBillOnlyProducts = !_orderMode && ReadBoolSetting(settings, "AllowBillOnlyProducts", true);
        _btnCustomProduct.Visible = _allowBillOnlyProducts;
        // Custom columns must be loaded from settings before ApplyCustomColumnsToGrid reads them.
        PelleVo.UI.Helpers.BillingCustomColumns.LoadFromJsonElement(settings);
        ApplyCustomColumnsToGrid();
        _showModeOfDelivery = ReadBoolSetting(settings, "BillingShowModeOfDelivery", false);
        // Shipping charges and remarks are always off in order mode. The Update…Visibility calls
        // below run after all four flags are set.
        _showShippingCharges = !_orderMode && ReadBoolSetting(settings, "BillingShowShippingCharges", false);
        _showRemarks = !_orderMode && ReadBoolSetting(settings, "BillingRemarksEnabled", false);
        _showReferralCoupons = ReadBoolSetting(settings, "EnableReferralCoupons", false);
        UpdateModeOfDeliveryVisibility();
        UpdateShippingChargesVisibility();
        UpdateRemarksVisibility();
        UpdateReferralCouponVisibility();
        _showPreviewButton = ReadBoolSetting(settings, "BillingShowPrintPreviewIcon", true);
        _showPdfButton = ReadBoolSetting(settings, "BillingShowPdfButton", true);
        _showSaveSuccessMessage = ReadBoolSetting(settings, "BillingShowSaveSuccessMessage", true);
        _confirmCreditOnSave = ReadBoolSetting(settings, "BillingConfirmCreditOnSave", true);
        _overpayAsAdvanceSetting = !_orderMode && ReadBoolSetting(settings, "BillingOverpayAsAdvance", true);
        // Order mode reads the SalesOrder keys first and falls back to the matching Billing keys.
        // For example, when UiShowProductImageSalesOrderDesktop is absent, the
        // UiShowProductImageBillingDesktop value (default false) is used.
        if (_orderMode)
        {
            _showProductImages = ReadBoolSetting(settings, "UiShowProductImageSalesOrderDesktop", ReadBoolSetting(settings, "UiShowProductImageBillingDesktop", false));
            _displayCategoryLeft = ReadBoolSetting(settings, "UiSalesOrderDisplayCategoryLeftDesktop", ReadBoolSetting(settings, "UiBillingDisplayCategoryLeftDesktop", false));
            _showCategoryImagesLeft = ReadBoolSetting(settings, "UiSalesOrderShowCategoryImagesLeftDesktop", ReadBoolSetting(settings, "UiBillingShowCategoryImagesLeftDesktop", false));
            _productsPerRowDesktop = ParseProductsPerRowDesktop(ReadStringSetting(settings, "UiSalesOrderProductsPerRowDesktop") ?? ReadStringSetting(settings, "UiBillingProductsPerRowDesktop"));
            _categoryLeftFontSizeDesktop = ReadStringSetting(settings, "UiSalesOrderCategoryLeftFontSizeDesktop") ?? ReadStringSetting(settings, "UiBillingCategoryLeftFontSizeDesktop") ?? "Default";
            _requirePartyOnBill = ReadBoolSetting(settings, "SalesOrderRequirePartyName", false);
            // This replaces the invoice title read earlier; a blank or whitespace title becomes
            // "SALES ORDER".
            _invoiceTitle = settings.TryGetProperty("SalesOrderTitle", out var orderTitleEl) ? orderTitleEl.GetString() ?? "" : "";
            if (string.IsNullOrWhiteSpace(_invoiceTitle))
                _invoiceTitle = "SALES ORDER";
            // These override the billing preview and PDF flags set just above.
            _showPreviewButton = ReadBoolSetting(settings, "SalesOrderShowPrintPreviewIcon", true);
            _showPdfButton = ReadBoolSetting(settings, "SalesOrderShowPdfButton", true);
            // Lookup order: SalesOrderPaperSize, then BillingPaperSize, then "A5". A JSON null
            // value also yields "A5".
            _billPaperSize = settings.TryGetProperty("SalesOrderPaperSize", out var orderPaperEl)
                ? orderPaperEl.GetString() ?? "A5"
                : (settings.TryGetProperty("BillingPaperSize", out var billPaperEl) ? billPaperEl.GetString() ?? "A5" : "A5");
        }
        else
        {
            _showProductImages = ReadBoolSetting(settings, "UiShowProductImageBillingDesktop", false);
            _displayCategoryLeft = ReadBoolSetting(settings, "UiBillingDisplayCategoryLeftDesktop", false);
            _showCategoryImagesLeft = ReadBoolSetting(settings, "UiBillingShowCategoryImagesLeftDesktop", false);
            _productsPerRowDesktop = ParseProductsPerRowDesktop(
                settings.TryGetProperty("UiBillingProductsPerRowDesktop", out var ppr) && ppr.ValueKind == JsonValueKind.String
                    ? ppr.GetString()
                    : null);
            _categoryLeftFontSizeDesktop = settings.TryGetProperty("UiBillingCategoryLeftFontSizeDesktop", out var cfs) && cfs.ValueKind == JsonValueKind.String
                ? cfs.GetString() ?? "Default"
                : "Default";
            _requirePartyOnBill = ReadBoolSetting(settings, "BillingRequirePartyOnBill", true);
        }
        _roundOffGrandTotal = ReadBoolSetting(settings, "BillingRoundOffGrandTotal", false);
        _allowCustomerAmount = ReadBoolSetting(settings, "BillingAllowCustomerAmount", false);
        _showLineTotal = ReadBoolSetting(settings, "BillingShowLineTotal", true);
        _enableMeasureStock = ReadBoolSetting(settings, "BillingEnableMeasureStock", false);
        // The scale can be on only while measure stock is on.
        _enableWeighingScale = _enableMeasureStock && ReadBoolSetting(settings, "BillingEnableWeighingScale", false);
        // The measure columns are shown or hidden, and the scale is started, only after both flags
        // are set.
        ApplyMeasureStockUi();
        StartWeighingScaleIfEnabled();
        _enforceStockOnBill = ReadBoolSetting(settings, "BillingEnforceStockOnBill", true);
        var specialModeRaw = ReadStringSetting(settings, "BillingDefaultSpecialPriceMode");
        // Any value other than CustomerAmount (case-insensitive), including a missing one, maps to
        // FirstSpecialPrice.
        _defaultSpecialPriceMode = string.Equals(specialModeRaw, "CustomerAmount", StringComparison.OrdinalIgnoreCase)
            ? "CustomerAmount" : "FirstSpecialPrice";
        ApplyRateColumnVisibility();
        ApplyLineTotalColumnVisibility();
        ApplyOrderAmountVisibility();
        // Auto-filling Paid and including the previous balance are both off in order mode.
        _autoFillPaidWithGrandTotal = !_orderMode && ReadBoolSetting(settings, "BillingAutoFillPaidWithGrandTotal", false);
        _includePreviousBalance = !_orderMode && ReadBoolSetting(settings, "BillingIncludePreviousBalance", false);
        _showProductCountSummary = ReadBoolSetting(settings, "BillingShowProductCountSummary", true);
        _printProductCountSummary = ReadBoolSetting(settings, "BillingPrintProductCountSummary", false);
        _voiceAnnounceProductCount = ReadBoolSetting(settings, "BillingVoiceAnnounceProductCount", false);
        UpdateRoundOffRowVisibility();
        UpdatePreviousBalanceRowVisibility();
        UpdateProductCountRowVisibility();
        RefreshPreviousBalanceAsync();
        _createNewBillOnEditBill = ReadBoolSetting(settings, "CreateNewBillOnEditBill", true);
        _allowDuplicateBillSameDayPerParty = ReadBoolSetting(settings, "AllowDuplicateBillSameDayPerParty", true);
        _showBilledPartyWhenDuplicateNotAllowed = ReadBoolSetting(settings, "ShowBilledPartyWhenDuplicateNotAllowed", true);
        _saveActionMode = settings.TryGetProperty("BillingSaveAction", out var actEl) ? actEl.GetString() ?? "Save Bill" : "Save Bill";
        // Order mode always uses "Save Bill", whatever action is configured.
        if (_orderMode)
            _saveActionMode = "Save Bill";
        _defaultPrinter = settings.TryGetProperty("BillingDefaultPrinter", out var printerEl) ? printerEl.GetString() ?? "" : "";
        var thermalPrinter = settings.TryGetProperty("PrinterBillThermalPrinter", out var thermalEl) ? thermalEl.GetString() ?? "" : "";
        var standardPrinter = settings.TryGetProperty("PrinterBillStandardPrinter", out var standardEl) ? standardEl.GetString() ?? "" : "";
        // Printer names are copied into the bootstrap settings only when non-blank, so a blank
        // value here never clears an entry already held there.
        var sm = SessionContext.Bootstrap?.Settings;
        if (sm != null)
        {
            if (!string.IsNullOrWhiteSpace(thermalPrinter))
                sm["PrinterBillThermalPrinter"] = thermalPrinter;
            if (!string.IsNullOrWhiteSpace(standardPrinter))
                sm["PrinterBillStandardPrinter"] = standardPrinter;
            if (!string.IsNullOrWhiteSpace(_defaultPrinter))
                sm["BillingDefaultPrinter"] = _defaultPrinter;
        }
        // Bill mode reads its paper size here; order mode already set it above.
        if (!_orderMode)
        {
            _billPaperSize = settings.TryGetProperty("BillingPaperSize", out var sizeEl) ? sizeEl.GetString() ?? "A5" : "A5";
        }
        // The default credit state follows the party type currently in use.
        _chkCredit.Checked = IsDealerMode() ? _defaultCreditDealer : _defaultCreditCustomer;
        ApplyBillingActionVisibility();
        if (_orderMode)
        {
            ApplyOrderModeUi();
        }
        ApplyIgstVisibility();
        ApplyProductImageUi();
        ApplyPartyRequirementUi();
        ApplyCategoryCatalogUi();
        RecalculateSummary();

        // Column widths are loaded and applied last, after the steps above that change column
        // visibility.
        _billingColWidths = PelleVo.UI.Helpers.GridColumnWidthHelper.LoadWidthsFromJson(
            settings,
            PelleVo.UI.Helpers.BillingGridColumnSettings.Columns);
        ApplyBillingGridColumnLayout();
    }

    /// <summary>
    /// Shows or hides both measure columns together. The Contains checks allow grids that lack
    /// either column.
    /// </summary>
    private void ApplyMeasureStockUi()
    {
        if (_grid.Columns.Contains(ColMeasure))
        {
            _grid.Columns[ColMeasure].Visible = _enableMeasureStock;
        }
        if (_grid.Columns.Contains(ColMeasureUnit))
        {
            _grid.Columns[ColMeasureUnit].Visible = _enableMeasureStock;
        }
    }

    private void StartWeighingScaleIfEnabled()
    {
        // Any previous listener is disposed first, so reloading settings never leaves two
        // listeners attached.
        _weighingScale?.Dispose();
        _weighingScale = null;
        // No listener runs in order mode or when the scale is off; the field stays null.
        if (!_enableWeighingScale || _orderMode) return;

        try
        {
            _weighingScale = new WeighingScaleListener(SessionContext.Bootstrap?.Settings);
            _weighingScale.WeightReceived += OnScaleWeightReceived;
            _weighingScale.Start();
        }
        catch
        {
            _weighingScale?.Dispose();
            _weighingScale = null;
        }
    }

    private void OnScaleWeightReceived(object? sender, decimal grams)
    {
        // Zero or negative readings and readings after the form is disposed are ignored.
        if (IsDisposed || grams <= 0) return;
        if (InvokeRequired)
        {
            // Grid cells must be changed on the UI thread, so readings from other threads are
            // queued with BeginInvoke.
            BeginInvoke(() => SetActiveMeasureQtyFromScale(grams));
            return;
        }
        SetActiveMeasureQtyFromScale(grams);
    }

    /// <summary>The scale's grams go into the measure of the current weight row, in its unit.</summary>
    private void SetActiveMeasureQtyFromScale(decimal grams)
    {
        var row = _grid.CurrentRow;
        // Only the current row is updated, and only if it is a saved measure row; otherwise the
        // reading is dropped.
        if (row == null || row.IsNewRow || !IsMeasureRow(row)) return;
        var unit = PelleVo.UI.Helpers.MeasureStockUiHelper.NormalizeUomCode(Convert.ToString(row.Cells[ColMeasureUnit].Value));
        // The reading is converted from GM into the row's unit, or kept in GM when the unit cell
        // is blank. A null result leaves the row unchanged.
        var measure = PelleVo.UI.Helpers.MeasureStockUiHelper.ConvertMeasureQty(grams, "GM", unit.Length > 0 ? unit : "GM");
        if (measure is null) return;
        row.Cells[ColMeasure].Value = PelleVo.UI.Helpers.MeasureStockUiHelper.FormatDec(measure.Value);
        // Qty is recalculated from the new measure, then the bill totals are recalculated.
        RecalculateMeasureRow(row);
        RecalculateSummary();
    }

    /// <summary>
    /// These wrappers forward to MeasureStockUiHelper, so mode and unit rules live in one place.
    /// </summary>
    private static bool IsMeasureMode(string mode) => PelleVo.UI.Helpers.MeasureStockUiHelper.IsMeasureMode(mode);

    private static string NormalizeMeasureMode(string mode) => PelleVo.UI.Helpers.MeasureStockUiHelper.NormalizeMeasureMode(mode);

    private static string NormalizeSellUom(string sellUom, string mode) => PelleVo.UI.Helpers.MeasureStockUiHelper.NormalizeSellUom(sellUom, mode);

    private static string DefaultStockUom(string mode) => PelleVo.UI.Helpers.MeasureStockUiHelper.DefaultStockUom(mode);

    /// <summary>
    /// Rebuilds the row's unit dropdown for the given mode; rows that are not in a measure mode get
    /// an empty, read-only dropdown with no value.
    /// </summary>
    private void ApplyMeasureUnitOptionsToRow(
        DataGridViewRow row,
        string mode,
        string? sellPriceUom = null,
        string? defaultUom = null,
        bool setDefaultValue = true)
    {
        if (!_grid.Columns.Contains(ColMeasureUnit)) return;
        // Rows whose unit cell is not a combo box are left untouched.
        if (row.Cells[ColMeasureUnit] is not DataGridViewComboBoxCell combo) return;

        var m = NormalizeMeasureMode(mode);
        combo.Items.Clear();

        if (!IsMeasureMode(m))
        {
            combo.Value = null;
            combo.ReadOnly = true;
            return;
        }

        foreach (var unit in PelleVo.UI.Helpers.MeasureStockUiHelper.MeasureUnitOptions(m))
            combo.Items.Add(unit);

        combo.ReadOnly = false;

        // With setDefaultValue false, the current Value is kept even if it is not among the
        // rebuilt items; ApplyResolvedMeasure uses this and sets the unit itself.
        if (!setDefaultValue)
            return;

        var resolvedDefaultUom = PelleVo.UI.Helpers.MeasureStockUiHelper.ResolveDefaultMeasureUom(m, sellPriceUom, defaultUom);
        // The cell value survives Items.Clear, so a unit the user already picked is kept whenever
        // the new mode still offers it; otherwise the resolved default is used.
        var currentMeasureUom = PelleVo.UI.Helpers.MeasureStockUiHelper.NormalizeUomCode(Convert.ToString(combo.Value));

        if (!string.IsNullOrEmpty(currentMeasureUom) && combo.Items.Contains(currentMeasureUom))
            combo.Value = currentMeasureUom;
        else
            combo.Value = resolvedDefaultUom;
    }

    /// <summary>
    /// Copies the product master's measure mode and sell-price unit onto the row, then rebuilds its
    /// unit options.
    /// </summary>
    private void SyncMeasureUnitOptionsFromProductMaster(DataGridViewRow row, bool setDefaultValue = true)
    {
        if (!_enableMeasureStock || row.IsNewRow) return;

        var prodId = int.TryParse(Convert.ToString(row.Cells[ColProductId].Value), out var pidSync) ? pidSync : 0;
        var fpId = int.TryParse(Convert.ToString(row.Cells[ColFinishedProductId].Value), out var fpidSync) ? fpidSync : 0;

        // The product is matched by ProductId when positive; otherwise by a finished-product entry
        // whose ProductId is 0.
        var product = _productAll.FirstOrDefault(x =>
            prodId > 0 ? x.ProductId == prodId : (fpId > 0 && x.FinishedProductId == fpId && x.ProductId == 0));

        // When no product matches, the mode and sell unit already stored in the row's cells are
        // used, and the read-only state of the measure cells is not changed.
        if (product == null)
        {
            var mode = Convert.ToString(row.Cells[ColStockMeasureMode].Value);
            var sellUom = Convert.ToString(row.Cells[ColSellPriceUom].Value);
            ApplyMeasureUnitOptionsToRow(row, mode, sellUom, null, setDefaultValue);
            return;
        }

        row.Cells[ColStockMeasureMode].Value = NormalizeMeasureMode(product.StockMeasureMode);
        row.Cells[ColSellPriceUom].Value = NormalizeSellUom(product.SellPriceUom, product.StockMeasureMode);
        ApplyMeasureUnitOptionsToRow(
            row,
            product.StockMeasureMode,
            product.SellPriceUom,
            product.DefaultUom,
            setDefaultValue);

        // The measure and unit cells are editable only for products in a measure mode.
        var isMeasure = IsMeasureMode(product.StockMeasureMode);
        row.Cells[ColMeasure].ReadOnly = !isMeasure;
        row.Cells[ColMeasureUnit].ReadOnly = !isMeasure;
    }

    private bool IsMeasureRow(DataGridViewRow row)
    {
        // This returns false whenever measure stock is disabled, so every recalculation below does
        // nothing in that case.
        if (!_enableMeasureStock || row == null || row.IsNewRow) return false;
        if (!_grid.Columns.Contains(ColStockMeasureMode)) return false;
        return IsMeasureMode(Convert.ToString(row.Cells[ColStockMeasureMode].Value));
    }

    /// <summary>
    /// The stock unit comes from the product master's DefaultUom when it normalizes to non-empty;
    /// otherwise from the mode's default stock unit.
    /// </summary>
    private string ResolveRowStockUom(DataGridViewRow row, string mode)
    {
        var fp = int.TryParse(Convert.ToString(row.Cells[ColFinishedProductId].Value), out var fpId) ? fpId : 0;
        var pid = int.TryParse(Convert.ToString(row.Cells[ColProductId].Value), out var productId) ? productId : 0;
        var product = _productAll.FirstOrDefault(x =>
            pid > 0 ? x.ProductId == pid : (x.FinishedProductId == fp && x.ProductId == 0));
        var masterDefault = PelleVo.UI.Helpers.MeasureStockUiHelper.NormalizeUomCode(product?.DefaultUom);
        if (!string.IsNullOrEmpty(masterDefault)) return masterDefault;
        return DefaultStockUom(mode);
    }

    /// <summary>
    /// Price lookup order: a positive PricePerSellUom cell, then the selected special-price option,
    /// then the Rate cell. Example: PricePerSellUom empty and the selected option priced 120 gives
    /// 120.
    /// </summary>
    private decimal GetMeasureCatalogPrice(DataGridViewRow row)
    {
        var perSell = DecimalCell(row.Cells[ColPricePerSellUom].Value);
        if (perSell > 0) return perSell;

        var selectedKey = Convert.ToString(row.Cells[ColSp].Value) ?? "";
        if (row.Cells[ColSp] is DataGridViewComboBoxCell spCell && spCell.DataSource is IEnumerable<PriceOption> options)
        {
            var selected = options.FirstOrDefault(x => string.Equals(x.Key, selectedKey, StringComparison.OrdinalIgnoreCase));
            // A customer-amount option carries no fixed price, so the rate typed on the row is
            // used instead.
            if (selected != null && IsCustomerAmountKey(selected.Key)) return DecimalCell(row.Cells[ColRate].Value);
            if (selected != null && selected.Price > 0) return selected.Price;
        }

        return DecimalCell(row.Cells[ColRate].Value);
    }

    private void ApplyResolvedMeasure(
        DataGridViewRow row,
        PelleVo.UI.Helpers.MeasureStockUiHelper.ResolvedMeasure resolved,
        decimal catalogPrice,
        bool writeMeasure,
        bool writeQty)
    {
        // A catalog price of 0 leaves any price already stored on the row in place.
        if (catalogPrice > 0)
            row.Cells[ColPricePerSellUom].Value = PelleVo.UI.Helpers.MeasureStockUiHelper.FormatDec(catalogPrice);

        if (writeMeasure)
            row.Cells[ColMeasure].Value = PelleVo.UI.Helpers.MeasureStockUiHelper.FormatDec(resolved.MeasureQty);

        if (writeQty)
            row.Cells[ColQty].Value = PelleVo.UI.Helpers.MeasureStockUiHelper.FormatDec(resolved.Qty);

        // The rate is always overwritten with the resolved unit rate, in both directions.
        row.Cells[ColRate].Value = PelleVo.UI.Helpers.MeasureStockUiHelper.FormatDec(resolved.UnitRate);

        // The unit is written only when the measure itself is written, that is, when converting
        // from Qty.
        if (writeMeasure && !string.IsNullOrEmpty(resolved.MeasureUom) && _grid.Columns.Contains(ColMeasureUnit))
        {
            try
            {
                if (row.Cells[ColMeasureUnit] is DataGridViewComboBoxCell combo)
                {
                    // An empty dropdown is filled first, without choosing a default, so the
                    // resolved unit can be selected; a unit not in the list is not set.
                    if (combo.Items.Count == 0)
                        ApplyMeasureUnitOptionsToRow(
                            row,
                            Convert.ToString(row.Cells[ColStockMeasureMode].Value),
                            Convert.ToString(row.Cells[ColSellPriceUom].Value),
                            null,
                            false);
                    if (combo.Items.Contains(resolved.MeasureUom))
                        combo.Value = resolved.MeasureUom;
                }
                else
                    row.Cells[ColMeasureUnit].Value = resolved.MeasureUom;
            }
            catch { /* ignore */ }
        }
    }

    /// <summary>
    /// Converts the entered measure into stock Qty and rate; the Measure cell itself is not
    /// rewritten.
    /// </summary>
    private void RecalculateMeasureRow(DataGridViewRow row)
    {
        if (!IsMeasureRow(row)) return;

        // The flag stays raised while this method writes cells and is cleared in finally, even on
        // the early returns.
        _updatingMeasureRow = true;
        try
        {
            var mode = NormalizeMeasureMode(Convert.ToString(row.Cells[ColStockMeasureMode].Value));
            var measureQty = DecimalCell(row.Cells[ColMeasure].Value);
            var measureUom = PelleVo.UI.Helpers.MeasureStockUiHelper.NormalizeUomCode(Convert.ToString(row.Cells[ColMeasureUnit].Value));
            // A blank unit falls back to the mode's default stock unit, and a blank sell-price
            // unit falls back to the mode's default sell-price unit.
            if (string.IsNullOrEmpty(measureUom)) measureUom = DefaultStockUom(mode);
            var sellPriceUom = PelleVo.UI.Helpers.MeasureStockUiHelper.NormalizeUomCode(Convert.ToString(row.Cells[ColSellPriceUom].Value));
            if (string.IsNullOrEmpty(sellPriceUom))
                sellPriceUom = PelleVo.UI.Helpers.MeasureStockUiHelper.DefaultSellPriceUom(mode);

            var stockUom = ResolveRowStockUom(row, mode);
            var catalogPrice = GetMeasureCatalogPrice(row);

            // A zero or negative measure clears Qty and leaves the rate as it was.
            if (measureQty <= 0)
            {
                row.Cells[ColQty].Value = "";
                return;
            }

            var resolved = PelleVo.UI.Helpers.MeasureStockUiHelper.ResolveBillMeasure(
                mode, stockUom, sellPriceUom, measureQty, measureUom, catalogPrice);
            // When the helper cannot resolve the measure, the row is left unchanged.
            if (resolved == null)
                return;

            ApplyResolvedMeasure(row, resolved, catalogPrice, writeMeasure: false, writeQty: true);
        }
        finally
        {
            _updatingMeasureRow = false;
        }
    }

    /// <summary>
    /// The inverse of RecalculateMeasureRow: derives the measure and rate from an entered Qty, and
    /// can also set the unit cell.
    /// </summary>
    private void RecalculateMeasureRowFromQty(DataGridViewRow row)
    {
        if (!IsMeasureRow(row)) return;

        _updatingMeasureRow = true;
        try
        {
            var mode = NormalizeMeasureMode(Convert.ToString(row.Cells[ColStockMeasureMode].Value));
            var qty = DecimalCell(row.Cells[ColQty].Value);
            var measureUom = PelleVo.UI.Helpers.MeasureStockUiHelper.NormalizeUomCode(Convert.ToString(row.Cells[ColMeasureUnit].Value));
            if (string.IsNullOrEmpty(measureUom)) measureUom = DefaultStockUom(mode);
            var sellPriceUom = PelleVo.UI.Helpers.MeasureStockUiHelper.NormalizeUomCode(Convert.ToString(row.Cells[ColSellPriceUom].Value));
            if (string.IsNullOrEmpty(sellPriceUom))
                sellPriceUom = PelleVo.UI.Helpers.MeasureStockUiHelper.DefaultSellPriceUom(mode);

            var stockUom = ResolveRowStockUom(row, mode);
            var catalogPrice = GetMeasureCatalogPrice(row);

            // A zero or negative Qty clears the measure and leaves the rate as it was.
            if (qty <= 0)
            {
                row.Cells[ColMeasure].Value = "";
                return;
            }

            var resolved = PelleVo.UI.Helpers.MeasureStockUiHelper.ResolveBillMeasureFromStockQty(
                mode, stockUom, sellPriceUom, qty, measureUom, catalogPrice);
            if (resolved == null)
                return;

            // The measure and its unit are written here, but Qty is left as the user typed it.
            ApplyResolvedMeasure(row, resolved, catalogPrice, writeMeasure: true, writeQty: false);
        }
        finally
        {
            _updatingMeasureRow = false;
        }
    }
}
