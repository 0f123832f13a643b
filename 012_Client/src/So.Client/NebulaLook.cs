namespace So.Client;

using System.Numerics;
using So.Sim.World;

/// <summary>
/// How a <see cref="NebulaFamily"/> shows itself: palette, opacity, rim lift and glow, the authored pictures
/// it prefers, its overlay plate, and the baked colour noise its clouds are drawn with. Pure — so a
/// headless test can pin the tints without a GPU or a window.
/// </summary>
internal static class NebulaLook
{
    /// <summary>The per-field colour noise's side — large enough that the drawn cloud carries no visible tiling.</summary>
    internal const int NoiseSize = 1024;

    /// <summary>
    /// A family's palette, the volume's opacity, its alpha-edge lift, and its emissive gain over the scene.
    /// <paramref name="hue"/> (clamped to 0–1) is the per-instance subhue: it blends the body between two
    /// neighbouring palette anchors so a galaxy's bands are not one flat tint.
    /// </summary>
    internal static Palette Of(NebulaFamily f, double hue)
    {
        // The subhue is clamped, so out-of-range values pin to an anchor. At h = 0 the body is the
        // first anchor and at 1 the second. At 0.5 Ink's body is (0.23, 0.0825, 0.026).
        var h = (float)Math.Clamp(hue, 0, 1);
        Vector3 Blend(Vector3 a, Vector3 z) => Vector3.Lerp(a, z, h);
        // Only the body blends with the subhue; the deep and hot colours are fixed per family.
        // Pyre, which has no arm of its own, takes the last arm.
        return f switch
        {
            // Sky Shroud's dust is not a loose cloud floating in the dark: where light does reach it
            // reads as a heavy phase — warm umber body, copper sheen edge.
            NebulaFamily.Ink => new(new Vector3(0.004f, 0.002f, 0.002f),
                Blend(new(0.20f, 0.075f, 0.030f), new(0.26f, 0.090f, 0.022f)),
                new Vector3(1.7f, 0.55f, 0.13f), Opacity: 3.2f, Rim: 0.85f, Glow: 0.1f),
            NebulaFamily.Emission => new(new Vector3(0.04f, 0.002f, 0.006f),
                Blend(new(0.80f, 0.04f, 0.06f), new(0.95f, 0.13f, 0.018f)),
                new Vector3(3.2f, 1.25f, 0.28f), Opacity: 1.9f, Rim: 1.25f, Glow: 0.95f),
            NebulaFamily.Reflection => new(new Vector3(0.002f, 0.008f, 0.06f),
                Blend(new(0.018f, 0.11f, 0.78f), new Vector3(0.035f, 0.24f, 0.95f)),
                new Vector3(0.4f, 0.9f, 2.3f), Opacity: 1.8f, Rim: 1.05f, Glow: 0.46f),
            NebulaFamily.Caustic => new(new Vector3(0.008f, 0.020f, 0.001f),
                Blend(new(0.32f, 0.62f, 0.012f), new(0.52f, 0.72f, 0.010f)),
                new Vector3(2.4f, 3.1f, 0.25f), Opacity: 2.2f, Rim: 1.05f, Glow: 0.85f),
            NebulaFamily.Spore => new(new Vector3(0.004f, 0.016f, 0.010f),
                Blend(new(0.035f, 0.40f, 0.17f), new(0.09f, 0.50f, 0.085f)),
                new Vector3(0.95f, 2.1f, 0.55f), Opacity: 2.5f, Rim: 0.9f, Glow: 0.6f),
            NebulaFamily.Fog => new(new Vector3(0.018f, 0.002f, 0.036f),
                Blend(new(0.34f, 0.022f, 0.70f), new(0.70f, 0.016f, 0.38f)),
                new Vector3(2.7f, 0.55f, 2.5f), Opacity: 1.9f, Rim: 1.15f, Glow: 0.72f),
            NebulaFamily.Veil => new(new Vector3(0.001f, 0.012f, 0.018f),
                Blend(new(0.02f, 0.27f, 0.30f), new(0.035f, 0.36f, 0.34f)),
                new Vector3(0.42f, 1.55f, 1.55f), Opacity: 0.9f, Rim: 0.7f, Glow: 0.55f),
            NebulaFamily.Lanes => new(new Vector3(0.016f, 0.005f, 0.001f),
                Blend(new(0.62f, 0.26f, 0.03f), new(0.68f, 0.17f, 0.018f)),
                new Vector3(2.7f, 1.45f, 0.36f), Opacity: 2.2f, Rim: 1.1f, Glow: 0.55f),
            _ => new(new Vector3(0.06f, 0.004f, 0.001f),
                Blend(new(1.10f, 0.22f, 0.008f), new(1.20f, 0.27f, 0.010f)),
                new Vector3(3.4f, 0.8f, 0.12f), Opacity: 2.4f, Rim: 1.45f, Glow: 1.35f)
        };
    }

