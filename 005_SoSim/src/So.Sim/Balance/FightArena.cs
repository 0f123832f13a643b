using So.Sim.Combat;
using So.Sim.Fitting;
using So.Sim.Flight;
using So.Sim.Survey;
using So.Sim.World;

namespace So.Sim.Balance;

/// <summary>
/// A ship in the fight: its world id, the plan it was fitted from, its side,
/// its pilot and the gunnery it fires with, and what was measured of it.
/// </summary>
public sealed class FightShip
{
    public required ShipId Id { get; init; }
    public required FitPlan Plan { get; init; }
    public required int Side { get; init; }
    public required PilotKind Pilot { get; set; }
    public required Gunnery Guns { get; init; }

    /// <summary>The ship's slot in the arena's input array.</summary>
    public int Index { get; set; }

    public bool Green { get; init; }
    public RunTrigger Run { get; init; }
    public int JumpBearing { get; init; }

    /// <summary>The ship this one holds with its tractor, or 0.</summary>
    public uint PinTarget { get; set; }

    /// <summary>While its interdiction is up, when it goes down; 0 while off.</summary>
    public long FieldOnUntil { get; set; }

    /// <summary>The earliest tick its interdiction may engage again.</summary>
    public long FieldReady { get; set; }

    public ShipInput Last { get; set; }
    public bool Running { get; set; }
    public bool Charging { get; set; }
    public long DepartTick { get; set; }
    public long ChargeStartTick { get; set; } = -1;
    public int ChargeStarts { get; set; }
    public bool Jumped { get; set; }
    public long PausedTicks { get; set; }
    public double HullShareAtLeave { get; set; }

    /// <summary>Ticks the side's target was within the ship's reach.</summary>
    public long InReachTicks { get; set; }

    public bool Dry { get; set; }
    public bool EmpTaken { get; set; }

    /// <summary>The tick it first sensed an enemy, or -1.</summary>
    public long FirstSight { get; set; } = -1;

    /// <summary>How far that enemy was when it was first sensed, or -1.</summary>
    public double RangeAtSight { get; set; } = -1;

    /// <summary>The distance to the nearest enemy when this one left, or -1.</summary>
    public double GapAtLeave { get; set; } = -1;

    public long FirstShot { get; set; } = -1;
    public long FirstHitTaken { get; set; } = -1;
    public long ShieldGone { get; set; } = -1;
    public long ArmourGone { get; set; } = -1;
    public long Disabled { get; set; } = -1;
    public long FirstInReach { get; set; } = -1;

    /// <summary>The standoff watch, or null.</summary>
    public CombatAi.StandoffWatch Watch;

    public bool PinTaken { get; set; }
    public bool WasDamped { get; set; }
    public bool FieldHeld { get; set; }
}

/// <summary>
/// The arena: one <see cref="SectorWorld"/> holding both sides, each side's
/// sight of the enemy, the per-side focus target, the pin and the
/// interdiction, every ship fitted from its own plan, and the measurements
/// counted per ship at world time.
/// </summary>
public sealed partial class FightArena
{
    public SectorWorld World { get; } = new();
    public List<FightShip> Ships { get; } = [];

    /// <summary>Ship-ticks stepped: the world's ship count, summed over ticks.</summary>
    public long ShipTicks { get; private set; }

    /// <summary>How often a side reconsiders which of the enemy it is forming on.</summary>
    public const int FocusEvery = 15;

    /// <summary>The shield share at or below which shields count as gone.</summary>
    public const double ShieldsGoneShare = 0.02;

    private readonly Dictionary<uint, FightShip> _byId = [];
    /// <summary>
    /// Indexed by a ship's position in Ships, which never shrinks, not by Index; at most 256 ships,
    /// or these arrays overflow.
    /// </summary>
    private readonly Vec2[,] _lastKnown = new Vec2[2, 256];
    private readonly bool[,] _known = new bool[2, 256];
    /// <summary>
    /// Indexed by Index, which Leave keeps dense over ships that have not jumped, so its length
    /// tracks the world's count.
    /// </summary>
    private ShipInput[] _inputs = [];
    private readonly FightShip?[] _targets = new FightShip?[2];

