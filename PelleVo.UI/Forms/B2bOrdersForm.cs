/*
 * Shows B2B orders in a paged grid, filtered by date range, status and search text, with a detail
 * pane for the selected order's header, lines and history, plus actions to change its status or
 * turn it into a bill. On Load the form first fills the status lists and then runs ReloadAsync.
 * ReloadAsync binds one page, clears the detail and loads detail for the current row, and each
 * later user row change loads detail too. The selected-order fields are written by
 * ApplyOrderHeaderState and reset by ClearDetail, then read by the bill button and the status
 * update. Billing itself is handed off to the two callbacks passed to the constructor.
 */
using System.Data;
using System.Text.Json;
using System.Windows.Forms;
using PelleVo.ApiClient;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms
{
    public sealed class B2bOrdersForm : Form
    {
        /// <summary>
        /// Every request path sets the session bearer token on this client just before calling the
        /// API.
        /// </summary>
        private readonly DorreViaApiClient _api;
        /// <summary>
        /// Receives the selected order id to start billing from it; when null, "Convert to bill"
        /// stays disabled.
        /// </summary>
        private readonly Action<int>? _openBillingFromB2bOrder;
        /// <summary>
        /// Receives the linked invoice id; when null, "Open bill" stays disabled.
        /// </summary>
        private readonly Action<int>? _openInvoice;
        private readonly PasteableDateField _from;
        private readonly PasteableDateField _to;
        private readonly ComboBox _cmbFilterStatus;
        private readonly TextBox _txtSearch;
        private readonly DataGridView _grid;
        private readonly Label _lblHeader;
        private readonly DataGridView _gridLines;
        private readonly DataGridView _gridHistory;
        private readonly ComboBox _cmbStatus;
        private readonly TextBox _txtStatusNotes;
        private readonly Label _lblInvoice;
        private readonly Label _status;
        private readonly GridPaginationBar _pager;
        /// <summary>
        /// Active statuses from the server, filled in step with _cmbStatus by LoadStatusesAsync.
        /// </summary>
        private readonly List<StatusItem> _statuses = new();

        /// <summary>
        /// Id of the order whose detail is shown; 0 means none. Set by ApplyOrderHeaderState and
        /// reset by ClearDetail.
        /// </summary>
        private int _selectedOrderId;
        /// <summary>
        /// Linked invoice id, or 0 when none; ApplyOrderHeaderState turns non-positive ids into 0.
        /// </summary>
        private int _selectedInvoiceId;
        private bool _selectedCancelled;
        /// <summary>
        /// Status code of the loaded order, used by UpdateStatusAsync to reject a change to the
        /// same status.
        /// </summary>
        private string _currentStatusCode = "";
        private string _currentStatusName = "";
        /// <summary>
        /// Empty means no status filter; otherwise it is sent as the "status" query value.
        /// </summary>
        private string _filterStatusCode = "";
        /// <summary>
        /// Raised while LoadStatusesAsync rebuilds the filter combo, so the combo's index changes
        /// do not start reloads halfway through the rebuild.
        /// </summary>
        private bool _suppressFilter;
        /// <summary>
        /// Raised during grid rebinding and programmatic row selection, so SelectionChanged does
        /// not start a second detail load on top of the caller's own.
        /// </summary>
        private bool _suppressSelection;
        /// <summary>
        /// Each detail load takes the next value and drops its response if the counter has moved on
        /// by then; ClearDetail also increments it, which cancels any load still in flight.
        /// </summary>
        private int _detailLoadSeq;
        /// <summary>
        /// One-based page number sent to the API; every filter or search change resets it to 1.
        /// </summary>
        private int _page = 1;
        private int _pageSize = 10;
        private readonly Button _btnConvertBill;

        public B2bOrdersForm(
            DorreViaApiClient api,
            Action<int>? openBillingFromB2bOrder = null,
            Action<int>? openInvoice = null)
        {
            _api = api;
            _openBillingFromB2bOrder = openBillingFromB2bOrder;
            _openInvoice = openInvoice;
            Text = "B2B Orders";
            Width = 1200;
            Height = 780;
            StartPosition = FormStartPosition.CenterScreen;

            static Label Lab(string t) => new()
            {
                Text = t,
                AutoSize = true,
                Padding = new Padding(0, 8, 8, 0)
            };

            // Defaults to the first day of the current month: on the 17th, AddDays(1 - 17) moves
            // back 16 days to the 1st.
            _from = DatePickerHelper.CreateDatePicker(IstTimeHelper.Today.AddDays(1 - IstTimeHelper.Today.Day));
            _to = DatePickerHelper.CreateDatePicker(IstTimeHelper.Today);
            _cmbFilterStatus = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
            _txtSearch = new TextBox
            {
                BorderStyle = BorderStyle.FixedSingle,
                Width = 240,
                Height = 30,
                PlaceholderText = "Order / customer / mobile"
            };

            _grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells
            };

            _lblHeader = new Label { AutoSize = false, Dock = DockStyle.Fill, Padding = new Padding(4) };
            _gridLines = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
            _gridHistory = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };

            _cmbStatus = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 280 };
            _txtStatusNotes = new TextBox
            {
                BorderStyle = BorderStyle.FixedSingle,
                Width = 420,
                Height = 30,
                PlaceholderText = "Optional note for the customer timeline"
            };

            _lblInvoice = new Label { AutoSize = true, Padding = new Padding(8, 8, 0, 0) };
            _btnConvertBill = new Button
            {
                Text = "Convert to bill",
                Tag = "Primary",
                AutoSize = false,
                Width = 150,
                Height = 32,
                Margin = new Padding(12, 2, 4, 2),
                Enabled = false
            };

            // Status line beside the Load button, showing row counts and the total amount, or the
            // load error.
            _status = new Label { AutoSize = true, Tag = "Welcome", Padding = new Padding(8, 8, 0, 0) };

            var topBar = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(0, 4, 0, 6)
            };
            topBar.Controls.Add(Lab("From"));
            topBar.Controls.Add(_from);
            topBar.Controls.Add(Lab("To"));
            topBar.Controls.Add(_to);
            topBar.Controls.Add(Lab("Status"));
            topBar.Controls.Add(_cmbFilterStatus);
            topBar.Controls.Add(Lab("Search"));
            topBar.Controls.Add(_txtSearch);

            var btnReload = new Button { Text = "Load", Tag = "Primary", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            topBar.Controls.Add(btnReload);
            topBar.Controls.Add(_status);

            var actionBar = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                Padding = new Padding(4)
            };
            actionBar.Controls.Add(new Label { Text = "Status", AutoSize = true, Padding = new Padding(0, 8, 8, 0) });
            actionBar.Controls.Add(_cmbStatus);
            actionBar.Controls.Add(new Label { Text = "Note (optional)", AutoSize = true, Padding = new Padding(12, 8, 8, 0) });
            actionBar.Controls.Add(_txtStatusNotes);

            var btnStatus = new Button
            {
                Text = "Update status",
                Tag = "Primary",
                AutoSize = false,
                Width = 160,
                Height = 32,
                Margin = new Padding(8, 2, 4, 2)
            };
            actionBar.Controls.Add(btnStatus);
            actionBar.Controls.Add(_btnConvertBill);
            actionBar.Controls.Add(_lblInvoice);

            var detailTabs = new TabControl { Dock = DockStyle.Fill };
            var tabHeader = new TabPage("Order");
            tabHeader.Controls.Add(_lblHeader);
            var tabLines = new TabPage("Lines");
            tabLines.Controls.Add(_gridLines);
            var tabHistory = new TabPage("History");
            tabHistory.Controls.Add(_gridHistory);
            detailTabs.TabPages.Add(tabHeader);
            detailTabs.TabPages.Add(tabLines);
            detailTabs.TabPages.Add(tabHistory);

            var detailHost = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Padding = new Padding(4)
            };
            // The status action bar gets a fixed 56 px row and the tabs take the rest.
            detailHost.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));
            detailHost.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            detailHost.Controls.Add(actionBar, 0, 0);
            detailHost.Controls.Add(detailTabs, 0, 1);

            var split = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Horizontal,
                Panel1MinSize = 50,
                Panel2MinSize = 50
            };
            var gridFrame = new Panel { Dock = DockStyle.Fill, Tag = "GridFrame", Padding = new Padding(2) };
            gridFrame.Controls.Add(_grid);
            split.Panel1.Controls.Add(gridFrame);
            split.Panel2.Controls.Add(detailHost);

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(8)
            };
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // The pager gets a fixed 78 px bottom row, and the grid split fills the space between
            // it and the top bar.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 78));

            _pager = new GridPaginationBar { Dock = DockStyle.Fill };

            layout.Controls.Add(topBar, 0, 0);
            layout.Controls.Add(split, 0, 1);
            layout.Controls.Add(_pager, 0, 2);
            Controls.Add(layout);

            // On first show and on every resize, the split is put back to half the container
            // height through SplitContainerSafeLayout.
            Shown += (_, _) =>
            {
                void SyncSplit()
                {
                    SplitContainerSafeLayout.Apply(split, split.ClientSize.Height / 2, 120, 220);
                }

                SyncSplit();
            };
            SizeChanged += (_, _) =>
            {
                void SyncSplit()
                {
                    SplitContainerSafeLayout.Apply(split, split.ClientSize.Height / 2, 120, 220);
                }

                SyncSplit();
            };
            // Runs after each rebind. The id and flag columns are only hidden, not removed, so
            // LoadDetailForCurrentRowAsync and SelectOrderRow can still read orderId, invoiceId
            // and isCancelled from the row.
            _grid.DataBindingComplete += (_, _) =>
            {
                DataGridViewPresentationHelper.ApplyFriendlyHeaders(_grid);
                B2bUi.HideColumns(_grid,
                    "id", "Id", "orderId", "customerId", "portalUserId", "statusId",
                    "statusColor", "isCancelled", "isDelivered", "isFinal", "invoiceId",
                    "updatedAtUtc", "deliveredAtUtc", "cancelledAtUtc", "cancelReason",
                    "cgstTotal", "sgstTotal", "igstTotal", "discountAmount", "notes");
            };
            _gridLines.DataBindingComplete += (_, _) =>
            {
                DataGridViewPresentationHelper.ApplyFriendlyHeaders(_gridLines);
                B2bUi.HideColumns(_gridLines, "lineId", "productId");
            };
            _gridHistory.DataBindingComplete += (_, _) =>
            {
                DataGridViewPresentationHelper.ApplyFriendlyHeaders(_gridHistory);
                B2bUi.HideColumns(_gridHistory, "historyId", "changedByUserId");
            };
            // Loads detail when the user moves the row; OnSelectionChangedAsync ignores changes
            // made while _suppressSelection is set.
            _grid.SelectionChanged += async (_, _) => await OnSelectionChangedAsync().ConfigureAwait(true);
            // Enter runs the search from page 1. SuppressKeyPress keeps the key from going on to
            // the text box, and the reload is started without awaiting it.
            _txtSearch.KeyDown += (_, e) =>
            {
                if (e.KeyCode != Keys.Enter)
                    return;
                e.SuppressKeyPress = true;
                _page = 1;
                _ = ReloadAsync();
            };
            // Ignored while the combo is being rebuilt; otherwise it takes the chosen code ("" for
            // All) and reloads from page 1.
            _cmbFilterStatus.SelectedIndexChanged += async (_, _) =>
            {
                if (_suppressFilter)
                    return;
                _filterStatusCode = (_cmbFilterStatus.SelectedItem as StatusItem)?.Code ?? "";
                _page = 1;
                await ReloadAsync().ConfigureAwait(true);
            };
            // A page change keeps the filters; a page size change reloads from page 1.
            _pager.PageRequested += async (_, p) => { _page = p; await ReloadAsync().ConfigureAwait(true); };
            _pager.PageSizeChanged += async (_, _) => { _pageSize = _pager.PageSize; _page = 1; await ReloadAsync().ConfigureAwait(true); };
            btnReload.Click += async (_, _) => { _page = 1; await ReloadAsync().ConfigureAwait(true); };
            btnStatus.Click += async (_, _) => await UpdateStatusAsync().ConfigureAwait(true);
            _btnConvertBill.Click += (_, _) => ConvertOrOpenBill();

            // The pager offers sizes 10 to 100 with 10 selected, and _pageSize is read back so
            // both agree before the first load.
            _pager.ConfigurePageSizes(new[] { 10, 20, 50, 100 }, 10);
            _pageSize = _pager.PageSize;

            ThemeEngine.ApplyTheme(this, Services.SessionContext.CurrentTheme);
            GridScreenWidthHelper.ApplyForStandardGridScreen(this, layout.Padding, topBar, _pager);
            // Statuses are loaded before the first reload so _cmbStatus already has its items when
            // LoadDetailAsync calls SelectStatus for the first order.
            Load += async (_, _) =>
            {
                await LoadStatusesAsync().ConfigureAwait(true);
                await ReloadAsync().ConfigureAwait(true);
            };
        }

        /// <summary>
        /// Rebuilds both status combos from the server. The filter combo always starts with an
        /// "All" entry whose code is empty. Entries with a blank code or isActive false are
        /// skipped, and a missing isActive counts as active. If the call fails, only "All" remains
        /// and _cmbStatus stays empty.
        /// </summary>
        private async Task LoadStatusesAsync()
        {
            _api.SetBearerToken(Services.SessionContext.BearerToken);
            var resp = await _api.GetAsync("/b2b/order-statuses").ConfigureAwait(true);
            _statuses.Clear();
            _cmbStatus.Items.Clear();
            // Raised before the filter combo is cleared, because clearing it and setting its index
            // both raise SelectedIndexChanged.
            _suppressFilter = true;
            _cmbFilterStatus.Items.Clear();
            _cmbFilterStatus.Items.Add(new StatusItem("", "All"));

            if (resp.Success && resp.Data is { } data1 &&
                data1.TryGetProperty("items", out var items1) && items1.ValueKind == JsonValueKind.Array)
            {
                foreach (var it in items1.EnumerateArray())
                {
                    var code = B2bUi.GetStr(it, "statusCode", "StatusCode");
                    var name = B2bUi.GetStr(it, "statusName", "StatusName");
                    var active = B2bUi.GetBool(it, true, "isActive", "IsActive");
                    if (string.IsNullOrWhiteSpace(code) || !active)
                        continue;
                    // The action combo labels each entry "Name (CODE)" and the filter combo just
                    // "Name", e.g. "Packed (PACKED)" against "Packed"; both fall back to the code
                    // when the name is blank.
                    var si = new StatusItem(code, string.IsNullOrWhiteSpace(name) ? code : name + " (" + code + ")");
                    _statuses.Add(si);
                    _cmbStatus.Items.Add(si);
                    _cmbFilterStatus.Items.Add(new StatusItem(code, string.IsNullOrWhiteSpace(name) ? code : name));
                }
            }

            if (_cmbStatus.Items.Count > 0)
                _cmbStatus.SelectedIndex = 0;
            // Selects "All" while suppressed, so _filterStatusCode is not changed and no reload
            // runs here.
            _cmbFilterStatus.SelectedIndex = 0;
            _suppressFilter = false;
        }

        /// <summary>
        /// Fetches one page of orders using the dates, paging, search and status filter, then binds
        /// it and loads detail for the current row. On failure it empties the grid, resets the
        /// pager to zero rows and shows the message.
        /// </summary>
        private async Task ReloadAsync()
        {
            _pageSize = _pager.PageSize;
            _api.SetBearerToken(Services.SessionContext.BearerToken);
            // Page numbers use the invariant culture so the query text does not depend on the
            // user's locale.
            var q = new Dictionary<string, string>
            {
                ["from"] = DatePickerHelper.ToApiDate(_from),
                ["to"] = DatePickerHelper.ToApiDate(_to),
                ["page"] = _page.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["pageSize"] = _pageSize.ToString(System.Globalization.CultureInfo.InvariantCulture)
            };
            // Blank or whitespace-only search text is left out of the query.
            var search = _txtSearch.Text.Trim();
            if (search.Length > 0)
                q["search"] = search;
            if (!string.IsNullOrWhiteSpace(_filterStatusCode))
                q["status"] = _filterStatusCode;

            var resp = await _api.GetAsync("/b2b/orders", default, q).ConfigureAwait(true);
            if (!resp.Success || resp.Data is not { } data || !data.TryGetProperty("items", out var arr) || arr.ValueKind != JsonValueKind.Array)
            {
                _grid.DataSource = null;
                _status.Text = resp.Message ?? "Failed to load orders.";
                _pager.SetPageInfo(1, 1, 0);
                MessageBox.Show(this, resp.Message ?? "Failed to load orders.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The rebind changes the current row, and suppressing selection here stops a detail
            // load that the code at the end of this method would only repeat.
            _suppressSelection = true;
            _grid.DataSource = JsonGridHelper.JsonArrayToDataTable(arr);
            _suppressSelection = false;

            // The number of rows returned on this page, not a page count.
            var pageCount = arr.GetArrayLength();
            // Uses the row count when the server sends no total, so 7 rows with no total field
            // shows 7 orders.
            var total = B2bUi.GetInt(data, "total", "totalCount", "TotalCount");
            if (total <= 0)
                total = pageCount;
            // Falls back to the requested page when the server omits it, and Math.Max keeps the
            // result at least 1.
            var pageFromApi = B2bUi.GetInt(data, "page", "Page");
            if (pageFromApi <= 0)
                pageFromApi = _page;
            _page = Math.Max(1, pageFromApi);
            _pager.SetPageInfo(_page, 1, total);
            var totalAmt = B2bUi.GetDecimal(data, "totalAmount", "TotalAmount");
            _status.Text = $"{pageCount} on this page / {total} order(s)  |  Total {B2bUi.Money(totalAmt)}";
            // Clears detail state and cancels any earlier detail load before loading the current
            // row of the new page.
            ClearDetail();
            if (pageCount > 0)
                await LoadDetailForCurrentRowAsync().ConfigureAwait(true);
        }

        /// <summary>
        /// Handles user row changes; it returns early during suppressed rebinds and when there is
        /// no current row.
        /// </summary>
        private async Task OnSelectionChangedAsync()
        {
            if (_suppressSelection || _grid.CurrentRow == null)
                return;
            await LoadDetailForCurrentRowAsync().ConfigureAwait(true);
        }

        /// <summary>
        /// Reads the order from the bound row, accepting several column spellings for its id. It
        /// applies the row's invoice and cancel state first, so the bill button matches the row
        /// before the server detail arrives. A row without a positive id leaves the detail as it
        /// is.
        /// </summary>
        private async Task LoadDetailForCurrentRowAsync()
        {
            if (_grid.CurrentRow?.DataBoundItem is not DataRowView drv)
                return;
            var orderId = B2bUi.ToInt(B2bUi.Cell(drv, "orderId", "OrderId", "id", "B2bOrderId"));
            if (orderId <= 0)
                return;
            ApplyOrderHeaderState(
                orderId,
                B2bUi.ToInt(B2bUi.Cell(drv, "invoiceId", "InvoiceId")),
                B2bUi.ToBool(B2bUi.Cell(drv, "isCancelled", "IsCancelled")),
                B2bUi.CellStr(drv, "invoiceNumber", "InvoiceNumber"));
            await LoadDetailAsync(orderId).ConfigureAwait(true);
        }

        /// <summary>
        /// Stores the selected order's state and refreshes the invoice label and bill button. A
        /// null headerText leaves the header label unchanged, which the row-based call relies on.
        /// </summary>
        private void ApplyOrderHeaderState(int orderId, int invoiceId, bool cancelled, string invoiceNumber, string? headerText = null)
        {
            _selectedOrderId = orderId;
            _selectedInvoiceId = invoiceId > 0 ? invoiceId : 0;
            _selectedCancelled = cancelled;
            if (headerText != null)
                _lblHeader.Text = headerText;
            _lblInvoice.Text = _selectedInvoiceId > 0
                ? (string.IsNullOrWhiteSpace(invoiceNumber) ? $"Invoice linked." : $"Invoice: {invoiceNumber}")
                : "No ERP bill linked yet.";
            RefreshConvertButton();
        }

        /// <summary>
        /// Loads the full order. If another load or a ClearDetail ran during the await, the
        /// response is dropped. A failed call shows a warning but keeps the state already applied
        /// from the row, while a response without an "order" object clears the detail.
        /// </summary>
        private async Task LoadDetailAsync(int orderId)
        {
            var seq = ++_detailLoadSeq;
            _api.SetBearerToken(Services.SessionContext.BearerToken);
            var resp = await _api.GetAsync($"/b2b/orders/{orderId}").ConfigureAwait(true);
            if (seq != _detailLoadSeq)
                return;
            if (!resp.Success || resp.Data is not { } data)
            {
                MessageBox.Show(this, resp.Message ?? "Failed to load order.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (!data.TryGetProperty("order", out var order) || order.ValueKind != JsonValueKind.Object)
            {
                ClearDetail();
                return;
            }

            // Server values replace the row values applied earlier, and this call also sets the
            // formatted header text.
            ApplyOrderHeaderState(
                orderId,
                B2bUi.GetInt(order, "invoiceId", "InvoiceId"),
                B2bUi.GetBool(order, false, "isCancelled", "IsCancelled"),
                B2bUi.GetStr(order, "invoiceNumber", "InvoiceNumber"),
                B2bUi.FormatOrderHeader(order, showCustomer: true));

            var statusCode = B2bUi.GetStr(order, "statusCode", "StatusCode");
            _currentStatusCode = statusCode;
            _currentStatusName = B2bUi.GetStr(order, "statusName", "StatusName");
            if (string.IsNullOrWhiteSpace(_currentStatusName))
                _currentStatusName = statusCode;
            // Moves the action combo to the order's current status; an unknown code leaves the
            // combo where it was.
            SelectStatus(statusCode);

            // Lines and history are bound when present as arrays and cleared otherwise, so an
            // order's old rows never stay on screen.
            _gridLines.DataSource = data.TryGetProperty("lines", out var lines) && lines.ValueKind == JsonValueKind.Array
                ? JsonGridHelper.JsonArrayToDataTable(lines)
                : null;
            _gridHistory.DataSource = data.TryGetProperty("history", out var history) && history.ValueKind == JsonValueKind.Array
                ? JsonGridHelper.JsonArrayToDataTable(history)
                : null;
        }

        /// <summary>
        /// Has two modes. With a linked invoice the button reads "Open bill" and depends only on
        /// _openInvoice. Without one it reads "Convert to bill" and needs a selected, non-cancelled
        /// order and a billing callback.
        /// </summary>
        private void RefreshConvertButton()
        {
            if (_selectedInvoiceId > 0)
            {
                _btnConvertBill.Text = "Open bill";
                _btnConvertBill.Enabled = _openInvoice != null;
                return;
            }

            _btnConvertBill.Text = "Convert to bill";
            _btnConvertBill.Enabled = _selectedOrderId > 0 && !_selectedCancelled && _openBillingFromB2bOrder != null;
        }

        /// <summary>
        /// Checks the same conditions as RefreshConvertButton again, because UpdateStatusAsync also
        /// calls it without going through the button.
        /// </summary>
        private void ConvertOrOpenBill()
        {
            if (_selectedInvoiceId > 0)
            {
                if (_openInvoice == null)
                {
                    MessageBox.Show(this, "Cannot open Billing from here.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                _openInvoice(_selectedInvoiceId);
                return;
            }

            if (_selectedOrderId <= 0)
            {
                MessageBox.Show(this, "Select an order first.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (_selectedCancelled)
            {
                MessageBox.Show(this, "A cancelled B2B order cannot be converted to a bill.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (_openBillingFromB2bOrder == null)
            {
                MessageBox.Show(this, "Cannot open Billing from here.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            _openBillingFromB2bOrder(_selectedOrderId);
        }

        /// <summary>
        /// Checks the selection and target status, asks for confirmation and PUTs the new status
        /// with an optional note. It then reports any bill the server made, reloads and reselects
        /// the order. If the order was just marked delivered and still has no bill, it offers to
        /// start billing.
        /// </summary>
        private async Task UpdateStatusAsync()
        {
            if (_selectedOrderId <= 0)
            {
                MessageBox.Show(this, "Select an order first.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var selected = _cmbStatus.SelectedItem as StatusItem;
            if (selected == null || string.IsNullOrWhiteSpace(selected.Code))
            {
                MessageBox.Show(this, "Select a status.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Compared case-insensitively, so "delivered" counts as the same status as
            // "DELIVERED".
            if (string.Equals(selected.Code, _currentStatusCode, StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(this, "This order is already in that status.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var fromName = string.IsNullOrWhiteSpace(_currentStatusName) ? "the current status" : _currentStatusName;
            var toLabel = string.IsNullOrWhiteSpace(selected.Label) ? selected.Code : selected.Label;
            // The confirmation defaults to No, so pressing Enter does not change the status.
            if (MessageBox.Show(
                    this,
                    $"Change status from \"{fromName}\" to \"{toLabel}\"?",
                    "Change status",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                return;
            }

            // These values are copied before any await because ReloadAsync calls ClearDetail,
            // which resets the selected-order fields.
            var orderId = _selectedOrderId;
            var hadInvoiceBefore = _selectedInvoiceId > 0;
            var markedDelivered = string.Equals(selected.Code, "DELIVERED", StringComparison.OrdinalIgnoreCase);

            _api.SetBearerToken(Services.SessionContext.BearerToken);
            var notes = _txtStatusNotes.Text.Trim();
            var payload = new Dictionary<string, object?> { ["statusCode"] = selected.Code };
            if (notes.Length > 0)
                payload["notes"] = notes;

            var resp = await _api.PutJsonAsync($"/b2b/orders/{orderId}/status", payload).ConfigureAwait(true);
            if (!resp.Success)
            {
                MessageBox.Show(this, resp.Message ?? "Status update failed.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // The note is cleared only after a successful save, so a failed save keeps the text
            // for another try.
            _txtStatusNotes.Text = "";
            var billInfo = "";
            var billCreated = false;
            if (resp.Data is { } updated)
            {
                var billError = B2bUi.GetStr(updated, "billError", "BillError");
                var invNumber = "";
                var invId = 0;
                if (updated.TryGetProperty("invoice", out var inv) && inv.ValueKind == JsonValueKind.Object)
                {
                    invNumber = B2bUi.GetStr(inv, "invoiceNumber", "InvoiceNumber");
                    invId = B2bUi.GetInt(inv, "invoiceId", "InvoiceId");
                }

                // Counts a bill as created when either the invoice id or the number is present.
                billCreated = invId > 0 || !string.IsNullOrWhiteSpace(invNumber);
                // A bill error takes precedence over the created message. An invoice with id 42
                // and a blank number gives " Bill created: #42".
                if (!string.IsNullOrWhiteSpace(billError))
                    billInfo = $" Status saved, but the bill was not created: {billError}";
                else if (billCreated)
                    billInfo = $" Bill created: {(string.IsNullOrWhiteSpace(invNumber) ? ("#" + invId) : invNumber)}";
            }

            MessageBox.Show(
                this,
                "Status updated." + billInfo,
                Text,
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            // The reload clears the detail. LoadDetailAsync then restores the order's state even
            // if the order is no longer on the reloaded page, for example after a status filter
            // has excluded it.
            await ReloadAsync().ConfigureAwait(true);
            SelectOrderRow(orderId);
            await LoadDetailAsync(orderId).ConfigureAwait(true);

            // _selectedInvoiceId and _selectedCancelled here come from the fresh detail load, so a
            // bill linked by the server in the meantime suppresses the prompt.
            if (markedDelivered
                && !hadInvoiceBefore
                && !billCreated
                && _selectedInvoiceId <= 0
                && !_selectedCancelled
                && _openBillingFromB2bOrder != null
                && orderId > 0)
            {
                // Unlike the status confirmation, this prompt defaults to Yes.
                var ask = MessageBox.Show(
                    this,
                    "Bill is not yet generated for this order. Do you want to generate it now?",
                    "Generate bill?",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button1);
                if (ask == DialogResult.Yes)
                    ConvertOrOpenBill();
            }
        }

        /// <summary>
        /// Resets all selected-order state and the detail controls. Incrementing _detailLoadSeq
        /// makes any detail response still in flight get dropped.
        /// </summary>
        private void ClearDetail()
        {
            _detailLoadSeq++;
            _selectedOrderId = 0;
            _selectedInvoiceId = 0;
            _selectedCancelled = false;
            _currentStatusCode = "";
            _currentStatusName = "";
            _lblHeader.Text = "Select an order to view details.";
            _lblInvoice.Text = "";
            _txtStatusNotes.Text = "";
            _gridLines.DataSource = null;
            _gridHistory.DataSource = null;
            RefreshConvertButton();
        }

        /// <summary>
        /// Finds the order on the current page and makes it the selected, current and first visible
        /// row. Hidden columns still count in Columns.Contains, so the hidden orderId column is
        /// found. If no row matches, nothing changes.
        /// </summary>
        private void SelectOrderRow(int orderId)
        {
            if (orderId <= 0 || _grid.Rows.Count == 0)
                return;
            string? idColumn = null;
            foreach (var key in new[] { "orderId", "OrderId", "id" })
            {
                if (_grid.Columns.Contains(key))
                {
                    idColumn = key;
                    break;
                }
            }
            if (idColumn == null)
                return;

            foreach (DataGridViewRow row in _grid.Rows)
            {
                if (B2bUi.ToInt(row.Cells[idColumn].Value) != orderId)
                    continue;
                // Suppressed because the caller loads the detail itself right after this.
                _suppressSelection = true;
                row.Selected = true;
                foreach (DataGridViewCell cell in row.Cells)
                {
                    // The current cell is set to the first visible cell, because the grid does not
                    // accept a hidden cell as current.
                    if (cell.Visible)
                    {
                        _grid.CurrentCell = cell;
                        break;
                    }
                }
                _suppressSelection = false;
                // Scroll failures are ignored, since the row is already selected either way.
                try
                {
                    _grid.FirstDisplayedScrollingRowIndex = row.Index;
                }
                catch
                {
                }
                return;
            }
        }

        /// <summary>
        /// Selects the action-combo entry whose code matches, ignoring case; a blank or unknown
        /// code leaves the selection unchanged.
        /// </summary>
        private void SelectStatus(string code)
        {
            if (string.IsNullOrWhiteSpace(code))
                return;
            for (var i = 0; i < _cmbStatus.Items.Count; i++)
            {
                if (_cmbStatus.Items[i] is StatusItem item &&
                    string.Equals(item.Code, code, StringComparison.OrdinalIgnoreCase))
                {
                    _cmbStatus.SelectedIndex = i;
                    return;
                }
            }
        }

        /// <summary>
        /// A combo entry pairing a status code with its display label; ToString returns the label,
        /// which the combo shows as the item text.
        /// </summary>
        private sealed class StatusItem
        {
            public string Code { get; }
            public string Label { get; }

            public StatusItem(string code, string label)
            {
                Code = code;
                Label = label;
            }

            public override string ToString() => Label;
        }
    }
}
