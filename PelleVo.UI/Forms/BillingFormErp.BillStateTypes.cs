/*
 * Holds the small value types the billing form uses for each bill tab. Three item types (payment
 * mode, price option, shipping mode) each override ToString to give their display text.
 * BillLineState is a fixed snapshot of one bill row, with its numeric fields kept as text.
 * BillTabState holds one tab's header settings and its list of lines, and Clone copies it so that
 * the copy's line list can change without touching the original's.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Drawing.Text;
using System.Text.Json;
using PelleVo.UI.Helpers;
using System.Windows.Forms.VisualStyles;

namespace PelleVo.UI.Forms;

public sealed partial class BillingFormErp : Form, IAppBarShortcutsProvider
{
    private sealed partial class ComboPartsPopup : Form
    {
        public readonly partial record struct PartRow;
    }

    /// <summary>
    /// Immutable pair of a mode name and its fee percent. ToString returns only Name, so the fee
    /// never shows in the display text.
    /// </summary>
    private sealed class PaymentModeItem
    {
        public PaymentModeItem(string name, decimal feePercent)
        {
            Name = name;
            FeePercent = feePercent;
        }

        public string Name { get; }
        public decimal FeePercent { get; }
        public override string ToString() => Name;
    }

    private sealed class PriceOption
    {
        public PriceOption(string key, string label, decimal price)
        {
            Key = key;
            Label = label;
            Price = price;
        }

        public string Key { get; }
        public string Label { get; }
        public decimal Price { get; }
        /// <summary>
        /// Keys "pending" and CustomerAmountKey, matched without regard to case, show the bare
        /// Label. Any other key appends the price formatted as "0.##". For example, a price of
        /// 120.50 gives "Retail (120.5)" and 100 gives "Retail (100)".
        /// </summary>
        public string DisplayText =>
            string.Equals(Key, "pending", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(Key, CustomerAmountKey, StringComparison.OrdinalIgnoreCase)
                ? Label
                : $"{Label} ({Price:0.##})";

        public override string ToString() => DisplayText;
    }

    /// <summary>
    /// Every property is init-only, so a line cannot be edited after it is built; changing a line
    /// means replacing the object. GST rates, Qty and Rate are held as strings, defaulting to "0",
    /// "0", "1" and "0".
    /// </summary>
    private sealed class BillLineState
    {
        public int FinishedProductId { get; init; }
        public int ProductId { get; init; }
        public int ComboPackId { get; init; }
        public string ComboName { get; init; } = "";
        public string ComboBaseQty { get; init; } = "";
        public string ItemCode { get; init; } = "";
        public string ProductName { get; init; } = "";
        public string HsnCode { get; init; } = "";
        public string Sgst { get; init; } = "0";
        public string Cgst { get; init; } = "0";
        public string Qty { get; init; } = "1";
        public string Rate { get; init; } = "0";
        public bool IsBillOnly { get; init; }
        public string ExtraFieldsJson { get; init; } = "";
    }

    /// <summary>
    /// Mutable state for one bill tab. Lines has no setter, so the list is only ever added to or
    /// cleared, never swapped for another list.
    /// </summary>
    private sealed class BillTabState
    {
        public string SaleType { get; set; } = "Customer";
        public PartyItem? Customer { get; set; }
        public PartyItem? Dealer { get; set; }
        public string PayMode { get; set; } = "Cash";
        public string ModeOfDelivery { get; set; } = "";
        public string ShippingChargeMode { get; set; } = "Free";
        public decimal ShippingChargeAmount { get; set; }
        public string Remarks { get; set; } = "";
        public string DiscountMode { get; set; } = "%";
        public decimal Discount { get; set; }
        public decimal Paid { get; set; }
        public bool PendingPreview { get; set; }
        public bool PendingSms { get; set; }
        public bool PendingWhatsapp { get; set; } = false;

        public string GstCalculationMode { get; set; } = "Inclusive";
        public bool UseIgstOnBill { get; set; }
        /// <summary>
        /// This default is read from IstTimeHelper.Today each time a new state is built, including
        /// inside Clone before it is overwritten.
        /// </summary>
        public DateTime InvoiceDate { get; set; } = IstTimeHelper.Today;
        public string FallbackTabTitle { get; set; } = "";
        public List<BillLineState> Lines { get; } = [];

        /// <summary>
        /// Customer and Dealer are copied by reference, so the clone shares the same PartyItem
        /// objects. Each line is rebuilt as a new BillLineState in a new list, so adding or
        /// removing lines on either copy leaves the other unchanged.
        /// </summary>
        public BillTabState Clone()
        {
            var clone = new BillTabState
            {
                SaleType = SaleType,
                Customer = Customer,
                Dealer = Dealer,
                PayMode = PayMode,
                ModeOfDelivery = ModeOfDelivery,
                ShippingChargeMode = ShippingChargeMode,
                ShippingChargeAmount = ShippingChargeAmount,
                Remarks = Remarks,
                DiscountMode = DiscountMode,
                Discount = Discount,
                Paid = Paid,
                PendingPreview = PendingPreview,
                PendingSms = PendingSms,
                PendingWhatsapp = PendingWhatsapp,
                GstCalculationMode = GstCalculationMode,
                UseIgstOnBill = UseIgstOnBill,
                InvoiceDate = InvoiceDate,
                FallbackTabTitle = FallbackTabTitle
            };
            // Because Lines is get-only, it cannot be set in the object initializer; the copied
            // lines are appended after construction instead.
            clone.Lines.AddRange(Lines.Select(i => new BillLineState
            {
                FinishedProductId = i.FinishedProductId,
                ProductId = i.ProductId,
                ComboPackId = i.ComboPackId,
                ComboName = i.ComboName,
                ComboBaseQty = i.ComboBaseQty,
                ItemCode = i.ItemCode,
                ProductName = i.ProductName,
                HsnCode = i.HsnCode,
                Sgst = i.Sgst,
                Cgst = i.Cgst,
                Qty = i.Qty,
                Rate = i.Rate,
                IsBillOnly = i.IsBillOnly,
                ExtraFieldsJson = i.ExtraFieldsJson
            }));
            return clone;
        }
    }

    /// <summary>
    /// Pairs a stored Code with a Label; ToString returns only the Label, while Code is kept as the
    /// value behind it.
    /// </summary>
    private sealed class ShippingModeItem
    {
        public ShippingModeItem(string code, string label)
        {
            Code = code;
            Label = label;
        }

        public string Code { get; }
        public string Label { get; }
        public override string ToString() => Label;
    }
}
