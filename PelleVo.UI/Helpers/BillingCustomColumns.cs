/*
 * Keeps a process-wide catalog of extra billing grid columns (id plus label) and the subset shown
 * on the grid, held in static fields and loaded from two settings entries that each contain a JSON
 * array. Add, hide and show operations change the in-memory state first, then PUT the shown ids
 * (and for adds also the catalog) to the API, and raise Changed only after the save returns.
 * ReadRow and WriteRow move per-row values between grid cells named after column ids and JSON.
 * SerializeForPayload filters those values for a request body. LoadFromSettings or
 * LoadFromJsonElement must run before the catalog, shown state or row helpers reflect stored
 * columns.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using PelleVo.ApiClient;
using PelleVo.Services;

namespace PelleVo.UI.Helpers;

/// <summary>
/// One catalog entry; ToString returns the label, so controls that display items via ToString show
/// the label.
/// </summary>
public sealed class BillingCustomColumn
{
    public string Id { get; init; } = "";
    public string Label { get; init; } = "";

    public override string ToString() => Label;
}

/// <summary>Company-wide extra grid columns (Admin) — stored via SaveSettings and synced with API.</summary>
public static class BillingCustomColumns
{
    /// <summary>
    /// SettingKey holds a JSON array of {"id","label"} objects; ShownSettingKey holds a JSON array
    /// of id strings.
    /// </summary>
    public const string SettingKey = "BillingCustomColumns";
    public const string ShownSettingKey = "BillingGridShownCustomColumns";
    /// <summary>
    /// Every accepted id starts with this prefix, which lets IsCustom tell custom grid column names
    /// from built-in ones.
    /// </summary>
    public const string Prefix = "cx_";

    /// <summary>
    /// Raised with a null sender after a successful add, hide or show; loading from settings does
    /// not raise it.
    /// </summary>
    public static event EventHandler? Changed;

    /// <summary>
    /// Replaced wholesale by LoadFromSettings and appended to or trimmed by AddAsync.
    /// </summary>
    private static List<BillingCustomColumn> _items = new();
    /// <summary>
    /// After a load this holds only ids that exist in _items; comparison is ordinal, so ids are
    /// case-sensitive.
    /// </summary>
    private static readonly HashSet<string> _shown = new(StringComparer.Ordinal);

    public static IReadOnlyList<BillingCustomColumn> All => _items;

    public static bool IsShown(string id) => _shown.Contains(id);

    public static bool IsCustom(string? columnName) =>
        columnName != null && columnName.StartsWith(Prefix, StringComparison.Ordinal);

    /// <summary>
    /// Parses the catalog, then filters the shown list against it, e.g. shown ["cx_a","cx_zz"] with
    /// only cx_a in the catalog keeps just cx_a. Entries that are not objects, have an id without
    /// the prefix or have an empty label are skipped; duplicate ids are kept.
    /// </summary>
    public static void LoadFromSettings(IReadOnlyDictionary<string, string>? settings)
    {
        var list = new List<BillingCustomColumn>();
        var raw = Read(settings, SettingKey);
        try
        {
            if (!string.IsNullOrWhiteSpace(raw) && JsonNode.Parse(raw) is JsonArray arr)
            {
                foreach (var node in arr)
                {
                    if (node is not JsonObject obj)
                        continue;
                    var id = obj["id"]?.ToString() ?? "";
                    var label = obj["label"]?.ToString() ?? "";
                    if (IsCustom(id) && label.Length > 0)
                        list.Add(new BillingCustomColumn { Id = id, Label = label });
                }
            }
        }
        catch
        {
            // Any parse error discards the whole catalog rather than keeping the entries read so
            // far.
            list.Clear();
        }

        _items = list;
        _shown.Clear();

        var shownRaw = Read(settings, ShownSettingKey);
        try
        {
            if (!string.IsNullOrWhiteSpace(shownRaw) && JsonNode.Parse(shownRaw) is JsonArray shownArr)
            {
                foreach (var node in shownArr)
                {
                    var id = node?.ToString() ?? "";
                    // Runs against the new _items, so this step must come after the catalog
                    // assignment above.
                    if (_items.Any(c => c.Id == id))
                        _shown.Add(id);
                }
            }
        }
        catch
        {
            _shown.Clear();
        }
    }

    /// <summary>
    /// Flattens a JSON settings object into a case-insensitive string map. String values are taken
    /// as-is and other kinds as their JSON text, so a catalog stored as a nested array still
    /// parses. A non-object input yields an empty map, which clears both the catalog and the shown
    /// set.
    /// </summary>
    public static void LoadFromJsonElement(JsonElement settingsObj)
    {
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (settingsObj.ValueKind == JsonValueKind.Object)
        {
            foreach (var p in settingsObj.EnumerateObject())
            {
                dict[p.Name] = p.Value.ValueKind == JsonValueKind.String
                    ? p.Value.GetString() ?? ""
                    : p.Value.ToString();
            }
        }

        LoadFromSettings(dict);
    }

    /// <summary>
    /// Produces the same shape LoadFromSettings reads, so the output can be stored under SettingKey
    /// and loaded back.
    /// </summary>
    public static string CatalogJson()
    {
        var arr = new JsonArray();
        foreach (var c in _items)
            arr.Add(new JsonObject { ["id"] = c.Id, ["label"] = c.Label });
        return arr.ToJsonString();
    }

    /// <summary>
    /// Ids come out in catalog order, not in the order they were shown.
    /// </summary>
    public static string ShownJson()
    {
        var arr = new JsonArray();
        foreach (var id in _items.Select(c => c.Id).Where(_shown.Contains))
            arr.Add(id);
        return arr.ToJsonString();
    }

    /// <summary>
    /// Sends shownIds on every call and the full column list only when includeCatalog is true. It
    /// changes no local state; a failed response becomes an InvalidOperationException carrying the
    /// server message or a fallback text.
    /// </summary>
    public static async Task PersistAsync(DorreViaApiClient api, CancellationToken ct = default, bool includeCatalog = true)
    {
        api.SetBearerToken(SessionContext.BearerToken);
        var body = new Dictionary<string, object?>
        {
            ["shownIds"] = _items.Select(c => c.Id).Where(_shown.Contains).ToList()
        };
        if (includeCatalog)
        {
            body["columns"] = _items.Select(c => new { id = c.Id, label = c.Label }).ToList();
        }

        var resp = await api.PutJsonAsync("/billing/custom-columns", body, ct).ConfigureAwait(false);
        if (!resp.Success)
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(resp.Message)
                ? "Could not save billing columns."
                : resp.Message);
    }

    public static async Task PersistShownOnlyAsync(DorreViaApiClient api, CancellationToken ct = default)
    {
        await PersistAsync(api, ct, includeCatalog: false).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null on success or a message for the user. It requires a Power or Super user, a
    /// trimmed label of 1 to 40 characters, and a label unique ignoring case. The new column is
    /// shown at once; if the save throws, both the catalog entry and the shown id are removed again
    /// and the exception message is returned.
    /// </summary>
    public static async Task<string?> AddAsync(DorreViaApiClient api, string label)
    {
        if (!SessionContext.IsPowerUser && !SessionContext.IsSuperUser)
            return "Ask a Power user to add column headers under Admin → Billing columns.";

        label = label.Trim();
        if (label.Length == 0)
            return "Enter a column name.";
        if (label.Length > 40)
            return "Use 40 characters or fewer.";

        if (_items.Any(c => string.Equals(c.Label, label, StringComparison.OrdinalIgnoreCase)))
            return "That column is already in the list.";

        var id = NextId(label);
        _items.Add(new BillingCustomColumn { Id = id, Label = label });
        _shown.Add(id);

        try
        {
            await PersistAsync(api).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _items.RemoveAll(c => c.Id == id);
            _shown.Remove(id);
            return ex.Message;
        }

        Changed?.Invoke(null, EventArgs.Empty);
        return null;
    }

    /// <summary>
    /// Does nothing when the id is not shown. If the save throws, the exception reaches the caller,
    /// Changed is not raised and the id stays removed locally.
    /// </summary>
    public static async Task HideFromGridAsync(DorreViaApiClient api, string id)
    {
        if (!_shown.Remove(id))
            return;
        await PersistShownOnlyAsync(api).ConfigureAwait(false);
        Changed?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>
    /// Ignores ids not in the catalog and ids already shown; a whole batch costs at most one save,
    /// made only when something changed.
    /// </summary>
    public static async Task ShowOnGridAsync(DorreViaApiClient api, IEnumerable<string> ids)
    {
        var changed = false;
        foreach (var id in ids)
        {
            if (_items.Any(c => c.Id == id) && _shown.Add(id))
                changed = true;
        }

        if (!changed)
            return;
        await PersistShownOnlyAsync(api).ConfigureAwait(false);
        Changed?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>
    /// Reads only catalog columns that exist on the row's grid, trimming values and turning null
    /// into "". A row not attached to a grid gives an empty map.
    /// </summary>
    public static Dictionary<string, string> ReadRow(DataGridViewRow row)
    {
        var dict = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var c in _items)
        {
            if (row.DataGridView?.Columns.Contains(c.Id) != true)
                continue;
            dict[c.Id] = row.Cells[c.Id].Value?.ToString()?.Trim() ?? "";
        }

        return dict;
    }

    /// <summary>
    /// Expects a JSON object keyed by column name. Keys with no matching grid column are skipped,
    /// cells for absent keys keep their value, and malformed JSON changes nothing.
    /// </summary>
    public static void WriteRow(DataGridViewRow row, string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return;
        try
        {
            if (JsonNode.Parse(json) is not JsonObject obj)
                return;
            foreach (var kv in obj)
            {
                if (row.DataGridView?.Columns.Contains(kv.Key) != true)
                    continue;
                row.Cells[kv.Key].Value = kv.Value?.ToString() ?? "";
            }
        }
        catch
        {
            /* ignore */
        }
    }

    /// <summary>
    /// A JSON string is treated as encoded JSON and handed to the string overload; an object is
    /// written directly; any other kind is ignored.
    /// </summary>
    public static void WriteRow(DataGridViewRow row, JsonElement extra)
    {
        if (extra.ValueKind == JsonValueKind.String)
        {
            WriteRow(row, extra.GetString());
            return;
        }

        if (extra.ValueKind != JsonValueKind.Object)
            return;

        foreach (var prop in extra.EnumerateObject())
        {
            if (row.DataGridView?.Columns.Contains(prop.Name) != true)
                continue;
            row.Cells[prop.Name].Value = prop.Value.ValueKind == JsonValueKind.String
                ? prop.Value.GetString() ?? ""
                : prop.Value.ToString();
        }
    }

    /// <summary>
    /// Keeps only prefixed keys with non-blank values, trimmed, and returns null when nothing is
    /// left, e.g. {"cx_a":" 5 ","cx_b":" ","Qty":"2"} gives {"cx_a":"5"}.
    /// </summary>
    public static object? SerializeForPayload(IReadOnlyDictionary<string, string> extra)
    {
        if (extra.Count == 0)
            return null;
        var filtered = extra
            .Where(kv => IsCustom(kv.Key) && !string.IsNullOrWhiteSpace(kv.Value))
            .ToDictionary(kv => kv.Key, kv => kv.Value.Trim(), StringComparer.Ordinal);
        return filtered.Count == 0 ? null : filtered;
    }

    /// <summary>
    /// A null map, a missing key or a null value all read as "".
    /// </summary>
    private static string Read(IReadOnlyDictionary<string, string>? settings, string key) =>
        settings != null && settings.TryGetValue(key, out var v) ? v ?? "" : "";

    /// <summary>
    /// Builds a prefixed slug from the label: "Gift Wrap (Large)" lowercases, runs of non a–z/0–9
    /// characters become "_", giving "gift_wrap_large_", trimmed to cx_gift_wrap_large. If that id
    /// is taken, cx_gift_wrap_large_2, then _3, and so on. A label with no ASCII letters or digits
    /// becomes "field", and slugs over 24 characters are cut and re-trimmed of underscores.
    /// </summary>
    public static string AllocateId(string label, IEnumerable<string>? existingIds = null)
    {
        var ids = existingIds ?? _items.Select(c => c.Id);
        var used = new HashSet<string>(ids, StringComparer.Ordinal);
        var slug = System.Text.RegularExpressions.Regex
            .Replace(label.ToLowerInvariant(), "[^a-z0-9]+", "_")
            .Trim('_');
        if (slug.Length == 0)
            slug = "field";
        if (slug.Length > 24)
            slug = slug[..24].Trim('_');
        var candidate = Prefix + slug;
        var n = 2;
        while (used.Contains(candidate))
            candidate = $"{Prefix}{slug}_{n++}";
        return candidate;
    }

    /// <summary>
    /// Checks uniqueness against the current catalog ids only.
    /// </summary>
    private static string NextId(string label) => AllocateId(label);
}
