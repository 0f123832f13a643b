namespace So.Sim.World;

/// <summary>Region Tag shrouds (§13.3): which systems read from far away, the Nebula family behind the
/// veil, its share, its reach behind the local edge. The veil in one roll, the family in a separate
/// stream. Locked numbers: 0.5 %/2 % by Security band (< 0.7, sector radius >= 12 000 km, no hand-built
/// plan, no phenomenon site); full share uniform on [0.25, 0.40].</summary>
public static class Shrouds
{
    public const double FullRate = 0.005, BankRate = 0.02;
    public const double ShareMin = 0.25, ShareMax = 0.40;
    public const double ClutterFloor = 0.5;
    public const double BelowSecurity = 0.70;
    /// <summary>
    /// Changing this salt reshuffles every system's veil, family and bank placement, because all
    /// three streams here are mixed from it.
    /// </summary>
    const ulong Salt = 0x5348_524F_5544_5637; // "SHROUDV7"
    public static readonly (NebulaFamily family, double w)[] FullMenu =
    [
        (NebulaFamily.Pale, 45), (NebulaFamily.Shadow, 30), (NebulaFamily.Veil, 15), (NebulaFamily.Mire, 10),
    ];
    public static readonly (NebulaFamily family, double w)[] BankMenu =
    [
        (NebulaFamily.Pale, 20), (NebulaFamily.Shadow, 15), (NebulaFamily.Mire, 8), (NebulaFamily.Veil, 17),
        (NebulaFamily.Emission, 18), (NebulaFamily.Reflection, 8), (NebulaFamily.Planetary, 7),
        (NebulaFamily.Supernova, 5), (NebulaFamily.Aurora, 2),
    ];
    public static string ClassOf(NebulaFamily f) => f switch
    {
        NebulaFamily.Pale or NebulaFamily.Shadow or NebulaFamily.Mire => "dark_nebula",
        NebulaFamily.Lanes => "dust_lanes",
        _ => "glowing_nebula",
    };
    public static ShroudForm Roll(uint id)
    {
        // The veil roll uses sub-stream 0 and the family uses 250, so which family a system gets
        // does not depend on where its veil roll fell.
        var r = new SplitMix(SplitMix.Mix(Salt, id, 0)).NextDouble();
        double m = PlanSketch.ShroudMul(RegionTag.ThemeOf(id));
        // With m = 1, r in [0, 0.005) gives Full. m scales both thresholds together.
        if (r < FullRate * m) return ShroudForm.Full;
        // 0.025 is FullRate + BankRate, so at m = 1 the Bank band is [0.005, 0.025), 2 % wide.
        if (r < 0.025 * m) return ShroudForm.Bank;
        return ShroudForm.None;
    }

    /// <summary>
    /// Id 0 never qualifies. A system needs security below 0.70, no sites, no compact star, none of
    /// the three listed archetypes, and a sector radius of at least 12 000.
    /// </summary>
    public static bool Eligible(StarSystem s)
        => s.Id != 0 && !s.HandBuilt && s.Security < BelowSecurity && s.Sites.Count == 0
           && s.Star is not StarClass.BlackHole and not StarClass.NeutronStar
           && s.Archetype is not (Archetype.Home or Archetype.Passage or Archetype.Hub)
           && s.SectorRadius >= 12_000;

    /// <summary>The rolled veil of a system as built: never on hand-built plans, secure space, or the deep rim.</summary>
    public static ShroudForm Of(StarSystem s) => Eligible(s) ? Roll(s.Id) : ShroudForm.None;

    public static NebulaFamily FamilyOf(uint id, ShroudForm form)
    {
        var r = new SplitMix(SplitMix.Mix(Salt, id, 250));
        var menu = form == ShroudForm.Full ? FullMenu : BankMenu;
        // t is uniform on [0, sum of weights). With FullMenu the sum is 100, and t = 50 steps past
        // Pale (45) to land on Shadow with 5 left.
        double t = r.NextDouble() * menu.Sum(m => m.w);
        foreach (var (f, w) in menu) { if (t < w) return f; t -= w; }
        // This is reached only if rounding leaves t at or above the running sum.
        return menu[^1].family;
    }

