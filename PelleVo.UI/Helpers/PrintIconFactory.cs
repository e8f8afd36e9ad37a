/*
 * Produces printer icons for WinForms controls from one source image. The source is loaded lazily
 * from Images/printer.png under the app base directory, or drawn as a 64x64 placeholder when that
 * file is absent. It is then kept in a static field and shared. Create scales it into a new square
 * bitmap on each call, and CreatePrintPicture and CreatePrintButton wrap that bitmap in a
 * clickable PictureBox or a flat, text-less Button.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PelleVo.UI.Helpers;

/// <summary>Uniform printer action icons loaded from Images/printer.png.</summary>
public static class PrintIconFactory
{
    private static Image? _sourceImage;

    private static Image SourceImage
    {
        get
        {
            // After the first access the same image is returned, whether it came from the file or
            // from the drawn placeholder.
            if (_sourceImage != null)
                return _sourceImage;

            var path = Path.Combine(AppContext.BaseDirectory, "Images", "printer.png");
            if (File.Exists(path))
            {
                _sourceImage = Image.FromFile(path);
                return _sourceImage;
            }

            // The placeholder is a transparent 64x64 canvas with a white 48x30 body at 8,14 and a
            // smaller tray below it, both outlined in dim gray.
            _sourceImage = new Bitmap(64, 64);
            using var g = Graphics.FromImage(_sourceImage);
            g.Clear(Color.Transparent);
            g.FillRectangle(Brushes.White, 8, 14, 48, 30);
            g.DrawRectangle(Pens.DimGray, 8, 14, 48, 30);
            g.FillRectangle(Brushes.WhiteSmoke, 14, 40, 36, 14);
            g.DrawRectangle(Pens.DimGray, 14, 40, 36, 14);
            return _sourceImage;
        }
    }

    public static Image Create(int size = 28)
    {
        var img = SourceImage;
        // Each call returns a new bitmap. The source is stretched to size x size, so a non-square
        // printer.png loses its aspect ratio.
        var scaled = new Bitmap(size, size);
        using var g = Graphics.FromImage(scaled);
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        g.Clear(Color.Transparent);
        g.DrawImage(img, new Rectangle(0, 0, size, size));
        return scaled;
    }

    public static PictureBox CreatePrintPicture(int iconSize = 36, int boxSize = 44)
    {
        return new PictureBox
        {
            Image = Create(iconSize),
            SizeMode = PictureBoxSizeMode.Zoom,
            Size = new Size(boxSize, boxSize),
            Cursor = Cursors.Hand,
            Margin = new Padding(8, 0, 8, 0)
        };
    }

    public static Button CreatePrintButton()
    {
        const int iconSize = 24;
        var icon = Create(iconSize);
        // With iconSize 24 the width is max(42, 42) = 42 and the height is max(34, 34) = 34, so
        // the padding formulas and the minimums agree.
        return new Button
        {
            Image = icon,
            ImageAlign = ContentAlignment.MiddleCenter,
            Text = "",
            Width = Math.Max(42, iconSize + 18),
            Height = Math.Max(34, iconSize + 10),
            AutoSize = false,
            UseVisualStyleBackColor = false,
            FlatStyle = FlatStyle.Flat
        };
    }
}
