/*
 * Lists the allowed client-access choices, each pairing a stored Id with a display Label. Fill
 * loads them into a ComboBox and selects by Id. SelectedId reads the Id back, and both fall back
 * to "Both".
 */
using System.Windows.Forms;

namespace PelleVo.UI.Helpers;

/// <summary>How an end client may open sales app surfaces — and who distributor staff may publish for.</summary>
public static class ClientAccessChoices
{
    public sealed record Item(string Id, string Label)
    {
        /// <summary>
        /// ComboBox shows items by ToString, so the Label is what the user sees.
        /// </summary>
        public override string ToString() => Label;
    }

    public static readonly Item[] All =
    [
        new("Both", "Mobile, Windows, and Web"),
        new("Mobile", "Mobile only"),
        new("Windows", "Windows only"),
        new("Web", "Web only"),
        new("Mobile,Windows", "Mobile and Windows"),
        new("Mobile,Web", "Mobile and Web"),
        new("Windows,Web", "Windows and Web"),
    ];

    public static void Fill(ComboBox combo, string selectedId = "Both")
    {
        combo.Items.Clear();
        combo.Items.AddRange(All);
        var id = string.IsNullOrWhiteSpace(selectedId) ? "Both" : selectedId.Trim();
        // Ids match ignoring case. A blank or unknown id selects index 0, which is "Both".
        var idx = Array.FindIndex(All, x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
        combo.SelectedIndex = idx >= 0 ? idx : 0;
    }

    /// <summary>
    /// Returns "Both" whenever nothing is selected.
    /// </summary>
    public static string SelectedId(ComboBox combo) =>
        combo.SelectedItem is Item item ? item.Id : "Both";
}
