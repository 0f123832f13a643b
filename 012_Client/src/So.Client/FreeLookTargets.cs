using So.Sim;

namespace So.Client;

/// <summary>Finds the objects free look can point at.</summary>
public static class FreeLookTargets
{
    /// <summary>
    /// Finds the rock, across all fields, whose surface is nearest to a ground point
    /// and within reach. It is returned as a field target, or null when there is none.
    /// </summary>
    public static FocusTarget? FieldAt(IReadOnlyList<MapResourceField> fields, Vec2 ground, double reach)
    {
        FocusTarget? best = null;
        var bestGap = double.MaxValue;
        foreach (var field in fields)
        {
            foreach (var (pos, radius) in field.Rocks ?? Array.Empty<(Vec2, double)>())
            {
                // Inside a rock the gap is negative, e.g. 10 from a radius-30 centre gives -20,
                // beating any rock merely nearby.
                var gap = (pos - ground).Length - radius;
                // On an equal gap the first rock found is kept.
                if (gap > reach || gap >= bestGap) continue;
                bestGap = gap;
                best = new FocusTarget(field.Name, pos, Math.Max(radius, 40), FocusKind.Field, 0);
            }
        }

        return best;
    }
}
