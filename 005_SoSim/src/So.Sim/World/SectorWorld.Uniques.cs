/*
 * Moves towed hulks each tick and answers queries about them, and keeps the per-ship state behind
 * unique module effects: spool-up audit, damage ramp, trophy factor, veil, refusal and burst cell.
 * It also spawns and tags scrap and material pieces, and summarises a wreck. The per-ship
 * dictionaries and sets are keyed by the raw ship id value. They are cleared by ForgetUniques and
 * folded into a caller-supplied hash by HashUniques. StepTowing clears this tick's deliveries,
 * then runs StepDismantling, then rebuilds the towing sets from scratch, so IsTowing and
 * HoldTowSpeed read the result of the latest step.
 */
namespace So.Sim.World;

using System;
using System.Collections.Generic;
using So.Sim.Combat;
using So.Sim.Fitting;
using So.Sim.Flight;
using So.Sim.Mining;
using So.Sim.Skills;
using So.Sim.Territory;

public sealed partial class SectorWorld
{
    /// <summary>
    /// Returns null when the ship has no dismantle job; otherwise returns the job's first value and
    /// its second value divided by 30.0, so 90 becomes 3.0.
    /// </summary>
    public (uint, double)? Dismantling(ShipId id) {
        if (!_dismantle.TryGetValue(id.Value, out var job)) {
            return null;
        }
        return (job.Item1, job.Item2 / 30.0);
    }

    /// <summary>
    /// Picks the index of the largest module aboard; ties keep the earliest, and modules not found
    /// count as size 0. An empty Aboard list still returns 0, so callers must check the count
    /// first. Sizes [1,3,3] give index 1.
    /// </summary>
    private static int NextModule(Hulk hulk) {
        var best = 0;
        for (var k = 1; k < hulk.Aboard.Count; k++) {
            var size = So.Sim.Fitting.Modules.Find(hulk.Aboard[k]) is { } module ? (byte)module.Type.Size : 0;
            var bestSize = So.Sim.Fitting.Modules.Find(hulk.Aboard[best]) is { } current ? (byte)current.Type.Size : 0;
            if (size > bestSize) {
                best = k;
            }
        }
        return best;
    }

    /// <summary>
    /// 64-bit FNV-1a over the string's UTF-16 chars, with each whole char XORed in. It gives the
    /// same value on every run, unlike string.GetHashCode.
    /// </summary>
    private static ulong CraftingHash(string id) {
        var hash = 14695981039346656037UL;
        foreach (var ch in id) {
            hash ^= ch;
            hash *= 1099511628211UL;
        }
        return hash;
    }

