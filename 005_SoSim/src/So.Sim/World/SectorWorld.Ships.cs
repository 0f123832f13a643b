using System.Collections.Generic;
using System.Linq;
using So.Sim.Combat;
using So.Sim.Flight;
using So.Sim.Fitting;
using So.Sim.Mining;
using So.Sim.Survey;

namespace So.Sim.World;

public sealed partial class SectorWorld
{
    /// <summary>Hang the travelling bodies on their rails and settle them at once.
    /// A table that does not move clears the rails. Rails with fewer entries than
    /// bodies leave the rest where they were put.</summary>
    public void SetOrbits(OrbitTable table, long clockOffset)
    {
        if (table.Count > _bodies.Count)
            throw new System.ArgumentException("The rails must match the bodies one for one.", nameof(table));

        _orbits = table.Moves ? table : null;
        _orbitOffset = clockOffset;
        _orbitAt = new Vec2[table.Count];
        PlaceBodies();
    }

    /// <summary>The tick the orbits read: the sector's own tick, shifted by where
    /// this system's clock stood before the sector last came to focus.</summary>
    public long OrbitTick => Tick + _orbitOffset;

    /// <summary>Where the travelling bodies are this instant. A ship docked to a
    /// body, or to a pad whose parent is that body, moves with it.</summary>
    private void PlaceBodies()
    {
        if (_orbits is null) return;
        _orbits.Fill(Tick + _orbitOffset, _orbitAt);

        for (int i = 0; i < _orbitAt.Length; i++)
        {
            if (_bodies[i].Position == _orbitAt[i]) continue;
            var delta = _orbitAt[i] - _bodies[i].Position;
            uint body = _bodies[i].Id;
            _bodies[i] = _bodies[i] with { Position = _orbitAt[i] };

            for (int k = 0; k < _ids.Count; k++)
            {
                if (_pilots[k].DockedBody != body &&
                    (_pads.Count <= 0 || _pilots[k].DockedBody == 0
                     || !_pads.Any(p => p.Parent == body && p.Id == _pilots[k].DockedBody)))
                    continue;
                _states[k] = _states[k] with { Position = _states[k].Position + delta };
            }
        }
    }

    /// <summary>Spawn a player ship at <paramref name="state"/>.</summary>
    public ShipId Spawn(ShipState state) => Spawn(state, DefenseStats.Starter);

    /// <param name="defense">How much this hull can take; the default is the starter hull.</param>
    public ShipId Spawn(ShipState state, DefenseStats defense) => Spawn(state, defense, Fit.Starter);

    /// <param name="fit">What the hull carries; the default is the starter fit.</param>
    public ShipId Spawn(ShipState state, Fit fit) => Spawn(state, DefenseStats.Starter, fit);

    public ShipId Spawn(ShipState state, DefenseStats defense, Fit fit)
    {
        uint id = _nextId++;
        _ids.Add(id);
        _states.Add(state);
        _defenseStats.Add(defense);
        _defenses.Add(Combat.Defenses.Full(defense));
        _targets.Add(0);
        _fits.Add(fit);
        _cooldowns.Add(new int[fit.Drivers.Count]);
        _beaming.Add(false);
        _pilots.Add(default);
        _turrets.Add(Enumerable.Repeat(state.Heading, fit.Lasers.Count).ToArray());
        _ore.Add(default);
        _mining.Add(false);
        _scrapStage.Add(0);
        _damageBy.Add(null);
        _disabledTicks.Add(0);
        _quiet.Add(1800);
        InitAmmo(_ids.Count - 1, keep: false);
        return new ShipId(id);
    }

    public bool Despawn(ShipId id)
    {
        int i = IndexOf(id);
        if (i < 0) return false;
        _ids.RemoveAt(i);
        _states.RemoveAt(i);
        _defenseStats.RemoveAt(i);
        _defenses.RemoveAt(i);
        _targets.RemoveAt(i);
        _fits.RemoveAt(i);
        _cooldowns.RemoveAt(i);
        _beaming.RemoveAt(i);
        _pilots.RemoveAt(i);
        _turrets.RemoveAt(i);
        _ore.RemoveAt(i);
        _mining.RemoveAt(i);
        _scrapStage.RemoveAt(i);
        _damageBy.RemoveAt(i);
        _disabledTicks.RemoveAt(i);
        _quiet.RemoveAt(i);
        _invulnerable.Remove(id.Value);
        _noSalvage.Remove(id.Value);
        _sides.Remove(id.Value);
        _recoveryHold.Remove(id.Value);
        _collectors.Remove(id.Value);
        _rockProof.Remove(id.Value);
        _collect.Remove(id.Value);
        _autoTools.Remove(id.Value);
        _cloaked.Remove(id.Value);
        _locks.Remove(id.Value);
        _disrupted.Remove(id.Value);
        _handshake.Remove(id.Value);
        _harvesting.Remove(id.Value);
        _lastHit.Remove(id.Value);
        ForgetCombat(id.Value, false);
        ForgetDampeners(id.Value);
        ForgetLight(id.Value);
        return true;
    }

