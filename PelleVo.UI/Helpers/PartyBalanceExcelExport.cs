/*
 * Init-only data carriers for exporting a party balance list. They hold a header with business
 * name, GST and the date range as strings, the ToPay and ToCollect totals, and the filtered rows.
 * Strings default to "" and Rows to an empty array, so unset members are not null.
 */
using ClosedXML.Excel;

namespace PelleVo.UI.Helpers;

/// <summary>Excel export data for party balance list (filtered rows + totals).</summary>
public sealed class PartyBalanceExcelExportModel
{
    public string BusinessName { get; init; } = "";
    public string BusinessGst { get; init; } = "";
    public string FromDate { get; init; } = "";
    public string ToDate { get; init; } = "";
    public decimal ToPay { get; init; }
    public decimal ToCollect { get; init; }
    public IReadOnlyList<PartyBalanceRow> Rows { get; init; } = Array.Empty<PartyBalanceRow>();
}

public sealed class PartyBalanceRow
{
    public string PartyName { get; init; } = "";
    public string Gst { get; init; } = "";
    public string Address { get; init; } = "";
    public string State { get; init; } = "";
    public string Pincode { get; init; } = "";
    public decimal Balance { get; init; }
    public string Mobile { get; init; } = "";
}
