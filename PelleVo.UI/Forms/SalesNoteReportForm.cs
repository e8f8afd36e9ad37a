/*
 * Lists sales credit notes or debit notes, chosen by the constructor flag, for a date range and an
 * optional dealer or customer, and shows the lines of the selected note below the list. On Load
 * the party dropdown is filled from the dealer and customer masters, then ReloadAsync refreshes
 * billing settings, fetches one page of notes and binds the upper grid. Every selection change
 * fetches the full note by id and binds its lines. View, Print and PDF fetch that same note again
 * and hand it to the invoice template helpers, with the paper size and GST flags from the last
 * settings load.
 */
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;
using System.Data;
using System.Globalization;
using System.Text.Json;
using System.Windows.Forms;

namespace PelleVo.UI.Forms;

/// <summary>Credit note / debit note listing with preview, print and PDF export.</summary>
public sealed class SalesNoteReportForm : Form
{
    /// <summary>
    /// Item type for the party dropdown; with no DisplayMember set, the ComboBox shows ToString, so
    /// Label is the visible text and Key is what gets sent.
    /// </summary>
    private sealed class PartyPick
    {
        /// <summary>
        /// "ALL" means no party filter; otherwise the key has the form "D:12" for a dealer or "C:7"
        /// for a customer, as built in LoadPartiesAsync.
        /// </summary>
        public string Key { get; init; } = "ALL";

        public string Label { get; init; } = "";

        public override string ToString()
        {
            return Label;
        }
    }

    private readonly DorreViaApiClient _api;
    private readonly bool _isCreditNote;
    private readonly PasteableDateField _from;
    private readonly PasteableDateField _to;
    private readonly ComboBox _cmbParty;
    private readonly DataGridView _grid;
    private readonly DataGridView _lines;
    private readonly GridPaginationBar _pager;
    private readonly ToolTip _tips;
    private readonly Button _btnPreview;
    private readonly Button _btnPdf;
    private readonly Button _btnPrint;
    /// <summary>
    /// Original, unscaled icons are kept so each resize redraws from the source rather than from an
    /// already scaled copy.
    /// </summary>
    private Image? _previewIcon;
    private Image? _printIcon;
    private Image? _pdfIcon;
    /// <summary>
    /// One-based page number sent to the list route; reset to 1 whenever the filters or the page
    /// size change.
    /// </summary>
    private int _page = 1;
    /// <summary>
    /// Defaults used until LoadSettingsAsync reads values from /settings; a missing or unreadable
    /// setting keeps the current value.
    /// </summary>
    private bool _showPreview = true;
    private bool _enableGstSetting = true;
    private bool _enableIgstSetting;
    private string _billPaperSize = "A5";
    private string _noteTitle = "Credit Note";

    public SalesNoteReportForm(DorreViaApiClient api, bool isCreditNote)
    {
        // Fixed-size caption label so the filter row lines up regardless of text length.
        static Label Lab(string t)
        {
            return new Label
            {
                Text = t,
                AutoSize = false,
                Width = 72,
                Height = 38,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                Margin = new Padding(0, 0, 6, 0),
            };
        }

        _api = api;
        _isCreditNote = isCreditNote;
        _noteTitle = isCreditNote ? "Credit Note" : "Debit Note";
        // Defaults to the first day of the current month: on the 17th, AddDays(1 - 17) moves back
        // 16 days to the 1st.
        _from = DatePickerHelper.CreateDatePicker(IstTimeHelper.Today.AddDays(1 - IstTimeHelper.Today.Day));
        _to = DatePickerHelper.CreateDatePicker(IstTimeHelper.Today);
        _cmbParty = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 280 };
        _grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
        _lines = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
        _pager = new GridPaginationBar { Dock = DockStyle.Fill };
        _tips = new ToolTip { ShowAlways = true };
        _btnPreview = new Button { Width = 42, Height = 34 };
        _btnPdf = new Button { Width = 42, Height = 34 };
        _btnPrint = new Button { Width = 42, Height = 34 };

