/*
 * Shows a fixed-size dialog with the session business's start date, end date and remaining time,
 * set out as four label pairs in a two-column table. The dates come from BusinessValidityService,
 * and the remaining time is a breakdown of the end date. Every value is read from SessionContext
 * when the dialog is built, and nothing is loaded or saved afterwards.
 */
using System.Globalization;
using PelleVo.Services;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>The session business's subscription dates and the time left until it ends.</summary>
public sealed class SubscriptionValidityForm : Form
{
    public SubscriptionValidityForm()
    {
        Text = "Subscription validity";
        Width = 460;
        Height = 260;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;

        // Bootstrap may be null, so the business passed on may be null as well; the two TryGet
        // results then decide whether each date row shows a date or a dash.
        var business = SessionContext.Bootstrap?.Business;
        var hasFrom = BusinessValidityService.TryGetValidFrom(business, out var validFrom);
        var hasTo = BusinessValidityService.TryGetValidTo(business, out var validTo);
        // With no end date, null is passed in. The breakdown's values are then never shown,
        // because the next step picks "No end date" before it reads expired or the counts.
        var (years, months, days, totalDays, expired) = BusinessValidityService.RemainingBreakdown(hasTo ? validTo : null);
        // The order of checks matters: a missing end date wins over expired, and only a live end
        // date shows the counts, such as "1 year(s), 2 month(s), 3 day(s) (N days)".
        var remaining = !hasTo ? "No end date"
            : expired ? "Expired"
            : $"{years} year(s), {months} month(s), {days} day(s) ({totalDays} days)";

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(16) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        AddRow(0, "Business", SessionContext.BusinessName ?? "—");
        AddRow(1, "Valid from", hasFrom ? validFrom.ToString("dd MMM yyyy", CultureInfo.CurrentCulture) : "—");
        AddRow(2, "Valid to", hasTo ? validTo.ToString("dd MMM yyyy", CultureInfo.CurrentCulture) : "—");
        AddRow(3, "Remaining", remaining);

        // The button is docked to the bottom and added after the layout. Its Cancel DialogResult,
        // set as CancelButton, lets either Esc or a click close the dialog.
        var close = new Button { Text = "Close", DialogResult = DialogResult.Cancel, AutoSize = true, Dock = DockStyle.Bottom };
        Controls.Add(layout);
        Controls.Add(close);
        CancelButton = close;
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);

        void AddRow(int r, string label, string value)
        {
            layout.Controls.Add(new Label { Text = label, AutoSize = true, Padding = new Padding(0, 6, 0, 6) }, 0, r);
            // The value label is given the row caption as its Name, for example "Valid to".
            layout.Controls.Add(new Label { Text = value, Name = label, AutoSize = true, Padding = new Padding(0, 6, 0, 6) }, 1, r);
        }
    }
}
