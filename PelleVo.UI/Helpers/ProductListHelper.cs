/*
 * Turns the paged product master list from the API into flat display entries, then reorders them
 * by a saved tile order. LoadActiveAsync pulls every row through FetchAllRowsAsync, drops inactive
 * or id-less rows, reads each JSON property leniently into trimmed text or nullable numbers, and
 * sorts the result by item code. The ApplyCustomOrder methods take that list plus a raw order
 * setting, read from the session bootstrap or fetched from /settings. ParseCustomOrderKeys accepts
 * that setting either as a JSON string array or as a delimited list of "p:{id}" keys.
 * FetchAllRowsAsync does not set the bearer token itself, so the public methods that reach the API
 * set it from SessionContext first.
 */
using System.Globalization;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;

namespace PelleVo.UI.Helpers;

public static class ProductListHelper
{
    /// <summary>
    /// Read-only snapshot of one product row. Prices, tax percentages, quantity and the low-stock
    /// limit are kept as display text, and are empty when the server sent the property as null or
    /// left it out.
    /// </summary>
    public sealed class Entry
    {
        public int ProductId { get; init; }
        public string ItemCode { get; init; } = "";
        public string ProductName { get; init; } = "";
        public string Description { get; init; } = "";
        public string HsnCode { get; init; } = "";
        public string Mrp { get; init; } = "";
        public string DefaultUom { get; init; } = "PCS";
        public string SpecialPrice { get; init; } = "";
        public string SgstPercent { get; init; } = "";
        public string CgstPercent { get; init; } = "";
        public string IgstPercent { get; init; } = "";
        public string Qty { get; init; } = "";
        public string LowStockAlertLimit { get; init; } = "";
        /// <summary>Shelf-life number (used with <see cref="DurationType"/>); null when not set.</summary>
        public int? MonthNumber { get; init; }
        /// <summary>Days, Month, or Year when set on the product row; empty when not configured.</summary>
        public string DurationType { get; init; } = "";

        public int? CategoryId { get; init; }

        public string Barcode { get; init; } = "";

        /// <summary>Sticker template assigned to this product.</summary>
        public long StickerTemplateId { get; init; }

        /// <summary>Saved sticker field values keyed by field key.</summary>
        public Dictionary<string, string> StickerFieldValues { get; init; } =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Picks the most informative label available. With ItemCode "P001", ProductName "Soap" and
        /// Barcode "890" it gives "P001 - Soap  [890]". Without a code it gives "Soap  [890]
        /// (#12)". With neither code nor name it gives just "#12". A blank or whitespace barcode
        /// adds no suffix.
        /// </summary>
        public override string ToString()
        {
            var barcodeSuffix = string.IsNullOrWhiteSpace(Barcode) ? "" : "  [" + Barcode + "]";
            if (!string.IsNullOrWhiteSpace(ItemCode))
            {
                return ItemCode + " - " + ProductName + barcodeSuffix;
            }

            if (!string.IsNullOrWhiteSpace(ProductName))
            {
                return $"{ProductName}{barcodeSuffix} (#{ProductId})";
            }

            return $"#{ProductId}";
        }
    }

