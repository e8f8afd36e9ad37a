/*
 * Status-bar label that paints a coloured dot and a caption showing whether the configured API
 * base URL points online or locally. AutoSize is off, so its size is set from the measured caption
 * at construction and again on each font change; sizing and painting re-read IsOnline every time.
 */
using System.Drawing;
using PelleVo.ApiClient;

namespace PelleVo.UI.Helpers;

internal sealed class ApiEnvironmentStatusLabel : ToolStripStatusLabel
{
    public ApiEnvironmentStatusLabel()
    {
        AutoSize = false;
        Spring = false;
        Margin = new Padding(10, 0, 6, 0);
        Text = Caption;
        ApplySize();
    }

    /// <summary>
    /// Online only when the configured base URL contains "dorrevia.in"; a null URL counts as local.
    /// </summary>
    public static bool IsOnline =>
        (AppConfiguration.GetApiBaseUrl() ?? "")
        .Contains("dorrevia.in", StringComparison.OrdinalIgnoreCase);

    public static string Caption =>
        IsOnline ? "Dorrevia.in Online" : "Dorrevia Local";

    private static Color BallColor =>
        IsOnline
            ? Color.FromArgb(34, 170, 70)
            : Color.FromArgb(210, 45, 45);

    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        ApplySize();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

        const int ballSize = 10;
        // The dot is vertically centred, so at Height 22 its top is (22 - 10) / 2 = 6; on a label
        // shorter than the dot it is clamped to 0.
        var ballTop = Math.Max(0, (Height - ballSize) / 2);
        using (var brush = new SolidBrush(BallColor))
            g.FillEllipse(brush, 0, ballTop, ballSize, ballSize);

        // The text starts 16 px in, after the 10 px dot and a 6 px gap, and its width is clamped
        // at 0.
        var textRect = new Rectangle(ballSize + 6, 0, Math.Max(0, Width - ballSize - 6), Height);
        TextRenderer.DrawText(
            g,
            Caption,
            Font,
            textRect,
            ForeColor,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
    }

    public override Size GetPreferredSize(Size constrainingSize)
    {
        var font = Font ?? SystemFonts.StatusFont;
        var measured = TextRenderer.MeasureText(Caption, font);
        // Adds 22 px to the text width to cover the 16 px dot and gap plus slack, and keeps the
        // height at least 22.
        return new Size(measured.Width + 22, Math.Max(measured.Height + 4, 22));
    }

    private void ApplySize()
    {
        var preferred = GetPreferredSize(Size.Empty);
        Size = preferred;
        Width = preferred.Width;
    }
}
