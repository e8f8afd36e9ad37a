/*
 * Builds a one-sheet Excel workbook for the all-party balance report and saves it to filePath. A
 * single row counter r walks down the sheet. It writes a merged header block across columns 1–7
 * (business name, GST, title, date range, and the pay and collect totals), then a styled
 * column-header row, then one row per entry in model.Rows.
 */
using System.Globalization;
using ClosedXML.Excel;

namespace PelleVo.UI.Helpers;

/// <summary>Excel export for All Party Balance.</summary>
public static class PartyBalanceExcelExportHelper
{
    public static void Export(PartyBalanceExcelExportModel model, string filePath)
    {
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("All Party Balance");
        var r = 1;

        ws.Cell(r, 1).Value = model.BusinessName;
        // Merging columns 1–7 centres the heading over the seven table columns that follow.
        ws.Range(r, 1, r, 7).Merge().Style.Font.SetBold().Font.FontSize = 14;
        r++;

        ws.Cell(r, 1).Value = "GST: " + model.BusinessGst;
        ws.Range(r, 1, r, 7).Merge();
        r++;

        // With the two r++ above, this leaves rows 3–4 blank. The title lands on row 5, the totals
        // on rows 7–8, the headers on row 10 and the data from row 11.
        r += 2;
        ws.Cell(r, 1).Value = "All Party Balance";
        ws.Range(r, 1, r, 7).Merge().Style.Font.SetBold().Font.FontSize = 12;
        r++;

        ws.Cell(r, 1).Value = $"Dated: {model.FromDate} - {model.ToDate}";
        ws.Range(r, 1, r, 7).Merge();
        r++;

        // The totals become text in the current culture, for example 1234.5 becomes "1,234.50"
        // under en-US. The Bal. column instead stays numeric.
        ws.Cell(r, 1).Value = "To Pay: " + model.ToPay.ToString("N2", CultureInfo.CurrentCulture);
        ws.Range(r, 1, r, 7).Merge();
        r++;

        ws.Cell(r, 1).Value = "To Collect: " + model.ToCollect.ToString("N2", CultureInfo.CurrentCulture);
        ws.Range(r, 1, r, 7).Merge();
        r += 2;

        string[] headers = ["Party Name", "GST", "Address", "State", "Pincode", "Mob No.", "Bal."];
        for (var c = 0; c < headers.Length; c++)
        {
            var cell = ws.Cell(r, c + 1);
            cell.Value = headers[c];
            cell.Style.Font.Bold = true;
            cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#E8EEF7");
            cell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        }

        r++;
        foreach (var row in model.Rows)
        {
            ws.Cell(r, 1).Value = row.PartyName;
            ws.Cell(r, 2).Value = row.Gst;
            ws.Cell(r, 3).Value = row.Address;
            ws.Cell(r, 4).Value = row.State;
            ws.Cell(r, 5).Value = row.Pincode;
            ws.Cell(r, 6).Value = row.Mobile;
            var balCell = ws.Cell(r, 7);
            balCell.Value = row.Balance;
            // The balance stays a number, so Excel can sort and sum it. Only the display gets
            // thousands separators, and negative values turn red.
            balCell.Style.NumberFormat.Format = "#,##0.00";
            if (row.Balance < 0)
                balCell.Style.Font.FontColor = XLColor.Red;
            r++;
        }

        // Column widths fit their contents but are clamped between 1 and 50.
        ws.Columns(1, 7).AdjustToContents(1d, 50d);
        // Address keeps a width of at least 28 even when its contents are short.
        ws.Column(3).Width = Math.Max(ws.Column(3).Width, 28);
        wb.SaveAs(filePath);
    }
}
