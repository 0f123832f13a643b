using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using So.Sim.World;

namespace So.Sim.Social;

/// <summary>One piratical power as a pilot sees it: a faction book (Civilian Faction Books study § the five power outlines), the holder the galaxy knows it by, the faction name and crucible holder one grown there carries (Origins §10.9), its seat (a 2.9 § holder table), the fleet the welcome names (Static § 12 — the FortPower subsystem of a 2.4 §7 or 2.7 §3 rank), its hull family (a 2.12 family its captains wear — gangs reuse them), level-rank slang worst → strongest by the nine status words every power shares (Personal Standing § 0 before the slang: exile … All Colours), and compact doctrine flags replay audits (which holders are pirate-by-people).</summary>
public sealed record PiratePower(string Book, string Holder, string Name, string Origin, string Seat,
    string FortPower, string HullFamily, string[] LevelWords);

/// <summary>The piratical powers, keyed by book (fixed), holder (fixed), fort power (fixed), or web origin (the compound catalog keys it by pirate key). Also: who is pirate — the named books, holders, and fort powers, every gang a Pirate people breeds, and every 2.12-catalog hull at a power's fort. (Pirates + Crime + Personal Standing.)</summary>
public static class PiratePowers
{
    /// <summary>
    /// Nine words per ladder, worst first.
    /// </summary>
    public static readonly string[] TithersWords = ["Bad Debt", "Defaulted", "In Arrears", "Mark", "Customer", "Account", "Partner", "Collector", "Paid in Full"];
    public static readonly string[] HushWords = ["Burned", "Loud", "Noticed", "Unknown", "Overheard", "Quiet", "Trusted Quiet", "Deep Quiet", "Unspoken"];
    public static readonly string[] GlintsWords = ["Black-Black", "Grey", "Dull", "Pale", "Blue", "Twice Blue", "Gold", "Twice Gold", "All Colours"];

    /// <summary>The Tithers — Sol's pirates (2.7 §3.1 subsystem fort). Crown-Crossed Hull ladder; Bad Debt first.</summary>
    public static readonly PiratePower Tithers = new("tithers", "Tithers", "the Tithers", "sol", "tithers_capital", "the Tithers", "tithers", TithersWords);

    /// <summary>The Hush Trade — the lanes' pirates (2.7 §3.2 Milestone Woodpile fort). Silent Hull ladder; Burned first.</summary>
    public static readonly PiratePower Hush = new("hush", "Hush Trade", "the Hush Trade", "ai", "Splitrock", "the Hush Trade", "hush", HushWords);

    /// <summary>The Glints — the deeps' pirates (2.7 §3.3 milestone service cans). Hue-Worn Hull ladder; Black-Black first.</summary>
    public static readonly PiratePower Glints = new("glints", "Glints", "the Glints", "organic", "Bonfire", "the Glints", "glints", GlintsWords);

    /// <summary>
    /// Static fields initialise in text order, so this must stay below Tithers, Hush and Glints or
    /// it would hold nulls. This order also sets the order in which BuildFixed appends the pirate
    /// holders, and which power a lookup returns if two ever share a key.
    /// </summary>
    public static readonly IReadOnlyList<PiratePower> All = [Tithers, Hush, Glints];

    public static PiratePower? OfBook(string? book) => book is null ? null : All.FirstOrDefault(p => p.Book == book);

    public static PiratePower? OfHolder(string? holder) => holder is null ? null : All.FirstOrDefault(p => p.Holder == holder);

    public static PiratePower? OfOrigin(string? origin) => origin is null ? null : All.FirstOrDefault(p => p.Origin == origin);

    public static PiratePower? OfFortPower(string? power) => power is null ? null : All.FirstOrDefault(p => p.FortPower == power);

    /// <summary>The power an origin's 2.12 family or pirate key belongs to (a compound-catalog gang hull's prefix), or null.</summary>
    public static PiratePower? OfHull(string? hull) => hull is null ? null : All.FirstOrDefault(p => hull.StartsWith(p.HullFamily + "_", StringComparison.Ordinal));

    /// <summary>The piratical power holding a system's web — null off the webs or while Unclaimed.</summary>
    public static PiratePower? OfWeb(Galaxy g, uint system)
    {
        // A negative web index means the system lies on no web.
        int w = g.WebOf(system);

        return w < 0 ? null : OfOrigin(g.WebOrigin(w));
    }

