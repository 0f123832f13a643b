using So.Sim.Combat;
using So.Sim.Fitting;
using So.Sim.Flight;
using So.Sim.Mining;

namespace So.Sim.World;

public sealed partial class SectorWorld
{
    /// Scatter a fraction of the rock into free fragments. Positions and drift
    /// come off the caller's random stream, so a replay lands them the same.
    // One outcome per shot. Precision and grab set how long the shooter's
    // claim holds; pieces handed to someone else are free once it cools.
    private (int Count, double Tonnes) DropFragments(Asteroid rock, RockHitEntry hit, double tonnes, ref SplitMix rng)
    {
        // Another cutter already on this rock (not the shooter, nor one the
        // shooter claims for) takes the fragments; the lowest id wins.
        var cutter = 0u;
        // The lowest id wins whatever order `_cutting` yields, so every replay makes the same
        // pick.
        foreach (var (who, whose) in _cutting)
            if (whose == rock.Id && who != hit.Shooter && !ClaimedBy(hit.Shooter, who)
                && (cutter == 0 || who < cutter))
                cutter = who;
        var claimUntil = Tick + Blasting.ClaimTicks(hit.PrecisionRank, hit.GrabRank);
        // Rank 0 for both gives the base claim, used for pieces handed to a cutter.
        var freeUntil = Tick + Blasting.ClaimTicks(0, 0);  // anyone grabs when it cools
        // A blind shot drops plain Fe, not the rock's real ore — the geology is
        // read by finding a rock, the same rule as mining's probe.
        var ore = hit.Blind ? OreType.Iron : rock.Ore;
        // A blind shot counts the whole tonnage as ore, so no matrix comes out of it.
        var grade = hit.Blind ? 1d : rock.Grade;
        // The rock splits into two lots, ore and matrix, each cracked into its
        // own number of chunks.
        Span<(OreType Ore, double Tonnes)> lots =
        [
            (ore, tonnes * grade),
            (Ores.Matrix(ore), tonnes * (1d - grade))
        ];
        var (smallCount, largeCount) = Blasting.HitChunks(lots[0].Tonnes, lots[1].Tonnes);
        int pieces = 0, made = 0; double spilled = 0;
        foreach (var (kind, total) in lots)
        {
            // The first lot (ore) is cut into smallCount chunks and the second (matrix) into
            // largeCount.
            var n = made == 0 ? smallCount : largeCount;
            // Equal chunks; the last one takes what the rounding left, so the
            // spill stays exact.
            double carried = 0;
            for (int k = 0; k < n; k++)
            {
                // Example: 10 t in 3 chunks gives 3.333, 3.333 and 3.334, so the chunks sum back
                // to exactly 10.
                var t = k < n - 1 ? Math.Round(total / n, 3) : total - carried;
                carried += t;
                // An empty chunk draws no angle or kick from the stream. With a blind shot's grade
                // of 1, the whole matrix lot is skipped this way.
                if (t <= 1e-6) continue;
                var a = rng.NextAngle();
                var dir = new Vec2(FixedAngle.Cos(a), FixedAngle.Sin(a));
                // A small random kick plus the rock's own spin, so fragments
                // of a spinning rock do not all fly one way.
                var kick = Vec2.Zero + dir * (3 + 12 * rng.NextDouble())
                         + new Vec2(-dir.Y, dir.X) * (Asteroid.SpinFor(rock.Id) * rock.Radius);
                // With a cutter on the rock, it owns the pieces, bar every third
                // one for a shooter of high grab; alone, the shooter owns them all.
                var owner = cutter != 0 && (hit.GrabRank < 3 || (k % 3) != 0)
                    ? cutter : hit.Shooter;
                // The per-blaster cap of 20 counts pieces already in the band, including ones
                // added earlier in this same loop.
                if (LiveFragments(hit.Shooter) >= 20)
                {
                    // Past the cap, the tonnage folds into a piece of the same
                    // kind the blaster already holds, or is lost.
                    if (MergeFragment(hit.Shooter, kind, t)) spilled += t;
                    continue;
                }
                spilled += t;
                // Pieces the shooter keeps hold the ranked claim, and ones handed to the cutter
                // hold only the base claim. At grab rank 3 or more, chunks k = 0, 3, 6… stay the
                // shooter's.
                _scrap.Add(new ScrapPiece(_nextScrapId++, rock.Position + dir * rock.Radius, kick, t, 9000, rock.Id,
                    kind)
                { Fragment = true, Blaster = hit.Shooter,
                  ClaimOwner = owner, ClaimUntil = owner == hit.Shooter ? claimUntil : freeUntil });
                pieces++;
            }
            made++;
        }
        // The sector-wide cap of 120 is applied once, after all pieces are in.
        TrimFragments();
        return (pieces, spilled);
    }

