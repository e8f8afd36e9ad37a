using PelleVo.ApiClient;

namespace PelleVo.UI.Forms;

/// <summary>
/// Stock movements (stock entries, production, sales, returns, issues) of finished products,
/// organic products and raw materials — <c>GET /inventory/stock-history</c>, filtered by kind.
/// </summary>
public sealed class StockHistoryForm : LedgerListForm
{
    private readonly ComboBox _cmbKind = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };

    public StockHistoryForm(DorreViaApiClient api)
        : base(api, "Stock History", "/inventory/stock-history", "StockTxnId")
    {
        // Each item is the label shown and the kind sent; "All" sends none.
        _cmbKind.Items.AddRange(new object[] { "All", "Finished", "Organic", "RawMaterial" });
        _cmbKind.SelectedIndex = 0;
        _cmbKind.SelectedIndexChanged += async (_, _) => await ReloadAsync().ConfigureAwait(true);
        var label = new Label { Text = "Kind", AutoSize = true, Padding = new Padding(0, 8, 6, 0) };
        Toolbar.Controls.Add(label);
        Toolbar.Controls.Add(_cmbKind);
        Toolbar.Controls.SetChildIndex(label, 0);
        Toolbar.Controls.SetChildIndex(_cmbKind, 1);
    }

    protected override void AddQuery(Dictionary<string, string> query)
    {
        if (_cmbKind.SelectedIndex > 0)
            query["kind"] = _cmbKind.Text;
    }
}
