/*
 * Turns a generated galaxy and its history record into a populated strategic simulation. Map
 * builds per-system names, jump neighbours, richness, core flags and heritage. Build then adds
 * civs in a fixed order: Sol, each web's aligned and pirate powers, plan gangs, spacefaring
 * species, independents, native peoples and origin civs. Most grants check OwnerOf first, so
 * earlier claimants keep contested systems. Build then settles, sets tech and relations, and adds
 * celebrity ships and art requests. All random draws come from one SplitMix stream derived from
 * the galaxy seed and passed by ref, so reordering any step changes the generated world.
 */
namespace So.Sim.Strategy;

using System;
using System.Collections.Generic;
using System.Linq;
using So.Sim.History;
using So.Sim.Social;
using So.Sim.World;

/// <summary>
/// Builds the strategic layer for a generated galaxy: Sol, each web's aligned and pirate powers,
/// gangs, independents, the spacefaring societies and native peoples of the history, the origin
/// civilisations, celebrity ships and art requests. Its decisions are ordered collections and
/// the shared seeded stream.
/// </summary>
public static class LaunchStrategy {
    public const int Sol = 0;
    public const int League = 1;
    public const int Tithers = 2;
    /// <summary>
    /// Maximum lane hops between a stellar remnant and a native people's home for the people to be
    /// stage-locked.
    /// </summary>
    public const int LockReach = 3;
    /// <summary>
    /// Lock length bounds in days, both inclusive; ScheduleStageLocks draws from the 121 values
    /// between them.
    /// </summary>
    public const int LockMinDays = 180;
    public const int LockMaxDays = 300;
    /// <summary>
    /// Route stop durations in ticks: racers stop briefly, while royal barges and the AI procession
    /// use the longer value.
    /// </summary>
    public const int RacerStopTicks = 3;
    public const int BargeStopTicks = 72;

    /// <summary>
    /// Suffixes for advanced species' names; CivName picks one by CultureSeed modulo the array
    /// length.
    /// </summary>
    private static readonly string[] Polities = { "Reach", "Concord", "Hegemony", "Dominion", "Sphere", "Communion", "Throng", "Choir" };

    /// <summary>
    /// Maps a species' Society text to the owner named on its royal barge; only these exact strings
    /// (ordinal match) produce barges.
    /// </summary>
    private static readonly Dictionary<string, string> Royals = new(StringComparer.Ordinal) {
        ["an elected monarchy"] = "the elected crown",
        ["a priestly bureaucracy"] = "the high office",
        ["a hive of castes"] = "a brood-mother and her guard",
        ["clan councils"] = "the clan elders",
    };

    /// <summary>
    /// Each array is indexed by system id up to AllCount, so frontier and origin-region systems are
    /// included, not just galaxy.Systems.
    /// </summary>
    public static StrategicMap Map(Galaxy galaxy, HistoryRecord? history = null) {
        int count = galaxy.AllCount;
        string[] names = new string[count];
        int[][] neighbours = new int[count][];
        double[] richness = new double[count];
        bool[] core = new bool[count];
        SystemYield[] yields = SystemYield.Of(galaxy);
        for (uint s = 0; s < count; s++) {
            // A system Locate cannot place still gets a name, so later string building never sees
            // null.
            names[s] = galaxy.Locate(s)?.Item1 ?? "?";
            neighbours[s] = galaxy.JumpNeighbours(s).Select(x => (int)x).ToArray();
            richness[s] = SystemYield.RichnessOf(yields[s]);
            // A system in an origin region takes the region's core rule; outside regions, only
            // non-frontier systems are core, and frontier ones stay false.
            OriginRegion? region = galaxy.RegionOf(s);
            if (region is not null) {
                core[s] = region.IsCore(s);
            } else if (!galaxy.IsFrontier(s)) {
                core[s] = true;
            }
        }
        // Each history site adds 0.25 heritage to its system, capped at 1, so four or more sites
        // saturate it; sites with out-of-range system ids are ignored.
        double[] heritage = new double[count];
        if (history is not null) {
            foreach (HistorySite site in history.Sites) {
                if (site.System < count) {
                    heritage[site.System] = Math.Min(1d, heritage[site.System] + 0.25);
                }
            }
        }
        return new StrategicMap(names, neighbours, richness, core, heritage, yields);
    }

