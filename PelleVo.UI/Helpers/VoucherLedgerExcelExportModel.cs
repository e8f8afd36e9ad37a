/*
 * Plain init-only data types carrying the totals, date range, party details and rows the voucher
 * summary popup hands to an Excel writer. String properties default to empty and Lines to an empty
 * array, so the writer gets no nulls unless a caller sets them.
 */
namespace PelleVo.UI.Helpers;

/// <summary>One workbook row (voucher line or party summary) for Excel export.</summary>
public sealed class VoucherLedgerLine
{
    /// <summary>
    /// Dates are plain strings, so the writer receives exactly the text set here, with no date
    /// parsing.
    /// </summary>
    public string TxnDate { get; init; } = "";
    public string Voucher { get; init; } = "";
    public decimal Credit { get; init; }
    public decimal Debit { get; init; }
    public decimal Balance { get; init; }
    public string SrNo { get; init; } = "";
    public string PaymentMode { get; init; } = "";
    public string DueDate { get; init; } = "";
    public string DueDateOverdueBy { get; init; } = "";
    public string PaymentStatus { get; init; } = "";
    public bool IsSummaryRow { get; init; }
}

/// <summary>Everything the Excel writer needs from the voucher summary popup.</summary>
public sealed class VoucherLedgerExcelExportModel
{
    public decimal TotalReceivable { get; init; }
    public decimal TotalOverdue { get; init; }
    public decimal TotalSales { get; init; }
    public decimal TotalReceived { get; init; }
    public string FromDate { get; init; } = "";
    public string ToDate { get; init; } = "";
    public string PartyName { get; init; } = "";
    public string PartyPhone { get; init; } = "";
    public string PartyGstin { get; init; } = "";
    public IReadOnlyList<VoucherLedgerLine> Lines { get; init; } = Array.Empty<VoucherLedgerLine>();
}
