using System.Linq;

namespace So.Sim.World;

/// <summary>Derives a cloud's variant -- family, strength, hue, mixed layers and shape -- from the system and the cloud's id.</summary>
public static class NebulaVariants
{
    /// <summary>
    /// This value mixes into every variant seed, so changing it redraws every cloud.
    /// </summary>
    private const ulong Salt = 0x4E4542554C415631uL; // "NEBULAV1"

    public static string ThemeOf(StarSystem s) => RegionTag.ThemeOf(s.Id);

    /// <summary>The theme's bias on a family's menu weight.</summary>
    public static double ThemeWeight(string theme, NebulaFamily f) => 1.0;

    /// <summary>FNV-1a over the id's characters.</summary>
    private static ulong Stable(string id)
    {
        ulong h = 14695981039346656037uL;
        // Each UTF-16 char is XORed in whole, not byte by byte. Unlike string.GetHashCode, the
        // result stays the same across processes.
        foreach (char c in id) h = (h ^ c) * 1099511628211uL;
        return h;
    }

    private static double U(ref SplitMix r) => r.NextDouble();

    /// <summary>The cloud's variant; with looks to avoid, redraws up to eight times until the look key is new.</summary>
    public static NebulaVariant Of(StarSystem s, string id, IReadOnlyCollection<int> avoid = null, bool authored = false)
    {
        ulong stable = Stable(id);
        NebulaVariant v = null;
        // Without an avoid set, only one draw is made.
        int tries = avoid != null && avoid.Count > 0 ? 8 : 1;
        for (int i = 0; i < tries; i++)
        {
            // Try 0 XORs in zero, so the first try always matches the draw made without an avoid
            // set.
            var r = new SplitMix(SplitMix.Mix(Salt, s.Id, stable ^ (ulong)i * 40503uL));
            v = Draw(s, id, ref r, authored);
            if (avoid == null || !avoid.Contains(v.LookKey)) return v;
        }
        // If all eight tries collide, the last draw is returned anyway.
        return v;
    }

    /// <summary>Forces family and shroud form, and optionally bound, shape class and strength; the caller's salt joins the seed.</summary>
    internal static NebulaVariant Forced(StarSystem s, string id, NebulaFamily family, ulong salt, ShroudForm form, double? bound, NebulaShapeClass? shape = null, double? strength = null)
    {
        ulong stable = Stable(id);
        // XORing the salt separates this stream from the one in Draw, for the same id.
        var r = new SplitMix(SplitMix.Mix(Salt ^ 0x5348524FuL, s.Id, stable ^ salt));
        // strength follows depth (lower security is denser), with taste noise; the draw happens even when strength is forced.
        var depth = Math.Clamp((1.0 - s.Security) / 0.30, 0, 1);
        var drawn = Math.Clamp(0.15 + 0.7 * depth + (U(ref r) - 0.5) * 0.3, 0, 1);
        // Because the draw always happens, hue and shape consume the same values whether or not
        // strength is forced.
        var str = strength ?? drawn;
        var hue = U(ref r);
        var (nebulaShape, sc) = DrawShape(s, ref r, null, bound, shape);
        return new NebulaVariant(family, str, hue, [], nebulaShape, sc, r.Next(), false) { Shroud = form };
    }

