/*
 * Handles several parts of the billing form: saving and restoring grid column widths, the category
 * and product catalog panel, matching catalog tiles to grid rows, special-price selection, loading
 * category image flags, and showing or hiding controls for party, actions and GST. Column widths
 * go one way from user resizes, through a debounced timer, to a server save. They come back the
 * other way from settings-change events into the grid. The catalog is rebuilt by
 * ApplyCategoryCatalogUi, whose callbacks map each tile back to an item in _productAll. Rows are
 * then found in _grid by combo pack id plus either product id or finished product id. Price
 * choices are kept in _catalogPriceOptionsCache and _catalogPendingPriceKey, keyed by
 * CatalogProductKey.
 */
using System.Drawing.Printing;
using System.Globalization;
using System.IO.Ports;
using System.Text;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI;
using ZXing;

namespace PelleVo.UI.Forms;

public sealed partial class BillingFormErp : Form, IAppBarShortcutsProvider
{
    /// <summary>
    /// Pushes _billingColWidths onto the grid. Setting widths raises resize events, so
    /// _applyingBillingGridColumnLayout is held true while applying;
    /// OnBillingGridColumnResizedByUser checks it and does not read those changes back as user
    /// edits. Returns early if the grid is disposed or has no columns yet.
    /// </summary>
    private void ApplyBillingGridColumnLayout()
    {
        if (_applyingBillingGridColumnLayout || _grid.IsDisposed || _grid.Columns.Count == 0)
            return;
        _applyingBillingGridColumnLayout = true;
        try
        {
            GridColumnWidthHelper.ApplyToGrid(_grid, BillingGridColumnSettings.Columns, _billingColWidths);
            // Keep editable basis — do not use BackColor=LightGray (reads "not editable" in grid)
            _grid.BackgroundColor = _grid.DefaultCellStyle.BackColor;
        }
        finally
        {
            // Cleared in finally so a throw in ApplyToGrid cannot leave user resizes ignored for
            // good.
            _applyingBillingGridColumnLayout = false;
        }
    }

    /// <summary>
    /// Skipped during a programmatic apply. Otherwise it reads the new widths into
    /// _billingColWidths at once and only queues the server save.
    /// </summary>
    private void OnBillingGridColumnResizedByUser()
    {
        if (_applyingBillingGridColumnLayout || _grid.IsDisposed)
            return;
        GridColumnWidthHelper.CaptureFromGrid(_grid, BillingGridColumnSettings.Columns, _billingColWidths);
        ScheduleBillingGridColumnWidthsSave();
    }

    /// <summary>
    /// Can be raised off the UI thread, so it marshals to the form thread with BeginInvoke when
    /// needed. Reload re-reads widths from the bootstrap settings (which may be null) and reapplies
    /// them.
    /// </summary>
    private void BillingGridColumnSettings_WidthsChangedFromSettings(object? sender, EventArgs e)
    {
        void Reload()
        {
            _billingColWidths = GridColumnWidthHelper.LoadWidths(
                SessionContext.Bootstrap?.Settings,
                BillingGridColumnSettings.Columns);
            ApplyBillingGridColumnLayout();
        }

        // Checked before BeginInvoke, because invoking on a disposed form fails.
        if (IsDisposed)
            return;
        if (InvokeRequired)
        {
            BeginInvoke(new Action(Reload));
            return;
        }

        Reload();
    }

    /// <summary>
    /// Debounce: the timer is made once with a 450 ms interval. The handler is removed and re-added
    /// so it stays attached exactly once, however often this runs. Stop then Start restarts the
    /// countdown, so a drag that fires many resize events causes one save, 450 ms after the last
    /// event.
    /// </summary>
    private void ScheduleBillingGridColumnWidthsSave()
    {
        _billingColWidthSaveTimer ??= new System.Windows.Forms.Timer { Interval = 450 };
        _billingColWidthSaveTimer.Tick -= BillingColWidthSaveTimer_Tick;
        _billingColWidthSaveTimer.Tick += BillingColWidthSaveTimer_Tick;
        _billingColWidthSaveTimer.Stop();
        _billingColWidthSaveTimer.Start();
    }

