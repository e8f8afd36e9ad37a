/*
 * Shows the announcements returned by the API as a column of coloured cards, each with a dismiss
 * button and an optional web link. LoadAsync runs on form load and on Reload. It sets the session
 * token on the shared client, clears the list, fetches the items and passes each JSON element to
 * BuildCard. BuildCard reads fields through ReadLong and ReadString and takes its colours and
 * caption from StyleFor. A dismiss posts to the API and then reruns LoadAsync, so the list is
 * rebuilt from the server rather than patched in place.
 */
namespace PelleVo.UI.Forms;

/// <summary>
/// Announcements list with per-item dismiss action.
/// </summary>
public sealed class AnnouncementsListForm : Form
{
    private readonly ApiClient.DorreViaApiClient _api;
    /// <summary>
    /// Cards stack in one top-down column: WrapContents false keeps them from flowing side by side,
    /// and AutoScroll adds a scroll bar when they overflow.
    /// </summary>
    private readonly FlowLayoutPanel _list = new()
    {
        Dock = DockStyle.Fill,
        AutoScroll = true,
        WrapContents = false,
        FlowDirection = FlowDirection.TopDown,
        Padding = new Padding(12)
    };
    /// <summary>
    /// The text set here is overwritten on every load, either with an error message or with the
    /// no-items text.
    /// </summary>
    private readonly Label _empty = new()
    {
        Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter,
        Font = new Font("Segoe UI", 11f),
        ForeColor = Color.FromArgb(90, 100, 120),
        Text = "No active announcements.",
        Visible = false
    };
    private readonly Label _status = new() { AutoSize = true, Tag = "Welcome", Padding = new Padding(12, 8, 12, 4) };

    public AnnouncementsListForm(ApiClient.DorreViaApiClient api)
    {
        _api = api;
        Tag = "ReadOnlyDataOnly";
        Text = "Announcements";
        Width = 900; Height = 640;

        var topBar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(8, 8, 8, 4) };
        var btnReload = new Button { Text = "Reload", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Tag = "Primary" };
        topBar.Controls.Add(btnReload);
        topBar.Controls.Add(_status);

        var stack = new Panel { Dock = DockStyle.Fill };
        stack.Controls.Add(_list);
        stack.Controls.Add(_empty);
        Controls.Add(stack);
        // topBar is added last, so WinForms docks it first and the Fill panel takes the space left
        // below it.
        Controls.Add(topBar);

