using PelleVo.UI.Helpers;

namespace PelleVo.UI.Forms;

// PDF and Share for the order on screen. Kept apart from PurchaseOrderForm.cs because
// PurchaseOrderPdf builds only together with InvoicePrintHelper; until then the form has no PDF
// or Share button.
public sealed partial class PurchaseOrderForm
{
    partial void AddPdfActions(FlowLayoutPanel bar)
    {
        var pdf = new Button { Text = "PDF", AutoSize = true };
        var share = new Button { Text = "Share", AutoSize = true };
        pdf.Click += async (_, _) => await PurchaseOrderPdf.SaveAsync(this, _api, _orderId).ConfigureAwait(true);
        share.Click += async (_, _) => await PurchaseOrderPdf.ShareAsync(this, _api, _orderId).ConfigureAwait(true);
        bar.Controls.Add(pdf);
        bar.Controls.Add(share);
    }
}
