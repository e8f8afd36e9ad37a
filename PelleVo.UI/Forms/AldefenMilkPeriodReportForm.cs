/*
 * Builds a read-only period report window whose endpoint, export file stem, sheet name and
 * optional staff, customer and supplier filters all come from the constructor arguments. When the
 * form loads, it first fills the enabled filter drop-downs from a lookups endpoint. It then
 * requests the report with the period dates and any selected filter IDs. The JSON reply fills the
 * heading, period and summary labels, and its rows array becomes a DataTable kept in a captured
 * local. ApplyGrid filters that table by the search text and binds one client-side page to the
 * grid, and it runs again whenever the page, page size or search text changes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

public sealed class AldefenMilkPeriodReportForm : Form
{
    private readonly DorreViaApiClient _api;
    private readonly string _route;
    private readonly string _exportStem;
    private readonly string _excelSheet;
    /// <summary>
    /// Each flag decides three things for its filter: whether its label and combo are added to the
    /// filter row, whether lookups are requested for it, and whether its query parameter is sent.
    /// </summary>
    private readonly bool _staffFilter;
    private readonly bool _customerFilter;
    private readonly bool _supplierFilter;

    /// <summary>
    /// All state, such as the loaded table and the current page, lives in locals captured by the
    /// lambdas and local functions below, so each form instance has its own copy.
    /// </summary>
    public AldefenMilkPeriodReportForm(
        DorreViaApiClient api,
        string title,
        string route,
        string exportStem,
        string excelSheet,
        bool staff = false,
        bool customerAmount = false,
        bool supplier = false)
    {
        _api = api;
        _route = route;
        _exportStem = exportStem;
        _excelSheet = excelSheet;
        _staffFilter = staff;
        _customerFilter = customerAmount;
        _supplierFilter = supplier;
        Tag = "ReadOnlyDataOnly";
        Text = "Report — " + title;
        Width = 1200;
        Height = 680;

        var period = new ReportPeriodToolbar();
        var cmbStaff = AldefenMilkJsonHelper.CreateSearchCombo(240);
        var cmbCustomer = AldefenMilkJsonHelper.CreateSearchCombo(280);
        var cmbSupplier = AldefenMilkJsonHelper.CreateSearchCombo(280);
        cmbStaff.DropDownStyle = ComboBoxStyle.DropDownList;
        cmbCustomer.DropDownStyle = ComboBoxStyle.DropDownList;
        cmbSupplier.DropDownStyle = ComboBoxStyle.DropDownList;
        // Each combo starts with an entry whose Id is 0. LoadAsync sends a filter only when the
        // selected Id is above 0, so this entry means no filter.
        cmbStaff.Items.Add(new AldefenIdName { Id = 0, Name = "All staff" });
        cmbStaff.SelectedIndex = 0;
        cmbCustomer.Items.Add(new AldefenIdName { Id = 0, Name = "All customers" });
        cmbCustomer.SelectedIndex = 0;
        cmbSupplier.Items.Add(new AldefenIdName { Id = 0, Name = "All suppliers" });
        cmbSupplier.SelectedIndex = 0;

        var (lblT, lblP) = ReportFormUtil.CreateReportHeadingLabels();
        var lblSum = new Label { AutoSize = true, Tag = "Welcome", MaximumSize = new System.Drawing.Size(2200, 0) };
        var metaPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            Padding = new Padding(0, 2, 0, 8),
        };
        metaPanel.Controls.Add(lblT);
        metaPanel.Controls.Add(lblP);
        metaPanel.Controls.Add(lblSum);

        // all holds the full result of the last load and is null when nothing loaded or the
        // request failed. gpage is the page number starting at 1, and it is reset to 1 when the
        // data, the search text or the page size changes.
        DataTable? all = null;
        var gpage = 1;
        var txtReportSearch = new TextBox
        {
            BorderStyle = BorderStyle.FixedSingle,
            Width = 320,
            Height = 34,
        };

        var grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells,
        };

        var pager = new GridPaginationBar { Dock = DockStyle.Fill };
        // Changing the page keeps the loaded table and the search text and only moves to another
        // slice.
        pager.PageRequested += (_, p) =>
        {
            gpage = p;
            ApplyGrid();
        };
        // The page number is reset because it may not exist at the new size. For example, 120 rows
        // at 25 per page has a page 5, but at 100 per page there are only 2 pages.
        pager.PageSizeChanged += (_, _) =>
        {
            gpage = 1;
            ApplyGrid();
        };

        // This runs after every rebind, including each page change. Each new DataSource can bring
        // its columns back, so the header text and column hiding are applied here each time rather
        // than once.
        grid.DataBindingComplete += (_, _) =>
        {
            DataGridViewPresentationHelper.ApplyFriendlyHeaders(grid);
            if (!AldefenMilkJsonHelper.CanShowMilkRate())
            {
                // The name indexer returns null for a column that is not present, so reports
                // without that column skip the hiding.
                var rateCol = grid.Columns["RatePerLtr"];
                if (rateCol != null)
                    rateCol.Visible = false;
            }

            if (!AldefenMilkJsonHelper.CanShowSalesAmount())
            {
                // These amount columns are hidden under the same permission check that later
                // decides whether sales and amount totals appear in the summary label.
                foreach (var name in new[] { "Amount", "PaidAmount", "CollectionAmount", "SalesAmount", "TotalAmount" })
                {
                    var c = grid.Columns[name];
                    if (c != null)
                        c.Visible = false;
                }
            }
        };

        var centerLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 3,
            ColumnCount = 1,
        };
        // The heading area is a fixed 78 pixels and the pager strip a fixed 52 pixels; the grid
        // row takes all remaining height.
        centerLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 78f));
        centerLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        centerLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52f));
        centerLayout.Controls.Add(metaPanel, 0, 0);
        centerLayout.Controls.Add(grid, 0, 1);
        centerLayout.Controls.Add(pager, 0, 2);

        var gridArea = new Panel { Dock = DockStyle.Fill };
        gridArea.Controls.Add(centerLayout);

        var (root, topTable) = ReportFormUtil.BuildRootWithTop();
        topTable.RowCount = 3;
        topTable.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        topTable.Controls.Add(period.Top, 0, 0);

        var filterRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            Padding = new Padding(0, 4, 0, 0),
        };
        filterRow.Controls.Add(new Label
        {
            Text = "Search",
            AutoSize = true,
            Padding = new Padding(0, 6, 8, 0),
        });
        filterRow.Controls.Add(txtReportSearch);
        // Combos for disabled filters are still created but never added to the form, and LoadAsync
        // never reads them.
        if (_staffFilter)
        {
            filterRow.Controls.Add(new Label
            {
                Text = "Staff",
                AutoSize = true,
                Padding = new Padding(16, 6, 8, 0),
            });
            filterRow.Controls.Add(cmbStaff);
        }
        if (_customerFilter)
        {
            filterRow.Controls.Add(new Label
            {
                Text = "Customer",
                AutoSize = true,
                Padding = new Padding(16, 6, 8, 0),
            });
            filterRow.Controls.Add(cmbCustomer);
        }
        if (_supplierFilter)
        {
            filterRow.Controls.Add(new Label
            {
                Text = "Supplier",
                AutoSize = true,
                Padding = new Padding(16, 6, 8, 0),
            });
            filterRow.Controls.Add(cmbSupplier);
        }
        topTable.Controls.Add(filterRow, 0, 1);

        var loadBtn = new Button { Text = "Load", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Tag = "Primary" };
        var csvBtn = new Button { Text = "Export CSV", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var xlsxBtn = new Button { Text = "Export Excel", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var printBtn = new Button { Text = "Print", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var actionRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            Padding = new Padding(0, 4, 0, 0),
        };
        actionRow.Controls.AddRange(new Control[] { loadBtn, csvBtn, xlsxBtn, printBtn });
        topTable.Controls.Add(actionRow, 0, 2);

        root.Controls.Add(topTable, 0, 0);
        root.Controls.Add(gridArea, 0, 1);
        Controls.Add(root);

        // The callback filters the already loaded table again from page 1 and makes no new
        // request.
        var searchDeb = new SearchDebounceHelper(txtReportSearch, () =>
        {
            gpage = 1;
            ApplyGrid();
        }, 380);
        // The debounce helper is disposed when the form closes.
        FormClosed += (_, _) => searchDeb.Dispose();

        void ApplyGrid()
        {
            // view is checked for null below, which covers the case when no table has been loaded.
            var view = ReportDataFilterHelper.FilterRows(all, txtReportSearch.Text);
            if (view == null)
            {
                // The grid is cleared and the pager is told there are zero rows, with page 1 as
                // the current page.
                grid.DataSource = null;
                pager.SetClientPageInfo(1, 0, pager.PageSize);
                return;
            }

            var size = pager.PageSize;
            // Only the requested page slice is bound to the grid. The total count from Slice is
            // passed to the pager so it can show the page range.
            grid.DataSource = ClientPagedTable.Slice(view, gpage, size, out var tp, out var tc);
            pager.SetClientPageInfo(gpage, tc, size);
        }

        async Task LoadLookupsAsync()
        {
            // No request is sent when no filter is enabled. A failed or empty reply also returns
            // without changes, so each combo keeps only its entry with Id 0.
            if (!_staffFilter && !_customerFilter && !_supplierFilter)
                return;
            // The bearer token is read from the session before each request, so this form always
            // uses the current session token.
            _api.SetBearerToken(SessionContext.BearerToken);
            var r = await _api.GetAsync("/reports/aldefen-milk/lookups").ConfigureAwait(true);
            if (!r.Success || r.Data == null)
                return;
            var root = r.Data.Value;
            // Each enabled combo is filled from its own array in the reply. The call passes the
            // field holding the ID, the candidate display fields and the label for the entry that
            // means all.
            if (_staffFilter && root.TryGetPropertyInsensitive("staff", out var staff))
                AldefenMilkJsonHelper.FillIdCombo(cmbStaff, staff, "UserId", new[] { "DisplayName", "Username" }, true, "All staff");
            if (_customerFilter && root.TryGetPropertyInsensitive("customers", out var customers))
                AldefenMilkJsonHelper.FillIdCombo(cmbCustomer, customers, "CustomerId", new[] { "CustomerName", "CustomerCode" }, true, "All customers");
            if (_supplierFilter && root.TryGetPropertyInsensitive("suppliers", out var suppliers))
                AldefenMilkJsonHelper.FillIdCombo(cmbSupplier, suppliers, "MilkSupplierId", new[] { "Name" }, true, "All suppliers");
        }

        async Task LoadAsync()
        {
            _api.SetBearerToken(SessionContext.BearerToken);
            // The query starts from the period toolbar's dates, and each enabled filter with a
            // real selection adds its own key.
            var q = period.ToDateQuery();
            if (_staffFilter && cmbStaff.SelectedItem is AldefenIdName stItem && stItem.Id > 0)
                q["staffUserId"] = stItem.Id.ToString(CultureInfo.InvariantCulture);
            if (_customerFilter && cmbCustomer.SelectedItem is AldefenIdName cuItem && cuItem.Id > 0)
                q["customerId"] = cuItem.Id.ToString(CultureInfo.InvariantCulture);
            if (_supplierFilter && cmbSupplier.SelectedItem is AldefenIdName suItem && suItem.Id > 0)
                q["milkSupplierId"] = suItem.Id.ToString(CultureInfo.InvariantCulture);
            var r = await _api.GetAsync(_route, default, q).ConfigureAwait(true);
            if (!r.Success || r.Data == null)
            {
                // On failure, the server message replaces the title and the other labels are
                // cleared. Setting all to null and calling ApplyGrid empties the grid and the
                // pager.
                lblT.Text = r.Message;
                lblP.Text = "";
                lblSum.Text = "";
                all = null;
                ApplyGrid();
                return;
            }

            var d = r.Data.Value;
            // The reply's report text is used as the heading only when it is a string; otherwise
            // the title from the constructor is kept.
            lblT.Text = d.TryGetPropertyInsensitive("report", out var rep) && rep.ValueKind == JsonValueKind.String
                ? rep.GetString() ?? title
                : title;
            // A missing from or to value leaves that side of the arrow blank.
            lblP.Text = "Period: " + (d.TryGetPropertyInsensitive("from", out var from) ? from.ScalarToDisplayString() : "")
                + " → " + (d.TryGetPropertyInsensitive("to", out var to) ? to.ScalarToDisplayString() : "");
            // Only the totals present in the reply are listed, in a fixed order, joined with
            // spaced bars. If none are present, the label is empty. Money totals are listed only
            // when sales amounts may be shown.
            var bits = new List<string>();
            if (d.TryGetPropertyInsensitive("rowCount", out var rc))
                bits.Add("Rows: " + rc.ScalarToDisplayString());
            if (d.TryGetPropertyInsensitive("totalQtyLtr", out var tq))
                bits.Add("Qty: " + tq.ScalarToDisplayString() + " Ltr");
            if (AldefenMilkJsonHelper.CanShowSalesAmount() && d.TryGetPropertyInsensitive("totalSalesAmount", out var ts))
                bits.Add("Sales: ₹" + ts.ScalarToDisplayString());
            if (AldefenMilkJsonHelper.CanShowSalesAmount() && d.TryGetPropertyInsensitive("totalAmount", out var ta))
                bits.Add("Amount: ₹" + ta.ScalarToDisplayString());
            if (d.TryGetPropertyInsensitive("totalPurchaseQty", out var tpq))
                bits.Add("Purchase: " + tpq.ScalarToDisplayString() + " Ltr");
            if (d.TryGetPropertyInsensitive("totalSaleQty", out var tsq))
                bits.Add("Sale: " + tsq.ScalarToDisplayString() + " Ltr");
            if (d.TryGetPropertyInsensitive("balanceQty", out var bq))
                bits.Add("Balance: " + bq.ScalarToDisplayString() + " Ltr");
            lblSum.Text = string.Join("  |  ", bits);

            // A missing, non-array or empty rows value is handled like no data, which leaves the
            // grid empty. New rows always start again at page 1.
            if (d.TryGetPropertyInsensitive("rows", out var rows) && rows.ValueKind == JsonValueKind.Array && rows.GetArrayLength() > 0)
            {
                all = JsonGridHelper.JsonArrayToDataTable(rows);
                gpage = 1;
                ApplyGrid();
            }
            else
            {
                all = null;
                ApplyGrid();
            }
        }

        // Each click reads the current filter selections and period again before the request.
        loadBtn.Click += async (_, _) => await LoadAsync().ConfigureAwait(true);
        // Export and print use the grid control itself, so they work on what the grid holds at
        // that moment.
        csvBtn.Click += (_, _) => GridExportHelper.TryExportCsv(this, grid, _exportStem + ".csv");
        xlsxBtn.Click += (_, _) => GridExportHelper.TryExportExcel(this, grid, _excelSheet, _exportStem + ".xlsx");
        printBtn.Click += (_, _) => GridPrintHelper.PrintDataGridView(this, grid, Text);
        Load += async (_, _) =>
        {
            // Lookups are awaited first so the combos are filled before LoadAsync reads their
            // selections.
            await LoadLookupsAsync().ConfigureAwait(true);
            await LoadAsync().ConfigureAwait(true);
        };

        // Theming and width sizing run last, once the full control tree exists to style and
        // measure.
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        ReportFormUtil.ApplyTitleTheme(lblT, SessionContext.CurrentTheme);
        period.ApplyFilterMode();
        GridScreenWidthHelper.ApplyMinimumFromControlRow(this, topTable, root.Padding);
        GridScreenWidthHelper.ApplyForStandardGridScreen(this, root.Padding, null, new[] { pager });
    }
}
