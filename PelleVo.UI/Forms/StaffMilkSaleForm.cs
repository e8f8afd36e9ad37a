/*
 * Records a milk sale made by a staff member to a customer and posts it to the server. On load it
 * fetches the lookups: the default rate, the staff list with litres left, and the customers. It
 * fills the pickers, then asks the server for the selected staff member's stock. Changing the
 * staff pick fetches stock again, and changing qty, rate or received recomputes the sale and
 * balance hint. Saving checks the input, including the cached remaining stock, posts the sale,
 * clears the per-sale fields and refreshes stock. Only power or super users see and use the staff
 * picker; everyone else sells as themselves.
 */
using System.Globalization;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>Record a milk sale; reduces staff stock on the server.</summary>
public sealed class StaffMilkSaleForm : Form
{
    private readonly DorreViaApiClient _api;
    /// <summary>
    /// True for power or super users. It decides whether the staff row is shown and whether the
    /// staff pick is used by SelectedStaffId.
    /// </summary>
    private readonly bool _elevated;
    /// <summary>
    /// When false, the rate row is not added. The rate is still set from the lookups, used in the
    /// amount and sent on save.
    /// </summary>
    private readonly bool _showRate;
    private readonly bool _showAmount;
    private readonly ComboBox _staff;
    private readonly ComboBox _customer;
    private readonly PasteableDateField _soldDate;
    private readonly DateTimePicker _soldTime;
    private readonly NumericUpDown _qty;
    private readonly NumericUpDown _rate;
    private readonly NumericUpDown _received;
    private readonly TextBox _remarks;
    private readonly Label _stock;
    private readonly Label _amountHint;
    private readonly Label _status;
    /// <summary>
    /// Litres left for the selected staff member, as last read from the server. RefreshStockAsync
    /// sets it to 0 when no staff member resolves, and SaveAsync refuses to save while it is zero
    /// or less.
    /// </summary>
    private decimal _remaining;

    public StaffMilkSaleForm(DorreViaApiClient api)
    {
        _api = api;
        _elevated = SessionContext.IsPowerUser || SessionContext.IsSuperUser;

        _showRate = AldefenMilkJsonHelper.CanShowMilkRate();
        _showAmount = AldefenMilkJsonHelper.CanShowSalesAmount();

        _staff = AldefenMilkJsonHelper.CreateSearchCombo(280);
        _customer = AldefenMilkJsonHelper.CreateSearchCombo(360);

        _soldDate = DatePickerHelper.CreateDatePicker(IstTimeHelper.Today);
        // Combines today's date with the current IST time of day. Only the time part is used on
        // save; the date comes from the date field.
        _soldTime = new DateTimePicker { Format = DateTimePickerFormat.Time, ShowUpDown = true, Width = 100, Value = DateTime.Today.Add(IstTimeHelper.Now.TimeOfDay) };
        _qty = new NumericUpDown { DecimalPlaces = 2, Minimum = 0m, Maximum = 99999m, Increment = 0.5m, Width = 120 };
        _rate = new NumericUpDown { DecimalPlaces = 2, Minimum = 0m, Maximum = 999999m, Increment = 0.5m, Width = 120 };
        _received = new NumericUpDown { DecimalPlaces = 2, Minimum = 0m, Maximum = 9999999m, Increment = 1m, Width = 140, ThousandsSeparator = true };

        _remarks = new TextBox { BorderStyle = BorderStyle.FixedSingle, Width = 360, Height = 28 };
        _stock = new Label { AutoSize = true, Padding = new Padding(0, 8, 0, 0) };
        _amountHint = new Label { AutoSize = true, Padding = new Padding(0, 8, 0, 0), Tag = "Welcome" };
        _status = new Label { AutoSize = true, MaximumSize = new Size(640, 0), Tag = "Welcome" };

        Text = "Add milk sale";
        Width = 760;
        Height = 560;
        StartPosition = FormStartPosition.CenterParent;

        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(16), AutoScroll = true };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Passed by ref to AddRow so each call takes the next row. Rows that are left out, such as
        // staff and rate, use no row index.
        var row = 0;
        if (_elevated)
        {
            AddRow("Staff", _staff, ref root, ref row);
        }

