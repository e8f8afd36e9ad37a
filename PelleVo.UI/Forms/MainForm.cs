/*
 * Runs the main application window: a single form that embeds one screen at a time and rebuilds
 * its menus and status strip from the server bootstrap held in the static SessionContext. The
 * constructor lays out the header, impersonation bar, announcement banner, screen host and status
 * strip, then builds the menu through BuildMenu and the Append helpers; RebuildMenu repeats that
 * same order whenever favourites or the session change. ApplySession replaces the token and
 * bootstrap, closes the open screen, rebuilds menus and labels, and opens the configured home
 * screen. Two timers drive the clock and the alert poll, which updates the unread count, the tray
 * summary and the banner. OpenScreen maps a screen code to a form after permission checks and
 * passes it to ShowScreenInMain, which embeds and lays it out.
 */
using System.Text;
using System.Text.Json;
using System.Globalization;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Dialogs;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>
/// Keeps at most one embedded screen in _screenHost; _currentScreen and _currentScreenCode describe
/// it. ApplySession and ImpersonateUserAsync are its only public methods, and both end by
/// installing a new session and rebuilding the menu.
/// </summary>
public sealed class MainForm : Form, ISessionHost
{
    private readonly MenuStrip _menu = new();
    private readonly StatusStrip _status = new();
    /// <summary>
    /// _readyLabel never changes after construction; the alert, clock and session labels that
    /// follow are rewritten by the polling and session code.
    /// </summary>
    private readonly ToolStripStatusLabel _readyLabel = new("Ready");
    /// <summary>
    /// Set to "Unread alerts: n" after a good poll and put back to this placeholder text whenever a
    /// poll fails or throws.
    /// </summary>
    private readonly ToolStripStatusLabel _notifyLabel = new("Alerts: —");
    /// <summary>
    /// Icon-only link; ConfigureNotifyRefreshIcon draws its image, clears its text and makes a
    /// click run a manual alert refresh.
    /// </summary>
    private readonly ToolStripStatusLabel _notifyRefresh = new() { ToolTipText = "Refresh alerts", Enabled = true };
    /// <summary>
    /// Starts empty and is filled by UpdateClockLabel, first from InitStatusUserAndClock and then
    /// on every clock tick.
    /// </summary>
    private readonly ToolStripStatusLabel _clockLabel = new("") { TextAlign = System.Drawing.ContentAlignment.MiddleRight };
    /// <summary>
    /// The text stays fixed while RefreshShortcutsStatusHint rewrites the tooltip for each screen;
    /// a click opens _shortcutsPopup above the status strip.
    /// </summary>
    private readonly ToolStripStatusLabel _shortcutsLabel = new("⌨  Shortcuts")
    {
        IsLink = true,
        Spring = false,
        TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
        ToolTipText = "Show keyboard shortcuts for this screen"
    };
    private readonly ApiEnvironmentStatusLabel _apiEnvLabel = new();
    private readonly ToolStripStatusLabel _branchLabel = new("Branch: —");
    private readonly ToolStripStatusLabel _locationLabel = new("Location: —");
    private readonly ToolStripStatusLabel _roleLabel = new("Role: —");
    private readonly ToolStripStatusLabel _userLabel = new("User: —");
    /// <summary>
    /// One popup is reused for the whole life of the form; ShowShortcutsPopup clears and refills
    /// its items each time it opens.
    /// </summary>
    private readonly ContextMenuStrip _shortcutsPopup = new();
    /// <summary>
    /// Polls alerts once a minute by default; LoadAlertTraySettingsAsync may raise the interval
    /// from the business settings but never lowers it below 60000 ms.
    /// </summary>
    private readonly System.Windows.Forms.Timer _notifyTimer = new() { Interval = 60000 };
    /// <summary>
    /// Ticks every second so the seconds in the clock label stay current.
    /// </summary>
    private readonly System.Windows.Forms.Timer _clockTimer = new() { Interval = 1000 };
    /// <summary>
    /// ConfigureTray makes the tray icon visible, the alert settings may hide it, and Logout and
    /// FormClosed hide it again.
    /// </summary>
    private readonly NotifyIcon _tray = new();
    private readonly ContextMenuStrip _trayMenu = new();
    /// <summary>
    /// Top strip holding the business name on the left and the billing shortcut docked on the
    /// right.
    /// </summary>
    private readonly GradientPanel _header = new();
    /// <summary>
    /// A label used as a button. It stays hidden until RefreshBillingShortcut finds read permission
    /// on BILLING, and it is checked again on every menu rebuild.
    /// </summary>
    private readonly Label _btnOpenBilling = new()
    {
        Text = "+",
        AutoSize = false,
        Dock = DockStyle.Right,
        Width = 48,
        TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
        Cursor = Cursors.Hand,
        Visible = false,
        Tag = "AppBarTitle"
    };
    private readonly ToolTip _billingTip = new();
    private readonly Label _lblHeader = new();
    /// <summary>
    /// Collapsed to zero height and hidden until RefreshImpersonationBar sees an impersonation
    /// session, when it grows to 36 px.
    /// </summary>
    private readonly Panel _impersonationBar = new()
    {
        Dock = DockStyle.Top,
        Height = 0,
        Visible = false,
        BackColor = System.Drawing.Color.FromArgb(255, 243, 205),
        Padding = new Padding(12, 4, 12, 4)
    };
    private readonly Label _lblImpersonation = new()
    {
        Dock = DockStyle.Fill,
        TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
        ForeColor = System.Drawing.Color.FromArgb(102, 60, 0),
        Font = new System.Drawing.Font("Segoe UI", 9f, System.Drawing.FontStyle.Bold)
    };
    /// <summary>
    /// Its click runs StopImpersonationAsync, the same action as the Account menu entry shown
    /// during impersonation.
    /// </summary>
    private readonly Button _btnStopImpersonation = new()
    {
        Text = "Return to power user",
        AutoSize = true,
        Dock = DockStyle.Right,
        MinimumSize = new System.Drawing.Size(150, 28),
        Tag = "Primary"
    };
    /// <summary>
    /// Fills the space left by the docked bars and holds either the welcome label or the current
    /// embedded screen; AutoScroll lets a screen wider than the window scroll.
    /// </summary>
    private readonly Panel _screenHost = new();
    private readonly Label _welcome = new();
    private readonly DorreViaApiClient _api;
    /// <summary>
    /// Maps a shortcut key to a screen code. ScreenMenuLabel fills it as a side effect, RebuildMenu
    /// clears it first, and ProcessCmdKey accepts a key only if its code is among the values.
    /// </summary>
    private readonly Dictionary<Keys, string> _screenKeys = [];
    /// <summary>
    /// Highest alert id seen by RefreshTrayPopupsAsync; only unread alerts above it are announced
    /// as new.
    /// </summary>
    private long _lastTrayNotificationId;
    private readonly UI.Helpers.AnnouncementBannerHost _announcementBanner;
    /// <summary>
    /// Screen currently embedded in _screenHost, or null when the welcome label is showing.
    /// </summary>
    private Form? _currentScreen;
    private string? _currentScreenCode;
    /// <summary>
    /// Captured in the constructor before anything changes MinimumSize, and put back each time a
    /// screen is opened.
    /// </summary>
    private readonly System.Drawing.Size _mainMinimumRestore;
    /// <summary>
    /// Widest minimum width reported by the current screen; reset to zero for each new screen and
    /// passed to the layout helper.
    /// </summary>
    private int _currentScreenMinWidth;

    /// <summary>
    /// Construction order matters: the fields are configured, controls are added, menus are built,
    /// the theme is applied, and only then do the timers start and the Shown handler load settings
    /// and the home screen.
    /// </summary>
    public MainForm(DorreViaApiClient api)
    {
        _api = api;
        _announcementBanner = new UI.Helpers.AnnouncementBannerHost(_api);
        // The banner's request goes through OpenScreen, so the announcements list still needs read
        // permission.
        _announcementBanner.OpenAnnouncementsRequested += (_, _) => OpenScreen("ANNOUNCEMENTS");
        // Read before any other property is set, so the value kept is the form's starting minimum
        // size.
        _mainMinimumRestore = MinimumSize;
        Text = "GALRANIA ERP Pro";
        // The API client raises this when the server refuses the business; the handler is removed
        // again in FormClosed.
        _api.BusinessAccessDenied += OnBusinessAccessDenied;
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;

        _header.Dock = DockStyle.Top;
        _header.Height = 52;
        _header.Padding = new Padding(16, 0, 16, 0);
        _header.Tag = "TitleBarStrip";

        _lblHeader.AutoSize = false;
        _lblHeader.Dock = DockStyle.Fill;
        _lblHeader.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        // Falls back to the application title when the session carries no business name, and is
        // set again in ApplySession.
        _lblHeader.Text = SessionContext.BusinessName ?? "GALRANIA ERP Pro";
        _lblHeader.Tag = "AppBarTitle";
        _billingTip.SetToolTip(_btnOpenBilling, "Billing");
        // A click while a BillingFormErp titled exactly "Billing" is open does nothing, so an open
        // bill is not discarded; any other title, such as a sales order, is replaced by a fresh
        // billing screen.
        _btnOpenBilling.Click += (_, _) =>
        {
            if (_currentScreen is BillingFormErp b && string.Equals(b.Text, "Billing", StringComparison.Ordinal))
                return;
            OpenScreen("BILLING");
        };
        _header.Controls.Add(_lblHeader);
        _header.Controls.Add(_btnOpenBilling);

        _impersonationBar.Controls.Add(_btnStopImpersonation);
        _impersonationBar.Controls.Add(_lblImpersonation);
        _btnStopImpersonation.Click += async (_, _) => await StopImpersonationAsync().ConfigureAwait(true);

        _screenHost.Dock = DockStyle.Fill;
        _screenHost.AutoScroll = true;
        // Re-runs the embedded layout whenever the host resizes, so the current screen keeps at
        // least its recorded minimum width.
        _screenHost.Resize += (_, _) => LayoutCurrentScreen();
        _welcome.Dock = DockStyle.Fill;
        _welcome.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
        _welcome.Tag = "Welcome";
        _welcome.Text = "Select a module from the menu bar.";
        // Placeholder shown while no screen is open; ShowScreenInMain removes it and ApplySession
        // puts it back.
        _screenHost.Controls.Add(_welcome);

        _status.Dock = DockStyle.Bottom;
        _status.Items.Add(_readyLabel);
        _status.Items.Add(_notifyLabel);
        _status.Items.Add(_notifyRefresh);
        // This spring label and the one after the shortcuts link split the spare width, centring
        // the link between the alert items and the session labels.
        _status.Items.Add(new ToolStripStatusLabel { Spring = true });
        _status.Items.Add(_shortcutsLabel);
        _status.Items.Add(new ToolStripStatusLabel { Spring = true });
        _status.Items.Add(_clockLabel);
        _status.Items.Add(_apiEnvLabel);
        _status.Items.Add(_branchLabel);
        _status.Items.Add(_locationLabel);
        _status.Items.Add(_roleLabel);
        _status.Items.Add(_userLabel);
        _shortcutsLabel.Click += (_, _) => ShowShortcutsPopup();

        // Fills the user, role, branch and location labels from the bootstrap and draws the first
        // clock text.
        InitStatusUserAndClock();

        MainMenuStrip = _menu;
        // Docking is resolved in reverse order of adding, so the status strip docks first at the
        // bottom, then menu, header, impersonation bar and banner stack from the top, and the
        // screen host, added first, takes what is left.
        Controls.Add(_screenHost);
        Controls.Add(_announcementBanner);
        Controls.Add(_impersonationBar);
        Controls.Add(_header);
        Controls.Add(_menu);
        Controls.Add(_status);

        // BuildMenu adds Favourites and the module menus, the Help items then attach through
        // EnsureHelpMenu, Account is appended, Business is inserted at the front for power users,
        // and the products entry goes last.
        BuildMenu();
        RefreshBillingShortcut();
        AppendSubscriptionValidityMenu();
        AppendAppVersionMenu();
        AppendAccountMenu();
        AppendPowerUserBusinessMenu();
        AppendSoftwareProductsMenu();
        RefreshImpersonationBar();
        // Applied after every control and menu item has been added; ApplySession applies it again
        // after a rebuild.
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        ConfigureTray();
        // The interval may be changed later by LoadAlertTraySettingsAsync while the timer is
        // already running.
        _notifyTimer.Tick += async (_, _) => await RefreshNotificationsAsync().ConfigureAwait(true);
        _notifyTimer.Start();
        _clockTimer.Tick += (_, _) => UpdateClockLabel();
        _clockTimer.Start();
        ConfigureNotifyRefreshIcon();
        // Settings load before the first poll so the tray visibility and poll interval are set
        // from the business before any alerts are fetched.
        Shown += async (_, _) =>
        {
            // The default home screen opens in finally, so a failed settings or alert fetch still
            // takes the user to it.
            try
            {
                await LoadAlertTraySettingsAsync().ConfigureAwait(true);
                await RefreshNotificationsAsync().ConfigureAwait(true);
                await _announcementBanner.RefreshAsync(true).ConfigureAwait(true);
            }
            finally
            {
                OpenDefaultHomeScreenIfConfigured();
            }
        };
        // Unsubscribes from the API client, which outlives this form, so the handler cannot fire
        // on a closed window.
        FormClosed += (_, _) =>
        {
            _api.BusinessAccessDenied -= OnBusinessAccessDenied;
            _notifyTimer.Stop();
            _notifyTimer.Dispose();
            _clockTimer.Stop();
            _clockTimer.Dispose();
            // Hides the tray icon before disposing it, so no stale icon is left in the
            // notification area.
            _tray.Visible = false;
            _tray.Dispose();
            _trayMenu.Dispose();
        };
    }

