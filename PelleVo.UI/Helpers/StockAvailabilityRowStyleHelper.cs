/*
 * Classifies a row's available stock against a low-stock limit and turns the result into a grid
 * row back color. It also builds a legend panel that shows those colors. Callers read AvailableQty
 * with TryGetAvailable and get the limit from ResolveLowLimit, which uses the row's value or else
 * a global fallback. They pass both to Classify, then map the level with BackColorFor. Both
 * readers parse through TryParseDecimal, so a comma or a dot is accepted as the decimal separator.
 */
using System.Data;
using System.Drawing;
using System.Windows.Forms;

namespace PelleVo.UI.Helpers;

/// <summary>Reusable stock availability row colors (Low: &lt;= alert limit, Empty: zero available).</summary>
public static class StockAvailabilityRowStyleHelper
{
    public const string ColUomEquiv = "__cb_uom_equiv";

    // DataGridView.DefaultCellStyle.BackColor uses Color.Empty = "use grid default".
    public static readonly Color EmptyBack = Color.FromArgb(255, 220, 220);
    public static readonly Color LowBack = Color.FromArgb(255, 244, 200);
    public static readonly Color OkBack = Color.Empty;

    public enum AvailabilityLevel
    {
        Ok,
        Low,
        Empty
    }

    /// <summary>Available &lt;= limit → Low (preset alert is the upper bound of the low band); 0 → Empty; else OK.</summary>
    public static AvailabilityLevel Classify(double available, double lowLimit)
    {
        // Anything at or below 1e-7, including negative stock, is Empty, and this check wins over
        // Low; for example, available 0 with limit 5 gives Empty.
        if (available <= 0.0000001)
            return AvailabilityLevel.Empty;
        // A limit of 0 or less turns the Low band off, and the 1e-9 margin keeps a value equal to
        // the limit inside Low: available 5 with limit 5 gives Low, while 5.01 gives Ok.
        if (lowLimit > 0 && available <= lowLimit + 1e-9)
            return AvailabilityLevel.Low;
        return AvailabilityLevel.Ok;
    }

    public static Color BackColorFor(AvailabilityLevel level)
    {
        return level switch
        {
            AvailabilityLevel.Empty => EmptyBack,
            AvailabilityLevel.Low => LowBack,
            _ => OkBack
        };
    }

    public static bool TryGetAvailable(DataRow row, out double available)
    {
        available = 0;
        // Leaves available at 0 and returns false when the column is missing or the value is null,
        // blank or unparseable; DBNull.ToString() is an empty string, so DBNull fails too.
        if (!row.Table.Columns.Contains("AvailableQty"))
            return false;
        return TryParseDecimal(row["AvailableQty"]?.ToString(), out available);
    }

    /// <summary>Row-level limit in base units; falls back to <paramref name="globalFallback"/> when row value is empty.</summary>
    public static double ResolveLowLimit(DataRow row, double globalFallback)
    {
        if (row.Table.Columns.Contains("LowStockAlertLimit"))
        {
            var sLimit = row["LowStockAlertLimit"]?.ToString();
            // A row limit of zero or less counts as unset, so the global fallback applies; a
            // fallback of zero or less yields 0, which Classify reads as no Low band.
            if (TryParseDecimal(sLimit, out var lim) && lim > 0)
                return lim;
        }
        return globalFallback > 0 ? globalFallback : 0;
    }

    public static Panel CreateLegendPanel()
    {
        var flow = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Padding = new Padding(0, 2, 0, 2),
            Margin = new Padding(0)
        };
        flow.Controls.Add(
            new Label
            {
                Text = "Row colors:",
                AutoSize = true,
                Padding = new Padding(0, 6, 8, 0),
                Font = new Font("Segoe UI", 9f, FontStyle.Bold)
            });
        flow.Controls.Add(LegendSwatch(EmptyBack, "Out of stock"));
        flow.Controls.Add(LegendSwatch(LowBack, "Low / near alert limit"));
        // OkBack is Color.Empty, which gives the swatch no fixed color to show, so the legend uses
        // the window color with a border instead.
        flow.Controls.Add(LegendSwatch(SystemColors.Window, "OK", border: true));
        return flow;
    }

    private static Control LegendSwatch(Color back, string text, bool border = false)
    {
        var row = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Margin = new Padding(0, 0, 14, 0)
        };
        var box = new Panel
        {
            Size = new Size(18, 18),
            BackColor = back,
            BorderStyle = border ? BorderStyle.FixedSingle : BorderStyle.FixedSingle,
            Margin = new Padding(0, 4, 6, 0)
        };
        row.Controls.Add(box);
        row.Controls.Add(new Label { Text = text, AutoSize = true, Padding = new Padding(0, 4, 0, 0) });
        return row;
    }

    private static bool TryParseDecimal(string? s, out double v)
    {
        v = 0;
        if (string.IsNullOrWhiteSpace(s))
            return false;
        // Commas become dots before invariant parsing, so "1,5" parses as 1.5, but "1.234,5"
        // becomes "1.234.5" and fails.
        return double.TryParse(s.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out v);
    }
}
