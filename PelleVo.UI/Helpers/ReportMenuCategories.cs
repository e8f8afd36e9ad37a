/*
 * Sorts report codes into fixed menu categories and builds the grouped, ordered Reports menu list.
 * The Categories array sets both which codes belong to each group and the order the groups appear
 * in. CategoryIdFor matches a trimmed code case-insensitively, and any code it cannot place goes
 * to "other". Group buckets the incoming items through CategoryIdFor, drops empty categories,
 * sorts each bucket, and appends "Other reports" last.
 */
namespace PelleVo.UI.Helpers;

/// <summary>Groups catalogue report codes into parent categories for the Reports menu.</summary>
public static class ReportMenuCategories
{
    /// <summary>
    /// Id is the key that CategoryIdFor returns and Group buckets by; Title is the heading shown in
    /// the menu.
    /// </summary>
    public sealed record Category(string Id, string Title, string[] Codes);

    /// <summary>
    /// Array order is menu order. A code listed under two categories resolves to the earlier one,
    /// because CategoryIdFor returns on the first match.
    /// </summary>
    public static readonly Category[] Categories =
    [
        new("stock", "Stock & inventory", new[]
        {
            "RPT_RM_STOCK", "RPT_FP_STOCK", "RPT_STOCK_BALANCE", "RPT_ORGANIC_PRODUCTS_STOCK",
            "RPT_REFILL_RM", "RPT_REFILL_FP", "RPT_ORGANIC_PRODUCT_STOCK_HISTORY", "RPT_FP_STOCK_HISTORY",
            "RPT_RM_STOCK_HISTORY", "RPT_RM_CONSUMED", "RPT_DELETED_STOCK", "RPT_COMBO_PACKS",
            "ADV_TXN_HISTORY"
        }),
        new("sales", "Sales & orders", new[]
        {
            "RPT_PRODUCT_SALES", "RPT_CLIENT_SALES", "RPT_USER_SALES", "RPT_SALES_ORDERS",
            "RPT_PURCHASE_ORDERS", "RPT_CREDIT_NOTE", "RPT_DEBIT_NOTE"
        }),
        new("parties", "Parties & credit", new[]
        {
            "RPT_DEALERS", "RPT_CUSTOMERS", "RPT_CREDIT_PAYMENTS", "RPT_CREDIT_COLLECTIONS",
            "RPT_CREDIT_SUMMARY", "RPT_CUSTOMER_ADVANCES", "RPT_ALL_PARTY_BALANCES", "RPT_VOUCHER",
            "RPT_FIXED_ASSETS"
        }),
        new("audit", "Audit & bills", new[]
        {
            "RPT_EDITED_INVOICES", "RPT_DELETED_INVOICES", "RPT_UNUSED_BILL_NUMBERS", "RPT_BILL_CROSS_VERIFY"
        }),
        new("gst", "GST & tax", new[] { "GSTR1", "GSTR2B", "GSTR_HSN", "RPT_BILL_REGISTER" }),
        new("ecomm", "Ecommerce", new[] { "RPT_ECOMM_ORDERS", "RPT_ECOMM_ORDER_TRAIL" }),
        new("b2b", "B2B", new[] { "RPT_B2B_ORDERS", "RPT_B2B_ORDER_TRAIL" }),
        new("referral", "Referral", new[] { "RPT_REFERRAL_COUPONS" }),
        new("milk", "ALDEFEN Milk", new[]
        {
            "RPT_MILK_STAFF_SALES", "RPT_MILK_SALES", "RPT_MILK_CUSTOMER", "RPT_MILK_STOCK",
            "RPT_MILK_OUTSTANDING", "RPT_MILK_RATE_HISTORY", "RPT_MILK_PURCHASE"
        }),
        new("project", "Project", new[] { "RPT_PROJECT_INCOME", "RPT_PROJECT_EXPENSE", "RPT_PROJECT_PL", "RPT_PROJECT_SUMMARY" }),
        new("transport", "Transport", new[] { "RPT_TRANSPORT_TXNS", "RPT_TRANSPORT_PL", "RPT_TRANSPORT_SUMMARY" })
    ];

    /// <summary>
    /// This is a linear scan over every code. Null or blank input returns "other", and for example
    /// " gstr1 " returns "gst".
    /// </summary>
    public static string CategoryIdFor(string? screenCode)
    {
        var code = (screenCode ?? "").Trim();
        if (code.Length == 0)
            return "other";
        foreach (var cat in Categories)
        {
            foreach (var c in cat.Codes)
            {
                if (string.Equals(c, code, StringComparison.OrdinalIgnoreCase))
                    return cat.Id;
            }
        }

        return "other";
    }

    public static List<(string Category, List<(string ReportCode, string Title, int Sort)> Reports)> Group(
        IEnumerable<(string ReportCode, string Title, int Sort)> reportItems)
    {
        // A bucket is created up front for each category and for "other", so the later loops can
        // index buckets[cat.Id] directly. Keys are compared case-insensitively.
        var buckets = new Dictionary<string, List<(string, string, int)>>(StringComparer.OrdinalIgnoreCase);
        foreach (var cat in Categories)
            buckets[cat.Id] = new List<(string, string, int)>();
        buckets["other"] = new List<(string, string, int)>();

        foreach (var item in reportItems)
        {
            var id = CategoryIdFor(item.ReportCode);
            if (!buckets.ContainsKey(id))
                buckets[id] = new List<(string, string, int)>();
            buckets[id].Add(item);
        }

        var result = new List<(string Category, List<(string ReportCode, string Title, int Sort)> Reports)>();
        foreach (var cat in Categories)
        {
            var list = Sorted(buckets[cat.Id]);
            // Categories with no matching reports are left out of the menu entirely.
            if (list.Count == 0)
                continue;
            result.Add((cat.Title, list));
        }

        // Uncategorised reports always come after every named category, under the title "Other
        // reports".
        var other = Sorted(buckets["other"]);
        if (other.Count > 0)
            result.Add(("Other reports", other));

        return result;
    }

    /// <summary>
    /// Sorts by Sort ascending, then by Title ignoring case; for example, two items with Sort 1
    /// titled "b" and "A" come out as "A", "b".
    /// </summary>
    internal static List<(string ReportCode, string Title, int Sort)> Sorted(
        List<(string ReportCode, string Title, int Sort)> list) =>
        list.OrderBy(x => x.Sort).ThenBy(x => x.Title, StringComparer.OrdinalIgnoreCase).ToList();
}
