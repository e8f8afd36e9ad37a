/*
 * Rebuilds the whole settings tab set from a JSON object of settings. It flattens every property
 * into a case-insensitive string dictionary and fills gaps from RequiredSettings and from older
 * desktop, mobile and single-template keys. It copies that merged view into the session bootstrap
 * settings, then walks the keys alphabetically, dropping hidden, permission-blocked and dependent
 * rows, and groups the rest into one tab page per category. Rows are only queued in
 * _deferredTabRows against a table in _tabTables, with the full dictionary kept in _lazyMerged.
 * Every field reset at the start must be cleared before the rebuild, and the legacy-key flags must
 * be read before any seeding.
 */
using System.Drawing;
using System.Text.Json;
using System.IO.Ports;
using System.Security.Cryptography;
using System.Speech.Synthesis;
using System.Text.RegularExpressions;
using PelleVo.ApiClient;
using PelleVo.Models.Auth;
using PelleVo.Services;
using System.Windows.Forms;
using PelleVo.UI.Helpers;

namespace PelleVo.UI.Forms;

public sealed partial class SettingsFormErp : Form
{
    /// <summary>
    /// Each call discards the previous tab pages, editor maps and caches and starts from scratch.
    /// EnumerateObject requires settings to be a JSON object; any other value kind throws before
    /// anything is rebuilt.
    /// </summary>
    private void BuildEditors(JsonElement settings)
    {
        // These three preparation calls run before the tab pages are cleared below.
        DetachReusableProfileControls();
        EnsureProfilePreviewControlsReady();
        EnsureBankAccountsGridReady();
        // Every cache and map tied to the old pages is emptied here, so no editor, table or queued
        // row from an earlier build survives into this one.
        _tabs.TabPages.Clear();
        _allSettingTabs.Clear();
        _editors.Clear();
        _businessEditors.Clear();
        _deferredTabRows.Clear();
        _tabTables.Clear();
        _builtSettingTabs.Clear();
        _searchHaystackCache.Clear();
        // The load flags go back to false so the company profile and invoice template data count
        // as not loaded for the new tab set.
        _companyProfileBuilt = false;
        _companyAuxLoaded = false;
        _companyAuxLoading = false;
        _invoiceTemplatesLoaded = false;
        _lazyMerged = null;
        // The template combo references are nulled so nothing keeps pointing at controls that
        // belonged to the pages just cleared.
        _invoiceTemplateCombo = null;
        _invoiceThermalTemplateCombo = null;
        _invoiceTemplateCustomerCombo = null;
        _invoiceTemplateDealerCombo = null;
        _invoiceThermalTemplateCustomerCombo = null;
        _invoiceThermalTemplateDealerCombo = null;
        _salesOrderTemplateCombo = null;
        _salesOrderThermalTemplateCombo = null;
        // fromDb records which keys came from the server payload. Later steps use it to tell a
        // real stored value apart from one that was seeded in this method.
        var merged = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var fromDb = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in settings.EnumerateObject())
        {
            // String values are stored unwrapped, and every other kind is stored as raw JSON text:
            // the number 5 becomes "5", true becomes "true", and a JSON null becomes the text
            // "null". If a name repeats, the later property overwrites the earlier one.
            merged[p.Name] = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() ?? "" : p.Value.GetRawText();
            fromDb.Add(p.Name);
        }

        // Capture whether legacy desktop defaults keys were explicitly present before we seed missing keys.
        var hadBarcodeShowProductCode = merged.ContainsKey("PrinterBarcodeShowProductCode");
        // Both flags are read before RequiredSettings runs, so they can be true only when the
        // server payload itself carried the key. They gate the barcode and QR copy steps further
        // down.
        var hadQrShowProductCode = merged.ContainsKey("PrinterQrShowProductCode");

        // Defaults fill only absent keys. A server value always wins, even an empty string.
        foreach (var (key, value) in RequiredSettings)
        {
            if (!merged.ContainsKey(key))
                merged[key] = value;
        }

