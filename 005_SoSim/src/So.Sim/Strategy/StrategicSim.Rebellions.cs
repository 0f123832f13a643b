using System.Buffers;
using So.Sim.Traffic;

namespace So.Sim.Strategy;

// ---- Rebellions and new factions ----

public sealed partial class StrategicSim : ITrafficPurse
{
private void Rebels(ref SplitMix rng)
{
    var sys = State.Systems;
    // Running uprisings: consolidate every tick, move momentum, resolve.
    for (int k = State.Rebellions.Count - 1; k >= 0; k--)
    {
        var reb = State.Rebellions[k];
        var c = State.Civs[reb.Civ];
        // Members taken by another owner drop out of the rebellion.
        reb.Members.RemoveAll(m => sys[m].Owner != reb.Civ);
        if (reb.Members.Count == 0 || !c.Alive) { EndRebellion(k); continue; }
        double force = 0;
        // Each member adds its unrest before the raise. Unrest then climbs 0.002 per tick, capped
        // at 1.
        foreach (int m in reb.Members) { force += sys[m].Unrest; sys[m].Unrest = Math.Min(1, sys[m].Unrest + 0.002); }
        int wars = WarsOf(c.Id);
        // Wars strengthen the rebels. With 2 wars the factor is 0.5 * (1 + 1) = 1.0.
        force *= 0.5 * (1 + 0.5 * wars);
        double loyal = c.Military / Math.Max(1, Weighted(c)) * reb.Members.Count * 2.5 * (0.5 + c.Stability) / (1 + 0.5 * wars);
        // (force - loyal) / (force + loyal) lies in (-1, 1), so one tick moves momentum by at most
        // 0.012 plus noise of up to ±0.01. Without noise, getting from 0 to ±0.6 takes at least 50
        // ticks.
        reb.Momentum = Math.Clamp(reb.Momentum + 0.012 * (force - loyal) / (force + loyal + 1e-9)
            + (rng.NextDouble() - 0.5) * 0.02, -1, 1);
        // The fighting costs the garrison warships.
        if (c.Military > 0) LoseWarships(c, Math.Min(1.0, 0.002 * force / c.Military));
        long age = State.Tick - reb.Start;
        // No outcome is decided before MinRebellionTicks.
        if (age >= Config.MinRebellionTicks)
        {
            string seat = Map.Names[reb.Seat];
            if (reb.Momentum <= -0.6)
            {
                foreach (int m in reb.Members)
                {
                    sys[m].Unrest = 0.35;
                    foreach (int n in Map.Neighbours[m])
                        if (sys[n].Owner == c.Id) sys[n].Unrest = Math.Max(0, sys[n].Unrest - 0.15);
                }
                c.Stability = Math.Max(0, c.Stability - 0.05);
                News(NewsKind.Crushed, c.Id, -1, reb.Seat, c.Name + " crushes the uprising in " + seat);
                EndRebellion(k);
            }
            else if (reb.Momentum >= 0.6 && reb.Members.Count >= 2)
            {
                var faction = Breakaway(reb, ref rng);
                News(NewsKind.Breakaway, faction.Id, c.Id, reb.Seat, $"{seat} breaks away from {c.Name} as the {faction.Name}");
                EndRebellion(k);
            }
            else if (age >= Config.MaxRebellionTicks)
            {
                foreach (int m in reb.Members) sys[m].Unrest = 0.30;
                c.Tax = 0.08;
                Burn(c, c.Treasury / 10);
                News(NewsKind.Concessions, c.Id, -1, reb.Seat, c.Name + " grants concessions to the rebels of " + seat);
                EndRebellion(k);
            }
        }
    }

    // New uprisings: a pressured, unprotected member system that is not the capital.
    int civs = State.Civs.Count;
    var pressed = new int[civs];
    var hot = new int[civs];
    for (int id = 0; id < sys.Length; id++)
    {
        ref readonly var s = ref sys[id];
        if (s.Owner < 0 || s.Rebellion >= 0 || s.Unrest < Config.RebellionUnrest || Map.Protected[id] || s.PlayerHeld) continue;
        int owner = s.Owner;
        if (id == State.Civs[owner].Capital) continue;
        // The first pressed system always overwrites hot, whose default 0 is not a real candidate.
        // A strict > keeps the lower index on ties.
        if (pressed[owner]++ == 0 || s.Unrest > sys[hot[owner]].Unrest) hot[owner] = id;
    }
    for (int ci = 0; ci < civs; ci++)
    {
        if (pressed[ci] == 0) continue;
        var c = State.Civs[ci];
        // Civs with fewer than 4 systems never get new uprisings.
        if (c.Systems < 4) continue;
        int running = State.Rebellions.Count(r => r.Civ == ci);
        // The cap grows with size. 120 systems allow 1 + 2 = 3 running rebellions.
        if (running >= 1 + c.Systems / 50) continue;
        // For example, 8 or more pressed systems at strain 0.5 give 0.0004 * 8 * 2 = 0.0064 per
        // tick.
        double chance = 0.0004 * Math.Min(pressed[ci], 8) * (1 + 2 * c.Strain);   // strained empires crack sooner
        if (rng.NextDouble() >= chance) continue;
        int seat = hot[ci];
        var reb = new Rebellion { Id = State.NextRebellionId++, Civ = c.Id, Seat = seat, Start = State.Tick };
        reb.Members.Add(seat); sys[seat].Rebellion = reb.Id;
        foreach (int m in Map.Neighbours[seat])
        {
            ref var ms = ref sys[m];
            // Neighbours join only at unrest of 0.5 or more, whatever Config.RebellionUnrest is.
            if (ms.Owner != c.Id || ms.Rebellion >= 0 || ms.Unrest < 0.5
                || Map.Protected[m] || ms.PlayerHeld || m == c.Capital) continue;
            reb.Members.Add(m); ms.Rebellion = reb.Id;
        }
        State.Rebellions.Add(reb);
        News(NewsKind.Uprising, c.Id, -1, seat, "Uprising in " + Map.Names[seat] + " against " + c.Name);
    }
}

private void EndRebellion(int index)
{
    var reb = State.Rebellions[index];
    // This only clears markers that still point at this rebellion.
    foreach (int m in reb.Members) if (State.Systems[m].Rebellion == reb.Id) State.Systems[m].Rebellion = -1;
    State.Rebellions.RemoveAt(index);
}

private Civ Breakaway(Rebellion reb, ref SplitMix rng, Civ? pirateOf = null)
{
    var parent = State.Civs[reb.Civ];
    // A pirate gang takes a gang name; any other breakaway draws a fresh faction name.
    string name;
    if (pirateOf != null)
        name = So.Sim.Social.PirateEmergence.GangName(OriginOf(pirateOf), SplitMix.Mix(
            State.Seed, (ulong)State.Tick, 0x6A460000UL + (ulong)pirateOf.Id),
            new HashSet<string>(State.Civs.Select(c => c.Name), StringComparer.Ordinal));
    else
    {
        name = CivNames.Breakaway(ref rng);
        // Names are redrawn until unused. A numeric suffix appears only from the sixth attempt on.
        for (int tries = 2; State.Civs.Any(c => c.Name == name); tries++)
            name = CivNames.Breakaway(ref rng) + (tries > 5 ? " " + tries : "");
        // For these species the drawn name is discarded, and duplicates are numbered from 2.
        if (parent.Species is "ai" or "organic")
        {
            // Rebel machines are Strays, rebel gene-lines the Unshared.
            string kind = parent.Species == "ai" ? "Strays" : "Unshared";
            name = kind;
            for (int k = 2; State.Civs.Any(c => c.Name == name); k++)
                name = $"{kind} {k}";
        }
    }
    // The rebel palette is offset clear of the parent's hue.
    int hue = HueOf(parent.ColourA) + 120 + (int)(rng.Next() % 120);
    var c = AddCiv(name, parent.Species, pirateOf == null ? CivKind.Breakaway : CivKind.Pirate,
        parent.Style,
        CivNames.Colour(hue, 220), CivNames.Colour(hue + 180, 140),
        reb.Seat);
    if (pirateOf == null)
        c.Parent = parent.Id;
    else
        c.OffshootOf = pirateOf.Id;
    c.Habitat = parent.Habitat;
    c.Rebel = true;
    c.Protected = false;
    // The rebels take the parent's population and economy by their share of its systems.
    double share = (double)reb.Members.Count / Math.Max(1, parent.Systems);
    foreach (int s in reb.Members.ToArray())
    {
        Transfer(s, c.Id);
        State.Systems[s].Unrest = 0.2;
        // A pirate gang's systems keep little in the way of works.
        if (pirateOf != null) State.Systems[s].Works = Math.Min(State.Systems[s].Works,
            s == reb.Seat ? 2 : 1);
    }
    // Because of the floors of 0.5 and 0.1, the two populations together can exceed the parent's
    // old population.
    c.Population = Math.Max(0.5, parent.Population * share);
    parent.Population = Math.Max(0.1, parent.Population - c.Population);
    c.Tech = parent.Tech * 0.9;
    // Only half the system share of the economy moves to the rebels.
    SplitEconomy(parent, c, share * 0.5);
    if (c.Military < 1) GrantWarships(c, 1);
    c.Stability = 0.70;
    c.Tax = 0.1;
    c.Stage = parent.Stage;
    CivIdentity.Birth(this, c);
    SetRelation(c.Id, parent.Id, pirateOf == null ? -45 : -100);
    if (pirateOf != null && pirateOf.Id != parent.Id)     // gangs hate whoever ruled them, and their victors
        SetRelation(c.Id, pirateOf.Id, -100);
    if (pirateOf != null)
    {
        // Seed truces with the parent, the victor and every neighbour of the gang's systems.
        Rel(c.Id, parent.Id).TruceUntil = State.Tick + Config.TruceTicks;
        Rel(c.Id, pirateOf.Id).TruceUntil = State.Tick + Config.TruceTicks;
        foreach (int s in reb.Members)
            foreach (int m in Map.Neighbours[s])
            {
                int nb = State.Systems[m].Owner;
                if (nb >= 0 && nb != c.Id) Rel(c.Id, nb).TruceUntil = State.Tick + Config.TruceTicks;
            }
        // The gang's first hulls are taken from the parent's fleet, one per system.
        if (c.Fleet is { } cf && cf[0] < reb.Members.Count)
        {
            double need = reb.Members.Count - cf[0]; var parentFleet = parent.Fleet;
            double loan = parentFleet is null ? 0 : Math.Min(need, parentFleet[0]);
            if (parentFleet is not null) { parentFleet[0] -= loan; SyncMilitary(parent); }
            cf[0] += loan; SyncMilitary(c);
        }
    }
    if (pirateOf == null)
        State.ArtRequests.Add(new ArtRequest { Civ = c.Id, Tick = State.Tick,
            Brief = $"New faction {c.Name} (broke away from {parent.Name}; species "
                + $"{parent.Species}). Flies its parent's {parent.Style} hulls with "
                + $"the rebel look in code, in flag colours #{c.ColourA:X6} and "
                + $"#{c.ColourB:X6} (no new hull art); "
                + $"needs a flag, a station trim and a decal set." });
    return c;
}

private static int HueOf(uint rgb)
{
    // HSV hue 0..359, the only property the palette has to keep apart.
    int r = (int)(rgb >> 16 & 0xFF), g = (int)(rgb >> 8 & 0xFF), b = (int)(rgb & 0xFF);
    int mx = Math.Max(r, Math.Max(g, b)), mn = Math.Min(r, Math.Min(g, b));
    // A grey has no hue and counts as 0.
    if (mx == mn) return 0;
    // Integer hue. For (255, 128, 0), mx = r and 60 * 128 / 255 = 30. When g < b the result is
    // negative, which the next line wraps into 0..359.
    int h = mx == r ? 60 * (g - b) / (mx - mn) : mx == g ? 120 + 60 * (b - r) / (mx - mn) : 240 + 60 * (r - g) / (mx - mn);
    return (h + 360) % 360;
}
}

