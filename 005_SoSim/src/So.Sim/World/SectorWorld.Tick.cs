using So.Catalog;
using So.Sim.Combat;
using So.Sim.Fitting;
using So.Sim.Flight;
using So.Sim.Mining;
using So.Sim.Skills;

namespace So.Sim.World;

public sealed partial class SectorWorld
{
    /// <summary>Reload after a magazine runs dry, in ticks (a swap mid-magazine is half of it).</summary>
    private const int ReloadTicks = 180;

    /// <summary>The dense index of a ship, or -1 when it is not in this sector. Ships are kept in
    /// id order (ids only grow), so a binary search finds one.</summary>
    private int IndexOf(ShipId id)
    {
        int at = _ids.BinarySearch(id.Value);
        return at >= 0 ? at : -1;
    }

    private int IndexOfOrThrow(ShipId id)
    {
        int i = IndexOf(id);
        if (i < 0) throw new KeyNotFoundException($"Ship {id.Value} is not in this sector.");
        return i;
    }

    /// <summary>The size class of a module size: S is one, each size up one more.</summary>
    public static int SizeClassOf(ModuleSize size) => (int)size + 1;

    /// <summary>The size class of a hull: its tier, never below one.</summary>
    public static int SizeClassOf(HullDef hull) => Survey.Cloaking.SizeClass(hull);

    /// <summary>Whether a pilot can pump propellant out of a wreck: it needs fuel scooping.</summary>
    public static bool PumpsWrecks(SkillSet skills) => skills.LiveRank("mining.fuel_scooping") >= 1;

    /// <summary>
    /// One tick: read every ship's input, fly it, let the hazards and the fights resolve, settle
    /// wrecks, tows and the belt, then advance the clock. The order is fixed and every loop runs
    /// in ship order, so the same inputs always give the same sector.
    /// </summary>
    private void StepIn(Func<ShipId, ShipInput> inputFor)
    {
        // Per-tick outputs are cleared first, so after the step they hold only this tick's events.
        _combatEvents.Clear();
        _cloakReveals.Clear();
        _ejected.Clear();
        _wellLosses.Clear();
        _rockContacts.Clear();
        _removedRocks.Clear();
        _pickups.Clear();
        BeginBlasting();
        PlaceBodies();
        PlaceWells();

        int n = _ids.Count;
        // The scratch arrays are reallocated only when the ship count changes.
        if (_resolved.Length != n) _resolved = new ShipInput[n];
        if (_env.Length != n) _env = new FieldEffect[n];
        for (int i = 0; i < n; i++)
        {
            // The surroundings are sampled before input, because flight and hazards read them
            // later in this tick.
            _env[i] = _spaceFields.Count == 0 ? FieldEffect.Calm : SpaceFields.Sample(_spaceFields, _states[i].Position, OrbitTick, _bodies);
            _resolved[i] = ResolveInput(i, inputFor(new ShipId(_ids[i])));
        }

        // The dampeners are laid before anyone flies, so HullFlown sees this tick's fields.
        StepDampeners();
        var bodies = DockBodies();
        for (int i = 0; i < n; i++) Fly(i, _resolved[i], bodies);
        for (int i = 0; i < n; i++) StepHazards(i);

        StepSplits();
        // Every ship fires before any shot moves.
        for (int i = 0; i < n; i++) StepWeapons(i, _resolved[i]);
        StepProjectiles();
        ResolveRockHits();
        StepAfflictions();
        StepSupport();

        // Settling comes after all damage and repair, so regrowth and scrap see the final meters.
        for (int i = 0; i < n; i++) Settle(i);
        StepScrap();
        StepTowing();
        RefillBelt();
        PruneMarks();
        // The clock advances last, so every event in the step is stamped with the same Tick.
        Tick++;
    }

