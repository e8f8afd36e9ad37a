/*
 * Converts between weight and volume units and prices bill lines for products sold by measure,
 * where stock is held in a stock unit. Loose unit and mode strings are first normalized to codes
 * such as GM, KG, ML, L and PCS, and to the modes WEIGHT, VOLUME or COUNT. The mode then limits
 * the allowed units and picks the defaults. ConvertMeasureQty scales through the ToBase factors,
 * and ResolveBillMeasure uses it twice: once for the stock-unit quantity and once to price the
 * line in the sell unit. ResolveBillMeasureFromStockQty works from a stock balance instead.
 */
namespace PelleVo.UI.Helpers;

/// <summary>Bill / stock / detail UI for weight and volume products (qty in base unit).</summary>
public static class MeasureStockUiHelper
{
    /// <summary>
    /// Factor from each unit to grams or millilitres, and the ratio of two factors gives a
    /// conversion. Lookup ignores case. PCS has no entry, so counted units only convert to
    /// themselves.
    /// </summary>
    private static readonly Dictionary<string, decimal> ToBase = new(StringComparer.OrdinalIgnoreCase)
    {
        ["GM"] = 1m,
        ["G"] = 1m,
        ["KG"] = 1000m,
        ["ML"] = 1m,
        ["L"] = 1000m,
        ["LTR"] = 1000m
    };

    /// <summary>
    /// Qty is in the stock unit and UnitRate is the price per one stock unit. MeasureQty and
    /// MeasureUom keep the quantity and unit the line was entered in.
    /// </summary>
    public sealed record ResolvedMeasure(decimal Qty, decimal UnitRate, decimal MeasureQty, string MeasureUom);

    public static string NormalizeUomCode(string? uom)
    {
        // Null becomes "", and unknown codes pass through trimmed and upper-cased, e.g. " box "
        // gives "BOX".
        var u = (uom ?? "").Trim().ToUpperInvariant();
        return u switch
        {
            "G" or "GRAM" or "GRAMS" => "GM",
            "KGS" or "KILOGRAM" or "KILOGRAMS" => "KG",
            "MILLILITRE" or "MILLILITER" or "MILLILITRES" or "MILLILITERS" => "ML",
            "LITRE" or "LITER" or "LTR" or "LITRES" or "LITERS" => "L",
            "PIECE" or "NOS" or "PIECES" or "PC" or "NO" => "PCS",
            _ => u
        };
    }

    public static string NormalizeMeasureMode(string? mode)
    {
        // Null, blank or unrecognized modes all fall into COUNT.
        var m = (mode ?? "").Trim().ToUpperInvariant();
        return m switch
        {
            "WEIGHT" or "GM" or "KG" or "MASS" => "WEIGHT",
            "VOLUME" or "LIQUID" or "ML" or "L" => "VOLUME",
            _ => "COUNT"
        };
    }

    public static bool IsMeasureMode(string? mode) =>
        NormalizeMeasureMode(mode) is "WEIGHT" or "VOLUME";

    public static string DefaultStockUom(string? mode)
    {
        var m = NormalizeMeasureMode(mode);
        return m switch
        {
            "WEIGHT" => "GM",
            "VOLUME" => "ML",
            _ => "PCS"
        };
    }

    public static string DefaultSellPriceUom(string? mode)
    {
        var m = NormalizeMeasureMode(mode);
        return m switch
        {
            "WEIGHT" => "KG",
            "VOLUME" => "L",
            _ => "PCS"
        };
    }

    public static string[] MeasureUnitOptions(string? mode)
    {
        var m = NormalizeMeasureMode(mode);
        return m switch
        {
            "WEIGHT" => ["GM", "KG"],
            "VOLUME" => ["ML", "L"],
            _ => ["PCS"]
        };
    }

    /// <summary>
    /// Default bill UoM for a measure product when stock UoM is GM/KG/ML/L.
    /// Sell price unit wins, else falls back to stock UoM.
    /// </summary>
    public static string ResolveDefaultMeasureUom(string? mode, string? sellPriceUom, string? defaultUom)
    {
        var m = NormalizeMeasureMode(mode);
        // Non-measure modes always give PCS. Example for WEIGHT: sell "kg" gives KG; sell "PCS"
        // with default "g" gives GM; with neither valid the result is GM.
        if (!IsMeasureMode(m))
            return "PCS";

        var allowed = MeasureUnitOptions(m);
        var sell = NormalizeUomCode(sellPriceUom);
        if (!string.IsNullOrEmpty(sell) &&
            allowed.Contains(sell, StringComparer.OrdinalIgnoreCase))
            return sell!;

        var stock = NormalizeUomCode(defaultUom);
        if (!string.IsNullOrEmpty(stock) &&
            allowed.Contains(stock, StringComparer.OrdinalIgnoreCase))
            return stock!;

        return DefaultStockUom(m);
    }

    public static string NormalizeSellUom(string? sellUom, string? mode)
    {
        var m = NormalizeMeasureMode(mode);
        if (m == "COUNT")
            return "PCS";
        var u = NormalizeUomCode(sellUom);
        // Example: a weight product with sell "litre" normalizes to L, which is not allowed for
        // weight, so KG is returned.
        var allowed = m == "WEIGHT" ? new[] { "GM", "KG" } : new[] { "ML", "L" };
        if (string.IsNullOrEmpty(u) || !allowed.Contains(u, StringComparer.OrdinalIgnoreCase))
            return DefaultSellPriceUom(m);
        return u!;
    }

