/*
 * Runs project helpers built on WebView2, speech, raw printing and grid printing, then checks the
 * files they produce. Each test names its output location through a temporary directory or an
 * environment variable, runs the helper (mostly inside Ui.Run), and reads the result back. The
 * checks are the PDF header bytes, the size of the WAV file, the spool file's contents, and the
 * printed title.
 */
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
        // The GUID suffix gives each call its own directory, so tests never read one another's
        // output.
        var dir = Path.Combine(Path.GetTempPath(), "hosts-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    [Fact]
    public void APageGoesThroughWebView2ToAPdf()
    {
        var pdf = Path.Combine(TempDir(), "page.pdf");
        Ui.Run(async () =>
        {
            using var web = new WebView2();
            await WebView2Host.EnsureAsync(web);
            // The navigation wait starts before NavigateHtmlAsync so its completion cannot be
            // missed, and it is awaited only after the HTML has been sent.
            var navigated = WebView2HtmlNavigation.WaitNavigationAsync(web);
            await WebView2HtmlNavigation.NavigateHtmlAsync(web, "<html><body><h1>Invoice 42</h1></body></html>");
            await navigated;
            await web.CoreWebView2.PrintToPdfAsync(pdf, web.CoreWebView2.Environment.CreatePrintSettings());
        });
        // A PDF file starts with the ASCII bytes %PDF, so the first four bytes show that a real
        // PDF was written.
        Assert.Equal("%PDF", Encoding.ASCII.GetString(File.ReadAllBytes(pdf), 0, 4));
    }

    [Fact]
    public void TheVoiceSpeaksTheProductCount()
    {
        var wav = Path.Combine(TempDir(), "count.wav");
        // The WAV path is passed through SPEECH_WAV, which the finally block clears so later tests
        // do not write there.
        Environment.SetEnvironmentVariable("SPEECH_WAV", wav);
        try
        {
            Ui.Run(async () =>
            {
                BillingVoiceHelper.SpeakProductCount(3, 7.5m, enabled: true);
                // The wait needs more than 1000 bytes, not just an existing file, so a file that
                // has been created but not yet filled does not pass.
                await Ui.Until(() => File.Exists(wav) && new FileInfo(wav).Length > 1000, "the spoken wav");
            });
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
            // The job must land in WINSPOOL_DIR, in a file named after the printer, unchanged; its
            // zero and 0xFF bytes are part of that comparison.
            Assert.True(RawPrinterHelper.SendBytesToPrinter("Counter Receipt", job));
        }
        finally { Environment.SetEnvironmentVariable("WINSPOOL_DIR", null); }
        // The file is compared after the variable is cleared, since the send has already written
        // it.
        Assert.Equal(job, File.ReadAllBytes(Path.Combine(dir, "Counter Receipt")));
    }

    [Fact]
    public void AGridPrintsThroughThePreviewToThePdfPrinter()
    {
        var before = Printer.Files();
        Ui.Run(async () =>
        {
            var form = new Form { Text = "Stock" };
            var grid = new DataGridView { Dock = DockStyle.Fill };
            form.Controls.Add(grid);
            form.Show();
            var table = new System.Data.DataTable();
            table.Columns.Add("ProductName");
            table.Columns.Add("Qty");
            table.Rows.Add("Rice 1kg", "12");
            table.Rows.Add("Milk 500ml", "30");
            grid.DataSource = table;
            // The callback prints the previewed document through a StandardPrintController and
            // then closes the dialog.
            var preview = Ui.Expect(f => f is PrintPreviewDialog, f =>
            {
                // Once Mono's preview has drawn (fast when an earlier preview ran in this
                // process) it leaves its preview controller on the document.
                ((PrintPreviewDialog)f).Document.PrintController = new System.Drawing.Printing.StandardPrintController();
                ((PrintPreviewDialog)f).Document.Print();
                f.Close();
            });
            // The form is shown and the table bound beforehand, so the grid already holds both
            // columns and rows when the preview draws it.
            GridPrintHelper.PrintDataGridView(form, grid, "Stock list");
            await Ui.Until(() => preview.Seen, "the print preview");
        });
        // Mono's libgdiplus leaves out of the printed page the text drawn inside layout
        // rectangles (the cells); the title, drawn at a point, is read back.
        Printer.Printed(before, "Stock list", out _);
    }
}
