/*
 * Builds short trader-facing prose briefs for each species whose home lies within jump reach of a
 * protected core, each with a list of name stories tying that people's names to systems, and
 * serialises them to and from JSON. InReach walks the galaxy's jump graph breadth-first and then
 * calls Write for each qualifying species. Write stitches fixed sentences from the species record,
 * then adds timeline events from the history until the word count lands between MinWords and
 * MaxWords, and appends field notes if the text is still short. The JSON file carries the history
 * hash, and FromJson discards the whole file when that hash does not match the caller's.
 */
using So.Sim.World;

namespace So.Sim.History;

/// <summary>Offline culture briefs behind the in-chart lettering (ADR 0293), each with the name
/// stories its people left across the record, told from what happened there.</summary>
public static class CultureBriefs
{
    /// <summary>A species' home must itself be reachable, and be within this many jumps of a
    /// protected core home through the implied graph.</summary>
    public const int ReachJumps = 30;

    /// <summary>
    /// Word band for a brief's text, counted by Words. Write adds events until the text reaches
    /// MinWords and never lets an added event push it past MaxWords.
    /// </summary>
    public const int MinWords = 150, MaxWords = 300;
    /// <summary>
    /// MaxNames caps how many name stories NameStories keeps per species.
    /// </summary>
    public const int MinNames = 10, MaxNames = 20;

    /// <summary>
    /// Breadth-first search. The seeds are every existing system flagged as a protected core, and
    /// each pass adds the unvisited jump neighbours of the previous layer, for at most ReachJumps
    /// layers. A species qualifies when its home id is in the visited set, and results are sorted
    /// by species id so output order is stable.
    /// </summary>
    public static IReadOnlyList<CultureBrief> InReach(HistoryRecord h, Galaxy g)
    {
        var reach = new HashSet<uint>();
        var frontier = Enumerable.Range(0, g.AllCount).Select(i => (uint)i)
            .Where(i => g.Exists(i) && g.IsProtectedCore(i)).ToList();
        foreach (uint s in frontier) reach.Add(s);
        // Stops early when a layer finds nothing new. With no protected cores the set stays empty
        // and no species is returned.
        for (int d = 0; d < ReachJumps && frontier.Count > 0; d++)
        {
            var next = new List<uint>();
            foreach (uint a in frontier)
                foreach (uint b in g.JumpNeighbours(a))
                    if (reach.Add(b)) next.Add(b);
            frontier = next;
        }

        // Home is cast to uint to match the system ids held in the set.
        return h.Species.Where(s => reach.Contains((uint)s.Home)).OrderBy(s => s.Id)
            .Select(s => Write(h, s)).ToList();
    }

