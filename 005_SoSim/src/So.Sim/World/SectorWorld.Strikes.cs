using So.Sim.Combat;
using So.Sim.Fitting;
using So.Sim.Flight;

namespace So.Sim.World;

public sealed partial class SectorWorld
{
    /// <summary>
    /// One hit on ship <paramref name="t"/>: a mark it is under for the shooter's side bites
    /// harder, corrosion softens its plates, a refusal module may turn it aside; a share past the
    /// shields goes straight to the plates, the rest through the layers. Venom, corrosion and a
    /// feeding beam's share follow, and the hit is credited and logged.
    /// </summary>
    private void Strike(int t, uint by, double damage, double vsShield, double vsArmour, double vsHull, ShotKind kind,
        bool beam = false, int venomTicks = 0, bool oreBuster = false, double pastShields = 0, int corrodeTicks = 0,
        double feedShare = 0)
    {
        uint id = _ids[t];
        // A hit of no strength, or on a wreck, a docked ship or an invulnerable one, is dropped
        // before anything is credited or logged.
        if (damage <= 0 || _defenses[t].IsDestroyed || _pilots[t].Docked || _invulnerable.Contains(id)) return;
        // The mark bonus scales the whole hit, so it also grows the share that goes past the
        // shields.
        if (_marks.Count > 0 && MarkFavours(by, t)) damage *= 1 + MarkDamage;
        // Corrosion softens only the armour multiplier. Expiry is checked against the clock here
        // because a lapsed entry stays until StepAfflictions clears it.
        if (_corroded.Count > 0 && _corroded.TryGetValue(id, out long corroded) && Tick < corroded) vsArmour *= CorrodedArmour;
        // Refused sees the corroded armour multiplier and may change it. When it returns true, the
        // hit does nothing at all.
        if (Refused(t, ref vsArmour)) return;
        // Snapshot before any damage. The feed, the cell burst and the credit all measure against
        // it.
        var was = _defenses[t];
        var now = was;
        // With pastShields 0.3 and damage 100, 30 goes to the plates with no shield factor and the
        // other 70 goes through the layers below.
        if (pastShields > 0)
        {
            now = Damage.Apply(now, damage * pastShields, 0, vsArmour, vsHull);
            damage *= 1 - pastShields;
        }
        now = Damage.Apply(now, damage, vsShield, vsArmour, vsHull);
        _defenses[t] = now;
        _lastHurt[id] = Tick;
        // A new venom or corrosion keeps whichever expiry is later, so a short hit never cuts a
        // longer one short.
        if (venomTicks > 0) _venom[id] = Math.Max(_venom.GetValueOrDefault(id), Tick + venomTicks);
        if (corrodeTicks > 0) _corroded[id] = Math.Max(_corroded.GetValueOrDefault(id), Tick + corrodeTicks);
        // The feed needs a shooter still in the sector that is not the target itself.
        if (feedShare > 0 && IndexOfShip(by) is >= 0 and var s && s != t)
        {
            // Dealt counts all three meters, including the share that went past the shields. Was
            // 50/100/100 and now 0/80/100 gives 70. A feedShare of 0.5 gives the shooter 35
            // shield, capped at its maximum.
            double dealt = was.Shield + was.Armour + was.Hull - (now.Shield + now.Armour + now.Hull);
            if (dealt > 0)
                _defenses[s] = _defenses[s] with { Shield = Math.Min(_defenseStats[s].ShieldMax, _defenses[s].Shield + dealt * feedShare) };
        }
        // This fires only on the hit that takes shields from positive to zero or below, and only
        // if the ship survives it.
        if (was.Shield > 0 && now.Shield <= 0 && !now.IsDestroyed && _fits[t].UniqueCount > 0) CellBurst(t);
        // Any landed hit uncloaks the target.
        if (CloakedAt(t)) Reveal(t, default);
        Credit(t, by, was);
        NoteShotHit(t, by, was, kind, beam, oreBuster);
    }