// ---- Colonies ----

public sealed partial class StrategicSim : ITrafficPurse
{
private void Colonize(ref SplitMix rng)
{
    ColonyArrivals();     // ships launched earlier land first
    foreach (var c in State.Civs)
    {
        // Civs added after the census have no candidate yet.
        if (!c.Alive || c.Enclave || c.Id >= _censusCivs) continue;
        int target = _candidate[c.Id];
        // A civ has at most one colony voyage at a time.
        if (target < 0 || State.Systems[target].Owner >= 0 || c.Expansion < 0.5 || VoyageOf(c.Id) != null) continue;
        double plan = _plan[c.Id * 5];
        // The chance is capped at 0.12 per tick, reached when plan is 2/3 or more.
        if (!CanSettle(c, target) || rng.NextDouble() >= 0.06 * Math.Min(2.0, 3.0 * plan)) continue;
        PayColonyShip(c);
        int from = -1;
        foreach (int nb in Map.Neighbours[target])
            if (State.Systems[nb].Owner == c.Id && (from < 0 || _dist[nb] < _dist[from])) from = nb;
        State.Voyages.Add(new ColonyVoyage { Civ = c.Id, From = from < 0 ? c.Capital : from, Target = target,
            Launched = State.Tick, Arrive = State.Tick + ColonyVoyageTicks });
        if (WhyLog is not null)
        {
            double worth = SettleValue(c, target) / Math.Max(1e-9, MeanValue(c));
            double mint = MintPerDay(c);
            Why(c, "settle", $"sends a colony ship to {Map.Names[target]}: worth {CivMind.F(worth, "0.0")} times its border systems, crowding {CivMind.F(c.Expansion, "0.00")}, " +
                $"upkeep {CivMind.F(mint > 0 ? UpkeepPerDay(c) / mint * 100 : 0, "0")}% of its mint",
                new CivMind.Input("settle plan", plan), new CivMind.Input("worth", CivMind.Sat(worth, 1)),
                new CivMind.Input("crowding", c.Expansion), new CivMind.Input("expand", c.Personality?.Expand ?? 1));
        }
    }
}

public ColonyVoyage? VoyageOf(int civ)
{
    foreach (var v in State.Voyages) if (v.Civ == civ) return v;
    return null;
}

private void ColonyArrivals()
{
    for (int i = 0; i < State.Voyages.Count; i++)
    {
        var v = State.Voyages[i];
        if (v.Arrive > State.Tick) continue;
        // Stepping i back keeps the next voyage from being skipped after the removal.
        State.Voyages.RemoveAt(i--);
        if (v.Civ < 0 || v.Civ >= State.Civs.Count) continue;
        var c = State.Civs[v.Civ];
        // A voyage whose civ died or whose target was taken meanwhile is removed without settling.
        if (c is null || !c.Alive || v.Target < 0 || v.Target >= State.Systems.Length
            || State.Systems[v.Target].Owner >= 0) continue;
        Settle(c, v.Target);
    }
}

private void Settle(Civ c, int target)
{
    Transfer(target, c.Id);
    var t = State.Systems[target];
    t.Unrest = 0.05; t.Prosperity = Map.Richness[target] * 0.3; t.Works = 1;
    Headline(NewsKind.Colony, c.Id, -1, target, c.Name + " settles " + Map.Names[target]);
    // Settling costs 3% of population, never dropping it below 0.1.
    c.Population = Math.Max(0.1, c.Population * 0.97);
    Grabbed(c.Id, target, 0.2, -1);
}
}

