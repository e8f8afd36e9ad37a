/*
 * A WinForms admin window loads businesses from the API into a combo box and lists the selected
 * business's dynamic field definitions in a read-only grid. Changing the selection or pressing
 * Refresh runs ReloadAsync, which rebuilds the grid from the definitions endpoint. The add, edit,
 * delete and move actions each send requests and then call ReloadAsync, so the grid shows what the
 * server now holds. Every method that calls the API first copies the session bearer token onto the
 * shared client. The grid's DataSource holds the List<FieldRow> that SelectedRow and MoveAsync
 * read back, and write bodies get businessId merged in by InjectBusinessId.
 */
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Theming;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelleVo.UI.Forms;

/// <summary>
/// Dynamic product fields management — select business → view/manage field definitions.
/// </summary>
public sealed class DynamicFieldAdminForm : Form
{
    /// <summary>
    /// Shared client; the bearer token is set on it again before each call rather than once here,
    /// so a token change in SessionContext is picked up.
    /// </summary>
    private readonly DorreViaApiClient _api;
    /// <summary>
    /// DropDownList limits the choice to loaded businesses; every action reads its SelectedItem as
    /// a BusinessItem to learn which business to act on.
    /// </summary>
    private readonly ComboBox _cmbBusiness = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 320 };
    private readonly DataGridView _grid = new();
    private readonly Label _lblHint = new() { Dock = DockStyle.Fill, AutoSize = false, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };

    public DynamicFieldAdminForm(DorreViaApiClient api)
    {
        _api = api;
        Text = "Product Dynamic Fields";
        Width = 980;
        Height = 680;
        StartPosition = FormStartPosition.CenterParent;

        // Four rows from top to bottom: hint (44 px), toolbar (48 px), grid taking all remaining
        // height, and footer (36 px).
        var pnlRoot = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4,
            Padding = new Padding(10)
        };
        pnlRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        pnlRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        pnlRoot.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        pnlRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));

        // Hint label
        _lblHint.Text = "Select a business to view and manage its dynamic product fields. " +
                        "These fields appear in the organic/finished product editor and are available as " +
                        "template variables (e.g. {{dyn_certNo}}).";
        pnlRoot.Controls.Add(_lblHint, 0, 0);

        // Toolbar
        var toolbar = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Padding = new Padding(0, 4, 0, 4)
        };
        toolbar.Controls.Add(new Label { Text = "Business:", AutoSize = true, Padding = new Padding(0, 8, 6, 0) });
        toolbar.Controls.Add(_cmbBusiness);

        // Local helper that appends buttons to the toolbar in call order; a primary button differs
        // only by carrying the Tag "Primary".
        void AddToolbarButton(string text, EventHandler handler, bool primary = false)
        {
            var btn = new Button
            {
                Text = text,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(4, 3, 0, 3)
            };
            if (primary) btn.Tag = "Primary";
            btn.Click += handler;
            toolbar.Controls.Add(btn);
        }

        // The handlers are async lambdas; ConfigureAwait(true) keeps each continuation on the UI
        // thread, so the awaited methods can touch controls after their API calls.
        AddToolbarButton("Add field", async (_, _) => await AddFieldAsync().ConfigureAwait(true), primary: true);
        AddToolbarButton("Edit", async (_, _) => await EditFieldAsync().ConfigureAwait(true));
        AddToolbarButton("Delete", async (_, _) => await DeleteFieldAsync().ConfigureAwait(true));
        AddToolbarButton("Move up", async (_, _) => await MoveAsync(-1).ConfigureAwait(true));
        AddToolbarButton("Move down", async (_, _) => await MoveAsync(1).ConfigureAwait(true));
        AddToolbarButton("Refresh", async (_, _) => await ReloadAsync().ConfigureAwait(true));
        pnlRoot.Controls.Add(toolbar, 0, 1);

        // Grid
        _grid.Dock = DockStyle.Fill;
        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.MultiSelect = false;
        _grid.AutoGenerateColumns = false;
        _grid.RowHeadersVisible = false;
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "FieldKey", HeaderText = "Field key", Width = 130 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Label", HeaderText = "Label", Width = 180 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "DataType", HeaderText = "Data type", Width = 100 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "InputType", HeaderText = "Input", Width = 90 });
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { DataPropertyName = "IsMandatory", HeaderText = "Required", Width = 80 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "SortOrder", HeaderText = "Order", Width = 60 });
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { DataPropertyName = "IsActive", HeaderText = "Active", Width = 60 });
        // Header cells report RowIndex -1, so double-clicking a column header does not open the
        // editor.
        _grid.CellDoubleClick += async (_, e) =>
        {
            if (e.RowIndex >= 0) await EditFieldAsync().ConfigureAwait(true);
        };
        pnlRoot.Controls.Add(_grid, 0, 2);

        // Footer hint
        var lblFooter = new Label
        {
            Text = "Template variable prefix: {{dyn_<fieldKey>}}   e.g. {{dyn_certNo}}",
            Dock = DockStyle.Fill,
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft
        };
        pnlRoot.Controls.Add(lblFooter, 0, 3);

        Controls.Add(pnlRoot);

        // Wire up business selection change
        _cmbBusiness.SelectedIndexChanged += async (_, _) => await ReloadAsync().ConfigureAwait(true);

        // The theme and the business list are applied in Load, after all controls have been added
        // to the form.
        Load += async (_, _) =>
        {
            ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
            await LoadBusinessesAsync().ConfigureAwait(true);
        };
    }

    // ─── Data loading ────────────────────────────────────────────────────────

    private async Task LoadBusinessesAsync()
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        var resp = await _api.GetAsync("/admin/businesses").ConfigureAwait(true);
        // DataSource is cleared before Items.Clear because WinForms does not allow editing Items
        // while a data source is bound.
        _cmbBusiness.DataSource = null;
        _cmbBusiness.Items.Clear();
        // On failure the combo stays empty, so no business can be selected and the grid is never
        // loaded.
        if (!resp.Success)
        {
            MessageBox.Show(this, resp.Message ?? "Failed to load businesses.", Text,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Extract items array from paged response.
        if (resp.Data is not { } root
            || !root.TryGetProperty("items", out var items)
            || items.ValueKind != JsonValueKind.Array) return;

        // Only a paged object with an "items" array gets here; any other shape returns quietly and
        // leaves the combo empty.
        var list = new List<BusinessItem>();
        foreach (var el in items.EnumerateArray())
        {
            // Accepts either PascalCase or camelCase keys; the id stays 0 unless one of them holds
            // an integer. For example {"businessId": 7, "businessName": ""} yields id 7 and the
            // name "Business #7".
            long id = el.TryGetProperty("BusinessId", out var bid) && bid.TryGetInt64(out var b) ? b : 0;
            if (id <= 0 && el.TryGetProperty("businessId", out var bid2) && bid2.TryGetInt64(out var b2)) id = b2;

            string name = el.TryGetProperty("BusinessName", out var bn) ? bn.GetString() ?? ""
                : el.TryGetProperty("businessName", out var bn2) ? bn2.GetString() ?? ""
                : "";

            // Entries without a positive id are dropped, so every BusinessItem in the list has Id
            // > 0.
            if (id > 0) list.Add(new BusinessItem { Id = id, Name = string.IsNullOrWhiteSpace(name) ? $"Business #{id}" : name });
        }

        _cmbBusiness.DisplayMember = "Name";
        _cmbBusiness.ValueMember = "Id";
        _cmbBusiness.DataSource = list;
        // Selecting the first entry means the grid shows that business's fields without any user
        // action.
        if (list.Count > 0) _cmbBusiness.SelectedIndex = 0;
    }

    private async Task ReloadAsync()
    {
        // Nothing is loaded when no business is selected; the grid keeps its current rows in that
        // case.
        if (_cmbBusiness.SelectedItem is not BusinessItem biz || biz.Id <= 0) return;

        _api.SetBearerToken(SessionContext.BearerToken);
        // The business is passed as a businessId query parameter, not in the path.
        var resp = await _api.GetAsync(
            "/dynamic-fields/definitions",
            default,
            new Dictionary<string, string> { ["businessId"] = biz.Id.ToString() })
            .ConfigureAwait(true);

        // Cleared before the response is checked, so a failed load shows an empty grid instead of
        // the previous business's fields.
        _grid.DataSource = null;
        if (!resp.Success || resp.Data is not { } data) return;

        try
        {
            if (data.ValueKind != JsonValueKind.Array) return;
            var rows = new List<FieldRow>();
            foreach (var el in data.EnumerateArray())
            {
                // Missing keys fall back to defaults: isMandatory to false and isActive to true. A
                // value of the wrong JSON kind makes Get* throw, and the catch then leaves the
                // whole grid empty, including rows already parsed. Clone gives Raw an element that
                // does not depend on the response's JsonDocument.
                rows.Add(new FieldRow
                {
                    FieldId = el.TryGetProperty("fieldId", out var fi) ? fi.GetInt64() : 0,
                    FieldKey = el.TryGetProperty("fieldKey", out var fk) ? fk.GetString() ?? "" : "",
                    Label = el.TryGetProperty("label", out var lb) ? lb.GetString() ?? "" : "",
                    DataType = el.TryGetProperty("dataType", out var dt) ? dt.GetString() ?? "" : "",
                    InputType = el.TryGetProperty("inputType", out var it) ? it.GetString() ?? "" : "",
                    IsMandatory = el.TryGetProperty("isMandatory", out var im) && im.GetBoolean(),
                    SortOrder = el.TryGetProperty("sortOrder", out var so) ? so.GetInt32() : 0,
                    IsActive = !el.TryGetProperty("isActive", out var ia) || ia.GetBoolean(),
                    Raw = el.Clone()
                });
            }

            // Bound as a List<FieldRow>; MoveAsync relies on that exact type when it reads
            // DataSource back.
            _grid.DataSource = rows;
        }
        catch { /* shape mismatch — leave grid empty */ }
    }

    // ─── Actions ─────────────────────────────────────────────────────────────

    private async Task AddFieldAsync()
    {
        if (_cmbBusiness.SelectedItem is not BusinessItem biz || biz.Id <= 0)
        {
            MessageBox.Show("Select a business first.", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // A null element opens the dialog empty, for a new field.
        using var dlg = new UI.Dialogs.DynamicFieldEditDialog(null);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        // inject businessId into body
        var body = InjectBusinessId(dlg.ResultJson, biz.Id);
        _api.SetBearerToken(SessionContext.BearerToken);
        // The posted body carries the combo's businessId, which replaces any businessId the dialog
        // put in ResultJson.
        var resp = await _api.PostJsonRawAsync("/dynamic-fields/definitions", body).ConfigureAwait(true);
        if (!resp.Success)
        {
            MessageBox.Show(resp.Message ?? "Save failed.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        await ReloadAsync().ConfigureAwait(true);
    }

    private async Task EditFieldAsync()
    {
        var row = SelectedRow();
        if (row == null) return;
        if (_cmbBusiness.SelectedItem is not BusinessItem biz || biz.Id <= 0) return;

        // The row's stored server JSON prefills the dialog.
        using var dlg = new UI.Dialogs.DynamicFieldEditDialog(row.Raw);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        var body = InjectBusinessId(dlg.ResultJson, biz.Id);
        _api.SetBearerToken(SessionContext.BearerToken);
        // Updates address the field by id in the path; the business travels in the body, unlike
        // delete, which sends it as a query parameter.
        var resp = await _api.PutJsonRawAsync($"/dynamic-fields/definitions/{row.FieldId}", body).ConfigureAwait(true);
        if (!resp.Success)
        {
            MessageBox.Show(resp.Message ?? "Save failed.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        await ReloadAsync().ConfigureAwait(true);
    }

    private async Task DeleteFieldAsync()
    {
        var row = SelectedRow();
        if (row == null) return;
        var confirm = MessageBox.Show(
            $"Delete field '{row.Label}' ({row.FieldKey})?\nThis also removes all saved values for this field.",
            "Confirm", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        if (confirm != DialogResult.Yes) return;

        // The business is checked only after the user confirms, so the prompt can appear even when
        // nothing is then sent.
        if (_cmbBusiness.SelectedItem is not BusinessItem biz || biz.Id <= 0) return;

        _api.SetBearerToken(SessionContext.BearerToken);
        var resp = await _api.DeleteAsync(
            $"/dynamic-fields/definitions/{row.FieldId}",
            default,
            new Dictionary<string, string> { ["businessId"] = biz.Id.ToString() })
            .ConfigureAwait(true);
        if (!resp.Success)
        {
            MessageBox.Show(resp.Message ?? "Delete failed.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        await ReloadAsync().ConfigureAwait(true);
    }

    private async Task MoveAsync(int direction)
    {
        if (_grid.DataSource is not List<FieldRow> rows) return;
        var row = SelectedRow();
        if (row == null) return;
        // Neighbour index is idx plus direction. With three rows, moving the first row up gives
        // target -1 and moving the last down gives 3; both return without any request.
        int idx = rows.FindIndex(r => r.FieldId == row.FieldId);
        int target = idx + direction;
        if (target < 0 || target >= rows.Count) return;

        if (_cmbBusiness.SelectedItem is not BusinessItem biz) return;

        var a = rows[idx];
        var b = rows[target];
        // The two rows swap sort orders: if a has 10 and b has 20, a is sent 20 and b is sent 10.
        int soA = b.SortOrder, soB = a.SortOrder;

        _api.SetBearerToken(SessionContext.BearerToken);

        // Each body is the row's last loaded JSON with only sortOrder replaced, so its other
        // properties are sent back as they were loaded. The two PUT results are not inspected; the
        // reload afterwards shows whatever the server stored.
        await _api.PutJsonRawAsync($"/dynamic-fields/definitions/{a.FieldId}", InjectBusinessId(BuildUpdateBodyJson(a.Raw, soA), biz.Id)).ConfigureAwait(true);
        await _api.PutJsonRawAsync($"/dynamic-fields/definitions/{b.FieldId}", InjectBusinessId(BuildUpdateBodyJson(b.Raw, soB), biz.Id)).ConfigureAwait(true);

        await ReloadAsync().ConfigureAwait(true);

        // Re-select moved row
        if (_grid.DataSource is List<FieldRow> refreshed)
        {
            // After the reload the moved field sits at a new index, so it is found again by
            // FieldId, not by position.
            int newIdx = refreshed.FindIndex(r => r.FieldId == a.FieldId);
            if (newIdx >= 0 && newIdx < _grid.Rows.Count)
                _grid.Rows[newIdx].Selected = true;
        }
    }

    // ─── Helpers ─────────────────────────────────────────────────────────────

    private FieldRow? SelectedRow()
    {
        // MultiSelect is off, so at most one row is selected and the first entry is it.
        if (_grid.SelectedRows.Count == 0) return null;
        return _grid.SelectedRows[0].DataBoundItem as FieldRow;
    }

    private static string InjectBusinessId(string json, long businessId)
    {
        try
        {
            // JSON that parses to something other than an object, such as "[1]" or "null", is
            // replaced by a new object holding only businessId. Text that fails to parse is
            // returned unchanged by the catch.
            var node = JsonNode.Parse(json) as JsonObject ?? new JsonObject();
            node["businessId"] = businessId;
            return node.ToJsonString();
        }
        catch { return json; }
    }

    private static string BuildUpdateBodyJson(JsonElement raw, int sortOrder)
    {
        // No try here: raw came from an already parsed element, so its raw text parses again.
        var node = JsonNode.Parse(raw.GetRawText()) as JsonObject ?? new JsonObject();
        node["sortOrder"] = sortOrder;
        return node.ToJsonString();
    }

    // ─── Inner types ─────────────────────────────────────────────────────────

    private sealed class BusinessItem
    {
        /// <summary>
        /// Id and Name are the combo's ValueMember and DisplayMember; ToString also returns Name.
        /// </summary>
        public long Id { get; init; }
        public string Name { get; init; } = "";
        public override string ToString() => Name;
    }

    /// <summary>
    /// Grid row bound through the columns' DataPropertyName values; Raw keeps the full server
    /// element for the edit dialog and for reorder bodies.
    /// </summary>
    private sealed class FieldRow
    {
        public long FieldId { get; init; }
        public string FieldKey { get; init; } = "";
        public string Label { get; init; } = "";
        public string DataType { get; init; } = "";
        public string InputType { get; init; } = "";
        public bool IsMandatory { get; init; }
        public int SortOrder { get; init; }
        public bool IsActive { get; init; }
        public JsonElement Raw { get; init; }
    }
}
