using System.Globalization;
using System.Text.Json.Nodes;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Controls;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Dialogs;

/// <summary>
/// Edits one master record given as a JSON object: a text box per text or number field, a check
/// box per true/false field. Id fields stay as they are, nested values are kept unchanged. The
/// record's name field (the first text field whose key ends in "Name") is required.
/// </summary>
public sealed class MasterEntityEditDialog : Form
{
    /// <summary>How the party fields behave when the dialog is opened from billing.</summary>
    public sealed record DialogOptions(
        bool CustomerCodeReadOnly,
        bool DealerCodeReadOnly,
        bool HideBillHiddenByItemCategory,
        bool DealerPaymentModesEditable,
        IReadOnlyList<string> ActiveDealerPaymentModes);

    private readonly JsonObject _record;
    private readonly List<(string Key, Control Editor, bool IsNumber)> _editors = new();
    private readonly string? _requiredKey;
    private readonly ProductMasterImagePanel? _imagePanel;

    public string ResultJson { get; private set; } = "";

    public static bool ShowEdit(IWin32Window owner, string entity, string title, string json, out string jsonOut, DialogOptions? dialogOptions = null) =>
        ShowEdit(owner, entity, title, json, out jsonOut, null, null, null, 0, out _, dialogOptions);

    /// <summary>
    /// With an API client and an entity that has images (categories), the dialog also offers the
    /// record's image; the pending change comes back in <paramref name="imageSync"/>.
    /// </summary>
    public static bool ShowEdit(
        IWin32Window owner,
        string entity,
        string title,
        string json,
        out string jsonOut,
        IReadOnlyList<string>? uomCodes,
        IReadOnlyList<string>? readOnlyKeys,
        DorreViaApiClient? api,
        int recordId,
        out ProductImageSyncRequest? imageSync,
        DialogOptions? dialogOptions = null)
    {
        using var dlg = new MasterEntityEditDialog(entity, title, json, uomCodes, readOnlyKeys, api, recordId, dialogOptions);
        imageSync = null;
        jsonOut = "";
        if (dlg.ShowDialog(owner) != DialogResult.OK)
            return false;
        jsonOut = dlg.ResultJson;
        imageSync = dlg._imagePanel?.BuildSyncRequest();
        return true;
    }

    private MasterEntityEditDialog(
        string entity,
        string title,
        string json,
        IReadOnlyList<string>? uomCodes,
        IReadOnlyList<string>? readOnlyKeys,
        DorreViaApiClient? api,
        int recordId,
        DialogOptions? options)
    {
        _record = JsonNode.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json) as JsonObject ?? new JsonObject();
        Text = title;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;
        Width = 560;
        Height = 560;