    /// <summary>
    /// Assembles one brief: seven fixed sentences, then timeline events, then field notes if the
    /// text is still short. Extinct peoples get past-tense wording, and salvager lines replace the
    /// economy and trader joke.
    /// </summary>
    public static CultureBrief Write(HistoryRecord h, HistorySpecies p)
    {
        string title = Title(p.Nickname);
        bool extinct = p.Status == SpeciesStatus.Extinct;

        // The order is fixed: title with body, habitat and status; nature and society;
        // temperament; quirk; economy or salvage; joke or salvager talk; grudge.
        var parts = new List<string>
        {
            $"{title}. {BodyWords(p.Biology)} of {HabitatWords(p.Habitat)} worlds, {StatusWords(p)}.",
            $"Nature gave them {CultureLibrary.TextOf(p.Natural)}; they {(extinct ? "built" : "build")} their society on {CultureLibrary.TextOf(p.Human)}. Both shape everything else about them.",
            $"Temperament {p.Temperament.ToLowerInvariant()}, a society that is {p.Society.ToLowerInvariant()}; they lead with {p.Sense.ToLowerInvariant()}, and name what matters to them for {p.NamingFocus.ToLowerInvariant()}.",
            $"The one thing every trader remembers: each of them {CultureLibrary.TextOf(p.Quirk)}.",
            extinct ? "Nothing of theirs is sold now except what salvagers bring out, and the salvagers do not talk about the prices."
                    : Economy(p),
            extinct ? $"Salvager talk: 'Each of them {CultureLibrary.TextOf(p.Quirk)}. You can still tell, from the way the doors are hung.'"
                    : Joke(p),
            Grudge(h, p),
        };

        // Body first, then the significant events until the word count lands in band: at least
        // the first two, then as many more as fit under the cap.
        var head = parts;
        var tail = KeyEvents(h, p).ToList();
        string text = string.Join(" ", head);
        // Trace with a 100-word head and 10-word events. The first two events go in with only the
        // cap checked (110, 120 words). From the third on, adding stops as soon as the text has
        // reached 150 words or the next event would pass 300, so this text ends at 150. With a
        // 140-word head and 20-word events, the first two still go in, giving 180.
        for (int i = 0; i < tail.Count; i++)
        {
            string next = text + " " + tail[i];
            if (i >= 2)
            {
                if (Words(text) >= MinWords) break;
                if (Words(next) > MaxWords) break;
            }
            if (Words(next) > MaxWords) break;
            text = next;
        }
        // Reached when the events ran out before MinWords, including when there were none.
        if (Words(text) < MinWords) text += " " + Field(p);

        // The stored word count is recomputed on the final text, so it matches what the brief
        // actually says.
        return new CultureBrief(p.Id, p.Nickname, p.Living, Words(text), text, NameStories(h, p));
    }

    /// <summary>
    /// Splits only on the space character and drops empty pieces, so runs of spaces count once.
    /// Tabs and newlines do not separate words.
    /// </summary>
    private static int Words(string s) => s.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;

    /// <summary>
    /// An empty nickname gets a fixed placeholder. Otherwise only the first character is
    /// upper-cased, so "quiet ones" becomes "Quiet ones".
    /// </summary>
    private static string Title(string nickname) =>
        nickname.Length == 0 ? "A people with no trader name yet" :
        char.ToUpperInvariant(nickname[0]) + nickname[1..];

    /// <summary>
    /// Strips a leading "the " in any case and puts back a lower-case one. "The Quiet" and "Quiet"
    /// both become "the Quiet", so the article never doubles in mid-sentence use.
    /// </summary>
    private static string The(string nickname) =>
        nickname.StartsWith("the ", StringComparison.OrdinalIgnoreCase) ? "the " + nickname[4..]
            : "the " + nickname;

    /// <summary>
    /// Unlisted biology values fall to a neutral phrase rather than throwing.
    /// </summary>
    private static string BodyWords(Biology b) => b switch
    {
        Biology.Radial => "Five-fold radial walkers on hydraulic tube feet",
        Biology.Colonial => "Colonies of specialised bodies that act as one",
        Biology.Lithic => "Slow, long-lived mineral growths",
        Biology.Mantled => "Soft-bodied thinkers with colour-changing skin",
        Biology.Gliding => "Hollow-boned gliders",
        Biology.Burrowing => "Eusocial diggers in sealed tunnels",
        Biology.Floating => "Gas-bag drifters",
        Biology.Plated => "Plated, moulting bodies on jointed limbs",
        Biology.Rooted => "Rooted, light-seeking growths",
        Biology.Basking => "Cold-blooded baskers that move in bursts",
        Biology.Filtering => "Filter-feeding giants",
        Biology.Electric => "Electric-sense hunters of murky water",
        Biology.Biped => "Upright two-legged walkers with hands",
        Biology.Tetrapod => "Four-legged walkers",
        Biology.Serpentine => "Long limbless bodies that coil and grip",
        _ => "Bodies the record does not describe",
    };

