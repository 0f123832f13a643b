using So.Sim;
using So.Sim.Flight;
using So.Sim.Mining;
using So.Sim.Net;
using So.Sim.Survey;

namespace So.ClientCore;

/// <summary>
/// Client-side auto-miner. Toggle engages or disengages it, and Apply runs each tick, adding the
/// auto-mine flag until a stop rule fires. LastStop keeps the reason.
/// </summary>
public sealed class AutoMine
{
    /// <summary>
    /// Field mode may pick anything this close.
    /// </summary>
    public const double FieldRange = 3000.0;

    /// <summary>
    /// A locking hostile closer than this stops the auto-miner.
    /// </summary>
    public const double DangerRange = 1000.0;

    /// <summary>
    /// Ticks without progress towards the rock before the auto-miner gives up.
    /// </summary>
    public const int GiveUpTicks = 600;

    private double _best;
    /// <summary>
    /// −1 means no reading yet; a hit is only seen against an earlier reading.
    /// </summary>
    private double _lastDefences = -1;
    private Vec2 _rockAt;
    private long _progressTick;

    public bool Engaged { get; private set; }

    /// <summary>
    /// Chosen with nothing under the crosshair — "mine what is nearby" rather than "finish this one".
    /// </summary>
    public bool FieldMode { get; private set; }

    public AutoMineStop LastStop { get; private set; }

    /// <summary>
    /// The rock being worked on right now (0 when the auto-miner is not engaged).
    /// </summary>
    public uint Rock { get; private set; }

    /// <summary>
    /// Engages the auto-miner, or disengages it when it is already running; returns why it is not running, if it is not.
    /// </summary>
    public AutoMineStop Toggle(GameClient c)
    {
        if (Engaged)
        {
            Stop(AutoMineStop.Off);
            return LastStop;
        }

        if (!c.AutoMineUnlocked)
        {
            return LastStop = AutoMineStop.Locked;
        }

        if (c.DockedBody is not null)
        {
            return LastStop = AutoMineStop.Docked;
        }

        // Field mode applies when the target is not an asteroid or the client cannot see that
        // asteroid.
        FieldMode = !Asteroid.IsAsteroidId(c.Target) || c.FindAsteroid(c.Target) is null;
        Rock = FieldMode ? Pick(c, c.Predicted.Position) : c.Target;
        if (Rock == 0)
        {
            return LastStop = AutoMineStop.NoRock;
        }

        // Falls back to the ship's position when the rock is not in view, so the next-rock search
        // still has a centre.
        _rockAt = c.FindAsteroid(Rock)?.Position ?? c.Predicted.Position;
        c.Target = Rock;
        Engaged = true;
        // Reset so the first distance read counts as progress.
        _best = double.MaxValue;
        _progressTick = c.Tick;
        LastStop = AutoMineStop.None;
        // Baseline taken at engage, so damage from before engaging is not read as an attack.
        _lastDefences = Total(c);
        return LastStop;
    }

    /// <summary>
    /// Adds the auto-mine flag to the player's own input, or stops on the player's controls, docking, damage taken,
    /// a hostile close by, a full hold, a new target or a rock that cannot be reached.
    /// </summary>
    public ShipInput Apply(GameClient c, ShipInput manual)
    {
        if (!Engaged)
        {
            return manual;
        }

        // Read before any stop check so the baseline follows every tick, including the one that
        // stops.
        double defences = Total(c);
        bool scratched = _lastDefences >= 0 && defences < _lastDefences - 1e-6;
        _lastDefences = defences;

        // Player controls are checked first, so taking the helm wins over every other reason.
        if (manual.Thrust || manual.Turn != 0 || manual.Brake)
        {
            return Stop(AutoMineStop.Controls, manual);
        }

        if (!c.Flying || c.DockedBody is not null)
        {
            return Stop(AutoMineStop.Docked, manual);
        }

        if (scratched)
        {
            return Stop(AutoMineStop.Attacked, manual);
        }

        if (HostileClose(c))
        {
            return Stop(AutoMineStop.Hostile, manual);
        }

        if (c.Hull.CargoCapacity - c.Predicted.CargoMass <= 1e-6)
        {
            return Stop(AutoMineStop.HoldFull, manual);
        }

        // The player picked another target, which ends the run quietly.
        if (c.Target != Rock)
        {
            return Stop(AutoMineStop.Off, manual);
        }

        AsteroidView? there = c.FindAsteroid(Rock);
        if (there is null || there.Value.Tonnes <= 1e-6)
        {
            // The rock is mined out: move on to the next one near it.
            Rock = PickNext(c, _rockAt);
            if (Rock == 0 && FieldMode)
            {
                // Nothing next to the last rock: look around the ship instead.
                Rock = Pick(c, c.Predicted.Position);
            }

            if (Rock == 0)
            {
                // A run in field mode reports no rock in reach; a run on a chosen rock reports the
                // field mined out.
                return Stop(FieldMode ? AutoMineStop.NoRock : AutoMineStop.RockEmpty, manual);
            }

            // Once past its first rock the run stays in field mode, so a later dead end searches
            // around the ship too.
            FieldMode = true;
            c.Target = Rock;
            _best = double.MaxValue;
            _progressTick = c.Tick;
        }

        // Read again because Rock may have changed above.
        there = c.FindAsteroid(Rock);
        _rockAt = there!.Value.Position;
        var distance = (there.Value.Position - c.Predicted.Position).Length;
        // A firing beam or a closing distance counts as progress.
        if ((c.OwnFlags & ShipFlags.Mining) != 0 || distance < _best - 5)
        {
            _best = Math.Min(_best, distance);
            _progressTick = c.Tick;
        }
        else if (c.Tick - _progressTick > GiveUpTicks)
        {
            return Stop(AutoMineStop.Unreachable, manual);
        }

        return manual with { AutoMine = true };
    }

