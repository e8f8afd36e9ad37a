/*
 * Records a supplier's invoice: the user picks a supplier, enters the invoice number, date, GST
 * mode, notes and item lines, and Save posts the bill. UpdateTotals reads the lines in the current
 * GST mode and shows taxable, CGST, SGST and grand totals; it runs through the grid's change
 * callback, on GST mode changes, at construction and after clearing. SaveAsync checks the input,
 * works the totals out again from the same lines and posts them with the header, and a successful
 * save clears the form for the next bill.
 */
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>
/// A supplier's invoice: supplier, their invoice number, date, item lines and GST worked out by
/// <see cref="GstCalculationHelper"/> in the chosen mode. The saved total is what the business owes.
/// </summary>
public sealed class PurchaseBillForm : Form
{
    private readonly DorreViaApiClient _api;
    private readonly ComboBox _cmbSupplier = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 };
    private readonly TextBox _txtInvoiceNo = new() { Width = 140, BorderStyle = BorderStyle.FixedSingle };
    private readonly PasteableDateField _dtpBill = DatePickerHelper.CreateDatePicker(IstTimeHelper.Today);
    /// <summary>
    /// The GST mode is used both for the running totals and for the value sent on save.
    /// </summary>
    private readonly ComboBox _cmbGst = PurchaseEntryHelper.CreateGstModeCombo();
    private readonly TextBox _txtNotes = new() { Width = 220, BorderStyle = BorderStyle.FixedSingle };
    private readonly DataGridView _lines = new();
    private readonly Label _lblTotals = new() { AutoSize = true, Padding = new Padding(0, 8, 16, 0), Font = new Font("Segoe UI", 10f, FontStyle.Bold) };

    public PurchaseBillForm(DorreViaApiClient api)
    {
        _api = api;
        Text = "Purchase Bill";
        Width = 1200;
        Height = 680;
        StartPosition = FormStartPosition.CenterParent;

        var top = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true, AutoSize = true, Padding = new Padding(4, 6, 4, 6) };
        Label Lab(string t) => new() { Text = t, AutoSize = true, Padding = new Padding(8, 8, 4, 0) };
        top.Controls.Add(Lab("Supplier"));
        top.Controls.Add(_cmbSupplier);
        top.Controls.Add(Lab("Supplier invoice #"));
        top.Controls.Add(_txtInvoiceNo);
        top.Controls.Add(Lab("Bill date"));
        top.Controls.Add(_dtpBill);
        top.Controls.Add(Lab("GST"));
        top.Controls.Add(_cmbGst);
        top.Controls.Add(Lab("Notes"));
        top.Controls.Add(_txtNotes);

        // UpdateTotals is handed to the grid setup as its change callback, keeping the totals
        // label in step with the lines.
        PurchaseEntryHelper.ConfigureLineGrid(_lines, true, UpdateTotals);
        // A GST mode change alters each line's tax, so the totals are refreshed.
        _cmbGst.SelectedIndexChanged += (_, _) => UpdateTotals();

        var bar = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Padding = new Padding(4, 6, 4, 6) };
        var btnSave = new Button { Text = "Save", AutoSize = true, Tag = "Primary" };
        var btnClear = new Button { Text = "Clear", AutoSize = true };
        btnSave.Click += async (_, _) => await SaveAsync().ConfigureAwait(true);
        btnClear.Click += (_, _) => ClearForNew();
        bar.Controls.Add(_lblTotals);
        bar.Controls.Add(btnSave);
        bar.Controls.Add(btnClear);
        PurchaseScreenHelp.Add(bar, this, "PURCHASE_BILL");

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(8) };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        layout.Controls.Add(top, 0, 0);
        layout.Controls.Add(_lines, 0, 1);
        layout.Controls.Add(bar, 0, 2);
        Controls.Add(layout);
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        // Run once so the label shows zero totals before any line exists.
        UpdateTotals();
        // Suppliers load when the form is shown; until then the supplier list is empty and Save
        // stops at the supplier check.
        Load += async (_, _) => await PurchaseEntryHelper.LoadSuppliersAsync(_api, _cmbSupplier).ConfigureAwait(true);
    }

    private void UpdateTotals()
    {
        // The lines are read in the selected GST mode and then totalled.
        var t = PurchaseEntryHelper.Totals(PurchaseEntryHelper.ReadLines(_lines, PurchaseEntryHelper.Mode(_cmbGst)));
        _lblTotals.Text = $"Taxable ₹{PurchaseEntryHelper.Money(t.SubTotal)}   CGST ₹{PurchaseEntryHelper.Money(t.CgstTotal)}   SGST ₹{PurchaseEntryHelper.Money(t.SgstTotal)}   Total ₹{PurchaseEntryHelper.Money(t.GrandTotal)}";
    }

    private async Task SaveAsync()
    {
        // Checks run in the order supplier, invoice number, at least one line, then a quantity
        // above 0 on every line; the first failure shows its message and stops the save.
        if (_cmbSupplier.SelectedItem is not PurchaseEntryHelper.SupplierItem supplier)
        {
            MessageBox.Show(this, "Select a supplier.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (_txtInvoiceNo.Text.Trim().Length == 0)
        {
            MessageBox.Show(this, "Enter the supplier's invoice number.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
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
        // Totals are worked out again from the checked lines at save time rather than taken from
        // the label.
        var t = PurchaseEntryHelper.Totals(lines);
        // TaxTotal is the sum of the two halves: CGST 45 and SGST 45 give TaxTotal 90, sent beside
        // the separate CGST and SGST totals.
        var body = new
        {
            SupplierId = supplier.Id,
            SupplierName = supplier.Name,
            SupplierInvoiceNumber = _txtInvoiceNo.Text.Trim(),
            BillDate = DatePickerHelper.ToApiDate(_dtpBill),
            GstCalculationMode = GstCalculationHelper.ToApiValue(mode),
            Notes = _txtNotes.Text.Trim(),
            t.SubTotal,
            t.CgstTotal,
            t.SgstTotal,
            TaxTotal = t.CgstTotal + t.SgstTotal,
            t.GrandTotal,
            lines = PurchaseEntryHelper.Payload(lines)
        };
        _api.SetBearerToken(SessionContext.BearerToken);
        var r = await _api.PostJsonAsync("/purchase/bills", body).ConfigureAwait(true);
        // The server's message is shown either way, under the form's title on success and under
        // Error otherwise.
        MessageBox.Show(this, r.Message, r.Success ? Text : "Error", MessageBoxButtons.OK, r.Success ? MessageBoxIcon.Information : MessageBoxIcon.Error);
        if (r.Success)
            ClearForNew();
    }

    /// <summary>
    /// Returns every field to a new-bill state, with the date back to today, and refreshes the
    /// totals for the now empty grid; the GST mode stays as chosen.
    /// </summary>
    private void ClearForNew()
    {
        _cmbSupplier.SelectedIndex = -1;
        _txtInvoiceNo.Clear();
        _dtpBill.Value = IstTimeHelper.Today;
        _txtNotes.Clear();
        _lines.Rows.Clear();
        UpdateTotals();
    }
}
