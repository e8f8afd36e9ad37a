/*
 * Shares the billing form's last saved invoice by fetching it from the server by id, then taking
 * one of two paths. For WhatsApp it renders a PDF from the invoice, logo and signature, uploads it
 * to get a link, and opens a share dialog with the selected party's mobile. Any other channel
 * copies the formatted invoice text to the clipboard. The form's private enums for pending actions
 * and sidebar bands are declared here as well.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using PelleVo.Services;
using PelleVo.UI.Helpers;

namespace PelleVo.UI.Forms;

public sealed partial class BillingFormErp : Form, IAppBarShortcutsProvider
{
    private enum BillingPendingAction
    {
        Preview,
        Pdf,
        Sms,
        Whatsapp
    }

    private enum SidebarBand
    {
        None,
        Strong,
        Info,
        InfoStrong,
        Warn
    }

    /// <summary>Shares the last saved invoice: WhatsApp gets an uploaded PDF link, other channels get the invoice text on the clipboard.</summary>
    private async Task ShareLastInvoiceAsync(string channel)
    {
        // An id of zero or less means nothing has been saved yet, and sharing needs the server's
        // copy of the invoice.
        if (_lastSavedInvoiceId <= 0)
        {
            MessageBox.Show(this, "Save bill first, then share.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The current session token is set before the call, so the request carries whatever token
        // the session holds now.
        _api.SetBearerToken(SessionContext.BearerToken);
        var res = await _api.GetAsync("/sales/invoices/" + _lastSavedInvoiceId, default, null).ConfigureAwait(true);
        if (!res.Success || res.Data is not JsonElement invoice)
        {
            MessageBox.Show(this, res.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // The match ignores case, so "whatsapp" also takes this path. Every other channel name
        // falls through to the clipboard path.
        if (string.Equals(channel, "WhatsApp", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                // The signature load starts before the logo is awaited, so the two loads overlap.
                // The signature is awaited after the logo.
                var signatureTask = LoadInvoiceSignatureForPrintAsync();
                var logo = await InvoicePrintHelper.LoadInvoiceLogoBytesAsync(_api, SessionContext.Bootstrap?.Business).ConfigureAwait(true);
                var signature = await signatureTask.ConfigureAwait(true);
                var showShipTo = InvoicePrintHelper.IsInvoiceShowShipToEnabled(SessionContext.Bootstrap);
                var (pdf, error) = await InvoiceTemplatePrintHelper.CreatePdfBytesAsync(
                    this,
                    _api,
                    invoice,
                    SessionContext.Bootstrap?.Business,
                    _billPaperSize,
                    _enableGstSetting,
                    CurrentBillUsesIgst(),
                    _invoiceTitle,
                    signature,
                    logo,
                    showShipTo).ConfigureAwait(true);
                // A null PDF means creation failed, and the returned error may itself be null, so
                // fallback text is shown.
                if (pdf == null)
                {
                    MessageBox.Show(this, error ?? "Could not create PDF.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // The invariant culture keeps the id's digits free of locale formatting.
                var fields = new Dictionary<string, string>
                {
                    ["invoiceId"] = _lastSavedInvoiceId.ToString(CultureInfo.InvariantCulture)
                };
                var upload = await _api.PostMultipartFileAsync(
                    "/media/invoice-share",
                    fields,
                    "file",
                    "invoice_" + _lastSavedInvoiceId + ".pdf",
                    "application/pdf",
                    pdf,
                    default).ConfigureAwait(true);
                // The upload only counts if it returns an object with a string "url". Otherwise
                // the server message is shown, or fallback text if that message is empty.
                if (!upload.Success
                    || upload.Data is not JsonElement data
                    || data.ValueKind != JsonValueKind.Object
                    || !data.TryGetProperty("url", out var urlElement)
                    || urlElement.ValueKind != JsonValueKind.String)
                {
                    MessageBox.Show(this, upload.Message.Length > 0 ? upload.Message : "Could not create share link.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                var url = (urlElement.GetString() ?? "").Trim();
                // A null, empty or whitespace-only URL counts as a failure.
                if (url.Length == 0)
                {
                    MessageBox.Show(this, "Could not create share link.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Dealer mode reads the dealer combo and otherwise the customer combo. A selection
                // that isn't a PartyItem gives no mobile.
                var party = IsDealerMode() ? _cmbDealer.SelectedItem as PartyItem : _cmbCustomer.SelectedItem as PartyItem;
                var mobile = party?.Mobile?.Trim();
                // After trimming, a number under 10 characters, such as "98765", becomes null and
                // the dialog gets no number.
                if (string.IsNullOrWhiteSpace(mobile) || mobile.Length < 10)
                {
                    mobile = null;
                }

                using var shareForm = new WhatsappShareForm(url, mobile);
                shareForm.ShowDialog(this);
            }
            catch (Exception ex)
            {
                // Any failure in this branch shows the full exception text, including the stack
                // trace, and the method then ends.
                MessageBox.Show(this, ex.ToString(), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            return;
        }

        // For example, channel "SMS" with invoice 42 copies the text and reports "SMS content
        // copied to clipboard for invoice #42."
        var content = JsonDisplayHelper.FormatInvoiceDocument(invoice);
        Clipboard.SetText(content);
        MessageBox.Show(this, channel + " content copied to clipboard for invoice #" + _lastSavedInvoiceId + ".", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
}
