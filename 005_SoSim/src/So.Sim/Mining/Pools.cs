using System.Linq;
using So.Sim.Logistics;
using So.Sim.World;

namespace So.Sim.Mining;

/// <summary>
/// The standing pools, derived by phenomenon from the geometry the scene already carries. Nothing here
/// edits a system or a galaxy.
/// </summary>
public static class Pools
{
    private const ulong Salt = 5786931235427534148UL;

    /// <summary>The multipliers a rich nebula pool applies to its cap and its regrowth.</summary>
    public const double RichCap = 2, RichRegrow = 1.5;

    /// <summary>Whether this system and material make a rich nebula pool: the first unauthored cloud of
    /// the material's nebula phenomenon holds a pool.</summary>
    public static bool RichNebula(StarSystem s, ExoticMaterial m) =>
        m.Phenomenon is "glowing_nebula" or "dust_lanes" &&
            s.Fields.FirstOrDefault(f => f.Kind == FieldKind.Cloud && f.Phenomenon == m.Phenomenon
                && f.Variant is { Authored: false }) is { } v &&
        NebulaContents.Of(s, v).Kind == NebulaContentKind.Pool;

    public static IReadOnlyList<PoolSite> Native(StarSystem s)
    {
        var list = new List<PoolSite>();
        var fields = s.Fields;
        // Each material whose host phenomenon the system carries may yield a pool.
        foreach (var m in ExoticMaterials.All)
        {
            if (!s.Phenomena.Contains(m.Phenomenon)) continue;
            // Each material draws from its own stream, keyed by the system and a hash of the
            // material id, so its rolls do not shift when other materials are skipped or added.
            var r = new SplitMix(SplitMix.Mix(Salt, s.Id, Stable(m.Id)));
            var rich = RichNebula(s, m);
            // The host roll is taken even for a rich nebula, so the draws after it are the same
            // either way.
            if (r.NextDouble() >= m.HostShare && !rich) continue;
            var seed = (uint)(r.Next() & 0xFFFFFFFF);
            var cap = Math.Round(m.CapMin + (m.CapMax - m.CapMin) * r.NextDouble());
            // Cap in whole units, regrowth to one decimal.
            var regrow = Math.Round((m.RegrowMin + (m.RegrowMax - m.RegrowMin) * r.NextDouble()) * 10) / 10;
            // A rich nebula doubles the cap and scales regrowth by RichRegrow, rounded again to
            // one decimal: 2.4 becomes 3.6.
            if (rich) { cap = Math.Round(cap * 2); regrow = Math.Round(regrow * RichRegrow * 10) / 10; }
            // Only kept pools take an index, so indexes run 0 to n-1 without gaps.
            var index = list.Count;
            var pool = new PoolSite(s.Id, index, m, PoolShape.Zone, cap, regrow, seed);
            // A pulsar's pool is a ring about the star that glitches rather than regrows.
            if (m.Phenomenon == "pulsar")
            {
                // The interval is 10 to 40 whole days (floor of 31x adds 0 to 30), and the phase
                // lands inside the first interval.
                var ticks = (long)(10 + Math.Floor(31 * r.NextDouble())) * 86400 * SimConstants.SimulationTickHz;
                // A pulsar pool starts at the material's full cap and never regrows; only glitches
                // refill it.
                pool = pool with { Shape = PoolShape.Ring,
                    Inner = s.StarKeepOut + 500, Outer = s.StarKeepOut + 4000,
                    Cap = m.CapMax, RegrowPerDay = 0, GlitchTicks = ticks,
                    GlitchPhase = (long)Math.Floor(ticks * r.NextDouble()) };
            }
            else if (Shaped(s, m.Phenomenon, pool) is { } shaped) pool = shaped;
            else continue;
            list.Add(pool);
        }
        // A singular anchor's pool, when the system carries its anchor phenomenon.
        var anchor = SingularSites.At(Galaxy.Launch, s.Id);
        if (anchor is not null && ExoticMaterials.Find(anchor.Material) is { } anchorMaterial
            && s.Phenomena.Contains(anchor.Anchor!))
        {
            // The anchor seed is the stream key itself, not a draw from it.
            var seed = (uint)(SplitMix.Mix(Salt, s.Id, Stable(anchorMaterial.Id)) & 0xFFFFFFFF);
            var pool = new PoolSite(s.Id, list.Count, anchorMaterial, PoolShape.Sphere, 3,
                Math.Round(SingularSites.RegrowPerDay(s.Id) * 100) / 100, seed)
                { Inner = s.StarKeepOut + 500, Outer = s.StarKeepOut + 5000 };
            var fieldIndex = -1;
            for (var k = 0; k < fields.Count && fieldIndex < 0; k++)
                if (fields[k].Phenomenon == anchor.Anchor) fieldIndex = k;
            // A magnetar's pool stays a sphere about the star even when a field of that phenomenon
            // exists.
            if (fieldIndex >= 0 && anchor.Anchor != "magnetar") pool = pool with { Shape = PoolShape.Zone, Field = fieldIndex };
            list.Add(pool);
        }
        if (s.StarLevel.Any(r => r.Id == "quark_star"))
        {
            var quark = ExoticMaterials.Find("singular.quark_matter");
            var surface = -1;
            for (var k = 0; k < fields.Count && surface < 0; k++)
                if (fields[k].Phenomenon == "quark_star") surface = k;
            // Both the material and a quark_star field are needed, else no pool.
            if (quark is not null && surface >= 0)
            {
                var seed = (uint)(SplitMix.Mix(Salt, s.Id, Stable(quark.Id)) & 0xFFFFFFFF);
                list.Add(new PoolSite(s.Id, list.Count, quark, PoolShape.Zone, 3,
                    Math.Round(SingularSites.RegrowPerDay(s.Id) * 100) / 100, seed) { Field = surface });
            }
        }
        return list;
    }