    private void StepTowing() {
        // Deliveries only ever describe the current tick, and dismantling runs before the tow
        // bookkeeping below is wiped.
        _deliveries.Clear();
        StepDismantling();
        _towing.Clear();
        _towCount.Clear();
        _towLead.Clear();
        if (_hulks.Count == 0) {
            return;
        }
        // In-place compaction: surviving hulks are written back from the front, and the tail is
        // cut off after the loop.
        var kept = 0;
        for (var k = 0; k < _hulks.Count; k++) {
            var hulk = _hulks[k];
            var tug = hulk.TowedBy != 0 ? IndexOfShip(hulk.TowedBy) : -1;
            // A tug that already holds this hulk keeps it only if the strict check still passes;
            // otherwise a new tug is searched for.
            if (tug >= 0 && !CanTow(tug, hulk, true)) {
                tug = -1;
            }
            if (tug < 0) {
                tug = FindTow(hulk);
            }
            // A docked tug hands the hulk over as a delivery, and the continue skips the
            // write-back, so the hulk leaves the list.
            if (tug >= 0 && _pilots[tug].Docked) {
                _deliveries.Add(new HulkDelivery(_ids[tug], _pilots[tug].DockedBody, hulk.HullId, hulk.Tonnes, hulk.FromShip));
                continue;
            }
            if (tug >= 0) {
                var ship = _states[tug];
                var id = _ids[tug];
                // The first hulk a tug takes sits behind the ship's hit radius. Each later hulk
                // that tick aims at a slot behind that first hulk's predicted position, because
                // TryAdd below records only the first lead per tug.
                var slot = _towLead.TryGetValue(id, out var lead)
                    ? lead.Item1 - ship.Forward * (lead.Item2 + hulk.Radius + TowGap)
                    : ship.Position - ship.Forward * (_defenseStats[tug].HitRadius + hulk.Radius + TowGap);
                // Steers toward the ship's velocity plus a spring of 2.0 times the offset, then
                // clamps to length 2. A resting hulk 3 units off its slot behind a resting ship
                // gets a pull of 6, scaled down to 2.
                var pull = ship.Velocity + (slot - hulk.Position) * 2.0 - hulk.Velocity;
                const double maxPull = 2.0;
                if (pull.Length > maxPull) {
                    pull *= maxPull / pull.Length;
                }
                // Towed hulks have their lifetime refreshed, so they never expire while held.
                hulk = hulk with { Velocity = hulk.Velocity + pull, TowedBy = id, TicksLeft = HulkLifeTicks };
                _towing.Add(id);
                _towCount[id] = _towCount.GetValueOrDefault(id) + 1;
                _towLead.TryAdd(id, (hulk.Position + hulk.Velocity * (1.0 / SimConstants.SimulationTickHz), hulk.Radius));
            } else {
                // An untowed hulk keeps 0.995 of its speed each tick and counts down toward
                // removal.
                hulk = hulk with { TowedBy = 0, Velocity = hulk.Velocity * 0.995, TicksLeft = hulk.TicksLeft - 1 };
            }
            hulk = hulk with { Position = hulk.Position + hulk.Velocity * (1.0 / SimConstants.SimulationTickHz) };
            if (hulk.TicksLeft > 0) {
                _hulks[kept++] = hulk;
            }
        }
        _hulks.RemoveRange(kept, _hulks.Count - kept);
    }

    /// <summary>
    /// Returns the first ship, in index order, that has spare capacity, auto-tows or is collecting
    /// this hulk's source ship, and passes the looser CanTow check. _towCount is filled during the
    /// current StepTowing pass, so earlier hulks use up capacity first. Returns -1 if none
    /// qualifies.
    /// </summary>
    private int FindTow(Hulk hulk) {
        for (var k = 0; k < _ids.Count; k++) {
            if (_towCount.GetValueOrDefault(_ids[k]) >= TowCapacity(k)) {
                continue;
            }
            if ((_autoTools.Contains(_ids[k]) || _collect.TryGetValue(_ids[k], out var wanted) && wanted == hulk.FromShip)
                && CanTow(k, hulk, false)) {
                return k;
            }
        }
        return -1;
    }

    public bool IsTowing(ShipId id) {
        return _towing.Contains(id.Value);
    }

    /// <summary>
    /// Walks backwards so RemoveAt does not shift unvisited entries, and Insert(0) keeps the
    /// original order. The towing flag is cleared whenever anything is taken, even if hulks above
    /// maxSizeClass remain attached.
    /// </summary>
    public List<Hulk> TakeTows(ShipId id, int maxSizeClass) {
        var taken = new List<Hulk>();
        for (var k = _hulks.Count - 1; k >= 0; k--) {
            if (_hulks[k].TowedBy == id.Value && _hulks[k].SizeClass <= maxSizeClass) {
                taken.Insert(0, _hulks[k]);
                _hulks.RemoveAt(k);
            }
        }
        if (taken.Count > 0) {
            _towing.Remove(id.Value);
        }
        return taken;
    }

    /// <summary>
    /// place is zero-based. Place 0 sits HitRadius + r + gap behind the ship and place 1 sits
    /// HitRadius + 3r + 2·gap behind, so equal-radius hulks line up end to end. Each hulk gets a
    /// fresh scrap id and a full lifetime.
    /// </summary>
    public void BringTow(Hulk hulk, ShipId towedBy, int place) {
        var i = IndexOfOrThrow(towedBy);
        var ship = _states[i];
        var slot = ship.Position - ship.Forward * (_defenseStats[i].HitRadius + hulk.Radius * (1 + 2 * place) + TowGap * (1 + place));
        _hulks.Add(hulk with {
            Id = _nextScrapId++,
            Position = slot,
            Velocity = ship.Velocity,
            TowedBy = towedBy.Value,
            TicksLeft = HulkLifeTicks,
        });
    }

