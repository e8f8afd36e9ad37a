using System.Data;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Dialogs;

/// <summary>
/// The entries behind a Profit &amp; Loss line, or every source entry of the statement, for the
/// statement's own filters. Built like <see cref="BalanceSheetDrillDownDialog"/>.
/// </summary>
public sealed class ProfitLossDrillDownDialog : Form
{
    private readonly DataGridView _grid = new();

    private ProfitLossDrillDownDialog(string title, DataTable data)
    {
        Text = title;
        Width = 1000;
        Height = 560;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;

        var ok = new Button { Text = "Close", DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
        var xlsx = new Button { Text = "Export Excel" };
        var csv = new Button { Text = "Export CSV" };
        xlsx.Click += (_, _) => GridExportHelper.TryExportExcel(this, _grid, title, "pl-drilldown.xlsx");
        csv.Click += (_, _) => GridExportHelper.TryExportCsv(this, _grid, "pl-drilldown.csv");
        var footer = DialogChromeHelper.BuildStandardFooter(ok, cancel, xlsx, csv);

        _grid.Dock = DockStyle.Fill;
        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = false;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.DataSource = data;
        _grid.DataBindingComplete += (_, _) => DataGridViewPresentationHelper.ApplyFriendlyHeaders(_grid);

        Controls.Add(footer);
        Controls.Add(_grid);
        AcceptButton = ok;
        CancelButton = cancel;
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        // Docking places the control at the back first: the grid at the front fills what the
        // footer leaves.
        _grid.BringToFront();
    }

    /// <summary>The entries of one statement line (its line key) for the statement's filters.</summary>
    public static void Show(IWin32Window owner, DorreViaApiClient api, string lineKey, Dictionary<string, string> query) =>
        Open(owner, api, "/finance/profit-loss/drill-down", new Dictionary<string, string>(query) { ["key"] = lineKey }, "Details");

    /// <summary>Every sale, return, COGS, expense and income entry used in the statement.</summary>
    public static void ShowSourceLedger(IWin32Window owner, DorreViaApiClient api, Dictionary<string, string> query) =>
        Open(owner, api, "/finance/profit-loss/source-ledger", new Dictionary<string, string>(query), "Source transactions");

    private static void Open(IWin32Window owner, DorreViaApiClient api, string route, Dictionary<string, string> query, string defaultTitle)
    {
        api.SetBearerToken(SessionContext.BearerToken);
        var res = api.GetAsync(route, default, query).GetAwaiter().GetResult();
        if (!res.Success || res.Data is not { } data)
        {
            MessageBox.Show(owner, res.Message, "Profit & Loss", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        var title = data.TryGetProperty("title", out var t) ? t.GetString() ?? defaultTitle : defaultTitle;
        var dt = data.TryGetProperty("items", out var items) ? JsonGridHelper.JsonArrayToDataTable(items) : new DataTable();
        using var dlg = new ProfitLossDrillDownDialog(title, dt);
        dlg.ShowDialog(owner);
    }
}