    private static NebulaVariant Draw(StarSystem s, string id, ref SplitMix r, bool authored)
    {
        NebulaFamily family;
        var theme = ThemeOf(s);
        if (authored)
        {
            // Only "ash_bloom" is Spore. Every other authored id is Veil.
            family = id == "ash_bloom" ? NebulaFamily.Spore : NebulaFamily.Veil;
        }
        else
        {
            var menu = NebulaFamilies.Menu(id);
            double Weight(NebulaFamily f) => NebulaVariants.ThemeWeight(theme, f);
            double wSum = 0;
            var weights = new double[menu.Length];
            // Caustic only weighs in below its security line.
            for (int i = 0; i < menu.Length; i++)
            {
                // The test is strict, so at security 0.85 Caustic's weight is 0.
                bool allowed = menu[i].Family != NebulaFamily.Caustic || s.Security < NebulaFamilies.CausticBelowSecurity;
                weights[i] = allowed ? menu[i].Weight * Weight(menu[i].Family) : 0;
                wSum += weights[i];
            }
            var wPick = U(ref r) * wSum;
            int pi = 0;
            // This is a weighted walk that skips zero weights and stops on the last entry, so
            // rounding residue and an all-zero menu both land there. For example, glowing_nebula
            // at security 0.9 has weights 40/16/22/18/0. A pick of 50 passes Ember, leaving 10,
            // which is below Static's 16, so the result is Static.
            while (pi < menu.Length - 1 && (weights[pi] <= 0 || wPick >= weights[pi])) { wPick -= weights[pi]; pi++; }
            // An empty menu falls back to Ink. The index is only read when the menu is non-empty.
            family = menu.Length == 0 ? NebulaFamily.Ink : menu[pi].Family;
        }
        // Strength: deeper is denser, ±0.15 taste noise.
        var depth = Math.Clamp((1.0 - s.Security) / 0.30, 0, 1);
        // Depth is 0 at security 1 and reaches 1 at security 0.7 or lower. At security 0.85,
        // strength is 0.5 ± 0.15.
        var strength = Math.Clamp(0.15 + 0.7 * depth + (U(ref r) - 0.5) * 0.3, 0, 1);
        var hue = U(ref r);
        // The mixture roll: 0-55% none, 55-90% one weaker layer, 90-100% two; Caustic and Pyre never layer, authored clouds skip it.
        var second = new List<(NebulaFamily, double)>();
        var others = authored ? new List<NebulaFamily>() : NebulaFamilies.Menu(id).Select(m => m.Family).Where(f => f != family && f != NebulaFamily.Caustic && f != NebulaFamily.Pyre).ToList();
        var mixRoll = U(ref r);
        // With one other family available, even the two-layer roll adds one layer.
        var extra = authored || others.Count == 0 ? 0 : mixRoll < 0.55 ? 0 : mixRoll < 0.9 ? 1 : Math.Min(2, others.Count);
        for (int i = 0; i < extra; i++)
        {
            // Removing the picked family keeps the two layers distinct. Each layer has strength
            // 0.25 to 0.40.
            var f = others[(int)(U(ref r) * others.Count) % others.Count];
            others.Remove(f);
            second.Add((f, 0.25 + 0.15 * U(ref r)));
        }
        var (shape, sc) = DrawShape(s, ref r, authored ? id : null);
        return new NebulaVariant(family, strength, hue, second, shape, sc, r.Next(), authored);
    }

