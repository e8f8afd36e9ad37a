/*
 * Builds and drives the classic GDI invoice print: CreatePrintDocument wraps an InvoiceLayout in a
 * PrintDocument, and ShowPreview, PrintDirect and TrySavePdf send that document to a preview
 * dialog, a printer or the Windows PDF printer. InvoiceLayout reads the invoice, party and lines
 * JSON once, decides which GST columns, images and rows to show, and PrintPage draws one page per
 * call, keeping the next line index between calls. BeginPrint resets that index, so each preview
 * or print pass starts again from the header. The static flag, paper, round-off, logo, signature
 * and UPI helpers are also used by the template printer, and several read the session bootstrap
 * settings at draw time.
 */
using System.Drawing.Printing;
using System.Globalization;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Models.Auth;
using PelleVo.Services;
using ZXing;

namespace PelleVo.UI.Helpers;

/// <summary>
/// The classic (GDI) invoice: a PrintDocument drawn from the invoice payload
/// (<c>invoice</c>, <c>lines</c>, <c>party</c>), its preview, direct print and PDF save, and the
/// invoice print settings, logo and signature that the template printer shares.
/// Text is drawn at points, not in layout rectangles.
/// </summary>
public static class InvoicePrintHelper
{
    private const string PdfPrinterName = "Microsoft Print to PDF";

    public static bool IsThermalPaper(string? paperSize) => PrinterSettingsHelper.IsThermalPaper(paperSize);

    /// <summary>Paper in hundredths of an inch: A4, A5 (default), 80mm and 58mm rolls.</summary>
    public static PaperSize ResolvePaperSize(string? billPaperSize)
    {
        // Null becomes empty, so an unset size falls through every check to A5.
        var p = (billPaperSize ?? "").Trim().ToUpperInvariant();
        // The 58 mm check must come before IsThermalPaper, which may also accept these names and
        // would otherwise return the 80 mm roll.
        if (p is "58MM" or "THERMAL_58") return new PaperSize("58mm", 228, 1100);
        if (IsThermalPaper(p)) return new PaperSize("80mm", 315, 1100);
        if (p == "A4") return new PaperSize("A4", 827, 1169);
        return new PaperSize("A5", 583, 827);
    }

    public static bool IsInvoiceShowShipToEnabled(BootstrapPayload? bootstrap) => Flag(bootstrap, "InvoiceShowShipTo", false);
    public static bool IsBillingShowShippingChargesEnabled(BootstrapPayload? bootstrap) => Flag(bootstrap, "BillingShowShippingCharges", false);
    public static bool IsInvoiceShowWalkInPartySectionEnabled(BootstrapPayload? bootstrap) => Flag(bootstrap, "InvoiceShowWalkInPartySection", true);
    public static bool IsBillingRoundOffGrandTotalEnabled(BootstrapPayload? bootstrap) => Flag(bootstrap, "BillingRoundOffGrandTotal", false);
    public static bool IsBillingPrintProductCountSummaryEnabled(BootstrapPayload? bootstrap) => Flag(bootstrap, "BillingPrintProductCountSummary", false);
    public static bool IsInvoiceShowBusinessGstEnabled(BootstrapPayload? bootstrap) => Flag(bootstrap, "InvoiceShowBusinessGst", true);
    public static bool IsInvoiceShowDiscountPercentEnabled(BootstrapPayload? bootstrap) => Flag(bootstrap, "InvoiceShowDiscountPercent", true);

    /// <summary>
    /// Reads a bootstrap setting as a yes/no; "true", "1" and "yes" give true, "false", "0" and
    /// "no" give false, in any case. Missing settings, blank values and anything else (e.g.
    /// "maybe") give the fallback.
    /// </summary>
    private static bool Flag(BootstrapPayload? bootstrap, string key, bool fallback)
    {
        if (bootstrap?.Settings is not { } s || !s.TryGetValue(key, out var v) || string.IsNullOrWhiteSpace(v)) return fallback;
        var t = v.Trim();
        if (t.Equals("true", StringComparison.OrdinalIgnoreCase) || t == "1" || t.Equals("yes", StringComparison.OrdinalIgnoreCase)) return true;
        if (t.Equals("false", StringComparison.OrdinalIgnoreCase) || t == "0" || t.Equals("no", StringComparison.OrdinalIgnoreCase)) return false;
        return fallback;
    }

