/*
 * Keeps an IGST rate text box showing the sum of the CGST and SGST boxes. WireDerivedIgstReadOnly
 * locks IGST, recalculates on every edit of either source box, and fills it once straight away.
 * Each call adds another pair of handlers to the source boxes.
 */
using System.Globalization;
using System.Windows.Forms;

namespace PelleVo.UI.Helpers;

/// <summary>CGST/SGST/IGST rate cells: IGST is always derived (read-only) as CGST + SGST.</summary>
public static class GstPercentHelper
{
    public static decimal DeriveIgstPercent(decimal sgstPercent, decimal cgstPercent) =>
        sgstPercent + cgstPercent;

    public static void WireDerivedIgstReadOnly(TextBox sgst, TextBox cgst, TextBox igst)
    {
        igst.ReadOnly = true;
        sgst.TextChanged += (_, _) => RefreshDerivedIgst(sgst, cgst, igst);
        cgst.TextChanged += (_, _) => RefreshDerivedIgst(sgst, cgst, igst);
        RefreshDerivedIgst(sgst, cgst, igst);
    }

    public static void RefreshDerivedIgst(TextBox sgst, TextBox cgst, TextBox igst)
    {
        var derived = DeriveIgstPercent(ParsePercent(sgst.Text), ParsePercent(cgst.Text));
        // The format drops trailing zeros and keeps up to four decimals, e.g. 2.5 + 2.5 shows as
        // "5".
        igst.Text = derived.ToString("0.####", CultureInfo.InvariantCulture);
    }

    public static decimal ParsePercent(string? text)
    {
        var s = (text ?? "").Trim();
        if (s.Length == 0) return 0;
        // Invariant culture is tried before the current culture, so "9.5" always reads as 9.5.
        // Text that neither culture can read counts as 0.
        if (decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var d)) return d;
        if (decimal.TryParse(s, NumberStyles.Any, CultureInfo.CurrentCulture, out d)) return d;
        return 0;
    }
}