    public static decimal? ConvertMeasureQty(decimal qty, string? fromUom, string? toUom)
    {
        var from = NormalizeUomCode(fromUom);
        var to = NormalizeUomCode(toUom);
        if (string.IsNullOrEmpty(from) || string.IsNullOrEmpty(to))
            return null;
        // Equal units return qty unchanged, including PCS to PCS. Any other pair needs both units
        // in ToBase and the same dimension, else null. So 800 GM to KG is 800 × 1 / 1000 = 0.8,
        // and GM to ML is null.
        if (from.Equals(to, StringComparison.OrdinalIgnoreCase))
            return qty;
        if (!ToBase.TryGetValue(from, out var fromF) || !ToBase.TryGetValue(to, out var toF) || toF == 0m)
            return null;
        var fromWeight = from is "GM" or "KG";
        var toWeight = to is "GM" or "KG";
        var fromVol = from is "ML" or "L";
        var toVol = to is "ML" or "L";
        if ((fromWeight && toWeight) || (fromVol && toVol))
            return qty * fromF / toF;
        return null;
    }

    public static decimal? LineAmountFromMeasure(decimal measureQty, string? measureUom, decimal price, string? pricedPerUom)
    {
        var deduct = ConvertMeasureQty(measureQty, measureUom, pricedPerUom);
        if (deduct is null)
            return null;
        // Example: 250 GM priced per KG converts to 0.25, and 0.25 × 200 = 50, rounded to four
        // places away from zero.
        return Math.Round(deduct.Value * price, 4, MidpointRounding.AwayFromZero);
    }

    public static ResolvedMeasure? ResolveBillMeasure(
        string? stockMeasureMode,
        string? defaultUom,
        string? sellPriceUom,
        decimal measureQty,
        string? measureUom,
        decimal pricePerSellUom)
    {
        var mode = NormalizeMeasureMode(stockMeasureMode);
        if (!IsMeasureMode(mode))
            return null;
        // A missing stock, sell or entered unit falls back to the mode defaults: stock GM or ML,
        // sell KG or L. The entered unit defaults to the stock unit.
        var stockUom = NormalizeUomCode(defaultUom);
        if (string.IsNullOrEmpty(stockUom))
            stockUom = DefaultStockUom(mode);
        var sell = NormalizeUomCode(sellPriceUom);
        if (string.IsNullOrEmpty(sell))
            sell = DefaultSellPriceUom(mode);
        var mUom = NormalizeUomCode(measureUom);
        if (string.IsNullOrEmpty(mUom))
            mUom = stockUom;

        // Zero or negative quantities and units that cannot convert give null, so callers get
        // either a complete result or nothing.
        if (measureQty <= 0m)
            return null;

        var baseQty = ConvertMeasureQty(measureQty, mUom, stockUom);
        if (baseQty is null || baseQty.Value <= 0m)
            return null;

        var lineTotal = LineAmountFromMeasure(measureQty, mUom, pricePerSellUom, sell);
        if (lineTotal is null)
            return null;

        // Example: 500 GM at 200 per KG with stock unit GM gives a base of 500 and a line total of
        // 100. The unit rate is 100 / 500 = 0.2 per gram, returned as (500, 0.2, 500, GM).
        var unitRate = baseQty.Value > 0m
            ? Math.Round(lineTotal.Value / baseQty.Value, 6, MidpointRounding.AwayFromZero)
            : 0m;

        return new ResolvedMeasure(
            Math.Round(baseQty.Value, 6, MidpointRounding.AwayFromZero),
            unitRate,
            measureQty,
            mUom);
    }

    /// <summary>Split stock balance into measure units for display (e.g. 800 GM → 0.8 KG).</summary>
    public static ResolvedMeasure? ResolveBillMeasureFromStockQty(
        string? stockMeasureMode,
        string? defaultUom,
        string? sellPriceUom,
        decimal stockQty,
        string? preferredMeasureUom,
        decimal pricePerSellUom)
    {
        var mode = NormalizeMeasureMode(stockMeasureMode);
        if (!IsMeasureMode(mode) || stockQty <= 0m)
            return null;
        var stockUom = NormalizeUomCode(defaultUom);
        if (string.IsNullOrEmpty(stockUom))
            stockUom = DefaultStockUom(mode);
        var preferred = NormalizeUomCode(preferredMeasureUom);
        if (string.IsNullOrEmpty(preferred))
            preferred = stockUom;

        // If the preferred unit cannot express the balance, e.g. ML for a weight product, the
        // balance stays in the stock unit. Example: 800 GM with preferred KG becomes 0.8 KG, which
        // ResolveBillMeasure turns back into Qty 800.
        var measureQty = ConvertMeasureQty(stockQty, stockUom, preferred);
        if (measureQty is null)
        {
            preferred = stockUom;
            measureQty = stockQty;
        }

        return ResolveBillMeasure(
            mode,
            stockUom,
            sellPriceUom,
            measureQty.Value,
            preferred,
            pricePerSellUom);
    }

    /// <summary>
    /// Uses invariant culture, up to four decimals and no grouping, so 0.8 gives "0.8" and
    /// 1234.56789 gives "1234.5679".
    /// </summary>
    public static string FormatDec(decimal value, string format = "0.####") =>
        value.ToString(format, System.Globalization.CultureInfo.InvariantCulture);
}
