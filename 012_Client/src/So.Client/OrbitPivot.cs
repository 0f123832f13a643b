using So.ClientCore;
using So.Sim;
using So.Sim.World;

namespace So.Client;

/// <summary>
/// The point the free camera orbits: the locked target first, a remote
/// ship or a mineable rock, else the world body at the focus.
/// </summary>
public static class OrbitPivot
{
    /// <summary>Set on a world body's key so it is not mistaken for a
    /// remote's or a mineable's id.</summary>
    public const uint WorldKeyFlag = 0x80000000u;

    /// <summary>Where the pivot is (null when nothing is found) and the
    /// key of what is at it: a remote's id, a mineable's, a body's with
    /// the flag in the top bit, 0 for none.</summary>
    public static (Vec2? At, uint Key) Of(GameClient? online,
        IReadOnlyList<Body> bodies, FocusTarget? world, double alpha)
    {
        // The locked target outranks the focus, and may be a ship or
        // a rock.
        if (online is { } c && c.Target != 0)
        {
            // The remote's position drawn at alpha is used, so the pivot follows the ship where it
            // is shown.
            foreach (var r in c.Remotes)
                if (r.Id == c.Target) return (r.DrawnAt(alpha), r.Id);
            // A target that no remote has is tried as a rock. If neither has it, the world focus
            // is used.
            if (c.FindAsteroid(c.Target) is { } rock)
                return (rock.Position, c.Target);
        }
        if (world is { } t)
            foreach (var b in bodies)
                if (b.Id == t.Id) return (b.Position, WorldKeyFlag | b.Id);
        // No target is found and no body has the focus id.
        return (null, 0);
    }
}
