using System.Linq;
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
    /// <summary>
    /// Added to the carrier's hit radius, or to the docked body's radius, to give the landing
    /// distance: a hit radius of 60 lands craft within 100.
    /// </summary>
    private const double LandingPad = 40;
    /// <summary>
    /// Largest speed relative to the carrier at which a returning craft may land, before the
    /// owner's LandingSpeedFactor. A factor of 1.2 allows 180.
    /// </summary>
    private const double LandingMaxRelativeSpeed = 150;
    /// <summary>
    /// Ticks a carrier remembers its last attacker. At 30 ticks a second that is twenty seconds.
    /// </summary>
    private const long ThreatMemory = 600;

    public List<uint> Changed { get; } = new();
    public List<uint> Removed { get; } = new();
    public List<CraftEvent> Events { get; } = new();
    private readonly List<uint> _freshProbes = new();
    private readonly List<uint> _goneProbes = new();

    /// <summary>The owner's skill set. Callers with a cache hand theirs in as
    /// <see cref="SkillsFor"/>; without one every owner gets <see cref="DroneSkills.All"/>.</summary>
    public System.Func<System.Guid, DroneSkills>? SkillsFor { get; set; }
    private DroneSkills SkillsOf(System.Guid owner) => SkillsFor?.Invoke(owner) ?? DroneSkills.All;

    /// <summary>Wrecks the owner has marked on the map, for the Battlefield skill: a mark outranks
    /// proximity when choosing what to salvage.</summary>
    public System.Func<System.Guid, IReadOnlyList<uint>>? MarkedWrecks { get; set; }

    /// <summary>Every ship of one owner's fleet, for passing on salvage the mothership cannot hold.</summary>
    public System.Func<System.Guid, IEnumerable<uint>>? FleetShipsOf { get; set; }

    /// <summary>The rock the owner's wing is set to work; 0 when there is none.</summary>
    public uint WorkRock(CarrierBays bays) =>
        _carriers.TryGetValue(bays.Owner, out var c) ? c.WorkRock : 0;
    // Items a working craft carries home.
    public void Carry(uint ship, string item) { if (_craft.TryGetValue(ship, out var f)) f.Items.Add(item); }

    /// <summary>Craft of this wing not yet back aboard, including those on their way home.</summary>
    public int InFlight(CarrierBays bays) => _craft.Values.Count(c => ReferenceEquals(c.Carrier, bays) && c.State != CraftState.Deactivated && c.DeadAt < 0);
    /// <summary>Craft one owner has left lying deactivated.</summary>
    public int Deactivated(System.Guid owner) => _craft.Values.Count(c => c.Owner == owner && c.State == CraftState.Deactivated && c.DeadAt < 0);

    /// <summary>Settle what the world step did: wrecked carriers, destroyed, lost, landed and expired craft.</summary>
    public void After(long tick)
    {
        // Nothing to settle, so no list or event is touched.
        if (_carriers.Count == 0 && _craft.Count == 0) return;
        foreach (var c in _carriers.Values)
        {
            var b = c.Bays;
            bool destroyed = b.Ship != 0 && _world.Contains(new ShipId(b.Ship)) && _world.GetDefenses(new ShipId(b.Ship)).IsDestroyed;
            // The wreck is handled once, on the first tick it is seen destroyed. Wrecked clears
            // again if the carrier stands back up.
            if (destroyed && !b.Wrecked)
            {
                b.Wrecked = true;
                c.Launching.Clear();
                foreach (var f in _craft.Values.ToArray())
                    if (ReferenceEquals(f.Carrier, b) && f.DeadAt < 0 && f.State != CraftState.Deactivated)
                        Deactivate(f, tick);
                // Runs after the craft are deactivated, which has already taken each of them off
                // its bay's Out count.
                b.LoseStored();
            }
            else if (!destroyed && b.Wrecked) b.Wrecked = false;
        }
        // Copied because Forget and Remove take craft out of _craft during the loop.
        foreach (var f in _craft.Values.ToArray())
        {
            var id = new ShipId(f.Ship);
            // The world no longer holds the ship, so only the record is dropped and nothing is
            // despawned.
            if (!_world.Contains(id)) { Forget(f); continue; }
            if (_world.GetDefenses(id).IsDestroyed)
            {
                // DeadAt < 0 means alive. Setting it makes the bay release, the Lost event and the
                // Changed entry happen exactly once.
                if (f.DeadAt < 0)
                {
                    f.DeadAt = tick;
                    var c = f.Carrier;
                    if (c is not null) { Bay.Add(BayOf(c, f.BaySocket)?.Out ?? new(), f.Def.Id, -1); c.Revision++; }
                    f.Carrier = null;
                    Changed.Add(f.Ship);
                    Events.Add(new(CraftEventKind.Lost, f.Ship, f.Def, f.Owner, default, default));
                }
                else if (tick - f.DeadAt >= 90) Remove(f); // the wreck lingers three seconds
            }
            else if (f.State == CraftState.Deactivated)
            {
                // A deactivated craft is offered for pickup every tick. The window only matters
                // once nobody has taken it.
                if (!TryPickUp(f, tick) && tick >= f.Until)
                {
                    if (!f.Claimable)
                    {
                        // The owner's window ran out: anyone may claim it for twenty minutes.
                        f.Claimable = true;
                        // 36000 ticks at 30 a second.
                        f.Until = tick + 36000;
                        Changed.Add(f.Ship);
                    }
                    else
                    {
                        Events.Add(new(CraftEventKind.Lost, f.Ship, f.Def, f.Owner, default, default));
                        Remove(f);
                    }
                }
            }
            else if (f.State != CraftState.Probing)
            {
                var b = f.Carrier;
                // A craft whose owner has no carrier registered is left deactivated.
                if (b is null || !_carriers.ContainsKey(b.Owner)) Deactivate(f, tick);
                else if (tick >= f.EnduranceEnd + 1800) Deactivate(f, tick);
                else if (f.State == CraftState.Returning && CanLand(f, b))
                {
                    Land(f, b);
                    Events.Add(new(CraftEventKind.Landed, f.Ship, f.Def, f.Owner, default, default));
                }
            }
        }
        // A recall ends, and the wing falls back to Defend, only once nothing is out and nothing
        // is queued.
        foreach (var c in _carriers.Values)
            if (c.Bays.Order == WingOrder.Recall && c.Launching.Count == 0 && c.Bays.OutCount == 0)
                c.Bays.Order = WingOrder.Defend;
    }

    private static Bay? BayOf(CarrierBays b, string socket) => b.Bays.FirstOrDefault(x => x.Socket == socket);

    private void SetState(FlyingCraft f, CraftState state, long tick)
    {
        // Setting the same state again keeps StateTick and adds nothing to Changed.
        if (f.State == state) return;
        f.State = state;
        f.StateTick = tick;
        Changed.Add(f.Ship);
    }

    /// <summary>
    /// Frees the craft's bay slot and parks it for its owner. Getting it back goes through
    /// TryPickUp.
    /// </summary>
    private void Deactivate(FlyingCraft f, long tick)
    {
        var c = f.Carrier;
        if (c is not null) { Bay.Add(BayOf(c, f.BaySocket)?.Out ?? new(), f.Def.Id, -1); c.Revision++; }
        f.Carrier = null;
        f.Engaged = 0;
        f.Claimable = false;
        // 18000 ticks at 30 a second, before the owner's extra window.
        f.Until = tick + 18000 + SkillsOf(f.Owner).OwnerWindowExtraTicks; // theirs alone for ten minutes
        _world.SetTarget(new ShipId(f.Ship), 0);
        SetState(f, CraftState.Deactivated, tick);
        Changed.Add(f.Ship);
        Events.Add(new(CraftEventKind.Deactivated, f.Ship, f.Def, f.Owner, default, default));
    }

    private Vec2 CarrierPosition(CarrierBays b) => _world.Get(new ShipId(b.Ship)).Position;
    /// <summary>
    /// A docked carrier takes craft in within the station body's radius. If no body has that id (a
    /// default entry with a null Name), the carrier's own hit radius is used.
    /// </summary>
    private double LandingRadius(CarrierBays b)
    {
        var id = new ShipId(b.Ship);
        var pilot = _world.GetPilot(id);
        if (pilot.Docked)
        {
            var body = _world.Bodies.FirstOrDefault(x => x.Id == pilot.DockedBody);
            if (body.Name is not null) return body.Radius + LandingPad;
        }
        return _world.GetDefenseStats(id).HitRadius + LandingPad;
    }
    private bool CanLand(FlyingCraft f, CarrierBays b)
    {
        if (!CarrierAlive(b)) return false; // a wreck takes nothing back
        var fs = _world.Get(new ShipId(f.Ship));
        var cs = _world.Get(new ShipId(b.Ship));
        if ((fs.Position - cs.Position).Length > LandingRadius(b)) return false;
        return _world.GetPilot(new ShipId(b.Ship)).Docked ||
               (fs.Velocity - cs.Velocity).Length <= LandingMaxRelativeSpeed * SkillsOf(b.Owner).LandingSpeedFactor; // docked lands regardless
    }

    /// <summary>
    /// The craft goes back to the bay it left when that bay still counts it as out. Otherwise it
    /// goes wherever the carrier has room.
    /// </summary>
    private void Land(FlyingCraft f, CarrierBays b)
    {
        if (f.Def.Works) Unload(f, b); // before Remove: ore must pass to the mothership hold
        var bay = BayOf(b, f.BaySocket);
        if (bay is not null && bay.Out.GetValueOrDefault(f.Def.Id) > 0)
        {
            Bay.Add(bay.Out, f.Def.Id, -1);
            if (bay.Free >= f.Def.Points) Bay.Add(bay.Stored, f.Def.Id, 1);
            else b.Add(f.Def, 1); // bay full: stowed wherever the carrier has room
        }
        else b.Add(f.Def, 1); // launched from no bay: nothing to free
        b.Revision++;
        Remove(f);
    }

    /// <summary>
    /// Only a live, unwrecked carrier with enough free points and within reach can take the craft.
    /// Returns true after removing it.
    /// </summary>
    private bool TryPickUp(FlyingCraft f, long tick)
    {
        var pos = _world.Get(new ShipId(f.Ship));
        // First the owner's own carriers; then another owner's, once the craft is claimable and that
        // owner's skills let it claim.
        foreach (var ownFirst in new[] { true, false })
            foreach (var b in _carriers.Values.Select(c => c.Bays))
            {
                // The first pass takes only the owner's carriers, the second only other owners'.
                if ((b.Owner == f.Owner) != ownFirst) continue;
                if (!ownFirst && !f.Claimable) continue;
                if (!CarrierAlive(b) || b.Wrecked || b.Free < f.Def.Points) continue;
                var skills = SkillsOf(b.Owner);
                if (!ownFirst && !skills.ClaimOthers) continue;
                // Reach is measured from the carrier's centre as hit radius plus the owner's
                // PickupReach.
                if ((CarrierPosition(b) - pos.Position).Length > _world.GetDefenseStats(new ShipId(b.Ship)).HitRadius + skills.PickupReach) continue;
                b.Add(f.Def, 1);
                Events.Add(ownFirst
                    ? new(CraftEventKind.Recovered, f.Ship, f.Def, f.Owner, default, default)
                    : new(CraftEventKind.Claimed, f.Ship, f.Def, f.Owner, b.Owner, default));
                Remove(f);
                return true;
            }
        return false;
    }

    /// <summary>
    /// Passes the craft's ore to the mothership, sends any overflow to the fleet or into space,
    /// reports it, then may queue the craft to fly again.
    /// </summary>
    private void Unload(FlyingCraft f, CarrierBays b)
    {
        var ship = new ShipId(f.Ship);
        var mother = new ShipId(b.Ship);
        if (!_world.Contains(ship)) return;
        var moved = default(OreHold);
        // Copied before the list is cleared so the event still names what was carried.
        string[]? whatItWas = f.Items.Count > 0 ? f.Items.ToArray() : null;
        f.Items.Clear();
        if (_world.Contains(mother))
        {
            // Ore types 0 to 21, the same range the scrap loop below walks.
            var before = _world.GetOre(mother);
            _world.TransferOre(ship, mother);
            var after = _world.GetOre(mother);
            // moved is what the mothership's hold gained.
            for (int i = 0; i < 22; i++) moved = moved.Add((OreType)i, after[(OreType)i] - before[(OreType)i]);

            // Salvage Handling II+: what the mothership could not take goes on to the owner's other ships
            // within 5 km, nearest first.
            if (f.Def.Kind != CraftKind.Mining && SkillsOf(b.Owner).SalvageHandling >= 2)
            {
                var left = _world.GetOre(ship);
                if (left.Total > 1e-6)
                {
                    var fleet = FleetShipsOf?.Invoke(b.Owner);
                    if (fleet is not null)
                    {
                        var c0 = _world.Get(mother).Position;
                        // Ties in distance go to the lower ship id, so the order is the same every
                        // run.
                        foreach (var x in fleet
                                     .Where(s => s != b.Ship && _world.Contains(new ShipId(s)))
                                     .Select(s => new ShipId(s))
                                     .Where(s => (_world.Get(s).Position - c0).Length <= 5000)
                                     .OrderBy(s => (_world.Get(s).Position - c0).Length).ThenBy(s => s.Value))
                        {
                            // Read again each time, so a ship that took everything ends the loop
                            // before another transfer.
                            left = _world.GetOre(ship);
                            if (left.Total <= 1e-6) break;
                            _world.TransferOre(ship, x);
                        }
                    }
                }
            }

            // Whatever is still aboard is dropped as scrap beside the mothership.
            var remaining = _world.GetOre(ship);
            var at = _world.Get(mother);
            for (int i = 0; i < 22; i++)
                if (remaining[(OreType)i] > 1e-6) _world.AddScrap(at.Position, at.Velocity, remaining[(OreType)i], b.Ship, (OreType)i);
        }
        // Reported when items were carried even if no ore moved. Skipped only when both are empty.
        if (moved.Total > 1e-6 || whatItWas is not null) Events.Add(new(CraftEventKind.Unloaded, f.Ship, f.Def, f.Owner, default, moved, Items: whatItWas, Carrier: b.Ship));
        // No relaunch under recall, for an owner with no carrier registered, or for a carrier that
        // is docked, dead or disabled.
        if (b.Order == WingOrder.Recall || !_carriers.TryGetValue(b.Owner, out var target) || !CarrierReady(b)) return;
        // Relaunch the craft while there is still work for it and room to bring it home.
        if (f.Def.Kind == CraftKind.Mining)
        {
            // The work rock must still hold at least 5 tonnes.
            if (target.WorkRock == 0 || _world.FindAsteroid(target.WorkRock) is not { Tonnes: >= 5 }) return;
            // More than one unit of cargo room must be left on the mothership.
            if (_world.GetFit(mother).Stats.CargoCapacity - _world.Get(mother).CargoMass <= 1) return;
        }
        else if (_world.Scrap.Count == 0) return; // salvage craft: nothing to collect
        // A new queue is due now. An existing one keeps its own due tick unless the unload delay
        // ends later.
        if (!target.Launching.TryGetValue(f.BaySocket, out var q)) q = (new Queue<CraftDef>(), _world.Tick);
        q.Queue.Enqueue(f.Def);
        // 180 ticks (6 s), scaled by the owner's unload and relaunch skills.
        long at2 = _world.Tick + (long)System.Math.Round(180d * SkillsOf(f.Owner).UnloadTime * SkillsOf(f.Owner).RelaunchFactor);
        target.Launching[f.BaySocket] = (q.Queue, System.Math.Max(q.Due, at2));
    }

    /// <summary>
    /// Places the probe along its straight leg by elapsed fraction instead of flying it. The input
    /// is always None.
    /// </summary>
    private ShipInput Probe(FlyingCraft f, ShipId id, long tick)
    {
        // At least one tick, so a zero-length leg never divides by zero.
        long span = System.Math.Max(1, f.ProbeEnd - f.ProbeStart);
        // k runs from 0 to 1. Thirty ticks into a 60-tick leg it is 0.5.
        double k = System.Math.Clamp((double)(tick - f.ProbeStart) / span, 0, 1);
        var pos = f.ProbeFrom + (f.ProbeTo - f.ProbeFrom) * k;
        // A 300-unit leg over 60 ticks gives 150 per second.
        var vel = (f.ProbeTo - f.ProbeFrom) * (30D / span); // average over the leg, per second
        var dir = f.ProbeTo - f.ProbeFrom;
        var heading = dir.Length > 1e-6 ? FixedAngle.HeadingOf(dir.X, dir.Y) : _world.Get(id).Heading;
        _world.Place(id, new ShipState(pos, k >= 1 ? Vec2.Zero : vel, heading, 0)); // stopped on arrival
        return ShipInput.None;
    }

    /// <summary>
    /// Remove despawns the ship. Forget only drops the record, for ships the world no longer holds.
    /// Both list the ship in Removed.
    /// </summary>
    private void Remove(FlyingCraft f)
    {
        _despawn(new ShipId(f.Ship));
        Forget(f);
    }

    private void Forget(FlyingCraft f)
    {
        _craft.Remove(f.Ship);
        Removed.Add(f.Ship);
    }

    /// <summary>
    /// Queued craft are counted too, so they take a place against the limit before they launch.
    /// </summary>
    private int OutAndQueued(Carrier c, CraftDef def) =>
        c.Bays.Bays.Sum(b => b.Out.GetValueOrDefault(def.Id)) +
        c.Launching.Values.Sum(q => q.Queue.Count(d => d.Id == def.Id));

    // Interceptors and combat drones share one limit: each kind counts the other's craft.
    private int CombatLimit(Carrier c, CraftDef def)
    {
        // Any kind other than Interceptor is limited against the interceptors out and queued.
        var other = def.Kind == CraftKind.Interceptor ? CraftCatalog.CombatDrone : CraftCatalog.Interceptor;
        return SkillsOf(c.Bays.Owner).CombatLimit(def.Kind, OutAndQueued(c, other));
    }

    /// <summary>
    /// Kind bonuses are added first, then DroneEndurance scales non-interceptors, then
    /// EnduranceFactor scales everything. For example, 3000 base plus 600 combat bonus at
    /// DroneEndurance 1.5 gives 5400 ticks.
    /// </summary>
    private long Endurance(CraftDef def, System.Guid owner)
    {
        var skills = SkillsOf(owner);
        int ticks = def.EnduranceTicks
                    + (def.Kind == CraftKind.Interceptor ? skills.InterceptorEnduranceTicks : 0)
                    + (def.Kind == CraftKind.Combat ? skills.CombatDroneEnduranceTicks : 0);
        if (def.Kind != CraftKind.Interceptor && skills.DroneEndurance != 1)
            ticks = (int)System.Math.Round(ticks * skills.DroneEndurance);
        return skills.EnduranceFactor != 1 ? (long)System.Math.Round(ticks * skills.EnduranceFactor) : ticks;
    }

    // Each bay launches its queue one craft at a time, once the previous launch interval has passed.
    private void LaunchDue(Carrier c, long tick)
    {
        var b = c.Bays;
        if (c.Launching.Count == 0) return;
        if (!CarrierReady(b)) { c.Launching.Clear(); return; } // docked or dead since they queued: nobody launches
        var hull = _world.Get(new ShipId(b.Ship));
        var fit = _world.GetFit(new ShipId(b.Ship));
        foreach (var bay in b.Bays)
        {
            if (!c.Launching.TryGetValue(bay.Socket, out var q) || tick < q.Due) continue;
            // Entries whose craft left storage after being queued are dropped without launching.
            while (q.Queue.Count > 0 && bay.Stored.GetValueOrDefault(q.Queue.Peek().Id) <= 0)
                q.Queue.Dequeue();
            if (q.Queue.Count == 0) { c.Launching.Remove(bay.Socket); continue; }
            var def = q.Queue.Dequeue();
            Bay.Add(bay.Stored, def.Id, -1);
            Bay.Add(bay.Out, def.Id, 1);
            var m = fit.Hull.SocketIndex(bay.Socket);
            var mount = m >= 0 ? fit.Hull.Sockets[m].Mount : new Mount(0, 0);
            // Consecutive launches leave on alternate sides so they don't overlap.
            int side = (q.Queue.Count % 2 == 0) ? 1 : -1;
            var spawn = mount.At(hull) + hull.Right * (side * 4);
            // Leaves at the hull's velocity plus 40 forward and 25 to the chosen side.
            var state = new ShipState(spawn, hull.Velocity + hull.Forward * 40 + hull.Right * (side * 25), hull.Heading, 0);
            // Only working craft get the owner's skill effects fitted, and with them
            // rock-proofing.
            var skills = def.Works ? SkillsOf(b.Owner) : null;
            var ship = _spawn(state, def.Defense, skills is null ? def.Fit : def.Fit.WithSkills(skills.Effects));
            if (skills?.RockProof == true) _world.SetRockProof(ship, true);
            if (def.Kind == CraftKind.Salvage) _world.SetCollector(ship, true);
            if (def.Works) _world.SetToolsAuto(ship, true); // a drone puts its tools to work and must not ask
            var f = new FlyingCraft { Ship = ship.Value, Def = def, Owner = b.Owner, Carrier = b,
                                      BaySocket = bay.Socket, State = CraftState.Launching, StateTick = tick,
                                      EnduranceEnd = tick + Endurance(def, b.Owner) };
            _craft[ship.Value] = f;
            // Recorded so BuildThreats can tell which side this craft is on.
            _ownerOf[ship.Value] = b.Owner;
            Changed.Add(ship.Value);
            Events.Add(new(CraftEventKind.Launched, ship.Value, def, b.Owner, default, default));
            // One craft per bay per interval. The next is due after the hull's launch time for
            // this owner.
            c.Launching[bay.Socket] = (q.Queue, tick + SkillsOf(b.Owner).LaunchTicksFor(fit.Hull));
            if (q.Queue.Count == 0) c.Launching.Remove(bay.Socket); // the wing's panel stops counting this one as launching
            b.Revision++;
        }
    }

    /// <summary>
    /// For each ship in _ownerOf, keeps the nearest live ship of another side that targets it.
    /// Equal distances go to the lower id.
    /// </summary>
    private void BuildThreats()
    {
        _attackers.Clear();
        for (int i = 0; i < _world.Count; i++)
        {
            uint t = _world.TargetAt(i);
            if (t == 0 || !_ownerOf.TryGetValue(t, out var targetOwner)) continue;
            if (_world.DefensesAt(i).IsDestroyed) continue;
            var id = _world.IdAt(i).Value;
            if (_ownerOf.TryGetValue(id, out var o) && o == targetOwner) continue; // their own side
            var e = new ShipId(t);
            if (!_world.Contains(e)) continue;
            double d2 = (_world.StateAt(i).Position - _world.Get(e).Position).LengthSquared;
            if (!_attackers.TryGetValue(t, out var best) || d2 < best.Range || (d2 == best.Range && id < best.Ship))
                _attackers[t] = (id, d2);
        }
    }

    /// <summary>
    /// A first reading (last &lt; 0) never counts. After that, a fall of more than 1e-6 in combined
    /// defences is a hit.
    /// </summary>
    private static bool WasHit(Defenses d, double total, double last) =>
        last >= 0 && (total < last - 1e-6 || d.ShieldHitTicks == 89);

    private void WatchCarrier(Carrier c, long tick)
    {
        var b = c.Bays;
        // Reset to -1 so the first reading after the carrier returns does not count as a hit.
        if (!CarrierAlive(b)) { c.LastDefences = -1; c.Threat = 0; return; }
        var defs = _world.GetDefenses(new ShipId(b.Ship));
        double total = defs.Shield + defs.Armour + defs.Hull;
        // The threat is only renewed when a known attacker targets the carrier.
        if (WasHit(defs, total, c.LastDefences) && _attackers.TryGetValue(b.Ship, out var a)) { c.Threat = a.Ship; c.ThreatUntil = tick + ThreatMemory; }
        c.LastDefences = total;
        if (tick > c.ThreatUntil) c.Threat = 0;
        // A carrier that docks calls its craft home.
        if (_world.GetPilot(new ShipId(b.Ship)).Docked && b.Order != WingOrder.Recall && b.OutCount > 0) Recall(b, tick);
    }
}
