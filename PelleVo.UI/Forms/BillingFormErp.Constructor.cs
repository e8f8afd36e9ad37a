/*
 * Builds the billing window, or the sales-order window when order mode is on, and then loads
 * whatever invoice or order it was opened for. The constructor stores the API client and the IDs
 * passed in, creates the controls and sets default values for the settings fields. It then places
 * a two-row root layout (workspace plus a fixed footer) inside a body panel, with the payment
 * sidebar on the right. The sidebar, grid, buttons, events, order-mode UI and theme are set up
 * afterwards, in that order. The Load handler checks screen permission, loads master data and
 * opens at most one invoice or order. The FormClosed handler undoes the filter and event
 * registrations made at the end of the constructor. ApplyOrderModeUi switches the captions, rows
 * and bill-only actions according to _orderMode.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using System.Speech.Synthesis;
using ClosedXML.Excel;
using Jint;
using Jint.Native;
using PelleVo;
using PelleVo.ApiClient;
using PelleVo.Models;
using PelleVo.Services;
using PelleVo.UI;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;
using Microsoft.Web.WebView2.Core;

namespace PelleVo.UI.Forms
{
    /// <summary>
    /// ERP-styled billing workspace: dense toolbar, bill tabs, grid, totals dock.
    /// </summary>
    public sealed partial class BillingFormErp : Form, IAppBarShortcutsProvider
    {
        /// <summary>
        /// Only builds the UI and stores the open targets; no data is fetched until Load. When
        /// several IDs are given, Load acts on just one of them, checked in this order: invoice,
        /// then sales order, then B2B order. For example, openInvoiceId 12 with fromSalesOrderId 5
        /// opens invoice 12 only.
        /// </summary>
        public BillingFormErp(
            DorreViaApiClient api,
            int? openInvoiceId = null,
            bool orderMode = false,
            int? fromSalesOrderId = null,
            int? fromB2bOrderId = null,
            bool isPartialReturn = false)
        {
            _api = api;
            _openInvoiceId = openInvoiceId;
            // Partial return flag only makes sense when an invoice is being opened.
            _openPartialReturn = isPartialReturn && openInvoiceId.HasValue && openInvoiceId.Value > 0;
            _orderMode = orderMode;
            // Amounts are hidden only in order mode and only when the permission helper refuses
            // them. In billing mode this is always false, whatever the permission says.
            _hideOrderAmounts = orderMode && !SettingPermissionHelper.CanShowSalesOrderAmounts();
            _openSalesOrderId = fromSalesOrderId;
            _openB2bOrderId = fromB2bOrderId;
            // ApplyOrderModeUi assigns the order title again later, so this assignment only
            // decides the title before that call runs.
            Text = _orderMode ? "Sales Order" : "Billing";
            StartPosition = FormStartPosition.CenterScreen;
            WindowState = FormWindowState.Maximized;
            // With KeyPreview on, the form receives key events before the focused child control
            // does.
            KeyPreview = true;

            _toolTip = new ToolTip { ShowAlways = true };

            _pnlBillingBody = new Panel { Dock = DockStyle.Fill };

            _pnlBillingFooter = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(8, 4, 8, 4),
                BackColor = ShortcutBarColor
            };

            // Starts true to match the SetPaymentSidebarVisible(true) call made once the layout is
            // built.
            _paymentSidebarVisible = true;

            // The fixed width is the expanded size; this panel is docked right inside
            // _pnlBillingBody, next to the auto-hide tab.
            _pnlPaymentSidebar = new Panel
            {
                Dock = DockStyle.Right,
                Width = 428,
                Padding = new Padding(0),
                BorderStyle = BorderStyle.FixedSingle
            };

            // Hidden until the sidebar is collapsed; then it is the visible edge tab on the right.
            _pnlSidebarAutoHideTab = new Panel
            {
                Dock = DockStyle.Right,
                Width = 26,
                Visible = false,
                Cursor = Cursors.Hand,
                BackColor = Color.FromArgb(45, 45, 48)
            };
            // Created with empty text; the code here only sizes it and makes it flat and
            // transparent.
            _btnCollapseSidebar = new Button
            {
                Text = "",
                Dock = DockStyle.Right,
                Width = 28,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                TabStop = false
            };
            // A 40px strip docked to the top of the sidebar; _lblSidebarTitle, created below with
            // Dock Fill, is meant for this kind of host.
            _pnlSidebarTitleHost = new Panel { Dock = DockStyle.Top, Height = 40 };
            _sidebarTabAccent = Color.FromArgb(0, 122, 204);

            // Footer "Amount Payable" box: caption above, large amount below.
            _pnlFooterPayable = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = ShortcutBarColor,
                Padding = new Padding(16, 2, 10, 2),
                Margin = new Padding(8, 0, 0, 0)
            };
            // The "KeepForeColor" tag is a string marker, used on every label here whose fixed
            // ForeColor should stay the same, so it must be spelled exactly.
            _lblFooterPayableCaption = new Label
            {
                AutoSize = true,
                Text = "Amount Payable",
                Font = new Font("Segoe UI Semibold", 10f, FontStyle.Bold),
                ForeColor = Color.FromArgb(75, 85, 99),
                TextAlign = ContentAlignment.MiddleRight,
                Margin = new Padding(0, 0, 0, 0),
                Tag = "KeepForeColor"
            };
            // "₹0.00" is only the starting text before any totals exist. The -2 top margin pulls
            // the large amount up toward the caption in the top-down flow.
            _lblFooterPayableAmount = new Label
            {
                AutoSize = true,
                Text = "₹0.00",
                Font = new Font("Segoe UI", 22f, FontStyle.Bold),
                ForeColor = Color.FromArgb(22, 163, 74),
                TextAlign = ContentAlignment.MiddleRight,
                Margin = new Padding(0, -2, 0, 0),
                Tag = "KeepForeColor"
            };

            // Both hosts start empty, with no size or docking set here.
            _pnlDiscHost = new Panel();
            _pnlPaidHost = new Panel();

            // Header form fields
            _cmbSaleType = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };

            _lblCustomer = new Label { Text = "Customer", AutoSize = true };
            // DropDown style lets the user type in the customer and dealer boxes, unlike the
            // DropDownList combos, which accept only listed items.
            _cmbCustomer = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown };
            _lblDealer = new Label { Text = "Dealer", AutoSize = true };
            _cmbDealer = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown };

            _lblBillDateCaption = new Label
            {
                Text = "Date",
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(2, 0, 8, 0)
            };
            // The bill date and delivery date pickers both come from the shared helper, so they
            // are set up the same way.
            _dtp = DatePickerHelper.CreateDatePicker();
            _txtPartyName = new TextBox
            {
                BorderStyle = BorderStyle.FixedSingle,
                PlaceholderText = "Party name (free text)"
            };
            _chkDelivery = new CheckBox { Text = "Delivery", AutoSize = true };
            _dtpDelivery = DatePickerHelper.CreateDatePicker();
            // Fills its cell but stays hidden; ApplyOrderModeUi makes it visible only in order
            // mode.
            _pnlOrderExtra = new Panel
            {
                Dock = DockStyle.Fill,
                Visible = false
            };
            // Its maximum of 99,999,999 is higher than the 999,999 cap on the discount, paid and
            // shipping inputs. Its host row starts hidden and is shown only in order mode.
            _numCollected = new NumericUpDown
            {
                DecimalPlaces = 2,
                Maximum = 99999999,
                ThousandsSeparator = true
            };
            _pnlCollectedHost = new Panel { Height = 36, Visible = false };

            _cmbPay = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            _cmbDelivery = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            // Shipping courier/mode dropdown.
            _cmbShippingMode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            // Minimum is set to 0 explicitly, so a negative shipping charge cannot be entered.
            _numShippingAmount = new NumericUpDown
            {
                DecimalPlaces = 2,
                Maximum = 999999,
                Minimum = 0,
                ThousandsSeparator = true
            };
            _pnlShippingHost = new Panel();
            // MaxLength stops typing and pasting at 1000 characters; the 64px host leaves room
            // around the 56px box.
            _txtRemarks = new TextBox
            {
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                MaxLength = 1000,
                Height = 56
            };
            _pnlRemarksHost = new Panel { Height = 64 };

            // The referrer can be typed freely, while the referral plan must be picked from the
            // list.
            _cmbReferredBy = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown };
            _cmbReferralPlan = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };

            // Product search
            _txtItemSearch = new TextBox
            {
                BorderStyle = BorderStyle.FixedSingle
            };
            // Watermark label shown over the search box.
            _lblItemSearchHint = new Label
            {
                Text = "Search product, code, or barcode",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = SystemColors.GrayText,
                BackColor = Color.Transparent,
                Cursor = Cursors.IBeam,
                AutoEllipsis = true,
                Padding = new Padding(6, 0, 4, 0),
                Tag = "KeepForeColor"
            };
            // The "Primary" tag is another string marker like "KeepForeColor"; AutoSize lets the
            // button widen to fit its text and padding.
            _btnAddOrganicProduct = new Button
            {
                Text = "+ Product",
                Tag = "Primary",
                AutoSize = true,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                Height = 36,
                Padding = new Padding(10, 4, 10, 4)
            };
            // Owner-drawn rows are a fixed 32px high. With IntegralHeight off, the list can be any
            // pixel height, not just a whole number of rows.
            _lstSuggestions = new ListBox
            {
                Visible = false,
                IntegralHeight = false,
                DrawMode = DrawMode.OwnerDrawFixed,
                ItemHeight = 32,
                Font = PelleVo.UI.Helpers.UnicodeUiFonts.CreateFont(10.5f)
            };
            // Host panel that frames the suggestions list.
            _pnlSuggestionsHost = new Panel
            {
                Dock = DockStyle.None,
                Padding = new Padding(0, 2, 0, 2),
                Visible = false,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = SystemColors.Window
            };

            // Catalog card grid (hidden by default).
            _categoryCatalog = new BillingCategoryCatalogHost
            {
                Visible = false,
                Dock = DockStyle.Fill
            };

            // Bill items grid
            // Frame wraps the grid with a 1px border; tagged so the theme can repaint it.
            _pnlGridFrame = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(1),
                BorderStyle = BorderStyle.FixedSingle,
                Tag = "GridFrame"
            };
            // AutoGenerateColumns is off, so the grid has only the columns
            // EnsureBillingGridColumns adds. Users cannot add or delete rows through the grid
            // itself.
            _grid = new DataGridView
            {
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AutoGenerateColumns = false,
                Dock = DockStyle.Fill,
                ShowCellToolTips = true,
                Tag = "BillingGrid"
            };
            _tabsBills = new TabControl { Dock = DockStyle.Fill };
            // Keys are compared ordinally and case-sensitively, so column names must match
            // exactly.
            _billingColWidths = new Dictionary<string, int>(StringComparer.Ordinal);

            _numDiscount = new NumericUpDown
            {
                DecimalPlaces = 2,
                Maximum = 999999,
                ThousandsSeparator = true
            };
            // Holds the choice of how _numDiscount is applied; its items are not added here.
            _cmbDiscountMode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            _numPaid = new NumericUpDown
            {
                DecimalPlaces = 2,
                Maximum = 999999,
                ThousandsSeparator = true
            };
            _chkCredit = new CheckBox { Text = "Credit", AutoSize = true };
            // "Use advance" starts checked, but ApplyOrderModeUi keeps its sidebar rows hidden.
            _chkUseAdvance = new CheckBox { Text = "Use advance", AutoSize = true, Checked = true };
            _lblOverpayAdvance = new Label
            {
                Text = "0.00",
                AutoSize = true,
                Font = new Font("Segoe UI", 9.75f, FontStyle.Bold),
                ForeColor = Color.FromArgb(22, 163, 74)
            };
            _chkUseIgstOnBill = new CheckBox { Text = "IGST on this bill", AutoSize = true };
            // Host for the three GST radio buttons below. All three start unchecked, and AutoSize
            // lets the panel grow to fit them.
            _pnlGstMode = new Panel { AutoSize = true, Margin = new Padding(0, 2, 0, 0) };
            _rbGstInclusive = new RadioButton { Text = "Inclusive of GST", AutoSize = true, Margin = new Padding(0, 0, 0, 2) };
            _rbGstExclusive = new RadioButton { Text = "Exclusive of GST", AutoSize = true, Margin = new Padding(0, 0, 0, 2) };
            _rbGstWithout = new RadioButton { Text = "Without GST", AutoSize = true, Margin = new Padding(0, 0, 0, 0) };
            _lblTotal = new Label { Text = "0.00", AutoSize = true, Font = new Font("Segoe UI", 10f, FontStyle.Bold) };
            _lblTaxable = new Label { Text = "0.00", AutoSize = true, Font = new Font("Segoe UI", 9.25f, FontStyle.Regular) };
            _lblCgst = new Label { Text = "0.00", AutoSize = true, Font = new Font("Segoe UI", 9.25f, FontStyle.Regular) };
            _lblSgst = new Label { Text = "0.00", AutoSize = true, Font = new Font("Segoe UI", 9.25f, FontStyle.Regular) };
            _lblIgst = new Label { Text = "0.00", AutoSize = true, Font = new Font("Segoe UI", 9.25f, FontStyle.Regular) };
            _lblAfterDiscount = new Label { Text = "0.00", AutoSize = true, Font = new Font("Segoe UI", 9.75f, FontStyle.Bold) };
            // A MaximumSize of 268 wide and 0 high makes the label wrap at 268px and grow downward
            // with no height limit.
            _lblPaymentCharge = new Label
            {
                Text = "—",
                AutoSize = true,
                MaximumSize = new Size(268, 0),
                Font = new Font("Segoe UI", 9.25f, FontStyle.Regular)
            };
            _lblRoundOff = new Label { Text = "0.00", AutoSize = true, Font = new Font("Segoe UI", 9.75f, FontStyle.Bold) };
            _lblGrandTotal = new Label { Text = "0.00", AutoSize = true, Font = new Font("Segoe UI", 10f, FontStyle.Bold) };
            // "0/0" is the starting text of the product count summary, which is shown when
            // _showProductCountSummary is true.
            _lblProductCountSummary = new Label { Text = "0/0", AutoSize = true, Font = new Font("Segoe UI", 9.25f, FontStyle.Bold) };
            // The previous balance is drawn in a fixed red and has no "KeepForeColor" tag, unlike
            // the footer labels.
            _lblPreviousBalance = new Label { Text = "0.00", AutoSize = true, Font = new Font("Segoe UI", 9.75f, FontStyle.Bold), ForeColor = Color.FromArgb(220, 90, 90) };
            _lblTotalToPay = new Label { Text = "0.00", AutoSize = true, Font = new Font("Segoe UI", 10f, FontStyle.Bold) };
            _lblBalance = new Label { Text = "0.00", AutoSize = true, Font = new Font("Segoe UI", 10f, FontStyle.Bold) };

            // Action buttons.
            _btnNewBill = new BillingShortcutButton { KeyText = "F6", Text = "New bill", BadgeColor = Color.FromArgb(0x25, 0x63, 0xEB) };
            // KeyText is only the key name shown on the badge. These buttons do not handle the
            // keys themselves; Save is the only one marked Emphasized.
            _btnCloseBillTab = new BillingShortcutButton { KeyText = "F7", Text = "Close tab", BadgeColor = Color.FromArgb(0x7C, 0x3A, 0xED) };
            _btnBillHold = new BillingShortcutButton { KeyText = "F8", Text = "Bill hold", BadgeColor = Color.FromArgb(0x25, 0x63, 0xEB) };
            _btnRecall = new BillingShortcutButton { KeyText = "F9", Text = "Recall", BadgeColor = Color.FromArgb(0x25, 0x63, 0xEB) };
            _btnSave = new BillingShortcutButton { KeyText = "F11", Text = "Save bill", Emphasized = true, BadgeColor = Color.FromArgb(0x1D, 0x4E, 0xD8) };
            _btnPreview = new BillingShortcutButton { KeyText = "F1", Text = "Preview", BadgeColor = Color.FromArgb(0x7C, 0x3A, 0xED) };
            _btnPdf = new BillingShortcutButton { KeyText = "F3", Text = "PDF", BadgeColor = Color.FromArgb(0x25, 0x63, 0xEB) };
            _btnPrint = new BillingShortcutButton { KeyText = "F4", Text = "Print", BadgeColor = Color.FromArgb(0x16, 0xA3, 0x4A) };
            _btnSms = new BillingShortcutButton { KeyText = "F5", Text = "SMS", BadgeColor = Color.FromArgb(0x16, 0xA3, 0x4A) };
            _btnWhatsapp = new BillingShortcutButton { KeyText = "Alt+W", Text = "WhatsApp", BadgeColor = Color.FromArgb(0x16, 0xA3, 0x4A) };
            _btnCustomProduct = new BillingShortcutButton { KeyText = "Alt Alt", Text = "Custom", BadgeColor = Color.FromArgb(0xB4, 0x6E, 0x14) };
            _btnFocusParty = new BillingShortcutButton { KeyText = "F10", Text = "Party", BadgeColor = Color.FromArgb(0x25, 0x63, 0xEB) };
            // An ordinary Button rather than a shortcut button, so it has no key badge.
            _btnBills = new Button { Text = "Bills", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };

            // Starts true; ApplyOrderModeUi sets it to false in order mode, which keeps bill-only
            // products out of orders.
            _allowBillOnlyProducts = true;

            // The party, product and payment-mode collections start empty rather than null, so
            // code can read them before any data is loaded.
            _customerAll = new List<PartyItem>();
            _dealerAll = new List<PartyItem>();
            _customerSelectable = new List<PartyItem>();
            _dealerSelectable = new List<PartyItem>();
            // A HashSet gives fast membership checks on party IDs, and adding the same ID twice
            // has no effect.
            _billedCustomerIds = new HashSet<int>();
            _billedDealerIds = new HashSet<int>();
            _productAll = new List<ProductItem>();
            _paymentModes = new List<PaymentModeItem>();
            _customerPartyDisplayOrder = new[] { "Code", "Name" };
            _dealerPartyDisplayOrder = new[] { "Code", "Name" };
            // Party codes start read-only for both customers and dealers.
            _customerCodeReadOnly = true;
            _dealerCodeReadOnly = true;
            _activeDealerPaymentModes = new List<string>();
            // MinValue means no Ctrl press is on record yet, so any elapsed-time check against it
            // sees a very long gap.
            _lastCtrlPressUtc = DateTime.MinValue;
            // Per-tab bill state is keyed by the TabPage instance itself, so each open bill tab
            // needs its own entry.
            _billStateByTab = new Dictionary<TabPage, BillTabState>();
            _returningBillNumber = "";
            // Maps an invoice line ID to the largest quantity that line may return; it starts
            // empty.
            _returnMaxQtyByInvoiceLineId = new Dictionary<int, decimal>();
            _sidebarRows = new List<(Control, Control)>();
            _editingSalesOrderNo = "";
            _editingParentInvoiceNo = "";
            // Left empty in billing mode; order mode fills it from the save button's text.
            _saveButtonIdleText = "";
            _lastSaveKeyPressUtc = DateTime.MinValue;
            // Starting values for the settings-driven options; the form runs with these until
            // other code changes them.
            _enableGstSetting = true;
            _defaultGstCalculationMode = "Inclusive";
            _invoiceTitle = "";
            _showSmsButton = true;
            _productsPerRowDesktop = 5;
            _categoryLeftFontSizeDesktop = "Default";
            _categoryHasImage = new Dictionary<int, bool>();
            _showWhatsappButton = true;
            _showPreviewButton = true;
            _showPdfButton = true;
            _showSaveSuccessMessage = true;
            _confirmCreditOnSave = true;
            _overpayAsAdvanceSetting = true;
            _overpayAsAdvanceEnabled = true;
            _createNewBillOnEditBill = true;
            _allowDuplicateBillSameDayPerParty = true;
            _showBilledPartyWhenDuplicateNotAllowed = true;
            _requirePartyOnBill = true;
            _enforceStockOnBill = true;
            _saveActionMode = "Save Bill";
            _defaultPrinter = "";
            _billPaperSize = "A5";
            _showLineTotal = true;
            // -1 means no grid row is selected for combo parts.
            _comboPartsRowIndex = -1;
            _defaultSpecialPriceMode = "FirstSpecialPrice";
            _showProductCountSummary = true;

            // Payment sidebar chrome.
            _lblSidebarTitle = new Label
            {
                Dock = DockStyle.Fill,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(12, 0, 0, 0),
                Tag = "KeepForeColor"
            };
            _pnlSidebarScroll = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                Padding = new Padding(8, 6, 8, 6)
            };
            _sidebarStyledRows = new List<(Label, Control, SidebarBand)>();
            _sidebarSections = new List<Label>();
            _sidebarDividerColor = Color.Gainsboro;
            // Catalog keys ignore case, so "abc" and "ABC" find the same pending price and the
            // same cached options.
            _catalogPendingPriceKey = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _catalogPriceOptionsCache = new Dictionary<string, List<BillingCategoryCatalogHost.CatalogPriceOption>>(StringComparer.OrdinalIgnoreCase);

            _cmbCustomer.Font = new Font("Segoe UI", 10.5f, FontStyle.Regular);
            _cmbDealer.Font = new Font("Segoe UI", 10.5f, FontStyle.Regular);
            _txtPartyName.Font = new Font("Segoe UI", 10.5f, FontStyle.Regular);
            _txtItemSearch.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
            // Multiline on a single-line search box lets its 36px Height take effect; it is set
            // before Height for that reason.
            _txtItemSearch.Multiline = true;
            _txtItemSearch.Tag = "SearchTextBox";
            _txtItemSearch.Height = 36;
            // Mono's TextBox repaints the hidden selection on losing focus and fails after the box
            // is cleared with its text selected (a product added with Enter); keeping the
            // selection shown skips that repaint.
            _txtItemSearch.HideSelection = false;

            // The footer row is a fixed 104px, and the 100 percent row gives the workspace all
            // remaining height.
            _rootLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Margin = new Padding(0)
            };
            _rootLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            _rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 104f));

            // Runs before the workspace is built, so the grid already has its columns when it is
            // placed.
            EnsureBillingGridColumns();
            _rootLayout.Controls.Add(BuildMainWorkspace(), 0, 0);
            var footerBar = BuildFooter();
            _rootLayout.Controls.Add(footerBar, 0, 1);

            // WinForms docks the control added last first. The sidebar therefore takes the far
            // right, the auto-hide tab sits to its left, and _rootLayout fills what is left.
            _pnlBillingBody.Padding = new Padding(8);
            _pnlBillingBody.Controls.Add(_rootLayout);
            _pnlBillingBody.Controls.Add(_pnlSidebarAutoHideTab);
            _pnlBillingBody.Controls.Add(_pnlPaymentSidebar);
            // Wired after the tab panel is in the body, so its handlers act on a control that is
            // already placed.
            WireSidebarAutoHideTab();
            Controls.Add(_pnlBillingBody);
            // Floats above the main workspace.
            Controls.Add(_pnlSuggestionsHost);
            // The popup is repositioned only while it is visible, and the catalog refit is
            // scheduled on every resize.
            SizeChanged += (_, _) =>
            {
                if (_pnlSuggestionsHost.Visible)
                {
                    PositionSuggestionPopup();
                }

                ScheduleCatalogColumnRefit();
            };

            // BuildPaymentSidebar runs before ApplyOrderModeUi, so the _row* fields that method
            // toggles are already set. ApplyOrderModeUi still checks them for null.
            BuildPaymentSidebar();
            ConfigureGrid();
            ConfigureActionButtons();
            WireEvents();
            ApplyOrderModeUi();
            SetPaymentSidebarVisible(true);

            // The global theme is applied first, and ApplyBillingChrome then applies the billing
            // styling on top for the same theme.
            ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
            ApplyBillingChrome(SessionContext.CurrentTheme);
            // BeginInvoke queues the refit behind the messages already waiting, so it runs after
            // the form's first layout and not during Shown.
            Shown += (_, _) =>
            {
                // Reapply sidebar input heights and grid column layout once the form is presented.
                BeginInvoke(() =>
                {
                    FitSidebarInputHeights();
                    ApplyBillingGridColumnLayout();
                    // The grid's parent is expected to be the frame panel; if the grid has no
                    // parent yet, the fill step is skipped.
                    var framePanel = _grid.Parent;
                    if (framePanel != null)
                    {
                        EnsureBillingGridFillsFrame(framePanel);
                    }
                });
            };

            Load += async (_, _) =>
            {
                // The column context menu is wired first, before the permission check, so it is
                // attached even if the form then closes.
                WireBillingColumnContextMenu(this);

                // The screen code follows the mode: "SALES_ORDER" in order mode, "BILLING"
                // otherwise.
                var billScreenCode = _orderMode ? "SALES_ORDER" : "BILLING";
                var billPerm = ScreenPermissionHelper.GetPermission(billScreenCode);
                if (!billPerm.CanRead)
                {
                    MessageBox.Show(
                        this,
                        "You do not have permission to open this screen: " + billScreenCode,
                        Text,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    // The close is posted rather than called directly, so it runs after this Load
                    // handler has returned.
                    BeginInvoke(new Action(Close));
                    return;
                }

                // ConfigureAwait(true) brings each continuation back to the UI thread, because the
                // loaders that follow update controls.
                await LoadMasterDataAsync().ConfigureAwait(true);
                // Opened for an existing invoice or order: load it into the form.
                if (_openInvoiceId.HasValue && _openInvoiceId.Value > 0)
                {
                    // The partial-return flag is true only when a positive invoice ID was passed,
                    // so it never applies to orders.
                    if (_openPartialReturn)
                    {
                        await LoadInvoiceForPartialReturnAsync(_openInvoiceId.Value).ConfigureAwait(true);
                    }
                    else
                    {
                        await LoadInvoiceForEditAsync(_openInvoiceId.Value).ConfigureAwait(true);
                    }
                }
                else if (_openSalesOrderId.HasValue && _openSalesOrderId.Value > 0)
                {
                    // In order mode the sales order is opened for editing; in billing mode it is
                    // loaded so it can be converted into a bill.
                    if (_orderMode)
                    {
                        await LoadSalesOrderForEditAsync(_openSalesOrderId.Value).ConfigureAwait(true);
                    }
                    else
                    {
                        await LoadSalesOrderForConvertAsync(_openSalesOrderId.Value).ConfigureAwait(true);
                    }
                }
                else if (_openB2bOrderId.HasValue && _openB2bOrderId.Value > 0 && !_orderMode)
                {
                    // B2B orders are converted only in billing mode; in order mode a B2B ID is
                    // ignored.
                    await LoadB2bOrderForConvertAsync(_openB2bOrderId.Value).ConfigureAwait(true);
                }

                // Runs again after the data load, because loading can change the grid's contents
                // and therefore its layout.
                ApplyBillingGridColumnLayout();

                // Focusing is posted so it happens after the asynchronous load has returned to the
                // message loop.
                BeginInvoke(new Action(FocusProductSearch));
            };

            // Mirrors the registrations at the end of the constructor. The message filter is
            // application-wide and the Changed subscription is on a type, not an instance, so
            // either would keep reaching this closed form if it were left in place.
            FormClosed += (_, _) =>
            {
                if (_altKeyFilter != null)
                {
                    // Clearing the field after removal means this cleanup block never removes the
                    // filter twice.
                    Application.RemoveMessageFilter(_altKeyFilter);
                    _altKeyFilter = null;
                }

                BillingCustomColumns.Changed -= OnBillingCustomColumnsChanged;
                BillingGridColumnSettings.WidthsChangedFromSettings -= BillingGridColumnSettings_WidthsChangedFromSettings;
                // The null-conditional calls allow for the timer, image cache and scale never
                // having been created.
                _billingColWidthSaveTimer?.Stop();
                _billingColWidthSaveTimer?.Dispose();
                _productImageCache?.Dispose();
                _weighingScale?.Dispose();
                _weighingScale = null;
            };

            // Registered last. Until FormClosed removes it, the filter sees messages sent to every
            // window in the application.
            _altKeyFilter = new BillingAltKeyMessageFilter(this);
            Application.AddMessageFilter(_altKeyFilter);

            BillingCustomColumns.Changed += OnBillingCustomColumnsChanged;
        }

        /// <summary>
        /// Switches the form's wording/affordances from retail Billing to the Sales
        /// Order flow. Called once from the ctor.
        /// </summary>
        private void ApplyOrderModeUi()
        {
            // The order-extra panel and the collected row are shown only in order mode.
            _pnlOrderExtra.Visible = _orderMode;
            _pnlCollectedHost.Visible = _orderMode;

            // Paid/credit rows are bill-only; advance rows stay hidden here.
            if (_rowCollectedCaption != null) _rowCollectedCaption.Visible = _orderMode;
            if (_rowCollectedValue != null) _rowCollectedValue.Visible = _orderMode;
            // The paid rows and the credit checkbox are the reverse of the collected rows: they
            // are shown only in billing mode.
            if (_rowPaidCaption != null) _rowPaidCaption.Visible = !_orderMode;
            if (_rowPaidValue != null) _rowPaidValue.Visible = !_orderMode;
            _chkCredit.Visible = !_orderMode;
            // The overpay-advance and use-advance rows are hidden in both modes.
            if (_rowOverpayAdvanceCaption != null) _rowOverpayAdvanceCaption.Visible = false;
            if (_rowOverpayAdvanceValue != null) _rowOverpayAdvanceValue.Visible = false;
            if (_rowUseAdvanceCaption != null) _rowUseAdvanceCaption.Visible = false;
            if (_rowUseAdvanceValue != null) _rowUseAdvanceValue.Visible = false;
            // The delivery date is editable only while Delivery is checked. This line sets that
            // state once, when this method runs.
            _dtpDelivery.Enabled = _chkDelivery.Checked;

            // Billing mode stops here, after the row toggles, and keeps the billing captions and
            // every action button.
            if (!_orderMode)
            {
                return;
            }

            Text = "Sales Order";
            _lblBillDateCaption.Text = "Order date";
            _btnNewBill.Text = "New order";
            _btnSave.Text = "Save order";
            // Records "Save order" as the save button's idle text, so code that restores the
            // button uses the order wording.
            _saveButtonIdleText = _btnSave.Text;

            // Bill-only actions are hidden in order mode.
            _btnBillHold.Visible = false;
            _btnRecall.Visible = false;
            _btnCloseBillTab.Visible = false;
            _btnSms.Visible = false;
            _btnWhatsapp.Visible = false;
            _btnCustomProduct.Visible = false;
            // Turning this off stops order mode from offering bill-only products.
            _allowBillOnlyProducts = false;
            _btnBills.Visible = false;
            // The settings flags are cleared along with the hidden buttons, so SMS and WhatsApp
            // stay off in order mode.
            _showSmsButton = false;
            _showWhatsappButton = false;

            // Called last, after the order wording is in place, to apply the amount-hiding
            // decision made in the constructor.
            ApplyOrderAmountVisibility();
        }
    }
}