    /// <summary>An EMP pulse on ship <paramref name="i"/>: a pulse stronger than the hull's
    /// protection locks its systems out for a time that grows with the excess (capped at
    /// <see cref="EmpMaxTicks"/>), and the reboot after it leaves the ship immune a while.</summary>
    private bool Pulse(int i, double strength, uint by)
    {
        uint id = _ids[i];
        if (strength <= 0 || _pilots[i].Docked || _defenses[i].IsDestroyed || _invulnerable.Contains(id)) return false;
        _emp.TryGetValue(id, out var was);
        // The tuple is (ArmedFrom, ThawFrom). From ArmedFrom until ThawFrom the ship is rebooting
        // and turns every pulse away. Before ArmedFrom it is still locked out and a new pulse may
        // lengthen the lockout. The default (0, 0) never blocks.
        if (Tick >= was.ArmedFrom && Tick < was.ThawFrom) return false;
        double protection = _fits[i].EmpProtection;
        // A pulse only equal to the protection does nothing.
        if (strength <= protection) return false;
        // Reboot 60, strength 300 and protection 100 gives 180 ticks. Max(1, …) keeps zero
        // protection from dividing by zero.
        int ticks = (int)Math.Min(EmpMaxTicks, Math.Round(Fit.EmpRebootTicks * strength / Math.Max(1, protection)));
        // A weaker pulse never shortens a lockout already running.
        long armed = Math.Max(was.ArmedFrom, Tick + ticks);
        _emp[id] = (armed, armed + Fit.EmpRebootTicks);
        _lastHurt[id] = Tick;
        // A zero shooter leaves the last-hit record alone.
        if (by != 0) _lastHit[id] = (by, Tick);
        return true;
    }

    /// <summary>Whether a segment from <paramref name="start"/> along <paramref name="travel"/>
    /// touches the circle.</summary>
    private static bool SegmentHitsCircle(Vec2 start, Vec2 travel, Vec2 centre, double radius) =>
        SegmentEntry(start, travel, centre, radius) <= 1;

    /// <summary>A shot's blast at <paramref name="at"/>: every other hostile hull inside the blast
    /// takes the shot's damage, falling to <see cref="DriverStats.BlastEdge"/> of it at the rim
    /// (the hull struck directly, <paramref name="hit"/>, has had its share); a flash round blinds
    /// everyone in it.</summary>
    private void Burst(Projectile shot, Vec2 at, int hit)
    {
        var d = shot.Driver;
        if (d.Blast <= 0) return;
        for (int j = 0; j < _ids.Count; j++)
        {
            // The shooter is never caught in its own blast.
            if (_ids[j] == shot.Owner || _defenses[j].IsDestroyed || _pilots[j].Docked) continue;
            if (_sides.Count > 0 && Friendly(shot.Owner, _ids[j])) continue;
            // The gap is measured to the hull's edge and can be negative inside it. The clamp
            // below treats that as the centre.
            double gap = (_states[j].Position - at).Length - _defenseStats[j].HitRadius;
            if (gap > d.Blast) continue;
            // Blinding comes before the skip, so the hull struck directly is blinded too.
            if (d.BlindTicks > 0) Blind(j, d);
            if (j == hit) continue;
            // The share falls in a straight line from 1 at the edge of the hull to BlastEdge at
            // the rim. With BlastEdge 0.4, a gap of half the blast gives 1 − 0.6 × 0.5 = 0.7.
            double share = 1 - (1 - d.BlastEdge) * Math.Clamp(gap / d.Blast, 0, 1);
            double damage = (shot.OreBuster ? d.Damage * 0.5 : d.Damage) * share;
            // Splash carries no venom, corrosion, feed or past-shields share.
            Strike(j, shot.Owner, damage, d.VsShield, d.VsArmour, d.VsHull, d.Kind, oreBuster: shot.OreBuster);
        }
    }

    /// <summary>A shot's push on the hull it struck: its impulse over the ship's mass, along the shot.</summary>
    private void Push(int t, Projectile shot)
    {
        if (shot.Driver.Push <= 0 || _pilots[t].Docked || _defenses[t].IsDestroyed || _invulnerable.Contains(_ids[t])) return;
        double speed = shot.Velocity.Length;
        // A shot with no speed has no direction to push along.
        if (speed <= 0) return;
        var state = _states[t];
        // Cargo counts toward the mass. A push of 500 on a total of 250 gives a change in speed of
        // 2, along the shot's path.
        double dv = shot.Driver.Push / _fits[t].Stats.TotalMass(state.CargoMass);
        _states[t] = state with { Velocity = state.Velocity + shot.Velocity * (dv / speed) };
    }

