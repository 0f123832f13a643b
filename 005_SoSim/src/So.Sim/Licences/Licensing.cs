using So.Sim.Fitting;
using So.Sim.Languages;
using So.Sim.Logistics;
using So.Sim.Skills;
using So.Sim.Social;

namespace So.Sim.Licences;

/// <summary>
/// The permission layer. <c>docs/47 - Licensing.md</c> D1..D4. Everything here is a pure
/// function of the catalogue, the hull catalogue, and the two ledgers - the fee path, the gate
/// and the dossier rows all call the SAME functions, so a live screen can never show "missing"
/// and then allow what it refused (docs/47 D11.1).
/// </summary>
public static class Licensing
{
    /// <summary><c>people:sol</c>, <c>people:ai</c>, <c>people:organic</c>, <c>people:rebel</c>
    /// name a field, not a hull lab, so they are not the particular people (docs/47 D9).</summary>
    public const string PeoplePrefix = "people:";

    /// <summary>The foreign-record surcharge on the Tier 5/6 fee (docs/47 D4.3).</summary>
    public const double ForeignRecordCost = 1.25;

    /// <summary>The specimen's <c>Any Commerce tree</c>: a cell that names the tree and THAT
    /// EVERY skill it gathers will do (docs/47 R1).</summary>
    public const string AnyCommerceDepth1 = "commerce:depth1";

    /// <summary>The four families every new pilot is trained in at creation
    /// (<see cref="GrantStarter"/>).</summary>
    public static readonly HullFamily[] StarterFamilies =
    {
        HullFamily.Warship, HullFamily.Industrial, HullFamily.Freight, HullFamily.Explorer,
    };

    /// <summary>The role cells each hull class asks, by class name: every inner group is one row,
    /// met by any one of its cells.</summary>
    public static readonly IReadOnlyDictionary<string, (string Skill, int Rank)[][]> RoleCells =
        new Dictionary<string, (string Skill, int Rank)[][]>(StringComparer.Ordinal)
    {
        // Inner arrays are alternatives and outer rows are all required. A light_fighter passes
        // with either weapons skill at 1, while a frigate needs both guided 2 and defensive 2. A
        // class missing from this table asks no role skill at all.
        ["light_fighter"] = [[("weapons.energy", 1), ("weapons.projectile", 1)]],
        ["interceptor"] = [[("weapons.energy", 1), ("weapons.projectile", 1)]],
        ["scout"] = [[("survey.analysis", 1)]],
        ["light_miner"] = [[("mining.mineral", 1)]],
        ["courier"] = [[(AnyCommerceDepth1, 1)]],
        ["gunship"] = [[("weapons.guided", 1)]],
        ["light_hauler"] = [[("commerce.supply_planning", 1)]],
        ["mining_cutter"] = [[("mining.drones", 1)]],
        ["salvager"] = [[("salvage.recycling", 1)]],
        ["colony_lighter"] = [[("manufacturing.facility", 1)]],
        ["surveyor"] = [[("survey.deep_scanning", 1)]],
        ["frigate"] = [[("weapons.guided", 2)], [("weapons.defensive", 2)]],
        ["mining_barge"] = [[("mining.heavy_extraction", 2)]],
        ["medium_freighter"] = [[("commerce.supply_planning", 2)]],
        ["salvage_ship"] = [[("salvage.recycling", 2)]],
        ["colony_transport"] = [[("manufacturing.facility", 2)]],
        ["expedition_ship"] = [[("survey.deep_scanning", 2)], [("flight.hazard_navigation", 1)]],
        ["tanker"] = [[("commerce.supply_planning", 2)]],
        ["destroyer"] = [[("weapons.heavy_gunnery", 3)]],
        ["cruiser"] = [[("weapons.heavy_gunnery", 3)]],
        ["light_carrier"] = [[("leadership.flight_deck", 3)]],
        ["heavy_industrial"] = [[("mining.exotic", 3), ("salvage.system_recovery", 3), ("commerce.bulk_freight", 3)]],
        ["deep_explorer"] = [[("flight.long_range", 3)]],
        ["tender"] = [[("leadership.maintenance_planning", 3)]],
        ["battleship"] = [[("weapons.heavy_gunnery", 4)]],
        ["fleet_carrier"] = [[("leadership.flight_deck", 4)]],
        ["capital_industrial"] = [[("mining.exotic", 4), ("salvage.system_recovery", 4), ("commerce.bulk_freight", 4)]],
        ["dreadnought"] = [[("weapons.heavy_gunnery", 4)], [("leadership.heavy_fleet", 3)]],
        ["story_capital"] = [[("weapons.heavy_gunnery", 4)], [("leadership.heavy_fleet", 3)]],
        ["flagship"] = [[("weapons.heavy_gunnery", 5), ("leadership.flight_deck", 5)]],
        ["mobile_shipyard"] = [[("manufacturing.capital_shipwright", 3)]],
        ["worldship"] = [[("manufacturing.facility", 5)], [("commerce.industrial_supply", 3)]],
        ["harvester"] = [[("mining.exotic", 5)]],
    };

