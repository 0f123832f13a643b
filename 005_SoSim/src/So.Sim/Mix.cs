namespace So.Sim;

/// <summary>Deterministic math: no library transcendental functions in
/// gameplay/proof paths.</summary>
public static class DetMath
{
    public static double CbrtUnit(double x)
    {
        // Negated so NaN also returns 0.001.
        if (!(x > 1e-9)) return 0.001;
        if (x >= 1.0) return 1.0;
        double g = 1.0;
        while (g * g * g * 0.125 > x) g *= 0.5;
        // Newton steps for the cube root.
        for (int i = 0; i < 8; i++) g = (2 * g + x / (g * g)) / 3;
        return g;
    }
}
