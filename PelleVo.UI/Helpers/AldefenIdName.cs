namespace PelleVo.UI.Helpers;

/// <summary>An id and its label in the milk module's staff, customer and supplier pickers.</summary>
public sealed class AldefenIdName
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public decimal RemainingLtr { get; set; }

    public override string ToString() => Name;
}