    /// <summary>
    /// The shape draw: the bound from the 8%/84%/8% band (clamped for authored clouds, capped by the system's
    /// width), then the class from the four-class roll (0-35/35-70/70-90/90-100) unless forced, then the lobes.
    /// </summary>
    private static (NebulaShape shape, NebulaShapeClass cls) DrawShape(StarSystem s, ref SplitMix r, string authoredId, double? forceBound = null, NebulaShapeClass? forceClass = null)
    {
        var roll1 = U(ref r);
        // The bands are 3500–4500 (8%), 4500–9000 (84%) and 9000–11000 (8%).
        var bound = roll1 < 0.08 ? 3500 + 1000 * U(ref r) : roll1 > 0.92 ? 9000 + 2000 * U(ref r) : 4500 + 4500 * U(ref r);
        // authored bands: ash 3500-7000, others 4500-9500.
        if (authoredId != null)
        {
            bound = authoredId == "ash_bloom" ? Math.Clamp(bound, 3500, 7000) : Math.Clamp(bound, 4500, 9500);
        }
        // The sector cap is 30% of SectorRadius, but the 3000 floor wins. For example, a radius of
        // 8000 caps at 2400 and still yields 3000.
        bound = Math.Round(Math.Max(3000, Math.Min(bound, s.SectorRadius * 0.3)));
        // A forced bound overrides the band and both caps. The band draws above are still
        // consumed.
        if (forceBound != null) bound = Math.Round(forceBound.Value);
        var extent = bound / 1.25; // the core ellipse's half-extent so coverage reaches ShapeBound overall
        var roll2 = U(ref r);
        var cls = forceClass ?? (roll2 < 0.35 ? NebulaShapeClass.Round : roll2 < 0.70 ? NebulaShapeClass.Lobed : roll2 < 0.90 ? NebulaShapeClass.Elongated : NebulaShapeClass.Filament);
        var lobes = new List<NebulaLobe>();
        var coreAngle = r.NextAngle();
        switch (cls)
        {
            case NebulaShapeClass.Round:
                {
                    var major = Math.Round(extent * (0.92 + 0.08 * U(ref r)));
                    lobes.Add(new NebulaLobe(Vec2.Zero, major, Math.Round(major * (0.78 + 0.22 * U(ref r))), coreAngle));
                    break;
                }
            case NebulaShapeClass.Lobed:
                {
                    // The second U is only drawn after the first fails. This gives 2 lobes with
                    // 50% chance, 3 with 30% and 4 with 20%.
                    var lobeCount = U(ref r) < 0.50 ? 2 : U(ref r) < 0.60 ? 3 : 4;
                    var coreMajor = Math.Round(extent * (0.55 + 0.15 * U(ref r)));
                    lobes.Add(new NebulaLobe(Vec2.Zero, coreMajor, Math.Round(coreMajor * (0.85 + 0.15 * U(ref r))), coreAngle));
                    for (int li = 1; li < lobeCount; li++)
                    {
                        var major = Math.Round(extent * (0.35 + 0.20 * U(ref r)));
                        // distance keeps every lobe inside ShapeBound at every angle and caps the touch at 5%; the floor caps the overlap at 50%.
                        var dMax = Math.Min(extent * 1.25 - 1.25 * major, 0.95 * (coreMajor + major));
                        // dMin never exceeds dMax, so the range never inverts. For example, with
                        // extent 4000, core 2400 and lobe 1600, dMax is min(3000, 3800) = 3000 and
                        // dMin is 2000.
                        var dMin = Math.Min(0.5 * (coreMajor + major), dMax);
                        var dist = dMin + (dMax - dMin) * U(ref r);
                        var a = r.NextAngle();
                        lobes.Add(new NebulaLobe(new Vec2(Math.Round(FixedAngle.Cos(a) * dist), Math.Round(FixedAngle.Sin(a) * dist)), major, Math.Round(major * (0.85 + 0.15 * U(ref r))), r.NextAngle()));
                    }
                    break;
                }
            case NebulaShapeClass.Elongated:
                {
                    var ratio = 2.0 + U(ref r);
                    lobes.Add(new NebulaLobe(Vec2.Zero, Math.Round(extent), Math.Round(extent / ratio), coreAngle));
                    break;
                }
            default: // Filament
                {
                    // The 700 floor is capped by the extent below, so minor never exceeds major.
                    var minor = Math.Round(Math.Max(700, extent / 4.0));
                    lobes.Add(new NebulaLobe(Vec2.Zero, Math.Round(extent), Math.Min(minor, Math.Round(extent)), coreAngle));
                    if (U(ref r) < 0.5)
                    {
                        var b2 = Math.Round(extent * 0.55);
                        var side = U(ref r) < 0.5 ? -1 : 1;
                        // The second lobe sits half an extent along the core's axis, on a side
                        // chosen at random.
                        var along = Math.Round(extent * 0.5) * side;
                        // (U − 0.5) × 65536 × 0.11 spans about ±3604 angle units around the core
                        // angle.
                        var ang = coreAngle + (int)((U(ref r) - 0.5) * 65536.0 * 0.11);
                        lobes.Add(new NebulaLobe(new Vec2(Math.Round(FixedAngle.Cos(coreAngle) * along), Math.Round(FixedAngle.Sin(coreAngle) * along)), b2, Math.Min(Math.Round(minor * 0.9), b2), ang));
                    }
                    break;
                }
        }
        // The shape's seed keeps only the low 32 bits.
        return (new NebulaShape(lobes, (uint)(r.Next() & 0xFFFFFFFF)), cls);
    }
}
