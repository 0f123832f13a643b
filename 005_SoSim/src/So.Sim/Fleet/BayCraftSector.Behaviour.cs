/*
 * Works out, once per tick, the steering input for every craft a sector's carriers have launched.
 * Think resets the per-tick output lists and rebuilds the shared owner map, the threat table and
 * the formation slots, and only then calls Decide for each craft. Decide routes a craft by its
 * state: probes, drifting or launching craft, working drones through Mine or Collect, and
 * fighters, which pick an enemy through ValidEnemy and InLeash and then Fight, or else Orbit. Home
 * brings a craft back in. ScreenPoint and Orbit read the slots that Think fills, so the slot
 * passes must finish before the Decide loop.
 */
using So.Catalog;
using So.Sim.Combat;
using So.Sim.Flight;
using So.Sim.Mining;
using So.Sim.Skills;
using So.Sim.Traffic;
using So.Sim.World;

namespace So.Sim.Fleet;

public sealed partial class BayCraftSector
{
    /// <summary>Decide every craft's stick position; call before the world steps.</summary>
    public void Think(long tick)
    {
        // These lists are cleared at the start of every Think, so a caller must read what After
        // added to them before the next Think.
        Changed.Clear();
        Removed.Clear();
        Events.Clear();
        // Probe launches and removals recorded since the last tick go into this tick's lists, and
        // this happens before the early return.
        Changed.AddRange(_freshProbes);
        Removed.AddRange(_goneProbes);
        _freshProbes.Clear();
        _goneProbes.Clear();
        if (_carriers.Count == 0 && _craft.Count == 0) return;
        // The owner map is rebuilt from scratch on each tick. A craft entry overwrites a carrier
        // entry that has the same ship id. BuildThreats reads this map, so it has to come first.
        _ownerOf.Clear();
        foreach (var c in _carriers.Values)
            if (c.Bays.Ship != 0) _ownerOf[c.Bays.Ship] = c.Bays.Owner;
        foreach (var f in _craft.Values) _ownerOf[f.Ship] = f.Owner;
        // WatchCarrier and Decide both read _attackers, so it must be built before either of them
        // runs.
        BuildThreats();
        foreach (var c in _carriers.Values)
        {
            WatchCarrier(c, tick);
            LaunchDue(c, tick);
        }
        // Formation slots: each attacking or defending craft's order within its wing, then the wing's size.
        _slots.Clear();
        _wingSize.Clear();
        // _craft is sorted by ship id, so live attacking or defending craft are numbered in id
        // order within their wing. For example, three such craft get indices 0, 1 and 2, and the
        // wing size becomes 3.
        foreach (var f in _craft.Values)
            if (f.Carrier is { } wing && f.DeadAt < 0 && f.State is CraftState.Attacking or CraftState.Defending)
            {
                int index = _wingSize.GetValueOrDefault(wing);
                _wingSize[wing] = index + 1;
                _slots[f.Ship] = (index, 0);
            }
        // A second pass is needed because the wing's total is only known once the first pass is
        // complete.
        foreach (var f in _craft.Values)
            if (_slots.TryGetValue(f.Ship, out var slot) && f.Carrier is { } wing)
                _slots[f.Ship] = (slot.Index, _wingSize[wing]);
        foreach (var f in _craft.Values) f.Input = Decide(f, tick);
    }

    private bool ValidEnemy(CarrierBays b, uint ship)
    {
        // Ship 0 means no target, and a carrier is never its own enemy.
        if (ship == 0 || ship == b.Ship) return false;
        var id = new ShipId(ship);
        if (!_world.Contains(id) || _world.GetDefenses(id).IsDestroyed || _world.GetPilot(id).Docked) return false;
        // Any ship mapped to the wing's owner, whether a carrier or a craft, is friendly.
        if (_ownerOf.TryGetValue(ship, out var owner) && owner == b.Owner) return false;
        return OwnerOf(ship) != b.Owner;
    }

