/*
 * Supplies the palette and WinForms helpers that give auth and edit screens rounded inputs,
 * custom-painted buttons, an animated header and fade or slide entrance effects. It also provides
 * a small controller that loads B2b price fields from JSON and writes them back. Most helpers
 * attach closures to control or form events, and that captured state carries hover, focus or
 * animation phase between ticks and repaints. The entrance animations capture their start values
 * at call time and only begin on the form's first Shown event, so call them after layout has
 * placed the target. For the fields class, call Load first, then PopulateMasters when the list
 * arrives, and Apply last.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using PelleVo.UI.Forms;
using Timer = System.Windows.Forms.Timer;

namespace PelleVo.UI.Helpers;

/// <summary>Reusable smooth-UI building blocks: animated gradient headers with the app
/// logo, rounded inputs with WinForms Placeholder text, primary/ghost buttons, plus
/// double-buffering and fade/slide-in helpers.</summary>
public static class AuthUiFx
{
    public static readonly Color AccentBlue = Color.FromArgb(0, 112, 200);
    public static readonly Color AccentHover = Color.FromArgb(0, 88, 160);
    public static readonly Color BrandDark = Color.FromArgb(13, 30, 77);
    public static readonly Color BrandMid = Color.FromArgb(24, 58, 130);
    public static readonly Color InputBorder = Color.FromArgb(203, 213, 231);
    public static readonly Color FocusBorder = Color.FromArgb(0, 112, 200);
    public static readonly Color TextDark = Color.FromArgb(30, 40, 60);
    public static readonly Color LabelText = Color.FromArgb(52, 70, 100);
    public static readonly Color SubtleText = Color.FromArgb(96, 112, 138);
    public static readonly Color SoftBlue = Color.FromArgb(234, 242, 254);
    public static readonly Color SoftBlueBorder = Color.FromArgb(178, 208, 245);
    public static readonly Color SoftBlueText = Color.FromArgb(11, 90, 166);
    public static readonly Color PageBg = Color.FromArgb(247, 249, 253);

    /// <summary>
    /// Turns on double buffering by setting Control.DoubleBuffered through reflection, because that
    /// property is protected. Any exception is swallowed, so on failure the control simply stays
    /// unbuffered.
    /// </summary>
    public static void Smooth(Control control)
    {
        try
        {
            typeof(Control).GetProperty("DoubleBuffered", BindingFlags.NonPublic | BindingFlags.Instance)
                ?.SetValue(control, true);
        }
        catch
        {
        }
    }

    /// <summary>Looks for an app logo next to the app's AppPaths executable;
    /// returns null if none exists so callers fall back to an emoji/letter chip.</summary>
    public static Image? TryLoadAppLogo()
    {
        string root = AppPaths.ExecutableDirectory;
        string[] candidates =
        {
            Path.Combine(root, "Images", "cb-erp-pro-logo.png"),
            Path.Combine(root, "Images", "DorreVia SmartPOS Logo.png"),
            Path.Combine(root, "DorreVia SmartPOS Logo.png")
        };
        // Candidates are tried in order, and the first that loads wins. A file that exists but
        // fails to decode falls through to the next candidate. The caller owns the returned image;
        // CreateAnimatedHeader disposes it when its form closes.
        foreach (string c in candidates)
        {
            if (!File.Exists(c)) continue;
            try { return Image.FromFile(c); }
            catch { }
        }
        return null;
    }

    public static void FadeIn(Form form, int ms = 220)
    {
        Smooth(form);
        form.AllowTransparency = true;
        // Opacity is zeroed before the form appears so the first frame is invisible. The timer
        // then raises it every 15 ms.
        form.Opacity = 0;
        form.Shown += (_, _) =>
        {
            var t = new Timer { Interval = 15 };
            // The step is 15 ms divided by the duration, with the duration floored at 60 ms. The
            // default 220 gives about 0.068 per tick, so about 15 ticks. Math.Min caps opacity at
            // 1, so the >= check always ends the timer, and the timer disposes itself.
            double step = 15.0 / Math.Max(60, ms);
            t.Tick += (_, _) =>
            {
                form.Opacity = Math.Min(1, form.Opacity + step);
                if (form.Opacity >= 1) { t.Stop(); t.Dispose(); }
            };
            t.Start();
        };
    }

    public static void SlideUpOnShown(Form form, Control target, int distance = 34, int ms = 240)
    {
        // The resting Location is read now, so the target must already be positioned. It is pushed
        // down by the distance until the form is shown.
        Point final = target.Location;
        target.Location = new Point(final.X, final.Y + distance);
        form.Shown += (_, _) =>
        {
            // Pixels per tick come from the number of 15 ms ticks in the duration. With defaults,
            // 240/15 = 16 ticks and 34/16 = 2 px. Both Max calls stop a zero divisor when ms < 15
            // and stop a zero step when the distance is shorter than the tick count.
            int step = Math.Max(1, distance / Math.Max(1, ms / 15));
            var timer = new Timer { Interval = 15 };
            timer.Tick += (_, _) =>
            {
                int nextY = target.Location.Y - step;
                // The last tick snaps to the exact final point, so a distance that isn't a
                // multiple of the step still lands precisely.
                if (nextY <= final.Y)
                {
                    target.Location = final;
                    timer.Stop(); timer.Dispose();
                }
                else
                {
                    target.Location = new Point(final.X, nextY);
                }
            };
            timer.Start();
        };
    }

    /// <summary>Settles a content panel's body content upward on form first-show. This is
    /// deliberately content movement, not window movement.</summary>
    public static void SettleContentOnShown(Form form, Control target, int distance = 26, int ms = 240)
    {
        // Works like SlideUpOnShown but animates Padding.Top, so the child content moves while the
        // control keeps its bounds. Integer division can stretch the time: the defaults give 26/16
        // = 1 px per tick, which takes 26 ticks, about 390 ms rather than 240.
        Padding original = target.Padding;
        target.Padding = new Padding(original.Left, original.Top + distance, original.Right, original.Bottom);
        form.Shown += (_, _) =>
        {
            int step = Math.Max(1, distance / Math.Max(1, ms / 15));
            var timer = new Timer { Interval = 15 };
            timer.Tick += (_, _) =>
            {
                int nextTop = target.Padding.Top - step;
                if (nextTop <= original.Top)
                {
                    target.Padding = original;
                    timer.Stop(); timer.Dispose();
                }
                else
                {
                    target.Padding = new Padding(original.Left, nextTop, original.Right, original.Bottom);
                }
            };
            timer.Start();
        };
    }

    public static void StylePrimary(Button btn)
    {
        btn.FlatStyle = FlatStyle.Flat; btn.FlatAppearance.BorderSize = 0;
        btn.Cursor = Cursors.Hand; btn.BackColor = AccentBlue; btn.ForeColor = Color.White;
        btn.UseVisualStyleBackColor = false;
        // Each button gets its own hovered flag, captured by the enter, leave and paint closures.
        // Invalidate forces the repaint that shows the change.
        bool hovered = false;
        btn.MouseEnter += (_, _) => { hovered = true; btn.Invalidate(); };
        btn.MouseLeave += (_, _) => { hovered = false; btn.Invalidate(); };
        btn.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The gradient runs from the accent colour to a translucent blue, alpha 20 normally
            // and 0 when hovered. The text is redrawn in white on top.
            using var b = new LinearGradientBrush(btn.ClientRectangle, hovered ? AccentHover : AccentBlue,
                Color.FromArgb(hovered ? 0 : 20, 60, 140, 220), LinearGradientMode.Horizontal);
            using var path = new GraphicsPath();
            // Width-1 and Height-1 keep the rounded outline inside the client area so its right
            // and bottom edges aren't clipped.
            path.AddRoundedRectangle(new Rectangle(0, 0, btn.Width - 1, btn.Height - 1), 10);
            e.Graphics.FillPath(b, path);
            TextRenderer.DrawText(e.Graphics, btn.Text, btn.Font, btn.ClientRectangle, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        };
        // Repainting on resize keeps the gradient rectangle matched to the new size.
        btn.Resize += (_, _) => btn.Invalidate();
    }

    /// <summary>
    /// Same hover wiring as StylePrimary, but with a solid soft fill, a slightly darker fill on
    /// hover, and a drawn border.
    /// </summary>
    public static void StyleGhost(Button btn)
    {
        btn.FlatStyle = FlatStyle.Flat; btn.FlatAppearance.BorderSize = 0;
        btn.Cursor = Cursors.Hand; btn.BackColor = SoftBlue; btn.ForeColor = SoftBlueText;
        btn.UseVisualStyleBackColor = false;
        bool hovered = false;
        btn.MouseEnter += (_, _) => { hovered = true; btn.Invalidate(); };
        btn.MouseLeave += (_, _) => { hovered = false; btn.Invalidate(); };
        btn.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var b = new SolidBrush(hovered ? Color.FromArgb(219, 233, 252) : SoftBlue);
            using var pen = new Pen(SoftBlueBorder, 1.4f);
            using var path = new GraphicsPath();
            path.AddRoundedRectangle(new Rectangle(0, 0, btn.Width - 1, btn.Height - 1), 10);
            e.Graphics.FillPath(b, path);
            e.Graphics.DrawPath(pen, path);
            TextRenderer.DrawText(e.Graphics, btn.Text, btn.Font, btn.ClientRectangle, SoftBlueText,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        };
        btn.Resize += (_, _) => btn.Invalidate();
    }

    /// <summary>Rounded input using WinForms' Placeholder ghost hint.</summary>
    public static Panel MakeInput(string placeholder, out TextBox txt, bool password = false, string icon = "", int lines = 1)
    {
        // The text starts at x 14, or at x 44 when an icon is given, which clears the 34 px icon
        // label placed at x 6.
        txt = new TextBox
        {
            BorderStyle = BorderStyle.None, Font = new Font("Segoe UI", 10.5f), BackColor = Color.White, ForeColor = TextDark,
            PlaceholderText = placeholder,
            Location = new Point(icon.Length == 0 ? 14 : 44, 10), Size = new Size(240, BoxHeight(lines))
        };
        if (password) txt.PasswordChar = '●';
        if (lines > 1) txt.Multiline = true;

        // The panel is the box height plus 10 px above and below. One line gives 28 + 20 = 48 px.
        var pnl = new Panel { BackColor = Color.White, Height = BoxHeight(lines) + 20 };
        Smooth(pnl); // double-buffered so the icon + placeholder text never flicker/tear
        bool focused = false;
        txt.GotFocus += (_, _) => { focused = true; pnl.Invalidate(); };
        txt.LostFocus += (_, _) => { focused = false; pnl.Invalidate(); };
        pnl.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // Focus switches the border to the accent colour at 2 px. The white clip fill below
            // erases the wider focus stroke once focus leaves.
            using var pen = new Pen(focused ? FocusBorder : InputBorder, focused ? 2f : 1.4f);
            using var path = new GraphicsPath();
            path.AddRoundedRectangle(new Rectangle(0, 0, pnl.Width - 1, pnl.Height - 1), 10);
            e.Graphics.FillRectangle(Brushes.White, e.ClipRectangle);
            e.Graphics.DrawPath(pen, path);
        };
        pnl.SizeChanged += (_, _) => pnl.Invalidate();
        pnl.Controls.Add(txt);
        if (icon.Length > 0)
        {
            pnl.Controls.Add(new Label
            {
                Text = icon, Font = new Font("Segoe UI Emoji", 11f), AutoSize = false, Size = new Size(34, pnl.Height),
                Location = new Point(6, 0), TextAlign = ContentAlignment.MiddleCenter, ForeColor = AccentBlue, BackColor = Color.White, TabStop = false
            });
        }
        // Out parameters can't be captured by lambdas, so the box is copied to a local first.
        TextBox box = txt;
        // The box width follows the panel, less 28 px of margins, or 56 px with an icon. A 300 px
        // panel gives 272 px or 244 px. The initial 240 px applies only until the first size
        // change.
        pnl.SizeChanged += (_, _) => box.Size = new Size(pnl.Width - (icon.Length == 0 ? 28 : 56), BoxHeight(lines));
        return pnl;
    }

    /// <summary>
    /// Lines below 1 count as 1, and each line adds 20 px plus 8 px of padding: 1 line gives 28, 3
    /// lines give 68.
    /// </summary>
    private static int BoxHeight(int lines) => Math.Max(1, lines) * 20 + 8;

    public static Panel MakeLabeledField(string label, string placeholder, out TextBox txt, bool password = false, string icon = "", int lines = 1)
    {
        Panel input = MakeInput(placeholder, out txt, password, icon, lines);
        input.Dock = DockStyle.Top;
        var lbl = new Label
        {
            Text = label, Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            ForeColor = LabelText, BackColor = Color.White, AutoSize = false, Height = 22, Dock = DockStyle.Top,
            TextAlign = ContentAlignment.BottomLeft
        };
        // The height is the input (box + 20), the 22 px label and 4 px of padding, leaving 4 px
        // spare. One line gives 78 px.
        var wrapper = new Panel { Dock = DockStyle.Top, Height = BoxHeight(lines) + 50, BackColor = PageBg, Padding = new Padding(0, 2, 0, 2) };
        Smooth(wrapper);
        // This overrides the White set in the initializer so the label blends with the page
        // background.
        lbl.BackColor = PageBg;
        wrapper.Controls.Add(input);
        // With DockStyle.Top, the control added last is docked first. Adding the label after the
        // input puts it above the field.
        wrapper.Controls.Add(lbl);
        return wrapper;
    }

    public static Panel CreateAnimatedHeader(Form owner, string icon, string title, string subtitle, int height = 112, bool animate = true)
    {
        // Phase is shared by the paint handler and the timer. The timer advances it and each
        // repaint reads it to move the orbs.
        double phase = 0;
        var pnl = new Panel { Dock = DockStyle.Top, Height = height, BackColor = BrandDark };
        Smooth(pnl);
        Image? logo = TryLoadAppLogo();

        var chip = new Panel { Size = new Size(56, 56) };
        chip.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var b = new SolidBrush(Color.White);
            e.Graphics.FillEllipse(b, 1, 1, 54, 54);
            if (logo is null)
            {
                TextRenderer.DrawText(e.Graphics, icon, new Font("Segoe UI Emoji", 15f), chip.ClientRectangle,
                    AccentBlue, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
            else
            {
                // The logo is drawn at 40 px inside the 56 px chip, offset (56-40)/2 = 8 px on
                // each side, so a white ring shows around it.
                const int side = 40;
                var rect = new Rectangle((56 - side) / 2, (56 - side) / 2, side, side);
                e.Graphics.DrawImage(logo, rect);
            }
        };

        var titleLbl = new Label
        {
            Text = title, Font = new Font("Segoe UI", 14f, FontStyle.Bold), ForeColor = Color.White,
            BackColor = Color.Transparent, AutoSize = false, TextAlign = ContentAlignment.BottomLeft
        };
        var subLbl = new Label
        {
            Text = subtitle, Font = new Font("Segoe UI", 9f), ForeColor = Color.FromArgb(173, 202, 250),
            BackColor = Color.Transparent, AutoSize = false, TextAlign = ContentAlignment.TopLeft
        };
        pnl.Paint += (_, e) =>
        {
            var rect = pnl.ClientRectangle;
            using var b = new LinearGradientBrush(rect, BrandDark, BrandMid, LinearGradientMode.ForwardDiagonal);
            e.Graphics.FillRectangle(b, rect);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The sine offsets swing up to ±14 px and ±10 px. The three faint outlines are placed
            // partly outside the panel, so only arcs show.
            float dx = (float)(Math.Sin(phase) * 14);
            float dy = (float)(Math.Sin(phase * 0.7 + 1.6) * 10);
            using var orb = new Pen(Color.FromArgb(52, 255, 255, 255), 1.8f);
            e.Graphics.DrawEllipse(orb, -60 + dx, rect.Height - 90, 190, 190);
            e.Graphics.DrawEllipse(orb, rect.Width - 110 + dy, -70f, 170, 170);
            e.Graphics.DrawEllipse(orb, rect.Width - 260 - dx, rect.Height - 46, 90, 90);
        };
        // Centres the chip vertically and splits the text around the midline. At the default 112
        // px height, the chip sits at y 28, the title spans y 20–60 and the subtitle y 64–100,
        // starting at x 96.
        void Layout()
        {
            chip.Location = new Point(24, (pnl.Height - 56) / 2);
            int left = chip.Right + 16;
            int width = Math.Max(60, pnl.Width - left - 8);
            titleLbl.SetBounds(left, pnl.Height / 2 - 36, width, 40);
            subLbl.SetBounds(left, pnl.Height / 2 + 8, width, 36);
        }
        pnl.Resize += (_, _) => { Layout(); pnl.Invalidate(); };
        pnl.Controls.Add(chip);
        pnl.Controls.Add(titleLbl);
        pnl.Controls.Add(subLbl);
        Layout();

        if (animate)
        {
            var timer = new Timer { Interval = 70 };
            // Phase grows by 0.05 each 70 ms tick and wraps at 2π. A full cycle is about 126
            // ticks, roughly 8.8 s.
            timer.Tick += (_, _) => { phase = (phase + 0.05) % (Math.PI * 2); pnl.Invalidate(); };
            timer.Start();
            owner.FormClosed += (_, _) => timer.Stop();
        }
        // The logo is disposed on close whether or not the animation runs.
        owner.FormClosed += (_, _) => logo?.Dispose();
        return pnl;
    }

    public static Panel MakeBody(int horizontalPadding = 30)
    {
        var outer = new Panel { Dock = DockStyle.Fill, BackColor = PageBg, Padding = new Padding(horizontalPadding, 20, horizontalPadding, 14) };
        Smooth(outer);
        // Seams show through whenever a child panel's bounds don't line up down to the
        // single pixel (DPI scaling, last-resize settling), so paint the whole body the
        // exact fill colour instead of letting the form's default grey show between rows.
        outer.Paint += (_, e) =>
        {
            using var fill = new SolidBrush(PageBg);
            e.Graphics.FillRectangle(fill, e.ClipRectangle);
        };
        return outer;
    }

    /// <summary>
    /// Right-to-left flow puts the first button added at the right edge, and later ones go to its
    /// left.
    /// </summary>
    public static FlowLayoutPanel MakeFooter()
    {
        var footer = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 68,
            Padding = new Padding(18, 14, 18, 12), BackColor = PageBg
        };
        Smooth(footer);
        return footer;
    }
}

/// <summary>Shared B2B price + master controls for product edit screens.</summary>
public sealed class B2bProductFields
{
    /// <summary>
    /// The special-price master id read by Load; 0 means none.
    /// </summary>
    private long _initialSpId;

    public TextBox Price { get; } = new();

    public ComboBox SpMaster { get; } = new() { DropDownStyle = ComboBoxStyle.DropDownList };

    public CheckBox Enabled { get; } = new() { Text = "List for B2B", AutoSize = true, Checked = true };

    public void Load(System.Text.Json.JsonElement root)
    {
        Price.Text = MasterEditUiHelper.PlainAmountFromJson(root, "B2bPrice");
        Enabled.Checked = ReadBool(root, "B2bEnabled", true);
        _initialSpId = 0;
        // Accepts the id as a JSON number or a numeric string. Any other kind leaves it at 0.
        if (root.TryGetProperty("B2bSpMasterId", out var el))
        {
            if (el.ValueKind == System.Text.Json.JsonValueKind.Number && el.TryGetInt64(out long id)) _initialSpId = id;
            else if (el.ValueKind == System.Text.Json.JsonValueKind.String && long.TryParse(el.GetString(), out long id2)) _initialSpId = id2;
        }
        SpMaster.Items.Clear();
        // The "(none)" entry with Id 0 is always first. Before the master list is loaded, the
        // saved id gets a placeholder entry so that the selection exists.
        SpMaster.Items.Add(new SpItem(0, "(none)"));
        if (_initialSpId > 0)
            SpMaster.Items.Add(new SpItem(_initialSpId, "Special price #" + _initialSpId.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        SelectSp(_initialSpId);
    }

    public void PopulateMasters(IEnumerable<(long Id, string Name)> masters)
    {
        // The current choice is kept across the reload.
        long keep = SelectedSpId() ?? 0;
        SpMaster.Items.Clear();
        SpMaster.Items.Add(new SpItem(0, "(none)"));
        bool found = false;
        foreach (var m in masters)
        {
            SpMaster.Items.Add(new SpItem(m.Id, m.Name));
            if (m.Id == keep) found = true;
        }
        // A kept id missing from the new list is re-added as inactive rather than silently lost.
        // For example, keep 7 with masters {3, 5} gives (none), 3, 5, then "#7 (inactive)", with 7
        // still selected.
        if (keep > 0 && !found)
            SpMaster.Items.Add(new SpItem(keep, "Special price #" + keep.ToString(System.Globalization.CultureInfo.InvariantCulture) + " (inactive)"));
        SelectSp(keep);
    }

    /// <summary>
    /// The "(none)" entry, any Id of 0 or no selection all yield null.
    /// </summary>
    public long? SelectedSpId() => SpMaster.SelectedItem is SpItem { Id: > 0 } si ? si.Id : null;

    public void Apply(System.Text.Json.Nodes.JsonObject obj)
    {
        // Commas are stripped before parsing, so "1,250.50" becomes "1250.50". Blank input stores
        // a null price.
        string priceRaw = Price.Text.Trim().Replace(",", "");
        if (priceRaw.Length == 0)
        {
            obj["B2bPrice"] = null;
        }
        else
        {
            // Tries the invariant culture first, then the current culture. A parse or sign failure
            // throws FormatException with a user-facing message for the caller to show.
            if (!decimal.TryParse(priceRaw, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal p)
                && !decimal.TryParse(priceRaw, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out p))
                throw new FormatException("Enter a valid B2B price, or leave it blank.");
            if (p < 0) throw new FormatException("B2B price cannot be negative.");
            obj["B2bPrice"] = p;
        }

        long? sp = SelectedSpId();
        // No selection is written as JSON null, not 0.
        obj["B2bSpMasterId"] = sp.HasValue ? sp.Value : null;
        obj["B2bEnabled"] = Enabled.Checked;
    }

    /// <summary>
    /// Selects the item whose Id matches. If none matches, it falls back to index 0, the "(none)"
    /// entry.
    /// </summary>
    private void SelectSp(long id)
    {
        for (int i = 0; i < SpMaster.Items.Count; i++)
        {
            if (SpMaster.Items[i] is SpItem si && si.Id == id)
            {
                SpMaster.SelectedIndex = i;
                return;
            }
        }
        if (SpMaster.Items.Count > 0) SpMaster.SelectedIndex = 0;
    }

    /// <summary>
    /// Reads a flag that may be stored as a bool, an integer or text. Integers map to n != 0, so 2
    /// is true. A number that isn't a whole Int64 (1.5), unrecognised text such as "yes", null, or
    /// a missing property all give def.
    /// </summary>
    private static bool ReadBool(System.Text.Json.JsonElement root, string name, bool def)
    {
        if (!root.TryGetProperty(name, out var el)) return def;
        switch (el.ValueKind)
        {
            case System.Text.Json.JsonValueKind.True: return true;
            case System.Text.Json.JsonValueKind.False: return false;
            case System.Text.Json.JsonValueKind.Number:
                if (el.TryGetInt64(out long n)) return n != 0;
                return def;
            case System.Text.Json.JsonValueKind.String:
                string? s = el.GetString()?.Trim();
                if (s == "1" || s == "true" || s == "True" || s == "TRUE") return true;
                if (s == "0" || s == "false" || s == "False" || s == "FALSE") return false;
                return def;
        }
        return def;
    }

    /// <summary>
    /// A combo entry pairing an id with display text. ComboBox shows ToString, which returns the
    /// label.
    /// </summary>
    private sealed class SpItem
    {
        public long Id { get; }
        public string Label { get; }
        public SpItem(long id, string label) { Id = id; Label = label; }
        public override string ToString() => Label;
    }
}
