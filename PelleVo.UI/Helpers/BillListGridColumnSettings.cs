/*
 * Holds the fixed width settings for the bill list and report grid columns, plus two static events
 * that announce width changes. Columns lists 28 specs, each tying a grid column Key to a caption,
 * a SettingKey, a default width and a minimum width; every default width is at least its minimum.
 * The two Notify methods are the only places the events are raised, one for changes made from the
 * report grid and one for changes from settings, so code that stores new widths must call the
 * matching method afterwards for listeners to refresh.
 */
namespace PelleVo.UI.Helpers;

/// <summary>
/// Column widths for the Sales Invoice List and Invoice Report grids.
/// </summary>
public static class BillListGridColumnSettings
{
    /// <summary>Fires after a Report grid column drag stores a new width.</summary>
    public static event EventHandler? WidthsChangedFromReport;

    /// <summary>Fires after Settings tab saves column defaults or Reset all restores them.</summary>
    public static event EventHandler? WidthsChangedFromSettings;

    /// <summary>
    /// Raises WidthsChangedFromReport with a null sender, since the class is static; with no
    /// subscribers the null-conditional call does nothing. Handlers run synchronously on the
    /// calling thread, and an exception in one reaches the caller. Because the event is static,
    /// each subscriber stays referenced until it unsubscribes.
    /// </summary>
    public static void NotifyWidthsChangedFromReport()
        => WidthsChangedFromReport?.Invoke(null, EventArgs.Empty);

    /// <summary>
    /// Same pattern as the report notifier but on its own event, so a subscriber can tell whether
    /// widths came from settings or from a report column drag and react to only one of them.
    /// </summary>
    public static void NotifyWidthsChangedFromSettings()
        => WidthsChangedFromSettings?.Invoke(null, EventArgs.Empty);

