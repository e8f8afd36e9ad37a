using System.Globalization;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Dialogs;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>
/// The balance sheet as on a date, section by section as the server builds it; double-clicking a
/// line the server marks drillable opens its transactions. Modelled on Profit &amp; Loss.
/// </summary>
public sealed class BalanceSheetForm : Form
{
    private readonly DorreViaApiClient _api;
    private readonly PasteableDateField _asOn = DatePickerHelper.CreateDatePicker(IstTimeHelper.Today);
    private readonly DataGridView _grid = new();
    private Dictionary<string, string> _lastQuery = new();

    public BalanceSheetForm(DorreViaApiClient api)
    {
        _api = api;
        Text = "Balance Sheet";
        Width = 1000;
        Height = 720;
        StartPosition = FormStartPosition.CenterParent;

        var top = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, AutoSize = true, Padding = new Padding(0, 4, 0, 4) };
        top.Controls.Add(new Label { Text = "As on", AutoSize = true, Padding = new Padding(0, 8, 4, 0) });
        top.Controls.Add(_asOn);
        top.Controls.Add(new ReportBranchPicker());
        var btnLoad = new Button { Text = "Load", AutoSize = true, Tag = "Primary" };
        var btnPrint = new Button { Text = "Print / PDF", AutoSize = true };
        var btnExcel = new Button { Text = "Export Excel", AutoSize = true };
        btnLoad.Click += async (_, _) => await ReloadAsync().ConfigureAwait(true);
        btnPrint.Click += (_, _) => GridPrintHelper.PrintDataGridView(this, _grid, Text);
        btnExcel.Click += (_, _) => GridExportHelper.TryExportExcel(this, _grid, "Balance Sheet", "balance-sheet.xlsx");
        top.Controls.Add(btnLoad);
        top.Controls.Add(btnPrint);
        top.Controls.Add(btnExcel);

        _grid.Dock = DockStyle.Fill;
        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = false;
        _grid.RowHeadersVisible = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Particulars", HeaderText = "Particulars", FillWeight = 70 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Amount", HeaderText = "Amount (₹)", FillWeight = 30, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });
        _grid.CellDoubleClick += (_, e) => OnGridDoubleClick(e.RowIndex);

        var hint = new Label { Text = "Double-click a line to see the entries behind it.", AutoSize = true, ForeColor = Color.DimGray, Padding = new Padding(0, 6, 0, 0) };
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(8) };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.Controls.Add(top, 0, 0);
        layout.Controls.Add(_grid, 0, 1);
        layout.Controls.Add(hint, 0, 2);
        Controls.Add(layout);
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        Load += async (_, _) => await ReloadAsync().ConfigureAwait(true);
    }

    private async Task ReloadAsync()
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        // Kept so the drill-down lists the entries of the statement on screen.
        _lastQuery = new Dictionary<string, string> { ["asOn"] = DatePickerHelper.ToApiDate(_asOn) };
        var r = await _api.GetAsync("/finance/balance-sheet", query: _lastQuery).ConfigureAwait(true);
        if (!r.Success || r.Data is not { } data)
        {
            MessageBox.Show(this, r.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        _grid.Rows.Clear();
        if (!data.TryGetProperty("sections", out var sections) || sections.ValueKind != JsonValueKind.Array)
            return;
        foreach (var sec in sections.EnumerateArray())
        {
            var name = ConstructionLookupsHelper.ReadString(sec, "sectionName");
            if (name.Length > 0)
                AddRow(name, "", new RowTag("section", "", false));
            if (!sec.TryGetProperty("lines", out var lines) || lines.ValueKind != JsonValueKind.Array)
                continue;
            foreach (var line in lines.EnumerateArray())
            {
                var kind = line.TryGetProperty("kind", out var k) ? k.GetString() ?? "item" : "item";
                var indent = ConstructionLookupsHelper.ReadInt(line, "indent");
                var amount = line.TryGetProperty("amount", out var a) && a.TryGetDecimal(out var d) ? d : 0m;
                AddRow(new string(' ', Math.Max(0, indent) * 3) + ConstructionLookupsHelper.ReadString(line, "label"),
                    amount.ToString("N2", CultureInfo.CurrentCulture),
                    new RowTag(kind, ConstructionLookupsHelper.ReadString(line, "lineKey"), line.TryGetProperty("drillDown", out var dd) && dd.ValueKind == JsonValueKind.True));
            }
        }
    }

    private void AddRow(string particulars, string amount, RowTag tag)
    {
        var i = _grid.Rows.Add(particulars, amount);
        _grid.Rows[i].Tag = tag;
        if (tag.Kind is "section" or "total" or "subtotal")
            _grid.Rows[i].DefaultCellStyle.Font = new Font(_grid.Font, FontStyle.Bold);
    }

    private void OnGridDoubleClick(int rowIndex)
    {
        if (rowIndex < 0 || rowIndex >= _grid.Rows.Count || _grid.Rows[rowIndex].Tag is not RowTag tag || !tag.DrillDown || tag.LineKey.Length == 0)
            return;
        BalanceSheetDrillDownDialog.Show(this, _api, tag.LineKey, _lastQuery);
    }

    private sealed record RowTag(string Kind, string LineKey, bool DrillDown);
}
