/*
 * Keeps an in-memory map from normalized roman spellings to Tamil text, backed by a JSON file
 * under the local data root, and answers exact lookups and prefix suggestions from it. Each public
 * entry point loads the map lazily under a single lock. Loading seeds the file with the built-in
 * entries when it is absent, reads the "entries" object, adds any missing built-ins and writes
 * back if something was added. After every change a sorted copy is rebuilt so that suggestions
 * come shortest key first. If loading throws, the map keeps whatever was read plus the built-ins,
 * and saving is withheld until a later load succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace PelleVo.UI.Helpers.Tanglish;

/// <summary>Preferred roman spellings for Tamil output.</summary>
public static class TanglishUserDictionary
{
    /// <summary>
    /// Guards all the static fields below; every method ending in Unlocked assumes the caller
    /// already holds it.
    /// </summary>
    private static readonly object Gate = new();
    private static Dictionary<string, string>? _map;
    /// <summary>
    /// The map's entries sorted by key length, then ordinally by key; Suggest scans this list
    /// instead of the map.
    /// </summary>
    private static List<KeyValuePair<string, string>>? _ordered;
    /// <summary>
    /// Set when the last load threw; Upsert then retries the load and skips saving while it stays
    /// set, so an unreadable file is not overwritten.
    /// </summary>
    private static bool _loadFailed;

    public static string DictionaryPath
        => Path.Combine(AppPaths.LocalDataRoot, "tanglish-dictionary.json");

    /// <summary>Built-in spellings merged on first run / each reload if missing from disk.</summary>
    private static readonly (string roman, string tamil)[] BuiltinEntries =
    {
        ("vanakkam", "வணக்கம்"),
        ("namma", "நம்ம"),
        ("arisi", "அரிசி"),
        ("paruppu", "பருப்பு"),
        ("ennai", "எண்ணெய்"),
        ("thengai", "தேங்காய்"),
        ("pal", "பால்"),
        ("thanni", "தண்ணி"),
        ("sakkara", "சக்கரை"),
        ("uppu", "உப்பு")
    };

    public static void EnsureLoaded()
    {
        lock (Gate)
        {
            // A null map means never loaded or reset; once loaded this returns without touching
            // the disk.
            if (_map != null)
                return;
            LoadUnlocked();
        }
    }

    public static void Reload()
    {
        lock (Gate)
        {
            _map = null;
            _ordered = null;
            // Rereads the file to pick up outside edits; entries upserted while a load had failed
            // and never saved are lost here.
            LoadUnlocked();
        }
    }

    public static bool TryGetExact(string? roman, out string tamil)
    {
        EnsureLoaded();
        tamil = "";
        if (string.IsNullOrWhiteSpace(roman))
            return false;
        lock (Gate)
        {
            var key = NormalizeKey(roman);
            return _map!.TryGetValue(key, out tamil!);
        }
    }

    /// <summary>Prefix search on roman keys.</summary>
    public static IReadOnlyList<(string roman, string tamil)> Suggest(string? prefix, int limit = 8)
    {
        EnsureLoaded();
        if (string.IsNullOrWhiteSpace(prefix) || limit <= 0)
            return Array.Empty<(string, string)>();

        var key = NormalizeKey(prefix);
        lock (Gate)
        {
            // Because of the length ordering, prefix "pa" yields "pal" before "paruppu", and Take
            // stops once limit matches are found.
            return _ordered!
                .Where(kv => kv.Key.StartsWith(key, StringComparison.Ordinal))
                .Take(limit)
                .Select(kv => (kv.Key, kv.Value))
                .ToList();
        }
    }

    public static void Upsert(string? roman, string? tamil)
    {
        if (string.IsNullOrWhiteSpace(roman) || string.IsNullOrWhiteSpace(tamil))
            return;
        EnsureLoaded();
        lock (Gate)
        {
            // Retries a failed load before changing the map, so a now-readable file is not
            // replaced by the fallback contents.
            if (_loadFailed)
                LoadUnlocked();
            // Same normalization as lookups, so " Uppu " overwrites "uppu"; the stored value is
            // trimmed.
            _map![NormalizeKey(roman)] = tamil.Trim();
            RebuildOrderedUnlocked();
            if (!_loadFailed)
                SaveUnlocked();
        }
    }

    private static void LoadUnlocked()
    {
        _map = new Dictionary<string, string>(StringComparer.Ordinal);
        _loadFailed = false;
        try
        {
            Directory.CreateDirectory(AppPaths.LocalDataRoot);
            if (!File.Exists(DictionaryPath))
                SeedDefaultFileUnlocked();

            // Seeding has just saved the file; if that save threw, control is already in the catch
            // block.
            var json = File.ReadAllText(DictionaryPath, Encoding.UTF8);
            using var doc = JsonDocument.Parse(json);
            // A root without an object-valued "entries" leaves the map empty apart from the
            // built-ins merged next.
            if (doc.RootElement.TryGetProperty("entries", out var entries) && entries.ValueKind == JsonValueKind.Object)
            {
                foreach (var prop in entries.EnumerateObject())
                {
                    if (prop.Value.ValueKind != JsonValueKind.String)
                        continue;
                    var v = prop.Value.GetString();
                    // Entries whose value is null, empty, whitespace or not a string are dropped.
                    if (!string.IsNullOrWhiteSpace(v))
                        _map[NormalizeKey(prop.Name)] = v.Trim();
                }
            }

            // Only keys absent from the file are added, so user spellings win; the file is
            // rewritten only when at least one was added.
            if (MergeMissingBuiltinsUnlocked() > 0)
                SaveUnlocked();
        }
        catch (Exception)
        {
            _loadFailed = true;
            // Keeps the built-ins available even when the file cannot be read or parsed.
            MergeMissingBuiltinsUnlocked();
        }

        RebuildOrderedUnlocked();
    }

    /// <summary>Ensures defaults (e.g. arisi) exist even if user copied an older dictionary file or had custom edits — user entries win.</summary>
    private static int MergeMissingBuiltinsUnlocked()
    {
        _map ??= new Dictionary<string, string>(StringComparer.Ordinal);
        var added = 0;
        foreach (var (roman, tamil) in BuiltinEntries)
        {
            var key = NormalizeKey(roman);
            if (_map.ContainsKey(key))
                continue;
            _map[key] = tamil;
            added++;
        }
        return added;
    }

    private static void SeedDefaultFileUnlocked()
    {
        // Overwrites rather than merges, which is harmless because LoadUnlocked has just created
        // an empty map.
        ApplyBuiltinSeedUnlocked();
        SaveUnlocked();
    }

    private static void ApplyBuiltinSeedUnlocked()
    {
        _map ??= new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (roman, tamil) in BuiltinEntries)
            _map[NormalizeKey(roman)] = tamil;
    }

    private static void RebuildOrderedUnlocked()
    {
        // For example "pal" (3) sorts before "uppu" and "arisi" (4 and 5), and equal lengths fall
        // back to ordinal order.
        _ordered = _map!
            .OrderBy(kv => kv.Key.Length)
            .ThenBy(kv => kv.Key, StringComparer.Ordinal)
            .ToList();
    }

    private static void SaveUnlocked()
    {
        Directory.CreateDirectory(AppPaths.LocalDataRoot);
        var obj = new Dictionary<string, object?>
        {
            ["version"] = 1,
            ["comment"] = "Preferred Tanglish→Tamil spellings. Keys are lowercase roman; values are Tamil Unicode.",
            ["entries"] = _map!.OrderBy(kv => kv.Key).ToDictionary(kv => kv.Key, kv => kv.Value)
        };
        var opts = new JsonSerializerOptions { WriteIndented = true };
        var json = JsonSerializer.Serialize(obj, opts);
        // The encoding is created without a byte-order mark.
        File.WriteAllText(DictionaryPath, json, new UTF8Encoding(false));
    }

    private static string NormalizeKey(string roman) => roman.Trim().ToLowerInvariant();
}
