/*
 * Holds the fixed built-in billing grid columns with their display names, width setting keys and
 * default and minimum widths. It also offers two events through which the billing screen and the
 * settings screen report width changes. Each Notify method raises its event with a null sender and
 * empty args, and only listeners attached at that moment receive it.
 */
namespace PelleVo.UI.Helpers;

/// <summary>Saved billing grid column widths (application_settings via Save Settings).</summary>
public static class BillingGridColumnSettings
{
    /// <summary>
    /// Separate events let a listener tell whether the billing grid or the settings screen reported
    /// the change.
    /// </summary>
    public static event EventHandler? WidthsChangedFromBilling;
    public static event EventHandler? WidthsChangedFromSettings;

    public static void NotifyWidthsChangedFromBilling() => WidthsChangedFromBilling?.Invoke(null, EventArgs.Empty);

    public static void NotifyWidthsChangedFromSettings() => WidthsChangedFromSettings?.Invoke(null, EventArgs.Empty);

    /// <summary>
    /// Setting keys do not always derive from Key (CgstPercent uses BillingColWidth_GstCgstPct,
    /// SpecialPrice uses BillingColWidth_Sp), so lookups must use SettingKey. Renaming one would no
    /// longer match widths saved under the old key. Every entry's DefaultMinWidth is below its
    /// DefaultWidth.
    /// </summary>
    public static readonly GridColumnWidthSpec[] Columns =
    {
        new()
        {
            Key = "ItemCode", DisplayName = "Item code", SettingKey = "BillingColWidth_ItemCode",
            DefaultWidth = 90, DefaultMinWidth = 60
        },
        new()
        {
            Key = "ProductName", DisplayName = "Product Name", SettingKey = "BillingColWidth_ProductName",
            DefaultWidth = 150, DefaultMinWidth = 80
        },
        new()
        {
            Key = "Stock", DisplayName = "Stock", SettingKey = "BillingColWidth_Stock",
            DefaultWidth = 48, DefaultMinWidth = 40
        },
        new()
        {
            Key = "Unit", DisplayName = "Unit", SettingKey = "BillingColWidth_Unit",
            DefaultWidth = 44, DefaultMinWidth = 36
        },
        new()
        {
            Key = "PurchasePrice", DisplayName = "Purchase Price (PP)", SettingKey = "BillingColWidth_PurchasePrice",
            DefaultWidth = 56, DefaultMinWidth = 48
        },
        new()
        {
            Key = "MRP", DisplayName = "MRP", SettingKey = "BillingColWidth_MRP",
            DefaultWidth = 50, DefaultMinWidth = 44
        },
        new()
        {
            Key = "CgstPercent", DisplayName = "CGST %", SettingKey = "BillingColWidth_GstCgstPct",
            DefaultWidth = 42, DefaultMinWidth = 38
        },
        new()
        {
            Key = "SgstPercent", DisplayName = "SGST %", SettingKey = "BillingColWidth_GstSgstPct",
            DefaultWidth = 42, DefaultMinWidth = 38
        },
        new()
        {
            Key = "IgstPercent", DisplayName = "IGST %", SettingKey = "BillingColWidth_GstIgstPct",
            DefaultWidth = 42, DefaultMinWidth = 38
        },
        new()
        {
            Key = "HsnCode", DisplayName = "HSN", SettingKey = "BillingColWidth_HsnCode",
            DefaultWidth = 58, DefaultMinWidth = 48
        },
        new()
        {
            Key = "SpecialPrice", DisplayName = "SP (special price)", SettingKey = "BillingColWidth_Sp",
            DefaultWidth = 132, DefaultMinWidth = 100
        },
        new()
        {
            Key = "Qty", DisplayName = "Qty", SettingKey = "BillingColWidth_Qty",
            DefaultWidth = 48, DefaultMinWidth = 40
        },
        new()
        {
            Key = "Total", DisplayName = "Total", SettingKey = "BillingColWidth_Total",
            DefaultWidth = 90, DefaultMinWidth = 64
        },
        new()
        {
            Key = "Act", DisplayName = "Actions", SettingKey = "BillingColWidth_Act",
            DefaultWidth = 68, DefaultMinWidth = 60
        }
    };
}
