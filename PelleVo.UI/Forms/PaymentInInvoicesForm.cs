/*
 * Lists invoices that incoming payments have settled, for a date range and an optional party,
 * shows the selected invoice's lines in a lower grid, and offers view, PDF, print, SMS and
 * WhatsApp actions for that invoice. On Load the party combo is filled from paged dealer results,
 * then ReloadAsync refreshes print settings from /settings, queries the settled-invoices endpoint
 * with the current page and filters, binds the upper grid and updates the pager. Changing the grid
 * selection runs LoadSelectedLinesAsync, which fetches the invoice, fills the lines grid and sets
 * the action buttons' enabled state. Each action fetches the invoice payload again through
 * FetchInvoicePayloadAsync before rendering or sharing it.
 */
using System.Data;
using System.IO;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

public sealed class PaymentInInvoicesForm : Form
{
    /// <summary>
    /// The bearer token is reapplied from SessionContext before most request sequences.
    /// LoadBillListSettingsAsync sets no token itself and relies on the one ReloadAsync set just
    /// before calling it.
    /// </summary>
    private readonly DorreViaApiClient _api;
    private readonly PasteableDateField _from, _to;
    private readonly ComboBox _cmbParty;
    private readonly DataGridView _grid, _lines;
    private readonly GridPaginationBar _pager;
    private readonly ToolTip _tips = new() { ShowAlways = true };
    /// <summary>
    /// These initial sizes do not last: ApplyActionButtonSizing pins all five buttons to 46x46 in
    /// the constructor and again on every resize.
    /// </summary>
    private readonly Button _btnPreview = new() { Width = 42, Height = 34 };
    private readonly Button _btnPdf = new() { Width = 42, Height = 34 };
    private readonly Button _btnPrint = new() { Width = 42, Height = 34 };
    private readonly Button _btnSms = new() { Width = 42, Height = 34 };
    private readonly Button _btnWhatsapp = new() { Width = 42, Height = 34 };
    /// <summary>
    /// Unscaled icons loaded from disk. Each resize redraws the button image from these, not from
    /// the previous scaled copy, and ApplyActionButtonSize never disposes them.
    /// </summary>
    private Image? _previewIcon;
    private Image? _printIcon;
    private Image? _smsIcon;
    private Image? _whatsappIcon;
    private Image? _pdfIcon;
    /// <summary>
    /// Combo item for the party filter. ToString supplies the shown text, and Id 0 is the "(All
    /// parties)" entry, which ReloadAsync leaves out of the query.
    /// </summary>
    private sealed class PartyPick
    {
        public int Id { get; init; }
        public string Name { get; init; } = "";
        public override string ToString() => Name;
    }

    /// <summary>
    /// 1-based page number. ReloadAsync overwrites it with the page the server reports, so it
    /// follows any page the server adjusts.
    /// </summary>
    private int _page = 1;
    /// <summary>
    /// These three flags start true, so all buttons stay visible until a settings load says
    /// otherwise.
    /// </summary>
    private bool _showSms = true;
    private bool _showWhatsapp = true;
    private bool _showPreview = true;

    // Print settings for the list actions; LoadBillListSettingsAsync overrides
    // these defaults from /settings.
    private bool _enableGstSetting = true;
    private bool _enableIgstSetting;
    /// <summary>
    /// Unlike the boolean settings, this is reset to empty on each settings load when InvoiceTitle
    /// is missing.
    /// </summary>
    private string _invoiceTitle = "";
    /// <summary>
    /// Holds only "A4", "A5" or a value InvoicePrintHelper.IsThermalPaper accepts. Any other server
    /// value leaves the previous size in place.
    /// </summary>
    private string _billPaperSize = "A5";