    /// <summary>
    /// Whether launcher <paramref name="x"/> of ship <paramref name="i"/> lets go this tick, and how:
    /// a mine drops while fewer than its limit are out; a guided round needs a valid target in
    /// range, held long enough, and homes on it; an aimed gun needs its target inside its arc and
    /// range and leads it (or, with no ship target, a rock in blast mode); anything else fires
    /// straight ahead.
    /// </summary>
    private bool Launch(int i, int x, int target, DriverStats driver, Vec2 muzzle, ref Vec2 velocity,
        out uint lockedOn, out uint reacquire)
    {
        lockedOn = 0;
        reacquire = 0;
        var shooter = _states[i];
        if (driver.Kind == ShotKind.Mine)
        {
            // The cap counts every mine this ship has out. A MaxOut of 0 means no cap.
            if (driver.MaxOut > 0 && _projectiles.Count(p => p.Owner == _ids[i] && p.Kind == ShotKind.Mine) >= driver.MaxOut)
                return false;
            // A mine keeps the shooter's own motion, so it stays where it was dropped relative to
            // the ship.
            velocity = shooter.Velocity;
            return true;
        }
        bool valid = target >= 0 && ValidTarget(i, target);
        if (driver.Guided)
        {
            if (!valid || EmpAffectedAt(i) || BlindedAt(i)) return false;
            if (driver.LockTicks > 0 && MissileLockHeld(new ShipId(_ids[i])) < driver.LockTicks) return false;
            // Range is measured to the target's edge, not its centre.
            if ((_states[target].Position - muzzle).Length > driver.Range + _defenseStats[target].HitRadius) return false;
            lockedOn = _ids[target];
            // A target to fall back on is kept only when the driver can retarget.
            reacquire = driver.RetargetReach > 0 ? _ids[target] : 0;
            return true;
        }
        // A gun with no arc fires along the velocity it was given, target or not.
        if (driver.AimHalfArc <= 0) return true;
        // With no valid ship, an aimed gun fires only when there is a rock to blast, and it does
        // not aim at it.
        if (!valid) return BlastTarget(i) >= 0;
        var to = _states[target].Position - muzzle;
        if (to.Length - _defenseStats[target].HitRadius > driver.Range) return false;
        // The lead uses motion relative to the shooter. The shooter's velocity is added back when
        // the shot is launched.
        var aim = Lead(to, _states[target].Velocity - shooter.Velocity, driver.Speed);
        if (Math.Abs(FixedAngle.Delta(shooter.Heading, FixedAngle.HeadingOf(aim.X, aim.Y))) > driver.AimHalfArc) return false;
        // The aim is rescaled to the driver's speed. The non-zero fallback in Lead keeps this
        // division safe.
        velocity = shooter.Velocity + aim * (driver.Speed / aim.Length);
        return true;
    }

    /// <summary>Where to aim to meet a target at <paramref name="to"/> moving at
    /// <paramref name="relative"/> with a shot of <paramref name="speed"/>; straight at it when
    /// it cannot be caught.</summary>
    private static Vec2 Lead(Vec2 to, Vec2 relative, double speed)
    {
        // This solves |to + relative·t| = speed·t as a·t² + b·t + c = 0. With to (100, 0), no
        // relative motion and speed 10, the roots are −10 and 10, so t = 10.
        double a = relative.LengthSquared - speed * speed;
        double b = 2 * (to.X * relative.X + to.Y * relative.Y);
        double c = to.LengthSquared;
        double t = -1;
        // When the target moves as fast as the shot, the equation is linear. It has a positive
        // time only while b < 0, meaning the gap is closing.
        if (Math.Abs(a) < 1e-9) t = b < 0 ? -c / b : -1;
        else
        {
            double disc = b * b - 4 * a * c;
            if (disc >= 0)
            {
                double r = Math.Sqrt(disc);
                double t1 = (-b - r) / (2 * a), t2 = (-b + r) / (2 * a);
                // Takes the earliest positive root. If neither root is positive, t stays at or
                // below zero.
                t = t1 > 0 && (t1 < t2 || t2 <= 0) ? t1 : t2;
            }
        }
        // With no positive time the target cannot be caught, so the aim is straight at it.
        var aim = t > 0 ? to + relative * t : to;
        // A zero aim becomes a fixed unit vector so the caller can always normalise it.
        return aim.LengthSquared > 0 ? aim : new Vec2(0, 1);
    }

