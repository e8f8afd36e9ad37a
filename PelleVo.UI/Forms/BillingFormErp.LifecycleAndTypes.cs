/*
 * Supports the billing screen. It places the floating product-suggestion list under the item
 * search box, runs the load and close lifecycle of the form, and watches Alt key messages for a
 * double-Alt gesture. It also holds small JSON-reading helpers and the row types for the pickers
 * (party, product, referral plan, combo line). Load checks read permission first, then master
 * data, then at most one document to open, then applies the grid layout and focuses search. Close
 * undoes the global hooks that load and construction set up: the message filter, static event
 * handlers, timers and caches. ComboPartsPopup is a non-activating floating grid that lists the
 * parts of a combo.
 */
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Controls;
using PelleVo.UI.Helpers;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace PelleVo.UI.Forms;

public sealed partial class BillingFormErp : Form, IAppBarShortcutsProvider
{
    private static readonly Color ShortcutBarColor = Color.FromArgb(232, 241, 250);
    private static readonly Color AccentOrange = Color.FromArgb(230, 126, 34);
    private static readonly Color DividerL = Color.FromArgb(226, 232, 240);
    private static readonly object BillOnlyRowTag = new();
    private static readonly Color BillOnlyRowBack = Color.FromArgb(232, 241, 248);
    private static readonly Color BillOnlyRowSel = Color.FromArgb(206, 226, 240);
    private static readonly Color BillOnlyRowBlink = Color.FromArgb(196, 220, 236);
    private static readonly Color BillOnlyRowFore = Color.FromArgb(15, 35, 55);
    private static readonly Color ComboHeaderBackColor = Color.FromArgb(227, 242, 253);
    private static readonly Color[] BillTabPalette =
    {
        Color.FromArgb(47, 100, 179),
        Color.FromArgb(0, 120, 215),
        Color.FromArgb(57, 142, 95),
        Color.FromArgb(125, 88, 176),
        Color.FromArgb(192, 108, 53),
        Color.FromArgb(55, 132, 165),
    };

    /// <summary>
    /// Computes the suggestion list height from its item count, capped by the layout height.
    /// Example: ItemHeight 20 gives rowH 28; 15 items clamp to 10 rows; with 4px padding that needs
    /// 10*28+4+8=292. A 500px layout caps it at max(200, 250)=250, so the result is 250. An empty
    /// list still counts as one row.
    /// </summary>
    private int SuggestionListHeight()
    {
        var rowH = Math.Max(28, _lstSuggestions.ItemHeight);
        var rows = Math.Clamp(_lstSuggestions.Items.Count, 1, 10);
        var neededByRows = rows * rowH + _pnlSuggestionsHost.Padding.Vertical + 8;
        var maxHeight = 360;
        // The half-height cap applies only once the layout is taller than 240px; smaller or
        // missing layouts keep the fixed 360 cap.
        if (_mainLayout is { ClientSize.Height: > 240 })
            maxHeight = Math.Max(200, (int)(_mainLayout.ClientSize.Height * 0.50));
        return Math.Min(maxHeight, Math.Max(rowH + 8, neededByRows));
    }

    private void PositionSuggestionPopup()
    {
        if (!_txtItemSearch.IsHandleCreated || _txtItemSearch.IsDisposed)
            return;
        // Converts the bottom-left corner of the search box to form coordinates, because the popup
        // host is positioned in form client space rather than inside the search row.
        var screenPoint = _txtItemSearch.PointToScreen(new Point(0, _txtItemSearch.Height));
        var clientPoint = PointToClient(screenPoint);
        var maxWidth = (_mainLayout?.ClientSize.Width ?? _txtItemSearch.Width);
        // The width of whichever sidebar element is showing is subtracted, so the popup does not
        // run under the payment sidebar or its auto-hide tab.
        if (_pnlPaymentSidebar.Visible)
            maxWidth -= _pnlPaymentSidebar.Width;
        else if (_pnlSidebarAutoHideTab.Visible)
            maxWidth -= _pnlSidebarAutoHideTab.Width;
        // The width is never below 320, even when the form is narrower than that. Example: layout
        // 1000, sidebar 300, popup at X=50 on a 900-wide form: min(max(320,692), max(320,842)) =
        // 692.
        maxWidth = Math.Min(Math.Max(320, maxWidth - 8), Math.Max(320, ClientSize.Width - clientPoint.X - 8));
        var listH = SuggestionListHeight();
        // The height is also limited to the space left below the popup (16px margin), but never
        // below one item plus 8px.
        var maxH = Math.Max(_lstSuggestions.ItemHeight + 8, ClientSize.Height - clientPoint.Y - 16);
        listH = Math.Min(listH, maxH);
        var popupLeft = Math.Max(0, clientPoint.X);
        // Overlay below search row (~+2px) so it does not look like part of the search field.
        _pnlSuggestionsHost.SetBounds(popupLeft, clientPoint.Y + 2, maxWidth, listH);
    }