        // Only a stored master value counts. A seeded default for the master key never triggers
        // this, because the check goes through fromDb. The value must be "true" in any case, or
        // exactly "1". Example: the server sends master "1" and ReuseCancelledBillNumbers "false".
        // Cancelled stays "false", and ReuseFullyReturnedBillNumbers, if not stored, becomes
        // "true".
        if (fromDb.Contains("ReuseCancelledReturnedBillNumbers")
            && merged.TryGetValue("ReuseCancelledReturnedBillNumbers", out var reuseMaster)
            && (reuseMaster.Equals("true", StringComparison.OrdinalIgnoreCase) || reuseMaster == "1"))
        {
            if (!fromDb.Contains("ReuseCancelledBillNumbers"))
                merged["ReuseCancelledBillNumbers"] = "true";
            if (!fromDb.Contains("ReuseFullyReturnedBillNumbers"))
                merged["ReuseFullyReturnedBillNumbers"] = "true";
        }

        // Web-only defaults: seed from the mobile/desktop counterpart value when the web key has no DB row yet.
        // Example: a fresh install that had mobile card size set but no web row should inherit that value.
        SeedWebFromLegacy(merged, fromDb, "UiShowProductImageBillingWeb", "UiShowProductImageBillingDesktop");
        SeedWebFromLegacy(merged, fromDb, "UiBillingDisplayCategoryLeftWeb", "UiBillingDisplayCategoryLeftDesktop");
        SeedWebFromLegacy(merged, fromDb, "UiBillingProductsPerRowWeb", "UiBillingProductsPerRowDesktop");
        // Card size calls pass two fallback keys, tablet and mobile; the other calls pass one.
        // Each call also gets fromDb so it can see which keys were actually stored.
        SeedWebFromLegacy(merged, fromDb, "UiBillingProductCardSizeWeb", "UiBillingProductCardSizeTablet", "UiBillingProductCardSizeMobile");
        SeedWebFromLegacy(merged, fromDb, "UiBillingProductSortWeb", "UiBillingProductSortMobile");
        SeedWebFromLegacy(merged, fromDb, "UiBillingProductCategorySortWeb", "UiBillingProductCategorySortMobile");
        SeedWebFromLegacy(merged, fromDb, "UiBillingProductShowCategoryHeadersWeb", "UiBillingProductShowCategoryHeadersMobile");
        SeedWebFromLegacy(merged, fromDb, "UiBillingShowCategoryImagesLeftWeb", "UiBillingShowCategoryImagesLeftDesktop");
        SeedWebFromLegacy(merged, fromDb, "UiBillingCategoryLeftFontSizeWeb", "UiBillingCategoryLeftFontSizeDesktop");
        SeedWebFromLegacy(merged, fromDb, "BillingShowBillListTotalsWeb", "BillingShowBillListTotals");
        SeedWebFromLegacy(merged, fromDb, "UiShowProductImageSalesOrderWeb", "UiShowProductImageSalesOrderDesktop");
        SeedWebFromLegacy(merged, fromDb, "UiSalesOrderDisplayCategoryLeftWeb", "UiSalesOrderDisplayCategoryLeftDesktop");
        SeedWebFromLegacy(merged, fromDb, "UiSalesOrderProductsPerRowWeb", "UiSalesOrderProductsPerRowDesktop");
        SeedWebFromLegacy(merged, fromDb, "UiSalesOrderProductCardSizeWeb", "UiSalesOrderProductCardSizeTablet", "UiSalesOrderProductCardSizeMobile");
        SeedWebFromLegacy(merged, fromDb, "UiSalesOrderProductSortWeb", "UiSalesOrderProductSortMobile");
        SeedWebFromLegacy(merged, fromDb, "UiSalesOrderProductCategorySortWeb", "UiSalesOrderProductCategorySortMobile");
        SeedWebFromLegacy(merged, fromDb, "UiSalesOrderProductShowCategoryHeadersWeb", "UiSalesOrderProductShowCategoryHeadersMobile");
        SeedWebFromLegacy(merged, fromDb, "UiSalesOrderShowCategoryImagesLeftWeb", "UiSalesOrderShowCategoryImagesLeftDesktop");
        SeedWebFromLegacy(merged, fromDb, "UiSalesOrderCategoryLeftFontSizeWeb", "UiSalesOrderCategoryLeftFontSizeDesktop");

        // Customer invoice paper: new party fields default from legacy invoice template id when unset.
        // Customer defaults to A4 (normal print) for new/unsaved settings — do not copy legacy
        // InvoiceThermalTemplateId into the customer key, or the in-session merged dict will
        // show a thermal/special value before Save persists user choice.
        SeedPartyTemplateFromLegacy(merged, "InvoiceTemplateIdCustomer", "InvoiceTemplateId");
        SeedPartyTemplateFromLegacy(merged, "InvoiceTemplateIdDealer", "InvoiceTemplateId");
        // The thermal party keys get two fallbacks, the thermal template id and then the plain
        // template id. Unlike the web seeding, these calls get no fromDb, so they work from merged
        // alone.
        SeedPartyTemplateFromLegacy(merged, "InvoiceThermalTemplateIdCustomer", "InvoiceThermalTemplateId", "InvoiceTemplateId");
        SeedPartyTemplateFromLegacy(merged, "InvoiceThermalTemplateIdDealer", "InvoiceThermalTemplateId", "InvoiceTemplateId");

