namespace So.Sim;

/// <summary>The kinds of catalog row a catalog update may add, retire or remove,
/// in the order the diff reports them.</summary>
public enum CatalogKind : byte
{
    /// <summary>
    /// Declaration order is the order CatalogDiff reports kinds in.
    /// </summary>
    Hull,
    Module,
    Skill,
    Item,
    Recipe,
    Project,
    Scenario,
}
