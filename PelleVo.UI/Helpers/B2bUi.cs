/*
 * Reads loosely typed API JSON and DataGridView rows into strings, numbers and booleans, trying
 * each candidate key in turn (usually camelCase, then PascalCase) and falling back to empty, zero
 * or a caller default when nothing matches. FormatOrderHeader builds a multi-line order summary
 * from these readers, and HideColumns hides grid columns by name. The two classes at the end hold
 * only data: sticker layout settings and the content of one sticker.
 */
using System;
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using ZXing;
using ZXing.Common;
using ZXing.Rendering;

namespace PelleVo.UI.Helpers;

internal static class B2bUi
{
    /// <summary>
    /// The first key that exists decides the result, so a key present with a JSON null returns ""
    /// without checking later keys. Numbers keep their raw JSON text, so 12.50 stays "12.50".
    /// Objects and arrays come back as raw JSON.
    /// </summary>
    public static string GetStr(JsonElement el, params string[] keys)
    {
        if (el.ValueKind != JsonValueKind.Object) return "";
        foreach (var k in keys)
        {
            if (!el.TryGetProperty(k, out var p)) continue;
            return p.ValueKind switch
            {
                JsonValueKind.String => p.GetString()?.Trim() ?? "",
                JsonValueKind.Number => p.GetRawText(),
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                JsonValueKind.Null => "",
                _ => p.GetRawText()
            };
        }

        return "";
    }

    public static bool GetBool(JsonElement el, bool fallback, params string[] keys)
    {
        if (el.ValueKind != JsonValueKind.Object) return fallback;
        foreach (var k in keys)
        {
            if (!el.TryGetProperty(k, out var p)) continue;
            // A number counts as true only if it is a nonzero integer, so 1.5 fails TryGetInt64
            // and gives false.
            if (p.ValueKind == JsonValueKind.True) return true;
            if (p.ValueKind == JsonValueKind.False) return false;
            if (p.ValueKind == JsonValueKind.Number)
                return p.TryGetInt64(out var n) && n != 0;

            var s = p.GetString()?.Trim();
            // An unrecognised string such as "yes" moves on to the next key, and ends at the
            // fallback if no key matches.
            if (s is "1" or "true" or "True") return true;
            if (s is "0" or "false" or "False") return false;
        }

        return fallback;
    }

    public static int GetInt(JsonElement el, params string[] keys)
    {
        if (el.ValueKind != JsonValueKind.Object) return 0;
        foreach (var k in keys)
        {
            if (!el.TryGetProperty(k, out var p)) continue;
            // A null value stops the search at this key, so later keys are not tried.
            if (p.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null) return 0;
            // A fractional or out-of-range number such as 2.5 matches neither test here and falls
            // through to the next key.
            if (p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var i)) return i;
            if (p.ValueKind == JsonValueKind.String && int.TryParse(p.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var si))
                return si;
        }

