
/*
 * A paging toolbar for a grid that holds no rows of its own. Its buttons and rows-per-page combo
 * only raise PageRequested and PageSizeChanged. The host answers by loading the page and calling
 * SetPageInfo or SetClientPageInfo, and only that call updates CurrentPage, TotalPages, the info
 * line and the button states. Page-size changes made in code set a suppression flag, so they are
 * not echoed back as PageSizeChanged. The layout is a three-row table: main controls, an optional
 * extra row and the info label. RefreshBarHeight resizes the bar to fit them after every change.
 */
namespace PelleVo.UI.Helpers;

/// <summary>
/// Bottom bar: rows-per-page (5 / 10 / 20 / 50), First / Prev / Next / Last and a page-info line below.
/// Height grows when extra toolbar rows are added.
/// </summary>
public sealed class GridPaginationBar : Panel
{
    public const int DefaultPageSize = 50;
    /// <summary>
    /// These are the default combo choices; SetPageSizeSelection also falls back to them when the
    /// combo has no integer items.
    /// </summary>
    private static readonly int[] PageSizeOptions = [5, 10, 20, 50];

    public event EventHandler<int>? PageRequested;
    public event EventHandler<int>? PageSizeChanged;

    public int CurrentPage { get; private set; } = 1;
    public int TotalPages { get; private set; } = 1;
    public int PageSize { get; private set; } = DefaultPageSize;

    private readonly ComboBox _pageSizeCombo;
    private readonly PagerButton _first;
    private readonly PagerButton _prev;
    private readonly PagerButton _next;
    private readonly PagerButton _last;
    private readonly Label _info;
    /// <summary>
    /// Set while code changes the combo selection, so the SelectedIndexChanged handler returns
    /// early and PageSizeChanged is not raised.
    /// </summary>
    private bool _suppressPageSizeEvent;

    private readonly FlowLayoutPanel _leftFlow;
    private readonly FlowLayoutPanel _extraFlow;
    private readonly TableLayoutPanel _root;
    /// <summary>
    /// This is the floor for the bar height; ApplyThemeMinimumHeight keeps it at 78 or more.
    /// </summary>
    private int _themeMinHeight = 78;

    public GridPaginationBar()
    {
        Tag = "GridPaginationBar";
        Height = 78;
        MinimumSize = new Size(0, 78);
        Padding = new Padding(4, 4, 4, 6);
        AutoScroll = false;

        _pageSizeCombo = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 64,
            Margin = new Padding(0, 4, 8, 0)
        };
        foreach (var n in PageSizeOptions)
            _pageSizeCombo.Items.Add(n);
        // The default is selected before the handler below is attached, so the initial choice
        // raises no event.
        _pageSizeCombo.SelectedItem = DefaultPageSize;
        _pageSizeCombo.SelectedIndexChanged += (_, _) =>
        {
            if (_suppressPageSizeEvent) return;
            // PageSize is updated before the event fires, so handlers see the new value;
            // CurrentPage keeps its value until the host calls SetPageInfo.
            if (_pageSizeCombo.SelectedItem is int n && n > 0)
            {
                PageSize = n;
                PageSizeChanged?.Invoke(this, n);
            }
        };

        _first = CreatePagerButton("<< First");
        _prev = CreatePagerButton("< Prev");
        _next = CreatePagerButton("Next >");
        _last = CreatePagerButton("Last >>");
        _last.Margin = new Padding(0, 2, 8, 0);

        _info = new Label
        {
            AutoSize = true,
            Padding = new Padding(4, 2, 0, 0),
            Text = "Page 1 of 1"
        };

        _first.Click += (_, _) => PageRequested?.Invoke(this, 1);
        // First and Prev never request a page below 1. Next requests CurrentPage + 1 without a
        // cap, and UpdateEnabled disables Next and Last on the last page.
        _prev.Click += (_, _) => PageRequested?.Invoke(this, Math.Max(1, CurrentPage - 1));
        _next.Click += (_, _) => PageRequested?.Invoke(this, CurrentPage + 1);
        _last.Click += (_, _) => PageRequested?.Invoke(this, TotalPages);

