/*
 * Collapses invoice line rows that share a positive ComboPackId into one summary row per combo,
 * and leaves every other row where it was. Collapse walks the array once and reserves an output
 * slot at the first row of each combo id. After the walk, it fills each slot with the object
 * BuildCombo builds from that combo's rows. BuildCombo reads each part through the lenient ReadDec
 * and ReadStr readers, which try several property spellings. It takes the set count from LineSets,
 * sums rates, discounts, taxable values and tax amounts, and gets the percentages from SumPartGst
 * and SharedRate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelleVo.UI.Helpers;

public static class InvoiceComboDisplayHelper
{
    public static JsonElement Collapse(JsonElement lines)
    {
        // Objects, nulls and other non-array values come back unchanged, so callers can pass
        // through whatever they received.
        if (lines.ValueKind != JsonValueKind.Array)
            return lines;

        // Output in input order; a null entry is a placeholder for a combo group that is filled
        // after the loop.
        var arr = new List<JsonNode?>();
        var groups = new Dictionary<long, List<JsonElement>>();
        var groupSlot = new Dictionary<long, int>();

        foreach (var row in lines.EnumerateArray())
        {
            if (row.ValueKind != JsonValueKind.Object)
            {
                // Non-object rows are copied by reparsing their raw text; a JSON null parses to a
                // null node and is dropped when the result is built.
                arr.Add(JsonNode.Parse(row.GetRawText()));
                continue;
            }

            var comboId = ReadLong(row, "ComboPackId", "comboPackId");
            // ReadLong gives 0 for a missing, unparseable or non-positive id, so such rows stay
            // plain lines.
            if (comboId <= 0)
            {
                arr.Add(JsonNode.Parse(row.GetRawText()));
                continue;
            }

            if (!groups.TryGetValue(comboId, out var parts))
            {
                parts = new List<JsonElement>();
                groups[comboId] = parts;
                // The slot is where the combo's first part appeared, so rows [A(combo 7), B,
                // C(combo 7)] become [combo 7, B].
                groupSlot[comboId] = arr.Count;
                arr.Add(null);
            }

            parts.Add(row);
        }

        foreach (var (comboId, parts) in groups)
        {
            var slot = groupSlot[comboId];
            arr[slot] = BuildCombo(comboId, parts);
        }

        var result = new JsonArray();
        foreach (var n in arr)
        {
            // Every reserved slot has been filled by now, so only null nodes from reparsed JSON
            // null rows are skipped.
            if (n != null) result.Add(n);
        }

        return JsonSerializer.SerializeToElement(result);
    }

    private static JsonObject BuildCombo(long comboId, List<JsonElement> parts)
    {
        // maxSets is the largest set count over the parts, e.g. qty 6 with base 2 and qty 3 with
        // base 1 both give 3.
        var maxSets = 0m;
        foreach (var row in parts)
        {
            var sets = LineSets(row);
            if (sets > maxSets) maxSets = sets;
        }

        // When no part has a usable base quantity, the combo counts as one set.
        if (maxSets <= 0m) maxSets = 1m;

        var partInfo = new List<Part>();
        foreach (var row in parts)
        {
            var qty = ReadDec(row, "Qty", "Quantity", "qty");
            var baseQty = ReadDec(row, "ComboBaseQty", "comboBaseQty");
            var rate = ReadDec(row, "UnitRate", "Rate", "SellingPrice", "SpecialPrice", "Price", "UnitPrice");
            var mrp = ReadDec(row, "Mrp", "MRP", "MaximumRetailPrice");
            // A missing or zero MRP falls back to the rate.
            if (mrp <= 0m) mrp = rate;
            var taxable = ReadDec(row, "TaxableAmount", "Taxable", "TaxableValue");
            var lineTotal = ReadDec(row, "LineTotal", "Total", "Amount");
            var discount = ReadDec(row, "DiscountAmount", "Discount");
            var sgst = ReadDec(row, "SgstPercent", "SGSTPercent");
            var cgst = ReadDec(row, "CgstPercent", "CGSTPercent");
            var igst = ReadDec(row, "IgstPercent", "IGSTPercent");
            // A missing taxable value is rebuilt as qty × rate − discount and floored at zero,
            // e.g. 2 × 50 − 10 = 90.
            if (taxable <= 0.0001m)
                taxable = System.Math.Max(0m, (qty * rate) - discount);

            partInfo.Add(new Part(qty, baseQty, rate, mrp, lineTotal, discount,
                sgst, cgst, igst, taxable));
        }

        // qtyMode holds only when every part has a positive base quantity, meaning base × rate
        // already prices one set.
        var qtyMode = true;
        foreach (var p in partInfo)
        {
            if (p.Base <= 0.0001m)
                qtyMode = false;
        }

        decimal sumQtyRate = 0, sumMrp = 0, sumDisc = 0, sumTaxable = 0, sumLine = 0;
        decimal sgAmt = 0, cgAmt = 0, igAmt = 0;

        foreach (var p in partInfo)
        {
            // With bases 2 and 1 at rates 10 and 30, lineRate sums to 50 per set; without a base,
            // the part's full qty is used.
            var lineRate = p.Base > 0.0001m ? p.Base * p.Rate : p.Qty * p.Rate;
            sumQtyRate += lineRate;
            sumMrp += p.Base > 0.0001m ? p.Base * p.Mrp : p.Qty * p.Mrp;
            sumDisc += p.Discount;
            sumTaxable += p.Taxable;
            // A line without its own total contributes its taxable value instead.
            sumLine += p.LineTotal > 0.0001m ? p.LineTotal : p.Taxable;
            // Tax amounts come from each part's taxable value and percent, e.g. 1000 at 9% adds
            // 90.
            sgAmt += p.Taxable * (p.Sgst / 100m);
            cgAmt += p.Taxable * (p.Cgst / 100m);
            igAmt += p.Taxable * (p.Igst / 100m);
        }

        // Outside qtyMode, the whole-line sum is spread over the sets: qty 6 at 10 plus qty 3 at
        // 20 is 120, and over 3 sets gives 40.
        var unitRate = qtyMode ? sumQtyRate : sumQtyRate / maxSets;
        var unitMrp = qtyMode ? sumMrp : sumMrp / maxSets;
        if (unitMrp <= 0m) unitMrp = unitRate;

        var (sgstPct, cgstPct, igstPct) = SumPartGst(partInfo);

        // The first part with a non-empty ComboName supplies the name; otherwise the default
        // stays.
        var name = "Combo pack";
        foreach (var row in parts)
        {
            var candidate = ReadStr(row, "ComboName", "comboName");
            if (candidate.Length > 0)
            {
                name = candidate;
                break;
            }
        }

        // The combo row has no product or HSN code of its own and its Qty is the set count; the
        // Shared* percents are non-zero only when all parts carry the same rate.
        return new JsonObject
        {
            ["ItemCode"] = "COMBO-" + comboId.ToString(CultureInfo.InvariantCulture),
            ["Description"] = name,
            ["ProductName"] = name,
            ["HsnCode"] = "",
            ["Qty"] = maxSets,
            ["UnitRate"] = Round4(unitRate),
            ["Mrp"] = Round4(unitMrp),
            ["Discount"] = Round4(sumDisc),
            ["TaxableAmount"] = Round4(sumTaxable),
            ["LineTotal"] = Round4(sumLine),
            ["SgstPercent"] = sgstPct,
            ["CgstPercent"] = cgstPct,
            ["IgstPercent"] = igstPct,
            ["SgstAmount"] = Round4(sgAmt),
            ["CgstAmount"] = Round4(cgAmt),
            ["IgstAmount"] = Round4(igAmt),
            ["SharedSgstPercent"] = SharedRate(partInfo.ConvertAll(p => p.Sgst)),
            ["SharedCgstPercent"] = SharedRate(partInfo.ConvertAll(p => p.Cgst)),
            ["SharedIgstPercent"] = SharedRate(partInfo.ConvertAll(p => p.Igst)),
            ["ComboPackId"] = comboId,
            ["FinishedProductId"] = 0,
            ["ProductId"] = 0,
        };
    }

    /// <summary>
    /// Averages the parts' percentages weighted by taxable value (plain average when there is none);
    /// IGST falls back to SGST + CGST per part and again for the total when it is still zero.
    /// </summary>
    private static (decimal sgst, decimal cgst, decimal igst)
        SumPartGst(List<Part> parts)
    {
        // Example: taxable 300 at SGST 9 and 100 at SGST 2.5 give (2700 + 250) / 400 = 7.375.
        decimal s = 0, c = 0, i = 0, total = 0;
        foreach (var p in parts)
            total += p.Taxable;
        foreach (var p in parts)
        {
            var w = total > 0m ? p.Taxable : 1m;
            s += w * p.Sgst;
            c += w * p.Cgst;
            i += w * (p.Igst > 0m ? p.Igst : p.Sgst + p.Cgst);
        }

        // With no taxable value, each weight is 1, so dividing by the part count gives a plain
        // average; an empty list skips division and yields zeros.
        var div = total > 0m ? total : parts.Count;
        if (div > 0m)
        {
            s /= div;
            c /= div;
            i /= div;
        }

        if (i <= 0m)
            i = s + c;
        return (s, c, i);
    }

    /// <summary>
    /// Returns the first value when every value is within 0.001 of it, and 0 when any differs or
    /// the list is empty.
    /// </summary>
    private static decimal SharedRate(List<decimal> values)
    {
        if (values.Count == 0)
            return 0m;
        var first = values[0];
        foreach (var v in values)
        {
            if (System.Math.Abs(v - first) > 0.001m)
                return 0m;
        }

        return first;
    }

    /// <summary>
    /// Number of sets a part line represents, as qty / ComboBaseQty, or 0 when either is missing or
    /// not positive.
    /// </summary>
    private static decimal LineSets(JsonElement row)
    {
        var qty = ReadDec(row, "Qty", "Quantity", "qty");
        var baseQty = ReadDec(row, "ComboBaseQty", "comboBaseQty");
        if (baseQty > 0.0001m && qty > 0m)
        {
            var sets = qty / baseQty;
            var nearest = System.Math.Round(sets, 0, MidpointRounding.AwayFromZero);
            // A ratio within 0.05 of a whole number snaps to it, e.g. 5.98 becomes 6, and 0.02
            // snaps to 0 and is then raised to 1; 2.5 stays 2.5.
            if (System.Math.Abs(sets - nearest) < 0.05m)
                return System.Math.Max(nearest, 1m);
            return sets;
        }

        return 0m;
    }

    private static decimal Round4(decimal n) =>
        System.Math.Round(n, 4, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Names are tried in order; a property whose value is neither a number nor a numeric string
    /// (read with the invariant culture) is skipped in favour of the next name.
    /// </summary>
    private static decimal ReadDec(JsonElement obj, params string[] names)
    {
        if (obj.ValueKind != JsonValueKind.Object)
            return 0m;
        foreach (var n in names)
        {
            if (!obj.TryGetProperty(n, out var el))
                continue;
            if (el.ValueKind == JsonValueKind.Number && el.TryGetDecimal(out var d))
                return d;
            if (el.ValueKind == JsonValueKind.String &&
                decimal.TryParse(el.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out d))
                return d;
        }

        return 0m;
    }

    private static long ReadLong(JsonElement obj, params string[] names)
    {
        var d = ReadDec(obj, names);
        // Fractions are truncated, e.g. 7.9 gives 7; zero or negative gives 0.
        return d > 0m ? (long)d : 0L;
    }

    private static string ReadStr(JsonElement obj, params string[] names)
    {
        if (obj.ValueKind != JsonValueKind.Object)
            return "";
        foreach (var n in names)
        {
            if (!obj.TryGetProperty(n, out var el))
                continue;
            // A string property is returned trimmed, even when empty, so later names are not
            // tried.
            if (el.ValueKind == JsonValueKind.String)
                return (el.GetString() ?? "").Trim();
            // Other kinds use their text form, skipping empty values and a literal null.
            var raw = (el.ToString() ?? "").Trim();
            if (raw.Length > 0 && !string.Equals(raw, "null", StringComparison.OrdinalIgnoreCase))
                return raw;
        }

        return "";
    }

    /// <summary>
    /// Base holds the part's ComboBaseQty; every value defaults to 0 when its property is absent.
    /// </summary>
    private readonly record struct Part(
        decimal Qty,
        decimal Base,
        decimal Rate,
        decimal Mrp,
        decimal LineTotal,
        decimal Discount,
        decimal Sgst,
        decimal Cgst,
        decimal Igst,
        decimal Taxable);
}