    /// <summary>
    /// Range is measured from the carrier, not from the craft, so a craft never chases beyond its
    /// leash around home.
    /// </summary>
    private bool InLeash(FlyingCraft f, CarrierBays b, uint enemy) =>
        (_world.Get(new ShipId(enemy)).Position - CarrierPosition(b)).Length <= LeashOf(f);

    private ShipInput Decide(FlyingCraft f, long tick)
    {
        var id = new ShipId(f.Ship);
        if (f.DeadAt >= 0 || !_world.Contains(id)) { f.Engaged = 0; return ShipInput.None; }
        if (f.State == CraftState.Deactivated)
        {
            // Adrift: brake to a stop.
            f.Engaged = 0;
            // Brake is held while the speed is above 1, and every other control stays off.
            return new ShipInput(false, 0, _world.Get(id).Speed > 1, false, false, false, false, false, false);
        }
        if (f.State == CraftState.Probing) { f.Engaged = 0; return Probe(f, id, tick); }
        var me = _world.Get(id);
        var defs = _world.GetDefenses(id);
        double total = defs.Shield + defs.Armour + defs.Hull;
        // WasHit needs a previous total, so the first tick after a reset, with LastDefences below
        // 0, never counts as a hit. The hitter is then remembered for ThreatMemory ticks.
        if (WasHit(defs, total, f.LastDefences) && _attackers.TryGetValue(f.Ship, out var hit))
        {
            f.Hostile = hit.Ship;
            f.HostileUntil = tick + ThreatMemory;
        }
        f.LastDefences = total;
        var b = f.Carrier;
        // Without a live carrier, the craft gets no input until After settles it.
        if (b is null || !CarrierAlive(b)) { f.Engaged = 0; return ShipInput.None; }
        if (f.State == CraftState.Launching)
        {
            // A second straight out of the bay before taking up the wing's order.
            if (tick - f.StateTick < 30) return new ShipInput(true, 0, false, false, false, false, false, false, false);
            // A recall outranks work, and work outranks the attack or defend order.
            SetState(f, b.Order == WingOrder.Recall ? CraftState.Returning
                : f.Def.Works ? CraftState.Working
                : b.Order == WingOrder.Attack ? CraftState.Attacking : CraftState.Defending, tick);
        }
        if (f.Def.Works)
        {
            // When a worker's endurance runs out, it falls through to Home on this same tick.
            if (f.State == CraftState.Working && tick >= f.EnduranceEnd) SetState(f, CraftState.Returning, tick);
            if (f.State == CraftState.Working)
            {
                var work = f.Def.Kind == CraftKind.Mining ? Mine(f, b, me) : Collect(f, b, me);
                if (work.HasValue) return work.Value;
                // A working craft with nothing left to do turns for home immediately.
                SetState(f, CraftState.Returning, tick);
            }
            return Home(f, b, me);
        }
        if (f.State is CraftState.Attacking or CraftState.Defending && tick >= f.EnduranceEnd) SetState(f, CraftState.Returning, tick);
        if (f.State == CraftState.Returning) return Home(f, b, me);
        // The carrier's target, then whoever last hit this craft, then a focus target, then the carrier's attacker.
        uint enemy = 0;
        if (f.State == CraftState.Attacking)
        {
            uint t = _world.GetTarget(new ShipId(b.Ship));
            // Only attacking craft take the carrier's own target first.
            if (ValidEnemy(b, t) && InLeash(f, b, t)) enemy = t;
        }
        if (enemy == 0 && f.Hostile != 0 && tick <= f.HostileUntil && ValidEnemy(b, f.Hostile) && InLeash(f, b, f.Hostile))
            enemy = f.Hostile;
        // Under Focus, defending craft also use the carrier's target, once nothing earlier
        // matched.
        if (enemy == 0 && b.Tactic == WingTactic.Focus)
        {
            uint t = _world.GetTarget(new ShipId(b.Ship));
            if (t != 0 && ValidEnemy(b, t) && InLeash(f, b, t)) enemy = t;
        }
        // c.Threat is whoever hit the carrier recently, as recorded by WatchCarrier.
        if (enemy == 0 && _carriers.TryGetValue(b.Owner, out var c) && c.Threat != 0 && ValidEnemy(b, c.Threat) && InLeash(f, b, c.Threat))
            enemy = c.Threat;
        // Only the Screen tactic fights from a screen point; otherwise Fight works out its own
        // standoff goal.
        if (enemy != 0) return Fight(f, me, enemy, b.Tactic == WingTactic.Screen ? ScreenPoint(f, b, enemy) : (Vec2?)null);
        f.Engaged = 0;
        // The world target is cleared so that no stale lock stays on the craft while it orbits.
        _world.SetTarget(id, 0);
        return Orbit(f, b, me, tick);
    }

