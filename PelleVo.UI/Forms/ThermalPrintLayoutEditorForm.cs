/*
 * Opens an editor window for one saved bill design and saves the operator's drag-and-style changes
 * back into that design. InitAsync fetches the template record, asks the server to render its
 * preview HTML, injects styles and an editor script before the closing body tag, and shows the
 * page in a WebView2. The form and the page talk in both directions: toolbar clicks call functions
 * on window.CBPL_API through RunJsAsync, and the page posts 'status' or 'save' messages back to
 * OnWebMessage. On save, SaveAsync re-reads the record, merges the overrides array into BodyJson
 * under printLayout, PUTs the whole record and clears the print cache for the template.
 */
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace PelleVo.UI.Forms;

/// <summary>
/// Drag-to-place editor for a saved bill design. The server renders the design's REAL saved
/// HTML on a paper-width page; this form puts an editor script on it that lets the operator
/// grab any content block (a coffee line, the subtotal, the footer, a table cell...) and
/// drag it to a new position. Whatever is saved here overrides the layout on every printed
/// bill / PDF of that design.
///
/// Stored in BodyJson under "printLayout" as [{ p: selectorPath, dx, dy }] — the selector path
/// is the element's structural position in the layout, so it keeps working across saves.
/// </summary>
public sealed class ThermalPrintLayoutEditorForm : Form
{
    /// <summary>
    /// Client for the GET, preview POST and PUT calls; its bearer token is set again from the
    /// session before each load and each save.
    /// </summary>
    private readonly DorreViaApiClient _api;
    /// <summary>
    /// Used to build the /invoice-templates/{id} path for both reads and the save, and as the key
    /// for the cache invalidation after a save.
    /// </summary>
    private readonly long _templateId;
    /// <summary>
    /// Set only after the preview HTML with the editor script has been navigated to. Until then
    /// RunJsAsync returns without calling into the page, so toolbar clicks during loading or after
    /// a failed load do nothing.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// The page script also starts in block mode, so both sides begin in step; only the mode
    /// button's handler flips this flag and sends the matching setMode call.
    /// </summary>
    private bool _fineMode;                                    // false = Block (whole lines), true = Fine (single pieces)
    /// <summary>
    /// Holds a Clone of the loaded "item" object; cloning detaches the element from its parent
    /// JsonDocument so it stays usable after that document is gone.
    /// </summary>
    private JsonElement _templateItem;

    /// <summary>
    /// Filled by the WebView after the docked toolbar and status label take their space (see the
    /// order of Controls.Add in the constructor).
    /// </summary>
    private readonly WebView2 _web = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Shows loading progress, errors from the C# side and any status text the page script posts
    /// through OnWebMessage.
    /// </summary>
    private readonly Label _status = new()
    {
        Dock = DockStyle.Bottom,
        Height = 28,
        TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
        Padding = new Padding(10, 4, 10, 2),
        Text = "Drag any block to move it. Click a box to change its size / weight.",
    };

    // ---- editor toolbar ----
    private static Button MkToolBtn(string text) => new()
    {
        Text = text,
        AutoSize = true,
        FlatStyle = FlatStyle.Flat,
        Cursor = Cursors.Hand,
        BackColor = System.Drawing.Color.FromArgb(43, 74, 155),
        ForeColor = System.Drawing.Color.White,
        Padding = new Padding(6, 0, 6, 0),
        Margin = new Padding(0, 0, 6, 0),
    };
    /// <summary>
    /// The tool buttons share one look from MkToolBtn. Each click only forwards a call to the page
    /// script, so it has an effect only once _ready is true.
    /// </summary>
    private readonly Button _btnUndo = MkToolBtn("Undo");
    private readonly Button _btnRedo = MkToolBtn("Redo");
    /// <summary>
    /// This caption is switched between the two mode names by the Click handler, together with
    /// _fineMode.
    /// </summary>
    private readonly Button _btnMode = MkToolBtn("Mode: Block (whole lines)");
    private readonly Button _btnReset = MkToolBtn("Reset all");
    /// <summary>
    /// Save is styled apart from the tool buttons; the constructor removes its flat border and sets
    /// its padding before adding it last to the toolbar.
    /// </summary>
    private readonly Button _btnSave = new()
    {
        Text = "Save & Close",
        AutoSize = true,
        BackColor = System.Drawing.Color.FromArgb(70, 176, 106),
        ForeColor = System.Drawing.Color.White,
        FlatStyle = FlatStyle.Flat,
        Cursor = Cursors.Hand,
    };

    /// <summary>
    /// Builds the controls and wires the events only. All network and browser work waits for the
    /// Load event, so the window is on screen before WebView2 starts and the preview loads.
    /// </summary>
    public ThermalPrintLayoutEditorForm(DorreViaApiClient api, long templateId, string templateName)
    {
        _api = api;
        _templateId = templateId;
        Text = "Print layout editor — " + templateName;
        Width = 1120;
        Height = 880;
        StartPosition = FormStartPosition.CenterParent;
        _btnSave.FlatAppearance.BorderSize = 0;
        // On the page, undo keeps up to 60 snapshots of the whole override set. Any new edit
        // clears the redo stack, and a drag that moves a box by 2 px or less adds no undo step.
        // ConfigureAwait(true) keeps each continuation on the UI thread.
        _btnUndo.Click += async (_, _) => await RunJsAsync("undo()").ConfigureAwait(true);
        _btnRedo.Click += async (_, _) => await RunJsAsync("redo()").ConfigureAwait(true);
        _btnReset.Click += async (_, _) => await RunJsAsync("resetAll()").ConfigureAwait(true);
        // Save does not call the server here. The page's save() drops every entry that still
        // equals the untouched default, posts the rest as a 'save' message, and OnWebMessage hands
        // that to SaveAsync.
        _btnSave.Click += async (_, _) => await RunJsAsync("save()").ConfigureAwait(true);
        _btnMode.Click += async (_, _) =>
        {
            // The flag flips first, so the button caption and the mode sent to the page come from
            // the same value.
            _fineMode = !_fineMode;
            _btnMode.Text = _fineMode ? "Mode: Fine (single pieces)" : "Mode: Block (whole lines)";
            // In block mode the page groups each text piece into its table row, or into the
            // largest ancestor that still looks like one line: parent no taller than 1.6 × the
            // piece plus 6 px, with tops within 8 px. Fine mode offers each text-bearing element
            // and thin bordered separator alone. Overrides are keyed by path, so switching modes
            // keeps them and only rebuilds the boxes.
            await RunJsAsync(_fineMode ? "setMode('fine')" : "setMode('block')").ConfigureAwait(true);
        };

        // Holds a single non-wrapping row, so on a narrow window the buttons are clipped rather
        // than moved to a second line.
        var toolbar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 44,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Padding = new Padding(8, 6, 8, 2),
        };
        // Buttons appear left to right in this order, and Save is added after them so it sits at
        // the right end.
        foreach (Control c in new Control[] { _btnUndo, _btnRedo, _btnMode, _btnReset })
        {
            toolbar.Controls.Add(c);
        }
        _btnSave.Padding = new Padding(6, 0, 6, 0);
        toolbar.Controls.Add(_btnSave);

        // WinForms docks the last-added controls first, so adding the Fill WebView before the
        // toolbar and label lets it take only the space those two leave.
        Controls.Add(_web);
        Controls.Add(_status);
        Controls.Add(toolbar);

