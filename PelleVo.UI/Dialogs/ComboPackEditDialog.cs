/*
 * Edits an existing combo pack or creates a new one. The window has a header with combo name,
 * validity dates and visibility flags, a grid of the chosen products, and a paged, searchable
 * catalog grid. Both grids are built from the shared _selected dictionary, keyed "kind:id":
 * ticking a catalog row adds a line, unticking in either grid removes it, and quantity edits are
 * mirrored to both grids through SyncCatalogRow. Editing a combo pack price cell PUTs that price
 * to the product straight away, and each product's saves are chained through _pendingPrice. On
 * Shown the dialog loads lookups, then the pack, then catalog page 1; Save flushes price edits,
 * validates, confirms a summary, then posts the pack and syncs its image.
 */
using System.Drawing;
using System.Globalization;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Controls;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Dialogs;

public sealed class ComboPackEditDialog : Form
{
    /// <summary>
    /// Red used for the name and price cells of lines whose HasMasterPrice is false, in both grids,
    /// in the summary list and on the summary's info label.
    /// </summary>
    private static readonly Color MissingPriceColor = Color.FromArgb(185, 28, 28);

    /// <summary>
    /// Appended as "(No combo price)" after product names, and used as the label for the
    /// missing-price count in the totals line.
    /// </summary>
    private const string MissingPriceTag = "No combo price";

    /// <summary>
    /// Every request made through this client is preceded by SetBearerToken with the current
    /// session token.
    /// </summary>
    private readonly DorreViaApiClient _api;
    /// <summary>
    /// Zero or less means a new pack: the title says "New combo pack", nothing is loaded, and Save
    /// POSTs and reads the new id from the response. A positive id loads that pack and Save PUTs to
    /// /combos/packs/{id}.
    /// </summary>
    private readonly int _packId;
    /// <summary>
    /// Each catalog load takes the next number. A load whose number is no longer the latest once
    /// its request returns drops its result, so when searches or page clicks overlap only the
    /// newest page is bound.
    /// </summary>
    private int _catalogLoadSeq;
    private readonly BillingProductImageCache _imgCache;
    private readonly ProductMasterImagePanel _imagePanel;
    /// <summary>
    /// Set while code writes grid cells. The CellValueChanged and CellEndEdit handlers of both
    /// grids return early while it is true, so programmatic fills never re-enter ToggleRow,
    /// quantity parsing or price saving.
    /// </summary>
    private bool _bindingCatalog;
    /// <summary>
    /// The pack's lines across all catalog pages, keyed "productKind:productId" without regard to
    /// case. The selected grid, the catalog ticks, the totals and the save payload are all built
    /// from it.
    /// </summary>
    private readonly Dictionary<string, ComboLineState> _selected = new(StringComparer.OrdinalIgnoreCase);
    private readonly GridPaginationBar _pager = new();
    /// <summary>
    /// Debounce for the search box: each keystroke restarts it, so the catalog reloads page 1 only
    /// after 350 ms without typing.
    /// </summary>
    private readonly System.Windows.Forms.Timer _searchTimer = new() { Interval = 350 };
    /// <summary>
    /// Read only when creating a pack, to pick that combo name once lookups have loaded.
    /// </summary>
    private readonly int _preselectMasterId;
    // Combo-price saves per product, kept in order. A change for a product must land after its
    // previous change — otherwise rapid writes race each other and an older value
    // can overwrite a newer one.
    private readonly Dictionary<string, Task> _pendingPrice = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Items are ComboNameItem objects; the list shows their Name through ToString, and Save sends
    /// their Id.
    /// </summary>
    private readonly ComboBox _cmbCombo = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
    private readonly DateTimePicker _dtFrom = new() { Format = DateTimePickerFormat.Short };
    private readonly DateTimePicker _dtTo = new() { Format = DateTimePickerFormat.Short };
    private readonly CheckBox _chkEcomm = new()
    {
        Text = "Show on ecommerce",
        AutoSize = true,
        Checked = true,
        Margin = new Padding(0, 4, 16, 4),
    };

    private readonly CheckBox _chkBilling = new()
    {
        Text = "Show on billing",
        AutoSize = true,
        Checked = true,
        Margin = new Padding(0, 4, 16, 4),
    };

    private readonly CheckBox _chkActive = new()
    {
        Text = "Active",
        AutoSize = true,
        Checked = true,
        Margin = new Padding(0, 4, 0, 4),
    };

    private readonly TextBox _txtSearch = new()
    {
        PlaceholderText = "Search product, code, or category",
        Dock = DockStyle.Fill,
    };

    private readonly DataGridView _gridProducts = new();
    private readonly DataGridView _gridSelected = new();
    private readonly Label _lblSelected = new() { AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Height = 30, Margin = new Padding(0, 10, 0, 4), Text = "Selected products (0)" };
    private readonly Label _lblTotals = new()
    {
        AutoSize = false,
        Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleLeft,
        Text = "Items: 0   Combo: 0   Actual: 0   Saving: 0",
    };

    /// <summary>
    /// DialogResult None keeps a click from closing the form by itself; SaveAsync sets OK and
    /// closes only after the server accepts the pack.
    /// </summary>
    private readonly Button _btnSave = new() { Text = "Save", DialogResult = DialogResult.None };

