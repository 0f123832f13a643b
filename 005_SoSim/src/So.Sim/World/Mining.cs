/*
 * Runs the per-ship work of a sector tick: hazard damage from gravity wells and stars, surge
 * gating, disabled-ship recovery, weapon fire, mining, and projectile flight against ships and
 * rocks. Per-ship state lives in parallel arrays indexed by slot (_states, _defenses, _fits,
 * _pilots and so on), while optional side tables are keyed by the raw uint id in _ids. Fire adds
 * shots to _projectiles, and StepProjectiles moves them and resolves hits each tick using RockHit
 * and SegmentEntry. Step refreshes Catalogs and binds that set for the whole of StepIn.
 */
using So.Catalog;
using So.Sim.Combat;
using So.Sim.Flight;

using System;
using System.Collections.Generic;
using So.Sim.Mining;
using So.Sim.Fitting;
using So.Sim.Survey;
namespace So.Sim.World;

public sealed partial class SectorWorld
{
    /// <summary>
    /// Returns a slot to a fresh state and throws if the id is unknown. Defences go to full, the
    /// target and all cooldowns are cleared, every turret points along the new heading, and the ore
    /// hold is refitted to the state's cargo mass so the two agree. Side-table entries for the ship
    /// are removed before InitAmmo runs again.
    /// </summary>
    public void Reset(ShipId id, ShipState state)
    {
        int i = IndexOfOrThrow(id);
        _states[i] = state;
        _defenses[i] = Defenses.Full(_defenseStats[i]);
        _targets[i] = 0;
        Array.Clear(_cooldowns[i]);
        _beaming[i] = false;
        _pilots[i] = default;
        Array.Fill(_turrets[i], state.Heading);
        _ore[i] = _ore[i].FitTo(state.CargoMass);
        _mining[i] = false;
        _scrapStage[i] = 0;
        _damageBy[i] = null;
        _disabledTicks[i] = 0;
        // The ship starts with a quiet count of 1800. Fire sets this count back to 0 whenever a
        // laser strikes or a driver launches.
        _quiet[i] = 1800;
        // Side tables are keyed by the raw id in _ids[i], not by the slot index.
        _recoveryHold.Remove(_ids[i]);
        _handshake.Remove(_ids[i]);
        _lastHit.Remove(_ids[i]);
        ForgetUniques(_ids[i], false);
        _ammo.Remove(_ids[i]);
        InitAmmo(i, false);
    }

    public void Step(Func<ShipId, ShipInput> inputFor)
    {
        // The catalog set is read once per step and bound with CatalogSet.Use, so everything under
        // StepIn uses the same set. The using block disposes the scope even if StepIn throws.
        Catalogs = CatalogSet.Current;
        using (CatalogSet.Use(Catalogs))
        {
            StepIn(inputFor);
        }
    }

    public CatalogSet Catalogs { get; private set; }

    /// <summary>
    /// Contacts pile up as (ship, contact) pairs and are exposed read-only through RockContacts.
    /// </summary>
    void HitRock(int i, Mining.RockContact contact) => _rockContacts.Add((new ShipId(_ids[i]), contact));
    public IReadOnlyList<(ShipId Ship, Mining.RockContact Contact)> RockContacts => _rockContacts;

