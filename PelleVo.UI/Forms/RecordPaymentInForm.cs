/*
 * A Windows Forms dialog for recording a payment received from a dealer party and spreading it
 * across that party's unpaid invoices. On first show it loads settings, payment modes, dealers and
 * a preview payment number from the API. Choosing a party fetches its credit balance and
 * outstanding invoices into a bound grid. Any change to the amount, the discount or the row ticks
 * re-runs an oldest-first allocation preview. Save posts the payment, optionally limited to the
 * ticked invoice ids, then resets the inputs and reloads the bills and the next number.
 */
namespace PelleVo.UI.Forms;

using System.ComponentModel;
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

/// <summary>
/// The controls are built once in the constructor and reused, so every reload clears and refills
/// them in place rather than recreating them.
/// </summary>
public sealed class RecordPaymentInForm : Form {
    private readonly DorreViaApiClient _api;
    /// <summary>
    /// Optional callback run only after a successful save, before the form resets its inputs and
    /// reloads.
    /// </summary>
    private readonly Action? _afterSave;
    private readonly ComboBox _cmbParty;
    private readonly Label _lblOutstandingVal;
    private readonly NumericUpDown _numReceived;
    private readonly NumericUpDown _numDiscount;
    private readonly PasteableDateField _dtp;
    private readonly ComboBox _cmbPay;
    private readonly Label _lblPaymentNumber;
    private readonly TextBox _txtNotes;
    private readonly DataGridView _grid;
    private readonly Label _lblEmptyBills;
    /// <summary>
    /// Backing list for the grid. Its rows raise no change notifications, so code that edits row
    /// properties must call `_grid.Refresh()` for the grid to show the new values.
    /// </summary>
    private readonly BindingList<OutstandingBillRow> _billRows = new();
    /// <summary>
    /// While true, the grid's CellValueChanged handler returns early, so bulk tick changes and
    /// repaints do not re-enter RecalculateAllocations.
    /// </summary>
    private bool _suppressGridEvents;

    /// <summary>
    /// The label and input column widths add up to 456 pixels, which fits inside the 472-pixel half
    /// panels set in the header's Resize handler.
    /// </summary>
    private const int LabelColumnWidth = 208;
    private const int InputColumnWidth = 248;
    private const int FieldRowHeight = 36;
    private const int HeaderPanelHeight = 200;
    /// <summary>
    /// Used both as the checkbox column's Name and as its DataPropertyName, so it must match the
    /// `OutstandingBillRow.Select` property name exactly.
    /// </summary>
    private const string ColSelect = "Select";

    /// <summary>
    /// Holds the active dealers with a positive id from the last load; the combo box shows the same
    /// items sorted by their display text.
    /// </summary>
    private List<PartyItem> _partyAll = [];
    private readonly List<string> _payModes = [];
    /// <summary>
    /// Default order of the parts in each party's display text. ApplyPartySettings may replace it,
    /// and it must be final before LoadPartiesAsync runs, because each PartyItem builds its text
    /// only once.
    /// </summary>
    private string[] _partyDisplayOrder = ["Code", "Name", "Mobile"];

    /// <summary>
    /// One outstanding invoice in the settle grid. PendingAmount stays as the server sent it, while
    /// AllocatedAmount and PendingAfter are rewritten by every RecalculateAllocations pass.
    /// </summary>
    public sealed class OutstandingBillRow {
        public int InvoiceId { get; set; }
        public string InvoiceNumber { get; set; } = "";
        public DateTime BillDate { get; set; }
        public DateTime DueDate { get; set; }
        public decimal InvoiceAmount { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal PendingAmount { get; set; }
        public bool Select { get; set; }
        public decimal AllocatedAmount { get; set; }
        public decimal PendingAfter { get; set; }
    }

