/*
 * Renders an invoice through a server-side HTML template chosen in the owner's settings, then
 * previews it, prints it or saves it as a PDF. When no template id applies, it uses
 * InvoicePrintHelper's classic layout instead. The preview, print and PDF entry points follow the
 * same steps: prefetch the template, refresh the template-id settings (at most once a minute
 * unless InvalidateSettingsRefresh resets the timer), and pick the id by paper size and dealer or
 * customer sale. RenderHtmlAsync then posts the model from BuildRenderModel to the preview
 * endpoint. Printing and PDF output share one hidden off-screen WebView2 host, kept in static
 * fields and serialised by PrintGate. Before output, PreparePagerAsync injects width and @page CSS
 * into the loaded page and measures it to size one continuous page.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Models.Auth;
using PelleVo.Services;
using PelleVo.UI.Theming;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace PelleVo.UI.Helpers;

/// <summary>Renders the owner-selected invoice template (WebView2 HTML) and prints that same layout.</summary>
public static class InvoiceTemplatePrintHelper
{
    /// <summary>
    /// PrintDirectAsync shows this when the caller passes a null, empty or whitespace printer name.
    /// It does so before any template work starts or the loading overlay appears.
    /// </summary>
    public const string NoPrinterSelectedMessage =
        "No printer is selected for this bill paper size.\n\n" +
        "Please set printers in the Settings screen (Printer tab), or contact Admin.";
    /// <summary>Print paper width (1/100 inch): A4/A5 use the app paper size, otherwise the printer's default paper width when available.</summary>
    private static int ResolveDriverPaperWidthHundredths(string printerName, string billPaperSize)
    {
        // The app's own width for this paper size is the fallback on every path below. That covers
        // a blank printer name, an invalid printer and any exception from the printing API.
        int appW = InvoicePrintHelper.ResolvePaperSize(billPaperSize).Width;
        string paper = (billPaperSize ?? "").Trim();
        // For A4 and A5 the app size is used even if the printer's default paper differs, so these
        // layouts keep a fixed width.
        if (paper.Equals("A4", StringComparison.OrdinalIgnoreCase)
            || paper.Equals("A5", StringComparison.OrdinalIgnoreCase))
            return appW;
        if (string.IsNullOrWhiteSpace(printerName))
            return appW;
        try
        {
            // IsValid below reports whether the name matches an installed printer. When it does
            // not, the app width is returned.
            var ss = new global::System.Drawing.Printing.PrinterSettings { PrinterName = printerName.Trim() };
            if (!ss.IsValid)
                return appW;
            // For roll papers the driver's default paper wins. If the named printer defaults to a
            // paper 300 hundredths wide, 300 is returned even when the app maps the bill size to
            // another width.
            var dps = ss.DefaultPageSettings?.PaperSize;
            if (dps != null && dps.Width > 0)
                return dps.Width; // hundredths of an inch
        }
        catch
        {
        }
        // Any failure while querying the driver lands in the empty catch and falls back to the app
        // width.
        return appW;
    }

    /// <summary>PDF paper width (1/100 inch) from bill paper: 80mm rolls use 3 in, else the app paper size.</summary>
    internal static int ResolveThermalPdfPaperWidthHundredths(string billPaperSize)
    {
        // A null paper size becomes an empty string, which is passed on to ResolvePaperSize in the
        // fallback.
        string paper = (billPaperSize ?? "").Trim();
        // Three spellings of the 80 mm roll map to a fixed 300 hundredths (3 inches, 76.2 mm).
        // PreparePagerAsync then lays this out in PDF mode as 70.2 mm of content with 3 mm on each
        // side.
        if (paper.Equals("80mm", StringComparison.OrdinalIgnoreCase)
            || paper.Equals("THERMAL", StringComparison.OrdinalIgnoreCase)
            || paper.Equals("THERMAL_80", StringComparison.OrdinalIgnoreCase))
            return 300;
        // 58 mm rolls and every other size take the app's paper width.
        if (paper.Equals("58mm", StringComparison.OrdinalIgnoreCase)
            || paper.Equals("THERMAL_58", StringComparison.OrdinalIgnoreCase))
            return InvoicePrintHelper.ResolvePaperSize(paper).Width;
        return InvoicePrintHelper.ResolvePaperSize(paper).Width;
    }

    /// <summary>
    /// Reads the template's @page rule (in mm): width and the top, right, bottom and left margins.
    /// Returns zeros when the rule is not found.
    /// </summary>
    private static (double w, double mTop, double mRight, double mBottom, double mLeft) ParsePageRuleMm(string html)
    {
        // Local parser: number text that fails invariant-culture parsing counts as 0.
        double D(string s) => double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;
        // Matches only a compact rule: "@page{" with the brace right after the keyword, a size in
        // mm ending at a semicolon, then a four-value margin in mm. For example, "@page{size:80mm
        // auto;margin:2mm 3mm 2mm 3mm" yields (80, 2, 3, 2, 3).
        var m = Regex.Match(html ?? "", @"@page\{[^}]*size\s*:\s*([0-9.]+)mm[^;}]*;\s*margin\s*:\s*([0-9.]+)mm\s+([0-9.]+)mm\s+([0-9.]+)mm\s+([0-9.]+)mm");
        // A template without such a rule, or with margins in another unit or with fewer values,
        // gets all zeros. PreparePagerAsync reads a zero width as "no declared width".
        if (!m.Success) return (0, 0, 0, 0, 0);
        return (D(m.Groups[1].Value), D(m.Groups[2].Value), D(m.Groups[3].Value), D(m.Groups[4].Value), D(m.Groups[5].Value));
    }

    /// <summary>
    /// Sizes the loaded page for printing: constrains the body width, injects an @page rule
    /// with the paper width and margins, and returns the page size in inches measured from
    /// the rendered content height.
    /// </summary>
    private static async Task<TemplatePager> PreparePagerAsync(CoreWebView2 web, string html, int paperWidthHundredths, double extraPadMm, bool forPdf = false)
    {
        // Parse the template's declared @page to inherit its margins and content width.
        var (mmW, mmTop, mmRight, mmBottom, mmLeft) = ParsePageRuleMm(html);
        // Converts hundredths of an inch to mm: 300 becomes 300 / 100 × 25.4 = 76.2 mm.
        double paperWmm = paperWidthHundredths / 100.0 * 25.4;
        // A zero or negative width is replaced by 80 mm so the arithmetic below stays positive.
        if (paperWmm <= 1) paperWmm = 80.0;
        // Content width is the template's page width minus its side margins when those fit,
        // otherwise the paper width less 6 mm. A declared 80 mm page with 3 mm sides gives 74 mm.
        double contentMm = (mmW > 0 && mmLeft + mmRight < mmW) ? (mmW - mmLeft - mmRight) : (paperWmm - 6.0);
        // Content never exceeds the paper minus 1 mm, so at least 1 mm is always left for the side
        // margins.
        if (contentMm > paperWmm - 1.0) contentMm = paperWmm - 1.0;
        // The default placement centres the content: 76.2 mm paper with 74 mm content gives a 1.1
        // mm left inset.
        double leftMm = Math.Max(0.0, (paperWmm - contentMm) / 2.0);
        // The PDF branch discards the width derived from the template above; the print branches
        // keep it.
        if (forPdf)
        {
            // PDF: render at full roll width with a 3mm inset.
            contentMm = paperWmm - 6.0;
            leftMm = 3.0;
        }
        else if (paperWmm >= 75)
        {
            // 80mm rolls: at least 20mm left inset, limited so 1mm stays free on the right.
            leftMm = Math.Max(leftMm, 20.0);
            // In the 74 mm example the left inset is raised to 20, then capped at 76.2 − 74 − 1 =
            // 1.2. So the 20 mm minimum only takes effect when the content is narrow enough to
            // leave room for it.
            double maxLeft = paperWmm - contentMm - 1.0;
            if (leftMm > maxLeft) leftMm = Math.Max(0, maxLeft);
        }
        // CSS uses 96 pixels per inch, so 74 mm becomes 74 × 96 / 25.4 ≈ 279.7 px. The value is
        // written with at most one decimal in the invariant culture, so a comma decimal separator
        // never reaches the CSS.
        double contentPxCss = Math.Round(contentMm * 96.0 / 25.4, 1);
        // Constrain the rendered receipt to the printable width.
        await web.ExecuteScriptAsync(
            "(function(){var s=document.createElement('style');" +
            "s.textContent=\"body{width:" + contentPxCss.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) +
            "px !important;}\";s.id='cbPrintSizing';document.head.appendChild(s);})()").ConfigureAwait(true);

        // Use the measured content height; fall back to 400px if measurement fails.
        double wrapHpx = 400.0;
        try
        {
            // ExecuteScriptAsync returns the script result as JSON text, so the height is parsed
            // as a JSON number. It is the larger of the .wrap element's (or the body's)
            // offsetHeight and the body's scrollHeight, measured after the width style above has
            // reflowed the page.
            using var jde = JsonDocument.Parse(await web.ExecuteScriptAsync(
                "Math.max((document.querySelector('.wrap')||document.body).offsetHeight, document.body.scrollHeight)").ConfigureAwait(true));
            // A non-number result, a zero height, or any script or parse exception leaves the
            // initial height unchanged.
            if (jde.RootElement.ValueKind == JsonValueKind.Number)
            {
                if (jde.RootElement.TryGetDouble(out double v) && v > 0) wrapHpx = v;
            }
        }
        catch { }

        // The right margin takes whatever width remains: 76.2 − 1.2 − 74 = 1.0 mm in the running
        // example. The top and bottom margins come straight from the template's rule.
        double rightMm = Math.Max(0.0, paperWmm - leftMm - contentMm);
        // The rule uses an "auto" height and formats every number in the invariant culture. It is
        // appended after the template's own styles, so later @page declarations here take
        // precedence in the cascade.
        string pageCss =
            "@page{size:" + paperWmm.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "mm auto;" +
            "margin:" + mmTop.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "mm " +
            rightMm.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "mm " +
            mmBottom.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "mm " +
            leftMm.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "mm;}";
        // The CSS text is embedded as a JSON string literal, which quotes and escapes it for the
        // script.
        await web.ExecuteScriptAsync(
            "(function(){var s=document.createElement('style');s.textContent=" + JsonSerializer.Serialize(pageCss) + ";document.head.appendChild(s);})()").ConfigureAwait(true);

        // Page height is the content height in mm plus the template's top and bottom margins plus
        // the caller's padding. A 600 px page gives 158.75 + 2 + 2 + 4 = 166.75 mm.
        double pageHmm = wrapHpx * 25.4 / 96.0 + mmTop + mmBottom + extraPadMm;
        // Width is rounded to two decimals (76.2 mm gives 3.0 in). Height is rounded up to the
        // next hundredth of an inch (166.75 mm is 6.5649 in, giving 6.57), so rounding never
        // shortens the page below the measured content.
        return new TemplatePager(Math.Round(paperWmm / 25.4, 2), Math.Ceiling(pageHmm / 25.4 * 100) / 100.0);
    }

    /// <summary>Called after saving ERP Settings so the next invoice uses updated template IDs.</summary>
    public static void InvalidateSettingsRefresh()
    {
        // Setting the timestamp to MinValue makes the elapsed time huge, so the next
        // RefreshTemplateSettingsAsync call passes its one-minute check.
        _lastSettingsRefreshUtc = DateTime.MinValue;
    }

    /// <summary>
    /// Copies the latest template-id and billing paper-size settings from the server into the
    /// session bootstrap, so GetSelectedTemplateId sees changes made elsewhere.
    /// </summary>
    public static async Task RefreshTemplateSettingsAsync(DorreViaApiClient api)
    {
        // Throttle: a call within 60 seconds of the last attempt does nothing, and the settings
        // already in the session are used.
        if ((DateTime.UtcNow - _lastSettingsRefreshUtc).TotalSeconds < 60)
            return;
        // The timestamp is recorded before the request, so a failed or rejected request also
        // starts a new 60-second window.
        _lastSettingsRefreshUtc = DateTime.UtcNow;
        try
        {
            // The client gets the session's current bearer token on each call, as RenderHtmlAsync
            // also does.
            api.SetBearerToken(SessionContext.BearerToken);
            var res = await api.GetAsync("/settings").ConfigureAwait(true);
            // An unsuccessful response, a response without a "settings" object, or a session
            // without a bootstrap ends the refresh quietly, and the local values stay as they
            // were.
            if (!res.Success || res.Data is not JsonElement d) return;
            if (!d.TryGetProperty("settings", out var s) || s.ValueKind != JsonValueKind.Object) return;
            if (SessionContext.Bootstrap == null) return;
            // A missing dictionary is created with a case-insensitive comparer, so later lookups
            // match keys in any casing.
            SessionContext.Bootstrap.Settings ??= new(StringComparer.OrdinalIgnoreCase);
            foreach (string key in new[]
                     {
                         "InvoiceTemplateId",
                         "InvoiceThermalTemplateId",
                         "InvoiceTemplateIdCustomer",
                         "InvoiceTemplateIdDealer",
                         "InvoiceThermalTemplateIdCustomer",
                         "InvoiceThermalTemplateIdDealer",
                         "BillingPaperSize"
                     })
            {
                // Only keys present in the response overwrite local values; a key absent from the
                // response keeps its old value. Non-string values are stored as their JSON text,
                // so the number 12 becomes "12".
                if (s.TryGetProperty(key, out JsonElement val))
                    SessionContext.Bootstrap.Settings[key] = val.ValueKind == JsonValueKind.String ? val.GetString() ?? "" : (val.ToString() ?? "");
            }
        }
        catch { }
    }

    /// <summary>
    /// Tries keys from most to least specific and returns the first value that parses as a positive
    /// integer. A result of 0 tells callers to use the classic layout.
    /// </summary>
    public static long GetSelectedTemplateId(string? billPaperSize = null, bool? isDealer = null)
    {
        var s = SessionContext.Bootstrap?.Settings;
        // Without loaded settings no template applies.
        if (s == null) return 0;
        bool thermal = InvoicePrintHelper.IsThermalPaper(billPaperSize ?? "");
        // A null isDealer counts as a customer sale here. The preview and print methods work out
        // dealer status from the invoice before calling this.
        bool dealer = isDealer == true;
        string[] keys;
        if (thermal)
        {
            // Thermal papers fall back from the thermal keys to the general ones. For a thermal
            // customer sale where only InvoiceTemplateId = "7" is set, the first three keys are
            // absent and 7 is returned.
            keys = dealer
                ? new[] { "InvoiceThermalTemplateIdDealer", "InvoiceThermalTemplateId", "InvoiceTemplateIdDealer", "InvoiceTemplateId" }
                : new[] { "InvoiceThermalTemplateIdCustomer", "InvoiceThermalTemplateId", "InvoiceTemplateIdCustomer", "InvoiceTemplateId" };
        }
        else
        {
            keys = dealer
                ? new[] { "InvoiceTemplateIdDealer", "InvoiceTemplateId" }
                : new[] { "InvoiceTemplateIdCustomer", "InvoiceTemplateId" };
        }
        foreach (string key in keys)
        {
            // Blank, non-numeric, zero or negative values are skipped and the search continues, so
            // "0" in a specific key still lets a more general key apply.
            if (s.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v)
                && long.TryParse(v.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out long id)
                && id > 0) return id;
        }
        return 0;
    }

    /// <summary>
    /// Applies the same selection rule, reduced to whether any custom template id applies.
    /// </summary>
    public static bool UsesCustomTemplate(string? billPaperSize = null, bool? isDealer = null) => GetSelectedTemplateId(billPaperSize, isDealer) > 0;

    /// <summary>
    /// The nested "invoice" object is checked first and the top-level object second, so a dealer
    /// marker in either place makes this a dealer sale.
    /// </summary>
    public static bool IsDealerSale(JsonElement invoiceData)
    {
        if (invoiceData.ValueKind != JsonValueKind.Object) return false;
        if (invoiceData.TryGetProperty("invoice", out var inv)
            && inv.ValueKind == JsonValueKind.Object
            && TryReadSaleTypeDealer(inv))
            return true;
        return TryReadSaleTypeDealer(invoiceData);
    }

    private static bool TryReadSaleTypeDealer(JsonElement el)
    {
        foreach (string key in new[] { "SaleType", "saleType", "PartyType", "partyType" })
        {
            // Missing properties and non-string values are skipped. The first string equal to
            // "Dealer" in any casing returns true; any other string moves on to the next key.
            if (!el.TryGetProperty(key, out var v) || v.ValueKind != JsonValueKind.String) continue;
            string s = (v.GetString() ?? "").Trim();
            if (s.Equals("Dealer", StringComparison.OrdinalIgnoreCase)
                || s.Equals("DEALER", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    public static async Task ShowPreviewAsync(
        Form owner, DorreViaApiClient api, string title, JsonElement invoiceData, JsonElement? business,
        string? billPaperSize, bool enableGstSetting, bool enableIgstSetting, string? invoiceTitle,
        byte[]? signaturePngBytes, byte[]? logoImageBytes, bool invoiceShowShipTo, string? defaultPrinter = null,
        bool? isDealer = null)
    {
        // Unlike PrintDirectAsync, a missing printer does not stop the preview; a blank name
        // reaches the preview form as null.
        string printer = defaultPrinter ?? "";
        bool dealer = isDealer ?? IsDealerSale(invoiceData);
        // The prefetch uses the id from the settings as they are now. The refresh may change that
        // id, so it is resolved again afterwards, and the later id is the one rendered.
        InvoicePrintCache.PrefetchTemplate(api, GetSelectedTemplateId(billPaperSize, dealer));
        await RefreshTemplateSettingsAsync(api).ConfigureAwait(true);
        long templateId = GetSelectedTemplateId(billPaperSize, dealer);
        if (templateId <= 0)
        {
            // With no custom template the classic preview is shown instead.
            InvoicePrintHelper.ShowPreview(owner, title, invoiceData, business, billPaperSize, printer, enableGstSetting, enableIgstSetting, invoiceTitle, signaturePngBytes, logoImageBytes, invoiceShowShipTo);
            return;
        }

        string? html = null;
        string? renderErr = null;
        try
        {
            html = await RenderHtmlAsync(api, templateId, invoiceData, business, billPaperSize, enableGstSetting, enableIgstSetting, invoiceTitle, signaturePngBytes, logoImageBytes, invoiceShowShipTo).ConfigureAwait(true);
        }
        catch (Exception ex) { renderErr = ex.Message; }
        // A render exception and an empty result both fall back to the classic preview. The
        // warning appends the exception text when there is one.
        if (string.IsNullOrEmpty(html))
        {
            _ = MessageBox.Show(owner, "Selected invoice template could not be rendered. Showing classic invoice instead." + (string.IsNullOrWhiteSpace(renderErr) ? "" : "\r\n\r\n" + renderErr), title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            InvoicePrintHelper.ShowPreview(owner, title, invoiceData, business, billPaperSize, printer, enableGstSetting, enableIgstSetting, invoiceTitle, signaturePngBytes, logoImageBytes, invoiceShowShipTo);
            return;
        }

        // The dialog receives the finished HTML and is disposed after it closes because of the
        // using declaration.
        using var dlg = new PelleVo.UI.Forms.InvoiceHtmlPreviewForm(
            title,
            html,
            string.IsNullOrWhiteSpace(printer) ? null : printer,
            billPaperSize);
        dlg.ShowDialog(owner);
    }

    /// <summary>
    /// Prints without a preview, using the same template selection and classic fallback as
    /// ShowPreviewAsync but through the hidden print host.
    /// </summary>
    public static async Task PrintDirectAsync(
        Form owner, DorreViaApiClient api, string title, JsonElement invoiceData, JsonElement? business,
        string? billPaperSize, bool enableGstSetting, bool enableIgstSetting, string? invoiceTitle,
        byte[]? signaturePngBytes, byte[]? logoImageBytes, bool invoiceShowShipTo, string? defaultPrinter = null,
        bool? isDealer = null)
    {
        string printer = (defaultPrinter ?? "").Trim();
        // With no printer the method returns before the overlay is shown, so there is nothing to
        // clean up.
        if (printer.Length == 0)
        {
            _ = MessageBox.Show(owner, NoPrinterSelectedMessage, title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        ThemeEngine.ApplyLoadingOverlay(owner, true, "Printing…");
        // DoEvents processes pending window messages so the overlay can paint before the work
        // below starts.
        Application.DoEvents();
        try
        {
            bool dealer = isDealer ?? IsDealerSale(invoiceData);
            InvoicePrintCache.PrefetchTemplate(api, GetSelectedTemplateId(billPaperSize, dealer));
            await RefreshTemplateSettingsAsync(api).ConfigureAwait(true);
            long templateId = GetSelectedTemplateId(billPaperSize, dealer);
            if (templateId <= 0)
            {
                InvoicePrintHelper.PrintDirect(invoiceData, business, billPaperSize, printer, enableGstSetting, enableIgstSetting, invoiceTitle, signaturePngBytes, logoImageBytes, invoiceShowShipTo);
                return;
            }

            string? html = null;
            string? renderErr = null;
            try
            {
                html = await RenderHtmlAsync(api, templateId, invoiceData, business, billPaperSize, enableGstSetting, enableIgstSetting, invoiceTitle, signaturePngBytes, logoImageBytes, invoiceShowShipTo).ConfigureAwait(true);
            }
            catch (Exception ex) { renderErr = ex.Message; }
            // Unlike the preview, an empty render with no exception falls back to the classic
            // print without a message. The warning appears only when an exception message exists.
            if (string.IsNullOrEmpty(html))
            {
                if (!string.IsNullOrWhiteSpace(renderErr))
                {
                    _ = MessageBox.Show(owner, "Selected invoice template could not be rendered. Printing classic invoice instead.\r\n\r\n" + renderErr, title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                InvoicePrintHelper.PrintDirect(invoiceData, business, billPaperSize, printer, enableGstSetting, enableIgstSetting, invoiceTitle, signaturePngBytes, logoImageBytes, invoiceShowShipTo);
                return;
            }

            // Printing goes through PrintGate and the shared WebView2, so concurrent print
            // requests run one after another.
            await PrintHtmlHiddenHostAsync(owner, html, printer, billPaperSize).ConfigureAwait(true);
            return;
        }
        catch (Exception ex)
        {
            // Any exception from the template path lands here as a warning, including printer
            // unavailable and print failure, and there is no classic fallback afterwards.
            _ = MessageBox.Show(owner, ex.Message, title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            // The finally block removes the overlay on every path, including the early
            // classic-print returns. A failure while removing it is ignored.
            try { ThemeEngine.ApplyLoadingOverlay(owner, false, null); }
            catch { }
        }
    }

    /// <summary>
    /// Admits one holder at a time to the shared print host. PrintHtmlSilentAsync and
    /// TrySavePdfAsync hold it for as long as they use the hidden WebView2.
    /// </summary>
    private static readonly SemaphoreSlim PrintGate = new(1, 1);
    /// <summary>
    /// The off-screen form and its WebView2 are created lazily and kept across jobs, so later jobs
    /// skip WebView2 start-up.
    /// </summary>
    private static Form? _printHost;
    private static WebView2? _printWeb;

    /// <summary>
    /// Both fields are cleared before the form is disposed, so GetPrintWebAsync cannot hand out a
    /// control from a disposed host. Disposing the form also disposes its child WebView2, and
    /// errors during disposal are ignored.
    /// </summary>
    private static void DisposePrintHost()
    {
        _printWeb = null;
        Form? h = _printHost;
        _printHost = null;
        try { h?.Dispose(); } catch { }
    }

    private static async Task<WebView2> GetPrintWebAsync()
    {
        // Reuses the cached control only while its core is initialised and its host form is still
        // alive; otherwise a new host is built.
        if (_printWeb?.CoreWebView2 != null && _printHost != null && !_printHost.IsDisposed)
            return _printWeb;

        // Tears down any partly valid cached host before creating a new one.
        DisposePrintHost();
        // The form is fully transparent, hidden from the taskbar and placed at −32000, −32000, so
        // it never shows on screen. Its 900 × 1200 size gives the page a layout viewport.
        var host = new Form
        {
            Width = 900,
            Height = 1200,
            ShowInTaskbar = false,
            ShowIcon = false,
            ControlBox = false,
            FormBorderStyle = FormBorderStyle.FixedToolWindow,
            Opacity = 0,
            StartPosition = FormStartPosition.Manual,
            Location = new Point(-32000, -32000)
        };
        var web = new WebView2 { Dock = DockStyle.Fill };
        host.Controls.Add(web);
        // The form is shown, invisibly, so it and the WebView2 have window handles before
        // EnsureAsync initialises the browser core.
        host.Show();
        await WebView2Host.EnsureAsync(web).ConfigureAwait(true);
        // If initialisation leaves no core, the exception is thrown before the fields are set, so
        // the next call tries to build a host again.
        if (web.CoreWebView2 == null)
            throw new InvalidOperationException("WebView2 is not available to print the invoice.");
        // The host is cached only after a successful start.
        _printHost = host;
        _printWeb = web;
        return web;
    }

    private static async Task PrintHtmlSilentAsync(Form owner, string html, string? printerName, string? billPaperSize)
    {
        // Callers queue here, and the finally block releases the gate even when both attempts
        // fail.
        await PrintGate.WaitAsync().ConfigureAwait(true);
        try
        {
            WebView2 web = await GetPrintWebAsync().ConfigureAwait(true);
            try
            {
                await PrintOnWebAsync(web, html, printerName, billPaperSize).ConfigureAwait(true);
            }
            catch (InvalidOperationException ex) when (ex.Message == "No printer is available." || ex.Message == "Print failed.")
            {
                // The two status errors thrown by PrintLoadedHtmlAsync are recognised by their
                // exact message text and rethrown without a retry. Rewording those messages there
                // would make them retried here.
                throw;
            }
            catch
            {
                // Any other failure discards the host and runs the whole job once more on a fresh
                // one. An exception from this second attempt reaches the caller.
                DisposePrintHost();
                web = await GetPrintWebAsync().ConfigureAwait(true);
                await PrintOnWebAsync(web, html, printerName, billPaperSize).ConfigureAwait(true);
            }
        }
        finally { PrintGate.Release(); }
    }

    private static async Task PrintOnWebAsync(WebView2 web, string html, string? printerName, string? billPaperSize)
    {
        // Arm navigation completion before navigating so the completion is not missed.
        Task navTask = WebView2HtmlNavigation.WaitNavigationAsync(web);
        await WebView2HtmlNavigation.NavigateHtmlAsync(web, html).ConfigureAwait(true);
        await navTask.ConfigureAwait(true);
        // Font readiness is awaited, with 1500 passed as its limit, before either print path
        // measures or prints the page.
        await WebView2HtmlNavigation.WaitFontsReadyAsync(web, 1500).ConfigureAwait(true);

        // When raw ESC/POS output is enabled for this paper, it is tried first and a true result
        // ends the job. A false result falls through to the WebView2 print below.
        if (EscPosReceiptPrinter.IsRawPrintingEnabled(billPaperSize))
        {
            if (await EscPosReceiptPrinter.TryPrintAsync(_printHost, web, html, printerName, billPaperSize).ConfigureAwait(true))
                return;
        }
        else
        {
            // With raw printing disabled, a trace entry records the paper and printer before the
            // WebView2 print runs.
            EscPosReceiptPrinter.TraceFallback($"raw disabled: paper='{billPaperSize}' printer='{printerName}'");
        }

        // Removes any elements with ids cbEscPosPrint and cbPrintSizing; the second is the
        // body-width style PreparePagerAsync adds. The call below then sizes the page from the
        // template's own CSS.
        await web.CoreWebView2.ExecuteScriptAsync(
            "(function(){['cbEscPosPrint','cbPrintSizing'].forEach(function(id){var e=document.getElementById(id);if(e)e.remove();});})()")
            .ConfigureAwait(true);

        // Prints the page already loaded in this control.
        await PrintLoadedHtmlAsync(web.CoreWebView2, html, printerName, billPaperSize).ConfigureAwait(true);
    }

    /// <summary>
    /// Public wrapper that turns a null printer name into an empty one. An empty name leaves
    /// PrinterName unset in PrintLoadedHtmlAsync.
    /// </summary>
    public static Task PrintHtmlHiddenHostAsync(Form owner, string html, string? printerName, string? billPaperSize)
        => PrintHtmlSilentAsync(owner, html, printerName ?? "", billPaperSize);

    public static async Task PrintLoadedHtmlAsync(CoreWebView2 web, string html, string? printerName, string? billPaperSize)
    {
        EscPosReceiptPrinter.SetPrintContext(printerName, billPaperSize);

        var settings = web.Environment.CreatePrintSettings();
        settings.ShouldPrintBackgrounds = true;
        settings.ColorMode = CoreWebView2PrintColorMode.Color;
        settings.ShouldPrintHeaderAndFooter = false;
        // A scale of 1.0 and zero print margins keep the sizes from PreparePagerAsync as measured.
        // The page margins live in the injected @page rule instead.
        settings.ScaleFactor = 1.0;
        // A blank name leaves the print settings' printer unset.
        if (!string.IsNullOrWhiteSpace(printerName))
            settings.PrinterName = printerName.Trim();

        // Size the page from the printer's paper width and the rendered content height.
        int driverWidth = ResolveDriverPaperWidthHundredths(printerName, billPaperSize);
        // For printing, 4 mm of padding is added to the measured height; the PDF path uses 2 mm.
        var pager = await PreparePagerAsync(web, html, driverWidth, extraPadMm: 4.0).ConfigureAwait(true);
        settings.PageWidth = pager.PageWidthIn;
        settings.PageHeight = pager.PageHeightIn;
        settings.MarginTop = 0.0;
        settings.MarginBottom = 0.0;
        settings.MarginLeft = 0.0;
        settings.MarginRight = 0.0;

        // The status is traced first. Only PrinterUnavailable and OtherError become exceptions;
        // every other status returns normally.
        CoreWebView2PrintStatus status = await web.PrintAsync(settings).ConfigureAwait(true);
        EscPosReceiptPrinter.TraceInfo($"gdi print: paper='{billPaperSize}' printer='{printerName}' status={status}");
        if (status == CoreWebView2PrintStatus.PrinterUnavailable)
            throw new InvalidOperationException("No printer is available.");
        if (status == CoreWebView2PrintStatus.OtherError)
            throw new InvalidOperationException("Print failed.");
    }

    /// <summary>
    /// Returns (false, null) when no custom template applies, which tells the caller to build the
    /// classic PDF itself. Every other outcome returns ok = true, and error is null only when the
    /// PDF was written.
    /// </summary>
    public static async Task<(bool ok, string? error)> TrySavePdfAsync(
        Form owner, DorreViaApiClient api, JsonElement invoiceData, JsonElement? business,
        string? billPaperSize, bool enableGstSetting, bool enableIgstSetting, string? invoiceTitle,
        byte[]? signaturePngBytes, byte[]? logoImageBytes, bool invoiceShowShipTo, string pdfPath)
    {
        // Dealer status always comes from the invoice data here; there is no isDealer parameter as
        // in the print and preview methods.
        bool dealer = IsDealerSale(invoiceData);
        InvoicePrintCache.PrefetchTemplate(api, GetSelectedTemplateId(billPaperSize, dealer));
        await RefreshTemplateSettingsAsync(api).ConfigureAwait(true);
        long templateId = GetSelectedTemplateId(billPaperSize, dealer);
        if (templateId <= 0)
            return (false, null);

        // The gate is taken only after rendering succeeds, so the early returns above must not
        // release it. gateHeld records whether the finally block owes a Release.
        bool gateHeld = false;
        try
        {
            string html;
            try
            {
                html = await RenderHtmlAsync(api, templateId, invoiceData, business, billPaperSize, enableGstSetting, enableIgstSetting, invoiceTitle, signaturePngBytes, logoImageBytes, invoiceShowShipTo).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // Render failures return ok = true with the message, so callers report the error
                // instead of writing a classic PDF.
                return (true, ex.Message);
            }
            if (string.IsNullOrEmpty(html))
                return (true, "Could not render selected invoice template.");

            // From here on the shared host is used under the same gate as printing. Unlike
            // PrintHtmlSilentAsync, there is no retry on a fresh host.
            await PrintGate.WaitAsync().ConfigureAwait(true);
            gateHeld = true;
            WebView2 web = await GetPrintWebAsync().ConfigureAwait(true);
            // Arm navigation completion before navigating so the completion is not missed.
            Task navTask = WebView2HtmlNavigation.WaitNavigationAsync(web);
            await WebView2HtmlNavigation.NavigateHtmlAsync(web, html).ConfigureAwait(true);
            await navTask.ConfigureAwait(true);
            await WebView2HtmlNavigation.WaitFontsReadyAsync(web, 1500).ConfigureAwait(true);

            CoreWebView2Environment env = web.CoreWebView2.Environment;
            CoreWebView2PrintSettings printSettings = env.CreatePrintSettings();
            printSettings.ShouldPrintBackgrounds = true;
            printSettings.ColorMode = CoreWebView2PrintColorMode.Color;
            printSettings.ShouldPrintHeaderAndFooter = false;
            // The PDF width depends only on the bill paper, never on a printer: 80 mm rolls become
            // 3 inches.
            int pdfWidth = ResolveThermalPdfPaperWidthHundredths(billPaperSize);
            // In PDF mode the page is laid out at full paper width with 3 mm insets, and 2 mm of
            // padding is added to the height.
            var pdfPager = await PreparePagerAsync(web.CoreWebView2, html, pdfWidth, extraPadMm: 2.0, forPdf: true).ConfigureAwait(true);
            printSettings.PageWidth = pdfPager.PageWidthIn;
            printSettings.PageHeight = pdfPager.PageHeightIn;
            printSettings.MarginTop = 0.0;
            printSettings.MarginBottom = 0.0;
            printSettings.MarginLeft = 0.0;
            printSettings.MarginRight = 0.0;

            // A false result from PrintToPdfAsync becomes an error message; ok stays true either
            // way.
            bool printed = await web.CoreWebView2.PrintToPdfAsync(pdfPath, printSettings).ConfigureAwait(true);
            return (true, printed ? null : "Could not create the PDF.");
        }
        catch (Exception ex)
        {
            // Exceptions after rendering, such as from host start-up or navigation, are returned
            // the same way as render errors.
            return (true, ex.Message);
        }
        finally
        {
            if (gateHeld) PrintGate.Release();
        }
    }

    /// <summary>
    /// Writes the invoice PDF to pdfPath and tells the user the outcome. The template is tried
    /// first, and the classic print document is built only when no template applies.
    /// </summary>
    public static async Task ExportPdfAsync(
        Form owner, DorreViaApiClient api, JsonElement invoiceData, JsonElement? business,
        string? billPaperSize, string? defaultPrinter, bool enableGstSetting, bool enableIgstSetting,
        string? invoiceTitle, byte[]? signaturePngBytes, byte[]? logoImageBytes, bool invoiceShowShipTo, string pdfPath)
    {
        var (ok, err) = await TrySavePdfAsync(owner, api, invoiceData, business, billPaperSize, enableGstSetting,
            enableIgstSetting, invoiceTitle, signaturePngBytes, logoImageBytes, invoiceShowShipTo, pdfPath).ConfigureAwait(true);
        // ok means the template path ran. Its error is shown as a warning, otherwise the saved
        // path is shown, and no classic PDF is attempted after a template failure.
        if (ok)
        {
            if (!string.IsNullOrEmpty(err))
                SafeMessage(owner, err!, MessageBoxIcon.Warning);
            else
                SafeMessage(owner, "PDF saved to:\r\n" + pdfPath, MessageBoxIcon.Information);
            return;
        }

        // The classic document receives defaultPrinter, whereas the template PDF ignores printers.
        // The document is disposed when the method returns.
        using var doc = InvoicePrintHelper.CreatePrintDocument(invoiceData, business, billPaperSize, defaultPrinter,
            enableGstSetting, enableIgstSetting, invoiceTitle, signaturePngBytes, logoImageBytes, invoiceShowShipTo);
        if (!InvoicePrintHelper.TrySavePdf(doc, pdfPath, out string? localErr))
            SafeMessage(owner, localErr ?? "Could not create PDF.", MessageBoxIcon.Warning);
        else
            SafeMessage(owner, "PDF saved to:\r\n" + pdfPath, MessageBoxIcon.Information);
    }

    /// <summary>Message popup that falls back to an ownerless box when the owner form is gone.</summary>
    private static void SafeMessage(Form? owner, string text, MessageBoxIcon icon)
    {
        // The owner's title is used as the caption only while the form is undisposed; otherwise
        // the caption is "PDF".
        string caption = owner is { IsDisposed: false } ? owner.Text : "PDF";

        try
        {
            // A disposed owner, or one without a window handle, gets an ownerless box. If the
            // owner is disposed between the check and the call, the catch shows the box again
            // without an owner.
            if (owner is { IsDisposed: false } && owner.IsHandleCreated)
                MessageBox.Show(owner, text, caption, MessageBoxButtons.OK, icon);
            else
                MessageBox.Show(text, caption, MessageBoxButtons.OK, icon);
        }
        catch (ObjectDisposedException)
        {
            MessageBox.Show(text, caption, MessageBoxButtons.OK, icon);
        }
    }

    /// <summary>
    /// Produces the PDF as bytes through a temporary file. It uses the same template-first rule as
    /// ExportPdfAsync but returns errors instead of showing them.
    /// </summary>
    public static async Task<(byte[]? pdf, string? error)> CreatePdfBytesAsync(
        Form owner, DorreViaApiClient api, JsonElement invoiceData, JsonElement? business,
        string? billPaperSize, bool enableGstSetting, bool enableIgstSetting, string? invoiceTitle,
        byte[]? signaturePngBytes, byte[]? logoImageBytes, bool invoiceShowShipTo)
    {
        // A GUID in the file name keeps concurrent calls from sharing a file.
        string tmp = Path.Combine(Path.GetTempPath(), "invoice_tpl_" + Guid.NewGuid().ToString("N") + ".pdf");
        try
        {
            var (ok, err) = await TrySavePdfAsync(owner, api, invoiceData, business, billPaperSize, enableGstSetting,
                enableIgstSetting, invoiceTitle, signaturePngBytes, logoImageBytes, invoiceShowShipTo, tmp).ConfigureAwait(true);
            if (ok)
            {
                // A template error yields null bytes with the message; the classic path is not
                // tried.
                if (!string.IsNullOrEmpty(err))
                    return (null, err);
                byte[] bytes = await File.ReadAllBytesAsync(tmp).ConfigureAwait(true);
                return (bytes, null);
            }

            // The classic fallback receives an empty printer name.
            using var doc = InvoicePrintHelper.CreatePrintDocument(invoiceData, business, billPaperSize, "",
                enableGstSetting, enableIgstSetting, invoiceTitle, signaturePngBytes, logoImageBytes, invoiceShowShipTo);
            if (!InvoicePrintHelper.TrySavePdf(doc, tmp, out string? localErr))
                return (null, localErr ?? "Could not create PDF.");
            byte[] pdfBytes = await File.ReadAllBytesAsync(tmp).ConfigureAwait(true);
            return (pdfBytes, null);
        }
        finally
        {
            // The temporary file is deleted on every path, including exceptions, and a failed
            // delete is ignored.
            try { File.Delete(tmp); } catch { }
        }
    }

    /// <summary>
    /// Fetches the template through InvoicePrintCache and has the server render it with the invoice
    /// model. The HTML is then passed through PrintLayoutOverrides, and a failed server response
    /// throws.
    /// </summary>
    public static async Task<string?> RenderHtmlAsync(
        DorreViaApiClient api, long templateId, JsonElement invoiceData, JsonElement? business,
        string? billPaperSize, bool enableGstSetting, bool enableIgstSetting, string? invoiceTitle,
        byte[]? signaturePngBytes, byte[]? logoImageBytes, bool invoiceShowShipTo)
    {
        api.SetBearerToken(SessionContext.BearerToken);
        JsonElement t = await InvoicePrintCache.GetTemplateItemAsync(api, templateId).ConfigureAwait(true);
        string? bodyJsonRaw = null;
        object? body = null;
        // BodyJson may be a JSON object or array, or a string holding JSON. Any other kind, or a
        // missing property, sends a null body.
        if (t.TryGetProperty("BodyJson", out var bodyEl))
        {
            if (bodyEl.ValueKind == JsonValueKind.Object || bodyEl.ValueKind == JsonValueKind.Array)
            {
                bodyJsonRaw = bodyEl.GetRawText();
                // Object and array bodies are parsed into a generic object so they serialise back
                // as the same JSON in the request.
                body = JsonSerializer.Deserialize<object>(bodyJsonRaw);
            }
            else if (bodyEl.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                string bodyStr = bodyEl.GetString() ?? "{}";
                bodyJsonRaw = bodyStr;
                // An unparsable string body is sent to the server as an empty object, but its raw
                // text is still handed to PrintLayoutOverrides.Inject.
                try { body = JsonSerializer.Deserialize<object>(bodyStr); }
                catch { body = new { }; }
            }
        }
        // A paper size from the caller always wins. Without one, the template's saved PaperSize is
        // used, and without either the size is "A5".
        string size = string.IsNullOrWhiteSpace(billPaperSize) ? "A5" : billPaperSize.Trim();
        // Prefer the bill paper as passed; only fall back to the template's saved size if
        // the caller didn't specify one.
        if (t.TryGetProperty("PaperSize", out var p) && p.ValueKind == System.Text.Json.JsonValueKind.String
            && string.IsNullOrWhiteSpace(billPaperSize))
        {
            string save = (p.GetString() ?? "").Trim();
            if (save.Length > 0) size = save;
        }
        var payload = BuildRenderModel(invoiceData, business, enableGstSetting, enableIgstSetting, invoiceTitle, signaturePngBytes, logoImageBytes, invoiceShowShipTo);
        // The request carries the paper size, the template body and the render model built from
        // the invoice.
        var res = await api.PostJsonAsync("/invoice-templates/preview", new { paperSize = size, body = body, data = payload }).ConfigureAwait(true);
        // A non-success result, missing data, or a response without an html property throws with
        // the server's message, or a generic one when that is blank.
        if (!res.Success || res.Data is not JsonElement d || !d.TryGetProperty("html", out var htmlEl))
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(res.Message) ? "Invoice template preview failed." : res.Message);
        // A non-string html value is treated as empty text before the layout overrides are
        // injected.
        string bg = htmlEl.ValueKind == JsonValueKind.String ? (htmlEl.GetString() ?? "") : "";
        return PrintLayoutOverrides.Inject(bg, bodyJsonRaw);
    }

    /// <summary>
    /// Flattens the invoice JSON, business JSON and session settings into the anonymous object the
    /// template renderer consumes. Every read goes through Rs, Rd or Biz, so missing or mistyped
    /// fields become "" or 0 instead of throwing.
    /// </summary>
    public static object BuildRenderModel(JsonElement data, JsonElement? business, bool enableGstSetting, bool enableIgstSetting, string? invoiceTitle, byte[]? signaturePngBytes, byte[]? logoImageBytes, bool invoiceShowShipTo)
    {
        // A missing or non-object invoice becomes a default element, which Rs and Rd read as
        // empty: header fields become "" and totals become 0.
        JsonElement invoice = data.TryGetProperty("invoice", out var i) && i.ValueKind == JsonValueKind.Object ? i : default;
        JsonElement linesel = data.TryGetProperty("lines", out var ls) && ls.ValueKind == JsonValueKind.Array ? ls : default;
        // Combo packs are collapsed once and linesel is reassigned. The item list, the product
        // count and the gross-total loop below all see the collapsed lines.
        if (linesel.ValueKind == System.Text.Json.JsonValueKind.Array)
            linesel = InvoiceComboDisplayHelper.Collapse(linesel);
        var lines = new List<object>();
        // Serial numbers start at 1 and advance for every array entry, including non-object
        // entries, which read as blanks and zeros.
        int sno = 1;
        var gstEvidence = false;
        if (linesel.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement l in linesel.EnumerateArray())
            {
                decimal taxable = Rd(l, "TaxableAmount", "LineTaxable", "Taxable");
                decimal sgstPct = Rd(l, "SgstPercent");
                decimal cgstPct = Rd(l, "CgstPercent");
                decimal igstPct = Rd(l, "IgstPercent");
                // A line counts as a combo child when it has a positive ComboPackId and carries at
                // least one stored GST amount. Its amounts are then taken as stored instead of
                // recomputed.
                bool comboChild = (long)Rd(l, "ComboPackId", "comboPackId") > 0
                    && (l.TryGetProperty("SgstAmount", out _) || l.TryGetProperty("CgstAmount", out _) || l.TryGetProperty("IgstAmount", out _));
                // Any line with a GST rate marks the bill as having GST evidence, which can turn
                // on showGst even when the invoice's GST totals are zero.
                if (sgstPct > 0.0001m || cgstPct > 0.0001m || igstPct > 0.0001m) gstEvidence = true;
                // Otherwise each amount is computed from its rate without rounding: a taxable 200
                // at 9% SGST gives 200 × 0.09 = 18.
                decimal sgstAmt = comboChild ? Rd(l, "SgstAmount") : taxable * (sgstPct / 100m);
                decimal cgstAmt = comboChild ? Rd(l, "CgstAmount") : taxable * (cgstPct / 100m);
                decimal igstAmt = comboChild ? Rd(l, "IgstAmount") : taxable * (igstPct / 100m);
                // Candidate names are tried in order and the first usable numeric value wins, so
                // UnitRate is read before Rate.
                var price = Rd(l, "UnitRate", "Rate", "SellingPrice", "SpecialPrice", "Price", "UnitPrice");
                var mrp = Rd(l, "Mrp", "MRP", "MaximumRetailPrice");
                // A missing or zero MRP shows the selling price instead.
                if (mrp <= 0.0001m) mrp = price;
                // The keys are the names templates bind to; "unit" and "uom" carry the same value.
                var p = new Dictionary<string, object>
                {
                    ["sno"] = sno,
                    ["description"] = Rs(l, "ProductName", "Description", "ItemName"),
                    ["hsn"] = Rs(l, "HsnCode", "Hsn"),
                    ["batch"] = Rs(l, "BatchNo", "Batch"),
                    ["expiry"] = Rs(l, "ExpiryDate", "Expiry"),
                    ["qty"] = Rd(l, "Qty", "Quantity"),
                    ["freeQty"] = Rd(l, "FreeQty"),
                    ["unit"] = Rs(l, "Uom", "UnitName", "Unit", "DefaultUom"),
                    ["uom"] = Rs(l, "Uom", "UnitName", "Unit", "DefaultUom"),
                    ["mrp"] = mrp,
                    ["price"] = price,
                    ["discount"] = Rd(l, "DiscountAmount", "Discount"),
                    ["sgstPct"] = sgstPct,
                    ["cgstPct"] = cgstPct,
                    ["igstPct"] = igstPct,
                    ["sgstAmt"] = sgstAmt,
                    ["cgstAmt"] = cgstAmt,
                    ["igstAmt"] = igstAmt,
                    ["total"] = Rd(l, "LineTotal", "Total", "Amount")
                };
                // Merge line extra fields (cx_* keys from product category → bill template).
                var lex = ReadLineExtraFields(l);
                // Extra fields appear both as a nested extraFields map and flattened onto the
                // item. Every key starts with "cx_", so they never replace the fixed keys above.
                if (lex.Count > 0)
                {
                    p["extraFields"] = lex;
                    foreach (var kv in lex)
                        p[kv.Key] = kv.Value;
                }
                lines.Add(p);
                sno++;
            }
        }

        var notes = new List<string>();
        string custName = "", custGst = "", custAddress = "";
        if (data.TryGetProperty("party", out var party) && party.ValueKind == JsonValueKind.Object)
        {
            string name = Rs(party, "PartyName", "CustomerName", "DealerName", "Name", "name");
            // A walk-in party name hides the whole customer block unless the walk-in party section
            // setting is on.
            bool hideWalkIn = InvoicePrintHelper.IsWalkInPartyName(name)
                              && !InvoicePrintHelper.IsInvoiceShowWalkInPartySectionEnabled(SessionContext.Bootstrap);
            if (!hideWalkIn)
            {
                custName = name;
                // Each customer detail is also added to notes as a labelled line, but only when it
                // is non-empty.
                if (name.Length > 0) notes.Add("Customer: " + name);
                string mobile = Rs(party, "Mobile", "Phone", "mobile");
                if (mobile.Length > 0) notes.Add("Mobile: " + mobile);
                string gst = Rs(party, "Gstin", "GstNo", "GSTIN", "gstNumber", "GstNumber");
                custGst = gst;
                if (gst.Length > 0) notes.Add("GSTIN: " + gst);
                string address = Rs(party, "Address", "BillingAddress", "addressLine", "AddressLine");
                custAddress = address;
                if (address.Length > 0) notes.Add("Address: " + address);
            }
        }

        string bizName = Biz(business, "BusinessName");
        // Non-empty address parts are joined with ", ", so a business with only City and Pincode
        // gets "City, Pincode".
        string bizAddress = string.Join(", ", new[]
        {
            Biz(business, "AddressLine1"), Biz(business, "AddressLine2"),
            Biz(business, "City"), Biz(business, "State"), Biz(business, "Pincode")
        }.Where(x => x.Length > 0));

        string logoDataUri = "";
        // The logo's MIME type is chosen from its first bytes; the signature is always labelled
        // PNG.
        if (logoImageBytes != null && logoImageBytes.Length > 0)
            logoDataUri = GuessDataUri(logoImageBytes);

        string signDataUri = "";
        if (signaturePngBytes != null && signaturePngBytes.Length > 0)
            signDataUri = "data:image/png;base64," + Convert.ToBase64String(signaturePngBytes);

        // Bill totals: optional Round off row (setting).
        decimal billFinal = Rd(invoice, "GrandTotal");
        decimal billRound = Rd(invoice, "RoundOff");
        // ResolvePrintedGrandTotal adjusts the grand total and round-off pair according to the
        // round-off setting, and that resulting pair is what the template sees.
        bool billShowRo = InvoicePrintHelper.IsBillingRoundOffGrandTotalEnabled(SessionContext.Bootstrap);
        (billFinal, billRound) = InvoicePrintHelper.ResolvePrintedGrandTotal(billFinal, billRound, billShowRo);

        decimal prevShown = Rd(invoice, "PreviousBalanceShown", "PreviousBalance");
        // The previous balance shows only when it is positive. newOutstanding is this bill plus
        // that balance, e.g. 950 + 200 = 1150.
        bool showPrevOpening = prevShown > 0.0001m;
        decimal newOutstanding = billFinal + prevShown;
        var billRows = new List<(int pid, int fgid, decimal qty)>();
        if (linesel.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement ln in linesel.EnumerateArray())
            {
                if (ln.ValueKind != JsonValueKind.Object) continue;
                // Ids are read as decimals and cast to int.
                int pidBill = (int)Rd(ln, "ProductId", "productId");
                int fgidBill = (int)Rd(ln, "FinishedProductId", "finishedProductId");
                int combo = (int)Rd(ln, "ComboPackId", "comboPackId");
                decimal qty = Rd(ln, "Qty", "qty");
                // A combo line with no product or finished-product id is recorded under its
                // negated combo id, so combo 5 becomes (−5, 0, qty) and cannot collide with a
                // positive product id.
                if (combo > 0 && pidBill <= 0 && fgidBill <= 0)
                    billRows.Add((-combo, 0, qty));
                else
                    billRows.Add((pidBill, fgidBill, qty));
            }
        }

        // The count and total quantity are always computed; the setting read next only decides
        // whether they are shown.
        var (printProdCount, printTotalQty) = BillProductCountHelper.Compute(billRows);
        bool showProdCount = InvoicePrintHelper.IsBillingPrintProductCountSummaryEnabled(SessionContext.Bootstrap);

        decimal igstTotal = Rd(invoice, "IgstTotal");
        string gstMode = Rs(invoice, "GstCalculationMode", "gstCalculationMode");
        // GST shows only when GstCalculationHelper allows it for the setting and the invoice's
        // mode, and the bill has some GST, either as a nonzero total or as a line rate.
        bool showGst = GstCalculationHelper.Applies(enableGstSetting, gstMode)
                       && (Math.Abs(Rd(invoice, "CgstTotal")) + Math.Abs(Rd(invoice, "SgstTotal")) + Math.Abs(igstTotal) > 0.0001m || gstEvidence);
        // IGST shows alongside GST when the IGST setting is on or the invoice has an IGST total.
        bool showIgst = showGst && (enableIgstSetting || igstTotal > 0.0001m);
        string bizUpi = Biz(business, "UpiId");
        string bizUpiName = Biz(business, "UpiName");
        bool printUpiQr = ReadBizBool(business, "PrintUpiQrOnInvoice");
        string upiDataUri = "";
        // The QR amount is the full outstanding when a previous balance shows, otherwise the grand
        // total. An amount not above 0.005 produces no QR.
        decimal amountToCollect = showPrevOpening ? newOutstanding : billFinal;
        if (printUpiQr && bizUpi.Length > 0 && amountToCollect > 0.005m)
            upiDataUri = BuildUpiQrDataUri(bizUpi, bizUpiName, amountToCollect, Rs(invoice, "InvoiceNumber"));

        string city = Biz(business, "City");
        string pin = Biz(business, "Pincode");
        string footerPlace = city;
        // The footer place is "City - Pincode" when both exist, otherwise whichever one is
        // present.
        if (city.Length > 0 && pin.Length > 0) footerPlace = city + " - " + pin;
        else if (pin.Length > 0) footerPlace = pin;

        decimal paidAmt = Rd(invoice, "PaidAmount");
        // Without a positive PaidAmount, the paid figure is the amount paid towards the balance
        // plus the previous balance collected.
        if (paidAmt <= 0m)
            paidAmt = Rd(invoice, "AmountPaidTowardsBalance") + Rd(invoice, "PreviousBalanceCollected");
        decimal amountToCollectForPaid = showPrevOpening ? newOutstanding : billFinal;
        // currentBalance is only the excess paid over what was due: paying 1000 on 950 with no
        // previous balance gives 50, and an underpayment gives 0.
        decimal currentBalance = paidAmt > amountToCollectForPaid ? (paidAmt - amountToCollectForPaid) : 0m;

        decimal savings = Rd(invoice, "DiscountTotal");
        decimal lineGross = 0m;
        if (linesel.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement ln in linesel.EnumerateArray())
            {
                decimal lt = Rd(ln, "LineTotal", "Total", "Amount");
                // A line without a positive total contributes qty × rate to the gross instead,
                // e.g. 3 × 40 = 120.
                if (lt <= 0.0001m)
                {
                    decimal q = Rd(ln, "Qty", "Quantity");
                    decimal r = Rd(ln, "UnitRate", "Rate", "SellingPrice", "SpecialPrice", "Price", "UnitPrice");
                    lt = q * r;
                }
                lineGross += lt;
            }
        }
        decimal netBill = Rd(invoice, "TaxableValue", "SubTotal");
        decimal savingsPct = 0m;
        if (savings > 0.0001m)
        {
            // The discount percentage is based on the gross of line totals, or on the net bill
            // plus the discount when there is no gross. A discount of 50 on a gross of 1000 gives
            // 5.00, rounded half away from zero to two places.
            decimal basis = lineGross > 0.0001m ? lineGross : (netBill + savings);
            if (basis > 0.0001m)
                savingsPct = Math.Round(savings / basis * 100m, 2, MidpointRounding.AwayFromZero);
        }

        // The property names of this anonymous object become the keys of the data sent to the
        // preview endpoint. An empty title defaults to "TAX INVOICE".
        return new
        {
            invoiceTitle = string.IsNullOrWhiteSpace(invoiceTitle) ? "TAX INVOICE" : invoiceTitle.Trim(),
            invoiceNo = Rs(invoice, "InvoiceNumber"),
            date = Rs(invoice, "InvoiceDate"),
            invoiceId = (long)Rd(invoice, "InvoiceId", "PrintOnlySlipId"),
            operatorUserId = (long)Rd(invoice, "CreatedByUserId"),
            time = IstTimeHelper.FormatClock(Rs(invoice, "CreatedAtUtc"), "hh:mm tt"),
            operatorName = FirstNonEmpty(Rs(invoice, "CreatedByUser"), Rs(invoice, "CreatedByName")),
            paymentMode = Rs(invoice, "PaymentMode"),
            modeOfDelivery = Rs(invoice, "ModeOfDelivery", "modeOfDelivery"),
            paidAmount = paidAmt,
            currentBalance = currentBalance,
            businessName = bizName,
            businessAddress = bizAddress,
            businessGst = InvoicePrintHelper.IsInvoiceShowBusinessGstEnabled(SessionContext.Bootstrap)
                ? Biz(business, "Gstin", "GstNo", "GstNumber") : "",
            businessPhone = Biz(business, "Phone", "Mobile"),
            businessEmail = Biz(business, "Email"),
            businessWebsite = Biz(business, "Website"),
            businessTagline = Biz(business, "Tagline", "BusinessTagline"),
            footerPlace = footerPlace,
            extras = new
            {
                legacyRemarks = false,
                notes = notes,
                booking = new string[0],
                scheme = new string[0]
            },
            customer = new
            {
                name = custName,
                address = custAddress,
                gstin = custGst
            },
            company = new
            {
                name = bizName,
                address = bizAddress
            },
            items = lines,
            showGst = showGst,
            showIgst = showIgst,
            subTotal = Rd(invoice, "TaxableValue", "SubTotal"),
            sgst = Rd(invoice, "SgstTotal"),
            cgst = Rd(invoice, "CgstTotal"),
            igst = igstTotal,
            roundOff = billRound,
            showRoundOff = billShowRo,
            shippingChargeAmount = Rd(invoice, "ShippingChargeAmount", "shippingChargeAmount"),
            shippingChargeMode = Rs(invoice, "ShippingChargeMode", "shippingChargeMode"),
            remarks = Rs(invoice, "Remarks", "remarks"),
            showShippingCharges = InvoicePrintHelper.IsBillingShowShippingChargesEnabled(SessionContext.Bootstrap),
            discountTotal = savings,
            discountPercent = savingsPct,
            showDiscountPercent = InvoicePrintHelper.IsInvoiceShowDiscountPercentEnabled(SessionContext.Bootstrap),
            grandTotal = billFinal,
            previousBalanceShown = prevShown,
            showPreviousBalance = showPrevOpening,
            newOutstanding = newOutstanding,
            showProductCountSummary = showProdCount,
            productsCountNumeric = printProdCount,
            totalQtyNumeric = printTotalQty,
            productCountSummaryLine = BillProductCountHelper.FormatDisplay(printProdCount, printTotalQty),
            amountInWords = AmountToWords(showPrevOpening ? newOutstanding : billFinal),
            bankLine = BuildBankLine(business),
            upiId = bizUpi,
            upiName = bizUpiName,
            showUpi = printUpiQr,
            upiQrDataUri = upiDataUri,
            hasDigitalSignature = signaturePngBytes != null && signaturePngBytes.Length > 0,
            logoImageDataUri = logoDataUri,
            signatureImageDataUri = signDataUri,
            showShipTo = invoiceShowShipTo
        };
    }

    /// <summary>
    /// Reads a business flag, first by exact property name and then by a case-insensitive scan; a
    /// missing flag is false.
    /// </summary>
    private static bool ReadBizBool(JsonElement? business, string name)
    {
        if (!business.HasValue || business.Value.ValueKind != JsonValueKind.Object) return false;
        var bizObj = business.Value;
        if (!bizObj.TryGetProperty(name, out var v))
        {
            bool matched = false;
            foreach (var prop in bizObj.EnumerateObject())
            {
                if (string.Equals(prop.Name, name, StringComparison.OrdinalIgnoreCase)) { v = prop.Value; matched = true; break; }
            }
            if (!matched) return false;
        }
        if (v.ValueKind == JsonValueKind.True) return true;
        if (v.ValueKind == JsonValueKind.False) return false;
        // A number is true when it fits in an int and is nonzero. A string counts only in the
        // exact spellings listed, so "Yes" and "TRUE" are false.
        if (v.ValueKind == JsonValueKind.Number) return v.TryGetInt32(out int i) && i != 0;
        if (v.ValueKind == JsonValueKind.String) { string t = (v.GetString() ?? "").Trim(); return t == "1" || t == "true" || t == "True" || t == "yes" || t == "YES"; }
        return false;
    }

    /// <summary>
    /// Reads product-category custom fields from the line JSON. Accepts embedded JSON string,
    /// nested object, or flat cx_* props.
    /// </summary>
    private static Dictionary<string, string> ReadLineExtraFields(JsonElement ln)
    {
        // The ordinal comparer keeps keys that differ only in case separate.
        var outMap = new Dictionary<string, string>(StringComparer.Ordinal);
        if (ln.ValueKind != JsonValueKind.Object) return outMap;
        JsonElement exEl = default;
        bool found = false;
        // The first of these names that is present is used even when its value is null or a
        // number. In that case no fields are returned and flat cx_ properties are not scanned.
        foreach (string nm in new[] { "ExtraFields", "extraFields", "extra" })
        {
            if (ln.TryGetProperty(nm, out exEl)) { found = true; break; }
        }
        if (!found)
        {
            // Without a container property, top-level properties whose names start with "cx_"
            // (case-sensitive) are taken. Non-string values keep their JSON text, so 5 becomes
            // "5".
            foreach (var p in ln.EnumerateObject())
            {
                if (p.Name.StartsWith("cx_", StringComparison.Ordinal))
                    outMap[p.Name] = p.Value.ValueKind == System.Text.Json.JsonValueKind.String
                        ? (p.Value.GetString() ?? "").Trim()
                        : (p.Value.ToString() ?? "").Trim();
            }
            return outMap;
        }
        if (exEl.ValueKind == System.Text.Json.JsonValueKind.String)
        {
            // A string container is parsed as JSON. Empty text, invalid JSON or a non-object root
            // gives no fields.
            string raw = (exEl.GetString() ?? "").Trim();
            if (raw.Length == 0) return outMap;
            try
            {
                using var doc = JsonDocument.Parse(raw);
                if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object) return outMap;
                foreach (var p in doc.RootElement.EnumerateObject())
                {
                    if (p.Name.StartsWith("cx_", StringComparison.Ordinal))
                        outMap[p.Name] = p.Value.ValueKind == System.Text.Json.JsonValueKind.String
                            ? (p.Value.GetString() ?? "").Trim()
                            : (p.Value.ToString() ?? "").Trim();
                }
            }
            catch { }
            return outMap;
        }
        if (exEl.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            foreach (var p in exEl.EnumerateObject())
            {
                if (p.Name.StartsWith("cx_", StringComparison.Ordinal))
                    outMap[p.Name] = p.Value.ValueKind == System.Text.Json.JsonValueKind.String
                        ? (p.Value.GetString() ?? "").Trim()
                        : (p.Value.ToString() ?? "").Trim();
            }
        }
        return outMap;
    }

    /// <summary>
    /// Returns the first value that is non-empty after trimming, in trimmed form, or "" when there
    /// is none.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
    {
        foreach (string? raw in values)
        {
            string v = (raw ?? "").Trim();
            if (v.Length > 0) return v;
        }
        return "";
    }

    // ============ JSON helpers

    private static string Rs(JsonElement obj, params string[] names)
    {
        // Returns the first present property among names. A string is returned trimmed even when
        // it is empty, which ends the search, so a blank ProductName hides a filled Description.
        // Other kinds use their JSON text and are skipped only when that text is blank.
        if (obj.ValueKind != JsonValueKind.Object) return "";
        foreach (string name in names)
        {
            if (!obj.TryGetProperty(name, out var v)) continue;
            if (v.ValueKind == JsonValueKind.String) return (v.GetString() ?? "").Trim();
            string s = (v.ToString() ?? "").Trim();
            if (s.Length > 0) return s;
        }
        return "";
    }

    private static decimal Rd(JsonElement obj, params string[] names)
    {
        // Returns the first present property that is a number, or a string that parses with the
        // invariant culture; unusable values move on to the next name, and nothing usable gives 0.
        // NumberStyles.Any accepts thousands separators, so "1,200.50" reads as 1200.50.
        if (obj.ValueKind != JsonValueKind.Object) return 0m;
        foreach (string name in names)
        {
            if (!obj.TryGetProperty(name, out var v)) continue;
            if (v.ValueKind == JsonValueKind.Number && v.TryGetDecimal(out decimal d)) return d;
            if (v.ValueKind == JsonValueKind.String
                && decimal.TryParse(v.GetString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out d)) return d;
        }
        return 0m;
    }

    private static string Biz(JsonElement? business, params string[] names)
    {
        if (!business.HasValue || business.Value.ValueKind != JsonValueKind.Object) return "";
        return Rs(business.Value, names);
    }

    private static string GuessDataUri(byte[] bytes)
    {
        // PNG is the default; JPEG and GIF are chosen by their leading signature bytes.
        string mime = "image/png";
        if (bytes.Length > 2 && bytes[0] == 0xFF && bytes[1] == 0xD8) mime = "image/jpeg";
        else if (bytes.Length > 3 && bytes[0] == 0x47 && bytes[1] == 0x49 && bytes[2] == 0x46) mime = "image/gif";
        else if (bytes.Length > 3 && bytes[0] == 0x89 && bytes[1] == 0x50) mime = "image/png";
        return "data:" + mime + ";base64," + Convert.ToBase64String(bytes);
    }

    private static string BuildUpiQrDataUri(string upiId, string upiName, decimal amount, string invoiceNo)
    {
        // Any failure while creating or encoding the QR bitmap yields an empty URI, and the
        // invoice is then rendered without a QR.
        try
        {
            using System.Drawing.Bitmap bmp = InvoicePrintHelper.CreateUpiQrBitmapForTemplate(upiId, upiName, amount, invoiceNo);
            using var ms = new MemoryStream();
            bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            return "data:image/png;base64," + Convert.ToBase64String(ms.ToArray());
        }
        catch { return ""; }
    }

    private static string BuildBankLine(JsonElement? business)
    {
        if (!business.HasValue || business.Value.ValueKind != JsonValueKind.Object) return "";
        // This local reader has no case-insensitive fallback; non-string values use their JSON
        // text.
        static string R(JsonElement d, string n)
        {
            if (!d.TryGetProperty(n, out var v)) return "";
            return v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "").Trim() : (v.ToString() ?? "").Trim();
        }
        string bn = R(business.Value, "BankName");
        string an = R(business.Value, "BankAccountNumber");
        // Without a bank name or account number no line is built, even when IFSC or branch are
        // set.
        if (bn.Length == 0 && an.Length == 0) return "";
        var parts = new List<string>();
        if (bn.Length > 0) parts.Add(bn);
        if (an.Length > 0) parts.Add("A/C " + an);
        string ifsc = R(business.Value, "BankIfsc");
        if (ifsc.Length > 0) parts.Add("IFSC " + ifsc);
        string br = R(business.Value, "BankBranch");
        if (br.Length > 0) parts.Add("Branch " + br);
        // Produces text such as "BankName · A/C 123456 · IFSC CODE · Branch BranchName".
        return string.Join(" · ", parts);
    }

    private static string AmountToWords(decimal amount)
    {
        // Rupees are the whole part of the absolute amount and paise the rounded remainder.
        // 1234.50 gives 1234 and 50, producing "One Thousand Two Hundred Thirty Four Rupees and
        // Fifty Paise Only".
        long rupees = (long)Math.Floor(Math.Abs(amount));
        long paise = (long)Math.Round((Math.Abs(amount) - rupees) * 100m);
        var sb = new StringBuilder();
        // A negative amount is prefixed once with "Minus" and spelled from its absolute value.
        // Zero rupees reads "Zero Rupees".
        if (amount < 0) sb.Append("Minus ");
        sb.Append(NumberToWordsIndian(rupees)).Append(" Rupees");
        // Zero paise adds no paise phrase.
        if (paise > 0)
            sb.Append(" and ").Append(NumberToWordsIndian(paise)).Append(" Paise");
        sb.Append(" Only");
        return sb.ToString();
    }

    private static string NumberToWordsIndian(long number)
    {
        if (number == 0) return "Zero";
        // Negative input is spelled from its absolute value after "Minus".
        if (number < 0) return "Minus " + NumberToWordsIndian(Math.Abs(number));
        var units = new[] { "", "One", "Two", "Three", "Four", "Five", "Six", "Seven", "Eight", "Nine", "Ten",
            "Eleven", "Twelve", "Thirteen", "Fourteen", "Fifteen", "Sixteen", "Seventeen", "Eighteen", "Nineteen" };
        var tens = new[] { "", "", "Twenty", "Thirty", "Forty", "Fifty", "Sixty", "Seventy", "Eighty", "Ninety" };

        // Words for 0 to 999, where 0 yields an empty string so empty groups add nothing. For
        // example, 305 gives "Three Hundred Five".
        string WordsBelowThousand(long n)
        {
            if (n == 0) return "";
            if (n < 20) return units[n];
            if (n < 100) return tens[n / 10] + (n % 10 > 0 ? " " + units[n % 10] : "");
            return units[n / 100] + " Hundred" + (n % 100 > 0 ? " " + WordsBelowThousand(n % 100) : "");
        }

        var segments = new List<string>();
        // Indian grouping: a crore is 10,000,000 and a lakh is 100,000. 1,234,567 splits into 12
        // lakh, 34 thousand and 567, giving "Twelve Lakh Thirty Four Thousand Five Hundred Sixty
        // Seven".
        long crore = number / 10000000; number %= 10000000;
        long lakh = number / 100000; number %= 100000;
        long thousand = number / 1000; number %= 1000;
        if (crore > 0) segments.Add(WordsBelowThousand(crore) + " Crore");
        if (lakh > 0) segments.Add(WordsBelowThousand(lakh) + " Lakh");
        if (thousand > 0) segments.Add(WordsBelowThousand(thousand) + " Thousand");
        if (number > 0) segments.Add(WordsBelowThousand(number));
        // Groups of zero are left out, so 100,005 gives "One Lakh Five".
        return string.Join(" ", segments);
    }

    /// <summary>Last template settings refresh; refreshes run at most once per minute.</summary>
    private static DateTime _lastSettingsRefreshUtc = DateTime.MinValue;

    /// <summary>Page size in inches for WebView2 printing.</summary>
    private sealed record TemplatePager(double PageWidthIn, double PageHeightIn);
}
