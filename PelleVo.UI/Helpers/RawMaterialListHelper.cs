namespace PelleVo.UI.Helpers;

// =====================================================================
//  GALRANIA ERP PRO — RAW MATERIAL LIST HELPER
//  The Sales Return Entry tab and the Purchase Return entry tab list the
//  item master's CURRENT (non-deleted) rows and use the selected row's
//  RawMaterialId as the return line's RawMaterialId.
//
//  Source: GET /masters/raw-materials (page 1, pageSize 500) → item_code,
//  material_name, default_uom, hsn_code, sgst/cgst/igst percent, barcode.
//  Rows flagged IsActive = false are skipped.
//  Returns an empty list when the call fails (bad token, network down,
//  DB issue), which the caller surfaces as a hint to refresh.
// =====================================================================

using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Services;

/// <summary>
/// Loads only page 1 with pageSize 500, so any rows past the first 500 returned never appear in the
/// list.
/// </summary>
public static class RawMaterialListHelper
{
    public sealed class Entry
    {
        public int    RawMaterialId { get; init; }
        public string ItemCode      { get; init; } = "";
        public string MaterialName  { get; init; } = "";
        public string DefaultUom    { get; init; } = "PCS";
        public string HsnCode       { get; init; } = "";
        public string SgstPercent   { get; init; } = "";
        public string CgstPercent   { get; init; } = "";
        public string IgstPercent   { get; init; } = "";
        public string Barcode       { get; init; } = "";

        /// <summary>
        /// Display text for list and combo items: code first when present, then name, with the id
        /// always last so rows sharing a name stay distinguishable.
        /// </summary>
        public override string ToString()
        {
            var bc = string.IsNullOrWhiteSpace(Barcode) ? "" : $"  [{Barcode}]";
            if (!string.IsNullOrWhiteSpace(ItemCode))
                return $"{ItemCode} — {MaterialName}{bc} (#{RawMaterialId})";
            if (!string.IsNullOrWhiteSpace(MaterialName))
                return $"{MaterialName}{bc} (#{RawMaterialId})";
            return $"#{RawMaterialId}";
        }
    }

    /// <summary>
    /// Loads the item master's CURRENT (non-deleted) entries
    /// (GET /masters/raw-materials), ordered by item code. Returns an
    /// empty list when the call fails (the caller shows "refresh").
    /// </summary>
    public static async Task<IReadOnlyList<Entry>> LoadActiveAsync(DorreViaApiClient api)
    {
        JsonElement items;
        api.SetBearerToken(SessionContext.BearerToken);
        var response = await api.GetAsync(
            "/masters/raw-materials",
            default,
            new Dictionary<string, string> { { "pageSize", "500" }, { "page", "1" } })
            .ConfigureAwait(true);

        var list = new List<Entry>();
        // Any failure (unsuccessful call, no data, no "items" array) yields an empty list rather
        // than an exception, so the caller can show a refresh hint.
        if (!response.Success
            || response.Data is not { } data
            || !data.TryGetProperty("items", out items)
            || items.ValueKind != JsonValueKind.Array)
            return list;

        foreach (var el in items.EnumerateArray())
        {
            // only CURRENT rows — skip soft-deleted (IsActive false)
            if (el.TryGetProperty("IsActive", out var actEl)
                && actEl.ValueKind == JsonValueKind.False)
                continue;
            // A row without an id cannot become a return line, because the line needs
            // RawMaterialId.
            if (!el.TryGetProperty("RawMaterialId", out var idEl)) continue;

            // Non-numeric, fractional or out-of-range ids read as 0 and are dropped by the next
            // check.
            long id = idEl.ValueKind == JsonValueKind.Number && idEl.TryGetInt64(out var lv) ? lv : 0;
            if (id <= 0) continue;

            var code = "";
            if (el.TryGetProperty("ItemCode", out var cEl)
                && cEl.ValueKind == JsonValueKind.String)
                code = cEl.GetString()?.Trim() ?? "";

            var name = "";
            if (el.TryGetProperty("MaterialName", out var nEl)
                && nEl.ValueKind == JsonValueKind.String)
                name = nEl.GetString()?.Trim() ?? "";

            // seeded UOM — the line still lets the user change it
            var uom = "PCS";
            if (el.TryGetProperty("DefaultUom", out var uEl)
                && uEl.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(uEl.GetString()))
                uom = uEl.GetString()!.Trim();

            // tax %s seed the line (a Purchase-Return line carries tax too)
            var sgstPercent = el.TryGetProperty("SgstPercent", out var sgEl) ? ScalarToText(sgEl) : "";
            var cgstPercent = el.TryGetProperty("CgstPercent", out var cgEl) ? ScalarToText(cgEl) : "";
            var igstPercent = el.TryGetProperty("IgstPercent", out var igEl) ? ScalarToText(igEl) : "";
            var barcode = el.TryGetProperty("Barcode", out var bcEl) && bcEl.ValueKind == JsonValueKind.String
                ? (bcEl.GetString() ?? "").Trim() : "";
            var hsnCode = el.TryGetProperty("HsnCode", out var hsEl) && hsEl.ValueKind == JsonValueKind.String
                ? (hsEl.GetString() ?? "").Trim() : "";

            // The cast to int is unchecked, so an id above int.MaxValue would wrap; ids from the
            // server are assumed to fit.
            list.Add(new Entry
            {
                RawMaterialId = (int)id,
                ItemCode      = code,
                MaterialName  = name,
                DefaultUom    = uom,
                HsnCode       = hsnCode,
                SgstPercent   = sgstPercent,
                CgstPercent   = cgstPercent,
                IgstPercent   = igstPercent,
                Barcode       = barcode
            });
        }

        // Ordinal, case-insensitive sort by code. Rows with an empty code sort first, and the
        // order among equal codes is not guaranteed to be stable.
        list.Sort((a, b) => string.Compare(a.ItemCode, b.ItemCode, StringComparison.OrdinalIgnoreCase));
        return list;
    }

    /// <summary>
    /// Tax percents may arrive as strings or numbers. Null becomes empty, and any other kind (bool,
    /// object) is passed through as raw JSON text.
    /// </summary>
    private static string ScalarToText(JsonElement el)
    {
        return el.ValueKind switch
        {
            JsonValueKind.String => el.GetString()?.Trim() ?? "",
            JsonValueKind.Number => NumberDisplayHelper.FormatNumber(el, null),
            JsonValueKind.Null   => "",
            _                    => el.GetRawText()
        };
    }
}
