/*
 * Shows the GSTR-1 outward-supplies report from the finance API in a paged, searchable, read-only
 * grid, with CSV, Excel, JSON and print output. The constructor builds the layout and wires every
 * event through local functions. The user picks the period as a date range, a quarter or a
 * financial year. G1BuildQueryCore turns that period and the GST and invoice-type filters into
 * query values, and load reaches it through the q delegate. load fetches the report and keeps the
 * whole row set in g1Full, then GridRefreshG1 filters it by the search text, cuts out the current
 * page, appends a totals row and binds it; search and paging work only on g1Full, while the
 * filters, the Load button and opening the form go back to the server.
 */
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Theming;
using PelleVo.UI.Helpers;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text.Json;
using System.Windows.Forms;

namespace PelleVo.UI.Forms
{
    /// <summary>GST reports (read-only): GSTR-1 outward supplies by date range, quarter or financial year.</summary>
    public sealed class GstReportsForm : Form
    {
        private readonly GridPaginationBar g1Pager;
        /// <summary>
        /// Unfiltered rows from the last successful load, or null after a failure or an empty
        /// result; search and paging read from it without a new request.
        /// </summary>
        private DataTable? g1Full;
        private readonly TextBox txtG1Search;
        private readonly DataGridView grid;
        /// <summary>
        /// Current page, 1-based; reset to 1 on every new load, every search change and every
        /// page-size change.
        /// </summary>
        private int g1Page = 1;
        /// <summary>
        /// Columns summed into the totals row, per page in the grid and over the whole filtered set
        /// in exports.
        /// </summary>
        private readonly string[] g1SumColumns = new[] { "InvoiceValue", "DiscountAmount", "AfterDiscountAmount", "TaxableValue", "CentralTaxAmount", "StateTaxAmount", "IntegratedTaxAmount", "CessAmount", "TotalTaxAmount" };
        /// <summary>
        /// Start year of the financial year that contains today in IST; ParseFy falls back to it
        /// when the FY text cannot be read.
        /// </summary>
        private int currentFyStartYear = 0;
        private RadioButton rDate;
        private PasteableDateField from;
        private PasteableDateField to;
        private ComboBox cmbFy;
        private RadioButton rFy;
        private ComboBox cmbQuarter;
        private RadioButton rQuarter;
        private ComboBox cmbGstMode;
        private ComboBox cmbInvoiceType;
        private Button b1;
        private SearchDebounceHelper? g1SearchDeb;
        private readonly ApiClient.DorreViaApiClient api;
        /// <summary>
        /// Holds the constructor's local G1BuildQueryCore so that load, which lives outside the
        /// constructor, can read the current period and filter selections.
        /// </summary>
        private readonly Func<Dictionary<string, string>?> q;
        private readonly Label lblG1Title;
        private readonly Label lblG1Period;
        /// <summary>
        /// Incremented on each load; a response is applied only if no later load started while it
        /// was in flight.
        /// </summary>
        private int loadSeq;