    private static string HabitatWords(Habitat h) => h switch
    {
        Habitat.Ocean => "ocean", Habitat.UnderIce => "ice-capped ocean", Habitat.Desert => "desert",
        Habitat.Garden => "garden", Habitat.Tundra => "tundra", Habitat.GasGiant => "gas giant",
        Habitat.Twilight => "tidally locked twilight", Habitat.HighGravity => "high-gravity",
        Habitat.Caverns => "cavern", Habitat.Volcanic => "volcanic", _ => "unrecorded",
    };

    private static string StageWords(Stage s) => s switch
    {
        Stage.StoneAge => "stone tools", Stage.Farming => "farming",
        Stage.PreIndustrial => "pre-industrial craft", Stage.Industrial => "industry",
        Stage.Electric => "electric power", Stage.Computing => "computing",
        Stage.Orbital => "orbit, in one system", Stage.Spacefaring => "a sphere of a few systems",
        Stage.MinorPower => "a minor power's reach", _ => "nothing recorded",
    };

    /// <summary>
    /// Living, and any status not listed, takes the default arm and reports the current stage. The
    /// other arms pair FellYearsAgo with the peak stage.
    /// </summary>
    private static string StatusWords(HistorySpecies p) => p.Status switch
    {
        SpeciesStatus.Extinct => $"gone for {Years(p.FellYearsAgo)}; at their height they reached {StageWords(p.Peak)}",
        SpeciesStatus.Dormant => $"living among the ruins of their own height (they once reached {StageWords(p.Peak)}, and now hold {StageWords(p.Stage)})",
        SpeciesStatus.Absorbed => $"a minority inside another people's sphere since {Years(p.FellYearsAgo)} ago, once at {StageWords(p.Peak)}",
        _ => $"living, at {StageWords(p.Stage)}",
    };

    /// <summary>
    /// Under 1000 the figure is exact with a floor of 1, so 0 gives "1 years". From 1000 up it is
    /// truncated to the hundred and grouped with invariant commas, so 12345 gives "12,300 years".
    /// </summary>
    private static string Years(int y) => y < 1000 ? $"{Math.Max(1, y)} years" : (y / 100 * 100).ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " years";

    /// <summary>
    /// Builds the market sentence: one clause per specialty with underscores turned into spaces,
    /// then up to three trait remarks. Without specialties the line falls back to what the people
    /// need, chosen by habitat.
    /// </summary>
    private static string Economy(HistorySpecies p)
    {
        var sells = new List<string>();
        foreach (HistorySpecialty s in p.Specialties)
            sells.Add(Good(s.Slot) + " worked from " + s.Formation.Replace('_', ' ')
                + (s.Standout.Length > 0 ? " (their makers' " + s.Standout.Replace('_', ' ') + " runs a little better)" : ""));
        var uses = new List<string>();
        double fuel = p.Traits.FuelPriceMult;
        // Multipliers from 0.99 to 1.01 say nothing, and so do zero or negative values.
        if (fuel > 0 && fuel < 0.99) uses.Add("fuel is cheap in their ports"); else if (p.Traits.FuelPriceMult > 1.01) uses.Add("fuel is dear in their ports");
        if (p.Traits.ExactDayPremium > 0) uses.Add("they pay extra for delivery on the exact day");
        // Only the first two premium goods are named.
        if (p.Traits.BuysPremium.Any()) uses.Add("they pay over the odds for " + string.Join(" and ", p.Traits.BuysPremium.Take(2).Select(Good)));
        string outLine = sells.Count > 0 ? "They sell " + string.Join("; ", sells) + "." : $"They sell little the market can use; they need {Need(p)}.";
        // The remarks are joined with semicolons and the first character of the joined text is
        // upper-cased, giving e.g. "Fuel is cheap in their ports; they pay extra for delivery on
        // the exact day."
        return uses.Count > 0 ? outLine + " " + char.ToUpperInvariant(uses[0][0]) + string.Join("; ", uses).Substring(1) + "." : outLine;
    }

