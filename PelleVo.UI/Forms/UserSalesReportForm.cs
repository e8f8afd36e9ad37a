/*
 * Shows a sales-by-user report in a paged, searchable grid, with the data fetched from the
 * reporting API. The constructor builds every control and wires local closures that share one set
 * of state: the loaded DataTable, the current page number and the user and customer lookup lists.
 * When the form loads, the lookups are fetched first to fill the two combos, then the report
 * itself; the Load button re-runs only the report query. The search box filters the already-loaded
 * table on the client, the pager slices that filtered result, and the exports use the same
 * filtered table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>Sales transactions by user.</summary>
public sealed class UserSalesReportForm : Form
{
    /// <summary>
    /// All state lives in locals captured by the nested functions and event handlers below, so the
    /// order in which handlers are attached matters less than the fact that every one of them reads
    /// the same variables.
    /// </summary>
    public UserSalesReportForm(DorreViaApiClient api)
    {
        Tag = "ReadOnlyDataOnly";
        Text = "Report — Sales by user";
        Width = 1280;
        Height = 720;

        var period = new ReportPeriodToolbar();
        var cmbMode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
        cmbMode.Items.AddRange(new object[] { "Detail", "Summary" });
        cmbMode.SelectedIndex = 0;
        var cmbUser = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDown,
            Width = 260,
            AutoCompleteMode = AutoCompleteMode.None,
            AutoCompleteSource = AutoCompleteSource.None,
        };
        var cmbCustomer = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDown,
            Width = 320,
            AutoCompleteMode = AutoCompleteMode.None,
            AutoCompleteSource = AutoCompleteSource.None,
        };
        // Filled by LoadLookupsAsync and used as the full source when a combo is filtered or
        // resolved; the "(All …)" items carry Id 0, which LoadAsync treats as no filter because
        // only positive ids are sent.
        var allUsers = new List<LookupPick>();
        var allCustomers = new List<LookupPick>();
        var allUsersItem = new LookupPick { Id = 0, Label = "(All users)", Name = "All users" };
        var allCustomersItem = new LookupPick { Id = 0, Label = "(All customers)", Name = "All customers" };
        // Re-entry guards for FilterCombo, passed by ref so each combo has its own flag while its
        // item list is being rebuilt.
        var userComboUpdating = false;
        var customerComboUpdating = false;
        var txtReportSearch = new TextBox { BorderStyle = BorderStyle.FixedSingle, Width = 300, Height = 34 };
        var grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells };
        var pager = new GridPaginationBar { Dock = DockStyle.Fill };
        var (lblT, lblP) = ReportFormUtil.CreateReportHeadingLabels();
        var lblSum = new Label
        {
            AutoSize = true,
            TextAlign = ContentAlignment.MiddleLeft,
            Tag = "Welcome",
            MaximumSize = new Size(2200, 0),
        };
        var textStack = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            Padding = new Padding(0, 2, 0, 8),
        };
        lblT.AutoSize = true;
        lblP.AutoSize = true;
        textStack.Controls.Add(lblT);
        textStack.Controls.Add(lblP);
        textStack.Controls.Add(lblSum);

        // The full, unfiltered result of the last successful load, or null after a failure or a
        // response with no rows array; gpage is the 1-based page shown.
        DataTable? all = null;
        var gpage = 1;
        SearchDebounceHelper? searchDeb = null;

        // Redraws from memory only: it applies the search text to the whole table, then slices out
        // the current page. The pager receives the total that Slice reports for the filtered
        // table, so a search shrinks the page count.
        void RenderGridPage()
        {
            var filtered = ReportDataFilterHelper.FilterRows(all, txtReportSearch.Text);
            // When there is nothing to filter, the grid is cleared and the pager is set to page 1
            // with zero rows.
            if (filtered == null)
            {
                grid.DataSource = null;
                pager.SetClientPageInfo(1, 0, pager.PageSize);
                return;
            }
            var pageSize = pager.PageSize;
            grid.DataSource = ClientPagedTable.Slice(filtered, gpage, pageSize, out _, out var totalCount);
            pager.SetClientPageInfo(gpage, totalCount, pageSize);
        }

        // Page changes only re-slice the in-memory table; no API call is made.
        pager.PageRequested += (_, p) =>
        {
            gpage = p;
            RenderGridPage();
        };
        // A new page size resets to page 1, because the old page number may lie past the end of
        // the new page count.
        pager.PageSizeChanged += (_, _) =>
        {
            gpage = 1;
            RenderGridPage();
        };
        // Each render assigns a new DataSource, which regenerates the columns, so headers and
        // number formatting have to be reapplied after every binding.
        grid.DataBindingComplete += (_, _) =>
        {
            DataGridViewPresentationHelper.ApplyFriendlyHeaders(grid);
            if (grid.Columns.Contains("Amount"))
            {
                grid.Columns["Amount"]!.DefaultCellStyle.Format = "N2";
                grid.Columns["Amount"]!.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            }
            if (grid.Columns.Contains("LineCount"))
            {
                grid.Columns["LineCount"]!.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            }
        };

        // Sets the bearer token before each request. Entries whose id is 0 or less are dropped. On
        // failure both lists stay empty and each combo still gets its "(All …)" item.
        async Task LoadLookupsAsync()
        {
            api.SetBearerToken(SessionContext.BearerToken);
            var lk = await api.GetAsync("/reports/user-sales/lookups").ConfigureAwait(true);
            allUsers.Clear();
            allCustomers.Clear();
            if (lk.Success && lk.Data is { } ld)
            {
                if (ld.TryGetProperty("users", out var users) && users.ValueKind == JsonValueKind.Array)
                {
                    foreach (var u in users.EnumerateArray())
                    {
                        var id = GetInt(u);
                        var n = u.TryGetProperty("name", out var un) && un.ValueKind == JsonValueKind.String ? un.GetString() ?? "" : "";
                        if (id > 0) allUsers.Add(new LookupPick { Id = id, Label = n, Name = n });
                    }
                }
                if (ld.TryGetProperty("customers", out var custs) && custs.ValueKind == JsonValueKind.Array)
                {
                    foreach (var c in custs.EnumerateArray())
                    {
                        var id = GetInt(c);
                        var n = c.TryGetProperty("name", out var cn) && cn.ValueKind == JsonValueKind.String ? cn.GetString() ?? "" : "";
                        var code = c.TryGetProperty("code", out var cd) && cd.ValueKind == JsonValueKind.String ? (cd.GetString() ?? "").Trim() : "";
                        var mobile = c.TryGetProperty("mobile", out var cm) && cm.ValueKind == JsonValueKind.String ? (cm.GetString() ?? "").Trim() : "";
                        if (id > 0)
                        {
                            // For example, code "C01" and name "Acme" give the label "C01 — Acme";
                            // a blank code leaves just the name.
                            var label = string.IsNullOrWhiteSpace(code) ? n : $"{code} — {n}";
                            allCustomers.Add(new LookupPick { Id = id, Label = label, Code = code, Name = n, Mobile = mobile });
                        }
                    }
                }
            }
            PopulateCombo(cmbUser, allUsers, allUsersItem);
            PopulateCombo(cmbCustomer, allCustomers, allCustomersItem);
            // Dropdowns are made wider than the boxes (at least 360 and 480 pixels) so long labels
            // stay readable.
            cmbUser.DropDownWidth = Math.Max(360, cmbUser.Width + 80);
            cmbCustomer.DropDownWidth = Math.Max(480, cmbCustomer.Width + 120);
        }

        // Builds the query from the period toolbar, the view mode and the two lookup ids. Typed
        // text in the combos is committed first, so a partly typed name still turns into an id
        // before the request is sent.
        async Task LoadAsync()
        {
            api.SetBearerToken(SessionContext.BearerToken);
            var q = period.ToDateQuery();
            q["mode"] = cmbMode.SelectedIndex == 1 ? "SUMMARY" : "DETAIL";
            ResolveComboSelection(cmbUser, allUsers, allUsersItem);
            ResolveComboSelection(cmbCustomer, allCustomers, allCustomersItem);
            var userId = ResolveComboId(cmbUser, allUsers);
            var customerId = ResolveComboId(cmbCustomer, allCustomers);
            if (userId > 0) q["userId"] = userId.ToString();
            if (customerId > 0) q["customerId"] = customerId.ToString();
            var res = await api.GetAsync("/reports/user-sales", default, q).ConfigureAwait(true);
            // The API message goes into the title label and the grid is emptied, so rows from an
            // earlier load are not left on screen.
            if (!res.Success || res.Data is not { } d)
            {
                lblT.Text = res.Message;
                lblP.Text = "";
                lblSum.Text = "";
                all = null;
                RenderGridPage();
                return;
            }
            lblT.Text = d.TryGetProperty("report", out var rep) && rep.ValueKind == JsonValueKind.String ? rep.GetString() ?? "Sales by user" : "Sales by user";
            lblP.Text = "Period: " + (d.TryGetProperty("from", out var f) ? JsonDisplayHelper.ScalarToDisplayString(f) : "") + " → "
                        + (d.TryGetProperty("to", out var t) ? JsonDisplayHelper.ScalarToDisplayString(t) : "");
            // Row and line counts are shown as the server sent them, defaulting to "0"; the sales
            // total goes through GetDecimal and shows 0.00 when it is missing or cannot be parsed.
            var rc = d.TryGetProperty("rowCount", out var rcE) ? JsonDisplayHelper.ScalarToDisplayString(rcE) : "0";
            var tl = d.TryGetProperty("totalLineCount", out var tlE) ? JsonDisplayHelper.ScalarToDisplayString(tlE) : "0";
            lblSum.Text = $"Rows: {rc}  ·  Lines: {tl}  ·  Sales: {GetDecimal(d, "totalSalesAmount"):N2}";
            if (d.TryGetProperty("rows", out var rows) && rows.ValueKind == JsonValueKind.Array)
            {
                // A fresh result always starts at page 1.
                all = JsonGridHelper.JsonArrayToDataTable(rows);
                gpage = 1;
                RenderGridPage();
            }
            else
            {
                all = null;
                RenderGridPage();
            }
        }

        // Exports take every row that matches the search, not just the visible page.
        DataTable? FilteredForExport() => ReportDataFilterHelper.FilterRows(all, txtReportSearch.Text);

        // Typing narrows the dropdown list; leaving the box or pressing Enter commits the text to
        // a single lookup item.
        cmbUser.TextUpdate += (_, _) => FilterCombo(cmbUser, allUsers, allUsersItem, ref userComboUpdating);
        cmbCustomer.TextUpdate += (_, _) => FilterCombo(cmbCustomer, allCustomers, allCustomersItem, ref customerComboUpdating);
        cmbUser.Leave += (_, _) => ResolveComboSelection(cmbUser, allUsers, allUsersItem);
        cmbCustomer.Leave += (_, _) => ResolveComboSelection(cmbCustomer, allCustomers, allCustomersItem);
        cmbUser.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter)
                return;
            // The Enter key is consumed here, so the key press goes no further than committing the
            // selection.
            e.Handled = true;
            e.SuppressKeyPress = true;
            ResolveComboSelection(cmbUser, allUsers, allUsersItem);
        };
        cmbCustomer.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter)
                return;
            e.Handled = true;
            e.SuppressKeyPress = true;
            ResolveComboSelection(cmbCustomer, allCustomers, allCustomersItem);
        };

        var btn = new Button { Text = "Load", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Tag = "Primary" };
        btn.Click += async (_, _) => await LoadAsync().ConfigureAwait(true);
        var btnC = new Button { Text = "Export CSV", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        btnC.Click += (_, _) => GridExportHelper.TryExportCsv(this, grid, FilteredForExport(), "sales-by-user.csv");
        var btnE = new Button { Text = "Export Excel", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        btnE.Click += (_, _) => GridExportHelper.TryExportExcel(this, grid, FilteredForExport(), "Sales by user", "sales-by-user.xlsx");
        var btnPrint = new Button { Text = "Print", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        btnPrint.Click += (_, _) => GridPrintHelper.PrintDataGridView(this, grid, Text);

        var flow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            WrapContents = true,
            Padding = new Padding(0, 4, 0, 0),
        };
        flow.Controls.Add(new Label { Text = "View", AutoSize = true, Padding = new Padding(0, 8, 8, 0) });
        flow.Controls.Add(cmbMode);
        flow.Controls.Add(new Label { Text = "User", AutoSize = true, Padding = new Padding(12, 8, 8, 0) });
        flow.Controls.Add(cmbUser);
        flow.Controls.Add(new Label { Text = "Customer", AutoSize = true, Padding = new Padding(12, 8, 8, 0) });
        flow.Controls.Add(cmbCustomer);

        var searchRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            WrapContents = true,
            Padding = new Padding(0, 4, 0, 0),
        };
        searchRow.Controls.Add(new Label { Text = "Search", AutoSize = true, Padding = new Padding(0, 8, 8, 0) });
        searchRow.Controls.Add(txtReportSearch);
        searchRow.Controls.AddRange(new Control[] { btn, btnC, btnE, btnPrint });

        var body = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 3,
            ColumnCount = 1,
        };
        body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        body.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        // Fixed-height bottom row for the pager; the grid takes all remaining height.
        body.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        body.Controls.Add(textStack, 0, 0);
        body.Controls.Add(grid, 0, 1);
        body.Controls.Add(pager, 0, 2);

        var (root, top) = ReportFormUtil.BuildRootWithTop();
        top.RowCount = 4;
        top.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        top.Controls.Add(period.Top, 0, 0);
        top.Controls.Add(flow, 0, 1);
        top.Controls.Add(searchRow, 0, 2);
        root.Controls.Add(top, 0, 0);
        root.Controls.Add(body, 0, 1);
        Controls.Add(root);

        // After 380 ms without typing, the search re-filters from page 1 locally.
        searchDeb = new SearchDebounceHelper(txtReportSearch, () =>
        {
            gpage = 1;
            RenderGridPage();
        }, 380);
        // The debounce helper is disposed when the form closes.
        FormClosed += (_, _) => searchDeb.Dispose();
        Load += async (_, _) =>
        {
            // Lookups are awaited first so the combos already hold their lists when LoadAsync
            // resolves their selections.
            await LoadLookupsAsync().ConfigureAwait(true);
            await LoadAsync().ConfigureAwait(true);
        };
        // The theme is applied after the controls are built, so it reaches every control in the
        // form.
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        ReportFormUtil.ApplyTitleTheme(lblT, SessionContext.CurrentTheme);
        period.ApplyFilterMode();
        GridScreenWidthHelper.ApplyMinimumFromControlRow(this, top, root.Padding);
        GridScreenWidthHelper.ApplyForStandardGridScreen(
            this,
            root.Padding,
            null,
            new[] { pager });
    }

    /// <summary>
    /// A lookup entry for a user or customer. ToString returns Label, which is the text the
    /// ComboBox displays and the text that FilterCombo and ResolveComboSelection compare against.
    /// </summary>
    private sealed class LookupPick
    {
        public int Id { get; init; }
        public string Label { get; init; } = "";
        public string Code { get; init; } = "";
        public string Name { get; init; } = "";
        public string Mobile { get; init; } = "";

        public override string ToString() => Label;

        /// <summary>
        /// Empty or whitespace queries match everything; otherwise it does a case-insensitive
        /// substring test over label, code, name and mobile, so "555" can find a customer by phone
        /// number.
        /// </summary>
        public bool Matches(string query)
        {
            if (string.IsNullOrWhiteSpace(query))
                return true;
            return Label.Contains(query, StringComparison.OrdinalIgnoreCase)
                   || Code.Contains(query, StringComparison.OrdinalIgnoreCase)
                   || Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                   || Mobile.Contains(query, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Reads a numeric JSON property. A JSON number is read directly; anything else is parsed from
    /// its text with invariant culture and NumberStyles.Any, so a string "1,234.50" gives 1234.50.
    /// A missing or unparsable property gives 0.
    /// </summary>
    internal static decimal GetDecimal(JsonElement data, string name) =>
        data.TryGetProperty(name, out var p)
            ? p.ValueKind == JsonValueKind.Number && p.TryGetDecimal(out var d)
                ? d
                : decimal.TryParse(p.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var d2)
                    ? d2
                    : 0m
            : 0m;

    /// <summary>
    /// Reads the "id" property the same way: the number 42 or the string "42" both give 42, and a
    /// missing or unparsable id gives 0, which the lookup loader then drops.
    /// </summary>
    internal static int GetInt(JsonElement row) =>
        row.TryGetProperty("id", out var id)
            ? id.ValueKind == JsonValueKind.Number && id.TryGetInt32(out var v)
                ? v
                : int.TryParse(id.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var v2)
                    ? v2
                    : 0
            : 0;

    /// <summary>
    /// Tries, in this order: the selected item, an exact label among the current items, an exact
    /// label, code or name in the full source, and then the first substring match. Empty text gives
    /// 0. Typed text "(All users)" matches the All item's label among the items and so also gives
    /// 0.
    /// </summary>
    private static int ResolveComboId(ComboBox combo, IReadOnlyList<LookupPick> source)
    {
        if (combo.SelectedItem is LookupPick selected)
            return selected.Id;
        var text = combo.Text.Trim();
        if (text.Length == 0)
            return 0;
        foreach (var item in combo.Items)
        {
            if (item is LookupPick p && string.Equals(p.Label, text, StringComparison.OrdinalIgnoreCase))
                return p.Id;
        }
        var match = source.FirstOrDefault(p =>
            string.Equals(p.Label, text, StringComparison.OrdinalIgnoreCase)
            || string.Equals(p.Code, text, StringComparison.OrdinalIgnoreCase)
            || string.Equals(p.Name, text, StringComparison.OrdinalIgnoreCase));
        if (match != null)
            return match.Id;
        return source.FirstOrDefault(p => p.Matches(text))?.Id ?? 0;
    }

    /// <summary>
    /// Rebuilds the list as the All item plus at most 100 matches. Text that starts with "(All" is
    /// treated as an empty query and lists everyone. Clearing the items disturbs the typed text and
    /// the caret, so both are saved first and restored afterwards.
    /// </summary>
    private static void FilterCombo(
        ComboBox combo,
        IReadOnlyList<LookupPick> source,
        LookupPick allItem,
        ref bool guard)
    {
        if (guard)
            return;
        var currentText = combo.Text;
        var selStart = combo.SelectionStart;
        guard = true;
        try
        {
            combo.BeginUpdate();
            combo.Items.Clear();
            combo.Items.Add(allItem);
            var query = currentText.Trim();
            var filtered = query.Length == 0 || query.StartsWith("(All", StringComparison.OrdinalIgnoreCase)
                ? source
                : source.Where(x => x.Matches(query));
            foreach (var item in filtered.Take(100))
                combo.Items.Add(item);
            // A count above 1 means at least one match besides the All item; an empty box keeps
            // the list open so the whole list stays visible.
            combo.DroppedDown = combo.Items.Count > 1 || query.Length == 0;
            combo.Text = currentText;
            // Clamps the saved caret position to the restored text length.
            combo.SelectionStart = Math.Min(Math.Max(selStart, 0), combo.Text.Length);
            combo.SelectionLength = 0;
            combo.Cursor = Cursors.Default;
        }
        finally
        {
            combo.EndUpdate();
            // The guard is cleared in finally, so a failure during the rebuild does not leave the
            // combo unable to filter again.
            guard = false;
        }
    }

    /// <summary>
    /// Resets the combo to the All item followed by the whole source and selects index 0, the All
    /// item, which removes the filter.
    /// </summary>
    private static void PopulateCombo(
        ComboBox combo,
        IReadOnlyList<LookupPick> source,
        LookupPick allItem)
    {
        combo.BeginUpdate();
        try
        {
            combo.Items.Clear();
            combo.Items.Add(allItem);
            foreach (var item in source)
                combo.Items.Add(item);
            combo.SelectedIndex = 0;
        }
        finally
        {
            combo.EndUpdate();
        }
    }

    /// <summary>
    /// Commits free text to a single item. Empty text, or text starting with "(All", resets to All.
    /// The current selection is kept while it still matches the text; otherwise it looks for an
    /// exact label, code or name, then for the first substring match. With no match the combo falls
    /// back to All, so unknown text never filters the report.
    /// </summary>
    private static void ResolveComboSelection(
        ComboBox combo,
        IReadOnlyList<LookupPick> source,
        LookupPick allItem)
    {
        var text = combo.Text.Trim();
        if (text.Length == 0 || text.StartsWith("(All", StringComparison.OrdinalIgnoreCase))
        {
            PopulateCombo(combo, source, allItem);
            return;
        }
        LookupPick? match = null;
        if (combo.SelectedItem is LookupPick selected && selected.Id > 0 && selected.Matches(text))
            match = selected;
        match ??= source.FirstOrDefault(p =>
            string.Equals(p.Label, text, StringComparison.OrdinalIgnoreCase)
            || string.Equals(p.Code, text, StringComparison.OrdinalIgnoreCase)
            || string.Equals(p.Name, text, StringComparison.OrdinalIgnoreCase));
        match ??= source.FirstOrDefault(p => p.Matches(text));
        if (match == null)
        {
            PopulateCombo(combo, source, allItem);
            return;
        }
        // When the match is not in the current filtered list, the list is narrowed to All plus the
        // match so that SelectedItem can point at it.
        if (!combo.Items.Contains(match))
        {
            combo.Items.Clear();
            combo.Items.Add(allItem);
            combo.Items.Add(match);
        }
        combo.SelectedItem = match;
        combo.DroppedDown = false;
    }
}
