/*
 * Shows a paged list of sales orders with filters for a date range, status and search text, plus a
 * lower grid with the lines of whichever order is selected. Each reload first refreshes bearer
 * token and order settings from the server, then queries "/sales/orders" and rebinds the upper
 * grid, and that rebinding in turn drives the button states and the line fetch. Edit,
 * convert-to-bill and cancel are allowed only for the raw statuses "Open" and "PartiallyInvoiced",
 * and these are read from the bound row rather than from the friendly text shown in the cell.
 * Orders open either through the host callback passed to the constructor or, when there is none,
 * in a new standalone BillingFormErp window.
 */
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;
using PelleVo.ApiClient;
using PelleVo.Services;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PelleVo.UI.Forms;

public sealed class SalesOrderListForm : Form
{
    private readonly DorreViaApiClient _api;
    /// <summary>
    /// Optional host callback taking an order id and an order-mode flag; when null, the form opens
    /// its own BillingFormErp windows.
    /// </summary>
    private readonly Action<int, bool>? _openOrderInHost;
    /// <summary>
    /// Defaults to the first day of the current month: on the 17th, AddDays(1 - 17) moves back 16
    /// days to the 1st.
    /// </summary>
    private readonly PasteableDateField _from = DatePickerHelper.CreateDatePicker(IstTimeHelper.Today.AddDays(1 - IstTimeHelper.Today.Day));
    private readonly PasteableDateField _to = DatePickerHelper.CreateDatePicker(IstTimeHelper.Today);
    private readonly ComboBox _cmbStatus = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        Width = 170
    };
    private readonly TextBox _txtSearch = new() { Width = 200, BorderStyle = BorderStyle.FixedSingle, Multiline = true, Height = 30 };
    private readonly DataGridView _grid = new() { Dock = DockStyle.Fill, ReadOnly = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
    private readonly DataGridView _lines = new() { Dock = DockStyle.Fill, ReadOnly = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
    private readonly GridPaginationBar _pager = new() { Dock = DockStyle.Fill };
    private readonly Button _btnConvert = new() { Text = "Convert to Bill", AutoSize = true, Margin = new Padding(8, 0, 0, 0) };
    private readonly Button _btnEdit = new() { Text = "Edit Order", AutoSize = true, Margin = new Padding(8, 0, 0, 0) };
    private readonly Button _btnCancel = new() { Text = "Cancel Order", AutoSize = true, Margin = new Padding(8, 0, 0, 0) };
    private readonly Button _btnPreview = new() { Text = "Preview" };
    private readonly Button _btnPdf = new() { Text = "Download PDF" };
    private readonly Button _btnPrint = new() { Text = "Print" };
    /// <summary>
    /// The preview/print and PDF toggles start true and are refreshed from server settings on every
    /// reload, so a failed settings call keeps their last values.
    /// </summary>
    private bool _showPreview = true;
    private bool _showPdf = true;
    /// <summary>
    /// Permission flags read once at construction; unlike the two toggles above, they do not change
    /// while the form is open.
    /// </summary>
    private readonly bool _showAmounts = SettingPermissionHelper.CanShowSalesOrderAmounts();
    private readonly bool _showCreateBill = SettingPermissionHelper.CanShowSalesOrderCreateBill();
    /// <summary>
    /// Current 1-based page; after each load it is replaced by the page number the server reports.
    /// </summary>
    private int _page = 1;

    public SalesOrderListForm(DorreViaApiClient api, Action<int, bool>? openOrder = null)
    {
        _api = api;
        _openOrderInHost = openOrder;
        Text = "Order Book";
        Width = 1200;
        Height = 700;
        // Each option's Value is sent as the status query parameter; the empty Value of "All
        // statuses" makes ReloadAsync leave the parameter out.
        _cmbStatus.Items.AddRange(new object[]
        {
            new StatusFilterOption { Value = "Pending", Label = "Yet to bill" },
            new StatusFilterOption { Value = "Open", Label = "Open (not billed)" },
            new StatusFilterOption { Value = "PartiallyInvoiced", Label = "Partially billed" },
            new StatusFilterOption { Value = "Invoiced", Label = "Billed" },
            new StatusFilterOption { Value = "Cancelled", Label = "Cancelled" },
            new StatusFilterOption { Value = "", Label = "All statuses" }
        });
        // Index 0, "Yet to bill", is the default filter, and ClearFiltersAsync resets to this same
        // index.
        _cmbStatus.SelectedIndex = 0;
        _cmbStatus.Width = 170;
        _cmbStatus.Height = 34;
        _cmbStatus.Margin = new Padding(0, 2, 8, 2);
        _txtSearch.Width = 180;
        _txtSearch.Height = 34;
        _txtSearch.Multiline = true;
        _txtSearch.Margin = new Padding(0, 2, 8, 2);

        var top = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            WrapContents = true,
            AutoScroll = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.LeftToRight,
            Padding = new Padding(4, 6, 4, 6),
            Margin = new Padding(0)
        };
        // Labels get a minimum height of 34 so their text centres vertically against the 34-pixel
        // inputs and buttons in the same flow row.
        Label Lab(string t) => new() { Text = t, AutoSize = true, MinimumSize = new Size(0, 34), TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Margin = new Padding(0, 2, 6, 2), Padding = Padding.Empty };
        top.Controls.Add(Lab("From"));
        top.Controls.Add(_from);
        top.Controls.Add(Lab("To"));
        top.Controls.Add(_to);
        top.Controls.Add(Lab("Status"));
        top.Controls.Add(_cmbStatus);
        top.Controls.Add(Lab("Search"));
        top.Controls.Add(_txtSearch);
        var loadButton = new Button { Text = "Load", Tag = "Primary" };
        var clearButton = new Button { Text = "Clear" };
        var newButton = new Button { Text = "New Order", Tag = "Primary" };
        void AlignButton(Button b)
        {
            b.AutoSize = true;
            b.Height = 34;
            b.Margin = new Padding(4, 2, 0, 2);
            b.Padding = new Padding(10, 4, 10, 4);
        }
        AlignButton(loadButton);
        AlignButton(clearButton);
        AlignButton(newButton);
        AlignButton(_btnConvert);
        AlignButton(_btnEdit);
        AlignButton(_btnCancel);
        // Wider left margins on Load and Preview visually separate the filter buttons, output
        // buttons and order actions inside the single wrapping row.
        loadButton.Margin = new Padding(12, 2, 0, 2);
        top.Controls.Add(loadButton);
        top.Controls.Add(clearButton);
        top.Controls.Add(newButton);
        AlignButton(_btnPreview);
        AlignButton(_btnPdf);
        AlignButton(_btnPrint);
        SetButtonIcon(_btnPreview, "viewicon.png");
        SetButtonIcon(_btnPdf, "pdficon.png");
        SetButtonIcon(_btnPrint, "printericon.png");
        _btnPreview.Margin = new Padding(12, 2, 0, 2);
        top.Controls.Add(_btnPreview);
        top.Controls.Add(_btnPdf);
        top.Controls.Add(_btnPrint);
        top.Controls.Add(_btnConvert);
        top.Controls.Add(_btnEdit);
        top.Controls.Add(_btnCancel);

        // Orders sit in the top pane and the selected order's lines in the bottom pane.
        var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 360 };
        split.Panel1.Controls.Add(_grid);
        split.Panel2.Controls.Add(_lines);
        // Three rows: the filter bar sizes to its content, the split takes all remaining height,
        // and the pager gets a fixed 52 pixels.
        var mainLayout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, Padding = new Padding(6) };
        mainLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        mainLayout.Controls.Add(top, 0, 0);
        mainLayout.Controls.Add(split, 0, 1);
        mainLayout.Controls.Add(_pager, 0, 2);
        Controls.Add(mainLayout);
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        _from.Dock = DockStyle.None;
        _to.Dock = DockStyle.None;
        _from.Size = new Size(152, 34);
        _to.Size = new Size(152, 34);
        GridScreenWidthHelper.ApplyMinimumFromControlRow(this, top, mainLayout.Padding);
        GridScreenWidthHelper.ApplyMinimumFromControlRow(this, _pager, mainLayout.Padding);

        // Button states update at once, then the lines are fetched; a quick change of selection
        // can start overlapping fetches, and LoadSelectedLinesAsync discards any result whose
        // order is no longer selected.
        _grid.SelectionChanged += async (_, _) =>
        {
            UpdateActionButtons();
            await LoadSelectedLinesAsync();
        };
        _grid.CellFormatting += Grid_CellFormatting;
        // Header cells report row index -1 and are ignored. Convert takes priority when the bill
        // action is permitted; since both checks accept the same statuses, the edit branch is
        // reached only when convert is not permitted.
        _grid.CellDoubleClick += (_, e) =>
        {
            if (e.RowIndex < 0)
            {
                return;
            }

            var status = SelectedStatus();
            if (_showCreateBill && CanConvertStatus(status))
            {
                OpenSelected(convert: true);
                return;
            }

            if (CanEditStatus(status))
            {
                OpenSelected(convert: false);
            }
        };
        _pager.PageRequested += async (_, p) =>
        {
            _page = p;
            await ReloadAsync();
        };
        // A new page size resets to page 1, because the old page number may no longer fit the new
        // page count.
        _pager.PageSizeChanged += async (_, _) =>
        {
            _page = 1;
            await ReloadAsync();
        };
        loadButton.Click += async (_, _) =>
        {
            _page = 1;
            await ReloadAsync();
        };
        clearButton.Click += async (_, _) => await ClearFiltersAsync();
        newButton.Click += (_, _) => OpenNew();
        _btnPreview.Click += async (_, _) => await PreviewSelectedAsync();
        // Print runs the same preview routine as Preview.
        _btnPrint.Click += async (_, _) => await PreviewSelectedAsync();
        _btnPdf.Click += async (_, _) => await ExportPdfSelectedAsync();
        _btnConvert.Click += (_, _) => OpenSelected(true);
        _btnEdit.Click += (_, _) => OpenSelected(false);
        _btnCancel.Click += async (_, _) => await CancelSelectedAsync();
        // The first query runs when the form is loaded rather than in the constructor.
        Load += async (_, _) => await ReloadAsync();
        // No row is selected yet, so this call disables every selection-dependent button.
        UpdateActionButtons();
    }

    /// <summary>
    /// Scales an image from the Images folder under the app directory to an 18x18 bitmap placed
    /// left of the button text; when the file is missing, the button stays text-only.
    /// </summary>
    private static void SetButtonIcon(Button button, string fileName)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Images", fileName);
        if (!File.Exists(path))
        {
            return;
        }

        // The source image is disposed right after drawing, which releases the file lock
        // Image.FromFile holds; the scaled bitmap is owned by the button and disposed along with
        // it.
        using var source = Image.FromFile(path);
        var bmp = new Bitmap(18, 18);
        using (var g = Graphics.FromImage(bmp))
        {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.Clear(Color.Transparent);
            g.DrawImage(source, new Rectangle(0, 0, 18, 18));
        }

        button.Image = bmp;
        button.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
        button.TextImageRelation = TextImageRelation.ImageBeforeText;
        button.Disposed += (_, _) => bmp.Dispose();
    }

    /// <summary>
    /// Restores the same defaults the fields start with (month start to today, first status option,
    /// empty search) and reloads from page 1.
    /// </summary>
    private async Task ClearFiltersAsync()
    {
        _from.Value = IstTimeHelper.Today.AddDays(1 - IstTimeHelper.Today.Day);
        _to.Value = IstTimeHelper.Today;
        if (_cmbStatus.Items.Count > 0)
        {
            _cmbStatus.SelectedIndex = 0;
        }

        _txtSearch.Clear();
        _page = 1;
        await ReloadAsync();
    }

    /// <summary>
    /// An id of 0 means nothing is selected or the id could not be parsed, so nothing happens.
    /// </summary>
    private async Task PreviewSelectedAsync()
    {
        var id = SelectedOrderId();
        if (id <= 0)
        {
            return;
        }

        await SalesOrderPrintHelper.ShowPreviewAsync(this, _api, id);
    }

    private async Task ExportPdfSelectedAsync()
    {
        var id = SelectedOrderId();
        if (id <= 0)
        {
            return;
        }

        await SalesOrderPrintHelper.ExportPdfAsync(this, _api, id);
    }

    /// <summary>
    /// The convert, edit and cancel rules currently accept the same two statuses; each button state
    /// and each action dialog consults its own rule.
    /// </summary>
    private static bool CanConvertStatus(string status) =>
        status is "Open" or "PartiallyInvoiced";

    private static bool CanEditStatus(string status) =>
        status is "Open" or "PartiallyInvoiced";

    private static bool CanCancelStatus(string status) =>
        status is "Open" or "PartiallyInvoiced";

    /// <summary>
    /// Any code not listed here is displayed unchanged.
    /// </summary>
    private static string FriendlyStatus(string status) => status switch
    {
        "Open" => "Yet to bill",
        "PartiallyInvoiced" => "Partially billed",
        "Invoiced" => "Billed",
        "Cancelled" => "Cancelled",
        _ => status
    };

    /// <summary>
    /// Replaces raw status codes with friendly text only for display; the bound DataTable keeps the
    /// raw value, and that raw value is what SelectedStatus reads and compares.
    /// </summary>
    private void Grid_CellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
    {
        if (e.RowIndex < 0 || e.ColumnIndex < 0)
        {
            return;
        }

        // The column is matched by name, case-insensitively, so it still works after friendly
        // headers change the header text.
        if (!_grid.Columns[e.ColumnIndex].Name.Equals("Status", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var raw = Convert.ToString(e.Value) ?? "";
        if (raw.Length == 0)
        {
            return;
        }

        e.Value = FriendlyStatus(raw);
        // Setting FormattingApplied tells the grid the value is final and needs no further
        // conversion.
        e.FormattingApplied = true;
    }

    /// <summary>
    /// Enabled follows the current selection and its status, while Visible follows permissions and
    /// settings; Edit and Cancel are always visible.
    /// </summary>
    private void UpdateActionButtons()
    {
        var id = SelectedOrderId();
        var status = SelectedStatus();
        var hasSel = id > 0;
        _btnConvert.Enabled = hasSel && CanConvertStatus(status);
        _btnEdit.Enabled = hasSel && CanEditStatus(status);
        _btnCancel.Enabled = hasSel && CanCancelStatus(status);
        _btnPreview.Enabled = hasSel;
        _btnPrint.Enabled = hasSel;
        _btnPdf.Enabled = hasSel;
        _btnConvert.Visible = _showCreateBill;
        // All three output buttons are hidden whenever amounts may not be shown, regardless of
        // their own settings.
        _btnPreview.Visible = _showPreview && _showAmounts;
        _btnPrint.Visible = _showPreview && _showAmounts;
        _btnPdf.Visible = _showPdf && _showAmounts;
    }

    /// <summary>
    /// The settings fetch runs before the list query, so visibility toggles changed on the server
    /// apply to this load.
    /// </summary>
    private async Task ReloadAsync()
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        await LoadOrderListSettingsAsync();
        // Dates go through DatePickerHelper.ToApiDate; page and page size are sent as strings.
        var query = new Dictionary<string, string>
        {
            ["from"] = DatePickerHelper.ToApiDate(_from),
            ["to"] = DatePickerHelper.ToApiDate(_to),
            ["page"] = _page.ToString(),
            ["pageSize"] = _pager.PageSize.ToString()
        };
        var statusValue = (_cmbStatus.SelectedItem as StatusFilterOption)?.Value ?? "";
        if (statusValue.Length > 0)
        {
            query["status"] = statusValue;
        }

        var search = _txtSearch.Text.Trim();
        if (search.Length > 0)
        {
            query["search"] = search;
        }

        var response = await _api.GetAsync("/sales/orders", query: query);
        // On failure the server's message is shown and the grid keeps its previous rows.
        if (!response.Success || response.Data is null)
        {
            MessageBox.Show(this, response.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var data = response.Data.Value;
        // When the response has no "items" property, the previous DataSource stays bound.
        if (data.TryGetProperty("items", out var items))
        {
            _grid.DataSource = JsonGridHelper.JsonArrayToDataTable(items);
        }
        DataGridViewPresentationHelper.ApplyFriendlyHeaders(_grid);
        HideColumns(_grid,
            "SalesOrderId", "BusinessId", "CustomerId", "DealerId", "CreatedByUserId",
            "DeletedByUserId", "IsDeleted", "DeletedReason", "DeletedAtUtc", "UpdatedAtUtc",
            "CaptureLatitude", "CaptureLongitude", "CaptureAccuracyMeters", "RouteSequence",
            "PartyMobile", "PartyAddress", "Notes", "SubTotal", "DiscountTotal",
            "CgstTotal", "SgstTotal", "IgstTotal", "GstCalculationMode", "UseIgstOnBill", "PaymentMode");
        // Runs after HideColumns, so a name listed in both would end up visible.
        PreferVisible(_grid,
            "SalesOrderNumber", "SalesOrderDate", "PartyName", "Status", "GrandTotal",
            "CollectedAmount", "CreatedByUser", "DeliveryDate");
        // Runs last so it overrides PreferVisible: GrandTotal contains "Total" and CollectedAmount
        // contains "Collected", so both get hidden again when amounts are not allowed.
        if (!_showAmounts)
        {
            HideAmountColumns(_grid);
        }

        // Missing paging fields fall back to page 1 of 1 with 0 orders.
        var pageNo = data.TryGetProperty("page", out var p) ? p.GetInt32() : 1;
        var totalPages = data.TryGetProperty("totalPages", out var tp) ? tp.GetInt32() : 1;
        var totalCount = data.TryGetProperty("totalCount", out var tc) ? tc.GetInt32() : 0;
        _page = pageNo;
        _pager.SetPageInfo(pageNo, totalPages, totalCount);
        // Rebinding the grid changes the current row, so button states and the lines grid are
        // refreshed to match it.
        UpdateActionButtons();
        await LoadSelectedLinesAsync();
    }

    /// <summary>
    /// Expects the response data to hold a "settings" object; if the call fails or that shape is
    /// missing, the method returns quietly and nothing changes.
    /// </summary>
    private async Task LoadOrderListSettingsAsync()
    {
        var settingsResp = await _api.GetAsync("/settings");
        if (!settingsResp.Success || settingsResp.Data is null)
        {
            return;
        }

        if (!settingsResp.Data.Value.TryGetProperty("settings", out var s) || s.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        if (s.TryGetProperty("SalesOrderShowPrintPreviewIcon", out var iconEl))
        {
            _showPreview = TruthFrom(iconEl, true);
        }

        if (s.TryGetProperty("SalesOrderShowPdfButton", out var pdfEl))
        {
            _showPdf = TruthFrom(pdfEl, true);
        }

        // Copies the sales-order print settings into the session's bootstrap settings as strings:
        // string values are copied as they are, and other kinds use their JSON text, so the number
        // 58 becomes "58".
        var all = SessionContext.Bootstrap?.Settings;
        if (all is not null)
        {
            foreach (var key in new[]
                     {
                         "SalesOrderTitle", "SalesOrderTemplateId", "SalesOrderThermalTemplateId",
                         "SalesOrderPaperSize", "SalesOrderShowWalkInPartySection",
                         "SalesOrderShowShipTo", "SalesOrderShowBusinessGst",
                         "SalesOrderShowPrintPreviewIcon", "SalesOrderShowPdfButton"
                     })
            {
                if (s.TryGetProperty(key, out var el))
                {
                    all[key] = el.ValueKind == JsonValueKind.String
                        ? el.GetString() ?? ""
                        : el.ToString() ?? "";
                }
            }
        }
    }

    /// <summary>
    /// Converts loosely typed setting values: 0 gives false, 5 gives true, " TRUE " and "1" give
    /// true, any other string such as "yes" gives false, while non-integer numbers such as 1.5,
    /// null and other kinds give the fallback.
    /// </summary>
    private static bool TruthFrom(JsonElement el, bool fallback) =>
        el.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => el.TryGetInt32(out var n) ? n != 0 : fallback,
            JsonValueKind.String => (el.GetString() ?? "").Trim().Equals("true", StringComparison.OrdinalIgnoreCase)
                                    || (el.GetString() ?? "").Trim() == "1",
            _ => fallback
        };

    /// <summary>
    /// Only makes columns visible and never hides one; names are compared case-insensitively.
    /// </summary>
    private static void PreferVisible(DataGridView grid, params string[] names)
    {
        foreach (DataGridViewColumn col in grid.Columns)
        {
            if (Enumerable.Any(names, n => string.Equals(n, col.Name, StringComparison.OrdinalIgnoreCase)))
            {
                col.Visible = true;
            }
        }
    }

    /// <summary>
    /// Returns 0 when there is no current row, when the row is not a DataRowView, or when
    /// SalesOrderId does not parse; callers treat any id of 0 or less as no selection.
    /// </summary>
    private int SelectedOrderId()
    {
        if (_grid.CurrentRow?.DataBoundItem is not DataRowView row)
        {
            return 0;
        }
        return int.TryParse(row.Row["SalesOrderId"]?.ToString(), out var id) ? id : 0;
    }

    /// <summary>
    /// Returns the trimmed raw status code from the bound row, not the friendly cell text, or ""
    /// when nothing is selected or the table has no Status column.
    /// </summary>
    private string SelectedStatus()
    {
        if (_grid.CurrentRow?.DataBoundItem is not DataRowView row)
        {
            return "";
        }

        if (!row.Row.Table.Columns.Contains("Status"))
        {
            return "";
        }

        return (row.Row["Status"]?.ToString() ?? "").Trim();
    }

    private async Task LoadSelectedLinesAsync()
    {
        var id = SelectedOrderId();
        if (id <= 0)
        {
            _lines.DataSource = null;
            return;
        }

        _api.SetBearerToken(SessionContext.BearerToken);
        var response = await _api.GetAsync($"/sales/orders/{id}");
        // Selection may change while the request is in flight; if it did, this response belongs to
        // another order and is dropped so a newer fetch can fill the grid.
        if (SelectedOrderId() != id)
        {
            return;
        }

        // A failed request or a response without "lines" silently empties the lines grid.
        if (!response.Success || response.Data is null || !response.Data.Value.TryGetProperty("lines", out var lines))
        {
            _lines.DataSource = null;
            return;
        }

        _lines.DataSource = JsonGridHelper.JsonArrayToDataTable(lines);
        DataGridViewPresentationHelper.ApplyFriendlyHeaders(_lines);
        HideColumns(_lines,
            "SalesOrderLineId", "SalesOrderId", "BusinessId", "LineNo",
            "FinishedProductId");
        if (!_showAmounts)
        {
            HideAmountColumns(_lines);
        }
    }

    /// <summary>
    /// Hides columns whose names contain a money-related word, using case-insensitive substring
    /// matching, so "SubTotal" and "DiscountAmount" are hidden.
    /// </summary>
    private static void HideAmountColumns(DataGridView grid)
    {
        var amountWords = new[]
        {
            "Amount", "Total", "Rate", "Price", "Mrp", "Discount", "Collected",
            "Cgst", "Sgst", "Igst"
        };
        foreach (DataGridViewColumn col in grid.Columns)
        {
            var name = col.Name ?? "";
            // Percentage columns are kept, so "DiscountPercent" and "CgstPercent" stay visible
            // even though they contain a money word.
            if (name.EndsWith("Percent", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (amountWords.Any(p => name.Contains(p, StringComparison.OrdinalIgnoreCase)))
            {
                col.Visible = false;
            }
        }
    }

    /// <summary>
    /// Requires read access to SALES_ORDER. The host receives id 0 with order mode true, which
    /// matches the standalone fallback of a new order in order mode.
    /// </summary>
    private void OpenNew()
    {
        if (!ScreenPermissionHelper.GetPermission("SALES_ORDER").CanRead)
        {
            MessageBox.Show(this, "You do not have permission to open Sales Order.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        if (_openOrderInHost is not null)
        {
            _openOrderInHost(0, true);
            return;
        }

        new BillingFormErp(_api, orderMode: true).Show();
    }

    /// <summary>
    /// Re-checks selection, permission and status here because double-click and the buttons both
    /// lead to this method. Converting needs the BILLING screen permission, while editing needs
    /// SALES_ORDER.
    /// </summary>
    private void OpenSelected(bool convert)
    {
        var id = SelectedOrderId();
        if (id <= 0)
        {
            return;
        }

        var required = convert ? "BILLING" : "SALES_ORDER";
        var access = ScreenPermissionHelper.GetPermission(required);
        if (!access.CanRead)
        {
            MessageBox.Show(this, $"You do not have permission to open this screen: {required}", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var status = SelectedStatus();
        if (convert)
        {
            if (!CanConvertStatus(status))
            {
                MessageBox.Show(
                    this,
                    status switch
                    {
                        "Invoiced" => "This order is already billed. Convert to bill is not allowed.",
                        "Cancelled" => "This order is cancelled. Convert to bill is not allowed.",
                        _ => $"Order status \"{FriendlyStatus(status)}\" cannot be converted to a bill."
                    },
                    Text,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }
        }
        else if (!CanEditStatus(status))
        {
            MessageBox.Show(
                this,
                $"Order status \"{FriendlyStatus(status)}\" cannot be edited.",
                Text,
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        if (_openOrderInHost is not null)
        {
            // The second argument is true for edit and false for convert, the same value the
            // fallback passes as orderMode.
            _openOrderInHost(id, !convert);
            return;
        }

        if (convert)
        {
            new BillingFormErp(_api, orderMode: false, fromSalesOrderId: id).Show();
        }
        else
        {
            new BillingFormErp(_api, orderMode: true, fromSalesOrderId: id).Show();
        }
    }

    /// <summary>
    /// Steps run in this order: status check, mandatory reason, yes/no confirmation, then DELETE
    /// with the reason in the body. A blank or dismissed reason, or a "No", stops it before any
    /// request is sent.
    /// </summary>
    private async Task CancelSelectedAsync()
    {
        var id = SelectedOrderId();
        if (id <= 0)
        {
            return;
        }

        var status = SelectedStatus();
        if (!CanCancelStatus(status))
        {
            MessageBox.Show(
                this,
                status == "Invoiced"
                    ? "Fully billed orders cannot be cancelled."
                    : $"Order status \"{FriendlyStatus(status)}\" cannot be cancelled.",
                Text,
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        var reason = ReasonPromptDialog.Prompt(this, "Reason to cancel sales order");
        if (string.IsNullOrWhiteSpace(reason))
        {
            return;
        }

        if (MessageBox.Show(this, "Cancel this sales order?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        _api.SetBearerToken(SessionContext.BearerToken);
        var response = await _api.DeleteJsonAsync($"/sales/orders/{id}", new { reason });
        // On failure the server message is shown and the list is not reloaded.
        if (!response.Success)
        {
            MessageBox.Show(this, response.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        await ReloadAsync();
    }

    /// <summary>
    /// Counterpart of PreferVisible: hides every column whose name matches, case-insensitively.
    /// </summary>
    private static void HideColumns(DataGridView grid, params string[] names)
    {
        foreach (DataGridViewColumn col in grid.Columns)
        {
            if (Enumerable.Any(names, n => string.Equals(n, col.Name, StringComparison.OrdinalIgnoreCase)))
            {
                col.Visible = false;
            }
        }
    }

    /// <summary>
    /// Combo item whose ToString returns Label, so the combo box shows the label while ReloadAsync
    /// sends Value.
    /// </summary>
    private sealed class StatusFilterOption
    {
        public string Value { get; init; } = "";
        public string Label { get; init; } = "";

        public override string ToString() => Label;
    }
}