    /// <summary>
    /// Shows or hides the suggestion popup. It is forced hidden while category-left or
    /// product-image display is active, so those modes never show the floating list.
    /// </summary>
    private void SetSuggestionsVisible(bool visible)
    {
        if (_displayCategoryLeft || _showProductImages)
            visible = false;
        if (_mainLayout is { RowStyles.Count: > 5 })
        {
            // Keep the control anchored in a layout row — do not use Visible=false, or TableLayoutPanel
            // repositions the whole grid when the list opens/closes.
            _mainLayout.RowStyles[5].SizeType = SizeType.Absolute;
            // Row 5 is pinned to zero height every time, whether showing or hiding, so the list
            // never takes layout space and floats over the grid instead.
            _mainLayout.RowStyles[5].Height = 0f;
        }

        if (!visible)
        {
            _pnlSuggestionsHost.Visible = false;
            return;
        }

        // Position is recomputed before the popup is made visible, so it never flashes at stale
        // bounds. BringToFront puts it above the grid it overlaps.
        PositionSuggestionPopup();
        _pnlSuggestionsHost.Visible = true;
        _pnlSuggestionsHost.BringToFront();
        _lstSuggestions.BringToFront();
    }

    private void OnFormResize(object? sender, EventArgs e)
    {
        // The popup is tied to the search box position, so it is moved only while visible; a
        // hidden popup is repositioned when next shown.
        if (_pnlSuggestionsHost.Visible)
            PositionSuggestionPopup();
        ScheduleCatalogColumnRefit();
    }

    private void OnLayoutRefreshRequested(object? sender, EventArgs e)
    {
        // Deferred with BeginInvoke so the refits run after the current message (often a layout
        // pass) has finished, instead of re-entering layout.
        BeginInvoke(new Action(() =>
        {
            FitSidebarInputHeights();
            ApplyBillingGridColumnLayout();
            // The frame is adjusted only when the grid is already parented.
            if (_grid.Parent is { } gridPanel)
                EnsureBillingGridFillsFrame(gridPanel);
        }));
    }

