using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Services;

namespace PelleVo.UI.Helpers;

/// <summary>A party's outstanding balance, read by name from the all-party balance report.</summary>
public static class PartyOutstandingHelper
{
    public static async Task<decimal> ResolveAsync(string partyName, bool isCustomer)
    {
        var name = (partyName ?? "").Trim();
        if (name.Length == 0) return 0m;
        using var api = new DorreViaApiClient();
        api.SetBearerToken(SessionContext.BearerToken);
        // The search only narrows the rows; an exact name match, ignoring case, is still required
        // below.
        var r = await api.GetAsync("/reports/party/all-balances", query: new Dictionary<string, string> { ["search"] = name }).ConfigureAwait(true);
        if (!r.Success || r.Data is not { } root || !root.TryGetProperty("rows", out var rows) || rows.ValueKind != JsonValueKind.Array)
            return 0m;
        foreach (var row in rows.EnumerateArray())
        {
            if (!string.Equals(row.GetStringInsensitive("PartyName")?.Trim(), name, StringComparison.OrdinalIgnoreCase)) continue;
            // Rows that say which kind of party they are must match the bill's kind.
            var type = row.GetStringInsensitive("PartyType") ?? "";
            // A type starting with "D" is a dealer: such rows are skipped for customer bills, and
            // other types are skipped for dealer bills. A row with no type matches either kind.
            if (type.Length > 0 && type.StartsWith("D", StringComparison.OrdinalIgnoreCase) == isCustomer) continue;
            if (row.TryGetPropertyInsensitive("Bal", out var bal))
            {
                if (bal.ValueKind == JsonValueKind.Number) return bal.GetDecimal();
                if (decimal.TryParse(bal.ToString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var d)) return d;
            }
        }
        // A failed request or no matching row also yields 0.
        return 0m;
    }
}