    /// <summary>What a ship may fly this tick: a wreck nothing, a disabled hull no engine and no
    /// guns (it may still ask to dock), a helpless one (jammed or held on a tether) no helm, as its
    /// pilot's client flies it; what an EMP silences of the guns is <see cref="Fire(int)"/>'s to
    /// judge, weapon by weapon. Then the surge gate and the mining pilot.</summary>
    private ShipInput ResolveInput(int i, ShipInput input)
    {
        var d = _defenses[i];
        if (d.IsDestroyed) return ShipInput.None;
        // A disabled hull keeps only Interact, so it may still ask to dock.
        if (d.IsDisabled(_defenseStats[i])) return ShipInput.None with { Interact = input.Interact };
        // Under an EMP or a live tether only the fire request survives. The helm and everything
        // else are dropped.
        if (EmpAffectedAt(i) || HeldAt(i)) input = ShipInput.None with { Fire = input.Fire };
        input = GateSurge(i, input);
        if (input.AutoMine && !_pilots[i].Docked) input = ResolveAutoMine(i, input);
        return input;
    }

    /// <summary>The hull as it flies now: cloaked, dampened, and under a tether's pull.</summary>
    private HullStats HullFlown(int i)
    {
        var hull = _fits[i].Stats;
        uint id = _ids[i];
        if (_cloaked.Count > 0 && _cloaked.TryGetValue(id, out double factor)) hull = hull with { MaxSpeed = hull.MaxSpeed * factor };
        if (_damped.Count > 0 && _damped.TryGetValue(id, out var damped)) hull = Dampening.Apply(hull, damped);
        return hull;
    }

    /// <summary>Flight: as many flight steps as the local time rate gives, docking and undocking
    /// through <see cref="Piloting"/>, then the tow's drag, a tether's line and the rocks.</summary>
    private void Fly(int i, ShipInput input, IReadOnlyList<Body> bodies)
    {
        if (_defenses[i].IsDestroyed) return;
        var state = _states[i];
        var pilot = _pilots[i];
        // The start point is kept so the rock sweep covers the whole tick's travel, however many
        // steps it takes.
        Vec2 from = state.Position;
        uint id = _ids[i];
        var hull = HullFlown(i);
        var hazard = HazardOf(i);
        HazardResist? resist = hazard.IsNone ? null : hazard;
        Func<uint, bool>? mayDock = MayDock is { } may ? body => may(id, body) : null;
        // A time rate other than 1 may give a different number of steps from tick to tick.
        int steps = _env[i].TimeRate == 1 ? 1 : TimeSteps(_env[i].TimeRate, Tick);
        for (int s = 0; s < steps; s++)
            (state, pilot) = Piloting.Step(state, pilot, input, hull, bodies, _wells, mayDock, _spaceFields, OrbitTick, resist, Edge);
        _states[i] = state;
        _pilots[i] = pilot;
        HoldTowSpeed(i);
        if (_tethers.Count > 0 && _tethers.TryGetValue(id, out var line)) HoldTether(i, line);
        if (pilot.Docked || _rockProof.Contains(id)) return;
        double radius = _defenseStats[i].HitRadius;
        // A cheap nearness test comes before the full collision.
        if (!NearRocks(from, _states[i].Position, radius)) return;
        _states[i] = RockCollision.Resolve(from, _states[i], radius, _asteroids, out var contact);
        if (contact.Touched) HitRock(i, contact);
    }

    /// <summary>Whether ship <paramref name="i"/> hangs on a live tether.</summary>
    private bool HeldAt(int i) => _tethers.Count > 0 && _tethers.TryGetValue(_ids[i], out var line) && Tick < line.Until;