    public PaymentInInvoicesForm(DorreViaApiClient api)
    {
        _api = api;
        Text = "Payment In Bills";
        Width = 1200;
        Height = 700;

        // Fixed-size labels (72x38) so the filter captions line up with the inputs in the single
        // flow row.
        static Label Lab(string t) => new()
        {
            Text = t, AutoSize = false, Width = 72, Height = 38,
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Margin = new Padding(0, 0, 6, 0)
        };

        // First day of the current month: on the 17th, AddDays(1 - 17) moves back 16 days to the
        // 1st.
        _from = DatePickerHelper.CreateDatePicker(IstTimeHelper.Today.AddDays(1 - IstTimeHelper.Today.Day));
        _to = DatePickerHelper.CreateDatePicker(IstTimeHelper.Today);
        _cmbParty = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
        _grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
        _lines = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
        _pager = new GridPaginationBar { Dock = DockStyle.Fill };

        // Auto-sized one-cell wrapper for the filter row. Its measured size is what
        // GridScreenWidthHelper reads to set the form's minimum width.
        var paneTop = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 1,
            Padding = new Padding(8),
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink
        };
        paneTop.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        paneTop.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        // WrapContents is false, so filters, Load and the action buttons stay on one line rather
        // than wrapping.
        var top = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            WrapContents = false,
            AutoScroll = false,
            Padding = new Padding(0),
            Margin = new Padding(0)
        };
        top.Controls.Add(Lab("From"));
        top.Controls.Add(_from);
        top.Controls.Add(Lab("To"));
        top.Controls.Add(_to);
        top.Controls.Add(Lab("Party"));
        top.Controls.Add(_cmbParty);
        var btnLoad = new Button { Text = "Load", AutoSize = true, Tag = "Primary", Margin = new Padding(10, 0, 0, 0) };
        top.Controls.Add(btnLoad);
        ConfigureActionButton(_btnPreview, "View", "viewicon.png", ref _previewIcon);
        ConfigureActionButton(_btnPdf, "Download PDF", "pdficon.png", ref _pdfIcon);
        _tips.SetToolTip(_btnPdf, "Download PDF");
        ConfigureActionButton(_btnPrint, "Print", "printericon.png", ref _printIcon);
        ConfigureActionButton(_btnSms, "SMS", "sms.png", ref _smsIcon);
        ConfigureActionButton(_btnWhatsapp, "WhatsApp", "whatsapp_icon.png", ref _whatsappIcon);
        // The wider left margin separates the icon buttons from the Load button.
        _btnPreview.Margin = new Padding(14, 0, 0, 0);
        top.Controls.Add(_btnPreview);
        top.Controls.Add(_btnPdf);
        top.Controls.Add(_btnPrint);
        top.Controls.Add(_btnSms);
        top.Controls.Add(_btnWhatsapp);

        paneTop.Controls.Add(top, 0, 0);

        var split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Horizontal,
            SplitterDistance = 360
        };
        split.Panel1.Controls.Add(_grid);
        split.Panel2.Controls.Add(_lines);

        // Three rows: the filter row sized to content, the split grids taking all remaining
        // height, and a fixed 52-pixel pager row.
        var main = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 3,
            ColumnCount = 1,
            Padding = new Padding(6, 6, 6, 6)
        };

        main.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        main.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        main.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));

        main.Controls.Add(paneTop, 0, 0);
        main.Controls.Add(split, 0, 1);
        main.Controls.Add(_pager, 0, 2);

        Controls.Add(main);
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        GridScreenWidthHelper.ApplyMinimumFromControlRow(this, paneTop, main.Padding);
        GridScreenWidthHelper.ApplyMinimumFromControlRow(this, _pager, main.Padding);
        // Runs after the theme is applied and again on every resize, so the buttons end at 46x46
        // whatever size earlier steps gave them.
        ApplyActionButtonSizing();
        SizeChanged += (_, _) => ApplyActionButtonSizing();

        // Placeholder so the combo has a selection before Load. LoadPartiesAsync clears it and
        // re-adds the same entry ahead of the dealers.
        _cmbParty.Items.Add(new PartyPick { Id = 0, Name = "(All parties)" });
        _cmbParty.SelectedIndex = 0;

        // Fires on every row change, including rebinding. LoadSelectedLinesAsync drops responses
        // that arrive after the selection has moved on.
        _grid.SelectionChanged += async (_, _) => await LoadSelectedLinesAsync().ConfigureAwait(true);
        _grid.CellDoubleClick += async (_, e) =>
        {
            // A negative RowIndex is the header row, so double-clicking a header does not open a
            // preview.
            if (e.RowIndex < 0) return;
            await PreviewSelectedAsync().ConfigureAwait(true);
        };
        _pager.PageRequested += async (_, p) => { _page = p; await ReloadAsync().ConfigureAwait(true); };
        // A page-size change or a new Load restarts at page 1, because the old page number may
        // exceed the new page count.
        _pager.PageSizeChanged += async (_, _) => { _page = 1; await ReloadAsync().ConfigureAwait(true); };
        btnLoad.Click += async (_, _) => { _page = 1; await ReloadAsync().ConfigureAwait(true); };
        _btnPreview.Click += async (_, _) => await PreviewSelectedAsync().ConfigureAwait(true);
        _btnPdf.Click += async (_, _) => await DownloadPdfSelectedAsync().ConfigureAwait(true);
        _btnPrint.Click += async (_, _) => await PrintSelectedAsync().ConfigureAwait(true);
        _btnWhatsapp.Click += async (_, _) => await ShareSelectedAsync("WhatsApp").ConfigureAwait(true);
        _btnSms.Click += async (_, _) => await ShareSelectedAsync("SMS").ConfigureAwait(true);
        // Parties load before the first reload, so ReloadAsync sees "(All parties)" selected and
        // sends no dealerId.
        Load += async (_, _) => { await LoadPartiesAsync().ConfigureAwait(true); await ReloadAsync().ConfigureAwait(true); };
        // No row is current yet, so all actions start disabled.
        UpdateActionEnablement();
    }

    /// <summary>
    /// Makes an icon-only button. Text is cleared, so the action name is carried by AccessibleName
    /// and the tooltip. If the image file is missing, the button stays blank and iconStore stays
    /// null, which makes the sizing step skip its image.
    /// </summary>
    private void ConfigureActionButton(Button button, string actionName, string fileName, ref Image? iconStore)
    {
        button.Text = string.Empty;
        button.Tag = "CompactActionButton";
        button.AccessibleName = actionName;
        _tips.SetToolTip(button, actionName);
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 1;
        button.Padding = new Padding(2);
        button.Margin = new Padding(2, 2, 2, 2);
        button.AutoSize = false;
        var icon = LoadIcon(fileName);
        if (icon is not null)
        {
            iconStore = icon;
            button.Image = icon;
            button.ImageAlign = System.Drawing.ContentAlignment.MiddleCenter;
        }
    }

    private void ApplyActionButtonSizing()
    {
        const int compactSize = 46;
        const int width = compactSize;
        const int height = compactSize;
        ApplyActionButtonSize(_btnPreview, width, height, _previewIcon);
        ApplyActionButtonSize(_btnPdf, width, height, _pdfIcon);
        ApplyActionButtonSize(_btnPrint, width, height, _printIcon);
        ApplyActionButtonSize(_btnSms, width, height, _smsIcon);
        ApplyActionButtonSize(_btnWhatsapp, width, height, _whatsappIcon);
    }

    /// <summary>
    /// Setting MinimumSize and MaximumSize to the same value stops the layout from stretching the
    /// button. The icon is redrawn as a square that leaves 5 pixels on each side. The replaced
    /// scaled bitmap is disposed, but never the stored source.
    /// </summary>
    private static void ApplyActionButtonSize(Button button, int width, int height, Image? source)
    {
        button.Width = width;
        button.Height = height;
        button.MinimumSize = new System.Drawing.Size(width, height);
        button.MaximumSize = new System.Drawing.Size(width, height);
        if (source is null) return;

        // For the 46x46 buttons the edge is min(46,46) - 10 = 36. A 20-pixel button would give 10,
        // which is raised to the floor of 16.
        var squareEdge = Math.Max(16, Math.Min(width, height) - 10);
        var resized = new Bitmap(squareEdge, squareEdge);
        using (var graphics = Graphics.FromImage(resized))
        {
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            graphics.Clear(System.Drawing.Color.Transparent);
            graphics.DrawImage(source, new System.Drawing.Rectangle(0, 0, squareEdge, squareEdge));
            var previousImage = button.Image;
            button.Image = resized;
            // Only a Bitmap that is not the source icon is disposed, so the stored original stays
            // usable for the next resize.
            if (previousImage is not null && !ReferenceEquals(previousImage, source) && previousImage is Bitmap previousBitmap)
                previousBitmap.Dispose();
        }
    }

    /// <summary>
    /// Reads from an Images folder beside the executable and returns null when the file is absent.
    /// The copy into a new Bitmap lets the using dispose the FromFile image, which releases the
    /// file lock Image.FromFile holds.
    /// </summary>
    private static Image? LoadIcon(string fileName)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Images", fileName);
        if (!File.Exists(path)) return null;
        using var source = Image.FromFile(path);
        return new Bitmap(source);
    }

    /// <summary>
    /// All five actions depend on a single condition: the current row carries a positive InvoiceId.
    /// </summary>
    private void UpdateActionEnablement()
    {
        var invoiceId = SelectedInvoiceId();
        var hasInvoice = invoiceId > 0;
        _btnPreview.Enabled = hasInvoice;
        _btnPdf.Enabled = hasInvoice;
        _btnPrint.Enabled = hasInvoice;
        _btnSms.Enabled = hasInvoice;
        _btnWhatsapp.Enabled = hasInvoice;
    }

    /// <summary>
    /// Requests dealers 500 per page until a page fails, lacks an items array, or returns fewer
    /// than 500 rows. It then rebuilds the combo sorted case-insensitively by display text, with
    /// "(All parties)" first.
    /// </summary>
    private async Task LoadPartiesAsync()
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        var dealersQ = new System.Collections.Generic.Dictionary<string, string>
        {
            ["pageSize"] = "500",
            ["page"] = "1"
        };
        var list = new System.Collections.Generic.List<PartyPick>();
        for (var page = 1; ; page++)
        {
            dealersQ["page"] = page.ToString();
            var r = await _api.GetAsync("/masters/dealers", default, dealersQ).ConfigureAwait(true);
            if (r.Success
                && r.Data is { } data
                && data.TryGetProperty("items", out var items)
                && items.ValueKind == JsonValueKind.Array)
            {
                foreach (var o in items.EnumerateArray())
                {
                    // A dealer is kept when IsActive is true or a nonzero number, and also when
                    // the property is absent. false, 0, strings and null skip it.
                    if (o.TryGetProperty("IsActive", out var act)
                        && act.ValueKind != JsonValueKind.True
                        && !(act.ValueKind == JsonValueKind.Number && act.GetInt32() != 0))
                        continue;

                    var dealerId = o.TryGetProperty("DealerId", out var idEl) ? idEl.GetInt32() : 0;
                    var name = o.TryGetProperty("DealerName", out var nEl) ? nEl.GetString() ?? "" : "";
                    var code = o.TryGetProperty("DealerCode", out var cEl) ? cEl.GetString() ?? "" : "";
                    // Rows without a positive DealerId are dropped, since Id 0 is reserved for
                    // "(All parties)".
                    if (dealerId <= 0) continue;

                    list.Add(new PartyPick
                    {
                        Id = dealerId,
                        Name = string.IsNullOrWhiteSpace(code) ? name : $"{code} — {name}"
                    });
                }
                // A full page of 500 may mean more rows remain, so the loop fetches the next page.
                // With exactly 500 dealers, one more request returns an empty page and the loop
                // ends.
                if (items.GetArrayLength() >= 500) continue;
            }
            break;
        }
        _cmbParty.Items.Clear();
        _cmbParty.Items.Add(new PartyPick { Id = 0, Name = "(All parties)" });

        foreach (var p in list.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
            _cmbParty.Items.Add(p);

        _cmbParty.SelectedIndex = 0;
        // Widens the drop-down list to at least 360 pixels so "code — name" entries fit beyond the
        // 260-pixel box.
        _cmbParty.DropDownWidth = Math.Max(_cmbParty.Width, 360);
    }

    private async Task ReloadAsync()
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        // Settings are refreshed on every reload, so paper size, GST flags and button visibility
        // follow server changes without reopening the form.
        await LoadBillListSettingsAsync().ConfigureAwait(true);
        var query = new System.Collections.Generic.Dictionary<string, string>
        {
            ["from"] = DatePickerHelper.ToApiDate(_from),
            ["to"] = DatePickerHelper.ToApiDate(_to),
            ["page"] = _page.ToString(),
            ["pageSize"] = _pager.PageSize.ToString()
        };
        if (_cmbParty.SelectedItem is PartyPick p && p.Id > 0)
            query["dealerId"] = p.Id.ToString();

        var r = await _api.GetAsync("/sales/payment-ins/settled-invoices", default, query).ConfigureAwait(true);
        // On failure the server message is shown and the grid and pager keep their previous
        // contents.
        if (!r.Success || r.Data is not { } data)
        {
            MessageBox.Show(this, r.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // If items is missing, the old DataSource stays bound, but headers, hiding and ordering
        // still run on it.
        if (data.TryGetProperty("items", out var items))
            _grid.DataSource = JsonGridHelper.JsonArrayToDataTable(items);
        DataGridViewPresentationHelper.ApplyFriendlyHeaders(_grid);
        // The ID columns are hidden but stay in the bound DataTable, which is where
        // SelectedInvoiceId and SelectedPaymentInId read them from.
        HideColumns(_grid,
            "AllocationId", "PaymentInId", "InvoiceId", "DealerId", "BusinessId",
            "AmountAllocated", "AmountPaidTowardsBalance",
            "PaymentNumber", "InvoiceNumber", "InvoiceDate", "DealerCode", "DealerName", "BalanceAmount");
        ReorderVisibleColumns(_grid, "PaymentDate", "PartyName", "InvoiceAmount", "AmountReceived");

        // The server's page figures are taken as authoritative. Missing values fall back to page 1
        // of 1 with a count of 0.
        var page = data.TryGetProperty("page", out var pg) ? pg.GetInt32() : 1;
        var totalPages = data.TryGetProperty("totalPages", out var tp) ? tp.GetInt32() : 1;
        var totalCount = data.TryGetProperty("totalCount", out var tc) ? tc.GetInt32() : 0;
        _page = page;
        _pager.SetPageInfo(page, totalPages, totalCount);
        // After rebinding, the lines grid is reloaded for whichever row is now current, or cleared
        // if there is none.
        await LoadSelectedLinesAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Gives the named columns display positions 0, 1, 2… in the given order. Absent names use up
    /// no position: for ["PaymentDate","X","PartyName"] with X missing, PartyName gets 1.
    /// </summary>
    private static void ReorderVisibleColumns(DataGridView grid, params string[] order)
    {
        var displayIndex = 0;
        foreach (var name in order)
        {
            if (!grid.Columns.Contains(name))
                continue;
            grid.Columns[name]!.DisplayIndex = displayIndex++;
        }
    }

    /// <summary>
    /// Fails silently and keeps the previous values when /settings fails or lacks a settings
    /// object. A boolean key that is missing or unreadable keeps its current value. The three
    /// button visibilities are reapplied on every successful call.
    /// </summary>
    private async Task LoadBillListSettingsAsync()
    {
        var r = await _api.GetAsync("/settings").ConfigureAwait(true);
        if (!r.Success || r.Data is not { } data || !data.TryGetProperty("settings", out var s) || s.ValueKind != JsonValueKind.Object)
            return;

        if (s.TryGetProperty("EnableGst", out var g1)) _enableGstSetting = JsonBool(g1, _enableGstSetting);
        if (s.TryGetProperty("EnableIgst", out var g2)) _enableIgstSetting = JsonBool(g2, _enableIgstSetting);
        _invoiceTitle = s.TryGetProperty("InvoiceTitle", out var it) ? it.GetString() ?? "" : "";
        if (s.TryGetProperty("BillingPaperSize", out var ps) && ps.ValueKind == JsonValueKind.String)
        {
            var pv = (ps.GetString() ?? "").Trim();
            if (pv.Equals("A4", StringComparison.OrdinalIgnoreCase) || pv.Equals("A5", StringComparison.OrdinalIgnoreCase) || InvoicePrintHelper.IsThermalPaper(pv))
                _billPaperSize = pv;
        }

        if (s.TryGetProperty("BillingShowSmsButton", out var sms)) _showSms = JsonBool(sms, _showSms);
        if (s.TryGetProperty("BillingShowWhatsappButton", out var wa)) _showWhatsapp = JsonBool(wa, _showWhatsapp);
        if (s.TryGetProperty("BillingShowPrintPreviewIcon", out var prev)) _showPreview = JsonBool(prev, _showPreview);
        _btnSms.Visible = _showSms;
        _btnWhatsapp.Visible = _showWhatsapp;
        _btnPreview.Visible = _showPreview;
    }

    /// <summary>
    /// Returns 0 when no row is current, the row is not bound to a DataRowView, or InvoiceId does
    /// not parse as an int. Callers treat 0 as "nothing selected".
    /// </summary>
    private int SelectedInvoiceId()
    {
        if (_grid.CurrentRow?.DataBoundItem is not DataRowView drv) return 0;
        return int.TryParse(drv.Row["InvoiceId"]?.ToString(), out var id) ? id : 0;
    }

    private int SelectedPaymentInId()
    {
        if (_grid.CurrentRow?.DataBoundItem is not DataRowView drv) return 0;
        return int.TryParse(drv.Row["PaymentInId"]?.ToString(), out var id) ? id : 0;
    }

    /// <summary>
    /// Returns null when no invoice is selected. Otherwise it returns the query for the invoice
    /// request, holding paymentInId when the selected allocation row has a positive one and empty
    /// otherwise.
    /// </summary>
    private Dictionary<string, string>? InvoiceQuery()
    {
        if (SelectedInvoiceId() <= 0) return null;
        var q = new Dictionary<string, string>();
        var paymentInId = SelectedPaymentInId();
        if (paymentInId > 0)
            q["paymentInId"] = paymentInId.ToString();
        return q;
    }

    /// <summary>
    /// Fetches the full <c>{ invoice, lines }</c> payload for the selected bill.
    /// Returns null when nothing is selected or the fetch fails.
    /// </summary>
    private async Task<JsonElement?> FetchInvoicePayloadAsync()
    {
        var invoiceId = SelectedInvoiceId();
        if (invoiceId <= 0) return null;
        _api.SetBearerToken(SessionContext.BearerToken);
        var r = await _api.GetAsync("/sales/invoices/" + invoiceId, default, InvoiceQuery()).ConfigureAwait(true);
        if (!r.Success || r.Data is not { } payload)
        {
            // The warning is shown here, so callers that receive null simply return without a
            // message of their own.
            MessageBox.Show(this, r.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return null;
        }

        return payload;
    }

    /// <summary>
    /// Fills the lines grid from the same invoice endpoint the Preview/PDF/SMS/WhatsApp
    /// actions below fetch.
    /// </summary>
    private async Task LoadSelectedLinesAsync()
    {
        var invoiceId = SelectedInvoiceId();
        if (invoiceId <= 0)
        {
            _lines.DataSource = null;
            UpdateActionEnablement();
            return;
        }

        _api.SetBearerToken(SessionContext.BearerToken);
        var r = await _api.GetAsync("/sales/invoices/" + invoiceId, default, InvoiceQuery()).ConfigureAwait(true);
        // The selection may change while the request is awaited. If row A's response arrives after
        // the user moved to row B, it is discarded so it cannot overwrite B's lines.
        if (SelectedInvoiceId() != invoiceId) return;
        if (!r.Success || r.Data is not { } payload || !payload.TryGetProperty("lines", out var lines))
        {
            _lines.DataSource = null;
            UpdateActionEnablement();
            return;
        }

        _lines.DataSource = JsonGridHelper.JsonArrayToDataTable(InvoiceComboDisplayHelper.Collapse(lines));
        DataGridViewPresentationHelper.ApplyFriendlyHeaders(_lines);
        // Matching ignores case, and the hidden columns remain in the table behind the lines grid.
        HideColumns(_lines, "InvoiceLineId", "InvoiceId", "BusinessId", "CustomerId", "DealerId", "LineNo",
            "FinishedProductId", "ProductId", "ComboPackId", "ComboBaseQty", "ComboName",
            "SgstAmount", "CgstAmount", "IgstAmount", "SharedSgstPercent", "SharedCgstPercent", "SharedIgstPercent");
        UpdateActionEnablement();
    }

    private async Task PreviewSelectedAsync()
    {
        if (await FetchInvoicePayloadAsync().ConfigureAwait(true) is not { } payload) return;
        // Read after the await, and used only in the preview window title.
        var invoiceId = SelectedInvoiceId();
        var sig = await LoadListInvoiceSignatureAsync().ConfigureAwait(true);
        var logo = await LoadListInvoiceLogoAsync().ConfigureAwait(true);
        var shipTo = InvoicePrintHelper.IsInvoiceShowShipToEnabled(SessionContext.Bootstrap);
        await InvoiceTemplatePrintHelper.ShowPreviewAsync(this, _api, "Invoice Preview #" + invoiceId,
            payload, SessionContext.Bootstrap?.Business, _billPaperSize,
            _enableGstSetting, _enableIgstSetting, _invoiceTitle, sig, logo, shipTo).ConfigureAwait(true);
    }

    /// <summary>
    /// Makes the same preview call as PreviewSelectedAsync, including a fresh fetch of signature
    /// and logo. Only the window title differs.
    /// </summary>
    private async Task PrintSelectedAsync()
    {
        if (await FetchInvoicePayloadAsync().ConfigureAwait(true) is not { } payload) return;
        var invoiceId = SelectedInvoiceId();
        var sig = await LoadListInvoiceSignatureAsync().ConfigureAwait(true);
        var logo = await LoadListInvoiceLogoAsync().ConfigureAwait(true);
        var shipTo = InvoicePrintHelper.IsInvoiceShowShipToEnabled(SessionContext.Bootstrap);
        await InvoiceTemplatePrintHelper.ShowPreviewAsync(this, _api, "Invoice #" + invoiceId,
            payload, SessionContext.Bootstrap?.Business, _billPaperSize,
            _enableGstSetting, _enableIgstSetting, _invoiceTitle, sig, logo, shipTo).ConfigureAwait(true);
    }

    /// <summary>
    /// Returns signature bytes only when the bootstrap business has PrintSignatureOnInvoice set to
    /// true, a nonzero number, or the string "true", and a non-blank InvoiceSignatureImagePath. The
    /// string "1" counts as false here, unlike in BoolStr. The path is only checked for content;
    /// the bytes come from /media/invoice-signature.
    /// </summary>
    private async Task<byte[]?> LoadListInvoiceSignatureAsync()
    {
        if (SessionContext.Bootstrap?.Business is not { } biz) return null;
        if (!biz.TryGetPropertyInsensitive("PrintSignatureOnInvoice", out var psEl)) return null;
        var printSig = psEl.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.Number => psEl.GetInt32() != 0,
            JsonValueKind.String => (psEl.GetString() ?? "").Trim().Equals("true", StringComparison.OrdinalIgnoreCase),
            _ => false,
        };
        if (!printSig) return null;
        if (!biz.TryGetPropertyInsensitive("InvoiceSignatureImagePath", out var pathEl)) return null;
        var path = pathEl.ValueKind == JsonValueKind.String
            ? (pathEl.GetString() ?? "").Trim()
            : pathEl.ToString().Trim();
        if (path.Length == 0) return null;
        _api.SetBearerToken(SessionContext.BearerToken);
        return await _api.GetBinaryAsync("/media/invoice-signature").ConfigureAwait(false);
    }

    /// <summary>The company logo bytes for invoices, loaded through the shared helper.</summary>
    private async Task<byte[]?> LoadListInvoiceLogoAsync()
        => await InvoicePrintHelper.LoadInvoiceLogoBytesAsync(_api, SessionContext.Bootstrap?.Business).ConfigureAwait(true);

    /// <summary>
    /// Fetches the payload first, then suggests a file name from the invoice's InvoiceNumber
    /// string, or "invoice" when there is none.
    /// </summary>
    private async Task DownloadPdfSelectedAsync()
    {
        if (await FetchInvoicePayloadAsync().ConfigureAwait(true) is not { } payload) return;

        var name = "invoice";
        if (payload.TryGetProperty("invoice", out var inv)
            && inv.ValueKind == JsonValueKind.Object
            && inv.TryGetProperty("InvoiceNumber", out var num)
            && num.ValueKind == JsonValueKind.String)
        {
            name = num.GetString() ?? name;
        }

        // Characters not allowed in file names become underscores, so "INV/007" is suggested as
        // "INV_007.pdf".
        foreach (var ch in Path.GetInvalidFileNameChars())
            name = name.Replace(ch, '_');

        using var sfd = new SaveFileDialog
        {
            Filter = "PDF|*.pdf",
            FileName = name + ".pdf",
            Title = "Save invoice PDF"
        };
        // Cancelling stops before the signature and logo requests. The payload has already been
        // fetched by then.
        if (sfd.ShowDialog(this) != DialogResult.OK) return;

        // Same signature, logo and Ship To inputs as the Preview/Print buttons.
        var sig = await LoadListInvoiceSignatureAsync().ConfigureAwait(true);
        var logo = await LoadListInvoiceLogoAsync().ConfigureAwait(true);
        var shipTo = InvoicePrintHelper.IsInvoiceShowShipToEnabled(SessionContext.Bootstrap);
        await InvoiceTemplatePrintHelper.ExportPdfAsync(this, _api, payload,
            SessionContext.Bootstrap?.Business, _billPaperSize, "",
            _enableGstSetting, _enableIgstSetting, _invoiceTitle, sig, logo, shipTo, sfd.FileName).ConfigureAwait(true);
    }

    /// <summary>
    /// WhatsApp opens a share dialog with the formatted text and any mobile number found. Every
    /// other channel value, which here is "SMS", copies the text to the clipboard and confirms with
    /// a message naming the channel.
    /// </summary>
    private async Task ShareSelectedAsync(string channel)
    {
        if (await FetchInvoicePayloadAsync().ConfigureAwait(true) is not { } payload) return;

        var invoiceId = SelectedInvoiceId();
        var text = JsonDisplayHelper.FormatInvoiceDocument(payload);
        if (string.Equals(channel, "WhatsApp", StringComparison.OrdinalIgnoreCase))
        {
            var mobile = TryExtractMobileFromInvoicePayload(payload);
            using var dlg = new WhatsappShareForm(text, mobile);
            dlg.ShowDialog(this);
            return;
        }

        Clipboard.SetText(text);
        MessageBox.Show(this, $"{channel} content copied to clipboard for invoice #{invoiceId}.",
            Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Tries the keys in the order listed, and the first non-blank string wins even if it holds too
    /// few digits, since later keys are not tried. Only digits are kept, and a result shorter than
    /// 10 digits gives null. Example: "(555) 010-2233" becomes "5550102233".
    /// </summary>
    private static string? TryExtractMobileFromInvoicePayload(JsonElement data)
    {
        if (!data.TryGetProperty("invoice", out var inv) || inv.ValueKind != JsonValueKind.Object)
            return null;
        var raw =
            TryGetString(inv, "Mobile")
            ?? TryGetString(inv, "CustomerMobile")
            ?? TryGetString(inv, "DealerMobile")
            ?? TryGetString(inv, "Whatsapp")
            ?? TryGetString(inv, "WhatsappNo")
            ?? TryGetString(inv, "WhatsApp")
            ?? TryGetString(inv, "WhatsAppNo")
            ?? TryGetString(inv, "WhatsAppNumber");
        if (string.IsNullOrWhiteSpace(raw))
            return null;
        var digits = new string(raw.Where(char.IsDigit).ToArray());
        return digits.Length >= 10 ? digits : null;
    }

    /// <summary>
    /// Hides only the columns that exist, matching names without regard to case. Names with no
    /// matching column are ignored.
    /// </summary>
    private static void HideColumns(DataGridView grid, params string[] names)
    {
        foreach (DataGridViewColumn col in grid.Columns)
        {
            if (names.Any(n => string.Equals(n, col.Name, StringComparison.OrdinalIgnoreCase)))
                col.Visible = false;
        }
    }

    /// <summary>Reads a JsonElement bool tolerant of json-true / 0/1 / "true"/"yes"/"on".</summary>
    internal static bool JsonBool(JsonElement el, bool fallback) => el.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Number => el.TryGetInt32(out var i) ? i != 0 : fallback,
        JsonValueKind.String => BoolStr(el.GetString(), fallback),
        _ => fallback,
    };

    /// <summary>
    /// Trims first, then accepts true/yes/on and false/no/off in any case, then any integer, where
    /// nonzero means true. Empty input, or something like "maybe", returns fb. Example: " 2 " gives
    /// true.
    /// </summary>
    internal static bool BoolStr(string? v, bool fb)
    {
        var s = (v ?? "").Trim();
        if (s.Length == 0) return fb;
        if (s.Equals("true", StringComparison.OrdinalIgnoreCase) || s.Equals("yes", StringComparison.OrdinalIgnoreCase) || s.Equals("on", StringComparison.OrdinalIgnoreCase)) return true;
        if (s.Equals("false", StringComparison.OrdinalIgnoreCase) || s.Equals("no", StringComparison.OrdinalIgnoreCase) || s.Equals("off", StringComparison.OrdinalIgnoreCase)) return false;
        return int.TryParse(s, out var n) ? n != 0 : fb;
    }

    /// <summary>Returns the named JSON string property trimmed, or null when absent, non-string or empty.</summary>
    internal static string? TryGetString(JsonElement obj, string name)
    {
        // A value of only whitespace trims to empty and returns null, which lets the ?? chain in
        // TryExtractMobileFromInvoicePayload move on to the next key.
        if (!obj.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.String) return null;
        var s = (el.GetString() ?? "").Trim();
        return s.Length == 0 ? null : s;
    }
}
