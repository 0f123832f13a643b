using System.Runtime.CompilerServices;
using System.Text.Json;
using So.Catalog;
using So.Sim.Colonies;
using So.Sim.Fleet;
using So.Sim.Logistics;
using So.Sim.Mining;
using So.Sim.World;

namespace So.Sim.Encounters;

/// <summary>
/// Regional events: rare world-states that open in a region for a while and
/// press on that region and nowhere else. The definitions are one data file
/// (<see cref="File"/>, the mods' extension point: a new event is a definition,
/// not a method). This class loads and validates them, picks the systems an
/// event may centre on, builds the occurrences a trigger starts and the routes
/// and buoys some kinds use. The scheduled occurrences are
/// <see cref="RegionalSchedule"/>'s: seeded and found again from the clock, so
/// everyone reading the same galaxy at the same minute gets the same window.
/// </summary>
public static class RegionalEvents
{
    /// <summary>
    /// Validate holds every join window to these bounds; Triggered draws whole hours within the
    /// definition's own pair.
    /// </summary>
    public const double WindowMinHours = 48;
    public const double WindowMaxHours = 72;
    public const int MajorPerOriginPerQuarter = 2;

    /// <summary>The longest a mark lasts.</summary>
    public const double MarkMaxHours = 24;

    /// <summary>The heaviest levy a mark may charge: a fee, not a ban.</summary>
    public const double LevyMax = 0.25;

    /// <summary>The longest a headline is, whatever it is the headline of.</summary>
    public const int HeadlineMax = 170;

    /// <summary>The most systems a convoy's route may run (one region, never
    /// everywhere).</summary>
    public const int RouteMax = 10;

    /// <summary>The biggest move an event may make in standing with any one
    /// faction.</summary>
    public const int StandingMax = 300;

    /// <summary>The lightest a listed effect may be and the heaviest: bounded
    /// weather, never ruin.</summary>
    public const double EffectMin = 0.25;
    public const double EffectMax = 3.0;

    /// <summary>The most a supply or salvage contract pays over its good's
    /// reference price.</summary>
    public const double PayMax = 2.0;

    public const string File = "regional_events.json";

    /// <summary>
    /// Mixed into the galaxy seed for every draw here; changing it moves every occurrence, every
    /// centre order and every pick.
    /// </summary>
    private const ulong Salt = 5928222864691840342UL;

    /// <summary>The catalogue part holding the definitions: none when the file
    /// is missing.</summary>
    public static readonly CatalogPart<IReadOnlyList<RegionalEventDef>> Part =
        new("regional_events", set => set.Files.Has(File) ? Parse(set.Files.Text(File)) : []);

    /// <summary>Every event a run schedules: defined in one place, so that a mod
    /// adding a kind adds to the catalogue's own <c>regional_events.json</c>
    /// rather than to a list here.</summary>
    public static IReadOnlyList<RegionalEventDef> All =>
        CatalogSet.Current.Get(Part);

    /// <summary>
    /// The file's root object: only its event list is read.
    /// </summary>
    private sealed class FileShape
    {
        public RegionalEventDef[] Events { get; set; } = [];
    }

    /// <summary>Throws on any invalid definition, naming every problem at
    /// once.</summary>
    public static IReadOnlyList<RegionalEventDef> Parse(string json)
    {
        // A file that is JSON null, or has no events, yields an empty list, which validates and
        // loads as no events.
        var defs = JsonSerializer.Deserialize<FileShape>(json, EncounterCatalog.Json)
                       ?.Events ?? [];
        var errors = Validate(defs);
        if (errors.Count > 0)
            throw new FormatException(File + ": " + string.Join("; ", errors));
        return defs;
    }

    public static readonly IReadOnlySet<string> PermanentKinds =
        new HashSet<string>(StringComparer.Ordinal)
        { "place", "wreck", "border", "name", "rumour" };

    public static readonly IReadOnlySet<string> Kinds =
        new HashSet<string>(StringComparer.Ordinal)
        { "quiet_lane", "grey_count", "choose_name", "halo_burst",
          "famine", "quarantine", "convoy_war", "glut", "embargo",
          "bubble", "kilonova", "comet_shower", "runaway_star",
          "cold_wanderer", "long_count", "countdown", "collapse",
          "rising", "shepherds", "almanac", "hollow_sun", "pilgrimage",
          "exodus", "procession", "reef_tide", "breathing_gate",
          "collection", "feast", "supernova", "gamma_ray_burst",
          "gw_chirp", "lone_signal", "strike", "salvage_boom",
          "lien_auction", "migration" };

    /// <summary>The events whose fiction includes the region's price moving:
    /// they need market weather or contracts, and a settled centre.</summary>
    public static readonly IReadOnlySet<string> MarketKinds =
        new HashSet<string>(StringComparer.Ordinal)
        { "famine", "quarantine", "convoy_war", "glut", "embargo",
          "bubble", "collection", "feast", "salvage_boom" };

    /// <summary>The kinds that stand at a port: their centre is settled and
    /// claimed.</summary>
    public static readonly IReadOnlySet<string> PortKinds =
        new HashSet<string>(StringComparer.Ordinal)
        { "lien_auction" };

    /// <summary>The kinds that run as an escorted contract along a route.</summary>
    public static readonly IReadOnlySet<string> ContractKinds =
        new HashSet<string>(StringComparer.Ordinal)
        { "migration" };

