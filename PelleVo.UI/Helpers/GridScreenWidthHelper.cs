/*
 * Sets a form's minimum width so that its toolbar row and paging bars fit. It converts the needed
 * client width into a window width, caps it at the screen's working area, and widens the form if
 * the form is narrower.
 */
namespace PelleVo.UI.Helpers;

public static class GridScreenWidthHelper
{
    public static void ApplyForStandardGridScreen(
        Form form,
        Padding rootPadding,
        FlowLayoutPanel? toolbarRow = null,
        params GridPaginationBar[] pagers)
    {
        var inner = MeasureFlowToolbarRow(toolbarRow);
        foreach (var pager in pagers ?? Array.Empty<GridPaginationBar>())
        {
            if (pager != null)
                inner = Math.Max(inner, pager.GetPreferredBarOuterWidth());
        }

        inner += rootPadding.Horizontal;
        ApplyFormMinimumClientWidth(form, inner);
    }

    public static void ApplyMinimumFromControlRow(Form form, Control row, Padding rootPadding)
    {
        row.PerformLayout();
        var preferred = row.GetPreferredSize(Size.Empty);
        ApplyFormMinimumClientWidth(form, preferred.Width + rootPadding.Horizontal);
    }

    private static int MeasureFlowToolbarRow(FlowLayoutPanel toolbarRow)
    {
        if (toolbarRow == null) return 0;

        // When the row can be made to wrap, only its widest item has to fit; otherwise it is laid
        // out left to right and needs its full single-line width.
        if (ResponsiveLayoutHelper.TryMakeWrapping(toolbarRow))
            return ResponsiveLayoutHelper.MeasureWidestItem(toolbarRow);

        toolbarRow.FlowDirection = FlowDirection.LeftToRight;
        toolbarRow.PerformLayout();
        return toolbarRow.GetPreferredSize(Size.Empty).Width;
    }

    private static void ApplyFormMinimumClientWidth(Form form, int minInnerClientWidth)
    {
        form.PerformLayout();
        // Example: 640 client pixels with a 16-pixel frame gives 656, unless the working area is
        // narrower. The minimum width is only ever raised, never lowered.
        var outerFrame = form.Size.Width - form.ClientSize.Width;
        var target = Math.Min(
            minInnerClientWidth + outerFrame,
            ResponsiveLayoutHelper.WorkingAreaFor(form).Width);

        form.MinimumSize = new Size(
            Math.Max(form.MinimumSize.Width, target),
            form.MinimumSize.Height);
        if (form.Width < target)
            form.Width = target;
    }
}
