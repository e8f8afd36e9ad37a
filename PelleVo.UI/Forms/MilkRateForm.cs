/*
 * Shows and updates the per-litre milk rate for the business in the current session. On Load it
 * reads "/aldefen-milk/config", puts the clamped rate into the spinner, and sets a warning and
 * status from whether ALDEFEN Milk is enabled. Save PUTs the spinner value to the same endpoint
 * and refreshes the spinner from the response. ClampDec stands between every server value and the
 * spinner, because NumericUpDown.Value throws outside Minimum and Maximum.
 */
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>
/// Dedicated screen to change the current milk rate for the selected business.
/// </summary>
public sealed class MilkRateForm : Form
{
    private readonly DorreViaApiClient _api;
    /// <summary>
    /// The range and two decimal places here are the same bounds ClampDec enforces, so the two must
    /// change together.
    /// </summary>
    private readonly NumericUpDown _rate = new() { DecimalPlaces = 2, Minimum = 0m, Maximum = 999999m, Increment = 0.50m, Width = 160, ThousandsSeparator = true };
    private readonly Label _status = new() { AutoSize = true, MaximumSize = new Size(720, 0), Tag = "Welcome", Padding = new Padding(0, 8, 0, 0) };
    private readonly Label _warn = new() { AutoSize = true, MaximumSize = new Size(720, 0), ForeColor = Color.DarkOrange, Padding = new Padding(0, 4, 0, 8) };

    public MilkRateForm(DorreViaApiClient api)
    {
        _api = api;
        Text = "Milk rate";
        Width = 720;
        Height = 420;
        StartPosition = FormStartPosition.CenterScreen;

        var pad = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(16), AutoScroll = true };
        pad.Controls.Add(new Label { Text = "Milk rate configuration", AutoSize = true, Font = new Font("Segoe UI", 12f, FontStyle.Bold) });
        pad.Controls.Add(new Label { Text = "Business: " + (SessionContext.BusinessName ?? "—"), AutoSize = true, Tag = "Welcome", Padding = new Padding(0, 4, 0, 8) });
        pad.Controls.Add(new Label
        {
            Text = "Set the current default milk rate (₹ per litre) used for new sales. Each change is stored and can be viewed in Reports → Milk rate history.",
            AutoSize = true,
            MaximumSize = new Size(680, 0),
            Tag = "Welcome",
        });
        pad.Controls.Add(_warn);

        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Padding = new Padding(0, 12, 0, 8) };
        row.Controls.Add(new Label { Text = "Milk rate (₹ / Ltr)", AutoSize = true, Padding = new Padding(0, 8, 8, 0) });
        row.Controls.Add(_rate);
        var save = new Button { Text = "Save", Tag = "Primary", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        // ConfigureAwait(true) resumes on the UI thread, which the control and MessageBox updates
        // in SaveAsync need.
        save.Click += async (_, _) => await SaveAsync().ConfigureAwait(true);
        row.Controls.Add(save);
        pad.Controls.Add(row);

        pad.Controls.Add(_status);
        Controls.Add(pad);

        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        Load += async (_, _) => await ReloadAsync().ConfigureAwait(true);
    }

    private async Task ReloadAsync()
    {
        // The token is set before every request, so a token changed in the session since the last
        // call is still used.
        _api.SetBearerToken(SessionContext.BearerToken);
        // The warning is set before the request, so it still shows when the fetch fails.
        _warn.Text = AldefenMilkJsonHelper.AldefenMilkEnabled()
            ? ""
            : "ALDEFEN Milk is currently off for this business. A power user can turn it on in Manage businesses.";

        var r = await _api.GetAsync("/aldefen-milk/config").ConfigureAwait(true);
        // A failed call or a null payload leaves the spinner at its previous value and shows only
        // the message.
        if (!r.Success || r.Data is not { } d)
        {
            _status.Text = r.Message ?? "Could not load settings.";
            return;
        }

        // A missing "milkRatePerLitre" falls back to 0, so the spinner shows 0.00 rather than
        // failing.
        _rate.Value = ClampDec(AldefenMilkJsonHelper.Dec(d, "milkRatePerLitre", 0m));
        _status.Text = AldefenMilkJsonHelper.AldefenMilkEnabled()
            ? "Current default rate is used for new milk sales. Past changes are in Milk rate history (Reports)."
            : "ALDEFEN Milk is off for this business. A power user can enable it in Manage businesses.";
    }

    private async Task SaveAsync()
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        var body = new { milkRatePerLitre = _rate.Value };
        var r = await _api.PutJsonAsync("/aldefen-milk/config", body).ConfigureAwait(true);
        if (!r.Success)
        {
            MessageBox.Show(this, r.Message ?? "Save failed.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // With no data in the response, the spinner keeps the value that was just sent.
        if (r.Data is { } d)
        {
            _rate.Value = ClampDec(AldefenMilkJsonHelper.Dec(d, "milkRatePerLitre", _rate.Value));
        }

        _status.Text = $"Saved. Current default rate is ₹{AldefenMilkJsonHelper.Money(_rate.Value)} / Ltr.";
        MessageBox.Show(this, "Current milk rate updated. Previous rates are kept in Milk rate history.", "Saved", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Out-of-range values are pinned to the bounds, and in-range values are rounded to two places,
    /// with midpoints rounded away from zero: -3 gives 0, 1500000 gives 999999, and 12.345 gives
    /// 12.35.
    /// </summary>
    private static decimal ClampDec(decimal v)
    {
        if (v < 0) return 0m;
        if (v > 999999m) return 999999m;
        return Math.Round(v, 2, MidpointRounding.AwayFromZero);
    }
}
