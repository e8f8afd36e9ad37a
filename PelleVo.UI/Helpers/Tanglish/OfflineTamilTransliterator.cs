/*
 * Converts romanized Tamil text to Tamil script offline by running an embedded JavaScript
 * transliterator inside a Jint engine, with the user dictionary consulted first. Transliterate
 * splits text into runs of ASCII letters and passes each run to TransliterateWord, which tries an
 * exact dictionary entry, then the script, and otherwise returns the word unchanged.
 * GetWordSuggestions merges dictionary suggestions, the prefix's own transliteration and the
 * script's suggestions. EnsureEngine creates the engine lazily on first use and keeps it in static
 * state, and every script call runs under the same Gate lock.
 */
using System.Text;
using System.Text.Json;
using Jint;
using Jint.Native;

namespace PelleVo.UI.Helpers.Tanglish;

public static class OfflineTamilTransliterator
{
    private static readonly object Gate = new();
    /// <summary>
    /// The single shared engine. It is null until EnsureEngine succeeds, and it stays null for the
    /// life of the process once _initError is set.
    /// </summary>
    private static Engine? _engine;
    /// <summary>
    /// Set once when initialisation fails. EnsureEngine never retries after that, so the script is
    /// not tried again and only dictionary hits are converted.
    /// </summary>
    private static Exception? _initError;

    public const string EngineName = "@piraisoodan/tanglish (MIT) via Jint";
    public const string EmbeddedScriptName =
        "PelleVo.UI.ThirdParty.piraisoodan-tanglish.iife.js";

    public static bool IsAvailable
    {
        get
        {
            EnsureEngine();
            return _engine != null;
        }
    }

    public static string? InitError
    {
        get
        {
            EnsureEngine();
            return _initError?.Message;
        }
    }

    public static string Transliterate(string roman)
    {
        if (string.IsNullOrEmpty(roman))
            return roman ?? "";

        // Text with no ASCII letters, such as text already in Tamil script, comes back as the same
        // instance without building a new string.
        if (!ContainsLatinLetter(roman))
            return roman;

        var sb = new StringBuilder(roman.Length * 2);
        var i = 0;
        while (i < roman.Length)
        {
            if (!IsLatinLetter(roman[i]))
            {
                sb.Append(roman[i]);
                i++;
                continue;
            }

            // Collects a maximal run of ASCII letters. For "nanba, 2 da" the runs are "nanba" and
            // "da", while ", 2 " is copied as it is.
            var start = i;
            while (i < roman.Length && IsLatinLetter(roman[i]))
                i++;

            var word = roman[start..i];
            sb.Append(TransliterateWord(word));
        }

        return sb.ToString();
    }

    public static string TransliterateWord(string word)
    {
        if (string.IsNullOrEmpty(word))
            return word;

        // An exact user dictionary entry wins over the script and needs no engine.
        if (TanglishUserDictionary.TryGetExact(word, out var userTamil))
            return userTamil;

        EnsureEngine();
        if (_engine == null)
            return word;

        try
        {
            lock (Gate)
            {
                // Serializing the word gives a quoted, escaped string literal, so the word reaches
                // the script as data rather than as code. A blank or failed result falls back to
                // the original word.
                var result = _engine.Evaluate(
                    $"PiraisoodanTanglish.transliterate({JsonSerializer.Serialize(word)})");
                var tamil = result.ToString() ?? word;
                return string.IsNullOrWhiteSpace(tamil) ? word : tamil;
            }
        }
        catch
        {
            return word;
        }
    }

