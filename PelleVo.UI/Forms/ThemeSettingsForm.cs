/*
 * Edits the signed-in user's AppTheme through a tabbed form and saves it to the business. Each tab
 * is built from a list of on-screen labels and AppTheme property names, and reflection picks an
 * editor for each property from its type. Every editor writes straight into _theme whenever its
 * control changes. SaveAsync fills blank colors with defaults, sends the theme through
 * ThemeService, reloads the bootstrap data and adopts the server's theme if one comes back.
 * ResetAsync asks the server for the business default, replaces _theme and rebuilds every tab so
 * the editors show the new values; both paths then re-theme the owner form and this form.
 */
using System.Drawing;
using System.Globalization;
using System.Reflection;
using PelleVo.ApiClient;
using PelleVo.Models.Theme;
using PelleVo.Services;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

public sealed class ThemeSettingsForm : Form
{
    /// <summary>
    /// Shared by the ThemeService and AuthService instances created per call; the bearer token from
    /// SessionContext is set on it just before each request.
    /// </summary>
    private readonly DorreViaApiClient _api;
    /// <summary>
    /// Editor handlers read this field when they fire, not when they are built, so after ResetAsync
    /// replaces it, all writes go to the new object.
    /// </summary>
    private AppTheme _theme;
    private readonly TabControl _tabs = new();
    private readonly TableLayoutPanel _root = new();

    /// <summary>
    /// Tabs must exist before the layout adds them, and ApplyTheme runs last so it reaches every
    /// control already added to the form.
    /// </summary>
    public ThemeSettingsForm(DorreViaApiClient api)
    {
        _api = api;
        _theme = SessionContext.CurrentTheme;
        Text = "Theme settings";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(920, 700);
        FormBorderStyle = FormBorderStyle.Sizable;
        MinimumSize = new Size(640, 560);
        MaximizeBox = true;

        BuildTabs();

        var save = new Button { Text = "Save", Dock = DockStyle.Fill };
        var reset = new Button { Text = "Reset to business default", Dock = DockStyle.Fill };
        // Async lambda handlers; SaveAsync and ResetAsync catch their own exceptions, and
        // ConfigureAwait(true) keeps the continuations on the UI thread, which they need because
        // they touch controls.
        save.Click += async (_, _) => await SaveAsync().ConfigureAwait(true);
        reset.Click += async (_, _) => await ResetAsync().ConfigureAwait(true);

        // Two-row grid: row 0 takes all spare height for the tabs, spanning both columns; row 1 is
        // a fixed 44 px strip holding Save and Reset side by side at 50% each.
        _root.Dock = DockStyle.Fill;
        _root.RowCount = 2;
        _root.ColumnCount = 2;
        _root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        _root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        _root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        _root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        _root.Controls.Add(_tabs, 0, 0);
        _root.SetColumnSpan(_tabs, 2);
        _root.Controls.Add(save, 0, 1);
        _root.Controls.Add(reset, 1, 1);
        Controls.Add(_root);

        // Styles the form with the theme already in the session, so edits made here are not
        // reflected until Save or Reset re-applies a theme.
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
    }

