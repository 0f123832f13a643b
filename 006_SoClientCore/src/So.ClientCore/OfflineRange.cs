using So.Sim;
using So.Sim.Combat;
using So.Sim.Fitting;
using So.Sim.Flight;
using So.Sim.World;

namespace So.ClientCore;

/// <summary>The offline practice range: a world of its own, run without the server,
/// holding the pilot's ship and one hulk to shoot at. If the hulk is lost it respawns
/// after <see cref="HulkRespawnTicks"/>; if the pilot flies too far from it, it is
/// placed near her again.</summary>
public sealed partial class OfflineRange
{
    /// <summary>How far out the hulk is placed.</summary>
    public const double HulkAhead = 600;

    /// <summary>How far the pilot may get from the hulk before it is placed near her again.</summary>
    public const double HulkLeash = 4000;

    /// <summary>How many ticks after the hulk is lost before another appears.</summary>
    public const int HulkRespawnTicks = 90;

    /// <summary>The hulk's defenses: heavy structure and health, no shield, slow regeneration.</summary>
    public static readonly DefenseStats HulkStats = new(30000d, 0d, 30000d, 30000d, 30d);

    private int _brokenTicks;

    /// <summary>
    /// Fit is set here as well as in Reset; Reset still builds the world, both ships and the
    /// counter.
    /// </summary>
    public OfflineRange(Fit fit, ShipState at)
    {
        Fit = fit;
        Reset(fit, at);
    }

    /// <summary>The pilot's ship in the range's world.</summary>
    public ShipId Own { get; private set; }

    /// <summary>The hulk in the range's world.</summary>
    public ShipId Hulk { get; private set; }

    /// <summary>The fit the pilot flies in the range.</summary>
    public Fit Fit { get; private set; }

    /// <summary>The range's own world, never seen by a server.</summary>
    public SectorWorld World { get; private set; } = new(0);

    /// <summary>The hulk's state, or null between losing one and its replacement.</summary>
    public ShipState? HulkState =>
        World.Contains(Hulk) && !World.GetDefenses(Hulk).IsDestroyed ? World.Get(Hulk) : null;

    /// <summary>Whether the pilot's beam is on the hulk.</summary>
    public bool Beaming
    {
        get
        {
            // Linear search for the pilot's row. If her ship is not in the world, the answer is
            // false.
            for (var r = 0; r < World.Count; r++)
                if (World.IdAt(r) == Own)
                    return World.BeamingAt(r) && World.TargetAt(r) == Hulk.Value;
            return false;
        }
    }

    /// <summary>A new drill with the given fit: a fresh world, the ship where she stood
    /// with an empty hold, and one hulk.</summary>
    public void Reset(Fit fit, ShipState at)
    {
        Fit = fit;
        World = new SectorWorld(0);
        // The range always flies with an empty hold, whatever the flown state carries.
        Own = World.Spawn(at with { CargoMass = 0 }, fit.Defenses, fit);
        Hulk = World.Spawn(HulkAt(at, fit), HulkStats);
        _brokenTicks = 0;
    }

    /// <summary>Where a hulk is placed: <see cref="HulkAhead"/> beyond the pilot's hull along her nose,
    /// at rest and facing her.</summary>
    public static ShipState HulkAt(ShipState at, Fit fit) =>
        new(at.Position + at.Forward * (HulkAhead + fit.Hull.Defenses.HitRadius), default, (at.Heading + 32768) & 0xFFFF, 0);

    /// <summary>One fixed step of the range.</summary>
    /// <param name="flown">Where the flight model says the pilot is this tick.</param>
    public void Step(ShipState flown, bool fire, bool docked = false) 
    {
        // The flight model owns the pilot's state; the world takes it each tick, with the hold
        // emptied again.
        World.Place(Own, flown with { CargoMass = 0 });
        var hulk = World.Get(Hulk);
        if (World.GetDefenses(Hulk).IsDestroyed)
        {
            // Comes back after a beat rather than immediately, so losing it is watchable.
            if (++_brokenTicks >= HulkRespawnTicks)
            {
                // _brokenTicks is nonzero only while the hulk is down, so it is cleared only here
                // and in Reset.
                World.Reset(Hulk, HulkAt(flown, Fit));
                _brokenTicks = 0;
            }
        }
        else if ((hulk.Position - flown.Position).Length > HulkLeash)
        {
            // Placed near the pilot again when she has flown away from it.
            World.Reset(Hulk, HulkAt(flown, Fit));
        }

        // Target 0 while the hulk is down leaves the beam nothing to hold. The target is refreshed
        // every tick, so it takes the hulk again once it is back.
        World.SetTarget(Own, World.GetDefenses(Hulk).IsDestroyed ? 0u : Hulk.Value);
        var shoot = fire && !docked;
        // Only the pilot's ship gets input; the hulk gets None every tick and never moves on its
        // own. Fire is dropped while docked.
        World.Step(id => id == Own ? new ShipInput(false, 0, false, Fire: shoot) : ShipInput.None);
    }
}