    /// The blaster's own fragments still in the band (the absolute cap is
    /// `TrimFragments`).
    private int LiveFragments(uint blaster)
    {
        var n = 0;
        foreach (var p in _scrap)
            if (p.Fragment && p.Blaster == blaster) n++;
        return n;
    }

    /// Fold tonnage into the newest fragment of the same kind the blaster still
    /// holds with no rival claim; its claim and clock are untouched. Overheat's
    /// endless confetti thus recombines instead of piling up.
    private bool MergeFragment(uint blaster, OreType ore, double tonnes)
    {
        // Walking from the end finds the newest matching piece first.
        for (int q = _scrap.Count - 1; q >= 0; q--)
        {
            var p = _scrap[q];
            if (p.Fragment && p.Blaster == blaster && p.Ore == ore && (p.Rivals is null || p.Rivals.Count == 0))
            {
                _scrap[q] = p with { Tonnes = p.Tonnes + tonnes };
                return true;
            }
        }
        return false;
    }

    /// The cap for fragments — past it the oldest ones are dropped first.
    private void TrimFragments()
    {
        var fragments = 0;
        foreach (var q in _scrap) if (q.Fragment) fragments++;
        if (fragments <= 120) return;
        var drop = fragments - 120;
        // RemoveAll tests the list in order, so the counter lets through only the first `drop`
        // fragments it meets. New pieces are appended, so those are the oldest. With 125
        // fragments, the 5 earliest go, and non-fragment scrap is untouched.
        _scrap.RemoveAll(p => p.Fragment && drop-- > 0);
    }

    /// Nearest live fragment within reach that the asker may take.
    private int NearestFragment(int i, double reach)
    {
        var o = _states[i].Position; int best = -1; var bd = reach * reach;
        // The span reads the list in place, so `_scrap` must not grow or shrink during this loop.
        var list = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(_scrap);
        for (int q = 0; q < list.Length; q++)
        {
            ref var p = ref list[q];
            if (!p.Fragment || p.Tonnes <= 1e-6) continue;
            var d = (p.Position - o).LengthSquared;
            // Reach is inclusive, and an equal distance keeps the earlier piece.
            if (d > bd || (d == bd && best >= 0)) continue;
            // Only one the asker may take.
            if (!MayTake(i, p)) continue;
            bd = d; best = q;
        }
        return best;
    }

    /// The nearest fragment the asker may still crack, or none.
    public ScrapPiece? NearestFragment(ShipId id, double reach)
    {
        var i = IndexOf(id);
        if (i < 0) return null;
        var idx = NearestFragment(i, reach);
        return idx < 0 ? null : _scrap[idx];
    }

    /// Scripting / test hook: drop a live fragment straight into the band
    /// (owner/claim as a charge would stamp them), as `DropFragments` parks
    /// one — so tests run against a known piece instead of a random roll.
    public uint AddFragmentForTest(Vec2 at, double tonnes, OreType ore, uint owner = 0,
        int claimSeconds = 30)
    {
        var id = _nextScrapId++;
        // The claim lasts claimSeconds × 30 ticks, so 30 gives 900. Owner 0 leaves the piece
        // unclaimed from the start.
        _scrap.Add(new ScrapPiece(id, at, Vec2.Zero, tonnes, 9000, 0, ore)
        {
            Fragment = true, Blaster = owner, ClaimOwner = owner,
            ClaimUntil = owner == 0 ? 0 : Tick + claimSeconds * 30L
        });
        TrimFragments();
        TrimScrap();
        return id;
    }

    private void NoteShotHit(int t, uint by, Combat.Defenses was, ShotKind kind, bool beam, bool oreBuster)
    {
        if (by == 0) return;
        var d = _defenses[t];
        var fromShield = Math.Max(0, was.Shield - d.Shield);
        // Armour and hull losses are pooled, so 40 off armour and 10 off hull give 50.
        var fromArmour = Math.Max(0, (was.Armour + was.Hull) - (d.Armour + d.Hull));
        // A hit that took nothing off shield, armour or hull leaves no record.
        if (fromShield <= 0 && fromArmour <= 0) return;
        var victim = _ids[t];
        var i = IndexOf(new ShipId(by));
        // A shooter no longer in the sector (i < 0) never counts as on grid.
        var onGrid = i >= 0
            && (_targets[i] == victim
                || (_locks.Count > 0 && _locks.TryGetValue(by, out var locks) && locks.Exists(x => x.Item1 == victim)));
        // `is` binds tighter than `&&`, so Blast means a non-beam slug, missile or torpedo.
        _shotHits.Add(new ShotHit(by, victim, Math.Max(0, fromShield), Math.Max(0, fromArmour),
            Targeted: onGrid || beam, Blast: !beam && kind is ShotKind.Slug or ShotKind.Missile or ShotKind.Torpedo,
            OreBuster: oreBuster));
    }

