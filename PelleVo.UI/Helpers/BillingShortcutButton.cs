/*
 * Draws a flat shortcut chip as a Button subclass: a rounded, shadowed body with an optional
 * coloured key badge on the left and a bold caption after it. Hover and pressed flags come from
 * the mouse overrides, Pending and Emphasized from properties, and each change calls Invalidate so
 * OnPaint redraws from the current flags, with Enabled overriding the other states' colours.
 * Measure sizes the control from Text and KeyText whenever either changes, and its width
 * arithmetic mirrors the badge and caption layout in OnPaint, so the two must change together.
 */
using System.Windows.Forms;
using System.Drawing.Drawing2D;

namespace PelleVo.UI.Helpers;

/// <summary>
/// Small owner-painted shortcut chip used in Sales Invoice, showing a key badge
/// next to its caption with an enlarged clickable area.
/// </summary>
public sealed class BillingShortcutButton : Button
{
    /// <summary>
    /// Shared by every instance; Measure and OnPaint both measure with these fonts, so changing a
    /// size here changes chip widths.
    /// </summary>
    private static readonly Font KeyFont = new("Segoe UI", 8f, FontStyle.Bold);
    private static readonly Font CaptionFont = new("Segoe UI", 9.25f, FontStyle.Bold);
    private static readonly Color CaptionColor = Color.FromArgb(23, 37, 64);
    private static readonly Color PendingBadge = Color.FromArgb(16, 140, 72);

    private bool _hover;
    private bool _pressed;
    private bool _pending;
    private bool _emphasized;
    private string _keyText = "";

    public BillingShortcutButton()
    {
        Tag = "BillingShortcut";
        // UserPaint with double buffering hands all drawing to OnPaint without flicker;
        // ResizeRedraw repaints the whole chip after a size change, since the layout depends on
        // the full bounds.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        UseVisualStyleBackColor = false;
        Cursor = Cursors.Hand;
        AutoSize = false;
        Margin = new Padding(3, 3, 6, 3);

        // Keyboard-only shortcuts (F2..F12, Alt+R, etc.) must fire on a single
        // key press.  If this chip were TabStop=true, SendKeys(F2) would first
        // just *focus* the button and a second press would be needed to click.
        TabStop = false;
        BadgeColor = Color.FromArgb(37, 99, 235);
        Size = Measure();
    }

    public string KeyText
    {
        get => _keyText;
        set
        {
            // Null is stored as empty, which hides the badge; an unchanged value skips the resize
            // and repaint.
            value ??= "";
            if (_keyText == value) return;
            _keyText = value;
            Size = Measure();
            Invalidate();
        }
    }

    /// <summary>
    /// Setting this does not call Invalidate, so a new colour shows only at the next repaint.
    /// </summary>
    public Color BadgeColor { get; set; }

    public bool Emphasized
    {
        get => _emphasized;
        set
        {
            if (_emphasized == value) return;
            _emphasized = value;
            Invalidate();
        }
    }

    public bool Pending
    {
        get => _pending;
        set
        {
            if (_pending == value) return;
            _pending = value;
            Invalidate();
        }
    }

    /// <summary>
    /// Ignores the proposed size, so layout code always gets the content-based size from Measure.
    /// </summary>
    public override Size GetPreferredSize(Size proposedSize) => Measure();

    protected override void OnMouseEnter(EventArgs e)
    {
        _hover = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _hover = false;
        // Leaving the control also clears the pressed look, even while the button is still held.
        _pressed = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left)
        {
            _pressed = true;
            Invalidate();
        }
        base.OnMouseDown(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        _pressed = false;
        Invalidate();
        base.OnMouseUp(e);
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        Invalidate();
        base.OnEnabledChanged(e);
    }

