/*
 * Adds and removes action columns (Edit, Delete, Login as, Approve, Reject) on data grids. It
 * tells them apart from data columns by the "__cb_" name prefix. Each Ensure method first strips
 * every existing action column, then appends its own set, so repeated calls never duplicate
 * columns and the action columns always end up to the right of the data columns. Clicks are told
 * apart by the column name constants. SetDataColumnsReadOnly and TryGetRowData help handlers treat
 * the data columns as read-only and get the DataRow behind a clicked row.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PelleVo.UI.Helpers;

/// <summary>Optional Edit / Delete button columns on master grids.</summary>
public static class GridActionColumnHelper
{
    public const string ColEdit = "__cb_edit";
    public const string ColLoginAs = "__cb_login_as";
    public const string ColDelete = "__cb_delete";
    public const string ColApprove = "__cb_approve";
    public const string ColReject = "__cb_reject";

    /// <summary>
    /// Every constant above starts with this prefix, so a new action column must use it to be
    /// removed and kept writable like the others.
    /// </summary>
    public static bool IsChromeColumn(DataGridViewColumn? col) =>
        col != null && col.Name.StartsWith("__cb_", StringComparison.Ordinal);

    public static void RemoveChromeColumns(DataGridView grid)
    {
        // The loop walks backwards so removing a column never shifts the indexes still to be
        // visited.
        for (var i = grid.Columns.Count - 1; i >= 0; i--)
        {
            if (IsChromeColumn(grid.Columns[i]))
                grid.Columns.RemoveAt(i);
        }
    }

    public static void EnsureEditColumnOnly(DataGridView grid, string editHeader = "Edit (F2)")
    {
        RemoveChromeColumns(grid);
        // RemoveChromeColumns has already cleared all action columns, so the single-column
        // method's own name check finds nothing here.
        EnsureSingleActionColumn(grid, ColEdit, editHeader, editHeader);
    }

    public static void EnsureEditIconOnly(DataGridView grid, Image editImage, int width = 44)
    {
        RemoveChromeColumns(grid);
        // An image column with an empty header; Zoom scales the icon to fit the fixed width, and
        // sorting is off because the column holds no data.
        var col = new DataGridViewImageColumn
        {
            Name = ColEdit,
            HeaderText = "",
            Image = editImage,
            ImageLayout = DataGridViewImageCellLayout.Zoom,
            Width = width,
            MinimumWidth = 36,
            AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
            SortMode = DataGridViewColumnSortMode.NotSortable,
            ToolTipText = "Edit"
        };
        grid.Columns.Add(col);
    }

    public static void EnsureLoginAsEditDeleteIconColumns(
        DataGridView grid,
        Image editImage,
        Image deleteImage,
        int loginAsWidth = 88,
        int editWidth = 44,
        int deleteWidth = 44)
    {
        RemoveChromeColumns(grid);
        // The "Login as" button column comes first, followed by the Edit and Delete icons, in that
        // left-to-right order.
        EnsureSingleActionColumn(grid, ColLoginAs, "Login as", "Login as", loginAsWidth);
        var edit = new DataGridViewImageColumn
        {
            Name = ColEdit,
            HeaderText = "",
            Image = editImage,
            ImageLayout = DataGridViewImageCellLayout.Zoom,
            Width = editWidth,
            MinimumWidth = 36,
            AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
            SortMode = DataGridViewColumnSortMode.NotSortable,
            ToolTipText = "Edit"
        };
        var delete = new DataGridViewImageColumn
        {
            Name = ColDelete,
            HeaderText = "",
            Image = deleteImage,
            ImageLayout = DataGridViewImageCellLayout.Zoom,
            Width = deleteWidth,
            MinimumWidth = 36,
            AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
            SortMode = DataGridViewColumnSortMode.NotSortable,
            ToolTipText = "Delete"
        };
        grid.Columns.Add(edit);
        grid.Columns.Add(delete);
    }

    public static void EnsureLoginAsAndEditColumns(DataGridView grid, Image editImage, int loginAsWidth = 88, int editWidth = 44)
    {
        RemoveChromeColumns(grid);
        EnsureSingleActionColumn(grid, ColLoginAs, "Login as", "Login as", loginAsWidth);
        var edit = new DataGridViewImageColumn
        {
            Name = ColEdit,
            HeaderText = "",
            Image = editImage,
            ImageLayout = DataGridViewImageCellLayout.Zoom,
            Width = editWidth,
            MinimumWidth = 36,
            AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
            SortMode = DataGridViewColumnSortMode.NotSortable,
            ToolTipText = "Edit"
        };
        grid.Columns.Add(edit);
    }

    public static void EnsureApproveRejectColumns(DataGridView grid)
    {
        RemoveChromeColumns(grid);
        // Both buttons are 96 wide. Approve is added before Reject, so Reject sits rightmost.
        EnsureSingleActionColumn(grid, ColApprove, "Approve", "Approve", 96);
        EnsureSingleActionColumn(grid, ColReject, "Reject", "Reject", 96);
    }

    public static void EnsureEditDeleteColumns(
        DataGridView grid,
        string editText = "Edit",
        string deleteText = "Delete",
        int width = 72)
    {
        RemoveChromeColumns(grid);

        // UseColumnTextForButtonValue makes every cell show the column's Text rather than a
        // per-cell value.
        var edit = new DataGridViewButtonColumn
        {
            Name = ColEdit,
            HeaderText = editText,
            Text = editText,
            UseColumnTextForButtonValue = true,
            Width = width,
            MinimumWidth = 56,
            AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
            SortMode = DataGridViewColumnSortMode.NotSortable
        };
        var delete = new DataGridViewButtonColumn
        {
            Name = ColDelete,
            HeaderText = deleteText,
            Text = deleteText,
            UseColumnTextForButtonValue = true,
            Width = width,
            MinimumWidth = 56,
            AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
            SortMode = DataGridViewColumnSortMode.NotSortable
        };

        grid.Columns.Add(edit);
        grid.Columns.Add(delete);
    }

    public static void EnsureEditDeleteIconColumns(DataGridView grid, Image editImage, Image deleteImage, int width = 44)
    {
        RemoveChromeColumns(grid);
        var edit = new DataGridViewImageColumn
        {
            Name = ColEdit,
            HeaderText = "",
            Image = editImage,
            ImageLayout = DataGridViewImageCellLayout.Zoom,
            Width = width,
            MinimumWidth = 36,
            AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
            SortMode = DataGridViewColumnSortMode.NotSortable,
            ToolTipText = "Edit"
        };
        var delete = new DataGridViewImageColumn
        {
            Name = ColDelete,
            HeaderText = "",
            Image = deleteImage,
            ImageLayout = DataGridViewImageCellLayout.Zoom,
            Width = width,
            MinimumWidth = 36,
            AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
            SortMode = DataGridViewColumnSortMode.NotSortable,
            ToolTipText = "Delete"
        };
        grid.Columns.Add(edit);
        grid.Columns.Add(delete);
    }

    public static void EnsureSingleActionColumn(
        DataGridView grid,
        string name,
        string header,
        string text,
        int width = 96)
    {
        // Only a column with the exact same name is replaced, so several single action columns
        // with different names can be stacked, as the Approve/Reject pair is.
        for (var i = grid.Columns.Count - 1; i >= 0; i--)
        {
            if (string.Equals(grid.Columns[i].Name, name, StringComparison.Ordinal))
                grid.Columns.RemoveAt(i);
        }

        var col = new DataGridViewButtonColumn
        {
            Name = name,
            HeaderText = header,
            Text = text,
            UseColumnTextForButtonValue = true,
            Width = width,
            MinimumWidth = 56,
            AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
            SortMode = DataGridViewColumnSortMode.NotSortable
        };
        grid.Columns.Add(col);
    }

    public static void SetDataColumnsReadOnly(DataGridView grid, bool readOnlyExceptChrome = true)
    {
        foreach (DataGridViewColumn col in grid.Columns)
        {
            // Action columns are always set to not read-only, whatever the flag passed for the
            // data columns.
            if (IsChromeColumn(col))
            {
                col.ReadOnly = false;
                continue;
            }

            col.ReadOnly = readOnlyExceptChrome;
        }
    }

    public static bool TryGetRowData(DataGridView grid, int rowIndex, out System.Data.DataRow? row)
    {
        row = null;
        // Indexes outside the grid, including -1 for a header click, return false.
        if (rowIndex < 0 || rowIndex >= grid.Rows.Count)
            return false;
        // A row's item must be a DataRowView, so the grid must be bound to a DataTable or
        // DataView. Any other item, including an unbound or object-bound row, returns false with
        // row left null.
        if (grid.Rows[rowIndex].DataBoundItem is not System.Data.DataRowView drv)
            return false;
        row = drv.Row;
        return true;
    }
}