    /// <summary>Take up the harvester's reading of the sector: <paramref name="resist"/>
    /// is its live grade in this hazard, or <c>null</c> to set the reading down.</summary>
    public void SetHarvesting(ShipId id, HazardResist? resist)
    {
        if (resist is { } r && IndexOf(id) >= 0) _harvesting[id.Value] = r;
        else _harvesting.Remove(id.Value);
    }

    /// <summary>The ship's hazard resistance right now — its live grade while it
    /// holds the harvest, its fitted grade otherwise.</summary>
    public HazardResist HazardOf(int i)
        => _harvesting.Count > 0 && _harvesting.TryGetValue(_ids[i], out var r) ? r : _fits[i].Hazard;

    /// <summary>Whether the ship is holding a harvester's reading.</summary>
    public bool IsHarvesting(ShipId id) => _harvesting.Count > 0 && _harvesting.ContainsKey(id.Value);

    /// <summary>The sector's ambient radiation at its strongest, never below zero.</summary>
    public double AmbientRad { get; private set; }

    /// <summary>Where the ambient field is strongest. <see cref="AmbientRadAt"/> is the
    /// field at a given position, strongest at the centre and tailing to two-fifths
    /// at the reach.</summary>
    public Vec2 AmbientCentre { get; private set; }

    public void SetAmbientRadiation(double dps, Vec2 centre, double reach)
    {
        AmbientRad = System.Math.Max(0, dps);
        AmbientCentre = centre;
        AmbientReach = System.Math.Max(1, reach);
    }

    /// <summary>The field here: the full dose at the centre, 0.4 of it at the reach and beyond.</summary>
    public double AmbientRadAt(Vec2 p)
        => AmbientRad <= 0
            ? 0
            : AmbientRad * (1 - 0.6 * System.Math.Min(1, (p - AmbientCentre).Length / AmbientReach));

    /// <summary>Put a ship's gear (or one system of it) out of service until
    /// <paramref name="untilTick"/>.</summary>
    public void Disrupt(ShipId id, long untilTick, HackSystem system = HackSystem.All)
    {
        if (IndexOf(id) >= 0) _disrupted[id.Value] = (untilTick, system);
    }

    public bool IsDisrupted(ShipId id)
        => _disrupted.Count > 0 && _disrupted.TryGetValue(id.Value, out var d) && Tick < d.Until;

    /// <summary>Whether <paramref name="id"/>'s <paramref name="system"/> is off right
    /// now. A disruption names one system or <see cref="HackSystem.All"/>; a system
    /// is off when its own disruption is in force or the whole-rig one is.</summary>
    public bool IsDisrupted(ShipId id, HackSystem system)
    {
        if (!_disrupted.TryGetValue(id.Value, out var d) || Tick >= d.Until) return false;
        return d.System == system || (d.System == HackSystem.All && (byte)system is >= 2 and <= 5);
    }

    /// <summary>What is off on this ship: the disrupted system while a disruption
    /// is in force, <see cref="HackSystem.All"/> otherwise.</summary>
    public HackSystem DisruptedSystem(ShipId id)
        => _disrupted.TryGetValue(id.Value, out var d) && Tick < d.Until ? d.System : HackSystem.All;

    /// <summary>What is off right now, read by place; <c>null</c> when nothing is.</summary>
    private System.Nullable<HackSystem> DisruptedAt(int i)
        => _disrupted.Count > 0 && _disrupted.TryGetValue(_ids[i], out var d) && Tick < d.Until
            ? d.System : null;

