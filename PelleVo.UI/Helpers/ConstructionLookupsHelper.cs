/*
 * Fetches construction master lists from the "/construction/lookups" endpoint and turns them into
 * id/name lists for bill dialogs, and offers small readers for combo boxes, JSON rows and
 * bulk-upload cells. LoadAsync sets the session token, adds an optional project filter, then
 * passes each named JSON array to Fill, which reads fields through ReadInt and ReadString. A
 * failed call yields an empty ConstructionLookups rather than an exception. FillCombo, SelectId
 * and SelectedId work on combos whose items are ConstructionIdName, with id 0 meaning the "all"
 * entry or no selection. TryParseId and Cell read ids and text from upload grid values and
 * DataRows.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;

namespace PelleVo.UI.Helpers;

/// <summary>Shared master lookup loader for construction bill dialogs (live ERP masters).</summary>
public static class ConstructionLookupsHelper
{
    public static async Task<ConstructionLookups> LoadAsync(DorreViaApiClient api, int projectId = 0)
    {
        var result = new ConstructionLookups();
        // The token is copied from SessionContext on every load, so each call uses the current
        // session's token.
        api.SetBearerToken(SessionContext.BearerToken);
        var q = new Dictionary<string, string>();
        // Only a positive id adds the filter; with 0 or less the dictionary stays empty and null
        // is passed as the query.
        if (projectId > 0) q["projectId"] = projectId.ToString(CultureInfo.InvariantCulture);

        var res = await api.GetAsync("/construction/lookups", query: q.Count == 0 ? null : q);
        // This early return also skips the default units below, so a failed call leaves Uoms empty
        // as well.
        if (!res.Success || res.Data is not { } root) return result;

        Fill(result.Projects, root, "projects", "ProjectId", "ProjectName");
        Fill(result.Customers, root, "customers", "CustomerId", "CustomerName", "CustomerCode");
        Fill(result.Expenses, root, "expenses", "ExpenseHeadId", "ExpenseName");
        // Only incomes and materials keep their row's ProjectId as the third value; the other
        // lists store 0 there, and only customers get a code prefix.
        Fill(result.Incomes, root, "incomes", "IncomeHeadId", "IncomeName", null, "ProjectId");
        Fill(result.Materials, root, "materials", "MaterialId", "MaterialName", null, "ProjectId");

        if (root.TryGetPropertyInsensitive("uoms", out var u) && u.ValueKind == JsonValueKind.Array)
        {
            foreach (var v in u.EnumerateArray())
            {
                // Non-string entries such as numbers are taken as raw JSON text; surrounding
                // quotes and blanks are then trimmed and empty results dropped.
                var uom = v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.GetRawText();
                uom = uom.Trim().Trim('"');
                if (uom.Length > 0)
                    result.Uoms.Add(uom);
            }
        }

        // The built-in unit list is used only when the response had no usable unit entries.
        if (result.Uoms.Count == 0)
        {
            result.Uoms.AddRange(["KG", "GM", "MG", "L", "ML", "NOS", "BOX", "BAG", "TON", "M", "FT"]);
        }

        return result;
    }

    /// <summary>
    /// Items are sorted by name, ignoring case, after the optional id-0 "all" entry, which stays
    /// first. If selectedId matches no item, the first item is selected; with includeAll and
    /// selectedId 0 the "all" entry is chosen by SelectId itself.
    /// </summary>
    public static void FillCombo(ComboBox combo, IEnumerable<ConstructionIdName> items, bool includeAll, string allLabel, int selectedId = 0)
    {
        combo.Items.Clear();

        if (includeAll)
            combo.Items.Add(new ConstructionIdName(0, allLabel, 0));

        foreach (var item in items.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
            combo.Items.Add(item);

        SelectId(combo, selectedId);

        if (combo.Items.Count > 0 && combo.SelectedIndex < 0)
            combo.SelectedIndex = 0;
    }

    public static void SelectId(ComboBox combo, int id)
    {
        // Linear scan where the first item with the id wins; when none matches, the current
        // selection is left as it was.
        for (var i = 0; i < combo.Items.Count; i++)
        {
            if (combo.Items[i] is ConstructionIdName item && item.Id == id)
            {
                combo.SelectedIndex = i;
                return;
            }
        }
    }

    /// <summary>
    /// Returns 0 both when nothing is selected and when the "all" entry (id 0) is selected.
    /// </summary>
    public static int SelectedId(ComboBox combo)
        => combo.SelectedItem is ConstructionIdName x ? x.Id : 0;

    private static void Fill(
        List<ConstructionIdName> target,
        JsonElement data,
        string arrayName,
        string idKey,
        string nameKey,
        string? codeKey = null,
        string? projectKey = null)
    {
        // A missing or non-array property leaves the target list unchanged.
        if (!data.TryGetPropertyInsensitive(arrayName, out var arr) || arr.ValueKind != JsonValueKind.Array)
            return;

        foreach (var row in arr.EnumerateArray())
        {
            if (row.ValueKind != JsonValueKind.Object) continue;
            var id = ReadInt(row, idKey);
            // Rows whose id is missing, unparsable or not positive are skipped, since ReadInt
            // reports all of these as 0 or less.
            if (id <= 0) continue;

            var name = ReadString(row, nameKey);
            // With a code the display text becomes "code — name", e.g. code C01 and name Acme give
            // "C01 — Acme"; a blank name leaves just "C01".
            if (codeKey != null)
            {
                var code = ReadString(row, codeKey);
                if (!string.IsNullOrWhiteSpace(code))
                    name = string.IsNullOrWhiteSpace(name) ? code : $"{code} — {name}";
            }
            // Rows with no usable name still get a label from the array name and id, e.g.
            // "customers 12".
            if (string.IsNullOrWhiteSpace(name))
                name = $"{arrayName} {id}";

            var projectId = projectKey == null ? 0 : ReadInt(row, projectKey);
            target.Add(new ConstructionIdName(id, name, projectId));
        }
    }

    public static int ReadInt(JsonElement row, string name)
    {
        // Accepts a JSON number that fits an Int32 or a string that int.TryParse reads; a
        // fractional number such as 5.0, an overflowing value or any other kind gives 0.
        if (!row.TryGetPropertyInsensitive(name, out var v)) return 0;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i)) return i;
        if (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), out var j)) return j;
        return 0;
    }

    public static string ReadString(JsonElement row, string name)
    {
        if (!row.TryGetPropertyInsensitive(name, out var v)) return "";
        // Non-string values come back as their raw JSON text, so 12 gives "12" and a JSON null
        // gives "null".
        return v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "").Trim() : v.GetRawText().Trim('"');
    }

    /// <summary>Parses master id from bulk-upload grid (e.g. "0099", "99", 99.0).</summary>
    public static bool TryParseId(object? cell, out long id)
    {
        // Current culture is tried before invariant culture; AllowThousands lets group separators
        // through, so "0099" and "99" both give 99.
        id = 0;
        var raw = cell?.ToString()?.Trim() ?? "";
        if (raw.Length == 0)
            return false;

        if (long.TryParse(raw, NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out id) && id > 0)
            return true;
        if (long.TryParse(raw, NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out id) && id > 0)
            return true;

        // Last resort reads a whole decimal value: "99.0" becomes 99; fractions, negatives and 0
        // fail.
        id = 0;
        // The range check keeps the cast below from overflowing for values beyond long.MaxValue.
        if (!decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var d)
            || d <= 0 || d != decimal.Truncate(d) || d > long.MaxValue)
            return false;
        id = (long)d;
        return true;
    }

    public static string Cell(DataRow row, string col)
    {
        // A missing column, null or DBNull all give an empty string.
        if (!row.Table.Columns.Contains(col)) return "";
        var v = row[col];
        if (v == null || v == DBNull.Value) return "";
        // Dates use a fixed invariant format; other values use their own ToString, trimmed.
        if (v is DateTime dt) return dt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        return v.ToString()?.Trim() ?? "";
    }
}