    /// <summary>A tether holds its ship to the line's top speed and snaps past its length, or when
    /// the one who cast it is gone.</summary>
    private void HoldTether(int i, TetherLine line)
    {
        uint id = _ids[i];
        int by = IndexOfShip(line.By);
        // The line snaps when it runs out, when its caster is gone or wrecked, or when the caster
        // is past the break length. A Break of 0 means no length limit.
        if (Tick >= line.Until || by < 0 || _defenses[by].IsDestroyed
            || (line.Break > 0 && (_states[by].Position - _states[i].Position).Length > line.Break))
        {
            _tethers.Remove(id);
            return;
        }
        var state = _states[i];
        double speed = state.Velocity.Length;
        // A Top of 0 means no speed cap. Speed 200 with Top 50 scales velocity by 0.25.
        if (line.Top > 0 && speed > line.Top) _states[i] = state with { Velocity = state.Velocity * (line.Top / speed) };
    }

    /// <summary>The space around a ship: wells, star heat, the field's weather and the ambient
    /// radiation. A berth or a dock shelters from all but the wells' horizon.</summary>
    private void StepHazards(int i)
    {
        if (_defenses[i].IsDestroyed || _pilots[i].Docked) return;
        var hazard = HazardOf(i);
        bool sheltered = Sheltered(i);
        StepWells(i, hazard, sheltered);
        // Destroyed is checked again because the wells may have just destroyed the ship.
        if (sheltered || _invulnerable.Contains(_ids[i]) || _defenses[i].IsDestroyed) return;
        StepStars(i, hazard);
        var env = _env[i];
        double shield = env.ShieldDpsFor(hazard);
        double hull = env.RadDpsFor(hazard) + env.CorrodeDpsFor(hazard) + env.HeatDpsFor(hazard) + AmbientRadAt(_states[i].Position);
        // The shield hazards hit only the shield layer, and the hull hazards only armour and hull.
        // Per-second rates are divided by the tick rate.
        if (shield > 0) _defenses[i] = Damage.Apply(_defenses[i], shield * (1.0 / SimConstants.SimulationTickHz), 1, 0, 0);
        if (hull > 0) _defenses[i] = Damage.Apply(_defenses[i], hull * (1.0 / SimConstants.SimulationTickHz), 0, 1, 1);
    }

    /// <summary>A ship's guns, beams, drill and counters for the tick: cooldowns and charges run
    /// down, magazines reload, lasers slew, then it fires and mines as its input asks.</summary>
    private void StepWeapons(int i, ShipInput input)
    {
        _beaming[i] = false;
        _mining[i] = false;
        var cooldowns = _cooldowns[i];
        // Cooldowns, the EMP counters and the magazines run even for a dead, disabled or docked
        // ship.
        for (int x = 0; x < cooldowns.Length; x++) if (cooldowns[x] > 0) cooldowns[x]--;
        RechargeEmp(i, 1);
        StepEmp(i);
        StepAmmo(i);
        bool alive = !_defenses[i].IsDestroyed && !_defenses[i].IsDisabled(_defenseStats[i]) && !_pilots[i].Docked;
        if (!alive)
        {
            // The handshake and the audit are still told each tick that the ship is not firing.
            StepHandshake(i, false);
            StepAudit(i, false);
            return;
        }
        Slew(i);
        StepMissileLock(i);
        bool firing = input.Fire;
        StepHandshake(i, firing);
        StepAudit(i, firing);
        StepRefusal(i);
        StepCell(i);
        StepCounters(i);
        // The fire stamps and the uncloaking happen only when Fire reports a shot.
        if (firing && Fire(i))
        {
            _firedAt[_ids[i]] = Tick;
            _dischargedAt[_ids[i]] = Tick;
            Reveal(i, default);
        }
        if (input.Mine) Mine(i);
        // Capped so the quiet count cannot overflow. It counts only while the ship is alive and
        // undocked.
        if (_quiet[i] < int.MaxValue) _quiet[i]++;
    }

