using PelleVo.UI.Helpers;

namespace PelleVo.UI.Forms;

// PDF and Share for the selected order. Kept apart from PurchaseOrderListForm.cs because
// PurchaseOrderPdf builds only together with InvoicePrintHelper; until then the list has no PDF
// or Share button.
public sealed partial class PurchaseOrderListForm
{
    partial void AddPdfActions(FlowLayoutPanel bar)
    {
        var pdf = new Button { Text = "PDF", AutoSize = true };
        var share = new Button { Text = "Share", AutoSize = true };
        pdf.Click += async (_, _) => await PurchaseOrderPdf.SaveAsync(this, _api, SelectedOrderId()).ConfigureAwait(true);
        share.Click += async (_, _) => await PurchaseOrderPdf.ShareAsync(this, _api, SelectedOrderId()).ConfigureAwait(true);
        bar.Controls.Add(pdf);
        bar.Controls.Add(share);
    }
}