    /// <summary>How long after the first Tier 4 flight the office issues the Tier 5 papers.</summary>
    public static readonly TimeSpan WatchlineFloor = TimeSpan.FromDays(91);

    /// <summary>How long after the Tier 5 papers the flag follows.</summary>
    public static readonly TimeSpan FlagChapter = TimeSpan.FromDays(28);

    // -- hull lines (docs/47 D16.6) -------------------------------------------------------
    // four chapters for Sol / AI / Organic, not for Rebel (D16.3) - frontier travel is its
    // qualification; Rebel's word for "earning papers" is to sell somebody out (D16.7).
    public static readonly TimeSpan AllianceOpens = TimeSpan.FromDays(30);
    /// <summary>
    /// Chapters open at day 30 and then every 30 days: days 30, 60, 90 and 120 for the four
    /// AllianceChapters.
    /// </summary>
    public static readonly TimeSpan AllianceChapterGap = TimeSpan.FromDays(30);
    /// <summary>
    /// 30 + 3 × 30 = 120 days. IssueCapitalPapers counts it from the later of the Tier 5 papers and
    /// the alliance join.
    /// </summary>
    public static readonly TimeSpan AllianceFloor = AllianceOpens + 3 * AllianceChapterGap;

    /// <summary>The chapters a hull line has.</summary>
    public const int AllianceChapters = 4;

    /// <summary>Members active within the window needed to convene one (D16.6).</summary>
    public const int AllianceMinActive = 5;

    /// <summary>Which tree a starter family is: the docs/16 hull order (flight.md names the tie
    /// table and stamps the family onto the catalogue). Not Science, and not the Pilot's Licence
    /// - twenty-three trees is not an opening menu (docs/47 D16.2).</summary>
    public static HullFamily FamilyOfTree(string tree) => tree switch
    {
        "weapons" => HullFamily.Warship,
        "mining" or "salvage" => HullFamily.Industrial,
        "commerce" => HullFamily.Freight,
        "survey" => HullFamily.Explorer,
        _ => HullFamily.None,
    };

    /// <summary>The foreign-record surcharge, as a share of the full class fee: records kept
    /// at another lab's scanner do not gate clean (docs/47 D4.3). The surcharge is on the points
    /// (L143), the whole price and its whole assembly ride on it, and paying more is welcome -
    /// goodwill is measured in reciprocal redeems, and the clean record itself is arithmetic.
    /// The KEY comparison is docs/47 D5.4: the Game Master and the catching up check
    /// <c>pilot.ORIGIN</c>; what remains of the pilot (onboarding.md L251) names no origin to
    /// compare with, and knowing-certified is the same value, so staying Onboarding reads as yours.</summary>
    public static double ForeignRecordShare(string pilotOrigin, HullDef hull, StandingLevel standingWithHullOrigin)
    {
        // The share is 1 for untiered hulls, for a matching origin, or for Trusted standing or
        // better with the hull's origin. Otherwise it is 1.25, so a 1,000 fee becomes 1,250.
        // HullOrigin only yields sol, ai or organic, so any other pilot origin reaches 1 only
        // through tier or standing.
        var origin = HullOrigin(hull);
        return hull.Tier <= 0 || origin == pilotOrigin || standingWithHullOrigin >= StandingLevel.Trusted
            ? 1d : ForeignRecordCost;
    }

    /// <summary>Sol, ai or organic - the four mechanical laboratories whose own wells (docs/17 D5).</summary>
    public static string HullOrigin(HullDef hull) => hull.Standard switch
    {
        SocketStandard.Ai => "ai",
        SocketStandard.Organic => "organic",
        _ => "sol",
    };

    /// <summary>Which laboratory a hull belongs to (docs/47 D9): the species names the lab for
    /// every well-known people (<c>rebel</c> is lab class and whale hunter, onboarding.md L77),
    /// so the shipyard is an origin, never a nation.</summary>
    public static string HullPeople(HullDef hull) => hull.Species switch
    {
        "sol" or "ai" or "organic" or "rebel" or "" => HullOrigin(hull),
        "slagpit" or "tithers" => "people:tithers",
        var species => PeoplePrefix + species,
    };

