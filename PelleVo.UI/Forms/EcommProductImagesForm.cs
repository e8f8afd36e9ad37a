/*
 * Shows a dialog for managing the storefront images of one organic or finished product through the
 * API client. It runs in one of two modes, fixed by the constructor: locked to a given product id,
 * showing only a label, or unlocked, with Kind and Product combos filled from the product list
 * helpers. The Load event fills the product list and then the image grid, which is built from the
 * JSON "items" array. Upload, delete, move and set-primary each send one request and then reload
 * the grid from the server. Every request first copies the session bearer token onto the shared
 * client, and `_suppressKindChange` keeps programmatic kind changes from reloading the product
 * list.
 */
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;
using System.Data;
using System.Windows.Forms;
using Drawing = System.Drawing;

namespace PelleVo.UI.Forms;

/// <summary>Storefront gallery. Optional locked product row + footer Close button.</summary>
public sealed class EcommProductImagesForm : Form
{
    /// <summary>
    /// Shared client for every request below; each method sets the bearer token on it just before
    /// calling.
    /// </summary>
    private readonly DorreViaApiClient _api;
    /// <summary>
    /// Product id the form was opened for; in locked mode it is the only id `SelectedProductId`
    /// ever returns.
    /// </summary>
    private readonly int _initialProductId;
    /// <summary>
    /// True when a positive product id was passed in; locked mode hides the pickers and makes the
    /// kind combo handler return at once.
    /// </summary>
    private readonly bool _lockedToProduct;
    /// <summary>
    /// Trimmed caller label, or "Product #N" when only an id was given, or empty;
    /// `SelectProductAsync` reads that "Product #" prefix as a sign that the real name must be
    /// looked up.
    /// </summary>
    private readonly string _lockedProductLabel;
    /// <summary>
    /// Set only while `SelectProductAsync` changes the kind combo itself, so the combo's handler
    /// does not reload the product list.
    /// </summary>
    private bool _suppressKindChange;
    /// <summary>
    /// Index 0 is Organic and 1 is Finished; `KindPath` and `LoadProductsAsync` both read the
    /// selected text.
    /// </summary>
    private readonly ComboBox _cmbKind = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };
    private readonly ComboBox _cmbProduct = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 420 };
    private readonly Label _lblKind = new() { Text = "Kind", AutoSize = true, Padding = new Padding(0, 8, 8, 0) };
    private readonly Label _lblProduct = new() { Text = "Product", AutoSize = true, Padding = new Padding(8, 8, 8, 0) };
    private readonly Label _lblLockedProduct = new()
    {
        AutoSize = true,
        MaximumSize = new Drawing.Size(780, 0),
        Padding = new Padding(0, 6, 12, 0),
        Font = new Drawing.Font("Segoe UI", 10f, Drawing.FontStyle.Bold)
    };
    private readonly DataGridView _grid = new() { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells, ScrollBars = System.Windows.Forms.ScrollBars.Both };
    private readonly Label _status = new() { AutoSize = true, Tag = "Welcome" };
    /// <summary>
    /// Mirrors the items of `_cmbProduct`; both are cleared and refilled together by
    /// `LoadProductsAsync`.
    /// </summary>
    private readonly List<ProductPick> _products = [];

    /// <summary>
    /// Opens unlocked, with Organic selected and no product preselected.
    /// </summary>
    public EcommProductImagesForm(DorreViaApiClient api)
        : this(api, null, 0)
    {
    }

    public EcommProductImagesForm(DorreViaApiClient api, string? kind, int productId)
        : this(api, kind, productId, null)
    {
    }

    /// <summary>
    /// Mode and label are fixed here; the kind argument only chooses the initial combo index and
    /// the locked label prefix.
    /// </summary>
    public EcommProductImagesForm(DorreViaApiClient api, string? kind, int productId, string? productLabel)
    {
        _api = api;
        _initialProductId = productId;
        _lockedToProduct = productId > 0;
        _lockedProductLabel = string.IsNullOrWhiteSpace(productLabel)
            ? (productId > 0 ? $"Product #{productId}" : "")
            : productLabel.Trim();
        Text = "Storefront gallery";
        // Size is clamped to the screen under the cursor: a 1920-wide working area gives min(1100,
        // max(900, 1840)) = 1100, an 800-wide one gives 900.
        var work = Screen.FromPoint(Cursor.Position).WorkingArea;
        Width = Math.Min(1100, Math.Max(900, work.Width - 80));
        Height = Math.Min(760, Math.Max(640, work.Height - 80));
        MinimumSize = new Drawing.Size(860, 560);
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true;
        MinimizeBox = false;
        ShowInTaskbar = false;
        _cmbKind.Items.Add("Organic");
        _cmbKind.Items.Add("Finished");
        // Any value other than "finished" in any casing, including null, selects Organic.
        _cmbKind.SelectedIndex = string.Equals(kind, "finished", StringComparison.OrdinalIgnoreCase) ? 1 : 0;

        // Despite the variable name, this button only reloads the image grid.
        var btnSave = new Button
        {
            Text = "Load images",
            Tag = "Primary",
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            MinimumSize = new Drawing.Size(100, 32),
            Margin = new Padding(0, 0, 6, 0)
        };
        var btnUpload = new Button { Text = "Upload", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Drawing.Size(80, 32), Margin = new Padding(0, 0, 6, 0) };
        var btnDelete = new Button { Text = "Delete", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Drawing.Size(80, 32), Margin = new Padding(0, 0, 6, 0) };
        var btnMoveUp = new Button { Text = "Move up", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Drawing.Size(80, 32), Margin = new Padding(0, 0, 6, 0) };
        var btnMoveDown = new Button { Text = "Move down", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Drawing.Size(90, 32), Margin = new Padding(0, 0, 6, 0) };
        var btnPrimary = new Button { Text = "Set primary", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Drawing.Size(100, 32), Margin = new Padding(0) };
        // With `CancelButton` set below, Escape and this button both close the dialog with Cancel.
        var btnClose = new Button { Text = "Close", DialogResult = DialogResult.Cancel, Size = new Drawing.Size(108, 36), MinimumSize = new Drawing.Size(100, 34), Tag = "KeepTextDialogButton" };
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoSize = false, Padding = new Padding(0, 2, 0, 0), Margin = new Padding(0) };
        actions.Controls.Add(btnSave);
        actions.Controls.Add(btnUpload);
        actions.Controls.Add(btnDelete);
        actions.Controls.Add(btnMoveUp);
        actions.Controls.Add(btnMoveDown);
        actions.Controls.Add(btnPrimary);

        var controlsGrid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Padding = new Padding(2),
            Margin = new Padding(0)
        };
        controlsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        controlsGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        controlsGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        // In locked mode the kind combo is never shown, so the kind cannot change after
        // construction.
        if (_lockedToProduct)
        {
            // Uses the constructor's kind argument; `SelectProductAsync` may later rewrite this
            // text with the name from the product list.
            var kindLabel = string.Equals(kind, "finished", StringComparison.OrdinalIgnoreCase) ? "Finished product" : "Organic product";
            _lblLockedProduct.Text = $"{kindLabel}: {_lockedProductLabel}";
            _lblLockedProduct.Dock = DockStyle.Fill;
            controlsGrid.Controls.Add(_lblLockedProduct, 0, 0);
        }
        else
        {
            var pickRow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoSize = false };
            pickRow.Controls.Add(_lblKind);
            pickRow.Controls.Add(_cmbKind);
            pickRow.Controls.Add(_lblProduct);
            pickRow.Controls.Add(_cmbProduct);
            controlsGrid.Controls.Add(pickRow, 0, 0);
        }

        controlsGrid.Controls.Add(actions, 0, 1);

        var hint = new Label
        {
            Dock = DockStyle.Fill,
            AutoSize = false,
            Padding = new Padding(4, 2, 4, 2),
            ForeColor = SystemColors.GrayText,
            Text = _lockedToProduct
                ? "Manage storefront photos for this product. First image is primary on the website / shop app."
                : BuildGalleryHint()
        };
        var gridFrame = new Panel { Dock = DockStyle.Fill, Tag = "GridFrame", Padding = new Padding(2) };
        gridFrame.Controls.Add(_grid);
        var footer = new Panel { Dock = DockStyle.Bottom, Height = 64, Padding = new Padding(0), Margin = new Padding(0) };
        // Draws a one-pixel separator along the top edge of the footer.
        footer.Paint += (_, e) =>
        {
            using var pen = new Drawing.Pen(Drawing.Color.FromArgb(198, 210, 222), 1f);
            e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0);
        };
        var footerInner = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Padding = new Padding(12, 10, 12, 12) };
        footerInner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        footerInner.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
        _status.Dock = DockStyle.Fill;
        footerInner.Controls.Add(_status, 0, 0);
        footerInner.Controls.Add(btnClose, 1, 0);
        footer.Controls.Add(footerInner);

        // Rows are fixed heights for the pickers and buttons (76) and the hint (34), and the grid
        // takes what is left.
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(10) };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 76));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        root.Controls.Add(controlsGrid, 0, 0);
        root.Controls.Add(hint, 0, 1);
        root.Controls.Add(gridFrame, 0, 2);
        Controls.Add(root);
        // Added after root, so the footer sits further back in z-order and is docked first; the
        // Fill root then takes the space above it.
        Controls.Add(footer);
        CancelButton = btnClose;

        // Headers are rewritten after every rebinding, because each reload replaces the DataTable.
        _grid.DataBindingComplete += (_, _) => DataGridViewPresentationHelper.ApplyFriendlyHeaders(_grid);
        // Images shown belong to the product they were loaded for, so a new pick clears them.
        _cmbProduct.SelectedIndexChanged += (_, _) => _grid.DataSource = null;
        // Changing the kind reloads the product list, which also clears the grid; nothing happens
        // while suppressed or in locked mode.
        _cmbKind.SelectedIndexChanged += async (_, _) =>
        {
            if (_suppressKindChange || _lockedToProduct)
                return;
            await LoadProductsAsync();
        };
        btnSave.Click += async (_, _) => await ReloadImagesAsync();
        btnUpload.Click += async (_, _) => await UploadAsync();
        btnDelete.Click += async (_, _) => await DeleteAsync();
        btnMoveUp.Click += async (_, _) => await ReorderSelectedAsync(delta: -1);
        btnMoveDown.Click += async (_, _) => await ReorderSelectedAsync(delta: 1);
        btnPrimary.Click += async (_, _) => await SetPrimarySelectedAsync();
        // Runs after every control has been created and added, so the theme reaches all of them.
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        // Locked mode goes straight to the given product; unlocked mode first fills the list, then
        // preselects the product if one was given.
        Load += async (_, _) =>
        {
            if (_lockedToProduct)
            {
                await SelectProductAsync(KindPath, _initialProductId);
                return;
            }

            await LoadProductsAsync();
            if (_initialProductId > 0)
                await SelectProductAsync(KindPath, _initialProductId);
        };
    }

    /// <summary>
    /// Yields the "finished" or "organic" segment used in every image URL; with no selection it
    /// falls back to "organic".
    /// </summary>
    private string KindPath => _cmbKind.SelectedItem?.ToString()?.Equals("Finished", StringComparison.OrdinalIgnoreCase) == true ? "finished" : "organic";

    /// <summary>
    /// Returns 0 when unlocked and no product is selected, and callers treat 0 as "no product".
    /// </summary>
    private int SelectedProductId =>
        _lockedToProduct ? _initialProductId : (_cmbProduct.SelectedItem as ProductPick)?.Id ?? 0;

    /// <summary>
    /// Ignores non-positive ids. It aligns the kind combo without firing its reload, then either
    /// loads images for the locked product or finds the product in a freshly loaded list and
    /// selects it.
    /// </summary>
    public async Task SelectProductAsync(string kind, int productId)
    {
        if (productId <= 0)
            return;
        var wantFinished = string.Equals(kind, "finished", StringComparison.OrdinalIgnoreCase);
        var kindIndex = wantFinished ? 1 : 0;
        if (_cmbKind.SelectedIndex != kindIndex)
        {
            // The flag is reset in finally, so a throwing assignment cannot leave later kind
            // changes suppressed.
            _suppressKindChange = true;
            try
            {
                _cmbKind.SelectedIndex = kindIndex;
            }
            finally
            {
                _suppressKindChange = false;
            }
        }

        if (_lockedToProduct)
        {
            // Only a missing label or the "Product #N" fallback triggers a list load to fetch a
            // readable name; a name the caller gave is kept.
            if (string.IsNullOrWhiteSpace(_lockedProductLabel) || _lockedProductLabel.StartsWith("Product #", StringComparison.Ordinal))
            {
                await LoadProductsAsync();
                var pick = _products.FirstOrDefault(p => p.Id == productId);
                if (pick is not null)
                    _lblLockedProduct.Text = (wantFinished ? "Finished product: " : "Organic product: ") + pick.Label;
            }

            await ReloadImagesAsync();
            return;
        }

        await LoadProductsAsync();
        for (var i = 0; i < _cmbProduct.Items.Count; i++)
        {
            if (_cmbProduct.Items[i] is ProductPick pick && pick.Id == productId)
            {
                // Selecting fires the handler that clears the grid, so images are reloaded right
                // after.
                _cmbProduct.SelectedIndex = i;
                await ReloadImagesAsync();
                return;
            }
        }

        // Reached when the id is absent from the active products of that kind; the grid stays
        // empty.
        _status.Text = $"Product #{productId} not found in list.";
    }

    /// <summary>
    /// Rebuilds the product list for the selected kind and clears the grid. The first product is
    /// selected when any exist, otherwise `SelectedProductId` stays 0. `ConfigureAwait(true)`
    /// resumes on the UI thread, which the control updates that follow require.
    /// </summary>
    private async Task LoadProductsAsync()
    {
        _products.Clear();
        _cmbProduct.Items.Clear();
        _grid.DataSource = null;
        _api.SetBearerToken(SessionContext.BearerToken);
        if (string.Equals(_cmbKind.SelectedItem?.ToString(), "Finished", StringComparison.OrdinalIgnoreCase))
        {
            var rows = await FinishedProductListHelper.LoadActiveAsync(_api).ConfigureAwait(true);
            foreach (var e in rows)
                _products.Add(new ProductPick(e.FinishedProductId, e.ToString()));
        }
        else
        {
            var rows = await ProductListHelper.LoadActiveAsync(_api).ConfigureAwait(true);
            foreach (var e in rows)
                _products.Add(new ProductPick(e.ProductId, e.ToString()));
        }
        foreach (var p in _products)
            _cmbProduct.Items.Add(p);
        if (_cmbProduct.Items.Count > 0)
            _cmbProduct.SelectedIndex = 0;
        _status.Text = $"{_products.Count} product(s)";
    }

    /// <summary>
    /// Expects a response object with an "items" array; anything else clears the grid and shows the
    /// message both in the status bar and in a warning box. An optional numeric "maxImages" is
    /// shown only when positive: 3 items with maxImages 8 gives "3 image(s) (max 8)".
    /// </summary>
    private async Task ReloadImagesAsync()
    {
        var pid = SelectedProductId;
        if (pid <= 0) { MessageBox.Show(this, "Select a product.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        _api.SetBearerToken(SessionContext.BearerToken);
        var r = await _api.GetAsync($"/ecomm/admin/product-images/{KindPath}/{pid}");
        if (!r.Success || r.Data is not { } data || !data.TryGetProperty("items", out var items) || items.ValueKind != System.Text.Json.JsonValueKind.Array)
        {
            _grid.DataSource = null;
            _status.Text = r.Message ?? "Failed to load images.";
            MessageBox.Show(this, r.Message ?? "Failed to load images.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        _grid.DataSource = JsonGridHelper.JsonArrayToDataTable(items);
        var maxImages = data.TryGetProperty("maxImages", out var mx) && mx.ValueKind == System.Text.Json.JsonValueKind.Number ? mx.GetInt32() : 0;
        _status.Text = $"{items.GetArrayLength()} image(s)" + (maxImages > 0 ? $" (max {maxImages})" : "");
    }

    /// <summary>
    /// Returns image ids in DataTable row order, which is the order the server returned. Either
    /// column casing is accepted, and rows without a positive id are left out.
    /// </summary>
    private List<int> CurrentImageIds()
    {
        var ids = new List<int>();
        if (_grid.DataSource is not DataTable dt)
            return ids;
        foreach (DataRow row in dt.Rows)
        {
            var id = ToInt(Cell(row, "ProductImageId", "productImageId"));
            if (id > 0)
                ids.Add(id);
        }

        return ids;
    }

    /// <summary>
    /// Returns -1 when the grid has no current row.
    /// </summary>
    private int SelectedRowIndex()
    {
        if (_grid.CurrentRow is null)
            return -1;
        return _grid.CurrentRow.Index;
    }

    /// <summary>
    /// Swaps the selected image with its neighbour and saves the whole order. With [10,20,30], row
    /// 2 and delta -1 the list becomes [10,30,20], and 30, now at ids[target], is reselected after
    /// the reload. Moves past either end do nothing.
    /// </summary>
    private async Task ReorderSelectedAsync(int delta)
    {
        var ids = CurrentImageIds();
        if (ids.Count < 2)
            return;
        var idx = SelectedRowIndex();
        if (idx < 0 || idx >= ids.Count)
            return;
        var target = idx + delta;
        if (target < 0 || target >= ids.Count)
            return;
        (ids[idx], ids[target]) = (ids[target], ids[idx]);
        await PersistOrderAsync(ids, ids[target]);
    }

    /// <summary>
    /// Moves the selected image to the front, since the first image is primary: [10,20,30] with row
    /// 2 becomes [30,10,20].
    /// </summary>
    private async Task SetPrimarySelectedAsync()
    {
        var ids = CurrentImageIds();
        if (ids.Count == 0)
            return;
        var idx = SelectedRowIndex();
        if (idx < 0 || idx >= ids.Count)
            return;
        if (idx == 0)
        {
            _status.Text = "Already primary (first image).";
            return;
        }

        var selectId = ids[idx];
        ids.RemoveAt(idx);
        ids.Insert(0, selectId);
        await PersistOrderAsync(ids, selectId);
    }

    /// <summary>
    /// Sends the full id list as an object with an `imageIds` property. On failure it shows an
    /// error box and leaves the grid as it was; on success it reloads and reselects the moved
    /// image.
    /// </summary>
    private async Task PersistOrderAsync(IReadOnlyList<int> imageIds, int selectImageId)
    {
        var pid = SelectedProductId;
        if (pid <= 0 || imageIds.Count == 0)
            return;
        _api.SetBearerToken(SessionContext.BearerToken);
        var r = await _api.PutJsonAsync($"/ecomm/admin/product-images/{KindPath}/{pid}/reorder", new { imageIds });
        if (!r.Success)
        {
            MessageBox.Show(this, r.Message ?? "Reorder failed.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        await ReloadImagesAsync();
        SelectGridRowByImageId(selectImageId);
    }

    /// <summary>
    /// Also sets `CurrentCell`, because `SelectedRowIndex` reads `CurrentRow`, so a further move or
    /// set-primary acts on the same image.
    /// </summary>
    private void SelectGridRowByImageId(int imageId)
    {
        if (imageId <= 0 || _grid.DataSource is not DataTable)
            return;
        foreach (DataGridViewRow row in _grid.Rows)
        {
            if (row.DataBoundItem is DataRowView drv
                && ToInt(Cell(drv, "ProductImageId", "productImageId")) == imageId)
            {
                row.Selected = true;
                if (row.Cells.Count > 0)
                    _grid.CurrentCell = row.Cells[0];
                return;
            }
        }
    }

    /// <summary>
    /// Needs a selected product. The chosen file goes through the compression helper, and any
    /// exception from it is shown as a warning without uploading. The bytes are sent Base64-encoded
    /// in a JSON body along with the returned file name, and the grid is reloaded on success.
    /// </summary>
    private async Task UploadAsync()
    {
        var pid = SelectedProductId;
        if (pid <= 0) { MessageBox.Show(this, "Select a product.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        using var ofd = new OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg;*.gif;*.webp" };
        if (ofd.ShowDialog(this) != DialogResult.OK) return;
        byte[] raw;
        string fileName;
        try
        {
            (raw, fileName) = ImageCompressionHelper.CompressImageFile(ofd.FileName);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var body = new Dictionary<string, object?>
        {
            ["contentBase64"] = Convert.ToBase64String(raw),
            ["fileName"] = fileName,
            ["source"] = "ERPWindows"
        };
        _api.SetBearerToken(SessionContext.BearerToken);
        var r = await _api.PostJsonAsync($"/ecomm/admin/product-images/{KindPath}/{pid}", body);
        if (!r.Success) { MessageBox.Show(this, r.Message ?? "Upload failed.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
        await ReloadImagesAsync();
    }

    /// <summary>
    /// Uses the current row's image id and asks for confirmation. The delete URL carries only the
    /// image id, with no kind or product.
    /// </summary>
    private async Task DeleteAsync()
    {
        if (_grid.CurrentRow?.DataBoundItem is not DataRowView drv) return;
        var id = ToInt(Cell(drv, "ProductImageId", "productImageId"));
        if (id <= 0) return;
        if (MessageBox.Show(this, "Delete this product image?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        _api.SetBearerToken(SessionContext.BearerToken);
        var r = await _api.DeleteAsync($"/ecomm/admin/product-images/{id}");
        if (!r.Success) { MessageBox.Show(this, r.Message ?? "Delete failed.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
        await ReloadImagesAsync();
    }

    /// <summary>
    /// Returns the value of the first key found as a column, or null when none exists, which
    /// `ToInt` turns into 0.
    /// </summary>
    private static object? Cell(DataRowView drv, params string[] keys)
    {
        foreach (var k in keys)
        {
            if (drv.Row.Table.Columns.Contains(k))
                return drv[k];
        }

        return null;
    }

    /// <summary>
    /// Same lookup as the row-view overload, for plain DataRows read while walking the table.
    /// </summary>
    private static object? Cell(DataRow row, params string[] keys)
    {
        foreach (var k in keys)
        {
            if (row.Table.Columns.Contains(k))
                return row[k];
        }

        return null;
    }

    /// <summary>
    /// Null and DBNull give 0, int and long are returned directly, and anything else is parsed from
    /// its invariant-culture text: "42" gives 42, and unparseable text gives 0.
    /// </summary>
    private static int ToInt(object? o)
    {
        if (o is null || o is DBNull)
            return 0;
        if (o is int i)
            return i;
        if (o is long l)
            return (int)l;
        return int.TryParse(Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture), out var x) ? x : 0;
    }

    /// <summary>
    /// Reads the "UiEcommProductCardSize" setting when bootstrap settings exist and passes null
    /// otherwise, then appends the reorder instructions.
    /// </summary>
    private static string BuildGalleryHint()
    {
        string? hub = null;
        SessionContext.Bootstrap?.Settings?.TryGetValue("UiEcommProductCardSize", out hub);
        return ProductImageUploadGuide.EcommGalleryHint(hub) + " First image is primary. Use Move up / Move down / Set primary to reorder.";
    }

    /// <summary>
    /// Combo item pairing a product id with its display text; `ToString` returns the label so the
    /// combo shows it.
    /// </summary>
    private sealed class ProductPick
    {
        public int Id { get; }
        public string Label { get; }

        public ProductPick(int id, string label)
        {
            Id = id;
            Label = label;
        }

        public override string ToString() => Label;
    }
}