    /// <summary>The piratical power (if any) holding a system — by holder name (the papers of a conquered system read the new holder), else by its web.</summary>
    public static PiratePower? Here(Galaxy g, uint system)
    {
        string? holder = Holders.At(g, system);

        // ?? binds tighter than ?:, so a known holder name wins and the web is read only when the
        // name is null or is not a pirate power's holder. A system held by some other holder
        // inside a pirate web still reports the web's power. When there is no holder and the
        // system does not exist, the web is not read at all.
        return (holder is null && !g.Exists(system)) ? null : OfHolder(holder) ?? OfWeb(g, system);
    }

    /// <summary>The book of a hull a system's pirates fly: the hull's own family first; gang hulls of the compound catalog by their holder's power; null off pirate space.</summary>
    public static string? BookOfRaider(Galaxy g, uint system, string hull) =>
        OfHull(hull)?.Book
        ?? (Holders.Of(Holders.At(g, system)) is { Role: HolderRole.Gang, Book: { } gangBook } ? gangBook
        : Here(g, system)?.Book);
}

/// <summary>Who holds a system, as a pilot knows it (Navigation § 0) — one table over the three naming schemes the model carries: the fixed holder names the canonical builder writes and every system's "oss" paper carries (Colony League § 2 — the entry point does not cover a League partner that keeps its own society), Sol's Settled systems wearing the parent's name, and a grown Then-region system wearing its origin or pirate holder name (Origins § 10.9; a confederacy wears its first member's read) — each with a holder table entry for the books left to a confederate, the will, and the banks, each holder's standing terms, each holder's entry-tier budget share (2.6 — the landmark pattern sizes galaxy and region plans), and each named pirate power's book, role, mother, and fort power. Must stay in step with the canonical builder or a system's liege and banker go by the wrong name.</summary>
public sealed record HolderInfo(string Name, HolderRole Role, string? Book, string? People, string? Parent,
    double FrontierBonus, double FrontierStations)
{
    public bool IsPirate => Role is HolderRole.PiratePower or HolderRole.Gang;

    /// <summary>This holder's entry-tier combat decks (2.6 — the landmark pattern sizes plan budgets): the deeps' roads light; reach thin.</summary>
    public double PlanPortShare => Role switch
    {
        HolderRole.Aligned => 0.12,
        HolderRole.Independent => 0.08,
        HolderRole.PiratePower or HolderRole.Gang => 0.05,
        _ => 0.01,
    };
}

/// <summary>The holder table (Colony League § 0.0 — the governor cuts supply and takes deliveries; § 2 — the epistolary five), hung off a 2.9 § holder table. Names are a stable public surface (4.14 citation anchors; replay parity). The name a 2.7 § 3 / 3.1-3.3 power goes by as a holder is its wordlist holder; a pirate holder is every catalog holder with its People; a pirate power's identity is its 2.7 § 3 kind (wearer's world via subsector sim — Pirates § 5). And — Leadership & Holders § 2 — which holders are pirate-BY-PEOPLE for replay audits: the three pirate powers plus every Gang-by-people minted on a seeded plan's pirate roads (RegisterGangs hangs the gang table off this one). (Civilian Faction Books study § the five power outlines; Leadership & Holders § 2.)</summary>
public static class Holders
{
    public const string CalcineAligned = "Calcine Aligned";   // 2.9 § 3 holder table — Patent Range is the Calcine-wearing's own.
    public const string OssariAligned = "Ossari Aligned";     // 2.9 § 3 holder table — Hollow Clearing is the Ossari's own.

    /// <summary>The fixed holder table, in declared order — names, people, roles, bonds, and standing terms, built from the named powers (never typed constants twice).</summary>
    private static readonly HolderInfo[] Fixed = BuildFixed();

    /// <summary>
    /// Being static, this one gang table serves every galaxy at once. Ordinal keys match the
    /// ordinal == lookups used on Fixed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, HolderInfo> _gangs = new(StringComparer.Ordinal);

