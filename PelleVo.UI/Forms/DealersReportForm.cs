using PelleVo.ApiClient;

namespace PelleVo.UI.Forms;

/// <summary>
/// Read-only report of dealers registered in the chosen period: the dealer side of
/// CustomersReportForm (<c>/reports/party/dealers</c>).
/// </summary>
public sealed class DealersReportForm : CustomersReportForm
{
    public DealersReportForm(DorreViaApiClient api)
        : base(api, "Dealers")
    {
    }
}