    /// <summary>The craft's place in a screen 300 m out from the carrier toward the enemy, its wing spread
    /// 30 m apart to either side.</summary>
    public Vec2 ScreenPoint(FlyingCraft f, CarrierBays b, uint enemy)
    {
        var home = _world.Get(new ShipId(b.Ship)).Position;
        // If the carrier and the enemy sit at the same point, the direction falls back to (0, 1).
        var toward = NpcSteering.Unit(_world.Get(new ShipId(enemy)).Position - home, new Vec2(0, 1));
        int slot = _slots.GetValueOrDefault(f.Ship, (Index: 0, Count: 1)).Index;
        // Slots alternate around the centre line: 0→0, 1→+1, 2→−1, 3→+2, 4→−2. Multiplied by 30,
        // slot 2 sits 30 m to the negative side.
        int offset = (slot + 1) / 2 * (slot % 2 == 1 ? 1 : -1);
        // (−Y, X) is the direction at right angles to the line toward the enemy.
        return home + toward * 300 + new Vec2(-toward.Y, toward.X) * (offset * 30d);
    }

    private ShipInput Fight(FlyingCraft f, ShipState me, uint enemy, Vec2? screen = null)
    {
        f.Engaged = enemy;
        _world.SetTarget(new ShipId(f.Ship), enemy);
        var them = _world.Get(new ShipId(enemy));
        var to = them.Position - me.Position;
        double range = to.Length;
        // Without a screen, the goal is Standoff metres short of the enemy, along the line from
        // this craft.
        var goal = screen ?? them.Position - NpcSteering.Unit(to, new Vec2(0, 1)) * f.Def.Standoff;
        var stats = f.Def.Fit.Stats;
        // The wanted velocity rides on the enemy's velocity, so the craft keeps pace while it
        // closes.
        var input = Avoidance.Toward(_world, Index(f.Ship), them.Velocity + NpcSteering.Wanted(me, stats, goal, stats.MaxSpeed, 0),
            goal, default(Avoidance.Ignore));
        // Coasting, it turns its nose onto the enemy — a screening craft only once it holds its point.
        if (!input.Thrust &&
            (screen is null || ((goal - me.Position).Length < 60 && (me.Velocity - them.Velocity).Length < 20)))
        {
            // The craft turns only when the remaining angle is more than half of one tick's turn
            // step. This keeps it from swinging back and forth across the bearing.
            int delta = FixedAngle.Delta(me.Heading, FixedAngle.HeadingOf(to.X, to.Y));
            int step = FixedAngle.FromDegrees(stats.TurnRateDegrees(0) * (1d / SimConstants.SimulationTickHz));
            input.Turn = System.Math.Abs(delta) * 2 <= step ? 0 : System.Math.Sign(delta);
        }
        // The craft fires whenever the enemy is within weapon range, whatever way its nose is
        // pointing.
        input.Fire = range < f.Def.WeaponRange;
        return input;
    }

