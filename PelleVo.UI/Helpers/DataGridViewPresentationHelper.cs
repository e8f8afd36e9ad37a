/*
 * Prepares WinForms DataGridViews for display and export by renaming headers, hiding technical
 * columns, placing a category name column and adding a computed S.No column. ApplyFriendlyHeaders
 * is the usual entry point: it renames bound columns, hides audit user ids, then adds the serial
 * column and calls ScreenSortBar.Ensure. The serial column is unbound; its text comes from a
 * CellFormatting handler attached once per grid, with attached grids recorded in a
 * ConditionalWeakTable so the record does not keep a grid alive. TryGetDataTable and
 * VisibleExportColumns give export and filter code either the bound DataTable or a string copy of
 * visible cells, always leaving out the serial column.
 */
using System.Data;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using PelleVo.Models.Api;

namespace PelleVo.UI.Helpers;

public static class DataGridViewPresentationHelper
{
    /// <summary>
    /// Name of the grid-local serial column; IsSerialColumn matches it exactly so export and
    /// formatting code can recognise it.
    /// </summary>
    public const string ColSerialNumber = "__grid_sno";
    /// <summary>
    /// Only the presence of a key matters; it marks grids whose serial handlers are already
    /// attached so they are never added twice.
    /// </summary>
    private static readonly ConditionalWeakTable<DataGridView, object?> SerialFormatHooks = new();

    public static bool IsSerialColumn(DataGridViewColumn? col)
        => col != null && string.Equals(col.Name, ColSerialNumber, StringComparison.Ordinal);

    /// <summary>Active data table for export/filter — the bound table if any; otherwise built from grid rows.</summary>
    public static DataTable? TryGetDataTable(DataGridView grid)
    {
        // The bound instance itself is returned, so changes to it affect the grid.
        if (grid.DataSource is DataTable internalTable)
            return internalTable;
        // For a BindingSource the whole underlying table is returned, not the BindingSource's
        // filtered or sorted view.
        if (grid.DataSource is BindingSource bindingSource && bindingSource.DataSource is DataTable t)
            return t;
        return BuildTableFromUnboundGrid(grid);
    }

    /// <summary>
    /// Columns with neither a DataPropertyName nor a Name are left out, and the order follows
    /// on-screen DisplayIndex rather than collection order.
    /// </summary>
    public static List<DataGridViewColumn> VisibleExportColumns(DataGridView grid)
        => grid.Columns.Cast<DataGridViewColumn>()
            .Where(c => c.Visible && !IsSerialColumn(c) && (!string.IsNullOrEmpty(c.DataPropertyName) || !string.IsNullOrEmpty(c.Name)))
            .OrderBy(c => c.DisplayIndex)
            .ToList();

    /// <summary>Maps grid column to DataTable column name (UnitId, UnitName, etc.).</summary>
    public static string ColumnKey(DataGridViewColumn column)
    {
        // Bound columns are keyed by DataPropertyName, unbound ones by Name; two columns with the
        // same key share one table column when a table is built.
        if (!string.IsNullOrWhiteSpace(column.DataPropertyName))
            return column.DataPropertyName!;
        return column.Name!;
    }

    private static DataTable? BuildTableFromUnboundGrid(DataGridView grid)
    {
        // Returns null when there are no visible export columns or no rows besides the new-row
        // placeholder.
        var columns = VisibleExportColumns(grid);
        if (columns.Count == 0) return null;

        var table = new DataTable();
        foreach (var c in columns)
        {
            var key = ColumnKey(c);
            if (!table.Columns.Contains(key))
                table.Columns.Add(key, typeof(string));
        }

        var any = false;
        foreach (DataGridViewRow row in grid.Rows)
        {
            if (row.IsNewRow) continue;
            var dr = table.NewRow();
            foreach (var c in columns)
            {
                var key = ColumnKey(c);
                // Cells are read by collection index, while column order in the table follows the
                // display order chosen above.
                var cell = row.Cells[c.Index];
                try
                {
                    // Formatted text is preferred so the copy matches what the user sees; if
                    // reading FormattedValue throws, the raw value is used instead.
                    dr[key] = cell.FormattedValue?.ToString() ?? cell.Value?.ToString() ?? "";
                }
                catch
                {
                    dr[key] = cell.Value?.ToString() ?? "";
                }
            }
            table.Rows.Add(dr);
            any = true;
        }

        return any ? table : null;
    }

