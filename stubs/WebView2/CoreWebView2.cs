// Stand-in for Microsoft.Web.WebView2.Core, the browser core, because WebView2's native loader is
// Windows-only. It keeps the page it is given and raises NavigationCompleted; no script engine
// runs, so every script answers JSON null. PDFs and captures hand the page to Debian's headless
// chromium, kept off the network with a fresh profile; PrintAsync sends that PDF to CUPS with lp.
using System.Diagnostics;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2PrintStatus { Succeeded, PrinterUnavailable, OtherError }

public enum CoreWebView2PrintColorMode { Default, Color, Grayscale }

public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }

public sealed class CoreWebView2NavigationCompletedEventArgs(bool isSuccess) : EventArgs
{
    public bool IsSuccess { get; } = isSuccess;
}

public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    public string WebMessageAsJson { get; }
}

public sealed class CoreWebView2PrintSettings
{
    public bool ShouldPrintBackgrounds { get; set; }
    public bool ShouldPrintHeaderAndFooter { get; set; }
    /// <summary>
    /// ColorMode and ScaleFactor are never read in this stub, while WebView2 applies both when it
    /// prints.
    /// </summary>
    public CoreWebView2PrintColorMode ColorMode { get; set; }
    public double ScaleFactor { get; set; }
    public string? PrinterName { get; set; }
    public double PageWidth { get; set; }
    public double PageHeight { get; set; }
    public double MarginTop { get; set; }
    public double MarginBottom { get; set; }
    public double MarginLeft { get; set; }
    public double MarginRight { get; set; }
}

public sealed class CoreWebView2Environment
{
    internal CoreWebView2Environment(string userDataFolder) => UserDataFolder = userDataFolder;

    /// <summary>Where each chromium run gets its fresh profile.</summary>
    internal string UserDataFolder { get; }

    /// <summary>
    /// The browser folder and options are ignored here, while WebView2 uses them to choose the
    /// runtime and its settings.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string? userDataFolder, object? options)
        => Task.FromResult(new CoreWebView2Environment(userDataFolder ?? Path.GetTempPath()));

    public CoreWebView2PrintSettings CreatePrintSettings() => new();
}

public sealed class CoreWebView2
{
    private readonly Control _view;
    private string? _html;
    private string _url = "about:blank";

    internal CoreWebView2(CoreWebView2Environment environment, Control view)
    {
        Environment = environment;
        _view = view;
    }

    public CoreWebView2Environment Environment { get; }

    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

    /// <summary>No page script runs here, so no page ever posts a message.</summary>
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived { add { } remove { } }

    public void NavigateToString(string htmlContent)
    {
        _html = htmlContent;
        Completed(true);
    }

    public void Navigate(string uri)
    {
        _html = null;
        _url = uri;
        var u = new Uri(uri);
        // Only an existing local file counts as a successful navigation here, while WebView2 also
        // loads web addresses.
        Completed(u.IsFile && File.Exists(u.LocalPath));
    }

    /// <summary>Raised once the navigating code has run on, as the browser raises it.</summary>
    private async void Completed(bool isSuccess)
    {
        await Task.Yield();
        NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(isSuccess));
    }

    public Task<string> ExecuteScriptAsync(string javaScript) => Task.FromResult("null");

    public Task<bool> PrintToPdfAsync(string resultFilePath, CoreWebView2PrintSettings printSettings)
        => RenderAsync($"--print-to-pdf=\"{resultFilePath}\"" + (printSettings.ShouldPrintHeaderAndFooter ? "" : " --no-pdf-header-footer"),
            resultFilePath, printSettings);

    public async Task<CoreWebView2PrintStatus> PrintAsync(CoreWebView2PrintSettings printSettings)
    {
        var pdf = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".pdf");
        if (!await PrintToPdfAsync(pdf, printSettings))
            return CoreWebView2PrintStatus.OtherError;
        var queue = string.IsNullOrEmpty(printSettings.PrinterName) ? "" : $"-d \"{printSettings.PrinterName}\" ";
        var exit = await RunAsync("lp", queue + $"\"{pdf}\"");
        File.Delete(pdf);
        return exit == 0 ? CoreWebView2PrintStatus.Succeeded : CoreWebView2PrintStatus.PrinterUnavailable;
    }

    public async Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
    {
        var image = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + (imageFormat == CoreWebView2CapturePreviewImageFormat.Png ? ".png" : ".jpeg"));
        if (!await RenderAsync($"--window-size={_view.Width},{_view.Height} --screenshot=\"{image}\"", image, null))
            return;
        using (var file = File.OpenRead(image))
            await file.CopyToAsync(imageStream);
        File.Delete(image);
    }

    /// <summary>Runs headless chromium on the page; HTML given as a string goes through a temp file,
    /// with the print settings' page size, margins and backgrounds as CSS.</summary>
    private async Task<bool> RenderAsync(string output, string outputPath, CoreWebView2PrintSettings? s)
    {
        var page = _html is null ? null : Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".html");
        if (page is not null)
        {
            var css = s is null ? "" : (s.ShouldPrintBackgrounds ? "*{-webkit-print-color-adjust:exact}" : "") + (s.PageWidth > 0 && s.PageHeight > 0
                ? FormattableString.Invariant($"@page{{size:{s.PageWidth}in {s.PageHeight}in;margin:{s.MarginTop}in {s.MarginRight}in {s.MarginBottom}in {s.MarginLeft}in}}")
                : "");
            File.WriteAllText(page, _html + "<style>" + css + "</style>");
        }
        var profile = Path.Combine(Environment.UserDataFolder, "chromium-" + Guid.NewGuid().ToString("N"));
        var exit = await RunAsync("chromium", "--headless --no-sandbox --disable-gpu --disable-background-networking --disable-component-update " +
            $"--disable-sync --no-first-run --disable-quic --user-data-dir=\"{profile}\" {output} \"{(page is null ? _url : new Uri(page).AbsoluteUri)}\"");
        if (page is not null)
            File.Delete(page);
        Directory.Delete(profile, true);
        return exit == 0 && File.Exists(outputPath);
    }

    private static async Task<int> RunAsync(string program, string arguments)
    {
        using var p = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
        await Task.WhenAll(p.StandardOutput.ReadToEndAsync(), p.StandardError.ReadToEndAsync());
        p.WaitForExit();
        return p.ExitCode;
    }
}
