/*
 * Lists the payments received within a date range, one server page at a time, in a read-only grid.
 * Opening the form, the Load button, Clear, a page change and a page-size change all set _page and
 * then call ReloadAsync. ReloadAsync builds the query from the current filters and pager, fetches
 * /sales/payment-ins and copies the server's paging back into the pager. The record button either
 * hands control to the optional callback the caller passed or opens the record screen itself.
 */
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;
using PelleVo.ApiClient;
using PelleVo.Services;

namespace PelleVo.UI.Forms;

/// <summary>Payments received from parties (PAYMENT_IN): list by date with search and paging; "Record payment" opens RecordPaymentInForm.</summary>
public sealed class PaymentInListForm : Form
{
    private readonly DorreViaApiClient _api;
    private readonly Action? _openAdd;
    /// <summary>
    /// The From date starts on the first of the current month: on day 17 the date moves back 16
    /// days.
    /// </summary>
    private readonly PasteableDateField _from = DatePickerHelper.CreateDatePicker(IstTimeHelper.Today.AddDays(1 - IstTimeHelper.Today.Day));
    private readonly PasteableDateField _to = DatePickerHelper.CreateDatePicker(IstTimeHelper.Today);
    private readonly TextBox _txtSearch = new() { Width = 180, Height = 34, BorderStyle = BorderStyle.FixedSingle, Multiline = true, Margin = new Padding(0, 2, 8, 2) };
    private readonly DataGridView _grid = new() { Dock = DockStyle.Fill, ReadOnly = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
    private readonly GridPaginationBar _pager = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// One-based page number sent to the server; each filter change resets it to 1, and ReloadAsync
    /// overwrites it with the page the server reports.
    /// </summary>
    private int _page = 1;

    public PaymentInListForm(DorreViaApiClient api, Action? openAdd = null)
    {
        _api = api;
        _openAdd = openAdd;
        Text = "Payment In";
        Width = 1100;
        Height = 650;

        var top = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            WrapContents = true,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(4, 6, 4, 6),
            Margin = new Padding(0)
        };
        Label Lab(string t) => new() { Text = t, AutoSize = true, MinimumSize = new Size(0, 34), TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0, 2, 6, 2) };
        var loadButton = new Button { Text = "Load", Tag = "Primary", AutoSize = true, Height = 34, Margin = new Padding(12, 2, 0, 2) };
        var clearButton = new Button { Text = "Clear", AutoSize = true, Height = 34, Margin = new Padding(4, 2, 0, 2) };
        var addButton = new Button { Text = "Record Payment In", Tag = "Primary", AutoSize = true, Height = 34, Margin = new Padding(4, 2, 0, 2) };
        top.Controls.Add(Lab("From"));
        top.Controls.Add(_from);
        top.Controls.Add(Lab("To"));
        top.Controls.Add(_to);
        top.Controls.Add(Lab("Search"));
        top.Controls.Add(_txtSearch);
        top.Controls.Add(loadButton);
        top.Controls.Add(clearButton);
        top.Controls.Add(addButton);
        // Without write rights on RECORD_PAYMENT_IN the record button is hidden, while listing
        // still works.
        addButton.Visible = ScreenPermissionHelper.CanWriteScreen("RECORD_PAYMENT_IN");

        var mainLayout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, Padding = new Padding(6) };
        mainLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        mainLayout.Controls.Add(top, 0, 0);
        mainLayout.Controls.Add(_grid, 0, 1);
        mainLayout.Controls.Add(_pager, 0, 2);
        Controls.Add(mainLayout);
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        // The date fields are undocked and given a fixed size here, after the theme is applied, so
        // they sit inline in the flowing filter row.
        _from.Dock = DockStyle.None;
        _to.Dock = DockStyle.None;
        _from.Size = new Size(152, 34);
        _to.Size = new Size(152, 34);

        _pager.PageRequested += async (_, p) =>
        {
            _page = p;
            await ReloadAsync();
        };
        _pager.PageSizeChanged += async (_, _) =>
        {
            // A new page size changes what each page holds, so the view goes back to the first
            // page.
            _page = 1;
            await ReloadAsync();
        };
        loadButton.Click += async (_, _) =>
        {
            _page = 1;
            await ReloadAsync();
        };
        clearButton.Click += async (_, _) =>
        {
            _from.Value = IstTimeHelper.Today.AddDays(1 - IstTimeHelper.Today.Day);
            _to.Value = IstTimeHelper.Today;
            _txtSearch.Clear();
            _page = 1;
            await ReloadAsync();
        };
        addButton.Click += (_, _) => OpenAdd();
        Load += async (_, _) => await ReloadAsync();
    }

    /// <summary>
    /// When the caller supplied a callback, adding is left entirely to it and this list is not
    /// reloaded here.
    /// </summary>
    private void OpenAdd()
    {
        if (_openAdd is not null)
        {
            _openAdd();
            return;
        }

        var form = new RecordPaymentInForm(_api);
        // The list is reloaded when the record screen closes, so the new payment shows.
        form.FormClosed += async (_, _) => await ReloadAsync();
        form.Show();
    }

    private async Task ReloadAsync()
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        var query = new Dictionary<string, string>
        {
            ["from"] = DatePickerHelper.ToApiDate(_from),
            ["to"] = DatePickerHelper.ToApiDate(_to),
            ["page"] = _page.ToString(),
            ["pageSize"] = _pager.PageSize.ToString()
        };
        var search = _txtSearch.Text.Trim();
        if (search.Length > 0)
            query["search"] = search;

        var response = await _api.GetAsync("/sales/payment-ins", query: query);
        // The form may have been closed while the request was in flight; its controls are then
        // left alone.
        if (IsDisposed) return;
        if (!response.Success || response.Data is null)
        {
            MessageBox.Show(this, response.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var data = response.Data.Value;
        // A response without items leaves the grid showing its previous rows.
        if (data.TryGetProperty("items", out var items))
            _grid.DataSource = JsonGridHelper.JsonArrayToDataTable(items);
        // Column hiding runs on every reload because setting a new DataSource builds the columns
        // again from the table.
        foreach (DataGridViewColumn col in _grid.Columns)
        {
            if (col.Name is "BusinessId" or "CreatedByUserId" or "IsDeleted" or "UpdatedAtUtc")
                col.Visible = false;
        }
        DataGridViewPresentationHelper.ApplyFriendlyHeaders(_grid);
        // Missing paging fields fall back to page 1 of 1 with a count of zero.
        var pageNo = data.TryGetProperty("page", out var p) ? p.GetInt32() : 1;
        var totalPages = data.TryGetProperty("totalPages", out var tp) ? tp.GetInt32() : 1;
        var totalCount = data.TryGetProperty("totalCount", out var tc) ? tc.GetInt32() : 0;
        _page = pageNo;
        _pager.SetPageInfo(pageNo, totalPages, totalCount);
    }
}