    /// <summary>Each laser turret turns toward its target at its track rate; with none it comes
    /// back to the nose.</summary>
    private void Slew(int i)
    {
        var fit = _fits[i];
        int target = _targets[i] == 0 ? -1 : IndexOf(new ShipId(_targets[i]));
        // A target id that is not a ship in the sector is tried as a rock.
        int rock = target < 0 ? AsteroidIndex(_targets[i]) : -1;
        for (int k = 0; k < fit.Lasers.Count; k++)
        {
            var laser = fit.Lasers[k];
            Vec2 mount = laser.Mount.At(_states[i]);
            int goal = _states[i].Heading;
            // With locks present, each turret may choose its own victim.
            int victim = _locks.Count == 0 ? target : TurretTarget(i, target, laser);
            if (victim >= 0 && victim != i)
            {
                var to = _states[victim].Position - mount;
                goal = FixedAngle.HeadingOf(to.X, to.Y);
            }
            else if (rock >= 0)
            {
                var to = _asteroids[rock].Position - mount;
                goal = FixedAngle.HeadingOf(to.X, to.Y);
            }
            // A turn is at most TrackPerTick. A 30 gap with a track of 5 turns 5 this tick.
            int step = Math.Clamp(FixedAngle.Delta(_turrets[i][k], goal), -laser.Module.Beam.TrackPerTick, laser.Module.Beam.TrackPerTick);
            _turrets[i][k] = FixedAngle.Normalize(_turrets[i][k] + step);
        }
    }

    /// <summary>Magazines: a reload counts down and then loads; a dry magazine starts one; a
    /// grown mount regrows its rounds; a loaded launcher swaps to suit the blast it is in.</summary>
    private void StepAmmo(int i)
    {
        if (_ammo.Count == 0 || !_ammo.TryGetValue(_ids[i], out AmmoState st)) return;
        var fit = _fits[i];
        bool blast = BlastMode(i);
        for (int s = 0; s < st.Mag.Length; s++)
        {
            // A negative count marks a slot with no magazine.
            if (st.Mag[s] < 0) continue;
            ModuleDef m = SlotModule(fit, s);
            if (Combat.Ammo.KindOf(m) == AmmoKind.Grown)
            {
                if (st.Mag[s] >= st.Full[s]) continue;
                // Regrowth builds up fractions and moves only whole rounds into the magazine.
                st.Regrow[s] += Combat.Ammo.RegrowPerTick(st.Full[s], 0, fit.SacSteps);
                while (st.Regrow[s] >= 1 && st.Mag[s] < st.Full[s])
                {
                    st.Regrow[s] -= 1;
                    st.Mag[s]++;
                }
                continue;
            }
            if (st.Reload[s] > 0)
            {
                // Loads only if the magazine is still empty when the reload ends.
                if (--st.Reload[s] == 0 && st.Mag[s] == 0) Load(st, fit, s, blast);
                continue;
            }
            if (st.Mag[s] == 0)
            {
                // A reload starts only if the reserve holds something this mount can fire.
                if (PickItem(Combat.Ammo.KindOf(m), st.Reserve, Combat.Ammo.RoundsPerShot(m), blast) >= 0) st.Reload[s] = ReloadTicks;
                continue;
            }
            if (st.Loaded[s] >= 0) SwapRounds(st, m, s, blast);
        }
    }

