/*
 * Lists sales bills for a date range in a paged grid, shows the current bill's lines underneath,
 * and runs preview, print, PDF, share, cancel, return and delete actions on that bill. ReloadAsync
 * is the main path: it refreshes settings from /settings, builds a query from the filter controls,
 * binds the returned items, then reformats, hides, sizes, styles and orders columns before
 * recomputing page totals and loading lines for the current row. Selection changes go through
 * LoadSelectedLinesAsync, which refreshes the selected-bill chips and which action buttons are
 * enabled. Column widths the user drags are saved after a short pause, and widths changed
 * elsewhere arrive through a static event that is detached on close. Two flags gate ReloadAsync:
 * one drops overlapping calls, and one ignores channel and visibility events until the first load
 * has finished.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Models.Theme;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;
using System.Drawing.Drawing2D;

namespace PelleVo.UI.Forms;

/// <summary>
/// Works as a standalone window, or inside a host that passes the two optional callbacks so Billing
/// opens in the host instead of in a modal dialog owned by this form.
/// </summary>
public sealed class SalesInvoiceListForm : Form
{
    private readonly DorreViaApiClient _api;
    /// <summary>
    /// When set, OpenSelectedForEdit hands the invoice id to this callback and returns. The
    /// permission check and the modal BillingFormErp are used only when it is null.
    /// </summary>
    private readonly Action<int>? _openBillingInHost;
    /// <summary>
    /// Partial-return counterpart of the callback above. It is used by ReturnSelectedAsync after
    /// that method's own permission check passes.
    /// </summary>
    private readonly Action<int>? _openBillingPartialReturnInHost;
    /// <summary>
    /// Set from the CreateNewBillOnEditBill setting. When true, the list query sends
    /// includeParents=1, the superseded and parent columns stay visible, and ApplyRowStyles tints
    /// superseded rows.
    /// </summary>
    private bool _includeParents;
    private bool _enableIgstSetting;
    private bool _showRoundOff;
    private bool _ecommEnabled;
    private bool _b2bEnabled;
    /// <summary>
    /// Set in ReloadAsync's finally block, so it becomes true even when the first request fails.
    /// Until then, channel-combo changes and VisibleChanged do not start a reload, which leaves the
    /// first fetch to the Load event.
    /// </summary>
    private bool _initialLoadDone;
    /// <summary>
    /// Re-entrancy guard for ReloadAsync. A call that arrives while another reload runs returns at
    /// once and is not queued, so that call's page or filter values are not fetched by it.
    /// </summary>
    private bool _reloadInFlight;
    private readonly PasteableDateField _from = DatePickerHelper.CreateDatePicker(IstTimeHelper.Today);
    private readonly PasteableDateField _to = DatePickerHelper.CreateDatePicker(IstTimeHelper.Today);
    private readonly TextBox _txtBillNo = new() { Width = 180 };
    private readonly CheckBox _chkDiscount = new() { Text = "Discount", AutoSize = true, Margin = new Padding(10, 8, 0, 0) };
    private readonly ComboBox _cmbChannel = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120, Margin = new Padding(10, 4, 0, 0), Visible = false };
    private readonly Label _lblChannel = new() { Text = "Channel", AutoSize = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Margin = new Padding(10, 8, 4, 0), Visible = false };
    private readonly DataGridView _grid = new() { Dock = DockStyle.Fill, ReadOnly = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None, AllowUserToResizeColumns = true };
    private readonly DataGridView _lines = new() { Dock = DockStyle.Fill, ReadOnly = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None, AllowUserToResizeColumns = true, ScrollBars = ScrollBars.Both };
    /// <summary>
    /// Maps column name to width with ordinal (case-sensitive) keys. The whole dictionary is
    /// replaced whenever widths are loaded from settings. It is passed to CaptureFromGrid after a
    /// user resize and to SaveWidthsAsync when the save timer fires.
    /// </summary>
    private Dictionary<string, int> _billListColWidths = new(StringComparer.Ordinal);
    /// <summary>
    /// True only while ApplyBillListGridColumnLayout is writing widths. Width changes made by code
    /// raise ColumnWidthChanged too, and this flag stops them from being captured and saved as if
    /// the user had made them.
    /// </summary>
    private bool _applyingBillListGridColumnLayout;
    /// <summary>
    /// Created lazily on the first user resize and disposed in FormClosed. It debounces saves so a
    /// drag that raises many width changes produces a single save.
    /// </summary>
    private System.Windows.Forms.Timer? _billListColWidthSaveTimer;
    private readonly GridPaginationBar _pager = new() { Dock = DockStyle.Top };
    private readonly FlowLayoutPanel _chipTotBill;
    private readonly Label _lblTotBill;
    private readonly FlowLayoutPanel _chipTotPay;
    private readonly Label _lblTotPay;
    private readonly FlowLayoutPanel _chipTotPaid;
    private readonly Label _lblTotPaid;
    private readonly Label _lblTotalsHint = new() { Text = "This page", AutoSize = true, Tag = "KeepForeColor", Margin = new Padding(14, 10, 6, 0), Padding = Padding.Empty };
    private readonly Label _lblSelHint = new() { Text = "Selected bill", AutoSize = true, Tag = "KeepForeColor", Margin = new Padding(18, 10, 6, 0), Padding = Padding.Empty, Visible = false };
    private readonly FlowLayoutPanel _chipSelPay;
    private readonly Label _lblSelPay;
    private readonly FlowLayoutPanel _chipSelPaid;
    private readonly Label _lblSelPaid;
    private readonly ToolTip _tips = new() { ShowAlways = true };
    private readonly Button _btnPreview = new() { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
    private readonly Button _btnPdf = new() { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
    private readonly Button _btnPrint = new() { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
    private readonly Button _btnSms = new() { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
    private readonly Button _btnWhatsapp = new() { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
    private readonly Button _btnDelete = new() { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
    private readonly Button _btnCancelBill = new() { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
    private readonly Button _btnReturnBill = new() { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
    /// <summary>
    /// One-based page number. Filter changes reset it to 1, and ReloadAsync overwrites it with the
    /// page the server reports, so it always reflects what the grid shows.
    /// </summary>
    private int _page = 1;

    /// <summary>
    /// These defaults apply until LoadBillListSettingsAsync reads /settings. Any setting that is
    /// absent or unreadable keeps the value it had before.
    /// </summary>
    private bool _showSms = true;
    private bool _showWhatsapp = true;
    private bool _showPreview = true;
    private bool _showBillListTotals = true;
    private bool _enableGstSetting = true;
    private string _invoiceTitle = "";
    /// <summary>
    /// Changed only to A4, A5 or a value that InvoicePrintHelper.IsThermalPaper accepts. It picks
    /// the print template and printer in the preview, print and PDF paths.
    /// </summary>
    private string _billPaperSize = "A5";
    public SalesInvoiceListForm(DorreViaApiClient api, Action<int>? openBilling = null, Action<int>? openBillingPartialReturn = null)
    {
        // The chips must be built before anything else because the value labels are readonly
        // fields and can only be assigned through these out parameters inside the constructor.
        _chipTotBill = CreateTotalsChip("Bill amount", out _lblTotBill);
        _chipTotPay = CreateTotalsChip("Total to pay", out _lblTotPay);
        _chipTotPaid = CreateTotalsChip("Paid amount", out _lblTotPaid);
        _chipSelPay = CreateTotalsChip("Total to pay", out _lblSelPay);
        _chipSelPaid = CreateTotalsChip("Paid amount", out _lblSelPaid);
        // The selected-bill chips stay hidden until UpdateSelectedBillTotals receives a row and
        // the totals setting is on.
        _chipSelPay.Visible = false;
        _chipSelPaid.Visible = false;
        _api = api;
        _openBillingInHost = openBilling;
        _openBillingPartialReturnInHost = openBillingPartialReturn;
        Text = "Bills";
        Width = 1200;
        Height = 700;

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 1, Padding = new Padding(8), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var filters = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, AutoScroll = false, Padding = new Padding(0), Margin = new Padding(0) };
        Label Lab(string t)
            => new() { Text = t, AutoSize = false, Width = 72, Height = 38, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Margin = new Padding(0, 0, 6, 0) };
        filters.Controls.Add(Lab("From"));
        filters.Controls.Add(_from);
        filters.Controls.Add(Lab("To"));
        filters.Controls.Add(_to);
        filters.Controls.Add(new Label { Text = "Search", AutoSize = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Margin = new Padding(8, 8, 6, 0), Padding = Padding.Empty });
        _txtBillNo.Width = 260;
        _txtBillNo.BorderStyle = BorderStyle.FixedSingle;
        _txtBillNo.Multiline = true;
        _txtBillNo.Height = 30;
        filters.Controls.Add(_txtBillNo);
        _tips.SetToolTip(_txtBillNo, "Bill number, customer/dealer name, or mobile");
        filters.Controls.Add(_chkDiscount);
        _tips.SetToolTip(_chkDiscount, "Show only bills that have a discount applied");
        // Index 0 is "All". ReloadAsync lower-cases the selected item and sends billChannel only
        // for online, offline or b2b, so "All" sends no channel filter.
        _cmbChannel.Items.AddRange(new object[] { "All", "Online", "Offline", "B2B" });
        _cmbChannel.SelectedIndex = 0;
        filters.Controls.Add(_lblChannel);
        filters.Controls.Add(_cmbChannel);
        _tips.SetToolTip(_cmbChannel, "Filter Online, Offline, or B2B bills");
        var btnLoad = new Button { Text = "Load", AutoSize = true, Tag = "Primary", Margin = new Padding(10, 0, 0, 0) };
        filters.Controls.Add(btnLoad);

        ConfigureActionButton(_btnPreview, "Preview");
        ConfigureActionButton(_btnPdf, "PDF");
        _tips.SetToolTip(_btnPdf, "Download PDF");
        ConfigureActionButton(_btnPrint, "Print");
        ConfigureActionButton(_btnSms, "SMS");
        ConfigureActionButton(_btnWhatsapp, "WhatsApp");
        ConfigureActionButton(_btnReturnBill, "Return");
        ConfigureActionButton(_btnCancelBill, "Cancel");
        ConfigureActionButton(_btnDelete, "Delete");
        // Only sets the starting visibility. UpdateActionEnablement re-reads the session
        // permission each time it runs, so the button follows any later change.
        _btnDelete.Visible = SessionContext.CanDeleteInvoices;
        _tips.SetToolTip(_btnReturnBill, "Full or partial sales return (partial opens Billing; creates SR note)");
        _tips.SetToolTip(_btnCancelBill, "Cancel bill (creates CANCEL credit note / CA number; restores stock)");
        _tips.SetToolTip(_btnDelete, "Power user: delete bill (saves reason; renumbers as DEL-…)");
        _btnPreview.Margin = new Padding(14, 0, 0, 0);
        filters.Controls.Add(_btnPreview);
        filters.Controls.Add(_btnPdf);
        filters.Controls.Add(_btnPrint);
        filters.Controls.Add(_btnSms);
        filters.Controls.Add(_btnWhatsapp);
        filters.Controls.Add(_btnReturnBill);
        filters.Controls.Add(_btnCancelBill);
        filters.Controls.Add(_btnDelete);
        layout.Controls.Add(filters, 0, 0);

        var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 360 };
        split.Panel1.Controls.Add(_grid);
        split.Panel2.Controls.Add(_lines);
        // The totals hint, the three page chips and the selected-bill chips are placed in the
        // pager row after its own controls, so the totals sit next to the page numbers.
        _pager.AppendAfterLast(_lblTotalsHint, _chipTotBill, _chipTotPay, _chipTotPaid, _lblSelHint, _chipSelPay, _chipSelPaid);
        // Both totals bars are drawn once with no data, which shows zero amounts and hides the
        // selected-bill chips before the first load.
        UpdateTotalsBar(null);
        UpdateSelectedBillTotals(null);

        var shell = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, Padding = new Padding(6) };
        shell.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        shell.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        shell.Controls.Add(layout, 0, 0);
        shell.Controls.Add(split, 0, 1);
        shell.Controls.Add(_pager, 0, 2);
        Controls.Add(shell);

        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        // Runs after ApplyTheme so the chip fonts and colours set here are the last ones applied
        // during construction.
        StyleBillListTotals(SessionContext.CurrentTheme);
        GridScreenWidthHelper.ApplyMinimumFromControlRow(this, layout, shell.Padding);
        // The minimum width is computed from both the filter row and the pager row, so neither
        // row's controls get clipped when the window is narrowed.
        GridScreenWidthHelper.ApplyMinimumFromControlRow(this, _pager, shell.Padding);

        // Each change of current row triggers a detail fetch for that bill. LoadSelectedLinesAsync
        // discards a response if the selection moved on while it was in flight.
        _grid.SelectionChanged += async (_, _) => await LoadSelectedLinesAsync();
        _grid.CellFormatting += Grid_CellFormatting;
        _grid.ClipboardCopyMode = DataGridViewClipboardCopyMode.EnableWithoutHeaderText;
        _grid.KeyDown += BillListGrid_KeyDown;
        // A double-click on the Invoice # column copies the number. A double-click anywhere else
        // on a data row opens the bill for editing. Header clicks (row index -1) are ignored.
        _grid.CellDoubleClick += (_, e) =>
        {
            if (e.RowIndex < 0) return;
            if (e.ColumnIndex >= 0 && _grid.Columns[e.ColumnIndex].Name == "InvoiceNumber")
            {
                CopySelectedInvoiceNumber();
                return;
            }
            OpenSelectedForEdit();
        };
        var gridMenu = new ContextMenuStrip();
        gridMenu.Items.Add("Copy invoice #", null, (_, _) => CopySelectedInvoiceNumber());
        _grid.ContextMenuStrip = gridMenu;
        // A page request keeps the filters and only changes the page. A page-size change and every
        // filter change below reset to page 1, because the old page number may not exist under the
        // new paging.
        _pager.PageRequested += async (_, p) => { _page = p; await ReloadAsync(); };
        _pager.PageSizeChanged += async (_, _) => { _page = 1; await ReloadAsync(); };
        btnLoad.Click += async (_, _) => { _page = 1; await ReloadAsync(); };
        _chkDiscount.CheckedChanged += async (_, _) => { _page = 1; await ReloadAsync(); };
        // The initial-load check keeps a combo change made before the first load from starting a
        // second, overlapping fetch. ReloadAsync would drop it anyway through the in-flight flag.
        _cmbChannel.SelectedIndexChanged += async (_, _) => { if (!_initialLoadDone) return; _page = 1; await ReloadAsync(); };
        _btnPreview.Click += async (_, _) => await PreviewSelectedAsync();
        _btnPdf.Click += async (_, _) => await DownloadPdfSelectedAsync();
        _btnPrint.Click += async (_, _) => await PrintSelectedAsync();
        _btnWhatsapp.Click += async (_, _) => await ShareSelectedAsync("WhatsApp");
        _btnSms.Click += async (_, _) => await ShareSelectedAsync("SMS");
        _btnDelete.Click += async (_, _) => await DeleteSelectedAsync();
        _btnCancelBill.Click += async (_, _) => await CancelSelectedAsync();
        _btnReturnBill.Click += async (_, _) => await ReturnSelectedAsync();
        Load += async (_, _) => await ReloadAsync();
        // Re-fetches each time the form becomes visible again after the first load, so bills
        // changed in other screens show up. Becoming hidden, having no handle, or being disposed
        // all skip the fetch.
        VisibleChanged += async (_, _) =>
        {
            if (!Visible || !IsHandleCreated || IsDisposed) return;
            if (!_initialLoadDone) return;
            await ReloadAsync();
        };

        // No row is current yet, so every action button except Delete's visibility ends up off.
        UpdateActionEnablement();

        // Seeds widths from the session bootstrap settings. Each ReloadAsync then replaces them
        // with the widths read from /settings.
        _billListColWidths = GridColumnWidthHelper.LoadWidths(
            SessionContext.Bootstrap?.Settings,
            BillListGridColumnSettings.Columns);
        _grid.ColumnWidthChanged += (_, _) => OnBillListGridColumnResizedByUser();
        // This is a static event, so the handler is removed in FormClosed. Otherwise the event
        // would keep a reference to the closed form and call into it later.
        BillListGridColumnSettings.WidthsChangedFromSettings += BillListGridColumnSettings_WidthsChangedFromSettings;
        FormClosed += (_, _) =>
        {
            BillListGridColumnSettings.WidthsChangedFromSettings -= BillListGridColumnSettings_WidthsChangedFromSettings;
            _billListColWidthSaveTimer?.Stop();
            _billListColWidthSaveTimer?.Dispose();
        };
    }

    /// <summary>
    /// Gives every action button the same text-only flat look with a 72×32 minimum size. Each
    /// button starts disabled and only UpdateActionEnablement turns it on.
    /// </summary>
    private void ConfigureActionButton(Button button, string actionName)
    {
        button.Text = actionName;
        button.Image = null;
        button.AccessibleName = actionName;
        _tips.SetToolTip(button, actionName);
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 1;
        button.AutoSize = true;
        button.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        button.MaximumSize = Size.Empty;
        button.MinimumSize = new Size(72, 32);
        button.Padding = new Padding(10, 4, 10, 4);
        button.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
        button.UseCompatibleTextRendering = false;
        button.Margin = new Padding(4, 0, 0, 0);
        button.Enabled = false;
    }

    /// <summary>
    /// A bill counts as selected when the current row yields an invoice id above zero. Cancel and
    /// Return also need the bill to be unlocked. Delete needs the session permission both to be
    /// visible and to be enabled.
    /// </summary>
    private void UpdateActionEnablement()
    {
        var hasBill = SelectedInvoiceId() > 0;
        _btnPreview.Enabled = hasBill;
        _btnPdf.Enabled = hasBill;
        _btnPrint.Enabled = hasBill;
        _btnSms.Enabled = hasBill;
        _btnWhatsapp.Enabled = hasBill;
        _btnDelete.Visible = SessionContext.CanDeleteInvoices;
        _btnDelete.Enabled = hasBill && SessionContext.CanDeleteInvoices;
        var editable = hasBill && !SelectedBillLocked();
        _btnCancelBill.Enabled = editable;
        _btnReturnBill.Enabled = editable;
    }

    /// <summary>
    /// No current row counts as locked, which disables Cancel and Return when nothing is selected.
    /// A bill is locked if Status is Cancelled, Returned, Edited or Deleted (any case), or if any
    /// of the four flag columns reads as true.
    /// </summary>
    private bool SelectedBillLocked()
    {
        var drv = _grid.CurrentRow?.DataBoundItem as DataRowView;
        if (drv is null) return true;
        var t = drv.Row.Table;
        // Reads a loosely typed flag cell. A missing column, null or empty text gives false. A
        // bool is used as it is. An integer is true when nonzero. "1", "true" or "yes" give true.
        // Other numeric text is true when nonzero, so "0.00" is false and "2" is true. Anything
        // else, such as "Y", gives false.
        bool Flag(string col)
        {
            if (!t.Columns.Contains(col)) return false;
            var v = drv[col];
            if (v is DBNull or null) return false;
            if (v is bool b) return b;
            if (v is byte or short or int or long) return Convert.ToInt64(v) != 0;
            var s = Convert.ToString(v)?.Trim() ?? "";
            if (s.Length == 0) return false;
            if (s is "1" or "true" or "True" or "yes" or "Yes") return true;
            if (decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var n)) return n != 0;
            return false;
        }
        // "Partially returned" is not in this list, so a partly returned bill can still be
        // returned or cancelled.
        if (t.Columns.Contains("Status"))
        {
            var st = Convert.ToString(drv["Status"])?.Trim() ?? "";
            if (st.Equals("Cancelled", StringComparison.OrdinalIgnoreCase) ||
                st.Equals("Returned", StringComparison.OrdinalIgnoreCase) ||
                st.Equals("Edited", StringComparison.OrdinalIgnoreCase) ||
                st.Equals("Deleted", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return Flag("IsCancelled") || Flag("IsReturned") || Flag("IsSuperseded") || Flag("IsDeleted");
    }

    /// <summary>
    /// Returns the trimmed Invoice # of the current row, or an empty string when there is no row or
    /// no such column. Callers then fall back to "#" plus the id.
    /// </summary>
    private string SelectedBillNumber()
    {
        var drv = _grid.CurrentRow?.DataBoundItem as DataRowView;
        if (drv is null) return "";
        return drv.Row.Table.Columns.Contains("InvoiceNumber")
            ? Convert.ToString(drv["InvoiceNumber"])?.Trim() ?? ""
            : "";
    }

    /// <summary>
    /// Public entry point for hosts. It goes through the same in-flight guard, so it does nothing
    /// while a reload is already running.
    /// </summary>
    public Task RefreshListAsync() => ReloadAsync();

    private async Task ReloadAsync()
    {
        if (_reloadInFlight || IsDisposed) return;
        _reloadInFlight = true;
        FormBusy.Enter(this, "Loading…", true);
        try
        {
            // The bearer token is pushed to the client before every request, because the session
            // token can change while this form stays open.
            _api.SetBearerToken(SessionContext.BearerToken);
            // Settings are read before the query is built, because they decide includeParents,
            // whether the channel filter is sent, round-off visibility and the column widths
            // applied below.
            await LoadBillListSettingsAsync();
            var query = new Dictionary<string, string>
            {
                ["from"] = DatePickerHelper.ToApiDate(_from),
                ["to"] = DatePickerHelper.ToApiDate(_to),
                ["page"] = _page.ToString(),
                ["pageSize"] = _pager.PageSize.ToString(),
                ["includeParents"] = _includeParents ? "1" : "0"
            };
            if (_chkDiscount.Checked) query["hasDiscount"] = "1";
            // The channel filter is sent only while ecommerce or B2B is enabled, which matches
            // when the combo is visible. A hidden combo left on "Online" therefore does not filter
            // the list.
            if (_ecommEnabled || _b2bEnabled)
            {
                var ch = _cmbChannel.SelectedItem as string;
                if (ch is not null)
                {
                    var tok = ch.Trim().ToLowerInvariant();
                    if (tok is "online" or "offline" or "b2b") query["billChannel"] = tok;
                }
            }
            var billNoTrim = _txtBillNo.Text.Trim();
            // The trimmed search text is sent as billNo only when it is not empty. The tooltip
            // describes it as matching bill number, customer or dealer name, or mobile.
            if (billNoTrim.Length > 0) query["billNo"] = billNoTrim;
            var response = await _api.GetAsync("/sales/invoices", query: query);
            // On failure the grid keeps its previous rows and totals. The finally block still
            // clears the in-flight flag and marks the first load as done.
            if (!response.Success || response.Data is null)
            {
                FormBusy.Exit(this);
                MessageBox.Show(this, response.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var root = response.Data.Value;
            // If the response has no "items" property, the previous DataSource stays bound and the
            // steps below re-style the old rows.
            if (root.TryGetProperty("items", out var items))
            {
                _grid.DataSource = JsonGridHelper.JsonArrayToDataTable(items);
            }
            // Round-off values are rewritten as signed text before any column styling, so the grid
            // shows the same strings the totals code never sums.
            FormatRoundOffColumnValues();
            DataGridViewPresentationHelper.ApplyFriendlyHeaders(_grid);
            // Id and bookkeeping columns are hidden, not removed. Their values stay readable, for
            // example InvoiceId in SelectedInvoiceId and ShippingChargeMode in
            // Grid_CellFormatting.
            HideColumns(_grid, "InvoiceId", "BusinessId", "CustomerId", "DealerId", "CreatedByUserId", "DeletedByUserId", "HasChild", "PreviousBalanceCollected", "AmountPaidTowardsBalance", "OwnCreditOutstanding", "PreviousBalanceShownSnapshot", "ShippingChargeMode");
            HideColumns(_grid, "BillContents");
            if (!_includeParents)
            {
                HideColumns(_grid, "IsSuperseded", "SupersededAtUtc", "SupersededByInvoiceId", "ParentInvoiceId");
            }
            // The order matters. Widths are applied first, StyleMoneyColumns then sets headers and
            // hides more columns, and OrderBillListColumns must come last because it skips columns
            // that are hidden.
            ApplyBillListGridColumnLayout();
            StyleMoneyColumns();
            OrderBillListColumns();
            // Missing paging fields default to page 1 of 1 with 0 bills. The server's page
            // replaces _page, so if the server returns a different page than requested, the pager
            // shows that page.
            var page = root.TryGetProperty("page", out var pg) ? pg.GetInt32() : 1;
            var totalPages = root.TryGetProperty("totalPages", out var tp) ? tp.GetInt32() : 1;
            var totalCount = root.TryGetProperty("totalCount", out var tc) ? tc.GetInt32() : 0;
            _page = page;
            _pager.SetPageInfo(page, totalPages, totalCount);
            ApplyRowStyles();
            // Totals are summed over the rows on this page only, which is what the "This page"
            // hint means.
            UpdateTotalsBar(_grid.DataSource as DataTable);
            await LoadSelectedLinesAsync();
        }
        finally
        {
            FormBusy.Exit(this);
            // The two flags are reset in finally, so a thrown exception cannot leave later reloads
            // blocked.
            _initialLoadDone = true;
            _reloadInFlight = false;
        }
    }

    /// <summary>
    /// Prefix round-off figures with '+' when positive, '-' when negative — matches
    /// printed invoices, so the list reads the same way as the document it represents.
    /// Sub-paisa rounding adjustments are shown as plain zero.
    /// </summary>
    private void FormatRoundOffColumnValues()
    {
        // Works on the bound DataTable, not on grid cells. It does nothing when nothing is bound
        // or there is no RoundOff column.
        if (_grid.DataSource is not DataTable tbl || !tbl.Columns.Contains("RoundOff")) return;
        foreach (DataRow row in tbl.Rows)
        {
            var raw = Convert.ToString(row["RoundOff"]) ?? "";
            // Invariant culture is tried first, then the current culture. A cell that parses under
            // neither is left as it is.
            if (!decimal.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var amount)
                && !decimal.TryParse(raw, NumberStyles.Any, CultureInfo.CurrentCulture, out amount)) continue;
            row["RoundOff"] = FormatSignedRoundOff(amount);
        }
    }

    /// <summary>
    /// Examples: 0.4 gives "+0.40", -1.456 gives "-1.46", and 0.00003 or 0 gives "0.00". The zero
    /// check uses the unsigned size, so no sign is ever put on zero.
    /// </summary>
    private static string FormatSignedRoundOff(decimal amount)
    {
        if (Math.Abs(amount) < 0.00005m) return "0.00";
        var mag = Math.Abs(amount).ToString("0.00", CultureInfo.InvariantCulture);
        return amount > 0 ? "+" + mag : "-" + mag;
    }

    /// <summary>
    /// SumCol relies on table not being null. It is only called after the null and empty check
    /// below.
    /// </summary>
    private void UpdateTotalsBar(DataTable? table)
    {
        decimal SumCol(string name)
        {
            if (!table!.Columns.Contains(name)) return 0;
            decimal t = 0;
            foreach (DataRow row in table.Rows)
            {
                if (row.IsNull(name)) continue;
                // Current culture is tried before invariant, as the list's amounts are written with
                // it (NumberDisplayHelper.FormatDecimal). Null cells are skipped, and unparsable
                // cells add nothing. Example: rows "1,200.50" and "300" sum to 1500.50 under an
                // en-IN or en-US culture.
                if (decimal.TryParse(Convert.ToString(row[name]), NumberStyles.Any, CultureInfo.CurrentCulture, out var d)
                    || decimal.TryParse(Convert.ToString(row[name]), NumberStyles.Any, CultureInfo.InvariantCulture, out d))
                    t += d;
            }
            return t;
        }

        // The totals setting controls only whether the hint and the three page chips are visible.
        // The selected-bill chips follow the same setting in UpdateSelectedBillTotals.
        var show = _showBillListTotals;
        _lblTotalsHint.Visible = show;
        _chipTotBill.Visible = show;
        _chipTotPay.Visible = show;
        _chipTotPaid.Visible = show;

        // When totals are off, or there are no rows, the labels go back to zero. The selected-bill
        // chips are cleared only when there is no data, because turning totals off hides them on
        // the next selection anyway.
        if (!show || table is null || table.Rows.Count == 0)
        {
            _lblTotBill.Text = "₹ 0.00";
            _lblTotPay.Text = "₹ 0.00";
            _lblTotPaid.Text = "₹ 0.00";
            if (table is null || table.Rows.Count == 0)
                UpdateSelectedBillTotals(null);
            return;
        }

        // RemainingGrandTotal is summed whenever that column exists, even though StyleMoneyColumns
        // hides it. GrandTotal is used only when it is absent. Example: remaining values 1,000.00
        // and 250.50 show as "₹ 1,250.50".
        var totBill = table.Columns.Contains("RemainingGrandTotal") ? SumCol("RemainingGrandTotal") : SumCol("GrandTotal");
        var totPay = SumCol("TotalToPay");
        var totPaid = SumCol("PaidAmount");
        _lblTotBill.Text = $"₹ {totBill:N2}";
        _lblTotPay.Text = $"₹ {totPay:N2}";
        _lblTotPaid.Text = $"₹ {totPaid:N2}";
    }

    /// <summary>
    /// Works out what the current bill shows as total to pay and paid. A closed bill (cancelled,
    /// returned or deleted) counts its own amount as zero and only carries its previous balance.
    /// </summary>
    private void UpdateSelectedBillTotals(DataRowView? row)
    {
        // Takes the first listed column that exists, is not null and parses under the current
        // culture or the invariant culture. If none qualifies, the result is 0, which callers
        // cannot tell apart from a real zero.
        decimal CellDec(DataRowView drv, params string[] names)
        {
            foreach (var name in names)
            {
                if (!drv.Row.Table.Columns.Contains(name) || drv.Row.IsNull(name)) continue;
                var txt = Convert.ToString(drv[name]);
                if (decimal.TryParse(txt, NumberStyles.Any, CultureInfo.CurrentCulture, out var d)
                    || decimal.TryParse(txt, NumberStyles.Any, CultureInfo.InvariantCulture, out d))
                    return d;
            }
            return 0m;
        }

        // Unlike SelectedBillLocked, "Edited" is not closed here, so an edited bill still counts
        // its own amount.
        bool IsClosedStatus(DataRowView drv)
        {
            if (!drv.Row.Table.Columns.Contains("Status") || drv.Row.IsNull("Status")) return false;
            var st = (Convert.ToString(drv["Status"]) ?? "").Trim();
            return st.Equals("Cancelled", StringComparison.OrdinalIgnoreCase) ||
                   st.Equals("Returned", StringComparison.OrdinalIgnoreCase) ||
                   st.Equals("Deleted", StringComparison.OrdinalIgnoreCase);
        }

        if (!_showBillListTotals || row is null)
        {
            _lblSelHint.Visible = false;
            _chipSelPay.Visible = false;
            _chipSelPaid.Visible = false;
            _lblSelPay.Text = "₹ 0.00";
            _lblSelPaid.Text = "₹ 0.00";
            return;
        }

        var closed = IsClosedStatus(row);
        var billRemainingCore = closed
            ? 0m
            : row.Row.Table.Columns.Contains("RemainingGrandTotal") && !row.Row.IsNull("RemainingGrandTotal")
                ? CellDec(row, "RemainingGrandTotal")
                : CellDec(row, "GrandTotal");
        // PreviousBalanceShown is preferred over PreviousBalance, and negative values are raised
        // to zero. Example: -50 becomes 0.
        var prevBal = Math.Max(0, CellDec(row, "PreviousBalanceShown", "PreviousBalance"));

        // Example: an open bill with no TotalToPay column, GrandTotal 1200 and PreviousBalance 300
        // shows 1500. A cancelled bill with PreviousBalanceShown 300 shows 300 whatever its
        // TotalToPay cell says.
        var totToPay = closed
            ? prevBal
            : row.Row.Table.Columns.Contains("TotalToPay") && !row.Row.IsNull("TotalToPay")
                ? CellDec(row, "TotalToPay")
                : billRemainingCore + prevBal;

        var paidAmt = CellDec(row, "PaidAmount");
        // The fallback sum is used only when PaidAmount is missing or null. An explicit 0, or text
        // that does not parse, stays 0.
        if (paidAmt == 0 && (!row.Row.Table.Columns.Contains("PaidAmount") || row.Row.IsNull("PaidAmount")))
        {
            paidAmt = CellDec(row, "AmountPaidTowardsBalance") + CellDec(row, "PreviousBalanceCollected");
        }
        // For a closed bill, paid is kept between 0 and the previous balance. Example: paid 1200
        // with a previous balance of 300 shows 300.
        if (closed)
        {
            paidAmt = Math.Min(Math.Max(0, paidAmt), totToPay);
        }

        _lblSelHint.Visible = true;
        _chipSelPay.Visible = true;
        _chipSelPaid.Visible = true;
        _lblSelPay.Text = $"₹ {totToPay:N2}";
        _lblSelPaid.Text = $"₹ {paidAmt:N2}";
    }

    /// <summary>
    /// Builds a chip holding a caption and a value label. Its Tag starts as "BillListTotalsChip"
    /// and StyleBillListTotals later appends "|#RRGGBB". The Paint handler reads that hex value for
    /// the border and uses a fixed light border before styling.
    /// </summary>
    private static FlowLayoutPanel CreateTotalsChip(string caption, out Label valueLabel)
    {
        var chip = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Margin = new Padding(0, 4, 8, 4),
            Padding = new Padding(10, 4, 10, 4),
            Tag = "BillListTotalsChip"
        };
        var cap = new Label
        {
            Text = caption,
            AutoSize = true,
            Tag = "KeepForeColor",
            Margin = new Padding(0, 2, 8, 0),
            Padding = Padding.Empty
        };
        valueLabel = new Label
        {
            Text = "₹ 0.00",
            AutoSize = true,
            Tag = "KeepForeColor",
            Margin = new Padding(0, 1, 0, 0),
            Padding = Padding.Empty
        };
        chip.Controls.Add(cap);
        chip.Controls.Add(valueLabel);
        chip.Paint += (_, e) =>
        {
            var border = Color.FromArgb(210, 218, 230);
            if (chip.Tag is string tag && tag.Contains('|'))
            {
                var parts = tag.Split('|');
                if (parts.Length > 1) border = ThemeEngine.FromHex(parts[1]);
            }
            using var pen = new Pen(border);
            var r = chip.ClientRectangle;
            // One pixel is taken off the width and height so the right and bottom border lines
            // fall inside the client area. Both are clamped at zero for a collapsed chip.
            r.Width = Math.Max(0, r.Width - 1);
            r.Height = Math.Max(0, r.Height - 1);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            e.Graphics.DrawRectangle(pen, r);
        };
        return chip;
    }

    /// <summary>
    /// Takes the chip colours from the theme's primary button colour, blended toward white. A blank
    /// theme font colour falls back to a fixed dark colour. New Font objects are created on each
    /// call.
    /// </summary>
    private void StyleBillListTotals(AppTheme theme)
    {
        var accent = ThemeEngine.FromHex(theme.PrimaryButtonColor);
        var muted = Color.FromArgb(107, 122, 144);
        var text = ThemeEngine.FromHex(string.IsNullOrWhiteSpace(theme.FontColor) ? "#1F2E4D" : theme.FontColor);
        // The background is blended 90% toward white and the border 72%, so the border always
        // comes out darker than the fill. Example: a grey accent of 100,100,100 gives a border of
        // 212,212,212.
        var chipBack = BlendColor(accent, Color.White, 0.90f);
        var chipBorder = BlendColor(accent, Color.White, 0.72f);
        var borderHex = $"#{chipBorder.R:X2}{chipBorder.G:X2}{chipBorder.B:X2}";
        // The base size is clamped to 9–10.5 pt. Example: a theme size of 12 gives 10 pt captions,
        // 11 pt bold values and a 10 pt bold hint.
        var baseSize = Math.Clamp((float)theme.FontSize, 9f, 10.5f);
        var captionFont = new Font("Segoe UI", baseSize - 0.5f, FontStyle.Regular, GraphicsUnit.Point);
        var valueFont = new Font("Segoe UI", baseSize + 0.5f, FontStyle.Bold, GraphicsUnit.Point);
        var hintFont = new Font("Segoe UI", baseSize - 0.5f, FontStyle.Bold, GraphicsUnit.Point);

        void StyleHint(Label hint)
        {
            hint.Font = hintFont;
            hint.ForeColor = muted;
        }

        // Value labels are recognised by reference against the five value-label fields, and every
        // other label is treated as a caption. Emphasised chips (the two "Total to pay" chips)
        // show their value in the accent colour.
        void StyleChip(FlowLayoutPanel chip, bool emphasize)
        {
            // The Paint handler reads the border colour back from this Tag. Invalidate forces a
            // repaint with the new colour.
            chip.Tag = "BillListTotalsChip|" + borderHex;
            chip.BackColor = chipBack;
            foreach (Control child in chip.Controls)
            {
                if (child is not Label l) continue;
                if (ReferenceEquals(l, _lblTotBill) || ReferenceEquals(l, _lblTotPay)
                 || ReferenceEquals(l, _lblTotPaid) || ReferenceEquals(l, _lblSelPay)
                 || ReferenceEquals(l, _lblSelPaid))
                {
                    l.Font = valueFont;
                    l.ForeColor = emphasize ? accent : text;
                    l.BackColor = chipBack;
                }
                else
                {
                    l.Font = captionFont;
                    l.ForeColor = muted;
                    l.BackColor = chipBack;
                }
            }
            chip.Invalidate();
        }

        StyleHint(_lblTotalsHint);
        StyleHint(_lblSelHint);
        StyleChip(_chipTotBill, false);
        StyleChip(_chipTotPay, true);
        StyleChip(_chipTotPaid, false);
        StyleChip(_chipSelPay, true);
        StyleChip(_chipSelPaid, false);
    }

    /// <summary>
    /// Mixes each RGB channel linearly, with toWeight clamped to 0..1. Example: 100 toward 255 at
    /// 0.72 gives 100×0.28 + 255×0.72 = 211.6, which rounds to 212. Alpha is not carried over, so
    /// the result is opaque.
    /// </summary>
    private static Color BlendColor(Color from, Color to, float toWeight)
    {
        var t = Math.Clamp(toWeight, 0f, 1f);
        return Color.FromArgb(
            (int)Math.Round(from.R * (1 - t) + to.R * t),
            (int)Math.Round(from.G * (1 - t) + to.G * t),
            (int)Math.Round(from.B * (1 - t) + to.B * t));
    }

    /// <summary>
    /// If the request fails, has no settings object, or that object is not a JSON object, the
    /// method returns early and every previous value stays, including widths and button visibility.
    /// </summary>
    private async Task LoadBillListSettingsAsync()
    {
        JsonElement settings = default;
        var res = await _api.GetAsync("/settings");
        if (!res.Success || res.Data is null ||
            !res.Data.Value.TryGetProperty("settings", out settings) ||
            settings.ValueKind != JsonValueKind.Object) return;

        // The current value is passed as the fallback, so an unreadable value such as "maybe" or
        // 1.5 leaves the flag unchanged.
        if (settings.TryGetProperty("EnableGst", out var gg)) _enableGstSetting = ReadJsonBool(gg, _enableGstSetting);
        if (settings.TryGetProperty("EnableIgst", out var ii)) _enableIgstSetting = ReadJsonBool(ii, _enableIgstSetting);
        // Unlike the flags, the invoice title becomes empty when the property is absent.
        _invoiceTitle = settings.TryGetProperty("InvoiceTitle", out var t) ? t.GetString() ?? "" : "";
        // The paper size is stored trimmed with its original casing, and only when it is A4, A5 or
        // a thermal size. Any other text keeps the previous size.
        if (settings.TryGetProperty("BillingPaperSize", out var ps) &&
            ps.ValueKind == JsonValueKind.String)
        {
            var sz = (ps.GetString() ?? "").Trim();
            if (sz.Equals("A4", StringComparison.OrdinalIgnoreCase)
                || sz.Equals("A5", StringComparison.OrdinalIgnoreCase)
                || Helpers.InvoicePrintHelper.IsThermalPaper(sz))
                _billPaperSize = sz;
        }
        if (settings.TryGetProperty("CreateNewBillOnEditBill", out var np)) _includeParents = ReadJsonBool(np, _includeParents);
        if (settings.TryGetProperty("BillingShowSmsButton", out var sms)) _showSms = ReadJsonBool(sms, _showSms);
        if (settings.TryGetProperty("BillingShowWhatsappButton", out var wa)) _showWhatsapp = ReadJsonBool(wa, _showWhatsapp);
        if (settings.TryGetProperty("BillingShowPrintPreviewIcon", out var pv)) _showPreview = ReadJsonBool(pv, _showPreview);
        if (settings.TryGetProperty("BillingShowBillListTotals", out var showTot)) _showBillListTotals = ReadJsonBool(showTot, _showBillListTotals);
        if (settings.TryGetProperty("BillingRoundOffGrandTotal", out var ro)) _showRoundOff = ReadJsonBool(ro, _showRoundOff);
        if (settings.TryGetProperty("EcommEnabled", out var ec)) _ecommEnabled = ReadJsonBool(ec, _ecommEnabled);
        if (settings.TryGetProperty("B2bEnabled", out var b2)) _b2bEnabled = ReadJsonBool(b2, _b2bEnabled);
        // The channel label and combo appear only when ecommerce or B2B is enabled, which is the
        // same condition ReloadAsync uses before sending billChannel.
        var showChannel = _ecommEnabled || _b2bEnabled;
        _lblChannel.Visible = showChannel;
        _cmbChannel.Visible = showChannel;

        _btnSms.Visible = _showSms;
        _btnWhatsapp.Visible = _showWhatsapp;
        _btnPreview.Visible = _showPreview;
        // The totals bar is redrawn against the rows still bound, because the totals setting may
        // have just changed and the new list has not been fetched yet.
        UpdateTotalsBar(_grid.DataSource as DataTable);
        // Widths from /settings replace the dictionary here. ReloadAsync applies them to the grid
        // after the new data is bound.
        _billListColWidths = GridColumnWidthHelper.LoadWidthsFromJson(settings, BillListGridColumnSettings.Columns);
    }

    /// <summary>
    /// Does nothing before the first bind, when the grid has no columns. The flag is cleared in
    /// finally so a failing helper cannot leave user resizes ignored for good.
    /// </summary>
    private void ApplyBillListGridColumnLayout()
    {
        if (_applyingBillListGridColumnLayout || _grid.IsDisposed || _grid.Columns.Count == 0) return;
        _applyingBillListGridColumnLayout = true;
        try
        {
            GridColumnWidthHelper.ApplyToGrid(_grid, BillListGridColumnSettings.Columns, _billListColWidths);
        }
        finally
        {
            _applyingBillListGridColumnLayout = false;
        }
    }

    /// <summary>
    /// Width changes made by code are ignored through the flag. A real user resize is captured into
    /// the dictionary and a debounced save is scheduled.
    /// </summary>
    private void OnBillListGridColumnResizedByUser()
    {
        if (_applyingBillListGridColumnLayout || _grid.IsDisposed) return;
        GridColumnWidthHelper.CaptureFromGrid(_grid, BillListGridColumnSettings.Columns, _billListColWidths);
        ScheduleBillListGridColumnWidthsSave();
    }

    /// <summary>
    /// The event may be raised on a thread other than the UI thread. When Invoke is required the
    /// reload is posted with BeginInvoke, otherwise it runs at once. Widths come from the bootstrap
    /// settings, not from /settings.
    /// </summary>
    private void BillListGridColumnSettings_WidthsChangedFromSettings(object? sender, EventArgs e)
    {
        void Reload()
        {
            _billListColWidths = GridColumnWidthHelper.LoadWidths(
                SessionContext.Bootstrap?.Settings,
                BillListGridColumnSettings.Columns);
            ApplyBillListGridColumnLayout();
        }

        if (IsDisposed) return;
        if (InvokeRequired) BeginInvoke(Reload);
        else Reload();
    }

    /// <summary>
    /// Debounces with 450 ms. Removing the handler before adding it keeps exactly one subscription,
    /// and Stop then Start restarts the countdown. A drag through many widths therefore saves once,
    /// 450 ms after the last change.
    /// </summary>
    private void ScheduleBillListGridColumnWidthsSave()
    {
        _billListColWidthSaveTimer ??= new System.Windows.Forms.Timer { Interval = 450 };
        _billListColWidthSaveTimer.Tick -= BillListColWidthSaveTimer_Tick;
        _billListColWidthSaveTimer.Tick += BillListColWidthSaveTimer_Tick;
        _billListColWidthSaveTimer.Stop();
        _billListColWidthSaveTimer.Start();
    }

    /// <summary>
    /// The timer is stopped first so each scheduled save runs once. Other screens are notified only
    /// when the save reports success. Exceptions are swallowed because an async void handler that
    /// throws would crash the UI thread.
    /// </summary>
    private async void BillListColWidthSaveTimer_Tick(object? sender, EventArgs e)
    {
        _billListColWidthSaveTimer?.Stop();
        try
        {
            if (await GridColumnWidthHelper.SaveWidthsAsync(
                    _api,
                    BillListGridColumnSettings.Columns,
                    _billListColWidths))
                BillListGridColumnSettings.NotifyWidthsChangedFromReport();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Sets friendly headers and colours for money columns, shows RoundOff only when the round-off
    /// setting is on, and hides the remaining/original/returned figures. Missing columns are
    /// skipped, and fonts are created again on each reload.
    /// </summary>
    private void StyleMoneyColumns()
    {
        if (_grid.Columns.Contains("PreviousBalanceShown"))
        {
            var col = _grid.Columns["PreviousBalanceShown"]!;
            col.DefaultCellStyle.ForeColor = Color.FromArgb(220, 90, 90);
            col.DefaultCellStyle.Font = new Font(_grid.Font, FontStyle.Bold);
            col.HeaderText = "Previous balance";
        }
        if (_grid.Columns.Contains("GrandTotal"))
        {
            _grid.Columns["GrandTotal"].HeaderText = "Bill amount";
        }
        if (_grid.Columns.Contains("RoundOff"))
        {
            var col = _grid.Columns["RoundOff"]!;
            col.HeaderText = "Round off";
            col.Visible = _showRoundOff;
            col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        }
        if (_grid.Columns.Contains("ShippingChargeAmount"))
        {
            var col = _grid.Columns["ShippingChargeAmount"]!;
            col.HeaderText = "Shipping / Courier";
            col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        }
        if (_grid.Columns.Contains("TotalToPay")) _grid.Columns["TotalToPay"].HeaderText = "Total to pay";
        if (_grid.Columns.Contains("PaidAmount")) _grid.Columns["PaidAmount"].HeaderText = "Paid amount";
        if (_grid.Columns.Contains("AdvanceCreated"))
        {
            var col = _grid.Columns["AdvanceCreated"]!;
            col.HeaderText = "Advance";
            col.DefaultCellStyle.ForeColor = Color.FromArgb(11, 107, 58);
            col.DefaultCellStyle.Font = new Font(_grid.Font, FontStyle.Bold);
        }
        if (_grid.Columns.Contains("AdvanceApplied"))
        {
            var col = _grid.Columns["AdvanceApplied"]!;
            col.HeaderText = "Advance used";
            col.DefaultCellStyle.ForeColor = Color.FromArgb(11, 107, 58);
            col.DefaultCellStyle.Font = new Font(_grid.Font, FontStyle.Bold);
        }
        if (_grid.Columns.Contains("NewBalanceAmount"))
        {
            var col = _grid.Columns["NewBalanceAmount"]!;
            col.HeaderText = "New balance";
            col.DefaultCellStyle.ForeColor = Color.FromArgb(180, 60, 60);
            col.DefaultCellStyle.Font = new Font(_grid.Font, FontStyle.Bold);
        }
        if (_grid.Columns.Contains("CreatedAtUtc")) _grid.Columns["CreatedAtUtc"].HeaderText = "Created";
        if (_grid.Columns.Contains("IsCredit"))
        {
            _grid.Columns["IsCredit"].HeaderText = "Is credit";
        }
        if (_grid.Columns.Contains("BillContents"))
        {
            _grid.Columns["BillContents"].HeaderText = "Bill contents";
        }
        if (_grid.Columns.Contains("Status"))
        {
            _grid.Columns["Status"].HeaderText = "Status";
        }
        if (_grid.Columns.Contains("InvoiceNumber"))
        {
            _grid.Columns["InvoiceNumber"].HeaderText = "Invoice #";
            // The grid-wide tooltip is set only when an Invoice # column exists, because it
            // describes copying from that column.
            _tips.SetToolTip(_grid, "Select Invoice # and press Ctrl+C, or right-click → Copy invoice #");
        }
        if (_grid.Columns.Contains("RemainingItemQty")) _grid.Columns["RemainingItemQty"].Visible = false;
        if (_grid.Columns.Contains("RemainingGrandTotal")) _grid.Columns["RemainingGrandTotal"].Visible = false;
        if (_grid.Columns.Contains("OriginalItemQty")) _grid.Columns["OriginalItemQty"].Visible = false;
        if (_grid.Columns.Contains("OriginalGrandTotal")) _grid.Columns["OriginalGrandTotal"].Visible = false;
        if (_grid.Columns.Contains("ReturnedAmount")) _grid.Columns["ReturnedAmount"].Visible = false;
    }

    /// <summary>
    /// Ctrl+C copies only the current row's invoice number, whichever cells are selected. Handled
    /// and SuppressKeyPress stop the grid's own copy of the selected cells.
    /// </summary>
    private void BillListGrid_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Control && e.KeyCode == Keys.C)
        {
            CopySelectedInvoiceNumber();
            e.Handled = true;
            e.SuppressKeyPress = true;
        }
    }

    /// <summary>
    /// Nothing is copied when the current row has no invoice number. Clipboard.SetText can throw
    /// when another process holds the clipboard, so failures are ignored and the 1.5 s "Copied"
    /// tooltip is skipped.
    /// </summary>
    private void CopySelectedInvoiceNumber()
    {
        var bill = SelectedBillNumber();
        if (string.IsNullOrWhiteSpace(bill)) return;
        try
        {
            Clipboard.SetText(bill);
            _tips.Show("Copied: " + bill, _grid, 12, 12, 1500);
        }
        catch
        {
            // ignore clipboard errors
        }
    }

    /// <summary>
    /// Formats display values only, so the bound DataTable is never changed. Closed statuses are
    /// shown in bold red and "Partially returned" in bold amber.
    /// </summary>
    private void Grid_CellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
    {
        if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
        var colName = _grid.Columns[e.ColumnIndex].Name;

        // Higher emphasis for closed bills in list status text.
        if (colName == "Status" && e.Value is not null)
        {
            var s = (Convert.ToString(e.Value) ?? "").Trim();
            if (s.Equals("Returned", StringComparison.OrdinalIgnoreCase) ||
                s.Equals("Cancelled", StringComparison.OrdinalIgnoreCase))
            {
                e.CellStyle!.ForeColor = Color.FromArgb(180, 60, 60);
                e.CellStyle!.Font = new Font(_grid.Font, FontStyle.Bold);
            }
            else if (s.Equals("Partially returned", StringComparison.OrdinalIgnoreCase))
            {
                e.CellStyle!.ForeColor = Color.FromArgb(180, 110, 20);
                e.CellStyle!.Font = new Font(_grid.Font, FontStyle.Bold);
            }
        }

        // Every column other than shipping leaves here, after the Status check above.
        if (colName != "ShippingChargeAmount") return;

        // Reads the amount from a decimal, a double or text. Null and DBNull leave it at 0.
        decimal amount = 0m;
        if (e.Value is not null && e.Value != DBNull.Value)
        {
            if (e.Value is decimal dec) amount = dec;
            else if (e.Value is double db) amount = (decimal)db;
            // The cell is written with the current culture (NumberDisplayHelper.FormatDecimal).
            else if (!decimal.TryParse(Convert.ToString(e.Value), NumberStyles.Any, CultureInfo.CurrentCulture, out amount))
                decimal.TryParse(Convert.ToString(e.Value), NumberStyles.Any, CultureInfo.InvariantCulture, out amount);
        }

        // ShippingChargeMode is hidden but still in the grid, so its value can be read here. A
        // missing column or null value counts as "Free".
        var mode = "Free";
        if (_grid.Columns.Contains("ShippingChargeMode"))
        {
            var m = _grid.Rows[e.RowIndex].Cells["ShippingChargeMode"].Value;
            if (m is not null && m != DBNull.Value)
                mode = Convert.ToString(m)?.Trim() ?? "Free";
        }

        // Any positive amount is shown with two decimals using invariant formatting, so 50 shows
        // as "50.00". A zero amount with mode "Charge" shows "Free shipping". Otherwise "Free
        // shipping" appears only when the shipping-charges setting is enabled, and the raw value
        // is kept if not.
        if (amount > 0.0001m)
        {
            e.Value = amount.ToString("0.00", CultureInfo.InvariantCulture);
            e.FormattingApplied = true;
            return;
        }
        if (mode.Equals("Charge", StringComparison.OrdinalIgnoreCase) && amount <= 0.0001m)
        {
            e.Value = "Free shipping";
            e.FormattingApplied = true;
            return;
        }

        if (Helpers.InvoicePrintHelper.IsBillingShowShippingChargesEnabled(SessionContext.Bootstrap))
        {
            e.Value = "Free shipping";
            e.FormattingApplied = true;
        }
    }

    /// <summary>
    /// Gives display positions in this list order. When a __grid_sno column exists, position 0 is
    /// left to it. Hidden or missing columns use no position, and columns not in the list keep the
    /// positions after these.
    /// </summary>
    private void OrderBillListColumns()
    {
        var order = new[]
        {
            "InvoiceNumber", "InvoiceDate", "SaleType", "BillContents", "IsCredit", "CustomerName", "DealerName", "Mobile",
            "GrandTotal", "RoundOff", "ShippingChargeAmount",
            "DiscountTotal", "PreviousBalanceShown", "TotalToPay", "PaidAmount",
            "AdvanceCreated", "AdvanceApplied", "NewBalanceAmount",
            "PaymentMode", "Status", "CreatedAtUtc", "CreatedByUser", "ChangeReason"
        };
        var idx = _grid.Columns.Contains("__grid_sno") ? 1 : 0;
        foreach (var name in order)
        {
            var col = _grid.Columns[name];
            if (col is null || !col.Visible) continue;
            // Setting DisplayIndex can throw while the grid is still settling its columns. A
            // failed assignment only leaves that column where it was.
            try { col.DisplayIndex = idx++; } catch { /* unset display index — cosmetic */ }
        }
    }

    /// <summary>
    /// Runs only when parent bills are included, since superseded rows appear only then. A row is
    /// tinted light green when IsSuperseded is true, "1" or "true" in any case.
    /// </summary>
    private void ApplyRowStyles()
    {
        if (!_includeParents) return;
        foreach (DataGridViewRow r in _grid.Rows)
        {
            if (r.IsNewRow) continue;
            var superseded = false;
            if (_grid.Columns.Contains("IsSuperseded"))
            {
                var v = r.Cells["IsSuperseded"].Value;
                superseded = (v is bool b && b) || (v is not null && v.ToString() == "1") || string.Equals(v?.ToString(), "true", StringComparison.OrdinalIgnoreCase);
            }
            if (superseded)
            {
                r.DefaultCellStyle.BackColor = Color.FromArgb(220, 245, 225);
                r.DefaultCellStyle.ForeColor = Color.Black;
            }
        }
    }

    /// <summary>
    /// Returns 0 when there is no current row or the id does not parse. Callers treat 0 or less as
    /// "nothing selected".
    /// </summary>
    private int SelectedInvoiceId()
    {
        var drv = _grid.CurrentRow?.DataBoundItem as DataRowView;
        if (drv is null) return 0;
        return int.TryParse(drv.Row["InvoiceId"]?.ToString(), out var id) ? id : 0;
    }

    private async Task LoadSelectedLinesAsync()
    {
        // With no valid selection the lines grid and the selected-bill chips are cleared and the
        // buttons are disabled, without a request being made.
        var id = SelectedInvoiceId();
        if (id <= 0)
        {
            _lines.DataSource = null;
            UpdateSelectedBillTotals(null);
            UpdateActionEnablement();
            return;
        }
        UpdateSelectedBillTotals(_grid.CurrentRow?.DataBoundItem as DataRowView);

        _api.SetBearerToken(SessionContext.BearerToken);
        var response = await _api.GetAsync($"/sales/invoices/{id}");
        // The selection can change while the request is awaited. If it did, this response belongs
        // to an earlier bill and is dropped, so the lines never show a different bill's items.
        if (SelectedInvoiceId() != id) return;
        if (!response.Success || response.Data is null ||
            !response.Data.Value.TryGetProperty("lines", out var lines))
        {
            _lines.DataSource = null;
            return;
        }
        var tbl = JsonGridHelper.JsonArrayToDataTable(InvoiceComboDisplayHelper.Collapse(lines));
        // Qty and LineTotal are replaced by the remaining values when those exist and parse, so
        // the grid shows what is still left after returns. Example: Qty 5 with RemainingReturnQty
        // 3 shows 3 under the "Qty left" header.
        foreach (DataRow row in tbl.Rows)
        {
            if (tbl.Columns.Contains("RemainingReturnQty") && tbl.Columns.Contains("Qty") && row["RemainingReturnQty"] is not DBNull
                && (decimal.TryParse(Convert.ToString(row["RemainingReturnQty"]), NumberStyles.Any, CultureInfo.CurrentCulture, out var rq)
                    || decimal.TryParse(Convert.ToString(row["RemainingReturnQty"]), NumberStyles.Any, CultureInfo.InvariantCulture, out rq)))
                row["Qty"] = rq;
            if (tbl.Columns.Contains("RemainingLineTotal") && tbl.Columns.Contains("LineTotal") && row["RemainingLineTotal"] is not DBNull
                && (decimal.TryParse(Convert.ToString(row["RemainingLineTotal"]), NumberStyles.Any, CultureInfo.CurrentCulture, out var rt)
                    || decimal.TryParse(Convert.ToString(row["RemainingLineTotal"]), NumberStyles.Any, CultureInfo.InvariantCulture, out rt)))
                row["LineTotal"] = rt;
        }
        _lines.DataSource = tbl;
        DataGridViewPresentationHelper.ApplyFriendlyHeaders(_lines);
        if (_lines.Columns.Contains("ReturnedQty")) _lines.Columns["ReturnedQty"].HeaderText = "Returned";
        if (_lines.Columns.Contains("Qty")) _lines.Columns["Qty"].HeaderText = "Qty left";
        // The remaining-value source columns are hidden here because their values have already
        // been copied into Qty and LineTotal.
        HideColumns(_lines, "InvoiceLineId", "InvoiceId", "BusinessId", "CustomerId", "DealerId",
            "LineNo", "FinishedProductId", "ProductId", "ComboPackId", "ComboBaseQty",
            "ComboName", "SgstAmount", "CgstAmount", "IgstAmount",
            "SharedSgstPercent", "SharedCgstPercent", "SharedIgstPercent", "RemainingReturnQty", "RemainingLineTotal");
        UpdateActionEnablement();
    }

    /// <summary>
    /// Online-channel bills are refused. A host callback, when set, takes over with no permission
    /// check here. Otherwise BILLING read permission is required, a modal Billing form opens, and
    /// the list reloads without awaiting once it closes.
    /// </summary>
    private void OpenSelectedForEdit()
    {
        var id = SelectedInvoiceId();
        if (id <= 0) return;
        if (SelectedBillChannelIsOnline())
        {
            MessageBox.Show(this, "Ecommerce online bills are created automatically and cannot be edited.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (_openBillingInHost is not null)
        {
            _openBillingInHost(id);
            return;
        }
        if (!ScreenPermissionHelper.GetPermission("BILLING").CanRead)
        {
            MessageBox.Show(this, "You do not have permission to open Billing.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        using var billing = new BillingFormErp(_api, id);
        billing.ShowDialog(this);
        _ = ReloadAsync();
    }

    /// <summary>
    /// Returns false when there is no row or no BillChannel column, so only bills marked "Online"
    /// (any case) are blocked from editing.
    /// </summary>
    private bool SelectedBillChannelIsOnline()
    {
        var drv = _grid.CurrentRow?.DataBoundItem as DataRowView;
        if (drv is null) return false;
        if (!drv.Row.Table.Columns.Contains("BillChannel")) return false;
        var ch = (Convert.ToString(drv["BillChannel"]) ?? "").Trim();
        return ch.Equals("Online", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Fetches the full invoice, then loads the signature and logo at the same time by starting the
    /// signature task before awaiting the logo. The busy overlay is removed before the preview
    /// dialog opens.
    /// </summary>
    private async Task PreviewSelectedAsync()
    {
        var id = SelectedInvoiceId();
        if (id <= 0) return;
        FormBusy.Enter(this, "Loading…", true);
        try
        {
        _api.SetBearerToken(SessionContext.BearerToken);
        var response = await _api.GetAsync($"/sales/invoices/{id}");
        if (!response.Success || response.Data is null)
        {
            FormBusy.Exit(this);
            MessageBox.Show(this, response.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Template-first preview needs logo + signature before render.
        var signatureTask = LoadListInvoiceSignatureAsync();
        var logo = await LoadListInvoiceLogoAsync();
        var signature = await signatureTask;
        var showShip = Helpers.InvoicePrintHelper.IsInvoiceShowShipToEnabled(SessionContext.Bootstrap);
        FormBusy.Exit(this);
        await Helpers.InvoiceTemplatePrintHelper.ShowPreviewAsync(
            this, _api, $"Invoice Preview #{id}",
            response.Data.Value,
            SessionContext.Bootstrap?.Business,
            _billPaperSize,
            _enableGstSetting,
            _enableIgstSetting,
            _invoiceTitle,
            signature,
            logo,
            showShip);
        }
        finally
        {
            FormBusy.Exit(this);
        }
    }

    /// <summary>
    /// Same flow as preview, but it also picks the printer configured for the current paper size
    /// and prints without showing a preview.
    /// </summary>
    private async Task PrintSelectedAsync()
    {
        var id = SelectedInvoiceId();
        if (id <= 0) return;
        FormBusy.Enter(this, "Loading…", true);
        try
        {
        _api.SetBearerToken(SessionContext.BearerToken);
        var response = await _api.GetAsync($"/sales/invoices/{id}");
        if (!response.Success || response.Data is null)
        {
            FormBusy.Exit(this);
            MessageBox.Show(this, response.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var signatureTask = LoadListInvoiceSignatureAsync();
        var logo = await LoadListInvoiceLogoAsync();
        var signature = await signatureTask;
        var showShip = Helpers.InvoicePrintHelper.IsInvoiceShowShipToEnabled(SessionContext.Bootstrap);
        var printerName = Helpers.PrinterSettingsHelper.ResolveBillPrinter(SessionContext.Bootstrap?.Settings, _billPaperSize);
        FormBusy.Exit(this);
        await Helpers.InvoiceTemplatePrintHelper.PrintDirectAsync(
            this, _api, $"Invoice #{id}",
            response.Data.Value,
            SessionContext.Bootstrap?.Business,
            _billPaperSize,
            _enableGstSetting,
            _enableIgstSetting,
            _invoiceTitle,
            signature,
            logo,
            showShip,
            printerName);
        }
        finally
        {
            FormBusy.Exit(this);
        }
    }

    /// <summary>Loads the signature image only when the business has the signature flag on
    /// AND a path saved — so a business with no signature skips the round trip entirely.</summary>
    private async Task<byte[]?> LoadListInvoiceSignatureAsync()
    {
        // The signature flag counts as on for JSON true, a nonzero integer, or the string "true"
        // in any case. Any other value, or a missing business object, skips loading the signature.
        var printSig = SessionContext.Bootstrap?.Business is { } biz
                       && biz.TryGetPropertyInsensitive("PrintSignatureOnInvoice", out var psig)
                       && (psig.ValueKind == JsonValueKind.True
                           || (psig.ValueKind == JsonValueKind.Number && psig.GetInt32() != 0)
                           || (psig.ValueKind == JsonValueKind.String && (psig.GetString() ?? "").Trim().Equals("true", StringComparison.OrdinalIgnoreCase)));
        if (!printSig) return null;
        // The path property may be a string, which is trimmed, or another JSON kind, which is
        // checked through its raw text. A blank path skips the image request.
        if (!(SessionContext.Bootstrap?.Business is { } b2 && b2.TryGetPropertyInsensitive("InvoiceSignatureImagePath", out var sp)
              && !string.IsNullOrWhiteSpace(sp.ValueKind == JsonValueKind.String ? (sp.GetString() ?? "").Trim() : sp.ToString()))) return null;
        return await Helpers.InvoicePrintHelper.LoadInvoiceSignatureBytesAsync(_api);
    }

    private async Task<byte[]?> LoadListInvoiceLogoAsync()
    {
        return await Helpers.InvoicePrintHelper.LoadInvoiceLogoBytesAsync(_api, SessionContext.Bootstrap?.Business);
    }

    /// <summary>
    /// The PDF button's label is saved and restored in finally. The busy state is dropped while the
    /// save dialog is open and restored for the export itself.
    /// </summary>
    private async Task DownloadPdfSelectedAsync()
    {
        var id = SelectedInvoiceId();
        if (id <= 0) return;
        var pdfLabel = _btnPdf.Text;
        UseWaitCursor = true;
        FormBusy.Enter(this, "Preparing…", true);
        _btnPdf.Enabled = false;
        _btnPdf.Text = "Preparing…";
        try
        {
            _api.SetBearerToken(SessionContext.BearerToken);
            var response = await _api.GetAsync($"/sales/invoices/{id}");
            if (!response.Success || response.Data is null)
            {
                MessageBox.Show(this, response.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var invoiceNo = "invoice";
            var root = response.Data.Value;
            if (root.TryGetProperty("invoice", out var invEl)
                && invEl.ValueKind == JsonValueKind.Object
                && invEl.TryGetProperty("InvoiceNumber", out var nn)
                && nn.ValueKind == JsonValueKind.String)
                invoiceNo = nn.GetString() ?? invoiceNo;
            // Characters not allowed in file names are replaced with underscores. Example:
            // "INV/12" becomes "INV_12.pdf".
            foreach (var ch in Path.GetInvalidFileNameChars()) invoiceNo = invoiceNo.Replace(ch, '_');

            // Logo, signature and template loads start before the save dialog, so they run while
            // the user chooses a file.
            var sigTask = LoadListInvoiceSignatureAsync();
            var logoTask = LoadListInvoiceLogoAsync();
            Helpers.InvoicePrintCache.PrefetchTemplate(_api, Helpers.InvoiceTemplatePrintHelper.GetSelectedTemplateId(_billPaperSize, Helpers.InvoiceTemplatePrintHelper.IsDealerSale(root)));

            _btnPdf.Text = pdfLabel;
            UseWaitCursor = false;
            FormBusy.Exit(this);
            using var sfd = new SaveFileDialog
            {
                Filter = "PDF|*.pdf",
                FileName = $"{invoiceNo}.pdf",
                Title = "Save invoice PDF"
            };
            if (sfd.ShowDialog(this) != DialogResult.OK)
            {
                // On cancel the two tasks are left running. The continuation reads any exception
                // so a faulted task does not go unobserved.
                _ = Task.WhenAll(sigTask, logoTask).ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                return;
            }

            UseWaitCursor = true;
            FormBusy.Enter(this, "Preparing…", true);
            _btnPdf.Text = "Preparing…";
            var logo = await logoTask;
            var signature = await sigTask;
            var showShip = Helpers.InvoicePrintHelper.IsInvoiceShowShipToEnabled(SessionContext.Bootstrap);
            await Helpers.InvoiceTemplatePrintHelper.ExportPdfAsync(
                this, _api, root,
                SessionContext.Bootstrap?.Business,
                _billPaperSize,
                "",
                _enableGstSetting,
                _enableIgstSetting,
                _invoiceTitle,
                signature,
                logo,
                showShip,
                sfd.FileName);
        }
        finally
        {
            _btnPdf.Text = pdfLabel;
            UseWaitCursor = false;
            FormBusy.Exit(this);
            UpdateActionEnablement();
        }
    }

    /// <summary>
    /// The lock is checked again here, not only through the button state. The order is confirm,
    /// then reason, where a blank reason aborts without a message. The cancel is then posted as a
    /// CANCEL credit note dated today.
    /// </summary>
    private async Task CancelSelectedAsync()
    {
        var id = SelectedInvoiceId();
        if (id <= 0) return;
        if (SelectedBillLocked())
        {
            MessageBox.Show(this, "This bill cannot be cancelled (already cancelled, returned, superseded, or deleted).",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var billNo = SelectedBillNumber();
        var confirm = MessageBox.Show(this,
            $"Cancel bill {(string.IsNullOrEmpty(billNo) ? "#" + id : billNo)}?\n\nStock will be restored and a cancel note (CA…) will be created.\n\nBill number: kept unless Settings → Reuse cancelled bill numbers is On — then it is freed for the next new bill (parked as billNo~CA…). Sequence does not rewind.",
            "Cancel bill", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        if (confirm != DialogResult.Yes) return;
        var reason = ReasonPromptDialog.Prompt(this, "Cancel bill — enter reason");
        if (string.IsNullOrWhiteSpace(reason)) return;

        _api.SetBearerToken(SessionContext.BearerToken);
        FormBusy.Enter(this, "Cancelling…", true);
        try
        {
            var payload = new Dictionary<string, object?>
            {
                ["invoiceId"] = id,
                ["noteType"] = "CANCEL",
                ["reason"] = reason.Trim(),
                ["noteDate"] = IstTimeHelper.ToApiDate(IstTimeHelper.Today)
            };
            var response = await _api.PostJsonAsync("/sales/credit-notes/from-invoice", payload);
            if (!response.Success)
            {
                FormBusy.Exit(this);
                MessageBox.Show(this, response.Message, "Cancel bill", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            var noteNo = "";
            if (response.Data is { } d && d.TryGetProperty("creditNoteNumber", out var nn))
                noteNo = Helpers.JsonDisplayHelper.ScalarToDisplayString(nn);
            FormBusy.Exit(this);
            var released = false;
            var relOrig = "";
            if (response.Data is { } okData)
            {
                // The flag counts as released for JSON true, or for "1" or "true" as display text.
                // The "freed" message needs both this flag and a non-empty original number,
                // otherwise the "number stays" message is shown.
                if (okData.TryGetProperty("billNumberReleased", out var rel))
                    released = rel.ValueKind == JsonValueKind.True || string.Equals(Helpers.JsonDisplayHelper.ScalarToDisplayString(rel), "1", StringComparison.OrdinalIgnoreCase)
                                || string.Equals(Helpers.JsonDisplayHelper.ScalarToDisplayString(rel), "true", StringComparison.OrdinalIgnoreCase);
                if (okData.TryGetProperty("originalInvoiceNumber", out var relOrig0))
                    relOrig = Helpers.JsonDisplayHelper.ScalarToDisplayString(relOrig0);
            }
            var msg = string.IsNullOrEmpty(noteNo) ? "Bill cancelled." : $"Bill cancelled. Cancel note: {noteNo}";
            if (released && !string.IsNullOrEmpty(relOrig))
                msg += $"\n\nBill number {relOrig} was freed for reuse on the next new bill.";
            else
                msg += "\n\nBill number stays on this cancelled bill (reuse setting is Off). Sequence was not rewound.";
            MessageBox.Show(this, msg, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            await ReloadAsync();
        }
        finally
        {
            FormBusy.Exit(this);
        }
    }

    /// <summary>
    /// The user first chooses a mode. Partial hands off to Billing, through the host callback or a
    /// modal form followed by a reload. Full asks for confirmation, requires a reason, and posts a
    /// RETURN credit note.
    /// </summary>
    private async Task ReturnSelectedAsync()
    {
        var id = SelectedInvoiceId();
        if (id <= 0) return;
        if (SelectedBillLocked())
        {
            MessageBox.Show(this, "This bill cannot be returned (already cancelled, returned, superseded, or deleted).",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var billNo = SelectedBillNumber();
        var choice = AskReturnMode(string.IsNullOrEmpty(billNo) ? "#" + id : billNo);
        if (choice == ReturnModeChoice.Abort) return;

        if (choice == ReturnModeChoice.Partial)
        {
            if (!ScreenPermissionHelper.GetPermission("BILLING").CanWrite &&
                !ScreenPermissionHelper.GetPermission("BILLING").CanRead)
            {
                MessageBox.Show(this, "You do not have permission to open Billing for a partial return.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (_openBillingPartialReturnInHost is not null)
            {
                _openBillingPartialReturnInHost(id);
                return;
            }

            using var billing = new BillingFormErp(_api, id, isPartialReturn: true);
            billing.ShowDialog(this);
            await ReloadAsync();
            return;
        }

        var ok = MessageBox.Show(this,
            $"Return all remaining items from bill {(string.IsNullOrEmpty(billNo) ? "#" + id : billNo)}?\n\nStock will increase and a sales return note (SR…) will be created.\n\nBill number: kept unless Settings → Reuse fully returned bill numbers is On — then it is freed for the next new bill (parked as billNo~SR…). Sequence does not rewind. Partial return does not free the number.",
            "Full return", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (ok != DialogResult.Yes) return;
        var reason = ReasonPromptDialog.Prompt(this, "Return bill — enter reason");
        // Unlike cancel, a blank reason here shows a warning instead of aborting silently.
        if (string.IsNullOrWhiteSpace(reason))
        {
            MessageBox.Show(this, "A return reason is required.", "Return bill", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        _api.SetBearerToken(SessionContext.BearerToken);
        FormBusy.Enter(this, "Returning…", true);
        try
        {
            var payload = new Dictionary<string, object?>
            {
                ["invoiceId"] = id,
                ["noteType"] = "RETURN",
                ["reason"] = reason.Trim(),
                ["noteDate"] = IstTimeHelper.ToApiDate(IstTimeHelper.Today)
            };
            var response = await _api.PostJsonAsync("/sales/credit-notes/from-invoice", payload);
            if (!response.Success)
            {
                FormBusy.Exit(this);
                MessageBox.Show(this, response.Message, "Return bill", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            var noteNo = "";
            if (response.Data is { } rr && rr.TryGetProperty("creditNoteNumber", out var nn))
                noteNo = Helpers.JsonDisplayHelper.ScalarToDisplayString(nn);
            FormBusy.Exit(this);
            var released = false;
            var relOrig = "";
            if (response.Data is { } okData)
            {
                if (okData.TryGetProperty("billNumberReleased", out var rel))
                    released = rel.ValueKind == JsonValueKind.True || string.Equals(Helpers.JsonDisplayHelper.ScalarToDisplayString(rel), "1", StringComparison.OrdinalIgnoreCase)
                                || string.Equals(Helpers.JsonDisplayHelper.ScalarToDisplayString(rel), "true", StringComparison.OrdinalIgnoreCase);
                if (okData.TryGetProperty("originalInvoiceNumber", out var relOrig0))
                    relOrig = Helpers.JsonDisplayHelper.ScalarToDisplayString(relOrig0);
            }
            var msg = string.IsNullOrEmpty(noteNo) ? "Sales return saved." : $"Sales return {noteNo} saved.";
            if (released && !string.IsNullOrEmpty(relOrig))
                msg += $"\n\nBill number {relOrig} was freed for reuse on the next new bill.";
            else
                msg += "\n\nBill number stays on this returned bill (reuse setting is Off). Sequence was not rewound.";
            MessageBox.Show(this, msg, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            await ReloadAsync();
        }
        finally
        {
            FormBusy.Exit(this);
        }
    }

    /// <summary>
    /// Abort is the default, and it is returned whenever the dialog closes without OK.
    /// </summary>
    private enum ReturnModeChoice { Abort, Full, Partial }

    /// <summary>
    /// The click lambdas write the chosen mode into a local variable before closing with OK. Enter
    /// picks Partial (the accept button). Esc, the Cancel button or the close box return Abort.
    /// </summary>
    private ReturnModeChoice AskReturnMode(string invoiceNumber)
    {
        ReturnModeChoice choice = ReturnModeChoice.Abort;
        using var dlg = new Form
        {
            Text = "Return bill",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = false,
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(460, 210),
            Padding = new Padding(16)
        };

        var lblBill = new Label
        {
            Text = "Bill " + invoiceNumber,
            AutoSize = true,
            Font = new Font("Segoe UI", 11f, FontStyle.Bold),
            Location = new Point(16, 14)
        };
        var lblInfo = new Label
        {
            Text = "Choose how you want to return this bill.\n\n• Partial return — opens Billing so you can edit return qty, then Save return.\n• Full return — returns everything still left on this bill now.",
            Location = new Point(16, 44),
            Size = new Size(428, 90),
            Font = new Font("Segoe UI", 9.5f)
        };
        var btnPartial = new Button { Text = "Partial return…", Location = new Point(16, 150), Size = new Size(140, 36), Tag = "Primary" };
        var btnFull = new Button { Text = "Full return", Location = new Point(166, 150), Size = new Size(120, 36) };
        var btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(354, 150), Size = new Size(90, 36) };
        btnPartial.Click += (_, _) => { choice = ReturnModeChoice.Partial; dlg.DialogResult = DialogResult.OK; dlg.Close(); };
        btnFull.Click += (_, _) => { choice = ReturnModeChoice.Full; dlg.DialogResult = DialogResult.OK; dlg.Close(); };
        dlg.Controls.Add(lblBill);
        dlg.Controls.Add(lblInfo);
        dlg.Controls.Add(btnPartial);
        dlg.Controls.Add(btnFull);
        dlg.Controls.Add(btnCancel);
        dlg.CancelButton = btnCancel;
        dlg.AcceptButton = btnPartial;
        ThemeEngine.ApplyTheme(dlg, SessionContext.CurrentTheme);
        return dlg.ShowDialog(this) == DialogResult.OK ? choice : ReturnModeChoice.Abort;
    }

    /// <summary>
    /// The permission check comes before the selection check. The reason is asked before the
    /// confirmation, the reverse of cancel. The reason goes in the DELETE request body and the list
    /// reloads on success.
    /// </summary>
    private async Task DeleteSelectedAsync()
    {
        if (!SessionContext.CanDeleteInvoices)
        {
            MessageBox.Show(this, "Only a power user can delete a bill.", Text,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        var id = SelectedInvoiceId();
        if (id <= 0) return;

        var reason = ReasonPromptDialog.Prompt(this, "Delete bill — enter reason");
        if (string.IsNullOrWhiteSpace(reason)) return;

        var confirm = MessageBox.Show(this,
            "Delete this bill?\n\nStock and credit effects will be reversed.\nBill number will become DEL-{old}-{id}.\nSequence will not rewind.",
            Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        if (confirm != DialogResult.Yes) return;

        _api.SetBearerToken(SessionContext.BearerToken);
        FormBusy.Enter(this, "Deleting…", true);
        try
        {
            var response = await _api.DeleteJsonAsync($"/sales/invoices/{id.ToString()}", new { reason = reason });
            if (!response.Success)
            {
                FormBusy.Exit(this);
                MessageBox.Show(this, response.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            await ReloadAsync();
        }
        finally
        {
            FormBusy.Exit(this);
        }
    }

    /// <summary>
    /// Builds a text version of the invoice. For WhatsApp it opens the share form with a mobile
    /// number hint. For any other channel the text is copied to the clipboard and a message
    /// confirms it.
    /// </summary>
    private async Task ShareSelectedAsync(string channel)
    {
        var id = SelectedInvoiceId();
        if (id <= 0) return;
        FormBusy.Enter(this, "Loading…", true);
        try
        {
        _api.SetBearerToken(SessionContext.BearerToken);
        var response = await _api.GetAsync($"/sales/invoices/{id}");
        if (!response.Success || response.Data is null)
        {
            FormBusy.Exit(this);
            MessageBox.Show(this, response.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var message = JsonDisplayHelper.FormatInvoiceDocument(response.Data.Value);
        FormBusy.Exit(this);
        if (string.Equals(channel, "WhatsApp", StringComparison.OrdinalIgnoreCase))
        {
            var wsHint = TryExtractMobileFromInvoicePayload(response.Data.Value);
            using var whatsapp = new WhatsappShareForm(message, wsHint);
            whatsapp.ShowDialog(this);
            return;
        }

        Clipboard.SetText(message);
        MessageBox.Show(this, $"{channel} content copied to clipboard for invoice #{id}.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);

        }
        finally
        {
            FormBusy.Exit(this);
        }
    }

    /// <summary>
    /// Best-effort mobile number (digits only) from the <c>GET /sales/invoices/{id}</c> payload.
    /// </summary>
    private static string? TryExtractMobileFromInvoicePayload(JsonElement data)
    {
        // Returns null unless the payload has an "invoice" object.
        if (!data.TryGetProperty("invoice", out var inv) || inv.ValueKind != JsonValueKind.Object)
            return null;

        // The first listed key that holds a non-blank string wins, in this order. Number-typed
        // values are skipped by ReadJsonString.
        string? raw =
            ReadJsonString(inv, "Mobile") ??
            ReadJsonString(inv, "CustomerMobile") ??
            ReadJsonString(inv, "DealerMobile") ??
            ReadJsonString(inv, "Whatsapp") ??
            ReadJsonString(inv, "WhatsappNo") ??
            ReadJsonString(inv, "WhatsApp") ??
            ReadJsonString(inv, "WhatsAppNo") ??
            ReadJsonString(inv, "WhatsAppNumber");

        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Only digits are kept, and fewer than 10 means no hint. Example: "(022) 1234 5678" gives
        // "02212345678".
        var digits = new string(raw.Where(char.IsDigit).ToArray());
        return digits.Length >= 10 ? digits : null;
    }

    /// <summary>
    /// Matches names case-insensitively and ignores names the grid lacks. Columns are only hidden,
    /// never removed, so their cell values stay available.
    /// </summary>
    private static void HideColumns(DataGridView grid, params string[] names)
    {
        foreach (DataGridViewColumn col in grid.Columns)
        {
            if (names.Any(n => string.Equals(n, col.Name, StringComparison.OrdinalIgnoreCase)))
                col.Visible = false;
        }
    }

    // ── Shared bool/string JSON helpers ───────────────────────────────

    internal static bool ReadJsonBool(JsonElement el, bool fallback) => el.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Number => el.TryGetInt32(out var n) ? n != 0 : fallback,
        JsonValueKind.String => ParseBoolText(el.GetString(), fallback),
        _ => fallback
    };

    /// <summary>
    /// Also used by ReadJsonBool for JSON strings. "true/yes/on" give true and "false/no/off" give
    /// false, in any case. Integer text is true when nonzero. Blank or other text returns the
    /// fallback, so "maybe" keeps the fallback and "0" gives false.
    /// </summary>
    internal static bool ParseBoolText(string? v, bool fb)
    {
        var t = (v ?? "").Trim();
        if (t.Length == 0) return fb;
        if (t.Equals("true", StringComparison.OrdinalIgnoreCase) ||
            t.Equals("yes", StringComparison.OrdinalIgnoreCase) ||
            t.Equals("on", StringComparison.OrdinalIgnoreCase)) return true;
        if (t.Equals("false", StringComparison.OrdinalIgnoreCase) ||
            t.Equals("no", StringComparison.OrdinalIgnoreCase) ||
            t.Equals("off", StringComparison.OrdinalIgnoreCase)) return false;
        return int.TryParse(t, out var i) ? i != 0 : fb;
    }

    /// <summary>
    /// Returns null for a missing property, a non-string value, or text that is blank after
    /// trimming. Otherwise it returns the trimmed text, which lets callers chain alternatives with
    /// ??.
    /// </summary>
    internal static string? ReadJsonString(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.String) return null;
        var s = (v.GetString() ?? "").Trim();
        return s.Length == 0 ? null : s;
    }

}