    /// <summary>
    /// For each well, a ship inside the horizon is either ejected or lost, and the method returns
    /// at once. A ship outside the horizon takes tidal, jet and disk damage for one tick, which is
    /// dps divided by SimulationTickHz. A sheltered ship takes none of that damage but is still
    /// subject to the horizon check.
    /// </summary>
    void StepWells(int i, HazardResist hazard, bool sheltered = false)
    {
        // The Count test skips the set lookup when no ship is invulnerable.
        if (_invulnerable.Count > 0 && _invulnerable.Contains(_ids[i])) return;
        Vec2 at = _states[i].Position;
        foreach (GravityWell well in _wells)
        {
            double distance = (at - well.Centre).Length;
            if (distance <= well.HorizonRadius)
            {
                // A null HorizonEscape counts as no escape. An escaping ship keeps EjectionHull of
                // its maximum hull and is recorded in _ejected at its current position.
                if (HorizonEscape?.Invoke(_ids[i]) ?? false)
                {
                    _defenses[i] = new Defenses(0, 0, _defenseStats[i].HullMax * EjectionHull, 90);
                    _ejected.Add((new ShipId(_ids[i]), at));
                    return;
                }
                _defenses[i] = new Defenses(0, 0, 0, 90);
                _wellLosses.Add(new ShipId(_ids[i]));
                return;
            }

            // Only positive tidal damage is scaled by the ship's shear factor.
            double tidal = well.TidalDps(distance, hazard.TidalReach);
            if (tidal > 0) tidal *= GravityWell.ShearScale(_defenseStats[i]);
            // Without a hazard resist, tidal damage applies at full strength. With one, tidal
            // damage is multiplied by hazard.Tidal, but jet damage is always added unscaled.
            double hullDps = sheltered ? 0 : (hazard.IsNone ? tidal : tidal * hazard.Tidal) + well.JetDpsAt(at, Tick);
            if (hullDps > 0)
            {
                bool wasDestroyed = _defenses[i].IsDestroyed;
                _defenses[i] = Damage.Apply(_defenses[i], hullDps * (1.0 / SimConstants.SimulationTickHz), 1, 1, 1);
                // A loss is recorded only when tidal damage was present and not cancelled by a
                // zero Tidal resist, and only when this tick's damage is what destroyed the ship.
                // The wasDestroyed check keeps a second well from recording the same ship again in
                // the same call.
                if (tidal > 0 && (hazard.IsNone || hazard.Tidal > 0) && !wasDestroyed && _defenses[i].IsDestroyed)
                    _wellLosses.Add(new ShipId(_ids[i]));
            }

            // With a hazard resist, disk damage is multiplied by all three of the Heat, DiskHeat
            // and Shield factors. It is applied with only the first of the three Damage.Apply
            // multipliers set.
            double shieldDps = sheltered ? 0
                : hazard.IsNone ? well.DiskShieldDpsAt(distance)
                : well.DiskShieldDpsAt(distance) * hazard.Heat * hazard.DiskHeat * hazard.Shield;
            if (shieldDps > 0)
                _defenses[i] = Damage.Apply(_defenses[i], shieldDps * (1.0 / SimConstants.SimulationTickHz), 1, 0, 0);
        }
    }

    /// <summary>
    /// Returns a short reason why a surge is refused, or null if it is allowed. Checks run in this
    /// order: docked, within 1000 of a body's or star's surface, protected space, then drag, and
    /// the first match wins.
    /// </summary>
    public string SurgeRefusal(ShipId id)
    {
        int i = IndexOfOrThrow(id);
        Vec2 at = _states[i].Position;
        if (_pilots[i].Docked) return "docked";
        foreach (Body body in _bodies)
        {
            if ((body.Position - at).Length <= body.Radius + 1000) return "near a body";
        }
        foreach (StarBody star in _stars)
        {
            if ((star.Centre - at).Length <= star.Radius + 1000) return "near a body";
        }
        if (InProtectedZone(at)) return "protected space";
        // && binds tighter than ||. The test is therefore the ship's own environment drag (guarded
        // by the length check) or, when any wells exist, frame drag from any well.
        if (i < _env.Length && _env[i].Drag > 0 || _wells.Count > 0 && InFrameDrag(at)) return "drag zone";
        return null;
    }

    /// <summary>
    /// Checks a surge request from idle (Surge == 0), or a surge already running, against
    /// SurgeRefusal. A refused request is cleared from the input. A running surge is cut by writing
    /// -1800, the same value CutSurge writes. With Surge already negative, a new request is not
    /// checked here.
    /// </summary>
    ShipInput GateSurge(int i, ShipInput input)
    {
        ShipState state = _states[i];
        if ((input.Surge && state.Surge == 0 || state.Surge > 0) && SurgeRefusal(new ShipId(_ids[i])) != null)
        {
            input.Surge = false;
            if (state.Surge > 0)
            {
                state = state with { Surge = -1800 };
                _states[i] = state;
            }
        }
        // This reads the state as updated above, so a surge cut on this tick no longer blocks
        // firing.
        if (state.Surging && input.Fire) input.Fire = false;
        return input;
    }

    public bool CutSurge(ShipId id)
    {
        int i = IndexOfOrThrow(id);
        ShipState state = _states[i];
        // Returns false when no surge is running, leaving the state untouched.
        if (state.Surge <= 0) return false;
        state = state with { Surge = -1800 };
        _states[i] = state;
        return true;
    }

    public bool SurgeActive(ShipId id) => _states[IndexOfOrThrow(id)].Surge > 0;

    bool InFrameDrag(Vec2 p)
    {
        foreach (GravityWell well in _wells)
        {
            if (well.InFrameDrag(p)) return true;
        }
        return false;
    }

    /// <summary>
    /// Counts whole steps that fall within this tick at a fractional rate, and the total over ticks
    /// 0 to n-1 is floor(n*rate). For rate 2.5, tick 0 gives 2 and tick 1 gives 5-2=3. For rate
    /// 0.25, ticks 0 to 2 give 0 and tick 3 gives 1.
    /// </summary>
    public static int TimeSteps(double rate, long tick) =>
        (int)(Math.Floor((tick + 1L) * rate) - Math.Floor(tick * rate));