    /// <summary>The book named by a hull's origin token, or <c>null</c> for a well-known origin.</summary>
    public static string PeopleFamily(string people) => people.StartsWith(PeoplePrefix, StringComparison.Ordinal)
        ? people[PeoplePrefix.Length..] : null;

    /// <summary>The Origin Skill split the specimen leaves to this block (docs/47 D16.6):
    /// the four chapters the briefing reads of the pilot - ranks and three hours (L24) -
    /// handed over at seven-tenths each (L26). One known block, four starters, drawn once at
    /// creation: a row already held is left entirely alone, no ranks riding the buy, no rating.</summary>
    public static List<(HullFamily Family, int Risk)> GrantStarter(
        SkillSet skills, HullTraining training, out bool changed)
    {
        // changed stays false when every starter family and the flight book are already held, so
        // the caller can tell nothing was written.
        changed = false;
        var award = new List<(HullFamily Family, int Risk)>();
        foreach (var family in StarterFamilies)
            if (!training.Has(family, 1))
            {
                // This awards exactly the shortfall to tier 1: with Needed(1) at 100 and 30
                // already earned, 70 is awarded. Whatever Award yields is listed per family, in
                // StarterFamilies order.
                foreach (var risk in training.Award(family,
                    HullTraining.Needed(1) - training.Xp(family, 1)))
                    award.Add((family, risk));
                // A family already trained at tier 1 is skipped whole, with no XP and no entry in
                // the returned list.
                changed = true;
            }

        // Origin covers 1-2 already, so the ONLY hull skill the pilot holds at creation is the
        // flight book (bands.md L25). Ranks two..four of that book are NOT granted: that is
        // docs/32 L54's voyage-spent money, priced in shard ticks, and the grant's own 50
        // (training.md L291): giving away both twelve ticks and four book ranks was no task at all
        // and no one who was badge-chasing, which is everyone (policy 47, L35).
        if (skills.Rank("flight.light_hulls") < 1)
        {
            // This sets rank 1 while keeping the progress already recorded on the cell. Ranks
            // above 1 are never granted here.
            skills.Restore("flight.light_hulls", 1, skills.Progress("flight.light_hulls"));
            changed = true;
        }
        return award;
    }

    /// <summary>Which cell of the skill half a hull asks for: the pilot's booking, and since
    /// docs/47 D16 exactly four - <c>hull_qualification</c> names the <em>ceiling</em>
    /// (piloting.json: License clears cruiser and capital; 47's read of the catalogue), not a
    /// cell, and 1-2 are covered by Origin (D16.5).</summary>
    public static string PilotingCell(int tier) => tier switch
    {
        <= 1 => "flight.light_hulls",         // 1-2: Origin covers the pilot's own
        <= 3 => "flight.medium_hulls",        // 3
        4 => "flight.heavy_hulls",            // 4 - Advanced license
        _ => "flight.capital_hulls",          // 5-6 - Expert license
    };

    /// <summary>The other sanctioned check (docs/47 D16.5): the training eight hundred marks
    /// tops the empty cell out at Qualification 4 (flight.md L62); Expert is 3 books plus
    /// Heavy Fleet at two (flight.md L63); Dreadnought Qualification is <c>qualification.md</c>
    /// L30's ten-plus-2/4 - and the watchline question for Expert is docs/17 D5.3's, the same as
    /// for the Dreadnought, with a granted paper itself the answer (<see cref="PapersHeld"/>).</summary>
    public static (string Skill, int Rank)? OtherSkill(int tier) => tier switch
    {
        2 => ("flight.hull_qualification", 1),
        4 => ("leadership.group_coordination", 1),
        5 => ("leadership.heavy_fleet", 2),
        6 => ("leadership.heavy_fleet", 4),
        _ => null,
    };