    /// <summary>
    /// Stops the timer first so each scheduled save runs once. ConfigureAwait(true) resumes on the
    /// UI thread before notifying. The settings view is told about the change only when
    /// SaveWidthsAsync reports success.
    /// </summary>
    private async void BillingColWidthSaveTimer_Tick(object? sender, EventArgs e)
    {
        _billingColWidthSaveTimer?.Stop();
        try
        {
            if (await GridColumnWidthHelper.SaveWidthsAsync(_api, BillingGridColumnSettings.Columns, _billingColWidths)
                    .ConfigureAwait(true))
            {
                BillingGridColumnSettings.NotifyWidthsChangedFromBilling();
            }
        }
        catch
        {
            // Local widths already applied; revert on next Settings/Billing open if DB save failed.
        }
    }

    /// <summary>
    /// Picks the bill printer for the current paper size. The bootstrap settings may be null here.
    /// </summary>
    private string ResolvePrinterForCurrentPaper()
        => PrinterSettingsHelper.ResolveBillPrinter(SessionContext.Bootstrap?.Settings, _billPaperSize);

    /// <summary>
    /// Only the listed counts are accepted. Any other number, blank or non-numeric text falls back
    /// to 5. For example, "10" gives 10 and "4" gives 5.
    /// </summary>
    private static int ParseProductsPerRowDesktop(string value)
    {
        var allowed = new HashSet<int> { 1, 2, 3, 5, 6, 7, 8, 9, 10, 15, 20 };
        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && allowed.Contains(n)
            ? n
            : 5;
    }

    /// <summary>
    /// Matching ignores case and surrounding spaces, and null is treated as "Default". For example,
    /// " Large " gives 11.5 pt, and any unknown name gives 8.5 pt.
    /// </summary>
    private static float CategoryLeftFontSizeDesktopPt(string value)
        => (value ?? "Default").Trim().ToLowerInvariant() switch
        {
            "medium" => 10f,
            "large" => 11.5f,
            "extralarge" => 13f,
            _ => 8.5f
        };

