using System;
using System.Collections.Generic;
using System.Linq;
using So.Sim.Traffic;

namespace So.Sim.Strategy;

public sealed partial class StrategicSim : ITrafficPurse
{
    /// <summary>
    /// A civ with fewer than two dens of its own, a fleet of at least two and 50 000 credits
    /// raises a raider den next to the nearest player holding within four jumps of its land:
    /// the den is claimed, worked and guarded, and the civ goes to war with that holding's
    /// side unless it is already at war with it or bound by a pact.
    /// </summary>
    private void FoundRaiderDen(Civ p)
    {
        // At least two warships, since one is spent on the den. The 50 000 is the price taken
        // below.
        if (!p.Alive || p.Systems == 0 || p.Fleet == null || p.Fleet[0] < 2
            || p.Treasury < 50_000L) return;
        var dens = 0;
        // Reading RaiderDenIndex here builds it if needed, so the Add below always lands in a
        // built set.
        foreach (var i in RaiderDenIndex) if (State.Systems[i].Owner == p.Id) dens++;
        if (dens >= 2) return;
        // nearest player holding within reach of this civ's land; ties go to the lower
        // system, then the lower body
        PlayerHolding? holding = null;
        var distB = int.MaxValue;
        foreach (var h in PlayerHoldings)
        {
            if (h.Protected || h.System < 0 || h.System >= Map.Count || Map.Protected[h.System]) continue;
            const int reach = 4;
            int d = JumpsToLand(h.System, p.Id, reach);
            // 0 means the holding sits on this civ's own land, -1 that it is beyond four jumps.
            // Only holdings one to four jumps out qualify.
            if (d <= 0) continue;
            if (d < distB || (d == distB && holding.HasValue
                && (h.System < holding.GetValueOrDefault().System
                || (h.System == holding.GetValueOrDefault().System && h.Body < holding.GetValueOrDefault().Body)))) { distB = d; holding = h; }
        }
        var holds = holding ?? default;
        if (holding == null) return;
        var place = -1;
        // Sort key 0 for the neighbours and 1 for the holding's own system, then by index:
        // neighbours 7 and 3 of holding 5 are tried as 3, 7, 5.
        foreach (var s in Enumerable.ThenBy(Enumerable.OrderBy(
                     Enumerable.Prepend(Map.Neighbours[holds.System], holds.System),
                     s => s == holds.System ? 1 : 0), s => s))
        {
            // the holding's neighbours first, then its own system; never an owned,
            // player-held or protected one
            var cell = State.Systems[s];
            if (cell is not null && cell.Owner < 0 && !cell.PlayerHeld && !Map.Protected[s]) { place = s; break; }
        }
        if (place < 0) return;
        Transfer(place, p.Id);
        var cc = State.Systems[place];
        cc.Works = 1;
        cc.RaiderDenGuard = 3;
        RaiderDenIndex.Add(place);
        // Cleared so RaiderDenPulls rebuilds with the new den's rings.
        _denPull = null; // the dens' net shifted
        p.Treasury -= 50_000L;
        p.Fleet[0] -= 1;
        SyncMilitary(p);
        var at = SystemName(place);
        News(NewsKind.Conquest, p.Id, -1, place,
            $"{p.Name} raise a raider den at {at}, next to [{holds.Tag}]'s holding");
        Why(p, "raider_den", $"raises a raider den at {at} beside [{holds.Tag}]'s holding at {SystemName(holds.System)}",
            new CivMind.Input("jumps", distB));
        // This check covers every entry in PlayerPacts, truce markers included, so a truce keeps
        // the den from starting a war just as a pact does.
        if (AtWarWithSide(p.Id, holds.Side) || State.PlayerPacts.Any(x => x.Side == holds.Side && x.Civ == p.Id)) return;
        StartPlayerWar(holds.Side, holds.Tag, p, true, -1, $"its raider den at {at} preys on [{holds.Tag}]");
    }
    /// <summary>
    /// The raider dens' systems, kept as a sorted set: built on first demand from every
    /// system with <c>RaiderDenGuard &gt; 0</c>, then kept current by the sites that raise
    /// or clear a den.
    /// </summary>
    private SortedSet<int> RaiderDenIndex
    {
        get
        {
            if (_raiderDens != null) return _raiderDens;
            _raiderDens = new SortedSet<int>();
            for (int i = 0; i < State.Systems.Length; i++)
                if (State.Systems[i].RaiderDenGuard > 0) _raiderDens.Add(i);
            return _raiderDens;
        }
    }
    /// <summary>A den's guard ran out: it leaves the index and the cached pull.</summary>
    private void RaiderDenGone(int system)
    {
        // If the index was never built there is nothing to drop. A later build scans guards, and
        // this den's guard is already 0 by then.
        _raiderDens?.Remove(system);
        _denPull = null; // the dens' net lost one
    }
    /// <summary>
    /// The raider dens' pull: every den and every system within two jumps of it pulls with
    /// 1.5. Built once and cached until a den is raised or falls.
    /// </summary>
    public IReadOnlyDictionary<int, double> RaiderDenPulls
    {
        get
        {
            if (_denPull != null) return _denPull;
            var pulls = new Dictionary<int, double>();
            var frontier = new List<int>();
            var next = new List<int>();
            var seen = new HashSet<int>();
            foreach (var d in RaiderDenIndex)
            {
                frontier.Clear();
                frontier.Add(d);
                seen.Clear();
                seen.Add(d);
                // Every pulled system gets the same 1.5, so overlapping rings of two dens don't
                // stack and the order dens are visited doesn't matter. seen is reset per den so
                // each den's own two rings are complete.
                pulls[d] = 1.5;
                for (int dist = 0; dist < 2; dist++)
                {
                    next.Clear();
                    foreach (var f in frontier)
                        foreach (var n in Map.Neighbours[f])
                            if (seen.Add(n)) { pulls[n] = 1.5; next.Add(n); }
                    (frontier, next) = (next, frontier);
                }
            }
            return _denPull = pulls;
        }
    }
    /// <summary>
    /// Systems outside every den's rings pull with the neutral 1.0.
    /// </summary>
    public double RaiderDenPull(int system) => RaiderDenPulls.TryGetValue(system, out var p) ? p : 1.0;
    /// <summary>The living raider dens: system, owner and remaining guard.</summary>
    public IEnumerable<(int, int, int)> RaiderDens()
    {
        // The index is read as this is enumerated, and a SortedSet throws if changed
        // mid-enumeration. Raising or burning a den while walking this breaks the walk.
        foreach (var d in RaiderDenIndex)
            yield return (d, State.Systems[d].Owner, State.Systems[d].RaiderDenGuard);
    }
    /// <summary>
    /// One hit on a raider den's guard. When the guard runs out the den is gone: its system
    /// is freed, and the owner's wars over player holdings at or beside it end.
    /// </summary>
    private void RaiderDenHit(int system)
    {
        var c = State.Systems[system];
        if (c.RaiderDenGuard <= 0) return;
        // Only the hit that takes the guard from 1 to 0 goes on. Later hits stop at the check
        // above, so the den is torn down once. A fresh den's guard of 3 falls on the third hit.
        if (--c.RaiderDenGuard > 0) return;
        RaiderDenGone(system);
        // Captured before Transfer hands the system to -1, so the war lookup and the news still
        // name the den's owner.
        var keep = c.Owner;
        var nm = keep >= 0 && keep < State.Civs.Count ? State.Civs[keep].Name : "the pirates";
        Transfer(system, -1);
        c.Works = 0;
        // the owner's wars over holdings at the den or one jump from it end with the den
        var near = new HashSet<int>(Map.Neighbours[system]) { system };
        // ToArray snapshots the wars, since EndPlayerWar removes from State.PlayerWars while this
        // loop runs.
        foreach (var w in State.PlayerWars.Where(w => w.Civ == keep
            && PlayerHoldings.Any(h => h.Side == w.Side && near.Contains(h.System))).ToArray())
            EndPlayerWar(w, "its raider den at " + SystemName(system) + " was burned out");
        News(NewsKind.FrontShifted, keep, -1, system,
            "Pilots burn out " + nm + "'s raider den at " + SystemName(system));
    }
    /// <summary>This system was raided within the last 144 ticks.</summary>
    private bool RecentlyRaided(SystemCell c) => c.RaidedAt >= 0 && State.Tick - c.RaidedAt < 144;
    /// <summary>The player's war with that people, if it still stands (else null).</summary>
    public PlayerWar PlayerWarOf(Guid side, int civ)
        => State.PlayerWars.FirstOrDefault(w => w.Side == side && w.Civ == civ);
    /// <summary>A live (non-truce) pact; truce markers are not pacts.</summary>
    public PlayerPact PlayerPactOf(Guid side, int civ)
        => State.PlayerPacts.FirstOrDefault(p => p.Side == side && p.Civ == civ && p.Reason != TruceReason);
    /// <summary>Whether the civ is at war with that player side.</summary>
    public bool AtWarWithSide(int civ, Guid side) => State.PlayerWars.Any(w => w.Civ == civ && w.Side == side);
    /// <summary>How many player wars a civ is fighting.</summary>
    public int PlayerWarsOf(int civ)
    {
        var n = 0;
        foreach (var w in State.PlayerWars) if (w.Civ == civ) n++;
        return n;
    }
    /// <summary>The civ at index, only if it still stands.</summary>
    private Civ Living(int civ)
        => civ >= 0 && civ < State.Civs.Count && State.Civs[civ] is { Alive: true } c ? c : null;
    /// <returns>"" on success, else why the pact did not stand (a matter for the diplomats).</returns>
    public string SignPlayerPact(Guid side, string tag, int civ, PactKind kind,
        Social.StandingLevel envoy, string origin = null)
    {
        var c = Living(civ);
        if (c is null) return "that people is gone";
        // With a missing origin, or a civ without a faction, OtherOrigin is false and a major civ
        // refuses.
        if (c.Kind == CivKind.Major && !OtherOrigin(c, origin)) return OriginRefusal(c);
        if (c.Kind == CivKind.Pirate) return c.Name + " keeps no pacts";
        if (AtWarWithSide(civ, side)) return "you are at war with " + c.Name + ": make peace first";
        var need = CivOrders.PactStanding(kind);
        if (envoy < need)
            return $"{c.Name} signs {PactName(kind)} only at {need} standing (yours: {envoy})";
        // replace, never stack: one pact per (side, civ)
        State.PlayerPacts.RemoveAll(p => p.Side == side && p.Civ == civ);
        var basis = kind == PactKind.Trade ? "its envoy's good name in its markets"
              : kind == PactKind.NonAggression ? "neither wants a war it cannot afford"
              : "sworn friends against whoever strikes first";
        State.PlayerPacts.Add(new PlayerPact
        {
            Side = side, Tag = tag, Civ = civ, Kind = kind, Since = State.Tick, Reason = basis,
        });
        News(NewsKind.PactSigned, civ, -1, c.Capital,
            $"{c.Name} signs {PactName(kind)} with [{tag}]: {basis}");
        return "";
    }