    /// <summary>
    /// Freezes the development stage of native peoples near dangerous stellar remnants for a seeded
    /// number of days.
    /// </summary>
    public static void ScheduleStageLocks(StrategicSim sim, Galaxy galaxy, ulong seed) {
        // The flag is set before any work, so a galaxy with no remnants or no eligible peoples is
        // still never rescheduled.
        if (sim.State.LocksScheduled) return;
        sim.State.LocksScheduled = true;
        List<(int Source, string Event)> sources = new();
        foreach (FrontierNode node in galaxy.Frontier.Nodes) {
            if (node.Remnant == "microquasar") {
                sources.Add(((int)node.Id, "the Sweep"));
            } else if (node.Remnant == "magnetar") {
                sources.Add(((int)node.Id, "the Great Flare"));
            } else if (node.Remnant == "pulsar") {
                sources.Add(((int)node.Id, "the Beam"));
            }
        }
        if (sources.Count == 0) return;
        foreach (NativePeople people in sim.State.Peoples) {
            // Only free, unruled peoples at stages 4 to 6 can be locked.
            if (people.Absorbed || people.RuledBy >= 0 || people.Stage < 4 || people.Stage > 6) continue;
            // Sources are tried in ascending system id and the first within LockReach wins, not
            // necessarily the closest remnant.
            foreach ((int source, string name) in sources.OrderBy(x => x.Source)) {
                if (Lanes(sim.Map, source, people.System, LockReach) >= 0) {
                    // The mix is keyed on species id, so a species always gets the same length for
                    // a given seed. For example, a mix value leaving 40 modulo 121 gives 220 days.
                    int days = LockMinDays + (int)(SplitMix.Mix(seed, (ulong)people.SpeciesId, 4292ul) % (ulong)(LockMaxDays - LockMinDays + 1));
                    people.LockStage = people.Stage;
                    people.LockUntil = sim.Tick + days * sim.TicksPerDay;
                    people.LockEvent = name;
                    people.LockSource = source;
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Breadth-first search over the map's lanes; returns the hop count to the target, 0 when it is
    /// the start, or -1 if it lies beyond reach.
    /// </summary>
    private static int Lanes(StrategicMap map, int from, int to, int reach) {
        if (from == to) return 0;
        HashSet<int> seen = new() { from };
        List<int> frontier = new() { from };
        for (int hops = 1; hops <= reach; hops++) {
            List<int> next = new();
            foreach (int s in frontier) {
                foreach (int n in map.Neighbours[s]) {
                    if (n == to) return hops;
                    if (seen.Add(n)) next.Add(n);
                }
            }
            frontier = next;
        }
        return -1;
    }

    public static StrategicSim Build(Galaxy galaxy, HistoryRecord history, StrategicConfig? config = null) {
        StrategicMap map = Map(galaxy, history);
        // A fixed salt separates the strategic stream from other uses of the galaxy seed; the same
        // derived seed also drives stage locks.
        ulong seed = SplitMix.Mix(galaxy.Seed, 91621622371397ul, 0ul);
        StrategicSim sim = new StrategicSim(map, StrategicSim.Empty(map, seed), config) { History = history };
        SplitMix rng = new SplitMix(seed);
        Dictionary<string, List<int>> held = HolderSystems(galaxy);
        Civ sol = sim.AddCiv("Sol", "human", CivKind.Major, "sol", 4886754u, 15921906u, 0);
        // Every index below galaxy.Systems.Count goes to Sol without an ownership check, ahead of
        // any other claimant.
        for (int s = 0; s < galaxy.Systems.Count; s++) {
            sim.Grant(s, sol.Id);
        }
        // Sol-labelled systems outside that range are added only if still unowned.
        if (held.TryGetValue("Sol", out List<int>? solSystems)) {
            foreach (int s in solSystems) {
                if (sim.OwnerOf(s) < 0) sim.Grant(s, sol.Id);
            }
        }

        List<(Civ? Aligned, Civ? Pirates, string Origin)> webs = new();
        for (int web = 0; web < galaxy.Webs; web++) {
            // Web 0 is always Sol's; web n maps to Origins[n - 1]. First throws if an origin has
            // no aligned holder listed in Holders.Known.
            string origin = web == 0 ? "sol" : galaxy.Origins[web - 1].Origin;
            bool solWeb = origin == "sol";
            bool ai = origin == "ai";
            string species = solWeb ? "human" : origin;
            string alignedName = Holders.Known.First(h => h.Role == HolderRole.Aligned && h.People == origin).Name;
            PiratePower power = PiratePowers.OfOrigin(origin);
            Civ? aligned = null;
            Civ? pirates = null;
            // Aligned and pirate civs are created only when their holder name actually labels
            // systems in this galaxy.
            if (held.TryGetValue(alignedName, out List<int>? alignedSystems)) {
                aligned = solWeb
                    ? sim.AddCiv(alignedName, species, CivKind.Minor, "league", 6273144u, 15260072u, -1)
                    : sim.AddCiv(alignedName, species, CivKind.Minor, origin, ai ? 13223098u : 8018572u, ai ? 7300040u : 14262346u, -1);
                foreach (int s in alignedSystems) {
                    if (sim.OwnerOf(s) < 0) sim.Grant(s, aligned.Id);
                }
            }
            if (held.TryGetValue(power.Holder, out List<int>? pirateSystems)) {
                pirates = solWeb
                    ? sim.AddCiv(power.Holder, species, CivKind.Pirate, "tither", 12597547u, 1842204u, -1)
                    : sim.AddCiv(power.Holder, species, CivKind.Pirate, power.HullFamily, ai ? 9323693u : 1482885u, 1842204u, -1);
                pirates.PiratePower = true;
                foreach (int s in pirateSystems) {
                    if (sim.OwnerOf(s) < 0) sim.Grant(s, pirates.Id);
                }
            }
            if (aligned is not null) {
                // Capital selects the highest score, so negating Band picks the lowest-band owned
                // system, with ties going to the lowest system id.
                aligned.Capital = Capital(sim, aligned.Id, s => -Band(s));
            }
            if (pirates is not null) {
                Civ pirateCiv = pirates;
                // The planned pirate seat is used only if the pirates actually ended up owning it;
                // otherwise the owned system with the most pirate-owned neighbours becomes
                // capital.
                uint? seat = galaxy.Plan?.Pin(power.Seat);
                pirates.Capital = seat.HasValue && sim.OwnerOf((int)seat.Value) == pirates.Id
                    ? (int)seat.Value
                    : Capital(sim, pirates.Id, s => map.Neighbours[s].Count(n => sim.OwnerOf(n) == pirateCiv.Id));
            }
            // Protected capitals are flagged both on the civ and in the map before Split runs, so
            // the capital stays in the group that remains with the parent.
            foreach (Civ? civ in new[] { aligned, pirates }) {
                if (civ is not null && civ.Capital >= 0) {
                    civ.ProtectedCapital = true;
                    map.Protected[civ.Capital] = true;
                }
            }
            if (aligned is not null) {
                // Large powers are cut into contiguous pieces of up to 30 systems, each named from
                // a random word plus the parent's suffix.
                Split(sim, aligned, 30, ref rng, w => solWeb ? w + " League" : w + " " + alignedName);
            }
            if (pirates is not null) {
                Split(sim, pirates, 30, ref rng, w => w + " " + power.Holder);
            }
            webs.Add((aligned, pirates, origin));
        }

        List<(Civ Gang, string? People)> gangs = new();
        GalaxyPlan? plan = galaxy.Plan;
        if (plan is not null) {
            foreach (string holder in plan.Holders) {
                HolderInfo? info = Holders.Of(holder);
                if (info is not null && info.Role == HolderRole.Gang && held.TryGetValue(holder, out List<int>? gangSystems)) {
                    // The web, and so the default people, is taken from the gang's lowest-numbered
                    // system, since HolderSystems sorts each list.
                    int web = galaxy.WebOf((uint)gangSystems[0]);
                    string people = info.People ?? (web == 0 ? "sol" : galaxy.Origins[web - 1].Origin);
                    // Gang colour is a random hue shift of a fixed base, which consumes rng draws
                    // in plan order.
                    Civ gang = sim.AddCiv(holder, people == "sol" ? "human" : people, CivKind.Pirate, people, CivNames.Colour(HueShift(12597547u, ref rng), 220), 1842204u, -1);
                    gang.Rebel = true;
                    if (info.Book is string book) gang.Faction = book;
                    foreach (int s in gangSystems) {
                        if (sim.OwnerOf(s) < 0) sim.Grant(s, gang.Id);
                    }
                    gang.Capital = Capital(sim, gang.Id, s => map.Neighbours[s].Count(n => sim.OwnerOf(n) == gang.Id));
                    gangs.Add((gang, info.People));
                }
            }
        }

        Dictionary<int, int> civOfSpecies = new();
        foreach (HistorySpecies sp in history.Species.Where(s => s.Spacefaring)) {
            Civ civ = sim.AddCiv(CivName(sp), sp.Nickname, CivKind.Minor, sp.Dna.Style, sp.Dna.Palette.ElementAtOrDefault(0), sp.Dna.Palette.ElementAtOrDefault(1), sp.Home);
            civ.SpeciesId = sp.Id;
            civ.Habitat = (byte)sp.Habitat;
            civOfSpecies[sp.Id] = civ.Id;
            IEnumerable<int> claim;
            // Species below Spacefaring claim only their home; the rest claim home plus sphere,
            // with duplicates removed.
            if (sp.Stage < Stage.Spacefaring) {
                claim = [sp.Home];
            } else {
                claim = sp.Sphere.Prepend(sp.Home).Distinct();
            }
            foreach (int s in claim) {
                // Without a plan, only frontier systems can be claimed; with one, only open space.
                bool open = galaxy.Plan is null ? galaxy.IsFrontier((uint)s) : galaxy.IsOpenSpace((uint)s);
                if (open && sim.OwnerOf(s) < 0) sim.Grant(s, civ.Id);
            }
            // When another civ already holds the home, the capital moves to the first claimed
            // system this civ owns. If it owns none, it stays on the occupied home.
            if (sim.OwnerOf(sp.Home) != civ.Id) {
                civ.Capital = claim.FirstOrDefault(x => sim.OwnerOf(x) == civ.Id, sp.Home);
            }
        }

        // Each unowned Independent system seeds one civ, which floods through connected unowned
        // Independent systems. Later starts already absorbed by such a fill are skipped.
        if (galaxy.Plan is not null && held.TryGetValue("Independent", out List<int>? independents)) {
            foreach (int start in independents) {
                if (sim.OwnerOf(start) < 0) {
                    int web = galaxy.WebOf((uint)start);
                    string origin = web == 0 ? "sol" : galaxy.Origins[web - 1].Origin;
                    Civ locals = sim.AddCiv("", origin == "sol" ? "human" : origin, CivKind.Minor, origin == "sol" ? "independent" : origin, CivNames.Colour(HueShift(9080728u, ref rng), 220), 14211288u, -1);
                    Queue<int> queue = new Queue<int>([start]);
                    sim.Grant(start, locals.Id);
                    while (queue.Count > 0) {
                        foreach (int n in map.Neighbours[queue.Dequeue()]) {
                            if (sim.OwnerOf(n) < 0 && Holders.At(galaxy, (uint)n) == "Independent") {
                                sim.Grant(n, locals.Id);
                                queue.Enqueue(n);
                            }
                        }
                    }
                    locals.Capital = Capital(sim, locals.Id, s => map.Neighbours[s].Count(n => sim.OwnerOf(n) == locals.Id));
                    // Independents are added with an empty name and named after their capital once
                    // it is known.
                    locals.Name = map.Names[locals.Capital] + " Independents";
                    Split(sim, locals, 30, ref rng, w => w + " Independents");
                }
            }
        }

        // Living species that never reached space become native peoples rather than civs.
        foreach (HistorySpecies sp in history.Species.Where(s => s.Living && !s.Spacefaring)) {
            // An absorbed people's ruler is the first spacefaring species whose sphere includes
            // its home; RuledBy is that species' civ id, or -1.
            HistorySpecies? ruler = sp.Status == SpeciesStatus.Absorbed
                ? history.Species.FirstOrDefault(o => o.Sphere.Contains(sp.Home) && o.Spacefaring)
                : null;
            sim.State.Peoples.Add(new NativePeople {
                SpeciesId = sp.Id,
                Name = CivName(sp),
                System = sp.Home,
                Stage = (byte)sp.Stage,
                Absorbed = sp.Status == SpeciesStatus.Absorbed,
                RuledBy = ruler is not null && civOfSpecies.TryGetValue(ruler.Id, out int rulerCiv) ? rulerCiv : -1,
                Pace = 0.6 + 0.8 * (SplitMix.Mix(sp.CultureSeed, 39630ul, 0ul) % 1000ul) / 1000d,
                Style = sp.Dna.Style,
                ColourA = sp.Dna.Palette.ElementAtOrDefault(0),
                ColourB = sp.Dna.Palette.ElementAtOrDefault(1),
                Dna = DnaSummary(sp),
                Habitat = (byte)sp.Habitat,
            });
        }
        // Must follow the Peoples list being filled, since it only walks that list, and its
        // once-only flag makes any later call a no-op.
        ScheduleStageLocks(sim, galaxy, seed);

        List<Civ> origins = new();
        foreach (OriginRegion region in galaxy.Origins) {
            bool ai = region.Origin == "ai";
            // Each origin region becomes a major civ with its capital set at creation.
            Civ civ = sim.AddCiv(region.Holder, region.Origin, CivKind.Major, region.Origin, ai ? 15328991u : 5978734u, ai ? 9403391u : 16758087u, (int)region.CapitalId);
            foreach (StarSystem system in region.Systems) {
                // Holder-labelled and core systems are granted without an ownership check, unlike
                // most earlier claims.
                if (system.Faction == region.Holder || region.IsCore(system.Id)) {
                    sim.Grant((int)system.Id, civ.Id);
                }
            }
            origins.Add(civ);
        }
        // Settle runs only after every territorial grant is made.
        sim.Settle();

        foreach (Civ civ in sim.Civs) {
            // A SpeciesId of zero or below marks civs not tied to a history species. Orbital
            // species get tech 0.5, Spacefaring 1, and any other stage 1.6.
            if (civ.SpeciesId > 0) {
                HistorySpecies? sp = history.SpeciesOf(civ.SpeciesId);
                if (sp is not null) {
                    civ.Tech = sp.Stage switch {
                        Stage.Orbital => 0.5,
                        Stage.Spacefaring => 1d,
                        _ => 1.6,
                    };
                }
            }
        }
        // Sol gets a random relation between 5 and 15 with every civ from id 3 on, drawing rng
        // once per civ in id order.
        for (int id = 3; id < sim.Civs.Count; id++) {
            sim.SetRelation(sol.Id, id, 5d + 10d * rng.NextDouble());
        }
        // History-derived relations only involve species civs, so they do not overwrite the Sol
        // values just set.
        SeedHistoricRelations(sim, history, civOfSpecies);

        // Aligned civs and their split-off parts join their web's patron at +30. Pirates and their
        // parts become its hostile offshoots at -100 with the patron and -70 with each aligned
        // civ.
        foreach ((Civ? aligned, Civ? pirates, string origin) in webs) {
            Civ patron = OriginFor(origin);
            List<Civ> alignedCivs = aligned is null ? new() : sim.Civs.Where(c => c.Id == aligned.Id || c.Parent == aligned.Id).ToList();
            List<Civ> pirateCivs = pirates is null ? new() : sim.Civs.Where(c => c.Id == pirates.Id || c.Parent == pirates.Id).ToList();
            foreach (Civ civ in alignedCivs) {
                civ.AlignedWith = patron.Id;
                sim.SetRelation(patron.Id, civ.Id, 30d);
            }
            foreach (Civ civ in pirateCivs) {
                civ.OffshootOf = patron.Id;
                civ.PiratePower = true;
                sim.SetRelation(patron.Id, civ.Id, -100d);
                foreach (Civ ally in alignedCivs) {
                    sim.SetRelation(ally.Id, civ.Id, -70d);
                }
            }
        }
        foreach ((Civ gang, string? people) in gangs) {
            // A gang with a named people counts as that origin's offshoot; otherwise it takes the
            // nearest non-pirate civ within 10 hops, or -1.
            gang.OffshootOf = people is not null ? OriginFor(people).Id : NearestPeople(sim, gang, 10);
            if (gang.OffshootOf >= 0) {
                sim.SetRelation(gang.Id, gang.OffshootOf, -100d);
            }
        }
        // Each origin dislikes civs whose ship style falls in one station family: organic origins
        // are set to -70 with "glints" civs, others to -40 with "hush" civs. Their own offshoots
        // are skipped.
        foreach (Civ origin in origins) {
            foreach (Civ civ in sim.Civs.Where(c => c.Id != origin.Id && c.OffshootOf != origin.Id && HistoricSites.StationFamily(c.Style) == (origin.Species == "organic" ? "glints" : "hush"))) {
                sim.SetRelation(origin.Id, civ.Id, origin.Species == "organic" ? -70 : -40);
            }
        }

        // The yacht route starts at system 0 and visits up to three of its neighbours.
        List<int> yachtRoute = new() { 0 };
        foreach (uint n in galaxy.Neighbours(0u).Take(3)) {
            yachtRoute.Add((int)n);
        }
        sim.State.Celebrities.Add(new CelebrityShip {
            Id = 1, Name = "Gilded Heron", Kind = CelebrityKind.Yacht, Civ = sol.Id, Route = yachtRoute.ToArray(),
            StopTicks = 36, Escorts = 3, Owner = "Celestine Varga-Okafor",
        });
        // An AI origin with a system named Coldstore shuttles between its capital and there. Every
        // other origin tours its capital and up to three region neighbours.
        foreach (Civ origin in origins) {
            OriginRegion region = galaxy.RegionOf(origin.Species);
            List<int> route = new() { (int)region.CapitalId };
            StarSystem? coldstore = origin.Species == "ai" ? region.Named("Coldstore") : null;
            if (coldstore is not null) {
                route.Add((int)coldstore.Id);
            } else {
                route.AddRange(region.Neighbours(region.CapitalId).Take(3).Select(n => (int)n));
            }
            sim.State.Celebrities.Add(origin.Species == "ai"
                ? new CelebrityShip {
                    Id = sim.State.Celebrities.Count + 1, Name = "Deprecation Procession", Kind = CelebrityKind.Procession, Civ = origin.Id,
                    Route = route.ToArray(), StopTicks = BargeStopTicks, Escorts = 6, Owner = "a deprecated instance, in state",
                }
                : new CelebrityShip {
                    Id = sim.State.Celebrities.Count + 1, Name = "Spring-tide Delegation", Kind = CelebrityKind.Delegation, Civ = origin.Id,
                    Route = route.ToArray(), StopTicks = 48, Escorts = 4, Owner = "the delegates to the Spring Tasting",
                });
        }
        AddRacersAndBarges(sim, galaxy, history);
        FileArtRequests(sim, history);
        sim.History = history;
        CivIdentity.Fill(sim, history);
        // All opening holdings are stamped as held since far before the start, so none counts as
        // recently taken.
        foreach (SystemCell cell in sim.State.Systems) {
            cell.HeldSince = long.MinValue / 4;
        }
        return sim;

        // Band comes from the frontier node when there is one, else from the plan, else 0.
        int Band(int s) {
            FrontierNode? node = galaxy.Frontier.Node((uint)s);
            if (node is not null) return node.Band;
            GalaxyPlan? galaxyPlan = galaxy.Plan;
            return galaxyPlan is null || s >= galaxyPlan.Count ? 0 : galaxyPlan.Band[s];
        }

        // First throws when no origin civ has that species, so every web origin needs a matching
        // region.
        Civ OriginFor(string origin) {
            return origin == "sol" ? sol : origins.First(o => o.Species == origin);
        }
    }

    /// <summary>
    /// Adds the two racers and one royal barge per qualifying minor civ. Each kind is skipped where
    /// it already exists, so calling this on a running sim adds only what is missing.
    /// </summary>
    public static void AddRacersAndBarges(StrategicSim sim, Galaxy galaxy, HistoryRecord history) {
        List<CelebrityShip> ships = sim.State.Celebrities;
        // Ids continue from the current maximum, so ids stay unique even after ships are removed.
        int NextId() => ships.Count != 0 ? ships.Max(c => c.Id) + 1 : 1;

        if (!ships.Any(c => c.Kind == CelebrityKind.Racer)) {
            // Hop distances from system 0 over core lanes; the racers circle the systems exactly
            // three hops out.
            int[] hops = galaxy.HopsFrom([0u], LaneSet.Core, int.MaxValue, null);
            List<int> ring = Enumerable.Range(0, hops.Length).Where(i => hops[i] == 3).ToList();
            if (ring.Count >= 6) {
                // Six stops are spread evenly over the ring list: with 14 ring systems the indices
                // are 0, 2, 4, 7, 9 and 11. Fewer than six ring systems means no racers.
                int[] route = Enumerable.Range(0, 6).Select(k => ring[k * ring.Count / 6]).ToArray();
                ships.Add(new CelebrityShip {
                    Id = NextId(), Name = "Third Strike", Kind = CelebrityKind.Racer, Civ = 0, Route = route,
                    StopTicks = RacerStopTicks, Escorts = 0, Owner = "the Marchetti stable",
                });
                ships.Add(new CelebrityShip {
                    Id = NextId(), Name = "Lantern Jack", Kind = CelebrityKind.Racer, Civ = 0, Route = Enumerable.Reverse(route).ToArray(),
                    StopTicks = RacerStopTicks, Escorts = 0, Owner = "a Ceres betting syndicate",
                });
            }
        }

        // Iterates a snapshot of the civ list.
        foreach (Civ civ in sim.Civs.ToArray()) {
            if (civ.SpeciesId > 0 && civ.Alive && civ.Kind == CivKind.Minor) {
                HistorySpecies? sp = history.SpeciesOf(civ.SpeciesId);
                // Barges go only to living, spacefaring-or-later minor species civs whose society
                // appears in Royals.
                if (sp is not null && sp.Stage >= Stage.Spacefaring && Royals.TryGetValue(sp.Society, out string? owner)
                    && !ships.Any(c => c.Kind == CelebrityKind.RoyalBarge && c.Civ == civ.Id)) {
                    int home = civ.Capital >= 0 ? civ.Capital : sp.Home;
                    List<int> route = new() { home };
                    // Up to three other systems owned by the civ are added in ascending id after
                    // home.
                    for (int s = 0; s < sim.State.Systems.Length && route.Count < 4; s++) {
                        if (s != home && sim.State.Systems[s].Owner == civ.Id) route.Add(s);
                    }
                    ships.Add(new CelebrityShip {
                        Id = NextId(), Name = "Royal barge of " + sim.Map.Names[home], Kind = CelebrityKind.RoyalBarge, Civ = civ.Id,
                        Route = route.ToArray(), StopTicks = BargeStopTicks, Escorts = 4, Owner = owner,
                    });
                }
            }
        }
    }

    /// <summary>
    /// Replays history between pairs of species that both have civs, keeping only the latest
    /// relevant event per unordered pair.
    /// </summary>
    public static void SeedHistoricRelations(StrategicSim sim, HistoryRecord history, IReadOnlyDictionary<int, int> civOfSpecies) {
        SortedDictionary<(int, int), (double Value, int YearsAgo)> latest = new();
        // Events run oldest first (largest YearsAgo), ties broken by id, so later events overwrite
        // earlier ones.
        foreach (HistoryEvent ev in history.Events.OrderByDescending(e => e.YearsAgo).ThenBy(e => e.Id)) {
            if (ev.A != ev.B && civOfSpecies.ContainsKey(ev.A) && civOfSpecies.ContainsKey(ev.B)) {
                (int, int) pair = (Math.Min(ev.A, ev.B), Math.Max(ev.A, ev.B));
                latest.TryGetValue(pair, out (double Value, int YearsAgo) previous);
                double? value = ev.Kind switch {
                    EventKind.Contact => 10d,
                    EventKind.War => -65d,
                    EventKind.Peace => -20d,
                    EventKind.Battle => Math.Max(-90d, previous.Value - 2d),
                    EventKind.Absorption or EventKind.Rule => -35d,
                    _ => null,
                };
                if (value.HasValue) {
                    latest[pair] = (value.Value, ev.YearsAgo);
                }
            }
        }
        // The sorted dictionary applies relations in a fixed pair order. A pair whose latest event
        // is over 3000 years old gets half the value, for example a war at -65 becomes -32.5.
        foreach (((int a, int b), (double value, int yearsAgo)) in latest) {
            sim.SetRelation(civOfSpecies[a], civOfSpecies[b], yearsAgo > 3000 ? value / 2d : value);
        }
    }

    /// <summary>
    /// Strips a leading "the " and capitalises the first letter. Species past Spacefaring that are
    /// not anchored lose one trailing "s" and gain a polity word.
    /// </summary>
    public static string CivName(HistorySpecies sp) {
        string name = sp.Nickname.StartsWith("the ", StringComparison.Ordinal) ? sp.Nickname.Substring(4) : sp.Nickname;
        name = char.ToUpperInvariant(name[0]) + name.Substring(1);
        if (sp.Anchored || sp.Stage <= Stage.Spacefaring) return name;
        string stem = name.EndsWith('s') ? name.Substring(0, name.Length - 1) : name;
        return stem + " " + Polities[(int)(sp.CultureSeed % (ulong)Polities.Length)];
    }

    /// <summary>
    /// Palette colours are written as six-digit uppercase hex, for example #00FF00.
    /// </summary>
    public static string DnaSummary(HistorySpecies sp) {
        return $"Design DNA: {sp.Dna.Size} hulls; shape: {sp.Dna.Shape}; materials: {sp.Dna.Materials}; palette {string.Join(", ", sp.Dna.Palette.Select(c => $"#{c:X6}"))}; "
            + $"trait: {sp.Dna.Trait}; placeholder family: {sp.Dna.Style}. Biology: {sp.Biology.ToString().ToLowerInvariant()}, home {sp.Habitat.ToString().ToLowerInvariant()}.";
    }

    /// <summary>
    /// Socket loadouts per hull class; any class not listed gets the largest loadout.
    /// </summary>
    private static string Sockets(string hullClass) {
        return hullClass switch {
            "workboat" => "1 small weapon, 2 utility, 1 cargo",
            "frigate" => "2 small and 1 medium weapon, 2 utility, 1 engine",
            "freighter" => "1 small weapon, 1 utility, 4 cargo, 1 engine",
            "destroyer" => "4 medium weapons, 3 utility, 2 engines",
            _ => "2 large and 4 medium weapons, 2 hangars, 4 utility, 3 engines",
        };
    }

    /// <summary>
    /// For each species civ, files one art request per hull its stage unlocks, with a brief, an
    /// image prompt and four expected asset file names.
    /// </summary>
    private static void FileArtRequests(StrategicSim sim, HistoryRecord history) {
        foreach (Civ civ in sim.Civs) {
            if (civ.SpeciesId <= 0) continue;
            HistorySpecies? sp = history.SpeciesOf(civ.SpeciesId);
            if (sp is null) continue;
            // Every "the " in the nickname is removed, not just a leading one, before lowercasing
            // and replacing non-alphanumerics with underscores.
            string slug = new string(sp.Nickname.Replace("the ", "").ToLowerInvariant().Select(ch => char.IsLetterOrDigit(ch) ? ch : '_').ToArray());
            int tier = sp.TechTier;
            // Pirate civs are passed to the vocabulary lookup as such, so they can get a different
            // ship vocabulary from the same species.
            ShipVocabulary vocabulary = ShipVocabularyHistory.Of(history, sp, civ.Kind == CivKind.Pirate);
            string page = ShipDesignLibrary.Page(sp, vocabulary);
            foreach ((string hull, string role) in CultureLibrary.HullsFor(sp.Stage)) {
                string prompt =
                    $"Concept image: a {sp.Dna.Size} {role} {hull} of {civ.Name}, a {sp.Stage.ToString().ToLowerInvariant()} people (tech tier T{tier}). "
                    + $"Shape language: {sp.Dna.Shape}. Materials: {sp.Dna.Materials}. Palette: {string.Join(", ", sp.Dna.Palette.Select(x => $"#{x:X6}"))}. "
                    + $"Focus trait: {sp.Dna.Trait}. Serious science fiction, readable from the in-game three-quarter top camera; an original design, "
                    + "no franchise look. An alien people: its own forms and surface language from the shape and materials above, never human "
                    + "panelling, stencils or greebles (the human starter sets the level of craft only, not the style). "
                    + "3D pipeline: hand-scripted Blender build (no AI meshes), "
                    + $"LOD0-LOD2, sockets: {Sockets(hull)}; placeholder until approved: the {sp.Dna.Style} family in these colours.";
                sim.State.ArtRequests.Add(new ArtRequest {
                    Civ = civ.Id,
                    Tick = sim.Tick,
                    Kind = "species_hull",
                    SpeciesId = sp.Id,
                    Species = sp.Nickname,
                    Hull = hull,
                    Role = role,
                    Brief = $"{civ.Name} ({sp.Nickname}) needs a {role} {hull}, T{tier}, sockets {Sockets(hull)}. {DnaSummary(sp)}",
                    Prompt = prompt,
                    Vocabulary = $"A{vocabulary.Aggression} " + string.Join(" ", vocabulary.Codes),
                    Page = page,
                    Files = new[] {
                        $"species_{slug}_{hull}.glb",
                        $"species_{slug}_{hull}_lod1.glb",
                        $"species_{slug}_{hull}_lod2.glb",
                        $"species_{slug}_{hull}_sheet.png",
                    },
                });
            }
        }
    }

    /// <summary>
    /// Cuts a civ's territory into contiguous groups of at most size systems by breadth-first
    /// growth.
    /// </summary>
    private static void Split(StrategicSim sim, Civ whole, int size, ref SplitMix rng, Func<string, string> name) {
        StrategicMap map = sim.Map;
        int[] group = new int[map.Count];
        Array.Fill(group, -1);
        List<List<int>> groups = new();

        void Grow(int start) {
            List<int> members = new();
            Queue<int> queue = new Queue<int>([start]);
            // A system may be queued twice, but the group check on dequeue keeps each in one
            // group. Growth stops at size members, leaving the rest for later groups.
            while (queue.Count > 0 && members.Count < size) {
                int s = queue.Dequeue();
                if (group[s] < 0 && sim.OwnerOf(s) == whole.Id) {
                    group[s] = groups.Count;
                    members.Add(s);
                    foreach (int n in map.Neighbours[s]) {
                        if (group[n] < 0 && sim.OwnerOf(n) == whole.Id) queue.Enqueue(n);
                    }
                }
            }
            groups.Add(members);
        }

        // Growing from the capital first means group 0 holds the capital and stays with the
        // original civ.
        if (whole.Capital >= 0) Grow(whole.Capital);
        for (int s = 0; s < map.Count; s++) {
            if (group[s] < 0 && sim.OwnerOf(s) == whole.Id) Grow(s);
        }
        List<Civ> parts = new() { whole };
        for (int g = 1; g < groups.Count; g++) {
            // Groups of five or more become new civs with the whole as Parent, starting at their
            // first member. Smaller leftovers stay with the whole.
            if (groups[g].Count >= 5) {
                Civ part = sim.AddCiv(name(CivNames.Word(ref rng)), whole.Species, whole.Kind, whole.Style, CivNames.Colour(HueShift(whole.ColourA, ref rng), 220), whole.ColourB, groups[g][0]);
                part.Parent = whole.Id;
                foreach (int s in groups[g]) {
                    sim.Grant(s, part.Id);
                }
                parts.Add(part);
            }
        }
        // Every pair of resulting parts, the original included, is set to +35.
        foreach (Civ a in parts) {
            foreach (Civ b in parts) {
                if (a.Id < b.Id) sim.SetRelation(a.Id, b.Id, 35d);
            }
        }
    }

    /// <summary>
    /// Groups system ids by faction label from main systems, frontier nodes and origin-region
    /// systems, skipping null or empty labels. Each list is sorted ascending.
    /// </summary>
    public static Dictionary<string, List<int>> HolderSystems(Galaxy galaxy) {
        Dictionary<string, List<int>> held = new(StringComparer.Ordinal);

        void Add(string? name, uint id) {
            if (string.IsNullOrEmpty(name)) return;
            if (!held.TryGetValue(name, out List<int>? ids)) {
                held[name] = ids = new List<int>();
            }
            ids.Add((int)id);
        }

        foreach (StarSystem system in galaxy.Systems) {
            Add(system.Faction, system.Id);
        }
        foreach (FrontierNode node in galaxy.Frontier.Nodes) {
            Add(node.Faction, node.Id);
        }
        foreach (OriginRegion region in galaxy.Origins) {
            foreach (StarSystem system in region.Systems) {
                Add(system.Faction, system.Id);
            }
        }
        foreach (List<int> ids in held.Values) {
            ids.Sort();
        }
        return held;
    }

    /// <summary>
    /// Searches outward from the gang's capital by hop count. At the first distance where any
    /// non-pirate civ owns a system, it returns the lowest such civ id. The capital itself is not
    /// checked.
    /// </summary>
    private static int NearestPeople(StrategicSim sim, Civ gang, int reach) {
        if (gang.Capital < 0) return -1;
        HashSet<int> seen = new() { gang.Capital };
        List<int> frontier = new() { gang.Capital };
        for (int hops = 1; hops <= reach && frontier.Count > 0; hops++) {
            List<int> next = new();
            int best = -1;
            foreach (int s in frontier) {
                foreach (int n in sim.Map.Neighbours[s]) {
                    if (seen.Add(n)) {
                        next.Add(n);
                        Civ? civ = sim.CivOf(n);
                        if (civ is not null && civ.Kind != CivKind.Pirate && (best < 0 || civ.Id < best)) {
                            best = civ.Id;
                        }
                    }
                }
            }
            if (best >= 0) return best;
            frontier = next;
        }
        return -1;
    }

    private static int HueShift(uint rgb, ref SplitMix rng) {
        // When the colour's top byte exceeds its low byte, the shift is 0 to 49; otherwise it is
        // 90 to 149.
        return (int)(((rgb >> 16) & 255u) > (rgb & 255u) ? rng.Next() % 50ul : 90ul + rng.Next() % 60ul);
    }

    /// <summary>
    /// Returns the owned system with the highest score, ties going to the lowest id, or -1 if the
    /// civ owns nothing. The score function is called twice for each improving system.
    /// </summary>
    private static int Capital(StrategicSim sim, int civ, Func<int, int> prefer) {
        int best = -1;
        int score = int.MinValue;
        for (int s = 0; s < sim.Map.Count; s++) {
            if (sim.OwnerOf(s) == civ && prefer(s) > score) {
                best = s;
                score = prefer(s);
            }
        }
        return best;
    }
}