    /// <summary>Whether this pilot holds the papers for the hull (docs/47 D16.4): origin and ladder
    /// answer by themselves at every tier below Expert; past it a warship also asks a granted paper,
    /// and the service can issue one only once its watchline has written the pilot up - which needs
    /// a standing to be on (the book given with no key, the call the dossier makes for a click).</summary>
    public static bool PapersHeld(HullDef hull, HullTraining training, StandingBook standing = null)
    {
        // Tier 1 and below never need papers, so every check below starts at tier 2.
        if (hull.Tier <= 1) return true;                       // class comes with the origin
        // the lab's own lines: Rebel has none (onboarding.md L77), the typed books say so.
        if (hull.Tier >= 5 && hull.Family == HullFamily.Warship && training.LogisticsOnly(hull.Faction))
            return false;                                      // nothing to convene, so nothing to hold
        // This runs after the LogisticsOnly refusal, so granted papers cannot override that
        // refusal for Tier 5+ warships. Granted papers settle the answer at their tier. A
        // dreadnought also needs the flag, unless PapersIssued reports zero for that tier.
        if (training.HasGrantedPapers(hull.Faction, hull.Tier))
            return hull.ClassName != "dreadnought"
                || training.HasFlag(hull.Faction)              // still carried, or no one left to ask
                || training.PapersIssued(hull.Faction, hull.Tier) == 0;   // service gone, the papers are the proof (L164)

        // Without a standing book only tiers 2 and 3 pass here. Tier 4 and up need granted papers.
        if (standing == null) return hull.Tier <= 3;           // no service: the origin check alone
        // Tier is 2 or more at this point, so TierStanding always returns a level. Tier 5 and
        // above always fail here: only granted papers open them.
        return hull.Tier <= 4 && standing.LevelOf(hull.Faction) >= TierStanding(hull.Tier)!.Value;
    }

    /// <summary>The standing the four bought papers rest on (docs/47 L131): origin and ladder
    /// already answer every lab's destroyer, cruiser, carrier and frigate when the price is filled.</summary>
    public static StandingLevel? TierStanding(int tier) => tier switch
    {
        <= 1 => null,
        2 => StandingLevel.Trusted,       // destroyer
        3 => StandingLevel.Bonded,   // cruiser
        4 => StandingLevel.Sworn,            // carrier
        _ => StandingLevel.Known,         // frigate
    };

    /// <summary>The level a given tier's hull asks when bought.</summary>
    public static StandingLevel BuyLevel(int tier) => TierStanding(tier) ?? StandingLevel.Listed;

    /// <summary>docs/47 L131's chain on the watchline cadence (L129): once the pilot stands at the
    /// frigate's level or above, the service that told the department is the office that
    /// issues them, each paper of a chapter is issuable on the <em>earlier</em> of
    /// <c>offered + 91</c> and the third course at Tier 5, and the flag concludes that line at
    /// the fourth - <c>58 + 91 = 149</c> days, which caps D4's 165-day surcharge to 16 (L131's own
    /// numbers).</summary>
    public static IReadOnlyList<string> IssueCapitalPapers(
        HullTraining training, StandingBook standing, string faction, DateTimeOffset now,
        // The story half (docs/39 L34, L36): with a watchline on the faction the story's register is
        // the capital office, and this clock paper is its trigger - so the chain stands back whole.
        // storyLinesOn is the frontier's own flag (L43): off, the second clock is the whole chapter.
        // alliance is the hull line's (docs/47 D16.6), read off atAlliance exactly as office
        // and flag are: third, a month after opening, a month after the second, each a month
        // after the one before; sixth, a month after the third for a pilot at that same level or
        // above and at least five members active within that window. null reads docs/47 L131's
        // line as it stood, so none of this asks a hull line at all - 48's off switch.
        AllianceTie? alliance = null, bool storyLinesOn = true)
    {
        // The three grants are checked in order within one call. Each is skipped once its own Has
        // check reports it held.
        var issued = new List<string>();
        // All stored times compared here are Unix seconds, and the floors are converted to whole
        // seconds to match.
        var seconds = now.ToUnixTimeSeconds();
        // Zero means no Tier 4 flight is recorded, which blocks the Tier 5 papers.
        var offered = training.T4FirstFlown(faction);
        // With story lines on and a watchline on the faction, the story owns the Tier 5 papers and
        // the flag. The Tier 6 check below ignores this.
        var capitalLine = storyLinesOn && StoryLines.HasWatchline(faction);
        // Tier 5 papers need Known standing or better, this faction as primary, and 91 days since
        // the first Tier 4 flight. A first flight on day 10 makes them issuable from day 101.
        if (!capitalLine && !training.HasGrantedPapers(faction, 5) && offered > 0
            && standing.LevelOf(faction) >= StandingLevel.Known
            && standing.Primary == faction
            && seconds - offered >= (long)WatchlineFloor.TotalSeconds)
        {
            training.GrantPapers(faction, 5, seconds);
            issued.Add("papers5");
        }

        // flag when the fourth course has had its own full quarter after delivery. Same gap
        // for the path with no offering: the chapter still opens a month after the second clock.
        var officeOffered = training.PapersIssued(faction, 5);
        // officeOffered is read after the grant above. The flag follows 28 days after the Tier 5
        // papers: papers on day 101, flag from day 129.
        if (!capitalLine && officeOffered > 0 && !training.HasFlag(faction)
            && seconds - officeOffered >= (long)FlagChapter.TotalSeconds)
        {
            training.GrantFlag(faction, seconds);
            issued.Add("flag");
        }

        // Tier 6 needs Tier 5 papers, an alliance tie with at least five active members, and Known
        // standing with this faction as primary. It also needs 120 days from the later of the
        // papers and the join: papers on day 0 and a join on day 40 make it issuable from day 160.
        // A null alliance never issues it.
        if (officeOffered > 0 && alliance is { } tie && !training.HasGrantedPapers(faction, 6)
            && standing.Primary == faction
            && standing.LevelOf(faction) >= StandingLevel.Known
            && tie.ActiveMembers >= AllianceMinActive
            && seconds - Math.Max(officeOffered, tie.Joined.ToUnixTimeSeconds())
               >= (long)AllianceFloor.TotalSeconds)
        {
            training.GrantPapers(faction, 6, seconds);
            issued.Add("papers6");
        }
        // Tokens come back in grant order, "papers5", "flag", "papers6". An empty list means
        // nothing was issued.
        return issued;
    }

