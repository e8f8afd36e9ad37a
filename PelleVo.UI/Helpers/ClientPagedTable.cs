/*
 * Cuts one page out of a table after ordering it by the screen sort id stored on the table. Column
 * captions become friendly names. The page, page size, applied sort and the source tables are
 * written into the page's ExtendedProperties.
 */
using System.Data;

namespace PelleVo.UI.Helpers;

public static class ClientPagedTable
{
    public static DataTable Slice(DataTable full, int page, int pageSize, out int totalPages, out int totalCount)
    {
        // When full carries a ScreenSortRoot table, the sort id is read from that table instead of
        // from full.
        var root = full.ExtendedProperties["ScreenSortRoot"] as DataTable ?? full;
        var screenSortId = root.ExtendedProperties["ScreenSortId"] as string;
        var ordered = ScreenSortCatalog.Order(full, screenSortId);
        totalCount = ordered.Rows.Count;
        // Example: 25 rows with a page size of 10 give 3 pages; 0 rows still count as 1 page.
        totalPages = totalCount <= 0 ? 1 : Math.Max(1, (int)Math.Ceiling(totalCount / (double)pageSize));
        // An out-of-range page is pulled into range, so page 5 of 3 shows page 3 and page 0 shows
        // page 1.
        page = Math.Clamp(page, 1, totalPages);
        // Clone copies only the schema; the page's rows are imported one by one below.
        var dt = ordered.Clone();
        // Example: page 3 at size 10 skips 20 rows and copies rows 20 to 24 of a 25-row table.
        var skip = (page - 1) * pageSize;
        for (var i = skip; i < Math.Min(skip + pageSize, ordered.Rows.Count); i++)
            dt.ImportRow(ordered.Rows[i]);
        foreach (DataColumn c in dt.Columns)
            c.Caption = GridColumnFriendlyNames.Get(c.ColumnName);
        dt.ExtendedProperties["ScreenSortSource"] = root;
        dt.ExtendedProperties["ScreenSortInput"] = full;
        dt.ExtendedProperties["ScreenSortPage"] = page;
        dt.ExtendedProperties["ScreenSortPageSize"] = pageSize;
        // A blank sort id is recorded as "auto".
        dt.ExtendedProperties["ScreenSortApplied"] = string.IsNullOrWhiteSpace(screenSortId) ? "auto" : screenSortId;
        return dt;
    }
}
