namespace PelleVo.UI.Helpers;

/// <summary>One titled group of keyboard shortcuts for the shortcuts window and popup.</summary>
public sealed class ShortcutHelpGroup
{
    /// <summary>
    /// Items is kept as the given list, not copied, so the caller's array is what the window shows.
    /// </summary>
    public ShortcutHelpGroup(string title, IReadOnlyList<(string Key, string Description)> items)
    {
        Title = title;
        Items = items;
    }

    public string Title { get; }
    public IReadOnlyList<(string Key, string Description)> Items { get; }
}

/// <summary>The shortcut keys the screens handle, grouped for display.</summary>
public static class ShortcutHelpCatalog
{
    /// <summary>
    /// Built once and shared by every AllGroups call. A key may appear here and in the billing
    /// groups with another meaning (Ctrl+P, F5, Delete), since each group describes its own
    /// screens.
    /// </summary>
    public static IReadOnlyList<ShortcutHelpGroup> GeneralGroups { get; } = new[]
    {
        new ShortcutHelpGroup("List and report screens", new[]
        {
            ("F5", "Reload"),
            ("Ctrl+N", "Add"),
            ("Ctrl+P", "Print"),
            ("Ctrl+L", "Clear search and filters"),
            ("Ctrl+C", "Export CSV"),
            ("Ctrl+X", "Export Excel")
        }),
        new ShortcutHelpGroup("Grids", new[]
        {
            ("F2", "Edit the selected row"),
            ("Delete", "Delete the selected row"),
            ("Double-click", "Open the row")
        })
    };

    public static IReadOnlyList<ShortcutHelpGroup> BillingGroups(bool salesOrder)
    {
        // Only the wording changes with salesOrder; the keys are the same for bills and orders.
        var doc = salesOrder ? "order" : "bill";
        return new[]
        {
            new ShortcutHelpGroup(salesOrder ? "Sales order" : "Billing", new[]
            {
                ("F1", "Preview"),
                ("F3", "PDF"),
                ("F4", $"Save, print and start a new {doc}"),
                ("F5", "SMS"),
                ("F6", $"New {doc} tab"),
                ("F7", $"Close {doc} tab"),
                ("F8", $"Hold {doc}"),
                ("F9", $"Recall held {doc}"),
                ("F10", "Choose party"),
                ("F11", "Save"),
                ("F12", "Discount"),
                ("Alt+W", "WhatsApp")
            }),
            new ShortcutHelpGroup("Items", new[]
            {
                ("Ctrl+F", "Find item"),
                ("Ctrl+P", "Special price for the current row"),
                ("Delete", "Remove the current row"),
                ("Ctrl+Up / Ctrl+Down", "Scroll the product section"),
                ("Ctrl+H / Ctrl+O", "Hide / show the payment panel")
            })
        };
    }

    /// <summary>Everything, with the billing groups first when <paramref name="salesOrder"/> asks for the order's wording.</summary>
    public static IReadOnlyList<ShortcutHelpGroup> AllGroups(bool includeHelpShortcut, bool salesOrder = false)
    {
        // A new list on each call, so adding the Help group never changes GeneralGroups. Order:
        // billing, then general, then Help last.
        var all = BillingGroups(salesOrder).Concat(GeneralGroups).ToList();
        if (includeHelpShortcut)
            all.Add(new ShortcutHelpGroup("Help", new[] { ("Status bar: Shortcuts", "Show the shortcuts of the open screen") }));
        return all;
    }
}
