using PelleVo.ApiClient;

namespace PelleVo.UI.Forms;

/// <summary>Referral coupons issued and redeemed over a date period.</summary>
public sealed class ReferralCouponReportForm(DorreViaApiClient api)
    : StockTxnHistoryReportForm(api, "Referral coupons", "/reports/referral-coupons", "referral-coupons", "Referral coupons");
