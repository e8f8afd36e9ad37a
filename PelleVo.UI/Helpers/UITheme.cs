/*
 * Supplies shared WinForms styling: a grey form background, a primary-button look and an
 * application icon. The icon is built once from the first logo image found beside the executable
 * or in its Images folder, with an app.ico there or under Resources used only when no logo exists.
 * It is cached as a template and handed out only as clones, so callers can dispose their copy. If
 * nothing loads, null is returned and forms keep the Windows default icon.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace PelleVo.UI.Helpers;

/// <summary>Central UI styling — uses existing app colours where already defined.</summary>
public static class UITheme
{
    public const int ButtonHeight = 36;

    /// <summary>Slightly grey canvas behind panels and controls.</summary>
    public static Color FormBackColor => Color.FromArgb(240, 242, 245);

    /// <summary>Primary action button — existing Save-company button colour.</summary>
    public static Color PrimaryButtonBack => Color.FromArgb(0, 122, 204);

    /// <summary>Readable foreground on <see cref="PrimaryButtonBack"/>.</summary>
    public static Color PrimaryButtonFore => Color.White;

    /// <summary>
    /// Cached icon shared by CreateAppIcon and ApplyIcon; it is rebuilt when it no longer yields a
    /// handle.
    /// </summary>
    private static Icon? _appIconTemplate;

    /// <summary>Logo mark-only icon: square crop when art is square, else ink bbox + margin → multi-size .ico.</summary>
    public static Icon? CreateAppIcon()
    {
        Icon? template = GetAppIconTemplate();
        return template?.Clone() as Icon;
    }

    private static Icon? GetAppIconTemplate()
    {
        if (_appIconTemplate != null)
        {
            try
            {
                // Reading Handle throws when the cached icon can no longer be used, for instance
                // after it was disposed; it is then disposed again quietly and dropped so the
                // search below builds a fresh one.
                _ = _appIconTemplate.Handle;
                return _appIconTemplate;
            }
            catch
            {
                try
                {
                    _appIconTemplate.Dispose();
                }
                catch
                {
                    // ignore
                }

                _appIconTemplate = null;
            }
        }

        try
        {
            string dir = AppPaths.ExecutableDirectory;
            string[] logoNames =
            {
                "cb-erp-pro-logo.png",
                "dorrevia-logo.png",
                "DorreVia SmartPOS Logo.png",
                "DorreVia SmartPOS Logo.jpg",
                "DorreVia SmartPOS Logo.jpeg"
            };

            foreach (string name in logoNames)
            {
                foreach (string rel in new[] { name, Path.Combine("Images", name) })
                {
                    string fullPath = Path.Combine(dir, rel);
                    if (!File.Exists(fullPath))
                    {
                        continue;
                    }

                    // An exception while decoding or building goes to the outer catch, so a broken
                    // first logo ends the search with null instead of trying later names or
                    // app.ico.
                    _appIconTemplate = BuildMultiSizeIcon(fullPath);
                    return _appIconTemplate;
                }
            }

            string icoPath = Path.Combine(dir, "app.ico");
            if (File.Exists(icoPath))
            {
                _appIconTemplate = new Icon(icoPath);
                return _appIconTemplate;
            }

            icoPath = Path.Combine(dir, "Resources", "app.ico");
            if (File.Exists(icoPath))
            {
                _appIconTemplate = new Icon(icoPath);
                return _appIconTemplate;
            }
        }
        catch
        {
            // missing or invalid image → Windows default for form/taskbar
        }

        return null;
    }

    /// <summary>
    /// A pixel is ink when it is not nearly transparent (alpha at least 20) and not near-white
    /// (some channel at or below 245); e.g. (250,250,240) is ink because blue is 240, while
    /// (250,250,250) is background.
    /// </summary>
    private static bool IsLogoInk(Color c) =>
        c.A >= 20 && (c.R <= 245 || c.G <= 245 || c.B <= 245);

    /// <summary>
    /// Left mini-mark: ink bbox within the left part of the banner, padded and cropped to a square.
    /// </summary>
    private static Bitmap ExtractLogoMark(Bitmap src)
    {
        // The first pass looks for ink only in the left 38% of the width, at least one column; on
        // a 1600-pixel banner that is columns 0 to 607.
        int searchMax = Math.Max(1, src.Width * 38 / 100);

        int minX = src.Width, minY = src.Height, maxX = 0, maxY = 0;
        bool found = false;

        for (int y = 0; y < src.Height; y++)
        {
            for (int x = 0; x < searchMax; x++)
            {
                if (!IsLogoInk(src.GetPixel(x, y)))
                {
                    continue;
                }

                found = true;
                if (x < minX) minX = x;
                if (y < minY) minY = y;
                if (x > maxX) maxX = x;
                if (y > maxY) maxY = y;
            }
        }

        if (!found)
        {
            int s = Math.Min(src.Width, src.Height);
            return src.Clone(new Rectangle(0, 0, s, s), PixelFormat.Format32bppArgb);
        }

        // The second pass walks columns right from minX up to 55% of the width within the ink
        // rows, growing maxX over inked columns; a blank run of minGapToKeep columns past maxX
        // ends the mark just before the run. At width 1600 the run must be max(12, 20) = 20
        // columns and the scan stops at column 880.
        int gapRun = -1;
        int gapLen = 0;
        int minGapToKeep = Math.Max(12, src.Width / 80);
        int scanMaxX = Math.Min(src.Width * 55 / 100, src.Width);

        for (int x = minX; x < scanMaxX; x++)
        {
            bool hasInk = false;
            for (int y = minY; y <= maxY; y++)
            {
                if (IsLogoInk(src.GetPixel(x, y)))
                {
                    hasInk = true;
                    break;
                }
            }

            if (!hasInk)
            {
                if (gapRun < 0)
                {
                    gapRun = x;
                }

                gapLen++;
                if (gapLen >= minGapToKeep && x > maxX)
                {
                    maxX = gapRun - 1;
                    break;
                }

                continue;
            }

            gapRun = -1;
            gapLen = 0;
            if (x > maxX)
            {
                maxX = x;
            }
        }

        // Padding is one eighteenth of the mark width, at least 8 pixels, clamped to the image; a
        // 180-pixel-wide mark gets max(8, 10) = 10 pixels on each side.
        int pad = Math.Max(8, (maxX - minX) / 18);
        minX = Math.Max(0, minX - pad);
        minY = Math.Max(0, minY - pad);
        maxX = Math.Min(src.Width - 1, maxX + pad);
        maxY = Math.Min(src.Height - 1, maxY + pad);

        int w = maxX - minX + 1;
        int h = maxY - minY + 1;
        // The square uses the larger padded side, centred on the box, shifted to stay inside the
        // image and shrunk if still too big. On 1600×400 with box x 40–239, y 50–349: side 300,
        // centre (140, 200), left clamps from -10 to 0, top 50.
        int side = Math.Max(w, h);
        int cx = minX + w / 2;
        int cy = minY + h / 2;
        int left = Math.Clamp(cx - side / 2, 0, Math.Max(0, src.Width - side));
        int top = Math.Clamp(cy - side / 2, 0, Math.Max(0, src.Height - side));
        side = Math.Min(side, Math.Min(src.Width - left, src.Height - top));

        return src.Clone(new Rectangle(left, top, side, side), PixelFormat.Format32bppArgb);
    }

    /// <summary>
    /// If the logo is already square, use it as-is; otherwise extract mark from full banner.
    /// </summary>
    private static Bitmap PrepareIconBitmap(Bitmap src)
    {
        // Height is guarded against zero; a ratio from 0.9 to 1.1 counts as square and is only
        // centre-cropped, e.g. 500×480 gives 1.04 and a 480 square at x 10, y 0.
        double aspect = (double)src.Width / Math.Max(1, src.Height);
        if (aspect >= 0.9 && aspect <= 1.1)
        {
            int side = Math.Min(src.Width, src.Height);
            int rx = (src.Width - side) / 2;
            int ry = (src.Height - side) / 2;
            return src.Clone(new Rectangle(rx, ry, side, side), PixelFormat.Format32bppArgb);
        }

        return ExtractLogoMark(src);
    }

    /// <summary>
    /// Writes one 32-bit DIB frame: a 40-byte BITMAPINFOHEADER, pixel rows bottom-up, then the AND
    /// mask. Format32bppArgb bytes sit in memory as blue, green, red, alpha, the order the DIB
    /// expects, so no swapping is needed.
    /// </summary>
    private static byte[] EncodeBmpIconFrame(Bitmap bmp)
    {
        int w = bmp.Width;
        int h = bmp.Height;
        int stride = w * 4;
        byte[] pixels = new byte[stride * h];
        BitmapData bd = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            Marshal.Copy(bd.Scan0, pixels, 0, pixels.Length);
        }
        finally
        {
            bmp.UnlockBits(bd);
        }

        using MemoryStream frame = new();
        using BinaryWriter bw = new(frame);
        bw.Write(40);
        bw.Write(w);
        // ICO frames record twice the image height because colour rows and AND mask are counted
        // together.
        bw.Write(h * 2);
        bw.Write((short)1);
        bw.Write((short)32);
        bw.Write(0);
        bw.Write(stride * h);
        bw.Write(0);
        bw.Write(0);
        bw.Write(0);
        bw.Write(0);

        for (int y = h - 1; y >= 0; y--)
        {
            int row = y * stride;
            for (int x = 0; x < w; x++)
            {
                int i = row + x * 4;
                bw.Write(pixels[i]);
                bw.Write(pixels[i + 1]);
                bw.Write(pixels[i + 2]);
                bw.Write(pixels[i + 3]);
            }
        }

        // Mask rows use 1 bit per pixel padded to whole 4-byte units: width 24 gives
        // ((24+31)/32)×4 = 4 bytes; the mask is written as zeros.
        int maskRowBytes = ((w + 31) / 32) * 4;
        bw.Write(new byte[maskRowBytes * h]);
        bw.Flush();
        return frame.ToArray();
    }

    /// <summary>Builds a classic multi-image ICO (BMP frames) — avoids PNG-ICO corner cropping.</summary>
    private static Icon? BuildMultiSizeIcon(string pngPath)
    {
        using Bitmap original = new(pngPath);
        using Bitmap square = PrepareIconBitmap(original);

        int[] sizes = { 16, 24, 32, 48, 64, 128, 256 };
        List<byte[]> frames = new();

        foreach (int size in sizes)
        {
            using Bitmap canvas = new(size, size, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(canvas))
            {
                // Filling white first makes every frame opaque with a white background instead of
                // transparent.
                g.Clear(Color.White);
                g.CompositingMode = CompositingMode.SourceOver;
                g.CompositingQuality = CompositingQuality.HighQuality;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = SmoothingMode.HighQuality;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                // An inset of size/32 pixels, at least 1, keeps the art off the edges: 16 px gets
                // a 1-pixel border and a 14-pixel image, 256 px an 8-pixel border and 240.
                int insetPx = Math.Max(1, size / 32);
                g.DrawImage(square, new Rectangle(insetPx, insetPx, size - insetPx * 2, size - insetPx * 2));
            }

            frames.Add(EncodeBmpIconFrame(canvas));
        }

        using MemoryStream file = new();
        using (BinaryWriter bw = new(file))
        {
            bw.Write((short)0);
            bw.Write((short)1);
            bw.Write((short)sizes.Length);

            // Frame data starts after the 6-byte header and one 16-byte entry per image, 6 + 16 ×
            // 7 = 118 here; each later offset adds the previous frame's length.
            int offset = 6 + 16 * sizes.Length;
            for (int i = 0; i < sizes.Length; i++)
            {
                int size = sizes[i];
                // Width and height are single bytes, so 256 is written as 0, as the ICO format
                // defines.
                bw.Write((byte)(size >= 256 ? 0 : size));
                bw.Write((byte)(size >= 256 ? 0 : size));
                bw.Write((byte)0);
                bw.Write((byte)0);
                bw.Write((short)1);
                bw.Write((short)32);
                bw.Write(frames[i].Length);
                bw.Write(offset);
                offset += frames[i].Length;
            }

            foreach (byte[] frame in frames)
            {
                bw.Write(frame);
            }

            bw.Flush();

            // The rewound stream is loaded and a clone returned, so the result does not depend on
            // the disposed icon or stream.
            file.Position = 0;
            using Icon loaded = new(file);
            return loaded.Clone() as Icon;
        }
    }

    public static void ApplyPrimaryButton(Button btn)
    {
        btn.Height = ButtonHeight;
        btn.FlatStyle = FlatStyle.Flat;
        btn.FlatAppearance.BorderSize = 0;
        btn.BackColor = PrimaryButtonBack;
        btn.ForeColor = PrimaryButtonFore;
        btn.Font = new Font(btn.Font.FontFamily, 9.5f, FontStyle.Bold);
    }

    public static void ApplyIcon(Form form)
    {
        try
        {
            // ShowIcon is set before loading, so a form still shows the default icon when none is
            // found; any failure leaves the form's current icon.
            form.ShowIcon = true;
            Icon? template = GetAppIconTemplate();
            if (template == null)
            {
                return;
            }

            form.Icon = template.Clone() as Icon;
        }
        catch
        {
            // ignore if icon cannot be loaded
        }
    }

    public static void ApplyForm(Form form)
    {
        form.BackColor = FormBackColor;
        ApplyIcon(form);
    }
}