    /// <summary>Set a ship's seeker locks, in the order given. A lock the ship already
    /// held keeps its ready tick; a new one is ready <paramref name="lockTicks"/> from
    /// now. The ship itself and repeats are skipped; an empty list clears the locks.</summary>
    public void SetLocks(ShipId id, IReadOnlyList<uint> targets, int lockTicks)
    {
        if (targets.Count == 0 || IndexOf(id) < 0) { _locks.Remove(id.Value); return; }

        var old = _locks.TryGetValue(id.Value, out var prev) ? prev : null;
        var held = new List<(uint, long)>(targets.Count);
        foreach (uint t in targets)
        {
            if (t == id.Value || held.Exists(h => h.Item1 == t)) continue;
            int at = old?.FindIndex(l => l.Item1 == t) ?? -1;
            held.Add((t, at >= 0 ? old![at].Item2 : Tick + lockTicks));
        }
        _locks[id.Value] = held;
    }

    /// <summary>A ship's seeker holds, in the order they were taken up.</summary>
    public IReadOnlyList<(uint Id, long Ready)> LocksOf(ShipId id)
        => _locks.TryGetValue(id.Value, out var l) ? l : new List<(uint, long)>();

    /// <summary>The ship a laser shall try: the given target when this turret bears on
    /// it, else the first ready lock on a living, undocked ship it bears on, else the
    /// given target.</summary>
    private int TurretTarget(int i, int t, Mounted laser)
    {
        if (t >= 0 && t != i && Bears(i, t, laser)) return t;
        if (_locks.Count == 0 || !_locks.TryGetValue(_ids[i], out var holds)) return t;
        foreach (var (id, ready) in holds)
        {
            if (Tick < ready) continue;
            int j = IndexOf(new ShipId(id));
            if (j >= 0 && j != i && !_defenses[j].IsDestroyed && !_pilots[j].Docked && Bears(i, j, laser))
                return j;
        }
        return t;
    }

    /// <summary>Whether a ship is within this turret's range and arc now.</summary>
    private bool Bears(int i, int t, Mounted laser)
    {
        var stats = laser.Module.Beam;
        var d = _states[t].Position - laser.Mount.At(_states[i]);
        return d.Length <= stats.Range
               && System.Math.Abs(FixedAngle.Delta(_states[i].Heading, FixedAngle.HeadingOf(d.X, d.Y))) <= stats.HalfArc;
    }

    public bool Contains(ShipId id) => IndexOf(id) >= 0;

    /// <summary>Put a ship under the cloaking dampener, with the speed factor it
    /// flies at, or take it off.</summary>
    public void SetCloak(ShipId id, bool on, double speedFactor = 0.7)
    {
        if (on && IndexOf(id) >= 0) _cloaked[id.Value] = speedFactor;
        else _cloaked.Remove(id.Value);
    }

    public bool IsCloaked(ShipId id) => _cloaked.Count > 0 && _cloaked.ContainsKey(id.Value);

    public bool CloakedAt(int index) => _cloaked.Count > 0 && _cloaked.ContainsKey(_ids[index]);

    /// <summary>How many ships are under a cloaking dampener right now.</summary>
    public int CloakedCount => _cloaked.Count;

    public IReadOnlyList<(ShipId Ship, CloakReveal Why)> CloakReveals => _cloakReveals;

    private void Reveal(int i, CloakReveal why)
    {
        if (_cloaked.Remove(_ids[i])) _cloakReveals.Add((new ShipId(_ids[i]), why));
    }

    public ShipState Get(ShipId id) => _states[IndexOfOrThrow(id)];

    public Combat.Defenses GetDefenses(ShipId id) => _defenses[IndexOfOrThrow(id)];

    public DefenseStats GetDefenseStats(ShipId id) => _defenseStats[IndexOfOrThrow(id)];

    public ShipId IdAt(int index) => new(_ids[index]);

    public ShipState StateAt(int index) => _states[index];

    public Combat.Defenses DefensesAt(int index) => _defenses[index];

    public DefenseStats DefenseStatsAt(int index) => _defenseStats[index];

    public uint TargetAt(int index) => _targets[index];

    public uint GetTarget(ShipId id) => _targets[IndexOfOrThrow(id)];

    public PilotState PilotAt(int index) => _pilots[index];

    public uint RawIdAt(int index) => _ids[index];

    /// <summary>The ship's pilot state, docked or not.</summary>
    public PilotState GetPilot(ShipId id) => _pilots[IndexOfOrThrow(id)];