    /// <summary>
    /// Builds all the controls, lays them out, applies the theme and wires the events. Loading data
    /// waits for the Shown event, so the API is not called while the form is being constructed.
    /// </summary>
    public RecordPaymentInForm(DorreViaApiClient api, Action? afterSave = null) {
        _api = api;
        _afterSave = afterSave;
        // DropDownList lets the user pick only from the loaded dealers, and autocomplete over
        // ListItems matches typing against each PartyItem's ToString text.
        _cmbParty = new ComboBox {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Dock = DockStyle.Fill,
            AutoCompleteSource = AutoCompleteSource.ListItems,
            AutoCompleteMode = AutoCompleteMode.SuggestAppend
        };

        _lblOutstandingVal = MkValueLabel("—");
        _numReceived = new NumericUpDown {
            DecimalPlaces = 2,
            Minimum = 0,
            Maximum = 999999999,
            ThousandsSeparator = true,
            Increment = 100,
            Dock = DockStyle.Fill
        };
        _numDiscount = new NumericUpDown {
            DecimalPlaces = 2,
            Minimum = 0,
            Maximum = 999999999,
            ThousandsSeparator = true,
            Increment = 50,
            Dock = DockStyle.Fill
        };
        _dtp = DatePickerHelper.CreateDatePicker();
        _cmbPay = new ComboBox {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Dock = DockStyle.Fill
        };
        _lblPaymentNumber = MkValueLabel("—");
        _txtNotes = new TextBox {
            Multiline = true,
            Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.FixedSingle,
            ScrollBars = ScrollBars.Vertical
        };

        _grid = new DataGridView {
            Dock = DockStyle.Fill,
            ReadOnly = false,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            EditMode = DataGridViewEditMode.EditOnEnter,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
            EnableHeadersVisualStyles = false,
            BackgroundColor = SystemColors.Window,
            BorderStyle = BorderStyle.None
        };

        // Overlays the grid when there are no rows. UpdateEmptyBillsMessage toggles it against the
        // grid and rewrites its text.
        _lblEmptyBills = new Label {
            Text = "Select a party to load outstanding invoices.",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = SystemColors.GrayText,
            Font = new Font("Segoe UI", 10F)
        };

        Text = "Record Payment In";
        MinimumSize = new Size(980, 700);
        Width = 1080;
        Height = 760;

        PrepareInput(_cmbParty);
        PrepareInput(_dtp);
        PrepareInput(_cmbPay);

        // Built after PrepareInput has set the sizes of the party, date and mode controls;
        // AddFieldRow applies the same settings again, which changes nothing.
        var headerPanel = BuildHeaderPanel();

        var lblSettle = new Label {
            Text = "Settle invoices with this payment",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI", 10F, FontStyle.Bold),
            Padding = new Padding(12, 4, 0, 0),
            Height = 30
        };

        ConfigureSettleGrid();

        // RightToLeft flow places the first control added at the far right, so the buttons read
        // Refresh bills, Close, Save from left to right.
        var btnRow = new FlowLayoutPanel {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Padding = new Padding(12, 8, 12, 8)
        };
        var btnClose = new Button { Text = "Close", AutoSize = true, MinimumSize = new Size(88, 34) };
        var btnRefresh = new Button { Text = "Refresh bills", AutoSize = true, MinimumSize = new Size(100, 34) };
        var btnSave = new Button { Text = "Save", AutoSize = true, Tag = "Primary", MinimumSize = new Size(88, 34) };
        btnRow.Controls.Add(btnSave);
        btnRow.Controls.Add(btnClose);
        btnRow.Controls.Add(btnRefresh);

        var gridFrame = new Panel {
            Dock = DockStyle.Fill,
            Padding = new Padding(12, 4, 12, 8),
            Tag = "GridFrame",
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = SystemColors.Window
        };
        gridFrame.Controls.Add(_grid);
        gridFrame.Controls.Add(_lblEmptyBills);
        // Both controls share the frame, and this keeps the message on top whenever both happen to
        // be visible.
        _lblEmptyBills.BringToFront();

        // The rows are the 200-pixel header, the 30-pixel caption, the grid taking all remaining
        // height, and the 52-pixel button strip.
        var main = new TableLayoutPanel {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4,
            Padding = Padding.Empty
        };
        main.RowStyles.Add(new RowStyle(SizeType.Absolute, HeaderPanelHeight));
        main.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        main.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        main.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));

        main.Controls.Add(headerPanel, 0, 0);
        main.Controls.Add(lblSettle, 0, 1);
        main.Controls.Add(gridFrame, 0, 2);
        main.Controls.Add(btnRow, 0, 3);
        Controls.Add(main);

