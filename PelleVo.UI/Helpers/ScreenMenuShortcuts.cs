/*
 * Gives ERP menu screens keyboard shortcuts that are unique across the application and maps
 * pressed keys back to screen codes. `Prepare` rebuilds two static lookup tables in opposite
 * directions. It first fixes the preferred combinations, then gives the remaining screen codes, in
 * alphabetical order, the next free combination from an ordered pool. `TryGet` and `Display` turn
 * a code into keys and a label such as "Ctrl+Alt+5". `TryMatch` normalises a key event and looks
 * it up. Both tables are empty until `Prepare` has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace PelleVo.UI.Helpers;

/// <summary>
/// Globally unique keyboard shortcuts for ERP menu screens.
/// Preferred shortcuts stay fixed; other screens auto-pick free keys.
/// </summary>
public static class ScreenMenuShortcuts
{
    /// <summary>
    /// Fixed combinations that always win. Each code here is removed from automatic assignment, and
    /// its combination is removed from the pool.
    /// </summary>
    private static readonly Dictionary<string, Keys> Preferred = new(StringComparer.OrdinalIgnoreCase)
    {
        ["BILLING"]                  = Keys.Control | Keys.B,
        ["BILL_LIST"]                = Keys.Control | Keys.Shift | Keys.B,
        ["DASHBOARD"]                = Keys.Control | Keys.D,
        ["CUSTOMER"]                 = Keys.Control | Keys.Alt | Keys.C,
        ["DEALER"]                   = Keys.Control | Keys.Alt | Keys.D,
        ["PRODUCT_MASTER"]           = Keys.Control | Keys.Alt | Keys.P,
        ["SALES_ORDER"]              = Keys.Control | Keys.Alt | Keys.O,
        ["SETTINGS"]                 = Keys.Control | Keys.Alt | Keys.S,
        ["USERS"]                    = Keys.Control | Keys.Alt | Keys.U,
        ["PAYMENT_IN"]               = Keys.Control | Keys.Alt | Keys.I,
        ["QRCODE"]                   = Keys.Control | Keys.Alt | Keys.Q,
        ["BARCODE"]                  = Keys.Control | Keys.Alt | Keys.R,
        ["SUPPLIER"]                 = Keys.Control | Keys.Shift | Keys.S,
        ["PURCHASE_BILL"]            = Keys.Control | Keys.Alt | Keys.B,
        ["PURCHASE_BILL_LIST"]       = Keys.Control | Keys.Alt | Keys.Shift | Keys.B,
        ["PAYMENT_OUT"]              = Keys.Control | Keys.Alt | Keys.M,
        ["SUPPLIER_LEDGER"]          = Keys.Control | Keys.Alt | Keys.L,
        ["RPT_SUPPLIER_OUTSTANDING"] = Keys.Control | Keys.Alt | Keys.Shift | Keys.O,
        ["RPT_PURCHASE_REGISTER"]    = Keys.Control | Keys.Alt | Keys.Shift | Keys.P,
        ["RPT_SUPPLIER_PAYMENTS"]    = Keys.Control | Keys.Alt | Keys.Shift | Keys.M,
        ["RPT_PURCHASE_GST"]         = Keys.Control | Keys.Alt | Keys.G,
    };

    /// <summary>
    /// Forward and reverse lookups. They are filled together in `Prepare`, so each combination maps
    /// to one code and that code maps back to it.
    /// </summary>
    private static readonly Dictionary<string, Keys> ByCode = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<Keys, string> ByKey = new();

    /// <summary>Call after bootstrap loads screens.</summary>
    public static void Prepare(IEnumerable<string> screenCodes)
    {
        // Both tables are cleared, so calling `Prepare` again rebuilds all assignments from
        // scratch.
        ByCode.Clear();
        ByKey.Clear();
        var used = new HashSet<Keys>();

        foreach (var pair in Preferred)
        {
            ByCode[pair.Key] = pair.Value;
            ByKey[pair.Value] = pair.Key;
            used.Add(pair.Value);
        }

        // The pool holds 135 combinations, of which 19 are preferred ones. That leaves 116 for
        // automatic assignment.
        var pool = BuildPool().Where(k => !used.Contains(k)).ToList();
        int pi = 0;
        // Built-in codes and the supplied codes are merged, de-duplicated case-insensitively and
        // sorted. As a result, an extra code in the supplied list can shift the keys of every code
        // that sorts after it.
        foreach (var code in KnownCodes
                     .Concat(screenCodes)
                     .Where(c => !string.IsNullOrWhiteSpace(c) && !Skip(c))
                     .Distinct(StringComparer.OrdinalIgnoreCase)
                     .Where(c => !ByCode.ContainsKey(c))
                     .OrderBy(c => c, StringComparer.OrdinalIgnoreCase))
        {
            // When the pool runs out, the remaining codes get no shortcut, and `TryGet` reports
            // false for them.
            if (pi >= pool.Count) break;
            var key = pool[pi++];
            ByCode[code] = key;
            ByKey[key] = code;
        }
    }

    public static bool TryGet(string code, out Keys keys, out string display)
    {
        if (ByCode.TryGetValue(code, out keys))
        {
            display = Display(keys);
            return true;
        }

        keys = Keys.None;
        display = "";
        return false;
    }

    public static bool TryMatch(Keys keyData, out string code)
    {
        // Extra modifier bits are dropped so the event matches how combinations are stored in the
        // table.
        var normalized = Normalize(keyData);
        return ByKey.TryGetValue(normalized, out code);
    }
    public static string Display(Keys key)
    {
        var parts = new List<string>(4);
        if (key.HasFlag(Keys.Control)) parts.Add("Ctrl");
        if (key.HasFlag(Keys.Alt)) parts.Add("Alt");
        if (key.HasFlag(Keys.Shift)) parts.Add("Shift");
        var main = key & Keys.KeyCode;
        // Top-row digits and keypad digits are both shown as the plain digit, so Ctrl+Alt+D5 is
        // displayed as "Ctrl+Alt+5". Other keys use their enum name, such as "F3" or "O".
        var label = main >= Keys.NumPad0 && main <= Keys.NumPad9
            ? ((char)('0' + (main - Keys.NumPad0))).ToString()
            : main >= Keys.D0 && main <= Keys.D9
                ? ((char)('0' + (main - Keys.D0))).ToString()
                : main.ToString();
        parts.Add(label);
        return string.Join("+", parts);
    }

    /// <summary>
    /// Codes excluded from automatic assignment: login, exit, and any code starting with `PUSH_`.
    /// </summary>
    private static bool Skip(string code) =>
        code.Equals("LOGIN", StringComparison.OrdinalIgnoreCase)
        || code.Equals("FILE_EXIT", StringComparison.OrdinalIgnoreCase)
        || code.StartsWith("PUSH_", StringComparison.OrdinalIgnoreCase);

    private static Keys Normalize(Keys keyData)
    {
        var main = keyData & Keys.KeyCode;
        // A modifier pressed on its own maps to `None`, which is never a key in the table, so
        // `TryMatch` returns false.
        if (main == Keys.None || main is Keys.ControlKey or Keys.ShiftKey or Keys.Menu)
            return Keys.None;
        var m = Keys.None;
        if (keyData.HasFlag(Keys.Control)) m |= Keys.Control;
        if (keyData.HasFlag(Keys.Alt)) m |= Keys.Alt;
        if (keyData.HasFlag(Keys.Shift)) m |= Keys.Shift;
        return m | main;
    }

    /// <summary>
    /// The order of this sequence decides which code gets which key, because codes take pool
    /// entries in sorted order. Ctrl+Alt letters come first, followed by Ctrl+Shift letters without
    /// C, L and X, then Alt+Shift letters, Ctrl+Alt digits, Ctrl+Alt and Ctrl+Shift function keys,
    /// and finally Ctrl+Alt+Shift letters.
    /// </summary>
    private static IEnumerable<Keys> BuildPool()
    {
        for (var k = Keys.A; k <= Keys.Z; k++)
            yield return Keys.Control | Keys.Alt | k;
        for (var k = Keys.A; k <= Keys.Z; k++)
        {
            if (k is Keys.C or Keys.L or Keys.X)
                continue;
            yield return Keys.Control | Keys.Shift | k;
        }

        for (var k = Keys.A; k <= Keys.Z; k++)
            yield return Keys.Alt | Keys.Shift | k;

        for (var k = Keys.D0; k <= Keys.D9; k++)
            yield return Keys.Control | Keys.Alt | k;
        for (var k = Keys.F1; k <= Keys.F12; k++)
            yield return Keys.Control | Keys.Alt | k;
        for (var k = Keys.F1; k <= Keys.F12; k++)
            yield return Keys.Control | Keys.Shift | k;
        for (var k = Keys.A; k <= Keys.Z; k++)
            yield return Keys.Control | Keys.Alt | Keys.Shift | k;
    }

    /// <summary>
    /// These codes receive automatic keys even when the list given to `Prepare` omits them.
    /// </summary>
    private static readonly string[] KnownCodes =
    [
        "ADV_TXN_HISTORY","ANNOUNCEMENTS","ANNOUNCEMENTS_ADMIN","APP_UPDATE_NOTICE","APP_VERSION",
        "B2B_MY_ORDERS","B2B_ORDERS","B2B_ORDER_STATUSES","B2B_PLACE_ORDER","B2B_PORTAL_CUSTOMERS","BACKUP",
        "BALANCE_SHEET","BARCODE","BILLING","BILLING_CARD_LAYOUT","BILLING_CARD_LAYOUT_ASSIGN",
        "BILLING_COLUMNS","BILL_LIST","BOM","BUSINESS_REGISTRATION_APPROVAL","CANCEL_INVOICE",
        "CATEGORY","COMBO_MASTER","COMBO_PACK","CREDIT","CREDIT_NOTE","CURRENT_ASSETS","CUSTOMER",
        "DASHBOARD","DASHBOARD_SETTINGS","DEALER","DEBIT_NOTE","DELIVERY_MODE","ECOMM_APPEARANCE",
        "ECOMM_BANNERS","ECOMM_COUPONS","ECOMM_CUSTOMERS","ECOMM_DOMAINS","ECOMM_MESSAGES",
        "ECOMM_OFFERS","ECOMM_ORDERS","ECOMM_ORDER_STATUSES","ECOMM_PINCODE_CHARGES",
        "ECOMM_PRODUCT_IMAGES","ECOMM_PRODUCT_REQUESTS","ECOMM_SEO","ECOMM_SEO_ACCESS",
        "ECOMM_STOREFRONT_CONTENT","EXPENSE_ENTRY","EXPENSE_MASTER","FINISHED_PRODUCT",
        "FIXED_ASSET_MASTER","GSTR1","GSTR2B","GSTR_HSN","HSN_GST","INCOME_MASTER","INVOICE_SUMMARY",
        "INVOICE_TEMPLATE","LICENSE","MANAGE_PRODUCTS","MENU_DISPLAY_NAMES","MILK_DASHBOARD",
        "MILK_PURCHASE","MILK_RATE","MILK_SUPPLIER","NOTIFICATIONS","PAYMENT_IN","PAYMENT_IN_INVOICES",
        "PAYMENT_MODE","PAYMENT_OUT","PRODUCT_DYNAMIC_FIELDS","PRODUCT_MASTER","PRODUCT_STOCK_ENTRY",
        "PRODUCTION","PROFIT_LOSS","PROJECT_EMPLOYEE","PROJECT_MANAGE","PROJECT_TRANSACTION",
        "PURCHASE_BILL","PURCHASE_BILL_LIST","PURCHASE_ORDER","PURCHASE_ORDER_LIST","QRCODE",
        "QR_LABEL_SIZE_ACCESS","RAW_MATERIAL","RECORD_PAYMENT_IN","REFERRAL_COUPON_ADMIN",
        "REFERRAL_COUPON_PLANS","REFERRAL_COUPON_REDEEM","REFERRAL_COUPON_TXNS","REGISTRATION_APPROVAL",
        "RM_ISSUE","RM_STOCK","RM_STOCK_RECONCILE","ROLES","ROLE_PERMISSIONS","ROLE_SETTING_PERMISSIONS",
        "RPT_ALL_PARTY_BALANCES","RPT_BILL_CROSS_VERIFY","RPT_CLIENT_SALES","RPT_COMBO_PACKS",
        "RPT_CREDIT_COLLECTIONS","RPT_CREDIT_NOTE","RPT_CREDIT_PAYMENTS","RPT_CREDIT_SUMMARY",
        "RPT_CUSTOMER_ADVANCES","RPT_CUSTOMERS","RPT_DEALERS","RPT_DEBIT_NOTE","RPT_DELETED_INVOICES",
        "RPT_DELETED_STOCK","RPT_EDITED_INVOICES","RPT_ECOMM_ORDERS","RPT_ECOMM_ORDER_TRAIL",
        "RPT_B2B_ORDERS","RPT_B2B_ORDER_TRAIL",
        "RPT_FIXED_ASSETS","RPT_FP_STOCK","RPT_FP_STOCK_HISTORY","RPT_MILK_CUSTOMER",
        "RPT_MILK_OUTSTANDING","RPT_MILK_PURCHASE","RPT_MILK_RATE_HISTORY","RPT_MILK_SALES",
        "RPT_MILK_STAFF_SALES","RPT_MILK_STOCK","RPT_ORGANIC_PRODUCTS_STOCK",
        "RPT_ORGANIC_PRODUCT_STOCK_HISTORY","RPT_PRODUCT_SALES","RPT_PROJECT_EXPENSE",
        "RPT_PROJECT_INCOME","RPT_PROJECT_PL","RPT_PROJECT_SUMMARY","RPT_PURCHASE_GST",
        "RPT_PURCHASE_ORDERS","RPT_PURCHASE_REGISTER","RPT_REFERRAL_COUPONS","RPT_REFILL_FP",
        "RPT_REFILL_RM","RPT_RM_CONSUMED","RPT_RM_STOCK","RPT_RM_STOCK_HISTORY","RPT_SALES_ORDERS",
        "RPT_STOCK_BALANCE","RPT_SUPPLIER_OUTSTANDING","RPT_SUPPLIER_PAYMENTS","RPT_TRANSPORT_PL",
        "RPT_TRANSPORT_SUMMARY","RPT_TRANSPORT_TXNS","RPT_UNUSED_BILL_NUMBERS","RPT_USER_SALES",
        "RPT_VOUCHER","SALES_ORDER","SALES_ORDER_LIST","SETTINGS","SHORTCUTS","SOFTWARE_PRODUCTS",
        "STAFF_ADD_SALES","STAFF_HOME","STAFF_STOCK","STICKER_TEMPLATE","STICKER_TEMPLATE_ACCESS",
        "STOCK_HISTORY","SUBSCRIPTION_VALIDITY","SUPPLIER","SUPPLIER_LEDGER","SUPPORT","THEME",
        "TRANSPORT_MATERIAL","TRANSPORT_TRANSACTION","UOM","UOM_MAPPING","USERS"
    ];
}