    public int TurretAt(int index, int laser = 0) => _turrets[index][laser];

    public Fit FitAt(int index) => _fits[index];

    public Fit GetFit(ShipId id) => _fits[IndexOfOrThrow(id)];

    /// <summary>Change a ship's fit without changing its layout — skills may change,
    /// the modules may not. The defence stats are replaced at the same time.</summary>
    public void Refit(ShipId id, Fit fit, DefenseStats defense)
    {
        int i = IndexOfOrThrow(id);
        if (!fit.SameLayout(_fits[i]))
            throw new System.ArgumentException("Refit keeps the layout; only skills may change.", nameof(fit));
        _fits[i] = KeepLight(id.Value, fit);
        _defenseStats[i] = defense;
    }

    /// <summary>Re-fit a ship from a changed fitting of its own hull — a module
    /// fitted or removed. Cooldowns and turrets start over, combat cooldowns are
    /// forgotten, and the ammunition is re-read keeping what it held.</summary>
    public void Reequip(ShipId id, Fit fit)
    {
        int i = IndexOfOrThrow(id);
        _fits[i] = KeepLight(id.Value, fit);
        _cooldowns[i] = new int[fit.Drivers.Count];
        _turrets[i] = Enumerable.Repeat(_states[i].Heading, fit.Lasers.Count).ToArray();
        ForgetCombat(id.Value, refit: true);
        InitAmmo(i, keep: true);
    }

    public bool BeamingAt(int index) => _beaming[index];

    public OreHold OreAt(int index) => _ore[index];

    public OreHold GetOre(ShipId id) => _ore[IndexOfOrThrow(id)];

    /// <summary>Tonnes of goods this ship can still take on: the hold's room less
    /// what it already carries in cargo, ore and ammunition.</summary>
    public double GoodsRoom(ShipId id)
    {
        int i = IndexOfOrThrow(id);
        return _fits[i].GoodsRoom(_states[i].CargoMass, _ore[i].Total, AmmoMassAt(i));
    }

    /// <summary>Tonnes of further ammunition this hold can still take: the goods
    /// room, not counting the ammunition already carried.</summary>
    public double AmmoRoom(ShipId id)
    {
        int i = IndexOfOrThrow(id);
        return _fits[i].GoodsRoom(_states[i].CargoMass, _ore[i].Total);
    }

    /// <summary>Ammunition this ship carries over what its launchers hold.</summary>
    private double AmmoMassAt(int i)
        => _ammoMass.TryGetValue(_ids[i], out double t) ? t : 0;

    /// <summary>Record the tonnes of ammunition a ship carries over what its launchers
    /// hold. Nothing is kept for a negligible amount, an unknown ship, or a fit with
    /// no room for ammunition alone.</summary>
    public void SetAmmoMass(ShipId id, double tonnes)
    {
        int i = IndexOf(id);
        if (tonnes <= 1e-9 || i < 0 || _fits[i].AmmoOnlyTonnes <= 0)
            _ammoMass.Remove(id.Value);
        else _ammoMass[id.Value] = tonnes;
    }

    /// <summary>Whether a ship's drill is running.</summary>
    public bool MiningAt(int index) => _mining[index];

    /// <summary>Whether this ship is running its drill on a rock right now.</summary>
    public bool IsCutting(ShipId id)
    {
        int i = IndexOf(id);
        return i >= 0 && _mining[i];
    }

    /// <summary>The input with the mining pilot's cut resolved in, for the rock the
    /// ship targets, or for none when its target is not a rock.</summary>
    private ShipInput ResolveAutoMine(int i, ShipInput input)
    {
        int a = AsteroidIndex(_targets[i]);
        return MiningPilot.Resolve(input, _states[i], _fits[i], _defenseStats[i].HitRadius,
            a < 0 ? null : _asteroids[a], _asteroids);
    }

    /// <summary>What was flown this tick: the intent, with the mining module's cut
    /// resolved in.</summary>
    public ShipInput InputAt(int index)
        => index < _resolved.Length ? _resolved[index] : ShipInput.None;

    public HullStats HullAt(int index) => _fits[index].Stats;

    /// <summary>Reconcile the simulated hold with what the server says it carries.</summary>
    public void SetCargo(ShipId id, double cargoMass)
    {
        int i = IndexOfOrThrow(id);
        _states[i] = _states[i] with { CargoMass = cargoMass };
        _ore[i] = _ore[i].FitTo(cargoMass);
    }

