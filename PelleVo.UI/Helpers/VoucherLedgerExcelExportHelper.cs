/*
 * Writes a party ledger to an Excel workbook with ClosedXML. The sheet starts with a header block
 * of party details and totals, followed by a formatted table with one row per ledger line. Amounts
 * use a two-decimal thousands format, and zero amounts are left blank except the balance on
 * summary rows. Dates and due values are reshaped by the two private formatters before they are
 * written.
 */
using System.Globalization;
using ClosedXML.Excel;

namespace PelleVo.UI.Helpers;

public static class VoucherLedgerExcelExportHelper
{
    public static void Export(VoucherLedgerExcelExportModel model, string filePath)
    {
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Voucher");
        // Rows 1 to 4 pair a label in column 2 with its total in column 3. Row 5 holds the GSTIN,
        // and row += 3 leaves two blank rows, so the table header lands on row 8 and data starts
        // on row 9.
        var row = 1;
        ws.Cell(row, 1).Value = "Party Ledger Report";
        ws.Cell(row, 2).Value = "Total Receivable Amount";
        ws.Cell(row, 3).Value = model.TotalReceivable;
        ws.Cell(row, 3).Style.NumberFormat.Format = "#,##0.00";
        row++;
        ws.Cell(row, 1).Value = $"Dated: {model.FromDate} - {model.ToDate}";
        ws.Cell(row, 2).Value = "Total Overdue Amount";
        ws.Cell(row, 3).Value = model.TotalOverdue;
        ws.Cell(row, 3).Style.NumberFormat.Format = "#,##0.00";
        row++;
        ws.Cell(row, 1).Value = $"Party Name: {model.PartyName}";
        ws.Cell(row, 2).Value = "Total Sales Amount";
        ws.Cell(row, 3).Value = model.TotalSales;
        ws.Cell(row, 3).Style.NumberFormat.Format = "#,##0.00";
        row++;
        ws.Cell(row, 1).Value = $"Party Phone No: {model.PartyPhone}";
        ws.Cell(row, 2).Value = "Total Received Amount";
        ws.Cell(row, 3).Value = model.TotalReceived;
        ws.Cell(row, 3).Style.NumberFormat.Format = "#,##0.00";
        row++;
        ws.Cell(row, 1).Value = $"Party GSTIN: {model.PartyGstin}";
        row += 3;

        var headers = new[]
        {
            "Date", "Voucher", "Sr No", "Payment Mode", "Credit", "Debit", "Balance",
            "Due Date (overdue by)", "Payment Status",
        };
        for (var i = 0; i < headers.Length; i++)
        {
            var cell = ws.Cell(row, i + 1);
            cell.Value = headers[i];
            cell.Style.Font.Bold = true;
            cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#E8EEF7");
            cell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        }
        row++;

        foreach (var line in model.Lines)
        {
            // Summary rows never show a date, and an empty date leaves the cell blank.
            if (!line.IsSummaryRow && line.TxnDate.Length > 0)
                ws.Cell(row, 1).Value = FormatDisplayDate(line.TxnDate);

            ws.Cell(row, 2).Value = line.Voucher;
            ws.Cell(row, 3).Value = line.SrNo;
            ws.Cell(row, 4).Value = line.PaymentMode;
            if (line.Credit != 0)
            {
                ws.Cell(row, 5).Value = line.Credit;
                ws.Cell(row, 5).Style.NumberFormat.Format = "#,##0.00";
            }

            if (line.Debit != 0)
            {
                ws.Cell(row, 6).Value = line.Debit;
                ws.Cell(row, 6).Style.NumberFormat.Format = "#,##0.00";
            }

            // A summary row always shows its balance, so a zero balance appears there as 0.00.
            // Ordinary lines with a zero balance stay blank.
            if (line.Balance != 0 || line.IsSummaryRow)
            {
                ws.Cell(row, 7).Value = line.Balance;
                ws.Cell(row, 7).Style.NumberFormat.Format = "#,##0.00";
            }

            var duePart = FormatDueColumn(line.DueDate, line.DueDateOverdueBy);
            if (duePart.Length > 0)
                ws.Cell(row, 8).Value = duePart;
            if (line.PaymentStatus.Length > 0)
                ws.Cell(row, 9).Value = line.PaymentStatus;

            if (line.IsSummaryRow)
                ws.Range(row, 1, row, 9).Style.Font.Bold = true;
            row++;
        }

        // Columns are sized to their content within 1 to 80 width units, then the payment mode
        // column is widened to at least 22.
        ws.Columns(1, 9).AdjustToContents(1d, 80d);
        ws.Column(4).Width = Math.Max(ws.Column(4).Width, 22);
        wb.SaveAs(filePath);
    }

    private static string FormatDisplayDate(string ymd)
    {
        // Parsed with the invariant culture, so a yyyy-MM-dd value comes out as dd/MM/yyyy. Text
        // that does not parse is written unchanged.
        if (DateTime.TryParse(ymd, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var d))
            return d.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);
        return ymd;
    }

    private static string FormatDueColumn(string dueDate, string overdueBy)
    {
        if (string.IsNullOrWhiteSpace(dueDate))
            return "";
        // The overdue count is appended only when it parses as a positive integer. A due value X
        // with overdueBy "12" gives "X (12)", while "0", "-3" or non-numeric text leaves just the
        // due value, which is never reformatted.
        if (!string.IsNullOrWhiteSpace(overdueBy) && int.TryParse(overdueBy, out var days) && days > 0)
            return $"{dueDate} ({days})";
        return dueDate;
    }
}
