/*
 * Shows ecommerce customer accounts from the API one page at a time and lets the operator
 * activate, deactivate or resend a verification code for the selected row. Every load goes through
 * ReloadAsync, which reads the shared _page and _pageSize fields, sends them with an optional
 * search term and rebuilds the grid from the returned "items" array. The search box, Load button,
 * pager events and form Load each set _page before calling ReloadAsync, and a successful activate
 * or deactivate reloads too. Row helpers read cells from the bound DataRowView by trying camelCase
 * then PascalCase column names.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>Customer accounts that signed up via the ecommerce portal.</summary>
public sealed class EcommCustomersForm : Form
{
    private readonly DorreViaApiClient _api;
    private readonly TextBox _txtSearch;
    private readonly DataGridView _grid;
    private readonly GridPaginationBar _pager;
    private readonly Label _status;
    /// <summary>
    /// Page number sent to the API; callers set it before ReloadAsync, which then replaces it with
    /// the page the server reports, kept at 1 or above.
    /// </summary>
    private int _page;
    /// <summary>
    /// ReloadAsync overwrites this from the pager's PageSize at the start of every load, so the
    /// pager's value always wins over the one stored here.
    /// </summary>
    private int _pageSize;

    public EcommCustomersForm(DorreViaApiClient api)
    {
        _api = api;
        Text = "Ecommerce Customers";
        Width = 1100;
        Height = 720;
        StartPosition = FormStartPosition.CenterParent;

        var root = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Padding = new Padding(0, 4, 0, 4)
        };

        _txtSearch = new TextBox { BorderStyle = BorderStyle.FixedSingle, Width = 280, Height = 30 };
        var btnLoad = new Button { Text = "Load", Tag = "Primary", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var btnActivate = new Button { Text = "Activate", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var btnDeactivate = new Button { Text = "Deactivate", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var btnResend = new Button { Text = "Resend code", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        _status = new Label { AutoSize = true, Tag = "Muted", Padding = new Padding(8, 8, 0, 0) };

        root.Controls.Add(new Label { Text = "Search", AutoSize = true, Padding = new Padding(0, 8, 8, 0) });
        root.Controls.Add(_txtSearch);
        root.Controls.Add(btnLoad);
        root.Controls.Add(btnActivate);
        root.Controls.Add(btnDeactivate);
        root.Controls.Add(btnResend);
        root.Controls.Add(_status);

        _grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
        };
        // The DataSource is replaced on every reload, so friendly headers are re-applied after
        // each binding.
        _grid.DataBindingComplete += (_, _) => DataGridViewPresentationHelper.ApplyFriendlyHeaders(_grid);
        _txtSearch.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                // Keeps the Enter key from being processed further by the text box once it has
                // triggered a search.
                e.SuppressKeyPress = true;
                // A new search restarts at page 1, since the old page number may not exist in the
                // filtered result.
                _page = 1;
                await ReloadAsync().ConfigureAwait(true);
            }
        };

        _pager = new GridPaginationBar { Dock = DockStyle.Fill };
        _page = 1;
        _pageSize = 50;
        _pager.PageRequested += async (_, p) =>
        {
            _page = p;
            await ReloadAsync().ConfigureAwait(true);
        };
        _pager.PageSizeChanged += async (_, _) =>
        {
            _pageSize = _pager.PageSize;
            _page = 1;
            await ReloadAsync().ConfigureAwait(true);
        };

        var main = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(8)
        };
        // The toolbar and pager rows size to their content, and the middle row takes all the
        // remaining height for the grid.
        main.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        main.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        main.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        var gridFrame = new Panel { Dock = DockStyle.Fill, Tag = "GridFrame", Padding = new Padding(2) };
        gridFrame.Controls.Add(_grid);
        main.Controls.Add(root, 0, 0);
        main.Controls.Add(gridFrame, 0, 1);
        main.Controls.Add(_pager, 0, 2);
        Controls.Add(main);

        btnLoad.Click += async (_, _) =>
        {
            _page = 1;
            await ReloadAsync().ConfigureAwait(true);
        };
        btnActivate.Click += async (_, _) => await SetActiveAsync(true).ConfigureAwait(true);
        btnDeactivate.Click += async (_, _) => await SetActiveAsync(false).ConfigureAwait(true);
        btnResend.Click += async (_, _) => await ResendVerificationAsync().ConfigureAwait(true);

        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        GridScreenWidthHelper.ApplyForStandardGridScreen(this, main.Padding, root, _pager);
        // The first load waits until the form is loading rather than running inside the
        // constructor.
        Load += async (_, _) => await ReloadAsync().ConfigureAwait(true);
    }

    private async Task ReloadAsync()
    {
        _pageSize = _pager.PageSize;
        // The token is read from the session on every call rather than stored once.
        _api.SetBearerToken(SessionContext.BearerToken);
        var query = new Dictionary<string, string>
        {
            ["page"] = _page.ToString(CultureInfo.InvariantCulture),
            ["pageSize"] = _pageSize.ToString(CultureInfo.InvariantCulture)
        };
        var q = _txtSearch.Text.Trim();
        // "q" is sent only when the trimmed text is non-empty, so a blank search box asks for the
        // unfiltered list.
        if (q.Length > 0)
        {
            query["q"] = q;
        }

        var response = await _api.GetAsync("/ecomm/admin/customers", query: query).ConfigureAwait(true);
        // Any of these counts as a failure: an unsuccessful response, no data, no "items"
        // property, or "items" that isn't an array.
        if (!response.Success || response.Data is not { } data ||
            !data.TryGetProperty("items", out var items) ||
            items.ValueKind != JsonValueKind.Array)
        {
            _grid.DataSource = null;
            _status.Text = response.Message ?? "Failed to load.";
            // On failure the grid is cleared and the pager shows page 1 of 1 with no rows.
            _pager.SetPageInfo(1, 1, 0);
            MessageBox.Show(this, response.Message ?? "Failed to load ecommerce customers.", Text,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        _grid.DataSource = JsonGridHelper.JsonArrayToDataTable(items);
        // Missing or non-integer paging fields fall back: page keeps the requested _page,
        // totalPages becomes 1, and totalCount becomes the row count of this page, so 30 items
        // with no totalCount shows "30 customer(s)".
        var page = data.TryGetProperty("page", out var p) && p.TryGetInt32(out var pn) ? pn : _page;
        var totalPages = data.TryGetProperty("totalPages", out var tp) && tp.TryGetInt32(out var tpn) ? tpn : 1;
        var totalCount = data.TryGetProperty("totalCount", out var tc) && tc.TryGetInt32(out var tcn)
            ? tcn
            : items.GetArrayLength();
        // A server page of 0 or below is clamped to 1 before it is stored and passed to the pager.
        _page = Math.Max(1, page);
        _pager.SetPageInfo(_page, Math.Max(1, totalPages), Math.Max(0, totalCount));
        _status.Text = $"{totalCount} customer(s)";
    }

    private async Task SetActiveAsync(bool isActive)
    {
        var id = SelectedUserId();
        // An id of 0 or below means no row is selected or the row has no usable id, and the action
        // is dropped without a message.
        if (id <= 0)
        {
            return;
        }

        var label = SelectedLabel();
        var action = isActive ? "Activate" : "Deactivate";
        if (MessageBox.Show(this, $"{action} {label}?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question)
            != DialogResult.Yes)
        {
            return;
        }

        // The body carries the new state plus a fixed source tag identifying this desktop client.
        var body = new Dictionary<string, object?> { ["isActive"] = isActive, ["source"] = "ERPWindows" };
        _api.SetBearerToken(SessionContext.BearerToken);
        var response = await _api.PutJsonAsync($"/ecomm/admin/customers/{id}/active", body).ConfigureAwait(true);
        if (!response.Success)
        {
            MessageBox.Show(this, response.Message ?? "Update failed.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // Reloading after success shows the new state, while a failure leaves the grid as it was.
        await ReloadAsync().ConfigureAwait(true);
    }

    private async Task ResendVerificationAsync()
    {
        var id = SelectedUserId();
        if (id <= 0)
        {
            return;
        }

        // Verification is checked from the grid's own column; if neither column name exists,
        // SelectedBool returns false and the resend goes ahead.
        if (SelectedBool("emailVerified", "EmailVerified"))
        {
            MessageBox.Show(this, "This customer email is already verified.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var label = SelectedLabel();
        if (MessageBox.Show(this, $"Resend verification code to {label}?", Text,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        var body = new Dictionary<string, object?> { ["source"] = "ERPWindows" };
        _api.SetBearerToken(SessionContext.BearerToken);
        var response = await _api.PostJsonAsync($"/ecomm/admin/customers/{id}/resend-verification", body).ConfigureAwait(true);
        if (!response.Success)
        {
            MessageBox.Show(this, response.Message ?? "Could not send verification email.", Text,
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // The server's message is preferred over the fixed success text.
        MessageBox.Show(this, response.Message ?? "Verification email sent.", Text,
            MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Returns 0 when there is no current row or the id cell is missing, null or not numeric.
    /// </summary>
    private int SelectedUserId()
    {
        if (_grid.CurrentRow?.DataBoundItem is not DataRowView drv)
        {
            return 0;
        }

        return ToInt(Cell(drv, "userId", "UserId"));
    }

    /// <summary>
    /// Tries display name, then username, then email, skipping blank values, and falls back to the
    /// word "customer" for the confirmation prompts.
    /// </summary>
    private string SelectedLabel()
    {
        if (_grid.CurrentRow?.DataBoundItem is not DataRowView drv)
        {
            return "customer";
        }

        var display = CellStr(drv, "displayName", "DisplayName");
        if (display.Length == 0)
        {
            display = CellStr(drv, "username", "Username");
        }

        if (display.Length == 0)
        {
            display = CellStr(drv, "email", "Email");
        }

        return display.Length > 0 ? display : "customer";
    }

    private bool SelectedBool(params string[] keys)
    {
        if (_grid.CurrentRow?.DataBoundItem is not DataRowView drv)
        {
            return false;
        }

        return ToBool(Cell(drv, keys));
    }

    /// <summary>
    /// The first key that exists as a column wins, even if its value is DBNull; null is returned
    /// only when none of the columns exist.
    /// </summary>
    private static object? Cell(DataRowView drv, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (drv.Row.Table.Columns.Contains(key))
            {
                return drv[key];
            }
        }

        return null;
    }

    private static string CellStr(DataRowView drv, params string[] keys) =>
        Convert.ToString(Cell(drv, keys), CultureInfo.InvariantCulture)?.Trim() ?? "";

    /// <summary>
    /// Non-integer values go through their invariant string form, so a double 3.0 becomes "3" and
    /// parses to 3, while 3.5 or "abc" give 0.
    /// </summary>
    private static int ToInt(object? o) =>
        o is null or DBNull ? 0 : o is int i ? i : o is long l ? (int)l : int.TryParse(Convert.ToString(o, CultureInfo.InvariantCulture), out var x) ? x : 0;

    private static bool ToBool(object? o)
    {
        if (o is null or DBNull)
        {
            return false;
        }

        if (o is bool b)
        {
            return b;
        }

        if (o is int i)
        {
            return i != 0;
        }

        if (o is long lo)
        {
            return lo != 0;
        }

        var s = Convert.ToString(o, CultureInfo.InvariantCulture)?.Trim();
        if (string.IsNullOrEmpty(s))
        {
            return false;
        }

        // bool.TryParse accepts "true" and "false" in any case; otherwise only the exact strings
        // in the list count as true, so "1" gives true while "YES" or "Y" give false.
        return bool.TryParse(s, out var parsed) ? parsed : s is "1" or "yes" or "true" or "True";
    }
}
