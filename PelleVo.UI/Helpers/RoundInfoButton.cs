using System.Drawing.Drawing2D;

namespace PelleVo.UI.Helpers;

/// <summary>A small round "i" button that opens a screen's help.</summary>
public sealed class RoundInfoButton : Button
{
    public RoundInfoButton()
    {
        Size = new Size(26, 26);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        BackColor = Color.FromArgb(37, 99, 235);
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 9f, FontStyle.Bold);
        Text = "i";
        Cursor = Cursors.Hand;
        Tag = "KeepForeColor";
    }

    protected override void OnResize(EventArgs e)
    {
        // The clip region is rebuilt at each size so the button stays a circle of its current
        // size.
        base.OnResize(e);
        using var path = new GraphicsPath();
        path.AddEllipse(0, 0, Width, Height);
        Region = new Region(path);
    }
}