    /// <summary>The authored pictures a family draws, most-preferred first.</summary>
    internal static string[] Pictures(NebulaFamily f) => f switch
    {
        // Sky Shroud Ink first: the distinct near-black mat the name promises.
        NebulaFamily.Ink => ["sky_shroud_ink", "nebula_ink_02", "nebula_ink_01"],
        NebulaFamily.Emission => ["nebula_red", "nebula_ember_02", "nebula_amber_01"],
        NebulaFamily.Reflection => ["nebula_blue", "nebula_azure_02", "nebula_azure_03"],
        // nebula_reef_01 is left out: its magenta side reads worse than Dopamine's own quadrants.
        NebulaFamily.Caustic => ["nebula_caustic_01", "nebula_green", "nebula_reef_02"],
        // Latent Heat is the warm hot dust — pyre_01 (ember-and-ash) first.
        NebulaFamily.Pyre => ["nebula_pyre_01", "nebula_red", "nebula_amber_01"],
        NebulaFamily.Spore => ["nebula_spore_01", "nebula_reef_01", "nebula_teal_02", "nebula_reef_02"],
        // Euphoric reads as radiant mist that has parted: the Sky Shroud Fog dust, then the violet it haloes.
        NebulaFamily.Fog => ["sky_shroud_fog", "nebula_violet_01", "nebula_violet_02"],
        // Serotonin is calm haze — the Veil dust curtain, cool whisper after.
        NebulaFamily.Veil => ["sky_shroud_veil", "nebula_teal_02", "nebula_azure_03"],
        // The Lanes Shroud's dust reads as crosswinds, not a flood — the Lanes plate family leads.
        NebulaFamily.Lanes => ["sky_shroud_lanes", "nebula_amber_02", "nebula_amber_01"],
        _ => ["nebula_red", "nebula_amber_01", "sky_shroud_ink"]
    };

    /// <summary>
    /// A manifold's picture: of the family's authored pictures that <paramref name="has"/> accepts, a
    /// dust-shrouded variant takes the first, any other picks one off its shape's noise seed;
    /// <c>null</c> when none of the family's pictures exists.
    /// </summary>
    internal static string? PictureFor(NebulaVariant v, Func<string, bool> has)
    {
        // Where keeps the preference order, so index 0 is still the family's most-preferred
        // picture that exists.
        var rim = Pictures(v.Family).Where(has).ToArray();
        if (rim.Length == 0) return null;
        // The seed is shifted past its low 7 bits before the unsigned modulo, so the index is
        // never negative. For example, seed 1000 >> 7 = 7, and 7 % 3 = 1 picks the second of
        // three.
        if (v.Shroud != ShroudForm.Full)
            return rim[(int)((v.Shape.NoiseSeed >> 7) % (uint)rim.Length)];
        return rim[0];   // a Sky Shroud volume has no rim to wear one — it carries its family's own dust atlas
    }

    /// <summary>
    /// The family's authored overlay <em>plate</em>, or <c>null</c> — only the Sky Shroud families (Ink, Fog,
    /// Veil, Lanes) ship one, and only when <paramref name="has"/> finds it.
    /// </summary>
    internal static string? PlateFor(NebulaFamily f, Func<string, bool> has)
    {
        // Only these four families name a plate; every other family gets null and never reaches
        // the has call.
        string? name = f switch
        {
            NebulaFamily.Ink => "sky_shroud_ink",
            NebulaFamily.Fog => "sky_shroud_fog",
            NebulaFamily.Veil => "sky_shroud_veil",
            NebulaFamily.Lanes => "sky_shroud_lanes",
            _ => null
        };
        // has is consulted only for a named plate, and at most once per call.
        return (name is not null && has(name)) ? name : null;
    }

