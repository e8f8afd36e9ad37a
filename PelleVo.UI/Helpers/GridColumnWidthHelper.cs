/*
 * Stores the pixel widths of DataGridView columns as string settings. Widths are read from a
 * string dictionary or a JSON object into a map keyed by each spec's Key. ApplyToGrid pushes that
 * map onto a grid's columns, and CaptureFromGrid reads the user's resizes back into it.
 * ToSettingsDict turns the map into SettingKey/string pairs, which SaveWidthsAsync sends with a
 * PUT to /settings and, only on success, copies into SessionContext.Bootstrap.Settings.
 */
using System.Globalization;
using System.Text.Json;
using System.Windows.Forms;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Models.Auth;
using PelleVo.Services;

namespace PelleVo.UI.Helpers;

/// <summary>
/// Key finds both the grid column and its width-map entry, while SettingKey names the stored
/// setting.
/// </summary>
public sealed class GridColumnWidthSpec
{
    public required string Key { get; init; }
    public required string DisplayName { get; init; }
    public required string SettingKey { get; init; }
    public int DefaultWidth { get; init; }
    public int DefaultMinWidth { get; init; } = 40;
}

public static class GridColumnWidthHelper
{
    public const int MinWidth = 30;
    public const int MaxWidth = 500;

    public static Dictionary<string, int> LoadWidths(
        IReadOnlyDictionary<string, string>? settings,
        IReadOnlyList<GridColumnWidthSpec> columns)
    {
        var result = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var spec in columns)
        {
            var raw = "";
            if (settings != null && settings.TryGetValue(spec.SettingKey, out var v))
                raw = v ?? "";
            // A missing or non-integer value falls back to DefaultWidth without clamping, and a
            // parsed value is clamped: "800" becomes 500, "10" becomes 30, and "abc" gives
            // DefaultWidth.
            if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
            {
                result[spec.Key] = spec.DefaultWidth;
                continue;
            }

            result[spec.Key] = Math.Clamp(parsed, MinWidth, MaxWidth);
        }

        return result;
    }

    public static Dictionary<string, int> LoadWidthsFromJson(
        JsonElement settingsObj,
        IReadOnlyList<GridColumnWidthSpec> columns)
    {
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (settingsObj.ValueKind == JsonValueKind.Object)
        {
            foreach (var p in settingsObj.EnumerateObject())
                dict[p.Name] = p.Value.ValueKind != JsonValueKind.String ? p.Value.ToString() : p.Value.GetString() ?? "";
        }

        return LoadWidths(dict, columns);
    }

    public static int GetWidth(IReadOnlyDictionary<string, int> widths, GridColumnWidthSpec spec) =>
        widths.TryGetValue(spec.Key, out var w) ? Math.Clamp(w, MinWidth, MaxWidth) : spec.DefaultWidth;

    public static void ApplyToGrid(
        DataGridView grid,
        IReadOnlyList<GridColumnWidthSpec> columns,
        IReadOnlyDictionary<string, int> widths)
    {
        if (grid.IsDisposed || grid.Columns.Count == 0)
            return;

        // Auto-sizing is switched off on the grid here and on each column below, so that the
        // widths assigned in the loop are what the columns show.
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        grid.AllowUserToResizeColumns = true;
        foreach (var spec in columns)
        {
            if (!grid.Columns.Contains(spec.Key))
                continue;
            var col = grid.Columns[spec.Key];
            var w = GetWidth(widths, spec);
            col.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            col.Resizable = DataGridViewTriState.True;
            // The minimum never exceeds the width being set, so a default minimum of 40 with a
            // stored width of 30 gives a minimum of 30.
            col.MinimumWidth = Math.Min(spec.DefaultMinWidth, w);
            col.Width = w;
            // FillWeight follows the width, with a floor of 1, so proportional fill sizing keeps
            // the same ratios between columns.
            col.FillWeight = Math.Max(1, w);
        }
    }

    public static void CaptureFromGrid(
        DataGridView grid,
        IReadOnlyList<GridColumnWidthSpec> columns,
        IDictionary<string, int> widths)
    {
        foreach (var spec in columns)
        {
            if (!grid.Columns.Contains(spec.Key))
                continue;
            var col = grid.Columns[spec.Key];
            // Hidden columns are skipped, so their earlier map entry stays as it was.
            if (!col.Visible)
                continue;
            widths[spec.Key] = Math.Clamp(col.Width, MinWidth, MaxWidth);
        }
    }

    public static Dictionary<string, string> ToSettingsDict(
        IReadOnlyList<GridColumnWidthSpec> columns,
        IReadOnlyDictionary<string, int> widths)
    {
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var spec in columns)
        {
            // Every spec gets an entry, and DefaultWidth is used when the map lacks its Key, so
            // the saved set always covers all columns.
            var w = GetWidth(widths, spec);
            dict[spec.SettingKey] = w.ToString(CultureInfo.InvariantCulture);
        }

        return dict;
    }

    public static void MergeIntoBootstrap(IReadOnlyDictionary<string, string> dict)
    {
        var bs = SessionContext.Bootstrap;
        if (bs == null)
            return;
        // If there is no bootstrap object, nothing is merged; otherwise Settings is created when
        // null, and each entry overwrites the value under the same key.
        bs.Settings ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in dict)
            bs.Settings[kv.Key] = kv.Value;
    }

    public static async Task<bool> SaveWidthsAsync(
        DorreViaApiClient api,
        IReadOnlyList<GridColumnWidthSpec> columns,
        IReadOnlyDictionary<string, int> widths)
    {
        // The disposable stays in scope for the whole method, including the awaited PUT.
        using var quiet = DorreViaApiClient.SuppressUiBusy();
        var dict = ToSettingsDict(columns, widths);
        var body = new SaveSettingsRequestDto(dict);
        api.SetBearerToken(SessionContext.BearerToken);
        var res = await api.PutJsonAsync("/settings", body);
        if (res.Success)
            MergeIntoBootstrap(dict);
        return res.Success;
    }

    /// <summary>
    /// Writes the default widths of both column sets into required, overwriting any values already
    /// under those keys.
    /// </summary>
    public static void AddDefaults(Dictionary<string, string> required)
    {
        foreach (var spec in BillingGridColumnSettings.Columns)
            required[spec.SettingKey] = spec.DefaultWidth.ToString(CultureInfo.InvariantCulture);
        foreach (var spec in BillListGridColumnSettings.Columns)
            required[spec.SettingKey] = spec.DefaultWidth.ToString(CultureInfo.InvariantCulture);
    }
}