        public GstReportsForm(ApiClient.DorreViaApiClient api)
        {
            Tag = "ReadOnlyDataOnly";
            Text = "GSTR-1 (Outward supplies)";
            Width = 900;
            Height = 600;
            var today = PelleVo.UI.Helpers.IstTimeHelper.Today;
            // First day of the current month: on the 17th, AddDays(1 - 17) moves back 16 days to
            // the 1st.
            from = PelleVo.UI.Helpers.DatePickerHelper.CreateDatePicker(today.AddDays(1 - PelleVo.UI.Helpers.IstTimeHelper.Today.Day));
            to = PelleVo.UI.Helpers.DatePickerHelper.CreateDatePicker(PelleVo.UI.Helpers.IstTimeHelper.Today);
            rDate = new RadioButton { Text = "Date range", AutoSize = true, Checked = true };
            rQuarter = new RadioButton { Text = "Quarterly", AutoSize = true };
            rFy = new RadioButton { Text = "Financial year", AutoSize = true };
            cmbQuarter = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 90 };
            cmbQuarter.Items.AddRange(new object[] { "Q1", "Q2", "Q3", "Q4" });
            cmbQuarter.SelectedIndex = 0;
            cmbFy = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };
            // Indian FY runs April → March. Year N's FY is "N-(N+1)". Populate four years back and one year ahead of the current FY.
            var nowIst = PelleVo.UI.Helpers.IstTimeHelper.Today;
            // April or later belongs to the FY starting this year; February 2025 gives 2024, so
            // the loop adds 2020-21 through 2025-26, six items.
            currentFyStartYear = nowIst.Month >= 4 ? nowIst.Year : nowIst.Year - 1;
            for (int y = currentFyStartYear - 4; y <= currentFyStartYear + 1; y++)
                cmbFy.Items.Add($"{y}-{(y + 1) % 100:00}");
            cmbFy.SelectedItem = $"{currentFyStartYear}-{(currentFyStartYear+1)%100:00}";
            cmbGstMode = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 118,
                Margin = new Padding(0, 4, 0, 0)
            };
            // These display texts are mapped to API values in G1BuildQueryCore and shown as-is in
            // the period label, so renaming an item here changes what it matches there.
            cmbGstMode.Items.AddRange(new object[] { "All", "Include GST", "Exclude GST" });
            cmbGstMode.SelectedIndex = 0;
            cmbInvoiceType = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 72,
                Margin = new Padding(0, 4, 0, 0)
            };
            cmbInvoiceType.Items.AddRange(new object[] { "All", "B2C", "B2B" });
            cmbInvoiceType.SelectedIndex = 0;
            grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells };
            lblG1Title = new Label { Dock = DockStyle.Top, AutoSize = false, Height = 34, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
            lblG1Period = new Label { Dock = DockStyle.Top, AutoSize = false, Height = 30, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Tag = "Welcome" };
            g1Pager = new GridPaginationBar { Dock = DockStyle.Fill };
            // Pager events only re-slice g1Full on the client; no request is made.
            g1Pager.PageRequested += (_, p) => { g1Page = p; GridRefreshG1(); };
            g1Pager.PageSizeChanged += (_, _) => { g1Page = 1; GridRefreshG1(); };
            // After each bind, headers are prettified, and the last row is bolded and shaded when
            // its CustomerName cell reads "Total", the label column passed to AppendTotalsRow; a
            // grid without that column gets no highlight.
            grid.DataBindingComplete += (_, _) =>
            {
                DataGridViewPresentationHelper.ApplyFriendlyHeaders(grid);
                if (grid.Rows.Count == 0) return;
                var last = grid.Rows[grid.Rows.Count - 1];
                var c0 = grid.Columns.Contains("CustomerName") ? last.Cells["CustomerName"]?.Value?.ToString() : null;
                if (c0 != "Total") return;

                last.DefaultCellStyle.Font = new System.Drawing.Font(grid.Font, System.Drawing.FontStyle.Bold);
                last.DefaultCellStyle.BackColor = System.Drawing.SystemColors.ControlLight;
            };
            var topPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 3, ColumnCount = 1,
                Visible = true,
                Padding = new Padding(0)
            };
            // 78 px is fixed for the title and period labels, the grid takes the rest, and 52 px
            // is kept for the pager.
            topPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 78F));
            topPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            topPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 52F));
            var titlePanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 2, 0, 8) };
            titlePanel.Controls.Add(lblG1Title);
            titlePanel.Controls.Add(lblG1Period);
            topPanel.Controls.Add(titlePanel, 0, 0);
            topPanel.Controls.Add(grid, 0, 1);
            topPanel.Controls.Add(g1Pager, 0, 2);
            var wrap = new Panel { Dock = DockStyle.Fill };
            wrap.Controls.Add(topPanel);
            rDate.CheckedChanged += (_, __) => UpdatePeriodControls();
            rQuarter.CheckedChanged += (_, __) => UpdatePeriodControls();
            rFy.CheckedChanged += (_, __) => UpdatePeriodControls();
            // The pickers are disabled outside date mode, so these handlers copy the computed
            // quarter or FY bounds into them to show the period being requested; switching radio
            // buttons alone only toggles enabled states.
            cmbQuarter.SelectedIndexChanged += (_, __) =>
            {
                if (rQuarter.Checked)
                {
                    var (qf, qt) = ComputePeriod();
                    from.Value = qf;
                    to.Value = qt;
                }
            };
            // Runs in both quarter and FY mode, since a quarter is located inside the selected FY.
            cmbFy.SelectedIndexChanged += (_, __) =>
            {
                if (!rDate.Checked)
                {
                    var (qf, qt) = ComputePeriod();
                    from.Value = qf;
                    to.Value = qt;
                }
            };
            var top = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 12, RowCount = 2,
                Padding = new Padding(0, 0, 0, 0)
            };
            top.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            top.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); // rDate
            top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); // "From"
            top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); // from
            top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); // "To"
            top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); // to
            top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); // rQuarter
            top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); // cmbQuarter
            top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); // rFy
            top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); // cmbFy
            top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); // GST options
            // Column 10 holds an empty filler panel that takes the spare width, keeping the period
            // and GST controls packed to the left.
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            var gstTypePanel = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = Padding.Empty,
                Padding = new Padding(8, 4, 0, 4)
            };
            gstTypePanel.Controls.Add(new Label { Text = "GST type", AutoSize = true, Margin = new Padding(0, 6, 2, 0) });
            gstTypePanel.Controls.Add(cmbGstMode);
            gstTypePanel.Controls.Add(new Label { Text = "Invoice type", AutoSize = true, Margin = new Padding(12, 6, 2, 0) });
            gstTypePanel.Controls.Add(cmbInvoiceType);
            var lp = new Padding(0, 4, 0, 4);
            top.Controls.Add(rDate, 0, 0);
            top.Controls.Add(new Label { Text = "From", Anchor = AnchorStyles.Left, AutoSize = true, Padding = lp }, 1, 0);
            top.Controls.Add(from, 2, 0);
            top.Controls.Add(new Label { Text = "To", Anchor = AnchorStyles.Left, AutoSize = true, Padding = lp }, 3, 0);
            top.Controls.Add(to, 4, 0);
            top.Controls.Add(rQuarter, 5, 0);
            top.Controls.Add(cmbQuarter, 6, 0);
            top.Controls.Add(rFy, 7, 0);
            top.Controls.Add(cmbFy, 8, 0);
            top.Controls.Add(gstTypePanel, 9, 0);
            top.Controls.Add(new Panel { Dock = DockStyle.Fill }, 10, 0);
            b1 = new Button { Text = "Load", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Tag = "Primary" };
            var export = new Button { Text = "Export CSV", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            var exportXls = new Button { Text = "Export Excel", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            var exportJson = new Button { Text = "Export JSON", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            var btnPrint = new Button { Text = "Print", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            txtG1Search = new TextBox { BorderStyle = BorderStyle.FixedSingle, Width = 300, Height = 30 };
            var buttonRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                Padding = new Padding(0, 4, 0, 0)
            };
            buttonRow.Controls.Add(new Label { Text = "Search", AutoSize = true, Padding = new Padding(0, 6, 6, 0) });
            buttonRow.Controls.Add(txtG1Search);
            buttonRow.Controls.Add(b1);
            buttonRow.Controls.Add(new Label { Text = "", AutoSize = true, Width = 8 });
            buttonRow.Controls.Add(export);
            buttonRow.Controls.Add(exportXls);
            buttonRow.Controls.Add(exportJson);
            buttonRow.Controls.Add(btnPrint);
            top.Controls.Add(buttonRow, 0, 1);
            // The search box and buttons sit in row 1, spanning all twelve columns.
            top.SetColumnSpan(buttonRow, 12);

            /// <summary>Returns all currently-rendered G1 rows (full set after filter, no paging) — used by export.</summary>
            DataTable? G1ExportData()
            {
                // Exports use the whole search-filtered set, not just the current page, so this
                // totals row sums every matching row.
                var work = ReportDataFilterHelper.FilterRows(g1Full, txtG1Search.Text);
                if (work == null || work.Rows.Count == 0) return null;
                // Totals go onto a copy so the table returned by FilterRows gains no extra row;
                // with nothing matching, null is returned, which the JSON export reports as
                // nothing to export.
                var copy = work.Copy();
                ReportDataFilterHelper.AppendTotalsRow(copy, work, "CustomerName", g1SumColumns);
                return copy;
            }
            DateTime ParseFy(string? fy)
            {
                // Blank or unreadable text falls back to the current FY; "2024-25" splits into
                // "2024" and "25" and yields 1 April 2024.
                if (string.IsNullOrWhiteSpace(fy)) return new DateTime(currentFyStartYear, 4, 1);
                var parts = fy!.Split('-', System.StringSplitOptions.TrimEntries | System.StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 1 || !int.TryParse(parts[0], out var sy))
                    return new DateTime(currentFyStartYear, 4, 1);
                return new DateTime(sy, 4, 1);
            }

            (DateTime fromDate, DateTime toDate) ComputePeriod()
            {
                if (rDate.Checked) return (from.Value.Date, to.Value.Date);
                var fyStart = ParseFy(cmbFy.SelectedItem?.ToString());
                // The FY ends the day before the next 1 April, so 2024-25 gives 1 Apr 2024 to 31
                // Mar 2025.
                if (rFy.Checked) return (fyStart, fyStart.AddYears(1).AddDays(-1));
                var mode = cmbQuarter.SelectedItem?.ToString() ?? "Q1";
                // Quarters are offsets from the FY start, not calendar quarters: Q3 of 2024-25
                // starts six months after 1 April, giving 1 Oct to 31 Dec 2024, and Q4 spans 1 Jan
                // to 31 Mar 2025. Unknown text counts as Q1.
                int startMonth = mode switch { "Q1" => 0, "Q2" => 3, "Q3" => 6, "Q4" => 9, _ => 0 };
                var qStart = fyStart.AddMonths(startMonth);
                var qEnd = qStart.AddMonths(3).AddDays(-1);
                return (qStart, qEnd);
            }
            void UpdatePeriodControls()
            {
                from.Enabled = rDate.Checked;
                to.Enabled = rDate.Checked;
                cmbQuarter.Enabled = rQuarter.Checked;
                // The FY combo stays enabled in quarter mode because the quarter is taken from the
                // chosen FY.
                cmbFy.Enabled = rQuarter.Checked || rFy.Checked;
            }
            Dictionary<string, string> G1BuildQueryCore()
            {
                var (fromD, toD) = ComputePeriod();
                var gstModeUi = cmbGstMode.SelectedItem?.ToString();
                // Anything unmatched, including a null selection, sends "All".
                string gstApi = gstModeUi switch
                {
                    "Include GST" => "Inclusive",
                    "Exclude GST" => "Exclusive",
                    _ => "All"
                };
                var invoiceTypeUi = cmbInvoiceType.SelectedItem?.ToString();
                string invoiceTypeApi = invoiceTypeUi switch
                {
                    "B2B" => "B2B",
                    "B2C" => "B2C",
                    _ => "All"
                };
                return new Dictionary<string, string>
                {
                    ["from"] = fromD.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                    ["to"] = toD.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                    ["gstMode"] = gstApi,
                    ["invoiceType"] = invoiceTypeApi
                };
            }

            // Changing either filter reloads from the server; these are attached after
            // SelectedIndex was set to 0 above, so building the form does not start a load.
            cmbGstMode.SelectedIndexChanged += (_, __) => b1.PerformClick();
            cmbInvoiceType.SelectedIndexChanged += (_, __) => b1.PerformClick();
            // Typing must pause 380 ms before g1Full is re-filtered from page 1; the server is not
            // called, and the helper is disposed when the form closes.
            g1SearchDeb = new SearchDebounceHelper(txtG1Search, () => { g1Page = 1; GridRefreshG1(); }, 380);
            FormClosed += (_, _) => g1SearchDeb?.Dispose();
            export.Click += (_, __) => GridExportHelper.TryExportCsv(this, grid, G1ExportData(), "gstr1.csv");
            exportXls.Click += (_, __) => GridExportHelper.TryExportExcel(this, grid, G1ExportData(), "GSTR-1", "gstr1.xlsx");

            void ExportGridJson(DataGridView view)
            {
                var data = G1ExportData();
                if (data is null || data.Rows.Count == 0) { MessageBox.Show(this, "Nothing to export.", "Export", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                using var dlg = new SaveFileDialog { Filter = "JSON|*.json", FileName = "gstr1.json" };
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                var list = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object?>>();
                foreach (DataRow r in data.Rows)
                {
                    var dict = new System.Collections.Generic.Dictionary<string, object?>();
                    // DBNull cells become JSON null; the totals row is written like any other row,
                    // as the last element.
                    foreach (DataColumn col in data.Columns) dict[col.ColumnName] = r.IsNull(col) ? null : r[col];
                    list.Add(dict);
                }
                var json = System.Text.Json.JsonSerializer.Serialize(list, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                System.IO.File.WriteAllText(dlg.FileName, json);
                MessageBox.Show(this, "Exported.", "Export", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            exportJson.Click += (_, __) => ExportGridJson(grid);
            btnPrint.Click += (_, __) => GridPrintHelper.PrintDataGridView(this, grid, Text);
            // Every load goes through this button; the filter combos and the form's Load event
            // call PerformClick on it.
            b1.Click += async (_, __) => await load();
            var p = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1, RowCount = 2,
                Padding = new Padding(8)
            };
            p.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            p.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            p.Controls.Add(top, 0, 0);
            p.Controls.Add(wrap, 0, 1);
            Controls.Add(p);
            ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
            // Title label uses the theme font size in bold.
            var thm = PelleVo.Services.SessionContext.CurrentTheme;
            // Falls back to 9 pt when the theme reports no positive font size.
            var fsReport = thm.FontSize > 0 ? (float)thm.FontSize : 9f;
            lblG1Title.Font = new System.Drawing.Font("Segoe UI", fsReport, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
            GridScreenWidthHelper.ApplyMinimumFromControlRow(this, top, p.Padding);
            GridScreenWidthHelper.ApplyForStandardGridScreen(this, p.Padding, buttonRow, g1Pager);
            UpdatePeriodControls();
            this.api = api;
            // q must be set before the first load; the Load handler attached next fires only once
            // the form is shown, after the constructor has finished.
            q = G1BuildQueryCore;
            // Opening the form loads the default period, the current month to date.
            Load += (_, __) => b1.PerformClick();
        }

        private void GridRefreshG1()
        {
            var pageSize = g1Pager.PageSize;
            // Rebuilds the visible page from g1Full and the search text without a request.
            var work = ReportDataFilterHelper.FilterRows(g1Full, txtG1Search.Text);
            if (work == null)
            {
                // A null result clears the grid and sets the pager to page 1 of zero rows.
                grid.DataSource = null;
                g1Pager.SetClientPageInfo(1, 0, pageSize);
                return;
            }
            // Slice returns the requested page and, in tc, the total row count for the pager; the
            // totals row is then built from this page alone, so the grid total covers only visible
            // rows while exports total all filtered rows.
            var page = ClientPagedTable.Slice(work, g1Page, pageSize, out var _, out var tc);
            ReportDataFilterHelper.AppendTotalsRow(page, page, "CustomerName", g1SumColumns);
            grid.DataSource = page;
            g1Pager.SetClientPageInfo(g1Page, tc, pageSize);
        }

        private async System.Threading.Tasks.Task load()
        {
            // The session token is read again on every load.
            api.SetBearerToken(SessionContext.BearerToken);
            var seq = ++loadSeq;
            // ConfigureAwait(true) resumes on the UI thread, which the label and grid updates
            // below require.
            var d = await api.GetAsync("/finance/gst/gstr1", default, q()).ConfigureAwait(true);
            // A newer load was started while this one was waiting, so its result is discarded.
            if (seq != loadSeq) return;

            // On failure the server message replaces the title and the previous rows are dropped,
            // so an old report is not left on screen.
            if (!d.Success || d.Data is not { } data)
            {
                lblG1Title.Text = d.Message;
                lblG1Period.Text = "";
                g1Full = null;
                GridRefreshG1();
                return;
            }

            // The title comes from the response's "report" string, otherwise "GSTR-1".
            lblG1Title.Text = data.TryGetProperty("report", out var r) && r.ValueKind == System.Text.Json.JsonValueKind.String ? (r.GetString() ?? "GSTR-1") : "GSTR-1";
            var from = data.TryGetProperty("from", out var f) ? JsonDisplayHelper.ScalarToDisplayString(f) : "";
            var to = data.TryGetProperty("to", out var to2) ? JsonDisplayHelper.ScalarToDisplayString(to2) : "";
            var gstModeUi = cmbGstMode.SelectedItem?.ToString() ?? "All";
            var invoiceTypeUi = cmbInvoiceType.SelectedItem?.ToString() ?? "All";
            // The dates come from the response, but the GST and invoice parts are the current
            // combo text.
            lblG1Period.Text = $"Period: {from}  ->  {to}    |    GST: {gstModeUi}    |    Invoice: {invoiceTypeUi}";

            // An absent, non-array or empty rows value is handled as no data.
            if (data.TryGetProperty("rows", out var arr) && arr.ValueKind == System.Text.Json.JsonValueKind.Array && arr.GetArrayLength() > 0)
            {
                g1Full = PelleVo.UI.Helpers.JsonGridHelper.JsonArrayToDataTable(arr);
                // A new result always starts from page 1, even if the pager was further on.
                g1Page = 1;
                GridRefreshG1();

                // These headers are set after GridRefreshG1 has bound the first page, so they
                // override what ApplyFriendlyHeaders chose for the same columns.
                if (grid.Columns.Contains("Gstin")) grid.Columns["Gstin"].HeaderText = "GSTIN";
                if (grid.Columns.Contains("CustomerName")) grid.Columns["CustomerName"].HeaderText = "Customer Name";
                if (grid.Columns.Contains("StateCode")) grid.Columns["StateCode"].HeaderText = "State Code";
                if (grid.Columns.Contains("StateName")) grid.Columns["StateName"].HeaderText = "State Name";
                if (grid.Columns.Contains("InvoiceNumber")) grid.Columns["InvoiceNumber"].HeaderText = "Invoice Number";
                if (grid.Columns.Contains("InvoiceDate")) grid.Columns["InvoiceDate"].HeaderText = "Invoice Date";
                if (grid.Columns.Contains("InvoiceValue")) grid.Columns["InvoiceValue"].HeaderText = "Invoice value";
                if (grid.Columns.Contains("DiscountAmount")) grid.Columns["DiscountAmount"].HeaderText = "Total Discount";
                if (grid.Columns.Contains("AfterDiscountAmount")) grid.Columns["AfterDiscountAmount"].HeaderText = "After discount";
                if (grid.Columns.Contains("InvoiceType")) grid.Columns["InvoiceType"].HeaderText = "Invoice Type";
                if (grid.Columns.Contains("TotalTaxPercent")) grid.Columns["TotalTaxPercent"].HeaderText = "Total Tax%";
                if (grid.Columns.Contains("TaxableValue")) grid.Columns["TaxableValue"].HeaderText = "Taxable Value";
                if (grid.Columns.Contains("CentralTaxAmount")) grid.Columns["CentralTaxAmount"].HeaderText = "Central Tax Amount";
                if (grid.Columns.Contains("StateTaxAmount")) grid.Columns["StateTaxAmount"].HeaderText = "State/UT Tax Amount";
                if (grid.Columns.Contains("IntegratedTaxAmount")) grid.Columns["IntegratedTaxAmount"].HeaderText = "Integrated Tax Amount";
                if (grid.Columns.Contains("CessAmount")) grid.Columns["CessAmount"].HeaderText = "Cess Amt.";
                if (grid.Columns.Contains("TotalTaxAmount")) grid.Columns["TotalTaxAmount"].HeaderText = "Total Tax Amt.";
            }
            else
            {
                g1Full = null;
                GridRefreshG1();
            }
        }
    }
}