    // Circle the carrier, the wing spread evenly around it, one lap a minute.
    private ShipInput Orbit(FlyingCraft f, CarrierBays b, ShipState me, long tick)
    {
        var (index, count) = _slots.GetValueOrDefault(f.Ship, (0, 1));
        var carrier = new ShipId(b.Ship);
        var home = _world.Get(carrier);
        // A full circle is 65536 units. For example, index 1 of 4 at tick 900 gives 16384 + 32768
        // = 49152, and the offset from the tick completes one lap every 1800 ticks.
        int angle = (int)(65536L * index / count + 65536L * (tick % 1800) / 1800);
        // Craft are staggered outward by 0, 30 or 60 m depending on index % 3, so neighbours do
        // not share one ring.
        double radius = _world.GetDefenseStats(carrier).HitRadius + 160 + 30 * (index % 3);
        var goal = home.Position + new Vec2(-FixedAngle.Sin(angle), FixedAngle.Cos(angle)) * radius;
        var stats = f.Def.Fit.Stats;
        return Avoidance.Toward(_world, Index(f.Ship), home.Velocity + NpcSteering.Wanted(me, stats, goal, stats.MaxSpeed, 0),
            goal, default(Avoidance.Ignore));
    }

    private ShipInput Home(FlyingCraft f, CarrierBays b, ShipState me)
    {
        f.Engaged = 0;
        f.Piece = 0;
        _world.SetTarget(new ShipId(f.Ship), 0);
        var home = _world.Get(new ShipId(b.Ship));
        var stats = f.Def.Fit.Stats;
        double speed = stats.MaxSpeed;
        // Workers fly home at 75% of top speed, scaled further by the HomeSpeed skill only while
        // they carry cargo.
        if (f.Def.Works) speed *= 0.75 * (me.CargoMass > 1e-6 ? SkillsOf(f.Owner).HomeSpeed : 1);
        // The carrier and the body it is docked at are left out of avoidance, so the craft can
        // close to land.
        return Avoidance.Toward(_world, Index(f.Ship), home.Velocity + NpcSteering.Wanted(me, stats, home.Position, speed, 0),
            home.Position, new Avoidance.Ignore(b.Ship, _world.GetPilot(new ShipId(b.Ship)).DockedBody, false));
    }

    /// <summary>
    /// Interceptors get only their own leash bonus. Other kinds get the drone bonus, plus
    /// coordination reach for mining craft or the combat-drone bonus for combat craft.
    /// </summary>
    private double LeashOf(FlyingCraft f) =>
        f.Def.Kind == CraftKind.Interceptor
            ? f.Def.Leash + SkillsOf(f.Owner).InterceptorLeash
            : f.Def.Leash + SkillsOf(f.Owner).DroneLeash
              + (f.Def.Kind == CraftKind.Mining ? CoordinationReach(f.Owner) : 0)
              + (f.Def.Kind == CraftKind.Combat ? SkillsOf(f.Owner).CombatDroneLeash : 0);

    /// <summary>
    /// Coordination 2 or above adds a flat 2000.
    /// </summary>
    private double CoordinationReach(System.Guid owner) => SkillsOf(owner).Coordination >= 2 ? 2000 : 0;

    // The carrier's own target if it is a workable rock, else the nearest workable one (best grade first with
    // the grade-order skill).
    private uint ChooseWorkRock(CarrierBays b)
    {
        if (!CarrierAlive(b)) return 0;
        var at = CarrierPosition(b);
        uint target = _world.GetTarget(new ShipId(b.Ship));
        // The light mining drone's leash sets the search radius for every wing.
        double radius = CraftCatalog.LightMiningDrone.Leash + CoordinationReach(b.Owner);
        if (Asteroid.IsAsteroidId(target) && _world.FindAsteroid(target) is { } chosen && Workable(chosen, at, radius))
            return chosen.Id;
        uint best = 0;
        double bestScore = double.MaxValue;
        bool byGrade = SkillsOf(b.Owner).GradeOrder;
        foreach (var rock in _world.Asteroids)
        {
            if (!Workable(rock, at, radius)) continue;
            // The score is the distance to the rock's surface, minus a grade bonus when grade
            // order is on.
            double score = (rock.Position - at).Length - rock.Radius - (byGrade ? MiningPilot.GradeOrderScore(rock) : 0);
            // Equal scores go to the lower id. While best is still 0, the first workable rock
            // always wins, because bestScore starts at the maximum.
            if (score < bestScore || score == bestScore && rock.Id < best)
            {
                bestScore = score;
                best = rock.Id;
            }
        }
        return best;
    }

