/*
 * Shows invoice HTML supplied by the caller in an embedded WebView2 and lets the user print it.
 * The browser starts only once the form is first shown and is then navigated to the HTML. Print
 * does nothing until that start has produced a CoreWebView2. Printing does not use the visible
 * view: it hands the stored HTML, printer name and paper size to a separate hidden host. Load and
 * print errors appear in message boxes.
 */
using System.Drawing;
using System.Windows.Forms;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;
using Microsoft.Web.WebView2.WinForms;

namespace PelleVo.UI.Forms;

/// <summary>HTML invoice preview with Print.</summary>
public sealed class InvoiceHtmlPreviewForm : Form
{
    private readonly WebView2 _web = new() { Dock = DockStyle.Fill };
    private readonly string _html;
    private readonly string? _printerName;
    /// <summary>
    /// Defaults to "80mm" when the caller passes null.
    /// </summary>
    private readonly string _billPaperSize;

    public InvoiceHtmlPreviewForm(string title, string html, string? printerName = null, string? billPaperSize = null)
    {
        // A null html becomes an empty string, so navigation and printing never receive null.
        _html = html ?? "";
        _printerName = printerName;
        _billPaperSize = billPaperSize ?? "80mm";
        Text = title;
        Width = 920;
        Height = 980;
        StartPosition = FormStartPosition.CenterParent;

        var toolbar = new Panel { Dock = DockStyle.Bottom, Height = 56 };
        var tools = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(10), FlowDirection = FlowDirection.LeftToRight };
        var btnPrint = new Button { Text = "Print", AutoSize = true, MinimumSize = new Size(96, 38), Height = 38, Tag = "Primary" };
        btnPrint.Click += async (_, _) =>
        {
            try
            {
                // Print is ignored until InitAsync has finished creating the browser core.
                if (_web.CoreWebView2 == null)
                {
                    return;
                }

                await InvoiceTemplatePrintHelper.PrintHtmlHiddenHostAsync(this, _html, _printerName, _billPaperSize).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        };
        var btnClose = new Button { Text = "Close", AutoSize = true, MinimumSize = new Size(96, 38), Height = 38 };
        btnClose.Click += (_, _) => Close();
        tools.Controls.Add(btnPrint);
        tools.Controls.Add(btnClose);
        toolbar.Controls.Add(tools);

        // The fill control is added before the bottom toolbar. WinForms docks the later-added
        // toolbar first, so the WebView2 fills only the space left above it.
        Controls.Add(_web);
        Controls.Add(toolbar);
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        // Initialisation waits for Shown because the constructor cannot await, and by then the
        // form and the WebView2 have window handles.
        Shown += async (_, _) => await InitAsync().ConfigureAwait(true);
    }

    private async Task InitAsync()
    {
        try
        {
            await WebView2Host.EnsureAsync(_web).ConfigureAwait(true);
            // Navigation runs only when the browser core was actually created.
            if (_web.CoreWebView2 != null)
            {
                await WebView2HtmlNavigation.NavigateHtmlAsync(_web, _html).ConfigureAwait(true);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not load preview: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