    private static string OriginRefusal(Civ c)
        => c.Name + " is your own origin power: it answers you through its law and standing, not envoys";

    /// <summary>True when <paramref name="origin"/> names a faction other than the civ's own.</summary>
    public static bool OtherOrigin(Civ c, string origin)
        => !string.IsNullOrEmpty(origin) && c.Faction.Length > 0 && c.Faction != origin;

    /// <returns>"" on success, else why there was nothing to end.</returns>
    public string EndPlayerPact(Guid side, int civ)
    {
        var pact = PlayerPactOf(side, civ);
        if (pact is null) return "there is no pact to end";
        State.PlayerPacts.Remove(pact);
        var c = Living(civ);
        if (c != null)
            News(NewsKind.Peace, civ, -1, c.Capital, $"[{pact.Tag}] ends {PactName(pact.Kind)} with {c.Name}");
        return "";
    }

    /// <returns>"" on success, else the adjudication's refusal.</returns>
    public string DeclarePlayerWar(Guid side, string tag, int civ, string reason, string origin = null)
    {
        var c = Living(civ);
        if (c is null) return "that people is gone";
        if (c.Kind == CivKind.Major && !OtherOrigin(c, origin)) return OriginRefusal(c);
        if (AtWarWithSide(civ, side)) return "you are already at war with " + c.Name;
        // any pact with this civ is torn up, truces included
        bool tore = State.PlayerPacts.RemoveAll(p => p.Side == side && p.Civ == civ
            && p.Reason != TruceReason) > 0;
        State.PlayerPacts.RemoveAll(p => p.Side == side && p.Civ == civ);
        // byCiv false: the player's own declaration calls in none of the side's defensive
        // partners.
        StartPlayerWar(side, tag, c, byCiv: false, joinedFor: -1, reason);
        var title = (tore ? ", tearing up their pact" : "");
        News(NewsKind.WarDeclared, civ, -1, c.Capital,
            $"[{tag}] declares war on {c.Name}{title}: {reason}. {c.Name} will answer");
        foreach (var a in AlliesOf(c))
        {
            var ac = Living(a);
            if (ac is null || ac.Kind == CivKind.Major) continue;
            if (AtWarWithSide(a, side)) continue;
            var theirs = PlayerPactOf(side, a);
            // PlayerPactOf skips truces, so an ally under truce with this side still joins. A
            // trade pact doesn't hold it back either.
            if (theirs is not null && (theirs.Kind == PactKind.NonAggression
                                    || theirs.Kind == PactKind.Defensive)) continue;
            var basis = PactOf(a, civ) is { } p ? $"its alliance with {c.Name} ({p.Reason})"
                      : "its bloc with " + c.Name;
            // byCiv true: each joining ally in turn calls in the side's defensive partners against
            // it.
            StartPlayerWar(side, tag, ac, byCiv: true, joinedFor: civ, basis);
            Headline(NewsKind.BlocJoin, a, civ, ac.Capital,
                $"{ac.Name} joins {c.Name}'s war against [{tag}]: {basis}");
        }
        return "";
    }