    /// <summary>
    /// Keeps what follows the first dot, so "metals.raw_iron" reads "raw iron". Ids without a dot
    /// only have their underscores replaced.
    /// </summary>
    private static string Good(string id) => id.Contains('.') ? id[(id.IndexOf('.') + 1)..].Replace('_', ' ') : id.Replace('_', ' ');
    private static string Need(HistorySpecies p) => p.Habitat switch
    {
        Habitat.Desert => "water and coolant",
        Habitat.Ocean or Habitat.UnderIce => "metals they cannot mine under water",
        Habitat.GasGiant => "anything solid",
        Habitat.Volcanic => "water and coolant",
        _ => "machine parts and medicine",
    };

    /// <summary>The trader joke is the quirk, shown in their own words and the complaint it
    /// generates in port.</summary>
    private static string Joke(HistorySpecies p)
    {
        string q = CultureLibrary.TextOf(p.Quirk);
        // The seed's remainder by 4 picks the phrasing. Remainders 0, 1 and 2 have their own arms,
        // and every other value takes the last.
        return (p.CultureSeed % 4) switch
        {
            0 => $"Trader talk: 'Each of them {q}. Deal with them twice and you catch it. Deal three times and you stop noticing.'",
            1 => $"Trader talk: 'Each of them {q}. Ask one why and it asks you why you don't. Nobody has won that argument.'",
            2 => $"Trader talk: 'Each of them {q}. You can tell a pilot who has worked their run: the habit comes home with them.'",
            _ => $"Trader talk: 'Their contracts are fair, their ports are clean, and each of them {q}. Two out of three is a good run.'",
        };
    }

    /// <summary>
    /// Picks the single event that hurt this people most and words it as their grudge. If no event
    /// scores, they get a fixed line about an unbroken record.
    /// </summary>
    private static string Grudge(HistoryRecord h, HistorySpecies p)
    {
        // Unknown species ids read as a forgotten people rather than failing.
        string Other(int id) { var o = h.SpeciesOf(id); return o == null ? "a people nobody remembers" : The(o.Nickname); }

        // Their own worst loss: the collapse, or the people who wounded them.
        HistoryEvent? worst = null; int worstScore = 0;
        foreach (HistoryEvent e in h.Events)
        {
            // Each when guard applies to both kinds in its or-pattern. Scores are: own collapse or
            // extinction, 100 plus ten per magnitude; being absorbed or ruled, 80; a lost colony,
            // 40; a lost battle, 20 plus magnitude. Events where this people stands on the other
            // side score 0.
            int sc = e.Kind switch
            {
                EventKind.Collapse or EventKind.Extinction when e.A == p.Id => 100 + e.Magnitude * 10,
                EventKind.Absorption or EventKind.Rule when e.B == p.Id => 80,
                EventKind.ColonyLost when e.A == p.Id => 40,
                EventKind.Battle when e.B == p.Id => 20 + e.Magnitude,
                _ => 0,
            };
            // The higher score wins, and on a tie the more recent event wins. Two lost battles of
            // magnitude 5 both score 25, so one 50 years ago beats one 300 years ago. Because
            // worstScore starts at 0, a zero-scored event is never picked.
            if (sc > worstScore || (sc == worstScore && sc > 0 && worst != null && e.YearsAgo < worst.YearsAgo))
            { worst = e; worstScore = sc; }
        }
        if (worst == null) return "Their grudge is a quiet one: nothing in their record broke them, and they distrust anyone who says that is luck.";

        string when = Years(worst.YearsAgo);
        return worst.Kind switch
        {
            EventKind.Collapse or EventKind.Extinction => worst.Cause switch
            {
                CultureLibrary.CollapseCause.Defeat => $"Their grudge: the fall {when} ago, after a war lost. They blame {(LocalHistory.OldFoe(h, p.Id) is int foe && foe > 0 ? Other(foe) : "the neighbours who won it")}.",
                CultureLibrary.CollapseCause.CivilWar or CultureLibrary.CollapseCause.Schism => $"Their grudge: the fall {when} ago, which they did to themselves. They blame their own other half, and still argue which half that was.",
                CultureLibrary.CollapseCause.Supernova or CultureLibrary.CollapseCause.Flare => $"Their grudge: the fall {when} ago. They blame a star, and do not look at it.",
                CultureLibrary.CollapseCause.Plague => $"Their grudge: the plague {when} ago. They blame the ships that came and went while it spread.",
                _ => $"Their grudge: the fall {when} ago ({Cause(worst.Cause)}). They blame whoever was in charge, and they have kept the list.",
            },
            EventKind.Absorption or EventKind.Rule => $"Their grudge: {when} ago {Other(worst.A)} {(worst.Kind == EventKind.Rule ? "ruled them" : "took them in")}. They have not forgotten a single law of it.",
            EventKind.ColonyLost => $"Their grudge: a colony lost {when} ago{(worst.B >= 1 ? " to " + Other(worst.B) : worst.B == 0 ? " to the human arrival" : " to the sky")}. They still set a place for it.",
            _ => $"Their grudge: a battle lost {when} ago to {Other(worst.A)}. They tell it as a victory delayed.",
        };
    }

