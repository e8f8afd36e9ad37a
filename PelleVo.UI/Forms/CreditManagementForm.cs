/*
 * Shows customer receivables and dealer credit-ledger lines in two tinted tabs, each with a period
 * filter, a party picker, a "Show paid" toggle, a read-only grid and a pager. Each tab keeps its
 * full server result in a DataTable field and shows one slice at a time, so paging never calls the
 * server again. Loading runs in a fixed order: the party picklists are filled first with their
 * change events suppressed, then each tab's data is fetched. Recording a payment or deleting a row
 * sends the entry id from the selected grid row to the API and reloads that tab if the call
 * succeeds.
 */
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;
using PelleVo.UI.Dialogs;

namespace PelleVo.UI.Forms;

/// <summary>Customer receivables and dealer credit balances.</summary>
public sealed class CreditManagementForm : Form
{
    /// <summary>
    /// Item type for both party combo boxes; the combo shows ToString, so Label is the visible
    /// text, and Id 0 stands for the "All" entry, which adds no party filter.
    /// </summary>
    private sealed class PartyPick
    {
        public int Id { get; init; }
        public string Label { get; init; } = "";

        public override string ToString() => Label;
    }

    /// <summary>
    /// A JSON number that fits in an int is returned directly; anything else is parsed from its
    /// text with the invariant culture, so "42" gives 42, while 3.5, null or "abc" give 0, which
    /// the picklist loaders skip as "no id".
    /// </summary>
    private static int JsonElementToInt32(JsonElement e)
    {
        if (e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out var n))
        {
            return n;
        }