    /// <summary>Spawns a ship from its plan on a side, its defences scaled by durability.</summary>
    public FightShip Add(FitPlan plan, int side, Vec2 at, int heading,
        PilotKind pilot, RunTrigger run = RunTrigger.Never, int jumpBearing = 0,
        double durability = 1, Vec2 velocity = default, bool green = false)
    {
        var fit = plan.NewFit();
        var defenses = plan.Effects.Apply(fit.Defenses);
        // At 1 the copy is skipped; 0.5 halves shield, armour and hull maxima, while current
        // values come from Apply.
        if (durability != 1)
        {
            defenses = defenses with
            {
                ShieldMax = defenses.ShieldMax * durability,
                ArmourMax = defenses.ArmourMax * durability,
                HullMax = defenses.HullMax * durability,
            };
        }
        var id = World.Spawn(
            new ShipState(at, velocity, heading, 0), defenses, fit);
        // Side 0 passes 1 and side 1 passes 2, so no ship passes 0.
        World.SetSides(id, (ulong)(side + 1), 0);
        var ship = new FightShip
        {
            Id = id, Plan = plan, Side = side, Pilot = pilot,
            Guns = Gunnery.Of(fit), Run = run, JumpBearing = jumpBearing,
            Green = green, Index = Ships.Count,
        };
        Ships.Add(ship);
        // InputOf finds the ship by world id through this map.
        _byId[id.Value] = ship;
        return ship;
    }

    /// <summary>The side starts knowing where every enemy ship is.</summary>
    public void KnowEnemyAtStart(int side)
    {
        for (var i = 0; i < Ships.Count; i++)
        {
            if (Ships[i].Side == side) continue;
            // The same list position UpdateSight writes, so start knowledge and sensed knowledge
            // share slots.
            _lastKnown[side, i] = World.Get(Ships[i].Id).Position;
            _known[side, i] = true;
        }
    }

    /// <summary>
    /// Position in Ships, which differs from Index once a ship has jumped.
    /// </summary>
    private int ListIndex(FightShip s) => Ships.IndexOf(s);

    /// <summary>Jumped, destroyed or disabled, which is out of the fight.</summary>
    public bool Out(FightShip s) => s.Jumped ||
        World.GetDefenses(s.Id).IsDestroyed || World.GetDefenses(s.Id).IsDisabled(World.GetDefenseStats(s.Id));

    /// <summary>
    /// A side with no ships counts as down.
    /// </summary>
    public bool SideDown(int side)
    {
        foreach (var s in Ships)
        {
            if (s.Side == side && !Out(s)) return false;
        }
        return true;
    }

    /// <summary>Whether a ship's sensors reach another.</summary>
    public bool Sees(FightShip a, FightShip b) =>
        (World.Get(a.Id).Position - World.Get(b.Id).Position).LengthSquared
            <= Sq(Sensors.DetectionRange(World.GetFit(a.Id)) * World.SightFactor(a.Id));

    private static double Sq(double x) => x * x;

    /// <summary>The last known position of an enemy, or null.</summary>
    public Vec2? LastKnown(int side, FightShip enemy)
    {
        var i = ListIndex(enemy);
        return _known[side, i] ? _lastKnown[side, i] : null;
    }

    public void Tick()
    {
        var tick = World.Tick;
        UpdateSight(tick);

        // Focus is picked on ticks 0, 15, 30 and so on; in between TargetOf drops a focus that
        // went out, leaving null until the next pick.
        if (tick % FocusEvery == 0)
        {
            PickFocus(0);
            PickFocus(1);
        }

        foreach (var s in Ships)
        {
            if (s.Jumped || Out(s)) continue;
            var t = TargetOf(s);
            // The side picks the focus from shared knowledge, but each ship locks it only while
            // its own sensors reach it.
            World.SetTarget(s.Id, t is not null && Sees(s, t) ? t.Id.Value : 0u);
        }

        StepPins();
        StepTackle(tick);
        StepJumps(tick);

        // Sized after this tick's departures, since a ship that leaves is despawned.
        if (_inputs.Length != World.Count) _inputs = new ShipInput[World.Count];

        foreach (var s in Ships)
        {
            if (s.Jumped) continue;
            // A ship that is out but has not jumped is still in the world, so it is given an empty
            // input.
            var input = Out(s) ? ShipInput.None : FightPilots.Fly(this, s);
            // Fire is refreshed one tick in six, offset by id: id 4 refreshes at ticks 2, 8, 14.
            if (s.Green && (tick + (long)s.Id.Value) % 6L != 0)
            {
                // The helm is re-read every tick, so fire alone lags.
                input.Fire = s.Last.Fire;
            }
            s.Last = input;
            _inputs[s.Index] = input;
        }

        World.Step(InputOf);

        // Counts every ship still in the world, including out ones.
        ShipTicks += World.Count;
        // The tick read before the step, so measurements carry the pre-step tick.
        Measure(tick);
    }

