using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Services;

namespace PelleVo.UI.Helpers;

/// <summary>
/// The strip docked under the main header that shows the active system announcements; a click asks
/// the main window to open the announcements screen. It hides itself when there is nothing to show.
/// </summary>
public sealed class AnnouncementBannerHost : Panel
{
    /// <summary>Refreshes without force are skipped within this many seconds of the last one.</summary>
    private const int MinRefreshSeconds = 60;

    private readonly DorreViaApiClient _api;
    private readonly Label _text = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Cursor = Cursors.Hand };
    private DateTime _lastRefresh = DateTime.MinValue;

    public event EventHandler? OpenAnnouncementsRequested;

    public AnnouncementBannerHost(DorreViaApiClient api)
    {
        _api = api;
        Dock = DockStyle.Top;
        Height = 30;
        Visible = false;
        Padding = new Padding(12, 0, 12, 0);
        BackColor = Color.FromArgb(255, 244, 214);
        _text.ForeColor = Color.FromArgb(92, 60, 0);
        _text.Click += (_, _) => OpenAnnouncementsRequested?.Invoke(this, EventArgs.Empty);
        Controls.Add(_text);
    }

    public async Task RefreshAsync(bool force)
    {
        if (!force && (DateTime.UtcNow - _lastRefresh).TotalSeconds < MinRefreshSeconds)
            return;
        _lastRefresh = DateTime.UtcNow;
        _api.SetBearerToken(SessionContext.BearerToken);
        var r = await _api.GetAsync("/announcements/active").ConfigureAwait(true);
        if (!r.Success || r.Data is not { } data || !data.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
            return;
        var titles = items.EnumerateArray()
            .Where(i => !(i.TryGetProperty("dismissed", out var d) && (d.ValueKind == JsonValueKind.True || d.ToString() == "1")))
            .Select(i => i.GetStringInsensitive("title") ?? "")
            .Where(t => t.Length > 0)
            .ToList();
        Visible = titles.Count > 0;
        _text.Text = titles.Count == 0 ? "" : "📢  " + titles[0] + (titles.Count > 1 ? $"   (+{titles.Count - 1} more)" : "") + "   — click to read";
    }
}
