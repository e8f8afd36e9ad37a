/*
 * Reads two product stock-entry flags from the session bootstrap settings, each with a fallback,
 * and publishes setting key names as constants for other code.
 */
using PelleVo.Services;

namespace PelleVo.UI.Helpers;

/// <summary>Company-wise mobile UI settings (synced from Admin → GET /settings via bootstrap).</summary>
public static class UiProductStockSettings
{
    public const string StockEntryCustomOrderKey = "UiProductStockEntryCustomOrderMobile";
    public const string ReceiveStockCustomOrderKey = "UiReceiveStockCustomOrderMobile";
    public const string StockBalanceCustomOrderKey = "UiStockBalanceCustomOrderMobile";

    public static bool ShowPurchasePriceField() =>
        Read("UiShowPurchasePriceProductStockEntry", true);

    public static bool PurchasePriceOptional() =>
        Read("ProductStockPurchasePriceOptional", false);

    /// <summary>
    /// Only true/yes/1 and false/no/0 are understood after trimming spaces and quotes; a number
    /// such as "2", an empty dictionary or a missing key all give the fallback, unlike the numeric
    /// parsing in UiProductImageSettings.Read.
    /// </summary>
    private static bool Read(string key, bool fallback)
    {
        Dictionary<string, string>? settings = SessionContext.Bootstrap?.Settings;
        if (settings == null || settings.Count == 0 || !settings.TryGetValue(key, out string? raw) || raw == null)
        {
            return fallback;
        }

        string t = raw.Trim().Trim('"');
        if (t.Equals("true", StringComparison.OrdinalIgnoreCase)
            || t == "1"
            || t.Equals("yes", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (t.Equals("false", StringComparison.OrdinalIgnoreCase)
            || t == "0"
            || t.Equals("no", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return fallback;
    }
}
