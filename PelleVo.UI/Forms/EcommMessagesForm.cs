using System.Data;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>
/// Messages customers send from the store's contact page: list and search, read one, save a reply
/// or delete it, laid out as <see cref="EcommProductRequestsForm"/>.
/// </summary>
public sealed class EcommMessagesForm : Form
{
    private readonly DorreViaApiClient _api;
    private readonly TextBox _txtSearch = new() { BorderStyle = BorderStyle.FixedSingle, Width = 260, Height = 30 };
    private readonly DataGridView _grid = new() { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
    private readonly Label _detail = new() { AutoSize = false, Dock = DockStyle.Fill };
    private readonly TextBox _txtReply = new() { Multiline = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle };
    private readonly Label _status = new() { AutoSize = true, Tag = "Welcome", Padding = new Padding(8, 8, 0, 0) };
    /// <summary>
    /// Id of the message shown in the detail pane. 0 means none, and Save and Delete then send
    /// nothing to the server.
    /// </summary>
    private int _selectedId;

    public EcommMessagesForm(DorreViaApiClient api)
    {
        _api = api;
        Text = "Ecommerce Messages";
        Width = 1100;
        Height = 720;
        StartPosition = FormStartPosition.CenterParent;

        var filterBar = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Padding = new Padding(0, 4, 0, 4) };
        var loadBtn = new Button { Text = "Load", Tag = "Primary", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        filterBar.Controls.AddRange(new Control[] { new Label { Text = "Search", AutoSize = true, Padding = new Padding(0, 8, 8, 0) }, _txtSearch, loadBtn, _status });

        var replyBar = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Padding = new Padding(0, 4, 0, 4) };
        var saveBtn = new Button { Text = "Save reply", Tag = "Primary", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var deleteBtn = new Button { Text = "Delete", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        replyBar.Controls.AddRange(new Control[] { new Label { Text = "Reply", AutoSize = true, Padding = new Padding(0, 8, 8, 0) }, saveBtn, deleteBtn });

        // Rows from top to bottom: filter bar 48 px, grid 50%, message text 25%, reply bar 48 px,
        // reply box 25% of the remaining height.
        var main = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(8) };
        main.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        main.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        main.RowStyles.Add(new RowStyle(SizeType.Percent, 25));
        main.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        main.RowStyles.Add(new RowStyle(SizeType.Percent, 25));
        var gridFrame = new Panel { Dock = DockStyle.Fill, Tag = "GridFrame", Padding = new Padding(2) };
        gridFrame.Controls.Add(_grid);
        main.Controls.Add(filterBar, 0, 0);
        main.Controls.Add(gridFrame, 0, 1);
        main.Controls.Add(_detail, 0, 2);
        main.Controls.Add(replyBar, 0, 3);
        main.Controls.Add(_txtReply, 0, 4);
        Controls.Add(main);

        _grid.DataBindingComplete += (_, _) =>
        {
            DataGridViewPresentationHelper.ApplyFriendlyHeaders(_grid);
            // These columns stay in the table, hidden, because ShowSelected reads the id, the full
            // message and the existing reply from them.
            B2bUi.HideColumns(_grid, "messageId", "customerId", "message", "replyText");
        };
        _grid.SelectionChanged += (_, _) => ShowSelected();
        loadBtn.Click += async (_, _) => await LoadAsync().ConfigureAwait(true);
        saveBtn.Click += async (_, _) => await SaveReplyAsync().ConfigureAwait(true);
        deleteBtn.Click += async (_, _) => await DeleteAsync().ConfigureAwait(true);
        _txtSearch.KeyDown += async (_, e) =>
        {
            if (e.KeyCode != Keys.Enter)
                return;
            // Suppressing the key stops the single-line box from beeping on Enter.
            e.SuppressKeyPress = true;
            await LoadAsync().ConfigureAwait(true);
        };
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        Load += async (_, _) => await LoadAsync().ConfigureAwait(true);
    }

    private async Task LoadAsync()
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        var query = new Dictionary<string, string>();
        var q = _txtSearch.Text.Trim();
        // A blank search sends no search parameter at all.
        if (q.Length > 0)
            query["search"] = q;
        var res = await _api.GetAsync("/ecomm/admin/messages", query: query).ConfigureAwait(true);
        if (!res.Success || res.Data is not { } data || !data.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
        {
            _grid.DataSource = null;
            _status.Text = res.Message ?? "Failed to load.";
            MessageBox.Show(this, res.Message ?? "Failed to load messages.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Selection and reply are reset before rebinding, so an id from the old list is not kept
        // when the new list has no current row.
        _selectedId = 0;
        _detail.Text = "Select a message.";
        _txtReply.Text = "";
        _grid.DataSource = JsonGridHelper.JsonArrayToDataTable(items);
        _status.Text = $"{items.GetArrayLength()} message(s)";
        // Fills the detail from the row that is current after binding. With no rows, the
        // placeholder text stays.
        ShowSelected();
    }

    private void ShowSelected()
    {
        if (_grid.CurrentRow?.DataBoundItem is not DataRowView drv)
            return;
        _selectedId = B2bUi.ToInt(B2bUi.Cell(drv, "messageId", "MessageId"));
        _detail.Text =
            $"From: {B2bUi.CellStr(drv, "customerName")} · {B2bUi.CellStr(drv, "mobile")} · {B2bUi.CellStr(drv, "email")}\r\n" +
            $"Subject: {B2bUi.CellStr(drv, "subject")}\r\n" +
            $"Received: {B2bUi.CellStr(drv, "createdAtUtc")}\r\n\r\n" +
            B2bUi.CellStr(drv, "message");
        _txtReply.Text = B2bUi.CellStr(drv, "replyText");
    }

    private async Task SaveReplyAsync()
    {
        if (_selectedId <= 0)
        {
            MessageBox.Show(this, "Select a message first.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var reply = _txtReply.Text.Trim();
        // The reply is trimmed, so one made only of spaces or newlines is refused.
        if (reply.Length == 0)
        {
            MessageBox.Show(this, "Type a reply first.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        _api.SetBearerToken(SessionContext.BearerToken);
        // Every saved reply also sets the status to "Replied".
        var res = await _api.PutJsonAsync($"/ecomm/admin/messages/{_selectedId}", new Dictionary<string, object?> { ["replyText"] = reply, ["status"] = "Replied" }).ConfigureAwait(true);
        if (!res.Success)
        {
            MessageBox.Show(this, res.Message ?? "Save failed.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        MessageBox.Show(this, "Reply saved.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        // Reloading clears the selection and the reply box before showing the current row again.
        await LoadAsync().ConfigureAwait(true);
    }

    private async Task DeleteAsync()
    {
        // With nothing selected, Delete returns without a message, unlike Save.
        if (_selectedId <= 0)
            return;
        if (MessageBox.Show(this, "Delete this message?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        _api.SetBearerToken(SessionContext.BearerToken);
        var res = await _api.DeleteAsync($"/ecomm/admin/messages/{_selectedId}").ConfigureAwait(true);
        if (!res.Success)
        {
            MessageBox.Show(this, res.Message ?? "Delete failed.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        await LoadAsync().ConfigureAwait(true);
    }
}