        Text = isCreditNote ? "Credit Note Report" : "Debit Note Report";
        Tag = "ReadOnlyDataOnly";
        Width = 1200;
        Height = 700;

        PrepareFilterDatePicker(_from);
        PrepareFilterDatePicker(_to);

        var layoutOuter = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 1,
            Padding = new Padding(8),
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
        };
        layoutOuter.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        layoutOuter.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        var headerFlow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            WrapContents = false,
            AutoScroll = false,
            Padding = new Padding(0),
            Margin = new Padding(0),
        };
        headerFlow.Controls.Add(Lab("From"));
        headerFlow.Controls.Add(_from);
        headerFlow.Controls.Add(Lab("To"));
        headerFlow.Controls.Add(_to);
        headerFlow.Controls.Add(Lab("Party"));
        headerFlow.Controls.Add(_cmbParty);
        var btnLoad = new Button { Text = "Load", AutoSize = true, Tag = "Primary", Margin = new Padding(10, 0, 0, 0) };
        headerFlow.Controls.Add(btnLoad);
        // The three action buttons show only an icon; their names go to the tooltip and accessible
        // name instead.
        ConfigureActionButton(_btnPreview, "View", "viewicon.png", ref _previewIcon);
        ConfigureActionButton(_btnPdf, "Download PDF", "pdficon.png", ref _pdfIcon);
        _tips.SetToolTip(_btnPdf, "Download PDF");
        ConfigureActionButton(_btnPrint, "Print", "printericon.png", ref _printIcon);
        _btnPreview.Margin = new Padding(14, 0, 0, 0);
        headerFlow.Controls.Add(_btnPreview);
        headerFlow.Controls.Add(_btnPdf);
        headerFlow.Controls.Add(_btnPrint);

        layoutOuter.Controls.Add(headerFlow, 0, 0);

        var split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Horizontal,
            SplitterDistance = 340,
        };
        split.Panel1.Controls.Add(_grid);
        split.Panel2.Controls.Add(_lines);

        var host = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 3,
            ColumnCount = 1,
            Padding = new Padding(6),
        };
        host.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        host.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        host.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));

        host.Controls.Add(layoutOuter, 0, 0);
        host.Controls.Add(split, 0, 1);
        host.Controls.Add(_pager, 0, 2);

        Controls.Add(host);
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        GridScreenWidthHelper.ApplyMinimumFromControlRow(this, layoutOuter, host.Padding);
        GridScreenWidthHelper.ApplyMinimumFromControlRow(this, _pager, host.Padding);
        ApplyActionButtonSizing();
        // Re-run on every resize; each run builds fresh scaled bitmaps from the stored originals.
        SizeChanged += (_, _) => ApplyActionButtonSizing();

        // Placeholder entry is selected before parties load, so the first reload is unfiltered;
        // real parties are appended after it.
        _cmbParty.Items.Add(new PartyPick { Key = "ALL", Label = "(All parties)" });
        _cmbParty.SelectedIndex = 0;
        EnsureFiltersEditable();
        // Fires on user selection and when the grid is rebound; each time the detail grid is
        // refreshed for the current row.
        _grid.SelectionChanged += async (_, _) => await LoadSelectedLinesAsync().ConfigureAwait(true);
        // Header double-clicks give RowIndex -1 and are ignored.
        _grid.CellDoubleClick += async (_, e) => { if (e.RowIndex >= 0) await PreviewSelectedAsync().ConfigureAwait(true); };
        _pager.PageRequested += async (_, p) =>
        {
            _page = p;
            await ReloadAsync().ConfigureAwait(true);
        };
        // Page size change goes back to page 1, since the old page number may be past the new last
        // page.
        _pager.PageSizeChanged += async (_, _) =>
        {
            _page = 1;
            await ReloadAsync().ConfigureAwait(true);
        };
        btnLoad.Click += async (_, _) => { _page = 1; await ReloadAsync().ConfigureAwait(true); };
        _btnPreview.Click += async (_, _) => await PreviewSelectedAsync().ConfigureAwait(true);
        _btnPdf.Click += async (_, _) => await DownloadPdfSelectedAsync().ConfigureAwait(true);
        _btnPrint.Click += async (_, _) => await PrintSelectedAsync().ConfigureAwait(true);

        // Parties load before the first list load; ReloadAsync reads the dropdown, which still
        // holds the "ALL" placeholder at that point.
        Load += async (_, _) =>
        {
            EnsureFiltersEditable();
            await LoadPartiesAsync().ConfigureAwait(true);
            await ReloadAsync().ConfigureAwait(true);
        };
        Shown += (_, _) => EnsureFiltersEditable();
        // No row is bound yet, so this starts with all three action buttons disabled.
        UpdateActionEnablement();
    }

    /// <summary>
    /// Called at construction, on Load and on Shown so the date pickers and party dropdown are
    /// enabled at each of those stages.
    /// </summary>
    private void EnsureFiltersEditable()
    {
        _from.Enabled = true;
        _to.Enabled = true;
        _cmbParty.Enabled = true;
    }

    private static void PrepareFilterDatePicker(PasteableDateField dtp)
    {
        dtp.Dock = DockStyle.None;
        dtp.Width = 142;
        dtp.Height = 30;
        dtp.Margin = new Padding(0, 4, 12, 4);
    }

    /// <summary>
    /// The flag picks both the API route and the column names, so list, detail fetch, id lookup and
    /// PDF naming all follow the same note type.
    /// </summary>
    private string ListRoute => _isCreditNote ? "/sales/credit-notes" : "/sales/debit-notes";

    private string IdColumn => _isCreditNote ? "CreditNoteId" : "DebitNoteId";

    private string NumberColumn => _isCreditNote ? "CreditNoteNumber" : "DebitNoteNumber";

    /// <summary>
    /// If the icon file is missing, iconStore stays null and the button has neither text nor image;
    /// later sizing then leaves it unchanged.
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
        button.Margin = new Padding(2);
        button.AutoSize = false;
        var icon = LoadIcon(fileName);
        if (icon != null)
        {
            iconStore = icon;
            button.Image = icon;
            button.ImageAlign = System.Drawing.ContentAlignment.MiddleCenter;
        }
    }

    private void ApplyActionButtonSizing()
    {
        ApplyActionButtonSize(_btnPreview, 46, 46, _previewIcon);
        ApplyActionButtonSize(_btnPdf, 46, 46, _pdfIcon);
        ApplyActionButtonSize(_btnPrint, 46, 46, _printIcon);
    }

    /// <summary>
    /// Setting MinimumSize and MaximumSize to the same values pins the button at that size. The
    /// icon side is max(16, min(width, height) - 10): 46 by 46 gives 36, and 20 by 20 would give
    /// 16.
    /// </summary>
    private static void ApplyActionButtonSize(Button button, int width, int height, Image? source)
    {
        button.Width = width;
        button.Height = height;
        button.MinimumSize = new System.Drawing.Size(width, height);
        button.MaximumSize = new System.Drawing.Size(width, height);
        if (source == null)
            return;
        var iconSize = Math.Max(16, Math.Min(width, height) - 10);
        var normalized = new Bitmap(iconSize, iconSize);
        using (var graphics = Graphics.FromImage(normalized))
        {
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            graphics.Clear(System.Drawing.Color.Transparent);
            graphics.DrawImage(source, new System.Drawing.Rectangle(0, 0, iconSize, iconSize));
        }

        // The first time through, the button's image is the stored source itself, so it is not
        // disposed and can be redrawn later; earlier scaled copies are disposed.
        var old = button.Image;
        button.Image = normalized;
        if (old is Bitmap oldBitmap && !ReferenceEquals(oldBitmap, source))
            oldBitmap.Dispose();
    }

    /// <summary>
    /// Returns null when the file is absent. The loaded image is copied into a new Bitmap and then
    /// disposed, since Image.FromFile keeps the file locked while the image lives.
    /// </summary>
    private static Image? LoadIcon(string fileName)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Images", fileName);
        if (!File.Exists(path))
            return null;
        using var img = Image.FromFile(path);
        return new Bitmap(img);
    }

    private void UpdateActionEnablement()
    {
        var hasSelection = SelectedNoteId() > 0;
        _btnPreview.Enabled = hasSelection;
        _btnPdf.Enabled = hasSelection;
        _btnPrint.Enabled = hasSelection;
    }

    /// <summary>
    /// Returns 0 when there is no current row, the row is not bound to a DataTable row, or the id
    /// cell does not parse as an int; callers treat any value of 0 or less as no selection.
    /// </summary>
    private int SelectedNoteId()
    {
        if (_grid.CurrentRow?.DataBoundItem is not DataRowView drv)
            return 0;
        return int.TryParse(drv.Row[IdColumn]?.ToString(), out var id) ? id : 0;
    }

    /// <summary>
    /// Appends to the dropdown after the placeholder; run once from Load. Labels read "[Dealer]
    /// DL01 — North Depot", or "[Customer] North Depot" when the code is blank.
    /// </summary>
    private async Task LoadPartiesAsync()
    {
        JsonElement items;
        _api.SetBearerToken(SessionContext.BearerToken);
        // Dealers and customers are each read page by page, 500 at a time, until a page comes back
        // with fewer than 500 entries.
        var paramsMap = new Dictionary<string, string> { ["pageSize"] = "500", ["page"] = "1" };
        var definitions = new[]
        {
            ("/masters/dealers", "D", "DealerId", "DealerCode", "DealerName"),
            ("/masters/customers", "C", "CustomerId", "CustomerCode", "CustomerName"),
        };
        foreach ((string endpoint, string prefix, string idField, string codeField, string nameField) in definitions)
        {
            for (var page = 1; ; page++)
            {
                // The same dictionary serves both endpoints; each endpoint's loop starts again at
                // page 1.
                paramsMap["page"] = page.ToString(CultureInfo.InvariantCulture);
                ApiResponseDto resp = await _api.GetAsync(endpoint, default, paramsMap).ConfigureAwait(true);
                // A failed call or a response without "items" ends that party type. The other type
                // still loads, with no message shown.
                if (!resp.Success || resp.Data is not { } root || !root.TryGetProperty("items", out items))
                    break;
                foreach (var it in items.EnumerateArray())
                {
                    var id = ReadJsonInt(it, idField);
                    // Entries with a missing or unparsable id read as 0 and are skipped.
                    if (id <= 0) continue;
                    var code = it.TryGetProperty(codeField, out var cEl) ? cEl.GetString() ?? "" : "";
                    var name = it.TryGetProperty(nameField, out var nEl) ? nEl.GetString() ?? "" : "";
                    var label = (prefix == "D" ? "[Dealer] " : "[Customer] ") + (string.IsNullOrWhiteSpace(code) ? name : $"{code} — {name}");
                    _cmbParty.Items.Add(new PartyPick { Key = prefix + ":" + id, Label = label });
                }
                // A short page ends the loop. If the last page holds exactly 500, one more request
                // follows, returns 0 items and stops there.
                if (items.GetArrayLength() < 500) break;
            }
        }
    }

    /// <summary>
    /// Accepts a JSON integer or a numeric string, otherwise tries the raw text. For 12 or "12" it
    /// returns 12; for 12.5, true or a missing property it returns 0.
    /// </summary>
    private static int ReadJsonInt(JsonElement el, string prop)
    {
        if (!el.TryGetProperty(prop, out var v))
            return 0;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n))
            return n;
        if (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
            return n;
        return int.TryParse(v.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : 0;
    }

    private async Task ReloadAsync()
    {
        // Settings are reread before each list load, so paper size, GST flags and preview
        // visibility follow server changes without reopening the form.
        await LoadSettingsAsync().ConfigureAwait(true);
        _api.SetBearerToken(SessionContext.BearerToken);
        var paramsMap = new Dictionary<string, string>
        {
            ["from"] = DatePickerHelper.ToApiDate(_from),
            ["to"] = DatePickerHelper.ToApiDate(_to),
            ["page"] = _page.ToString(),
            ["pageSize"] = _pager.PageSize.ToString(),
        };
        // partyKey is sent only for a specific party; "ALL" sends no party filter.
        if (_cmbParty.SelectedItem is PartyPick pick && pick.Key != "ALL")
            paramsMap["partyKey"] = pick.Key;

        var resp = await _api.GetAsync(ListRoute, default, paramsMap).ConfigureAwait(true);
        // On failure the message is shown and the grid keeps its previous rows and pager state.
        if (!resp.Success || resp.Data is not { } r)
        {
            MessageBox.Show(this, resp.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Without an "items" array the old data source stays bound, but headers, hidden columns
        // and pager are still reapplied below.
        if (r.TryGetProperty("items", out var items))
            _grid.DataSource = JsonGridHelper.JsonArrayToDataTable(items);
        DataGridViewPresentationHelper.ApplyFriendlyHeaders(_grid);
        // The id column is hidden but stays in the DataTable, where SelectedNoteId still reads it.
        HideColumns(_grid, IdColumn, "BusinessId", "CustomerId", "DealerId", "CreatedByUserId", "OriginalInvoiceId");
        // Missing paging fields fall back to page 1 of 1 with a total of 0.
        _pager.SetPageInfo(
            r.TryGetProperty("page", out _) ? ReadJsonInt(r, "page") : 1,
            r.TryGetProperty("totalPages", out _) ? ReadJsonInt(r, "totalPages") : 1,
            r.TryGetProperty("totalCount", out _) ? ReadJsonInt(r, "totalCount") : 0);
        // Loads the lines for whatever row is current after rebinding, and updates button
        // enablement.
        await LoadSelectedLinesAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Any failed request or missing "settings" object leaves every field as it was.
    /// </summary>
    private async Task LoadSettingsAsync()
    {
        var resp = await _api.GetAsync("/settings", default, null).ConfigureAwait(true);
        if (!resp.Success || resp.Data is not { } root || !root.TryGetProperty("settings", out var settings) || settings.ValueKind != JsonValueKind.Object)
            return;

        if (settings.TryGetProperty("EnableGst", out var gstEl))
            _enableGstSetting = ReadBool(gstEl, _enableGstSetting);
        if (settings.TryGetProperty("EnableIgst", out var igstEl))
            _enableIgstSetting = ReadBool(igstEl, _enableIgstSetting);
        // Only A4, A5 or a size InvoicePrintHelper treats as thermal is taken, trimmed but with
        // its casing as sent; any other value keeps the previous size.
        if (settings.TryGetProperty("BillingPaperSize", out var ps) && ps.ValueKind == JsonValueKind.String)
        {
            var size = (ps.GetString() ?? "").Trim();
            if (size.Equals("A4", StringComparison.OrdinalIgnoreCase)
                || size.Equals("A5", StringComparison.OrdinalIgnoreCase)
                || InvoicePrintHelper.IsThermalPaper(size))
                _billPaperSize = size;
        }
        if (settings.TryGetProperty("BillingShowPrintPreviewIcon", out var prevEl))
            _showPreview = ReadBool(prevEl, _showPreview);
        // Applied on every successful settings read, even when the key is absent, using the
        // current value.
        _btnPreview.Visible = _showPreview;
    }

    /// <summary>
    /// Examples: true or 1 gives true; "Off", "no" or "0" gives false; "", "maybe", null or 1.5
    /// gives the fallback.
    /// </summary>
    private static bool ReadBool(JsonElement el, bool fallback)
    {
        if (el.ValueKind == JsonValueKind.True) return true;
        if (el.ValueKind == JsonValueKind.False) return false;
        if (el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var n)) return n != 0;
        if (el.ValueKind == JsonValueKind.String)
        {
            var s = (el.GetString() ?? "").Trim();
            if (s.Length == 0) return fallback;
            if (s.Equals("true", StringComparison.OrdinalIgnoreCase) || s.Equals("yes", StringComparison.OrdinalIgnoreCase) || s.Equals("on", StringComparison.OrdinalIgnoreCase)) return true;
            if (s.Equals("false", StringComparison.OrdinalIgnoreCase) || s.Equals("no", StringComparison.OrdinalIgnoreCase) || s.Equals("off", StringComparison.OrdinalIgnoreCase)) return false;
            if (int.TryParse(s, out n)) return n != 0;
        }
        return fallback;
    }

    /// <summary>
    /// Fetches the full note at the list route plus the id. Returns null silently when nothing is
    /// selected, and with a warning box when the request fails.
    /// </summary>
    private async Task<JsonElement?> FetchPayloadAsync()
    {
        var id = SelectedNoteId();
        if (id <= 0)
            return null;
        _api.SetBearerToken(SessionContext.BearerToken);
        var resp = await _api.GetAsync($"{ListRoute}/{id}").ConfigureAwait(true);
        if (!resp.Success || resp.Data is not { } r)
        {
            MessageBox.Show(this, resp.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return null;
        }

        return r;
    }

    /// <summary>
    /// The id is read before the await and checked again after it. If the user moves from note 5 to
    /// note 6 while 5 is loading, 5's reply is dropped and the reply for 6 fills the grid. A
    /// missing payload or missing "lines" clears the detail grid.
    /// </summary>
    private async Task LoadSelectedLinesAsync()
    {
        var id = SelectedNoteId();
        var payloadOpt = await FetchPayloadAsync().ConfigureAwait(true);
        if (SelectedNoteId() != id) return;
        if (payloadOpt is not { } payload || !payload.TryGetProperty("lines", out var lines))
        {
            _lines.DataSource = null;
            UpdateActionEnablement();
            return;
        }
        _lines.DataSource = JsonGridHelper.JsonArrayToDataTable(lines);
        DataGridViewPresentationHelper.ApplyFriendlyHeaders(_lines);
        UpdateActionEnablement();
    }

    /// <summary>
    /// Signature and logo are fetched on each preview, so server-side changes take effect without
    /// reopening the form.
    /// </summary>
    private async Task PreviewSelectedAsync()
    {
        var payloadOpt = await FetchPayloadAsync().ConfigureAwait(true);
        if (payloadOpt is not { } payload)
            return;

        var sig = await LoadSignatureAsync().ConfigureAwait(true);
        var logoBytes = await InvoicePrintHelper.LoadInvoiceLogoBytesAsync(_api, SessionContext.Bootstrap?.Business).ConfigureAwait(true);
        var showShipTo = InvoicePrintHelper.IsInvoiceShowShipToEnabled(SessionContext.Bootstrap);
        await InvoiceTemplatePrintHelper.ShowPreviewAsync(
            this, _api, _noteTitle, payload,
            SessionContext.Bootstrap?.Business, _billPaperSize, _enableGstSetting, _enableIgstSetting,
            _noteTitle, sig, logoBytes, showShipTo).ConfigureAwait(true);
    }

    /// <summary>
    /// Printing goes through the same template preview call, with the same arguments, as View.
    /// </summary>
    private async Task PrintSelectedAsync()
    {
        var payloadOpt = await FetchPayloadAsync().ConfigureAwait(true);
        if (payloadOpt is not { } payload)
            return;

        var sig = await LoadSignatureAsync().ConfigureAwait(true);
        var logoBytes = await InvoicePrintHelper.LoadInvoiceLogoBytesAsync(_api, SessionContext.Bootstrap?.Business).ConfigureAwait(true);
        var showShipTo = InvoicePrintHelper.IsInvoiceShowShipToEnabled(SessionContext.Bootstrap);
        await InvoiceTemplatePrintHelper.ShowPreviewAsync(
            this, _api, _noteTitle, payload,
            SessionContext.Bootstrap?.Business, _billPaperSize, _enableGstSetting, _enableIgstSetting,
            _noteTitle, sig, logoBytes, showShipTo).ConfigureAwait(true);
    }

    private async Task DownloadPdfSelectedAsync()
    {
        var payloadOpt = await FetchPayloadAsync().ConfigureAwait(true);
        if (payloadOpt is not { } payload)
            return;

        // The name comes from the note's number column, then InvoiceNumber, then "note"; for
        // example "CN/24/001" is saved as "CN_24_001.pdf" because '/' is not allowed in file
        // names.
        var fileName = "note";
        if (payload.TryGetProperty("invoice", out var inv))
        {
            if (inv.TryGetProperty(NumberColumn, out var no) && no.ValueKind == JsonValueKind.String)
                fileName = no.GetString() ?? fileName;
            else if (inv.TryGetProperty("InvoiceNumber", out var no2) && no2.ValueKind == JsonValueKind.String)
                fileName = no2.GetString() ?? fileName;
        }
        foreach (var c in Path.GetInvalidFileNameChars())
            fileName = fileName.Replace(c, '_');

        using var sfd = new SaveFileDialog
        {
            Filter = "PDF|*.pdf",
            FileName = fileName + ".pdf",
            Title = "Save " + _noteTitle + " PDF",
        };
        // Cancelling returns before the signature and logo are requested.
        if (sfd.ShowDialog(this) != DialogResult.OK)
            return;

        var sig = await LoadSignatureAsync().ConfigureAwait(true);
        var logoBytes = await InvoicePrintHelper.LoadInvoiceLogoBytesAsync(_api, SessionContext.Bootstrap?.Business).ConfigureAwait(true);
        var showShipTo = InvoicePrintHelper.IsInvoiceShowShipToEnabled(SessionContext.Bootstrap);
        // Paper size and flags come from the last settings load, which ran on the most recent
        // reload.
        await InvoiceTemplatePrintHelper.ExportPdfAsync(
            this, _api, payload,
            SessionContext.Bootstrap?.Business, _billPaperSize, "", _enableGstSetting, _enableIgstSetting,
            _noteTitle, sig, logoBytes, showShipTo, sfd.FileName).ConfigureAwait(true);
    }

    /// <summary>
    /// The signature is downloaded only when the business flag PrintSignatureOnInvoice is JSON
    /// true, a nonzero number or the string "true" in any case; otherwise null is returned and no
    /// request is made.
    /// </summary>
    private async Task<byte[]?> LoadSignatureAsync()
    {
        if (SessionContext.Bootstrap?.Business is not { } business
            || !business.TryGetPropertyInsensitive("PrintSignatureOnInvoice", out var ps)
            || !(ps.ValueKind == JsonValueKind.True || (ps.ValueKind == JsonValueKind.Number && ps.GetInt32() != 0)
                 || ps.ValueKind == JsonValueKind.String && (ps.GetString() ?? "").Trim().Equals("true", StringComparison.OrdinalIgnoreCase)))
        {
            return null;
        }

        _api.SetBearerToken(SessionContext.BearerToken);
        return await _api.GetBinaryAsync("/media/invoice-signature").ConfigureAwait(false);
    }

    /// <summary>
    /// Names are compared without regard to case; names with no matching column are ignored.
    /// </summary>
    private static void HideColumns(DataGridView grid, params string[] names)
    {
        foreach (DataGridViewColumn col in grid.Columns)
        {
            if (names.Any(n => string.Equals(n, col.Name, StringComparison.OrdinalIgnoreCase)))
                col.Visible = false;
        }
    }
}
