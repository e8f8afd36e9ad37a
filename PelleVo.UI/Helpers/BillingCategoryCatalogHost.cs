/*
 * Shows a billing product catalog as a WinForms control: a category selector above or beside a
 * grid of clickable product tiles, narrowed by the chosen category and a typed search query.
 * Configure loads the products and a set of host callbacks; clicks, quantity edits and price-key
 * choices flow out through those callbacks, and the host pushes cart quantities back in through
 * RefreshCartQuantity or RefreshCartQuantities. With product images on, categories become a
 * horizontally scrolled pill strip and tiles become image cards with a price combo and quantity
 * editor, paged 24 at a time. With images off, categories sit in an owner-drawn left list and
 * tiles are text labels, capped at 240. Each full tile rebuild bumps a generation counter so image
 * prefetches that finish late for discarded tiles are dropped, and width changes reach the rebuild
 * through a 120 ms debounce timer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using PelleVo.Services;

namespace PelleVo.UI.Helpers;

/// <summary>
/// Billing layout: category rail + product grid.
/// Category pills + image tiles when Show Product Images is enabled.
/// </summary>
public sealed class BillingCategoryCatalogHost : UserControl
{
    /// <summary>
    /// Shared palette: AccentBlue marks the selected pill, the MRP label, the quantity buttons and
    /// the load-more label, while Surface backs the pill strip, the arrows and the image-mode grid.
    /// </summary>
    private static readonly Color AccentBlue = Color.FromArgb(37, 99, 235);
    private static readonly Color PillBorder = Color.FromArgb(147, 197, 253);
    private static readonly Color PillIdleBg = Color.White;
    private static readonly Color CodeGray = Color.FromArgb(107, 114, 128);
    private static readonly Color QtyBg = Color.FromArgb(219, 234, 254);
    private static readonly Color Surface = Color.FromArgb(248, 250, 252);

    /// <summary>
    /// Number of image cards shown after a reset and added by each AppendNextPage; text mode
    /// ignores it and takes up to 240 tiles at once.
    /// </summary>
    private const int PageSize = 24;
    /// <summary>
    /// Height of the pill strip in image mode; ApplyChromeLayout sets it to 0 when the strip is
    /// hidden.
    /// </summary>
    private const int CategoryHostHeight = 56;

    /// <summary>
    /// Pixels moved by one arrow click. It is also the minimum width given to the load-more label
    /// when that label is first created, before UpdateLoadMoreHint resets the width to at least
    /// 220.
    /// </summary>
    private const int CategoryScrollStep = 180;

    /// <summary>
    /// The four arrow bitmaps are drawn once in the constructor and then only swapped between the
    /// enabled and disabled forms by UpdateCategoryArrows.
    /// </summary>
    private Image? _catArrowLeftImage;
    private Image? _catArrowRightImage;
    private Image? _catArrowLeftDisabledImage;
    private Image? _catArrowRightDisabledImage;

    private bool _showProductImages;
    private bool _showCategoryImages;
    private BillingProductImageCache? _imageCache;
    /// <summary>
    /// Host callbacks set by Configure; a null one turns its feature off. With no _getCartQty the
    /// refresh methods do nothing and new boxes show "0". With no _adjustQty the minus and plus
    /// buttons do nothing. With no _setQty typed quantities are ignored, and with no
    /// _loadPriceOptions the card shows a plain MRP label instead of a price combo.
    /// </summary>
    private Func<ProductTile, Task>? _onProductClick;
    private Func<ProductTile, decimal>? _getCartQty;
    private Func<ProductTile, int, Task>? _adjustQty;
    private Func<ProductTile, decimal, Task>? _setQty;
    private Func<ProductTile, Task<IReadOnlyList<CatalogPriceOption>>>? _loadPriceOptions;
    private Func<ProductTile, string?>? _getSelectedPriceKey;
    private Func<ProductTile, string, Task>? _onPriceKeyChanged;
    /// <summary>
    /// Raised while ApplyQtyToTile writes a box's text; ApplyTypedQtyAsync returns early while it
    /// is set, so a value pushed in by the host is not sent back as a typed edit.
    /// </summary>
    private bool _suppressQtyEdit;
    /// <summary>
    /// Raised while FillPriceComboAsync binds and preselects a combo, so the SelectedIndexChanged
    /// events caused by binding are not reported to _onPriceKeyChanged.
    /// </summary>
    private bool _suppressPriceChange;
    /// <summary>
    /// Created on first use with a 120 ms interval and used as a one-shot debounce for width-driven
    /// rebuilds.
    /// </summary>
    private System.Windows.Forms.Timer? _resizeRebuildTimer;
    /// <summary>
    /// Incremented by every RebuildProductTiles call. PrefetchProductImagesAsync compares it after
    /// its await and quits when a newer rebuild has replaced the tiles. AppendNextPage reads it
    /// without incrementing, because appended cards belong to the same build.
    /// </summary>
    private int _rebuildGeneration;
    /// <summary>
    /// Held during AppendNextPage so scroll or wheel events raised while the new cards are laid out
    /// cannot start a second append.
    /// </summary>
    private bool _loadingMore;
    /// <summary>
    /// Label placed after the last card while more filtered products remain; it is set to null on a
    /// full rebuild because the rebuild disposes it along with the tiles.
    /// </summary>
    private Label? _loadMoreHint;

    /// <summary>
    /// Current horizontal offset of the pill strip in pixels, always clamped to between 0 and the
    /// overflow width. The strip is moved by setting its Left to the negated offset.
    /// </summary>
    private int _categoryScrollX;
    /// <summary>
    /// Category list used only when images are off; RebuildCategoryListBox recomputes its
    /// ItemHeight from the category font size and thumbnail mode.
    /// </summary>
    private readonly ListBox _categories = new()
    {
        Dock = DockStyle.Fill,
        IntegralHeight = false,
        DrawMode = DrawMode.OwnerDrawFixed,
        ItemHeight = 42,
        BorderStyle = BorderStyle.None
    };
    /// <summary>
    /// Arrow boxes at both ends of the pill strip; UpdateCategoryArrows hides them both when all
    /// pills fit in the viewport.
    /// </summary>
    private readonly PictureBox _catArrowLeft = new()
    {
        Dock = DockStyle.Left,
        Width = 28,
        SizeMode = PictureBoxSizeMode.CenterImage,
        BackColor = Surface,
        Cursor = Cursors.Hand,
        TabStop = false
    };
    private readonly PictureBox _catArrowRight = new()
    {
        Dock = DockStyle.Right,
        Width = 28,
        SizeMode = PictureBoxSizeMode.CenterImage,
        BackColor = Surface,
        Cursor = Cursors.Hand,
        TabStop = false
    };
    /// <summary>
    /// Read by the click and hover handlers. A disabled arrow stays visible but ignores clicks,
    /// keeps the default cursor and shows the grey bitmap.
    /// </summary>
    private bool _catArrowLeftEnabled = true;
    private bool _catArrowRightEnabled = true;
    /// <summary>
    /// Clips the pill strip. AutoScroll is off because scrolling is done by moving
    /// _categoryPills.Left by hand.
    /// </summary>
    private readonly Panel _categoryViewport = new()
    {
        Dock = DockStyle.Fill,
        BackColor = Surface,
        AutoScroll = false
    };
    /// <summary>
    /// Auto-sizes to the total width of its pills and never wraps, so its width minus the viewport
    /// width gives the scroll range.
    /// </summary>
    private readonly FlowLayoutPanel _categoryPills = new()
    {
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        WrapContents = false,
        FlowDirection = FlowDirection.LeftToRight,
        Padding = new Padding(4, 8, 4, 8),
        BackColor = Surface,
        Location = Point.Empty
    };
    /// <summary>
    /// Starts hidden; ApplyChromeLayout shows it only in image mode.
    /// </summary>
    private readonly Panel _categoryPillsHost = new()
    {
        Dock = DockStyle.Top,
        Height = CategoryHostHeight,
        Visible = false,
        BackColor = Surface,
        Padding = new Padding(0, 0, 0, 2)
    };
    /// <summary>
    /// The tile grid. Its own scrollbar supplies the scroll position that MaybeLoadMore and
    /// ScrollProducts read.
    /// </summary>
    private readonly FlowLayoutPanel _products = new()
    {
        Dock = DockStyle.Fill,
        AutoScroll = true,
        WrapContents = true,
        FlowDirection = FlowDirection.LeftToRight,
        Padding = new Padding(10, 6, 10, 10),
        BackColor = Surface
    };
    /// <summary>
    /// Left rail holding the category list; ApplyChromeLayout also sets the same 150 px width when
    /// the rail is shown.
    /// </summary>
    private readonly Panel _left = new()
    {
        Dock = DockStyle.Left,
        Width = 150,
        BorderStyle = BorderStyle.FixedSingle
    };
    private readonly Panel _right = new() { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None };
    /// <summary>
    /// _allProducts holds every product from Configure. _filteredProducts is the sorted result of
    /// the category and query filters, and tiles are always built from a prefix of it.
    /// </summary>
    private readonly List<ProductTile> _allProducts = new();
    private readonly List<ProductTile> _filteredProducts = new();
    /// <summary>
    /// Maps category id to whether that category has its own image; it feeds the pill and list
    /// items and PrefetchCategoryImagesAsync.
    /// </summary>
    private readonly Dictionary<int, bool> _categoryHasImage = new();
    private string _filterQuery = "";
    /// <summary>
    /// Holds "all", a positive category id written as an invariant number, or "name:" plus the
    /// lowercased name for products whose category id is not positive.
    /// </summary>
    private string _selectedCategoryKey = "all";
    private int _productsPerRow = 5;
    private float _categoryNameFontPt = 8.5f;
    private bool _showCategoryRail = true;

    /// <summary>When true, hides prices on product tiles.</summary>
    public bool HidePrices { get; set; }
    /// <summary>
    /// -1 until the first rebuild. The resize check treats any value of 0 or less as unknown and
    /// always schedules a rebuild.
    /// </summary>
    private int _lastTileWidth = -1;
    /// <summary>
    /// Fingerprint of the product set the current tiles were built from; Configure stores a new
    /// value only when it rebuilds the tiles.
    /// </summary>
    private string _productsFingerprint = "";
    /// <summary>
    /// Count of filtered products currently built as cards in image mode; in text mode it equals
    /// the whole filtered count.
    /// </summary>
    private int _visibleCount = PageSize;
    /// <summary>
    /// Font size used by ComputeTextRowHeight.
    /// </summary>
    private const float TileFontPt = 7.5f;

    /// <summary>
    /// Wires the category strip, the rail and the grid together and builds the arrow bitmaps.
    /// Products and callbacks arrive later through Configure.
    /// </summary>
    public BillingCategoryCatalogHost()
    {
        Dock = DockStyle.Fill;
        BackColor = Surface;

        _catArrowLeftImage = CreateCategoryArrowImage(pointLeft: true, enabled: true);
        _catArrowRightImage = CreateCategoryArrowImage(pointLeft: false, enabled: true);
        _catArrowLeftDisabledImage = CreateCategoryArrowImage(pointLeft: true, enabled: false);
        _catArrowRightDisabledImage = CreateCategoryArrowImage(pointLeft: false, enabled: false);
        _catArrowLeft.Image = _catArrowLeftImage;
        _catArrowRight.Image = _catArrowRightImage;
        // Arrow clicks move the strip 180 px left or right, but only while that direction still
        // has room.
        _catArrowLeft.Click += (_, _) =>
        {
            if (_catArrowLeftEnabled)
                ScrollCategories(-CategoryScrollStep);
        };
        _catArrowRight.Click += (_, _) =>
        {
            if (_catArrowRightEnabled)
                ScrollCategories(CategoryScrollStep);
        };
        // The hover tint appears only on an enabled arrow, while leaving always restores the
        // Surface background.
        _catArrowLeft.MouseEnter += (_, _) =>
        {
            if (_catArrowLeftEnabled)
                _catArrowLeft.BackColor = Color.FromArgb(241, 245, 249);
        };
        _catArrowRight.MouseEnter += (_, _) =>
        {
            if (_catArrowRightEnabled)
                _catArrowRight.BackColor = Color.FromArgb(241, 245, 249);
        };
        _catArrowLeft.MouseLeave += (_, _) => _catArrowLeft.BackColor = Surface;
        _catArrowRight.MouseLeave += (_, _) => _catArrowRight.BackColor = Surface;
        _categoryViewport.Controls.Add(_categoryPills);
        // The maximum offset depends on the viewport width, so a resize re-clamps the offset and
        // refreshes the arrow states.
        _categoryViewport.Resize += (_, _) => ClampCategoryScroll();
        // The Fill viewport is added before the two edge-docked arrows. Docking lays out the
        // later-added controls first, so the arrows take the edges and the viewport fills the
        // space between them.
        _categoryPillsHost.Controls.Add(_categoryViewport);
        _categoryPillsHost.Controls.Add(_catArrowLeft);
        _categoryPillsHost.Controls.Add(_catArrowRight);

        _left.Controls.Add(_categories);
        _right.Controls.Add(_products);
        // Added in this order so the top strip, added last, is docked first and spans the full
        // width. The left rail then takes its column below the strip, and the Fill panel gets what
        // remains.
        Controls.Add(_right);
        Controls.Add(_left);
        Controls.Add(_categoryPillsHost);

        _categories.DrawItem += DrawCategory;
        // Setting SelectedIndex inside RebuildCategoryListBox also raises this event. When the key
        // already matches, SelectCategory returns at once, which stops the rebuild from repeating
        // itself.
        _categories.SelectedIndexChanged += (_, _) =>
        {
            if (_categories.SelectedItem is CategoryItem item)
                SelectCategory(item.Key);
            else if (_categories.SelectedIndex == 0)
                SelectCategory("all");
        };
        // A resize only schedules a debounced rebuild. The wheel check is posted with BeginInvoke
        // so it runs after the current wheel message has been handled.
        _products.Resize += (_, _) => ScheduleWidthRebuildIfNeeded();
        _products.Scroll += (_, _) => MaybeLoadMore();
        _products.MouseWheel += (_, _) => BeginInvoke(MaybeLoadMore);
    }

    /// <summary>
    /// Moves the strip by delta and clamps the result. Example: pills 900 px wide in a 600 px
    /// viewport give a maximum of 300, so a right click from 180 yields 360, clamped to 300, and
    /// sets Left to -300; at that point the right arrow turns disabled.
    /// </summary>
    private void ScrollCategories(int delta)
    {
        var maxScroll = Math.Max(0, _categoryPills.Width - _categoryViewport.ClientSize.Width);
        _categoryScrollX = Math.Clamp(_categoryScrollX + delta, 0, maxScroll);
        _categoryPills.Left = -_categoryScrollX;
        UpdateCategoryArrows(maxScroll);
    }

    /// <summary>
    /// Re-applies the current offset within the current range. It runs after viewport resizes and
    /// pill rebuilds, so the strip never stays scrolled past its end after it shrinks.
    /// </summary>
    private void ClampCategoryScroll()
    {
        var maxScroll = Math.Max(0, _categoryPills.Width - _categoryViewport.ClientSize.Width);
        _categoryScrollX = Math.Clamp(_categoryScrollX, 0, maxScroll);
        _categoryPills.Left = -_categoryScrollX;
        UpdateCategoryArrows(maxScroll);
    }

    /// <summary>
    /// Both arrows are shown only when the strip overflows. With a maximum of 0 the offset is also
    /// 0, so both directions come out disabled. Resetting BackColor clears any hover tint left from
    /// before the state changed.
    /// </summary>
    private void UpdateCategoryArrows(int maxScroll)
    {
        var canScroll = maxScroll > 0;
        _catArrowLeft.Visible = canScroll;
        _catArrowRight.Visible = canScroll;
        _catArrowLeftEnabled = _categoryScrollX > 0;
        _catArrowRightEnabled = _categoryScrollX < maxScroll;
        _catArrowLeft.Image = _catArrowLeftEnabled ? _catArrowLeftImage : _catArrowLeftDisabledImage;
        _catArrowRight.Image = _catArrowRightEnabled ? _catArrowRightImage : _catArrowRightDisabledImage;
        _catArrowLeft.Cursor = _catArrowLeftEnabled ? Cursors.Hand : Cursors.Default;
        _catArrowRight.Cursor = _catArrowRightEnabled ? Cursors.Hand : Cursors.Default;
        _catArrowLeft.BackColor = Surface;
        _catArrowRight.BackColor = Surface;
    }

    /// <summary>
    /// Draws a 24x24 anti-aliased bitmap of a filled circle with a ring and a chevron. Enabled and
    /// disabled forms differ only in their colours, and the caller keeps the returned bitmap in a
    /// field for reuse.
    /// </summary>
    private static Image CreateCategoryArrowImage(bool pointLeft, bool enabled)
    {
        var bmp = new Bitmap(24, 24);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.Clear(Color.Transparent);

        var ring = enabled ? Color.FromArgb(209, 213, 219) : Color.FromArgb(229, 231, 235);
        var ringFill = enabled ? Color.White : Color.FromArgb(249, 250, 251);
        var arrowColor = enabled ? Color.FromArgb(55, 65, 81) : Color.FromArgb(156, 163, 175);

        using (var brush = new SolidBrush(ringFill))
            g.FillEllipse(brush, 1, 1, 21, 21);
        using (var pen = new Pen(ring, 1.25f))
            g.DrawEllipse(pen, 1, 1, 21, 21);

        // Three points forming the chevron, with its tip at x 9 for left and x 15 for right,
        // centred vertically on y 12.
        Point[] points = pointLeft
            ? new[] { new Point(14, 7), new Point(9, 12), new Point(14, 17) }
            : new[] { new Point(10, 7), new Point(15, 12), new Point(10, 17) };
        using (var pen = new Pen(arrowColor, 2f)
        {
            StartCap = System.Drawing.Drawing2D.LineCap.Round,
            EndCap = System.Drawing.Drawing2D.LineCap.Round,
            LineJoin = System.Drawing.Drawing2D.LineJoin.Round
        })
        {
            g.DrawLines(pen, points);
        }

        return bmp;
    }

    /// <summary>
    /// Skips changes of 2 px or less once a width is known. Each qualifying Resize restarts the
    /// timer, so a burst of resizes leads to one rebuild 120 ms after the last. Removing the
    /// handler before adding it keeps exactly one subscription.
    /// </summary>
    private void ScheduleWidthRebuildIfNeeded()
    {
        var width = ComputeTileWidth();
        if (_lastTileWidth > 0 && Math.Abs(width - _lastTileWidth) <= 2)
            return;

        _resizeRebuildTimer ??= new System.Windows.Forms.Timer { Interval = 120 };
        _resizeRebuildTimer.Stop();
        _resizeRebuildTimer.Tick -= OnResizeRebuildTick;
        _resizeRebuildTimer.Tick += OnResizeRebuildTick;
        _resizeRebuildTimer.Start();
    }

    /// <summary>
    /// Stops the timer so it fires only once, then re-checks the width because it may have returned
    /// to its old value during the wait. The rebuild keeps paging, so the number of cards already
    /// loaded is preserved.
    /// </summary>
    private void OnResizeRebuildTick(object? sender, EventArgs e)
    {
        _resizeRebuildTimer?.Stop();
        var width = ComputeTileWidth();
        if (_lastTileWidth > 0 && Math.Abs(width - _lastTileWidth) <= 2)
            return;

        RebuildProductTiles(resetPaging: false);
    }

    /// <summary>
    /// Replaces the product list and callbacks, then rebuilds only what changed. The change flags
    /// are computed before the fields are overwritten. Categories are rebuilt when the layout, the
    /// product fingerprint or the image mode changes. Tiles are rebuilt when the image mode or
    /// fingerprint changes or the grid is empty; otherwise only the quantity boxes are refreshed.
    /// Because HidePrices is part of the fingerprint, setting it before Configure causes a rebuild.
    /// </summary>
    public void Configure(
        IEnumerable<ProductTile> products,
        int productsPerRow,
        bool showProductImages,
        bool showCategoryImages,
        BillingProductImageCache imageCache,
        Func<ProductTile, Task> onProductClick,
        IReadOnlyDictionary<int, bool>? categoryHasImage = null,
        float categoryNameFontPt = 8.5f,
        bool showCategoryRail = true,
        Func<ProductTile, decimal>? getCartQty = null,
        Func<ProductTile, int, Task>? adjustQty = null,
        Func<ProductTile, decimal, Task>? setQty = null,
        Func<ProductTile, Task<IReadOnlyList<CatalogPriceOption>>>? loadPriceOptions = null,
        Func<ProductTile, string?>? getSelectedPriceKey = null,
        Func<ProductTile, string, Task>? onPriceKeyChanged = null)
    {
        _allProducts.Clear();
        _allProducts.AddRange(products);
        _categoryHasImage.Clear();
        if (categoryHasImage != null)
        {
            foreach (var pair in categoryHasImage)
                _categoryHasImage[pair.Key] = pair.Value;
        }

        // A per-row value of 0 or less is raised to 1 so the width division in ComputeTileWidth
        // stays valid.
        _productsPerRow = Math.Max(1, productsPerRow);
        var imageModeChanged = _showProductImages != showProductImages;
        // Compares against the normalised font size (a value of 0 or less becomes 8.5) with a 0.01
        // tolerance, so repeating the same setting does not count as a layout change.
        var layoutChanged = _showCategoryRail != showCategoryRail
            || Math.Abs(_categoryNameFontPt - (categoryNameFontPt > 0 ? categoryNameFontPt : 8.5f)) > 0.01f
            || _showCategoryImages != showCategoryImages;
        _showProductImages = showProductImages;
        _showCategoryImages = showCategoryImages;
        _showCategoryRail = showCategoryRail;
        _categoryNameFontPt = categoryNameFontPt > 0 ? categoryNameFontPt : 8.5f;
        _imageCache = imageCache;
        _onProductClick = onProductClick;
        _getCartQty = getCartQty;
        _adjustQty = adjustQty;
        _setQty = setQty;
        _loadPriceOptions = loadPriceOptions;
        _getSelectedPriceKey = getSelectedPriceKey;
        _onPriceKeyChanged = onPriceKeyChanged;

        // Shows the pill strip or the left rail first, so RebuildCategories fills the selector
        // that is actually visible.
        ApplyChromeLayout();

        var newFingerprint = BuildProductsFingerprint(_allProducts, _productsPerRow, _showProductImages, HidePrices);
        var productsChanged = !string.Equals(newFingerprint, _productsFingerprint, StringComparison.Ordinal);

        if (layoutChanged || productsChanged || imageModeChanged)
            RebuildCategories();

        // An empty grid is rebuilt even when nothing else changed; otherwise the existing tiles
        // are kept and only their quantity boxes are updated.
        if (imageModeChanged || productsChanged || _products.Controls.Count == 0)
        {
            _productsFingerprint = newFingerprint;
            RebuildProductTiles(resetPaging: true);
        }
        else
        {
            RefreshCartQuantities();
        }

        // Category thumbnails are drawn only by the list box, so prefetching runs only when images
        // are off; the returned task is not awaited.
        if (_showCategoryImages && !_showProductImages)
            _ = PrefetchCategoryImagesAsync();
    }

    /// <summary>
    /// Image mode shows the pill strip and hides the rail whatever _showCategoryRail says.
    /// Otherwise the strip is collapsed to 0 height, the rail follows its flag, and the grid
    /// switches to the system window colour.
    /// </summary>
    private void ApplyChromeLayout()
    {
        if (_showProductImages)
        {
            _left.Visible = false;
            _left.Width = 0;
            _categoryPillsHost.Visible = true;
            _categoryPillsHost.Height = CategoryHostHeight;
            _products.BackColor = Surface;
            _right.BackColor = Surface;
            return;
        }

        _categoryPillsHost.Visible = false;
        _categoryPillsHost.Height = 0;
        _left.Visible = _showCategoryRail;
        _left.Width = _showCategoryRail ? 150 : 0;
        _products.BackColor = SystemColors.Window;
        _right.BackColor = SystemColors.Window;
    }

    /// <summary>
    /// Encodes the layout settings and the ordered product ids into one string. Example: 5 per row,
    /// images on, prices shown, and products (combo 0, product 12, finished 0, with image) and (0,
    /// 13, 0, no image) give "5|1|0|0:12:0:1;0:13:0:0;". Only the ids and HasImage are included for
    /// each product, so a change to any other field leaves the fingerprint the same.
    /// </summary>
    private static string BuildProductsFingerprint(
        IReadOnlyList<ProductTile> products,
        int perRow,
        bool showImages,
        bool hidePrices)
    {
        var sb = new System.Text.StringBuilder(products.Count * 12 + 16);
        sb.Append(perRow).Append('|')
          .Append(showImages ? 1 : 0).Append('|')
          .Append(hidePrices ? 1 : 0).Append('|');
        foreach (var p in products)
            sb.Append(p.ComboPackId).Append(':')
              .Append(p.ProductId).Append(':')
              .Append(p.FinishedProductId).Append(':')
              .Append(p.HasImage ? 1 : 0).Append(';');
        return sb.ToString();
    }

    /// <summary>Updates qty badges on existing tiles (no reload, no reflow).</summary>
    public void RefreshCartQuantity(ProductTile product)
    {
        if (_getCartQty == null) return;
        foreach (System.Windows.Forms.Control ctl in _products.Controls)
        {
            if (ctl is not Panel tile) continue;
            if (tile.Tag is not ProductTile p || !SameProduct(p, product)) continue;
            ApplyQtyToTile(tile, FormatCartQty(_getCartQty(p)));
            return;
        }
    }

    /// <summary>Updates qty badges on all mapped tiles.</summary>
    public void RefreshCartQuantities()
    {
        if (_getCartQty == null) return;
        foreach (System.Windows.Forms.Control ctl in _products.Controls)
        {
            if (ctl is not Panel tile) continue;
            if (tile.Tag is not ProductTile p) continue;
            ApplyQtyToTile(tile, FormatCartQty(_getCartQty(p)));
        }
    }

    /// <summary>Scrolls the product grid by pixels (positive = down). Returns false when no vertical scroll applied.</summary>
    public bool ScrollProducts(int deltaPixels)
    {
        if (!_products.Visible || !_products.AutoScroll) return false;
        var maxY = Math.Max(0, _products.DisplayRectangle.Height - _products.ClientSize.Height);
        if (maxY <= 0) return false;
        var currentY = -_products.AutoScrollPosition.Y;
        var nextY = Math.Clamp(currentY + deltaPixels, 0, maxY);
        if (nextY == currentY) return false;
        // The setter takes positive offsets, which is why the current X is negated back.
        // MaybeLoadMore follows because a programmatic scroll may have reached the paging
        // threshold.
        _products.AutoScrollPosition = new Point(-_products.AutoScrollPosition.X, nextY);
        MaybeLoadMore();
        return true;
    }

    /// <summary>Focuses qty editor; prefers tile when <paramref name="preferred"/> is set, else cart/first product.</summary>
    public bool FocusQuantityEditor(ProductTile? preferred = null)
    {
        if (!_showProductImages || !_products.Visible) return false;

        Control? firstQty = null;
        Control? cartQty = null;
        Control? preferredQty = null;
        foreach (System.Windows.Forms.Control ctl in _products.Controls)
        {
            if (ctl is not Panel tile || tile.Tag is not ProductTile p) continue;
            var qty = FindNamedControl(tile, "qtyValue");
            if (qty == null || !qty.CanFocus) continue;
            firstQty ??= qty;
            if (preferred != null && SameProduct(p, preferred))
                preferredQty = qty;
            if ((_getCartQty?.Invoke(p) ?? 0) > 0)
                cartQty ??= qty;
        }

        Control? target = preferredQty ?? cartQty ?? firstQty;
        if (target == null)
            return false;

        _products.ScrollControlIntoView(target.Parent ?? target);
        target.Focus();
        if (target is TextBox tb)
            tb.SelectAll();
        return true;
    }

    /// <summary>Opens the special-price combo (₹) for a tile; prefers tile matching <paramref name="preferred"/>.</summary>
    public bool FocusSpecialPriceEditor(ProductTile? preferred = null)
    {
        if (!_showProductImages || !_products.Visible || HidePrices) return false;

        ComboBox? firstPriceCombo = null;
        ComboBox? preferredCombo = null;
        ComboBox? cartCombo = null;
        foreach (System.Windows.Forms.Control ctl in _products.Controls)
        {
            if (ctl is not Panel tile || tile.Tag is not ProductTile p) continue;
            if (FindNamedControl(tile, "priceCombo") is not ComboBox priceCombo || !priceCombo.CanFocus)
                continue;

            firstPriceCombo ??= priceCombo;
            if (preferred != null && SameProduct(p, preferred))
                preferredCombo = priceCombo;
            if ((_getCartQty?.Invoke(p) ?? 0) > 0)
                cartCombo ??= priceCombo;
        }

        var target = preferredCombo ?? cartCombo ?? firstPriceCombo;
        if (target == null)
            return false;

        _products.ScrollControlIntoView(target.Parent ?? target);
        target.Focus();
        BeginInvoke(() =>
        {
            if (target.IsDisposed || !target.Focused)
                return;
            target.DroppedDown = true;
        });
        return true;
    }

    /// <summary>
    /// Combo packs compare on all three ids; otherwise a positive product id on either side
    /// decides; otherwise the finished-product ids are compared. Example: (combo 0, product 7,
    /// finished 0) and (combo 0, product 7, finished 3) match by product id, while combo 4 against
    /// combo 0 never matches.
    /// </summary>
    private static bool SameProduct(ProductTile a, ProductTile b)
    {
        if (a.ComboPackId > 0 || b.ComboPackId > 0)
            return a.ComboPackId == b.ComboPackId && a.ProductId == b.ProductId && a.FinishedProductId == b.FinishedProductId;
        if (a.ProductId > 0 || b.ProductId > 0)
            return a.ProductId == b.ProductId;
        return a.FinishedProductId == b.FinishedProductId;
    }

    /// <summary>
    /// Returns without writing when the text is already equal. The suppress flag is cleared in
    /// finally so a failed write cannot leave typed edits blocked.
    /// </summary>
    private void ApplyQtyToTile(Panel tile, string qtyText)
    {
        var qty = FindNamedControl(tile, "qtyValue");
        if (qty == null) return;
        if (string.Equals(qty.Text, qtyText, StringComparison.Ordinal)) return;
        _suppressQtyEdit = true;
        try
        {
            qty.Text = qtyText;
        }
        finally
        {
            _suppressQtyEdit = false;
        }
    }

    /// <summary>
    /// Depth-first search that checks the root itself first and returns the first match in child
    /// order, or null when no control has the name.
    /// </summary>
    private static Control? FindNamedControl(Control root, string name)
    {
        if (string.Equals(root.Name, name, StringComparison.Ordinal))
            return root;
        foreach (System.Windows.Forms.Control child in root.Controls)
        {
            var found = FindNamedControl(child, name);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>
    /// Zero and negative quantities show as "0"; others use up to two decimals in invariant format,
    /// so 2.000 becomes "2" and 1.256 becomes "1.26".
    /// </summary>
    private static string FormatCartQty(decimal qty) =>
        qty <= 0 ? "0" : qty.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// A null query counts as empty and the query is trimmed. An unchanged query does nothing; a
    /// new one refilters and restarts paging from the first page.
    /// </summary>
    public void SetFilterQuery(string? query)
    {
        var q = query?.Trim() ?? "";
        if (string.Equals(_filterQuery, q, StringComparison.Ordinal)) return;
        _filterQuery = q;
        RebuildProductTiles(resetPaging: true);
    }

    /// <summary>
    /// Keys are compared case-insensitively. The categories are rebuilt because the pill highlight
    /// is fixed when a pill is built, and the tiles are rebuilt from the first page.
    /// </summary>
    private void SelectCategory(string key)
    {
        if (string.Equals(_selectedCategoryKey, key, StringComparison.OrdinalIgnoreCase))
            return;
        _selectedCategoryKey = key;
        RebuildCategories();
        RebuildProductTiles(resetPaging: true);
    }

    /// <summary>
    /// Loads category images one by one on the UI context, skipping ids of 0 or less and categories
    /// flagged as having no image, then repaints the list so DrawCategory can use them from the
    /// cache.
    /// </summary>
    private async Task PrefetchCategoryImagesAsync()
    {
        if (_imageCache == null) return;
        foreach (var kv in _categoryHasImage)
        {
            if (!kv.Value || kv.Key <= 0) continue;
            await _imageCache.GetCategoryAsync(kv.Key, true).ConfigureAwait(true);
        }
        if (!_categories.IsDisposed)
            _categories.Invalidate();
    }

    /// <summary>
    /// Rebuilds whichever selector the current mode shows, either the pills or the list box.
    /// </summary>
    private void RebuildCategories()
    {
        var items = BuildCategoryItems();

        if (_showProductImages)
        {
            RebuildCategoryPills(items);
            return;
        }

        RebuildCategoryListBox(items);
    }

    /// <summary>
    /// Builds one item per distinct key, where the first product seen sets the name. A blank
    /// category becomes "Uncategorized". Example: id-less categories " Sweets " and "sweets" both
    /// give key "name:sweets" and one item named "Sweets". Items are sorted by name, ignoring case.
    /// </summary>
    private List<CategoryItem> BuildCategoryItems()
    {
        var map = new Dictionary<string, CategoryItem>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in _allProducts)
        {
            var name = string.IsNullOrWhiteSpace(p.CategoryName) ? "Uncategorized" : p.CategoryName.Trim();
            var key = p.CategoryId > 0 ? p.CategoryId.ToString(System.Globalization.CultureInfo.InvariantCulture) : $"name:{name.ToLowerInvariant()}";
            if (!map.ContainsKey(key))
            {
                bool hasImg = p.CategoryId > 0 && _categoryHasImage.TryGetValue(p.CategoryId, out var ch) && ch;
                map[key] = new CategoryItem { Key = key, Name = name, CategoryId = p.CategoryId, HasCategoryImage = hasImg };
            }
        }

        return map.Values.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Puts an "All Products" pill before the sorted items and resets the offset to 0. The final
    /// clamp is posted with BeginInvoke so it runs once the new pill widths have been laid out.
    /// </summary>
    private void RebuildCategoryPills(List<CategoryItem> items)
    {
        _categoryPills.SuspendLayout();
        _categoryPills.Controls.Clear();

        _categoryPills.Controls.Add(BuildCategoryPill(new CategoryItem { Key = "all", Name = "All Products", CategoryId = 0 }));
        foreach (var item in items)
            _categoryPills.Controls.Add(BuildCategoryPill(item));

        _categoryPills.ResumeLayout(performLayout: true);
        _categoryScrollX = 0;
        _categoryPills.Left = 0;
        _categoryPills.PerformLayout();
        BeginInvoke(ClampCategoryScroll);
    }

    /// <summary>
    /// The selected state, text, font and colours are captured when the pill is built; a selection
    /// change therefore needs RebuildCategoryPills to move the highlight. The width is at least 72
    /// px, or the measured text width plus 32.
    /// </summary>
    private Control BuildCategoryPill(CategoryItem item)
    {
        var selected = string.Equals(_selectedCategoryKey, item.Key, StringComparison.OrdinalIgnoreCase);
        var text = string.IsNullOrWhiteSpace(item.Name) ? "—" : item.Name;
        var font = new Font("Segoe UI Semibold", 9.5f, selected ? FontStyle.Bold : FontStyle.Regular);
        var textSize = TextRenderer.MeasureText(text, font);
        var fill = selected ? AccentBlue : PillIdleBg;
        var fg = selected ? Color.White : Color.FromArgb(30, 64, 175);
        var currentBg = fill;

        var pill = new Panel
        {
            Width = Math.Max(72, textSize.Width + 32),
            Height = 36,
            Margin = new Padding(0, 2, 8, 2),
            Cursor = Cursors.Hand,
            Tag = item.Key,
            BackColor = Color.Transparent
        };

        // The shape is inset by 1 px on each side so the wider 2 px selected border stays inside
        // the pill. The text is centred and ends in an ellipsis when it does not fit.
        pill.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            var rect = new Rectangle(1, 1, pill.Width - 3, pill.Height - 3);
            using var path = RoundedRect(rect, 14);
            using var fillBrush = new SolidBrush(currentBg);
            e.Graphics.FillPath(fillBrush, path);
            using var borderPen = new Pen(selected ? AccentBlue : PillBorder, selected ? 2f : 1.5f);
            e.Graphics.DrawPath(borderPen, path);
            TextRenderer.DrawText(
                e.Graphics,
                text,
                font,
                rect,
                fg,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        };

        pill.Click += (_, _) =>
        {
            if (pill.Tag is string key)
                SelectCategory(key);
        };
        // Hover changes only the captured background of unselected pills and repaints them;
        // selected pills keep the accent fill.
        pill.MouseEnter += (_, _) =>
        {
            if (!selected)
            {
                currentBg = Color.FromArgb(239, 246, 255);
                pill.Invalidate();
            }
        };
        pill.MouseLeave += (_, _) =>
        {
            if (!selected)
            {
                currentBg = PillIdleBg;
                pill.Invalidate();
            }
        };

        return pill;
    }

    /// <summary>
    /// Builds a closed path from four quarter arcs running clockwise from the top-left corner, with
    /// the diameter clamped to the bounds. Example: a 36 px pill gives a 33 px high rectangle, and
    /// radius 14 gives a diameter of 28, which fits. The caller disposes the returned path.
    /// </summary>
    private static System.Drawing.Drawing2D.GraphicsPath RoundedRect(Rectangle bounds, int radius)
    {
        var diameter = radius * 2;
        var path = new System.Drawing.Drawing2D.GraphicsPath();
        if (diameter > bounds.Width) diameter = bounds.Width;
        if (diameter > bounds.Height) diameter = bounds.Height;
        var arc = new Rectangle(bounds.Location, new Size(diameter, diameter));
        path.AddArc(arc, 180, 90);
        arc.X = bounds.Right - diameter;
        path.AddArc(arc, 270, 90);
        arc.Y = bounds.Bottom - diameter;
        path.AddArc(arc, 0, 90);
        arc.X = bounds.Left;
        path.AddArc(arc, 90, 90);
        path.CloseFigure();
        return path;
    }

    /// <summary>
    /// Refills the list inside BeginUpdate and EndUpdate and restores the previous key by exact
    /// match, falling back to the "All" row at index 0. The key field is then synced to what the
    /// list actually selected.
    /// </summary>
    private void RebuildCategoryListBox(List<CategoryItem> items)
    {
        var selectedKey = _selectedCategoryKey;
        _categories.BeginUpdate();
        try
        {
            // Item height grows with the font size. Example at 8.5 pt: with thumbnails, 8.5 × 4 +
            // 20 = 54, raised to 56; without, 21 + 12 = 33, raised to 36.
            _categories.ItemHeight = _showCategoryImages
                ? Math.Max(56, (int)(_categoryNameFontPt * 4) + 20)
                : Math.Max(36, (int)(_categoryNameFontPt * 2.5f) + 12);
            _categories.Items.Clear();
            _categories.Items.Add(new CategoryItem { Key = "all", Name = "All", CategoryId = 0 });
            foreach (var item in items) _categories.Items.Add(item);

            var selectIndex = 0;
            for (var i = 0; i < _categories.Items.Count; i++)
            {
                if (_categories.Items[i] is CategoryItem ci && ci.Key == selectedKey)
                {
                    selectIndex = i;
                    break;
                }
            }
            _categories.SelectedIndex = selectIndex;
            _selectedCategoryKey = (_categories.SelectedItem as CategoryItem)?.Key ?? "all";
        }
        finally
        {
            _categories.EndUpdate();
        }
    }

    /// <summary>
    /// Copies the filtered sequence into a list so paging and Take can index it without filtering
    /// again.
    /// </summary>
    private void RefreshFilteredList()
    {
        _filteredProducts.Clear();
        _filteredProducts.AddRange(FilteredProducts());
    }

    /// <summary>
    /// Applies the category key, then the query, then sorts by name and item code. A "name:" key
    /// keeps its lowercase name after removing the five-character prefix and compares it against
    /// each product's normalised category name, ignoring case. Any other key is parsed as an id,
    /// and a key that is unparsed or not positive applies no category filter.
    /// </summary>
    private IEnumerable<ProductTile> FilteredProducts()
    {
        IEnumerable<ProductTile> pool = _allProducts;

        if (!string.Equals(_selectedCategoryKey, "all", StringComparison.OrdinalIgnoreCase))
        {
            if (_selectedCategoryKey.StartsWith("name:", StringComparison.OrdinalIgnoreCase))
            {
                var want = _selectedCategoryKey[5..];
                pool = pool.Where(p =>
                    (string.IsNullOrWhiteSpace(p.CategoryName) ? "Uncategorized" : p.CategoryName.Trim())
                        .Equals(want, StringComparison.OrdinalIgnoreCase));
            }
            else if (int.TryParse(_selectedCategoryKey, out var cid) && cid > 0)
            {
                pool = pool.Where(p => p.CategoryId == cid);
            }
        }

        if (_filterQuery.Length > 0)
        {
            var q = _filterQuery;
            // The query is also transliterated, and a non-blank result is matched against product
            // names, so a query typed in Latin letters can match names stored in Tamil script.
            var qTamil = Tanglish.OfflineTamilTransliterator.Transliterate(q);
            pool = pool.Where(p =>
                p.ItemCode.Contains(q, StringComparison.OrdinalIgnoreCase)
                || p.ProductName.Contains(q, StringComparison.OrdinalIgnoreCase)
                || (!string.IsNullOrWhiteSpace(p.Thanglish) && p.Thanglish.Contains(q, StringComparison.OrdinalIgnoreCase))
                || (!string.IsNullOrWhiteSpace(qTamil) && p.ProductName.Contains(qTamil, StringComparison.OrdinalIgnoreCase))
                || p.CategoryName.Contains(q, StringComparison.OrdinalIgnoreCase)
                || p.HsnCode.Contains(q, StringComparison.OrdinalIgnoreCase)
                || (!string.IsNullOrWhiteSpace(p.Barcode) && p.Barcode.Contains(q, StringComparison.OrdinalIgnoreCase)));
        }

        return pool.OrderBy(p => p.ProductName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(p => p.ItemCode, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Subtracts one gap per tile because each tile has a right margin of that size. Example:
    /// client 1000 and padding 20 give 980; in image mode (gap 12, 5 per row) (980 - 60) / 5 = 184,
    /// above the 160 minimum. In text mode (gap 6) the width is 190.
    /// </summary>
    private int ComputeTileWidth()
    {
        var paddingW = _products.Padding.Left + _products.Padding.Right;
        var available = Math.Max(80, _products.ClientSize.Width - paddingW);
        var gap = _showProductImages ? 12 : 6;
        var perRow = Math.Max(1, _productsPerRow);
        var w = (available - gap * perRow) / perRow;
        var minW = _showProductImages ? 160 : 72;
        return Math.Max(minW, w);
    }

    /// <summary>
    /// Height of two lines of tile-font text plus 10 px.
    /// </summary>
    private int ComputeTextRowHeight()
    {
        using var font = new Font(_products.Font.FontFamily, TileFontPt);
        return font.Height * 2 + 10;
    }

    /// <summary>
    /// Height of the card's bottom section: 40 for name and code, a price row of 28 with a combo,
    /// 22 with an MRP label or 0 when prices are hidden, 34 for quantity, and 10 for padding. With
    /// a combo that is 112. BuildImageProductCard sizes its meta panel with the same formula, so
    /// the picture keeps the imageSize height.
    /// </summary>
    private int ComputeImageCardChromeHeight()
    {
        var rows = 0;
        if (!HidePrices)
            rows = _loadPriceOptions != null ? 28 : 22;
        const int nameRow = 40;
        const int codeRow = 34;
        const int cardPadding = 4 + 6;
        return nameRow + rows + codeRow + cardPadding;
    }

    /// <summary>
    /// Fully rebuilds the grid: bumps the generation, refilters, sizes and replaces every tile,
    /// then starts image prefetch. Paging restarts on request and always in text mode, where it
    /// covers the whole list. Example with width 184 in image mode: image min(140, 176) = 140, tile
    /// 140 + 112 = 252 px; in text mode the tile is min(72, 92 + 28) = 72 px high.
    /// </summary>
    private void RebuildProductTiles(bool resetPaging)
    {
        var generation = ++_rebuildGeneration;
        RefreshFilteredList();

        if (resetPaging || !_showProductImages)
        {
            _visibleCount = _showProductImages
                ? Math.Min(PageSize, _filteredProducts.Count)
                : _filteredProducts.Count;
        }

        var gap = _showProductImages ? 12 : 6;
        var tileWidth = ComputeTileWidth();
        _lastTileWidth = tileWidth;
        var textRowHeight = ComputeTextRowHeight();
        var imageSize = _showProductImages
            ? Math.Max(90, Math.Min(140, tileWidth - 8))
            : Math.Max(64, tileWidth - 6);
        var chromeHeight = _showProductImages ? ComputeImageCardChromeHeight() : 0;
        var tileHeight = _showProductImages
            ? imageSize + chromeHeight
            : Math.Max(48, Math.Min(72, tileWidth / 2 + 28));

        var page = _showProductImages
            ? _filteredProducts.Take(_visibleCount).ToList()
            : _filteredProducts.Take(240).ToList();

        _products.SuspendLayout();
        // Controls are copied into an array before Clear and then disposed one by one, because
        // Clear only detaches them.
        var oldTiles = _products.Controls.Cast<Control>().ToArray();
        _products.Controls.Clear();
        foreach (var oldTile in oldTiles)
            oldTile.Dispose();
        // The load-more label was among the disposed controls, so it is forgotten here and
        // UpdateLoadMoreHint creates a new one.
        _loadMoreHint = null;

        foreach (var product in page)
            _products.Controls.Add(BuildProductTile(product, tileWidth, tileHeight, textRowHeight, gap));

        if (_showProductImages)
            UpdateLoadMoreHint(tileWidth, gap);

        _products.ResumeLayout();

        if (_showProductImages && _imageCache != null && page.Count > 0)
            _ = PrefetchProductImagesAsync(page, generation);
    }

    /// <summary>
    /// Keeps the load-more label in step with the remaining count: it is removed and disposed when
    /// nothing is left, created once, and re-added at the end after AppendNextPage took it out.
    /// Example: 100 filtered with 24 shown reads "(76 more)".
    /// </summary>
    private void UpdateLoadMoreHint(int tileWidth, int gap)
    {
        var remaining = _filteredProducts.Count - _visibleCount;
        if (remaining <= 0)
        {
            if (_loadMoreHint != null)
            {
                _products.Controls.Remove(_loadMoreHint);
                _loadMoreHint.Dispose();
                _loadMoreHint = null;
            }
            return;
        }

        if (_loadMoreHint == null)
        {
            _loadMoreHint = new Label
            {
                Name = "loadMoreHint",
                AutoSize = false,
                Height = 36,
                Width = Math.Max(CategoryScrollStep, tileWidth),
                Margin = new Padding(0, 4, gap, 4),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = AccentBlue,
                Cursor = Cursors.Hand,
                BackColor = Color.Transparent
            };
            _loadMoreHint.Click += (_, _) => AppendNextPage();
            _products.Controls.Add(_loadMoreHint);
        }
        else if (!_products.Controls.Contains(_loadMoreHint))
        {
            _products.Controls.Add(_loadMoreHint);
        }

        _loadMoreHint.Width = Math.Max(220, tileWidth);
        _loadMoreHint.Text = _loadingMore
            ? "Loading more products…"
            : $"Load more products ({remaining} more) — or scroll down";
    }

    /// <summary>
    /// Appends a page when the bottom of the view is within 160 px of the content end. Example:
    /// offset 1000 and client 600 give a bottom of 1600; with 1700 px of content, 1600 ≥ 1540, so
    /// the next page is added.
    /// </summary>
    private void MaybeLoadMore()
    {
        if (!_showProductImages || _loadingMore) return;
        if (_visibleCount >= _filteredProducts.Count) return;

        var viewBottom = -_products.AutoScrollPosition.Y + _products.ClientSize.Height;
        var contentHeight = _products.DisplayRectangle.Height;
        if (viewBottom >= contentHeight - 160)
            AppendNextPage();
    }

    /// <summary>
    /// Adds up to 24 more cards without clearing the grid. The label is removed first so the new
    /// cards come before it, and is then re-added. Example: 30 shown of 100 adds items 30 to 53 and
    /// sets the count to 54. The generation is not bumped, so the prefetch for this page stays
    /// valid until the next full rebuild.
    /// </summary>
    private void AppendNextPage()
    {
        if (!_showProductImages || _loadingMore) return;
        if (_visibleCount >= _filteredProducts.Count) return;

        _loadingMore = true;
        var gap = 12;
        var w = ComputeTileWidth();
        var imageSize = Math.Max(90, Math.Min(140, w - 8));
        var tileH = imageSize + ComputeImageCardChromeHeight();
        var start = _visibleCount;
        var end = Math.Min(_visibleCount + PageSize, _filteredProducts.Count);
        var page = _filteredProducts.Skip(start).Take(end - start).ToList();
        _visibleCount = end;

        _products.SuspendLayout();
        if (_loadMoreHint != null)
            _products.Controls.Remove(_loadMoreHint);
        var generation = _rebuildGeneration;
        foreach (var product in page)
            _products.Controls.Add(BuildProductTile(product, w, tileH, ComputeTextRowHeight(), gap));
        UpdateLoadMoreHint(w, gap);
        _products.ResumeLayout();
        _loadingMore = false;

        if (_imageCache != null && page.Count > 0)
            _ = PrefetchProductImagesAsync(page, generation);
    }

    /// <summary>
    /// Asks the cache to load the page's images and then resumes on the UI thread. It quits if a
    /// newer rebuild happened or the control is gone. Otherwise every image tile in the grid, not
    /// only this page, with a still-empty picture gets a paint started. Any exception is swallowed.
    /// </summary>
    private async Task PrefetchProductImagesAsync(IReadOnlyList<ProductTile> page, int generation)
    {
        if (_imageCache == null) return;
        try
        {
            await _imageCache.PrefetchAsync(
                page.Where(p => p.HasImage)
                    .Select(p => (p.ProductId, p.FinishedProductId, p.HasImage, p.ComboPackId)))
                .ConfigureAwait(true);

            if (generation != _rebuildGeneration || IsDisposed) return;

            foreach (System.Windows.Forms.Control ctl in _products.Controls)
            {
                if (ctl is not Panel tile) continue;
                if (tile.Tag is not ProductTile p || !p.HasImage) continue;
                PictureBox? box = null;
                foreach (System.Windows.Forms.Control sub in tile.Controls)
                {
                    if (sub is PictureBox pb)
                    {
                        box = pb;
                        break;
                    }
                }
                if (box == null || box.IsDisposed) continue;
                if (box.Image == null)
                    _ = PaintProductImageAsync(box, p);
            }
        }
        catch
        {
            // ignore UI refresh errors
        }
    }

    /// <summary>
    /// The product is kept in the tile's Tag, and all handlers read it from there rather than from
    /// a captured variable. Right and bottom margins equal the gap used in ComputeTileWidth. Image
    /// mode hands off to BuildImageProductCard; text mode uses one centred label showing Display.
    /// </summary>
    private Panel BuildProductTile(ProductTile product, int tileWidth, int tileHeight, int textRowHeight, int gap)
    {
        var tile = new Panel
        {
            Width = tileWidth,
            Height = tileHeight,
            Margin = new Padding(0, 0, gap, gap),
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = Color.White,
            Cursor = Cursors.Hand,
            Tag = product,
            Padding = new Padding(0)
        };

        // Shared by the tile and its labels and picture, so a click anywhere outside the quantity
        // and price controls reports the product.
        EventHandler clickHandler = async (_, _) =>
        {
            if (_onProductClick != null && tile.Tag is ProductTile p)
                await _onProductClick(p).ConfigureAwait(true);
        };

        if (_showProductImages)
            return BuildImageProductCard(tile, product, clickHandler);

        var label = new Label
        {
            Dock = DockStyle.Fill,
            Text = product.Display,
            TextAlign = ContentAlignment.MiddleCenter,
            AutoEllipsis = true,
            Font = new Font("Segoe UI", 8.5f, FontStyle.Regular),
            Padding = new Padding(4, 2, 4, 0)
        };
        tile.Click += clickHandler;
        label.Click += clickHandler;
        tile.Controls.Add(label);
        return tile;
    }

    /// <summary>
    /// Builds an image card: a picture filling the top and a table docked to the bottom with rows
    /// for name (22), code (18), an optional price row (28 for a combo, 22 for MRP) and quantity
    /// (32). The quantity row sits at index 2 when there is no price row and at index 3 otherwise.
    /// </summary>
    private Panel BuildImageProductCard(Panel tile, ProductTile product, EventHandler clickHandler)
    {
        tile.Click += clickHandler;
        tile.Padding = new Padding(0);

        var showPriceDropdown = !HidePrices && _loadPriceOptions != null;
        var showMrpLabel = !HidePrices && !showPriceDropdown;
        var metaRowCount = 3;
        if (showPriceDropdown || showMrpLabel)
            metaRowCount += 1;

        // Must equal ComputeImageCardChromeHeight for the same settings, since the tile height
        // there is the image size plus this value.
        var chromeHeight = 40 + (showPriceDropdown ? 28 : showMrpLabel ? 22 : 0) + 34 + 10;
        var meta = new TableLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = chromeHeight,
            BackColor = Color.White,
            ColumnCount = 1,
            RowCount = metaRowCount,
            Padding = new Padding(8, 4, 8, 6),
            Margin = Padding.Empty
        };
        meta.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        meta.RowStyles.Add(new RowStyle(SizeType.Absolute, 22f));
        meta.RowStyles.Add(new RowStyle(SizeType.Absolute, 18f));
        var rowIndex = 2;
        if (showPriceDropdown || showMrpLabel)
        {
            meta.RowStyles.Add(new RowStyle(SizeType.Absolute, showPriceDropdown ? 28f : 22f));
            rowIndex = 3;
        }
        meta.RowStyles.Add(new RowStyle(SizeType.Absolute, 32f));

        var name = new Label
        {
            Dock = DockStyle.Fill,
            Text = string.IsNullOrWhiteSpace(product.ProductName) ? "—" : product.ProductName.Trim(),
            TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = true,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            ForeColor = Color.FromArgb(17, 24, 39),
            BackColor = Color.White,
            Margin = Padding.Empty
        };
        var code = new Label
        {
            Dock = DockStyle.Fill,
            Text = string.IsNullOrWhiteSpace(product.ItemCode) ? "—" : product.ItemCode.Trim(),
            TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = true,
            Font = new Font("Segoe UI", 8.25f, FontStyle.Regular),
            ForeColor = CodeGray,
            BackColor = Color.White,
            Margin = Padding.Empty
        };
        name.Click += clickHandler;
        code.Click += clickHandler;
        meta.Controls.Add(name, 0, 0);
        meta.Controls.Add(code, 0, 1);

        if (showPriceDropdown)
        {
            var priceCombo = new ComboBox
            {
                Name = "priceCombo",
                Dock = DockStyle.Fill,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Regular),
                FlatStyle = FlatStyle.Flat,
                Margin = new Padding(0, 2, 0, 2)
            };
            // Reports the chosen key to the host unless the change came from FillPriceComboAsync
            // binding the list.
            priceCombo.SelectedIndexChanged += async (_, _) =>
            {
                if (_suppressPriceChange || _onPriceKeyChanged == null) return;
                if (tile.Tag is not ProductTile p) return;
                if (priceCombo.SelectedItem is not CatalogPriceOption opt) return;
                await _onPriceKeyChanged(p, opt.Key).ConfigureAwait(true);
            };
            meta.Controls.Add(priceCombo, 0, 2);
            // Options load asynchronously, so the combo starts empty and is filled when the
            // callback completes.
            _ = FillPriceComboAsync(priceCombo, product);
        }
        else if (showMrpLabel)
        {
            // Shown when prices are visible but no price options callback exists; an MRP of 0 or
            // less shows "—".
            var price = new Label
            {
                Dock = DockStyle.Fill,
                Text = product.Mrp > 0 ? $"₹{product.Mrp.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}" : "—",
                Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
                ForeColor = AccentBlue,
                TextAlign = ContentAlignment.MiddleLeft,
                BackColor = Color.White,
                Margin = Padding.Empty
            };
            meta.Controls.Add(price, 0, 2);
        }

        var qtyPanel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.White,
            Margin = new Padding(0, 2, 0, 0)
        };
        // The buttons only call _adjustQty with -1 or +1; the box changes only when the host
        // pushes the new cart count through a RefreshCartQuantity call.
        var minus = new Button
        {
            Text = "−",
            Width = 32,
            Dock = DockStyle.Left,
            FlatStyle = FlatStyle.Flat,
            BackColor = QtyBg,
            ForeColor = AccentBlue,
            Font = new Font("Segoe UI", 12f, FontStyle.Bold),
            Cursor = Cursors.Hand
        };
        var plus = new Button
        {
            Text = "+",
            Width = 32,
            Dock = DockStyle.Right,
            FlatStyle = FlatStyle.Flat,
            BackColor = AccentBlue,
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 12f, FontStyle.Bold),
            Cursor = Cursors.Hand
        };
        minus.FlatAppearance.BorderSize = 0;
        plus.FlatAppearance.BorderSize = 0;
        // Named "qtyValue" so FindNamedControl can find it for refreshes and focus.
        var qtyBox = new TextBox
        {
            Name = "qtyValue",
            Dock = DockStyle.Fill,
            TextAlign = HorizontalAlignment.Center,
            Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = Color.White,
            Text = FormatCartQty(_getCartQty?.Invoke(product) ?? 0)
        };
        minus.Click += async (_, _) =>
        {
            if (_adjustQty != null && tile.Tag is ProductTile p)
                await _adjustQty(p, -1).ConfigureAwait(true);
        };
        plus.Click += async (_, _) =>
        {
            if (_adjustQty != null && tile.Tag is ProductTile p)
                await _adjustQty(p, 1).ConfigureAwait(true);
        };
        // Enter commits the typed value and SuppressKeyPress stops the key from reaching the box;
        // leaving the box commits as well.
        qtyBox.KeyDown += async (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;
            await ApplyTypedQtyAsync(tile, qtyBox).ConfigureAwait(true);
        };
        qtyBox.Leave += async (_, _) => await ApplyTypedQtyAsync(tile, qtyBox).ConfigureAwait(true);
        // The box is added first and the buttons after it, so the buttons dock to their edges
        // first and the box fills the space between them.
        qtyPanel.Controls.Add(qtyBox);
        qtyPanel.Controls.Add(plus);
        qtyPanel.Controls.Add(minus);
        meta.Controls.Add(qtyPanel, 0, rowIndex);

        // meta is added before the Fill picture box, which is then brought to the front. Docking
        // handles the control at the back first, so the bottom-docked meta keeps its height and
        // the picture fills the rest.
        tile.Controls.Add(meta);

        var pic = new PictureBox
        {
            Dock = DockStyle.Fill,
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.White,
            Cursor = Cursors.Hand,
            Margin = new Padding(4)
        };
        pic.Click += clickHandler;
        tile.Controls.Add(pic);
        pic.BringToFront();

        // A cached image is shown at once; otherwise it loads asynchronously. Products without
        // HasImage keep a blank picture.
        if (product.HasImage && _imageCache != null)
        {
            if (_imageCache.TryGetCached(product.ProductId, product.FinishedProductId, out var cached, product.ComboPackId) && cached != null)
                pic.Image = cached;
            else
                _ = PaintProductImageAsync(pic, product);
        }

        return tile;
    }

    /// <summary>
    /// Loads the options, binds them, and preselects the host's current key, ignoring case. With no
    /// key from the host the first option is chosen; with a key not among the options the binding's
    /// own selection remains. A disposed combo or a failed lookup leaves things as they were.
    /// </summary>
    private async Task FillPriceComboAsync(ComboBox combo, ProductTile product)
    {
        if (_loadPriceOptions == null || combo.IsDisposed) return;
        try
        {
            var options = await _loadPriceOptions(product).ConfigureAwait(true);
            if (combo.IsDisposed) return;

            _suppressPriceChange = true;
            try
            {
                combo.DisplayMember = nameof(CatalogPriceOption.DisplayText);
                combo.ValueMember = nameof(CatalogPriceOption.Key);
                combo.DataSource = options.ToList();

                var selected = _getSelectedPriceKey?.Invoke(product);
                if (!string.IsNullOrWhiteSpace(selected))
                {
                    var match = options.FirstOrDefault(o =>
                        string.Equals(o.Key, selected, StringComparison.OrdinalIgnoreCase));
                    if (match != null)
                        combo.SelectedItem = match;
                }
                else if (combo.Items.Count > 0)
                {
                    combo.SelectedIndex = 0;
                }
            }
            finally
            {
                _suppressPriceChange = false;
            }
        }
        catch
        {
            // keep empty combo if pricing lookup fails
        }
    }

    /// <summary>
    /// Entry in the pill strip and list box. Key follows the same forms as _selectedCategoryKey,
    /// and ToString returns Name for the list's own text handling.
    /// </summary>
    public sealed class CategoryItem
    {
        public string Key { get; init; } = "";
        public string Name { get; init; } = "";
        public int CategoryId { get; init; }
        public bool HasCategoryImage { get; init; }

        public override string ToString() => Name;
    }

    /// <summary>Display + stable key for in-bill price switching.</summary>
    public sealed class CatalogPriceOption
    {
        /// <summary>
        /// Null arguments become empty strings, so Key and DisplayText are never null.
        /// </summary>
        public CatalogPriceOption(string key, string displayText)
        {
            Key = key ?? "";
            DisplayText = displayText ?? "";
        }

        public string Key { get; }

        public string DisplayText { get; }

        public override string ToString() => DisplayText;
    }

    /// <summary>
    /// Product data for one tile. Identity for refresh and focus comes from the ids through
    /// SameProduct, and the text fields are what the search query matches.
    /// </summary>
    public sealed class ProductTile
    {
        public string CategoryName { get; init; } = "";
        public int FinishedProductId { get; init; }
        public int ProductId { get; init; }
        public int CategoryId { get; init; }
        public string ItemCode { get; init; } = "";
        public string ProductName { get; init; } = "";
        public string Thanglish { get; init; } = "";
        public string HsnCode { get; init; } = "";
        public string Barcode { get; init; } = "";
        public bool HasImage { get; init; }
        public decimal SgstPercent { get; init; }
        public decimal CgstPercent { get; init; }
        public decimal Mrp { get; init; }
        public int ComboPackId { get; init; }
        /// <summary>
        /// Two lines when there is an item code: code "A12" and name "Tea" give "A12", a newline,
        /// then "Tea"; a blank code gives just the name.
        /// </summary>
        public string Display => string.IsNullOrWhiteSpace(ItemCode)
            ? ProductName
            : $"{ItemCode}{Environment.NewLine}{ProductName}";
    }

    /// <summary>
    /// Commits a typed quantity through _setQty. Invariant parsing is tried first and then the
    /// current culture, so "1.5" reads as 1.5. Text that neither parses, such as "abc", is replaced
    /// with the cart's quantity and nothing is sent. Negative values are sent as 0.
    /// </summary>
    private async Task ApplyTypedQtyAsync(System.Windows.Forms.Panel tile, TextBox qtyBox)
    {
        if (_suppressQtyEdit || _setQty == null || tile.Tag is not ProductTile p) return;
        var raw = (qtyBox.Text ?? "").Trim();
        if (!decimal.TryParse(raw, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var qty)
            && !decimal.TryParse(raw, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out qty))
        {
            qtyBox.Text = FormatCartQty(_getCartQty?.Invoke(p) ?? 0);
            return;
        }
        if (qty < 0) qty = 0;
        await _setQty(p, qty).ConfigureAwait(true);
    }

    /// <summary>
    /// Loads through the cache and sets the picture when the load returns an image and the box
    /// still exists; the catch covers a tile disposed during the load.
    /// </summary>
    private async Task PaintProductImageAsync(PictureBox pic, ProductTile product)
    {
        if (_imageCache == null) return;
        var img = await _imageCache.GetAsync(product.ProductId, product.FinishedProductId, product.HasImage, product.ComboPackId).ConfigureAwait(true);
        if (img == null || pic.IsDisposed) return;
        try
        {
            pic.Image = img;
        }
        catch
        {
            // tile may have been disposed during async load
        }
    }

    private void DrawCategory(object? sender, DrawItemEventArgs e)
    {
        // Indexes outside the item range, such as -1 when the list is empty, are skipped.
        if (e.Index < 0 || e.Index >= _categories.Items.Count) return;
        e.DrawBackground();
        var item = (CategoryItem)_categories.Items[e.Index];
        var selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
        using var back = new SolidBrush(selected ? Color.FromArgb(238, 244, 255) : _categories.BackColor);
        e.Graphics.FillRectangle(back, e.Bounds);

        using var textBrush = new SolidBrush(selected ? Color.FromArgb(32, 99, 186) : SystemColors.ControlText);
        // The selected row is drawn bold and 0.5 pt larger, with a vertical accent bar at its left
        // edge.
        var fontPt = selected ? _categoryNameFontPt + 0.5f : _categoryNameFontPt;
        using var font = new Font("Segoe UI", fontPt, selected ? FontStyle.Bold : FontStyle.Regular);
        var textBounds = new Rectangle(e.Bounds.Left + 6, e.Bounds.Top + 4, e.Bounds.Width - 10, e.Bounds.Height - 8);

        // Thumbnail mode reserves a 36 px square on the left with a grey placeholder and moves the
        // text to its right.
        if (_showCategoryImages)
        {
            var thumb = new Rectangle(e.Bounds.Left + 6, e.Bounds.Top + 8, 36, 36);
            using (var ph = new SolidBrush(Color.FromArgb(243, 244, 246)))
                e.Graphics.FillRectangle(ph, thumb);
            textBounds = new Rectangle(thumb.Right + 6, e.Bounds.Top + 8, e.Bounds.Width - thumb.Width - 16, e.Bounds.Height - 12);

            // Uses only images already in the cache; nothing is fetched while painting. The
            // category's own image is preferred, then the cached image of the first product in
            // that category, matched by id or else by normalised name.
            Image? catImg = null;
            if (item.HasCategoryImage && item.CategoryId > 0 && _imageCache != null
                && _imageCache.TryGetCachedCategory(item.CategoryId, out catImg) && catImg != null)
            {
                ImageDrawHelper.DrawCover(e.Graphics, catImg, thumb);
            }
            else
            {
                var sample = _allProducts.FirstOrDefault(p =>
                    p.HasImage
                    && (item.CategoryId > 0
                        ? p.CategoryId == item.CategoryId
                        : string.Equals(string.IsNullOrWhiteSpace(p.CategoryName) ? "Uncategorized" : p.CategoryName.Trim(),
                            item.Name, StringComparison.OrdinalIgnoreCase)));
                if (sample != null && _imageCache != null
                    && _imageCache.TryGetCached(sample.ProductId, sample.FinishedProductId, out var pimg, sample.ComboPackId)
                    && pimg != null)
                {
                    ImageDrawHelper.DrawCover(e.Graphics, pimg, thumb);
                }
            }
        }

        e.Graphics.DrawString(item.Name, font, textBrush, textBounds);
        if (selected)
        {
            using var accent = new Pen(Color.FromArgb(32, 99, 186), 3);
            e.Graphics.DrawLine(accent, e.Bounds.Left + 1, e.Bounds.Top + 4,
                e.Bounds.Left + 1, e.Bounds.Bottom - 4);
        }
    }
}
