using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace PelleVo.UI.Helpers;

/// <summary>
/// Screen-level report data helpers: local search filter and totals footer (matches ERP screens).
/// </summary>
public static class ReportDataFilterHelper
{
    /// <summary>
    /// Rows where any cell contains the search string (case-insensitive). Empty search returns all rows.
    /// </summary>
    public static DataTable? FilterRows(DataTable? source, string? search)
    {
        if (source == null)
            return null;

        var q = (search ?? "").Trim();
        // A blank search returns the same table instance, not a copy.
        if (q.Length == 0)
            return source;

        var dt = source.Clone();
        // ScreenSortRoot keeps pointing at the first unfiltered table, so filtering a filtered
        // table still refers back to the original.
        if (source.ExtendedProperties.Contains("ScreenSortId"))
            dt.ExtendedProperties["ScreenSortId"] = source.ExtendedProperties["ScreenSortId"];
        dt.ExtendedProperties["ScreenSortRoot"] = source.ExtendedProperties["ScreenSortRoot"] ?? source;
        foreach (DataRow row in source.Rows)
        {
            foreach (var item in row.ItemArray)
            {
                // Matching uses each cell's ToString, so numbers and dates match on their default
                // text form.
                if (item != null && item.ToString()!.Contains(q, StringComparison.OrdinalIgnoreCase))
                {
                    dt.ImportRow(row);
                    break;
                }
            }
        }

        return dt;
    }

    /// <summary>Adds a Total row: label in <paramref name="labelColumn"/>, summed in listed columns.</summary>
    public static void AppendTotalsRow(
        DataTable? display,
        DataTable? sumSource,
        string labelColumn,
        IReadOnlyList<string> sumColumns,
        string? totalsLabel = null)
    {
        // No totals row is added when there is nothing to sum, so an empty table gets no "Total"
        // line.
        if (display == null || sumSource == null || sumSource.Rows.Count == 0)
            return;

        var label = string.IsNullOrWhiteSpace(totalsLabel) ? "Total" : totalsLabel;
        var row = display.NewRow();
        foreach (DataColumn col in display.Columns)
        {
            var name = col.ColumnName;
            if (string.Equals(name, labelColumn, StringComparison.OrdinalIgnoreCase))
                row[name] = label;
            else if (sumColumns.Any(c => string.Equals(c, name, StringComparison.OrdinalIgnoreCase)))
                row[name] = NumberDisplayHelper.FormatDecimal(SumColumn(sumSource, name), name);
            else
                row[name] = "";
        }

        display.Rows.Add(row);
    }

    /// <summary>Returns a single Total row DataTable (for grid footer / last row pin).</summary>
    public static DataTable? BuildTotalsRowTable(
        DataTable? source,
        string labelColumn,
        IReadOnlyList<string> sumColumns)
    {
        // Returns null, not an empty table, when there are no rows.
        if (source == null || source.Rows.Count == 0)
            return null;
        var dt = source.Clone();
        var row = dt.NewRow();
        foreach (DataColumn col in dt.Columns)
        {
            var name = col.ColumnName;
            if (string.Equals(name, labelColumn, StringComparison.OrdinalIgnoreCase))
                row[name] = "Total";
            else if (sumColumns.Any(c => string.Equals(c, name, StringComparison.OrdinalIgnoreCase)))
                row[name] = NumberDisplayHelper.FormatDecimal(SumColumn(source, name), name);
            else
                row[name] = "";
        }

        dt.Rows.Add(row);
        return dt;
    }

    private static decimal SumColumn(DataTable source, string columnName)
    {
        var sum = 0m;
        foreach (DataRow r in source.Rows)
            sum += ParseDecimalCell(r[columnName]);
        return sum;
    }

    private static decimal ParseDecimalCell(object? value)
    {
        var s = value?.ToString()?.Trim() ?? "";
        // Blank, unparsable and DBNull cells count as zero.
        if (s.Length == 0)
            return 0;
        // The current culture is tried first, because the grid's amounts are written with it
        // (NumberDisplayHelper.FormatDecimal), so "12,50" reads as 12.50 under a culture that uses
        // a comma decimal separator; invariant text that it cannot read is tried next.
        if (decimal.TryParse(s, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.CurrentCulture, out var cur))
            return cur;
        if (decimal.TryParse(s, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var inv))
            return inv;
        return 0;
    }
}
