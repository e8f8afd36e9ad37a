using System.Globalization;

namespace PelleVo.UI.Helpers;

/// <summary>Distinct SKU count + total quantity for Sales Invoice footer and voice.</summary>
public static class BillProductCountHelper
{
    /// <summary>
    /// Invariant culture keeps the footer text the same on every machine locale.
    /// </summary>
    public static string FormatDisplay(int distinctCount, decimal totalQty) =>
        $"Product count/total: {distinctCount.ToString(CultureInfo.InvariantCulture)}/{FormatQty(totalQty)}";

    public static string FormatVoice(int distinctCount, decimal totalQty) =>
        $"Product count {distinctCount.ToString(CultureInfo.InvariantCulture)}, total quantity {FormatQty(totalQty)}";

    public static string FormatQty(decimal qty)
    {
        // Whole quantities print without decimals, so 3.000 shows as "3".
        if (qty == Math.Truncate(qty))
            return ((long)qty).ToString(CultureInfo.InvariantCulture);
        // Otherwise at most four decimals are shown, so 2.5 gives "2.5" and 1.23456 gives
        // "1.2346".
        return qty.ToString("0.####", CultureInfo.InvariantCulture);
    }

    public static string FormatQty(int qty) => qty.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Distinct SKU count per product. A negative product id is a negated combo pack id, a
    /// positive one a product id; otherwise the finished product id identifies the product.
    /// Quantity totals are the sum of all lines that have an identity.
    /// </summary>
    public static (int Distinct, decimal TotalQty) Compute(
        IEnumerable<(int ProductId, int FinishedProductId, decimal Qty)> lines)
    {
        var skus = new HashSet<string>(StringComparer.Ordinal);
        decimal total = 0m;

        foreach (var line in lines)
        {
            // Lines with zero, negative or near-zero quantity add to neither the count nor the
            // total.
            if (line.Qty <= 0.0000001m) continue;

            // The sign is dropped for the key, but the "C:" prefix keeps combo packs apart from
            // product ids with the same number.
            if (line.ProductId < 0)
            {
                total += line.Qty;
                skus.Add("C:" + (-line.ProductId).ToString(CultureInfo.InvariantCulture));
            }
            else if (line.ProductId > 0 || line.FinishedProductId > 0)
            {
                total += line.Qty;
                // A positive ProductId wins over FinishedProductId. Prefixes keep ProductId 5 and
                // FinishedProductId 5 as two SKUs.
                // Example: (-3,0,2), (-3,0,1), (5,9,1) gives 2 distinct with a total of 4.
                string key = line.ProductId > 0 ? "P:" + line.ProductId.ToString() : "F:" + line.FinishedProductId.ToString();
                skus.Add(key);
            }
        }

        return (skus.Count, total);
    }
}
