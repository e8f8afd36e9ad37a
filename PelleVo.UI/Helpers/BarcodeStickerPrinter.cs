using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Globalization;

namespace PelleVo.UI.Helpers;

/// <summary>
/// Classic (no template) product stickers drawn with GDI: one print row holds
/// <see cref="BarcodeStickerLayout.LabelsPerRow"/> stickers of WidthMm × HeightMm, each with the
/// lines the layout shows (shop, product, unit, code, code text, item code, batch, HSN, MRP / SP,
/// packed / expiry dates). The code is a Code 128 barcode, or a QR code for QR labels. Text is
/// drawn at points, not in rectangles.
/// </summary>
public static class BarcodeStickerPrinter
{
    private const float PreviewPxPerMm = 8f;
    private const float MmPerPt = 25.4f / 72f;

    /// <summary>One print row as a bitmap (8 px per mm, narrower when it would pass <paramref name="maxBoardWidthPx"/>).</summary>
    public static Bitmap RenderPreviewRowBitmap(BarcodeStickerPayload payload, BarcodeStickerLayout layout, int maxBoardWidthPx = 0, bool qr = false)
    {
        var cols = Math.Max(1, layout.LabelsPerRow);
        var rowWidthMm = (float)(layout.WidthMm * cols);
        var scale = maxBoardWidthPx > 0 ? Math.Min(PreviewPxPerMm, maxBoardWidthPx / rowWidthMm) : PreviewPxPerMm;
        var bmp = new Bitmap(Math.Max(1, (int)Math.Ceiling(rowWidthMm * scale)), Math.Max(1, (int)Math.Ceiling(layout.HeightMm * scale)));
        // The resolution makes one millimetre `scale` pixels, so the drawing below works in
        // millimetres and point-sized fonts keep their size relative to the sticker.
        bmp.SetResolution(scale * 25.4f, scale * 25.4f);
        using var g = Graphics.FromImage(bmp);
        g.Clear(Color.White);
        g.PageUnit = GraphicsUnit.Millimeter;
        DrawRow(g, payload, layout, cols, qr, scale);
        return bmp;
    }

    /// <summary>
    /// Prints <paramref name="copies"/> stickers, one row per page, on the named printer (null: the
    /// default printer). The page is the row: width × labels per row by height.
    /// </summary>
    public static void Print(BarcodeStickerPayload payload, int copies, string? printerName, BarcodeStickerLayout layout, bool qr = false)
    {
        var cols = Math.Max(1, layout.LabelsPerRow);
        copies = Math.Max(1, copies);
        var printed = 0;
        using var doc = new PrintDocument { DocumentName = qr ? "QR stickers" : "Barcode stickers" };
        if (!string.IsNullOrWhiteSpace(printerName))
            doc.PrinterSettings.PrinterName = printerName;
        // Paper sizes are in hundredths of an inch.
        doc.DefaultPageSettings.PaperSize = new PaperSize("Sticker row",
            (int)Math.Round(layout.WidthMm * cols / 0.254), (int)Math.Round(layout.HeightMm / 0.254));
        doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        doc.OriginAtMargins = false;
        doc.PrintPage += (_, e) =>
        {
            var g = e.Graphics!;
            g.PageUnit = GraphicsUnit.Millimeter;
            // The last row holds only the stickers left, e.g. 7 copies at 3 per row print 3, 3, 1.
            var inRow = Math.Min(cols, copies - printed);
            DrawRow(g, payload, layout, inRow, qr, 0f);
            printed += inRow;
            e.HasMorePages = printed < copies;
        };
        doc.Print();
    }

    /// <summary>
    /// Draws <paramref name="count"/> stickers side by side in millimetre units; the codes are
    /// rendered at <paramref name="pxPerMm"/> (0 when printing: 12 px per mm).
    /// </summary>
    private static void DrawRow(Graphics g, BarcodeStickerPayload p, BarcodeStickerLayout layout, int count, bool qr, float pxPerMm)
    {
        for (var i = 0; i < count; i++)
            DrawSticker(g, p, layout, (float)(i * layout.WidthMm), qr, pxPerMm);
    }