    /// <summary>
    /// Builds the active product list in one pass over all pages. Rows that fail the active or id
    /// checks are skipped silently rather than failing the whole load. ConfigureAwait(true) resumes
    /// on the calling context, so the caller can bind the result to controls straight away.
    /// </summary>
    public static async Task<IReadOnlyList<Entry>> LoadActiveAsync(DorreViaApiClient api)
    {
        // FetchAllRowsAsync sends its requests with whatever token the client already holds, so
        // the session token is applied before the first page.
        api.SetBearerToken(SessionContext.BearerToken);
        // Rows are read page by page, 500 at a time, until a short page is returned.
        var rows = await FetchAllRowsAsync(api, "/masters/products").ConfigureAwait(true);
        var list = new List<Entry>();

        foreach (JsonElement el in rows)
        {
            // Only an explicit JSON false hides a row. A missing IsActive, a null or any other
            // value keeps the row as active.
            if (el.TryGetProperty("IsActive", out JsonElement active) && active.ValueKind == JsonValueKind.False)
            {
                continue;
            }

            if (!el.TryGetProperty("ProductId", out JsonElement pid))
            {
                continue;
            }

            // The id must be a JSON number. A string id such as "12" falls to 0 and the row is
            // dropped by the check below, as are zero and negative ids.
            long id = pid.ValueKind == JsonValueKind.Number && pid.TryGetInt64(out long l) ? l : 0;
            if (id <= 0)
            {
                continue;
            }

            var code = el.TryGetProperty("ItemCode", out JsonElement code0)
                               && code0.ValueKind == JsonValueKind.String
                ? code0.GetString()?.Trim() ?? ""
                : "";
            var name = el.TryGetProperty("ProductName", out JsonElement pn)
                               && pn.ValueKind == JsonValueKind.String
                ? pn.GetString()?.Trim() ?? ""
                : "";
            var description = el.TryGetProperty("Description", out JsonElement ds)
                               && ds.ValueKind == JsonValueKind.String
                ? ds.GetString()?.Trim() ?? ""
                : "";
            var hsnCode = el.TryGetProperty("HsnCode", out JsonElement hsn) && hsn.ValueKind == JsonValueKind.String
                ? hsn.GetString()?.Trim() ?? ""
                : "";
            // These scalar fields go through ScalarToText, so a number, a string or a null all end
            // up as text. A missing property gives an empty string.
            var mrp = el.TryGetProperty("Mrp", out JsonElement mrpEl) ? ScalarToText(mrpEl) : "";
            var specialPrice = el.TryGetProperty("SpecialPrice", out JsonElement spEl) ? ScalarToText(spEl) : "";
            var sgstPercent = el.TryGetProperty("SgstPercent", out JsonElement sgstEl) ? ScalarToText(sgstEl) : "";
            var cgstPercent = el.TryGetProperty("CgstPercent", out JsonElement cgstEl) ? ScalarToText(cgstEl) : "";
            var igstPercent = el.TryGetProperty("IgstPercent", out JsonElement igstEl) ? ScalarToText(igstEl) : "";
            var qtyText = el.TryGetProperty("Qty", out JsonElement qtyEl) ? ScalarToText(qtyEl) : "";
            // Null is filtered here before conversion, so a blank limit means "no alert" rather
            // than any literal text.
            var lowStockAlertLimit = el.TryGetProperty("LowStockAlertLimit", out JsonElement lowEl)
                                     && lowEl.ValueKind is not JsonValueKind.Null and not JsonValueKind.Undefined
                ? ScalarToText(lowEl)
                : "";
            // Accepts 6 or "6". A non-numeric string such as "six", a fraction such as 6.5, or a
            // missing property leaves the value null.
            int? monthNumber = null;
            if (el.TryGetProperty("MonthNumber", out JsonElement monEl))
            {
                if (monEl.ValueKind == JsonValueKind.Number && monEl.TryGetInt32(out int mInt))
                {
                    monthNumber = mInt;
                }
                else if (monEl.ValueKind == JsonValueKind.String && int.TryParse(monEl.GetString(), out int mStr))
                {
                    monthNumber = mStr;
                }
            }

            var durationType = el.TryGetProperty("DurationType", out JsonElement durEl)
                ? ScalarToText(durEl)
                : "";
            int? categoryId = null;
            // Same lenient parsing as MonthNumber. A numeric string id is accepted, and anything
            // unparsable leaves the product without a category.
            if (el.TryGetProperty("CategoryId", out JsonElement catEl) && catEl.ValueKind != JsonValueKind.Null)
            {
                if (catEl.ValueKind == JsonValueKind.Number && catEl.TryGetInt32(out int catInt))
                {
                    categoryId = catInt;
                }
                else if (catEl.ValueKind == JsonValueKind.String && int.TryParse(catEl.GetString(), out int catParsed))
                {
                    categoryId = catParsed;
                }
            }

            // A missing, non-string, empty or whitespace-only DefaultUom falls back to PCS, so
            // every entry carries a unit.
            var defaultUom = "PCS";
            if (el.TryGetProperty("DefaultUom", out JsonElement uomEl) &&
                uomEl.ValueKind == JsonValueKind.String)
            {
                var u = uomEl.GetString()?.Trim();
                if (!string.IsNullOrEmpty(u))
                {
                    defaultUom = u;
                }
            }

            var barcode = el.TryGetProperty("Barcode", out JsonElement barcodeEl) && barcodeEl.ValueKind == JsonValueKind.String
                ? (barcodeEl.GetString() ?? "").Trim()
                : "";

            list.Add(new Entry
            {
                ProductId = (int)id,
                ItemCode = code,
                ProductName = name,
                Description = description,
                HsnCode = hsnCode,
                Mrp = mrp,
                DefaultUom = defaultUom,
                SpecialPrice = specialPrice,
                SgstPercent = sgstPercent,
                CgstPercent = cgstPercent,
                IgstPercent = igstPercent,
                Qty = qtyText,
                LowStockAlertLimit = lowStockAlertLimit,
                MonthNumber = monthNumber,
                DurationType = durationType,
                CategoryId = categoryId,
                Barcode = barcode,
                StickerTemplateId = StickerTemplateUiHelper.ReadTemplateId(el),
                StickerFieldValues = StickerTemplateUiHelper.ParseFieldValues(el),
            });
        }

        // Sorted case-insensitively by item code, so "a10" and "A10" compare equal. List.Sort is
        // not stable, so entries with equal or empty codes have no guaranteed relative order.
        list.Sort((a, b) => string.Compare(a.ItemCode, b.ItemCode, StringComparison.OrdinalIgnoreCase));
        return list;
    }