    /// <summary>
    /// May be raised from a non-UI thread, so the UI work is marshalled with BeginInvoke and the
    /// disposed check repeats inside, since the form may close in between.
    /// </summary>
    private void OnBusinessAccessDenied(string message)
    {
        // Checked before marshalling so nothing is queued for a form that is already disposed.
        if (IsDisposed)
            return;
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() =>
            {
                if (IsDisposed)
                    return;
                // A blank server message is replaced by a generic inactive-business text;
                // otherwise the server wording is shown unchanged.
                MessageBox.Show(
                    this,
                    string.IsNullOrWhiteSpace(message)
                        ? "This business is inactive or the subscription has ended. Please contact your administrator."
                        : message,
                    "Access blocked",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                // Clears the session and token before closing, so the next start asks for a fresh
                // sign-in.
                SessionContext.ForceRelogin();
                _api.SetBearerToken(null);
                Close();
            }));
            return;
        }

        MessageBox.Show(
            this,
            string.IsNullOrWhiteSpace(message)
                ? "This business is inactive or the subscription has ended. Please contact your administrator."
                : message,
            "Access blocked",
            MessageBoxButtons.OK,
            MessageBoxIcon.Warning);
        // The same sequence as the marshalled branch, run directly when the event arrives on the
        // UI thread.
        SessionContext.ForceRelogin();
        _api.SetBearerToken(null);
        Close();
    }

    /// <summary>
    /// Called at startup, after the profile dialog closes with OK, and from ApplySession. The user
    /// and role labels change only when the bootstrap has a User element; when it has none they
    /// keep their earlier text.
    /// </summary>
    private void InitStatusUserAndClock()
    {
        var user = SessionContext.Bootstrap?.User;
        // Username is tried first in PascalCase, then in camelCase; the first non-blank value
        // wins.
        if (user is { } u)
        {
            string primary = "";
            if (u.TryGetProperty("Username", out var un) && un.ValueKind == JsonValueKind.String)
                primary = (un.GetString() ?? "").Trim();
            if (primary.Length == 0 && u.TryGetProperty("username", out var un2) && un2.ValueKind == JsonValueKind.String)
                primary = (un2.GetString() ?? "").Trim();
            _userLabel.Text = primary.Length == 0 ? "User: —" : "User: " + primary;

            string display = "";
            if (u.TryGetProperty("DisplayName", out var d) && d.ValueKind == JsonValueKind.String)
                display = (d.GetString() ?? "").Trim();
            // The display name appears only as a tooltip, and only when it differs from the
            // username ignoring case.
            if (display.Length > 0 && !string.Equals(display, primary, StringComparison.OrdinalIgnoreCase))
                _userLabel.ToolTipText = "Display name: " + display;
            else
                _userLabel.ToolTipText = "";

            // Role text precedence is power user, then RoleName, then super user, then a bare
            // RoleId. The first non-empty value wins.
            string role = "";
            // Power user is recognised from true, any non-zero number, or the string "1".
            if (u.TryGetProperty("IsPowerUser", out var ipu) &&
                (ipu.ValueKind == JsonValueKind.True ||
                 (ipu.ValueKind == JsonValueKind.Number && ipu.GetInt32() != 0) ||
                 (ipu.ValueKind == JsonValueKind.String && ipu.GetString() == "1")))
                role = "Power user";
            // RoleName is read even when the role is already set, but it is used only if nothing
            // earlier matched; a power user whose RoleName is "Cashier" still shows "Role: Power
            // user".
            if (u.TryGetProperty("RoleName", out var rn) && rn.ValueKind == JsonValueKind.String)
            {
                var name = (rn.GetString() ?? "").Trim();
                if (role.Length == 0)
                    role = name;
            }
            if (role.Length == 0 && u.TryGetProperty("IsSuperUser", out var su) &&
                (su.ValueKind == JsonValueKind.True ||
                 (su.ValueKind == JsonValueKind.Number && su.GetInt32() != 0)))
                role = "Super user";
            // Last resort: a numeric RoleId of 5 gives "Role: RoleId 5".
            if (role.Length == 0 && u.TryGetProperty("RoleId", out var rid) && rid.ValueKind == JsonValueKind.Number)
                role = "RoleId " + rid.GetInt32().ToString(System.Globalization.CultureInfo.InvariantCulture);
            _roleLabel.Text = role.Length == 0 ? "Role: —" : "Role: " + role;
        }

        var bid = "";
        var loc = "";
        // A missing branch or a branch that is not an object leaves both values empty, which shows
        // "Branch: —" and "Location: —".
        var branch = SessionContext.Bootstrap?.Branch;
        if (branch is { } bo && bo.ValueKind == JsonValueKind.Object)
        {
            bid = ReadStatusText(bo, "BranchName");
            loc = ReadStatusText(bo, "LocationName");
        }
        _branchLabel.Text = bid.Length == 0 ? "Branch: —" : "Branch: " + bid;
        _locationLabel.Text = loc.Length == 0 ? "Location: —" : "Location: " + loc;
        // Draws the clock at once so the label is not blank until the first tick.
        UpdateClockLabel();
    }

    /// <summary>
    /// Tries an exact property match first; the case-insensitive scan is the slower fallback. It
    /// returns "" when the property is missing or not a string.
    /// </summary>
    private static string ReadStatusText(JsonElement obj, string name)
    {
        // A property with the exact name but a non-string value falls through to the scan; with
        // {"BranchName": 3, "branchname": "North"} the result is "North".
        if (obj.TryGetProperty(name, out var exact) && exact.ValueKind == JsonValueKind.String)
            return (exact.GetString() ?? "").Trim();
        // The scan returns the first case-insensitive match holding a string and skips matches of
        // other kinds.
        foreach (var p in obj.EnumerateObject())
        {
            if (!string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                continue;
            if (p.Value.ValueKind == JsonValueKind.String)
                return (p.Value.GetString() ?? "").Trim();
        }
        return "";
    }

    /// <summary>
    /// Draws the refresh glyph and configures the label. A failure while drawing leaves the label
    /// without an image, but the text, link style and click handler are still set.
    /// </summary>
    private void ConfigureNotifyRefreshIcon()
    {
        try
        {
            // Crisp refresh glyph drawn at 16px for toolbar label.
            var bmp = new Bitmap(16, 16);
            // Only the Graphics is disposed; the bitmap stays alive as the label's image.
            using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                g.Clear(System.Drawing.Color.Transparent);
                using var arrowPen = new Pen(System.Drawing.Color.FromArgb(30, 64, 175), 1.8f)
                {
                    StartCap = System.Drawing.Drawing2D.LineCap.Round,
                    EndCap = System.Drawing.Drawing2D.LineCap.Round
                };
                // The arc starts at 40 degrees and sweeps 280 degrees, leaving an 80 degree gap on
                // the right; the small triangle drawn next, near the arc's upper end, forms the
                // arrow head.
                g.DrawArc(arrowPen, 2, 2, 12, 12, 40, 280);
                using var arrowHead = new SolidBrush(System.Drawing.Color.FromArgb(30, 64, 175));
                g.FillPolygon(arrowHead, new[]
                {
                    new System.Drawing.PointF(12.6f, 4.2f),
                    new System.Drawing.PointF(14.2f, 7.0f),
                    new System.Drawing.PointF(11.3f, 6.6f)
                });
                _notifyRefresh.Image = bmp;
            }
        }
        catch
        {
            // ignore icon creation failures
        }
        // Text is cleared so only the glyph shows; the margin keeps it close to the alert count on
        // its left.
        _notifyRefresh.Text = "";
        _notifyRefresh.Margin = new Padding(2, 0, 8, 0);
        _notifyRefresh.IsLink = true;
        _notifyRefresh.ToolTipText = "Click to refresh unread alert count";
        _notifyRefresh.Click += async (_, _) => await RefreshNotificationsAsync().ConfigureAwait(true);
    }

    private void UpdateClockLabel()
    {
        // Uses a 12-hour clock without an AM/PM marker, so morning and evening times look alike.
        _clockLabel.Text = DateTime.Now.ToString(
            "dd-MMM-yyyy hh:mm:ss",
            CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Called once from the Shown handler. Any failed response, missing settings object or
    /// exception leaves the tray visibility and poll interval as they were.
    /// </summary>
    private async Task LoadAlertTraySettingsAsync()
    {
        try
        {
            // The API client is shared, so the current session token is set before every call in
            // case ApplySession replaced it.
            _api.SetBearerToken(SessionContext.BearerToken);
            var response = await _api.GetAsync("/settings");
            if (!response.Success || response.Data is not { } data || !data.TryGetProperty("settings", out var settings) ||
                settings.ValueKind != JsonValueKind.Object)
                return;

            // When the setting is absent the tray stays visible, since the fallback is true.
            var enabled = ReadBoolSetting(settings, "AlertTrayEnabled", true);
            // Reads the tray flag through ReadBoolSetting, so false, 0, "false", "0" or any
            // unrecognised string hide the tray icon.
            _tray.Visible = enabled;
            // TryReadInt accepts an integer number or an integer string; anything else takes the
            // else branch.
            if (settings.TryGetProperty("AlertPopupIntervalSeconds", out var iv) && TryReadInt(iv, out var sec))
            {
                // Clamps the alert poll interval to at least one minute, e.g. 15 from settings
                // becomes 60 and gives 60000 ms; a larger value such as 300 gives 300000 ms.
                sec = Math.Max(60, sec);
                _notifyTimer.Interval = sec * 1000;
            }
            else
            {
                // A missing or unreadable interval resets to one minute, so a value from an
                // earlier business does not carry over.
                _notifyTimer.Interval = 60000;
            }
        }
        catch
        {
            // ignore settings load errors
        }
    }

    /// <summary>
    /// Builds the tray menu and icon. The tray menu's Exit closes the main form, and
    /// double-clicking the icon opens the alerts screen like the first menu entry.
    /// </summary>
    private void ConfigureTray()
    {
        _trayMenu.Items.Add(new ToolStripMenuItem("Open alerts", null, (_, _) => OpenScreen("NOTIFICATIONS")));
        _trayMenu.Items.Add(new ToolStripMenuItem("Refresh now", null, async (_, _) => await RefreshNotificationsAsync().ConfigureAwait(true)));
        _trayMenu.Items.Add(new ToolStripSeparator());
        _trayMenu.Items.Add(new ToolStripMenuItem("Exit", null, (_, _) => Close()));

        // Uses the themed app icon if the helper returns one, then the executable's associated
        // icon, then the stock application icon.
        _tray.Icon = Helpers.UITheme.CreateAppIcon()
                     ?? System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath)
                     ?? System.Drawing.SystemIcons.Application;
        _tray.Text = "GALRANIA ERP Pro";
        _tray.Visible = true;
        _tray.ContextMenuStrip = _trayMenu;
        _tray.DoubleClick += (_, _) => OpenScreen("NOTIFICATIONS");
    }

    /// <summary>
    /// Runs from the timer, the refresh icon, the tray menu and the Shown handler. It posts a
    /// refresh, reads the list for the unread count, then updates the tray summary and the banner.
    /// </summary>
    private async Task RefreshNotificationsAsync()
    {
        // Keeps the periodic poll from showing the shared busy indicator on every tick.
        using var _ = DorreViaApiClient.SuppressUiBusy();
        try
        {
            _api.SetBearerToken(SessionContext.BearerToken);
            // Asks the server to regenerate alerts before reading them, so the count reflects
            // current data.
            await _api.PostJsonAsync("/notifications/refresh", new { });
            // The result of the refresh post is not checked; a failed refresh still reads whatever
            // list the server returns.
            var response = await _api.GetAsync("/notifications");
            if (response.Success && response.Data is { } data && data.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
            {
                // Counts unread alerts by distinct title, ignoring case, so three unread "Low
                // stock" alerts count as one. Blank titles all fold into "Alert".
                var seenTitles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var unread = 0;
                // With unread items titled "Low stock", "low stock", "" and a read "Payment", the
                // loop counts two: "Low stock" and the "Alert" fallback.
                foreach (var it in items.EnumerateArray())
                {
                    if (!IsNotificationUnread(it))
                        continue;
                    var title = it.TryGetProperty("Title", out var t) && t.ValueKind == JsonValueKind.String
                        ? t.GetString() ?? ""
                        : "";
                    title = title.Trim();
                    if (title.Length == 0)
                        title = "Alert";
                    if (seenTitles.Add(title))
                        unread++;
                }
                _notifyLabel.Text = unread > 0 ? "Unread alerts: " + unread : "Unread alerts: 0";
            }
            else
            {
                // A successful reply without an items array leaves the previous count in place;
                // only a failed call resets it.
                if (!response.Success)
                    _notifyLabel.Text = "Alerts: —";
            }

            // Exceptions from the tray step or the banner land in the same catch and replace a
            // count that was just set with the placeholder.
            await RefreshTrayPopupsAsync().ConfigureAwait(true);
            await _announcementBanner.RefreshAsync(false).ConfigureAwait(true);
        }
        catch
        {
            _notifyLabel.Text = "Alerts: —";
        }
    }

    /// <summary>
    /// A missing or unrecognised IsRead is treated as unread, so an item is never hidden by odd
    /// data. Numbers and numeric strings are read only when zero means unread.
    /// </summary>
    private static bool IsNotificationUnread(JsonElement it)
    {
        // An item with no IsRead property counts as unread.
        if (!it.TryGetProperty("IsRead", out var r))
            return true;
        if (r.ValueKind == JsonValueKind.True)
            return false;
        if (r.ValueKind == JsonValueKind.False)
            return true;
        // Numeric IsRead: 0 means unread, any other integer means read.
        if (r.ValueKind == JsonValueKind.Number)
            return r.GetInt32() == 0;
        if (r.ValueKind != JsonValueKind.String)
            return true;

        var s = (r.GetString() ?? "").Trim();
        // A numeric string is trimmed first, so " 2 " reads as 2 and counts as read.
        if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
            return n == 0;
        if (bool.TryParse(s, out var b))
            return !b;
        // Only reached when the string is neither an integer nor "true"/"false", so only "yes"
        // counts as read here.
        return !(s.Equals("true", StringComparison.OrdinalIgnoreCase) ||
                 s.Equals("yes", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Only called from RefreshNotificationsAsync, so it runs inside the suppressed-busy scope and
    /// its exceptions are caught there. It fetches the list again rather than reusing the count
    /// request's data.
    /// </summary>
    private async Task RefreshTrayPopupsAsync()
    {
        // The token is set again because this is a separate request on the shared client.
        _api.SetBearerToken(SessionContext.BearerToken);
        var response = await _api.GetAsync("/notifications");
        if (!response.Success || response.Data is not { } data || !data.TryGetProperty("items", out var items) ||
            items.ValueKind != JsonValueKind.Array)
            return;

        // Starts from the last seen id so the high-water mark never moves backwards, even when the
        // server returns a shorter list.
        var maxNotificationId = _lastTrayNotificationId;
        // Collects (id, title) pairs for the unread alerts newer than the mark. With mark 10 and
        // unread ids 9, 12 and 13, only 12 and 13 are collected, and the mark moves to the highest
        // id seen.
        var incoming = new List<(long id, string title)>();
        foreach (var it in items.EnumerateArray())
        {
            // Items without an integer NotificationId are skipped entirely and do not move the
            // mark.
            if (!it.TryGetProperty("NotificationId", out var idEl) || !idEl.TryGetInt64(out var notificationId))
                continue;
            // Raises the high-water mark for read items as well, so an item that becomes unread
            // again later is not shown as new.
            maxNotificationId = Math.Max(maxNotificationId, notificationId);
            // Only unread items above the previous mark count as new; on the first call the mark
            // is zero, so every unread item is shown once.
            if (notificationId <= _lastTrayNotificationId || !IsNotificationUnread(it))
                continue;

            // A non-string or missing title becomes "Alert"; a title of only spaces is kept here
            // and dropped in the distinct pass below.
            var title = it.TryGetProperty("Title", out var t) && t.ValueKind == JsonValueKind.String
                ? t.GetString() ?? "Alert"
                : "Alert";
            incoming.Add((notificationId, title));
        }

        // The mark is stored before the early return, so a poll with nothing new still moves it
        // forward.
        _lastTrayNotificationId = maxNotificationId;
        // No new unread alerts means no toast, although the mark has already moved.
        if (incoming.Count == 0)
            return;

        // Sorts by id so the shortest titles list keeps the oldest new alerts first.
        incoming.Sort((a, b) => a.id.CompareTo(b.id));

        var distinctTitles = new List<string>();
        var seenTitles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Titles are de-duplicated ignoring case and blank titles are dropped, so the count shown
        // can be lower than the number of new alerts, down to zero.
        foreach (var raw in incoming.Select(x => (x.title ?? "").Trim()))
        {
            if (raw.Length == 0)
                continue;
            if (seenTitles.Add(raw))
                distinctTitles.Add(raw);
        }

        // The summary shows at most three distinct titles; with five it lists three and adds "(+2
        // more)".
        var lines = distinctTitles.Take(3).Select(t => "• " + t).ToArray();
        var body = string.Join(Environment.NewLine, lines);
        if (distinctTitles.Count > 3)
            body += Environment.NewLine + $"(+{distinctTitles.Count - 3} more)";

        _tray.BalloonTipTitle = $"Alerts ({distinctTitles.Count})";
        // Cuts the balloon text to 250 characters. Stray surrogate pairs at the cut are not
        // handled.
        _tray.BalloonTipText = body.Length > 250 ? body[..250] : body;
        _tray.BalloonTipIcon = ToolTipIcon.Warning;
        // The toast gets the distinct count, the title list and a callback that opens the alerts
        // screen.
        UI.Helpers.AlertTrayToast.ShowSummary(this, distinctTitles.Count, distinctTitles, () => OpenScreen("NOTIFICATIONS"));
    }

    private void TrayOnBalloonClicked(object? sender, EventArgs e) => OpenScreen("NOTIFICATIONS");

    /// <summary>
    /// Parses a loosely typed setting. Missing keys and values that are neither bool, int nor
    /// string return the fallback.
    /// </summary>
    private static bool ReadBoolSetting(JsonElement settings, string key, bool fallback)
    {
        if (!settings.TryGetProperty(key, out var el))
            return fallback;
        if (el.ValueKind == JsonValueKind.True)
            return true;
        if (el.ValueKind == JsonValueKind.False)
            return false;
        // Numbers that do not fit in an int, such as 1.5, return the fallback.
        if (el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var i))
            return i != 0;
        // A string never returns the fallback: "True" gives true, "0" gives false, "yes" gives
        // true, and any other text, such as "on", gives false.
        if (el.ValueKind == JsonValueKind.String)
        {
            var s = (el.GetString() ?? "").Trim();
            if (bool.TryParse(s, out var b))
                return b;
            if (int.TryParse(s, out var n))
                return n != 0;
            return s.Equals("yes", StringComparison.OrdinalIgnoreCase);
        }
        return fallback;
    }

    /// <summary>
    /// Reads a whole number from a JSON number that fits in an int or from an integer string; on
    /// failure value is 0 and the result is false.
    /// </summary>
    private static bool TryReadInt(JsonElement el, out int value)
    {
        if (el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out value))
            return true;
        // The string is parsed with int.TryParse without an explicit culture, so the current
        // culture applies.
        if (el.ValueKind == JsonValueKind.String && int.TryParse(el.GetString(), out value))
            return true;
        value = 0;
        return false;
    }
    /// <summary>
    /// Fixes the menu order of known modules; unknown modules get 40 and sort after them
    /// alphabetically by the caller.
    /// </summary>
    private static int ModuleOrder(string module)
    {
        // "Reports" sorts at 4 and "File" at -10, ahead of everything; a module named
        // "Construction" gets 40 and is placed after all known modules.
        return module.ToUpperInvariant() switch
        {
            "FILE" => -10,
            "SYSTEM" => 0,
            "MASTERS" => 1,
            "INVENTORY" => 2,
            "SALES" => 3,
            "REPORTS" => 4,
            "FINANCE" => 5,
            "PREFERENCES" => 6,
            "ADMIN" => 7,
            "HELP" => 8,
            _ => 40
        };
    }
    /// <summary>
    /// Builds the Favourites menu and one menu per module from the bootstrap screen list. When the
    /// list is missing or not an array, nothing is added here, not even Favourites.
    /// </summary>
    private void BuildMenu()
    {

        // Reads a permission flag that may come as bool, number or string. Anything unrecognised
        // means no access.
        bool ReadBoolLoose(JsonElement fb)
        {
            // Each flag accepts a JSON bool, an int, or a string that parses as bool or int or
            // equals "yes".
            if (fb.ValueKind == JsonValueKind.True) return true;
            if (fb.ValueKind == JsonValueKind.False) return false;
            if (fb.ValueKind == JsonValueKind.Number && fb.TryGetInt32(out var gi)) return gi != 0;
            if (fb.ValueKind == JsonValueKind.String)
            {
                var gs = (fb.GetString() ?? "").Trim();
                if (bool.TryParse(gs, out var gb)) return gb;
                if (int.TryParse(gs, out var gn)) return gn != 0;
                return gs.Equals("yes", StringComparison.OrdinalIgnoreCase);
            }
            return false;
        }
        // Counts module menus only; the Favourites menu is not included.
        var added = 0;
        var screens = SessionContext.Bootstrap?.Screens;
        if (screens is { } s && s.ValueKind == JsonValueKind.Array)
        {
            // Groups are keyed ignoring case, so "Sales" and "sales" merge into one menu whose
            // text is the spelling seen first.
            var groups = new Dictionary<string, List<(string Code, string Name, int Sort)>>(StringComparer.OrdinalIgnoreCase);
            // Code-to-name map of every screen that passed the filters; it feeds shortcut
            // preparation and the Favourites lookup.
            var screenNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Adds a power-user admin screen only if the server list lacks it, so a server entry
            // keeps its own name and sort order. The "Admin" group must exist before this is
            // called.
            void EnsureAdmin(string code, string name, int sort)
            {
                // The Admin group is matched ignoring case, so an admin code the server already
                // sent in a module named "admin" is found and not added again.
                if (groups["Admin"].Any(x => string.Equals(x.Code, code, StringComparison.OrdinalIgnoreCase)))
                    return;
                groups["Admin"].Add((code, name, sort));
                screenNames[code] = name;
            }

            foreach (var item in s.EnumerateArray())
            {
                // An entry without DisplayName is skipped entirely, even when its code is valid.
                if (!TryGetPropertyIgnoreCase(item, "DisplayName", out var nameEl)) continue;
                var code = TryGetPropertyIgnoreCase(item, "ScreenCode", out var codeEl) ? codeEl.GetString() ?? "" : "";
                if (string.IsNullOrWhiteSpace(code)) continue;
                // Push and login screens are never shown in the menu.
                if (code.StartsWith("PUSH_", StringComparison.OrdinalIgnoreCase)) continue;
                if (string.Equals(code, "LOGIN", StringComparison.OrdinalIgnoreCase)) continue;
                // Admin screens are hidden from everyone but power users, whatever the server
                // grants.
                if (IsPowerUserAdminScreen(code) && !CurrentUserIsPowerUser()) continue;
                if (string.Equals(code, "BUSINESS_REGISTRATION_APPROVAL", StringComparison.OrdinalIgnoreCase) &&
                    !CurrentUserIsPowerUser())
                    continue;
                if (string.Equals(code, "REGISTRATION_APPROVAL", StringComparison.OrdinalIgnoreCase) &&
                    !CurrentUserIsPowerUser())
                    continue;
                if (IsReferralCouponBusinessScreen(code) && !ReferralCouponsEnabledInSession())
                    continue;
                if (string.Equals(code, "ECOMM_PRODUCT_IMAGES", StringComparison.OrdinalIgnoreCase) &&
                    !UiProductImageSettings.MultiProductImagesFeatureEnabled())
                    continue;
                // CanRead decides whether an ordinary user sees the entry.
                var hasMenu = TryGetPropertyIgnoreCase(item, "CanRead", out var rEl) && ReadBoolLoose(rEl);
                // Power and super users see every screen listed, even without CanRead. OpenScreen
                // still checks the permission when the screen is opened.
                if (!hasMenu && !CurrentUserIsPowerUser() && !CurrentUserIsSuperUser()) continue;
                // A null ModuleName gives "General"; the name is trimmed so variants with spaces
                // group together.
                var module = TryGetPropertyIgnoreCase(item, "ModuleName", out var moduleEl) ? (moduleEl.GetString() ?? "General").Trim() : "General";
                // SortOrder accepts a number or a numeric string; anything else leaves 0, which
                // sorts before the server's positive values.
                var sortOrder = 0;
                if (TryGetPropertyIgnoreCase(item, "SortOrder", out var sortEl))
                {
                    if (sortEl.ValueKind == JsonValueKind.Number && sortEl.TryGetInt32(out var sort)) sortOrder = sort;
                    else if (sortEl.ValueKind == JsonValueKind.String && int.TryParse(sortEl.GetString(), out var sort2)) sortOrder = sort2;
                }
                // A null display name falls back to the screen code.
                var name = nameEl.GetString() ?? code;
                if (!groups.ContainsKey(module)) groups[module] = [];
                // A code listed twice is added twice in its module. screenNames keeps the last
                // name seen.
                groups[module].Add((code, name, sortOrder));
                screenNames[code] = name;
            }

            if (CurrentUserIsPowerUser())
            {
                // Power users always get an Admin group, even if the server listed no admin
                // screens.
                if (!groups.ContainsKey("Admin")) groups["Admin"] = [];
                EnsureAdmin("STICKER_TEMPLATE", "Sticker / Label Templates", 736);
                EnsureAdmin("STICKER_TEMPLATE_ACCESS", "Sticker template access", 737);
                EnsureAdmin("APP_UPDATE_NOTICE", "App update message", 738);
                // Shares 738 with the previous entry, so the two are ordered by name: "App update
                // message" comes before "Billing Card Layouts".
                EnsureAdmin("BILLING_CARD_LAYOUT", "Billing Card Layouts", 738);
                EnsureAdmin("BILLING_CARD_LAYOUT_ASSIGN", "Assign Card Layouts", 739);
                EnsureAdmin("BILLING_COLUMNS", "Billing columns", 740);
                EnsureAdmin("PRODUCT_DYNAMIC_FIELDS", "Product Dynamic Fields", 741);
                EnsureAdmin("REFERRAL_COUPON_ADMIN", "Referral coupon settings", 745);
                EnsureAdmin("ANNOUNCEMENTS_ADMIN", "System announcements", 748);
                EnsureAdmin("DASHBOARD_SETTINGS", "Dashboard settings", 750);
                EnsureAdmin("QR_LABEL_SIZE_ACCESS", "QR label sizes", 751);
                EnsureAdmin("RM_STOCK_RECONCILE", "RM stock reconcile", 752);
                EnsureAdmin("ECOMM_SEO_ACCESS", "Ecommerce SEO access", 753);
                EnsureAdmin("BULK_PRODUCT_UPLOAD", "Bulk product Excel upload", 754);
            }
            // Shortcut keys are prepared before any label is built, because ScreenMenuLabel looks
            // them up. The two fixed screens outside the bootstrap list are included.
            ScreenMenuShortcuts.Prepare(screenNames.Keys.Append("APP_VERSION").Append("SOFTWARE_PRODUCTS"));
            // The saved favourite codes drive both the Favourites menu and the star shown on
            // module items.
            var favourites = FavouriteScreensHelper.ReadCodes();
            // Favourites are added first, so they are always the leftmost module menu.
            _menu.Items.Add(BuildFavouritesMenu(favourites, screenNames));

            // With modules File, Admin, Masters and Construction the order is File (-10), Masters
            // (1), Admin (7), then Construction (40).
            foreach (var moduleName in groups.Keys.OrderBy(ModuleOrder).ThenBy(a => a, StringComparer.OrdinalIgnoreCase))
            {
                var topMenu = new ToolStripMenuItem(moduleName);
                // Within a module, items sort by SortOrder and then by name ignoring case.
                var items = groups[moduleName]
                    .OrderBy(x => x.Sort)
                    .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                if (string.Equals(moduleName, "Reports", StringComparison.OrdinalIgnoreCase))
                {
                    // The Reports module is split into one submenu per category returned by
                    // ReportMenuCategories.Group.
                    foreach (var (catName, catItems) in ReportMenuCategories.Group(items))
                    {
                        var catMenu = new ToolStripMenuItem(catName);
                        foreach (var (code, name, _) in catItems)
                        {
                            // Copies the loop value into a local that each click handler captures.
                            var code100 = code;
                            var isFavourite100 = FavouriteScreensHelper.IsFavourite(favourites, code100);
                            var menuItem100 = new ToolStripMenuItem(
                                ScreenMenuLabel(name, code100, isFavourite100),
                                null,
                                (_, _) => OpenScreen(code100)) { Tag = code100, ToolTipText = "Right-click to add/remove favourites" };
                            // A right-click toggles the favourite. The save rebuilds the whole
                            // menu, including this item.
                            menuItem100.MouseUp += async (_, e) =>
                            {
                                if (e.Button != MouseButtons.Right) return;
                                await ToggleFavouriteScreenAsync(code100).ConfigureAwait(true);
                            };
                            catMenu.DropDownItems.Add(menuItem100);
                        }

                        topMenu.DropDownItems.Add(catMenu);
                    }
                }
                else
                {
                    foreach (var (code, name, _) in items)
                    {
                        // Same item construction as in the Reports branch, added directly under
                        // the module menu.
                        var code100 = code;
                        var isFavourite100 = FavouriteScreensHelper.IsFavourite(favourites, code100);
                        var menuItem100 = new ToolStripMenuItem(
                            ScreenMenuLabel(name, code100, isFavourite100),
                            null,
                            (_, _) => OpenScreen(code100)) { Tag = code100, ToolTipText = "Right-click to add/remove favourites" };
                        menuItem100.MouseUp += async (_, e) =>
                        {
                            if (e.Button != MouseButtons.Right) return;
                            await ToggleFavouriteScreenAsync(code100).ConfigureAwait(true);
                        };
                        topMenu.DropDownItems.Add(menuItem100);
                    }
                }

                // Each module menu is added after Favourites, in the sorted order above.
                _menu.Items.Add(topMenu);
                added++;
            }
        }

        // The trailing separator is added only when at least one module menu was built.
        if (added > 0)
        {
            _menu.Items.Add(new ToolStripSeparator());
        }
    }

    /// <summary>
    /// Called on every menu build, so the header button follows the current session's Billing read
    /// right.
    /// </summary>
    private void RefreshBillingShortcut()
    {
        _btnOpenBilling.Visible = ScreenPermissionHelper.GetPermission("BILLING").CanRead;
    }

    /// <summary>
    /// Favourites are listed in saved order, and only those whose code is in screenNames, so a code
    /// the new session filtered out disappears from the menu but stays saved.
    /// </summary>
    private ToolStripMenuItem BuildFavouritesMenu(
        IReadOnlyList<string> favouriteCodes,
        IReadOnlyDictionary<string, string> screenNames)
    {
        var favouritesMenu = new ToolStripMenuItem("Favourites");
        var hasAny = false;

        // Items here call ScreenMenuLabel with the star, which registers the same shortcut again;
        // they carry no Tag and no right-click handler.
        foreach (var code in favouriteCodes)
        {
            // Favourites whose screen is no longer available to this user are skipped silently.
            if (!screenNames.TryGetValue(code, out var name) || string.IsNullOrWhiteSpace(name))
                continue;

            var c = code;
            favouritesMenu.DropDownItems.Add(new ToolStripMenuItem(
                ScreenMenuLabel(name, c, favourite: true),
                null,
                (_, _) => OpenScreen(c)));
            hasAny = true;
        }

        // An empty list shows two disabled hint rows instead of the clear command.
        if (!hasAny)
        {
            favouritesMenu.DropDownItems.Add(new ToolStripMenuItem("(No favourites yet)") { Enabled = false });
            favouritesMenu.DropDownItems.Add(new ToolStripSeparator());
            favouritesMenu.DropDownItems.Add(new ToolStripMenuItem("Tip: right-click any screen in the menu to pin it") { Enabled = false });
        }
        else
        {
            favouritesMenu.DropDownItems.Add(new ToolStripSeparator());
            favouritesMenu.DropDownItems.Add(new ToolStripMenuItem(
                "Clear all favourites",
                null,
                async (_, _) => await ClearFavouriteScreensAsync().ConfigureAwait(true)));
        }

        return favouritesMenu;
    }

    /// <summary>
    /// Toggles against the codes read fresh from the session, not the list captured when the menu
    /// was built, so several toggles in a row build on each other.
    /// </summary>
    private async Task ToggleFavouriteScreenAsync(string screenCode)
    {
        // Toggle returns the new list, which is saved whole with PersistFavouriteScreensAsync.
        var next = FavouriteScreensHelper.Toggle(FavouriteScreensHelper.ReadCodes(), screenCode);
        await PersistFavouriteScreensAsync(next).ConfigureAwait(true);
    }

    /// <summary>
    /// Clearing asks for confirmation first; any answer but Yes leaves the favourites unchanged.
    /// </summary>
    private async Task ClearFavouriteScreensAsync()
    {
        if (MessageBox.Show(
                this,
                "Remove all favourite screens?",
                "Favourites",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        await PersistFavouriteScreensAsync(Array.Empty<string>()).ConfigureAwait(true);
    }

    /// <summary>
    /// Saves the whole favourite list as one serialized setting, then updates the session and
    /// rebuilds the menu. A thrown exception shows its message and changes nothing locally.
    /// </summary>
    private async Task PersistFavouriteScreensAsync(IReadOnlyList<string> codes)
    {
        try
        {
            _api.SetBearerToken(SessionContext.BearerToken);
            var payload = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["UiFavouriteScreens"] = FavouriteScreensHelper.Serialize(codes)
            };
            // The server is saved first; the session and menu change only after it succeeds, so a
            // failed save leaves them as they were.
            var response = await _api.PutJsonAsync("/settings", new { settings = payload }).ConfigureAwait(true);
            if (!response.Success)
            {
                MessageBox.Show(this, response.Message ?? "Could not save favourites.", "Favourites",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            FavouriteScreensHelper.ApplyToSession(codes);
            // The rebuild discards every menu item, including the one whose click or right-click
            // started this call.
            RebuildMenu();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Favourites", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Shortcut bindings are cleared with the menu, because labels re-register keys while the menu
    /// is rebuilt. This must run in the same order as the constructor, so Help and Business end up
    /// where expected.
    /// </summary>
    private void RebuildMenu()
    {
        // Shortcut keys are cleared first because ScreenMenuLabel registers them again while the
        // new menu is built.
        _screenKeys.Clear();
        _menu.Items.Clear();
        BuildMenu();
        RefreshBillingShortcut();
        AppendSubscriptionValidityMenu();
        AppendAppVersionMenu();
        AppendAccountMenu();
        AppendPowerUserBusinessMenu();
        AppendSoftwareProductsMenu();
    }

    /// <summary>
    /// Builds the Account menu, appended after Help when it is first built. Profile, password and
    /// branch dialogs are modal; only a profile saved with OK refreshes the status labels.
    /// </summary>
    private void AppendAccountMenu()
    {
        var account = new ToolStripMenuItem("Account");
        account.DropDownItems.Add(new ToolStripMenuItem("My profile…", null, (_, _) =>
        {
            using var dlg = new UserProfileForm(_api);
            if (dlg.ShowDialog(this) == DialogResult.OK)
                InitStatusUserAndClock();
        }));
        account.DropDownItems.Add(new ToolStripMenuItem("Change password…", null, (_, _) =>
        {
            using var dlg = new ChangePasswordForm(_api);
            dlg.ShowDialog(this);
        }));

        var branches = SessionContext.Bootstrap?.Branches;
        // Switching branch is offered only when the bootstrap lists more than one branch.
        var hasMultipleBranches = branches is { ValueKind: JsonValueKind.Array }
                                  && branches.Value.GetArrayLength() > 1;
        // With one branch or none, Switch branch is left out.
        if (hasMultipleBranches)
        {
            account.DropDownItems.Add(new ToolStripMenuItem("Switch branch…", null, (_, _) =>
            {
                using var dlg = new BranchManageForm(_api, this);
                dlg.ShowDialog(this);
            }));
        }

        account.DropDownItems.Add(new ToolStripSeparator());

        // Return to power user is offered only while impersonating, followed by its own separator.
        if (SessionContext.IsImpersonating)
        {
            account.DropDownItems.Add(new ToolStripMenuItem(
                "Return to power user",
                null,
                async (_, _) => await StopImpersonationAsync().ConfigureAwait(true)));
            account.DropDownItems.Add(new ToolStripSeparator());
        }

        account.DropDownItems.Add(new ToolStripMenuItem("Log out", null, (_, _) => Logout()));

        _menu.Items.Add(account);
    }

    /// <summary>
    /// Logs out after a Yes/No prompt whose default button is No, so pressing Enter cancels.
    /// </summary>
    private void Logout()
    {
        if (MessageBox.Show(
                this,
                "Log out of GALRANIA ERP Pro? You will need to sign in again.",
                "Log out",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            return;
        }

        // Timers stop and the tray hides before the session is cleared, so no poll or tray action
        // runs between clearing the token and closing.
        _notifyTimer.Stop();
        _clockTimer.Stop();
        _tray.Visible = false;

        SessionContext.ForceRelogin();
        _api.SetBearerToken(null);
        // Close raises FormClosed, which unsubscribes from the client and disposes the timers and
        // tray.
        Close();
    }

    /// <summary>
    /// Builds the Business menu for power users, a check that also accepts the super-user flag.
    /// Every entry opens a modal dialog except Switch business, which can replace the session.
    /// </summary>
    private void AppendPowerUserBusinessMenu()
    {
        if (!CurrentUserIsPowerUser())
            return;

        var businesses = new ToolStripMenuItem("Business");
        // A disabled row showing the business name as it was when the menu was built; ApplySession
        // rebuilds the menu, so it follows a switch.
        businesses.DropDownItems.Add(new ToolStripMenuItem(
            "Current: " + (SessionContext.BusinessName ?? "—")) { Enabled = false });
        businesses.DropDownItems.Add(new ToolStripSeparator());
        businesses.DropDownItems.Add(new ToolStripMenuItem("Switch business…", null, async (_, _) =>
            await SwitchBusinessAsync().ConfigureAwait(true)));
        businesses.DropDownItems.Add(new ToolStripMenuItem("Branches…", null, (_, _) =>
        {
            using var dlg = new BranchManageForm(_api, this);
            dlg.ShowDialog(this);
        }));
        businesses.DropDownItems.Add(new ToolStripMenuItem("Assign users to branches…", null, (_, _) =>
        {
            using var dlg = new UserBranchAccessForm(_api);
            dlg.ShowDialog(this);
        }));
        businesses.DropDownItems.Add(new ToolStripMenuItem("Manage businesses…", null, (_, _) =>
        {
            using var dlg = new BusinessManageForm(_api);
            dlg.ShowDialog(this);
        }));
        businesses.DropDownItems.Add(new ToolStripMenuItem("Bill charge rates…", null, (_, _) =>
        {
            using var dlg = new BillChargeRatesForm(_api);
            dlg.ShowDialog(this);
        }));
        businesses.DropDownItems.Add(new ToolStripMenuItem("Generate bill charge invoice…", null, (_, _) =>
        {
            using var dlg = new BillChargeInvoiceForm(_api);
            dlg.ShowDialog(this);
        }));
        businesses.DropDownItems.Add(new ToolStripMenuItem("Mark bill charge paid…", null, (_, _) =>
        {
            using var dlg = new BillChargePaymentForm(_api);
            dlg.ShowDialog(this);
        }));
        businesses.DropDownItems.Add(new ToolStripMenuItem("Bill charge report…", null, (_, _) =>
        {
            using var dlg = new BillChargeReportForm(_api);
            dlg.ShowDialog(this);
        }));
        businesses.DropDownItems.Add(new ToolStripMenuItem("Copy business configuration / themes…", null, (_, _) =>
        {
            using var dlg = new BusinessConfigurationCopyDialog(_api);
            dlg.ShowDialog(this);
        }));
        businesses.DropDownItems.Add(new ToolStripMenuItem("Copy products between businesses…", null, (_, _) =>
        {
            using var dlg = new ProductCopyDialog(_api);
            dlg.ShowDialog(this);
        }));

        // Inserted at index 0, so Business sits before Favourites for power users.
        _menu.Items.Insert(0, businesses);
    }

    /// <summary>
    /// Lets a power user pick another business and installs the returned session. Cancelling,
    /// closing the dialog, or a result without a selection leaves the current session untouched.
    /// </summary>
    private async Task SwitchBusinessAsync()
    {
        // Does nothing without a current token, because the selection dialog needs it to issue a
        // new one.
        if (!CurrentUserIsPowerUser() || string.IsNullOrWhiteSpace(SessionContext.BearerToken))
            return;

        var auth = new AuthService(_api);
        // A failed lookup shows the returned message and stops before any dialog opens.
        var (ok, message, businesses) = await auth.GetPowerUserBusinessesAsync();
        if (!ok)
        {
            MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        using var dlg = new BusinessSelectionDialog(auth, SessionContext.BearerToken!, businesses, "Switch Business");
        if (dlg.ShowDialog(this) != DialogResult.OK || dlg.SelectedResult == null)
            return;

        // ApplySession closes the open screen and rebuilds everything for the chosen business.
        ApplySession(dlg.SelectedResult.Token, dlg.SelectedResult.Bootstrap);
    }

    /// <summary>
    /// Resets all screen state before installing the new session, so no screen built for the old
    /// business or user stays open. The report branch filter is cleared for the same reason.
    /// </summary>
    public void ApplySession(string token, PelleVo.Models.Auth.BootstrapPayload bootstrap)
    {
        // Close the current screen so every business switch starts cleanly.
        if (_currentScreen is not null)
        {
            // The old screen is removed from the host before it is disposed, so the host never
            // holds a disposed control.
            _screenHost.Controls.Remove(_currentScreen);
            _currentScreen.Dispose();
            _currentScreen = null;
        }
        // Clears the scroll size left by the closed screen, so the welcome label is not shown in a
        // scrolled panel.
        _screenHost.AutoScrollMinSize = System.Drawing.Size.Empty;
        // The welcome label may already be present when no screen was open; it is added only if
        // missing.
        if (!_screenHost.Controls.Contains(_welcome))
            _screenHost.Controls.Add(_welcome);
        _welcome.BringToFront();

        // The session fields are replaced before any label or menu is rebuilt, because those read
        // SessionContext.
        SessionContext.BearerToken = token;
        SessionContext.Bootstrap = bootstrap;
        // Clears the report branch filter so reports in the new session start with no branch
        // selection.
        ReportBranchScope.BranchIds = null;
        _api.SetBearerToken(token);
        // The theme is replaced only when the bootstrap carries one that deserializes; otherwise
        // the previous theme stays.
        if (SessionContext.Bootstrap?.Theme is { ValueKind: JsonValueKind.Object } themeEl)
        {
            // Theme property names are matched ignoring case.
            var appTheme = JsonSerializer.Deserialize<PelleVo.Models.Theme.AppTheme>(themeEl.GetRawText(), new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
            if (appTheme is not null)
                SessionContext.CurrentTheme = appTheme;
        }

        // Header, status labels, menu, impersonation bar, theme and window title are all refreshed
        // from the new session.
        _lblHeader.Text = SessionContext.BusinessName ?? "GALRANIA ERP Pro";
        InitStatusUserAndClock();
        // The menu is rebuilt after the session fields change, because permissions and favourites
        // come from the new bootstrap.
        RebuildMenu();
        RefreshImpersonationBar();
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        // The title names the impersonation target while impersonating; otherwise it is the plain
        // application title.
        Text = SessionContext.IsImpersonating
            ? "GALRANIA ERP Pro — acting as " + SessionContext.ImpersonationTargetLabel
            : "GALRANIA ERP Pro";
        // The home screen opens last, so it goes through the new session's permissions.
        OpenDefaultHomeScreenIfConfigured();
    }

    /// <summary>
    /// Asks the server for a session as the given user and installs it. On failure the message is
    /// shown and the current session stays.
    /// </summary>
    public async Task ImpersonateUserAsync(int userId)
    {
        // A zero or negative user id is ignored before any server call.
        if (userId <= 0)
            return;

        var auth = new AuthService(_api);
        _api.SetBearerToken(SessionContext.BearerToken);

        // The finally block always restores the cursor and busy overlay, including on the early
        // return.
        UseWaitCursor = true;
        FormBusy.Enter(this, "Please wait…", true);
        try
        {
            var (ok, message, result) = await auth.ImpersonateUserAsync(userId);
            // A reply reporting success but carrying no result is treated as a failure.
            if (!ok || result is null)
            {
                MessageBox.Show(this, message, "Login as user", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // ApplySession runs before the confirmation box, so the box names the new target
            // label.
            ApplySession(result.Token, result.Bootstrap);
            MessageBox.Show(
                this,
                "You are now working as " + (SessionContext.ImpersonationTargetLabel ?? "that user") +
                ".\nUse Account → Return to power user when finished.",
                "Login as user",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        finally
        {
            UseWaitCursor = false;
            FormBusy.Exit(this);
        }
    }

    /// <summary>
    /// Ends impersonation by installing the session the server returns. It does nothing outside
    /// impersonation, and a failure keeps the impersonated session.
    /// </summary>
    private async Task StopImpersonationAsync()
    {
        if (!SessionContext.IsImpersonating)
            return;

        var auth = new AuthService(_api);
        _api.SetBearerToken(SessionContext.BearerToken);

        UseWaitCursor = true;
        FormBusy.Enter(this, "Please wait…", true);
        try
        {
            var (ok, message, result) = await auth.StopImpersonationAsync();
            if (!ok || result is null)
            {
                MessageBox.Show(this, message, "Return to power user", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            ApplySession(result.Token, result.Bootstrap);
        }
        finally
        {
            UseWaitCursor = false;
            FormBusy.Exit(this);
        }
    }

    /// <summary>
    /// Shows or hides the yellow impersonation bar for the current session.
    /// </summary>
    private void RefreshImpersonationBar()
    {
        if (SessionContext.IsImpersonating)
        {
            _lblImpersonation.Text = "Acting as " +
                                     (SessionContext.ImpersonationTargetLabel ?? "user") +
                                     " — menus and permissions match that user.";
            // Height changes together with visibility, so the collapsed bar takes no space under
            // the header.
            _impersonationBar.Height = 36;
            _impersonationBar.Visible = true;
        }
        else
        {
            _impersonationBar.Visible = false;
            _impersonationBar.Height = 0;
        }
    }
    /// <summary>
    /// Opens the configured home screen at startup and after every session change.
    /// </summary>
    private void OpenDefaultHomeScreenIfConfigured()
    {
        var code = ReadDefaultHomeScreen();
        if (string.IsNullOrWhiteSpace(code) || code.Equals("Home", StringComparison.OrdinalIgnoreCase))
            return;
        // The code goes through OpenScreen, so a configured BILLING for a user without Billing
        // read shows the permission warning instead of a screen.
        OpenScreen(code);
    }

    /// <summary>
    /// Only codes in DefaultHomeScreenCodes are allowed; anything else, including a missing
    /// setting, gives "Home". Surrounding quotes from a JSON-encoded value are trimmed.
    /// </summary>
    private static string ReadDefaultHomeScreen()
    {
        var settings = SessionContext.Bootstrap?.Settings;
        if (settings is null)
            return "Home";
        if (!settings.TryGetValue("UiDefaultHomeScreen", out var raw) || string.IsNullOrWhiteSpace(raw))
            return "Home";
        // A stored value of "\"billing\"" becomes billing, which is in the allowed set and is
        // returned as written; OpenScreen matches it after upper-casing.
        var code = raw.Trim().Trim('"');
        if (code.Length == 0 || code.Equals("Home", StringComparison.OrdinalIgnoreCase))
            return "Home";
        // Codes outside the allowed set, such as a report code, fall back to "Home".
        if (!DefaultHomeScreenCodes.Contains(code))
            return "Home";
        return code;
    }

    /// <summary>
    /// Screen codes allowed as the home screen, matched ignoring case; "Home" itself means no
    /// screen is opened.
    /// </summary>
    private static readonly HashSet<string> DefaultHomeScreenCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        "Home",
        "BILLING",
        "BILL_LIST",
        "SALES_ORDER",
        "SALES_ORDER_LIST",
        "DASHBOARD",
        "PRODUCT_STOCK_ENTRY",
        "CUSTOMER",
        "DEALER",
        "PRODUCT_MASTER",
        "CATEGORY",
        "INVOICE_SUMMARY",
        "CREDIT"
    };

    /// <summary>
    /// Looks for a top menu named Help, or failing that any top menu that already holds a help-type
    /// item. If none is found it adds Help just before Account, or at the end.
    /// </summary>
    private ToolStripMenuItem EnsureHelpMenu()
    {
        // First pass: a top menu whose text is exactly Help, ignoring case.
        foreach (ToolStripItem item in _menu.Items)
        {
            if (item is ToolStripMenuItem top && string.Equals(top.Text, "Help", StringComparison.OrdinalIgnoreCase))
                return top;
        }

        // Second pass: a server module holding an item whose text contains "Support", for example,
        // becomes the Help target.
        foreach (ToolStripItem item in _menu.Items)
        {
            if (item is ToolStripMenuItem top)
            {
                foreach (ToolStripItem sub in top.DropDownItems)
                {
                    if (sub is ToolStripMenuItem mi)
                    {
                        var label = mi.Text ?? "";
                        if (label.Contains("Support", StringComparison.OrdinalIgnoreCase) ||
                            label.Contains("Subscription", StringComparison.OrdinalIgnoreCase) ||
                            label.Contains("Announcement", StringComparison.OrdinalIgnoreCase) ||
                            label.Contains("Shortcut", StringComparison.OrdinalIgnoreCase))
                        {
                            return top;
                        }
                    }
                }
            }
        }

        var help = new ToolStripMenuItem("Help");
        var insertIndex = -1;
        // When the menu is first built, Account has not been appended yet, so Help is added at the
        // end and Account then lands after it.
        for (var i = 0; i < _menu.Items.Count; i++)
        {
            if (_menu.Items[i] is ToolStripMenuItem t &&
                string.Equals(t.Text, "Account", StringComparison.OrdinalIgnoreCase))
            {
                insertIndex = i;
                break;
            }
        }

        if (insertIndex >= 0)
            _menu.Items.Insert(insertIndex, help);
        else
            _menu.Items.Add(help);

        return help;
    }

    /// <summary>
    /// Skips adding the item when any menu already has one, so a server screen of that name and
    /// repeated rebuilds do not duplicate it.
    /// </summary>
    private void AppendSubscriptionValidityMenu()
    {
        // The duplicate check compares item text only, in every top menu.
        foreach (ToolStripItem topItem in _menu.Items)
        {
            if (topItem is not ToolStripMenuItem top)
                continue;
            foreach (ToolStripItem subItem in top.DropDownItems)
            {
                if (subItem is ToolStripMenuItem child &&
                    string.Equals(child.Text, "Subscription validity", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }
        }

        var help = EnsureHelpMenu();
        // A separator is added only when the Help menu already has items.
        if (help.DropDownItems.Count > 0)
            help.DropDownItems.Add(new ToolStripSeparator());
        help.DropDownItems.Add(new ToolStripMenuItem("Subscription validity", null, (_, _) =>
        {
            using var dlg = new SubscriptionValidityForm();
            dlg.ShowDialog(this);
        }));
    }

    /// <summary>
    /// Adds the App version entry to Help unless any menu already holds one. It goes through
    /// ScreenMenuLabel, so its shortcut key is registered too.
    /// </summary>
    private void AppendAppVersionMenu()
    {
        foreach (ToolStripItem topItem in _menu.Items)
        {
            if (topItem is not ToolStripMenuItem top)
                continue;
            foreach (ToolStripItem subItem in top.DropDownItems)
            {
                if (subItem is not ToolStripMenuItem child)
                    continue;
                // Matches either by tag or by label with a leading star removed, so a favourite
                // copy of this item also counts.
                if (string.Equals(child.Tag as string, "APP_VERSION", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals((child.Text ?? "").TrimStart('★', ' '), "App version", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }
        }

        // Tagged with its code so the duplicate check above finds it on later rebuilds.
        EnsureHelpMenu().DropDownItems.Add(new ToolStripMenuItem(
            ScreenMenuLabel("App version", "APP_VERSION"),
            null,
            (_, _) => OpenScreen("APP_VERSION")) { Tag = "APP_VERSION" });
    }

    /// <summary>
    /// Adds the products entry as a top-level menu item unless a top menu with one of three names
    /// already exists; it is added after Account, at the right end.
    /// </summary>
    private void AppendSoftwareProductsMenu()
    {
        foreach (ToolStripItem topItem in _menu.Items)
        {
            if (topItem is not ToolStripMenuItem top)
                continue;
            if (string.Equals(top.Text, "DorreVia Products", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(top.Text, "Software", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(top.Text, "Our software", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }

        _menu.Items.Add(new ToolStripMenuItem(
            ScreenMenuLabel("DorreVia Products", "SOFTWARE_PRODUCTS"),
            null,
            (_, _) => OpenScreen("SOFTWARE_PRODUCTS")));
    }

    /// <summary>
    /// Calling this also registers the key-to-screen binding, so only screens that got a menu label
    /// respond to their shortcut.
    /// </summary>
    private string ScreenMenuLabel(string name, string code, bool favourite = false)
    {
        // A favourite star is prefixed before the shortcut text is appended.
        var label = (favourite ? "★ " : "") + name;
        // Screens without a prepared shortcut return the bare label and register nothing. If the
        // key text were F2, BILLING would read "Billing (F2)", or "★ Billing (F2)" as a favourite.
        if (!ScreenMenuShortcuts.TryGet(code, out var key, out var keyText))
            return label;
        // When two screens share a key, the later one replaces the earlier binding.
        _screenKeys[key] = code;
        return $"{label} ({keyText})";
    }

    /// <summary>
    /// Runs before the focused control sees the key, so a screen shortcut works whatever control
    /// has focus.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // A shortcut is handled only when its screen has a menu entry; reopening the screen
        // already shown is skipped, but the key is still consumed.
        if (ScreenMenuShortcuts.TryMatch(keyData, out var code) &&
            _screenKeys.Any(pair => string.Equals(pair.Value, code, StringComparison.OrdinalIgnoreCase)))
        {
            if (!string.Equals(_currentScreenCode, code, StringComparison.OrdinalIgnoreCase))
                OpenScreen(code);
            return true;
        }
        // Keys that are not screen shortcuts go through normal form handling.
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// Every route to a screen passes through here, including menus, shortcuts, the tray, the
    /// banner and the home screen. Built-in codes come first, then read permission, then role and
    /// feature checks, then the code is mapped to a form, which is made read-only without write
    /// permission and embedded.
    /// </summary>
    private void OpenScreen(string code)
    {
        // These codes open dialogs or built-in screens before the permission check, so they always
        // work.
        if (string.Equals(code, "SUBSCRIPTION_VALIDITY", StringComparison.OrdinalIgnoreCase))
        {
            using var dlg = new SubscriptionValidityForm();
            dlg.ShowDialog(this);
            return;
        }

        if (string.Equals(code, "APP_VERSION", StringComparison.OrdinalIgnoreCase))
        {
            using var dlg = new AppVersionForm();
            dlg.ShowDialog(this);
            return;
        }

        if (string.Equals(code, "SOFTWARE_PRODUCTS", StringComparison.OrdinalIgnoreCase))
        {
            ShowScreenInMain(new SoftwareProductsForm(), "SOFTWARE_PRODUCTS");
            return;
        }

        if (string.Equals(code, "FILE_EXIT", StringComparison.OrdinalIgnoreCase))
        {
            Close();
            return;
        }

        if (string.Equals(code, "LOGIN", StringComparison.OrdinalIgnoreCase))
            return;

        // THEME opens a modal settings dialog instead of an embedded screen, after its own read
        // check.
        if (string.Equals(code, "THEME", StringComparison.OrdinalIgnoreCase))
        {
            var themePerm = ScreenPermissionHelper.GetPermission(code);
            if (!themePerm.CanRead)
            {
                MessageBox.Show(this, "You do not have permission to open this screen: " + code, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            OpenTheme();
            return;
        }

        // The permission check runs before the form is created, so a screen the user cannot read
        // is never built.
        var perm = ScreenPermissionHelper.GetPermission(code);
        if (!perm.CanRead)
        {
            MessageBox.Show(this, "You do not have permission to open this screen: " + code, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Repeats the menu filter, because shortcuts, favourites or the home setting can reach an
        // admin code without the menu.
        if (IsPowerUserAdminScreen(code) && !CurrentUserIsPowerUser())
        {
            MessageBox.Show(this, "Only a Power User can open this administration screen.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Referral screens need the business setting even when the role grants read access.
        if (IsReferralCouponBusinessScreen(code) && !ReferralCouponsEnabledInSession())
        {
            MessageBox.Show(
                this,
                "Referral coupons are not enabled for this business. Ask a Power User to enable them under Admin → Referral coupon settings.",
                this.Text,
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        if (string.Equals(code, "REGISTRATION_APPROVAL", StringComparison.OrdinalIgnoreCase) &&
            !CurrentUserIsPowerUser())
        {
            MessageBox.Show(this, "Only a Power User can approve user registration requests.",
                this.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Uses CurrentUserIsSuperUser, which also accepts power users.
        if (string.Equals(code, "INVOICE_TEMPLATE", StringComparison.OrdinalIgnoreCase) &&
            !CurrentUserIsSuperUser())
        {
            MessageBox.Show(this, "Only Super Admin can manage invoice templates.",
                this.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (string.Equals(code, "BUSINESS_REGISTRATION_APPROVAL", StringComparison.OrdinalIgnoreCase) &&
            !CurrentUserIsPowerUser())
        {
            MessageBox.Show(this, "Only a Power User can approve new businesses.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Admin forms return null for users without the right role, which leads to the "not
        // implemented" message below.
        Form? f = code.ToUpperInvariant() switch
        {
            "DASHBOARD" => new DashboardForm(_api),
            "CATEGORY" => new CategoryMasterForm(_api),
            "EXPENSE_MASTER" => new MasterCrudForm(_api, "expense-heads", "Expense Master"),
            "INCOME_MASTER" => new MasterCrudForm(_api, "income-heads", "Income"),
            "PROJECT_MANAGE" => new MasterCrudForm(_api, "construction-projects", "Manage Projects"),
            "PROJECT_EMPLOYEE" => new MasterCrudForm(_api, "construction-employees", "Employees"),
            "PROJECT_TRANSACTION" => new ProjectTxnForm(_api),
            "TRANSPORT_MATERIAL" => new MasterCrudForm(_api, "construction-materials", "Material"),
            "TRANSPORT_TRANSACTION" => new TransportTxnForm(_api),
            "RPT_PROJECT_INCOME" => new ConstructionReportForm(_api, "Project income", "/reports/construction/project-income", "project-income", "Project income", ["totalAmount", "rowCount"]),
            "RPT_PROJECT_EXPENSE" => new ConstructionReportForm(_api, "Project expenses", "/reports/construction/project-expense", "project-expenses", "Project expenses", ["totalAmount", "rowCount"]),
            "RPT_PROJECT_PL" => new ConstructionReportForm(_api, "Project profit and loss", "/reports/construction/project-pl", "project-profit-loss", "Project P&L", ["totalIncome", "totalExpense", "profitLoss", "rowCount"]),
            "RPT_PROJECT_SUMMARY" => new ConstructionReportForm(_api, "Project summary", "/reports/construction/project-summary", "project-summary", "Project summary", ["totalIncome", "totalExpense", "profitLoss", "rowCount"]),
            "RPT_TRANSPORT_TXNS" => new ConstructionReportForm(_api, "Transport transactions", "/reports/construction/transport-txns", "transport-transactions", "Transport", ["totalPurchaseAmount", "totalAmountReceived", "rowCount"]),
            "RPT_TRANSPORT_PL" => new ConstructionReportForm(_api, "Transport profit and loss", "/reports/construction/transport-pl", "transport-profit-loss", "Transport P&L", ["totalPurchaseAmount", "totalAmountReceived", "profitLoss", "rowCount"]),
            "RPT_TRANSPORT_SUMMARY" => new ConstructionReportForm(_api, "Transport summary", "/reports/construction/transport-summary", "transport-summary", "Transport summary", ["totalAmountReceived", "totalPurchaseAmount", "profitLoss", "rowCount"]),
            "UOM" => new UnitsForm(_api),
            "PAYMENT_MODE" => new PaymentModesForm(_api),
            "DELIVERY_MODE" => new DeliveryModesForm(_api),
            "HSN_GST" => new MasterCrudForm(_api, "hsn-gst-rates", "HSN GST %"),
            "UOM_MAPPING" => new MasterCrudForm(_api, "uom-mappings", "UOM Mapping"),
            "CUSTOMER" => new MasterCrudForm(_api, "customers", "Customer Master"),
            "DEALER" => new MasterCrudForm(_api, "dealers", "Dealer Master"),
            "RAW_MATERIAL" => new MasterCrudForm(_api, "raw-materials", "Raw Material Master"),
            "FINISHED_PRODUCT" => new MasterCrudForm(_api, "finished-products", "Finished Product Master"),
            "PRODUCT_MASTER" => new MasterCrudForm(_api, "products", "Products Master"),
            "RM_STOCK" => new RmStockForm(_api),
            "PRODUCT_STOCK_ENTRY" => new ProductStockForm(_api),
            "MANAGE_PRODUCTS" => new ProductManageForm(_api),
            "BOM" => new BomForm(_api),
            "COMBO_MASTER" => new MasterCrudForm(_api, "combo-masters", "Combo Master"),
            "COMBO_PACK" => new ComboPackForm(_api),
            "RM_ISSUE" => new ProductionIssueForm(_api),
            "PRODUCTION" => new ProductionEntryForm(_api),
            "STOCK_HISTORY" => new StockHistoryForm(_api),
            "ADV_TXN_HISTORY" => new AdvancedTransactionHistoryForm(_api),
            "BILLING" => new UI.Forms.BillingFormErp(_api),
            "BILL_LIST" => new UI.Forms.SalesInvoiceListForm(
                _api,
                openBilling: OpenBillingFromList, // normal bill → edit screen
                openBillingPartialReturn: OpenBillingPartialReturnFromList), // selectively return some lines
            "SALES_ORDER" => new UI.Forms.BillingFormErp(_api, orderMode: true),
            "SALES_ORDER_LIST" => new UI.Forms.SalesOrderListForm(_api,
                openOrder: OpenSalesOrderFromList
            ),
            "PURCHASE_ORDER" => new PurchaseOrderForm(_api),
            "PURCHASE_ORDER_LIST" => new PurchaseOrderListForm(_api, openOrder: OpenPurchaseOrderFromList),
            "SUPPLIER" => new MasterCrudForm(_api, "suppliers", "Suppliers"),
            "PURCHASE_BILL" => new PurchaseBillForm(_api),
            "PURCHASE_BILL_LIST" => new PurchaseBillListForm(_api),
            "PAYMENT_OUT" => new PaymentOutForm(_api),
            "SUPPLIER_LEDGER" => new SupplierLedgerForm(_api),
            "PAYMENT_IN" => new PaymentInListForm(_api, openAdd: OpenRecordPaymentIn),
            "RECORD_PAYMENT_IN" => new RecordPaymentInForm(_api),
            "PAYMENT_IN_INVOICES" => new PaymentInInvoicesForm(_api),
            "CREDIT_NOTE" => new UI.Forms.CreditNoteForm(_api),
            "DEBIT_NOTE" => new UI.Forms.DebitNoteForm(_api),
            "CANCEL_INVOICE" => new UI.Forms.CancelInvoiceForm(_api),
            "RPT_CREDIT_NOTE" => new UI.Forms.SalesNoteReportForm(_api, true),
            "RPT_DEBIT_NOTE" => new UI.Forms.SalesNoteReportForm(_api, false),
            "INVOICE_SUMMARY" => new UI.Forms.InvoiceSummaryForm(_api),
            "CREDIT" => new UI.Forms.CreditManagementForm(_api),
            "INVESTMENT" => new InvestmentFormErp(_api),
            "BALANCE_SHEET" => new BalanceSheetForm(_api),
            "FIXED_ASSET_MASTER" => new FixedAssetsMasterForm(_api),
            "EXPENSE_ENTRY" => new ExpenseEntryForm(_api),
            "CURRENT_ASSETS" => new CurrentAssetsForm(_api),
            "PROFIT_LOSS" => new ProfitLossForm(_api),
            "GSTR1" => new GstReportsForm(_api),
            "GSTR_HSN" => new HsnSummaryReportForm(_api),
            "GSTR2B" => new Gstr2bReportForm(_api),
            "RPT_RM_STOCK" => new RmStockReportForm(_api),
            "RPT_FP_STOCK" => new FpStockReportForm(_api),
            "RPT_REFILL_RM" => new RefillRmReportForm(_api),
            "RPT_REFILL_FP" => new RefillFpReportForm(_api),
            "RPT_STOCK_BALANCE" => new StockBalanceReportForm(_api),
            "RPT_ORGANIC_PRODUCTS_STOCK" => new OrganicProductsStockBalanceReportForm(_api),
            "RPT_DEALERS" => new DealersReportForm(_api),
            "RPT_CUSTOMERS" => new CustomersReportForm(_api),
            "RPT_CREDIT_PAYMENTS" => new CreditPaymentsAuditReportForm(_api, false),
            "RPT_CREDIT_COLLECTIONS" => new CreditCollectionsReportForm(_api),
            "RPT_CREDIT_SUMMARY" => new CreditSummaryReportForm(_api),
            "RPT_CUSTOMER_ADVANCES" => new CustomerAdvancesReportForm(_api),
            "RPT_PRODUCT_SALES" => new SalesAnalysisReportForm(_api, false),
            "RPT_CLIENT_SALES" => new SalesAnalysisReportForm(_api, true),
            "RPT_BILL_REGISTER" => new BillRegisterReportForm(_api),
            "RPT_EDITED_INVOICES" => new EditedInvoicesReportForm(_api),
            "RPT_CANCELLED_BILLS" => new CancelledBillsReportForm(_api),
            "RPT_RETURNED_BILLS" => new ReturnedBillsReportForm(_api),
            "RPT_DELETED_INVOICES" => new DeletedInvoicesReportForm(_api),
            "RPT_UNUSED_BILL_NUMBERS" => new UnusedBillNumbersReportForm(_api),
            "RPT_DELETED_STOCK" => new DeletedStockReportForm(_api),
            "RPT_ORGANIC_PRODUCT_STOCK_HISTORY" => new StockTxnHistoryReportForm(_api, "Organic product stock history", "/reports/organic-product-stock-history", "organic-product-stock-history", "Organic stock history"),
            "RPT_FP_STOCK_HISTORY" => new StockTxnHistoryReportForm(_api, "Finished product stock history", "/reports/finished-product-stock-history", "finished-product-stock-history", "FP stock history"),
            "RPT_RM_STOCK_HISTORY" => new StockTxnHistoryReportForm(_api, "Raw material stock history", "/reports/raw-material-stock-history", "raw-material-stock-history", "RM stock history"),
            "RPT_RM_CONSUMED" => new RmConsumedReportForm(_api),
            "RPT_USER_SALES" => new UserSalesReportForm(_api),
            "RPT_BILL_CROSS_VERIFY" => new BillCrossVerifyReportForm(_api),
            "RPT_FIXED_ASSETS" => new FixedAssetsReportForm(_api),
            "RPT_ALL_PARTY_BALANCES" => new AllPartyBalancesReportForm(_api),
            "RPT_VOUCHER" => new VoucherLedgerReportForm(_api),
            "RPT_SALES_ORDERS" => new SalesOrderReportForm(_api),
            "RPT_ECOMM_ORDERS" => new EcommOrdersReportForm(_api),
            "RPT_ECOMM_ORDER_TRAIL" => new EcommOrderTrailReportForm(_api),
            "RPT_B2B_ORDERS" => new B2bOrdersReportForm(_api),
            "RPT_B2B_ORDER_TRAIL" => new B2bOrderTrailReportForm(_api),
            "RPT_PURCHASE_ORDERS" => new PurchaseOrderReportForm(_api),
            "RPT_SUPPLIER_OUTSTANDING" => new SupplierReportForm(_api, "Supplier outstanding", "/reports/supplier-outstanding", "supplier-outstanding"),
            "RPT_PURCHASE_REGISTER" => new SupplierReportForm(_api, "Purchase register", "/reports/purchase-register", "purchase-register"),
            "RPT_SUPPLIER_PAYMENTS" => new SupplierReportForm(_api, "Payment out register", "/reports/supplier-payments", "payment-out"),
            "RPT_PURCHASE_GST" => new SupplierReportForm(_api, "Purchase GST", "/reports/purchase-gst", "purchase-gst"),
            "SETTINGS" => new SettingsFormErp(_api),
            "INVOICE_TEMPLATE" => CurrentUserIsSuperUser() ? new InvoiceTemplatesForm(_api) : null,
            "STICKER_TEMPLATE" => CurrentUserIsPowerUser() ? new StickerTemplatesForm(_api) : null,
            "STICKER_TEMPLATE_ACCESS" => CurrentUserIsPowerUser() ? new StickerTemplateAccessForm(_api) : null,
            "APP_UPDATE_NOTICE" => CurrentUserIsPowerUser() ? new AppUpdateNoticeForm(_api) : null,
            "BILLING_CARD_LAYOUT" => CurrentUserIsPowerUser() ? new BillingCardLayoutsForm(_api) : null,
            "BILLING_CARD_LAYOUT_ASSIGN" => CurrentUserIsPowerUser() ? new BillingCardLayoutsForm(_api) : null,
            "BILLING_COLUMNS" => CurrentUserIsPowerUser() ? new BillingColumnsForm(_api) : null,
            "PRODUCT_DYNAMIC_FIELDS" => CurrentUserIsPowerUser() ? new DynamicFieldAdminForm(_api) : null,
            "REFERRAL_COUPON_ADMIN" => CurrentUserIsPowerUser() ? new ReferralCouponAdminForm(_api) : null,
            "ANNOUNCEMENTS_ADMIN" => CurrentUserIsPowerUser() ? new AnnouncementsAdminForm(_api) : null,
            "DASHBOARD_SETTINGS" => CurrentUserIsPowerUser() ? new DashboardSettingsForm(_api) : null,
            "QR_LABEL_SIZE_ACCESS" => CurrentUserIsPowerUser() ? new QrLabelSizeAccessForm(_api) : null,
            "RM_STOCK_RECONCILE" => CurrentUserIsPowerUser() ? new RmStockReconcileForm(_api) : null,
            "ANNOUNCEMENTS" => new AnnouncementsListForm(_api),
            "REFERRAL_COUPON_PLANS" => new ReferralCouponPlansForm(_api),
            "REFERRAL_COUPON_TXNS" => new ReferralCouponTransactionsForm(_api),
            "REFERRAL_COUPON_REDEEM" => new ReferralCouponRedeemForm(_api),
            "RPT_REFERRAL_COUPONS" => new ReferralCouponReportForm(_api),
            "RPT_COMBO_PACKS" => new StockTxnHistoryReportForm(_api, "Combo packs", "/reports/combo-packs", "combo-packs", "Combo packs"),
            "MILK_RATE" => new MilkRateForm(_api),
            "MILK_SUPPLIER" => new MasterCrudForm(_api, "milk-suppliers", "Suppliers"),
            "MILK_PURCHASE" => new MilkPurchaseForm(_api),
            "STAFF_STOCK" => new StaffStockForm(_api),
            "MILK_DASHBOARD" => new MilkDashboardForm(_api),
            "STAFF_HOME" => new StaffHomeForm(_api, OpenScreen),
            "STAFF_ADD_SALES" => new StaffMilkSaleForm(_api),
            "RPT_MILK_STAFF_SALES" => new AldefenMilkPeriodReportForm(_api, "Staff milk sales", "/reports/aldefen-milk/staff-sales", "staff-milk-sales", "Staff milk sales", staff: true),
            "RPT_MILK_SALES" => new AldefenMilkPeriodReportForm(_api, "Milk sales", "/reports/aldefen-milk/sales", "milk-sales", "Milk sales", staff: true, customerAmount: true),
            "RPT_MILK_CUSTOMER" => new AldefenMilkPeriodReportForm(_api, "Milk customer report", "/reports/aldefen-milk/customer", "milk-customer", "Milk customers", customerAmount: true),
            "RPT_MILK_STOCK" => new AldefenMilkPeriodReportForm(_api, "Milk stock report", "/reports/aldefen-milk/stock", "milk-stock", "Milk stock"),
            "RPT_MILK_OUTSTANDING" => new CreditPaymentsAuditReportForm(_api, true),
            "RPT_MILK_RATE_HISTORY" => new MilkRateHistoryReportForm(_api),
            "RPT_MILK_PURCHASE" => new AldefenMilkPeriodReportForm(_api, "Milk purchase from supplier", "/reports/aldefen-milk/purchases", "milk-purchase-from-supplier", "Milk purchases", supplier: true),
            "ROLES" => CurrentUserIsPowerUser() ? new RolesForm(_api) : null,
            "ROLE_PERMISSIONS" => CurrentUserIsPowerUser() ? new RolePermissionsForm(_api) : null,
            "ROLE_SETTING_PERMISSIONS" => CurrentUserIsPowerUser() ? new RoleSettingPermissionsForm(_api) : null,
            "MENU_DISPLAY_NAMES" => CurrentUserIsPowerUser() ? new MenuDisplayNamesForm(_api, RebuildMenu) : null,
            "BUSINESS_REGISTRATION_APPROVAL" => CurrentUserIsPowerUser() ? new BusinessRegistrationApprovalForm(_api) : null,
            "USERS" => CurrentUserIsPowerUser() ? new UsersFormErp(_api) : null,
            "LICENSE" => new LicenseFormErp(_api),
            "BACKUP" => CurrentUserIsPowerUser() ? new BackupFormErp(_api) : null,
            "BARCODE" => new BarcodeForm(_api),
            "QRCODE" => new QrCodeForm(_api),
            "NOTIFICATIONS" => new NotificationsForm(_api),
            "SUPPORT" => new SupportForm(_api),
            "SHORTCUTS" => new ShortcutsForm(),
            "REGISTRATION_APPROVAL" => CurrentUserIsPowerUser() ? new RegistrationApprovalForm(_api) : null,
            "ECOMM_ORDERS" => new EcommOrdersForm(_api),
            "ECOMM_PRODUCT_REQUESTS" => new EcommProductRequestsForm(_api),
            "ECOMM_ORDER_STATUSES" => new EcommOrderStatusesForm(_api),
            "ECOMM_BANNERS" => new EcommBannersForm(_api),
            "ECOMM_OFFERS" => new EcommOffersForm(_api),
            "ECOMM_COUPONS" => new EcommCouponsForm(_api),
            "ECOMM_MESSAGES" => new EcommMessagesForm(_api),
            "ECOMM_DOMAINS" => new EcommDomainsForm(_api),
            "ECOMM_PRODUCT_IMAGES" => new EcommProductImagesForm(_api),
            "ECOMM_CUSTOMERS" => new EcommCustomersForm(_api),
            "ECOMM_PINCODE_CHARGES" => new EcommPincodeChargesForm(_api),
            "ECOMM_APPEARANCE" => new EcommAppearanceForm(_api),
            "ECOMM_STOREFRONT_CONTENT" => new EcommStorefrontContentForm(_api),
            "ECOMM_SEO" => new EcommSeoForm(_api),
            "ECOMM_SEO_ACCESS" => CurrentUserIsPowerUser() ? new EcommSeoAccessForm(_api) : null,
            "BULK_PRODUCT_UPLOAD" => CurrentUserIsPowerUser() ? new BulkProductUploadForm(_api) : null,
            "B2B_PORTAL_CUSTOMERS" => new B2bPortalCustomersForm(_api),
            "B2B_ORDERS" => new B2bOrdersForm(_api,
                openBillingFromB2bOrder: OpenBillingFromB2bOrder,
                openInvoice: OpenBillingFromList),
            "B2B_ORDER_STATUSES" => new B2bOrderStatusesForm(_api),
            "B2B_PLACE_ORDER" => new B2bPlaceOrderForm(_api),
            "B2B_MY_ORDERS" => new B2bMyOrdersForm(_api, OpenB2bPlaceOrderForEdit),
            _ => null
        };

        // Reached for unknown codes and for role-gated codes whose form came back null.
        if (f is null)
        {
            MessageBox.Show(this, "Screen is not implemented or unknown: " + code, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Read-only mode is applied to every screen without write permission except Settings.
        if (!perm.CanWrite && f is not SettingsFormErp)
            ScreenPermissionHelper.ApplyReadOnlyUi(f);

        // The form is created and configured before it is shown, so any read-only changes are in
        // place on first display.
        ShowScreenInMain(f, code);
    }

    /// <summary>
    /// Embeds a form as the single current screen. The code is stored for the shortcut check, and
    /// callers that pass null leave shortcuts free to open the same screen again.
    /// </summary>
    private void ShowScreenInMain(Form f, string? code = null)
    {
        // Disposes the previous screen before attaching the new one; only one embedded screen
        // exists at a time.
        if (_currentScreen is not null)
        {
            _screenHost.Controls.Remove(_currentScreen);
            _currentScreen.Dispose();
            _currentScreen = null;
        }
        // Resets scrolling left by the previous screen before the new one is measured.
        _screenHost.AutoScrollMinSize = System.Drawing.Size.Empty;

        _currentScreen = f;
        _currentScreenCode = code;
        // The new screen starts with no recorded minimum; TakeEmbeddedMinimumWidth sets it from
        // the form.
        _currentScreenMinWidth = 0;
        // A form must stop being top-level before it can be added to a panel.
        f.TopLevel = false;
        f.FormBorderStyle = FormBorderStyle.None;
        // A form built as maximized is returned to Normal so it can be docked inside the host.
        f.WindowState = FormWindowState.Normal;
        // The screen's own minimum width is moved into layout and cleared on the form, so docking
        // does not fight it. The widest value seen is kept.
        TakeEmbeddedMinimumWidth(f);
        f.MinimumSizeChanged += (_, _) =>
        {
            // Ignores size changes from a screen that has been replaced, and the clear done by
            // TakeEmbeddedMinimumWidth itself.
            if (!ReferenceEquals(_currentScreen, f) || f.MinimumSize.IsEmpty)
                return;
            TakeEmbeddedMinimumWidth(f);
            LayoutCurrentScreen();
        };
        // Fill docking sizes the screen to the host, and LayoutCurrentScreen then enforces the
        // minimum width.
        f.Dock = DockStyle.Fill;
        f.FormClosed += (_, _) =>
        {
            // Resets state only if the closing form is still current, so a late close of a
            // replaced screen does not clear the new one.
            if (ReferenceEquals(_currentScreen, f))
            {
                _currentScreen = null;
                _currentScreenCode = null;
                _screenHost.AutoScrollMinSize = System.Drawing.Size.Empty;
                Text = "GALRANIA ERP Pro";
                RefreshShortcutsStatusHint();
            }
        };

        // The welcome label is taken out so only the new screen is in the host.
        _screenHost.Controls.Remove(_welcome);
        _screenHost.Controls.Add(f);
        // Restores the main window's own minimum size each time a screen is opened.
        MinimumSize = _mainMinimumRestore;
        // The window title shows the embedded screen's own title after the application name.
        Text = "GALRANIA ERP Pro — " + f.Text;
        UI.Helpers.ResponsiveLayoutHelper.Attach(f);
        // Show is needed even for a child form; without it the docked form stays invisible.
        f.Show();
        LayoutCurrentScreen();
        // The shortcuts tooltip is updated for the newly embedded screen.
        RefreshShortcutsStatusHint();
    }

    private void RefreshShortcutsStatusHint()
    {
        // Screens that describe their own shortcuts put that summary in the tooltip; every other
        // screen gets a generic tooltip, and the label stays visible in both cases.
        if (_currentScreen is IAppBarShortcutsProvider provider)
        {
            _shortcutsLabel.Text = "⌨  Shortcuts";
            _shortcutsLabel.ToolTipText = provider.AppBarShortcutsText + "  ·  Click for full list";
            _shortcutsLabel.Visible = true;
            return;
        }
        _shortcutsLabel.Text = "⌨  Shortcuts";
        _shortcutsLabel.ToolTipText = "Show keyboard shortcuts";
        _shortcutsLabel.Visible = true;
    }

    /// <summary>
    /// Fills the popup with shortcut groups for the current screen and opens it just above the
    /// status label.
    /// </summary>
    private void ShowShortcutsPopup()
    {
        _shortcutsPopup.Items.Clear();
        // Creates a new Font on every open; the previous one is not disposed.
        _shortcutsPopup.Font = new System.Drawing.Font("Segoe UI", 9f);

        IReadOnlyList<UI.Helpers.ShortcutHelpGroup> groups;
        string title;
        // A screen implementing IAppBarShortcutsProvider is asked first, even if it is a billing
        // screen; the billing catalogue is used only for billing screens without it.
        if (_currentScreen is IAppBarShortcutsProvider provider)
        {
            groups = provider.GetShortcutGroups();
            title = _currentScreen.Text + " shortcuts";
        }
        else if (_currentScreen is BillingFormErp bill)
        {
            // Sales order mode is told apart from billing by the screen title.
            var so = string.Equals(bill.Text, "Sales Order", StringComparison.OrdinalIgnoreCase);
            groups = UI.Helpers.ShortcutHelpCatalog.BillingGroups(so);
            title = bill.Text + " shortcuts";
        }
        else
        {
            groups = UI.Helpers.ShortcutHelpCatalog.GeneralGroups;
            title = "Keyboard shortcuts";
        }

        // Each opening builds a title row, then a bold label per group, an indented row per
        // shortcut and a separator after each group.
        var header = new ToolStripLabel(title)
        {
            Font = new System.Drawing.Font("Segoe UI Semibold", 9.5f, System.Drawing.FontStyle.Bold),
            ForeColor = System.Drawing.Color.FromArgb(30, 64, 175)
        };
        _shortcutsPopup.Items.Add(header);
        _shortcutsPopup.Items.Add(new ToolStripSeparator());

        foreach (var group in groups)
        {
            _shortcutsPopup.Items.Add(new ToolStripLabel(group.Title)
            {
                Font = new System.Drawing.Font("Segoe UI Semibold", 8.5f, System.Drawing.FontStyle.Bold),
                ForeColor = System.Drawing.Color.FromArgb(71, 85, 105)
            });
            foreach (var item in group.Items)
            {
                _shortcutsPopup.Items.Add(new ToolStripLabel(item.Key + "   " + item.Description)
                {
                    Font = new System.Drawing.Font("Consolas", 9f),
                    ForeColor = System.Drawing.Color.FromArgb(30, 41, 59),
                    Margin = new Padding(12, 1, 8, 1)
                });
            }
            _shortcutsPopup.Items.Add(new ToolStripSeparator());
        }

        var more = new ToolStripMenuItem("Open full shortcuts window…");
        more.Click += (_, _) =>
        {
            // The full window always asks for the complete catalogue and marks sales order mode
            // from the current title.
            var full = true;
            var isSo = _currentScreen is BillingFormErp o && string.Equals(o.Text, "Sales Order", StringComparison.OrdinalIgnoreCase);
            using var dlg = new ShortcutsForm(UI.Helpers.ShortcutHelpCatalog.AllGroups(full, isSo), "Keyboard shortcuts");
            dlg.ShowDialog(this);
        };
        _shortcutsPopup.Items.Add(more);

        var bounds = _shortcutsLabel.Bounds;
        // The anchor is the label's top centre, converted from status-strip coordinates to screen
        // coordinates.
        var screenLoc = _status.PointToScreen(new System.Drawing.Point(bounds.Left + bounds.Width / 2, bounds.Top));
        // Places the popup about 120 px left and 8 px above the label's centre, so it opens over
        // the status bar.
        _shortcutsPopup.Show(screenLoc.X - 120, screenLoc.Y - 8);
    }

    /// <summary>
    /// Keeps the widest minimum width seen and clears the form's own minimum. If a screen reports
    /// 900 and later 1100, the kept width is 1100; a later 800 leaves it at 1100.
    /// </summary>
    private void TakeEmbeddedMinimumWidth(Form f)
    {
        _currentScreenMinWidth = Math.Max(_currentScreenMinWidth, f.MinimumSize.Width);
        // Clearing raises MinimumSizeChanged with an empty size, which the handler in
        // ShowScreenInMain ignores.
        f.MinimumSize = System.Drawing.Size.Empty;
    }

    /// <summary>
    /// Does nothing while no screen is open; otherwise the helper sizes the screen inside the host
    /// using the recorded minimum width.
    /// </summary>
    private void LayoutCurrentScreen()
    {
        if (_currentScreen is not null)
            ResponsiveLayoutHelper.LayoutEmbeddedScreen(_screenHost, _currentScreen, _currentScreenMinWidth);
    }

    private void OpenTheme()
    {
        using var dlg = new ThemeSettingsForm(_api);
        dlg.ShowDialog(this);
        // The theme is reapplied whatever the dialog result, so a theme saved in the dialog takes
        // effect at once.
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
    }

    /// <summary>
    /// Opens an existing invoice from the bill list, checked against the BILLING permission.
    /// Without write permission the bill opens read-only.
    /// </summary>
    private void OpenBillingFromList(int invoiceId)
    {
        var p = ScreenPermissionHelper.GetPermission("BILLING");
        if (!p.CanRead)
        {
            MessageBox.Show(this, "You do not have permission to open Billing.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        var f = new BillingFormErp(_api, invoiceId);
        if (!p.CanWrite)
            ScreenPermissionHelper.ApplyReadOnlyUi(f);
        // Stored under BILLING, so the Billing shortcut is ignored while this bill is open.
        ShowScreenInMain(f, "BILLING");
    }

    /// <summary>
    /// A partial return saves changes, so both read and write permission are required before the
    /// invoice id is considered.
    /// </summary>
    private void OpenBillingPartialReturnFromList(int invoiceId)
    {
        var p = ScreenPermissionHelper.GetPermission("BILLING");
        if (!p.CanRead)
        {
            MessageBox.Show(this, "You do not have permission to open Billing.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (!p.CanWrite)
        {
            MessageBox.Show(this, "You do not have permission to save a partial return in Billing.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Non-positive invoice ids are ignored silently, after the permission checks.
        if (invoiceId <= 0)
            return;
        // Opened in partial-return mode with no sales or B2B order source.
        var f = new BillingFormErp(_api, invoiceId, orderMode: false, fromSalesOrderId: null, fromB2bOrderId: null,
            isPartialReturn: true);
        ShowScreenInMain(f, "BILLING");
    }

    /// <summary>
    /// Starts a new bill from a B2B order under the BILLING permission; a non-positive id is
    /// reported to the user instead of opening an empty bill.
    /// </summary>
    private void OpenBillingFromB2bOrder(int b2bOrderId)
    {
        var p = ScreenPermissionHelper.GetPermission("BILLING");
        if (!p.CanRead)
        {
            MessageBox.Show(this, "You do not have permission to open Billing.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (b2bOrderId <= 0)
        {
            MessageBox.Show(this, "Select a B2B order first.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var f = new BillingFormErp(_api, orderMode: false, fromB2bOrderId: b2bOrderId);
        if (!p.CanWrite)
            ScreenPermissionHelper.ApplyReadOnlyUi(f);
        ShowScreenInMain(f, "BILLING");
    }

    /// <summary>
    /// Opens a B2B order for editing under the B2B_PLACE_ORDER permission; a non-positive id asks
    /// the user to pick a pending order.
    /// </summary>
    private void OpenB2bPlaceOrderForEdit(int b2bOrderId)
    {
        var p = ScreenPermissionHelper.GetPermission("B2B_PLACE_ORDER");
        if (!p.CanRead)
        {
            MessageBox.Show(this, "You do not have permission to open Place B2B Order.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (b2bOrderId <= 0)
        {
            MessageBox.Show(this, "Select a PENDING order first.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var f = new B2bPlaceOrderForm(_api, b2bOrderId);
        if (!p.CanWrite)
            ScreenPermissionHelper.ApplyReadOnlyUi(f);
        ShowScreenInMain(f, "B2B_PLACE_ORDER");
    }

    private void OpenSalesOrderFromList(int salesOrderId, bool orderMode)
    {
        // The permission checked follows the mode: true checks SALES_ORDER, false checks BILLING.
        var screenCode = orderMode ? "SALES_ORDER" : "BILLING";
        var p = ScreenPermissionHelper.GetPermission(screenCode);
        if (!p.CanRead)
        {
            MessageBox.Show(this, "You do not have permission to open this screen: " + screenCode, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // A non-positive id opens a new, empty sales order, whatever orderMode was passed.
        if (salesOrderId <= 0)
        {
            // The code is null, so the screen's shortcut key can open a second copy over it.
            ShowScreenInMain(new BillingFormErp(_api, null, true, null), null);
            return;
        }

        // The existing order opens in the mode requested, and it is stored without a code as well.
        ShowScreenInMain(new BillingFormErp(_api, null, orderMode, salesOrderId), null);
    }

    /// <summary>
    /// Opens an existing purchase order by id, or a blank one for a non-positive id, after the
    /// PURCHASE_ORDER read check.
    /// </summary>
    private void OpenPurchaseOrderFromList(int purchaseOrderId)
    {
        var p = ScreenPermissionHelper.GetPermission("PURCHASE_ORDER");
        if (!p.CanRead)
        {
            MessageBox.Show(this, "You do not have permission to open Purchase Order.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (purchaseOrderId <= 0)
        {
            ShowScreenInMain(new PurchaseOrderForm(_api), null);
            return;
        }
        ShowScreenInMain(new PurchaseOrderForm(_api, purchaseOrderId), null);
    }

    /// <summary>
    /// Opened from the payment-in list; it replaces the list with a blank payment form stored
    /// without a code.
    /// </summary>
    private void OpenRecordPaymentIn()
    {
        ShowScreenInMain(new RecordPaymentInForm(_api), null);
    }

    /// <summary>
    /// Counts power users as super users, so power users can also manage invoice templates.
    /// </summary>
    private static bool CurrentUserIsSuperUser()
    {
        // Without a bootstrap user nobody counts as a super user.
        if (SessionContext.Bootstrap?.User is not { } user)
            return false;
        return ReadUserFlag(user, "IsSuperUser") || ReadUserFlag(user, "IsPowerUser");
    }

    /// <summary>
    /// Here the check is the reverse: a super-user flag also grants power-user rights.
    /// </summary>
    private static bool CurrentUserIsPowerUser()
    {
        // The session's power-user flag comes first; the bootstrap super-user flag is the
        // alternative.
        return SessionContext.IsPowerUser || ReadUserFlagFromBootstrap("IsSuperUser");
    }

    /// <summary>
    /// Reads one user flag from the current bootstrap, or false when there is no user element.
    /// </summary>
    private static bool ReadUserFlagFromBootstrap(string property)
    {
        if (SessionContext.Bootstrap?.User is not { } user)
            return false;
        return ReadUserFlag(user, property);
    }

    /// <summary>
    /// Admin codes limited to power users, checked both when the menu is built and when a screen
    /// opens; every code EnsureAdmin adds is in this list. A null code counts as not admin.
    /// </summary>
    private static bool IsPowerUserAdminScreen(string? code)
    {
        return (code ?? "").ToUpperInvariant() switch
        {
            "ROLES" or "USERS" or "ROLE_PERMISSIONS" or "ECOMM_SEO_ACCESS" or "STICKER_TEMPLATE" or "ROLE_SETTING_PERMISSIONS" or "BACKUP" or "MENU_DISPLAY_NAMES" or "DASHBOARD_SETTINGS" or "RM_STOCK_RECONCILE" or "STICKER_TEMPLATE_ACCESS" or "APP_UPDATE_NOTICE" or "BILLING_CARD_LAYOUT" or "ANNOUNCEMENTS_ADMIN" or "BULK_PRODUCT_UPLOAD" or "BILLING_CARD_LAYOUT_ASSIGN" or "BILLING_COLUMNS" or "PRODUCT_DYNAMIC_FIELDS" or "REFERRAL_COUPON_ADMIN" or "QR_LABEL_SIZE_ACCESS" => true,
            _ => false
        };
    }

    /// <summary>
    /// The four referral screens gated by the business setting. REFERRAL_COUPON_ADMIN is not among
    /// them, so the settings screen stays reachable while coupons are off.
    /// </summary>
    private static bool IsReferralCouponBusinessScreen(string? code)
    {
        return (code ?? "").ToUpperInvariant() switch
        {
            "REFERRAL_COUPON_PLANS" or "REFERRAL_COUPON_TXNS" or "REFERRAL_COUPON_REDEEM" or "RPT_REFERRAL_COUPONS" => true,
            _ => false
        };
    }

    /// <summary>
    /// Referral coupons count as enabled only for "1", "true" or "yes", ignoring case; a missing or
    /// blank setting means disabled.
    /// </summary>
    private static bool ReferralCouponsEnabledInSession()
    {
        var settings = SessionContext.Bootstrap?.Settings;
        if (settings is null)
            return false;
        if (!settings.TryGetValue("EnableReferralCoupons", out var raw) || string.IsNullOrWhiteSpace(raw))
            return false;
        // Trimmed first, so " Yes " counts as enabled while "on" or "2" do not.
        raw = raw.Trim();
        return raw == "1" ||
               raw.Equals("true", StringComparison.OrdinalIgnoreCase) ||
               raw.Equals("yes", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Numbers that do not fit in an int read as false, as do strings other than "1" or "true".
    /// </summary>
    private static bool ReadUserFlag(JsonElement user, string property)
    {
        if (!user.TryGetProperty(property, out var el))
            return false;
        // "TRUE" and 7 read as true; "yes" and 1.5 read as false.
        return el.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.Number => el.TryGetInt32(out var i) && i != 0,
            JsonValueKind.String => el.GetString() == "1" || (el.GetString() ?? "").Equals("true", StringComparison.OrdinalIgnoreCase),
            _ => false
        };
    }

    /// <summary>
    /// The exact-name lookup runs first; the case-insensitive scan is the fallback. This expects an
    /// object element; other kinds are not checked.
    /// </summary>
    internal static bool TryGetPropertyIgnoreCase(JsonElement el, string name, out JsonElement value)
    {
        // The direct lookup finds an exact-case name without walking the object.
        if (el.TryGetProperty(name, out value))
        {
            return true;
        }

        // The scan returns the first property whose name matches ignoring case, so {"screencode":
        // "X"} still yields X for "ScreenCode".
        foreach (JsonProperty p in el.EnumerateObject())
        {
            if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = p.Value;
                return true;
            }
        }

        // On a miss the out value is the default element, which callers do not read because the
        // result is false.
        value = default;
        return false;
    }
}