    /// <summary>
    /// Opens a war between a player side and a civ. A war the civ starts also calls in every
    /// other civ bound to that side by a defensive pact, unless it is already at war with
    /// the civ or at peace with it by pact.
    /// </summary>
    private PlayerWar StartPlayerWar(Guid side, string tag, Civ c, bool byCiv, int joinedFor, string reason)
    {
        var w = new PlayerWar { Side = side, Tag = tag, Civ = c.Id, Start = State.Tick,
            ByCiv = byCiv, JoinedFor = joinedFor, Reason = reason,
            StartFleet = c.Fleet?[0] ?? c.Military };
        State.PlayerWars.Add(w);
        if (byCiv)
        {
            foreach (var p in State.PlayerPacts.Where(p => p.Side == side && p.Kind == PactKind.Defensive
                                                     && p.Civ != c.Id).ToArray())
            {
                var ally = Living(p.Civ);
                if (ally is null || AtWar(ally.Id, c.Id) || AtPeaceByPact(ally, c)) continue;
                // When _border has no entry for the ally, it declares with an empty goal list.
                Declare(ally.Id, c.Id, _border.Length > ally.Id ? GoalOf(ally, c) : new List<int>(),
                    "its defensive alliance with [" + tag + "]", false, -1);
                Headline(NewsKind.BlocJoin, ally.Id, c.Id, ally.Capital,
                    $"{ally.Name} answers {c.Name}'s war on [{tag}]: its defensive alliance");
            }
        }
        return w;
    }