    /// <summary>
    /// Key values and SettingKey values are each unique in this list. SettingKey does not always
    /// follow Key (CreatedAtUtc uses the _LastUpdated suffix, ChangeReason uses _EditRemarks), so
    /// look a column up by Key or by SettingKey rather than deriving one from the other. The field
    /// is readonly, but the array slots themselves can still be reassigned by any code.
    /// </summary>
    public static readonly GridColumnWidthSpec[] Columns =
    [
        new() { Key = "InvoiceNumber",    DisplayName = "Invoice No.",       SettingKey = "BillReportColWidth_InvoiceNo",      DefaultWidth = 124, DefaultMinWidth = 70 },
        new() { Key = "BlockNo",          DisplayName = "Block No.",         SettingKey = "BillReportColWidth_BlockNo",        DefaultWidth = 76,  DefaultMinWidth = 48 },
        new() { Key = "Mobile",           DisplayName = "Mobile",            SettingKey = "BillReportColWidth_Mobile",         DefaultWidth = 132, DefaultMinWidth = 80 },
        new() { Key = "CustomerName",     DisplayName = "Customer",          SettingKey = "BillReportColWidth_CustomerName",   DefaultWidth = 140, DefaultMinWidth = 80 },
        new() { Key = "DealerName",       DisplayName = "Dealer",            SettingKey = "BillReportColWidth_DealerName",     DefaultWidth = 140, DefaultMinWidth = 80 },
        new() { Key = "GrandTotal",       DisplayName = "Bill amount",       SettingKey = "BillReportColWidth_Amount",         DefaultWidth = 108, DefaultMinWidth = 70 },
        new() { Key = "ShippingChargeAmount", DisplayName = "Shipping / Courier", SettingKey = "BillReportColWidth_ShippingCharge", DefaultWidth = 120, DefaultMinWidth = 80 },
        new() { Key = "DiscountTotal",    DisplayName = "Discount",          SettingKey = "BillReportColWidth_Discount",       DefaultWidth = 90,  DefaultMinWidth = 60 },
        new() { Key = "PreviousBalanceShown", DisplayName = "Previous balance", SettingKey = "BillReportColWidth_PreviousBalance", DefaultWidth = 120, DefaultMinWidth = 80 },
        new() { Key = "TotalToPay",       DisplayName = "Total to pay",      SettingKey = "BillReportColWidth_TotalToPay",     DefaultWidth = 110, DefaultMinWidth = 70 },
        new() { Key = "PaidAmount",       DisplayName = "Paid amount",       SettingKey = "BillReportColWidth_PaidAmount",     DefaultWidth = 108, DefaultMinWidth = 70 },
        new() { Key = "AdvanceCreated",   DisplayName = "Advance",           SettingKey = "BillReportColWidth_AdvanceCreated", DefaultWidth = 100, DefaultMinWidth = 70 },
        new() { Key = "AdvanceApplied",   DisplayName = "Advance used",      SettingKey = "BillReportColWidth_AdvanceApplied", DefaultWidth = 110, DefaultMinWidth = 70 },
        new() { Key = "NewBalanceAmount", DisplayName = "New balance",       SettingKey = "BillReportColWidth_NewBalance",     DefaultWidth = 110, DefaultMinWidth = 70 },
        new() { Key = "InvoiceDate",      DisplayName = "Bill date",         SettingKey = "BillReportColWidth_BillDate",         DefaultWidth = 148, DefaultMinWidth = 90 },
        new() { Key = "Status",           DisplayName = "Status",            SettingKey = "BillReportColWidth_Status",         DefaultWidth = 104, DefaultMinWidth = 64 },
        new() { Key = "AmountPaidTowardsBalance", DisplayName = "Paid / Credit", SettingKey = "BillReportColWidth_Credit",     DefaultWidth = 100, DefaultMinWidth = 60 },
        new() { Key = "SpecialPrice",     DisplayName = "Special price",     SettingKey = "BillReportColWidth_SpecialPrice",   DefaultWidth = 108, DefaultMinWidth = 70 },
        new() { Key = "ParentInvoiceId",  DisplayName = "Parent bill",       SettingKey = "BillReportColWidth_ParentBill",     DefaultWidth = 100, DefaultMinWidth = 70 },
        new() { Key = "SaleType",         DisplayName = "Bill type",         SettingKey = "BillReportColWidth_BillType",       DefaultWidth = 92,  DefaultMinWidth = 56 },
        new() { Key = "BillContents",     DisplayName = "Bill contents",     SettingKey = "BillReportColWidth_BillContents",   DefaultWidth = 110, DefaultMinWidth = 70 },
        new() { Key = "IsCredit",         DisplayName = "Is credit",         SettingKey = "BillReportColWidth_IsCredit",       DefaultWidth = 80,  DefaultMinWidth = 56 },
        new() { Key = "ChangeReason",     DisplayName = "Edit remarks",  SettingKey = "BillReportColWidth_EditRemarks",  DefaultWidth = 168, DefaultMinWidth = 80 },
        new() { Key = "SupersededByInvoiceId", DisplayName = "Replaced by", SettingKey = "BillReportColWidth_ReplacedBy", DefaultWidth = 100, DefaultMinWidth = 70 },
        new() { Key = "CreatedAtUtc",     DisplayName = "Created",           SettingKey = "BillReportColWidth_LastUpdated",      DefaultWidth = 168, DefaultMinWidth = 110 },
        new() { Key = "PaymentMode",      DisplayName = "Payment mode",      SettingKey = "BillReportColWidth_PaymentMode",    DefaultWidth = 108, DefaultMinWidth = 70 },
        new() { Key = "CreatedByUser",    DisplayName = "Created by",        SettingKey = "BillReportColWidth_CreatedBy",      DefaultWidth = 120, DefaultMinWidth = 70 },
        new() { Key = "SubTotal",         DisplayName = "Sub total",         SettingKey = "BillReportColWidth_SubTotal",       DefaultWidth = 100, DefaultMinWidth = 70 },
    ];
}
