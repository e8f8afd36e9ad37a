/*
 * Builds, normalizes and previews the JSON layout of a billing product card. The layout is a body
 * object with card-level size, padding, radius and colors, plus an "elements" array whose entries
 * each carry a type, a percentage box (xPct, yPct, wPct, hPct), a zIndex and type-specific
 * styling. DefaultBody and NewElement create fresh layouts and elements. CanonicalType,
 * NormalizeImageFit and NormalizeFieldKey map loosely stored strings onto fixed key sets, and the
 * Read* helpers pull typed values from JsonObject or JsonElement with fallbacks. ToPreviewHtml
 * combines all of these to render the body as a standalone HTML page, placing each element object
 * by its percentages and filling it with sample values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelleVo.UI.Helpers;

/// <summary>
/// Shared helpers for billing product-card layout editor UI and persistence.
/// </summary>
public static class BillingCardLayoutUiHelper
{
    /// <summary>
    /// Canonical element type spellings. CanonicalType matches input against these ignoring case
    /// and returns the spelling stored here, so later comparisons can be ordinal.
    /// </summary>
    public static readonly string[] ElementTypes =
        { "image", "field", "text", "qtyRow", "lineH", "lineV" };

    /// <summary>
    /// Font names offered for text elements. Nothing in this class checks a stored fontName against
    /// this list; the preview writes whatever name is stored.
    /// </summary>
    public static readonly string[] Fonts =
        { "Arial", "Calibri", "Tahoma", "Verdana", "Times New Roman", "Courier New", "Segoe UI" };

    /// <summary>
    /// ToPreviewHtml validates align against its own copy of these three literals, so a value added
    /// here would still be replaced with "left" in the preview.
    /// </summary>
    public static readonly string[] Aligns = { "left", "center", "right" };

    /// <summary>How product photo maps into its box.</summary>
    public static readonly (string Key, string Label)[] ImageFitOptions =
    {
        ("cover", "Fill image area (recommended)"),
        ("contain", "Shrink to fit (may leave empty sides)"),
        ("stretch", "Stretch to fill (may distort)")
    };

    /// <summary>Normalizes stored imageFit value to cover | contain | stretch.</summary>
    public static string NormalizeImageFit(string? raw)
    {
        // Null becomes empty, and the value is trimmed and lowercased before matching, so " Fit "
        // maps to "contain". Unknown or empty input falls to "cover", which is also the NewElement
        // default.
        var key = (raw ?? "").Trim().ToLowerInvariant();
        return key switch
        {
            "contain" or "fit" => "contain",
            "stretch" or "scale" or "fillstretch" => "stretch",
            _ => "cover"
        };
    }

    public static string ImageFitLabel(string? value)
    {
        // NormalizeImageFit only returns keys that appear in ImageFitOptions, so the loop finds a
        // match; the final return is reached only if the two ever differ.
        var key = NormalizeImageFit(value);
        foreach (var (k, label) in ImageFitOptions)
            if (k == key) return label;
        return ImageFitOptions[0].Label;
    }

    /// <summary>Label for layout canvas / element lists.</summary>
    public static string ElementLabel(string type) =>
        CanonicalType(type) switch
        {
            "image" => "Product image",
            "field" => "Product field",
            "text" => "Fixed text",
            "qtyRow" => "Qty (− / count / +)",
            "lineH" => "Horizontal line",
            "lineV" => "Vertical line",
            _ => type
        };

    /// <summary>
    /// Null maps to "field", and trimmed input is matched ignoring case, so " LINEH " returns
    /// "lineH". Any unrecognised type, including empty, is also treated as "field", so unknown
    /// elements behave as product fields everywhere.
    /// </summary>
    public static string CanonicalType(string? type)
    {
        var t = (type ?? "field").Trim();
        foreach (var k in ElementTypes)
            if (string.Equals(k, t, StringComparison.OrdinalIgnoreCase)) return k;
        return "field";
    }

    /// <summary>
    /// Ordinal comparison works because CanonicalType has already fixed the casing, but expected
    /// must use the exact ElementTypes spelling: IsType("QTYROW", "qtyRow") is true, while
    /// IsType("qtyRow", "QtyRow") is false.
    /// </summary>
    public static bool IsType(string? type, string expected) =>
        string.Equals(CanonicalType(type), expected, StringComparison.Ordinal);

    /// <summary>Product fields available for card mapping.</summary>
    public static readonly (string Key, string Label)[] ProductFieldKeys =
    {
        ("productName", "Product name"),
        ("itemCode", "Item code"),
        ("barcode", "Barcode value"),
        ("mrp", "MRP"),
        ("sellingPrice", "Selling price"),
        ("sp", "Special price"),
        ("hsn", "HSN"),
        ("hsnCode", "HSN code"),
        ("uom", "UoM"),
        ("unitValue", "Unit value"),
        ("size", "Size / unit"),
        ("batch", "Batch"),
        ("batchNumber", "Batch number"),
        ("shopName", "Shop / business name"),
        ("manufacturer", "Manufacturer"),
        ("marketedBy", "Marketed by"),
        ("packedDate", "Packed date"),
        ("expiryDate", "Expiry date"),
        ("article", "Article / item code"),
        ("stockQty", "Stock qty"),
        ("categoryName", "Category"),
    };

    /// <summary>
    /// Blank keys return "field". Otherwise FirstOrDefault on the tuple array yields (null, null)
    /// on a miss, so the check on match.Key tells a hit from a miss, and unknown keys are echoed
    /// back trimmed.
    /// </summary>
    public static string ProductFieldLabel(string? key)
    {
        if (string.IsNullOrWhiteSpace(key)) return "field";
        var k = key.Trim();
        var match = ProductFieldKeys.FirstOrDefault(p =>
            string.Equals(p.Key, k, StringComparison.OrdinalIgnoreCase));
        return !string.IsNullOrEmpty(match.Key) ? match.Label : k;
    }

    /// <summary>Strip display-label suffixes (e.g. itemCode — Item code).</summary>
    public static string NormalizeFieldKey(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";
        var v = raw.Trim();
        // Each entry is tried as an exact key, then an exact label, then the key directly followed
        // by an em dash with or without spaces. The first table entry that matches wins, so
        // "itemCode — Item code" returns "itemCode".
        foreach (var (k, label) in ProductFieldKeys)
        {
            if (string.Equals(v, k, StringComparison.OrdinalIgnoreCase)) return k;
            if (string.Equals(v, label, StringComparison.OrdinalIgnoreCase)) return k;
            // The dash must come right after the key, so "hsnCode — HSN code" is not taken for the
            // earlier "hsn" entry.
            if (v.StartsWith(k + " — ", StringComparison.OrdinalIgnoreCase)
                || v.StartsWith(k + " —", StringComparison.OrdinalIgnoreCase)
                || v.StartsWith(k + "—", StringComparison.OrdinalIgnoreCase))
                return k;
        }
        // For keys not in the table, the text before the first spaced em dash is kept, so
        // "customKey — Custom" gives "customKey". Requiring dash > 0 leaves a value that starts
        // with the dash unchanged.
        var dash = v.IndexOf(" — ", StringComparison.Ordinal);
        if (dash > 0) return v[..dash].Trim();
        return v;
    }

    public static IEnumerable<JsonObject> EnumerateElements(JsonObject body)
    {
        // A missing or non-array "elements" yields nothing. Null or non-object entries in the
        // array are skipped silently, and the results are produced lazily as the caller
        // enumerates.
        if (!body.TryGetPropertyValue("elements", out var raw) || raw is not JsonArray arr) yield break;
        foreach (var node in arr)
            if (node is JsonObject obj) yield return obj;
    }

    /// <summary>
    /// Produces a version 1 body with card sizes in dp and five starting elements stacked top to
    /// bottom.
    /// </summary>
    public static JsonObject DefaultBody()
    {
        var body = new JsonObject
        {
            ["version"] = 1,
            ["cardMinHeightDp"] = 168,
            ["cardWidthDp"] = 180,
            ["cardPaddingDp"] = 8,
            ["cardRadiusDp"] = 12,
            ["cardMarginDp"] = 4,
            ["background"] = "#FFFFFF",
            ["borderColor"] = "#E0E4EA",
            ["elements"] = new JsonArray()
        };
        // Entries with the "field:" prefix carry the field key after those 6 characters. The
        // defaults occupy separate vertical bands of the card height: image 0–40%, item code
        // 42–50%, name 52–66%, MRP 68–76% and qty row 80–98%.
        foreach (var key in new[] { "image", "field:itemCode", "field:productName", "field:mrp", "qtyRow" })
        {
            if (key.StartsWith("field:"))
            {
                var fk = NewElement("field");
                fk["fieldKey"] = key[6..];
                // Matching by EndsWith works here because the three field keys in the list have
                // distinct endings.
                if (key.EndsWith("itemCode"))
                {
                    fk["yPct"] = 42;
                    fk["hPct"] = 8;
                    fk["color"] = "#1565C0";
                }
                else if (key.EndsWith("productName"))
                {
                    fk["yPct"] = 52;
                    fk["hPct"] = 14;
                    fk["maxLines"] = 2;
                }
                else if (key.EndsWith("mrp"))
                {
                    fk["yPct"] = 68;
                    fk["hPct"] = 8;
                    fk["fixedPrefix"] = "₹";
                }
                // "elements" was created in the initializer above, so the null-forgiving access
                // does not fail.
                body["elements"]!.AsArray().Add(fk);
            }
            else
            {
                var el = NewElement(key);
                if (key == "image")
                {
                    el["yPct"] = 0;
                    el["hPct"] = 40;
                }
                if (key == "qtyRow")
                {
                    el["yPct"] = 80;
                    el["hPct"] = 18;
                }
                body["elements"]!.AsArray().Add(el);
            }
        }

        return body;
    }

    /// <summary>
    /// The type is canonicalised first, so unknown types build a field element. Every element gets
    /// an id made of the first 12 characters of an "N"-format GUID, a full-width box at x 0 and y
    /// 10, and a height by type; the type branches below then add their own keys and return early.
    /// </summary>
    public static JsonObject NewElement(string type)
    {
        type = CanonicalType(type);
        var el = new JsonObject
        {
            ["id"] = Guid.NewGuid().ToString("N")[..12],
            ["type"] = type,
            ["xPct"] = 0,
            ["yPct"] = 10,
            ["wPct"] = 100,
            ["hPct"] = type == "image" ? 40 : type == "qtyRow" ? 16 : 10,
            ["zIndex"] = 0
        };
        if (type == "image")
        {
            el["borderRadiusDp"] = 8;
            el["imageFit"] = "cover";
            el["imagePaddingDp"] = 0;
            el["imageBackground"] = "#FFFFFF";
            return el;
        }
        if (type is "lineH" or "lineV")
        {
            // Lines override the shared box: a horizontal line is 100% wide and 2% tall, a
            // vertical one 2% wide and 40% tall.
            el["hPct"] = type == "lineH" ? 2 : 40;
            el["wPct"] = type == "lineH" ? 100 : 2;
            el["color"] = "#9AA3AD";
            el["thicknessDp"] = 2;
            return el;
        }

        if (type == "qtyRow")
        {
            // Qty rows store a shared btnColor and btnSizeDp plus per-button overrides.
            // ToPreviewHtml reads the per-button value first and falls back to the shared one.
            el["fontSizeDp"] = 15;
            el["fontName"] = "Arial";
            el["color"] = "#1A1A1A";
            el["bold"] = true;
            el["btnColor"] = "#1565C0";
            el["minusBtnColor"] = "#1565C0";
            el["plusBtnColor"] = "#1565C0";
            el["btnDisabledColor"] = "#9AA3AD";
            el["borderColor"] = "#E0E4EA";
            el["borderWidthDp"] = 1;
            el["borderRadiusDp"] = 8;
            el["iconSizeDp"] = 18;
            el["btnSizeDp"] = 28;
            el["minusBtnSizeDp"] = 28;
            el["plusBtnSizeDp"] = 28;
            return el;
        }

        // Field and text elements share this key set, and each gets an empty value for the key
        // that belongs to the other type, so both keys always exist.
        el["fieldKey"] = type == "field" ? "productName" : "";
        el["text"] = type == "text" ? "Label" : "";
        el["fixedPrefix"] = "";
        el["fontSizeDp"] = 12;
        el["fontName"] = "Arial";
        el["color"] = "#1A1A1A";
        el["bold"] = true;
        el["align"] = "left";
        el["maxLines"] = 1;
        return el;
    }

    /// <summary>
    /// Any non-null node is returned through ToString, so numbers and bools come back as their JSON
    /// text. A missing key or JSON null gives the fallback.
    /// </summary>
    public static string ReadStr(JsonObject? o, string key, string fallback = "")
    {
        if (o is null || !o.TryGetPropertyValue(key, out var n) || n is null) return fallback;
        return n.ToString() ?? fallback;
    }

    public static string ReadStr(JsonElement row, string name, string fallback = "")
    {
        // String values come back unquoted through GetString; every other value kind is returned
        // through JsonElement.ToString.
        if (!row.TryGetProperty(name, out var v)) return fallback;
        return v.ValueKind == JsonValueKind.String ? v.GetString() ?? fallback : v.ToString();
    }

    public static double ReadDouble(JsonObject? o, string key, double fallback = 0)
    {
        if (o is null || !o.TryGetPropertyValue(key, out var n) || n is null) return fallback;
        // Numeric nodes are taken directly. Otherwise the text is parsed with invariant culture
        // and NumberStyles.Any, so a stored string "42.5" still reads as 42.5, and unparseable
        // text gives the fallback.
        if (n is JsonValue jv && jv.TryGetValue<double>(out var d)) return d;
        return double.TryParse(n.ToString(), System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out d)
            ? d
            : fallback;
    }

    public static bool ReadBool(JsonObject? o, string key, bool fallback = false)
    {
        if (o is null || !o.TryGetPropertyValue(key, out var n) || n is null) return fallback;
        // Native bools are used as they are, and integer values count as true when nonzero.
        // Anything else is compared as lowercase text, so "Yes" and "1" are true, while "no", the
        // string "2" or any other text is false rather than the fallback.
        if (n is JsonValue jv)
        {
            if (jv.TryGetValue<bool>(out var b)) return b;
            if (jv.TryGetValue<int>(out var i)) return i != 0;
        }

        var s = (n.ToString() ?? "").Trim().ToLowerInvariant();
        return s is "1" or "true" or "yes";
    }

    public static bool ReadBool(JsonElement row, string name, bool fallback = false)
    {
        if (!row.TryGetProperty(name, out var v)) return fallback;
        // True and False kinds map directly, and Int32 numbers count as true when nonzero. The
        // remaining values are read as text and accepted only as "1", "true" or "yes".
        if (v.ValueKind == JsonValueKind.True) return true;
        if (v.ValueKind == JsonValueKind.False) return false;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i)) return i != 0;
        var s = (v.GetString() ?? "").Trim().ToLowerInvariant();
        return s is "1" or "true" or "yes";
    }

    public static long ReadLong(JsonElement row, string name)
    {
        // A missing property gives 0. A number that fits Int64 is used directly; otherwise the raw
        // text is parsed as an invariant integer, so the string "1042" gives 1042, while
        // fractional values such as 1.5 give 0.
        if (!row.TryGetProperty(name, out var v)) return 0;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var i)) return i;
        return long.TryParse(v.ToString(), System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out i)
            ? i
            : 0;
    }

    /// <summary>
    /// A null body previews the default layout. The card is drawn at one CSS pixel per dp, with a
    /// width of at least 80, and the phone frame is 32 wider to make room for its 16px padding on
    /// each side.
    /// </summary>
    public static string ToPreviewHtml(JsonObject? body)
    {
        body ??= DefaultBody();
        var cardH = ReadDouble(body, "cardMinHeightDp", 168);
        var cardW = ReadDouble(body, "cardWidthDp", 180);
        var cardPad = ReadDouble(body, "cardPaddingDp", 8);
        var cardRadius = ReadDouble(body, "cardRadiusDp", 12);
        // Colors are HTML-encoded because they are inserted into style text inside the page.
        var background = HtmlEsc(ReadStr(body, "background", "#FFFFFF"));
        var border = HtmlEsc(ReadStr(body, "borderColor", "#E0E4EA"));
        var previewW = Math.Max(80, cardW);

        var sb = new StringBuilder();
        sb.Append("<!DOCTYPE html><html><head><meta charset='utf-8'/>");
        sb.Append("<style>");
        sb.Append("body{margin:0;padding:24px;background:#e8ecf1;font-family:Segoe UI,Arial,sans-serif;}");
        sb.Append(".phone{width:").Append(Inv(previewW + 32)).Append("px;margin:0 auto;background:#f5f7fa;padding:16px;border-radius:16px;box-shadow:0 8px 24px rgba(0,0,0,.12);}");
        sb.Append(".label{font-size:12px;color:#64748b;margin-bottom:8px;text-align:center;}");
        sb.Append(".card{position:relative;width:").Append(Inv(previewW)).Append("px;height:").Append(Inv(cardH))
            .Append("px;box-sizing:border-box;padding:").Append(Inv(cardPad)).Append("px;")
            .Append("background:").Append(background).Append(";border:1px solid ").Append(border)
            .Append(";border-radius:").Append(Inv(cardRadius)).Append("px;overflow:hidden;margin:0 auto;}");
        sb.Append(".el{position:absolute;box-sizing:border-box;overflow:hidden;}");
        sb.Append(".img{background:linear-gradient(135deg,#dbeafe,#bfdbfe);display:flex;align-items:center;justify-content:center;color:#64748b;font-size:11px;}");
        sb.Append(".qty{display:flex;align-items:center;justify-content:space-between;gap:4px;}");
        sb.Append(".qty button{border:none;border-radius:6px;color:#fff;font-weight:700;cursor:default;}");
        sb.Append(".qty .count{flex:1;text-align:center;border:1px solid #e0e4ea;border-radius:6px;padding:4px 0;background:#fff;}");
        sb.Append("</style></head><body><div class='phone'><div class='label'>Mobile product card preview</div><div class='card'>");

        // Elements are drawn in ascending zIndex, truncated to int, so later ones paint over
        // earlier ones. OrderBy is stable, so elements with equal zIndex keep their array order.
        foreach (var el in EnumerateElements(body).OrderBy(e => (int)ReadDouble(e, "zIndex", 0)))
        {
            var type = CanonicalType(ReadStr(el, "type", ""));
            var x = ReadDouble(el, "xPct", 0);
            var y = ReadDouble(el, "yPct", 0);
            var w = ReadDouble(el, "wPct", 100);
            var h = ReadDouble(el, "hPct", 10);
            // Inv keeps the decimal point invariant, so 12.5 is written as "12.5" in every
            // culture, as CSS requires.
            var style = $"left:{Inv(x)}%;top:{Inv(y)}%;width:{Inv(w)}%;height:{Inv(h)}%;";

            if (type == "image")
            {
                var ir = ReadDouble(el, "borderRadiusDp", 8);
                var ipad = Math.Max(0, ReadDouble(el, "imagePaddingDp", 0));
                var fitKey = NormalizeImageFit(ReadStr(el, "imageFit", "cover"));
                // CSS object-fit has "fill" rather than "stretch", so stretch is mapped to fill;
                // the placeholder label still shows the normalized key.
                var cssFit = fitKey == "stretch" ? "fill" : fitKey;
                var bg = HtmlEsc(ReadStr(el, "imageBackground", "#FFFFFF"));
                sb.Append("<div class='el' style='").Append(style)
                    .Append("border-radius:").Append(Inv(ir)).Append("px;overflow:hidden;padding:")
                    .Append(Inv(ipad)).Append("px;box-sizing:border-box;background:").Append(bg).Append(";'>");
                // The inner radius is 2 less than the outer one and clamped at 0, so a
                // borderRadiusDp of 1 gives 0px.
                sb.Append("<div style='width:100%;height:100%;background:#e8f0fe;border-radius:")
                    .Append(Inv(Math.Max(0, ir - 2))).Append("px;display:flex;align-items:center;justify-content:center;")
                    .Append("color:#64748b;font-size:11px;object-fit:").Append(cssFit).Append(";'>Image (")
                    .Append(HtmlEsc(fitKey)).Append(")</div></div>");
            }
            else if (type == "qtyRow")
            {
                // btnColor is not escaped here because it only serves as the fallback for the two
                // reads below, whose results are escaped.
                var btnColor = ReadStr(el, "btnColor", "#1565C0");
                var minusColor = HtmlEsc(ReadStr(el, "minusBtnColor", btnColor));
                var plusColor = HtmlEsc(ReadStr(el, "plusBtnColor", btnColor));
                var borderColor = HtmlEsc(ReadStr(el, "borderColor", "#E0E4EA"));
                var borderW = ReadDouble(el, "borderWidthDp", 1);
                var borderR = ReadDouble(el, "borderRadiusDp", 8);
                // Each button size falls back to btnSizeDp and then to 28, and is clamped to at
                // least 20px, so a minusBtnSizeDp of 16 renders at 20.
                var minusSz = Math.Max(20, ReadDouble(el, "minusBtnSizeDp", ReadDouble(el, "btnSizeDp", 28)));
                var plusSz = Math.Max(20, ReadDouble(el, "plusBtnSizeDp", ReadDouble(el, "btnSizeDp", 28)));
                var color = HtmlEsc(ReadStr(el, "color", "#1A1A1A"));
                var fs = Math.Max(10, ReadDouble(el, "fontSizeDp", 15));
                sb.Append("<div class='el qty' style='").Append(style).Append("'>");
                sb.Append("<button style='width:").Append(Inv(minusSz)).Append("px;height:").Append(Inv(minusSz))
                    .Append("px;background:").Append(minusColor).Append(";'>−</button>");
                sb.Append("<div class='count' style='color:").Append(color).Append(";font-size:").Append(Inv(fs))
                    .Append("px;font-weight:700;border:").Append(Inv(borderW)).Append("px solid ").Append(borderColor)
                    .Append(";border-radius:").Append(Inv(borderR)).Append("px;'>1</div>");
                sb.Append("<button style='width:").Append(Inv(plusSz)).Append("px;height:").Append(Inv(plusSz))
                    .Append("px;background:").Append(plusColor).Append(";'>＋</button>");
                sb.Append("</div>");
            }
            else if (type is "lineH" or "lineV")
            {
                var color = HtmlEsc(ReadStr(el, "color", "#9AA3AD"));
                // Thickness is at least 1px. The inner bar runs the full length of the element box
                // and is centred across it.
                var thick = Math.Max(1, ReadDouble(el, "thicknessDp", 2));
                sb.Append("<div class='el' style='").Append(style).Append("display:flex;align-items:center;justify-content:center;'>");
                if (type == "lineH")
                    sb.Append("<div style='width:100%;height:").Append(Inv(thick)).Append("px;background:").Append(color).Append(";'></div>");
                else
                    sb.Append("<div style='width:").Append(Inv(thick)).Append("px;height:100%;background:").Append(color).Append(";'></div>");
                sb.Append("</div>");
            }
            else
            {
                // Handles field and text elements, which also covers unknown types because
                // CanonicalType turns them into "field".
                var text = SampleFieldText(el);
                var font = HtmlEsc(ReadStr(el, "fontName", "Arial"));
                var fs = Math.Max(9, ReadDouble(el, "fontSizeDp", 12));
                var color = HtmlEsc(ReadStr(el, "color", "#1A1A1A"));
                // align is not escaped, but any value other than the three exact literals,
                // including "Center", is replaced by "left".
                var align = ReadStr(el, "align", "left");
                if (align != "left" && align != "center" && align != "right") align = "left";
                // bold defaults to true, as in NewElement. NewElement never creates the italic
                // key, so italic stays off unless the key is added.
                var bold = ReadBool(el, "bold", true) ? "700" : "400";
                var italic = ReadBool(el, "italic", false) ? "italic" : "normal";
                sb.Append("<div class='el' style='").Append(style)
                    .Append("font-family:").Append(font).Append(";font-size:").Append(Inv(fs)).Append("px;")
                    .Append("color:").Append(color).Append(";text-align:").Append(align).Append(";")
                    .Append("font-weight:").Append(bold).Append(";font-style:").Append(italic).Append(";")
                    .Append("display:flex;align-items:center;line-height:1.15;'>")
                    .Append(HtmlEsc(text)).Append("</div>");
            }
        }

        sb.Append("</div></div></body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Type "text" gives prefix plus the stored text. Other types give prefix plus a fixed sample
    /// for the normalized field key, so fieldKey "mrp — MRP" with prefix "₹" shows "₹299.00".
    /// Unknown keys display the key itself, and an empty key shows "Field".
    /// </summary>
    private static string SampleFieldText(JsonObject el)
    {
        var type = ReadStr(el, "type", "");
        var prefix = ReadStr(el, "fixedPrefix", "");
        if (type == "text") return prefix + ReadStr(el, "text", "Label");
        var key = NormalizeFieldKey(ReadStr(el, "fieldKey", ""));
        var sample = key switch
        {
            "productName" => "Rose Face Cream 50g",
            "itemCode" => "SKU-1042",
            "article" => "SKU-1042",
            "barcode" => "8901234567890",
            "mrp" => "299.00",
            "sellingPrice" or "sp" => "249.00",
            "hsn" or "hsnCode" => "3304",
            "uom" => "PCS",
            "unitValue" or "size" => "50 g",
            "batch" or "batchNumber" => "B2401",
            "shopName" => "Demo Shop",
            "manufacturer" => "Cosmatics Co.",
            "marketedBy" => "DorreVia Retail",
            "packedDate" => "01/2026",
            "expiryDate" => "12/2027",
            "stockQty" => "42",
            "categoryName" => "Skincare",
            _ => string.IsNullOrEmpty(key) ? "Field" : key
        };
        return prefix + sample;
    }

    /// <summary>
    /// Writes up to two decimals with trailing zeros dropped, using invariant culture: 168 gives
    /// "168" and 8.333 gives "8.33".
    /// </summary>
    private static string Inv(double v) => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Null becomes empty. WebUtility.HtmlEncode encodes &lt;, &gt;, &amp; and both quote
    /// characters, which matters because values are placed inside single-quoted style attributes.
    /// </summary>
    private static string HtmlEsc(string s) => WebUtility.HtmlEncode(s ?? "");
}
