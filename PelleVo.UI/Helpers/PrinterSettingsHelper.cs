/*
 * Resolves printer names and sticker layouts from a settings JSON object or from a string
 * dictionary. Each JsonElement overload flattens the object through ReadDict into a
 * case-insensitive dictionary and calls the dictionary overload, so both inputs share one lookup
 * path. Get turns a null dictionary, a missing key or a null value into "". The Read helpers then
 * fall back to a default when the text is blank or does not parse. Installed printer names are
 * cached for 60 seconds under a lock, and FillPrinterCombo reads them from that cache.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Drawing.Printing;
using System.Windows.Forms;

namespace PelleVo.UI.Helpers;

/// <summary>Installed printer list and screen default resolution from bootstrap settings.</summary>
public static class PrinterSettingsHelper
{
    /// <summary>
    /// Sorted names from the last enumeration. It is read and replaced only while PrinterCacheLock
    /// is held.
    /// </summary>
    private static IReadOnlyList<string>? _cachedPrinterNames;
    private static long _cachedPrinterNamesAt;
    private static readonly object PrinterCacheLock = new();

    public static IReadOnlyList<string> InstalledPrinterNames()
    {
        lock (PrinterCacheLock)
        {
            // TickCount64 counts milliseconds since boot, so the age check is unaffected by
            // wall-clock changes. Example: a list built at 100000 is reused by a call at 159999,
            // and a call at 160000 enumerates again.
            var now = Environment.TickCount64;
            if (_cachedPrinterNames != null && now - _cachedPrinterNamesAt < 60_000)
                return _cachedPrinterNames;

            var list = new List<string>();
            // If enumeration throws, whatever names were collected before the throw (possibly
            // none) are still sorted and cached for the full 60 seconds. Callers get a list, not
            // an exception.
            try
            {
                foreach (string name in PrinterSettings.InstalledPrinters)
                {
                    if (!string.IsNullOrWhiteSpace(name)) list.Add(name);
                }
            }
            catch
            {
                // Printer spooler may be unavailable headless — keep empty cache.
            }

            list.Sort(StringComparer.OrdinalIgnoreCase);
            _cachedPrinterNames = list;
            _cachedPrinterNamesAt = now;
            return list;
        }
    }

    /// <summary>
    /// Rebuilds the items as an optional blank entry followed by the cached installed names, then
    /// selects the configured printer. BeginUpdate and EndUpdate sit in try/finally, so redraw
    /// resumes even if filling fails.
    /// </summary>
    public static void FillPrinterCombo(ComboBox cmb, string? selected, bool includeBlankDefault = true)
    {
        ArgumentNullException.ThrowIfNull(cmb);
        cmb.BeginUpdate();
        try
        {
            cmb.Items.Clear();
            if (includeBlankDefault)
                cmb.Items.Add("");

            foreach (string name in InstalledPrinterNames())
                cmb.Items.Add(name);

            // A null or blank selection picks index 0. That is the blank entry when
            // includeBlankDefault is true, otherwise the first printer.
            var sel = (selected ?? "").Trim();
            if (sel.Length > 0)
            {
                var idx = -1;
                // The match ignores case, so a setting of "hp laser" selects an installed "HP
                // Laser" and the combo shows the installed spelling.
                for (var i = 0; i < cmb.Items.Count; i++)
                {
                    if (string.Equals(cmb.Items[i]?.ToString(), sel, StringComparison.OrdinalIgnoreCase))
                    {
                        idx = i;
                        break;
                    }
                }
                // Keep configured name even if offline / not in cached list.
                if (idx < 0)
                {
                    cmb.Items.Add(sel);
                    idx = cmb.Items.Count - 1;
                }
                cmb.SelectedIndex = idx;
            }
            else if (cmb.Items.Count > 0)
            {
                cmb.SelectedIndex = 0;
            }
        }
        finally
        {
            cmb.EndUpdate();
        }
    }

    /// <summary>
    /// Trims and upper-cases the value before comparing. "80mm", " 58MM " and anything starting
    /// with THERMAL, such as "thermal_custom", count as thermal; "A4" and null do not. The prefix
    /// test alone already covers the three explicit THERMAL names.
    /// </summary>
    public static bool IsThermalPaper(string? paperSize)
    {
        var p = (paperSize ?? "").Trim().ToUpperInvariant();
        return p is "80MM" or "58MM" or "THERMAL" or "THERMAL_80" or "THERMAL_58" || p.StartsWith("THERMAL", StringComparison.Ordinal);
    }

    /// <summary>
    /// A null or non-object element is passed on as a null dictionary, so only the built-in
    /// fallback applies and the result is "".
    /// </summary>
    public static string ResolveBillPrinter(JsonElement? settingsOrBootstrapSettings, string? paperSize)
    {
        if (settingsOrBootstrapSettings is { ValueKind: JsonValueKind.Object } root)
            return ResolveBillPrinter(ReadDict(root), paperSize);
        return ResolveBillPrinter((IReadOnlyDictionary<string, string>?)null, paperSize);
    }

    /// <summary>
    /// Looks up the paper-specific key first, then BillingDefaultPrinter, then returns "". Example:
    /// paper "58mm" with PrinterBillThermalPrinter blank and BillingDefaultPrinter " Counter "
    /// returns "Counter".
    /// </summary>
    public static string ResolveBillPrinter(IReadOnlyDictionary<string, string>? settings, string? paperSize)
    {
        var thermal = IsThermalPaper(paperSize);
        var key = thermal ? "PrinterBillThermalPrinter" : "PrinterBillStandardPrinter";
        var configured = Get(settings, key);
        if (!string.IsNullOrWhiteSpace(configured))
            return configured.Trim();

        var defaultKey = Get(settings, "BillingDefaultPrinter");
        if (!string.IsNullOrWhiteSpace(defaultKey))
            return defaultKey.Trim();

        return "";
    }

    public static string ResolveBarcodePrinter(JsonElement? settingsOrBootstrapSettings)
    {
        if (settingsOrBootstrapSettings is { ValueKind: JsonValueKind.Object } root)
            return ResolveBarcodePrinter(ReadDict(root));
        return ResolveBarcodePrinter((IReadOnlyDictionary<string, string>?)null);
    }

    /// <summary>
    /// Returns the trimmed PrinterBarcodePrinterName, or "" when it is missing or blank. It does
    /// not fall back to the bill printer keys.
    /// </summary>
    public static string ResolveBarcodePrinter(IReadOnlyDictionary<string, string>? settings)
    {
        var barcode = Get(settings, "PrinterBarcodePrinterName");
        return !string.IsNullOrWhiteSpace(barcode) ? barcode.Trim() : "";
    }

    public static BarcodeStickerLayout ReadBarcodeLayout(JsonElement? settingsOrBootstrapSettings)
    {
        if (settingsOrBootstrapSettings is { ValueKind: JsonValueKind.Object } root)
            return ReadBarcodeLayout(ReadDict(root));
        return ReadBarcodeLayout((IReadOnlyDictionary<string, string>?)null);
    }

    public static BarcodeStickerLayout ReadBarcodeLayout(IReadOnlyDictionary<string, string>? settings)
    {
        // Sizes are clamped after parsing. For example, PrinterBarcodeLabelsPerRow "15" becomes
        // 10, "0" becomes 1, and "abc" becomes the default 3. Font sizes are not clamped.
        // ShowBarcodeText reads PrinterBarcodeShowProductCode when it has any text, and
        // PrinterBarcodeShowBarcodeText otherwise.
        return new BarcodeStickerLayout
        {
            LabelsPerRow = Math.Clamp(ReadInt(settings, "PrinterBarcodeLabelsPerRow", 3), 1, 10),
            WidthMm = Math.Clamp(ReadDouble(settings, "PrinterBarcodeStickerWidthMm", 34), 10, 120),
            HeightMm = Math.Clamp(ReadDouble(settings, "PrinterBarcodeStickerHeightMm", 25), 10, 120),
            BarcodeHeightPercent = Math.Clamp(ReadDouble(settings, "PrinterBarcodeHeightPercent", 22), 8, 50),
            ShowShopName = ReadBool(settings, "PrinterBarcodeShowShopName", true),
            ShowProductName = ReadBool(settings, "PrinterBarcodeShowProductName", true),
            ShowUnit = ReadBool(settings, "PrinterBarcodeShowUnit", true),
            ShowBarcode = ReadBool(settings, "PrinterBarcodeShowBarcode", true),
            ShowBarcodeText = ReadShowProductCode(settings, "PrinterBarcodeShowProductCode", "PrinterBarcodeShowBarcodeText", true),
            ShowMrp = ReadBool(settings, "PrinterBarcodeShowMrp", true),
            ShowSellingPrice = ReadBool(settings, "PrinterBarcodeShowSellingPrice", true),
            ShowPackedDate = ReadBool(settings, "PrinterBarcodeShowPackedDate", true),
            ShowExpiryDate = ReadBool(settings, "PrinterBarcodeShowExpiryDate", true),
            ShowItemCode = ReadBool(settings, "PrinterBarcodeShowItemCode", false),
            ShowBatchNumber = ReadBool(settings, "PrinterBarcodeShowBatchNumber", false),
            ShowHsn = ReadBool(settings, "PrinterBarcodeShowHsn", false),
            IncludeUnitInScanCode = ReadBool(settings, "PrinterBarcodeIncludeUnitInScanCode", false),
            FontShopPt = ReadFloat(settings, "PrinterBarcodeFontShopPt", 6f),
            FontProductPt = ReadFloat(settings, "PrinterBarcodeFontProductPt", 5f),
            FontPricePt = ReadFloat(settings, "PrinterBarcodeFontPricePt", 4f),
            FontDatePt = ReadFloat(settings, "PrinterBarcodeFontDatePt", 4f),
            FontHriPt = ReadFloat(settings, "PrinterBarcodeFontHriPt", 3.5f),
            FontItemCodePt = ReadFloat(settings, "PrinterBarcodeFontItemCodePt", 4f),
            BoldShop = ReadBool(settings, "PrinterBarcodeBoldShop", true),
            BoldProduct = ReadBool(settings, "PrinterBarcodeBoldProduct", true),
            BoldPrice = ReadBool(settings, "PrinterBarcodeBoldPrice", true),
            BoldDate = ReadBool(settings, "PrinterBarcodeBoldDate", true),
        };
    }

    public static string ResolveQrPrinter(JsonElement? settingsOrBootstrapSettings)
    {
        if (settingsOrBootstrapSettings is { ValueKind: JsonValueKind.Object } root)
            return ResolveQrPrinter(ReadDict(root));
        return ResolveQrPrinter((IReadOnlyDictionary<string, string>?)null);
    }

    /// <summary>
    /// Same rule as the barcode printer: the trimmed PrinterQrPrinterName or "", with no further
    /// fallback.
    /// </summary>
    public static string ResolveQrPrinter(IReadOnlyDictionary<string, string>? settings)
    {
        var qr = Get(settings, "PrinterQrPrinterName");
        return !string.IsNullOrWhiteSpace(qr) ? qr.Trim() : "";
    }

    public static QrStickerLayout ReadQrLayout(JsonElement? settingsOrBootstrapSettings)
    {
        if (settingsOrBootstrapSettings is { ValueKind: JsonValueKind.Object } root)
            return ReadQrLayout(ReadDict(root));
        return ReadQrLayout((IReadOnlyDictionary<string, string>?)null);
    }

    public static QrStickerLayout ReadQrLayout(IReadOnlyDictionary<string, string>? settings)
    {
        // The QR defaults are one 40x40 mm label per row. Labels per row are clamped to 1-20, the
        // gaps to 0-20 mm and the QR size to 15-70 percent, and font sizes are left unclamped.
        // ShowQrText uses the same product-code-first rule as the barcode layout.
        return new QrStickerLayout
        {
            LabelsPerRow = Math.Clamp(ReadInt(settings, "PrinterQrLabelsPerRow", 1), 1, 20),
            WidthMm = Math.Clamp(ReadDouble(settings, "PrinterQrStickerWidthMm", 40), 10, 120),
            HeightMm = Math.Clamp(ReadDouble(settings, "PrinterQrStickerHeightMm", 40), 10, 120),
            GapXMm = Math.Clamp(ReadDouble(settings, "PrinterQrLabelGapXMm", 2.5), 0, 20),
            GapYMm = Math.Clamp(ReadDouble(settings, "PrinterQrLabelGapYMm", 2), 0, 20),
            QrSizePercent = Math.Clamp(ReadDouble(settings, "PrinterQrSizePercent", 42), 15, 70),
            ShowShopName = ReadBool(settings, "PrinterQrShowShopName", true),
            ShowProductName = ReadBool(settings, "PrinterQrShowProductName", true),
            ShowUnit = ReadBool(settings, "PrinterQrShowUnit", true),
            ShowQr = ReadBool(settings, "PrinterQrShowQr", true),
            ShowQrText = ReadShowProductCode(settings, "PrinterQrShowProductCode", "PrinterQrShowQrText", true),
            ShowMrp = ReadBool(settings, "PrinterQrShowMrp", true),
            ShowSellingPrice = ReadBool(settings, "PrinterQrShowSellingPrice", true),
            ShowPackedDate = ReadBool(settings, "PrinterQrShowPackedDate", true),
            ShowExpiryDate = ReadBool(settings, "PrinterQrShowExpiryDate", true),
            ShowItemCode = ReadBool(settings, "PrinterQrShowItemCode", false),
            ShowBatchNumber = ReadBool(settings, "PrinterQrShowBatchNumber", false),
            ShowHsn = ReadBool(settings, "PrinterQrShowHsn", false),
            IncludeUnitInScanCode = ReadBool(settings, "PrinterQrIncludeUnitInScanCode", false),
            FontShopPt = ReadFloat(settings, "PrinterQrFontShopPt", 7f),
            FontProductPt = ReadFloat(settings, "PrinterQrFontProductPt", 6f),
            FontPricePt = ReadFloat(settings, "PrinterQrFontPricePt", 5.5f),
            FontDatePt = ReadFloat(settings, "PrinterQrFontDatePt", 5.5f),
            FontHriPt = ReadFloat(settings, "PrinterQrFontHriPt", 5f),
            FontItemCodePt = ReadFloat(settings, "PrinterQrFontItemCodePt", 5f),
            BoldShop = ReadBool(settings, "PrinterQrBoldShop", true),
            BoldProduct = ReadBool(settings, "PrinterQrBoldProduct", true),
            BoldPrice = ReadBool(settings, "PrinterQrBoldPrice", true),
            BoldDate = ReadBool(settings, "PrinterQrBoldDate", true),
        };
    }

    /// <summary>
    /// Flattens only top-level properties into strings. Booleans become "true" or "false", which
    /// ReadBool accepts. Numbers keep their JSON text, which the invariant-culture parsers read.
    /// Null becomes "", and nested objects or arrays become their JSON text. Names that differ only
    /// in case collapse, and the last one wins.
    /// </summary>
    private static Dictionary<string, string> ReadDict(JsonElement obj)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (JsonProperty p in obj.EnumerateObject())
        {
            d[p.Name] = p.Value.ValueKind switch
            {
                JsonValueKind.String => p.Value.GetString() ?? "",
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                JsonValueKind.Number => p.Value.ToString(),
                JsonValueKind.Null => "",
                _ => p.Value.ToString() ?? ""
            };
        }
        return d;
    }

    /// <summary>
    /// Returns an empty case-insensitive dictionary for non-object input, so callers can look up
    /// keys without a null check.
    /// </summary>
    public static IReadOnlyDictionary<string, string> ToDictionary(JsonElement? settingsOrBootstrapSettings)
    {
        if (settingsOrBootstrapSettings is { ValueKind: JsonValueKind.Object } root)
            return ReadDict(root);
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A null dictionary, a missing key and a null value all give "", which every Read helper
    /// treats as "use the fallback".
    /// </summary>
    private static string Get(IReadOnlyDictionary<string, string>? settings, string key)
    {
        if (settings == null) return "";
        return settings.TryGetValue(key, out string? value) ? value ?? "" : "";
    }

    /// <summary>
    /// The primary key wins whenever it holds any non-blank text, even text that does not parse.
    /// Example: primary "maybe" with legacy "false" returns the fallback true, and the legacy key
    /// is never read.
    /// </summary>
    private static bool ReadShowProductCode(
        IReadOnlyDictionary<string, string>? settings,
        string primaryKey,
        string legacyKey,
        bool fallback)
    {
        if (Get(settings, primaryKey).Trim().Length > 0)
            return ReadBool(settings, primaryKey, fallback);
        return ReadBool(settings, legacyKey, fallback);
    }

    /// <summary>
    /// Accepts true, yes and 1, or false, no and 0, ignoring surrounding spaces and the case of the
    /// words. Anything else, such as "on" or "2", returns the fallback.
    /// </summary>
    private static bool ReadBool(IReadOnlyDictionary<string, string>? settings, string key, bool fallback)
    {
        var raw = Get(settings, key).Trim();
        if (raw.Length == 0) return fallback;
        if (raw.Equals("true", StringComparison.OrdinalIgnoreCase) || raw == "1" || raw.Equals("yes", StringComparison.OrdinalIgnoreCase)) return true;
        if (raw.Equals("false", StringComparison.OrdinalIgnoreCase) || raw == "0" || raw.Equals("no", StringComparison.OrdinalIgnoreCase)) return false;
        return fallback;
    }

    /// <summary>
    /// Uses integer style with the invariant culture, so "3" and " -2 " parse, while "3.0" and
    /// "1,000" fail and return the fallback.
    /// </summary>
    private static int ReadInt(IReadOnlyDictionary<string, string>? settings, string key, int fallback)
        => int.TryParse(Get(settings, key).Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int v) ? v : fallback;

    /// <summary>
    /// Float style with the invariant culture accepts "34.5" and "1e2" but rejects "34,5", which
    /// returns the fallback before the caller clamps.
    /// </summary>
    private static double ReadDouble(IReadOnlyDictionary<string, string>? settings, string key, double fallback)
        => double.TryParse(Get(settings, key).Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v) ? v : fallback;

    /// <summary>
    /// Follows the same parsing rules as ReadDouble, but yields a float for the font point sizes.
    /// </summary>
    private static float ReadFloat(IReadOnlyDictionary<string, string>? settings, string key, float fallback)
        => float.TryParse(Get(settings, key).Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float v) ? v : fallback;
}