    /// <summary>
    /// Clears existing pages first so ResetAsync can call this again to rebind every editor to a
    /// new _theme object.
    /// </summary>
    private void BuildTabs()
    {
        _tabs.TabPages.Clear();
        _tabs.Dock = DockStyle.Fill;

        // Overall application canvas (forms, panels between controls).
        _tabs.TabPages.Add(MakeTab("Workspace", new[]
        {
            ("Screen / workspace background", nameof(AppTheme.BackgroundColor)),
            ("Default font family", nameof(AppTheme.FontName)),
            ("Default font size", nameof(AppTheme.FontSize)),
            ("Body text color", nameof(AppTheme.FontColor)),
            ("Label text color", nameof(AppTheme.LabelColor)),
            ("Window caption accent (title bar)", nameof(AppTheme.AppBarColor)),
            ("Popup window title color", nameof(AppTheme.PopupTitleBarColor))
        }));

        _tabs.TabPages.Add(MakeTab("Menu strip & dropdown", new[]
        {
            ("Menu strip background", nameof(AppTheme.MenuBarColor)),
            ("Menu strip text color", nameof(AppTheme.MenuBarForeColor)),
            ("Menu strip font size (0 = default size)", nameof(AppTheme.MenuBarFontSize)),
            ("Menu strip font family (empty = default)", nameof(AppTheme.MenuBarFontName)),
            ("Dropdown panel background", nameof(AppTheme.MenuDropDownBackColor)),
            ("Dropdown text color", nameof(AppTheme.MenuDropDownForeColor)),
            ("Dropdown font size (0 = default)", nameof(AppTheme.MenuDropDownFontSize)),
            ("Dropdown item hover background", nameof(AppTheme.MenuDropDownHoverBackColor)),
            ("Dropdown item hover text", nameof(AppTheme.MenuDropDownHoverForeColor)),
            ("Top-level item hover background", nameof(AppTheme.MainMenuHoverBackColor)),
            ("Top-level item hover text", nameof(AppTheme.MainMenuHoverForeColor))
        }));

        _tabs.TabPages.Add(MakeTab("Company name bar", new[]
        {
            ("Header background (below menu)", nameof(AppTheme.TitleBarBackgroundColor)),
            ("Business name text color", nameof(AppTheme.TitleBarFontColor)),
            ("Business name font size", nameof(AppTheme.TitleBarFontSize)),
            ("Business name font family (empty = default)", nameof(AppTheme.TitleBarFontName))
        }));

        _tabs.TabPages.Add(MakeTab("Search & inputs", new[]
        {
            ("Standard input background", nameof(AppTheme.InputBackColor)),
            ("Standard input text color", nameof(AppTheme.InputForeColor)),
            ("Search box background (empty = standard input)", nameof(AppTheme.SearchTextBoxBackColor)),
            ("Search box text (empty = standard input)", nameof(AppTheme.SearchTextBoxForeColor)),
            ("Search box font size (0 = default)", nameof(AppTheme.SearchTextBoxFontSize)),
            ("Search box font family (empty = default)", nameof(AppTheme.SearchTextBoxFontName)),
            ("Search box height (px)", nameof(AppTheme.SearchTextBoxHeight))
        }));

        // Only the Buttons tab passes an intro, which MakeTab shows as a wrapped label above the
        // rows.
        _tabs.TabPages.Add(MakeTab("Buttons", new[]
        {
            ("Standard button color", nameof(AppTheme.ButtonColor)),
            ("Primary button color", nameof(AppTheme.PrimaryButtonColor)),
            ("Button text color", nameof(AppTheme.ButtonForeColor)),
            ("Button font size", nameof(AppTheme.ButtonFontSize)),
            ("Button font family (empty = default)", nameof(AppTheme.ButtonFontName)),
            ("Button min height (px)", nameof(AppTheme.ButtonHeight)),
            ("Button min width (px)", nameof(AppTheme.ButtonWidth))
        }, intro: "Each color row can be a solid hex color or a gradient (choose Solid / Gradient under the color). Width, height, font size, and text color apply to standard and primary buttons."));

        _tabs.TabPages.Add(MakeTab("Data grid", new[]
        {
            ("Column header background", nameof(AppTheme.GridHeaderBack)),
            ("Column header text", nameof(AppTheme.GridHeaderFore)),
            ("Header font size (0 = default)", nameof(AppTheme.GridHeaderFontSize)),
            ("Header font family (empty = default)", nameof(AppTheme.GridHeaderFontName)),
            ("Row text color (empty = body text)", nameof(AppTheme.GridRowForeColor)),
            ("Row font size (0 = default)", nameof(AppTheme.GridRowFontSize)),
            ("Row font family (empty = default)", nameof(AppTheme.GridRowFontName)),
            ("Normal row background", nameof(AppTheme.GridDefaultRowBackColor)),
            ("Alternating row background", nameof(AppTheme.GridAlternatingRowBack)),
            ("Grid line color", nameof(AppTheme.GridLineColor)),
            ("Selected row background (empty = primary)", nameof(AppTheme.GridSelectedRowBackColor)),
            ("Selected row text (empty = white)", nameof(AppTheme.GridSelectedRowForeColor))
        }));

        _tabs.TabPages.Add(MakeTab("Pagination & status", new[]
        {
            ("Pagination button width (px)", nameof(AppTheme.PaginationButtonWidth)),
            ("Pagination button height (px)", nameof(AppTheme.PaginationButtonHeight)),
            ("Pagination font size", nameof(AppTheme.PaginationButtonFontSize)),
            ("Pagination font family (empty = default)", nameof(AppTheme.PaginationButtonFontName)),
            ("Pagination text color", nameof(AppTheme.PaginationButtonForeColor)),
            ("Pagination background", nameof(AppTheme.PaginationButtonBackColor)),
            ("Status bar background (empty = menu strip)", nameof(AppTheme.StatusBarBackColor)),
            ("Status bar text (empty = menu strip)", nameof(AppTheme.StatusBarForeColor)),
            ("Status bar font size (0 = default)", nameof(AppTheme.StatusBarFontSize)),
            ("Status bar font family (empty = default)", nameof(AppTheme.StatusBarFontName))
        }));
    }

