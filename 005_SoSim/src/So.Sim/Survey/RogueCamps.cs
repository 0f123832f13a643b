using So.Sim.Secrets;
using So.Sim.Social;
using So.Sim.World;

namespace So.Sim.Survey;

/// <summary>One spoil lot a defeated camp yields.</summary>
public readonly record struct CampLoot(Mining.OreType Ore, string? Item, double Tonnes);

/// <summary>Rogue camps (D64). A camp is a HiddenSite of kind RogueCamp
/// whose residents are a resolved combat contract, not a label: it ends
/// only by the three clean endings (combat, spoils, demand), counts as
/// endured land, and can move or be cleared by a ship-work band's sweep.
/// Pure procedural math; the registry and containers own persistence.</summary>
public static class RogueCamps
{
    /// <summary>Target camps per 100,000 open-space systems in a web.</summary>
    public const int Per100k = 500;
    /// <summary>Floor per web, so every web always carries some camps.</summary>
    public const int MinPerWeb = 2;
    /// <summary>The camp sits on a world out of the 3–5 shelter slots, so
    /// the occupant cap that holds a full shelter out holds a full camp
    /// out too, and the spot stays takeable.</summary>
    public const int FirstSlot = 3;
    /// <summary>
    /// This bound is inclusive.
    /// </summary>
    public const int LastSlot = 5;
    /// <summary>Concealment, a passive ship-work test to pick one out: its
    /// trail double and its alternate sign need this ship-work (survey)
    /// band.</summary>
    public const int Concealment = 2;
    /// <summary>The ship-work branch the test reads.</summary>
    public const string ShipScanningId = "survey.ship_scanning";
    /// <summary>FTL depression the test adds: a built ship picks one out
    /// at Concealment 1.</summary>
    public const int TrackRank = 1;

    /// <summary>A camp of few keeps to hold: a warlord, never an empire.</summary>
    public const int MinRaiders = 2;
    /// <summary>
    /// These bounds are inclusive; Raiders and Guns roll over Max - Min + 1 values.
    /// </summary>
    public const int MaxRaiders = 6;
    public const int MinGuns = 1;
    public const int MaxGuns = 2;
    /// <summary>A raiding party ranges this many jumps, counted from the
    /// camp (0) outward; jumps are distance-blind (D41), so the range is a
    /// hop count, not a length.</summary>
    public const int SortieJumps = 3;
    /// <summary>How long a camp stays put between prowls.</summary>
    public const int MinProwlLegs = 3;
    public const int MaxProwlLegs = 6;
    /// <summary>Chance a fair arrival draws the camp out.</summary>
    public const double SortieChance = 0.15;

    /// <summary>The finder's own cap: each reported camp is real work
    /// somebody must do, so a finder reports at most this many per
    /// window; past it his reports stop while he keeps exploring.</summary>
    public const int FinderLimit = 5;
    /// <summary>
    /// The window is measured in Unix seconds, 86,400 per day.
    /// </summary>
    public const int FinderDays = 7;
    /// <summary>A prowl never opens a fresh trail longer than this.</summary>
    public const int MoveMinJumps = 1;
    public const int MoveMaxJumps = 3;
    /// <summary>The camp notices you this far out (several band-1 jumps),
    /// and clears itself if a band-2 sweep reads it this far out.</summary>
    public const double WatchReach = 12_000;
    public const double ClearReach = 8_000;
    /// <summary>A fair arrival near enough to draw the camp out.</summary>
    public const double VisitReach = 3_000;
    /// <summary>A camp stops receiving escort logs after this many quiet
    /// seconds (10 minutes, D63).</summary>
    public const int RaidQuietSeconds = 600;
    /// <summary>A stash refills after this many ED hours (6, D64 slice 4).</summary>
    public const int RestockHours = 6;
    /// <summary>Chance a camp took someone: a captive required.</summary>
    public const double CaptiveChance = 0.3;
    /// <summary>The bounty leg (slice 5): settling the camp's demand
    /// pays this many hours (15 real minutes) at the residents' tier
    /// rate.</summary>
    public const double BountyHours = 0.25;
    /// <summary>Plunder queue cap (slice 6): 16 lots or 40 t weighed,
    /// whichever bites first.</summary>
    public const int PlunderMaxLots = 16;
    /// <summary>
    /// PlunderFits adds 1e-9 of slack so summed fractional tonnages landing exactly on 40 still
    /// fit.
    /// </summary>
    public const double PlunderMaxTonnes = 40;
    /// <summary>The clandestine dock (slice 7, D66): a docked visit to
    /// the camp's world opens the buy/sell exchange and restarts the
    /// camp's raid-quiet clock; exchange counts as dealing again.</summary>
    public const double DockChance = 0.35;
    public const int MinDockSeconds = 120;
    public const int MaxDockSeconds = 360;

