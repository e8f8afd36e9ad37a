using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Services;

namespace PelleVo.UI.Helpers;

/// <summary>
/// A product's dynamic special prices as sticker template fields: each active special-price
/// master with an amount for the product gives "sp_{name}" (e.g. "sp_wholesale" → "95.00").
/// </summary>
public static class SpecialPriceStickerHelper
{
    /// <summary><paramref name="kind"/> is "FP" for a finished product, anything else an organic product.</summary>
    public static async Task<Dictionary<string, string>> LoadAsync(DorreViaApiClient api, string kind, int productId)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A non-positive id gives an empty map without calling the API.
        if (productId <= 0)
            return map;
        api.SetBearerToken(SessionContext.BearerToken);
        // Only the first 500 masters are read; a price under a master beyond them gives no field.
        var masters = await api.GetAsync("/masters/finished-products-sp-master", query: new Dictionary<string, string> { ["pageSize"] = "500", ["page"] = "1" }).ConfigureAwait(true);
        var prices = await api.GetAsync("/pricing/product-special-prices", query: new Dictionary<string, string>
        {
            [kind == "FP" ? "finishedProductId" : "productId"] = productId.ToString(System.Globalization.CultureInfo.InvariantCulture)
        }).ConfigureAwait(true);
        // If either call fails, or either reply lacks an "items" array, the result is an empty
        // map.
        if (!masters.Success || masters.Data is not { } md || !md.TryGetProperty("items", out var mItems) || mItems.ValueKind != JsonValueKind.Array
            || !prices.Success || prices.Data is not { } pd || !pd.TryGetProperty("items", out var pItems) || pItems.ValueKind != JsonValueKind.Array)
            return map;

        var names = new Dictionary<long, string>();
        foreach (var m in mItems.EnumerateArray())
        {
            var id = StickerTemplateUiHelper.ReadLong(m, "FinishedProductsSpMasterId");
            var name = StickerTemplateUiHelper.ReadStr(m, "SpName").Trim();
            if (id > 0 && name.Length > 0 && StickerTemplateUiHelper.ReadBool(m, "IsActive", true))
                names[id] = name;
        }

        foreach (var row in pItems.EnumerateArray())
        {
            var amount = StickerTemplateUiHelper.ReadDecimal(row, "Amount", -1m);
            // Negative amounts are skipped, zero is kept. Any character but a letter or digit
            // becomes '_', so "Whole Sale" gives "sp_whole_sale". Names that map to the same
            // field, ignoring case, keep the later row's amount.
            if (names.TryGetValue(StickerTemplateUiHelper.ReadLong(row, "FinishedProductsSpMasterId"), out var name) && amount >= 0)
                map["sp_" + new string(name.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray())] =
                    amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        }

        return map;
    }
}
