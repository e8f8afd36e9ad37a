// Stand-in for Microsoft.Web.WebView2.WinForms.WebView2, the browser control, because WebView2's
// native loader is Windows-only (DllNotFoundException: WebView2Loader.dll under Mono). A plain
// control whose core (CoreWebView2.cs) keeps the page it is given.
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    /// <summary>Null until EnsureCoreWebView2Async (or setting Source) starts the core.</summary>
    public CoreWebView2? CoreWebView2 { get; private set; }

    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
    {
        CoreWebView2 ??= new CoreWebView2(environment, this);
        return Task.CompletedTask;
    }

    /// <summary>Setting it starts the core in a default environment and navigates there.</summary>
    public Uri Source
    {
        set
        {
            CoreWebView2 ??= new CoreWebView2(new CoreWebView2Environment(Path.GetTempPath()), this);
            CoreWebView2.Navigate(value.AbsoluteUri);
        }
    }

    public void NavigateToString(string htmlContent) => CoreWebView2!.NavigateToString(htmlContent);
}