    /// <summary>A homing shot whose target is gone looks again: the target it kept aside if that is
    /// still in reach, else the nearest hostile hull within its retarget reach, else nothing.</summary>
    private Projectile Retarget(Projectile shot)
    {
        double reach = shot.Driver.RetargetReach;
        int kept = shot.Reacquire != 0 ? IndexOfShip(shot.Reacquire) : -1;
        // The kept target wins over nearer hulls as long as it is still huntable and within reach.
        if (kept >= 0 && Huntable(shot, kept) && (_states[kept].Position - shot.Position).LengthSquared <= reach * reach)
            return shot with { Target = shot.Reacquire, Reacquire = 0 };
        int best = -1;
        // Starting at reach² admits only hulls within reach. On a tie the first in ship order
        // wins.
        double bd = reach * reach;
        for (int j = 0; j < _ids.Count; j++)
        {
            if (!Huntable(shot, j)) continue;
            double d = (_states[j].Position - shot.Position).LengthSquared;
            if (d <= bd && (best < 0 || d < bd)) { best = j; bd = d; }
        }
        return shot with { Target = best >= 0 ? _ids[best] : 0, Reacquire = 0 };
    }

    /// <summary>
    /// A shot never hunts its owner, a friend, a wreck, a docked or invulnerable ship, or a ship in
    /// a protected zone.
    /// </summary>
    private bool Huntable(Projectile shot, int j) =>
        _ids[j] != shot.Owner && !_defenses[j].IsDestroyed && !_pilots[j].Docked
        && !_invulnerable.Contains(_ids[j]) && !Friendly(shot.Owner, _ids[j]) && !InProtectedZone(_states[j].Position);

    /// <summary>A brood launcher's round splits at once into its brood, fanned either side of its
    /// course <see cref="BroodAngle"/> apart, while its owner has fewer than
    /// <see cref="MaxBroodOut"/> out.</summary>
    private void AddBrood(Projectile first)
    {
        int count = first.Driver.BroodCount;
        // Counts this owner's rounds from any brood driver already in flight.
        int owned = _projectiles.Count(p => p.Owner == first.Owner && p.Driver.BroodCount > 1);
        var v = first.Velocity;
        // k starts at 1 because the first round is one of the brood. Copies stop at the brood
        // count or at the owner's limit, whichever comes first.
        for (int k = 1; k < count && owned < MaxBroodOut; k++, owned++)
        {
            // The offsets alternate sides: +1, −1, +2, −2 … times BroodAngle.
            int angle = (k + 1) / 2 * (k % 2 == 1 ? 1 : -1) * BroodAngle;
            double cos = FixedAngle.Cos(angle), sin = FixedAngle.Sin(angle);
            // Each copy keeps the first round's target and everything else, with its velocity
            // rotated and a fresh id.
            _projectiles.Add(first with
            {
                Id = _nextProjectileId++,
                Velocity = new Vec2(v.X * cos - v.Y * sin, v.X * sin + v.Y * cos),
            });
        }
    }

    /// <summary>Whether a flak round's fuze trips at <paramref name="at"/>: a hostile hull or a
    /// hostile missile or torpedo within <see cref="FlakTrigger"/> of it.</summary>
    private bool FlakTriggered(Projectile shot, Vec2 at)
    {
        for (int j = 0; j < _ids.Count; j++)
        {
            // Hulls use the same filter as homing, so a ship in a protected zone never trips the
            // fuze.
            if (!Huntable(shot, j)) continue;
            double reach = FlakTrigger + _defenseStats[j].HitRadius;
            if ((_states[j].Position - at).LengthSquared <= reach * reach) return true;
        }
        foreach (var other in _projectiles)
        {
            if (other.Kind is not (ShotKind.Missile or ShotKind.Torpedo) || other.Owner == shot.Owner
                || Friendly(shot.Owner, other.Owner)) continue;
            // Missiles and torpedoes get no hit radius, only the bare trigger distance.
            if ((other.Position - at).LengthSquared <= FlakTrigger * FlakTrigger) return true;
        }
        return false;
    }

