/*
 * Panel that skips the normal background when UseGradient is set and instead fills its client area
 * with a horizontal gradient, from GradientColor1 at the left to GradientColor2 at the right. When
 * the flag is off, it paints like an ordinary panel.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PelleVo.UI.Theming;

/// <summary>
/// Панель с горизонтальным градиентом.
/// </summary>
public sealed class GradientPanel : Panel
{
    public Color GradientColor1 { get; set; } = Color.FromArgb(15, 91, 179);
    public Color GradientColor2 { get; set; } = Color.FromArgb(28, 58, 112);

    public GradientPanel()
    {
        // ResizeRedraw makes the whole surface repaint on resize, because stretching shifts every
        // column's color; double buffering avoids flicker.
        DoubleBuffered = true;
        ResizeRedraw = true;
    }

    /// <summary>Когда false, свойства Gradient* игнорируются (плоский фон).</summary>
    public bool UseGradient { get; set; }

    protected override void OnPaintBackground(PaintEventArgs pevent)
    {
        // The flat background is skipped because OnPaint covers the full client area anyway.
        if (UseGradient)
            return;
        base.OnPaintBackground(pevent);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        if (UseGradient)
        {
            var r = ClientRectangle;
            // LinearGradientBrush cannot be built from an empty rectangle, for example while the
            // panel has zero size.
            if (r.Width <= 0 || r.Height <= 0)
                return;
            using var br = new System.Drawing.Drawing2D.LinearGradientBrush(r, GradientColor1, GradientColor2, System.Drawing.Drawing2D.LinearGradientMode.Horizontal);
            e.Graphics.FillRectangle(br, r);
        }
        else
        {
            base.OnPaint(e);
        }
    }
}