// ---- Milestones, celebrities, peoples, and new species ----

public sealed partial class StrategicSim : ITrafficPurse
{
private void Milestones()
{
    foreach (var c in State.Civs)
    {
        if (!c.Alive) continue;
        if (c.Systems == 0 && !c.Protected && !c.Enclave)
        {
            c.Alive = false;
            Burn(c, c.Treasury);
            // A fallen civ's wars and pacts end with it.
            for (int w = State.Wars.Count - 1; w >= 0; w--)
                if (State.Wars[w].A == c.Id || State.Wars[w].B == c.Id) EndWar(w);
            // The pacts are copied first, so Unsign can change State.Pacts during the loop.
            foreach (var p in State.Pacts.Where(p => p.A == c.Id || p.B == c.Id).ToArray()) Unsign(p);
            News(NewsKind.Fallen, c.Id, -1, c.Capital, c.Name + " has fallen");
            continue;
        }
        double share = Share(c);
        // Hysteresis: status is gained at SuperpowerShare with tech 2 and lost only below 60% of
        // it. At a share of 0.2 it is lost below 0.12.
        if (!c.Superpower && share >= Config.SuperpowerShare && c.Tech >= 2) { c.Superpower = true; News(NewsKind.Superpower, c.Id, -1, c.Capital, c.Name + " rises as a great power"); }
        else if (c.Superpower && share < Config.SuperpowerShare * 0.6) c.Superpower = false;
        // Milestones are reported only at these exact counts and only once each, since Milestone
        // never goes down.
        if (c.Systems is 10 or 25 or 50 or 100 && c.Milestone < c.Systems)
        { c.Milestone = c.Systems; News(NewsKind.Milestone, c.Id, -1, -1, $"{c.Name} now holds {c.Systems} systems"); }
    }
}

private void Celebrities()
{
    foreach (var cs in State.Celebrities)
    {
        int at = cs.StopAt(State.Tick);
        // Reports only on the tick the stop changes, not while the celebrity stays there.
        if (at < 0 || at == cs.StopAt(State.Tick - 1)) continue;
        if (cs.Kind == CelebrityKind.Racer)
        {
            // lap counts completed laps. With a 60-tick lap and a 240-tick day the news comes
            // every 4th lap. A lap longer than a day makes the divisor 1, so every lap is
            // reported.
            long lap = State.Tick / Math.Max(1, cs.StopTicks * cs.Route.Length);
            if (at == cs.Route[0] && lap % Math.Max(1, TicksPerDay / Math.Max(1, cs.StopTicks * cs.Route.Length)) == 0)
                News(NewsKind.Celebrity, cs.Civ, -1, at, $"The {cs.Name} crosses the line at {Map.Names[at]}, flown by {cs.Owner}'s pilot; the books are open on the next lap");
        }
        else News(NewsKind.Celebrity, cs.Civ, -1, at, $"The {cs.Name} arrives at {Map.Names[at]} with {cs.Escorts} escorts");
    }
}

private void Peoples()
{
    List<NativePeople>? newlyLevel6 = null;   // threshold arrivals this pass, in list order
    foreach (var p in State.Peoples)
    {
        if (p.Civ >= 0 || p.Absorbed || p.Frozen) continue;        // only developing peoples
        if (p.RuledBy >= 0 && State.Civs[p.RuledBy].Alive) continue;   // a living ruler holds it back
        if (p.Stage >= 7) continue;                                // awakened ones run their own economy
        if (p.LockStage > 0 && State.Tick >= p.LockUntil) LiftLock(p);
        // Patrons speed development; peoples not yet awakened develop slowly.
        double access = (p.Patrons > 0 ? So.Sim.History.DevelopingWorlds.PatronPace(p.Patrons) : 1.0)
            * (p.Awakened ? 1.0 : 0.1);
        // Without patrons, a people not yet awakened runs at 0.1 pace, so a stage takes ten times
        // LiveDays * Pace days.
        p.Progress += access / (LiveDays[p.Stage] * p.Pace * TicksPerDay);
        if (p.Progress < 1) continue;
        // A lock holds progress at 1 without advancing the stage.
        if (p.LockStage > 0 && p.Stage >= p.LockStage) { p.Progress = 1; continue; }   // locked at the cap
        if (p.Stage == 6)                                          // threshold: flies only if uncontested
        {
            p.Progress = 1;
            // Set only once, this threshold arrival time is the queue order key.
            if (p.ThresholdSince < 0) p.ThresholdSince = State.Tick;
            // A people whose system is owned waits at stage 6 without queueing.
            if (OwnerOf(p.System) < 0)
                (newlyLevel6 ??= []).Add(p);
            continue;
        }
        p.Stage++; p.Progress = 0;
    }
    // At most one people takes to space per week, picked by threshold precedence.
    if (newlyLevel6 is null || State.Tick - State.LastAwakening < AwakeningQuotaDays * TicksPerDay) return;
    var first = NextOffThreshold(newlyLevel6, State.UntouchedSince);
    // The counter of non-untouched awakenings resets whenever an untouched people goes. This feeds
    // the rule in NextOffThreshold.
    State.UntouchedSince = ThresholdRank(first) == 3 ? 0 : State.UntouchedSince + 1;
    Awakening(first);
}

// Threshold precedence, lowest first: patroned, awakened, bordering a living civ, untouched.
public int ThresholdRank(NativePeople p)
{
    if (p.Patrons > 0) return 0;
    if (p.Awakened) return 1;
    if (p.System >= 0 && p.System < Map.Count)
        foreach (int n in Map.Neighbours[p.System])
        {
            int o = OwnerOf(n);
            if (o >= 0 && State.Civs[o].Alive) return 2;
        }
    return 3;
}

public NativePeople? NextOffThreshold(System.Collections.Generic.IReadOnlyList<NativePeople> waiting, int sinceUntouched)
{
    // Ties go to the earlier ThresholdSince, then to the lower SpeciesId, so picks are
    // deterministic.
    bool Earlier(NativePeople a, NativePeople b) => a.ThresholdSince < b.ThresholdSince
        || (a.ThresholdSince == b.ThresholdSince && a.SpeciesId < b.SpeciesId);
    NativePeople? best = null, bestUntouched = null;
    foreach (var p in waiting)
    {
        int rank = ThresholdRank(p);
        if (rank == 3 && (bestUntouched is null || Earlier(p, bestUntouched))) bestUntouched = p;
        if (best is null || rank < ThresholdRank(best) || (rank == ThresholdRank(best) && Earlier(p, best))) best = p;
    }
    // After three others, an untouched people goes first.
    return bestUntouched is not null && sinceUntouched >= 3 ? bestUntouched : best;
}

// The order the pass above would clear the waiting peoples in.
public System.Collections.Generic.IReadOnlyList<NativePeople> ThresholdQueue()
{
    var waiting = State.Peoples.Where(p => p.Civ < 0 && p.Stage == 6 && p.Progress >= 1
        && p.ThresholdSince >= 0 && OwnerOf(p.System) < 0).ToList();
    var order = new System.Collections.Generic.List<NativePeople>();
    int since = State.UntouchedSince;
    // This replays the picks with a local counter, ignoring the weekly quota and leaving State
    // unchanged.
    while (waiting.Count > 0)
    {
        var next = NextOffThreshold(waiting, since)!;
        since = ThresholdRank(next) == 3 ? 0 : since + 1;
        order.Add(next);
        waiting.Remove(next);
    }
    return order;
}

// Awaken a named people, or else the next in the threshold queue, or else the
// most developed free people.
public Civ? ForceAwakening(int speciesId = 0)
{
    bool Free(NativePeople x) => x.Civ < 0 && !x.Absorbed && x.Stage < 7
        && x.System >= 0 && x.System < Map.Count && OwnerOf(x.System) < 0;
    var p = speciesId > 0 ? PeopleOf(speciesId)
        : (ThresholdQueue().FirstOrDefault()
            ?? State.Peoples.Where(Free).OrderByDescending(x => x.Stage).ThenBy(x => x.SpeciesId).FirstOrDefault());
    if (p is null || !Free(p)) return null;
    // Awakening also sets LastAwakening, so a forced awakening uses up the weekly quota.
    p.Stage = 6; p.Progress = 1; Awakening(p);
    return State.Civs[p.Civ];
}

// Break a system away from its owner at once, with the same constraints Rebels
// enforces: an owned system that is not a capital, not protected, not held by the
// player and not already in a rebellion. Its eligible neighbours go with it.
public Civ? ForceBreakaway(int system)
{
    if (system < 0 || system >= Map.Count) return null;
    var scell = State.Systems[system];
    if (scell is null || scell.Owner < 0 || Map.Protected[system] || scell.PlayerHeld || scell.Rebellion >= 0)
        return null;
    var parent = State.Civs[scell.Owner];
    if (!parent.Alive || parent.Capital == system) return null;
    var reb = new Rebellion
    {
        Id = State.NextRebellionId++, Civ = parent.Id, Seat = system,
        Start = State.Tick, Momentum = 1,
    };
    reb.Members.Add(system);
    foreach (int nb in Map.Neighbours[system])
    {
        var ns = State.Systems[nb];
        if (ns is null) continue;
        if (ns.Rebellion >= 0 || ns.PlayerHeld || ns.Owner != parent.Id || nb == parent.Capital
            || Map.Protected[nb]) continue;
        reb.Members.Add(nb);
    }
    // The generator is seeded from seed, tick and system, so the same call on the same tick gives
    // the same name and colours.
    var rng = new SplitMix(SplitMix.Mix(State.Seed, (ulong)State.Tick, 0x42565241UL + (ulong)system));
    var c = Breakaway(reb, ref rng);
    News(NewsKind.Breakaway, c.Id, parent.Id, system,
        $"{Map.Names[system]} breaks away from {parent.Name} as the {c.Name}");
    return c;
}
}

