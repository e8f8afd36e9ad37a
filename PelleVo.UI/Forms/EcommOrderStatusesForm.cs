/*
 * Shows e-commerce order statuses fetched from the admin API in a read-only grid, and edits one
 * status at a time in a row of fields above it. Picking a grid row copies its values into the
 * fields and records its id in _editingId. Save then sends a PUT for that id, or a POST when no
 * positive id is held. After a successful save the grid reloads and the editor is cleared. Loading
 * and saving both send the session's bearer token first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

public sealed class EcommOrderStatusesForm : Form
{
    private readonly DorreViaApiClient _api;
    private readonly DataGridView _grid;
    private readonly TextBox _txtCode, _txtName, _txtColor;
    private readonly NumericUpDown _numSort;
    private readonly CheckBox _chkDefault, _chkFinal, _chkCancelled, _chkActive;
    private readonly Label _status;
    /// <summary>
    /// Null or non-positive means the editor holds a new status, so Save posts instead of putting.
    /// </summary>
    private int? _editingId;

    public EcommOrderStatusesForm(DorreViaApiClient api)
    {
        _api = api;
        Text = "Ecommerce Order Statuses";
        Width = 1100;
        Height = 680;
        StartPosition = FormStartPosition.CenterParent;
        _grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
        _txtCode = new TextBox { BorderStyle = BorderStyle.FixedSingle, Width = 140, Height = 28 };
        _txtName = new TextBox { BorderStyle = BorderStyle.FixedSingle, Width = 180, Height = 28 };
        _numSort = new NumericUpDown { Minimum = 0, Maximum = 9999, Width = 72 };
        _txtColor = new TextBox { BorderStyle = BorderStyle.FixedSingle, Width = 90, Height = 28 };
        _chkDefault = new CheckBox { Text = "Default", AutoSize = true };
        _chkFinal = new CheckBox { Text = "Final", AutoSize = true };
        _chkCancelled = new CheckBox { Text = "Cancelled", AutoSize = true };
        _chkActive = new CheckBox { Text = "Active", AutoSize = true, Checked = true };
        var editor = new FlowLayoutPanel { Dock = DockStyle.Top, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, Padding = new Padding(4) };
        editor.Controls.Add(Lbl("Code"));
        editor.Controls.Add(_txtCode);
        editor.Controls.Add(Lbl("Name"));
        editor.Controls.Add(_txtName);
        editor.Controls.Add(Lbl("Sort"));
        editor.Controls.Add(_numSort);
        editor.Controls.Add(Lbl("Color"));
        editor.Controls.Add(_txtColor);
        editor.Controls.Add(_chkDefault);
        editor.Controls.Add(_chkFinal);
        editor.Controls.Add(_chkCancelled);
        editor.Controls.Add(_chkActive);
        var btnSave = new Button { Text = "Save", Tag = "Primary", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var btnNew = new Button { Text = "New", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var btnReload = new Button { Text = "Reload", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        editor.Controls.Add(btnSave);
        editor.Controls.Add(btnNew);
        editor.Controls.Add(btnReload);
        _status = new Label { AutoSize = true, Tag = "Welcome" };
        editor.Controls.Add(_status);

        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new Padding(8) };
        // The editor row has a fixed height of 88 pixels, so wrapped controls past that height are
        // clipped rather than pushing the grid down.
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 88));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var frame = new Panel { Dock = DockStyle.Fill, Tag = "GridFrame", Padding = new Padding(2) };
        frame.Controls.Add(_grid);
        root.Controls.Add(editor, 0, 0);
        root.Controls.Add(frame, 0, 1);
        Controls.Add(root);
        _grid.DataBindingComplete += (_, _) => DataGridViewPresentationHelper.ApplyFriendlyHeaders(_grid);
        // Rebinding the grid during a reload also raises this event, so a reload can replace
        // unsaved editor contents with the selected row.
        _grid.SelectionChanged += (_, _) => LoadSelected();
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) LoadSelected(); };
        // ConfigureAwait(true) keeps the continuation on the UI thread, which the control updates
        // inside SaveAsync and ReloadAsync need.
        btnSave.Click += async (_, _) => await SaveAsync().ConfigureAwait(true);
        btnNew.Click += (_, _) => ClearEditor();
        btnReload.Click += async (_, _) => await ReloadAsync().ConfigureAwait(true);
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        Load += async (_, _) => await ReloadAsync().ConfigureAwait(true);
    }

    private static Label Lbl(string t) => new() { Text = t, AutoSize = true, Padding = new Padding(4, 8, 4, 0) };

    private async Task ReloadAsync()
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        var r = await _api.GetAsync("/ecomm/admin/statuses");
        // The reply must be a JSON object whose "items" property is an array. Any other shape, or
        // a failed call, empties the grid and shows the message, so stale rows are never left on
        // screen.
        if (!r.Success || r.Data is not JsonElement root || !root.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
        {
            _grid.DataSource = null;
            _status.Text = r.Message ?? "Failed to load.";
            MessageBox.Show(this, r.Message ?? "Failed to load statuses.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // The grid's column names come from the JSON property names. This is why the row readers
        // below accept both PascalCase and camelCase keys.
        _grid.DataSource = JsonGridHelper.JsonArrayToDataTable(items);
        _status.Text = items.GetArrayLength() + " status(es)";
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
        _chkCancelled.Checked = false;
        _chkActive.Checked = true;
        _status.Text = "New status";
    }

    private void LoadSelected()
    {
        // Returns without changes when there is no current row or it is not bound to a DataTable
        // row, such as after DataSource is set to null.
        if (_grid.CurrentRow?.DataBoundItem is not DataRowView drv) return;
        // A missing or unparsable id becomes 0, which Save treats like null and sends as a POST.
        _editingId = ToInt(Cell(drv, "StatusId", "statusId"));
        _txtCode.Text = CellStr(drv, "StatusCode", "statusCode");
        _txtName.Text = CellStr(drv, "StatusName", "statusName");
        // An unparsable sort order leaves the previous spinner value in place. A parsed value is
        // clamped to the spinner's range, so 12000 shows as 9999 and -5 shows as 0.
        if (decimal.TryParse(CellStr(drv, "SortOrder", "sortOrder"), NumberStyles.Any, CultureInfo.InvariantCulture, out var s))
            _numSort.Value = Math.Clamp(s, _numSort.Minimum, _numSort.Maximum);
        _txtColor.Text = CellStr(drv, "ColorHex", "colorHex");
        _chkDefault.Checked = ToBool(Cell(drv, "IsDefault", "isDefault"));
        _chkFinal.Checked = ToBool(Cell(drv, "IsFinal", "isFinal"));
        _chkCancelled.Checked = ToBool(Cell(drv, "IsCancelled", "isCancelled"));
        _chkActive.Checked = ToBool(Cell(drv, "IsActive", "isActive"));
        _status.Text = $"Editing #{_editingId}";
    }

    private async Task SaveAsync()
    {
        // Codes are normalised, so " pending " is sent as "PENDING".
        var code = _txtCode.Text.Trim().ToUpperInvariant();
        var name = _txtName.Text.Trim();
        if (code.Length == 0 || name.Length == 0)
        {
            MessageBox.Show(this, "Status code and name are required.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var body = new Dictionary<string, object?>
        {
            ["statusCode"] = code,
            ["statusName"] = name,
            ["sortOrder"] = (int)_numSort.Value,
            ["colorHex"] = string.IsNullOrWhiteSpace(_txtColor.Text) ? null : _txtColor.Text.Trim(),
            ["isDefault"] = _chkDefault.Checked,
            ["isFinal"] = _chkFinal.Checked,
            ["isCancelled"] = _chkCancelled.Checked,
            ["isActive"] = _chkActive.Checked,
            ["source"] = "ERPWindows",
        };

        _api.SetBearerToken(SessionContext.BearerToken);
        // The pattern is false for both null and 0, so only a positive id selects PUT on
        // /ecomm/admin/statuses/{id}.
        ApiResponseDto r = _editingId is > 0
            ? await _api.PutJsonAsync($"/ecomm/admin/statuses/{_editingId}", body)
            : await _api.PostJsonAsync("/ecomm/admin/statuses", body);

        if (!r.Success)
        {
            MessageBox.Show(this, r.Message ?? "Save failed.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // Clearing after the reload, which selects a row into the editor, resets _editingId, so a
        // second Save after success creates a new entry rather than overwriting a listed one.
        await ReloadAsync().ConfigureAwait(true);
        ClearEditor();
    }

    /// <summary>
    /// Tries each key in order and returns the value of the first column that exists. It returns
    /// null when none exists, and DBNull when the column is present but empty.
    /// </summary>
    private static object? Cell(DataRowView drv, params string[] keys) { foreach (var k in keys) if (drv.Row.Table.Columns.Contains(k)) return drv[k]; return null; }

    /// <summary>
    /// Null and DBNull both become "" after conversion, so callers always get a trimmed, non-null
    /// string.
    /// </summary>
    private static string CellStr(DataRowView drv, params string[] keys) => Convert.ToString(Cell(drv, keys), CultureInfo.InvariantCulture)?.Trim() ?? "";

    /// <summary>
    /// Other types are converted to text and parsed, so the string "42" gives 42 and "abc" gives 0.
    /// </summary>
    private static int ToInt(object? o) => o switch { null or DBNull => 0, int i => i, long l => (int)l, _ => int.TryParse(Convert.ToString(o, CultureInfo.InvariantCulture), out var n) ? n : 0 };

    /// <summary>
    /// Only a real bool or the trimmed text "1", "true", "True" or "TRUE" count as true. For
    /// example, "yes" and "0" both give false.
    /// </summary>
    private static bool ToBool(object? o) => o switch
    {
        null or DBNull => false,
        bool b => b,
        _ => Convert.ToString(o, CultureInfo.InvariantCulture)?.Trim() is "1" or "true" or "True" or "TRUE",
    };
}
