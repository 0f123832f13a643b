
/*
 * Holds a generated nebula variant and derives its ship effect from its family plus weighted
 * traits, caching the result per instance. Equality compares lobe and trait sequences and the
 * noise seed instead of the Shape reference. Avoided reports from the shroud form and the family
 * whether the cloud counts as avoided.
 */
namespace So.Sim.World;

/// <summary>
/// Вариант облака: семейство, сила, оттенок, примеси, форма и тень.
/// Воздействие вычисляется один раз и кэшируется.
/// </summary>
public sealed record NebulaVariant(NebulaFamily Family, double Strength, double Hue,
    IReadOnlyList<(NebulaFamily Family, double Weight)> Traits, NebulaShape Shape,
    NebulaShapeClass ShapeClass, ulong ContentsSeed, bool Authored = false)
{
    NebulaEffect? _effect;
    object? _effectOwner;

    public ShroudForm Shroud { get; init; }
    public double ShroudShare { get; init; } = 1;
    public bool Damaging => NebulaFamilies.IsHurting(Family);

    public bool Equals(NebulaVariant? o) =>
        o is not null && Family == o.Family && Strength == o.Strength && Hue == o.Hue
        && ShapeClass == o.ShapeClass && ContentsSeed == o.ContentsSeed && Authored == o.Authored
        && Shroud == o.Shroud && ShroudShare == o.ShroudShare
        && Shape.NoiseSeed == o.Shape.NoiseSeed
        && Shape.Lobes.SequenceEqual(o.Shape.Lobes)
        && Traits.SequenceEqual(o.Traits);

    /// <summary>
    /// Only ContentsSeed is hashed; equal variants share it, so the hash stays consistent with
    /// Equals.
    /// </summary>
    public override int GetHashCode() => (int)(ContentsSeed ^ ContentsSeed >> 32);

    /// <summary>
    /// Splits Hue into 12 buckets with 11 as the top. Hue 0.5 gives 6, and Hue 1.0 gives 12,
    /// clamped to 11.
    /// </summary>
    public int HueBucket => Math.Min(11, (int)(Hue * 12));
    /// <summary>
    /// For example, family 2, bucket 6 and shape class 3 give 2063.
    /// </summary>
    public int LookKey => (int)Family * 1000 + HueBucket * 10 + (int)ShapeClass;

    public NebulaEffect Effect
    {
        get
        {
            // A with copy duplicates the private fields, so without this owner check a copy whose
            // traits differ would return the original's cached effect.
            if (!ReferenceEquals(_effectOwner, this)) { _effect = null; _effectOwner = this; }
            return _effect ??= Compute();
        }
    }

    NebulaEffect Compute()
    {
        var effect = NebulaFamilies.Effect(Family, Strength);
        foreach (var (family, weight) in Traits)
        {
            var trait = NebulaFamilies.Effect(family, Strength);
            effect.Add(in trait, weight);
        }
        // Only a full shroud scales the effect, by ShroudShare.
        return Shroud == ShroudForm.Full ? effect.Shrouded(ShroudShare) : effect;
    }

    public bool Avoided => Shroud switch
    {
        ShroudForm.Full => false,
        ShroudForm.Bank => Damaging,
        _ => Damaging || Family == NebulaFamily.Fog
    };
}
