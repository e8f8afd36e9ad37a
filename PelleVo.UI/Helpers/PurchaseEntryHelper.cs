using System.Globalization;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Services;

namespace PelleVo.UI.Helpers;

/// <summary>
/// The supplier picker and the item-lines grid that Purchase Order and Purchase Bill share, and
/// the supplier picker of Payment Out and Supplier Ledger. Line amounts follow the same GST rules
/// as billing (<see cref="GstCalculationHelper"/>).
/// </summary>
public static class PurchaseEntryHelper
{
    public sealed class SupplierItem(int id, string name, string mobile)
    {
        public int Id { get; } = id;
        public string Name { get; } = name;
        public string Mobile { get; } = mobile;
        public override string ToString() => Name;
    }

    public sealed record Line(string ItemCode, string Description, string Uom, decimal Qty, decimal UnitRate,
        decimal CgstPercent, decimal SgstPercent, GstCalculationHelper.LineResult Amounts);

    /// <summary>Active suppliers of the masters, by name; an inactive one (IsActive false) is left out.</summary>
    public static async Task LoadSuppliersAsync(DorreViaApiClient api, ComboBox combo)
    {
        api.SetBearerToken(SessionContext.BearerToken);
        var r = await api.GetAsync("/masters/suppliers", default, new Dictionary<string, string> { ["page"] = "1", ["pageSize"] = "500" }).ConfigureAwait(true);
        combo.Items.Clear();
        if (!r.Success || r.Data?.TryGetProperty("items", out var items) != true || items.ValueKind != JsonValueKind.Array)
            return;
        var list = new List<SupplierItem>();
        foreach (var it in items.EnumerateArray())
        {
            if (it.TryGetProperty("IsActive", out var active) && active.ValueKind == JsonValueKind.False)
                continue;
            var id = ConstructionLookupsHelper.ReadInt(it, "SupplierId");
            if (id > 0)
                list.Add(new SupplierItem(id, ConstructionLookupsHelper.ReadString(it, "SupplierName"), ConstructionLookupsHelper.ReadString(it, "Mobile")));
        }
        combo.Items.AddRange(list.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).Cast<object>().ToArray());
    }

    public static void SelectSupplier(ComboBox combo, int supplierId) =>
        combo.SelectedItem = combo.Items.OfType<SupplierItem>().FirstOrDefault(s => s.Id == supplierId);

    /// <summary>Inclusive, Exclusive and Without GST; the business's billing default is selected.</summary>
    public static ComboBox CreateGstModeCombo()
    {
        var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 130 };
        combo.Items.AddRange(["Inclusive", "Exclusive", "Without GST"]);
        string? setting = null;
        SessionContext.Bootstrap?.Settings?.TryGetValue(GstCalculationHelper.SettingKey, out setting);
        combo.SelectedIndex = (int)GstCalculationHelper.Parse(setting ?? GstCalculationHelper.DefaultMode);
        return combo;
    }

    public static GstCalculationMode Mode(ComboBox combo) => GstCalculationHelper.Parse(combo.SelectedItem?.ToString());

    /// <summary>
    /// Typed lines: code, item, UOM, qty, rate, CGST % and SGST %; the amount columns are computed.
    /// <paramref name="linesChanged"/> runs when a typed cell changes or a line is removed.
    /// </summary>
    public static void ConfigureLineGrid(DataGridView grid, bool showTaxColumns, Action linesChanged)
    {
        grid.Dock = DockStyle.Fill;
        grid.AllowUserToAddRows = true;
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        grid.RowHeadersVisible = false;
        grid.EditMode = DataGridViewEditMode.EditOnEnter;
        Add("ItemCode", "Code", 60);
        Add("Description", "Item", 160);
        Add("Uom", "UOM", 50);
        Add("Qty", "Qty", 50);
        Add("UnitRate", "Rate", 60);
        Add("CgstPercent", "CGST %", 50);
        Add("SgstPercent", "SGST %", 50);
        if (showTaxColumns)
        {
            Add("TaxableAmount", "Taxable", 70, true);
            Add("GstAmount", "GST", 60, true);
        }
        Add("LineTotal", "Amount", 70, true);
        // Computed cells are written back by ReadLines, so only the typed columns start a recount.
        grid.CellValueChanged += (_, e) =>
        {
            if (e.ColumnIndex >= 0 && !grid.Columns[e.ColumnIndex].ReadOnly)
                linesChanged();
        };
        grid.RowsRemoved += (_, _) => linesChanged();

        void Add(string name, string header, float weight, bool computed = false)
        {
            var col = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, FillWeight = weight, ReadOnly = computed };
            if (name is not ("ItemCode" or "Description" or "Uom"))
                col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            grid.Columns.Add(col);
        }
    }

    /// <summary>
    /// Reads the filled rows (a row with neither code nor item is skipped), works out each line's
    /// amounts from qty × rate in the chosen GST mode, and writes them back into the grid.
    /// </summary>
    public static List<Line> ReadLines(DataGridView grid, GstCalculationMode mode)
    {
        var lines = new List<Line>();
        for (var i = 0; i < grid.Rows.Count; i++)
        {
            var row = grid.Rows[i];
            if (row.IsNewRow)
                continue;
            var code = Text(row, "ItemCode");
            var item = Text(row, "Description");
            if (code.Length == 0 && item.Length == 0)
                continue;
            decimal qty = Number(row, "Qty"), rate = Number(row, "UnitRate"), cgst = Number(row, "CgstPercent"), sgst = Number(row, "SgstPercent");
            var exact = GstCalculationHelper.CalculateLine(qty * rate, cgst, sgst, 0m, mode, true);
            // Rounded to paise here, line by line, so the grid, the saved lines and the totals
            // (their sums) agree and each line's parts add to its amount: qty × rate stays the
            // taxable amount (Exclusive; the amount adds the rounded CGST and SGST) or the amount
            // (Inclusive; the taxable amount is what the rounded CGST and SGST leave of it).
            decimal lineCgst = Round(exact.Cgst), lineSgst = Round(exact.Sgst);
            var amounts = mode == GstCalculationMode.Inclusive
                ? new GstCalculationHelper.LineResult { Taxable = Round(exact.LineTotal) - lineCgst - lineSgst, Cgst = lineCgst, Sgst = lineSgst, LineTotal = Round(exact.LineTotal) }
                : new GstCalculationHelper.LineResult { Taxable = Round(exact.Taxable), Cgst = lineCgst, Sgst = lineSgst, LineTotal = Round(exact.Taxable) + lineCgst + lineSgst };
            lines.Add(new Line(code, item, Text(row, "Uom"), qty, rate, cgst, sgst, amounts));
            Set(row, "TaxableAmount", amounts.Taxable);
            Set(row, "GstAmount", amounts.Cgst + amounts.Sgst);
            Set(row, "LineTotal", amounts.LineTotal);
        }
        return lines;
    }

    /// <summary>Taxable, GST and grand totals: the sums of the lines, which ReadLines rounds to paise.</summary>
    public static (decimal SubTotal, decimal CgstTotal, decimal SgstTotal, decimal GrandTotal) Totals(IEnumerable<Line> lines)
    {
        decimal sub = 0, cgst = 0, sgst = 0, grand = 0;
        foreach (var l in lines)
        {
            sub += l.Amounts.Taxable;
            cgst += l.Amounts.Cgst;
            sgst += l.Amounts.Sgst;
            grand += l.Amounts.LineTotal;
        }
        return (Round(sub), Round(cgst), Round(sgst), Round(grand));
    }

    public static List<object> Payload(IEnumerable<Line> lines) =>
        lines.Select(l => (object)new
        {
            l.ItemCode,
            l.Description,
            l.Uom,
            l.Qty,
            l.UnitRate,
            l.CgstPercent,
            l.SgstPercent,
            TaxableAmount = Round(l.Amounts.Taxable),
            CgstAmount = Round(l.Amounts.Cgst),
            SgstAmount = Round(l.Amounts.Sgst),
            LineTotal = Round(l.Amounts.LineTotal)
        }).ToList();

    /// <summary>Puts saved lines (the API's line rows) back into the grid.</summary>
    public static void FillLines(DataGridView grid, JsonElement lines)
    {
        grid.Rows.Clear();
        if (lines.ValueKind != JsonValueKind.Array)
            return;
        foreach (var l in lines.EnumerateArray())
        {
            var i = grid.Rows.Add();
            foreach (var name in new[] { "ItemCode", "Description", "Uom", "Qty", "UnitRate", "CgstPercent", "SgstPercent" })
                grid.Rows[i].Cells[name].Value = ConstructionLookupsHelper.ReadString(l, name);
        }
        // Mono's grid begins editing the first cell as the first row is added, before its value is
        // written: the editor takes the written value, or leaving the cell would write back "".
        grid.RefreshEdit();
    }

    public static string Money(decimal value) => value.ToString("N2", CultureInfo.CurrentCulture);

    private static decimal Round(decimal value) => decimal.Round(value, 2, MidpointRounding.AwayFromZero);

    private static string Text(DataGridViewRow row, string column) => Convert.ToString(row.Cells[column].Value)?.Trim() ?? "";

    private static decimal Number(DataGridViewRow row, string column) =>
        decimal.TryParse(Text(row, column), NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : 0m;

    private static void Set(DataGridViewRow row, string column, decimal value)
    {
        if (row.DataGridView!.Columns.Contains(column))
            row.Cells[column].Value = Round(value).ToString("0.00", CultureInfo.InvariantCulture);
    }
}
