using So.Sim.Combat;
using So.Sim.Fitting;
using So.Sim.Flight;
using So.Sim.Traffic;
using So.Sim.World;

using static So.Sim.Combat.CombatAi;

namespace So.Sim.Fleet;

/// <summary>
/// A 1v1 between the sector's worker and a pirate, carried to its end.
///
/// <para>
/// One tick, in this order: the worker decides, then the pirate, then both ships fly, then
/// the turrets track, then the volleys each ship's guns allow, then the slugs that are due
/// land, then regen, then the end conditions are checked.
/// </para>
/// </summary>
public static class EncounterModel
{
    /// <summary>Stored on each Encounter. Setups from version 3 on steer with CombatAi.Engage.</summary>
    public const int Version = 3;

    /// <summary>The distance setups before version 3 close to.</summary>
    public const double LegacyStandoff = 450;

    // -- parameters that are deliberately not per-ship yet ------------------------------

    /// <summary>How often a pirate that is still fighting reconsiders whether to run.</summary>
    public const int ScanTicks = 15;

    public const int MaxTicks = 9000;

    /// <summary>The cruise speed while closing on a standoff.</summary>
    public const double ChaseSpeed = 300;

    public const double BreakOffHull = 0.25;

    /// <summary>Ships this far apart, with the worker not docked, end the fight as escaped.</summary>
    public const double BreakOffRange = 9000;

    /// <summary>One calculation per thread, reused from fight to fight.</summary>
    [System.ThreadStatic]
    private static Calculation? _scratch;

    /// <summary>
    /// The gap between the worker and the pirate at spawn, from 1 200 to 3 000, read from the
    /// seed. SplitMix rather than System.Random, whose algorithm can change between runtimes.
    /// </summary>
    public static double GapFrom(ulong seed) => 1_200 + 1_800 * new SplitMix(seed).NextDouble();

    /// <summary>
    /// Beam DPS plus driver damage per second at the rate the drivers can actually be fired.
    /// </summary>
    public static double Firepower(Fit fit) =>
        fit.Lasers.Sum(l => fit.WeaponScaled(l.Module.Beam.Dps)) +
        fit.Drivers.Sum(d => d.Module.Driver.Damage * SimConstants.SimulationTickHz / Math.Max(1, fit.Cooldown(d.Module.Driver)));

    /// <summary>
    /// The frame comes from this thread's shared calculation. Another Resolve or At on the same
    /// thread restarts that calculation.
    /// </summary>
    public static (EncounterOutcome Outcome, EncounterFrame Final) Resolve(EncounterSetup setup, double cruise)
    {
        var calculation = Scratch.Begin(setup, cruise);
        while (calculation.Step()) { }
        return (calculation.Outcome, calculation.Frame);
    }

    /// <summary>
    /// Stops at the given tick or when the fight ends, whichever comes first. A value of zero or
    /// less returns the spawn frame.
    /// </summary>
    public static EncounterFrame At(EncounterSetup setup, double cruise, int ticks)
    {
        var calculation = Scratch.Begin(setup, cruise);
        while (calculation.Frame.Ticks < ticks && calculation.Step()) { }
        return calculation.Frame;
    }

    /// <summary>
    /// The ??= is needed because a ThreadStatic field initializer would run on one thread only.
    /// Every other thread would see null.
    /// </summary>
    private static EncounterModel.Calculation Scratch => _scratch ??= new();

    /// <remarks>
    /// Reused between fights: Begin refills its arrays rather than allocating new ones.
    /// </remarks>
    public sealed class Calculation
    {
        private int[] _wTurrets = [], _pTurrets = [], _wCool = [], _pCool = [];

        /// <summary>
        /// Slugs in flight: the tick each lands, whether it is aimed at the worker, and the
        /// driver that fired it.
        /// </summary>
        private readonly List<(int Due, bool OnWorker, DriverStats Stats)> _slugs = [];
        private EncounterSetup _setup = default!;
        private double _cruise;
        private ShipState _worker = default!, _pirate = default!;
        private PilotState _workerPilot;
        private Defenses _workerDefences, _pirateDefences;
        private uint _shots;
        private Gunnery _wGuns = default!, _pGuns = default!;
        private bool _press, _fleeing, _done, _pirateRuns;
        private int _tick;

        public EncounterOutcome Outcome { get; private set; }

        public EncounterFrame Frame => new(_tick, _worker, _workerDefences, _workerPilot.Docked, _pirate, _pirateDefences);

        public bool Done => _done;

