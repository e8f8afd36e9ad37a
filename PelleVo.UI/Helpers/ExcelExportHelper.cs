/*
 * Writes data to .xlsx files with ClosedXML. One path inserts a whole DataTable as an Excel table;
 * the other writes only the grid's visible export columns under the grid's header texts. Both
 * paths pass the sheet name through SanitizeSheetName before adding the worksheet.
 */
using System.Data;
using ClosedXML.Excel;
using WinFormsDataGridView = System.Windows.Forms.DataGridView;

namespace PelleVo.UI.Helpers;

public static class ExcelExportHelper
{
    /// <summary>
    /// Exports DataTable data to an .xlsx file.
    /// </summary>
    public static void ExportDataTable(DataTable dt, string sheetName, string filePath)
    {
        using var wb = new XLWorkbook();
        var safeName = SanitizeSheetName(sheetName);
        var ws = wb.AddWorksheet(safeName);

        // A table with no columns or no rows still produces a file, holding one blank sheet with
        // the sanitized name and no inserted table.
        if (dt.Columns.Count == 0 || dt.Rows.Count == 0)
        {
            wb.SaveAs(filePath);
            return;
        }

        // Column names form the header row at A1 and data starts on row 2; "Data" only needs to be
        // unique because this workbook holds this single table.
        ws.Cell(1, 1).InsertTable(dt, "Data", true);

        wb.SaveAs(filePath);
    }

    public static void ExportDataGridView(WinFormsDataGridView grid, DataTable source, string sheetName, string filePath)
    {
        var columns = DataGridViewPresentationHelper.VisibleExportColumns(grid);
        using var wb = new XLWorkbook();
        var safeName = SanitizeSheetName(sheetName);
        var ws = wb.AddWorksheet(safeName);

        for (int c = 0; c < columns.Count; c++)
            ws.Cell(1, c + 1).Value = columns[c].HeaderText;

        var r = 2;
        // Every row of the DataTable is written in the table's own order, starting under the
        // header row, and each value is stored as text.
        foreach (DataRow row in source.Rows)
        {
            for (int c = 0; c < columns.Count; c++)
            {
                var key = DataGridViewPresentationHelper.ColumnKey(columns[c]);
                // A grid column whose key has no matching DataTable column leaves its cell blank,
                // so the later columns still line up with their headers.
                if (!source.Columns.Contains(key))
                    continue;

                ws.Cell(r, c + 1).Value = row[key]?.ToString() ?? "";
            }

            r++;
        }

        wb.SaveAs(filePath);
    }

    private static string SanitizeSheetName(string name)
    {
        if (string.IsNullOrEmpty(name))
            return "Sheet1";

        // Excel rejects these characters and names longer than 31 characters, e.g. "Sales: Q1/Q2"
        // becomes "Sales_ Q1_Q2".
        const string invalidChars = "\\/*[]:?";
        var sb = new System.Text.StringBuilder(name.Length);
        foreach (var ch in name)
        {
            sb.Append(invalidChars.IndexOf(ch) >= 0 ? '_' : ch);
        }
        var sanitized = sb.ToString();

        if (sanitized.Length > 31)
            sanitized = sanitized[..31];

        return sanitized;
    }
}