        // Desktop “sub settings” (font sizes, colors, visible columns) belong under printer defaults.
        // Copy legacy labels when present so operators see their formatting choices in the new tab.
        // Defaults are already seeded above; adjust desktop barcode/QR label defaults to match desktop UI.
        // IMPORTANT: Do not apply these desktop "Advanced" defaults when the server already has explicit
        // legacy desktop keys (e.g. PrinterBarcodeShowProductCode=1). Otherwise the Printer → barcode tab
        // ends up showing Item name while the Advanced dialog remembers the barcode/product code setting.
        if (!hadBarcodeShowProductCode
            && merged.TryGetValue("PrinterBarcodeShowBarcodeText", out var barcodeShow)
            && !string.IsNullOrWhiteSpace(barcodeShow))
        {
            // Copies only when the server did not send PrinterBarcodeShowProductCode and the text
            // flag is non-blank. In that case a value seeded from RequiredSettings is overwritten.
            // Example: the server has PrinterBarcodeShowBarcodeText "true" and no product code
            // key, so the product code key becomes "true".
            merged["PrinterBarcodeShowProductCode"] = barcodeShow;
        }

        if (!hadQrShowProductCode
            && merged.TryGetValue("PrinterQrShowQrText", out var qrShow)
            && !string.IsNullOrWhiteSpace(qrShow))
        {
            // Same rule for QR labels: the product code flag takes the QR text value only when the
            // server did not send the product code key.
            merged["PrinterQrShowProductCode"] = qrShow;
        }

        // GetValueOrDefault returns null for a missing key, and IsNullOrWhiteSpace treats that as
        // blank. BillingDefaultPrinter is hidden in the loop below, so this copy is the only way
        // its value reaches the editors.
        if (string.IsNullOrWhiteSpace(merged.GetValueOrDefault("PrinterBillStandardPrinter"))
            && !string.IsNullOrWhiteSpace(merged.GetValueOrDefault("BillingDefaultPrinter")))
        {
            merged["PrinterBillStandardPrinter"] = merged["BillingDefaultPrinter"];
        }

