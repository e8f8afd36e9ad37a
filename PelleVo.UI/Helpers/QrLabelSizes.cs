/*
 * Holds the preset sticker sizes and the string keys under which QR label print options are
 * stored, plus helpers that clamp millimetre sizes, gaps and labels-per-row into fixed ranges. A
 * size is chosen with Find, turned into millimetres by Resolve (null for the "settings" preset),
 * and copied onto a QrStickerLayout by ApplyToLayout. Per-size row counts go to and from a JSON
 * object through ParseSizeRowMap and SerializeSizeRowMap, both clamping every value.
 * FitTemplateHtmlToLabel injects a style block that sets the page to the label size and scales the
 * template's `.tag` element to fit. QrStickerLayout holds the layout values and derives the width
 * and height of one printed row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PelleVo.UI.Helpers;

/// <summary>Preset sticker sizes (mm) for QR label printing.</summary>
public static class QrLabelSizes
{
    /// <summary>
    /// Key strings only; the values stored under them are read and written outside these helpers.
    /// </summary>
    public const string SettingSelectedId = "PrinterQrSelectedLabelSizeId";
    public const string SettingLabelsPerRow = "PrinterQrLabelsPerRow";
    public const string SettingQuantity = "PrinterQrStickerQuantity";
    /// <summary>JSON map of label preset/custom id → labels per row (e.g. {"2x1in":1,"settings":2}).</summary>
    public const string SettingSizeRowMap = "PrinterQrLabelSizeRowMap";
    public const string SettingCustomWidth = "PrinterQrCustomWidthMm";
    public const string SettingCustomHeight = "PrinterQrCustomHeightMm";
    public const string SettingGapXMm = "PrinterQrLabelGapXMm";
    public const string SettingGapYMm = "PrinterQrLabelGapYMm";
    /// <summary>
    /// Upper bound enforced by ClampLabelsPerRow, and so by every map and layout path that goes
    /// through it.
    /// </summary>
    public const int MaxLabelsPerRow = 20;

    /// <summary>
    /// Entry 0, "settings", has no size and is the fallback for both Find and Resolve, so it must
    /// stay first; "custom" has no size either and takes its dimensions from the caller. Inch
    /// presets use exact conversions, e.g. 2 in = 50.8 mm.
    /// </summary>
    public static readonly QrLabelSizePreset[] Presets =
    {
        new() { Id = "settings", Label = "From settings" },
        new() { Id = "40x30", Label = "40 × 30 mm", WidthMm = 40, HeightMm = 30 },
        new() { Id = "40x40", Label = "40 × 40 mm", WidthMm = 40, HeightMm = 40 },
        new() { Id = "50x25", Label = "50 × 25 mm", WidthMm = 50, HeightMm = 25 },
        new() { Id = "50x30", Label = "50 × 30 mm", WidthMm = 50, HeightMm = 30 },
        new() { Id = "50x50", Label = "50 × 50 mm", WidthMm = 50, HeightMm = 50 },
        new() { Id = "60x40", Label = "60 × 40 mm", WidthMm = 60, HeightMm = 40 },
        new() { Id = "70x50", Label = "70 × 50 mm", WidthMm = 70, HeightMm = 50 },
        new() { Id = "2x1in", Label = "2 × 1 in (51 × 25 mm)", WidthMm = 50.8, HeightMm = 25.4 },
        new() { Id = "3x2in", Label = "3 × 2 in (76 × 51 mm)", WidthMm = 76.2, HeightMm = 50.8 },
        new() { Id = "3x4in", Label = "3 × 4 in (76 × 102 mm)", WidthMm = 76.2, HeightMm = 101.6 },
        new() { Id = "custom", Label = "Custom size…", IsCustom = true },
    };

    /// <summary>
    /// An empty catalog is treated like a null one and replaced by Presets; an unknown id returns
    /// the first entry instead of null, so callers always get a preset.
    /// </summary>
    public static QrLabelSizePreset Find(string id, IEnumerable<QrLabelSizePreset>? catalog = null)
    {
        var list = (catalog ?? Presets).ToList();
        if (list.Count == 0)
            list = Presets.ToList();
        return list.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase))
            ?? list[0];
    }

    /// <summary>
    /// Rejects NaN, infinity and non-positive values by returning the fallback, which is not itself
    /// clamped; otherwise rounds to 2 decimals and limits to 10–200 mm, e.g. 5 → 10, 250.456 → 200,
    /// 33.337 → 33.34.
    /// </summary>
    public static double ClampMm(double n, double fallback = 40)
    {
        if (double.IsNaN(n) || double.IsInfinity(n) || n <= 0)
            return fallback;
        return Math.Clamp(Math.Round(n, 2), 10, 200);
    }

    /// <summary>
    /// Values below 1 return the fallback unchanged; others are capped at MaxLabelsPerRow, e.g. 0 →
    /// 1, 25 → 20.
    /// </summary>
    public static int ClampLabelsPerRow(int n, int fallback = 1)
    {
        if (n < 1)
            return fallback;
        return Math.Clamp(n, 1, MaxLabelsPerRow);
    }

    public static Dictionary<string, int> ParseSizeRowMap(string? raw)
    {
        // Keys compare case-insensitively, so "2X1IN" and "2x1in" in the JSON collapse to one
        // entry, the later one winning.
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(raw))
            return map;
        // Malformed JSON throws inside Parse before any entry is added, so the catch yields an
        // empty map.
        try
        {
            using var doc = JsonDocument.Parse(raw);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return map;
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                // Non-integral numbers such as 1.5 fail TryGetInt32 and are skipped, as are
                // booleans, nulls, arrays and objects.
                if (prop.Value.ValueKind == JsonValueKind.Number && prop.Value.TryGetInt32(out var rows))
                {
                    map[prop.Name] = ClampLabelsPerRow(rows);
                    continue;
                }

                // Numeric strings are accepted too, e.g. {"40x30":"3"} gives 3; a zero or negative
                // count becomes 1.
                if (prop.Value.ValueKind == JsonValueKind.String
                    && int.TryParse(prop.Value.GetString(), out var parsed))
                {
                    map[prop.Name] = ClampLabelsPerRow(parsed);
                }
            }
        }
        catch
        {
            // ignore invalid JSON
        }

        return map;
    }

    public static string SerializeSizeRowMap(IReadOnlyDictionary<string, int> map)
    {
        // Rebuilding with a case-insensitive comparer collapses keys that differ only in case, and
        // clamping means a stored 0 is written as 1.
        var clean = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in map)
            clean[kv.Key] = ClampLabelsPerRow(kv.Value);
        return JsonSerializer.Serialize(clean);
    }

    /// <summary>
    /// Unlike ClampMm, zero is valid here; negatives and non-finite values return the fallback, and
    /// the result is capped at 20 mm.
    /// </summary>
    public static double ClampGapMm(double n, double fallback = 2.5)
    {
        if (double.IsNaN(n) || double.IsInfinity(n) || n < 0)
            return fallback;
        return Math.Clamp(Math.Round(n, 2), 0, 20);
    }

    /// <summary>Resolve print size (mm) for a preset; null if preset is "settings" (use user settings).</summary>
    public static (double W, double H)? Resolve(QrLabelSizePreset? preset, double customWidthMm, double customHeightMm)
    {
        if (preset == null)
            preset = Presets[0];
        if (string.Equals(preset.Id, "settings", StringComparison.OrdinalIgnoreCase))
            return null;
        // Custom dimensions come from the arguments, not the preset; a non-positive custom width
        // falls back to 40 mm.
        if (preset.IsCustom)
            return (ClampMm(customWidthMm), ClampMm(customHeightMm));
        // A non-custom preset without a size is treated as 40 × 40 mm.
        return (ClampMm(preset.WidthMm ?? 40), ClampMm(preset.HeightMm ?? 40));
    }

    /// <summary>Apply a resolved label size and labels per row to a layout.</summary>
    public static void ApplyToLayout(
        QrStickerLayout layout,
        (double W, double H)? size,
        int? labelsPerRow = null)
    {
        if (layout == null)
            return;
        // A null size leaves the layout's existing width and height as they are.
        if (size is { } sz)
        {
            layout.WidthMm = sz.W;
            layout.HeightMm = sz.H;
        }

        // A requested count below 1 keeps the layout's current count when that is positive, else
        // 1.
        if (labelsPerRow is { } rows)
            layout.LabelsPerRow = ClampLabelsPerRow(rows, layout.LabelsPerRow > 0 ? layout.LabelsPerRow : 1);
    }

    public static string FitTemplateHtmlToLabel(string? html, double widthMm, double heightMm)
    {
        if (string.IsNullOrWhiteSpace(html))
            return html ?? "";

        // The default fallback is also 40, so non-positive or non-finite sizes render a 40 mm
        // label.
        widthMm = ClampMm(widthMm, 40);
        heightMm = ClampMm(heightMm, 40);

        var srcWPx = 0d;
        var srcHPx = 0d;

        // The pattern needs `.tag{` with no space before the brace and width declared before
        // height, both in px; the first matching rule wins.
        var tagMatch = System.Text.RegularExpressions.Regex.Match(
            html,
            @"\.tag\{[^}]*width\s*:\s*(\d+(?:\.\d+)?)px[^}]*height\s*:\s*(\d+(?:\.\d+)?)px",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (tagMatch.Success)
        {
            srcWPx = double.Parse(tagMatch.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            srcHPx = double.Parse(tagMatch.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
        }
        else
        {
            // Fall back to an @page size given in px.
            var pageMatch = System.Text.RegularExpressions.Regex.Match(
                html,
                @"@page\{[^}]*size\s*:\s*(\d+(?:\.\d+)?)px\s+(\d+(?:\.\d+)?)px",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (pageMatch.Success)
            {
                srcWPx = double.Parse(pageMatch.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                srcHPx = double.Parse(pageMatch.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        // Targets use 4 px per mm. For a 50 × 25 mm label and a 300 × 150 px tag: target 200 ×
        // 100, scale = min(0.6667, 0.6667), written as "0.66667".
        var tgtWPx = widthMm * 4.0;
        var tgtHPx = heightMm * 4.0;
        // With no source size found the tag is not scaled but the page size is still forced.
        var scale = srcWPx > 0 && srcHPx > 0 ? Math.Min(tgtWPx / srcWPx, tgtHPx / srcHPx) : 1.0;

        var wMm = widthMm.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        var hMm = heightMm.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        var scaleStr = scale.ToString("0.#####", System.Globalization.CultureInfo.InvariantCulture);

        // The `!important` flags let these rules win over the template's own @page and body
        // styles.
        var style =
            "<style id=\"dorrevia-label-fit\">" +
            $"@page{{margin:0!important;size:{wMm}mm {hMm}mm!important}}" +
            $"html,body{{margin:0!important;padding:0!important;width:{wMm}mm;height:{hMm}mm;overflow:hidden;background:#fff!important}}" +
            "@media screen{html,body{padding:0!important;background:#fff!important}}" +
            "body{display:block!important}" +
            $".tag{{transform-origin:top left!important;transform:scale({scaleStr})!important;margin:0!important;box-shadow:none!important}}" +
            "</style>";

        // Inserting before the first </head> keeps the block inside the head; documents without
        // one get it prepended.
        var closeHead = html.IndexOf("</head>", StringComparison.OrdinalIgnoreCase);
        if (closeHead >= 0)
            return html.Insert(closeHead, style);
        return style + html;
    }
}

public sealed class QrStickerLayout
{
    /// <summary>Labels per row across (default 2).</summary>
    public int LabelsPerRow { get; set; } = 2;
    /// <summary>
    /// Read by PrintRowWidthMm and WidthCm; ApplyToLayout writes already-clamped values here.
    /// </summary>
    public double WidthMm { get; set; } = 40;
    /// <summary>Sticker size in cm.</summary>
    public double WidthCm => WidthMm / 10.0;
    /// <summary>
    /// Millimetres divided by 10, e.g. 25.4 mm → 2.54 cm.
    /// </summary>
    public double HeightCm => HeightMm / 10.0;
    public double HeightMm { get; set; } = 40;
    /// <summary>
    /// The row computations clamp this to 0–20 mm without changing the stored value.
    /// </summary>
    public double GapXMm { get; set; } = 2.5;
    public double GapYMm { get; set; } = 2;
    public double QrSizePercent { get; set; } = 42;
    public bool ShowShopName { get; set; } = true;
    public bool ShowProductName { get; set; } = true;
    public bool ShowUnit { get; set; } = true;
    public bool ShowQr { get; set; } = true;
    public bool ShowQrText { get; set; } = true;
    public bool ShowMrp { get; set; } = true;
    public bool ShowSellingPrice { get; set; } = true;
    public bool ShowPackedDate { get; set; } = true;
    public bool ShowExpiryDate { get; set; } = true;
    public bool ShowItemCode { get; set; }
    public bool ShowBatchNumber { get; set; }
    public bool ShowHsn { get; set; }
    public bool IncludeUnitInScanCode { get; set; }
    public float FontShopPt { get; set; } = 7;
    public float FontProductPt { get; set; } = 6;
    public float FontPricePt { get; set; } = 5.5f;
    public float FontDatePt { get; set; } = 5.5f;
    public float FontHriPt { get; set; } = 5f;
    public float FontItemCodePt { get; set; } = 5f;
    public bool BoldShop { get; set; } = true;
    public bool BoldProduct { get; set; } = true;
    public bool BoldPrice { get; set; } = true;
    public bool BoldDate { get; set; } = true;
    /// <summary>
    /// A count of 0 or less still counts as one label; gaps only fall between labels, e.g. 40 mm ×
    /// 3 + 2.5 mm × 2 = 125 mm.
    /// </summary>
    public double PrintRowWidthMm => WidthMm * Math.Max(1, LabelsPerRow)
        + (LabelsPerRow > 1 ? Math.Clamp(GapXMm, 0, 20) * (LabelsPerRow - 1) : 0);
    /// <summary>
    /// One label height plus one vertical gap, e.g. 40 + 2 = 42 mm.
    /// </summary>
    public double PrintRowHeightMm => HeightMm + Math.Clamp(GapYMm, 0, 20);
}