    /// <summary>
    /// Causes without their own phrase fall back to the enum name in lower case.
    /// </summary>
    private static string Cause(CultureLibrary.CollapseCause c) => c switch
    {
        CultureLibrary.CollapseCause.Famine => "famine",
        CultureLibrary.CollapseCause.Standstill => "a standstill of everything that worked",
        CultureLibrary.CollapseCause.Cascade => "a debris cascade that closed their sky",
        CultureLibrary.CollapseCause.Impact => "an impact",
        CultureLibrary.CollapseCause.Supervolcano => "a supervolcano",
        CultureLibrary.CollapseCause.ClimateCollapse => "a failing climate",
        _ => c.ToString().ToLowerInvariant(),
    };

    /// <summary>The significant events, oldest first, in a timeline's words.</summary>
    private static IEnumerable<string> KeyEvents(HistoryRecord h, HistorySpecies p)
    {
        string Other(int id) { var o = h.SpeciesOf(id); return o == null ? "another people" : The(o.Nickname); }
        // Only listed kinds that name this people on either side count. They run oldest first
        // (largest YearsAgo) with ties broken by event id, and at most six are yielded, which
        // Write then trims further by word count.
        foreach (HistoryEvent e in h.Events.Where(e => (e.A == p.Id || e.B == p.Id) && e.Kind is
                 EventKind.FirstOrbit or EventKind.JumpInsight or EventKind.Contact or EventKind.War
                 or EventKind.Collapse or EventKind.Extinction or EventKind.Diaspora or EventKind.Absorption
                 or EventKind.Rule or EventKind.Probe or EventKind.HumanContact or EventKind.Peace)
                 .OrderByDescending(e => e.YearsAgo).ThenBy(e => e.Id).Take(6))
        {
            string when = Years(e.YearsAgo);
            string what = e.Kind switch
            {
                EventKind.FirstOrbit => "they first reached orbit.",
                EventKind.JumpInsight => "they made their first jump.",
                EventKind.Probe => "they threw their first probe at the stars.",
                EventKind.Contact => $"they met {Other(e.A == p.Id ? e.B : e.A)}.",
                EventKind.War => $"war with {Other(e.A == p.Id ? e.B : e.A)}.",
                EventKind.Peace => $"peace with {Other(e.A == p.Id ? e.B : e.A)}, signed and resented.",
                EventKind.Collapse => "they fell.",
                EventKind.Extinction => "the last of them died.",
                EventKind.Diaspora => e.A == p.Id ? $"they were left behind when {Other(e.B)} fell, and became a people of their own." : $"a far colony of theirs went its own way as {Other(e.A)}.",
                EventKind.Absorption => e.B == p.Id ? $"{Other(e.A)} took them in." : $"they took in {Other(e.B)}.",
                EventKind.Rule => e.B == p.Id ? $"{Other(e.A)} began to rule them." : $"they began to rule {Other(e.B)}.",
                EventKind.HumanContact => "they met humans.",
                _ => "something the record keeps and does not explain.",
            };
            yield return $"{when} ago: {what}";
        }
    }