        public Calculation Begin(EncounterSetup s, double cruise)
        {
            var setup = _setup = s;

            var heading = FixedAngle.HeadingOf(setup.Direction.X, setup.Direction.Y);
            _cruise = cruise;
            _worker = new(setup.Origin, setup.Direction * setup.WorkerSpeed, heading, setup.WorkerCargo);
            // The pirate starts Gap behind the worker along Direction, with the same heading. With
            // origin (0, 0), direction (1, 0) and gap 2 000, it starts at (-2 000, 0).
            _pirate = new(setup.Origin - setup.Direction * setup.Gap, setup.Direction * setup.PirateSpeed, heading, 0);
            _workerPilot = default;
            _workerDefences = setup.WorkerStart;
            _pirateDefences = setup.PirateStart;

            // Turrets start along the hull heading and cooldowns start at zero, so every driver
            // may fire on tick 0.
            Fill(ref _wTurrets, setup.WorkerFit.Lasers.Count, heading);
            Fill(ref _pTurrets, setup.PirateFit.Lasers.Count, heading);
            Fill(ref _wCool, setup.WorkerFit.Drivers.Count, 0);
            Fill(ref _pCool, setup.PirateFit.Drivers.Count, 0);

            Magazines(setup.WorkerFit, ref _wMag, ref _wFull, ref _wSpends);
            Magazines(setup.PirateFit, ref _pMag, ref _pFull, ref _pSpends);
            _slugs.Clear();
            // The array is reused so Piloting sees this fight's safe body.
            _safe[0] = setup.Safe;
            _wGuns = GunsOf(setup.WorkerFit);
            _pGuns = GunsOf(setup.PirateFit);
            _shots = 0;
            _press = false;
            _pirateRuns = false;
            _done = false;
            _tick = 0;
            // Escaped is the default, so a fight that runs out of ticks keeps it.
            Outcome = EncounterOutcome.Escaped;
            // A worker set to flee does so from tick 0.
            _fleeing = setup.Mode == IfAttacked.Flee;
            return this;
        }

        private static void Fill(ref int[] a, int n, int value)
        {
            // A new array is made only when the count changes. Otherwise the old one is
            // overwritten.
            if (a.Length != n) a = n == 0 ? [] : new int[n];
            System.Array.Fill(a, value);
        }

        /// <remarks>
        /// Fills one side's magazines: the shots in a load, the full load, and whether a volley
        /// spends a shot, which a grown round does not.
        /// </remarks>
        private static void Magazines(Fit fit, ref int[] mags, ref int[] full, ref int[] spends)
        {
            var n = fit.Drivers.Count;
            Fill(ref mags, n, 0);
            Fill(ref full, n, 0);
            Fill(ref spends, n, 0);
            for (var i = 0; i < n; i++)
            {
                var driver = fit.Drivers[i].Module;
                mags[i] = full[i] = Ammo.MagazineShots(driver, 0);
                spends[i] = Ammo.KindOf(driver) is not AmmoKind.Grown ? 1 : 0;
            }
        }

        /// <summary>
        /// The safe body, as the one-element list Piloting reads.
        /// </summary>
        private readonly Body[] _safe = [default!];

        /// <summary>
        /// Runs up to <paramref name="steps"/> ticks and returns whether the fight has ended.
        /// </summary>
        public bool Step(int steps)
        {
            for (var i = 0; i < steps && !_done; i++) Step();
            return _done;
        }

        /// <summary>
        /// With ignoreOther set, the other ship is neither avoided nor guarded against, so fighters
        /// can close. The safe body is avoided only when one is passed.
        /// </summary>
        private static ShipInput Safe(ShipState me, HullStats hull, double hit, Vec2 goal, double cruise, double arrive, ShipState other, double otherHit, bool ignoreOther, Body? body, Vec2 match = default)
        {
            var wanted = match + NpcSteering.Wanted(me, hull, goal, cruise, arrive);
            if (!ignoreOther) wanted = Avoidance.AvoidShip(me, hull, hit, wanted, other, otherHit, goal);
            if (body is { } b) wanted = Avoidance.AvoidBody(me, hull, hit, wanted, b, goal);
            var input = NpcSteering.Toward(me, hull, wanted);
            return ignoreOther ? input : Avoidance.GuardShip(input, me, hull, hit, other, otherHit);
        }