    /// <summary>Reconcile the simulated ore with what the server says is aboard.</summary>
    public void SetOre(ShipId id, OreHold ore)
    {
        int i = IndexOfOrThrow(id);
        _ore[i] = ore.FitTo(_states[i].CargoMass);
    }

    /// <summary>The jettison command: the tonnes leave the ship as scrap adrift,
    /// tagged as coming from it.</summary>
    public void Jettison(ShipId id, double tonnes)
    {
        int i = IndexOfOrThrow(id);
        if (tonnes <= 0) return;
        int before = _scrap.Count;
        Salvage.Jettison(_scrap, ref _nextScrapId, _ids[i], _states[i], _defenseStats[i],
            Tick, tonnes, _ore[i]);
        TagWreck(before, i);
        SlowFreshWreckage(before, i);
        TrimScrap();
    }

    /// <summary>The sector's hold on its scrap is finite. Past it the sector gives up
    /// pieces to make room — fragments first, then the oldest pieces, setting aside
    /// the whole-hull systems among them as unclaimed.</summary>
    private void TrimScrap()
    {
        if (_scrap.Count <= 256) return;
        int drop = _scrap.Count - 256;
        if (_scrap.Exists(p => p.Fragment))
        {
            _scrap.RemoveAll(p => p.Fragment && drop-- > 0);
            drop = System.Math.Max(0, drop);
            if (drop == 0) return;
        }
        for (int i = 0; i < drop; i++)
            if (_scrap[i].IsSystem && !_scrap[i].Material)
                _unclaimed.Add(_scrap[i]);
        _scrap.RemoveRange(0, drop);
    }

    /// <summary>The whole-hull systems the sector gave up to make room.</summary>
    public IReadOnlyList<ScrapPiece> UnclaimedSystems => _unclaimed;

    /// <summary>Remember what a ship has targeted.</summary>
    public void SetTarget(ShipId id, uint target)
    {
        int i = IndexOfOrThrow(id);
        _targets[i] = target;
    }

    /// <summary>Put the simulated meters and pilot state back where the store says
    /// they were.</summary>
    public void Restore(ShipId id, Combat.Defenses defenses, PilotState pilot)
    {
        int i = IndexOfOrThrow(id);
        _defenses[i] = defenses;
        _pilots[i] = pilot;
        _scrapStage[i] = Salvage.StageOf(defenses, _defenseStats[i]);
    }

    /// <summary>Add a velocity and a turn to a ship that is neither docked nor destroyed.</summary>
    public void Nudge(ShipId id, Vec2 velocity, int turn)
    {
        int i = IndexOfOrThrow(id);
        if (_pilots[i].Docked || _defenses[i].IsDestroyed) return;
        _states[i] = _states[i] with { Velocity = _states[i].Velocity + velocity, Heading = _states[i].Heading + turn };
    }

    /// <summary>Take shield off a ship, not below zero.</summary>
    public void DrainShields(ShipId id, double amount)
    {
        int i = IndexOfOrThrow(id);
        if (_invulnerable.Contains(id.Value) || _defenses[i].IsDestroyed || amount <= 0
            || _pilots[i].Docked) return;
        _defenses[i] = _defenses[i] with { Shield = System.Math.Max(0, _defenses[i].Shield - amount) };
    }

    /// <summary>Take hull off a ship straight, leaving a floor of one hit-point of
    /// hull (or what it had, if less).</summary>
    public void BurnHull(ShipId id, double hull)
    {
        int i = IndexOfOrThrow(id);
        if (_invulnerable.Contains(id.Value) || _defenses[i].IsDestroyed || _pilots[i].Docked) return;
        _defenses[i] = _defenses[i] with
        {
            Hull = System.Math.Max(System.Math.Min(1, _defenses[i].Hull), _defenses[i].Hull - hull),
        };
    }

