/*
 * Windows Forms dialog that edits, per business and per role, which QR label sizes are enabled and
 * the default labels per row for each. LoadAsync fetches one business's whole configuration from
 * the access endpoint, rebuilds the in-memory business and role lists, refills both combo boxes
 * and binds the grid to the selected role. Grid rows carry their SizeCfg in Tag, so PushGridRow
 * writes edits straight into that model; switching roles only rebinds from it, so unsaved edits on
 * all roles survive a role switch but not a reload. SaveAsync sends every loaded role's settings
 * for the current business in one PUT, then reloads. The two suppress flags keep programmatic
 * refills from re-entering loads or row pushes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

public sealed class QrLabelSizeAccessForm : Form
{
    /// <summary>
    /// The bearer token is set on this client from the session before every GET and PUT.
    /// </summary>
    private readonly DorreViaApiClient _api;
    /// <summary>
    /// Business whose settings are shown; 0 means none, and Save refuses to send while it is not
    /// positive.
    /// </summary>
    private long _selectedBusinessId;
    /// <summary>
    /// Kept across reloads so LoadAsync can reselect the same role after Refresh or Save; it falls
    /// back to the first role when that id is no longer present.
    /// </summary>
    private int _selectedRoleId;
    /// <summary>
    /// Set while LoadAsync refills the business combo, so the SelectedIndexChanged handler does not
    /// start a second load from inside the first.
    /// </summary>
    private bool _suppressBiz;
    /// <summary>
    /// Set while BindGrid rebuilds rows, so CellValueChanged does not push half-built rows into the
    /// model.
    /// </summary>
    private bool _suppressGrid;

    /// <summary>
    /// Typeable with autocomplete over the list items; each item is a BizItem whose ToString
    /// supplies the text shown and matched.
    /// </summary>
    private readonly ComboBox _cmbBusiness = new()
    {
        DropDownStyle = ComboBoxStyle.DropDown,
        Width = 320,
        AutoCompleteMode = AutoCompleteMode.SuggestAppend,
        AutoCompleteSource = AutoCompleteSource.ListItems,
    };

    private readonly ComboBox _cmbRole = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        Width = 280,
    };

    private readonly DataGridView _grid = new()
    {
        AllowUserToAddRows = false,
        AllowUserToDeleteRows = false,
        AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
        RowHeadersVisible = false,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect,
        MultiSelect = false,
        Dock = DockStyle.Fill,
    };

    private readonly Label _hint = new()
    {
        AutoSize = true,
        MaximumSize = new System.Drawing.Size(720, 0),
        ForeColor = System.Drawing.Color.DimGray,
        Text =
            "Power users always see every label size. For other roles, enable only the sizes they may pick on the QR Code Generator. “Per row” is the default labels-per-row when that size is selected.",
    };

    /// <summary>
    /// Replaced as a whole by each successful load.
    /// </summary>
    private List<BizItem> _businesses = [];
    /// <summary>
    /// Each RoleCfg owns the SizeCfg objects that grid rows point to; the save body is built from
    /// this list, so it covers every role, not just the one shown.
    /// </summary>
    private List<RoleCfg> _roles = [];

    public QrLabelSizeAccessForm(DorreViaApiClient api)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        Text = "QR label sizes";
        Width = 860;
        Height = 640;
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new System.Drawing.Size(720, 480);

        var head = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            Padding = new Padding(10, 10, 10, 4),
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
        };
        head.Controls.Add(_hint);

        var row = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight };
        row.Controls.Add(new Label { Text = "Business", AutoSize = true, Padding = new Padding(0, 8, 8, 0) });
        row.Controls.Add(_cmbBusiness);
        row.Controls.Add(new Label { Text = "Role", AutoSize = true, Padding = new Padding(16, 8, 8, 0) });
        row.Controls.Add(_cmbRole);
        head.Controls.Add(row);

        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 48,
            Padding = new Padding(10, 8, 10, 8),
            FlowDirection = FlowDirection.LeftToRight,
        };
        var btnAll = new Button { Text = "Enable all", AutoSize = true, MinimumSize = new System.Drawing.Size(100, 32) };
        var btnNone = new Button { Text = "Disable all", AutoSize = true, MinimumSize = new System.Drawing.Size(100, 32) };
        var btnSave = new Button { Text = "Save", AutoSize = true, MinimumSize = new System.Drawing.Size(100, 32), Tag = "Primary" };
        var btnReload = new Button { Text = "Refresh", AutoSize = true, MinimumSize = new System.Drawing.Size(90, 32) };
        btnAll.Click += (_, _) => SetAll(true);
        btnNone.Click += (_, _) => SetAll(false);
        // ConfigureAwait(true) keeps the continuation on the UI thread, which the MessageBox and
        // control updates after the await require.
        btnSave.Click += async (_, _) => await SaveAsync().ConfigureAwait(true);
        // With no business chosen yet (id 0), null is passed so the server's reply decides which
        // business to show.
        btnReload.Click += async (_, _) =>
            await LoadAsync(_selectedBusinessId > 0 ? _selectedBusinessId : null).ConfigureAwait(true);
        actions.Controls.Add(btnSave);
        actions.Controls.Add(btnReload);
        actions.Controls.Add(btnAll);
        actions.Controls.Add(btnNone);

        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "SizeId", HeaderText = "Id", ReadOnly = true, FillWeight = 18 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Label", HeaderText = "Label size", ReadOnly = true, FillWeight = 45 });
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Enabled", HeaderText = "Enabled", FillWeight = 15 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "PerRow", HeaderText = "Per row", FillWeight = 15 });

        // The Fill grid is added before the Top and Bottom panels so it gets only the space left
        // between the header and the action bar.
        Controls.Add(_grid);
        Controls.Add(actions);
        Controls.Add(head);

        // Only a user's change of business reaches LoadAsync; typed text that matches no item does
        // not yield a BizItem and loads nothing.
        _cmbBusiness.SelectedIndexChanged += async (_, _) =>
        {
            if (_suppressBiz)
                return;
            if (_cmbBusiness.SelectedItem is BizItem bi)
            {
                await LoadAsync(bi.Id).ConfigureAwait(true);
            }
        };

        // No server call is needed here: the grid is rebound from the RoleCfg already loaded. This
        // also fires when LoadAsync sets SelectedIndex.
        _cmbRole.SelectedIndexChanged += (_, _) =>
        {
            if (_cmbRole.SelectedItem is RoleCfg rc)
            {
                _selectedRoleId = rc.RoleId;
                BindGrid();
            }
        };

        _grid.CellValueChanged += (_, e) =>
        {
            // Row index -1 is the header; changes made during BindGrid are masked by the flag.
            if (_suppressGrid || e.RowIndex < 0)
                return;
            PushGridRow(e.RowIndex);
        };

        // A checkbox cell otherwise stays in edit mode until focus leaves, so no CellValueChanged
        // would follow a click; committing on dirty sends each toggle to PushGridRow at once.
        _grid.CurrentCellDirtyStateChanged += (_, _) =>
        {
            if (_grid.IsCurrentCellDirty)
                _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };

        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        Load += async (_, _) =>
            await LoadAsync(null).ConfigureAwait(true);
    }

    /// <summary>
    /// Any failure, reported or thrown, leaves the previous lists and controls as they were, since
    /// they are only replaced after the reply is read successfully.
    /// </summary>
    private async Task LoadAsync(long? businessId)
    {
        try
        {
            _api.SetBearerToken(SessionContext.BearerToken);
            var q = new Dictionary<string, string>();
            // The pattern excludes both null and non-positive ids, so those send no query string
            // at all.
            if (businessId is > 0)
                q["businessId"] = businessId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);

            var res = await _api
                .GetAsync(
                    "/qr-label-sizes/access",
                    cancellationToken: default,
                    query: q.Count > 0 ? q : null)
                .ConfigureAwait(true);

            if (!res.Success || res.Data is not { } root)
            {
                MessageBox.Show(
                    this,
                    string.IsNullOrWhiteSpace(res.Message) ? "Load failed." : res.Message,
                    Text,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            _businesses = [];
            if (root.TryGetProperty("businesses", out var bizArr) && bizArr.ValueKind == JsonValueKind.Array)
            {
                foreach (var b in bizArr.EnumerateArray())
                {
                    _businesses.Add(new BizItem
                    {
                        Id = StickerTemplateUiHelper.ReadLong(b, "businessId"),
                        Name = StickerTemplateUiHelper.ReadStr(b, "businessName"),
                    });
                }
            }

            // Example: a reply with businessId 7 selects 7; without a numeric businessId but with
            // businesses 12 and 30 it falls back to 12; with neither it is 0.
            _selectedBusinessId = root.TryGetProperty("businessId", out var sbid) && sbid.ValueKind == JsonValueKind.Number
                ? sbid.GetInt64()
                : (_businesses.FirstOrDefault()?.Id ?? 0);

            _roles = [];
            if (root.TryGetProperty("roles", out var rolesArr) && rolesArr.ValueKind == JsonValueKind.Array)
            {
                foreach (var r in rolesArr.EnumerateArray())
                {
                    // Both camelCase and PascalCase keys are tried; a role with no positive id
                    // under either is skipped entirely, sizes included.
                    var roleId = (int)StickerTemplateUiHelper.ReadLong(r, "roleId");
                    if (roleId <= 0)
                        roleId = (int)StickerTemplateUiHelper.ReadLong(r, "RoleId");
                    if (roleId <= 0)
                        continue;
                    var roleName = StickerTemplateUiHelper.ReadStr(r, "roleName");
                    if (string.IsNullOrWhiteSpace(roleName))
                        roleName = StickerTemplateUiHelper.ReadStr(r, "RoleName");
                    if (string.IsNullOrWhiteSpace(roleName))
                        roleName = $"Role #{roleId}";
                    var role = new RoleCfg { RoleId = roleId, RoleName = roleName };
                    if (r.TryGetProperty("sizes", out var sizesArr) && sizesArr.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var s in sizesArr.EnumerateArray())
                        {
                            // A size with no enabled field counts as enabled; with one, only JSON
                            // true or the number 1 enable it, so false, 0, 2 or a string all
                            // disable it.
                            var enabled = true;
                            if (s.TryGetProperty("enabled", out var en))
                                enabled = en.ValueKind == JsonValueKind.True ||
                                          (en.ValueKind == JsonValueKind.Number && en.GetInt32() == 1);
                            // Missing or non-numeric values give 1; numbers go through the same
                            // ClampLabelsPerRow call that PushGridRow uses for typed values.
                            var perRow = 1;
                            if (s.TryGetProperty("defaultLabelsPerRow", out var pr) && pr.ValueKind == JsonValueKind.Number)
                                perRow = QrLabelSizes.ClampLabelsPerRow(pr.GetInt32(), 1);
                            role.Sizes.Add(new SizeCfg
                            {
                                Id = StickerTemplateUiHelper.ReadStr(s, "id"),
                                Label = StickerTemplateUiHelper.ReadStr(s, "label"),
                                Enabled = enabled,
                                DefaultLabelsPerRow = perRow,
                            });
                        }
                    }

                    _roles.Add(role);
                }
            }

            _suppressBiz = true;
            try
            {
                _cmbBusiness.Items.Clear();
                foreach (var b in _businesses)
                    _cmbBusiness.Items.Add(b);
                // If the selected id is not in the list, index 0 is shown while
                // _selectedBusinessId keeps the reply's id.
                var bizIdx = 0;
                for (var i = 0; i < _cmbBusiness.Items.Count; i++)
                {
                    if (_cmbBusiness.Items[i] is BizItem bi && bi.Id == _selectedBusinessId)
                    {
                        bizIdx = i;
                        break;
                    }
                }

                if (_cmbBusiness.Items.Count > 0)
                    _cmbBusiness.SelectedIndex = bizIdx;
            }
            finally
            {
                _suppressBiz = false;
            }

            _cmbRole.BeginUpdate();
            try
            {
                _cmbRole.Items.Clear();
                foreach (var r in _roles)
                    _cmbRole.Items.Add(r);
                if (_roles.Count > 0)
                {
                    // Keeps the previously shown role when it still exists; otherwise the first
                    // role, and the id is rewritten to match.
                    var ri = _roles.FindIndex(x => x.RoleId == _selectedRoleId);
                    if (ri < 0)
                        ri = 0;
                    _cmbRole.SelectedIndex = ri;
                    _selectedRoleId = _roles[ri].RoleId;
                }
                else
                {
                    _selectedRoleId = 0;
                }
            }
            finally
            {
                _cmbRole.EndUpdate();
            }

            // Runs even when no roles came back, so a stale grid from the previous business is
            // cleared.
            BindGrid();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Returns null only when no roles are loaded; a stale id falls back to the first role.
    /// </summary>
    private RoleCfg? CurrentRole() =>
        _roles.FirstOrDefault(r => r.RoleId == _selectedRoleId) ?? _roles.FirstOrDefault();

    /// <summary>
    /// Rows are rebuilt rather than edited in place; each row's Tag is the same SizeCfg instance
    /// held in _roles, which is how PushGridRow reaches the model.
    /// </summary>
    private void BindGrid()
    {
        var role = CurrentRole();
        _suppressGrid = true;
        try
        {
            _grid.Rows.Clear();
            // Returning inside the try still runs the finally, so the flag is cleared.
            if (role is null)
                return;
            foreach (var s in role.Sizes)
            {
                var idx = _grid.Rows.Add(s.Id, s.Label, s.Enabled, s.DefaultLabelsPerRow);
                _grid.Rows[idx].Tag = s;
            }
        }
        finally
        {
            _suppressGrid = false;
        }
    }

    /// <summary>
    /// Copies one row's cells into its SizeCfg. Example: typing "abc" over 3 fails to parse, keeps
    /// 3 in the model and puts 3 back in the cell; typing "5" parses and stores the clamped result.
    /// </summary>
    private void PushGridRow(int rowIndex)
    {
        if (rowIndex < 0 || rowIndex >= _grid.Rows.Count)
            return;
        if (_grid.Rows[rowIndex].Tag is not SizeCfg row)
            return;
        // A null cell reads as unchecked.
        row.Enabled = Convert.ToBoolean(_grid.Rows[rowIndex].Cells["Enabled"].Value ?? false);
        // The cell holds an int after binding and text after a user edit; Convert.ToString covers
        // both before parsing.
        if (int.TryParse(Convert.ToString(_grid.Rows[rowIndex].Cells["PerRow"].Value), out var pr))
            row.DefaultLabelsPerRow = QrLabelSizes.ClampLabelsPerRow(pr, 1);
        // The cell is written whether or not parsing succeeded, so the grid always shows the value
        // that will be saved. Mono raises CellValueChanged for every write of a new boxed value,
        // even an equal one (.NET only when it differs), so an equal value is not written again:
        // that write re-entered this method without end and overflowed the stack.
        if (!Equals(_grid.Rows[rowIndex].Cells["PerRow"].Value, row.DefaultLabelsPerRow))
            _grid.Rows[rowIndex].Cells["PerRow"].Value = row.DefaultLabelsPerRow;
    }

    /// <summary>
    /// Changes only the role shown, in the model first, then rebinds so the checkboxes follow it.
    /// </summary>
    private void SetAll(bool enabled)
    {
        var role = CurrentRole();
        if (role is null)
            return;
        foreach (var s in role.Sizes)
            s.Enabled = enabled;
        BindGrid();
    }

    private async Task SaveAsync()
    {
        if (_selectedBusinessId <= 0)
        {
            MessageBox.Show(this, "Select a business.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Every row is pushed once more so the model matches the grid cells before the body is
        // built.
        foreach (DataGridViewRow gr in _grid.Rows)
        {
            if (gr.Index >= 0)
                PushGridRow(gr.Index);
        }

        // One request carries all loaded roles of one business, each with its full size list, not
        // only the sizes that changed.
        var body = new
        {
            businessId = _selectedBusinessId,
            items = _roles.Select(r => new
            {
                roleId = r.RoleId,
                sizes = r.Sizes.Select(s => new
                {
                    sizeId = s.Id,
                    enabled = s.Enabled,
                    defaultLabelsPerRow = s.DefaultLabelsPerRow,
                }).ToList(),
            }).ToList(),
        };

        try
        {
            _api.SetBearerToken(SessionContext.BearerToken);
            var res = await _api.PutJsonAsync("/qr-label-sizes/access", body).ConfigureAwait(true);
            if (!res.Success)
            {
                MessageBox.Show(
                    this,
                    string.IsNullOrWhiteSpace(res.Message) ? "Save failed." : res.Message,
                    Text,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            MessageBox.Show(this, "Saved. Non–power-user roles will only see enabled sizes.", Text,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            // The reload shows what the server stored and, through _selectedRoleId, keeps the same
            // role selected.
            await LoadAsync(_selectedBusinessId).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Only the ToString result is displayed; Id is what loads and saves use.
    /// </summary>
    private sealed class BizItem
    {
        public long Id { get; set; }

        public string Name { get; set; } = "";

        public override string ToString() => Name;
    }

    /// <summary>
    /// ToString falls back to "Role #id" when the name is blank, matching the fallback used while
    /// loading.
    /// </summary>
    private sealed class RoleCfg
    {
        public int RoleId { get; set; }

        public string RoleName { get; set; } = "";

        public List<SizeCfg> Sizes { get; set; } = [];

        public override string ToString() =>
            string.IsNullOrWhiteSpace(RoleName) ? $"Role #{RoleId}" : RoleName;
    }

    /// <summary>
    /// Mutable on purpose: the grid, SetAll and PushGridRow all edit the same instance that
    /// SaveAsync later serialises, with Id sent as sizeId.
    /// </summary>
    private sealed class SizeCfg
    {
        public string Id { get; set; } = "";

        public string Label { get; set; } = "";

        public bool Enabled { get; set; }

        public int DefaultLabelsPerRow { get; set; } = 1;
    }
}