    void StepStars(int i, HazardResist hazard)
    {
        if (_invulnerable.Count > 0 && _invulnerable.Contains(_ids[i])) return;
        // Star damage is sampled at OrbitTick, and a hazard resist scales it by Heat alone.
        double dps = StarBody.DpsOf(_stars, _states[i].Position, OrbitTick);
        if (!hazard.IsNone) dps *= hazard.Heat;
        if (dps > 0)
            _defenses[i] = Damage.Apply(_defenses[i], dps * (1.0 / SimConstants.SimulationTickHz), 1, 1, 1);
    }

    /// <summary>
    /// Brings a disabled ship back to a minimum hull after RecoveryTicks plus any one-off extra. A
    /// destroyed ship, or one that is no longer disabled, has its counter reset. A hit or a
    /// recovery hold pauses the count without resetting it.
    /// </summary>
    void Recover(int i, bool hit)
    {
        Defenses defenses = _defenses[i];
        DefenseStats stats = _defenseStats[i];
        if (defenses.IsDestroyed || !defenses.IsDisabled(stats))
        {
            _disabledTicks[i] = 0;
            return;
        }
        if (hit || _recoveryHold.Count > 0 && _recoveryHold.Contains(_ids[i])) return;
        int extra = _disableExtra.Count > 0 && _disableExtra.TryGetValue(_ids[i], out int more) ? more : 0;
        if (++_disabledTicks[i] < RecoveryTicks + extra) return;
        // Hull rises to at least HullMax*RecoveryFraction and is never lowered. The extra delay is
        // then used up.
        defenses = defenses with { Hull = Math.Max(defenses.Hull, stats.HullMax * RecoveryFraction) };
        _defenses[i] = defenses;
        _disabledTicks[i] = 0;
        if (extra > 0) _disableExtra.Remove(_ids[i]);
    }

    /// <summary>
    /// A cheap test of the segment's bounding box, widened by radius, against the rock bounds comes
    /// before the finer grid-cell test.
    /// </summary>
    bool NearRocks(Vec2 from, Vec2 to, double radius) =>
        _asteroids.Count > 0
        && Math.Max(from.X, to.X) + radius >= _rocksMin.X
        && Math.Min(from.X, to.X) - radius <= _rocksMax.X
        && Math.Max(from.Y, to.Y) + radius >= _rocksMin.Y
        && Math.Min(from.Y, to.Y) - radius <= _rocksMax.Y
        && RockCellsNear(from, to, radius);

    void RefillBelt()
    {
        for (int f = 0; f < _fields.Count; f++)
        {
            Field field = _fields[f];
            // Due ticks are handled from the front while they are due. A failed placement leaves
            // the entry in place, so it is tried again on a later tick.
            while (field.Due.Count > 0 && field.Due[0] <= Tick)
            {
                Asteroid? placed = AsteroidField.TryPlace(field.Spec, ref field.Rng, _nextAsteroidId, _asteroids, ClearOfShips);
                if (placed is null) break;
                field.Due.RemoveAt(0);
                AddRock(placed.Value, f);
            }
        }
    }

    /// <summary>
    /// Placement filter: a rock must keep its radius plus each undocked ship's hit radius plus 450
    /// clear of that ship. The test compares squared lengths, so no square root is taken.
    /// </summary>
    bool ClearOfShips(Asteroid rock)
    {
        for (int s = 0; s < _ids.Count; s++)
        {
            if (_pilots[s].Docked) continue;
            double clearance = rock.Radius + _defenseStats[s].HitRadius + 450;
            if ((_states[s].Position - rock.Position).LengthSquared < clearance * clearance) return false;
        }
        return true;
    }

    public void AddScrap(Vec2 at, Vec2 velocity, double tonnes, uint fromShip, OreType ore = OreType.RepairScrap, string item = null)
    {
        // Amounts up to 1e-6 tonnes are dropped, and kept amounts are rounded to three decimals.
        // TrimScrap runs after every add.
        if (tonnes <= 1e-6) return;
        _scrap.Add(new ScrapPiece(_nextScrapId++, at, velocity, Math.Round(tonnes, 3), 5400, fromShip, ore, item));
        TrimScrap();
    }

    public void AddHangingBolt(Vec2 at, Vec2 velocity, int ticks, double damage)
    {
        // Range is speed times lifetime in seconds, so the bolt's range equals the distance it
        // covers before it expires. The owner is 0, so no ship counts as its owner.
        var stats = new DriverStats(damage, 0, velocity.Length, velocity.Length * ticks * (1.0 / SimConstants.SimulationTickHz), 1, 1, 1)
        {
            Kind = ShotKind.Bolt,
        };
        _projectiles.Add(new Projectile(_nextProjectileId++, 0, at, velocity, ticks, stats));
    }