        // The session copy receives every merged value, seeded defaults included, so it matches
        // what the editors will show. Existing entries are overwritten key by key and never
        // removed. An existing Settings dictionary keeps its own comparer.
        var boot = SessionContext.Bootstrap;
        if (boot is not null)
        {
            boot.Settings ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in merged)
                boot.Settings[kv.Key] = kv.Value;
        }

        // Build tabs lazily: only create the table when we actually add a visible control.
        // This makes opening Settings a lot faster (no 100s of unnecessary TableLayoutPanels).
        var tables = new Dictionary<string, TableLayoutPanel>(StringComparer.OrdinalIgnoreCase);
        // Case-insensitive alphabetical order sets the row order inside each category. It also
        // decides tab order, because a tab page is created when the first key of its category is
        // reached.
        foreach (var (key, value) in merged.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
        {
            // The master reuse key was already expanded into the two specific reuse keys above, so
            // only those two get rows.
            if (key.Equals("ReuseCancelledReturnedBillNumbers", StringComparison.OrdinalIgnoreCase))
                continue;

            if (key.Equals("InvoiceShowShipTo", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("InvoiceShowBusinessGst", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("InvoiceShowDiscountPercent", StringComparison.OrdinalIgnoreCase))
                continue;

            if (key.Equals("UiFavouriteScreens", StringComparison.OrdinalIgnoreCase))
                continue;

            if (key.Equals("EnableAldefenMilk", StringComparison.OrdinalIgnoreCase)
                || key.Equals("AldefenStaffRoleIds", StringComparison.OrdinalIgnoreCase)
                || key.Equals("EcommEnabled", StringComparison.OrdinalIgnoreCase)
                || key.Equals("B2bEnabled", StringComparison.OrdinalIgnoreCase)
                || key.Equals("EcommProductStoryEnabled", StringComparison.OrdinalIgnoreCase)
                || key.Equals("EcommCustomerProductRequestEnabled", StringComparison.OrdinalIgnoreCase)
                || key.Equals("EcommMultiProductImagesEnabled", StringComparison.OrdinalIgnoreCase)
                || key.Equals("EcommMaxImagesPerProduct", StringComparison.OrdinalIgnoreCase)
                || key.Equals("EcommShowComboPacks", StringComparison.OrdinalIgnoreCase)
                || key.Equals("EcommShowCoupons", StringComparison.OrdinalIgnoreCase)
                || key.Equals("EcommShowCustomerOrderCount", StringComparison.OrdinalIgnoreCase)
                || key.Equals("BillingRemarksEnabled", StringComparison.OrdinalIgnoreCase)
                || key.Equals("SupplierPurchaseAddsStock", StringComparison.OrdinalIgnoreCase)
                || key.Equals("PurchaseOrderPdfFooterEnabled", StringComparison.OrdinalIgnoreCase)
                || key.Equals("PurchaseOrderPdfFooterText", StringComparison.OrdinalIgnoreCase)
                || key.StartsWith("OutletInvoiceFy", StringComparison.OrdinalIgnoreCase))
                continue;

            // InvoiceSequenceScope gets a row only for power users. For everyone else it still
            // stays in _lazyMerged and the session settings.
            if (key.Equals("InvoiceSequenceScope", StringComparison.OrdinalIgnoreCase) && !SessionContext.IsPowerUser)
                continue;

            // Liter-specific pricing removed from settings UI (MilkRatePerLitre is hidden from user).
            if (key.Equals("EcommStockReduceOnOrder", StringComparison.OrdinalIgnoreCase))
                continue;

            if (key.Equals("MilkRatePerLitre", StringComparison.OrdinalIgnoreCase))
                continue;

            // Customer vs dealer invoice paper is chosen only on the Bill Numbering tab (per click) — hide the duplicate
            // Printer defaults rows for this legacy single-print key.
            if (key.Equals("InvoiceTemplateId", StringComparison.OrdinalIgnoreCase)
                || key.Equals("InvoiceThermalTemplateId", StringComparison.OrdinalIgnoreCase))
                continue;

            // Hidden per user request: keep DB keys but do not show in Settings UI.
            if (key.Equals("SettingsShowResetInvoiceSequenceButton", StringComparison.OrdinalIgnoreCase)
                || key.Equals("SettingsShowResetPaymentInSequenceButton", StringComparison.OrdinalIgnoreCase))
                continue;

            // Prefix match: every key starting with PaymentChargePercent is hidden, whatever
            // follows.
            if (key.StartsWith("PaymentChargePercent", StringComparison.OrdinalIgnoreCase))
                continue;

            // The optional purchase price row appears only when
            // UiShowPurchasePriceProductStockEntry is "true" or "1". A missing key hides it too.
            if (key.Equals("ProductStockPurchasePriceOptional", StringComparison.OrdinalIgnoreCase)
                && (!merged.TryGetValue("UiShowPurchasePriceProductStockEntry", out var stockEntryPurchaseUi)
                    || !(stockEntryPurchaseUi.Equals("true", StringComparison.OrdinalIgnoreCase) || stockEntryPurchaseUi == "1")))
                continue;

            // Per-device Custom order tiles: UI only (ShowCustomOrder* remain user-only, no per-device row).
            if (key.Equals("UiBillingProductCustomOrderMobile", StringComparison.OrdinalIgnoreCase)
                || key.Equals("UiProductStockEntryCustomOrderMobile", StringComparison.OrdinalIgnoreCase)
                || key.Equals("UiReceiveStockCustomOrderMobile", StringComparison.OrdinalIgnoreCase)
                || key.Equals("UiStockBalanceCustomOrderMobile", StringComparison.OrdinalIgnoreCase))
                continue;

            // Ecommerce hero crop size: UI sets all six together — hide duplicate legacy single-px rows.
            if (key.Equals("EcommHeroWebsiteHeightPx", StringComparison.OrdinalIgnoreCase)
                || key.Equals("EcommHeroWebsiteWidthPx", StringComparison.OrdinalIgnoreCase)
                || key.Equals("EcommHeroWebMobileHeightPx", StringComparison.OrdinalIgnoreCase)
                || key.Equals("EcommHeroWebMobileWidthPx", StringComparison.OrdinalIgnoreCase)
                || key.Equals("EcommHeroAppHeightPx", StringComparison.OrdinalIgnoreCase)
                || key.Equals("EcommHeroAppWidthPx", StringComparison.OrdinalIgnoreCase))
                continue;

            // Favourite Products profiles are stored as one JSON blob per profile (users choose the profile only).
            // Hide the legacy JSON rows so the user sees only Profile selection.
            if (key.Equals("UiBillingProductCardLayoutTemplateId", StringComparison.OrdinalIgnoreCase)
                || key.Equals("UiSalesOrderProductCardLayoutTemplateId", StringComparison.OrdinalIgnoreCase)
                || key.Equals("UiBillingProductCardLayoutJson", StringComparison.OrdinalIgnoreCase)
                || key.Equals("UiSalesOrderProductCardLayoutJson", StringComparison.OrdinalIgnoreCase)
                || key.Equals("UiBillingProductCardLayoutTemplateIdTablet", StringComparison.OrdinalIgnoreCase)
                || key.Equals("UiSalesOrderProductCardLayoutTemplateIdTablet", StringComparison.OrdinalIgnoreCase)
                || key.Equals("UiBillingProductCardLayoutJsonTablet", StringComparison.OrdinalIgnoreCase)
                || key.Equals("UiSalesOrderProductCardLayoutJsonTablet", StringComparison.OrdinalIgnoreCase))
                continue;

            // Per-device card preview size overlay: desktop card size now uses tablet tiers, so hide
            // the old desktop 1–5 ladder but keep the mobile toggle/key for existing data compatibility.
            if (key.Equals("UiBillingProductCardSizeTablet", StringComparison.OrdinalIgnoreCase)
                || key.Equals("UiSalesOrderProductCardSizeTablet", StringComparison.OrdinalIgnoreCase))
                continue;

            // The value already went into PrinterBarcodeShowProductCode or
            // PrinterBillStandardPrinter earlier, so the old key needs no row of its own.
            if (key.Equals("BillingDefaultPrinter", StringComparison.OrdinalIgnoreCase))
                continue;
            // Barcode/QR "text" shows/hides are driven by the Printer → Barcode/QR tabs ("Preview include").
            // Hide these from General to avoid confusion/duplicates.
            if (key.Equals("PrinterBarcodeShowBarcodeText", StringComparison.OrdinalIgnoreCase)
                || key.Equals("PrinterQrShowQrText", StringComparison.OrdinalIgnoreCase))
                continue;

            // Mobile card details follow whichever mobile image preview is enabled
            // (standard OR left-categories); hide them when neither is on.
            if (key.Equals("UiBillingProductCardSizeMobile", StringComparison.OrdinalIgnoreCase)
                || key.Equals("UiBillingProductSortMobile", StringComparison.OrdinalIgnoreCase)
                || key.Equals("UiBillingProductCategorySortMobile", StringComparison.OrdinalIgnoreCase)
                || key.Equals("UiBillingProductShowCategoryHeadersMobile", StringComparison.OrdinalIgnoreCase)
                || key.Equals("UiShowBillingProductOrderScreenMobile", StringComparison.OrdinalIgnoreCase))
            {
                // The truth test used throughout this loop accepts "true" in any case or "1".
                // Anything else counts as off, including "yes" or a missing key. Visibility comes
                // from the merged values at build time. Example: image on and left categories off
                // still shows these rows.
                var imgIsOn = merged.TryGetValue("UiShowProductImageBillingMobile", out var pimg) && (pimg.Equals("true", StringComparison.OrdinalIgnoreCase) || pimg == "1");
                var leftIsOn = merged.TryGetValue("UiBillingDisplayCategoryLeftMobile", out var limg) && (limg.Equals("true", StringComparison.OrdinalIgnoreCase) || limg == "1");
                if (!imgIsOn && !leftIsOn) continue;
            }

            // Mobile/tablet products-per-row rows follow the same mobile image preview toggles.
            if (key.Equals("UiBillingProductsPerRowMobile", StringComparison.OrdinalIgnoreCase)
                || key.Equals("UiBillingProductsPerRowTablet", StringComparison.OrdinalIgnoreCase))
            {
                // Same either-toggle rule as the mobile card rows, applied to the mobile and
                // tablet per-row counts.
                var imgIsOn = merged.TryGetValue("UiShowProductImageBillingMobile", out var pimg) && (pimg.Equals("true", StringComparison.OrdinalIgnoreCase) || pimg == "1");
                var leftIsOn = merged.TryGetValue("UiBillingDisplayCategoryLeftMobile", out var limg) && (limg.Equals("true", StringComparison.OrdinalIgnoreCase) || limg == "1");
                if (!imgIsOn && !leftIsOn) continue;
            }

            if (key.Equals("UiBillingShowCategoryImagesLeftMobile", StringComparison.OrdinalIgnoreCase)
                || key.Equals("UiBillingCategoryLeftFontSizeMobile", StringComparison.OrdinalIgnoreCase))
            {
                // Left-category image and font rows need the left layout itself to be on; turning
                // on product images alone does not show them.
                if (!merged.TryGetValue("UiBillingDisplayCategoryLeftMobile", out var leftIsOn) || !(leftIsOn.Equals("true", StringComparison.OrdinalIgnoreCase) || leftIsOn == "1"))
                    continue;
            }

            if (key.Equals("UiBillingProductsPerRowDesktop", StringComparison.OrdinalIgnoreCase))
            {
                // The desktop per-row count follows the desktop toggles, not the mobile ones.
                var imgIsOn = merged.TryGetValue("UiShowProductImageBillingDesktop", out var pimg) && (pimg.Equals("true", StringComparison.OrdinalIgnoreCase) || pimg == "1");
                var leftIsOn = merged.TryGetValue("UiBillingDisplayCategoryLeftDesktop", out var limg) && (limg.Equals("true", StringComparison.OrdinalIgnoreCase) || limg == "1");
                if (!imgIsOn && !leftIsOn) continue;
            }

            if (key.Equals("UiBillingShowCategoryImagesLeftDesktop", StringComparison.OrdinalIgnoreCase)
                || key.Equals("UiBillingCategoryLeftFontSizeDesktop", StringComparison.OrdinalIgnoreCase))
            {
                // As on mobile, the desktop left-category image and font rows depend only on the
                // desktop left layout toggle.
                if (!merged.TryGetValue("UiBillingDisplayCategoryLeftDesktop", out var leftIsOn) || !(leftIsOn.Equals("true", StringComparison.OrdinalIgnoreCase) || leftIsOn == "1"))
                    continue;
            }

            // Web ERP uses web-suffixed keys.
            if (key.Equals("UiBillingProductCardSizeWeb", StringComparison.OrdinalIgnoreCase)
                || key.Equals("UiBillingProductSortWeb", StringComparison.OrdinalIgnoreCase)
                || key.Equals("UiBillingProductShowCategoryHeadersWeb", StringComparison.OrdinalIgnoreCase)
                || key.Equals("UiBillingProductsPerRowWeb", StringComparison.OrdinalIgnoreCase))
            {
                // The billing web rows follow the web toggles, which were seeded from desktop
                // values above when no web row was stored.
                var imgIsOn = merged.TryGetValue("UiShowProductImageBillingWeb", out var pimg) && (pimg.Equals("true", StringComparison.OrdinalIgnoreCase) || pimg == "1");
                var leftIsOn = merged.TryGetValue("UiBillingDisplayCategoryLeftWeb", out var limg) && (limg.Equals("true", StringComparison.OrdinalIgnoreCase) || limg == "1");
                if (!imgIsOn && !leftIsOn) continue;
            }

            if (key.Equals("UiBillingShowCategoryImagesLeftWeb", StringComparison.OrdinalIgnoreCase)
                || key.Equals("UiBillingCategoryLeftFontSizeWeb", StringComparison.OrdinalIgnoreCase))
            {
                if (!merged.TryGetValue("UiBillingDisplayCategoryLeftWeb", out var leftIsOn) || !(leftIsOn.Equals("true", StringComparison.OrdinalIgnoreCase) || leftIsOn == "1"))
                    continue;
            }

            // Two gates apply in turn: images or the left layout must be on, and then category
            // headers must be on or the sort must be "Category" in any case. Example: image on,
            // headers off and sort "Name" hides the row, while sort "category" shows it.
            if (key.Equals("UiBillingProductCategorySortWeb", StringComparison.OrdinalIgnoreCase))
            {
                var imgIsOn = merged.TryGetValue("UiShowProductImageBillingWeb", out var pimg) && (pimg.Equals("true", StringComparison.OrdinalIgnoreCase) || pimg == "1");
                var leftIsOn = merged.TryGetValue("UiBillingDisplayCategoryLeftWeb", out var limg) && (limg.Equals("true", StringComparison.OrdinalIgnoreCase) || limg == "1");
                if (!imgIsOn && !leftIsOn) continue;
                var headersIsOn = merged.TryGetValue("UiBillingProductShowCategoryHeadersWeb", out var hdr) && (hdr.Equals("true", StringComparison.OrdinalIgnoreCase) || hdr == "1");
                var sortIsCategory = merged.TryGetValue("UiBillingProductSortWeb", out var sort) && sort.Equals("Category", StringComparison.OrdinalIgnoreCase);
                if (!headersIsOn && !sortIsCategory) continue;
            }

            if (key.Equals("UiSalesOrderProductCardSizeWeb", StringComparison.OrdinalIgnoreCase)
                || key.Equals("UiSalesOrderProductSortWeb", StringComparison.OrdinalIgnoreCase)
                || key.Equals("UiSalesOrderProductShowCategoryHeadersWeb", StringComparison.OrdinalIgnoreCase)
                || key.Equals("UiSalesOrderProductsPerRowWeb", StringComparison.OrdinalIgnoreCase))
            {
                // The sales order web rows follow the sales order web toggles, separate from the
                // billing ones.
                var imgIsOn = merged.TryGetValue("UiShowProductImageSalesOrderWeb", out var pimg) && (pimg.Equals("true", StringComparison.OrdinalIgnoreCase) || pimg == "1");
                var leftIsOn = merged.TryGetValue("UiSalesOrderDisplayCategoryLeftWeb", out var limg) && (limg.Equals("true", StringComparison.OrdinalIgnoreCase) || limg == "1");
                if (!imgIsOn && !leftIsOn) continue;
            }

            if (key.Equals("UiSalesOrderShowCategoryImagesLeftWeb", StringComparison.OrdinalIgnoreCase)
                || key.Equals("UiSalesOrderCategoryLeftFontSizeWeb", StringComparison.OrdinalIgnoreCase))
            {
                // The sales order web left-category image and font rows depend only on the sales
                // order web left layout toggle.
                if (!merged.TryGetValue("UiSalesOrderDisplayCategoryLeftWeb", out var leftIsOn) || !(leftIsOn.Equals("true", StringComparison.OrdinalIgnoreCase) || leftIsOn == "1"))
                    continue;
            }

            // Same two gates as the billing web category sort, read from the sales order web keys.
            if (key.Equals("UiSalesOrderProductCategorySortWeb", StringComparison.OrdinalIgnoreCase))
            {
                var imgIsOn = merged.TryGetValue("UiShowProductImageSalesOrderWeb", out var pimg) && (pimg.Equals("true", StringComparison.OrdinalIgnoreCase) || pimg == "1");
                var leftIsOn = merged.TryGetValue("UiSalesOrderDisplayCategoryLeftWeb", out var limg) && (limg.Equals("true", StringComparison.OrdinalIgnoreCase) || limg == "1");
                if (!imgIsOn && !leftIsOn) continue;
                var headersIsOn = merged.TryGetValue("UiSalesOrderProductShowCategoryHeadersWeb", out var hdr) && (hdr.Equals("true", StringComparison.OrdinalIgnoreCase) || hdr == "1");
                var sortIsCategory = merged.TryGetValue("UiSalesOrderProductSortWeb", out var sort) && sort.Equals("Category", StringComparison.OrdinalIgnoreCase);
                if (!headersIsOn && !sortIsCategory) continue;
            }

            // Mobile category sort only matters when category headers are shown or products are sorted by category.
            if (key.Equals("UiBillingProductCategorySortMobile", StringComparison.OrdinalIgnoreCase))
            {
                // This key is also in the first mobile group above, so it appears only when an
                // image toggle is on and either headers are shown or the sort is "Category".
                var headersIsOn = merged.TryGetValue("UiBillingProductShowCategoryHeadersMobile", out var hdr) && (hdr.Equals("true", StringComparison.OrdinalIgnoreCase) || hdr == "1");
                var sortIsCategory = merged.TryGetValue("UiBillingProductSortMobile", out var sort) && sort.Equals("Category", StringComparison.OrdinalIgnoreCase);
                if (!headersIsOn && !sortIsCategory) continue;
            }

            // User-assigned rights: only show rows the account can read (power user always sees all).
            if (!SettingPermissionHelper.CanReadKey(key))
                continue;

            // The read-permission check runs last among the filters, so a key it blocks never
            // creates a tab. A category whose keys are all filtered out gets no tab page at all.
            var category = CategoryForKey(key);
            // The first visible key of a category builds the table, page and scroll panel. Later
            // keys of that category reuse the table from this dictionary.
            if (!tables.TryGetValue(category, out var table))
            {
                table = CreateSettingsTable();
                tables[category] = table;
                // Create the TabPage only when it will actually contain at least one visible control.
                var page = new TabPage(category) { Tag = category };
                // Keep printer key-values as a grid; add a printer logs button and a per-user note above it.
                var panel = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
                // Only the Printer tab gets the logs button and the per-user note. The button
                // exists for every user but is visible only to power or super users.
                if (string.Equals(category, "Printer", StringComparison.OrdinalIgnoreCase))
                {
                    var btnPrinterLogs = new Button
                    {
                        Text = "View printer logs (server)",
                        Dock = DockStyle.Top,
                        AutoSize = true,
                        Padding = new Padding(8, 4, 8, 4),
                        Visible = SessionContext.IsPowerUser || SessionContext.IsSuperUser,
                    };
                    btnPrinterLogs.Click += (_, _) =>
                    {
                        // The dialog is modal over this form and is disposed by the using
                        // declaration once it closes.
                        using var f = new PrinterLogsForm(_api);
                        f.ShowDialog(this);
                    };

                    var perUserNote = new Label
                    {
                        Text =
                            "These printer / barcode / QR settings are saved for your user login (not shared with other users). " +
                            "Use Users → Copy printer settings to copy between users.",
                        Dock = DockStyle.Top,
                        AutoSize = true,
                        Padding = new Padding(8, 8, 8, 4),
                        MaximumSize = new Size(900, 0),
                    };

                    // Add in reverse Dock=Top order so the visual top-to-bottom is:
                    // logs button, note, tableLayoutPanel.
                    panel.Controls.Add(table);
                    panel.Controls.Add(perUserNote);
                    // Dock=Top places a control added later above the controls added before it.
                    panel.Controls.Add(btnPrinterLogs);
                }
                else
                {
                    // Other categories hold just the table inside the scrolling panel.
                    panel.Controls.Add(table);
                }
                page.Controls.Add(panel);
                _tabs.TabPages.Add(page);
                // The table is registered with an empty pending list. No editor control for any
                // row is created in this method.
                _tabTables[category] = table;
                _deferredTabRows[category] = new List<KeyValuePair<string, string>>();
            }

            // The pair is queued in sorted key order with the merged value as it stood after all
            // the seeding steps.
            _deferredTabRows[category].Add(new KeyValuePair<string, string>(key, value));
        }

        // _lazyMerged holds the full dictionary, including every hidden key, not only the queued
        // rows.
        _lazyMerged = merged;
        // These two keys never get rows, because the loop skips them. Their values drive the reset
        // button visibility instead, with true passed as the third argument.
        _btnResetInvoiceSeq.Visible = ReadMergedBool(merged, "SettingsShowResetInvoiceSequenceButton", true);
        _btnResetPiSeq.Visible = ReadMergedBool(merged, "SettingsShowResetPaymentInSequenceButton", true);

        // Tabs are matched by TabTitle, so a page tagged "Company profile" is found whatever its
        // Text says.
        var hasCompanyProfileTab = _tabs.TabPages.Cast<TabPage>()
            .Any(p => TabTitle(p).Equals("Company profile", StringComparison.OrdinalIgnoreCase));
        // The security tab is ensured before the fallback company profile page is added.
        EnsureSecurityTab();
        // When no key mapped to the company profile category, an empty page with the matching Tag
        // is added so later title lookups still find it.
        if (!hasCompanyProfileTab)
            _tabs.TabPages.Add(new TabPage("Company profile") { Tag = "Company profile" });

        WireSettingsTabStrip();

        // The list is filled after every page exists, the security and company profile pages
        // included, so the search filter that follows works over the complete set.
        _allSettingTabs.Clear();
        foreach (TabPage pg in _tabs.TabPages)
            _allSettingTabs.Add(pg);
        ApplySettingsSearchFilter();
    }

    /// <summary>
    /// The Tag wins when it is a non-empty string; otherwise Text is used, and "" when Text is
    /// null. Example: Tag null and Text "Printer" gives "Printer", while Tag "" also falls back to
    /// Text.
    /// </summary>
    private static string TabTitle(TabPage page) => page.Tag as string is { Length: > 0 } t ? t : (page.Text ?? "");
}