    /// <summary>The filler that always fits: never invented history (ADR 0293 Rule 4).</summary>
    private static string Field(HistorySpecies p) =>
        $"Field notes: little else is on record. Their designers favour {p.Dna.Shape.ToLowerInvariant()} shapes in {p.Dna.Materials.ToLowerInvariant()}, built {p.Dna.Size.ToLowerInvariant()}, " +
        $"with {p.Dna.Trait.ToLowerInvariant()} first. What they think of us is not recorded, which is itself a kind of answer. " +
        $"More will be known when someone has spent a season among them and come back willing to talk about it.";

    /// <summary>The name stories of <see cref="CultureBrief"/>: every name this people's
    /// linguistics left across the record (HistoryRecord.Names), event names first, then sky
    /// names, told where they happened.</summary>
    private static IReadOnlyList<NameStory> NameStories(HistoryRecord h, HistorySpecies p) =>
        h.Names.Where(n => n.Species == p.Id).OrderBy(n => n.Event >= 1 ? 0 : n.Site == -2 ? 1 : 2)
            .ThenByDescending(n => n.YearsAgo).ThenBy(n => n.System).ThenBy(n => n.Site)
            .DistinctBy(n => (n.System, n.Site)).Take(MaxNames)
            .Select(n => new NameStory((uint)n.System, GlossOf(n), NameSiteSentence(n, h, p))).ToList();

    /// <summary>
    /// Chooses the story by what the name marks. Site -2 is a light in their sky, and a site id of
    /// 0 or more is a physical site looked up by id. Any other name is told by its event's kind, or
    /// as home or a visible star when it has no event.
    /// </summary>
    private static string NameSiteSentence(HistoryName n, HistoryRecord h, HistorySpecies p)
    {
        string Other(int id) { var o = h.SpeciesOf(id); return o == null ? "another people" : The(o.Nickname); }
        // Event ids below 1 mean the name has no event.
        HistoryEvent? e = n.Event >= 1 ? h.EventOf(n.Event) : null;
        string when = Years(n.YearsAgo);
        if (n.Site == -2)
            return $"a light in their sky they watched {when} ago, and still date things from.";
        if (n.Site >= 0)
        {
            // A site id with no match gives a null kind, which SiteWords turns into its default
            // phrase.
            HistorySite? s = h.Sites.FirstOrDefault(s => s.Id == n.Site);
            return $"what is left of {SiteWords(s?.Kind)}, named {when} ago.";
        }
        // With no event the null kind falls to the default arm, which checks whether the name's
        // system is the home system.
        return e?.Kind switch
        {
            EventKind.Settle => $"the colony they founded here {when} ago.",
            EventKind.Battle => e.A == p.Id ? $"a battle they won here {when} ago." : $"a battle they lost here {when} ago; the name is not a boast.",
            EventKind.Contact => $"where they met {Other(e.A == p.Id ? e.B : e.A)}, {when} ago.",
            EventKind.Probe => $"where their first probe fell, {when} ago.",
            EventKind.Emergence or EventKind.Diaspora => $"home: the first word they had for the world.",
            _ => n.System == p.Home ? $"home." : $"a star they could see from home, named {when} ago.",
        };
    }

