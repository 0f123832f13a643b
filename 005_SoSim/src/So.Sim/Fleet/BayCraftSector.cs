using So.Catalog;
using So.Sim.Combat;
using So.Sim.Fitting;
using So.Sim.Flight;
using So.Sim.Mining;
using So.Sim.Skills;
using So.Sim.Traffic;
using So.Sim.World;

namespace So.Sim.Fleet;

/// <summary>One sector's fighter craft — state, persistence lists, threat watching.</summary>
public sealed partial class BayCraftSector
{
    private readonly SectorWorld _world;
    private readonly System.Func<ShipState, DefenseStats, Fit, ShipId> _spawn;
    private readonly System.Action<ShipId> _despawn;
    /// <summary>
    /// Sorted so iteration, and with it launches, events and pickups, runs in the same order every
    /// time.
    /// </summary>
    private readonly SortedDictionary<uint, FlyingCraft> _craft = new();
    /// <summary>
    /// One carrier per owner, keyed by owner.
    /// </summary>
    private readonly SortedDictionary<System.Guid, Carrier> _carriers = new();
    private readonly Dictionary<uint, System.Guid> _ownerOf = new();                 // Ship -> owner, set per Think
    private readonly Dictionary<uint, (uint Ship, double Range)> _attackers = new(); // enemy -> closest aggressor
    private readonly Dictionary<uint, (int Index, int Count)> _slots = new();        // in-space craft -> (order, total)
    private readonly Dictionary<CarrierBays, int> _wingSize = new();                 // flying craft per wing, from _slots

    public BayCraftSector(SectorWorld world, System.Func<ShipState, DefenseStats, Fit, ShipId>? spawn = null,
        System.Action<ShipId>? despawn = null)
    {
        _world = world;
        _spawn = spawn ?? world.Spawn;
        _despawn = despawn ?? (id => world.Despawn(id));
    }

    public IReadOnlyCollection<FlyingCraft> Craft => _craft.Values;
    public bool Owns(uint ship) => _craft.ContainsKey(ship);
    public FlyingCraft? Find(uint ship) => _craft.GetValueOrDefault(ship);
    public ShipInput InputFor(ShipId ship) => _craft.TryGetValue(ship.Value, out var f) ? f.Input : ShipInput.None;
    public System.Guid? OwnerOf(uint ship) => _craft.TryGetValue(ship, out var c) ? c.Owner : null;
    public bool Has(CarrierBays bays) => _carriers.TryGetValue(bays.Owner, out var c) && ReferenceEquals(c.Bays, bays);

    /// <summary>The wing's own launch queue, for its Bays window.</summary>
    public int Queued(CarrierBays bays) =>
        _carriers.TryGetValue(bays.Owner, out var c)
            ? c.Launching.Values.Sum(q => q.Queue.Count)
            : 0;

    public void AddCarrier(CarrierBays bays)
    {
        // Replacing an owner's carrier with different bays leaves the old wing's craft
        // deactivated.
        if (_carriers.TryGetValue(bays.Owner, out var old) && !ReferenceEquals(old.Bays, bays))
            RemoveCarrier(old.Bays, _world.Tick, stow: false);
        _carriers[bays.Owner] = new Carrier(bays);
    }

    /// <summary>
    /// Does nothing for bays that are not the owner's current registration. With stow every craft
    /// lands. Otherwise craft within near of from land and the rest are deactivated. A near of 0
    /// deactivates them all.
    /// </summary>
    public void RemoveCarrier(CarrierBays bays, long tick, bool stow, Vec2 from = default, double near = 0)
    {
        if (!_carriers.TryGetValue(bays.Owner, out var c) || !ReferenceEquals(c.Bays, bays)) return;
        if (stow) StowAll(bays);
        else
            foreach (var f in _craft.Values.ToArray())
                if (ReferenceEquals(f.Carrier, bays) && f.DeadAt < 0 && f.State != CraftState.Deactivated)
                {
                    // Close enough means taken aboard; anywhere else the craft is left deactivated.
                    if (near > 0 && f.Ship != 0 && _world.Contains(new ShipId(f.Ship)) &&
                        (_world.Get(new ShipId(f.Ship)).Position - from).LengthSquared <= near * near)
                    {
                        Land(f, bays);
                        Events.Add(new(CraftEventKind.Stowed, f.Ship, f.Def, f.Owner, default, default));
                        continue;
                    }
                    Deactivate(f, tick);
                }
        _carriers.Remove(bays.Owner);
    }