    private void HashBlasting(Action<ulong> mix)
    {
        HashLatent(mix);
        foreach (var (k, v) in _fractured) { mix((ulong)k); mix((ulong)v); }
        // Doubles go in by bit pattern, so the hash sees the exact value.
        foreach (var (k, p) in _beamPending) { mix((ulong)k.Miner); mix((ulong)k.Rock); mix((ulong)BitConverter.DoubleToInt64Bits(p.Broken)); }
    }

    private bool BeamWarm(int i, int k, uint target, int warmup)
    {
        var id = _ids[i];
        var n = _fits[i].Lasers.Count;
        // A change in laser count replaces every lane, so all beams start cold.
        if (!_beamWarm.TryGetValue(id, out var w) || w.Length != n) _beamWarm[id] = w = new (uint, long, long)[n];
        ref var lane = ref w[k];
        // A changed target or a skipped tick restarts the lane. With warmup 3 and firing every
        // tick from tick 10, the lane reads warm from tick 13.
        if (lane.Target != target || Tick - lane.Last > 1) lane = (target, Tick, Tick);
        else lane.Last = Tick;
        return Tick - lane.Since >= warmup;
    }

    /// The formation bonus: one step per same-standard ship on the same target
    /// close by, up to the driver's cap.
    private double FormationBonus(int i, int primary, DriverStats d)
    {
        if (primary < 0) return 0;
        var target = _ids[primary];
        var mine = _fits[i].Hull.Standard;
        var at = _states[i].Position;
        // Only undocked wingmen that fired within the last 60 ticks and sit
        // within 800 m count.
        int same = 0;
        for (var q = 0; q < _ids.Count; q++)
        {
            if (q == i || _targets[q] != target || _fits[q].Hull.IsCraft ||
                _fits[q].Hull.Standard != mine || _defenses[q].IsDestroyed) continue;
            if (_pilots[q].Docked || !_dischargedAt.TryGetValue(_ids[q], out var last) || Tick - last > 60) continue;
            // A wingman at exactly 800 m counts.
            if ((_states[q].Position - at).LengthSquared <= 800d * 800d) same++;
        }
        // Example: step 0.05, cap 0.15 and four wingmen give min(0.15, 0.20) = 0.15.
        return Math.Min(d.FormationCap, d.FormationStep * same);
    }

    /// World read: the bonus a ship's own formation receiver would add this tick.
    public double FormationBonusOf(ShipId id)
    {
        var i = IndexOf(id);
        // Without a formation receiver or a target the bonus is 0. A primary of -1 is handled in
        // FormationBonus.
        if (i < 0 || !_fits[i].HasFormation || _targets[i] == 0) return 0;
        var primary = IndexOf(new ShipId(_targets[i]));
        double b = 0;
        foreach (var m in _fits[i].Drivers)
        {
            var d = m.Module.Driver;
            // The strongest driver's bonus is taken, not the sum.
            if (d is not null && d.FormationStep > 0) b = Math.Max(b, FormationBonus(i, primary, d));
        }
        return b;
    }

    /// A splitting shot close enough to its target bursts: its damage and push
    /// are split evenly across `SplitInto` parts, fanned either side of its
    /// heading. Same total damage, many more pieces to intercept.
    private void StepSplits()
    {
        // `n` is read once, so clones that SplitIfDue appends are not visited in this pass.
        for (int p = 0, n = _projectiles.Count; p < n; p++)
        {
            var shot = _projectiles[p];
            if (shot.Target != 0 && shot.Driver?.SplitInto > 1) _projectiles[p] = SplitIfDue(shot);
        }
    }

