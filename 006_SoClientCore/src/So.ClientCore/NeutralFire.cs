using So.Contracts;
using So.Sim.Flight;
using So.Sim.Social;

namespace So.ClientCore;

// The firing line's neutral gate: a trigger pull against a neutral ship is held back behind
// "Neutral. Fire again to attack (you become Wanted in core space)." A second pull on the same
// target inside the window goes through, and that target stays confirmed until Reset.
public sealed class NeutralFire
{
    public const double WindowSeconds = 3;    // the second pull inside this stands
    private readonly HashSet<uint> _confirmed = new();
    private uint _armed;                      // target of the first (warned) pull
    /// <summary>
    /// NegativeInfinity makes now - _armedAt infinite, so the first pull can never count as a
    /// second one.
    /// </summary>
    private double _armedAt = double.NegativeInfinity;
    private bool _wasDown;                    // the previous frame's trigger
    private bool _holdBack;                   // we swallowed it: keep holding until released

    public uint WarningFor { get; private set; }   // the flashing line's subject, 0 = none

    public static string Line => ClientText.T("Neutral. Fire again to attack (you become Wanted in core space).");

    public bool Confirmed(uint ship) => _confirmed.Contains(ship);

    public static bool IsNeutral(GameClient c, uint target)
    {
        if (target == 0 || c.Welcome is not { } me || target == me.YourShipId)
        {
            return false;
        }
        var hull = c.Remotes.FirstOrDefault(r => r.Id == target);
        if (hull is null || (hull.Combat.Flags & So.Sim.Net.ShipFlags.Destroyed) != 0)
        {
            return false;                           // unknown hull, or flagged out of the gate
        }
        // A known pirate is not neutral.
        if (c.NpcOf(target) is { } named && SensorView.IsPirate(named))
        {
            return false;
        }
        return !TargetLocks.Locks(c, hull);
    }

    // The trigger story: `input` is what the pilot asked for this frame.
    public ShipInput Apply(ShipInput input, uint target, bool neutral, double now)
    {
        var fire = input.Fire;
        // _wasDown is updated every frame before any return, so a held trigger is never a new
        // pull.
        var edge = fire && !_wasDown;
        _wasDown = fire;
        // The warning clears when the window lapses or the target changes, even while the trigger
        // is up.
        if (WarningFor != 0 && (now - _armedAt > WindowSeconds || WarningFor != target))
        {
            WarningFor = 0;
        }
        if (!fire)
        {
            _holdBack = false;
            return input;
        }
        // A pull begun on an unconfirmed neutral stays swallowed after switching to a hostile or
        // confirmed target. It is only freed once the trigger is released.
        if (!neutral || _confirmed.Contains(target))
        {
            return _holdBack ? input with { Fire = false } : input;   // swallow the rest of an unconfirmed pull
        }
        // Only a fresh press arms or confirms. Holding the trigger on a neutral stays swallowed
        // and never confirms.
        if (edge)
        {
            // The confirming pull must hit the same target with at most 3 s between presses;
            // exactly 3 s still counts. A different neutral re-arms instead.
            if (_armed == target && now - _armedAt <= WindowSeconds)
            {
                _confirmed.Add(target);             // the second pull stands
                WarningFor = 0;
                _holdBack = false;
                return input;
            }
            // Re-arming restarts the window, so a pull after a lapse only warns again.
            _armed = target;
            _armedAt = now;
            WarningFor = target;                    // the subject on the flashing line
        }
        _holdBack = true;
        return input with { Fire = false };
    }

    /// <summary>
    /// Every confirmation is forgotten, so each neutral is warned about anew.
    /// </summary>
    public void Reset()
    {
        _confirmed.Clear();
        _armed = 0;
        WarningFor = 0;
        _armedAt = double.NegativeInfinity;
        _holdBack = false;   // _wasDown keeps tracking the trigger itself
    }
}