    /// <summary>
    /// Returns early until _mainLayout exists. The catalog shows when product images or left-side
    /// categories are on. The grid frame is hidden only when product images are shown, so
    /// left-categories-only mode shows both. The RowStyles count checks keep the index lookups in
    /// range.
    /// </summary>
    private void ApplyCategoryCatalogUi()
    {
        if (_mainLayout == null)
            return;

        if (_showProductImages || _displayCategoryLeft)
        {
            // The image cache is made once and shared. ApplyProductImageUi creates it the same
            // way, so whichever runs first owns it.
            if (_showProductImages || _showCategoryImagesLeft)
                _productImageCache ??= new BillingProductImageCache(_api);

            _categoryCatalog.Visible = true;
            _pnlGridFrame.Visible = !_showProductImages;
            if (_mainLayout.RowStyles.Count > 6)
            {
                _mainLayout.RowStyles[6].SizeType = SizeType.Absolute;
                _mainLayout.RowStyles[6].Height = _showProductImages ? 100 : 48;
            }
            if (_mainLayout.RowStyles.Count > 7)
            {
                if (_showProductImages)
                {
                    _mainLayout.RowStyles[7].SizeType = SizeType.Percent;
                    _mainLayout.RowStyles[7].Height = 0;
                }
                else
                {
                    _mainLayout.RowStyles[7].SizeType = SizeType.Absolute;
                    _mainLayout.RowStyles[7].Height = 52;
                }
            }
            // The catalog filters by the search box itself (see SetFilterQuery below), so the
            // suggestion list is hidden.
            SetSuggestionsVisible(false);
            _categoryCatalog.HidePrices = _hideOrderAmounts;
            // Tiles are copied from _productAll and passed with callbacks. Every callback maps the
            // tile back through ResolveCatalogProduct and does nothing if no product matches. Each
            // callback that changes the cart then calls RefreshCartQuantity so the tile shows the
            // grid's quantity.
            _categoryCatalog.Configure(
                _productAll.Select(p => new BillingCategoryCatalogHost.ProductTile
                {
                    FinishedProductId = p.FinishedProductId,
                    ProductId = p.ProductId,
                    CategoryId = p.CategoryId,
                    CategoryName = p.CategoryName,
                    ItemCode = p.ItemCode,
                    ProductName = p.ProductName,
                    Thanglish = p.Thanglish,
                    HsnCode = p.HsnCode,
                    Barcode = p.Barcode,
                    HasImage = p.HasImage,
                    SgstPercent = p.SgstPercent,
                    CgstPercent = p.CgstPercent,
                    Mrp = p.Mrp,
                    ComboPackId = p.ComboPackId
                }),
                ResolveEffectiveProductsPerRow(),
                _showProductImages,
                _showCategoryImagesLeft,
                _productImageCache,
                async tile =>
                {
                    // Remembers the last tile whose quantity was touched.
                    _lastCatalogQtyTile = tile;
                    var p = ResolveCatalogProduct(tile);
                    if (p == null)
                        return;
                    await AddProductToGridAsync(p, true);
                    _categoryCatalog.RefreshCartQuantity(tile);
                },
                _categoryHasImage,
                CategoryLeftFontSizeDesktopPt(_categoryLeftFontSizeDesktop),
                _displayCategoryLeft,
                tile =>
                {
                    var p = ResolveCatalogProduct(tile);
                    return p == null ? 0m : GetProductCartQty(p);
                },
                async (tile, delta) =>
                {
                    _lastCatalogQtyTile = tile;
                    var p = ResolveCatalogProduct(tile);
                    if (p == null)
                        return;
                    await AdjustProductQtyFromCatalogAsync(p, delta);
                    _categoryCatalog.RefreshCartQuantity(tile);
                },
                async (tile, qty) =>
                {
                    _lastCatalogQtyTile = tile;
                    var p = ResolveCatalogProduct(tile);
                    if (p == null)
                        return;
                    await SetProductQtyFromCatalogAsync(p, qty);
                    _categoryCatalog.RefreshCartQuantity(tile);
                },
                async tile =>
                {
                    var p = ResolveCatalogProduct(tile);
                    if (p == null)
                        return Array.Empty<BillingCategoryCatalogHost.CatalogPriceOption>();
                    // Options are cached per product key, so reopening a tile's price list does
                    // not call the API again.
                    var cacheKey = CatalogProductKey(p);
                    if (_catalogPriceOptionsCache.TryGetValue(cacheKey, out var cachedOpts))
                        return cachedOpts;

                    var mapped = (await FetchPriceOptionsForProductAsync(p))
                        .Select(o => new BillingCategoryCatalogHost.CatalogPriceOption(o.Key, o.DisplayText))
                        .ToList();
                    _catalogPriceOptionsCache[cacheKey] = mapped;
                    return mapped;
                },
                tile =>
                {
                    var p = ResolveCatalogProduct(tile);
                    return p == null ? null : GetProductCartSpecialPriceKey(p);
                },
                async (tile, priceKey) =>
                {
                    var p = ResolveCatalogProduct(tile);
                    if (p == null)
                        return;
                    await ApplyCatalogSpecialPriceAsync(p, priceKey);
                    _categoryCatalog.RefreshCartQuantity(tile);
                });
            _categoryCatalog.SetFilterQuery(_txtItemSearch.Text);
            // Image flags load once per enable. The flag is cleared when the catalog is hidden, so
            // enabling it again reloads them. LoadCategoryImageFlagsAsync calls this method again
            // when done; the flag is already true by then, so it does not start a second load.
            if (_showCategoryImagesLeft && !_categoryImagesLoadStarted)
            {
                _categoryImagesLoadStarted = true;
                _ = LoadCategoryImageFlagsAsync();
            }
        }
        else
        {
            _categoryCatalog.Visible = false;
            _pnlGridFrame.Visible = true;
            _categoryImagesLoadStarted = false;
            if (_mainLayout.RowStyles.Count > 6)
            {
                _mainLayout.RowStyles[6].SizeType = SizeType.Percent;
                _mainLayout.RowStyles[6].Height = 0;
            }
            if (_mainLayout.RowStyles.Count > 7)
            {
                _mainLayout.RowStyles[7].SizeType = SizeType.Absolute;
                _mainLayout.RowStyles[7].Height = 100;
            }
        }

        // Forces the table to recompute after the row style changes.
        _mainLayout.PerformLayout();
    }

