using System.Data;
using System.Globalization;
using System.Text.Json;

namespace PelleVo.UI.Helpers;

public static class JsonGridHelper
{
    public static DataTable JsonArrayToDataTable(this JsonElement arr)
    {
        var table = new DataTable();
        if (arr.ValueKind != JsonValueKind.Array || arr.GetArrayLength() == 0)
            return table;

        // Columns are the union of keys over every object row, in first-seen order, so rows with
        // differing shapes still fit one table.
        var names = new HashSet<string>(StringComparer.Ordinal);
        var colOrder = new List<string>();
        foreach (var row in arr.EnumerateArray())
        {
            if (row.ValueKind != JsonValueKind.Object)
                continue;
            foreach (var p in row.EnumerateObject())
            {
                if (names.Add(p.Name))
                    colOrder.Add(p.Name);
            }
        }

        // All columns are strings; values are preformatted for display, so grid sorting is
        // textual.
        foreach (var c in colOrder)
            table.Columns.Add(c, typeof(string));

        foreach (var row in arr.EnumerateArray())
        {
            var dr = table.NewRow();
            foreach (DataColumn c in table.Columns)
            {
                // Non-object rows still add an empty row, keeping row count equal to array length.
                if (row.ValueKind == JsonValueKind.Object && row.TryGetProperty(c.ColumnName, out var v))
                    dr[c] = JsonCellToString(v, c.ColumnName);
            }

            table.Rows.Add(dr);
        }

        // Caption carries the friendly name while ColumnName keeps the API key used for lookups.
        foreach (DataColumn c in table.Columns)
            c.Caption = GridColumnFriendlyNames.Get(c.ColumnName);

        return table;
    }

    /// <param name="columnName">Used to pick flag, text, date or number formatting for the cell.</param>
    private static string JsonCellToString(JsonElement el, string columnName) =>
        el.ValueKind switch
        {
            JsonValueKind.String => FormatStringCell(el.GetString() ?? "", columnName),
            JsonValueKind.Number => NumberDisplayHelper.IsFlagField(columnName)
                ? FormatFlagDisplay(columnName, IsJsonNumberOn(el))
                : NumberDisplayHelper.FormatNumber(el, columnName),
            JsonValueKind.True => NumberDisplayHelper.IsFlagField(columnName)
                ? FormatFlagDisplay(columnName, true)
                : "True",
            JsonValueKind.False => NumberDisplayHelper.IsFlagField(columnName)
                ? FormatFlagDisplay(columnName, false)
                : "False",
            JsonValueKind.Null => "",
            _ => el.GetRawText()
        };

    /// <summary>
    /// Sales invoice header <c>IsCredit</c>: SP uses bit — API may send <c>true</c>/<c>1</c> when CREDIT.
    /// Map it to Yes/No so credit is visible; other flag columns show 1/0.
    /// </summary>
    private static bool IsYesNoFlagColumn(string columnName) =>
        !string.IsNullOrWhiteSpace(columnName) && columnName.Trim().Equals("IsCredit", StringComparison.OrdinalIgnoreCase);

    private static string FormatFlagDisplay(string columnName, bool on) =>
        IsYesNoFlagColumn(columnName)
            ? (on ? "Yes" : "No")
            : (on ? "1" : "0");

    private static bool IsJsonNumberOn(JsonElement el)
    {
        // Integer check first; a fraction like 0.5 reads as on through the decimal path.
        if (el.TryGetInt64(out var i))
            return i != 0;
        if (el.TryGetDecimal(out var d))
            return d != 0m;
        var raw = el.GetRawText();
        // Only reached when the value does not fit decimal; compared as raw text.
        return raw != "0" && raw != "0.0" && raw != "0.00";
    }

    /// <summary>Formats a JSON string cell: dash-like placeholders show as <c>-</c>, then text, flag, number or date rules apply by column.</summary>
    private static string FormatStringCell(string raw, string columnName)
    {
        var t = raw ?? string.Empty;
        var oneChar = t.Trim();
        // Placeholder values such as "—", "–" or "." all normalise to a plain hyphen before any
        // column rule runs.
        if (oneChar == "-" || oneChar == "—" || oneChar == "–" || oneChar == ".")
            return "-";

        // Explicit text columns must never be parsed as numbers, even if the API
        // sends digits back as a JSON string. Numbers must arrive as JSON numbers
        // (handled in JsonCellToString's JsonValueKind.Number branch).
        if (NumberDisplayHelper.TreatAsText(columnName))
        {
            // Text columns skip number and date parsing, but flag text still normalises to Yes/No
            // or 1/0.
            if (NumberDisplayHelper.IsFlagField(columnName))
                return NormalizeFlagString(t, columnName);

            return t;
        }

        if (oneChar.Length == 0)
            return "";

        // Numeric-looking strings are formatted as numbers unless the column
        // looks like a date column; everything else may get date formatting.
        if (TryParseFlexibleDecimal(oneChar, out var num) && !LooksLikeDateColumn(columnName))
            return NumberDisplayHelper.FormatDecimal(num, columnName);

        var asDate = JsonDisplayHelper.FormatApiDateStringForUi(t);
        // Only a changed result counts as a date; otherwise the original untrimmed text is kept.
        if (!string.Equals(asDate, t, StringComparison.Ordinal))
            return asDate;

        return t;
    }

