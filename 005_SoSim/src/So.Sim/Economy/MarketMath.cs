namespace So.Sim.Economy;

/// <summary>The decay arithmetic the markets step with.</summary>
public static class MarketMath
{
    /// <summary>The per-step factor that halves a level over <paramref name="halfLifeSteps"/> steps;
    /// 0 (gone at once) for a half-life under one step.</summary>
    public static double HalfLifeFactor(long halfLifeSteps) =>
        halfLifeSteps < 1 ? 0 : Math.Pow(0.5, 1.0 / halfLifeSteps);

    /// <summary><paramref name="x"/> to a whole power, by squaring: exact and the same on every machine
    /// for the same inputs; 1 for a power of zero or less.</summary>
    public static double PowInt(double x, long n)
    {
        // Example: n = 5 (binary 101) multiplies x by x⁴, using two squarings.
        double result = 1;
        while (n > 0)
        {
            if ((n & 1) != 0) result *= x;
            x *= x;
            n >>= 1;
        }
        return result;
    }
}
