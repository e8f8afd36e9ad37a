/*
 * Builds a read-only sales orders report screen with period, status and search inputs above a
 * paged grid, plus export and print buttons. Each load sends the dates, the chosen status and the
 * search text to the sales-orders report endpoint and keeps the returned rows in a DataTable.
 * Pager events and the debounced search box then filter and slice that table in memory and rebind
 * the grid. The status list is fixed in code, and the heading texts do not come from the response.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text.Json;
using System.Windows.Forms;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms
{
    public sealed class SalesOrderReportForm : Form
    {
        public SalesOrderReportForm(DorreViaApiClient api)
        {
            Tag = "ReadOnlyDataOnly";
            Text = "Report — Sales Orders";
            Width = 1100;
            Height = 640;

            var period = new ReportPeriodToolbar();
            var status = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
            // Entries other than "(All)" are sent verbatim as the status parameter.
            status.Items.AddRange(new object[] { "(All)", "Open", "PartiallyInvoiced", "Invoiced", "Cancelled" });
            status.SelectedIndex = 0;
            var grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None };
            var pager = new GridPaginationBar { Dock = DockStyle.Fill };
            var (lblT, lblP) = ReportFormUtil.CreateReportHeadingLabels();
            var lblHead = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 2, 0, 8) };
            lblHead.Controls.Add(lblT);
            lblHead.Controls.Add(lblP);

            // Rows from the last successful load. It is null after a failed request or an empty
            // result, and then the grid is cleared.
            DataTable? all = null;
            // The search text the rows in all were loaded with; the server narrowed them by it.
            var loadedSearch = "";
            // One-based page into the filtered rows, shared by the pager handlers, LoadAsync and
            // the debounced search.
            int gpage = 1;
            TextBox txtReportSearch = new TextBox { BorderStyle = BorderStyle.FixedSingle, Width = 320, Height = 34 };
            SearchDebounceHelper? searchDeb = null;
            // Filters all by the current search box text, binds the slice for page gpage at the
            // pager's page size and passes the filtered total back to the pager. A null filter
            // result unbinds the grid and shows page 1 with no rows.
            void ApplyReportSearchFilter()
            {
                var filtered = ReportDataFilterHelper.FilterRows(all, txtReportSearch.Text);
                if (filtered == null)
                {
                    grid.DataSource = null;
                    pager.SetClientPageInfo(1, 0, pager.PageSize);
                    return;
                }
                var size = pager.PageSize;
                var slice = ClientPagedTable.Slice(filtered, gpage, size, out _, out var totalFiltered);
                grid.DataSource = slice;
                pager.SetClientPageInfo(gpage, totalFiltered, size);
            }
            // Paging and page size changes only re-slice the loaded rows; a size change returns to
            // page 1.
            pager.PageRequested += (_, p) => { gpage = p; ApplyReportSearchFilter(); };
            pager.PageSizeChanged += (_, _) => { gpage = 1; ApplyReportSearchFilter(); };
            // Runs after every rebind, so CreatedByUserId is hidden again on each page; a response
            // without that column is left alone.
            grid.DataBindingComplete += (_, _) =>
            {
                DataGridViewPresentationHelper.ApplyFriendlyHeaders(grid);
                var extraCb = grid.Columns["CreatedByUserId"];
                if (extraCb != null)
                {
                    extraCb.Visible = false;
                }
            };
            var gridWrap = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1 };
            gridWrap.RowStyles.Add(new RowStyle(SizeType.Absolute, 78f));
            gridWrap.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            gridWrap.RowStyles.Add(new RowStyle(SizeType.Absolute, 52f));
            gridWrap.Controls.Add(lblHead, 0, 0);
            gridWrap.Controls.Add(grid, 0, 1);
            gridWrap.Controls.Add(pager, 0, 2);
            var cardGrid = new Panel { Dock = DockStyle.Fill };
            cardGrid.Controls.Add(gridWrap);
            var (root, toolStrip) = ReportFormUtil.BuildRootWithTop();
            // The rows hold the period, status, search and button rows, in that order.
            toolStrip.RowCount = 4;
            toolStrip.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            toolStrip.Controls.Add(period.Top, 0, 0);
            var rowStatus = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
            rowStatus.Controls.Add(new Label { Text = "Status", AutoSize = true, Padding = new Padding(0, 6, 8, 0) });
            rowStatus.Controls.Add(status);
            toolStrip.Controls.Add(rowStatus, 0, 1);
            var rowSearch = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
            rowSearch.Controls.Add(new Label { Text = "Search", AutoSize = true, Padding = new Padding(0, 6, 8, 0) });
            rowSearch.Controls.Add(txtReportSearch);
            toolStrip.Controls.Add(rowSearch, 0, 2);

            var btnRefresh = new Button { Text = "Load", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowOnly, Tag = "Primary" };
            var btnCsv = new Button { Text = "Export CSV", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowOnly };
            var btnXlsx = new Button { Text = "Export Excel", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowOnly };
            var btnPrint = new Button { Text = "Print", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowOnly };

            // Sends the period dates, plus the status and the trimmed search when they are set,
            // then replaces all with the response rows and rebinds from page 1.
            async System.Threading.Tasks.Task LoadAsync()
            {
                api.SetBearerToken(SessionContext.BearerToken);
                var q = period.ToDateQuery();
                var st = status.SelectedItem?.ToString() ?? "";
                // Any entry beginning with "(" stands for no filter, so "(All)" adds no status
                // parameter.
                if (st.Length > 0 && !st.StartsWith("(", StringComparison.Ordinal))
                {
                    q["status"] = st;
                }

                var s = txtReportSearch.Text.Trim();
                // Kept even when empty, so the debounce callback can tell whether the loaded rows
                // were already narrowed by the server.
                loadedSearch = s;
                if (s.Length > 0)
                {
                    q["search"] = s;
                }

                var res = await api.GetAsync("/reports/sales-orders", query: q).ConfigureAwait(true);
                // A failed call puts the server message in the title and clears the grid instead
                // of keeping older rows.
                if (!res.Success || res.Data is not { } data)
                {
                    lblT.Text = res.Message;
                    lblP.Text = "";
                    all = null;
                    ApplyReportSearchFilter();
                    return;
                }

                // Heading texts are fixed; nothing in the response except the rows is read.
                lblT.Text = "Sales Orders";
                lblP.Text = "Period filters applied";
                // A missing or empty rows array clears the grid just as a failed call does, but
                // the headings are kept.
                if (data.TryGetProperty("rows", out var rows) && rows.ValueKind == JsonValueKind.Array && rows.GetArrayLength() > 0)
                {
                    all = JsonGridHelper.JsonArrayToDataTable(rows);
                    gpage = 1;
                    ApplyReportSearchFilter();
                }
                else
                {
                    all = null;
                    ApplyReportSearchFilter();
                }
            }

            btnRefresh.Click += async (_, _) => await LoadAsync().ConfigureAwait(true);
            // The export and print helpers receive the grid, which is bound only to the current
            // page slice.
            btnCsv.Click += (_, _) => GridExportHelper.TryExportCsv(this, grid, "sales-orders-report.csv");
            btnXlsx.Click += (_, _) => GridExportHelper.TryExportExcel(this, grid, "Sales orders report", "sales-orders-report.xlsx");
            btnPrint.Click += (_, _) => GridPrintHelper.PrintDataGridView(this, grid, this.Text);

            var btnRow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
            btnRow.Controls.AddRange(new Control[] { btnRefresh, btnCsv, btnXlsx, btnPrint });
            toolStrip.Controls.Add(btnRow, 0, 3);
            root.Controls.Add(toolStrip, 0, 0);
            root.Controls.Add(cardGrid, 0, 1);
            Controls.Add(root);
            // Typing is debounced by 380 ms and refilters the rows already loaded; rows loaded with a
            // search hold only what the server found for it, so they are fetched again.
            searchDeb = new SearchDebounceHelper(txtReportSearch, async () => { gpage = 1; if (loadedSearch.Length > 0) await LoadAsync().ConfigureAwait(true); else ApplyReportSearchFilter(); }, 380);
            // The debounce helper is disposed when the form closes.
            FormClosed += (_, _) => searchDeb.Dispose();
            ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
            ReportFormUtil.ApplyTitleTheme(lblT, SessionContext.CurrentTheme);
            period.ApplyFilterMode();
            GridScreenWidthHelper.ApplyMinimumFromControlRow(this, toolStrip, root.Padding);
            GridScreenWidthHelper.ApplyForStandardGridScreen(this, root.Padding, null, pager);
            // The first report loads when the form loads, with "(All)" selected and an empty
            // search box. ConfigureAwait(true) keeps the continuation on the UI thread that owns
            // the controls.
            Load += async (_, _) => await LoadAsync().ConfigureAwait(true);
        }
    }
}