    private int IndexOfShip(uint id) => IndexOf(new ShipId(id));

    /// <summary>
    /// Clamps flight state through TowSpeed only for ships that took a hulk in the latest
    /// StepTowing.
    /// </summary>
    private void HoldTowSpeed(int i) {
        if (!_towing.Contains(_ids[i])) {
            return;
        }
        _states[i] = TowSpeed(_states[i], _fits[i]);
    }

    /// <summary>
    /// Returns (0, 0) when the ship has no audit entry: no spool and never fired.
    /// </summary>
    public (int, long) AuditOf(ShipId id) {
        if (!_audit.TryGetValue(id.Value, out var audit)) {
            return default;
        }
        return audit;
    }

    /// <summary>
    /// Returns the current ramp step, or 0 with no entry.
    /// </summary>
    public int RampHeld(ShipId id) {
        if (!_ramp.TryGetValue(id.Value, out var ramp)) {
            return 0;
        }
        return ramp.Item2;
    }

    /// <summary>
    /// Factors at or just above 1 remove the entry, so TrophyOf falls back to 1.0 and the
    /// dictionary stays empty for the fast path in TrophyFactor.
    /// </summary>
    public void SetTrophy(ShipId id, double factor) {
        if (factor <= 1.000000000001) {
            _trophy.Remove(id.Value);
            return;
        }
        _trophy[id.Value] = factor;
    }

    public double TrophyOf(ShipId id) {
        if (!_trophy.TryGetValue(id.Value, out var factor)) {
            return 1.0;
        }
        return factor;
    }

    /// <summary>
    /// Only ships present in the world can be veiled; turning the veil off, or naming an unknown
    /// ship, removes the entry.
    /// </summary>
    public void SetVeil(ShipId id, bool on) {
        if (on && IndexOf(id) >= 0) {
            _veiled.Add(id.Value);
            return;
        }
        _veiled.Remove(id.Value);
    }

    public bool IsVeiled(ShipId id) {
        return _veiled.Count > 0 && _veiled.Contains(id.Value);
    }

    /// <summary>
    /// Only lowers the shield, never raises it. With ShieldMax 400 and share 0.25, any shield above
    /// 100 drops to 100.
    /// </summary>
    public void CapShield(ShipId id, double share) {
        var i = IndexOf(id);
        if (i < 0) {
            return;
        }
        var cap = _defenseStats[i].ShieldMax * share;
        if (_defenses[i].Shield > cap) {
            _defenses[i] = _defenses[i] with { Shield = cap };
        }
    }

    /// <summary>
    /// The scatter angle comes from the ship id, tick and module-name length, masked to 16 bits
    /// before normalising. The relic appears 0.6 hit radii out, moving 6 faster along that
    /// direction, and TagWreck stamps it with the hull. Returns 0 for an unknown ship.
    /// </summary>
    public uint DropRelic(ShipId id, string module, double tonnes) {
        var i = IndexOf(id);
        if (i < 0) {
            return 0;
        }
        var angle = FixedAngle.Normalize((int)(SplitMix.Mix(id.Value, (ulong)Tick, (ulong)module.Length) & 0xFFFF));
        var dir = new Vec2(FixedAngle.Cos(angle), FixedAngle.Sin(angle));
        var relic = new ScrapPiece(_nextScrapId++, _states[i].Position + dir * (_defenseStats[i].HitRadius * 0.6),
            _states[i].Velocity + dir * 6.0, tonnes, 5400, id.Value, OreType.RepairScrap, module);
        _scrap.Add(relic);
        TagWreck(_scrap.Count - 1, i);
        return relic.Id;
    }