    /// <summary>
    /// Replaces "sql_Id"-style headers with readable names for every column bound to a DataPropertyName.
    /// Call after ScreenDataColumnEnsurer.EnsureStandardColumns(grid).
    /// </summary>
    public static void ApplyFriendlyHeaders(DataGridView grid)
    {
        foreach (DataGridViewColumn col in grid.Columns)
        {
            var prop = col.DataPropertyName;
            if (string.IsNullOrEmpty(prop)) continue; // serial column has no data property — keep its header
            // Only columns with a DataPropertyName are renamed; hiding the audit user id columns
            // happens after their headers are set.
            col.HeaderText = GridColumnFriendlyNames.Get(prop);

            if (prop.Equals("CreatedByUserId", StringComparison.OrdinalIgnoreCase) ||
                prop.Equals("DeletedByUserId", StringComparison.OrdinalIgnoreCase))
            {
                col.Visible = false;
            }
        }

        // The serial column is added after the loop, and since it has no DataPropertyName, later
        // calls leave its header alone.
        EnsureSerialNumberColumn(grid);
        ScreenSortBar.Ensure(grid);
    }

    /// <summary>
    /// Hides technical/audit columns (primary key, business id, timestamps and optionally IsActive).
    /// </summary>
    public static void HideTechnicalColumns(DataGridView grid, string? primaryKeyColumn = null, bool hideIsActive = false)
    {
        // Only hides, never shows, and ignores unbound columns; all name checks are
        // case-insensitive.
        foreach (DataGridViewColumn col in grid.Columns)
        {
            var prop = col.DataPropertyName;
            if (string.IsNullOrEmpty(prop)) continue;

            if (!string.IsNullOrEmpty(primaryKeyColumn) &&
                prop.Equals(primaryKeyColumn, StringComparison.OrdinalIgnoreCase))
            {
                col.Visible = false; continue;
            }
            if (prop.Equals("BusinessId", StringComparison.OrdinalIgnoreCase))
            {
                col.Visible = false; continue;
            }
            if (prop.Equals("CreatedAtUtc", StringComparison.OrdinalIgnoreCase) ||
                prop.Equals("UpdatedAtUtc", StringComparison.OrdinalIgnoreCase))
            {
                col.Visible = false; continue;
            }
            if (hideIsActive && prop.Equals("IsActive", StringComparison.OrdinalIgnoreCase))
            {
                col.Visible = false; continue;
            }
        }
    }

    /// <summary>Shows the category <b>name</b> column only; the bound numeric key is hidden.</summary>
    public static void ConfigureProductCategoryColumn(DataGridView grid)
    {
        if (grid.IsDisposed) return;

        // Columns are looked up by their Name here, not by DataPropertyName.
        if (grid.Columns.Contains("CategoryId"))
            grid.Columns["CategoryId"].Visible = false;

        if (!grid.Columns.Contains("CategoryName")) return;

        var col = grid.Columns["CategoryName"];
        col.Visible = true;
        col.ReadOnly = true;
        col.HeaderText = "Category";
        col.MinimumWidth = 100;

        // The position after Description takes precedence, then after ProductName, then after the
        // serial column; e.g. Description at display index 2 puts Category at 3, and with none of
        // these it goes first.
        var target = 0;
        if (grid.Columns.Contains(ColSerialNumber))
            target = grid.Columns[ColSerialNumber].DisplayIndex + 1;
        if (grid.Columns.Contains("Description"))
            target = grid.Columns["Description"].DisplayIndex + 1;
        else if (grid.Columns.Contains("ProductName"))
            target = grid.Columns["ProductName"].DisplayIndex + 1;

        col.DisplayIndex = Math.Max(0, target);
    }

    /// <summary>Ensures the table has a separate category-name string column.</summary>
    public static void EnsureCategoryNameDataColumn(DataTable table)
    {
        // Existing rows hold DBNull in the new column until values are written.
        if (!table.Columns.Contains("CategoryName"))
            table.Columns.Add("CategoryName", typeof(string));
    }