    /// <summary>The flight-licence step past tier 1 is one fee per class per faction
    /// (docs/17 D5.5; docs/47 D16.1: the dreadnought step is one more). The dreadnought keys on
    /// its class name, <c>faction:dreadnought</c>, not on its tier.</summary>
    public static string FeeKey(HullDef hull) => hull.Tier > 1 && !hull.IsCraft
        ? hull.ClassName == "dreadnought" ? hull.Faction + ":dreadnought" : $"{hull.Faction}:{hull.Tier}"
        : null;

    /// <summary>One honest reading of what qualifies this pilot for a hull (docs/47 D11.3 /
    /// D11.4): one row per thing it asks, in question order - the cell, the book with the skill
    /// that gathers its rank, the sanctioned check, the papers - and the same shape of row for a
    /// tier-bought class (<see cref="PapersHeld"/>'s text only survives in <see cref="ReadyRow.Met"/>, the UI
    /// still names what sits in the way). The dossier's rows ARE these rows; the fee
    /// check is exactly these with the fee ledger and the chapters answered (docs/47 D11.1).</summary>
    public static IReadOnlyList<ReadyRow> ReadyToFly(HullDef hull, SkillSet skills,
        HullTraining training, StandingBook standing = null, LanguageGate language = null)
    {
        var rows = new List<ReadyRow>();
        // An empty list makes CanFly true, because All over no rows holds. Craft and untiered
        // hulls therefore pass with no checks.
        if (hull.Tier <= 0 || hull.IsCraft) return rows;            // docs/16 - EVA is no licence

        // There is always exactly one piloting row, asking rank 1 of the tier's cell.
        var cell = PilotingCell(hull.Tier);
        rows.Add(new ReadyRow(ReadyRowKind.Piloting, skills.LiveRank(cell) >= 1, cell, 1, HullFamily.None, hull.Tier));
        // The row carries current and needed XP so it can show progress, not just met or unmet.
        rows.Add(new ReadyRow(ReadyRowKind.Training, training.Has(hull.Family, hull.Tier), "",
            0, hull.Family, hull.Tier, training.Xp(hull.Family, hull.Tier), HullTraining.Needed(hull.Tier)));
        // Each group adds one Skill row. A class not in RoleCells adds none.
        if (RoleCells.TryGetValue(hull.ClassName, out var groups))
            foreach (var group in groups)
            {
                // Meets reads commerce:depth1 as any depth-1 commerce skill at the rank.
                var any = group.Any(cell => Meets(skills, cell.Skill, cell.Rank));
                // The row names the first met cell when one is met, else the group's first cell as
                // the one to aim for.
                var shown = any ? group.First(cell => Meets(skills, cell.Skill, cell.Rank)) : group[0];
                rows.Add(new ReadyRow(ReadyRowKind.Skill, any, shown.Skill, shown.Rank, HullFamily.None, hull.Tier));
            }

        // Only tiers 2, 4, 5 and 6 have a sanctioned check.
        if (OtherSkill(hull.Tier) is var (skill, rank))
            rows.Add(new ReadyRow(ReadyRowKind.OtherSkill, skills.LiveRank(skill) >= rank,
                skill, rank, HullFamily.None, hull.Tier));
        // Tier 1 needs no papers row, since PapersHeld is always true below tier 2.
        if (hull.Tier >= 2)
            rows.Add(new ReadyRow(ReadyRowKind.Papers, PapersHeld(hull, training, standing),
                "", 0, HullFamily.None, hull.Tier, 0, 0, hull.Faction));
        // A language row appears only when a gate is supplied, the hull's people differ from the
        // pilot's origin, and BandIn has a band for them. Working or better meets it, and both
        // bands ride along as numbers for the progress display.
        if (language != null && HullPeople(hull) is var people && people != language.PilotOrigin
            && language.BandIn(people) is { } band)
            rows.Add(new ReadyRow(ReadyRowKind.Language, band >= LanguageBand.Working,
                people, 0, HullFamily.None, hull.Tier, (long)band, (long)LanguageBand.Working));
        return rows;
    }