    protected override void OnTextChanged(EventArgs e)
    {
        Size = Measure();
        Invalidate();
        base.OnTextChanged(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        // Fills with the parent's background so the corners outside the rounded shape blend in;
        // the fixed colour is used when there is no parent.
        g.Clear(Parent?.BackColor ?? Color.FromArgb(226, 236, 248));

        Color accent = Enabled ? (_pending ? PendingBadge : BadgeColor) : Color.FromArgb(160, 170, 182);
        // Leaves room on the right and bottom for the shadow drawn one pixel right and two down;
        // at the height of 36 set by Measure the body is 31 high. Both sides have a floor of 8.
        var btn = new Rectangle(1, 1, Math.Max(8, Width - 3), Math.Max(8, Height - 5));
        if (_pressed) btn.Offset(0, 1);

        if (Enabled && !_pressed)
        {
            using GraphicsPath sh = Rounded(new Rectangle(btn.X + 1, btn.Y + 2, btn.Width, btn.Height), 9);
            using var sb = new SolidBrush(Color.FromArgb(_hover ? 48 : 28, 30, 58, 110));
            g.FillPath(sb, sh);
        }

        Color top = _emphasized && Enabled && !_pending
            ? Blend(accent, Color.White, _hover ? 0.22f : 0.12f)
            : (_hover ? Color.FromArgb(255, 255, 255) : Color.FromArgb(250, 252, 255));
        Color bottom = _emphasized && Enabled && !_pending
            ? Blend(accent, Color.Black, 0.08f)
            : Color.FromArgb(236, 242, 250);
        // Disabled and pending fills replace the emphasized or plain gradient chosen above;
        // disabled wins over pending.
        if (!Enabled) { top = Color.FromArgb(244, 246, 248); bottom = Color.FromArgb(228, 232, 236); }
        else if (_pending) { top = Color.FromArgb(236, 252, 244); bottom = Color.FromArgb(214, 244, 226); }

        using GraphicsPath path = Rounded(btn, 9);
        using var fill = new LinearGradientBrush(btn, top, bottom, 90f);
        using var border = new Pen(_emphasized && Enabled && !_pending ? Blend(accent, Color.Black, 0.2f) : Color.FromArgb(Enabled ? 150 : 80, accent), 1.2f);
        g.FillPath(fill, path);
        g.DrawPath(border, path);

        string title = Text ?? "";
        int x = 6;
        if (_keyText.Length > 0)
        {
            Size keySize = TextRenderer.MeasureText(g, _keyText, KeyFont, Size.Empty, TextFormatFlags.NoPadding);
            // The badge is at least 30 wide and 20 high, centred in the body with a top gap of at
            // least 2; at body height 31 that gives (31 - 20) / 2 = 5, so the badge top sits at 6.
            int badgeW = Math.Max(30, keySize.Width + 14);
            var badge = new Rectangle(6, btn.Y + Math.Max(2, (btn.Height - 20) / 2), badgeW, 20);
            Color c1 = Blend(accent, Color.White, Enabled ? 0.28f : 0.45f);
            Color c2 = Blend(accent, Color.Black, Enabled ? 0.12f : 0f);
            using GraphicsPath bp = Rounded(badge, 5);
            using var bb = new LinearGradientBrush(badge, c1, c2, 90f);
            g.FillPath(bb, bp);
            using var edge = new Pen(Color.FromArgb(90, Color.White));
            g.DrawLine(edge, badge.Left + 5, badge.Top + 1, badge.Right - 5, badge.Top + 1);
            TextRenderer.DrawText(g, _keyText, KeyFont, badge, Color.White,
                TextFormatFlags.NoPadding | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            x = badge.Right + 8;
        }

        Color textColor = !Enabled ? Color.FromArgb(140, 148, 158) :
            _emphasized && !_pending ? Color.White :
            _pending ? PendingBadge :
            CaptionColor;
        // The caption runs from after the badge to 6 pixels before the body's right edge and is
        // cut with an ellipsis when it does not fit.
        var textArea = new Rectangle(x, btn.Y, Math.Max(1, btn.Right - x - 6), btn.Height);
        TextRenderer.DrawText(g, title, CaptionFont, textArea, textColor,
            TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
    }

    private Size Measure()
    {
        Size titleSize = TextRenderer.MeasureText(Text ?? "", CaptionFont, Size.Empty, TextFormatFlags.NoPadding);
        // Width is 8 left + caption + 12 right, plus the badge width and its 8-pixel gap; with a
        // 60-pixel caption and a 14-pixel key that is 80 + 30 + 8 = 118. Height is fixed at 36 and
        // width never goes below 48.
        int w = 8 + titleSize.Width + 12;
        if (_keyText.Length > 0)
        {
            Size keySize = TextRenderer.MeasureText(_keyText, KeyFont, Size.Empty, TextFormatFlags.NoPadding);
            w += Math.Max(30, keySize.Width + 14) + 8;
        }
        return new Size(Math.Max(48, w), 36);
    }

    /// <summary>
    /// Moves each channel of a toward b by amount (clamped to 0..1) and returns an opaque colour;
    /// blending 37,99,235 toward white by 0.12 gives a red of 37 + 218 * 0.12 = 63 after
    /// truncation.
    /// </summary>
    private static Color Blend(Color a, Color b, float amount)
    {
        amount = Math.Clamp(amount, 0f, 1f);
        return Color.FromArgb(
            (int)(a.R + (b.R - a.R) * amount),
            (int)(a.G + (b.G - a.G) * amount),
            (int)(a.B + (b.B - a.B) * amount));
    }

    private static GraphicsPath Rounded(Rectangle r, int radius)
    {
        // Radius is capped at half the shorter side and raised to at least 1, so small rectangles
        // still get a valid arc; the extra -1 on the right and bottom keeps the arcs inside the
        // rectangle's last pixel.
        radius = Math.Max(1, Math.Min(radius, Math.Min(r.Width, r.Height) / 2));
        int diameter = radius * 2;
        var path = new GraphicsPath();
        path.AddArc(r.X, r.Y, diameter, diameter, 180, 90);
        path.AddArc(r.Right - diameter - 1, r.Y, diameter, diameter, 270, 90);
        path.AddArc(r.Right - diameter - 1, r.Bottom - diameter - 1, diameter, diameter, 0, 90);
        path.AddArc(r.X, r.Bottom - diameter - 1, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }
}