        var table = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(12) };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        var row = 0;
        foreach (var (key, value) in _record.ToList())
        {
            if (IsIdKey(key) || value is JsonObject or JsonArray)
                continue;
            if (key.Equals("BillHiddenByItemCategory", StringComparison.OrdinalIgnoreCase) && options?.HideBillHiddenByItemCategory == true)
                continue;
            Control editor;
            var isNumber = false;
            if (IsFlag(key, value, out var on))
            {
                editor = new CheckBox { Checked = on, AutoSize = true };
            }
            else if (key.Equals("PaymentMode", StringComparison.OrdinalIgnoreCase) && options?.ActiveDealerPaymentModes is { Count: > 0 } modes)
            {
                editor = Combo(modes, value?.ToString());
            }
            else if (uomCodes is { Count: > 0 } && (key.Equals("Uom", StringComparison.OrdinalIgnoreCase) || key.EndsWith("UomCode", StringComparison.OrdinalIgnoreCase) || key.Equals("DefaultUom", StringComparison.OrdinalIgnoreCase)))
            {
                editor = Combo(uomCodes, value?.ToString());
            }
            else
            {
                isNumber = IsNumber(key, value);
                editor = new TextBox { Text = value?.ToString() ?? "" };
            }
            editor.Dock = DockStyle.Fill;
            editor.Name = key;
            editor.Enabled = !IsReadOnly(key, readOnlyKeys, options);
            _requiredKey ??= key.EndsWith("Name", StringComparison.Ordinal) && editor is TextBox && !isNumber ? key : null;
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.Controls.Add(MasterEditUiHelper.CreateFormLabel(GridColumnFriendlyNames.Get(key) + (key == _requiredKey ? " *" : "")), 0, row);
            table.Controls.Add(editor, 1, row++);
            _editors.Add((key, editor, isNumber));
        }

        var hasImage = !string.IsNullOrWhiteSpace(_record["ImagePath"]?.ToString());
        if (api != null && entity.Equals("categories", StringComparison.OrdinalIgnoreCase))
        {
            _imagePanel = new ProductMasterImagePanel(api, entity, recordId, hasImage, isCategory: true) { Dock = DockStyle.Fill };
            table.Controls.Add(MasterEditUiHelper.CreateFormLabel("Image"), 0, row);
            table.Controls.Add(_imagePanel, 1, row);
        }

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 44, Padding = new Padding(8) };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        var ok = new Button { Text = "Save", Tag = "Primary", AutoSize = true };
        ok.Click += (_, _) => Save();
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(ok);
        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        scroll.Controls.Add(table);
        Controls.Add(scroll);
        Controls.Add(buttons);
        AcceptButton = ok;
        CancelButton = cancel;
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        if (_imagePanel != null && hasImage)
            Shown += async (_, _) => await _imagePanel.LoadPreviewAsync().ConfigureAwait(true);
    }

    private static ComboBox Combo(IReadOnlyList<string> items, string? current)
    {
        var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        combo.Items.AddRange(items.Cast<object>().ToArray());
        if (!string.IsNullOrWhiteSpace(current) && !items.Contains(current!, StringComparer.OrdinalIgnoreCase))
            combo.Items.Insert(0, current!);
        var index = combo.FindStringExact(current ?? "");
        combo.SelectedIndex = index >= 0 ? index : (combo.Items.Count > 0 ? 0 : -1);
        return combo;
    }

    /// <summary>A true/false value, or the 1/0 text that list grids show for flag columns.</summary>
    internal static bool IsFlag(string key, JsonNode? value, out bool on)
    {
        on = false;
        if (value is not JsonValue v)
            return false;
        if (v.TryGetValue<bool>(out on))
            return true;
        var text = v.ToString().Trim();
        on = text is "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase) || text.Equals("yes", StringComparison.OrdinalIgnoreCase);
        return NumberDisplayHelper.IsFlagField(key) && (on || text is "0" || text.Equals("false", StringComparison.OrdinalIgnoreCase) || text.Equals("no", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>A number, or a number shown as text in a column that is not kept as text (codes, mobiles).</summary>
    internal static bool IsNumber(string key, JsonNode? value) =>
        value is JsonValue v && (v.TryGetValue<decimal>(out _)
            || (!NumberDisplayHelper.TreatAsText(key) && decimal.TryParse(v.ToString().Replace(",", ""), NumberStyles.Number, CultureInfo.InvariantCulture, out _)));

    private static bool IsIdKey(string key) =>
        key.Equals("id", StringComparison.OrdinalIgnoreCase) || key.EndsWith("Id", StringComparison.Ordinal);

    private static bool IsReadOnly(string key, IReadOnlyList<string>? readOnlyKeys, DialogOptions? options) =>
        readOnlyKeys?.Contains(key, StringComparer.OrdinalIgnoreCase) == true
        || (key.Equals("CustomerCode", StringComparison.OrdinalIgnoreCase) && options?.CustomerCodeReadOnly == true)
        || (key.Equals("DealerCode", StringComparison.OrdinalIgnoreCase) && options?.DealerCodeReadOnly == true)
        || (key.Equals("PaymentModes", StringComparison.OrdinalIgnoreCase) && options is { DealerPaymentModesEditable: false });

    private void Save()
    {
        var result = (JsonObject)_record.DeepClone();
        foreach (var (key, editor, isNumber) in _editors)
        {
            var label = GridColumnFriendlyNames.Get(key);
            switch (editor)
            {
                case CheckBox check:
                    result[key] = check.Checked;
                    break;
                case ComboBox combo:
                    result[key] = combo.SelectedItem?.ToString() ?? "";
                    break;
                default:
                    var text = editor.Text.Trim();
                    if (key == _requiredKey && text.Length == 0)
                    {
                        MessageBox.Show(this, label + " is required.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        editor.Focus();
                        return;
                    }
                    if (isNumber)
                    {
                        if (!decimal.TryParse(text.Length == 0 ? "0" : text.Replace(",", ""), NumberStyles.Number, CultureInfo.InvariantCulture, out var number))
                        {
                            MessageBox.Show(this, label + " must be a number.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            editor.Focus();
                            return;
                        }
                        result[key] = number;
                    }
                    else
                    {
                        result[key] = text.Length == 0 && _record[key] is null ? null : text;
                    }
                    break;
            }
        }
        ResultJson = result.ToJsonString();
        DialogResult = DialogResult.OK;
    }
}
