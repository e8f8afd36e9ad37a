/*
 * Reads settings from appsettings.json in the application's base directory and caches each value
 * in a static field for the rest of the process. Getters read the file on first use and fall back
 * to a built-in default URL or an empty string when the file, key or JSON is missing or bad. That
 * fallback is cached too. SetPortalCredentials rewrites the file and refreshes two of the caches,
 * ReloadCachedSettings makes the next getters read the file again, and the test setters replace
 * cached values directly.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelleVo.ApiClient;

public static class AppConfiguration
{
    /// <summary>
    /// Null means not yet resolved; each getter fills its field on its first call.
    /// </summary>
    private static string? _apiBaseUrl;
    private static string? _dorreviaLicenseKey;
    private static string? _dorreviaApiSecret;
    private static string? _softwareProductsBaseUrl;

    private static string SettingsPath => Path.Combine(AppContext.BaseDirectory, "appsettings.json");

    public static string GetApiBaseUrl()
    {
        // Blank counts as unresolved here, unlike the other getters, so a blank override makes the
        // next call read the file again.
        if (!string.IsNullOrWhiteSpace(_apiBaseUrl))
            return _apiBaseUrl;

        var path = SettingsPath;
        // A missing file caches the default, so a file created later is only seen after
        // ReloadCachedSettings.
        if (!File.Exists(path))
        {
            _apiBaseUrl = "https://api.example/index.php";
            return _apiBaseUrl;
        }

        try
        {
            // Stripping a leading byte-order-mark character keeps it from reaching the JSON
            // parser.
            var json = File.ReadAllText(path).TrimStart('\uFEFF');
            using var doc = JsonDocument.Parse(json);
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                // Keys match case-insensitively. A matching key with a blank or non-absolute value
                // is skipped and the search goes on, so the first usable one wins. A non-string
                // value throws inside GetString and ends at the default.
                if (!string.Equals(prop.Name, "ApiBaseUrl", StringComparison.OrdinalIgnoreCase))
                    continue;

                var url = prop.Value.GetString()?.Trim();
                if (string.IsNullOrWhiteSpace(url))
                    continue;

                // A value ending in "/" is stored without it, and a relative value fails
                // TryCreate.
                url = url.TrimEnd('/');
                if (Uri.TryCreate(url, UriKind.Absolute, out _))
                {
                    _apiBaseUrl = url;
                    return _apiBaseUrl;
                }
            }
        }
        catch
        {
            // Fall through to default.
        }

        _apiBaseUrl = "https://api.example/index.php";
        return _apiBaseUrl;
    }

    public static string GetDorreviaLicenseKey()
    {
        // An empty string read from the file is cached as well, so an absent key is not looked up
        // again.
        if (_dorreviaLicenseKey is not null)
            return _dorreviaLicenseKey;

        _dorreviaLicenseKey = ReadSettingsString("DorreviaLicenseKey");
        return _dorreviaLicenseKey;
    }

    public static string GetDorreviaApiSecret()
    {
        if (_dorreviaApiSecret is not null)
            return _dorreviaApiSecret;

        _dorreviaApiSecret = ReadSettingsString("DorreviaApiSecret");
        return _dorreviaApiSecret;
    }

    /// <summary>
    /// Where the software products screen reads its catalogue ("SoftwareProductsBaseUrl"); empty
    /// when not set, and the screen then uses its own storefront hosts.
    /// </summary>
    public static string GetSoftwareProductsBaseUrl() =>
        _softwareProductsBaseUrl ??= ReadSettingsString("SoftwareProductsBaseUrl");

    public static void SetPortalCredentials(string licenseKey, string apiSecret)
    {
        var path = SettingsPath;
        JsonObject root;
        if (File.Exists(path))
        {
            var json = File.ReadAllText(path).TrimStart('\uFEFF');
            try
            {
                // Unparseable or non-object JSON starts from an empty object, so the rewrite then
                // drops whatever the old file held.
                root = JsonNode.Parse(json) as JsonObject ?? new JsonObject();
            }
            catch
            {
                root = new JsonObject();
            }
        }
        else
        {
            root = new JsonObject();
        }

        // Adding the default when the key is absent or blank keeps the rewritten file usable by
        // GetApiBaseUrl.
        if (!root.ContainsKey("ApiBaseUrl") || string.IsNullOrWhiteSpace(root["ApiBaseUrl"]?.ToString()))
            root["ApiBaseUrl"] = "https://api.example/index.php";

        root["DorreviaLicenseKey"] = licenseKey.Trim();
        root["DorreviaApiSecret"] = apiSecret ?? "";

        var options = new JsonSerializerOptions { WriteIndented = true };
        // Rewrites the whole file; other keys from a parsed object survive unchanged.
        File.WriteAllText(path, root.ToJsonString(options));

        // The caches change only after the write succeeds, so the getters return the new values
        // without re-reading. The cached base URL is left as it was.
        _dorreviaLicenseKey = licenseKey.Trim();
        _dorreviaApiSecret = apiSecret ?? "";
    }

    public static void ReloadCachedSettings()
    {
        // Values set through the test setters below are discarded as well.
        _apiBaseUrl = null;
        _dorreviaLicenseKey = null;
        _dorreviaApiSecret = null;
        _softwareProductsBaseUrl = null;
    }

    private static string ReadSettingsString(string propertyName)
    {
        var path = SettingsPath;
        if (!File.Exists(path))
            return "";

        try
        {
            var json = File.ReadAllText(path).TrimStart('\uFEFF');
            using var doc = JsonDocument.Parse(json);
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                if (!string.Equals(prop.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                    continue;
                // The first case-insensitive match decides: a number, object or null there yields
                // "" instead of continuing the search.
                return prop.Value.ValueKind == JsonValueKind.String
                    ? (prop.Value.GetString() ?? "").Trim()
                    : "";
            }
        }
        catch
        {
            // Use empty credentials.
        }

        // A missing file, unreadable JSON or an absent key all end as an empty string.
        return "";
    }

    /// <summary>Overrides the resolved API base URL for this process (e.g. unit tests).</summary>
    public static void SetApiBaseUrlForTests(string url) => _apiBaseUrl = url.TrimEnd('/');

    /// <summary>Overrides the software products catalogue base URL for this process (tests).</summary>
    public static void SetSoftwareProductsBaseUrlForTests(string url) => _softwareProductsBaseUrl = url;
}
