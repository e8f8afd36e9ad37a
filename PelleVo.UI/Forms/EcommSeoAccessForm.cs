/*
 * Lists every business returned by the admin SEO-access endpoint in a grid and lets a user switch
 * SEO on or off per business, sending each checkbox change to the server at once. LoadAsync fills
 * _items from the server. BindGrid rebuilds the grid from _items through the search filter and
 * tags each row with its BizRow. A checkbox click passes through CurrentCellDirtyStateChanged and
 * CellValueChanged into ToggleRowAsync, which PUTs the change. On a failed save the cell is reset
 * to the BizRow's last saved value. _suppressGrid keeps cell writes made by code from starting
 * saves, and _saving blocks a second save while one is pending.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

public sealed class EcommSeoAccessForm : Form
{
    private readonly DorreViaApiClient _api;
    private readonly TextBox _filter = new() { BorderStyle = BorderStyle.FixedSingle, Width = 260, Height = 28, PlaceholderText = "Filter businesses…" };
    private readonly Label _status = new() { AutoSize = true, Tag = "Welcome" };
    private readonly DataGridView _grid = new() { AllowUserToAddRows = false, AllowUserToDeleteRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, Dock = DockStyle.Fill };
    /// <summary>
    /// Rows from the last successful load, unfiltered. Grid rows point at these same objects, so a
    /// saved value stays correct after the filter rebuilds the grid.
    /// </summary>
    private readonly List<BizRow> _items = new();
    /// <summary>
    /// True while code itself writes grid cells, so the CellValueChanged handler ignores those
    /// writes.
    /// </summary>
    private bool _suppressGrid;
    /// <summary>
    /// True from the start to the end of one PUT in ToggleRowAsync; the cell handler reads it to
    /// refuse overlapping toggles.
    /// </summary>
    private bool _saving;

    public EcommSeoAccessForm(DorreViaApiClient api)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));

        Text = "Ecommerce SEO access";
        Width = 900;
        Height = 640;
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(720, 480);

        Label hint = new()
        {
            AutoSize = true,
            MaximumSize = new Size(820, 0),
            ForeColor = Color.DimGray,
            Text = "Power users enable SEO per business. Then staff edit meta/brand on Ecommerce SEO.",
        };

        FlowLayoutPanel header = new()
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            Padding = new Padding(10, 10, 10, 4),
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
        };
        header.Controls.Add(hint);

        FlowLayoutPanel row = new()
        {
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            Margin = new Padding(0, 6, 0, 0),
        };
        row.Controls.Add(new Label { Text = "Search", AutoSize = true, Padding = new Padding(0, 8, 8, 0) });
        row.Controls.Add(_filter);
        Button btn = new() { Text = "Refresh", AutoSize = true, MinimumSize = new Size(90, 32) };
        row.Controls.Add(btn);
        row.Controls.Add(_status);
        header.Controls.Add(row);

        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Business", HeaderText = "Business", ReadOnly = true, FillWeight = 40 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "EcommerceOn", HeaderText = "Ecommerce On", ReadOnly = true, FillWeight = 16 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Domain", HeaderText = "Domain", ReadOnly = true, FillWeight = 28 });
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "SeoEnabled", HeaderText = "SEO Enabled", FillWeight = 16 });

        // The grid is added before the Top-docked header so that its Fill docking takes only the
        // space the header leaves.
        Controls.Add(_grid);
        Controls.Add(header);

        // Filtering works on the in-memory list only and calls no server.
        _filter.TextChanged += (_, _) => BindGrid();
        btn.Click += async (_, _) => await LoadAsync().ConfigureAwait(true);

        // A checkbox cell otherwise stays in edit mode until focus leaves it. Committing as soon
        // as it is dirty makes CellValueChanged fire on the click itself.
        _grid.CurrentCellDirtyStateChanged += (_, _) =>
        {
            if (_grid.IsCurrentCellDirty)
                _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };

        _grid.CellValueChanged += async (_, e) =>
        {
            // Both guards are needed: BindGrid refills the cells with _suppressGrid set, and the
            // revert after a failed save writes the cell again; either would otherwise start
            // another save. A click made while a PUT is still pending is put back to the saved value.
            if (_suppressGrid || e.RowIndex < 0)
                return;
            // Only the SEO column is editable, but the check keeps other value changes from
            // reaching the save path.
            if (e.ColumnIndex != _grid.Columns["SeoEnabled"]!.Index)
                return;
            if (_saving)
            {
                if (_grid.Rows[e.RowIndex].Tag is BizRow busy)
                {
                    _suppressGrid = true;
                    try
                    {
                        _grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value = busy.SeoEnabled;
                        _grid.RefreshEdit();
                    }
                    finally
                    {
                        _suppressGrid = false;
                    }
                }
                return;
            }
            await ToggleRowAsync(e.RowIndex).ConfigureAwait(true);
        };

        // Styling is applied after all controls exist, including the grid columns.
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);

        Load += async (_, _) => await LoadAsync().ConfigureAwait(true);
    }

    private async Task LoadAsync()
    {
        try
        {
            // The token is read from the session before every call rather than once per form.
            _api.SetBearerToken(SessionContext.BearerToken);
            ApiResponseDto res = await _api.GetAsync("/admin/ecomm-seo-access").ConfigureAwait(true);
            // On failure the previous _items and grid are left as they were.
            if (!res.Success || !res.Data.HasValue)
            {
                MessageBox.Show(this, string.IsNullOrWhiteSpace(res.Message) ? "Load failed." : res.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Cleared only after a successful response, so a failed load keeps the old list.
            _items.Clear();
            JsonElement root = res.Data.Value;
            // A missing or non-array "items" leaves the list empty, so the status shows "0
            // business(es)".
            if (root.TryGetProperty("items", out JsonElement items) && items.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement el in items.EnumerateArray())
                {
                    _items.Add(new BizRow
                    {
                        BusinessId = ReadLong(el, "businessId"),
                        BusinessName = ReadStr(el, "businessName"),
                        IsActive = ReadBool(el, "isActive", true),
                        EcommerceEnabled = ReadBool(el, "ecommerceEnabled", false),
                        SeoEnabled = ReadBool(el, "seoEnabled", false),
                        PrimaryHostname = ReadStr(el, "primaryHostname"),
                    });
                }
            }
            // Rebinding reapplies whatever filter text is already in the box.
            BindGrid();
            // The count is of all loaded businesses, not of the rows left after filtering.
            _status.Text = $"{_items.Count} business(es)";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// A business matches the trimmed search text if its name, hostname or decimal ID contains it,
    /// ignoring case. For example, "12" matches ID 4120. Blank text shows every row.
    /// </summary>
    private void BindGrid()
    {
        string q = _filter.Text.Trim();
        IEnumerable<BizRow> filtered = _items;
        if (q.Length > 0)
        {
            filtered = _items.Where(b =>
                b.BusinessName.Contains(q, StringComparison.OrdinalIgnoreCase)
                || b.PrimaryHostname.Contains(q, StringComparison.OrdinalIgnoreCase)
                || b.BusinessId.ToString(System.Globalization.CultureInfo.InvariantCulture).Contains(q, StringComparison.OrdinalIgnoreCase));
        }

        // Set while rows are rebuilt, so no cell value written here can reach ToggleRowAsync.
        _suppressGrid = true;
        try
        {
            _grid.Rows.Clear();
            foreach (BizRow b in filtered)
            {
                int idx = _grid.Rows.Add(
                    b.BusinessName,
                    b.EcommerceEnabled ? "Yes" : "No",
                    b.PrimaryHostname,
                    b.SeoEnabled);
                // The tag is the same BizRow instance held in _items. ToggleRowAsync and the
                // revert loops find the business through it.
                _grid.Rows[idx].Tag = b;
            }
        }
        finally
        {
            _suppressGrid = false;
        }
    }

    /// <summary>
    /// Compares the cell's new value with the BizRow's last saved SeoEnabled and sends a PUT only
    /// when they differ. For example, cell true and row false sends {businessId, seoEnabled: true},
    /// and on success row.SeoEnabled becomes true. Any failure puts the cell back to the saved
    /// value and shows a message.
    /// </summary>
    private async Task ToggleRowAsync(int rowIndex)
    {
        if (rowIndex < 0 || rowIndex >= _grid.Rows.Count)
            return;
        if (_grid.Rows[rowIndex].Tag is not BizRow row)
            return;

        // A null cell value counts as unchecked.
        bool newVal = Convert.ToBoolean(_grid.Rows[rowIndex].Cells["SeoEnabled"].Value ?? false);
        // Nothing is sent when the cell already matches the saved value.
        if (newVal == row.SeoEnabled)
            return;

        // Set before the first await so clicks during the request are turned back by the cell
        // handler.
        _saving = true;
        try
        {
            _api.SetBearerToken(SessionContext.BearerToken);
            Dictionary<string, object?> body = new()
            {
                ["businessId"] = row.BusinessId,
                ["seoEnabled"] = newVal,
            };
            ApiResponseDto res = await _api.PutJsonAsync("/admin/ecomm-seo-access", body).ConfigureAwait(true);
            if (!res.Success)
            {
                _suppressGrid = true;
                try
                {
                    // The row is found again by its BizRow reference instead of rowIndex, because
                    // typing in the filter during the await can rebuild the grid and move or drop
                    // the row.
                    foreach (DataGridViewRow r in _grid.Rows)
                    {
                        if (ReferenceEquals(r.Tag, row))
                            r.Cells["SeoEnabled"].Value = row.SeoEnabled;
                    }
                }
                finally
                {
                    _suppressGrid = false;
                }

                MessageBox.Show(this, string.IsNullOrWhiteSpace(res.Message) ? "Save failed." : res.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The model changes only after the server accepts the change. Later reverts restore
            // this value.
            row.SeoEnabled = newVal;
            _status.Text = newVal ? "SEO enabled for " + row.BusinessName + "." : "SEO disabled for " + row.BusinessName + ".";
        }
        catch (Exception ex)
        {
            _suppressGrid = true;
            try
            {
                // Same reference-based revert as the failed-response branch, for exceptions thrown
                // by the request.
                foreach (DataGridViewRow r in _grid.Rows)
                {
                    if (ReferenceEquals(r.Tag, row))
                        r.Cells["SeoEnabled"].Value = row.SeoEnabled;
                }
            }
            finally
            {
                _suppressGrid = false;
            }

            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // Cleared in finally, so a failed or thrown save does not block later toggles.
            _saving = false;
        }
    }

    /// <summary>
    /// One business as read from the server; SeoEnabled is always the last value the server
    /// confirmed.
    /// </summary>
    private sealed class BizRow
    {
        public long BusinessId { get; set; }
        public string BusinessName { get; set; } = "";
        public bool IsActive { get; set; }
        public bool EcommerceEnabled { get; set; }
        public string PrimaryHostname { get; set; } = "";
        public bool SeoEnabled { get; set; }
    }

    /// <summary>
    /// A missing property gives "", and any non-string value gives its JSON text, so the number 42
    /// becomes "42".
    /// </summary>
    private static string ReadStr(JsonElement obj, string name)
    {
        if (!TryProp(obj, name, out JsonElement p))
            return "";
        return p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : p.ToString();
    }

    /// <summary>
    /// Accepts a JSON integer or an integer string; anything else, such as 1.5 or "abc", gives 0.
    /// </summary>
    private static long ReadLong(JsonElement obj, string name)
    {
        if (!TryProp(obj, name, out JsonElement p))
            return 0;
        if (p.ValueKind == JsonValueKind.Number && p.TryGetInt64(out long n))
            return n;
        if (p.ValueKind == JsonValueKind.String && long.TryParse(p.GetString(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out long s))
            return s;
        return 0;
    }

    /// <summary>
    /// JSON true/false are used directly, and a number is true when non-zero. A string is parsed as
    /// a bool, then as an integer, and otherwise is true only for "yes" or "on". So "0" and "maybe"
    /// both give false. A missing property, null or a non-integer number gives the fallback.
    /// </summary>
    private static bool ReadBool(JsonElement obj, string name, bool fallback)
    {
        if (!TryProp(obj, name, out JsonElement p))
            return fallback;
        if (p.ValueKind == JsonValueKind.True)
            return true;
        if (p.ValueKind == JsonValueKind.False)
            return false;
        if (p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out int i))
            return i != 0;
        if (p.ValueKind == JsonValueKind.String)
        {
            string s = (p.GetString() ?? "").Trim();
            if (bool.TryParse(s, out bool b))
                return b;
            if (int.TryParse(s, out int n))
                return n != 0;
            return s.Equals("yes", StringComparison.OrdinalIgnoreCase) || s.Equals("on", StringComparison.OrdinalIgnoreCase);
        }
        return fallback;
    }

    /// <summary>
    /// Tries an exact-name match first, then the first property in document order whose name
    /// matches ignoring case. obj must be a JSON object; anything else throws, and LoadAsync
    /// reports that in its error box.
    /// </summary>
    private static bool TryProp(JsonElement obj, string name, out JsonElement value)
    {
        if (obj.TryGetProperty(name, out value))
            return true;
        foreach (JsonProperty p in obj.EnumerateObject())
        {
            if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = p.Value;
                return true;
            }
        }

        value = default;
        return false;
    }
}
