/*
 * Collects a user account's fields in a two-column form and posts them to the admin users endpoint
 * to create or update the account. A userId of zero or less means a new user: it changes the
 * title, button text and password label, and makes a password required. The constructor fills the
 * text boxes, checkboxes and client access from the optional DataRow. On Load, roles and themes
 * are fetched concurrently and the row's ids preselect matching entries. SaveAsync validates,
 * builds a JSON body and closes with OK only when the server reports success.
 */
using System;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>Create or edit an application user account.</summary>
internal sealed class UserEditDialog : Form
{
    private readonly DorreViaApiClient _api;
    /// <summary>
    /// Zero or less marks creation; the value is sent as id in the save body.
    /// </summary>
    private readonly int _userId;

    private readonly TextBox _username = new() { Dock = DockStyle.Fill };
    private readonly TextBox _display = new() { Dock = DockStyle.Fill };
    private readonly TextBox _email = new() { Dock = DockStyle.Fill, PlaceholderText = "user@example.com" };
    private readonly ComboBox _roles = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
    private readonly ComboBox _themes = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
    private readonly ComboBox _clientAccess = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
    private readonly CheckBox _active = new() { Text = "Active", AutoSize = true };
    private readonly CheckBox _approved = new() { Text = "Approved", AutoSize = true };
    private readonly CheckBox _super = new() { Text = "Super user", AutoSize = true };
    private readonly TextBox _password = new() { Dock = DockStyle.Fill, UseSystemPasswordChar = true };

    public UserEditDialog(DorreViaApiClient api, int userId, DataRow? source)
    {
        _api = api;
        _userId = userId;
        Text = userId <= 0 ? "New user" : "Edit user";
        Width = 460;
        Height = 520;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 11,
            Padding = new Padding(12),
        };

        // Each text field reads its column only if the row's table has it; a null row, a missing
        // column or a null cell gives an empty string.
        _username.Text = source?.Table.Columns.Contains("Username") == true ? source["Username"]?.ToString() ?? "" : "";
        _display.Text = source?.Table.Columns.Contains("DisplayName") == true ? source["DisplayName"]?.ToString() ?? "" : "";
        _email.Text = source?.Table.Columns.Contains("Email") == true ? source["Email"]?.ToString() ?? "" : "";
        // A new user starts active and approved but not a super user; for an existing row IsTruthy
        // decides each flag, so a missing column reads as false.
        _active.Checked = source == null || IsTruthy(source, "IsActive");
        _approved.Checked = source == null || IsTruthy(source, "IsApproved");
        _super.Checked = source != null && IsTruthy(source, "IsSuperUser");
        // Client access falls back to "Both" when there is no row, no column or a null value, and
        // is trimmed before being passed to ClientAccessChoices.Fill.
        var ca = source?.Table.Columns.Contains("ClientAccess") == true ? source["ClientAccess"]?.ToString()?.Trim() ?? "Both" : "Both";
        ClientAccessChoices.Fill(_clientAccess, ca);
        _password.PlaceholderText = userId <= 0 ? "Password (required)" : "New password (optional — leave blank to keep)";

