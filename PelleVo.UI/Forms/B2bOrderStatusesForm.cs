/*
 * A Windows Forms screen that lists B2B order statuses from an HTTP API in a read-only grid and
 * edits them one at a time. Reload fetches the list into the grid. Selecting a row copies its
 * values into the editor controls and stores the row id in _editingId. That id decides whether
 * Save sends PUT or POST and which record Delete targets. After a successful Save or Delete the
 * form reloads the grid and then clears the editor, and every API call first copies the session
 * bearer token onto the client.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

public sealed class B2bOrderStatusesForm : Form
{
    private readonly DorreViaApiClient _api;
    /// <summary>
    /// Single, full-row selection means CurrentRow is the one row LoadSelected reads into the
    /// editor.
    /// </summary>
    private readonly DataGridView _grid = new DataGridView
    {
        Dock = DockStyle.Fill,
        ReadOnly = true,
        AllowUserToAddRows = false,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect,
        MultiSelect = false,
        AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells,
    };

    // Editors
    private readonly TextBox _txtCode = new TextBox { BorderStyle = BorderStyle.FixedSingle, Width = 140, Height = 28 };
    private readonly TextBox _txtName = new TextBox { BorderStyle = BorderStyle.FixedSingle, Width = 180, Height = 28 };
    /// <summary>
    /// Sort accepts 0 to 9999. LoadSelected clamps values from the server into this range, so 12000
    /// shows as 9999 and -3 shows as 0.
    /// </summary>
    private readonly NumericUpDown _numSort = new NumericUpDown { Minimum = 0, Maximum = 9999, Width = 72 };
    /// <summary>
    /// The placeholder is only a hint. An empty or blank box is sent as a null colorHex.
    /// </summary>
    private readonly TextBox _txtColor = new TextBox { BorderStyle = BorderStyle.FixedSingle, Width = 90, Height = 28, PlaceholderText = "#1b3022" };
    private readonly CheckBox _chkDefault = new CheckBox { Text = "Default", AutoSize = true };
    private readonly CheckBox _chkFinal = new CheckBox { Text = "Final", AutoSize = true };
    private readonly CheckBox _chkDelivered = new CheckBox { Text = "Delivered", AutoSize = true };
    private readonly CheckBox _chkCancelled = new CheckBox { Text = "Cancelled", AutoSize = true };
    /// <summary>
    /// Active starts checked, matching the state ClearEditor restores for a new status.
    /// </summary>
    private readonly CheckBox _chkActive = new CheckBox { Text = "Active", AutoSize = true, Checked = true };
    private readonly Label _status = new Label { AutoSize = true, Tag = "Welcome" };

    /// <summary>
    /// A null or non-positive value means the editor holds a new status. A positive value is the id
    /// of the row loaded from the grid and is used in the PUT and DELETE URLs.
    /// </summary>
    private int? _editingId;

    public B2bOrderStatusesForm(DorreViaApiClient api)
    {
        _api = api;
        Text = "B2B Order Statuses";
        Width = 1100;
        Height = 680;
        StartPosition = FormStartPosition.CenterScreen;

        var editorRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            Padding = new Padding(4),
        };
        editorRow.Controls.Add(Lbl("Code"));
        editorRow.Controls.Add(_txtCode);
        editorRow.Controls.Add(Lbl("Name"));
        editorRow.Controls.Add(_txtName);
        editorRow.Controls.Add(Lbl("Sort"));
        editorRow.Controls.Add(_numSort);
        editorRow.Controls.Add(Lbl("Color"));
        editorRow.Controls.Add(_txtColor);
        editorRow.Controls.Add(_chkDefault);
        editorRow.Controls.Add(_chkFinal);
        editorRow.Controls.Add(_chkDelivered);
        editorRow.Controls.Add(_chkCancelled);
        editorRow.Controls.Add(_chkActive);
        var btnSave = new Button { Text = "Save", Tag = "Primary", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var btnNew = new Button { Text = "New", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var btnDelete = new Button { Text = "Delete", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var btnReload = new Button { Text = "Reload", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        editorRow.Controls.Add(btnSave);
        editorRow.Controls.Add(btnNew);
        editorRow.Controls.Add(btnDelete);
        editorRow.Controls.Add(btnReload);
        editorRow.Controls.Add(_status);

        var shell = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new Padding(8) };
        // The editor row has a fixed 88-pixel height and the grid takes the rest. Editor controls
        // that do not fit on one line wrap inside that height.
        shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 88));
        shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var gridFrame = new Panel { Dock = DockStyle.Fill, Tag = "GridFrame", Padding = new Padding(2) };
        gridFrame.Controls.Add(_grid);

        shell.Controls.Add(editorRow, 0, 0);
        shell.Controls.Add(gridFrame, 0, 1);
        Controls.Add(shell);

        // This fires after every DataSource assignment, so headers are renamed and id columns
        // hidden again on each reload.
        _grid.DataBindingComplete += (_, _) =>
        {
            DataGridViewPresentationHelper.ApplyFriendlyHeaders(_grid);
            B2bUi.HideColumns(_grid, "id", "Id");
        };

        // SelectionChanged can also fire while the grid is being rebound. This is why Save and
        // Delete clear the editor only after ReloadAsync returns.
        _grid.SelectionChanged += (_, _) => LoadSelected();
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) LoadSelected(); };
        btnSave.Click += async (_, _) => await SaveAsync().ConfigureAwait(true);
        btnNew.Click += (_, _) => ClearEditor();
        btnDelete.Click += async (_, _) => await DeleteAsync().ConfigureAwait(true);
        btnReload.Click += async (_, _) => await ReloadAsync().ConfigureAwait(true);

        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        // The first fetch runs when the form loads. ConfigureAwait(true) here and in the handlers
        // keeps the continuations on the UI thread, which the grid, label and message boxes need.
        Load += async (_, _) => await ReloadAsync().ConfigureAwait(true);
    }

    private static Label Lbl(string t) => new Label { Text = t, AutoSize = true, Padding = new Padding(4, 8, 4, 0) };

    private async Task ReloadAsync()
    {
        // The token is copied from SessionContext before every request rather than once in the
        // constructor.
        _api.SetBearerToken(SessionContext.BearerToken);
        ApiResponseDto resp = await _api.GetAsync("/b2b/order-statuses", CancellationToken.None, null).ConfigureAwait(true);

        // Loading succeeds only if the response reports success and Data is a JsonElement with an
        // "items" property that is an array. In every other case the grid is emptied and a warning
        // is shown.
        if (!resp.Success || resp.Data is not JsonElement data || !data.TryGetProperty("items", out JsonElement items) ||
            items.ValueKind != JsonValueKind.Array)
        {
            _grid.DataSource = null;
            _status.Text = resp.Message ?? "Failed to load.";
            MessageBox.Show(this, resp.Message ?? "Failed to load statuses.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Each element of the items array becomes one DataTable row. Its item count is also shown
        // in the status label.
        _grid.DataSource = JsonGridHelper.JsonArrayToDataTable(items);
        _status.Text = $"{items.GetArrayLength()} status(es)";
    }

    private void ClearEditor()
    {
        _editingId = null;
        _txtCode.Text = "";
        _txtName.Text = "";
        _numSort.Value = 0;
        _txtColor.Text = "";
        _chkDefault.Checked = false;
        _chkFinal.Checked = false;
        _chkDelivered.Checked = false;
        _chkCancelled.Checked = false;
        _chkActive.Checked = true;
        _status.Text = "New status";
    }

    private void LoadSelected()
    {
        if (_grid.CurrentRow?.DataBoundItem is not DataRowView rv)
        {
            return;
        }

        // Several candidate column names are passed, so the id column can be found under more than
        // one spelling.
        _editingId = B2bUi.ToInt(B2bUi.Cell(rv, "statusId", "StatusId", "id"));
        _txtCode.Text = B2bUi.CellStr(rv, "statusCode", "StatusCode");
        _txtName.Text = B2bUi.CellStr(rv, "statusName", "StatusName");
        // sortOrder is parsed with the invariant culture. If parsing fails, _numSort keeps the
        // value from the previously loaded row.
        if (decimal.TryParse(B2bUi.CellStr(rv, "sortOrder", "SortOrder"), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal sv))
        {
            _numSort.Value = Math.Clamp(sv, _numSort.Minimum, _numSort.Maximum);
        }

        _txtColor.Text = B2bUi.CellStr(rv, "colorHex", "ColorHex");
        _chkDefault.Checked = B2bUi.ToBool(B2bUi.Cell(rv, "isDefault", "IsDefault"));
        _chkFinal.Checked = B2bUi.ToBool(B2bUi.Cell(rv, "isFinal", "IsFinal"));
        _chkDelivered.Checked = B2bUi.ToBool(B2bUi.Cell(rv, "isDelivered", "IsDelivered"));
        _chkCancelled.Checked = B2bUi.ToBool(B2bUi.Cell(rv, "isCancelled", "IsCancelled"));
        _chkActive.Checked = B2bUi.ToBool(B2bUi.Cell(rv, "isActive", "IsActive"));

        _status.Text = $"Editing #{_editingId}";
    }

    private async Task SaveAsync()
    {
        // The code is trimmed and upper-cased before validation and sending, so " open " becomes
        // "OPEN".
        string code = _txtCode.Text.Trim().ToUpperInvariant();
        string name = _txtName.Text.Trim();
        if (code.Length == 0 || name.Length == 0)
        {
            MessageBox.Show(this, "Status code and name are required.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Cancelled and Delivered exclude each other. The request is never sent with both set.
        if (_chkCancelled.Checked && _chkDelivered.Checked)
        {
            MessageBox.Show(this, "A status cannot be both Cancelled and Delivered.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // isFinal is forced true when Cancelled or Delivered is checked. For example, Delivered
        // checked with Final unchecked still sends isFinal = true. The sort value is cast from
        // decimal to int, and NumericUpDown here has no decimal places.
        var body = new Dictionary<string, object?>
        {
            ["statusCode"] = code,
            ["statusName"] = name,
            ["sortOrder"] = (int)_numSort.Value,
            ["colorHex"] = string.IsNullOrWhiteSpace(_txtColor.Text) ? null : _txtColor.Text.Trim(),
            ["isDefault"] = _chkDefault.Checked,
            ["isFinal"] = _chkFinal.Checked || _chkCancelled.Checked || _chkDelivered.Checked,
            ["isDelivered"] = _chkDelivered.Checked,
            ["isCancelled"] = _chkCancelled.Checked,
            ["isActive"] = _chkActive.Checked,
        };

        _api.SetBearerToken(SessionContext.BearerToken);
        // A positive _editingId updates that status with PUT. A null or zero id creates a new one
        // with POST.
        ApiResponseDto resp = _editingId is > 0
            ? await _api.PutJsonAsync($"/b2b/order-statuses/{_editingId}", body).ConfigureAwait(true)
            : await _api.PostJsonAsync("/b2b/order-statuses", body).ConfigureAwait(true);

        // On failure the editor keeps its contents, so the user can correct them and save again.
        if (!resp.Success)
        {
            MessageBox.Show(this, resp.Message ?? "Save failed.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // The editor is cleared after reloading. Rebinding the grid can raise SelectionChanged,
        // which may load the first row into the editor.
        await ReloadAsync().ConfigureAwait(true);
        ClearEditor();
    }

    private async Task DeleteAsync()
    {
        // Delete needs a status loaded from the grid. A new, unsaved editor has no positive id.
        if (_editingId is not > 0)
        {
            MessageBox.Show(this, "Select a status first.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The No button is the default, so pressing Enter does not delete. The prompt warns that
        // the server may deactivate the status instead of removing it.
        if (MessageBox.Show(this, $"Delete status \"{_txtCode.Text.Trim()}\"? If orders already use it, it will be deactivated instead.",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            return;
        }

        _api.SetBearerToken(SessionContext.BearerToken);
        ApiResponseDto resp = await _api.DeleteAsync($"/b2b/order-statuses/{_editingId}").ConfigureAwait(true);
        if (!resp.Success)
        {
            MessageBox.Show(this, resp.Message ?? "Delete failed.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // A successful response can still carry a message, such as notice that the status was
        // deactivated. That message is shown as information before reloading.
        if (!string.IsNullOrWhiteSpace(resp.Message))
        {
            MessageBox.Show(this, resp.Message!, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // As in SaveAsync, the editor is cleared only after the reload, so a selection raised by
        // rebinding does not leave a row loaded.
        await ReloadAsync().ConfigureAwait(true);
        ClearEditor();
    }
}