    /// <summary>The player sues; the civ may refuse (its will to stop is below the bar).</summary>
    /// <returns>"" on success, else a reason.</returns>
    public string SuePlayerPeace(Guid side, int civ)
    {
        var w = PlayerWarOf(side, civ);
        if (w == null || (Living(civ) is not { } c)) return "you are not at war with that people";
        if (State.Tick - w.Start < 1 * TicksPerDay) return c.Name + " will not hear of peace in the first day";
        var will = PeaceWillOf(c, w);
        // The civ accepts at 0.4 but only quits on its own at 0.6 (PlayerSides). From time alone,
        // 0.4 comes after 5.6 days (5.6 / 14).
        if (will < 0.4)
            return $"{c.Name} fights on (its will to stop {will:0.00}, it wants {0.4:0.00}: tire it, or bleed its fleet)";
        EndPlayerWar(w, $"[{w.Tag}] sued for peace and {c.Name} accepted");
        return "";
    }

    /// <summary>Its will to stop: worn by its own losses (fleet battles), by its citizens (strain), by time on a long war.</summary>
    public double PeaceWillOf(Civ c, PlayerWar w)
    {
        // A start fleet of about zero leaves losses at 0 rather than dividing by it.
        var losses = w.StartFleet > 1e-9 ? w.Lost / w.StartFleet : 0;
        var tired = (State.Tick - w.Start) / (14.0 * TicksPerDay);
        // The strongest of four wear terms, capped at 1. Example: day 7 gives tired 0.5, and 3 of
        // 10 ships lost gives 0.3. With lower weariness and strain the will is 0.5.
        return Math.Min(1, Math.Max(Math.Max(c.WarWeariness, losses), Math.Max(c.Strain, tired)));
    }