    /// <summary>
    /// The gain to apply to <see cref="PlateFor"/>'s plate: Sky Shroud Ink gets a strong lift over the
    /// pictures it floats above, Fog and Veil less, every other family the generic 0.42.
    /// </summary>
    internal static float PlateGain(NebulaFamily f)
        => f switch
        {
            NebulaFamily.Ink => 1.15f,
            NebulaFamily.Fog => 0.7f,
            NebulaFamily.Veil => 0.6f,
            _ => 0.42f
        };

    /// <summary>
    /// Lazy: yields one picture per nebula zone, in zone order. Zones with no existing picture are
    /// skipped, and zones that land on the same picture repeat it.
    /// </summary>
    internal static IEnumerable<string> PicturesOf(SceneSystem s, Func<string, bool> has)
    {
        foreach (var z in s.Zones)
            if (z.Kind == FieldKind.Nebula && z.Variant is { } v && PictureFor(v, has) is { } p)
                yield return p;
    }

    /// <summary>
    /// Bakes the tileable colour noise (16-bit RGBA, <paramref name="size"/> square): red is a twice-warped
    /// density, green ridged filaments over the same warp, blue and alpha two slow unwarped fields.
    /// </summary>
    internal static ushort[] BakeNoise(int size = NoiseSize)
    {
        // Four 16-bit words per texel. At the default 1024 that is 4,194,304 words (8 MiB). A size
        // of 0 gives an empty array.
        var rgba = new ushort[size * size * 4];
        // Each row writes only its own slice of rgba, so the parallel rows never touch the same
        // entries.
        Parallel.For(0, size, y =>
        {
            for (var x = 0; x < size; x++)
            {
                // Sampling at pixel centres keeps u and v inside (0, 1). For example, x = 0 at
                // 1024 gives u ≈ 0.00049.
                var u = (x + 0.5f) / size;
                var v = (y + 0.5f) / size;
                // A broad warp, then a finer one on top.
                var wu = u + 0.16f * Fbm(u, v, 3, 4, 11u);
                var wv = v + 0.16f * Fbm(u, v, 3, 4, 23u);
                var fu = wu + 0.05f * Fbm(wu, wv, 6, 3, 37u);
                var fv = wv + 0.05f * Fbm(wu, wv, 6, 3, 41u);
                // Centred on 0.5 so the signed fbm fits the word range; any overshoot is clamped
                // by Word.
                var density = 0.5f + 0.95f * Fbm(fu, fv, 4, 8, 51u);
                // The fixed offsets decorrelate the filaments from the density while keeping their
                // period.
                var filaments = Ridged(fu + 0.13f, fv + 0.37f, 4, 7, 67u);
                var i = (y * size + x) * 4;
                rgba[i] = Word(density);
                rgba[i + 1] = Word(filaments);
                rgba[i + 2] = Word(0.5f + 0.9f * Fbm(u, v, 2, 3, 79u));
                rgba[i + 3] = Word(0.5f + 0.9f * Fbm(u, v, 2, 3, 83u));
            }
        });
        return rgba;
    }

    /// <summary>
    /// Rounds to nearest and clamps, so out-of-range values saturate. For example, 0.5 → 32768 and
    /// -0.1 → 0.
    /// </summary>
    private static ushort Word(float v) => (ushort)Math.Clamp((int)(v * 65535f + 0.5f), 0, 65535);

    /// <summary>Periodic fractal noise: octaves of gradient noise, each at double the period.</summary>
    private static float Fbm(float u, float v, int period, int octaves, uint seed)
    {
        var sum = 0f;
        var amplitude = 0.5f;
        for (var i = 0; i < octaves; i++)
        {
            // Scaling by period turns u into cell units that wrap after period cells, so every
            // octave keeps a unit period. The seed steps by 101 per octave so octaves differ.
            sum += amplitude * Gradient(u * period, v * period, period, seed + (uint)(i * 101));
            // Amplitudes run 0.5, 0.26, 0.135, 0.070…, so four octaves weigh at most about 0.965
            // in total.
            amplitude *= 0.52f;
            period *= 2;
        }
        return sum;
    }

