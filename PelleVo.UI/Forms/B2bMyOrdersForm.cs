using System.Data;
using System.Globalization;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>
/// The signed-in B2B portal customer's own orders, paged, with their lines; a PENDING order can be
/// opened again in <see cref="B2bPlaceOrderForm"/> through the edit callback.
/// </summary>
public sealed class B2bMyOrdersForm : Form
{
    private readonly DorreViaApiClient _api;
    private readonly Action<int>? _openForEdit;
    private readonly DataGridView _grid = new() { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells };
    private readonly DataGridView _gridLines = new() { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
    private readonly Label _status = new() { AutoSize = true, Tag = "Welcome", Padding = new Padding(8, 8, 0, 0) };
    private readonly GridPaginationBar _pager = new() { Dock = DockStyle.Fill };
    private int _page = 1;

    public B2bMyOrdersForm(DorreViaApiClient api, Action<int>? openForEdit = null)
    {
        _api = api;
        _openForEdit = openForEdit;
        Text = "B2B My Orders";
        Width = 1100;
        Height = 720;
        StartPosition = FormStartPosition.CenterScreen;

        var topBar = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, Padding = new Padding(0, 4, 0, 6) };
        var btnReload = new Button { Text = "Reload", Tag = "Primary", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var btnEdit = new Button { Text = "Edit order", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        topBar.Controls.AddRange(new Control[] { btnReload, btnEdit, _status });

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(8) };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 60));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 78));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 40));
        var gridFrame = new Panel { Dock = DockStyle.Fill, Tag = "GridFrame", Padding = new Padding(2) };
        gridFrame.Controls.Add(_grid);
        layout.Controls.Add(topBar, 0, 0);
        layout.Controls.Add(gridFrame, 0, 1);
        layout.Controls.Add(_pager, 0, 2);
        layout.Controls.Add(_gridLines, 0, 3);
        Controls.Add(layout);

        _grid.DataBindingComplete += (_, _) =>
        {
            DataGridViewPresentationHelper.ApplyFriendlyHeaders(_grid);
            B2bUi.HideColumns(_grid, "orderId", "customerId", "lines");
        };
        _gridLines.DataBindingComplete += (_, _) =>
        {
            DataGridViewPresentationHelper.ApplyFriendlyHeaders(_gridLines);
            B2bUi.HideColumns(_gridLines, "lineId", "productId", "productKind");
        };
        _grid.SelectionChanged += async (_, _) => await LoadLinesAsync().ConfigureAwait(true);
        _pager.PageRequested += async (_, p) => { _page = p; await ReloadAsync().ConfigureAwait(true); };
        _pager.PageSizeChanged += async (_, _) => { _page = 1; await ReloadAsync().ConfigureAwait(true); };
        btnReload.Click += async (_, _) => { _page = 1; await ReloadAsync().ConfigureAwait(true); };
        btnEdit.Click += (_, _) => EditSelected();

        _pager.ConfigurePageSizes(new[] { 10, 20, 50, 100 }, 20);
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        Load += async (_, _) => await ReloadAsync().ConfigureAwait(true);
    }

    private int SelectedOrderId() =>
        _grid.CurrentRow?.DataBoundItem is DataRowView drv ? B2bUi.ToInt(B2bUi.Cell(drv, "orderId", "OrderId", "id")) : 0;

    private async Task ReloadAsync()
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        var q = new Dictionary<string, string>
        {
            ["page"] = _page.ToString(CultureInfo.InvariantCulture),
            ["pageSize"] = _pager.PageSize.ToString(CultureInfo.InvariantCulture)
        };
        var r = await _api.GetAsync("/b2b/portal/orders", default, q).ConfigureAwait(true);
        if (!r.Success || r.Data is not { } data || !data.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
        {
            _grid.DataSource = null;
            _status.Text = r.Message ?? "Failed to load orders.";
            _pager.SetPageInfo(1, 1, 0);
            return;
        }
        _grid.DataSource = JsonGridHelper.JsonArrayToDataTable(items);
        var total = B2bUi.GetInt(data, "totalCount", "total");
        _page = Math.Max(1, B2bUi.GetInt(data, "page"));
        _pager.SetPageInfo(_page, Math.Max(1, B2bUi.GetInt(data, "totalPages")), total);
        _status.Text = $"{total} order(s)";
        await LoadLinesAsync().ConfigureAwait(true);
    }

    private async Task LoadLinesAsync()
    {
        var id = SelectedOrderId();
        if (id <= 0)
        {
            _gridLines.DataSource = null;
            return;
        }
        _api.SetBearerToken(SessionContext.BearerToken);
        var r = await _api.GetAsync($"/b2b/portal/orders/{id}").ConfigureAwait(true);
        if (SelectedOrderId() != id) return;
        _gridLines.DataSource = r.Success && r.Data is { } data && data.TryGetProperty("lines", out var lines) && lines.ValueKind == JsonValueKind.Array
            ? JsonGridHelper.JsonArrayToDataTable(lines)
            : null;
    }

    /// <summary>Only a PENDING order is handed over; any other selection is handed over as 0, which the opener refuses.</summary>
    private void EditSelected()
    {
        var pending = _grid.CurrentRow?.DataBoundItem is DataRowView drv
            && string.Equals(B2bUi.CellStr(drv, "statusCode", "StatusCode"), "PENDING", StringComparison.OrdinalIgnoreCase);
        _openForEdit?.Invoke(pending ? SelectedOrderId() : 0);
    }
}