        private (Vec2 Standoff, bool Firing) Decide(in Gunnery guns, ShipState me, ShipState enemy)
        {
            if (_setup.Version >= 3)
            {
                var (standoff, _, firing) = Engage(in guns, me, enemy);
                return (standoff, firing);
            }

            var rel = enemy.Position - me.Position;
            // Aims for a point 450 short of the enemy on the line toward it, and fires under 900.
            // With me at (0, 0) and the enemy at (1 000, 0), this gives (550, 0) and no fire.
            return (enemy.Position - NpcSteering.Unit(rel, new(0, 1)) * LegacyStandoff, rel.Length < 900);
        }

        public bool Step()
        {
            // Once done, every later call returns false.
            if (_done) return false;
            if (!Tick()) _done = true;
            return !_done;
        }

        private bool Tick()
        {
            // The cap is checked before simulating, so Ticks never exceeds MaxTicks.
            if (_tick >= MaxTicks) return false;

            var fit = _setup.WorkerFit;
            var theirs = _setup.PirateFit;
            var wd = _setup.WorkerStats;
            var pd = _setup.PirateStats;

            // -- worker -------------------------------------------------------------------
            // The worker breaks off once its hull falls below its break-off share.
            if (!_fleeing && _workerDefences.Hull < _setup.WorkerBreakOff * _setup.WorkerStats.HullMax) _fleeing = true;

            // It also breaks off as soon as either ship is under the safe body's protection.
            if (!_fleeing && (_setup.Safe.Protects(_worker.Position) || _setup.Safe.Protects(_pirate.Position))) _fleeing = true;

            ShipInput w;
            if (_fleeing)
            {
                var end = _setup.Safe;
                var gate = Piloting.DockableBody(_worker, _safe);
                if (gate is not null)
                {
                    // The press alternates every tick, so docking always sees a fresh press.
                    _press = !_press;
                    w = new(false, 0, false, Interact: _press);
                }
                else
                    // Head for a point inside the safe body, 0.4 of its radius from its centre.
                    w = Safe(_worker, fit.Stats, wd.HitRadius, end.Position + NpcSteering.Unit(_worker.Position - end.Position, new(0, -1)) * (end.Radius * 0.4), _cruise, 0, _pirate, pd.HitRadius, false, null);
            }
            else
            {
                var (standoff, firing) = Decide(_wGuns, _worker, _pirate);
                w = NpcSteering.FaceIfIdle(Safe(_worker, fit.Stats, wd.HitRadius, standoff, ChaseSpeed, 0, _pirate, pd.HitRadius, true, _setup.Safe, _pirate.Velocity), _worker, fit.Stats, _pirate.Position) with { Fire = firing };
            }

            // -- pirate -------------------------------------------------------------------
            if (!_pirateRuns && _tick % ScanTicks == 0)
                if (_pirateDefences.Hull < _setup.PirateFleeAt * pd.HullMax || Odds() > _setup.PirateNerve)
                    _pirateRuns = true;

            // A pirate reconsiders only on ticks that are multiples of ScanTicks, starting at tick
            // 0. Once it runs, it never returns to the fight.
            ShipInput p;
            if (_pirateRuns)
                // At twice the cruise speed, straight away from the worker.
                p = Safe(_pirate, theirs.Stats, pd.HitRadius, _pirate.Position + NpcSteering.Unit(_pirate.Position - _worker.Position, new(0, 1)) * 4000, _cruise * 2, 0, _worker, wd.HitRadius, false, _setup.Safe);
            else
            {
                var (standoff, firing) = Decide(_pGuns, _pirate, _worker);
                p = NpcSteering.FaceIfIdle(Safe(_pirate, theirs.Stats, pd.HitRadius, standoff, ChaseSpeed, 0, _worker, wd.HitRadius, true, _setup.Safe, _worker.Velocity), _pirate, theirs.Stats, _worker.Position) with { Fire = firing };
            }

            // Disabled ships lose their input after the decisions, so fleeing and running still
            // update.
            if (_workerDefences.IsDisabled(_setup.WorkerStats)) w = ShipInput.None;
            if (_pirateDefences.IsDisabled(_setup.PirateStats)) p = ShipInput.None;

            // -- flight -------------------------------------------------------------------
            (_worker, _workerPilot) = Piloting.Step(_worker, _workerPilot, w, fit.Stats, _safe);
            // The pirate flies without docking.
            _pirate = FlightModel.Step(_pirate, p, theirs.Stats);

            // A worker that docked this tick does not fire.
            if (_workerPilot.Docked) w = ShipInput.None;

            // -- combat -------------------------------------------------------------------
            Track(_wTurrets, fit, _worker, _pirate);
            Track(_pTurrets, theirs, _pirate, _worker);

            // Cooldowns tick down before firing, so a driver with cooldown 3 fires on ticks 0, 3,
            // 6. Cooldowns of 0 and 1 both fire every tick, which is why Firepower divides by at
            // least 1.
            for (var i = 0; i < _wCool.Length; i++) if (_wCool[i] > 0) _wCool[i]--;
            for (var i = 0; i < _pCool.Length; i++) if (_pCool[i] > 0) _pCool[i]--;

            if (w.Fire) Fire(fit, _worker, _wTurrets, _wCool, _pirate, ref _pirateDefences, onWorker: false, targetSafe: false);
            if (p.Fire) Fire(theirs, _pirate, _pTurrets, _pCool, _worker, ref _workerDefences, onWorker: true, targetSafe: _workerPilot.Docked || _setup.Safe.Protects(_worker.Position));

            // Walked backwards so that RemoveAt does not skip the next entry.
            for (var i = _slugs.Count - 1; i >= 0; i--)
            {
                if (_slugs[i].Due > _tick) continue;
                var s = _slugs[i].Stats;
                if (_slugs[i].OnWorker)
                {
                    // Protection and docking are checked again when the slug lands, so a worker
                    // that docks while slugs are in flight takes none of them.
                    if (!_workerPilot.Docked && !_setup.Safe.Protects(_worker.Position) && !_workerDefences.IsDestroyed)
                        _workerDefences = Damage.Apply(_workerDefences, s.Damage, s.VsShield, s.VsArmour, s.VsHull);
                }
                else if (!_pirateDefences.IsDestroyed)
                    _pirateDefences = Damage.Apply(_pirateDefences, s.Damage * _setup.WorkerFirepower, s.VsShield, s.VsArmour, s.VsHull);
                _slugs.RemoveAt(i);
            }

            // Regen runs after damage and before the destruction checks.
            _workerDefences = Damage.Regen(_workerDefences, _setup.WorkerStats);
            _pirateDefences = Damage.Regen(_pirateDefences, _setup.PirateStats);
            _tick++;

            // The worker's destruction is checked first when both fall on the same tick.
            if (_workerDefences.IsDestroyed) { Outcome = EncounterOutcome.Destroyed; return false; }
            if (_pirateDefences.IsDestroyed) { Outcome = EncounterOutcome.PirateDestroyed; return false; }
            // A docked worker never ends the fight by range.
            if (!_workerPilot.Docked && (_worker.Position - _pirate.Position).Length > BreakOffRange) { Outcome = EncounterOutcome.Escaped; return false; }
            return true;
        }

