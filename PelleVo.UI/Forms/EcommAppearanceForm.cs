/*
 * An admin dialog that loads the business's ecommerce themes and its current selection from the
 * API, shows them in a combo with a one-line color preview, and saves the chosen theme code back.
 * LoadAsync fills a list of ThemeItem records and the combo in parallel, and the selection,
 * preview, save and edit paths all index into that list with the combo's SelectedIndex. Add and
 * Edit open a nested ThemeEditDialog, send its payload as a POST or PUT, then reload everything
 * from the server. Every request first sets the session's bearer token on the shared API client.
 */
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>
/// Admin picks an ecommerce theme for this business and edits colors (including mobile browser bar).
/// </summary>
public sealed class EcommAppearanceForm : Form
{
    /// <summary>
    /// Shared client. The bearer token is set again before each request, so every call uses
    /// whatever token the session holds at that moment.
    /// </summary>
    private readonly DorreViaApiClient _api;
    private readonly ComboBox _theme = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
    private readonly Label _preview = new() { AutoSize = true, Padding = new Padding(0, 8, 0, 0) };
    private readonly Label _status = new() { AutoSize = true, Tag = "Welcome" };

    /// <summary>
    /// Parallel to the combo's items. Only LoadAsync replaces it, and only after a successful
    /// fetch.
    /// </summary>
    private List<ThemeItem> _themes = [];

    public EcommAppearanceForm(DorreViaApiClient api)
    {
        _api = api;
        Text = "Ecommerce Appearance";
        Width = 720;
        Height = 480;
        StartPosition = FormStartPosition.CenterScreen;

        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 2,
            Padding = new Padding(16)
        };
        // The first column holds the field labels at a fixed 160 px, and the second column
        // stretches to take the remaining width.
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        Field("Theme for this business", _theme, 36, table);
        Field("Preview", _preview, 48, table);
        Field("Help", new Label
        {
            Text = "Use Add / Edit Theme to set colors (including mobile browser address bar). Then select a theme for this business and Save.",
            AutoSize = true,
            MaximumSize = new Size(500, 0),
            ForeColor = SystemColors.GrayText
        }, 56, table);

