/*
 * A Windows Forms dialog for editing one invoice text section. Form controls hold the title,
 * placement, font and style defaults, and a WebView2 control hosts a contenteditable page for the
 * rich HTML body. On Load the editor is started first, and then either an existing JSON block is
 * loaded into the controls and the page, or sample terms are seeded. Style controls restyle the
 * editable element by script on every change, and toolbar buttons run document.execCommand on the
 * current selection. OkAsync reads the page's innerHTML back, builds a dictionary with the same
 * keys that ApplyExistingAsync reads, and stores the serialized result in BlockJson.
 */
using System.Text.Json;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;
using Microsoft.Web.WebView2.WinForms;

namespace PelleVo.UI.Forms;

public sealed class InvoiceRichTextBlockDialog : Form
{
    /// <summary>
    /// Set only by InitEditorAsync, and true only when CoreWebView2 exists; every method that runs
    /// script returns early while it is false, so in that case OkAsync saves an empty html value.
    /// </summary>
    private bool _ready;
    private readonly TextBox _title = new() { Width = 360, Height = 28 };
    private readonly CheckBox _showTitle = new() { Text = "Show title on invoice", Checked = true, AutoSize = true };
    private readonly CheckBox _visible = new() { Text = "Visible on invoice", Checked = true, AutoSize = true };
    private readonly ComboBox _placement = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 280 };
    private readonly ComboBox _font = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
    /// <summary>
    /// A value of 0 means "template default": it is saved as 0 but previewed as 13px by
    /// ApplyEditorChromeStylesAsync.
    /// </summary>
    private readonly NumericUpDown _fontSize = new() { Minimum = 0, Maximum = 36, Value = 0, Width = 70 };
    /// <summary>
    /// Free text with no validation; both the preview and OkAsync add a leading '#' when it is
    /// missing.
    /// </summary>
    private readonly TextBox _fontColor = new() { Width = 100, Height = 28, Text = "#333333" };
    private readonly ComboBox _align = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };
    private readonly CheckBox _bold = new() { Text = "Bold", AutoSize = true };
    private readonly CheckBox _italic = new() { Text = "Italic", AutoSize = true };
    private readonly CheckBox _underline = new() { Text = "Underline", AutoSize = true };
    private readonly WebView2 _editor = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Empty for a new block, so OkAsync generates an id; otherwise the id read from existing JSON
    /// is written back unchanged.
    /// </summary>
    private string _blockId = "";
    /// <summary>
    /// Has no control of its own; it is read from the JSON (default 100) and written back
    /// unchanged.
    /// </summary>
    private int _sortOrder = 100;

    /// <summary>
    /// Holds "{}" until OkAsync succeeds, then the serialized block.
    /// </summary>
    public string BlockJson { get; private set; } = "{}";

    public InvoiceRichTextBlockDialog(string? existingJson = null)
    {
        Text = "Text section designer";
        Width = 920;
        Height = 720;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;

        // The first value of each pair is the id that is saved and the second is the text shown;
        // index 2 ("afterTaxSummary") is the default, and SelectPlacement and OkAsync fall back to
        // the same id.
        foreach (var p in new[]
                 {
                     ("afterHeader", "After company header"),
                     ("afterProducts", "After product table"),
                     ("afterTaxSummary", "After tax / totals (recommended for Terms)"),
                     ("inFooter", "Inside footer"),
                     ("end", "End of invoice")
                 })
            _placement.Items.Add(new PlacementItem(p.Item1, p.Item2));
        _placement.DisplayMember = nameof(PlacementItem.Label);
        _placement.ValueMember = nameof(PlacementItem.Id);
        _placement.SelectedIndex = 2;

        // Index 0 is a sentinel that is saved as an empty fontFamily and previewed as Arial;
        // SelectCombo falls back to index 0 for unknown names.
        foreach (var f in new[]
                 {
                     "(Template default)", "Noto Sans Tamil", "Nirmala UI", "Arial", "Calibri", "Verdana",
                     "Tahoma", "Times New Roman", "Georgia", "Segoe UI", "Courier New"
                 })
            _font.Items.Add(f);
        _font.SelectedIndex = 0;

        // These strings are used directly as the CSS text-align value in the preview and as the
        // saved alignment.
        _align.Items.AddRange(new object[] { "left", "center", "right", "justify" });
        _align.SelectedIndex = 0;

        var top = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(8) };
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        // Each call appends a new auto-sized row, with the label in column 0 and the control in
        // column 1.
        void Add(string label, System.Windows.Forms.Control c)
        {
            int r = top.RowCount++;
            top.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            top.Controls.Add(new Label { Text = label, AutoSize = true, Padding = new Padding(0, 8, 0, 0) }, 0, r);
            top.Controls.Add(c, 1, r);
        }

        Add("Section title", _title);
        var optRow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight };
        optRow.Controls.Add(_showTitle);
        optRow.Controls.Add(_visible);
        Add("Options", optRow);
        Add("Drop into template", _placement);
        var fontRow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = true };
        fontRow.Controls.Add(_font);
        fontRow.Controls.Add(new Label { Text = "Size (0=default)", AutoSize = true, Padding = new Padding(8, 8, 4, 0) });
        fontRow.Controls.Add(_fontSize);
        fontRow.Controls.Add(new Label { Text = "Color #hex", AutoSize = true, Padding = new Padding(8, 8, 4, 0) });
        fontRow.Controls.Add(_fontColor);
        var pick = new Button { Text = "…", AutoSize = true, MinimumSize = new Size(32, 28) };
        // Seeds the ColorDialog from the text box when it holds 6 or 8 hex digits, using only the
        // first six (for example "#11223344" becomes #112233); parse errors are swallowed, so the
        // dialog opens on its default colour. The choice is written back as uppercase RRGGBB
        // without alpha.
        pick.Click += (_, _) =>
        {
            using var cd = new ColorDialog();
            try
            {
                var hex = _fontColor.Text.Trim().TrimStart('#');
                if (hex.Length is 6 or 8)
                    cd.Color = System.Drawing.ColorTranslator.FromHtml("#" + hex[..6]);
            }
            catch
            {
            }

            if (cd.ShowDialog(this) == DialogResult.OK)
                _fontColor.Text = "#" + cd.Color.R.ToString("X2") + cd.Color.G.ToString("X2") + cd.Color.B.ToString("X2");
        };
        fontRow.Controls.Add(pick);
        Add("Font", fontRow);
        var styleRow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight };
        styleRow.Controls.Add(_align);
        styleRow.Controls.Add(_bold);
        styleRow.Controls.Add(_italic);
        styleRow.Controls.Add(_underline);
        Add("Style defaults", styleRow);

        // Each change re-sends every style, not just the one that changed; the task is discarded,
        // and before the editor is ready the call returns at once.
        _font.SelectedIndexChanged += (_, _) => _ = ApplyEditorChromeStylesAsync();
        _fontSize.ValueChanged += (_, _) => _ = ApplyEditorChromeStylesAsync();
        _fontColor.TextChanged += (_, _) => _ = ApplyEditorChromeStylesAsync();
        _align.SelectedIndexChanged += (_, _) => _ = ApplyEditorChromeStylesAsync();
        _bold.CheckedChanged += (_, _) => _ = ApplyEditorChromeStylesAsync();
        _italic.CheckedChanged += (_, _) => _ = ApplyEditorChromeStylesAsync();
        _underline.CheckedChanged += (_, _) => _ = ApplyEditorChromeStylesAsync();

        var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, Padding = new Padding(8, 4, 8, 4), FlowDirection = FlowDirection.LeftToRight };

        // Each button runs the given execCommand on the editor's current selection.
        void Tb(string text, string cmd, string? value = null)
        {
            var b = new Button { Text = text, AutoSize = true, MinimumSize = new Size(36, 28) };
            b.Click += async (_, _) => await ExecAsync(cmd, value);
            toolbar.Controls.Add(b);
        }

        Tb("B", "bold");
        Tb("I", "italic");
        Tb("U", "underline");
        Tb("• List", "insertUnorderedList");
        Tb("1. List", "insertOrderedList");
        Tb("Clear", "removeFormat");

        var editorHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8) };
        editorHost.Controls.Add(_editor);
        var hint = new Label
        {
            Text = "Content (bold / italic / underline / bullets / numbering / Enter for new lines) — matches invoice HTML",
            Dock = DockStyle.Top,
            Height = 22,
            Font = new Font(Font, FontStyle.Bold)
        };
        editorHost.Controls.Add(hint);

        // DialogResult is None so a click does not close the form by itself; OkAsync validates
        // first and sets OK only on success.
        var ok = new Button { Text = "Apply to template", DialogResult = DialogResult.None };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
        ok.Click += async (_, _) => await OkAsync();
        var footer = DialogChromeHelper.BuildStandardFooter(ok, cancel);
        ok.MaximumSize = new Size(180, 40);
        ok.Width = 160;

        Controls.Add(footer);
        Controls.Add(editorHost);
        Controls.Add(toolbar);
        Controls.Add(top);
        AcceptButton = ok;
        CancelButton = cancel;
        // The fill-docked editor is brought to the front so that the footer, behind it, docks
        // ahead of it and is not covered by it.
        editorHost.BringToFront();
        ThemeEngine.ApplyTheme(this, PelleVo.Services.SessionContext.CurrentTheme);

        // InitEditorAsync must finish first, because SetHtmlAsync and ApplyEditorChromeStylesAsync
        // do nothing until _ready is set.
        Load += async (_, _) =>
        {
            await InitEditorAsync();
            if (!string.IsNullOrWhiteSpace(existingJson))
                await ApplyExistingAsync(existingJson!);
            else
            {
                _title.Text = "Terms & Conditions";
                await SetHtmlAsync("<ol><li><b>Goods once sold will not be taken back.</b></li><li>Subject to local jurisdiction only.</li><li><i>Please check items before leaving the counter.</i></li></ol>");
                await ApplyEditorChromeStylesAsync();
            }
        };
    }

    /// <summary>
    /// Starts WebView2, loads a blank editable page, then polls up to 20 times at 50 ms (about 1 s)
    /// for the #ed element. It continues even if the element never appears, because SetHtmlAsync
    /// retries on its own; any exception leaves _ready false.
    /// </summary>
    private async Task InitEditorAsync()
    {
        try
        {
            await WebView2Host.EnsureAsync(_editor).ConfigureAwait(true);
            _ready = _editor.CoreWebView2 != null;
            if (!_ready) return;
            // Every script targets the body with id 'ed'; the Arial 13px defaults here match the
            // fallbacks used in ApplyEditorChromeStylesAsync.
            var start = "<!DOCTYPE html><html><head><meta charset='utf-8'/><style>body{font-family:Arial,sans-serif;font-size:13px;margin:10px;line-height:1.45;}ol,ul{margin:6px 0 6px 22px;}p{margin:0 0 8px 0;}</style></head><body contenteditable='true' id='ed' spellcheck='false'></body></html>";
            await WebView2HtmlNavigation.NavigateHtmlAsync(_editor, start).ConfigureAwait(true);
            for (var i = 0; i < 20; i++)
            {
                var ok = await _editor.CoreWebView2!.ExecuteScriptAsync("document.getElementById('ed') ? '1' : '0'");
                // ExecuteScriptAsync returns a JSON-encoded result, so '1' arrives as "\"1\"";
                // testing for the character handles the quotes.
                if (ok.Contains('1')) break;
                await Task.Delay(50);
            }
        }
        catch
        {
            _ready = false;
        }
    }

    /// <summary>
    /// Reads each field leniently, with a default for anything missing or null. Any exception, such
    /// as malformed JSON, is swallowed, which leaves the fields set so far in place and the editor
    /// empty.
    /// </summary>
    private async Task ApplyExistingAsync(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            _blockId = ReadStr(root, "id");
            _sortOrder = ReadInt(root, "sortOrder", 100);
            _title.Text = ReadStr(root, "title");
            // A blank title is replaced because OkAsync refuses to save without one.
            if (string.IsNullOrWhiteSpace(_title.Text)) _title.Text = "Text section";
            _showTitle.Checked = ReadBool(root, "showTitle", true);
            _visible.Checked = ReadBool(root, "visible", true);
            SelectPlacement(ReadStr(root, "placement", "afterTaxSummary"));

            var fam = ReadStr(root, "fontFamily");
            SelectCombo(_font, string.IsNullOrWhiteSpace(fam) ? "(Template default)" : fam, "(Template default)");
            var fs = ReadInt(root, "fontSizePx", 0);
            // Clamped to the NumericUpDown range, since an out-of-range Value throws; for example
            // 48 becomes 36 and -5 becomes 0.
            _fontSize.Value = Math.Clamp(fs, 0, 36);
            var fc = ReadStr(root, "fontColor", "#333333");
            // The fallback covers only a missing or null key; an explicit "" keeps the text box's
            // initial "#333333".
            if (fc.Length > 0) _fontColor.Text = fc;
            SelectCombo(_align, ReadStr(root, "alignment", "left"), "left");
            _bold.Checked = ReadBool(root, "bold", false);
            _italic.Checked = ReadBool(root, "italic", false);
            _underline.Checked = ReadBool(root, "underline", false);

            // Older blocks may carry plain text under "text" or "termsText"; it is HTML-encoded
            // and newlines become <br/>, so "A & B\nC" becomes "<p>A &amp; B<br/>C</p>".
            var html = ReadStr(root, "html");
            if (string.IsNullOrWhiteSpace(html))
            {
                var plain = ReadStr(root, "text");
                if (string.IsNullOrWhiteSpace(plain))
                    plain = ReadStr(root, "termsText");
                if (!string.IsNullOrWhiteSpace(plain))
                    html = "<p>" + System.Net.WebUtility.HtmlEncode(plain).Replace("\n", "<br/>") + "</p>";
            }

            await SetHtmlAsync(html);
            await ApplyEditorChromeStylesAsync();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Styles the preview only; nothing here is saved. Sentinel values map to the page defaults
    /// (Arial, 13px, #333333), and each value goes through JsonSerializer so it lands in the script
    /// as a quoted, escaped string literal.
    /// </summary>
    private async Task ApplyEditorChromeStylesAsync()
    {
        if (!_ready || _editor.CoreWebView2 == null) return;
        var fam = _font.SelectedItem?.ToString() ?? "";
        if (fam == "(Template default)" || string.IsNullOrWhiteSpace(fam)) fam = "Arial";
        var px = (int)_fontSize.Value;
        if (px <= 0) px = 13;
        var col = _fontColor.Text.Trim();
        if (col.Length == 0) col = "#333333";
        if (!col.StartsWith('#')) col = "#" + col;
        // Works out to the selected alignment text, or "left" when nothing is selected.
        var ta = _align.SelectedItem?.ToString() == "left" ? "left" : _align.SelectedItem?.ToString() ?? "left";
        var fw = _bold.Checked ? "700" : "400";
        var fst = _italic.Checked ? "italic" : "normal";
        var td = _underline.Checked ? "underline" : "none";
        var js =
            "(()=>{var el=document.getElementById('ed');if(!el)return;" +
            "el.style.fontFamily=" + JsonSerializer.Serialize(fam) + ";" +
            "el.style.fontSize=" + JsonSerializer.Serialize(px + "px") + ";" +
            "el.style.color=" + JsonSerializer.Serialize(col) + ";" +
            "el.style.textAlign=" + JsonSerializer.Serialize(ta) + ";" +
            "el.style.fontWeight=" + JsonSerializer.Serialize(fw) + ";" +
            "el.style.fontStyle=" + JsonSerializer.Serialize(fst) + ";" +
            "el.style.textDecoration=" + JsonSerializer.Serialize(td) + ";" +
            "})();";
        await _editor.CoreWebView2.ExecuteScriptAsync(js);
    }

    /// <summary>
    /// Matches ids without regard to case; an unknown or blank id selects index 2
    /// (afterTaxSummary).
    /// </summary>
    private void SelectPlacement(string id)
    {
        for (var i = 0; i < _placement.Items.Count; i++)
        {
            if (_placement.Items[i] is PlacementItem pi && string.Equals(pi.Id, id, StringComparison.OrdinalIgnoreCase))
            {
                _placement.SelectedIndex = i;
                return;
            }
        }

        _placement.SelectedIndex = 2;
    }

    /// <summary>
    /// A blank value uses the fallback, but a value with no match selects index 0 rather than the
    /// fallback; for _font, an unlisted family therefore becomes "(Template default)" and is saved
    /// as empty.
    /// </summary>
    private static void SelectCombo(ComboBox cmb, string value, string fallback)
    {
        var v = string.IsNullOrWhiteSpace(value) ? fallback : value;
        for (var i = 0; i < cmb.Items.Count; i++)
        {
            if (string.Equals(cmb.Items[i]?.ToString(), v, StringComparison.OrdinalIgnoreCase))
            {
                cmb.SelectedIndex = i;
                return;
            }
        }

        cmb.SelectedIndex = 0;
    }

    /// <summary>
    /// The HTML is serialized as a JSON string so that it forms a valid JS string literal. The
    /// script is tried up to 8 times, 40 ms apart, while #ed is missing, and the method gives up
    /// silently after that.
    /// </summary>
    private async Task SetHtmlAsync(string html)
    {
        if (!_ready || _editor.CoreWebView2 == null) return;
        var payload = JsonSerializer.Serialize(html ?? "");
        for (var attempt = 0; attempt < 8; attempt++)
        {
            var ok = await _editor.CoreWebView2.ExecuteScriptAsync(
                "(()=>{var el=document.getElementById('ed');if(!el)return '0';el.innerHTML=" + payload + ";return '1';})();");
            if (ok.Contains('1')) return;
            await Task.Delay(40);
        }
    }

    /// <summary>
    /// cmd is placed between quotes unescaped, while value is serialized; focus goes back to the
    /// editor after the toolbar button took it.
    /// </summary>
    private async Task ExecAsync(string cmd, string? value = null)
    {
        if (!_ready || _editor.CoreWebView2 == null) return;
        var js = value == null
            ? "document.execCommand('" + cmd + "', false, null);"
            : $"document.execCommand('{cmd}', false, {JsonSerializer.Serialize(value)});";
        await _editor.CoreWebView2.ExecuteScriptAsync(js);
        _editor.Focus();
    }

    /// <summary>
    /// Rejects a blank title, then builds the block from the controls and the page's innerHTML,
    /// sets DialogResult to OK and closes.
    /// </summary>
    private async Task OkAsync()
    {
        if (string.IsNullOrWhiteSpace(_title.Text))
        {
            MessageBox.Show(this, "Section title is required.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var html = "";
        if (_ready && _editor.CoreWebView2 != null)
        {
            // The result is a JSON-encoded string, so it is deserialized to get the raw HTML.
            var raw = await _editor.CoreWebView2.ExecuteScriptAsync("document.getElementById('ed').innerHTML");
            html = JsonSerializer.Deserialize<string>(raw) ?? "";
        }

        var placement = _placement.SelectedItem is PlacementItem pi ? pi.Id : "afterTaxSummary";
        var fam = _font.SelectedItem?.ToString() ?? "";
        if (fam == "(Template default)") fam = "";
        // New blocks get "tb_" plus the first 8 hex characters of a GUID, for example
        // "tb_3f2a9c1e".
        var id = string.IsNullOrWhiteSpace(_blockId) ? "tb_" + Guid.NewGuid().ToString("N")[..8] : _blockId;
        var color = _fontColor.Text.Trim();
        // Unlike the preview, an empty colour stays empty here instead of becoming #333333.
        if (color.Length > 0 && !color.StartsWith('#')) color = "#" + color;
        // The keys mirror those read by ApplyExistingAsync, so a saved block loads back the same
        // way; "text" and "termsText" are never written because "html" replaces them.
        var obj = new Dictionary<string, object>
        {
            ["id"] = id,
            ["title"] = _title.Text.Trim(),
            ["showTitle"] = _showTitle.Checked,
            ["visible"] = _visible.Checked,
            ["placement"] = placement,
            ["sortOrder"] = _sortOrder,
            ["html"] = html ?? "",
            ["fontFamily"] = fam,
            ["fontSizePx"] = (int)_fontSize.Value,
            ["fontColor"] = color,
            ["alignment"] = _align.SelectedItem?.ToString() ?? "left",
            ["bold"] = _bold.Checked,
            ["italic"] = _italic.Checked,
            ["underline"] = _underline.Checked
        };
        BlockJson = JsonSerializer.Serialize(obj);
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// A missing or null key gives the fallback; a non-string value gives its raw JSON text, for
    /// example the number 12 gives "12".
    /// </summary>
    private static string ReadStr(JsonElement el, string name, string fallback = "")
    {
        if (!el.TryGetProperty(name, out var v) || v.ValueKind == JsonValueKind.Null) return fallback;
        return v.ValueKind == JsonValueKind.String ? v.GetString() ?? fallback : v.ToString() ?? fallback;
    }

    /// <summary>
    /// Accepts a JSON number that fits in an int, or text parsed with the invariant culture, for
    /// example "14" gives 14. A fractional value such as 14.5 fails both and gives the fallback.
    /// </summary>
    private static int ReadInt(JsonElement el, string name, int fallback)
    {
        if (!el.TryGetProperty(name, out var v) || v.ValueKind == JsonValueKind.Null) return fallback;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i)) return i;
        return int.TryParse(v.ToString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var j) ? j : fallback;
    }

    /// <summary>
    /// true and false are read directly and any non-zero number counts as true; strings such as
    /// "True" are parsed, and anything else gives the fallback.
    /// </summary>
    private static bool ReadBool(JsonElement el, string name, bool fallback)
    {
        if (!el.TryGetProperty(name, out var v) || v.ValueKind == JsonValueKind.Null) return fallback;
        if (v.ValueKind is JsonValueKind.True or JsonValueKind.False) return v.GetBoolean();
        if (v.ValueKind == JsonValueKind.Number) return v.GetInt32() != 0;
        return bool.TryParse(v.ToString(), out var b) ? b : fallback;
    }

    /// <summary>
    /// The combo box stores these items, and ToString returns Label, so the display text is the
    /// label while the saved value is the Id.
    /// </summary>
    private sealed record PlacementItem(string Id, string Label)
    {
        public override string ToString() => Label;
    }
}
