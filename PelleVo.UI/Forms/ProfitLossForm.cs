/*
 * Shows a profit and loss statement: the toolbar and compare box build a query, ReloadAsync sends
 * it to the "/finance/profit-loss" endpoint, and the JSON reply is flattened into a three-column
 * grid with a caption and a compare-column header. Each grid row carries a PlRowTag whose kind
 * drives bold and shaded styling and whose line key and drill-down flag decide whether a
 * double-click opens a drill-down. _lastQuery is the state shared between loading and the two
 * drill-down paths, so drill-downs reuse the filters of the most recent load. The Load event seeds
 * the period and loads once; toggling the detail box reloads.
 */
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Dialogs;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

public sealed class ProfitLossForm : Form
{
    /// <summary>
    /// Client shared with the drill-down dialogs; ReloadAsync refreshes its bearer token from the
    /// session before every request.
    /// </summary>
    private readonly DorreViaApiClient _api;
    /// <summary>
    /// Supplies the date, quarter and financial-year controls placed in the top row, and builds the
    /// date part of the query in ReloadAsync.
    /// </summary>
    private readonly ReportPeriodToolbar _period = new();
    /// <summary>
    /// Selected index is mapped to the "compare" query value in ReloadAsync, so the item order
    /// added in the constructor must match that switch.
    /// </summary>
    private readonly ComboBox _cmbCompare = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        Width = 160
    };
    /// <summary>
    /// When unchecked, BindGrid skips lines of kind "item"; toggling it refetches from the server
    /// rather than refiltering existing rows.
    /// </summary>
    private readonly CheckBox _chkDetail = new()
    {
        Text = "Show line details",
        AutoSize = true,
        Checked = true
    };
    /// <summary>
    /// Caption filled by UpdatePeriodCaption from the period and status the server reports back.
    /// </summary>
    private readonly Label _periodUsed = new()
    {
        AutoSize = true,
        ForeColor = Color.DimGray,
        Padding = new Padding(0, 6, 0, 0),
        Text = ""
    };
    private readonly DataGridView _grid = new();
    /// <summary>
    /// Copy of the parameters from the latest reload; it stays empty until the first reload, which
    /// OpenSourceTransactions treats as "not loaded yet".
    /// </summary>
    private Dictionary<string, string> _lastQuery = new();

    public ProfitLossForm(DorreViaApiClient api)
    {
        _api = api;
        Text = "Profit & Loss";
        Width = 1180;
        Height = 760;
        StartPosition = FormStartPosition.CenterParent;

        // Index 0 maps to "prev_fy", 1 to "prev_month" and 2 to "none" in ReloadAsync.
        _cmbCompare.Items.AddRange(["Previous financial year", "Previous month", "No comparison"]);
        _cmbCompare.SelectedIndex = 0;

        var topRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(0, 4, 0, 2)
        };
        topRow.Controls.Add(_period.RDate);
        topRow.Controls.Add(FieldLabel("From", 0));
        topRow.Controls.Add(_period.From);
        topRow.Controls.Add(FieldLabel("To", 4));
        topRow.Controls.Add(_period.To);
        topRow.Controls.Add(_period.RQuarter);
        topRow.Controls.Add(_period.CmbQuarter);
        topRow.Controls.Add(_period.RFy);
        topRow.Controls.Add(_period.CmbFy);
        topRow.Controls.Add(FieldLabel("Compare", 8));
        topRow.Controls.Add(_cmbCompare);
        topRow.Controls.Add(_chkDetail);
        topRow.Controls.Add(new ReportBranchPicker());

        var btnLoad = new Button { Text = "Load", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0, 2, 4, 2), Tag = "Primary" };
        var btnPrint = new Button { Text = "Print / PDF", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(4, 2, 4, 2) };
        var btnCsv = new Button { Text = "Export CSV", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(4, 2, 4, 2) };
        var btnExcel = new Button { Text = "Export Excel", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(4, 2, 4, 2) };

        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(0, 0, 0, 6)
        };
        actions.Controls.Add(btnLoad);
        actions.Controls.Add(btnPrint);
        actions.Controls.Add(btnCsv);
        actions.Controls.Add(btnExcel);
        actions.Controls.Add(_periodUsed);

        var head = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 1,
            RowCount = 2,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink
        };
        head.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        head.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        head.Controls.Add(topRow, 0, 0);
        head.Controls.Add(actions, 0, 1);

        _grid.Dock = DockStyle.Fill;
        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = false;
        _grid.RowHeadersVisible = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Particulars", HeaderText = "Particulars", FillWeight = 55 });
        // The column names "Amount" and "Compare" are looked up by name later, so renaming them
        // breaks UpdateCompareHeader.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Amount", HeaderText = "Amount (₹)", FillWeight = 20, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Compare", HeaderText = "Previous period (₹)", FillWeight = 20, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });
        _grid.CellFormatting += OnGridCellFormatting;
        // RowIndex is -1 when the column header is double-clicked; OnGridDoubleClick rejects that.
        _grid.CellDoubleClick += (_, e) => OnGridDoubleClick(e.RowIndex);

        var btnSource = new Button
        {
            Text = "Source transactions",
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            MinimumSize = new Size(160, 34),
            Margin = new Padding(0, 4, 8, 4),
            Tag = "Primary"
        };
        var drillPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(0, 6, 0, 0)
        };
        drillPanel.Controls.Add(btnSource);
        drillPanel.Controls.Add(new Label
        {
            Text = "Opens every sale, return, COGS, expense and income entry used in the statement for the current filters.",
            AutoSize = true,
            MaximumSize = new Size(720, 0),
            ForeColor = Color.DimGray,
            Padding = new Padding(8, 10, 0, 0)
        });

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(8)
        };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // The grid row takes all remaining height while the filter head and drill panel size to
        // their contents.
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.Controls.Add(head, 0, 0);
        layout.Controls.Add(_grid, 0, 1);
        layout.Controls.Add(drillPanel, 0, 2);
        Controls.Add(layout);

        // ConfigureAwait(true) keeps the continuation on the UI thread, which the grid and label
        // updates after the await require.
        btnLoad.Click += async (_, _) => await ReloadAsync().ConfigureAwait(true);
        btnPrint.Click += (_, _) => GridPrintHelper.PrintDataGridView(this, _grid, Text);
        btnCsv.Click += (_, _) => GridExportHelper.TryExportCsv(this, _grid, "profit-and-loss.csv");
        btnExcel.Click += (_, _) => GridExportHelper.TryExportExcel(this, _grid, "Profit & Loss", "profit-and-loss.xlsx");
        btnSource.Click += (_, _) => OpenSourceTransactions();
        _chkDetail.CheckedChanged += async (_, _) => await ReloadAsync().ConfigureAwait(true);

        // Theme and width helpers run after every control is added so they reach the whole tree.
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        GridScreenWidthHelper.ApplyMinimumFromControlRow(this, topRow, new Padding(8));
        GridScreenWidthHelper.ApplyForStandardGridScreen(this, new Padding(8), topRow);

        // Sets From to 1 April of the current financial-year start year and To to today, then
        // applies the filter mode before the first load.
        Load += async (_, _) =>
        {
            var fy = _period.CurrentFyStartYear;
            _period.From.Value = new DateTime(fy, 4, 1);
            _period.To.Value = IstTimeHelper.Today;
            _period.ApplyFilterMode();
            await ReloadAsync().ConfigureAwait(true);
        };
    }

    /// <summary>
    /// Builds the query, remembers it, fetches the statement and then rebuilds the grid, compare
    /// header and caption in that order.
    /// </summary>
    private async Task ReloadAsync()
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        var query = _period.ToDateQuery();
        // Any index other than 1 or 2, including -1 with nothing selected, falls back to
        // "prev_fy".
        query["compare"] = _cmbCompare.SelectedIndex switch
        {
            1 => "prev_month",
            2 => "none",
            _ => "prev_fy"
        };
        // Stored before the request, so a failed load still leaves these filters in place for the
        // drill-down actions.
        _lastQuery = new Dictionary<string, string>(query);
        var response = await _api.GetAsync("/finance/profit-loss", query: query).ConfigureAwait(true);
        // On failure the previous grid, header and caption remain unchanged; only the server's
        // message is shown.
        if (!response.Success || response.Data is not { } data)
        {
            MessageBox.Show(this, response.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        BindGrid(data);
        UpdateCompareHeader(data);
        UpdatePeriodCaption(data);
    }

    /// <summary>
    /// With both ends blank the caption is cleared; if only one end is present the arrow still
    /// appears with an empty side. A blank status drops the " · status" suffix.
    /// </summary>
    private void UpdatePeriodCaption(JsonElement data)
    {
        if (!data.TryGetProperty("summary", out var summary))
        {
            _periodUsed.Text = "";
            return;
        }

        var from = summary.TryGetProperty("periodFrom", out var pf) ? JsonDisplayHelper.ScalarToDisplayString(pf) : "";
        var to = summary.TryGetProperty("periodTo", out var pt) ? JsonDisplayHelper.ScalarToDisplayString(pt) : "";
        var status = summary.TryGetProperty("status", out var st) ? JsonDisplayHelper.ScalarToDisplayString(st) : "";
        _periodUsed.Text = string.IsNullOrWhiteSpace(from) && string.IsNullOrWhiteSpace(to)
            ? ""
            : $"Showing {from} → {to}{(string.IsNullOrWhiteSpace(status) ? "" : $" · {status}")}";
    }

    /// <summary>
    /// A comparison label of "Previous month" gives the header "Previous month (₹)"; a missing or
    /// blank label restores the default text.
    /// </summary>
    private void UpdateCompareHeader(JsonElement data)
    {
        if (data.TryGetProperty("summary", out var summary)
            && summary.TryGetProperty("comparison", out var comparison)
            && comparison.ValueKind == JsonValueKind.Object
            && comparison.TryGetProperty("label", out var label))
        {
            var text = JsonDisplayHelper.ScalarToDisplayString(label);
            _grid.Columns["Compare"].HeaderText = string.IsNullOrWhiteSpace(text) ? "Previous period (₹)" : $"{text} (₹)";
        }
        else
        {
            _grid.Columns["Compare"].HeaderText = "Previous period (₹)";
        }
    }

    private void OpenSourceTransactions()
    {
        // An empty query means no reload has run yet, so there is nothing to drill into.
        if (_lastQuery.Count == 0)
        {
            MessageBox.Show(this, "Load the statement first.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        ProfitLossDrillDownDialog.ShowSourceLedger(this, _api, _lastQuery);
    }

    /// <summary>
    /// Clears the grid, optionally lists branches, then walks sections and their lines, adding one
    /// row per shown line with its tag.
    /// </summary>
    private void BindGrid(JsonElement data)
    {
        _grid.Rows.Clear();

        // The branch block appears only when more than one branch is returned; a single-entry
        // array adds nothing.
        if (data.TryGetProperty("summary", out var summary)
            && summary.TryGetProperty("byBranch", out var branches)
            && branches.ValueKind == JsonValueKind.Array
            && branches.GetArrayLength() > 1)
        {
            AddHeaderRow("Each branch", "", "");
            foreach (var br in branches.EnumerateArray())
            {
                // A missing or null name shows "Branch", and a missing or non-numeric figure shows
                // 0.
                var name = br.TryGetProperty("branchName", out var bn) ? bn.GetString() ?? "Branch" : "Branch";
                var bProfit = br.TryGetProperty("netProfit", out var np) && np.TryGetDecimal(out var npv) ? npv : 0m;
                var bSales = br.TryGetProperty("netSales", out var ns) && ns.TryGetDecimal(out var nsv) ? nsv : 0m;
                // Branch rows reuse the columns: net sales goes under Amount and net profit under
                // the compare column.
                var branchRow = _grid.Rows.Add(name,
                    FormatDecimal(bSales),
                    FormatDecimal(bProfit));
                // Kind "branch" gets no special styling and never drills down.
                _grid.Rows[branchRow].Tag = new PlRowTag("branch", "", false);
            }

            AddHeaderRow("Combined", "", "");
        }

        // Without a sections array, only the branch rows, if any, remain in the grid.
        if (!data.TryGetProperty("sections", out var sections) || sections.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        // Comparison totals stay null when absent, which leaves the matching compare cell blank.
        decimal? prevSales = null;
        decimal? prevGross = null;
        decimal? prevOpex = null;
        decimal? prevNet = null;
        if (data.TryGetProperty("summary", out var sum)
            && sum.TryGetProperty("comparison", out var cmp)
            && cmp.ValueKind == JsonValueKind.Object)
        {
            if (cmp.TryGetProperty("netSales", out var ps) && ps.TryGetDecimal(out var psv)) prevSales = psv;
            if (cmp.TryGetProperty("grossProfit", out var pg) && pg.TryGetDecimal(out var pgv)) prevGross = pgv;
            if (cmp.TryGetProperty("totalOperatingExpenses", out var po) && po.TryGetDecimal(out var pov)) prevOpex = pov;
            if (cmp.TryGetProperty("netProfit", out var pn) && pn.TryGetDecimal(out var pnv)) prevNet = pnv;
        }

        foreach (var sec in sections.EnumerateArray())
        {
            if (sec.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            var section = sec.TryGetProperty("sectionName", out var sn) ? sn.GetString() ?? "" : "";
            // Sections with a blank name add no header row, but their lines are still listed.
            if (!string.IsNullOrWhiteSpace(section))
            {
                AddHeaderRow(section, "", "");
            }

            if (!sec.TryGetProperty("lines", out var linesEl) || linesEl.ValueKind != JsonValueKind.Array)
            {
                continue;
            }

            foreach (var line in linesEl.EnumerateArray())
            {
                if (line.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                // A line without "kind" counts as "item", so it is hidden when detail is off; this
                // test ignores case, while the subtotal check below and the styling match exactly.
                var kind = line.TryGetProperty("kind", out var kd) ? kd.GetString() ?? "item" : "item";
                if (!_chkDetail.Checked && kind.Equals("item", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Each indent level adds three spaces, so indent 2 prefixes six; zero or negative
                // adds none.
                var indent = line.TryGetProperty("indent", out var indEl) && indEl.TryGetInt32(out var indVal) ? indVal : 0;
                var label = line.TryGetProperty("label", out var lab) ? lab.GetString() ?? "" : "";
                var indentStr = indent > 0 ? new string(' ', indent * 3) : "";
                // "displayAmount" is preferred; otherwise "amount", and 0 when neither parses as a
                // decimal.
                var display = line.TryGetProperty("displayAmount", out var da) && da.TryGetDecimal(out var dav)
                    ? dav
                    : line.TryGetProperty("amount", out var am) && am.TryGetDecimal(out var amv) ? amv : 0m;
                var lineKey = line.TryGetProperty("lineKey", out var lk) ? lk.GetString() ?? "" : "";
                // Only a JSON true enables drill-down; strings such as "true" do not.
                var drill = line.TryGetProperty("drillDown", out var dd) && dd.ValueKind == JsonValueKind.True;

                var cmpText = "";
                // Only subtotal or total lines whose key is one of the four known totals get a
                // comparison figure; all other lines leave it blank.
                if (kind is "subtotal" or "total")
                {
                    cmpText = lineKey switch
                    {
                        "net_sales" when prevSales.HasValue => FormatDecimal(prevSales.Value),
                        "gross_profit" when prevGross.HasValue => FormatDecimal(prevGross.Value),
                        "total_opex" when prevOpex.HasValue => FormatDecimal(prevOpex.Value),
                        "net_profit" when prevNet.HasValue => FormatDecimal(prevNet.Value),
                        _ => ""
                    };
                }

                var rowIndex = _grid.Rows.Add(indentStr + label,
                    kind.Equals("subheader", StringComparison.OrdinalIgnoreCase) ? "" : FormatDecimal(display),
                    cmpText);
                _grid.Rows[rowIndex].Tag = new PlRowTag(
                    kind,
                    lineKey,
                    drill);
            }
        }
    }

    /// <summary>
    /// Tags the row as "section"; the cell formatter then blanks every column after the first, so
    /// amount and compare arguments never display.
    /// </summary>
    private void AddHeaderRow(string label, string amount, string compare)
    {
        var row = _grid.Rows.Add(label, amount, compare);
        _grid.Rows[row].Tag = new PlRowTag("section", "", false);
    }

    /// <summary>
    /// Styles rows by their tag kind: section and subheader rows bold on a light background,
    /// subtotal and total rows bold, and others unchanged.
    /// </summary>
    private void OnGridCellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
    {
        // Header-row formatting passes -1 and is left to the grid.
        if (e.RowIndex < 0)
        {
            return;
        }

        // Rows without a PlRowTag keep default formatting.
        if (_grid.Rows[e.RowIndex].Tag is not PlRowTag tag)
        {
            return;
        }

        // Guarantees a style object before fonts and colours are assigned.
        e.CellStyle ??= new DataGridViewCellStyle();
        if (tag.Kind is "section" or "subheader")
        {
            e.CellStyle.Font = new Font(_grid.Font, FontStyle.Bold);
            e.CellStyle.BackColor = Color.FromArgb(241, 245, 249);
        }
        else if (tag.Kind is "subtotal" or "total")
        {
            e.CellStyle.Font = new Font(_grid.Font, FontStyle.Bold);
        }

        // Section rows display only their label, whatever values the row holds.
        if (tag.Kind == "section" && e.ColumnIndex > 0)
        {
            e.Value = "";
        }
    }

    /// <summary>
    /// Opens the per-line drill-down with the last loaded filters, only for rows flagged for
    /// drill-down that carry a line key.
    /// </summary>
    private void OnGridDoubleClick(int rowIndex)
    {
        if (rowIndex < 0 || rowIndex >= _grid.Rows.Count)
        {
            return;
        }

        if (_grid.Rows[rowIndex].Tag is not PlRowTag tag || !tag.DrillDown || string.IsNullOrEmpty(tag.LineKey))
        {
            return;
        }

        ProfitLossDrillDownDialog.Show(this, _api, tag.LineKey, _lastQuery);
    }

    /// <summary>
    /// Per-row metadata: Kind selects styling, LineKey names the statement line for drill-down, and
    /// DrillDown gates the double-click.
    /// </summary>
    private sealed record PlRowTag(string Kind, string LineKey, bool DrillDown);

    /// <summary>
    /// Two decimals with current-culture grouping, so 1234.5 becomes "1,234.50" under a culture
    /// that groups with commas.
    /// </summary>
    private static string FormatDecimal(decimal d) => d.ToString("N2", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>Field name label for filter row.</summary>
    internal static Label FieldLabel(string text, int leftPad = 0) => new()
    {
        Text = text,
        AutoSize = true,
        Padding = new Padding(leftPad, 8, 4, 0),
        Margin = new Padding(0)
    };
}
