/*
 * Holds plain id and name pairs for construction picker lists, plus a container with one list per
 * lookup kind. Each list is created empty and exposed read-only, so callers fill it in place.
 */
namespace PelleVo.UI.Helpers;

public sealed class ConstructionIdName(int id, string name, int projectId = 0)
{
    public int Id { get; } = id;
    public string Name { get; } = name;
    public int ProjectId { get; } = projectId;

    /// <summary>
    /// List and combo controls show an entry by its ToString, so they display the Name.
    /// </summary>
    public override string ToString() => Name;
}

public sealed class ConstructionLookups
{
    public List<ConstructionIdName> Projects { get; } = [];
    public List<ConstructionIdName> Customers { get; } = [];
    public List<ConstructionIdName> Expenses { get; } = [];
    public List<ConstructionIdName> Incomes { get; } = [];
    public List<ConstructionIdName> Materials { get; } = [];
    /// <summary>
    /// Units of measure are plain strings rather than id and name pairs.
    /// </summary>
    public List<string> Uoms { get; } = [];
}