        /// <summary>
        /// Worker strength times WorkerFirepower, over the pirate's strength. A pirate with
        /// near-zero strength gets infinity, which beats any finite nerve. An infinite nerve
        /// short-circuits to 0, so that pirate never runs on odds.
        /// </summary>
        private double Odds()
        {
            if (double.IsPositiveInfinity(_setup.PirateNerve)) return 0;
            var mine = Threat.Strength(_setup.PirateFit, _pirateDefences, _setup.PirateStats);
            return mine <= 1e-9 ? double.PositiveInfinity : Threat.Strength(_setup.WorkerFit, _workerDefences, _setup.WorkerStats) * _setup.WorkerFirepower / mine;
        }

        /// <remarks>
        /// Turns each laser turret toward the target, within the laser's arc and its tracking
        /// rate per tick.
        /// </remarks>
        private static void Track(int[] turrets, Fit fit, ShipState me, ShipState target)
        {
            for (var i = 0; i < turrets.Length; i++)
            {
                var beam = fit.Lasers[i].Module.Beam;
                var rel = target.Position - fit.Lasers[i].Mount.At(me);
                var wanted = FixedAngle.HeadingOf(rel.X, rel.Y);
                // Angles are taken relative to the hull and clamped to the arc. The turret moves
                // at most TrackPerTick toward the aim each tick, and it is stored as an absolute
                // heading.
                var aim = Math.Clamp(FixedAngle.Delta(me.Heading, wanted), -beam.HalfArc, beam.HalfArc);
                var turret = Math.Clamp(FixedAngle.Delta(me.Heading, turrets[i]), -beam.HalfArc, beam.HalfArc);
                var step = Math.Clamp(aim - turret, -beam.TrackPerTick, beam.TrackPerTick);
                turrets[i] = FixedAngle.Normalize(me.Heading + turret + step);
            }
        }

