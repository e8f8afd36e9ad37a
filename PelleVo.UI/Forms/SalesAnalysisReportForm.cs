/*
 * A WinForms report window that loads client-wise or product-wise sales from the API, shows the
 * period and totals in heading labels, and lets the user search, page, export and print the
 * returned rows. The constructor builds every control and wires local functions that share
 * captured state: the loaded table `all` and the current page `gpage`. Each view change (new data,
 * search text, page or page size) goes through ApplyGridSearchAndPage, which filters the full
 * table and then binds one page to the grid. When the form loads, the party list is refreshed
 * before the first report fetch. After that, only the Load button fetches data again.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>
/// One form drives both report modes (Client-wise: "/reports/client-sales" +
/// "/reports/client-sales/lookups"; Product-wise: "/reports/product-sales").
/// </summary>
public sealed class SalesAnalysisReportForm : Form
{
    /// <summary>
    /// Placeholder first entry of the party combo. It is a plain string, not a PartyPick, so
    /// choosing it never adds a partyId to the query.
    /// </summary>
    private const string AllParties = "All parties";

    /// <summary>
    /// Pairs a lookup id with its display label; the combo box shows ToString, so the label is what
    /// the user sees.
    /// </summary>
    private sealed class PartyPick
    {
        public PartyPick(int id, string label)
        {
            Id = id;
            Label = label;
        }

        public int Id { get; }
        public string Label { get; } = "";
        public override string ToString() => Label;
    }

    public SalesAnalysisReportForm(DorreViaApiClient api, bool clientWise)
    {
        Tag = "ReadOnlyDataOnly";
        string reportName = clientWise ? "Client-wise sales" : "Product-wise sales";
        string endpoint = clientWise ? "/reports/client-sales" : "/reports/product-sales";
        string fileStem = clientWise ? "client-wise-sales" : "product-wise-sales";
        Text = "Report — " + reportName;
        Width = 1280;
        Height = 720;

        var period = new ReportPeriodToolbar();
        // Party-type (customers/dealers/both) or item-kind filter, respectively.
        var cmbPrimary = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
        // Client-wise only: payment status + party chooser (hidden on Product-wise).
        var cmbStatus = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 210, Visible = clientWise };
        var cmbParty = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260, Visible = clientWise };
        // Item order matters because PartyTypeCode and PaymentStatusCode map selected indexes, not
        // text, to API codes.
        if (clientWise)
        {
            cmbPrimary.Items.AddRange(new object[] { "Customers and dealers", "Customers only", "Dealers only" });
            cmbStatus.Items.AddRange(new object[] { "All bills", "Paid", "Partially paid", "Unpaid", "Any credit due" });
            cmbStatus.SelectedIndex = 0;
        }
        else
        {
            cmbPrimary.Items.AddRange(new object[] { "All products", "Products only", "Finished products only" });
        }
        // This runs before the SelectedIndexChanged handler is attached further down, so it does
        // not trigger a party refresh; the Load handler does the first one.
        cmbPrimary.SelectedIndex = 0;

        var txtReportSearch = new TextBox
        {
            BorderStyle = BorderStyle.FixedSingle,
            Width = 300,
            Height = 34
        };

        // Full, unfiltered table from the last successful load. It is null after a failed load or
        // when the response has no rows array, and ApplyGridSearchAndPage then clears the grid.
        DataTable? all = null;
        var grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells
        };
        var pager = new GridPaginationBar { Dock = DockStyle.Fill };
        // One-based page number. It is reset to 1 on new data, a page-size change and every
        // debounced search.
        int gpage = 1;

        // Filters the whole loaded table by the search text, then slices out page gpage. The slice
        // also yields the total row count, which the pager uses to size its page range.
        void ApplyGridSearchAndPage()
        {
            DataTable? filtered = ReportDataFilterHelper.FilterRows(all, txtReportSearch.Text);
            // Null here means nothing is loaded, so the pager is set to page 1 with zero rows.
            if (filtered is null)
            {
                grid.DataSource = null;
                pager.SetClientPageInfo(1, 0, pager.PageSize);
                return;
            }
            int ps = pager.PageSize;
            DataTable chunk = ClientPagedTable.Slice(filtered, gpage, ps, out _, out int total);
            grid.DataSource = chunk;
            pager.SetClientPageInfo(gpage, total, ps);
        }

        pager.PageRequested += (_, p) =>
        {
            gpage = p;
            ApplyGridSearchAndPage();
        };
        pager.PageSizeChanged += (_, _) =>
        {
            gpage = 1;
            ApplyGridSearchAndPage();
        };
        // Fires after every DataSource change, including each page switch, so formatting and
        // hidden columns are reapplied to every new chunk.
        grid.DataBindingComplete += (_, _) =>
        {
            DataGridViewPresentationHelper.ApplyFriendlyHeaders(grid);
            // Client and product rows carry different columns, so each name is checked before it
            // is formatted as two-decimal, right-aligned money.
            foreach (string name in new[] { "TaxableAmount", "TotalAmount", "BillAmount", "PaidAmount", "CreditAmount", "OriginalCreditAmount" })
            {
                if (grid.Columns.Contains(name))
                {
                    grid.Columns[name].DefaultCellStyle.Format = "N2";
                    grid.Columns[name].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                }
            }
            // Kept in the export data but hidden from the on-screen grid.
            if (grid.Columns.Contains("InvoiceId"))
            {
                grid.Columns["InvoiceId"].Visible = false;
            }

            if (grid.Columns.Contains("OriginalCreditAmount"))
            {
                grid.Columns["OriginalCreditAmount"].Visible = false;
            }

            // CategoryName and Uom are hidden only in product mode; they stay in the table that
            // the export buttons receive.
            if (!clientWise)
            {
                foreach (string name in new[] { "CategoryName", "Uom" })
                {
                    if (grid.Columns.Contains(name))
                    {
                        grid.Columns[name].Visible = false;
                    }
                }
            }
        };

        var (lblT, lblP) = ReportFormUtil.CreateReportHeadingLabels();
        var lblSum = new Label { AutoSize = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Tag = "Welcome", MaximumSize = new System.Drawing.Size(2200, 0) };

        var titleBlock = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            Padding = new Padding(0, 2, 0, 8)
        };
        lblT.AutoSize = true;
        lblP.AutoSize = true;
        titleBlock.Controls.Add(lblT);
        titleBlock.Controls.Add(lblP);
        titleBlock.Controls.Add(lblSum);

        var flowFilters = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, Padding = new Padding(0, 4, 0, 0) };
        flowFilters.Controls.Add(new Label { Text = clientWise ? "Party type" : "Product type", AutoSize = true, Padding = new Padding(0, 8, 8, 0) });
        flowFilters.Controls.Add(cmbPrimary);
        if (clientWise)
        {
            flowFilters.Controls.Add(new Label { Text = "Payment status", AutoSize = true, Padding = new Padding(12, 8, 8, 0) });
            flowFilters.Controls.Add(cmbStatus);
            flowFilters.Controls.Add(new Label { Text = "Party name", AutoSize = true, Padding = new Padding(12, 8, 8, 0) });
            flowFilters.Controls.Add(cmbParty);
        }

        var flowActions = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, Padding = new Padding(0, 4, 0, 0) };
        flowActions.Controls.Add(new Label { Text = "Search", AutoSize = true, Padding = new Padding(0, 8, 8, 0) });
        flowActions.Controls.Add(txtReportSearch);
        var btnLoad = new Button { Text = "Load", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Tag = "Primary" };
        var btnCsv = new Button { Text = "Export CSV", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var btnExcel = new Button { Text = "Export Excel", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var btnPrint = new Button { Text = "Print", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        flowActions.Controls.AddRange(new Control[] { btnLoad, btnCsv, btnExcel, btnPrint });

        // Three rows: auto-sized headings, a grid filling the remaining height, and a pager fixed
        // at 52 pixels.
        var grid_layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1 };
        grid_layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        grid_layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        grid_layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52F));
        grid_layout.Controls.Add(titleBlock, 0, 0);
        grid_layout.Controls.Add(grid, 0, 1);
        grid_layout.Controls.Add(pager, 0, 2);

        // root stacks the period, filter and action rows above the grid section held by outer.
        var (outer, root) = ReportFormUtil.BuildRootWithTop();
        root.RowCount = 4;
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        root.Controls.Add(period.Top, 0, 0);
        root.Controls.Add(flowFilters, 0, 1);
        root.Controls.Add(flowActions, 0, 2);
        outer.Controls.Add(root, 0, 0);
        outer.Controls.Add(grid_layout, 0, 1);
        Controls.Add(outer);

        // Resets the party combo to just AllParties. It then fills the combo from the lookups
        // endpoint, but only in client mode with a specific party type selected. A failed lookup
        // returns quietly, which leaves AllParties as the only choice.
        async Task RefreshPartiesAsync()
        {
            cmbParty.Items.Clear();
            cmbParty.Items.Add(AllParties);
            cmbParty.SelectedIndex = 0;
            string kind = PartyTypeCode();
            // In product mode, or when both party types are selected, there is nothing to pick, so
            // the combo is hidden.
            if (!clientWise || kind == "ALL")
            {
                cmbParty.Visible = false;
                return;
            }

            cmbParty.Visible = true;
            // The session token is set again before each call, as LoadAsync also does.
            api.SetBearerToken(SessionContext.BearerToken);
            var lookups = await api.GetAsync("/reports/client-sales/lookups").ConfigureAwait(true);
            if (!lookups.Success || lookups.Data is not { } lookupRoot)
            {
                return;
            }

            // Dealer mode reads the "dealers" array; any other non-ALL code (customers only) reads
            // "customers".
            string field = kind == "DEALER" ? "dealers" : "customers";
            if (lookupRoot.TryGetProperty(field, out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in arr.EnumerateArray())
                {
                    // A missing, non-integer or non-positive id becomes 0 and the entry is
                    // skipped.
                    long id = el.TryGetProperty("id", out var idEl) && idEl.TryGetInt64(out var pi) ? pi : 0;
                    if (id <= 0)
                    {
                        continue;
                    }

                    // String values are read directly, other JSON kinds use their raw text, and a
                    // missing property gives "". With code "C01" and name "Acme" the label is "C01
                    // — Acme"; with an empty code it is just the name.
                    string code = el.TryGetProperty("code", out var codeEl) ? (codeEl.ValueKind == JsonValueKind.String ? codeEl.GetString() : codeEl.ToString()) ?? "" : "";
                    string name = el.TryGetProperty("name", out var nameEl) ? (nameEl.ValueKind == JsonValueKind.String ? nameEl.GetString() : nameEl.ToString()) ?? "" : "";
                    cmbParty.Items.Add(new PartyPick((int)id, string.IsNullOrEmpty(code) ? name : code + " — " + name));
                }
            }
        }

        // The same combo serves both modes, so one index maps to different codes. For example,
        // index 2 yields "DEALER" in client mode and "FINISHED_PRODUCT" in product mode.
        string PartyTypeCode() => cmbPrimary.SelectedIndex switch
        {
            1 => clientWise ? "CUSTOMER" : "PRODUCT",
            2 => clientWise ? "DEALER" : "FINISHED_PRODUCT",
            _ => "ALL"
        };

        // Index 4, "Any credit due", maps to CREDIT; index 0 and any unselected state give ALL.
        string PaymentStatusCode() => cmbStatus.SelectedIndex switch
        {
            1 => "PAID",
            2 => "PARTIAL",
            3 => "UNPAID",
            4 => "CREDIT",
            _ => "ALL"
        };

        // Builds the query from the period dates plus the mode's filter codes, fetches the report,
        // fills the heading labels and replaces the loaded table.
        async Task LoadAsync()
        {
            api.SetBearerToken(SessionContext.BearerToken);
            Dictionary<string, string> q = period.ToDateQuery();
            // The key name depends on the mode: partyType for clients, itemKind for products.
            q[clientWise ? "partyType" : "itemKind"] = PartyTypeCode();
            if (clientWise)
            {
                q["paymentStatus"] = PaymentStatusCode();
                // partyId is sent only when a specific party type is chosen and a real PartyPick
                // with a positive id is selected.
                if (PartyTypeCode() != "ALL" && cmbParty.SelectedItem is PartyPick pick && pick.Id > 0)
                {
                    q["partyId"] = pick.Id.ToString(CultureInfo.InvariantCulture);
                }
            }

            var resp = await api.GetAsync(endpoint, default, q).ConfigureAwait(true);
            // On failure the API message replaces the title, the period and summary labels are
            // cleared, and the grid is emptied.
            if (!resp.Success || resp.Data is not { } data)
            {
                lblT.Text = resp.Message;
                lblP.Text = "";
                lblSum.Text = "";
                all = null;
                ApplyGridSearchAndPage();
                return;
            }

            // Uses the server's report name when it is a string; otherwise falls back to the local
            // name.
            lblT.Text = data.TryGetProperty("report", out var rn) && rn.ValueKind == JsonValueKind.String ? rn.GetString() ?? reportName : reportName;
            lblP.Text = "Period: " + (data.TryGetProperty("from", out var fr) ? JsonDisplayHelper.ScalarToDisplayString(fr) : "") + " → " + (data.TryGetProperty("to", out var tr) ? JsonDisplayHelper.ScalarToDisplayString(tr) : "");
            if (clientWise)
            {
                string bills = data.TryGetProperty("invoiceCount", out var bc) ? JsonDisplayHelper.ScalarToDisplayString(bc) : "0";
                // Missing totals show as 0.00 because Num returns zero for absent properties.
                lblSum.Text = "Bills: " + bills + "  ·  Sales: " + Num(data, "totalSalesAmount").ToString("N2") + "  ·  Paid: " + Num(data, "totalPaidAmount").ToString("N2") + "  ·  Credit due: " + Num(data, "totalCreditAmount").ToString("N2");
            }
            else
            {
                string rows = data.TryGetProperty("rowCount", out var rc) ? JsonDisplayHelper.ScalarToDisplayString(rc) : "0";
                // Quantities keep up to four decimals without padding; for example, 12.5 displays
                // as "12.5" and 3 as "3".
                lblSum.Text = "Rows: " + rows + "  ·  Qty sold: " + Num(data, "totalSalesQty").ToString("0.####") + "  ·  Sales: " + Num(data, "totalSalesAmount").ToString("N2");
            }

            // The product table is re-sorted on the client before paging, and the view returns to
            // page 1 for the new data.
            if (data.TryGetProperty("rows", out var rows_el) && rows_el.ValueKind == JsonValueKind.Array)
            {
                all = JsonGridHelper.JsonArrayToDataTable(rows_el);
                if (!clientWise)
                {
                    all = SortItemDataTable(all);
                }

                gpage = 1;
                ApplyGridSearchAndPage();
            }
            else
            {
                all = null;
                ApplyGridSearchAndPage();
            }
        }

        // Returns every row that matches the search across all pages, so exports ignore paging but
        // respect the search.
        DataTable? CurrentExportView()
        {
            return ReportDataFilterHelper.FilterRows(all, txtReportSearch.Text);
        }

        btnLoad.Click += async (_, _) => await LoadAsync().ConfigureAwait(true);
        // Changing the party or product type only refreshes the party list; the report itself
        // reloads only on Load.
        cmbPrimary.SelectedIndexChanged += async (_, _) => await RefreshPartiesAsync().ConfigureAwait(true);
        btnCsv.Click += (_, _) => GridExportHelper.TryExportCsv(this, grid, CurrentExportView(), fileStem + ".csv");
        btnExcel.Click += (_, _) => GridExportHelper.TryExportExcel(this, grid, CurrentExportView(), reportName, fileStem + ".xlsx");
        btnPrint.Click += (_, _) => GridPrintHelper.PrintDataGridView(this, grid, Text);

        // Each debounced change to the search text returns to page 1 before the grid is
        // refiltered.
        var searchDeb = new SearchDebounceHelper(txtReportSearch, () =>
        {
            gpage = 1;
            ApplyGridSearchAndPage();
        }, 380);
        // The debounce helper lives as long as the form and is disposed when the form closes.
        FormClosed += (_, _) => searchDeb.Dispose();

        // Parties are refreshed before the first fetch, so LoadAsync sees a populated or hidden
        // party combo.
        Load += async (_, _) =>
        {
            await RefreshPartiesAsync().ConfigureAwait(true);
            await LoadAsync().ConfigureAwait(true);
        };
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        ReportFormUtil.ApplyTitleTheme(lblT, SessionContext.CurrentTheme);
        period.ApplyFilterMode();
        // Width rules are applied after all controls are in place, because they measure the filled
        // control rows.
        GridScreenWidthHelper.ApplyMinimumFromControlRow(this, root, outer.Padding);
        GridScreenWidthHelper.ApplyForStandardGridScreen(this, outer.Padding, null, pager);
    }

    /// <summary>
    /// Reads a numeric total: a missing property gives 0, a JSON number is taken as a decimal, and
    /// anything else is parsed from its text with the invariant culture. For example, the string
    /// "1234.50" gives 1234.50, while unparsable text or a number outside the decimal range gives
    /// 0.
    /// </summary>
    internal static decimal Num(JsonElement data, string name)
    {
        if (!data.TryGetProperty(name, out var e))
        {
            return 0m;
        }

        if (e.ValueKind == JsonValueKind.Number && e.TryGetDecimal(out decimal d))
        {
            return d;
        }

        return decimal.TryParse(e.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out d) ? d : 0m;
    }

    /// <summary>Frontend-side ordering for the item-level report (item, then bill date); silent fallback keeps server order.</summary>
    internal static DataTable? SortItemDataTable(DataTable? table)
    {
        // Null or empty input is returned unchanged.
        if (table is null || table.Rows.Count == 0)
        {
            return table;
        }

        // Sort keys are added only for columns that exist, in a fixed priority. A table with
        // ProductName and SaleDate but no ProductCode sorts by "ProductName ASC, SaleDate DESC".
        var sort = new System.Collections.Generic.List<string>();
        if (table.Columns.Contains("ProductName"))
        {
            sort.Add("ProductName ASC");
        }

        if (table.Columns.Contains("ProductCode"))
        {
            sort.Add("ProductCode ASC");
        }

        if (table.Columns.Contains("SaleDate"))
        {
            sort.Add("SaleDate DESC");
        }

        // With none of the known columns present, the server's order is kept.
        if (sort.Count == 0)
        {
            return table;
        }

        // Setting the sort on the input table's default view changes that view. ToTable then
        // copies the rows in sorted order into a new table, so later index-based paging sees the
        // sorted order.
        table.DefaultView.Sort = string.Join(", ", sort);
        return table.DefaultView.ToTable();
    }
}