    /// <summary>Each side records where it last sensed each enemy ship, and each
    /// ship the first tick and range at which it sensed one.</summary>
    private void UpdateSight(long tick)
    {
        for (var j = 0; j < Ships.Count; j++)
        {
            var s = Ships[j];
            // The sensed ship may be out; only jumped ships are skipped, so wrecks stay tracked.
            if (s.Jumped) continue;
            for (var side = 0; side < 2; side++)
            {
                if (s.Side == side) continue;
                foreach (var o in Ships)
                {
                    if (o.Side != side || Out(o) || !Sees(o, s)) continue;
                    // The first sighting per observer wins; later sightings only refresh the
                    // shared position.
                    if (o.FirstSight < 0)
                    {
                        o.FirstSight = tick;
                        o.RangeAtSight = (World.Get(s.Id).Position - World.Get(o.Id).Position).Length;
                    }
                    _lastKnown[side, j] = World.Get(s.Id).Position;
                    _known[side, j] = true;
                }
            }
        }
    }

    /// <summary>Reconsider which of the enemy a side forms on: the known enemy
    /// nearest its centroid.</summary>
    private void PickFocus(int shooterSide)
    {
        double sx = 0, sy = 0;
        var n = 0;
        foreach (var s in Ships)
        {
            if (s.Side != shooterSide || Out(s)) continue;
            var p = World.Get(s.Id).Position;
            sx += p.X; sy += p.Y; n++;
        }
        // With no live ship on the side, the focus becomes null.
        FightShip? best = null;
        var bestD = double.MaxValue;
        if (n > 0)
        {
            Vec2 c = new(sx / n, sy / n);
            for (var i = 0; i < Ships.Count; i++)
            {
                var e = Ships[i];
                // Knowledge only gates the choice; distance uses the enemy's current position.
                // Ties go to the earlier ship.
                if (e.Side == shooterSide || Out(e) || !_known[shooterSide, i]) continue;
                var d = (World.Get(e.Id).Position - c).LengthSquared;
                if (d < bestD) { bestD = d; best = e; }
            }
        }
        _targets[shooterSide] = best;
    }

    public FightShip? TargetOf(FightShip s)
    {
        var t = _targets[s.Side];
        return t is null || Out(t) ? null : t;
    }

    /// <summary>Every hunting ship with a tractor holds its focus target with it.</summary>
    private void StepPins()
    {
        foreach (var s in Ships)
        {
            // Only hunting pilots with at least one tractor take part.
            if (s.Jumped || World.GetFit(s.Id).Tractors.Count == 0 || s.Pilot != PilotKind.Hunt) continue;
            if (s.PinTarget != 0)
            {
                // A pin lapses when its target is gone or the tractor refuses it.
                if (!_byId.TryGetValue(s.PinTarget, out var held) || held.Jumped ||
                    TractorPin.Refusal(World, s.Id, held.Id) is not null)
                {
                    // PinTaken on the held ship stays set after the pin lapses.
                    s.PinTarget = 0;
                }
            }
            if (s.PinTarget == 0)
            {
                var t = TargetOf(s);
                if (t is not null && TractorPin.Refusal(World, s.Id, t.Id) is null)
                {
                    s.PinTarget = t.Id.Value;
                    t.PinTaken = true;
                }
            }
        }
    }

    private void StepTackle(long tick)
    {
        foreach (var s in Ships)
        {
            if (s.Jumped) continue;
            if (s.Pilot == PilotKind.Hunt && World.GetFit(s.Id).Dampeners.Count > 0)
            {
                var t = TargetOf(s);
                World.SetDampener(s.Id, t is not null && Sees(s, t) ? t.Id.Value : 0u);
            }

            // The field goes down when its time is up or the rule refuses it.
            if (s.FieldOnUntil > 0 && (tick >= s.FieldOnUntil || FieldRule.Refusal(World, s.Id) is not null))
            {
                s.FieldOnUntil = 0;
                World.SetFieldDraw(s.Id, false);
            }

            // Dropping the field above comes first, so a field that just went down is judged again
            // under FieldReady.
            if (s.Pilot != PilotKind.Hunt || s.FieldOnUntil > 0 || tick < s.FieldReady) continue;
            if (FieldRule.Refusal(World, s.Id) is not null) continue;
            var target = TargetOf(s);
            if (target is null || !FieldRule.Reaches(World, s.Id, target.Id) ||
                !FieldRule.Hostile(World, s.Id, target.Id)) continue;

            var it = FieldRule.Best(World.GetFit(s.Id)).Interdiction;
            // Cooldown runs from when the field goes down: up at 100 for 30 ticks with a 60-tick
            // cooldown gives down at 130, ready at 190.
            s.FieldOnUntil = tick + (long)it.OnTicks;
            s.FieldReady = s.FieldOnUntil + (long)it.CooldownTicks;
            World.SetFieldDraw(s.Id, true);
        }
    }

