/*
 * Creates or edits a purchase order: supplier, order date and optional expected date, GST mode,
 * notes and item lines with running totals. _orderId ties the steps together: above 0 it makes
 * Load fetch that order once the supplier list is filled, makes Save use PUT rather than POST, and
 * is the order the PDF and Share buttons act on. A successful save stores the id returned, so
 * later saves update the same order, and New sets it back to 0.
 */
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>
/// A purchase order to a supplier: supplier, dates, GST mode and item lines. A new order is
/// created with POST; one opened from Purchase Order List (its id given) is loaded and saved back
/// with PUT. The order adds no stock and owes nothing (see its help text).
/// </summary>
public sealed partial class PurchaseOrderForm : Form
{
    private readonly DorreViaApiClient _api;
    /// <summary>
    /// Not readonly: set by the constructor, replaced after a save that returns an id, and reset to
    /// 0 by ClearForNew.
    /// </summary>
    private int _orderId;
    private readonly ComboBox _cmbSupplier = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 };
    private readonly PasteableDateField _dtpOrder = DatePickerHelper.CreateDatePicker(IstTimeHelper.Today);
    /// <summary>
    /// May be left empty; an empty date is sent as null.
    /// </summary>
    private readonly PasteableDateField _dtpExpected = DatePickerHelper.CreateOptionalDatePicker();
    private readonly ComboBox _cmbGst = PurchaseEntryHelper.CreateGstModeCombo();
    private readonly TextBox _txtNotes = new() { Width = 260, BorderStyle = BorderStyle.FixedSingle };
    private readonly DataGridView _lines = new();
    private readonly Label _lblTotals = new() { AutoSize = true, Padding = new Padding(0, 8, 16, 0), Font = new Font("Segoe UI", 10f, FontStyle.Bold) };

    public PurchaseOrderForm(DorreViaApiClient api, int purchaseOrderId = 0)
    {
        _api = api;
        _orderId = purchaseOrderId;
        Text = "Purchase Order";
        Width = 1150;
        Height = 680;
        StartPosition = FormStartPosition.CenterParent;

        var top = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true, AutoSize = true, Padding = new Padding(4, 6, 4, 6) };
        Label Lab(string t) => new() { Text = t, AutoSize = true, Padding = new Padding(8, 8, 4, 0) };
        top.Controls.Add(Lab("Supplier"));
        top.Controls.Add(_cmbSupplier);
        top.Controls.Add(Lab("PO date"));
        top.Controls.Add(_dtpOrder);
        top.Controls.Add(Lab("Expected"));
        top.Controls.Add(_dtpExpected);
        top.Controls.Add(Lab("GST"));
        top.Controls.Add(_cmbGst);
        top.Controls.Add(Lab("Notes"));
        top.Controls.Add(_txtNotes);

        // Set up like the bill's line grid but with false as the flag, and with UpdateTotals as
        // the change callback.
        PurchaseEntryHelper.ConfigureLineGrid(_lines, false, UpdateTotals);
        _cmbGst.SelectedIndexChanged += (_, _) => UpdateTotals();

        var bar = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Padding = new Padding(4, 6, 4, 6) };
        var btnSave = new Button { Text = "Save", AutoSize = true, Tag = "Primary" };
        var btnNew = new Button { Text = "New", AutoSize = true };
        btnSave.Click += async (_, _) => await SaveAsync().ConfigureAwait(true);
        btnNew.Click += (_, _) => ClearForNew();
        bar.Controls.Add(_lblTotals);
        bar.Controls.Add(btnSave);
        bar.Controls.Add(btnNew);
        // Adds the PDF and Share buttons after Save and New, before the help entry.
        AddPdfActions(bar);
        PurchaseScreenHelp.Add(bar, this, "PURCHASE_ORDER");

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(8) };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        layout.Controls.Add(top, 0, 0);
        layout.Controls.Add(_lines, 0, 1);
        layout.Controls.Add(bar, 0, 2);
        Controls.Add(layout);
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        UpdateTotals();

        Load += async (_, _) =>
        {
            // Suppliers load first so that SelectSupplier in LoadOrderAsync can find the order's
            // supplier in the combo.
            await PurchaseEntryHelper.LoadSuppliersAsync(_api, _cmbSupplier).ConfigureAwait(true);
            if (_orderId > 0)
                await LoadOrderAsync().ConfigureAwait(true);
        };
    }

    /// <summary>The PDF and Share buttons (PurchaseOrderPdf), in PurchaseOrderForm.Pdf.cs.</summary>
    partial void AddPdfActions(FlowLayoutPanel bar);

    private void UpdateTotals()
    {
        var t = PurchaseEntryHelper.Totals(PurchaseEntryHelper.ReadLines(_lines, PurchaseEntryHelper.Mode(_cmbGst)));
        _lblTotals.Text = $"Subtotal ₹{PurchaseEntryHelper.Money(t.SubTotal)}   GST ₹{PurchaseEntryHelper.Money(t.CgstTotal + t.SgstTotal)}   Total ₹{PurchaseEntryHelper.Money(t.GrandTotal)}";
    }

    /// <summary>
    /// Fills the form from the order with id _orderId; the response must carry an order object, and
    /// its lines are read from beside it.
    /// </summary>
    private async Task LoadOrderAsync()
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        var r = await _api.GetAsync("/purchase/orders/" + _orderId).ConfigureAwait(true);
        if (!r.Success || r.Data is not { } data || !data.TryGetProperty("order", out var order))
        {
            // An empty server message is replaced by a fixed one, so the warning is never blank.
            MessageBox.Show(this, r.Message.Length > 0 ? r.Message : "Could not load the purchase order.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        PurchaseEntryHelper.SelectSupplier(_cmbSupplier, ConstructionLookupsHelper.ReadInt(order, "SupplierId"));
        // Dates parse with the current culture; a missing or unparsable date leaves the picker
        // unchanged.
        if (DateTime.TryParse(ConstructionLookupsHelper.ReadString(order, "PurchaseOrderDate"), out var d))
            _dtpOrder.Value = d;
        if (DateTime.TryParse(ConstructionLookupsHelper.ReadString(order, "ExpectedDate"), out var e))
            _dtpExpected.Value = e;
        // The parsed mode is used directly as the combo index, so the combo's item order must
        // match the GstCalculationHelper values.
        _cmbGst.SelectedIndex = (int)GstCalculationHelper.Parse(ConstructionLookupsHelper.ReadString(order, "GstCalculationMode"));
        _txtNotes.Text = order.TryGetProperty("Notes", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() : "";
        // A response without lines passes a default element to FillLines.
        PurchaseEntryHelper.FillLines(_lines, data.TryGetProperty("lines", out var lines) ? lines : default);
        var number = ConstructionLookupsHelper.ReadString(order, "PurchaseOrderNumber");
        // The title shows the order number when there is one.
        Text = number.Length > 0 ? "Purchase Order — " + number : "Purchase Order";
        // Totals are refreshed after the lines are filled, since the GST change above ran before
        // the lines were in.
        UpdateTotals();
    }

    /// <summary>
    /// Same checks as the purchase bill minus the invoice number; the body sends only the combined
    /// TaxTotal, not CGST and SGST apart.
    /// </summary>
    private async Task SaveAsync()
    {
        if (_cmbSupplier.SelectedItem is not PurchaseEntryHelper.SupplierItem supplier)
        {
            MessageBox.Show(this, "Select a supplier.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        var mode = PurchaseEntryHelper.Mode(_cmbGst);
        var lines = PurchaseEntryHelper.ReadLines(_lines, mode);
        if (lines.Count == 0)
        {
            MessageBox.Show(this, "Add at least one item.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (lines.Any(l => l.Qty <= 0))
        {
            MessageBox.Show(this, "Enter a quantity for every item.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        var t = PurchaseEntryHelper.Totals(lines);
        var body = new
        {
            SupplierId = supplier.Id,
            SupplierName = supplier.Name,
            PurchaseOrderDate = DatePickerHelper.ToApiDate(_dtpOrder),
            ExpectedDate = DatePickerHelper.ToApiDateOrNull(_dtpExpected),
            GstCalculationMode = GstCalculationHelper.ToApiValue(mode),
            Notes = _txtNotes.Text.Trim(),
            t.SubTotal,
            TaxTotal = t.CgstTotal + t.SgstTotal,
            t.GrandTotal,
            lines = PurchaseEntryHelper.Payload(lines)
        };
        _api.SetBearerToken(SessionContext.BearerToken);
        // An order with an id is updated with PUT on its URL; otherwise POST creates one.
        var r = _orderId > 0
            ? await _api.PutJsonAsync("/purchase/orders/" + _orderId, body).ConfigureAwait(true)
            : await _api.PostJsonAsync("/purchase/orders", body).ConfigureAwait(true);
        // The server's message is shown either way; the form keeps its entries after saving, so
        // the next Save updates the same order once its id is stored below.
        MessageBox.Show(this, r.Message, r.Success ? Text : "Error", MessageBoxButtons.OK, r.Success ? MessageBoxIcon.Information : MessageBoxIcon.Error);
        // The saved id is kept so PDF and Share act on this order.
        if (r.Success && r.Data is { } data && data.TryGetPropertyInsensitive("purchaseOrderId", out var id) && id.TryGetInt32(out var newId))
            _orderId = newId;
    }

    /// <summary>
    /// Returns the form to a new, unsaved order: id 0 so the next Save POSTs, fields and lines
    /// cleared, default title restored; the GST mode stays as chosen.
    /// </summary>
    private void ClearForNew()
    {
        _orderId = 0;
        _cmbSupplier.SelectedIndex = -1;
        _dtpOrder.Value = IstTimeHelper.Today;
        _dtpExpected.ClearDate();
        _txtNotes.Clear();
        _lines.Rows.Clear();
        Text = "Purchase Order";
        UpdateTotals();
    }
}
