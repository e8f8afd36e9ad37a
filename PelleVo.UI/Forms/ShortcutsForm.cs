/*
 * Shows keyboard shortcut groups as stacked cards under a coloured header. The header takes the
 * session theme's accent colour when set. The parameterless constructor loads every group from the
 * catalog, including the help shortcut. Cards go into a top-down FlowLayoutPanel inside an
 * auto-scrolling panel, and their width is recomputed whenever that panel resizes and once more
 * when the form is first shown. The session theme is applied last, after which the header and
 * label colours are set again so they stay as built.
 */
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

public sealed class ShortcutsForm : Form
{
    /// <summary>
    /// Fixed palette for the page surface, card background, key chips, muted description text and
    /// group titles.
    /// </summary>
    private static readonly Color Surface = Color.FromArgb(248, 250, 252);
    private static readonly Color CardBack = Color.White;
    private static readonly Color KeyChipBack = Color.FromArgb(238, 242, 255);
    private static readonly Color KeyChipFore = Color.FromArgb(30, 64, 175);
    private static readonly Color Muted = Color.FromArgb(100, 116, 139);
    private static readonly Color TitleFore = Color.FromArgb(15, 23, 42);

    public ShortcutsForm()
        : this(ShortcutHelpCatalog.AllGroups(includeHelpShortcut: true), "Keyboard shortcuts")
    {
    }

    public ShortcutsForm(IReadOnlyList<ShortcutHelpGroup> groups, string title)
    {
        Text = title;
        Width = 720;
        Height = 640;
        MinimumSize = new Size(560, 420);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Surface;

        // Default accent colour, replaced when the current theme supplies a non-blank primary
        // button hex value. Any exception while reading or parsing it keeps the default.
        var accent = Color.FromArgb(37, 99, 235);
        try
        {
            var hex = SessionContext.CurrentTheme?.PrimaryButtonColor;
            if (!string.IsNullOrWhiteSpace(hex))
                accent = ThemeEngine.FromHex(hex);
        }
        catch
        {
            // default accent
        }

        var header = new Panel
        {
            Dock = DockStyle.Top,
            Height = 72,
            BackColor = accent,
            Padding = new Padding(20, 14, 20, 14)
        };

        var lblTitle = new Label
        {
            Text = title,
            Dock = DockStyle.Top,
            Height = 28,
            Font = new Font("Segoe UI Semibold", 16F, FontStyle.Bold),
            ForeColor = Color.White,
            BackColor = Color.Transparent,
            Tag = "KeepForeColor"
        };
        var lblSub = new Label
        {
            Text = "Keys available in GALRANIA ERP Pro. Screen-specific keys appear when that screen is open.",
            Dock = DockStyle.Top,
            Height = 22,
            Font = new Font("Segoe UI", 9F),
            ForeColor = Color.FromArgb(226, 232, 240),
            BackColor = Color.Transparent,
            Tag = "KeepForeColor"
        };
        // Top-docked controls added later are laid out first, so lblTitle ends up above lblSub. In
        // the same way, header is added after scroll and docks at the top while scroll fills the
        // rest.
        header.Controls.Add(lblSub);
        header.Controls.Add(lblTitle);

        var scroll = new Panel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            BackColor = Surface,
            Padding = new Padding(16, 12, 16, 16)
        };

        // The initial width comes from scroll's client size at construction, before the form is
        // laid out, and is corrected by the Resize and Shown handlers.
        var stack = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Width = scroll.ClientSize.Width - 40,
            BackColor = Surface,
            Padding = new Padding(0)
        };

        scroll.Resize += (_, _) =>
        {
            // Leaves room for a vertical scrollbar plus 28 pixels of padding, with a floor of 320.
            // For example, a 704-pixel client area with a 17-pixel scrollbar gives 704 − 17 − 28 =
            // 659. Every card is then stretched to the stack's client width so all cards line up.
            stack.Width = Math.Max(320, scroll.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 28);
            foreach (Control c in stack.Controls)
                c.Width = stack.ClientSize.Width;
        };

        foreach (var group in groups)
        {
            stack.Controls.Add(BuildGroupCard(group, accent));
        }

        scroll.Controls.Add(stack);
        Controls.Add(scroll);
        Controls.Add(header);

        // Repeats the sizing once the form is shown and its final client size is known.
        Shown += delegate
        {
            stack.Width = Math.Max(320, scroll.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 28);
            foreach (Control c in stack.Controls)
                c.Width = stack.ClientSize.Width;
        };

        // The header background and label colours are assigned again after the theme is applied,
        // so the header keeps the accent and white text whatever the theme set.
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        header.BackColor = accent;
        lblTitle.ForeColor = Color.White;
        lblSub.ForeColor = Color.FromArgb(226, 232, 240);
    }

    /// <summary>
    /// Builds one card: a white auto-sizing panel whose Paint handler draws a 1-pixel border and a
    /// 3-pixel accent stripe on its left edge. It creates and disposes both pens on each paint.
    /// </summary>
    private static Control BuildGroupCard(ShortcutHelpGroup group, Color accent)
    {
        var card = new Panel
        {
            BackColor = CardBack,
            Margin = new Padding(0, 0, 0, 12),
            Padding = new Padding(14, 12, 14, 10),
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            MinimumSize = new Size(400, 40)
        };
        card.Paint += (_, e) =>
        {
            using var pen = new Pen(Color.FromArgb(226, 232, 240));
            e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1);
            using var accentPen = new Pen(accent, 3);
            e.Graphics.DrawLine(accentPen, 0, 0, 0, card.Height);
        };

        var inner = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            ColumnCount = 2,
            BackColor = CardBack,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        // The key column is a fixed 140 pixels and the description column takes the remaining
        // width.
        inner.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140));
        inner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        var title = new Label
        {
            Text = group.Title,
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 11F, FontStyle.Bold),
            ForeColor = TitleFore,
            Margin = new Padding(4, 0, 4, 10),
            Padding = Padding.Empty
        };
        inner.Controls.Add(title, 0, 0);
        inner.SetColumnSpan(title, 2);

        // Items start at row 1 because row 0 holds the group title, which spans both columns. Each
        // item adds an auto-size row with a key chip on the left and its description on the right.
        var row = 1;
        foreach (var item in group.Items)
        {
            inner.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            var keyLabel = new Label
            {
                Text = item.Key,
                AutoSize = true,
                Font = new Font("Segoe UI Semibold", 9F, FontStyle.Bold),
                ForeColor = KeyChipFore,
                BackColor = KeyChipBack,
                Padding = new Padding(8, 4, 8, 4),
                Margin = new Padding(4, 2, 10, 4),
                Tag = "KeepForeColor"
            };
            var descLabel = new Label
            {
                Text = item.Description,
                AutoSize = true,
                Font = new Font("Segoe UI", 9.5F),
                ForeColor = Muted,
                Margin = new Padding(0, 4, 4, 4),
                Anchor = AnchorStyles.Left
            };
            inner.Controls.Add(keyLabel, 0, row);
            inner.Controls.Add(descLabel, 1, row);
            row++;
        }

        card.Controls.Add(inner);
        return card;
    }
}
