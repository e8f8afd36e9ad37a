/*
 * Loads finished products from the API into Entry objects for dropdowns and form filling.
 * LoadActiveAsync sets the session bearer token and fetches every row. It drops rows marked
 * inactive or lacking a positive id, reads each field tolerantly with a default, and sorts the
 * result by item code. ScalarToText turns mixed JSON scalars into display text, and Entry.ToString
 * supplies the label a dropdown shows.
 */
using System.Text.Json;
using System.Windows.Forms;
using PelleVo.ApiClient;
using PelleVo.Services;

namespace PelleVo.UI.Helpers;

/// <summary>Active finished products from API for dropdowns; handles Item Code + Product Name rows.</summary>
public static class FinishedProductListHelper
{
    /// <summary>
    /// One finished product as read from the API. Its text fields default to empty, its unit
    /// defaults to "PCS", and its nullable ints stay null when the value is absent or unparsable.
    /// </summary>
    public sealed class Entry
    {
        public int FinishedProductId { get; init; }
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
        public int? MonthNumber { get; init; }
        public string DurationType { get; init; } = "";
        public int? CategoryId { get; init; }
        /// <summary>Scan-stored barcode (same value the scanner sends). Empty when no barcode is linked.</summary>
        public string Barcode { get; init; } = "";
        /// <summary>Assigned sticker template (0 when none).</summary>
        public long StickerTemplateId { get; init; }
        /// <summary>Sticker value_key → value.</summary>
        public Dictionary<string, string> StickerFieldValues { get; init; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Example: ItemCode "FP01", ProductName "Gel", Barcode "890" gives "FP01 - Gel  [890]".
        /// With no item code, the same product shows as "Gel  [890] (#12)", and with neither code
        /// nor name it shows as "#12".
        /// </summary>
        public override string ToString()
        {
            var barcodeSuffix = string.IsNullOrWhiteSpace(Barcode) ? "" : $"  [{Barcode}]";
            if (!string.IsNullOrWhiteSpace(ItemCode))
                return $"{ItemCode} - {ProductName}{barcodeSuffix}";
            if (!string.IsNullOrWhiteSpace(ProductName))
                return $"{ProductName}{barcodeSuffix} (#{FinishedProductId})";
            return $"#{FinishedProductId}";
        }
    }

