using System.Globalization;
using System.Text.Json;
using PelleVo.UI.Helpers;

namespace PelleVo.UI.Forms;

/// <summary>
/// Readers for the bill-charge rows (rates, invoices, report lines): names match in any case,
/// numbers may come as JSON numbers or text, dates as ISO text; a missing value reads as empty or 0.
/// </summary>
internal static class BillChargeJson
{
    public static string Text(JsonElement row, string name) =>
        row.ValueKind == JsonValueKind.Object && row.TryGetPropertyInsensitive(name, out var v) && v.ValueKind != JsonValueKind.Null
            ? (v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.ToString())
            : "";

    public static int Int(JsonElement row, string name) =>
        int.TryParse(Text(row, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;

    public static decimal Money(JsonElement row, string name) =>
        decimal.TryParse(Text(row, name), NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : 0m;

    public static string MoneyText(decimal amount) => amount.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>"2024-05-01" (or any parsable date) as "01-05-2024"; other text is shown as it is.</summary>
    public static string DateText(string raw) =>
        DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture)
            : raw;
}