    /// <summary>
    /// Builds every control and wires all events here; no data is requested until the Shown event.
    /// </summary>
    public ComboPackEditDialog(DorreViaApiClient api, int packId, int preselectMasterId = 0)
    {
        _api = api;
        _packId = packId;
        _preselectMasterId = preselectMasterId;
        _imgCache = new BillingProductImageCache(api);
        // The image panel is bound to the "combo-packs" entity and this pack id. Save later asks
        // it for a sync request once a pack id is known.
        _imagePanel = new ProductMasterImagePanel(api, "combo-packs", packId, allowUpload: false, showCapture: false)
        {
            Dock = DockStyle.Top,
            Height = 150,
            Margin = new Padding(0),
        };

        Text = packId > 0 ? "Edit combo pack" : "New combo pack";
        DialogChromeHelper.ApplyPopupWindowSize(this, 1080, 940, 920, 720);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = true;
        FormBorderStyle = FormBorderStyle.Sizable;
        ShowInTaskbar = false;

        var header = BuildHeader();
        var promoHeader = BuildProductsHeader();
        _gridProducts.Dock = DockStyle.Fill;
        _gridProducts.AllowUserToAddRows = false;
        _gridProducts.AllowUserToDeleteRows = false;
        _gridProducts.AllowUserToResizeRows = false;
        _gridProducts.RowHeadersVisible = false;
        _gridProducts.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _gridProducts.MultiSelect = false;
        _gridProducts.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _gridProducts.RowTemplate.Height = 46;
        // With EditOnEnter a cell enters edit as soon as it becomes current, which is why check
        // box edits are committed by hand below.
        _gridProducts.EditMode = DataGridViewEditMode.EditOnEnter;
        _gridProducts.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "sno",
            HeaderText = "S.No",
            ReadOnly = true,
            Width = 48,
            FillWeight = 8f,
            AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
        });
        _gridProducts.Columns.Add(new DataGridViewCheckBoxColumn
        {
            Name = "chk",
            HeaderText = "Add",
            Width = 44,
            FillWeight = 8f,
            AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
        });
        _gridProducts.Columns.Add(new DataGridViewImageColumn
        {
            Name = "img",
            HeaderText = "",
            Width = 48,
            FillWeight = 10f,
            ImageLayout = DataGridViewImageCellLayout.Zoom,
            AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
        });
        // A null default makes rows without a thumbnail show an empty cell instead of the column's
        // placeholder image.
        _gridProducts.Columns["img"]!.DefaultCellStyle.NullValue = null;
        _gridProducts.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "code",
            HeaderText = "Product code",
            ReadOnly = true,
            Width = 120,
            FillWeight = 16f,
            AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
        });
        _gridProducts.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "name",
            HeaderText = "Product",
            ReadOnly = true,
            FillWeight = 36f,
        });
        // The column itself is editable; FillCatalogRow makes each qty cell read-only unless that
        // product is in the selection.
        _gridProducts.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "qty",
            HeaderText = "Qty",
            Width = 70,
            FillWeight = 12f,
            AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
        });
        // Edits here change the product's own combo pack price through HandlePriceCellEdit, not
        // just this pack's line.
        _gridProducts.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "comboPrice",
            HeaderText = "Combo pack price",
            ReadOnly = false,
            Width = 130,
            FillWeight = 18f,
            AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
            DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight },
        });
        _gridProducts.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "lineTotal",
            HeaderText = "Total",
            ReadOnly = true,
            Width = 110,
            FillWeight = 16f,
            AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
            DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight },
        });
        // A check box edit otherwise stays uncommitted until the cell loses focus. Committing on
        // the dirty-state change raises CellValueChanged at once, so a tick adds or removes the
        // product immediately. Text cells are left to the normal end of edit.
        _gridProducts.CurrentCellDirtyStateChanged += (_, _) =>
        {
            if (!_gridProducts.IsCurrentCellDirty)
            {
                return;
            }

            if (_gridProducts.CurrentCell is DataGridViewCheckBoxCell)
            {
                _gridProducts.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
        };
        // Committed values are routed here: the Add column toggles membership and the qty column
        // updates the line's quantity. Price is handled on CellEndEdit instead, so it runs once
        // for each finished edit.
        _gridProducts.CellValueChanged += (_, e) =>
        {
            if (_bindingCatalog || e.RowIndex < 0)
            {
                return;
            }

            var col = _gridProducts.Columns[e.ColumnIndex].Name;
            if (col == "chk")
            {
                ToggleRow(e.RowIndex);
                return;
            }

            if (col == "qty")
            {
                ApplyRowQty(e.RowIndex);
            }
        };
        // The row's Tag holds the ComboProductOption that BindPage bound, so the edit is saved
        // against that product.
        _gridProducts.CellEndEdit += (_, e) =>
        {
            if (_bindingCatalog || e.RowIndex < 0 || e.RowIndex >= _gridProducts.Rows.Count
                || _gridProducts.Columns[e.ColumnIndex].Name != "comboPrice")
            {
                return;
            }

            var row = _gridProducts.Rows[e.RowIndex];
            if (row.Tag is ComboProductOption p)
            {
                HandlePriceCellEdit(row, p);
            }
        };
        BuildSelectedGrid();
        _gridProducts.Margin = new Padding(0);
        _pager.Dock = DockStyle.Fill;
        _pager.Margin = new Padding(0, 6, 0, 0);
        // A page click loads that page. A page size change restarts at page 1, because the old
        // page number may not exist at the new size.
        _pager.PageRequested += async (_, p) => await LoadCatalogPageAsync(p).ConfigureAwait(true);
        _pager.PageSizeChanged += async (_, _) => await LoadCatalogPageAsync(1).ConfigureAwait(true);

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 7,
            Padding = new Padding(14, 12, 14, 8),
            Margin = new Padding(0),
        };
        // Rows from the top: header, image panel, selected-products label, selected grid at a
        // fixed 190 px, products header, catalog grid taking the rest, and pager.
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize)); // product image panel
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 190));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 78));
        layout.Controls.Add(header, 0, 0);
        layout.Controls.Add(_imagePanel, 0, 1);
        layout.Controls.Add(_lblSelected, 0, 2);
        layout.Controls.Add(_gridSelected, 0, 3);
        layout.Controls.Add(promoHeader, 0, 4);
        layout.Controls.Add(_gridProducts, 0, 5);
        layout.Controls.Add(_pager, 0, 6);

        var btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
        _btnSave.Click += async (_, _) => await SaveAsync().ConfigureAwait(true);
        var footer = DialogChromeHelper.BuildStandardFooter(_btnSave, btnCancel);
        var totalsHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 2, 8, 0) };
        totalsHost.Controls.Add(_lblTotals);
        // The standard footer's left cell is swapped for the totals label. This only happens when
        // the footer's first control is a TableLayoutPanel; otherwise the totals label is never
        // shown.
        if (footer.Controls.Count > 0 && footer.Controls[0] is TableLayoutPanel footerLayout)
        {
            var oldLeft = footerLayout.GetControlFromPosition(0, 0);
            if (oldLeft != null)
            {
                footerLayout.Controls.Remove(oldLeft);
                oldLeft.Dispose();
            }
            footerLayout.Controls.Add(totalsHost, 0, 0);
        }
        Controls.Add(layout);
        Controls.Add(footer);

        AcceptButton = _btnSave;
        CancelButton = btnCancel;
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);

        // The tick stops the timer first, so one pause in typing gives exactly one reload, always
        // from page 1.
        _searchTimer.Tick += async (_, _) =>
        {
            _searchTimer.Stop();
            await LoadCatalogPageAsync(1).ConfigureAwait(true);
        };
        _txtSearch.TextChanged += (_, _) =>
        {
            _searchTimer.Stop();
            _searchTimer.Start();
        };

        // A new pack defaults to a 30-day window ending 30 days from today; ApplyPack replaces
        // both dates when an existing pack's dates parse.
        _dtTo.Value = DateTime.Today.AddDays(30);

        // Async work still running after close checks IsDisposed before it touches the form.
        FormClosed += (_, _) =>
        {
            _searchTimer.Stop();
            _searchTimer.Dispose();
            _imgCache.Dispose();
        };

        // Loading waits for Shown so the window is already visible under the busy overlay. Exit
        // runs in finally, so the overlay is removed even if LoadAsync throws.
        Shown += async (_, _) =>
        {
            FormBusy.Enter(this, "Loading…");
            try
            {
                await LoadAsync().ConfigureAwait(true);
            }
            finally
            {
                FormBusy.Exit(this);
            }
        };
    }

    /// <summary>
    /// Two rows of six fixed-width columns: name, valid from and valid to in row 0, and the three
    /// visibility check boxes spanning columns 1 to 5 in row 1.
    /// </summary>
    private Control BuildHeader()
    {
        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 6,
            RowCount = 2,
            Margin = new Padding(0, 0, 0, 8),
            Padding = new Padding(0),
        };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 260));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));

        panel.Controls.Add(FieldLabel("Combo name"), 0, 0);
        panel.Controls.Add(_cmbCombo, 1, 0);
        panel.Controls.Add(FieldLabel("Valid from"), 2, 0);
        panel.Controls.Add(HideCalendarButton(_dtFrom), 3, 0);
        panel.Controls.Add(FieldLabel("Valid to"), 4, 0);
        panel.Controls.Add(HideCalendarButton(_dtTo), 5, 0);

        var visibility = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            AutoSize = true,
            Padding = new Padding(0),
            Margin = new Padding(0),
        };
        visibility.Controls.AddRange(new Control[] { _chkEcomm, _chkBilling, _chkActive });
        panel.Controls.Add(FieldLabel("Visibility"), 0, 1);
        panel.SetColumnSpan(visibility, 5);
        panel.Controls.Add(visibility, 1, 1);

        return panel;
    }

    /// <summary>
    /// One row: a fixed label, a search box that takes the free width, and a fixed-width grey hint
    /// on the right.
    /// </summary>
    private Control BuildProductsHeader()
    {
        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 3,
            RowCount = 1,
            Margin = new Padding(0, 10, 0, 6),
            Padding = new Padding(0),
        };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 280));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        panel.Controls.Add(FieldLabel("All products"), 0, 0);
        panel.Controls.Add(_txtSearch, 1, 0);
        panel.Controls.Add(new Label
        {
            Text = "Combo pack price saves to the product",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleRight,
            ForeColor = Color.FromArgb(110, 120, 135),
            Padding = new Padding(8, 0, 0, 0),
        }, 2, 0);
        return panel;
    }

    /// <summary>
    /// Rows of this grid are tagged with the line's key string, not the product. Each event looks
    /// the key up in _selected, so a row whose line is already gone is ignored.
    /// </summary>
    private void BuildSelectedGrid()
    {
        _lblSelected.Font = new Font(Font, FontStyle.Bold);
        _gridSelected.Dock = DockStyle.Fill;
        _gridSelected.Margin = new Padding(0);
        _gridSelected.AllowUserToAddRows = false;
        _gridSelected.AllowUserToDeleteRows = false;
        _gridSelected.AllowUserToResizeRows = false;
        _gridSelected.RowHeadersVisible = false;
        _gridSelected.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _gridSelected.MultiSelect = false;
        _gridSelected.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _gridSelected.RowTemplate.Height = 34;
        _gridSelected.EditMode = DataGridViewEditMode.EditOnEnter;
        _gridSelected.Columns.Add(new DataGridViewCheckBoxColumn
        {
            Name = "chk",
            HeaderText = "Keep",
            Width = 52,
            AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
        });
        _gridSelected.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "code",
            HeaderText = "Product code",
            ReadOnly = true,
            Width = 120,
            AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
        });
        _gridSelected.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "name",
            HeaderText = "Product",
            ReadOnly = true,
            FillWeight = 60f,
        });
        _gridSelected.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "qty",
            HeaderText = "Qty",
            Width = 70,
            AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
        });
        // Unlike the catalog, this price cell shows the line's EffectivePrice. Edits still go
        // through HandlePriceCellEdit and change the product's price.
        _gridSelected.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "comboPrice",
            HeaderText = "Combo pack price",
            Width = 130,
            AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
            DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight },
        });
        _gridSelected.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "lineTotal",
            HeaderText = "Total",
            ReadOnly = true,
            Width = 110,
            AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
            DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight },
        });
        _gridSelected.CurrentCellDirtyStateChanged += (_, _) =>
        {
            if (!_gridSelected.IsCurrentCellDirty)
            {
                return;
            }

            if (_gridSelected.CurrentCell is DataGridViewCheckBoxCell)
            {
                _gridSelected.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
        };
        _gridSelected.CellValueChanged += (_, e) =>
        {
            if (_bindingCatalog || e.RowIndex < 0 || e.RowIndex >= _gridSelected.Rows.Count)
            {
                return;
            }

            var row = _gridSelected.Rows[e.RowIndex];
            if (row.Tag is not string key || !_selected.TryGetValue(key, out var line))
            {
                return;
            }

            var col = _gridSelected.Columns[e.ColumnIndex].Name;
            // Unticking Keep removes the line at once, but the grid rebuild is deferred with
            // BeginInvoke. Rebuilding inside this handler would clear the rows while the grid is
            // still raising the event for one of them.
            if (col == "chk" && row.Cells["chk"].Value is bool keep && !keep)
            {
                _selected.Remove(key);
                BeginInvoke(() =>
                {
                    SyncCatalogRow(key);
                    RefreshSelectedGrid();
                    UpdateTotals();
                });
                return;
            }

            // The quantity is parsed and written back normalised while the flag is set, so the
            // write does not fire this branch again. For example "2.50" shows as "2.5", and "" or
            // "abc" becomes "1". SyncCatalogRow then mirrors the quantity onto the catalog row if
            // it is on the current page.
            if (col == "qty")
            {
                line.Qty = ParseQty(row.Cells["qty"].Value);
                _bindingCatalog = true;
                row.Cells["qty"].Value = line.Qty.ToString("0.##", CultureInfo.InvariantCulture);
                row.Cells["lineTotal"].Value =
                    (line.Qty * line.EffectivePrice).ToString("0.##", CultureInfo.InvariantCulture);
                _bindingCatalog = false;
                SyncCatalogRow(key);
                UpdateTotals();
                return;
            }
        };
        _gridSelected.CellEndEdit += (_, e) =>
        {
            if (_bindingCatalog || e.RowIndex < 0 || e.RowIndex >= _gridSelected.Rows.Count
                || _gridSelected.Columns[e.ColumnIndex].Name != "comboPrice")
            {
                return;
            }

            var row = _gridSelected.Rows[e.RowIndex];
            if (row.Tag is string key && _selected.TryGetValue(key, out var line))
            {
                HandlePriceCellEdit(row, line.Product);
            }
        };
    }

    /// <summary>
    /// Rebuilds every row from _selected while the flag is set. It is called after each change in
    /// membership and after BindPage sees a master price change.
    /// </summary>
    private void RefreshSelectedGrid()
    {
        _bindingCatalog = true;
        _gridSelected.Rows.Clear();
        foreach (var line in _selected.Values)
        {
            var idx = _gridSelected.Rows.Add();
            var row = _gridSelected.Rows[idx];
            row.Tag = line.Product.Key;
            // Every row starts ticked; unticking is the only way to remove a line from this grid.
            row.Cells["chk"].Value = true;
            row.Cells["code"].Value = line.Product.ItemCode;
            FillSelectedRow(row, line);
        }

        // Mono begins editing the first row's check box (EditOnEnter) as the row is added, before
        // it is ticked above, and its EndEdit writes that untouched "unchecked" back, dropping the
        // line; cancelling the untouched edit keeps the values set here.
        _gridSelected.CancelEdit();
        _bindingCatalog = false;
        _lblSelected.Text = $"Selected products ({_selected.Count}) — from all pages; untick to remove";
    }

    /// <summary>
    /// Formats one selected row from its line. For example qty 2 at effective price 49.5 shows the
    /// total "99", because "0.##" drops the trailing zeros.
    /// </summary>
    private void FillSelectedRow(DataGridViewRow row, ComboLineState line)
    {
        var p = line.Product;
        // The name reads "category · product", or just the product when there is no category.
        var category = string.IsNullOrWhiteSpace(p.CategoryName) ? p.ProductName : $"{p.CategoryName} · {p.ProductName}";
        row.Cells["name"].Value = line.HasMasterPrice ? category : $"{category}  ({MissingPriceTag})";
        row.Cells["name"].Style.ForeColor = line.HasMasterPrice ? Color.Empty : MissingPriceColor;
        row.Cells["comboPrice"].Style.ForeColor = line.HasMasterPrice ? Color.Empty : MissingPriceColor;
        row.Cells["qty"].Value = line.Qty.ToString("0.##", CultureInfo.InvariantCulture);
        row.Cells["comboPrice"].Value = line.EffectivePrice.ToString("0.##", CultureInfo.InvariantCulture);
        row.Cells["lineTotal"].Value =
            (line.Qty * line.EffectivePrice).ToString("0.##", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Repaints every row for one key in both grids while the flag is set. Catalog rows refill from
    /// their own tag; selected rows refill only while the key is still in _selected. It is used
    /// after quantity changes and price saves, and to restore a cell after rejected price input.
    /// </summary>
    private void SyncCatalogRow(string key)
    {
        _bindingCatalog = true;
        foreach (DataGridViewRow row in _gridProducts.Rows)
        {
            if (row.Tag is not ComboProductOption p || !string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            FillCatalogRow(row, p);
        }

        foreach (DataGridViewRow row in _gridSelected.Rows)
        {
            if (row.Tag is not string rowKey || !string.Equals(rowKey, key, StringComparison.OrdinalIgnoreCase)
                || !_selected.TryGetValue(key, out var line))
            {
                continue;
            }

            FillSelectedRow(row, line);
        }

        _bindingCatalog = false;
    }

    /// <summary>
    /// The tick reflects membership in _selected, so ticks carry across page changes and searches.
    /// Qty and total are blank for products that are not selected.
    /// </summary>
    private void FillCatalogRow(DataGridViewRow row, ComboProductOption p)
    {
        var inSelection = _selected.TryGetValue(p.Key, out var line);
        row.Cells["chk"].Value = inSelection;
        var category = string.IsNullOrWhiteSpace(p.CategoryName) ? p.ProductName : $"{p.CategoryName} · {p.ProductName}";
        var noPrice = inSelection && line != null && !line.HasMasterPrice;
        row.Cells["name"].Value = noPrice ? $"{category}  ({MissingPriceTag})" : category;
        row.Cells["name"].Style.ForeColor = noPrice ? MissingPriceColor : Color.Empty;
        // The quantity can only be typed once the product is ticked, which keeps ApplyRowQty from
        // running for products that are not in the pack.
        row.Cells["qty"].ReadOnly = !inSelection;
        row.Cells["qty"].Value = inSelection && line != null
            ? line.Qty.ToString("0.##", CultureInfo.InvariantCulture)
            : "";
        // This column shows the product's own ComboPackPrice, while the selected grid shows the
        // line's EffectivePrice.
        row.Cells["comboPrice"].Value = p.ComboPackPrice.ToString("0.##", CultureInfo.InvariantCulture);
        row.Cells["lineTotal"].Value = inSelection && line != null
            ? (line.Qty * line.EffectivePrice).ToString("0.##", CultureInfo.InvariantCulture)
            : "";
    }

    /// <summary>
    /// Turns a typed quantity into a decimal; ApplyRowQty and the selected grid's qty edit both use
    /// it.
    /// </summary>
    private static decimal ParseQty(object? value)
    {
        // Thousands separators are stripped before parsing, and the invariant culture is tried
        // first, then the current one.
        var text = Convert.ToString(value, CultureInfo.CurrentCulture)?.Trim().Replace(",", "") ?? "";
        if (!decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var qty)
            && !decimal.TryParse(text, NumberStyles.Any, CultureInfo.CurrentCulture, out qty))
        {
            qty = 0;
        }

        // Zero, negative and unparsable input all become 1, so a line always has a positive
        // quantity. For example "0" gives 1, "0.5" gives 0.5 and "1,200" gives 1200.
        return qty > 0 ? qty : 1;
    }

    /// <summary>
    /// Puts the picker in a host panel and makes it 40 px wider than the host, so its right edge
    /// with the drop-down button is clipped from view.
    /// </summary>
    private static Control HideCalendarButton(DateTimePicker picker)
    {
        var host = new Panel
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 4, 8, 4),
            Padding = new Padding(0),
        };
        picker.Dock = DockStyle.None;
        picker.Margin = new Padding(0);
        void Resize()
        {
            if (host.IsDisposed || picker.IsDisposed)
            {
                return;
            }

            // The height never drops below 24 px. The bounds are set again on each host resize and
            // when the host's handle is created.
            picker.SetBounds(0, 0, host.ClientSize.Width + 40, Math.Max(24, host.ClientSize.Height));
        }

        host.Resize += (_, _) => Resize();
        host.HandleCreated += (_, _) => Resize();
        host.Controls.Add(picker);
        return host;
    }

    /// <summary>
    /// Left-aligned label that fills its layout cell, used for the header captions.
    /// </summary>
    private static Label FieldLabel(string text) =>
        new()
        {
            Text = text,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = false,
            Padding = new Padding(0, 0, 8, 0),
        };

    /// <summary>
    /// The order matters: lookups come first because ApplyPack selects the combo by id among the
    /// loaded items. The pack comes next, then RefreshSelectedGrid shows its lines, and then
    /// catalog page 1 is loaded, whose BindPage refreshes prices on matching selected lines.
    /// </summary>
    private async Task LoadAsync()
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        var lookups = await _api.GetAsync("/combos/lookups").ConfigureAwait(true);
        if (!lookups.Success || lookups.Data is not { } look)
        {
            // If the lookups fail, a warning is shown and nothing else loads, including the pack
            // and the catalog.
            MessageBox.Show(this, lookups.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        _cmbCombo.Items.Clear();
        // Masters without a positive id or with a blank name are skipped.
        if (look.TryGetProperty("comboMasters", out var masters) && masters.ValueKind == JsonValueKind.Array)
        {
            foreach (var m in masters.EnumerateArray())
            {
                var id = JsonInt(m, "comboMasterId");
                var name = JsonString(m, "comboName");
                if (id <= 0 || string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                _cmbCombo.Items.Add(new ComboNameItem(id, name));
            }
        }

        // The first combo is the default. For a new pack the preselected master replaces it if it
        // is in the list; otherwise the first item stays.
        if (_cmbCombo.Items.Count > 0)
        {
            _cmbCombo.SelectedIndex = 0;
        }

        if (_packId <= 0 && _preselectMasterId > 0)
        {
            for (var i = 0; i < _cmbCombo.Items.Count; i++)
            {
                if (_cmbCombo.Items[i] is ComboNameItem cn && cn.Id == _preselectMasterId)
                {
                    _cmbCombo.SelectedIndex = i;
                    break;
                }
            }
        }

        if (_packId > 0)
        {
            var packResp = await _api.GetAsync($"/combos/packs/{_packId}").ConfigureAwait(true);
            if (packResp.Success && packResp.Data is { } packJson)
            {
                ApplyPack(packJson);
                // The image preview is requested only when the pack reports an image flag or an
                // image path.
                if (JsonBool(packJson, "hasImage") || JsonString(packJson, "imagePath").Length > 0)
                {
                    await _imagePanel.LoadPreviewAsync().ConfigureAwait(true);
                }
            }
        }

        RefreshSelectedGrid();
        await LoadCatalogPageAsync(1).ConfigureAwait(true);
        UpdateTotals();
    }

    /// <summary>
    /// Copies an existing pack into the header controls and rebuilds _selected from its lines.
    /// </summary>
    private void ApplyPack(JsonElement pack)
    {
        var masterId = JsonInt(pack, "comboMasterId");
        for (var i = 0; i < _cmbCombo.Items.Count; i++)
        {
            if (_cmbCombo.Items[i] is ComboNameItem cn && cn.Id == masterId)
            {
                _cmbCombo.SelectedIndex = i;
                break;
            }
        }

        // Dates are parsed with the current culture; a value that does not parse leaves the picker
        // at its default.
        if (DateTime.TryParse(JsonString(pack, "validFrom"), out var from))
        {
            _dtFrom.Value = from;
        }

        if (DateTime.TryParse(JsonString(pack, "validTo"), out var to))
        {
            _dtTo.Value = to;
        }

        _chkEcomm.Checked = JsonBool(pack, "showOnEcommerce");
        _chkBilling.Checked = JsonBool(pack, "showOnBilling");
        // A missing isActive counts as active, while missing visibility flags count as unchecked.
        _chkActive.Checked = JsonBool(pack, "isActive", fallback: true);

        // Lines without a kind or a positive product id are skipped. Keys are built the same way
        // as in ParseProduct, so catalog rows match these lines.
        _selected.Clear();
        if (pack.TryGetProperty("lines", out var lines) && lines.ValueKind == JsonValueKind.Array)
        {
            foreach (var line in lines.EnumerateArray())
            {
                var kind = JsonString(line, "productKind");
                var pid = JsonInt(line, "productId");
                if (string.IsNullOrWhiteSpace(kind) || pid <= 0)
                {
                    continue;
                }

                var key = $"{kind}:{pid}";
                // The line's stored price is comboPackPrice, or unitPrice when that is zero or
                // less.
                var storedLine = JsonDec(line, "comboPackPrice");
                if (storedLine <= 0)
                {
                    storedLine = JsonDec(line, "unitPrice");
                }

                // When productComboPackPrice is present, it wins even if it is 0. Otherwise the
                // stored price stands in. For example comboPackPrice 0 and unitPrice 80 with no
                // product field give 80 for both.
                var masterPrice = line.TryGetProperty("productComboPackPrice", out _)
                    ? JsonDec(line, "productComboPackPrice")
                    : storedLine;
                // The ecommerce display price falls back to ecommUnitPrice when it is zero or
                // less; a missing quantity, or one of zero or less, becomes 1.
                var actual = JsonDec(line, "ecommDisplayPrice");
                if (actual <= 0)
                {
                    actual = JsonDec(line, "ecommUnitPrice");
                }

                _selected[key] = new ComboLineState
                {
                    Product = new ComboProductOption
                    {
                        Key = key,
                        ProductKind = kind,
                        ProductId = pid,
                        ItemCode = JsonString(line, "itemCode"),
                        ProductName = JsonString(line, "productName"),
                        CategoryName = JsonString(line, "categoryName"),
                        ComboPackPrice = masterPrice,
                        EcommDisplayPrice = actual,
                        Cost = JsonDec(line, "unitCost"),
                    },
                    Qty = JsonDec(line, "qty") > 0 ? JsonDec(line, "qty") : 1,
                    StoredUnitPrice = storedLine,
                };
            }
        }
    }

    /// <summary>
    /// Pending price saves are flushed first so the page reflects them. BindPage copies catalog
    /// prices onto selected lines, so a page read before a save finished would put the older price
    /// back.
    /// </summary>
    private async Task LoadCatalogPageAsync(int page)
    {
        await FlushPendingPriceEditsAsync().ConfigureAwait(true);
        // The sequence number is taken after the flush, so a newer load that starts during the
        // flush supersedes this one.
        var run = ++_catalogLoadSeq;
        page = Math.Max(1, page);
        // The query sends a page of at least 1 and a page size of at least 1, and adds search only
        // when the trimmed text is not empty.
        var req = new Dictionary<string, string>
        {
            ["page"] = page.ToString(CultureInfo.InvariantCulture),
            ["pageSize"] = Math.Max(1, _pager.PageSize).ToString(CultureInfo.InvariantCulture),
        };
        var search = _txtSearch.Text.Trim();
        if (search.Length > 0)
        {
            req["search"] = search;
        }

        _api.SetBearerToken(SessionContext.BearerToken);
        var resp = await _api.GetAsync("/combos/catalog", default, req).ConfigureAwait(true);
        if (run != _catalogLoadSeq || IsDisposed)
        {
            return;
        }

        if (!resp.Success || resp.Data is not { } data)
        {
            MessageBox.Show(
                this,
                string.IsNullOrWhiteSpace(resp.Message) ? "Could not load products." : resp.Message,
                Text,
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }

        // The count is read from "totalCount" or "total". The page number is taken from the
        // response, with a minimum of 1.
        var totalCount = JsonInt(data, "totalCount", "total");
        var respPage = Math.Max(1, JsonInt(data, "page"));
        var parsed = new List<ComboProductOption>();
        if (data.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
        {
            foreach (var row in items.EnumerateArray())
            {
                var p = ParseProduct(row);
                if (p != null)
                {
                    parsed.Add(p);
                }
            }
        }

        if (run != _catalogLoadSeq || IsDisposed)
        {
            return;
        }

        BindPage(parsed, respPage);
        _pager.SetPageInfo(respPage, 1, totalCount);
    }

    /// <summary>
    /// Rows without a kind or a positive id give null and are dropped. Each field accepts a
    /// camelCase or a PascalCase name, and a row counts as having an image from either the flag or
    /// a non-empty image path.
    /// </summary>
    private static ComboProductOption? ParseProduct(JsonElement row)
    {
        var kind = JsonString(row, "productKind");
        var productId = JsonInt(row, "productId");
        if (string.IsNullOrWhiteSpace(kind) || productId <= 0)
        {
            return null;
        }

        return new ComboProductOption
        {
            Key = $"{kind}:{productId}",
            ProductKind = kind,
            ProductId = productId,
            ItemCode = JsonString(row, "itemCode", "ItemCode"),
            ProductName = JsonString(row, "productName", "ProductName"),
            CategoryName = JsonString(row, "categoryName", "CategoryName"),
            Mrp = JsonDec(row, "mrp", "Mrp"),
            ComboPackPrice = JsonDec(row, "comboPackPrice", "ComboPackPrice"),
            EcommDisplayPrice = JsonDec(row, "ecommDisplayPrice", "EcommDisplayPrice"),
            Cost = JsonDec(row, "cost", "Cost"),
            HasImage = JsonBool(row, false, "hasImage", "HasImage")
                || JsonString(row, "imagePath", "ImagePath").Length > 0,
        };
    }

    /// <summary>
    /// Fills the catalog grid for one page and brings matching selected lines up to date with the
    /// catalog figures.
    /// </summary>
    private void BindPage(IReadOnlyList<ComboProductOption> rows, int page)
    {
        _bindingCatalog = true;
        _gridProducts.Rows.Clear();
        // Row numbering continues across pages. For example page 3 with page size 25 starts at 51.
        var sno = (Math.Max(1, page) - 1) * Math.Max(1, _pager.PageSize) + 1;
        var masterChanged = false;
        foreach (var p in rows)
        {
            // The selected grid prices from the combo master, so keep it in step with the catalog
            // row it came from — otherwise Save would send the stale figure and undo the edit.
            if (_selected.TryGetValue(p.Key, out var selectedLine))
            {
                if (selectedLine.Product.ComboPackPrice != p.ComboPackPrice)
                {
                    masterChanged = true;
                }

                selectedLine.Product.ComboPackPrice = p.ComboPackPrice;
                // The display price is only replaced when the catalog has a positive figure, while
                // cost is always replaced.
                if (p.EcommDisplayPrice > 0)
                {
                    selectedLine.Product.EcommDisplayPrice = p.EcommDisplayPrice;
                }

                selectedLine.Product.Cost = p.Cost;
            }

            var idx = _gridProducts.Rows.Add();
            var row = _gridProducts.Rows[idx];
            row.Tag = p;
            row.Cells["sno"].Value = sno++;
            row.Cells["code"].Value = p.ItemCode;
            FillCatalogRow(row, p);
            // Each thumbnail loads in the background and fills its cell when it arrives.
            if (p.HasImage)
            {
                _ = LoadProductThumbAsync(row, p);
            }
        }

        _bindingCatalog = false;
        // The selected grid is rebuilt only when a master price differed, but totals are always
        // recomputed because display price or cost may have changed.
        if (masterChanged)
        {
            RefreshSelectedGrid();
        }

        UpdateTotals();
    }

    /// <summary>
    /// An "Organic" product passes its id as the first cache argument and a "Finished" product as
    /// the second; any other kind passes 0 for both.
    /// </summary>
    private async Task LoadProductThumbAsync(DataGridViewRow row, ComboProductOption product)
    {
        var masterId = string.Equals(product.ProductKind, "Organic", StringComparison.OrdinalIgnoreCase)
            ? product.ProductId
            : 0;
        var finId = string.Equals(product.ProductKind, "Finished", StringComparison.OrdinalIgnoreCase)
            ? product.ProductId
            : 0;
        var thumb = await _imgCache.GetAsync(masterId, finId, true).ConfigureAwait(true);
        // A later BindPage may have removed the row by the time the image arrives; a detached row
        // has no DataGridView and is skipped.
        if (thumb == null || row.DataGridView == null)
        {
            return;
        }

        try
        {
            row.Cells["img"].Value = thumb;
        }
        catch
        {
            // grid may have refreshed
        }
    }

    /// <summary>
    /// Adds or removes the ticked catalog product. It is called from the catalog's CellValueChanged
    /// after the check box commit.
    /// </summary>
    private void ToggleRow(int rowIndex)
    {
        if (rowIndex < 0 || rowIndex >= _gridProducts.Rows.Count)
        {
            return;
        }

        if (_gridProducts.Rows[rowIndex].Tag is not ComboProductOption p)
        {
            return;
        }

        var checkedNow = _gridProducts.Rows[rowIndex].Cells["chk"].Value is bool b && b;
        if (checkedNow)
        {
            // Re-ticking a product already in the selection keeps its existing line and quantity;
            // a new line starts at qty 1.
            if (!_selected.ContainsKey(p.Key))
            {
                _selected[p.Key] = new ComboLineState { Product = p, Qty = 1m };
            }
            _gridProducts.Rows[rowIndex].Selected = true;
        }
        else
        {
            _selected.Remove(p.Key);
        }

        // The row is refilled while the flag is set so these writes do not fire CellValueChanged
        // back into this method.
        _bindingCatalog = true;
        FillCatalogRow(_gridProducts.Rows[rowIndex], p);
        _bindingCatalog = false;
        RefreshSelectedGrid();
        UpdateTotals();
    }

    /// <summary>
    /// Applies a quantity typed in the catalog. Products that are not selected are ignored, because
    /// their line does not exist.
    /// </summary>
    private void ApplyRowQty(int rowIndex)
    {
        if (rowIndex < 0 || rowIndex >= _gridProducts.Rows.Count)
        {
            return;
        }

        if (_gridProducts.Rows[rowIndex].Tag is not ComboProductOption p)
        {
            return;
        }

        if (!_selected.TryGetValue(p.Key, out var line))
        {
            return;
        }

        line.Qty = ParseQty(_gridProducts.Rows[rowIndex].Cells["qty"].Value);
        SyncCatalogRow(p.Key);
        UpdateTotals();
    }

    /// <summary>
    /// Sums over every selected line, not only the current page. For example 2 × combo 40 with
    /// actual 50 shows Combo 80, Actual 100, Saving 20.
    /// </summary>
    private void UpdateTotals()
    {
        decimal combo = 0, actual = 0, cost = 0;
        var missing = 0;
        foreach (var line in _selected.Values)
        {
            combo += line.Qty * line.EffectivePrice;
            actual += line.Qty * line.Product.EcommDisplayPrice;
            cost += line.Qty * line.Product.Cost;
            if (!line.HasMasterPrice)
            {
                missing++;
            }
        }

        // Saving is the actual total minus the combo total, so it is negative when the combo costs
        // more.
        var saving = actual - combo;
        var flag = missing > 0 ? $"   {MissingPriceTag}: {missing}" : "";
        _lblTotals.Text = $"Items: {_selected.Count}   Combo: {combo:0.##}   Actual: {actual:0.##}   Saving: {saving:0.##}   Cost: {cost:0.##}{flag}";
    }

    // Reads a combo-pack-price cell, normalises it, and when it changed saves the value straight
    // to the product.
    private void HandlePriceCellEdit(DataGridViewRow row, ComboProductOption p)
    {
        // Thousands separators are stripped and the invariant culture is tried before the current
        // one, the same as for quantities.
        var text = Convert.ToString(row.Cells["comboPrice"].Value, CultureInfo.CurrentCulture)?.Trim().Replace(",", "") ?? "";
        decimal price;
        // An empty cell means a price of 0 and is saved like any other value.
        if (text.Length == 0)
        {
            price = 0m;
        }
        else if (!decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out price)
            && !decimal.TryParse(text, NumberStyles.Any, CultureInfo.CurrentCulture, out price))
        {
            SyncCatalogRow(p.Key);
            MessageBox.Show(this, "Enter a valid combo pack price.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Bad or negative input restores the cell from the model and shows a message; no request
        // is sent.
        if (price < 0)
        {
            SyncCatalogRow(p.Key);
            MessageBox.Show(this, "Combo pack price cannot be negative.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Rounded to cents with decimal.Round's default to-even midpoint rule, so "12.345" becomes
        // 12.34 and "12.355" becomes 12.36.
        price = decimal.Round(price, 2);
        if (price == p.ComboPackPrice)
        {
            // Nothing to save — put the plain figure back over the cell's "(No combo price)" text.
            BeginInvoke(() => SyncCatalogRow(p.Key));
            return;
        }

        // The old price is kept so a failed save can roll back to it.
        var key = p.Key;
        var previous = p.ComboPackPrice;
        SetMasterPrice(key, price, p);   // optimistic — show it right away

        // The new save awaits whatever save is already queued for this product and then becomes
        // the queued one. ForgetWhenDoneAsync removes the entry once it finishes.
        _pendingPrice.TryGetValue(key, out var prior);
        var save = CommitComboPriceAsync(prior ?? Task.CompletedTask, p, price, previous);
        _pendingPrice[key] = save;
        _ = ForgetWhenDoneAsync(key, save);
    }

    /// <summary>
    /// Removes a finished save from _pendingPrice only if it is still the latest one for its key. A
    /// newer save queued behind it stays, so the flush keeps waiting for it.
    /// </summary>
    private async Task ForgetWhenDoneAsync(string key, Task task)
    {
        try
        {
            await task.ConfigureAwait(true);
        }
        catch
        {
            // surfaced by the commit itself
        }

        // This runs on the UI thread through ConfigureAwait(true), so it never races other edits
        // of the dictionary.
        if (_pendingPrice.TryGetValue(key, out var current) && ReferenceEquals(current, task))
        {
            _pendingPrice.Remove(key);
        }
    }

    /// <summary>
    /// Sends one product's combo pack price and then reconciles the shown price with the outcome.
    /// </summary>
    private async Task CommitComboPriceAsync(Task prior, ComboProductOption p, decimal price, decimal previous)
    {
        // Wait for the previous save of this product so this one lands after it.
        try
        {
            await prior.ConfigureAwait(true);
        }
        catch
        {
            // reported by that save
        }

        // If the form closed while this save waited its turn, the request is never sent.
        if (IsDisposed)
        {
            return;
        }

        _api.SetBearerToken(SessionContext.BearerToken);
        var body = new
        {
            productKind = p.ProductKind,
            productId = p.ProductId,
            comboPackPrice = price,
        };
        var resp = await _api.PutJsonAsync("/combos/catalog-price", body).ConfigureAwait(true);
        if (IsDisposed)
        {
            return;
        }

        // True when the shown price is still the one this save sent, meaning no later edit has
        // changed it.
        var unchangedSinceStart = CurrentMasterPrice(p.Key, p) == price;
        // On failure the old price is restored only if nothing newer was typed; otherwise the
        // newer edit stands and its own save decides. The message names the product because the
        // failure can surface after the user has moved on.
        if (!resp.Success)
        {
            if (unchangedSinceStart)
            {
                SetMasterPrice(p.Key, previous, p);
            }

            MessageBox.Show(
                this,
                (string.IsNullOrWhiteSpace(resp.Message) ? "Could not update combo pack price." : resp.Message)
                    + $"\n\n{p.ItemCode} — {p.ProductName}",
                Text,
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }

        // Anything typed while the save was in flight has already queued its own PUT on top of this
        // one, so only reflect the saved value while the cells are still showing it.
        if (unchangedSinceStart && resp.Data is { } saved && saved.TryGetProperty("comboPackPrice", out _))
        {
            // The value returned by the server replaces the sent one, for example if the server
            // rounded it differently.
            SetMasterPrice(p.Key, JsonDec(saved, "comboPackPrice"), p);
        }
    }

    /// <summary>
    /// Returns the price held by the selected line when the product is selected, otherwise the
    /// passed product's own price.
    /// </summary>
    private decimal CurrentMasterPrice(string key, ComboProductOption fallback) =>
        _selected.TryGetValue(key, out var line) ? line.Product.ComboPackPrice : fallback.ComboPackPrice;

    // Reflects the combo pack price everywhere the product is shown without re-reading the master.
    private void SetMasterPrice(string key, decimal price, ComboProductOption source)
    {
        source.ComboPackPrice = price;
        // The selected line may hold a separate product object, for example one built by
        // ApplyPack, so every copy for this key is updated.
        if (_selected.TryGetValue(key, out var line))
        {
            line.Product.ComboPackPrice = price;
        }

        // Catalog rows for this key get the price too, which covers duplicates and objects other
        // than the source.
        foreach (DataGridViewRow row in _gridProducts.Rows)
        {
            if (row.Tag is ComboProductOption cp && string.Equals(cp.Key, key, StringComparison.OrdinalIgnoreCase))
            {
                cp.ComboPackPrice = price;
            }
        }

        // The cells are repainted once the current grid event has finished.
        if (IsHandleCreated)
        {
            BeginInvoke(() =>
            {
                if (IsDisposed)
                {
                    return;
                }

                SyncCatalogRow(key);
                UpdateTotals();
            });
        }
    }

    // Finishes any in-flight cell edit and waits out the saves it set off, so the save below sees
    // the price the user last typed instead of whatever was saved when they clicked Save.
    private async Task FlushPendingPriceEditsAsync()
    {
        // Ending an active edit raises CellEndEdit, which may queue one more price save before the
        // wait below starts.
        if (_gridProducts.IsCurrentCellInEditMode)
        {
            _gridProducts.EndEdit();
        }

        if (_gridSelected.IsCurrentCellInEditMode)
        {
            _gridSelected.EndEdit();
        }

        // The loop ends only once ForgetWhenDoneAsync has removed every finished save, so saves
        // queued while waiting are also awaited.
        while (_pendingPrice.Count > 0)
        {
            try
            {
                await Task.WhenAll(_pendingPrice.Values.ToArray()).ConfigureAwait(true);
            }
            catch
            {
                // the failing save already reported itself
            }

            // A save finishing right as we looked may have left one more queued behind it.
            await Task.Yield();
        }
    }

    /// <summary>
    /// Shows a modal summary of the pack and returns true only when Submit is clicked; Back leaves
    /// the dialog open unchanged.
    /// </summary>
    private bool ConfirmSaveSummary(string comboName)
    {
        var lines = _selected.Values.ToList();
        var missingCount = lines.Count(l => !l.HasMasterPrice);

        using var preview = new Form();
        preview.Text = "Combo pack summary";
        preview.StartPosition = FormStartPosition.CenterParent;
        preview.FormBorderStyle = FormBorderStyle.Sizable;
        preview.MinimizeBox = false;
        preview.MaximizeBox = true;
        preview.ShowInTaskbar = false;
        DialogChromeHelper.ApplyPopupWindowSize(preview, 900, 560, 700, 420);

        var lblInfo = new Label
        {
            Dock = DockStyle.Top,
            AutoSize = false,
            Height = missingCount > 0 ? 64 : 40,
            Text = $"Combo: {comboName}   ·   Valid {_dtFrom.Value:dd-MM-yyyy} to {_dtTo.Value:dd-MM-yyyy}   ·   Products: {lines.Count}"
                + (missingCount > 0
                    ? $"\n{missingCount} product(s) have no combo pack price in the product master (blank or 0) — marked \"{MissingPriceTag}\"."
                    : ""),
            Padding = new Padding(14, 12, 14, 4),
        };
        if (missingCount > 0)
        {
            lblInfo.ForeColor = MissingPriceColor;
        }

        var gridPreview = new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            GridLines = true,
            HeaderStyle = ColumnHeaderStyle.Nonclickable,
        };
        gridPreview.Columns.Add("Product code", 120);
        gridPreview.Columns.Add("Product", 280);
        gridPreview.Columns.Add("Actual price", 110, HorizontalAlignment.Right);
        gridPreview.Columns.Add("Combo pack price", 130, HorizontalAlignment.Right);
        gridPreview.Columns.Add("Qty", 70, HorizontalAlignment.Right);
        gridPreview.Columns.Add("Total", 110, HorizontalAlignment.Right);

        // The totals are computed the same way as UpdateTotals, without cost.
        decimal combo = 0, actual = 0;
        foreach (var line in lines)
        {
            var p = line.Product;
            var lineTotal = line.Qty * line.EffectivePrice;
            combo += lineTotal;
            actual += line.Qty * p.EcommDisplayPrice;
            var item = new ListViewItem(p.ItemCode);
            item.SubItems.Add(line.HasMasterPrice ? p.ProductName : $"{p.ProductName}  ({MissingPriceTag})");
            item.SubItems.Add(p.EcommDisplayPrice.ToString("0.00", CultureInfo.InvariantCulture));
            // "Not set (0)" appears only for lines with no master price and an effective price of
            // 0; any other line shows its effective price.
            item.SubItems.Add(line.HasMasterPrice || line.EffectivePrice > 0
                ? line.EffectivePrice.ToString("0.00", CultureInfo.InvariantCulture)
                : "Not set (0)");
            item.SubItems.Add(line.Qty.ToString("0.##", CultureInfo.InvariantCulture));
            item.SubItems.Add(lineTotal.ToString("0.00", CultureInfo.InvariantCulture));
            if (!line.HasMasterPrice)
            {
                item.ForeColor = MissingPriceColor;
            }

            gridPreview.Items.Add(item);
        }

        var lblTotals = new Label
        {
            Dock = DockStyle.Bottom,
            AutoSize = false,
            Height = 34,
            Text = $"Actual total: {actual:0.00}   Combo total: {combo:0.00}   Saving: {actual - combo:0.00}",
            Padding = new Padding(14, 6, 14, 0),
            Font = new Font(Font, FontStyle.Bold),
        };

        var previewHost = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(14, 0, 14, 4),
        };
        previewHost.Controls.Add(gridPreview);
        var btnPreviewSubmit = new Button { Text = "Submit", DialogResult = DialogResult.OK };
        var btnPreviewBack = new Button { Text = "Back", DialogResult = DialogResult.Cancel };
        var footer = DialogChromeHelper.BuildStandardFooter(btnPreviewSubmit, btnPreviewBack);

        // The fill host is added first and the docked edges after it. WinForms docks the
        // later-added edges first, so the list only takes the space that is left.
        preview.Controls.Add(previewHost);
        preview.Controls.Add(lblTotals);
        preview.Controls.Add(footer);
        preview.Controls.Add(lblInfo);
        preview.AcceptButton = btnPreviewSubmit;
        preview.CancelButton = btnPreviewBack;
        ThemeEngine.ApplyTheme(preview, SessionContext.CurrentTheme);
        return preview.ShowDialog(this) == DialogResult.OK;
    }

    /// <summary>
    /// Flushes price edits, validates, confirms the summary, then saves the pack and its image.
    /// </summary>
    private async Task SaveAsync()
    {
        // Save is disabled during the flush so a second click cannot start another flush. It is
        // enabled again even if the flush throws.
        _btnSave.Enabled = false;
        try
        {
            await FlushPendingPriceEditsAsync().ConfigureAwait(true);
        }
        finally
        {
            _btnSave.Enabled = true;
        }

        if (IsDisposed)
        {
            return;
        }

        if (_cmbCombo.SelectedItem is not ComboNameItem cn)
        {
            MessageBox.Show(this, "Select a combo pack name.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Only the date parts are compared, so a single-day pack is allowed.
        if (_dtTo.Value.Date < _dtFrom.Value.Date)
        {
            MessageBox.Show(this, "Valid to date must be on or after valid from.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (!_chkEcomm.Checked && !_chkBilling.Checked)
        {
            MessageBox.Show(this, "Choose ecommerce, billing, or both.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (_selected.Count == 0)
        {
            MessageBox.Show(this, "Pick at least one product.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (!ConfirmSaveSummary(cn.Name))
        {
            return;
        }

        // Dates are sent as yyyy-MM-dd in the invariant culture. Each line sends its
        // EffectivePrice as comboPackPrice, with unitPrice and productComboPackPrice sent as null.
        var payload = new
        {
            comboMasterId = cn.Id,
            validFrom = _dtFrom.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            validTo = _dtTo.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            showOnEcommerce = _chkEcomm.Checked,
            showOnBilling = _chkBilling.Checked,
            isActive = _chkActive.Checked,
            lines = _selected.Values.Select(l => new
            {
                productKind = l.Product.ProductKind,
                productId = l.Product.ProductId,
                qty = l.Qty,
                unitPrice = (int?)null,
                comboPackPrice = l.EffectivePrice,
                productComboPackPrice = (int?)null,
                ecommDisplayPrice = l.Product.EcommDisplayPrice,
            }).ToArray(),
        };

        _api.SetBearerToken(SessionContext.BearerToken);
        FormBusy.Enter(this, "Saving…");
        try
        {
            var resp = _packId > 0
                ? await _api.PutJsonAsync($"/combos/packs/{_packId}", payload).ConfigureAwait(true)
                : await _api.PostJsonAsync("/combos/packs", payload).ConfigureAwait(true);
            // On failure the server's message is shown and the dialog stays open with its edits
            // intact.
            if (!resp.Success)
            {
                MessageBox.Show(this, resp.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var packId = _packId;
            // A new pack takes its id from comboPackId in the response; without a positive id the
            // image sync is skipped.
            if (packId <= 0 && resp.Data is { } data)
            {
                packId = JsonInt(data, "comboPackId");
            }

            if (packId > 0)
            {
                var img = await ProductImageUploadHelper.SyncAsync(_api, "combo-packs", packId, _imagePanel.BuildSyncRequest()).ConfigureAwait(true);
                // An image failure only warns; the pack is already saved, so the dialog still
                // closes with OK.
                if (img != null && !img.Success)
                {
                    MessageBox.Show(this, img.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }

            DialogResult = DialogResult.OK;
            Close();
        }
        finally
        {
            FormBusy.Exit(this);
        }
    }

    /// <summary>
    /// A combo master entry; its Name is the combo box text and its Id goes into the payload.
    /// </summary>
    private sealed class ComboNameItem
    {
        public ComboNameItem(int id, string name)
        {
            Id = id;
            Name = name;
        }

        public int Id { get; }
        public string Name { get; }

        public override string ToString() => Name;
    }

    /// <summary>
    /// Tries each name in order. A number or numeric string gives an int; a present value that
    /// cannot be read as an int falls through to the next name, and 0 is returned when none works.
    /// For example "42" gives 42, while 4.5 gives 0.
    /// </summary>
    private static int JsonInt(JsonElement el, params string[] names)
    {
        foreach (var n in names)
        {
            if (!el.TryGetProperty(n, out var p))
            {
                continue;
            }

            if (p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var i))
            {
                return i;
            }

            if (int.TryParse(p.ToString(), out i))
            {
                return i;
            }
        }

        return 0;
    }

    /// <summary>
    /// Tries each name as a JSON number, then as text in the invariant culture, then in the current
    /// culture. For example "12.50" gives 12.50, and 0 is returned when no name gives a value.
    /// </summary>
    private static decimal JsonDec(JsonElement el, params string[] names)
    {
        foreach (var n in names)
        {
            if (!el.TryGetProperty(n, out var p))
            {
                continue;
            }

            if (p.ValueKind == JsonValueKind.Number && p.TryGetDecimal(out var d1))
            {
                return d1;
            }

            if (decimal.TryParse(p.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out d1))
            {
                return d1;
            }

            if (decimal.TryParse(p.ToString(), NumberStyles.Any, CultureInfo.CurrentCulture, out d1))
            {
                return d1;
            }
        }

        return 0m;
    }

    /// <summary>
    /// Returns the first name that is present, even if its value is empty or null, without trying
    /// the later names. Non-string values come back as their JSON text, so 123 gives "123".
    /// </summary>
    private static string JsonString(JsonElement el, params string[] names)
    {
        foreach (var n in names)
        {
            if (!el.TryGetProperty(n, out var p))
            {
                continue;
            }

            return p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : p.ToString();
        }

        return "";
    }

    /// <summary>
    /// Single-name form that allows a named fallback, as in the isActive read in ApplyPack.
    /// </summary>
    private static bool JsonBool(JsonElement el, string name, bool fallback = false)
    {
        return JsonBool(el, fallback, name);
    }

    /// <summary>
    /// The first present name decides: true or false, a non-zero number, or the strings "1" or
    /// "true" in any case. Any other value of that name gives false, for example "yes". The
    /// fallback applies only when no name is present.
    /// </summary>
    private static bool JsonBool(JsonElement el, bool fallback, params string[] names)
    {
        foreach (var n in names)
        {
            if (!el.TryGetProperty(n, out var p))
            {
                continue;
            }

            if (p.ValueKind == JsonValueKind.True)
            {
                return true;
            }

            if (p.ValueKind == JsonValueKind.False)
            {
                return false;
            }

            if (p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var i))
            {
                return i != 0;
            }

            var s = p.ToString();
            return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        return fallback;
    }
}
