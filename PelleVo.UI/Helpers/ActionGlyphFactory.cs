using System.Drawing.Drawing2D;

namespace PelleVo.UI.Helpers;

/// <summary>Small drawn icons for the edit and delete columns of master grids.</summary>
public static class ActionGlyphFactory
{
    public static Image CreateEditGlyph(int size)
    {
        var bmp = new Bitmap(size, size);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var pen = new Pen(Color.FromArgb(37, 99, 235), Math.Max(2f, size / 8f));
        // A pencil: a diagonal stroke with its tip at the lower left.
        g.DrawLine(pen, size * 0.25f, size * 0.75f, size * 0.8f, size * 0.2f);
        g.DrawLine(pen, size * 0.15f, size * 0.85f, size * 0.25f, size * 0.75f);
        return bmp;
    }

    public static Image CreateDeleteGlyph(int size)
    {
        var bmp = new Bitmap(size, size);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var pen = new Pen(Color.FromArgb(220, 38, 38), Math.Max(2f, size / 8f));
        // A cross.
        g.DrawLine(pen, size * 0.25f, size * 0.25f, size * 0.75f, size * 0.75f);
        g.DrawLine(pen, size * 0.75f, size * 0.25f, size * 0.25f, size * 0.75f);
        return bmp;
    }
}