    /// <summary>Whether this pilot meets a cell, faithful to means (docs/47 R1): a named tree
    /// and Any mean every skill under it at that depth, a plain id its own.</summary>
    static bool Meets(SkillSet skills, string cell, int rank) => cell == AnyCommerceDepth1
        ? skills.Catalog.InTree("commerce").Any(s => s.Depth == 1 && skills.LiveRank(s.Id) >= rank)
        : skills.LiveRank(cell) >= rank;

    /// <summary>Which seat count the pilot's signature equipment qualifies them to fly right now
    /// (docs/04 L78 - "four is the hull-qualification ceiling"): below License the package's one
    /// piloted station is the whole seat count (<c>1</c>), Advanced (45) reads the catalogue's
    /// three, and Expert/Dreadnought (4) reads all four - the standard qualified-pilot allowance
    /// crew can meet a fourth post on the same hulls without a separate licence class of their own.</summary>
    public static int LayoutCap(SkillSet skills)
    {
        // flight.hull_qualification ranks map to seat counts: 0-1 gives 1, 2-3 gives 2, 4 gives 3,
        // and 5 or more gives 4.
        var rank = skills.LiveRank("flight.hull_qualification");
        return rank >= 5 ? 4 : rank >= 4 ? 3 : rank >= 2 ? 2 : 1;
    }

    /// <summary>The check, and the same function the panel paints its rows from.</summary>
    public static bool CanFly(HullDef hull, SkillSet skills, HullTraining training,
        StandingBook standing = null, LanguageGate language = null)
        => ReadyToFly(hull, skills, training, standing, language).All(r => r.Met);

    /// <summary>The one page's own button (docs/47 D11.4): the first unmet cell, the sanctioned
    /// check or the book's first rank, none when the rows evaluate the only way they use here.</summary>
    public static (string Skill, int Rank)? NextSkillToFly(HullDef target, SkillSet skills,
        HullTraining training, StandingBook standing = null)
    {
        // No language gate is passed, so language rows never appear here.
        foreach (var row in ReadyToFly(target, skills, training, standing))
        {
            // Training, papers and language rows have no skill to buy, so only skill-kind rows can
            // yield a suggestion.
            if (row.Met || row.Kind is not (ReadyRowKind.Piloting or ReadyRowKind.Skill or ReadyRowKind.OtherSkill)) continue;
            var def = skills.Catalog.Find(row.Skill);
            // The target is capped at the skill's MaxRank. A row asking 5 of a skill that maxes at
            // 3 suggests 3, and once rank 3 is held the row is passed over. Skills missing from
            // the catalogue or not live are skipped, and null comes back when no row remains.
            if (def is { Live: true } && skills.Rank(row.Skill) < Math.Min(row.Rank, def.MaxRank))
                return (row.Skill, Math.Min(row.Rank, def.MaxRank));
        }
        return null;
    }

    /// <summary>The first unmet row a row list itself ordered - the panel's one button per
    /// screen, and the test's way of reading that order without re-deriving it.</summary>
    public static ReadyRow NextStep(IReadOnlyList<ReadyRow> rows)
        // training first, then papers, then the rest, piloting last.
        => rows.Where(r => !r.Met)
           .OrderBy(r => r.Kind switch { ReadyRowKind.Training => 0, ReadyRowKind.Papers => 1, ReadyRowKind.Piloting => 3, _ => 2 })
               .FirstOrDefault();
}
