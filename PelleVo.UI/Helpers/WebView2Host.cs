/*
 * Creates one WebView2 environment per process, backed by a per-user local profile folder, and
 * attaches it to WebView2 controls on demand. Every control initialised through EnsureAsync shares
 * that environment and profile.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace PelleVo.UI.Helpers;

public static class WebView2Host
{
    private static readonly object Gate = new();
    private static CoreWebView2Environment? _env;
    private static Task<CoreWebView2Environment>? _envTask;

    /// <summary>Writable WebView2 profile (avoids writing under Program Files / ProgramData).</summary>
    public static string UserDataFolder
    {
        get
        {
            var root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GALRANIA ERP Pro",
                "WebView2");
            Directory.CreateDirectory(root);
            return root;
        }
    }

    public static async Task<CoreWebView2Environment> GetEnvironmentAsync()
    {
        if (_env is not null)
            return _env;

        // The lock makes concurrent first callers share a single creation task. Awaiting with
        // ConfigureAwait(true) resumes on the captured context, so callers on the UI thread
        // continue on it.
        lock (Gate)
            _envTask ??= CoreWebView2Environment.CreateAsync(null, UserDataFolder, null);

        _env = await _envTask.ConfigureAwait(true);
        return _env;
    }

    public static async Task EnsureAsync(WebView2 web)
    {
        ArgumentNullException.ThrowIfNull(web);
        if (web.CoreWebView2 is not null)
            return;

        var env = await GetEnvironmentAsync().ConfigureAwait(true);
        await web.EnsureCoreWebView2Async(env).ConfigureAwait(true);
    }
}
