/*
 * Converts the stored GST calculation mode between text and the GstCalculationMode enum, and
 * computes one line's taxable amount, tax split and total. Parse maps null, empty or unknown text
 * to Inclusive, so ToApiValue(Parse(x)) always yields one of three canonical strings.
 * CalculateLine starts from the gross before discount and lets the mode decide whether GST is
 * added on top (Exclusive) or taken out of the gross (Inclusive). CalculateFromTaxable always adds
 * GST to an existing base, and CalculateFromInclusiveNet always takes GST out of a net and rounds
 * to four decimals. In every calculator, disabled GST or a CGST+SGST sum of 0.000001 or less means
 * no tax and a total equal to the input.
 */
using System;

namespace PelleVo.UI.Helpers;

/// <summary>GST calculation mode stored on Company Settings (Billing section).</summary>
public static class GstCalculationHelper
{
    public const string SettingKey = "BillingGstCalculationMode";

    public const string DefaultMode = "Inclusive";

    /// <summary>
    /// Matching ignores case and accepts both "WithoutGst" and "Without GST"; anything else,
    /// including null, falls through to Inclusive.
    /// </summary>
    public static GstCalculationMode Parse(string? value)
    {
        if (string.Equals(value, "Exclusive", StringComparison.OrdinalIgnoreCase))
            return GstCalculationMode.Exclusive;
        if (string.Equals(value, "WithoutGst", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "Without GST", StringComparison.OrdinalIgnoreCase))
            return GstCalculationMode.WithoutGst;
        return GstCalculationMode.Inclusive;
    }

    public static string ToApiValue(GstCalculationMode mode) =>
        mode switch
        {
            GstCalculationMode.Exclusive => "Exclusive",
            GstCalculationMode.WithoutGst => "WithoutGst",
            _ => DefaultMode,
        };

    /// <summary>
    /// GST applies only when it is enabled and the mode is not WithoutGst; an unrecognised mode
    /// string counts as Inclusive and so applies.
    /// </summary>
    public static bool Applies(bool gstEnabled, string? gstCalculationMode) =>
        gstEnabled && Parse(gstCalculationMode) != GstCalculationMode.WithoutGst;

    public static bool Applies(bool gstEnabled, GstCalculationMode gstCalculationMode) =>
        gstEnabled && gstCalculationMode != GstCalculationMode.WithoutGst;

    /// <summary>
    /// Only one tax form is filled per result: either Cgst and Sgst, or Igst alone. The unused
    /// amounts stay zero.
    /// </summary>
    public readonly struct LineResult
    {
        public decimal Taxable { get; init; }
        public decimal Cgst { get; init; }
        public decimal Sgst { get; init; }
        public decimal Igst { get; init; }
        public decimal LineTotal { get; init; }
    }

    /// <summary>
    /// <paramref name="lineGross"/>: Qty × Rate before line discount.
    /// <paramref name="useIgstAmounts"/>: when true and not WithoutGst, IGST column uses CGST+SGST % (taxable base).
    /// </summary>
    public static LineResult CalculateLine(
        decimal lineGross,
        decimal cgstPercent,
        decimal sgstPercent,
        decimal igstPercent,
        GstCalculationMode mode,
        bool gstEnabled,
        bool useIgstAmounts = false)
    {
        // Negative input is clamped to zero rather than rejected, so no calculator returns
        // negative amounts.
        if (lineGross < 0) lineGross = 0;
        if (!gstEnabled || mode == GstCalculationMode.WithoutGst)
        {
            return new LineResult { Taxable = lineGross, LineTotal = lineGross };
        }

        var totalGstPercent = cgstPercent + sgstPercent;
        // The tolerance treats a zero, negative or tiny CGST+SGST sum as untaxed. It also ensures
        // the inclusive divisor below stays above 100.
        if (totalGstPercent <= 0.000001m)
            return new LineResult { Taxable = lineGross, LineTotal = lineGross };

        decimal taxable, cgstAmt, sgstAmt;
        if (mode == GstCalculationMode.Exclusive)
        {
            taxable = lineGross;
            if (useIgstAmounts)
            {
                // IGST takes the combined CGST+SGST rate, e.g. taxable 1000 at 9 + 9 gives Igst
                // 180 and LineTotal 1180.
                var igstAmt = taxable * totalGstPercent / 100m;
                return new LineResult { Taxable = taxable, Igst = igstAmt, LineTotal = taxable + igstAmt };
            }

            // Exclusive example: gross 1000 at 9% + 9% gives Cgst 90, Sgst 90 and LineTotal 1180.
            cgstAmt = taxable * cgstPercent / 100m;
            sgstAmt = taxable * sgstPercent / 100m;
            return new LineResult
            {
                Taxable = taxable,
                Cgst = cgstAmt,
                Sgst = sgstAmt,
                LineTotal = taxable + cgstAmt + sgstAmt,
            };
        }

        // Inclusive: derive taxable from gross
        taxable = (lineGross * 100m) / (100m + totalGstPercent);
        // Inclusive example: gross 1180 at 18% combined gives taxable 1180 × 100 / 118 = 1000, and
        // the total stays the gross. Amounts here are not rounded, so 100 at 18% gives a taxable
        // value of 84.7457627…
        if (useIgstAmounts)
        {
            var igstAmt = taxable * totalGstPercent / 100m;
            return new LineResult { Taxable = taxable, Igst = igstAmt, LineTotal = lineGross };
        }

        cgstAmt = taxable * cgstPercent / 100m;
        sgstAmt = taxable * sgstPercent / 100m;
        return new LineResult
        {
            Taxable = taxable,
            Cgst = cgstAmt,
            Sgst = sgstAmt,
            LineTotal = lineGross,
        };
    }

