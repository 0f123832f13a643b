namespace So.Client.Mining;

using System.Collections.Generic;
using So.Assets.Procedural;

/// <summary>
/// Which kind of rock a spot holds, weighted by the theme of the system you are in. The pick is keyed
/// by system, rock and a salt, so the same rock always gets the same result within a system.
/// </summary>
internal static class RockMix
{
    // The first sixteen slots are the original table; legacy fields pick among them only.
    public const int LegacyShapes = 16;
    /// <summary>
    /// Must equal the length of Mix, which BuildTables indexes slot by slot.
    /// </summary>
    public const int Shapes = 24;
    public const int HostLooks = 12;

    /// <summary>
    /// With no theme factors, plain stone gets 14 against 7.0 for all the other looks combined, so
    /// it is picked two times in three.
    /// </summary>
    private const float PlainWeight = 14f;
    /// <summary>
    /// Each of the last eight slots starts at half the weight of a legacy slot before theme factors
    /// apply.
    /// </summary>
    private const float NewShapeWeight = 1f / 2f;

    private const RockArchetype Cr = RockArchetype.Cratered;
    private const RockArchetype Sm = RockArchetype.Smooth;
    private const RockArchetype An = RockArchetype.Angular;
    private const RockArchetype Bi = RockArchetype.ContactBinary;
    private const RockArchetype Ru = RockArchetype.RubblePile;
    private const RockArchetype Sl = RockArchetype.Slab;
    private const RockArchetype Sp = RockArchetype.Spindle;
    private const RockArchetype Pi = RockArchetype.Pitted;
    private const RockArchetype Gr = RockArchetype.Grooved;
    private const RockArchetype Cl = RockArchetype.Cleaved;
    private const RockArchetype Tr = RockArchetype.Trilobe;
    private const RockArchetype Dr = RockArchetype.DrusCrust;

    /// <summary>
    /// The slot index is the shape id, so reordering changes every rock's shape. Legacy fields pick
    /// only slots 0 to 15.
    /// </summary>
    public static readonly RockArchetype[] Mix =
    [
        // The first sixteen keep the original table's order; the last eight add one of each newer archetype.
        Cr, Sm, An, Cr, Bi, Sm, Cr, An, Cr, Sm, An, Cr, Bi, Sm, An, Cr,
        Ru, Sl, Sp, Pi, Gr, Cl, Tr, Dr
    ];

    /// <summary>Display names of the host looks. Index 0 is plain stone.</summary>
    public static readonly string[] HostNames =
    [
        "Plain stone (the mineral's own)",
        "Carbonaceous black, salt flecks",
        "Olivine green glints",
        "Sulphur-yellow crust", "Tar-black sheen",
        "Hematite red", "Cobalt-blue oxide",
        "Frost rime", "Obsidian glass",
        "Ash-grey pumice", "Amethyst dust",
        "Slag with ember specks"
    ];

    /// <summary>
    /// Indexed in step with HostNames. Entry 0 is never read.
    /// </summary>
    private static readonly float[] HostBase =
    [
        0f,    // plain stone takes PlainWeight instead
        1.2f,
        1.0f,
        0.8f,
        0.6f,
        1.0f,
        0.3f,
        0.6f,
        0.2f,
        0.7f,
        0.2f,
        0.4f
    ];

    public static readonly IReadOnlyList<Theme> Themes =
    [
        new("plain", [], []),
        new("dusty", [(Sm, 1.5f), (Pi, 3f), (Ru, 3f), (Dr, 0.5f)], [(1, 4f), (4, 3f)]),
        new("quiet", [(Ru, 5f), (Sm, 1.5f), (Cr, 1.3f), (Sl, 0.5f), (Dr, 0.3f)], [(1, 1.5f), (7, 1.5f)]),
        new("rookery", [(Cr, 2f)], [(2, 1.5f)]),
        new("orchard", [(Sm, 1.5f)], [(2, 2.5f), (3, 0.5f)]),
        new("saltflats", [(Gr, 3f), (Sp, 2f)], [(7, 3f), (1, 2f)]),
        new("tidewater", [(Sm, 1.5f), (Bi, 2f), (Sp, 2f)], []),
        new("furnace", [(An, 1.5f), (Dr, 1.5f), (Pi, 1.5f)], [(3, 3f), (5, 2f), (11, 3f)]),
        new("cinderfield", [(Cl, 6f), (Sl, 6f), (An, 2f), (Ru, 2f)], [(11, 2f), (1, 1.5f), (5, 1.5f)]),
        new("graveyard", [(Ru, 5f), (An, 1.5f)], [(8, 3f), (1, 3f), (9, 1.5f)]),
        new("strongbox", [(Pi, 3f), (Dr, 3f)], [(5, 1.5f), (6, 2f)]),
        new("lantern", [(Cr, 1.5f), (Sm, 1.5f)], [(7, 1.5f)]),
        new("crowd", [(Bi, 1.5f)], []),
        new("weave", [(Tr, 6f), (Sp, 4f), (Gr, 4f)], [(10, 4f), (8, 3f), (6, 2f)]),
        new("veilfall", [(Sm, 1.5f), (Sp, 1.5f)], [(10, 2f), (2, 1.5f), (7, 1.5f)]),
        new("ringlands", [(Ru, 2f)], [(7, 2f)]),
        new("lattice", [(Sl, 12f), (Cl, 12f), (An, 1.5f), (Cr, 0.2f), (Sm, 0.2f), (Bi, 0.5f), (Ru, 0.2f)], [(8, 4f), (6, 2f), (11, 0f)]),
        new("reef", [(Dr, 5f), (Pi, 5f), (Gr, 3f), (Sp, 2f)], [(2, 2f), (3, 1.5f)])
    ];

