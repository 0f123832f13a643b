/*
 * Pure lookup tables for nebula families, with no shared state and no required call order. Effect
 * turns a family and a strength into gameplay modifiers through the shared B band. Colour blends a
 * family's two tints by hue. Menu gives weighted family choices for each phenomenon string. Name,
 * IsHurting and IsDrawnClass are direct mappings.
 */
namespace So.Sim.World;

/// <summary>
/// The nebula families: their effects by strength, their cloud colours, the spawn menus of the phenomena
/// that draw a cloud, and their names. LaneDrag is the drag inside the lanes; HeatDps is Pyre's heat.
/// </summary>
public static class NebulaFamilies
{
    /// <summary>Caustic only joins a menu's draw below this security.</summary>
    public const double CausticBelowSecurity = 0.85;

    /// <summary>Piecewise-linear band over strength: lo at 0, mid at 0.5, hi at 1.</summary>
    private static double B(double lo, double mid, double hi, double s) => s < 0.5 ? lo + (mid - lo) * (s * 2) : mid + (hi - mid) * ((s - 0.5) * 2);

    /// <summary>
    /// Strength s is meant to run from 0 to 1, but B never clamps it, so values outside that range
    /// extrapolate past lo or hi. For example, Ink drag at s = 0.25 is 0.20 + 0.10 × 0.5 = 0.25,
    /// and at s = 0.75 it is 0.30 + 0.10 × 0.5 = 0.35.
    /// </summary>
    public static NebulaEffect Effect(NebulaFamily f, double s)
    {
        // Each case overwrites only the fields it names, so every other modifier keeps its Calm
        // value.
        var e = NebulaEffect.Calm;
        switch (f)
        {
            case NebulaFamily.Ink:
                e.Drag = B(0.20, 0.30, 0.40, s);
                e.Clutter = B(0.8, 0.9, 0.95, s);
                e.Ink = true;
                break;
            case NebulaFamily.Ember:
                e.ShieldDps = e.GlowDps = B(1.5, 2.5, 4, s);
                e.Drag = B(0.05, 0.10, 0.15, s);
                e.Clutter = B(0.3, 0.45, 0.6, s);
                break;
            case NebulaFamily.Static:
                e.ShieldDps = e.DrainDps = B(2, 2.5, 3, s);
                // Regen falls as strength rises: 1.0 at s = 0, 0.85 at 0.5 and 0.7 at 1.
                e.Regen = 1 - B(0, 0.15, 0.3, s);
                e.Clutter = B(0.3, 0.4, 0.5, s);
                e.Drag = 0.05;
                break;
            case NebulaFamily.Spore:
                e.RadDps = B(0.4, 0.8, 1.2, s);
                e.Clutter = B(0.4, 0.55, 0.7, s);
                break;
            case NebulaFamily.Fog:
                // This band runs downward, from 0.85 to 0.60, so denser fog weakens lasers more.
                // Pyre's Cycle below falls the same way, from 0.92 to 0.72.
                e.Lasers = B(0.85, 0.725, 0.60, s);
                e.Misjump = B(0.05, 0.15, 0.25, s);
                e.Clutter = B(0.4, 0.50, 0.6, s);
                e.CoreNoJump = true;
                break;
            case NebulaFamily.Veil:
                e.Clutter = B(0.70, 0.825, 0.95, s);
                e.Lensing = B(0.2, 0.35, 0.5, s);
                break;
            case NebulaFamily.Lanes:
                e.Drag = e.LaneDrag = B(0.3, 0.5, 0.7, s);
                e.Clutter = B(0.2, 0.3, 0.4, s);
                break;
            case NebulaFamily.Pyre:
                e.HeatDps = B(0.8, 1.6, 2.6, s);
                e.Cycle = B(0.92, 0.85, 0.72, s);
                e.Clutter = B(0.2, 0.3, 0.4, s);
                e.Drag = 0.05;
                break;
            // Caustic has no case of its own, so it lands here together with any unlisted value.
            default:
                e.CorrodeDps = B(0.15, 0.3, 0.5, s);
                e.Drag = 0.05;
                e.Clutter = 0.2;
                break;
        }
        return e;
    }