    private bool CarrierAlive(CarrierBays b) =>
        b.Ship != 0 && _world.Contains(new ShipId(b.Ship)) && !_world.GetDefenses(new ShipId(b.Ship)).IsDestroyed;
    private bool CarrierReady(CarrierBays b) =>
        CarrierAlive(b) &&
        !_world.GetPilot(new ShipId(b.Ship)).Docked &&
        // A disabled carrier cannot launch.
        !_world.GetDefenses(new ShipId(b.Ship)).IsDisabled(_world.GetDefenseStats(new ShipId(b.Ship)));

    /// <summary>Queue every bay's stored craft for launch, up to the wing's limits. <paramref name="bay"/> limits
    /// the call to one socket; -1 is all of them. <paramref name="only"/> limits the kinds. Returns how many were
    /// queued.</summary>
    public int Launch(CarrierBays bays, int bay, long tick) => Launch(bays, bay, tick, null);
    public int Launch(CarrierBays bays, int bay, long tick, System.Func<CraftDef, bool>? only)
    {
        // Queues nothing when the carrier is unregistered, replaced, docked, dead or disabled.
        if (!_carriers.TryGetValue(bays.Owner, out var c) || !ReferenceEquals(c.Bays, bays) || !CarrierReady(bays)) return 0;
        int n = 0;
        for (int i = 0; i < bays.Bays.Count; i++)
        {
            if (bay >= 0 && i != bay) continue;
            var b = bays.Bays[i];
            // A new queue is due at once. An existing one keeps its later due tick when written
            // back below.
            if (!c.Launching.TryGetValue(b.Socket, out var q)) c.Launching[b.Socket] = q = (new Queue<CraftDef>(), tick);
            // What it still has stored, by kind, less what is already queued.
            var queued = q.Queue.GroupBy(d => d.Id).ToDictionary(g => g.Key, g => g.Count());
            // Larger craft are queued first, ties broken by ordinal id, so the limits fill with
            // them before smaller kinds.
            foreach (var def in CraftCatalog.All.OrderByDescending(d => d.Points).ThenBy(d => d.Id, System.StringComparer.Ordinal))
                for (int k = b.Stored.GetValueOrDefault(def.Id) - queued.GetValueOrDefault(def.Id); k > 0; k--)
                {
                    if (only != null && !only(def)) continue;
                    // The limit counts craft of this kind already out plus queued for launch.
                    if (def.Works && OutAndQueued(c, def) >= def.OutLimit(SkillsOf(bays.Owner))) break;
                    if (!def.Works && OutAndQueued(c, def) >= CombatLimit(c, def)) break;
                    q.Queue.Enqueue(def);
                    n++;
                }
            c.Launching[b.Socket] = (q.Queue, System.Math.Max(q.Due, tick));
        }
        // The work rock is chosen afresh on every launch order.
        c.WorkRock = ChooseWorkRock(bays);
        // A valid enemy targeted by the carrier is a fight, anything else is defending.
        bays.Order = ValidEnemy(bays, _world.GetTarget(new ShipId(bays.Ship))) ? WingOrder.Attack : WingOrder.Defend;
        // The craft already out follow the wing's new order at once.
        foreach (var f in _craft.Values)
            if (ReferenceEquals(f.Carrier, bays) && f.DeadAt < 0 &&
                f.State is CraftState.Attacking or CraftState.Defending or CraftState.Returning or CraftState.Working && f.Ship != 0 &&
                tick < f.EnduranceEnd)
                SetState(f, f.Def.Works ? CraftState.Working
                    : bays.Order == WingOrder.Attack ? CraftState.Attacking : CraftState.Defending, tick);
        bays.Revision++;
        return n;
    }

