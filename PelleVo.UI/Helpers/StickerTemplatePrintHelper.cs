using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using PelleVo.ApiClient;
using PelleVo.Services;

namespace PelleVo.UI.Helpers;

/// <summary>
/// Sticker templates at print time: the field values for one product, the HTML the server renders
/// from a template with them, and printing or PDF export of that HTML (through a hidden WebView2)
/// or of the template body drawn with GDI.
/// </summary>
public static class StickerTemplatePrintHelper
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// The template fields for a sticker: the product's stored sticker values, then the
    /// <see cref="StickerTemplateUiHelper.ProductFieldKeys"/> from the payload, then the dynamic
    /// field values and the special prices (later sources win).
    /// </summary>
    public static Dictionary<string, string> MergePayloadFields(
        IReadOnlyDictionary<string, string> stored,
        BarcodeStickerPayload p,
        IReadOnlyDictionary<string, string> dynamicValues,
        IReadOnlyDictionary<string, string> specialPrices)
    {
        var f = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in stored)
            f[kv.Key] = kv.Value;
        string Date(DateTime d) => d == DateTime.MinValue ? "" : d.ToString("dd-MM-yyyy", Inv);
        f["productName"] = p.ProductName;
        f["itemCode"] = f["article"] = p.ItemCode;
        f["barcode"] = p.BarcodeId;
        f["mrp"] = p.MRP.ToString("0.00", Inv);
        f["sellingPrice"] = f["sp"] = p.SellingPrice.ToString("0.00", Inv);
        f["hsn"] = f["hsnCode"] = p.HsnCode;
        f["uom"] = p.MeasureUnitCode;
        f["unitValue"] = p.UnitValue;
        f["size"] = (p.UnitValue + " " + p.MeasureUnitCode).Trim();
        f["batch"] = f["batchNumber"] = p.BatchNumber;
        f["shopName"] = p.ShopName;
        f["packedDate"] = Date(p.PackedDate);
        f["expiryDate"] = Date(p.ExpiryDate);
        foreach (var kv in dynamicValues)
            f[kv.Key] = kv.Value;
        foreach (var kv in specialPrices)
            f[kv.Key] = kv.Value;
        return f;
    }

    /// <summary>The HTML the server renders for the template with these fields, or null.</summary>
    public static async Task<string?> FetchPreviewHtmlAsync(DorreViaApiClient api, long templateId, IReadOnlyDictionary<string, string> fields)
    {
        api.SetBearerToken(SessionContext.BearerToken);
        var resp = await api.PostJsonAsync("/sticker-templates/preview", new { StickerTemplateId = templateId, FieldValues = fields }).ConfigureAwait(true);
        return resp.Success && resp.Data is { } d && d.TryGetProperty("html", out var html) && html.ValueKind == JsonValueKind.String
            ? html.GetString()
            : null;
    }

    /// <summary>The template's body (layout JSON) as text, or null.</summary>
    public static async Task<string?> FetchBodyJsonAsync(DorreViaApiClient api, long templateId)
    {
        api.SetBearerToken(SessionContext.BearerToken);
        var resp = await api.GetAsync($"/sticker-templates/{templateId}").ConfigureAwait(true);
        if (!resp.Success || resp.Data is not { } d || !d.TryGetProperty("item", out var item) || !item.TryGetProperty("BodyJson", out var body))
            return null;
        return body.ValueKind switch
        {
            JsonValueKind.String => body.GetString(),
            JsonValueKind.Object => body.GetRawText(),
            _ => null
        };
    }

    public static async Task NavigatePreviewAsync(WebView2 web, string html)
    {
        await WebView2Host.EnsureAsync(web).ConfigureAwait(true);
        await WebView2HtmlNavigation.NavigateHtmlAsync(web, html).ConfigureAwait(true);
    }

    /// <summary>Repeats the page body <paramref name="copies"/> times (the whole text when it has no body).</summary>
    public static string RepeatForCopies(string html, int copies)
    {
        copies = Math.Max(1, copies);
        var open = Regex.Match(html, "<body[^>]*>", RegexOptions.IgnoreCase);
        var close = html.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
        if (!open.Success || close < open.Index + open.Length)
            return string.Concat(Enumerable.Repeat(html, copies));
        var start = open.Index + open.Length;
        return html.Substring(0, start) + string.Concat(Enumerable.Repeat(html.Substring(start, close - start), copies)) + html.Substring(close);
    }

    /// <summary>A page per row holding the row bitmap at <paramref name="rowWidthMm"/> × <paramref name="heightMm"/>.</summary>
    public static string BitmapCopiesToHtml(Bitmap row, int rows, double rowWidthMm, double heightMm)
    {
        using var ms = new MemoryStream();
        row.Save(ms, ImageFormat.Png);
        var w = rowWidthMm.ToString("0.##", Inv);
        var h = heightMm.ToString("0.##", Inv);
        var img = $"<img style=\"display:block;width:{w}mm;height:{h}mm;page-break-after:always\" src=\"data:image/png;base64,{Convert.ToBase64String(ms.ToArray())}\">";
        return $"<!DOCTYPE html><html><head><style>@page{{size:{w}mm {h}mm;margin:0}}body{{margin:0}}</style></head><body>"
               + string.Concat(Enumerable.Repeat(img, Math.Max(1, rows))) + "</body></html>";
    }

    /// <summary>Prints the HTML on pages of <paramref name="widthMm"/> × <paramref name="heightMm"/>.</summary>
    public static async Task PrintHtmlAsync(IWin32Window owner, string html, string? printerName, double widthMm, double heightMm)
    {
        using var host = await OpenHiddenWebAsync(html).ConfigureAwait(true);
        var web = (WebView2)host.Controls[0];
        var settings = PageSettings(web, widthMm, heightMm);
        if (!string.IsNullOrWhiteSpace(printerName))
            settings.PrinterName = printerName;
        var status = await web.CoreWebView2.PrintAsync(settings).ConfigureAwait(true);
        if (status != CoreWebView2PrintStatus.Succeeded)
            throw new InvalidOperationException(status == CoreWebView2PrintStatus.PrinterUnavailable ? "No printer is available." : "Print failed.");
    }

    /// <summary>Asks where to save, then writes the HTML as a PDF there. False when cancelled.</summary>
    public static async Task<bool> ExportPdfWithDialogAsync(IWin32Window owner, string html, string defaultFileName)
    {
        string path;
        using (var dlg = new SaveFileDialog { Title = "Export PDF", Filter = "PDF files (*.pdf)|*.pdf", FileName = defaultFileName, DefaultExt = "pdf" })
        {
            if (dlg.ShowDialog(owner) != DialogResult.OK || string.IsNullOrWhiteSpace(dlg.FileName))
                return false;
            path = dlg.FileName;
        }

        using var host = await OpenHiddenWebAsync(html).ConfigureAwait(true);
        var web = (WebView2)host.Controls[0];
        return await web.CoreWebView2.PrintToPdfAsync(path, PageSettings(web, 0, 0)).ConfigureAwait(true);
    }

    /// <summary>
    /// Prints the template body with the field values filled in, <paramref name="cols"/> stickers of
    /// <paramref name="widthMm"/> × <paramref name="heightMm"/> per row, until
    /// <paramref name="copies"/> are printed.
    /// </summary>
    public static void PrintTemplateRows(
        string bodyJson,
        IReadOnlyDictionary<string, string> fields,
        int copies,
        double widthMm,
        double heightMm,
        int cols,
        string? preferredPrinterName = null)
    {
        var body = JsonNode.Parse(bodyJson) as JsonObject ?? StickerTemplateUiHelper.DefaultBody();
        foreach (var el in StickerTemplateUiHelper.EnumerateElements(body))
        {
            // Field, barcode and QR elements carry their value as literal text for the canvas.
            var type = StickerTemplateUiHelper.ReadStr(el, "type");
            var key = StickerTemplateUiHelper.ReadStr(el, "fieldKey");
            if (type is "field" or "barcode" or "qr" && key.Length > 0)
            {
                el["text"] = fields.TryGetValue(key, out var v) ? v : "";
                if (type == "field")
                    el["type"] = "text";
            }
        }

        using var canvas = new StickerCanvasControl();
        canvas.LoadBody(body);
        cols = Math.Max(1, cols);
        copies = Math.Max(1, copies);
        var printed = 0;
        using var doc = new PrintDocument { DocumentName = "Sticker template" };
        if (!string.IsNullOrWhiteSpace(preferredPrinterName))
            doc.PrinterSettings.PrinterName = preferredPrinterName;
        doc.DefaultPageSettings.PaperSize = new PaperSize("Sticker row", (int)Math.Round(widthMm * cols / 0.254), (int)Math.Round(heightMm / 0.254));
        doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        doc.PrintPage += (_, e) =>
        {
            var g = e.Graphics!;
            g.PageUnit = GraphicsUnit.Millimeter;
            var inRow = Math.Min(cols, copies - printed);
            for (var i = 0; i < inRow; i++)
            {
                var state = g.Save();
                g.TranslateTransform((float)(i * widthMm), 0);
                // The canvas paints at PxPerMm pixels per millimetre, scaled here to the sticker size.
                g.ScaleTransform((float)widthMm / (canvas.WidthMm * StickerCanvasControl.PxPerMm),
                    (float)heightMm / (canvas.HeightMm * StickerCanvasControl.PxPerMm));
                canvas.PaintSticker(g);
                g.Restore(state);
            }

            printed += inRow;
            e.HasMorePages = printed < copies;
        };
        doc.Print();
    }

    private static CoreWebView2PrintSettings PageSettings(WebView2 web, double widthMm, double heightMm)
    {
        var settings = web.CoreWebView2.Environment.CreatePrintSettings();
        settings.ShouldPrintBackgrounds = true;
        settings.ShouldPrintHeaderAndFooter = false;
        settings.ScaleFactor = 1.0;
        settings.MarginTop = settings.MarginBottom = settings.MarginLeft = settings.MarginRight = 0;
        if (widthMm > 0 && heightMm > 0)
        {
            settings.PageWidth = widthMm / 25.4;
            settings.PageHeight = heightMm / 25.4;
        }

        return settings;
    }

    /// <summary>An off-screen form holding a WebView2 that has loaded the HTML.</summary>
    private static async Task<Form> OpenHiddenWebAsync(string html)
    {
        var host = new Form
        {
            ShowInTaskbar = false,
            FormBorderStyle = FormBorderStyle.FixedToolWindow,
            Opacity = 0,
            StartPosition = FormStartPosition.Manual,
            Location = new Point(-32000, -32000)
        };
        var web = new WebView2 { Dock = DockStyle.Fill };
        host.Controls.Add(web);
        host.Show();
        await WebView2Host.EnsureAsync(web).ConfigureAwait(true);
        var navigated = WebView2HtmlNavigation.WaitNavigationAsync(web);
        await WebView2HtmlNavigation.NavigateHtmlAsync(web, html).ConfigureAwait(true);
        await navigated.ConfigureAwait(true);
        return host;
    }
}