        _root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(0),
            Margin = new Padding(0),
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink
        };
        // The three auto-sized rows hold, in order, the main controls, the extra row and the
        // page-info line.
        _root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        _leftFlow = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            WrapContents = true,
            FlowDirection = FlowDirection.LeftToRight,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            AutoScroll = false,
            Padding = new Padding(0),
            Margin = new Padding(0)
        };

        var pageSizeLabel = new Label
        {
            Text = "Rows per page",
            AutoSize = true,
            Padding = new Padding(0, 8, 8, 0),
            Margin = new Padding(0, 0, 0, 0)
        };
        _leftFlow.Controls.Add(pageSizeLabel);
        _leftFlow.Controls.Add(_pageSizeCombo);
        _leftFlow.Controls.Add(_first);
        _leftFlow.Controls.Add(_prev);
        _leftFlow.Controls.Add(_next);
        _leftFlow.Controls.Add(_last);

        // This row stays hidden until AppendAfterLast adds something, so an empty extra row takes
        // no height.
        _extraFlow = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            WrapContents = true,
            FlowDirection = FlowDirection.LeftToRight,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            AutoScroll = false,
            Padding = new Padding(0),
            Margin = new Padding(0),
            Visible = false
        };

        _info.TextAlign = ContentAlignment.MiddleLeft;
        _info.AutoSize = true;
        _info.Dock = DockStyle.Top;

        _root.Controls.Add(_leftFlow, 0, 0);
        _root.Controls.Add(_extraFlow, 0, 1);
        _root.Controls.Add(_info, 0, 2);
        Controls.Add(_root);

        UpdateEnabled();
        // The height is recomputed on every resize and again once the window handle exists.
        SizeChanged += (_, _) => RefreshBarHeight();
        HandleCreated += (_, _) => RefreshBarHeight();
    }

    public void AppendAfterLast(params Control[] controls)
    {
        if (controls == null || controls.Length == 0) return;

        foreach (var c in controls)
        {
            if (c == null) continue;
            _extraFlow.Controls.Add(c);
        }

        // Visibility follows the child count, so RefreshBarHeight counts this row's height only
        // once it holds controls.
        _extraFlow.Visible = _extraFlow.Controls.Count > 0;
        RefreshBarHeight();
    }

    /// <summary>Place a control on the same row as rows-per-page, immediately after the combo box.</summary>
    public void InsertAfterPageSize(Control control)
    {
        if (control == null) return;
        _leftFlow.Controls.Add(control);
        // Add puts the control last, and moving it to the combo's index + 1 places it right after
        // the combo and ahead of First, because the flow lays out children in child-index order.
        // If the combo is not found, the control stays last.
        var idx = _leftFlow.Controls.IndexOf(_pageSizeCombo);
        if (idx >= 0)
            _leftFlow.Controls.SetChildIndex(control, idx + 1);
        RefreshBarHeight();
    }

    public void ApplyThemeMinimumHeight(int themeMinHeight)
    {
        _themeMinHeight = Math.Max(78, themeMinHeight);
        RefreshBarHeight();
    }

    private void RefreshBarHeight()
    {
        if (IsDisposed) return;

        _root.PerformLayout();
        _leftFlow.PerformLayout();
        if (_extraFlow.Visible)
            _extraFlow.PerformLayout();

        // Example with the default padding (4 top, 6 bottom): a 36-pixel control row, no extra row
        // and a 17-pixel info line give 10 + 36 + 17 + 4 = 67, so the 78 floor wins.
        var naturalHeight = Padding.Vertical
            + _leftFlow.PreferredSize.Height
            + (_extraFlow.Visible ? _extraFlow.PreferredSize.Height : 0)
            + _info.PreferredSize.Height
            + 4;

        // Height and MinimumSize are set only when they differ. Setting Height raises SizeChanged,
        // which calls back here, and that second pass finds nothing to change, so the chain stops.
        var target = Math.Max(_themeMinHeight, naturalHeight);
        if (Height != target)
            Height = target;
        if (MinimumSize.Height != target)
            MinimumSize = new Size(0, target);
    }

    private static PagerButton CreatePagerButton(string text) => new()
    {
        Text = text,
        AutoSize = false,
        Width = 76,
        Height = 30,
        MinimumSize = new Size(72, 28),
        Margin = new Padding(0, 2, 4, 0)
    };

    /// <summary>Client-side paging: total row count in grid.</summary>
    public void SetPageInfo(int page, int totalPages, int totalCount)
    {
        // The page count is recomputed from totalCount and PageSize. Example: 101 items at 20 per
        // page gives ceiling(5.05) = 6 pages, so a request for page 9 clamps to 6 and the line
        // reads "Page 6 of 6  (101 items)". A zero or negative total gives one page.
        var computedPages = totalCount <= 0
            ? 1
            : Math.Max(1, (int)Math.Ceiling(totalCount / (double)PageSize));
        CurrentPage = Math.Clamp(page, 1, computedPages);
        TotalPages = computedPages;
        _info.Text = $"Page {CurrentPage} of {TotalPages}  ({totalCount} items)";
        UpdateEnabled();
        RefreshBarHeight();
    }

    /// <summary>Re-paginate cached rows, syncing the page size first when it differs.</summary>
    public void SetClientPageInfo(int page, int totalRows, int pageSize)
    {
        // The page size is synced first so that the page count below uses it; a non-positive
        // pageSize keeps the current size.
        if (pageSize > 0 && pageSize != PageSize)
            SetPageSizeSelection(pageSize);

        var clampedPage = totalRows <= 0 ? 1 : Math.Max(1, (int)Math.Ceiling(totalRows / (double)PageSize));
        var target = Math.Clamp(page, 1, clampedPage);
        SetPageInfo(target, clampedPage, totalRows);
    }

    /// <summary>
    /// Returns the widest row's preferred width, measured with no width limit, plus the bar's
    /// horizontal padding. GridScreenWidthHelper uses this value to size a form's minimum width.
    /// </summary>
    public int GetPreferredBarOuterWidth()
    {
        _leftFlow.PerformLayout();
        var leftWidth = _leftFlow.GetPreferredSize(Size.Empty).Width;
        if (_extraFlow.Visible)
        {
            _extraFlow.PerformLayout();
            leftWidth = Math.Max(leftWidth, _extraFlow.GetPreferredSize(Size.Empty).Width);
        }

        var infoWidth = _info.GetPreferredSize(Size.Empty).Width;
        return Padding.Horizontal + Math.Max(leftWidth, infoWidth);
    }

    public void ConfigurePageSizes(IReadOnlyList<int> options, int defaultSize)
    {
        // Example: options 0, 10, 10, 25 with a default of 50 become 10 and 25, and since 50 is
        // absent, 10 is selected. A null or empty list, or one with no positive entries, leaves
        // the combo unchanged.
        var normalized = (options ?? [])
            .Where(n => n > 0)
            .Distinct()
            .ToArray();
        if (normalized.Length == 0) return;

        _suppressPageSizeEvent = true;
        try
        {
            _pageSizeCombo.Items.Clear();
            foreach (var n in normalized)
                _pageSizeCombo.Items.Add(n);

            var target = normalized.Contains(defaultSize) ? defaultSize : normalized[0];
            // The selection and PageSize change together here, with no PageSizeChanged event
            // raised.
            _pageSizeCombo.SelectedItem = target;
            PageSize = target;
        }
        finally
        {
            _suppressPageSizeEvent = false;
        }
    }

    /// <summary>Sync combo + <see cref="PageSize"/> without firing <see cref="PageSizeChanged"/>.</summary>
    public void SetPageSizeSelection(int pageSize)
    {
        // Reads the current combo choices, which ConfigurePageSizes may have replaced. A requested
        // size that is not offered falls back to 50 if offered, otherwise to the first choice;
        // with choices 10 and 25, a request for 30 selects 10.
        var normalized = _pageSizeCombo.Items.Cast<object>().OfType<int>().ToArray();
        if (normalized.Length == 0)
            normalized = PageSizeOptions;

        var target = normalized.Contains(pageSize)
            ? pageSize
            : normalized.Contains(DefaultPageSize) ? DefaultPageSize : normalized[0];

        _suppressPageSizeEvent = true;
        try
        {
            _pageSizeCombo.SelectedItem = target;
            PageSize = target;
        }
        finally
        {
            _suppressPageSizeEvent = false;
        }
    }

    private void UpdateEnabled()
    {
        // Both backward buttons share one condition and both forward buttons share another; with a
        // single page, all four are disabled.
        _first.Enabled = CurrentPage > 1;
        _prev.Enabled = CurrentPage > 1;
        _next.Enabled = CurrentPage < TotalPages;
        _last.Enabled = CurrentPage < TotalPages;
        // Each button is repainted so its look follows its new Enabled value.
        foreach (var b in new[] { _first, _prev, _next, _last })
            b.Invalidate();
    }
}