    /// <summary>Take armour off a ship; what the armour cannot absorb comes off the
    /// hull, leaving a floor of one hit-point of hull (or what it had, if less).</summary>
    public void BurnArmour(ShipId id, double amount)
    {
        int i = IndexOfOrThrow(id);
        if (_invulnerable.Contains(id.Value) || _defenses[i].IsDestroyed
            || amount <= 0 || _pilots[i].Docked) return;
        var d = _defenses[i];
        double lost = System.Math.Min(d.Armour, amount), rest = amount - lost;
        _defenses[i] = d with
        {
            Armour = d.Armour - lost,
            Hull = rest > 0
                ? System.Math.Max(System.Math.Min(1, d.Hull), d.Hull - rest) : d.Hull,
        };
    }

    public void ApplyDamage(ShipId id, double amount)
    {
        int i = IndexOfOrThrow(id);
        if (_invulnerable.Contains(id.Value) || _pilots[i].Docked) return;
        _defenses[i] = Damage.Apply(_defenses[i], amount, 1.0, 1.0, 1.0);
    }

    /// <summary>Take damage and credit it to the attacker. A <paramref name="hazard"/>
    /// hit spares a ship at a berth.</summary>
    public void ApplyDamage(ShipId id, double amount, uint by, bool hazard = false)
    {
        int i = IndexOfOrThrow(id);
        if (_invulnerable.Contains(id.Value)
            || _pilots[i].Docked || hazard && AtBerth(_states[i].Position)) return;
        var was = _defenses[i];
        _defenses[i] = Damage.Apply(was, amount, 1.0, 1.0, 1.0);
        if (was.Shield > 0 && _defenses[i].Shield <= 0 && !_defenses[i].IsDestroyed
            && _fits[i].UniqueCount > 0) CellBurst(i);
        Credit(i, by, was);
    }

    /// <summary>Destroy a ship outright — its defences zeroed, so the normal death
    /// pipeline handles the rest. Respects invulnerability.</summary>
    public void Destroy(ShipId id, uint by)
    {
        int i = IndexOfOrThrow(id);
        if (_invulnerable.Contains(id.Value) || _defenses[i].IsDestroyed) return;
        var was = _defenses[i];
        _defenses[i] = new Combat.Defenses(0, 0, 0, 90);
        Credit(i, by, was);
    }

    public IReadOnlyList<(uint Id, double Amount)> DamageBy(ShipId id)
    {
        IReadOnlyList<(uint Id, double Amount)>? damage = _damageBy[IndexOfOrThrow(id)];
        return damage ?? System.Array.Empty<(uint, double)>();
    }

    /// <summary>Who last hit this ship, and when.</summary>
    public (uint Id, long Tick)? LastHit(ShipId id)
        => _lastHit.TryGetValue(id.Value, out var hit) ? hit : null;

    /// <summary>The single largest contributor to what a ship lost — ties go to the
    /// lower id, so the kill goes to one deterministic attacker.</summary>
    public uint TopDamager(ShipId id)
    {
        uint top = 0;
        double best = 0;
        foreach (var (attacker, damage) in DamageBy(id))
            if (damage > best || (damage == best && attacker < top)) { top = attacker; best = damage; }
        return top;
    }

    private void Credit(int victim, uint by, Combat.Defenses was)
    {
        if (by == 0) return;
        var now = _defenses[victim];
        double dealt = was.Shield + was.Armour + was.Hull - (now.Shield + now.Armour + now.Hull);
        if (dealt <= 0) return;
        _lastHit[_ids[victim]] = (by, Tick);
        var list = _damageBy[victim] ??= new List<(uint, double)>(2);
        for (int i = 0; i < list.Count; i++)
            if (list[i].Id == by) { list[i] = (by, list[i].Amount + dealt); return; }
        list.Add((by, dealt));
    }

    /// <summary>Flag a ship as waiting on a rescue carrier.</summary>
    public void SetRecoveryHold(ShipId id, bool on)
    {
        IndexOfOrThrow(id);
        if (on) _recoveryHold.Add(id.Value);
        else _recoveryHold.Remove(id.Value);
    }

    /// <summary>Ticks of derelict run left before the hull gives up (0 = not adrift).</summary>
    public int DisabledTicks(ShipId id) => _disabledTicks[IndexOfOrThrow(id)];

    /// <summary>Mark a ship as able to pick up cargo the way a player ship does.</summary>
    public void SetCollector(ShipId id, bool on)
    {
        IndexOfOrThrow(id);
        if (on) _collectors.Add(id.Value);
        else _collectors.Remove(id.Value);
    }

    /// <summary>The sector's drifting cargo pickups.</summary>
    public IReadOnlyList<SalvagePickup> Pickups => _pickups;