        return int.TryParse(e.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var p) ? p : 0;
    }

    /// <summary>
    /// Full unpaged result of the last customer load; null means the load failed, and the grid is
    /// then cleared. custPageNo is the 1-based page shown from it.
    /// </summary>
    private DataTable? custAll;
    private DataGridView custGrid = null!;
    private GridPaginationBar custPager = null!;
    private int custPageNo = 1;
    /// <summary>
    /// True while the customer combo is being refilled, so the SelectedIndexChanged events raised
    /// by Clear and by selecting the first item don't start a data load.
    /// </summary>
    private bool suppressCustPartyEvent;

    /// <summary>
    /// Must run after ThemeEngine.ApplyTheme, because it writes over the back colours the theme
    /// sets, giving each tab its own tint.
    /// </summary>
    private static void ApplyCreditTabChromeAfterTheme(
        TabPage customerPage,
        TabPage dealerPage,
        TableLayoutPanel custRoot,
        TableLayoutPanel dealerRoot,
        FlowLayoutPanel custTop,
        FlowLayoutPanel dealerTop,
        ReportPeriodToolbar custPeriod,
        ReportPeriodToolbar dealerPeriod,
        GridPaginationBar custPager,
        GridPaginationBar dealerPager,
        CheckBox custShowPaid,
        CheckBox dealerShowPaid,
        Color customerTabBg,
        Color dealerTabBg)
    {
        // Only direct children of the bar and of the period toolbar are visited. Radio buttons get
        // the tint, and labels become transparent so the tinted parent shows through them.
        void TintBar(FlowLayoutPanel bar, Color bg, ReportPeriodToolbar period, CheckBox showPaid)
        {
            bar.BackColor = bg;
            period.Top.BackColor = bg;
            foreach (Control c in period.Top.Controls)
            {
                if (c is RadioButton rb)
                {
                    rb.BackColor = bg;
                }
                else if (c is Label lb)
                {
                    lb.BackColor = Color.Transparent;
                }
            }
            showPaid.BackColor = bg;
            foreach (Control c in bar.Controls)
            {
                if (c is Label l)
                {
                    l.BackColor = Color.Transparent;
                }
            }
        }

        customerPage.BackColor = customerTabBg;
        dealerPage.BackColor = dealerTabBg;
        custRoot.BackColor = customerTabBg;
        dealerRoot.BackColor = dealerTabBg;
        custPager.BackColor = customerTabBg;
        dealerPager.BackColor = dealerTabBg;
        TintBar(custTop, customerTabBg, custPeriod, custShowPaid);
        TintBar(dealerTop, dealerTabBg, dealerPeriod, dealerShowPaid);
    }

    /// <summary>
    /// A column is hidden when its DataPropertyName or its Name matches one of the names, ignoring
    /// case. Names with no matching column are ignored, and this method only hides, never shows.
    /// </summary>
    private static void HideCreditGridColumns(DataGridView grid, params string[] names)
    {
        foreach (DataGridViewColumn col in grid.Columns)
        {
            if (!names.Any(n => string.Equals(n, col.DataPropertyName, StringComparison.OrdinalIgnoreCase)
                                || string.Equals(n, col.Name, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            col.Visible = false;
        }
    }

    /// <summary>
    /// Counting starts at display index 1 when the "__grid_sno" serial column exists, so that
    /// column stays first; with it present, CustomerName, CustomerCode and InvoiceNumber get 1, 2
    /// and 3. A missing name is skipped without using up an index, and each column found is made
    /// visible again.
    /// </summary>
    private static void SetCreditGridColumnOrder(DataGridView grid, params string[] names)
    {
        var display = grid.Columns.Contains("__grid_sno") ? 1 : 0;
        foreach (var name in names)
        {
            var col = grid.Columns[name];
            if (col == null)
            {
                continue;
            }

            col.Visible = true;
            col.DisplayIndex = display++;
        }
    }

    /// <summary>
    /// Returns false for null and DBNull, leaving d at 0. The current culture is tried first, as
    /// the grid's amounts are written with it (NumberDisplayHelper.FormatDecimal), so "120,00" is
    /// 120 where the comma is the decimal separator. If that fails, the invariant format is tried.
    /// </summary>
    internal static bool TryGetDecimal(object? v, out decimal d)
    {
        d = 0;
        if (v == null || v is DBNull)
        {
            return false;
        }

        var s = Convert.ToString(v, CultureInfo.CurrentCulture);
        // The || stops at the first parse that succeeds. When both fail, TryParse leaves d at 0,
        // so callers that ignore the return value still see 0.
        return decimal.TryParse(s, NumberStyles.Number, CultureInfo.CurrentCulture, out d)
               || decimal.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Number, CultureInfo.InvariantCulture, out d);
    }

    /// <summary>
    /// Dealer-tab state, used the same way as the customer fields above.
    /// </summary>
    private DataTable? dealerAll;
    private DataGridView dealerGrid = null!;
    private GridPaginationBar dealerPager = null!;
    private int dealerPageNo = 1;
    private bool suppressDealerPartyEvent;

    /// <summary>
    /// Applies custPageNo and the pager's page size to the cached table, so it must be called after
    /// either one or custAll changes. With no table, the grid is emptied and the pager gets page 1
    /// with 0 rows.
    /// </summary>
    private void RenderCustPage()
    {
        if (custAll == null)
        {
            custGrid.DataSource = null;
            custPager.SetClientPageInfo(1, 0, custPager.PageSize);
            return;
        }

        var ps = custPager.PageSize;
        custGrid.DataSource = ClientPagedTable.Slice(custAll, custPageNo, ps, out _, out var total);
        // The pager gets the total row count from Slice, not the size of the slice, so it can work
        // out the number of pages.
        custPager.SetClientPageInfo(custPageNo, total, ps);
    }

    /// <summary>
    /// Same as RenderCustPage, for the dealer grid and pager.
    /// </summary>
    private void RenderDealerPage()
    {
        if (dealerAll == null)
        {
            dealerGrid.DataSource = null;
            dealerPager.SetClientPageInfo(1, 0, dealerPager.PageSize);
            return;
        }

        var ps = dealerPager.PageSize;
        dealerGrid.DataSource = ClientPagedTable.Slice(dealerAll, dealerPageNo, ps, out _, out var total);
        dealerPager.SetClientPageInfo(dealerPageNo, total, ps);
    }

    /// <summary>
    /// Builds both tabs and attaches their handlers. No data is fetched here; fetching waits for
    /// the form's Load event at the end.
    /// </summary>
    public CreditManagementForm(DorreViaApiClient api)
    {
        Text = "Credit Management";
        Width = 1000;
        Height = 640;

        var tabs = new TabControl { Dock = DockStyle.Fill };
        Controls.Add(tabs);

        // Pale sky vs pale powder — strong contrast between tabs.
        var customerTabBg = Color.FromArgb(232, 244, 252);
        var dealerTabBg = Color.FromArgb(248, 238, 248);

        var tabCust = new TabPage("Customer")
        {
            BackColor = customerTabBg,
            Padding = new Padding(0),
        };
        tabs.TabPages.Add(tabCust);

        var custPeriod = new ReportPeriodToolbar();
        var cmbCustomer = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 280 };
        custGrid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
        custPager = new GridPaginationBar { Dock = DockStyle.Fill };
        // The pager reports the page wanted; only the cached table is sliced again.
        custPager.PageRequested += (_, p) =>
        {
            custPageNo = p;
            RenderCustPage();
        };
        // Goes back to page 1 because the old page number may be past the last page at the new
        // size; page 5 at 20 rows is beyond 100 rows shown 50 at a time.
        custPager.PageSizeChanged += (_, _) =>
        {
            custPageNo = 1;
            RenderCustPage();
        };
        // Runs after every DataSource assignment, including each page change, so headers, hidden
        // columns and order are applied again each time the columns are regenerated.
        custGrid.DataBindingComplete += (_, _) =>
        {
            DataGridViewPresentationHelper.ApplyFriendlyHeaders(custGrid);
            // CreditEntryId is only hidden. It stays in the bound row, where
            // GetCustomerCreditEntryIdFromSelection reads it.
            DataGridViewPresentationHelper.HideTechnicalColumns(custGrid, "CreditEntryId", true);
            HideCreditGridColumns(custGrid, "CustomerId", "InvoiceId", "CreatedByUserId",
                "PaidAtUtc", "PaidReason", "UpdateReason", "DeletedAtUtc", "DeletedReason", "IsDeleted");
            if (custGrid.Columns.Contains("CreditAmount"))
            {
                // CreditAmount is shown as "Outstanding", and EditCustomerPayment_Click uses the
                // same column as the amount still owed.
                custGrid.Columns["CreditAmount"].HeaderText = "Outstanding";
            }

            SetCreditGridColumnOrder(custGrid, "CustomerName", "CustomerCode", "InvoiceNumber");
        };
        custAll = null;
        custPageNo = 1;
        suppressCustPartyEvent = false;

        // Requests customers 500 at a time and stops on a failed response, on a missing or
        // non-array "items", or on a page with fewer than 500 rows. For 1200 customers it reads
        // 500, 500 and then 200; for exactly 1000, a third request returns 0 rows and ends the
        // loop.
        async Task LoadCustomerPartyPicklistAsync()
        {
            api.SetBearerToken(SessionContext.BearerToken);
            var q = new Dictionary<string, string>
            {
                ["pageSize"] = "500",
                ["page"] = "1",
            };
            // Set before Clear, because clearing and then selecting the first item each raise
            // SelectedIndexChanged.
            suppressCustPartyEvent = true;
            cmbCustomer.Items.Clear();
            cmbCustomer.Items.Add(new PartyPick { Id = 0, Label = "All customers" });
            for (var page = 1; ; page++)
            {
                q["page"] = page.ToString(CultureInfo.InvariantCulture);
                var r = await api.GetAsync("/masters/customers", CancellationToken.None, q);
                if (r.Success && r.Data is { } root
                    && root.TryGetProperty("items", out var items)
                    && items.ValueKind == JsonValueKind.Array)
                {
                    foreach (var row in items.EnumerateArray())
                    {
                        // Rows without a positive id are left out, so Id 0 stays reserved for "All
                        // customers".
                        var cid = row.TryGetProperty("CustomerId", out var cidEl) ? JsonElementToInt32(cidEl) : 0;
                        if (cid <= 0)
                        {
                            continue;
                        }

                        var code = row.TryGetProperty("CustomerCode", out var cc) ? cc.GetString() ?? "" : "";
                        var nm = row.TryGetProperty("CustomerName", out var cn) ? cn.GetString() ?? "" : "";
                        // Shows "code — name", or just the name when the code is blank.
                        var label = string.IsNullOrWhiteSpace(code) ? nm : $"{code} — {nm}";
                        cmbCustomer.Items.Add(new PartyPick { Id = cid, Label = label });
                    }
                    // A full page skips the break and requests the next page.
                    if (items.GetArrayLength() >= 500) continue;
                }
                break;
            }

            // Selecting "All customers" while events are still suppressed triggers no load; the
            // Load handler loads the data explicitly afterwards.
            cmbCustomer.SelectedIndex = 0;
            suppressCustPartyEvent = false;
        }

        var chkShowPaid = new CheckBox { Text = "Show paid", AutoSize = true };

        // Builds the query from the period toolbar, adds showPaid as "1" or "0", and adds
        // customerId only for a real customer. On success the whole result is cached and the view
        // goes back to page 1.
        async Task LoadCustomerDataAsync()
        {
            api.SetBearerToken(SessionContext.BearerToken);
            var q = custPeriod.ToDateQuery();
            q["showPaid"] = chkShowPaid.Checked ? "1" : "0";
            if (cmbCustomer.SelectedItem is PartyPick cpick && cpick.Id > 0)
            {
                q["customerId"] = cpick.Id.ToString(CultureInfo.InvariantCulture);
            }

            var res = await api.GetAsync("/finance/customer-credits", CancellationToken.None, q);
            // A failed call, a missing body or a missing "items" property all clear the cached
            // table, so the grid never shows data from an earlier load.
            if (!res.Success || res.Data is not { } data || !data.TryGetProperty("items", out var items))
            {
                custAll = null;
                RenderCustPage();
                return;
            }

            custAll = JsonGridHelper.JsonArrayToDataTable(items);
            custPageNo = 1;
            RenderCustPage();
        }

        // When the user picks a party, that tab is reloaded; refills made while the flag is set
        // are ignored.
        cmbCustomer.SelectedIndexChanged += async (_, _) =>
        {
            if (suppressCustPartyEvent)
            {
                return;
            }

            await LoadCustomerDataAsync();
        };
        var btnLoadCust = new Button { Text = "Load", AutoSize = true, Tag = "Primary" };
        var btnCsvCust = new Button { Text = "Export CSV", AutoSize = true };
        var btnExcelCust = new Button { Text = "Export Excel", AutoSize = true };
        var btnPrintCust = new Button { Text = "Print", AutoSize = true };
        var btnEditCust = new Button { Text = "Edit", AutoSize = true };
        var btnDelCust = new Button { Text = "Delete", AutoSize = true };
        // The Load button and the Show paid box both reload. No handler is attached here for
        // changes to the period toolbar, so those changes take effect on the next load.
        btnLoadCust.Click += async (_, _) => await LoadCustomerDataAsync();
        chkShowPaid.CheckedChanged += async (_, _) => await LoadCustomerDataAsync();
        btnCsvCust.Click += (_, _) => GridExportHelper.TryExportCsv(this, custGrid, "customer-credits.csv");
        btnExcelCust.Click += (_, _) =>
            GridExportHelper.TryExportExcel(this, custGrid, "Customer credits", "customer-credits.xlsx");
        btnPrintCust.Click += (_, _) => GridPrintHelper.PrintDataGridView(this, custGrid, Text + " — Customer");

        // Returns 0 when no row is current or its CreditEntryId doesn't parse; callers treat 0 as
        // "nothing selected".
        int GetCustomerCreditEntryIdFromSelection()
        {
            if (custGrid.CurrentRow?.DataBoundItem is not DataRowView drv)
            {
                return 0;
            }

            return int.TryParse(drv.Row["CreditEntryId"]?.ToString(), out var id) ? id : 0;
        }

        // Reads the selected entry and its outstanding CreditAmount, which must be above 0. The
        // dialog then supplies the amount to collect and a reason, and these are sent as a PUT.
        // The server's message is always shown, and a success reloads the tab, which returns it to
        // page 1.
        async void EditCustomerPayment_Click(object? s, EventArgs e)
        {
            var id = GetCustomerCreditEntryIdFromSelection();
            if (id <= 0)
            {
                return;
            }

            if (custGrid.CurrentRow?.DataBoundItem is not DataRowView row)
            {
                return;
            }

            if (!TryGetDecimal(row.Row["CreditAmount"], out var pending) || pending <= 0)
            {
                MessageBox.Show(this, "This row has no outstanding amount to collect.", Text, MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            if (!CreditPaymentEditDialog.ShowEdit(this, "Record payment — customer", pending, out var amt, out var reason))
            {
                return;
            }

            api.SetBearerToken(SessionContext.BearerToken);
            var res = await api.PutJsonAsync(
                $"/finance/customer-credits/{id}",
                new { collectAmount = (double)amt, reason },
                CancellationToken.None);
            MessageBox.Show(this, res.Message, Text, MessageBoxButtons.OK,
                res.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            if (res.Success)
            {
                await LoadCustomerDataAsync();
            }
        }

        // An empty reason means the prompt was cancelled or left blank, and no request is sent.
        async void DeleteCustomerCreditRow_Click(object? s, EventArgs e)
        {
            var id = GetCustomerCreditEntryIdFromSelection();
            if (id <= 0)
            {
                return;
            }

            var reason = ReasonPromptDialog.Prompt(this, "Reason to delete credit row");
            if (reason.Length == 0)
            {
                return;
            }

            api.SetBearerToken(SessionContext.BearerToken);
            // The reason is sent as a JSON body with the DELETE request.
            var res = await api.DeleteJsonAsync($"/finance/customer-credits/{id}", new { reason }, CancellationToken.None);
            MessageBox.Show(this, res.Message, Text, MessageBoxButtons.OK,
                res.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            if (res.Success)
            {
                await LoadCustomerDataAsync();
            }
        }

        btnEditCust.Click += EditCustomerPayment_Click;
        btnDelCust.Click += DeleteCustomerCreditRow_Click;

        // Toolbar controls appear left to right in the order added, and wrap when the form is
        // narrow.
        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(8),
            WrapContents = true,
            BackColor = customerTabBg,
        };
        bar.Controls.Add(custPeriod.Top);
        bar.Controls.Add(new Label { Text = "Customer", AutoSize = true, Margin = new Padding(8, 10, 4, 0), Padding = Padding.Empty });
        bar.Controls.Add(cmbCustomer);
        bar.Controls.Add(chkShowPaid);
        bar.Controls.Add(btnLoadCust);
        bar.Controls.Add(btnEditCust);
        bar.Controls.Add(btnDelCust);
        bar.Controls.Add(btnCsvCust);
        bar.Controls.Add(btnExcelCust);
        bar.Controls.Add(btnPrintCust);

        // Three rows: the toolbar takes its natural height, the grid fills the rest, and the pager
        // has a fixed 52-pixel row.
        var custRoot = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            BackColor = customerTabBg,
        };
        custRoot.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        custRoot.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        custRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 52f));
        custRoot.Controls.Add(bar, 0, 0);
        custRoot.Controls.Add(custGrid, 0, 1);
        custRoot.Controls.Add(custPager, 0, 2);
        tabCust.Controls.Add(custRoot);

        // The dealer tab follows the customer pattern, but has no Delete button and only lets
        // payments be recorded on CREDIT lines.
        var tabDealer = new TabPage("Dealer")
        {
            BackColor = dealerTabBg,
            Padding = new Padding(0),
        };
        tabs.TabPages.Add(tabDealer);

        var dealerPeriod = new ReportPeriodToolbar();
        var cmbDealer = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 280 };
        dealerGrid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
        dealerPager = new GridPaginationBar { Dock = DockStyle.Fill };
        dealerPager.PageRequested += (_, p) =>
        {
            dealerPageNo = p;
            RenderDealerPage();
        };
        dealerPager.PageSizeChanged += (_, _) =>
        {
            dealerPageNo = 1;
            RenderDealerPage();
        };
        dealerGrid.DataBindingComplete += (_, _) =>
        {
            DataGridViewPresentationHelper.ApplyFriendlyHeaders(dealerGrid);
            // CreditLedgerId is only hidden, as GetDealerLedgerIdFromSelection reads it from the
            // bound row.
            DataGridViewPresentationHelper.HideTechnicalColumns(dealerGrid, "CreditLedgerId", true);
            // RemainingAmount is hidden, while OutstandingAmount is relabelled and used as the
            // pending amount when recording a dealer payment.
            HideCreditGridColumns(dealerGrid, "DealerId", "RefId", "RemainingAmount", "BusinessId");
            if (dealerGrid.Columns.Contains("OutstandingAmount"))
            {
                dealerGrid.Columns["OutstandingAmount"].HeaderText = "Outstanding";
            }

            SetCreditGridColumnOrder(dealerGrid, "DealerName", "DealerCode", "InvoiceNumber");
        };
        dealerAll = null;
        dealerPageNo = 1;
        suppressDealerPartyEvent = false;

        // Pages through dealers exactly as the customer picklist does, 500 rows per request.
        async Task LoadDealerPartyPicklistAsync()
        {
            api.SetBearerToken(SessionContext.BearerToken);
            var q = new Dictionary<string, string>
            {
                ["pageSize"] = "500",
                ["page"] = "1",
            };
            suppressDealerPartyEvent = true;
            cmbDealer.Items.Clear();
            cmbDealer.Items.Add(new PartyPick { Id = 0, Label = "All dealers" });
            for (var page = 1; ; page++)
            {
                q["page"] = page.ToString(CultureInfo.InvariantCulture);
                var r = await api.GetAsync("/masters/dealers", CancellationToken.None, q);
                if (r.Success && r.Data is { } root
                    && root.TryGetProperty("items", out var items)
                    && items.ValueKind == JsonValueKind.Array)
                {
                    foreach (var row in items.EnumerateArray())
                    {
                        var did = row.TryGetProperty("DealerId", out var didEl) ? JsonElementToInt32(didEl) : 0;
                        if (did <= 0)
                        {
                            continue;
                        }

                        var code = row.TryGetProperty("DealerCode", out var dc) ? dc.GetString() ?? "" : "";
                        var nm = row.TryGetProperty("DealerName", out var dn) ? dn.GetString() ?? "" : "";
                        var label = string.IsNullOrWhiteSpace(code) ? nm : $"{code} — {nm}";
                        cmbDealer.Items.Add(new PartyPick { Id = did, Label = label });
                    }
                    if (items.GetArrayLength() >= 500) continue;
                }
                break;
            }

            cmbDealer.SelectedIndex = 0;
            suppressDealerPartyEvent = false;
        }

        var dealerChkShowPaid = new CheckBox { Text = "Show paid", AutoSize = true };

        // Data is read from /finance/credit-ledger, while payments are sent to
        // /finance/dealer-credit-ledger/{id}.
        async Task LoadDealerDataAsync()
        {
            api.SetBearerToken(SessionContext.BearerToken);
            var q = dealerPeriod.ToDateQuery();
            q["showPaid"] = dealerChkShowPaid.Checked ? "1" : "0";
            if (cmbDealer.SelectedItem is PartyPick dpick && dpick.Id > 0)
            {
                q["dealerId"] = dpick.Id.ToString(CultureInfo.InvariantCulture);
            }

            var res = await api.GetAsync("/finance/credit-ledger", CancellationToken.None, q);
            if (res.Success && res.Data is { } data && data.TryGetProperty("items", out var items))
            {
                dealerAll = JsonGridHelper.JsonArrayToDataTable(items);
                dealerPageNo = 1;
                RenderDealerPage();
            }
            else
            {
                dealerAll = null;
                RenderDealerPage();
            }
        }

        cmbDealer.SelectedIndexChanged += async (_, _) =>
        {
            if (suppressDealerPartyEvent)
            {
                return;
            }

            await LoadDealerDataAsync();
        };
        var btnLoadDealer = new Button { Text = "Load", AutoSize = true, Tag = "Primary" };
        var btnCsvDealer = new Button { Text = "Export CSV", AutoSize = true };
        var btnExcelDealer = new Button { Text = "Export Excel", AutoSize = true };
        var btnPrintDealer = new Button { Text = "Print", AutoSize = true };
        var btnEditDealer = new Button { Text = "Edit", AutoSize = true };
        btnCsvDealer.Click += (_, _) => GridExportHelper.TryExportCsv(this, dealerGrid, "dealer-credit-ledger.csv");
        btnExcelDealer.Click += (_, _) =>
            GridExportHelper.TryExportExcel(this, dealerGrid, "Dealer credit ledger", "dealer-credit-ledger.xlsx");
        btnPrintDealer.Click += (_, _) => GridPrintHelper.PrintDataGridView(this, dealerGrid, Text + " — Dealer");
        btnLoadDealer.Click += async (_, _) => await LoadDealerDataAsync();
        dealerChkShowPaid.CheckedChanged += async (_, _) => await LoadDealerDataAsync();

        // Returns 0 when no row is current or its CreditLedgerId doesn't parse.
        int GetDealerLedgerIdFromSelection()
        {
            if (dealerGrid.CurrentRow?.DataBoundItem is not DataRowView drv)
            {
                return 0;
            }

            return int.TryParse(drv.Row["CreditLedgerId"]?.ToString(), out var id) ? id : 0;
        }

        async void EditDealerPayment_Click(object? s, EventArgs e)
        {
            var id = GetDealerLedgerIdFromSelection();
            if (id <= 0)
            {
                return;
            }

            if (dealerGrid.CurrentRow?.DataBoundItem is not DataRowView drv)
            {
                return;
            }

            // Only rows whose TxnType is CREDIT, in any case, can take a payment; other ledger
            // rows are rejected with a message.
            var txnType = drv.Row["TxnType"]?.ToString() ?? "";
            if (!string.Equals(txnType, "CREDIT", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(this, "Select an invoice credit line (Txn type CREDIT) to record a payment.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // When the column is absent, null is passed, so pending stays 0 and the message below
            // is shown; that is why the return value can be ignored.
            TryGetDecimal(drv.Row.Table.Columns.Contains("OutstandingAmount") ? drv.Row["OutstandingAmount"] : null, out var pending);
            if (pending <= 0)
            {
                MessageBox.Show(this, "This line has no outstanding amount to collect.", Text, MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            if (!CreditPaymentEditDialog.ShowEdit(this, "Record payment — dealer", pending, out var amt, out var reason))
            {
                return;
            }

            api.SetBearerToken(SessionContext.BearerToken);
            var res = await api.PutJsonAsync(
                $"/finance/dealer-credit-ledger/{id}",
                new { collectAmount = (double)amt, reason },
                CancellationToken.None);
            MessageBox.Show(this, res.Message, Text, MessageBoxButtons.OK,
                res.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            if (res.Success)
            {
                await LoadDealerDataAsync();
            }
        }

        btnEditDealer.Click += EditDealerPayment_Click;

        var barDealer = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(8),
            WrapContents = true,
            BackColor = dealerTabBg,
        };
        barDealer.Controls.Add(dealerPeriod.Top);
        barDealer.Controls.Add(new Label { Text = "Dealer", AutoSize = true, Margin = new Padding(8, 10, 4, 0), Padding = Padding.Empty });
        barDealer.Controls.Add(cmbDealer);
        barDealer.Controls.Add(dealerChkShowPaid);
        barDealer.Controls.Add(btnLoadDealer);
        barDealer.Controls.Add(btnEditDealer);
        barDealer.Controls.Add(btnCsvDealer);
        barDealer.Controls.Add(btnExcelDealer);
        barDealer.Controls.Add(btnPrintDealer);

        var dealerRoot = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            BackColor = dealerTabBg,
        };
        dealerRoot.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        dealerRoot.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        dealerRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 52f));
        dealerRoot.Controls.Add(barDealer, 0, 0);
        dealerRoot.Controls.Add(dealerGrid, 0, 1);
        dealerRoot.Controls.Add(dealerPager, 0, 2);
        tabDealer.Controls.Add(dealerRoot);

        // The theme is applied first, then the tab tints, so the tints are kept; each period
        // toolbar's filter mode is applied last.
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        ApplyCreditTabChromeAfterTheme(
            tabCust,
            tabDealer,
            custRoot,
            dealerRoot,
            bar,
            barDealer,
            custPeriod,
            dealerPeriod,
            custPager,
            dealerPager,
            chkShowPaid,
            dealerChkShowPaid,
            customerTabBg,
            dealerTabBg);
        custPeriod.ApplyFilterMode();
        dealerPeriod.ApplyFilterMode();

        // The picklists load before the data so both combos already sit on "All" without firing
        // extra loads. The four calls run one after another, not at the same time.
        Load += async (_, _) =>
        {
            await LoadCustomerPartyPicklistAsync();
            await LoadDealerPartyPicklistAsync();
            await LoadCustomerDataAsync();
            await LoadDealerDataAsync();
        };
    }
}