    /// <summary>
    /// Totals from a stored taxable (post line-discount) amount — preview line table / grid TAX BASE.
    /// </summary>
    public static LineResult CalculateFromTaxable(
        decimal taxable,
        decimal cgstPercent,
        decimal sgstPercent,
        GstCalculationMode mode,
        bool gstEnabled,
        bool useIgstAmounts = false)
    {
        if (taxable < 0) taxable = 0;
        if (!gstEnabled || mode == GstCalculationMode.WithoutGst)
            return new LineResult { Taxable = taxable, LineTotal = taxable };

        // Unlike CalculateLine, no inclusive branch exists here: when GST applies, the mode only
        // matters for the WithoutGst check, and tax is always added to the given base.
        var totalGstPercent = cgstPercent + sgstPercent;
        if (totalGstPercent <= 0.000001m)
            return new LineResult { Taxable = taxable, LineTotal = taxable };

        if (useIgstAmounts)
        {
            var igstAmt = taxable * totalGstPercent / 100m;
            return new LineResult { Taxable = taxable, Igst = igstAmt, LineTotal = taxable + igstAmt };
        }

        var cgstAmt = taxable * cgstPercent / 100m;
        var sgstAmt = taxable * sgstPercent / 100m;
        return new LineResult
        {
            Taxable = taxable,
            Cgst = cgstAmt,
            Sgst = sgstAmt,
            LineTotal = taxable + cgstAmt + sgstAmt,
        };
    }

    /// <summary>
    /// Net paid column = taxable + GST. CGST+SGST percents → split amounts summing to net.
    /// </summary>
    public static LineResult CalculateFromInclusiveNet(
        decimal inclusiveNet,
        decimal cgstPercent,
        decimal sgstPercent,
        bool gstEnabled,
        bool useIgstAmounts = false)
    {
        if (inclusiveNet < 0) inclusiveNet = 0;
        // The input is rounded to four places first, so the returned LineTotal matches the value
        // that the split below was computed from.
        inclusiveNet = decimal.Round(inclusiveNet, 4, MidpointRounding.AwayFromZero);

        // This method takes no mode, so only the enabled flag can switch tax off.
        if (!gstEnabled)
            return new LineResult { Taxable = inclusiveNet, LineTotal = inclusiveNet };

        var totalGstPercent = cgstPercent + sgstPercent;
        if (totalGstPercent <= 0.000001m)
            return new LineResult { Taxable = inclusiveNet, LineTotal = inclusiveNet };

        var taxable = decimal.Round(
            inclusiveNet * 100m / (100m + totalGstPercent),
            4,
            MidpointRounding.AwayFromZero);
        // GST is the rounded remainder of the net, so taxable plus GST equals the net exactly;
        // e.g. 100 at 9 + 9 gives 84.7458 and 15.2542.
        var totalGstAmt = decimal.Round(inclusiveNet - taxable, 4, MidpointRounding.AwayFromZero);

        if (useIgstAmounts)
        {
            return new LineResult
            {
                Taxable = taxable,
                Igst = totalGstAmt,
                LineTotal = inclusiveNet,
            };
        }

        // The denominator equals totalGstPercent, which the earlier guard keeps above zero, so
        // this division cannot fail.
        var denom = cgstPercent + sgstPercent;
        var cgst = decimal.Round(totalGstAmt * (cgstPercent / denom), 4, MidpointRounding.AwayFromZero);
        // SGST takes the remainder rather than its own rate, so the two parts add up to
        // totalGstAmt despite rounding. For example, 15.2542 at 6 + 12 splits into 5.0847 and
        // 10.1695.
        var sgst = decimal.Round(totalGstAmt - cgst, 4, MidpointRounding.AwayFromZero);
        return new LineResult
        {
            Taxable = taxable,
            Cgst = cgst,
            Sgst = sgst,
            LineTotal = inclusiveNet,
        };
    }
}
