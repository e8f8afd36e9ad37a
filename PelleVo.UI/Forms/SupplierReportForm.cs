using PelleVo.ApiClient;

namespace PelleVo.UI.Forms;

/// <summary>
/// The supplier reports (outstanding, purchase register, payment-out register, purchase GST): the
/// generic period report on the caller's route; the title also names the Excel sheet.
/// </summary>
public sealed class SupplierReportForm(DorreViaApiClient api, string title, string route, string exportName)
    : StockTxnHistoryReportForm(api, title, route, exportName, title);
