namespace So.Sim.Survey;

public static partial class Stealth
{
    /// <summary>The cargo concealment a fit carries: its modules' concealment summed, capped
    /// at <see cref="MaxConcealment"/>.</summary>
    public static double Concealment(global::So.Sim.Fitting.Fit fit) =>
        Math.Min(MaxConcealment, fit.Modules.Sum(m => m.Module.Concealment));
}