    private Projectile SplitIfDue(Projectile shot)
    {
        var at = IndexOf(new ShipId(shot.Target));
        if (at < 0) return shot;
        var d = shot.Driver!;
        var target = _states[at];
        var to = target.Position - shot.Position;
        if (to.LengthSquared > d.SplitAt * d.SplitAt) return shot;   // not yet close
        // Parts carry SplitInto 0 and never split again. 90 damage split into 3 gives 30 per part.
        var part = shot with { Driver = d with { Damage = d.Damage / d.SplitInto, Push = d.Push / d.SplitInto, SplitInto = 0 } };
        var self = part;
        for (int k = 1; k < d.SplitInto; k++)
        {
            // An even fan: alternate the clones to either side so they stay
            // symmetric across the original heading rather than walking one way.
            var sign = (k + 1) / 2 * (k % 2 == 1 ? 1 : -1);
            // The clone offsets run k=1 → +1, k=2 → −1, k=3 → +2, k=4 → −2 steps of SplitAngle.
            // The returned part keeps the original heading.
            var rotated = FixedAngle.Cos(sign * SplitAngle);
            var sin = FixedAngle.Sin(sign * SplitAngle);
            var cos = rotated;
            var v = shot.Velocity;
            // This is a plain 2D rotation of the velocity, so each clone keeps the original speed.
            _projectiles.Add(part with { Id = _nextProjectileId++, Velocity = new Vec2(v.X * cos - v.Y * sin, v.X * sin + v.Y * cos) });
        }
        _combatEvents.Add(new CombatEvent(CombatEventKind.ProofSplit, _ids[at], shot.Owner, shot.Position, d.SplitInto));
        return self;
    }

    /// Resolve the defender's Shard Screen against an incoming point of damage.
    /// With no screen up, the first ready projector raises one for its up-time
    /// and points; it soaks damage until either runs out. `by` is the firer,
    /// recorded as the last hitter.
    private double Screened(int t, uint by, double amount)
    {
        // Inert while silenced by EMP, disabled, docked or cloaked: the damage
        // stays whole.
        if (amount <= 0 || EmpAffectedAt(t) || _defenses[t].IsDisabled(_defenseStats[t]) ||
            _pilots[t].Docked || (_cloaked.Count > 0 && _cloaked.ContainsKey(_ids[t])))
            return amount;
        var fit = _fits[t];
        var id = _ids[t];
        // A change in projector count replaces the state, leaving every projector ready.
        if (!_screens.TryGetValue(id, out var s) || s.ReadyAt.Length != fit.ShardScreens.Count)
            _screens[id] = s = new ScreenState { ReadyAt = new long[fit.ShardScreens.Count] };
        var radius = (int)Math.Round(_defenseStats[t].HitRadius);
        // A fresh screen rises only once the current one has lapsed or run dry.
        if (Tick >= s.Until || s.Left <= 0)
        {
            int pick = -1;
            // The lowest-index ready projector is the one raised.
            for (int k = 0; k < s.ReadyAt.Length && pick < 0; k++)
                if (s.ReadyAt[k] <= Tick) pick = k;
            if (pick < 0) return amount;   // every projector still cooling down
            var screen = fit.ShardScreens[pick].Module.Screen!;
            (s.Until, s.Left) = (Tick + screen.UpTicks, screen.Points);
            // The cooldown counts from the screen's scheduled end, not from when it rose. Up 90
            // and cooldown 300, raised at tick 1000, gives Until 1090 and ReadyAt 1390.
            s.ReadyAt[pick] = s.Until + screen.CooldownTicks;
            _combatEvents.Add(new CombatEvent(CombatEventKind.ShardScreenRaise, id, by, _states[t].Position, radius));
        }
        // Example: 50 points left against 80 damage stops 50 and passes 30 on, leaving the screen
        // at 0.
        var stopped = Math.Min(s.Left, amount);
        s.Left -= stopped;
        // The hitter is recorded even when the screen soaks the whole hit.
        if (by != 0) _lastHit[id] = (by, Tick);
        _combatEvents.Add(new CombatEvent(CombatEventKind.ShardScreenStop, id, by, _states[t].Position, radius));
        return amount - stopped;
    }

    /// Read view: the screen's live shape (expiry and points), zeros when
    /// the id carries none. `ReadySince` is the earliest projector free again,
    /// 0 when one is ready now.
    public ScreenView ScreenOf(ShipId id)
    {
        if (!_screens.TryGetValue(id.Value, out var s)) return default;
        bool up = Tick < s.Until && s.Left > 0;
        var soonest = long.MaxValue;
        // With no projectors, soonest stays at MaxValue and reads as 0.
        foreach (var t in s.ReadyAt) soonest = Math.Min(soonest, t);
        return new ScreenView(up ? s.Until : 0, up ? s.Left : 0,
            ReadyAt: soonest != long.MaxValue && soonest > Tick ? soonest : 0);
    }

