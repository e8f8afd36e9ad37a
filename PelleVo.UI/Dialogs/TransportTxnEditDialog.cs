/*
 * Edits one transport transaction in a modal form. For an edit, ShowEditAsync fetches the record
 * first, using its "item" property when present, and hands a cloned copy to the constructor;
 * ShowAdd passes none. On Load, FillAsync loads construction lookups into the project and customer
 * lists and the material and unit columns, then copies an existing record's dates, amounts, notes
 * and material lines into the editors. SaveAsync checks customer, lines and amounts, builds the
 * request body, and posts a new record or puts an existing one, closing with OK only after
 * success.
 */
using System.Globalization;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Dialogs;

/// <summary>
/// Add or edit one transport transaction (/construction/transport-txns): the customer, the
/// materials carried, what they cost and what the customer paid.
/// </summary>
public sealed class TransportTxnEditDialog : Form
{
    private readonly DorreViaApiClient _api;
    /// <summary>
    /// Zero for a new record; a positive id makes SaveAsync use PUT on this id.
    /// </summary>
    private readonly long _id;
    /// <summary>
    /// Null for a new record; otherwise the fetched record that FillAsync copies into the editors.
    /// </summary>
    private readonly JsonElement? _record;
    private readonly ComboBox _cmbProject = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
    private readonly ComboBox _cmbCustomer = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
    private readonly PasteableDateField _dtpTxn = DatePickerHelper.CreateDatePicker(IstTimeHelper.Today);
    /// <summary>
    /// Material lines: a material combo bound to lookup items, a free-text quantity and a unit
    /// combo.
    /// </summary>
    private readonly DataGridView _lines = new() { Dock = DockStyle.Fill, Height = 160, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
    private readonly TextBox _txtPurchase = new() { Dock = DockStyle.Fill };
    private readonly TextBox _txtReceived = new() { Dock = DockStyle.Fill };
    private readonly PasteableDateField _dtpReceived = DatePickerHelper.CreateOptionalDatePicker();
    private readonly TextBox _txtNotes = new() { Dock = DockStyle.Fill };

    public static bool ShowAdd(IWin32Window owner, DorreViaApiClient api)
    {
        using var dlg = new TransportTxnEditDialog(api, 0, null);
        return dlg.ShowDialog(owner) == DialogResult.OK;
    }

    public static async Task<bool> ShowEditAsync(IWin32Window owner, DorreViaApiClient api, long id)
    {
        // The record is fetched before the dialog exists, so a failed fetch shows the message and
        // returns false without opening it.
        api.SetBearerToken(SessionContext.BearerToken);
        var r = await api.GetAsync("/construction/transport-txns/" + id).ConfigureAwait(true);
        if (!r.Success || r.Data is not { } data)
        {
            MessageBox.Show(owner, r.Message, "Transport transaction", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        // Clone gives an element independent of the response's JsonDocument, so the record stays
        // readable while the dialog is open.
        using var dlg = new TransportTxnEditDialog(api, id, data.TryGetProperty("item", out var item) ? item.Clone() : data.Clone());
        return dlg.ShowDialog(owner) == DialogResult.OK;
    }

    private TransportTxnEditDialog(DorreViaApiClient api, long id, JsonElement? record)
    {
        _api = api;
        _id = id;
        _record = record;
        Text = id > 0 ? "Edit — Transport transaction" : "Add — Transport transaction";
        Width = 720;
        Height = 640;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        ShowInTaskbar = false;

        // With ValueMember "Id" a material cell holds the material's id rather than its display
        // name, which SaveAsync reads as an int.
        _lines.Columns.Add(new DataGridViewComboBoxColumn { Name = "MaterialId", HeaderText = "Material", ValueMember = "Id", DisplayMember = "Name", FillWeight = 60 });
        _lines.Columns.Add(new DataGridViewTextBoxColumn { Name = "Qty", HeaderText = "Qty", FillWeight = 20 });
        _lines.Columns.Add(new DataGridViewComboBoxColumn { Name = "Uom", HeaderText = "UOM", FillWeight = 20 });
        // A saved line whose material or unit is no longer offered shows blank instead of failing.
        _lines.DataError += (_, e) => e.ThrowException = false;

        var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(12) };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        var r = 0;
        foreach (var (label, editor) in new (string, Control)[]
                 {
                     ("Project", _cmbProject), ("Customer *", _cmbCustomer), ("Date", _dtpTxn), ("Materials", _lines),
                     ("Purchase amount (₹)", _txtPurchase), ("Amount received (₹)", _txtReceived),
                     ("Received date", _dtpReceived), ("Notes", _txtNotes)
                 })
        {
            // The materials row takes a percentage height so the grid grows with the dialog; every
            // other row sizes to its content.
            table.RowStyles.Add(new RowStyle(editor == _lines ? SizeType.Percent : SizeType.AutoSize, 100));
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
        Load += async (_, _) => await FillAsync().ConfigureAwait(true);
    }

    private async Task FillAsync()
    {
        // Lookups are loaded before any saved value is applied, because the combos and grid
        // columns need their items before stored ids and units can match.
        var lookups = await ConstructionLookupsHelper.LoadAsync(_api).ConfigureAwait(true);
        var rec = _record ?? default;
        // For a new record these return 0 and "" without reading rec, which is then only a default
        // JsonElement.
        int Id(string name) => _record == null ? 0 : ConstructionLookupsHelper.ReadInt(rec, name);
        string Str(string name) => _record == null ? "" : ConstructionLookupsHelper.ReadString(rec, name);

        ConstructionLookupsHelper.FillCombo(_cmbProject, lookups.Projects, true, "No project", Id("ProjectId"));
        ConstructionLookupsHelper.FillCombo(_cmbCustomer, lookups.Customers, false, "", Id("CustomerId"));
        // The customer list has no blank entry, so a new record clears the selection and the user
        // must choose; SaveAsync rejects an empty choice.
        if (_record == null)
            _cmbCustomer.SelectedIndex = -1;
        ((DataGridViewComboBoxColumn)_lines.Columns["MaterialId"]).DataSource = lookups.Materials;
        ((DataGridViewComboBoxColumn)_lines.Columns["Uom"]).Items.AddRange(lookups.Uoms.Cast<object>().ToArray());
        if (_record == null)
            return;

        // A date is applied only when it parses; otherwise the picker keeps its initial value,
        // today for the transaction date.
        if (DatePickerHelper.TryParsePastedValue(Str("TxnAt"), out var txnAt, false))
            _dtpTxn.Value = txnAt;
        if (DatePickerHelper.TryParsePastedValue(Str("AmtReceivedAt"), out var receivedAt, false))
            _dtpReceived.Value = receivedAt;
        _txtPurchase.Text = Str("PurchaseAmount");
        _txtReceived.Text = Str("AmountReceived");
        // Notes are used only when stored as a string; null or missing notes show empty.
        _txtNotes.Text = rec.TryGetProperty("Notes", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() : "";
        // "lines" is found regardless of letter case; each entry becomes a grid row of material
        // id, quantity and unit.
        if (rec.TryGetPropertyInsensitive("lines", out var lines) && lines.ValueKind == JsonValueKind.Array)
            foreach (var l in lines.EnumerateArray())
                _lines.Rows.Add(ConstructionLookupsHelper.ReadInt(l, "MaterialId"), ConstructionLookupsHelper.ReadString(l, "Qty"), ConstructionLookupsHelper.ReadString(l, "Uom"));
    }

    private async Task SaveAsync()
    {
        if (_cmbCustomer.SelectedItem is not ConstructionIdName customer || customer.Id <= 0)
        {
            MessageBox.Show(this, "Select a customer.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        var lines = new List<object>();
        foreach (DataGridViewRow row in _lines.Rows)
        {
            // Rows without a positive integer material are skipped without a message, including
            // the new row and rows whose material was never chosen.
            if (row.IsNewRow || row.Cells["MaterialId"].Value is not int materialId || materialId <= 0)
                continue;
            // Convert.ToString turns an empty cell into "", which fails to parse; with the
            // invariant culture "2.5" gives 2.5, while "0" or "-1" is rejected.
            if (!decimal.TryParse(Convert.ToString(row.Cells["Qty"].Value), NumberStyles.Number, CultureInfo.InvariantCulture, out var qty) || qty <= 0m)
            {
                MessageBox.Show(this, "Enter the quantity of every material.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // A missing unit is sent as "".
            lines.Add(new { MaterialId = materialId, Qty = qty, Uom = Convert.ToString(row.Cells["Uom"].Value) ?? "" });
        }
        if (lines.Count == 0)
        {
            MessageBox.Show(this, "Add at least one material.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Both amounts must parse; an empty box counts as 0, so only a non-numeric entry stops the
        // save.
        if (!TryAmount(_txtPurchase, out var purchase) || !TryAmount(_txtReceived, out var received))
        {
            MessageBox.Show(this, "Amounts must be numbers.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // A project id of zero or less, as with no project chosen, is sent as null.
        var projectId = ConstructionLookupsHelper.SelectedId(_cmbProject);
        // The customer name is split into at most two parts, so a " — " inside the name itself is
        // kept, and a name without the separator is sent whole.
        var body = new
        {
            ProjectId = projectId > 0 ? projectId : (int?)null,
            CustomerId = customer.Id,
            // The list shows "code — name" (ConstructionLookupsHelper); the name alone is sent.
            CustomerName = customer.Name.Split(new[] { " — " }, 2, StringSplitOptions.None).Last(),
            TxnAt = DatePickerHelper.ToApiDate(_dtpTxn),
            PurchaseAmount = purchase,
            AmountReceived = received,
            AmtReceivedAt = DatePickerHelper.ToApiDateOrNull(_dtpReceived),
            Notes = _txtNotes.Text.Trim(),
            lines
        };
        _api.SetBearerToken(SessionContext.BearerToken);
        // A positive id updates the existing record; zero creates a new one.
        var res = _id > 0
            ? await _api.PutJsonAsync("/construction/transport-txns/" + _id, body).ConfigureAwait(true)
            : await _api.PostJsonAsync("/construction/transport-txns", body).ConfigureAwait(true);
        if (!res.Success)
        {
            MessageBox.Show(this, res.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        // Setting DialogResult closes the modal form, making ShowAdd or ShowEditAsync return true.
        DialogResult = DialogResult.OK;
    }

    /// <summary>An empty box is zero.</summary>
    private static bool TryAmount(TextBox box, out decimal value)
    {
        // Whitespace-only text is trimmed to empty and counts as zero; on a parse failure value is
        // 0 and the method returns false.
        var text = box.Text.Trim();
        value = 0m;
        return text.Length == 0 || decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out value);
    }
}