    /// <summary>
    /// The two tints are blended linearly by hue, and fullness is returned unchanged as Strength.
    /// For example, Ember at hue 0.5 gives R = 0.85 + 0.10 × 0.5 = 0.90.
    /// </summary>
    public static (float R, float G, float B, float Strength) Colour(NebulaFamily f, double hue)
    {
        // Lanes has no entry here, so it takes the default tints and a fullness of 0.50.
        var (a, b, fullness) = f switch
        {
            NebulaFamily.Ink => ((0.14f, 0.10f, 0.07f), (0.20f, 0.14f, 0.10f), 0.80f),
            NebulaFamily.Ember => ((0.85f, 0.22f, 0.32f), (0.95f, 0.38f, 0.14f), 0.55f),
            NebulaFamily.Static => ((0.22f, 0.50f, 1.00f), (0.50f, 0.72f, 1.00f), 0.60f),
            NebulaFamily.Caustic => ((0.60f, 0.78f, 0.12f), (0.80f, 0.85f, 0.16f), 0.60f),
            NebulaFamily.Spore => ((0.14f, 0.46f, 0.26f), (0.24f, 0.54f, 0.16f), 0.75f),
            NebulaFamily.Fog => ((0.48f, 0.22f, 0.78f), (0.75f, 0.20f, 0.62f), 0.55f),
            NebulaFamily.Veil => ((0.33f, 0.52f, 0.54f), (0.44f, 0.60f, 0.60f), 0.35f),
            NebulaFamily.Pyre => ((1.00f, 0.50f, 0.05f), (1.00f, 0.72f, 0.14f), 0.60f),
            _ => ((0.55f, 0.38f, 0.18f), (0.62f, 0.32f, 0.15f), 0.50f),
        };
        // Clamping keeps the blend between the two tints, even when hue is out of range.
        float u = (float)Math.Clamp(hue, 0, 1);
        return (a.Item1 + (b.Item1 - a.Item1) * u, a.Item2 + (b.Item2 - a.Item2) * u, a.Item3 + (b.Item3 - a.Item3) * u, fullness);
    }

    /// <summary>The spawn-table menus: family and weight, security-gated by the caller.</summary>
    public static (NebulaFamily Family, double Weight)[] Menu(string phenomenon) => phenomenon switch
    {
        "dark_nebula" => [(NebulaFamily.Ink, 70), (NebulaFamily.Pyre, 22), (NebulaFamily.Veil, 8)],
        "glowing_nebula" => [(NebulaFamily.Ember, 40), (NebulaFamily.Static, 16), (NebulaFamily.Spore, 22), (NebulaFamily.Fog, 18), (NebulaFamily.Caustic, 4)],
        "dust_lanes" => [(NebulaFamily.Lanes, 70), (NebulaFamily.Pyre, 20), (NebulaFamily.Spore, 10)],
        _ => [],
    };

    /// <summary>
    /// Any value without its own entry falls back to "lanes".
    /// </summary>
    public static string Name(NebulaFamily f) => f switch
    {
        NebulaFamily.Ink => "ink",
        NebulaFamily.Ember => "ember",
        NebulaFamily.Static => "static",
        NebulaFamily.Caustic => "caustic",
        NebulaFamily.Spore => "spore",
        NebulaFamily.Fog => "fog",
        NebulaFamily.Veil => "veil",
        NebulaFamily.Lanes => "lanes",
        NebulaFamily.Pyre => "pyre",
        _ => "lanes",
    };

    /// <summary>Families that deal damage over time.</summary>
    public static bool IsHurting(NebulaFamily f) => f is NebulaFamily.Ember or NebulaFamily.Static or NebulaFamily.Caustic or NebulaFamily.Spore or NebulaFamily.Pyre;

    /// <summary>The phenomena that draw a nebula cloud.</summary>
    public static bool IsDrawnClass(string phenomenon) => phenomenon is "dark_nebula" or "glowing_nebula" or "dust_lanes";
}
