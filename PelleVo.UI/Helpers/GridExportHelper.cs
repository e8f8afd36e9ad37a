/*
 * Exports the rows of a grid's DataTable to a CSV or .xlsx file, using only the grid columns
 * returned by DataGridViewPresentationHelper.VisibleExportColumns, in that order. Each format has
 * two overloads: one pulls the table from the grid, and the other takes the table directly and
 * does the work. The worker checks for rows and columns, asks for a path, reorders the table
 * through SortedForExport and then writes. It reports each outcome in a message box and returns
 * true only after a successful write.
 */
using System.Data;
using System.Text;

namespace PelleVo.UI.Helpers;

public static class GridExportHelper
{
    private static List<DataGridViewColumn> VisibleOrderedColumns(DataGridView grid) =>
        DataGridViewPresentationHelper.VisibleExportColumns(grid);

    /// <summary>Exports the <see cref="System.Data.DataTable"/> behind the grid.</summary>
    public static bool TryExportCsv(IWin32Window owner, DataGridView grid, string defaultFileName)
    {
        var dt = DataGridViewPresentationHelper.TryGetDataTable(grid);
        return TryExportCsv(owner, grid, dt, defaultFileName);
    }

    public static bool TryExportCsv(IWin32Window owner, DataGridView grid, DataTable? dt, string defaultFileName)
    {
        // An empty or missing table stops the export before the save dialog opens, so the user is
        // never asked for a path when there is nothing to write.
        if (dt == null || dt.Rows.Count == 0)
        {
            MessageBox.Show(owner, "Nothing to export.", "Export", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        var cols = VisibleOrderedColumns(grid);
        if (cols.Count == 0)
        {
            MessageBox.Show(owner, "No visible columns to export.", "Export", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        using var dlg = new SaveFileDialog { Filter = "CSV|*.csv", FileName = defaultFileName };
        if (dlg.ShowDialog(owner) != DialogResult.OK)
            return false;

        // Sorting runs only after the user confirms a path, so a cancelled dialog leaves the
        // table's extended properties untouched by SortedForExport.
        dt = SortedForExport(grid, dt);
        var lines = new List<string>();
        // The header line uses each column's HeaderText, while data cells are looked up by
        // ColumnKey, so the file shows the on-screen captions.
        lines.Add(string.Join(",", cols.Select(c => EscapeCsv(c.HeaderText))));
        foreach (DataRow row in dt.Rows)
        {
            lines.Add(string.Join(",", cols.Select(c =>
            {
                var key = DataGridViewPresentationHelper.ColumnKey(c);
                // A grid column whose key is not in the table becomes an empty field, which keeps
                // every data line at the same field count as the header.
                return EscapeCsv(!dt.Columns.Contains(key) ? "" : row[key]?.ToString() ?? "");
            })));
        }

        try
        {
            // Failures such as a locked or read-only target file are shown as the exception
            // message and reported as false.
            File.WriteAllLines(dlg.FileName, lines, Encoding.UTF8);
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner, ex.Message, "Export", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
        MessageBox.Show(owner, "Exported.", "Export", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return true;
    }

    public static bool TryExportExcel(IWin32Window owner, DataGridView grid, string sheetName, string defaultFileName)
    {
        var dt = DataGridViewPresentationHelper.TryGetDataTable(grid);
        return TryExportExcel(owner, grid, dt, sheetName, defaultFileName);
    }

    public static bool TryExportExcel(IWin32Window owner, DataGridView grid, DataTable? dt, string sheetName, string defaultFileName)
    {
        if (dt == null || dt.Rows.Count == 0)
        {
            MessageBox.Show(owner, "Nothing to export.", "Export", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        var cols = VisibleOrderedColumns(grid);
        if (cols.Count == 0)
        {
            MessageBox.Show(owner, "No visible columns to export.", "Export", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        using var dlg = new SaveFileDialog { Filter = "Excel|*.xlsx", FileName = defaultFileName };
        if (dlg.ShowDialog(owner) != DialogResult.OK)
            return false;

        try
        {
            // Sorting happens inside the try here, so a failure while ordering is also reported
            // through the error box.
            ExcelExportHelper.ExportDataGridView(grid, SortedForExport(grid, dt), sheetName, dlg.FileName);
            MessageBox.Show(owner, "Exported.", "Export", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner, ex.Message, "Export", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
    }

    /// <summary>Export in the same screen sort order as the grid.</summary>
    private static DataTable SortedForExport(DataGridView grid, DataTable dt)
    {
        // Takes the first non-blank screen sort id it finds, in this order: the table's own
        // ScreenSortId, then that of a table stored under ScreenSortRoot, then that of one under
        // ScreenSortSource, then the grid's bound table's ScreenSortApplied, then the ScreenSortId
        // of that table's ScreenSortSource. If none is found, screenId is passed on still null or
        // blank.
        var screenId = dt.ExtendedProperties["ScreenSortId"] as string;
        if (string.IsNullOrWhiteSpace(screenId) && dt.ExtendedProperties["ScreenSortRoot"] is DataTable root)
            screenId = root.ExtendedProperties["ScreenSortId"] as string;
        if (string.IsNullOrWhiteSpace(screenId) && dt.ExtendedProperties["ScreenSortSource"] is DataTable src)
            screenId = src.ExtendedProperties["ScreenSortId"] as string;
        if (string.IsNullOrWhiteSpace(screenId) && grid.DataSource is DataTable gridDt)
        {
            screenId = gridDt.ExtendedProperties["ScreenSortApplied"] as string;
            if (string.IsNullOrWhiteSpace(screenId) && gridDt.ExtendedProperties["ScreenSortSource"] is DataTable gridSrc)
                screenId = gridSrc.ExtendedProperties["ScreenSortId"] as string;
        }

        // Stamps the hosting form's type name onto the table before ordering; a grid not placed on
        // a form leaves any earlier value in place.
        var host = grid.FindForm();
        if (host != null)
            dt.ExtendedProperties["ScreenSortScreen"] = host.GetType().Name;

        return ScreenSortCatalog.Order(dt, screenId);
    }

    /// <summary>
    /// Every field is quoted and inner quotes are doubled, so commas and line breaks inside a value
    /// stay within one field; for example, He said "hi" becomes "He said ""hi""".
    /// </summary>
    private static string EscapeCsv(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";
}
