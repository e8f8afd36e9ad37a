/*
 * Lets a power user pick a user, tick the branches that user may work in, and save that set with a
 * PUT. On load it fetches the branch and user lists. Selecting a user clears every tick and then
 * ticks the branches the server returns for that user. Save sends the ticked branch ids as the
 * user's whole set. Branch and user items are KeyValuePair<long, string> entries, with the id as
 * Key and the shown name as Value.
 */
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>Power user: which branches of the business a user may work in.</summary>
public sealed class UserBranchAccessForm : Form
{
    private readonly DorreViaApiClient _api;
    private readonly ComboBox _user = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 280 };
    private readonly CheckedListBox _branches = new() { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false };

    public UserBranchAccessForm(DorreViaApiClient api)
    {
        _api = api;
        Text = "Assign users to branches";
        Width = 520;
        Height = 480;
        StartPosition = FormStartPosition.CenterParent;

        var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 48, Padding = new Padding(8) };
        top.Controls.Add(new Label { Text = "User", AutoSize = true, Padding = new Padding(0, 8, 6, 0) });
        top.Controls.Add(_user);
        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 48, Padding = new Padding(8) };
        var save = new Button { Text = "Save access", Tag = "Primary", AutoSize = true };
        save.Click += async (_, _) => await SaveAsync().ConfigureAwait(true);
        actions.Controls.Add(save);
        // Selection changes drive LoadAccessAsync, including the first selection made at the end
        // of LoadListsAsync.
        _user.SelectedIndexChanged += async (_, _) => await LoadAccessAsync().ConfigureAwait(true);

        Controls.Add(_branches);
        Controls.Add(actions);
        Controls.Add(top);
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        Load += async (_, _) => await LoadListsAsync().ConfigureAwait(true);
    }

    private async Task LoadListsAsync()
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        var branches = await _api.GetAsync("/admin/branches").ConfigureAwait(true);
        var users = await _api.GetAsync("/admin/users").ConfigureAwait(true);
        // If either list fails, nothing is added. The message shown comes from the branch call,
        // unless only the user call failed.
        if (!branches.Success || !users.Success)
        {
            MessageBox.Show(this, branches.Success ? users.Message : branches.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        foreach (var b in Items(branches.Data))
            _branches.Items.Add(new KeyValuePair<long, string>(BillChargeJson.Int(b, "BranchId"), BillChargeJson.Text(b, "BranchName")));
        _branches.DisplayMember = "Value";
        foreach (var u in Items(users.Data))
        {
            var name = BillChargeJson.Text(u, "DisplayName");
            // A user with an empty display name is shown by username.
            _user.Items.Add(new KeyValuePair<long, string>(BillChargeJson.Int(u, "UserId"), name.Length > 0 ? name : BillChargeJson.Text(u, "Username")));
        }
        _user.DisplayMember = "Value";
        // Selecting the first user raises SelectedIndexChanged, which loads that user's ticks.
        if (_user.Items.Count > 0)
            _user.SelectedIndex = 0;
    }

    /// <summary>
    /// Returns no elements when data is null, has no items property, or items is not an array.
    /// </summary>
    private static IEnumerable<JsonElement> Items(JsonElement? data) =>
        data is { } d && d.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array ? items.EnumerateArray() : [];

    /// <summary>Ticks the branches the selected user has now.</summary>
    private async Task LoadAccessAsync()
    {
        // Ticks are cleared first, so a failed or empty response leaves nothing checked rather
        // than the previous user's branches.
        for (var i = 0; i < _branches.Items.Count; i++)
            _branches.SetItemChecked(i, false);
        if (_user.SelectedItem is not KeyValuePair<long, string> user)
            return;
        _api.SetBearerToken(SessionContext.BearerToken);
        var response = await _api.GetAsync($"/admin/users/{user.Key}/branches").ConfigureAwait(true);
        if (!response.Success || response.Data is not { } data || !data.TryGetProperty("branchIds", out var ids) || ids.ValueKind != JsonValueKind.Array)
            return;
        // Ids are compared as text: each branchIds element's text is matched against the branch
        // Key's ToString(), so 12 matches "12" whether the element is a number or a string.
        var granted = ids.EnumerateArray().Select(e => e.ToString()).ToHashSet();
        for (var i = 0; i < _branches.Items.Count; i++)
            _branches.SetItemChecked(i, granted.Contains(((KeyValuePair<long, string>)_branches.Items[i]).Key.ToString()));
    }

    private async Task SaveAsync()
    {
        if (_user.SelectedItem is not KeyValuePair<long, string> user)
        {
            MessageBox.Show(this, "Select a user.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Every ticked branch goes into the body, so unticking all of them sends an empty list.
        var branchIds = _branches.CheckedItems.Cast<KeyValuePair<long, string>>().Select(b => b.Key).ToList();
        _api.SetBearerToken(SessionContext.BearerToken);
        var response = await _api.PutJsonAsync($"/admin/users/{user.Key}/branches", new { branchIds }).ConfigureAwait(true);
        MessageBox.Show(this, response.Message, response.Success ? Text : "Error", MessageBoxButtons.OK, response.Success ? MessageBoxIcon.Information : MessageBoxIcon.Error);
    }
}