    private void EndPlayerWar(PlayerWar w, string why)
    {
        State.PlayerWars.Remove(w);
        // any pact between them goes; a truce stands in its place
        State.PlayerPacts.RemoveAll(p => p.Side == w.Side && p.Civ == w.Civ);
        // The truce is a NonAggression pact marked TruceReason. PlayerPactOf ignores it, but it
        // blocks ConsiderRivals and raider-den wars until PlayerSides drops it after
        // Config.TruceTicks.
        State.PlayerPacts.Add(new PlayerPact { Side = w.Side, Tag = w.Tag, Civ = w.Civ,
            Kind = PactKind.NonAggression, Since = State.Tick, Reason = TruceReason });
        var c = Living(w.Civ);
        if (c != null)
            News(NewsKind.Peace, c.Id, -1, c.Capital, $"Peace between {c.Name} and [{w.Tag}]: {why}");
    }

    /// <summary>
    /// The player-side pass: expired truces go; every living civ whose turn it is ends the
    /// player wars it has no stomach for or that ran two weeks, plans assaults for the rest,
    /// and, when it can afford a war and fights none, considers declaring on a player side.
    /// </summary>
    private void PlayerSides()
    {
        // With no wars, holdings or pacts at all, the pass ends here, and truce expiry waits with
        // it.
        if (State.PlayerWars.Count == 0 && PlayerHoldings.Count == 0 && State.PlayerPacts.Count == 0) return;
        // truces run out
        State.PlayerPacts.RemoveAll(p => p.Reason == TruceReason && State.Tick - p.Since >= Config.TruceTicks);
        // the distances to player holdings are built once, and only when a civ considers rivals
        var distReady = false;
        foreach (var c in State.Civs)
        {
            if (c.Id >= _censusCivs || !c.Alive) continue;
            if (!Turn(c)) continue;
            // ToArray because EndPlayerWar removes from State.PlayerWars during the loop.
            foreach (var w in State.PlayerWars.Where(w => w.Civ == c.Id).ToArray())
            {
                if (PeaceWillOf(c, w) >= 0.6 || State.Tick - w.Start >= 14 * TicksPerDay)
                {
                    EndPlayerWar(w, PeaceWillOf(c, w) >= 0.6
                        ? c.Name + " had no more stomach for it" : "the war ran its course");
                    continue;
                }
                // drop a stale assault plan (a day went by)
                if (w.AttackAt >= 0 && State.Tick - w.AttackAt > TicksPerDay)
                {
                    w.AttackAt = -1;
                    w.TargetSystem = -1;
                }
                if (w.AttackAt < 0) PlanAssault(c, w);
            }
            // a civ at peace with every player side that can afford a war looks for a rival;
            // a pirate only when it has a capital
            if (PlayerHoldings.Count > 0 && c.Kind != CivKind.Major
                && CanAffordWar(c) && PlayerWarsOf(c.Id) <= 0
                && (c.Kind != CivKind.Pirate || c.Capital >= 0))
            {
                // Built at most once per pass, and only if some civ gets this far. ConsiderRivals
                // reads _playerDist only after this.
                if (!distReady) { SideDistances(); distReady = true; }
                ConsiderRivals(c);
            }
        }
    }