    /// <summary>
    /// Returns the player's input without the auto-mine flag on the tick that stops.
    /// </summary>
    private ShipInput Stop(AutoMineStop why, ShipInput manual)
    {
        Stop(why);
        return manual;
    }

    private void Stop(AutoMineStop why)
    {
        Engaged = false;
        FieldMode = false;
        Rock = 0;
        LastStop = why;
    }

    private static double Total(GameClient c) => c.OwnDefenses.Shield + c.OwnDefenses.Armour + c.OwnDefenses.Hull;

    private static bool HostileClose(GameClient c)
    {
        foreach (RemoteView r in c.Remotes)
        {
            if (TargetLocks.Locks(c, r) && (r.Present.Position - c.Predicted.Position).Length < DangerRange)
            {
                return true;
            }
        }
        return false;
    }

    public static uint PickNext(GameClient c, Vec2 last) =>
        MiningPilot.ChooseNext(last, RocksFor(c, out bool grade), c.OwnFit,
            Crowd(c), c.OwnFit.Hull.Defenses.HitRadius, grade, PreferFunc(c));

    /// <summary>
    /// How many other ships are working each asteroid.
    /// </summary>
    private static Func<uint, int>? Crowd(GameClient c)
    {
        Dictionary<uint, int> crowd = new();
        foreach (RemoteView r in c.Remotes)
        {
            if (Asteroid.IsAsteroidId(r.Combat.Target))
            {
                crowd[r.Combat.Target] = crowd.GetValueOrDefault(r.Combat.Target) + 1;
            }
        }

        // Rocks nobody targets count 0.
        return id => crowd.GetValueOrDefault(id);
    }

    public static uint Pick(GameClient c, Vec2 at) =>
        MiningPilot.Choose(at, RocksFor(c, out bool grade), c.OwnFit, Crowd(c), FieldRange, null,
            c.OwnFit.Hull.Defenses.HitRadius, grade, PreferFunc(c));

    /// <summary>
    /// With grade order on and lodes known, each rock reads as the ore its lode says it is.
    /// </summary>
    private static IReadOnlyList<Asteroid> RocksFor(GameClient c, out bool gradeOrder)
    {
        gradeOrder = c.LodeSkills.GradeOrder;
        // Grade order is still reported when no lodes are known, and the rocks go out unchanged.
        if (!gradeOrder || c.Lodes.Count == 0)
        {
            return c.Rocks;
        }

        List<Asteroid> list = new(c.Rocks.Count);
        foreach (Asteroid a in c.Rocks)
        {
            LodeSite? lode = c.LodeOf(a.Id);
            // Only rocks whose lode names a different ore are copied.
            list.Add(lode is not null && a.Ore != lode.Ore ? a with { Ore = lode.Ore } : a);
        }
        return list;
    }

    /// <summary>
    /// Whether an asteroid matches the auto-miner's sensor filter; null when no filter is set.
    /// </summary>
    private static Func<uint, bool>? PreferFunc(GameClient c)
    {
        SensorFilter? prefer = c.AutoMinePrefer;
        // Looked up at call time, so a rock the client cannot see never matches.
        return prefer is null ? null : id => c.FindAsteroid(id) is { } a && SensorPicture.RockMatches(prefer.Value, a);
    }

    /// <summary>
    /// The text telling the player why the auto-miner stopped.
    /// </summary>
    public static string Describe(AutoMineStop stop) => stop switch
    {
        AutoMineStop.Controls => "Auto-mine off: you took the controls",
        AutoMineStop.HoldFull => "Auto-mine done: hold full",
        AutoMineStop.RockEmpty => "Auto-mine done: the field here is mined out",
        AutoMineStop.Hostile => "Auto-mine stopped: HOSTILE closing in",
        AutoMineStop.Attacked => "Auto-mine stopped: HOSTILE fire, you are under attack",
        AutoMineStop.NoRock => "Auto-mine: no asteroid in reach (target one or fly to a field)",
        AutoMineStop.Docked => "Auto-mine off: docked",
        AutoMineStop.Locked => "Auto-mine needs the Auto-Mine skill ({key:Skills})",
        AutoMineStop.Off => "Auto-mine off",
        AutoMineStop.Unreachable => "Auto-mine stopped: no clear way to that asteroid",
        _ => null!,
    };
}