    // The lower ore classes (tier 2 and below, repair scrap aside) that
    // stashes and plunder draw on, taken from ore values 0-21.
    public static IReadOnlyList<Mining.OreType> StashOres { get; } =
        Enumerable.Range(0, 22).Select(i => (Mining.OreType)(byte)i)
            .Where(o => Mining.Ores.Tier(o) <= 2
                        && o != Mining.OreType.RepairScrap).ToArray();

    /// <summary>The contraband list (the named trinkets the camp guards).</summary>
    public static readonly string[] ContrabandGoods =
    {
        "good.untaxed_spirits", "good.banned_stims",
        "good.scrubbed_ledgers", "good.unregistered_weapons",
    };

    /// <summary>The gate on camp sites: ship scanning at band 2.</summary>
    public static readonly HiddenGate DeepGate = new(ShipScanningId, 2);

    /// <summary>The demand's settlement: BountyHours of the tier's hourly
    /// rate, rounded away from zero.</summary>
    public static long Bounty(int tier)
    {
        // Tier clamps to the arrays (has-seen discipline): mode indices
        // are device data, and a negative tier is the corrupt row the
        // dispatch already skips, so the clamp only shields laxer callers.
        return (long)Math.Round(BountyHours * Rates.Nph[Math.Clamp(tier, 0, Rates.Nph.Length - 1)],
            MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Camp ids set the high bit and pack the slot in the low three bits, e.g. system 10, slot 4
    /// gives 0x80000000 + 84. This round-trips only for slots 0-7 and while system * 8 stays below
    /// 0x80000000.
    /// </summary>
    public static uint IdOf(uint system, int slot) => 0x80000000u + system * 8 + (uint)slot;
    /// <summary>
    /// This inverts IdOf only for ids it built. An id below 0x80000000 wraps and yields a
    /// meaningless slot.
    /// </summary>
    public static int SlotOf(uint id) => (int)((id - 0x80000000u) % 8);

    /// <summary>A camp sits only on a shelter world that is not already
    /// taken, and whose distance from the star differs by 6,000 plus its
    /// radius or more from every gate-linked neighbour's arrival point
    /// (no band-1 ping at a jump mouth).</summary>
    public static bool Fits(Galaxy galaxy, StarSystem system, SystemBody world,
        IReadOnlyCollection<uint> taken)
    {
        if (!HiddenSites.ShelterWorld(world) || taken.Contains(world.Id)) return false;
        double elevation = world.Position.Length;
        foreach (uint n in galaxy.JumpNeighbours(system.Id))
        {
            StarSystem? neighbour = galaxy.Find(n);
            // An unresolvable neighbour is skipped; it never blocks the world.
            if (neighbour == null) continue;
            // Rejects a world whose orbit distance lies too near a jump mouth. For example, with
            // radius 500, arrival at 20,000 and the world at 25,000, the gap of 5,000 is under
            // 6,500, so it is rejected.
            if (Math.Abs(system.ArrivalPoint(neighbour).Length - elevation) < 6000 + world.Radius)
                return false;
        }
        return true;
    }

    /// <summary>The camp's world: the Fits-clean worlds, picked by an
    /// id-hashed key; null when the open system has none.</summary>
    public static SystemBody? WorldIn(Galaxy galaxy, StarSystem system,
        IReadOnlyCollection<uint> taken, ulong key)
    {
        // Sorting by id makes the pick depend only on the key and the set of fitting worlds, not
        // on the order of Bodies.
        SystemBody[] ok = system.Bodies.Where(b => Fits(galaxy, system, b, taken))
            .OrderBy(b => b.Id).ToArray();
        return ok.Length == 0 ? null
            : ok[SecretSeeds.Index(SplitMix.Mix(key, system.Id, 0xCA01), ok.Length)];
    }

    /// <summary>One camp's open record, roaming at a random angle on its
    /// world.</summary>
    public static HiddenSite SiteOn(uint id, uint system, SystemBody world, ulong salt)
    {
        // The angle scales the unit draw to a full turn. The site sits on the world's rim, one
        // radius from its centre.
        double angle = SecretSeeds.Unit(SplitMix.Mix(salt, id, 0xCA02)) * 2 * Math.PI;
        Vec2 pos = world.Position + new Vec2(Math.Cos(angle), Math.Sin(angle)) * world.Radius;
        // The position is rounded to whole units.
        return new HiddenSite(id, HiddenKind.RogueCamp, system, world.Id,
            new Vec2(Math.Round(pos.X), Math.Round(pos.Y)),
            Concealment, HiddenScan.Drop, DeepGate);
    }

    /// <summary>Clear fold (D63): a cleared camp becomes a plain shelter
    /// with the world's shelter concealment (at least 1) and the shelter
    /// gate, the hot one on a lava world.</summary>
    public static HiddenSite AsShelter(HiddenSite camp, SystemBody world) => camp with
    {
        Kind = HiddenKind.Shelter,
        Concealment = Math.Max(1, HiddenSites.ShelterConcealment(world.Class)),
        Gate = world.Class == PlanetClass.Lava ? HiddenSites.HotShelterGate : HiddenSites.ShelterGate,
    };

    /// <summary>The founding sweep: Per100k camps per 100,000 open-space
    /// systems in each gate web (at least MinPerWeb), in a salted order,
    /// each on a world WorldIn finds free.</summary>
    public static IReadOnlyList<(uint System, SystemBody World)> Foundings(
        Galaxy galaxy, ulong salt,
        Func<uint, IReadOnlyCollection<uint>> takenIn)
    {
        List<(uint System, SystemBody World)> pick = new();
        // Webs are walked in key order so the same salt founds the same camps.
        foreach (IGrouping<int, uint> web in galaxy.OpenSpace.GroupBy(galaxy.WebOf)
                     .OrderBy(g => g.Key))
        {
            uint[] systems = web.ToArray();
            // For example, 50,000 systems give 250 camps. 100 systems give 0.5, which Math.Round's
            // default to-even rule turns into 0, so the floor of 2 applies.
            int budget = Math.Max(MinPerWeb,
                (int)Math.Round(systems.Length * Per100k / 100000.0));
            // The id tiebreak makes the order total even when two hash keys collide.
            foreach (uint sys in systems.OrderBy(s => SplitMix.Mix(salt, s, 0xCA03)).ThenBy(s => s))
            {
                // A web with too few fitting worlds ends with budget unspent, so the result can
                // hold fewer camps than the target.
                if (budget == 0) break;
                StarSystem? system = galaxy.Find(sys);
                if (system == null) continue;
                // The same salt is passed for every system. Picks stay independent because WorldIn
                // mixes in the system id.
                SystemBody? world = WorldIn(galaxy, system,
                    takenIn(sys), salt);
                if (world == null) continue;
                pick.Add((sys, world));
                budget--;
            }
        }
        return pick;
    }

    /// <summary>The next camp's system: an open system with a free slot
    /// one to SortieJumps jumps away, in an order salted by camp and
    /// serial; null when none has a fitting world.</summary>
    public static (uint System, SystemBody World)? NextHome(Galaxy galaxy, uint from,
        uint campId, int serial, ulong salt, Func<uint, bool> slotFree,
        Func<uint, IReadOnlyCollection<uint>> takenIn)
    {
        // The serial mixes into the per-candidate order key rather than
        // the salt alone.
        foreach ((uint system, int _) in Within(galaxy, from, SortieJumps)
                     .Where(x => x.Jumps >= 1 && galaxy.IsOpenSpace(x.System) && slotFree(x.System))
                     .OrderBy(x => SplitMix.Mix(salt, SplitMix.Mix(campId, (ulong)serial, 0), x.System))
                     .ThenBy(x => x.System))
        {
            StarSystem? sys = galaxy.Find(system);
            if (sys == null) continue;
            // Mixing in the serial lets a camp's later moves choose different worlds within the
            // same system.
            SystemBody? world = WorldIn(galaxy, sys,
                takenIn(system), SplitMix.Mix(salt, (ulong)serial, 0));
            // Candidates are in hash order across every hop, so a three-jump system can win over a
            // one-jump one.
            if (world != null) return (system, world);
        }
        return null;
    }

    /// <summary>Breadth-first hops with their depth, ordered per hop.</summary>
    public static IEnumerable<(uint System, int Jumps)> Within(Galaxy galaxy, uint from, int jumps)
    {
        // The start is marked seen up front and is never yielded, so hop 0 never appears.
        HashSet<uint> seen = new() { from };
        IEnumerable<uint> frontier = new[] { from };
        for (int hop = 1; hop <= jumps; hop++)
        {
            // A sorted set makes each hop come out in ascending id, whatever order the neighbours
            // arrive in.
            SortedSet<uint> next = new();
            foreach (uint s in frontier)
                foreach (uint n in galaxy.JumpNeighbours(s))
                    if (seen.Add(n)) next.Add(n);
            foreach (uint n in next) yield return (n, hop);
            // Once a frontier is empty, the remaining hops yield nothing.
            frontier = next;
        }
    }

    // The spoils, per camp, from one seed: same content every contact.
    public static int Raiders(ulong salt, uint siteId) =>
        MinRaiders + SecretSeeds.Index(SplitMix.Mix(salt, siteId, 0xCA04),
            MaxRaiders - MinRaiders + 1);

    /// <summary>
    /// Each roll uses its own tag, so raiders, guns and captives vary independently for one camp.
    /// Bounds are inclusive.
    /// </summary>
    public static int Guns(ulong salt, uint siteId) =>
        MinGuns + SecretSeeds.Index(SplitMix.Mix(salt, siteId, 0xCA05), MaxGuns - MinGuns + 1);

    /// <summary>
    /// This is true for about 30% of camps.
    /// </summary>
    public static bool HasCaptives(ulong salt, uint siteId) =>
        SecretSeeds.Unit(SplitMix.Mix(salt, siteId, 0xCA06)) < CaptiveChance;

    /// <summary>The seizable stock: two or three lots of the lower ore
    /// classes (3-12 t each) and one to three one-tonne crates of a single
    /// contraband good. Deterministic per (salt, site): a found camp's
    /// stock is its own.</summary>
    public static IReadOnlyList<CampLoot> Stash(ulong salt, uint siteId)
    {
        // Every draw below comes from one seeded stream, so reordering the draws changes every
        // camp's stash.
        SplitMix rng = new(SplitMix.Mix(salt, siteId, 0xCA07));
        List<CampLoot> lots = new();
        // Two or three ore lots.
        int ores = 2 + (int)(rng.Next() % 2);
        for (int i = 0; i < ores; i++)
            lots.Add(new CampLoot(StashOres[(int)(rng.Next() % (ulong)StashOres.Count)],
                null, 3 + Math.Round(9 * rng.NextDouble())));
        string item = ContrabandGoods[(int)(rng.Next() % (ulong)ContrabandGoods.Length)];
        // One to three one-tonne crates, all of the same good.
        int crates = 1 + (int)(rng.Next() % 3);
        for (int i = 0; i < crates; i++)
            lots.Add(new CampLoot(Mining.OreType.RepairScrap, item, 1));
        return lots;
    }

    /// <summary>One rolled plunder lot (slice 6): a third of the time a
    /// one-tonne contraband crate, else 2-6 t of a lower ore class.
    /// Deterministic per (salt, camp, raid): the caller dedupes per raid
    /// order, so a retried return never rolls twice.</summary>
    public static CampLoot PlunderLot(ulong salt, uint siteId, int raid)
    {
        // The raid number shifts the seed tag, so each raid rolls its own lot and a repeated raid
        // number repeats it.
        SplitMix rng = new(SplitMix.Mix(salt, siteId, 0xCA09 + (ulong)raid));
        if (rng.NextDouble() < 1.0 / 3)
        {
            string item = ContrabandGoods[(int)(rng.Next() % (ulong)ContrabandGoods.Length)];
            // Contraband rides on RepairScrap with Item set. StashOres excludes RepairScrap, so an
            // ore lot never looks like a crate.
            return new CampLoot(Mining.OreType.RepairScrap, item, 1);
        }
        // Whole tonnes from 2 to 6.
        return new CampLoot(StashOres[(int)(rng.Next() % (ulong)StashOres.Count)],
            null, 2 + Math.Round(4 * rng.NextDouble()));
    }

    /// <summary>A lot fits while the queue holds fewer than PlunderMaxLots
    /// lots and the total weight stays within PlunderMaxTonnes.
    /// Pure check; the registry walks its one mutation path.</summary>
    public static bool PlunderFits(IReadOnlyCollection<CampLoot> held, CampLoot lot) =>
        held.Count < PlunderMaxLots
        && held.Sum(l => l.Tonnes) + lot.Tonnes <= PlunderMaxTonnes + 1e-9;

    /// <summary>The persisted per-finder map of last-report times, rolled
    /// over idle: reports older than FinderDays days free a seat. True
    /// when the finder cap is still reached afterwards.</summary>
    public static bool FindersMove(Dictionary<string, long> finders, long nowUnix)
    {
        // Copy the keys first: removing while enumerating would throw.
        foreach (string key in finders.Where(kv =>
                         nowUnix - kv.Value > FinderDays * 86400L)
                     .Select(kv => kv.Key).ToArray())
            finders.Remove(key);
        // Only entries strictly older than 604,800 seconds are dropped. Five remaining entries
        // mean the cap holds.
        return finders.Count >= FinderLimit;
    }

    /// <summary>Did the camp read this beacon's track: the reading band
    /// must reach the site's concealment and the FTL rank must reach
    /// TrackRank.</summary>
    public static bool TrackReads(int readingBand, int ftlRank, HiddenSite site) =>
        readingBand >= site.Concealment && ftlRank >= TrackRank;
}