        UITheme.ApplyIcon(this);

        // InitAsync catches its own exceptions, so nothing escapes this async lambda on the Load
        // event.
        Load += async (_, _) => await InitAsync().ConfigureAwait(true);
    }

    /// <summary>Invoke a function defined on the page (undo / redo / save / resetAll …).</summary>
    private async Task RunJsAsync(string call)
    {
        // Before navigation finishes, the page has no editor API, so calls are dropped rather than
        // queued.
        if (!_ready || _web.CoreWebView2 == null) return;
        try
        {
            // The && guard makes the expression evaluate to a falsy value instead of throwing when
            // CBPL_API is missing. The editor script assigns that object only at its very end, so
            // an error earlier in the script leaves it undefined.
            await _web.CoreWebView2.ExecuteScriptAsync("window.CBPL_API && window.CBPL_API." + call)
                .ConfigureAwait(true);
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// The steps run in order: start WebView2, subscribe to page messages, load the record, work
    /// out the paper geometry, render the preview, inject the editor and navigate. Any failure
    /// stops with a status message and leaves _ready false.
    /// </summary>
    private async Task InitAsync()
    {
        SetStatus("Loading bill preview…");
        try
        {
            // Even after startup, CoreWebView2 can still be null; the next check turns that case
            // into a status message.
            await WebView2Host.EnsureAsync(_web).ConfigureAwait(true);
            if (_web.CoreWebView2 == null)
            {
                SetStatus("Could not start the preview engine.");
                return;
            }
            // Subscribed before navigation, so the page's first messages (the editor-ready count,
            // or a script error from window.onerror) reach the status label.
            _web.CoreWebView2.WebMessageReceived += OnWebMessage;

            // 1) Load the design (full record, incl. BodyJson).
            _api.SetBearerToken(SessionContext.BearerToken);
            // The response is expected to wrap the record as {"item": {...}}. The same request is
            // made again in SaveAsync.
            var tr = await _api.GetAsync("/invoice-templates/" + _templateId).ConfigureAwait(true);
            // Requires a successful call, a body, and an "item" property. Otherwise the server's
            // message is shown, or a generic one if that message is blank.
            if (!tr.Success || tr.Data is not { } templateRoot || !templateRoot.TryGetProperty("item", out var item))
            {
                SetStatus(string.IsNullOrWhiteSpace(tr.Message) ? "Could not load the bill design." : tr.Message);
                return;
            }
            _templateItem = item.Clone();

            // ReadStr also tries the name with its first letter uppercased, and gives "80mm" when
            // no usable value exists.
            var paperSize = ReadStr(item, "PaperSize", "80mm");
            var pUp = paperSize.Trim().ToUpperInvariant();
            // Only these five names count as thermal. Anything else, including "A4", "A5" or an
            // unknown value, is treated as a sheet, and its geometry is replaced below.
            var isThermal = pUp is "58MM" or "THERMAL_58" or "80MM" or "THERMAL" or "THERMAL_80";
            // 384 for 58 mm, 576 for every other size. This becomes window.CBPL_DOTS: the width of
            // the white .wrap print area and the largest width a cell can be dragged to.
            var dots = pUp is "58MM" or "THERMAL_58" ? 384 : 576;        // printable width
            // The body width in the editor. With the script's 16 px side padding and border-box
            // sizing, 608 px leaves exactly 576 px, so the gray strip shows 16 px on each side of
            // the white area.
            var paperPx = pUp is "58MM" or "THERMAL_58" ? 464 : 608;     // physical roll at 96 DPI
            // Stays 0 for thermal paper, and the script treats 0 as "draw no sheet-break lines".
            double pageHpx = 0;                                          // sheet height (A4/A5 only)
            // Used only in the final ready message.
            string paperLabel = pUp is "58MM" or "THERMAL_58" ? "58mm" : "76mm (3-inch)";
            // BodyJson may be stored as a JSON object or as a JSON string. ReadRaw returns the
            // JSON text in both cases and "" for a missing or other value.
            var bodyJson = ReadRaw(item, "BodyJson");

            // 2) Render via the server's preview endpoint and wrap it with the editor.
            var overridesJson = PrintLayoutOverrides.Extract(bodyJson) ?? "[]";
            // ParseJson normalises the body text, and deserialising it to object makes the
            // serializer send nested JSON rather than a quoted string. An empty or unparsable body
            // sends {} instead.
            var pr = await _api.PostJsonAsync("/invoice-templates/preview", new
            {
                paperSize,
                bodyJson = ParseJson(bodyJson) is { } bj ? JsonSerializer.Deserialize<object>(bj.GetRawText()) : new { },
            }).ConfigureAwait(true);
            // A string "html" field is required; a missing field or any other kind of value stops
            // with a status message.
            if (!pr.Success || pr.Data is not { } previewData || !previewData.TryGetProperty("html", out var htmlEl)
                || htmlEl.ValueKind != JsonValueKind.String)
            {
                SetStatus(string.IsNullOrWhiteSpace(pr.Message) ? "Could not render the bill preview." : pr.Message);
                return;
            }
            var html = htmlEl.GetString() ?? "";
            // For sheet sizes, the pixel sizes come from the rendered page's own @page rule,
            // falling back to standard A5 or A4 dimensions when it gives none.
            if (!isThermal)
            {
                // A4 / A5: read the page's own @page rule so the white print area, the paper roll
                // shown behind it (gray margins) and the sheet-break guides all match the real
                // sheet exactly.
                var pg = ParsePageRuleMm(html);
                // When the @page rule gives no width or height, A5 uses 148 × 210 mm and every
                // other non-thermal size uses A4's 210 × 297 mm.
                double pw = pg.SizeW > 0 ? pg.SizeW : (pUp == "A5" ? 148 : 210);
                double ph = pg.SizeH > 0 ? pg.SizeH : (pUp == "A5" ? 210 : 297);
                // The content width is the sheet width minus the left and right margins, with a
                // floor of 40 mm. For example, A4 with 15 mm side margins gives 210 − 30 = 180 mm.
                double cw = Math.Max(40, pw - pg.Left - pg.Right);
                // Millimetres become pixels at 96 px per 25.4 mm. A 210 mm sheet gives 793.7,
                // rounded to 794 px; 180 mm of content gives 680 px; a 297 mm height gives 1122.5
                // px, kept to one decimal.
                paperPx = (int)Math.Round(pw * 96.0 / 25.4);           // whole sheet, for the gray strip
                dots = (int)Math.Round(cw * 96.0 / 25.4);              // content width
                pageHpx = Math.Round(ph * 96.0 / 25.4, 1);
                // The label is "A4" for every non-thermal size other than A5, whatever name was
                // stored.
                paperLabel = pUp == "A5" ? "A5" : "A4";
            }

            // The first script forwards page errors as status messages, then sets the globals that
            // the editor script reads as soon as it runs, so it must come before EditorJs. pageHpx
            // uses the invariant culture so 1122.5 never becomes "1122,5", which would not be
            // valid script. CBPL_BASE is the saved overrides array written in as a literal.
            var inject =
                "<script>window.onerror=function(m){try{window.chrome.webview.postMessage({t:'status',msg:'Script error: '+m});}catch(e){}};" +
                "window.CBPL_DOTS=" + dots + ";window.CBPL_PAPER=" + paperPx + ";window.CBPL_PAGEH=" + pageHpx.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + ";" +
                "window.CBPL_BASE=" + (overridesJson == "[]" ? "[]" : overridesJson) + ";</script>" +
                "<style>" + EditorCss + "</style>" +
                "<script>" + EditorJs + "</script>";
            // Inserted before the last </body>, so the editor runs after the bill markup,
            // including .wrap, has been parsed. When no closing tag exists, the block is appended
            // at the end.
            var i = html.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
            html = i >= 0 ? html.Insert(i, inject) : html + inject;

            await WebView2HtmlNavigation.NavigateHtmlAsync(_web, html).ConfigureAwait(true);
            // Set only after navigation returns; from here on the toolbar calls reach the page.
            _ready = true;
            if (isThermal)
            {
                SetStatus(
                    "Ready — gray strip = the " + paperLabel + " paper, white = what prints. " +
                    "Drag any block; switch to Fine mode for single pieces.");
            }
            else
            {
                SetStatus(
                    "Ready — white = the print area on " + paperLabel + ", gray = page margins, red " +
                    "dashed lines = sheet breaks. Drag any block; switch to Fine mode for single pieces.");
            }
        }
        catch (Exception ex)
        {
            // Failures from WebView2 startup, the requests or the HTML handling all end here. If
            // they happen before navigation, _ready stays false.
            SetStatus("Error: " + ex.Message);
        }
    }

    /// <summary>
    /// Reads the page's @page rule (size + margins, in mm) out of the rendered html, so the
    /// editor and sheet-break guides use the EXACT same paper as the server renderer instead
    /// of a guessed A4.
    /// </summary>
    private static PageRuleMm ParsePageRuleMm(string html)
    {
        // Parses a number with the invariant culture and returns 0 when parsing fails, which the
        // callers read as "not given".
        static double D(string s) =>
            double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var x) ? x : 0;
        if (string.IsNullOrEmpty(html)) return default;
        // Only the first @page block is read, and only when it is written with no space before the
        // brace. Otherwise the all-zero default goes back and the caller uses its A4/A5 fallback.
        var m = System.Text.RegularExpressions.Regex.Match(html, @"@page\{([^}]*)\}");
        if (!m.Success) return default;
        var body = m.Groups[1].Value;
        double w = 0, h = 0;
        // Takes the size value up to the next semicolon or the end of the block.
        var sz = System.Text.RegularExpressions.Regex.Match(body, @"size\s*:\s*([^;]+)");
        if (sz.Success)
        {
            var v = sz.Groups[1].Value.Trim();
            // For explicit lengths only the first number is kept. "size:148mm 210mm" gives a width
            // of 148 and a height of 0, so the caller falls back to the named paper's height. A
            // named size beginning A5 or A4 sets both values.
            var lengths = System.Text.RegularExpressions.Regex.Match(v, @"^([0-9.]+)mm");
            if (lengths.Success) w = D(lengths.Groups[1].Value);
            else if (v.StartsWith("A5", StringComparison.OrdinalIgnoreCase)) { w = 148; h = 210; }
            else if (v.StartsWith("A4", StringComparison.OrdinalIgnoreCase)) { w = 210; h = 297; }
        }
        // Only the four-value millimetre form is recognised. For example, "margin:10mm 12mm 8mm
        // 14mm" gives Top 10, Right 12, Bottom 8, Left 14; any other form keeps the size and sets
        // all margins to 0.
        var mg = System.Text.RegularExpressions.Regex.Match(body, @"margin\s*:\s*([0-9.]+)mm\s+([0-9.]+)mm\s+([0-9.]+)mm\s+([0-9.]+)mm");
        if (!mg.Success) return new PageRuleMm(w, h, 0, 0, 0, 0);
        return new PageRuleMm(w, h, D(mg.Groups[1].Value), D(mg.Groups[2].Value), D(mg.Groups[3].Value), D(mg.Groups[4].Value));
    }

    /// <summary>
    /// Declared async void because it is an event handler. The try/catch covers both message
    /// parsing and the awaited save, so errors go to the status label instead of escaping the
    /// WebView2 event.
    /// </summary>
    private async void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            // WebMessageAsJson is the object the page passed to postMessage, serialised as JSON
            // text.
            using var doc = JsonDocument.Parse(e.WebMessageAsJson);
            var root = doc.RootElement;
            // A message without "t" gives null and is ignored. A non-string "t" makes GetString
            // throw, and the catch below reports it.
            var t = root.TryGetProperty("t", out var tEl) ? tEl.GetString() : null;
            if (t == "status" && root.TryGetProperty("msg", out var msgEl))
            {
                SetStatus(msgEl.GetString() ?? "");
            }
            else if (t == "save" && root.TryGetProperty("data", out var dataEl))
            {
                // The page posts data as the output of JSON.stringify, so normally this is a
                // string holding the array. A raw array or object is also accepted through its raw
                // text.
                var json = dataEl.ValueKind == JsonValueKind.String ? (dataEl.GetString() ?? "[]") : dataEl.GetRawText();
                await SaveAsync(json).ConfigureAwait(true);
            }
        }
        catch (Exception ex)
        {
            SetStatus("Error: " + ex.Message);
        }
    }

    /// <summary>
    /// Saves in four steps: reload, merge, PUT and invalidate the cache. Each failing step reports
    /// through the status label and leaves the server record as it was.
    /// </summary>
    private async Task SaveAsync(string overridesJson)
    {
        SetStatus("Saving layout…");
        try
        {
            // 1) Reload the record fresh so we never clobber concurrent form edits.
            _api.SetBearerToken(SessionContext.BearerToken);
            var tr = await _api.GetAsync("/invoice-templates/" + _templateId).ConfigureAwait(true);
            // If the reload fails, nothing is written.
            if (!tr.Success || tr.Data is not { } root || !root.TryGetProperty("item", out var item))
            {
                SetStatus("Save failed: " + (string.IsNullOrWhiteSpace(tr.Message) ? "could not reload the design." : tr.Message));
                return;
            }

            // 2) Merge printLayout into the existing body JSON (preserve every other field).
            var bodyNode = ParseJson(ReadRaw(item, "BodyJson")) is { } b
                ? System.Text.Json.Nodes.JsonNode.Parse(b.GetRawText()) ?? new System.Text.Json.Nodes.JsonObject()
                : new System.Text.Json.Nodes.JsonObject();
            // Only the printLayout key is replaced; every other key in the stored body is kept.
            // Each entry's p is a path such as WRAP>div:nth(3)>span:nth(1), counted among same-tag
            // siblings below .wrap. The page turns it into an nth-of-type CSS selector, so it
            // still matches as long as the bill's structure is unchanged.
            bodyNode["printLayout"] = System.Text.Json.Nodes.JsonNode.Parse(overridesJson);

            // The PUT sends the whole record. Each field is re-read from the fresh copy, trying a
            // second spelling of the name and then a default, so the save changes only bodyJson.
            var payload = new
            {
                templateName = ReadStr(item, "templateName", ReadStr(item, "Name", "Bill design")),
                description = ReadStr(item, "description", ReadStr(item, "Description", "")),
                paperSize = ReadStr(item, "PaperSize", "80mm"),
                orientation = ReadStr(item, "orientation", ReadStr(item, "Orientation", "Portrait")),
                isActive = ReadBool(item, "isActive", ReadBool(item, "Active", true)),
                bodyJson = bodyNode,
            };
            // bodyNode is a JsonNode, so it is serialised as nested JSON inside the payload.
            var save = await _api.PutJsonAsync("/invoice-templates/" + _templateId, payload).ConfigureAwait(true);
            if (!save.Success)
            {
                SetStatus("Save failed: " + save.Message);
                return;
            }
            // Preview cache must drop every paper width for this design so the next print/PDF sees the new layout.
            InvoicePrintCache.InvalidateTemplate(_templateId);
            // Reached only after a successful PUT and the cache invalidation.
            SetStatus("Layout saved ✓ — printed bills, PDFs and the design preview now use it.");
        }
        catch (Exception ex)
        {
            SetStatus("Save failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Called from the UI thread throughout, because every await above resumes with
    /// ConfigureAwait(true).
    /// </summary>
    private void SetStatus(string msg) => _status.Text = msg;

    /// <summary>
    /// Tries the name as given, then with its first letter uppercased; for example "isActive" and
    /// then "IsActive". A string is returned as it is, even when empty. Any other kind is returned
    /// through ToString only if that text is not blank, so the number 80 gives "80".
    /// </summary>
    private static string ReadStr(JsonElement el, string name, string fallback)
    {
        foreach (var key in new[] { name, char.ToUpperInvariant(name[0]) + name[1..] })
        {
            if (el.TryGetProperty(key, out var p))
            {
                if (p.ValueKind == JsonValueKind.String) return p.GetString() ?? fallback;
                var s = p.ToString();
                if (!string.IsNullOrWhiteSpace(s)) return s;
            }
        }
        return fallback;
    }

    /// <summary>
    /// Accepts JSON true or false, integers (non-zero means true), and strings that parse as a bool
    /// or as an integer. For example, "0" gives false and "True" gives true. Any other kind tries
    /// the next key, then the fallback.
    /// </summary>
    private static bool ReadBool(JsonElement el, string name, bool fallback)
    {
        foreach (var key in new[] { name, char.ToUpperInvariant(name[0]) + name[1..] })
        {
            if (el.TryGetProperty(key, out var p))
            {
                if (p.ValueKind == JsonValueKind.True) return true;
                if (p.ValueKind == JsonValueKind.False) return false;
                if (p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var n)) return n != 0;
                if (p.ValueKind == JsonValueKind.String)
                {
                    var s = p.GetString();
                    if (bool.TryParse(s, out var b)) return b;
                    if (int.TryParse(s, out var ns)) return ns != 0;
                }
            }
        }
        return fallback;
    }

    /// <summary>
    /// Uses the exact name only. An object or array gives its raw JSON, a string gives its content,
    /// which may itself be JSON text, and anything else gives "".
    /// </summary>
    private static string ReadRaw(JsonElement el, string name) =>
        el.TryGetProperty(name, out var p)
            ? (p.ValueKind is JsonValueKind.Object or JsonValueKind.Array ? p.GetRawText()
                : p.ValueKind == JsonValueKind.String ? (p.GetString() ?? "") : "")
            : "";

    /// <summary>
    /// Round-trips the text through JsonNode and then JsonDocument, and clones the root so the
    /// result outlives that document. The literal null parses to a null node and becomes {}. Any
    /// parse error gives null.
    /// </summary>
    private static JsonElement? ParseJson(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        try { return JsonDocument.Parse(System.Text.Json.Nodes.JsonNode.Parse(raw)?.ToJsonString() ?? "{}").RootElement.Clone(); }
        catch { return null; }
    }

    private readonly record struct PageRuleMm(double SizeW, double SizeH, double Top, double Right, double Bottom, double Left);

    /// <summary>
    /// The overlay host covers the page with pointer events off, and each box turns them back on,
    /// so only the boxes catch the mouse. A selected box shows three handles: the corner sets font
    /// size (0.4 px per pixel dragged, clamped 6–60, so 12 px dragged down 25 px becomes 22), the
    /// right edge sets width (10 px up to CBPL_DOTS, not shown on table rows), and the bottom edge
    /// sets height (4–400 px). Sheet-break lines are drawn at each multiple of CBPL_PAGEH, so
    /// content ending at 2500 px with a 1122.5 px page gets lines at 1122.5 and 2245.
    /// </summary>
    private const string EditorCss =
        // overlay host covers the whole page so absolute boxes can be drawn anywhere
        "#cbpl-host{position:absolute;left:0;top:0;width:100%;z-index:99990;pointer-events:none;}" +
        ".cbpl-ov{position:absolute;pointer-events:auto;border:1px dashed rgba(0,112,200,.6);background:rgba(0,112,200,.05);cursor:move;box-sizing:border-box;border-radius:2px;}" +
        ".cbpl-ov:hover{background:rgba(0,112,200,.16);}" +
        ".cbpl-ov.sel{border:2px solid #0070c8;background:rgba(0,112,200,.20);}" +
        ".cbpl-ov.hid{border:1px dashed #d33;background:rgba(255,80,80,.06);}" +
        ".cbpl-h{display:none;position:absolute;right:-5px;bottom:-5px;width:11px;height:11px;background:#0070c8;border:2px solid #fff;border-radius:2px;cursor:nwse-resize;z-index:5;box-shadow:0 1px 3px rgba(0,0,0,.4);}" +
        ".cbpl-we{display:none;position:absolute;right:-5px;top:50%;margin-top:-5px;width:9px;height:10px;background:#0a8f6c;border:2px solid #fff;border-radius:2px;cursor:ew-resize;z-index:5;box-shadow:0 1px 3px rgba(0,0,0,.4);}" +
        ".cbpl-ws{display:none;position:absolute;left:50%;margin-left:-5px;bottom:-5px;width:10px;height:9px;background:#b07a10;border:2px solid #fff;border-radius:2px;cursor:ns-resize;z-index:5;box-shadow:0 1px 3px rgba(0,0,0,.4);}" +
        ".cbpl-ov.sel .cbpl-h{display:block;}" +
        ".cbpl-ov.sel .cbpl-we{display:block;}" +
        ".cbpl-ov.sel .cbpl-ws{display:block;}" +
        // property panel
        "#cbpl-panel{position:fixed;right:10px;top:56px;z-index:99999;background:#fff;border:1px solid #c9d2e3;border-radius:8px;padding:10px 12px;font:12px 'Segoe UI';width:235px;box-shadow:0 2px 10px rgba(0,0,0,.25);display:none;}" +
        "#cbpl-panel h4{margin:0 0 6px 0;font-size:12px;color:#0d1e4d;}" +
        "#cbpl-panel .row{display:flex;align-items:center;gap:6px;margin:6px 0;}" +
        "#cbpl-panel input[type=number]{width:58px;padding:2px 4px;}" +
        "#cbpl-panel button{font:12px 'Segoe UI';padding:3px 8px;cursor:pointer;border:1px solid #c9d2e3;border-radius:4px;background:#f4f6fb;}" +
        "#cbpl-panel .warn{color:#a00;margin-top:6px;}";

    /// <summary>The editor script injected into the rendered bill page.</summary>
    private const string EditorJs =
        "\n(function(){\n" +
        "  var DOTS = window.CBPL_DOTS || 576;\n" +
        "  var PAPER = window.CBPL_PAPER || (DOTS + 32);\n" +
        "  var BASE = window.CBPL_BASE || [];\n" +
        "  var MODE = 'block';\n" +
        // Structural path of an element relative to .wrap (or a rooted marker if outside .wrap).
        "  function cbplPath(el){var segs=[];var e=el;var hitWrap=false;while(e&&e!==document.body){if(e.classList&&e.classList.contains('wrap')){hitWrap=true;break;}if(e.tagName==='TR'){segs.unshift('tr');}else{var idx=1,sib=e.previousElementSibling;while(sib){if(sib.tagName===e.tagName)idx++;sib=sib.previousElementSibling;}segs.unshift(e.tagName.toLowerCase()+':nth('+idx+')');}e=e.parentElement;}if(hitWrap){segs.unshift('WRAP');}else{segs.unshift('BODY');}return segs.join('>');}\n" +
        "\n" +
        "  // Variant that includes TR segments (needed when a whole table row is the target).\n" +
        "  function cbplPathWithTr(el){\n" +
        "    var segs = [];\n" +
        "    var e = el;\n" +
        "    var hit = false;\n" +
        "    while (e && e !== document.body){\n" +
        "      if (e.classList && e.classList.contains('wrap')){ hit = true; break; }\n" +
        "      var idx = 1, sib = e.previousElementSibling;\n" +
        "      while (sib){ if (sib.tagName === e.tagName) idx++; sib = sib.previousElementSibling; }\n" +
        "      segs.unshift(e.tagName.toLowerCase() + ':nth(' + idx + ')');\n" +
        "      e = e.parentElement;\n" +
        "    }\n" +
        "    if (hit) segs.unshift('WRAP'); else segs.unshift('BODY');\n" +
        "    return segs.join('>');\n" +
        "  }\n" +
        "\n" +
        "  function cssSel(path){\n" +
        "    if(!path) return null;\n" +
        "    var toks = path.split('>');\n" +
        "    var parts = [];\n" +
        "    var rooted = false;\n" +
        "    for (var i=0;i<toks.length;i++){\n" +
        "      var t = toks[i].trim();\n" +
        "      if (!t) continue;\n" +
        "      var u = t.toUpperCase();\n" +
        "      if (u==='WRAP'){ parts.push('.wrap'); rooted = true; continue; }\n" +
        "      if (u==='BODY'){ rooted = false; continue; }\n" +
        "      var m = t.match(/^([a-z][a-z0-9]*):nth\\((\\d+)\\)$/);\n" +
        "      if (m) parts.push(m[1]+':nth-of-type('+m[2]+')'); else parts.push(t);\n" +
        "    }\n" +
        "    if (!parts.length) return null;\n" +
        "    return (rooted ? '' : 'body > ') + parts.join(' > ');\n" +
        "  }\n" +
        "  function matchEls(path){\n" +
        "    var sel = cssSel(path);\n" +
        "    if (!sel) return [];\n" +
        "    try { var l = document.querySelectorAll(sel); var a=[]; for (var i=0;i<l.length;i++) a.push(l[i]); return a; } catch(e){ return []; }\n" +
        "  }\n" +
        "\n" +
        "  // show the real paper: gray = outside the roll, white = prints\n" +
        "  var paperStyle = document.createElement('style');\n" +
        "  paperStyle.textContent =\n" +
        "    'body{width:' + PAPER + 'px !important;background:#d9e0ea !important;margin:0 auto !important;padding:18px 16px !important;box-sizing:border-box;min-height:100%;}' +\n" +
        "    '.wrap{width:' + DOTS + 'px !important;margin:0 auto !important;background:#fff !important;box-shadow:0 2px 10px rgba(0,0,0,.35);min-height:320px;}';\n" +
        "  document.head.appendChild(paperStyle);\n" +
        "\n" +
        "  var wrap = document.querySelector('.wrap') || document.body;\n" +
        "  var host = document.createElement('div'); host.id='cbpl-host'; document.body.appendChild(host);\n" +
        "\n" +
        "  // override store (mode-independent, keyed by structural path)\n" +
        "  var OV = {};\n" +
        "  function getOv(p){ if (!OV[p]) OV[p] = {dx:0, dy:0, fs:0, w:0, h:0, al:-1, it:0, ul:0, st:0, bold:-1, hide:0}; return OV[p]; }\n" +
        "  function virgin(o){ return !o.dx && !o.dy && !o.fs && !o.w && !o.h && o.al === -1 && !o.it && !o.ul && !o.st && o.bold === -1 && !o.hide; }\n" +
        "  function decStr(o){\n" +
        "    var d = [];\n" +
        "    if (o.ul) d.push('underline');\n" +
        "    if (o.st) d.push('line-through');\n" +
        "    return d.join(' ');\n" +
        "  }\n" +
        "  function applyPath(p){\n" +
        "    var o = OV[p];\n" +
        "    var els = matchEls(p);\n" +
        "    els.forEach(function(el){\n" +
        "      if (o.hide){ el.style.display = 'none'; return; }\n" +
        "      el.style.display = '';\n" +
        "      var move = (o.dx || o.dy) ? 'translate(' + o.dx + 'px,' + o.dy + 'px)' : '';\n" +
        "      var tag = el.tagName;\n" +
        "      if (tag === 'TR'){\n" +
        "        // transforms do not render on table rows: move + size the row cells instead\n" +
        "        el.style.transform = '';\n" +
        "        el.style.height = o.h ? o.h + 'px' : '';\n" +
        "        el.style.textAlign = o.al >= 0 ? ['left','center','right'][o.al] : '';\n" +
        "        el.style.fontStyle = o.it ? 'italic' : '';\n" +
        "        var cells = el.children;\n" +
        "        for (var ci=0; ci<cells.length; ci++){\n" +
        "          var c = cells[ci];\n" +
        "          if (c.tagName === 'TD' || c.tagName === 'TH'){\n" +
        "            c.style.transform = move;\n" +
        "            c.style.fontStyle = o.it ? 'italic' : '';\n" +
        "            c.style.textDecoration = decStr(o);\n" +
        "          }\n" +
        "        }\n" +
        "      } else {\n" +
        "        el.style.transform = move;\n" +
        "        if (o.w) el.style.width = o.w + 'px'; else el.style.width = '';\n" +
        "        if (o.h) el.style.height = o.h + 'px'; else el.style.height = '';\n" +
        "        if (o.al >= 0) el.style.textAlign = ['left','center','right'][o.al]; else el.style.textAlign = '';\n" +
        "        el.style.fontStyle = o.it ? 'italic' : '';\n" +
        "        el.style.textDecoration = decStr(o);\n" +
        "      }\n" +
        "      el.style.fontSize = o.fs ? o.fs + 'px' : '';\n" +
        "      if (o.bold === 1) el.style.fontWeight = 'bold';\n" +
        "      else if (o.bold === 0) el.style.fontWeight = 'normal';\n" +
        "      else el.style.fontWeight = '';\n" +
        "    });\n" +
        "  }\n" +
        "  function applyAll(){ Object.keys(OV).forEach(applyPath); }\n" +
        "\n" +
        "  var items = [];\n" +
        "  var sel = null, undoStack = [], redoStack = [];\n" +
        "\n" +
        "  function snapshot(){\n" +
        "    var out = [];\n" +
        "    Object.keys(OV).forEach(function(p){ var o=OV[p]; out.push({p:p, dx:o.dx, dy:o.dy, fs:o.fs, w:o.w, h:o.h, al:o.al, it:o.it, ul:o.ul, st:o.st, bold:o.bold, hide:o.hide}); });\n" +
        "    return JSON.stringify(out);\n" +
        "  }\n" +
        "  function pushUndo(){ undoStack.push(snapshot()); if (undoStack.length > 60) undoStack.shift(); redoStack.length = 0; }\n" +
        "  function restore(str){\n" +
        "    var arr = JSON.parse(str);\n" +
        "    OV = {};\n" +
        "    arr.forEach(function(s){ OV[s.p] = {dx:s.dx||0, dy:s.dy||0, fs:s.fs||0, w:s.w||0, h:s.h||0, al:(typeof s.al==='number')?s.al:-1, it:s.it?1:0, ul:s.ul?1:0, st:s.st?1:0, bold:(typeof s.bold==='number')?s.bold:-1, hide:s.hide?1:0}; });\n" +
        "    applyAll(); rebuild(); if (sel && sel.el) showPanel(sel);\n" +
        "  }\n" +
        "  function undo(){ if (!undoStack.length){ postStatus('Nothing to undo.'); return; } redoStack.push(snapshot()); restore(undoStack.pop()); }\n" +
        "  function redo(){ if (!redoStack.length){ postStatus('Nothing to redo.'); return; } undoStack.push(snapshot()); restore(redoStack.pop()); }\n" +
        "  function resetAll(){\n" +
        "    if (!confirm('Remove ALL manual layout changes for this design?')) return;\n" +
        "    pushUndo();\n" +
        "    OV = {};\n" +
        "    document.querySelectorAll('[style]').forEach(function(el){\n" +
        "      el.style.transform = ''; el.style.fontSize = ''; el.style.fontWeight = '';\n" +
        "      el.style.width = ''; el.style.height = ''; el.style.textAlign = '';\n" +
        "      el.style.fontStyle = ''; el.style.textDecoration = ''; el.style.display = '';\n" +
        "    });\n" +
        "    rebuild(); postStatus('All layout changes removed.');\n" +
        "  }\n" +
        "\n" +
        "  function postStatus(msg){ try { window.chrome.webview.postMessage({t:'status', msg: msg}); } catch(e){} }\n" +
        "\n" +
        "  function save(){\n" +
        "    var data = [];\n" +
        "    Object.keys(OV).forEach(function(p){ var o = OV[p]; if (!virgin(o)) data.push({p:p, dx:o.dx, dy:o.dy, fs:o.fs, w:o.w, h:o.h, al:o.al, it:o.it, ul:o.ul, st:o.st, bold:o.bold, hide:o.hide?1:0}); });\n" +
        "    try { window.chrome.webview.postMessage({ t:'save', data: JSON.stringify(data) }); }\n" +
        "    catch(e){ postStatus('Save failed: ' + e.message); }\n" +
        "  }\n" +
        "\n" +
        "  // property panel\n" +
        "  var panel = document.createElement('div'); panel.id='cbpl-panel';\n" +
        "  var ih = '';\n" +
        "  ih += '<h4>Edit content</h4>';\n" +
        "  ih += '<div style=\"color:#567;margin-bottom:6px;word-break:break-all;\" id=\"cbpl-what\"></div>';\n" +
        "  ih += '<div class=\"row\"><span style=\"width:64px\">Font px</span><input type=\"number\" id=\"cbpl-fs\" min=\"6\" max=\"60\" step=\"1\"><button id=\"cbpl-fsset\">Set</button></div>';\n" +
        "  ih += '<div class=\"row\"><span style=\"width:64px\">Align</span><select id=\"cbpl-al\" style=\"flex:1\"><option value=\"-1\">Inherit</option><option value=\"0\">Left</option><option value=\"1\">Center</option><option value=\"2\">Right</option></select></div>';\n" +
        "  ih += '<div class=\"row\"><span style=\"width:64px\">Style</span><label style=\"margin-right:6px\"><input type=\"checkbox\" id=\"cbpl-boldc\"> Bold</label><label><input type=\"checkbox\" id=\"cbpl-it\"> Italic</label></div>';\n" +
        "  ih += '<div class=\"row\"><span style=\"width:64px\">Lines</span><label style=\"margin-right:6px\"><input type=\"checkbox\" id=\"cbpl-ul\"> Underline</label><label><input type=\"checkbox\" id=\"cbpl-st\"> Strike</label></div>';\n" +
        "  ih += '<div class=\"row\"><label><input type=\"checkbox\" id=\"cbpl-hide\"> Hide this content</label></div>';\n" +
        "  ih += '<div class=\"row\"><button id=\"cbpl-itemreset\">Reset this content</button></div>';\n" +
        "  panel.innerHTML = ih;\n" +
        "  document.body.appendChild(panel);\n" +
        "  var pnlFs = panel.querySelector('#cbpl-fs'), pnlAl = panel.querySelector('#cbpl-al');\n" +
        "  var pnlBold = panel.querySelector('#cbpl-boldc'), pnlIt = panel.querySelector('#cbpl-it');\n" +
        "  var pnlUl = panel.querySelector('#cbpl-ul'), pnlSt = panel.querySelector('#cbpl-st'), pnlHide = panel.querySelector('#cbpl-hide');\n" +
        "  panel.querySelector('#cbpl-fsset').addEventListener('click', function(){\n" +
        "    if (!sel) return; pushUndo();\n" +
        "    var v = parseFloat(pnlFs.value); getOv(sel.path).fs = (v >= 6 && v <= 60) ? v : 0;\n" +
        "    applyPath(sel.path); refresh(); postStatus('Font size updated.');\n" +
        "  });\n" +
        "  pnlAl.addEventListener('change', function(){ if (!sel) return; pushUndo(); getOv(sel.path).al = parseInt(pnlAl.value,10); applyPath(sel.path); refresh(); });\n" +
        "  pnlBold.addEventListener('change', function(){ if (!sel) return; pushUndo(); getOv(sel.path).bold = pnlBold.checked ? 1 : -1; applyPath(sel.path); refresh(); });\n" +
        "  pnlIt.addEventListener('change', function(){ if (!sel) return; pushUndo(); getOv(sel.path).it = pnlIt.checked ? 1 : 0; applyPath(sel.path); refresh(); });\n" +
        "  pnlUl.addEventListener('change', function(){ if (!sel) return; pushUndo(); getOv(sel.path).ul = pnlUl.checked ? 1 : 0; applyPath(sel.path); refresh(); });\n" +
        "  pnlSt.addEventListener('change', function(){ if (!sel) return; pushUndo(); getOv(sel.path).st = pnlSt.checked ? 1 : 0; applyPath(sel.path); refresh(); });\n" +
        "  pnlHide.addEventListener('change', function(){ if (!sel) return; pushUndo(); getOv(sel.path).hide = pnlHide.checked ? 1 : 0; applyPath(sel.path); rebuild(); });\n" +
        "  panel.querySelector('#cbpl-itemreset').addEventListener('click', function(){\n" +
        "    if (!sel) return; pushUndo(); OV[sel.path] = {dx:0,dy:0,fs:0,w:0,h:0,al:-1,it:0,ul:0,st:0,bold:-1,hide:0}; applyPath(sel.path); rebuild(); showPanel(sel);\n" +
        "  });\n" +
        "\n" +
        "  // grab targets\n" +
        "  function leafTargets(){\n" +
        "    var out = [];\n" +
        "    var all = wrap.querySelectorAll('*');\n" +
        "    for (var i=0;i<all.length;i++){\n" +
        "      var e = all[i];\n" +
        "      if (!e) continue;\n" +
        "      var hasText = false, c;\n" +
        "      for (c = e.firstChild; c; c = c.nextSibling){ if (c.nodeType === 3 && (c.nodeValue||'').trim()){ hasText = true; break; } }\n" +
        "      var isSep = false;\n" +
        "      if (!hasText){\n" +
        "        var r = e.getBoundingClientRect();\n" +
        "        var cs = getComputedStyle(e);\n" +
        "        if (r.height < 3 && r.width > 20 && cs && ((cs.borderTopStyle && cs.borderTopStyle !== 'none' && cs.borderTopStyle !== 'hidden') || (cs.borderBottomStyle && cs.borderBottomStyle !== 'none' && cs.borderBottomStyle !== 'hidden'))) isSep = true;\n" +
        "      }\n" +
        "      if (hasText || isSep) out.push(e);\n" +
        "    }\n" +
        "    return out;\n" +
        "  }\n" +
        "\n" +
        "  function containerFor(el, leafRect){\n" +
        "    if (el.closest && el.closest('table')){\n" +
        "      var tr = el.closest('tr');\n" +
        "      return tr || el;\n" +
        "    }\n" +
        "    var a = el;\n" +
        "    for(;;){\n" +
        "      var p = a.parentElement;\n" +
        "      if (!p || p === wrap || p === document.body) return a;\n" +
        "      var pr = p.getBoundingClientRect();\n" +
        "      var lr = leafRect;\n" +
        "      if (pr.height <= lr.height * 1.6 + 6 && Math.abs(pr.top - lr.top) < 8) a = p;\n" +
        "      else return a;\n" +
        "    }\n" +
        "  }\n" +
        "\n" +
        "  function currentTargets(){\n" +
        "    var out = [];\n" +
        "    var seen = {};\n" +
        "    if (MODE === 'fine'){\n" +
        "      leafTargets().forEach(function(el){\n" +
        "        var path = cbplPath(el);\n" +
        "        if (!path || seen[path]) return;\n" +
        "        seen[path] = true;\n" +
        "        out.push({ el: el, path: path });\n" +
        "      });\n" +
        "      return out;\n" +
        "    }\n" +
        "    leafTargets().forEach(function(el){\n" +
        "      var cont = containerFor(el, el.getBoundingClientRect());\n" +
        "      if (!cont) return;\n" +
        "      var path = (cont.tagName === 'TR') ? cbplPathWithTr(cont) : cbplPath(cont);\n" +
        "      if (!path || seen[path]) return;\n" +
        "      seen[path] = true;\n" +
        "      out.push({ el: cont, path: path });\n" +
        "    });\n" +
        "    return out;\n" +
        "  }\n" +
        "\n" +
        "  function rebuild(){\n" +
        "    items.forEach(function(it){ if (it.ov && it.ov.parentNode) it.ov.parentNode.removeChild(it.ov); });\n" +
        "    items = [];\n" +
        "    sel = null;\n" +
        "    panel.style.display = 'none';\n" +
        "    var targets = currentTargets();\n" +
        "    targets.forEach(function(t){\n" +
        "      if (!t.path) return;\n" +
        "      var els = matchEls(t.path);\n" +
        "      if (!els.length) return;\n" +
        "      var o = document.createElement('div');\n" +
        "      o.className = 'cbpl-ov';\n" +
        "      host.appendChild(o);\n" +
        "      var it = { path: t.path, els: els, ov: o, label: (els[0].textContent || '').trim().slice(0, 40) || 'separator', el: els[0] };\n" +
        "      wireDrag(o, it);\n" +
        "      wireResize(o, it);\n" +
        "      items.push(it);\n" +
        "    });\n" +
        "    refresh();\n" +
        "  }\n" +
        "\n" +
        "  function wireDrag(o, it){\n" +
        "    o.addEventListener('mousedown', function(ev){\n" +
        "      if (ev.button !== 0) return;\n" +
        "      if (ev.target !== o) return;\n" +
        "      ev.preventDefault(); ev.stopPropagation();\n" +
        "      var base = getOv(it.path);\n" +
        "      var drag = { x: ev.clientX, y: ev.clientY, dx: base.dx, dy: base.dy, moved: false, snap: snapshot() };\n" +
        "      function mm(e){\n" +
        "        if (!drag) return;\n" +
        "        var ndx = drag.dx + (e.clientX - drag.x);\n" +
        "        var ndy = drag.dy + (e.clientY - drag.y);\n" +
        "        if (Math.abs(ndx - drag.dx) > 2 || Math.abs(ndy - drag.dy) > 2) drag.moved = true;\n" +
        "        base.dx = Math.round(ndx); base.dy = Math.round(ndy);\n" +
        "        applyPath(it.path); refresh();\n" +
        "      }\n" +
        "      function mu(){\n" +
        "        document.removeEventListener('mousemove', mm);\n" +
        "        document.removeEventListener('mouseup', mu);\n" +
        "        if (drag && drag.moved){ undoStack.push(drag.snap); redoStack.length = 0; }\n" +
        "        showPanel(it);\n" +
        "        drag = null;\n" +
        "      }\n" +
        "      document.addEventListener('mousemove', mm);\n" +
        "      document.addEventListener('mouseup', mu);\n" +
        "    });\n" +
        "  }\n" +
        "\n" +
        "  function wireResize(o, it){\n" +
        "    var isRow = it.els[0].tagName === 'TR';\n" +
        "\n" +
        "    // font-size corner\n" +
        "    var h = document.createElement('div');\n" +
        "    h.className = 'cbpl-h'; h.title = 'Drag: font size';\n" +
        "    o.appendChild(h);\n" +
        "    h.addEventListener('mousedown', function(ev){\n" +
        "      if (ev.button !== 0) return;\n" +
        "      ev.preventDefault(); ev.stopPropagation();\n" +
        "      var base = getOv(it.path);\n" +
        "      var startFs = base.fs || parseFloat(getComputedStyle(it.els[0]).fontSize) || 12;\n" +
        "      var sy = ev.clientY;\n" +
        "      var snap = snapshot();\n" +
        "      function mm(e){\n" +
        "        var v = Math.max(6, Math.min(60, Math.round(startFs + (e.clientY - sy) * 0.4)));\n" +
        "        base.fs = v; applyPath(it.path); refresh();\n" +
        "        if (sel === it) pnlFs.value = v;\n" +
        "      }\n" +
        "      function mu(){\n" +
        "        document.removeEventListener('mousemove', mm);\n" +
        "        document.removeEventListener('mouseup', mu);\n" +
        "        undoStack.push(snap); redoStack.length = 0;\n" +
        "        showPanel(it);\n" +
        "      }\n" +
        "      document.addEventListener('mousemove', mm);\n" +
        "      document.addEventListener('mouseup', mu);\n" +
        "    });\n" +
        "\n" +
        "    // width (right edge) - resizes the cell; columns reflow on the printed bill too\n" +
        "    if (!isRow){\n" +
        "      var we = document.createElement('div');\n" +
        "      we.className = 'cbpl-we'; we.title = 'Drag: cell width';\n" +
        "      o.appendChild(we);\n" +
        "      we.addEventListener('mousedown', function(ev){\n" +
        "        if (ev.button !== 0) return;\n" +
        "        ev.preventDefault(); ev.stopPropagation();\n" +
        "        var base = getOv(it.path);\n" +
        "        var startW = base.w || it.els[0].getBoundingClientRect().width;\n" +
        "        var sx = ev.clientX;\n" +
        "        var snap = snapshot();\n" +
        "        function mm(e){\n" +
        "          var v = Math.max(10, Math.min(DOTS, Math.round(startW + (e.clientX - sx))));\n" +
        "          base.w = v; applyPath(it.path); refresh();\n" +
        "          postStatus('Width: ' + v + 'px');\n" +
        "        }\n" +
        "        function mu(){\n" +
        "          document.removeEventListener('mousemove', mm);\n" +
        "          document.removeEventListener('mouseup', mu);\n" +
        "          undoStack.push(snap); redoStack.length = 0;\n" +
        "          rebuild(); showPanel(it);\n" +
        "        }\n" +
        "        document.addEventListener('mousemove', mm);\n" +
        "        document.addEventListener('mouseup', mu);\n" +
        "      });\n" +
        "    }\n" +
        "\n" +
        "    // height (bottom edge) - row / block vertical size (spacing)\n" +
        "    var ws = document.createElement('div');\n" +
        "    ws.className = 'cbpl-ws'; ws.title = 'Drag: cell height';\n" +
        "    o.appendChild(ws);\n" +
        "    ws.addEventListener('mousedown', function(ev){\n" +
        "      if (ev.button !== 0) return;\n" +
        "      ev.preventDefault(); ev.stopPropagation();\n" +
        "      var base = getOv(it.path);\n" +
        "      var startH = base.h || it.els[0].getBoundingClientRect().height;\n" +
        "      var sy = ev.clientY;\n" +
        "      var snap = snapshot();\n" +
        "      function mm(e){\n" +
        "        var v = Math.max(4, Math.min(400, Math.round(startH + (e.clientY - sy))));\n" +
        "        base.h = v; applyPath(it.path); refresh();\n" +
        "        postStatus('Height: ' + v + 'px');\n" +
        "      }\n" +
        "      function mu(){\n" +
        "        document.removeEventListener('mousemove', mm);\n" +
        "        document.removeEventListener('mouseup', mu);\n" +
        "        undoStack.push(snap); redoStack.length = 0;\n" +
        "        showPanel(it);\n" +
        "      }\n" +
        "      document.addEventListener('mousemove', mm);\n" +
        "      document.addEventListener('mouseup', mu);\n" +
        "    });\n" +
        "  }\n" +
        "\n" +
        "  function refresh(){\n" +
        "    items.forEach(function(it){\n" +
        "      var o = getOv(it.path);\n" +
        "      if (o.hide || !it.els.length){ it.ov.style.display = 'none'; return; }\n" +
        "      var r = it.els[0].getBoundingClientRect();\n" +
        "      it.ov.style.display = 'block';\n" +
        "      it.ov.style.left = (r.left + window.scrollX - 2) + 'px';\n" +
        "      it.ov.style.top = (r.top + window.scrollY - 2) + 'px';\n" +
        "      it.ov.style.width = (r.width + 4) + 'px';\n" +
        "      it.ov.style.height = (r.height + 4) + 'px';\n" +
        "      it.ov.className = 'cbpl-ov' + (sel === it ? ' sel' : '') + (o.hide ? ' hid' : '');\n" +
        "      it.ov.title = it.label;\n" +
        "    });\n" +
        "  }\n" +
        "\n" +
        "  function showPanel(it){\n" +
        "    sel = it;\n" +
        "    refresh();\n" +
        "    var el = it.els[0];\n" +
        "    var o = getOv(it.path);\n" +
        "    var fs = o.fs || parseFloat(getComputedStyle(el).fontSize) || 12;\n" +
        "    pnlFs.value = Math.round(fs * 10) / 10;\n" +
        "    pnlAl.value = String(o.al === -1 ? -1 : o.al);\n" +
        "    pnlBold.checked = o.bold === 1;\n" +
        "    pnlIt.checked = !!o.it;\n" +
        "    pnlUl.checked = !!o.ul;\n" +
        "    pnlSt.checked = !!o.st;\n" +
        "    pnlHide.checked = !!o.hide;\n" +
        "    panel.querySelector('#cbpl-what').textContent = it.label || it.path;\n" +
        "    panel.style.display = 'block';\n" +
        "    items.forEach(function(x){ if (x !== it) x.ov.classList.remove('sel'); });\n" +
        "  }\n" +
        "\n" +
        "  // init: apply saved overrides, then build overlays for the current mode\n" +
        "  BASE.forEach(function(b){\n" +
        "    if (!b.p) return;\n" +
        "    OV[b.p] = {dx: b.dx||0, dy: b.dy||0, fs: b.fs||0, w: b.w||0, h: b.h||0, al: (typeof b.al==='number')?b.al:-1, it: b.it?1:0, ul: b.ul?1:0, st: b.st?1:0, bold: (typeof b.bold==='number')?b.bold:-1, hide: b.hide?1:0};\n" +
        "  });\n" +
        "  applyAll();\n" +
        "  rebuild();\n" +
        "\n" +
        "  // Sheet-break guides (A4/A5 only): a dashed red line at each sheet boundary.\n" +
        "  var pageH = window.CBPL_PAGEH || 0;\n" +
        "  function drawBreaks(){\n" +
        "    if (!pageH) return;\n" +
        "    var old = document.querySelectorAll('.cbpl-brk');\n" +
        "    for (var k=0;k<old.length;k++) old[k].remove();\n" +
        "    var top0 = wrap.getBoundingClientRect().top + window.scrollY;\n" +
        "    var h = wrap.offsetHeight;\n" +
        "    var n = Math.ceil((top0 + h) / pageH);\n" +
        "    for (var i=1;i<n;i++){\n" +
        "      var d = document.createElement('div');\n" +
        "      d.className = 'cbpl-brk';\n" +
        "      d.style.cssText = 'position:absolute;left:0;width:100%;border-top:2px dashed #d33;z-index:99989;pointer-events:none;';\n" +
        "      d.style.top = (i*pageH)+'px';\n" +
        "      d.title = 'Sheet break '+(i+1);\n" +
        "      document.body.appendChild(d);\n" +
        "    }\n" +
        "  }\n" +
        "  drawBreaks();\n" +
        "\n" +
        "  setTimeout(refresh, 150);\n" +
        "  setTimeout(refresh, 600);\n" +
        "  setTimeout(drawBreaks, 400);\n" +
        "  window.addEventListener('scroll', refresh, true);\n" +
        "  window.addEventListener('resize', refresh);\n" +
        "\n" +
        "  window.CBPL_API = {\n" +
        "    undo: undo, redo: redo, resetAll: resetAll, save: save,\n" +
        "    setMode: function(m){ if (m === 'fine' || m === 'block'){ MODE = m; rebuild(); postStatus('Mode: ' + (m === 'fine' ? 'Fine (single pieces)' : 'Block (whole lines)')); } }\n" +
        "  };\n" +
        "  postStatus('Editor ready - ' + items.length + ' movable blocks in ' + MODE + ' mode.');\n" +
        "})();";
}
