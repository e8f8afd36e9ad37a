/*
 * Lets an admin edit a business's storefront text and visibility settings: a brand tagline, home
 * value tiles, the home hero with badges, shop hero lines, a shop trust strip, footer feature
 * tiles and header menu toggles. The constructor builds one text box or checkbox per setting and
 * keeps each in a list or key-indexed dictionary. LoadAsync fills those controls from the JSON
 * returned by GET "/ecomm/admin/appearance", and SaveAsync reads the same controls back into a
 * nested dictionary that it sends by PUT to the same path. LoadAsync runs when the form loads and
 * when Reload is clicked, so unsaved edits are overwritten by whatever the server returns.
 */
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;
using System.Windows.Forms;

namespace PelleVo.UI.Forms;

public sealed class EcommStorefrontContentForm : Form
{
    private readonly DorreViaApiClient _api;
    /// <summary>
    /// Each tuple is one value tile, in display order; index i is paired with the i-th element of
    /// the "valueProps" array on both load and save.
    /// </summary>
    private readonly List<(TextBox Title, TextBox Text, CheckBox Visible)> _props = [];
    private readonly List<(TextBox Label, TextBox Hint, CheckBox Visible)> _trust = [];
    private readonly List<(TextBox Title, TextBox Subtitle, CheckBox Visible)> _footerFeatures = [];
    /// <summary>
    /// MaxLength limits only what the user types; a longer tagline assigned from the server in
    /// LoadAsync is still shown in full and sent back unchanged except for trimming.
    /// </summary>
    private readonly TextBox _tagline = new()
    {
        BorderStyle = BorderStyle.FixedSingle,
        Width = 620,
        Height = 56,
        Multiline = true,
        ScrollBars = ScrollBars.Vertical,
        MaxLength = 200
    };
    /// <summary>
    /// Keyed by the HomeHeroFields keys, which become the JSON property names. The case-insensitive
    /// comparer affects only lookups in this dictionary, because LoadAsync matches JSON properties
    /// by exact name.
    /// </summary>
    private readonly Dictionary<string, TextBox> _homeHero = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Badges are stored separately from _homeHero but are saved and loaded as the "badges" array
    /// nested inside the "homeHero" object.
    /// </summary>
    private readonly List<(TextBox Label, CheckBox Visible)> _homeBadges = [];
    private readonly Dictionary<string, TextBox> _hero = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One checkbox per MenuKeys entry; its key is the property name under "menuVisibility".
    /// </summary>
    private readonly Dictionary<string, CheckBox> _menus = new(StringComparer.OrdinalIgnoreCase);
    private readonly Label _status = new() { AutoSize = true, Tag = "Welcome" };

    public EcommStorefrontContentForm(DorreViaApiClient api)
    {
        _api = api;
        Text = "Ecommerce Storefront Content";
        Width = 720;
        Height = 900;
        StartPosition = FormStartPosition.CenterParent;

        var content = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(14),
            Width = 680
        };

        content.Controls.Add(SectionLabel("Brand tagline"));
        content.Controls.Add(new Label
        {
            Text = "Shown under the logo on login, create account, verify email, header, and footer. Leave blank to hide.",
            AutoSize = true,
            ForeColor = SystemColors.GrayText,
            MaximumSize = new Size(620, 0),
            Margin = new Padding(0, 0, 0, 6)
        });
        content.Controls.Add(_tagline);

        content.Controls.Add(SectionLabel("Value prop tiles (home page)"));
        // The tile count is fixed at four, so extra tiles in the server's array are ignored on
        // load and only four are ever saved.
        for (var i = 0; i < 4; i++)
        {
            var title = new TextBox { BorderStyle = BorderStyle.FixedSingle, Width = 620, Height = 28 };
            var text = new TextBox
            {
                BorderStyle = BorderStyle.FixedSingle,
                Width = 620,
                Height = 56,
                Multiline = true,
                ScrollBars = ScrollBars.Vertical
            };
            var visible = new CheckBox { Text = "Visible", AutoSize = true, Checked = true };
            _props.Add((title, text, visible));
            content.Controls.Add(Card(
                CardTitle($"Tile {i + 1}"),
                FieldLabel("Title"),
                title,
                FieldLabel("Text"),
                text,
                visible));
        }