    public void RingScrap(Vec2 from, double speed)
    {
        for (int s = 0; s < _scrap.Count; s++)
        {
            ScrapPiece piece = _scrap[s];
            Vec2 offset = piece.Position - from;
            double distance = offset.Length;
            // Adds an outward push of magnitude speed to every piece. A piece sitting on the
            // origin has no direction, so it is pushed along +X instead.
            piece = piece with { Velocity = piece.Velocity + (distance > 1e-6 ? offset * (speed / distance) : new Vec2(speed, 0)) };
            _scrap[s] = piece;
        }
    }

    public void SetRockProof(ShipId id, bool on)
    {
        // Called only to throw on an unknown id. The set itself stores the raw id.
        IndexOfOrThrow(id);
        if (on) _rockProof.Add(id.Value);
        else _rockProof.Remove(id.Value);
    }

    /// <summary>
    /// Piece 0 clears the setting. Otherwise, scrap is searched first and then hulks, and the ship
    /// the piece came from is stored rather than the piece id. An unmatched piece returns false and
    /// leaves any earlier setting in place.
    /// </summary>
    public bool SetCollect(ShipId id, uint piece)
    {
        IndexOfOrThrow(id);
        if (piece == 0)
        {
            _collect.Remove(id.Value);
            return true;
        }
        foreach (ScrapPiece scrap in _scrap)
        {
            if (scrap.Id == piece)
            {
                _collect[id.Value] = scrap.FromShip;
                return true;
            }
        }
        foreach (Hulk hulk in _hulks)
        {
            if (hulk.Id == piece)
            {
                _collect[id.Value] = hulk.FromShip;
                return true;
            }
        }
        return false;
    }

    public uint? Collecting(ShipId id) =>
        _collect.TryGetValue(id.Value, out uint ship) ? ship : null;

    public void SetToolsAuto(ShipId id, bool on)
    {
        IndexOfOrThrow(id);
        if (on) _autoTools.Add(id.Value);
        else _autoTools.Remove(id.Value);
    }

    public bool AtBerth(Vec2 point)
    {
        foreach (Body body in _bodies)
        {
            // Only bodies that allow docking and have no landing set can act as berths.
            if (body.NoDock || body.Landing != default) continue;
            double reach = body.Radius + BerthMargin;
            if ((point - body.Position).LengthSquared <= reach * reach) return true;
        }
        return false;
    }

    public bool Sheltered(ShipId id)
    {
        // Unlike most lookups here, an unknown id returns false instead of throwing.
        int i = IndexOf(id);
        return i >= 0 && Sheltered(i);
    }

    bool Sheltered(int i) => _pilots[i].Docked || AtBerth(_states[i].Position);

    public bool InProtectedZone(Vec2 point)
    {
        foreach (Body body in _bodies)
        {
            if (body.Protects(point)) return true;
        }
        return false;
    }

    /// <summary>
    /// Tracks a (Held, Lockout) pair per ship. Held counts firing ticks up to 45 and drops to 0
    /// when firing stops, while Lockout counts down to 0. An EMP sets the pair to (0, 90). An
    /// absent entry means (0, 0).
    /// </summary>
    void StepHandshake(int i, bool firing)
    {
        uint ship = _ids[i];
        if (_fits[i].HandshakeWeapons == 0)
        {
            _handshake.Remove(ship);
            return;
        }
        _handshake.TryGetValue(ship, out var was);
        (int Held, int Lockout) now = _emp.Count > 0 && EmpAffectedAt(i)
            ? (0, 90)
            : (firing ? Math.Min(was.Item1 + 1, 45) : 0, Math.Max(0, was.Item2 - 1));
        if (now.Held == 0 && now.Lockout == 0)
        {
            _handshake.Remove(ship);
            return;
        }
        _handshake[ship] = now;
    }

    /// <summary>
    /// Live once Held reaches 45 with no lockout. Firing steadily from nothing, the ship is live on
    /// the 45th tick. After an EMP, the lockout keeps the ship waiting 90 ticks even though Held is
    /// already capped.
    /// </summary>
    bool HandshakeLive(int i) =>
        _handshake.TryGetValue(_ids[i], out var state) && state.Item1 >= 45 && state.Item2 == 0;

    public bool HandshakeReady(ShipId id)
    {
        int i = IndexOfOrThrow(id);
        return _fits[i].HandshakeWeapons == 0 || HandshakeLive(i);
    }

