using So.Sim.World;

namespace So.ClientCore;

/// <summary>The black-hole warning shown on entering a system that holds one,
/// naming that insurance does not cover loss to one: horizon or tidal shear.
/// Once the player chooses never to see it again, it stays closed for good; the
/// caller remembers that choice under <see cref="Topic"/>.</summary>
public sealed class BlackHoleWarning
{
    public const string Topic = "guide_bh_cover";
    public const string Text = "A black hole is in this system. Insurance does not cover a ship lost to it: horizon or tidal shear.";
    public const string NotCovered = "Not covered: loss to a black hole.";

    private uint _system;
    private bool _never;

    /// <summary>True while the warning should show on this system</summary>
    public bool Showing { get; private set; }

    /// <summary>Whether a system holds a black hole among its sites.</summary>
    public static bool HasBlackHole(StarSystem? s) => s != null && s.Sites.Any(x => x.IsBlackHole);

    /// <summary>Set the warning for the ship's current system; entering a new
    /// system rearms it, and a remembered warning never shows. Pass the tips
    /// the client has seen</summary>
    public void Step(uint systemId, StarSystem? system, IReadOnlyCollection<string>? seen)
    {
        // This latches: a later seen list without the topic does not bring the warning back.
        if (seen != null && seen.Contains(Topic)) _never = true;
        // Showing is re-evaluated only on a system change, so GotIt keeps it closed until the next
        // system. System id 0 never shows.
        if (systemId != _system)
        {
            _system = systemId;
            Showing = systemId != 0 && HasBlackHole(system);
        }
        // This is applied after the rearm, so a remembered warning overrides a new system.
        if (_never) Showing = false;
    }

    /// <summary>Got it: the warning closes, and stays closed for the system</summary>
    public void GotIt() => Showing = false;

    /// <summary>Stop showing, for good; returns the topic id to remember</summary>
    public string Never()
    {
        _never = true;
        Showing = false;
        return Topic;
    }
}
