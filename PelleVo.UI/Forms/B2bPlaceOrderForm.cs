using System.Globalization;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>
/// A B2B portal customer's order: products from the B2B catalog at their B2B price, quantities and
/// a note, placed on the portal; opened with an order id (from B2B My Orders) it edits that pending
/// order instead.
/// </summary>
public sealed class B2bPlaceOrderForm : Form
{
    private readonly DorreViaApiClient _api;
    private readonly int _b2bOrderId;
    private readonly ComboBox _cmbProduct = new() { DropDownStyle = ComboBoxStyle.DropDown, Width = 360, AutoCompleteMode = AutoCompleteMode.SuggestAppend, AutoCompleteSource = AutoCompleteSource.ListItems };
    private readonly NumericUpDown _numQty = new() { DecimalPlaces = 2, Minimum = 0, Maximum = 1000000, Value = 1, Width = 100 };
    private readonly DataGridView _lines = new() { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = true, SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
    private readonly TextBox _txtNotes = new() { BorderStyle = BorderStyle.FixedSingle, Width = 420, Height = 28 };
    private readonly Label _total = new() { AutoSize = true, Tag = "Welcome", Padding = new Padding(8, 8, 0, 0) };

    public B2bPlaceOrderForm(DorreViaApiClient api, int b2bOrderId = 0)
    {
        _api = api;
        _b2bOrderId = b2bOrderId;
        Text = b2bOrderId > 0 ? $"Edit B2B order #{b2bOrderId}" : "B2B Place Order";
        Width = 1000;
        Height = 680;
        StartPosition = FormStartPosition.CenterScreen;

        _lines.Columns.Add(new DataGridViewTextBoxColumn { Name = "ProductId", Visible = false });
        _lines.Columns.Add(new DataGridViewTextBoxColumn { Name = "ProductKind", Visible = false });
        _lines.Columns.Add(new DataGridViewTextBoxColumn { Name = "Product", HeaderText = "Product", ReadOnly = true, FillWeight = 300 });
        _lines.Columns.Add(new DataGridViewTextBoxColumn { Name = "Qty", HeaderText = "Qty" });
        _lines.Columns.Add(new DataGridViewTextBoxColumn { Name = "Rate", HeaderText = "B2B price", ReadOnly = true });
        _lines.Columns.Add(new DataGridViewTextBoxColumn { Name = "Amount", HeaderText = "Amount", ReadOnly = true });

        var pickBar = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, Padding = new Padding(0, 4, 0, 4) };
        var btnAdd = new Button { Text = "Add line", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var btnRemove = new Button { Text = "Remove line", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        pickBar.Controls.AddRange(new Control[] { Lbl("Product"), _cmbProduct, Lbl("Qty"), _numQty, btnAdd, btnRemove });

        var footer = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, Padding = new Padding(0, 4, 0, 4) };
        var btnPlace = new Button { Text = b2bOrderId > 0 ? "Save changes" : "Place order", Tag = "Primary", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        footer.Controls.AddRange(new Control[] { Lbl("Notes"), _txtNotes, btnPlace, _total });

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(8) };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var frame = new Panel { Dock = DockStyle.Fill, Tag = "GridFrame", Padding = new Padding(2) };
        frame.Controls.Add(_lines);
        layout.Controls.Add(pickBar, 0, 0);
        layout.Controls.Add(frame, 0, 1);
        layout.Controls.Add(footer, 0, 2);
        Controls.Add(layout);

        btnAdd.Click += (_, _) => AddLine();
        btnRemove.Click += (_, _) =>
        {
            if (_lines.CurrentRow != null)
                _lines.Rows.Remove(_lines.CurrentRow);
            Recalc();
        };
        _lines.CellEndEdit += (_, _) => Recalc();
        _lines.UserDeletedRow += (_, _) => Recalc();
        btnPlace.Click += async (_, _) => await SaveAsync().ConfigureAwait(true);
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        Load += async (_, _) =>
        {
            await LoadCatalogAsync().ConfigureAwait(true);
            if (_b2bOrderId > 0)
                await LoadOrderAsync().ConfigureAwait(true);
            Recalc();
        };
    }

    private static Label Lbl(string t) => new() { Text = t, AutoSize = true, Padding = new Padding(0, 8, 8, 0) };

    private async Task LoadCatalogAsync()
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        var r = await _api.GetAsync("/b2b/portal/catalog").ConfigureAwait(true);
        _cmbProduct.Items.Clear();
        if (!r.Success || r.Data is not { } data || !data.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
        {
            MessageBox.Show(this, r.Message ?? "Failed to load the B2B catalog.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        foreach (var it in items.EnumerateArray())
        {
            var id = B2bUi.GetInt(it, "productId", "ProductId");
            if (id > 0)
                _cmbProduct.Items.Add(new CatalogItem(id, B2bUi.GetStr(it, "productKind", "ProductKind"),
                    B2bUi.GetStr(it, "productName", "ProductName"), B2bUi.GetDecimal(it, "b2bPrice", "B2bPrice")));
        }
    }

    private async Task LoadOrderAsync()
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        var r = await _api.GetAsync($"/b2b/portal/orders/{_b2bOrderId}").ConfigureAwait(true);
        if (!r.Success || r.Data is not { } data)
        {
            MessageBox.Show(this, r.Message ?? "Failed to load B2B order.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        var order = data.TryGetProperty("order", out var o) && o.ValueKind == JsonValueKind.Object ? o : data;
        _txtNotes.Text = B2bUi.GetStr(order, "notes", "Notes");
        if (!data.TryGetProperty("lines", out var lines) || lines.ValueKind != JsonValueKind.Array)
            return;
        foreach (var l in lines.EnumerateArray())
            _lines.Rows.Add(B2bUi.GetInt(l, "productId", "ProductId"), B2bUi.GetStr(l, "productKind", "ProductKind"),
                B2bUi.GetStr(l, "productName", "ProductName"), B2bUi.GetDecimal(l, "quantity", "Quantity"),
                B2bUi.GetDecimal(l, "unitPrice", "UnitPrice"), 0m);
    }

    private void AddLine()
    {
        if (_cmbProduct.SelectedItem is not CatalogItem p)
        {
            MessageBox.Show(this, "Select a product from the catalog.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (_numQty.Value <= 0)
        {
            MessageBox.Show(this, "Enter a quantity.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        _lines.Rows.Add(p.Id, p.Kind, p.Name, _numQty.Value, p.Price, 0m);
        Recalc();
    }

    private static decimal Num(object? v) =>
        decimal.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0m;

    /// <summary>Each line's amount is its quantity times its B2B price, rounded to paise; the total adds them.</summary>
    private void Recalc()
    {
        var total = 0m;
        foreach (DataGridViewRow row in _lines.Rows)
        {
            var amount = Math.Round(Num(row.Cells["Qty"].Value) * Num(row.Cells["Rate"].Value), 2, MidpointRounding.AwayFromZero);
            row.Cells["Amount"].Value = amount;
            total += amount;
        }
        _total.Text = $"{_lines.Rows.Count} line(s)  |  Total ₹{B2bUi.Money(total)}";
    }

    private async Task SaveAsync()
    {
        Recalc();
        var lines = new List<object>();
        foreach (DataGridViewRow row in _lines.Rows)
        {
            var qty = Num(row.Cells["Qty"].Value);
            if (qty > 0)
                lines.Add(new
                {
                    productId = B2bUi.ToInt(row.Cells["ProductId"].Value),
                    productKind = Convert.ToString(row.Cells["ProductKind"].Value, CultureInfo.InvariantCulture),
                    productName = Convert.ToString(row.Cells["Product"].Value, CultureInfo.InvariantCulture),
                    quantity = qty,
                    unitPrice = Num(row.Cells["Rate"].Value)
                });
        }
        if (lines.Count == 0)
        {
            MessageBox.Show(this, "Add at least one product with a quantity.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var body = new { notes = _txtNotes.Text.Trim(), lines, source = "ERPWindows" };
        _api.SetBearerToken(SessionContext.BearerToken);
        ApiResponseDto r = _b2bOrderId > 0
            ? await _api.PutJsonAsync($"/b2b/portal/orders/{_b2bOrderId}", body).ConfigureAwait(true)
            : await _api.PostJsonAsync("/b2b/portal/orders", body).ConfigureAwait(true);
        if (!r.Success)
        {
            MessageBox.Show(this, r.Message ?? "Could not save the order.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        MessageBox.Show(this, _b2bOrderId > 0 ? "Order updated." : "Order placed.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        if (_b2bOrderId > 0)
        {
            Close();
            return;
        }
        _lines.Rows.Clear();
        _txtNotes.Text = "";
        Recalc();
    }

    private sealed record CatalogItem(int Id, string Kind, string Name, decimal Price)
    {
        public override string ToString() => $"{Name}  (₹{B2bUi.Money(Price)})";
    }
}
