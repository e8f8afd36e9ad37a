/*
 * Draws a help icon on a transparent square bitmap of the given size: a filled circle inset by one
 * pixel, with a bold white "i" centred on it. The caller owns the returned image and must dispose
 * it.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace PelleVo.UI.Helpers;

/// <summary>Compact blue “i” help icon for help links.</summary>
public static class HelpIconFactory
{
    public static Image Create(int size = 22)
    {
        var bmp = new Bitmap(size, size);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Color.Transparent);
        using var circle = new SolidBrush(Color.FromArgb(45, 110, 185));
        g.FillEllipse(circle, 1, 1, size - 2, size - 2);
        // Glyph height is 55% of the icon, e.g. 12.1 px at the default 22.
        using var font = new Font("Segoe UI", size * 0.55f, FontStyle.Bold, GraphicsUnit.Pixel);
        var sz = g.MeasureString("i", font);
        g.DrawString("i", font, Brushes.White,
            (size - sz.Width) / 2f, (size - sz.Height) / 2f - 1f);
        return bmp;
    }
}
