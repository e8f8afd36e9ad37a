/*
 * Edits the menu names of screens in a grid. A hidden "loaded" column keeps each name as it was
 * read, which is the baseline for detecting changes. Saving compares each trimmed edited name with
 * that baseline and sends one PUT per changed row, stopping at the first failure. It then
 * refreshes the session bootstrap, calls the callback and reloads the grid, which resets the
 * baselines.
 */
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>
/// Power user (MENU_DISPLAY_NAMES): the names the menu shows for each screen. Changed names are
/// saved one screen at a time; the session is then reloaded and <c>onSaved</c> rebuilds the menu.
/// </summary>
public sealed class MenuDisplayNamesForm : Form
{
    private readonly DorreViaApiClient _api;
    private readonly Action? _onSaved;
    private readonly DataGridView _grid = new()
    {
        Dock = DockStyle.Fill,
        AllowUserToAddRows = false,
        AllowUserToDeleteRows = false,
        AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
    };

    public MenuDisplayNamesForm(DorreViaApiClient api, Action? onSaved)
    {
        _api = api;
        _onSaved = onSaved;
        Text = "Menu display names";
        Width = 900;
        Height = 640;
        StartPosition = FormStartPosition.CenterParent;

        _grid.Columns.Add("id", "Id");
        _grid.Columns.Add("code", "Screen code");
        _grid.Columns.Add("module", "Module");
        _grid.Columns.Add("default", "Default name");
        _grid.Columns.Add("name", "Menu name");
        // Hidden copy of the name as loaded; SaveAsync compares the edited name against it.
        _grid.Columns.Add("loaded", "");
        _grid.Columns["id"]!.Visible = false;
        _grid.Columns["loaded"]!.Visible = false;
        foreach (var col in new[] { "code", "module", "default" })
            _grid.Columns[col]!.ReadOnly = true;

        var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 48, Padding = new Padding(8) };
        var reload = new Button { Text = AppShortcuts.ReloadLabel, AutoSize = true };
        var save = new Button { Text = "Save names", AutoSize = true, Tag = "Primary" };
        reload.Click += async (_, _) => await LoadAsync().ConfigureAwait(true);
        save.Click += async (_, _) => await SaveAsync().ConfigureAwait(true);
        top.Controls.Add(reload);
        top.Controls.Add(save);
        top.Controls.Add(new Label { Text = "Leave a name blank to use the default.", AutoSize = true, Padding = new Padding(12, 8, 0, 0) });

        Controls.Add(_grid);
        Controls.Add(top);
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        Load += async (_, _) => await LoadAsync().ConfigureAwait(true);
    }

    private async Task LoadAsync()
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        var response = await _api.GetAsync("/admin/menu-display-names").ConfigureAwait(true);
        // Rows are cleared before the reply is checked, so a failed load leaves the grid empty.
        _grid.Rows.Clear();
        if (!response.Success || response.Data is not { } data || !data.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
        {
            MessageBox.Show(this, response.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        foreach (var row in items.EnumerateArray())
        {
            // The name goes into both the editable "name" cell and the hidden "loaded" cell.
            var name = BillChargeJson.Text(row, "DisplayName");
            _grid.Rows.Add(BillChargeJson.Int(row, "ScreenId"), BillChargeJson.Text(row, "ScreenCode"), BillChargeJson.Text(row, "ModuleName"),
                BillChargeJson.Text(row, "DefaultName"), name, name);
        }
    }

    private async Task SaveAsync()
    {
        // Commits any cell still being edited, so its text is part of the comparison.
        _grid.EndEdit();
        // Only the edited side is trimmed. For example, loaded "Sales" and typed " Sales " count
        // as unchanged, while a cleared cell counts as changed and is sent as "".
        var changed = _grid.Rows.Cast<DataGridViewRow>()
            .Where(r => (r.Cells["name"].Value?.ToString() ?? "").Trim() != (r.Cells["loaded"].Value?.ToString() ?? ""))
            .ToList();
        if (changed.Count == 0)
        {
            MessageBox.Show(this, "No names were changed.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        _api.SetBearerToken(SessionContext.BearerToken);
        // Rows are sent one at a time. If one fails, the rows before it stay saved on the server,
        // and since their "loaded" values are not updated, they count as changed again on the next
        // save.
        foreach (var row in changed)
        {
            var response = await _api.PutJsonAsync($"/admin/menu-display-names/{row.Cells["id"].Value}",
                new { DisplayName = (row.Cells["name"].Value?.ToString() ?? "").Trim() }).ConfigureAwait(true);
            if (!response.Success)
            {
                MessageBox.Show(this, response.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
        }

        // The menu is built from the session's screen list, so the session is reloaded first.
        await new AuthService(_api).RefreshBootstrapAsync().ConfigureAwait(true);
        // Called after the bootstrap refresh, so the rebuilt menu reads the new names.
        _onSaved?.Invoke();
        MessageBox.Show(this, "Menu names saved.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        // Reloading sets new baselines, so the names just saved no longer count as changed.
        await LoadAsync().ConfigureAwait(true);
    }
}
