/*
 * Static helpers for sticker label templates kept as JSON. They supply the choice lists for the
 * designer, turn typed field identifiers into canonical product field keys, and build starter and
 * default label bodies. They also parse stored bodies into the version-2 form with an "elements"
 * array, read typed values from JsonObject and JsonElement with fallbacks, and create new
 * elements. Parsing runs ParseBodyJson into NormalizeToV2, which keeps a v2 body, rebuilds a
 * legacy "sections" body through MigrateLegacySections, or falls back to StarterBody or
 * DefaultBody. Every builder gets its elements from NewElement and overwrites the defaults inside
 * the configure callback.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelleVo.UI.Helpers;

public static class StickerTemplateUiHelper
{
    /// <summary>
    /// Allow-list of element types: NewElement and MigrateLegacySections turn any type not listed
    /// here into "text".
    /// </summary>
    public static readonly string[] ElementTypes =
        ["text", "field", "box", "line", "vline", "image", "barcode", "qr"];

    /// <summary>
    /// This is the same array instance as ElementTypes, not a copy, so writing to an entry through
    /// either name changes both.
    /// </summary>
    public static readonly string[] SectionTypes = ElementTypes;

    /// <summary>
    /// Fallback font list that InstalledFontNames adds when it has nothing else to return.
    /// </summary>
    public static readonly string[] Fonts =
        ["Arial", "Calibri", "Tahoma", "Verdana", "Times New Roman", "Courier New", "Segoe UI"];

    public static readonly string[] Aligns = ["left", "center", "right"];

    public static readonly string[] Sides = ["none", "left", "right"];

    public static readonly string[] Kinds = ["BARCODE", "QR", "BOTH"];

    /// <summary>Fonts commonly used on stickers — shown first in designer when installed.</summary>
    public static string[] InstalledFontNames()
    {
        // Preferred names come first in this order, ahead of the alphabetical remainder of the
        // installed fonts.
        var preferred = new[]
        {
            "Arial", "Arial Narrow", "Calibri", "Cambria", "Candara", "Consolas", "Courier New",
            "Georgia", "Segoe UI", "Tahoma", "Times New Roman", "Trebuchet MS", "Verdana",
            "Microsoft Sans Serif"
        };
        // Case-insensitive, so font families that differ only in case count once.
        var installed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Any exception while enumerating system fonts leaves the set empty, and the preferred
        // list is then returned unfiltered.
        try
        {
            using var col = new System.Drawing.Text.InstalledFontCollection();
            foreach (var f in col.Families)
            {
                if (!string.IsNullOrWhiteSpace(f.Name))
                    installed.Add(f.Name);
            }
        }
        catch
        {
            // fall through to preferred list
        }

        var list = new List<string>();
        foreach (var name in preferred)
        {
            // With an empty installed set every preferred name is kept; otherwise only preferred
            // names that are actually installed are kept.
            if (installed.Count == 0 || installed.Contains(name))
                list.Add(name);
        }

        // The other installed fonts follow in case-insensitive alphabetical order, skipping names
        // already taken from the preferred list.
        foreach (var name in installed.OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
        {
            if (!list.Exists(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)))
                list.Add(name);
        }

        if (list.Count == 0)
            list.AddRange(Fonts);

        return [.. list];
    }

    /// <summary>
    /// NormalizeFieldKey scans this array in order and returns the first match, and it returns the
    /// key with the casing written here. For example, "ITEM CODE" matches the label "Item code" and
    /// becomes "itemCode".
    /// </summary>
    public static readonly (string Key, string Label)[] ProductFieldKeys =
    [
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
        ("article", "Article / item code")
    ];

    /// <summary>Keys for auto-generated starter templates (includes all product fields).</summary>
    public static readonly string[] AutoProductFieldKeys =
        ProductFieldKeys.Select(p => p.Key).ToArray();

    // ── Field key helpers ──────────────────────────────────────────

    /// <summary>
    /// Converts a user-typed field identifier into a canonical key.
    /// Accepts: exact canonical key ("productName"), display label ("Product name"),
    /// combo-box format ("productName — Product name").
    /// </summary>
    public static string NormalizeFieldKey(string? raw)
    {
        // Blank or null input becomes the empty string, which callers treat as "no key".
        if (string.IsNullOrWhiteSpace(raw)) return "";
        var text = raw.Trim();

        // Custom billing columns are returned exactly as typed (trimmed), before any separator
        // splitting could cut them.
        if (BillingCustomColumns.IsCustom(text))
            return text;

        // 1. Extract key before separator (e.g. "productName — Product name" → "productName").
        var extracted = ExtractFieldKeyFromCombo(text);
        // Also checks the custom-column rule on the part before a separator, so a custom column
        // chosen from a combo entry keeps only its key.
        if (BillingCustomColumns.IsCustom(extracted))
            return extracted;
        // Keys with the dyn_ prefix skip the product-field matching and keep their typed casing.
        // For example, "dyn_Color — Colour" gives "dyn_Color".
        if (extracted.StartsWith("dyn_", StringComparison.OrdinalIgnoreCase))
            return extracted;

        // 2. Already a known key or label (case-insensitive), or "key — label" / "key - label" format.
        foreach (var (key, label) in ProductFieldKeys)
        {
            // Step 2 matches the whole trimmed text, not the extracted part, so a multi-word label
            // such as "Product name" still maps to "productName". ExtractFieldKeyFromCombo would
            // cut it to "Product".
            if (string.Equals(text, key, StringComparison.OrdinalIgnoreCase)) return key;
            if (string.Equals(text, label, StringComparison.OrdinalIgnoreCase)) return key;
            if (text.StartsWith(key + " — ", StringComparison.OrdinalIgnoreCase)) return key;
            if (text.StartsWith(key + " —", StringComparison.OrdinalIgnoreCase)) return key;
            if (text.StartsWith(key + "—", StringComparison.OrdinalIgnoreCase)) return key;
            // Hyphen forms allow ASCII input. For example, "mrp - price" returns "mrp".
            if (text.StartsWith(key + " - ", StringComparison.OrdinalIgnoreCase)) return key;
            if (text.StartsWith(key + " -", StringComparison.OrdinalIgnoreCase)) return key;
        }

        // 3. Try extracted text as-is (after separator match).
        var extractedFromSeparator = ExtractFieldKeyFromCombo(text);
        // The input has not changed, so this is the same value as the earlier extracted text.
        if (string.IsNullOrWhiteSpace(extractedFromSeparator)) return "";
        if (BillingCustomColumns.IsCustom(extractedFromSeparator)) return extractedFromSeparator;

        foreach (var (key, _) in ProductFieldKeys)
        {
            // Restores canonical casing for keys found by the space rule. For example, "MRP extra"
            // extracts "MRP" and returns "mrp".
            if (string.Equals(extractedFromSeparator, key, StringComparison.OrdinalIgnoreCase)) return key;
        }

        // 4. Try matching label (case-insensitive) on extracted text.
        foreach (var (key, label) in ProductFieldKeys)
        {
            // Handles a label typed before a separator. For example, "Product name - x" extracts
            // "Product name" and returns "productName".
            if (string.Equals(extractedFromSeparator, label, StringComparison.OrdinalIgnoreCase))
                return key;
        }

        // 5. Fallback: return the extracted text as-is (custom key from user).
        return extractedFromSeparator;
    }

    /// <summary>
    /// Extracts the field key from combo-box display text like:
    /// "productName — Product name" → "productName"
    /// "productName - Product name" → "productName"
    /// "sp special" → "sp"
    /// "barcode" → "barcode"
    /// </summary>
    public static string ExtractFieldKeyFromCombo(string? comboText)
    {
        // Blank input gives the empty string.
        if (string.IsNullOrWhiteSpace(comboText)) return "";
        var text = comboText.Trim();

        // " — " or " - " separator (em-dash or hyphen with spaces).
        var separators = new[] { " — ", " —", "—", " - ", " -", "-" };
        // Separators are tried in list order and the first one found wins. An index of 0 (a
        // leading separator) is ignored. Because a bare "-" is also on the list, text with a
        // hyphen after its first character is cut there, so "t-shirt" gives "t".
        foreach (var sep in separators)
        {
            var idx = text.IndexOf(sep, StringComparison.Ordinal);
            if (idx > 0) return text[..idx].Trim();
        }

        // Space-separated: "sp special" → "sp".
        var spaceIdx = text.IndexOf(' ');
        // Only the first word is taken, and only when it is made of letters, digits and
        // underscores. "sp special" gives "sp", and "Product name" gives "Product".
        if (spaceIdx > 0 && LooksLikeFieldKey(text[..spaceIdx])) return text[..spaceIdx].Trim();

        return text;
    }

    /// <summary>True if the string looks like a pure field key (alphanumeric + underscores, no spaces).</summary>
    private static bool LooksLikeFieldKey(string k)
    {
        // char.IsLetterOrDigit accepts non-ASCII letters too, so keys in any script pass.
        return k.Length > 0 && k.All(c => char.IsLetterOrDigit(c) || c == '_');
    }

    /// <summary>Returns the display label for a given key, or the key itself if not a product field.</summary>
    public static string ProductFieldLabel(string? fieldKey)
    {
        // Blank keys are shown with the generic caption "field".
        if (string.IsNullOrWhiteSpace(fieldKey)) return "field";
        // FirstOrDefault on a tuple array returns (null, null) when nothing matches, which the
        // null-key test below relies on.
        var found = ProductFieldKeys.FirstOrDefault(p =>
            string.Equals(p.Key, fieldKey.Trim(), StringComparison.OrdinalIgnoreCase));
        // Unknown keys are shown as typed (trimmed). For example, "colour" stays "colour".
        return !string.IsNullOrEmpty(found.Key) ? found.Label : fieldKey.Trim();
    }

    /// <summary>True when the key is one of the standard product fields.</summary>
    public static bool IsAutoProductFieldKey(string? fieldKey)
    {
        if (string.IsNullOrWhiteSpace(fieldKey)) return false;
        // The comparison ignores case and surrounding spaces, so " MRP " counts as a product
        // field.
        return AutoProductFieldKeys.Contains(fieldKey.Trim(), StringComparer.OrdinalIgnoreCase);
    }

    // ── Element (aka Section) defaults ─────────────────────────────

    /// <summary>Starter sticker when no template row matches — proportional to label size.</summary>
    public static JsonObject StarterBody(decimal widthMm, decimal heightMm)
    {
        // Both sides are clamped to at least 10 mm before the layout is derived.
        double w = (double)Math.Max(10m, widthMm);
        double h = (double)Math.Max(10m, heightMm);
        const double inset = 1.2;
        // A 1.2 mm inset on each side, with the inner width never below 6 mm. For example, a 50 mm
        // width gives 47.6 mm.
        double innerW = Math.Max(6.0, w - inset * 2);
        // The name and price rows take 18% and 16% of the height, clamped to 3.5–7 mm and 3.2–6
        // mm. For a 30 mm height this gives 5.4 mm and 4.8 mm.
        double nameH = Math.Min(7.0, Math.Max(3.5, h * 0.18));
        double priceH = Math.Min(6.0, Math.Max(3.2, h * 0.16));
        double textTop = inset + 0.4;
        // The code area takes the space left under the text rows, at least 5 mm. For a height of
        // 30 this is 30 − (1.6 + 5.4 + 4.8 + 3.2) = 15 mm.
        double codeH = Math.Max(5.0, h - (textTop + nameH + priceH + 3.2));
        // Tall labels would give an oversized code area. For a height of 80 the raw value is 62.2
        // mm, which is over 44 mm (55%), so it becomes 33.6 mm (42%).
        if (codeH > h * 0.55)
            codeH = h * 0.42;
        // The code sits either under the price row or just above the bottom strip, whichever is
        // lower. For a height of 30 this is max(12.2, 11.6) = 12.2 mm.
        double codeY = Math.Max(textTop + nameH + priceH + 0.4, h - inset - codeH - 2.2);

        var elements = new JsonArray
        {
            NewElement("box", o =>
            {
                o["xMm"] = inset;
                o["yMm"] = inset;
                o["wMm"] = innerW;
                o["hMm"] = h - inset * 2;
                o["borderWidth"] = 0.4;
                o["borderColor"] = "#000000";
                o["fillColor"] = "";
            }),
            NewElement("field", o =>
            {
                o["fieldKey"] = "productName";
                o["xMm"] = inset + 0.6;
                o["yMm"] = textTop;
                o["wMm"] = innerW - 1.2;
                o["hMm"] = nameH;
                // Labels under 30 mm high get smaller name and price fonts (7/8 pt instead of 9/12
                // pt).
                o["fontSizePt"] = h < 30 ? 7 : 9;
                o["bold"] = true;
                o["align"] = "center";
            }),
            NewElement("field", o =>
            {
                o["fieldKey"] = "sellingPrice";
                o["fixedPrefix"] = "₹ ";
                o["xMm"] = inset + 0.6;
                o["yMm"] = textTop + nameH;
                o["wMm"] = innerW - 1.2;
                o["hMm"] = priceH;
                o["fontSizePt"] = h < 30 ? 8 : 12;
                o["bold"] = true;
                o["align"] = "center";
            }),
            NewElement(h >= 40 ? "qr" : "barcode", o =>
            {
                o["fieldKey"] = "barcode";
                o["xMm"] = inset + 1.0;
                o["yMm"] = codeY;
                o["wMm"] = innerW - 2.0;
                o["hMm"] = codeH;
                o["align"] = "center";
            }),
            NewElement("field", o =>
            {
                o["fieldKey"] = "barcode";
                o["xMm"] = inset + 0.6;
                // A human-readable strip for the barcode value, 2.4 mm high, sitting just above
                // the bottom inset.
                o["yMm"] = Math.Max(inset, h - inset - 2.6);
                o["wMm"] = innerW - 1.2;
                o["hMm"] = 2.4;
                o["fontSizePt"] = 6;
                o["align"] = "center";
            })
        };

        return new JsonObject
        {
            ["version"] = 2,
            ["widthMm"] = w,
            ["heightMm"] = h,
            ["background"] = "#FFFFFF",
            ["elements"] = elements
        };
    }

    public static JsonObject DefaultBody(decimal widthMm = 50m, decimal heightMm = 80m)
    {
        // Only the widths scale with the label. All vertical positions are fixed millimetres, with
        // the digit strip ending at 66 mm.
        double w = (double)widthMm;
        double h = (double)heightMm;

        // Barcode block sits at the bottom (above the barcode text strip).
        return new JsonObject
        {
            ["version"] = 2,
            ["widthMm"] = w,
            ["heightMm"] = h,
            ["background"] = "#FFFFFF",
            ["elements"] = new JsonArray
            {
                NewElement("box", o =>
                {
                    // The border box sits 1 mm inside each edge, so its size is the label size
                    // minus 2 mm.
                    o["xMm"] = 1;
                    o["yMm"] = 1;
                    o["wMm"] = w - 2;
                    o["hMm"] = h - 2;
                    o["borderWidth"] = 1.5;
                    o["borderColor"] = "#000000";
                    o["fillColor"] = "";
                }),
                NewElement("field", o =>
                {
                    o["fieldKey"] = "productName";
                    o["xMm"] = 3;
                    o["yMm"] = 4;
                    o["wMm"] = w - 6;
                    o["hMm"] = 8;
                    o["fontSizePt"] = 9;
                    o["bold"] = true;
                    o["align"] = "center";
                }),
                NewElement("field", o =>
                {
                    o["fieldKey"] = "mrp";
                    o["fixedPrefix"] = "MRP ₹ ";
                    o["xMm"] = 3;
                    o["yMm"] = 14;
                    o["wMm"] = w - 6;
                    o["hMm"] = 10;
                    o["fontSizePt"] = 14;
                    o["bold"] = true;
                    o["align"] = "center";
                }),
                NewElement("barcode", o =>
                {
                    o["fieldKey"] = "barcode";
                    o["xMm"] = 4;
                    // The barcode spans 40–58 mm from the top, and its digit strip sits at 60–66
                    // mm.
                    o["yMm"] = 40;
                    o["wMm"] = w - 8;
                    o["hMm"] = 18;
                    o["align"] = "center";
                }),
                NewElement("field", o =>
                {
                    o["fieldKey"] = "barcode";
                    o["xMm"] = 3;
                    o["yMm"] = 60;
                    o["wMm"] = w - 6;
                    o["hMm"] = 6;
                    o["fontSizePt"] = 7;
                    o["align"] = "center";
                })
            }
        };
    }

    // ── Body codec ─────────────────────────────────────────────────

    /// <summary>
    /// Parse template body. Legacy <c>{"sections":[...]}</c> is migrated to
    /// v2 <c>{"elements":[...]}</c>. Unknown keys are preserved for forward compatibility.
    /// </summary>
    public static JsonObject ParseBodyJson(JsonElement? element)
    {
        // A missing, undefined or JSON-null body gives the 50 × 80 mm default layout.
        if (element is null || element.Value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            return DefaultBody();
        return ParseBodyJson(element.Value);
    }

    /// <summary>
    /// Bodies may arrive as a JSON object or as JSON text inside a string. Both forms are parsed
    /// the same way.
    /// </summary>
    public static JsonObject ParseBodyJson(JsonElement element)
    {
        try
        {
            var raw = element.ValueKind == JsonValueKind.String
                ? element.GetString() ?? "{}"
                : element.GetRawText();
            // A root that is not an object, such as an array, becomes an empty object.
            // NormalizeToV2 then returns the 50 × 80 default, because 80 ≥ 66.
            var parsed = JsonNode.Parse(string.IsNullOrWhiteSpace(raw) ? "{}" : raw) as JsonObject
                         ?? new JsonObject();
            return NormalizeToV2(parsed);
        }
        catch { return DefaultBody(); }
    }

    /// <summary>Converts legacy sections[] into elements[] (logical aliases).</summary>
    public static JsonObject NormalizeToV2(JsonObject body)
    {
        // A v2 body is returned as the same instance. Only a missing or null version or background
        // is filled in, and every other key is left untouched.
        if (body["elements"] is JsonArray)
        {
            if (body["version"] is null) body["version"] = 2;
            if (body["background"] is null) body["background"] = "#FFFFFF";
            return body;
        }

        // Legacy bodies are rebuilt into a new object holding only version, size, background and
        // the converted elements. The passed object is not modified.
        if (body["sections"] is JsonArray legacySections)
            return MigrateLegacySections(body, legacySections);

        // A body with neither elements nor sections is replaced by a starter layout, keeping only
        // its size. The fixed default needs 66 mm of height (digit strip at 60 + 6), so shorter
        // labels get the proportional starter.
        double sizeW = ReadDouble(body, "widthMm", 50);
        double sizeH = ReadDouble(body, "heightMm", 80);
        // For example, a 50 × 40 body gets the proportional starter, and a 50 × 70 body gets the
        // fixed default.
        return sizeH < 66
            ? StarterBody((decimal)sizeW, (decimal)sizeH)
            : DefaultBody((decimal)sizeW, (decimal)sizeH);
    }

    private static JsonObject MigrateLegacySections(JsonObject legacy, JsonArray sections)
    {
        // Sizes may be numbers or numeric strings, and default to 50 × 80 mm.
        double w = ReadDouble(legacy, "widthMm", 50);
        double h = ReadDouble(legacy, "heightMm", 80);
        // y is a top-down cursor in millimetres. Each converted section is placed at the cursor,
        // which then moves down.
        double y = 2;
        var elements = new JsonArray();

        // Either legacy flag adds a full-label frame 0.5 mm inside the edges, using a legacy
        // borderThickness or 1.5.
        if (ReadBool(legacy, "border", false) || ReadBool(legacy, "boxedDetails", false))
        {
            elements.Add(NewElement("box", o =>
            {
                o["xMm"] = 0.5;
                o["yMm"] = 0.5;
                o["wMm"] = w - 1;
                o["hMm"] = h - 1;
                o["borderWidth"] = ReadDouble(legacy, "borderThickness", 1.5);
            }));
        }

        foreach (var node in sections)
        {
            if (node is not JsonObject sec) continue;
            // A missing type means "text". Lowercasing makes "Divider" or "SideText" match the
            // checks below.
            string type = ReadStr(sec, "type", "text").ToLowerInvariant();

            // Dividers become a 0.6 mm high horizontal line at the cursor and advance it by 2 mm.
            // They skip the height check further down.
            if (type == "divider")
            {
                elements.Add(NewElement("line", o =>
                {
                    o["xMm"] = 2;
                    o["yMm"] = y;
                    o["wMm"] = w - 4;
                    o["hMm"] = 0.6;
                    o["borderWidth"] = ReadDouble(sec, "dividerThickness", 1);
                }));
                y += 2;
                continue;
            }

            if (type == "sidetext")
            {
                // Side-column text has no v2 equivalent; skip it.
                continue;
            }

            // Legacy text sections bound to a field key become field elements. A type not in
            // ElementTypes, such as "price", becomes plain text.
            string elType = type == "text" && ReadStr(sec, "fieldKey", "").Length > 0
                ? "field"
                : type;
            if (!ElementTypes.Contains(elType, StringComparer.OrdinalIgnoreCase))
                elType = "text";

            // Row heights: 16 mm for a barcode, 18 mm for a QR code, and 7 mm for everything else.
            double hh = elType switch
            {
                "barcode" => 16,
                "qr" => 18,
                _ => 7
            };

            elements.Add(NewElement(elType, o =>
            {
                // These assignments replace NewElement's defaults even when the legacy value is
                // missing. A legacy barcode without fieldKey ends up with "" instead of "barcode",
                // and text without defaultValue loses "Text".
                o["fieldKey"] = ReadStr(sec, "fieldKey", "");
                o["fixedPrefix"] = ReadStr(sec, "fixedPrefix", "");
                o["text"] = ReadStr(sec, "defaultValue", "");
                o["xMm"] = 2;
                o["yMm"] = y;
                o["wMm"] = w - 4;
                o["hMm"] = hh;
                o["fontName"] = ReadStr(sec, "fontName", "Arial");
                o["fontSizePt"] = ReadDouble(sec, "fontSizePt", 8);
                o["bold"] = ReadBool(sec, "bold", false);
                o["italic"] = ReadBool(sec, "italic", false);
                o["underline"] = ReadBool(sec, "underline", false);
                o["color"] = ReadStr(sec, "color", "#000000");
                o["align"] = ReadStr(sec, "align", "center");
            }));

            // Rows are 1.5 mm apart. Conversion stops once the cursor passes 5 mm above the bottom
            // edge, and the remaining sections are dropped. For a height of 30, 7 mm rows land at
            // 2, 10.5 and 19, then the cursor reaches 27.5 > 25 and stops.
            y += hh + 1.5;
            if (y > h - 5) break;
        }

        return new JsonObject
        {
            ["version"] = 2,
            ["widthMm"] = w,
            ["heightMm"] = h,
            ["background"] = "#FFFFFF",
            ["elements"] = elements
        };
    }

    /// <summary>Read logical elements sorted by zIndex.</summary>
    public static List<JsonObject> EnumerateElements(JsonObject body)
    {
        var list = new List<JsonObject>();
        // Only a v2 body returns its own element objects. For legacy or empty bodies the elements
        // belong to a newly built object, so edits to them do not reach the caller's body.
        var normalized = NormalizeToV2(body);
        if (normalized["elements"] is not JsonArray arr)
            return list;
        foreach (var n in arr)
        {
            // Non-object entries in the array are skipped.
            if (n is JsonObject o) list.Add(o);
        }

        // zIndex is cut to an int, so 1.2 and 1.9 tie. List.Sort is not stable, so elements with
        // equal zIndex may not keep their array order.
        list.Sort((a, b) => ((int)ReadDouble(a, "zIndex", 0)).CompareTo((int)ReadDouble(b, "zIndex", 0)));
        return list;
    }

    /// <summary>Alias for <see cref="EnumerateElements"/> (legacy name).</summary>
    public static List<JsonObject> EnumerateSections(JsonObject body) => EnumerateElements(body);

    // ── Field values (designer preview) ────────────────────────────

    /// <summary>Parse <c>StickerFieldValues</c> from a print payload JSON element.</summary>
    public static Dictionary<string, string> ParseFieldValues(JsonElement root)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        JsonElement? fv = null;
        // The PascalCase property is checked first. The camelCase one is used only when the
        // PascalCase one is absent.
        if (root.TryGetProperty("StickerFieldValues", out var v1)) fv = v1;
        else if (root.TryGetProperty("stickerFieldValues", out var v2)) fv = v2;
        // A payload without field values gives an empty, case-insensitive map.
        if (fv is null) return map;
        return ParseFieldValuesElement(fv.Value);
    }

    public static Dictionary<string, string> ParseFieldValuesElement(JsonElement el)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Values may be double-encoded: a JSON string that holds an object. That string is
            // parsed again here.
            if (el.ValueKind == JsonValueKind.String)
            {
                var inner = el.GetString();
                if (string.IsNullOrWhiteSpace(inner)) return map;
                using var doc = JsonDocument.Parse(inner);
                // The element is cloned because the parsed document is disposed when this block
                // ends.
                el = doc.RootElement.Clone();
            }

            if (el.ValueKind != JsonValueKind.Object) return map;
            foreach (var prop in el.EnumerateObject())
            {
                // Strings keep their content. Null becomes "". Numbers, booleans, objects and
                // arrays are stored through JsonElement.ToString, so a number keeps its JSON
                // spelling, such as "12.50".
                var val = prop.Value.ValueKind == JsonValueKind.String
                    ? prop.Value.GetString() ?? ""
                    : prop.Value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined
                        ? ""
                        : prop.Value.ToString();
                // Keys that repeat without regard to case overwrite the earlier value.
                map[prop.Name] = val ?? "";
            }
        }
        catch { }
        // A failed inner parse returns the map empty.
        return map;
    }

    public static long ReadTemplateId(JsonElement root)
    {
        // The PascalCase name is checked first, then camelCase. 0 means no template id was found.
        if (TryReadLong(root, "StickerTemplateId", out var id)) return id;
        if (TryReadLong(root, "stickerTemplateId", out id)) return id;
        return 0;
    }

    // ── JSON readers ──

    public static string ReadStr(JsonObject o, string name, string fallback = "")
    {
        var n = o[name];
        if (n is null) return fallback;
        // Non-string values are returned as their JSON text with surrounding quotes trimmed. For
        // example, the number 12 gives "12".
        return n.GetValueKind() switch
        {
            JsonValueKind.String => n.GetValue<string>() ?? fallback,
            JsonValueKind.Null or JsonValueKind.Undefined => fallback,
            _ => n.ToJsonString().Trim('"')
        };
    }

    public static bool ReadBool(JsonObject o, string name, bool fallback = false)
    {
        var n = o[name];
        if (n is null) return fallback;
        // Nonzero numbers count as true. The string match is case-sensitive: "true", "True", "yes"
        // and "1" are true, while "TRUE" or "Yes" are false rather than the fallback. Arrays and
        // objects give the fallback.
        return n.GetValueKind() switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => ReadNumberAsDouble(n) != 0,
            JsonValueKind.String => (n.GetValue<string>() ?? "").Trim() is "1" or "true" or "yes" or "True",
            _ => fallback
        };
    }

    public static double ReadDouble(JsonObject o, string name, double fallback = 0)
    {
        var n = o[name];
        if (n is null) return fallback;
        // Numeric strings are parsed with the invariant culture, so the decimal point must be "."
        // whatever the UI culture is.
        if (n.GetValueKind() == JsonValueKind.Number) return ReadNumberAsDouble(n, fallback);
        if (n.GetValueKind() == JsonValueKind.String &&
            double.TryParse(n.GetValue<string>(), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed))
            return parsed;
        return fallback;
    }

    private static double ReadNumberAsDouble(JsonNode n, double fallback = 0)
    {
        // A node parsed from JSON text answers the double request. A value set in code, such as
        // o["xMm"] = 1, holds an int and fails the double request, which is why the other numeric
        // types are tried in turn.
        if (n is JsonValue v)
        {
            if (v.TryGetValue<double>(out var d)) return d;
            if (v.TryGetValue<float>(out var f)) return f;
            if (v.TryGetValue<decimal>(out var dec)) return (double)dec;
            if (v.TryGetValue<long>(out var lng)) return lng;
            if (v.TryGetValue<ulong>(out var ulng)) return ulng;
            if (v.TryGetValue<int>(out var i)) return i;
            if (v.TryGetValue<uint>(out var ui)) return ui;
            if (v.TryGetValue<short>(out var s)) return s;
            if (v.TryGetValue<byte>(out var b)) return b;
        }
        // Last resort: parse the node's JSON text, otherwise return the fallback.
        return double.TryParse(n.ToJsonString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var p) ? p : fallback;
    }

    public static string ReadStr(JsonElement row, string name, string fallback = "")
    {
        if (!row.TryGetProperty(name, out var v)) return fallback;
        if (v.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined) return fallback;
        // Non-string values are returned as their raw JSON text.
        return v.ValueKind == JsonValueKind.String ? v.GetString() ?? fallback : v.ToString() ?? fallback;
    }

    public static bool ReadBool(JsonElement row, string name, bool fallback)
    {
        if (!row.TryGetProperty(name, out var v)) return fallback;
        if (v.ValueKind == JsonValueKind.True) return true;
        if (v.ValueKind == JsonValueKind.False) return false;
        if (v.ValueKind == JsonValueKind.Number) return v.GetInt32() != 0;
        // Unlike the JsonObject overload, this comparison ignores case, so "YES" and "TRUE" count
        // as true.
        var s = (v.GetString() ?? "").Trim().ToLowerInvariant();
        return s is "1" or "true" or "yes";
    }

    /// <summary>Normalize fieldKey values in body to canonical keys.</summary>
    public static void NormalizeFieldKeysInBody(JsonObject body)
    {
        // Changes stick only when the body already has an elements array; see EnumerateElements.
        foreach (var el in EnumerateElements(body))
        {
            var key = ReadStr(el, "fieldKey", "");
            // Empty keys are left unchanged rather than normalised.
            if (!string.IsNullOrWhiteSpace(key))
                el["fieldKey"] = NormalizeFieldKey(key);
        }
    }

    public static long ReadLong(JsonElement row, string name)
    {
        // Returns 0 when the property is missing or cannot be read as an integer.
        TryReadLong(row, name, out var id);
        return id;
    }

    public static bool TryReadLong(JsonElement row, string name, out long value)
    {
        value = 0;
        if (!row.TryGetProperty(name, out var v)) return false;
        // Integral JSON numbers are read directly. Anything else goes through its text form with
        // integer-only parsing, so the string "42" works but 3.5 fails. A failed parse leaves
        // value at 0.
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out value)) return true;
        return long.TryParse(v.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    public static decimal ReadDecimal(JsonElement row, string name, decimal fallback = 0)
    {
        if (!row.TryGetProperty(name, out var v)) return fallback;
        // Numeric strings such as "12.50" are parsed with the invariant culture. Unparseable
        // values give the fallback.
        if (v.ValueKind == JsonValueKind.Number && v.TryGetDecimal(out var d)) return d;
        return decimal.TryParse(v.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var p)
            ? p
            : fallback;
    }

    // ── New element/section factory with sensible defaults per type ──

    public static JsonObject NewElement(string type = "text", Action<JsonObject>? configure = null)
    {
        // Null becomes "text". The type is trimmed and lowercased, and anything not in
        // ElementTypes also becomes "text".
        type = (type ?? "text").Trim().ToLowerInvariant();
        if (!ElementTypes.Contains(type, StringComparer.OrdinalIgnoreCase))
            type = "text";

        // text and image elements that hit no case below keep 30 × 8 mm (image sets 20 × 20). Only
        // barcode, qr and field get a default fieldKey.
        double defW = 30, defH = 8;
        string fieldKey = "";
        switch (type)
        {
            case "box": defW = 40; defH = 20; break;
            case "line": defW = 40; defH = 1; break;
            case "vline": defW = 1; defH = 20; break;
            case "barcode": defW = 40; defH = 16; fieldKey = "barcode"; break;
            case "qr": defW = 20; defH = 20; fieldKey = "barcode"; break;
            case "image": defW = 20; defH = 20; break;
            case "field": defW = 40; defH = 8; fieldKey = "productName"; break;
        }

        // Every element carries the full property set, so readers and the designer find each key
        // even when configure changes only a few.
        var obj = new JsonObject
        {
            ["id"] = Guid.NewGuid().ToString("N")[..12],
            ["type"] = type,
            ["xMm"] = 2.0,
            ["yMm"] = 2.0,
            ["wMm"] = defW,
            ["hMm"] = defH,
            ["text"] = (type == "text" ? "Text" : ""),
            ["fieldKey"] = fieldKey,
            ["fixedPrefix"] = "",
            ["fontName"] = "Arial",
            ["fontSizePt"] = 9.0,
            ["bold"] = false,
            ["italic"] = false,
            ["underline"] = false,
            ["strikethrough"] = false,
            ["color"] = "#000000",
            ["fillColor"] = "",
            ["borderColor"] = "#000000",
            ["borderWidth"] = (type is "box" or "line" or "vline" ? 1.0 : 0.0),
            ["align"] = "center",
            ["rotate"] = 0,
            ["imageData"] = "",
            ["zIndex"] = 0
        };
        // configure runs last, so the values it sets replace these defaults, and it may also add
        // keys.
        configure?.Invoke(obj);
        return obj;
    }

    /// <summary>Alias for <see cref="NewElement"/> (legacy name).</summary>
    public static JsonObject NewSection(string type = "text") => NewElement(type);
}