        private int[] _wMag = [], _pMag = [], _wFull = [], _pFull = [], _wSpends = [], _pSpends = [];
        private void Fire(Fit fit, ShipState me, int[] turrets, int[] cool, ShipState target, ref Defenses hit, bool onWorker, bool targetSafe)
        {
            // A ship under the safe body's protection never fires.
            if (_setup.Safe.Protects(me.Position)) return;
            var durability = onWorker ? _setup.WorkerStats : _setup.PirateStats;

            if (!targetSafe && !hit.IsDestroyed)
                for (var i = 0; i < fit.Lasers.Count; i++)
                {
                    var beam = fit.Lasers[i].Module.Beam;
                    var rel = target.Position - fit.Lasers[i].Mount.At(me);
                    // A beam hits only within range, within the hull's arc, and with the turret
                    // within OnTarget of the target. It deals Dps / SimulationTickHz each tick.
                    if (rel.Length > beam.Range) continue;
                    var wanted = FixedAngle.HeadingOf(rel.X, rel.Y);
                    if (Math.Abs(FixedAngle.Delta(me.Heading, wanted)) > beam.HalfArc) continue;
                    if (Math.Abs(FixedAngle.Delta(turrets[i], wanted)) > beam.OnTarget) continue;
                    hit = Damage.Apply(hit, fit.WeaponScaled(beam.Dps * (1.0 / SimConstants.SimulationTickHz)) * (onWorker ? 1 : _setup.WorkerFirepower),
                        beam.VsShield, beam.VsArmour, beam.VsHull);
                }

            for (var i = 0; i < fit.Drivers.Count; i++)
            {
                if (cool[i] != 0) continue;
                var d = fit.Drivers[i].Module.Driver;
                // The cooldown restarts on every volley, even one that is dropped below as a miss.
                cool[i] = fit.Cooldown(d);

                // A loader spends one shot on every volley; a grown round is free.
                var mags = onWorker ? _pMag : _wMag;
                // The magazine counts down only for drivers that spend shots and have a load of
                // more than zero. An empty load or a grown round never triggers the reload.
                if (i < mags.Length && mags[i] > 0 && (onWorker ? _pSpends : _wSpends)[i] != 0 && --mags[i] == 0)
                {
                    mags[i] = (onWorker ? _pFull : _wFull)[i];
                    // Reloading an emptied magazine takes at least ninety-one ticks.
                    cool[i] = Math.Max(cool[i], 91);
                }

                var origin = fit.Drivers[i].Mount.At(me);
                // By default the slug leaves straight ahead. An aimed driver with the target in
                // range and arc fires at the target's current position instead.
                var muzzle = me.Velocity + me.Forward * d.Speed;
                var rel = target.Position - origin;
                if (d.AimHalfArc > 0)
                {
                    var range = rel.Length;
                    if (range > 0 && range <= d.Range && Math.Abs(FixedAngle.Delta(me.Heading,
                        FixedAngle.HeadingOf(rel.X, rel.Y))) <= d.AimHalfArc)
                        muzzle = me.Velocity + rel * (d.Speed / range);
                }

                // The shot counter advances per spread shot, so the spread sequence depends only
                // on firing order.
                if (d.Spread > 0) muzzle = ShotSpread.Apply(muzzle, me.Velocity, ++_shots, d.Spread,
                    onWorker ? _setup.PirateSpread : 1);

                // The slug's closest approach to the target within its lifetime; a miss is dropped.
                var closing = target.Velocity - muzzle;
                var travel = d.LifeTicks * (1.0 / SimConstants.SimulationTickHz);
                var dt2 = closing.LengthSquared;
                // Closest approach of target to slug: with rel the gap and closing the relative
                // velocity, t = -(rel·closing)/|closing|², clamped to the slug's life in seconds.
                // For rel (100, 0) and closing (-50, 0), t = 5000/2500 = 2 s. With near-zero
                // closing speed, the current gap is used.
                var t = dt2 < 1e-9 ? 0.0 : Math.Clamp(-(rel.X * closing.X + rel.Y * closing.Y) / dt2, 0, travel);
                if ((rel + closing * t).Length > durability.HitRadius) continue;
                // The landing tick is t rounded up to whole ticks and at least one ahead, so a
                // slug never lands on the tick it was fired.
                _slugs.Add((_tick + Math.Max(1, (int)Math.Ceiling(t / (1.0 / SimConstants.SimulationTickHz))), onWorker, d));
            }
        }
    }
}