    public static async Task<IReadOnlyList<Entry>> LoadActiveAsync(DorreViaApiClient api)
    {
        api.SetBearerToken(SessionContext.BearerToken);
        // Rows are read page by page, 500 at a time, until a short page is returned; a failed
        // call or a body with no "items" array ends the list with the rows read so far.
        var rows = await ProductListHelper.FetchAllRowsAsync(api, "/masters/finished-products");

        var list = new List<Entry>();
        foreach (var row in rows)
        {
            // Only an explicit false skips a row, so a row without IsActive counts as active.
            if (row.TryGetProperty("IsActive", out var ae) && ae.ValueKind == JsonValueKind.False)
                continue;
            if (!row.TryGetProperty("FinishedProductId", out var ix))
                continue;
            // The id must be a JSON number. A string id, a non-integer or a non-positive value
            // gives 0 or less, and the row is skipped.
            var id = ix.ValueKind == JsonValueKind.Number && ix.TryGetInt64(out var l) ? l : 0L;
            if (id <= 0)
                continue;

            // Text fields are trimmed and read only when the value is a JSON string; any other
            // kind yields an empty string.
            var code = row.TryGetProperty("ItemCode", out var ic) && ic.ValueKind == JsonValueKind.String
                ? ic.GetString()?.Trim() ?? ""
                : "";
            var name = row.TryGetProperty("ProductName", out var pn) && pn.ValueKind == JsonValueKind.String
                ? pn.GetString()?.Trim() ?? ""
                : "";
            var desc = row.TryGetProperty("Description", out var d) && d.ValueKind == JsonValueKind.String
                ? d.GetString()?.Trim() ?? ""
                : "";
            var hsn = row.TryGetProperty("HsnCode", out var h) && h.ValueKind == JsonValueKind.String
                ? h.GetString()?.Trim() ?? ""
                : "";
            // Price, tax and quantity values may arrive as numbers or strings, so ScalarToText
            // gives a display string either way.
            var mrp = row.TryGetProperty("Mrp", out var m) ? ScalarToText(m) : "";
            var special = row.TryGetProperty("SpecialPrice", out var sp) ? ScalarToText(sp) : "";
            var sgst = row.TryGetProperty("SgstPercent", out var sg) ? ScalarToText(sg) : "";
            var cgst = row.TryGetProperty("CgstPercent", out var cg) ? ScalarToText(cg) : "";
            var igst = row.TryGetProperty("IgstPercent", out var ig) ? ScalarToText(ig) : "";
            var qty = row.TryGetProperty("Qty", out var q) ? ScalarToText(q) : "";
            var alert = "";
            if (row.TryGetProperty("LowStockAlertLimit", out var la) && la.ValueKind != JsonValueKind.Null &&
                la.ValueKind != JsonValueKind.Undefined)
                alert = ScalarToText(la);
            int? month = null;
            if (row.TryGetProperty("MonthNumber", out var mn))
            {
                // The month accepts a JSON integer or a numeric string, e.g. 6 or "6" give 6,
                // while 6.5 or "six" leave it null.
                if (mn.ValueKind == JsonValueKind.Number && mn.TryGetInt32(out var mv))
                    month = mv;
                else if (mn.ValueKind == JsonValueKind.String && int.TryParse(mn.GetString(), out var mv2))
                    month = mv2;
            }

            var durationType = row.TryGetProperty("DurationType", out var dt)
                ? ScalarToText(dt)
                : "";
            int? catId = null;
            // An explicit null keeps CategoryId null. Otherwise it is parsed the same way as
            // MonthNumber.
            if (row.TryGetProperty("CategoryId", out var catEl) && catEl.ValueKind != JsonValueKind.Null)
            {
                if (catEl.ValueKind == JsonValueKind.Number && catEl.TryGetInt32(out var cv))
                    catId = cv;
                else if (catEl.ValueKind == JsonValueKind.String && int.TryParse(catEl.GetString(), out var cv2))
                    catId = cv2;
            }

            var uom = "PCS";
            // A missing or blank DefaultUom keeps the "PCS" default rather than an empty unit.
            if (row.TryGetProperty("DefaultUom", out var du) && du.ValueKind == JsonValueKind.String)
            {
                var uomText = du.GetString()?.Trim();
                if (!string.IsNullOrEmpty(uomText))
                    uom = uomText;
            }
            var barcode = row.TryGetProperty("Barcode", out var bc) && bc.ValueKind == JsonValueKind.String
                ? bc.GetString()?.Trim() ?? ""
                : "";

            list.Add(new Entry
            {
                FinishedProductId = (int)id,
                ItemCode = code,
                ProductName = name,
                Description = desc,
                HsnCode = hsn,
                Mrp = mrp,
                DefaultUom = uom,
                SpecialPrice = special,
                SgstPercent = sgst,
                CgstPercent = cgst,
                IgstPercent = igst,
                Qty = qty,
                LowStockAlertLimit = alert,
                MonthNumber = month,
                DurationType = durationType,
                CategoryId = catId,
                Barcode = barcode,
                StickerTemplateId = StickerTemplateUiHelper.ReadTemplateId(row),
                StickerFieldValues = StickerTemplateUiHelper.ParseFieldValues(row)
            });
        }

        // Sorted by item code ignoring case, so entries with an empty item code come first.
        // List.Sort is not stable, so rows with equal codes may change order.
        list.Sort((a, b) => string.Compare(a.ItemCode, b.ItemCode, StringComparison.OrdinalIgnoreCase));
        return list;
    }

    /// <summary>
    /// Strings are trimmed, numbers go through NumberDisplayHelper and null becomes empty; any
    /// other kind, such as true, keeps its raw JSON text.
    /// </summary>
    private static string ScalarToText(JsonElement el) =>
        el.ValueKind switch
        {
            JsonValueKind.String => el.GetString()?.Trim() ?? "",
            JsonValueKind.Number => NumberDisplayHelper.FormatNumber(el, null),
            JsonValueKind.Null => "",
            _ => el.GetRawText()
        };
}
