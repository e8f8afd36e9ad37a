/*
 * Maps a screen code to a title and a multi-paragraph help text. For a known code it adds an info
 * button to the given toolbar panel, and clicking the button opens that text in a help dialog.
 * Codes are matched ignoring case, and a code that is not in the table adds nothing.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using PelleVo.UI.Dialogs;

namespace PelleVo.UI.Helpers;

// The same round (i) info button, added to one of the purchase screens —
// the screens are told apart by the code each one passes. The text says what
// the screen is for and what it changes, since the whole chain (order, bill,
// payment) is otherwise easy to get confused.
public static class PurchaseScreenHelp
{
    /// <summary>
    /// Keys are compared ignoring case, so "purchase_order" finds the same entry. Each body uses
    /// blank CRLF lines to separate the "What this screen is", "Purpose" and "Where this data is
    /// used" paragraphs, and it is passed to the dialog as written.
    /// </summary>
    private static readonly Dictionary<string, (string Title, string Body)> Texts = new(System.StringComparer.OrdinalIgnoreCase)
    {
        ["PURCHASE_ORDER"] = (
            "Purchase order",
            "What this screen is\r\n" +
            "This is the order you place with a supplier for products or raw materials.\r\n\r\n" +
            "Purpose\r\n" +
            "It saves the supplier, date, items, quantity, and rate you asked for.\r\n\r\n" +
            "Where this data is used\r\n" +
            "Purchase Order List opens these orders. PDF saves the order. Share opens WhatsApp with a link to that PDF so the supplier can open it. Marking an order received only updates how much of the ordered quantity has arrived. This screen does not add stock, and the total is not an amount you owe. Supplier ledger, Payment out, and the balance sheet do not use this total."),
        ["PURCHASE_ORDER_LIST"] = (
            "Purchase order list",
            "What this screen is\r\n" +
            "This is the list of purchase orders already saved.\r\n\r\n" +
            "Purpose\r\n" +
            "Use it to find an order, open it, save a PDF, share that PDF with the supplier, mark the remaining quantity received, or cancel an open order.\r\n\r\n" +
            "Where this data is used\r\n" +
            "Open loads that order on Purchase Order. Receive only updates the received quantity on the order. Cancel marks the order cancelled. Stock and the amount payable are not changed here."),
        ["PURCHASE_BILL"] = (
            "Purchase bill",
            "What this screen is\r\n" +
            "This is the supplier invoice for goods you purchased.\r\n\r\n" +
            "Purpose\r\n" +
            "It saves the supplier, their invoice number, date, items, quantity, rate, and GST. This is the amount the business has to pay.\r\n\r\n" +
            "Where this data is used\r\n" +
            "Purchase bills lists it. Supplier ledger, Payment out, Supplier outstanding, Purchase register, and Purchase GST read it. The balance sheet shows the unpaid amount as Supplier payable. If Manage businesses has Use supplier purchase for stock turned on, saving also adds the quantity to stock. If that setting is off, stock entry still adds the quantity and this bill does not."),
        ["PURCHASE_BILL_LIST"] = (
            "Purchase bills",
            "What this screen is\r\n" +
            "This is the list of purchase bills already saved.\r\n\r\n" +
            "Purpose\r\n" +
            "Use it to review bills or delete an unpaid bill.\r\n\r\n" +
            "Where this data is used\r\n" +
            "The rows come from Purchase bill. Deleting an unpaid bill removes it from Supplier ledger, the purchase reports, and Supplier payable on the balance sheet. If that bill had added stock, that stock is reversed."),
        ["PAYMENT_OUT"] = (
            "Payment out",
            "What this screen is\r\n" +
            "This is money you pay a supplier.\r\n\r\n" +
            "Purpose\r\n" +
            "It saves the amount, date, and payment mode, and applies that amount to open purchase bills. Any amount not applied to a bill stays as an advance.\r\n\r\n" +
            "Where this data is used\r\n" +
            "Supplier ledger and Supplier outstanding show the payment. Payment out register lists it. The balance sheet reduces cash by this amount, reduces Supplier payable for the part applied to bills, and shows any extra as Advance to suppliers."),
        ["SUPPLIER_LEDGER"] = (
            "Supplier ledger",
            "What this screen is\r\n" +
            "This is one supplier’s bills and payments together.\r\n\r\n" +
            "Purpose\r\n" +
            "Pick a supplier to see what was billed, what was paid, any advance, and what is still pending. This screen does not save a new amount.\r\n\r\n" +
            "Where this data is used\r\n" +
            "The figures come from Purchase bill and Payment out. The same pending amount is included in Supplier outstanding and on the balance sheet as Supplier payable.")
    };

    /// <param name="code">One of PURCHASE_ORDER, PURCHASE_ORDER_LIST, PURCHASE_BILL, PURCHASE_BILL_LIST, PAYMENT_OUT, SUPPLIER_LEDGER.</param>
    public static void Add(FlowLayoutPanel bar, Form screen, string code)
    {
        // An unrecognised code returns before any control is created, leaving the bar unchanged.
        if (!Texts.TryGetValue(code, out var text))
        {
            return;
        }
        // The margin adds 8 pixels on the left and 4 on top, which spaces the button from the item
        // before it in the flow panel.
        var button = new RoundInfoButton { Margin = new Padding(8, 4, 0, 0) };
        // Each call creates its own ToolTip to hold this button's hover text.
        var tip = new ToolTip();
        tip.SetToolTip(button, "About this screen");
        // The lambda captures the title and body found above. The dialog is owned by the screen's
        // top-level form when there is one, so a screen hosted inside another form still opens it
        // over the whole window; otherwise the screen itself is the owner.
        button.Click += (_, _) => ScreenHelpDialog.Show(screen.TopLevelControl as Form ?? screen, text.Title, text.Body);
        bar.Controls.Add(button);
    }
}
