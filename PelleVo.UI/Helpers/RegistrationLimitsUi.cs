// =====================================================================
//  GALRANIA ERP PRO - REGISTRATION LIMITS UI
//  Panel to set the per-IP registration limit
//  (count within hours, 0 = no limit) via GET/PUT /security/registration-limits.
// =====================================================================

using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Services;

namespace PelleVo.UI.Helpers;

public static class RegistrationLimitsUi
{
    /// <summary>
    /// Builds one row for the settings entry under the key `section`. `title` labels the row and
    /// captions the save message boxes. Server values load only when the panel is first shown.
    /// </summary>
    public static FlowLayoutPanel Create(DorreViaApiClient api, string section, string title)
    {
        var lblTitle = new Label { Text = title, AutoSize = true, Padding = new Padding(0, 10, 6, 0) };
        // These ranges match the clamps in LoadAsync. The defaults, 3 registrations within 1 hour,
        // stay on screen if loading fails.
        var numCount = new NumericUpDown { Minimum = 0, Maximum = 10000, Value = 3, Width = 70, TextAlign = HorizontalAlignment.Right };
        var numHours = new NumericUpDown { Minimum = 1, Maximum = 720, Value = 1, Width = 70, TextAlign = HorizontalAlignment.Right };
        var btnSave = new Button { Text = "Save limit", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };

        var panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            WrapContents = false,
            Padding = new Padding(0, 4, 0, 0)
        };
        panel.Controls.Add(lblTitle);
        panel.Controls.Add(new Label { Text = "Successful registrations per IP", AutoSize = true, Padding = new Padding(0, 10, 6, 0) });
        panel.Controls.Add(numCount);
        panel.Controls.Add(new Label { Text = "within hours (0 = no limit)", AutoSize = true, Padding = new Padding(8, 10, 6, 0) });
        panel.Controls.Add(numHours);
        panel.Controls.Add(btnSave);

        // Reads only the object under `section`. Any failure (an unsuccessful request, a missing
        // section, a non-integer value) returns silently and leaves the current values.
        async Task LoadAsync()
        {
            api.SetBearerToken(SessionContext.BearerToken);
            var response = await api.GetAsync("/security/registration-limits").ConfigureAwait(true);
            if (!response.Success || response.Data is not JsonElement data) return;
            if (!data.TryGetProperty(section, out var s) || s.ValueKind != JsonValueKind.Object) return;
            // Assigning outside Minimum..Maximum would throw, so server values are clamped first:
            // a count of 50000 shows as 10000, and hours 0 shows as 1.
            if (s.TryGetProperty("count", out var c) && c.TryGetInt32(out var cv))
                numCount.Value = Math.Clamp(cv, 0, 10000);
            if (s.TryGetProperty("hours", out var h) && h.TryGetInt32(out var hv))
                numHours.Value = Math.Clamp(hv, 1, 720);
        }

        btnSave.Click += async (_, _) =>
        {
            api.SetBearerToken(SessionContext.BearerToken);
            // Nests count and hours under the section key, the same shape LoadAsync reads back
            // from the GET.
            var settings = new Dictionary<string, object?>
            {
                [section] = new Dictionary<string, object?>
                {
                    ["count"] = (int)numCount.Value,
                    ["hours"] = (int)numHours.Value
                }
            };
            var response = await api.PutJsonAsync("/security/registration-limits", settings).ConfigureAwait(true);
            // On failure the server's message is shown, falling back to fixed text when it is
            // null.
            MessageBox.Show(response.Success ? "Registration limit saved." : (response.Message ?? "Could not save the limit."),
                title, MessageBoxButtons.OK,
                response.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        };

        // The flag is set before the await, so a second VisibleChanged during the request starts
        // no second load. It is never reset, so a failed load is not retried.
        var loaded = false;
        panel.VisibleChanged += async (_, _) =>
        {
            if (panel.Visible && !loaded)
            {
                loaded = true;
                await LoadAsync().ConfigureAwait(true);
            }
        };
        return panel;
    }
}