    /// <summary>
    /// Reorders <paramref name="products"/> by <paramref name="orderRaw"/>.
    /// Entries whose ProductId is listed in the order come first (in that order);
    /// the rest follow the original sequence.
    /// </summary>
    public static IReadOnlyList<Entry> ApplyCustomOrder(
        IReadOnlyList<Entry> products,
        string? orderRaw)
    {
        // A null list comes back as an empty array and an empty list comes back unchanged, so
        // callers never receive null.
        if (products is null || products.Count == 0)
        {
            return products ?? Array.Empty<Entry>();
        }

        var keys = ParseCustomOrderKeys(orderRaw);
        if (keys.Count == 0)
        {
            return products;
        }

        // Index of reorderable entries by id. The first entry wins on a duplicate id, and entries
        // with a non-positive id are never placed by a key.
        var byId = new Dictionary<int, Entry>();
        foreach (var p in products)
        {
            if (p.ProductId <= 0 || byId.ContainsKey(p.ProductId))
            {
                continue;
            }

            byId[p.ProductId] = p;
        }

        var reordered = new List<Entry>(products.Count);
        var placedIds = new HashSet<int>();
        // Example: products A(1), B(2), C(3) with order "p:3,p:1,p:3,p:9" give C, A and then B.
        // The repeated p:3 is skipped by placedIds, and p:9 matches no product.
        foreach (var key in keys)
        {
            // A key is used only when it starts with "p:" or "P:", parses to a positive int, names
            // a known product and has not been placed yet. Any other key, such as a tile of
            // another kind, is ignored.
            if (!key.StartsWith("p:", StringComparison.OrdinalIgnoreCase)
                || !int.TryParse(key.AsSpan(2), out var productId)
                || productId <= 0
                || !byId.TryGetValue(productId, out var entry)
                || !placedIds.Add(productId))
            {
                continue;
            }

            reordered.Add(entry);
        }

        // Unplaced entries keep their incoming order. Any entry whose id was already placed is
        // skipped, including a later duplicate of that id, so each placed id appears once.
        foreach (var p in products)
        {
            if (p.ProductId > 0 && placedIds.Contains(p.ProductId))
            {
                continue;
            }

            reordered.Add(p);
        }

        return reordered;
    }

    /// <summary>
    /// Reorders products using grid display order saved in Bootstrap settings.
    /// </summary>
    public static IReadOnlyList<Entry> ApplyCustomOrderFromSetting(
        IReadOnlyList<Entry> products,
        string settingKey)
    {
        // With no bootstrap, no settings or no value under the key, raw stays null and the list
        // comes back unchanged.
        string? raw = null;
        var settings = SessionContext.Bootstrap?.Settings;
        if (settings is not null && settings.TryGetValue(settingKey, out var saved))
        {
            raw = saved;
        }

        return ApplyCustomOrder(products, raw);
    }

