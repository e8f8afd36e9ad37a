using PelleVo.ApiClient;

namespace PelleVo.UI.Forms;

/// <summary>
/// Audit of credit payments received (outstanding before, amount received, balance after); with
/// <c>milk</c> the milk customers' outstanding from the milk module.
/// </summary>
public sealed class CreditPaymentsAuditReportForm(DorreViaApiClient api, bool milk)
    : StockTxnHistoryReportForm(
        api,
        milk ? "Milk outstanding" : "Credit payments",
        milk ? "/reports/aldefen-milk/outstanding" : "/reports/credit-payments",
        milk ? "milk-outstanding" : "credit-payments",
        milk ? "Milk outstanding" : "Credit payments");
