using So.Catalog;
using So.Sim.Crafting;
using So.Sim.Economy;
using So.Sim.Encounters;
using So.Sim.Fitting;
using So.Sim.Science;
using So.Sim.Skills;

namespace So.Sim;

/// <summary>
/// One catalog's identifier sets, per kind, and the top rank of every skill.
/// </summary>
public sealed class CatalogIds
{
    /// <summary>Reads every kind's ids from a catalog set.</summary>
    public static CatalogIds Of(CatalogSet set) => new(set);

    /// <summary>
    /// Filled for every CatalogKind in the constructor, so Of and Knows can index it without a
    /// missing-key check.
    /// </summary>
    private readonly Dictionary<CatalogKind, HashSet<string>> _ids = new();
    private readonly CraftingCatalog _crafting;

    private CatalogIds(CatalogSet set)
    {
        // Creates and stores a fresh ordinal set for a kind, replacing any earlier one, and
        // returns it for filling. Ordinal comparison means ids that differ only in case are
        // distinct.
        HashSet<string> S(CatalogKind k) => _ids[k] = new HashSet<string>(StringComparer.Ordinal);
        // Every catalog read stays inside this scope. The crafting catalog is kept in a field so
        // Knows can query it after the scope is disposed.
        using (CatalogSet.Scope scope = CatalogSet.Use(set))
        {
            _crafting = CraftingCatalog.Default;
            S(CatalogKind.Hull).UnionWith(Hulls.All.Select(h => h.Id));
            S(CatalogKind.Module).UnionWith(Modules.All.Select(m => m.Id));
            S(CatalogKind.Skill).UnionWith(SkillCatalog.Default.Skills.Select(s => s.Id));
            // Commodities and crafting items share one id set, so an id listed in both appears
            // once.
            S(CatalogKind.Item).UnionWith(EconomyCatalog.Default.Commodities.Select(c => c.Id)
                .Concat(_crafting.Items.Select(i => i.Id)));
            S(CatalogKind.Recipe).UnionWith(_crafting.Recipes.Select(r => r.Id));
            S(CatalogKind.Project).UnionWith(_crafting.Research.Select(r => r.Id));
            S(CatalogKind.Scenario).UnionWith(EncounterCatalog.Default.Scenarios.Select(s => s.Id));
            // Unlike the sets above, ToDictionary throws on a duplicate skill id instead of
            // collapsing it.
            SkillTopRanks = SkillCatalog.Default.Skills.ToDictionary(s => s.Id, s => s.MaxRank, StringComparer.Ordinal);
        }
    }

    /// <summary>A skill's top rank per catalog.</summary>
    public IReadOnlyDictionary<string, int> SkillTopRanks { get; }

    /// <summary>The ids a catalog has of a kind.</summary>
    public IReadOnlyCollection<string> Of(CatalogKind kind) => _ids[kind];

    /// <summary>True when a ref is known to a catalog; module and item refs with a
    /// plain module part resolve against the modules, and items may also be
    /// taught, module, hull or sample ids.</summary>
    public bool Knows(CatalogKind kind, string id)
    {
        // Only module and item refs can carry a module part. Every other kind is a plain set
        // lookup.
        if (kind is CatalogKind.Module or CatalogKind.Item)
        {
            // A non-null result means the ref has a plain module part. A null result for a module
            // ref falls through to the plain module lookup below.
            switch (RigsDef.PlainOf(id))
            {
                case string plain:
                    // A ref with a plain module part: the module must exist.
                    return _ids[CatalogKind.Module].Contains(plain);
                // An item ref with no module part may be a listed item, a taught id, a module, a
                // hull or a sample id. A sample id counts only when the crafting catalog also
                // returns an item for it, since && binds tighter than ||.
                case null when kind is CatalogKind.Item:
                    return _ids[CatalogKind.Item].Contains(id) || _crafting.Teaches(id) is not null
                        || _ids[CatalogKind.Module].Contains(id) || _ids[CatalogKind.Hull].Contains(id)
                        || ScienceCatalog.IsSampleId(id) && _crafting.Item(id) is not null;
            }
        }
        return _ids[kind].Contains(id);
    }
}