// ---- Peoples, awakening, staged polities ----

public sealed partial class StrategicSim : ITrafficPurse
{
private void Awakening(NativePeople p)
{
    // A people that reaches space becomes a minor civ on its home system.
    p.Stage = 7; p.Progress = 0;
    State.LastAwakening = State.Tick;
    var c = AddCiv(p.Name, p.Name, CivKind.Minor, p.Style, p.ColourA, p.ColourB, p.System);
    c.SpeciesId = p.SpeciesId;
    c.Habitat = p.Habitat;
    c.Population = 1; c.Tech = 0.5;                   // a first off-world people: tiny, inward
    StartEconomy(c, 0);
    c.Stage = 7;
    CivIdentity.Birth(this, c);
    Transfer(p.System, c.Id);
    State.Systems[p.System].Works = Math.Max(State.Systems[p.System].Works, 2);
    p.Civ = c.Id;
    News(NewsKind.Awakening, c.Id, -1, p.System, "A new people takes to space at " + Map.Names[p.System]);
    // Request art for the new species' crude first hull.
    State.ArtRequests.Add(new ArtRequest { Civ = c.Id, Tick = State.Tick, Kind = "species_hull",
        SpeciesId = p.SpeciesId, Species = p.Name, Hull = "workboat", Role = "orbital utility",
        Brief = $"{p.Name} reached orbit: a crude first hull (T0–T1). {p.Dna}" });
}

// Young civs advance from stage 7 to 8 and from 8 to 9. Each month at most three
// spacefarers and one power may rise, contacted civs and earlier claimants first.
private void Stages()
{
    long month = State.Tick / (QuotaMonthDays * TicksPerDay);
    // The monthly quotas reset on the first tick of a new month.
    if (month != State.QuotaMonth) { State.QuotaMonth = month; State.SpacefarersThisMonth = 0; State.PowersThisMonth = 0; }
    List<Civ>? due = null;
    foreach (var c in State.Civs)
    {
        if (!c.Alive || c.Stage is not (7 or 8)) continue;
        // A stage lasts at least its minimum length.
        if (c.StageProgress < 1)
        {
            // A stage takes at least LiveDays[Stage] days.
            c.StageProgress = Math.Min(1, c.StageProgress + 1.0 / (LiveDays[c.Stage] * TicksPerDay));
            if (c.StageProgress < 1) continue;
        }
        if (c.Stage == 7 && c.StageReadySince < 0)
        {
            // Adding the id staggers the civs' daily rolls across the day.
            if ((State.Tick + c.Id) % TicksPerDay != 0) continue;          // one roll per civ per day
            double accrual = InsightPerDay * (Contacted(c) ? InsightContact : 1.0)
                * (c.Capital >= 0 && c.Capital < Map.Count && Map.Interest[c.Capital] > 0 ? 2.0 : 1.0);
            // Shifting right by 11 keeps 53 bits, the width of a double's mantissa, and the
            // constant is 2^-53, so the draw is uniform in [0, 1). Accrual is therefore a per-day
            // chance that the civ becomes ready.
            if ((SplitMix.Mix(State.Seed, (ulong)State.Tick, 0x1A510000UL + (ulong)c.Id) >> 11)
                * 1.1102230246251565E-16 >= accrual) continue;         // a uniform draw in [0, 1)
            c.StageReadySince = State.Tick;
        }
        if (c.Stage == 8)
        {
            // Falling below SettledForPower clears the ready time, so the civ loses its
            // precedence.
            if (c.Systems < SettledForPower) { c.StageReadySince = -1; continue; }
            if (c.StageReadySince < 0) c.StageReadySince = State.Tick;
        }
        (due ??= []).Add(c);
    }
    if (due is null) return;
    // Contacted civs go first, then the earliest ready, then the lowest id. Civs turned away by
    // the quota keep StageReadySince for the next month.
    foreach (var c in due.OrderBy(c => Contacted(c) ? 0 : 1).ThenBy(c => c.StageReadySince).ThenBy(c => c.Id))
    {
        // This uses continue rather than break because the other stage's quota may still have
        // room.
        if (c.Stage == 7 ? State.SpacefarersThisMonth >= SpacefarersPerMonth : State.PowersThisMonth >= PowersPerMonth) continue;
        if (c.Stage == 7) State.SpacefarersThisMonth++; else State.PowersThisMonth++;
        c.Stage++; c.StageProgress = 0; c.StageReadySince = -1;
        string seat = c.Capital >= 0 && c.Capital < Map.Count ? " out of " + Map.Names[c.Capital] : "";
        News(NewsKind.Spacefarers, c.Id, -1, c.Capital,
            c.Stage == 8 ? $"Ships of {c.Name} make their first jump{seat}: a new spacefaring people" : $"{c.Name} now holds {c.Systems} systems and rises as a minor power");
        // Request art for the designs the new stage unlocks, or a generic warship if none.
        var designs = c.SpeciesId > 0 && History?.SpeciesOf(c.SpeciesId) is { } species
            ? MinorDesigns.UnlockedAt(species, State.Seed, (So.Sim.History.Stage)Math.Min(c.Stage, 9)).ToList()
            : new List<DesignSeed>();
        if (designs.Count == 0)
            State.ArtRequests.Add(new ArtRequest { Civ = c.Id, Tick = State.Tick, Kind = "species_hull",
                SpeciesId = c.SpeciesId, Species = c.Name, Hull = c.Stage == 8 ? "frigate" : "destroyer", Role = "warship",
                Brief = $"{c.Name} reached S{c.Stage}: its ships may now be built to T{(c.Stage == 8 ? 3 : 4)}. A request only: it flies its family's hulls in its own colours meanwhile." });
        foreach (var seed in designs)
            State.ArtRequests.Add(new ArtRequest { Civ = c.Id, Tick = State.Tick, Kind = "species_hull",
                SpeciesId = c.SpeciesId, Species = c.Name, Hull = seed.Class, Role = seed.Frame,
                Brief = $"{c.Name} reached S{c.Stage}: the {seed.Name} ({seed.Frame}, {seed.Class.Replace('_', ' ')}, T{seed.Tier}; traits {string.Join(", ", seed.Traits)}) is unlocked. A request only: it flies its family's hulls in its own colours meanwhile." });
    }
}

private bool Contacted(Civ c)
{
    // An awakened people, or a living neighbour at the capital, counts as contact.
    if (c.SpeciesId > 0) { var people = PeopleOf(c.SpeciesId); if (people is not null && people.Awakened) return true; }
    if (c.Capital < 0 || c.Capital >= Map.Count) return false;
    foreach (int nb in Map.Neighbours[c.Capital])
    {
        int o = OwnerOf(nb);
        if (o >= 0 && o != c.Id && State.Civs[o].Alive) return true;
    }
    return false;
}
}
