/*
 * Fetches the drill-down rows behind one balance-sheet line from the API and shows them in a
 * read-only, resizable grid dialog that can export to Excel or CSV. The static Show makes the
 * request and waits for it, turns the JSON "items" array into a DataTable and hands the title and
 * table to the private constructor, which builds and themes the form.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using PelleVo.ApiClient;
using PelleVo.UI.Helpers;
using PelleVo.Services;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Dialogs;

public sealed class BalanceSheetDrillDownDialog : Form
{
    private readonly DataGridView _grid = new();

    private BalanceSheetDrillDownDialog(string title, DataTable data)
    {
        Text = title;
        Width = 960;
        Height = 520;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = true;

        var ok = new Button { Text = "Close", DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
        var xlsx = new Button { Text = "Export Excel" };
        var csv = new Button { Text = "Export CSV" };
        // Export buttons have no DialogResult, so exporting leaves the dialog open.
        xlsx.Click += (_, _) => GridExportHelper.TryExportExcel(this, _grid, title, "bs-drilldown.xlsx");
        csv.Click += (_, _) => GridExportHelper.TryExportCsv(this, _grid, "bs-drilldown.csv");

        var footer = DialogChromeHelper.BuildStandardFooter(ok, cancel, xlsx, csv);

        _grid.Dock = DockStyle.Fill;
        _grid.ReadOnly = true;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.DataSource = data;
        // Headers are reworded each time binding completes, because the columns exist only once
        // binding has generated them from the table.
        _grid.DataBindingComplete += (_, _) => DataGridViewPresentationHelper.ApplyFriendlyHeaders(_grid);

        Controls.Add(footer);
        Controls.Add(_grid);
        AcceptButton = ok;
        CancelButton = cancel;

        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        // Last step, so the grid sits at the top of the z-order once the theme is in place; docking
        // places the control at the back first, so the grid fills what the footer leaves.
        _grid.BringToFront();
    }

    public static void Show(IWin32Window owner, DorreViaApiClient api, string lineKey, Dictionary<string, string> query)
    {
        api.SetBearerToken(SessionContext.BearerToken);
        // Copies the caller's query so the original is left unchanged; the line key is written
        // under "key" and replaces any entry of that name.
        var merged = new Dictionary<string, string>(query) { ["key"] = lineKey };
        // Waits synchronously on the request, so the calling thread is held until the response
        // arrives.
        var res = api.GetAsync("/finance/balance-sheet/drill-down", default, merged).GetAwaiter().GetResult();
        // A failed call or a response without data shows the server message as a warning and opens
        // no dialog.
        if (!res.Success || res.Data is not { } data)
        {
            _ = MessageBox.Show(owner, res.Message, "Balance Sheet", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // A missing title, or a JSON null title, falls back to "Details".
        var title = data.TryGetProperty("title", out var t) ? t.GetString() ?? "Details" : "Details";
        DataTable? dt = null;
        if (data.TryGetProperty("items", out var items) && items.ValueKind == System.Text.Json.JsonValueKind.Array)
            dt = JsonGridHelper.JsonArrayToDataTable(items);
        // If "items" is absent or is not an array, or the conversion gives null, an empty table is
        // shown so the dialog still opens.
        dt ??= new DataTable();

        using var dlg = new BalanceSheetDrillDownDialog(title, dt);
        _ = dlg.ShowDialog(owner);
    }
}