    /// <summary>A tether shot ties its target to the shooter for the driver's time, unless the
    /// target shook one off too recently.</summary>
    private void TryTether(int t, uint by, DriverStats d)
    {
        uint id = _ids[t];
        if (_defenses[t].IsDestroyed || _pilots[t].Docked || _invulnerable.Contains(id)) return;
        // A ship still inside its tether cooldown cannot be tethered again.
        if (_tetherReady.TryGetValue(id, out long ready) && Tick < ready) return;
        // A new tether replaces any tether already on the ship.
        _tethers[id] = new TetherLine(by, Tick + d.TetherTicks, d.TetherTop, d.TetherBreak);
        // The next tether may come when this one ends or after TetherEveryTicks, whichever is
        // later. TetherTicks 120 and TetherEveryTicks 300 give 300.
        _tetherReady[id] = Tick + Math.Max(d.TetherTicks, d.TetherEveryTicks);
    }

    /// <summary>A latching round's share clings on and eats the plates over the driver's latch
    /// time, a live latch per strike up to <see cref="MaxLatches"/>.</summary>
    private void Latch(int t, uint by, DriverStats d, double latch)
    {
        uint id = _ids[t];
        if (_defenses[t].IsDestroyed || _pilots[t].Docked || _invulnerable.Contains(id)) return;
        if (!_latches.TryGetValue(id, out var list)) _latches[id] = list = new List<Latched>();
        // Latches past the cap are dropped, not queued.
        if (list.Count >= MaxLatches) return;
        // At least one tick, so the division is defined. A latch of 60 over 120 ticks eats 0.5 a
        // tick.
        int ticks = Math.Max(1, d.LatchTicks);
        list.Add(new Latched(by, Tick + ticks, latch / ticks, d.VsArmour, d.VsHull));
    }

    /// <summary>A burning beam sets its victim alight: the burn, renewed by each hit, eats the
    /// plates for the beam's burn time.</summary>
    private void Ignite(int victim, uint by, BeamStats beam)
    {
        uint id = _ids[victim];
        if (_defenses[victim].IsDestroyed || _pilots[victim].Docked || _invulnerable.Contains(id)) return;
        // Each hit overwrites the burn, restarting its time from now with this beam's rate and
        // shooter.
        _burning[id] = new Burn(Tick + Math.Max(1, beam.BurnTicks), beam.BurnDps * (1.0 / SimConstants.SimulationTickHz), by);
    }

    /// <summary>A stream weapon draws on the jump fuel: a tick's worth of its rate; a ship that has
    /// drawn its tank's jumps dry cannot stream again.</summary>
    private void BurnStreamFuel(uint id, double jumpsPerSecond)
    {
        // The spend is counted in jumps. At 0.6 jumps a second, a 3-jump tank runs dry after 5
        // seconds of streaming.
        double spent = _streamFuel.GetValueOrDefault(id) + jumpsPerSecond * (1.0 / SimConstants.SimulationTickHz);
        _streamFuel[id] = spent;
        int i = IndexOfShip(id);
        // Nothing here takes a ship back out of the dry set.
        if (i >= 0 && spent >= _fits[i].Jumps) _streamDry.Add(id);
    }

    /// <summary>A flash blinds ship <paramref name="t"/> for the driver's time, then leaves it
    /// immune a while; a ship still immune shrugs it off.</summary>
    private void Blind(int t, DriverStats d)
    {
        uint id = _ids[t];
        // Immunity runs to the second time, which covers the blind time as well. A blinded ship
        // therefore cannot have its blindness lengthened.
        if (_invulnerable.Contains(id) || _blinded.TryGetValue(id, out var b) && Tick < b.Item2) return;
        _blinded[id] = (Tick + d.BlindTicks, Tick + d.BlindTicks + d.BlindImmuneTicks, d.BlindSight);
    }

    private bool BlindedAt(int i) =>
        _blinded.Count > 0 && _blinded.TryGetValue(_ids[i], out var b) && Tick < b.Item1;