        content.Controls.Add(SectionLabel("Home hero text"));
        content.Controls.Add(new Label
        {
            Text = "Shown on home when no banner image is set. Use {brand} in the subline.",
            AutoSize = true,
            ForeColor = SystemColors.GrayText,
            MaximumSize = new Size(620, 0),
            Margin = new Padding(0, 0, 0, 6)
        });
        // Each field gets a caption, an optional grey hint and a text box pre-filled from
        // DefaultHomeHero, so a new business starts with usable copy before any load.
        foreach (var (key, label, hint) in HomeHeroFields)
        {
            content.Controls.Add(new Label
            {
                Text = label,
                AutoSize = true,
                Margin = new Padding(0, 6, 0, 2)
            });
            if (!string.IsNullOrWhiteSpace(hint))
            {
                content.Controls.Add(new Label
                {
                    Text = hint,
                    AutoSize = true,
                    ForeColor = SystemColors.GrayText,
                    Margin = new Padding(0, 0, 0, 2)
                });
            }

            // Only the "subtitle" key gets a taller multiline box; the other three are
            // single-line.
            var tb = new TextBox
            {
                BorderStyle = BorderStyle.FixedSingle,
                Width = 620,
                Height = key.Equals("subtitle", StringComparison.OrdinalIgnoreCase) ? 56 : 28,
                Multiline = key.Equals("subtitle", StringComparison.OrdinalIgnoreCase),
                Text = DefaultHomeHero.TryGetValue(key, out var dv) ? dv : ""
            };
            _homeHero[key] = tb;
            content.Controls.Add(tb);
        }

        content.Controls.Add(new Label
        {
            Text = "Trust badges under the CTAs (up to 4).",
            AutoSize = true,
            ForeColor = SystemColors.GrayText,
            Margin = new Padding(0, 8, 0, 4)
        });
        // DefaultHomeBadges[i] is read for i from 0 to 3, so the loop bound must stay within that
        // array's four entries.
        for (var i = 0; i < 4; i++)
        {
            var label = new TextBox { BorderStyle = BorderStyle.FixedSingle, Width = 620, Height = 28, Text = DefaultHomeBadges[i] };
            var visible = new CheckBox { Text = "Visible", AutoSize = true, Checked = true };
            _homeBadges.Add((label, visible));
            content.Controls.Add(Card(
                CardTitle($"Badge {i + 1}"),
                label,
                visible));
        }

        content.Controls.Add(SectionLabel("Shop hero text"));
        content.Controls.Add(new Label
        {
            Text = "Placeholders: {brand}, {category}, {q}. Eyebrow shows as Brand · suffix.",
            AutoSize = true,
            ForeColor = SystemColors.GrayText,
            MaximumSize = new Size(620, 0),
            Margin = new Padding(0, 0, 0, 6)
        });
        foreach (var (key, label, hint) in HeroFields)
        {
            content.Controls.Add(new Label
            {
                Text = label,
                AutoSize = true,
                Margin = new Padding(0, 6, 0, 2)
            });
            if (!string.IsNullOrWhiteSpace(hint))
            {
                content.Controls.Add(new Label
                {
                    Text = hint,
                    AutoSize = true,
                    ForeColor = SystemColors.GrayText,
                    Margin = new Padding(0, 0, 0, 2)
                });
            }

            // Keys containing "Subline" (defaultSubline, categorySubline, searchSubline) get a
            // 48-pixel multiline box; the other four stay single-line at 28 pixels.
            var tb = new TextBox
            {
                BorderStyle = BorderStyle.FixedSingle,
                Width = 620,
                Height = key.Contains("Subline", StringComparison.OrdinalIgnoreCase) ? 48 : 28,
                Multiline = key.Contains("Subline", StringComparison.OrdinalIgnoreCase),
                Text = DefaultHero.TryGetValue(key, out var dv) ? dv : ""
            };
            _hero[key] = tb;
            content.Controls.Add(tb);
        }

