/*
 * Declares the billing form's state: layout panels, input controls, summary labels, cached party,
 * product and payment-mode lists, setting flags and grid column names. Besides field initializers,
 * the only logic here picks the app-bar shortcut text and the shortcut help groups from
 * _orderMode. In order mode the F10 Party shortcut is left out of that text. Readonly fields must
 * be set by an initializer or a constructor, so they are fixed once the form exists. The nullable
 * Control? and Label? fields start as null, so any code that reads them has to allow for that.
 */
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Models;
using PelleVo.Models.Api;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

public sealed partial class BillingFormErp : Form, IAppBarShortcutsProvider
{
    /// <inheritdoc />
    public string AppBarShortcutsText => _orderMode
        ? "F11 Save · F6 New · Ctrl+F Search · Ctrl+P Price"
        : "F11 Save · F6 New · F10 Party · Ctrl+F Search · Ctrl+P Price";

    /// <inheritdoc />
    public System.Collections.Generic.IReadOnlyList<ShortcutHelpGroup> GetShortcutGroups()
        => ShortcutHelpCatalog.BillingGroups(_orderMode);

    /// <summary>
    /// Readonly, so the form keeps one API client for its whole life; a constructor has to supply
    /// it.
    /// </summary>
    private readonly DorreViaApiClient _api;
    /// <summary>
    /// Delays are in milliseconds: 400 ms before a tip first shows, 200 ms when moving between
    /// controls, and 15000 ms (15 s) before it hides on its own.
    /// </summary>
    private readonly ToolTip _toolTip = new()
    {
        InitialDelay = 400,
        ReshowDelay = 200,
        AutoPopDelay = 15000
    };
    private readonly Panel _pnlBillingBody;
    private readonly Panel _pnlBillingFooter;
    private readonly Panel _pnlPaymentSidebar;
    /// <summary>
    /// Starts true, so the payment sidebar counts as shown until something changes this flag.
    /// </summary>
    private bool _paymentSidebarVisible = true;
    private readonly Panel _pnlSidebarAutoHideTab;
    private readonly Button _btnCollapseSidebar;
    private readonly Panel _pnlSidebarTitleHost;
    /// <summary>
    /// Starts as AccentOrange and, unlike the readonly panels, can be reassigned later.
    /// </summary>
    private Color _sidebarTabAccent = AccentOrange;
    private readonly FlowLayoutPanel _pnlFooterPayable;
    private readonly Label _lblFooterPayableCaption;
    private readonly Label _lblFooterPayableAmount;
    /// <summary>
    /// A decimal field, so it starts at 0 until a payable amount is stored here.
    /// </summary>
    private decimal _footerPayableAmount;

    // Discount
    private readonly Panel _pnlDiscHost;

    // Paid
    private readonly Panel _pnlPaidHost;

    // Top section controls
    private readonly ComboBox _cmbSaleType;
    private readonly Label _lblCustomer;
    private readonly ComboBox _cmbCustomer;
    private readonly Label _lblDealer;
    private readonly ComboBox _cmbDealer;
    private readonly Label _lblBillDateCaption;
    /// <summary>
    /// Bill date input; it uses the same PasteableDateField type as the delivery date on the next
    /// field group.
    /// </summary>
    private readonly PasteableDateField _dtp;
    private readonly TextBox _txtPartyName;

    // Delivery mode
    private readonly CheckBox _chkDelivery;
    private readonly PasteableDateField _dtpDelivery;
    private readonly Panel _pnlOrderExtra;

    // Sales order — amount collected
    private readonly NumericUpDown _numCollected;
    private readonly Panel _pnlCollectedHost;
    /// <summary>
    /// These caption/value pairs are nullable and not readonly, so each starts as null and can be
    /// assigned after construction; code that shows or hides a row must check it first.
    /// </summary>
    private Control? _rowPaidCaption;
    private Control? _rowPaidValue;
    private Control? _rowCollectedCaption;
    private Control? _rowCollectedValue;
    private Control? _rowPreviousBalanceCaption;
    private Control? _rowPreviousBalanceValue;
    private Control? _rowProductCountCaption;
    private Control? _rowProductCountValue;
    private Control? _rowTotalToPayCaption;
    private Control? _rowTotalToPayValue;
    private Control? _rowOverpayAdvanceCaption;
    private Control? _rowOverpayAdvanceValue;
    private Control? _rowUseAdvanceCaption;
    private Control? _rowUseAdvanceValue;
    private readonly ComboBox _cmbPay;