    /// <summary>How far a ship's sensors reach as a share of their rating: cut while blinded, and
    /// by the clutter of the space it sits in.</summary>
    public double SightFactor(ShipId id)
    {
        int i = IndexOfOrThrow(id);
        // The third value of the blind entry is the sight share left while blinded.
        double factor = BlindedAt(i) ? _blinded[_ids[i]].Item3 : 1;
        return factor * EnvironmentAt(i).DetectionFactorFor(HazardOf(i));
    }

    /// <summary>Switch a ship's interdiction field's power draw on or off.</summary>
    public void SetFieldDraw(ShipId id, bool on)
    {
        int i = IndexOfOrThrow(id);
        _fits[i] = _fits[i].WithField(on);
    }

    /// <summary>Point a ship's dampener at a target, or (zero) stand it down.</summary>
    public void SetDampener(ShipId id, uint target)
    {
        // Each ship holds at most one dampener lock. A target of zero, or a ship not in the
        // sector, clears it.
        if (target == 0 || IndexOf(id) < 0) _dampLocks.Remove(id.Value);
        else _dampLocks[id.Value] = target;
    }

    /// <summary>The drive a dampening field leaves a ship, or null when none holds it.</summary>
    public DampedDrive? DampedOf(ShipId id) => _damped.TryGetValue(id.Value, out var d) ? d : null;

    /// <summary>Lays the dampening fields for the tick: on each target, the strongest field any
    /// locker may lay, eased by the other lockers on it and by the target's resistance.</summary>
    private void StepDampeners()
    {
        // The fields are rebuilt from the locks every tick.
        _damped.Clear();
        _dampBiting.Clear();
        if (_dampLocks.Count == 0) return;
        // Sorted so the fields are laid in target id order, whatever order the locks sit in.
        var on = new SortedDictionary<uint, (double Top, double Thrust, int Count)>();
        foreach (var (by, target) in _dampLocks)
        {
            // A refused lock neither dampens nor counts as biting.
            if (Dampening.Refusal(this, new ShipId(by), new ShipId(target)) is not null) continue;
            var best = Dampening.Best(GetFit(new ShipId(by)))!;
            // Min keeps the harshest top speed and thrust factor among the lockers on one target.
            // The count tallies the lockers.
            var was = on.TryGetValue(target, out var w) ? w : (1.0, 1.0, 0);
            on[target] = (Math.Min(was.Item1, best.TopSpeed), Math.Min(was.Item2, best.Thrust), was.Item3 + 1);
            _dampBiting.Add(by);
        }
        foreach (var (target, field) in on)
            _damped[target] = Dampening.Effect(field.Top, field.Thrust, field.Count - 1,
                _fits[IndexOfShip(target)].DampenerResist);
    }

    private void ForgetDampeners(uint id)
    {
        _dampLocks.Remove(id);
        // Also drops every lock aimed at this ship. ToArray lets the dictionary change during the
        // loop.
        foreach (var by in _dampLocks.Where(kv => kv.Value == id).Select(kv => kv.Key).ToArray()) _dampLocks.Remove(by);
        _damped.Remove(id);
        _dampBiting.Remove(id);
    }

    /// <summary>A refit keeps the ship's light as it was switched; the switch is remembered.</summary>
    private Fit KeepLight(uint id, Fit fit)
    {
        int i = IndexOfShip(id);
        if (i < 0) return fit;
        // The light setting is read from the current fit before the refit replaces it.
        bool on = _fits[i].LightOn;
        _lights[id] = on ? 1 : 0;
        return fit.LightOn == on ? fit : fit.WithLight(on);
    }

    private void ForgetLight(uint id) => _lights.Remove(id);

