namespace So.Sim.World;

public static class RadialWeights
{
    /// <summary>
    /// One draw in ten leans against the curve and takes the inverse multiplier.
    /// </summary>
    public const double AgainstShare = 0.10;
    public const double WildArmAncient = 1.5;

    /// <summary>Depth breakpoints with the Ancient and the rich multiplier at each; linear between, flat past the ends.</summary>
    static readonly (double R, double Ancient, double Rich)[] Curve =
    [
        (0.2, 0.3, 2.5), (0.35, 0.4, 1.8), (0.6, 1, 1), (0.9, 2.5, 0.5),
    ];

    /// <summary>
    /// Example: r 0.475 lies halfway between 0.35 and 0.6, giving Ancient 0.4 + 0.6 × 0.5 = 0.7 and
    /// rich 1.8 − 0.8 × 0.5 = 1.4.
    /// </summary>
    static double At(double r, bool ancient)
    {
        double Of((double R, double Ancient, double Rich) p) => ancient ? p.Ancient : p.Rich;

        if (r <= Curve[0].R) return Of(Curve[0]);
        for (int i = 1; i < Curve.Length; i++)
            if (r <= Curve[i].R)
            {
                double t = (r - Curve[i - 1].R) / (Curve[i].R - Curve[i - 1].R);
                return Of(Curve[i - 1]) + (Of(Curve[i]) - Of(Curve[i - 1])) * t;
            }
        return Of(Curve[^1]);
    }

    public static double AncientAt(double r, bool wildArm = false)
        => At(r, true) * (wildArm ? WildArmAncient : 1);

    public static double RichAt(double r) => At(r, false);

    /// <summary>How deep on the rim a system sits (0 home, 1 bleakest); systems outside the plan read 0.6.</summary>
    public static double Depth(GalaxyPlan plan, uint id) =>
        id >= (uint)plan.Count ? 0.6 : plan.RimDepth((int)id) / 1000d;

    /// <summary>Does <paramref name="id"/> sit on the plan's wild arm?</summary>
    public static bool OnWildArm(GalaxyPlan plan, uint id) =>
        id < (uint)plan.Count && plan.WildArm >= 0 && plan.Arm[(int)id] == plan.WildArm;

    /// <summary>
    /// With no plan the multiplier is a neutral 1; an id outside the plan reads depth 0.6, where
    /// both curves are exactly 1.
    /// </summary>
    public static double AncientMul(Galaxy galaxy, uint id)
    {
        var plan = galaxy.Plan;
        return plan == null ? 1 : AncientAt(Depth(plan, id), OnWildArm(plan, id));
    }

    public static double RichMul(Galaxy galaxy, uint id)
    {
        var plan = galaxy.Plan;
        return plan == null ? 1 : RichAt(Depth(plan, id));
    }

    /// <summary>Whether this draw leans against the curve: the top 53 bits of the hash as a uniform share below <see cref="AgainstShare"/>.</summary>
    public static bool Against(ulong seed, ulong draw, uint id) =>
        (SplitMix.Mix(seed, 5928762690406271310UL ^ draw, id) >> 11) * (1.0 / (1UL << 53)) < AgainstShare;

    /// <summary>
    /// With no plan this returns 1 without consulting the draw; otherwise a leaning draw inverts,
    /// so 2.5 becomes 0.4.
    /// </summary>
    public static double Ancient(Galaxy galaxy, uint id, ulong seed, ulong draw) =>
        galaxy.Plan == null ? 1 : Lean(AncientMul(galaxy, id), seed, draw, id);

    public static double Rich(Galaxy galaxy, uint id, ulong seed, ulong draw) =>
        galaxy.Plan == null ? 1 : Lean(RichMul(galaxy, id), seed, draw, id);

    /// <summary>The multiplier as is, or its inverse for the draws that lean against it.</summary>
    public static double Lean(double mul, ulong seed, ulong draw, uint id) =>
        Against(seed, draw, id) ? 1 / mul : mul;
}
