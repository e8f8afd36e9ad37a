using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Drawing = System.Drawing;

namespace PelleVo.UI.Helpers;

public static class ResponsiveLayoutHelper
{
    /// <summary>
    /// Weak tables let disposed forms and panels be collected while still remembering which ones
    /// were already processed.
    /// </summary>
    private static readonly ConditionalWeakTable<Form, object> AttachedForms = new();
    private static readonly ConditionalWeakTable<FlowLayoutPanel, object> WrappingRows = new();

    /// <summary>
    /// If the window handle already exists the form is fitted right away (posted to its
    /// message queue), otherwise the fit is deferred to Load. Each form is attached only once.
    /// </summary>
    public static void Attach(Form form)
    {
        // A second Attach would add a second Load handler, so each form is processed only once.
        if (AttachedForms.TryGetValue(form, out _))
        {
            return;
        }

        AttachedForms.Add(form, new object());

        if (form.IsHandleCreated)
        {
            // Posted rather than run inline so the fit happens after the current message, once the
            // form's own layout has been applied.
            form.BeginInvoke(new Action(() => Apply(form)));
        }
        else
        {
            form.Load += (_, _) => Apply(form);
        }
    }

    public static void Apply(Form form)
    {
        if (form.IsDisposed)
        {
            return;
        }

        EnableWrappingToolbars(form);
        // MDI children and embedded (non-top-level) forms are sized by their host, not by the
        // screen.
        if (form.TopLevel && !form.IsMdiChild)
        {
            FitToWorkingArea(form);
        }
    }

    /// <summary>
    /// Walks the control tree and turns single-row FlowLayoutPanel toolbars into wrapping
    /// ones, so controls that no longer fit the width move onto an extra row instead of
    /// disappearing off the right edge.
    /// </summary>
    public static void EnableWrappingToolbars(Control root)
    {
        foreach (Control child in root.Controls)
        {
            if (child is FlowLayoutPanel flow)
            {
                TryMakeWrapping(flow);
            }

            if (child.HasChildren)
            {
                EnableWrappingToolbars(child);
            }
        }
    }

    /// <summary>
    /// Enabling WrapContents alone would let the wrapped rows overflow the panel's fixed
    /// height, so the panel's height (or its absolute table row) is grown to the wrapped
    /// height as well. Only applied to a horizontal, non-scrolling, non-auto-sized panel that
    /// either fills an absolute-height table row or is docked to the top or bottom.
    /// </summary>
    public static bool TryMakeWrapping(FlowLayoutPanel flow)
    {
        // Already converted; its Layout handler is already in place, so it must not be hooked
        // again.
        if (WrappingRows.TryGetValue(flow, out _))
        {
            return true;
        }

        // Panels that already wrap, scroll or size themselves handle overflow on their own.
        if (flow.WrapContents
            || flow.AutoScroll
            || flow.AutoSize)
        {
            return false;
        }

        var direction = flow.FlowDirection;
        if (direction is FlowDirection.TopDown or FlowDirection.BottomUp)
        {
            // vertical stack - WrapContents wraps left-to-right into extra columns, never toolbar-shaped overflow
            return false;
        }

        Action<int> fitHeight;
        if (flow.Parent is TableLayoutPanel table && flow.Dock == DockStyle.Fill)
        {
            var row = table.GetRow(flow);
            if (row < 0 || row >= table.RowStyles.Count || table.GetRowSpan(flow) != 1)
            {
                return false; // fitting it wouldn't be local to this one control
            }

            // The RowStyle object is captured and changed later, so the table resizes this row
            // itself.
            var style = table.RowStyles[row];
            if (style.SizeType != SizeType.Absolute || style.Height <= 0)
            {
                return false; // AutoSize/Percent rows size themselves from ALL their controls
            }

            // The designed height is a floor, so the row never shrinks below its original size
            // when everything fits on one line.
            var baseHeight = style.Height;
            fitHeight = needed =>
            {
                // Includes the panel's margins, because the row height holds the control together
                // with its margins.
                var height = Math.Max(baseHeight, needed + flow.Margin.Vertical);
                // Skipped when the change is within a pixel, so setting the height does not
                // trigger another relayout of the same value.
                if (Math.Abs(style.Height - height) > 1f)
                {
                    style.Height = height;
                }
            };
        }
        else if (flow.Dock is DockStyle.Top or DockStyle.Bottom && flow.Height > 0)
        {
            var baseHeight = flow.Height;
            fitHeight = needed =>
            {
                var height = Math.Max(baseHeight, needed);
                // Assigning only on change, because setting Height raises Layout again and this
                // handler runs once more.
                if (flow.Height != height)
                {
                    flow.Height = height;
                }
            };
        }
        else
        {
            return false;
        }

        // Recorded before wrapping is turned on so later tree walks skip this panel.
        WrappingRows.Add(flow, new object());
        flow.WrapContents = true;

        flow.Layout += (_, _) =>
        {
            if (flow.Width <= 0 || flow.Height <= 0 || !flow.Visible)
            {
                return; // before the first real layout - 0/stale width would grow us to absurd sizes
            }

            // A zero height in the proposed size leaves height unconstrained, giving the height
            // needed for all rows at the current width.
            var wrapped = flow.GetPreferredSize(new Drawing.Size(flow.Width, 0)).Height; // height needed at the current width
            fitHeight(wrapped);
        };

        return true;
    }

