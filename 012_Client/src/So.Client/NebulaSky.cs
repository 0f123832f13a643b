namespace So.Client;

using System.Numerics;
using So.Sim.World;

/// <summary>
/// How a manifold's variant reads against the starfield: the field that dims the sky backdrop
/// (<see cref="Dominant"/>, or <see cref="Interior"/>), and per family the backdrop's tint, base and thinning,
/// the veil over it, the wisps' look, the generated pictures' hue bias and the baked dust's gain.
/// </summary>
internal static class NebulaSky
{
    /// <summary>The field the backdrop dims by — the engine-derived (not authored) nebula variant with the
    /// largest bound: the dominant nebula is what the sky IS.</summary>
    internal static NebulaVariant Dominant(SceneSystem s)
    {
        // Authored variants never count. Ties keep the first zone, since only a strictly larger
        // bound replaces it.
        NebulaVariant? best = null;
        foreach (var z in s.Zones)
            if (z.Kind == FieldKind.Nebula && z.Variant is { } v && !v.Authored && (best is null || v.Shape.Bound > best.Shape.Bound))
                best = v;
        // Null when the scene has no engine-derived nebula.
        return best;
    }

    /// <summary>The first nebula variant whose shroud is dust, or <c>null</c> when there is none.</summary>
    internal static NebulaVariant Interior(SceneSystem s)
    {
        // First in zone order, authored or not.
        foreach (var z in s.Zones)
            if (z.Kind == FieldKind.Nebula && z.Variant is { } v && v.Shroud == ShroudForm.Full)
                return v;
        return null;
    }

    /// <summary>A family's sky look: backdrop thinning, base shade, the intensity its <see cref="Tint"/> is scaled to,
    /// the veil's weight, and the wisps' rim and glow.</summary>
    private static (float Thinning, Vector3 Base, float Intensity, float Gain, float Rim, float Glow) Look(NebulaFamily f)
        => f switch
        {
            NebulaFamily.Ink => (0.08f, new(0.15f, 0.12f, 0.12f), 0.40f, 0.10f, 0.4f, 0.4f),
            NebulaFamily.Emission => (0.42f, new(0.25f, 0.85f, 0.8f), 1.0f, 0.35f, 1.6f, 1.4f),
            NebulaFamily.Reflection => (0.4f, new(0.2f, 0.3f, 0.9f), 1.0f, 0.32f, 1.5f, 1.4f),
            NebulaFamily.Caustic => (0.34f, new(0.3f, 0.45f, 0.08f), 0.9f, 0.30f, 1.35f, 1.2f),
            NebulaFamily.Spore => (0.22f, new(0.16f, 0.20f, 0.14f), 0.7f, 0.18f, 0.85f, 0.75f),
            NebulaFamily.Fog => (0.36f, new(0.30f, 0.10f, 0.45f), 0.95f, 0.30f, 1.30f, 1.20f),
            NebulaFamily.Veil => (0.14f, new(0.18f, 0.28f, 0.30f), 0.65f, 0.08f, 0.60f, 0.55f),
            NebulaFamily.Pyre => (0.40f, new(0.7f, 0.14f, 0.06f), 1.0f, 0.34f, 1.55f, 1.35f),
            _ => (0.24f, new(0.40f, 0.26f, 0.12f), 0.8f, 0.25f, 0.9f, 0.8f)
        };

    /// <summary>The shade to tint a manifold's variant's haze with: the family's wire colour, rescaled so its
    /// brightest channel sits at the family's intensity (a black colour stays black).</summary>
    internal static Vector3 Tint(NebulaVariant v)
    {
        // Alpha is dropped; only the hue goes into the tint.
        var (r, g, b, _) = NebulaFamilies.Colour(v.Family, v.Hue);
        var shade = new Vector3(r, g, b);
        var peak = MathF.Max(shade.X, MathF.Max(shade.Y, shade.Z));
        // For example, (0.5, 0.25, 0.1) under Ink's 0.40 becomes (0.4, 0.2, 0.08). The 1e-4 floor
        // avoids dividing by a near-zero peak.
        return peak <= 1e-4f ? shade : shade * (Look(v.Family).Intensity / peak);
    }

    /// <summary>A variant's sky look: the <see cref="Tint"/>, its family's own base shade, and the family's thinning for
    /// <see cref="StarfieldRenderer"/> to dim the procedural sky by.</summary>
    internal static (Vector3 Tint, Vector3 Base, float Thinning) Sky(NebulaVariant v)
    {
        // Look is read once for the base and thinning; Tint reads it again for its intensity.
        var l = Look(v.Family);
        return (Tint(v), l.Base, l.Thinning);
    }

    /// <summary>The veil a field's family leaves over the backdrop: a slightly dimmed <see cref="Tint"/> and the family's weight.</summary>
    internal static (Vector3 Tint, float Weight) Veil(NebulaVariant v) => (Tint(v) * 0.85f, Look(v.Family).Gain);

    /// <summary>The family's wisp parameters: the <see cref="Tint"/>, the base shade, and the rim and glow.</summary>
    internal static (Vector3 Tint, Vector3 Base, float Rim, float Glow) Wisps(NebulaVariant v)
    {
        var l = Look(v.Family);
        return (Tint(v), l.Base, l.Rim, l.Glow);
    }

    /// <summary>The hue biases for the atlas's generated picture set: the family's own hue leads, its companions fill.</summary>
    internal static (string Name, float Gain)[] PictureBias(NebulaVariant v) => v.Family switch
    {
        NebulaFamily.Ink => [("ink", 8), ("amber", 1.5f)],
        NebulaFamily.Emission => [("ember", 6), ("teal", 2), ("violet", 1.5f)],
        NebulaFamily.Reflection => [("azure", 6), ("violet", 2)],
        NebulaFamily.Caustic => [("teal", 4), ("amber", 3)],
        NebulaFamily.Spore => [("ash", 6), ("teal", 1.5f)],
        NebulaFamily.Fog => [("violet", 6), ("ink", 2)],
        NebulaFamily.Veil => [("teal", 6), ("ash", 1.5f)],
        NebulaFamily.Pyre => [("amber", 5), ("ember", 4)],
        _ => [("amber", 6), ("ink", 2)]
    };

    /// <summary>The baked dust's gain: the dark and misty families thinner, the calm haze between, the rest dense.</summary>
    internal static float DustGain(NebulaVariant v) => v.Family switch
    {
        NebulaFamily.Ink or NebulaFamily.Fog => 0.5f,
        NebulaFamily.Veil => 0.8f,
        _ => 1.5f
    };
}