        content.Controls.Add(SectionLabel("Shop trust strip (shop page)"));
        content.Controls.Add(new Label
        {
            Text = "Three short label + hint pairs under the shop banner.",
            AutoSize = true,
            ForeColor = SystemColors.GrayText,
            Margin = new Padding(0, 0, 0, 6)
        });
        // The trust strip has no defaults, so its three label and hint boxes start empty and
        // checked until a load fills them.
        for (var i = 0; i < 3; i++)
        {
            var label = new TextBox { BorderStyle = BorderStyle.FixedSingle, Width = 620, Height = 28 };
            var hint = new TextBox { BorderStyle = BorderStyle.FixedSingle, Width = 620, Height = 28 };
            var visible = new CheckBox { Text = "Visible", AutoSize = true, Checked = true };
            _trust.Add((label, hint, visible));
            content.Controls.Add(Card(
                CardTitle($"Trust {i + 1}"),
                FieldLabel("Label"),
                label,
                FieldLabel("Hint"),
                hint,
                visible));
        }

        content.Controls.Add(SectionLabel("Footer features (above footer)"));
        content.Controls.Add(new Label
        {
            Text = "Shown after Free Shipping on web + mobile. Untick Visible or clear the title to hide a tile.",
            AutoSize = true,
            ForeColor = SystemColors.GrayText,
            MaximumSize = new Size(620, 0),
            Margin = new Padding(0, 0, 0, 6)
        });
        // The tile count follows DefaultFooterFeatures, which has four entries; the fourth has
        // blank text and so starts empty.
        for (var i = 0; i < DefaultFooterFeatures.Length; i++)
        {
            var title = new TextBox
            {
                BorderStyle = BorderStyle.FixedSingle,
                Width = 620,
                Height = 28,
                Text = DefaultFooterFeatures[i].Title,
                PlaceholderText = "e.g. Quality Assured"
            };
            var subtitle = new TextBox
            {
                BorderStyle = BorderStyle.FixedSingle,
                Width = 620,
                Height = 28,
                Text = DefaultFooterFeatures[i].Subtitle,
                PlaceholderText = "e.g. Checked Before Dispatch"
            };
            var visible = new CheckBox { Text = "Visible", AutoSize = true, Checked = true };
            _footerFeatures.Add((title, subtitle, visible));
            content.Controls.Add(Card(
                CardTitle($"Feature {i + 1}"),
                FieldLabel("Title"),
                title,
                FieldLabel("Subtitle"),
                subtitle,
                visible));
        }

        content.Controls.Add(SectionLabel("Header / menu visibility"));
        // Every menu starts checked, so a menu missing from the server's "menuVisibility" object
        // stays visible.
        foreach (var (key, label) in MenuKeys)
        {
            var cb = new CheckBox { Text = label, AutoSize = true, Checked = true, Margin = new Padding(0, 2, 0, 2) };
            _menus[key] = cb;
            content.Controls.Add(cb);
        }