    /// A Denial shot lands: stamp the mark and how long it holds, renewing it if
    /// the ship is already marked for the same clan or an ally.
    private void Mark(int t, uint by, int ticks)
    {
        var target = _ids[t];
        // A lapsed stamp counts as no mark, so anyone may paint over it.
        var wasMarked = _marks.TryGetValue(target, out var prior) && Tick < prior.Until;
        // Already marked for someone not allied with the shooter: holds — no
        // laundering a foreign clan's mark away.
        if (wasMarked && prior.Clan != by && !Friendly(prior.Clan, by)) return;
        // A renewal keeps the first clan and restarts the hold from now.
        _marks[target] = (wasMarked ? prior.Clan : by, Tick + ticks);
        // First mark only — a re-mark / ally extension within a hold is one declaration.
        if (!wasMarked) _combatEvents.Add(new CombatEvent(CombatEventKind.SensorMark, target, by, _states[t].Position, 0));
    }

    /// Does `(shooter)`'s damage read this mark? Same clan, or an alliance
    /// reads through both ways — a group's members carry one another's paint.
    private bool MarkFavours(uint shooter, int t)
        => _marks.TryGetValue(_ids[t], out var m) && Tick < m.Until && (m.Clan == shooter || Friendly(m.Clan, shooter));

    /// Read view: who a ship is marked for and until when (0/0 → unmarked).
    public (uint Clan, long Until) MarkOf(ShipId id)
        => _marks.TryGetValue(id.Value, out var m) && Tick < m.Until ? m : default;

    /// Do `observer`'s damage reads favour THIS target right now — the paint
    /// question, asked straight off the defender's live stamp with the same
    /// ally rule the shots apply.
    public bool MarkedFor(uint observer, ShipId target)
        => _marks.Count > 0 && IndexOf(target) is >= 0 and { } j && MarkFavours(observer, j);

    /// Every live stamp as (target, for).
    public IEnumerable<(uint Target, uint Clan)> LiveMarks()
    {
        foreach (var (id, m) in _marks)
            if (Tick < m.Until) yield return (id, m.Clan);
    }

    // Drop lapsed marks.
    private void PruneMarks()
    {
        List<uint>? dead = null;
        // Ids are gathered first because removing from the dictionary while enumerating it throws.
        foreach (var (id, m) in _marks) if (Tick >= m.Until) (dead ??= []).Add(id);
        if (dead is not null) foreach (var id in dead) _marks.Remove(id);
    }

    // Forget a ship's beam warm-up and screen state; a refit keeps its mark,
    // anything else forgets that too.
    private void ForgetCalcine(uint id, bool refit)
    {
        _beamWarm.Remove(id); _screens.Remove(id);
        if (!refit) _marks.Remove(id);
    }

    // Mix a ship's beam warm-up, screen and mark state into the hash.
    private void HashCalcine(uint id, Action<ulong> mix)
    {
        if (_beamWarm.Count > 0 && _beamWarm.TryGetValue(id, out var w))
            foreach (var (tgt, since, last) in w) { mix(tgt); mix((ulong)since); mix((ulong)last); }
        if (_screens.Count > 0 && _screens.TryGetValue(id, out var s))
        {
            mix((ulong)s.Until); mix((ulong)BitConverter.DoubleToInt64Bits(s.Left));
            foreach (var t in s.ReadyAt) mix((ulong)t);
        }
        if (_marks.Count > 0 && _marks.TryGetValue(id, out var m)) { mix(m.Clan); mix((ulong)m.Until); }
    }

    /// The sector's resolution log for this tick (see CombatEvent), in the same
    /// deterministic order the simulation produced. Empty before the first Step.
    public IReadOnlyList<CombatEvent> CombatEvents => _combatEvents;

    /// Whether a ship is under EMP lock-out this instant.
    public bool IsEmpAffected(ShipId id)
    {
        var i = IndexOf(id);
        return i >= 0 && EmpAffectedAt(i);
    }

    /// The same question off the dense index.
    public bool EmpAffectedAt(int i)
        => _emp.Count > 0
           && _emp.TryGetValue(_ids[i], out var e)
           && Tick < e.ArmedFrom;

    /// Silence a ship for a fixed number of ticks. Extends an active lock-out;
    /// ignored if the ship is docked / dead / invulnerable — nothing to shut down.
    public void Silence(ShipId id, int ticks)
    {
        var i = IndexOf(id);
        if (i < 0 || ticks <= 0) return;
        if (_pilots[i].Docked || _defenses[i].IsDestroyed || _invulnerable.Contains(id.Value)) return;
        var prev = _emp.TryGetValue(id.Value, out var p) ? p : default;
        // Taking the later end means a short pulse never cuts an active lock-out short. A ship
        // silenced until 120 that takes a 10-tick pulse at tick 100 stays silenced until 120.
        var until = Math.Max(prev.ArmedFrom, Tick + ticks);
        // The thaw never comes before the lock-out ends.
        var thaw = Math.Max(prev.ThawFrom, until);
        _emp[id.Value] = (until, thaw);
    }