        // Runs after every control is in the tree, so the theme reaches them all, including the
        // "Primary" and "GridFrame" tagged controls.
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);

        btnClose.Click += (_, _) => Close();
        btnSave.Click += async (_, _) => await SaveAsync().ConfigureAwait(true);
        btnRefresh.Click += async (_, _) => await ReloadOutstandingAsync().ConfigureAwait(true);
        // Each date change asks the server for the payment number that would apply on the new
        // date.
        _dtp.ValueChanged += async (_, _) => await PreviewNumberAsync().ConfigureAwait(true);
        // Failures while loading bills on a party change are shown as a warning instead of
        // escaping the async void handler.
        _cmbParty.SelectedIndexChanged += async (_, _) => {
            try {
                await ReloadOutstandingAsync().ConfigureAwait(true);
            } catch (Exception ex) {
                MessageBox.Show(this, "Could not load outstanding bills: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        };
        _numReceived.ValueChanged += (_, _) => RecalculateAllocations();
        _numDiscount.ValueChanged += (_, _) => RecalculateAllocations();
        // Bootstrap must finish first because it fills the party list. Bills are loaded here only
        // when a party is already selected; otherwise SelectedIndexChanged loads them later.
        Shown += async (_, _) => {
            await BootstrapAsync().ConfigureAwait(true);
            if (_cmbParty.SelectedItem is PartyItem) {
                await ReloadOutstandingAsync().ConfigureAwait(true);
            }
        };
    }

    /// <summary>
    /// Splits the eight fields into two fixed-width, four-row tables docked to the left and right
    /// edges of the header.
    /// </summary>
    private Panel BuildHeaderPanel() {
        var header = new Panel {
            Dock = DockStyle.Fill,
            Padding = new Padding(12, 12, 12, 4),
            Height = HeaderPanelHeight
        };

        var left = new TableLayoutPanel {
            Dock = DockStyle.Left,
            Width = (header.Width > 0 ? header.Width : 1000) / 2 - 20,
            ColumnCount = 2,
            RowCount = 4,
            AutoSize = false,
            Padding = new Padding(0, 0, 12, 0)
        };
        left.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, LabelColumnWidth));
        left.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, InputColumnWidth));

        var right = new TableLayoutPanel {
            Dock = DockStyle.Right,
            Width = (header.Width > 0 ? header.Width : 1000) / 2 - 20,
            ColumnCount = 2,
            RowCount = 4,
            AutoSize = false
        };
        right.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, LabelColumnWidth));
        right.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, InputColumnWidth));

        int lr = 0;
        AddFieldRow(left, lr++, "Party", _cmbParty, FieldRowHeight);
        AddFieldRow(left, lr++, "Current outstanding", _lblOutstandingVal, FieldRowHeight);
        AddFieldRow(left, lr++, "Amount received", _numReceived, FieldRowHeight);
        AddFieldRow(left, lr++, "Payment In discount", _numDiscount, FieldRowHeight);

        int rr = 0;
        AddFieldRow(right, rr++, "Payment date", _dtp, FieldRowHeight);
        AddFieldRow(right, rr++, "Payment number", _lblPaymentNumber, FieldRowHeight);
        AddFieldRow(right, rr++, "Payment mode", _cmbPay, FieldRowHeight);
        // Notes is the only taller row, at 72 pixels, so its multiline box has room for a few
        // lines.
        AddFieldRow(right, rr++, "Notes", _txtNotes, 72);

        header.Controls.Add(left);
        header.Controls.Add(right);

        header.Resize += (_, _) => {
            const int half = 472;
            left.Width = half;
            right.Width = half;
        };

        return header;
    }

    /// <summary>
    /// Binds the grid to `_billRows` and replaces its columns with explicit ones, so only the
    /// checkbox is editable and the money columns show two decimals aligned to the right.
    /// </summary>
    private void ConfigureSettleGrid() {
        _grid.DataSource = _billRows;
        _grid.Columns.Clear();

        var colSel = new DataGridViewCheckBoxColumn {
            Name = ColSelect,
            DataPropertyName = ColSelect,
            HeaderText = "✓",
            Width = 36,
            FillWeight = 20F,
            ThreeState = false
        };
        _grid.Columns.Add(colSel);

        _grid.Columns.Add(new DataGridViewTextBoxColumn {
            Name = "BillDate",
            DataPropertyName = "BillDate",
            HeaderText = "Date",
            ReadOnly = true,
            FillWeight = 70F,
            DefaultCellStyle = new DataGridViewCellStyle { Format = "dd-MMM-yyyy" }
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn {
            Name = "DueDate",
            DataPropertyName = "DueDate",
            HeaderText = "Due date",
            ReadOnly = true,
            FillWeight = 70F,
            DefaultCellStyle = new DataGridViewCellStyle { Format = "dd-MMM-yyyy" }
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn {
            Name = "InvoiceNumber",
            DataPropertyName = "InvoiceNumber",
            HeaderText = "Invoice number",
            ReadOnly = true,
            FillWeight = 90F
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn {
            Name = "InvoiceAmount",
            DataPropertyName = "InvoiceAmount",
            HeaderText = "Invoice amount",
            ReadOnly = true,
            FillWeight = 80F,
            DefaultCellStyle = new DataGridViewCellStyle { Format = "N2", Alignment = DataGridViewContentAlignment.MiddleRight }
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn {
            Name = "DiscountAmount",
            DataPropertyName = "DiscountAmount",
            HeaderText = "Discount",
            ReadOnly = true,
            FillWeight = 60F,
            DefaultCellStyle = new DataGridViewCellStyle { Format = "N2", Alignment = DataGridViewContentAlignment.MiddleRight }
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn {
            Name = "AllocatedAmount",
            DataPropertyName = "AllocatedAmount",
            HeaderText = "Amount received",
            ReadOnly = true,
            FillWeight = 80F,
            DefaultCellStyle = new DataGridViewCellStyle { Format = "N2", Alignment = DataGridViewContentAlignment.MiddleRight }
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn {
            Name = "PendingAfter",
            DataPropertyName = "PendingAfter",
            HeaderText = "Pending",
            ReadOnly = true,
            FillWeight = 70F,
            DefaultCellStyle = new DataGridViewCellStyle { Format = "N2", Alignment = DataGridViewContentAlignment.MiddleRight }
        });

        // Re-runs the allocation only for changes in the tick column, and not during a bulk
        // toggle, which calls RecalculateAllocations once itself.
        _grid.CellValueChanged += (_, e) => {
            if (_suppressGridEvents || e.ColumnIndex < 0) {
                return;
            }

            if (_grid.Columns[e.ColumnIndex].Name == ColSelect) {
                RecalculateAllocations();
            }
        };

        // A checkbox edit normally commits only when the cell loses focus. Committing while the
        // cell is dirty makes CellValueChanged fire on the click, so the allocation updates at
        // once.
        _grid.CurrentCellDirtyStateChanged += (_, _) => {
            if (_grid.IsCurrentCellDirty && _grid.CurrentCell is DataGridViewCheckBoxCell) {
                _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
        };

        _grid.ColumnHeaderMouseClick += Grid_ColumnHeaderMouseClick;
        _grid.CellFormatting += Grid_CellFormatting;
    }

    /// <summary>
    /// Shows the grid when at least one invoice loaded; otherwise hides it and explains why. For
    /// example, a creditBalance of 0.0004 counts as zero and gives the plain message, while 250
    /// gives the balance-but-no-invoices message.
    /// </summary>
    private void UpdateEmptyBillsMessage(int count, decimal creditBalance) {
        if (count > 0) {
            _lblEmptyBills.Visible = false;
            _grid.Visible = true;
            return;
        }

        _grid.Visible = false;
        _lblEmptyBills.Visible = true;
        _lblEmptyBills.Text = creditBalance > 0.0005M
            ? "Outstanding balance is ₹ " + creditBalance.ToString("N2", System.Globalization.CultureInfo.CurrentCulture)
              + ", but no unpaid invoices were found for this party.\n"
              + "Check that dealer credit bills exist with a pending balance."
            : "No outstanding invoices for this party.";
    }

    /// <summary>
    /// A click on the tick column's header toggles every row. If any row is unticked, all become
    /// ticked; if all are already ticked, all are cleared. With no rows the target is false.
    /// </summary>
    private void Grid_ColumnHeaderMouseClick(object? sender, DataGridViewCellMouseEventArgs e) {
        if (e.ColumnIndex < 0 || _grid.Columns[e.ColumnIndex].Name != ColSelect) {
            return;
        }

        // Rows are set directly rather than through the grid, so the suppression flag stops
        // per-cell handling and the allocation runs once after the loop.
        var targetSelect = _billRows.Count > 0 && _billRows.Any(r => !r.Select);
        _suppressGridEvents = true;
        try {
            foreach (var row in _billRows) {
                row.Select = targetSelect;
            }

            _grid.Refresh();
        } finally {
            _suppressGridEvents = false;
        }

        RecalculateAllocations();
    }

    /// <summary>
    /// Highlights invoices that would still be owed after this payment, in bold dark red in the
    /// Pending column.
    /// </summary>
    private void Grid_CellFormatting(object? sender, DataGridViewCellFormattingEventArgs e) {
        if (e.RowIndex < 0 || e.ColumnIndex < 0) {
            return;
        }

        if (_grid.Rows[e.RowIndex].DataBoundItem is not OutstandingBillRow row) {
            return;
        }

        var col = _grid.Columns[e.ColumnIndex].Name;
        if (e.CellStyle == null) {
            return;
        }

        if (col == "PendingAfter" && row.PendingAfter > 0.0005M) {
            e.CellStyle.ForeColor = Color.DarkRed;
            e.CellStyle.Font = new Font(_grid.Font, FontStyle.Bold);
            return;
        }

        // For a partly settled invoice, the invoice amount is formatted by hand with the current
        // culture's N2 pattern and marked as applied, so the grid skips its own formatting for
        // that cell.
        if (col == "InvoiceAmount" && row.AllocatedAmount > 0 && row.PendingAfter > 0.0005M) {
            e.Value = row.InvoiceAmount.ToString("N2", System.Globalization.CultureInfo.CurrentCulture);
            e.FormattingApplied = true;
        }
    }

    /// <summary>
    /// The order matters. Settings come first because they fix the party display order used when
    /// dealers are loaded. Then modes, parties and the number preview are fetched one after
    /// another.
    /// </summary>
    private async Task BootstrapAsync() {
        ApplyPartySettings();
        await LoadPaymentModesAsync().ConfigureAwait(true);
        await LoadPartiesAsync().ConfigureAwait(true);
        await PreviewNumberAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Reads a comma-separated display order from the session bootstrap settings. For example,
    /// "code, mobilenumber" becomes Code and Mobile, and then Name is put first, giving Name, Code,
    /// Mobile. Missing or empty settings keep the default.
    /// </summary>
    private void ApplyPartySettings() {
        if (SessionContext.Bootstrap?.Settings == null || SessionContext.Bootstrap.Settings.Count <= 0) {
            return;
        }

        if (!SessionContext.Bootstrap.Settings.TryGetValue("DealerPartyDisplayOrder", out var raw) || raw == null) {
            return;
        }

        // Each token becomes "Mobile" if it is a mobile-number spelling; otherwise its first
        // letter is upper-cased and the rest kept, so "name" becomes "Name" and "x" becomes "X".
        var tokens = raw
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(t => t.Equals("mobilenumber", StringComparison.OrdinalIgnoreCase)
                || t.Equals("mobile number", StringComparison.OrdinalIgnoreCase)
                ? "Mobile"
                : t.Length <= 1
                    ? t.ToUpperInvariant()
                    : char.ToUpperInvariant(t[0]) + t[1..])
            .ToList();
        if (!tokens.Any(x => string.Equals(x, "Name", StringComparison.OrdinalIgnoreCase))) {
            tokens.Insert(0, "Name");
        }

        // Duplicates that differ only in case are dropped, and the first one is kept.
        _partyDisplayOrder = tokens.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Fills the mode combo from one page of up to 500 payment modes. Only entries with IsActive
    /// explicitly false are skipped; a missing flag counts as active, and blank names are ignored.
    /// </summary>
    private async Task LoadPaymentModesAsync() {
        _payModes.Clear();
        _cmbPay.Items.Clear();
        _api.SetBearerToken(SessionContext.BearerToken);
        var resp = await _api.GetAsync(
            "/masters/payment-modes",
            default,
            new Dictionary<string, string> { ["pageSize"] = "500", ["page"] = "1" }).ConfigureAwait(true);

        if (resp.Success) {
            if (resp.Data?.TryGetProperty("items", out var items) == true && items.ValueKind == JsonValueKind.Array) {
                foreach (var it in items.EnumerateArray()) {
                    if (it.TryGetProperty("IsActive", out var ia) && ia.ValueKind == JsonValueKind.False) {
                        continue;
                    }

                    var name = it.TryGetProperty("Name", out var n) ? (n.GetString() ?? "").Trim() : "";
                    if (name.Length > 0) {
                        _payModes.Add(name);
                    }
                }
            }
        }

        // If the request fails or yields no usable names, a built-in list of four modes is used,
        // so the combo is never empty.
        if (_payModes.Count == 0) {
            _payModes.AddRange(new[] { "Cash", "UPI", "Netbanking", "Card" });
        }

        foreach (var m in _payModes.OrderBy(x => x, StringComparer.OrdinalIgnoreCase)) {
            _cmbPay.Items.Add(m);
        }

        // The first mode in case-insensitive alphabetical order becomes the default selection.
        _cmbPay.SelectedIndex = _cmbPay.Items.Count > 0 ? 0 : -1;
    }

    /// <summary>
    /// Loads dealers page by page, 500 at a time, keeping only those that are active and have a
    /// positive id.
    /// </summary>
    private async Task LoadPartiesAsync() {
        _api.SetBearerToken(SessionContext.BearerToken);
        _partyAll.Clear();
        _cmbParty.Items.Clear();
        for (var page = 1; ; page++) {
            var resp = await _api.GetAsync(
                "/masters/dealers",
                default,
                new Dictionary<string, string> { ["pageSize"] = "500", ["page"] = page.ToString() }).ConfigureAwait(true);
            // Stops on a failed request or a response without an items array. Pages loaded before
            // that are kept.
            if (!resp.Success || resp.Data?.TryGetProperty("items", out var items) != true || items.ValueKind != JsonValueKind.Array) {
                break;
            }

            foreach (var it in items.EnumerateArray()) {
                var active = true;
                if (it.TryGetProperty("IsActive", out var ia)) {
                    // The dealer flag is stricter than the payment-mode one. A present IsActive
                    // counts only if it is JSON true or a nonzero number, so false, 0, null or a
                    // string exclude the dealer; a missing flag keeps it.
                    active = ia.ValueKind == JsonValueKind.True || (ia.ValueKind == JsonValueKind.Number && ia.GetInt32() != 0);
                }

                if (!active) {
                    continue;
                }

                var id = it.TryGetProperty("DealerId", out var iid) ? iid.GetInt32() : 0;
                var code = it.TryGetProperty("DealerCode", out var cd) ? cd.GetString() ?? "" : "";
                var name = it.TryGetProperty("DealerName", out var nm) ? nm.GetString() ?? "" : "";
                var mobile = it.TryGetProperty("Mobile", out var mob) ? mob.GetString() ?? "" : "";
                var p = new PartyItem(id, code, name, mobile, _partyDisplayOrder);
                if (p.Id > 0) {
                    _partyAll.Add(p);
                }
            }

            // A short page marks the end. For example, 1,000 dealers take three requests, and the
            // third returns 0 items.
            if (items.GetArrayLength() < 500) {
                break;
            }
        }

        foreach (var p in _partyAll.OrderBy(x => x.ToString(), StringComparer.OrdinalIgnoreCase)) {
            _cmbParty.Items.Add(p);
        }

        // The dropdown is made at least 420 pixels wide so long combined display texts are
        // readable, even though the closed box is narrow.
        _cmbParty.DropDownWidth = Math.Max(420, _cmbParty.Width + 120);
    }

    /// <summary>
    /// Shows the server's preview payment number for the chosen date, or a dash when it is blank.
    /// Any failure or exception is swallowed and leaves the label as it was.
    /// </summary>
    private async Task PreviewNumberAsync() {
        try {
            _api.SetBearerToken(SessionContext.BearerToken);
            var q = new Dictionary<string, string> {
                ["paymentDate"] = DatePickerHelper.ToApiDate(_dtp)
            };
            var resp = await _api.GetAsync("/sales/payment-ins/preview-number", default, q).ConfigureAwait(true);
            if (!resp.Success || resp.Data is not { } el) {
                return;
            }

            var num = el.TryGetProperty("paymentNumber", out var k) ? k.GetString() ?? "" : "";
            _lblPaymentNumber.Text = string.IsNullOrWhiteSpace(num) ? "—" : num;
        } catch {
        }
    }

    /// <summary>
    /// Clears the grid and the outstanding label first, so a failed or empty load never leaves
    /// another party's bills on screen, and returns early when no valid party is selected.
    /// </summary>
    private async Task ReloadOutstandingAsync() {
        _billRows.Clear();
        _lblOutstandingVal.Text = "—";
        UpdateEmptyBillsMessage(0, 0M);

        if (_cmbParty.SelectedItem is not PartyItem p || p.Id <= 0) {
            return;
        }

        _api.SetBearerToken(SessionContext.BearerToken);
        var q = new Dictionary<string, string> { ["dealerId"] = p.Id.ToString() };
        var resp = await _api.GetAsync("/sales/payment-ins/dealer-outstanding", default, q).ConfigureAwait(true);
        if (!resp.Success || resp.Data is not { } el) {
            // The API message is shown as a warning, and the form stays in its cleared state.
            MessageBox.Show(this, resp.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var credit = ReadDecimal(el, "creditBalance");
        _lblOutstandingVal.Text = "₹ " + credit.ToString("N2", System.Globalization.CultureInfo.CurrentCulture);
        var invoices = 0;
        if (el.TryGetProperty("invoices", out var bills) && bills.ValueKind == JsonValueKind.Array) {
            foreach (var b in bills.EnumerateArray()) {
                // Invoices without a positive InvoiceId are skipped and do not count toward the
                // empty-message check.
                var invId = b.TryGetProperty("InvoiceId", out var iid) ? iid.GetInt32() : 0;
                if (invId <= 0) {
                    continue;
                }

                var billDate = ReadDate(b, "InvoiceDate");
                var dueDate = ReadDate(b, "DueDate");
                // ReadDate returns default for missing or unparsable dates; a missing due date
                // then falls back to the bill date.
                if (dueDate == default) {
                    dueDate = billDate;
                }

                _billRows.Add(new OutstandingBillRow {
                    InvoiceId = invId,
                    InvoiceNumber = b.TryGetProperty("InvoiceNumber", out var invN) ? invN.GetString() ?? "" : "",
                    BillDate = billDate,
                    DueDate = dueDate,
                    InvoiceAmount = ReadDecimal(b, "GrandTotal"),
                    DiscountAmount = ReadDecimal(b, "DiscountTotal"),
                    PendingAmount = ReadDecimal(b, "PendingAmount"),
                    PendingAfter = ReadDecimal(b, "PendingAmount")
                });
                invoices++;
            }
        }

        UpdateEmptyBillsMessage(invoices, credit);
        RecalculateAllocations();
        _grid.Refresh();
    }

    /// <summary>
    /// Spreads the received amount minus the discount over the invoices, oldest bill date first
    /// with ties broken by invoice id, limited to the ticked rows when any are ticked. For example,
    /// a net of 900 over pendings of 500 and 600 allocates 500 and then 400, leaving 200 pending on
    /// the second invoice.
    /// </summary>
    private void RecalculateAllocations() {
        if (_billRows.Count == 0) {
            return;
        }

        var net = _numReceived.Value - _numDiscount.Value;
        // A discount larger than the amount received does not produce a negative allocation; the
        // net is clamped to zero, so nothing is allocated.
        if (net < 0M) {
            net = 0M;
        }

        // Every row is reset first, so rows that were unticked or are no longer reached by the
        // payment lose any earlier allocation.
        foreach (var row in _billRows) {
            row.AllocatedAmount = 0M;
            row.PendingAfter = row.PendingAmount;
        }

        var ordered = _billRows.OrderBy(r => r.BillDate).ThenBy(r => r.InvoiceId).ToList();
        var selected = _billRows.Any(r => r.Select)
            ? ordered.Where(r => r.Select).ToList()
            : ordered;

        var remain = net;
        foreach (var row in selected) {
            if (remain <= 0M) {
                break;
            }

            var alloc = Math.Min(remain, row.PendingAmount);
            if (alloc <= 0M) {
                continue;
            }

            row.AllocatedAmount = alloc;
            row.PendingAfter = Math.Max(0M, row.PendingAmount - alloc);
            // Any amount left after the last invoice is not allocated to any row; only the
            // server's handling of the post decides what happens to it.
            remain -= alloc;
        }

        _suppressGridEvents = true;
        try {
            _grid.Refresh();
        } finally {
            _suppressGridEvents = false;
        }
    }

    /// <summary>
    /// Checks the inputs, posts the payment, and on success resets the form for the next entry. The
    /// allocation preview is only for display; the body sends totals and the ticked invoice ids,
    /// not the per-row amounts.
    /// </summary>
    private async Task SaveAsync() {
        if (_cmbParty.SelectedItem is not PartyItem p || p.Id <= 0) {
            MessageBox.Show(this, "Select a party.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var received = _numReceived.Value;
        var discount = _numDiscount.Value;
        // The received amount must be positive, and the amount after the discount must also be
        // positive; for example, 500 received with a 500 discount is rejected.
        if (received <= 0M) {
            MessageBox.Show(this, "Enter amount received.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        RecalculateAllocations();
        var net = received - discount;
        if (net <= 0M) {
            MessageBox.Show(this, "Applied amount after discount must be positive.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var selectedIds = _billRows
            .Where(r => r.Select)
            .Select(r => r.InvoiceId)
            .Distinct()
            .ToList();

        // Falls back to "Cash" if no mode is selected, which can happen only if the combo has no
        // selection.
        var modeName = _cmbPay.SelectedItem?.ToString() ?? "Cash";
        _api.SetBearerToken(SessionContext.BearerToken);
        object body;
        // With nothing ticked, the body leaves out invoiceIds entirely rather than sending an
        // empty list.
        if (selectedIds.Count <= 0) {
            body = new {
                partyId = p.Id,
                paymentDate = DatePickerHelper.ToApiDate(_dtp),
                paymentMode = modeName,
                amountReceived = (double)received,
                discount = (double)discount,
                notes = _txtNotes.Text.Trim()
            };
        } else {
            body = new {
                partyId = p.Id,
                paymentDate = DatePickerHelper.ToApiDate(_dtp),
                paymentMode = modeName,
                amountReceived = (double)received,
                discount = (double)discount,
                notes = _txtNotes.Text.Trim(),
                invoiceIds = selectedIds
            };
        }

        var resp = await _api.PostJsonAsync("/sales/payment-ins", body, default).ConfigureAwait(true);
        // Both outcomes show the server message; only the title and icon change, with "Error" as
        // the title on failure.
        MessageBox.Show(this, resp.Message, resp.Success ? Text : "Error",
            MessageBoxButtons.OK, resp.Success ? MessageBoxIcon.Information : MessageBoxIcon.Error);
        if (!resp.Success) {
            return;
        }

        _afterSave?.Invoke();
        // Resetting these values fires ValueChanged, which re-runs the allocation before the
        // reload replaces the rows.
        _numReceived.Value = 0M;
        _numDiscount.Value = 0M;
        _txtNotes.Clear();
        await ReloadOutstandingAsync().ConfigureAwait(true);
        await PreviewNumberAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Reads a money value leniently and returns 0 when the element is not an object or the
    /// property is missing. It tries an exact JSON number, then a numeric string parsed with the
    /// invariant culture, then a number read through double, then the element's text.
    /// </summary>
    private static decimal ReadDecimal(JsonElement el, string prop) {
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(prop, out var x)) {
            return 0M;
        }

        if (x.ValueKind == JsonValueKind.Number && x.TryGetDecimal(out var d)) {
            return d;
        }

        if (x.ValueKind == JsonValueKind.String &&
            decimal.TryParse(x.GetString(), System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out d)) {
            return d;
        }

        if (x.ValueKind == JsonValueKind.Number) {
            return Convert.ToDecimal(x.GetDouble(), System.Globalization.CultureInfo.InvariantCulture);
        }

        if (decimal.TryParse(x.ToString(), System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out d)) {
            return d;
        }

        return 0M;
    }

    /// <summary>
    /// Reads a date from a string, or from the raw JSON text for other kinds. It tries the
    /// invariant culture first, then the current culture, and returns only the date part. A
    /// missing, blank or unparsable value yields default, which callers treat as "no date".
    /// </summary>
    private static DateTime ReadDate(JsonElement el, string prop) {
        if (!el.TryGetProperty(prop, out var x)) {
            return default;
        }

        var s = x.ValueKind == JsonValueKind.String ? x.GetString() : x.GetRawText();
        if (string.IsNullOrWhiteSpace(s)) {
            return default;
        }

        if (DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dt)) {
            return dt.Date;
        }

        return DateTime.TryParse(s, System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out dt)
            ? dt.Date
            : default;
    }

    /// <summary>
    /// Zeroes the margin, sets a minimum height of 26 and caps the width at the input column. A
    /// maximum height of 0 means no height limit, so the 72-pixel notes box can grow.
    /// </summary>
    private static void PrepareInput(Control c) {
        c.Margin = Padding.Empty;
        c.MinimumSize = new Size(0, 26);
        c.MaximumSize = new Size(InputColumnWidth, 0);
        if (c is NumericUpDown) {
            c.Height = 26;
        } else if (c is ComboBox or DateTimePicker or PasteableDateField) {
            c.Height = 26;
        }
    }

    /// <summary>
    /// Field captions get 8 pixels of right padding, where value labels get 4; otherwise the two
    /// factories match.
    /// </summary>
    private static Label MkFieldLabel(string text) => new() {
        Text = text,
        AutoSize = false,
        Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleLeft,
        Padding = new Padding(0, 0, 8, 0),
        UseCompatibleTextRendering = true
    };

    private static Label MkValueLabel(string text) => new() {
        Text = text,
        AutoSize = false,
        Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleLeft,
        Padding = new Padding(0, 0, 4, 0),
        UseCompatibleTextRendering = true
    };

    /// <summary>
    /// Each call adds one more absolute row style, so callers pass row indexes in order from 0 to
    /// keep the styles aligned with the rows.
    /// </summary>
    private static void AddFieldRow(TableLayoutPanel grid, int row, string label, Control value, int rowHeight = FieldRowHeight) {
        PrepareInput(value);
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, rowHeight));
        grid.Controls.Add(MkFieldLabel(label), 0, row);
        grid.Controls.Add(value, 1, row);
    }

    /// <summary>
    /// A dealer entry for the party combo, whose ToString gives the display text built once from
    /// the given order.
    /// </summary>
    private sealed class PartyItem {
        public PartyItem(int id, string? code, string? name, string? mobile, IReadOnlyList<string> displayOrder) {
            Id = id;
            Code = code?.Trim() ?? "";
            Name = name?.Trim() ?? "";
            Mobile = mobile?.Trim() ?? "";
            DisplayText = BuildDisplay(displayOrder, Code, Name, Mobile);
        }

        public int Id { get; }
        public string Code { get; }
        public string Name { get; }
        public string Mobile { get; }

        public override string ToString() => DisplayText;

        private string DisplayText { get; }

        /// <summary>
        /// Joins the non-empty parts in the configured order with " - ". For example, the order
        /// Name, Code, Mobile with name "Alpha", code "D01" and no mobile gives "Alpha - D01".
        /// Unknown tokens add nothing.
        /// </summary>
        private static string BuildDisplay(IReadOnlyList<string> order, string code, string name, string mobile) {
            var parts = new List<string>();
            foreach (var t in order) {
                if (t.Equals("Name", StringComparison.OrdinalIgnoreCase) && name.Length > 0) {
                    parts.Add(name);
                    continue;
                }

                if (t.Equals("Code", StringComparison.OrdinalIgnoreCase) && code.Length > 0) {
                    parts.Add(code);
                    continue;
                }

                if (t.Equals("Mobile", StringComparison.OrdinalIgnoreCase) && mobile.Length > 0) {
                    parts.Add(mobile);
                }
            }

            // If the order yields nothing, for instance because it lists only unknown tokens, the
            // text falls back to code, name and mobile in that order.
            if (parts.Count == 0) {
                if (code.Length > 0) {
                    parts.Add(code);
                }

                if (name.Length > 0) {
                    parts.Add(name);
                }

                if (mobile.Length > 0) {
                    parts.Add(mobile);
                }
            }

            return string.Join(" - ", parts);
        }
    }
}