    private static bool HasAudit(Fit fit) {
        foreach (var mounted in fit.Drivers) {
            if (mounted.Module.Unique is { } unique && unique.SpoolTicks > 0) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The spool counter climbs by one per firing tick, up to the largest SpoolTicks among the
    /// drivers. When not firing it drops to 0 only if the ship is idle: never fired, or more than
    /// the largest DudAfterIdleTicks since the last shot. With dudAfter 60 and a shot 10 ticks ago,
    /// the count is kept.
    /// </summary>
    private void StepAudit(int i, bool firing) {
        var id = _ids[i];
        var fit = _fits[i];
        if (!HasAudit(fit)) {
            _audit.Remove(id);
            return;
        }
        var spool = 0;
        var dudAfter = 0;
        foreach (var mounted in fit.Drivers) {
            if (mounted.Module.Unique is { } unique && unique.SpoolTicks > 0) {
                spool = Math.Max(spool, unique.SpoolTicks);
                dudAfter = Math.Max(dudAfter, unique.DudAfterIdleTicks);
            }
        }
        _audit.TryGetValue(id, out var held);
        // Item2 is the last-fired tick written by AuditFired, where 0 means never.
        var idle = held.Item2 == 0 || Tick - held.Item2 > dudAfter;
        held = firing ? (Math.Min(held.Item1 + 1, spool), held.Item2) : (idle ? 0 : held.Item1, held.Item2);
        _audit[id] = held;
    }

    /// <summary>
    /// Blocks the shot until the shared counter reaches this module's SpoolTicks. The shot is a dud
    /// when the ship has never fired, or has idled past this module's own threshold; StepAudit uses
    /// the largest threshold instead.
    /// </summary>
    private bool AuditAllows(int i, Mounted d, out bool dud) {
        dud = false;
        var unique = d.Module.Unique;
        if (unique is null || unique.SpoolTicks <= 0) {
            return true;
        }
        _audit.TryGetValue(_ids[i], out var held);
        if (held.Item1 < unique.SpoolTicks) {
            return false;
        }
        dud = held.Item2 == 0 || Tick - held.Item2 > unique.DudAfterIdleTicks;
        return true;
    }

    /// <summary>
    /// Only stamps the tick when StepAudit has already created the entry.
    /// </summary>
    private void AuditFired(int i) {
        if (_audit.TryGetValue(_ids[i], out var held)) {
            _audit[_ids[i]] = (held.Item1, Tick);
        }
    }

    /// <summary>
    /// There is one ramp per ship, not per module. It restarts when the target changes or it has
    /// not advanced for over 60 ticks, and it advances at most once per tick. A target of -1 maps
    /// to 0.
    /// </summary>
    private double RampFactor(int i, Mounted m, int target) {
        var unique = m.Module.Unique;
        if (unique is null || unique.RampTicks <= 0) {
            return 1.0;
        }
        var id = _ids[i];
        var on = target >= 0 ? _ids[target] : 0u;
        _ramp.TryGetValue(id, out var ramp);
        if (ramp.Item1 != on || ramp.Item3 < Tick - 60) {
            // Setting the last tick to Tick - 1 makes the check below count this tick, so a fresh
            // ramp starts at step 1.
            ramp = (on, 0, Tick - 1);
        }
        if (ramp.Item3 != Tick) {
            ramp = (on, Math.Min(unique.RampTicks, ramp.Item2 + 1), Tick);
        }
        _ramp[id] = ramp;
        // Linear blend: with RampFrom 1.0, RampTo 1.5, RampTicks 100 and step 40, the result is
        // 1.2.
        return unique.RampFrom + (unique.RampTo - unique.RampFrom) * ramp.Item2 / unique.RampTicks;
    }

    /// <summary>
    /// Only modules with a positive TrophyPerKill apply the ship's stored factor; everything else
    /// gets 1.0.
    /// </summary>
    private double TrophyFactor(int i, Mounted m) {
        var unique = m.Module.Unique;
        if (unique is null || !(unique.TrophyPerKill > 0) || _trophy.Count <= 0 || !_trophy.TryGetValue(_ids[i], out var factor)) {
            return 1.0;
        }
        return factor;
    }

    /// <summary>
    /// Rotates the shot direction by pull fixed-angle units from the heading and adds the shooter's
    /// velocity, so the projectile inherits ship motion.
    /// </summary>
    private static Vec2 Pulled(ShipState shooter, DriverStats d, int pull) {
        var angle = FixedAngle.Normalize(shooter.Heading + pull);
        return shooter.Velocity + new Vec2(-FixedAngle.Sin(angle), FixedAngle.Cos(angle)) * d.Speed;
    }

    /// <summary>
    /// Burns a share of max armour, and any excess spills into hull. Overflow cannot push hull
    /// below min(current hull, 6% of max + 1). With HullMax 1000, armour 50 and burn 200, 150
    /// spills over: hull 500 becomes 350, but hull 100 stops at 61.
    /// </summary>
    private void Scorch(int i, double share) {
        var now = _defenses[i];
        var stats = _defenseStats[i];
        var burn = stats.ArmourMax * share;
        var armour = Math.Max(0.0, now.Armour - burn);
        var through = burn - (now.Armour - armour);
        var floor = stats.HullMax * 0.06;
        var hull = through > 0 ? Math.Max(Math.Min(now.Hull, floor + 1.0), now.Hull - through) : now.Hull;
        _defenses[i] = now with { Armour = armour, Hull = hull };
    }

    /// <summary>
    /// Uses the first fitted module with RefusalReadyTicks set. During the weak window it raises
    /// armour damage taken and never refuses. Otherwise it consumes the armed flag once, refuses
    /// the hit and opens the weak window.
    /// </summary>
    private bool Refused(int t, ref double vsArmour) {
        UniqueStats? refusal = null;
        foreach (var mounted in _fits[t].Modules) {
            if (mounted.Module.Unique is { } unique && unique.RefusalReadyTicks > 0) {
                refusal = unique;
                break;
            }
        }
        if (refusal is null) {
            return false;
        }
        var id = _ids[t];
        if (_refusalWeak.TryGetValue(id, out var weakUntil) && Tick < weakUntil) {
            vsArmour *= 1.0 + refusal.RefusalArmourTaken;
            return false;
        }
        if (!_refusalArmed.Remove(id)) {
            return false;
        }
        _refusalWeak[id] = Tick + refusal.RefusalWeakTicks;
        return true;
    }

    /// <summary>
    /// Rearms only after the weak window plus the ready time has passed, and only once the ship has
    /// been quiet for the ready time, capped at 1800 ticks.
    /// </summary>
    private void StepRefusal(int i) {
        foreach (var mounted in _fits[i].Modules) {
            if (mounted.Module.Unique is { } unique && unique.RefusalReadyTicks > 0) {
                var id = _ids[i];
                if (_refusalWeak.TryGetValue(id, out var weakUntil) && Tick < weakUntil + unique.RefusalReadyTicks) {
                    return;
                }
                if (_quiet[i] >= Math.Min(unique.RefusalReadyTicks, 1800)) {
                    _refusalArmed.Add(id);
                }
                return;
            }
        }
    }

    public bool CellSpent(ShipId id) {
        return _cellSpent.Count > 0 && _cellSpent.Contains(id.Value);
    }

    /// <summary>
    /// Marks the ship only when it exists and carries a cell module, and applies the hull cap at
    /// once. Any other case clears the mark.
    /// </summary>
    public void SetCellSpent(ShipId id, bool spent) {
        var i = IndexOf(id);
        var cell = spent && i >= 0 ? CellOf(_fits[i]) : null;
        if (cell is null) {
            _cellSpent.Remove(id.Value);
            return;
        }
        _cellSpent.Add(id.Value);
        CapCrackedHull(i, cell);
    }

    /// <summary>
    /// Returns the first module with a burst shield share; fits with no uniques return early.
    /// </summary>
    private static UniqueStats? CellOf(Fit fit) {
        if (fit.UniqueCount == 0) {
            return null;
        }
        foreach (var mounted in fit.Modules) {
            if (mounted.Module.Unique is { } unique && unique.BurstShieldShare > 0) {
                return unique;
            }
        }
        return null;
    }

    private void CellBurst(int t) {
        var cell = CellOf(_fits[t]);
        // HashSet.Add returns false for an already spent cell, so the burst fires once until the
        // mark is cleared.
        if (cell is null || !_cellSpent.Add(_ids[t])) {
            return;
        }
        // Sets the shield outright to the burst share of max; a shield above that share is
        // lowered.
        _defenses[t] = _defenses[t] with { Shield = _defenseStats[t].ShieldMax * cell.BurstShieldShare };
        CapCrackedHull(t, cell);
    }

    /// <summary>
    /// With HullMax 1000 and SpentHullLoss 0.2, hull above 800 is cut to 800.
    /// </summary>
    private void CapCrackedHull(int i, UniqueStats u) {
        var cap = _defenseStats[i].HullMax * (1.0 - u.SpentHullLoss);
        if (_defenses[i].Hull > cap) {
            _defenses[i] = _defenses[i] with { Hull = cap };
        }
    }

    /// <summary>
    /// Reapplies the hull cap every tick while the cell stays spent, and drops the mark once the
    /// cell module is no longer fitted.
    /// </summary>
    private void StepCell(int i) {
        if (_cellSpent.Count == 0 || !_cellSpent.Contains(_ids[i])) {
            return;
        }
        var cell = CellOf(_fits[i]);
        if (cell is not null) {
            CapCrackedHull(i, cell);
            return;
        }
        _cellSpent.Remove(_ids[i]);
    }

    /// <summary>
    /// A refit clears only combat-timing state; trophy, veil and spent cell persist across refits
    /// and are cleared only when refit is false.
    /// </summary>
    private void ForgetUniques(uint id, bool refit = false) {
        _audit.Remove(id);
        _ramp.Remove(id);
        _refusalWeak.Remove(id);
        _refusalArmed.Remove(id);
        if (refit) {
            return;
        }
        _trophy.Remove(id);
        _veiled.Remove(id);
        _cellSpent.Remove(id);
    }

    /// <summary>
    /// Mixes each present piece of state, with doubles by their bit pattern. The flags add the
    /// distinct constants 1, 2 and 3, so different flag sets hash apart.
    /// </summary>
    private void HashUniques(uint id, Action<ulong> mix) {
        if (_audit.Count > 0 && _audit.TryGetValue(id, out var audit)) {
            mix((ulong)audit.Item1);
            mix((ulong)audit.Item2);
        }
        if (_ramp.Count > 0 && _ramp.TryGetValue(id, out var ramp)) {
            mix((ulong)ramp.Item1);
            mix((ulong)ramp.Item2);
            mix((ulong)ramp.Item3);
        }
        if (_trophy.Count > 0 && _trophy.TryGetValue(id, out var trophy)) {
            mix((ulong)BitConverter.DoubleToInt64Bits(trophy));
        }
        if (_refusalWeak.Count > 0 && _refusalWeak.TryGetValue(id, out var weakUntil)) {
            mix((ulong)weakUntil);
        }
        if (_refusalArmed.Count > 0 && _refusalArmed.Contains(id)) {
            mix(1);
        }
        if (_veiled.Count > 0 && _veiled.Contains(id)) {
            mix(2);
        }
        if (_cellSpent.Count > 0 && _cellSpent.Contains(id)) {
            mix(3);
        }
    }

    /// <summary>
    /// Stamps every scrap piece from index from to the end with the ship's hull id and a tier
    /// clamped to 0..6; craft hulls get tier 0.
    /// </summary>
    private void TagWreck(int from, int i) {
        var hull = _fits[i].Hull;
        var tier = (byte)Math.Clamp(hull.IsCraft ? 0 : hull.Tier, 0, 6);
        for (var k = from; k < _scrap.Count; k++) {
            _scrap[k] = _scrap[k] with { Tier = tier, Hull = hull.Id };
        }
    }

    /// <summary>
    /// Resolves the source ship from a scrap piece first, then from hulks. It then gathers all of
    /// that ship's pieces: system items, ore tonnes by ore index (out-of-range ores ignored), with
    /// material pieces left out of both.
    /// </summary>
    public WreckContents? WreckOf(uint pieceId) {
        uint? from = null;
        foreach (var piece in _scrap) {
            if (piece.Id == pieceId) {
                from = piece.FromShip;
                break;
            }
        }
        if (!from.HasValue) {
            foreach (var hulk in _hulks) {
                if (hulk.Id == pieceId) {
                    from = hulk.FromShip;
                    break;
                }
            }
        }
        if (!from.HasValue) {
            return null;
        }
        var ship = from.Value;
        var ore = new double[22];
        var systems = new List<string>();
        string? hullId = null;
        var tier = 0;
        foreach (var piece in _scrap) {
            if (piece.FromShip != ship) {
                continue;
            }
            if (piece.Hull != null) {
                hullId = piece.Hull;
                tier = piece.Tier;
            }
            if (piece.IsSystem && !piece.Material) {
                systems.Add(piece.Item);
            } else if (!piece.Material && (byte)piece.Ore < ore.Length) {
                ore[(byte)piece.Ore] += piece.Tonnes;
            }
        }
        // The last matching hulk is returned. Its hull id and catalog tier fill in only when no
        // scrap piece supplied them.
        Hulk? wreckHulk = null;
        foreach (var hulk in _hulks) {
            if (hulk.FromShip != ship) {
                continue;
            }
            wreckHulk = hulk;
            hullId ??= hulk.HullId;
            if (tier == 0) {
                tier = So.Sim.Fitting.Hulls.Find(hulk.HullId)?.Tier ?? 0;
            }
        }
        return new WreckContents(ship, hullId, tier, ore, systems, wreckHulk);
    }

    /// <summary>
    /// Craft hulls shed nothing. The class multiplier defaults to 1.0 for unknown classes, and the
    /// seed depends on ship and tick, so the scatter repeats identically.
    /// </summary>
    private void ShedRecovery(int i) {
        var hull = _fits[i].Hull;
        if (hull.IsCraft) {
            return;
        }
        var chunks = GateWorks.WreckRecovery(hull.Tier, HullCatalog.ClassK.GetValueOrDefault(hull.ClassName, 1.0));
        if (chunks.Count == 0) {
            return;
        }
        var rng = new SplitMix(SplitMix.Mix(_ids[i], (ulong)Tick, 18258));
        foreach (var (material, _, tonnes) in chunks) {
            var angle = rng.NextAngle();
            var dir = new Vec2(FixedAngle.Cos(angle), FixedAngle.Sin(angle));
            var at = _states[i].Position + dir * (_defenseStats[i].HitRadius * 0.6);
            _scrap.Add(new ScrapPiece(_nextScrapId++, at, _states[i].Velocity + dir * (6.0 + 12.0 * rng.NextDouble()),
                tonnes, 5400, _ids[i], OreType.RepairScrap, material) { Material = true });
        }
    }

    /// <summary>
    /// Chunks of 1e-6 tonnes or less are skipped. Pieces land in a ring from FlakTrigger to
    /// FlakTrigger + 120, drift outward at 2 to 8, and get tier 4. TrimScrap then runs after adding
    /// them.
    /// </summary>
    public void AddMaterialField(Vec2 at, uint fromShip, IReadOnlyList<(string, double, double)> chunks) {
        var rng = new SplitMix(SplitMix.Mix(fromShip, (ulong)Tick, 21321));
        foreach (var (material, _, tonnes) in chunks) {
            if (tonnes <= 1e-6) {
                continue;
            }
            var angle = rng.NextAngle();
            var dir = new Vec2(FixedAngle.Cos(angle), FixedAngle.Sin(angle));
            _scrap.Add(new ScrapPiece(_nextScrapId++, at + dir * (FlakTrigger + 120.0 * rng.NextDouble()),
                dir * (2.0 + 6.0 * rng.NextDouble()), tonnes, 5400, fromShip, OreType.RepairScrap, material) {
                Material = true,
                Tier = 4,
            });
        }
        TrimScrap();
    }

    private static readonly SkillEffects SkillEffectsNone = SkillEffects.None;
    /// <summary>
    /// Fixed-angle spreads computed once from degrees.
    /// </summary>
    public static readonly int SplitAngle = FixedAngle.FromDegrees(20.0);
    public static readonly int BroodAngle = FixedAngle.FromDegrees(14.0);

    /// <summary>
    /// Per-slot arrays start empty, while Reserve and Spent hold one entry per ammo type.
    /// </summary>
    private sealed class AmmoState {
        public bool Synced;
        public int[] Mag = [];
        public int[] Full = [];
        public int[] Loaded = [];
        public int[] Reload = [];
        public double[] Regrow = [];
        public double[] Rounds = [];
        public double[] Reserve = new double[So.Sim.Combat.Ammo.Count];
        public double[] Spent = new double[So.Sim.Combat.Ammo.Count];
    }

    private readonly partial record struct RockHitEntry(uint Rock, uint Shooter, RockHitKind Kind, double Broken, double Lost, int PrecisionRank, int GrabRank, bool Blind = false);
}