    // Every holder of the canonical scheme: the sentinel, the three Major powers' own, each Pirate people's three, Independent — one line each.
    private static HolderInfo[] BuildFixed()
    {
        // Order matters because Of takes the first entry with a given name and Known exposes this
        // order. The pirate powers are appended after these eight.
        List<HolderInfo> list =
        [
            new("Unclaimed", HolderRole.Unclaimed, null, null, null, FrontierBonus: -0.1, FrontierStations: 0.05),   // 2.9 §0 — the unowned frontier.
            new("Sol", HolderRole.Major, "sol", "sol", null, 0, 1),
            new("Calcine", HolderRole.Major, "ai", "ai", null, -0.1, 0.05),
            new("Ossari", HolderRole.Major, "organic", "organic", null, -0.1, 0.05),
            new("Colony League", HolderRole.Aligned, "league", "sol", "Sol", FrontierBonus: 0.1, FrontierStations: 0.6),
            new(CalcineAligned, HolderRole.Aligned, "ai", "ai", "Calcine", -0.1, 0.05),
            new(OssariAligned, HolderRole.Aligned, "organic", "organic", "Ossari", -0.1, 0.05),
            new("Independent", HolderRole.Independent, "independent", "sol", null, 0, 0.4),                              // 2.9 §0 — the unchartered independents; Sol frontier rarity.
        ];

        foreach (PiratePower p in PiratePowers.All)
        {
            // The people is the origin and the parent is its major holder. For example, the
            // Tithers ("sol") get parent Sol with -0.2 and 0.3, and the Hush Trade ("ai") gets
            // parent Calcine with -0.1 and 0.05.
            list.Add(new HolderInfo(p.Holder, HolderRole.PiratePower, p.Book, p.Origin, MajorHolderOf(p.Origin), p.Origin == "sol" ? -0.2 : -0.1, p.Origin == "sol" ? 0.3 : 0.05));
        }

        return [.. list];
    }

    /// <summary>The major holder a people's roads run by (2.9 §6 independent reaches — Sol's backyard; Ossari beltways). Keyed to the canonical builder.</summary>
    public static string MajorHolderOf(string? origin) => origin switch
    {
        "ai" => "Calcine",
        "organic" => "Ossari",
        _ => "Sol",
    };

    /// <summary>
    /// Only the fixed table is listed here; registered gangs and civ-book holders are reached only
    /// through Of.
    /// </summary>
    public static IReadOnlyList<HolderInfo> Known => Fixed;

    /// <summary>A named holder's table entry — a fixed holder, a registered gang, or a civ book's holder; null for an unknown name. Fixed names (2.9 §3).</summary>
    public static HolderInfo? Of(string? name) =>
        string.IsNullOrEmpty(name) ? null :
        Fixed.FirstOrDefault(h => h.Name == name) ??
        (_gangs.TryGetValue(name, out HolderInfo? gang) ? gang : null) ??
        (Factions.CivBookOfHolder(name) is { } civBook
            ? new HolderInfo(name, Factions.IsPirateBook(civBook) ? HolderRole.Gang : HolderRole.Civ, civBook, null, null, -0.1, 0.05)
            : null);

    /// <summary>A galaxy plan's pirate gang tables, hung off the holder table by name (2.9 §8.2 epoch half; Leadership & Holders § 2 — Gang-by-people; a campaign's holders are separate from the base plan's): every gang a people breeds on the pirate roads (2.9 §9), its Crucible postings and slang table joined in Factions, its holder table entry here — name, book, people, the major holder it wears (Calcine/Ossari for its people), bonds, the origin's standing terms. Returns the base plan's gang names. Seeded Wayfinding: pure derivation of the plan.</summary>
    public static IReadOnlyList<string> RegisterGangs(GalaxyPlan plan)
    {
        // One flag per holder index, so a holder with many Gang systems is registered once and
        // holders with none are skipped.
        bool[] gang = new bool[plan.Holders.Length];
        for (int i = 0; i < plan.Count; i++)
        {
            if (plan.Power[i] == PlanPower.Gang)
            {
                gang[plan.Holder[i]] = true;
            }
        }

        List<string> spawned = [];
        // Both gang tables are emptied before the loop, so only the latest plan's gangs are ever
        // visible, and Of(mother) below cannot resolve to a gang left over from an earlier plan.
        _gangs.Clear();
        Factions.RetireGangs();

        for (int i = 0; i < plan.Holders.Length; i++)
        {
            if (!gang[i])
            {
                continue;
            }

            string name = plan.Holders[i];
            string mother = plan.Holders[plan.HolderParent[i]];
            HolderInfo? major = Of(mother);
            // Only a Major mother hands down a people. Mother Calcine gives "ai" and so the Hush
            // Trade, and mother Sol gives the Tithers. An Aligned or gang mother gives null, and
            // the gang then gets no wars and no level words.
            string? people = major is { Role: HolderRole.Major } ? major.People : null;   // A gang's people is its mother's holder's.
            // A null people yields no power.
            PiratePower? p = PiratePowers.OfOrigin(people);

            // Ids run GangId(0), GangId(1) and so on in holder-index order, so the same plan
            // always yields the same ids.
            string id = Factions.GangId(spawned.Count);
            Factions.RegisterGang(id, name, p is null ? [] : Factions.Find(p.Book).Wars, p?.LevelWords);
            // Gangs always take terms of -0.1 and 0.05, whatever their people. A gang named like a
            // fixed holder is still stored here, but Of keeps returning the fixed entry because it
            // searches Fixed first.
            _gangs[name] = new HolderInfo(name, HolderRole.Gang, id, people, mother, FrontierBonus: -0.1, FrontierStations: 0.05);
            spawned.Add(name);
        }

        return spawned;
    }