    /// The EMP's live lock-out window: armed from / thaw from (0/0 when not silenced).
    public (long ArmedFrom, long ThawFrom) EmpOf(ShipId id)
        => _emp.TryGetValue(id.Value, out var e) ? e : default;

    /// Ticks of clean lock the ship holds right now (0 when unlocked) — the
    /// count missiles check against `LockTicks`.
    public int MissileLockHeld(ShipId id)
        => _missileLock.TryGetValue(id.Value, out var l) ? l.Held : 0;

    /// Whether the ship has held the continuous lock its guided charges need
    /// for launch. A fit with no guided charge is vacuously ready.
    public bool MissileLockReady(ShipId id)
    {
        var i = IndexOfOrThrow(id);
        var need = GuidedLockTicks(_fits[i]);
        return need == 0 || MissileLockHeld(id) >= need;
    }

    private static int GuidedLockTicks(Fit fit)
    {
        var m = 0;
        // The longest LockTicks of any guided driver governs, and the result is 0 when none is
        // guided.
        foreach (var d in fit.Drivers)
            if (d.Module.Driver.Guided) m = Math.Max(m, d.Module.Driver.LockTicks);
        return m;
    }

    private static double GuidedRange(Fit fit)
    {
        double r = 0;
        foreach (var d in fit.Drivers)
            if (d.Module.Driver.Guided) r = Math.Max(r, d.Module.Driver.Range);
        return r;
    }

    /// A valid target: a living, piloted (not docked), unprotected ship that
    /// is not the firer or a friend.
    private bool ValidTarget(int i, int t) =>
        t >= 0 && t != i && !_defenses[t].IsDestroyed && !_pilots[t].Docked &&
        !InProtectedZone(_states[t].Position) && (_invulnerable.Count == 0 || !_invulnerable.Contains(_ids[t])) &&
        !Friendly(_ids[i], _ids[t]);

    /// Advance a ship's continuous-lock progress: a held valid lock in guided
    /// range accrues (capped at the fit's `LockTicks`); a cleared, broken or
    /// out-of-range lock, an EMP, blinding or docking resets it.
    private void StepMissileLock(int i)
    {
        var selfId = _ids[i];
        var p = _targets[i] == 0 ? -1 : IndexOf(new ShipId(_targets[i]));
        var fit = _fits[i];
        if (p >= 0 && ValidTarget(i, p) && !EmpAffectedAt(i) && !BlindedAt(i) && !_pilots[i].Docked)
        {
            // This is 0 when the fit carries no guided driver.
            var r = GuidedRange(fit);
            if ((_states[p].Position - _states[i].Position).LengthSquared <= r * r)
            {
                _missileLock.TryGetValue(selfId, out var s);
                // Held counts up only while the target stays the same, and stops at the fit's
                // longest LockTicks. A new target starts over at 1.
                _missileLock[selfId] = (_ids[p], s.Item1 == _ids[p] ? Math.Min(s.Held + 1, GuidedLockTicks(fit)) : 1);
                return;
            }
        }
        _missileLock.Remove(selfId);
    }

    /// Fire EMP projectors at the ship's primary. Returns whether one fired this
    /// tick.
    private bool FireEmp(int i, int primary)
    {
        var fired = false;
        var fit = _fits[i];
        var charge = Arr(_empCharge, _ids[i], fit.EmpProjectors.Count);
        for (int k = 0; k < fit.EmpProjectors.Count; k++)
        {
            // ValidTarget rejects a primary of -1, so with no target nothing fires.
            if (charge[k] > 0 || !ValidTarget(i, primary)) continue;
            var emp = fit.EmpProjectors[k].Module.Emp!;
            // Range is measured from the projector's mount, not the hull centre.
            var to = _states[primary].Position - fit.EmpProjectors[k].Mount.At(_states[i]);
            if (to.LengthSquared > emp.Range * emp.Range) continue;
            // A NoBlindArc hull uses a 180° half-arc, so it can fire in any direction.
            var half = (fit.Hull.Special & FrameSpecial.NoBlindArc) != 0 ? FixedAngle.FromDegrees(180) : Combat.Weapons.TurretHalfArc;
            if (Math.Abs(FixedAngle.Delta(_states[i].Heading, FixedAngle.HeadingOf(to.X, to.Y))) > half) continue;
            charge[k] = emp.RechargeTicks;
            // Firing ends the ship's quiet spell.
            _quiet[i] = 0;
            fired = true;
            Pulse(primary, fit.WeaponScaled(emp.Strength), _ids[i]);
        }
        return fired;
    }