    private void PlanAssault(Civ c, PlayerWar w)
    {
        // a civ with fewer than two warships plans no assault
        if ((c.Fleet?[0] ?? 0) < 2) return;
        // the side's nearest unprotected holding within six jumps of this civ's land
        var target = (System: -1, Body: 0u, Dist: int.MaxValue);
        foreach (var h in PlayerHoldings)
        {
            if (h.Side != w.Side || h.Protected || h.System < 0 || h.System >= Map.Count || Map.Protected[h.System]) continue;
            var d = JumpsToLand(h.System, c.Id, 6);
            // Unlike a raider den, a holding on the civ's own land (0 jumps) is a valid target
            // here.
            if (d < 0) continue;
            if (d < target.Dist || (d == target.Dist && (h.System < target.System
                || (h.System == target.System && h.Body < target.Body))))
                target = (h.System, h.Body, d);
        }
        if (target.System < 0) return;
        w.TargetSystem = target.System;
        w.TargetBody = target.Body;
        // The assault waits AttackWarningTicks, so the news below comes as a warning. AssaultsDue
        // picks it up once the tick reaches it.
        w.AttackAt = State.Tick + AttackWarningTicks;
        var mass = AssaultWarships(c);
        News(NewsKind.AssaultCalledUp, c.Id, -1, target.System,
            $"{c.Name} masses {mass:0} warships against [{w.Tag}]'s holding at {SystemName(target.System)}: the assault comes in {AttackWarningTicks * Config.TickMinutes / 60} hours");
    }

    /// <summary>
    /// The warships a civ's assault fields: 0.4 times its fleet, and
    /// never fewer than two.
    /// </summary>
    public double AssaultWarships(Civ c) => Math.Max(2, 0.4 * (c.Fleet?[0] ?? c.Military));

    /// <summary>The systems' names (the newspaper's). Empty names (a hand-built snapshot) read as the id.</summary>
    private string SystemName(int system)
    {
        var n = Map.Names;
        // A missing names array, an index past it or an empty name all read as "system N".
        return n != null && system < n.Length && n[system].Length > 0 ? n[system] : $"system {system}";
    }

    /// <summary>Jumps from <paramref name="from"/> to the nearest system <paramref name="civ"/> owns (-1 beyond reach).</summary>
    private int JumpsToLand(int from, int civ, int reach)
    {
        // Distance 0 when the start itself is owned. The search is breadth-first and returns on
        // the first owned system found, which is the shortest distance.
        if (State.Systems[from].Owner == civ) return 0;
        var seen = new HashSet<int> { from };
        var frontier = new List<int> { from };
        for (int d = 1; d <= reach && frontier.Count > 0; d++)
        {
            var next = new List<int>();
            foreach (var s in frontier)
                foreach (var n in Map.Neighbours[s])
                    if (seen.Add(n))
                    {
                        if (State.Systems[n].Owner == civ) return d;
                        next.Add(n);
                    }
            frontier = next;
        }
        return -1;
    }

    /// <summary>Jumps from each system to the nearest player holding, up to 50, into <see cref="_playerDist"/>.</summary>
    private void SideDistances()
    {
        var n = State.Systems.Length;
        _playerDist = Map.HopsFrom(PlayerHoldings.Select(h => h.System).Where(s => s < n), 50, _playerDist);
    }

    /// <summary>
    /// A civ willing to fight, whose capital a player holding can reach, declares war on the
    /// first player side that holds at least a quarter of the worlds within 50 jumps of its
    /// capital (its holdings counted against the owned systems there), unless a pact or a
    /// war with that side already stands.
    /// </summary>
    private void ConsiderRivals(Civ c)
    {
        if (c.Capital < 0 || c.Capital >= _playerDist.Length || _playerDist[c.Capital] < 0) return; // their space has wandered out of reach
        // A civ with no Personality counts as willing (1.0).
        if ((c.Personality?.Fight ?? 1.0) < 1.0) return; // a civ that won't fight won't declare either
        // the systems within 50 jumps of the capital
        var dists = new Dictionary<int, int>();
        var seen = new HashSet<int> { c.Capital };
        var queue = new List<int> { c.Capital };
        dists[c.Capital] = 0;
        for (int d = 1; d <= 50 && queue.Count > 0; d++)
        {
            var next = new List<int>();
            foreach (var s in queue)
                foreach (var n in Map.Neighbours[s])
                    if (seen.Add(n)) { dists[n] = d; next.Add(n); }
            queue = next;
        }
        int sum = 0;
        foreach (var s in dists.Keys) if (State.Systems[s].Owner >= 0) sum++;
        var owned = new SortedDictionary<Guid, (int, string)>();
        // A side with several holdings in one system counts that system once.
        var seenK = new HashSet<(Guid, int)>();
        foreach (var h in PlayerHoldings)
        {
            if (!dists.ContainsKey(h.System) || !seenK.Add((h.Side, h.System))) continue;
            // The tag kept is the one on the side's last counted holding.
            owned[h.Side] = (owned.GetValueOrDefault(h.Side).Item1 + 1, h.Tag);
        }
        // SortedDictionary walks sides in Guid order, and the return below means at most one
        // declaration per call.
        foreach (var (side, (n, tag)) in owned)
        {
            // Example: 3 holding systems against 9 owned systems gives 3 / 12 = 0.25, enough for
            // war.
            var share = (double)n / Math.Max(1, sum + n);
            if (share < 0.25) continue; // not yet a problem
            // Any pact, truces included, holds the civ back.
            if (State.PlayerPacts.Any(p => p.Side == side && p.Civ == c.Id)) continue; // they signed; pacts hold till a war ends
            if (AtWarWithSide(c.Id, side)) continue;
            var reason = $"[{tag}] holds {share:P0} of the worlds within {50} jumps of its capital";
            StartPlayerWar(side, tag, c, byCiv: true, joinedFor: -1, reason);
            News(NewsKind.WarDeclared, c.Id, -1, c.Capital, $"{c.Name} declares war on [{tag}]: {reason}");
            Why(c, "war", $"declares war on [{tag}]: {reason}", new CivMind.Input("rival share", share));
            return;
        }
    }

