/*
 * Turns user input into a sales invoice id. A positive integer is used directly. Anything else is
 * looked up by bill number through the API client with the session bearer token. On failure, ok is
 * false and the message can be shown to the user.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;

namespace PelleVo.UI.Helpers;

/// <summary>Resolve sales invoice by id, bill number, or partial bill number.</summary>
internal static class InvoiceLookupHelper
{
    public static async Task<(bool ok, int invoiceId, string error)> ResolveInvoiceIdAsync(
        DorreViaApiClient api, string input, CancellationToken cancellationToken = default)
    {
        var raw = (input ?? "").Trim();
        if (raw.Length == 0)
            return (false, 0, "Enter a bill number or invoice ID.");

        // A positive integer is taken as an id without checking that it exists, so purely numeric
        // bill numbers are never searched.
        if (int.TryParse(raw, out var direct) && direct > 0)
            return (true, direct, "");

        api.SetBearerToken(SessionContext.BearerToken);
        var q = new Dictionary<string, string>
        {
            ["billNo"] = raw,
            ["page"] = "1",
            ["pageSize"] = "20",
        };
        var res = await api.GetAsync("/sales/invoices", cancellationToken, q).ConfigureAwait(false);
        if (!res.Success || res.Data is not JsonElement root)
            return (false, 0, res.Message);

        // A response without an items array is reported as not found.
        if (!root.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
            return (false, 0, "Bill not found.");

        var candidates = new List<(int id, string bill)>();
        foreach (var row in items.EnumerateArray())
        {
            var id = row.TryGetProperty("InvoiceId", out var idEl) ? idEl.GetInt32() : 0;
            if (id <= 0)
                continue;
            var bill = row.TryGetProperty("InvoiceNumber", out var numEl) ? numEl.GetString() ?? "" : "";
            // An exact case-insensitive bill match wins at once, even if other rows follow.
            if (bill.Equals(raw, StringComparison.OrdinalIgnoreCase))
                return (true, id, "");
            candidates.Add((id, bill));
        }

        // Only the first page of 20 is examined; a single partial match is accepted, and several
        // ask for the exact number, quoting the first one.
        if (candidates.Count == 1)
            return (true, candidates[0].id, "");
        if (candidates.Count == 0)
            return (false, 0, "No bill found for: " + raw);

        return (false, 0, "Multiple bills match. Use the exact bill number (e.g. " + candidates[0].bill + ").");
    }
}
