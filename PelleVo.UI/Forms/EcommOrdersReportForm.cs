/*
 * Builds a read-only ecommerce orders report screen with period, status and search inputs above a
 * paged grid, plus CSV, Excel and print buttons. When the form loads, it first fills the status
 * combo from the admin statuses endpoint and then fetches the report. The report rows are kept in
 * a DataTable that the local functions share. Pager events, the debounced search box and every
 * load all go through one filter-and-slice step that rebinds the grid. Both requests set the
 * session bearer token on the client just before they are made.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Windows.Forms;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms
{
    public sealed class EcommOrdersReportForm : Form
    {
        public EcommOrdersReportForm(DorreViaApiClient api)
        {
            Tag = "ReadOnlyDataOnly";
            Text = "Report — Ecommerce Orders";
            Width = 1200;
            Height = 700;

            var period = new ReportPeriodToolbar();
            // The combo starts with only "(All)" selected, so a load made before the statuses
            // arrive sends no status filter.
            var status = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
            status.Items.Add("(All)");
            status.SelectedIndex = 0;
            var grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None };
            var pager = new GridPaginationBar { Dock = DockStyle.Fill };
            var (lblT, lblP) = ReportFormUtil.CreateReportHeadingLabels();
            var lblHead = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 2, 0, 8) };
            lblHead.Controls.Add(lblT);
            lblHead.Controls.Add(lblP);

            // Full row set from the last successful load. It is null after a failed request or an
            // empty rows array, and then the filter step clears the grid.
            DataTable? all = null;
            // The search text the rows in all were loaded with; the server narrowed them by it.
            var loadedSearch = "";
            // One-based current page into the filtered rows. A new load, a page size change or a
            // debounced search resets it to 1, and the pager sets it directly.
            int gpage = 1;
            TextBox txtReportSearch = new TextBox { BorderStyle = BorderStyle.FixedSingle, Width = 320, Height = 34 };
            SearchDebounceHelper? searchDeb = null;
            // Filters all by the live search box text and binds the slice for page gpage at the
            // pager's page size. It then passes the page and the filtered total back to the pager
            // so its controls match. A null filter result unbinds the grid and shows page 1 with
            // no rows.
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
            // Pager events only re-slice the rows already in memory; neither one sends a new
            // request.
            pager.PageRequested += (_, p) => { gpage = p; ApplyReportSearchFilter(); };
            pager.PageSizeChanged += (_, _) => { gpage = 1; ApplyReportSearchFilter(); };
            // Runs after every rebind, so the hidden id columns and the money formatting are
            // applied again to each new page slice.
            grid.DataBindingComplete += (_, _) =>
            {
                DataGridViewPresentationHelper.ApplyFriendlyHeaders(grid);
                // Id columns are hidden by name, and any the response lacks are skipped, so the
                // column set can vary.
                foreach (var hid in new[] { "EcommOrderId", "BusinessId", "StatusId" })
                {
                    var c = grid.Columns[hid];
                    if (c != null)
                    {
                        c.Visible = false;
                    }
                }

                // Money columns get the N2 format and right alignment; a column that is missing is
                // skipped.
                foreach (var m in new[] { "SubTotal", "TaxAmount", "ShippingAmount", "GrandTotal" })
                {
                    if (grid.Columns.Contains(m))
                    {
                        grid.Columns[m].DefaultCellStyle.Format = "N2";
                        grid.Columns[m].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                    }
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

            // Rebuilds the combo as "(All)" followed by one entry for each active status that has
            // a non-empty code. An entry shows as "Name (CODE)", or as the bare code when the name
            // is blank. PascalCase property names are tried before camelCase ones.
            async System.Threading.Tasks.Task LoadStatusesAsync()
            {
                // An exception leaves the combo as it was, except that an emptied combo gets
                // "(All)" back and selected.
                try
                {
                    api.SetBearerToken(SessionContext.BearerToken);
                    var st = await api.GetAsync("/ecomm/admin/statuses").ConfigureAwait(true);
                    // Clearing and then re-adding "(All)" keeps it at index 0 even when the
                    // response fails or has no items array.
                    status.Items.Clear();
                    status.Items.Add("(All)");
                    if (st.Success && st.Data is { } d0 && d0.TryGetProperty("items", out var items) && items.ValueKind == System.Text.Json.JsonValueKind.Array)
                    {
                        foreach (var it in items.EnumerateArray())
                        {
                            var code = "";
                            var name = "";
                            var active = true;
                            if (it.TryGetProperty("StatusCode", out var s1) && s1.ValueKind == System.Text.Json.JsonValueKind.String)
                            {
                                code = (s1.GetString() ?? "").Trim();
                            }
                            else if (it.TryGetProperty("statusCode", out var sc) && sc.ValueKind == System.Text.Json.JsonValueKind.String)
                            {
                                code = (sc.GetString() ?? "").Trim();
                            }

                            if (it.TryGetProperty("StatusName", out var s2) && s2.ValueKind == System.Text.Json.JsonValueKind.String)
                            {
                                name = (s2.GetString() ?? "").Trim();
                            }
                            else if (it.TryGetProperty("statusName", out var sn) && sn.ValueKind == System.Text.Json.JsonValueKind.String)
                            {
                                name = (sn.GetString() ?? "").Trim();
                            }

                            // Only a JSON false or the integer 0 marks a status inactive. A
                            // missing flag, true, a string or any other number leaves it active.
                            if (it.TryGetProperty("IsActive", out var ia))
                            {
                                if (ia.ValueKind == System.Text.Json.JsonValueKind.False)
                                {
                                    active = false;
                                }
                                else if (ia.ValueKind == System.Text.Json.JsonValueKind.Number && ia.TryGetInt32(out var i0) && i0 == 0)
                                {
                                    active = false;
                                }
                            }

                            // Entries without a code are dropped, because the code is what
                            // ParseStatusCodeFromCombo sends to the report.
                            if (code.Length == 0 || !active)
                            {
                                continue;
                            }

                            status.Items.Add(string.IsNullOrWhiteSpace(name) ? code : name + " (" + code + ")");
                        }
                    }

                    // When no status made it into the list, including after a failed response, a
                    // fixed set of codes is offered so the filter stays usable.
                    if (status.Items.Count == 1)
                    {
                        status.Items.AddRange(new object[] { "PENDING", "CONFIRMED", "PACKED", "SHIPPED", "DELIVERED", "CANCELLED" });
                    }

                    status.SelectedIndex = 0;
                }
                catch { if (status.Items.Count == 0) { status.Items.Add("(All)"); status.SelectedIndex = 0; } }
            }

            // Turns a combo entry into the status code sent to the server. "(All)", or any text
            // starting with "(", gives an empty string, meaning no filter. Otherwise it uses the
            // text inside the last parentheses, or the whole text when there are none, trimmed and
            // upper-cased. For example, "Shipped (shp)" gives "SHP" and "PENDING" stays "PENDING".
            static string ParseStatusCodeFromCombo(object? item)
            {
                if (item == null)
                {
                    return "";
                }

                var t = item.ToString() ?? "";
                if (t.Length == 0 || t.StartsWith("(", StringComparison.Ordinal))
                {
                    return "";
                }

                // LastIndexOf takes the final pair of parentheses, so a name that has its own
                // parentheses still yields the appended code.
                var open = t.LastIndexOf('(');
                var close = t.LastIndexOf(')');
                if (open >= 0 && close > open)
                {
                    return t.Substring(open + 1, close - open - 1).Trim().ToUpperInvariant();
                }

                return t.Trim().ToUpperInvariant();
            }

            // Sends the period dates, the parsed status code and the trimmed search text, then
            // replaces all with the returned rows. The heading shows the server's title, period,
            // order count and grand total.
            async System.Threading.Tasks.Task LoadAsync()
            {
                api.SetBearerToken(SessionContext.BearerToken);
                var q = period.ToDateQuery();
                var st = ParseStatusCodeFromCombo(status.SelectedItem);
                if (st.Length > 0)
                {
                    q["status"] = st;
                }

                var s = txtReportSearch.Text.Trim();
                // Recorded even when empty, so the debounced search can tell whether the loaded
                // rows were already narrowed by the server.
                loadedSearch = s;
                if (s.Length > 0)
                {
                    q["search"] = s;
                }

                var res = await api.GetAsync("/reports/ecomm-orders", query: q).ConfigureAwait(true);
                // On failure the server message replaces the title and the grid is cleared rather
                // than left showing older rows.
                if (!res.Success || res.Data is not { } data)
                {
                    lblT.Text = res.Message;
                    lblP.Text = "";
                    all = null;
                    ApplyReportSearchFilter();
                    return;
                }

                // Falls back to a fixed title when "report" is missing, not a string, or null.
                lblT.Text = data.TryGetProperty("report", out var rt) && rt.ValueKind == System.Text.Json.JsonValueKind.String ? rt.GetString() ?? "Ecommerce orders" : "Ecommerce orders";
                var from = data.TryGetProperty("from", out var f) ? f.ToString() : "";
                var to = data.TryGetProperty("to", out var t) ? t.ToString() : "";
                // Count and total come from the response summary, not from the rows, and default
                // to 0 when absent or not numeric. The total uses invariant N2, so 1234.5 shows as
                // 1,234.50.
                var count = data.TryGetProperty("rowCount", out var rc) && rc.ValueKind == System.Text.Json.JsonValueKind.Number && rc.TryGetInt32(out var n) ? n : 0;
                var tot = data.TryGetProperty("totalGrandTotal", out var tg) && tg.ValueKind == System.Text.Json.JsonValueKind.Number && tg.TryGetDouble(out var d) ? d : 0;
                lblP.Text = "Period: " + from + " → " + to + " · " + count + " order(s) · Total " + tot.ToString("N2", CultureInfo.InvariantCulture);
                // A missing or empty rows array is treated as no data: the grid is cleared while
                // the summary labels stay.
                if (data.TryGetProperty("rows", out var rows) && rows.ValueKind == System.Text.Json.JsonValueKind.Array && rows.GetArrayLength() > 0)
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
            // page slice of the filtered rows.
            btnCsv.Click += (_, _) => GridExportHelper.TryExportCsv(this, grid, "ecomm-orders.csv");
            btnXlsx.Click += (_, _) => GridExportHelper.TryExportExcel(this, grid, "Ecommerce orders", "ecomm-orders.xlsx");
            btnPrint.Click += (_, _) => GridPrintHelper.PrintDataGridView(this, grid, this.Text);

            var btnRow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
            btnRow.Controls.AddRange(new Control[] { btnRefresh, btnCsv, btnXlsx, btnPrint });
            toolStrip.Controls.Add(btnRow, 0, 3);
            root.Controls.Add(toolStrip, 0, 0);
            root.Controls.Add(cardGrid, 0, 1);
            Controls.Add(root);
            // Rows loaded with a search hold only what the server found for it, so they are fetched
            // again; otherwise typing refilters the loaded rows.
            searchDeb = new SearchDebounceHelper(txtReportSearch, async () => { gpage = 1; if (loadedSearch.Length > 0) await LoadAsync().ConfigureAwait(true); else ApplyReportSearchFilter(); }, 380);
            FormClosed += (_, _) => searchDeb.Dispose();
            ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
            ReportFormUtil.ApplyTitleTheme(lblT, SessionContext.CurrentTheme);
            period.ApplyFilterMode();
            GridScreenWidthHelper.ApplyMinimumFromControlRow(this, toolStrip, root.Padding);
            GridScreenWidthHelper.ApplyForStandardGridScreen(this, root.Padding, null, pager);
            // Statuses are awaited before the first report, so the combo is rebuilt and reset to
            // "(All)" before LoadAsync reads it. ConfigureAwait(true) keeps both continuations on
            // the UI thread that owns the controls.
            Load += async (_, _) =>
            {
                await LoadStatusesAsync().ConfigureAwait(true);
                await LoadAsync().ConfigureAwait(true);
            };
        }
    }
}
