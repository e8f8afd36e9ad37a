/*
 * Runs a modal dialog for receiving stock for active products and posting each received line to
 * the inventory API. On load it fetches the HSN tax-rate map and the ordered product list. A token
 * search narrows that list into a filtered list, and only the current page of it is turned into an
 * editable DataTable bound to the grid. Purchase price and quantity are typed into that table,
 * then sent either one row at a time through the Add stock button or for every row on the page
 * with a quantity through Save All. Both paths share the busy flag and the same validate-then-post
 * routine. `ShowReceive` reports whether anything was saved.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Dialogs;

public sealed class ProductStockReceiveDialog : Form
{
    /// <summary>
    /// Blocks until the dialog closes and returns true once at least one row has been posted
    /// successfully, so the caller can decide whether to reload its own stock data.
    /// </summary>
    public static bool ShowReceive(IWin32Window? owner, DorreViaApiClient api, int focusProductId = 0)
    {
        using var dlg = new ProductStockReceiveDialog(api, focusProductId);
        dlg.ShowDialog(owner);
        return dlg._anySaved;
    }

    private readonly DorreViaApiClient _api;
    /// <summary>
    /// Name of the button column added to the grid; the click handler compares the clicked column's
    /// name against it to tell Add stock clicks from edits in the other cells.
    /// </summary>
    private const string ColAddStock = "__cb_add_stock";
    private const int PageSizeDefault = 20;

    private readonly TextBox _txtSearch = new();
    private readonly Button _btnApplyFilter = new()
    {
        Text = "Apply (F5)",
        AutoSize = false,
        Size = new Size(108, 34),
        Margin = new Padding(6, 2, 3, 2),
        Tag = "Primary",
        TextAlign = ContentAlignment.MiddleCenter,
    };
    private readonly DateTimePicker _dtReceived = new()
    {
        Format = DateTimePickerFormat.Custom,
        CustomFormat = "dd-MMM-yyyy HH:mm",
        ShowUpDown = false,
        Width = 180,
    };

    private readonly DataGridView _grid = new();
    private readonly GridPaginationBar _pager = new();
    private readonly Label _lblCount = new() { AutoSize = true, Padding = new Padding(8, 10, 0, 0) };
    private readonly Button _btnSaveAll = new()
    {
        Text = "Save All (Ctrl+S)",
        AutoSize = false,
        Size = new Size(152, 34),
        Margin = new Padding(8, 2, 0, 2),
        Tag = "Primary",
        TextAlign = ContentAlignment.MiddleCenter,
    };

    /// <summary>
    /// Every active product in the API's custom order, loaded once per dialog; `_filtered` is the
    /// search result drawn from it, and only `_filtered` is paged.
    /// </summary>
    private List<ProductListHelper.Entry> _all = [];
    private List<ProductListHelper.Entry> _filtered = [];
    /// <summary>
    /// Keys are HSN codes compared case-insensitively; the map starts empty so `BindPage` can
    /// resolve rates even before the load finishes.
    /// </summary>
    private IReadOnlyDictionary<string, HsnGstRateListHelper.Rates> _hsnRates =
        new Dictionary<string, HsnGstRateListHelper.Rates>(StringComparer.OrdinalIgnoreCase);
    private FlowLayoutPanel? _filterRow;
    /// <summary>
    /// Set while a save is running; both save paths and the Ctrl+S binding check it, so clicks
    /// cannot start a second post at the same time.
    /// </summary>
    private bool _busy;
    private bool _anySaved;
    /// <summary>
    /// One-based page number; `BindPage` clamps it into the valid range, so setting a value that is
    /// too large is harmless.
    /// </summary>
    private int _page = 1;
    private int _pageSize = PageSizeDefault;
    /// <summary>
    /// A positive id limits the whole dialog to that one product; zero means all products are
    /// offered.
    /// </summary>
    private readonly int _focusProductId;

    private ProductStockReceiveDialog(DorreViaApiClient api, int focusProductId = 0)
    {
        _api = api;
        _focusProductId = focusProductId;
        Text = "Receive stock";
        Width = 980;
        Height = 720;
        MinimumSize = new Size(720, 520);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = true;
        KeyPreview = true;

        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(8),
        };
        // The root layout has three rows: the filter and hint area at a fixed 140 px, the grid
        // filling the rest, and the pager, whose height is raised below to fit its minimum size.
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 140f));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 78f));

        var panelTop = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Margin = new Padding(0),
        };
        panelTop.RowStyles.Add(new RowStyle(SizeType.Absolute, 88f));
        panelTop.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));

        var filterRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            AutoScroll = false,
            Padding = new Padding(0, 4, 0, 2),
            Margin = new Padding(0),
        };
        _filterRow = filterRow;
        filterRow.Controls.Add(new Label { Text = "Received", AutoSize = true, Margin = new Padding(0, 10, 6, 0) });
        // Defaults the received timestamp to now; every row saved from this dialog uses whatever
        // the picker holds at save time.
        _dtReceived.Value = DateTime.Now;
        _dtReceived.Margin = new Padding(3, 4, 3, 2);
        filterRow.Controls.Add(_dtReceived);
        filterRow.Controls.Add(new Label { Text = "Search", AutoSize = true, Margin = new Padding(12, 10, 6, 0) });
        _txtSearch.Width = 280;
        // The search box is multiline only so it can take the 34 px height; the Enter handler
        // below suppresses the key so no newline is ever inserted.
        _txtSearch.Multiline = true;
        _txtSearch.Height = 34;
        _txtSearch.BorderStyle = BorderStyle.FixedSingle;
        _txtSearch.Margin = new Padding(3, 2, 3, 2);
        filterRow.Controls.Add(_txtSearch);
        _btnApplyFilter.Size = new Size(108, 34);
        _btnApplyFilter.Margin = new Padding(6, 2, 3, 2);
        _btnApplyFilter.Click += (_, _) => RunApplyFilter();
        filterRow.Controls.Add(_btnApplyFilter);
        _lblCount.Margin = new Padding(8, 10, 0, 0);
        filterRow.Controls.Add(_lblCount);
        _btnSaveAll.Size = new Size(152, 34);
        _btnSaveAll.Click += async (_, _) => await SaveAllAsync().ConfigureAwait(true);
        filterRow.Controls.Add(_btnSaveAll);

        var hintRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Padding = new Padding(0, 2, 0, 2),
            Margin = new Padding(0),
        };
        hintRow.Controls.Add(new Label
        {
            Text = "Enter purchase price and qty, then Add stock — or Save All (Ctrl+S).",
            AutoSize = true,
            ForeColor = Color.DimGray,
            Padding = new Padding(0, 8, 0, 0),
        });
        panelTop.Controls.Add(filterRow, 0, 0);
        panelTop.Controls.Add(hintRow, 0, 1);

        _grid.Dock = DockStyle.Fill;
        _grid.ReadOnly = false;
        _grid.AllowUserToAddRows = false;
        _grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.CellContentClick += async (_, e) => await OnAddStockClickAsync(e).ConfigureAwait(true);

        _pager.Dock = DockStyle.Fill;
        // Reads the page size back from the pager after selecting the default, in case the pager
        // adjusts it.
        _pager.SetPageSizeSelection(PageSizeDefault);
        _pageSize = _pager.PageSize;
        _pager.PageRequested += (_, p) =>
        {
            _page = p;
            BindPage();
        };
        // A page-size change restarts at page 1, because the old page number may be past the end
        // at the new size.
        _pager.PageSizeChanged += (_, size) =>
        {
            _pageSize = size;
            _page = 1;
            BindPage();
        };

        var gridFrame = new Panel
        {
            Dock = DockStyle.Fill,
            Tag = "GridFrame",
            Padding = new Padding(2),
        };
        gridFrame.Controls.Add(_grid);

        root.Controls.Add(panelTop, 0, 0);
        root.Controls.Add(gridFrame, 0, 1);
        root.Controls.Add(_pager, 0, 2);
        Controls.Add(root);
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        // Runs after theming, because the theme can change the pager's minimum height; the pager
        // row never drops below 78 px.
        var pageMin = Math.Max(78, _pager.MinimumSize.Height);
        root.RowStyles[2] = new RowStyle(SizeType.Absolute, pageMin);

        // Products load on the form's Load event rather than in the constructor, so the async API
        // calls run after the window exists and the busy overlay can be shown.
        Load += async (_, _) => await LoadProductsAsync().ConfigureAwait(true);

        _txtSearch.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter)
                return;
            e.SuppressKeyPress = true;
            RunApplyFilter();
        };

        // KeyPreview, set above, lets the form receive these keys before the focused control does.
        // Ctrl+S is refused while busy or while Save All is disabled, and its task is started
        // without being awaited.
        AppShortcuts.Attach(
            this,
            new AppShortcuts.ShortcutBinding
            {
                KeyCode = Keys.F5,
                Modifiers = Keys.None,
                Execute = RunApplyFilter,
            },
            new AppShortcuts.ShortcutBinding
            {
                KeyCode = Keys.S,
                Modifiers = Keys.Control,
                CanExecute = () => !_busy && _btnSaveAll.Enabled,
                Execute = () => _ = SaveAllAsync(),
            });

        var tip = new ToolTip();
        tip.SetToolTip(_btnApplyFilter, "Apply search filter (F5)");
        tip.SetToolTip(_txtSearch, "Type to filter · Enter or F5 to apply");
        tip.SetToolTip(_btnSaveAll, "Save all rows with quantity (Ctrl+S)");
    }

    /// <summary>
    /// Keeps Save All as the last child of the filter row and re-adds it if it has been moved to
    /// another parent; runs after every page bind.
    /// </summary>
    private void PlaceSaveAllRightmost()
    {
        var frow = _filterRow;
        if (frow is null)
            return;
        if (!ReferenceEquals(_btnSaveAll.Parent, frow))
            frow.Controls.Add(_btnSaveAll);
        var lastIdx = frow.Controls.Count - 1;
        if (lastIdx >= 0 && frow.Controls.GetChildIndex(_btnSaveAll) != lastIdx)
            frow.Controls.SetChildIndex(_btnSaveAll, lastIdx);
    }

    /// <summary>
    /// A new search always returns to the first page, so a shorter result never leaves the view on
    /// an empty page.
    /// </summary>
    private void RunApplyFilter()
    {
        _page = 1;
        ApplyFilterAndBind();
    }

    /// <summary>
    /// The HSN map is loaded before the products so that the first bind already has tax rates. When
    /// a focus product is found and has an item code, that code is pre-filled as the search text.
    /// The finally block always clears the wait cursor and busy overlay, even if a load call
    /// throws.
    /// </summary>
    private async Task LoadProductsAsync()
    {
        UseWaitCursor = true;
        FormBusy.Enter(this, "Loading…");
        try
        {
            _hsnRates = await HsnGstRateListHelper.LoadActiveMapAsync(_api).ConfigureAwait(true);
            _all = (await ProductListHelper.ApplyCustomOrderFromApiAsync(
                    _api,
                    await ProductListHelper.LoadActiveAsync(_api).ConfigureAwait(true),
                    "UiReceiveStockCustomOrderMobile").ConfigureAwait(true))
                .ToList();
            _page = 1;
            if (_focusProductId > 0)
            {
                var focus = _all.FirstOrDefault(p => p.ProductId == _focusProductId);
                if (focus != null && !string.IsNullOrWhiteSpace(focus.ItemCode))
                    _txtSearch.Text = focus.ItemCode;
            }

            ApplyFilterAndBind();
        }
        finally
        {
            UseWaitCursor = false;
            FormBusy.Exit(this);
        }
    }

    private void ApplyFilterAndBind()
    {
        // In focus mode the source is only the focus product, so a search can narrow it to zero
        // rows but never widen it to other products.
        var source = _focusProductId > 0
            ? _all.Where(p => p.ProductId == _focusProductId).ToList()
            : _all;
        var q = _txtSearch.Text.Trim();
        if (q.Length == 0)
        {
            _filtered = source.ToList();
        }
        else
        {
            // Tokens split on spaces and are ANDed. Each one must occur, case-insensitively,
            // somewhere in item code, name or barcode. For example "red 42" matches an item named
            // "Red Shirt" with code "A42", but not an item with only "red" in it.
            var tokens = q.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            _filtered = source.Where(p =>
            {
                var hay = $"{p.ItemCode} {p.ProductName} {p.Barcode}".ToLowerInvariant();
                return tokens.All(t => hay.Contains(t.ToLowerInvariant()));
            }).ToList();
        }

        _lblCount.Text = $"{_filtered.Count} products";
        BindPage();
    }

    /// <summary>
    /// Rebuilds the grid from scratch for the current page. Prices and quantities typed but not
    /// saved are discarded whenever the page, page size or filter changes.
    /// </summary>
    private void BindPage()
    {
        var total = _filtered.Count;
        // Example: 45 products at 20 per page gives ceil(2.25) = 3 pages. A requested page 5
        // clamps to 3, skips 40 and shows 5 rows. With 0 products there is still 1 page, and skip
        // is 0.
        var totalPages = Math.Max(1, (int)Math.Ceiling(total / (double)_pageSize));
        _page = Math.Max(1, Math.Min(_page, totalPages));
        var skip = (_page - 1) * _pageSize;
        var chunk = _filtered.Skip(skip).Take(_pageSize).ToList();

        var dt = new DataTable();
        dt.Columns.Add("ProductId", typeof(int));
        dt.Columns.Add("ItemCode", typeof(string));
        dt.Columns.Add("ProductName", typeof(string));
        dt.Columns.Add("Uom", typeof(string));
        // Price and quantity are string columns, so blank input stays blank and the text is parsed
        // only when saving.
        dt.Columns.Add("Price", typeof(string));
        dt.Columns.Add("Quantity", typeof(string));
        dt.Columns.Add("SgstPercent", typeof(string));
        dt.Columns.Add("CgstPercent", typeof(string));
        dt.Columns.Add("IgstPercent", typeof(string));
        dt.Columns.Add("Barcode", typeof(string));

        foreach (var p in chunk)
        {
            // Works out the SGST, CGST and IGST values stored on each row from the HSN map and the
            // product's own percentages; they are hidden in the grid but sent with the stock post.
            HsnGstRateListHelper.TryResolve(
                _hsnRates,
                p.HsnCode,
                p.SgstPercent,
                p.CgstPercent,
                p.IgstPercent,
                out var sgst,
                out var cgst,
                out var igst);
            dt.Rows.Add(
                p.ProductId,
                p.ItemCode,
                p.ProductName,
                string.IsNullOrWhiteSpace(p.DefaultUom) ? "PCS" : p.DefaultUom,
                "",
                "",
                sgst,
                cgst,
                igst,
                p.Barcode);
        }

        _grid.DataSource = dt;
        DataGridViewPresentationHelper.ApplyFriendlyHeaders(_grid);
        if (_grid.Columns.Contains("ProductId"))
            _grid.Columns["ProductId"]!.Visible = false;
        if (_grid.Columns.Contains("SgstPercent"))
            _grid.Columns["SgstPercent"]!.Visible = false;
        if (_grid.Columns.Contains("CgstPercent"))
            _grid.Columns["CgstPercent"]!.Visible = false;
        if (_grid.Columns.Contains("IgstPercent"))
            _grid.Columns["IgstPercent"]!.Visible = false;
        if (_grid.Columns.Contains("Barcode"))
            _grid.Columns["Barcode"]!.Visible = false;
        // Only the Price and Quantity columns stay editable and get the pale highlight; every
        // other bound column is made read-only by its data property name.
        foreach (DataGridViewColumn c in _grid.Columns)
        {
            var dp = c.DataPropertyName ?? "";
            c.ReadOnly = !dp.Equals("Price", StringComparison.OrdinalIgnoreCase)
                         && !dp.Equals("Quantity", StringComparison.OrdinalIgnoreCase);
            if (!c.ReadOnly)
                c.DefaultCellStyle.BackColor = Color.FromArgb(255, 252, 235);
        }

        if (_grid.Columns.Contains("Price"))
        {
            _grid.Columns["Price"]!.HeaderText = "Purchase price";
            // The price column may be hidden by settings; in that case `TrySaveRowAsync` sends 0
            // whatever the cell holds.
            _grid.Columns["Price"]!.Visible = UiProductStockSettings.ShowPurchasePriceField();
        }

        GridActionColumnHelper.EnsureSingleActionColumn(_grid, ColAddStock, "Add stock", "Add stock", 100);
        PlaceSaveAllRightmost();
        _pager.SetPageInfo(_page, totalPages, total);
    }

    /// <summary>
    /// Ignores clicks on headers, on the row-header area, on any column but Add stock, and any
    /// click made while another save is running.
    /// </summary>
    private async Task OnAddStockClickAsync(DataGridViewCellEventArgs e)
    {
        if (_busy)
            return;
        if (e.RowIndex < 0 || e.ColumnIndex < 0)
            return;
        if (!string.Equals(_grid.Columns[e.ColumnIndex].Name, ColAddStock, StringComparison.Ordinal))
            return;
        // The clicked row's underlying data is obtained through the helper; if that fails, nothing
        // is saved.
        if (!GridActionColumnHelper.TryGetRowData(_grid, e.RowIndex, out var row))
            return;

        _busy = true;
        UseWaitCursor = true;
        FormBusy.Enter(this, "Saving…");
        try
        {
            var ok = await TrySaveRowAsync(row, requireQty: true, productLabel: null).ConfigureAwait(true);
            if (ok)
                _grid.InvalidateRow(e.RowIndex);
        }
        finally
        {
            _busy = false;
            UseWaitCursor = false;
            FormBusy.Exit(this);
        }
    }

    private async Task SaveAllAsync()
    {
        if (_busy)
            return;

        // Commits any cell still being edited, so the number typed last is included in the
        // quantity check.
        _grid.EndEdit();
        if (_grid.DataSource is not DataTable dt || dt.Rows.Count == 0)
        {
            MessageBox.Show(this, "Enter a quantity greater than zero for at least one product.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Only rows on the current page are considered. A row counts when its quantity parses to
        // more than zero, so blank, zero or unparsable quantities are skipped rather than
        // reported.
        var rowsWithQty = new List<DataRow>();
        foreach (DataRow row in dt.Rows)
        {
            if (ParseDec(row["Quantity"]) > 0m)
                rowsWithQty.Add(row);
        }

        if (rowsWithQty.Count == 0)
        {
            MessageBox.Show(this, "Enter a quantity greater than zero for at least one product.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Every selected row is validated before anything is posted. One bad row stops the whole
        // batch with its labelled error, and nothing is sent.
        foreach (var row in rowsWithQty)
        {
            if (!TryValidateRow(row, requireQty: true, out _, out _, out var err, RowLabel(row)))
            {
                MessageBox.Show(this, err, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
        }

        _busy = true;
        _btnSaveAll.Enabled = false;
        UseWaitCursor = true;
        FormBusy.Enter(this, "Saving…");
        var saved = 0;
        try
        {
            // Rows post one after another. The first failure stops the loop; its error was already
            // shown by `TrySaveRowAsync`, and a follow-up warning appears only if earlier rows
            // went through, since those are not rolled back.
            foreach (var row in rowsWithQty)
            {
                if (!await TrySaveRowAsync(row, requireQty: true, RowLabel(row)).ConfigureAwait(true))
                {
                    if (saved > 0)
                        MessageBox.Show(this, $"Saved stock for {saved} product(s). Remaining rows were not saved.",
                            Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                saved++;
            }

            if (saved > 0)
                MessageBox.Show(
                    this,
                    saved == 1 ? "Saved stock for 1 product." : $"Saved stock for {saved} products.",
                    Text,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            // Redraws the grid so the cleared price and quantity cells of the saved rows show as
            // empty.
            _grid.Refresh();
        }
        finally
        {
            _busy = false;
            _btnSaveAll.Enabled = true;
            UseWaitCursor = false;
            FormBusy.Exit(this);
        }
    }

    /// <summary>
    /// Builds the label used in messages: item code and name joined by a dash, e.g. "A12 — Widget".
    /// Either part alone is used when the other is blank, and "product" when both are blank.
    /// </summary>
    private static string RowLabel(DataRow row)
    {
        var code = row["ItemCode"]?.ToString()?.Trim() ?? "";
        var name = row["ProductName"]?.ToString()?.Trim() ?? "";
        var parts = new[] { code, name }.Where(s => !string.IsNullOrWhiteSpace(s));
        var joined = string.Join(" — ", parts);
        return string.IsNullOrWhiteSpace(joined) ? "product" : joined;
    }

    /// <summary>
    /// Checks run in order: product id, quantity (only when required), negative price, then a
    /// missing price. The first failure wins, and the out values hold whatever had been parsed by
    /// then.
    /// </summary>
    private bool TryValidateRow(DataRow row, bool requireQty, out int productId, out decimal qty, out string error,
        string? productLabel = null)
    {
        productId = 0;
        qty = 0;
        error = "";
        _ = int.TryParse(row["ProductId"]?.ToString(), out productId);
        if (productId <= 0)
        {
            error = "Invalid product.";
            return false;
        }

        qty = ParseDec(row["Quantity"]);
        if (requireQty && qty <= 0)
        {
            error = "Enter a quantity greater than zero.";
            return false;
        }

        var price = ParseDec(row["Price"]);
        if (price < 0)
        {
            error = string.IsNullOrWhiteSpace(productLabel)
                ? "Purchase price cannot be negative."
                : $"Purchase price cannot be negative for {productLabel}.";
            return false;
        }

        var showPurchase = UiProductStockSettings.ShowPurchasePriceField();
        var priceOptional = UiProductStockSettings.PurchasePriceOptional();
        // A price is required only when the field is shown and not marked optional. Only blank
        // text is rejected here, so an entered "0" passes.
        if (showPurchase && !priceOptional)
        {
            var priceText = row["Price"]?.ToString()?.Trim();
            if (string.IsNullOrWhiteSpace(priceText))
            {
                error = string.IsNullOrWhiteSpace(productLabel)
                    ? "Enter a purchase price."
                    : $"Enter a purchase price for {productLabel}.";
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Validates again, because the Add stock path reaches here without `SaveAllAsync`'s pre-check.
    /// It shows its own message boxes and returns false on any failure, so callers only need to
    /// stop.
    /// </summary>
    private async Task<bool> TrySaveRowAsync(DataRow row, bool requireQty, string? productLabel)
    {
        if (!TryValidateRow(row, requireQty, out var productId, out var qty, out var err, productLabel))
        {
            MessageBox.Show(this, err, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        var price = ParseDec(row["Price"]);
        if (!UiProductStockSettings.ShowPurchasePriceField())
            price = 0m;
        var uom = row["Uom"]?.ToString() ?? "PCS";
        var barcode = string.IsNullOrWhiteSpace(row["Barcode"]?.ToString())
            ? null
            : row["Barcode"]?.ToString()?.Trim();

        // One picker value gives two invariant-culture strings: a date-only yyyy-MM-dd and a full
        // yyyy-MM-dd HH:mm:ss, so the user's locale never changes the format sent.
        var stockReceivedAt = _dtReceived.Value;
        var stockReceivedOn = stockReceivedAt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var stockReceivedAtDate = stockReceivedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

        // The bearer token is read from the session before each post, so every request carries the
        // session's current token.
        _api.SetBearerToken(SessionContext.BearerToken);
        // Decimals are sent as invariant strings, e.g. 1250.5 becomes "1250.5". Blank tax
        // percentages become null. Invoice number, notes, batch and expiry are always sent as null
        // from this dialog.
        var payload = new
        {
            ProductId = productId,
            Price = price.ToString(CultureInfo.InvariantCulture),
            Quantity = qty.ToString(CultureInfo.InvariantCulture),
            Uom = uom,
            Barcode = barcode,
            StockReceivedOn = stockReceivedOn,
            StockReceivedAt = stockReceivedAtDate,
            PurchaseInvoiceNumber = (string?)null,
            SgstPercent = NullIfEmpty(row["SgstPercent"]?.ToString()),
            CgstPercent = NullIfEmpty(row["CgstPercent"]?.ToString()),
            IgstPercent = NullIfEmpty(row["IgstPercent"]?.ToString()),
            Notes = (string?)null,
            BatchCode = (string?)null,
            ExpiryDate = (string?)null,
        };
        var res = await _api.PostJsonAsync("/inventory/product-stock", payload).ConfigureAwait(true);
        if (!res.Success)
        {
            var prefix = string.IsNullOrWhiteSpace(productLabel) ? "" : $"{productLabel}: ";
            MessageBox.Show(this, prefix + res.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        // After a successful post the row's price and quantity are cleared, so a following Save
        // All does not post the same row again.
        _anySaved = true;
        row["Quantity"] = "";
        row["Price"] = "";
        return true;
    }

    private static string? NullIfEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Blank or null input gives 0. Commas are removed before parsing, so "1,250.50" gives 1250.50.
    /// Text that still fails to parse also gives 0, and a leading minus survives, so "-5" gives -5
    /// for the negative-price check to catch.
    /// </summary>
    private static decimal ParseDec(object? value)
    {
        var s = value?.ToString()?.Trim() ?? "";
        if (s.Length == 0)
            return 0m;
        s = s.Replace(",", "");
        return decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0m;
    }
}
