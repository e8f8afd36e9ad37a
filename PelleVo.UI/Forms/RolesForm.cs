/*
 * Shows the current business's roles from "/admin/roles" in a read-only grid that is paged on the
 * client, and lets the user add, rename and delete roles, pick the role used for newly registered
 * businesses, open the two role-permission screens and print the grid. The constructor builds
 * everything with local functions and lambdas that share two captured locals: `all`, the full
 * table from the last successful load, and `page`, the 1-based page now shown. ApplyRolePage cuts
 * `all` into the grid, and every role load also refreshes the default-role label. Each request
 * first copies the bearer token from SessionContext onto the API client, and a successful add,
 * edit or delete reloads the list. The add dialog loads the user's businesses, then the roles of
 * whichever business is selected, and uses a version counter to drop responses that arrive out of
 * date.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Models.Auth;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>Manage roles for current business (Power User).</summary>
public sealed class RolesForm : Form
{
    /// <summary>
    /// Nothing is requested here; the first load runs from the Load event near the end, after every
    /// control and handler is in place.
    /// </summary>
    public RolesForm(DorreViaApiClient api)
    {
        Text = "Roles";
        Width = 800;
        Height = 500;

        // Rows are bound by ApplyRolePage, and the DataBindingComplete handler below hides the
        // RoleId column each time they are.
        var grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
        var pager = new GridPaginationBar { Dock = DockStyle.Fill };
        // Stays null until a load succeeds, so paging events before then change `page` but show
        // nothing.
        DataTable? all = null;
        int page = 1;

        // Reads the page size from the pager at each call and passes the slice's total page count
        // back to the pager, so a page-size change is picked up without keeping its own copy.
        void ApplyRolePage()
        {
            if (all == null) return;
            int ps = pager.PageSize;
            grid.DataSource = ClientPagedTable.Slice(all, page, ps, out _, out int totalPages);
            pager.SetClientPageInfo(page, totalPages, ps);
        }

        async Task LoadRolesAsync()
        {
            api.SetBearerToken(SessionContext.BearerToken);
            ApiResponseDto rsp = await api.GetAsync("/admin/roles");
            // Counts as success only when the response succeeds, carries data and has an "items"
            // property; otherwise only the server message is shown, and `all`, `page` and the grid
            // keep their previous contents.
            if (rsp.Success &&
                rsp.Data is { } rolesRoot &&
                rolesRoot.TryGetProperty("items", out JsonElement items))
            {
                all = JsonGridHelper.JsonArrayToDataTable(items);
                // Going back to page 1 keeps a reload from pointing past the end of a shorter
                // list.
                page = 1;
                ApplyRolePage();
            }
            else
            {
                MessageBox.Show(rsp.Message);
            }

            // Runs whether or not the role list loaded, so the default-role label is refreshed on
            // every reload.
            await LoadDefaultNewBusinessRoleAsync();
        }

        // Serves the Clear button and Ctrl+Shift+L; a successful load sets page to 1 again.
        async Task ResetPageAndLoadAsync()
        {
            page = 1;
            await LoadRolesAsync();
        }

        (int Id, string Name, bool IsSystem)? GetSelectedRole()
        {
            // Returns null when there is no current row or the row is not bound to a DataRowView,
            // and callers treat that as no selection.
            if (grid.CurrentRow?.DataBoundItem is not System.Data.DataRowView drv)
                return null;

            var idRaw = Convert.ToString(drv.Row["RoleId"], CultureInfo.InvariantCulture);
            // For example, a RoleId cell of 7 gives 7, while 0, a blank or non-numeric text gives
            // null, so a malformed row can't be edited or deleted.
            if (!int.TryParse(idRaw, out var roleId) || roleId <= 0)
                return null;

            var name = Convert.ToString(drv.Row["RoleName"], CultureInfo.CurrentCulture) ?? "";
            var sysRaw = Convert.ToString(drv.Row["IsSystem"], CultureInfo.InvariantCulture) ?? "";
            // Accepts "1" or "true" in any case, so a boolean cell that converts to "True" counts
            // as a system role, while "0", "False" or a blank does not.
            var isSystem = sysRaw == "1" || sysRaw.Equals("true", StringComparison.OrdinalIgnoreCase);
            return (roleId, name, isSystem);
        }

        // Returns the trimmed name, the source business id (0 for the current-business
        // placeholder) and the base role id (0 meaning no role to copy), or null if the dialog is
        // cancelled or the name is blank. The business list is fetched before the dialog opens.
        async Task<(string Name, int Source, int BaseRoleId)?> ShowMimicRoleDialogAsync()
        {
            using var dlg = new Form
            {
                Text = "New role",
                Width = 460,
                Height = 300,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                StartPosition = FormStartPosition.CenterParent
            };

            var tb = new TextBox { Dock = DockStyle.Fill };
            var cmbBusiness = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
            var cmbRole = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
            // The Id 0 placeholder is always first, and AddRole reads Id 0 as "send no base role".
            cmbRole.Items.Add(new MimicRoleItem(0, "(None — start with no access)"));
            cmbRole.SelectedIndex = 0;

            // Each role fetch takes the next number, and a fetch whose number is no longer the
            // latest drops its result.
            int roleLoadVersion = 0;

            async Task LoadRolesForSelectedBusinessAsync()
            {
                // The number is taken before the await and compared after it, so only the latest
                // business change fills the role list.
                int loadVersion = ++roleLoadVersion;
                int selectedSourceBusinessId = cmbBusiness.SelectedItem is MimicBusinessItem sourceBiz ? sourceBiz.Id : 0;

                // The list is reset to the placeholder before the request, so roles from the
                // previous business never stay selectable while the new ones load; business id 0
                // stops here.
                cmbRole.Items.Clear();
                cmbRole.Items.Add(new MimicRoleItem(0, "(None — start with no access)"));
                cmbRole.SelectedIndex = 0;
                if (selectedSourceBusinessId <= 0) return;

                api.SetBearerToken(SessionContext.BearerToken);
                var rolesRsp = await api.GetAsync("/admin/roles", default, new Dictionary<string, string>
                {
                    ["businessId"] = selectedSourceBusinessId.ToString(CultureInfo.InvariantCulture)
                });
                // A newer business selection started its own load; this response is outdated.
                if (loadVersion != roleLoadVersion) return;
                // On a failed request, missing data, a missing "items" property or a non-array
                // value, only the placeholder remains.
                if (!rolesRsp.Success || rolesRsp.Data == null || !rolesRsp.Data.Value.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
                    return;

                foreach (var r in items.EnumerateArray())
                {
                    if (!r.TryGetProperty("RoleId", out var ridEl)) continue;
                    // RoleId may come as a JSON number or a numeric string: 12 and "12" both give
                    // 12, and text that doesn't parse gives 0, so that entry is skipped.
                    int rid = ridEl.ValueKind == JsonValueKind.Number ? ridEl.GetInt32() : (int.TryParse(ridEl.GetString(), out var parsedRid) ? parsedRid : 0);
                    if (rid <= 0) continue;
                    // A missing or null name becomes, for example, "Role #12".
                    string rname = r.TryGetProperty("RoleName", out var rnEl) ? rnEl.GetString() ?? $"Role #{rid}" : $"Role #{rid}";
                    cmbRole.Items.Add(new MimicRoleItem(rid, rname));
                }
                // Selection returns to the placeholder, so a base role is copied only if the user
                // picks one.
                cmbRole.SelectedIndex = 0;
            }

            api.SetBearerToken(SessionContext.BearerToken);
            var authSvc = new AuthService(api);
            // A null Businesses list is treated as empty.
            var businesses = (await authSvc.GetPowerUserBusinessesAsync()).Businesses ?? new List<BusinessSummary>();
            // With no businesses, the source becomes a single Id 0 item, and the roles offered
            // come from the table this form already loaded rather than from a new request.
            if (businesses.Count == 0)
            {
                cmbBusiness.Items.Add(new MimicBusinessItem(0, "(Current business)"));
                cmbBusiness.SelectedIndex = 0;
                cmbRole.Items.Clear();
                cmbRole.Items.Add(new MimicRoleItem(0, "(None — start with no access)"));
                // If no load has succeeded yet, only the placeholder is offered.
                if (all != null)
                {
                    foreach (System.Data.DataRow row in all.Rows)
                    {
                        var idRaw = Convert.ToString(row["RoleId"], CultureInfo.InvariantCulture);
                        if (!int.TryParse(idRaw, out var roleId) || roleId <= 0) continue;
                        var roleName = Convert.ToString(row["RoleName"], CultureInfo.CurrentCulture) ?? $"Role #{roleId}";
                        cmbRole.Items.Add(new MimicRoleItem(roleId, roleName));
                    }
                }
                cmbRole.SelectedIndex = 0;
            }
            else
            {
                // The current business id comes from the bootstrap Business object's "BusinessId",
                // as a number or a numeric string; if it is missing or doesn't parse, it stays 0,
                // nothing matches, and the first business in sorted order is preselected.
                long currentBusinessId = 0;
                if (SessionContext.Bootstrap?.Business is { } biz &&
                    biz.ValueKind == JsonValueKind.Object &&
                    biz.TryGetProperty("BusinessId", out var idEl))
                {
                    currentBusinessId = idEl.ValueKind == JsonValueKind.Number
                        ? (idEl.TryGetInt64(out var n) ? n : 0)
                        : (long.TryParse(idEl.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0);
                }

                // Sorted by BusinessName, ignoring case; each item shows b.ToString() and keeps
                // the id cast to int.
                foreach (var b in businesses.OrderBy(x => x.BusinessName, StringComparer.OrdinalIgnoreCase))
                    cmbBusiness.Items.Add(new MimicBusinessItem((int)b.BusinessId, b.ToString()));

                var idx = 0;
                for (var i = 0; i < cmbBusiness.Items.Count; i++)
                {
                    if (cmbBusiness.Items[i] is MimicBusinessItem mi && mi.Id == (int)currentBusinessId)
                    {
                        idx = i;
                        break;
                    }
                }
                cmbBusiness.SelectedIndex = idx;
            }
            // The handler is attached only after the first SelectedIndex is set, so that
            // assignment starts no fetch; the explicit call below loads the first business's roles
            // exactly once.
            cmbBusiness.SelectedIndexChanged += async (_, _) => await LoadRolesForSelectedBusinessAsync();
            // Skipped on the no-business path, whose role list was already filled from the local
            // table.
            if (cmbBusiness.Items.Count > 0 && businesses.Count > 0)
                await LoadRolesForSelectedBusinessAsync();

            var btn = new Button { Text = "Create", Dock = DockStyle.Bottom, Height = 32, DialogResult = DialogResult.OK };
            // Six fixed-height rows alternate between a 22-pixel label and a 28-pixel input.
            var panel = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 6, Padding = new Padding(12) };
            for (var i = 0; i < 6; i++)
                panel.RowStyles.Add(new RowStyle(SizeType.Absolute, i % 2 == 0 ? 22f : 28f));
            panel.Controls.Add(new Label { Text = "Role name", Dock = DockStyle.Fill }, 0, 0);
            panel.Controls.Add(tb, 0, 1);
            panel.Controls.Add(new Label { Text = "Mimic from business", Dock = DockStyle.Fill }, 0, 2);
            panel.Controls.Add(cmbBusiness, 0, 3);
            panel.Controls.Add(new Label { Text = "Mimic role access", Dock = DockStyle.Fill }, 0, 4);
            panel.Controls.Add(cmbRole, 0, 5);
            dlg.Controls.Add(panel);
            dlg.Controls.Add(btn);
            dlg.AcceptButton = btn;
            // Closing with the title-bar button gives Cancel and returns null; only the Create
            // button or Enter (AcceptButton) continues.
            if (dlg.ShowDialog(this) != DialogResult.OK) return null;
            var name = tb.Text.Trim();
            // A blank name is dropped without a message.
            if (string.IsNullOrWhiteSpace(name)) return null;
            var sourceBusiness = cmbBusiness.SelectedItem as MimicBusinessItem;
            int source = sourceBusiness?.Id ?? 0;
            var selectedRole = cmbRole.SelectedItem as MimicRoleItem;
            int baseRoleId = selectedRole?.Id ?? 0;
            return (name, source, baseRoleId);
        }

        async void AddRole(object? s, EventArgs e)
        {
            var r = await ShowMimicRoleDialogAsync();
            if (r == null) return;
            api.SetBearerToken(SessionContext.BearerToken);
            // The body depends on the ids: ("Clerk", 3, 9) sends roleName, sourceBusinessId and
            // baseRoleId; ("Clerk", 0, 9) sends roleName and baseRoleId; ("Clerk", 3, 0) sends
            // only roleName, since a source business without a base role is ignored.
            object body = r.Value.BaseRoleId > 0
                ? r.Value.Source > 0
                    ? new { roleName = r.Value.Name, sourceBusinessId = r.Value.Source, baseRoleId = r.Value.BaseRoleId }
                    : new { roleName = r.Value.Name, baseRoleId = r.Value.BaseRoleId }
                : new { roleName = r.Value.Name };
            // Edit posts to the same endpoint; a create request is the one without roleId.
            var rsp = await api.PostJsonAsync("/admin/roles", body);
            MessageBox.Show(rsp.Message, rsp.Success ? "OK" : "Error", MessageBoxButtons.OK, rsp.Success ? MessageBoxIcon.Information : MessageBoxIcon.Error);
            if (rsp.Success) await LoadRolesAsync();
        }

        // Also reached by double-clicking a data row, which clicks the Edit button.
        async void EditRole(object? s, EventArgs e)
        {
            var sel = GetSelectedRole();
            if (sel == null)
            {
                MessageBox.Show(this, "Select a role to edit.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // System roles are blocked here before any request is made.
            if (sel.Value.IsSystem)
            {
                MessageBox.Show(this, "System roles cannot be renamed.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Returns the trimmed name or null on cancel or blank; an unchanged name is still
            // posted.
            var inputName = PromptForText("Edit role", "Update", sel.Value.Name);
            if (inputName == null)
                return;

            api.SetBearerToken(SessionContext.BearerToken);
            // Including roleId makes this post a rename of an existing role instead of a new role.
            var rsp = await api.PostJsonAsync("/admin/roles", new { roleId = sel.Value.Id, roleName = inputName });
            MessageBox.Show(rsp.Message, rsp.Success ? "OK" : "Error", MessageBoxButtons.OK, rsp.Success ? MessageBoxIcon.Information : MessageBoxIcon.Error);
            if (rsp.Success) await LoadRolesAsync();
        }

        async void DeleteRole(object? s, EventArgs e)
        {
            var sel = GetSelectedRole();
            if (sel == null)
            {
                MessageBox.Show(this, "Select a role to delete.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (sel.Value.IsSystem)
            {
                MessageBox.Show(this, "System roles cannot be deleted.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The notice about assigned users is only text; whether the delete succeeds, and the
            // message shown, come from the server response.
            var confirm = MessageBox.Show(
                this,
                $"Delete role \"{sel.Value.Name}\"?\n\nThe role can be deleted only when no users are assigned to it.",
                Text,
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);
            if (confirm != DialogResult.Yes)
                return;

            api.SetBearerToken(SessionContext.BearerToken);
            // The role id goes in the query string as invariant-culture text, not in a request
            // body.
            var rsp = await api.DeleteAsync("/admin/roles", cancellationToken: default, queryParams: new Dictionary<string, string>
            {
                ["id"] = sel.Value.Id.ToString(CultureInfo.InvariantCulture)
            });
            MessageBox.Show(rsp.Message, rsp.Success ? "OK" : "Error", MessageBoxButtons.OK, rsp.Success ? MessageBoxIcon.Information : MessageBoxIcon.Error);
            if (rsp.Success) await LoadRolesAsync();
        }

        // The toolbar wraps its buttons inside the 72-pixel top row of the layout below.
        var cols = new FlowLayoutPanel { Dock = DockStyle.Fill, Height = 72, WrapContents = true };
        var b1 = new Button { Text = AppShortcuts.ReloadLabel, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var b2 = new Button { Text = AppShortcuts.ClearLabel, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        // The Ctrl+Shift+P shown in the label is bound in the AppShortcuts.Attach call at the end.
        var b4 = new Button { Text = AppShortcuts.WithShortcut("Screen permissions...", "Ctrl+Shift+P"), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var b5 = new Button { Text = "Setting permissions...", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var b6 = new Button { Text = AppShortcuts.WithShortcut("Add role...", "Ctrl+N"), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var b7 = new Button { Text = "Edit role...", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var b8 = new Button { Text = "Delete role", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var b9 = new Button { Text = "Set as default for new businesses", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var lblDefaultNewBiz = new Label
        {
            AutoSize = true,
            ForeColor = Color.DimGray,
            Padding = new Padding(8, 8, 0, 0),
            Text = "New-business default role: (not set)"
        };
        var printBtn = PrintIconFactory.CreatePrintPicture(36, 44);
        printBtn.Tag = "Primary";
        var printTip = new ToolTip();
        printTip.SetToolTip(printBtn, AppShortcuts.PrintToolTip);
        var tipDefaultNewBiz = new ToolTip();
        // The tooltip describes what the server does with the chosen role; this form only sends
        // the PUT and shows the result.
        tipDefaultNewBiz.SetToolTip(
            b9,
            "Selected role is cloned for the first user of every newly registered business (without Super User). Map screens on this role first.");

        // Every failure path, including a thrown exception, sets the label to "(not set)", so a
        // label error never reaches the callers, LoadRolesAsync and SetAsDefaultForNewBusinesses.
        async Task LoadDefaultNewBusinessRoleAsync()
        {
            try
            {
                api.SetBearerToken(SessionContext.BearerToken);
                var rsp = await api.GetAsync("/admin/new-business-default-role");
                if (!rsp.Success || !rsp.Data.HasValue)
                {
                    lblDefaultNewBiz.Text = "New-business default role: (not set)";
                    return;
                }

                var root = rsp.Data.Value;
                // "configured" must be the JSON literal true, and "role" must be an object; any
                // other shape counts as not set.
                if (!root.TryGetProperty("configured", out var cfg) || cfg.ValueKind != JsonValueKind.True
                    || !root.TryGetProperty("role", out var role) || role.ValueKind != JsonValueKind.Object)
                {
                    lblDefaultNewBiz.Text = "New-business default role: (not set)";
                    return;
                }

                var roleName = role.TryGetProperty("roleName", out var rn) ? rn.GetString() ?? "" : "";
                var bizName = role.TryGetProperty("businessName", out var bn) ? bn.GetString() ?? "" : "";
                // For example, roleName "Clerk" with businessName "Main" shows "New-business
                // default role: Clerk (Main)"; an empty businessName leaves off the brackets.
                lblDefaultNewBiz.Text = string.IsNullOrWhiteSpace(bizName)
                    ? "New-business default role: " + roleName
                    : "New-business default role: " + roleName + " (" + bizName + ")";
            }
            catch
            {
                lblDefaultNewBiz.Text = "New-business default role: (not set)";
            }
        }

        // Sends the selected grid role together with the session's business id, not one picked in
        // this form, and on success re-reads the label from the server rather than setting it
        // locally.
        async void SetAsDefaultForNewBusinesses(object? s, EventArgs e)
        {
            var sel = GetSelectedRole();
            if (sel == null)
            {
                MessageBox.Show(this, "Select a role to use for new business registrations.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var sourceBusinessId = SessionContext.BusinessId;
            // A non-positive session business id means no business is selected, so no request is
            // sent.
            if (sourceBusinessId <= 0)
            {
                MessageBox.Show(this, "Select a business first.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            api.SetBearerToken(SessionContext.BearerToken);
            var rsp = await api.PutJsonAsync("/admin/new-business-default-role", new { sourceBusinessId, roleId = sel.Value.Id });
            MessageBox.Show(this, rsp.Message, rsp.Success ? "OK" : "Error",
                MessageBoxButtons.OK, rsp.Success ? MessageBoxIcon.Information : MessageBoxIcon.Error);
            if (rsp.Success)
                await LoadDefaultNewBusinessRoleAsync();
        }

        b1.Click += async (_, _) => await LoadRolesAsync();
        b2.Click += async (_, _) => await ResetPageAndLoadAsync();
        // The requested page number is stored as given, and the grid is redrawn from the rows
        // already loaded, without a request.
        pager.PageRequested += (_, p) =>
        {
            page = p;
            ApplyRolePage();
        };
        // A new page size always restarts at page 1.
        pager.PageSizeChanged += (_, _) =>
        {
            page = 1;
            ApplyRolePage();
        };
        b4.Click += (_, _) =>
        {
            // Both checks must pass: the session must be a Power User, and the ROLE_PERMISSIONS
            // screen permission must allow reading.
            if (!SessionContext.IsPowerUser || !ScreenPermissionHelper.GetPermission("ROLE_PERMISSIONS").CanRead)
            {
                MessageBox.Show(this, "Only a Power User can open role screen permissions.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Opens without a modal loop, owned by this form, and shares the same API client.
            new RolePermissionsForm(api).Show(this);
        };
        b5.Click += (_, _) =>
        {
            if (!SessionContext.IsPowerUser || !ScreenPermissionHelper.GetPermission("ROLE_SETTING_PERMISSIONS").CanRead)
            {
                MessageBox.Show(this, "Only a Power User can open role setting permissions.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            new RoleSettingPermissionsForm(api).Show(this);
        };
        b6.Click += AddRole;
        b7.Click += EditRole;
        b8.Click += DeleteRole;
        // RowIndex is -1 for the header row, so only a double-click on a data row opens Edit.
        grid.CellDoubleClick += (_, e) =>
        {
            if (e.RowIndex >= 0)
                b7.PerformClick();
        };
        printBtn.Click += (_, _) => GridPrintHelper.PrintDataGridView(this, grid, Text);
        b9.Click += SetAsDefaultForNewBusinesses;

        // Runs after every DataSource assignment, so headers and the hidden RoleId column are
        // applied again on each page change.
        grid.DataBindingComplete += (_, _) =>
        {
            DataGridViewPresentationHelper.ApplyFriendlyHeaders(grid);
            DataGridViewPresentationHelper.HideTechnicalColumns(grid, "RoleId", true);
        };
        Load += async (_, _) => await LoadRolesAsync();

        cols.Controls.Add(b1);
        cols.Controls.Add(b2);
        cols.Controls.Add(b4);
        cols.Controls.Add(b5);
        cols.Controls.Add(b6);
        cols.Controls.Add(b7);
        cols.Controls.Add(b8);
        cols.Controls.Add(b9);
        cols.Controls.Add(lblDefaultNewBiz);
        cols.Controls.Add(printBtn);
        // Three rows: the 72-pixel toolbar, the grid taking all remaining height, and the 52-pixel
        // pager.
        var body = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(0)
        };
        body.RowStyles.Add(new RowStyle(SizeType.Absolute, 72f));
        body.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        body.RowStyles.Add(new RowStyle(SizeType.Absolute, 52f));
        body.Controls.Add(cols, 0, 0);
        body.Controls.Add(grid, 0, 1);
        body.Controls.Add(pager, 0, 2);
        Controls.Add(body);
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);

        GridScreenWidthHelper.ApplyForStandardGridScreen(this, body.Padding, cols, pager);
        // F5 reloads, Ctrl+Shift+L resets to page 1 and reloads, Ctrl+N clicks Add, Ctrl+P prints
        // and Ctrl+Shift+P clicks Screen permissions; the reload tasks are discarded, so their
        // errors are not awaited here.
        AppShortcuts.Attach(this,
            new AppShortcuts.ShortcutBinding { KeyCode = Keys.F5, Modifiers = Keys.None, Execute = () => _ = LoadRolesAsync() },
            new AppShortcuts.ShortcutBinding { KeyCode = Keys.L, Modifiers = Keys.Control | Keys.Shift, Execute = () => _ = ResetPageAndLoadAsync() },
            new AppShortcuts.ShortcutBinding { KeyCode = Keys.N, Modifiers = Keys.Control, Execute = () => b6.PerformClick() },
            new AppShortcuts.ShortcutBinding { KeyCode = Keys.P, Modifiers = Keys.Control, Execute = () => GridPrintHelper.PrintDataGridView(this, grid, Text) },
            new AppShortcuts.ShortcutBinding { KeyCode = Keys.P, Modifiers = Keys.Control | Keys.Shift, Execute = () => b4.PerformClick() });
    }

    /// <summary>
    /// Item for the source-business combo box; ToString supplies the text the combo shows, and Id 0
    /// is the current-business placeholder.
    /// </summary>
    private sealed class MimicBusinessItem
    {
        public MimicBusinessItem(int id, string name)
        {
            Id = id;
            Name = name;
        }

        public int Id { get; }
        public string Name { get; }

        public override string ToString() => Name;
    }

    /// <summary>
    /// Item for the base-role combo box; Id 0 is the "(None)" placeholder, which AddRole treats as
    /// having no base role.
    /// </summary>
    private sealed class MimicRoleItem
    {
        public MimicRoleItem(int id, string name)
        {
            Id = id;
            Name = name;
        }

        public int Id { get; }
        public string Name { get; }

        public override string ToString() => Name;
    }

    /// <summary>
    /// Modal name prompt owned by this form: it returns the trimmed text, or null when cancelled.
    /// </summary>
    private string? PromptForText(string dialogTitle, string actionText, string initialName = "")
    {
        using var dlg = new Form
        {
            Text = dialogTitle,
            Width = 420,
            Height = 150,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            StartPosition = FormStartPosition.CenterParent
        };

        var tb = new TextBox { Dock = DockStyle.Fill, Text = initialName };
        var btn = new Button { Text = actionText, Dock = DockStyle.Bottom, Height = 32, DialogResult = DialogResult.OK };
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, Padding = new Padding(12) };
        panel.Controls.Add(new Label { Text = "Role name", Dock = DockStyle.Fill }, 0, 0);
        panel.Controls.Add(tb, 0, 1);
        dlg.Controls.Add(panel);
        dlg.Controls.Add(btn);
        dlg.AcceptButton = btn;
        if (dlg.ShowDialog(this) != DialogResult.OK) return null;
        var name = tb.Text.Trim();
        // Whitespace-only input returns null, the same as cancelling, so callers can't tell the
        // two apart.
        return string.IsNullOrWhiteSpace(name) ? null : name;
    }
}