    private static string SiteWords(SiteKind? k) => k switch
    {
        SiteKind.DeadHomeworld => "a dead homeworld",
        SiteKind.AbandonedColony => "an abandoned colony",
        SiteKind.BattleWrecks => "a wreck field",
        SiteKind.LoneDerelict => "a lost ship",
        SiteKind.ArchiveVault => "an archive vault",
        SiteKind.Monument => "a monument",
        SiteKind.Probe => "a probe",
        SiteKind.DebrisRing => "a ring of debris",
        SiteKind.BuriedCity => "a buried city",
        _ => "something older than they are",
    };

    /// <summary>
    /// Joins each name part's gloss with single spaces, in part order.
    /// </summary>
    internal static string GlossOf(HistoryName n) =>
        string.Join(" ", n.Parts.Select(So.Sim.Languages.NameParts.GlossOf));

    #region Serialisation (ADR 0290: never shipped; the host loads it beside Galaxy.json)

    /// <summary>
    /// Shared by ToJson and FromJson: camel-case property names on write and case-insensitive
    /// matching on read.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new()
    { WriteIndented = true, PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true };

    /// <summary>
    /// The history hash is written as 16 lower-case hex digits, which FromJson parses back with hex
    /// style. Both sides must therefore hash the same record.
    /// </summary>
    public static string ToJson(HistoryRecord h, IReadOnlyList<CultureBrief> briefs) =>
        System.Text.Json.JsonSerializer.Serialize(new BriefFile
        {
            Comment = "HT (ADR 0293): culture briefs (galaxy_generation 10.6), written offline by So.WorldBuild --briefs from the creative library and the record (no live AI). Server-only: never shipped to a client. DRAFT text for the owner and the reviewer pass. Keyed by the history hash: a host whose record differs reads none of it.",
            History = h.Hash().ToString("x16", System.Globalization.CultureInfo.InvariantCulture),
            Briefs = briefs.Select(b => new FileBrief
            {
                Species = b.Species, Nickname = b.Nickname, Living = b.Living, Words = b.Words, Text = b.Text,
                Names = b.Names.Select(n => new FileName { System = n.System, Name = n.Name, Story = n.Story }).ToList(),
            }).ToList(),
        }, Json);

    /// <summary>
    /// Returns an empty dictionary, not an error, when the text deserialises to null, the hash
    /// field is not hex, or it differs from historyHash. Malformed JSON still throws from the
    /// serializer, and ToDictionary throws if two briefs share a species id.
    /// </summary>
    public static IReadOnlyDictionary<int, CultureBrief> FromJson(string json, ulong historyHash)
    {
        var f = System.Text.Json.JsonSerializer.Deserialize<BriefFile>(json, Json);
        if (f == null || !ulong.TryParse(f.History, System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out ulong ff) || ff != historyHash)
            return new Dictionary<int, CultureBrief>();
        return f.Briefs.ToDictionary(b => b.Species, b => new CultureBrief(b.Species, b.Nickname, b.Living, b.Words, b.Text,
            b.Names.Select(n => new NameStory(n.System, n.Name, n.Story)).ToList()));
    }

    /// <summary>A file version of <see cref="NameStory"/> (the view type stays render-ready).</summary>
    private sealed class FileName
    {
        public uint System { get; set; }
        /// <summary>
        /// Defaults to empty strings, so a property missing from the file reads as "" rather than
        /// null.
        /// </summary>
        public string Name { get; set; } = "";
        public string Story { get; set; } = "";
    }

    private sealed class FileBrief
    {
        public int Species { get; set; }
        public string Nickname { get; set; } = "";
        public bool Living { get; set; }
        public int Words { get; set; }
        public string Text { get; set; } = "";
        public List<FileName> Names { get; set; } = new();
    }
    private sealed class BriefFile
    {
        public string Comment { get; set; } = "";
        /// <summary>
        /// The hex history hash that FromJson compares against the caller's; a mismatch discards
        /// every brief.
        /// </summary>
        public string History { get; set; } = "";
        public List<FileBrief> Briefs { get; set; } = new();
    }
    #endregion
}
