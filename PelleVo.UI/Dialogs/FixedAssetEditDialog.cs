using System.Data;
using System.Globalization;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Dialogs;

/// <summary>Add or edit one fixed asset (POST / PUT /finance/fixed-assets) for Fixed assets.</summary>
public sealed class FixedAssetEditDialog : Form
{
    private readonly DorreViaApiClient _api;
    private readonly long _id;
    private readonly TextBox _txtName = new() { Dock = DockStyle.Fill };
    private readonly TextBox _txtCategory = new() { Dock = DockStyle.Fill };
    private readonly PasteableDateField _dtpPurchase = DatePickerHelper.CreateDatePicker(IstTimeHelper.Today);
    private readonly TextBox _txtAmount = new() { Dock = DockStyle.Fill };
    private readonly TextBox _txtQty = new() { Dock = DockStyle.Fill, Text = "1" };
    private readonly ComboBox _cmbPayment = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
    private readonly TextBox _txtVendor = new() { Dock = DockStyle.Fill };
    private readonly ComboBox _cmbStatus = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
    private readonly TextBox _txtNotes = new() { Dock = DockStyle.Fill, Multiline = true, Height = 60 };

    public static bool ShowAdd(IWin32Window owner, DorreViaApiClient api, List<string> paymentModes)
    {
        using var dlg = new FixedAssetEditDialog(api, null, paymentModes);
        return dlg.ShowDialog(owner) == DialogResult.OK;
    }

    /// <summary>Edits the asset of a Fixed assets grid row; a row without its id opens nothing.</summary>
    public static bool ShowEdit(IWin32Window owner, DorreViaApiClient api, DataRow row, List<string> paymentModes)
    {
        if (!ConstructionLookupsHelper.TryParseId(ConstructionLookupsHelper.Cell(row, "FixedAssetId"), out _))
            return false;
        using var dlg = new FixedAssetEditDialog(api, row, paymentModes);
        return dlg.ShowDialog(owner) == DialogResult.OK;
    }

    private FixedAssetEditDialog(DorreViaApiClient api, DataRow? row, List<string> paymentModes)
    {
        _api = api;
        Text = row == null ? "Add — Fixed asset" : "Edit — Fixed asset";
        Width = 560;
        Height = 520;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;

        _cmbPayment.Items.AddRange(paymentModes.Cast<object>().ToArray());
        _cmbStatus.Items.AddRange(["Active", "Disposed"]);
        _cmbStatus.SelectedIndex = 0;
        if (row != null)
        {
            ConstructionLookupsHelper.TryParseId(ConstructionLookupsHelper.Cell(row, "FixedAssetId"), out _id);
            _txtName.Text = ConstructionLookupsHelper.Cell(row, "AssetName");
            _txtCategory.Text = ConstructionLookupsHelper.Cell(row, "Category");
            if (DatePickerHelper.TryParsePastedValue(ConstructionLookupsHelper.Cell(row, "PurchaseDate"), out var date, false))
                _dtpPurchase.Value = date;
            _txtAmount.Text = ConstructionLookupsHelper.Cell(row, "PurchaseAmount");
            _txtQty.Text = ConstructionLookupsHelper.Cell(row, "Quantity");
            _txtVendor.Text = ConstructionLookupsHelper.Cell(row, "VendorName");
            _txtNotes.Text = ConstructionLookupsHelper.Cell(row, "Notes");
            Select(_cmbPayment, ConstructionLookupsHelper.Cell(row, "PaymentMode"));
            Select(_cmbStatus, ConstructionLookupsHelper.Cell(row, "Status"));
        }
        if (_cmbPayment.SelectedIndex < 0 && _cmbPayment.Items.Count > 0)
            _cmbPayment.SelectedIndex = 0;

        var table = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(12) };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        var r = 0;
        foreach (var (label, editor) in new (string, Control)[]
                 {
                     ("Asset name *", _txtName), ("Category", _txtCategory), ("Purchase date", _dtpPurchase),
                     ("Purchase amount (₹) *", _txtAmount), ("Quantity", _txtQty), ("Payment mode", _cmbPayment),
                     ("Vendor name", _txtVendor), ("Status", _cmbStatus), ("Notes", _txtNotes)
                 })
        {
            table.Controls.Add(MasterEditUiHelper.CreateFormLabel(label), 0, r);
            table.Controls.Add(editor, 1, r++);
        }

        var save = new Button { Text = "Save", Tag = "Primary" };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
        save.Click += async (_, _) => await SaveAsync().ConfigureAwait(true);
        var footer = DialogChromeHelper.BuildStandardFooter(save, cancel);
        Controls.Add(table);
        Controls.Add(footer);
        CancelButton = cancel;
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
    }

    private static void Select(ComboBox combo, string value)
    {
        if (value.Length == 0)
            return;
        if (combo.FindStringExact(value) < 0)
            combo.Items.Insert(0, value);
        combo.SelectedIndex = combo.FindStringExact(value);
    }

    private async Task SaveAsync()
    {
        if (_txtName.Text.Trim().Length == 0)
        {
            MessageBox.Show(this, "Enter the asset name.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (!decimal.TryParse(_txtAmount.Text.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) || amount <= 0m)
        {
            MessageBox.Show(this, "Enter the purchase amount.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (!decimal.TryParse(_txtQty.Text.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var qty) || qty <= 0m)
        {
            MessageBox.Show(this, "Enter a quantity of at least 1.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        var body = new
        {
            AssetName = _txtName.Text.Trim(),
            Category = _txtCategory.Text.Trim(),
            PurchaseDate = DatePickerHelper.ToApiDate(_dtpPurchase),
            PurchaseAmount = amount,
            Quantity = qty,
            PaymentMode = _cmbPayment.SelectedItem?.ToString() ?? "",
            VendorName = _txtVendor.Text.Trim(),
            Status = _cmbStatus.SelectedItem?.ToString() ?? "Active",
            Notes = _txtNotes.Text.Trim()
        };
        _api.SetBearerToken(SessionContext.BearerToken);
        var res = _id > 0
            ? await _api.PutJsonAsync("/finance/fixed-assets/" + _id, body).ConfigureAwait(true)
            : await _api.PostJsonAsync("/finance/fixed-assets", body).ConfigureAwait(true);
        if (!res.Success)
        {
            MessageBox.Show(this, res.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        DialogResult = DialogResult.OK;
    }
}