    /// <summary>Point defence shoots down the nearest inbound shot (or burns an enemy craft) on its
    /// interval; decoys spoof the missiles homing on their ship.</summary>
    private void StepCounters(int i)
    {
        var fit = _fits[i];
        uint id = _ids[i];
        if (fit.PointDefences.Count > 0)
        {
            var cool = Arr(_pdCooldowns, id, fit.PointDefences.Count);
            HashSet<uint>? removed = null;
            for (int k = 0; k < cool.Length; k++)
            {
                if (cool[k] > 0) { cool[k]--; continue; }
                var pd = fit.PointDefences[k].Module.PointDefence;
                if (pd is null) continue;
                // Shots picked this tick are passed in so two mounts never take the same one. They
                // are removed after the loop, so the indices stay valid during it.
                int threat = NearestThreat(i, pd.Range, removed, guardFriends: true);
                if (threat >= 0)
                {
                    (removed ??= new HashSet<uint>()).Add(_projectiles[threat].Id);
                    // Only a kill sets the cooldown. Burning a craft does not, so that burn goes
                    // on every tick.
                    cool[k] = pd.IntervalTicks;
                    continue;
                }
                int craft = pd.DroneDps > 0 ? NearestCraft(i, pd.Range) : -1;
                if (craft >= 0) Strike(craft, id, pd.DroneDps * (1.0 / SimConstants.SimulationTickHz), 1, 1, 1, default, true);
            }
            if (removed is not null) _projectiles.RemoveAll(p => removed.Contains(p.Id));
        }
        if (fit.Decoys.Count > 0)
        {
            var cool = Arr(_decoyCooldowns, id, fit.Decoys.Count);
            for (int k = 0; k < cool.Length; k++)
            {
                if (cool[k] > 0) { cool[k]--; continue; }
                var decoy = fit.Decoys[k].Module.Decoy;
                // Decoy ammo slots follow the driver slots.
                if (decoy is null || !AmmoReady(i, fit.Drivers.Count + k, out int item)) continue;
                bool spent = false;
                for (int p = 0; p < _projectiles.Count; p++)
                {
                    var shot = _projectiles[p];
                    if (shot.Kind != ShotKind.Missile || shot.Target != id
                        || (shot.Position - _states[i].Position).LengthSquared > decoy.Reach * decoy.Reach) continue;
                    // With no item loaded, a decoy spoofs at grade 1 with the hull's inherent
                    // counter family.
                    int grade = item >= 0 ? Combat.Ammo.Items[item].Grade : 1;
                    var family = item >= 0 ? Combat.Ammo.Items[item].Family : Combat.Ammo.InherentCounter(fit.Hull.Standard);
                    // The roll is seeded by the shot and the decoy, so a replay spoofs the same
                    // missiles.
                    if (Roll(shot.Id, k) < Combat.Ammo.DecoyBreak(grade, family, shot.Driver.Family, 0))
                        _projectiles[p] = shot with { Target = 0 };
                    // A failed roll still counts. A decoy spends one round per firing, however
                    // many missiles it tried.
                    spent = true;
                }
                if (!spent) continue;
                SpendAmmo(i, fit.Drivers.Count + k);
                cool[k] = decoy.IntervalTicks;
            }
        }
    }

    /// <summary>What burns, clings and drags on ships: burns and latches eat the hull past the
    /// shield; tethers and blindness lapse; the stream weapons' dry tanks are kept.</summary>
    private void StepAfflictions()
    {
        if (_burning.Count > 0)
            foreach (var (id, burn) in _burning.ToArray())
            {
                int t = IndexOfShip(id);
                if (t < 0 || Tick >= burn.Until) { _burning.Remove(id); continue; }
                Afflict(t, burn.By, burn.PerTick, 1, 1);
            }
        if (_latches.Count > 0)
            foreach (var (id, list) in _latches.ToArray())
            {
                int t = IndexOfShip(id);
                list.RemoveAll(l => Tick >= l.Until);
                if (t < 0 || list.Count == 0) { _latches.Remove(id); continue; }
                foreach (var l in list) Afflict(t, l.By, l.PerTick, l.VsArmour, l.VsHull);
            }
        if (_blinded.Count > 0)
            foreach (var (id, b) in _blinded.ToArray())
                if (Tick >= b.Item2) _blinded.Remove(id);
        if (_corroded.Count > 0)
            foreach (var (id, until) in _corroded.ToArray())
                if (Tick >= until) _corroded.Remove(id);
        if (_shieldVenom.Count > 0)
            foreach (var (id, until) in _shieldVenom.ToArray())
                if (Tick >= until) _shieldVenom.Remove(id);
    }

    private void Afflict(int t, uint by, double amount, double vsArmour, double vsHull)
    {
        if (_invulnerable.Contains(_ids[t]) || _pilots[t].Docked || _defenses[t].IsDestroyed) return;
        var was = _defenses[t];
        // Afflictions skip the shield layer entirely.
        _defenses[t] = Damage.Apply(was, amount, 0, vsArmour, vsHull);
        _lastHurt[_ids[t]] = Tick;
        Credit(t, by, was);
    }