        // Reload and Load both run LoadAsync. ConfigureAwait(true) resumes on the UI thread, which
        // the control updates after each await need.
        btnReload.Click += async (_, _) => await LoadAsync().ConfigureAwait(true);
        Theming.ThemeEngine.ApplyTheme(this, Services.SessionContext.CurrentTheme);
        Load += async (_, _) => await LoadAsync().ConfigureAwait(true);
    }

    private async Task LoadAsync()
    {
        // The token is read from SessionContext on every load rather than once in the constructor,
        // so a token changed during the session is used.
        _api.SetBearerToken(Services.SessionContext.BearerToken);
        // Clearing before the request leaves the list empty until the response arrives, including
        // on the reload after a dismiss.
        _list.Controls.Clear();
        _empty.Visible = false;
        _status.Text = "Loading…";

        // includeDismissed=1 is sent with the request, and dismissed items are still drawn, with a
        // grey chip and a disabled button.
        var r = await _api.GetAsync("/announcements/active",
            query: new Dictionary<string, string> { ["includeDismissed"] = "1" })
            .ConfigureAwait(true);
        // An unsuccessful result, missing data or a payload without an items array all end here:
        // the server message, or a fallback, goes into _empty and no cards are built.
        if (!r.Success || r.Data is null || !r.Data.Value.TryGetProperty("items", out var arr)
            || arr.ValueKind != System.Text.Json.JsonValueKind.Array)
        {
            _empty.Text = r.Message ?? "Could not load announcements.";
            _empty.Visible = true;
            _status.Text = "";
            return;
        }

        // count tracks the cards added. Three items give "3 active announcement(s)", while zero
        // falls through to the empty label and "0 active".
        int count = 0;
        foreach (var item in arr.EnumerateArray())
        {
            _list.Controls.Add(BuildCard(item));
            count++;
        }

        if (count == 0)
        {
            _empty.Text = "No active announcements.";
            _empty.Visible = true;
            _status.Text = "0 active";
        }
        else
        {
            _status.Text = count.ToString() + " active announcement(s)";
        }
    }

    /// <summary>
    /// Missing or mistyped fields become 0 or empty strings. A blank messageType becomes INFO,
    /// which StyleFor maps to the Notice style, and a blank actionLabel becomes "Open link".
    /// </summary>
    private Control BuildCard(System.Text.Json.JsonElement el)
    {
        long id = ReadLong(el, "announcementId", "AnnouncementId");
        string title = ReadString(el, "title", "Title");
        string body = ReadString(el, "body", "Body");
        string typeRaw = ReadString(el, "messageType", "MessageType");
        if (string.IsNullOrWhiteSpace(typeRaw)) typeRaw = "INFO";
        string actionUrl = ReadString(el, "actionUrl", "ActionUrl");
        string actionLabel = ReadString(el, "actionLabel", "ActionLabel");
        if (string.IsNullOrWhiteSpace(actionLabel)) actionLabel = "Open link";
        bool dismissed = false;
        // dismissed is true for JSON true, the number 1, or the strings "1" and "true". A false, a
        // 0, any other string or a missing property leaves it false.
        if (el.TryGetProperty("dismissed", out var de))
        {
            dismissed = de.ValueKind == System.Text.Json.JsonValueKind.True ||
                        (de.ValueKind == System.Text.Json.JsonValueKind.Number && de.GetInt32() == 1)
                        || (de.ValueKind == System.Text.Json.JsonValueKind.String &&
                            (de.GetString() == "1" || de.GetString() == "true"));
        }

        var palette = StyleFor(typeRaw);
        // The width follows the form's client width minus 48 but never drops below 640. A client
        // width of 884 gives 836, and one of 600 gives 640.
        var card = new Panel
        {
            Width = Math.Max(640, ClientSize.Width - 48),
            MinimumSize = new Size(560, 110),
            Height = 130,
            Margin = new Padding(0, 0, 0, 12),
            BackColor = palette.bg,
            Padding = new Padding(14, 10, 14, 10)
        };
        // The 5-pixel accent strip and the border at alpha 80 are drawn from the card's current
        // size on every paint, so they follow any resize.
        card.Paint += (_, e) =>
        {
            using var accent = new SolidBrush(palette.accent);
            e.Graphics.FillRectangle(accent, 0, 0, 5, card.Height);
            using var border = new Pen(Color.FromArgb(80, palette.accent), 1);
            e.Graphics.DrawRectangle(border, 0, 0, card.Width - 1, card.Height - 1);
        };

        var typeChip = new Label
        {
            AutoSize = true,
            Text = dismissed ? palette.caption + " · Dismissed" : palette.caption,
            Font = new Font("Segoe UI Semibold", 8.25f, FontStyle.Bold),
            ForeColor = Color.White,
            BackColor = dismissed ? Color.FromArgb(120, 130, 145) : palette.accent,
            Padding = new Padding(8, 3, 8, 3),
            Location = new Point(16, 10)
        };
        // Label widths leave 140 pixels on the right for the dismiss button. The Resize handler
        // below recomputes them.
        var lblTitle = new Label
        {
            AutoSize = false, Text = title,
            Font = new Font("Segoe UI Semibold", 11f, FontStyle.Bold | FontStyle.Underline),
            ForeColor = palette.textColor,
            Location = new Point(16, 36),
            Size = new Size(card.Width - 140, 24)
        };
        var lblBody = new Label
        {
            AutoSize = false, Text = body,
            Font = new Font("Segoe UI", 9.5f),
            ForeColor = Color.FromArgb(0, 102, 204),
            Location = new Point(16, 62),
            Size = new Size(card.Width - 140, 48)
        };
        var btnDismiss = new Button
        {
            Text = dismissed ? "Dismissed" : "Dismiss",
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Location = new Point(card.Width - 110, 12),
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
            Enabled = !dismissed
        };

        // The click handler is attached only to undismissed cards. Dismissed ones keep a disabled
        // button with no handler.
        if (!dismissed)
        {
            btnDismiss.Click += async (_, _) =>
            {
                // id is 0 when announcementId is missing or unparsable, so on such a card the
                // button does nothing.
                if (id <= 0) return;
                _api.SetBearerToken(Services.SessionContext.BearerToken);
                // The post's result is not inspected. The reload that follows shows whatever state
                // the server now reports.
                await _api.PostJsonAsync($"/announcements/{id}/dismiss", new { }).ConfigureAwait(true);
                await LoadAsync().ConfigureAwait(true);
            };
        }

        card.Controls.Add(typeChip);
        card.Controls.Add(lblTitle);
        card.Controls.Add(lblBody);
        card.Controls.Add(btnDismiss);

        if (!string.IsNullOrWhiteSpace(actionUrl))
        {
            var link = new LinkLabel
            {
                AutoSize = true,
                Text = actionLabel + " →",
                Location = new Point(16, 108),
                LinkColor = palette.accent
            };
            link.LinkClicked += (_, _) =>
            {
                // The link opens only if the trimmed text parses as an absolute http or https URI.
                // Other schemes and malformed text are ignored.
                if (!Uri.TryCreate(actionUrl.Trim(), UriKind.Absolute, out var uri)
                    || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                    return;
                try
                {
                    // UseShellExecute hands the URL to the shell so the default browser opens it.
                    // Any exception from the launch is swallowed by the empty catch.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = uri.AbsoluteUri,
                        UseShellExecute = true
                    });
                }
                catch { }
            };
            // grow the card to fit the link row
            card.Height = 140;
            card.Controls.Add(link);
        }

        // keep the dismiss button hugging the right edge on resize
        card.Resize += (_, _) =>
        {
            lblTitle.Width = Math.Max(200, card.Width - 140);
            lblBody.Width = Math.Max(200, card.Width - 140);
            // The button stays 16 pixels from the right edge, but its Left never goes below 200,
            // so on a very narrow card it stops moving.
            btnDismiss.Left = Math.Max(200, card.Width - btnDismiss.Width - 16);
        };

        return card;
    }

    /// <summary>
    /// Matching is case-insensitive through ToUpperInvariant. Any type not listed, the INFO default
    /// included, gets the Notice palette. Returns the background, accent, text colour and chip
    /// caption.
    /// </summary>
    private static (Color bg, Color accent, Color textColor, string caption) StyleFor(string type)
    {
        switch (type.ToUpperInvariant())
        {
            case "THANK_YOU":
                return (Color.FromArgb(230, 250, 238), Color.FromArgb(16, 145, 90), Color.FromArgb(10, 70, 48), "Thank you");
            case "SUBSCRIPTION":
                return (Color.FromArgb(255, 244, 225), Color.FromArgb(196, 110, 28), Color.FromArgb(110, 55, 10), "Subscription");
            case "UPDATE":
                return (Color.FromArgb(230, 236, 255), Color.FromArgb(55, 95, 200), Color.FromArgb(25, 45, 110), "Update");
            case "WARNING":
                return (Color.FromArgb(255, 236, 236), Color.FromArgb(190, 45, 45), Color.FromArgb(110, 20, 20), "Important");
            default:
                return (Color.FromArgb(224, 238, 255), Color.FromArgb(35, 105, 190), Color.FromArgb(18, 45, 95), "Notice");
        }
    }

    private static long ReadLong(System.Text.Json.JsonElement el, string camel, string pascal)
    {
        // The camelCase name is tried first, and the PascalCase name only when camelCase is
        // absent. A present camelCase value that is not numeric therefore gives 0 without checking
        // the PascalCase one.
        if (el.TryGetProperty(camel, out var v) || el.TryGetProperty(pascal, out v))
        {
            if (v.ValueKind == System.Text.Json.JsonValueKind.Number) return v.GetInt64();
            if (v.ValueKind == System.Text.Json.JsonValueKind.String && long.TryParse(v.GetString(), out var n)) return n;
        }
        return 0;
    }

    private static string ReadString(System.Text.Json.JsonElement el, string camel, string pascal)
    {
        // Only JSON strings are returned. Numbers, null, booleans or a missing property all give
        // an empty string.
        if (el.TryGetProperty(camel, out var v) || el.TryGetProperty(pascal, out v))
            if (v.ValueKind == System.Text.Json.JsonValueKind.String) return v.GetString() ?? "";
        return "";
    }
}