    /// <summary>Move as much ore as fits from one ship's hold to another's, type by
    /// type; returns the tonnes moved.</summary>
    public double TransferOre(ShipId from, ShipId to)
    {
        int a = IndexOfOrThrow(from), b = IndexOfOrThrow(to);
        double moved = 0;
        for (int k = 0; k < 22; k++)
        {
            var type = (OreType)k;
            double room = _fits[b].Stats.CargoCapacity - _states[b].CargoMass;
            double t = System.Math.Min(room, _ore[a][type]);
            if (t <= 1e-6) continue;
            _ore[a] = _ore[a].Add(type, -t);
            _ore[b] = _ore[b].Add(type, t);
            _states[a] = _states[a] with { CargoMass = System.Math.Max(0, _states[a].CargoMass - t) };
            _states[b] = _states[b] with { CargoMass = _states[b].CargoMass + t };
            moved += t;
        }
        return moved;
    }

    /// <summary>Make a ship untouchable by combat and hazard damage. Every other
    /// damage path (shield drains, hull and armour burns, destroy) is guarded by
    /// this too.</summary>
    public void SetInvulnerable(ShipId id, bool on)
    {
        IndexOfOrThrow(id);
        if (on) _invulnerable.Add(id.Value);
        else _invulnerable.Remove(id.Value);
    }

    /// Whether a ship is currently invulnerable.
    public bool IsInvulnerable(ShipId id) => _invulnerable.Contains(id.Value);

    /// <summary>Exempt a ship from leaving salvage when it is destroyed.</summary>
    public void SetNoSalvage(ShipId id, bool on)
    {
        IndexOfOrThrow(id);
        if (on) _noSalvage.Add(id.Value);
        else _noSalvage.Remove(id.Value);
    }

    /// Whether a ship is exempt from leaving salvage.
    public bool IsNoSalvage(ShipId id) => _noSalvage.Contains(id.Value);

    /// <summary>Set a ship's party and alliance for friendly-fire discrimination;
    /// zero for both clears them.</summary>
    public void SetSides(ShipId id, ulong party, ulong alliance)
    {
        if (party == 0 && alliance == 0) { _sides.Remove(id.Value); return; }
        _sides[id.Value] = (party, alliance);
    }

    /// <summary>Whether two ships are friendly: same party or shared alliance.</summary>
    public bool Friendly(uint a, uint b)
        => _sides.Count > 0 && a != b && _sides.TryGetValue(a, out var sa) && _sides.TryGetValue(b, out var sb)
           && ((sa.Party != 0 && sa.Party == sb.Party) || (sa.Alliance != 0 && sa.Alliance == sb.Alliance));

    /// <summary>Add to a ship's velocity and bleed a share of its shield. Returns
    /// false for an unknown, docked, or dead ship.</summary>
    public bool Nudge(ShipId id, Vec2 deltaV, double shieldShare)
    {
        int i = IndexOf(id);
        if (i < 0 || _pilots[i].Docked || _defenses[i].IsDestroyed) return false;
        _states[i] = _states[i] with { Velocity = _states[i].Velocity + deltaV };
        if (shieldShare > 0 && !_invulnerable.Contains(id.Value))
        {
            _defenses[i] = _defenses[i] with
            {
                Shield = _defenses[i].Shield * (1 - System.Math.Clamp(shieldShare, 0, 1)),
                ShieldHitTicks = 90,
            };
        }
        return true;
    }

    /// <summary>Overwrite an asteroid's stock; a rock left depleted is removed.
    /// Refuses a rock that is not in this sector.</summary>
    public void SetAsteroidTonnes(uint id, double tonnes)
    {
        int i = AsteroidIndex(id);
        if (i < 0) throw new KeyNotFoundException($"Asteroid {id} is not in this sector.");
        _asteroids[i] = _asteroids[i].WithTonnes(System.Math.Clamp(tonnes, 0, _asteroids[i].StartTonnes));
        if (_asteroids[i].Depleted) RemoveRockAt(i);
    }

    /// Teleport a ship and reset its pilot state, target, beam and drill.
    public void Place(ShipId id, ShipState state)
    {
        int i = IndexOfOrThrow(id);
        _states[i] = state;
        _pilots[i] = default;
        _targets[i] = 0;
        _beaming[i] = false;
        _mining[i] = false;
    }
}
