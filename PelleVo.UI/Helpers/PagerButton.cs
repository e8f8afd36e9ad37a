/*
 * Button for listing pagers that turns on user-painted, double-buffered styles. It paints through
 * ThemeEngine when UseGradientPaint is true and through standard Button painting otherwise.
 */
using System.Windows.Forms;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Helpers;

/// <summary>Listing pager button — standard WinForms paint unless gradient theme flag set.</summary>
internal sealed class PagerButton : Button
{
    internal bool UseGradientPaint { get; set; }

    public PagerButton()
    {
        Tag = "PagerButton";
        SetStyle(
            ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer,
            true);
    }

    protected override void OnPaint(PaintEventArgs pevent)
    {
        // The flag is read on every paint, so a change shows at the next repaint.
        if (!UseGradientPaint)
        {
            base.OnPaint(pevent);
            return;
        }

        ThemeEngine.PaintPagerButton(this, pevent);
    }
}