        var save = new Button { Text = "Save selection", Tag = "Primary", AutoSize = true };
        var add = new Button { Text = "Add theme", AutoSize = true };
        var edit = new Button { Text = "Edit theme", AutoSize = true };
        var reload = new Button { Text = "Reload", AutoSize = true };
        var footer = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, Padding = new Padding(12, 8, 12, 0) };
        footer.Controls.Add(save);
        footer.Controls.Add(add);
        footer.Controls.Add(edit);
        footer.Controls.Add(reload);
        footer.Controls.Add(_status);

        Controls.Add(DialogChromeHelper.CreateScrollHost(table, 56));
        Controls.Add(footer);

        // Setting SelectedIndex in code also raises this event, so the preview tracks both user
        // picks and reloads.
        _theme.SelectedIndexChanged += (_, _) => UpdatePreview();
        // ConfigureAwait(true) resumes on the UI thread, so the awaited methods can touch controls
        // and show message boxes after each request.
        save.Click += async (_, _) => await SaveSelectionAsync().ConfigureAwait(true);
        reload.Click += async (_, _) => await LoadAsync().ConfigureAwait(true);
        add.Click += async (_, _) => await EditThemeAsync(null).ConfigureAwait(true);
        // The range check guards both an empty combo (index -1) and any mismatch between the combo
        // and _themes before indexing.
        edit.Click += async (_, _) =>
        {
            if (_theme.SelectedIndex < 0 || _theme.SelectedIndex >= _themes.Count)
            {
                MessageBox.Show(this, "Select a theme to edit.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            await EditThemeAsync(_themes[_theme.SelectedIndex]).ConfigureAwait(true);
        };

        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        // Fetching on Load rather than in the constructor means the form already has a window to
        // own any failure message box.
        Load += async (_, _) => await LoadAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Builds the preview from three color keys. A missing key leaves its out value null, which
    /// interpolates as empty. For example, a theme with only forest set shows "Oak (oak)  ·  forest
    /// #1b3022  ·  cream   ·  bar ".
    /// </summary>
    private void UpdatePreview()
    {
        if (_theme.SelectedIndex < 0 || _theme.SelectedIndex >= _themes.Count)
        {
            _preview.Text = "";
            return;
        }
        var t = _themes[_theme.SelectedIndex];
        _ = t.Colors.TryGetValue("forest", out var forest);
        _ = t.Colors.TryGetValue("cream", out var cream);
        _ = t.Colors.TryGetValue("browserTheme", out var bar);
        _preview.Text = $"{t.Name} ({t.Code})  ·  forest {forest}  ·  cream {cream}  ·  bar {bar}";
    }

    /// <summary>
    /// Turns a JSON object of color tokens into a case-insensitive map. If the input is not an
    /// object (null, array, string), the result is an empty map. Keys that differ only in case
    /// collapse, and the later one wins because of the indexer assignment.
    /// </summary>
    private static Dictionary<string, string> ReadColors(JsonElement colors)
    {
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (colors.ValueKind != JsonValueKind.Object)
        {
            return dict;
        }
        foreach (var p in colors.EnumerateObject())
        {
            // Strings are unwrapped, and other kinds keep their JSON text. For example, a number 5
            // becomes "5" rather than failing.
            dict[p.Name] = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() ?? "" : p.Value.ToString();
        }
        return dict;
    }

    /// <summary>
    /// On failure this returns before clearing anything, so the previous list and selection stay on
    /// screen alongside the error.
    /// </summary>
    private async Task LoadAsync()
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        var result = await _api.GetAsync("/ecomm/admin/appearance").ConfigureAwait(true);
        if (!result.Success || result.Data is not { } data)
        {
            _status.Text = result.Message ?? "Failed to load.";
            MessageBox.Show(this, result.Message ?? "Failed to load appearance.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // themeCode is the business's saved selection. A missing property gives "", which matches
        // no theme unless a theme code is itself empty.
        var selectedCode = data.TryGetProperty("themeCode", out var sc) ? sc.GetString() ?? "" : "";
        _themes = [];
        _theme.Items.Clear();
        if (data.TryGetProperty("themes", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in arr.EnumerateArray())
            {
                // Defaults for missing properties: id 0, sortOrder 100, no colors. isSystem is
                // true only for an explicit JSON true, and isActive is false only for an explicit
                // JSON false. A missing themeId therefore leaves 0, which EditThemeAsync treats as
                // a theme to create.
                var t = new ThemeItem
                {
                    ThemeId = item.TryGetProperty("themeId", out var tid) ? tid.GetInt32() : 0,
                    Code = item.TryGetProperty("themeCode", out var tc) ? tc.GetString() ?? "" : "",
                    Name = item.TryGetProperty("displayName", out var n) ? n.GetString() ?? "" : "",
                    IsSystem = item.TryGetProperty("isSystem", out var sys) && sys.ValueKind == JsonValueKind.True,
                    IsActive = !item.TryGetProperty("isActive", out var act) || act.ValueKind != JsonValueKind.False,
                    SortOrder = item.TryGetProperty("sortOrder", out var so) ? so.GetInt32() : 100,
                    Colors = item.TryGetProperty("colors", out var cols) ? ReadColors(cols) : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
                };
                // A theme with a blank display name falls back to its code, so the combo never
                // shows an empty entry.
                if (string.IsNullOrWhiteSpace(t.Name))
                {
                    t.Name = t.Code;
                }
                // The combo displays ThemeItem.ToString(), which adds the inactive suffix, so Name
                // stays the stored name that the edit dialog opens with.
                // _themes and the combo items are filled in the same order, so a combo index is
                // also an index into _themes.
                _themes.Add(t);
                _theme.Items.Add(t);
            }
        }
        // Picks the saved theme by case-insensitive code. With no match it falls back to the first
        // theme, and with no themes it falls back to -1. For example, selectedCode "OAK" selects a
        // theme coded "oak".
        var idx = _themes.FindIndex(t => string.Equals(t.Code, selectedCode, StringComparison.OrdinalIgnoreCase));
        _theme.SelectedIndex = idx >= 0 ? idx : (_theme.Items.Count > 0 ? 0 : -1);
        // Called explicitly because assigning -1 to an already-empty combo may not raise
        // SelectedIndexChanged, which would leave a stale preview.
        UpdatePreview();
        _status.Text = $"{_themes.Count} theme(s)";
    }

    /// <summary>
    /// Only changes which theme the business uses. Theme contents are saved separately through
    /// EditThemeAsync.
    /// </summary>
    private async Task SaveSelectionAsync()
    {
        if (_theme.SelectedIndex < 0 || _theme.SelectedIndex >= _themes.Count)
        {
            MessageBox.Show(this, "Select a theme.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        var t = _themes[_theme.SelectedIndex];
        // Inactive themes stay listed (with their suffix) but are refused here before any request
        // is made.
        if (!t.IsActive)
        {
            MessageBox.Show(this, "That theme is inactive. Edit it and set Active, or pick another theme.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // The body carries the selected code and an empty browserThemeColor string.
        var payload = new Dictionary<string, object?>
        {
            ["themeCode"] = t.Code,
            ["browserThemeColor"] = "",
        };
        _api.SetBearerToken(SessionContext.BearerToken);
        var result = await _api.PutJsonAsync("/ecomm/admin/appearance", payload).ConfigureAwait(true);
        if (!result.Success)
        {
            MessageBox.Show(this, result.Message ?? "Save failed.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        _status.Text = "Selection saved.";
        MessageBox.Show(this, "Theme selection saved for this business.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Passing null adds a theme. Passing an item edits it.
    /// </summary>
    private async Task EditThemeAsync(ThemeItem? existing)
    {
        // The using disposes the dialog and its controls once the payload has been read.
        using var dlg = new ThemeEditDialog(existing);
        // OnFormClosing in the dialog keeps it open until the required fields are filled, so an OK
        // result here implies a non-blank display name.
        if (dlg.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        var payload = dlg.BuildPayload();
        _api.SetBearerToken(SessionContext.BearerToken);
        // Only an item with a positive id is updated in place with a PUT to its id. A null item,
        // or one loaded without an id (0), is sent as a new theme with a POST.
        var result = existing is { ThemeId: > 0 }
            ? await _api.PutJsonAsync($"/ecomm/admin/themes/{existing.ThemeId}", payload).ConfigureAwait(true)
            : await _api.PostJsonAsync("/ecomm/admin/themes", payload).ConfigureAwait(true);
        if (!result.Success)
        {
            MessageBox.Show(this, result.Message ?? "Theme save failed.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // After the reload, the combo's selection returns to the business's saved theme code
        // rather than the theme just edited.
        await LoadAsync().ConfigureAwait(true);
        MessageBox.Show(this, existing == null ? "Theme created." : "Theme updated.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// One theme as parsed by LoadAsync. The field defaults (active, sort order 100,
    /// case-insensitive colors) match the parser's defaults for missing properties.
    /// </summary>
    private sealed class ThemeItem
    {
        public int ThemeId;
        public string Code = "";
        public string Name = "";
        public bool IsSystem;
        public bool IsActive = true;
        public int SortOrder = 100;
        /// <summary>
        /// Holds the color tokens and also the two icon-style codes (passwordMaskStyle,
        /// messageIconStyle), which the dialog reads from and writes back into this same map.
        /// </summary>
        public Dictionary<string, string> Colors = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The combo text is Name plus an " (inactive)" suffix for inactive themes; the edit
        /// dialog's name box uses Name alone.
        /// </summary>
        public override string ToString() => IsActive ? Name : Name + " (inactive)";
    }

    private sealed class ThemeEditDialog : Form
    {
        /// <summary>
        /// A combo entry that shows Label and carries Code. BuildPayload sends only the Code.
        /// </summary>
        private sealed class MaskStyleItem
        {
            public string Code { get; }
            public string Label { get; }

            public MaskStyleItem(string code, string label)
            {
                Code = code;
                Label = label;
            }

            public override string ToString() => Label;
        }

        private readonly TextBox _code;
        private readonly TextBox _name;
        private readonly NumericUpDown _sort;
        private readonly CheckBox _active;
        private readonly CheckBox _isDefault;
        /// <summary>
        /// Maps each token key from EditableColors to its text box. BuildPayload iterates this map,
        /// so the colors sent are exactly these keys plus the two style codes.
        /// </summary>
        private readonly Dictionary<string, TextBox> _colorBoxes;
        private readonly ComboBox _passwordMaskStyle;
        private readonly ComboBox _messageIconStyle;

        /// <summary>
        /// Defines the editable tokens in display order. Key is the JSON key inside colors, Label
        /// and Help are shown above each box, and Sample fills the box when the theme has no value
        /// for that key, including every key of a new theme.
        /// </summary>
        private static readonly (string Key, string Label, string Help, string Sample)[] EditableColors =
        {
            ("forest", "Primary (main brand / app bar)", "Shop banner, buttons, titles, menu accents", "#1b3022"),
            ("forestSoft", "Primary soft", "Gradients / hover shades of primary", "#2a4633"),
            ("browserTheme", "Mobile browser address bar", "Phone browser top bar color. Defaults to Primary.", "#1b3022"),
            ("cream", "Page background", "Main site/app background", "#f9f8f3"),
            ("creamDeep", "Section background", "Cards, trust strip, soft panels", "#f3ede3"),
            ("tan", "Secondary text", "Subtitles, hints, muted body text", "#6b5a45"),
            ("tanSoft", "Placeholder text", "Input placeholders, lighter muted text", "#8a7660"),
            ("border", "Borders", "Card edges, dividers, field borders", "#e5ddd0"),
            ("success", "Accent / success", "Qty + button, positive accents", "#2e5a3c"),
            ("danger", "Error / danger", "Errors, destructive actions", "#8b3a3a"),
            ("warning", "Warning", "Warning messages / alerts", "#9a6b2f"),
            ("cartBadge", "Cart badge", "Cart count bubble on header", "#c45c26"),
            ("footerMain", "Footer background", "Main footer band", "#14241a"),
            ("mediaBg", "Image placeholder", "Product image empty / loading background", "#eef4ea"),
            ("heroWash", "Soft wash", "About/contact soft hero backgrounds", "#eef3ea"),
            ("qtyBg", "Qty stepper bg", "Quantity control background", "#f4f8f2"),
            ("qtyBorder", "Qty stepper border", "Quantity control border", "#c9d9c4"),
            ("qtyMinus", "Qty minus button", "− button on quantity stepper", "#dce8d6"),
            ("messageBar", "Announcement bar background", "Scrolling store messages strip above the hero", "#0f1b14"),
            ("messageText", "Announcement bar text", "Text on the scrolling messages strip (use a light color)", "#fffaf2"),
            ("messageIconColor", "Announcement bar icon color", "Corner icons on the scrolling messages strip", "#fffaf2"),
            ("passwordMaskColor", "Password mask icon color", "Color of icons shown while typing a password", "#1b3022"),
        };

        private static readonly (string Code, string Label)[] PasswordMaskStyles =
        {
            ("leaf", "Leaf"),
            ("chip", "Chips"),
            ("dot", "Dots"),
            ("diamond", "Diamonds"),
            ("heart", "Hearts"),
            ("star", "Stars"),
            ("spark", "Sparks"),
            ("drop", "Drops"),
            ("flower", "Flowers"),
            ("cookie", "Cookies"),
        };

        /// <summary>
        /// The same array as PasswordMaskStyles, so both pickers offer the same ten shapes, each
        /// through its own MaskStyleItem instances.
        /// </summary>
        private static readonly (string Code, string Label)[] MessageIconStyles = PasswordMaskStyles;

        public ThemeEditDialog(ThemeItem? existing)
        {
            _code = new TextBox { BorderStyle = BorderStyle.FixedSingle, Width = 280 };
            _name = new TextBox { BorderStyle = BorderStyle.FixedSingle, Width = 280 };
            _sort = new NumericUpDown { Minimum = 0, Maximum = 9999, Value = 100, Width = 100 };
            _active = new CheckBox { Text = "Active", AutoSize = true, Checked = true };
            _isDefault = new CheckBox { Text = "Set as system default theme", AutoSize = true };
            _colorBoxes = new Dictionary<string, TextBox>(StringComparer.OrdinalIgnoreCase);
            _passwordMaskStyle = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 280,
            };
            _messageIconStyle = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 280,
            };
            Text = existing == null ? "Add theme" : "Edit theme";
            Width = 520;
            Height = 640;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;

            var panel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                Padding = new Padding(14),
            };
            panel.Controls.Add(Lbl("Theme code (unique, letters/numbers/_)"));
            _code.Text = existing?.Code ?? "";
            // The code can be entered only for a new theme. On edit the box is disabled, but its
            // text is still sent in the payload.
            _code.Enabled = existing == null;
            panel.Controls.Add(_code);
            panel.Controls.Add(Lbl("Display name"));
            _name.Text = existing?.Name ?? "";
            panel.Controls.Add(_name);
            panel.Controls.Add(Lbl("Sort order"));
            if (existing != null)
            {
                // NumericUpDown throws when Value falls outside Minimum..Maximum, so a stored
                // order such as 12000 is clamped to 9999 first.
                _sort.Value = Math.Clamp(existing.SortOrder, 0, 9999);
            }
            panel.Controls.Add(_sort);
            _active.Checked = existing?.IsActive ?? true;
            panel.Controls.Add(_active);
            panel.Controls.Add(_isDefault);

            panel.Controls.Add(Lbl("Announcement bar icon (scrolling messages strip)"));
            panel.Controls.Add(new Label
            {
                Text = "Corner icons on the store message bar. Pick a shape; set color below.",
                AutoSize = true,
                ForeColor = SystemColors.GrayText,
                MaximumSize = new Size(440, 0),
                Margin = new Padding(0, 0, 0, 2),
            });
            foreach (var (code, label) in MessageIconStyles)
            {
                _messageIconStyle.Items.Add(new MaskStyleItem(code, label));
            }
            var selectedMsgIcon = "leaf";
            // The stored style is read from the theme's colors map. Trimming and lowercasing let "
            // Star " match "star".
            if (existing?.Colors.TryGetValue("messageIconStyle", out var existingMsgIcon) == true
                && !string.IsNullOrWhiteSpace(existingMsgIcon))
            {
                selectedMsgIcon = existingMsgIcon.Trim().ToLowerInvariant();
            }
            for (var i = 0; i < _messageIconStyle.Items.Count; i++)
            {
                if (_messageIconStyle.Items[i] is MaskStyleItem msi
                    && string.Equals(msi.Code, selectedMsgIcon, StringComparison.OrdinalIgnoreCase))
                {
                    _messageIconStyle.SelectedIndex = i;
                    break;
                }
            }
            // An unknown stored code such as "moon" matches no entry, so the picker falls back to
            // the first shape, "leaf".
            if (_messageIconStyle.SelectedIndex < 0 && _messageIconStyle.Items.Count > 0)
            {
                _messageIconStyle.SelectedIndex = 0;
            }
            panel.Controls.Add(_messageIconStyle);

            panel.Controls.Add(Lbl("Password mask icon (login / register / change password)"));
            panel.Controls.Add(new Label
            {
                Text = "Shown instead of bullets while typing a password. Pick a shape; set color below.",
                AutoSize = true,
                ForeColor = SystemColors.GrayText,
                MaximumSize = new Size(440, 0),
                Margin = new Padding(0, 0, 0, 2),
            });
            foreach (var (code, label) in PasswordMaskStyles)
            {
                _passwordMaskStyle.Items.Add(new MaskStyleItem(code, label));
            }
            var selectedMask = "leaf";
            // Same lookup as the announcement icon above, but reading the passwordMaskStyle key.
            if (existing?.Colors.TryGetValue("passwordMaskStyle", out var existingMask) == true
                && !string.IsNullOrWhiteSpace(existingMask))
            {
                selectedMask = existingMask.Trim().ToLowerInvariant();
            }
            for (var i = 0; i < _passwordMaskStyle.Items.Count; i++)
            {
                if (_passwordMaskStyle.Items[i] is MaskStyleItem msi
                    && string.Equals(msi.Code, selectedMask, StringComparison.OrdinalIgnoreCase))
                {
                    _passwordMaskStyle.SelectedIndex = i;
                    break;
                }
            }
            if (_passwordMaskStyle.SelectedIndex < 0 && _passwordMaskStyle.Items.Count > 0)
            {
                _passwordMaskStyle.SelectedIndex = 0;
            }
            panel.Controls.Add(_passwordMaskStyle);

            panel.Controls.Add(Lbl("Colors (#RRGGBB) — each token maps to a storefront surface"));
            foreach (var (key, label, help, sample) in EditableColors)
            {
                panel.Controls.Add(new Label
                {
                    Text = $"{label}  ({key})",
                    AutoSize = true,
                    Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold),
                    Margin = new Padding(0, 8, 0, 0),
                });
                panel.Controls.Add(new Label
                {
                    Text = help,
                    AutoSize = true,
                    ForeColor = SystemColors.GrayText,
                    MaximumSize = new Size(440, 0),
                    Margin = new Padding(0, 0, 0, 2),
                });
                var row = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false };
                var box = new TextBox { BorderStyle = BorderStyle.FixedSingle, Width = 160 };
                // Blank or missing stored values fall back to the token's sample, so every box
                // starts with a color.
                if (existing?.Colors.TryGetValue(key, out var val) == true && !string.IsNullOrWhiteSpace(val))
                {
                    box.Text = val;
                }
                else
                {
                    box.Text = sample;
                }
                _colorBoxes[key] = box;
                row.Controls.Add(box);
                panel.Controls.Add(row);
            }

            // Mirror: when the user edits Primary, follow it into Browser bar unless
            // the browser color was already customized (differs from primary).
            if (_colorBoxes.TryGetValue("forest", out var forestBox)
                && _colorBoxes.TryGetValue("browserTheme", out var browserBox))
            {
                var syncing = false;
                // The Primary value before the current keystroke, so a linked bar keeps following.
                var lastPrimary = forestBox.Text.Trim();
                // The bar is linked to Primary at open for a new theme, a blank bar, a bar whose
                // text already equals Primary, or a stored pair where the bar equaled forest.
                // Otherwise the stored custom bar color is kept.
                if (existing == null
                    || string.IsNullOrWhiteSpace(browserBox.Text)
                    || string.Equals(browserBox.Text.Trim(), forestBox.Text.Trim(), StringComparison.OrdinalIgnoreCase)
                    || (existing.Colors.TryGetValue("browserTheme", out var existingBar)
                        && existing.Colors.TryGetValue("forest", out var existingForest)
                        && string.Equals(existingBar, existingForest, StringComparison.OrdinalIgnoreCase)))
                {
                    browserBox.Text = forestBox.Text.Trim();
                }
                // Trace: with Primary and bar both "#1b3022", deleting the last character makes
                // Primary "#1b302". The bar still equals lastPrimary, so it becomes "#1b302" too.
                // A bar set to "#000000" matches neither value and stays as it is.
                forestBox.TextChanged += (_, _) =>
                {
                    if (syncing)
                    {
                        return;
                    }
                    var primary = forestBox.Text.Trim();
                    var bar = browserBox.Text.Trim();
                    // The bar follows Primary if it is blank, equals the new Primary, or still
                    // equals the Primary value before this keystroke.
                    if (string.IsNullOrWhiteSpace(bar)
                        || string.Equals(bar, primary, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(bar, lastPrimary, StringComparison.OrdinalIgnoreCase))
                    {
                        syncing = true;
                        browserBox.Text = primary;
                        syncing = false;
                    }
                    // Updated on every keystroke, even when the bar is not synced. A detached bar
                    // relinks once Primary is typed to equal it.
                    lastPrimary = primary;
                };
            }

            var save = new Button { Text = "Save", DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            var footer = DialogChromeHelper.BuildStandardFooter(save, cancel);
            // The Fill panel is added before the footer, which docking places first, so that it
            // takes only the space the footer leaves.
            Controls.Add(panel);
            Controls.Add(footer);
            AcceptButton = save;
            CancelButton = cancel;
            // Runs after all controls are added, as in the parent form.
            ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        }

        private static Label Lbl(string t) => new() { Text = t, AutoSize = true, Margin = new Padding(0, 8, 0, 2) };

        /// <summary>
        /// Reads the current control values into the body for a theme POST or PUT. Colors and the
        /// two style codes travel together inside the colors object.
        /// </summary>
        public Dictionary<string, object?> BuildPayload()
        {
            var colors = new Dictionary<string, object?>();
            // Every box is sent trimmed, including blank ones, which are sent as "".
            foreach (var (k, box) in _colorBoxes)
            {
                colors[k] = box.Text.Trim();
            }
            // Mirror primary into browser bar when the browser bar is empty.
            colors.TryGetValue("forest", out var primaryCol);
            colors.TryGetValue("browserTheme", out var barCol);
            var primaryStr = System.Convert.ToString(primaryCol)?.Trim() ?? "";
            var barStr = System.Convert.ToString(barCol)?.Trim() ?? "";
            // A final guard on top of the live mirroring. For example, with forest "#2a4633" and a
            // cleared bar, the bar is sent as "#2a4633". If both are blank, both stay "".
            if (string.IsNullOrWhiteSpace(barStr) && !string.IsNullOrWhiteSpace(primaryStr))
            {
                colors["browserTheme"] = primaryStr;
            }

            // A SelectedItem that is not a MaskStyleItem, such as no selection, falls back to
            // "leaf", the same default the constructor selects.
            if (_passwordMaskStyle.SelectedItem is MaskStyleItem maskEntry)
            {
                colors["passwordMaskStyle"] = maskEntry.Code;
            }
            else
            {
                colors["passwordMaskStyle"] = "leaf";
            }

            if (_messageIconStyle.SelectedItem is MaskStyleItem msgIconEntry)
            {
                colors["messageIconStyle"] = msgIconEntry.Code;
            }
            else
            {
                colors["messageIconStyle"] = "leaf";
            }
            return new Dictionary<string, object?>
            {
                ["themeCode"] = _code.Text.Trim(),
                ["displayName"] = _name.Text.Trim(),
                ["sortOrder"] = (int)_sort.Value,
                ["isActive"] = _active.Checked,
                ["isDefault"] = _isDefault.Checked,
                ["colors"] = colors,
            };
        }

        /// <summary>
        /// Validation runs only for an OK close, so Cancel and the window's close box always close.
        /// Setting e.Cancel keeps the dialog open on the bad field.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (DialogResult == DialogResult.OK)
            {
                if (string.IsNullOrWhiteSpace(_name.Text))
                {
                    MessageBox.Show(this, "Display name is required.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    e.Cancel = true;
                }
                else if (_code.Enabled && string.IsNullOrWhiteSpace(_code.Text))
                {
                    MessageBox.Show(this, "Theme code is required.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    e.Cancel = true;
                }
            }
            base.OnFormClosing(e);
        }
    }

    /// <summary>
    /// Appends one row per call. r is the current row count, so the rows stack in call order with
    /// heights 36, 48 and 56. The label goes in column 0 and the control in column 1.
    /// </summary>
    private void Field(string label, Control c, int h, TableLayoutPanel t)
    {
        var r = t.RowStyles.Count;
        t.RowStyles.Add(new RowStyle(SizeType.Absolute, h));
        t.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(0, 8, 8, 0) }, 0, r);
        c.Margin = new Padding(0, 4, 0, 4);
        t.Controls.Add(c, 1, r);
    }
}
