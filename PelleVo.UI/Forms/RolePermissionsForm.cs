using System.Globalization;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>Power user (ROLE_PERMISSIONS): which screens a role may read and write.</summary>
public sealed class RolePermissionsForm(DorreViaApiClient api)
    : RoleAccessForm(api, "Role screen permissions", "permissions", "ScreenCode");

/// <summary>
/// One role's access rows of the current business, read and write per key (a screen code or a
/// setting key): pick the role, tick the boxes, save the whole set to
/// <c>/admin/roles/{roleId}/{section}</c>.
/// </summary>
public abstract class RoleAccessForm : Form
{
    private readonly DorreViaApiClient _api;
    private readonly string _section;
    private readonly string _keyColumn;
    private readonly ComboBox _role = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
    private readonly DataGridView _grid = new()
    {
        Dock = DockStyle.Fill,
        AllowUserToAddRows = false,
        AllowUserToDeleteRows = false,
        AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
    };

    protected RoleAccessForm(DorreViaApiClient api, string title, string section, string keyColumn)
    {
        _api = api;
        _section = section;
        _keyColumn = keyColumn;
        Text = title;
        Width = 900;
        Height = 640;
        StartPosition = FormStartPosition.CenterParent;

        _grid.Columns.Add("key", GridColumnFriendlyNames.Get(keyColumn));
        _grid.Columns.Add("name", "Name");
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "CanRead", HeaderText = "Can read" });
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "CanWrite", HeaderText = "Can write" });
        _grid.Columns["key"]!.ReadOnly = true;
        _grid.Columns["name"]!.ReadOnly = true;

        var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 48, Padding = new Padding(8) };
        var save = new Button { Text = "Save permissions", AutoSize = true, Tag = "Primary" };
        top.Controls.Add(new Label { Text = "Role", AutoSize = true, Padding = new Padding(0, 8, 6, 0) });
        top.Controls.Add(_role);
        top.Controls.Add(save);
        _role.SelectedIndexChanged += async (_, _) => await LoadRowsAsync().ConfigureAwait(true);
        save.Click += async (_, _) => await SaveAsync().ConfigureAwait(true);

        Controls.Add(_grid);
        Controls.Add(top);
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        Load += async (_, _) => await LoadRolesAsync().ConfigureAwait(true);
    }

    private async Task LoadRolesAsync()
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        var response = await _api.GetAsync("/admin/roles").ConfigureAwait(true);
        if (!response.Success || response.Data is not { } data || !data.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
        {
            MessageBox.Show(this, response.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        _role.Items.Clear();
        foreach (var r in items.EnumerateArray())
        {
            var id = BillChargeJson.Int(r, "RoleId");
            if (id > 0)
                _role.Items.Add(new RoleItem(id, BillChargeJson.Text(r, "RoleName")));
        }
        if (_role.Items.Count > 0)
            _role.SelectedIndex = 0;
    }

    private async Task LoadRowsAsync()
    {
        if (_role.SelectedItem is not RoleItem role)
            return;
        _api.SetBearerToken(SessionContext.BearerToken);
        var response = await _api.GetAsync($"/admin/roles/{role.Id}/{_section}").ConfigureAwait(true);
        // Cleared when the answer is in, so the last of two quick selections decides the rows.
        _grid.Rows.Clear();
        if (!response.Success || response.Data is not { } data)
        {
            MessageBox.Show(this, response.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (!data.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
            return;
        foreach (var row in items.EnumerateArray())
            _grid.Rows.Add(BillChargeJson.Text(row, _keyColumn), BillChargeJson.Text(row, "DisplayName"), Flag(row, "CanRead"), Flag(row, "CanWrite"));
    }

    private static bool Flag(JsonElement row, string name) =>
        BillChargeJson.Text(row, name) is var t && (t == "1" || t.Equals("true", StringComparison.OrdinalIgnoreCase));

    private async Task SaveAsync()
    {
        if (_role.SelectedItem is not RoleItem role)
        {
            MessageBox.Show(this, "Select a role.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        _grid.EndEdit();
        var items = _grid.Rows.Cast<DataGridViewRow>().Select(r => new Dictionary<string, object?>
        {
            [_keyColumn] = r.Cells["key"].Value?.ToString(),
            ["CanRead"] = r.Cells["CanRead"].Value is true,
            ["CanWrite"] = r.Cells["CanWrite"].Value is true,
        }).ToList();
        _api.SetBearerToken(SessionContext.BearerToken);
        var response = await _api.PutJsonAsync($"/admin/roles/{role.Id.ToString(CultureInfo.InvariantCulture)}/{_section}", new { items }).ConfigureAwait(true);
        MessageBox.Show(this, response.Message, response.Success ? Text : "Error", MessageBoxButtons.OK, response.Success ? MessageBoxIcon.Information : MessageBoxIcon.Error);
    }

    private sealed class RoleItem(int id, string name)
    {
        public int Id { get; } = id;

        public override string ToString() => name;
    }
}