    public static IReadOnlyList<(string Tanglish, string Tamil)> GetWordSuggestions(string romanPrefix, int limit = 8)
    {
        var prefix = (romanPrefix ?? "").Trim();
        if (prefix.Length == 0 || limit <= 0)
            return Array.Empty<(string, string)>();

        var results = new List<(string Tanglish, string Tamil)>();
        var seenTamil = new HashSet<string>(StringComparer.Ordinal);

        void Add(string roman, string tamil)
        {
            if (string.IsNullOrWhiteSpace(tamil) || !seenTamil.Add(tamil))
                return;
            results.Add((roman, tamil));
        }

        // Insertion order sets priority: dictionary suggestions first, then the prefix's own
        // transliteration, then the script's list. seenTamil drops any later entry whose Tamil
        // text was already added.
        foreach (var (roman, tamil) in TanglishUserDictionary.Suggest(prefix, limit))
            Add(roman, tamil);

        Add(prefix, TransliterateWord(prefix));

        EnsureEngine();
        if (_engine != null)
        {
            try
            {
                JsValue raw;
                lock (Gate)
                {
                    // At least five script suggestions are requested even when limit is smaller,
                    // which leaves room for entries removed as duplicates.
                    raw = _engine.Evaluate(
                        $"JSON.stringify(PiraisoodanTanglish.getSuggestions({JsonSerializer.Serialize(prefix)}, {Math.Max(limit, 5)}))");
                }

                var json = raw.ToString();
                if (!string.IsNullOrWhiteSpace(json) && json != "undefined" && json != "null")
                {
                    using var doc = JsonDocument.Parse(json);
                    foreach (var el in doc.RootElement.EnumerateArray())
                    {
                        // Items may use either the tanglish/tamil or the input/output property
                        // names. Items that lack either value are skipped.
                        var roman = el.TryGetProperty("tanglish", out var r) ? r.GetString() : el.TryGetProperty("input", out var i1) ? i1.GetString() : null;
                        var tamil = el.TryGetProperty("tamil", out var t) ? t.GetString() : el.TryGetProperty("output", out var o) ? o.GetString() : null;
                        if (!string.IsNullOrWhiteSpace(roman) && !string.IsNullOrWhiteSpace(tamil))
                            Add(roman, tamil);
                        if (results.Count >= limit)
                            break;
                    }
                }
            }
            catch
            {
                // best effort
            }
        }

        // Take trims the earlier additions, because Add does not check limit. For example, with
        // limit 2, if the dictionary gives two hits and the prefix adds a third, only the two
        // dictionary hits remain.
        return results.Take(limit).ToList();
    }

    private static void EnsureEngine()
    {
        if (_engine != null || _initError != null)
            return;

        lock (Gate)
        {
            // Checked again inside the lock so that concurrent first callers build the engine only
            // once.
            if (_engine != null || _initError != null)
                return;

            try
            {
                TanglishUserDictionary.EnsureLoaded();
                var script = LoadEmbeddedScript();
                var engine = new Engine(options =>
                {
                    // A 5 second timeout and a cap of one million statements bound each script run
                    // on this engine.
                    options.TimeoutInterval(TimeSpan.FromSeconds(5));
                    options.MaxStatements(1_000_000);
                });
                engine.Execute(script);
                // A sample word is transliterated as a probe. An empty result, or any exception,
                // is stored in _initError instead of publishing the engine.
                var probe = engine.Evaluate("PiraisoodanTanglish.transliterate('vanakkam')").ToString();
                if (string.IsNullOrWhiteSpace(probe))
                    throw new InvalidOperationException("Tanglish engine returned empty probe result.");
                _engine = engine;
            }
            catch (Exception ex)
            {
                _initError = ex;
            }
        }
    }

    private static string LoadEmbeddedScript()
    {
        var asm = typeof(OfflineTamilTransliterator).Assembly;
        // A missing resource throws with the list of embedded resource names. EnsureEngine stores
        // that exception, so InitError shows the list.
        using var stream = asm.GetManifestResourceStream(EmbeddedScriptName)
            ?? throw new FileNotFoundException(
                $"Embedded resource '{EmbeddedScriptName}' not found. Available: {string.Join(", ", asm.GetManifestResourceNames())}");
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// ASCII only: accented Latin letters such as é are treated as separators and copied unchanged.
    /// </summary>
    private static bool IsLatinLetter(char c) =>
        (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z');

    private static bool ContainsLatinLetter(string s)
    {
        foreach (var c in s)
            if (IsLatinLetter(c))
                return true;
        return false;
    }
}
