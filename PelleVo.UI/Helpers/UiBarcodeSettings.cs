namespace PelleVo.UI.Helpers;

/// <summary>Which screens show the optional barcode field (business settings, on by default).</summary>
public static class UiBarcodeSettings
{
    public static bool ShowFinishedProductMasterField() => UiProductImageSettings.Read("UiShowBarcodeFinishedProductMaster", true);

    public static bool ShowRmStockEntryField() => UiProductImageSettings.Read("UiShowBarcodeRmStockEntry", true);

    public static bool ShowProductionEntryField() => UiProductImageSettings.Read("UiShowBarcodeProductionEntry", true);
}