    /// <summary>
    /// A rock qualifies only with at least 5 tonnes, no repair scrap, and its surface inside the
    /// radius.
    /// </summary>
    private static bool Workable(Asteroid a, Vec2 carrier, double radius) =>
        a.Tonnes >= 5 && a.Ore != OreType.RepairScrap && (a.Position - carrier).Length - a.Radius <= radius;

    // With Coordination I+, up to two more rocks within 400 m of the wing's rock share the drones.
    private List<uint> WorkRocks(CarrierBays b, uint workRock)
    {
        // The main rock always stays at index 0.
        var rocks = new List<uint> { workRock };
        // Below Coordination 1, or when the main rock is gone, the wing works a single rock.
        if (SkillsOf(b.Owner).Coordination < 1 || _world.FindAsteroid(workRock) is not { } main) return rocks;
        var at = CarrierPosition(b);
        double radius = CraftCatalog.LightMiningDrone.Leash + CoordinationReach(b.Owner);
        // Extra rocks qualify when the gap between surfaces is 400 m or less. They are taken
        // nearest centre first, with lower id breaking ties, and at most two are added.
        foreach (var rock in _world.Asteroids
                     .Where(a => a.Id != workRock && Workable(a, at, radius) &&
                                 (a.Position - main.Position).Length - a.Radius - main.Radius <= 400)
                     .OrderBy(a => (a.Position - main.Position).LengthSquared).ThenBy(a => a.Id)
                     .Take(2))
            rocks.Add(rock.Id);
        return rocks;
    }

    private ShipInput? Mine(FlyingCraft f, CarrierBays b, ShipState me)
    {
        // A null result makes Decide switch the craft to Returning.
        if (!_carriers.TryGetValue(b.Owner, out var c) || c.WorkRock == 0) return null;
        var fit = _world.GetFit(new ShipId(f.Ship));
        if (fit.Stats.CargoCapacity - me.CargoMass <= 1e-6) return null;
        int coordination = SkillsOf(b.Owner).Coordination;
        // Coordination III: with an attacker within 3 km of the carrier, the drones close on it.
        if (coordination >= 3 && _attackers.TryGetValue(b.Ship, out var threat) && threat.Range <= 9e6)
        {
            var home = _world.Get(new ShipId(b.Ship));
            return Avoidance.Toward(_world, Index(f.Ship),
                home.Velocity + NpcSteering.Wanted(me, fit.Stats, CarrierPosition(b), fit.Stats.MaxSpeed, 80),
                CarrierPosition(b), default(Avoidance.Ignore));
        }
        // Coordination II: a worked-out rock is replaced at once.
        if (coordination >= 2 && _world.FindAsteroid(c.WorkRock) is not { Tonnes: >= 5 }) c.WorkRock = ChooseWorkRock(b);
        // rank counts working mining craft of this wing that come before this one in id order. It
        // stops on reaching this craft.
        int rank = 0;
        foreach (var other in _craft.Values)
        {
            if (other.Ship == f.Ship) break;
            if (ReferenceEquals(other.Carrier, b) && other.Def.Kind == CraftKind.Mining &&
                other.State == CraftState.Working && other.DeadAt < 0)
                rank++;
        }
        var id = new ShipId(f.Ship);
        // Loose chunks within the leash come first.
        var chunk = MiningPilot.NearestChunk(me.Position, _world.Scrap, LeashOf(f),
            p => (p.Position - CarrierPosition(b)).Length <= LeashOf(f) && _world.MayTake(id, in p));
        if (chunk is { } piece)
        {
            // The rock target is cleared while the craft chases a chunk.
            _world.SetTarget(id, 0);
            double speed = fit.Stats.MaxSpeed * 0.75;
            return Avoidance.Toward(_world, Index(f.Ship), piece.Velocity + NpcSteering.Wanted(me, fit.Stats, piece.Position, speed, 0),
                piece.Position, default(Avoidance.Ignore));
        }
        var rocks = WorkRocks(b, c.WorkRock);
        // Craft are spread over the rocks in turn. With 3 rocks, rank 4 gets rock index 1 and then
        // rank 1, so Station receives 2.
        uint rockId = rocks[rank % rocks.Count];
        rank /= rocks.Count;
        if (_world.FindAsteroid(rockId) is not { } rock || rock.Depleted || rock.Tonnes < 1e-6) return null;
        // A rock that has drifted beyond the leash ends the work trip.
        if ((rock.Position - CarrierPosition(b)).Length - rock.Radius > LeashOf(f)) return null;
        double hitRadius = _world.GetDefenseStats(id).HitRadius;
        var station = MiningPilot.Station(me.Position, rock, fit, hitRadius, _world.Asteroids, 2 * rank);
        _world.SetTarget(id, rock.Id);
        var input = MiningPilot.Control(me, fit, hitRadius, rock, station, _world.Asteroids);
        // Guard checks MiningPilot's input for collisions before it is used.
        return Avoidance.Guard(_world, Index(f.Ship), input, default(Avoidance.Ignore));
    }