        AddRow("Customer", _customer, ref root, ref row);
        var dateTime = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        dateTime.Controls.Add(_soldDate);
        dateTime.Controls.Add(_soldTime);
        AddRow("Sold at", dateTime, ref root, ref row);
        AddRow("Qty (Ltr)", _qty, ref root, ref row);
        if (_showRate)
        {
            AddRow("Rate (₹ / Ltr)", _rate, ref root, ref row);
        }

        AddRow("Received ₹", _received, ref root, ref row);
        AddRow("Remarks", _remarks, ref root, ref row);

        // The stock and hint labels sit in the value column only, with no caption.
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        root.Controls.Add(_stock, 1, row++);
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        root.Controls.Add(_amountHint, 1, row++);
        var saveButton = new Button { Text = "Save", Tag = "Primary", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        // The button is disabled while saving so one click cannot post twice. The finally block
        // turns it back on even if SaveAsync throws.
        saveButton.Click += async (_, _) =>
        {
            saveButton.Enabled = false;
            try
            {
                await SaveAsync().ConfigureAwait(true);
            }
            finally
            {
                saveButton.Enabled = true;
            }
        };
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        root.Controls.Add(saveButton, 1, row++);
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        root.Controls.Add(_status, 1, row);
        Controls.Add(root);

        // This also fires when LoadLookupsAsync sets the selection, so stock may be fetched there
        // as well as by its own explicit refresh.
        _staff.SelectedIndexChanged += async (_, _) => await RefreshStockAsync().ConfigureAwait(true);
        _qty.ValueChanged += (_, _) => UpdateAmountHint();
        _rate.ValueChanged += (_, _) => UpdateAmountHint();
        _received.ValueChanged += (_, _) => UpdateAmountHint();

        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        // ConfigureAwait(true) resumes on the UI thread, so the awaited handlers can update
        // controls directly.
        Load += async (_, _) => await LoadLookupsAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// An elevated user with a picked staff item whose id is positive gets that id. Every other
    /// case falls back to the logged-in user's id, even when the combo holds items.
    /// </summary>
    private long SelectedStaffId()
    {
        if (_elevated && _staff.SelectedItem is AldefenIdName pick && pick.Id > 0)
        {
            return pick.Id;
        }

        return AldefenMilkJsonHelper.CurrentUserId();
    }

    /// <summary>
    /// Example: 2.5 Ltr at 60.00 gives 150.00.
    /// </summary>
    private decimal SaleAmount() => _qty.Value * _rate.Value;

    private void UpdateAmountHint()
    {
        var amount = SaleAmount();
        // The balance is floored at zero. For example, a sale of 150 with 200 received shows a
        // balance of 0, not -50.
        var balance = Math.Max(0m, amount - _received.Value);
        // When amounts are hidden, the hint is blanked but still recomputed.
        _amountHint.Text = _showAmount
            ? "Sale ₹" + AldefenMilkJsonHelper.Money(amount) + "  |  Balance ₹" + AldefenMilkJsonHelper.Money(balance)
            : "";
    }

    private async Task LoadLookupsAsync()
    {
        // The bearer token is set again before each request, using the current session token.
        _api.SetBearerToken(SessionContext.BearerToken);
        var resp = await _api.GetAsync("/aldefen-milk/lookups").ConfigureAwait(true);
        if (!resp.Success || resp.Data is not { } data)
        {
            MessageBox.Show(this, resp.Message ?? "Could not load lookups.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The server rate is clamped into the control's range, because setting NumericUpDown.Value
        // outside Minimum and Maximum throws ArgumentOutOfRangeException.
        _rate.Value = Clamp(_rate, AldefenMilkJsonHelper.Dec(data, "milkRatePerLitre"));
        var uid = AldefenMilkJsonHelper.CurrentUserId();
        // Entries whose id is zero or less are skipped. A blank display name falls back to the
        // username. Each label shows the litres left at lookup time.
        if (data.TryGetPropertyInsensitive("staff", out var staffArr))
        {
            _staff.Items.Clear();
            AldefenIdName? currentItem = null;
            foreach (var el in staffArr.EnumerateArray())
            {
                var id = AldefenMilkJsonHelper.Int64(el, "UserId");
                if (id <= 0)
                {
                    continue;
                }

                var name = AldefenMilkJsonHelper.Str(el, "DisplayName");
                if (string.IsNullOrWhiteSpace(name))
                {
                    name = AldefenMilkJsonHelper.Str(el, "Username");
                }

                var rem = AldefenMilkJsonHelper.Dec(el, "RemainingLtr");
                var item = new AldefenIdName { Id = id, Name = name + " (" + AldefenMilkJsonHelper.Ltr(rem) + " Ltr left)", RemainingLtr = rem };
                _staff.Items.Add(item);
                if (id == uid)
                {
                    currentItem = item;
                }
            }

            // The logged-in user is preselected when listed; otherwise an elevated user gets the
            // first entry. A non-elevated user who is not listed gets no selection.
            if (currentItem != null)
            {
                _staff.SelectedItem = currentItem;
            }
            else if (_elevated && _staff.Items.Count > 0)
            {
                _staff.SelectedIndex = 0;
            }
        }

        if (data.TryGetPropertyInsensitive("customers", out var custArr))
        {
            _customer.Items.Clear();
            foreach (var el in custArr.EnumerateArray())
            {
                var id = AldefenMilkJsonHelper.Int64(el, "CustomerId");
                if (id <= 0)
                {
                    continue;
                }

                var code = AldefenMilkJsonHelper.Str(el, "CustomerCode");
                var name = AldefenMilkJsonHelper.Str(el, "CustomerName");
                var mobile = AldefenMilkJsonHelper.Str(el, "Mobile");
                // Only the non-blank parts are joined. For example, with a blank mobile the label
                // becomes "C01 — Name".
                var label = string.Join(" — ", new[] { code, name, mobile }.Where(s => !string.IsNullOrWhiteSpace(s)));
                _customer.Items.Add(new AldefenIdName { Id = id, Name = label });
            }
        }

        // The explicit refresh covers the case where no selection was set, so SelectedIndexChanged
        // never fired.
        await RefreshStockAsync().ConfigureAwait(true);
        UpdateAmountHint();
    }

    private async Task RefreshStockAsync()
    {
        var uid = SelectedStaffId();
        // With no staff member resolved, the stock is zeroed so that SaveAsync will refuse.
        if (uid <= 0)
        {
            _remaining = 0;
            _stock.Text = "Remaining stock: —";
            return;
        }

        _api.SetBearerToken(SessionContext.BearerToken);
        var q = new Dictionary<string, string> { ["staffUserId"] = uid.ToString(CultureInfo.InvariantCulture) };
        var resp = await _api.GetAsync("/aldefen-milk/staff-home", default, q).ConfigureAwait(true);
        if (!resp.Success || resp.Data is not { } data)
        {
            _stock.Text = resp.Message ?? "Could not load stock.";
            return;
        }

        // Only stockLtr feeds _remaining; allocated and sold are shown for information.
        _remaining = AldefenMilkJsonHelper.Dec(data, "stockLtr");
        var allocated = AldefenMilkJsonHelper.Dec(data, "allocatedLtr");
        var sold = AldefenMilkJsonHelper.Dec(data, "soldLtr");
        _stock.Text = $"Remaining {_remaining:N2} Ltr  (allocated {allocated:N2} · sold {sold:N2})";
        // Zero or negative stock is shown in red.
        if (_remaining <= 0)
        {
            _stock.ForeColor = Color.Firebrick;
        }
        else
        {
            _stock.ForeColor = SystemColors.ControlText;
        }
    }

    private async Task SaveAsync()
    {
        var uid = SelectedStaffId();
        if (uid <= 0)
        {
            MessageBox.Show(this, "Could not resolve logged-in staff user.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // A customer typed into the search box but not picked from the list is not an AldefenIdName
        // and is rejected.
        if (_customer.SelectedItem is not AldefenIdName cust || cust.Id <= 0)
        {
            MessageBox.Show(this, "Select customer.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        if (_qty.Value <= 0)
        {
            MessageBox.Show(this, "Enter Qty (Ltr).", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var saleAmount = SaleAmount();
        // Qty and rate each have two decimals, so the amount can have four. The 0.009 tolerance
        // lets received round up by less than a paisa. Example: 2.25 × 33.33 = 74.9925, and 75.00
        // received exceeds it by 0.0075, which is accepted.
        if (_received.Value > saleAmount + 0.009m)
        {
            MessageBox.Show(this, "Received amount cannot be greater than the sale amount.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // This uses the cached value from the last refresh; the stock is not fetched again before
        // posting.
        if (_remaining <= 0)
        {
            MessageBox.Show(this, "Remaining stock is 0 Ltr. An admin must open Staff stock and allocate litres to this milkman before sales can be saved.", "No staff stock", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // soldAt is built as the API-format date, a space, then the invariant "HH:mm:ss" time from
        // the time picker.
        var dt = DatePickerHelper.ToApiDate(_soldDate) + " " + _soldTime.Value.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        _api.SetBearerToken(SessionContext.BearerToken);
        // Remarks are trimmed. The rate is sent even when the rate row is hidden.
        var resp = await _api.PostJsonAsync("/aldefen-milk/staff-sales", new { staffUserId = uid, customerId = cust.Id, qtyLtr = _qty.Value, ratePerLtr = _rate.Value, soldAt = dt, receivedCash = _received.Value, remarks = _remarks.Text.Trim() }).ConfigureAwait(true);
        if (!resp.Success)
        {
            MessageBox.Show(this, resp.Message ?? "Save failed.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // This prefers the server's remainingStockLtr and falls back to the local value minus qty,
        // for example 10 - 2.5 = 7.5. It must run before qty is reset below, since it reads
        // _qty.Value.
        var rem = resp.Data is { } saved ? AldefenMilkJsonHelper.Dec(saved, "remainingStockLtr", _remaining - _qty.Value) : _remaining - _qty.Value;
        _remaining = rem;
        _qty.Value = 0m;
        _received.Value = 0m;
        // Both the index and the text are cleared, because the search combo keeps typed text after
        // the selection is removed.
        _customer.SelectedIndex = -1;
        _customer.Text = "";
        UpdateAmountHint();
        // The refresh overwrites _remaining with the server's stock, while the message shows the
        // figure taken from the save response.
        await RefreshStockAsync().ConfigureAwait(true);
        MessageBox.Show(this, "Sale saved.\nRemaining " + AldefenMilkJsonHelper.Ltr(rem) + " Ltr.", "Saved", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Returns v limited to the control's Minimum and Maximum, so it can be assigned to Value
    /// without throwing.
    /// </summary>
    private static decimal Clamp(NumericUpDown n, decimal v)
    {
        if (v < n.Minimum)
        {
            return n.Minimum;
        }

        if (v > n.Maximum)
        {
            return n.Maximum;
        }

        return v;
    }

    /// <summary>
    /// Adds an auto-sized row with a caption label in column 0 and the control in column 1, then
    /// advances the shared row counter.
    /// </summary>
    private static void AddRow(string label, Control c, ref TableLayoutPanel root, ref int row)
    {
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        root.Controls.Add(new Label { Text = label, AutoSize = true, Padding = new Padding(0, 8, 8, 0) }, 0, row);
        c.Margin = new Padding(0, 4, 0, 4);
        root.Controls.Add(c, 1, row);
        row++;
    }
}
