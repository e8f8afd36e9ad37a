/*
 * Admin window for the queue of customer product requests: it fetches them from the API, filtered
 * by status and search text, and saves a reply status and response text for one request at a time.
 * LoadAsync turns the response's "items" array into a DataTable bound to the grid, and keeps a
 * copy of each JSON item in _byId, keyed by id. Changing the grid row runs ShowSelected, which
 * fills the detail label, reply box and reply-status combo from that cached item and records
 * _selectedId. SaveAsync PUTs the reply for _selectedId and then reloads the list. Both combos are
 * filled from Statuses, so their entries must stay in step with it.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>Admin queue for customer requests to source a product / inquiry.</summary>
public sealed class EcommProductRequestsForm : Form
{
    /// <summary>
    /// The empty code means "no status filter". The filter combo lists all seven entries in order,
    /// so its index maps straight into this array. The reply combo leaves out the empty entry, and
    /// its codes are found again by label, so labels must stay unique.
    /// </summary>
    static readonly (string Code, string Label)[] Statuses =
    {
        ("", "All statuses"),
        ("Submitted", "Submitted"),
        ("UnderReview", "Under review"),
        ("Sourcing", "Looking for supplier"),
        ("Available", "Now available"),
        ("Unavailable", "Not available"),
        ("Closed", "Closed"),
    };

    readonly DorreViaApiClient _api;
    readonly TextBox _txtSearch;
    readonly ComboBox _cmbStatus;
    readonly DataGridView _grid;
    readonly ComboBox _cmbReplyStatus;
    readonly TextBox _txtReply;
    readonly Label _detail;
    readonly Label _status;
    /// <summary>
    /// Clones are stored so each cached element outlives the response document it was parsed from.
    /// The cache is cleared on every load and never holds an id of zero or less.
    /// </summary>
    readonly Dictionary<long, JsonElement> _byId = new();
    /// <summary>
    /// Zero means nothing is selected, and SaveAsync refuses to run on zero or less.
    /// </summary>
    long _selectedId;

    public EcommProductRequestsForm(DorreViaApiClient api)
    {
        _api = api;
        Text = "Customer product requests";
        Width = 1180;
        Height = 760;
        StartPosition = FormStartPosition.CenterParent;

        _txtSearch = new TextBox { BorderStyle = BorderStyle.FixedSingle, Width = 260, Height = 30 };
        _cmbStatus = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 180 };
        foreach (var (_, label) in Statuses)
            _cmbStatus.Items.Add(label);
        _cmbStatus.SelectedIndex = 0;

        _grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
        };

        _cmbReplyStatus = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
        // The reply combo gets six entries, starting at "Submitted", which is selected by default.
        foreach (var (code, label) in Statuses.Where(x => x.Code != ""))
            _cmbReplyStatus.Items.Add(label);
        _cmbReplyStatus.SelectedIndex = 0;

        _txtReply = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle };
        _detail = new Label { AutoSize = false, Dock = DockStyle.Fill };
        _status = new Label { AutoSize = true, Tag = "Welcome", Padding = new Padding(8, 8, 0, 0) };

        var filterBar = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Padding = new Padding(0, 4, 0, 4) };
        filterBar.Controls.Add(new Label { Text = "Status", AutoSize = true, Padding = new Padding(0, 8, 8, 0) });
        filterBar.Controls.Add(_cmbStatus);
        filterBar.Controls.Add(new Label { Text = "Search", AutoSize = true, Padding = new Padding(12, 8, 8, 0) });
        filterBar.Controls.Add(_txtSearch);
        var loadBtn = new Button { Text = "Load", Tag = "Primary", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        filterBar.Controls.Add(loadBtn);
        filterBar.Controls.Add(_status);

        var replyBar = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Padding = new Padding(0, 4, 0, 4) };
        replyBar.Controls.Add(new Label { Text = "Reply status", AutoSize = true, Padding = new Padding(0, 8, 8, 0) });
        replyBar.Controls.Add(_cmbReplyStatus);
        var saveBtn = new Button { Text = "Save response", Tag = "Primary", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        replyBar.Controls.Add(saveBtn);

        var detailPanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(8, 0, 0, 0) };
        detailPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 40));
        detailPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        detailPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 60));
        detailPanel.Controls.Add(_detail, 0, 0);
        detailPanel.Controls.Add(replyBar, 0, 1);
        detailPanel.Controls.Add(_txtReply, 0, 2);

        var gridFrame = new Panel { Dock = DockStyle.Fill, Tag = "GridFrame", Padding = new Padding(2) };
        gridFrame.Controls.Add(_grid);

        var split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Horizontal,
        };
        // The distance is set once the form has its real size, so both panes get usable height.
        Load += (_, _) => split.SplitterDistance = split.Height / 2;
        split.Panel1.Controls.Add(gridFrame);
        split.Panel2.Controls.Add(detailPanel);

        var main = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Padding = new Padding(8),
        };
        main.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        main.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        main.Controls.Add(filterBar, 0, 0);
        main.Controls.Add(split, 0, 1);

        Controls.Add(main);

        _grid.DataBindingComplete += (_, _) => DataGridViewPresentationHelper.ApplyFriendlyHeaders(_grid);
        // This also fires while the grid is being rebound; ShowSelected returns early when the
        // current row is not a bound DataRowView.
        _grid.SelectionChanged += (_, _) => ShowSelected();

        loadBtn.Click += async (_, _) => await LoadAsync().ConfigureAwait(true);
        saveBtn.Click += async (_, _) => await SaveAsync().ConfigureAwait(true);
        // Enter in the search box reloads the list. SuppressKeyPress keeps the key from reaching
        // the text box.
        _txtSearch.KeyDown += async (_, e) =>
        {
            if (e.KeyCode != Keys.Enter)
                return;
            e.SuppressKeyPress = true;
            await LoadAsync().ConfigureAwait(true);
        };

        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        // This handler is subscribed after the splitter one, so the splitter is placed before the
        // first fetch starts.
        Load += async (_, _) => await LoadAsync().ConfigureAwait(true);
    }

    string SelectedStatusCode()
    {
        var idx = _cmbStatus.SelectedIndex;
        // The index is used directly into Statuses, and 7 is its length. For example, index 2
        // gives "UnderReview"; -1 (no selection) gives "", which sends no filter.
        return idx is >= 0 and < 7 ? Statuses[idx].Code : "";
    }

    string SelectedReplyStatusCode()
    {
        // The selected label is turned back into its code by a case-insensitive match, ignoring
        // the empty entry. "UnderReview" is the fallback when nothing is selected or no label
        // matches.
        var label = _cmbReplyStatus.SelectedItem?.ToString() ?? "";
        foreach (var (code, l) in Statuses)
            if (code != "" && string.Equals(l, label, StringComparison.OrdinalIgnoreCase))
                return code;
        return "UnderReview";
    }

    async Task LoadAsync()
    {
        try
        {
            _status.Text = "Loading…";
            // The token is set again before every call, so requests use the current session's
            // token.
            _api.SetBearerToken(SessionContext.BearerToken);
            // Only non-empty filters become query keys, so "All statuses" with a blank search
            // sends no parameters at all.
            var query = new Dictionary<string, string>();
            var code = SelectedStatusCode();
            if (!string.IsNullOrWhiteSpace(code))
                query["status"] = code;
            var q = _txtSearch.Text.Trim();
            if (!string.IsNullOrWhiteSpace(q))
                query["q"] = q;

            var res = await _api.GetAsync("/ecomm/admin/product-requests", query: query).ConfigureAwait(true);
            // A failed call, missing data, or an "items" value that is absent or not an array all
            // clear the grid and cache. The status label and the dialog use different fallback
            // texts.
            if (!res.Success || res.Data is not { } data || !data.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
            {
                _grid.DataSource = null;
                _byId.Clear();
                _status.Text = res.Message ?? "Failed to load.";
                MessageBox.Show(this, res.Message ?? "Failed to load product requests.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Id is typed long so ShowSelected can convert it back. The other columns hold text
            // that is already formatted.
            var dt = new DataTable();
            dt.Columns.Add("Id", typeof(long));
            dt.Columns.Add("Requested", typeof(string));
            dt.Columns.Add("Product", typeof(string));
            dt.Columns.Add("Brand", typeof(string));
            dt.Columns.Add("PackSizeOrWeight", typeof(string));
            dt.Columns.Add("ExpectedPrice", typeof(string));
            dt.Columns.Add("Status", typeof(string));
            dt.Columns.Add("Customer", typeof(string));
            dt.Columns.Add("Mobile", typeof(string));

            _byId.Clear();
            foreach (var item in items.EnumerateArray())
            {
                // Items whose id is missing, not an integer, or zero or less are skipped entirely:
                // they appear neither in the grid nor in the cache.
                var id = item.TryGetProperty("id", out var idEl) && idEl.TryGetInt64(out var l) ? l : 0L;
                if (id <= 0)
                    continue;

                // A repeated id replaces the earlier cached item.
                _byId[id] = item.Clone();
                // The price is formatted with invariant N2, so 1234.5 becomes "1,234.50" and is
                // shown as "₹ 1,234.50". A missing or non-number value leaves the cell empty.
                var expectedText = item.TryGetProperty("expectedPrice", out var ep) && ep.ValueKind == JsonValueKind.Number
                    ? ep.GetDecimal().ToString("N2", CultureInfo.InvariantCulture)
                    : "";
                // Values must follow the column order above. The Status cell prefers "statusLabel"
                // and falls back to the raw "status" code.
                dt.Rows.Add(
                    id,
                    ReadStr(item, "createdAtUtc"),
                    ReadStr(item, "productName"),
                    ReadStr(item, "brandName"),
                    ReadStr(item, "packSizeOrWeight"),
                    string.IsNullOrWhiteSpace(expectedText) ? "" : "₹ " + expectedText,
                    ReadStr(item, "statusLabel", "status"),
                    ReadStr(item, "customerName"),
                    ReadStr(item, "customerMobile"));
            }

            _grid.DataSource = dt;
            // Id stays in the table, but hidden, because ShowSelected reads it from the bound row
            // to find the cached item.
            var idCol = _grid.Columns["Id"];
            if (idCol is not null)
                idCol.Visible = false;

            _status.Text = $"{dt.Rows.Count} request(s)";
            // After every load the first row is selected and shown, so the previously selected
            // request is not kept.
            if (dt.Rows.Count > 0 && _grid.Rows.Count > 0)
            {
                _grid.ClearSelection();
                _grid.Rows[0].Selected = true;
                ShowSelected();
            }
            else
            {
                // With no rows, the id is reset and the detail pane cleared, so Save asks for a
                // selection instead of sending a stale id.
                _selectedId = 0;
                _detail.Text = "Select a request.";
                _txtReply.Text = "";
            }
        }
        catch (Exception ex)
        {
            // An exception leaves the grid and cache as they were before this load.
            _status.Text = "Error";
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    void ShowSelected()
    {
        // ShowSelected reads the grid's current row, not its selection. With no bound row, the
        // previous detail stays on screen.
        if (_grid.CurrentRow?.DataBoundItem is not DataRowView drv)
            return;
        // _selectedId is set before the cache lookup, so a save still targets this row's id even
        // if its item is not cached.
        var id = Convert.ToInt64(drv["Id"]);
        _selectedId = id;
        if (!_byId.TryGetValue(id, out var item))
            return;

        // The detail pane shows "—" for a missing price, where the grid shows an empty cell.
        var expected = item.TryGetProperty("expectedPrice", out var ep) && ep.ValueKind == JsonValueKind.Number
            ? "₹ " + ep.GetDecimal().ToString("N2", CultureInfo.InvariantCulture)
            : "—";
        _detail.Text =
            $"Product: {ReadStr(item, "productName")}\r\n" +
            $"Brand: {ReadStr(item, "brandName")}\r\n" +
            $"Pack size / weight: {ReadStr(item, "packSizeOrWeight")}\r\n" +
            $"Expected price: {expected}\r\n" +
            $"Customer: {ReadStr(item, "customerName")} · {ReadStr(item, "customerMobile")} · {ReadStr(item, "customerEmail")}\r\n" +
            $"Requested: {ReadStr(item, "createdAtUtc")}\r\n\r\n" +
            $"Details:\r\n{ReadStr(item, "requestDetails")}";
        // The reply box is overwritten with the saved response, so unsaved typing is lost whenever
        // the row changes.
        _txtReply.Text = ReadStr(item, "businessResponse");

        // Each combo label is mapped back to its code and compared with the raw status, ignoring
        // case: "sourcing" selects "Looking for supplier". If nothing matches, the combo keeps its
        // previous selection.
        var statusCode = ReadStr(item, "status");
        for (var i = 0; i < _cmbReplyStatus.Items.Count; i++)
        {
            var label = _cmbReplyStatus.Items[i]?.ToString() ?? "";
            // When no label matches, FirstOrDefault yields a default tuple whose Code is null,
            // which never equals the non-null string from ReadStr.
            var code = Statuses.FirstOrDefault(s => s.Label == label).Code;
            if (string.Equals(code, statusCode, StringComparison.OrdinalIgnoreCase))
            {
                _cmbReplyStatus.SelectedIndex = i;
                break;
            }
        }
    }

    async Task SaveAsync()
    {
        if (_selectedId <= 0)
        {
            MessageBox.Show(this, "Select a request first.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        try
        {
            _api.SetBearerToken(SessionContext.BearerToken);
            // The status code comes from the reply combo's label. The reply is trimmed, and an
            // empty reply is sent as an empty string.
            var body = new Dictionary<string, object?>
            {
                ["status"] = SelectedReplyStatusCode(),
                ["businessResponse"] = _txtReply.Text.Trim(),
            };
            var res = await _api.PutJsonAsync($"/ecomm/admin/product-requests/{_selectedId}", body).ConfigureAwait(true);
            if (!res.Success)
            {
                MessageBox.Show(this, res.Message ?? "Save failed.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            MessageBox.Show(this, "Response saved.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            // The reload shows the server's stored state. Because it reselects the first row, the
            // saved request may no longer be the one shown.
            await LoadAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // On an error nothing is reloaded, so the typed reply stays in the box for another
            // try.
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Keys are tried in order and the first one holding a JSON string wins. Numbers, nulls and
    /// missing keys are skipped, and "" is returned if none match: ReadStr(item, "statusLabel",
    /// "status") falls back to the raw code.
    /// </summary>
    static string ReadStr(JsonElement item, params string[] keys)
    {
        foreach (var key in keys)
            if (item.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String)
                return v.GetString() ?? "";
        return "";
    }
}