    /// <summary>
    /// The planned assaults whose hour has come, in the order the wars were started. The
    /// caller resolves each one and then settles it via <see cref="AssaultOver"/>.
    /// </summary>
    public IEnumerable<PlayerWar> AssaultsDue() => State.PlayerWars
        .Where(w => w.AttackAt >= 0 && w.AttackAt <= State.Tick && w.TargetSystem >= 0).ToArray();

    /// <summary>The warships an assault lost, taken proportionally off the civ's fleet and counted on the war.</summary>
    public void ReportAssaultLoss(Guid side, int civ, double warships)
    {
        var w = PlayerWarOf(side, civ);
        if (w is null || Living(civ) is not { } c || warships <= 0) return;
        // the attackers' losses: taken proportionally off the fleet
        var f = c.Fleet?[0] ?? 0;
        if (f <= 1e-9) return;
        // Clamped to the fleet: 4 lost of 10 takes 0.4 of it. 15 lost of 10 takes all of it and
        // adds 10 to Lost.
        var taken = Math.Min(f, warships);
        LoseWarships(c, taken / f);
        w.Lost += taken;
    }

    /// <summary>
    /// Settles an assault: the war's target is cleared, and a taken holding on a free,
    /// unprotected system passes to the civ.
    /// </summary>
    public void AssaultOver(Guid side, int civ, bool taken, bool systemFree)
    {
        var w = PlayerWarOf(side, civ);
        if (w is null || Living(civ) is not { } c) return;
        var sys = w.TargetSystem;
        // Cleared before the checks, so even an assault with no target leaves the war free to plan
        // again.
        w.TargetSystem = -1;
        w.AttackAt = -1;
        if (sys < 0) return;
        if (taken)
        {
            // Counted as taken even when the system does not pass to the civ.
            w.Taken++;
            if (systemFree && State.Systems[sys].Owner < 0 && !Map.Protected[sys])
            {
                // Only an unowned, unprotected system changes hands. PlayerHeld is cleared before
                // the transfer.
                State.Systems[sys].PlayerHeld = false;
                Transfer(sys, civ);
            }
            News(NewsKind.Conquest, civ, -1, sys,
                $"{c.Name} takes [{w.Tag}]'s holding at {SystemName(sys)}");
        }
        else
        {
            News(NewsKind.Conquest, civ, -1, sys,
                $"[{w.Tag}] holds {SystemName(sys)} against {c.Name}");
        }
    }

    public static readonly string[] StyleCycle = ["glint", "hush", "abyss", "raptor", "organic"];

    /// <summary>Named tick phases.</summary>
    public static readonly string[] PhaseNames =
    [
        "census", "influence", "economy", "diplomacy", "orders", "wars",
        "fronts", "rebels+colonize", "rest",
    ];

    private static readonly double[] LiveDays = [
        0,
        110,
        70,
        45,
        30,
        20,
        60,
        150,
        365,
        0,
    ];

    /// <summary>
    /// Unlike SystemName there is no fallback: Names must exist and cover the index.
    /// </summary>
    private string RawSystemName(int s) => Map.Names[s];
}