        var save = new Button { Text = "Save", Tag = "Primary", AutoSize = true };
        var reload = new Button { Text = "Reload", AutoSize = true };
        var bottom = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 44,
            Padding = new Padding(12, 8, 12, 0)
        };
        bottom.Controls.Add(save);
        bottom.Controls.Add(reload);
        bottom.Controls.Add(_status);

        Controls.Add(DialogChromeHelper.CreateScrollHost(content, 56));
        Controls.Add(bottom);

        // Save and Reload await their work, so the handlers return only after the request and any
        // message box finish.
        save.Click += async (_, _) => await SaveAsync();
        reload.Click += async (_, _) => await LoadAsync();

        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        DialogChromeHelper.ApplyPopupWindowSize(this, 720, 900, 560, 700, true);
        // The first fetch happens on Load rather than in the constructor, so the defaults set
        // above are visible until the response arrives and replaces them.
        Load += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Static initializers run before any instance constructor, so the constructor can read these
    /// tables even though they are declared after it.
    /// </summary>
    private static readonly (string Title, string Subtitle)[] DefaultFooterFeatures =
    [
        ("Secure Payment", "100% Safe & Secure"),
        ("Easy Returns", "Hassle Free Returns"),
        ("24/7 Support", "Dedicated Support"),
        ("", "")
    ];

    /// <summary>
    /// Tuples of JSON key, caption and grey hint; an empty hint adds no hint label.
    /// </summary>
    private static readonly (string Key, string Label, string Hint)[] HomeHeroFields =
    [
        ("title", "Headline", ""),
        ("subtitle", "Subline", "Use {brand} for the business name"),
        ("ctaLabel", "Primary CTA", "e.g. Shop Now"),
        ("storyLabel", "Story CTA", "e.g. ▶ Our Story")
    ];

    private static readonly Dictionary<string, string> DefaultHomeHero = new(StringComparer.OrdinalIgnoreCase)
    {
        ["title"] = "Good for You, Good for Nature",
        ["subtitle"] = "Discover pure, organic essentials from {brand} — crafted for lasting beauty and health.",
        ["ctaLabel"] = "Shop Now",
        ["storyLabel"] = "▶ Our Story"
    };

    private static readonly string[] DefaultHomeBadges =
    [
        "Healthy Living",
        "Chemical Free",
        "Eco Friendly",
        "Cruelty Free"
    ];

    private static readonly (string Key, string Label, string Hint)[] HeroFields =
    [
        ("eyebrowSuffix", "Eyebrow after brand", "Shown as: Brand · <this text>"),
        ("defaultHeadline", "Default headline", "When no category/search"),
        ("defaultSubline", "Default subline", "Use {brand}"),
        ("categorySubline", "Category subline", "Use {category} and {brand}"),
        ("searchHeadline", "Search headline", ""),
        ("searchSubline", "Search subline", "Use {q}"),
        ("clearFiltersLabel", "Clear filters link", "e.g. View all products")
    ];

    private static readonly Dictionary<string, string> DefaultHero = new(StringComparer.OrdinalIgnoreCase)
    {
        ["eyebrowSuffix"] = "collection",
        ["defaultHeadline"] = "Shop",
        ["defaultSubline"] = "Browse the {brand} collection — curated picks for everyday enjoyment.",
        ["categorySubline"] = "Explore {category} from {brand} — scroll to discover more.",
        ["searchHeadline"] = "Search results",
        ["searchSubline"] = "Showing matches for “{q}”.",
        ["clearFiltersLabel"] = "View all products"
    };

    private static readonly (string Key, string Label)[] MenuKeys =
    [
        ("home", "Home"),
        ("categories", "Categories"),
        ("about", "About Us"),
        ("whyOrganic", "Why Organic?"),
        ("contact", "Contact Us"),
        ("shop", "Shop"),
        ("blog", "Blog")
    ];

    /// <summary>
    /// Stacks the given controls top to bottom in one auto-sized panel. Only text boxes have their
    /// margin replaced (4 pixels below); labels and checkboxes keep the margins they were created
    /// with.
    /// </summary>
    private static FlowLayoutPanel Card(params Control[] children)
    {
        var panel = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = new Padding(0, 4, 0, 10)
        };
        foreach (var child in children)
        {
            if (child is TextBox)
            {
                child.Margin = new Padding(0, 0, 0, 4);
            }

            panel.Controls.Add(child);
        }

        return panel;
    }

    private static Label CardTitle(string text) =>
        new()
        {
            Text = text,
            AutoSize = true,
            Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold),
            Margin = new Padding(0, 0, 0, 4)
        };

    private static Label FieldLabel(string text) =>
        new() { Text = text, AutoSize = true, Margin = new Padding(0, 2, 0, 2) };

    private static Label SectionLabel(string text) =>
        new()
        {
            Text = text,
            AutoSize = true,
            Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold),
            Margin = new Padding(0, 10, 0, 6)
        };

    /// <summary>
    /// Copies the server's appearance JSON into the controls, one section at a time. A section
    /// whose property is missing or of the wrong JSON kind is skipped, and its controls keep their
    /// current text, whether that is a default, an earlier load or an unsaved edit.
    /// </summary>
    private async Task LoadAsync()
    {
        // Sets the current session token on the client before each request.
        _api.SetBearerToken(SessionContext.BearerToken);
        var response = await _api.GetAsync("/ecomm/admin/appearance");
        // On failure the method returns before touching any field, so the form keeps showing what
        // it had and only the status line and a warning change.
        if (!response.Success || response.Data is not { } data)
        {
            _status.Text = response.Message ?? "Failed to load.";
            MessageBox.Show(this, response.Message ?? "Failed to load storefront content.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // A missing or non-string tagline clears the box instead of keeping the old text.
        _tagline.Text = data.TryGetProperty("tagline", out var tl) && tl.ValueKind == System.Text.Json.JsonValueKind.String
            ? tl.GetString() ?? ""
            : "";

        // Array elements fill tiles in order and stop after the fourth. If the server sends fewer,
        // the remaining tiles keep their current values; for example, two items update tiles 1 and
        // 2 only.
        if (data.TryGetProperty("valueProps", out var props) && props.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            var i = 0;
            foreach (var item in props.EnumerateArray())
            {
                if (i >= _props.Count)
                {
                    break;
                }

                // Unlike the hero sections, a missing "title" or "text" here blanks the box; it
                // does not restore a default.
                _props[i].Title.Text = item.TryGetProperty("title", out var t) ? t.GetString() ?? "" : "";
                _props[i].Text.Text = item.TryGetProperty("text", out var tx) ? tx.GetString() ?? "" : "";
                // A tile is unticked only when "visible" is the JSON literal false. A missing
                // property, true, null, 0 or a string all leave it ticked.
                _props[i].Visible.Checked = !item.TryGetProperty("visible", out var vis) || vis.ValueKind != System.Text.Json.JsonValueKind.False;
                i++;
            }
        }

        if (data.TryGetProperty("homeHero", out var home) && home.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            // A key that is missing or not a string falls back to its DefaultHomeHero text, so an
            // empty stored object shows the defaults rather than blanks.
            foreach (var (key, tb) in _homeHero)
            {
                if (home.TryGetProperty(key, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    tb.Text = v.GetString() ?? "";
                }
                else if (DefaultHomeHero.TryGetValue(key, out var d))
                {
                    tb.Text = d;
                }
            }

            // Badges are read only when "homeHero" is an object, and they follow the same
            // in-order, stop-at-four and false-only-hides rules as the value tiles.
            if (home.TryGetProperty("badges", out var badges) && badges.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                var i = 0;
                foreach (var item in badges.EnumerateArray())
                {
                    if (i >= _homeBadges.Count)
                    {
                        break;
                    }

                    _homeBadges[i].Label.Text = item.TryGetProperty("label", out var l) ? l.GetString() ?? "" : "";
                    _homeBadges[i].Visible.Checked = !item.TryGetProperty("visible", out var vis) || vis.ValueKind != System.Text.Json.JsonValueKind.False;
                    i++;
                }
            }
        }

        if (data.TryGetProperty("shopHero", out var hero) && hero.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            // Same default fallback as the home hero, using DefaultHero for the seven shop keys.
            foreach (var (key, tb) in _hero)
            {
                if (hero.TryGetProperty(key, out var val) && val.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    tb.Text = val.GetString() ?? "";
                }
                else if (DefaultHero.TryGetValue(key, out var d))
                {
                    tb.Text = d;
                }
            }
        }

        // Fills at most three trust entries; a missing label or hint blanks that box.
        if (data.TryGetProperty("shopTrust", out var trust) && trust.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            var i = 0;
            foreach (var item in trust.EnumerateArray())
            {
                if (i >= _trust.Count)
                {
                    break;
                }

                _trust[i].Label.Text = item.TryGetProperty("label", out var l) ? l.GetString() ?? "" : "";
                _trust[i].Hint.Text = item.TryGetProperty("hint", out var h) ? h.GetString() ?? "" : "";
                _trust[i].Visible.Checked = !item.TryGetProperty("visible", out var vis) || vis.ValueKind != System.Text.Json.JsonValueKind.False;
                i++;
            }
        }

        // Fills footer tiles in order, up to the number of tiles created from
        // DefaultFooterFeatures.
        if (data.TryGetProperty("footerFeatures", out var features) && features.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            var i = 0;
            foreach (var item in features.EnumerateArray())
            {
                if (i >= _footerFeatures.Count)
                {
                    break;
                }

                _footerFeatures[i].Title.Text = item.TryGetProperty("title", out var t) ? t.GetString() ?? "" : "";
                _footerFeatures[i].Subtitle.Text = item.TryGetProperty("subtitle", out var s) ? s.GetString() ?? "" : "";
                _footerFeatures[i].Visible.Checked = !item.TryGetProperty("visible", out var vis) || vis.ValueKind != System.Text.Json.JsonValueKind.False;
                i++;
            }
        }

        // Only menus named in the object are changed; a key the server omits keeps its current
        // checkbox state.
        if (data.TryGetProperty("menuVisibility", out var menus) && menus.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            foreach (var (key, cb) in _menus)
            {
                if (menus.TryGetProperty(key, out var v))
                {
                    // Any value other than JSON false ticks the menu, so "home": null or "home":
                    // "no" still shows it.
                    cb.Checked = v.ValueKind != System.Text.Json.JsonValueKind.False;
                }
            }
        }

        _status.Text = "Loaded.";
    }

    /// <summary>
    /// Builds the whole appearance payload from the current controls and replaces it on the server
    /// in one PUT. Every tile, badge and menu is sent, including hidden ones, so their text is kept
    /// alongside the visibility flags.
    /// </summary>
    private async Task SaveAsync()
    {
        // Each tile becomes a title/text/visible object with trimmed text, in the same order
        // LoadAsync reads them back.
        var valueProps = _props
            .Select(p => (object)new Dictionary<string, object?>
            {
                ["title"] = p.Title.Text.Trim(),
                ["text"] = p.Text.Text.Trim(),
                ["visible"] = p.Visible.Checked
            })
            .ToList();

        // The four hero keys come out as trimmed strings; the "badges" list is added to this same
        // dictionary next, so one "homeHero" object holds both.
        var homeHero = _homeHero.ToDictionary(
            kv => kv.Key,
            kv => (object?)kv.Value.Text.Trim());
        homeHero["badges"] = _homeBadges
            .Select(b => (object)new Dictionary<string, object?>
            {
                ["label"] = b.Label.Text.Trim(),
                ["visible"] = b.Visible.Checked
            })
            .ToList();

        var shopTrust = _trust
            .Select(t => (object)new Dictionary<string, object?>
            {
                ["label"] = t.Label.Text.Trim(),
                ["hint"] = t.Hint.Text.Trim(),
                ["visible"] = t.Visible.Checked
            })
            .ToList();

        var footerFeatures = _footerFeatures
            .Select(f => (object)new Dictionary<string, object?>
            {
                ["title"] = f.Title.Text.Trim(),
                ["subtitle"] = f.Subtitle.Text.Trim(),
                ["visible"] = f.Visible.Checked
            })
            .ToList();

        // Blank shop hero fields are sent as empty strings; the fallback to DefaultHero happens
        // only in LoadAsync, when a key is missing or not a string.
        var shopHero = _hero.ToDictionary(kv => kv.Key, kv => (object?)kv.Value.Text.Trim());
        var menus = _menus.ToDictionary(kv => kv.Key, kv => (object?)kv.Value.Checked);

        // The property names mirror the ones LoadAsync reads, so a save followed by a reload keeps
        // each value in place.
        var payload = new Dictionary<string, object?>
        {
            ["tagline"] = _tagline.Text.Trim(),
            ["valueProps"] = valueProps,
            ["homeHero"] = homeHero,
            ["shopTrust"] = shopTrust,
            ["footerFeatures"] = footerFeatures,
            ["shopHero"] = shopHero,
            ["menuVisibility"] = menus
        };

        _api.SetBearerToken(SessionContext.BearerToken);
        var response = await _api.PutJsonAsync("/ecomm/admin/appearance", payload);
        // On failure the status line is left as it was and the controls keep the user's edits so
        // they can retry.
        if (!response.Success)
        {
            MessageBox.Show(this, response.Message ?? "Save failed.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The form is not reloaded after a save, so any changes the server makes to the stored
        // values appear only after Reload.
        _status.Text = "Saved.";
        MessageBox.Show(this, "Storefront content saved for this business.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
}