    private ShipInput? Collect(FlyingCraft f, CarrierBays b, ShipState me)
    {
        // A craft already holding items heads home before it picks up anything more.
        if (f.Items.Count > 0) return null;
        var fit = _world.GetFit(new ShipId(f.Ship));
        double room = fit.Stats.CargoCapacity - me.CargoMass;
        if (room <= 0.05) return null;
        var home = CarrierPosition(b);
        // Pieces the wing's other craft are already after.
        var taken = new HashSet<uint>();
        foreach (var other in _craft.Values)
            if (!ReferenceEquals(other, f) && ReferenceEquals(other.Carrier, b) && other.Piece != 0)
                taken.Add(other.Piece);
        ScrapPiece? best = null;
        double bestScore = double.MaxValue;
        var skills = SkillsOf(b.Owner);
        // The salvage filter applies only from Salvage Handling 1 upward.
        byte filter = skills.SalvageHandling >= 1 ? b.SalvageFilter : (byte)0;
        var marked = skills.Effects.Battlefield >= 1 ? MarkedWrecks?.Invoke(b.Owner) : null;
        foreach (var s in _world.Scrap)
        {
            if (taken.Contains(s.Id)) continue;
            // A system piece that will not fit in the remaining room is passed over.
            if (s.IsSystem && s.Tonnes > room) continue;
            if (!SalvageWork.Takes(filter, s)) continue;
            if (s.Fragment && !_world.MayTake(new ShipId(f.Ship), in s)) continue;
            if ((s.Position - home).Length > LeashOf(f)) continue;
            // Nearest first; system pieces, the piece already chosen and marked wrecks rank ahead.
            int mark = SalvageWork.MarkOrder(marked, s);
            // A system piece 800 m away scores −4200. A marked wreck at mark 0 loses 1,000,000 and
            // at mark 1 loses 990,000, so marks outrank everything else. Sticking with the current
            // piece is worth 50 m.
            double score = (s.Position - me.Position).Length - (s.IsSystem ? 5000 : 0) - (s.Id == f.Piece ? 50 : 0)
                           - (mark >= 0 ? 1000000 - 10000 * mark : 0);
            if (score < bestScore || score == bestScore && best is { } held && s.Id < held.Id)
            {
                bestScore = score;
                best = s;
            }
        }
        if (best is not { } piece)
        {
            // Piece is cleared so that other craft in the wing may take it.
            f.Piece = 0;
            return null;
        }
        // The chosen piece feeds next tick's taken set and its 50 m bonus.
        f.Piece = piece.Id;
        var stats = fit.Stats;
        double speed = stats.MaxSpeed * 0.75;
        return Avoidance.Toward(_world, Index(f.Ship), piece.Velocity + NpcSteering.Wanted(me, stats, piece.Position, speed, 0),
            piece.Position, default(Avoidance.Ignore));
    }

    /// <summary>
    /// A linear scan over the world's slots. It returns −1 when the ship is absent.
    /// </summary>
    private int Index(uint ship)
    {
        for (int i = 0; i < _world.Count; i++)
            if (_world.IdAt(i).Value == ship) return i;
        return -1;
    }
}
