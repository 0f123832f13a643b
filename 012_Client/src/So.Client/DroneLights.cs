/*
 * Flashes are kept as a position, birth time and lifetime. Brightness turns each one's age into a
 * 0–1 envelope with a slight flicker, and both Lights and Draw skip any flash at or below 0.01 of
 * it. Lights refills one four-slot array, so the span it returns is overwritten by the next call.
 */
using System.Numerics;
using So.Client.Gfx;
using So.Sim;

namespace So.Client;

/// <summary>
/// The drones' flash lights: each drone bursts a short white flash with a
/// glow and a cloud of falling orange sparks. The nearest four lit ones also
/// light the scene as spot lights.
/// </summary>
internal sealed class DroneLights
{
    readonly List<(Vec2 At, double Born, double Life)> _drones = new();
    readonly SpotLight[] _spots = new SpotLight[4];

    public int Count => _drones.Count;
    public void Clear() => _drones.Clear();
    public void Add(Vec2 at, double born, double life) => _drones.Add((at, born, life));

    /// <summary>
    /// Ramps up over the first 0.6 seconds and fades over the last 30% of the life. For example,
    /// life 10 and age 8.5 give 1 × (1.5 / 3) = 0.5, times a flicker between 0.94 and 1. The result
    /// is 0 outside [0, life).
    /// </summary>
    public static float Brightness(double age, double life)
        => age < 0 || age >= life ? 0
            : (float)(Math.Clamp(age / 0.6, 0, 1) * Math.Clamp((life - age) / (life * 0.3), 0, 1))
                * (0.94f + 0.06f * MathF.Sin((float)age * 23));

    /// <summary>
    /// The plane's Y becomes negative Z, and height goes on Y.
    /// </summary>
    static Vector3 World(Vec2 p, float height) => new((float)p.X, height, (float)-p.Y);

    public ReadOnlySpan<SpotLight> Lights(double now, Vec2 near)
    {
        // Sorting by squared distance to near and taking four keeps the count within the _spots
        // array.
        var lit = _drones.Select(d => (d, B: Brightness(now - d.Born, d.Life)))
            .Where(x => x.B > 0.01f).OrderBy(x => (x.d.At - near).LengthSquared).Take(4).ToArray();
        for (int i = 0; i < lit.Length; i++)
            _spots[i] = new SpotLight(World(lit[i].d.At, 14), Vector2.Zero, 2f,
                520f * lit[i].B + 80f, new Vector3(1f, 0.93f, 0.8f) * (9 * lit[i].B));
        return _spots.AsSpan(0, lit.Length);
    }

    public void Draw(Renderer renderer, double now)
    {
        foreach (var (at, born, life) in _drones)
        {
            float b = Brightness(now - born, life);
            if (b <= 0.01f) continue;
            var p = World(at, 14);
            renderer.Fx.Sprite(p, 5 + 2 * b, new Vector4(1, 0.95f, 0.85f, 1) * (9 * b));
            renderer.Fx.Puff(p, 70 * b, new Vector3(1, 0.82f, 0.55f) * (0.2f * b), (float)(at.X * 0.013 + at.Y * 0.007));
            // Sparks weave and fall away under the burst.
            float seed = (float)(at.X * 0.37 + at.Y * 0.11);
            for (int i = 0; i < 7; i++)
            {
                // The drone's seed offsets each spark's phase. age × 0.5 mod 1 repeats every 2
                // units of age, so each spark drops from 5 to 25 and fades out before it restarts.
                float age = (float)(now * (1.3 + i * 0.17)) + seed + i * 1.9f;
                float t = age * 2.1f + i * 0.9f;
                float drop = 5 + 20 * (age * 0.5f % 1f);
                renderer.Fx.Sprite(p + new Vector3(MathF.Cos(t) * drop, -drop * 0.6f, MathF.Sin(t) * drop),
                    0.9f, new Vector4(1f, 0.6f, 0.2f, 1) * (3f * b * (1 - (age * 0.5f % 1f))));
            }
        }
    }
}