    internal static void Build(StarSystem s, List<SpaceField> list)
    {
        var form = Of(s);
        if (form == ShroudForm.None) return;
        var family = FamilyOf(s.Id, form);
        var cls = ClassOf(family);
        // This is a third sub-stream, so the build draws do not shift the veil or family rolls.
        var rng = new SplitMix(SplitMix.Mix(Salt, s.Id, 0xB0));
        // The shared seed is drawn first. Moving this draw changes every later value in the build.
        uint seed = (uint)(rng.Next() & 0xffffffff);
        double sector = s.SectorRadius;
        if (form == ShroudForm.Full) // the whole overlay: the system seeds none of its own (§13.3)
        {
            // Gives one to three clouds: a base of one, plus one on a 50 % draw, plus one on a 20
            // % draw.
            int n = 1 + (rng.NextDouble() < 0.5 ? 1 : 0) + (rng.NextDouble() < 0.2 ? 1 : 0);
            for (int k = 0; k < n; k++)
            {
                // Each cloud gets strength 0.6–1.0 and bound 3500–5500.
                double share = 0.6 + 0.4 * rng.NextDouble();
                double bound = 3500 + 2000 * rng.NextDouble();
                var v = NebulaVariants.Forced(s, cls, family, (ulong)(0xC0 + k), ShroudForm.Full, bound, strength: share);
                var at = SpaceFields.Place(s, list, v.Shape.Bound, ref rng);
                // A cloud that does not clear is dropped, but its draws are already spent, so the
                // stream stays aligned.
                if (SpaceFields.Clear(s, list, at, v.Shape.Bound))
                    list.Add(new SpaceField(cls, FieldKind.Nebula, at, v.Shape.Bound, (uint)(rng.Next() & 0xffffffff)) { Edge = 1200, Variant = v });
            }
            // 1.25 times the sector covers the whole sector from the centre. For example, sector
            // 12 000 gives radius 15 000.
            double radius = Math.Round(sector * 1.25);
            var shape = new NebulaShape([new NebulaLobe(Vec2.Zero, radius, radius, 0)], (uint)(rng.Next() & 0xffffffff));
            double overlayShare = ShareMin + (ShareMax - ShareMin) * rng.NextDouble();
            var overlay = new NebulaVariant(family, 0.15 + 0.7 * rng.NextDouble(), rng.NextDouble(), [], shape, default, rng.Next(), false)
                { Shroud = ShroudForm.Full, ShroudShare = overlayShare };
            list.Add(new SpaceField(cls, FieldKind.Nebula, Vec2.Zero, shape.Bound, seed) { Edge = 1200, Variant = overlay });
            return;
        }
        // the bank (§13.3): one Thin slab between the star's keep-out and the sector edge,
        // centred on a mid-system body when one is picked.
        double fit = (sector - s.StarKeepOut - 3500) / 2;      // reachable half beyond the star flyby wall
        // The wanted bound is 30–48 % of the sector. The loop caps it at fit.
        double bankBound = sector * (0.30 + 0.18 * rng.NextDouble());
        // The && short-circuits, so a hurting family never gets a body and never spends the 0.6
        // draw.
        var body = !NebulaFamilies.IsHurting(family) && rng.NextDouble() < 0.6 ? PickBody(s, ref rng) : null;
        for (int k = 0; k < 36; k++)
        {
            // 36 tries in three size steps: tries 0–11 at full size, 12–23 at 0.80, and 24–35 at
            // 0.62.
            double bound = Math.Min(bankBound, fit) * (k < 12 ? 1.0 : k < 24 ? 0.80 : 0.62);
            // Bound only shrinks across tries, so once it is under 4500 no later try can fit.
            if (bound < 4500) return;                          // no sane size fits this system: no bank
            var v = NebulaVariants.Forced(s, cls, family, (ulong)(0xBA + k * 7), ShroudForm.Bank, bound, NebulaShapeClass.Thin);
            double reach = v.Shape.Bound;
            // The centre must sit in the ring [r0, rmax] so the slab clears the star's keep-out by
            // 3000 and the edge by 500.
            double r0 = reach + s.StarKeepOut + 3000, rmax = sector - reach - 500;
            // Skipping to the next try lets a smaller bound open the ring.
            if (rmax <= r0) continue;
            Vec2 at;
            // Only the first 18 tries aim at the body. A body within 1 unit of the origin has no
            // usable direction.
            if (body != null && k < 18 && body.Position.Length > 1.0)
            {
                var unit = body.Position * (1 / body.Position.Length);
                at = unit * Math.Clamp(body.Position.Length, r0, rmax);
            }
            else { int ang = rng.NextAngle(); var unit = new Vec2(FixedAngle.Cos(ang), FixedAngle.Sin(ang)); at = unit * (r0 + (rmax - r0) * rng.NextDouble()); }
            // Whole-unit coordinates keep the stored centre exact across runs.
            at = new Vec2(Math.Round(at.X), Math.Round(at.Y));
            // Only hurting banks must clear the fields already placed. Other banks may overlap
            // them.
            if (NebulaFamilies.IsHurting(family) && !SpaceFields.Clear(s, list, at, reach)) continue;
            list.Add(new SpaceField(cls, FieldKind.Nebula, at, reach, seed) { Edge = 1200, Variant = v });
            return;
        }
    }

    /// <summary>A top-level, unrestricted body for a bank deposit to veil (§13.3).</summary>
    static SystemBody? PickBody(StarSystem s, ref SplitMix r)
    {
        var bodies = s.Bodies.Where(b => !b.Restricted && b.Parent == 0).ToList();
        // NextDouble is below 1, and the modulo keeps the index in range even if the product
        // rounds up to Count.
        return bodies.Count == 0 ? null : bodies[(int)(r.NextDouble() * bodies.Count) % bodies.Count];
    }
}