    /// <summary>
    /// The order fixes the placed indexes: the amber pool comes before the drift pool.
    /// </summary>
    private static readonly Func<Galaxy, StarSystem, int, PoolSite?>[] Placed =
        [AmberDeposits.Pool, DriftDeposits.Pool];

    /// <summary>This system's pools: what its phenomena define, then whatever the galaxy's placed pool
    /// entities declare on it at the following indexes.</summary>
    public static IReadOnlyList<PoolSite> Of(StarSystem s, Galaxy galaxy)
    {
        var native = Native(s);
        List<PoolSite>? list = null;
        // Each placed pool takes the next index after all before it; the native list is copied
        // only when one is added.
        foreach (var pool in Placed)
            if (pool(galaxy, s, list?.Count ?? native.Count) is { } site)
                (list ??= native.ToList()).Add(site);
        return list ?? (IReadOnlyList<PoolSite>)native;
    }

    /// <summary>The shape per phenomenon, read through the scene; null when the scene lacks the
    /// geometry the shape needs.</summary>
    public static PoolSite? Shaped(StarSystem s, string phenomenon, PoolSite site)
    {
        var fields = s.Fields;
        switch (phenomenon)
        {
            case "accreting_black_hole":
                // The disk whose index counts the black holes before the site.
                int well = -1, star = 0;
                // The disk index counts the black-hole sites before the first accreting one: sites
                // [black hole, star, accreting black hole] give well 1.
                while (star < s.Sites.Count && well < 0)
                {
                    if (s.Sites[star].Phenomenon == "accreting_black_hole")
                        well = s.Sites.Take(star).Count(x => x.IsBlackHole);
                    star++;
                }
                return well < 0 ? null : site with { Shape = PoolShape.Disk, Well = well };
            case "supernova_shock":
                var blast = IndexOf(fields, FieldKind.Blastwall, phenomenon);
                return blast < 0 ? null : site with { Shape = PoolShape.BehindShock, Field = blast };
            case "pulsar": // ring about the star
                return site with { Shape = PoolShape.Ring, Inner = s.StarKeepOut + 500, Outer = s.StarKeepOut + 4000 };
            case "microquasar":
                var beam = IndexOf(fields, FieldKind.Beam, phenomenon);
                // The ring spans 25% to 60% of the beam radius; a radius of 8,000 gives 2,000 to
                // 4,800.
                return beam < 0 ? null
                    : site with { Shape = PoolShape.Ring, Inner = fields[beam].Radius * 0.25,
                        Outer = fields[beam].Radius * 0.6 };
            case "wolf_rayet":
                var wind = IndexOf(fields, FieldKind.Pinwheel, phenomenon);
                return wind < 0 ? null
                    : site with { Shape = PoolShape.Ring, Inner = fields[wind].Length,
                        Outer = fields[wind].Radius };
        }
        // Any other phenomenon is a zone over its first field of that phenomenon.
        for (var k = 0; k < fields.Count; k++)
            if (fields[k].Phenomenon == phenomenon) return site with { Shape = PoolShape.Zone, Field = k };
        return null;
    }