    /// <summary>
    /// First visible column: calculated row number (1..n), never a database ID.
    /// If the grid already leads with a visible serial column, it is kept; otherwise a grid-local S.No column is added.
    /// </summary>
    public static void EnsureSerialNumberColumn(DataGridView grid)
    {
        if (grid.IsDisposed)
            return;

        // A grid that already starts with a visible serial-looking column of its own keeps it, and
        // no handlers or column are added.
        if (HasLeadingSerialColumn(grid))
            return;

        // Handlers are wired before the column exists, so formatting is in place as soon as it is
        // added; the wiring itself is idempotent.
        WireSerialNumberFormatting(grid);

        if (!grid.Columns.Contains(ColSerialNumber))
        {
            // Not sortable, because the numbers come from row position and carry no data to sort
            // by.
            var sno = new DataGridViewTextBoxColumn
            {
                Name = ColSerialNumber,
                HeaderText = "S.No",
                ReadOnly = true,
                SortMode = DataGridViewColumnSortMode.NotSortable,
                Width = 52,
                MinimumWidth = 44,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
                Resizable = DataGridViewTriState.False,
                ValueType = typeof(string)
            };
            sno.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            // Columns.Add appends at the end, so the column is moved to display index 0 below.
            grid.Columns.Add(sno);
        }

        var col = grid.Columns[ColSerialNumber];
        if (col == null)
            return;

        col.Visible = true;
        // Any exception from moving the column is swallowed, leaving it visible at its current
        // position.
        try { col.DisplayIndex = 0; } catch { /* ignore */ }
    }

    private static bool HasLeadingSerialColumn(DataGridView grid)
    {
        // When this helper's own column is already present, false is returned so
        // EnsureSerialNumberColumn re-shows it and moves it to the front again.
        if (grid.Columns.Contains(ColSerialNumber))
            return false;

        foreach (DataGridViewColumn col in grid.Columns)
        {
            if (col.Visible && col.DisplayIndex == 0 && LooksLikeSerialColumn(col))
                return true;
        }

        return false;
    }

    private static bool LooksLikeSerialColumn(DataGridViewColumn col)
    {
        var header = (col.HeaderText ?? "").Trim();
        var prop = col.DataPropertyName ?? "";
        var name = col.Name ?? "";
        // Header, Name and DataPropertyName are compared against fixed spellings ignoring case,
        // except "#", which must match exactly.
        return header.Equals("S.No", StringComparison.OrdinalIgnoreCase)
            || header.Equals("SNo", StringComparison.OrdinalIgnoreCase)
            || header.Equals("Sl No", StringComparison.OrdinalIgnoreCase)
            || header.Equals("Sl. No", StringComparison.OrdinalIgnoreCase)
            || header.Equals("Serial", StringComparison.OrdinalIgnoreCase)
            || header.Equals("Serial No", StringComparison.OrdinalIgnoreCase)
            || header.Equals("#", StringComparison.Ordinal)
            || name.Equals("SNo", StringComparison.OrdinalIgnoreCase)
            || name.Equals("SerialNumber", StringComparison.OrdinalIgnoreCase)
            || prop.Equals("SNo", StringComparison.OrdinalIgnoreCase)
            || prop.Equals("SerialNumber", StringComparison.OrdinalIgnoreCase)
            || prop.Equals("RowNum", StringComparison.OrdinalIgnoreCase)
            || prop.Equals("SlNo", StringComparison.OrdinalIgnoreCase);
    }

    private static void WireSerialNumberFormatting(DataGridView grid)
    {
        if (SerialFormatHooks.TryGetValue(grid, out _))
            return;

        SerialFormatHooks.Add(grid, null);

        // The number is the count of non-new rows from the top up to this row, so row index 4
        // shows "5"; it follows the current row order, so sorting renumbers rows.
        grid.CellFormatting += (_, e) =>
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0)
                return;

            if (!IsSerialColumn(grid.Columns[e.ColumnIndex]))
                return;

            // The new-row placeholder shows a blank serial cell.
            if (grid.Rows[e.RowIndex].IsNewRow)
            {
                e.Value = "";
                e.FormattingApplied = true;
                return;
            }

            var n = 0;
            for (var i = 0; i <= e.RowIndex; i++)
            {
                if (!grid.Rows[i].IsNewRow)
                    n++;
            }

            e.Value = n.ToString(CultureInfo.InvariantCulture);
            e.FormattingApplied = true;
        };

        // Data errors are suppressed only for the serial column; errors in other columns keep
        // their normal handling.
        grid.DataError += (_, e) =>
        {
            if (e.ColumnIndex < 0 || e.RowIndex < 0)
                return;
            if (!IsSerialColumn(grid.Columns[e.ColumnIndex]))
                return;
            e.ThrowException = false;
        };
    }
}
