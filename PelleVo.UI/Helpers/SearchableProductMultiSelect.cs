namespace PelleVo.UI.Helpers;

/// <summary>
/// Picks products for a report: a search box that opens a checked list of "All products" and the
/// products matching the typed text. "All" and single products exclude each other.
/// </summary>
public sealed class SearchableProductMultiSelect : UserControl
{
    private const string AllLabel = "All products";
    private readonly TextBox _search = new() { Dock = DockStyle.Fill, Tag = "SearchTextBox" };
    private readonly CheckedListBox _list = new() { CheckOnClick = true, Width = 320, Height = 260, BorderStyle = BorderStyle.None };
    private readonly ToolStripDropDown _drop = new() { Padding = Padding.Empty, AutoClose = true };
    private readonly HashSet<int> _checked = new();
    private List<ProductListHelper.Entry> _products = new();
    private bool _all = true;
    /// <summary>
    /// Set while the code itself changes the list or the text, so the TextChanged and ItemCheck
    /// handlers ignore those changes.
    /// </summary>
    private bool _filling;

    public SearchableProductMultiSelect()
    {
        Controls.Add(_search);
        _drop.Items.Add(new ToolStripControlHost(_list) { Padding = Padding.Empty, Margin = Padding.Empty });
        _search.Click += (_, _) => Open();
        _search.TextChanged += (_, _) => { if (_filling) return; Fill(); Open(); };
        _list.ItemCheck += OnItemCheck;
        _drop.Closed += (_, _) => ShowSummary();
        ShowSummary();
    }

    /// <summary>
    /// This is distinct from "All products", which also returns no ids.
    /// </summary>
    public bool IsNoneSelected => !_all && _checked.Count == 0;

    /// <summary>The chosen product ids; empty when "All products" is chosen.</summary>
    public IReadOnlyList<int> GetSelectedProductIds() => _all ? Array.Empty<int>() : _checked.OrderBy(i => i).ToList();

    public void SetProducts(IEnumerable<ProductListHelper.Entry> products)
    {
        _products = products.ToList();
        // Checked ids that are no longer among the products are dropped.
        _checked.IntersectWith(_products.Select(p => p.ProductId));
        Fill();
        ShowSummary();
    }

    private void Open()
    {
        // The drop-down cannot be shown before the control has a handle; it opens just below the
        // box.
        if (!_drop.Visible && IsHandleCreated)
            _drop.Show(this, new Point(0, Height));
    }

    private void Fill()
    {
        _filling = true;
        try
        {
            // The box holds a summary when closed and unfocused, so the list is filtered by its
            // text only while the user could be typing.
            var text = _drop.Visible || _search.Focused ? _search.Text.Trim() : "";
            _list.Items.Clear();
            _list.Items.Add(AllLabel, _all);
            foreach (var p in _products.Where(p => text.Length == 0 || Label(p).IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0))
                _list.Items.Add(new Item(p), _checked.Contains(p.ProductId));
        }
        finally { _filling = false; }
    }

    private void OnItemCheck(object? sender, ItemCheckEventArgs e)
    {
        if (_filling)
            return;
        var on = e.NewValue == CheckState.Checked;
        if (_list.Items[e.Index] is Item item)
        {
            // Checking a product turns "All" off, and unchecking the last one leaves nothing
            // selected.
            if (on) { _checked.Add(item.Product.ProductId); _all = false; }
            else _checked.Remove(item.Product.ProductId);
        }
        else
        {
            _all = on;
            // Choosing "All" clears the individual products.
            if (on) _checked.Clear();
        }
        // ItemCheck fires before the new state is applied, so the refill is posted to run
        // afterwards rather than rebuilding the list inside the event.
        BeginInvoke(new Action(Fill));
    }

    private void ShowSummary()
    {
        // The summary never overwrites the text while the user is typing in the box.
        if (_search.Focused)
            return;
        _filling = true;
        _search.Text = _all ? AllLabel : _checked.Count == 0 ? "" : $"{_checked.Count} product(s)";
        _filling = false;
    }

    /// <summary>
    /// The separator is trimmed away when the code or the name is empty.
    /// </summary>
    private static string Label(ProductListHelper.Entry p) => (p.ItemCode + " — " + p.ProductName).Trim(' ', '—');

    private sealed class Item(ProductListHelper.Entry product)
    {
        public ProductListHelper.Entry Product { get; } = product;
        public override string ToString() => Label(Product);
    }
}
