/*
 * Decides which content, if any, sits inside a procedurally drawn nebula: a wreck, a nest, an
 * ambush or a pool, and which lobe holds it. Of first rejects authored, non-drawn and fully
 * shrouded clouds. It then draws three numbers from a generator seeded by the variant's
 * ContentsSeed mixed with a fixed salt, in a fixed order: whether the cloud has content, which
 * kind by weight, and which lobe by area. The result therefore depends only on the seed,
 * phenomenon, family, shroud, shape and system security. In runs Of over a system's nebula fields,
 * and HasPlace searches those results.
 */
using So.Catalog;
using So.Sim.Survey;

namespace So.Sim.World;

/// <summary>
/// Содержимое заметных облаков: обломки, гнездо, засада, пул.
/// Доля растёт с глубиной (падением безопасности); полная тень содержимое запрещает.
/// </summary>
public static class NebulaContents
{
    /// <summary>
    /// The four weights sum to 66, so an unrestricted pick is a pool 30 times in 66.
    /// </summary>
    public const double WreckWeight = 18, NestWeight = 10, AmbushWeight = 8, PoolWeight = 30;
    public const double BaseShare = 0.25, DeepFactor = 1.6;
    public const double AmbushBelowSecurity = 0.85;
    const ulong Salt = 5639987042320338516UL;
    public static readonly HiddenGate MapGate = new("survey.nebula_analysis",
        1, "survey.anomaly", 2, null, 0);
    public const string AmbushTag = "ambush";
    /// <summary>
    /// Lists every value HasPlace can match: each family name, then the ambush tag.
    /// </summary>
    public static IReadOnlyList<string> PlaceValues { get; } = [
        ..Enum.GetValues<NebulaFamily>().Select(NebulaFamilies.Name), AmbushTag];
    /// <summary>
    /// Maps security to a depth from 0 to 1. Security 1 gives 0, 0.7 or lower gives 1, and 0.85
    /// gives 0.5.
    /// </summary>
    public static double Depth(double security) => Math.Clamp((1 - security) / 0.3, 0, 1);
    /// <summary>
    /// Grows the content chance linearly with depth, from 0.25 up to 0.25 * 1.6 = 0.4. For example,
    /// security 0.85 gives 0.25 * (1 + 0.6 * 0.5) = 0.325.
    /// </summary>
    public static double Share(double security) =>
        Math.Min(0.95, BaseShare * (1 + (DeepFactor - 1) * Depth(security)));

    /// <summary>
    /// Pools need one of two phenomena, and ambushes need security below 0.85 and one of four
    /// families. Wrecks and nests are allowed everywhere, and any other kind is never allowed.
    /// </summary>
    public static bool Allowed(NebulaContentKind kind, string phenomenon,
        NebulaFamily family, double security) => kind switch
    {
        NebulaContentKind.Pool => phenomenon is "glowing_nebula" or "dust_lanes",
        NebulaContentKind.Ambush => security < AmbushBelowSecurity
            && family is NebulaFamily.Dust or NebulaFamily.Clear or NebulaFamily.Void or NebulaFamily.Tide,
        NebulaContentKind.Wreck or NebulaContentKind.Nest => true,
        _ => false
    };

    /// <summary>
    /// Сначала бросок доли, затем вид по весам (wreck, nest, ambush, pool),
    /// затем лепесток пропорционально его площади.
    /// </summary>
    public static NebulaContent Of(StarSystem system, string phenomenon, NebulaVariant v)
    {
        // These clouds return Empty before any draw, so they consume no random numbers.
        if (v.Authored || !NebulaFamilies.IsDrawnClass(phenomenon) || v.Shroud == ShroudForm.Full)
            return NebulaContent.Empty;
        var rng = new SplitMix(SplitMix.Mix(v.ContentsSeed, Salt, 0));
        // The first draw gates everything. With a share of 0.325, a draw of 0.4 leaves the cloud
        // empty.
        if (rng.NextDouble() >= Share(system.Security))
            return NebulaContent.Empty;

        (NebulaContentKind Kind, double Weight)[] slots =
        [
            (NebulaContentKind.Wreck, WreckWeight), (NebulaContentKind.Nest, NestWeight),
            (NebulaContentKind.Ambush, AmbushWeight), (NebulaContentKind.Pool, PoolWeight)
        ];
        double total = 0;
        var weights = new double[slots.Length];
        for (int i = 0; i < slots.Length; i++)
        {
            // A disallowed kind gets weight 0. A pool additionally needs no shroud form at all.
            // Wreck is always allowed, so total is at least 18.
            weights[i] = Allowed(slots[i].Kind, phenomenon, v.Family, system.Security)
                && (slots[i].Kind != NebulaContentKind.Pool || v.Shroud == default)
                ? slots[i].Weight : 0;
            total += weights[i];
        }
        double pick = rng.NextDouble() * total;
        int slot = 0;
        // Walks the slots, subtracting each weight until pick falls inside one, and skips
        // zero-weight slots. With only wreck and nest allowed, total is 28; a pick of 20 passes
        // wreck (20 >= 18), leaves 2, and lands on nest. The last slot catches what remains.
        for (; slot < slots.Length - 1 && (weights[slot] <= 0 || pick >= weights[slot]); slot++)
            pick -= weights[slot];

        var lobes = v.Shape.Lobes;
        // Major * Minor is proportional to each lobe's ellipse area, so larger lobes hold the
        // content more often.
        double area = lobes.Sum(l => l.Major * l.Minor);
        double at = rng.NextDouble() * area;
        int lobe = 0;
        // Scans the lobes the same way as the kinds, and the last lobe absorbs any rounding
        // remainder.
        for (; lobe < lobes.Count - 1 && at >= lobes[lobe].Major * lobes[lobe].Minor; lobe++)
            at -= lobes[lobe].Major * lobes[lobe].Minor;

        return new NebulaContent(slots[slot].Kind, lobe, lobes[lobe].Offset);
    }

    /// <summary>
    /// Any field that is not a non-authored nebula yields Empty.
    /// </summary>
    public static NebulaContent Of(StarSystem system, SpaceField f) =>
        f.Kind is FieldKind.Nebula
        && f.Variant is { Authored: false } v ? Of(system, f.Phenomenon, v) : NebulaContent.Empty;

    /// <summary>Содержимое всех неавторских облаков системы.</summary>
    public static IEnumerable<(SpaceField Field, NebulaContent Content)> In(StarSystem system)
        => from f in system.Fields
           where f.Kind is FieldKind.Nebula && f.Variant is { Authored: false }
           /// <summary>
           /// Includes clouds whose content is Empty. HasPlace therefore matches a family name
           /// whether or not the cloud has content, and matches the ambush tag only on actual
           /// ambush content.
           /// </summary>
           select (f, Of(system, f));

    /// <summary>Место: имя семейства облака или засада.</summary>
    public static bool HasPlace(StarSystem system, string value) =>
        In(system).Any(e => value == AmbushTag
            ? e.Content.Kind == NebulaContentKind.Ambush
            : NebulaFamilies.Name(e.Field.Variant!.Family) == value);
}