/// <summary>
/// Reports what a catalog update removes: rows gone per kind, skill ranks
/// lowered, and retired rows the new catalog no longer has.
/// </summary>
public static class CatalogDiff
{
    /// <summary>Compares an active catalog set with a candidate, using the candidate's retired rows.</summary>
    public static IReadOnlyList<string> Run(CatalogSet active, CatalogSet candidate)
        => Run(CatalogIds.Of(active), CatalogIds.Of(candidate), candidate.Get(RetiredRows.Part));

    /// <summary>Removed or re-keyed rows per kind, ranks lowered, and retired rows with no row.</summary>
    public static IReadOnlyList<string> Run(CatalogIds was, CatalogIds now, RetiredRows retired)
    {
        List<string> lines = [];
        // Enum.GetValues returns the kinds in declaration order, so the report lists them from
        // Hull through Scenario.
        foreach (CatalogKind kind in Enum.GetValues<CatalogKind>())
        {
            // These are ids in the old catalog that are missing from the new one. The ordinal sort
            // makes the report order independent of set iteration order.
            List<string> lost = was.Of(kind).Where(id => !now.Of(kind).Contains(id)).Order(StringComparer.Ordinal).ToList();
            if (lost.Count > 0)
            {
                lines.Add($"{FileOf(kind)}: {lost.Count} {Name(kind)} removed or re-keyed (rows may be added or retired, never deleted): {Sample(lost)}");
            }
        }
        // Only a lowered top rank is reported. A skill gone from the new catalog is already listed
        // as a removed skill, and raised ranks pass silently.
        foreach ((string id, int wasRank) in was.SkillTopRanks)
        {
            if (now.SkillTopRanks.TryGetValue(id, out int rank) && rank < wasRank)
            {
                lines.Add($"skills.json: {id} top rank lowered from {wasRank} to {rank} (trained ranks never go down)");
            }
        }
        // Only kinds that have a retired list are checked for retired ids with no row.
        foreach (CatalogKind kind in RetiredRows.Lists.Keys)
        {
            List<string> stranded = retired.Of(kind).Where(id => !now.Of(kind).Contains(id)).Order(StringComparer.Ordinal).ToList();
            if (stranded.Count > 0)
            {
                lines.Add($"retired.json: {stranded.Count} retired {Name(kind)} with no row (a retired row stays in the catalog): {Sample(stranded)}");
            }
        }
        // An empty list means the candidate removes nothing.
        return lines;
    }

    /// <summary>Which shipped file each kind's rows live in, for the diff report.</summary>
    public static string FileOf(CatalogKind kind) => kind switch
    {
        CatalogKind.Hull => "hulls.json",
        CatalogKind.Module => "modules.json",
        CatalogKind.Skill => "skills.json",
        CatalogKind.Item => "economy.json/crafting.json",
        CatalogKind.Recipe or CatalogKind.Project => "crafting.json",
        _ => "encounters",
    };

    /// <summary>The report noun of a kind.</summary>
    public static string Name(CatalogKind kind) => kind switch
    {
        CatalogKind.Hull => "hull(s)",
        CatalogKind.Module => "module(s)",
        CatalogKind.Skill => "skill(s)",
        CatalogKind.Item => "item(s)",
        CatalogKind.Recipe => "recipe(s)",
        CatalogKind.Project => "research project(s)",
        _ => "scenario(s)",
    };

    /// <summary>The first <paramref name="max"/> ids, and a count of the rest.</summary>
    public static string Sample(IReadOnlyList<string> ids, int max = 8)
        => string.Join(", ", ids.Take(max)) + (ids.Count > max ? $" and {ids.Count - max} more" : "");
}
