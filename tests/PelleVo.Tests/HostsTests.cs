using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using PelleVo.UI.Helpers;
using Xunit;

namespace PelleVo.Tests;

/// <summary>The project's own code reaching its result through the stand-ins for the Windows-only hosts.</summary>
public class HostsTests
{
    private static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "hosts-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 100 && !done(); i++)
            await Task.Delay(100);
        Assert.True(done());
    }

    /// <summary>Runs UI code on its own STA thread with a message loop, as on the program's UI thread.</summary>
    private static Task OnUiThread(Func<Task> work)
    {
        var done = new TaskCompletionSource<bool>();
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            SynchronizationContext.Current.Post(async _ =>
            {
                try { await work(); done.SetResult(true); }
                catch (Exception e) { done.SetException(e); }
                Application.ExitThread();
            }, null);
            Application.Run();
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return done.Task;
    }

    [Fact]
    public async Task APageGoesThroughWebView2ToAPdf()
    {
        var pdf = Path.Combine(TempDir(), "page.pdf");
        await OnUiThread(async () =>
        {
            using var web = new WebView2();
            await WebView2Host.EnsureAsync(web);
            var navigated = WebView2HtmlNavigation.WaitNavigationAsync(web);
            await WebView2HtmlNavigation.NavigateHtmlAsync(web, "<html><body><h1>Invoice 42</h1></body></html>");
            await navigated;
            await web.CoreWebView2.PrintToPdfAsync(pdf, web.CoreWebView2.Environment.CreatePrintSettings());
        });
        Assert.Equal("%PDF", Encoding.ASCII.GetString(File.ReadAllBytes(pdf), 0, 4));
    }

    [Fact]
    public async Task TheVoiceSpeaksTheProductCount()
    {
        var wav = Path.Combine(TempDir(), "count.wav");
        Environment.SetEnvironmentVariable("SPEECH_WAV", wav);
        try
        {
            BillingVoiceHelper.SpeakProductCount(3, 7.5m, enabled: true);
            await Until(() => File.Exists(wav) && new FileInfo(wav).Length > 1000);
        }
        finally { Environment.SetEnvironmentVariable("SPEECH_WAV", null); }
    }

    [Fact]
    public void ARawJobReachesTheSpoolFileByteForByte()
    {
        var dir = TempDir();
        Environment.SetEnvironmentVariable("WINSPOOL_DIR", dir);
        byte[] job = { 0x1B, 0x40, (byte)'H', (byte)'i', 0x0A, 0x00, 0xFF, 0x1D, 0x56, 0x00 };
        try
        {
            Assert.True(RawPrinterHelper.SendBytesToPrinter("Counter Receipt", job));
        }
        finally { Environment.SetEnvironmentVariable("WINSPOOL_DIR", null); }
        Assert.Equal(job, File.ReadAllBytes(Path.Combine(dir, "Counter Receipt")));
    }
}
