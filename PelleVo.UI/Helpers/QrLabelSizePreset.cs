/*
 * Holds one QR label size choice, displayed by its Label; the defaults mean "From settings", with
 * no fixed size and one label per row.
 */
namespace PelleVo.UI.Helpers;

public sealed class QrLabelSizePreset
{
    public string Id { get; init; } = "settings";
    public string Label { get; init; } = "From settings";
    public double? WidthMm { get; init; }
    public double? HeightMm { get; init; }
    public int DefaultLabelsPerRow { get; set; } = 1;
    public bool IsCustom { get; init; }

    public override string ToString() => Label;
}
