namespace PelleVo.UI.Helpers;

/// <summary>
/// Sets a splitter's panel minimums and distance only when they fit the current size, since
/// SplitContainer throws when they do not (for example while the form is still small).
/// </summary>
public static class SplitContainerSafeLayout
{
    public static void Apply(SplitContainer split, int distance, int panel1Min, int panel2Min)
    {
        var extent = split.Orientation == Orientation.Horizontal ? split.ClientSize.Height : split.ClientSize.Width;
        if (extent - split.SplitterWidth < panel1Min + panel2Min)
            return;
        split.Panel1MinSize = panel1Min;
        split.Panel2MinSize = panel2Min;
        split.SplitterDistance = Math.Max(panel1Min, Math.Min(distance, extent - split.SplitterWidth - panel2Min));
    }
}