    /// Apply an EMP pulse of `strength` to a ship by id; false when the ship is
    /// not in the sector.
    public bool Pulse(ShipId target, double strength, uint by = 0)
    {
        var i = IndexOf(target);
        return i >= 0 && Pulse(i, strength, by);
    }

    /// A deterministic roll in [0,1) from the world tick + a per-use tag
    /// (splitmix64-style avalanche, so consecutive ticks decorrelate).
    /// Never touches `_rng`, so roll sites cannot perturb placement.
    private double Roll(uint shot, int n)
    {
        unchecked
        {
            // Overflow wraps under unchecked. The same shot, tick and n always give the same roll.
            long x = shot * -7046029254386353131L ^ Tick * -4658895280553007687L
                   ^ (n + 1) * -7723592293110705685L;
            x = (x ^ (x >>> 30)) * -4658895280553007687L;
            x = (x ^ (x >>> 27)) * -7723592293110705685L;
            // The top 53 bits scaled by 2^-53 give a double in [0,1).
            return ((ulong)(x ^ (x >>> 31)) >> 11) * (1.0 / (1UL << 53));
        }
    }

    /// The nearest inbound thing within `reach` of a defender: any slug,
    /// missile or torpedo fired by someone not friendly, save a missile homed
    /// on another ship (one homed on a friend counts when `guardFriends`),
    /// excluding those already consumed by other point defence. -1 when none.
    private int NearestThreat(int i, double reach, HashSet<uint>? removed, bool guardFriends)
    {
        var self = _ids[i];
        var o = _states[i].Position;
        int best = -1; double bd = reach * reach;
        for (int p = 0; p < _projectiles.Count; p++)
        {
            var s = _projectiles[p];
            if (s.Kind is not (ShotKind.Slug or ShotKind.Missile or ShotKind.Torpedo)) continue;
            if (s.Owner == self || Friendly(s.Owner, self)) continue;
            // An unguided missile (Target 0) always counts as a threat.
            if (s.Kind == ShotKind.Missile && s.Target != 0 && s.Target != self && !(guardFriends && Friendly(s.Target, self))) continue;
            if (removed?.Contains(s.Id) == true) continue;
            var d = (s.Position - o).LengthSquared;
            if (d > bd) continue;
            // Ties keep the lower index, and a projectile exactly at reach counts.
            if (best < 0 || d < bd) { best = p; bd = d; }
        }
        return best;
    }

    /// Nearest enemy craft within `reach` of a ship. -1 if none.
    private int NearestCraft(int i, double reach)
    {
        int best = -1; double bd = reach * reach;
        for (int q = 0; q < _ids.Count; q++)
        {
            if (q == i || !_fits[q].Hull.IsCraft || !ValidTarget(i, q)) continue;
            var d = (_states[q].Position - _states[i].Position).LengthSquared;
            if (d <= bd) { if (best < 0 || d < bd) { best = q; bd = d; } }
        }
        return best;
    }

    private Projectile Steer(Projectile shot)
    {
        var t = IndexOf(new ShipId(shot.Target));
        if (t < 0 || _defenses[t].IsDestroyed || _pilots[t].Docked)
        {
            // A shot with a retarget reach looks for a new target rather than
            // fizzling; otherwise it loses its lock for good.
            return shot.Driver.RetargetReach > 0 ? Retarget(shot) : shot with { Target = 0 };
        }
        var speed = shot.Velocity.Length;
        // A shot with no speed has no heading to turn.
        if (speed <= 0) return shot;
        var desired = _states[t].Position - shot.Position;
        var heading = FixedAngle.HeadingOf(shot.Velocity.X, shot.Velocity.Y);
        var step = FixedAngle.Delta(heading, FixedAngle.HeadingOf(desired.X, desired.Y));
        // The turn per tick is capped by the driver's TurnPerTick.
        step = Math.Clamp(step, -shot.Driver.TurnPerTick, shot.Driver.TurnPerTick);
        var turned = FixedAngle.Normalize(heading + step);
        // Heading 0 points along +Y, since (−sin 0, cos 0) = (0, 1). Speed is kept.
        return shot with
        {
            Velocity = new Vec2(-FixedAngle.Sin(turned), FixedAngle.Cos(turned)) * speed,
        };
    }