    /// <summary>"Walk-in Customer" / "Walk-in Dealer" (the names billing saves for no party).</summary>
    public static bool IsWalkInPartyName(string? name)
    {
        // Spaces and hyphens are removed before the prefix test, so "Walk-in Customer", "Walk In
        // Dealer" and "walkin" all match.
        var n = (name ?? "").Trim().Replace(" ", "").Replace("-", "");
        return n.StartsWith("walkin", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// With round-off on, a stored round-off is printed as is; an unrounded total is rounded to
    /// whole units at print. With it off, no round-off row is printed.
    /// </summary>
    public static (decimal grandTotal, decimal roundOff) ResolvePrintedGrandTotal(decimal grandTotal, decimal roundOff, bool showRoundOff)
    {
        if (!showRoundOff) return (grandTotal, 0m);
        // A round-off already stored on the invoice wins; only a zero one (within 0.0001) triggers
        // rounding here.
        if (Math.Abs(roundOff) > 0.0001m) return (grandTotal, roundOff);
        // Example: 1234.56 becomes 1235 with round-off 0.44; 1234.50 rounds away from zero to 1235
        // with round-off 0.50; 1234.40 gives 1234 and -0.40.
        var rounded = Math.Round(grandTotal, 0, MidpointRounding.AwayFromZero);
        return (rounded, rounded - grandTotal);
    }

    /// <summary>Logo bytes when the business prints its logo and has one saved; else null.</summary>
    public static async Task<byte[]?> LoadInvoiceLogoBytesAsync(DorreViaApiClient api, JsonElement? business)
    {
        // No logo unless the business object exists, PrintLogoOnInvoice reads as true and a logo
        // path is stored; only then is the server asked for the bytes.
        if (business is not { ValueKind: JsonValueKind.Object } b) return null;
        if (!b.TryGetPropertyInsensitive("PrintLogoOnInvoice", out var on) || !IsTrue(on)) return null;
        if (!b.TryGetPropertyInsensitive("InvoiceLogoImagePath", out var p) || string.IsNullOrWhiteSpace(p.ToString())) return null;
        try
        {
            api.SetBearerToken(SessionContext.BearerToken);
            // Any failure, including a network error, ends in null so the invoice prints without
            // the logo; an empty download is treated the same.
            var bytes = await api.GetBinaryAsync("/media/invoice-logo").ConfigureAwait(true);
            return bytes is { Length: > 0 } ? bytes : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Same as the logo download but with no business switch: a signature is printed whenever the
    /// server returns non-empty bytes.
    /// </summary>
    public static async Task<byte[]?> LoadInvoiceSignatureBytesAsync(DorreViaApiClient api)
    {
        try
        {
            api.SetBearerToken(SessionContext.BearerToken);
            var bytes = await api.GetBinaryAsync("/media/invoice-signature").ConfigureAwait(true);
            return bytes is { Length: > 0 } ? bytes : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// A number counts as true when it is a non-zero Int32; a string only when it is "true" (any
    /// case) or "1", so "yes" is false here.
    /// </summary>
    private static bool IsTrue(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.Number => v.TryGetInt32(out var i) && i != 0,
        JsonValueKind.String => (v.GetString() ?? "").Trim().Equals("true", StringComparison.OrdinalIgnoreCase) || (v.GetString() ?? "").Trim() == "1",
        _ => false
    };

    /// <summary>UPI payment QR (upi://pay) for the amount to collect.</summary>
    public static Bitmap CreateUpiQrBitmapForTemplate(string upiId, string upiName, decimal amount, string invoiceNo)
    {
        // Each value is escaped for the URI and the amount is always two decimals with a dot, e.g.
        // 250 becomes "250.00". The note part is left out when there is no invoice number.
        var uri = "upi://pay?pa=" + Uri.EscapeDataString(upiId ?? "")
                  + "&pn=" + Uri.EscapeDataString(upiName ?? "")
                  + "&am=" + amount.ToString("0.00", CultureInfo.InvariantCulture)
                  + "&cu=INR"
                  + (string.IsNullOrWhiteSpace(invoiceNo) ? "" : "&tn=" + Uri.EscapeDataString("Invoice " + invoiceNo));
        // A 240 × 240 pixel QR with a one-module quiet zone; the layout scales it down to 100
        // units when drawing.
        var writer = new BarcodeWriter
        {
            Format = BarcodeFormat.QR_CODE,
            Options = new ZXing.Common.EncodingOptions { Width = 240, Height = 240, Margin = 1 }
        };
        return writer.Write(uri);
    }

    public static void ShowPreview(Form owner, string title, JsonElement invoiceData, JsonElement? business,
        string? billPaperSize, string? printer, bool enableGstSetting, bool enableIgstSetting, string? invoiceTitle,
        byte[]? signaturePngBytes, byte[]? logoImageBytes, bool invoiceShowShipTo)
    {
        // The document, and through its Disposed handler the layout's fonts and images, is
        // released when the dialog closes.
        using var doc = CreatePrintDocument(invoiceData, business, billPaperSize, printer, enableGstSetting, enableIgstSetting,
            invoiceTitle, signaturePngBytes, logoImageBytes, invoiceShowShipTo);
        using var preview = new PrintPreviewDialog { Document = doc, Text = title, Width = 900, Height = 800 };
        preview.ShowDialog(owner);
    }

    public static void PrintDirect(JsonElement invoiceData, JsonElement? business, string? billPaperSize, string? printer,
        bool enableGstSetting, bool enableIgstSetting, string? invoiceTitle, byte[]? signaturePngBytes,
        byte[]? logoImageBytes, bool invoiceShowShipTo)
    {
        using var doc = CreatePrintDocument(invoiceData, business, billPaperSize, printer, enableGstSetting, enableIgstSetting,
            invoiceTitle, signaturePngBytes, logoImageBytes, invoiceShowShipTo);
        // StandardPrintController prints without the page-progress dialog the default controller
        // shows.
        doc.PrintController = new StandardPrintController();
        doc.Print();
    }

    /// <summary>Saves the document through the Windows PDF printer to a file.</summary>
    public static bool TrySavePdf(PrintDocument doc, string pdfPath, out string? error)
    {
        error = null;
        // Fails early with a readable message when the PDF printer is not installed, instead of
        // letting Print throw.
        if (!PrinterSettingsHelper.InstalledPrinterNames().Contains(PdfPrinterName, StringComparer.OrdinalIgnoreCase))
        {
            error = "\"" + PdfPrinterName + "\" is not installed, so the invoice PDF could not be created.";
            return false;
        }
        try
        {
            doc.PrinterSettings.PrinterName = PdfPrinterName;
            // PrintToFile with PrintFileName makes the PDF printer write to the given path without
            // asking for a file name.
            doc.PrinterSettings.PrintToFile = true;
            doc.PrinterSettings.PrintFileName = pdfPath;
            doc.PrintController = new StandardPrintController();
            doc.Print();
            // Success is judged by the file existing afterwards; if printing returns without
            // writing it, the result is false and error stays null.
            return File.Exists(pdfPath);
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// The caller owns the returned document and must dispose it; that also disposes the layout
    /// through the Disposed handler.
    /// </summary>
    public static PrintDocument CreatePrintDocument(JsonElement invoiceData, JsonElement? business, string? billPaperSize,
        string? printer, bool enableGstSetting, bool enableIgstSetting, string? invoiceTitle, byte[]? signaturePngBytes,
        byte[]? logoImageBytes, bool invoiceShowShipTo)
    {
        var layout = new InvoiceLayout(invoiceData, business, billPaperSize, enableGstSetting, enableIgstSetting, invoiceTitle,
            signaturePngBytes, logoImageBytes, invoiceShowShipTo);
        var doc = new PrintDocument { DocumentName = "Invoice " + layout.InvoiceNo };
        // A blank printer name keeps the system default printer.
        if (!string.IsNullOrWhiteSpace(printer))
            doc.PrinterSettings.PrinterName = printer!.Trim();
        var paper = ResolvePaperSize(billPaperSize);
        // A roll is as long as its content.
        if (layout.Thermal)
            paper = new PaperSize(paper.PaperName, paper.Width, layout.EstimateRollHeight());
        doc.DefaultPageSettings.PaperSize = paper;
        doc.DefaultPageSettings.Landscape = false;
        int m = layout.Thermal ? 8 : 30;
        // Margins are in hundredths of an inch: narrow on rolls, wider on sheet paper.
        doc.DefaultPageSettings.Margins = new Margins(m, m, m, m);
        // Resetting at BeginPrint lets the same document be rendered more than once, e.g. shown in
        // preview and then printed from it, each time starting at line one.
        doc.BeginPrint += (_, _) => layout.Reset();
        doc.PrintPage += (_, e) => layout.PrintPage(e);
        doc.Disposed += (_, _) => layout.Dispose();
        return doc;
    }

    /// <summary>Reads the payload once and draws it page by page.</summary>
    private sealed class InvoiceLayout : IDisposable
    {
        private readonly JsonElement _invoice;
        private readonly JsonElement _party;
        private readonly List<JsonElement> _lines = new();
        private readonly JsonElement? _business;
        private readonly string _title;
        private readonly bool _showGst, _showIgst, _showShipTo;
        private readonly Image? _logo, _signature, _upiQr;
        private readonly Font _font, _bold, _big;
        /// <summary>
        /// Index of the next invoice line to draw; it carries across PrintPage calls so a later
        /// page continues where the last stopped, and zero marks the first page.
        /// </summary>
        private int _next;

        public bool Thermal { get; }
        public string InvoiceNo { get; }

        public InvoiceLayout(JsonElement data, JsonElement? business, string? billPaperSize, bool enableGst, bool enableIgst,
            string? invoiceTitle, byte[]? signature, byte[]? logo, bool showShipTo)
        {
            // A missing or non-object invoice or party becomes a default element, which S and D
            // treat as empty.
            _invoice = Obj(data, "invoice");
            _party = Obj(data, "party");
            if (data.ValueKind == JsonValueKind.Object && data.TryGetProperty("lines", out var ls) && ls.ValueKind == JsonValueKind.Array)
                _lines.AddRange(InvoiceComboDisplayHelper.Collapse(ls).EnumerateArray().Where(l => l.ValueKind == JsonValueKind.Object));
            _business = business;
            _title = string.IsNullOrWhiteSpace(invoiceTitle) ? "TAX INVOICE" : invoiceTitle!.Trim();
            Thermal = IsThermalPaper(billPaperSize);
            InvoiceNo = S(_invoice, "InvoiceNumber");
            // GST columns need tax evidence: non-zero tax totals on the invoice or any line with a
            // tax percent, as well as the setting and mode check.
            bool gstEvidence = _lines.Any(l => D(l, "SgstPercent") + D(l, "CgstPercent") + D(l, "IgstPercent") > 0.0001m);
            decimal taxes = Math.Abs(D(_invoice, "SgstTotal")) + Math.Abs(D(_invoice, "CgstTotal")) + Math.Abs(D(_invoice, "IgstTotal"));
            _showGst = GstCalculationHelper.Applies(enableGst, S(_invoice, "GstCalculationMode")) && (taxes > 0.0001m || gstEvidence);
            // IGST is shown when allowed by the setting or when the invoice actually carries an
            // IGST total.
            _showIgst = _showGst && (enableIgst || D(_invoice, "IgstTotal") > 0.0001m);
            _showShipTo = showShipTo;
            _logo = ToImage(logo);
            _signature = ToImage(signature);
            var upi = Biz("UpiId");
            // The UPI QR needs a UPI id, the business switch on and an amount above half a paisa
            // to collect.
            if (upi.Length > 0 && _business is { } b && b.TryGetPropertyInsensitive("PrintUpiQrOnInvoice", out var q) && IsTrue(q)
                && GrandTotal().total > 0.005m)
            {
                // A QR that fails to build is dropped and the invoice prints without it.
                try { _upiQr = CreateUpiQrBitmapForTemplate(upi, Biz("UpiName"), GrandTotal().total, InvoiceNo); }
                catch { _upiQr = null; }
            }
            // Rolls use a smaller base font; the heading font is four points larger than the base.
            float size = Thermal ? 7.5f : 9f;
            _font = new Font("Segoe UI", size);
            _bold = new Font("Segoe UI", size, FontStyle.Bold);
            _big = new Font("Segoe UI", size + 4f, FontStyle.Bold);
        }

        public void Reset() => _next = 0;

        public void Dispose()
        {
            _logo?.Dispose(); _signature?.Dispose(); _upiQr?.Dispose();
            _font.Dispose(); _bold.Dispose(); _big.Dispose();
        }

        /// <summary>Roll length in hundredths of an inch for the lines, totals and images.</summary>
        public int EstimateRollHeight()
        {
            // Heuristic estimate: 22 fixed rows plus two per line, four more with GST, each 14
            // hundredths, plus room per image. Example: 5 lines with GST and a logo give 22 + 10 +
            // 4 = 36 rows, 60 + 504 + 70 = 634.
            int lineH = 14;
            int rows = 22 + _lines.Count * 2 + (_showGst ? 4 : 0);
            return 60 + rows * lineH + (_logo != null ? 70 : 0) + (_upiQr != null ? 130 : 0) + (_signature != null ? 70 : 0);
        }

        private (decimal total, decimal roundOff) GrandTotal() =>
            ResolvePrintedGrandTotal(D(_invoice, "GrandTotal"), D(_invoice, "RoundOff"), IsBillingRoundOffGrandTotalEnabled(SessionContext.Bootstrap));

        /// <summary>
        /// Takes several candidate names and returns the first non-empty value from the business
        /// object, or empty when there is none.
        /// </summary>
        private string Biz(params string[] names) => _business is { ValueKind: JsonValueKind.Object } b ? S(b, names) : "";

        public void PrintPage(PrintPageEventArgs e)
        {
            var g = e.Graphics;
            if (g == null) return;
            float left = e.MarginBounds.Left, right = e.MarginBounds.Right, width = e.MarginBounds.Width, bottom = e.MarginBounds.Bottom;
            float y = e.MarginBounds.Top;
            // Every text row advances by the base font height plus two units.
            float lh = _font.GetHeight(g) + 2f;
            bool first = _next == 0;

            void Left(string text, Font f, float x) { if (text.Length > 0) g.DrawString(text, f, Brushes.Black, x, y); }
            void RightAt(string text, Font f, float x) { if (text.Length > 0) g.DrawString(text, f, Brushes.Black, x - g.MeasureString(text, f).Width, y); }
            void Center(string text, Font f) { if (text.Length > 0) g.DrawString(text, f, Brushes.Black, left + Math.Max(0f, (width - g.MeasureString(text, f).Width) / 2f), y); }
            void Rule() { g.DrawLine(Pens.Black, left, y + 1f, right, y + 1f); y += 4f; }

            // Logo, business block, title, invoice number, date and party are only drawn on the
            // first page; later pages start with the column header.
            if (first)
            {
                if (_logo != null)
                {
                    float h = Thermal ? 50f : 60f;
                    // Width follows the image's aspect ratio at a fixed height; Math.Max guards a
                    // zero height.
                    float w = h * _logo.Width / Math.Max(1, _logo.Height);
                    g.DrawImage(_logo, Thermal ? left + (width - w) / 2f : left, y, w, h);
                    y += h + 4f;
                }
                Center(Biz("BusinessName"), _big); y += _big.GetHeight(g) + 2f;
                var address = string.Join(", ", new[] { Biz("AddressLine1"), Biz("AddressLine2"), Biz("City"), Biz("State"), Biz("Pincode") }.Where(x => x.Length > 0));
                // The address is joined from its non-empty parts and wrapped to the printable
                // width, one centred row per wrapped piece.
                foreach (var part in Wrap(g, address, _font, width)) { Center(part, _font); y += lh; }
                var phone = Biz("Phone", "Mobile");
                if (phone.Length > 0) { Center("Phone: " + phone, _font); y += lh; }
                var gstin = Biz("Gstin", "GstNo", "GstNumber");
                // The business GSTIN is printed only when present and the bootstrap setting allows
                // it (default on).
                if (gstin.Length > 0 && IsInvoiceShowBusinessGstEnabled(SessionContext.Bootstrap)) { Center("GSTIN: " + gstin, _font); y += lh; }
                y += 2f;
                Center(_title, _bold); y += lh + 2f;
                Rule();
                Left("Invoice No: " + InvoiceNo, _bold, left);
                RightAt("Date: " + FormatDate(S(_invoice, "InvoiceDate")), _font, right);
                y += lh;
                var payMode = S(_invoice, "PaymentMode");
                if (payMode.Length > 0) { Left("Payment: " + payMode, _font, left); y += lh; }
                y = DrawParty(g, y, lh, left, width);
                Rule();
            }

            // Columns: # | Item | Qty | Rate | (GST%) | Amount — amounts right-aligned at their column's right edge.
            float cAmount = right, cGst = right - width * 0.17f, cRate = _showGst && !Thermal ? cGst - width * 0.10f : right - width * 0.20f;
            float cQty = cRate - width * (Thermal ? 0.18f : 0.15f);
            float cItem = left + (Thermal ? 0f : width * 0.06f);
            if (!Thermal) Left("#", _bold, left);
            Left("Item", _bold, cItem);
            RightAt("Qty", _bold, cQty);
            RightAt("Rate", _bold, cRate);
            if (_showGst && !Thermal) RightAt("GST%", _bold, cGst);
            RightAt("Amount", _bold, cAmount);
            y += lh;
            Rule();

            // Space reserved for the totals block, checked once all lines are drawn, with extra
            // room for the QR and signature.
            float totalsHeight = lh * 12f + (_upiQr != null ? 110f : 0f) + (_signature != null ? 60f : 0f);
            while (_next < _lines.Count)
            {
                // On rolls each line takes two rows: the name on the first, quantity, rate and
                // amount on the second.
                float rowH = Thermal ? lh * 2f : lh;
                // A line that would cross the bottom margin moves to the next page; _next still
                // points at it, so nothing is skipped or repeated.
                if (y + rowH > bottom) { e.HasMorePages = true; return; }
                var l = _lines[_next];
                var name = S(l, "ProductName", "Description", "ItemName");
                var unit = S(l, "Uom", "UnitName", "Unit", "DefaultUom");
                var qty = Num(D(l, "Qty", "Quantity")) + (unit.Length > 0 ? " " + unit : "");
                var rate = D(l, "UnitRate", "Rate", "SellingPrice", "SpecialPrice", "Price", "UnitPrice");
                var total = D(l, "LineTotal", "Total", "Amount");
                // When the line total is missing or zero it is worked out as quantity × rate, e.g.
                // 3 × 40.00 gives 120.00.
                if (total == 0m) total = D(l, "Qty", "Quantity") * rate;
                // IGST wins when present; otherwise the two halves are added, e.g. 9 + 9 prints
                // 18.
                var gstPct = D(l, "IgstPercent") > 0 ? D(l, "IgstPercent") : D(l, "SgstPercent") + D(l, "CgstPercent");
                if (!Thermal) Left((_next + 1).ToString(CultureInfo.InvariantCulture), _font, left);
                // On sheet paper the name stops before the quantity column, leaving the width of
                // "0000 kg" for the quantity text.
                var nameWidth = (Thermal ? width : cQty - g.MeasureString("0000 kg", _font).Width - cItem);
                Left(Fit(g, name, _font, nameWidth), _font, cItem);
                if (Thermal) y += lh;
                RightAt(qty, _font, cQty);
                RightAt(Money(rate), _font, cRate);
                if (_showGst && !Thermal) RightAt(Num(gstPct), _font, cGst);
                RightAt(Money(total), _font, cAmount);
                y += lh;
                _next++;
            }

            // Totals that don't fit start a new page, which redraws the column header and then the
            // totals. The second test stops this when the page holds little more than that header,
            // so a page too short for the totals can't repeat forever.
            if (y + totalsHeight > bottom && y > e.MarginBounds.Top + lh * 4f) { e.HasMorePages = true; _next = _lines.Count; return; }
            Rule();
            // On sheet paper the totals sit in the right 45% of the width; rolls use the full
            // width.
            float labelX = Thermal ? left : right - width * 0.45f;
            void Total(string label, decimal value, Font f)
            {
                Left(label, f, labelX);
                RightAt(Money(value), f, right);
                y += lh;
            }
            // The subtotal prefers the taxable value and falls back to the plain subtotal.
            Total("Sub total", D(_invoice, "TaxableValue", "SubTotal"), _font);
            var discount = D(_invoice, "DiscountTotal");
            if (discount > 0.0001m) Total("Discount", discount, _font);
            if (_showGst)
            {
                // IGST replaces SGST and CGST only when it is enabled and actually non-zero;
                // otherwise both halves print, even when zero.
                if (_showIgst && D(_invoice, "IgstTotal") > 0.0001m) Total("IGST", D(_invoice, "IgstTotal"), _font);
                else { Total("SGST", D(_invoice, "SgstTotal"), _font); Total("CGST", D(_invoice, "CgstTotal"), _font); }
            }
            var ship = D(_invoice, "ShippingChargeAmount");
            // Shipping is shown only when both the billing setting is on and an amount exists.
            if (IsBillingShowShippingChargesEnabled(SessionContext.Bootstrap) && ship > 0.0001m) Total("Shipping", ship, _font);
            var payCharge = D(_invoice, "PaymentChargeAmount");
            if (payCharge > 0.0001m) Total("Payment charge", payCharge, _font);
            var (grand, round) = GrandTotal();
            if (Math.Abs(round) > 0.0001m) Total("Round off", round, _font);
            Total("Grand total", grand, _bold);
            var prev = D(_invoice, "PreviousBalanceShown", "PreviousBalance");
            // Total due adds the previous balance to the printed grand total, after any round-off.
            if (prev > 0.0001m) { Total("Previous balance", prev, _font); Total("Total due", grand + prev, _bold); }
            var paid = D(_invoice, "PaidAmount");
            if (paid > 0.0001m) Total("Paid", paid, _font);

            if (IsBillingPrintProductCountSummaryEnabled(SessionContext.Bootstrap))
            {
                // Counts are worked out from product id, finished product id and quantity per
                // line; the ids are cut to int from the decimal reader.
                var (count, qty) = BillProductCountHelper.Compute(_lines.Select(l => ((int)D(l, "ProductId"), (int)D(l, "FinishedProductId"), D(l, "Qty"))).ToList());
                Left(BillProductCountHelper.FormatDisplay(count, qty), _font, left); y += lh;
            }
            var remarks = S(_invoice, "Remarks");
            // Remarks are word-wrapped to the full width under a "Remarks:" prefix.
            if (remarks.Length > 0) { foreach (var part in Wrap(g, "Remarks: " + remarks, _font, width)) { Left(part, _font, left); y += lh; } }
            y += 4f;

            // On sheet paper the QR and the signature share this top edge, the QR on the left and
            // the signature on the right; on rolls they are stacked and centred.
            float imageTop = y;
            if (_upiQr != null)
            {
                float s = 100f;
                g.DrawImage(_upiQr, Thermal ? left + (width - s) / 2f : left, y, s, s);
                y += s + 2f;
                if (Thermal) { Center("Scan to pay (UPI)", _font); y += lh; }
            }
            // Rewinds y so the signature sits beside the QR instead of under it.
            if (!Thermal) y = imageTop;
            if (_signature != null)
            {
                // The signature is drawn 45 units tall with its width kept in proportion, aligned
                // to the right margin.
                float h = 45f, w = h * _signature.Width / Math.Max(1, _signature.Height);
                g.DrawImage(_signature, right - w, y, w, h);
                y += h + 2f;
            }
            if (!Thermal) { RightAt("Authorised Signatory", _font, right); y += lh; }
            else { y += 4f; Center("Thank you!", _font); }
            // The totals page always ends the document.
            e.HasMorePages = false;
        }

        private float DrawParty(Graphics g, float y, float lh, float left, float width)
        {
            // Returns y unchanged when there is no party object, so nothing is drawn and no space
            // is used.
            if (_party.ValueKind != JsonValueKind.Object) return y;
            var name = S(_party, "PartyName", "CustomerName", "DealerName", "Name", "name");
            // A walk-in party is hidden entirely when the walk-in section setting is off (default
            // on).
            if (IsWalkInPartyName(name) && !IsInvoiceShowWalkInPartySectionEnabled(SessionContext.Bootstrap)) return y;
            void Line(string label, string value)
            {
                // Empty values print nothing, so a party with only a name takes one row.
                if (value.Length == 0) return;
                foreach (var part in Wrap(g, label + value, _font, width)) { g.DrawString(part, _font, Brushes.Black, left, y); y += lh; }
            }
            Line("Bill to: ", name);
            Line("Mobile: ", S(_party, "Mobile", "Phone", "mobile"));
            Line("GSTIN: ", S(_party, "Gstin", "GstNo", "GSTIN", "gstNumber", "GstNumber"));
            Line("Address: ", S(_party, "Address", "BillingAddress", "addressLine", "AddressLine"));
            if (_showShipTo)
            {
                // Ship-to details come from the invoice, not the party object.
                Line("Ship to: ", S(_invoice, "ShipToName"));
                Line("Ship address: ", S(_invoice, "ShipToAddress"));
            }
            return y;
        }

        /// <summary>
        /// Greedy word wrap on single spaces: a word moves to a new row when adding it would pass
        /// the width. A single word wider than the width stays on its own row unbroken.
        /// </summary>
        private static IEnumerable<string> Wrap(Graphics g, string text, Font f, float width)
        {
            var line = "";
            foreach (var word in (text ?? "").Split(' '))
            {
                var tryLine = line.Length == 0 ? word : line + " " + word;
                if (line.Length > 0 && g.MeasureString(tryLine, f).Width > width) { yield return line; line = word; }
                else line = tryLine;
            }
            if (line.Length > 0) yield return line;
        }

        /// <summary>
        /// Very narrow widths (10 units or less) return the text uncut. Otherwise characters are
        /// dropped from the end until the text plus an ellipsis fits, keeping at least one
        /// character.
        /// </summary>
        private static string Fit(Graphics g, string text, Font f, float width)
        {
            if (width <= 10f || g.MeasureString(text, f).Width <= width) return text;
            while (text.Length > 1 && g.MeasureString(text + "…", f).Width > width) text = text.Substring(0, text.Length - 1);
            return text + "…";
        }

        private static Image? ToImage(byte[]? bytes)
        {
            if (bytes is not { Length: > 0 }) return null;
            try
            {
                using var ms = new MemoryStream(bytes);
                using var img = Image.FromStream(ms);
                // Copying into a new Bitmap lets the stream and the decoded image be disposed;
                // GDI+ needs the source stream kept open for an image loaded from it. Bytes that
                // can't be decoded give null.
                return new Bitmap(img);
            }
            catch { return null; }
        }

        /// <summary>
        /// Parsed dates print as day-month-year; a value that doesn't parse is printed as received.
        /// </summary>
        private static string FormatDate(string raw) =>
            DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture) : raw;

        /// <summary>
        /// Money always shows two decimals with thousands separators, e.g. 1234.5 prints
        /// "1,234.50".
        /// </summary>
        private static string Money(decimal v) => v.ToString("#,##0.00", CultureInfo.InvariantCulture);
        /// <summary>
        /// Quantities and percents drop trailing zeros, e.g. 2.500 prints "2.5" and 18.00 prints
        /// "18".
        /// </summary>
        private static string Num(decimal v) => v.ToString("0.###", CultureInfo.InvariantCulture);

        private static JsonElement Obj(JsonElement data, string name) =>
            data.ValueKind == JsonValueKind.Object && data.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Object ? v : default;

        /// <summary>
        /// Returns the first candidate property that is present, not null and non-empty after
        /// trimming; numbers and other kinds are taken as their JSON text.
        /// </summary>
        private static string S(JsonElement obj, params string[] names)
        {
            if (obj.ValueKind != JsonValueKind.Object) return "";
            foreach (var n in names)
            {
                if (!obj.TryGetProperty(n, out var v) || v.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined) continue;
                var s = (v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.ToString()).Trim();
                if (s.Length > 0) return s;
            }
            return "";
        }

        /// <summary>
        /// Returns the first candidate that reads as a number, either a JSON number or a string
        /// parsed with invariant culture, e.g. "12.50" gives 12.5. Present but unreadable values
        /// are skipped, and 0 is returned when none read.
        /// </summary>
        private static decimal D(JsonElement obj, params string[] names)
        {
            if (obj.ValueKind != JsonValueKind.Object) return 0m;
            foreach (var n in names)
            {
                if (!obj.TryGetProperty(n, out var v)) continue;
                if (v.ValueKind == JsonValueKind.Number && v.TryGetDecimal(out var d)) return d;
                if (v.ValueKind == JsonValueKind.String && decimal.TryParse(v.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out d)) return d;
            }
            return 0m;
        }
    }
}
