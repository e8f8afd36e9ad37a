/*
 * Shows the B2B portal logins from the API in a read-only grid and lets the user create a login
 * for a customer, switch a login between active and inactive, or set a new password. Every action
 * puts the session bearer token on the shared API client just before its request. ReloadAsync
 * fills the grid and rebuilds the set of customer ids that already have a login. AddAsync uses
 * that set to offer only customers without one, so it reflects whatever the last reload saw. The
 * nested dialog handles both adding and password reset, depending on whether a customer list is
 * passed, and validates its inputs before it closes with OK.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using PelleVo.ApiClient;
using System.Windows.Forms;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>Manage B2B portal logins (portal users linked to existing customers).</summary>
public sealed class B2bPortalCustomersForm : Form
{
    /// <summary>
    /// Each request re-applies SessionContext.BearerToken first, so a token replaced during the
    /// session is used on the next call.
    /// </summary>
    private readonly DorreViaApiClient _api;
    /// <summary>
    /// It is read-only and selects one whole row at a time, so Selected can treat CurrentRow as a
    /// single login.
    /// </summary>
    private readonly DataGridView _grid = new() { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
    private readonly Label _status = new() { AutoSize = true, Tag = "Welcome", Padding = new Padding(8, 8, 0, 0) };
    /// <summary>
    /// Holds the customer ids of the logins from the last load. It is emptied at the start of every
    /// reload, so after a failed load it is empty and AddAsync offers every active customer.
    /// </summary>
    private readonly HashSet<int> _linkedCustomerIds = new();

    public B2bPortalCustomersForm(DorreViaApiClient api)
    {
        _api = api;
        Text = "B2B Portal Customers";
        Width = 1100;
        Height = 640;
        StartPosition = FormStartPosition.CenterScreen;

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, Padding = new Padding(4) };
        var btnAdd = new Button { Text = "Add portal customer", Tag = "Primary", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var btnToggle = new Button { Text = "Activate / Deactivate", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var btnPassword = new Button { Text = "Reset password", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var btnReload = new Button { Text = "Reload", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        buttons.Controls.Add(btnAdd);
        buttons.Controls.Add(btnToggle);
        buttons.Controls.Add(btnPassword);
        buttons.Controls.Add(btnReload);
        buttons.Controls.Add(_status);

        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new Padding(8) };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var gridFrame = new Panel { Dock = DockStyle.Fill, Tag = "GridFrame", Padding = new Padding(2) };
        gridFrame.Controls.Add(_grid);
        root.Controls.Add(buttons, 0, 0);
        root.Controls.Add(gridFrame, 0, 1);
        Controls.Add(root);

        // This runs after each data-source assignment in ReloadAsync. The columns are regenerated
        // from each new DataTable, so friendly headers and the hidden id and flag columns must be
        // applied again every time.
        _grid.DataBindingComplete += (_, _) =>
        {
            DataGridViewPresentationHelper.ApplyFriendlyHeaders(_grid);
            B2bUi.HideColumns(_grid, "id", "b2bPortalUserId", "customerId", "userId", "linkIsActive", "userIsActive", "customerIsActive", "userEmail");
        };
        // ConfigureAwait(true) keeps each continuation on the UI thread, which the handlers need
        // because they update the grid, the status label and message boxes after awaiting.
        btnAdd.Click += async (_, _) => await AddAsync().ConfigureAwait(true);
        btnToggle.Click += async (_, _) => await ToggleActiveAsync().ConfigureAwait(true);
        btnPassword.Click += async (_, _) => await ResetPasswordAsync().ConfigureAwait(true);
        btnReload.Click += async (_, _) => await ReloadAsync().ConfigureAwait(true);
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        // The first fetch runs on Load rather than in the constructor, so any warning box opens
        // with a shown form as its owner.
        Load += async (_, _) => await ReloadAsync().ConfigureAwait(true);
    }

    private async Task ReloadAsync()
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        var r = await _api.GetAsync("/b2b/portal-customers").ConfigureAwait(true);
        // The set is cleared before the success check, so ids from an earlier load never outlive a
        // failed one.
        _linkedCustomerIds.Clear();
        // Any of these outcomes clears the grid and reports the server message: an unsuccessful
        // response, no data, no "items" property, or "items" that is not an array. Fixed texts are
        // used when the server sends no message.
        if (!r.Success || r.Data is not { } data || !data.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
        {
            _grid.DataSource = null;
            _status.Text = r.Message ?? "Failed to load.";
            MessageBox.Show(this, r.Message ?? "Failed to load portal customers.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        foreach (var item in items.EnumerateArray())
        {
            // Rows whose customer id reads as zero or less are left out of the linked set.
            var cid = B2bUi.GetInt(item, "customerId", "CustomerId");
            if (cid > 0)
                _linkedCustomerIds.Add(cid);
        }
        _grid.DataSource = JsonGridHelper.JsonArrayToDataTable(items);
        // The count comes from the JSON array. For example, an "items" array with 3 entries shows
        // "3 portal customer(s)".
        _status.Text = items.GetArrayLength() + " portal customer(s)";
    }

    /// <summary>
    /// Returns the id, active flag and username of the current grid row, or null. With no bound row
    /// the user is asked to select one first. A row whose id reads as zero or less returns null
    /// without a message. The id is looked up under "id" first, then under the portal user id
    /// names.
    /// </summary>
    private (int Id, bool IsActive, string Username)? Selected()
    {
        if (_grid.CurrentRow?.DataBoundItem is not DataRowView rv)
        {
            MessageBox.Show(this, "Select a portal customer first.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return null;
        }
        var id = B2bUi.ToInt(B2bUi.Cell(rv, "id", "b2bPortalUserId", "B2bPortalUserId"));
        if (id <= 0)
            return null;
        return (id, B2bUi.ToBool(B2bUi.Cell(rv, "isActive", "IsActive")), B2bUi.CellStr(rv, "username", "Username"));
    }

    private async Task AddAsync()
    {
        // Customers are filtered against the linked set from the last reload. A customer linked
        // elsewhere since then can still be offered, and a failed POST then shows the server's
        // message.
        var customers = (await LoadActiveCustomersAsync().ConfigureAwait(true))
            .Where(c => !_linkedCustomerIds.Contains(c.Id))
            .ToList();
        if (customers.Count == 0)
        {
            MessageBox.Show(this,
                "No active customers without a portal login. Add or activate a customer in the Customer master first.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Passing a list puts the dialog in add mode. The list is never empty here because of the
        // check above.
        using var dlg = new PortalLoginDialog(customers);
        if (dlg.ShowDialog(this) != DialogResult.OK)
            return;

        _api.SetBearerToken(SessionContext.BearerToken);
        // The username arrives trimmed and the password exactly as typed. displayName is added
        // only when it is not blank.
        var body = new Dictionary<string, object>
        {
            ["customerId"] = dlg.CustomerId,
            ["username"] = dlg.Username,
            ["password"] = dlg.Password
        };
        if (!string.IsNullOrWhiteSpace(dlg.DisplayName))
            body["displayName"] = dlg.DisplayName;
        var resp = await _api.PostJsonAsync("/b2b/portal-customers", body).ConfigureAwait(true);
        if (!resp.Success)
        {
            MessageBox.Show(this, resp.Message ?? "Could not create the portal login.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        // The reload shows the new login and adds its customer to the linked set, so that customer
        // is not offered again.
        MessageBox.Show(this, $"Portal login created. The customer can sign in to the ERP app with username \"{dlg.Username}\".", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        await ReloadAsync().ConfigureAwait(true);
    }

    private async Task ToggleActiveAsync()
    {
        // A null from Selected ends the action. Otherwise the tuple is split into id, current flag
        // and username.
        if (Selected() is not var (id, current, name))
            return;
        // The request sends the opposite of the isActive value shown in the grid. For example, a
        // row showing true sends isActive false.
        var next = !current;
        if (MessageBox.Show(this, $"{(next ? "Activate" : "Deactivate")} portal login \"{name}\"?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        _api.SetBearerToken(SessionContext.BearerToken);
        // The PUT body carries only isActive, so no other field of the login is sent.
        var resp = await _api.PutJsonAsync($"/b2b/portal-customers/{id}", new Dictionary<string, object> { ["isActive"] = next }).ConfigureAwait(true);
        if (!resp.Success)
        {
            MessageBox.Show(this, resp.Message ?? "Update failed.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        await ReloadAsync().ConfigureAwait(true);
    }

    private async Task ResetPasswordAsync()
    {
        if (Selected() is not var (id, _, name))
            return;
        // A null list selects reset mode, which has just the two password boxes and a shorter
        // form. The title set here replaces the dialog's own "Reset password" text and adds the
        // username.
        using var dlg = new PortalLoginDialog(null) { Text = "Reset password — " + name };
        if (dlg.ShowDialog(this) != DialogResult.OK)
            return;
        _api.SetBearerToken(SessionContext.BearerToken);
        // Only the password goes in the body, and no reload follows because the grid is not
        // refreshed for this action.
        var resp = await _api.PutJsonAsync($"/b2b/portal-customers/{id}", new Dictionary<string, object> { ["password"] = dlg.Password }).ConfigureAwait(true);
        if (!resp.Success)
        {
            MessageBox.Show(this, resp.Message ?? "Password reset failed.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        MessageBox.Show(this, "Password updated.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Pages through /masters/customers 100 rows at a time, for at most 100 pages (10,000 rows),
    /// and keeps only active customers with a positive id. It stops on the first failed or
    /// malformed page but keeps the rows already gathered. The result is sorted by label, ignoring
    /// case, for the picker.
    /// </summary>
    private async Task<List<CustomerPick>> LoadActiveCustomersAsync()
    {
        var list = new List<CustomerPick>();
        _api.SetBearerToken(SessionContext.BearerToken);
        for (var page = 1; page <= 100; page++)
        {
            var r = await _api.GetAsync("/masters/customers", default, new Dictionary<string, string>
            {
                ["pageSize"] = "100",
                ["page"] = page.ToString(CultureInfo.InvariantCulture)
            }).ConfigureAwait(true);
            if (!r.Success || r.Data is not { } data || !data.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
                break;
            foreach (var row in items.EnumerateArray())
            {
                var id = B2bUi.GetInt(row, "CustomerId", "customerId");
                // Rows are skipped when the id is not positive or the active flag reads false.
                if (id <= 0 || !B2bUi.GetBool(row, true, "IsActive", "isActive"))
                    continue;
                var code = B2bUi.GetStr(row, "CustomerCode", "customerCode");
                var name = B2bUi.GetStr(row, "CustomerName", "customerName");
                var mobile = B2bUi.GetStr(row, "Mobile", "mobile");
                // For example, code "C001", name "North Store" and mobile "555" give "C001 — North
                // Store  (555)". With no code the label starts at the name.
                var label = string.IsNullOrWhiteSpace(code) ? name : $"{code} — {name}";
                if (!string.IsNullOrWhiteSpace(mobile))
                    label += $"  ({mobile})";
                list.Add(new CustomerPick(id, label, name));
            }
            var totalPages = B2bUi.GetInt(data, "totalPages", "TotalPages");
            // With totalPages 3, pages 1 to 3 are fetched and the loop stops after page 3. A
            // totalPages of 0 stops after page 1, and an empty page stops the loop even if more
            // pages are reported.
            if (totalPages <= page || items.GetArrayLength() == 0)
                break;
        }
        return list.OrderBy(c => c.Label, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// ToString returns Label so the ComboBox shows the label text for each item.
    /// </summary>
    private sealed record CustomerPick(int Id, string Label, string Name)
    {
        public override string ToString() => Label;
    }

    /// <summary>Add-login dialog (customer picker + username/password) and reset-password dialog (password only).</summary>
    private sealed class PortalLoginDialog : Form
    {
        private readonly ComboBox _cmbCustomer;
        private readonly TextBox _txtUser;
        private readonly TextBox _txtDisplay;
        private readonly TextBox _txtPass;
        private readonly TextBox _txtPass2;
        /// <summary>
        /// True when a customer list was given. It decides which rows, sizes, texts and checks the
        /// dialog uses.
        /// </summary>
        private readonly bool _isAdd;

        /// <summary>
        /// Reads 0 when nothing is selected, which TryAccept rejects.
        /// </summary>
        public int CustomerId => (_cmbCustomer.SelectedItem as CustomerPick)?.Id ?? 0;
        /// <summary>
        /// Username and display name are trimmed, but the password is taken verbatim, so leading or
        /// trailing spaces count toward its length.
        /// </summary>
        public string Username => _txtUser.Text.Trim();
        public string DisplayName => _txtDisplay.Text.Trim();
        public string Password => _txtPass.Text;

        public PortalLoginDialog(IReadOnlyList<CustomerPick>? customers)
        {
            _cmbCustomer = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 360, Anchor = AnchorStyles.Left | AnchorStyles.Right };
            _txtUser = new TextBox { Width = 360, Anchor = AnchorStyles.Left | AnchorStyles.Right };
            _txtDisplay = new TextBox { Width = 360, Anchor = AnchorStyles.Left | AnchorStyles.Right };
            _txtPass = new TextBox { Width = 360, UseSystemPasswordChar = true, Anchor = AnchorStyles.Left | AnchorStyles.Right };
            _txtPass2 = new TextBox { Width = 360, UseSystemPasswordChar = true, Anchor = AnchorStyles.Left | AnchorStyles.Right };
            _isAdd = customers != null;
            Text = _isAdd ? "Add B2B portal customer" : "Reset password";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(560, _isAdd ? 360 : 240);
            MinimumSize = new Size(520, _isAdd ? 320 : 220);

            var table = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(16, 14, 16, 8) };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            var row = 0;
            // Each call adds a 36-pixel row, with a label in column 0 and the control filling
            // column 1, then moves to the next row. The order of calls therefore sets the order of
            // the fields.
            void Row(string label, Control c)
            {
                table.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
                table.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Padding = new Padding(0, 8, 12, 0) }, 0, row);
                c.Dock = DockStyle.Fill;
                c.Margin = new Padding(0, 3, 0, 3);
                table.Controls.Add(c, 1, row);
                row++;
            }

            if (_isAdd)
            {
                foreach (var c in customers!)
                    _cmbCustomer.Items.Add(c);
                // Picks the first customer so the add form opens with a valid selection.
                if (_cmbCustomer.Items.Count > 0)
                    _cmbCustomer.SelectedIndex = 0;
                Row("Customer (active)", _cmbCustomer);
                Row("Username", _txtUser);
                Row("Display name", _txtDisplay);
            }
            Row(_isAdd ? "Password" : "New password", _txtPass);
            Row("Confirm password", _txtPass2);

            // The hint goes in an auto-sized row after the field rows and spans both columns.
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            var hint = new Label
            {
                Text = (_isAdd
                    ? "Username: 3–40 letters, digits, . _ -  ·  "
                    : "") + "Password: at least 6 characters.",
                AutoSize = true,
                MaximumSize = new Size(500, 0),
                Padding = new Padding(0, 6, 0, 4)
            };
            table.Controls.Add(hint, 0, row); table.SetColumnSpan(hint, 2);

            // With DialogResult None, clicking the button does not close the dialog by itself;
            // only TryAccept closes it, after validation. Because it is also the AcceptButton,
            // Enter runs the same check.
            var btnOk = new Button { Text = _isAdd ? "Create login" : "Save", Tag = "Primary", AutoSize = true, MinimumSize = new Size(110, 32), DialogResult = DialogResult.None };
            var btnCancel = new Button { Text = "Cancel", AutoSize = true, MinimumSize = new Size(96, 32), DialogResult = DialogResult.Cancel };
            btnOk.Click += (_, _) => TryAccept();
            var footer = DialogChromeHelper.BuildStandardFooter(btnOk, btnCancel);
            // The footer is added after the scroll host. Docking is laid out in reverse order of
            // adding, so the footer takes its place at the bottom first and the scroll host fills
            // the rest.
            Controls.Add(DialogChromeHelper.CreateScrollHost(table, 72));
            Controls.Add(footer);
            AcceptButton = btnOk;
            CancelButton = btnCancel;
            ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
            DialogChromeHelper.StyleSaveCancelOnForm(this);
        }

        /// <summary>
        /// Runs the checks in order and shows only the first failure. In add mode it checks that a
        /// customer is chosen and that the username matches 3 to 40 letters, digits, dots,
        /// underscores or hyphens. In both modes it then checks a password length of at least 6 and
        /// a matching confirmation. For example, username "ab" fails before the password is looked
        /// at.
        /// </summary>
        private void TryAccept()
        {
            string? err = null;
            if (_isAdd)
            {
                if (CustomerId <= 0)
                    err = "Select a customer.";
                else if (!Regex.IsMatch(Username, "^[A-Za-z0-9._-]{3,40}$"))
                    err = "Username must be 3-40 characters: letters, digits, dot, underscore or hyphen.";
            }
            if (err == null && _txtPass.Text.Length < 6)
                err = "Password must be at least 6 characters.";
            if (err == null && _txtPass.Text != _txtPass2.Text)
                err = "Passwords do not match.";
            if (err != null)
            {
                MessageBox.Show(this, err, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Setting OK and then closing makes ShowDialog return OK, after which the caller reads
            // the properties.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
