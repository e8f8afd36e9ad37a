/*
 * Builds a credit note against one existing sales invoice. The typed bill number is resolved to an
 * invoice id, the invoice and its lines are fetched from the API, and the lines go into a
 * DataTable that the grid is bound to. The user ticks lines and enters either return quantities or
 * a lower corrected rate; SaveAsync posts the ticked lines and lists them in a summary. The type
 * combo decides which editable columns the grid shows, and switching it rebuilds the columns over
 * the same table without reloading. _invoiceId is the shared gate: it is set after a successful
 * fetch, zeroed whenever the bill number text changes, and Save refuses to run while it is zero.
 */
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

public sealed class CreditNoteForm : Form
{
    /// <summary>
    /// These names serve as DataTable column names and as grid column names. ColInvoiceLineId and
    /// ColDescription are also the JSON property names read from each invoice line, so renaming
    /// them changes what is read from the API response.
    /// </summary>
    private const string ColInclude = "Include";
    private const string ColInvoiceLineId = "InvoiceLineId";
    private const string ColDescription = "Description";
    private const string ColBillQty = "BillQty";
    private const string ColBillRate = "BillRate";
    private const string ColReturnQty = "ReturnQty";
    private const string ColCorrectedRate = "CorrectedRate";
    private const string ColCreditQty = "CreditQty";
    private const string ColCreditAmount = "CreditAmount";

    private readonly DorreViaApiClient _api;
    private readonly PasteableDateField _date;
    private readonly ComboBox _cmbType;
    private readonly TextBox _txtBillNo;
    private readonly TextBox _txtReason;
    private readonly DataGridView _lines;
    private readonly Label _lblParty;
    private readonly Label _lblHint;
    /// <summary>
    /// Id of the loaded invoice, or 0 when none is loaded or the bill number was edited after
    /// loading.
    /// </summary>
    private int _invoiceId;
    /// <summary>
    /// Set while a new table is bound and laid out, so that Lines_CellValueChanged does not treat
    /// that work as user edits.
    /// </summary>
    private bool _suppressGridEvents;
    /// <summary>
    /// Written by PreloadBill and read once by the Shown handler, which clears both fields after
    /// its load attempt.
    /// </summary>
    private int _pendingPreloadInvoiceId;
    private string? _pendingPreloadBillNo;