    // Sales order — delivery / pick-up
    private readonly ComboBox _cmbDelivery;
    /// <summary>
    /// Nullable like the other sidebar row pairs, so it is null until assigned.
    /// </summary>
    private Control? _rowDeliveryCaption;
    private Control? _rowDeliveryValue;
    private readonly ComboBox _cmbShippingMode;
    private readonly NumericUpDown _numShippingAmount;
    private readonly Panel _pnlShippingHost;
    private Control? _rowShippingCaption;
    private Control? _rowShippingValue;
    /// <summary>
    /// Plain bools default to false, so delivery mode, shipping charges and remarks rows count as
    /// off until a value is written.
    /// </summary>
    private bool _showModeOfDelivery;
    private bool _showShippingCharges;

    // Additional remarks (free text)
    private readonly TextBox _txtRemarks;
    private readonly Panel _pnlRemarksHost;
    private Control? _rowRemarksCaption;
    private Control? _rowRemarksValue;
    private bool _showRemarks;

    // Round-off row
    private Control? _rowRoundOffCaption;
    private Control? _rowRoundOffValue;

    // "Referred By" sidebar row — referrer on this invoice + plan to use
    private readonly ComboBox _cmbReferredBy;
    private readonly ComboBox _cmbReferralPlan;
    /// <summary>
    /// Both Referred By pairs start null, like the other optional sidebar rows.
    /// </summary>
    private Control? _rowReferredByCaption;
    private Control? _rowReferredByValue;
    private Control? _rowReferralPlanCaption;
    private Control? _rowReferralPlanValue;
    private bool _showReferralCoupons;
    private bool _guardReferredByFilter; // re-entrance guard while repopulating the Referred By dropdown

    // Click / barcode to add
    private readonly TextBox _txtItemSearch;
    private readonly Label _lblItemSearchHint;
    private readonly Button _btnAddOrganicProduct;
    private readonly ListBox _lstSuggestions;
    private readonly Panel _pnlSuggestionsHost;
    private bool _reloadingCombos;
    /// <summary>
    /// Maps a string key to a pending API call; null means no prefetch is held, and a key's task
    /// may still be running when it is read.
    /// </summary>
    private Dictionary<string, Task<ApiResponseDto>>? _startupPrefetch;

    // Product category catalog panel
    private readonly BillingCategoryCatalogHost _categoryCatalog;
    /// <summary>
    /// Readonly frame panel, set once along with the catalog host above.
    /// </summary>
    private readonly Panel _pnlGridFrame;
    // Main layout and grid
    private TableLayoutPanel? _mainLayout;
    /// <summary>
    /// The bill grid; its columns are addressed through the Col* name constants further down.
    /// </summary>
    private readonly DataGridView _grid;

    // Bill tabs
    private readonly TabControl _tabsBills;
    /// <summary>
    /// Column width by key; null until widths are loaded or recorded.
    /// </summary>
    private Dictionary<string, int>? _billingColWidths;
    /// <summary>
    /// While true, layout work on the grid columns is in progress, which lets width-change handlers
    /// tell their own changes apart from user resizing.
    /// </summary>
    private bool _applyingBillingGridColumnLayout;
    /// <summary>
    /// Nullable timer; it stays null until first created, so callers must create it or check it for
    /// null.
    /// </summary>
    private System.Windows.Forms.Timer? _billingColWidthSaveTimer;

    // Discount / paid inputs
    private readonly NumericUpDown _numDiscount;
    private readonly ComboBox _cmbDiscountMode;
    private readonly NumericUpDown _numPaid;
    private readonly CheckBox _chkCredit;
    private readonly CheckBox _chkUseAdvance;
    private readonly Label _lblOverpayAdvance;
    private readonly CheckBox _chkUseIgstOnBill;
    private readonly Panel _pnlGstMode;
    private readonly RadioButton _rbGstInclusive;
    private readonly RadioButton _rbGstExclusive;
    private readonly RadioButton _rbGstWithout;

