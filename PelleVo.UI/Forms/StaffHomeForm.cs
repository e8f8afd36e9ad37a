/*
 * Builds a staff dashboard that fetches a staff-home summary from the API and shows a greeting,
 * the current time, a row of KPI cards and a low-stock warning. The constructor stacks every
 * control in one top-down scrolling panel. It wires both the form's Load event and the Refresh
 * button to the same LoadAsync, so each reload clears and rebuilds the cards. The sales button is
 * added only when the session may read that screen. When a load fails, the toolbar shows the API
 * message and the earlier values stay on screen.
 */
using System.Drawing;
using System.Windows.Forms;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

public sealed class StaffHomeForm : Form
{
    private readonly DorreViaApiClient _api;
    /// <summary>
    /// Navigation callback supplied by the host; when it is null, clicking the sales button does
    /// nothing.
    /// </summary>
    private readonly Action<string>? _openScreen;

    private readonly FlowLayoutPanel _kpis = new()
    {
        Dock = DockStyle.Top,
        AutoSize = true,
        WrapContents = true,
        Padding = new Padding(4)
    };

    private readonly Label _welcome = new()
    {
        AutoSize = true,
        Font = new Font("Segoe UI", 14F, FontStyle.Bold),
        Padding = new Padding(8, 12, 8, 0)
    };

    private readonly Label _sub = new()
    {
        AutoSize = true,
        Tag = "Welcome",
        Padding = new Padding(8, 2, 8, 4)
    };

    private readonly Label _when = new()
    {
        AutoSize = true,
        Tag = "Welcome",
        Padding = new Padding(8, 0, 8, 8)
    };

    /// <summary>
    /// A maximum height of 0 leaves the height unbounded, so long warnings wrap at 720 pixels and
    /// grow downward.
    /// </summary>
    private readonly Label _warn = new()
    {
        AutoSize = true,
        MaximumSize = new Size(720, 0),
        ForeColor = Color.Firebrick,
        Padding = new Padding(8, 8, 8, 8)
    };

    private readonly Label _error = new()
    {
        AutoSize = true,
        ForeColor = Color.Firebrick,
        Padding = new Padding(8)
    };

    private readonly Button _btnSale = new()
    {
        Text = "Sales — Add / view milk sales",
        Tag = "Primary",
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        Margin = new Padding(8),
        Padding = new Padding(12, 8, 12, 8)
    };

    public StaffHomeForm(DorreViaApiClient api, Action<string>? openScreen = null)
    {
        _api = api;
        _openScreen = openScreen;
        Text = "Staff home";
        Width = 980;
        Height = 620;
        StartPosition = FormStartPosition.CenterParent;

        var toolbar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            Padding = new Padding(8, 6, 8, 4)
        };
        var refresh = new Button { Text = "Refresh", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        refresh.Click += async (_, _) =>
        {
            // ConfigureAwait(true) resumes on the UI thread, which LoadAsync needs because it
            // updates controls after awaiting.
            await LoadAsync().ConfigureAwait(true);
        };
        toolbar.Controls.Add(refresh);
        toolbar.Controls.Add(_error);

        _btnSale.Click += (_, _) => _openScreen?.Invoke("STAFF_ADD_SALES");

        var content = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Padding = new Padding(8)
        };
        content.Controls.Add(toolbar);
        content.Controls.Add(_welcome);
        content.Controls.Add(_sub);
        content.Controls.Add(_when);
        content.Controls.Add(_kpis);
        content.Controls.Add(_warn);
        // The permission is checked once, when the form is built, so a later change in permission
        // has no effect until the form is created again.
        if (ScreenPermissionHelper.GetPermission("STAFF_ADD_SALES").CanRead)
        {
            content.Controls.Add(_btnSale);
        }

        Controls.Add(content);
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        Load += async (_, _) => await LoadAsync().ConfigureAwait(true);
    }

    private async Task LoadAsync()
    {
        // Clearing first means a successful reload removes a message left by an earlier failure.
        _error.Text = "";
        // The token is set before every request so each reload uses the session's current token.
        _api.SetBearerToken(SessionContext.BearerToken);
        var r = await _api.GetAsync("/aldefen-milk/staff-home").ConfigureAwait(true);
        // A failed response and a payload that is not a JsonElement are handled the same way; a
        // null Message falls back to the fixed text.
        if (!r.Success || r.Data is not System.Text.Json.JsonElement j)
        {
            _error.Text = r.Message ?? "Could not load.";
            return;
        }

        var name = j.Str("staffName");
        // The name comes from the server's staffName, then the session display name, and finally
        // the word "Staff".
        if (string.IsNullOrWhiteSpace(name)) name = AldefenMilkJsonHelper.CurrentUserDisplayName();
        _welcome.Text = $"Welcome, {(string.IsNullOrWhiteSpace(name) ? "Staff" : name)}!";
        var role = AldefenMilkJsonHelper.CurrentRoleName();
        _sub.Text = string.IsNullOrWhiteSpace(role) ? "Have a productive day!" : $"Have a productive day!  ·  {role}";
        _when.Text = IstTimeHelper.Now.ToString("dd-MM-yyyy  hh:mm tt  dddd",
            System.Globalization.CultureInfo.InvariantCulture);

        // The session's sales-amount permission is passed only as the fallback value when the
        // server gives no flag.
        var showAmount = j.Bool("canSeeSalesAmount", AldefenMilkJsonHelper.CanShowSalesAmount());
        var stock = j.Dec("stockLtr");
        var todayLtr = j.Dec("todaySalesLtr");
        var todayAmt = j.Dec("todaySalesAmount");
        // The count is clamped to at least 1, so a reported 0 or -3 shows as 1.
        var staffN = Math.Max(1L, j.Int64("activeStaffCount", 1));

        // Clearing before adding stops cards from piling up on each refresh.
        _kpis.Controls.Clear();
        // The card is green when stock is positive and orange when it is zero or negative.
        _kpis.Controls.Add(AldefenMilkJsonHelper.KpiCard(
            "Total stock", AldefenMilkJsonHelper.Ltr(stock), "Ltr",
            stock > 0 ? Color.FromArgb(0, 128, 96) : Color.FromArgb(180, 80, 20)));
        _kpis.Controls.Add(AldefenMilkJsonHelper.KpiCard(
            "Today's sales", AldefenMilkJsonHelper.Ltr(todayLtr), "Ltr",
            Color.FromArgb(0, 112, 200)));
        // Only one of the amount card and the allocated card is shown, so the row always holds
        // four cards.
        if (showAmount)
            _kpis.Controls.Add(AldefenMilkJsonHelper.KpiCard(
                "Sales amount", AldefenMilkJsonHelper.Money(todayAmt), "₹",
                Color.FromArgb(180, 90, 20)));
        else
            _kpis.Controls.Add(AldefenMilkJsonHelper.KpiCard(
                "Allocated", AldefenMilkJsonHelper.Ltr(j.Dec("allocatedLtr")), "Ltr",
                Color.FromArgb(90, 70, 180)));
        _kpis.Controls.Add(AldefenMilkJsonHelper.KpiCard(
            "Staff", staffN.ToString(), j.Str("staffStatus", "Active"),
            Color.SteelBlue));

        // The warning appears for zero or negative stock and is blanked once stock is positive
        // again.
        _warn.Text = stock <= 0
            ? "Remaining stock is 0. Ask an admin to allocate litres in Staff stock before adding sales."
            : "";
    }
}