    public CreditNoteForm(DorreViaApiClient api)
    {
        _api = api;
        Text = "Credit Note";
        MinimumSize = new Size(920, 560);
        Width = 980;
        Height = 620;

        _date = DatePickerHelper.CreateDatePicker(IstTimeHelper.Today);
        _cmbType = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 140 };
        _cmbType.Items.AddRange(new object[] { "RETURN", "CORRECTION" });
        _cmbType.SelectedIndex = 0;
        _txtBillNo = new TextBox { Width = 200, BorderStyle = BorderStyle.FixedSingle };
        _txtReason = new TextBox { Multiline = true, Height = 64, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical };
        _lines = new DataGridView { Dock = DockStyle.Fill, ReadOnly = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
        _lblParty = new Label { AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
        _lblHint = new Label
        {
            AutoSize = true,
            Padding = new Padding(0, 2, 0, 4),
            ForeColor = SystemColors.GrayText
        };
        // Called before the SelectedIndexChanged handler is attached, so the hint matches the
        // initial RETURN selection.
        UpdateTypeHint();

        Label FieldLabel(string text) => new()
        {
            Text = text,
            AutoSize = false,
            Width = 72,
            Height = 36,
            TextAlign = ContentAlignment.MiddleLeft
        };

        var header = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 7,
            RowCount = 1,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(8, 8, 8, 4)
        };
        // Columns 0 to 4 size to their label or control, column 5 (the bill number box) takes the
        // remaining width, and column 6 sizes to the load button.
        for (var i = 0; i < 5; i++)
        {
            header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        }

        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        header.Controls.Add(FieldLabel("Date"), 0, 0);
        header.Controls.Add(_date, 1, 0);
        header.Controls.Add(FieldLabel("Type"), 2, 0);
        header.Controls.Add(_cmbType, 3, 0);
        header.Controls.Add(FieldLabel("Bill #"), 4, 0);
        header.Controls.Add(_txtBillNo, 5, 0);
        var loadBtn = new Button
        {
            Text = "Load bill lines",
            AutoSize = true,
            Tag = "Primary",
            MinimumSize = new Size(110, 34)
        };
        header.Controls.Add(loadBtn, 6, 0);

        var middle = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 2,
            Padding = new Padding(8, 0, 8, 4)
        };
        middle.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 96f));
        middle.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        middle.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // A fixed 84 px row holds the 64 px multiline reason box with room for padding.
        middle.RowStyles.Add(new RowStyle(SizeType.Absolute, 84f));
        middle.Controls.Add(_lblParty, 0, 0);
        middle.SetColumnSpan(_lblParty, 2);
        var reasonLabel = new Label
        {
            Text = "Reason",
            AutoSize = false,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.TopLeft,
            Padding = new Padding(0, 8, 4, 0)
        };
        middle.Controls.Add(reasonLabel, 0, 1);
        middle.Controls.Add(_txtReason, 1, 1);

        var hintPanel = new Panel { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(8, 0, 8, 0) };
        hintPanel.Controls.Add(_lblHint);

        var bottom = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(8, 6, 8, 8) };
        var saveBtn = new Button
        {
            Text = "Save credit note",
            AutoSize = true,
            Tag = "Primary",
            MinimumSize = new Size(120, 36)
        };
        bottom.Controls.Add(saveBtn);

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 5,
            ColumnCount = 1,
            Padding = new Padding(0)
        };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // The grid row takes all height left over after the auto-sized rows.
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.Controls.Add(header, 0, 0);
        layout.Controls.Add(hintPanel, 0, 1);
        layout.Controls.Add(middle, 0, 2);
        layout.Controls.Add(_lines, 0, 3);
        layout.Controls.Add(bottom, 0, 4);

        Controls.Add(layout);
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        GridScreenWidthHelper.ApplyMinimumFromControlRow(this, header, new Padding(8));
        _cmbType.SelectedIndexChanged += (_, _) =>
        {
            UpdateTypeHint();
            // Columns are rebuilt only when a table is already bound; the values in the table are
            // kept, and only the visible editable columns change.
            if (_invoiceId > 0 && _lines.DataSource is DataTable)
            {
                ApplyGridLayoutForType();
            }
        };

        loadBtn.Click += async (_, _) => await LoadInvoiceLinesAsync().ConfigureAwait(true);
        // Any edit to the bill number invalidates the loaded invoice, so SaveAsync asks for a
        // reload even though the old lines are still shown.
        _txtBillNo.TextChanged += (_, _) => _invoiceId = 0;
        saveBtn.Click += async (_, _) => await SaveAsync().ConfigureAwait(true);
        _txtBillNo.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                // Stops the Enter key press from being processed further by the text box before
                // the lines load.
                e.SuppressKeyPress = true;
                await LoadInvoiceLinesAsync().ConfigureAwait(true);
            }
        };
        _lines.CellValueChanged += Lines_CellValueChanged;
        // A checkbox cell does not raise CellValueChanged until its edit is committed, so
        // committing as soon as it turns dirty makes a tick apply at once.
        _lines.CurrentCellDirtyStateChanged += (_, _) =>
        {
            if (_lines.IsCurrentCellDirty && _lines.CurrentCell is DataGridViewCheckBoxCell)
            {
                _lines.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
        };
        Shown += async (_, _) =>
        {
            if (_pendingPreloadInvoiceId <= 0 && string.IsNullOrWhiteSpace(_pendingPreloadBillNo))
            {
                return;
            }

            // The lookup in LoadInvoiceLinesAsync always goes by the text box content; a preloaded
            // invoice id by itself only decides that a load is attempted.
            if (!string.IsNullOrWhiteSpace(_pendingPreloadBillNo))
            {
                _txtBillNo.Text = _pendingPreloadBillNo.Trim();
            }

            await LoadInvoiceLinesAsync().ConfigureAwait(true);
            // Cleared after a single attempt, whether or not the load succeeded.
            _pendingPreloadInvoiceId = 0;
            _pendingPreloadBillNo = null;
        };
    }

    /// <summary>Pre-fill bill number from Sales screen; optionally continue to load lines after the form is shown.</summary>
    public void PreloadBill(string? billNo, int invoiceId = 0)
    {
        // Must be called before the form is shown, because the values are consumed only in the
        // Shown handler. Return mode is also forced here.
        _pendingPreloadBillNo = billNo;
        _pendingPreloadInvoiceId = invoiceId;
        if (_cmbType.Items.Count > 0)
        {
            _cmbType.SelectedItem = "RETURN";
        }
    }

    private void UpdateTypeHint()
    {
        _lblHint.Text = IsReturnMode()
            ? "Return: tick the products being returned, then enter return qty for each (leave others unticked)."
            : "Correction: tick lines to correct, enter a lower corrected rate; credit = credit qty × (bill rate − corrected rate). No stock change.";
    }

    /// <summary>
    /// Compares the selected item text without regard to case; with no selection the form behaves
    /// as correction mode.
    /// </summary>
    private bool IsReturnMode()
        => string.Equals(_cmbType.SelectedItem?.ToString(), "RETURN", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// After the id lookup, fetches the invoice, takes the invoice number and party name from it,
    /// and builds a fresh table from its lines array before binding it through
    /// ApplyGridLayoutForType.
    /// </summary>
    private async Task LoadInvoiceLinesAsync()
    {
        // The helper turns the typed bill number into an invoice id. When it fails, its message is
        // shown and the grid stays as it was, with no invoice loaded.
        _invoiceId = 0;
        var (resolved, id, resolveMessage) = await InvoiceLookupHelper.ResolveInvoiceIdAsync(_api, _txtBillNo.Text).ConfigureAwait(true);
        if (!resolved)
        {
            MessageBox.Show(this, resolveMessage, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The session token is applied before each call rather than once at construction.
        _api.SetBearerToken(SessionContext.BearerToken);
        var res = await _api.GetAsync($"/sales/invoices/{id}").ConfigureAwait(true);
        if (!res.Success || res.Data is null)
        {
            MessageBox.Show(this, res.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var root = res.Data.Value;
        if (root.TryGetProperty("invoice", out var inv) && inv.TryGetProperty("InvoiceNumber", out var inum))
        {
            // The server's invoice number replaces the typed text. That raises TextChanged, which
            // zeroes _invoiceId, so the id must be assigned after this line and not before.
            _txtBillNo.Text = inum.GetString() ?? _txtBillNo.Text.Trim();
        }
        _invoiceId = id;

        if (root.TryGetProperty("party", out var party) && party.TryGetProperty("name", out var pname))
        {
            _lblParty.Text = $"Party: {pname.GetString()}";
        }

        if (!root.TryGetProperty("lines", out var linesEl) || linesEl.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        // Column order must match the value order in the Rows.Add call below.
        var dt = new DataTable();
        dt.Columns.Add(ColInclude, typeof(bool));
        dt.Columns.Add(ColInvoiceLineId, typeof(int));
        dt.Columns.Add(ColDescription, typeof(string));
        dt.Columns.Add(ColBillQty, typeof(decimal));
        dt.Columns.Add(ColBillRate, typeof(decimal));
        dt.Columns.Add(ColReturnQty, typeof(decimal));
        dt.Columns.Add(ColCorrectedRate, typeof(decimal));
        dt.Columns.Add(ColCreditQty, typeof(decimal));
        dt.Columns.Add(ColCreditAmount, typeof(decimal));

        foreach (var el in linesEl.EnumerateArray())
        {
            var lineId = DebitNoteJsonHelpers.ReadInt32(el, ColInvoiceLineId);
            var desc = el.TryGetProperty(ColDescription, out var d) ? d.GetString() ?? "" : "";
            var qty = DebitNoteJsonHelpers.ReadDecimal(el, "Qty");
            var rate = DebitNoteJsonHelpers.ReadDecimal(el, "UnitRate");
            // A line with qty 5 at rate 100 becomes: unticked, return qty 0, corrected rate 100,
            // credit qty 5, credit amount 0. The corrected rate starts at the bill rate, so the
            // credit stays 0 until the user lowers it.
            dt.Rows.Add(false, lineId, desc, qty, rate, 0m, rate, qty, 0m);
        }

        // The flag covers both the binding and the per-row recalculation in the layout step, which
        // write into the table.
        _suppressGridEvents = true;
        _lines.DataSource = dt;
        ApplyGridLayoutForType();
        _suppressGridEvents = false;
    }

    /// <summary>
    /// Clears and recreates every grid column for the current type. Auto generation is off, so
    /// InvoiceLineId and the columns of the other mode stay in the table but are not shown. Every
    /// row is then recalculated for the active mode.
    /// </summary>
    private void ApplyGridLayoutForType()
    {
        if (_lines.DataSource is not DataTable dt)
        {
            return;
        }

        _lines.AutoGenerateColumns = false;
        _lines.Columns.Clear();

        var numStyle = new DataGridViewCellStyle
        {
            Format = "N2",
            Alignment = DataGridViewContentAlignment.MiddleRight
        };

        _lines.Columns.Add(new DataGridViewCheckBoxColumn
        {
            Name = ColInclude,
            DataPropertyName = ColInclude,
            HeaderText = "Return?",
            Width = 56,
            FillWeight = 30f
        });
        _lines.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = ColDescription,
            DataPropertyName = ColDescription,
            HeaderText = "Product",
            ReadOnly = true,
            FillWeight = 120f
        });
        _lines.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = ColBillQty,
            DataPropertyName = ColBillQty,
            HeaderText = "Bill qty",
            ReadOnly = true,
            FillWeight = 50f,
            DefaultCellStyle = numStyle
        });
        _lines.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = ColBillRate,
            DataPropertyName = ColBillRate,
            HeaderText = "Bill rate",
            ReadOnly = true,
            FillWeight = 55f,
            DefaultCellStyle = numStyle
        });

        if (IsReturnMode())
        {
            _lines.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = ColReturnQty,
                DataPropertyName = ColReturnQty,
                HeaderText = "Return qty",
                ReadOnly = false,
                FillWeight = 55f,
                DefaultCellStyle = numStyle
            });
        }
        else
        {
            _lines.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = ColCreditQty,
                DataPropertyName = ColCreditQty,
                HeaderText = "Credit qty",
                ReadOnly = false,
                FillWeight = 55f,
                DefaultCellStyle = numStyle
            });
            _lines.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = ColCorrectedRate,
                DataPropertyName = ColCorrectedRate,
                HeaderText = "Corrected rate",
                ReadOnly = false,
                FillWeight = 55f,
                DefaultCellStyle = numStyle
            });
            _lines.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = ColCreditAmount,
                DataPropertyName = ColCreditAmount,
                HeaderText = "Credit amount",
                ReadOnly = true,
                FillWeight = 60f,
                DefaultCellStyle = numStyle
            });
        }

        // Replaces the header set when the column was created with the label for the active mode.
        if (_lines.Columns.Contains(ColInclude))
        {
            _lines.Columns[ColInclude].HeaderText = IsReturnMode() ? "Return?" : "Correct?";
        }

        foreach (DataRow row in dt.Rows)
        {
            RecalculateRow(row);
        }

        DataGridViewPresentationHelper.ApplyFriendlyHeaders(_lines);
    }

    private void Lines_CellValueChanged(object? sender, DataGridViewCellEventArgs e)
    {
        // A row or column index of -1 refers to a header, not a cell.
        if (_suppressGridEvents || e.RowIndex < 0 || e.ColumnIndex < 0)
        {
            return;
        }

        // The DataRow is taken from the bound item rather than by index into the table. An index
        // at or past the table's row count, such as the grid's blank new row, is ignored.
        if (_lines.DataSource is not DataTable dt || e.RowIndex >= dt.Rows.Count
            || _lines.Rows[e.RowIndex].DataBoundItem is not DataRowView view)
        {
            return;
        }

        var columnName = _lines.Columns[e.ColumnIndex].Name;
        var row = view.Row;
        // Ticking fills a default quantity and unticking clears it. For a line with bill qty 5 in
        // return mode, ticking with return qty 0 sets it to 5, and unticking sets it back to 0. In
        // correction mode, unticking also resets the corrected rate to the bill rate, so the
        // credit becomes 0.
        if (columnName == ColInclude)
        {
            var include = row[ColInclude] is bool b && b;
            if (IsReturnMode())
            {
                if (include && Convert.ToDecimal(row[ColReturnQty]) <= 0)
                {
                    row[ColReturnQty] = row[ColBillQty];
                }

                if (!include)
                {
                    row[ColReturnQty] = 0m;
                }
            }
            else
            {
                if (include && Convert.ToDecimal(row[ColCreditQty]) <= 0)
                {
                    row[ColCreditQty] = row[ColBillQty];
                }

                if (!include)
                {
                    row[ColCreditQty] = 0m;
                    row[ColCorrectedRate] = row[ColBillRate];
                }
            }
        }

        RecalculateRow(row);
        // Repaints so that computed values written into the row, such as the credit amount, show
        // at once.
        _lines.Refresh();
    }

    /// <summary>
    /// Only correction mode computes an amount: credit qty × (bill rate − corrected rate). For
    /// example, bill rate 100, corrected 90 and qty 3 give 30. A zero qty, or a corrected rate at
    /// or above the bill rate, gives 0. In return mode the stored amount is left untouched.
    /// </summary>
    private void RecalculateRow(DataRow row)
    {
        if (IsReturnMode())
        {
            return;
        }

        var billRate = Convert.ToDecimal(row[ColBillRate]);
        var corrected = Convert.ToDecimal(row[ColCorrectedRate]);
        var creditQty = Convert.ToDecimal(row[ColCreditQty]);
        var diff = billRate - corrected;
        row[ColCreditAmount] = creditQty > 0m && diff > 0m ? creditQty * diff : 0m;
    }

    /// <summary>
    /// Checks that an invoice is loaded and a reason is given, gathers the ticked lines for the
    /// active mode, posts them, and on success shows the note number, total and a per-line summary
    /// before closing.
    /// </summary>
    private async Task SaveAsync()
    {
        if (_invoiceId <= 0)
        {
            MessageBox.Show(this, "Load a bill first.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var reason = _txtReason.Text.Trim();
        if (reason.Length == 0)
        {
            MessageBox.Show(this, "Reason required.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Each entry carries invoiceLineId, qty and unitRate; summaryLines holds the matching text
        // for the success message.
        var lines = new List<object>();
        var summaryLines = new List<string>();
        if (_lines.DataSource is DataTable dt)
        {
            foreach (DataRow row in dt.Rows)
            {
                // The pattern is true only for a boxed true, so an unticked row or a DBNull cell
                // is skipped. A row added in the grid has no invoice line id and is skipped too.
                if (row[ColInclude] is not true || row[ColInvoiceLineId] is DBNull)
                {
                    continue;
                }

                var description = row[ColDescription]?.ToString() ?? "";
                var billQty = Convert.ToDecimal(row[ColBillQty]);
                var billRate = Convert.ToDecimal(row[ColBillRate]);
                var lineId = Convert.ToInt32(row[ColInvoiceLineId]);

                if (IsReturnMode())
                {
                    var returnQty = Convert.ToDecimal(row[ColReturnQty]);
                    // A ticked line with zero return qty is skipped without a message.
                    if (returnQty <= 0m)
                    {
                        continue;
                    }

                    // The 0.0001 tolerance lets 5.00005 pass against a bill qty of 5 while 5.001
                    // fails. The first line that fails stops the whole save, and nothing is sent.
                    if (returnQty > billQty + 0.0001m)
                    {
                        MessageBox.Show(this, $"Return qty cannot exceed bill qty for {description}.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }

                    // In return mode unitRate carries the bill rate; in correction mode the same
                    // key carries the corrected rate.
                    lines.Add(new Dictionary<string, object?>
                    {
                        ["invoiceLineId"] = lineId,
                        ["qty"] = returnQty,
                        ["unitRate"] = billRate
                    });
                    summaryLines.Add($"• {description}: return {returnQty:N2} @ {billRate:N2}");
                }
                else
                {
                    var creditQty = Convert.ToDecimal(row[ColCreditQty]);
                    var corrected = Convert.ToDecimal(row[ColCorrectedRate]);
                    if (creditQty <= 0m)
                    {
                        continue;
                    }

                    if (creditQty > billQty + 0.0001m)
                    {
                        MessageBox.Show(this, $"Credit qty cannot exceed bill qty for {description}.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }

                    // An equal rate is rejected too, so 100 → 100 does not pass.
                    if (corrected >= billRate)
                    {
                        MessageBox.Show(this, $"Corrected rate must be lower than bill rate ({billRate:N2}) for {description}.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }

                    // Computed only for the summary text; the request carries qty and the
                    // corrected rate, not this amount.
                    var creditAmount = creditQty * (billRate - corrected);
                    lines.Add(new Dictionary<string, object?>
                    {
                        ["invoiceLineId"] = lineId,
                        ["qty"] = creditQty,
                        ["unitRate"] = corrected
                    });
                    summaryLines.Add($"• {description}: bill rate {billRate:N2} → {corrected:N2}, credit qty {creditQty:N2}, credit ₹ {creditAmount:N2}");
                }
            }
        }

        // Reached when no row was ticked or every ticked row had zero qty.
        if (lines.Count == 0)
        {
            MessageBox.Show(this,
                IsReturnMode()
                    ? "Tick at least one product and enter return qty."
                    : "Tick at least one line and enter corrected rate (lower than bill rate).",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        _api.SetBearerToken(SessionContext.BearerToken);
        // noteType is the combo text, so it is RETURN or CORRECTION, matching the grid mode used
        // to build the lines.
        var res = await _api.PostJsonAsync("/sales/credit-notes/from-invoice", new Dictionary<string, object?>
        {
            ["invoiceId"] = _invoiceId,
            ["noteType"] = _cmbType.SelectedItem?.ToString() ?? "RETURN",
            ["noteDate"] = DatePickerHelper.ToApiDate(_date),
            ["reason"] = reason,
            ["lines"] = lines
        }).ConfigureAwait(true);

        if (!res.Success)
        {
            MessageBox.Show(this, res.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // A missing creditNoteNumber leaves the number blank in the message instead of failing.
        var cn = res.Data?.TryGetProperty("creditNoteNumber", out var n) == true ? n.GetString() ?? "" : "";
        var grand = res.Data?.TryGetProperty("grandTotal", out _) == true ? DebitNoteJsonHelpers.ReadDecimal(res.Data.Value, "grandTotal") : 0m;
        var doneMessage = new StringBuilder();
        doneMessage.Append("Credit note saved: ").Append(cn);
        // The total line appears only when the response holds a positive grandTotal.
        if (grand > 0m)
        {
            doneMessage.Append(Environment.NewLine)
                .Append("Total credit: ₹ ")
                .Append(grand.ToString("N2", CultureInfo.CurrentCulture));
        }

        doneMessage.Append(Environment.NewLine)
            .Append(Environment.NewLine)
            .Append("Changes:");
        doneMessage.Append(Environment.NewLine)
            .Append(string.Join(Environment.NewLine, summaryLines));

        MessageBox.Show(this, doneMessage.ToString(), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        // The form closes only after a successful save; every failure path above returns with the
        // form still open.
        Close();
    }
}