    // GST summary
    private Label? _lblTaxableCaption;
    private Label? _lblCgstCaption;
    private Label? _lblSgstCaption;
    private Label? _lblIgstCaption;
    private Control? _rowGstCalcCaption;
    private Control? _rowGstCalcValue;
    private Control? _rowIgstOptionCaption;
    private Control? _rowIgstOptionValue;
    private readonly Label _lblTotal;
    private readonly Label _lblTaxable;
    private readonly Label _lblCgst;
    private readonly Label _lblSgst;
    private readonly Label _lblIgst;
    private readonly Label _lblAfterDiscount;
    private readonly Label _lblPaymentCharge;
    private readonly Label _lblRoundOff;
    private readonly Label _lblGrandTotal;
    private readonly Label _lblProductCountSummary;
    private readonly Label _lblPreviousBalance;
    private readonly Label _lblTotalToPay;
    private readonly Label _lblBalance;

    // Sales/purchase return — which original bill this return is for
    private int _returningInvoiceId;
    /// <summary>
    /// Set together with _returningInvoiceId; null when no original bill number is held.
    /// </summary>
    private string? _returningBillNumber;
    /// <summary>
    /// Keyed by original invoice line id and giving the largest quantity that line allows; null
    /// when no limits are loaded.
    /// </summary>
    private Dictionary<int, decimal>? _returnMaxQtyByInvoiceLineId;

    // Action buttons
    private readonly BillingShortcutButton _btnNewBill;
    private readonly BillingShortcutButton _btnCloseBillTab;
    private readonly BillingShortcutButton _btnBillHold;
    private readonly BillingShortcutButton _btnRecall;
    private readonly BillingShortcutButton _btnSave;
    private readonly BillingShortcutButton _btnPreview;
    private readonly BillingShortcutButton _btnPdf;
    private readonly BillingShortcutButton _btnPrint;
    private readonly BillingShortcutButton _btnSms;
    private readonly BillingShortcutButton _btnWhatsapp;
    private readonly BillingShortcutButton _btnCustomProduct;
    private readonly BillingShortcutButton _btnFocusParty;
    private readonly Button _btnBills;
    /// <summary>
    /// Plain bool flags that default to false.
    /// </summary>
    private bool _suppressBillOnlyGstMirror;
    private bool _allowBillOnlyProducts;

    /// <summary>
    /// Held as a long tick count, so differences between two ticks give the gap between Alt
    /// presses.
    /// </summary>
    private long _lastAltTick;
    private bool _swallowAltKeyUp;
    private BillingAltKeyMessageFilter? _altKeyFilter;
    /// <summary>
    /// The *All lists and the *Selectable lists are separate instances, so one list can be narrowed
    /// without losing the full one; readonly fixes the list object, not its contents.
    /// </summary>
    private readonly List<PartyItem> _customerAll = new();
    private readonly List<PartyItem> _dealerAll = new();
    /// <summary>Customers available for selection on the bill.</summary>
    private readonly List<PartyItem> _customerSelectable = new();
    private readonly List<PartyItem> _dealerSelectable = new();
    /// <summary>Party ids that already have saved bills (for the optional party-availability label).</summary>
    private readonly System.Collections.Generic.HashSet<int> _billedCustomerIds = new();
    /// <summary>
    /// Each HashSet holds a party id at most once, so adding the same id twice has no effect.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<int> _billedDealerIds = new();
    private readonly System.Collections.Generic.HashSet<int> _outstandingCustomerIds = new();
    private readonly System.Collections.Generic.HashSet<int> _outstandingDealerIds = new();
    private readonly List<ProductItem> _productAll = new();
    private readonly List<PaymentModeItem> _paymentModes = new();

    /// <summary>
    /// Display order for party fields; null means no order has been set.
    /// </summary>
    private string[]? _customerPartyDisplayOrder;
    private string[]? _dealerPartyDisplayOrder;

    private bool _customerCodeReadOnly;
    private bool _dealerCodeReadOnly;
    /// <summary>
    /// Starts as an empty list, never null, so it can be enumerated before any payment modes are
    /// loaded.
    /// </summary>
    private List<string> _activeDealerPaymentModes = new();
    /// <summary>
    /// Ints default to 0, which stands for no saved record of that kind yet.
    /// </summary>
    private int _lastSavedInvoiceId;
    private int _lastSavedPrintOnlySlipId;
    private int _lastSavedSalesOrderId;
    /// <summary>
    /// DateTime defaults to DateTime.MinValue, so the first comparison against it always sees a
    /// very large gap.
    /// </summary>
    private DateTime _lastCtrlPressUtc;
    private bool _customerComboUpdating;
    private bool _dealerComboUpdating;
    private bool _isAddingRow;
    private bool _switchingTab;
    private TabPage? _currentBillTab;
    /// <summary>
    /// Keyed by TabPage reference: TabPage does not override equality, so two distinct tabs never
    /// share an entry even if their text matches.
    /// </summary>
    private readonly Dictionary<TabPage, BillTabState> _billStateByTab = new();

