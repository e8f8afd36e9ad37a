using System.Data;

namespace PelleVo.UI.Helpers;

/// <summary>
/// The sort choices a grid offers, built from its column names, and the ordering they apply.
/// An option id is "auto" (the server's order) or "column|asc" / "column|desc".
/// </summary>
public static class ScreenSortCatalog
{
    private static readonly string[] NameHints = { "Name", "Party", "Customer", "Dealer", "Supplier", "Product" };
    private static readonly string[] DateHints = { "Date", "CreatedAt", "CreatedUtc", "UpdatedAt" };
    private static readonly string[] AmountHints = { "Amount", "Total", "Balance", "Price", "Qty", "Value" };

    public static List<ScreenSortOption> OptionsFor(IReadOnlyList<string> columns, string? screen)
    {
        var options = new List<ScreenSortOption> { new("auto", "Default order", "", false) };
        foreach (var column in columns)
        {
            if (column.StartsWith("__", StringComparison.Ordinal) || column.EndsWith("Id", StringComparison.Ordinal))
                continue;
            var label = GridColumnFriendlyNames.Get(column);
            if (DateHints.Any(h => column.IndexOf(h, StringComparison.OrdinalIgnoreCase) >= 0))
            {
                options.Add(new(column + "|desc", label + " (newest first)", column, true));
                options.Add(new(column + "|asc", label + " (oldest first)", column, false));
            }
            else if (AmountHints.Any(h => column.IndexOf(h, StringComparison.OrdinalIgnoreCase) >= 0))
            {
                options.Add(new(column + "|desc", label + " (high to low)", column, true));
                options.Add(new(column + "|asc", label + " (low to high)", column, false));
            }
            else if (NameHints.Any(h => column.IndexOf(h, StringComparison.OrdinalIgnoreCase) >= 0))
            {
                options.Add(new(column + "|asc", label + " (A to Z)", column, false));
                options.Add(new(column + "|desc", label + " (Z to A)", column, true));
            }
        }
        return options;
    }

    /// <summary>The option with this id, else the first ("Default order").</summary>
    public static ScreenSortOption Resolve(IReadOnlyList<ScreenSortOption> options, string? id) =>
        options.FirstOrDefault(o => string.Equals(o.Id, id, StringComparison.OrdinalIgnoreCase)) ?? options[0];

    /// <summary>
    /// A sorted copy of the table, or the table itself for "auto", an unknown id or a missing
    /// column. Numbers (a price shown as "₹ 120.00" too) and dates held as text sort by value.
    /// </summary>
    public static DataTable Order(DataTable source, string? sortId)
    {
        var parts = (sortId ?? "").Split('|');
        if (parts.Length != 2 || !source.Columns.Contains(parts[0]))
            return source;
        var column = source.Columns[parts[0]];
        var descending = string.Equals(parts[1], "desc", StringComparison.OrdinalIgnoreCase);
        object Key(DataRow row)
        {
            var v = row[column];
            if (v is DBNull || v is null) return "";
            if (v is string s)
            {
                if (decimal.TryParse(s.Replace("₹", ""), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var d)) return d;
                if (DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var t)) return t;
                return s;
            }
            return v;
        }
        var comparer = Comparer<object>.Create((a, b) =>
            a.GetType() == b.GetType() && a is IComparable ca ? ca.CompareTo(b) : string.Compare(a.ToString(), b.ToString(), StringComparison.OrdinalIgnoreCase));
        var rows = source.Rows.Cast<DataRow>();
        var ordered = descending ? rows.OrderByDescending(Key, comparer) : rows.OrderBy(Key, comparer);
        var result = source.Clone();
        foreach (var row in ordered)
            result.ImportRow(row);
        foreach (System.Collections.DictionaryEntry p in source.ExtendedProperties)
            result.ExtendedProperties[p.Key] = p.Value;
        return result;
    }
}
