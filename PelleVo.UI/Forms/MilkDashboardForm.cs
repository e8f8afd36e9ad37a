/*
 * Shows the milk figures for the current day as coloured KPI cards, rebuilt from a single GET of
 * /aldefen-milk/dashboard. The constructor only builds the layout and wires both the form's Load
 * event and the Refresh button to LoadAsync, so the first fetch happens when the form is shown and
 * each later one on demand. A failed fetch writes the server message in red beside Refresh and
 * leaves the cards from the last good load in place.
 */
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>
/// The milk module's day at a glance for the business: stock, purchases, sales, collections and
/// outstanding as KPI cards from one dashboard request, laid out as <see cref="StaffHomeForm"/>.
/// </summary>
public sealed class MilkDashboardForm : Form
{
    private readonly DorreViaApiClient _api;
    private readonly FlowLayoutPanel _kpis = new() { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(4) };
    private readonly Label _when = new() { AutoSize = true, Tag = "Welcome", Padding = new Padding(8, 0, 8, 8) };
    private readonly Label _error = new() { AutoSize = true, ForeColor = Color.Firebrick, Padding = new Padding(8) };

    public MilkDashboardForm(DorreViaApiClient api)
    {
        _api = api;
        Text = "Milk dashboard";
        Width = 980;
        Height = 620;
        StartPosition = FormStartPosition.CenterParent;

        var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(8, 6, 8, 4) };
        var refresh = new Button { Text = "Refresh", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        // ConfigureAwait(true) keeps the continuation on the UI thread, which LoadAsync needs
        // because it writes to controls after each await.
        refresh.Click += async (_, _) => await LoadAsync().ConfigureAwait(true);
        toolbar.Controls.Add(refresh);
        toolbar.Controls.Add(_error);

        var content = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(8) };
        content.Controls.Add(toolbar);
        content.Controls.Add(new Label { Text = "Milk dashboard", AutoSize = true, Font = new Font("Segoe UI", 14F, FontStyle.Bold), Padding = new Padding(8, 12, 8, 0) });
        content.Controls.Add(_when);
        content.Controls.Add(_kpis);
        Controls.Add(content);
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        Load += async (_, _) => await LoadAsync().ConfigureAwait(true);
    }

    private async Task LoadAsync()
    {
        // Clearing the error first means a successful refresh removes the message that an earlier
        // failure left.
        _error.Text = "";
        _api.SetBearerToken(SessionContext.BearerToken);
        var r = await _api.GetAsync("/aldefen-milk/dashboard").ConfigureAwait(true);
        if (!r.Success || r.Data is not System.Text.Json.JsonElement j)
        {
            _error.Text = r.Message ?? "Could not load.";
            return;
        }

        // Stamped only after a good response, in day-month-year order with a 12-hour clock, AM/PM
        // and the weekday name; the invariant culture keeps the day and AM/PM words the same
        // whatever the machine's culture.
        _when.Text = IstTimeHelper.Now.ToString("dd-MM-yyyy  hh:mm tt  dddd", System.Globalization.CultureInfo.InvariantCulture);
        var showAmount = AldefenMilkJsonHelper.CanShowSalesAmount();
        var stock = j.Dec("stockLtr");
        // Cards are cleared before they are added, so each load replaces the set rather than
        // appending to it.
        _kpis.Controls.Clear();
        // Stock is green only when above zero; zero or negative stock gets the orange-brown
        // colour.
        _kpis.Controls.Add(AldefenMilkJsonHelper.KpiCard("Total stock", AldefenMilkJsonHelper.Ltr(stock), "Ltr",
            stock > 0 ? Color.FromArgb(0, 128, 96) : Color.FromArgb(180, 80, 20)));
        _kpis.Controls.Add(AldefenMilkJsonHelper.KpiCard("Today's purchase", AldefenMilkJsonHelper.Ltr(j.Dec("todayPurchaseLtr")), "Ltr", Color.FromArgb(90, 70, 180)));
        _kpis.Controls.Add(AldefenMilkJsonHelper.KpiCard("Today's sales", AldefenMilkJsonHelper.Ltr(j.Dec("todaySalesLtr")), "Ltr", Color.FromArgb(0, 112, 200)));
        // The three money cards appear only when the helper allows sales amounts, so the panel
        // holds seven cards with them and four without.
        if (showAmount)
        {
            _kpis.Controls.Add(AldefenMilkJsonHelper.KpiCard("Sales amount", AldefenMilkJsonHelper.Money(j.Dec("todaySalesAmount")), "₹", Color.FromArgb(180, 90, 20)));
            _kpis.Controls.Add(AldefenMilkJsonHelper.KpiCard("Cash received", AldefenMilkJsonHelper.Money(j.Dec("todayReceivedAmount")), "₹", Color.FromArgb(0, 128, 96)));
            _kpis.Controls.Add(AldefenMilkJsonHelper.KpiCard("Outstanding", AldefenMilkJsonHelper.Money(j.Dec("outstandingAmount")), "₹", Color.Firebrick));
        }
        _kpis.Controls.Add(AldefenMilkJsonHelper.KpiCard("Staff", j.Int64("activeStaffCount").ToString(), "Active", Color.SteelBlue));
    }
}