    /// <summary>When set, this page was opened with the bill loaded.</summary>
    private readonly int? _openInvoiceId;
    /// <summary>
    /// Readonly with the open invoice id above, so both are fixed for the life of this form
    /// instance.
    /// </summary>
    private readonly bool _openPartialReturn;
    /// <summary>Parent invoice the saved bill refers to.</summary>
    private int _editingParentInvoiceId;
    private string? _editingParentInvoiceNo;
    private bool _editShowsRemainingAfterReturn;

    /// <summary>When set, this page is a sales order opened with the order loaded.</summary>
    private readonly int? _openSalesOrderId;

    /// <summary>B2B order row opened for edit.</summary>
    private readonly int? _openB2bOrderId;
    /// <summary>
    /// Working ids for edit and conversion; 0 means none is set.
    /// </summary>
    private int _editingSalesOrderId;
    private int _convertSalesOrderId;
    private int _convertB2bOrderId;
    private string? _editingSalesOrderNo;

    /// <summary>
    /// Readonly and read by AppBarShortcutsText and GetShortcutGroups, so order mode cannot change
    /// after construction.
    /// </summary>
    private readonly bool _orderMode;
    private readonly bool _hideOrderAmounts;

    /// <summary>When true, Paid is kept equal to the grand total on each recalc
    /// until the user types into Paid (then we stop touching it).</summary>
    private bool _paidTouched;
    /// <summary>Guard so our own Paid.Value writes don't flip _paidTouched via
    /// the TextChanged subscriber.</summary>
    private bool _suppressPaidTouch;

    /// <summary>True while special prices are being written into rows —
    /// suppresses the per-row reload loop.</summary>
    private bool _suppressSpecialPriceReload;

    // Save state
    private bool _isSaving;
    /// <summary>
    /// Nullable text field; null until a value is stored.
    /// </summary>
    private string? _saveButtonIdleText;
    /// <summary>
    /// Defaults to DateTime.MinValue, so the first comparison against it sees a large gap.
    /// </summary>
    private DateTime _lastSaveKeyPressUtc;

    // Settings
    private bool _defaultCreditCustomer;
    private bool _defaultCreditDealer;
    private bool _enableGstSetting;
    private bool _enableIgstSetting;
    private string? _defaultGstCalculationMode;
    private string? _invoiceTitle;
    private bool _showSmsButton;
    private bool _showProductImages;
    private bool _displayCategoryLeft;
    private bool _showCategoryImagesLeft;
    private int _productsPerRowDesktop;
    private BillingCategoryCatalogHost.ProductTile? _lastCatalogQtyTile;
    private string? _categoryLeftFontSizeDesktop;
    private BillingProductImageCache? _productImageCache;
    private Dictionary<int, bool>? _categoryHasImage;
    private bool _categoryImagesLoadStarted;
    private bool _showWhatsappButton;
    private bool _showPreviewButton;
    private bool _showPdfButton;
    private bool _showSaveSuccessMessage;
    private bool _confirmCreditOnSave;
    private bool _overpayAsAdvanceSetting;
    private bool _overpayAsAdvanceEnabled;
    private decimal _advanceBalance;
    private bool _createNewBillOnEditBill;
    private bool _allowDuplicateBillSameDayPerParty;
    private bool _showBilledPartyWhenDuplicateNotAllowed;
    private bool _requirePartyOnBill;
    private bool _enforceStockOnBill;
    /// <summary>
    /// An int counter; a caller can keep the value it started with and compare it later against the
    /// current one.
    /// </summary>
    private int _partyAvailabilityRequestVersion;
    private string? _saveActionMode;
    private string? _defaultPrinter;
    private string? _billPaperSize;
    /// <summary>
    /// Each setting flag defaults to false and each string setting to null until a value is
    /// assigned.
    /// </summary>
    private bool _roundOffGrandTotal;
    private bool _allowCustomerAmount;
    private bool _showLineTotal;
    private bool _enableMeasureStock;
    private bool _enableWeighingScale;
    private bool _updatingMeasureRow;
    /// <summary>
    /// Null while no weighing scale listener has been created.
    /// </summary>
    private WeighingScaleListener? _weighingScale;
    private ComboPartsPopup? _comboPartsPopup;
    private System.Windows.Forms.Timer? _comboPartsHideTimer;
    /// <summary>
    /// Defaults to 0, which is also a valid grid row index, so this value alone does not show
    /// whether a row was recorded.
    /// </summary>
    private int _comboPartsRowIndex;
    private string? _defaultSpecialPriceMode;
    private bool _autoFillPaidWithGrandTotal;
    private bool _includePreviousBalance;
    private bool _showProductCountSummary;
    private bool _printProductCountSummary;
    private bool _voiceAnnounceProductCount;
    private decimal _previousBalance;
    /// <summary>
    /// Decimals default to 0, so discount and round-off start at zero.
    /// </summary>
    private decimal _resolvedBillDiscount;
    private decimal _lastRoundOff;
    /// <summary>
    /// Four independent pending-action flags, all false by default, so more than one can be set at
    /// the same time.
    /// </summary>
    private bool _pendingPreviewAction;
    private bool _pendingPdfAction;
    private bool _pendingSmsAction;
    private bool _pendingWhatsappAction;
    private bool _hasMultipleHoldBills;
    /// <summary>
    /// Icon images are nullable and stay null until loaded.
    /// </summary>
    private Image? _previewIcon;
    private Image? _pdfIcon;
    private Image? _printIcon;
    private Image? _smsIcon;
    private Image? _whatsappIcon;

