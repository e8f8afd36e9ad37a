/*
 * Shows a borderless, always-on-top, centred black splash window that closes itself five seconds
 * after it is first shown. It looks for a logo image in the executable's folder and its Images
 * subfolder. If a logo loads, it replaces the text title and subtitle, and the loading message
 * moves to sit just below it. Each label is centred horizontally by measuring its text against the
 * fixed 520-pixel form width.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using PelleVo.UI.Helpers;
using Timer = System.Windows.Forms.Timer;

namespace PelleVo.UI.Forms;

public sealed class SplashForm : Form
{
    /// <summary>
    /// This is a Windows Forms timer, so Tick runs on the UI thread and can call Close directly.
    /// </summary>
    private readonly Timer _closeTimer;

    public SplashForm()
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.Black;
        Width = 520;
        Height = 360;
        ShowInTaskbar = false;
        TopMost = true;

        var panel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.Black,
        };

        const int logoSize = 168;
        const int logoGap = 20;

        var logo = new PictureBox
        {
            Width = logoSize,
            Height = logoSize,
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.Transparent,
        };
        // Centred against the form width: (520 - 168) / 2 = 176.
        logo.Left = (Width - logoSize) / 2;
        logo.Top = 28;

        var logoLoaded = false;
        try
        {
            var dir = AppPaths.ExecutableDirectory;
            // Names are tried in order. For each name, the executable folder is checked before the
            // Images subfolder, and the first file that exists is used.
            string[] names =
            {
                "cb-erp-pro-logo.png",
                "dorrevia-logo.png",
                "DorreVia SmartPOS Logo.png",
                "DorreVia SmartPOS Logo.jpg",
                "DorreVia SmartPOS Logo.jpeg",
            };
            string? path = null;
            foreach (var name in names)
            {
                foreach (var rel in new[] { name, Path.Combine("Images", name) })
                {
                    var candidate = Path.Combine(dir, rel);
                    if (File.Exists(candidate))
                    {
                        path = candidate;
                        break;
                    }
                }

                // The inner break only leaves the inner loop, so this check stops the search over
                // names once a file is found.
                if (path != null)
                    break;
            }

            if (!string.IsNullOrWhiteSpace(path))
            {
                // If reading the file fails and throws, the catch below keeps logoLoaded false, so
                // the text title and subtitle show instead.
                logo.Image = Image.FromFile(path);
                logoLoaded = true;
            }
        }
        catch
        {
            // Optional logo
        }

        // The title and subtitle are always added to the panel but are hidden when the logo
        // loaded.
        var title = new Label
        {
            Text = "GALRANIA ERP Pro",
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 22f, FontStyle.Bold),
            AutoSize = true,
            BackColor = Color.Transparent,
            Visible = !logoLoaded,
        };
        // Text centring has a 16-pixel minimum, so text wider than 488 pixels starts at 16 instead
        // of going past the left edge.
        title.Left = Math.Max(16, (Width - TextRenderer.MeasureText(title.Text, title.Font).Width) / 2);
        title.Top = 48;

        var sub = new Label
        {
            Text = "A DorreVia Product",
            ForeColor = Color.FromArgb(170, 190, 210),
            Font = new Font("Segoe UI", 11f, FontStyle.Regular),
            AutoSize = true,
            BackColor = Color.Transparent,
            Visible = !logoLoaded,
        };
        sub.Left = Math.Max(16, (Width - TextRenderer.MeasureText(sub.Text, sub.Font).Width) / 2);
        sub.Top = 96;

        // With a logo, the message sits 20 pixels under it: 28 + 168 + 20 = 216. Otherwise it goes
        // at 140, below the subtitle.
        var loadingTop = logoLoaded ? logo.Bottom + logoGap : 140;
        var loading = new Label
        {
            Text = "Loading, please wait...",
            ForeColor = Color.FromArgb(140, 150, 165),
            Font = new Font("Segoe UI", 10f, FontStyle.Italic),
            AutoSize = true,
            BackColor = Color.Transparent,
        };
        loading.Left = Math.Max(16, (Width - TextRenderer.MeasureText(loading.Text, loading.Font).Width) / 2);
        loading.Top = loadingTop;

        var footer = new Label
        {
            Text = "© dorrevia.in · A DorreVia Product",
            ForeColor = Color.FromArgb(120, 130, 145),
            Font = new Font("Segoe UI", 8.5f, FontStyle.Regular),
            AutoSize = true,
            BackColor = Color.Transparent,
        };
        footer.Left = Math.Max(16, (Width - TextRenderer.MeasureText(footer.Text, footer.Font).Width) / 2);
        // The footer is placed 40 pixels above the bottom edge: 360 - 40 = 320.
        footer.Top = Height - 40;

        if (logoLoaded)
            panel.Controls.Add(logo);
        panel.Controls.Add(title);
        panel.Controls.Add(sub);
        panel.Controls.Add(loading);
        panel.Controls.Add(footer);
        Controls.Add(panel);

        _closeTimer = new Timer { Interval = 5000 };
        _closeTimer.Tick += (_, _) =>
        {
            // The timer is stopped before Close so the tick cannot fire again.
            _closeTimer.Stop();
            Close();
        };
        // Starting the timer on Shown makes the five seconds count from when the window becomes
        // visible, not from construction.
        Shown += (_, _) => _closeTimer.Start();
    }
}