    private static void DrawSticker(Graphics g, BarcodeStickerPayload p, BarcodeStickerLayout l, float left, bool qr, float pxPerMm)
    {
        var w = (float)l.WidthMm;
        var h = (float)l.HeightMm;
        var y = 0.8f;
        var inv = CultureInfo.InvariantCulture;

        void Line(string text, float pt, bool bold)
        {
            if (string.IsNullOrWhiteSpace(text) || y >= h)
                return;
            using var font = new Font("Arial", Math.Max(3f, pt), bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Point);
            // Centred by its measured width (millimetres, the page unit).
            var textW = g.MeasureString(text, font).Width;
            g.DrawString(text, font, Brushes.Black, left + Math.Max(0.3f, (w - textW) / 2f), y);
            y += pt * MmPerPt * 1.2f;
        }

        var unit = (p.UnitValue + " " + p.MeasureUnitCode).Trim();
        if (l.ShowShopName) Line(p.ShopName, l.FontShopPt, l.BoldShop);
        if (l.ShowProductName) Line(p.ProductName, l.FontProductPt, l.BoldProduct);
        if (l.ShowUnit) Line(unit, l.FontProductPt, false);

        var scanCode = l.IncludeUnitInScanCode && p.MeasureUnitCode.Length > 0 ? p.BarcodeId + "-" + p.MeasureUnitCode : p.BarcodeId;
        if (l.ShowBarcode && scanCode.Length > 0 && y < h)
        {
            // The code takes BarcodeHeightPercent of the sticker height; a QR code is square.
            var codeH = (float)(h * l.BarcodeHeightPercent / 100.0);
            var codeW = qr ? codeH : w - 2f;
            var px = Math.Max(1f, pxPerMm > 0 ? pxPerMm : 12f);
            using var code = qr
                ? StickerCanvasControl.BuildQrBitmap(scanCode, Math.Max(21, (int)(codeH * px)))
                : StickerCanvasControl.BuildCode128Bitmap(scanCode, Math.Max(8, (int)(codeW * px)), Math.Max(8, (int)(codeH * px)));
            var state = g.Save();
            g.InterpolationMode = InterpolationMode.NearestNeighbor;
            g.PixelOffsetMode = PixelOffsetMode.Half;
            g.DrawImage(code, new RectangleF(left + (w - codeW) / 2f, y, codeW, codeH));
            g.Restore(state);
            y += codeH + 0.4f;
        }

        if (l.ShowBarcodeText) Line(scanCode, l.FontHriPt, false);
        if (l.ShowItemCode) Line(p.ItemCode.Length > 0 ? "CODE: " + p.ItemCode : "", l.FontItemCodePt, false);
        if (l.ShowBatchNumber) Line(p.BatchNumber.Length > 0 ? "BATCH: " + p.BatchNumber : "", l.FontItemCodePt, false);
        if (l.ShowHsn) Line(p.HsnCode.Length > 0 ? "HSN: " + p.HsnCode : "", l.FontItemCodePt, false);
        var prices = string.Join("  ", new[]
        {
            l.ShowMrp && p.MRP > 0 ? "MRP Rs." + p.MRP.ToString("0.00", inv) : "",
            l.ShowSellingPrice && p.SellingPrice > 0 ? "SP Rs." + p.SellingPrice.ToString("0.00", inv) : ""
        }.Where(s => s.Length > 0));
        Line(prices, l.FontPricePt, l.BoldPrice);
        var dates = string.Join("  ", new[]
        {
            l.ShowPackedDate && p.PackedDate > DateTime.MinValue ? "PKD " + p.PackedDate.ToString("dd-MM-yyyy", inv) : "",
            l.ShowExpiryDate && p.ExpiryDate > DateTime.MinValue ? "EXP " + p.ExpiryDate.ToString("dd-MM-yyyy", inv) : ""
        }.Where(s => s.Length > 0));
        Line(dates, l.FontDatePt, l.BoldDate);
    }
}