    /// <summary>
    /// Combo tiles match only on ComboPackId. Other tiles match the first product with the same
    /// positive ProductId or FinishedProductId. Ids of zero or less never match.
    /// </summary>
    private ProductItem? ResolveCatalogProduct(BillingCategoryCatalogHost.ProductTile tile)
    {
        if (tile.ComboPackId > 0)
            return _productAll.FirstOrDefault(x => x.ComboPackId == tile.ComboPackId);
        return _productAll.FirstOrDefault(x =>
            (tile.ProductId > 0 && x.ProductId == tile.ProductId) ||
            (tile.FinishedProductId > 0 && x.FinishedProductId == tile.FinishedProductId));
    }

    /// <summary>
    /// A combo-only item (combo id with no product or finished id) is counted in sets by
    /// ComboSetCount. Otherwise it scans the grid; a cell that does not parse counts as 0. A row
    /// must share the combo id (0 for plain items). It must also share the ProductId when one is
    /// set, or else share the FinishedProductId and have no ProductId. For example, finished id 12
    /// matches the row with fp=12, pr=0, cb=0. The first match's quantity is returned; if none
    /// matches, the result is 0.
    /// </summary>
    private decimal GetProductCartQty(ProductItem p)
    {
        if (p.ComboPackId > 0 && p.ProductId <= 0 && p.FinishedProductId <= 0)
            return ComboSetCount(p.ComboPackId);
        if (p.FinishedProductId <= 0 && p.ProductId <= 0)
            return 0m;
        foreach (DataGridViewRow row in _grid.Rows)
        {
            if (row.IsNewRow)
                continue;
            var fp = int.TryParse(Convert.ToString(row.Cells[ColFinishedProductId].Value), out var fpId) ? fpId : 0;
            var pr = int.TryParse(Convert.ToString(row.Cells[ColProductId].Value), out var prId) ? prId : 0;
            var cb = int.TryParse(Convert.ToString(row.Cells[ColComboPackId].Value), out var cbId) ? cbId : 0;
            if (cb != p.ComboPackId)
                continue;
            if (p.ProductId > 0
                    ? pr == p.ProductId
                    : fp == p.FinishedProductId && pr == 0)
                return DecimalCell(row.Cells[ColQty].Value);
        }
        return 0m;
    }

    /// <summary>
    /// Combo-only items move by one set either way, whatever the size of delta. For other items,
    /// any positive delta adds through AddProductToGridAsync once, and zero does nothing. A
    /// negative delta sets the quantity to current plus delta, for example 3 and -1 gives 2.
    /// </summary>
    private async Task AdjustProductQtyFromCatalogAsync(ProductItem p, int delta)
    {
        if (p.ComboPackId > 0 && p.ProductId <= 0 && p.FinishedProductId <= 0)
        {
            if (delta > 0)
                await AddProductToGridAsync(p, false);
            else if (delta < 0)
                RemoveOneComboSet(p.ComboPackId);
            return;
        }

        if (delta > 0)
        {
            await AddProductToGridAsync(p, true);
            return;
        }
        if (delta >= 0)
            return;
        var cur = GetProductCartQty(p);
        await SetProductQtyFromCatalogAsync(p, cur + delta);
    }