    public int QuietTicks(ShipId id) => _quiet[IndexOfOrThrow(id)];

    bool Fire(int i)
    {
        ShipState state = _states[i];
        // No weapon fires from inside protected space.
        if (InProtectedZone(state.Position)) return false;
        bool fired = false;
        Fit fit = _fits[i];
        bool handshakeOk = fit.HandshakeWeapons == 0 || HandshakeLive(i);
        bool jammed = _emp.Count > 0 && EmpAffectedAt(i);
        HackSystem? disrupted = DisruptedAt(i);
        // _targets holds raw ids, with 0 meaning no target. A ship target that is no longer
        // present resolves to -1.
        int target = _targets[i] == 0 ? -1 : IndexOf(new ShipId(_targets[i]));
        // A rock is picked as a blast target only when there is no ship target.
        int rock = target < 0 ? BlastTarget(i) : -1;

        for (int k = 0; k < fit.Lasers.Count; k++)
        {
            if (jammed || disrupted == HackSystem.Lasers) continue;
            if (!handshakeOk && fit.Handshakes(fit.Lasers[k])) continue;
            // With no locks, every laser uses the ship target. Otherwise each turret picks its own
            // target.
            int victim = _locks.Count == 0 ? target : TurretTarget(i, target, fit.Lasers[k]);
            if (victim < 0 && rock >= 0)
            {
                if (FireBeamAtRock(i, k, rock)) fired = true;
                continue;
            }
            if (victim < 0 || victim == i) continue;
            if (_defenses[victim].IsDestroyed || _pilots[victim].Docked || InProtectedZone(_states[victim].Position)) continue;
            if (_invulnerable.Count > 0 && _invulnerable.Contains(_ids[victim])) continue;
            if (Friendly(_ids[i], _ids[victim])) continue;

            BeamStats beam = fit.Lasers[k].Module.Beam;
            Vec2 toVictim = _states[victim].Position - fit.Lasers[k].Mount.At(state);
            var bearing = FixedAngle.HeadingOf(toVictim.X, toVictim.Y);
            // In reach means within range (plus the victim's hit radius for beams that pass
            // shields), within HalfArc of the ship heading, and with turret k within OnTarget of
            // the bearing.
            bool inReach = toVictim.Length <= beam.Range + (beam.PastShields > 0 ? _defenseStats[victim].HitRadius : 0)
                && Math.Abs(FixedAngle.Delta(state.Heading, bearing)) <= beam.HalfArc
                && Math.Abs(FixedAngle.Delta(_turrets[i][k], bearing)) <= beam.OnTarget;
            if (!inReach) continue;

            // The environment's laser multiplier applies only when one exists for this slot and
            // differs from 1.
            double output = _env.Length > i && _env[i].Lasers != 1 ? _env[i].Lasers : 1;
            if (fit.Lasers[k].Module.Unique is not null)
                output *= RampFactor(i, fit.Lasers[k], victim) * TrophyFactor(i, fit.Lasers[k]);
            if (beam.WarmupTicks > 0 && !BeamWarm(i, k, _ids[victim], beam.WarmupTicks)) continue;
            if (beam.NearShare > 0) output *= beam.NearOutput(toVictim.Length);
            if (beam.FuelJumpsPerSecond > 0)
            {
                // A ship that has run its stream fuel dry cannot fire fuel-burning beams.
                if (_streamDry.Count > 0 && _streamDry.Contains(_ids[i])) continue;
                BurnStreamFuel(_ids[i], beam.FuelJumpsPerSecond);
            }
            // Damage for one tick is dps divided by SimulationTickHz, scaled by the fit's weapon
            // scaling and by output.
            Strike(victim, _ids[i], fit.WeaponScaled(beam.Dps * (1.0 / SimConstants.SimulationTickHz)) * output, beam.VsShield, beam.VsArmour, beam.VsHull,
                default(ShotKind), true, 0, false, beam.PastShields, beam.CorrodeTicks, beam.FeedShare);
            if (beam.BurnDps > 0) Ignite(victim, _ids[i], beam);
            if (beam.MarkTicks > 0) Mark(victim, _ids[i], beam.MarkTicks);
            _beaming[i] = true;
            fired = true;
            _quiet[i] = 0;
        }

        int[] cooldowns = _cooldowns[i];
        for (int x = 0; x < fit.Drivers.Count; x++)
        {
            // A nonzero cooldown blocks the driver. The cooldown is reset from fit.Cooldown only
            // after a launch.
            if (cooldowns[x] != 0) continue;
            if (!handshakeOk && fit.Handshakes(fit.Drivers[x])) continue;
            // Disruption blocks launchers when it targets missiles, and other drivers when it
            // targets guns.
            if (disrupted is HackSystem system
                && system == (Hacking.IsLauncher(fit.Drivers[x].Module.Driver) ? HackSystem.Missiles : HackSystem.Guns))
                continue;
            if (!AmmoReady(i, x, out int round)) continue;

            DriverStats driver = fit.Drivers[x].Module.Driver;
            UniqueStats unique = fit.Drivers[x].Module.Unique;
            bool audited = false;
            if (unique is not null && !AuditAllows(i, fit.Drivers[x], out audited)) continue;

            Vec2 muzzle = fit.Drivers[x].Mount.At(state);
            Vec2 velocity = unique is not null && unique.PullAngle != 0
                ? Pulled(state, driver, unique.PullAngle)
                : state.Velocity + state.Forward * driver.Speed;
            uint lockedOn = 0;
            uint reacquire = 0;
            // && binds tighter than ||. A default-kind driver with no aim arc launches without
            // calling Launch, so lockedOn, reacquire and velocity keep their initial values. Every
            // other driver calls Launch unless it is an energy driver under EMP.
            bool launched = driver.Kind == default && driver.AimHalfArc <= 0
                || (!jammed || !driver.Energy) && Launch(i, x, target, driver, muzzle, ref velocity, out lockedOn, out reacquire);
            if (!launched) continue;

            _quiet[i] = 0;
            DriverStats shot = driver;
            if (round >= 0) shot = Rounded(shot, Ammo.Items[round]);
            // Brood damage is split across the brood, so 120 damage over 3 gives 40 each.
            if (driver.BroodCount > 1) shot = shot with { Damage = shot.Damage / driver.BroodCount };
            if (driver.FormationStep > 0)
                shot = shot with { Damage = shot.Damage * (1 + FormationBonus(i, target, driver)) };
            else if (driver.Kind == ShotKind.Missile && Ammo.KindOf(fit.Drivers[x].Module) == AmmoKind.Grown)
                shot = shot with { Family = GuidanceFamily.Thermal };
            if (rock >= 0 && driver.AimHalfArc > 0 && !driver.Guided)
                velocity = AimAtRock(state, muzzle, driver, rock, velocity);
            // Spread is seeded with the next projectile id, so the same shot always gets the same
            // deviation.
            if (driver.Spread > 0)
                velocity = ShotSpread.Apply(velocity, state.Velocity, _nextProjectileId, driver.Spread, SpreadScale(_ids[i]));
            if (unique is not null)
            {
                if (audited)
                {
                    // An audited shot is rebuilt from the bare driver with zero damage, so ammo
                    // and formation changes are not carried into it.
                    shot = driver with { Damage = 0 };
                }
                else
                {
                    double trophy = TrophyFactor(i, fit.Drivers[x]);
                    if (trophy > 1) shot = shot with { Damage = shot.Damage * trophy };
                }
                if (unique.SpoolTicks > 0) AuditFired(i);
                if (unique.HeatPerShot > 0) Scorch(i, unique.HeatPerShot);
            }

            _projectiles.Add(new Projectile(_nextProjectileId++, _ids[i], muzzle, velocity, shot.LifeTicks, shot)
            {
                Target = lockedOn,
                Reacquire = reacquire,
                Tier = (byte)ModuleTier.Of(fit.Drivers[x].Module),
                SizeClass = (byte)fit.Drivers[x].Module.Type.Size,
                OreBuster = round >= 0 && Ammo.Items[round].OreBuster,
                BlastRock = rock >= 0 ? _asteroids[rock].Id : 0,
            });
            // AddBrood receives the projectile just appended.
            if (driver.BroodCount > 1) AddBrood(_projectiles[_projectiles.Count - 1]);
            cooldowns[x] = fit.Cooldown(driver);
            SpendAmmo(i, x);
            fired = true;
        }

        // EMP projectors fire unless the ship is itself jammed, and their result is ORed into
        // fired.
        if (fit.EmpProjectors.Count > 0 && !jammed) fired |= FireEmp(i, target);
        return fired;
    }

