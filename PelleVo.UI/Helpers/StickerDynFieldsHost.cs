/*
 * Builds a WinForms section of label and text-box pairs for a product's dynamic fields fetched
 * from the API, laid out two pairs per row. Callers pass saved values through SetStored and then
 * call LoadAsync, which rebuilds the grid and fills each box from the server's current value or,
 * when that is blank, from the saved value. CollectValues reads the boxes back. The title and host
 * panel are shown only while inputs exist or after KeepSectionVisible has been called.
 */
using System.Net.Http;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;

namespace PelleVo.UI.Helpers;

public sealed class StickerDynFieldsHost
{
    private readonly DorreViaApiClient _api;
    private readonly TableLayoutPanel _table = new()
    {
        Dock = DockStyle.Top,
        AutoSize = true,
        ColumnCount = 4,
        Padding = new Padding(0, 4, 0, 0),
    };
    private readonly Label _title = new()
    {
        Text = "Additional fields",
        AutoSize = true,
        Font = new Font("Segoe UI", 9f, FontStyle.Bold),
        Padding = new Padding(0, 8, 0, 4),
        Dock = DockStyle.Top,
        Visible = false,
    };
    private readonly Panel _host = new()
    {
        Dock = DockStyle.Top,
        AutoSize = true,
    };
    private readonly Dictionary<string, TextBox> _inputs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Saved values that LoadAsync uses as fallbacks; SetStored and Clear replace the dictionary
    /// rather than emptying it.
    /// </summary>
    private Dictionary<string, string> _stored = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set only by KeepSectionVisible; Clear leaves it set.
    /// </summary>
    private bool _keepVisible;

    private static StringComparer DictionaryComparer() => StringComparer.OrdinalIgnoreCase;

    public Control Host => _host;

    public IReadOnlyDictionary<string, string> StoredFieldValues => _stored;

    /// <summary>Shows the section chrome even when no extra fields exist for this product type.</summary>
    public void KeepSectionVisible()
    {
        _keepVisible = true;
        ApplySectionVisibility();
    }

    public StickerDynFieldsHost(DorreViaApiClient api)
    {
        _api = api;
        _table.ColumnCount = 4;
        _table.ColumnStyles.Clear();
        // Two passes give the four columns: a fixed 120-pixel label column, then a 50% text-box
        // column, repeated.
        for (var i = 0; i < 2; i++)
        {
            _table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120f));
            _table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        }
        _host.Controls.Add(_table);
        // Added after the table, so WinForms docks it first and the title sits above the grid.
        _host.Controls.Add(_title);
    }

    public void Clear()
    {
        _inputs.Clear();
        _table.Controls.Clear();
        _table.RowStyles.Clear();
        _stored = new Dictionary<string, string>(DictionaryComparer());
        ApplySectionVisibility();
    }

    public void SetStored(IReadOnlyDictionary<string, string>? stored)
    {
        _stored = new Dictionary<string, string>(DictionaryComparer());
        if (stored is null)
            return;
        foreach (var kv in stored)
        {
            // Blank entries are dropped and the rest are trimmed, so only real text can act as a
            // fallback.
            if (string.IsNullOrWhiteSpace(kv.Value))
                continue;
            _stored[kv.Key] = kv.Value.Trim();
        }
    }

    public async Task LoadAsync(string productType, int productId)
    {
        // Clear also discards stored values, so they are kept aside and restored for the lookups
        // below; SetStored is called before LoadAsync.
        var stored = _stored;
        Clear();
        _stored = stored;
        // A zero or negative id leaves the section empty, with visibility already applied by
        // Clear, and makes no API call.
        if (productId <= 0)
            return;
        try
        {
            // The token is set on every load, so a token that changed during the session is used.
            _api.SetBearerToken(SessionContext.BearerToken);
            var res = await _api.GetAsync($"/dynamic-fields/product/{productType}/{productId}");
            if (!res.Success || res.Data is null)
                return;
            // The response must carry a "definitions" array; anything else leaves the section
            // empty.
            if (!res.Data.Value.TryGetProperty("definitions", out var defs) ||
                defs.ValueKind != JsonValueKind.Array)
                return;
            var defArr = defs.EnumerateArray().ToList();
            var r = 0;
            foreach (var d in defArr)
            {
                var key = d.TryGetProperty("fieldKey", out var fk) ? fk.GetString() ?? "" : "";
                var label = d.TryGetProperty("label", out var lb) ? lb.GetString() ?? key : key;
                // A definition without a usable fieldKey is skipped without using a grid slot,
                // because r is not advanced.
                if (string.IsNullOrWhiteSpace(key))
                    continue;
                var current = "";
                if (d.TryGetProperty("currentValue", out var cv) && cv.ValueKind != JsonValueKind.Null)
                    current = cv.GetString() ?? "";
                // Fallback order: the server value, then the saved value under the plain key, then
                // under "dyn_" plus the key. For example, with a blank server value for "color"
                // and only "dyn_color" saved, the saved "dyn_color" text is used.
                if (string.IsNullOrWhiteSpace(current) && _stored.TryGetValue(key, out var s1))
                    current = s1;
                if (string.IsNullOrWhiteSpace(current) && _stored.TryGetValue("dyn_" + key, out var s2))
                    current = s2;
                var tb = new TextBox
                {
                    Dock = DockStyle.Fill,
                    Margin = new Padding(0, 4, 8, 4),
                    Text = current,
                };
                // For example, r=2 gives col 0, row 1, which adds a new 36-pixel row; r=3 gives
                // col 1, row 1, which fills table columns 2 and 3.
                var col = r % 2;
                var row = r / 2;
                if (col == 0)
                {
                    _table.RowCount = row + 1;
                    _table.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));
                }
                var tableCol = col * 2;
                _table.Controls.Add(new Label
                {
                    Text = label,
                    // UseMnemonic=false: labels may contain "&" and must render literally.
                    UseMnemonic = false,
                    AutoSize = false,
                    AutoEllipsis = true,
                    Dock = DockStyle.Fill,
                    TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                    Margin = new Padding(0, 0, 6, 0),
                }, tableCol, row);
                _table.Controls.Add(tb, tableCol + 1, row);
                _inputs[key] = tb;
                r++;
            }
            ApplySectionVisibility();
        }
        catch
        {
            // Any failure, including network errors or a non-string JSON value, empties the grid
            // and also discards the stored values.
            Clear();
        }
    }

    public Dictionary<string, string> CollectValues()
    {
        var o = new Dictionary<string, string>(DictionaryComparer());
        foreach (var kv in _inputs)
        {
            // Empty boxes are left out. Each filled value is written under both its key and "dyn_"
            // plus the key, so "color" = "red" yields both color and dyn_color.
            var t = kv.Value.Text?.Trim() ?? "";
            if (t.Length == 0)
                continue;
            o[kv.Key] = t;
            o["dyn_" + kv.Key] = t;
        }
        return o;
    }

    /// <summary>Keep chrome visible when requested or as long as optional fields exist.</summary>
    private void ApplySectionVisibility()
    {
        // Both the title and the host are toggled together, so the whole section collapses when
        // there is nothing to show.
        var show = _keepVisible || _inputs.Count > 0;
        _title.Visible = show;
        _host.Visible = show;
    }
}
