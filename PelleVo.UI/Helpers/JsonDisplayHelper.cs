/*
 * Turns API JSON into plain text for display: an indented outline, an invoice with a header block
 * and a pipe-separated line-item table, and scalar text. FormatElementReadable starts the
 * recursive AppendElement, which labels keys through SplitCamel and renders leaves through
 * ScalarToDisplayString. FormatInvoiceDocument uses the same scalar path, so every string value
 * passes through FormatApiDateStringForUi, which rewrites ISO-looking dates as dd-MM-yyyy with a
 * 12-hour clock.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace PelleVo.UI.Helpers;

public static class JsonDisplayHelper
{
    public static string FormatElementReadable(JsonElement el, string? heading = null)
    {
        var sb = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(heading))
        {
            sb.AppendLine(heading.TrimEnd());
            sb.AppendLine();
        }

        AppendElement(sb, el, 0);
        // TrimEnd drops the newline left after the last entry, so the result ends on text.
        return sb.ToString().TrimEnd();
    }

    private static void AppendElement(StringBuilder sb, JsonElement el, int depth)
    {
        // Two spaces per depth level; an empty object or array writes nothing beneath its key
        // line.
        var pad = new string(' ', depth * 2);
        switch (el.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var p in el.EnumerateObject())
                {
                    // Containers put their key on its own line and their content one level deeper,
                    // e.g. {"billTo":{"name":"A"}} gives "bill To:" then "  name: A".
                    if (p.Value.ValueKind is JsonValueKind.Object or JsonValueKind.Array)
                    {
                        sb.AppendLine(pad + SplitCamel(p.Name) + ":");
                        AppendElement(sb, p.Value, depth + 1);
                    }
                    else
                    {
                        sb.AppendLine(pad + SplitCamel(p.Name) + ": " + FormatScalar(p.Value));
                    }
                }

                break;
            case JsonValueKind.Array:
                var i = 0;
                foreach (var item in el.EnumerateArray())
                {
                    // Items are labeled by zero-based position and rendered one level deeper.
                    sb.AppendLine(pad + "[" + i++ + "]");
                    AppendElement(sb, item, depth + 1);
                }

                break;
            default:
                sb.AppendLine(pad + FormatScalar(el));
                break;
        }
    }

    /// <summary>UI date/time: <c>dd-MM-yyyy</c> and 12-hour time where the API gave a possible date/time string.</summary>
    /// <remarks>
    /// Segment date does not depend on culture separators (so Indian / Western UX still shows <c>18-04-2026</c>).
    /// Time uses <c>hh:mm tt</c> (AM/PM).
    /// </remarks>
    public static string FormatApiDateStringForUi(string? s)
    {
        if (string.IsNullOrWhiteSpace(s))
            return "";

        var t = s.Trim();
        if (t.EndsWith("Z", StringComparison.OrdinalIgnoreCase))
            t = t[..^1].TrimEnd();

        // Drops a trailing UTC offset: in "2026-04-18T10:30:00+05:30" the '+' sits at t[^6] and at
        // index 19, so the text is cut to "2026-04-18T10:30:00". The i >= 19 test keeps date
        // hyphens from being taken as the offset, and the clock time is kept as written rather
        // than shifted.
        if (t.Length > 19 && (t[^6] == '+' || t[^6] == '-' || t[^5] == '+' || t[^5] == '-'))
        {
            var iPlus = t.LastIndexOf('+');
            var iMinusOffset = t.LastIndexOf('-');
            var i = Math.Max(iPlus, iMinusOffset);
            if (i >= 19)
                t = t[..i].TrimEnd();
        }

        // "2026-04-18" becomes "18-04-2026".
        if (t.Length == 10 && DateTime.TryParseExact(t, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dOnly))
            return dOnly.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);

        string[] dtFormats =
        {
            "yyyy-MM-dd HH:mm:ss",
            "yyyy-MM-ddTHH:mm:ss",
            "yyyy-MM-dd HH:mm",
            "yyyy-MM-ddTHH:mm",
            "yyyy-MM-dd HH:mm:ss.fff",
            "yyyy-MM-ddTHH:mm:ss.fff",
            "yyyy-MM-ddTHH:mm:ss.fffffff"
        };
        // "2026-04-18T14:05:00" becomes "18-04-2026 02:05 PM".
        if (DateTime.TryParseExact(t, dtFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dtParsed))
            return dtParsed.ToString("dd-MM-yyyy hh:mm tt", CultureInfo.InvariantCulture);

        // Relaxed date-part extract (ISO prefix) then redisplay.
        if (t.Length >= 10 && t[4] == '-' && t[7] == '-' &&
            DateTime.TryParseExact(t.AsSpan(0, 10), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var head))
        {
            // Other text with an ISO date prefix, such as two fractional digits, shows only the
            // date.
            return head.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);
        }

        // Returns the trimmed text with any Z or offset removed, which may differ from the input.
        return t;
    }

    /// <summary>Scalar JSON values for human-readable lists.</summary>
    public static string ScalarToDisplayString(this JsonElement el) =>
        el.ValueKind switch
        {
            JsonValueKind.String => FormatApiDateStringForUi(el.GetString() ?? ""),
            JsonValueKind.Number => NumberDisplayHelper.FormatNumber(el),
            JsonValueKind.True => "Yes",
            JsonValueKind.False => "No",
            JsonValueKind.Null => "—",
            _ => el.GetRawText()
        };

    /// <summary>
    /// Sales invoice GET → not one giant JSON blob: separate printable “Invoice” block and aligned line-item table.
    /// </summary>
    public static string FormatInvoiceDocument(JsonElement data)
    {
        var sb = new StringBuilder();

        // data must be a JSON object, as TryGetProperty throws otherwise; nested header values
        // print as raw JSON.
        if (data.TryGetProperty("invoice", out var inv) && inv.ValueKind == JsonValueKind.Object)
        {
            sb.AppendLine("INVOICE");
            sb.AppendLine(new string('-', 48));
            foreach (var p in inv.EnumerateObject())
            {
                var label = GridColumnFriendlyNames.Get(p.Name);
                sb.AppendLine($"{label}: {ScalarToDisplayString(p.Value)}");
            }
        }

        if (data.TryGetProperty("lines", out var lines) && lines.ValueKind == JsonValueKind.Array && lines.GetArrayLength() > 0)
        {
            sb.AppendLine();
            sb.AppendLine("LINE ITEMS");
            sb.AppendLine(new string('-', 48));
            var first = lines[0];
            // A non-object first item sends the whole array to the outline form.
            if (first.ValueKind != JsonValueKind.Object)
            {
                sb.AppendLine(FormatElementReadable(lines));
            }
            else
            {
                // Columns come from the first row only: keys appearing only in later rows are not
                // shown, and a row lacking a column gets an empty cell.
                var colOrder = first.EnumerateObject().Select(p => p.Name).ToList();
                sb.AppendLine(string.Join("  |  ", colOrder.Select(GridColumnFriendlyNames.Get)));
                foreach (var row in lines.EnumerateArray())
                {
                    var cells = colOrder.Select(c => row.TryGetProperty(c, out var v) ? ScalarToDisplayString(v) : "").ToArray();
                    sb.AppendLine(string.Join("  |  ", cells));
                }
            }
        }

        return sb.ToString().TrimEnd();
    }

    private static string FormatScalar(JsonElement el) => ScalarToDisplayString(el);

    private static string SplitCamel(string name)
    {
        if (string.IsNullOrEmpty(name))
            return name;
        var sb = new StringBuilder();
        // A space goes before each capital not already after a space, so "GSTNo" becomes "G S T
        // No".
        sb.Append(name[0]);
        for (var i = 1; i < name.Length; i++)
        {
            if (char.IsUpper(name[i]) && name[i - 1] != ' ')
                sb.Append(' ');
            sb.Append(name[i]);
        }

        return sb.ToString();
    }
}
