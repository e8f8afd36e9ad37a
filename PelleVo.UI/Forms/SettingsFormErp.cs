/*
 * Sets up the App Settings dialog: a search row, a wrapping tab strip, a tab control and a bottom
 * button bar, stacked in one four-row table. A static table of default values for the settings
 * keys gets extra entries from GridColumnWidthHelper.AddDefaults once per process. The constructor
 * wires the controls together. Save and the two reset buttons call their async handlers, and
 * typing in the search box reaches ApplySettingsSearchFilter through a debouncer. A tab change
 * re-syncs the strip and, unless _suspendTabBuild is set, starts EnsureSelectedTabBuiltAsync.
 * Loading starts only when the form's Load event runs LoadSettingsAsync. The two static
 * column-width events are subscribed for the form's lifetime and removed again in FormClosed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

    public sealed partial class SettingsFormErp : Form
    {
        /// <summary>
        /// Tab strip only — one accent color per <see cref="TabPage"/>.
        /// </summary>
        private static readonly Color[] AppSettingsTabHeaderPalette =
        [
            Color.FromArgb(46, 110, 178),
            Color.FromArgb(108, 72, 156),
            Color.FromArgb(18, 132, 120),
            Color.FromArgb(168, 88, 38),
            Color.FromArgb(62, 122, 72),
        ];

        /// <summary>
        /// Default values for the well-known settings.
        /// </summary>
        private static readonly Dictionary<string, string> RequiredSettings = new(StringComparer.OrdinalIgnoreCase)
        {
            ["CustomerPartyDisplayOrder"] = "Code,Name,Mobile",
            ["DealerPartyDisplayOrder"] = "Code,Name,Mobile",

            ["CustomerCodePrefix"] = "C",
            ["CustomerCodeNumberFormat"] = "00001",
            ["CustomerCodeReadOnly"] = "true",

            ["DealerCodePrefix"] = "D",
            ["DealerCodeNumberFormat"] = "00001",
            ["DealerCodeReadOnly"] = "true",

            ["RawMaterialCodePrefix"] = "RM",
            ["RawMaterialCodeNumberFormat"] = "00001",
            ["RawMaterialCodeReadOnly"] = "true",

            ["FinishedProductCodePrefix"] = "FP",
            ["FinishedProductCodeNumberFormat"] = "00001",
            ["FinishedProductCodeReadOnly"] = "true",

            ["ProductCodePrefix"] = "PR",
            ["ProductCodeNumberFormat"] = "00001",
            ["ProductCodeReadOnly"] = "true",

            ["BusinessTimeZone"] = "Asia/Kolkata",
            ["InvoiceNumberTemplate"] = "{PREFIX}-{FY}-{SEQ}",
            ["InvoiceNumberPrefix"] = "INV",
            ["InvoiceNumberSequenceFormat"] = "000001",
            ["InvoiceNumberStartAt"] = "1",
            ["InvoiceNumberTemplateCustomer"] = "",
            ["InvoiceNumberPrefixCustomer"] = "",
            ["InvoiceNumberSequenceFormatCustomer"] = "",
            ["InvoiceNumberStartAtCustomer"] = "",
            ["InvoiceNumberTemplateDealer"] = "",
            ["InvoiceNumberPrefixDealer"] = "",
            ["InvoiceNumberSequenceFormatDealer"] = "",
            ["InvoiceNumberStartAtDealer"] = "",
            ["InvoiceNumberTemplateWithoutGst"] = "{PREFIX}-{FY}-{SEQ}",
            ["InvoiceNumberPrefixWithoutGst"] = "INV-W",
            ["InvoiceNumberSequenceFormatWithoutGst"] = "000001",
            ["InvoiceNumberStartAtWithoutGst"] = "1",
            ["InvoiceNumberTemplateWithoutGstCustomer"] = "",
            ["InvoiceNumberPrefixWithoutGstCustomer"] = "",
            ["InvoiceNumberSequenceFormatWithoutGstCustomer"] = "",
            ["InvoiceNumberStartAtWithoutGstCustomer"] = "",
            ["InvoiceNumberTemplateWithoutGstDealer"] = "",
            ["InvoiceNumberPrefixWithoutGstDealer"] = "",
            ["InvoiceNumberSequenceFormatWithoutGstDealer"] = "",
            ["InvoiceNumberStartAtWithoutGstDealer"] = "",
            ["PaymentInNumberTemplate"] = "{PREFIX}-{FY}-{SEQ}",
            ["PaymentInNumberPrefix"] = "PI",
            ["PaymentInNumberSequenceFormat"] = "0001",
            ["PaymentInCreditDueDays"] = "30",
            ["NumberFractionDigits"] = "2",
            ["QuantityDisplayMode"] = "Fraction",

            ["CreditDefaultCustomer"] = "false",
            ["CreditDefaultDealer"] = "false",
            ["BillingShowSmsButton"] = "true",
            ["BillingShowWhatsappButton"] = "true",
            ["BillingShowModeOfDelivery"] = "false",
            ["BillingShowShippingCharges"] = "false",
            ["BillingShowPrintPreviewIcon"] = "true",
            ["BillingShowPdfButton"] = "true",
            ["BillingShowBillListTotals"] = "true",
            ["BillingShowBillListTotalsMobile"] = "false",
            ["BillingShowBillListTotalsWeb"] = "false",
            ["BillingShowScrollJumpButtons"] = "true",
            ["BillingShowSelectedPartyBelowSaveMobile"] = "false",
            ["BillingShowSaveSuccessMessage"] = "true",
            ["BillingConfirmCreditOnSave"] = "true",
            ["BillingOverpayAsAdvance"] = "true",
            ["BillingIncludePreviousBalance"] = "false",
            ["BillingShowProductCountSummary"] = "true",
            ["BillingShowLineTotal"] = "true",
            ["BillingPrintProductCountSummary"] = "false",
            ["BillingVoiceAnnounceProductCount"] = "false",
            ["BillingBarcodeScanBeep"] = "true",
            ["BillingQrScanBeep"] = "true",
            ["BillingContinuousScanner"] = "false",
            ["BillingRoundOffGrandTotal"] = "false",
            ["BillingAutoFillPaidWithGrandTotal"] = "false",
            ["BillingAllowCustomerAmount"] = "false",
            ["BillingEnforceStockOnBill"] = "true",
            ["BillingDefaultSpecialPriceMode"] = "FirstSpecialPrice",
            ["BillingGstCalculationMode"] = "Inclusive",
            ["B2bGstCalculationMode"] = "Inclusive",
            ["BillingSaveAction"] = "Save Bill",
            ["CreateNewBillOnEditBill"] = "true",
            ["AllowDuplicateBillSameDayPerParty"] = "true",
            ["AllowBillOnlyProducts"] = "true",
            ["BillingOnlyCustomProducts"] = "false",
            ["BillingCustomColumns"] = "[]",
            ["BillingGridShownCustomColumns"] = "[]",
            ["ShowBilledPartyWhenDuplicateNotAllowed"] = "true",
            ["BillingRequirePartyOnBill"] = "true",
            ["InvoiceShowWalkInPartySection"] = "true",
            ["LocationBasedCustomerAutoPopulate"] = "false",
            ["BillingShowGpsPartyReloadIcon"] = "true",
            ["BillingLiveGpsPartyTracking"] = "false",
            ["BillingDefaultPrinter"] = "",
            ["BillingPaperSize"] = "A5",
            ["PrinterBillThermalPrinter"] = "",
            ["PrinterThermalEscposRaw"] = "true",
            ["PrinterThermalCommandMode"] = "escpos",
            ["PrinterThermalAutoCut"] = "false",
            ["PrinterThermalWidthDots"] = "0",
            ["PrinterBillStandardPrinter"] = "",
            ["PrinterBarcodePrinterName"] = "",
            ["PrinterBarcodeLabelsPerRow"] = "3",
            ["PrinterBarcodeStickerWidthMm"] = "34",
            ["PrinterBarcodeStickerHeightMm"] = "25",
            ["PrinterBarcodeHeightPercent"] = "22",
            ["PrinterBarcodeShowShopName"] = "true",
            ["PrinterBarcodeShowProductName"] = "true",
            ["PrinterBarcodeShowUnit"] = "true",
            ["PrinterBarcodeShowBarcode"] = "true",
            ["PrinterBarcodeShowProductCode"] = "true",
            ["PrinterBarcodeShowBarcodeText"] = "true",
            ["PrinterBarcodeShowMrp"] = "true",
            ["PrinterBarcodeShowSellingPrice"] = "true",
            ["PrinterBarcodeShowPackedDate"] = "true",
            ["PrinterBarcodeShowExpiryDate"] = "true",
            ["PrinterBarcodeShowItemCode"] = "false",
            ["PrinterBarcodeShowBatchNumber"] = "false",
            ["PrinterBarcodeShowHsn"] = "false",
            ["PrinterBarcodeIncludeUnitInScanCode"] = "false",
            ["PrinterBarcodeFontShopPt"] = "6",
            ["PrinterBarcodeFontProductPt"] = "5",
            ["PrinterBarcodeFontPricePt"] = "4",
            ["PrinterBarcodeFontDatePt"] = "4",
            ["PrinterBarcodeFontHriPt"] = "3.5",
            ["PrinterBarcodeFontItemCodePt"] = "4",
            ["PrinterBarcodeBoldShop"] = "true",
            ["PrinterBarcodeBoldProduct"] = "true",
            ["PrinterBarcodeBoldPrice"] = "true",
            ["PrinterBarcodeBoldDate"] = "true",
            ["PrinterQrPrinterName"] = "",
            ["PrinterQrLabelsPerRow"] = "1",
            ["PrinterQrLabelGapXMm"] = "2.5",
            ["PrinterQrLabelGapYMm"] = "2",
            ["PrinterQrStickerWidthMm"] = "40",
            ["PrinterQrStickerHeightMm"] = "40",
            ["PrinterQrSizePercent"] = "42",
            ["PrinterQrShowShopName"] = "true",
            ["PrinterQrShowProductName"] = "true",
            ["PrinterQrShowUnit"] = "true",
            ["PrinterQrShowQr"] = "true",
            ["PrinterQrShowProductCode"] = "true",
            ["PrinterQrShowQrText"] = "true",
            ["PrinterQrShowMrp"] = "true",
            ["PrinterQrShowSellingPrice"] = "true",
            ["PrinterQrShowPackedDate"] = "true",
            ["PrinterQrShowExpiryDate"] = "true",
            ["PrinterQrShowItemCode"] = "false",
            ["PrinterQrShowBatchNumber"] = "false",
            ["PrinterQrShowHsn"] = "false",
            ["PrinterQrIncludeUnitInScanCode"] = "false",
            ["PrinterQrFontShopPt"] = "7",
            ["PrinterQrFontProductPt"] = "6",
            ["PrinterQrFontPricePt"] = "5.5",
            ["PrinterQrFontDatePt"] = "5.5",
            ["PrinterQrFontHriPt"] = "5",
            ["PrinterQrFontItemCodePt"] = "5",
            ["PrinterQrBoldShop"] = "true",
            ["PrinterQrBoldProduct"] = "true",
            ["PrinterQrBoldPrice"] = "true",
            ["PrinterQrBoldDate"] = "true",
            ["InvoiceTemplateId"] = "0",
            ["InvoiceThermalTemplateId"] = "0",
            ["InvoiceTemplateIdCustomer"] = "0",
            ["InvoiceTemplateIdDealer"] = "0",
            ["InvoiceThermalTemplateIdCustomer"] = "0",
            ["InvoiceThermalTemplateIdDealer"] = "0",
            ["LowStockAlertEnabledRawMaterial"] = "true",
            ["LowStockAlertEnabledFinishedProduct"] = "true",
            ["LowStockAlertEnabledProduct"] = "true",
            ["AlertTrayEnabled"] = "true",
            ["AlertPopupIntervalSeconds"] = "300",
            ["CreditAlertEnabledCustomer"] = "true",
            ["CreditAlertEnabledDealer"] = "true",
            ["InvoiceSequenceAutoResetFinancialYear"] = "false",
            ["InvoiceSequenceSeparateCustomerDealer"] = "false",
            ["InvoiceSequenceSameForWithoutGst"] = "false",
            ["InvoiceSequenceScope"] = "Business",
            ["InvoiceReuseDeletedBillNumbers"] = "false",
            ["CancelledBillNumberPrefix"] = "CA",
            ["CancelledBillNumberStartAt"] = "1",
            ["SalesReturnNumberPrefix"] = "SR",
            ["SalesReturnNumberStartAt"] = "1",
            ["ReuseCancelledBillNumbers"] = "false",
            ["ReuseFullyReturnedBillNumbers"] = "false",
            ["ReuseCancelledReturnedBillNumbers"] = "false",
            ["BillingEnableMeasureStock"] = "false",
            ["BillingEnableWeighingScale"] = "false",
            ["BillingWeighingScalePort"] = "COM1",
            ["BillingWeighingScaleBaud"] = "9600",
            ["BillingWeighingScaleParity"] = "None",
            ["BillingWeighingScaleDataBits"] = "8",
            ["BillingWeighingScaleStopBits"] = "One",
            ["PopupTitleBarColor"] = "#0D4D9C",
            ["EnableGst"] = "true",
            ["EnableHsn"] = "true",
            ["EnableIgst"] = "false",
            ["InvoiceTitle"] = "",
            ["SettingsShowResetInvoiceSequenceButton"] = "true",
            ["SettingsShowResetPaymentInSequenceButton"] = "true",
            ["ProductNameTanglishEnabled"] = "false",
            ["UiShowBarcodeRawMaterialMaster"] = "true",
            ["UiShowBarcodeFinishedProductMaster"] = "true",
            ["UiShowBarcodeRmStockEntry"] = "true",
            ["UiShowBarcodeProductionEntry"] = "true",
            ["UiShowProductImageOrganicMaster"] = "true",
            ["UiShowProductImageFinishedProductMaster"] = "true",
            ["UiShowProductImageBillingDesktop"] = "false",
            ["UiShowProductImageBillingMobile"] = "false",
            ["UiShowProductImageBillingWeb"] = "false",
            ["UiBillingProductCardSizeMobile"] = "Medium",
            ["UiBillingProductSortMobile"] = "ProductName",
            ["UiBillingProductSortWeb"] = "ProductName",
            ["UiBillingProductCategorySortMobile"] = "ProductName",
            ["UiBillingProductCategorySortWeb"] = "ProductName",
            ["UiBillingProductShowCategoryHeadersMobile"] = "false",
            ["UiBillingProductShowCategoryHeadersWeb"] = "false",
            ["UiShowBillingProductOrderScreenMobile"] = "false",
            ["UiBillingProductCustomOrderMobile"] = "[]",
            ["UiProductStockEntryCustomOrderMobile"] = "[]",
            ["UiReceiveStockCustomOrderMobile"] = "[]",
            ["UiStockBalanceCustomOrderMobile"] = "[]",
            ["UiBillingDisplayCategoryLeftMobile"] = "false",
            ["UiBillingDisplayCategoryLeftDesktop"] = "false",
            ["UiBillingDisplayCategoryLeftWeb"] = "false",
            ["UiBillingProductsPerRowMobile"] = "2",
            ["UiBillingProductsPerRowTablet"] = "4",
            ["UiBillingProductsPerRowDesktop"] = "5",
            ["UiBillingProductsPerRowWeb"] = "5",
            ["UiBillingProductCardSizeTablet"] = "Medium",
            ["UiBillingProductCardSizeWeb"] = "Medium",
            ["UiBillingShowCategoryImagesLeftMobile"] = "false",
            ["UiBillingShowCategoryImagesLeftDesktop"] = "false",
            ["UiBillingShowCategoryImagesLeftWeb"] = "false",
            ["UiBillingCategoryLeftFontSizeMobile"] = "Default",
            ["UiBillingCategoryLeftFontSizeDesktop"] = "Default",
            ["UiBillingCategoryLeftFontSizeWeb"] = "Default",
            ["UiDefaultHomeScreen"] = "Home",
            ["UiShowPurchasePriceProductStockEntry"] = "true",
            ["ProductStockPurchasePriceOptional"] = "false",
            ["SupportMobile"] = "+91 55555 01234",
            ["SupportEmail"] = "support@vendor.example",
            ["InvoiceShowShipTo"] = "false",
            ["InvoiceShowBusinessGst"] = "true",
            ["InvoiceShowDiscountPercent"] = "true",

            ["SalesOrderNumberPrefix"] = "SO",
            ["SalesOrderNumberTemplate"] = "{PREFIX}-{FY}-{SEQ}",
            ["SalesOrderNumberSequenceFormat"] = "000000",
            ["PurchaseOrderNumberPrefix"] = "PO",
            ["PurchaseOrderNumberTemplate"] = "{PREFIX}-{FY}-{SEQ}",
            ["PurchaseOrderNumberSequenceFormat"] = "000000",
            ["SalesOrderRequirePartyName"] = "true",
            ["SalesOrderAllowStockReservation"] = "false",
            ["SalesOrderCaptureGpsOnSave"] = "true",
            ["SalesOrderLiveGpsPartyTracking"] = "false",
            ["SalesOrderTitle"] = "",
            ["SalesOrderTemplateId"] = "0",
            ["SalesOrderThermalTemplateId"] = "0",
            ["SalesOrderPaperSize"] = "A5",
            ["SalesOrderShowWalkInPartySection"] = "true",
            ["SalesOrderShowShipTo"] = "false",
            ["SalesOrderShowBusinessGst"] = "true",
            ["SalesOrderShowPrintPreviewIcon"] = "true",
            ["SalesOrderShowPdfButton"] = "true",
            ["UiShowProductImageSalesOrderMobile"] = "false",
            ["UiShowProductImageSalesOrderDesktop"] = "false",
            ["UiShowProductImageSalesOrderWeb"] = "false",
            ["UiSalesOrderDisplayCategoryLeftMobile"] = "false",
            ["UiSalesOrderDisplayCategoryLeftDesktop"] = "false",
            ["UiSalesOrderDisplayCategoryLeftWeb"] = "false",
            ["UiSalesOrderProductsPerRowMobile"] = "2",
            ["UiSalesOrderProductsPerRowTablet"] = "4",
            ["UiSalesOrderProductsPerRowDesktop"] = "5",
            ["UiSalesOrderProductsPerRowWeb"] = "5",
            ["UiSalesOrderProductCardSizeTablet"] = "Medium",
            ["UiSalesOrderProductCardSizeWeb"] = "Medium",
            ["UiSalesOrderShowCategoryImagesLeftMobile"] = "false",
            ["UiSalesOrderShowCategoryImagesLeftDesktop"] = "false",
            ["UiSalesOrderShowCategoryImagesLeftWeb"] = "false",
            ["UiSalesOrderCategoryLeftFontSizeMobile"] = "Default",
            ["UiSalesOrderCategoryLeftFontSizeDesktop"] = "Default",
            ["UiSalesOrderCategoryLeftFontSizeWeb"] = "Default",
            ["UiSalesOrderProductCardSizeMobile"] = "Medium",
            ["UiSalesOrderProductSortMobile"] = "ProductName",
            ["UiSalesOrderProductSortWeb"] = "ProductName",
            ["UiSalesOrderProductCategorySortMobile"] = "ProductName",
            ["UiSalesOrderProductCategorySortWeb"] = "ProductName",
            ["UiSalesOrderProductShowCategoryHeadersMobile"] = "false",
            ["UiSalesOrderProductShowCategoryHeadersWeb"] = "false",

            ["EcommStockReduceOn"] = "",
            ["EcommCreateBillOn"] = "",
        };

        /// <summary>
        /// Static field initializers run before a static constructor body, so RequiredSettings
        /// already holds every literal default when AddDefaults receives it. This runs once per
        /// process, before the first instance is created or a static member is used. The dictionary
        /// compares keys OrdinalIgnoreCase, so any added key that differs from an existing one only
        /// by case refers to the same entry.
        /// </summary>
        static SettingsFormErp()
        {
            GridColumnWidthHelper.AddDefaults(RequiredSettings);
        }

        /// <summary>
        /// Passed in by the constructor and kept read-only for the life of the form.
        /// </summary>
        private readonly DorreViaApiClient _api;

        /// <summary>
        /// Fills row 2 of _layout, the 100% row, so it takes whatever height the search row, strip
        /// and button bar leave. Its SelectedIndexChanged handler, wired in the constructor, keeps
        /// _tabStrip in step and triggers lazy tab building.
        /// </summary>
        private readonly HeaderlessTabControl _tabs = new() { Dock = DockStyle.Fill };
        /// <summary>
        /// WrapContents together with AutoSize GrowAndShrink lets the strip wrap onto more lines as
        /// buttons are added, and its height follows. Because row 1 of _layout is AutoSize, a
        /// taller strip takes height from the tab content row below it.
        /// </summary>
        private readonly FlowLayoutPanel _tabStrip = new()
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = true,
            Padding = new Padding(8, 4, 8, 0)
        };

        /// <summary>
        /// Uses the same OrdinalIgnoreCase comparer as RequiredSettings, so a settings key finds
        /// its editor whatever its casing.
        /// </summary>
        private readonly Dictionary<string, Control> _editors = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// All three buttons are created in the constructor, so they are non-null for the whole
        /// life of the form.
        /// </summary>
        private readonly Button _btnSave;
        private readonly Button _btnResetInvoiceSeq;
        private readonly Button _btnResetPiSeq;
        /// <summary>
        /// This and the template combo boxes below are not assigned in the constructor, so they
        /// stay null until other code sets them, and every use must allow for null.
        /// </summary>
        private CheckBox? _chkShowInvoiceSeqOnBar;
        private CheckBox? _chkShowPaymentInSeqOnBar;
        private ComboBox? _invoiceTemplateCombo;
        private ComboBox? _invoiceThermalTemplateCombo;
        private ComboBox? _invoiceTemplateCustomerCombo;
        private ComboBox? _invoiceTemplateDealerCombo;
        private ComboBox? _invoiceThermalTemplateCustomerCombo;
        private ComboBox? _invoiceThermalTemplateDealerCombo;
        private ComboBox? _salesOrderTemplateCombo;
        private ComboBox? _salesOrderThermalTemplateCombo;
        private int _settingsLoadGen;
#pragma warning disable CS0414
        /// <summary>
        /// Starts false. When it is true, the tab selection handler still syncs the strip but skips
        /// EnsureSelectedTabBuiltAsync.
        /// </summary>
        private bool _suspendTabBuild;
        /// <summary>
        /// Created in the constructor and disposed in the FormClosed handler through ?., so the
        /// close handler tolerates it still being null.
        /// </summary>
        private SearchDebounceHelper? _searchDebounce;
        private Dictionary<string, string>? _lazyMerged;
        private bool _companyProfileBuilt;
        private bool _companyAuxLoaded;
        private bool _companyAuxLoading;
        private bool _invoiceTemplatesLoaded;
        private int _tabBuildSerial;
#pragma warning restore CS0414
        private CheckBox? _chkRememberLogin;
        private NumericUpDown? _numRememberDays;
        private Label? _lblRememberStatus;
        private bool _suppressRememberEvents;
        /// <summary>
        /// Only FlowDirection survives from this initializer. The constructor later sets Dock to
        /// Fill, Height to 64 and Padding to 12/8, so the bar fits the 64-pixel last row of
        /// _layout. With RightToLeft flow the first control added sits at the right edge.
        /// </summary>
        private readonly FlowLayoutPanel _bottom = new()
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            Height = 44,
            Padding = new Padding(8)
        };

        /// <summary>
        /// RowCount 4 is set here and again in the constructor, after RowStyles is cleared and
        /// rebuilt to one style per row.
        /// </summary>
        private readonly TableLayoutPanel _layout = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4 };

        /// <summary>
        /// Sits in the stretching first column of the search row. A new Font instance is created
        /// for each form.
        /// </summary>
        private readonly TextBox _txtSearch = new()
        {
            Dock = DockStyle.Fill,
            PlaceholderText = "Search settings by name or key…",
            Font = new Font("Segoe UI", 10F)
        };

        /// <summary>
        /// Sits in the fixed 220-pixel second column of the search row, beside the search box.
        /// AutoSize is combined with Dock Fill, so the table cell decides its size.
        /// </summary>
        private readonly Label _lblSearchStatus = new()
        {
            AutoSize = true,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(8, 0, 0, 0),
            ForeColor = Color.FromArgb(90, 90, 90),
        };

        /// <summary>
        /// Kept as a separate list from _tabs.TabPages, so code can keep every settings page even
        /// when it is not in the tab control.
        /// </summary>
        private readonly List<TabPage> _allSettingTabs = new();
        /// <summary>
        /// Per-form list. _cachedTimeZones below is static, so it is shared by every instance of
        /// this form and stays null until something assigns it.
        /// </summary>
        private readonly List<TimeZoneOption> _timeZones = new();
        private static List<TimeZoneOption>? _cachedTimeZones;
        private readonly List<CheckboxTokenMultiSelect.Item> _ecommStockReduceOptions = [];

        /// <summary>
        /// Each pending template id defaults to "0", the same value RequiredSettings gives the
        /// matching InvoiceTemplateId… and SalesOrderTemplateId… keys.
        /// </summary>
        private string _pendingInvoiceTemplateId = "0";
        private string _pendingInvoiceThermalTemplateId = "0";
        private string _pendingInvoiceTemplateCustomerId = "0";
        private string _pendingInvoiceTemplateDealerId = "0";
        private string _pendingInvoiceThermalTemplateCustomerId = "0";
        private string _pendingInvoiceThermalTemplateDealerId = "0";
        private string _pendingSalesOrderTemplateId = "0";
        private string _pendingSalesOrderThermalTemplateId = "0";

        /// <summary>Business Details tab controls.</summary>
        private readonly Dictionary<string, Control> _businessEditors = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Not readonly, unlike most of the controls here, so these fields may be replaced after
        /// construction.
        /// </summary>
        private DataGridView _bankAccountsGrid = new();
        /// <summary>
        /// Size, Width/Height and MinimumSize are all set to the same values, so the box starts at
        /// 360x200 and layout cannot shrink it below that. Zoom scales the image to fit while
        /// keeping its aspect ratio.
        /// </summary>
        private PictureBox _sigPreview = new() { BorderStyle = BorderStyle.FixedSingle, SizeMode = PictureBoxSizeMode.Zoom, Width = 360, Height = 200, MinimumSize = new Size(360, 200), Size = new Size(360, 200) };
        /// <summary>
        /// Same pattern at a square 140x140: fixed minimum size, with the image zoomed to fit.
        /// </summary>
        private PictureBox _logoPreview = new() { BorderStyle = BorderStyle.FixedSingle, SizeMode = PictureBoxSizeMode.Zoom, Width = 140, Height = 140, MinimumSize = new Size(140, 140), Size = new Size(140, 140) };

        /// <summary>Cached search text per editor control.</summary>
        private readonly Dictionary<Control, string> _searchHaystackCache = new();
        /// <summary>Key/value rows per tab, applied when the tab is built.</summary>
        private readonly Dictionary<string, List<KeyValuePair<string, string>>> _deferredTabRows = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Case-insensitive like _deferredTabRows and _builtSettingTabs, so the same tab name finds
        /// its table, its deferred rows and its built flag whatever its casing.
        /// </summary>
        private readonly Dictionary<string, TableLayoutPanel> _tabTables = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>Tabs that already have their controls built.</summary>
        private readonly HashSet<string> _builtSettingTabs = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Builds the layout in a fixed order: buttons, the static event hooks, row styles, the
        /// search row, the tab handler, adding all four rows, theming, and finally the Load hook.
        /// Nothing here touches the API. All data work waits for Load.
        /// </summary>
        public SettingsFormErp(DorreViaApiClient api)
        {
            // Stored before any handler is wired, so each lambda below that reaches the API
            // through instance methods sees a non-null field.
            _api = api;

            // Starts at 840x620, centred on the screen rather than on the owner.
            Text = "App Settings";
            Width = 840;
            Height = 620;
            StartPosition = FormStartPosition.CenterScreen;

            // Fixed at 140x40, with the same MinimumSize, so text and icon stay on one line.
            // ImageBeforeText with centred alignment draws the 20-pixel save icon just left of the
            // label. The 28-pixel left padding gives the icon room inside that fixed width.
            _btnSave = new Button
            {
                Text = "Save",
                AutoSize = false,
                Size = new Size(140, 40),
                MinimumSize = new Size(140, 40),
                Padding = new Padding(28, 4, 12, 4),
                Image = DialogChromeHelper.CreateSaveIcon(20),
                ImageAlign = ContentAlignment.MiddleCenter,
                TextAlign = ContentAlignment.MiddleCenter,
                TextImageRelation = TextImageRelation.ImageBeforeText,
                Margin = new Padding(6, 2, 6, 2),
                Tag = "KeepTextDialogButton",
                AccessibleName = "Save settings"
            };
            // An async lambda on an event becomes async void. The click handler returns to the
            // message loop at the first await, and SaveAsync continues on the UI thread
            // afterwards.
            _btnSave.Click += async (_, _) => await SaveAsync();
            // Pressing Enter in the dialog clicks Save, unless the focused control handles Enter
            // itself, as a multiline text box can.
            AcceptButton = _btnSave;

            _btnResetInvoiceSeq = new Button { Text = "Reset invoice sequence", AutoSize = true };
            // Wired the same way as Save: each click starts its own awaited call.
            _btnResetInvoiceSeq.Click += async (_, _) => await ResetInvoiceSequenceAsync();

            _btnResetPiSeq = new Button { Text = "Reset Payment In sequence", AutoSize = true };
            _btnResetPiSeq.Click += async (_, _) => await ResetPaymentInSequenceAsync();

            // Because _bottom flows RightToLeft, the add order puts Save rightmost, the invoice
            // reset button to its left and the Payment In reset button leftmost.
            _bottom.Controls.Add(_btnSave);
            _bottom.Controls.Add(_btnResetInvoiceSeq);
            _bottom.Controls.Add(_btnResetPiSeq);

            // These are static events, so each subscription keeps a reference to this form.
            // Without the removal in FormClosed, a closed form would stay reachable and keep
            // receiving column-width notifications.
            BillingGridColumnSettings.WidthsChangedFromBilling += OnBillingColWidthsChangedFromGrid;
            BillListGridColumnSettings.WidthsChangedFromReport += OnBillListColWidthsChangedFromGrid;
            // FormClosed is the single cleanup point: it unhooks both static events and disposes
            // the debouncer. This handler is its only teardown.
            FormClosed += (_, _) =>
            {
                BillingGridColumnSettings.WidthsChangedFromBilling -= OnBillingColWidthsChangedFromGrid;
                BillListGridColumnSettings.WidthsChangedFromReport -= OnBillListColWidthsChangedFromGrid;
                _searchDebounce?.Dispose();
            };

            // Clearing first stops older RowStyles from shifting the index of the four styles
            // added next. Style n then applies to row n: 44-pixel search row, auto-sized strip,
            // 100% tab area and 64-pixel button bar.
            _layout.RowStyles.Clear();
            _layout.RowCount = 4;
            _layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            _layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            _layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));

            // Overrides the field initializer. Fill lets the bar take the whole 64-pixel last row,
            // and the padding keeps the buttons off its edges.
            _bottom.Dock = DockStyle.Fill;
            _bottom.Height = 64;
            _bottom.Padding = new Padding(12, 8, 12, 8);

            // Two columns: column 0 is 100% and takes whatever width is left after column 1's
            // fixed 220 pixels for the status label.
            var searchRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                Padding = new Padding(12, 8, 12, 4),
            };
            searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220F));
            searchRow.Controls.Add(_txtSearch, 0, 0);
            searchRow.Controls.Add(_lblSearchStatus, 1, 0);
            // Created once, with the search box, the callback ApplySettingsSearchFilter and the
            // value 380. It is disposed in the FormClosed handler.
            _searchDebounce = new SearchDebounceHelper(_txtSearch, ApplySettingsSearchFilter, 380);

            // Strip sync runs before the suspend check, so the strip's highlight always follows
            // the selected page, even while building is suspended. The build task is discarded
            // with _ =, so the handler does not wait for it, and any exception it raises is not
            // observed here.
            _tabs.SelectedIndexChanged += (_, _) =>
            {
                SyncSettingsTabStripSelection();
                if (_suspendTabBuild) return;
                _ = EnsureSelectedTabBuiltAsync();
            };

            // Each control's row index matches the RowStyles added above: row 0 is the search row,
            // 1 the strip, 2 the tabs, 3 the buttons.
            _layout.Controls.Add(searchRow, 0, 0);
            _layout.Controls.Add(_tabStrip, 0, 1);
            _layout.Controls.Add(_tabs, 0, 2);
            _layout.Controls.Add(_bottom, 0, 3);
            Controls.Add(_layout);

            // Called after _layout is in Controls, so the controls that exist at this point are in
            // the tree passed in. Tab contents built later are not yet present.
            ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);

            // Load fires once, before the form is first shown. Because the handler awaits, the
            // form can appear and respond while LoadSettingsAsync is still running.
            Load += async (_, _) => await LoadSettingsAsync();
        }
    }
