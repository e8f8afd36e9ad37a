/*
 * Edits one sticker template in a modal designer. A header holds the name, kind, size, description
 * and active flag; a tool strip adds or deletes canvas elements; a property panel edits the
 * selected element's JSON object in place. Selection changes copy that element into the editors
 * under the _bindingSelection flag, and editor changes write back through ApplyProperty. For a
 * positive id the template is fetched on Load and replaces the starter layout. Save checks the
 * name, builds the body from the canvas, posts or puts it, and closes with OK only on success.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Dialogs;

/// <summary>
/// Designer for one sticker template: name, kind, size and the layout drawn on a
/// <see cref="StickerCanvasControl"/> (add elements, drag them, set the selected element's field,
/// text and font). Saved with <c>POST /sticker-templates</c> or <c>PUT /sticker-templates/{id}</c>.
/// </summary>
public sealed class StickerTemplateEditDialog : Form
{
    private readonly DorreViaApiClient _api;
    /// <summary>
    /// Zero means a new template: nothing is loaded and Save posts; a positive id is loaded on show
    /// and saved with PUT.
    /// </summary>
    private readonly long _templateId;
    private readonly StickerCanvasControl _canvas = new() { Dock = DockStyle.Fill };
    private readonly TextBox _txtName = new() { Name = "TemplateName", Width = 220 };
    private readonly ComboBox _cmbKind = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 90 };
    /// <summary>
    /// Template size in millimetres, limited to 10–200 with one decimal; changing either editor
    /// resizes the canvas.
    /// </summary>
    private readonly NumericUpDown _numWidth = new() { Minimum = 10, Maximum = 200, DecimalPlaces = 1, Width = 70, Value = 50 };
    private readonly NumericUpDown _numHeight = new() { Minimum = 10, Maximum = 200, DecimalPlaces = 1, Width = 70, Value = 30 };
    private readonly TextBox _txtDescription = new() { Width = 220 };
    private readonly CheckBox _chkActive = new() { Text = "Active", Checked = true, AutoSize = true };
    /// <summary>
    /// Editable drop-down: the user may pick a "key — label" entry or type freely, and the text is
    /// normalised to a field key before it is stored on the element.
    /// </summary>
    private readonly ComboBox _cmbField = new() { DropDownStyle = ComboBoxStyle.DropDown, Dock = DockStyle.Fill };
    private readonly TextBox _txtText = new() { Dock = DockStyle.Fill };
    private readonly TextBox _txtPrefix = new() { Dock = DockStyle.Fill };
    private readonly NumericUpDown _numFont = new() { Minimum = 4, Maximum = 72, DecimalPlaces = 1, Dock = DockStyle.Fill };
    private readonly CheckBox _chkBold = new() { Text = "Bold", AutoSize = true };
    private readonly ComboBox _cmbAlign = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
    /// <summary>
    /// True while ShowSelection fills the editors, so the change events those assignments raise do
    /// not write the same values back or push undo steps.
    /// </summary>
    private bool _bindingSelection;

    public static bool ShowAdd(IWin32Window owner, DorreViaApiClient api)
    {
        using var dlg = new StickerTemplateEditDialog(api, 0);
        return dlg.ShowDialog(owner) == DialogResult.OK;
    }

    public static bool ShowEdit(IWin32Window owner, DorreViaApiClient api, long templateId)
    {
        using var dlg = new StickerTemplateEditDialog(api, templateId);
        return dlg.ShowDialog(owner) == DialogResult.OK;
    }

    private StickerTemplateEditDialog(DorreViaApiClient api, long templateId)
    {
        _api = api;
        _templateId = templateId;
        Text = templateId > 0 ? "Edit sticker template" : "Add sticker template";
        Width = 1100;
        Height = 720;
        StartPosition = FormStartPosition.CenterParent;

        // Kind starts on its first entry, so a new template has a kind before the user picks one.
        _cmbKind.Items.AddRange(StickerTemplateUiHelper.Kinds);
        _cmbKind.SelectedIndex = 0;
        _cmbAlign.Items.AddRange(StickerTemplateUiHelper.Aligns);
        foreach (var (key, label) in StickerTemplateUiHelper.ProductFieldKeys)
            _cmbField.Items.Add(key + " — " + label);

        var head = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, Padding = new Padding(8, 8, 8, 0), WrapContents = false };
        void HeadField(string label, Control c)
        {
            head.Controls.Add(new Label { Text = label, AutoSize = true, Padding = new Padding(6, 6, 4, 0) });
            head.Controls.Add(c);
        }

        HeadField("Name", _txtName);
        HeadField("Kind", _cmbKind);
        HeadField("Width mm", _numWidth);
        HeadField("Height mm", _numHeight);
        HeadField("Description", _txtDescription);
        head.Controls.Add(_chkActive);

        var tools = new FlowLayoutPanel { Dock = DockStyle.Left, Width = 110, FlowDirection = FlowDirection.TopDown, Padding = new Padding(8) };
        // Each button adds one element of its own type; the foreach variable is a fresh copy per
        // iteration, so every handler captures a different type.
        foreach (var type in new[] { "text", "field", "box", "line", "vline", "barcode", "qr" })
        {
            var b = new Button { Text = "+ " + type, Width = 90 };
            b.Click += (_, _) => _canvas.AddElement(type);
            tools.Controls.Add(b);
        }

        var delete = new Button { Text = "Delete", Width = 90 };
        delete.Click += (_, _) => _canvas.DeleteSelected();
        tools.Controls.Add(delete);

        var props = new TableLayoutPanel { Dock = DockStyle.Right, Width = 260, ColumnCount = 2, Padding = new Padding(8) };
        props.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 70));
        props.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        var r = 0;
        // Each call adds an auto-sized row with the label in column 0 and the editor in column 1;
        // r advances per row, so the call order is the on-screen order.
        void Prop(string label, Control c)
        {
            props.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            props.Controls.Add(new Label { Text = label, AutoSize = true, Padding = new Padding(0, 6, 4, 0) }, 0, r);
            props.Controls.Add(c, 1, r++);
        }

        Prop("Field", _cmbField);
        Prop("Text", _txtText);
        Prop("Prefix", _txtPrefix);
        Prop("Font pt", _numFont);
        Prop("Align", _cmbAlign);
        Prop("", _chkBold);

        var save = new Button { Text = "Save" };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
        // Save has no DialogResult of its own; SaveAsync sets OK only after the server accepts the
        // template, so a failed or rejected save keeps the dialog open.
        save.Click += async (_, _) => await SaveAsync().ConfigureAwait(true);
        // The canvas is added first so that, docked last, it takes the space left by the tool
        // strip, property panel, header and footer.
        Controls.Add(_canvas);
        Controls.Add(tools);
        Controls.Add(props);
        Controls.Add(head);
        Controls.Add(DialogChromeHelper.BuildStandardFooter(save, cancel));
        CancelButton = cancel;

        // These handlers also run when LoadTemplateAsync sets the editors, so a loaded size is
        // written back to the canvas whenever the shown value changes.
        _numWidth.ValueChanged += (_, _) => _canvas.WidthMm = (float)_numWidth.Value;
        _numHeight.ValueChanged += (_, _) => _canvas.HeightMm = (float)_numHeight.Value;
        _canvas.SelectionChanged += (_, _) => ShowSelection();
        // Every element editor goes through ApplyProperty; since TextChanged fires per keystroke,
        // typing "abc" into Text pushes three undo steps.
        _cmbField.TextChanged += (_, _) => ApplyProperty(el => el["fieldKey"] = StickerTemplateUiHelper.NormalizeFieldKey(_cmbField.Text));
        _txtText.TextChanged += (_, _) => ApplyProperty(el => el["text"] = _txtText.Text);
        _txtPrefix.TextChanged += (_, _) => ApplyProperty(el => el["fixedPrefix"] = _txtPrefix.Text);
        _numFont.ValueChanged += (_, _) => ApplyProperty(el => el["fontSizePt"] = (double)_numFont.Value);
        _cmbAlign.SelectedIndexChanged += (_, _) => ApplyProperty(el => el["align"] = _cmbAlign.Text);
        _chkBold.CheckedChanged += (_, _) => ApplyProperty(el => el["bold"] = _chkBold.Checked);

        // The starter body is built for the default 50 × 30 mm size; for an existing template it
        // is replaced when loading finishes.
        _canvas.LoadBody(StickerTemplateUiHelper.StarterBody(_numWidth.Value, _numHeight.Value));
        ShowSelection();
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        // The fetch runs on Load, after the form exists, so its result can fill the editors and
        // canvas on the UI thread.
        if (templateId > 0)
            Load += async (_, _) => await LoadTemplateAsync().ConfigureAwait(true);
    }

    private void ShowSelection()
    {
        var el = _canvas.SelectedElement;
        _bindingSelection = true;
        try
        {
            // The property editors are enabled only while an element is selected; with none
            // selected they keep their last values.
            foreach (var c in new Control[] { _cmbField, _txtText, _txtPrefix, _numFont, _cmbAlign, _chkBold })
                c.Enabled = el != null;
            if (el == null)
                return;
            _cmbField.Text = StickerTemplateUiHelper.ReadStr(el, "fieldKey");
            _txtText.Text = StickerTemplateUiHelper.ReadStr(el, "text");
            _txtPrefix.Text = StickerTemplateUiHelper.ReadStr(el, "fixedPrefix");
            // Font size defaults to 9 pt when missing and is clamped into 4–72, because assigning
            // a NumericUpDown a value outside its range throws; a stored 100 shows as 72.
            _numFont.Value = Math.Min(_numFont.Maximum, Math.Max(_numFont.Minimum, (decimal)StickerTemplateUiHelper.ReadDouble(el, "fontSizePt", 9)));
            // Alignment defaults to "center" when the element has none.
            _cmbAlign.SelectedItem = StickerTemplateUiHelper.ReadStr(el, "align", "center");
            _chkBold.Checked = StickerTemplateUiHelper.ReadBool(el, "bold");
        }
        finally
        {
            _bindingSelection = false;
        }
    }

    private void ApplyProperty(Action<JsonObject> set)
    {
        // Ignores edits made while the selection is being shown or when no element is selected.
        if (_bindingSelection || _canvas.SelectedElement is not { } el)
            return;
        // The undo snapshot is taken before the change, so undoing restores the element's previous
        // value; set then mutates the selected JsonObject in place.
        _canvas.PushUndoForPropertyEdit();
        set(el);
        _canvas.NotifyElementPropertyChanged();
    }

    private async Task LoadTemplateAsync()
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        var resp = await _api.GetAsync($"/sticker-templates/{_templateId}").ConfigureAwait(true);
        // A failed request or a response without "item" shows the server's message and leaves the
        // starter layout on the canvas.
        if (!resp.Success || resp.Data is not { } d || !d.TryGetProperty("item", out var item))
        {
            MessageBox.Show(this, resp.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        _txtName.Text = StickerTemplateUiHelper.ReadStr(item, "TemplateName");
        // Kind defaults to "BARCODE" and is upper-cased before being matched against the kind
        // list.
        _cmbKind.SelectedItem = StickerTemplateUiHelper.ReadStr(item, "Kind", "BARCODE").ToUpperInvariant();
        _txtDescription.Text = StickerTemplateUiHelper.ReadStr(item, "Description");
        _chkActive.Checked = StickerTemplateUiHelper.ReadBool(item, "IsActive", true);
        var body = StickerTemplateUiHelper.ParseBodyJson(item.TryGetProperty("BodyJson", out var bj) ? bj : null);
        _canvas.LoadBody(body);
        // The size editors are set from the canvas after LoadBody and clamped into 10–200, so they
        // follow the size carried in the body.
        _numWidth.Value = Math.Min(_numWidth.Maximum, Math.Max(_numWidth.Minimum, (decimal)_canvas.WidthMm));
        _numHeight.Value = Math.Min(_numHeight.Maximum, Math.Max(_numHeight.Minimum, (decimal)_canvas.HeightMm));
        // Refreshes the property panel for whatever selection the newly loaded body leaves.
        ShowSelection();
    }

    private async Task SaveAsync()
    {
        var name = _txtName.Text.Trim();
        if (name.Length == 0)
        {
            MessageBox.Show(this, "Enter a template name.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Field keys are normalised across the whole body, covering keys that did not pass through
        // the Field editor.
        var body = _canvas.BuildBody();
        StickerTemplateUiHelper.NormalizeFieldKeysInBody(body);
        // Width and height are deep-cloned because a JsonNode can have only one parent, and body
        // itself is also placed in the payload.
        var payload = new JsonObject
        {
            ["TemplateName"] = name,
            ["Kind"] = _cmbKind.Text,
            ["WidthMm"] = body["widthMm"]?.DeepClone(),
            ["HeightMm"] = body["heightMm"]?.DeepClone(),
            ["Description"] = _txtDescription.Text.Trim(),
            ["IsActive"] = _chkActive.Checked,
            ["BodyJson"] = body
        };
        _api.SetBearerToken(SessionContext.BearerToken);
        // Exit runs in finally, so the busy state ends after success, a rejected save or an
        // exception from the request.
        FormBusy.Enter(this, "Saving…");
        try
        {
            var resp = _templateId > 0
                ? await _api.PutJsonAsync($"/sticker-templates/{_templateId}", payload).ConfigureAwait(true)
                : await _api.PostJsonAsync("/sticker-templates", payload).ConfigureAwait(true);
            if (!resp.Success)
            {
                MessageBox.Show(this, resp.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Setting DialogResult closes the modal form and makes ShowAdd or ShowEdit return
            // true.
            DialogResult = DialogResult.OK;
        }
        finally
        {
            FormBusy.Exit(this);
        }
    }
}
