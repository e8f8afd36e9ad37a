using System.Globalization;

namespace PelleVo.UI.Helpers;

/// <summary>Checks the optional low-stock alert limit typed on a product master.</summary>
public static class LowStockLimitInputHelper
{
    /// <summary>Units counted in whole pieces, where a fractional limit makes no sense.</summary>
    private static readonly HashSet<string> CountUnits = new(StringComparer.OrdinalIgnoreCase) { "PCS", "NOS", "BOX", "PKT", "PACK", "DOZ", "SET" };

    /// <summary>Throws with the message to show when the limit is not a valid number for the unit.</summary>
    public static void ValidateOptionalLimit(string uom, string raw)
    {
        if (!decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var limit))
            throw new InvalidOperationException("Enter a valid low stock alert limit.");
        if (limit < 0)
            throw new InvalidOperationException("Low stock alert limit cannot be negative.");
        if (CountUnits.Contains(uom.Trim()) && limit != decimal.Truncate(limit))
            throw new InvalidOperationException($"Low stock alert limit must be a whole number for {uom.Trim()}.");
    }
}
