using System.Windows.Forms;

namespace PelleVo.UI.Helpers;

/// <summary>
/// TabControl whose native tab strip is hidden (zero-height header).
/// Tabs remain selectable via code/plugin nav clicks; no visible tab headers.
/// </summary>
public sealed class HeaderlessTabControl : TabControl
{
    private const int TCM_ADJUSTRECT = 0x1328;

    protected override void WndProc(ref Message m)
    {
        // Answering TCM_ADJUSTRECT ourselves skips the native header reservation; in the designer
        // the tabs stay visible for editing.
        if (m.Msg == TCM_ADJUSTRECT && !DesignMode)
        {
            // Give the tab page the full control rect (no header strip).
            m.Result = (nint)1;
            return;
        }
        base.WndProc(ref m);
    }
}
