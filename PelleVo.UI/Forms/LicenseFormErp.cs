/*
 * Shows the tenant's subscription data as label/value pairs in a two-column, scrollable table. The
 * layout is built in the constructor, and the data is fetched from `/license` when the form loads.
 * The load handler empties the table and then fills it in one of several ways. A failed call shows
 * the server message, a missing or null "license" shows a fixed note, and a non-object license
 * shows its scalar text. An object license gets one row per property, with a spaced-out name and a
 * formatted value.
 */
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>Tenant license dates from <c>GET /api/license</c> (read-only).</summary>
public sealed class LicenseFormErp : Form
{
    public LicenseFormErp(DorreViaApiClient api)
    {
        Text = "Subscription";
        Width = 640;
        Height = 420;
        var root = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(0) };
        var table = new TableLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Top,
            ColumnCount = 2,
            Padding = new Padding(12)
        };
        // The first column holds property names at a fixed 160 pixels, and the value column takes
        // the rest of the width.
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160F));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        root.Controls.Add(table);
        Controls.Add(root);
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);

        Load += async (_, _) =>
        {
            api.SetBearerToken(SessionContext.BearerToken);
            // Without `ConfigureAwait`, the continuation returns to the WinForms UI thread, which
            // the table changes below need.
            var resp = await api.GetAsync("/license");
            // Each branch below starts from a table with no controls and no row styles, so earlier
            // content cannot mix with the new result.
            table.Controls.Clear();
            table.RowStyles.Clear();
            if (!resp.Success || resp.Data is not { } data)
            {
                table.RowCount = 1;
                table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                table.Controls.Add(new Label { Text = resp.Message, Dock = DockStyle.Fill, Padding = new Padding(4) }, 0, 0);
                // `Controls[0]` is the label that was just added, because the table was emptied;
                // spanning both columns gives the message the full width.
                table.SetColumnSpan(table.Controls[0], 2);
                return;
            }

            // A missing "license" property and an explicit JSON null are both treated as "no
            // subscription".
            if (!data.TryGetProperty("license", out var license) || license.ValueKind == JsonValueKind.Null)
            {
                table.RowCount = 1;
                table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                table.Controls.Add(new Label { Text = "No subscription dates are set for this business.", Dock = DockStyle.Fill }, 0, 0);
                table.SetColumnSpan(table.Controls[0], 2);
                return;
            }

            // For example, a string or number license is shown as one line instead of being
            // enumerated.
            if (license.ValueKind != JsonValueKind.Object)
            {
                table.RowCount = 1;
                table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                table.Controls.Add(new Label { Text = JsonDisplayHelper.ScalarToDisplayString(license), Dock = DockStyle.Fill }, 0, 0);
                table.SetColumnSpan(table.Controls[0], 2);
                return;
            }

            // `row` counts only the rows actually added, so a skipped property leaves no empty row
            // in the grid.
            int row = 0;
            foreach (var prop in license.EnumerateObject())
            {
                // "ReminderMessage", matched in any case, is hidden only when it is null or a
                // blank string; any other value is shown like any other property.
                if (string.Equals(prop.Name, "ReminderMessage", StringComparison.OrdinalIgnoreCase)
                    && (prop.Value.ValueKind == JsonValueKind.Null
                        || (prop.Value.ValueKind == JsonValueKind.String && string.IsNullOrWhiteSpace(prop.Value.GetString()))))
                    continue;

                table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                var lab = new Label
                {
                    Text = SplitLabelName(prop.Name),
                    AutoSize = true,
                    Anchor = AnchorStyles.Left,
                    Padding = new Padding(4, 6, 8, 6)
                };
                var val = new Label
                {
                    Text = prop.Value.ValueKind is JsonValueKind.Object or JsonValueKind.Array
                        ? JsonDisplayHelper.FormatElementReadable(prop.Value).Trim()
                        : JsonDisplayHelper.ScalarToDisplayString(prop.Value),
                    AutoSize = true,
                    Anchor = AnchorStyles.Left,
                    Padding = new Padding(4, 6, 4, 6)
                };
                table.Controls.Add(lab, 0, row);
                table.Controls.Add(val, 1, row);
                row++;
            }
        };
    }

    /// <summary>
    /// Inserts a space before each uppercase letter after the first character, unless the previous
    /// character is already a space: "ExpiryDate" becomes "Expiry Date" and "LicenseID" becomes
    /// "License I D". Null or empty names are returned as given.
    /// </summary>
    private static string SplitLabelName(string name)
    {
        if (string.IsNullOrEmpty(name))
            return name;
        var sb = new System.Text.StringBuilder();
        sb.Append(name[0]);
        for (var i = 1; i < name.Length; i++)
        {
            if (char.IsUpper(name[i]) && name[i - 1] != ' ')
                sb.Append(' ');
            sb.Append(name[i]);
        }

        return sb.ToString();
    }
}
