/*
 * Loads and validates the recycling section. From turns a parsed Model into a RecyclingDef that
 * holds a map from module family to ore family and a list of return rows, rejecting bad input with
 * FormatException. FamilyOf then resolves a module id through its base module family.
 */
using So.Sim.Fitting;
using So.Sim.Mining;

namespace So.Sim.Crafting;

public sealed record RecycleReturn(string Skill, int Rank, IReadOnlyList<string> Modules,
    OreFamily? Family, string Item, double Each, double PerTonne)
{
    /// <summary>
    /// Optional socket standard for a return row, set by From through the object initializer.
    /// </summary>
    public SocketStandard? Standard { get; init; }
}

public sealed class RecyclingDef
{
    public IReadOnlyDictionary<string, OreFamily> Families { get; }
    public IReadOnlyList<RecycleReturn> Returns { get; }
    private RecyclingDef(IReadOnlyDictionary<string, OreFamily> families, IReadOnlyList<RecycleReturn> returns)
        => (Families, Returns) = (families, returns);

    /// <summary>
    /// Shared result for a missing section, with no families and no returns.
    /// </summary>
    public static readonly RecyclingDef Empty = new(
        new Dictionary<string, OreFamily>(StringComparer.Ordinal), []);

    /// <summary>Reads the recycling section: each module family's ore family (a family listed
    /// once), and the return rows, each naming an item that is known.</summary>
    public static RecyclingDef From(Model? m, Func<string, bool> known)
    {
        if (m is null) return Empty;
        var families = new Dictionary<string, OreFamily>(StringComparer.Ordinal);
        foreach (var f in m.Families)
            foreach (var module in f.Modules)
                if (!families.TryAdd(module, f.Family))
                    throw new FormatException("Recycling: module family " + module + " is listed twice.");
        var returns = new List<RecycleReturn>();
        foreach (var r in m.Returns)
        {
            if (!known(r.Item)) throw new FormatException("Recycling: unknown item " + r.Item + ".");
            // Writing !(x >= 0) also rejects NaN, which x < 0 would let through. A rank below 1 is
            // rejected too.
            if (r.Rank < 1 || !(r.Each >= 0) || !(r.PerTonne >= 0))
                throw new FormatException("Recycling: bad rank or amount for " + r.Item + ".");
            returns.Add(new RecycleReturn(r.Skill, r.Rank, r.Modules, r.Family, r.Item, r.Each, r.PerTonne)
                { Standard = r.Standard });
        }
        return new(families, returns);
    }

    // A module's ore family, looked up by the base of its module family.
    public OreFamily? FamilyOf(string moduleId) =>
        Families.TryGetValue(OriginModules.FamilyOf(moduleId).Family, out var family) ? family : null;

    /// <summary>
    /// Mutable input shapes whose lists and strings default to empty, so an omitted list reads as
    /// empty rather than null.
    /// </summary>
    public sealed class Model
    {
        public List<FamilyModel> Families { get; set; } = [];
        public List<ReturnModel> Returns { get; set; } = [];
    }

    public sealed class FamilyModel
    {
        public OreFamily Family { get; set; }
        public string[] Modules { get; set; } = [];
    }

    public sealed class ReturnModel
    {
        public string Skill { get; set; } = "";
        public int Rank { get; set; }
        public string[] Modules { get; set; } = [];
        public OreFamily? Family { get; set; }
        public string Item { get; set; } = "";
        public SocketStandard? Standard { get; set; }
        public double Each { get; set; }
        public double PerTonne { get; set; }
    }
}