    void Mine(int i)
    {
        // _targets holds an asteroid id here, and a missing rock ends the call.
        int rock = AsteroidIndex(_targets[i]);
        if (rock < 0) return;
        if (_fits[i].MiningLasers.Count != 0)
            rock = StruckRock(_fits[i].MiningLasers[0].Mount.At(_states[i]), rock);

        ShipState state = _states[i];
        OreHold hold = _ore[i];
        Asteroid cut = CutAs(_ids[i], _asteroids[rock]);
        // Cut works on copies of state, hold and rock. Nothing is committed unless it reports
        // Mining.
        if (MiningLaser.Cut(ref state, ref hold, ref cut, _fits[i].Stats.CargoCapacity, _fits[i], RockRate(rock), RockHot(rock)) != MiningStatus.Mining)
            return;

        Asteroid remaining = cut;
        // The rock keeps its original Ore value. Every other field from the cut, including
        // Depleted, is written back.
        remaining = remaining with { Ore = _asteroids[rock].Ore };
        _states[i] = state;
        _ore[i] = hold;
        _asteroids[rock] = remaining;
        _mining[i] = true;
        _cutting[_ids[i]] = cut.Id;
        // A depleted rock is removed only after its final state has been stored.
        if (cut.Depleted) RemoveRockAt(rock);
    }