    /// <summary>Whether a holder, fixed or gang, is pirate-BY-PEOPLE (Leadership & Holders § 2 — books are mutable; the people are not): the roll readers' pirate test, by holder. Unknown names are not.</summary>
    public static bool IsPirate(string? name) => Of(name)?.IsPirate ?? false;

    /// <summary>Every holder that rules a system, in scan order (Colony League § 0.0): a Settled Origins system's faction (§ 10.2) IS its crown's climate word (holder table) — which is not Sol's claim. Off the map (Between Stars § 12.3, Navigation § 4) the honest read has no holder — the frontier node's roll (same contract the 2.12 faction tests read) or a Then-region faction model's own. Seeded Wayfinding: pure derivation.</summary>
    public static string? At(Galaxy g, uint system) =>
        system < g.Systems.Count ? g.Systems[(int)system].Faction :
        system < g.WebCount ? g.Frontier.Node(system)?.Faction :   // Seeded Wayfinding: the web index is the node id.
        g.RegionOf(system)?.Find(system)?.Faction;

    /// <summary>The Frontier Rites bonus at a holder's Settled systems (2.9 § holder table): the four the inspector named, derived (Colony League) or -0.1 (wearers), -0.2 for Sol's people on Sol's soil (§6), 0 for a gang's own (the fort), +0.1 for the League's donated entry tier (§2.1). Unknown holders get -0.1.</summary>
    public static double FrontierBonus(string? name) => Of(name)?.FrontierBonus ?? -0.1;

    /// <summary>The Island Civilisations bonus at a holder's Settled systems (2.9 § holder table): 0.3 on Sol's people's roads, the gang's own mother's share for a gang, 0.05 for a pirate power under the two powers whose island count §2.7 does not carry, the league's no-census 0.6, 0.05 for a wearers' faction, 0.4 for Independent (Sol frontier rarity, 2.9 §0). Unknown holders get 0.05.</summary>
    public static double FrontierStations(string? name) => Of(name)?.FrontierStations ?? 0.05;

    /// <summary>Every holder that rules a system somewhere on the map (Leadership & Holders § 2 — enumerate, do not memorise: a chaos campaign mints gang names the model never saw): Sol's books (the fixed holders plus each gang table, § 3), both Then scans' faction pools (the regions' legality centres, 8.9; the frontier's derived factions, Navigation § 5), and every faction a Settled web system carries (Origins § 10.2 — its faction IS its climate word). Seeded Wayfinding: one deterministic scan, memoised per galaxy behind a weak table.</summary>
    public static IReadOnlyList<(string Name, HolderInfo? Info)> In(Galaxy g) => Cache.GetValue(g, static g =>
    {
        // The ordinal sorted set collapses names repeated across the three scans, and its order
        // does not depend on scan order.
        SortedSet<string> names = new(StringComparer.Ordinal);

        foreach (StarSystem s in g.Systems)
        {
            // Null and empty factions are skipped.
            if (s.Faction is { Length: > 0 } f)
            {
                names.Add(f);
            }
        }

        foreach (FrontierNode n in g.Frontier.Nodes)
        {
            if (n.Faction is { Length: > 0 } f)
            {
                names.Add(f);
            }
        }

        foreach (OriginRegion r in g.Origins)
        {
            foreach (StarSystem s in r.Systems)
            {
                if (s.Faction is { Length: > 0 } f)
                {
                    names.Add(f);
                }
            }
        }

        // Of runs once, when the list is first built for a galaxy, so gangs registered later do
        // not change an entry already cached.
        return [.. names.Select(n => (n, Of(n)))];
    });

