/*
 * Lists pending business sign-up requests from the admin API in a grid and lets the admin approve
 * or reject each one. The Load event and the Refresh button call ReloadAsync, which fetches the
 * request list and binds its "items" array to the grid. A click in an action column goes through
 * OnCellClickAsync to ResolveAsync. Rejecting asks for yes/no confirmation, while approving first
 * opens a modal dialog built by TryCollectApproveOptionsAsync, which loads businesses and their
 * roles and collects a source role plus four numeric limits. Either path posts to the resolve
 * endpoint and reloads the list only when the server reports success.
 */
using System.Data;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>
/// System admin approves or declines businesses created through the sign-up window.
/// </summary>
public sealed class BusinessRegistrationApprovalForm : System.Windows.Forms.Form
{
    private readonly DorreViaApiClient _api;
    private readonly System.Windows.Forms.DataGridView _grid = new();

    public BusinessRegistrationApprovalForm(DorreViaApiClient api)
    {
        _api = api;
        Text = "Business Registration Approvals";
        Width = 1200;
        Height = 640;
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;

        var toolbar = new System.Windows.Forms.FlowLayoutPanel { Dock = System.Windows.Forms.DockStyle.Top, AutoSize = true, Padding = new System.Windows.Forms.Padding(8) };
        var refreshBtn = new System.Windows.Forms.Button { Text = "Refresh", AutoSize = true };
        // ConfigureAwait(true) resumes on the UI thread, which the grid and message boxes touched
        // after the await require.
        refreshBtn.Click += async (_, _) => await ReloadAsync().ConfigureAwait(true);
        toolbar.Controls.Add(refreshBtn);
        toolbar.Controls.Add(new System.Windows.Forms.Label
        {
            Text = "Approving creates the business, copies the role you select for the initial administrator, and seeds SP1 + SP2. Plan limits can be set on approve.",
            AutoSize = true,
            Padding = new System.Windows.Forms.Padding(12, 8, 0, 0),
        });

        _grid.Dock = System.Windows.Forms.DockStyle.Fill;
        // The grid as a whole stays editable so action cells respond to clicks, and each rebind
        // marks the data columns read-only again through SetDataColumnsReadOnly.
        _grid.ReadOnly = false;
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
        _grid.MultiSelect = false;
        _grid.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
        _grid.CellContentClick += async (_, e) => await OnCellClickAsync(e).ConfigureAwait(true);
        _grid.DataBindingComplete += (_, _) =>
        {
            DataGridViewPresentationHelper.ApplyFriendlyHeaders(_grid);
            DataGridViewPresentationHelper.HideTechnicalColumns(_grid, "BusinessRegistrationRequestId", false);
            GridActionColumnHelper.EnsureApproveRejectColumns(_grid);
            GridActionColumnHelper.SetDataColumnsReadOnly(_grid, true);
        };

        // Adds the per-IP limit panel for the "businessRegistration" key, with its own label text.
        var limitsPanel = RegistrationLimitsUi.Create(_api, "businessRegistration", "Business registrations per IP");
        limitsPanel.Dock = System.Windows.Forms.DockStyle.Top;

        // WinForms docks the most recently added control against the edge first, so the toolbar
        // sits topmost, the limits panel below it, and the grid fills the rest.
        Controls.Add(_grid);
        Controls.Add(limitsPanel);
        Controls.Add(toolbar);
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        GridScreenWidthHelper.ApplyForStandardGridScreen(this, System.Windows.Forms.Padding.Empty, toolbar);
        // Loading waits for the Load event rather than the constructor, so the form exists as the
        // owner of any warning box.
        Load += async (_, _) => await ReloadAsync().ConfigureAwait(true);
    }

    private async Task ReloadAsync()
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        var response = await _api.GetAsync("/admin/business-registration-requests").ConfigureAwait(true);
        if (!response.Success)
        {
            // On failure the grid keeps whatever rows it already shows.
            System.Windows.Forms.MessageBox.Show(this, response.Message, Text, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            return;
        }

        // If Data is null or has no "items" property, DataSource becomes null and the grid is
        // emptied.
        _grid.DataSource = response.Data?.TryGetProperty("items", out var items) == true ? JsonGridHelper.JsonArrayToDataTable(items) : null;
    }

