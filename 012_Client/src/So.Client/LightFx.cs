using System.Collections.Generic;
using System.Numerics;
using So.Client.Gfx;
using So.Contracts;
using So.Sim;

namespace So.Client;

// Ship lamps: each beam that is on is drawn as a cone (or, for a full circle, a sweeping ring)
// with a glow at the lamp. Only the nearest four become real spot lights; the rest are drawn
// effects only.
internal sealed class LightFx
{
    public const int MaxDrawn = 12;
    private const float LampHeight = 3.0f; // above the hull

    public ReadOnlySpan<SpotLight> Spots => _spots.AsSpan(0, _count);
    private readonly List<(double distance, SpotLight spot)> _near = [];
    private SpotLight[] _spots = new SpotLight[4];
    private int _count;

    public int Drawn { get; private set; }

    // Light colour by the beam's people code.
    public static Vector3 Colour(LightPeopleCode people) => people switch
    {
        LightPeopleCode.Faulted => new Vector3(1.0f, 0.07f, 0.04f),
        LightPeopleCode.Labour => new Vector3(1.0f, 0.58f, 0.10f),
        _ => new Vector3(0.78f, 0.9f, 1.0f),
    };

    // Angle 0 is +Y of the 2D world.
    public static Vec2 Direction(int aim)
    {
        // Aim 0 gives (0, 1); the minus sign means a growing aim turns the beam toward −X.
        return new Vec2(-FixedAngle.Sin(aim), FixedAngle.Cos(aim));
    }

    /// <summary>
    /// The 2D Y axis maps to −Z in 3D, so every direction handed to the renderer flips its Y the
    /// same way.
    /// </summary>
    private static Vector3 World(Vec2 p, float height) => new((float)p.X, height, (float)-p.Y);

    // Distance along the beam to the first circle it meets; null if the whole segment misses.
    public static double? Hit(Vec2 from, Vec2 dir, Vec2 centre, double radius)
    {
        Vec2 toC = centre - from;
        double along = toC.X * dir.X + toC.Y * dir.Y;
        if (along <= 0) return null; // the hull is behind the lamp
        double sideways = toC.LengthSquared - along * along;
        if (sideways >= radius * radius) return null;
        // Example: from (0,0), dir (1,0), centre (10,0), radius 3 gives 10 − 3 = 7. A lamp inside
        // the circle gets 0.
        return Math.Max(0, along - Math.Sqrt(radius * radius - sideways));
    }

    public void Draw(
        Renderer renderer,
        IReadOnlyDictionary<uint, LightBeam> beams,
        uint own,
        Vec2 ownPos,
        Func<uint, Vec2?> where,
        IReadOnlyList<(uint ship, Vec2 position, double radius)> hits,
        double now)
    {
        _near.Clear();
        Drawn = 0;

        foreach ((uint ship, LightBeam beam) in beams)
        {
            if (!beam.On) continue;
            Vec2? at = ship == own ? ownPos : where(ship);
            if (at is not { } p) continue; // a beam held over from a ship already gone

            Vec2 dir = Direction(beam.Aim);
            double distance = (p - ownPos).Length;
            if (distance > beam.RangeM + 6000) continue; // too far off; skip the whole light

            Vector3 colour = Colour(beam.People);
            float flicker = 1f + 0.03f * MathF.Sin((float)now * 41f + ship * 1.7f);
            bool rotating = beam.ConeDeg >= 359;
            float half = (float)(beam.ConeDeg * 0.5 * Math.PI / 180.0);

            // A beam stops at the first other hull it hits.
            double range = beam.RangeM;
            if (!rotating)
            {
                foreach ((uint other, Vec2 centre, double radius) in hits)
                {
                    if (other == ship) continue;
                    if (Hit(p, dir, centre, radius) is { } d && d < range)
                        range = Math.Max(8, d);
                }
            }

            // Every lamp on the screen is in the budget, though only the nearest are lit.
            SpotLight spot = new(World(p, LampHeight), new Vector2((float)dir.X, (float)-dir.Y),
                rotating ? 2f : MathF.Cos(half), beam.RangeM, colour * 3.2f * flicker);
            _near.Add((distance, spot));

            // The cap follows dictionary order, not distance. Lamps past it still compete for the
            // four spot lights.
            if (Drawn >= MaxDrawn) continue;
            Drawn++;

            // Glow at the emitter.
            Vector3 lamp = World(p, LampHeight);
            // The golden-ratio fraction gives each ship a fixed seed in [0, 1).
            float seed = ship * 0.6180339f % 1f;
            if (rotating) Ring(renderer.Fx, lamp, beam.RangeM, colour, seed, now);
            else
            {
                Vector3 d = new((float)dir.X, 0, (float)-dir.Y);
                renderer.Fx.Cone(lamp, d, (float)range, half, new Vector4(colour * 1.1f * flicker, seed));
                renderer.Fx.Cone(lamp, d, (float)range, half * 0.35f, new Vector4(colour * 0.9f * flicker, seed + 0.31f));
                if (range < beam.RangeM)
                {
                    Vector3 end = World(p + dir * range, 0.3f);
                    renderer.Fx.Sprite(end, 6f + 2f * (float)Math.Sin(now * 9 + ship), new Vector4(colour * 1.5f, 1));
                    renderer.Fx.Sprite(end, 2f, new Vector4(Vector3.Lerp(colour, Vector3.One, 0.5f) * 3f, 1));
                }
            }

            renderer.Fx.Sprite(lamp, 4.5f, new Vector4(colour * 5f * flicker, 1));
        }

        _near.Sort((a, b) => a.distance.CompareTo(b.distance));
        // _spots holds exactly four, so n must never exceed 4.
        int n = Math.Min(_near.Count, 4);
        for (int i = 0; i < n; i++) _spots[i] = _near[i].spot;
        _count = n;
    }

    // A rotating lamp: a faint disc with sixteen turning arms over it.
    private static void Ring(FxBatch fx, Vector3 lamp, double range, Vector3 colour, float seed, double now)
    {
        // The disc first, under the arms.
        fx.Puff(lamp, (float)range * 0.5f, colour * 0.07f, seed);

        // At 0.18 rad/s, one turn takes about 35 s. The seed offsets each ship's phase.
        float t = (float)now * 0.18f + seed * 6.28f;
        for (int i = 0; i < 16; i++)
        {
            float a = t + i * MathF.Tau / 16;
            // Arm length varies between 0.8 and 1.0 of the range.
            fx.Cone(lamp, new Vector3(MathF.Cos(a), 0, MathF.Sin(a)), (float)range * (0.8f + 0.2f * MathF.Sin(i * 2.1f + seed * 9)), 0.06f,
                new Vector4(colour * 0.55f, seed + i * 0.07f));
        }
    }
}
