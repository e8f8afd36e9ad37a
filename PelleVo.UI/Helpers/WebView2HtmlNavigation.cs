using Microsoft.Web.WebView2.WinForms;

namespace PelleVo.UI.Helpers;

/// <summary>
/// Loads HTML into WebView2, via a temp file when it is too large for NavigateToString.
/// </summary>
public static class WebView2HtmlNavigation
{
    // NavigateToString has an ~2MB limit; keep files under this to use NavigateToString, else temp + Navigate(file://).
    private const int NavigateToStringSafeChars = 900_000;

    /// <summary>
    /// Throws unless the control is initialized, so callers must run WebView2Host.EnsureAsync
    /// first.
    /// </summary>
    public static async Task NavigateHtmlAsync(WebView2 web, string html)
    {
        ArgumentNullException.ThrowIfNull(web);
        if (web.CoreWebView2 is null)
            throw new InvalidOperationException("WebView2 is not initialized.");

        html ??= "";
        if (html.Length <= NavigateToStringSafeChars)
        {
            web.NavigateToString(html);
            return;
        }

        // Large pages go to a uniquely named UTF-8 temp file without a BOM and are loaded by file
        // URI; the file is not deleted here.
        var path = Path.Combine(Path.GetTempPath(), "cb_inv_" + Guid.NewGuid().ToString("N") + ".html");
        await File.WriteAllTextAsync(path, html, new System.Text.UTF8Encoding(false)).ConfigureAwait(true);
        web.CoreWebView2.Navigate(new Uri(path).AbsoluteUri);
    }

    /// <summary>Waits for the next WebView2 navigation completion after <see cref="NavigateHtmlAsync"/>.</summary>
    public static Task WaitNavigationAsync(WebView2 web)
    {
        ArgumentNullException.ThrowIfNull(web);
        if (web.CoreWebView2 is null)
            throw new InvalidOperationException("WebView2 is not initialized.");

        // Subscribe before navigating, or a fast navigation can complete before the handler exists
        // and the task never finishes.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        void Handler(object? _, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e)
        {
            // Unsubscribes after the first completion so each call observes exactly one
            // navigation; failures complete with false rather than throwing.
            web.CoreWebView2.NavigationCompleted -= Handler;
            tcs.TrySetResult(e.IsSuccess);
        }
        web.CoreWebView2.NavigationCompleted += Handler;
        return tcs.Task;
    }

    /// <summary>
    /// After navigation, waits until <c>document.fonts</c> reports loaded, or until the timeout passes.
    /// </summary>
    public static async Task WaitFontsReadyAsync(WebView2 web, int timeoutMs = 8_000)
    {
        ArgumentNullException.ThrowIfNull(web);
        if (web.CoreWebView2 is null)
            return;

        // The wait is never shorter than 500 ms even if a smaller timeout is passed.
        var deadline = Environment.TickCount64 + Math.Max(500, timeoutMs);
        while (Environment.TickCount64 < deadline)
        {
            try
            {
                var result = await web.CoreWebView2.ExecuteScriptAsync(
                    "(async()=>{try{if(document.fonts&&document.fonts.ready){await document.fonts.ready;}return document.fonts?document.fonts.status:'loaded';}catch(e){return 'loaded';}})()"
                ).ConfigureAwait(true);
                // The script result is JSON, so a status comes back quoted; any result containing
                // "loaded" ends the wait.
                if (result is not null && result.Contains("loaded", StringComparison.OrdinalIgnoreCase) ||
                    result is not null && result.Contains("\"loaded\"", StringComparison.OrdinalIgnoreCase))
                    break;
            }
            catch
            {
                // A script failure ends the wait instead of retrying until the deadline.
                break;
            }

            await Task.Delay(100).ConfigureAwait(true);
        }
    }
}