        return 0;
    }

    public static decimal GetDecimal(JsonElement el, params string[] keys)
    {
        if (el.ValueKind != JsonValueKind.Object) return 0m;
        foreach (var k in keys)
        {
            if (!el.TryGetProperty(k, out var p)) continue;
            if (p.ValueKind == JsonValueKind.Number && p.TryGetDecimal(out var d))
                return d;
            // Strings are parsed with the invariant culture and allow thousands separators, so
            // "1,234.50" gives 1234.50.
            if (decimal.TryParse(p.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var sd))
                return sd;
        }

        return 0m;
    }

    /// <summary>
    /// Returns the value of the first key that names an existing column, DBNull included, and null
    /// when no column matches.
    /// </summary>
    public static object? Cell(DataRowView drv, params string[] keys)
    {
        foreach (var k in keys)
        {
            if (drv.Row.Table.Columns.Contains(k))
                return drv[k];
        }

        return null;
    }

    public static string CellStr(DataRowView drv, params string[] keys)
    {
        var v = Cell(drv, keys);
        // Null and DBNull both become "", so callers can test with IsNullOrWhiteSpace.
        return Convert.ToString(v, CultureInfo.InvariantCulture)?.Trim() ?? "";
    }

    public static int ToInt(object? o)
    {
        if (o is null or DBNull) return 0;
        if (o is int i) return i;
        // A long is narrowed with a plain cast.
        if (o is long l) return (int)l;
        var s = Convert.ToString(o, CultureInfo.InvariantCulture)?.Trim() ?? "";
        if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var si)) return si;
        // Decimal text is truncated toward zero, so "12.7" gives 12 and "-3.9" gives -3.
        return decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? (int)d : 0;
    }

    public static bool ToBool(object? o)
    {
        if (o is null or DBNull) return false;
        if (o is bool b) return b;
        var s = Convert.ToString(o, CultureInfo.InvariantCulture)?.Trim();
        // Only these four spellings count as true. Other text such as "yes" or "Y" gives false.
        return s is "1" or "true" or "True" or "TRUE";
    }

    /// <summary>
    /// Formatting follows the current UI culture with two decimals, so 1234.5 shows as "1,234.50"
    /// under en-US.
    /// </summary>
    public static string Money(decimal v) => v.ToString("N2", CultureInfo.CurrentCulture);

    /// <summary>Order detail summary; hides customer lines when <paramref name="showCustomer"/> is false.</summary>
    public static string FormatOrderHeader(JsonElement order, bool showCustomer)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Order: " + GetStr(order, "orderNumber", "OrderNumber"));
        if (showCustomer)
        {
            sb.AppendLine(
                "Customer: " + GetStr(order, "customerName", "CustomerName") +
                "  |  Mobile: " + GetStr(order, "customerMobile", "CustomerMobile") +
                "  |  Email: " + GetStr(order, "customerEmail", "CustomerEmail"));
        }

        var name = GetStr(order, "statusName", "StatusName");
        var code = GetStr(order, "statusCode", "StatusCode");
        // Shows "name (code)" when both are present, or just the code when the name is blank.
        sb.AppendLine("Status: " + (string.IsNullOrWhiteSpace(name) ? code : $"{name} ({code})"));
        sb.AppendLine("SubTotal: " + Money(GetDecimal(order, "subTotal", "SubTotal")) +
                      "   Tax: " + Money(GetDecimal(order, "taxAmount", "TaxAmount")) +
                      "   GrandTotal: " + Money(GetDecimal(order, "grandTotal", "GrandTotal")));
        // The raw date string from the API is passed on for display formatting.
        sb.AppendLine("Created: " + JsonDisplayHelper.FormatApiDateStringForUi(GetStr(order, "createdAtUtc", "CreatedAtUtc")) +
                      "  Source: " + GetStr(order, "source", "Source"));
        // Notes and invoice lines are added only when they have text, so the header has fewer
        // lines for new orders.
        var notes = GetStr(order, "notes", "Notes");
        if (!string.IsNullOrWhiteSpace(notes))
            sb.AppendLine("Notes: " + notes);
        var invNo = GetStr(order, "invoiceNumber", "InvoiceNumber");
        if (!string.IsNullOrWhiteSpace(invNo))
            sb.AppendLine("Invoice: " + invNo);
        return sb.ToString();
    }

    /// <summary>
    /// Does nothing for a null or disposed grid or an empty name list. It only hides columns and
    /// never shows any again.
    /// </summary>
    public static void HideColumns(DataGridView? grid, params string[] names)
    {
        if (grid is null || grid.IsDisposed || names is null || names.Length == 0)
            return;
        foreach (DataGridViewColumn col in grid.Columns)
        {
            var colName = col.Name;
            var dataProp = col.DataPropertyName;
            foreach (var n in names)
            {
                if (string.IsNullOrEmpty(n)) continue;
                if (string.Equals(colName, n, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(dataProp, n, StringComparison.OrdinalIgnoreCase))
                {
                    col.Visible = false;
                    break;
                }
            }
        }
    }
}

/// <summary>
/// Sticker layout settings. By default there are 3 labels per row, each 34 × 25 mm, and the Cm
/// properties are derived from the mm values (34 mm gives 3.4 cm).
/// </summary>
public sealed class BarcodeStickerLayout
{
    public int LabelsPerRow { get; set; } = 3;
    public double WidthMm { get; set; } = 34;
    public double HeightMm { get; set; } = 25;
    public double BarcodeHeightPercent { get; set; } = 22;

    public bool ShowShopName { get; set; } = true;
    public bool ShowProductName { get; set; } = true;
    public bool ShowUnit { get; set; } = true;
    public bool ShowBarcode { get; set; } = true;
    public bool ShowBarcodeText { get; set; } = true;
    public bool ShowItemCode { get; set; }
    public bool ShowBatchNumber { get; set; }
    public bool ShowMrp { get; set; } = true;
    public bool ShowSellingPrice { get; set; } = true;
    public bool ShowPackedDate { get; set; } = true;
    public bool ShowExpiryDate { get; set; } = true;
    public bool ShowHsn { get; set; }
    /// <summary>
    /// Off by default. Its name says whether the unit is added to the scanned code.
    /// </summary>
    public bool IncludeUnitInScanCode { get; set; }

    public float FontShopPt { get; set; } = 6f;
    public float FontProductPt { get; set; } = 5f;
    public float FontPricePt { get; set; } = 4f;
    public float FontDatePt { get; set; } = 4f;
    public float FontHriPt { get; set; } = 3.5f;
    public float FontItemCodePt { get; set; } = 4f;
    public bool BoldShop { get; set; } = true;
    public bool BoldProduct { get; set; } = true;
    public bool BoldPrice { get; set; } = true;
    public bool BoldDate { get; set; } = true;

    public double WidthCm => WidthMm / 10.0;
    public double HeightCm => HeightMm / 10.0;
}

/// <summary>
/// Content for one sticker. PackedDate and ExpiryDate are DateTime.MinValue unless set.
/// </summary>
public sealed class BarcodeStickerPayload
{
    public string ShopName { get; set; } = "";
    public string ProductName { get; set; } = "";
    public string UnitValue { get; set; } = "";
    public string MeasureUnitCode { get; set; } = "";
    public string BarcodeId { get; set; } = "";
    public string ItemCode { get; set; } = "";
    public string BatchNumber { get; set; } = "";
    public string HsnCode { get; set; } = "";
    public decimal MRP { get; set; }
    public decimal SellingPrice { get; set; }
    public DateTime PackedDate { get; set; }
    public DateTime ExpiryDate { get; set; }
}
