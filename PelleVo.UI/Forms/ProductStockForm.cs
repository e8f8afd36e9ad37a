/*
 * Shows a paged, filterable list of product stock entries in a grid and lets the user add, edit,
 * delete and inline-update them through the inventory API. ReloadAsync is the single place that
 * fetches a page using the date range, search text and pager state, builds a DataTable and binds
 * it to the grid. The DataBindingComplete handler then hides, renames, orders and unlocks columns
 * each time a new table is bound. Row actions come from icon columns, double-click, F2 or Delete,
 * and each resolves the row's positive entry id before calling a dialog or the API. Every API call
 * first sets the bearer token from the session, and successful changes reload the page, except
 * inline updates, which recompute amounts locally.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Dialogs;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>Product stock entry ledger — <c>GET /inventory/product-stock</c>.</summary>
public sealed class ProductStockForm : Form
{
    /// <summary>
    /// Name of the key column. TryGetEntryId reads the row id from it, and the binding handler
    /// passes it to the helper that hides technical columns.
    /// </summary>
    private const string PkColumn = "ProductStockEntryId";
    /// <summary>
    /// Column name of the per-row "Update stock" action. OnGridActionClickAsync compares it by
    /// ordinal match to route clicks to UpdateRowAsync.
    /// </summary>
    private const string ColUpdateStock = "__cb_update_stock";
    private const int DefaultPageSize = 50;
    private readonly DorreViaApiClient _api;
    private readonly SearchDebounceHelper _searchDebounce;
    /// <summary>
    /// True while an inline PUT is in flight. OnGridActionClickAsync ignores all action-column
    /// clicks while it is set, so the same row cannot be saved, edited or deleted twice at once.
    /// </summary>
    private bool _savingInline;
    private readonly TextBox _txtSearch = new();
    private readonly PasteableDateField _from = DatePickerHelper.CreateDatePicker(IstTimeHelper.Today);
    private readonly PasteableDateField _to = DatePickerHelper.CreateDatePicker(IstTimeHelper.Today);
    private readonly DataGridView _grid = new();
    private readonly GridPaginationBar _pager = new();
    private readonly Image _editGlyph = ActionGlyphFactory.CreateEditGlyph(20);
    private readonly Image _deleteGlyph = ActionGlyphFactory.CreateDeleteGlyph(20);
    private readonly ToolTip _toolbarTips = new();

    /// <summary>
    /// Page numbers are one-based. ReloadAsync may rewrite this from the server reply, clamped into
    /// the range 1 to totalPages.
    /// </summary>
    private int _page = 1;
    private int _pageSize = DefaultPageSize;
    /// <summary>
    /// Cell text captured when an inline edit starts, keyed by row index and column name (data
    /// property name, or column name if that is null). A later edit of the same cell overwrites the
    /// entry.
    /// </summary>
    private readonly Dictionary<(int rowIndex, string column), string> _editBaseline = new();

    public ProductStockForm(DorreViaApiClient api)
    {
        _api = api;
        Text = "Product Stock Entry";
        Width = 1100;
        Height = 680;
        StartPosition = FormStartPosition.CenterScreen;

        // Three rows: a fixed 96-pixel toolbar, the grid filling the remaining height, and the
        // pager. The pager row is resized further down once its minimum height is known.
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(8)
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 96f));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 78f));

        var toolbar = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Margin = new Padding(0)
        };
        toolbar.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f));
        toolbar.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f));

        var filterRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            AutoScroll = false,
            Padding = new Padding(0, 4, 0, 2),
            Margin = new Padding(0)
        };
        filterRow.Controls.Add(new Label
        {
            Text = "From",
            AutoSize = true,
            Padding = new Padding(0, 8, 6, 0)
        });
        filterRow.Controls.Add(_from);
        filterRow.Controls.Add(new Label
        {
            Text = "To",
            AutoSize = true,
            Padding = new Padding(10, 8, 6, 0)
        });
        filterRow.Controls.Add(_to);
        filterRow.Controls.Add(new Label
        {
            Text = "Search",
            AutoSize = true,
            Padding = new Padding(10, 8, 6, 0)
        });
        _txtSearch.BorderStyle = BorderStyle.FixedSingle;
        _txtSearch.Width = 240;
        // Multiline is turned on so that the Height of 34 takes effect and the box lines up with
        // the date pickers.
        _txtSearch.Multiline = true;
        _txtSearch.Height = 34;
        _txtSearch.Margin = new Padding(3, 2, 3, 2);
        filterRow.Controls.Add(_txtSearch);

        var actionRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Padding = new Padding(0, 2, 0, 2),
            Margin = new Padding(0)
        };
        // Load starts again from page 1, because new filters can leave fewer pages than the
        // current page number.
        Btn(actionRow, "Load", async (_, _) =>
        {
            _page = 1;
            await ReloadAsync().ConfigureAwait(true);
        }, primary: true);
        Btn(actionRow, "Receive stock", async (_, _) => await ReceiveStockAsync().ConfigureAwait(true), primary: true);
        Btn(actionRow, "Export CSV", (_, _) => ExportCsv(), primary: false);
        Btn(actionRow, "Clear", async (_, _) => await ClearAndReloadAsync().ConfigureAwait(true), primary: false);
        var printGrid = new PictureBox
        {
            Image = PrintIconFactory.Create(36),
            SizeMode = PictureBoxSizeMode.Zoom,
            Size = new Size(44, 44),
            Cursor = Cursors.Hand,
            Margin = new Padding(8, 0, 8, 0)
        };
        printGrid.Click += (_, _) => PrintGrid();
        _toolbarTips.SetToolTip(printGrid, AppShortcuts.PrintToolTip);
        actionRow.Controls.Add(printGrid);
        actionRow.Controls.Add(new Label
        {
            Text = "Tip: edit Qty / Purchase price, then Update stock",
            AutoSize = true,
            Padding = new Padding(12, 10, 0, 0),
            ForeColor = Color.DimGray
        });

        toolbar.Controls.Add(filterRow, 0, 0);
        toolbar.Controls.Add(actionRow, 0, 1);

        // Typing in the search box triggers a reload after the helper's delay of 380. The reload
        // resets to page 1 and is started without being awaited, so errors surface only through
        // ReloadAsync's own message box.
        _searchDebounce = new SearchDebounceHelper(_txtSearch, () =>
        {
            _page = 1;
            _ = ReloadAsync();
        }, 380);

        _grid.Dock = DockStyle.Fill;
        _grid.ReadOnly = false;
        _grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
        _grid.MultiSelect = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells;
        // Cells go into edit mode only on a keystroke or F2. The CellBeginEdit handler still
        // cancels edits outside Quantity and Price.
        _grid.EditMode = DataGridViewEditMode.EditOnKeystrokeOrF2;
        _grid.CellClick += async (_, e) => await OnGridActionClickAsync(e).ConfigureAwait(true);
        _grid.CellDoubleClick += async (_, e) => await OnGridCellDoubleClickAsync(e).ConfigureAwait(true);
        _grid.KeyDown += async (_, e) => await OnGridKeyDownAsync(e).ConfigureAwait(true);
        _grid.CellBeginEdit += OnGridCellBeginEdit;

        _pager.Dock = DockStyle.Fill;
        // Seeds the pager with the default size and then reads it back, so _pageSize holds
        // whatever size the pager actually accepted.
        _pager.SetPageSizeSelection(DefaultPageSize);
        _pageSize = _pager.PageSize;
        _pager.PageRequested += async (_, targetPage) =>
        {
            _page = targetPage;
            await ReloadAsync().ConfigureAwait(true);
        };
        _pager.PageSizeChanged += async (_, newSize) =>
        {
            _pageSize = newSize;
            _page = 1;
            await ReloadAsync().ConfigureAwait(true);
        };

        // Runs after each new DataTable is bound, so every reload rebuilds the column setup from
        // scratch. Hiding comes first, then action columns, then read-only and editable flags,
        // then headers and order.
        _grid.DataBindingComplete += (_, _) =>
        {
            DataGridViewPresentationHelper.ApplyFriendlyHeaders(_grid);
            DataGridViewPresentationHelper.HideTechnicalColumns(_grid, PkColumn, true);
            foreach (DataGridViewColumn column in _grid.Columns)
            {
                var name = column.DataPropertyName ?? "";
                // Ids, audit fields, LineAmount and the Master* tax percents stay in the DataTable
                // for BuildUpdateBody and RefreshComputedAmounts but are never shown.
                if (name.Equals("ProductId", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("BusinessId", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("UpdatedAtUtc", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("LineAmount", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("MasterSgstPercent", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("MasterCgstPercent", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("MasterIgstPercent", StringComparison.OrdinalIgnoreCase))
                    column.Visible = false;
            }

            if (_grid.Columns.Contains("InvoiceImagePath1"))
                _grid.Columns["InvoiceImagePath1"]!.Visible = false;
            if (_grid.Columns.Contains("InvoiceImagePath2"))
                _grid.Columns["InvoiceImagePath2"]!.Visible = false;
            if (_grid.Columns.Contains("InvoiceImagePath3"))
                _grid.Columns["InvoiceImagePath3"]!.Visible = false;
            if (_grid.Columns.Contains("CreatedByUserId"))
                _grid.Columns["CreatedByUserId"]!.Visible = false;

            GridActionColumnHelper.EnsureEditDeleteIconColumns(_grid, _editGlyph, _deleteGlyph, 44);
            GridActionColumnHelper.EnsureSingleActionColumn(_grid, ColUpdateStock, "Update stock", "Update stock", 110);
            // The order matters. All data columns are first made read-only, and only then does
            // EnableInlineEditableColumns unlock Quantity and Price. Swapping these two calls
            // would leave nothing editable.
            GridActionColumnHelper.SetDataColumnsReadOnly(_grid, true);
            EnableInlineEditableColumns();

            if (_grid.Columns.Contains("Price"))
            {
                var price = _grid.Columns["Price"]!;
                price.HeaderText = "Purchase price";
                price.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                // When the settings hide the purchase price, the column is hidden here and
                // EnableInlineEditableColumns also leaves it read-only.
                price.Visible = UiProductStockSettings.ShowPurchasePriceField();
            }

            if (_grid.Columns.Contains("TaxAmount"))
            {
                var tax = _grid.Columns["TaxAmount"]!;
                tax.HeaderText = "Tax";
                tax.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            }

            if (_grid.Columns.Contains("TotalAmount"))
            {
                var total = _grid.Columns["TotalAmount"]!;
                total.HeaderText = "Total";
                total.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            }

            DataGridViewPresentationHelper.ConfigureProductCategoryColumn(_grid);

            if (_grid.Columns.Contains("EntryUtc"))
            {
                var addedOn = _grid.Columns["EntryUtc"]!;
                addedOn.HeaderText = "Added on";
                addedOn.Visible = true;
            }

            if (_grid.Columns.Contains("StockEntryDate"))
                _grid.Columns["StockEntryDate"]!.Visible = true;

            // Puts the key business columns in a fixed order at the left. Names missing from the
            // table are skipped without using up a position.
            MoveColumnsFirst(_grid, new[]
            {
                "ItemCode", "ProductName", "SupplierName", "PurchaseBillNumber",
                "EntryUtc", "StockEntryDate", "CategoryName",
                "Quantity", "Price", "Uom", "TaxAmount", "TotalAmount", "AvailableQty",
            });

            // Queues a second pass that runs after the binding event returns. It reapplies the
            // category column setup, the "Added on" header, visibility and column order, so they
            // end in this state whatever else runs during the same binding cycle.
            _grid.BeginInvoke(() =>
            {
                DataGridViewPresentationHelper.ConfigureProductCategoryColumn(_grid);
                if (_grid.Columns.Contains("EntryUtc"))
                {
                    _grid.Columns["EntryUtc"]!.HeaderText = "Added on";
                    _grid.Columns["EntryUtc"]!.Visible = true;
                }

                if (_grid.Columns.Contains("StockEntryDate"))
                    _grid.Columns["StockEntryDate"]!.Visible = true;

                MoveColumnsFirst(_grid, new[]
                {
                    "ItemCode", "ProductName", "SupplierName", "PurchaseBillNumber",
                    "EntryUtc", "StockEntryDate", "CategoryName",
                    "Quantity", "Price", "Uom", "TaxAmount", "TotalAmount", "AvailableQty",
                });
            });
        };

        var gridFrame = new Panel
        {
            Dock = DockStyle.Fill,
            Tag = "GridFrame",
            Padding = new Padding(2)
        };
        gridFrame.Controls.Add(_grid);

        layout.Controls.Add(toolbar, 0, 0);
        layout.Controls.Add(gridFrame, 0, 1);
        layout.Controls.Add(_pager, 0, 2);
        Controls.Add(layout);
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);

        // The pager row is at least 78 pixels but grows to the pager's minimum height, which is
        // read after the theme has been applied.
        var pagerH = Math.Max(78, _pager.MinimumSize.Height);
        layout.RowStyles[2] = new RowStyle(SizeType.Absolute, pagerH);
        PelleVo.UI.Helpers.GridScreenWidthHelper.ApplyForStandardGridScreen(
            this,
            layout.Padding,
            actionRow,
            _pager);

        // Keyboard shortcuts: F5 reloads the current page without resetting it, Ctrl+P prints,
        // Ctrl+Shift+C exports CSV, and Ctrl+Shift+L clears the filters and reloads.
        AppShortcuts.Attach(this,
            new AppShortcuts.ShortcutBinding { KeyCode = Keys.F5, Modifiers = Keys.None, Execute = () => _ = ReloadAsync() },
            new AppShortcuts.ShortcutBinding { KeyCode = Keys.P, Modifiers = Keys.Control, Execute = PrintGrid },
            new AppShortcuts.ShortcutBinding { KeyCode = Keys.C, Modifiers = Keys.Control | Keys.Shift, Execute = ExportCsv },
            new AppShortcuts.ShortcutBinding { KeyCode = Keys.L, Modifiers = Keys.Control | Keys.Shift, Execute = () => _ = ClearAndReloadAsync() });

        // The first fetch happens on Load, so the grid is filled only once the form is shown.
        // Disposing the debounce helper on close stops it from firing against a closed form.
        Load += async (_, _) => await ReloadAsync().ConfigureAwait(true);
        FormClosed += (_, _) => _searchDebounce.Dispose();
    }

    /// <summary>
    /// Unlocks Quantity and, when purchase price is shown, Price for in-place typing. Unlocked
    /// columns get a pale yellow background so they stand out. Columns missing from the table are
    /// skipped.
    /// </summary>
    private void EnableInlineEditableColumns()
    {
        foreach (var name in new[] { "Quantity", "Price" })
        {
            if (!_grid.Columns.Contains(name))
                continue;
            var col = _grid.Columns[name]!;
            if (name.Equals("Price", StringComparison.OrdinalIgnoreCase) && !UiProductStockSettings.ShowPurchasePriceField())
                continue;
            col.ReadOnly = false;
            col.DefaultCellStyle.BackColor = Color.FromArgb(255, 252, 235);
        }
    }

    /// <summary>
    /// Matches on DataPropertyName first, and on Name only if that is null. It is used both to
    /// allow inline edits and to keep double-click from opening the edit dialog on these cells.
    /// </summary>
    private static bool IsInlineEditableColumn(DataGridViewColumn? col)
    {
        var name = col?.DataPropertyName ?? col?.Name ?? "";
        return name.Equals("Quantity", StringComparison.OrdinalIgnoreCase)
               || name.Equals("Price", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Header cells (negative index) are ignored. Any other column that is not Quantity or Price
    /// has its edit cancelled, so the grid's EditOnKeystrokeOrF2 mode cannot change other data.
    /// </summary>
    private void OnGridCellBeginEdit(object? sender, DataGridViewCellCancelEventArgs e)
    {
        if (e.RowIndex < 0 || e.ColumnIndex < 0)
            return;
        var col = _grid.Columns[e.ColumnIndex]!;
        if (!IsInlineEditableColumn(col))
        {
            e.Cancel = true;
            return;
        }

        var key = (e.RowIndex, col.DataPropertyName ?? col.Name);
        _editBaseline[key] = _grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value?.ToString() ?? "";
    }

    /// <summary>
    /// Saves the edited Quantity and Price of one row with a PUT. Rows without a positive entry id
    /// are skipped silently. Values that fail validation or a rejected save trigger a reload, which
    /// throws away the user's unsaved edit.
    /// </summary>
    private async Task UpdateRowAsync(DataRow row)
    {
        if (!TryGetEntryId(row, out var id))
            return;

        // ParseGridDecimal turns blank or unparsable text into 0. For example, a quantity cleared
        // to empty becomes 0 and is rejected by the check below.
        var qty = ParseGridDecimal(row.Table.Columns.Contains("Quantity") ? row["Quantity"] : null);
        var price = ParseGridDecimal(row.Table.Columns.Contains("Price") ? row["Price"] : null);

        if (qty <= 0)
        {
            MessageBox.Show(this, "Quantity must be greater than zero.", Text, MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            await ReloadAsync().ConfigureAwait(true);
            return;
        }

        if (price < 0)
        {
            MessageBox.Show(this, "Price cannot be negative.", Text, MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            await ReloadAsync().ConfigureAwait(true);
            return;
        }

        _savingInline = true;
        FormBusy.Enter(this, "Saving…", true);
        try
        {
            _api.SetBearerToken(SessionContext.BearerToken);
            var body = BuildUpdateBody(row, qty, price);
            var res = await _api.PutJsonAsync($"/inventory/product-stock/{id}", body).ConfigureAwait(true);
            if (!res.Success)
            {
                MessageBox.Show(this, res.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                await ReloadAsync().ConfigureAwait(true);
                return;
            }

            // On success the row is not reloaded. Tax and total are recomputed in place from the
            // saved values, so the page, scroll position and other rows stay as they are.
            RefreshComputedAmounts(row, qty, price);
            _grid.Refresh();
        }
        finally
        {
            _savingInline = false;
            FormBusy.Exit(this);
        }
    }

    /// <summary>
    /// Builds the PUT body from the whole row, because the endpoint receives the full entry rather
    /// than just the changed fields. Numbers are sent as invariant-culture strings, and blank
    /// optional text is sent as null.
    /// </summary>
    private static object BuildUpdateBody(DataRow row, decimal qty, decimal price)
    {
        var productId = 0;
        if (row.Table.Columns.Contains("ProductId"))
            int.TryParse(row["ProductId"]?.ToString(), out productId);

        string? expiry = row.Table.Columns.Contains("ExpiryDate") ? row["ExpiryDate"]?.ToString() : null;
        // Date values keep only their first ten characters, dropping any time part. Blank or
        // shorter values are sent as null.
        if (!string.IsNullOrWhiteSpace(expiry) && expiry.Length >= 10)
            expiry = expiry[..10];
        else
            expiry = null;

        string? entryDate = row.Table.Columns.Contains("StockEntryDate") ? row["StockEntryDate"]?.ToString() : null;
        if (!string.IsNullOrWhiteSpace(entryDate) && entryDate.Length >= 10)
            entryDate = entryDate[..10];
        else
            entryDate = null;

        return new
        {
            productId,
            purchasePrice = price.ToString(CultureInfo.InvariantCulture),
            quantity = qty.ToString(CultureInfo.InvariantCulture),
            uom = row.Table.Columns.Contains("Uom") ? row["Uom"]?.ToString() ?? "PCS" : "PCS",
            barcode = TrimOrNull(row.Table.Columns.Contains("Barcode") ? row["Barcode"]?.ToString() : null),
            entryDate,
            expiryDate = expiry,
            sgstPercent = TrimOrNull(row.Table.Columns.Contains("SgstPercent") ? row["SgstPercent"]?.ToString() : null),
            cgstPercent = TrimOrNull(row.Table.Columns.Contains("CgstPercent") ? row["CgstPercent"]?.ToString() : null),
            igstPercent = TrimOrNull(row.Table.Columns.Contains("IgstPercent") ? row["IgstPercent"]?.ToString() : null),
            invoiceImagePath1 = TrimOrNull(row.Table.Columns.Contains("InvoiceImagePath1") ? row["InvoiceImagePath1"]?.ToString() : null),
            invoiceImagePath2 = TrimOrNull(row.Table.Columns.Contains("InvoiceImagePath2") ? row["InvoiceImagePath2"]?.ToString() : null),
            invoiceImagePath3 = TrimOrNull(row.Table.Columns.Contains("InvoiceImagePath3") ? row["InvoiceImagePath3"]?.ToString() : null)
        };
    }

    private static void RefreshComputedAmounts(DataRow row, decimal qty, decimal price)
    {
        var line = price * qty;
        var sgst = ParseGridDecimal(row.Table.Columns.Contains("SgstPercent") ? row["SgstPercent"] : null);
        var cgst = ParseGridDecimal(row.Table.Columns.Contains("CgstPercent") ? row["CgstPercent"] : null);
        var igst = ParseGridDecimal(row.Table.Columns.Contains("IgstPercent") ? row["IgstPercent"] : null);
        var taxPct = sgst + cgst > 0 ? sgst + cgst : igst;
        var tax = line * (taxPct / 100m);

        // Each amount is written only if its column exists, formatted by NumberDisplayHelper under
        // the column's name.
        if (row.Table.Columns.Contains("LineAmount"))
            row["LineAmount"] = NumberDisplayHelper.FormatDecimal(line, "LineAmount");
        if (row.Table.Columns.Contains("TaxAmount"))
            row["TaxAmount"] = NumberDisplayHelper.FormatDecimal(tax, "TaxAmount");
        if (row.Table.Columns.Contains("TotalAmount"))
            row["TotalAmount"] = NumberDisplayHelper.FormatDecimal(line + tax, "TotalAmount");
    }

    /// <summary>
    /// Resets the search text and both dates to today, then loads page 1. Clearing the search box
    /// may also set off the debounce reload.
    /// </summary>
    private async Task ClearAndReloadAsync()
    {
        _txtSearch.Clear();
        _from.Value = Helpers.IstTimeHelper.Today;
        _to.Value = Helpers.IstTimeHelper.Today;
        _page = 1;
        await ReloadAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Opens the receive dialog with 0 and reloads after it closes, whatever the dialog returns.
    /// </summary>
    private async Task ReceiveStockAsync()
    {
        if (ProductStockReceiveDialog.ShowReceive(this, _api, 0))
            await ReloadAsync().ConfigureAwait(true);
        else
            await ReloadAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Handles clicks on the action columns only: edit icon, delete icon and Update stock. Header
    /// clicks, data cells, rows with no backing DataRow, and clicks during an inline save are
    /// ignored.
    /// </summary>
    private async Task OnGridActionClickAsync(DataGridViewCellEventArgs e)
    {
        if (e.RowIndex < 0 || e.ColumnIndex < 0 || _savingInline)
            return;
        var col = _grid.Columns[e.ColumnIndex]!;
        if (!GridActionColumnHelper.IsChromeColumn(col))
            return;
        if (!GridActionColumnHelper.TryGetRowData(_grid, e.RowIndex, out var row))
            return;
        if (string.Equals(col.Name, "__cb_edit", StringComparison.Ordinal))
            await EditRowAsync(row).ConfigureAwait(true);
        else if (string.Equals(col.Name, "__cb_delete", StringComparison.Ordinal))
            await DeleteRowAsync(row).ConfigureAwait(true);
        else if (string.Equals(col.Name, ColUpdateStock, StringComparison.Ordinal))
            await UpdateRowAsync(row).ConfigureAwait(true);
    }

    /// <summary>
    /// Double-clicking a normal data cell opens the full edit dialog. Action columns and the
    /// inline-editable Quantity and Price cells are excluded, so double-clicking those edits the
    /// cell instead.
    /// </summary>
    private async Task OnGridCellDoubleClickAsync(DataGridViewCellEventArgs e)
    {
        if (e.RowIndex < 0 || e.ColumnIndex < 0)
            return;
        var col = _grid.Columns[e.ColumnIndex]!;
        if (GridActionColumnHelper.IsChromeColumn(col) || IsInlineEditableColumn(col))
            return;
        if (!GridActionColumnHelper.TryGetRowData(_grid, e.RowIndex, out var row))
            return;
        await EditRowAsync(row).ConfigureAwait(true);
    }

    /// <summary>
    /// F2 opens the edit dialog for the current row. Delete asks to delete the entry only when no
    /// cell editor is active, so Delete inside a cell still removes characters. Both keys are
    /// marked handled.
    /// </summary>
    private async Task OnGridKeyDownAsync(KeyEventArgs e)
    {
        if (_grid.CurrentRow == null)
            return;
        if (!GridActionColumnHelper.TryGetRowData(_grid, _grid.CurrentRow.Index, out var row))
            return;
        if (e.KeyCode == Keys.F2)
        {
            e.Handled = true;
            await EditRowAsync(row).ConfigureAwait(true);
        }
        else if (e.KeyCode == Keys.Delete && !_grid.IsCurrentCellInEditMode)
        {
            e.Handled = true;
            await DeleteRowAsync(row).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Opens the edit dialog for the row's entry id and reloads only if the dialog returns true.
    /// </summary>
    private async Task EditRowAsync(DataRow row)
    {
        if (!TryGetEntryId(row, out var id))
            return;
        if (ProductStockEditDialog.ShowEdit(this, _api, id))
            await ReloadAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Succeeds only if the key column exists and holds an integer above zero. Missing, blank,
    /// non-numeric, zero or negative ids all return false with id set to 0.
    /// </summary>
    private static bool TryGetEntryId(DataRow row, out int id)
    {
        id = 0;
        if (!row.Table.Columns.Contains(PkColumn))
            return false;
        return int.TryParse(row[PkColumn]?.ToString(), out id) && id > 0;
    }

    /// <summary>
    /// Deletion needs two steps from the user: a Yes confirmation, then a non-blank reason.
    /// Cancelling either step does nothing. The reason is sent in the DELETE body, and the server's
    /// message is shown whether the call succeeds or fails.
    /// </summary>
    private async Task DeleteRowAsync(DataRow row)
    {
        if (!TryGetEntryId(row, out var id))
            return;
        var r = MessageBox.Show(this, "Delete this stock entry? A reason will be required.", Text,
            MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (r != DialogResult.Yes)
            return;
        var reason = ReasonPromptDialog.Prompt(this, "Delete reason",
            "Enter reason for deleting this product stock entry (mandatory):");
        if (string.IsNullOrWhiteSpace(reason))
            return;
        FormBusy.Enter(this, "Deleting…", true);
        try
        {
            _api.SetBearerToken(SessionContext.BearerToken);
            var del = await _api.DeleteJsonAsync($"/inventory/product-stock/{id}", new { reason }).ConfigureAwait(true);
            MessageBox.Show(this, del.Message, del.Success ? "OK" : "Error", MessageBoxButtons.OK,
                del.Success ? MessageBoxIcon.Information : MessageBoxIcon.Error);
            if (del.Success)
                await ReloadAsync().ConfigureAwait(true);
        }
        finally
        {
            FormBusy.Exit(this);
        }
    }

    /// <summary>
    /// Fetches the current page with the date range, page, page size and optional trimmed search
    /// text. The grid is rebound only when the reply has an "items" array. The busy overlay is
    /// removed in finally, even on the early return after an error.
    /// </summary>
    private async Task ReloadAsync()
    {
        FormBusy.Enter(this, "Loading…", true);
        try
        {
        // Re-reads the page size from the pager each time, so the pager stays the source of truth
        // even when a reload comes from F5 or the debounce.
        _pageSize = _pager.PageSize;
        _api.SetBearerToken(SessionContext.BearerToken);
        var q = new Dictionary<string, string>
        {
            ["page"] = _page.ToString(),
            ["pageSize"] = _pageSize.ToString(),
            ["from"] = DatePickerHelper.ToApiDate(_from),
            ["to"] = DatePickerHelper.ToApiDate(_to)
        };
        var s = _txtSearch.Text.Trim();
        if (s.Length > 0)
            q["search"] = s;

        var res = await _api.GetAsync("/inventory/product-stock", query: q).ConfigureAwait(true);
        if (!res.Success || res.Data == null)
        {
            MessageBox.Show(this, res.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var root = res.Data.Value;
        if (root.TryGetProperty("items", out var items))
        {
            var dt = JsonGridHelper.JsonArrayToDataTable(items);
            DataGridViewPresentationHelper.EnsureCategoryNameDataColumn(dt);
            FormatAmountColumns(dt);
            _grid.DataSource = dt;
        }

        // Missing paging fields fall back to the requested page, one page and zero rows.
        var pg = root.TryGetProperty("page", out var p) ? p.GetInt32() : _page;
        var tp = root.TryGetProperty("totalPages", out var t) ? t.GetInt32() : 1;
        var tc = root.TryGetProperty("totalCount", out var c) ? c.GetInt32() : 0;
        // Clamps the server's page into the range 1 to totalPages. Example: page 5 with totalPages
        // 3 becomes 3, and totalPages 0 with page 1 gives min 0, raised to 1.
        _page = Math.Max(1, Math.Min(tp, pg));
        _pager.SetPageInfo(_page, tp, tc);
        }
        finally
        {
            FormBusy.Exit(this);
        }
    }

    /// <summary>
    /// Makes sure the table has string TaxAmount and TotalAmount columns and fills them for
    /// display. Server values are kept unless both parse to 0, in which case both are recomputed
    /// from price, quantity and the SGST/CGST or IGST rate. Newly added columns hold DBNull, which
    /// parses to 0, so those rows are always recomputed.
    /// </summary>
    private static void FormatAmountColumns(DataTable table)
    {
        if (!table.Columns.Contains("TaxAmount"))
            table.Columns.Add("TaxAmount", typeof(string));
        if (!table.Columns.Contains("TotalAmount"))
            table.Columns.Add("TotalAmount", typeof(string));

        foreach (DataRow row in table.Rows)
        {
            var price = ParseGridDecimal(row.Table.Columns.Contains("Price") ? row["Price"] : null);
            var qty = ParseGridDecimal(row.Table.Columns.Contains("Quantity") ? row["Quantity"] : null);
            var tax = table.Columns.Contains("TaxAmount") ? ParseGridDecimal(row["TaxAmount"]) : 0m;
            var total = table.Columns.Contains("TotalAmount") ? ParseGridDecimal(row["TotalAmount"]) : 0m;
            if (tax == 0 && total == 0)
            {
                var line = price * qty;
                var sgst = ParseGridDecimal(row.Table.Columns.Contains("SgstPercent") ? row["SgstPercent"] : null);
                var cgst = ParseGridDecimal(row.Table.Columns.Contains("CgstPercent") ? row["CgstPercent"] : null);
                var igst = ParseGridDecimal(row.Table.Columns.Contains("IgstPercent") ? row["IgstPercent"] : null);
                var taxPct = sgst + cgst > 0 ? sgst + cgst : igst;
                tax = line * (taxPct / 100m);
                total = line + tax;
            }

            row["TaxAmount"] = NumberDisplayHelper.FormatDecimal(tax, "TaxAmount");
            row["TotalAmount"] = NumberDisplayHelper.FormatDecimal(total, "TotalAmount");
        }
    }

    /// <summary>
    /// Blank or null input gives 0. Thousands separators are removed before parsing with the
    /// invariant culture and any number style. Example: "1,250.50" becomes "1250.50", which parses
    /// to 1250.50. Text that still does not parse, such as "abc", also gives 0.
    /// </summary>
    private static decimal ParseGridDecimal(object? value)
    {
        var text = value?.ToString()?.Trim() ?? "";
        if (text.Length == 0)
            return 0m;
        text = text.Replace(",", "");
        return decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var currency)
            ? currency
            : 0m;
    }

    /// <summary>
    /// Gives consecutive display indexes from 0 in list order to the columns that exist. Example:
    /// if SupplierName is absent, PurchaseBillNumber takes index 2.
    /// </summary>
    private static void MoveColumnsFirst(DataGridView grid, IReadOnlyList<string> names)
    {
        var displayIndex = 0;
        foreach (var name in names)
        {
            if (!grid.Columns.Contains(name))
                continue;
            grid.Columns[name]!.DisplayIndex = displayIndex++;
        }
    }

    private void ExportCsv()
    {
        GridExportHelper.TryExportCsv(this, _grid, "product-stock.csv");
    }

    private void PrintGrid()
    {
        GridPrintHelper.PrintDataGridView(this, _grid, Text);
    }

    /// <summary>
    /// Adds an auto-sized button to the panel. Primary buttons are marked with the "Primary" Tag.
    /// </summary>
    internal static void Btn(FlowLayoutPanel host, string text, EventHandler h, bool primary = false)
    {
        var b = new Button { Text = text, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        if (primary)
            b.Tag = "Primary";

        b.Click += h;
        host.Controls.Add(b);
    }

    /// <summary>
    /// Whitespace-only or null input becomes null; any other text is returned trimmed.
    /// </summary>
    internal static string? TrimOrNull(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