        AddRow(0, "Username", _username);
        AddRow(1, "Display name", _display);
        AddRow(2, "Email", _email);
        AddRow(3, "Role", _roles);
        AddRow(4, "Default theme", _themes);
        AddRow(5, "Access to", _clientAccess);
        AddRow(6, "", _active);
        AddRow(7, "", _approved);
        AddRow(8, "", _super);
        AddRow(9, userId <= 0 ? "Password" : "New password", _password);

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            Height = 44,
        };
        // DialogResult.None keeps a click from closing the form; SaveAsync sets OK only after a
        // successful save, so validation or server errors leave the dialog open.
        var ok = new Button { Text = userId <= 0 ? "Create" : "Save", DialogResult = DialogResult.None };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
        // ConfigureAwait(true) resumes on the UI thread, where the message boxes and the
        // DialogResult change run.
        ok.Click += async (_, _) => await SaveAsync().ConfigureAwait(true);
        buttons.Controls.Add(ok);
        buttons.Controls.Add(cancel);

        Controls.Add(layout);
        Controls.Add(buttons);
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        // Roles and themes are requested when the form loads; until both calls return, those two
        // combos are empty.
        Load += async (_, _) => await LoadOptionsAsync(source).ConfigureAwait(true);

        // Puts the label in column 0 and the editor in column 1 of row r; the checkbox rows pass
        // an empty label, leaving a blank caption cell.
        void AddRow(int r, string label, Control c)
        {
            var lbl = new Label
            {
                Text = label,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
            };
            layout.Controls.Add(lbl, 0, r);
            layout.Controls.Add(c, 1, r);
        }
    }

    /// <summary>
    /// Reads a loosely typed flag cell as a bool: a missing column, DBNull or null is false, a bool
    /// passes through, and strings accept true/yes/y/on/1 or false/no/n/off/0 ignoring case.
    /// </summary>
    private static bool IsTruthy(DataRow row, string col)
    {
        if (!row.Table.Columns.Contains(col) || row[col] is DBNull or null)
            return false;
        var v = row[col];
        if (v is bool b)
            return b;
        // Converting every numeric type to decimal lets one zero test cover them all: 1L becomes
        // 1m and gives true, 0.0 becomes 0m and gives false.
        if (v is byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal)
            return Convert.ToDecimal(v, CultureInfo.InvariantCulture) != 0m;
        var s = Convert.ToString(v, CultureInfo.InvariantCulture)?.Trim() ?? "";
        if (s.Length == 0)
            return false;
        if (s.Equals("true", StringComparison.OrdinalIgnoreCase) || s.Equals("yes", StringComparison.OrdinalIgnoreCase)
            || s.Equals("y", StringComparison.OrdinalIgnoreCase) || s.Equals("on", StringComparison.OrdinalIgnoreCase) || s == "1")
            return true;
        if (s.Equals("false", StringComparison.OrdinalIgnoreCase) || s.Equals("no", StringComparison.OrdinalIgnoreCase)
            || s.Equals("n", StringComparison.OrdinalIgnoreCase) || s.Equals("off", StringComparison.OrdinalIgnoreCase) || s == "0")
            return false;
        // Any other string is parsed as a number, first with invariant separators and then with
        // the current culture's, so "2.5" is true while "abc" is false.
        if (decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var inv))
            return inv != 0m;
        return decimal.TryParse(s, NumberStyles.Number, CultureInfo.CurrentCulture, out var cur) && cur != 0m;
    }

    private async Task LoadOptionsAsync(DataRow? source)
    {
        // Both requests run concurrently; each fills only its own combo, so neither depends on the
        // other's result.
        await Task.WhenAll(LoadRolesAsync(source), LoadThemesAsync(source)).ConfigureAwait(true);
    }

    /// <summary>
    /// Rebuilds the role list and selects the row's RoleId, or the first role when there is no row
    /// or no id matches.
    /// </summary>
    private async Task LoadRolesAsync(DataRow? source)
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        var res = await _api.GetAsync("/admin/roles").ConfigureAwait(true);
        _roles.Items.Clear();
        var idx = 0;
        var roleId = 0;
        // RoleId is parsed from the cell's text; a missing or non-numeric value leaves 0, which
        // never matches because roles with an id of zero or less are skipped.
        if (source != null && source.Table.Columns.Contains("RoleId") && int.TryParse(source["RoleId"]?.ToString(), out var rid))
            roleId = rid;

        // On failure no roles are added and no message is shown, unlike the theme list.
        if (res.Success && res.Data is { } d && d.TryGetProperty("items", out var items))
        {
            // i counts only added roles so it matches the combo index: items with ids 0, 4 and 7
            // and a row RoleId of 7 give entries 4 and 7, and idx 1.
            var i = 0;
            foreach (var row in items.EnumerateArray())
            {
                var id = row.TryGetProperty("RoleId", out var rv) ? rv.GetInt32() : 0;
                var nm = row.TryGetProperty("RoleName", out var rn) ? rn.GetString() ?? "" : "";
                if (id <= 0)
                    continue;
                _roles.Items.Add(new RoleItem(id, nm));
                if (id == roleId)
                    idx = i;
                i++;
            }
        }

        // With no roles nothing is selected, and SaveAsync then sends a null roleId.
        if (_roles.Items.Count > 0)
            _roles.SelectedIndex = idx;
    }

    /// <summary>
    /// The first entry has a null id for the automatic theme and stays selected unless the row's
    /// DefaultThemeId matches a listed theme.
    /// </summary>
    private async Task LoadThemesAsync(DataRow? source)
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        var res = await _api.GetAsync("/admin/themes").ConfigureAwait(true);
        _themes.Items.Clear();
        _themes.Items.Add(new ThemeItem(null, "Automatic (personal or business default)"));
        var idx = 0;
        long selectedId = 0;
        if (source != null && source.Table.Columns.Contains("DefaultThemeId") && long.TryParse(source["DefaultThemeId"]?.ToString(), out var des))
            selectedId = des;

        if (res.Success && res.Data is { } d && d.TryGetProperty("items", out var items))
        {
            foreach (var row in items.EnumerateArray())
            {
                var id = row.TryGetProperty("ThemeId", out var iv) ? iv.GetInt64() : 0L;
                // A missing or null label falls back to "Theme #" plus the id.
                var nm = row.TryGetProperty("ThemeLabel", out var tn) ? tn.GetString() ?? $"Theme #{id}" : $"Theme #{id}";
                if (id <= 0)
                    continue;
                _themes.Items.Add(new ThemeItem(id, nm));
                if (id == selectedId)
                    idx = _themes.Items.Count - 1;
            }
        }
        else
        {
            // After a failed load the list still holds the automatic entry, so a save can proceed
            // with no explicit theme.
            MessageBox.Show(this, res.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        // idx is always a valid index here because the automatic entry is always present.
        _themes.SelectedIndex = idx;
    }

    /// <summary>
    /// Validation stops at the first problem with a warning and leaves the dialog open.
    /// </summary>
    private async Task SaveAsync()
    {
        var username = _username.Text.Trim();
        if (string.IsNullOrWhiteSpace(username))
        {
            MessageBox.Show(this, "Username is required.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var email = _email.Text.Trim();
        if (string.IsNullOrWhiteSpace(email))
        {
            MessageBox.Show(this, "Email is required.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Only new users need a password; when editing, a blank box is allowed.
        if (_userId <= 0 && string.IsNullOrWhiteSpace(_password.Text))
        {
            MessageBox.Show(this, "Password is required for a new user.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Pattern matches turn a missing selection into null, and choosing the automatic theme
        // also yields a null defaultThemeId.
        int? roleId = _roles.SelectedItem is RoleItem ri ? ri.Id : null;
        long? themeId = _themes.SelectedItem is ThemeItem ti ? ti.Id : null;

        // Property names become the JSON keys; displayName may be empty, and password is null when
        // the box is blank or whitespace, otherwise sent untrimmed.
        var body = new
        {
            id = _userId,
            username,
            displayName = _display.Text.Trim(),
            email,
            roleId,
            defaultThemeId = themeId,
            clientAccess = ClientAccessChoices.SelectedId(_clientAccess),
            isActive = _active.Checked,
            isApproved = _approved.Checked,
            isSuperUser = _super.Checked,
            password = string.IsNullOrWhiteSpace(_password.Text) ? null : _password.Text,
        };

        _api.SetBearerToken(SessionContext.BearerToken);
        var res = await _api.PostJsonAsync("/admin/users", body).ConfigureAwait(true);
        // The server message is shown for both outcomes; on failure the caption is "Error" and the
        // form stays open for correction.
        MessageBox.Show(this, res.Message, res.Success ? Text : "Error", MessageBoxButtons.OK, res.Success ? MessageBoxIcon.Information : MessageBoxIcon.Error);
        if (res.Success)
            DialogResult = DialogResult.OK;
    }

    /// <summary>
    /// ToString supplies the text the combo displays, while Id carries the value sent on save.
    /// </summary>
    private sealed class RoleItem
    {
        public RoleItem(int id, string name)
        {
            Id = id;
            Name = name;
        }

        public int Id { get; }

        public string Name { get; }

        public override string ToString() => Name;
    }

    /// <summary>
    /// Id is nullable so one entry can stand for no explicit theme; ToString gives the combo its
    /// display text.
    /// </summary>
    private sealed class ThemeItem
    {
        public ThemeItem(long? id, string name)
        {
            Id = id;
            Name = name;
        }

        public long? Id { get; }

        public string Name { get; }

        public override string ToString() => Name;
    }
}
