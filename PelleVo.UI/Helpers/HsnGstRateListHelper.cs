/*
 * Builds a lookup from HSN code to GST percent strings by paging through the HSN GST rate
 * endpoint, 100 rows per page, after setting the session's bearer token on the client. TryResolve
 * then looks codes up and falls back to caller-supplied values. Paging stops at a failed response,
 * a response without an items array, the last page given by totalPages (1 when absent) or an empty
 * page. A failure part-way returns the rows gathered so far. Rates are kept as text so they can go
 * straight into input fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using PelleVo.ApiClient;
using PelleVo.Services;

namespace PelleVo.UI.Helpers;

/// <summary>
/// Loads active HSN GST master rows (Masters → HSN GST Rates) for billing auto-fill.
/// </summary>
public static class HsnGstRateListHelper
{
    /// <summary>
    /// Only whitespace is trimmed; case differences are handled by the map's case-insensitive
    /// comparer.
    /// </summary>
    public static string NormalizeHsn(string? hsn) => (hsn ?? "").Trim();

    public static async Task<IReadOnlyDictionary<string, Rates>> LoadActiveMapAsync(DorreViaApiClient api)
    {
        api.SetBearerToken(SessionContext.BearerToken);
        var map = new Dictionary<string, Rates>(StringComparer.OrdinalIgnoreCase);
        var page = 1;
        while (true)
        {
            var res = await api.GetAsync("/masters/hsn-gst-rates",
                query: new Dictionary<string, string?>
                {
                    ["pageSize"] = "100",
                    ["page"] = page.ToString(CultureInfo.InvariantCulture),
                });
            if (!res.Success)
                break;

            if (res.Data is not { } data || !data.TryGetProperty("items", out var itemsEl)
                || itemsEl.ValueKind != JsonValueKind.Array)
            {
                break;
            }

            // This counts every item, including skipped ones, so a page holding only inactive rows
            // does not end the paging.
            var n = 0;
            foreach (var it in itemsEl.EnumerateArray())
            {
                n++;
                // A row is skipped only when IsActive is an explicit JSON false; a missing flag
                // counts as active.
                if (it.TryGetProperty("IsActive", out var ia) && ia.ValueKind == JsonValueKind.False)
                    continue;
                var hsn = "";
                if (it.TryGetProperty("HsnCode", out var h) && h.ValueKind == JsonValueKind.String)
                    hsn = h.GetString()?.Trim() ?? "";
                if (hsn.Length == 0)
                    continue;
                var sg = it.TryGetProperty("SgstPercent", out var sgP) ? ScalarToText(sgP) : "";
                var cg = it.TryGetProperty("CgstPercent", out var cgP) ? ScalarToText(cgP) : "";
                var ig = it.TryGetProperty("IgstPercent", out var igP) ? ScalarToText(igP) : "";
                // A blank IGST is filled as SGST + CGST when both parse, e.g. "9" and "9" give
                // "18".
                if (string.IsNullOrWhiteSpace(ig)
                    && decimal.TryParse(sg, NumberStyles.Any, CultureInfo.InvariantCulture, out var sRate)
                    && decimal.TryParse(cg, NumberStyles.Any, CultureInfo.InvariantCulture, out var cRate))
                {
                    ig = (sRate + cRate).ToString("0.####", CultureInfo.InvariantCulture);
                }

                // A later row with the same code, ignoring case, overwrites an earlier one.
                map[hsn] = new Rates { SgstPercent = sg, CgstPercent = cg, IgstPercent = ig };
            }

            var totalPages = data.TryGetProperty("totalPages", out var tp) && tp.TryGetInt32(out var tpi)
                ? tpi
                : 1;
            if (page >= totalPages || n == 0)
                break;
            page++;
        }

        return map;
    }

    public static bool TryResolve(
        IReadOnlyDictionary<string, Rates>? map,
        string? hsnCode,
        string fallbackSgst,
        string fallbackCgst,
        string fallbackIgst,
        out string sgst,
        out string cgst,
        out string igst)
    {
        // The outputs are preset to the fallbacks, so on a false return the caller still receives
        // usable values.
        sgst = fallbackSgst;
        cgst = fallbackCgst;
        igst = fallbackIgst;
        var key = NormalizeHsn(hsnCode);
        if (key.Length == 0 || map == null || !map.TryGetValue(key, out var r))
            return false;
        sgst = r.SgstPercent;
        cgst = r.CgstPercent;
        igst = r.IgstPercent;
        return true;
    }

    /// <summary>
    /// Numbers go through the shared display formatter. Booleans, objects and arrays come back as
    /// raw JSON text.
    /// </summary>
    private static string ScalarToText(JsonElement el) =>
        el.ValueKind switch
        {
            JsonValueKind.String => el.GetString()?.Trim() ?? "",
            JsonValueKind.Number => NumberDisplayHelper.FormatNumber(el),
            JsonValueKind.Null => "",
            _ => el.GetRawText(),
        };

    public sealed class Rates
    {
        public string SgstPercent { get; init; } = "";
        public string CgstPercent { get; init; } = "";
        public string IgstPercent { get; init; } = "";
    }
}
