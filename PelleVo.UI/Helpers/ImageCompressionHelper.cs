/*
 * Prepares images for upload. Each public Compress method picks a size limit and a fallback file
 * name, then loads the file, optionally trims near-white margins, and scales the image down.
 * Scaling keeps the aspect ratio and stops once neither side exceeds the limit. The result is
 * encoded as JPEG at quality 85, except that PNG/GIF business marks and PNG/GIF/WebP stickers
 * become lossless PNG. The returned name is the source file's base name with a .jpg or .png
 * extension. Every intermediate image is disposed, so only the byte array leaves. ImageDrawHelper
 * separately paints an image to fill a rectangle by centre-cropping it.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace PelleVo.UI.Helpers;

/// <summary>Resize product / document images before upload (max 1200px, JPEG).</summary>
public static class ImageCompressionHelper
{
    public const int MaxEdgePx = 1200;
    public const int HeroWebMaxEdgePx = 1920;
    public const int HeroMobileMaxEdgePx = 1080;
    public const int OfferWebMaxEdgePx = 880;
    public const int OfferMobileMaxEdgePx = 1080;
    public const int LogoMaxEdgePx = 800;
    public const int DocumentMaxEdgePx = 1600;
    public const int StickerMaxEdgePx = 800;
    /// <summary>
    /// This is held as a long because that is the type the EncoderParameter overload used in
    /// EncodeJpeg takes for Quality.
    /// </summary>
    public const long JpegQuality = 85L;

    public static (byte[] Bytes, string FileName) CompressImageFile(string sourcePath) =>
        CompressImageFile(sourcePath, MaxEdgePx, "product");

    public static (byte[] Bytes, string FileName) CompressHeroBannerWebFile(string sourcePath) =>
        CompressImageFile(sourcePath, HeroWebMaxEdgePx, "banner-web", trimNearWhite: true);

    public static (byte[] Bytes, string FileName) CompressHeroBannerMobileFile(string sourcePath) =>
        CompressImageFile(sourcePath, HeroMobileMaxEdgePx, "banner-mobile");

    public static (byte[] Bytes, string FileName) CompressHeroBannerAppFile(string sourcePath) =>
        CompressImageFile(sourcePath, HeroMobileMaxEdgePx, "banner-app");

    public static (byte[] Bytes, string FileName) CompressOfferWebFile(string sourcePath) =>
        CompressImageFile(sourcePath, OfferWebMaxEdgePx, "offer-web");

    public static (byte[] Bytes, string FileName) CompressOfferMobileFile(string sourcePath) =>
        CompressImageFile(sourcePath, OfferMobileMaxEdgePx, "offer-mobile");

    public static (byte[] Bytes, string FileName) CompressLogoFile(string sourcePath) =>
        CompressImageFile(sourcePath, LogoMaxEdgePx, "ecomm-logo");

    public static (byte[] Bytes, string FileName) CompressDocumentFile(string sourcePath) =>
        CompressImageFile(sourcePath, DocumentMaxEdgePx, "invoice");

    /// <summary>Company logo / signature — PNG or GIF stay lossless (preserves logo text).</summary>
    public static (byte[] Bytes, string FileName) CompressBusinessMarkFile(string sourcePath)
    {
        // The extension is lower-cased without its dot, so "Mark.PNG" gives "png". The fallback
        // name applies only when the path has no base name.
        var ext = Path.GetExtension(sourcePath).TrimStart('.').ToLowerInvariant();
        if (ext is "png" or "gif")
            return CompressAsPngFile(sourcePath, LogoMaxEdgePx, ext == "gif" ? "signature" : "logo");
        return CompressImageFile(sourcePath, LogoMaxEdgePx, "logo");
    }

    public static (byte[] Bytes, string FileName, string Extension) CompressStickerFile(string sourcePath)
    {
        var ext = Path.GetExtension(sourcePath).TrimStart('.').ToLowerInvariant();
        // WebP input is also re-encoded to PNG. The third element tells the caller which format
        // the bytes are in.
        if (ext is "png" or "gif" or "webp")
        {
            var (b, n) = CompressAsPngFile(sourcePath, StickerMaxEdgePx, "sticker");
            return (b, n, "png");
        }

        var (jb, jn) = CompressImageFile(sourcePath, StickerMaxEdgePx, "sticker");
        return (jb, jn, "jpeg");
    }

    public static (byte[] Bytes, string FileName) CompressImageFile(
        string sourcePath,
        int maxEdgePx,
        string defaultBaseName) =>
        CompressImageFile(sourcePath, maxEdgePx, defaultBaseName, trimNearWhite: false);

    public static (byte[] Bytes, string FileName) CompressImageFile(
        string sourcePath,
        int maxEdgePx,
        string defaultBaseName,
        bool trimNearWhite)
    {
        using var src = Image.FromFile(sourcePath);
        // The untrimmed path clones the source so that working and src can both be disposed
        // independently.
        using var working = trimNearWhite
            ? TrimNearWhiteMargins(src)
            : (Image)src.Clone();
        using var img = ResizeIfNeeded(working, maxEdgePx);
        var baseName = Path.GetFileNameWithoutExtension(sourcePath);
        // The default base name is used only when the path yields a blank file name.
        if (string.IsNullOrWhiteSpace(baseName)) baseName = defaultBaseName;
        return (EncodeJpeg(img), baseName + ".jpg");
    }

    private static (byte[] Bytes, string FileName) CompressAsPngFile(
        string sourcePath,
        int maxEdgePx,
        string defaultBaseName)
    {
        using var src = Image.FromFile(sourcePath);
        using var img = ResizeIfNeeded(src, maxEdgePx);
        var baseName = Path.GetFileNameWithoutExtension(sourcePath);
        if (string.IsNullOrWhiteSpace(baseName)) baseName = defaultBaseName;
        using var ms = new MemoryStream();
        img.Save(ms, ImageFormat.Png);
        return (ms.ToArray(), baseName + ".png");
    }

    private static byte[] EncodeJpeg(Image image)
    {
        using var ms = new MemoryStream();
        // The JPEG codec is looked up so quality 85 can be applied. If no codec is found, the save
        // falls back to the default quality.
        var jpeg = ImageCodecInfo.GetImageEncoders()
            .FirstOrDefault(x => x.FormatID == ImageFormat.Jpeg.Guid);
        if (jpeg != null)
        {
            using var ep = new EncoderParameters(1);
            ep.Param[0] = new EncoderParameter(Encoder.Quality, JpegQuality);
            image.Save(ms, jpeg, ep);
        }
        else
        {
            image.Save(ms, ImageFormat.Jpeg);
        }

        return ms.ToArray();
    }

    /// <summary>
    /// Crops uniform white / near-white exterior margins (common on pasted banner art).
    /// Keeps interior artwork; returns <paramref name="src"/> clone if nothing to trim.
    /// </summary>
    private static Image TrimNearWhiteMargins(Image src, int threshold = 248)
    {
        var w = src.Width;
        var h = src.Height;
        // Images smaller than 8 px on either side are never trimmed.
        if (w < 8 || h < 8)
            return (Image)src.Clone();

        // Pixels are read from a Bitmap copy, which is disposed on return. A successful crop
        // returns a separate Bitmap made by Clone.
        using var bmp = new Bitmap(src);
        int left = w, top = h, right = -1, bottom = -1;
        for (var y = 0; y < h; y++)
        {
            for (var x = 0; x < w; x++)
            {
                var c = bmp.GetPixel(x, y);
                // Nearly transparent pixels (alpha under 16) count as background, just like
                // near-white ones.
                if (c.A < 16) continue;
                // A pixel is background only when all three channels reach the threshold, 248 by
                // default.
                if (c.R >= threshold && c.G >= threshold && c.B >= threshold)
                    continue;
                if (x < left) left = x;
                if (y < top) top = y;
                if (x > right) right = x;
                if (y > bottom) bottom = y;
            }
        }

        // If right is still -1, every pixel was background and there is nothing to keep.
        if (right < 0)
            return (Image)src.Clone();

        // Two pixels of padding are added, clamped to the image. For content spanning x 100–899 in
        // a 1000 px width, the crop runs from 98 to 901, so nw is 804.
        left = Math.Max(0, left - 2);
        top = Math.Max(0, top - 2);
        right = Math.Min(w - 1, right + 2);
        bottom = Math.Min(h - 1, bottom + 2);
        var nw = right - left + 1;
        var nh = bottom - top + 1;
        // A crop that would remove two pixels or fewer on both axes is not worth doing.
        if (nw >= w - 2 && nh >= h - 2)
            return (Image)src.Clone();
        // A result under 40 px on either side is rejected, so a stray mark cannot shrink the
        // banner to a speck.
        if (nw < 40 || nh < 40)
            return (Image)src.Clone();

        var rect = new Rectangle(left, top, nw, nh);
        return bmp.Clone(rect, bmp.PixelFormat);
    }

    private static Image ResizeIfNeeded(Image src, int maxEdge)
    {
        int w = src.Width, h = src.Height;
        // A clone is returned even when no resize is needed, so the caller can always dispose the
        // result on its own.
        if (w <= maxEdge && h <= maxEdge)
            return (Image)src.Clone();

        // Taking the smaller ratio keeps both sides within the limit, e.g. 3000×2000 at 1200 gives
        // scale 0.4 and an output of 1200×800.
        var scale = Math.Min((double)maxEdge / w, (double)maxEdge / h);
        // The floor of 1 stops extreme aspect ratios from rounding to zero, e.g. 5000×2 gives
        // 1200×0.48, which becomes 1200×1.
        int nw = Math.Max(1, (int)Math.Round(w * scale));
        int nh = Math.Max(1, (int)Math.Round(h * scale));

        var bmp = new Bitmap(nw, nh);
        // DPI metadata is copied from the source so the resized image keeps the same resolution
        // tags.
        bmp.SetResolution(src.HorizontalResolution, src.VerticalResolution);
        using (var g = Graphics.FromImage(bmp))
        {
            g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            // Clearing to transparent keeps the alpha channel intact for the PNG path.
            g.Clear(System.Drawing.Color.Transparent);
            g.DrawImage(src, 0, 0, nw, nh);
        }

        return bmp;
    }
}

internal static class ImageDrawHelper
{
    /// <summary>Center-crop draw so source image fills the destination rectangle (cover).</summary>
    public static void DrawCover(Graphics g, Image img, Rectangle dest)
    {
        // Zero-sized images or destinations draw nothing instead of dividing by zero.
        if (img.Width <= 0 || img.Height <= 0 || dest.Width <= 0 || dest.Height <= 0)
            return;

        var srcAspect = (float)img.Width / img.Height;
        var dstAspect = (float)dest.Width / dest.Height;
        Rectangle srcRect;
        // For a source wider than the target, full height is used and the width is cropped around
        // the centre. For example, 1600×900 into a square gives newW 900 and x 350.
        if (srcAspect > dstAspect)
        {
            var newH = img.Height;
            var newW = Math.Max(1, (int)Math.Round(newH * dstAspect));
            var x = Math.Max(0, (img.Width - newW) / 2);
            srcRect = new Rectangle(x, 0, newW, newH);
        }
        else
        {
            // For a source taller than the target, or of the same shape, full width is used and
            // the height is cropped around the centre.
            var newW = img.Width;
            var newH = Math.Max(1, (int)Math.Round(newW / dstAspect));
            var y = Math.Max(0, (img.Height - newH) / 2);
            srcRect = new Rectangle(0, y, newW, newH);
        }

        g.DrawImage(img, dest, srcRect, GraphicsUnit.Pixel);
    }
}