    /// <summary>Whether a hostile field that is up reaches this ship.</summary>
    public bool IsFieldHeld(FightShip target)
    {
        foreach (var s in Ships)
        {
            if (!s.Jumped && s.FieldOnUntil > 0 && !Out(s) &&
                FieldRule.Reaches(World, s.Id, target.Id) &&
                FieldRule.Hostile(World, s.Id, target.Id)) return true;
        }
        return false;
    }

    /// <summary>Whether a ship still in the arena holds this one with its tractor.</summary>
    public bool IsPinned(FightShip target)
    {
        foreach (var s in Ships)
        {
            // A holder that is out but not jumped still counts.
            if (s.PinTarget == target.Id.Value && !s.Jumped) return true;
        }
        return false;
    }

    private bool WantsJump(FightShip s) => s.Run switch
    {
        RunTrigger.OnStart => true,
        RunTrigger.OnSight => Ships.Any(o => o.Side != s.Side && !o.Jumped && Sees(s, o)),
        RunTrigger.ShieldsGone => s.ShieldGone >= 0,
        _ => false,
    };

    private void Leave(FightShip s)
    {
        var d = World.GetDefenses(s.Id);
        var stats = World.GetDefenseStats(s.Id);
        var me = World.Get(s.Id).Position;
        foreach (var o in Ships)
        {
            // Enemies that are out still count for the gap; it stays -1 if none is left.
            if (o.Side == s.Side || o.Jumped) continue;
            var there = World.Get(o.Id).Position;
            var away = (there - me).Length;
            if (s.GapAtLeave < 0 || away < s.GapAtLeave) s.GapAtLeave = away;
        }
        // Max(1, …) guards a zero denominator; hull 300 and armour 100 of 500 each give 0.4.
        s.HullShareAtLeave = (d.Hull + d.Armour) / Math.Max(1, stats.HullMax + stats.ArmourMax);
        s.Jumped = true;
        s.Charging = false;
        foreach (var o in Ships)
        {
            // Pins on a departing ship are released so no holder keeps a despawned id.
            if (o.PinTarget == s.Id.Value) o.PinTarget = 0;
        }
        // The gap and share are read before this, while the ship is still in the world.
        World.Despawn(s.Id);
        var n = 0;
        // Renumbers Index densely: if ships 0, 1, 2 hold and 1 leaves, ship 2 becomes 1.
        foreach (var o in Ships) if (!o.Jumped) o.Index = n++;
    }

    /// <summary>The measurements of the report, read off the world.</summary>
    private void Measure(long tick)
    {
        foreach (var s in Ships)
        {
            if (s.Jumped) continue;
            var d = World.GetDefenses(s.Id);
            var stats = World.GetDefenseStats(s.Id);
            // With a shield maximum of 500, shields count as gone at 10 or below.
            if (s.ShieldGone < 0 && d.Shield <= stats.ShieldMax * ShieldsGoneShare) s.ShieldGone = tick;
            if (s.ArmourGone < 0 && d.Armour <= 0) s.ArmourGone = tick;
            if (s.Disabled < 0 && (d.IsDestroyed || d.IsDisabled(stats))) s.Disabled = tick;
            // Hits from the ship itself are ignored; the tick stored is the one the world recorded
            // for the hit.
            if (s.FirstHitTaken < 0 && World.LastHit(s.Id) is { } hit && hit.Item1 != s.Id.Value)
                s.FirstHitTaken = hit.Item2;
            // Any discharge so far counts, so this marks the first Measure after the first shot.
            if (s.FirstShot < 0 && World.LastDischarged(s.Id.Value) >= 0) s.FirstShot = tick;
            if (!s.EmpTaken && World.IsEmpAffected(s.Id)) s.EmpTaken = true;
            if (!s.WasDamped && World.DampedOf(s.Id) is not null) s.WasDamped = true;
            // Sticky: once the ship could not fire, it stays marked dry.
            if (!s.Dry && !World.CanFire(s.Id)) s.Dry = true;
            if (!Out(s))
            {
                var t = TargetOf(s);
                if (t is not null)
                {
                    var gap = (World.Get(t.Id).Position - World.Get(s.Id).Position).Length;
                    // Reach is judged against the side's focus, whether or not this ship sees it.
                    if (gap <= s.Guns.Reach) { s.InReachTicks++; if (s.FirstInReach < 0) s.FirstInReach = tick; }
                }
            }
        }
    }

    // ── The pilots' view ─────────────────────────────────────────────────────

    private ShipInput InputOf(ShipId id) => _inputs[_byId[id.Value].Index];
}
