/*
 * Records a payment to a supplier and splits it across that supplier's open purchase bills.
 * Picking a supplier loads its outstanding balance and open bills into a BindingList shown in the
 * grid. Changing the amount or ticking a bill runs RecalculateAllocations, which rewrites each
 * row's paid-now and pending-after figures and the advance label. SaveAsync recalculates once
 * more, posts the supplier, amount, advance and per-bill allocations, then clears the amount and
 * reloads the bills. Payment modes and the supplier list are loaded when the form opens.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>
/// Money paid to a supplier, applied to the supplier's open purchase bills oldest first (only the
/// ticked ones when any is ticked); whatever is not applied stays as an advance. Modelled on
/// Record Payment In.
/// </summary>
public sealed class PaymentOutForm : Form
{
    private readonly DorreViaApiClient _api;
    private readonly ComboBox _cmbSupplier = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 };
    private readonly Label _lblOutstanding = new() { AutoSize = true, Padding = new Padding(0, 8, 12, 0), Text = "—" };
    private readonly NumericUpDown _numAmount = new() { DecimalPlaces = 2, Maximum = 999999999, ThousandsSeparator = true, Increment = 100, Width = 140 };
    private readonly PasteableDateField _dtp = DatePickerHelper.CreateDatePicker();
    private readonly ComboBox _cmbPay = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 130 };
    private readonly TextBox _txtNotes = new() { Width = 220, BorderStyle = BorderStyle.FixedSingle };
    private readonly DataGridView _grid = new();
    private readonly Label _lblAdvance = new() { AutoSize = true, Padding = new Padding(0, 8, 16, 0), Font = new Font("Segoe UI", 10f, FontStyle.Bold) };
    /// <summary>
    /// The grid's rows; RecalculateAllocations edits these objects in place and then refreshes the
    /// grid to show the new values.
    /// </summary>
    private readonly BindingList<OpenBillRow> _bills = new();
    /// <summary>
    /// Raised while RecalculateAllocations redraws the grid so the Select handler does not start
    /// another recalculation during that redraw.
    /// </summary>
    private bool _suppressGridEvents;

    /// <summary>
    /// One open purchase bill. PendingAmount is what the server reports as still owed;
    /// AllocatedAmount and PendingAfter are computed locally and start as 0 and PendingAmount.
    /// </summary>
    public sealed class OpenBillRow
    {
        public int PurchaseBillId { get; set; }
        public string BillNumber { get; set; } = "";
        public DateTime BillDate { get; set; }
        public decimal BillAmount { get; set; }
        public decimal PendingAmount { get; set; }
        /// <summary>
        /// Backs the only editable column; ticking any row limits allocation to the ticked rows.
        /// </summary>
        public bool Select { get; set; }
        public decimal AllocatedAmount { get; set; }
        public decimal PendingAfter { get; set; }
    }

    public PaymentOutForm(DorreViaApiClient api)
    {
        _api = api;
        Text = "Payment Out";
        Width = 1100;
        Height = 700;

        var top = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true, AutoSize = true, Padding = new Padding(4, 6, 4, 6) };
        Label Lab(string t) => new() { Text = t, AutoSize = true, Padding = new Padding(8, 8, 4, 0) };
        top.Controls.Add(Lab("Supplier"));
        top.Controls.Add(_cmbSupplier);
        top.Controls.Add(Lab("Outstanding"));
        top.Controls.Add(_lblOutstanding);
        top.Controls.Add(Lab("Amount paid"));
        top.Controls.Add(_numAmount);
        top.Controls.Add(Lab("Date"));
        top.Controls.Add(_dtp);
        top.Controls.Add(Lab("Mode"));
        top.Controls.Add(_cmbPay);
        top.Controls.Add(Lab("Notes"));
        top.Controls.Add(_txtNotes);

        _grid.Dock = DockStyle.Fill;
        _grid.AllowUserToAddRows = false;
        _grid.RowHeadersVisible = false;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // Only the columns added below are shown, so PurchaseBillId stays off the grid.
        _grid.AutoGenerateColumns = false;
        _grid.DataSource = _bills;
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Select", DataPropertyName = "Select", HeaderText = "✓", FillWeight = 20 });
        AddColumn("BillNumber", "Bill no", null);
        AddColumn("BillDate", "Bill date", "dd-MMM-yyyy");
        AddColumn("BillAmount", "Bill amount", "N2");
        AddColumn("PendingAmount", "Pending", "N2");
        AddColumn("AllocatedAmount", "Paid now", "N2");
        AddColumn("PendingAfter", "Pending after", "N2");
        _grid.CellValueChanged += (_, e) =>
        {
            // A negative column index is skipped, and only changes to the tick column trigger a
            // recalculation.
            if (!_suppressGridEvents && e.ColumnIndex >= 0 && _grid.Columns[e.ColumnIndex].Name == "Select")
                RecalculateAllocations();
        };
        // A tick stays uncommitted until the cell is left; committing at once applies it now.
        _grid.CurrentCellDirtyStateChanged += (_, _) =>
        {
            if (_grid.IsCurrentCellDirty && _grid.CurrentCell is DataGridViewCheckBoxCell)
                _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };

        var bar = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Padding = new Padding(4, 6, 4, 6) };
        var btnSave = new Button { Text = "Save", AutoSize = true, Tag = "Primary" };
        var btnRefresh = new Button { Text = "Refresh bills", AutoSize = true };
        btnSave.Click += async (_, _) => await SaveAsync().ConfigureAwait(true);
        btnRefresh.Click += async (_, _) => await ReloadOpenBillsAsync().ConfigureAwait(true);
        bar.Controls.Add(_lblAdvance);
        bar.Controls.Add(btnSave);
        bar.Controls.Add(btnRefresh);
        PurchaseScreenHelp.Add(bar, this, "PAYMENT_OUT");

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(8) };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        layout.Controls.Add(top, 0, 0);
        layout.Controls.Add(_grid, 0, 1);
        layout.Controls.Add(bar, 0, 2);
        Controls.Add(layout);
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);

        // Each supplier change reloads the bills, which also clears those of the previous
        // supplier.
        _cmbSupplier.SelectedIndexChanged += async (_, _) => await ReloadOpenBillsAsync().ConfigureAwait(true);
        _numAmount.ValueChanged += (_, _) => RecalculateAllocations();
        Load += async (_, _) =>
        {
            await LoadPaymentModesAsync().ConfigureAwait(true);
            await PurchaseEntryHelper.LoadSuppliersAsync(_api, _cmbSupplier).ConfigureAwait(true);
        };
        // Run once with no bills so the advance label reads zero applied and zero advance before
        // anything is loaded.
        RecalculateAllocations();

        void AddColumn(string name, string header, string? format) =>
            _grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = name,
                DataPropertyName = name,
                HeaderText = header,
                ReadOnly = true,
                DefaultCellStyle = new DataGridViewCellStyle { Format = format ?? "", Alignment = format == "N2" ? DataGridViewContentAlignment.MiddleRight : DataGridViewContentAlignment.MiddleLeft }
            });
    }

    private async Task LoadPaymentModesAsync()
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        // Up to 500 modes are asked for in a single page.
        var r = await _api.GetAsync("/masters/payment-modes", default, new Dictionary<string, string> { ["page"] = "1", ["pageSize"] = "500" }).ConfigureAwait(true);
        var modes = new List<string>();
        // A mode is kept unless its IsActive is explicitly false, so a missing flag counts as
        // active; blank names are dropped.
        if (r.Success && r.Data?.TryGetProperty("items", out var items) == true && items.ValueKind == JsonValueKind.Array)
            foreach (var it in items.EnumerateArray())
                if (!(it.TryGetProperty("IsActive", out var a) && a.ValueKind == JsonValueKind.False) && ConstructionLookupsHelper.ReadString(it, "Name") is { Length: > 0 } name)
                    modes.Add(name);
        // With no modes from the server the usual ones are offered, as on Record Payment In.
        if (modes.Count == 0)
            modes.AddRange(["Cash", "UPI", "Netbanking", "Card"]);
        _cmbPay.Items.Clear();
        // Modes are sorted case-insensitively and the first is selected; the list is never empty
        // here because of the fallback above.
        _cmbPay.Items.AddRange(modes.OrderBy(m => m, StringComparer.OrdinalIgnoreCase).Cast<object>().ToArray());
        _cmbPay.SelectedIndex = 0;
    }

    private async Task ReloadOpenBillsAsync()
    {
        // Bills and the outstanding label are cleared before the request, so a failed load or an
        // empty selection shows no bills from an earlier supplier.
        _bills.Clear();
        _lblOutstanding.Text = "—";
        RecalculateAllocations();
        if (_cmbSupplier.SelectedItem is not PurchaseEntryHelper.SupplierItem s)
            return;
        _api.SetBearerToken(SessionContext.BearerToken);
        var r = await _api.GetAsync("/purchase/payment-outs/supplier-outstanding", default,
            new Dictionary<string, string> { ["supplierId"] = s.Id.ToString(CultureInfo.InvariantCulture) }).ConfigureAwait(true);
        if (!r.Success || r.Data is not { } data)
        {
            MessageBox.Show(this, r.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // A missing or non-numeric balance shows as zero, through Dec.
        _lblOutstanding.Text = "₹ " + PurchaseEntryHelper.Money(Dec(data, "outstandingBalance"));
        if (data.TryGetProperty("bills", out var bills) && bills.ValueKind == JsonValueKind.Array)
        {
            foreach (var b in bills.EnumerateArray())
            {
                var id = ConstructionLookupsHelper.ReadInt(b, "PurchaseBillId");
                // Rows without a positive PurchaseBillId are skipped, since allocations are sent
                // by that id.
                if (id <= 0)
                    continue;
                // An unparsable date leaves DateTime.MinValue, so such a bill sorts first and is
                // treated as the oldest.
                DateTime.TryParse(ConstructionLookupsHelper.ReadString(b, "BillDate"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var date);
                _bills.Add(new OpenBillRow
                {
                    PurchaseBillId = id,
                    BillNumber = ConstructionLookupsHelper.ReadString(b, "BillNumber"),
                    BillDate = date.Date,
                    BillAmount = Dec(b, "GrandTotal"),
                    PendingAmount = Dec(b, "PendingAmount"),
                    PendingAfter = Dec(b, "PendingAmount")
                });
            }
        }
        RecalculateAllocations();
    }

    /// <summary>
    /// Applies the amount paid to the bills oldest first (by date, then id), never more than a
    /// bill's pending amount; only the ticked bills take money when any is ticked. The rest is the
    /// advance. Example: 1,500 against 1,000 (oldest) and 800 pays 1,000 and 500, no advance.
    /// </summary>
    private decimal RecalculateAllocations()
    {
        // remain starts as the full amount and ends as the advance.
        var remain = _numAmount.Value;
        foreach (var row in _bills)
        {
            // Every row is reset first, so a bill that is no longer ticked, or that a smaller
            // amount no longer reaches, loses its earlier allocation.
            row.AllocatedAmount = 0m;
            row.PendingAfter = row.PendingAmount;
        }
        var ordered = _bills.OrderBy(r => r.BillDate).ThenBy(r => r.PurchaseBillId).ToList();
        // Worked case: 1,500 paid, bills of 1,000 (oldest) and 800 with only the 800 ticked; the
        // 800 bill takes 800, 700 is left as advance, and the 1,000 bill stays untouched.
        foreach (var row in _bills.Any(r => r.Select) ? ordered.Where(r => r.Select) : ordered)
        {
            var alloc = Math.Min(remain, row.PendingAmount);
            // Once remain reaches zero, or a bill has nothing pending, later rows keep a zero
            // allocation.
            if (alloc <= 0m)
                continue;
            row.AllocatedAmount = alloc;
            row.PendingAfter = row.PendingAmount - alloc;
            remain -= alloc;
        }
        // Applied is the amount minus what remains, so applied plus advance always equals the
        // amount entered.
        _lblAdvance.Text = "Applied to bills ₹" + PurchaseEntryHelper.Money(_numAmount.Value - remain) + "   Advance ₹" + PurchaseEntryHelper.Money(remain);
        _suppressGridEvents = true;
        try
        {
            _grid.Refresh();
        }
        finally
        {
            _suppressGridEvents = false;
        }
        return remain;
    }

    private async Task SaveAsync()
    {
        if (_cmbSupplier.SelectedItem is not PurchaseEntryHelper.SupplierItem s)
        {
            MessageBox.Show(this, "Select a supplier.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (_numAmount.Value <= 0m)
        {
            MessageBox.Show(this, "Enter the amount paid.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Recalculated here so the allocations and advance sent match the current amount and ticks
        // exactly.
        var advance = RecalculateAllocations();
        // PaymentMode falls back to Cash when nothing is selected, and only bills with money
        // applied are listed in allocations.
        var body = new
        {
            SupplierId = s.Id,
            SupplierName = s.Name,
            PaymentDate = DatePickerHelper.ToApiDate(_dtp),
            PaymentMode = _cmbPay.SelectedItem?.ToString() ?? "Cash",
            Amount = _numAmount.Value,
            AdvanceAmount = advance,
            Notes = _txtNotes.Text.Trim(),
            allocations = _bills.Where(b => b.AllocatedAmount > 0m).Select(b => new { b.PurchaseBillId, Amount = b.AllocatedAmount }).ToList()
        };
        _api.SetBearerToken(SessionContext.BearerToken);
        var r = await _api.PostJsonAsync("/purchase/payment-outs", body).ConfigureAwait(true);
        // The server message is shown either way, titled Error on failure.
        MessageBox.Show(this, r.Message, r.Success ? Text : "Error", MessageBoxButtons.OK, r.Success ? MessageBoxIcon.Information : MessageBoxIcon.Error);
        if (!r.Success)
            return;
        // Zeroing the amount runs a recalculation through ValueChanged; the reload then fetches
        // the bills' new pending amounts.
        _numAmount.Value = 0m;
        _txtNotes.Clear();
        await ReloadOpenBillsAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Reads a field as text and parses it with the invariant culture, allowing a sign, a decimal
    /// point and thousands separators; missing or unparsable values give 0.
    /// </summary>
    private static decimal Dec(JsonElement el, string name) =>
        decimal.TryParse(ConstructionLookupsHelper.ReadString(el, name), NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : 0m;
}