    private static int IndexOf(IReadOnlyList<SpaceField> fields, FieldKind kind, string phenomenon)
    {
        for (var k = 0; k < fields.Count; k++)
            if (fields[k].Kind == kind && fields[k].Phenomenon == phenomenon) return k;
        return -1;
    }

    /// <summary>A visitor's core pool: a sphere about the visitor's position at the given orbit tick, or
    /// null when it carries no core.</summary>
    public static PoolSite? Visitor(Stranger v, long orbitTick) =>
        !v.HasCore || ExoticMaterials.Find("exotic.visitor_core") is not { } core ? null
        : new PoolSite(v.System, v.PoolIndex, core,
            PoolShape.Sphere, v.CoreUnits, 0, v.Seed)
            { Inner = 0, Outer = 500, Centre = v.PositionAt(orbitTick) };

    /// <summary>A shredding event's debris pool: a shell about the well the event is anchored to, with
    /// cap and regrowth drawn from the event's seed.</summary>
    public static PoolSite? Debris(StarSystem s, ShreddingEvent e)
    {
        var mat = ExoticMaterials.Find("exotic.black_hole_plasma")!;
        var r = new SplitMix(SplitMix.Mix(Salt, e.Seed, 0x44_45_42_52ul));
        var cap = Math.Round(mat.CapMin + (mat.CapMax - mat.CapMin) * r.NextDouble());
        var regrow = Math.Round((mat.RegrowMin + (mat.RegrowMax - mat.RegrowMin) * r.NextDouble()) * 10) / 10;
        // An event without a valid well index centres on the origin.
        var well = e.Well >= 0 && e.Well < s.Wells.Count ? s.Wells[e.Well].Centre : Vec2.Zero;
        // Debris takes indexes 100 to 199 for a non-negative event index.
        return new PoolSite(s.Id, 100 + e.Index % 100, mat, PoolShape.Sphere, cap, regrow, e.Seed)
            { Inner = 3000, Outer = 8000, Centre = well };
    }

    /// <summary>A kilonova's heart deposit: a sphere about the kilonova's heart, with cap and regrowth
    /// drawn from the event key.</summary>
    public static PoolSite Kilonova(StarSystem s, string eventKey, long number)
    {
        var mat = ExoticMaterials.Find("exotic.supernova_heavy_ore")!;
        var key = Logistics.StoryVerbs.Seed(eventKey);
        var r = new SplitMix(SplitMix.Mix(Salt, key, 0x4B_49_4C_4Ful));
        var cap = Math.Round(mat.CapMin + (mat.CapMax - mat.CapMin) * r.NextDouble());
        var regrow = Math.Round((mat.RegrowMin + (mat.RegrowMax - mat.RegrowMin) * r.NextDouble()) * 10) / 10;
        // Kilonova deposits take indexes 200 to 299 for a non-negative number.
        return new PoolSite(s.Id, 200 + (int)(number % 100), mat, PoolShape.Sphere, cap, regrow, (uint)(key & 0xFFFFFFFF))
            { Inner = 0, Outer = 2500,
              Centre = LaterPhenomena.KilonovaHeart(eventKey, s.SectorRadius) };
    }

    /// <summary>Every pool whose shape contains the point. Multiple matches are legal.
    /// <paramref name="reach"/> widens the behind-shock depth.</summary>
    public static IEnumerable<PoolSite> At(StarSystem s, IReadOnlyList<PoolSite> pools, Vec2 p, long tick,
        IReadOnlyList<Body>? bodies = null, double reach = 1)
    {
        foreach (var pool in pools)
            if (pool.Contains(s, p, tick, bodies, reach)) yield return pool;
    }

    // FNV-1a over the id's characters.
    private static ulong Stable(string id)
    {
        // FNV-1a 64-bit offset basis and prime over whole UTF-16 chars; unlike string.GetHashCode
        // the result is the same in every process, so seeds replay.
        var h = 14695981039346656037UL;
        foreach (var c in id) h = (h ^ c) * 1099511628211UL;
        return h;
    }
}
