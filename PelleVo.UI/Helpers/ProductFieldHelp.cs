using System.Collections.Generic;
using System.Windows.Forms;

namespace PelleVo.UI.Helpers;

/// <summary>
/// Centralizes the short "what is this field for" descriptions shown next to
/// the Products page fields (the small <c>ⓘ</c> bubbles). Kept in one place so
/// the texts stay consistent and can be reused / reviewed as a single unit
/// instead of being spread across the whole BuildFormTab layout code.
/// </summary>
public static class ProductFieldHelp
{
    /// <summary>
    /// Keys match case-insensitively, so "itemcode" and "ItemCode" reach the same text. A key with
    /// no entry here gets no bubble at all (see CreateIcon).
    /// </summary>
    private static readonly Dictionary<string, string> Texts = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ItemCode"] = "Unique code for this product. It is generated automatically, but you can change it. Use it to search the product in billing, stock and reports.",
        ["ProductName"] = "Name printed on bills and stickers and shown in the online store. Required.",
        ["Description"] = "Optional details such as ingredients, usage or pack size. Shown with the product and in the online store.",
        ["HsnCode"] = "GST HSN code of the product, printed on GST invoices. If the code exists in the HSN / GST master, the SGST, CGST and IGST % are filled in automatically.",
        ["Barcode"] = "Optional barcode number on the pack. Scanning it in billing adds this product straight to the bill.",
        ["CategoryId"] = "Group this product belongs to (for example Hair care, Skin care). Used to filter products in billing, reports and the online store. Required — pick \"+ Add category\" to create a new one.",
        ["DefaultUom"] = "Unit the product is stocked in (PCS for count items; prefer GM for weight and ML for liquid). Used for stock and low-stock alerts. Required — pick \"+ Add unit\" to create a new one.",
        ["StockMeasureMode"] = "How stock is reduced when sold: Quantity (pcs), Weight (gm/kg), or Liquid (ml/L). Enable \"Allow weight/liquid products\" in Settings first.",
        ["SellPriceUom"] = "Unit that Special price / MRP is for (e.g. KG means the price is per kilogram). Billing converts the sold measure into this unit for the line amount.",
        ["PackWeightValue"] = "Weight of one pack including packaging, in GM (grams) or KG (kilograms). Used to work out delivery charges for online orders. Leave blank if you do not ship this product.",
        ["Mrp"] = "Maximum Retail Price printed on the pack. Shown on bills and in the online store.",
        ["ComboPackPrice"] = "Price of this product when it is sold inside a combo pack. Leave blank to use its normal price.",
        ["LowStockAlertLimit"] = "When stock falls to this quantity (in the Default UoM) or below, the product is flagged as low stock. Leave blank for no alert.",
        ["SgstPercent"] = "State GST % charged on sales within your state. Usually half of the total GST rate.",
        ["CgstPercent"] = "Central GST % charged on sales within your state, together with SGST.",
        ["IgstPercent"] = "Integrated GST % charged on sales to another state. Calculated as SGST + CGST.",
        ["MonthNumber"] = "Shelf life of the product: a number plus Days, Month or Year (for example 6 + Month). Used to calculate the expiry date when stock is produced.",
        ["EcommEnabled"] = "Tick to list this product on your online store website and app. Untick to hide it without deleting it.",
        ["B2bPrice"] = "Wholesale price B2B portal customers pay for this product (per unit). Leave blank to fall back to the special price or MRP. Ignored if a B2B special price is chosen below and has an amount.",
        ["B2bSpMasterId"] = "Optional: use one of this product's special prices (for example Dealer) as the B2B price instead of typing a B2B price. Choose (none) to use the B2B price above.",
        ["B2bEnabled"] = "Tick to list this product in the B2B portal catalog for wholesale customers. Untick to hide it from B2B without deleting it.",
        ["Image"] = "Photo of the product, shown on billing product cards and in the online store.",
        ["SpecialPrices"] = "Named selling prices for this product (for example Dealer, Retail). In billing you can pick one of these prices for a line. Tick \"Ecommerce\" on one price to use it as the online store price.",
    };

    /// <summary>
    /// Single tooltip component reused by every field so each <c>ⓘ</c> bubble
    /// has the same behavior (hover + click, auto-dismiss, long enough to read).
    /// </summary>
    public static ToolTip CreateToolTip()
    {
        // Times are in milliseconds: the bubble stays up 30 s, appears after 0.2 s and moves to
        // the next icon after 0.1 s. ShowAlways lets it show even when the form is not the active
        // window.
        return new ToolTip
        {
            AutoPopDelay = 30000,
            InitialDelay = 200,
            ReshowDelay = 100,
            ShowAlways = true,
        };
    }

    /// <summary>
    /// Soft limit only: a single word longer than this is still placed whole on its own line.
    /// </summary>
    private const int WrapAt = 64;

    /// <summary>
    /// Small <c>ⓘ</c> bubble to place next to a field label. Hovering (or
    /// clicking) it shows a tooltip explaining what the field is for.
    /// Returns null when there is no help text registered for <paramref name="key"/>.
    /// </summary>
    public static Label? CreateIcon(string key, string title, ToolTip tip)
    {
        // A missing key is not an error; callers get null and lay out the field without an icon.
        if (!Texts.TryGetValue(key, out var body))
        {
            return null;
        }

        // The title goes on the first line and the wrapped body below it. The accessible
        // description uses the unwrapped body.
        var message = title + "\n" + Wrap(body);
        var icon = new Label
        {
            Text = "ⓘ",
            AutoSize = true,
            Cursor = Cursors.Hand,
            ForeColor = System.Drawing.Color.FromArgb(47, 100, 179),
            Font = new System.Drawing.Font(System.Drawing.SystemFonts.MessageBoxFont?.FontFamily ?? System.Drawing.FontFamily.GenericSansSerif, 12f, System.Drawing.FontStyle.Bold),
            Margin = new Padding(6, 4, 0, 0),
            AccessibleName = "What is " + title + "?",
            AccessibleDescription = body,
        };

        // The hover tooltip and the click handler share one text, so both show the same message.
        tip.SetToolTip(icon, message);

        // Clicking also pops the tooltip up immediately, for users on a touch
        // screen or who did not realize they needed to hover.
        icon.Click += (_, _) => tip.Show(message, icon, icon.Width, 0, 15000);
        return icon;
    }

    /// <summary>
    /// Wraps <paramref name="section"/> (an existing control) together with a
    /// small help icon in a single two-column row: the control fills the row,
    /// the <c>ⓘ</c> bubble is pinned to the right. Callers wrap a section's
    /// whole content in one of these so the bubbles line up instead of
    /// floating at the end of each label and pushing label/value columns
    /// inconsistently. Lifts the original control's sizing onto the wrapper
    /// and resets its own <see cref="Control.Dock"/>/<see cref="Control.Margin"/>
    /// so the caller's existing layout (<c>Dock = Fill</c>, etc.) keeps
    /// working.
    /// </summary>
    public static Control WithIcon(Control section, string key, string title, ToolTip tip)
    {
        var icon = CreateIcon(key, title, tip);
        if (icon is null)
        {
            // No help text means the section is returned untouched, with its Dock and Margin kept
            // as they were.
            return section;
        }

        // The wrapper takes over the section's Dock and Margin, so it sits in the parent where the
        // section used to. This must be read before the section is changed below.
        var wrapper = new TableLayoutPanel
        {
            Dock = section.Dock,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 2,
            RowCount = 1,
            Margin = section.Margin,
            Padding = new Padding(0),
        };
        // Column 0 takes all spare width for the section. Column 1 sizes to fit the icon, so the
        // icon stays at the right edge.
        wrapper.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        wrapper.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        wrapper.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        // Done only after the wrapper has copied these values; doing it earlier would give the
        // wrapper Fill and zero margin.
        section.Dock = DockStyle.Fill;
        section.Margin = new Padding(0);
        // A larger top margin than CreateIcon's default lines the icon up with a whole section
        // rather than with a single label.
        icon.Margin = new Padding(6, 10, 0, 0);

        wrapper.Controls.Add(section, 0, 0);
        wrapper.Controls.Add(icon, 1, 0);
        return wrapper;
    }

    /// <summary>Breaks long help text into lines of roughly at most
    /// <see cref="WrapAt"/> characters so the tooltip does not stretch
    /// across most of the screen in one unbroken line.</summary>
    private static string Wrap(string text)
    {
        var sb = new System.Text.StringBuilder();
        var col = 0;
        // Splits on single spaces only, so newlines already in the text are kept. Double spaces
        // give empty words, and each still adds a separator.
        foreach (var word in text.Split(' '))
        {
            // Would this word, plus its leading space, pass WrapAt? For example, col 60 with a
            // 5-letter word gives 66 > 64, so a new line starts.
            if (col > 0 && col + 1 + word.Length > WrapAt)
            {
                sb.Append('\n');
                col = 0;
            }
            else if (col > 0)
            {
                sb.Append(' ');
                col++;
            }
            sb.Append(word);
            col += word.Length;
        }
        return sb.ToString();
    }
}
