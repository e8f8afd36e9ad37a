/*
 * Keeps the user's favourite screen codes in the session settings under one key, stored as a JSON
 * array. ReadCodes and ParseCodes turn the stored text into a list, Toggle and IsFavourite work on
 * that list, and Serialize with ApplyToSession write it back. Every path goes through AddCode, so
 * the codes are trimmed, upper-cased and de-duplicated ignoring case, with the first occurrence
 * kept in its original position.
 */
using System.Collections.Generic;
using System.Text.Json;
using PelleVo.Services;

namespace PelleVo.UI.Helpers;

/// <summary>
/// Favourite screens stored as <c>UiFavouriteScreens</c>
/// (JSON array of screen codes, mirrored in <see cref="SessionContext.Bootstrap"/><c>Settings</c>).
/// </summary>
public static class FavouriteScreensHelper
{
    public const string SettingKey = "UiFavouriteScreens";

    /// <summary>Normalized screen codes from the last bootstrap/preference sync.</summary>
    public static List<string> ReadCodes()
    {
        var settings = SessionContext.Bootstrap?.Settings;
        if (settings == null)
            return new List<string>();

        // A missing key or blank value means no favourites. No error is raised.
        if (!settings.TryGetValue(SettingKey, out var raw) || string.IsNullOrWhiteSpace(raw))
            return new List<string>();

        return ParseCodes(raw);
    }

    /// <summary>
    /// Parses <c>UiFavouriteScreens</c> values returned by the API (JSON array preferred,
    /// with comma / pipe / semicolon fallback for legacy rows).
    /// </summary>
    public static List<string> ParseCodes(string raw)
    {
        var list = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(raw))
            return list;

        var trimmed = raw.Trim();
        try
        {
            using var doc = JsonDocument.Parse(trimmed);
            // Valid JSON that is not an array, such as a bare string or number, falls through to
            // the delimiter split below, as does text that fails to parse.
            if (doc.RootElement.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in doc.RootElement.EnumerateArray())
                {
                    // Non-string elements keep their JSON text, so a number 12 becomes the code
                    // "12".
                    var code = el.ValueKind == JsonValueKind.String
                        ? (el.GetString() ?? "").Trim()
                        : el.ToString().Trim();
                    AddCode(list, seen, code);
                }

                return list;
            }
        }
        catch
        {
            // Not JSON — legacy delimiter-separated string.
        }

        // Example: "inv|Sales;inv" gives ["INV","SALES"]. For the raw text "\"abc\"", the quotes
        // are trimmed and the result is ["ABC"].
        foreach (var part in trimmed.Split(new[] { ',', '|', ';' }, StringSplitOptions.RemoveEmptyEntries))
            AddCode(list, seen, part.Trim().Trim('"', '\''));

        return list;
    }

    public static string Serialize(IEnumerable<string> codes)
    {
        var list = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var code in codes)
            AddCode(list, seen, code);

        // Example: ["inv"," Inv ","sales"] serializes to ["INV","SALES"].
        return JsonSerializer.Serialize(list);
    }

    public static bool IsFavourite(IReadOnlyCollection<string> codes, string? screenCode)
    {
        if (string.IsNullOrWhiteSpace(screenCode) || codes.Count == 0)
            return false;

        // The comparison ignores case but does not trim, so " INV " never matches a stored "INV".
        return codes.Any(c => string.Equals(c, screenCode, StringComparison.OrdinalIgnoreCase));
    }

    public static List<string> Toggle(IEnumerable<string> codes, string? screenCode)
    {
        var list = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in codes)
            AddCode(list, seen, c);

        // The screen code is normalized exactly as AddCode does it, so the seen lookup below finds
        // it whatever its case or surrounding spaces.
        var code = (screenCode ?? "").Trim().ToUpperInvariant();
        if (code.Length == 0)
            return list;

        // If the code is present it is removed, otherwise it is appended; e.g. ["INV","SALES"]
        // toggled with "sales" gives ["INV"].
        if (seen.Contains(code))
            return list.Where(c => !string.Equals(c, code, StringComparison.OrdinalIgnoreCase)).ToList();

        list.Add(code);
        return list;
    }

    /// <summary>Updates the in-memory session settings after a successful save.</summary>
    public static void ApplyToSession(IEnumerable<string> codes)
    {
        var settings = SessionContext.Bootstrap?.Settings;
        if (settings == null)
            return;

        // Writes the normalized JSON array into the shared settings dictionary, so a later
        // ReadCodes returns the saved list.
        settings[SettingKey] = Serialize(codes);
    }

    private static void AddCode(List<string> list, HashSet<string> seen, string? code)
    {
        var normalized = (code ?? "").Trim().ToUpperInvariant();
        // Blank codes are dropped. HashSet.Add returns false for a code already seen, and that
        // repeat is dropped too.
        if (normalized.Length == 0 || !seen.Add(normalized))
            return;
        list.Add(normalized);
    }
}