    double RockHit(Vec2 start, Vec2 travel) => RockHit(start, travel, out _);

    /// <summary>
    /// Returns the fraction of travel, from 0 to 1, at which the segment first enters a live rock,
    /// or +infinity if it enters none. rockIndex is -1 when nothing is hit. Bounds and grid-cell
    /// rejections come first. When GatherRocks fills _gridIndices only those rocks are tested, and
    /// otherwise every rock is scanned.
    /// </summary>
    double RockHit(Vec2 start, Vec2 travel, out int rockIndex)
    {
        rockIndex = -1;
        if (_asteroids.Count == 0) return double.PositiveInfinity;
        Vec2 end = start + travel;
        if (Math.Max(start.X, end.X) < _rocksMin.X || Math.Min(start.X, end.X) > _rocksMax.X
            || Math.Max(start.Y, end.Y) < _rocksMin.Y || Math.Min(start.Y, end.Y) > _rocksMax.Y)
            return double.PositiveInfinity;
        if (!RockCellsNear(start, end, 0)) return double.PositiveInfinity;

        double nearest = double.PositiveInfinity;
        if (GatherRocks(start, end, 0))
        {
            foreach (int r in _gridIndices)
            {
                Asteroid candidate = _asteroids[r];
                if (candidate.Depleted) continue;
                double entry = SegmentEntry(start, travel, candidate.Position, candidate.Radius);
                if (entry < nearest)
                {
                    nearest = entry;
                    rockIndex = r;
                }
            }
            return nearest;
        }

        for (int r = 0; r < _asteroids.Count; r++)
        {
            Asteroid candidate = _asteroids[r];
            if (candidate.Depleted) continue;
            double entry = SegmentEntry(start, travel, candidate.Position, candidate.Radius);
            if (entry < nearest)
            {
                nearest = entry;
                rockIndex = r;
            }
        }
        return nearest;
    }

    /// <summary>
    /// Solves |offset + t*travel|^2 = radius^2 for the smaller root. A start inside the circle or
    /// on its edge gives 0, and zero travel, moving away, a miss or an entry beyond t=1 give
    /// +infinity. Example: start (-10,0), travel (20,0), centre (0,0), radius 5 gives along=-200,
    /// discriminant=10000 and t=0.25, which is the point (-5,0).
    /// </summary>
    public static double SegmentEntry(Vec2 start, Vec2 travel, Vec2 centre, double radius)
    {
        Vec2 offset = start - centre;
        double inside = offset.X * offset.X + offset.Y * offset.Y - radius * radius;
        if (inside <= 0) return 0;
        double travelSq = travel.X * travel.X + travel.Y * travel.Y;
        if (travelSq <= 0) return double.PositiveInfinity;
        double along = offset.X * travel.X + offset.Y * travel.Y;
        if (along >= 0) return double.PositiveInfinity;
        double discriminant = along * along - travelSq * inside;
        if (discriminant < 0) return double.PositiveInfinity;
        double t = (-along - Math.Sqrt(discriminant)) / travelSq;
        return t <= 1 ? t : double.PositiveInfinity;
    }