    // Grid column names
    private const string ColFinishedProductId = "FinishedProductId";
    private const string ColProductId = "ResaleProductId";
    private const string ColComboPackId = "ComboPackId";
    private const string ColComboName = "ComboName";
    private const string ColComboBaseQty = "ComboBaseQty";
    private const string ColProductImage = "ProductImage";
    private const string ColItemCode = "ItemCode";
    private const string ColProductName = "ProductName";
    private const string ColHsn = "HsnCode";
    private const string ColSp = "SpecialPrice";
    private const string ColSgst = "SgstPercent";
    private const string ColCgst = "CgstPercent";
    private const string ColIgst = "IgstPercent";
    private const string ColQty = "Qty";
    private const string ColRate = "UnitRate";
    private const string ColMeasure = "Measure";
    private const string ColMeasureUnit = "MeasureUnit";
    private const string ColStockMeasureMode = "StockMeasureMode";
    private const string ColSellPriceUom = "SellPriceUom";
    private const string ColPricePerSellUom = "PricePerSellUom";
    private const string ColLineTotal = "Total";
    /// <summary>
    /// A string key that is kept apart from the grid column names above.
    /// </summary>
    private const string CustomerAmountKey = "customerAmount";

    /// <summary>
    /// Two lists of caption/value pairs; the styled list also records a SidebarBand for each row.
    /// </summary>
    private readonly List<(Control Caption, Control Value)> _sidebarRows = new();
    private readonly List<(Label Caption, Control Value, SidebarBand Band)> _sidebarStyledRows = new();
    private readonly List<Label> _sidebarSections = new();
    private readonly Label _lblSidebarTitle;
    private readonly Panel _pnlSidebarScroll;
    private TableLayoutPanel? _sidebarTable;
    /// <summary>
    /// Starts as DividerL and can be reassigned.
    /// </summary>
    private Color _sidebarDividerColor = DividerL;
    private FlowLayoutPanel? _sidebarDiscFlow;
    private FlowLayoutPanel? _sidebarShipFlow;
    /// <summary>
    /// Nullable layout fields, null until the layout that owns them is built.
    /// </summary>
    private TableLayoutPanel? _rootLayout;
    private FlowLayoutPanel? _footerButtons;

    /// <summary>Timer that refits the catalog columns after layout.</summary>
    private System.Windows.Forms.Timer? _catalogColumnRefitTimer;

    /// <summary>Page size used when paging master data.</summary>
    private const int MasterPageSize = 100;

    /// <summary>Parallel page workers during master paging.</summary>
    private const int MasterPageConcurrency = 4;

    /// <summary>Tile price-option panels currently being filled, by cart cache key.</summary>
    private readonly Dictionary<string, string> _catalogPendingPriceKey =
        new(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Uses the same case-insensitive comparer as the pending-key map, so "ABC" and "abc" refer to
    /// one cached entry.
    /// </summary>
    private readonly Dictionary<string, List<BillingCategoryCatalogHost.CatalogPriceOption>> _catalogPriceOptionsCache =
        new(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>Quantity to use for the next catalog add, when set.</summary>
    private decimal? _catalogAddQtyOverride;
}