    /// <summary>Sol-side holders by people (Colony League § 0.0, § 2.1 — every environment): the door, not the share — Sol's entry tiers are League-run, so a frontier contract still wants the entry-partner pair (Leadership &Holders § 2).</summary>
    public static IReadOnlySet<string> SolFrontier { get; } = new HashSet<string>(
        Fixed.Where(h => h.People == "sol" && h.Role is HolderRole.Aligned or HolderRole.Independent or HolderRole.PiratePower).Select(h => h.Name),
        StringComparer.Ordinal);

    // One scan per galaxy (Seeded Wayfinding); weak keys — galaxies come and go.
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Galaxy, IReadOnlyList<(string Name, HolderInfo? Info)>> Cache = [];
}

/// <summary>The pirate-treatment predicates (Personal Standing § 4 — who a power doesn't take out; Pirates § 3 — the two membership triggers; Patrol § 1 — the patrol's default; repair at a civilian yard; no person attacked unprovoked): one place the pilot's hostility reads, so the flagship, wing fighters, the hangar, and the strafe all decide alike.</summary>
public static class Hostility
{
    /// <summary>Left alone (Pirates § 4) — a pirate power's pilot at a high tier of that power, or a full member (the decree work of § 3.1 turns a full member hostile its first warrant; a full brother is left alone). The deck's core exiclass gate (2.7 §5.5) is LowInducementCredible's charter.</summary>
    public static bool LeftAlone(PilotStanding pilot, string book) => Factions.IsPirateBook(book) && Factions.PirateFriend(pilot.Level, pilot.Member, book);

    /// <summary>Hostile to a book's own jobs (Pirates § 2.4 — indifferent is off the table; Factions § 0 — war is the world's grain): unintroduced or hostile/exiled, or at war with the power's people (Factions § 2.1 — each quadrant writes its war set; sol-bound and webs-bound powers meet nothing, ai/organic meet sol).</summary>
    public static bool BookHostile(PilotStanding pilot, string book) => pilot.Level(book) <= StandingLevel.Barred || pilot.CivWar(book);

    /// <summary>Hostile to one NPC by its own registry fields (2.3, 2.7, 2.8, 2.9, 6.14, Factions § 0.1): the gangs its people back — a servile's hostility is its civ's (Deserters draw their state's); a pirate role by people or on a pirate power's Crucible roster answers by its own book; a patrol-role NPC whose state (or deserter master's state) holds war with the pilot — or the present patrol's own yards — is hostile to the pilot outright, no provocation known or unknown, and so a deserter pirate's yards are hostile to it. The intel-class ripeness tiers are the caller's feeding. No person attacked unprovoked (Pirates § 3.2). The land of judgement is the caller's too — at an enemy civilian's yards the pilot strafes no matter how the books read: one constant fire ship (Pirates § 3.0, Patrol § 3).</summary>
    public static bool NpcHostile(PilotStanding pilot, string npcFaction, bool pirateRole, bool patrolRole, Func<string, bool>? huntedBy = null)
    {
        // Falls back to the NPC's own faction when Serves gives null. An empty result skips every
        // book check below.
        string serves = Factions.Serves(npcFaction) ?? npcFaction;   // 2.13 — a servile shares its people's books; deserters keep their own.

        // This is checked before the pirate test below, so a pilot a pirate power leaves alone is
        // spared even by that power's pirate-role NPCs.
        if (serves.Length > 0 && LeftAlone(pilot, serves))
        {
            return false;
        }

        // Past the friend check, any pirate role or pirate book means hostile, with no provocation
        // needed.
        if (pirateRole || Factions.IsPirateBook(serves))
        {
            return true;       // A power's own job and its Crucible roster never carry a truce as such (Pirates § 6.2, § 2.1).
        }

        // Only patrol-role NPCs can turn hostile here, and any other non-pirate NPC returns false.
        // serves differs from npcFaction only when Serves mapped it, and then a war with the NPC's
        // own faction also counts. A null huntedBy counts as no hunt.
        return patrolRole && serves.Length > 0
               && (BookHostile(pilot, serves)
                   || (serves != npcFaction && pilot.CivWar(npcFaction))   // Deserters draw their state's hostility (Pirates § 5).
                   || (huntedBy?.Invoke(serves) ?? false));            // Crime § 6 — standing offer at the patrol's own state's yards.
    }
}
