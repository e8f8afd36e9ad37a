/*
 * Case-insensitive property lookup on JSON objects, with the string getter built on it.
 */
using System.Text.Json;

namespace PelleVo.UI.Helpers;

public static class JsonElementExtensions
{
    public static bool TryGetPropertyInsensitive(this JsonElement obj, string name, out JsonElement value)
    {
        value = default;
        if (obj.ValueKind != JsonValueKind.Object)
            return false;
        foreach (var p in obj.EnumerateObject())
        {
            // The first name matching regardless of case wins; non-objects return false.
            if (p.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                value = p.Value;
                return true;
            }
        }

        return false;
    }

    public static string? GetStringInsensitive(this JsonElement obj, string name)
    {
        if (!TryGetPropertyInsensitive(obj, name, out var v))
            return null;
        // Non-string values come back as raw JSON, e.g. null as "null".
        return v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText();
    }
}