    private static string NormalizeFlagString(string raw, string? columnName = null)
    {
        var t = (raw ?? "").Trim();
        bool on;
        if (t.Length == 0)
            on = false;
        else if (t.Equals("true", StringComparison.OrdinalIgnoreCase) ||
                 t.Equals("yes", StringComparison.OrdinalIgnoreCase) ||
                 t.Equals("y", StringComparison.OrdinalIgnoreCase) ||
                 t.Equals("on", StringComparison.OrdinalIgnoreCase) ||
                 t == "1")
            on = true;
        else if (t.Equals("false", StringComparison.OrdinalIgnoreCase) ||
                 t.Equals("no", StringComparison.OrdinalIgnoreCase) ||
                 t.Equals("n", StringComparison.OrdinalIgnoreCase) ||
                 t.Equals("off", StringComparison.OrdinalIgnoreCase) ||
                 t == "0")
            on = false;
        else if (TryParseFlexibleDecimal(t, out var n))
            on = n != 0m;
        else
            on = false;

        return FormatFlagDisplay(columnName ?? "", on);
    }

    private static bool LooksLikeDateColumn(string? columnName)
    {
        if (string.IsNullOrWhiteSpace(columnName))
            return false;
        var n = columnName.Trim();
        return n.EndsWith("Date", StringComparison.OrdinalIgnoreCase)
            || n.EndsWith("DateTime", StringComparison.OrdinalIgnoreCase)
            || n.EndsWith("Utc", StringComparison.OrdinalIgnoreCase)
            || n.Equals("TxnUtc", StringComparison.OrdinalIgnoreCase)
            || n.Equals("CreatedAt", StringComparison.OrdinalIgnoreCase)
            || n.Equals("UpdatedAt", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Flexible decimal parsing: invariant culture, then current culture, then a
    /// comma-as-decimal-separator fallback (e.g. "1234,50" or "1.234,5").
    /// Returns false for genuinely non-numeric strings.
    /// </summary>
    private static bool TryParseFlexibleDecimal(string? text, out decimal value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        var t = text.Trim();

        // 1. Standard InvariantCulture parsing covers the common case (period as decimal sep).
        //    A comma with one or two trailing digits and no dot is left to step 3.
        if (!HasShortCommaDecimal(t) && decimal.TryParse(t, NumberStyles.Any, CultureInfo.InvariantCulture, out value))
            return true;

        // 2. Current culture handles user-locale strings (e.g. en-IN with grouping).
        if (!HasShortCommaDecimal(t) && decimal.TryParse(t, NumberStyles.Any, CultureInfo.CurrentCulture, out value))
            return true;

        // 3. Comma but no period: treat the last comma as the decimal separator
        //    when it is followed by 1 to 3 digits.
        var hasComma = t.Contains(',');
        var hasDot   = t.Contains('.');
        if (hasComma && !hasDot)
        {
            var lastComma = t.LastIndexOf(',');
            var decimals  = t.Length - lastComma - 1;
            // Example: "1234,50" becomes 1234.50; "1,2345" has four trailing digits and is
            // rejected as grouping.
            if (decimals is >= 1 and <= 3)
            {
                // Dots cannot be present here, so only spaces are actually removed.
                var noGroups = t.Replace(".", "").Replace(" ", "");
                var groupComma = noGroups.LastIndexOf(',');
                var whole    = noGroups[..groupComma].Replace(",", "");
                var fract    = noGroups[(groupComma + 1)..];
                return decimal.TryParse(
                    whole + "." + fract,
                    NumberStyles.Any,
                    CultureInfo.InvariantCulture,
                    out value);
            }
        }
        else if (hasComma && hasDot)
        {
            // EU style: "1.234,5" -> remove thousand dots, comma->period.
            var lastComma = t.LastIndexOf(',');
            var lastDot   = t.LastIndexOf('.');
            // Only a comma after the last dot counts as European style: "1.234,5" becomes 1234.5.
            if (lastComma > lastDot)
            {
                var normalised = t.Replace(" ", "").Replace(".", "").Replace(",", ".");
                return decimal.TryParse(normalised, NumberStyles.Any, CultureInfo.InvariantCulture, out value);
            }
        }

        return false;
    }

    private static bool HasShortCommaDecimal(string t)
    {
        var lastComma = t.LastIndexOf(',');
        var decimals  = t.Length - lastComma - 1;
        return lastComma >= 0 && !t.Contains('.') && decimals is >= 1 and <= 2;
    }
}
