/*
 * Shows a scrollable list of software product cards built from a JSON catalog fetched over HTTP
 * when the form loads. LoadProductsAsync asks FetchCatalogAsync for the catalog, maps each array
 * item through MapProduct into a ProductRow, sorts the rows and builds one card per row with
 * BuildCard. The cards are also kept in _cards so that resizing the list can widen or narrow them
 * without rebuilding them. Card buttons open the product page or download link in the shell
 * browser, or show an enquiry dialog that can start a WhatsApp chat.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using PelleVo.ApiClient;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>
/// Loads the software product catalog from the API and renders one card per
/// software product.
/// </summary>
public sealed class SoftwareProductsForm : Form
{
    private const string WhatsAppNumber = "+91 90000 00000";
    private const string SalesEmail = "support@storefront.example";

    /// <summary>
    /// Hosts tried in this order; the first one that returns a successful catalog wins.
    /// </summary>
    private static readonly string[] ApiBases =
    {
        "https://www.storefront.example/shopAPI/",
        "https://storefront.example/shopAPI/",
    };

    private static readonly Color BrandBlue = Color.FromArgb(47, 100, 179);
    private static readonly Color BrandBlueDark = Color.FromArgb(13, 30, 77);
    private static readonly Color PageBg = Color.FromArgb(244, 246, 250);
    private static readonly Color CardBorder = Color.FromArgb(216, 222, 232);
    private static readonly Color MutedText = Color.FromArgb(100, 110, 130);

    /// <summary>Alternating card fills.</summary>
    private static readonly Color CardBgEven = Color.White;
    /// <summary>
    /// Odd-indexed cards (second, fourth, …) use these fills so neighbouring cards stand apart.
    /// </summary>
    private static readonly Color CardBgOdd = Color.FromArgb(232, 240, 250);
    private static readonly Color DescBgEven = Color.FromArgb(248, 250, 253);
    private static readonly Color DescBgOdd = Color.FromArgb(220, 232, 246);
    private static readonly Color AccentEven = Color.FromArgb(47, 100, 179);
    private static readonly Color AccentOdd = Color.FromArgb(20, 140, 120);

    /// <summary>
    /// Shared by every instance of the form; the 20-second timeout applies per request, so trying
    /// both hosts can take about 40 seconds before the error is shown.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(20),
    };

    /// <summary>
    /// Stacks cards vertically without wrapping; AutoScroll supplies the vertical scroll bar once
    /// the cards exceed the visible height.
    /// </summary>
    private readonly FlowLayoutPanel _list = new()
    {
        Dock = DockStyle.Fill,
        AutoScroll = true,
        WrapContents = false,
        FlowDirection = FlowDirection.TopDown,
        Padding = new Padding(16, 12, 16, 16),
        BackColor = PageBg,
    };

    private readonly Label _status = new()
    {
        AutoSize = true,
        Font = new Font("Segoe UI", 9f),
        ForeColor = MutedText,
        Text = "Loading products…",
        Padding = new Padding(4, 6, 0, 0),
    };

    /// <summary>
    /// The same panels as in _list.Controls, kept separately so RelayoutCardWidths walks only the
    /// cards.
    /// </summary>
    private readonly List<Panel> _cards = [];

    public SoftwareProductsForm()
    {
        Text = "DorreVia Products";
        Width = 1100;
        Height = 760;
        MinimumSize = new Size(800, 560);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = true;
        MaximizeBox = true;
        BackColor = PageBg;
        Font = new Font("Segoe UI", 9.5f);

        // Docked controls are laid out in reverse order of addition, so adding the list first and
        // the header last puts the header on top, the status bar under it and the list filling the
        // rest.
        var header = BuildHeader();
        header.Dock = DockStyle.Top;
        header.Height = 100;

        var statusBar = new Panel
        {
            Dock = DockStyle.Top,
            Height = 34,
            BackColor = PageBg,
            Padding = new Padding(20, 4, 20, 0),
        };
        statusBar.Controls.Add(_status);

        Controls.Add(_list);
        Controls.Add(statusBar);
        Controls.Add(header);

        // The page colours and header chrome are assigned after the theme call, so the values
        // below are what the form ends with whatever the theme set.
        ThemeEngine.ApplyTheme(this, Services.SessionContext.CurrentTheme);
        BackColor = PageBg;
        _list.BackColor = PageBg;
        statusBar.BackColor = PageBg;
        ApplyHeaderChrome(header);
        _list.Resize += (_, _) => RelayoutCardWidths();
        // ConfigureAwait(true) keeps the continuation on the UI thread, which LoadProductsAsync
        // needs because it updates controls after awaiting.
        Load += async (_, _) => await LoadProductsAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Title label gets white text, other header labels a light blue-grey; every child gets the
    /// dark header background.
    /// </summary>
    private static void ApplyHeaderChrome(Panel header)
    {
        header.BackColor = BrandBlueDark;
        foreach (Control child in header.Controls)
        {
            child.BackColor = BrandBlueDark;
            if (child is Label label)
            {
                label.ForeColor = string.Equals(label.Name, "HeaderTitle", StringComparison.OrdinalIgnoreCase)
                    ? Color.White
                    : Color.FromArgb(220, 228, 240);
            }
        }
    }

    private Panel BuildHeader()
    {
        var header = new Panel
        {
            BackColor = BrandBlueDark,
            Padding = new Padding(20, 18, 20, 14),
        };

        var title = new Label
        {
            AutoSize = false,
            Location = new Point(20, 16),
            Size = new Size(860, 36),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            Font = new Font("Segoe UI Semibold", 16f, FontStyle.Bold),
            ForeColor = Color.White,
            BackColor = BrandBlueDark,
            Text = "DorreVia Products",
            TextAlign = ContentAlignment.MiddleLeft,
            Name = "HeaderTitle",
            Tag = "KeepForeColor",
        };

        var subtitle = new Label
        {
            AutoSize = false,
            Location = new Point(20, 54),
            Size = new Size(860, 28),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            Font = new Font("Segoe UI", 9.5f),
            ForeColor = Color.FromArgb(220, 228, 240),
            BackColor = BrandBlueDark,
            Text = "Business software from storefront.example — enquire for a demo or open the product page.",
            TextAlign = ContentAlignment.MiddleLeft,
            Name = "HeaderSubtitle",
            Tag = "KeepForeColor",
        };

        header.Controls.Add(title);
        header.Controls.Add(subtitle);
        // Keeps both labels 20 pixels in from each side, never narrower than 400; e.g. a
        // 1084-pixel client width gives labels 1044 wide.
        header.Resize += (_, _) =>
        {
            var w = Math.Max(400, header.ClientSize.Width - 40);
            title.Width = w;
            subtitle.Width = w;
        };

        return header;
    }

    /// <summary>
    /// Clears any previous cards first, so calling it again replaces the list rather than appending
    /// to it.
    /// </summary>
    private async Task LoadProductsAsync()
    {
        _status.Text = "Loading products…";
        _list.Controls.Clear();
        _cards.Clear();
        FormBusy.Enter(this, "Loading…", isPrimary: true);
        try
        {
            // The awaited document is owned here and disposed at the end of the try block; only
            // its root "data" array is read.
            using var doc = await FetchCatalogAsync().ConfigureAwait(true);
            if (!doc.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array)
            {
                _status.Text = "No products returned.";
                return;
            }

            // Items without a name are dropped. A missing display order maps to 0, so unordered
            // items sort before any with positive orders, and ties fall back to a case-insensitive
            // name order.
            var rows = data.EnumerateArray()
                .Select(MapProduct)
                .Where(p => !string.IsNullOrWhiteSpace(p.Name))
                .OrderBy(p => p.DisplayOrder)
                .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (rows.Count == 0)
            {
                _status.Text = "No software products are available right now.";
                return;
            }

            _status.Text = $"{rows.Count} product{(rows.Count == 1 ? "" : "s")} from storefront.example";

            // Suspending layout while adding cards avoids a reflow for each card;
            // ResumeLayout(true) then lays them out once.
            _list.SuspendLayout();
            var cardWidth = ResolveCardWidth();
            for (var i = 0; i < rows.Count; i++)
            {
                var card = BuildCard(rows[i], cardWidth, alternate: i % 2 == 1);
                _cards.Add(card);
                _list.Controls.Add(card);
            }

            _list.ResumeLayout(true);
            // Called after layout because the scroll bar may only appear once all cards are added,
            // which narrows the width ResolveCardWidth returns.
            RelayoutCardWidths();
        }
        catch (Exception ex)
        {
            FormBusy.Exit(this);
            _status.Text = "Could not load products.";
            MessageBox.Show(
                this,
                "Unable to load DorreVia software products.\r\n\r\n" + ex.Message,
                Text,
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
        finally
        {
            FormBusy.Exit(this);
        }
    }

    /// <summary>
    /// Example: a 1068-pixel client width minus 32 pixels of padding minus 8 gives 1028, minus the
    /// scroll bar width (e.g. 17) gives 1011; anything below 680 is raised to 680, so narrow
    /// windows scroll sideways instead.
    /// </summary>
    private int ResolveCardWidth()
    {
        var width = _list.ClientSize.Width - _list.Padding.Horizontal - 8;
        if (_list.VerticalScroll.Visible)
        {
            width -= SystemInformation.VerticalScrollBarWidth;
        }

        return Math.Max(680, width);
    }

    private void RelayoutCardWidths()
    {
        // Before the first load, or when the load found nothing, there is nothing to resize.
        if (_cards.Count == 0)
        {
            return;
        }

        var width = ResolveCardWidth();
        _list.SuspendLayout();
        foreach (var card in _cards)
        {
            // Only cards whose width actually changed are touched. MinimumSize is set before
            // Width, because a MinimumSize left at the old width would block any shrink.
            if (card.Width != width)
            {
                card.MinimumSize = new Size(width, card.Height);
                card.Width = width;
                ResizeCardChildren(card, width);
            }
        }

        _list.ResumeLayout(true);
    }

    /// <summary>
    /// Children are found by their Tag values set in BuildCard; the type badge carries no tag and
    /// keeps its auto size.
    /// </summary>
    private static void ResizeCardChildren(Panel card, int cardWidth)
    {
        // Inner width leaves 36 pixels for the card padding and left accent stripe, with a floor
        // of 400.
        var inner = Math.Max(400, cardWidth - 36);
        foreach (Control child in card.Controls)
        {
            if (child is Label { Tag: "CardStretch" } lbl)
            {
                lbl.Width = inner;
            }
            else if (child is TextBox { Tag: "CardDesc" } desc)
            {
                desc.Width = inner;
            }
            else if (child is FlowLayoutPanel { Tag: "CardButtons" } buttons)
            {
                buttons.Width = inner;
            }
        }
    }

    /// <summary>
    /// Tries each base URL in turn and returns the first parsed document whose "success" property
    /// is JSON true; the caller must dispose it.
    /// </summary>
    private static async Task<JsonDocument> FetchCatalogAsync()
    {
        Exception? lastError = null;

        // A base URL in the settings file replaces the fixed hosts.
        var configured = AppConfiguration.GetSoftwareProductsBaseUrl();
        // An empty configured value means the fixed host list is used.
        foreach (var baseUrl in configured.Length > 0 ? new[] { configured } : ApiBases)
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, baseUrl + "software-products.php?all=1");
                req.Headers.TryAddWithoutValidation("Accept", "application/json");

                // ConfigureAwait(false) is fine here because this method touches no controls; the
                // caller's own await returns to the UI thread.
                using var resp = await Http.SendAsync(req).ConfigureAwait(false);
                // A non-success HTTP status throws, is caught below and moves on to the next host.
                resp.EnsureSuccessStatusCode();

                var raw = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                var doc = JsonDocument.Parse(raw);
                if (doc.RootElement.TryGetProperty("success", out var success)
                    && success.ValueKind == JsonValueKind.True)
                {
                    return doc;
                }

                // A parsed body without "success": true is disposed here, since it is not
                // returned, and counts as a failure for this host.
                doc.Dispose();
                throw new InvalidOperationException("Software products request failed.");
            }
            catch (Exception ex)
            {
                lastError = ex;
            }
        }

        // Rethrows the last host's failure so the caller's message shows why the final attempt
        // failed.
        throw lastError ?? new InvalidOperationException("Unable to fetch software products.");
    }

    private static ProductRow MapProduct(JsonElement el)
    {
        // Returns the first key whose value is a string that is non-empty after trimming; numbers
        // or nulls under a key are skipped rather than converted.
        static string S(JsonElement e, string[] keys)
        {
            foreach (var key in keys)
            {
                if (e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String)
                {
                    var text = (v.GetString() ?? "").Trim();
                    if (text.Length > 0)
                    {
                        return text;
                    }
                }
            }

            return "";
        }

        // Takes the first key whose value fits in an int; missing or non-numeric values give 0.
        static int I(JsonElement e, string[] keys)
        {
            foreach (var key in keys)
            {
                if (e.TryGetProperty(key, out var v) && v.TryGetInt32(out var n))
                {
                    return n;
                }
            }

            return 0;
        }

        // Accepts JSON booleans, numbers (non-zero is true) and the strings "true"/"false"; a
        // string like "1" falls back, since bool.TryParse rejects it.
        static bool B(JsonElement e, string key, bool fallback)
        {
            if (!e.TryGetProperty(key, out var v))
            {
                return fallback;
            }

            return v.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Number => v.TryGetInt32(out var n) && n != 0,
                JsonValueKind.String when bool.TryParse(v.GetString(), out var b) => b,
                _ => fallback,
            };
        }

        var name = S(el, new[] { "app_name", "appName" });
        var desc = S(el, new[] { "short_description", "shortDescription" });
        // The long description is used only when no short one exists, with HTML tags removed
        // first.
        if (string.IsNullOrWhiteSpace(desc))
        {
            desc = StripHtml(S(el, new[] { "description" }));
        }

        // Truncate also collapses runs of whitespace, so text from StripHtml ends up
        // single-spaced.
        desc = Truncate(desc, 320);

        var pageUrl = NormalizeUrl(S(el, new[] { "website_url", "websiteUrl" }));
        var slug = S(el, new[] { "seo_slug", "slug" });
        // A product with no website link gets a page URL built from its slug; if there is no slug
        // either, one is made from the name and id, e.g. name "Stock Manager" with id 7 becomes
        // "stock-manager-7".
        if (string.IsNullOrWhiteSpace(pageUrl))
        {
            if (string.IsNullOrWhiteSpace(slug))
            {
                slug = Slugify(name + "-" + I(el, new[] { "id" }));
            }

            pageUrl = "https://www.storefront.example/software/" + slug + "/";
        }

        // The visit button defaults to shown and the download button to hidden when the flags are
        // absent.
        return new ProductRow(
            Name: name,
            Description: desc,
            TypeLabel: S(el, new[] { "app_type_label", "app_type", "appType" }),
            PageUrl: pageUrl,
            DownloadUrl: NormalizeUrl(S(el, new[] { "download_url", "downloadUrl" })),
            ShowVisit: B(el, "show_visit_button", true),
            ShowDownload: B(el, "show_download_button", false),
            DisplayOrder: I(el, new[] { "display_order", "displayOrder" }));
    }

    /// <summary>
    /// Builds a fixed-height card with absolutely placed children: title at y 16, type badge at 52,
    /// description box from 82 to 162 and the button row from 176 to 212, inside the 228-pixel
    /// height.
    /// </summary>
    private Panel BuildCard(ProductRow product, int cardWidth, bool alternate)
    {
        var inner = Math.Max(400, cardWidth - 36);
        var bgPrimary = alternate ? CardBgOdd : CardBgEven;
        var bgSecondary = alternate ? DescBgOdd : DescBgEven;
        var accent = alternate ? AccentOdd : AccentEven;

        // The height never changes; only the width follows the list through RelayoutCardWidths.
        const int cardHeight = 228;
        var card = new Panel
        {
            Width = cardWidth,
            Height = cardHeight,
            MinimumSize = new Size(cardWidth, cardHeight),
            Margin = new Padding(0, 0, 0, 12),
            BackColor = bgPrimary,
            BorderStyle = BorderStyle.FixedSingle,
            Padding = new Padding(16, 16, 16, 14),
            Tag = "SoftwareProductCard",
        };

        var title = new Label
        {
            AutoSize = false,
            Location = new Point(22, 16),
            Size = new Size(Math.Max(360, inner - 6), 32),
            Font = new Font("Segoe UI Semibold", 12f, FontStyle.Bold),
            ForeColor = BrandBlueDark,
            BackColor = bgPrimary,
            Text = product.Name,
            TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = true,
            Tag = "CardStretch",
        };

        var typeBadgeBg = alternate
            ? Color.FromArgb(214, 240, 232)
            : Color.FromArgb(232, 240, 252);
        var typeBadge = new Label
        {
            AutoSize = true,
            Location = new Point(22, 52),
            Font = new Font("Segoe UI", 8f, FontStyle.Bold),
            ForeColor = accent,
            BackColor = typeBadgeBg,
            Padding = new Padding(8, 4, 8, 4),
            Text = string.IsNullOrWhiteSpace(product.TypeLabel)
                ? ""
                : product.TypeLabel.Trim().ToUpperInvariant(),
            Visible = !string.IsNullOrWhiteSpace(product.TypeLabel),
        };

        // A borderless read-only TextBox lets long descriptions be selected and wrap within the
        // fixed 80-pixel height.
        var description = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            BorderStyle = BorderStyle.None,
            Location = new Point(22, 82),
            Size = new Size(Math.Max(360, inner - 6), 80),
            Font = new Font("Segoe UI", 9.5f),
            ForeColor = Color.FromArgb(70, 82, 100),
            BackColor = bgSecondary,
            TabStop = false,
            Cursor = Cursors.Default,
            Text = string.IsNullOrWhiteSpace(product.Description)
                ? "No description available."
                : product.Description,
            Tag = "CardDesc",
            Padding = new Padding(8, 8, 8, 8),
        };

        var buttonsRow = new FlowLayoutPanel
        {
            AutoSize = false,
            WrapContents = false,
            FlowDirection = FlowDirection.LeftToRight,
            Location = new Point(22, 176),
            Size = new Size(Math.Max(360, inner - 6), 36),
            BackColor = bgPrimary,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            Tag = "CardButtons",
        };

        // The enquiry button is on every card; the other two depend on the product's flags and on
        // having a URL.
        var enquireButton = MakeButton("Enquire / Get demo", primary: true, accent);
        enquireButton.Click += (_, _) => ShowEnquiry(product);
        buttonsRow.Controls.Add(enquireButton);

        if (product.ShowVisit && !string.IsNullOrWhiteSpace(product.PageUrl))
        {
            var visitButton = MakeButton("Visit page", primary: false, accent, secondaryBg: bgPrimary);
            visitButton.Click += (_, _) => OpenUrl(product.PageUrl);
            buttonsRow.Controls.Add(visitButton);
        }

        if (product.ShowDownload && !string.IsNullOrWhiteSpace(product.DownloadUrl))
        {
            var downloadButton = MakeButton("Download", primary: false, accent, secondaryBg: bgPrimary);
            downloadButton.Click += (_, _) => OpenUrl(product.DownloadUrl);
            buttonsRow.Controls.Add(downloadButton);
        }

        card.Controls.Add(title);
        // An empty type label leaves the badge out of the card entirely.
        if (typeBadge.Visible)
        {
            card.Controls.Add(typeBadge);
        }

        card.Controls.Add(description);
        card.Controls.Add(buttonsRow);
        // Paints a 5-pixel accent stripe down the left edge and a one-pixel border; the pen and
        // brush are created and disposed on each paint.
        card.Paint += (_, e) =>
        {
            using var accentBrush = new SolidBrush(accent);
            e.Graphics.FillRectangle(accentBrush, 0, 0, 5, card.Height);
            using var borderPen = new Pen(CardBorder);
            e.Graphics.DrawRectangle(borderPen, 0, 0, card.Width - 1, card.Height - 1);
        };

        return card;
    }

    /// <summary>
    /// Primary buttons are 168 wide and filled with the accent colour without a border; others are
    /// 110 wide, bordered, and take the card background when one is given.
    /// </summary>
    private static Button MakeButton(
        string text,
        bool primary,
        Color accent,
        Color? secondaryBg = null)
    {
        var b = new Button
        {
            Text = text,
            AutoSize = false,
            Size = new Size(primary ? 168 : 110, 32),
            Margin = new Padding(0, 0, 10, 0),
            FlatStyle = FlatStyle.Flat,
            Cursor = Cursors.Hand,
            Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold),
            UseVisualStyleBackColor = false,
            Tag = "CompactActionButton",
        };
        b.FlatAppearance.BorderSize = primary ? 0 : 1;

        if (primary)
        {
            b.BackColor = accent;
            b.ForeColor = Color.White;
            b.FlatAppearance.BorderColor = accent;
        }
        else
        {
            b.BackColor = secondaryBg ?? Color.White;
            b.ForeColor = BrandBlueDark;
            b.FlatAppearance.BorderColor = CardBorder;
        }

        return b;
    }

    /// <summary>
    /// Yes opens a WhatsApp chat with a prefilled message, No opens the product page when there is
    /// one, and Cancel does nothing.
    /// </summary>
    private void ShowEnquiry(ProductRow product)
    {
        var message =
            $"Interested in {product.Name}?\r\n\r\n" +
            $"WhatsApp: {WhatsAppNumber}\r\n" +
            $"Email: {SalesEmail}\r\n" +
            (string.IsNullOrWhiteSpace(product.PageUrl) ? "" : "Website: " + product.PageUrl);

        var result = MessageBox.Show(
            this,
            message + "\r\n\r\nOpen WhatsApp enquiry now?",
            "Enquire / Get demo",
            MessageBoxButtons.YesNoCancel,
            MessageBoxIcon.Information);

        if (result == DialogResult.Yes)
        {
            // The chat URL needs the phone number as digits only, so spaces and the plus sign are
            // removed.
            var digits = new string(WhatsAppNumber.Where(char.IsDigit).ToArray());
            // Escaping keeps spaces, punctuation and any characters in the product name valid
            // inside the query string.
            var text = Uri.EscapeDataString("Hello! I'm interested in " + product.Name + ". Please share pricing and more details.");
            OpenUrl($"https://wa.me/{digits}?text={text}");
        }
        else if (result == DialogResult.No && !string.IsNullOrWhiteSpace(product.PageUrl))
        {
            OpenUrl(product.PageUrl);
        }
    }

    private static void OpenUrl(string? url)
    {
        var normalized = NormalizeUrl(url);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return;
        }

        try
        {
            // UseShellExecute makes the operating system open the URL with its default handler;
            // without it Process.Start would try to run the URL as a program.
            Process.Start(new ProcessStartInfo
            {
                FileName = normalized,
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            // Shown without an owner window because this method is static and has no form to pass.
            MessageBox.Show(
                "Could not open link:\r\n" + ex.Message,
                "DorreVia Products",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
    }

    private static string NormalizeUrl(string? url)
    {
        var value = (url ?? "").Trim();
        if (value.Length == 0)
        {
            return "";
        }

        if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return value;
        }

        if (value.StartsWith("//", StringComparison.Ordinal))
        {
            return "https:" + value;
        }

        return "https://" + value.TrimStart('/');
    }

    private static string StripHtml(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "";
        }

        // Each tag becomes a space so words on either side of a tag don't run together; only the
        // non-breaking space entity is decoded.
        var text = Regex.Replace(value, "<[^>]*>", " ");
        return text.Replace("&nbsp;", " ")
            .Replace("\r", " ")
            .Replace("\n", " ")
            .Trim();
    }

    private static string Truncate(string? value, int max)
    {
        var text = Regex.Replace(value ?? "", @"\s+", " ").Trim();
        if (text.Length <= max)
        {
            return text;
        }

        // Keeps max − 1 characters and appends an ellipsis, so the result never exceeds max; e.g.
        // 400 characters with max 320 become at most 319 characters plus "…".
        return text[..Math.Max(0, max - 1)].TrimEnd() + "…";
    }

    private static string Slugify(string? value)
    {
        var text = (value ?? "").ToLowerInvariant();
        // Any run of characters outside a–z and 0–9, including non-ASCII letters, becomes one
        // hyphen; if nothing is left the slug is "product".
        text = Regex.Replace(text, @"[^a-z0-9]+", "-").Trim('-');
        return string.IsNullOrWhiteSpace(text) ? "product" : text;
    }

    /// <summary>
    /// Holds one mapped catalog item; strings are trimmed or empty, never null, because
    /// MapProduct's readers return "" when a key is missing.
    /// </summary>
    private sealed record ProductRow(
        string Name,
        string Description,
        string TypeLabel,
        string PageUrl,
        string DownloadUrl,
        bool ShowVisit,
        bool ShowDownload,
        int DisplayOrder
    );
}
