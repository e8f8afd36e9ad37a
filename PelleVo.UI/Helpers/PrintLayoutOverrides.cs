using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace PelleVo.UI.Helpers;

internal static class PrintLayoutOverrides
{
    /// <summary>
    /// JS helper for the in-print drag editor: the <c>cbplPath</c> builder that produces the
    /// element paths which <see cref="SelectorFor"/> turns into CSS selectors.
    /// </summary>
    public const string PathBuilderJs =
        "function cbplPath(el){" +
        "var segs=[];var e=el;var hitWrap=false;" +
        "while(e&&e!==document.body){" +
        "if(e.classList&&e.classList.contains('wrap')){hitWrap=true;break;}" +
        "if(e.tagName==='TR'){segs.unshift('tr');}" +
        "else{var idx=1,sib=e.previousElementSibling;while(sib){if(sib.tagName===e.tagName)idx++;sib=sib.previousElementSibling;}" +
        "segs.unshift(e.tagName.toLowerCase()+':nth('+idx+')');}" +
        "e=e.parentElement;}" +
        "if(hitWrap){segs.unshift('WRAP');}else{segs.unshift('BODY');}" +
        "return segs.join('>');" +
        "}";

    /// <summary>Pulls the raw <c>printLayout</c> field (JSON array string) out of a print-save request body. Returns null when absent/blank.</summary>
    public static string? Extract(string? bodyJsonRaw)
    {
        if (string.IsNullOrWhiteSpace(bodyJsonRaw))
            return null;
        try
        {
            var root = JsonNode.Parse(bodyJsonRaw);
            var node = root?["printLayout"];
            if (node == null) return null;
            // A string field is returned as-is; an array or object is serialised back to JSON
            // text.
            if (node is JsonValue jv && jv.TryGetValue<string>(out var s))
                return string.IsNullOrWhiteSpace(s) ? null : s;
            return node.ToJsonString();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Turns the stored <c>printLayout</c> override list into a style block with one rule per element path.
    /// Returns null when there is nothing to apply.
    /// </summary>
    public static string? CompileCss(string? overridesJson)
    {
        if (string.IsNullOrWhiteSpace(overridesJson))
            return null;
        try
        {
            var array = JsonNode.Parse(overridesJson) as JsonArray;
            if (array == null || array.Count == 0)
                return null;

            var rules = new List<string>();
            foreach (var n in array)
            {
                // Entries with no path, or whose path yields no selector, are skipped rather than
                // failing the whole list.
                var path = n?["p"]?.GetValue<string>();
                if (string.IsNullOrWhiteSpace(path)) continue;

                // A field of the wrong JSON type throws, and the outer catch then drops every
                // rule, not just that entry.
                var dx = n?["dx"]?.GetValue<double>() ?? 0;
                var dy = n?["dy"]?.GetValue<double>() ?? 0;
                var fs = n?["fs"]?.GetValue<double>() ?? 0;
                var w = n?["w"]?.GetValue<double>() ?? 0;
                var h = n?["h"]?.GetValue<double>() ?? 0;
                var al = n?["al"]?.GetValue<int>() ?? -1;
                var it = n?["it"]?.GetValue<int>() ?? 0;
                var ul = n?["ul"]?.GetValue<int>() ?? 0;
                var st = n?["st"]?.GetValue<int>() ?? 0;
                var bold = n?["bold"]?.GetValue<int>() ?? -1; // 0/1 = forced off/on, -1 = no change
                var hide = n?["hide"]?.GetValue<int>() ?? 0;

                // Entries that change nothing are skipped so no empty rule is emitted.
                if (dx == 0 && dy == 0 && fs <= 0 && w <= 0 && h <= 0
                    && al < 0 && it == 0 && ul == 0 && st == 0 && bold < 0 && hide == 0) continue;

                var decl = new List<string>();
                if (dx != 0 || dy != 0)
                    decl.Add($"transform: translate({dx.ToString("0.#", CultureInfo.InvariantCulture)}px,{dy.ToString("0.#", CultureInfo.InvariantCulture)}px)");
                if (fs > 0)
                    decl.Add($"font-size: {fs.ToString("0.#", CultureInfo.InvariantCulture)}px");
                if (w > 0)
                    decl.Add($"width: {w.ToString("0.#", CultureInfo.InvariantCulture)}px");
                if (h > 0)
                    decl.Add($"height: {h.ToString("0.#", CultureInfo.InvariantCulture)}px");
                if (al >= 0)
                    decl.Add("text-align: " + (al == 1 ? "center" : al == 2 ? "right" : "left"));
                if (it == 1) decl.Add("font-style: italic");
                if (ul == 1 || st == 1)
                    decl.Add("text-decoration: " + (ul == 1 && st == 1 ? "underline line-through" : ul == 1 ? "underline" : "line-through"));
                if (bold == 1) decl.Add("font-weight: bold");
                else if (bold == 0) decl.Add("font-weight: normal");

                // Added last so it carries the trailing !important.
                if (hide == 1) decl.Add("display: none");

                var selector = SelectorFor(path!);
                if (selector.Length == 0) continue;

                // The !important after the last declaration applies only to that one declaration.
                rules.Add(selector + " { " + string.Join("; ", decl) + " !important; }");
            }
            if (rules.Count == 0) return null;
            // The data attribute marks the block as generated by this code.
            return "<style data-cbprintlayout=\"1\">\n" + string.Join("\n", rules) + "\n</style>";
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Inserts the compiled style block into the html blob (before <c>&lt;/head&gt;</c>, else right after the opening <c>&lt;body&gt;</c>, else at the start).</summary>
    public static string? Inject(string? html, string? overridesJson)
    {
        var style = CompileCss(overridesJson);
        // Blank overrides or blank html return the html unchanged.
        if (style == null || string.IsNullOrEmpty(html)) return html;
        var idx = html.IndexOf("</head>", StringComparison.OrdinalIgnoreCase);
        // The block goes just before </head>, so it comes after any existing head styles.
        if (idx >= 0) return html.Insert(idx, style);
        idx = html.IndexOf("<body", StringComparison.OrdinalIgnoreCase);
        if (idx >= 0)
        {
            var gt = html.IndexOf('>', idx);
            // The inner check always holds, since IndexOf returns less than the length.
            if (gt >= 0 && gt + 1 <= html.Length) return html.Insert(gt + 1, style);
        }
        return style + html;
    }

    /// <summary>
    /// path is a '&gt;'-joined segment list produced by cbplPath(): <c>WRAP</c> or <c>BODY</c> first,
    /// then "tag:nth(n)" or "tr" segments. Segments become CSS selectors joined with child combinators;
    /// paths not anchored at <c>WRAP</c> are scoped under body. A path with a segment that is not of
    /// that form yields an empty string.
    /// </summary>
    private static string SelectorFor(string path)
    {
        var parts = path.Split('>', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var css = new List<string>();
        var fromWrap = false;
        foreach (var part in parts)
        {
            if (part.Equals("WRAP", StringComparison.OrdinalIgnoreCase))
            {
                css.Add(".wrap");
                fromWrap = true;
                continue;
            }

            if (part.Equals("BODY", StringComparison.OrdinalIgnoreCase))
                continue;

            // The pattern is lowercase-only and case-sensitive, matching the lowercased tags the
            // JS builder emits; tag:nth(n) becomes nth-of-type, because the builder counts
            // siblings with the same tag.
            var m = Regex.Match(part, @"^([a-z][a-z0-9]*):nth\((\d+)\)$");
            if (m.Success)
                css.Add(m.Groups[1].Value + ":nth-of-type(" + m.Groups[2].Value + ")");
            else if (Regex.IsMatch(part, @"^[a-z][a-z0-9-]*$"))
                css.Add(part);
            else
                return string.Empty;
        }

        // Example: "BODY>div:nth(2)>tr" becomes "body > div:nth-of-type(2) > tr"; the WRAP form
        // starts at ".wrap" with no body prefix.
        return (fromWrap ? "" : css.Count > 0 ? "body > " : "body ") + string.Join(" > ", css);
    }
}