    /// <summary>What an event may wait for: nothing, which is the schedule, or
    /// a battle. A triggered event runs where its trigger happened and is never
    /// scheduled.</summary>
    public static readonly IReadOnlySet<string> Triggers =
        new HashSet<string>(StringComparer.Ordinal) { "", "battle" };

    /// <summary>What a player contributes to an event. <c>tend</c> belongs to
    /// the countdown, <c>foretold</c> is a prediction checked by being where
    /// the almanac said it would be, <c>claim</c> is a buoy claimed in a
    /// strike and <c>bid</c> a sealed lot bid on at a lien auction.</summary>
    public static readonly IReadOnlySet<string> Contributions =
        new HashSet<string>(StringComparer.Ordinal)
        { "scout", "witness", "vote", "deliver", "trade", "escort",
          "tend", "foretold", "claim", "bid" };

    /// <summary>A border event runs in the region on that side. Two sides exist.</summary>
    public static readonly IReadOnlySet<string> Borders =
        new HashSet<string>(StringComparer.Ordinal) { "ai", "organic" };

    /// <summary>The holders an event may belong to: one faction's own bad
    /// week, not the Frontier's.</summary>
    public static readonly IReadOnlySet<string> Holders = So.Sim.Social.Holders.SolFrontier;

    /// <summary>Returns every problem found, so a definition is checked
    /// against rules it cannot state in JSON: the window bounds, the two-jump
    /// radius, the single join window, the permanent changes.</summary>
    public static List<string> Validate(IReadOnlyList<RegionalEventDef> defs)
    {
        var errors = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var d in defs)
        {
            var at = d.Id.Length > 0 ? d.Id : "(no id)";
            void Bad(string why) => errors.Add($"{at}: {why}");
            // An empty id never enters the set, so several id-less events each get this one error
            // and no duplicate error on top.
            if (d.Id.Length == 0 || !seen.Add(d.Id))
                Bad("needs a unique id");
            if (d.Name.Length == 0) Bad("needs a name");
            if (!Kinds.Contains(d.Kind))
                Bad($"unknown kind '{d.Kind}'");
            if (!Contributions.Contains(d.Contribute))
                Bad($"unknown contribution '{d.Contribute}'");
            // Exactly two bounds, each within 48-72 h, the low one not above the high.
            if (d.WindowHours.Length != 2 || d.WindowHours[0] < WindowMinHours
                                          || d.WindowHours[1] > WindowMaxHours
                                          || d.WindowHours[0] > d.WindowHours[1])
                Bad($"the join window must be within {WindowMinHours}-{WindowMaxHours} h (house rule 1)");
            if (d.PeriodDays.Length != 2 || d.PeriodDays[0] <= 0
                                         || d.PeriodDays[0] > d.PeriodDays[1])
                Bad("needs a period [min, max] in days");
            if (d.FirstDay < 0) Bad("the first day cannot be before the epoch");
            if (d.RadiusJumps is < 0 or > 2)
                Bad("a region is its centre and at most 2 jumps round it (one region, never everywhere)");
            if (d.Budget < 0) Bad("a budget cannot be negative");
            if (d.YearBook.Length == 0)
                Bad("every event writes the Year Book (house rule 6)");
            if (d.Opening.Length == 0)
                Bad("needs an opening headline (the region must know, to come or to stay away)");
            if (d.Opening.Length > HeadlineMax)
                Bad($"the opening headline is longer than {HeadlineMax} characters");
            foreach (var p in d.Permanent)
                if (!PermanentKinds.Contains(p))
                    Bad($"permanent change '{p}' is not a place, wreck, border, name or rumour (house rule 4)");

            if (d.Phases.Length == 0) Bad("needs phases");
            // Triggered gives the drawn window length to this one phase; any other phase runs on
            // its own hours.
            if (d.Phases.Count(p => p.Window) != 1)
                Bad("exactly one phase is the join window");
            foreach (var p in d.Phases)
            {
                if (p.Headline.Length == 0)
                    Bad($"phase '{p.Id}' ends without a headline (house rule 8)");
                if (p.Headline.Length > HeadlineMax)
                    Bad($"phase '{p.Id}'s headline is longer than {HeadlineMax} characters " +
                        "(the news line holds 200 with the names filled)");
                if (!p.Window && p.Hours <= 0) Bad($"phase '{p.Id}' needs hours");
                if (p.Change.Length > 0 && !d.Permanent.Contains(p.Change))
                    Bad($"phase '{p.Id}' changes '{p.Change}', which the event does not list as permanent");
            }
            if (d.Phases.Length > 0 && d.Phases[^1].Change.Length == 0)
                Bad("the last phase must leave a physical change (house rule 8)");
            if (d.Contribute == "witness" && !d.Phases.Any(p => p.Witness))
                Bad("a witness event needs a witness phase");
            if (d.Contribute == "vote" && d.Names.Length < 2)
                Bad("a vote needs at least two names from the filtered list");
            // The shortest period must outlast the longest occurrence, counted with the window at
            // its maximum. With 10 h of other phases and a 72 h window, 82 h in all, a 3-day
            // minimum (72 h) fails and 4 days (96 h) passes.
            if (d.PeriodDays.Length == 2 && d.WindowHours.Length == 2
                && d.PeriodDays[0] * 24 <= TotalHours(d, d.WindowHours[1]))
                Bad("its period must be longer than its phases");
            foreach (var e in d.Market.Concat(d.Phases.SelectMany(p => p.Market)))
            {
                if (e.Goods.Length == 0) Bad("a market effect names its goods");
                if (e.Ask is < EffectMin or > EffectMax
                    || e.Bid is < EffectMin or > EffectMax)
                    Bad($"a market effect's ask and bid stay within x{EffectMin}-x{EffectMax} (bounded weather, never ruin)");
                if (e.Stock is < 0 or > 1)
                    Bad("a market effect's stock is a share, 0-1");
            }
            // The two are one thing: weather means the economy answers, and
            // the shapes that do not walk the weather do not declare it.
            if (MarketKinds.Contains(d.Kind) && !d.Economy)
                Bad("an economy event needs market weather or contracts");
            // Outside the market kinds, the economy flag is allowed only for a contract kind, and
            // then only with no market effect on the event or on any phase.
            if (d.Economy && !MarketKinds.Contains(d.Kind)
                && !(ContractKinds.Contains(d.Kind)
                     && d.Market.Length == 0
                     && d.Phases.All(p => p.Market.Length == 0)))
                Bad("market weather and contracts belong to the economy kinds");

            // Contracts: a known job with its goods and pay, a budget of the
            // event's own and a phase that posts them.
            if (d.Fix is { } fix)
            {
                if (fix.Job is not ("supply" or "convoy" or "salvage" or "escort"))
                    Bad($"unknown contract '{fix.Job}'");
                if (fix.Job == "supply" && fix.Goods.Length == 0)
                    Bad("a supply contract names its goods");
                if (fix.Job is "supply" or "salvage"
                    && fix.Pay is <= 0 or > PayMax)
                    Bad($"a {fix.Job} contract pays more than nothing and at most x{PayMax} the reference price");
                if (fix.Job is "convoy" or "escort" && fix.UnitPay <= 0)
                    Bad($"a {fix.Job} contract pays per unit (freight, or a leg flown)");
                if (fix.Job == "salvage" && d.Trigger != "battle")
                    Bad("a salvage contract works the wrecks of the battle that started the event");
                if (fix.Job == "escort" && (d.Route == 0 || d.Convoy is not { Ships: > 0 }))
                    Bad("an escort contract flies beside a route convoy that can lose ships");
                if (fix.Tranches.Length == 0 || fix.Tranches.Any(t => t <= 0))
                    Bad("contract sizes must be positive");
                if (fix.Ends && fix.Target <= 0)
                    Bad("an event that ends by delivery needs a target");
                if (fix.Ends && d.Fixed.Length == 0)
                    Bad("an event players can fix needs the headline its fix writes (house rule 8)");
                if (d.Fixed.Length > HeadlineMax)
                    Bad($"the fixed headline is longer than {HeadlineMax} characters");
                if (d.Budget <= 0)
                    Bad("an event that posts contracts needs its own budget (house rule 7: never the local boards)");
                if (!d.Phases.Any(p => p.Contracts))
                    Bad("an event with contracts posts them in some phase");
            }
            else if (d.Phases.Any(p => p.Contracts))
                Bad("a phase posts contracts the event does not have");

            // The door into an event: a mark, with a bounded life and a levy
            // that is a fee, not a ban.
            if (d.Contribute == "deliver" && d.Fix == null)
                Bad("a deliver event needs contracts");
            if (d.Mark is { } mk)
            {
                if (mk.Id.Length == 0) Bad("a mark needs an id");
                if (mk.Hours is <= 0 or > MarkMaxHours)
                    Bad($"a mark lasts at most {MarkMaxHours} h (post-launch #10: cargo, time and fees only)");
                if (mk.Levy is < 0 or > LevyMax)
                    Bad($"a mark's levy is a fee of at most {LevyMax:P0}");
            }
            if (d.TitleAfter < 1)
                Bad("a title is earned after at least one contribution");
            ValidateSlice44(d, Bad);
            ValidateEvB(d, Bad);

            // The escalation, validated against the event it replaces: the
            // replacement inherits the original, so its numbers are checked
            // as what would fire, whichever of the two that is.
            if (d.Escalation is { } esc)
            {
                if (esc.Every < 2)
                    Bad("an escalation replaces at most every second occurrence");
                if (esc.Event is not { } replaces)
                {
                    Bad("an escalation names its event");
                    // With no replacement there is nothing more to check for this event.
                    continue;
                }
                // Fills the replacement from the original before it is checked, so it is validated
                // as what would fire.
                esc.Inherit(d);
                if (replaces.Id == d.Id || seen.Contains(replaces.Id)
                    || defs.Any(o => o.Id == replaces.Id))
                    Bad("an escalation has an id of its own");
                // The replacement is validated on its own, so its uniqueness check sees only
                // itself; the id test above covers the rest of the file. Its errors carry this
                // event's id.
                foreach (var why in Validate(new[] { replaces }))
                    errors.Add($"{at} escalation {why}");
            }
        }
        return errors;
    }

    /// <summary>The rules for holders, borders, routes and convoys, the
    /// countdown, the almanac's ledger, the Long Count's pieces, marks, sites
    /// and standing.</summary>
    private static void ValidateSlice44(RegionalEventDef d, Action<string> Bad)
    {
        if (d.Holder.Length > 0 && !Holders.Contains(d.Holder))
            Bad($"unknown holder '{d.Holder}'");
        if (d.Border.Length > 0 && !Borders.Contains(d.Border))
            Bad($"a border event runs on the Calcine's or the Ossari's border, not '{d.Border}'");
        if (d.Border.Length > 0 && (d.Holder.Length > 0 || MarketKinds.Contains(d.Kind)))
            Bad("a border event has no frontier holder or market");
        // Zero is no route; any other value is 2 to RouteMax systems.
        if (d.Route is not 0 && d.Route is < 2 or > RouteMax)
            Bad($"a route is 2-{RouteMax} systems (one region, never everywhere)");
        // A route and the escort contribution go together, each requiring the other.
        if ((d.Route > 0) != (d.Contribute == "escort"))
            Bad("a route is escorted, and only a route can be");
        if (d.Convoy is not null && d.Route == 0)
            Bad("a convoy needs a route");
        if (d.Convoy is { Ships: > 0 } c
            && (c.Lost.Length == 0 || c.Lost.Length > HeadlineMax))
            Bad($"a convoy that can lose ships needs its loss headline (at most {HeadlineMax} characters)");
        if (d.Convoy is { Ships: < 0 })
            Bad("a convoy cannot set out with fewer than no ships");
        if (d.Anchored && d.Route > 0)
            Bad("a route moves; it cannot be anchored");
        if (d.Once && (d.Route > 0 || d.Escalation != null))
            Bad("a once-only event is one occurrence: no route and no escalation");
        if (d.Fauna.Length > 0 && d.Route == 0 && !d.Phases.Any(p => p.Witness))
            Bad("fauna ride a route or answer a witness phase");
        if ((d.Kind == "countdown") != (d.Countdown is not null))
            Bad("the countdown kind and its countdown go together");
        if (d.Countdown is { } cd)
        {
            if (d.Contribute != "tend")
                Bad("the countdown is tended or broken");
            // The zero is the window phase. It must be a witness phase with at least one count
            // phase before it, and those count phases together run 24 hours or more.
            var z = Array.FindIndex(d.Phases, p => p.Window);
            if (z < 1 || !d.Phases[z].Witness)
                Bad("the countdown's window is its zero: a witness phase after the count");
            else if (d.Phases[..z].Sum(p => p.Hours) < 24)
                Bad("the count runs at least a day before zero (a visible count)");
            if (cd.Radius <= 0 || cd.TendSpeed <= 0 || cd.BreakSeconds <= 0)
                Bad("the countdown needs its reach, a tending speed and a breaking total");
            if (cd.Broken.Length == 0 || cd.Broken.Length > HeadlineMax
                || cd.Through.Length > HeadlineMax)
                Bad($"the countdown's broken headline is needed and its headlines are at most {HeadlineMax} characters");
            if (!d.Permanent.Contains("place"))
                Bad("the countdown opens a place");
        }
        else if (d.Contribute == "tend")
            Bad("only the countdown is tended");
        if ((d.Kind == "almanac") != (d.Ledger is not null))
            Bad("the almanac kind and its ledger go together");
        // False is at least one and under Entries, so a ledger always holds at least one true
        // entry.
        if (d.Ledger is { } l
            && (l.Entries is < 2 or > 8 || l.False is < 1 || l.False >= l.Entries))
            Bad("a ledger holds 2-8 entries, at least one false and one true");
        if ((d.Contribute == "foretold") != (d.Ledger is not null))
            Bad("a ledger is checked by being where it said, and only a ledger is");
        if (d.Pieces.Length != 0
            && (d.Kind != "long_count" || d.Pieces.Length < 2
                || d.Pieces.Any(p => p.Length == 0 || p.Length > 200)))
            Bad("the relay's pieces belong to the Long Count: two or more, each a line");
        // A presence mark needs a route and no levy; a dock mark needs a market kind.
        if (d.Mark is { } mk && (mk.On is not ("dock" or "presence")
                                 || mk.On == "presence" && (d.Route == 0 || mk.Levy != 0)
                                 || mk.On == "dock" && !MarketKinds.Contains(d.Kind)))
            Bad("a mark is set on docking at a region port, or on presence with a passing convoy (no levy)");
        if (d.Site is not ("" or "centre" or "revealed"))
            Bad($"a site stands at the centre or the revealed system, not '{d.Site}'");
        if (d.SiteKind is not ("derelict" or "monument"))
            Bad($"a site is a derelict or a monument, not '{d.SiteKind}'");
        if (d.Site.Length > 0 && !d.Permanent.Contains("wreck") && !d.Permanent.Contains("place"))
            Bad("a standing site is a wreck or a place the event lists as permanent");
        foreach (var (faction, move) in d.Standing)
            if (faction.Length == 0 || Math.Abs(move) > StandingMax)
                Bad($"standing moves at most {StandingMax} with a named faction");
    }

    /// <summary>The rules for triggered events: a triggered event starts where
    /// its trigger happened and is bounded to that one region, so it is one
    /// occurrence. Battle is the one trigger; the shapes it takes are the
    /// salvage boom and lien auction already in <see cref="Kinds"/>, and the
    /// strike and the auction are bounded here.</summary>
    private static void ValidateEvB(RegionalEventDef d, Action<string> Bad)
    {
        if (!Triggers.Contains(d.Trigger))
            Bad($"unknown trigger '{d.Trigger}'");
        // A trigger rules out every shape that needs more than one region or more than one
        // occurrence.
        if (d.Trigger.Length > 0
            && (d.Route > 0 || d.Major || d.Once || d.Escalation != null
                || d.Border.Length > 0 || d.Anchored))
            Bad("a triggered event is one region where its trigger happened: no route, border, anchor, escalation, once or major slot");
        if ((d.Kind == "salvage_boom") != (d.Trigger == "battle"))
            Bad("the Salvage Boom, and only it, starts where a battle was");
        if ((d.Kind == "strike") != (d.Strike is not null))
            Bad("the strike kind and its claim buoys go together");
        if ((d.Contribute == "claim") != (d.Strike is not null))
            Bad("claim buoys are claimed, and only they are");
        if (d.Strike is { } sk)
        {
            if (sk.Ores.Length == 0 || sk.Ores.Any(o => !o.StartsWith("ore.", StringComparison.Ordinal)))
                Bad("a strike names its ores (ore.* ids)");
            if (sk.Buoys is < 1 or > 12 || sk.Tonnes is <= 0 or > 50
                || sk.Radius is < 50 or > 2000
                || sk.HoldSeconds is < 1 or > 600 || sk.HoldSpeed <= 0)
                Bad("a strike has 1-12 buoys, 0-50 t a seam, a 50-2000 m reach, a 1-600 s hold and a hold speed");
        }
        if ((d.Kind == "lien_auction") != (d.Lien is not null))
            Bad("the lien auction kind and its lots go together");
        if ((d.Contribute == "bid") != (d.Lien is not null))
            Bad("sealed lots are bid on, and only they are");
        if (d.Lien is { } lien)
        {
            if (lien.Lots is < 1 or > 8)
                Bad("an estate goes up in 1-8 lots");
            if (lien.Goods.Length == 0 && lien.Fittings.Length == 0)
                Bad("an estate holds cargo or fittings");
            if (lien.Tonnes.Length != 2 || lien.Tonnes[0] <= 0 || lien.Tonnes[1] < lien.Tonnes[0]
                || lien.Pieces.Length != 2 || lien.Pieces[0] < 1 || lien.Pieces[1] < lien.Pieces[0])
                Bad("a lot's tonnes and pieces are [min, max] ranges above zero");
        }
        // The corridor kind: an occurrence is a journey, so it rides a route
        // and that route is the escorted contract's.
        if (d.Kind == "migration" && (d.Route == 0 || d.Contribute != "escort"
                                      || d.Fix is not { Job: "escort" }))
            Bad("a migration is a route escorted under contract");
    }

    /// <summary>The occurrence a trigger starts at <paramref name="centre"/>
    /// at <paramref name="start"/>, or null for a scheduled event, a centre
    /// the number cannot hold or a start before the epoch. Its number packs
    /// the start and the centre (<see cref="TriggeredAt"/>), so the same
    /// trigger always builds the same occurrence.</summary>
    public static RegionalEvent? Triggered(Galaxy galaxy, RegionalEventDef def, uint centre, long start)
    {
        // Null for a scheduled event, for a centre that does not fit the 24 bits the number gives
        // it, or for a start before the epoch, whose offset would be negative.
        if (def.Trigger.Length == 0 || centre >= 1u << 24 || start < Chapters.EpochUnix)
            return null;
        // The number is the start's offset from the epoch shifted past the 24 centre bits, with
        // the centre in the low bits; TriggeredAt undoes it. A start an hour after the epoch at
        // centre 5 gives 3600 << 24 | 5 = 60397977605. The offset keeps 39 bits before the shift
        // reaches the sign bit.
        var number = (start - Chapters.EpochUnix) << 24 | centre;
        var seed = SplitMix.Mix(galaxy.Seed ^ Salt, Seed(def.Id), (ulong)number);
        var spread = def.WindowHours[1] - def.WindowHours[0];
        // The draw is a whole number of hours above the low end. The top 53 bits of the mix make a
        // double in [0, 1), and scaling by spread + 1 before flooring lets the top of the range be
        // drawn. For [48, 72] the spread is 24, floor(u × 25) runs 0-24 and the window 48-72 h.
        var window = def.WindowHours[0] + (spread <= 0 ? 0
            : Math.Floor((SplitMix.Mix(seed, 2, 0) >> 11) * (1.0 / (1L << 53)) * (spread + 1)));
        var phases = new RegionalPhase[def.Phases.Length];
        var at = start;
        for (int i = 0; i < phases.Length; i++)
        {
            // Phases lie end to end from the start, each length rounded to whole seconds. The
            // window phase takes the drawn hours, every other phase its own.
            var length = (long)Math.Round((def.Phases[i].Window
                ? Math.Min(window, def.WindowHours[1])
                : def.Phases[i].Hours) * 3600);
            phases[i] = new RegionalPhase(def.Phases[i], at, at + length);
            at += length;
        }
        // The region comes back sorted, which the binary search below depends on.
        var region = Region(galaxy, centre, def.RadiusJumps, def);
        var near = galaxy.JumpNeighbours(centre)
            .Where(n => Array.BinarySearch(region, n) >= 0).ToArray();
        // The revealed system is an eligible neighbour inside the region, picked by the seed; with
        // none, it is the centre itself.
        var revealed = near.Length == 0
            ? centre
            : near[(int)(SplitMix.Mix(seed, 3, 0) % (ulong)near.Length)];
        return new RegionalEvent(def, number, centre, region, revealed,
            OriginOf(galaxy, centre), phases, seed, QuarterOf(start));
    }

    /// <summary>The centre and start a triggered occurrence's number packs.</summary>
    public static (uint, long) TriggeredAt(long number)
        => ((uint)(number & 0xFFFFFF), Chapters.EpochUnix + (number >> 24));

    /// <summary>Whether a system has an asteroid belt for a strike to stake.</summary>
    public static bool HasBelt(Galaxy galaxy, uint id)
        => galaxy.Find(id) is { } system && system.Belts.Count > 0;

    /// <summary>Where a strike's claim buoys float and the ore it struck: one
    /// of the centre's asteroid fields and one of the strike's ores, both
    /// picked by the occurrence's seed, with the buoys spread inside the
    /// field. Nothing when the centre has no field.</summary>
    public static (Vec2[] Buoys, string Ore) StrikeBuoys(Galaxy galaxy, RegionalEvent e)
    {
        if (e.Def.Strike is not { } strike || galaxy.Find(e.Centre) is not { } system)
            return ([], "");
        var fields = AsteroidFieldSpec.SectorFields(system);
        if (fields.Count == 0 || strike.Ores.Length == 0)
            return ([], "");
        // The field and the ore each take their own salt, so the two picks vary independently.
        // Changing a salt moves every strike's field or ore.
        var field = fields[(int)(SplitMix.Mix(e.Seed, 0x57121E, 0) % (ulong)fields.Count)];
        var ore = strike.Ores[(int)(SplitMix.Mix(e.Seed, 0xBE, 0) % (ulong)strike.Ores.Length)];
        var angle = field.AngleDegrees * Math.PI / 180;
        var (cos, sin) = (Math.Cos(angle), Math.Sin(angle));
        var buoys = new Vec2[strike.Buoys];
        for (int k = 0; k < buoys.Length; k++)
        {
            // A seeded value in [-1, 1) for each buoy and axis, from the top 53 bits of the mix.
            var u = (SplitMix.Mix(e.Seed, 0xB0, (ulong)k) >> 11) * (1.0 / (1L << 53)) * 2 - 1;
            var v = (SplitMix.Mix(e.Seed, 0xB1, (ulong)k) >> 11) * (1.0 / (1L << 53)) * 2 - 1;
            // The 0.8 and 0.6 shares square to 0.64 and 0.36, which sum to 1, so even a corner
            // draw lands on the ellipse of the field's two radii and no buoy lies outside it.
            var along = u * field.RadiusAlong * 0.8;
            var across = v * field.RadiusAcross * 0.6;
            // Rotates the offset by the field's angle and moves it to the field's centre.
            buoys[k] = field.Centre + new Vec2(along * cos - across * sin, along * sin + across * cos);
        }
        return (buoys, ore);
    }

    /// <summary>A migration's route: the safest way from the centre to one of
    /// the farthest eligible systems within reach, at most
    /// <see cref="RouteMax"/> systems. Where no such way exists it falls back
    /// on <see cref="RouteFrom"/>.</summary>
    internal static uint[] MigrationRoute(Galaxy galaxy, RegionalEventDef def, uint centre, int length, ulong seed)
    {
        // The route counts the centre as one of its systems, so a walk of length - 1 jumps reaches
        // routes of the given length. Only systems eligible for the event are walked.
        var reach = galaxy.WalkFrom([centre], length - 1, LaneSet.Web, n => EligibleFor(galaxy, def, n))
            .ToDictionary(x => x.Item1, x => x.Item2);
        var far = reach.Values.Max();
        var ends = reach.Where(kv => kv.Value == far && kv.Key != centre)
            .Select(kv => kv.Key).Order().ToArray();
        if (ends.Length == 0)
            return RouteFrom(galaxy, def, centre, length, seed);
        var end = ends[(int)(SplitMix.Mix(seed, 0x4D16, 0) % (ulong)ends.Length)];
        var planned = RoutePlanner.Plan(galaxy, new RouteRequest
        {
            From = centre,
            To = end,
            Mode = RouteMode.Safest,
            Passable = id => EligibleFor(galaxy, def, id),
        });
        // Repeats are dropped and the route is capped at RouteMax systems.
        var route = planned?.Systems().Distinct().Take(RouteMax).ToArray() ?? [];
        // The planned route is kept only if it has at least one leg and stays on eligible systems;
        // otherwise the lane walk takes over.
        if (route.Length < 2 || !route.All(id => EligibleFor(galaxy, def, id)))
            return RouteFrom(galaxy, def, centre, length, seed);
        return route;
    }

    /// <summary>
    /// The window phase counts as the hours passed in, every other phase as its own hours.
    /// </summary>
    private static double TotalHours(RegionalEventDef d, double window)
        => d.Phases.Sum(p => p.Window ? window : p.Hours);

    /// <summary>The RegionGen origin a system sits in; the Sol catalogue is
    /// <c>sol</c>, the regions minted beyond it are their own.</summary>
    public static string OriginOf(Galaxy galaxy, uint system)
        => galaxy.RegionOf(system)?.Origin ?? "sol";

    /// <summary>The quarter a moment falls in, for the cap on majors.</summary>
    public static int QuarterOf(long unix) => Chapters.Of(unix);

    /// <summary>Anchored on open space: a place with people keeps its own
    /// event (house rule 4).</summary>
    public static bool Eligible(Galaxy galaxy, uint system)
        => galaxy.IsOpenSpace(system);

    /// <summary>The occurrences the clock has put on a galaxy: seeded, fixed
    /// once built (<see cref="RegionalSchedule"/>).</summary>
    public static RegionalSchedule Schedule(Galaxy galaxy,
        IReadOnlyList<RegionalEventDef>? defs = null)
    {
        defs ??= All;
        // Cached by reference: one schedule per galaxy and per definition list instance. An equal
        // list that is a different object builds a schedule of its own; entries go when the galaxy
        // or the list is collected.
        return Schedules.GetOrCreateValue(galaxy).GetValue(defs,
            d => new RegionalSchedule(galaxy, d));
    }

    private static readonly ConditionalWeakTable<Galaxy, ConditionalWeakTable<IReadOnlyList<RegionalEventDef>, RegionalSchedule>>
        Schedules = [];

    /// <summary>The occurrences underway at a moment.</summary>
    public static IEnumerable<RegionalEvent> Live(Galaxy galaxy, long unix,
        IReadOnlyList<RegionalEventDef>? defs = null) =>
        Schedule(galaxy, defs).Between(unix, unix + 1);

    public static RegionalEvent? At(Galaxy galaxy, uint system, long unix,
        IReadOnlyList<RegionalEventDef>? defs = null) =>
        Live(galaxy, unix, defs).FirstOrDefault(e => e.Covers(system));

    /// <summary>The earliest witness phase covering <paramref name="system"/>
    /// that is open at some point within <paramref name="lookahead"/> seconds
    /// of <paramref name="unix"/>, or null if none is.</summary>
    public static (long Start, long End)? WitnessWindow(Galaxy galaxy, uint system, long unix, long lookahead,
        IReadOnlyList<RegionalEventDef>? defs = null)
    {
        (long Start, long End)? first = null;
        foreach (var e in Schedule(galaxy, defs).Between(unix, unix + lookahead))
        {
            if (!e.Covers(system)) continue;
            // Strict bounds: a witness phase ending exactly at unix, or starting exactly where the
            // lookahead ends, does not count. Among the rest the earliest start wins, across every
            // covering occurrence.
            foreach (var p in e.Phases)
                if (p.Def.Witness && p.End > unix && p.Start < unix + lookahead
                    && (first is null || p.Start < first.Value.Start))
                    first = (p.Start, p.End);
        }
        return first;
    }

    /// <summary>The centres an event's occurrences may name, most likely
    /// first: eligible systems that fit the event's kind.</summary>
    /// <remarks>Market and port kinds need a settled system, a strike a belt
    /// and a countdown its ice world. The order is a weighted draw keyed by
    /// the galaxy's seed and the event's id: the deeper a system lies, the
    /// heavier it weighs; a border event weighs every candidate alike.</remarks>
    public static uint[] Centres(Galaxy galaxy, RegionalEventDef def)
    {
        var ring = new List<(uint id, double key)>();
        // A triggered event occurs where its trigger happened, and nowhere
        // else: no scheduled occurrence names it.
        if (def.Trigger.Length > 0)
            return [];
        // Centres key from the galaxy seed and the event id alone, so every run over the same
        // galaxy and catalogue orders the same centres. Triggered uses the same base with the
        // occurrence number.
        var seed = SplitMix.Mix(galaxy.Seed ^ Salt, Seed(def.Id), 0);
        // A border event names a centre on its side's border, every other
        // event a centre in open space.
        var from = def.Border.Length == 0 ? galaxy.OpenSpace
            : def.Border.Length > 0 && galaxy.RegionOf(def.Border) is { } border
                ? border.Systems.Select(s => s.Id).Where(id => OnBorder(galaxy, def, id))
                : [];
        foreach (var id in from)
        {
            if (!EligibleFor(galaxy, def, id) || !Fits(galaxy, def, id))
                continue;
            // Market and port kinds need a settled centre on top of the claimed system Fits asks
            // for.
            if ((MarketKinds.Contains(def.Kind) || PortKinds.Contains(def.Kind)) && !Settled(galaxy, id))
                continue;
            if (def.Strike is not null && !HasBelt(galaxy, id))
                continue;
            if (def.Kind == "countdown" && ClockWorld(galaxy, id) is null)
                continue;
            // A system with no placement is never named.
            double weight = def.Border.Length > 0 ? 1 : EncounterRegions.Placement(galaxy, id) switch
            {
                EncounterRegion.Deep or EncounterRegion.Graveyard => 3,
                EncounterRegion.Middle => 2,
                EncounterRegion.Near => 1,
                _ => 0,
            };
            if (weight <= 0)
                continue;
            // A weighted order without replacement: each candidate keys u^(1/weight) and the
            // highest keys come first. With u = 0.5 a deep system (weight 3) keys 0.794 and a near
            // one (weight 1) keys 0.5. The floor keeps a zero draw from keying 0 whatever its
            // weight.
            double i = (SplitMix.Mix(seed, 0xCE47, id) >> 11) * (1.0 / (1L << 53));
            ring.Add((id, Math.Pow(Math.Max(i, 1e-12), 1.0 / weight)));
        }
        // Ties fall back to the id, so the order never depends on the order candidates arrived in.
        return ring.OrderByDescending(k => k.key).ThenBy(k => k.id).Select(k => k.id).ToArray();
    }

    /// <summary>A requirement on the system itself: a holder's seat, a star
    /// class, a claimed port, a lane to go on by. A kind that needs none takes
    /// every system it is offered.</summary>
    private static bool Fits(Galaxy galaxy, RegionalEventDef def, uint id)
    {
        // With a holder set, only a system whose frontier node belongs to that holder fits; a
        // system with no node fails.
        if (def.Holder.Length > 0 && galaxy.Frontier.Node(id)?.Faction != def.Holder)
            return false;
        switch (def.Kind)
        {
            case "quiet_lane" or "choose_name" or "rising" or "shepherds" or "countdown":
                // A lane event needs somewhere eligible a jump away.
                return galaxy.JumpNeighbours(id).Any(n => EligibleFor(galaxy, def, n));
            case "supernova":
                return galaxy.StarOf(id) is StarClass.HotSupergiant or StarClass.Supergiant or StarClass.Giant;
            case "halo_burst" or "hollow_sun" or "gamma_ray_burst":
                return galaxy.StarOf(id) is not (StarClass.StellarMass or StarClass.IntermediateMass or
                    StarClass.Supermassive or StarClass.StellarRemnant or StarClass.AncientRemnant);
            case "collapse":
                // A claimed system with somewhere eligible a jump away.
                var cn = galaxy.Frontier.Node(id);
                return cn is not null && cn.Faction is not ("Unclaimed" or "")
                    && galaxy.JumpNeighbours(id).Any(n => EligibleFor(galaxy, def, n));
            default:
                // A market kind stands at a claimed system.
                if (MarketKinds.Contains(def.Kind))
                {
                    var n = galaxy.Frontier.Node(id);
                    return n is not null && n.Faction != "Unclaimed" && n.Faction != "";
                }
                // So does a port kind.
                if (PortKinds.Contains(def.Kind))
                {
                    var n = galaxy.Frontier.Node(id);
                    return n is not null && n.Faction != "Unclaimed" && n.Faction != "";
                }
                // And a strike.
                if (def.Kind == "strike")
                {
                    var n = galaxy.Frontier.Node(id);
                    return n is not null && n.Faction != "Unclaimed" && n.Faction != "";
                }
                // A route needs a first leg it may fly.
                return def.Route <= 0 || galaxy.JumpNeighbours(id).Any(n =>
                    EligibleFor(galaxy, def, n) && (def.Border.Length == 0 || OnBorder(galaxy, def, n)));
        }
    }

    /// <summary>Open space for the scheduled, and outside the core on the
    /// event's own side for a border event.</summary>
    public static bool EligibleFor(Galaxy galaxy, RegionalEventDef def, uint id)
    {
        if (def.Border.Length > 0)
            return galaxy.RegionOf(id) is { } r && r.Origin == def.Border && !r.IsCore(id);
        return Eligible(galaxy, id);
    }

    /// <summary>A place on the event's border: itself outside the core and
    /// within two jumps of one.</summary>
    public static bool OnBorder(Galaxy galaxy, RegionalEventDef def, uint id)
        => def.Border.Length > 0 && EligibleFor(galaxy, def, id)
           && galaxy.JumpNeighbours(id).Any(n =>
               galaxy.RegionOf(n) is { } r && r.IsCore(n)
               || galaxy.JumpNeighbours(n).Any(m => galaxy.RegionOf(m) is { } o && o.IsCore(m)));

    /// <summary>The world a countdown occurrence happens on: an ice planet or
    /// moon, moons first, then by id. No such world is no place, and the
    /// system is skipped.</summary>
    public static SystemBody? ClockWorld(Galaxy galaxy, uint id)
        => galaxy.Find(id)?.Bodies
            .Where(b => b.Class == PlanetClass.Ice && b.Kind is BodyKind.Planet or BodyKind.Moon)
            .OrderBy(b => b.Kind == BodyKind.Moon ? 0 : 1).ThenBy(b => b.Id).FirstOrDefault();

    /// <summary>Lane-only, from a seeded choice among the unvisited eligible
    /// neighbours each step. A dead end ends the route where it ends.</summary>
    internal static uint[] RouteFrom(Galaxy galaxy, RegionalEventDef def, uint centre, int length, ulong seed)
    {
        var route = new List<uint> { centre };
        var seen = new HashSet<uint> { centre };
        // A length of one or less returns the centre alone.
        while (route.Count < length)
        {
            // Sorted before the seeded pick so the same seed takes the same step, and the step
            // index salts each pick. Visited systems are excluded, so the route never loops.
            var onward = galaxy.JumpNeighbours(route[^1])
                .Where(n => !seen.Contains(n) && EligibleFor(galaxy, def, n)
                            && (def.Border.Length == 0 || OnBorder(galaxy, def, n)))
                .Order().ToArray();
            if (onward.Length == 0) break;
            var pick = onward[(int)(SplitMix.Mix(seed, 0x2007E, (ulong)route.Count) % (ulong)onward.Length)];
            route.Add(pick); seen.Add(pick);
        }
        return route.ToArray();
    }

    /// <summary>At least one body worth settling: a business with pilots to
    /// sell to (house rule 5).</summary>
    public static bool Settled(Galaxy galaxy, uint id)
    {
        var s = galaxy.Find(id);
        // A system counts as settled when at least one of its bodies has a positive natural
        // quality.
        return s is not null && s.Bodies.Any(b => ColonyRules.NaturalQuality(b) > 0);
    }

    /// <summary>The eligible reach of <paramref name="centre"/> within
    /// <paramref name="radius"/> lanes, in ascending order. With
    /// <paramref name="def"/> set, eligibility is the event's own.</summary>
    internal static uint[] Region(Galaxy galaxy, uint centre, int radius, RegionalEventDef? def = null) =>
        galaxy.WalkFrom(new[] { centre }, radius, LaneSet.Web,
                n => def == null ? Eligible(galaxy, n) : EligibleFor(galaxy, def, n))
            .Select(x => x.System).Order().ToArray();

    /// <summary>The salt an event keys its members with.</summary>
    public static ulong Seed(string text) => StoryVerbs.Seed(text);
}