    /// Once a mine is armed, it bursts on the first hull that is not its owner's
    /// or a friend's within its reach, strikes that ship, and is consumed.
    /// Returns whether it detonated (and should be removed).
    private bool StepMine(Projectile shot)
    {
        // Age is life minus ticks left. With life 600 and arm 60, the mine is live once TicksLeft
        // is 540 or less.
        if (shot.Driver!.MineLifeTicks - shot.TicksLeft < shot.Driver.MineArmTicks) return false;
        // Only the first qualifying ship in index order is struck.
        for (int i = 0; i < _ids.Count; i++)
        {
            if (_ids[i] == shot.Owner || _defenses[i].IsDestroyed || _pilots[i].Docked ||
                (_invulnerable.Count > 0 && _invulnerable.Contains(_ids[i]))) continue;
            if (_sides.Count > 0 && Friendly(shot.Owner, _ids[i])) continue;
            // The ship's hit radius is added, so a larger hull sets the mine off from farther
            // away.
            var r = shot.Driver.MineReach + _defenseStats[i].HitRadius;
            if ((_states[i].Position - shot.Position).LengthSquared > r * r) continue;
            Strike(i, shot.Owner, shot.Driver);
            _combatEvents.Add(new CombatEvent(CombatEventKind.MineBurst, _ids[i], shot.Owner, shot.Position, 0));
            return true;
        }
        return false;
    }

    private void Strike(int t, uint by, DriverStats d, bool oreBuster = false)
    {
        // An ore-buster charge meets a hull at half damage.
        var damage = oreBuster ? d.Damage * 0.5 : d.Damage;
        // The latch share of the damage goes to the latch instead.
        var latch = damage * d.LatchShare;
        // Example: 100 damage with LatchShare 0.2 sends 20 to the latch and 80 on. An ore-buster
        // first halves it to 50, giving 10 and 40.
        damage -= latch;
        // A shard screen soaks the damage first; with nothing left, no strike,
        // tether or latch follows.
        if (_fits[t].ShardScreens.Count > 0 && (damage = Screened(t, by, damage)) <= 0) return;
        // The latch share was taken out before the screen, so the screen never soaks it.
        Strike(t, by, damage, d.VsShield, d.VsArmour, d.VsHull, d.Kind, venomTicks: d.VenomTicks,
            oreBuster: oreBuster);
        if (d.TetherTicks > 0) TryTether(t, by, d);
        if (latch > 0) Latch(t, by, d, latch);
    }

    /// Should a shielded ship NOT regrow its shield right now? An EMP blocks it
    /// outright, and Nanite Venom blocks it until its window lapses.
    private bool RegrowthBlocked(int i)
    {
        if (EmpAffectedAt(i)) return true;   // the field is off, not stalled
        if (_venom.Count == 0 || !_venom.TryGetValue(_ids[i], out var until)) return false;
        if (Tick < until) return true;
        // The lookup also clears a lapsed venom entry, so the map shrinks without a separate pass.
        _venom.Remove(_ids[i]);            // tidy: venom window has lapsed
        return false;
    }

    /// Whether the sector's primary star is in its bright phase; set from outside.
    public bool BrightPrimary { get; set; }

    /// Hull regrowth multiplier: grows with each same-species ship within
    /// 500 m, capped at +25%. Reads positions only, so replay is untouched.
    private double SiblingRegen(int i)
    {
        string species = _fits[i].Hull.Species;
        int close = 0;
        for (int q = 0; q < _ids.Count; q++)
        {
            if (q == i || _defenses[q].IsDestroyed || _pilots[q].Docked) continue;
            if (_fits[q].Hull.Species != species) continue;
            if ((_states[q].Position - _states[i].Position).LengthSquared > 500.0 * 500.0) continue;
            close++;
        }
        // Example: with MarkDamage 0.05, three siblings give 1.15 and six are capped at 1.25.
        return 1.0 + Math.Min(0.25, MarkDamage * close);
    }

    private static int[] Arr(SortedDictionary<uint, int[]> table, uint id, int count)
    {
        // A count change gives a fresh zeroed array, dropping any recharge in progress.
        if (!table.TryGetValue(id, out var a) || a.Length != count) table[id] = a = new int[count];
        return a;
    }

    private void StepEmp(int i)
    {
        if (_emp.Count == 0 ||
            !_emp.TryGetValue(_ids[i], out var e)) return;
        // The entry outlives the lock-out until ThawFrom. Between ArmedFrom and ThawFrom,
        // EmpAffectedAt already reads false.
        if (Tick >= e.ThawFrom) _emp.Remove(_ids[i]);
    }
}
