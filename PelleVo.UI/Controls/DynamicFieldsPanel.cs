/*
 * Builds a two-column label-and-input form at runtime from field definitions fetched for a product
 * type and id, then turns the inputs back into a JSON object and writes it to the API. LoadAsync
 * resets prior state and requests the definitions. For each definition it creates an input through
 * BuildInput and stores a cloned copy of the definition with that control in _fields.
 * CollectValues reads those pairs back through ExtractValue and enforces mandatory fields, and
 * SaveValuesAsync sends the result. The panel stays hidden unless a load succeeds with at least
 * one definition, and _loaded gates both collecting and saving.
 */
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using PelleVo.ApiClient;
using PelleVo.UI.Helpers;

namespace PelleVo.UI.Controls;

/// <summary>Renders dynamic field inputs based on the definitions from the API.</summary>
public sealed class DynamicFieldsPanel : Panel
{
    private readonly DorreViaApiClient _api;
    private readonly string _productType;
    private int _productId;
    private readonly TableLayoutPanel _table;
    private readonly Label _lblTitle;
    /// <summary>
    /// True only after a load has rendered at least one field; CollectValues returns "{}" and
    /// SaveValuesAsync returns true without a request while it is false.
    /// </summary>
    private bool _loaded;

    /// <summary>Each entry holds the field definition element and the rendered input control.</summary>
    private readonly List<(JsonElement fieldDef, Control inputControl)> _fields = [];