    /// <summary>After the fight: shields regrow unless blocked, plates regrow after a quiet spell,
    /// a disabled hull counts toward its recovery, and a hull past a damage stage sheds scrap
    /// (and, destroyed, leaves a wreck).</summary>
    private void Settle(int i)
    {
        uint id = _ids[i];
        var stats = _defenseStats[i];
        bool hit = _lastHurt.TryGetValue(id, out long hurt) && hurt == Tick;
        if (!_defenses[i].IsDestroyed)
        {
            if (!RegrowthBlocked(i))
            {
                var d = Damage.Regen(_defenses[i], stats);
                // Venom scales only the shield's gain for the tick. Shield 40 regrowing to 50 with
                // a factor of 0.5 ends at 45.
                if (_shieldVenom.Count > 0 && _shieldVenom.ContainsKey(id))
                    d = d with { Shield = _defenses[i].Shield + (d.Shield - _defenses[i].Shield) * VenomShieldRegen };
                _defenses[i] = d;
            }
            // A ship never hurt reads hurt as 0, so its plates regrow once the clock passes the
            // delay.
            if (stats.Regrows && Tick - hurt >= Damage.RegrowthDelayTicks - stats.RegrowthDelayCut)
                _defenses[i] = Damage.Regrow(_defenses[i], stats, SiblingRegen(i));
        }
        Recover(i, hit);
        byte stage = Salvage.StageOf(_defenses[i], stats);
        // Each damage stage sheds scrap only once, on the first tick it is reached.
        if (stage <= _scrapStage[i]) return;
        _scrapStage[i] = stage;
        // The stage is recorded even for a no-salvage ship, so it never sheds later.
        if (_noSalvage.Contains(id)) return;
        int before = _scrap.Count;
        Salvage.Shed(_scrap, ref _nextScrapId, id, _states[i], stats, Tick, stage);
        if (stage >= 3)
        {
            if (Salvage.DropSystem(ref _nextScrapId, id, _states[i], stats, Tick, _fits[i].Modules) is { } system)
                _scrap.Add(system);
            ShedRecovery(i);
            LeaveHulk(i);
        }
        TagWreck(before, i);
        TrimScrap();
    }

    /// <summary>A destroyed hull leaves a wreck to tow: its modules aboard, who brought it down,
    /// and a share of its tank, while the sector has room for one.</summary>
    private void LeaveHulk(int i)
    {
        // Craft leave no wreck, and none are left once the sector holds MaxHulks.
        if (_hulks.Count >= MaxHulks || _fits[i].Hull.IsCraft) return;
        var fit = _fits[i];
        // Seeded by ship id and tick, so a replay leaves the same tank share.
        var rng = new SplitMix(SplitMix.Mix(_ids[i], (ulong)Tick, 0x48554C4B));
        double tank = WreckTankLow + (WreckTankHigh - WreckTankLow) * rng.NextDouble();
        var by = DamageBy(new ShipId(_ids[i])).Select(d => d.Id).ToArray();
        _hulks.Add(new Hulk(_nextScrapId++, _states[i].Position, _states[i].Velocity,
            Math.Round(fit.Stats.HullMass * HulkScrapShare, 3), SizeClassOf(fit.Hull), fit.Hull.Id, _ids[i], HulkLifeTicks,
            0, fit.Modules.Select(m => m.Module.Id).ToArray(), by)
        {
            Fuel = Math.Round(fit.FuelCapacity * WreckFuelShare * tank, 3),
        });
    }

