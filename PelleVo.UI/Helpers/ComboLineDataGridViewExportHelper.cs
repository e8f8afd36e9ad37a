using System.Collections.Concurrent;

namespace PelleVo.UI.Helpers;

/// <summary>Display text (the HSN shown for it) of a combo component product, by product id.</summary>
public static class ComboLineDataGridViewExportHelper
{
    private static readonly ConcurrentDictionary<int, string> ComponentTexts = new();

    public static string? TryGetDisplayTextForComponentProductId(int productId) =>
        ComponentTexts.TryGetValue(productId, out var text) ? text : null;
}
