/*
 * Edits the host names the store is served on, through an inline editor above a grid loaded from
 * the admin domains endpoint. Selecting a row loads it into the editor and sets _editingId, and
 * New clears it, so the next Save is a POST instead of a PUT to that id. Save reduces the typed
 * text to a bare lower-case host before a minimal shape check. A successful save or delete reloads
 * the grid and then clears the editor, and the bearer token from SessionContext is set before each
 * request.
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
/// The web domains the online store answers on: list, add, edit and delete, with the editor
/// above the grid as on <see cref="EcommOrderStatusesForm"/>.
/// </summary>
public sealed class EcommDomainsForm : Form
{
    private readonly DorreViaApiClient _api;
    private readonly DataGridView _grid = new() { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
    /// <summary>
    /// The placeholder shows the expected form: a host only, with no scheme or path.
    /// </summary>
    private readonly TextBox _txtDomain = new() { BorderStyle = BorderStyle.FixedSingle, Width = 280, Height = 28, PlaceholderText = "shop.example.com" };
    private readonly CheckBox _chkPrimary = new() { Text = "Primary", AutoSize = true };
    private readonly CheckBox _chkActive = new() { Text = "Active", AutoSize = true, Checked = true };
    private readonly Label _status = new() { AutoSize = true, Tag = "Welcome" };
    /// <summary>
    /// Id of the domain in the editor; null or a value not above 0 means a new domain.
    /// </summary>
    private int? _editingId;

    public EcommDomainsForm(DorreViaApiClient api)
    {
        _api = api;
        Text = "Ecommerce Domains";
        Width = 1000;
        Height = 600;
        StartPosition = FormStartPosition.CenterParent;

        var editor = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, Padding = new Padding(4) };
        var btnSave = new Button { Text = "Save", Tag = "Primary", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var btnNew = new Button { Text = "New", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var btnDelete = new Button { Text = "Delete", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var btnReload = new Button { Text = "Reload", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        editor.Controls.AddRange(new Control[]
        {
            new Label { Text = "Domain", AutoSize = true, Padding = new Padding(4, 8, 4, 0) }, _txtDomain, _chkPrimary, _chkActive,
            btnSave, btnNew, btnDelete, btnReload, _status
        });

        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new Padding(8) };
        // The editor fits in a single fixed row of 52 pixels.
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var frame = new Panel { Dock = DockStyle.Fill, Tag = "GridFrame", Padding = new Padding(2) };
        frame.Controls.Add(_grid);
        root.Controls.Add(editor, 0, 0);
        root.Controls.Add(frame, 0, 1);
        Controls.Add(root);

        _grid.DataBindingComplete += (_, _) => DataGridViewPresentationHelper.ApplyFriendlyHeaders(_grid);
        // Any change of the current row reloads the editor and discards unsaved edits.
        _grid.SelectionChanged += (_, _) => LoadSelected();
        btnSave.Click += async (_, _) => await SaveAsync().ConfigureAwait(true);
        btnNew.Click += (_, _) => ClearEditor();
        btnDelete.Click += async (_, _) => await DeleteAsync().ConfigureAwait(true);
        btnReload.Click += async (_, _) => await ReloadAsync().ConfigureAwait(true);
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        Load += async (_, _) => await ReloadAsync().ConfigureAwait(true);
    }

    private async Task ReloadAsync()
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        var r = await _api.GetAsync("/ecomm/admin/domains").ConfigureAwait(true);
        // Without an items array in the response, the grid is emptied and the message, or a
        // default, goes to both the status label and a warning box.
        if (!r.Success || r.Data is not JsonElement root || !root.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
        {
            _grid.DataSource = null;
            _status.Text = r.Message ?? "Failed to load.";
            MessageBox.Show(this, r.Message ?? "Failed to load domains.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        _grid.DataSource = JsonGridHelper.JsonArrayToDataTable(items);
        _status.Text = items.GetArrayLength() + " domain(s)";
    }

    private void ClearEditor()
    {
        // Clearing the id makes the next Save a POST.
        _editingId = null;
        _txtDomain.Text = "";
        _chkPrimary.Checked = false;
        _chkActive.Checked = true;
        _status.Text = "New domain";
    }

    private void LoadSelected()
    {
        if (_grid.CurrentRow?.DataBoundItem is not DataRowView drv)
            return;
        // With a non-positive id here, SaveAsync posts a new domain and DeleteAsync refuses.
        _editingId = B2bUi.ToInt(B2bUi.Cell(drv, "domainId", "DomainId"));
        _txtDomain.Text = B2bUi.CellStr(drv, "domainName", "DomainName");
        _chkPrimary.Checked = B2bUi.ToBool(B2bUi.Cell(drv, "isPrimary", "IsPrimary"));
        _chkActive.Checked = B2bUi.ToBool(B2bUi.Cell(drv, "isActive", "IsActive"));
        _status.Text = $"Editing #{_editingId}";
    }

    private async Task SaveAsync()
    {
        // A pasted address keeps only its host: "https://Shop.Example.com/" is saved as "shop.example.com".
        var domain = _txtDomain.Text.Trim().ToLowerInvariant();
        // Everything up to and including the first "://" is dropped, whatever the scheme.
        var scheme = domain.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0)
            domain = domain.Substring(scheme + 3);
        // Everything from the first slash on is then dropped. A port is not removed, so
        // "shop.example.com:8080/x" is saved as "shop.example.com:8080".
        domain = domain.Split('/')[0];
        // The only shape rules are: not empty, at least one dot, and no space. So "localhost" is
        // rejected.
        if (domain.Length == 0 || !domain.Contains('.') || domain.Contains(' '))
        {
            MessageBox.Show(this, "Enter a domain name such as shop.example.com.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The body carries the reduced host, not the raw text, along with both flags exactly as
        // ticked.
        var body = new Dictionary<string, object?> { ["domainName"] = domain, ["isPrimary"] = _chkPrimary.Checked, ["isActive"] = _chkActive.Checked, ["source"] = "ERPWindows" };
        _api.SetBearerToken(SessionContext.BearerToken);
        ApiResponseDto r = _editingId is > 0
            ? await _api.PutJsonAsync($"/ecomm/admin/domains/{_editingId}", body)
            : await _api.PostJsonAsync("/ecomm/admin/domains", body);
        if (!r.Success)
        {
            MessageBox.Show(this, r.Message ?? "Save failed.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        // The reload comes before clearing because rebinding the grid can raise SelectionChanged
        // and refill the editor; clearing last leaves it blank.
        await ReloadAsync().ConfigureAwait(true);
        ClearEditor();
    }

    private async Task DeleteAsync()
    {
        // Only a domain loaded from a grid row can be removed.
        if (_editingId is not > 0)
        {
            MessageBox.Show(this, "Select a domain first.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // The confirmation names the text now in the box, which may have been edited since the row
        // was loaded.
        if (MessageBox.Show(this, $"Remove domain {_txtDomain.Text.Trim()}?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        _api.SetBearerToken(SessionContext.BearerToken);
        var r = await _api.DeleteAsync($"/ecomm/admin/domains/{_editingId}").ConfigureAwait(true);
        if (!r.Success)
        {
            MessageBox.Show(this, r.Message ?? "Delete failed.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        await ReloadAsync().ConfigureAwait(true);
        ClearEditor();
    }
}