    /// <summary>Periodic ridged noise, each octave weighted by the one before it, normalised to 0–1.</summary>
    private static float Ridged(float u, float v, int period, int octaves, uint seed)
    {
        var sum = 0f;
        var amplitude = 0.5f;
        var weight = 1f;
        var total = 0f;
        for (var i = 0; i < octaves; i++)
        {
            // The ridge peaks where the noise crosses zero; the 1.9 gain narrows the ridges.
            var ridge = 1f - MathF.Abs(Gradient(u * period, v * period, period, seed + (uint)(i * 101)) * 1.9f);
            ridge = Math.Clamp(ridge, 0f, 1f);
            ridge *= ridge;
            sum += amplitude * ridge * weight;
            total += amplitude;
            // The previous ridge gates the next octave, so fine detail gathers along the coarse
            // filaments.
            weight = Math.Clamp(ridge * 1.6f, 0f, 1f);
            amplitude *= 0.55f;
            period *= 2;
        }
        // Each term is at most its amplitude, so dividing by the total lands in 0–1. octaves must
        // be at least 1, or this is 0/0.
        return sum / total;
    }

    /// <summary>Gradient noise that wraps every <paramref name="period"/> cells.</summary>
    private static float Gradient(float x, float y, int period, uint seed)
    {
        float Dot(int cx, int cy, float dx, float dy)
        {
            // The low 16 bits of the hash become an angle in [0, τ), giving a unit gradient per
            // corner.
            var angle = (Hash(seed, Wrap(cx, period), Wrap(cy, period)) & 0xFFFFu) / 65536f * MathF.Tau;
            return MathF.Cos(angle) * dx + MathF.Sin(angle) * dy;
        }
        // Floor, not a cast, so warped coordinates below zero still fall into the lower cell.
        var fx = MathF.Floor(x);
        var fy = MathF.Floor(y);
        var tx = x - fx;
        var ty = y - fy;
        var ix = (int)fx;
        var iy = (int)fy;
        // Quintic fade 6t⁵ − 15t⁴ + 10t³ has zero first and second derivatives at 0 and 1, so no
        // creases show at cell edges. t = 0.5 gives 0.5.
        var sx = tx * tx * tx * (tx * (tx * 6f - 15f) + 10f);
        var sy = ty * ty * ty * (ty * (ty * 6f - 15f) + 10f);
        var n00 = Dot(ix, iy, tx, ty);
        // The corner index wraps for hashing, but the offset stays unwrapped, so the last column
        // blends into column 0 seamlessly.
        var n10 = Dot(ix + 1, iy, tx - 1f, ty);
        var n01 = Dot(ix, iy + 1, tx, ty - 1f);
        var n11 = Dot(ix + 1, iy + 1, tx - 1f, ty - 1f);
        var bottom = n00 + (n10 - n00) * sx;
        var top = n01 + (n11 - n01) * sx;
        return bottom + (top - bottom) * sy;
    }

    private static int Wrap(int i, int period)
    {
        // C#'s % keeps the dividend's sign, so -1 % 4 is -1, which the line below lifts to 3.
        i %= period;
        return i >= 0 ? i : i + period;
    }

    private static uint Hash(uint seed, int x, int y)
    {
        unchecked
        {
            // * and >> bind tighter than ^, so this is seed ^ (x·k1) ^ (y·k2). The unchecked block
            // lets the products wrap mod 2³².
            var h = seed ^ (uint)x * 0x9E3779B1u ^ (uint)y * 0x85EBCA77u;
            h = (h ^ h >> 16) * 0x7FEB352Du;
            h = (h ^ h >> 15) * 0x846CA68Bu;
            return h ^ h >> 16;
        }
    }

    /// <summary>A family's colours — the deep core, the body, the hot edge — and how the volume takes light.</summary>
    internal readonly record struct Palette(Vector3 Deep, Vector3 Body, Vector3 Hot, float Opacity, float Rim, float Glow);
}