    /// <summary>Launch a probe straight at a point: no bay, no endurance, nothing to park. Returns null when the
    /// launching ship is no longer in the world. <paramref name="owner"/> is whoever launched it.</summary>
    public FlyingCraft? LaunchProbe(uint from, System.Guid owner, CraftDef def, Vec2 target, long tick, long flightTicks)
    {
        var carrier = new ShipId(from);
        if (!_world.Contains(carrier)) return null;
        var hull = _world.Get(carrier);
        var to = target - hull.Position;
        // A target on the hull itself sends the probe straight ahead.
        var dir = to.Length > 1e-6 ? to * (1 / to.Length) : hull.Forward;
        var start = hull.Position + dir * 6; // clear of the hull it left
        // Velocity is set to reach the target in flightTicks. 300 units over 60 ticks is 2 s, so
        // 150 per second.
        double seconds = System.Math.Max(1, flightTicks) / 30d;
        var state = new ShipState(start, (target - start) * (1 / seconds), FixedAngle.HeadingOf(dir.X, dir.Y), 0);
        var ship = _spawn(state, def.Defense, def.Fit);
        var f = new FlyingCraft
        {
            Ship = ship.Value, Def = def, Owner = owner, Carrier = null,
            State = CraftState.Probing, StateTick = tick,
            EnduranceEnd = tick + System.Math.Max(1, flightTicks),
            LaunchedFrom = from, ProbeFrom = start, ProbeTo = target,
            ProbeStart = tick, ProbeEnd = tick + System.Math.Max(1, flightTicks)
        };
        _craft[ship.Value] = f;
        _ownerOf[ship.Value] = owner;
        // New probes go on their own list, not on Changed.
        _freshProbes.Add(ship.Value);
        return f;
    }

    /// <summary>The probe ran out: take it out of the world if it still stands. Returns whether it was
    /// removed.</summary>
    public bool EndProbe(uint ship)
    {
        if (!_craft.TryGetValue(ship, out var f) || f.State != CraftState.Probing) return false;
        // True only for a probe still standing. A destroyed one is left for After to wreck and
        // remove.
        bool gone = f.DeadAt < 0 && _world.Contains(new ShipId(ship)) && !_world.GetDefenses(new ShipId(ship)).IsDestroyed;
        if (gone) { _despawn(new ShipId(f.Ship)); _craft.Remove(f.Ship); _goneProbes.Add(f.Ship); }
        return gone;
    }

    public void Recall(CarrierBays bays, long tick)
    {
        if (!_carriers.TryGetValue(bays.Owner, out var c) || !ReferenceEquals(c.Bays, bays)) return;
        c.Launching.Clear(); // queued launches are cancelled
        bays.Order = WingOrder.Recall;
        // Deactivated craft are left where they lie.
        foreach (var f in _craft.Values)
            if (ReferenceEquals(f.Carrier, bays) && f.DeadAt < 0 && f.State is not (CraftState.Returning or CraftState.Deactivated))
                SetState(f, CraftState.Returning, tick);
        bays.Revision++;
    }

    /// <summary>Take all of one wing's craft aboard at once and cancel its queued launches; each is announced as
    /// stowed.</summary>
    public void StowAll(CarrierBays bays)
    {
        // Only the live registration's queue is cleared, but craft tied to these bays land either
        // way.
        if (_carriers.TryGetValue(bays.Owner, out var c) && ReferenceEquals(c.Bays, bays)) c.Launching.Clear();
        foreach (var f in _craft.Values.ToArray())
            if (ReferenceEquals(f.Carrier, bays) && f.DeadAt < 0 && f.State != CraftState.Deactivated)
            {
                Land(f, bays); // same path as a real return
                Events.Add(new(CraftEventKind.Stowed, f.Ship, f.Def, f.Owner, default, default));
            }
    }

    private sealed class Carrier
    {
        public double LastDefences;
        public uint Threat;
        public long ThreatUntil;
        public uint WorkRock;

        public Carrier(CarrierBays bays)
        {
            Bays = bays;
            Launching = new Dictionary<string, (Queue<CraftDef> Queue, long Due)>();
            // No reading yet, so the first defence check cannot count as a hit.
            LastDefences = -1;
        }

        public CarrierBays Bays { get; }
        public Dictionary<string, (Queue<CraftDef> Queue, long Due)> Launching { get; }
    }
}
