using PelleVo.ApiClient;

namespace PelleVo.UI.Forms;

/// <summary>Raw material stock entries over a date period.</summary>
public sealed class RmStockReportForm(DorreViaApiClient api)
    : StockTxnHistoryReportForm(api, "Raw material stock", "/reports/raw-material-stock", "raw-material-stock", "RM stock");

/// <summary>Finished product stock entries over a date period.</summary>
public sealed class FpStockReportForm(DorreViaApiClient api)
    : StockTxnHistoryReportForm(api, "Finished product stock", "/reports/finished-product-stock", "finished-product-stock", "FP stock");

/// <summary>Raw material refills over a date period.</summary>
public sealed class RefillRmReportForm(DorreViaApiClient api)
    : StockTxnHistoryReportForm(api, "Raw material refill", "/reports/raw-material-refill", "raw-material-refill", "RM refill");

/// <summary>Finished product refills over a date period.</summary>
public sealed class RefillFpReportForm(DorreViaApiClient api)
    : StockTxnHistoryReportForm(api, "Finished product refill", "/reports/finished-product-refill", "finished-product-refill", "FP refill");
