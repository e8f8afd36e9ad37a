using System.Data;
using System.Globalization;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Helpers;

namespace PelleVo.UI.Forms;

/// <summary>
/// Raw material stock reconcile (power users): the system stock of each raw material
/// (<c>GET /inventory/rm-stock-reconcile</c>) beside a physical count typed in; the difference is
/// physical minus system, and every counted material that differs is posted as an adjustment with
/// a reason (<c>POST /inventory/rm-stock-adjustments</c>).
/// </summary>
public sealed class RmStockReconcileForm : LedgerListForm
{
    private const string Physical = "PhysicalQty";
    private const string Difference = "Difference";

    public RmStockReconcileForm(DorreViaApiClient api)
        : base(api, "RM Stock Reconcile", "/inventory/rm-stock-reconcile", "RawMaterialId", dateFilter: false)
    {
        Grid.ReadOnly = false;
        Grid.CellEndEdit += (_, e) =>
        {
            if (Table != null && e.RowIndex >= 0 && e.RowIndex < Table.Rows.Count)
                UpdateDifference(Table.Rows[e.RowIndex]);
        };
        Grid.DataBindingComplete += (_, _) =>
        {
            foreach (DataGridViewColumn c in Grid.Columns)
                c.ReadOnly = c.DataPropertyName != Physical;
        };
        ProductStockForm.Btn(Toolbar, "Save adjustments", async (_, _) => await SaveAsync().ConfigureAwait(true), primary: true);
    }

    protected override void OnRowsLoaded(System.Text.Json.JsonElement reply)
    {
        var table = Table!;
        if (!table.Columns.Contains(Physical))
            table.Columns.Add(Physical, typeof(string));
        if (!table.Columns.Contains(Difference))
            table.Columns.Add(Difference, typeof(string));
        // Bound again: Mono's grid shows no column added to its table after binding.
        Grid.DataSource = null;
        Grid.DataSource = table;
    }

    private static decimal? Parse(object? value) =>
        decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : null;

    /// <summary>Difference = physical − system, blank while no physical count is typed.</summary>
    private static void UpdateDifference(DataRow row)
    {
        var physical = Parse(row[Physical]);
        row[Difference] = physical is { } p ? (p - (Parse(row["SystemQty"]) ?? 0m)).ToString("0.###", CultureInfo.InvariantCulture) : "";
    }

    private async Task SaveAsync()
    {
        Grid.EndEdit();
        if (Table is not { } table)
            return;
        var items = new List<object>();
        foreach (DataRow row in table.Rows)
        {
            UpdateDifference(row);
            if (Parse(row[Physical]) is not { } physical)
                continue;
            var system = Parse(row["SystemQty"]) ?? 0m;
            if (physical < 0)
            {
                MessageBox.Show(this, "Physical count cannot be negative.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (physical != system)
                items.Add(new { rawMaterialId = Convert.ToInt32(row["RawMaterialId"], CultureInfo.InvariantCulture), uom = Convert.ToString(row.Table.Columns.Contains("Uom") ? row["Uom"] : "", CultureInfo.InvariantCulture), systemQty = system, physicalQty = physical, difference = physical - system });
        }

        if (items.Count == 0)
        {
            MessageBox.Show(this, "Enter a physical count that differs from the system stock for at least one material.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var reason = ReasonPromptDialog.Prompt(this, "Reconcile reason", "Enter reason for these stock adjustments (mandatory):");
        if (string.IsNullOrWhiteSpace(reason))
            return;
        Api.SetBearerToken(SessionContext.BearerToken);
        var resp = await Api.PostJsonAsync("/inventory/rm-stock-adjustments", new { reason, items }).ConfigureAwait(true);
        if (!resp.Success)
        {
            MessageBox.Show(this, resp.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        MessageBox.Show(this, $"{items.Count} adjustment(s) saved.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        await ReloadAsync().ConfigureAwait(true);
    }
}
