/*
 * Stops the wheel from changing the selection of a closed combo box and scrolls the surrounding
 * area instead. The root overload attaches the handler to every combo under a control, and later
 * to controls added directly to that root. The handler marks the wheel event handled and sends a
 * WM_MOUSEWHEEL to the nearest AutoScroll ancestor, or to the form if there is none.
 */
using System.Runtime.InteropServices;

namespace PelleVo.UI.Helpers;

/// <summary>
/// Prevents the mouse wheel from changing the selected item on closed
/// dropdowns (DropDownList style). Forwards wheel input to the nearest
/// scrollable ancestor.
/// </summary>
public static class ComboBoxMouseWheelHelper
{
    private const int WmMouseWheel = 0x020A;

    [DllImport("user32.dll", EntryPoint = "SendMessage")]
    private static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);

    public static void SuppressClosedWheelSelection(ComboBox combo)
    {
        ArgumentNullException.ThrowIfNull(combo);

        // Removing the handler before adding it keeps repeated calls from attaching it twice.
        combo.MouseWheel -= OnMouseWheel;
        combo.MouseWheel += OnMouseWheel;
    }

    public static void SuppressClosedWheelSelection(Control root)
    {
        ArgumentNullException.ThrowIfNull(root);

        ApplyRecursive(root);
        // Only the root's ControlAdded is watched; ApplyRecursive does not subscribe nested
        // containers.
        root.ControlAdded -= OnControlAdded;
        root.ControlAdded += OnControlAdded;
    }

    private static void OnControlAdded(object? sender, ControlEventArgs e)
    {
        // A newly added control is processed together with its whole subtree.
        if (e.Control is not null)
            ApplyRecursive(e.Control);
    }

    private static void ApplyRecursive(Control control)
    {
        if (control is ComboBox combo)
            SuppressClosedWheelSelection(combo);

        foreach (Control child in control.Controls)
            ApplyRecursive(child);
    }

    private static void OnMouseWheel(object? sender, MouseEventArgs e)
    {
        // An open dropdown keeps the normal wheel behaviour so its list can still scroll.
        if (sender is not ComboBox combo || combo.DroppedDown)
            return;

        // Setting Handled is what stops the ComboBox from moving its selection, and it is possible
        // only when the event carries HandledMouseEventArgs.
        if (e is HandledMouseEventArgs handled)
            handled.Handled = true;

        var scrollParent = FindScrollParent(combo);
        if (scrollParent is not null && scrollParent.IsHandleCreated)
        {
            // WParam: high word = delta, low word = key state
            nint wParam = MakeWParam(e.Delta, (int)Control.ModifierKeys);
            var screenPt = combo.PointToScreen(e.Location);
            var clientPt = scrollParent.PointToClient(screenPt);
            nint lParam = MakeLParam(clientPt.X, clientPt.Y);
            SendMessage(scrollParent.Handle, WmMouseWheel, wParam, lParam);
            return;
        }

        // Without an AutoScroll ancestor, the wheel message goes to the form.
        var form = combo.FindForm();
        if (form is not null && form.IsHandleCreated)
        {
            nint wParam = MakeWParam(e.Delta, (int)Control.ModifierKeys);
            var screenPt = combo.PointToScreen(e.Location);
            var clientPt = form.PointToClient(screenPt);
            nint lParam = MakeLParam(clientPt.X, clientPt.Y);
            SendMessage(form.Handle, WmMouseWheel, wParam, lParam);
        }
    }

    private static Control? FindScrollParent(Control start)
    {
        // Returns the first ancestor that is a ScrollableControl with AutoScroll on; scrollable
        // ancestors with AutoScroll off are passed over.
        for (var parent = start.Parent; parent is not null; parent = parent.Parent)
        {
            if (parent is ScrollableControl sc && sc.AutoScroll)
                return parent;
        }

        return null;
    }

    /// <summary>
    /// Example: a delta of -120 puts 0xFF88 in the high word, with the modifier bits in the low
    /// word.
    /// </summary>
    private static nint MakeWParam(int delta, int modifiers) =>
        ((delta & 0xFFFF) << 16) | (modifiers & 0xFFFF);

    /// <summary>
    /// Example: x = 15 and y = 40 pack to 0x0028000F.
    /// </summary>
    private static nint MakeLParam(int x, int y) =>
        ((y & 0xFFFF) << 16) | (x & 0xFFFF);
}