    private async void OnFormLoad(object? sender, EventArgs e)
    {
        WireBillingColumnContextMenu(this);
        // Order mode and billing mode are checked against different screen permissions.
        var viewRightKey = _orderMode ? "SALES_ORDER" : "BILLING";
        if (!ScreenPermissionHelper.GetPermission(viewRightKey).CanRead)
        {
            MessageBox.Show(this, "You do not have permission to open this screen: " + viewRightKey,
                Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // Closing is posted rather than called directly, so the form closes after the Load
            // handler returns.
            BeginInvoke(new Action(Close));
            return;
        }

        // ConfigureAwait(true) keeps each continuation on the UI thread, which the later grid and
        // focus calls need. Master data loads before any document, so the loaders can resolve
        // parties and products.
        await LoadMasterDataAsync().ConfigureAwait(true);
        // Only one document is opened, in this order of precedence: invoice (edit or partial
        // return), then sales order (edit in order mode, otherwise convert to bill), then B2B
        // order. A B2B order is only converted outside order mode. Ids of zero or below are
        // ignored.
        if (_openInvoiceId.HasValue && _openInvoiceId.Value > 0)
        {
            if (_openPartialReturn)
                await LoadInvoiceForPartialReturnAsync(_openInvoiceId.Value).ConfigureAwait(true);
            else
                await LoadInvoiceForEditAsync(_openInvoiceId.Value).ConfigureAwait(true);
        }
        else if (_openSalesOrderId.HasValue && _openSalesOrderId.Value > 0)
        {
            if (_orderMode)
                await LoadSalesOrderForEditAsync(_openSalesOrderId.Value).ConfigureAwait(true);
            else
                await LoadSalesOrderForConvertAsync(_openSalesOrderId.Value).ConfigureAwait(true);
        }
        else if (_openB2bOrderId.HasValue && _openB2bOrderId.Value > 0 && !_orderMode)
        {
            await LoadB2bOrderForConvertAsync(_openB2bOrderId.Value).ConfigureAwait(true);
        }
        ApplyBillingGridColumnLayout();
        BeginInvoke(new Action(FocusProductSearch));
    }

    private void OnFormClosed(object? sender, FormClosedEventArgs e)
    {
        // The message filter is application-wide, so it must be removed here or it would keep
        // calling into this closed form.
        if (_altKeyFilter != null)
        {
            Application.RemoveMessageFilter(_altKeyFilter);
            _altKeyFilter = null;
        }

        // These are static events; unsubscribing stops them from holding a reference to this form
        // and calling its handlers after close.
        BillingCustomColumns.Changed -= OnBillingCustomColumnsChanged;
        BillingGridColumnSettings.WidthsChangedFromSettings -= BillingGridColumnSettings_WidthsChangedFromSettings;
        _billingColWidthSaveTimer?.Stop();
        _billingColWidthSaveTimer?.Dispose();
        _productImageCache?.Dispose();
        _weighingScale?.Dispose();
        // Cleared after dispose so the field does not point at a disposed scale object.
        _weighingScale = null;
    }

    private void UpdateItemSearchHint()
    {
        // The placeholder hint is shown only when the box is empty and not focused, so it never
        // overlaps typed text or the caret.
        _lblItemSearchHint.Visible = _txtItemSearch.TextLength == 0 && !_txtItemSearch.Focused;
    }

    private void OnGstTypeRadioChanged(object? sender, EventArgs e)
    {
        // Only the sender that is now checked triggers work, so events from a button becoming
        // unchecked cause no extra tax refresh or recalculation.
        if (sender is RadioButton { Checked: true })
        {
            ApplyGstTaxVisibility();
            RecalculateSummary();
        }
    }

    /// <summary>
    /// An application-level filter sees Alt key messages before any control does, including the
    /// WM_SYSKEY* messages that Windows sends for Alt. It passes only Alt key transitions to the
    /// form's double-Alt handler.
    /// </summary>
    private sealed class BillingAltKeyMessageFilter : IMessageFilter
    {
        private readonly BillingFormErp _form;

        public BillingAltKeyMessageFilter(BillingFormErp form) => _form = form;

        public bool PreFilterMessage(ref Message m)
        {
            const int WM_KEYDOWN = 0x0100;
            const int WM_KEYUP = 0x0101;
            const int WM_SYSKEYDOWN = 0x0104;
            const int WM_SYSKEYUP = 0x0105;
            // Any non-key message returns false, which lets it through untouched.
            if (m.Msg is not (WM_KEYDOWN or WM_KEYUP or WM_SYSKEYDOWN or WM_SYSKEYUP))
                return false;

            if (_form.IsDisposed || !_form.IsHandleCreated || !_form.Visible)
                return false;

            // Alt presses are handled only while this form is active or holds focus, so other open
            // windows keep normal Alt behaviour.
            if (!_form.ContainsFocus && Form.ActiveForm != _form)
                return false;

            // The low 16 bits of WParam hold the virtual-key code; Menu, LMenu and RMenu are the
            // Alt keys.
            var key = (Keys)(m.WParam.ToInt32() & 0xFFFF);
            if (key is not (Keys.Menu or Keys.LMenu or Keys.RMenu))
                return false;

            var isUp = m.Msg is WM_KEYUP or WM_SYSKEYUP;
            // Bit 30 of LParam is the previous key state. When it is set on a key-down, the key
            // was already held, so this is an auto-repeat and not a fresh press.
            var repeat = !isUp && (m.LParam.ToInt64() & (1L << 30)) != 0;
            // Returning true swallows the message, so the form decides whether this Alt event is
            // consumed.
            return _form.TryConsumeDoubleAltForBillOnlyProduct(isUp, repeat);
        }
    }

    /// <summary>The prefetch map that QueueStartupPrefetch fills.</summary>
    private struct StartupPrefetchState
    {
        /// <summary>
        /// Must be created before QueueStartupPrefetch is called; entries are keyed by
        /// StartupPrefetchKey(route, query).
        /// </summary>
        public Dictionary<string, Task<ApiResponseDto>> prefetch;
    }

    private void QueueStartupPrefetch(string route, Dictionary<string, string>? query, ref StartupPrefetchState state)
    {
        // The request starts immediately and is not awaited here; a later reader looks it up by
        // key.
        Task<ApiResponseDto> task = _api.GetAsync(route, default, query);
        // The faulted-only continuation reads Exception, which marks the fault as observed, so a
        // prefetch that fails and is never awaited does not surface as an unobserved task
        // exception.
        task.ContinueWith(static t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
        // Queuing the same route and query twice overwrites the earlier task in the map.
        state.prefetch[StartupPrefetchKey(route, query)] = task;
    }

    /// <summary>Show/hide sidebar caption label and its input together.</summary>
    internal static void SetCaptionAndValueVisible(Control? caption, Control? value, bool visible)
    {
        if (caption != null)
            caption.Visible = visible;
        if (value != null)
            value.Visible = visible;
    }

    internal static bool ReadJsonFlag(JsonElement el, string name)
    {
        // A missing property counts as false. Example: true, 1 and "1" give true; false, 0, "0",
        // "yes" and 1.5 (fails TryGetInt32) give false.
        if (!el.TryGetProperty(name, out var v))
            return false;
        return v.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => v.TryGetInt32(out var n) && n != 0,
            JsonValueKind.String => int.TryParse(v.GetString(), out var n) && n != 0,
            _ => false
        };
    }

    /// <summary>
    /// A party list entry whose display text is built once in the constructor, from the configured
    /// field order.
    /// </summary>
    private sealed class PartyItem
    {
        public PartyItem(
            int id,
            string? code,
            string? name,
            string? mobile,
            IReadOnlyList<string> displayOrder)
        {
            Id = id;
            // Null inputs become empty strings, so the length checks below never see null.
            Code = code?.Trim() ?? "";
            Name = name?.Trim() ?? "";
            Mobile = mobile?.Trim() ?? "";
            DisplayText = BuildDisplayText(displayOrder);
        }

        public int Id { get; }
        public string Code { get; }
        public string Name { get; }
        public string Mobile { get; }
        private string DisplayText { get; }
        public override string ToString() => DisplayText;

        private string BuildDisplayText(IReadOnlyList<string> displayOrder)
        {
            var parts = new List<string>();
            // Fields appear in the configured order; unknown names and empty values are skipped,
            // and a repeated name adds its value again. Example: order ["Mobile","Name"] with an
            // empty mobile and name "Shop" gives "Shop".
            foreach (var field in displayOrder)
            {
                if (field.Equals("Name", StringComparison.OrdinalIgnoreCase) && Name.Length > 0)
                    parts.Add(Name);
                else if (field.Equals("Code", StringComparison.OrdinalIgnoreCase) && Code.Length > 0)
                    parts.Add(Code);
                else if (field.Equals("Mobile", StringComparison.OrdinalIgnoreCase) && Mobile.Length > 0)
                    parts.Add(Mobile);
            }

            // If the configured order produced nothing, the fixed order Code, Name, Mobile is
            // used. A party with all three empty shows an empty string.
            if (parts.Count == 0)
            {
                if (Code.Length > 0)
                    parts.Add(Code);
                if (Name.Length > 0)
                    parts.Add(Name);
                if (Mobile.Length > 0)
                    parts.Add(Mobile);
            }

            return string.Join(" - ", parts);
        }
    }

    /// <summary>
    /// An immutable product entry for search and picking; the list shows it as "ItemCode -
    /// ProductName".
    /// </summary>
    private sealed class ProductItem
    {
        public int FinishedProductId { get; init; }
        public int ProductId { get; init; }
        public int CategoryId { get; init; }
        public string CategoryName { get; init; } = "";
        public string ItemCode { get; init; } = "";
        public string ProductName { get; init; } = "";
        public string Thanglish { get; init; } = "";
        public bool HasImage { get; init; }
        public string HsnCode { get; init; } = "";
        public decimal SgstPercent { get; init; }
        public decimal CgstPercent { get; init; }
        public decimal Mrp { get; init; }
        public string Barcode { get; init; } = "";
        public string ComboName { get; init; } = "";
        public decimal? StockQty { get; init; }
        public string StockMeasureMode { get; init; } = "COUNT";
        public string SellPriceUom { get; init; } = "";
        public string DefaultUom { get; init; } = "";
        public int ComboPackId { get; init; }
        public decimal ComboBaseQty { get; init; }
        public IReadOnlyList<ComboLineItem>? ComboLines { get; init; }
        public decimal? ForcedRate { get; init; }
        public decimal AddQty { get; init; }
        public override string ToString() => $"{ItemCode} - {ProductName}";
    }

    private sealed class ReferralPlanItem
    {
        public int Id { get; init; }
        public string Name { get; init; } = "";
        public string PlanType { get; init; } = "FIXED";
        public decimal Amount { get; init; }
        public decimal CommissionPercent { get; init; }
        public decimal MinFirstBillAmount { get; init; }
        /// <summary>
        /// Ids of zero or below show the bare name. Percent plans show the rate and optional
        /// minimum. Any other type shows the fixed amount. Example: a PERCENT plan at 5 with
        /// minimum 1000 gives "Name (5% on first bill) min ₹1000"; "0.####" drops trailing zeros.
        /// </summary>
        public override string ToString()
        {
            if (Id <= 0)
                return Name;
            // The plan type is trimmed and upper-cased, so "percent " matches the percent forms.
            var ptype = (PlanType ?? "").Trim().ToUpperInvariant();
            if (ptype is "PERCENT_FIRST_BILL" or "PERCENT" or "PERCENTAGE")
            {
                var label = $"{Name} ({CommissionPercent.ToString("0.####", CultureInfo.InvariantCulture)}% on first bill)";
                if (MinFirstBillAmount > 0)
                    label += $" min ₹{MinFirstBillAmount.ToString("0.####", CultureInfo.InvariantCulture)}";
                return label;
            }
            return $"{Name} (₹{Amount.ToString("0.####", CultureInfo.InvariantCulture)})";
        }
    }

    /// <summary>
    /// One part of a combo pack as read from the API, with its combo unit price, its standalone
    /// actual price and its three GST rates.
    /// </summary>
    private sealed class ComboLineItem
    {
        public int ProductId { get; init; }
        public string ProductKind { get; init; } = "";
        public string ItemCode { get; init; } = "";
        public string ProductName { get; init; } = "";
        public decimal Qty { get; init; } = 1m;
        public decimal UnitPrice { get; init; }
        public decimal ActualPrice { get; init; }
        public decimal SgstPercent { get; init; }
        public decimal CgstPercent { get; init; }
        public decimal IgstPercent { get; init; }
    }

    private static decimal ComboActualPrice(JsonElement line)
    {
        // The first positive value wins: ecommDisplayPrice, then ecommUnitPrice, then unitPrice.
        // If all are missing or not positive, the last value read is returned (0 when none exist).
        var a = line.TryGetProperty("ecommDisplayPrice", out var ed) ? ScalarNumber(ed) : 0m;
        if (a <= 0 && line.TryGetProperty("ecommUnitPrice", out var e))
            a = ScalarNumber(e);
        if (a <= 0 && line.TryGetProperty("unitPrice", out var up))
            a = ScalarNumber(up);
        return a;
    }

    /// <summary>COMBO_COMPOSITE / special flavours expose poster artwork as <c>hasImage</c> / <c>imagePath</c>.</summary>
    private static bool ComboHasImage(JsonElement row)
    {
        // An explicit JSON false or numeric 0 returns false at once, without checking imagePath.
        // Other values such as "0" or 1.5 fall through to the imagePath test.
        if (row.TryGetProperty("hasImage", out var hi))
        {
            if (hi.ValueKind == JsonValueKind.True)
                return true;
            if (hi.ValueKind == JsonValueKind.False)
                return false;
            if (hi.ValueKind == JsonValueKind.Number && hi.TryGetInt32(out var n))
                return n != 0;
            var rawHi = hi.ToString();
            if (rawHi == "1" || rawHi.Equals("true", StringComparison.OrdinalIgnoreCase))
                return true;
        }

        if (row.TryGetProperty("imagePath", out var ip))
            return !string.IsNullOrWhiteSpace(ip.ValueKind == JsonValueKind.String ? ip.GetString() : ip.ToString());
        return false;
    }

    private sealed partial class ComboPartsPopup : Form
    {
        /// <summary>
        /// Read-only, single-select, unsortable grid; row and header heights are fixed so the popup
        /// height can be planned.
        /// </summary>
        private readonly DataGridView _grid = new()
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            RowHeadersVisible = false,
            MultiSelect = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
            ScrollBars = ScrollBars.Both,
            BackgroundColor = Color.White,
            BorderStyle = BorderStyle.None,
            EnableHeadersVisualStyles = false,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
            ColumnHeadersHeight = 28,
            RowTemplate = { Height = 26 },
        };

        public int PartCount { get; private set; }
        public event EventHandler? MouseEnteredPopup;
        public event EventHandler? MouseLeftPopup;
        /// <summary>
        /// With this and WS_EX_NOACTIVATE the popup shows without taking focus from the billing
        /// form, so typing continues in the search box. WS_EX_TOOLWINDOW keeps it out of the
        /// taskbar and Alt+Tab.
        /// </summary>
        protected override bool ShowWithoutActivation => true;

        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                cp.ExStyle |= 0x00000080 /* WS_EX_TOOLWINDOW */ | 0x08000000 /* WS_EX_NOACTIVATE */;
                return cp;
            }
        }

        public ComboPartsPopup()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.FromArgb(185, 214, 242);
            // The 1px padding lets the blue back colour show as a border around the docked
            // children.
            Padding = new Padding(1);
            Size = new Size(860, 220);

            var title = new Label
            {
                Text = "Products in this combo",
                Dock = DockStyle.Top,
                Height = 28,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(8, 0, 0, 0),
                BackColor = Color.FromArgb(227, 242, 253),
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            };
            AddColumn("Code", "Code", 96, DataGridViewContentAlignment.MiddleLeft);
            AddColumn("Name", "Product", 200, DataGridViewContentAlignment.MiddleLeft);
            AddColumn(ColQty, ColQty, 64, DataGridViewContentAlignment.MiddleCenter);
            AddColumn("Actual", "Actual price", MasterPageSize, DataGridViewContentAlignment.MiddleCenter);
            AddColumn("Combo", "Combo pack price", 124, DataGridViewContentAlignment.MiddleCenter);
            AddColumn(ColLineTotal, ColLineTotal, 96, DataGridViewContentAlignment.MiddleCenter);
            AddColumn("Sgst", "SGST", 96, DataGridViewContentAlignment.MiddleCenter);
            AddColumn("Cgst", "CGST", 96, DataGridViewContentAlignment.MiddleCenter);
            AddColumn("Igst", "IGST", 96, DataGridViewContentAlignment.MiddleCenter);
            // Only the Name column stretches; the others keep their fixed minimum widths.
            _grid.Columns["Name"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;

            _grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(227, 242, 253);
            _grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(27, 58, 92);
            _grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 8.75F, FontStyle.Bold);
            _grid.ColumnHeadersDefaultCellStyle.Padding = new Padding(6, 0, 6, 0);
            _grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
            _grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            _grid.GridColor = Color.FromArgb(213, 228, 242);
            _grid.DefaultCellStyle.Font = new Font("Segoe UI", 9F);
            _grid.DefaultCellStyle.Padding = new Padding(6, 1, 6, 1);
            _grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(227, 242, 253);
            _grid.DefaultCellStyle.SelectionForeColor = Color.FromArgb(27, 42, 64);
            _grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(247, 251, 255);
            _grid.AlternatingRowsDefaultCellStyle.SelectionBackColor = Color.FromArgb(214, 232, 250);

            // The Fill grid is added before the Top title so the title takes the top strip and the
            // grid fills what is left.
            Controls.Add(_grid);
            Controls.Add(title);

            // Child controls cover almost the whole form and raise their own enter and leave
            // events, so all three are forwarded as one pair of popup-level events. A move between
            // children can raise a leave followed by an enter.
            MouseEnter += (_, _) => MouseEnteredPopup?.Invoke(this, EventArgs.Empty);
            MouseLeave += (_, _) => MouseLeftPopup?.Invoke(this, EventArgs.Empty);
            title.MouseEnter += (_, _) => MouseEnteredPopup?.Invoke(this, EventArgs.Empty);
            title.MouseLeave += (_, _) => MouseLeftPopup?.Invoke(this, EventArgs.Empty);
            _grid.MouseEnter += (_, _) => MouseEnteredPopup?.Invoke(this, EventArgs.Empty);
            _grid.MouseLeave += (_, _) => MouseLeftPopup?.Invoke(this, EventArgs.Empty);
        }

        public void SetParts(IReadOnlyList<PartRow> parts)
        {
            // PartCount is updated before the rows are rebuilt.
            PartCount = parts.Count;
            _grid.Rows.Clear();
            foreach (var p in parts)
            {
                // Cell values follow the column order from the constructor. The line total is Qty
                // times ComboPrice, e.g. 2 × 45.50 = 91.00. Percentages drop trailing zeros, e.g.
                // 9 becomes "9%".
                var rowIndex = _grid.Rows.Add(
                    p.ItemCode,
                    p.ProductName,
                    p.Qty.ToString("0.##", CultureInfo.InvariantCulture),
                    p.ActualPrice.ToString("0.00", CultureInfo.InvariantCulture),
                    p.ComboPrice.ToString("0.00", CultureInfo.InvariantCulture),
                    (p.Qty * p.ComboPrice).ToString("0.00", CultureInfo.InvariantCulture),
                    p.Sgst.ToString("0.##", CultureInfo.InvariantCulture) + "%",
                    p.Cgst.ToString("0.##", CultureInfo.InvariantCulture) + "%",
                    p.Igst.ToString("0.##", CultureInfo.InvariantCulture) + "%");
                _grid.Rows[rowIndex].Cells[ColLineTotal].Style.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
                _grid.Rows[rowIndex].Cells[ColLineTotal].Style.ForeColor = Color.FromArgb(21, 74, 130);
            }
            // Clears the default selection of the first row so no part looks highlighted.
            _grid.ClearSelection();
        }

        /// <summary>Scroll combo line list with the wheel when the pointer is over the popup (parent must forward wheel).</summary>
        public void ScrollByWheel(int delta)
        {
            if (_grid.RowCount == 0)
                return;
            var linesPerNotch = Math.Max(1, SystemInformation.MouseWheelScrollLines);
            // Positive delta (wheel up) moves up by the system lines-per-notch setting, one or
            // more. Example: top row 5, 3 lines, delta +120 gives row 2. The clamp keeps the index
            // within 0..RowCount-1.
            var approxRows = delta > 0 ? -linesPerNotch : linesPerNotch;
            var next = Math.Clamp(_grid.FirstDisplayedScrollingRowIndex + approxRows, 0, _grid.RowCount - 1);
            try
            {
                _grid.FirstDisplayedScrollingRowIndex = next;
            }
            catch (InvalidOperationException)
            {
            }
        }

        private void AddColumn(string name, string header, int width, DataGridViewContentAlignment align = DataGridViewContentAlignment.MiddleLeft)
        {
            // MinimumWidth equals the starting width, so columns cannot shrink below their set
            // size. Sorting is off so rows keep the order given to SetParts.
            _grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = name,
                HeaderText = header,
                Width = width,
                MinimumWidth = width,
                SortMode = DataGridViewColumnSortMode.NotSortable,
                DefaultCellStyle = new DataGridViewCellStyle { Alignment = align },
                HeaderCell = { Style = new DataGridViewCellStyle { Alignment = align } },
            });
        }
        public readonly partial record struct PartRow(string ItemCode, string ProductName, decimal Qty, decimal ActualPrice, decimal ComboPrice, decimal Sgst, decimal Cgst, decimal Igst);
    }
}
