/*
 * Edits one business's dashboard settings: the maximum date range, the order of features, and
 * which features each role sees, with optional validity dates. LoadAsync fetches everything from
 * GET /dashboard/settings and rebuilds every list and control, both when the form opens and
 * whenever another business is picked. The grid shows one role at a time, so
 * PersistCurrentRoleFeatures copies grid edits back into the matching RoleCfg before the role
 * changes and before saving. SaveAsync checks the data, then sends all roles and the full feature
 * order back with PUT. The two suppress flags stop the form's own control updates from triggering
 * reloads or writes back.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>Dashboard feature visibility, order, and max range per role.</summary>
public sealed class DashboardSettingsForm : Form
{
    private readonly DorreViaApiClient _api;
    private readonly ComboBox _cmbBusiness = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        Width = 320,
        AutoCompleteMode = AutoCompleteMode.SuggestAppend,
        AutoCompleteSource = AutoCompleteSource.ListItems
    };

    private readonly ComboBox _cmbMax = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
    private readonly ComboBox _cmbRole = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 280 };
    private readonly ListBox _orderList = new() { Width = 420, Height = 160, IntegralHeight = false };

    private readonly DataGridView _grid = new()
    {
        AllowUserToAddRows = false,
        AllowUserToDeleteRows = false,
        AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
        RowHeadersVisible = false,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect,
        MultiSelect = false,
        Dock = DockStyle.Fill
    };

    /// <summary>
    /// Its MaximumSize width of 680 with height 0 lets the AutoSize label wrap its long text onto
    /// more lines instead of growing wider.
    /// </summary>
    private readonly Label _hint = new() { AutoSize = true, MaximumSize = new Size(680, 0), ForeColor = Color.DimGray, Text = "Select a business, then set max range, feature order, and role toggles. “1 day” locks users to today’s date only. Optional Valid From / Valid To limits when a feature appears. Leave blank for open-ended." };

    /// <summary>
    /// These lists are the in-memory copy that SaveAsync serializes; _roles must stay index-aligned
    /// with _cmbRole.Items, because role lookup uses the combo's SelectedIndex.
    /// </summary>
    private List<BizItem> _businesses = new();
    private List<RoleCfg> _roles = new();
    private List<FeatureOrderItem> _featureOrder = new();
    /// <summary>
    /// Zero means nothing is selected; SaveAsync refuses to send while this is not positive.
    /// </summary>
    private long _selectedBusinessId;
    private int _selectedRoleId;
    /// <summary>
    /// _suppressBiz stops the business combo handler from reloading while LoadAsync refills that
    /// combo; _suppressGrid stops PersistCurrentRoleFeatures while the grid is being rebuilt.
    /// </summary>
    private bool _suppressBiz;
    private bool _suppressGrid;

    public DashboardSettingsForm(DorreViaApiClient api)
    {
        _api = api;
        Text = "Dashboard settings";
        Width = 760;
        Height = 760;
        MinimumSize = new Size(680, 600);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;

        TableLayoutPanel layout = new() { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(12), AutoScroll = true };
        // Twelve auto-sized rows hold the stacked controls, a percent row takes the spare height,
        // and a final auto row holds the action buttons.
        for (int i = 0; i < 12; i++)
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        int r = 0;
        layout.Controls.Add(new Label { Text = "Business", Font = new Font(Font, FontStyle.Bold), AutoSize = true }, 0, r++);
        layout.Controls.Add(_cmbBusiness, 0, r++);
        layout.Controls.Add(_hint, 0, r++);
        layout.Controls.Add(new Label { Text = "Max date range", Font = new Font(Font, FontStyle.Bold), AutoSize = true, Padding = new Padding(0, 8, 0, 0) }, 0, r++);
        layout.Controls.Add(_cmbMax, 0, r++);
        layout.Controls.Add(new Label { Text = "Feature display order", Font = new Font(Font, FontStyle.Bold), AutoSize = true, Padding = new Padding(0, 8, 0, 0) }, 0, r++);
        FlowLayoutPanel orderPanel = new() { AutoSize = true, WrapContents = false };
        orderPanel.Controls.Add(_orderList);
        FlowLayoutPanel orderButtons = new() { FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(8, 0, 0, 0) };
        Button btnUp = new() { Text = "Move up", AutoSize = true, MinimumSize = new Size(90, 32) };
        Button btnDown = new() { Text = "Move down", AutoSize = true, MinimumSize = new Size(90, 32) };
        btnUp.Click += (_, _) => MoveOrder(-1);
        btnDown.Click += (_, _) => MoveOrder(1);
        orderButtons.Controls.Add(btnUp);
        orderButtons.Controls.Add(btnDown);
        orderPanel.Controls.Add(orderButtons);
        layout.Controls.Add(orderPanel, 0, r++);
        layout.Controls.Add(new Label { Text = "Features by role", Font = new Font(Font, FontStyle.Bold), AutoSize = true, Padding = new Padding(0, 8, 0, 0) }, 0, r++);
        layout.Controls.Add(_cmbRole, 0, r++);
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Code", HeaderText = "Code", ReadOnly = true, FillWeight = 18 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Label", HeaderText = "Feature", ReadOnly = true, FillWeight = 34 });
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Enabled", HeaderText = "On", FillWeight = 10 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "ValidFrom", HeaderText = "Valid from (yyyy-MM-dd)", FillWeight = 19 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "ValidTo", HeaderText = "Valid to (yyyy-MM-dd)", FillWeight = 19 });
        Panel gridHost = new() { Height = 240, Dock = DockStyle.Top };
        gridHost.Controls.Add(_grid);
        layout.Controls.Add(gridHost, 0, r++);

        FlowLayoutPanel actions = new() { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
        Button save = new() { Text = "Save", AutoSize = true, Tag = "Primary", MinimumSize = new Size(100, 36) };
        Button close = new() { Text = "Close", AutoSize = true, MinimumSize = new Size(90, 36) };
        close.Click += (_, _) => Close();
        // ConfigureAwait(true) keeps the code after the await on the UI thread, where SaveAsync
        // shows message boxes; the other awaits in this form use it for the same reason.
        save.Click += async (_, _) => await SaveAsync().ConfigureAwait(true);
        actions.Controls.Add(save);
        actions.Controls.Add(close);
        layout.Controls.Add(actions, 0, r);

        Controls.Add(layout);
        // Picking a business reloads the whole form for that id, which replaces all in-memory
        // edits; the same-id check skips a reload when the selection did not really change.
        _cmbBusiness.SelectedIndexChanged += async (_, _) =>
        {
            if (_suppressBiz) return;
            if (_cmbBusiness.SelectedItem is not BizItem b) return;
            if (b.Id == _selectedBusinessId) return;
            await LoadAsync(b.Id).ConfigureAwait(true);
        };
        // The grid rows are first written into the role that was showing, because _selectedRoleId
        // still names it until BindFeaturesForSelectedRole loads the new role's rows.
        _cmbRole.SelectedIndexChanged += (_, _) =>
        {
            PersistCurrentRoleFeatures();
            BindFeaturesForSelectedRole();
        };
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        // The first load passes no business id, so the server's own businessId (or the first
        // listed business) decides which one is shown.
        Load += async (_, _) => await LoadAsync().ConfigureAwait(true);
    }

    private sealed class BizItem
    {
        public long Id { get; set; }
        public string Name { get; set; } = "";
        public override string ToString() => Name;
    }

    private sealed class FeatureOrderItem
    {
        public string Code { get; set; } = "";
        public string Label { get; set; } = "";
        public override string ToString() => $"{Code}  —  {Label}";
    }

    private sealed class FeatureCfg
    {
        public string Code { get; set; } = "";
        public string Label { get; set; } = "";
        public bool Enabled { get; set; }
        public DateTime? ValidFrom { get; set; }

        public DateTime? ValidTo { get; set; }
    }

    private sealed class RoleCfg
    {
        public int RoleId { get; set; }
        public string RoleName { get; set; } = "";
        public List<FeatureCfg> Features { get; set; } = new();
    }

    private sealed class RangeOpt
    {
        public int Days { get; set; }
        public string Label { get; set; } = "";
        public override string ToString() => Label;
    }

    /// <summary>
    /// Sends businessId as a query value only when a positive id was asked for; on failure it shows
    /// the server message and leaves every control unchanged.
    /// </summary>
    private async Task LoadAsync(long? preferredBusinessId = null)
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        Dictionary<string, string>? q = preferredBusinessId is > 0
            ? new Dictionary<string, string> { ["businessId"] = preferredBusinessId.Value.ToString() }
            : null;
        var resp = await _api.GetAsync("/dashboard/settings", query: q).ConfigureAwait(true);
        if (!resp.Success || resp.Data is null)
        {
            MessageBox.Show(this, resp.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        JsonElement root = resp.Data.Value;
        // Setting SelectedItem below fires SelectedIndexChanged; the flag makes that handler
        // return, so refilling the list cannot start a second load.
        _suppressBiz = true;
        try
        {
            _businesses.Clear();
            _cmbBusiness.Items.Clear();
            BizItem? selected = null;
            // The business to select is the requested id if one was passed, otherwise the
            // response's businessId, otherwise 0; for example LoadAsync(42) selects business 42
            // even if the response names another.
            long api = preferredBusinessId ?? (root.TryGetProperty("businessId", out JsonElement bid) && bid.TryGetInt64(out long bv) ? bv : 0);
            if (root.TryGetProperty("businesses", out JsonElement bizzes) && bizzes.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement el in bizzes.EnumerateArray())
                {
                    long id = el.TryGetProperty("businessId", out JsonElement ib) && ib.TryGetInt64(out long iv) ? iv : 0;
                    string name = el.TryGetProperty("businessName", out JsonElement n) && n.ValueKind == JsonValueKind.String
                        ? n.GetString() ?? ""
                        : $"Business #{id}";
                    // Entries with a missing or non-positive id are dropped, so every BizItem has
                    // a usable Id.
                    if (id <= 0) continue;
                    BizItem item = new() { Id = id, Name = name };
                    _businesses.Add(item);
                    _cmbBusiness.Items.Add(item);
                    if (api > 0 && id == api) selected = item;
                }
            }
            // If the wanted id is not in the list, the first business is selected instead, and
            // _selectedBusinessId follows it.
            if (selected is null && _cmbBusiness.Items.Count > 0)
                selected = (BizItem)_cmbBusiness.Items[0]!;
            if (selected is not null)
            {
                _cmbBusiness.SelectedItem = selected;
                _selectedBusinessId = selected.Id;
            }
        }
        finally
        {
            _suppressBiz = false;
        }

        _cmbMax.Items.Clear();
        // When maxRangeDays is missing the form looks for a 7-day option; if no option has the
        // current value, the first option is selected further down.
        int maxDays = 7;
        if (root.TryGetProperty("maxRangeDays", out JsonElement maxEl) && maxEl.ValueKind == JsonValueKind.Number)
            maxDays = maxEl.GetInt32();
        if (root.TryGetProperty("maxRangeOptions", out JsonElement opts) && opts.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement el in opts.EnumerateArray())
            {
                int d = el.TryGetProperty("days", out JsonElement dd) && dd.TryGetInt32(out int dv) ? dv : 0;
                string label = el.TryGetProperty("label", out JsonElement lab) && lab.ValueKind == JsonValueKind.String
                    ? lab.GetString() ?? ""
                    : $"{d} days";
                // Options with zero or negative days, including those without a readable days
                // value, are skipped.
                if (d <= 0) continue;
                RangeOpt ro = new() { Days = d, Label = label };
                _cmbMax.Items.Add(ro);
                if (d == maxDays)
                    _cmbMax.SelectedItem = ro;
            }
        }

        if (_cmbMax.SelectedItem is null && _cmbMax.Items.Count > 0)
            _cmbMax.SelectedIndex = 0;

        _featureOrder.Clear();
        _orderList.Items.Clear();
        if (root.TryGetProperty("featureOrder", out JsonElement features) && features.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement el in features.EnumerateArray())
            {
                // Codes are upper-cased so later case-insensitive lookups and the saved payload
                // use one spelling; blank codes are skipped, and a missing label falls back to the
                // code.
                string code = el.TryGetProperty("code", out JsonElement c) && c.ValueKind == JsonValueKind.String ? (c.GetString() ?? "").ToUpperInvariant() : "";
                string label = el.TryGetProperty("label", out JsonElement l) && l.ValueKind == JsonValueKind.String ? l.GetString() ?? code : code;
                if (code.Length == 0) continue;
                FeatureOrderItem fi = new() { Code = code, Label = label };
                _featureOrder.Add(fi);
                _orderList.Items.Add(fi);
            }
        }

        // Reset before the role combo is refilled, so a SelectedIndexChanged during the refill
        // cannot write the old grid into a role.
        _selectedRoleId = 0;
        _roles.Clear();
        _cmbRole.Items.Clear();
        if (root.TryGetProperty("roles", out JsonElement roles) && roles.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement re in roles.EnumerateArray())
            {
                RoleCfg rc = new()
                {
                    RoleId = re.TryGetProperty("roleId", out JsonElement ri) && ri.TryGetInt32(out int riv) ? riv : 0,
                    RoleName = re.TryGetProperty("roleName", out JsonElement rn) && rn.ValueKind == JsonValueKind.String ? rn.GetString() ?? "" : ""
                };
                // A role without a positive roleId is skipped together with all of its features,
                // which keeps the role combo and _roles the same length.
                if (rc.RoleId <= 0) continue;
                if (re.TryGetProperty("features", out JsonElement feats) && feats.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement fe in feats.EnumerateArray())
                    {
                        string code = fe.TryGetProperty("code", out JsonElement c) && c.ValueKind == JsonValueKind.String ? (c.GetString() ?? "").ToUpperInvariant() : "";
                        string label = fe.TryGetProperty("label", out JsonElement l) && l.ValueKind == JsonValueKind.String ? l.GetString() ?? code : code;
                        // Enabled is true for JSON true or any non-zero integer, for example 1;
                        // false, 0, strings or a missing value all give false.
                        bool on = fe.TryGetProperty("enabled", out JsonElement en) && (en.ValueKind == JsonValueKind.True ||
                            (en.ValueKind == JsonValueKind.Number && en.TryGetInt32(out int num) && num != 0));
                        if (code.Length == 0) continue;
                        rc.Features.Add(new FeatureCfg
                        {
                            Code = code,
                            Label = label,
                            Enabled = on,
                            ValidFrom = ReadDate(fe, "validFrom"),
                            ValidTo = ReadDate(fe, "validTo")
                        });
                    }
                }
                _roles.Add(rc);
                // The combo shows plain strings, so the matching RoleCfg is always found by index
                // in _roles, never from the item itself.
                _cmbRole.Items.Add($"{rc.RoleName} (#{rc.RoleId})");
            }
        }

        if (_cmbRole.Items.Count > 0)
            _cmbRole.SelectedIndex = 0;
        else
        {
            _selectedRoleId = 0;
            _grid.Rows.Clear();
        }

        // Called in every case so the grid shows role 0's features, or stays empty when there are
        // no roles.
        BindFeaturesForSelectedRole();
    }

    /// <summary>
    /// Swaps the selected feature with its neighbour in _featureOrder and rebuilds the list from
    /// it; for example with item 2 selected, MoveOrder(-1) swaps items 1 and 2 and selects item 1.
    /// A move past either end, or with nothing selected, does nothing.
    /// </summary>
    private void MoveOrder(int delta)
    {
        int i = _orderList.SelectedIndex;
        if (i < 0) return;
        int j = i + delta;
        if (j < 0 || j >= _featureOrder.Count) return;
        (_featureOrder[i], _featureOrder[j]) = (_featureOrder[j], _featureOrder[i]);
        _orderList.Items.Clear();
        foreach (FeatureOrderItem it in _featureOrder)
            _orderList.Items.Add(it);
        _orderList.SelectedIndex = j;
    }

    /// <summary>
    /// Only the first ten characters are parsed as yyyy-MM-dd, so a value that also has a time part
    /// keeps just its date; shorter or unparsable strings give null, meaning open-ended.
    /// </summary>
    private static DateTime? ReadDate(JsonElement f, string name)
    {
        if (!f.TryGetProperty(name, out JsonElement d) || d.ValueKind != JsonValueKind.String)
            return null;
        string s = (d.GetString() ?? "").Trim();
        if (s.Length < 10) return null;
        return DateTime.TryParseExact(s[..10], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime pd) ? pd.Date : null;
    }

    private void PersistCurrentRoleFeatures()
    {
        // Does nothing while the grid is being rebuilt or when no role is shown, so rows cannot be
        // written into the wrong role.
        if (_selectedRoleId <= 0 || _suppressGrid) return;
        RoleCfg? role = _roles.FirstOrDefault(r => r.RoleId == _selectedRoleId);
        if (role is null) return;
        // Commits a cell that is still being edited, so a just-typed date or a just-ticked box is
        // read below.
        _grid.EndEdit();
        // Codes must be unique within a role, because ToDictionary throws on a duplicate key; grid
        // rows whose code is not in the role are ignored.
        Dictionary<string, FeatureCfg> byCode = role.Features.ToDictionary(f => f.Code, StringComparer.OrdinalIgnoreCase);
        foreach (DataGridViewRow row in _grid.Rows)
        {
            if (row.IsNewRow) continue;
            string code = Convert.ToString(row.Cells["Code"].Value)?.Trim().ToUpperInvariant() ?? "";
            if (code.Length == 0) continue;
            if (!byCode.TryGetValue(code, out FeatureCfg? f)) continue;
            // Anything other than a boolean true, such as null from an untouched cell, counts as
            // disabled.
            f.Enabled = row.Cells["Enabled"].Value is true || (row.Cells["Enabled"].Value is bool b && b);
            f.ValidFrom = ParseGridDate(row.Cells["ValidFrom"].Value);
            f.ValidTo = ParseGridDate(row.Cells["ValidTo"].Value);
        }
    }

    /// <summary>
    /// Exact yyyy-MM-dd is tried first, then the current culture's date format; text that matches
    /// neither becomes null, so invalid input turns into an open-ended date rather than an error.
    /// </summary>
    private static DateTime? ParseGridDate(object? value)
    {
        if (value is null || value is DBNull) return null;
        if (value is DateTime dt) return dt.Date;
        string s = Convert.ToString(value)?.Trim() ?? "";
        if (s.Length == 0) return null;
        if (DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime p))
            return p.Date;
        if (DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.None, out DateTime p2))
            return p2.Date;
        return null;
    }

    /// <summary>
    /// A null date stays null, so the API receives JSON null for an open-ended bound.
    /// </summary>
    private static string? FormatApiDate(DateTime? d) =>
        d is null ? null : d.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private void BindFeaturesForSelectedRole()
    {
        // Saves the outgoing role's edits before the rows are cleared; the flag set next then
        // blocks any further writes until the new rows are in place.
        PersistCurrentRoleFeatures();
        _suppressGrid = true;
        try
        {
            _grid.Rows.Clear();
            int idx = _cmbRole.SelectedIndex;
            // A selection index outside _roles leaves the grid empty and clears _selectedRoleId,
            // so later persists do nothing.
            if (idx < 0 || idx >= _roles.Count)
            {
                _selectedRoleId = 0;
                return;
            }

            RoleCfg role = _roles[idx];
            _selectedRoleId = role.RoleId;
            foreach (FeatureCfg f in role.Features)
            {
                // Dates are shown in the same yyyy-MM-dd form that ParseGridDate tries first, so
                // an unchanged cell reads back to the same date.
                _grid.Rows.Add(f.Code, f.Label, f.Enabled, FormatApiDate(f.ValidFrom) ?? "", FormatApiDate(f.ValidTo) ?? "");
            }
        }
        finally
        {
            _suppressGrid = false;
        }
    }

    private async Task SaveAsync()
    {
        // Captures the visible role's pending grid edits; edits to other roles were already
        // written back when their role was switched away.
        PersistCurrentRoleFeatures();
        if (_selectedBusinessId <= 0)
        {
            MessageBox.Show(this, "Select a business.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        if (_cmbMax.SelectedItem is not RangeOpt range)
        {
            MessageBox.Show(this, "Select a max date range.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // A date pair is checked only when both ends are set; the first feature with From after To
        // stops the save and is named in the message.
        foreach (RoleCfg role in _roles)
            foreach (FeatureCfg f in role.Features)
            {
                if (f.ValidFrom is null || f.ValidTo is null) continue;
                if (f.ValidFrom.Value.Date > f.ValidTo.Value.Date)
                {
                    MessageBox.Show(this, $"{f.Code}: Valid From cannot be after Valid To.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }

        // All roles are sent, not only the visible one, and sortOrder is each feature's position
        // in the list; for example a list A, B, C sends A=0, B=1, C=2.
        object body = new
        {
            businessId = _selectedBusinessId,
            maxRangeDays = range.Days,
            featureOrder = _featureOrder.Select((f, i) => new { code = f.Code, sortOrder = i }).ToList(),
            roles = _roles.Select(r => new
            {
                roleId = r.RoleId,
                features = r.Features.Select(f => new
                {
                    code = f.Code,
                    enabled = f.Enabled,
                    validFrom = FormatApiDate(f.ValidFrom),
                    validTo = FormatApiDate(f.ValidTo)
                }).ToList()
            }).ToList()
        };

        _api.SetBearerToken(SessionContext.BearerToken);
        // The business id is sent both in the body and as a query value; a successful save leaves
        // the form's state as it is, without a reload.
        Dictionary<string, string>? q = _selectedBusinessId > 0
            ? new Dictionary<string, string> { ["businessId"] = _selectedBusinessId.ToString() }
            : null;
        var resp = await _api.PutJsonAsync("/dashboard/settings", body, query: q).ConfigureAwait(true);
        if (!resp.Success)
        {
            MessageBox.Show(this, resp.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        MessageBox.Show(this, "Dashboard settings saved.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
}