    /// <summary>
    /// Loads the saved grid display order from server settings, then reorders.
    /// Useful when the session bootstrap is missing or stale.
    /// </summary>
    public static async Task<IReadOnlyList<Entry>> ApplyCustomOrderFromApiAsync(
        DorreViaApiClient api,
        IReadOnlyList<Entry> products,
        string settingKey)
    {
        string? raw = null;
        try
        {
            api.SetBearerToken(SessionContext.BearerToken);
            // Any failure here, whether a thrown call or an unexpected response shape, leaves raw
            // null so the bootstrap copy is used below.
            var response = await api.GetAsync("/settings").ConfigureAwait(true);
            if (response.Success
                && response.Data is JsonElement data
                && data.TryGetProperty("settings", out var settings)
                && settings.ValueKind == JsonValueKind.Object
                && settings.TryGetProperty(settingKey, out var el))
            {
                // String settings are used as they are. Arrays and objects keep their JSON text so
                // ParseCustomOrderKeys can read them. Numbers and booleans become their text form.
                raw = el.ValueKind == JsonValueKind.String
                    ? el.GetString() ?? ""
                    : el.ValueKind is JsonValueKind.Array or JsonValueKind.Object
                        ? el.GetRawText()
                        : el.ToString();

                // The fetched value is written back into the session bootstrap, so later
                // ApplyCustomOrderFromSetting calls see it without another request.
                var boot = SessionContext.Bootstrap?.Settings;
                if (boot is not null)
                {
                    boot[settingKey] = raw;
                }
            }
        }
        catch
        {
            // Fall back to bootstrap cache.
        }

        // A blank or missing server value falls back to the bootstrap setting. If that was just
        // overwritten with the blank value, the list stays in its original order.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return ApplyCustomOrderFromSetting(products, settingKey);
        }

        return ApplyCustomOrder(products, raw);
    }

    private static List<string> ParseCustomOrderKeys(string? raw)
    {
        var keys = new List<string>();
        if (string.IsNullOrWhiteSpace(raw))
        {
            return keys;
        }

        var trimmed = raw.Trim();
        try
        {
            // The JSON form is tried first. Elements of the array that are not strings, or that
            // are blank after trimming, are dropped.
            using var doc = JsonDocument.Parse(trimmed);
            if (doc.RootElement.ValueKind == JsonValueKind.Array)
            {
                foreach (var tile in doc.RootElement.EnumerateArray())
                {
                    var key = tile.ValueKind == JsonValueKind.String
                        ? (tile.GetString() ?? "").Trim()
                        : "";
                    if (key.Length > 0)
                    {
                        keys.Add(key);
                    }
                }

                return keys;
            }
        }
        catch
        {
            // Plain string format (e.g. "p:1,p:2").
        }

        // Used when the text is not valid JSON, or is valid JSON but not an array. Example: "p:1;
        // p:2\n\"p:3\"" splits into p:1, p:2 and p:3, with surrounding quotes trimmed off each
        // part.
        foreach (var part in trimmed.Split(new[] { ',', ';', ' ', '\t', '\r', '\n' },
                     StringSplitOptions.RemoveEmptyEntries))
        {
            var key = part.Trim().Trim('"');
            if (key.Length > 0)
            {
                keys.Add(key);
            }
        }

        return keys;
    }

    /// <summary>Every row of a paged master list, read 500 a page until a short page or a failed call.</summary>
    internal static async Task<List<JsonElement>> FetchAllRowsAsync(DorreViaApiClient api, string route)
    {
        // Example: 1,234 rows take three calls, returning 500, 500 and 234 rows, and the short
        // third page ends the loop. Exactly 500 rows take a second call that returns nothing.
        const int pageSize = 500;
        var rows = new List<JsonElement>();
        for (var page = 1; ; page++)
        {
            var response = await api.GetAsync(route, query: new Dictionary<string, string>
            {
                ["pageSize"] = pageSize.ToString(CultureInfo.InvariantCulture),
                ["page"] = page.ToString(CultureInfo.InvariantCulture),
            }).ConfigureAwait(true);
            // A failed call or a response without an items array ends the loop, returning the rows
            // gathered so far rather than throwing. A failure on page one yields an empty list.
            if (!response.Success || response.Data is not JsonElement data
                || !data.TryGetProperty("items", out JsonElement items)
                || items.ValueKind != JsonValueKind.Array)
            {
                return rows;
            }

            var count = 0;
            foreach (JsonElement el in items.EnumerateArray())
            {
                rows.Add(el);
                count++;
            }

            if (count < pageSize)
            {
                return rows;
            }
        }
    }

    private static string ScalarToText(JsonElement el)
    {
        // Numbers are formatted through NumberDisplayHelper. Booleans, arrays and objects fall
        // through to their raw JSON text, for example "true".
        return el.ValueKind switch
        {
            JsonValueKind.String => el.GetString()?.Trim() ?? "",
            JsonValueKind.Number => NumberDisplayHelper.FormatNumber(el),
            JsonValueKind.Null => "",
            _ => el.GetRawText(),
        };
    }
}