    /// <summary>
    /// Built once, when the class is first used. The Legacy check relies on this holding every
    /// theme key.
    /// </summary>
    private static readonly Dictionary<string, (float[] Shapes, float[] Hosts)> Tables = BuildTables();

    internal sealed record Theme(string Key, (RockArchetype Shape, float Weight)[] Shapes,
        (int Look, float Weight)[] Hosts, float Plain = 1f);

    private static Dictionary<string, (float[], float[])> BuildTables()
    {
        var built = new Dictionary<string, (float[], float[])>();
        foreach (var t in Themes)
        {
            var shapes = new float[Shapes];
            for (var s = 0; s < Shapes; s++)
            {
                var w = 1f;
                // A factor applies to every slot holding that archetype, and it replaces the
                // default of 1 rather than multiplying it. "rookery" gives all five Cr slots a
                // weight of 2. When an archetype is listed twice, the last entry wins.
                foreach (var (shape, factor) in t.Shapes) if (shape == Mix[s]) w = factor;
                // Newer archetypes enter at half weight.
                shapes[s] = (s < LegacyShapes ? 1f : NewShapeWeight) * w;
            }

            var hosts = new float[HostLooks];
            // Theme.Plain scales plain stone. It defaults to 1, so plain stone keeps PlainWeight.
            hosts[0] = PlainWeight * t.Plain;
            for (var l = 1; l < HostLooks; l++)
            {
                var w = 1f;
                foreach (var (look, factor) in t.Hosts) if (look == l) w = factor;
                hosts[l] = HostBase[l] * w;
            }

            built[t.Key] = (shapes, hosts);
        }

        return built;
    }

    /// <summary>
    /// volatile, so a field set on one thread is seen by readers on others. The immutable record is
    /// always replaced whole.
    /// </summary>
    private static volatile Field? _current;

    /// <summary>The field rock picks are currently keyed on; null when none is set.</summary>
    public static Field? Current => _current;

    public static void SetField(uint systemId, string theme) => _current = new Field(systemId, theme);
    public static void ClearField() => _current = null;

    private static uint H(uint system, uint rock, uint salt)
    {
        // Mixes in system, rock and salt with the FNV-1 offset basis and prime, then avalanches
        // the bits, so the same triple always hashes alike.
        var h = (2166136261u ^ system) * 16777619u ^ rock;
        h = ((h * 16777619u) ^ salt) * 16777619u;
        h = (h ^ (h >> 16)) * 0x7feb352d;
        h = (h ^ (h >> 15)) * 0x846ca68b;
        return h ^ (h >> 16);
    }

    /// <summary>
    /// The low 24 bits over 2^24 give u in [0, 1). It can never reach 1, and every value is exact
    /// in a float.
    /// </summary>
    private static float U(uint system, uint rock, uint salt) =>
        (H(system, rock, salt) & 0xffffff) / (float)0x1000000;

    private static int Pick(float[] weights, float u)
    {
        float total = 0;
        foreach (var w in weights) total += w;
        // Because u < 1, pick stays below total, and a slot with zero weight is never chosen.
        var pick = u * total;
        for (var i = 0; i < weights.Length; i++)
        {
            pick -= weights[i];
            if (pick < 0) return i;
        }

        return 0;
    }

    /// <summary>The shape rock <paramref name="rockId"/> wears. Without a field, or with a legacy one,
    /// the legacy hash picks among the first sixteen slots.</summary>
    public static int ShapeFor(uint rockId, uint legacyHash, Field? field)
    {
        // The legacy path ignores rockId and uses legacyHash % 16.
        if (field == null || field.Legacy) return (int)(legacyHash % (uint)LegacyShapes);
        // The shape and host draws use different salts, so a rock's shape and look are drawn
        // separately.
        return Pick(Tables[field.Theme].Shapes, U(field.SystemId, rockId, 0x51a9e));
    }

    /// <summary>0 for plain stone, 1..11 for the other looks. Ice and legacy fields always get plain
    /// stone.</summary>
    public static int HostFor(uint rockId, bool ice, Field? field)
    {
        // Ice never takes a host look, even in a themed field.
        if (ice || field == null || field.Legacy) return 0;
        return Pick(Tables[field.Theme].Hosts, U(field.SystemId, rockId, 0x4057));
    }

    /// <summary>The system and theme that rock picks are keyed on. A missing, "home" or unknown theme
    /// counts as legacy.</summary>
    internal sealed record Field(uint SystemId, string Theme)
    {
        /// <summary>
        /// An unknown theme counts as legacy, so the Tables lookups in ShapeFor and HostFor never
        /// see a missing key.
        /// </summary>
        public bool Legacy => Theme == null || Theme is "home" || !Tables.ContainsKey(Theme);
    }
}
