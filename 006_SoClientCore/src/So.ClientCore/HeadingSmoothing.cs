namespace So.ClientCore;

using System;
using So.Sim;

/// The client's drawn-heading correction: per visible ship, the
/// difference between the pose this client has been drawing and the
/// newest snapshot's, decayed each frame so the hull turns toward the
/// authority instead of snapping to it.
public static class HeadingSmoothing
{
    /// A correction this large is a teleport, not a drift: snap and
    /// carry on.
    public const double SnapDegrees = 60;

    /// The current error plus the step between the displayed and
    /// corrected poses, shortest way around the circle.
    public static double Add(double error, int shown, int corrected)
    {
        // Because this is the shortest signed step, a pose crossing the wrap point adds a small
        // step rather than nearly a full turn.
        double step = FixedAngle.Delta(corrected, shown);
        double err = error + step;
        // The check uses fixed-angle units, and the whole accumulated error counts, not just this
        // step.
        return Math.Abs(err) > FixedAngle.FromDegrees(SnapDegrees) ? 0 : err;
    }

    /// Decay toward the authority; magnitudes under a unit are gone.
    public static double Decay(double error, double factor)
    {
        double next = error * factor;
        // A geometric decay alone never reaches zero; this cutoff ends it.
        return Math.Abs(next) < 1 ? 0 : next;
    }
}