    /// <summary>Scrap drifts and ages; a collector ship within reach takes the pieces it may take.</summary>
    private void StepScrap()
    {
        int kept = 0;
        for (int s = 0; s < _scrap.Count; s++)
        {
            var piece = Salvage.Drift(_scrap[s]);
            if (piece.TicksLeft <= 0) continue;
            int taker = Taker(piece);
            if (taker >= 0)
            {
                _pickups.Add(new SalvagePickup(_ids[taker], piece.Id, piece.Item, piece.Tonnes, piece.Material));
                continue;
            }
            _scrap[kept++] = piece;
        }
        // Compacted in place. Expired and taken pieces are dropped, and the order of the rest is
        // kept.
        _scrap.RemoveRange(kept, _scrap.Count - kept);
    }

    /// <summary>The first collector (in ship order) within pickup reach that may take the piece; the
    /// ship it fell from waits out the owner's grace.</summary>
    private int Taker(in ScrapPiece piece)
    {
        if (_collectors.Count == 0) return -1;
        for (int k = 0; k < _ids.Count; k++)
        {
            uint id = _ids[k];
            if (!_collectors.Contains(id) || _pilots[k].Docked || _defenses[k].IsDestroyed) continue;
            // The ship a piece fell from must wait out the grace. With LifeTicks 600 and a grace
            // of 120, it may take the piece only once TicksLeft ≤ 480.
            if (id == piece.FromShip && piece.TicksLeft > Salvage.LifeTicks - Salvage.OwnerGraceTicks) continue;
            double reach = Salvage.PickupReach + _defenseStats[k].HitRadius;
            if ((piece.Position - _states[k].Position).LengthSquared > reach * reach) continue;
            if (!MayTake(k, piece)) continue;
            return k;
        }
        return -1;
    }

    /// <summary>
    /// The sector's fingerprint: the clock and, in ship order, every ship's motion, meters,
    /// target, pilot and combat state, then the rocks, the shots and the scrap. Two sectors fed
    /// the same inputs hash the same.
    /// </summary>
    public ulong Hash()
    {
        // Starts from the 64-bit FNV offset basis. Doubles are mixed by their bits, and everything
        // is mixed in ship or list order.
        ulong h = 14695981039346656037UL;
        void Mix(ulong v) => h = SplitMix.Mix(h, v);
        void MixD(double v) => Mix(unchecked((ulong)BitConverter.DoubleToInt64Bits(v)));
        Mix((ulong)Tick);
        for (int i = 0; i < _ids.Count; i++)
        {
            var s = _states[i];
            var d = _defenses[i];
            Mix(_ids[i]);
            MixD(s.Position.X); MixD(s.Position.Y); MixD(s.Velocity.X); MixD(s.Velocity.Y);
            Mix((ulong)s.Heading); Mix(unchecked((ulong)s.Spin)); MixD(s.ThrustLevel); MixD(s.CargoMass);
            Mix(unchecked((ulong)s.Afterburn)); Mix(unchecked((ulong)s.Surge));
            MixD(d.Shield); MixD(d.Armour); MixD(d.Hull); Mix((ulong)d.ShieldHitTicks);
            Mix(_targets[i]); Mix(_pilots[i].DockedBody); Mix(_pilots[i].LastInteract ? 1UL : 0UL);
            foreach (int c in _cooldowns[i]) Mix((ulong)c);
            foreach (int t in _turrets[i]) Mix((ulong)t);
            HashCombat(_ids[i], Mix);
        }
        foreach (var rock in _asteroids) { Mix(rock.Id); MixD(rock.Tonnes); }
        foreach (var shot in _projectiles) { Mix(shot.Id); MixD(shot.Position.X); MixD(shot.Position.Y); Mix((ulong)shot.TicksLeft); }
        foreach (var piece in _scrap) { Mix(piece.Id); MixD(piece.Position.X); MixD(piece.Position.Y); MixD(piece.Tonnes); }
        foreach (var hulk in _hulks) { Mix(hulk.Id); MixD(hulk.Position.X); MixD(hulk.Position.Y); Mix(hulk.TowedBy); }
        HashBlasting(Mix);
        return h;
    }
}