    private async Task OnCellClickAsync(System.Windows.Forms.DataGridViewCellEventArgs e)
    {
        // Header cells report an index of -1, so clicks on them are ignored.
        if (e.RowIndex < 0 || e.ColumnIndex < 0)
        {
            return;
        }

        if (!GridActionColumnHelper.TryGetRowData(_grid, e.RowIndex, out var row))
        {
            return;
        }

        // Clicks in any column other than the two action columns fall through and do nothing.
        var column = _grid.Columns[e.ColumnIndex].Name;
        if (column == "__cb_approve")
        {
            await ResolveAsync(row, approve: true).ConfigureAwait(true);
        }
        else if (column == "__cb_reject")
        {
            await ResolveAsync(row, approve: false).ConfigureAwait(true);
        }
    }

    private async Task ResolveAsync(DataRow row, bool approve)
    {
        // A missing, non-numeric, zero or negative request id ends the action with no message.
        if (!row.Table.Columns.Contains("BusinessRegistrationRequestId") ||
            !long.TryParse(row["BusinessRegistrationRequestId"]?.ToString(), out var requestId) ||
            requestId <= 0)
        {
            return;
        }

        // The fallback text covers only an absent column or a null cell; a DBNull cell converts to
        // an empty string, not null.
        var businessName = row.Table.Columns.Contains("BusinessName")
            ? row["BusinessName"]?.ToString() ?? "this business"
            : "this business";
        // These defaults match the dialog's starting values, but the reject payload never sends
        // them; on approve the dialog result overwrites them all.
        int rawMaterials = 100;
        int finishedProducts = 100;
        int organicProducts = 100;
        int maxUsers = 3;
        long sourceBusinessRoleId = 0;
        long sourceUserRoleId = 0;

        if (approve)
        {
            var opts = await TryCollectApproveOptionsAsync(businessName).ConfigureAwait(true);
            if (opts == null)
            {
                return;
            }

            (rawMaterials, finishedProducts, organicProducts, maxUsers, sourceBusinessRoleId, sourceUserRoleId) = opts.Value;
        }
        else
        {
            var title = "Reject";
            if (System.Windows.Forms.MessageBox.Show(this, $"{title} “{businessName}”?", title, System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) !=
                System.Windows.Forms.DialogResult.Yes)
            {
                return;
            }
        }

        _api.SetBearerToken(SessionContext.BearerToken);
        // Reject sends only the id and approve=false, while approve adds the limits and both
        // source ids under the property names written here.
        object payload = approve
            ? new
            {
                registrationRequestId = requestId,
                approve = true,
                rawMaterials,
                finishedProducts,
                organicProducts,
                maxUsers,
                sourceUserRoleId,
                sourceBusinessRoleId,
            }
            : new { registrationRequestId = requestId, approve = false };

        var response = await _api.PostJsonAsync("/admin/business-registration-resolve", payload).ConfigureAwait(true);
        var title2 = approve ? "Approve" : "Reject";
        // The server's message is shown either way, titled "Error" on failure.
        System.Windows.Forms.MessageBox.Show(this, response.Message, response.Success ? title2 : "Error", System.Windows.Forms.MessageBoxButtons.OK,
            response.Success ? System.Windows.Forms.MessageBoxIcon.Information : System.Windows.Forms.MessageBoxIcon.Error);
        // Reloading only on success leaves a failed request visible so it can be retried.
        if (response.Success)
        {
            await ReloadAsync().ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Returns null on every abandon path: the businesses fetch fails, no usable business comes
    /// back, the dialog is cancelled, or no business or role is selected after OK.
    /// </summary>
    private async Task<(int RawMaterials, int FinishedProducts, int OrganicProducts, int MaxUsers, long SourceBusinessRoleId, long SourceUserRoleId)?> TryCollectApproveOptionsAsync(string businessName)
    {
        // Disposing the dialog at the end of the method also disposes its child controls, so the
        // combo boxes and numeric inputs are still readable after ShowDialog returns.
        using var dlg = new System.Windows.Forms.Form
        {
            Text = "Approve business",
            Width = 480,
            Height = 460,
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent,
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = false,
        };

        // Nine rows: row 0 holds the hint, rows 1–6 the inputs, row 7 stays empty as a spacer, and
        // row 8 holds the buttons.
        var layout = new System.Windows.Forms.TableLayoutPanel
        {
            Dock = System.Windows.Forms.DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 9,
            Padding = new System.Windows.Forms.Padding(12),
        };
        layout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 170));
        layout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100));
        for (var i = 0; i < 9; i++)
        {
            layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, i == 0 ? 44 : 36));
        }

        var hint = new System.Windows.Forms.Label
        {
            Text = $"Choose a role to copy for “{businessName}”, then set plan limits.",
            AutoSize = true,
            Dock = System.Windows.Forms.DockStyle.Fill,
        };
        layout.Controls.Add(hint, 0, 0);
        layout.SetColumnSpan(hint, 2);

        var cmbBusiness = new System.Windows.Forms.ComboBox
        {
            DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList,
            Dock = System.Windows.Forms.DockStyle.Fill,
        };

        var cmbRole = new System.Windows.Forms.ComboBox
        {
            DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList,
            Dock = System.Windows.Forms.DockStyle.Fill,
        };

        // Each input has a minimum of 1, and the starting values 100 and 3 match the defaults in
        // ResolveAsync.
        var raw = Num(100, 1000000);
        var finished = Num(100, 1000000);
        var organic = Num(100, 1000000);
        var users = Num(3, 100000);

        void AddInputRow(int rowIndex, string label, System.Windows.Forms.Control control)
        {
            layout.Controls.Add(new System.Windows.Forms.Label { Text = label, AutoSize = true, Anchor = System.Windows.Forms.AnchorStyles.Left, TextAlign = System.Drawing.ContentAlignment.MiddleLeft }, 0, rowIndex);
            layout.Controls.Add(control, 1, rowIndex);
        }

        AddInputRow(1, "Copy role from", cmbBusiness);
        AddInputRow(2, "Role", cmbRole);
        AddInputRow(3, "Max raw materials", raw);
        AddInputRow(4, "Max finished products", finished);
        AddInputRow(5, "Max organic products", organic);
        AddInputRow(6, "Max users", users);

        var actions = new System.Windows.Forms.FlowLayoutPanel { Dock = System.Windows.Forms.DockStyle.Fill, FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft };
        var ok = new System.Windows.Forms.Button { Text = "Approve", DialogResult = System.Windows.Forms.DialogResult.OK, AutoSize = true };
        var cancel = new System.Windows.Forms.Button { Text = "Cancel", DialogResult = System.Windows.Forms.DialogResult.Cancel, AutoSize = true };
        actions.Controls.Add(ok);
        actions.Controls.Add(cancel);
        layout.Controls.Add(actions, 0, 8);
        layout.SetColumnSpan(actions, 2);

        dlg.Controls.Add(layout);
        // Enter triggers Approve and Esc triggers Cancel; each button's DialogResult closes the
        // dialog with that result.
        dlg.AcceptButton = ok;
        dlg.CancelButton = cancel;

        // The businesses are fetched before the dialog appears, so a failed request returns null
        // without ever showing it.
        _api.SetBearerToken(SessionContext.BearerToken);
        var businessesResponse = await _api.GetAsync("/auth/businesses").ConfigureAwait(true);
        if (!businessesResponse.Success)
        {
            System.Windows.Forms.MessageBox.Show(this, businessesResponse.Message, Text, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            return null;
        }

        cmbBusiness.Items.Clear();
        // Accepts the list under either "items" or "businesses"; the second name is tried only
        // when the first is absent, and a non-array value adds nothing.
        if (businessesResponse.Data is { } bizRoot && (bizRoot.TryGetProperty("items", out var bizItems) || bizRoot.TryGetProperty("businesses", out bizItems)) && bizItems.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in bizItems.EnumerateArray())
            {
                var id = ReadLong(item, "BusinessId", "businessId");
                var name = ReadString(item, "BusinessName", "businessName");
                // Entries whose id is missing, unparsable or not positive are skipped, and a blank
                // name becomes, for id 42, "Business 42".
                if (id > 0)
                {
                    cmbBusiness.Items.Add(new NamedIdItem(id, string.IsNullOrWhiteSpace(name) ? $"Business {id}" : name));
                }
            }
        }

        if (cmbBusiness.Items.Count == 0)
        {
            System.Windows.Forms.MessageBox.Show(this, "No businesses available to copy a role from.", Text, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            return null;
        }

        // The first business is selected before the change handler is attached, so no event fires
        // here; the explicit call below does the first role load.
        cmbBusiness.SelectedIndex = 0;
        // Each load takes a new version number, so only the latest response is kept: selecting A
        // (version 1) and then B (version 2) makes A's late reply compare 1 ≠ 2 and be dropped.
        var roleLoadVersion = 0;
        async Task LoadRolesAsync()
        {
            var version = ++roleLoadVersion;
            // Roles are cleared before the request so the previous business's roles cannot stay
            // selected while the new list is loading.
            cmbRole.Items.Clear();
            if (cmbBusiness.SelectedItem is not NamedIdItem business)
            {
                return;
            }

            // This reuses the bearer token set before the businesses fetch and filters roles by
            // the selected business id.
            var rolesResponse = await _api.GetAsync("/admin/roles", default, new Dictionary<string, string> { ["businessId"] = business.Id.ToString() }).ConfigureAwait(true);
            if (version != roleLoadVersion)
            {
                return;
            }
            if (!rolesResponse.Success)
            {
                System.Windows.Forms.MessageBox.Show(dlg, rolesResponse.Message, Text, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            if (rolesResponse.Data?.TryGetProperty("items", out var roleItems) == true && roleItems.ValueKind == JsonValueKind.Array)
            {
                foreach (var role in roleItems.EnumerateArray())
                {
                    var roleId = ReadLong(role, "RoleId", "roleId");
                    var roleName = ReadString(role, "RoleName", "roleName");
                    if (roleId > 0)
                    {
                        cmbRole.Items.Add(new NamedIdItem(roleId, string.IsNullOrWhiteSpace(roleName) ? $"Role {roleId}" : roleName));
                    }
                }
            }

            // With no roles returned, the role box stays empty and pressing Approve ends in the
            // selection warning below.
            if (cmbRole.Items.Count > 0)
            {
                cmbRole.SelectedIndex = 0;
            }
        }

        cmbBusiness.SelectedIndexChanged += async (_, _) => await LoadRolesAsync().ConfigureAwait(true);
        await LoadRolesAsync().ConfigureAwait(true);
        ThemeEngine.ApplyTheme(dlg, SessionContext.CurrentTheme);
        if (dlg.ShowDialog(this) != System.Windows.Forms.DialogResult.OK)
        {
            return null;
        }

        if (cmbBusiness.SelectedItem is not NamedIdItem business || cmbRole.SelectedItem is not NamedIdItem role)
        {
            System.Windows.Forms.MessageBox.Show(this, "Select a business and role to copy for the new administrator.", Text, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            return null;
        }

        // The decimal-to-int casts cannot overflow because the largest maximum is 1,000,000.
        return ((int)raw.Value, (int)finished.Value, (int)organic.Value, (int)users.Value, business.Id, role.Id);
    }

    /// <summary>Compact name/id selector for approve dialog dropdowns.</summary>
    private sealed class NamedIdItem
    {
        /// <summary>
        /// Combo boxes display items through ToString and hand them back as SelectedItem, which is
        /// how the chosen id is read after the dialog closes.
        /// </summary>
        public NamedIdItem(long id, string name)
        {
            Id = id;
            Name = name;
        }

        public long Id { get; }
        public string Name { get; }

        /// <summary>
        /// A role with a blank name and id 5 shows as "Role 5 (ID 5)".
        /// </summary>
        public override string ToString() => $"{Name} (ID {Id})";
    }

    /// <summary>
    /// Tries each name in order, accepting PascalCase or camelCase keys; the first present non-null
    /// value wins as its text, and a missing value gives an empty string.
    /// </summary>
    private static string ReadString(JsonElement item, params string[] names)
    {
        foreach (var name in names)
        {
            if (item.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null)
            {
                return value.ToString() ?? "";
            }
        }

        return "";
    }

    /// <summary>
    /// A JSON number is read directly and a string such as "42" is parsed. A value that fails both
    /// checks, such as 4.5, moves on to the next name. The result is 0 when nothing parses, which
    /// callers treat as invalid.
    /// </summary>
    private static long ReadLong(JsonElement item, params string[] names)
    {
        foreach (var name in names)
        {
            if (item.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null)
            {
                if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var parsed))
                {
                    return parsed;
                }

                if (long.TryParse(value.ToString(), out parsed))
                {
                    return parsed;
                }
            }
        }

        return 0;
    }

    /// <summary>
    /// Initializer properties are assigned in the order written, so Maximum is raised before Value;
    /// a starting value above the control's default maximum of 100 would otherwise throw.
    /// </summary>
    internal static System.Windows.Forms.NumericUpDown Num(decimal value, decimal max) => new()
    {
        Minimum = 1,
        Maximum = max,
        Value = value,
        Dock = System.Windows.Forms.DockStyle.Left,
        Width = 120,
    };
}
