/*
 * Loads active unit-of-measure codes from the masters API and selects a code in a ComboBox, adding
 * it to the list when missing so a stored value still shows.
 */
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Services;

namespace PelleVo.UI.Helpers;

/// <summary>Active UOM codes from master list (<c>GET /masters/uoms</c>), e.g. PCS, BOT, BOX.</summary>
public static class UomListHelper
{
    public static async Task<IReadOnlyList<string>> LoadUomCodesAsync(DorreViaApiClient api)
    {
        api.SetBearerToken(SessionContext.BearerToken);
        // Only the first page of up to 100 rows is requested; ConfigureAwait(true) resumes on the
        // caller's context, so a UI caller can fill controls right after the await.
        PelleVo.Models.Api.ApiResponseDto r = await api.GetAsync(
            "/masters/uoms",
            default,
            new Dictionary<string, string>
            {
                ["pageSize"] = "100",
                ["page"] = "1"
            }).ConfigureAwait(true);
        if (!r.Success || r.Data is not JsonElement data
            || !data.TryGetProperty("items", out JsonElement items)
            || items.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<string>();
        }

        List<string> codes = new();
        foreach (JsonElement row in items.EnumerateArray())
        {
            // A row is skipped only when IsActive is false or numeric 0, so rows without the field
            // count as active; codes are trimmed, blanks dropped and duplicates kept.
            if (row.TryGetProperty("IsActive", out JsonElement a)
                && (a.ValueKind == JsonValueKind.False
                    || (a.ValueKind == JsonValueKind.Number && a.GetInt32() == 0)))
            {
                continue;
            }

            if (!row.TryGetProperty("UomCode", out JsonElement c) || c.ValueKind != JsonValueKind.String)
            {
                continue;
            }

            string? code = c.GetString()?.Trim();
            if (!string.IsNullOrEmpty(code))
            {
                codes.Add(code);
            }
        }

        return codes;
    }

    /// <summary>Selects <paramref name="saved"/> if present; otherwise inserts it at the top and selects it. Empty clears the selection.</summary>
    public static void SelectSavedUom(ComboBox cmb, string? saved)
    {
        string s = (saved ?? "").Trim();
        if (s.Length == 0)
        {
            cmb.SelectedIndex = -1;
            return;
        }

        // Matching ignores case, so a saved "box" selects an existing "BOX" without inserting.
        for (int i = 0; i < cmb.Items.Count; i++)
        {
            if (string.Equals(cmb.Items[i]?.ToString(), s, StringComparison.OrdinalIgnoreCase))
            {
                cmb.SelectedIndex = i;
                return;
            }
        }

        // Inserting at index 0 shifts every existing item's index by one.
        cmb.Items.Insert(0, s);
        cmb.SelectedIndex = 0;
    }

    /// <summary>Prefer exact UOM row; if unknown, insert custom item and select it.</summary>
    public static void SelectCodeInCombo(ComboBox cmb, string? code)
    {
        // A blank code defaults to "PCS"; with items BOX, PCS, code "kg" inserts "kg" at the top,
        // while "pcs" selects index 1.
        string norm = string.IsNullOrWhiteSpace(code) ? "PCS" : code.Trim();
        int sel = -1;
        for (int i = 0; i < cmb.Items.Count; i++)
        {
            if (cmb.Items[i]?.ToString() is { } t
                && string.Equals(t, norm, StringComparison.OrdinalIgnoreCase))
            {
                sel = i;
                break;
            }
        }

        if (sel >= 0)
        {
            cmb.SelectedIndex = sel;
        }
        else
        {
            cmb.Items.Insert(0, norm);
            cmb.SelectedIndex = 0;
        }
    }
}
