using System.Runtime.CompilerServices;
using So.Sim.World;

namespace So.Sim.Mining;

/// <summary>
/// The exotic.green_amber pools of the organic community: one at the Amberlight body of the community's
/// capital, and one in the first belt of each system in a seeded draw from the community's open space.
/// </summary>
public static class AmberDeposits
{
    public const string Anchor = "amber_deposit";
    /// <summary>How many systems per hundred thousand carry a drawn deposit.</summary>
    public const double PerHundredThousand = 150;
    /// <summary>The cap of the capital's Amberlight pool.</summary>
    public const double AmberlightCap = 200;
    public const double AmberlightReach = 2500;

    private const ulong Salt = 4705490051172418896UL;

    /// <summary>
    /// Built once per galaxy instance; the weak table drops the set when that galaxy is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<Galaxy, HashSet<uint>> Cache = new();

    public static IReadOnlySet<uint> Of(Galaxy galaxy) => Cache.GetValue(galaxy, Build);

    private static HashSet<uint> Build(Galaxy g)
    {
        var web = g.WebOfOrigin("organic");
        if (web < 0) return new HashSet<uint>();
        // At least one deposit. Math.Round takes halves to even, so 1,000 systems give 1.5 → 2 and
        // 3,000 give 4.5 → 4.
        var target = Math.Max(1, (int)Math.Round(PerHundredThousand * g.AllCount / 100_000));
        var chosen = new HashSet<uint>();
        // The seeded hash sets the order and the id breaks ties, so the choice follows the seed,
        // not the enumeration order.
        foreach (var id in g.OpenSpaceOf(web)
                     .OrderBy(id => SplitMix.Mix(Salt, g.Seed, id)).ThenBy(id => id))
        {
            if (chosen.Count >= target) break;
            // Beltless systems are passed over without counting, so the set falls short of the
            // target when open space runs out.
            if (g.Find(id) is { Belts: { Count: > 0 } }) chosen.Add(id);
        }
        return chosen;
    }

    /// <summary>This system's exotic.green_amber pool, or null.</summary>
    public static PoolSite? Pool(Galaxy galaxy, StarSystem s, int index)
    {
        var material = ExoticMaterials.Find("exotic.green_amber");
        if (material is null) return null;
        var seed = (uint)(SplitMix.Mix(Salt, s.Id, 1) & 0xFFFFFFFF);   // one deposit per site
        var web = galaxy.WebOfOrigin("organic");
        // The capital's Amberlight pool wins; a capital lacking that body falls through to the
        // drawn deposit.
        return web >= 0 && galaxy.IsWebCapital(s.Id) && galaxy.WebOf(s.Id) == web
            && s.Bodies.FirstOrDefault(b => b.Name == "Amberlight") is { } home
            ? new PoolSite(s.Id, index, material, PoolShape.Sphere, AmberlightCap, 0, seed)
            {
                Centre = home.Position,
                Inner = home.Radius,                 // the surface shell carries the deposit
                Outer = home.Radius + AmberlightReach,
                Body = home.Id,
            }
            : Of(galaxy).Contains(s.Id) && s.Belts.Count > 0
            ? new PoolSite(s.Id, index, material, PoolShape.Sphere,
                Math.Round(material.CapMin + (material.CapMax - material.CapMin)
                    * new SplitMix(seed).NextDouble()), 0, seed)
            {
                // The smaller belt radius keeps the whole sphere within the belt.
                Centre = s.Belts[0].Centre, Inner = 0, Outer = Math.Min(s.Belts[0].RadiusAlong, s.Belts[0].RadiusAcross),
            } : null;
    }
}