    /// <summary>
    /// Widest item (plus its margins) in the panel, plus its own padding - i.e. roughly
    /// the smallest width that still lets it wrap onto its own line. Not exact FlowLayout
    /// row maths, but a hard floor is all a toolbar needs; anything wider is just an extra row.
    /// </summary>
    public static int MeasureWidestItem(FlowLayoutPanel flow)
    {
        var max = 0;
        foreach (Control c in flow.Controls)
        {
            max = Math.Max(max, c.GetPreferredSize(Drawing.Size.Empty).Width + c.Margin.Horizontal);
        }

        return max + flow.Padding.Horizontal;
    }

    public static Drawing.Rectangle WorkingAreaFor(Control control)
    {
        // A form with an owner uses its owner's screen; a control that is not yet shown
        // uses the screen under the mouse pointer.
        if (control is Form { Owner: { } owner })
        {
            return Screen.FromControl(owner).WorkingArea;
        }

        return control is { IsHandleCreated: true, Visible: true }
            ? Screen.FromControl(control).WorkingArea
            : Screen.FromPoint(Cursor.Position).WorkingArea;
    }

    public static void FitToWorkingArea(Form form)
    {
        if (form.WindowState != FormWindowState.Normal)
        {
            return;
        }

        var area = WorkingAreaFor(form);

        // keep the designer-declared minimum usable, but never let it exceed what the screen can fit
        var minimum = form.MinimumSize;
        // A minimum larger than the screen would block the shrink below, so it is clamped to the
        // working area on each axis.
        if (minimum.Width > area.Width || minimum.Height > area.Height)
        {
            form.MinimumSize = new Drawing.Size(
                Math.Min(minimum.Width, area.Width),
                Math.Min(minimum.Height, area.Height));
        }

        var oversized = false;
        if (form.Width > area.Width)
        {
            form.Width = area.Width;
            oversized = true;
        }

        if (form.Height > area.Height)
        {
            form.Height = area.Height;
            oversized = true;
        }

        if (oversized)
        {
            // After shrinking, scrolling keeps the controls beyond the new edge reachable.
            form.AutoScroll = true;

            if (form.StartPosition is FormStartPosition.CenterParent or FormStartPosition.CenterScreen)
            {
                // re-centre the shrunk form on its owner (or the working area)
                var center = form.StartPosition == FormStartPosition.CenterParent && form.Owner != null
                    ? form.Owner.Bounds
                    : area;
                // E.g. a 1200-wide form shrunk to an 1100-wide area at Left 0 is placed at 0 +
                // (1100 - 1100) / 2 = 0.
                form.Location = new Drawing.Point(
                    center.Left + (center.Width - form.Width) / 2,
                    center.Top + (center.Height - form.Height) / 2);
            }
        }

        // only nudge it if it would still poke off-screen, so deliberate placements are left alone
        form.Location = new Drawing.Point(
            Math.Max(area.Left, Math.Min(form.Left, area.Right - form.Width)),
            Math.Max(area.Top, Math.Min(form.Top, area.Bottom - form.Height)));
    }

    /// <summary>
    /// Lays out a form embedded in a scrollable host: docked to fill whenever the host is at
    /// least <paramref name="minWidth"/> wide, otherwise given that fixed width with a
    /// horizontal scroll range on the host.
    /// </summary>
    public static void LayoutEmbeddedScreen(ScrollableControl host, Form screen, int minWidth)
    {
        if (screen.IsDisposed)
        {
            return;
        }

        var clientSize = host.ClientSize;
        // A minWidth of zero or less always means fill.
        if (minWidth <= 0 || clientSize.Width >= minWidth)
        {
            if (screen.Dock != DockStyle.Fill)
            {
                screen.Dock = DockStyle.Fill;
                // Clearing the scroll range only when switching back to fill, which is the only
                // time one was set.
                host.AutoScrollMinSize = Drawing.Size.Empty;
            }

            return;
        }

        // Leaves room for the horizontal scroll bar that AutoScrollMinSize makes appear; never
        // below zero on tiny hosts.
        var height = Math.Max(0, host.Height - SystemInformation.HorizontalScrollBarHeight);
        screen.Dock = DockStyle.None;
        // AutoScrollPosition is zero or negative, so the screen moves with the current scroll
        // offset and its left edge stays in line with the scrolled content.
        screen.Location = new Drawing.Point(host.AutoScrollPosition.X, 0);
        screen.Size = new Drawing.Size(minWidth, height);
        host.AutoScrollMinSize = new Drawing.Size(minWidth, 0);
    }
}
