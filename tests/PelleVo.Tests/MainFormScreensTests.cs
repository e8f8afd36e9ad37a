/*
 * Opens every screen code from the main window's menu under a power-user session on a server
 * seeded from seeds/program.json, and checks what a plain user's menu holds. The Screens table is
 * cut into Parts slices, one theory case each, and OpenAsync clicks each code's item found by
 * MenuItem. A Watcher polls alongside the clicks: it closes modal windows and counts requests in
 * flight through the client's static busy-scope hook, and SettleAsync reads those counts to decide
 * when a screen has finished loading. Every failure goes into Watcher.Problems so one bad screen
 * does not stop the rest, and the static hook and SessionContext are restored afterwards.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using PelleVo.ApiClient;
using PelleVo.Models.Auth;
using PelleVo.Services;
using PelleVo.UI.Forms;
using Xunit;

namespace PelleVo.Tests;

/// <summary>
/// Every screen code of SCREENS.md opened from its MainForm menu item into the main window, against
/// the stand-in with the program's own seed (stubs/ApiStandIn/seed.json, copied as seeds/program.json).
/// </summary>
public class MainFormScreensTests
{
    /// <summary>
    /// Resolved by StandIn against the test output folder, so the seed file has to be copied there.
    /// </summary>
    private const string Seed = "seeds/program.json";

    /// <summary>The codes and classes of SCREENS.md's table, in its order.</summary>
    private static readonly (string Code, string Class)[] Screens =
    {
        ("DASHBOARD", "DashboardForm"), ("CATEGORY", "CategoryMasterForm"),
        ("EXPENSE_MASTER", "MasterCrudForm"), ("INCOME_MASTER", "MasterCrudForm"),
        ("PROJECT_MANAGE", "MasterCrudForm"), ("PROJECT_EMPLOYEE", "MasterCrudForm"),
        ("PROJECT_TRANSACTION", "ProjectTxnForm"), ("TRANSPORT_MATERIAL", "MasterCrudForm"),
        ("TRANSPORT_TRANSACTION", "TransportTxnForm"), ("RPT_PROJECT_INCOME", "ConstructionReportForm"),
        ("RPT_PROJECT_EXPENSE", "ConstructionReportForm"), ("RPT_PROJECT_PL", "ConstructionReportForm"),
        ("RPT_PROJECT_SUMMARY", "ConstructionReportForm"), ("RPT_TRANSPORT_TXNS", "ConstructionReportForm"),
        ("RPT_TRANSPORT_PL", "ConstructionReportForm"), ("RPT_TRANSPORT_SUMMARY", "ConstructionReportForm"),
        ("UOM", "UnitsForm"), ("PAYMENT_MODE", "PaymentModesForm"), ("DELIVERY_MODE", "DeliveryModesForm"),
        ("HSN_GST", "MasterCrudForm"), ("UOM_MAPPING", "MasterCrudForm"), ("CUSTOMER", "MasterCrudForm"),
        ("DEALER", "MasterCrudForm"), ("RAW_MATERIAL", "MasterCrudForm"),
        ("FINISHED_PRODUCT", "MasterCrudForm"), ("PRODUCT_MASTER", "MasterCrudForm"),
        ("RM_STOCK", "RmStockForm"), ("PRODUCT_STOCK_ENTRY", "ProductStockForm"),
        ("MANAGE_PRODUCTS", "ProductManageForm"), ("BOM", "BomForm"), ("COMBO_MASTER", "MasterCrudForm"),
        ("COMBO_PACK", "ComboPackForm"), ("RM_ISSUE", "ProductionIssueForm"),
        ("PRODUCTION", "ProductionEntryForm"), ("STOCK_HISTORY", "StockHistoryForm"),
        ("ADV_TXN_HISTORY", "AdvancedTransactionHistoryForm"), ("BILLING", "BillingFormErp"),
        ("BILL_LIST", "SalesInvoiceListForm"), ("SALES_ORDER", "BillingFormErp"),
        ("SALES_ORDER_LIST", "SalesOrderListForm"), ("PURCHASE_ORDER", "PurchaseOrderForm"),
        ("PURCHASE_ORDER_LIST", "PurchaseOrderListForm"), ("SUPPLIER", "MasterCrudForm"),
        ("PURCHASE_BILL", "PurchaseBillForm"), ("PURCHASE_BILL_LIST", "PurchaseBillListForm"),
        ("PAYMENT_OUT", "PaymentOutForm"), ("SUPPLIER_LEDGER", "SupplierLedgerForm"),
        ("PAYMENT_IN", "PaymentInListForm"), ("RECORD_PAYMENT_IN", "RecordPaymentInForm"),
        ("PAYMENT_IN_INVOICES", "PaymentInInvoicesForm"), ("CREDIT_NOTE", "CreditNoteForm"),
        ("DEBIT_NOTE", "DebitNoteForm"), ("CANCEL_INVOICE", "CancelInvoiceForm"),
        ("RPT_CREDIT_NOTE", "SalesNoteReportForm"), ("RPT_DEBIT_NOTE", "SalesNoteReportForm"),
        ("INVOICE_SUMMARY", "InvoiceSummaryForm"), ("CREDIT", "CreditManagementForm"),
        ("INVESTMENT", "InvestmentFormErp"), ("BALANCE_SHEET", "BalanceSheetForm"),
        ("FIXED_ASSET_MASTER", "FixedAssetsMasterForm"), ("EXPENSE_ENTRY", "ExpenseEntryForm"),
        ("CURRENT_ASSETS", "CurrentAssetsForm"), ("PROFIT_LOSS", "ProfitLossForm"),
        ("GSTR1", "GstReportsForm"), ("GSTR_HSN", "HsnSummaryReportForm"), ("GSTR2B", "Gstr2bReportForm"),
        ("RPT_RM_STOCK", "RmStockReportForm"), ("RPT_FP_STOCK", "FpStockReportForm"),
        ("RPT_REFILL_RM", "RefillRmReportForm"), ("RPT_REFILL_FP", "RefillFpReportForm"),
        ("RPT_STOCK_BALANCE", "StockBalanceReportForm"),
        ("RPT_ORGANIC_PRODUCTS_STOCK", "OrganicProductsStockBalanceReportForm"),
        ("RPT_DEALERS", "DealersReportForm"), ("RPT_CUSTOMERS", "CustomersReportForm"),
        ("RPT_CREDIT_PAYMENTS", "CreditPaymentsAuditReportForm"),
        ("RPT_CREDIT_COLLECTIONS", "CreditCollectionsReportForm"),
        ("RPT_CREDIT_SUMMARY", "CreditSummaryReportForm"),
        ("RPT_CUSTOMER_ADVANCES", "CustomerAdvancesReportForm"),
        ("RPT_PRODUCT_SALES", "SalesAnalysisReportForm"), ("RPT_CLIENT_SALES", "SalesAnalysisReportForm"),
        ("RPT_BILL_REGISTER", "BillRegisterReportForm"), ("RPT_EDITED_INVOICES", "EditedInvoicesReportForm"),
        ("RPT_CANCELLED_BILLS", "CancelledBillsReportForm"),
        ("RPT_RETURNED_BILLS", "ReturnedBillsReportForm"),
        ("RPT_DELETED_INVOICES", "DeletedInvoicesReportForm"),
        ("RPT_UNUSED_BILL_NUMBERS", "UnusedBillNumbersReportForm"),
        ("RPT_DELETED_STOCK", "DeletedStockReportForm"),
        ("RPT_ORGANIC_PRODUCT_STOCK_HISTORY", "StockTxnHistoryReportForm"),
        ("RPT_FP_STOCK_HISTORY", "StockTxnHistoryReportForm"),
        ("RPT_RM_STOCK_HISTORY", "StockTxnHistoryReportForm"), ("RPT_RM_CONSUMED", "RmConsumedReportForm"),
        ("RPT_USER_SALES", "UserSalesReportForm"), ("RPT_BILL_CROSS_VERIFY", "BillCrossVerifyReportForm"),
        ("RPT_FIXED_ASSETS", "FixedAssetsReportForm"),
        ("RPT_ALL_PARTY_BALANCES", "AllPartyBalancesReportForm"), ("RPT_VOUCHER", "VoucherLedgerReportForm"),
        ("RPT_SALES_ORDERS", "SalesOrderReportForm"), ("RPT_ECOMM_ORDERS", "EcommOrdersReportForm"),
        ("RPT_ECOMM_ORDER_TRAIL", "EcommOrderTrailReportForm"), ("RPT_B2B_ORDERS", "B2bOrdersReportForm"),
        ("RPT_B2B_ORDER_TRAIL", "B2bOrderTrailReportForm"),
        ("RPT_PURCHASE_ORDERS", "PurchaseOrderReportForm"),
        ("RPT_SUPPLIER_OUTSTANDING", "SupplierReportForm"), ("RPT_PURCHASE_REGISTER", "SupplierReportForm"),
        ("RPT_SUPPLIER_PAYMENTS", "SupplierReportForm"), ("RPT_PURCHASE_GST", "SupplierReportForm"),
        ("SETTINGS", "SettingsFormErp"), ("INVOICE_TEMPLATE", "InvoiceTemplatesForm"),
        ("STICKER_TEMPLATE", "StickerTemplatesForm"),
        ("STICKER_TEMPLATE_ACCESS", "StickerTemplateAccessForm"),
        ("APP_UPDATE_NOTICE", "AppUpdateNoticeForm"), ("BILLING_CARD_LAYOUT", "BillingCardLayoutsForm"),
        ("BILLING_CARD_LAYOUT_ASSIGN", "BillingCardLayoutsForm"), ("BILLING_COLUMNS", "BillingColumnsForm"),
        ("PRODUCT_DYNAMIC_FIELDS", "DynamicFieldAdminForm"),
        ("REFERRAL_COUPON_ADMIN", "ReferralCouponAdminForm"),
        ("ANNOUNCEMENTS_ADMIN", "AnnouncementsAdminForm"), ("DASHBOARD_SETTINGS", "DashboardSettingsForm"),
        ("QR_LABEL_SIZE_ACCESS", "QrLabelSizeAccessForm"), ("RM_STOCK_RECONCILE", "RmStockReconcileForm"),
        ("ANNOUNCEMENTS", "AnnouncementsListForm"), ("REFERRAL_COUPON_PLANS", "ReferralCouponPlansForm"),
        ("REFERRAL_COUPON_TXNS", "ReferralCouponTransactionsForm"),
        ("REFERRAL_COUPON_REDEEM", "ReferralCouponRedeemForm"),
        ("RPT_REFERRAL_COUPONS", "ReferralCouponReportForm"),
        ("RPT_COMBO_PACKS", "StockTxnHistoryReportForm"), ("MILK_RATE", "MilkRateForm"),
        ("MILK_SUPPLIER", "MasterCrudForm"), ("MILK_PURCHASE", "MilkPurchaseForm"),
        ("STAFF_STOCK", "StaffStockForm"), ("MILK_DASHBOARD", "MilkDashboardForm"),
        ("STAFF_HOME", "StaffHomeForm"), ("STAFF_ADD_SALES", "StaffMilkSaleForm"),
        ("RPT_MILK_STAFF_SALES", "AldefenMilkPeriodReportForm"),
        ("RPT_MILK_SALES", "AldefenMilkPeriodReportForm"),
        ("RPT_MILK_CUSTOMER", "AldefenMilkPeriodReportForm"),
        ("RPT_MILK_STOCK", "AldefenMilkPeriodReportForm"),
        ("RPT_MILK_OUTSTANDING", "CreditPaymentsAuditReportForm"),
        ("RPT_MILK_RATE_HISTORY", "MilkRateHistoryReportForm"),
        ("RPT_MILK_PURCHASE", "AldefenMilkPeriodReportForm"), ("ROLES", "RolesForm"),
        ("ROLE_PERMISSIONS", "RolePermissionsForm"),
        ("ROLE_SETTING_PERMISSIONS", "RoleSettingPermissionsForm"),
        ("MENU_DISPLAY_NAMES", "MenuDisplayNamesForm"),
        ("BUSINESS_REGISTRATION_APPROVAL", "BusinessRegistrationApprovalForm"), ("USERS", "UsersFormErp"),
        ("LICENSE", "LicenseFormErp"), ("BACKUP", "BackupFormErp"), ("BARCODE", "BarcodeForm"),
        ("QRCODE", "QrCodeForm"), ("NOTIFICATIONS", "NotificationsForm"), ("SUPPORT", "SupportForm"),
        ("SHORTCUTS", "ShortcutsForm"), ("REGISTRATION_APPROVAL", "RegistrationApprovalForm"),
        ("ECOMM_ORDERS", "EcommOrdersForm"), ("ECOMM_PRODUCT_REQUESTS", "EcommProductRequestsForm"),
        ("ECOMM_ORDER_STATUSES", "EcommOrderStatusesForm"), ("ECOMM_BANNERS", "EcommBannersForm"),
        ("ECOMM_OFFERS", "EcommOffersForm"), ("ECOMM_COUPONS", "EcommCouponsForm"),
        ("ECOMM_MESSAGES", "EcommMessagesForm"), ("ECOMM_DOMAINS", "EcommDomainsForm"),
        ("ECOMM_PRODUCT_IMAGES", "EcommProductImagesForm"), ("ECOMM_CUSTOMERS", "EcommCustomersForm"),
        ("ECOMM_PINCODE_CHARGES", "EcommPincodeChargesForm"), ("ECOMM_APPEARANCE", "EcommAppearanceForm"),
        ("ECOMM_STOREFRONT_CONTENT", "EcommStorefrontContentForm"), ("ECOMM_SEO", "EcommSeoForm"),
        ("ECOMM_SEO_ACCESS", "EcommSeoAccessForm"), ("BULK_PRODUCT_UPLOAD", "BulkProductUploadForm"),
        ("B2B_PORTAL_CUSTOMERS", "B2bPortalCustomersForm"), ("B2B_ORDERS", "B2bOrdersForm"),
        ("B2B_ORDER_STATUSES", "B2bOrderStatusesForm"), ("B2B_PLACE_ORDER", "B2bPlaceOrderForm"),
        ("B2B_MY_ORDERS", "B2bMyOrdersForm"),
        // Opened before the permission check: three as dialogs, SOFTWARE_PRODUCTS in the window.
        ("SUBSCRIPTION_VALIDITY", "SubscriptionValidityForm"), ("APP_VERSION", "AppVersionForm"),
        ("SOFTWARE_PRODUCTS", "SoftwareProductsForm"), ("THEME", "ThemeSettingsForm"),
    };

    /// <summary>The codes OpenScreen shows as modal dialogs instead of in the main window.</summary>
    private static readonly HashSet<string> DialogCodes = new() { "SUBSCRIPTION_VALIDITY", "APP_VERSION", "THEME" };

    /// <summary>The codes the menu leaves out for everyone but power users.</summary>
    private static readonly HashSet<string> PowerUserCodes = new()
    {
        "ROLES", "USERS", "ROLE_PERMISSIONS", "ECOMM_SEO_ACCESS", "STICKER_TEMPLATE", "ROLE_SETTING_PERMISSIONS",
        "BACKUP", "MENU_DISPLAY_NAMES", "DASHBOARD_SETTINGS", "RM_STOCK_RECONCILE", "STICKER_TEMPLATE_ACCESS",
        "APP_UPDATE_NOTICE", "BILLING_CARD_LAYOUT", "ANNOUNCEMENTS_ADMIN", "BULK_PRODUCT_UPLOAD",
        "BILLING_CARD_LAYOUT_ASSIGN", "BILLING_COLUMNS", "PRODUCT_DYNAMIC_FIELDS", "REFERRAL_COUPON_ADMIN",
        "QR_LABEL_SIZE_ACCESS", "BUSINESS_REGISTRATION_APPROVAL", "REGISTRATION_APPROVAL"
    };

    /// <summary>
    /// Number of theory cases the Screens table is split into; each case signs in and builds its
    /// own main window.
    /// </summary>
    private const int Parts = 8;

    /// <summary>
    /// The item tagged with the code; the two items MainForm adds without a tag are found by their
    /// label (the Help menu's "Subscription validity" and the top "DorreVia Products" menu).
    /// </summary>
    internal static ToolStripMenuItem? MenuItem(MainForm main, string code)
    {
        var items = Ui.MenuItems(main.MainMenuStrip!.Items).ToList();
        // A tagged item wins, and its tag is compared ignoring case; an item whose Tag is not a
        // string never matches. Only the two untagged codes fall back to a label prefix, the
        // second one case-sensitively. A null result is reported by OpenAsync as "no menu item"
        // and counts as hidden in the plain-user test.
        return items.FirstOrDefault(i => string.Equals(i.Tag as string, code, StringComparison.OrdinalIgnoreCase))
               ?? code switch
               {
                   "SUBSCRIPTION_VALIDITY" => items.FirstOrDefault(i => i.Text.StartsWith("Subscription validity", StringComparison.OrdinalIgnoreCase)),
                   "SOFTWARE_PRODUCTS" => items.FirstOrDefault(i => i.Text.StartsWith("DorreVia Products", StringComparison.Ordinal)),
                   _ => null
               };
    }

    /// <summary>Signs in and, behind the subscription check (as a power user's where asked), shows the main window.</summary>
    internal static async Task<MainForm> MainAsync(StandIn standIn, string username, string password, bool powerUser = false)
    {
        // The power-user edit has to follow sign-in, since MakePowerUser rewrites the bootstrap
        // that SignInAsync stores, and it has to come before MainForm is built so the window
        // starts from the edited user.
        await standIn.SignInAsync(username, password);
        if (powerUser)
            StandIn.MakePowerUser();
        var main = new MainForm(standIn.Api);
        Ui.ShowMain(main);
        return main;
    }

    /// <summary>Opens the screen from its menu item, as the user does; the screen the main window shows.</summary>
    internal static Form Open(MainForm main, string code)
    {
        // The null-forgiving operator means a missing item ends in a NullReferenceException, not a
        // null screen.
        MenuItem(main, code)!.PerformClick();
        // Reads MainForm's private field holding the hosted screen, which the click just replaced.
        return Ui.Field<Form>(main, "_currentScreen");
    }

    /// <summary>
    /// One argument array per part, 0 to Parts - 1, for MemberData.
    /// </summary>
    public static IEnumerable<object[]> PartNumbers() => Enumerable.Range(0, Parts).Select(p => new object[] { p });

    [Theory]
    [MemberData(nameof(PartNumbers))]
    public void EveryScreenCodeOpensFromItsMenuItemIntoTheMainWindow(int part)
    {
        // Ceiling division, so every code lands in some part: with, say, 170 codes, size is (170 +
        // 7) / 8 = 22, parts 0 to 6 take 22 each and part 7 takes the remaining 16.
        var size = (Screens.Length + Parts - 1) / Parts;
        // Skip and Take clamp at the end of the table, so a short or empty last part is harmless.
        var screens = Screens.Skip(part * size).Take(size).ToList();
        using var standIn = new StandIn(Seed);
        var watcher = new Watcher();
        // The hook is a process-wide static, so it is saved here and put back in finally;
        // otherwise later tests would keep reporting to this watcher.
        var previousScope = DorreViaApiClient.UiBusyScopeForRequest;
        // Each API request now opens a Watcher token that raises Pending until the request
        // disposes it.
        DorreViaApiClient.UiBusyScopeForRequest = _ => watcher.Request();
        // Exceptions that reach the WinForms message loop become problems of the code being opened
        // instead of ending the run.
        Application.ThreadException += watcher.OnThreadException;
        try
        {
            Ui.Run(async () =>
            {
                // The owner is made a power user so that the power-user screens are also in the
                // menu.
                await standIn.SignInAsync("owner", "owner123");
                StandIn.MakePowerUser();
                var main = new MainForm(standIn.Api);
                // Started before ShowMain so modal windows raised during the window's own start
                // are answered too; their problems carry the default Code label.
                _ = watcher.Run(main);
                Ui.ShowMain(main);
                // Lets the start-up requests finish before the first screen is opened, so they are
                // not counted against it.
                await SettleAsync(standIn, watcher);
                foreach (var (code, cls) in screens)
                    await OpenAsync(standIn, main, watcher, code, cls);
                // Ends the watcher's loop so the async body, and with it Ui.Run, can finish.
                watcher.Stop();
            }, timeoutSeconds: 900);
        }
        finally
        {
            // Repeated in finally so the loop also stops when Ui.Run throws or times out.
            watcher.Stop();
            Application.ThreadException -= watcher.OnThreadException;
            DorreViaApiClient.UiBusyScopeForRequest = previousScope;
            // Without this the next test would start with this owner's token and bootstrap.
            SessionContext.Clear();
        }
        // Asserted once after all codes of the part, and the message lists every problem found.
        Assert.True(watcher.Problems.Count == 0, string.Join(Environment.NewLine, watcher.Problems));
    }

    /// <summary>
    /// A user who is neither power nor super user (the cashier) gets every screen of the seed in the
    /// menu but the power-user administration ones, and no Business menu.
    /// </summary>
    [Fact]
    public void APlainUserMenuLeavesOutThePowerUserScreens()
    {
        using var standIn = new StandIn(Seed);
        try
        {
            Ui.Run(async () =>
            {
                await standIn.SignInAsync("cashier", "cashier123");
                var main = new MainForm(standIn.Api);
                Ui.ShowMain(main);
                // Gives the message loop 200 ms after ShowMain before the menu is read.
                await Task.Delay(200);
                // Keeps the Screens table order, which the sequence comparison below relies on.
                var shown = Screens.Where(s => MenuItem(main, s.Code) != null).Select(s => s.Code).ToList();
                Assert.Empty(shown.Where(PowerUserCodes.Contains));
                // Assert.Equal compares whole sequences, so this fails if any non-power code is
                // missing from the menu as well as if an extra one appears.
                Assert.Equal(Screens.Select(s => s.Code).Where(c => !PowerUserCodes.Contains(c)), shown);
                // Only top-level items are checked: a plain user gets no Business menu.
                Assert.DoesNotContain(main.MainMenuStrip!.Items.OfType<ToolStripMenuItem>(), i => i.Text == "Business");
            });
        }
        finally
        {
            SessionContext.Clear();
        }
    }

    private static async Task OpenAsync(StandIn standIn, MainForm main, Watcher watcher, string code, string cls)
    {
        // Set first so message boxes and unhandled exceptions raised while this code opens are
        // reported under it.
        watcher.Code = code;
        var item = MenuItem(main, code);
        if (item == null)
        {
            watcher.Problems.Add(code + ": no menu item");
            return;
        }

        var dialog = DialogCodes.Contains(code);
        // Non-dialog codes pass null, which no form class name equals, so any modal window they
        // raise is reported as a problem.
        watcher.ExpectDialog(dialog ? cls : null);
        try
        {
            // Exceptions thrown synchronously by the menu handler are caught here and recorded for
            // this code only.
            item.PerformClick();
        }
        catch (Exception ex)
        {
            watcher.Problems.Add(code + ": " + ex);
            return;
        }

        if (dialog)
        {
            // The click returns once the modal dialog has been answered and closed.
            if (!watcher.DialogSeen)
                watcher.Problems.Add(code + ": no " + cls + " dialog opened");
            // Waits out the dialog's requests so they are not charged to the next code.
            await SettleAsync(standIn, watcher);
            return;
        }

        // For in-window codes the screen has to be of the expected class and also sit in the
        // _screenHost panel, not just be referenced by the field.
        var screen = Ui.Field<Form?>(main, "_currentScreen");
        if (screen?.GetType().Name != cls || !Ui.Field<Panel>(main, "_screenHost").Controls.Contains(screen))
        {
            watcher.Problems.Add(code + ": the main window shows " + (screen?.GetType().Name ?? "no screen") + ", not " + cls);
            return;
        }
        // SettleAsync returns false only after its 20 s limit with requests still arriving, in
        // flight, or a modal still open.
        if (!await SettleAsync(standIn, watcher))
            watcher.Problems.Add(code + ": its first load did not finish");
        // A screen that was disposed, or replaced as the current screen, during its first load
        // counts as having closed itself.
        if (screen.IsDisposed || !ReferenceEquals(Ui.Field<Form?>(main, "_currentScreen"), screen))
            watcher.Problems.Add(code + ": the screen closed itself while loading");
    }

    /// <summary>
    /// Waits until no request is in flight and the stand-in received nothing new for 700 ms, letting
    /// the message loop run (at most 20 s).
    /// </summary>
    private static async Task<bool> SettleAsync(StandIn standIn, Watcher watcher)
    {
        // Deadline of 20 s in the millisecond tick count.
        var end = Environment.TickCount + 20000;
        // Starting at -1 makes the first poll always count as activity, so the 700 ms quiet period
        // is measured from a real reading.
        var last = -1;
        var since = Environment.TickCount;
        while (Environment.TickCount < end)
        {
            await Task.Delay(100);
            var count = standIn.Server.Requests.Count;
            // Any new request, any request still in flight or any modal window being answered
            // restarts the quiet period. Example: the count stays at 12 with nothing pending, so
            // after about seven more 100 ms polls the 700 ms elapse and the method returns true.
            if (count != last || watcher.Pending > 0 || watcher.Answering)
            {
                last = count;
                since = Environment.TickCount;
            }
            else if (Environment.TickCount - since >= 700)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Answers every modal window the screens open: records and closes message boxes and unexpected
    /// dialogs (each a problem of the code being opened), closes the dialog a dialog code opens, and
    /// records exceptions that reach the message loop. Counts the requests in flight.
    /// </summary>
    private sealed class Watcher
    {
        /// <summary>
        /// Changed through Interlocked by Request and Done.Dispose, and read with Volatile.Read by
        /// Pending.
        /// </summary>
        private int _pending;
        private bool _stop;
        /// <summary>
        /// Class name of the dialog the current code is expected to open, or null when none is
        /// expected.
        /// </summary>
        private string? _dialogClass;
        /// <summary>
        /// Number of polls each modal form has been seen open without a result.
        /// </summary>
        private readonly Dictionary<Form, int> _seen = new();

        public string Code { get; set; } = "(main window start)";
        public List<string> Problems { get; } = new();
        public bool DialogSeen { get; private set; }
        public bool Answering { get; private set; }
        public int Pending => Volatile.Read(ref _pending);

        public void Stop() => _stop = true;

        public void ExpectDialog(string? cls)
        {
            _dialogClass = cls;
            DialogSeen = false;
        }

        /// <summary>
        /// The returned Done decrements the count once on Dispose, which closes the request's busy
        /// scope.
        /// </summary>
        public IDisposable Request()
        {
            Interlocked.Increment(ref _pending);
            return new Done(this);
        }

        public void OnThreadException(object sender, ThreadExceptionEventArgs e) =>
            Problems.Add(Code + ": unhandled " + e.Exception);

        /// <summary>
        /// Polls every 100 ms until Stop, answering each open modal window other than the main one.
        /// </summary>
        public async Task Run(Form main)
        {
            while (!_stop)
            {
                await Task.Delay(100);
                var open = Application.OpenForms.Cast<Form>()
                    .Where(f => f != main && !f.IsDisposed && f.Visible && f.Modal).ToList();
                // SettleAsync treats an open modal as ongoing activity.
                Answering = open.Count > 0;
                foreach (var form in open)
                {
                    if (form.DialogResult != DialogResult.None)
                    {
                        // Mono's modal loop notices a closed window only on its next message.
                        foreach (var shown in Application.OpenForms.Cast<Form>().Where(f => f.Visible && f != form))
                            shown.Invalidate();
                        continue;
                    }
                    // Answered once settled: Mono holds back timers in a modal window still loading.
                    _seen[form] = _seen.TryGetValue(form, out var n) ? n + 1 : 1;
                    if (_seen[form] < 4)
                        continue;
                    // Only the first form of the expected class is the dialog, and it is cancelled
                    // quietly; a second one after DialogSeen is reported as unexpected.
                    if (form.GetType().Name == _dialogClass && !DialogSeen)
                    {
                        DialogSeen = true;
                        form.DialogResult = DialogResult.Cancel;
                        continue;
                    }
                    // A form with a non-public string field msgbox_text is reported as a message
                    // box with that text; any other modal is reported by its class and title.
                    var text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(form) as string;
                    Problems.Add(Code + ": " + (text != null ? "message box \"" + form.Text + "\": " + text : "unexpected window " + form.GetType().Name + " \"" + form.Text + "\""));
                    // Cancel closes the modal, so the code that raised it can continue.
                    form.DialogResult = DialogResult.Cancel;
                }
            }
        }

        /// <summary>
        /// Token handed to each request; it keeps a reference to its Watcher until disposed.
        /// </summary>
        private sealed class Done : IDisposable
        {
            private Watcher? _owner;
            public Done(Watcher owner) => _owner = owner;
            public void Dispose()
            {
                // Exchange clears the owner atomically, so disposing twice decrements Pending only
                // once.
                if (Interlocked.Exchange(ref _owner, null) is { } owner)
                    Interlocked.Decrement(ref owner._pending);
            }
        }
    }
}
