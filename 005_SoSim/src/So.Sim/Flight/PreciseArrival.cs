using System;

namespace So.Sim.Flight;

/// <summary>
/// Precise arrivals: where a ship brought through a gate is placed on the
/// destination side.
/// </summary>
public static class PreciseArrival
{
    /// <summary>
    /// The feature's id.
    /// </summary>
    public const string Id = "flight.precise_arrival";

    /// <summary>
    /// Distance a blocked arrival plot steps along the gate axis.
    /// </summary>
    public const double NudgeStep = 500;

    /// <summary>
    /// Most steps taken looking for a clear plot.
    /// </summary>
    public const int NudgeSteps = 40;

    /// <summary>
    /// Largest sideways offset from the gate for a rank: none below rank 1,
    /// 2 km at rank 1, 5 km from rank 2.
    /// </summary>
    public static double MaxOffset(int rank) => rank >= 2 ? 5_000 : rank >= 1 ? 2_000 : 0;

    /// <summary>
    /// The asked offset clamped to the rank's limit: a non-finite ask
    /// becomes zero.
    /// </summary>
    public static double Clamp(double asked, int rank)
    {
        // Below rank 1 the limit is 0, so every offset collapses onto the arrival point.
        double limit = MaxOffset(rank);
        return Math.Clamp(double.IsFinite(asked) ? asked : 0, -limit, limit);
    }

    /// <summary>
    /// The ship's state after a jump: placed beside the arrival point at
    /// the clamped offset, stepped along the gate axis while the plot is not
    /// clear, moving along the gate axis. From rank 3 a ship keeps half its
    /// jump speed (up to keptCap) when that beats the arrival speed.
    /// </summary>
    public static ShipState Arrival(Vec2 at, double offset, ShipState jumpedWith,
        int rank, double arrivalSpeed, int? bearing = null,
        Func<Vec2, bool>? clear = null, double keptCap = double.PositiveInfinity)
    {
        // The gate axis is the unit vector from the arrival point toward the origin. An arrival
        // exactly at the origin has no direction, so it falls back to (0, 1).
        Vec2 gate = at.Length > 0 ? at * (-1 / at.Length) : new Vec2(0, 1);
        // Perpendicular to the gate axis (rotated 90°), so the offset slides the ship sideways
        // past the gate.
        Vec2 across = new(-gate.Y, gate.X);
        Vec2 position = at + across * Clamp(offset, rank);
        // step the plot along the gate axis until it is clear
        if (clear is not null && position != at)
        {
            // A zero offset skips the search. Each step moves 500 m away from the origin. After 40
            // steps (20 km) the last plot is used without another clear check.
            for (int s = 0; s < NudgeSteps && !clear(position); s++) position -= gate * NudgeStep;
        }
        // Without an explicit bearing, the ship faces along the gate axis.
        int now = bearing ?? FixedAngle.HeadingOf(gate.X, gate.Y);
        // Example: jumping at 600 m/s keeps 300. With keptCap 250 it keeps 250.
        double kept = Math.Min(keptCap, jumpedWith.Velocity.Length * 0.5);
        // Only from rank 3, and only when kept speed beats arrivalSpeed. For example, kept 300
        // against arrival 200 gives 300.
        double speed = rank >= 3 && kept > arrivalSpeed ? kept : arrivalSpeed;
        // The speed is always applied along the gate axis, so the jump velocity's direction is
        // discarded. Cargo mass carries over.
        return new ShipState(position, gate * speed, now, jumpedWith.CargoMass);
    }
}
