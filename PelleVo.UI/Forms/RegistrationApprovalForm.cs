using System.Data;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>
/// Power user (REGISTRATION_APPROVAL): approves, with a role of the current business, or declines
/// the user accounts requested through sign-up, like <see cref="BusinessRegistrationApprovalForm"/>
/// does for businesses.
/// </summary>
public sealed class RegistrationApprovalForm : Form
{
    private readonly DorreViaApiClient _api;
    private readonly DataGridView _grid = new();

    public RegistrationApprovalForm(DorreViaApiClient api)
    {
        _api = api;
        Text = "Registration Approvals";
        Width = 1100;
        Height = 600;
        StartPosition = FormStartPosition.CenterParent;

        var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(8) };
        var refreshBtn = new Button { Text = "Refresh", AutoSize = true };
        refreshBtn.Click += async (_, _) => await ReloadAsync().ConfigureAwait(true);
        toolbar.Controls.Add(refreshBtn);
        toolbar.Controls.Add(new Label { Text = "Approving activates the account with the role you select.", AutoSize = true, Padding = new Padding(12, 8, 0, 0) });

        _grid.Dock = DockStyle.Fill;
        // Editable so the approve and reject button columns take clicks; data columns are locked after binding.
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.MultiSelect = false;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.CellContentClick += async (_, e) => await OnCellClickAsync(e).ConfigureAwait(true);
        _grid.DataBindingComplete += (_, _) =>
        {
            DataGridViewPresentationHelper.ApplyFriendlyHeaders(_grid);
            DataGridViewPresentationHelper.HideTechnicalColumns(_grid, "RegistrationRequestId", false);
            GridActionColumnHelper.EnsureApproveRejectColumns(_grid);
            GridActionColumnHelper.SetDataColumnsReadOnly(_grid, true);
        };

        var limitsPanel = RegistrationLimitsUi.Create(_api, "userRegistration", "User registrations per IP");
        limitsPanel.Dock = DockStyle.Top;

        Controls.Add(_grid);
        Controls.Add(limitsPanel);
        Controls.Add(toolbar);
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        GridScreenWidthHelper.ApplyForStandardGridScreen(this, Padding.Empty, toolbar);
        Load += async (_, _) => await ReloadAsync().ConfigureAwait(true);
    }

    private async Task ReloadAsync()
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        var response = await _api.GetAsync("/admin/registration-requests").ConfigureAwait(true);
        if (!response.Success)
        {
            MessageBox.Show(this, response.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        _grid.DataSource = response.Data?.TryGetProperty("items", out var items) == true ? JsonGridHelper.JsonArrayToDataTable(items) : null;
    }

    private async Task OnCellClickAsync(DataGridViewCellEventArgs e)
    {
        if (e.RowIndex < 0 || e.ColumnIndex < 0 || !GridActionColumnHelper.TryGetRowData(_grid, e.RowIndex, out var row) || row is null)
            return;
        var column = _grid.Columns[e.ColumnIndex].Name;
        if (column == GridActionColumnHelper.ColApprove)
            await ResolveAsync(row, approve: true).ConfigureAwait(true);
        else if (column == GridActionColumnHelper.ColReject)
            await ResolveAsync(row, approve: false).ConfigureAwait(true);
    }

    private async Task ResolveAsync(DataRow row, bool approve)
    {
        if (!row.Table.Columns.Contains("RegistrationRequestId") || !long.TryParse(row["RegistrationRequestId"]?.ToString(), out var requestId) || requestId <= 0)
            return;
        var who = row.Table.Columns.Contains("Username") ? row["Username"]?.ToString() ?? "this user" : "this user";

        object payload;
        if (approve)
        {
            var roleId = await PickRoleAsync(who).ConfigureAwait(true);
            if (roleId == null)
                return;
            payload = new { registrationRequestId = requestId, approve = true, roleId = roleId.Value };
        }
        else
        {
            if (MessageBox.Show(this, $"Reject “{who}”?", "Reject", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            payload = new { registrationRequestId = requestId, approve = false };
        }

        _api.SetBearerToken(SessionContext.BearerToken);
        var response = await _api.PostJsonAsync("/admin/registration-resolve", payload).ConfigureAwait(true);
        MessageBox.Show(this, response.Message, response.Success ? (approve ? "Approve" : "Reject") : "Error", MessageBoxButtons.OK,
            response.Success ? MessageBoxIcon.Information : MessageBoxIcon.Error);
        if (response.Success)
            await ReloadAsync().ConfigureAwait(true);
    }

    /// <summary>The role chosen for the approved account, or null when cancelled or none is listed.</summary>
    private async Task<long?> PickRoleAsync(string who)
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        var response = await _api.GetAsync("/admin/roles").ConfigureAwait(true);
        var roles = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Top };
        if (response.Success && response.Data?.TryGetProperty("items", out var items) == true && items.ValueKind == JsonValueKind.Array)
            foreach (var r in items.EnumerateArray())
                if (BillChargeJson.Int(r, "RoleId") > 0)
                    roles.Items.Add(new KeyValuePair<long, string>(BillChargeJson.Int(r, "RoleId"), BillChargeJson.Text(r, "RoleName")));
        if (roles.Items.Count == 0)
        {
            MessageBox.Show(this, "No roles available to give the new user.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return null;
        }
        roles.DisplayMember = "Value";
        roles.SelectedIndex = 0;

        using var dlg = new Form
        {
            Text = "Approve registration",
            Width = 420,
            Height = 170,
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = false,
            Padding = new Padding(12),
        };
        var ok = new Button { Text = "Approve", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom, Height = 32 };
        dlg.Controls.Add(roles);
        dlg.Controls.Add(new Label { Text = $"Role for “{who}”", Dock = DockStyle.Top, Height = 24 });
        dlg.Controls.Add(ok);
        dlg.AcceptButton = ok;
        ThemeEngine.ApplyTheme(dlg, SessionContext.CurrentTheme);
        if (dlg.ShowDialog(this) != DialogResult.OK || roles.SelectedItem is not KeyValuePair<long, string> role)
            return null;
        return role.Key;
    }
}
