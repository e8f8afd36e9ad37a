/*
 * Fetches a saved purchase order and its lines from the API and renders them into one
 * self-contained HTML page. The page has the business header, a supplier card, the item table,
 * totals and an optional footer. It is then printed to a PDF on an off-screen WebView2. SaveAsync
 * and ShareAsync follow the same path: check the id, LoadAsync, BuildHtmlAsync, then
 * WritePdfAsync. Save writes to a file the user picks; Share writes a temp file, uploads its bytes
 * and opens a share window with the returned link. Business fields and settings are read from
 * SessionContext.Bootstrap while the page is built, and problems are reported to the user in
 * message boxes rather than thrown.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Forms;

namespace PelleVo.UI.Helpers;

// Builds a purchase order as an A4 HTML document and turns it into a PDF with
// WebView2's print engine. Saving opens the usual file dialog, sharing writes a
// temp PDF, uploads it, and hands the link to a WhatsApp share window.
public static class PurchaseOrderPdf
{
    // The identification line printed at the foot of the page in the app.
    // Overridden by the PurchaseOrderPdfFooterText business setting; turned off
    // entirely by PurchaseOrderPdfFooterEnabled.
    public const string DefaultFooterText = "This purchase order was printed in the GALRANIA ERP Pro app. www.dorrevia.example";

    /// <summary>
    /// LoadAsync shows its own message when it fails, so a null result here just returns; every
    /// other outcome except a cancelled dialog ends in a message box.
    /// </summary>
    public static async Task SaveAsync(Form owner, DorreViaApiClient api, int orderId)
    {
        // An id of zero or below means the order has not been saved yet, so nothing is requested
        // from the API.
        if (orderId <= 0)
        {
            MessageBox.Show(owner, "Save the purchase order, or select a saved one in Purchase Order List. The PDF uses the purchase order number.",
                owner.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var loaded = await LoadAsync(owner, api, orderId).ConfigureAwait(true);
        if (loaded == null)
        {
            return;
        }
        var order = loaded.Value.order;
        // The order number becomes the suggested file name, and an empty number falls back to a
        // fixed name.
        string number = TextOf(order, "PurchaseOrderNumber");
        if (number.Length == 0)
        {
            number = "purchase-order";
        }
        // Each character that is not allowed in a file name becomes a hyphen, e.g. a number such
        // as PO/12 is suggested as PO-12.pdf.
        foreach (char invalid in Path.GetInvalidFileNameChars())
        {
            number = number.Replace(invalid, '-');
        }
        using var dialog = new SaveFileDialog { Filter = "PDF|*.pdf", FileName = number + ".pdf", Title = "Save purchase order PDF" };
        // Cancelling the dialog ends here, before the HTML is built or WebView2 is started, so the
        // only cost is the load request.
        if (dialog.ShowDialog(owner) != DialogResult.OK)
        {
            return;
        }
        string html = await BuildHtmlAsync(api, loaded.Value.order, loaded.Value.lines).ConfigureAwait(true);
        string? error = await WritePdfAsync(html, dialog.FileName).ConfigureAwait(true);
        // The same call shows either the saved path with an information icon or the returned error
        // text with a warning icon.
        MessageBox.Show(owner, error ?? "PDF saved to:" + Environment.NewLine + dialog.FileName,
            owner.Text, MessageBoxButtons.OK, error == null ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Unlike SaveAsync, the PDF goes to a temp file that is read back into memory and deleted
    /// before the upload, so nothing is left on disk afterwards.
    /// </summary>
    public static async Task ShareAsync(Form owner, DorreViaApiClient api, int orderId)
    {
        if (orderId <= 0)
        {
            MessageBox.Show(owner, "Save the purchase order, or select a saved one in Purchase Order List, then share it with the supplier.",
                owner.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var loaded = await LoadAsync(owner, api, orderId).ConfigureAwait(true);
        if (loaded == null)
        {
            return;
        }
        var order = loaded.Value.order;
        string html = await BuildHtmlAsync(api, loaded.Value.order, loaded.Value.lines).ConfigureAwait(true);
        // A new GUID in the name gives each share its own temp file, so two shares cannot write to
        // the same path.
        string pdfPath = Path.Combine(Path.GetTempPath(), "cb-po-" + Guid.NewGuid().ToString("N") + ".pdf");
        string? error = await WritePdfAsync(html, pdfPath).ConfigureAwait(true);
        if (error != null)
        {
            MessageBox.Show(owner, error, owner.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        byte[] pdfBytes;
        try
        {
            // The read sits inside try so that the finally block removes the temp file whether or
            // not the read succeeds; the upload then works from the byte array only.
            pdfBytes = await File.ReadAllBytesAsync(pdfPath).ConfigureAwait(true);
        }
        finally
        {
            try
            {
                File.Delete(pdfPath);
            }
            catch
            {
                // Leaving a temp file behind is harmless.
            }
        }
        // The session token is applied before the upload, just as LoadAsync does before the fetch.
        api.SetBearerToken(SessionContext.BearerToken);
        string number = TextOf(order, "PurchaseOrderNumber");
        // The upload's file name is the order number, or the fixed fallback when the number is
        // empty.
        string fileName = (number.Length == 0 ? "purchase-order" : number) + ".pdf";
        // The order id travels as a form field next to the PDF part named file, formatted with the
        // invariant culture so it carries no culture-specific formatting.
        var response = await api.PostMultipartFileAsync("/media/purchase-order-share",
            new Dictionary<string, string> { ["purchaseOrderId"] = orderId.ToString(CultureInfo.InvariantCulture) },
            "file", fileName, "application/pdf", pdfBytes).ConfigureAwait(true);
        // A failed response, data that is not an object, or a url that is missing or not a string
        // all lead to the warning; the server's message is used when it has text.
        if (!(response.Success
            && response.Data is { ValueKind: JsonValueKind.Object } data
            && data.TryGetProperty("url", out var urlEl)
            && urlEl.ValueKind == JsonValueKind.String))
        {
            MessageBox.Show(owner, response.Message.Length > 0
                ? response.Message
                : "Could not create the share link. Use PDF and send that file to the supplier.",
                owner.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // A url that is blank after trimming counts as a failure too.
        string url = (urlEl.GetString() ?? "").Trim();
        if (url.Length == 0)
        {
            MessageBox.Show(owner, "Could not create the share link.",
                owner.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        string business = Biz("BusinessName");
        // The text reads "Purchase order <number>", then an optional "From: <business>" line, then
        // the link, and it is trimmed before the share window receives it.
        string message = "Purchase order " + (number.Length == 0 ? "" : number) + Environment.NewLine
            + (business.Length == 0 ? "" : "From: " + business + Environment.NewLine)
            + url;
        // The supplier mobile is passed to the share window as stored on the order, possibly
        // empty.
        string supplierMobile = TextOf(order, "SupplierMobile");
        using var shareForm = new WhatsappShareForm(message.Trim(), supplierMobile);
        shareForm.ShowDialog(owner);
    }

    /// <summary>
    /// Returns the order object and the lines value from GET /purchase/orders/{id} only when the
    /// response data has both properties. Otherwise it shows the server message or a generic one
    /// and returns null, so callers only need to stop.
    /// </summary>
    private static async Task<(JsonElement order, JsonElement lines)?> LoadAsync(Form owner, DorreViaApiClient api, int orderId)
    {
        api.SetBearerToken(SessionContext.BearerToken);
        var response = await api.GetAsync("/purchase/orders/" + orderId.ToString(CultureInfo.InvariantCulture)).ConfigureAwait(true);
        if (response.Success && response.Data is { ValueKind: JsonValueKind.Object } data
            && data.TryGetProperty("order", out var order) && data.TryGetProperty("lines", out var lines))
        {
            // Clone detaches each element from the response's JsonDocument, so both stay valid
            // after this method returns.
            return (order.Clone(), lines.Clone());
        }
        MessageBox.Show(owner, response.Message.Length > 0 ? response.Message : "Could not load the purchase order.",
            owner.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return null;
    }

    /// <summary>
    /// Only the logo needs the API, so it is fetched here; the rest of the page is built
    /// synchronously by BuildHtml.
    /// </summary>
    private static async Task<string> BuildHtmlAsync(DorreViaApiClient api, JsonElement order, JsonElement lines)
    {
        // Logo is optional. A failed fetch just means no logo, never a failed save.
        JsonElement? business = SessionContext.Bootstrap?.Business;
        string? logoUri = null;
        try
        {
            byte[]? logo = await InvoicePrintHelper.LoadInvoiceLogoBytesAsync(api, business).ConfigureAwait(true);
            // A null or empty byte array leaves logoUri null, so no img tag is written; otherwise
            // the logo is inlined as a base64 data URI and the page needs no separate file for it.
            if (logo is { Length: > 0 })
            {
                logoUri = "data:image/png;base64," + Convert.ToBase64String(logo);
            }
        }
        catch
        {
            logoUri = null;
        }
        return BuildHtml(order, lines, logoUri);
    }

    /// <summary>
    /// Every value from the order, its lines or the business settings passes through E before it
    /// enters the markup, so names or notes containing &lt; or &amp; print as text; only logoUri
    /// and fixed markup are appended unencoded.
    /// </summary>
    private static string BuildHtml(JsonElement order, JsonElement lines, string? logoUri)
    {
        // Adapts to the order's GST mode: a purchase order can name no tax at all,
        // GST baked into the rate, or GST added on top.
        string mode = TextOf(order, "GstCalculationMode");
        // The comparison ignores case. Only WithoutGst hides the SGST/CGST columns and the GST
        // total row; any other value, including an empty one, keeps them. The label reads Without
        // GST unless the mode is Inclusive or Exclusive.
        bool gstWanted = !mode.Equals("WithoutGst", StringComparison.OrdinalIgnoreCase);
        string gstLabel = mode.Equals("Inclusive", StringComparison.OrdinalIgnoreCase) ? "Inclusive of GST"
            : mode.Equals("Exclusive", StringComparison.OrdinalIgnoreCase) ? "Exclusive of GST"
            : "Without GST";

        var sb = new StringBuilder();
        // The A4 size and 12 mm margins come from the CSS @page rule; the dark table header and
        // coloured rules only appear because WritePdfAsync turns on background printing.
        sb.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><style>\r\n")
          .Append("@page { size: A4; margin: 12mm; }\r\n")
          .Append("* { box-sizing: border-box; }\r\n")
          .Append("body { margin: 0; color: #1c1917; font-family: \"Segoe UI\", Arial, sans-serif; font-size: 12px; }\r\n")
          .Append("h1 { margin: 0; font-size: 22px; letter-spacing: 0.04em; }\r\n")
          .Append(".top { display: flex; justify-content: space-between; gap: 24px; border-bottom: 3px solid #1f4d3a; padding-bottom: 12px; }\r\n")
          .Append(".brand { font-size: 18px; font-weight: 700; margin: 0 0 4px; }\r\n")
          .Append(".muted { color: #57534e; line-height: 1.45; }\r\n")
          .Append(".doc { text-align: right; }\r\n")
          .Append(".doc p { margin: 2px 0; }\r\n")
          .Append(".cards { display: flex; gap: 16px; margin-top: 16px; }\r\n")
          .Append(".card { flex: 1; border: 1px solid #d6d3d1; border-radius: 8px; padding: 10px 12px; }\r\n")
          .Append(".card h2 { margin: 0 0 6px; font-size: 11px; letter-spacing: 0.08em; color: #1f4d3a; }\r\n")
          .Append("table { width: 100%; border-collapse: collapse; margin-top: 16px; }\r\n")
          .Append("th { background: #1f4d3a; color: #fff; font-weight: 600; text-align: left; padding: 7px 8px; font-size: 11px; }\r\n")
          .Append("td { border-bottom: 1px solid #e7e5e4; padding: 7px 8px; vertical-align: top; }\r\n")
          .Append("td.num, th.num { text-align: right; }\r\n")
          .Append(".totals { margin-top: 12px; margin-left: auto; width: 260px; }\r\n")
          .Append(".totals div { display: flex; justify-content: space-between; padding: 4px 0; }\r\n")
          .Append(".grand { font-size: 15px; font-weight: 700; border-top: 2px solid #1f4d3a; margin-top: 4px; padding-top: 6px; }\r\n")
          .Append(".note { margin-top: 18px; color: #44403c; }\r\n")
          .Append(".foot { margin-top: 22px; font-size: 11px; color: #78716c; }\r\n")
          .Append(".printed { margin-top: 28px; padding-top: 10px; border-top: 1px solid #e7e5e4; text-align: center; font-size: 11px; color: #78716c; }\r\n")
          .Append("img.logo { max-height: 56px; max-width: 160px; margin-bottom: 6px; }\r\n")
          .Append("</style></head><body>");

        // The header row puts the logo, business name, address, phone and email, and GSTIN on the
        // left, and the title with the order details on the right.
        sb.Append("<div class=\"top\"><div>");
        if (!string.IsNullOrEmpty(logoUri))
        {
            sb.Append("<img class=\"logo\" src=\"").Append(logoUri).Append("\" alt=\"\">");
        }
        sb.Append("<p class=\"brand\">").Append(E(Biz("BusinessName"))).Append("</p><div class=\"muted\">");
        // AppendLine skips empty values, so a missing address or contact part leaves no blank
        // line.
        AppendLine(sb, Address());
        AppendLine(sb, JoinParts(Biz("Phone"), Biz("Email")));
        string gstNumber = Biz("GstNumber");
        if (gstNumber.Length > 0)
        {
            sb.Append("GSTIN ").Append(E(gstNumber));
        }
        sb.Append("</div></div><div class=\"doc\"><h1>")
          .Append(E("PURCHASE ORDER"))
          .Append("</h1>");
        Meta(sb, "PO number", TextOf(order, "PurchaseOrderNumber"));
        // A date that parses is printed as day, short month name and four-digit year; otherwise
        // the stored text prints unchanged.
        Meta(sb, "Date", DateText(TextOf(order, "PurchaseOrderDate")));
        string expected = TextOf(order, "ExpectedDate");
        // The Expected row is left out when the order has no expected date.
        if (expected.Length > 0)
        {
            Meta(sb, "Expected", DateText(expected));
        }
        Meta(sb, "GST", gstLabel);
        sb.Append("</div></div>");

        // The supplier card lists name, address, city and state, mobile, email and GSTIN, and
        // skips each of these lines when it is empty.
        sb.Append("<div class=\"cards\"><div class=\"card\"><h2>").Append(E("SUPPLIER")).Append("</h2><div class=\"muted\"><strong>")
          .Append(E(TextOf(order, "SupplierName"))).Append("</strong><br>");
        AppendLine(sb, TextOf(order, "SupplierAddress"));
        string cityState = JoinParts(TextOf(order, "SupplierCity"), TextOf(order, "SupplierState"));
        AppendLine(sb, cityState);
        string mobile = TextOf(order, "SupplierMobile");
        if (mobile.Length > 0)
        {
            sb.Append(E("Mobile")).Append(" ").Append(E(mobile)).Append("<br>");
        }
        string email = TextOf(order, "SupplierEmail");
        if (email.Length > 0)
        {
            sb.Append(E(email)).Append("<br>");
        }
        string supplierGst = TextOf(order, "SupplierGstNumber");
        if (supplierGst.Length > 0)
        {
            sb.Append(E("GSTIN")).Append(" ").Append(E(supplierGst));
        }
        sb.Append("</div></div><div class=\"card\"><h2>").Append(E("ORDER")).Append("</h2><div class=\"muted\">")
          .Append(E("Please supply the items below against this purchase order number."))
          .Append("<br>")
          .Append(E(gstLabel))
          .Append('.');
        string notes = TextOf(order, "Notes");
        if (notes.Length > 0)
        {
            // Notes are encoded first and only then are newlines turned into <br>, so line breaks
            // survive while the note text cannot add markup.
            sb.Append("<br><br>").Append(E(notes).Replace("\n", "<br>"));
        }
        sb.Append("</div></div></div>");

        // The header cells must match the row cells below: both add the SGST % and CGST % columns
        // only when gstWanted, otherwise values would sit under the wrong headings.
        sb.Append("<table><thead><tr><th>#</th><th>").Append(E("Code")).Append("</th><th>").Append(E("Item")).Append("</th><th>").Append(E("UOM")).Append(
            "</th><th class=\"num\">").Append(E("Qty")).Append("</th><th class=\"num\">").Append(E("Rate")).Append("</th>");
        if (gstWanted)
        {
            sb.Append("<th class=\"num\">").Append(E("SGST %")).Append("</th><th class=\"num\">").Append(E("CGST %")).Append("</th>");
        }
        sb.Append("<th class=\"num\">").Append(E("Amount")).Append("</th></tr></thead><tbody>");
        int n = 1;
        // A lines value that is not an array gives an empty table body instead of an error; n
        // numbers the rows from 1 in array order.
        if (lines.ValueKind == JsonValueKind.Array)
        {
            foreach (var line in lines.EnumerateArray())
            {
                // Each cell is closed by the next Append's opening "</td>", which lets the
                // optional GST cells slot in between Rate and Amount.
                sb.Append("<tr><td>").Append(n++).Append("</td><td>").Append(E(TextOf(line, "ItemCode"))).Append("</td><td>")
                  .Append(E(TextOf(line, "Description"))).Append("</td><td>").Append(E(TextOf(line, "Uom"))).Append("</td><td class=\"num\">")
                  .Append(E(QtyText(line, "Qty"))).Append("</td><td class=\"num\">").Append(E(Money(line, "UnitRate")));
                if (gstWanted)
                {
                    // The percentages also go through Money, so 9 prints as 9.00.
                    sb.Append("</td><td class=\"num\">").Append(E(Money(line, "SgstPercent"))).Append("</td><td class=\"num\">").Append(E(Money(line, "CgstPercent")));
                }
                sb.Append("</td><td class=\"num\">").Append(E(Money(line, "LineTotal"))).Append("</td></tr>");
            }
        }
        sb.Append("</tbody></table><div class=\"totals\">");
        // The totals come from the order's stored SubTotal, TaxTotal and GrandTotal, not from
        // adding up the lines.
        TotalRow(sb, "Subtotal", Money(order, "SubTotal"));
        if (gstWanted)
        {
            TotalRow(sb, "GST", Money(order, "TaxTotal"));
        }
        sb.Append("<div class=\"grand\"><span>").Append(E("Grand total")).Append("</span><span>").Append(E(Money(order, "GrandTotal"))).Append("</span></div></div>");
        sb.Append("<p class=\"foot\">")
          .Append(E("This purchase order is a request to supply. It is not a tax invoice and it is not a payment. Kindly mention this purchase order number on your invoice."))
          .Append("</p>");
        // The printed line at the foot of the page is left out when PrintedFooter returns an empty
        // string.
        string printedFooter = PrintedFooter();
        if (printedFooter.Length > 0)
        {
            sb.Append("<p class=\"printed\">").Append(E(printedFooter).Replace("\n", "<br>")).Append("</p>");
        }
        sb.Append("</body></html>");
        return sb.ToString();
    }

    // Lays the HTML out on a throwaway, invisible form and prints it to a PDF.
    // Returns null on success, otherwise the reason it failed.
    private static async Task<string?> WritePdfAsync(string html, string pdfPath)
    {
        // The form is shown, though off-screen, so the WebView2 control has a real window to
        // render in; the using disposes it after the finally block closes it.
        using var host = new Form();
        host.Width = 900;
        host.Height = 1200;
        host.ShowInTaskbar = false;
        host.ShowIcon = false;
        host.ControlBox = false;
        host.FormBorderStyle = FormBorderStyle.FixedToolWindow;
        host.Opacity = 0;
        host.StartPosition = FormStartPosition.Manual;
        // Park it off-screen so the window is never visible while WebView2
        // still renders and prints.
        host.Location = new System.Drawing.Point(-32000, -32000);

        // The control is added to host.Controls, so disposing the form also disposes the control.
        var web = new WebView2 { Dock = DockStyle.Fill };
        host.Controls.Add(web);
        host.Show();
        try
        {
            await WebView2Host.EnsureAsync(web).ConfigureAwait(true);
            // A null CoreWebView2 after EnsureAsync is returned as a message rather than thrown.
            if (web.CoreWebView2 == null)
            {
                return "WebView2 is not available to create the PDF.";
            }
            // The navigation wait is started before navigating so that a quick completion is not
            // missed; then fonts are waited on, with the limit 8000, so the text is laid out in
            // its final font before printing.
            var navDone = WebView2HtmlNavigation.WaitNavigationAsync(web);
            await WebView2HtmlNavigation.NavigateHtmlAsync(web, html).ConfigureAwait(true);
            await navDone.ConfigureAwait(true);
            await WebView2HtmlNavigation.WaitFontsReadyAsync(web, 8000).ConfigureAwait(true);
            var settings = web.CoreWebView2.Environment.CreatePrintSettings();
            // Background printing keeps the coloured table header and borders, and the browser's
            // own page header and footer are switched off.
            settings.ShouldPrintBackgrounds = true;
            settings.ShouldPrintHeaderAndFooter = false;
            settings.ColorMode = CoreWebView2PrintColorMode.Color;
            // PrintToPdfAsync reports success as a bool, and false becomes a generic message; any
            // exception's Message is returned instead of thrown.
            bool printed = await web.CoreWebView2.PrintToPdfAsync(pdfPath, settings).ConfigureAwait(true);
            return printed ? null : "Could not create the PDF.";
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
        finally
        {
            try
            {
                host.Close();
            }
            catch
            {
                // Closing an invisible window can fail if it never finishes showing.
            }
        }
    }

    /// <summary>
    /// With no settings, or no PurchaseOrderPdfFooterEnabled key, the footer is on. When it is on,
    /// a non-blank PurchaseOrderPdfFooterText is used trimmed; otherwise DefaultFooterText is used.
    /// </summary>
    private static string PrintedFooter()
    {
        Dictionary<string, string>? settings = SessionContext.Bootstrap?.Settings;
        bool enabled = true;
        if (settings != null && settings.TryGetValue("PurchaseOrderPdfFooterEnabled", out string? on))
        {
            string t = on.Trim().ToLowerInvariant();
            // Case and surrounding spaces are ignored, so " TRUE " keeps the footer; any other
            // value, including an empty one or "no", turns it off.
            enabled = t is "1" or "true" or "yes";
        }
        if (!enabled)
        {
            return "";
        }
        if (settings != null && settings.TryGetValue("PurchaseOrderPdfFooterText", out string? custom) && !string.IsNullOrWhiteSpace(custom))
        {
            return custom.Trim();
        }
        return DefaultFooterText;
    }

    /// <summary>
    /// Writes one label and value line into the right-hand block of the header, with both parts
    /// HTML-encoded.
    /// </summary>
    private static void Meta(StringBuilder sb, string label, string value)
    {
        sb.Append("<p><strong>").Append(E(label)).Append("</strong> ").Append(E(value)).Append("</p>");
    }

    /// <summary>
    /// The two spans sit in the flex row of the 260px totals box, so the label goes to the left and
    /// the amount to the right.
    /// </summary>
    private static void TotalRow(StringBuilder sb, string label, string value)
    {
        sb.Append("<div><span>").Append(E(label)).Append("</span><span>").Append(E(value)).Append("</span></div>");
    }

    /// <summary>
    /// Empty values add nothing; any other value is encoded, has its newlines turned into
    /// &lt;br&gt;, and ends with a &lt;br&gt;.
    /// </summary>
    private static void AppendLine(StringBuilder sb, string value)
    {
        if (value.Length == 0)
        {
            return;
        }
        sb.Append(E(value).Replace("\n", "<br>")).Append("<br>");
    }

    private static string Address()
    {
        var lines = new List<string>();
        Add(Biz("AddressLine1"));
        Add(Biz("AddressLine2"));
        Add(JoinParts(Biz("City"), Biz("State"), Biz("Pincode")));
        return string.Join("\n", lines);

        void Add(string s)
        {
            if (s.Length > 0)
            {
                lines.Add(s);
            }
        }
    }

    /// <summary>
    /// Reads one field from the session's business object; if the bootstrap or business is missing
    /// or is not an object, every field reads as empty.
    /// </summary>
    private static string Biz(string name)
    {
        JsonElement? business = SessionContext.Bootstrap?.Business;
        return business is { ValueKind: JsonValueKind.Object } ? TextOf(business.Value, name) : "";
    }

    /// <summary>
    /// Empty parts are dropped before joining, e.g. ("A", "", "C") gives "A, C", and all-empty
    /// input gives an empty string.
    /// </summary>
    private static string JoinParts(params string[] parts)
        => string.Join(", ", parts.Where(p => p.Length > 0));

    /// <summary>
    /// A missing, null or undefined property gives an empty string. Strings are returned trimmed,
    /// and other kinds such as numbers come back as their JSON text, e.g. 12.5 stays "12.5".
    /// </summary>
    private static string TextOf(JsonElement row, string name)
    {
        if (!row.TryGetProperty(name, out var v) || v.ValueKind == JsonValueKind.Null || v.ValueKind == JsonValueKind.Undefined)
        {
            return "";
        }
        return (v.ValueKind == JsonValueKind.String ? v.GetString() : v.ToString())?.Trim() ?? "";
    }

    /// <summary>
    /// Parsable values are printed with two decimals in the invariant culture, e.g. 1250 gives
    /// 1250.00 and 3.456 rounds to 3.46; text that does not parse is shown as it is.
    /// </summary>
    private static string Money(JsonElement row, string name)
    {
        string raw = TextOf(row, name);
        return decimal.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal d)
            ? d.ToString("0.00", CultureInfo.InvariantCulture)
            : raw;
    }

    /// <summary>
    /// Keeps up to three decimals and drops trailing zeros: 2.500 gives 2.5, 3 gives 3, and 1.23456
    /// gives 1.235.
    /// </summary>
    private static string QtyText(JsonElement row, string name)
    {
        string raw = TextOf(row, name);
        return decimal.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal d)
            ? d.ToString("0.###", CultureInfo.InvariantCulture)
            : raw;
    }

    /// <summary>
    /// A value that does not parse is passed through unchanged, so an unusual date still prints
    /// instead of a blank.
    /// </summary>
    private static string DateText(string value)
        => DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d)
            ? d.ToString("dd MMM yyyy", CultureInfo.InvariantCulture)
            : value;

    /// <summary>
    /// Encodes &lt;, &gt;, &amp;, double quotes and apostrophes, so data from the order cannot
    /// change the page's markup.
    /// </summary>
    private static string E(string value) => WebUtility.HtmlEncode(value);
}