    public DynamicFieldsPanel(DorreViaApiClient api, string productType)
    {
        _api = api;
        _productType = productType;
        Dock = DockStyle.Top;
        AutoSize = true;
        Padding = new Padding(0);

        _lblTitle = new Label
        {
            Text = "Additional fields",
            AutoSize = true,
            Font = new Font(Font.FontFamily, Font.Size, FontStyle.Bold),
            Padding = new Padding(12, 10, 0, 2),
            Dock = DockStyle.Top
        };

        _table = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 2,
            Padding = new Padding(12, 4, 12, 4)
        };
        _table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180f));
        _table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

        // Top-docked controls are laid out from the end of the collection, so adding the title
        // after the table places it above the table.
        Controls.Add(_table);
        Controls.Add(_lblTitle);
        // Hidden until LoadAsync has rendered at least one field.
        Visible = false;
    }

    public async Task LoadAsync(int productId)
    {
        _productId = productId;
        // Reset before the request so that reloading for another product does not append rows to
        // the previous product's rows.
        _fields.Clear();
        _table.Controls.Clear();
        _table.RowStyles.Clear();
        _loaded = false;

        try
        {
            var env = await _api.GetAsync($"/dynamic-fields/product/{_productType}/{productId}");
            // A failed or empty response hides the panel and leaves _loaded false, so a later save
            // becomes a no-op that reports success.
            if (!env.Success || env.Data == null) { Visible = false; return; }

            // The payload is serialized back to text and parsed again; a null ToString falls back
            // to "{}", which has no definitions and so hides the panel.
            using var doc = JsonDocument.Parse(env.Data.ToString() ?? "{}");
            var root = doc.RootElement;

            if (!root.TryGetProperty("definitions", out var defs)) { Visible = false; return; }
            // EnumerateArray throws if "definitions" is not an array, and the catch block then
            // hides the panel.
            var list = defs.EnumerateArray().ToList();
            if (list.Count == 0) { Visible = false; return; }

            var row = 0;
            foreach (var def in list)
            {
                // The clone is kept because elements of doc stop working once the using
                // declaration disposes the document at the end of the try block, while
                // CollectValues reads these definitions much later.
                var def2 = def.Clone();
                var label = def.TryGetProperty("label", out var lbl) ? lbl.GetString() ?? "" : "";
                // A missing dataType defaults to "text" and a JSON null gives ""; both end up as a
                // textbox unless inputType names another kind.
                var dataType = def.TryGetProperty("dataType", out var dt) ? dt.GetString() ?? "" : "text";
                var inputType = def.TryGetProperty("inputType", out var it) ? it.GetString() ?? "" : "textbox";
                var allowedChars = def.TryGetProperty("allowedChars", out var ac) ? ac.GetString() ?? "any" : "any";
                // GetString throws for a non-string currentValue such as a number, which ends the
                // whole load in the catch block.
                var currentVal = def.TryGetProperty("currentValue", out var cv) && cv.ValueKind != JsonValueKind.Null
                    ? cv.GetString() ?? "" : "";
                // A missing fieldId gives 0, and a dropdown built from that definition would then
                // request options for id 0.
                var fieldId = def.TryGetProperty("fieldId", out var fi) ? fi.GetInt64() : 0L;

                var ctrl = BuildInput(dataType, inputType, allowedChars, currentVal, fieldId);

                _table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                var lbl2 = new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Padding = new Padding(0, 8, 8, 0) };
                ctrl.Dock = DockStyle.Fill;
                _table.Controls.Add(lbl2, 0, row);
                _table.Controls.Add(ctrl, 1, row);
                row++;

                _fields.Add((def2, ctrl));
            }

            Visible = true;
            _loaded = true;
        }
        catch
        {
            Visible = false;
        }
    }

    private Control BuildInput(string dataType, string inputType, string allowedChars, string currentVal, long fieldId)
    {
        var kind = ResolveControlKind(dataType, inputType);

        if (kind == "dropdown")
        {
            var cmb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            // The blank first entry is not a DropdownItem, so leaving it selected makes
            // ExtractValue return "".
            cmb.Items.Add("");
            cmb.Tag = $"dropdown:{fieldId}";

            // Options are fetched only when the combo box's window handle is created, that is,
            // once it is shown. The saved value is then matched against option keys, and the first
            // match is selected. Any failure is swallowed and leaves only the blank entry.
            cmb.HandleCreated += async (_, _) =>
            {
                try
                {
                    var env = await _api.GetAsync($"/dynamic-fields/dropdown-options/{fieldId}");
                    if (!env.Success || env.Data == null) return;
                    using var doc = JsonDocument.Parse(env.Data.ToString() ?? "[]");
                    foreach (var opt in doc.RootElement.EnumerateArray())
                    {
                        var key = opt.TryGetProperty("key", out var k) ? k.GetString() ?? "" : "";
                        var display = opt.TryGetProperty("value", out var v) ? v.GetString() ?? "" : "";
                        cmb.Items.Add(new DropdownItem { Key = key, Display = display });
                    }
                    foreach (DropdownItem item in cmb.Items.OfType<DropdownItem>())
                    {
                        if (item.Key == currentVal) { cmb.SelectedItem = item; break; }
                    }
                }
                catch { }
            };

            return cmb;
        }

        if (kind == "datetime")
        {
            var dtp = new DateTimePicker
            {
                Format = DateTimePickerFormat.Custom,
                CustomFormat = "dd-MM-yyyy HH:mm",
                ShowUpDown = false,
                Dock = DockStyle.Fill,
                ShowCheckBox = true,
                Checked = false
            };
            // The round-trip parse is tried first; the exact formats are a fallback, and an empty
            // or unparsed value leaves the picker unchecked, so it saves as "".
            if (!string.IsNullOrWhiteSpace(currentVal)
                && DateTime.TryParse(currentVal, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dvVal))
                { dtp.Value = dvVal; dtp.Checked = true; }
            else if (!string.IsNullOrWhiteSpace(currentVal)
                && DateTime.TryParseExact(currentVal, ["yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd"], CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var dv))
                { dtp.Value = dv; dtp.Checked = true; }
            return dtp;
        }

        if (kind == "date")
        {
            // An empty or unparseable currentVal leaves the control at whatever initial value its
            // constructor sets.
            var dtp = new PasteableDateField(true, false);
            if (!string.IsNullOrWhiteSpace(currentVal))
            {
                // The exact "yyyy-MM-dd" form is tried first, and a general invariant-culture
                // parse is the fallback.
                if (DateTime.TryParseExact(currentVal, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out var dv)
                    || DateTime.TryParse(currentVal, CultureInfo.InvariantCulture, DateTimeStyles.None, out dv))
                    dtp.Value = dv;
            }
            return dtp;
        }

        {
            // Any kind other than dropdown, datetime or date becomes a plain text box that is
            // subject to the allowed-characters filter.
            var txt = new TextBox { Text = currentVal };
            ApplyAllowedCharsFilter(txt, dataType, allowedChars);
            return txt;
        }
    }

    /// <summary>
    /// Both inputs are trimmed and lowercased, and a match on either one counts. Precedence is
    /// dropdown, then datetime, then date; for example, dataType "Date" with inputType "Dropdown"
    /// yields "dropdown".
    /// </summary>
    private static string ResolveControlKind(string dataType, string inputType)
    {
        var showAs = (inputType ?? "").Trim().ToLowerInvariant();
        var dt = (dataType ?? "").Trim().ToLowerInvariant();
        if (showAs == "dropdown" || dt == "dropdown")
            return "dropdown";
        if (showAs == "datetime" || dt == "datetime")
            return "datetime";
        if (showAs == "date" || dt == "date")
            return "date";
        return "textbox";
    }

    private sealed class DropdownItem
    {
        public string Key { get; init; } = "";
        public string Display { get; init; } = "";
        /// <summary>
        /// The combo box shows items through ToString, so the user sees Display while ExtractValue
        /// saves Key.
        /// </summary>
        public override string ToString() => Display;
    }

    /// <summary>
    /// Restricts keyboard input and text changes based on the configured allowed chars mode.
    /// Number data type always restricts to numeric only, regardless of allowedChars value.
    /// </summary>
    private static void ApplyAllowedCharsFilter(TextBox txt, string dataType, string allowedChars)
    {
        var mode = (allowedChars ?? "any").Trim().ToLowerInvariant();
        if (string.Equals(dataType, "number", StringComparison.OrdinalIgnoreCase))
            mode = "number";

        // Only "any" and "" attach no handlers. An unrecognised mode still attaches both handlers,
        // but IsAllowedChar and FilterText then let every character through.
        if (mode is "any" or "")
            return;

        txt.KeyPress += (_, e) =>
        {
            // Control characters such as backspace and Ctrl shortcuts pass through so that normal
            // editing keeps working.
            if (e.KeyChar == '\b' || char.IsControl(e.KeyChar))
                return;
            if (!IsAllowedChar(e.KeyChar, mode))
                e.Handled = true;
        };

        // This handler catches text that bypasses KeyPress, such as pasted text. Assigning Text
        // raises TextChanged again, but the second pass finds nothing to strip. The caret is
        // clamped to the new length; for example, "12a3" with the caret at 4 becomes "123" with
        // the caret at 3.
        txt.TextChanged += (_, _) =>
        {
            var sanitized = FilterText(txt.Text, mode);
            if (sanitized != txt.Text)
            {
                var pos = txt.SelectionStart;
                txt.Text = sanitized;
                txt.SelectionStart = Math.Min(pos, sanitized.Length);
            }
        };
    }

    /// <summary>True when the character is permitted for the given allowedChars mode.</summary>
    private static bool IsAllowedChar(char c, string mode) => mode switch
    {
        "number"       => char.IsDigit(c) || c is '-' or '.',
        "numeric"      => char.IsDigit(c),
        "alpha"        => char.IsLetter(c) || char.IsWhiteSpace(c),
        "alphanumeric" => char.IsLetterOrDigit(c) || char.IsWhiteSpace(c),
        _              => true
    };

    /// <summary>Strips characters not permitted by the given allowedChars mode from the string.</summary>
    private static string FilterText(string text, string mode)
    {
        // Null and empty input are returned unchanged.
        if (string.IsNullOrEmpty(text))
            return text;

        return mode switch
        {
            "number"       => new string(text.Where(c => char.IsDigit(c) || c is '-' or '.').ToArray()),
            "numeric"      => new string(text.Where(char.IsDigit).ToArray()),
            "alpha"        => new string(text.Where(c => char.IsLetter(c) || char.IsWhiteSpace(c)).ToArray()),
            "alphanumeric" => new string(text.Where(c => char.IsLetterOrDigit(c) || char.IsWhiteSpace(c)).ToArray()),
            _              => text
        };
    }

    /// <summary>
    /// Validates all inputs and returns a JSON object string of field key to value.
    /// Throws <see cref="DynamicFieldValidationException"/> when a required field is empty.
    /// </summary>
    public string CollectValues()
    {
        if (!_loaded || _fields.Count == 0)
            return "{}";

        var obj = new JsonObject();

        foreach (var (def, ctrl) in _fields)
        {
            // A missing fieldKey gives the key "", and a later field with the same key overwrites
            // the earlier value in obj.
            var key = def.TryGetProperty("fieldKey", out var fk) ? fk.GetString() ?? "" : "";
            // GetBoolean throws if isMandatory is present but not a JSON boolean.
            var mandatory = def.TryGetProperty("isMandatory", out var mand) && mand.GetBoolean();
            var label = def.TryGetProperty("label", out var lb) ? lb.GetString() ?? "" : key;
            var validationMsg = def.TryGetProperty("validationMessage", out var vmsg) ? vmsg.GetString() ?? "" : "";

            var val = ExtractValue(ctrl);

            // Collection stops at the first mandatory field that is empty or whitespace, so only
            // that field's message is reported.
            if (mandatory && string.IsNullOrWhiteSpace(val))
                throw new DynamicFieldValidationException(
                    string.IsNullOrWhiteSpace(validationMsg) ? $"{label} is required." : validationMsg);

            // Every value is stored as a JSON string, including numbers and dates.
            obj[key] = val;
        }

        return obj.ToJsonString();
    }

    private static string ExtractValue(Control ctrl)
    {
        if (ctrl is ComboBox cmb)
            return (cmb.SelectedItem as DropdownItem)?.Key ?? "";
        if (ctrl is PasteableDateField pasteDatePicker)
            return pasteDatePicker.ToApiDateOrNull() ?? "";
        // An unchecked picker means no value. Otherwise the value is sent with seconds, so 14:30
        // becomes "… 14:30:00" in the invariant culture.
        if (ctrl is DateTimePicker dtp)
            return dtp.ShowCheckBox && !dtp.Checked ? "" : dtp.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        // Text box values are trimmed, and any other control yields "".
        return (ctrl as TextBox)?.Text?.Trim() ?? "";
    }

    /// <summary>Persists the collected values for a product after save.</summary>
    public async Task<bool> SaveValuesAsync(int productId)
    {
        if (!_loaded || _fields.Count == 0)
            return true;

        // A DynamicFieldValidationException from CollectValues propagates to the caller before any
        // request is sent.
        var body = CollectValues();
        // The path uses the productId argument, so a newly created product can be saved under its
        // assigned id.
        var env = await _api.PutJsonRawAsync($"/dynamic-fields/values/{_productType}/{productId}", body);
        return env.Success;
    }
}

/// <summary>Raised when a required dynamic field is empty during save.</summary>
public sealed class DynamicFieldValidationException(string message) : Exception(message);
