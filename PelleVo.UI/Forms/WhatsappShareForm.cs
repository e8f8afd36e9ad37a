/*
 * Opens the WhatsApp Web send page in an embedded browser, with an optional pre-filled message and
 * phone number.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using PelleVo.Services;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>Embeds WhatsApp Web and opens it with a pre-filled message when provided.</summary>
public sealed class WhatsappShareForm : Form
{
    public WhatsappShareForm(string? message, string? mobile = null)
    {
        Text = "WhatsApp Share";
        Width = 1100;
        Height = 760;
        StartPosition = FormStartPosition.CenterParent;

        message ??= string.Empty;
        var escaped = Uri.EscapeDataString(message);
        // Only digits are kept: "+1 (555) 010-2030" gives "15550102030", eleven digits, so the
        // phone is added; fewer than ten drops it.
        var digits = new string((mobile ?? string.Empty).Trim().Where(char.IsDigit).ToArray());
        var urlText = digits.Length >= 10
            ? $"https://web.whatsapp.com/send?phone={Uri.EscapeDataString(digits)}&text={escaped}"
            : $"https://web.whatsapp.com/send?text={escaped}";
        // An address that fails to parse falls back to the WhatsApp Web home page.
        var uri = Uri.TryCreate(urlText, UriKind.Absolute, out var parsed) ? parsed : new Uri("https://web.whatsapp.com/");

        Control view;
        // If creating the WebView2 control throws, a WebBrowser control loads the same address
        // instead, with script error dialogs suppressed.
        try
        {
            view = new WebView2 { Dock = DockStyle.Fill, Source = uri };
        }
        catch
        {
            var browser = new WebBrowser
            {
                Dock = DockStyle.Fill,
                ScriptErrorsSuppressed = true,
            };
            browser.Navigate(uri);
            view = browser;
        }

        Controls.Add(view);
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
    }
}
