/*
 * Turns numeric values from grid JSON into display text, choosing the format by field name and by
 * tenant settings from the session bootstrap. Identifiers, flags and code-like fields keep their
 * raw digits, and day and count fields show no decimals. Quantities can be forced to whole
 * numbers, and everything else uses the tenant's fraction digits. FormatNumber takes JsonElement
 * values and hands numbers to FormatDecimal, which groups thousands in the current culture.
 * FormatDecimalPlain gives the same digits in invariant culture without separators.
 */
using System.Globalization;
using System.Text.Json;
using PelleVo.Services;

namespace PelleVo.UI.Helpers;

/// <summary>Formats amounts and quantities for grids and dashboards.</summary>
public static class NumberDisplayHelper
{
    /// <summary>Keep raw digits — no thousands separators, no rounding (mobile, pincode, codes, IDs, flags).</summary>
    public static bool TreatAsText(string? fieldName)
    {
        // Besides the listed names, any name ending in Mobile, Phone, Pincode or Code counts, as
        // does any ID or flag field. For example, "ShipPincode" and "ProductCode" return true.
        if (string.IsNullOrWhiteSpace(fieldName))
            return false;
        var name = fieldName.Trim();
        if (name.Equals("Mobile", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("AlternateMobile", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("CustomerMobile", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("Phone", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("Pincode", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("HsnCode", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("GstNumber", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("BatchNumber", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("StockIssueBatch", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("OrderNumber", StringComparison.OrdinalIgnoreCase) ||
            name.EndsWith("Mobile", StringComparison.OrdinalIgnoreCase) ||
            name.EndsWith("Phone", StringComparison.OrdinalIgnoreCase) ||
            name.EndsWith("Pincode", StringComparison.OrdinalIgnoreCase))
            return true;
        if (IsIdField(name))
            return true;
        if (name.EndsWith("Code", StringComparison.OrdinalIgnoreCase))
            return true;
        if (IsFlagField(name))
            return true;
        return false;
    }

    /// <summary>Fields that never get thousand separators.</summary>
    public static bool AvoidGrouping(string? fieldName)
    {
        if (string.IsNullOrWhiteSpace(fieldName))
            return false;
        return fieldName.Trim().Equals("FactorToBase", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Tenant setting: NumberFractionDigits (0–6). Default 2.</summary>
    public static int FractionDigits()
    {
        var setting = TryGetSetting("NumberFractionDigits");
        // A missing or non-integer setting gives 2, and parsed values are clamped, so "9" gives 6
        // and "-1" gives 0.
        if (!int.TryParse(setting, NumberStyles.Integer, CultureInfo.InvariantCulture, out var d))
            d = 2;
        return Math.Max(0, Math.Min(6, d));
    }

    /// <summary>Tenant setting QuantityDisplayMode = Whole → quantities show as integers in grids.</summary>
    public static bool QuantityAsWholeNumber() =>
        string.Equals(TryGetSetting("QuantityDisplayMode"), "Whole", StringComparison.OrdinalIgnoreCase);

    /// <summary>Format grid JSON value — preserves full precision for IDs; rounds amounts.</summary>
    public static string FormatNumber(JsonElement el, string? fieldName = null)
    {
        // Non-numeric elements come back as their raw JSON, so a string keeps its quotes and null
        // shows as "null".
        if (el.ValueKind != JsonValueKind.Number)
            return el.GetRawText();
        if (IsIdField(fieldName) || IsFlagField(fieldName) || TreatAsText(fieldName))
            return el.GetRawText();
        // Numbers outside the decimal range fail TryGetDecimal and are also returned as raw JSON
        // text.
        if (!el.TryGetDecimal(out var value))
            return el.GetRawText();
        return FormatDecimal(value, fieldName);
    }

    public static string FormatDecimal(decimal value, string? fieldName = null)
    {
        // Whole values print with no decimals, so 9876543210 stays "9876543210". Fractional values
        // show up to eight places, with trailing zeros dropped.
        if (IsIdField(fieldName) || TreatAsText(fieldName))
            return value == decimal.Truncate(value)
                ? decimal.Truncate(value).ToString("0", CultureInfo.InvariantCulture)
                : value.ToString("0.########", CultureInfo.InvariantCulture);
        var d = ResolveDigits(fieldName);
        // "N" groups thousands in the current culture and "F" does not. With 2 digits under en-US,
        // 1234.5 gives "1,234.50", but as FactorToBase it gives "1234.50".
        var format = AvoidGrouping(fieldName) ? "F" : "N";
        return value.ToString(format + d.ToString(CultureInfo.InvariantCulture), CultureInfo.CurrentCulture);
    }

    private static int ResolveDigits(string? fieldName)
    {
        // ID, day and count fields always get 0 digits. Quantity fields get 0 only when
        // QuantityDisplayMode is Whole, matched by substring, so "QtyReturned" qualifies.
        if (IsIdField(fieldName))
            return 0;
        if (!string.IsNullOrWhiteSpace(fieldName))
        {
            var n = fieldName.Trim();
            if (n.Equals("CreditDays", StringComparison.OrdinalIgnoreCase) ||
                n.Equals("MonthNumber", StringComparison.OrdinalIgnoreCase) ||
                n.Equals("Age", StringComparison.OrdinalIgnoreCase) ||
                n.Equals("SortOrder", StringComparison.OrdinalIgnoreCase) ||
                n.EndsWith("Days", StringComparison.OrdinalIgnoreCase) ||
                n.EndsWith("Count", StringComparison.OrdinalIgnoreCase))
                return 0;
        }
        if (!string.IsNullOrWhiteSpace(fieldName) && QuantityAsWholeNumber())
        {
            var qn = fieldName.Trim();
            if (qn.Contains("Qty", StringComparison.OrdinalIgnoreCase) ||
                qn.Contains("Quantity", StringComparison.OrdinalIgnoreCase))
                return 0;
        }

        return FractionDigits();
    }

    /// <summary>Invariant-culture format without thousands separators.</summary>
    public static string FormatDecimalPlain(decimal value, string? fieldName = null)
    {
        if (IsIdField(fieldName) || TreatAsText(fieldName))
            return value == decimal.Truncate(value)
                ? decimal.Truncate(value).ToString("0", CultureInfo.InvariantCulture)
                : value.ToString("0.########", CultureInfo.InvariantCulture);
        var d = ResolveDigits(fieldName);
        return value.ToString("F" + d.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
    }

    private static string? TryGetSetting(string key)
    {
        var settings = SessionContext.Bootstrap?.Settings;
        if (settings is null)
            return null;
        // Tries the exact key first, then a case-insensitive scan, so a stored
        // "numberfractiondigits" still matches. Gives null when no bootstrap settings are loaded.
        if (settings.TryGetValue(key, out var v))
            return v;
        foreach (var kv in settings)
        {
            if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase))
                return kv.Value;
        }

        return null;
    }

    private static bool IsIdField(string? fieldName)
    {
        if (string.IsNullOrWhiteSpace(fieldName))
            return false;
        // The "Id" suffix is case-sensitive, so "CustomerId" qualifies but "Paid" does not. Only
        // the bare name "id" matches in any case.
        return fieldName.Trim().EndsWith("Id", StringComparison.Ordinal) || fieldName.Trim().Equals("id", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsFlagField(string? fieldName)
    {
        if (string.IsNullOrWhiteSpace(fieldName))
            return false;
        var name = fieldName.Trim();
        if (name.Equals("EcommEnabled", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("ShowOnEcommerce", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("EcommCollectOnline", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("EnableEcommerce", StringComparison.OrdinalIgnoreCase))
            return true;
        // A bare "Enabled" is excluded, while "SmsEnabled" qualifies. The Is-prefix rule needs an
        // uppercase third letter, so "IsActive" is a flag and "Issue" is not.
        if (name.EndsWith("Enabled", StringComparison.OrdinalIgnoreCase) && name.Length > "Enabled".Length)
            return true;
        return name.Length >= 3 && name.StartsWith("Is", StringComparison.Ordinal) && char.IsUpper(name[2]);
    }
}