    void StepProjectiles()
    {
        // Survivors are compacted in place through kept, and the tail is trimmed at the end. Shots
        // marked gone during the pass are skipped when reached. The final RemoveAll drops any that
        // were copied forward before they were marked.
        int kept = 0;
        _shotsGone?.Clear();
        for (int s = 0; s < _projectiles.Count; s++)
        {
            Projectile shot = _projectiles[s];
            if (_shotsGone is { Count: > 0 } && _shotsGone.Contains(shot.Id)) continue;
            if (shot.Target != 0) shot = Steer(shot);
            Vec2 step = shot.Velocity * (1.0 / SimConstants.SimulationTickHz);
            // A shot whose next position is inside protected space is dropped.
            if (InProtectedZone(shot.Position + step)) continue;

            if (shot.Kind == ShotKind.Mine)
            {
                // A mine moves on until StepMine reports it consumed, or until its last tick.
                if (!StepMine(shot) && shot.TicksLeft > 1)
                {
                    shot = shot with { Position = shot.Position + step };
                    shot = shot with { TicksLeft = shot.TicksLeft - 1 };
                    _projectiles[kept++] = shot;
                }
                continue;
            }

            int hit = -1;
            // The first ship in slot order whose widened radius the step crosses is taken, not the
            // nearest one. The radius is widened by the shot's fuse.
            for (int j = 0; j < _ids.Count && hit < 0; j++)
            {
                if (_ids[j] == shot.Owner || _defenses[j].IsDestroyed || _pilots[j].Docked) continue;
                if (_invulnerable.Count > 0 && _invulnerable.Contains(_ids[j])) continue;
                if (_sides.Count > 0 && Friendly(shot.Owner, _ids[j])) continue;
                if (SegmentHitsCircle(shot.Position, step, _states[j].Position, _defenseStats[j].HitRadius + shot.Driver.Fuse))
                    hit = j;
            }

            double rockAt = RockHit(shot.Position, step, out int rock);
            // A rock entered before the ship cancels the ship hit.
            if (hit >= 0 && rockAt < SegmentEntry(shot.Position, step, _states[hit].Position, _defenseStats[hit].HitRadius + shot.Driver.Fuse))
                hit = -1;

            if (hit < 0 && rockAt <= 1)
            {
                if (rock >= 0) QueueShotOnRock(shot, rock, step);
                // A blast round bursts where it enters the rock.
                if (shot.Driver.Blast > 0) Burst(shot, shot.Position + step * rockAt, -1);
            }
            else if (hit >= 0 && shot.Driver.Blast > 0)
            {
                double entry = SegmentEntry(shot.Position, step, _states[hit].Position, _defenseStats[hit].HitRadius + shot.Driver.Fuse);
                // The entry point is clamped to the step, so a shot that starts inside the radius
                // bursts where it is.
                Vec2 at = shot.Position + step * Math.Clamp(entry, 0, 1);
                Strike(hit, shot.Owner, shot.Driver, shot.OreBuster);
                Push(hit, shot);
                Burst(shot, at, hit);
            }
            else if (hit >= 0)
            {
                if (shot.Driver.Push > 0) Push(hit, shot);
                if (shot.Driver.FalloffFrom > 0)
                {
                    // Distance flown uses the nominal speed. A hit on the first tick, with
                    // TicksLeft equal to LifeTicks, counts as one tick of travel.
                    double flown = (shot.Driver.LifeTicks - shot.TicksLeft + 1) * shot.Driver.Speed * (1.0 / SimConstants.SimulationTickHz);
                    Strike(hit, shot.Owner, shot.Driver with { Damage = shot.Driver.Damage * shot.Driver.Falloff(flown) }, shot.OreBuster);
                }
                else
                {
                    Strike(hit, shot.Owner, shot.Driver, shot.OreBuster);
                }
            }
            else
            {
                // Flak bursts either when it expires or when FlakTriggered fires, and it is never
                // carried forward after bursting.
                if (shot.Driver.Flak && (shot.TicksLeft <= 1 || FlakTriggered(shot, shot.Position + step)))
                {
                    Burst(shot, shot.Position + step, -1);
                    continue;
                }
                if (shot.TicksLeft <= 1)
                {
                    // On expiry, only rockets with a blast radius burst.
                    if (shot.Driver.Blast > 0 && shot.Kind == ShotKind.Rocket)
                        Burst(shot, shot.Position + step, -1);
                }
                else
                {
                    shot = shot with { Position = shot.Position + step };
                    shot = shot with { TicksLeft = shot.TicksLeft - 1 };
                    _projectiles[kept++] = shot;
                }
            }
        }

        _projectiles.RemoveRange(kept, _projectiles.Count - kept);
        if (_shotsGone is { Count: > 0 })
            _projectiles.RemoveAll(p => _shotsGone.Contains(p.Id));
    }

    static DriverStats Rounded(DriverStats driver, AmmoItem round)
    {
        // A round's guidance family applies only when the driver has none of its own.
        if (round.Family != default && driver.Family == default)
            driver = driver with { Family = round.Family };
        if (round.Flak)
            driver = driver with { Flak = true, Blast = FlakBlast * Math.Max(1.0, driver.Range / 1500.0) };
        // This runs after the flak step, so an ore-busting flak round ends with a blast of 20. A
        // driver without a blast gains none.
        if (round.OreBuster && driver.Blast > 0)
            driver = driver with { Blast = 20 };
        return driver;
    }
}
