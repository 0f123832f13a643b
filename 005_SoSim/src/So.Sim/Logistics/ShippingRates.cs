namespace So.Sim.Logistics;

/// <summary>
/// What it costs to move a company from one system to another, and how long it is away.
/// </summary>
public static class ShippingRates
{
    /// <summary>
    /// Base is the flat part of every fee.
    /// </summary>
    public const double Base = 40, PerTonneJump = 1.2;

    public const double ValueShare = 0.003,
        M3PerTonneJump = 15, HandlingSeconds = 60, SecondsPerJump = 90,
        ExposedShare = 0.5;

    /// <summary>
    /// Hull-size multiplier on the per-tonne-jump rate.
    /// </summary>
    public static double TierFactor(string tier) => tier switch
    {
        "M1" => 1.30, "M2" => 2.00, "M3" or "M4" or "M5" or "M6" => 12.50, _ => 1.00,
    };

    /// <summary>What the terms would charge, rounded up to the credit.</summary>
    public static long ProtectedFee(string tier, double tonnes, int jumps, double declaredValue)
        => (long)Math.Ceiling(Base + PerTonneJump * TierFactor(tier) * Math.Max(0, tonnes) * Math.Max(0, jumps)
            + ValueShare * Math.Max(0, declaredValue) - 1e-9);

    /// <summary>
    /// This is half the protected rate with no value share. Jumps are floored at 1 here but at 0 in
    /// ProtectedFee. For M2, 10 t and 3 jumps, the exposed fee is 0.5 × (40 + 72) = 56. The
    /// protected fee, with a declared value of 100,000, is 412.
    /// </summary>
    public static long ExposedFee(string tier, double tonnes, int jumps)
        => (long)Math.Ceiling(ExposedShare * (Base + PerTonneJump * TierFactor(tier) * Math.Max(0, tonnes) * Math.Max(1, jumps)) - 1e-9);

    /// <summary>
    /// Handling is always charged. 3 jumps take 330 s, and zero or negative jumps take 60 s.
    /// </summary>
    public static double TravelSeconds(int jumps) => HandlingSeconds + SecondsPerJump * Math.Max(0, jumps);
}
