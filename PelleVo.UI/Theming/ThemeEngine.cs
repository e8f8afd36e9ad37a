/*
 * Applies an AppTheme's colours, fonts and sizes to a WinForms form and every control beneath it.
 * ApplyTheme turns the theme's hex strings into Colors with FromHex and builds fonts with
 * SafeFont, styles the form itself, then hands everything to ApplyRecursive. ApplyRecursive walks
 * the control tree and picks the styling from each control's type and Tag string. Menus and status
 * strips get custom ToolStrip renderers. Per-control data that must survive a re-theme lives in
 * static ConditionalWeakTables keyed by the control: gradient colours read later by the Paint and
 * CellPainting handlers, and markers showing that grid and button handlers are already attached.
 * Repeated ApplyTheme calls therefore refresh that state instead of subscribing those handlers
 * again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using PelleVo.Models.Theme;
using PelleVo.UI.Helpers;

namespace PelleVo.UI.Theming;

/// <summary>
/// Holds no instance state; every table below is static, so button and grid hooks are shared across
/// all forms themed in the process.
/// </summary>
public static class ThemeEngine
{
    /// <summary>
    /// Control name used to find the fill panel that ApplyWorkspaceGradientLayer adds. The lookup
    /// searches only the form's direct children.
    /// </summary>
    private const string WorkspaceGradientPanelName = "ThemeWorkspaceGradientFill";

    /// <summary>
    /// Attribute id passed as dwAttribute to DwmSetWindowAttribute by ApplyPopupTitleBarColor.
    /// </summary>
    private const int DWMWA_CAPTION_COLOR = 35;

    /// <summary>
    /// Native DWM call. The value goes by ref as a 4-byte int, and the caller ignores the returned
    /// HRESULT.
    /// </summary>
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(
        IntPtr hwnd, int dwAttribute, ref int pvAttribute, int cbAttribute);

    /// <summary>
    /// Turns a theme colour string into an opaque Color. It handles six-digit and three-digit hex,
    /// with or without a leading '#', and hands any other string to ColorTranslator.FromHtml. Blank
    /// input, or anything FromHtml rejects, yields SystemColors.Control instead of throwing, so
    /// callers pass raw theme values without guarding them.
    /// </summary>
    public static Color FromHex(string hex)
    {
        // An unset theme property gets the same system control colour as an unparseable one.
        if (string.IsNullOrWhiteSpace(hex)) return SystemColors.Control;
        hex = hex.Trim().TrimStart('#');
        // Six digits are unpacked from a single int by shifting. For example "#1A2B3C" gives rgb =
        // 0x1A2B3C, so R = 0x1A = 26, G = 0x2B = 43 and B = 0x3C = 60, with alpha fixed at 255.
        if (hex.Length == 6 && int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb))
            return Color.FromArgb(255, (rgb >> 16) & 255, (rgb >> 8) & 255, rgb & 255);
        // Three-digit shorthand doubles each digit, so "#1AF" becomes "11", "AA" and "FF", which
        // is 17, 170 and 255. The IsHexDigit check up front keeps the int.Parse calls below from
        // throwing.
        if (hex.Length == 3 && hex.All(Uri.IsHexDigit))
        {
            var r = int.Parse(hex[0].ToString() + hex[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            var g = int.Parse(hex[1].ToString() + hex[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            var b = int.Parse(hex[2].ToString() + hex[2], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return Color.FromArgb(255, r, g, b);
        }
        // Any other length, such as eight digits, reaches FromHtml with a '#' put in front. The
        // catch maps its exceptions to the system control colour.
        try { return ColorTranslator.FromHtml(hex.StartsWith('#') ? hex : "#" + hex); }
        catch { return SystemColors.Control; }
    }

    /// <summary>
    /// Resolves a gradient endpoint. It returns the trimmed specific value when set, otherwise the
    /// trimmed fallback, otherwise "#FFFFFF". With From unset and fallback "#336699", both
    /// endpoints resolve to "#336699", so the gradient paints as a flat colour.
    /// </summary>
    private static string HexOrFallback(string? hex, string? fallback)
    {
        var fb = string.IsNullOrWhiteSpace(fallback) ? "#FFFFFF" : fallback.Trim();
        return string.IsNullOrWhiteSpace(hex) ? fb : hex.Trim();
    }

    /// <summary>
    /// The theme's own font name wins. Without one, the family comes from
    /// UnicodeUiFonts.PreferUiFontFamily().
    /// </summary>
    private static string BaseFontFamily(AppTheme t)
    {
        if (!string.IsNullOrWhiteSpace(t.FontName))
            return t.FontName.Trim();
        return UnicodeUiFonts.PreferUiFontFamily();
    }

    /// <summary>
    /// A per-element font name (button, grid header, menu, status bar and so on) overrides the
    /// theme's base family. A blank override falls back to BaseFontFamily.
    /// </summary>
    private static string ResolveFontFamily(AppTheme t, string? overrideFamily)
    {
        if (!string.IsNullOrWhiteSpace(overrideFamily))
            return overrideFamily.Trim();
        return BaseFontFamily(t);
    }

    /// <summary>
    /// Builds a font in three tiers. Families containing "Noto" go straight to
    /// UnicodeUiFonts.CreateFont. Otherwise the family is accepted only if a probe Font reports the
    /// same name back; System.Drawing quietly substitutes another family for names that are not
    /// installed, so a mismatch means the family is missing. Failing that,
    /// UnicodeUiFonts.CreateFont is tried, and the last resort is the generic sans-serif family. A
    /// null or blank family never passes the name check and falls through.
    /// </summary>
    private static Font SafeFont(string? family, float size, FontStyle style)
    {
        if (!string.IsNullOrWhiteSpace(family) &&
            family.Contains("Noto", StringComparison.OrdinalIgnoreCase))
        {
            // An exception from the Noto path is swallowed, and the ordinary probe below still
            // runs.
            try { return UnicodeUiFonts.CreateFont(size, style); } catch { }
        }

        try
        {
            // The probe is disposed at the end of this scope, so a second Font is created and
            // returned to the caller.
            using var probe = new Font(family!, size, style, GraphicsUnit.Point);
            if (string.Equals(probe.Name, family, StringComparison.OrdinalIgnoreCase))
                return new Font(family!, size, style, GraphicsUnit.Point);
        }
        catch { }

        try
        {
            return UnicodeUiFonts.CreateFont(size, style);
        }
        catch
        {
            return new Font(FontFamily.GenericSansSerif, size, style, GraphicsUnit.Point);
        }
    }

    /// <summary>
    /// "TitleBarStrip" and "AppBar" tags are treated as the same title-bar role, compared
    /// case-insensitively.
    /// </summary>
    private static bool IsTitleBarStripTag(string? tag) =>
        string.Equals(tag, "TitleBarStrip", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(tag, "AppBar", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Entry point for theming a whole form. Colours and fonts are resolved once here and passed
    /// down the tree, so every control shares the same Font instances. The form's own Font,
    /// BackColor and ForeColor are set before the walk, and the workspace gradient layer is handled
    /// last.
    /// </summary>
    public static void ApplyTheme(Form form, AppTheme t)
    {
        var formBack = FromHex(t.BackgroundColor);
        var formFore = FromHex(t.FontColor);
        var menuBack = FromHex(t.MenuBarColor);
        var primaryBtn = FromHex(t.ButtonColor);
        var primaryBtnFore = FromHex(t.ButtonForeColor);
        var labelColor = FromHex(t.LabelColor);
        // With the input gradient switched on, inputs use only the gradient's From colour as a
        // flat back colour, falling back to InputBackColor. Nothing in this file paints a gradient
        // inside input controls.
        var inputBack = t.UseInputBackGradient
            ? FromHex(HexOrFallback(t.InputBackGradientFrom, t.InputBackColor))
            : FromHex(t.InputBackColor);
        var inputFore = FromHex(t.InputForeColor);
        // Menu bar colour darkened by 12%. It feeds AppMenuColorTable's item border, toolstrip
        // border and separators.
        var menuBorder = ControlPaint.Dark(menuBack, 0.12f);

        var bodyFont = SafeFont(BaseFontFamily(t), (float)t.FontSize, FontStyle.Regular);
        var buttonFont = SafeFont(ResolveFontFamily(t, t.ButtonFontName), (float)t.ButtonFontSize, FontStyle.Bold);
        // A blank menu fore colour defaults to "#FFFFFF" here instead of going through FromHex's
        // system-colour fallback.
        var menuFore = FromHex(string.IsNullOrWhiteSpace(t.MenuBarForeColor) ? "#FFFFFF" : t.MenuBarForeColor.Trim());
        var menuBarFont = MenuStripFont(t, bodyFont);
        var menuDropFont = MenuDropDownFont(t, bodyFont);

        // Controls left on ambient font and colours inherit these values unless the walk below
        // sets their own.
        form.Font = bodyFont;
        form.BackColor = formBack;
        form.ForeColor = formFore;
        Helpers.UITheme.ApplyIcon(form);
        // Recolours the window caption, or defers until the window handle exists.
        ApplyPopupTitleBarColor(form, t);
        DialogChromeHelper.StyleSaveCancelOnForm(form);
        ResponsiveLayoutHelper.Attach(form);

        // Walks all descendants. Passing the pre-built colours and fonts keeps each control type's
        // styling consistent across nesting levels.
        ApplyRecursive(form, t, formBack, formFore, menuBack, menuFore, menuBorder, primaryBtn, primaryBtnFore, labelColor,
            inputBack, inputFore, bodyFont, buttonFont, menuBarFont, menuDropFont, t.ButtonHeight, t.ButtonWidth);
        // This runs after the walk. On a repeat call, ApplyRecursive meets the existing fill panel
        // as an ordinary untagged Panel and sets its BackColor. Running the layer step afterwards
        // re-applies the gradient settings and z-order.
        ApplyWorkspaceGradientLayer(form, t);
    }

    /// <summary>
    /// Keeps one Dock-Fill GradientPanel as the form's background when UseBackgroundGradient is on,
    /// and removes and disposes it when off. The lookup by name lets repeated calls reuse the same
    /// panel rather than stacking new ones.
    /// </summary>
    private static void ApplyWorkspaceGradientLayer(Form form, AppTheme t)
    {
        // If a control with this name exists but is not a GradientPanel, the cast yields null and
        // a new panel is added beside it.
        var existingPanel =
            form.Controls.Find(WorkspaceGradientPanelName, false).FirstOrDefault() as GradientPanel;

        if (!t.UseBackgroundGradient)
        {
            if (existingPanel != null)
            {
                form.Controls.Remove(existingPanel);
                existingPanel.Dispose();
            }

            return;
        }

        // Each endpoint falls back to the plain background colour. With neither endpoint set, the
        // panel paints the solid background.
        var c1 = FromHex(HexOrFallback(t.BackgroundGradientFrom, t.BackgroundColor));
        var c2 = FromHex(HexOrFallback(t.BackgroundGradientTo, t.BackgroundColor));

        if (existingPanel == null)
        {
            existingPanel = new GradientPanel
            {
                Name = WorkspaceGradientPanelName,
                Dock = DockStyle.Fill,
                TabStop = false
            };
            // The new panel is added to the form's collection before its colours are assigned
            // below. That assignment runs for new and reused panels alike.
            form.Controls.Add(existingPanel);
        }

        existingPanel.UseGradient = true;
        existingPanel.GradientColor1 = c1;
        existingPanel.GradientColor2 = c2;
        // Moved to the back of the z-order so the form's other controls draw over it.
        existingPanel.SendToBack();
    }

    /// <summary>
    /// The menu bar font uses MenuBarFontName and MenuBarFontSize. A size of zero or less reuses
    /// the body font's size, for example 0 with a 9pt body gives 9pt.
    /// </summary>
    private static Font MenuStripFont(AppTheme t, Font bodyFont) =>
        SafeFont(ResolveFontFamily(t, t.MenuBarFontName),
            t.MenuBarFontSize > 0 ? (float)t.MenuBarFontSize : bodyFont.Size,
            FontStyle.Regular);

    /// <summary>
    /// Drop-down items share the menu bar's family but take MenuDropDownFontSize. Zero or less
    /// again means body size.
    /// </summary>
    private static Font MenuDropDownFont(AppTheme t, Font bodyFont) =>
        SafeFont(ResolveFontFamily(t, t.MenuBarFontName),
            t.MenuDropDownFontSize > 0 ? (float)t.MenuDropDownFontSize : bodyFont.Size,
            FontStyle.Regular);

    /// <summary>
    /// Sets the Windows caption colour through DWM. On other platforms it returns at once. Without
    /// a handle it subscribes to HandleCreated and re-enters once the handle exists. The colour is
    /// packed as a Win32 COLORREF, 0x00BBGGRR, so R=0x12, G=0x34, B=0x56 becomes 0x563412. The
    /// result is unchecked and exceptions are swallowed, so theming carries on either way.
    /// </summary>
    private static void ApplyPopupTitleBarColor(Form form, AppTheme t)
    {
        try
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return;

            if (!form.IsHandleCreated)
            {
                form.HandleCreated += (_, _) => ApplyPopupTitleBarColor(form, t);
                return;
            }

            // PopupTitleBarColor wins, then AppBarColor. If both are blank, FromHex returns the
            // system control colour.
            var c = FromHex(string.IsNullOrWhiteSpace(t.PopupTitleBarColor) ? t.AppBarColor : t.PopupTitleBarColor);
            int col = c.R | (c.G << 8) | (c.B << 16);
            DwmSetWindowAttribute(form.Handle, DWMWA_CAPTION_COLOR, ref col, sizeof(int));
        }
        catch { }
    }

    /// <summary>
    /// Recursive core of the theming pass. At the start of each call, including each recursive call
    /// into a child container, it derives the grid colours and fonts from t. It then styles every
    /// direct child by type and Tag, and recurses into any child that has children of its own.
    /// </summary>
    private static void ApplyRecursive(
        Control parent,
        AppTheme t,
        Color formBack, Color formFore, Color menuBack, Color menuFore, Color menuBorder,
        Color primaryBtn, Color primaryBtnFore, Color labelColor, Color inputBack, Color inputFore,
        Font bodyFont, Font buttonFont, Font menuBarFont, Font menuDropFont,
        int buttonHeight, int buttonWidth)
    {
        var primaryActionBtn = FromHex(t.PrimaryButtonColor);
        var gridAlt = FromHex(t.GridAlternatingRowBack);
        var gridLine = FromHex(t.GridLineColor);
        var gridHeaderBack = FromHex(t.GridHeaderBack);
        var gridHeaderFore = FromHex(t.GridHeaderFore);
        var gridHeaderFont = SafeFont(ResolveFontFamily(t, t.GridHeaderFontName),
            t.GridHeaderFontSize > 0 ? (float)t.GridHeaderFontSize : bodyFont.Size, FontStyle.Bold);
        // Grid row text falls back to the form fore colour, not to the label or input colours.
        var gridRowFore = string.IsNullOrWhiteSpace(t.GridRowForeColor)
            ? formFore
            : FromHex(t.GridRowForeColor.Trim());
        var gridRowFont = SafeFont(ResolveFontFamily(t, t.GridRowFontName),
            t.GridRowFontSize > 0 ? (float)t.GridRowFontSize : bodyFont.Size, FontStyle.Regular);
        // Blank default row back is white. Blank selected row back uses the primary action button
        // colour, and blank selected fore is white.
        var gridDefaultRowBack = FromHex(string.IsNullOrWhiteSpace(t.GridDefaultRowBackColor)
            ? "#FFFFFF"
            : t.GridDefaultRowBackColor.Trim());
        var gridSelRowBack = string.IsNullOrWhiteSpace(t.GridSelectedRowBackColor)
            ? primaryActionBtn
            : FromHex(t.GridSelectedRowBackColor.Trim());
        var gridSelRowFore = string.IsNullOrWhiteSpace(t.GridSelectedRowForeColor)
            ? Color.White
            : FromHex(t.GridSelectedRowForeColor.Trim());

        // Only direct children are handled here; the recursion at the end of the loop reaches
        // deeper levels.
        foreach (Control c in parent.Controls)
        {
            // Banners are skipped with continue, before the recursion step, so nothing inside a
            // banner is themed either.
            if (string.Equals(c.Tag as string, "AnnouncementBanner", StringComparison.OrdinalIgnoreCase) ||
                c is AnnouncementBannerHost)
                continue;

            // The first matching case wins. LinkLabel has to come before Label because it derives
            // from Label, and FlowLayoutPanel and TableLayoutPanel come before Panel for the same
            // reason.
            switch (c)
            {
                case MenuStrip ms:
                    ApplyMenuStrip(ms, t, menuBack, menuFore, menuBorder, menuBarFont, menuDropFont);
                    break;
                case StatusStrip ss:
                    ApplyStatusStrip(ss, t, bodyFont, menuBack, menuFore);
                    break;
                case FlowLayoutPanel plain:
                    // The chip test is a case-insensitive prefix match, so any tag starting with
                    // "BillListTotalsChip" keeps its own colours.
                    if (plain.Tag is string billListChipTag && billListChipTag.StartsWith("BillListTotalsChip", StringComparison.OrdinalIgnoreCase))
                    {
                        // Do not let a shared theme container overwrite the explicit chip colours.
                        break;
                    }
                    plain.BackColor = formBack;
                    break;
                case TableLayoutPanel tlp:
                    // Layout tables inside a SearchBox or a title strip go transparent so the
                    // parent's colour or gradient shows through. All others take the form colour.
                    tlp.BackColor = string.Equals(tlp.Parent?.Tag as string, "SearchBox", StringComparison.OrdinalIgnoreCase) ||
                                    IsTitleBarStripTag(tlp.Parent?.Tag as string)
                        ? Color.Transparent
                        : formBack;
                    break;
                case SplitContainer sc:
                    sc.BackColor = formBack;
                    break;
                case GridPaginationBar pagBar:
                    pagBar.BackColor = formBack;
                    // Minimum height is the pagination button height plus 48, floored at 78. A
                    // button height of 40 gives 88, while 22 gives 70, which is lifted to 78.
                    pagBar.ApplyThemeMinimumHeight(Math.Max(78, t.PaginationButtonHeight + 48));
                    break;
                case Panel p:
                    // A title-bar GradientPanel either paints the title gradient or falls back to
                    // a solid title colour. An ordinary Panel with the same tag takes the next
                    // branch and always gets the solid colour.
                    if (p is GradientPanel appBarPanel && IsTitleBarStripTag(appBarPanel.Tag as string))
                    {
                        appBarPanel.UseGradient = t.UseTitleBarGradient;
                        if (appBarPanel.UseGradient)
                        {
                            // Blank gradient endpoints use fixed defaults, the From default
                            // matching the solid title-bar default below.
                            appBarPanel.GradientColor1 = FromHex(string.IsNullOrWhiteSpace(t.TitleBarGradientFrom) ? "#0F5BB3" : t.TitleBarGradientFrom.Trim());
                            appBarPanel.GradientColor2 = FromHex(string.IsNullOrWhiteSpace(t.TitleBarGradientTo) ? "#1C3A70" : t.TitleBarGradientTo.Trim());
                        }
                        else
                        {
                            var titleBg = string.IsNullOrWhiteSpace(t.TitleBarBackgroundColor) ? "#0F5BB3" : t.TitleBarBackgroundColor;
                            appBarPanel.BackColor = FromHex(titleBg);
                        }
                        // Title-bar text defaults to white when TitleBarFontColor is blank. The
                        // padding keeps contents 16 pixels from the left and right edges.
                        appBarPanel.ForeColor = string.IsNullOrWhiteSpace(t.TitleBarFontColor) ? Color.White : FromHex(t.TitleBarFontColor);
                        appBarPanel.Padding = new Padding(16, 0, 16, 0);
                    }
                    else if (IsTitleBarStripTag(p.Tag as string))
                    {
                        var titleBg = string.IsNullOrWhiteSpace(t.TitleBarBackgroundColor) ? "#0F5BB3" : t.TitleBarBackgroundColor;
                        p.BackColor = FromHex(titleBg);
                        p.ForeColor = string.IsNullOrWhiteSpace(t.TitleBarFontColor) ? Color.White : FromHex(t.TitleBarFontColor);
                        p.Padding = new Padding(16, 0, 16, 0);
                    }
                    else if (string.Equals(p.Tag as string, "GridFrame", StringComparison.OrdinalIgnoreCase))
                    {
                        // Frame panels take the grid line colour instead of the form background.
                        p.BackColor = gridLine;
                    }
                    else if (string.Equals(p.Tag as string, "SearchBox", StringComparison.OrdinalIgnoreCase))
                    {
                        // Search panels match the input colours. Their TableLayoutPanel children
                        // are made transparent by the TableLayoutPanel case, so the whole box
                        // reads as one field.
                        p.BackColor = inputBack;
                        p.ForeColor = inputFore;
                    }
                    else
                    {
                        p.BackColor = formBack;
                        p.ForeColor = formFore;
                    }

                    break;
                case LinkLabel link:
                    // Links reuse the button colour for normal and visited states, and the primary
                    // action colour while being clicked.
                    link.LinkColor = primaryBtn;
                    link.Font = bodyFont;
                    link.BackColor = formBack;
                    link.ActiveLinkColor = primaryActionBtn;
                    link.VisitedLinkColor = primaryBtn;
                    break;
                case Label lbl:
                    // Label styling depends on its Tag. The title gets the title-bar colour and a
                    // bold font (14pt when no size is set), shortcut hints get fixed near-white
                    // 8.25pt text, "Welcome" gets GrayText, and KPI or "KeepForeColor" labels are
                    // left untouched. Every other label gets labelColor and the body font.
                    if (string.Equals(lbl.Tag as string, "AppBarTitle", StringComparison.OrdinalIgnoreCase))
                    {
                        lbl.ForeColor = string.IsNullOrWhiteSpace(t.TitleBarFontColor) ? Color.White : FromHex(t.TitleBarFontColor);
                        lbl.BackColor = Color.Transparent;
                        var appBarFontSize = t.TitleBarFontSize > 0 ? (float)t.TitleBarFontSize : 14f;
                        lbl.Font = SafeFont(ResolveFontFamily(t, t.TitleBarFontName), appBarFontSize, FontStyle.Bold);
                    }
                    else if (string.Equals(lbl.Tag as string, "AppBarShortcuts", StringComparison.OrdinalIgnoreCase))
                    {
                        // Alpha 235 of 255 over a transparent back lets a little of the title bar
                        // show through the hint text.
                        lbl.ForeColor = Color.FromArgb(235, 255, 255, 255);
                        lbl.BackColor = Color.Transparent;
                        lbl.Font = new Font("Segoe UI", 8.25f, FontStyle.Regular, GraphicsUnit.Point);
                    }
                    else if (string.Equals(lbl.Tag as string, "Welcome", StringComparison.OrdinalIgnoreCase))
                    {
                        lbl.ForeColor = SystemColors.GrayText;
                        lbl.Font = bodyFont;
                    }
                    else if (string.Equals(lbl.Tag as string, "DashboardKpiTitle", StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(lbl.Tag as string, "DashboardKpiValue", StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(lbl.Tag as string, "DashboardKpiSub", StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(lbl.Tag as string, "KeepForeColor", StringComparison.OrdinalIgnoreCase))
                    {
                        // Dashboard KPI styling is set by the dashboard code; skip here
                    }
                    else
                    {
                        lbl.ForeColor = labelColor;
                        lbl.Font = bodyFont;
                    }

                    break;
                case TextBox tb:
                    // Every TextBox first gets the input colours and body font. A "SearchTextBox"
                    // tag then overrides them with its own values below.
                    tb.BackColor = inputBack;
                    tb.ForeColor = inputFore;
                    tb.Font = bodyFont;
                    if (string.Equals(tb.Tag as string, "SearchTextBox", StringComparison.OrdinalIgnoreCase))
                    {
                        // Search colours, font family and size each fall back independently to the
                        // input colours and body font.
                        var searchBack = string.IsNullOrWhiteSpace(t.SearchTextBoxBackColor)
                            ? inputBack
                            : FromHex(t.SearchTextBoxBackColor.Trim());
                        var searchFore = string.IsNullOrWhiteSpace(t.SearchTextBoxForeColor)
                            ? inputFore
                            : FromHex(t.SearchTextBoxForeColor.Trim());
                        tb.BackColor = searchBack;
                        tb.ForeColor = searchFore;
                        var searchFontSize = t.SearchTextBoxFontSize > 0 ? (float)t.SearchTextBoxFontSize : bodyFont.Size;
                        tb.Font = SafeFont(ResolveFontFamily(t, t.SearchTextBoxFontName), searchFontSize, FontStyle.Regular);
                        // Height is floored at 24: a theme height of 0 gives 24 and 32 gives 32.
                        // Multiline is switched on because a single-line TextBox sizes its height
                        // from its font, which would override this Height.
                        var searchHeight = Math.Max(24, t.SearchTextBoxHeight);
                        tb.Multiline = true;
                        tb.Height = searchHeight;
                    }
                    break;
                case ComboBox cb:
                    cb.BackColor = inputBack;
                    cb.ForeColor = inputFore;
                    cb.Font = bodyFont;
                    // Standard flat style is forced so the back and fore colours set above are
                    // drawn on the combo.
                    cb.FlatStyle = FlatStyle.Standard;
                    break;
                case Button btn:
                    // Buttons tagged with a TabPage object, or with "BillingShortcut", keep
                    // whatever styling their own code gave them. The break still lets the
                    // recursion step run.
                    if (btn.Tag is TabPage ||
                        string.Equals(btn.Tag as string, "BillingShortcut", StringComparison.OrdinalIgnoreCase))
                    {
                        break;
                    }

                    // Date picker buttons get a thin border and the input colours, with hover and
                    // press shifted by 4%. Their Text is set to empty on every theming pass, and
                    // they keep a minimum of 30x28.
                    if (string.Equals(btn.Tag as string, "DatePickerButton", StringComparison.OrdinalIgnoreCase))
                    {
                        btn.UseVisualStyleBackColor = false;
                        btn.FlatStyle = FlatStyle.Flat;
                        btn.FlatAppearance.BorderSize = 1;
                        btn.FlatAppearance.BorderColor = Color.FromArgb(180, 195, 210);
                        btn.BackColor = inputBack;
                        btn.ForeColor = inputFore;
                        btn.FlatAppearance.MouseOverBackColor = ControlPaint.Light(inputBack, 0.04f);
                        btn.FlatAppearance.MouseDownBackColor = ControlPaint.Dark(inputBack, 0.04f);
                        btn.Cursor = Cursors.Hand;
                        btn.AutoSize = false;
                        btn.Text = "";
                        btn.MinimumSize = new Size(30, 28);
                    }
                    else if (string.Equals(btn.Tag as string, "PagerButton", StringComparison.OrdinalIgnoreCase))
                    {
                        btn.UseVisualStyleBackColor = false;
                        btn.FlatStyle = FlatStyle.Flat;
                        btn.FlatAppearance.BorderSize = 0;
                        var payBack = string.IsNullOrWhiteSpace(t.PaginationButtonBackColor)
                            ? primaryBtn
                            : FromHex(t.PaginationButtonBackColor);
                        btn.BackColor = payBack;
                        btn.ForeColor = string.IsNullOrWhiteSpace(t.PaginationButtonForeColor)
                            ? primaryBtnFore
                            : FromHex(t.PaginationButtonForeColor);
                        var payFont = t.PaginationButtonFontSize > 0 ? (float)t.PaginationButtonFontSize : 9f;
                        btn.Font = SafeFont(ResolveFontFamily(t, t.PaginationButtonFontName),
                            payFont, FontStyle.Bold);
                        btn.AutoSize = false;
                        var payW = Math.Max(72, t.PaginationButtonWidth);
                        var payH = Math.Max(22, t.PaginationButtonHeight);
                        btn.Height = payH;
                        btn.MinimumSize = new Size(payW, payH);
                        btn.Padding = new Padding(6, 2, 6, 2);
                        // Hover keeps the same colour, so only a press changes the look (4%
                        // darker).
                        btn.FlatAppearance.MouseOverBackColor = payBack;
                        btn.FlatAppearance.MouseDownBackColor = ControlPaint.Dark(payBack, 0.04f);
                        btn.Cursor = Cursors.Hand;
                        ApplyButtonSizing(btn, payH, payW);
                        // Registers the pager's gradient state. For PagerButton instances this
                        // sets UseGradientPaint instead of subscribing the shared Paint handler.
                        WireButtonGradient(btn, t, ButtonGradientKind.Pagination, payBack, btn.ForeColor);
                    }
                    else if (string.Equals(btn.Tag as string, "PlainToolButton", StringComparison.OrdinalIgnoreCase))
                    {
                        btn.UseVisualStyleBackColor = false;
                        btn.FlatStyle = FlatStyle.Flat;
                        btn.FlatAppearance.BorderSize = 1;
                        btn.FlatAppearance.BorderColor = Color.FromArgb(160, 175, 192);
                        btn.BackColor = Color.FromArgb(225, 232, 242);
                        btn.ForeColor = Color.FromArgb(22, 42, 68);
                        btn.Font = new Font(buttonFont.FontFamily, 9.25f, FontStyle.Regular);
                        btn.Cursor = Cursors.Hand;
                        btn.TextAlign = ContentAlignment.MiddleLeft;
                    }
                    else if (string.Equals(btn.Tag as string, "IconSaveButton", StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(btn.Tag as string, "IconCancelButton", StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(btn.Tag as string, "IconActionButton", StringComparison.OrdinalIgnoreCase))
                    {
                        btn.UseVisualStyleBackColor = false;
                        btn.FlatStyle = FlatStyle.Flat;
                        btn.Cursor = Cursors.Hand;
                        btn.AutoSize = false;
                        btn.MinimumSize = Size.Empty;
                        btn.MaximumSize = new Size(56, 48);
                        btn.Padding = new Padding(0);
                        btn.Margin = new Padding(6, 2, 6, 2);
                    }
                    else if (string.Equals(btn.Tag as string, "KeepTextDialogButton", StringComparison.OrdinalIgnoreCase))
                    {
                        btn.UseVisualStyleBackColor = false;
                        btn.FlatStyle = FlatStyle.Flat;
                        btn.Cursor = Cursors.Hand;
                        btn.AutoSize = false;
                        var isPrimary = string.Equals(btn.Text, "Save", StringComparison.OrdinalIgnoreCase) ||
                                        string.Equals(btn.Text, "OK", StringComparison.OrdinalIgnoreCase);
                        if (isPrimary)
                        {
                            btn.BackColor = primaryBtn;
                            btn.ForeColor = primaryBtnFore;
                            btn.FlatAppearance.BorderSize = 0;
                            btn.FlatAppearance.MouseOverBackColor = ControlPaint.Light(primaryBtn, 0.08f);
                            btn.FlatAppearance.MouseDownBackColor = ControlPaint.Dark(primaryBtn, 0.06f);
                        }
                        else
                        {
                            btn.BackColor = Color.FromArgb(236, 241, 247);
                            btn.ForeColor = Color.FromArgb(32, 48, 72);
                            btn.FlatAppearance.BorderSize = 1;
                            btn.FlatAppearance.BorderColor = Color.FromArgb(170, 184, 202);
                            btn.FlatAppearance.MouseOverBackColor = Color.FromArgb(226, 233, 242);
                            btn.FlatAppearance.MouseDownBackColor = Color.FromArgb(210, 220, 232);
                        }

                        btn.Font = buttonFont;
                        btn.TextAlign = ContentAlignment.MiddleCenter;
                        // Height is at least 34. Width targets the theme width, or 100 when unset,
                        // held between 100 and 120: a theme width of 150 gives 120, 80 gives 100,
                        // and 0 gives 100.
                        ApplyButtonSizing(btn, Math.Max(34, buttonHeight), Math.Max(100, Math.Min(120, buttonWidth > 0 ? buttonWidth : 100)));
                        // ApplyButtonSizing can widen the button for long text, for example a
                        // 140px caption plus padding and 14. When a MaximumSize width is set, the
                        // width and the minimum width are pulled back down to it so the minimum
                        // never exceeds the maximum.
                        if (btn.MaximumSize.Width > 0 && btn.Width > btn.MaximumSize.Width)
                            btn.Width = btn.MaximumSize.Width;
                        if (btn.MaximumSize.Width > 0 && btn.MinimumSize.Width > btn.MaximumSize.Width)
                            btn.MinimumSize = new Size(btn.MaximumSize.Width, btn.MinimumSize.Height);
                    }
                    else if (string.Equals(btn.Tag as string, "CompactActionButton", StringComparison.OrdinalIgnoreCase))
                    {
                        btn.UseVisualStyleBackColor = false;
                        btn.FlatStyle = FlatStyle.Flat;
                        btn.FlatAppearance.BorderSize = 0;
                        // && binds tighter than ||, so the last clause reads as (Parent != null &&
                        // BackColor equals Parent.BackColor).
                        var themedBack = CompactThemedBackButtons.TryGetValue(btn, out _) ||
                            System.ComponentModel.TypeDescriptor.GetProperties(btn)["BackColor"]?.ShouldSerializeValue(btn) != true ||
                            // Mono only compares BackColor with the default colour, so a colour
                            // inherited from the parent also counts as none set.
                            btn.Parent != null && btn.BackColor == btn.Parent.BackColor;
                        if (themedBack)
                        {
                            btn.BackColor = primaryBtn;
                            // Recording the button matters because after this assignment BackColor
                            // counts as explicitly set. Without the record, the next re-theme
                            // would treat the theme's own colour as a custom one and keep it.
                            if (!CompactThemedBackButtons.TryGetValue(btn, out _))
                                CompactThemedBackButtons.Add(btn, null);
                        }
                        btn.ForeColor = primaryBtnFore;
                        btn.FlatAppearance.MouseOverBackColor = ControlPaint.Light(btn.BackColor, 0.06f);
                        btn.FlatAppearance.MouseDownBackColor = ControlPaint.Dark(btn.BackColor, 0.06f);
                        btn.Font = buttonFont;
                        btn.Cursor = Cursors.Hand;
                        btn.MinimumSize = Size.Empty;
                        btn.MaximumSize = Size.Empty;
                        btn.AutoSize = false;
                        btn.Margin = new Padding(4, 2, 4, 2);
                        btn.Padding = new Padding(0);
                        WireButtonGradient(btn, t, ButtonGradientKind.Standard, btn.BackColor, primaryBtnFore);
                    }
                    else
                    {
                        btn.UseVisualStyleBackColor = false;
                        btn.FlatStyle = FlatStyle.Flat;
                        btn.FlatAppearance.BorderSize = 1;
                        var isPrimary = string.Equals(btn.Tag as string, "Primary", StringComparison.OrdinalIgnoreCase);
                        btn.BackColor = isPrimary ? primaryActionBtn : primaryBtn;
                        btn.ForeColor = primaryBtnFore;
                        btn.FlatAppearance.BorderColor = ControlPaint.Dark(btn.BackColor, 0.18f);
                        btn.FlatAppearance.MouseOverBackColor = ControlPaint.Light(btn.BackColor, 0.06f);
                        btn.FlatAppearance.MouseDownBackColor = ControlPaint.Dark(btn.BackColor, 0.06f);
                        btn.Font = buttonFont;
                        btn.Cursor = Cursors.Hand;
                        btn.Margin = new Padding(4, 2, 4, 2);
                        btn.Padding = new Padding(10, 3, 10, 3);
                        ApplyButtonSizing(btn, buttonHeight, buttonWidth);
                        WireButtonGradient(btn, t, isPrimary ? ButtonGradientKind.Primary : ButtonGradientKind.Standard,
                            btn.BackColor, primaryBtnFore);
                    }

                    break;
                case DataGridView dgv:
                    // Grids lose their border and get themed header and cell styles.
                    // EnableHeadersVisualStyles must be false, or the header cell colours below
                    // are ignored in favour of the system look.
                    dgv.BackgroundColor = formBack;
                    dgv.BorderStyle = BorderStyle.None;
                    dgv.GridColor = gridLine;
                    dgv.CellBorderStyle = DataGridViewCellBorderStyle.Single;
                    dgv.ScrollBars = ScrollBars.Both;
                    dgv.EnableHeadersVisualStyles = false;
                    dgv.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
                    dgv.RowHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
                    dgv.ColumnHeadersHeight = 32;
                    // Keeps any taller row height already configured and only lifts rows below 22
                    // pixels.
                    dgv.RowTemplate.Height = Math.Max(22, dgv.RowTemplate.Height);
                    dgv.ColumnHeadersDefaultCellStyle.BackColor = gridHeaderBack;
                    dgv.ColumnHeadersDefaultCellStyle.ForeColor = gridHeaderFore;
                    dgv.ColumnHeadersDefaultCellStyle.Font = gridHeaderFont;
                    // Header selection colours equal the normal ones, so selecting a column does
                    // not recolour its header.
                    dgv.ColumnHeadersDefaultCellStyle.SelectionBackColor = gridHeaderBack;
                    dgv.ColumnHeadersDefaultCellStyle.SelectionForeColor = gridHeaderFore;

                    dgv.DefaultCellStyle.Font = gridRowFont;
                    dgv.DefaultCellStyle.ForeColor = gridRowFore;
                    dgv.DefaultCellStyle.BackColor = gridDefaultRowBack;
                    dgv.DefaultCellStyle.SelectionBackColor = gridSelRowBack;
                    dgv.DefaultCellStyle.SelectionForeColor = gridSelRowFore;
                    // With the alternating gradient on, the style colour is white and
                    // OnDgvCellPainting paints the gradient over odd, unselected rows. Otherwise
                    // alternating rows use the solid GridAlternatingRowBack.
                    dgv.AlternatingRowsDefaultCellStyle.BackColor = t.UseGridAlternatingRowGradient ? Color.White : gridAlt;
                    dgv.AlternatingRowsDefaultCellStyle.ForeColor = gridRowFore;
                    dgv.AlternatingRowsDefaultCellStyle.SelectionBackColor = gridSelRowBack;
                    dgv.AlternatingRowsDefaultCellStyle.SelectionForeColor = gridSelRowFore;
                    // Each helper below guards with its own weak table. Calling them on every
                    // re-theme refreshes state or rebalances columns but does not subscribe
                    // handlers twice.
                    EnsureDgvGradientPainting(dgv, t);
                    EnsureResponsiveGridColumns(dgv);
                    EnsureGlobalNumberFormatting(dgv);
                    EnsureGridSerialColumn(dgv);
                    EnsureGridDataErrorHandling(dgv);
                    break;
                case NumericUpDown nud:
                    nud.BackColor = inputBack;
                    nud.ForeColor = inputFore;
                    nud.Font = bodyFont;
                    break;
                case DateTimePicker dtp:
                    // The calendar drop-down reuses the input colours for its body and the grid
                    // header colours for its title strip.
                    dtp.CalendarForeColor = inputFore;
                    dtp.CalendarMonthBackground = inputBack;
                    dtp.CalendarTitleBackColor = gridHeaderBack;
                    dtp.CalendarTitleForeColor = gridHeaderFore;
                    dtp.Font = bodyFont;
                    break;
                case PasteableDateField tbx:
                    tbx.Font = bodyFont;
                    // Unlike TextBox, this field takes the form background rather than the input
                    // back colour.
                    tbx.BackColor = formBack;
                    break;
                case CheckBox chk:
                    chk.ForeColor = labelColor;
                    chk.Font = bodyFont;
                    chk.BackColor = formBack;
                    break;
                case RadioButton rb:
                    rb.ForeColor = labelColor;
                    rb.Font = bodyFont;
                    rb.BackColor = formBack;
                    break;
                case GroupBox gb:
                    gb.ForeColor = labelColor;
                    gb.Font = bodyFont;
                    gb.BackColor = formBack;
                    break;
                case TabControl tc:
                    tc.Font = bodyFont;
                    tc.BackColor = formBack;
                    break;
                case ListBox lb:
                    lb.BackColor = inputBack;
                    lb.ForeColor = inputFore;
                    lb.Font = bodyFont;
                    break;
            }

            // Children are visited after their container has been styled. This runs for every
            // matched type, and for controls no case handles.
            if (c.HasChildren)
                ApplyRecursive(c, t, formBack, formFore, menuBack, menuFore, menuBorder,
                    primaryBtn, primaryBtnFore, labelColor, inputBack, inputFore, bodyFont, buttonFont,
                    menuBarFont, menuDropFont, buttonHeight, buttonWidth);
        }
    }

    /// <summary>
    /// Status bar colours fall back to the menu bar colours, and its font to the body size. Only
    /// top-level items get the fore colour and font directly; the renderer below forces the text
    /// colour at paint time. A gradient renderer or a solid renderer replaces the previous one on
    /// each call.
    /// </summary>
    private static void ApplyStatusStrip(StatusStrip ss, AppTheme t, Font bodyFont, Color menuBack, Color menuFore)
    {
        var statusBack = string.IsNullOrWhiteSpace(t.StatusBarBackColor)
            ? menuBack
            : FromHex(t.StatusBarBackColor.Trim());
        var statusFore = string.IsNullOrWhiteSpace(t.StatusBarForeColor)
            ? menuFore
            : FromHex(t.StatusBarForeColor.Trim());
        var statusFont = t.StatusBarFontSize > 0 ? (float)t.StatusBarFontSize : bodyFont.Size;
        var statusBarFont = SafeFont(ResolveFontFamily(t, t.StatusBarFontName), statusFont, FontStyle.Regular);

        ss.Font = statusBarFont;
        ss.RenderMode = ToolStripRenderMode.Professional;
        foreach (ToolStripItem item in ss.Items)
        {
            item.ForeColor = statusFore;
            item.Font = statusBarFont;
        }

        if (t.UseStatusBarGradient)
        {
            // With no explicit status colour, the menu-derived colour is converted back to an HTML
            // string so it can act as the fallback for both gradient endpoints.
            var baseHex = string.IsNullOrWhiteSpace(t.StatusBarBackColor)
                ? ColorTranslator.ToHtml(statusBack)
                : t.StatusBarBackColor.Trim();
            var g1 = FromHex(HexOrFallback(t.StatusBarGradientFrom, baseHex));
            var g2 = FromHex(HexOrFallback(t.StatusBarGradientTo, baseHex));
            ss.Renderer = new StatusStripGradientRenderer(g1, g2, statusFore);
            // BackColor is set to the gradient's start colour alongside the renderer.
            ss.BackColor = g1;
            ss.ForeColor = statusFore;
            return;
        }

        ss.Renderer = new StatusStripSolidRenderer(statusBack, statusFore);
        ss.BackColor = statusBack;
        ss.ForeColor = statusFore;
    }

    /// <summary>
    /// Fills a StatusStrip's background with one colour and forces every non-separator item's text
    /// to the themed colour. Other strip types, or zero-width bounds, are left to the professional
    /// renderer.
    /// </summary>
    private sealed class StatusStripSolidRenderer : ToolStripProfessionalRenderer
    {
        private readonly Color _back;
        private readonly Color _fore;

        public StatusStripSolidRenderer(Color back, Color fore) : base(new ProfessionalColorTable())
        {
            _back = back;
            _fore = fore;
        }

        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            if (e.ToolStrip is StatusStrip && e.AffectedBounds.Width > 0)
            {
                using var solid = new SolidBrush(_back);
                e.Graphics.FillRectangle(solid, e.AffectedBounds);
            }
            else
            {
                base.OnRenderToolStripBackground(e);
            }
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            if (e.Item is not ToolStripSeparator)
                e.TextColor = _fore;
            base.OnRenderItemText(e);
        }
    }

    /// <summary>
    /// Like the solid renderer, but the StatusStrip background is a horizontal gradient running
    /// from _c1 at the left to _c2 at the right.
    /// </summary>
    private sealed class StatusStripGradientRenderer : ToolStripProfessionalRenderer
    {
        private readonly Color _c1;
        private readonly Color _c2;
        private readonly Color _fore;

        public StatusStripGradientRenderer(Color c1, Color c2, Color fore) : base(new ProfessionalColorTable())
        {
            _c1 = c1;
            _c2 = c2;
            _fore = fore;
        }

        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            if (e.ToolStrip is StatusStrip && e.AffectedBounds.Width > 0)
            {
                using var brush = new LinearGradientBrush(e.AffectedBounds, _c1, _c2, LinearGradientMode.Horizontal);
                e.Graphics.FillRectangle(brush, e.AffectedBounds);
            }
            else
            {
                base.OnRenderToolStripBackground(e);
            }
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            if (e.Item is not ToolStripSeparator)
                e.TextColor = _fore;
            base.OnRenderItemText(e);
        }
    }

    /// <summary>
    /// Makes a button tall and wide enough for its text and the theme. Height is the largest of its
    /// current height, its minimum height and the theme height. Minimum width is the measured
    /// single-line text plus horizontal padding plus 14, raised to the theme width. For example,
    /// 60px of text with padding 10+10 gives 94; a theme width of 100 gives 100, so a 75px-wide
    /// button grows to 100. AutoSize buttons get only the MinimumSize, and others are also widened
    /// if needed.
    /// </summary>
    private static void ApplyButtonSizing(Button b, int themeButtonHeight, int themeButtonWidth)
    {
        var h = Math.Max(Math.Max(b.Height, b.MinimumSize.Height), themeButtonHeight);
        // If every height input is zero, the button's height is left alone.
        if (h > 0)
            b.Height = h;

        // Blank captions are measured as one space so the width still gets a measurable base.
        var text = string.IsNullOrWhiteSpace(b.Text) ? " " : b.Text;
        var measured = TextRenderer.MeasureText(
            text,
            b.Font,
            new Size(int.MaxValue, h),
            TextFormatFlags.NoPadding | TextFormatFlags.SingleLine);
        var minWidth = measured.Width + b.Padding.Horizontal + 14;
        if (themeButtonWidth > 0)
            minWidth = Math.Max(minWidth, themeButtonWidth);

        if (b.AutoSize)
            b.MinimumSize = new Size(minWidth, h);
        else
        {
            if (b.Width < minWidth)
                b.Width = minWidth;
            b.MinimumSize = new Size(minWidth, h);
        }
    }

    /// <summary>
    /// Tells WireButtonGradient which set of theme gradient settings to read: ordinary buttons,
    /// primary buttons or pager buttons.
    /// </summary>
    private enum ButtonGradientKind
    {
        Standard,
        Primary,
        Pagination
    }

    /// <summary>
    /// Weak tables used as "already hooked" sets, with null values. They do not keep controls
    /// alive, so entries disappear along with disposed, unreferenced grids and buttons.
    /// </summary>
    private static readonly ConditionalWeakTable<DataGridView, object?> ResponsiveGridHooks = new();
    private static readonly ConditionalWeakTable<DataGridView, object?> NumberFormatHooks = new();
    /// <summary>
    /// Compact buttons whose back colour the theme has taken over; see the CompactActionButton
    /// branch.
    /// </summary>
    private static readonly ConditionalWeakTable<Button, object?> CompactThemedBackButtons = new();

    /// <summary>
    /// Mutable per-button gradient settings. WireButtonGradient rewrites them on every theming
    /// pass, and the paint methods read them at draw time.
    /// </summary>
    private sealed class ButtonGradientPaintState
    {
        public bool UseGradient;
        public Color C1;
        public Color C2;
        public Color Fore;
        public Color BorderDark;
        public bool EnabledChangedWired;
    }

    private static readonly ConditionalWeakTable<Button, ButtonGradientPaintState> ButtonGradientHooks = new();

    /// <summary>
    /// Attaches gradient painting to a button once and refreshes its colours on every call. The
    /// GetValue factory runs only on a button's first visit, so the Paint handler is subscribed
    /// once; PagerButton is left out of that and gets UseGradientPaint instead. Gradient endpoints
    /// fall back to the matching solid theme colour, and the border colour is solidBack darkened by
    /// 18%.
    /// </summary>
    private static void WireButtonGradient(Button b, AppTheme t, ButtonGradientKind kind, Color solidBack, Color solidFore)
    {
        var state = ButtonGradientHooks.GetValue(b, _ =>
        {
            if (b is not PagerButton)
                b.Paint += OnButtonGradientPaint;
            return new ButtonGradientPaintState();
        });

        switch (kind)
        {
            // The primary gradient falls back to the PrimaryButtonColor string rather than
            // solidBack. The pagination case lets PaginationButtonForeColor override the text
            // colour.
            case ButtonGradientKind.Primary:
                state.UseGradient = t.UsePrimaryButtonGradient;
                state.C1 = FromHex(HexOrFallback(t.PrimaryButtonGradientFrom, t.PrimaryButtonColor));
                state.C2 = FromHex(HexOrFallback(t.PrimaryButtonGradientTo, t.PrimaryButtonColor));
                state.Fore = solidFore;
                break;
            case ButtonGradientKind.Pagination:
                state.UseGradient = t.UsePaginationButtonGradient;
                state.C1 = FromHex(HexOrFallback(t.PaginationButtonGradientFrom, t.PaginationButtonBackColor));
                state.C2 = FromHex(HexOrFallback(t.PaginationButtonGradientTo, t.PaginationButtonBackColor));
                state.Fore = string.IsNullOrWhiteSpace(t.PaginationButtonForeColor) ? solidFore : FromHex(t.PaginationButtonForeColor);
                break;
            default:
                state.UseGradient = t.UseButtonGradient;
                state.C1 = FromHex(HexOrFallback(t.ButtonGradientFrom, t.ButtonColor));
                state.C2 = FromHex(HexOrFallback(t.ButtonGradientTo, t.ButtonColor));
                state.Fore = solidFore;
                break;
        }

        state.BorderDark = ControlPaint.Dark(solidBack, 0.18f);
        if (b is PagerButton pagerGradientHost)
        {
            // Gradient painting on a pager is switched on only for the Pagination kind with its
            // gradient enabled. Any other kind turns it off.
            pagerGradientHost.UseGradientPaint = kind == ButtonGradientKind.Pagination && state.UseGradient;
        }

        // The flag keeps EnabledChanged from gaining another handler on each re-theme. The handler
        // repaints so the disabled colours show as soon as the state flips.
        if (!state.EnabledChangedWired)
        {
            state.EnabledChangedWired = true;
            b.EnabledChanged += (_, _) => b.Invalidate();
        }

        // Repaints at once so the colours just stored show without waiting for another
        // invalidation.
        b.Invalidate();
    }

    /// <summary>
    /// Draws the gradient face of a pager button from its stored state, in the same way as
    /// OnButtonGradientPaint. It does nothing when no state is stored or the gradient is off.
    /// </summary>
    internal static void PaintPagerButton(PagerButton b, PaintEventArgs e)
    {
        if (!ButtonGradientHooks.TryGetValue(b, out var state) || !state.UseGradient) return;
        var rect = b.ClientRectangle;
        if (rect.Width <= 0 || rect.Height <= 0) return;
        var c1 = b.Enabled ? state.C1 : ControlPaint.Light(state.C1, 0.35f);
        var c2 = b.Enabled ? state.C2 : ControlPaint.Light(state.C2, 0.35f);
        var fore = b.Enabled ? state.Fore : SystemColors.GrayText;
        using (var brush = new LinearGradientBrush(rect, c1, c2, LinearGradientMode.Horizontal))
            e.Graphics.FillRectangle(brush, rect);
        TextRenderer.DrawText(e.Graphics, b.Text, b.Font, rect, fore,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
        if (b.FlatStyle == FlatStyle.Flat && b.FlatAppearance.BorderSize > 0)
            ControlPaint.DrawBorder(e.Graphics, rect, state.BorderDark, ButtonBorderStyle.Solid);
    }

    /// <summary>
    /// Paint handler for gradient buttons. It runs after the button's own painting and covers the
    /// whole client area with a horizontal gradient, then draws the text centred on one line,
    /// ellipsised when too long. Disabled buttons lighten both endpoints by 35% and use GrayText. A
    /// 1px border in BorderDark is drawn only for flat buttons with a non-zero border size.
    /// </summary>
    private static void OnButtonGradientPaint(object? sender, PaintEventArgs e)
    {
        if (sender is not Button b) return;
        if (!ButtonGradientHooks.TryGetValue(b, out var state) || !state.UseGradient) return;
        var rect = b.ClientRectangle;
        // An empty client area is skipped, which keeps a zero-size rectangle away from the
        // gradient brush.
        if (rect.Width <= 0 || rect.Height <= 0) return;
        var c1 = b.Enabled ? state.C1 : ControlPaint.Light(state.C1, 0.35f);
        var c2 = b.Enabled ? state.C2 : ControlPaint.Light(state.C2, 0.35f);
        var fore = b.Enabled ? state.Fore : SystemColors.GrayText;
        using (var brush = new LinearGradientBrush(rect, c1, c2, LinearGradientMode.Horizontal))
            e.Graphics.FillRectangle(brush, rect);
        TextRenderer.DrawText(e.Graphics, b.Text, b.Font, rect, fore,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
        if (b.FlatStyle == FlatStyle.Flat && b.FlatAppearance.BorderSize > 0)
            ControlPaint.DrawBorder(e.Graphics, rect, state.BorderDark, ButtonBorderStyle.Solid);
    }

    /// <summary>
    /// Per-grid header and alternating-row gradient colours, refreshed by EnsureDgvGradientPainting
    /// and read by OnDgvCellPainting.
    /// </summary>
    private sealed class DgvCellGradientState
    {
        public bool HeaderGradient;
        public Color Header1, Header2;
        public bool AltRowGradient;
        public Color Alt1, Alt2;
    }

    private static readonly ConditionalWeakTable<DataGridView, DgvCellGradientState> DgvGradientHooks = new();
    private static readonly ConditionalWeakTable<DataGridView, object?> SerialColumnHooks = new();
    private static readonly ConditionalWeakTable<DataGridView, object?> DataErrorHooks = new();

    /// <summary>
    /// Subscribes CellPainting once per grid through the GetValue factory, then overwrites the
    /// stored gradient settings from the current theme. Each endpoint falls back to the solid
    /// header or alternating-row colour.
    /// </summary>
    private static void EnsureDgvGradientPainting(DataGridView dgv, AppTheme t)
    {
        var state = DgvGradientHooks.GetValue(dgv, _ =>
        {
            dgv.CellPainting += OnDgvCellPainting;
            return new DgvCellGradientState();
        });

        state.HeaderGradient = t.UseGridHeaderGradient;
        state.Header1 = FromHex(HexOrFallback(t.GridHeaderGradientFrom, t.GridHeaderBack));
        state.Header2 = FromHex(HexOrFallback(t.GridHeaderGradientTo, t.GridHeaderBack));
        state.AltRowGradient = t.UseGridAlternatingRowGradient;
        state.Alt1 = FromHex(HexOrFallback(t.GridAlternatingRowGradientFrom, t.GridAlternatingRowBack));
        state.Alt2 = FromHex(HexOrFallback(t.GridAlternatingRowGradientTo, t.GridAlternatingRowBack));
    }

    /// <summary>
    /// Custom-paints column header cells, and odd data rows that are not selected, whenever the
    /// corresponding gradient is on. It marks the event Handled, paints the normal background,
    /// covers the cell bounds with a horizontal gradient, then paints the border and content on
    /// top. All other cells fall through to default painting.
    /// </summary>
    private static void OnDgvCellPainting(object? sender, DataGridViewCellPaintingEventArgs e)
    {
        if (sender is not DataGridView dgv) return;
        if (!DgvGradientHooks.TryGetValue(dgv, out var state)) return;

        // RowIndex -1 with ColumnIndex of 0 or more picks column headers only. The top-left corner
        // and the row headers keep default painting.
        if (e.RowIndex == -1 && e.ColumnIndex >= 0 && state.HeaderGradient)
        {
            if (e.Graphics is not { } graphics) return;
            e.Handled = true;
            e.PaintBackground(e.ClipBounds, true);
            using var headerBrush = new LinearGradientBrush(e.CellBounds, state.Header1, state.Header2, LinearGradientMode.Horizontal);
            graphics.FillRectangle(headerBrush, e.CellBounds);
            e.Paint(e.ClipBounds, DataGridViewPaintParts.Border | DataGridViewPaintParts.ContentForeground);
            return;
        }

        if (e.RowIndex < 0 || e.ColumnIndex < 0 || !state.AltRowGradient) return;
        var column = dgv.Columns[e.ColumnIndex];
        // Checkbox and button cells keep default painting so their glyphs are drawn normally.
        if (column is DataGridViewCheckBoxColumn || column is DataGridViewButtonColumn) return;
        // Only odd rows get the gradient, matching the rows that AlternatingRowsDefaultCellStyle
        // styles: row 3 is painted, row 4 is not. Selected rows are skipped so the selection
        // colour still shows.
        if (e.RowIndex % 2 != 1) return;
        if (e.RowIndex >= dgv.Rows.Count) return;
        if (dgv.Rows[e.RowIndex].Selected) return;
        if (e.Graphics is not { } g) return;

        e.Handled = true;
        e.PaintBackground(e.ClipBounds, true);
        using var altBrush = new LinearGradientBrush(e.CellBounds, state.Alt1, state.Alt2, LinearGradientMode.Horizontal);
        g.FillRectangle(altBrush, e.CellBounds);
        // Unlike the header path, Focus is painted too, so the focused cell's marker still appears
        // over the gradient.
        e.Paint(e.ClipBounds, DataGridViewPaintParts.Border | DataGridViewPaintParts.ContentForeground | DataGridViewPaintParts.Focus);
    }

    /// <summary>
    /// Colour table behind AppMenuRenderer. UseSystemColors is false so these overrides win over
    /// the system palette. With the menu gradient off, both strip endpoints equal menuBack and the
    /// bar paints flat. The drop-down background and all three image-margin stops share ddBack, so
    /// the icon margin does not stand out.
    /// </summary>
    private sealed class AppMenuColorTable : ProfessionalColorTable
    {
        private readonly Color _menuBorder;
        private readonly Color _ddBack;
        private readonly Color _ddHoverBack;
        private readonly Color _menuStripBegin;
        private readonly Color _menuStripEnd;

        public AppMenuColorTable(
            Color menuBack,
            Color menuBorder,
            Color ddBack,
            Color ddHoverBack,
            bool menuBarGradient,
            Color menuGrad1,
            Color menuGrad2)
        {
            UseSystemColors = false;
            _menuBorder = menuBorder;
            _ddBack = ddBack;
            _ddHoverBack = ddHoverBack;
            _menuStripBegin = menuBarGradient ? menuGrad1 : menuBack;
            _menuStripEnd = menuBarGradient ? menuGrad2 : menuBack;
        }

        public override Color MenuStripGradientBegin => _menuStripBegin;
        public override Color MenuStripGradientEnd => _menuStripEnd;

        public override Color StatusStripGradientBegin => _menuStripBegin;
        public override Color StatusStripGradientEnd => _menuStripEnd;

        public override Color ToolStripGradientBegin => _menuStripBegin;
        public override Color ToolStripGradientEnd => _menuStripEnd;

        public override Color ToolStripDropDownBackground => _ddBack;

        public override Color ImageMarginGradientBegin => _ddBack;
        public override Color ImageMarginGradientMiddle => _ddBack;
        public override Color ImageMarginGradientEnd => _ddBack;

        public override Color MenuItemSelected => _ddHoverBack;

        public override Color MenuItemBorder => _menuBorder;

        public override Color MenuItemSelectedGradientBegin => _ddHoverBack;
        public override Color MenuItemSelectedGradientEnd => _ddHoverBack;

        /// <summary>
        /// A pressed top-level item uses the menu bar's own colours, so an open menu's header
        /// blends with the bar.
        /// </summary>
        public override Color MenuItemPressedGradientBegin => _menuStripBegin;
        public override Color MenuItemPressedGradientMiddle => _menuStripBegin;
        public override Color MenuItemPressedGradientEnd => _menuStripEnd;

        public override Color ToolStripBorder => _menuBorder;

        public override Color SeparatorDark => _menuBorder;
        public override Color SeparatorLight => _menuBorder;
    }

    /// <summary>
    /// Renderer for the main menu. It optionally paints drop-downs with a horizontal gradient,
    /// paints top-level items solid when pressed or hovered, and picks text colours by whether the
    /// item sits on the bar or in a drop-down and whether it is selected.
    /// </summary>
    private sealed class AppMenuRenderer : ToolStripProfessionalRenderer
    {
        private readonly Color _menuBack;
        private readonly Color _mainTopHoverBack;
        private readonly Color _mainFore;
        private readonly Color _mainHoverFore;
        private readonly Color _ddFore;
        private readonly Color _ddHoverFore;
        private readonly bool _useDropDownGradient;
        private readonly Color _ddGrad1;
        private readonly Color _ddGrad2;

        public AppMenuRenderer(
            Color menuBack,
            Color menuBorder,
            Color mainTopHoverBack,
            Color dropDownBack,
            Color dropDownHoverBack,
            Color mainFore,
            Color mainHoverFore,
            Color dropFore,
            Color dropHoverFore,
            bool menuBarGradient,
            Color menuGrad1,
            Color menuGrad2,
            bool useDropDownGradient,
            Color ddGrad1,
            Color ddGrad2)
            : base(new AppMenuColorTable(menuBack, menuBorder, dropDownBack, dropDownHoverBack,
                menuBarGradient, menuGrad1, menuGrad2))
        {
            _menuBack = menuBack;
            _mainTopHoverBack = mainTopHoverBack;
            _mainFore = mainFore;
            _mainHoverFore = mainHoverFore;
            _ddFore = dropFore;
            _ddHoverFore = dropHoverFore;
            _useDropDownGradient = useDropDownGradient;
            _ddGrad1 = ddGrad1;
            _ddGrad2 = ddGrad2;
        }

        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            // The drop-down gradient needs bounds that are non-zero in both directions. Anything
            // else falls back to the colour table's painting.
            if (_useDropDownGradient && e.ToolStrip is ToolStripDropDown)
            {
                var r = e.AffectedBounds;
                if (r.Width > 0 && r.Height > 0)
                {
                    using var brush = new LinearGradientBrush(r, _ddGrad1, _ddGrad2, LinearGradientMode.Horizontal);
                    e.Graphics.FillRectangle(brush, r);
                    return;
                }
            }

            base.OnRenderToolStripBackground(e);
        }

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            if (e.Item.Owner is MenuStrip && e.Item is ToolStripMenuItem)
            {
                // An open (pressed) top-level item is painted in the plain bar colour and a
                // hovered one in the hover colour. Idle items use the colour table.
                if (e.Item.Pressed)
                {
                    using var solid = new SolidBrush(_menuBack);
                    e.Graphics.FillRectangle(solid, new Rectangle(Point.Empty, e.Item.Size));
                }
                else if (e.Item.Selected)
                {
                    using var hover = new SolidBrush(_mainTopHoverBack);
                    e.Graphics.FillRectangle(hover, new Rectangle(Point.Empty, e.Item.Size));
                }
                else
                {
                    base.OnRenderMenuItemBackground(e);
                }
            }
            else
            {
                base.OnRenderMenuItemBackground(e);
            }
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            if (e.Item is ToolStripSeparator)
            {
                base.OnRenderItemText(e);
                return;
            }

            // Owner being the MenuStrip marks a top-level item; anything hosted in a drop-down
            // gets the drop-down text colours.
            if (e.Item.Owner is MenuStrip)
                e.TextColor = e.Item.Selected ? _mainHoverFore : _mainFore;
            else
                e.TextColor = e.Item.Selected ? _ddHoverFore : _ddFore;

            base.OnRenderItemText(e);
        }
    }

    /// <summary>
    /// Sets fore colour and font down a menu item's subtree. Items owned by the MenuStrip get the
    /// bar colour and font. Items inside drop-downs, whose owner is the drop-down, get the
    /// drop-down colour and font.
    /// </summary>
    private static void StyleMenuTree(ToolStripItem item, Color menuFore, Font menuBarFont, Color dropFore, Font dropFont)
    {
        var top = item.Owner is MenuStrip;
        item.ForeColor = top ? menuFore : dropFore;
        item.Font = top ? menuBarFont : dropFont;
        if (item is ToolStripMenuItem mi && mi.HasDropDownItems)
        {
            foreach (ToolStripItem child in mi.DropDownItems)
                StyleMenuTree(child, menuFore, menuBarFont, dropFore, dropFont);
        }
    }

    /// <summary>
    /// Shows or hides the busy overlay through FormBusy. A blank message becomes "Please wait…".
    /// </summary>
    public static void ApplyLoadingOverlay(Form form, bool show, string? message = null)
    {
        if (show)
            FormBusy.Enter(form, string.IsNullOrWhiteSpace(message) ? "Please wait…" : message!, true);
        else
            FormBusy.Exit(form);
    }

    /// <summary>
    /// Themes a MenuStrip. Missing drop-down and hover colours fall back to fixed hex defaults, and
    /// gradient endpoints fall back to MenuBarColor and MenuDropDownBackColor, then to "#FFFFFF"
    /// through HexOrFallback. A new AppMenuRenderer replaces the previous one on each call, then
    /// every item subtree is restyled.
    /// </summary>
    private static void ApplyMenuStrip(
        MenuStrip ms,
        AppTheme t,
        Color menuBack,
        Color menuFore,
        Color menuBorder,
        Font menuBarFont,
        Font menuDropFont)
    {
        var ddBack = FromHex(string.IsNullOrWhiteSpace(t.MenuDropDownBackColor) ? "#FFFFFF" : t.MenuDropDownBackColor.Trim());
        var ddFore = FromHex(string.IsNullOrWhiteSpace(t.MenuDropDownForeColor) ? "#1F2E4D" : t.MenuDropDownForeColor.Trim());
        var ddHoverBack = FromHex(string.IsNullOrWhiteSpace(t.MenuDropDownHoverBackColor) ? "#C5DCED" : t.MenuDropDownHoverBackColor.Trim());
        var ddHoverFore = FromHex(string.IsNullOrWhiteSpace(t.MenuDropDownHoverForeColor) ? "#0D1B33" : t.MenuDropDownHoverForeColor.Trim());
        var mainHoverBack = FromHex(string.IsNullOrWhiteSpace(t.MainMenuHoverBackColor) ? "#2563B8" : t.MainMenuHoverBackColor.Trim());
        var mainHoverFore = FromHex(string.IsNullOrWhiteSpace(t.MainMenuHoverForeColor) ? "#FFFFFF" : t.MainMenuHoverForeColor.Trim());

        var menuG1 = FromHex(HexOrFallback(t.MenuBarGradientFrom, t.MenuBarColor));
        var menuG2 = FromHex(HexOrFallback(t.MenuBarGradientTo, t.MenuBarColor));
        var ddG1 = FromHex(HexOrFallback(t.MenuDropDownBackGradientFrom, t.MenuDropDownBackColor));
        var ddG2 = FromHex(HexOrFallback(t.MenuDropDownBackGradientTo, t.MenuDropDownBackColor));

        ms.BackColor = menuBack;
        ms.ForeColor = menuFore;
        ms.Font = menuBarFont;
        ms.RenderMode = ToolStripRenderMode.Professional;
        ms.Renderer = new AppMenuRenderer(
            menuBack,
            menuBorder,
            mainHoverBack,
            ddBack,
            ddHoverBack,
            menuFore,
            mainHoverFore,
            ddFore,
            ddHoverFore,
            t.UseMenuBarGradient,
            menuG1,
            menuG2,
            t.UseMenuDropDownBackGradient,
            ddG1,
            ddG2);
        foreach (ToolStripItem item in ms.Items)
            StyleMenuTree(item, menuFore, menuBarFont, ddFore, menuDropFont);
    }

    /// <summary>
    /// Builds the same renderer that ApplyMenuStrip installs, from the same fallbacks, but only
    /// returns it and leaves every strip untouched.
    /// </summary>
    private static ToolStripRenderer CreateMenuRenderer(
        AppTheme t,
        Color menuBack,
        Color menuBorder,
        Color menuFore,
        Font menuBarFont,
        Font menuDropFont)
    {
        var ddBack = FromHex(string.IsNullOrWhiteSpace(t.MenuDropDownBackColor) ? "#FFFFFF" : t.MenuDropDownBackColor.Trim());
        var ddFore = FromHex(string.IsNullOrWhiteSpace(t.MenuDropDownForeColor) ? "#1F2E4D" : t.MenuDropDownForeColor.Trim());
        var ddHoverBack = FromHex(string.IsNullOrWhiteSpace(t.MenuDropDownHoverBackColor) ? "#C5DCED" : t.MenuDropDownHoverBackColor.Trim());
        var ddHoverFore = FromHex(string.IsNullOrWhiteSpace(t.MenuDropDownHoverForeColor) ? "#0D1B33" : t.MenuDropDownHoverForeColor.Trim());
        var mainHoverBack = FromHex(string.IsNullOrWhiteSpace(t.MainMenuHoverBackColor) ? "#2563B8" : t.MainMenuHoverBackColor.Trim());
        var mainHoverFore = FromHex(string.IsNullOrWhiteSpace(t.MainMenuHoverForeColor) ? "#FFFFFF" : t.MainMenuHoverForeColor.Trim());

        var menuG1 = FromHex(HexOrFallback(t.MenuBarGradientFrom, t.MenuBarColor));
        var menuG2 = FromHex(HexOrFallback(t.MenuBarGradientTo, t.MenuBarColor));
        var ddG1 = FromHex(HexOrFallback(t.MenuDropDownBackGradientFrom, t.MenuDropDownBackColor));
        var ddG2 = FromHex(HexOrFallback(t.MenuDropDownBackGradientTo, t.MenuDropDownBackColor));

        return new AppMenuRenderer(
            menuBack,
            menuBorder,
            mainHoverBack,
            ddBack,
            ddHoverBack,
            menuFore,
            mainHoverFore,
            ddFore,
            ddHoverFore,
            t.UseMenuBarGradient,
            menuG1,
            menuG2,
            t.UseMenuDropDownBackGradient,
            ddG1,
            ddG2);
    }

    /// <summary>
    /// Switches grids to widths derived from each column's preferred width: fill weights when
    /// everything fits, otherwise fixed widths clamped to a min/max band. The spread is
    /// rebalanced whenever the grid is resized, reloaded or gets a new column.
    /// </summary>
    private static void EnsureResponsiveGridColumns(DataGridView dgv)
    {
        // Grids with designer-set fixed column widths are left alone.
        if (IsFixedColumnWidthGrid(dgv))
            return;

        // A grid hooked on an earlier pass is only rebalanced, since its handlers are already
        // attached.
        if (ResponsiveGridHooks.TryGetValue(dgv, out _))
        {
            RebalanceGridColumns(dgv);
            return;
        }

        // Each handler re-checks the fixed-width tag when it fires, so a grid tagged fixed later
        // on stops being rebalanced.
        ResponsiveGridHooks.Add(dgv, null);

        dgv.DataBindingComplete += (_, _) =>
        {
            if (!IsFixedColumnWidthGrid(dgv)) RebalanceGridColumns(dgv);
        };
        dgv.SizeChanged += (_, _) =>
        {
            if (!IsFixedColumnWidthGrid(dgv)) RebalanceGridColumns(dgv);
        };
        dgv.ColumnAdded += (_, _) =>
        {
            if (!IsFixedColumnWidthGrid(dgv)) RebalanceGridColumns(dgv);
        };

        RebalanceGridColumns(dgv);
    }

    /// <summary>
    /// "BillingGrid" and "FixedColumnWidths" tags, compared case-insensitively, opt a grid out of
    /// responsive widths.
    /// </summary>
    private static bool IsFixedColumnWidthGrid(DataGridView dgv) =>
        string.Equals(dgv.Tag as string, "BillingGrid", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(dgv.Tag as string, "FixedColumnWidths", StringComparison.OrdinalIgnoreCase);

    private static void EnsureGridDataErrorHandling(DataGridView dgv)
    {
        // One DataError handler per grid. A re-theme does not add another.
        if (DataErrorHooks.TryGetValue(dgv, out _))
            return;

        DataErrorHooks.Add(dgv, null);
        dgv.DataError += (_, e) =>
        {
            // Some reflected entity properties are not directly convertible to DataGridView cell types.
            // Show that value as empty instead of killing the branch UI.
            e.ThrowException = false;
        };
    }

    /// <summary>
    /// Adds a serial-number column and refreshes it after data binding.
    /// Safe to call repeatedly; hooks added only once per grid.
    /// </summary>
    private static void EnsureGridSerialColumn(DataGridView dgv)
    {
        // One set of hooks per grid; later theming passes return here.
        if (SerialColumnHooks.TryGetValue(dgv, out _))
            return;

        SerialColumnHooks.Add(dgv, null);
        // Does nothing on a disposed grid. Otherwise DataGridViewPresentationHelper maintains the
        // serial column.
        void Renumber()
        {
            if (dgv.IsDisposed) return;
            DataGridViewPresentationHelper.EnsureSerialNumberColumn(dgv);
        }

        // Unsubscribes itself before running, so each registration renumbers once when the handle
        // appears.
        void OnHandleCreated(object? sender, EventArgs e)
        {
            dgv.HandleCreated -= OnHandleCreated;
            if (!dgv.IsDisposed) Renumber();
        }

        // Without a handle, the grid is renumbered now and again once the handle is created. With
        // a handle, renumbering is posted through BeginInvoke so it runs after the current binding
        // event finishes. If posting throws InvalidOperationException, it renumbers synchronously
        // instead.
        void RenumberSafe()
        {
            if (dgv.IsDisposed) return;
            if (!dgv.IsHandleCreated)
            {
                dgv.HandleCreated += OnHandleCreated;
                Renumber();
                return;
            }

            try
            {
                dgv.BeginInvoke(new Action(Renumber));
            }
            catch (InvalidOperationException)
            {
                Renumber();
            }
        }

        dgv.DataBindingComplete += (_, __) => RenumberSafe();
        // Adding, removing and sorting rows only trigger a repaint. Renumbering runs after data
        // binding.
        dgv.RowsAdded += (_, __) => dgv.Invalidate();
        dgv.RowsRemoved += (_, __) => dgv.Invalidate();
        dgv.Sorted += (_, __) => dgv.Invalidate();
        // Runs once immediately so a grid that is already populated gets its serial column without
        // waiting for a binding event.
        Renumber();
    }

    /// <summary>
    /// Attaches one CellFormatting handler per grid that reformats numbers through
    /// NumberDisplayHelper. It skips header cells, null values, the serial column and any column
    /// whose key is treated as text or as a flag field. The key is DataPropertyName, or the column
    /// Name when that is blank.
    /// </summary>
    private static void EnsureGlobalNumberFormatting(DataGridView dgv)
    {
        if (NumberFormatHooks.TryGetValue(dgv, out _))
            return;

        NumberFormatHooks.Add(dgv, null);
        dgv.CellFormatting += (_, e) =>
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            if (e.Value == null) return;

            var col = dgv.Columns[e.ColumnIndex];
            if (DataGridViewPresentationHelper.IsSerialColumn(col))
                return;

            var key = string.IsNullOrWhiteSpace(col.DataPropertyName)
                ? col.Name
                : col.DataPropertyName;
            if (NumberDisplayHelper.TreatAsText(key) || NumberDisplayHelper.IsFlagField(key))
                return;

            // Numeric values may arrive as formatted strings ("184.0000"); normalize those too.
            if (e.Value is string raw && raw.Contains('.'))
            {
                // Invariant culture is tried first, then the current culture. "184.0000" parses to
                // 184 and is replaced with FormatDecimal(184, key). A string without '.', such as
                // "1,234", goes to the else branch, fails the numeric type test and is shown
                // unchanged.
                if (decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsedCurrent) ||
                    decimal.TryParse(raw, NumberStyles.Number, CultureInfo.CurrentCulture, out parsedCurrent))
                {
                    e.Value = NumberDisplayHelper.FormatDecimal(parsedCurrent, key);
                    e.FormattingApplied = true;
                }
            }
            else
            {
                try
                {
                    // Only boxed primitive numeric types are converted. Convert.ToDecimal throws
                    // for NaN, infinity or out-of-range doubles, and the catch leaves those values
                    // unformatted.
                    var isNumeric = e.Value is byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal;
                    if (isNumeric)
                    {
                        var dec = Convert.ToDecimal(e.Value, CultureInfo.InvariantCulture);
                        e.Value = NumberDisplayHelper.FormatDecimal(dec, key);
                        e.FormattingApplied = true;
                    }
                }
                catch { /* leave the underlying value as-is */ }
            }
        };
    }

    /// <summary>
    /// Spreads the visible data columns across the grid's width. The serial and chrome columns are
    /// ignored here and pinned afterwards. Each column's preferred width is measured with a floor
    /// of 80. If the total fits, the grid switches to Fill with proportional weights; otherwise
    /// each column gets a fixed width clamped to 80–420 and the grid scrolls horizontally.
    /// </summary>
    private static void RebalanceGridColumns(DataGridView dgv)
    {
        if (dgv.IsDisposed || dgv.Columns.Count == 0) return;

        var visible = dgv.Columns.Cast<DataGridViewColumn>()
            .Where(c => c.Visible
             && !GridActionColumnHelper.IsChromeColumn(c)
             && !DataGridViewPresentationHelper.IsSerialColumn(c))
            .ToList();
        if (visible.Count == 0) return;

        var rowHeaderW = dgv.RowHeadersVisible ? dgv.RowHeadersWidth : 0;
        const int minTotal = 120;
        // Available width is the client width minus the row headers and an 8px margin, never below
        // 120. A 600px grid with 40px row headers gives 552.
        var available = Math.Max(minTotal, dgv.ClientSize.Width - rowHeaderW - 8);

        var preferred = new Dictionary<DataGridViewColumn, int>(visible.Count);
        var sum = 0;
        foreach (var c in visible)
        {
            int pref;
            try
            {
                // Measures the displayed cells, including the header. If measuring throws, the
                // current width is used, or 100 when it is 0, still floored at 80.
                pref = Math.Max(80, c.GetPreferredWidth(DataGridViewAutoSizeColumnMode.DisplayedCells, true));
            }
            catch
            {
                pref = Math.Max(80, c.Width > 0 ? c.Width : 100);
            }
            preferred[c] = pref;
            sum += pref;
        }

        // With preferences of 100, 150 and 200, the sum is 450, which fits in 552. The weights
        // become 100·100/450 ≈ 22.2, 33.3 and 44.4, so extra space is shared in proportion. A
        // weight is floored at 20, so an 80px column among a 1000px total gets 20 instead of 8.
        if (sum <= available)
        {
            dgv.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            foreach (var c in visible)
            {
                var pref = preferred[c];
                c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                c.MinimumWidth = 80;
                c.FillWeight = Math.Max(20f, pref * 100f / Math.Max(1, sum));
            }

            // Chrome columns are pinned after the data columns have their modes, so they keep
            // fixed narrow widths in both branches.
            PinChromeColumns(dgv);
            return;
        }

        // When the preferences overflow, for example 700 against 552, Fill is dropped and each
        // column keeps its clamped preferred width.
        dgv.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        foreach (var c in visible)
        {
            var pref = preferred[c];
            c.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            c.MinimumWidth = 80;
            c.Width = Math.Clamp(pref, 80, 420);
        }

        PinChromeColumns(dgv);
    }

    /// <summary>Keeps status / delete / S.No chrome columns small and out of percentage math.</summary>
    private static void PinChromeColumns(DataGridView dgv)
    {
        // Chrome and serial columns are taken out of auto-sizing, given weight 1, and widened to
        // their MinimumWidth when narrower.
        foreach (DataGridViewColumn c in dgv.Columns)
        {
            if (GridActionColumnHelper.IsChromeColumn(c)
                || DataGridViewPresentationHelper.IsSerialColumn(c))
            {
                c.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                c.FillWeight = 1f;
                if (c.Width < c.MinimumWidth)
                    c.Width = c.MinimumWidth;
            }
        }

        // A column named "__grid_sno", when present, is moved to the first display position.
        if (dgv.Columns.Contains("__grid_sno"))
            dgv.Columns["__grid_sno"]!.DisplayIndex = 0;
    }
}
