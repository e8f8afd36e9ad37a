/*
 * Edits the store's checkout coupons through an inline editor bar above a grid loaded from the
 * admin coupons endpoint. Selecting a grid row copies it into the editor and keeps its id in
 * _editingId, and New clears both. Save therefore sends a PUT to the held id, or a POST when no id
 * is held. Save first checks the input locally and turns the code to upper case and the dates to
 * yyyy-MM-dd. After any successful save or delete the grid is reloaded and the editor cleared, and
 * every request sets the session's bearer token first.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>
/// Checkout coupons of the online store (shown when EcommShowCoupons is on): list, add, edit and
/// delete, with the editor above the grid as on <see cref="EcommOrderStatusesForm"/>.
/// </summary>
public sealed class EcommCouponsForm : Form
{
    /// <summary>
    /// The two discount types are used as the combo items, as the value sent in discountType, and
    /// in the comparisons in Validate and LoadSelected.
    /// </summary>
    private const string Percent = "PERCENT";
    private const string Flat = "FLAT";

    private readonly DorreViaApiClient _api;
    private readonly DataGridView _grid = new() { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
    private readonly TextBox _txtCode = new() { BorderStyle = BorderStyle.FixedSingle, Width = 140, Height = 28 };
    private readonly TextBox _txtDescription = new() { BorderStyle = BorderStyle.FixedSingle, Width = 220, Height = 28 };
    private readonly ComboBox _cmbType = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110 };
    /// <summary>
    /// The three amount inputs share a range of 0 to 10,000,000 with two decimals, and Clamp keeps
    /// values loaded from the grid inside it.
    /// </summary>
    private readonly NumericUpDown _numValue = new() { DecimalPlaces = 2, Minimum = 0, Maximum = 10000000, Width = 100 };
    private readonly NumericUpDown _numMinOrder = new() { DecimalPlaces = 2, Minimum = 0, Maximum = 10000000, Width = 100 };
    private readonly NumericUpDown _numMaxDiscount = new() { DecimalPlaces = 2, Minimum = 0, Maximum = 10000000, Width = 100 };
    /// <summary>
    /// The checkbox on each date picker means the date is set; an unchecked picker sends null for
    /// that bound.
    /// </summary>
    private readonly DateTimePicker _validFrom = new() { Format = DateTimePickerFormat.Custom, CustomFormat = "dd-MMM-yyyy", ShowCheckBox = true, Checked = false, Width = 140 };
    private readonly DateTimePicker _validTo = new() { Format = DateTimePickerFormat.Custom, CustomFormat = "dd-MMM-yyyy", ShowCheckBox = true, Checked = false, Width = 140 };
    private readonly CheckBox _chkActive = new() { Text = "Active", AutoSize = true, Checked = true };
    private readonly Label _status = new() { AutoSize = true, Tag = "Welcome" };
    /// <summary>
    /// Id of the coupon in the editor; null or a value not above 0 means the editor holds a new
    /// coupon.
    /// </summary>
    private int? _editingId;

    public EcommCouponsForm(DorreViaApiClient api)
    {
        _api = api;
        Text = "Ecommerce Coupons";
        Width = 1100;
        Height = 680;
        StartPosition = FormStartPosition.CenterParent;
        // Index 0 is PERCENT, which is the default for a new coupon and the value ClearEditor
        // restores.
        _cmbType.Items.AddRange(new object[] { Percent, Flat });
        _cmbType.SelectedIndex = 0;

        var editor = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, Padding = new Padding(4) };
        var btnSave = new Button { Text = "Save", Tag = "Primary", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var btnNew = new Button { Text = "New", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var btnDelete = new Button { Text = "Delete", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var btnReload = new Button { Text = "Reload", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        editor.Controls.AddRange(new Control[]
        {
            Lbl("Code"), _txtCode, Lbl("Description"), _txtDescription, Lbl("Type"), _cmbType, Lbl("Value"), _numValue,
            Lbl("Min order ₹"), _numMinOrder, Lbl("Max discount ₹"), _numMaxDiscount, Lbl("Valid from"), _validFrom,
            Lbl("Valid to"), _validTo, _chkActive, btnSave, btnNew, btnDelete, btnReload, _status
        });

        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new Padding(8) };
        // The editor row is a fixed 124 pixels tall and wraps its controls onto several lines.
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 124));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var frame = new Panel { Dock = DockStyle.Fill, Tag = "GridFrame", Padding = new Padding(2) };
        frame.Controls.Add(_grid);
        root.Controls.Add(editor, 0, 0);
        root.Controls.Add(frame, 0, 1);
        Controls.Add(root);

        _grid.DataBindingComplete += (_, _) => DataGridViewPresentationHelper.ApplyFriendlyHeaders(_grid);
        // Any change of the current row, including by keyboard, overwrites the editor with that
        // row and discards unsaved edits.
        _grid.SelectionChanged += (_, _) => LoadSelected();
        btnSave.Click += async (_, _) => await SaveAsync().ConfigureAwait(true);
        btnNew.Click += (_, _) => ClearEditor();
        btnDelete.Click += async (_, _) => await DeleteAsync().ConfigureAwait(true);
        btnReload.Click += async (_, _) => await ReloadAsync().ConfigureAwait(true);
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        Load += async (_, _) => await ReloadAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Labels get 8 pixels of top padding so they line up with the inputs beside them.
    /// </summary>
    private static Label Lbl(string t) => new() { Text = t, AutoSize = true, Padding = new Padding(4, 8, 4, 0) };

    private async Task ReloadAsync()
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        var r = await _api.GetAsync("/ecomm/admin/coupons").ConfigureAwait(true);
        // The list must come back with an items array. Otherwise the grid is emptied and the
        // message, or a default, is shown in both the status label and a warning box.
        if (!r.Success || r.Data is not JsonElement root || !root.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
        {
            _grid.DataSource = null;
            _status.Text = r.Message ?? "Failed to load.";
            MessageBox.Show(this, r.Message ?? "Failed to load coupons.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        _grid.DataSource = JsonGridHelper.JsonArrayToDataTable(items);
        _status.Text = items.GetArrayLength() + " coupon(s)";
    }

    private void ClearEditor()
    {
        // Dropping the id is what makes the next Save a POST.
        _editingId = null;
        _txtCode.Text = "";
        _txtDescription.Text = "";
        _cmbType.SelectedIndex = 0;
        _numValue.Value = 0;
        _numMinOrder.Value = 0;
        _numMaxDiscount.Value = 0;
        _validFrom.Checked = false;
        _validTo.Checked = false;
        _chkActive.Checked = true;
        _status.Text = "New coupon";
    }

    private void LoadSelected()
    {
        if (_grid.CurrentRow?.DataBoundItem is not DataRowView drv)
            return;
        // A non-positive id here is treated by SaveAsync as a new coupon and by DeleteAsync as no
        // coupon selected.
        _editingId = B2bUi.ToInt(B2bUi.Cell(drv, "couponId", "CouponId"));
        _txtCode.Text = B2bUi.CellStr(drv, "couponCode", "CouponCode");
        _txtDescription.Text = B2bUi.CellStr(drv, "description", "Description");
        // Only FLAT, in any letter case, selects Flat; any other stored type, including an empty
        // one, shows as PERCENT.
        _cmbType.SelectedItem = string.Equals(B2bUi.CellStr(drv, "discountType", "DiscountType"), Flat, StringComparison.OrdinalIgnoreCase) ? Flat : Percent;
        _numValue.Value = Clamp(_numValue, B2bUi.CellStr(drv, "discountValue", "DiscountValue"));
        _numMinOrder.Value = Clamp(_numMinOrder, B2bUi.CellStr(drv, "minOrderAmount", "MinOrderAmount"));
        _numMaxDiscount.Value = Clamp(_numMaxDiscount, B2bUi.CellStr(drv, "maxDiscountAmount", "MaxDiscountAmount"));
        SetDate(_validFrom, B2bUi.CellStr(drv, "validFrom", "ValidFrom"));
        SetDate(_validTo, B2bUi.CellStr(drv, "validTo", "ValidTo"));
        _chkActive.Checked = B2bUi.ToBool(B2bUi.Cell(drv, "isActive", "IsActive"));
        _status.Text = $"Editing #{_editingId}";
    }

    /// <summary>The code's rules for a coupon; null when it may be saved.</summary>
    private static string? Validate(string code, string type, decimal value, DateTime? from, DateTime? to)
    {
        // The rules are checked in order and the first one that fails supplies the message. The
        // code arrives already trimmed, so a code of spaces alone fails here.
        if (code.Length == 0)
            return "Coupon code is required.";
        if (value <= 0)
            return "Discount value must be greater than zero.";
        // Only percent values are capped: PERCENT 150 is rejected, while FLAT 150 passes.
        if (type == Percent && value > 100)
            return "A percent discount cannot exceed 100.";
        // A bound that is not set is not compared. Equal dates pass, so a coupon valid for a
        // single day is allowed.
        if (from.HasValue && to.HasValue && to.Value.Date < from.Value.Date)
            return "Valid to must be on or after Valid from.";
        return null;
    }

    private async Task SaveAsync()
    {
        // Codes are stored in upper case: " save10 " becomes "SAVE10".
        var code = _txtCode.Text.Trim().ToUpperInvariant();
        // Falls back to PERCENT when no item is selected.
        var type = _cmbType.SelectedItem as string ?? Percent;
        // An unchecked picker gives null, which Validate skips and the body sends as null.
        DateTime? from = _validFrom.Checked ? _validFrom.Value.Date : null;
        DateTime? to = _validTo.Checked ? _validTo.Value.Date : null;
        var error = Validate(code, type, _numValue.Value, from, to);
        if (error != null)
        {
            MessageBox.Show(this, error, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Amounts go as decimals and dates as invariant yyyy-MM-dd strings, so the body does not
        // depend on the PC's culture. The code sent is the upper-cased one.
        var body = new Dictionary<string, object?>
        {
            ["couponCode"] = code,
            ["description"] = _txtDescription.Text.Trim(),
            ["discountType"] = type,
            ["discountValue"] = _numValue.Value,
            ["minOrderAmount"] = _numMinOrder.Value,
            ["maxDiscountAmount"] = _numMaxDiscount.Value,
            ["validFrom"] = from?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ["validTo"] = to?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ["isActive"] = _chkActive.Checked,
            ["source"] = "ERPWindows",
        };
        _api.SetBearerToken(SessionContext.BearerToken);
        // An _editingId above 0 selects a PUT to that coupon; anything else selects a POST.
        ApiResponseDto r = _editingId is > 0
            ? await _api.PutJsonAsync($"/ecomm/admin/coupons/{_editingId}", body)
            : await _api.PostJsonAsync("/ecomm/admin/coupons", body);
        if (!r.Success)
        {
            MessageBox.Show(this, r.Message ?? "Save failed.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        // The reload comes before ClearEditor because rebinding the grid can fire SelectionChanged
        // and refill the editor from the new current row. Clearing last leaves the editor blank
        // for the next coupon.
        await ReloadAsync().ConfigureAwait(true);
        ClearEditor();
    }

    private async Task DeleteAsync()
    {
        // The id must come from a selected row, so a cleared editor cannot delete.
        if (_editingId is not > 0)
        {
            MessageBox.Show(this, "Select a coupon first.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (MessageBox.Show(this, $"Delete coupon {_txtCode.Text.Trim()}?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        _api.SetBearerToken(SessionContext.BearerToken);
        var r = await _api.DeleteAsync($"/ecomm/admin/coupons/{_editingId}").ConfigureAwait(true);
        if (!r.Success)
        {
            MessageBox.Show(this, r.Message ?? "Delete failed.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        await ReloadAsync().ConfigureAwait(true);
        ClearEditor();
    }

    /// <summary>
    /// Parses the cell text with the invariant culture and any number style, so "1,250.50" gives
    /// 1250.50. It then clamps to the control's range so that assigning Value cannot throw:
    /// "12500000" becomes 10000000. Empty or unparsable text gives 0.
    /// </summary>
    private static decimal Clamp(NumericUpDown n, string s) =>
        decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? Math.Clamp(v, n.Minimum, n.Maximum) : 0m;

    /// <summary>
    /// Sets the picker from the grid's text and ticks it only when that text parsed.
    /// </summary>
    private static void SetDate(DateTimePicker picker, string s)
    {
        // The grid shows dates as dd-MM-yyyy.
        if (DateTime.TryParseExact(s, DatePickerParseFormats.Patterns, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            picker.Value = d;
        // When parsing fails, d stays default: the picker is unticked and keeps its previous date,
        // and a save then sends null for that bound.
        picker.Checked = d != default;
    }
}
