/*
 * Lists one row per business from /admin/referral-coupons, each with a referral-coupon check box
 * and a redeem limit, and saves an edited row straight back with a PUT to
 * /admin/referral-coupons/{businessId}. A check-box edit is committed as soon as the cell turns
 * dirty, so CellValueChanged fires on the click, and that event calls SaveRowAsync. _suppressGrid
 * stops those saves while LoadAsync fills the grid, and each row's Tag holds its business id. A
 * failed save reloads the grid so it shows what the server holds.
 */
using System.Globalization;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>
/// Power users turn referral coupons on per business and set the balance a customer must reach
/// before redeeming, the way <see cref="EcommSeoAccessForm"/> turns SEO on per business. Each
/// change in the grid is saved at once.
/// </summary>
public sealed class ReferralCouponAdminForm : Form
{
    private readonly DorreViaApiClient _api;
    private readonly Label _status = new() { AutoSize = true, Tag = "Welcome", Padding = new Padding(8, 8, 0, 0) };
    private readonly DataGridView _grid = new() { AllowUserToAddRows = false, AllowUserToDeleteRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, Dock = DockStyle.Fill };
    /// <summary>
    /// True only while LoadAsync adds rows, so filling the grid sends no PUTs.
    /// </summary>
    private bool _suppressGrid;

    public ReferralCouponAdminForm(DorreViaApiClient api)
    {
        _api = api;
        Text = "Referral coupon admin";
        Width = 900;
        Height = 640;
        StartPosition = FormStartPosition.CenterParent;

        var header = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(10, 10, 10, 4) };
        header.Controls.Add(new Label { AutoSize = true, ForeColor = Color.DimGray, Padding = new Padding(0, 8, 8, 0), Text = "Power users turn referral coupons on per business. Staff then manage plans, transactions and redemptions." });
        var btn = new Button { Text = "Refresh", AutoSize = true, MinimumSize = new Size(90, 32) };
        header.Controls.Add(btn);
        header.Controls.Add(_status);

        // SaveRowAsync reads the cells by these column names.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Business", HeaderText = "Business", ReadOnly = true, FillWeight = 50 });
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Enabled", HeaderText = "Referral coupons", FillWeight = 20 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "RedeemLimit", HeaderText = "Redeem limit ₹", FillWeight = 20 });
        Controls.Add(_grid);
        // The header, added last, docks to the top first, and the grid fills the remaining space.
        Controls.Add(header);

        btn.Click += async (_, _) => await LoadAsync().ConfigureAwait(true);
        _grid.CurrentCellDirtyStateChanged += (_, _) =>
        {
            // Without this commit, a check-box change would count only once the cell loses focus.
            if (_grid.IsCurrentCellDirty)
                _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        _grid.CellValueChanged += async (_, e) =>
        {
            if (!_suppressGrid && e.RowIndex >= 0)
                await SaveRowAsync(_grid.Rows[e.RowIndex]).ConfigureAwait(true);
        };
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        Load += async (_, _) => await LoadAsync().ConfigureAwait(true);
    }

    private async Task LoadAsync()
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        var res = await _api.GetAsync("/admin/referral-coupons").ConfigureAwait(true);
        // Loading fails on an unsuccessful call, a missing body, or an "items" value that is
        // missing or not an array; a blank server message falls back to "Load failed.".
        if (!res.Success || res.Data is not { } root || !root.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
        {
            MessageBox.Show(this, string.IsNullOrWhiteSpace(res.Message) ? "Load failed." : res.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        _suppressGrid = true;
        _grid.Rows.Clear();
        foreach (var el in items.EnumerateArray())
        {
            var idx = _grid.Rows.Add(B2bUi.GetStr(el, "businessName", "BusinessName"),
                B2bUi.GetBool(el, false, "enableReferralCoupons", "EnableReferralCoupons"),
                B2bUi.GetDecimal(el, "redeemLimit", "RedeemLimit").ToString("0.##", CultureInfo.InvariantCulture));
            _grid.Rows[idx].Tag = B2bUi.GetInt(el, "businessId", "BusinessId");
        }
        _suppressGrid = false;
        _status.Text = $"{_grid.Rows.Count} business(es)";
    }

    /// <summary>
    /// Both fields are sent whichever cell changed, so each PUT carries the row's full state.
    /// </summary>
    private async Task SaveRowAsync(DataGridViewRow row)
    {
        if (row.Tag is not int businessId || businessId <= 0)
            return;
        // A blank, non-numeric or negative limit stops the save and leaves the typed text in the
        // cell, so "-5" and "abc" are both rejected.
        if (!decimal.TryParse(Convert.ToString(row.Cells["RedeemLimit"].Value, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out var limit) || limit < 0)
        {
            MessageBox.Show(this, "Redeem limit must be a number of zero or more.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // A check box with no value counts as false.
        var enabled = Convert.ToBoolean(row.Cells["Enabled"].Value ?? false);
        _api.SetBearerToken(SessionContext.BearerToken);
        var res = await _api.PutJsonAsync($"/admin/referral-coupons/{businessId}",
            new Dictionary<string, object?> { ["enableReferralCoupons"] = enabled, ["redeemLimit"] = limit }).ConfigureAwait(true);
        if (!res.Success)
        {
            MessageBox.Show(this, string.IsNullOrWhiteSpace(res.Message) ? "Save failed." : res.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // Reloading puts the server's values back, and the suppression during the reload stops
            // it from saving again.
            await LoadAsync().ConfigureAwait(true);
            return;
        }
        _status.Text = $"Saved for {row.Cells["Business"].Value}.";
    }
}
