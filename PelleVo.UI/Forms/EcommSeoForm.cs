/*
 * Edits the SEO settings of the business the server returns for the current session. LoadAsync
 * GETs the settings, records whether SEO is enabled, shows or hides the warning banner, and fills
 * one text box per FieldDefs entry plus the robots checkbox. SaveAsync gathers every box, trimmed,
 * and the checkbox under "fields", PUTs them, and reloads on success. _fields, built from
 * FieldDefs in the constructor, links each JSON key to its text box for both load and save. Saving
 * needs both the server's enabled flag and write permission on the ECOMM_SEO screen.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

public sealed class EcommSeoForm : Form
{
    private readonly DorreViaApiClient _api;
    /// <summary>
    /// The server's enabled flag from the last successful load. It is false until then, so Save
    /// starts disabled.
    /// </summary>
    private bool _seoEnabled;
    /// <summary>
    /// Read once at construction; a permission change needs a new form.
    /// </summary>
    private readonly bool _canWrite;
    private readonly Label _banner = new()
    {
        AutoSize = true,
        MaximumSize = new Size(640, 0),
        ForeColor = Color.DarkRed,
        Visible = false,
        Margin = new Padding(0, 0, 0, 8),
        Text = "SEO is disabled for this business. Ask a power user to enable it on Ecommerce SEO access.",
    };
    private readonly Label _bizInfo = new() { AutoSize = true, MaximumSize = new Size(640, 0), Margin = new Padding(0, 0, 0, 6) };
    private readonly Label _hint = new()
    {
        AutoSize = true,
        MaximumSize = new Size(640, 0),
        ForeColor = SystemColors.GrayText,
        Margin = new Padding(0, 0, 0, 10),
        Text = "Brand name helps Google show this store when customers search the brand (e.g. samplestore). Pair it with site title and keywords.",
    };
    private readonly Label _status = new() { AutoSize = true, Tag = "Welcome" };
    /// <summary>
    /// Keyed by FieldDefs keys. These keys are the JSON property names looked up on load and
    /// written on save.
    /// </summary>
    private readonly Dictionary<string, TextBox> _fields = new(StringComparer.OrdinalIgnoreCase);
    private readonly CheckBox _robotsIndex = new() { Text = "Allow search engines to index this store", AutoSize = true, Checked = true, Margin = new Padding(0, 8, 0, 4) };
    private readonly Button _btnSave = new() { Text = "Save", Tag = "Primary", AutoSize = true };

    /// <summary>
    /// Each entry gives the JSON key, label text, whether the box is multiline with a vertical
    /// scroll bar, and the box height in pixels. Entry order is display order.
    /// </summary>
    private static readonly (string Key, string Label, bool Multi, int H)[] FieldDefs =
    {
        ("siteTitle", "Site title", false, 28),
        ("metaDescription", "Meta description", true, 72),
        ("keywords", "Keywords", false, 28),
        ("brandName", "Brand name", false, 28),
        ("canonicalUrl", "Canonical URL", false, 28),
        ("ogTitle", "Open Graph title", false, 28),
        ("ogDescription", "Open Graph description", true, 56),
    };

    public EcommSeoForm(DorreViaApiClient api)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _canWrite = ScreenPermissionHelper.GetPermission("ECOMM_SEO").CanWrite;

        Text = "Ecommerce SEO";
        Width = 720;
        Height = 760;
        StartPosition = FormStartPosition.CenterScreen;

        FlowLayoutPanel scrollable = new()
        {
            Dock = DockStyle.Top,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(14),
            Width = 680,
        };
        scrollable.Controls.Add(_banner);
        scrollable.Controls.Add(_bizInfo);
        scrollable.Controls.Add(_hint);

        foreach ((string key, string label, bool multi, int height) in FieldDefs)
        {
            scrollable.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(0, 8, 0, 2) });
            // Only the brand name field gets the extra help line under its label.
            if (key.Equals("brandName", StringComparison.OrdinalIgnoreCase))
            {
                scrollable.Controls.Add(new Label
                {
                    Text = "Shown in search when people look up your brand name.",
                    AutoSize = true,
                    ForeColor = SystemColors.GrayText,
                    Margin = new Padding(0, 0, 0, 2),
                });
            }

            TextBox tb = new()
            {
                BorderStyle = BorderStyle.FixedSingle,
                Width = 620,
                Height = height,
                Multiline = multi,
                ScrollBars = multi ? ScrollBars.Vertical : ScrollBars.None,
            };
            _fields[key] = tb;
            scrollable.Controls.Add(tb);
        }

        scrollable.Controls.Add(_robotsIndex);

        FlowLayoutPanel footer = new() { Dock = DockStyle.Top, Height = 44, Padding = new Padding(12, 8, 12, 0) };
        Button btnReload = new() { Text = "Reload", AutoSize = true };
        footer.Controls.Add(_btnSave);
        footer.Controls.Add(btnReload);
        footer.Controls.Add(_status);

        Controls.Add(DialogChromeHelper.CreateScrollHost(scrollable, 56));
        Controls.Add(footer);

        _btnSave.Click += async (_, _) => await SaveAsync().ConfigureAwait(true);
        btnReload.Click += async (_, _) => await LoadAsync().ConfigureAwait(true);

        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        DialogChromeHelper.ApplyPopupWindowSize(this, 720, 760, 560, 640, true);

        // Called before any load, so the button starts disabled while _seoEnabled is still false.
        UpdateSaveEnabled();
        Load += async (_, _) => await LoadAsync().ConfigureAwait(true);
    }

    private void UpdateSaveEnabled()
    {
        // Both conditions are needed: the server must have SEO enabled for the business, and the
        // user needs write permission.
        _btnSave.Enabled = _seoEnabled && _canWrite;
    }

    private async Task LoadAsync()
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        ApiResponseDto res = await _api.GetAsync("/ecomm/admin/seo").ConfigureAwait(true);
        // On failure, fields, banner and _seoEnabled keep their previous values.
        if (!res.Success || !res.Data.HasValue)
        {
            // Only a null message uses the fallback text; an empty message leaves the status
            // blank.
            _status.Text = res.Message ?? "Failed to load.";
            MessageBox.Show(this, res.Message ?? "Failed to load SEO settings.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        JsonElement root = res.Data.Value;
        _seoEnabled = ReadBool(root, "enabled", false);
        _banner.Visible = !_seoEnabled;
        string bizName = ReadStr(root, "businessName");
        string host = ReadStr(root, "primaryHostname");
        // With no hostname only the name is shown, as "Business: " plus the name. Otherwise the
        // hostname follows after a dot separator.
        _bizInfo.Text = string.IsNullOrWhiteSpace(host) ? "Business: " + bizName : "Business: " + bizName + "  ·  " + host;
        // The server's hint replaces the default text only when it is non-blank; otherwise the
        // current text stays.
        if (root.TryGetProperty("hint", out JsonElement hintEl) && hintEl.ValueKind == JsonValueKind.String)
        {
            string? hintText = hintEl.GetString();
            if (!string.IsNullOrWhiteSpace(hintText))
                _hint.Text = hintText;
        }

        // If "fields" is missing or not an object, the text boxes and the robots checkbox keep
        // their current contents.
        if (root.TryGetProperty("fields", out JsonElement fields) && fields.ValueKind == JsonValueKind.Object)
        {
            foreach (KeyValuePair<string, TextBox> kv in _fields)
            {
                // Every box is overwritten. A key that is missing or not a string clears its box.
                string val = fields.TryGetProperty(kv.Key, out JsonElement f) && f.ValueKind == JsonValueKind.String
                    ? f.GetString() ?? ""
                    : "";
                kv.Value.Text = val;
            }

            // robotsIndex defaults to allowing indexing when absent.
            _robotsIndex.Checked = ReadBool(fields, "robotsIndex", true);
        }

        UpdateSaveEnabled();
        _status.Text = _seoEnabled ? "Loaded." : "SEO disabled.";
    }

    private async Task SaveAsync()
    {
        // Repeats the button's enable rule in case the method is reached while the button is
        // disabled.
        if (!_seoEnabled || !_canWrite)
            return;

        // Every field is sent, blank ones as "", inside a "fields" object with robotsIndex as a
        // JSON bool.
        Dictionary<string, object?> fields = new();
        foreach (KeyValuePair<string, TextBox> kv in _fields)
            fields[kv.Key] = kv.Value.Text.Trim();
        fields["robotsIndex"] = _robotsIndex.Checked;

        Dictionary<string, object?> body = new() { ["fields"] = fields };
        _api.SetBearerToken(SessionContext.BearerToken);
        ApiResponseDto res = await _api.PutJsonAsync("/ecomm/admin/seo", body).ConfigureAwait(true);
        if (!res.Success)
        {
            MessageBox.Show(this, res.Message ?? "Save failed.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        _status.Text = "Saved.";
        MessageBox.Show(this, "SEO settings saved for this business.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        // Reloading shows what the server actually stored and refreshes the enabled flag and
        // banner.
        await LoadAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Property names must match exactly here, unlike the access form's reader. Non-string values
    /// give their JSON text.
    /// </summary>
    private static string ReadStr(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out JsonElement p))
            return "";
        return p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : p.ToString();
    }

    /// <summary>
    /// Same parsing as the access form's ReadBool but with exact-case lookup. For example, "on"
    /// gives true, "0" gives false, and a missing property gives the fallback.
    /// </summary>
    private static bool ReadBool(JsonElement obj, string name, bool fallback)
    {
        if (!obj.TryGetProperty(name, out JsonElement p))
            return fallback;
        if (p.ValueKind == JsonValueKind.True)
            return true;
        if (p.ValueKind == JsonValueKind.False)
            return false;
        if (p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out int i))
            return i != 0;
        if (p.ValueKind == JsonValueKind.String)
        {
            string s = (p.GetString() ?? "").Trim();
            if (bool.TryParse(s, out bool b))
                return b;
            if (int.TryParse(s, out int n))
                return n != 0;
            return s.Equals("yes", StringComparison.OrdinalIgnoreCase) || s.Equals("on", StringComparison.OrdinalIgnoreCase);
        }
        return fallback;
    }
}