    /// <summary>Color properties that can also be drawn as a gradient, mapped to their toggle / from / to properties.</summary>
    private static readonly Dictionary<string, (string UseProp, string FromProp, string ToProp)> GradientForColorProperty =
        new(StringComparer.OrdinalIgnoreCase)
        {
            [nameof(AppTheme.MenuBarColor)] = (nameof(AppTheme.UseMenuBarGradient), nameof(AppTheme.MenuBarGradientFrom), nameof(AppTheme.MenuBarGradientTo)),
            [nameof(AppTheme.MenuDropDownBackColor)] = (nameof(AppTheme.UseMenuDropDownBackGradient), nameof(AppTheme.MenuDropDownBackGradientFrom), nameof(AppTheme.MenuDropDownBackGradientTo)),
            [nameof(AppTheme.BackgroundColor)] = (nameof(AppTheme.UseBackgroundGradient), nameof(AppTheme.BackgroundGradientFrom), nameof(AppTheme.BackgroundGradientTo)),
            [nameof(AppTheme.ButtonColor)] = (nameof(AppTheme.UseButtonGradient), nameof(AppTheme.ButtonGradientFrom), nameof(AppTheme.ButtonGradientTo)),
            [nameof(AppTheme.PrimaryButtonColor)] = (nameof(AppTheme.UsePrimaryButtonGradient), nameof(AppTheme.PrimaryButtonGradientFrom), nameof(AppTheme.PrimaryButtonGradientTo)),
            [nameof(AppTheme.GridHeaderBack)] = (nameof(AppTheme.UseGridHeaderGradient), nameof(AppTheme.GridHeaderGradientFrom), nameof(AppTheme.GridHeaderGradientTo)),
            [nameof(AppTheme.GridAlternatingRowBack)] = (nameof(AppTheme.UseGridAlternatingRowGradient), nameof(AppTheme.GridAlternatingRowGradientFrom), nameof(AppTheme.GridAlternatingRowGradientTo)),
            [nameof(AppTheme.InputBackColor)] = (nameof(AppTheme.UseInputBackGradient), nameof(AppTheme.InputBackGradientFrom), nameof(AppTheme.InputBackGradientTo)),
            [nameof(AppTheme.PaginationButtonBackColor)] = (nameof(AppTheme.UsePaginationButtonGradient), nameof(AppTheme.PaginationButtonGradientFrom), nameof(AppTheme.PaginationButtonGradientTo)),
            [nameof(AppTheme.TitleBarBackgroundColor)] = (nameof(AppTheme.UseTitleBarGradient), nameof(AppTheme.TitleBarGradientFrom), nameof(AppTheme.TitleBarGradientTo)),
            [nameof(AppTheme.StatusBarBackColor)] = (nameof(AppTheme.UseStatusBarGradient), nameof(AppTheme.StatusBarGradientFrom), nameof(AppTheme.StatusBarGradientTo)),
        };

