/*
 * Tests how AppConfiguration reads and writes the appsettings.json that sits beside the test
 * assembly. The constructor saves any existing file and reloads the cache; Dispose restores or
 * deletes the file and reloads again, so each test starts and ends with fresh settings. Reads stay
 * cached until ReloadCachedSettings is called, which is why the tests rewrite the file and reload
 * in a set order. The last test checks ApiUserMessages' sign-in and status-based text.
 */
using System.Net.Http;
using System.Text.Json;
using PelleVo.ApiClient;
using Xunit;

namespace PelleVo.Tests;

/// <summary>These tests write the settings file beside the test assembly and put it back after.</summary>
public sealed class AppConfigurationTests : IDisposable
{
    private const string Default = "https://api.example/index.php";
    private readonly string _path = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
    private readonly string? _saved;

    public AppConfigurationTests()
    {
        _saved = File.Exists(_path) ? File.ReadAllText(_path) : null;
        AppConfiguration.ReloadCachedSettings();
    }

    public void Dispose()
    {
        // A null _saved means no file existed before the test, so the file the test wrote is
        // deleted rather than left behind.
        if (_saved == null) File.Delete(_path); else File.WriteAllText(_path, _saved);
        AppConfiguration.ReloadCachedSettings();
    }

    [Fact]
    public void ReadsTheFirstUsableUrlAndCachesIt()
    {
        // The blank lower-case key is passed over in favour of ApiBaseUrl, whose trailing slash is
        // trimmed; the licence key is trimmed, and a numeric secret reads as empty.
        File.WriteAllText(_path, "\uFEFF{\"apibaseurl\":\"  \",\"ApiBaseUrl\":\"http://127.0.0.1:5080/index.php/\",\"DorreviaLicenseKey\":\" K1 \",\"DorreviaApiSecret\":42}");
        Assert.Equal("http://127.0.0.1:5080/index.php", AppConfiguration.GetApiBaseUrl());
        Assert.Equal("K1", AppConfiguration.GetDorreviaLicenseKey());
        Assert.Equal("", AppConfiguration.GetDorreviaApiSecret());

        // The rewritten file is ignored until ReloadCachedSettings runs, which shows the first
        // value was cached.
        File.WriteAllText(_path, "{\"ApiBaseUrl\":\"http://other/\"}");
        Assert.Equal("http://127.0.0.1:5080/index.php", AppConfiguration.GetApiBaseUrl());
        AppConfiguration.ReloadCachedSettings();
        Assert.Equal("http://other", AppConfiguration.GetApiBaseUrl());
    }

    [Fact]
    public void FallsBackWhenTheFileIsMissingOrBroken()
    {
        File.Delete(_path);
        Assert.Equal(Default, AppConfiguration.GetApiBaseUrl());
        Assert.Equal("", AppConfiguration.GetDorreviaLicenseKey());

        // The missing-file result above is cached, so a reload is needed before the unterminated
        // JSON is read; that broken file also falls back to Default.
        AppConfiguration.ReloadCachedSettings();
        File.WriteAllText(_path, "{\"ApiBaseUrl\":\"not a url\"");
        Assert.Equal(Default, AppConfiguration.GetApiBaseUrl());
    }

    [Fact]
    public void SetPortalCredentialsKeepsTheOtherKeys()
    {
        File.WriteAllText(_path, "{\"ApiBaseUrl\":\"http://127.0.0.1:5080/index.php\",\"Printer\":\"PDF\"}");
        // Writing credentials keeps unrelated keys such as Printer, trims the licence key, and
        // updates the cached getters without a reload.
        AppConfiguration.SetPortalCredentials(" LIC ", "secret");

        var root = JsonDocument.Parse(File.ReadAllText(_path)).RootElement;
        Assert.Equal("http://127.0.0.1:5080/index.php", root.GetProperty("ApiBaseUrl").GetString());
        Assert.Equal("PDF", root.GetProperty("Printer").GetString());
        Assert.Equal("LIC", root.GetProperty("DorreviaLicenseKey").GetString());
        Assert.Equal("LIC", AppConfiguration.GetDorreviaLicenseKey());
        Assert.Equal("secret", AppConfiguration.GetDorreviaApiSecret());

        // A root that is an array rather than an object is replaced by a new object holding the
        // Default URL, and a null secret is stored as an empty string.
        File.WriteAllText(_path, "[1]");
        AppConfiguration.SetPortalCredentials("L2", null!);
        root = JsonDocument.Parse(File.ReadAllText(_path)).RootElement;
        Assert.Equal(Default, root.GetProperty("ApiBaseUrl").GetString());
        Assert.Equal("", root.GetProperty("DorreviaApiSecret").GetString());
    }

    [Fact]
    public void UserMessagesForSignInAndOtherCalls()
    {
        // An exception wrapping HttpRequestException gives ConnectionFailed even though a server
        // message is supplied; otherwise the message is trimmed, and invalid-JSON text maps to
        // ConnectionFailed or SignInFailed depending on the rest of the text.
        Assert.Equal(ApiUserMessages.ConnectionFailed, ApiUserMessages.ForLogin("Wrong password", ex: new Exception("x", new HttpRequestException())));
        Assert.Equal("Wrong password", ApiUserMessages.ForLogin("  Wrong password "));
        Assert.Equal(ApiUserMessages.ConnectionFailed, ApiUserMessages.ForLogin("Invalid JSON: connection refused"));
        Assert.Equal(ApiUserMessages.SignInFailed, ApiUserMessages.ForLogin("Invalid JSON from server"));
        Assert.Equal(ApiUserMessages.ConnectionFailed, ApiUserMessages.ForLogin(null));
        // Sanitize replaces an empty message at 403 with fixed access text, and at 500 replaces a
        // message that names the settings file with ServerError.
        Assert.Equal("You do not have access to sign in.", ApiUserMessages.Sanitize("", 403));
        Assert.Equal(ApiUserMessages.ServerError, ApiUserMessages.Sanitize("Check appsettings.json", 500));
    }
}