    /// <summary>
    /// Uses the same row-matching rule as GetProductCartQty. If the item is not in the grid yet, it
    /// falls back to the key chosen earlier in ApplyCatalogSpecialPriceAsync, so a pick made before
    /// adding still shows.
    /// </summary>
    private string? GetProductCartSpecialPriceKey(ProductItem p)
    {
        foreach (DataGridViewRow row in _grid.Rows)
        {
            if (row.IsNewRow)
                continue;
            var fp = int.TryParse(Convert.ToString(row.Cells[ColFinishedProductId].Value), out var fpId) ? fpId : 0;
            var pr = int.TryParse(Convert.ToString(row.Cells[ColProductId].Value), out var prId) ? prId : 0;
            var cb = int.TryParse(Convert.ToString(row.Cells[ColComboPackId].Value), out var cbId) ? cbId : 0;
            if (cb != p.ComboPackId)
                continue;
            if (p.ProductId > 0
                    ? pr == p.ProductId
                    : fp == p.FinishedProductId && pr == 0)
                return Convert.ToString(row.Cells[ColSp].Value);
        }
        return _catalogPendingPriceKey.TryGetValue(CatalogProductKey(p), out var pending) ? pending : null;
    }

    /// <summary>
    /// Prefixes keep ids from different sources apart: combo 5 gives "c:5" and product 5 gives
    /// "p:5". Invariant culture keeps the digits fixed.
    /// </summary>
    private static string CatalogProductKey(ProductItem p)
    {
        if (p.ComboPackId > 0 && p.ProductId <= 0 && p.FinishedProductId <= 0)
            return "c:" + p.ComboPackId.ToString(CultureInfo.InvariantCulture);
        if (p.ProductId > 0)
            return "p:" + p.ProductId.ToString(CultureInfo.InvariantCulture);
        return "fp:" + p.FinishedProductId.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A blank key is ignored. The pending key is stored before the row search, so the choice is
    /// kept even when the item is not in the grid yet.
    /// </summary>
    private async Task ApplyCatalogSpecialPriceAsync(ProductItem p, string priceKey)
    {
        if (string.IsNullOrWhiteSpace(priceKey))
            return;

        _catalogPendingPriceKey[CatalogProductKey(p)] = priceKey;

        DataGridViewRow? existing = null;
        foreach (DataGridViewRow r in _grid.Rows)
        {
            if (r.IsNewRow)
                continue;
            var fp = int.TryParse(Convert.ToString(r.Cells[ColFinishedProductId].Value), out var fpId) ? fpId : 0;
            var pr = int.TryParse(Convert.ToString(r.Cells[ColProductId].Value), out var prId) ? prId : 0;
            var cb = int.TryParse(Convert.ToString(r.Cells[ColComboPackId].Value), out var cbId) ? cbId : 0;
            if (cb != p.ComboPackId)
                continue;
            if (p.ProductId > 0 ? pr == p.ProductId : fp == p.FinishedProductId && pr == 0)
            {
                existing = r;
                break;
            }
        }

        if (existing == null)
            return;

        // Stops if the special-price cell is not a combo box, since only those carry an option
        // list.
        if (existing.Cells[ColSp] is not DataGridViewComboBoxCell spCell)
            return;

        // If the row's options lack the key, they are reloaded first, so the assigned value is one
        // of the cell's items.
        if (spCell.DataSource is not IEnumerable<PriceOption> opts ||
            !opts.Any(o => string.Equals(o.Key, priceKey, StringComparison.OrdinalIgnoreCase)))
        {
            await LoadSpecialPriceOptionsIntoRowAsync(existing);
        }

        existing.Cells[ColSp].Value = priceKey;

        if (existing.Cells[ColSp] is DataGridViewComboBoxCell spAfter &&
            spAfter.DataSource is IEnumerable<PriceOption> spOpts)
        {
            var picked = spOpts.FirstOrDefault(o =>
                string.Equals(o.Key, priceKey, StringComparison.OrdinalIgnoreCase));
            // The rate is copied from the chosen option, unless it is the customer-amount option,
            // where the rate is left as it is. The "0.####" format trims trailing zeros, for
            // example 12.5000 becomes "12.5".
            if (picked != null && !IsCustomerAmountKey(picked.Key))
                existing.Cells[ColRate].Value = picked.Price.ToString("0.####", CultureInfo.InvariantCulture);
        }
        // Rate editability follows the new key, and totals are recomputed after the rate change.
        SyncRowRateEditable(existing);
        RecalculateSummary();
    }

    /// <summary>
    /// A forced rate gives a single "combo" option. ProductId is preferred over FinishedProductId.
    /// With neither, only a zero-priced "Standard" option is returned. The customer-amount option
    /// is added only on the API path below.
    /// </summary>
    private async Task<List<PriceOption>> FetchPriceOptionsForProductAsync(ProductItem p)
    {
        if (p.ForcedRate is { } forced)
            return new List<PriceOption> { new("combo", "Combo price", forced) };

        var query = new Dictionary<string, string>();
        if (p.ProductId > 0)
            query["productId"] = p.ProductId.ToString(CultureInfo.InvariantCulture);
        else if (p.FinishedProductId > 0)
            query["finishedProductId"] = p.FinishedProductId.ToString(CultureInfo.InvariantCulture);
        else
            return new List<PriceOption> { new("none", "Standard", 0m) };

        // A customer id is sent only outside dealer mode and only for a selected party with a
        // positive id.
        if (!IsDealerMode() && _cmbCustomer.SelectedItem is PartyItem party && party.Id > 0)
            query["customerId"] = party.Id.ToString(CultureInfo.InvariantCulture);

        // Sets the bearer token before each call on the shared client.
        _api.SetBearerToken(SessionContext.BearerToken);
        var res = await _api.GetAsync("/pricing/options", default, query);
        var list = new List<PriceOption>();
        if (res.Success && res.Data.HasValue)
        {
            var root = res.Data.Value;
            if (root.TryGetProperty("options", out var opts) && opts.ValueKind == JsonValueKind.Array)
            {
                foreach (var o in opts.EnumerateArray())
                {
                    // Entries without a label are dropped. A missing key becomes an empty string
                    // and a missing price becomes 0.
                    var label = o.TryGetProperty("label", out var lbl) ? lbl.GetString() ?? "" : "";
                    var price = o.TryGetProperty("price", out var prc) ? ScalarNumber(prc) : 0m;
                    var key = o.TryGetProperty("key", out var k) ? k.GetString() ?? "" : "";
                    if (label.Length > 0)
                        list.Add(new PriceOption(key, label, price));
                }
            }
        }

        // Ensures at least a zero-priced "Standard" option when the call fails or returns nothing
        // usable.
        if (list.Count == 0)
            list.Add(new PriceOption("none", "Standard", 0m));

        AppendCustomerAmountOption(list);

        return list;
    }

    /// <summary>
    /// Reads one page of up to 500 categories. Only categories with a non-blank ImagePath are put
    /// in the map, as true. The map replaces _categoryHasImage whole, and the catalog is rebuilt
    /// when left categories are shown. On failure the previous map stays.
    /// </summary>
    private async Task LoadCategoryImageFlagsAsync()
    {
        try
        {
            _api.SetBearerToken(SessionContext.BearerToken);
            var res = await _api.GetAsync("/masters/categories", default, new Dictionary<string, string>
            {
                ["page"] = "1",
                ["pageSize"] = "500"
            });
            var map = new Dictionary<int, bool>();
            if (res.Success && res.Data.HasValue &&
                res.Data.Value.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
            {
                foreach (var row in items.EnumerateArray())
                {
                    var catId = 0;
                    if (row.TryGetProperty("CategoryId", out var idEl) && idEl.TryGetInt32(out var n))
                        catId = n;
                    if (catId <= 0)
                        continue;
                    var path = row.TryGetProperty("ImagePath", out var pEl) && pEl.ValueKind == JsonValueKind.String
                        ? (pEl.GetString() ?? "").Trim()
                        : "";
                    if (path.Length > 0)
                        map[catId] = true;
                }
            }

            _categoryHasImage = map;
            if (_displayCategoryLeft)
                ApplyCategoryCatalogUi();
        }
        catch
        {
            // Catalog still works with default 📁 tile.
        }
    }

    private void ApplyPartyRequirementUi()
    {
        // An asterisk marks the field as required on the bill.
        _lblCustomer.Text = _requirePartyOnBill ? "Customer *" : "Customer";
        _lblDealer.Text = _requirePartyOnBill ? "Dealer *" : "Dealer";
    }

    private void ApplyProductImageUi()
    {
        // Suggestion rows are taller when images are on, to fit thumbnails. The grid's image
        // column is hidden in both modes.
        _lstSuggestions.ItemHeight = _showProductImages ? 52 : 32;
        if (_showProductImages)
            _productImageCache ??= new BillingProductImageCache(_api);

        if (_grid.Columns.Contains(ColProductImage))
            _grid.Columns[ColProductImage].Visible = false;
    }

    private void ApplyBillingActionVisibility()
    {
        _btnSms.Visible = _showSmsButton;
        _btnWhatsapp.Visible = _showWhatsappButton;
        _btnCustomProduct.Visible = _allowBillOnlyProducts;
        // The preview button is always hidden, whatever the settings say.
        _btnPreview.Visible = false;
        _btnPdf.Visible = _showPdfButton;
        ApplyOrderAmountVisibility();
    }

    /// <summary>
    /// True only when the GST setting and the current calculation mode together say GST applies.
    /// </summary>
    private bool BillGstApplies()
        => GstCalculationHelper.Applies(_enableGstSetting, GetGstCalculationMode());

    private void ApplyGstTaxVisibility()
    {
        var gstOn = BillGstApplies();
        SetCaptionAndValueVisible(_lblTaxableCaption, _lblTaxable, gstOn);
        SetCaptionAndValueVisible(_lblCgstCaption, _lblCgst, gstOn);
        SetCaptionAndValueVisible(_lblSgstCaption, _lblSgst, gstOn);
        SetCaptionAndValueVisible(_lblIgstCaption, _lblIgst, gstOn);
        // This row follows only the GST setting, not BillGstApplies, so it stays visible when the
        // chosen mode turns GST off.
        SetCaptionAndValueVisible(_rowGstCalcCaption, _rowGstCalcValue, _enableGstSetting);
        SetCaptionAndValueVisible(_rowIgstOptionCaption, _rowIgstOptionValue, gstOn);
        if (_grid.Columns.Contains(ColCgst))
            _grid.Columns[ColCgst].Visible = gstOn;
        if (_grid.Columns.Contains(ColSgst))
            _grid.Columns[ColSgst].Visible = gstOn;
        // The IGST column also needs the bill's IGST checkbox to be ticked.
        if (_grid.Columns.Contains(ColIgst))
            _grid.Columns[ColIgst].Visible = gstOn && _chkUseIgstOnBill.Checked;
    }

    private void ApplyIgstVisibility() => ApplyGstTaxVisibility();

    /// <summary>
    /// Checks the setting and the checkbox only, not the calculation mode.
    /// </summary>
    private bool CurrentBillUsesIgst()
        => _enableGstSetting && _chkUseIgstOnBill.Checked;
}