    /// <summary>
    /// Builds one scrolling page: an optional intro label, then a label and an editor for each row,
    /// stacked top to bottom. A row whose name is not a public, readable and writable AppTheme
    /// instance property is skipped silently, so that row does not show.
    /// </summary>
    private TabPage MakeTab(
        string title,
        IReadOnlyList<(string Label, string Prop)> rows,
        string? intro = null)
    {
        var page = new TabPage(title) { Padding = new Padding(8), UseVisualStyleBackColor = true };
        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(4) };
        var stack = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            FlowDirection = FlowDirection.TopDown,
            AutoSize = true,
            WrapContents = false,
            Padding = new Padding(0),
            Margin = new Padding(0)
        };
        if (!string.IsNullOrWhiteSpace(intro))
        {
            // AutoSize is off with a fixed 860 px width so long intro text wraps at the same width
            // as the rows below it.
            stack.Controls.Add(new Label { Text = intro, AutoSize = false, Width = 860, Padding = new Padding(0, 0, 0, 10) });
        }

        foreach (var (label, prop) in rows)
        {
            var t = typeof(AppTheme).GetProperty(prop, BindingFlags.Instance | BindingFlags.Public);
            if (t is null || !t.CanRead || !t.CanWrite)
            {
                continue;
            }

            // Column 0 is a fixed 240 px for the label and column 1 takes the rest; the label's
            // 236 px MaximumSize makes long captions wrap inside that column.
            var panel = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Dock = DockStyle.Top, Width = 860, Margin = new Padding(0, 0, 0, 8) };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 240));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            var lb = new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Padding = new Padding(0, 8, 10, 4), MaximumSize = new Size(236, 0) };
            Control valueCtrl;
            // Order matters: the name-suffix test must come before the plain string case. For
            // example, a string property named MenuBarColor gets the color editor, while a string
            // named MenuBarFontName falls through to a plain text box.
            if (t.PropertyType == typeof(string) && t.Name.EndsWith("Color", StringComparison.OrdinalIgnoreCase))
            {
                valueCtrl = BuildColorEditor(t);
            }
            else if (t.PropertyType == typeof(string))
            {
                valueCtrl = BuildStringEditor(t);
            }
            else if (t.PropertyType == typeof(int))
            {
                valueCtrl = BuildIntEditor(t);
            }
            else if (t.PropertyType == typeof(double))
            {
                valueCtrl = BuildDoubleEditor(t);
            }
            else if (t.PropertyType == typeof(bool))
            {
                valueCtrl = BuildBoolEditor(t);
            }
            else
            {
                // Any other property type is shown with a placeholder label and cannot be changed.
                valueCtrl = new Label { Text = "(not editable)", AutoSize = true };
            }

            valueCtrl.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            panel.Controls.Add(lb, 0, 0);
            panel.Controls.Add(valueCtrl, 1, 0);
            stack.Controls.Add(panel);
        }

        scroll.Controls.Add(stack);
        page.Controls.Add(scroll);
        return page;
    }

    /// <summary>
    /// A null value shows as an empty box. Each keystroke writes the untrimmed text back, unlike
    /// the color editors, which trim.
    /// </summary>
    private Control BuildStringEditor(PropertyInfo prop)
    {
        var tb = new TextBox { Text = prop.GetValue(_theme) as string ?? "", Width = 280 };
        tb.TextChanged += (_, _) => prop.SetValue(_theme, tb.Text);
        return tb;
    }

    /// <summary>
    /// A null boxed value is read as false; each toggle writes the new state immediately.
    /// </summary>
    private Control BuildBoolEditor(PropertyInfo prop)
    {
        var chk = new CheckBox
        {
            AutoSize = true,
            Text = "Enabled",
            Checked = (bool)(prop.GetValue(_theme) ?? false),
            Padding = new Padding(0, 4, 0, 0)
        };
        chk.CheckedChanged += (_, _) => prop.SetValue(_theme, chk.Checked);
        return chk;
    }

    /// <summary>
    /// The stored value is clamped because NumericUpDown rejects values outside Minimum..Maximum.
    /// For example, a stored -5 shows as 0, but nothing is written back until the user changes the
    /// box. The handler is attached after the initial Value is set, so loading the value does not
    /// fire a write.
    /// </summary>
    private Control BuildIntEditor(PropertyInfo prop)
    {
        var n = new NumericUpDown { Minimum = 0, Maximum = 1_000_000, DecimalPlaces = 0, Width = 140 };
        var v = (int)(prop.GetValue(_theme) ?? 0);
        n.Value = Math.Clamp(v, (int)n.Minimum, (int)n.Maximum);
        n.ValueChanged += (_, _) => prop.SetValue(_theme, (int)n.Value);
        return n;
    }

    /// <summary>
    /// Accepts 0 to 200 in steps of 0.25 with two decimals. A stored 9.5 shows as 9.50, and a
    /// stored 300 shows as 200 without being written back. The value goes through decimal and is
    /// cast back to double when it is saved.
    /// </summary>
    private Control BuildDoubleEditor(PropertyInfo prop)
    {
        var n = new NumericUpDown { Minimum = 0, Maximum = 200, DecimalPlaces = 2, Increment = 0.25m, Width = 140 };
        var v = (double)(prop.GetValue(_theme) ?? 0d);
        n.Value = (decimal)Math.Clamp(v, (double)n.Minimum, (double)n.Maximum);
        n.ValueChanged += (_, _) => prop.SetValue(_theme, (double)n.Value);
        return n;
    }

    /// <summary>
    /// Always builds the solid hex text box with a Pick button and a clickable swatch. A
    /// Solid/Gradient switch and From/To rows are added only when the property is listed in
    /// GradientForColorProperty and all three mapped properties exist with a bool toggle; otherwise
    /// only the solid row is returned.
    /// </summary>
    private Control BuildColorEditor(PropertyInfo prop)
    {
        Panel prevSolid = new Panel { Width = 28, Height = 24, BorderStyle = BorderStyle.FixedSingle, Cursor = Cursors.Hand };
        TextBox tbSolid = new TextBox { Width = 110, Text = prop.GetValue(_theme) as string ?? "" };
        // Text that ThemeEngine.FromHex cannot parse throws, and the swatch then falls back to the
        // system control color instead of failing.
        void RefreshSolidSwatch()
        {
            try
            {
                prevSolid.BackColor = ThemeEngine.FromHex(tbSolid.Text);
            }
            catch
            {
                prevSolid.BackColor = SystemColors.Control;
            }
        }

        // Also fires when PickColor sets the text from code, so a picked color is written to the
        // theme and the swatch refreshes. Surrounding spaces are trimmed before storing.
        tbSolid.TextChanged += (_, _) =>
        {
            prop.SetValue(_theme, tbSolid.Text.Trim());
            RefreshSolidSwatch();
        };
        Button pickSolid = new Button { Text = "Pick", Width = 60 };
        pickSolid.Click += (_, _) => PickColor(tbSolid);
        prevSolid.Click += (_, _) => PickColor(tbSolid);
        // Paints the swatch for the loaded value, since no TextChanged has fired yet.
        RefreshSolidSwatch();
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        row.Controls.Add(tbSolid);
        row.Controls.Add(pickSolid);
        row.Controls.Add(prevSolid);

        if (!GradientForColorProperty.TryGetValue(prop.Name, out var names))
        {
            return row;
        }

        var useProp = typeof(AppTheme).GetProperty(names.UseProp);
        var fromProp = typeof(AppTheme).GetProperty(names.FromProp);
        var toProp = typeof(AppTheme).GetProperty(names.ToProp);
        // Missing or mistyped gradient properties fall back to the solid-only editor rather than
        // failing.
        if (useProp?.PropertyType != typeof(bool) || fromProp is null || toProp is null)
        {
            return row;
        }

        // Both radio buttons go into the same modeRow container, so WinForms keeps exactly one
        // checked; the initial state comes from the toggle property, with null read as false.
        var rbSolid = new RadioButton { Text = "Solid", AutoSize = true, Checked = !(bool)(useProp.GetValue(_theme) ?? false) };
        var rbGrad = new RadioButton { Text = "Gradient", AutoSize = true, Checked = (bool)(useProp.GetValue(_theme) ?? false) };
        var txtFrom = new TextBox { Width = 88, Text = fromProp.GetValue(_theme) as string ?? "" };
        var prevFrom = new Panel { Width = 26, Height = 22, BorderStyle = BorderStyle.FixedSingle, Cursor = Cursors.Hand };
        var pickFrom = new Button { Text = "Pick", Width = 60 };
        var txtTo = new TextBox { Width = 88, Text = toProp.GetValue(_theme) as string ?? "" };
        var prevTo = new Panel { Width = 26, Height = 22, BorderStyle = BorderStyle.FixedSingle, Cursor = Cursors.Hand };
        var pickTo = new Button { Text = "Pick", Width = 60 };
        // Only the input background row gets the extra hint on its From label.
        var note = string.Equals(prop.Name, nameof(AppTheme.InputBackColor), StringComparison.Ordinal)
            ? " (inputs use solid “from”)"
            : "";
        var fromRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(12, 0, 0, 0) };
        fromRow.Controls.Add(new Label { Text = "From" + note, AutoSize = true, Padding = new Padding(0, 8, 6, 0) });
        fromRow.Controls.Add(txtFrom);
        fromRow.Controls.Add(pickFrom);
        fromRow.Controls.Add(prevFrom);
        var toRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(12, 0, 0, 0) };
        toRow.Controls.Add(new Label { Text = "To", AutoSize = true, Padding = new Padding(0, 8, 6, 0) });
        toRow.Controls.Add(txtTo);
        toRow.Controls.Add(pickTo);
        toRow.Controls.Add(prevTo);

        void RefreshPreviews()
        {
            try { prevFrom.BackColor = ThemeEngine.FromHex(txtFrom.Text); } catch { prevFrom.BackColor = SystemColors.Control; }
            try { prevTo.BackColor = ThemeEngine.FromHex(txtTo.Text); } catch { prevTo.BackColor = SystemColors.Control; }
        }

        // Writes the toggle property and shows the From/To rows only in gradient mode. Switching
        // mode fires CheckedChanged on both radios, so this runs twice; it sets the same values
        // both times, so that is harmless.
        void SyncMode()
        {
            var g = rbGrad.Checked;
            useProp.SetValue(_theme, g);
            fromRow.Visible = g;
            toRow.Visible = g;
        }

        rbSolid.CheckedChanged += (_, _) => SyncMode();
        rbGrad.CheckedChanged += (_, _) => SyncMode();
        // From/To text is trimmed and stored on every change, whether typed or picked, and both
        // previews are repainted.
        txtFrom.TextChanged += (_, _) => { fromProp.SetValue(_theme, txtFrom.Text.Trim()); RefreshPreviews(); };
        txtTo.TextChanged += (_, _) => { toProp.SetValue(_theme, txtTo.Text.Trim()); RefreshPreviews(); };
        pickFrom.Click += (_, _) => PickColor(txtFrom);
        pickTo.Click += (_, _) => PickColor(txtTo);
        prevFrom.Click += (_, _) => PickColor(txtFrom);
        prevTo.Click += (_, _) => PickColor(txtTo);

        // Paints both gradient swatches for the loaded values before any text changes.
        RefreshPreviews();

        var modeRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 4, 0, 0) };
        modeRow.Controls.Add(rbSolid);
        modeRow.Controls.Add(rbGrad);

        var stack = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
        stack.Controls.Add(row);
        stack.Controls.Add(modeRow);
        stack.Controls.Add(fromRow);
        stack.Controls.Add(toRow);
        // Runs once at the end to set the initial visibility of the From/To rows. It also writes
        // the toggle back with the value it already holds.
        SyncMode();
        return stack;
    }

    /// <summary>
    /// Seeds the dialog with the current text, or white if the text does not parse. On OK it writes
    /// an uppercase #RRGGBB string, dropping alpha; for example, a color of R=255, G=128, B=0
    /// becomes "#FF8000". Cancel leaves the text unchanged.
    /// </summary>
    private static void PickColor(TextBox tb)
    {
        using var d = new ColorDialog { FullOpen = true };
        try { d.Color = ThemeEngine.FromHex(tb.Text); }
        catch { d.Color = Color.White; }
        if (d.ShowDialog() != DialogResult.OK)
        {
            return;
        }

        tb.Text = "#" + d.Color.R.ToString("X2", CultureInfo.InvariantCulture)
                     + d.Color.G.ToString("X2", CultureInfo.InvariantCulture)
                     + d.Color.B.ToString("X2", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Shows an overlay, then fills blank colors and saves _theme. On success it adopts the theme
    /// the server returns in the refreshed bootstrap and re-themes the owner and this form before
    /// closing with OK. A failed save shows the server's message and keeps the form open; any
    /// exception is shown as an error.
    /// </summary>
    private async Task SaveAsync()
    {
        ThemeEngine.ApplyLoadingOverlay(this, true, "Saving theme…");
        try
        {
            NormalizeThemeColors(_theme);
            var svc = new ThemeService(_api);
            // The token is set on the shared client right before the request so it carries the
            // session's current token.
            _api.SetBearerToken(SessionContext.BearerToken);
            var (ok, err) = await svc.SaveThemeAsync(_theme).ConfigureAwait(true);
            if (!ok)
            {
                ShowThemeMessage(err, MessageBoxIcon.Error);
                return;
            }

            // Set before the bootstrap refresh so the locally saved theme stays current if the
            // bootstrap brings back no theme object.
            SessionContext.CurrentTheme = _theme;
            var auth = new AuthService(_api);
            await auth.RefreshBootstrapAsync().ConfigureAwait(true);
            var themeEl = SessionContext.Bootstrap?.Theme;
            // Only a JSON object is deserialized; a missing, null or non-object theme leaves the
            // local theme in place. Property names are matched without regard to case.
            if (themeEl is { ValueKind: System.Text.Json.JsonValueKind.Object })
            {
                var appliedTheme = System.Text.Json.JsonSerializer.Deserialize<AppTheme>(
                    themeEl.Value.GetRawText(),
                    new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (appliedTheme is not null)
                {
                    NormalizeThemeColors(appliedTheme);
                    SessionContext.CurrentTheme = appliedTheme;
                }
            }

            // Errors while applying the theme only produce a warning. The save already succeeded,
            // so the success message and Close still follow.
            try
            {
                var mainForm = Owner;
                if (mainForm is not null)
                {
                    ThemeEngine.ApplyTheme(mainForm, SessionContext.CurrentTheme);
                }

                ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
            }
            catch (Exception uiEx)
            {
                ShowThemeMessage("Theme was saved but could not be applied: " + uiEx.Message, MessageBoxIcon.Warning);
            }

            ShowThemeMessage("Theme saved for your user on this business.", MessageBoxIcon.Information);
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            ShowThemeMessage(ex.Message, MessageBoxIcon.Error);
        }
        finally
        {
            // Removing the overlay is wrapped so an error here cannot replace the result already
            // shown to the user.
            try { ThemeEngine.ApplyLoadingOverlay(this, false, null); } catch { /* ignore */ }
        }
    }

    /// <summary>
    /// If showing the box with an icon throws, it retries without the icon, and any second failure
    /// is swallowed so a message never raises a new exception.
    /// </summary>
    private void ShowThemeMessage(string text, MessageBoxIcon icon)
    {
        try
        {
            MessageBox.Show(this, text, Text, MessageBoxButtons.OK, icon);
        }
        catch
        {
            try
            {
                MessageBox.Show(this, text, Text, MessageBoxButtons.OK);
            }
            catch
            {
                // Avoid secondary exception inside catch
            }
        }
    }

    /// <summary>
    /// Covers only readable, writable string properties whose names end in "Color". A blank or
    /// whitespace value is replaced with the same property's value from a fresh AppTheme, if that
    /// default is not blank. Gradient From/To properties do not end in "Color", so they are left as
    /// they are.
    /// </summary>
    private static void NormalizeThemeColors(AppTheme theme)
    {
        var defaults = new AppTheme();
        foreach (var p in typeof(AppTheme).GetProperties())
        {
            if (p.PropertyType != typeof(string) || !p.Name.EndsWith("Color", StringComparison.OrdinalIgnoreCase) || !p.CanRead || !p.CanWrite)
            {
                continue;
            }

            var v = p.GetValue(theme) as string;
            if (string.IsNullOrWhiteSpace(v))
            {
                var dv = p.GetValue(defaults) as string;
                if (!string.IsNullOrWhiteSpace(dv))
                {
                    p.SetValue(theme, dv);
                }
            }
        }
    }

    /// <summary>
    /// Mirrors SaveAsync, but calls the reset endpoint. Afterwards, it takes the bootstrap theme
    /// without filling blank colors, or a fresh AppTheme when the bootstrap has no theme object.
    /// The form stays open.
    /// </summary>
    private async Task ResetAsync()
    {
        ThemeEngine.ApplyLoadingOverlay(this, true, "Resetting theme…");
        try
        {
            var svc = new ThemeService(_api);
            _api.SetBearerToken(SessionContext.BearerToken);
            var (ok, err) = await svc.ResetThemeAsync().ConfigureAwait(true);
            if (!ok)
            {
                ShowThemeMessage(err, MessageBoxIcon.Error);
                return;
            }

            var auth = new AuthService(_api);
            await auth.RefreshBootstrapAsync().ConfigureAwait(true);
            if (SessionContext.Bootstrap?.Theme is { ValueKind: System.Text.Json.JsonValueKind.Object } theme)
            {
                var appliedTheme = System.Text.Json.JsonSerializer.Deserialize<AppTheme>(
                    theme.GetRawText(),
                    new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (appliedTheme is not null)
                {
                    SessionContext.CurrentTheme = appliedTheme;
                    // Replacing _theme means the editors built earlier are still bound to the old
                    // values, hence the rebuild below.
                    _theme = appliedTheme;
                }
            }
            else
            {
                SessionContext.CurrentTheme = new AppTheme();
                _theme = SessionContext.CurrentTheme;
            }

            // Must come after _theme is reassigned so the new editors load and write the reset
            // values.
            BuildTabs();
            if (Owner is { } mainForm)
            {
                ThemeEngine.ApplyTheme(mainForm, SessionContext.CurrentTheme);
            }

            ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
            // Unlike the save path, this success box is shown directly rather than through
            // ShowThemeMessage.
            MessageBox.Show(this, "Your theme was reset to the business default.", null, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            ShowThemeMessage(ex.Message, MessageBoxIcon.Error);
        }
        finally
        {
            ThemeEngine.ApplyLoadingOverlay(this, false, null);
        }
    }
}