    /// <summary>Support work: a mender patches the hull of a ship that has been quiet long enough;
    /// repair beams mend a friendly target in reach, plates first.</summary>
    private void StepSupport()
    {
        for (int i = 0; i < _ids.Count; i++)
        {
            uint id = _ids[i];
            // The repair link is cleared every tick and set again only if a beam lands.
            _repairing.Remove(id);
            if (_defenses[i].IsDestroyed || _pilots[i].Docked) continue;
            var fit = _fits[i];
            // The mender works only after MenderQuietTicks of quiet, and never past the hull's
            // maximum.
            if (fit.MenderRate > 0 && _quiet[i] >= MenderQuietTicks)
                _defenses[i] = _defenses[i] with { Hull = Math.Min(_defenseStats[i].HullMax, _defenses[i].Hull + fit.MenderRate * (1.0 / SimConstants.SimulationTickHz)) };
            if (fit.RepairBeams.Count == 0 || _targets[i] == 0) continue;
            int t = IndexOfShip(_targets[i]);
            if (t < 0 || t == i || _defenses[t].IsDestroyed || !Friendly(id, _ids[t])) continue;
            foreach (var beam in fit.RepairBeams)
            {
                var stats = beam.Module.RepairBeam;
                // Reach is measured from the beam's mount to the target's centre.
                if (stats is null || (_states[t].Position - beam.Mount.At(_states[i])).Length > stats.Range) continue;
                double points = fit.Scaled(stats.PointsPerSecond) * (1.0 / SimConstants.SimulationTickHz);
                var d = _defenses[t];
                var s = _defenseStats[t];
                // Plates come first. Ten points with armour 5 short give 5 to armour and 5 to
                // hull, and anything past the hull's maximum is lost. Every beam reads the meters
                // afresh, so beams stack.
                double plates = Math.Min(points, s.ArmourMax - d.Armour);
                _defenses[t] = d with { Armour = d.Armour + plates, Hull = Math.Min(s.HullMax, d.Hull + points - plates) };
                _repairing[id] = _ids[t];
            }
        }
    }

    private void ForgetSupport(uint id)
    {
        _repairBudget.Remove(id);
        _repairing.Remove(id);
        // Repair links from other ships to this one go too.
        foreach (var by in _repairing.Where(kv => kv.Value == id).Select(kv => kv.Key).ToArray()) _repairing.Remove(by);
        _streamFuel.Remove(id);
        _streamDry.Remove(id);
        _banked.Remove(id);
        _vanePu.Remove(id);
    }

    private void HashSupport(uint id, Action<ulong> mix)
    {
        if (_repairing.Count > 0 && _repairing.TryGetValue(id, out uint target)) mix(target);
        // Doubles are mixed bit for bit, so any difference in the fuel changes the hash.
        if (_streamFuel.Count > 0 && _streamFuel.TryGetValue(id, out double fuel)) mix(unchecked((ulong)BitConverter.DoubleToInt64Bits(fuel)));
        if (_streamDry.Count > 0 && _streamDry.Contains(id)) mix(4);
    }

    /// <summary>Forget the afflictions that cling to a ship: latches, burns, tethers, blindness,
    /// corrosion and venom on its shields.</summary>
    private void ForgetOssari(uint id)
    {
        _latches.Remove(id);
        _burning.Remove(id);
        _tethers.Remove(id);
        _tetherReady.Remove(id);
        _blinded.Remove(id);
        _corroded.Remove(id);
        _shieldVenom.Remove(id);
    }

    private void HashOssari(uint id, Action<ulong> mix)
    {
        if (_latches.Count > 0 && _latches.TryGetValue(id, out var list))
            foreach (var l in list) { mix(l.By); mix((ulong)l.Until); mix(unchecked((ulong)BitConverter.DoubleToInt64Bits(l.PerTick))); }
        if (_burning.Count > 0 && _burning.TryGetValue(id, out var burn)) { mix(burn.By); mix((ulong)burn.Until); }
        if (_tethers.Count > 0 && _tethers.TryGetValue(id, out var line)) { mix(line.By); mix((ulong)line.Until); }
        if (_blinded.Count > 0 && _blinded.TryGetValue(id, out var b)) { mix((ulong)b.Item1); mix((ulong)b.Item2); }
        if (_corroded.Count > 0 && _corroded.TryGetValue(id, out long c)) mix((ulong)c);
    }

    /// <summary>Mix the dormant nodes, in id order, into the hash.</summary>
    private void HashLatent(Action<ulong> mix)
    {
        if (_dormant is null) return;
        // Sorting by id keeps the hash independent of the dictionary's insertion history.
        foreach (var (rock, ore) in _dormant.OrderBy(kv => kv.Key)) { mix(rock); mix((ulong)ore); }
    }
}
