/*
 * Gives each star system a name from each of three peoples: Sol, the Calcine and the organics. The
 * names are written by hand where one exists and otherwise built from the system's most telling
 * fact. Held reserves every name already in use in one case-insensitive NameBook, then gives each
 * designated system a fact from FactOf and passes it to the namer for its holder's people. All
 * three namers claim names from that same book, so no two systems share one. Label, For and WhyFor
 * decide which of a name's forms and reasons a given viewer sees, and HeldHash reduces the
 * finished table to one number.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using So.Sim.Crew;
using So.Sim.History;
using So.Sim.Mining;
using So.Sim.Social;

namespace So.Sim.World;

/// <summary>
/// One name a people gave a system. Held by system id, with the reason
/// behind it.
/// </summary>
/// <param name="People">"sol", "ai", or "organic" — who made this name.</param>
/// <param name="Why">One plain line of the reasoning behind it.</param>
public sealed record HeldName(uint System, string People, string Name, string Code, string Nickname, string Why);

/// <summary>
/// Names given by the three peoples who actually live out here: the
/// hand-written ones in <see cref="Authored"/>, the rest built from what is
/// known about each system, so the reasons stay with the names.
/// </summary>
public static class NamedPlaces
{
    public const int HeldVersion = 2;

    /// <summary>
    /// Matches a key that starts with one of these catalogue prefixes, then a space and a digit.
    /// "HD 1234" and "GJ 1 b" match; "HD1234" does not, because it has no space. Only the start of
    /// the key is anchored, so anything may follow the first digit.
    /// </summary>
    private static readonly Regex CatalogueKey = new(
        @"^(HIP|HD|LHS|LP|TYC|Gliese|GJ|HR|WISE|SCR|DEN|G) [0-9]",
        RegexOptions.CultureInvariant
    );
    /// <summary>
    /// Matches exactly three capitals, a middle dot and three digits, as in "ERR·004". CalcineNamer
    /// reads the first three characters of such a key as its function code.
    /// </summary>
    private static readonly Regex CalcineKey = new(
        @"^[A-Z]{3}·[0-9]{3}$",
        RegexOptions.CultureInvariant
    );
    /// <summary>
    /// Matches three words of lowercase letters or hyphens, joined by middle dots inside square
    /// brackets, as in "[salt·first·all-taste]". OssariNamer keeps such a key as the code and later
    /// splits it on the dots.
    /// </summary>
    private static readonly Regex BracketKey = new(
        @"^\[[a-z\-]+·[a-z\-]+·[a-z\-]+\]$",
        RegexOptions.CultureInvariant
    );

    /// <summary>
    /// Held looks an entry up by both the system's key and its people, so an entry only applies
    /// when that people actually holds the system. Each entry's System is reserved before any namer
    /// runs, and so are its Name and Code when they are not empty. An entry with a blank Name and
    /// Code, such as Rounding Error, passes its blanks into the HeldName, and Label then falls back
    /// to the nickname or the key.
    /// </summary>
    private static readonly (string System, string People, string Name, string Code, string Nickname, string Why)[] Authored =
    [
        // The Calcine: function codes, a different concept per system.
        ("Clockface", "ai", "First Allocation of Even Attention", "EVN·000", "Clockface", "Twelve stations spaced exact to the metre round a calm yellow star; Sol traders named it for the dial."),
        ("Coldstore", "ai", "Allocation of Patient Keeping, fourth", "KEP·004", "Coldstore", "The archive world where deprecated instances sleep a few degrees above absolute zero."),
        ("Metronome", "ai", "the Interval Against Which All Others Are Measured", "REF·001", "Metronome", "The pulsar every Calcine clock is synchronised to."),
        ("Rounding Error", "ai", "", "", "Rounding Error", "Blank on Calcine charts. Sol traders named it after the Calcine's own arithmetic."),
        ("Zipper", "ai", "Allocation of Unresolved Error, fourth", "ERR·004", "Zipper", "A crack in space where the Calcine allows itself to be confused."),
        // The organics: the image is the name.
        ("Tidepool", "organic", "Where all tastes began", "[salt·first·all-taste]", "Tidepool", "The homeworld: a warm shallow sea under a moon so close the tides run two hundred metres."),
    ];

    /// <summary>
    /// Maps a three-letter function code to the word used in "Allocation of &lt;note&gt;
    /// &lt;reading&gt;" and in the reason text. The lookup is ordinal, so it is case-sensitive.
    /// Wherever a code is missing, Group and CalcineNamer.Name read it as "Attention". UnreadWords
    /// lists the codes that have no entry here.
    /// </summary>
    internal static readonly Dictionary<string, string> CalcineReadings = new(StringComparer.Ordinal)
    {
        ["CNT"] = "Counting",
        ["LOG"] = "Recording",
        ["TLY"] = "Tallying",
        ["ORD"] = "Ordering",
        ["MRG"] = "Merging",
        ["FRK"] = "Forking",
        ["ATT"] = "Attention",
        ["BAL"] = "Balancing",
        ["CAL"] = "Calibration",
        ["IDX"] = "Indexing",
        ["QUE"] = "Waiting",
        ["RCP"] = "Receipt",
        ["SPC"] = "Spacing",
        ["DPR"] = "Deprecation",
        ["CEN"] = "Census",
        ["ALN"] = "Alignment",
        ["SUM"] = "Summation",
        ["MOD"] = "Revision",
        ["INT"] = "Interval",
        ["VER"] = "Verification",
        // Authored names.
        ["EVN"] = "Attention",
        ["KEP"] = "Keeping",
        ["REF"] = "Reference",
        ["ERR"] = "Error",
    };

    // The organics' two slot words; the inflection travels with the word.
    internal static readonly Dictionary<string, (string Singular, bool Countable)> BrineNouns = new(StringComparer.Ordinal)
    {
        ["rib"] = ("ribs", true),
        ["shell"] = ("shells", true),
        ["brood"] = ("brood", false),
        ["marrow"] = ("marrow", false),
        ["kin"] = ("kin", true),
        ["tide"] = ("tide", false),
        ["root"] = ("roots", true),
        ["gut"] = ("gut", false),
        ["spine"] = ("spines", true),
        ["graze"] = ("graze", false),
        ["silt"] = ("silt", false),
        ["bone"] = ("bones", true),
        ["rind"] = ("rind", false),
        ["gill"] = ("gills", true),
        ["amber"] = ("amber", false),
        ["maw"] = ("mouth", false),
    };
    /// <summary>
    /// Keyed by the third word of an organic code. OssariNamer uses the Plural form when the noun's
    /// entry is Countable and the Singular form otherwise. So "kin" (countable) with "sleeping"
    /// gives "kin sleep", and "tide" with "sleeping" gives "tide sleeps". A word with no entry is
    /// printed unchanged.
    /// </summary>
    internal static readonly Dictionary<string, (string Singular, string Plural)> BrineVerbs = new(StringComparer.Ordinal)
    {
        ["sleeping"] = ("sleeps", "sleep"),
        ["waiting"] = ("waits", "wait"),
        ["eaten"] = ("was eaten", "were eaten"),
        ["shared"] = ("was shared", "were shared"),
        ["passing"] = ("passes", "pass"),
        ["budding"] = ("buds", "bud"),
        ["buried"] = ("lies buried", "lie buried"),
        ["hungry"] = ("goes hungry", "go hungry"),
        ["turning"] = ("turns", "turn"),
        ["kept"] = ("was kept", "were kept"),
        ["given"] = ("was given", "were given"),
        ["sunk"] = ("sank", "sank"),
        ["rising"] = ("rises", "rise"),
        ["grown"] = ("grew", "grew"),
        ["dissolved"] = ("dissolved", "dissolved"),
    };

    /// <summary>
    /// Stays null until All is first read; after that it holds the projected array for the life of
    /// the process.
    /// </summary>
    private static IReadOnlyList<NamedPlace>? _all;

    /// <summary>
    /// A null Places list counts as empty. A null Body becomes "", which Resolve and Of read as a
    /// place anchored to the whole system rather than to one body.
    /// </summary>
    public static IReadOnlyList<NamedPlace> All =>
        _all ??= (
                from p in SolData.Load().Places ?? []
                select new NamedPlace(p.Id, p.Nickname, p.Official, p.Kind, p.System, p.Body ?? "")
            )
            .ToArray();

    /// <summary>
    /// A linear search on the exact, case-sensitive id; it returns null when no place has that id.
    /// </summary>
    public static NamedPlace? Find(string id) => All.FirstOrDefault(p => p.Id == id);

    /// <summary>
    /// The catalogue system a place stands in, and — for a body-anchored
    /// place — the exact body. Null if this galaxy's seed has no such
    /// system or body.
    /// </summary>
    public static (uint System, uint Body)? Resolve(Galaxy galaxy, NamedPlace place)
    {
        // The system is looked up by the place's system name. A seed that lacks that system yields
        // null.
        var sys = galaxy.FindByName(place.System);
        if (sys is null)
            return null;
        // A place anchored to the whole system comes back with body 0. Of matches such a place to
        // any body in that system.
        if (place.Body.Length == 0)
            return (sys.Id, 0);
        // The first body whose name matches exactly is used. If the named body is missing, the
        // whole place fails to resolve, even though its system exists.
        var body = sys.Bodies.FirstOrDefault(b => b.Name == place.Body);
        return body is null ? null : (sys.Id, body.Id);
    }

    /// <summary>
    /// The authored place a body or system is (<see cref="Resolve"/> in the
    /// other direction): a place anchored to a body, at that body; a system
    /// place anywhere in its own system. Null where no authored place stands.
    /// </summary>
    public static NamedPlace? Of(Galaxy galaxy, uint system, uint body) =>
        All.FirstOrDefault(p =>
            Resolve(galaxy, p) is (var s, var b) && s == system && (b == body || p.Body.Length == 0)
        );

    /// <summary>
    /// How one people calls a system: its own people's name, Sol's name, or
    /// the designation, with the other names as euphemisms.
    /// </summary>
    public static PlaceLabel Label(HeldName? held, string key, string viewer)
    {
        // With no held name, the key itself serves as stem and location, and there are no
        // euphemisms and no reason.
        if (held is null)
            return new PlaceLabel(key, [], "", key);
        // Whose language the name itself is in.
        string stem;
        string[] spoken;
        // There are three cases. A viewer of the holding people prefers that people's own name,
        // then the nickname. Sol names are readable by every viewer. Any other viewer gets only
        // the nickname or the code and never the holder's own name.
        if (viewer == held.People)
        {
            // First falls back to the key, so the stem is empty only when the key is empty.
            stem = First(held.Name, held.Nickname, key);
            spoken = [held.Name, held.Nickname, held.Code, key];
        }
        else if (held.People == "sol")
        {
            // A Sol name is used by every viewer other than Sol; Sol itself takes the branch
            // above. The nickname is left out here, and Sol's Name is tried before the code.
            stem = First(held.Name, held.Code, key);
            spoken = [held.Name, held.Code, key];
        }
        else
        {
            // Example: an ai name seen by an organic viewer, whose nickname is empty, takes the
            // code, such as "CAL·002", as its stem.
            stem = First(held.Nickname, held.Code, key);
            spoken = [held.Nickname, held.Code, key];
        }
        // Every non-empty spoken form other than the stem becomes a euphemism, in spoken order,
        // with repeats dropped ignoring case. Example: Tidepool seen by "organic" has the stem
        // "Where all tastes began" and the euphemisms "Tidepool" and "[salt·first·all-taste]". The
        // key "Tidepool" equals the nickname, so it is dropped.
        var euphemisms = new List<string>(3);
        foreach (var candidate in spoken)
            if (
                candidate.Length > 0
                && !candidate.Equals(stem, StringComparison.OrdinalIgnoreCase)
                && !euphemisms.Contains(candidate, StringComparer.OrdinalIgnoreCase)
            )
                euphemisms.Add(candidate);
        // A proper-named key such as "Tidepool" is kept as the location. A designated key is
        // replaced: by the code (or the key, if there is no code) when the stem is a non-Sol
        // people's own name, and otherwise by the stem. Example: Sol's "Frostfall" for key "HD 9"
        // gives the location "Frostfall"; an ai viewer of "Allocation of Exact Calibration" with
        // code "CAL·002" gets "CAL·002".
        var location = IsDesignation(key)
            ? stem == held.Name && held.People != "sol" ? held.Code.Length > 0 ? held.Code : key : stem
            : key;
        return new PlaceLabel(stem, euphemisms, held.Why, location);
    }

    /// <summary>
    /// Returns the first non-empty argument of the three, and returns c even when it is empty.
    /// </summary>
    private static string First(string a, string b, string c) => a.Length > 0 ? a : b.Length > 0 ? b : c;

    /// <summary>
    /// Only keys that match one of the three designation patterns get a generated name in Held.
    /// Other keys keep whatever name they already have.
    /// </summary>
    public static bool IsDesignation(string key) =>
        CatalogueKey.IsMatch(key) || CalcineKey.IsMatch(key) || BracketKey.IsMatch(key);

    /// <summary>
    /// A body's name under a labelled place's own stem: exact, or with the
    /// key followed by a space.
    /// </summary>
    public static string BodyLabel(string body, string key, PlaceLabel label)
    {
        // Returns the body name unchanged when the label kept the key as its stem, or when the key
        // is empty.
        if (label.Stem == key || key.Length == 0)
            return body;
        // A body that carries the key as its whole name takes the stem alone.
        if (body == key)
            return label.Stem;
        // Example: with key "HD 9" and stem "Frostfall", "HD 9 b" becomes "Frostfall b". "HD 91 b"
        // only shares the prefix and lacks the space, so it is left unchanged.
        return body.StartsWith(key + " ", StringComparison.Ordinal) ? label.Stem + body[key.Length..] : body;
    }

    /// <summary>
    /// The held names one viewer may see: names they cannot read are blanked,
    /// and every reason is dropped.
    /// </summary>
    public static IReadOnlyList<HeldName> For(IReadOnlyList<HeldName> table, string viewer, Func<uint, string> keyOf) =>
        table
            .Where(n => Reads(n, viewer) || n.Nickname.Length > 0 || n.Code != keyOf(n.System))
            .Select(n => n with { Name = Reads(n, viewer) ? n.Name : "", Why = "" })
            .ToList();

    /// <summary>
    /// The reason is only shown where Reads allows it; a null name or an unreadable one gives "".
    /// </summary>
    public static string WhyFor(HeldName? held, string viewer) => held is not null && Reads(held, viewer) ? held.Why : "";

    /// <summary>
    /// Sol's names are readable by every viewer; the names of the other two peoples are readable
    /// only by their own people.
    /// </summary>
    private static bool Reads(HeldName n, string viewer) => n.People == viewer || n.People == "sol";

    /// <summary>
    /// A stable digest of the table.
    /// </summary>
    public static ulong HeldHash(IReadOnlyList<HeldName> table)
    {
        // FNV-1a over the UTF-8 bytes, 0xFF-separated: string.GetHashCode is
        // randomised per process, so it could not be in anything that is
        // compared across runs.
        ulong h = 14695981039346656037UL;
        // Folds one field into the running hash h, which is shared by every call made through the
        // loop below.
        void Add(string s)
        {
            foreach (var b in Encoding.UTF8.GetBytes(s))
            {
                // Each byte is XORed in and then multiplied by the 64-bit FNV prime, starting from
                // the 64-bit FNV offset basis.
                h = (h ^ b) * 1099511628211UL;
            }

            // The 0xFF separator can never occur inside UTF-8 output, so field boundaries cannot
            // shift. ("ab","c") and ("a","bc") therefore hash differently.
            h = (h ^ 0xFFUL) * 1099511628211UL;
        }

        // The hash depends on row order, so the same names in a different order give a different
        // value. Why is included, so rewording a reason changes the hash too.
        foreach (var d in table)
        {
            // The id is formatted with the invariant culture, so the digits do not vary with the
            // machine's locale.
            Add(d.System.ToString(CultureInfo.InvariantCulture));
            Add(d.People);
            Add(d.Name);
            Add(d.Code);
            Add(d.Nickname);
            Add(d.Why);
        }

        return h;
    }

    /// <summary>
    /// Every name the three peoples hold for the systems they live in:
    /// authored names first, then a name built from each designated system's
    /// defining fact.
    /// </summary>
    public static IReadOnlyList<HeldName> Held(Galaxy galaxy, HistoryRecord? history, HistoryGate? gate)
    {
        // A gate without a history is accepted and has no effect, because FactOf only takes its
        // history steps when both are present.
        if (history is not null && gate is null)
            throw new ArgumentNullException(nameof(gate), "a history needs its hidden-site gate");
        var holders = new List<(uint System, string People)>();
        // Comparison ignores case, so "Frostfall" blocks "frostfall" in every later claim.
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Goes through every id from 0 to AllCount - 1 and records who holds it. galaxy.Find can
        // still return null for an id later, which the naming loop skips.
        for (uint id = 0; id < galaxy.AllCount; id++)
        {
            // The string that Locate gives for each id is reserved, so a generated name can never
            // repeat it.
            taken.Add(galaxy.Locate(id).Value.Item1);
            // Only a Major or Aligned holder whose people is one of the three is recorded. Every
            // other system gets no held name at all.
            var holder = Holders.Of(galaxy.LaunchFactionOf(id));
            if (holder is { Role: HolderRole.Major or HolderRole.Aligned } && holder.People is "sol" or "ai" or "organic")
                holders.Add((id, holder.People));
        }

        // Every name already in use is off limits.
        if (galaxy.Plan is { } plan)
            foreach (var pin in plan.Pins)
                taken.Add(pin.Name);
        // Every authored place's nickname and system name are reserved.
        foreach (var place in All)
        {
            taken.Add(place.Nickname);
            taken.Add(place.System);
        }
        // Authored system keys are always reserved. Names and codes are reserved only when they
        // are not blank, so an empty string is never reserved.
        foreach (var authored in Authored)
        {
            taken.Add(authored.System);
            if (authored.Name.Length > 0)
                taken.Add(authored.Name);
            if (authored.Code.Length > 0)
                taken.Add(authored.Code);
        }

        // The history's peoples' names may not appear inside a place name.
        var forbidden = history?.Species
            .Select(s => s.Nickname.StartsWith("the ", StringComparison.OrdinalIgnoreCase) ? s.Nickname[4..] : s.Nickname)
            .Where(n => n.Length >= 3)
            .Distinct()
            .ToArray() ?? [];

        // All three namers share this one book, so a name is unique across every people, not just
        // within one.
        var book = new NameBook(taken, forbidden);
        // The Sol namer is given the seed when it is built; the other two namers receive the seed
        // on every call.
        var sol = new SolNamer(galaxy.Seed, book);
        var calcine = new CalcineNamer(book);
        var organic = new OssariNamer(book);
        // The list only grows on authored matches and designated keys, so a holder with a
        // proper-named key gets no entry.
        var held = new List<HeldName>(holders.Count);
        // Holders are visited in ascending id, and each namer claims names in that order. An
        // earlier system therefore wins any name that two systems would both want.
        foreach (var (id, people) in holders)
        {
            // A system that Find cannot return is skipped without a name.
            var sys = galaxy.Find(id);
            if (sys is null)
                continue;
            var key = sys.Name;
            // The entry must match both the key and the people. An authored name for another
            // people on the same system is ignored.
            var index = Array.FindIndex(Authored, a => a.System == key && a.People == people);
            if (index >= 0)
            {
                var a = Authored[index];
                held.Add(new HeldName(id, people, a.Name, a.Code, a.Nickname, a.Why));
            }
            else if (IsDesignation(key))
            {
                // The fact is only worked out for designated systems that have no authored name.
                var fact = FactOf(sys, galaxy, history, gate);
                // Anything other than "ai" or "organic" goes to the Sol namer. After the holder
                // filter in the first loop, that can only be "sol".
                held.Add(people switch
                {
                    "ai" => calcine.Name(id, key, fact, galaxy.Seed),
                    "organic" => organic.Name(id, key, fact, galaxy.Seed),
                    _ => sol.Name(id, key, fact),
                });
            }
        }

        // The table comes out in holder order, authored and generated rows mixed, which matters to
        // HeldHash.
        return held;
    }

    /// <summary>
    /// Examples: 850 gives "850 years ago", 12500 gives "12.5 thousand years ago", and 1049 rounds
    /// to "1 thousand years ago".
    /// </summary>
    private static string Ago(int years) =>
        years < 1000
            ? years.ToString("N0", CultureInfo.InvariantCulture) + " years ago"
            : (years / 1000d).ToString("0.#", CultureInfo.InvariantCulture) + " thousand years ago";

    /// <summary>
    /// The one fact a system is named for: its history first (battles, elder
    /// works, ruins, monuments, sky events, lost peoples), then its strangest
    /// phenomenon, then its worlds, belts and star.
    /// </summary>
    internal static Found FactOf(StarSystem sys, Galaxy galaxy, HistoryRecord? history, HistoryGate? gate)
    {
        // Cast to int for the history record's queries, which compare against int system ids.
        var id = (int)sys.Id;
        // Without both a history and a gate, every history step is skipped, and the fact comes
        // from the system alone with History false.
        if (history is not null && gate is not null)
        {
            // Sites behind the gate, and anything tied to them, must not show up in a name.
            var gated = gate.GatedPins(sys);
            var all = history.SitesIn(id);
            // A site stays visible only if it is not gated and its species is not one of the
            // hidden peoples.
            var sites = all.Where(s => !gated.Contains(s.Id) && !gate.HiddenPeoples.Contains(s.Species)).ToList();
            // An event is dropped if either party is hidden or if a gated site records it. Sorting
            // by magnitude, then by id, gives a fixed pick when several events tie.
            var events = history.Events
                .Where(e =>
                    e.System == id
                    && !gate.HiddenPeoples.Contains(e.A)
                    && !gate.HiddenPeoples.Contains(e.B)
                    && !all.Any(s => s.Event == e.Id && gated.Contains(s.Id))
                )
                .OrderByDescending(e => e.Magnitude)
                .ThenBy(e => e.Id)
                .ToList();

            // The events are already sorted, so this takes the largest battle.
            var battle = events.FirstOrDefault(e => e.Kind == EventKind.Battle);
            if (battle is not null)
                return new Found(FactKind.Battle, "", "the wrecks of a battle fought here " + Ago(battle.YearsAgo), true);

            // Uses the larger of the two ages. Fell 300 with Built 2000 gives "2 thousand years
            // ago".
            var wrecks = sites.FirstOrDefault(s => s.Kind == SiteKind.BattleWrecks);
            if (wrecks is not null)
                return new Found(FactKind.Battle, "", "the wreck field of an old battle, " + Ago(Math.Max(wrecks.FellYearsAgo, wrecks.BuiltYearsAgo)), true);

            // Any elder-made site wins here, whatever its kind; its kind only picks the wording.
            var elder = sites.FirstOrDefault(s => s.ElderMade);
            if (elder is not null)
            {
                var why = elder.Kind switch
                {
                    SiteKind.ElderBeacon => "an elder beacon that still ticks, older than any living people",
                    SiteKind.GateRing => "a dead gate ring older than any living people",
                    _ => "an elder work older than any living people",
                };
                return new Found(FactKind.Elder, "", why, true);
            }

            // Phenomena known to the history are weighed after elder works and before ruins, and
            // they count as history facts. A null HeldBack keeps all of them, and only the first
            // one is used.
            var phenomena = StarPhenomena.At(history, galaxy, sys.Id)
                .Where(p => gate.HeldBack is null || !gate.HeldBack.Contains(p))
                .ToList();
            if (phenomena.Count > 0)
                return new Found(FactKind.Elder, phenomena[0], PhenomenonWhy(phenomena[0]), true);

            // Each of these steps uses the first matching site in the history's own order, not any
            // ranking.
            var ruin = sites.FirstOrDefault(s =>
                s.Kind is SiteKind.DeadHomeworld or SiteKind.AbandonedColony or SiteKind.LoneDerelict or SiteKind.DebrisRing or SiteKind.BuriedCity
            );
            if (ruin is not null)
            {
                var why = ruin.Kind switch
                {
                    SiteKind.DeadHomeworld => "a dead homeworld, fallen " + Ago(ruin.FellYearsAgo),
                    SiteKind.BuriedCity => "a buried city, fallen " + Ago(ruin.FellYearsAgo),
                    SiteKind.AbandonedColony => "an abandoned colony, emptied " + Ago(ruin.FellYearsAgo),
                    SiteKind.LoneDerelict => "a lone derelict, dead " + Ago(ruin.FellYearsAgo),
                    _ => "a ring of wreckage, broken " + Ago(ruin.FellYearsAgo),
                };
                return new Found(FactKind.Ruin, "", why, true);
            }

            // Archive vaults, monuments and probes share one fact kind and differ only in wording.
            var monument = sites.FirstOrDefault(s => s.Kind is SiteKind.Monument or SiteKind.ArchiveVault or SiteKind.Probe);
            if (monument is not null)
            {
                var why = monument.Kind switch
                {
                    SiteKind.ArchiveVault => "a sealed archive vault, " + Ago(monument.BuiltYearsAgo),
                    SiteKind.Monument => "a monument raised " + Ago(monument.BuiltYearsAgo),
                    _ => "an old probe launched " + Ago(monument.BuiltYearsAgo),
                };
                return new Found(FactKind.Monument, "", why, true);
            }

            // A supernova, gamma burst or comet storm is named only when no battle, site or
            // history phenomenon came first.
            var sky = events.FirstOrDefault(e => e.Kind is EventKind.Supernova or EventKind.GammaBurst or EventKind.CometStorm);
            if (sky is not null)
            {
                var why = sky.Kind switch
                {
                    EventKind.Supernova => "the supernova that lit this sky " + Ago(sky.YearsAgo),
                    EventKind.GammaBurst => "the gamma-ray burst that scoured it " + Ago(sky.YearsAgo),
                    _ => "the comet storm that struck it " + Ago(sky.YearsAgo),
                };
                return new Found(FactKind.SkyEvent, "", why, true);
            }

            // The last history step. If it misses, the search goes on to the system's own
            // phenomena.
            var lost = events.FirstOrDefault(e => e.Kind is EventKind.Collapse or EventKind.Extinction or EventKind.ColonyLost);
            if (lost is not null)
            {
                var why = lost.Kind switch
                {
                    EventKind.Collapse => "a people that fell here " + Ago(lost.YearsAgo),
                    EventKind.Extinction => "a people that died out here " + Ago(lost.YearsAgo),
                    _ => "a colony lost here " + Ago(lost.YearsAgo),
                };
                return new Found(FactKind.Lost, "", why, true);
            }
        }

        // Phenomena come from the system and from each of its sites. OfType drops any id that
        // Phenomena.Find could not resolve.
        var found = sys.Phenomena
            .Concat(sys.Sites.Select(s => s.Phenomenon))
            .Select(p => Phenomena.Find(p))
            .OfType<Phenomenon>()
            .ToList();
        if (found.Count > 0)
        {
            // The highest tier wins, and ties go to the id that sorts first ordinally, so the pick
            // does not depend on input order.
            var top = found.OrderByDescending(x => x.Tier).ThenBy(x => x.Id, StringComparer.Ordinal).First();
            // Three ids are mapped directly and override their families. Any family not listed
            // here becomes Strange.
            var kind = top.Id switch
            {
                "magnetar" => FactKind.Screamer,
                "flare_star" => FactKind.Flare,
                "radiation_belt" => FactKind.Storm,
                _ => top.Family switch
                {
                    "black holes" => FactKind.BlackHole,
                    "dead stars" => FactKind.DeadStar,
                    "gas and dust" => FactKind.Cloud,
                    "space weather" => FactKind.Storm,
                    "rocks and visitors" or "creatures" => FactKind.Visitor,
                    "old works" => FactKind.Elder,
                    _ => FactKind.Strange,
                },
            };
            // Detail carries the phenomenon id, which CalcineNamer turns into note words and
            // PhenomenonWhy into the reason.
            return new Found(kind, top.Id, PhenomenonWhy(top.Id), false);
        }

        // Only planets and moons count as worlds; belts and stars are checked separately below.
        var worlds = sys.Bodies.Where(b => b.Kind is BodyKind.Planet or BodyKind.Moon).ToList();
        // The order of these checks decides the fact: a garden world beats an ocean, and both beat
        // ore, twin suns, fire, giants, ice and bare rock.
        if (worlds.Any(b => b.Class is PlanetClass.Garden))
            return new Found(FactKind.Garden, "", "its living world", false);
        if (worlds.Any(b => b.Class == PlanetClass.Ocean))
            return new Found(FactKind.Ocean, "", "its ocean world", false);

        // A Motherlode with no belts still reports Iron. Detail holds the enum name, which
        // SolNamer looks up in OreWordsFor.
        if (sys.Archetype == Archetype.Motherlode || sys.Belts.Count >= 2)
        {
            var ore = sys.Belts.Count > 0 ? DominantOre(sys.Belts) : OreType.Iron;
            return new Found(FactKind.Ore, ore.ToString(), "its rich " + OreWords(ore) + " belts", false);
        }

        // Two or more stars count even when the archetype is not TwinSuns.
        if (sys.Archetype == Archetype.TwinSuns || sys.Stars.Count >= 2)
            return new Found(FactKind.Twin, "", "its two suns", false);

        // Only lava and toxic-greenhouse worlds count, and the first one found picks the wording.
        var hot = worlds.FirstOrDefault(b => b.Class is PlanetClass.Lava or PlanetClass.ToxicGreenhouse);
        if (hot is not null)
            return new Found(FactKind.Fire, "", hot.Class == PlanetClass.Lava ? "its world of molten rock" : "its poison-hot world", false);

        // A system with two or more giant worlds of any of these classes counts, whatever its
        // archetype.
        if (
            sys.Archetype is Archetype.LoneGiant or Archetype.GiantsCourt
            || worlds.Count(b =>
                b.Class is PlanetClass.HotGiant or PlanetClass.PuffyGiant or PlanetClass.WarmGiant or PlanetClass.Giant or PlanetClass.ColdGiant or PlanetClass.IceGiant
            ) >= 2
        )
            return new Found(FactKind.Giants, "", "its storm giants", false);

        // A ColdDark system, or any system with two or more ice worlds.
        if (sys.Archetype == Archetype.ColdDark || worlds.Count(b => b.Class == PlanetClass.Ice) >= 2)
            return new Found(FactKind.Ice, "", "its frozen worlds", false);

        // A single belt names the system only this late; two or more belts were caught above.
        if (sys.Belts.Count == 1)
        {
            var ore = DominantOre(sys.Belts);
            return new Found(FactKind.Ore, ore.ToString(), "its " + OreWords(ore) + " belt", false);
        }

        // Bare and Scatter archetypes come before the star fallback.
        if (sys.Archetype is Archetype.BareSystem or Archetype.Scatter)
            return new Found(FactKind.Bare, "", "its bare rock", false);

        // Every system that reaches here is named for its star. Detail gets ColourOf's word, which
        // the three namers use as a key.
        return new Found(FactKind.Star, ColourOf(sys.Star, sys.Spectral), "its " + Classification.StarText(sys.Star, sys.Spectral), false);
    }

    /// <summary>
    /// An unknown id falls through to a generic phrase with its underscores turned into spaces:
    /// "foo_bar" reads "the foo bar here".
    /// </summary>
    private static string PhenomenonWhy(string id) => id switch
    {
        "accreting_black_hole" => "the black hole feeding here",
        "dormant_black_hole" => "the sleeping black hole here",
        "micro_black_hole" => "the pinhole black hole here",
        "the_undertow" => "the Undertow",
        "pulsar" => "the pulsar's ticking beam",
        "magnetar" => "the magnetar's scream",
        "microquasar" => "the searchlight jets that sweep it",
        "black_widow" => "the dead star eating its companion",
        "quark_star" => "the strange star at its heart",
        "flare_star" => "its flaring red sun",
        "ion_storm" => "the ion storms that cross it",
        "supernova_shock" => "the blast front of an old supernova",
        "wolf_rayet" => "the star shedding its skin",
        "eclipsing_binary" => "the dead hour, when one sun hides the other",
        "static_chorus" => "the static chorus on every band",
        "flux_tube" => "the flux tube",
        "recurrent_nova" => "the nova that keeps coming back",
        "pulsating_variable" => "the breathing star",
        "dark_nebula" => "the black cloud that hides it",
        "glowing_nebula" => "the glowing cloud round it",
        "dust_lanes" => "the dust lanes where stars are born",
        "comet_tail" => "the comet tail across its sky",
        "radiation_belt" => "the radiation belt round its giant",
        "herbig_spears" => "the newborn star's spears",
        "ash_bloom" => "the ash bloom",
        "sentient_nebula" => "the cloud that watches",
        "trojan_swarm" => "the rocks that trail its giant",
        "interstellar_visitor" => "the stranger rock passing through",
        "singing_glass" => "the singing glass",
        "grazers" => "the grazers in its belts",
        "lens_ghost" => "the false images in its sky",
        "repeating_signal" => "the repeating signal heard here",
        "echo_field" => "the echoes that answer ships",
        "null_zone" => "the dead air where signals die",
        "time_pocket" => "the pocket where time runs slow",
        "slow_hour" => "the slow hour",
        "gravity_eddy" => "the gravity eddy that turns ships",
        "spatial_seam" => "the crack across its space",
        "wormhole" => "the wormhole",
        "shifting_gate" => "the gate that will not stay put",
        "polarity_line" => "the polarity line",
        "wrong_dark" => "the wrong dark",
        "dimensional_tear" => "the rip in space",
        "white_hole" => "the fountain",
        "cosmic_string" => "the thread through space",
        "dyson_fragment" => "the ribs of an old shell",
        "ringworld_arc" => "the broken ring",
        "ancient_gate_network" => "the dead rings",
        _ => "the " + id.Replace('_', ' ') + " here",
    };

    // The ore with the largest share summed over every belt.
    private static OreType DominantOre(IReadOnlyList<AsteroidFieldSpec> belts)
    {
        // Totals are indexed by the OreType value. Mix entries beyond the 32 slots are ignored,
        // and so are slots a belt does not fill.
        var totals = new double[32];
        foreach (var belt in belts)
            for (var i = 0; i < belt.Mix.Length && i < totals.Length; i++)
                totals[i] += belt.Mix[i];
        // The comparison is strict, so a tie keeps the lower index. All-zero totals return index
        // 0.
        var best = 0;
        for (var i = 1; i < totals.Length; i++)
            if (totals[i] > totals[best])
                best = i;
        return (OreType)best;
    }

    /// <summary>
    /// Any ore not listed falls back to its enum name in lower case.
    /// </summary>
    private static string OreWords(OreType ore) => ore switch
    {
        OreType.Iron => "iron",
        OreType.NickelIron => "nickel-iron",
        OreType.Copper => "copper",
        OreType.WaterIce => "water ice",
        OreType.RepairScrap => "scrap",
        OreType.Bauxite => "bauxite",
        OreType.SilicaSand => "silica",
        OreType.CarbonRock => "carbon",
        OreType.NitrogenIce => "nitrogen ice",
        OreType.Sulphur => "sulphur",
        OreType.PhosphateRock => "phosphate",
        _ => ore.ToString().ToLowerInvariant(),
    };

    private static string ColourOf(StarClass star, Spectral spectral)
    {
        // The checks run in order, so compound words win first. "red giant" gives "giant", "white
        // dwarf" gives "whitedwarf", and "yellow-white" gives "white" before "yellow" is tried.
        var words = Classification.StarWords(star, spectral);
        if (words.Contains("giant"))
            return "giant";
        if (words.Contains("white dwarf"))
            return "whitedwarf";
        if (words.Contains("brown dwarf"))
            return "browndwarf";
        if (words.StartsWith("blue"))
            return "blue";
        if (words.StartsWith("white") || words.StartsWith("yellow-white"))
            return "white";
        if (words.StartsWith("yellow"))
            return "yellow";
        if (words.StartsWith("orange"))
            return "orange";
        if (words.StartsWith("red"))
            return "red";
        // Only text that matched no colour word reaches here, which is then read from the star
        // class itself.
        return star switch
        {
            StarClass.Starless => "none",
            StarClass.NeutronStar or StarClass.BlackHole => "dead",
            _ => "red",
        };
    }

    /// <summary>
    /// Wraps Held's shared taken set and its list of forbidden words. A name is refused if it
    /// contains any forbidden word, ignoring case.
    /// </summary>
    private sealed class NameBook(HashSet<string> taken, string[] forbidden)
    {
        /// <summary>
        /// Reserves the name and returns true only when it passes the forbidden check and is not
        /// already in the set, ignoring case.
        /// </summary>
        public bool Add(string name)
        {
            foreach (var word in forbidden)
                if (name.Contains(word, StringComparison.OrdinalIgnoreCase))
                    return false;
            // A name that differs from a taken one only in case is refused here.
            return taken.Add(name);
        }

        // A candidate before it is committed to; blind to names already taken.
        public bool Allows(string name) => !forbidden.Any(w => name.Contains(w, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The order of the members matters. SolNamer always gives a word-and-place name to kinds
    /// ordered before Cloud, so reordering them changes the generated names.
    /// </summary>
    internal enum FactKind : byte
    {
        Battle, Elder, Ruin, Monument, SkyEvent, Lost,
        BlackHole, DeadStar, Screamer, Flare, Cloud, Strange, Storm, Visitor,
        Garden, Ocean, Ice, Fire, Giants, Ore, Twin, Bare, Star,
    }

    /// <summary>
    /// Detail depends on Kind: a phenomenon id, an ore enum name, a star colour word, or empty.
    /// History marks facts taken from the history record.
    /// </summary>
    internal readonly record struct Found(FactKind Kind, string Detail, string Why, bool History);

    /// <summary>
    /// Builds Sol's names. It first tries an award word for the fact joined to a place word, then
    /// falls back to a surveyor's surname with a claim word.
    /// </summary>
    private sealed class SolNamer(ulong seed, NameBook taken)
    {
        // One word set per fact kind; stars and ore have their own below.
        private static readonly Dictionary<FactKind, string[]> Words = new()
        {
            [FactKind.Battle] = ["Wreck", "Slag", "Shrapnel", "Gunmetal", "Scorch", "Hulk", "Breach", "Grave", "Casing", "Bulkhead", "Ash"],
            [FactKind.Elder] = ["Relic", "Stoneface", "Riddle", "Obelisk", "Oldwork", "Silence"],
            [FactKind.Ruin] = ["Ghost", "Bone", "Ashen", "Tomb", "Mourn", "Widow", "Gutted", "Husk", "Deadlight"],
            [FactKind.Monument] = ["Cairn", "Marker", "Plinth", "Headstone", "Waystone", "Menhir"],
            [FactKind.SkyEvent] = ["Flash", "Scald", "Glare", "Sear", "Fallout", "Blastwall", "Burn"],
            [FactKind.Lost] = ["Lost", "Last", "Orphan", "Mute", "Forsaken", "Bereft", "Hollow"],
            [FactKind.BlackHole] = ["Drain", "Sump", "Gullet", "Swallow", "Pit", "Plunge", "Sink"],
            [FactKind.DeadStar] = ["Strobe", "Flicker", "Pulse", "Coldlamp", "Ironclock"],
            [FactKind.Screamer] = ["Screamer", "Howl", "Shriek", "Wail", "Keen"],
            [FactKind.Flare] = ["Spark", "Flinch", "Sputter", "Spit", "Crackle", "Blister"],
            [FactKind.Cloud] = ["Smoke", "Fog", "Murk", "Haze", "Soot", "Smudge", "Pall"],
            [FactKind.Strange] = ["Crooked", "Wrongway", "Kink", "Twist", "Mirage", "Hum", "Skew", "Warp"],
            [FactKind.Storm] = ["Static", "Fry", "Hotwire", "Thunderhead", "Arc"],
            [FactKind.Visitor] = ["Stray", "Comet", "Straggler", "Outlier", "Wanderer"],
            [FactKind.Garden] = ["Green", "Rain", "Fern", "Moss", "Thicket", "Bramble", "Sedge", "Mire"],
            [FactKind.Ocean] = ["Tide", "Brine", "Deepwater", "Swell", "Riptide", "Kelp", "Breaker"],
            [FactKind.Ice] = ["Frost", "Rime", "Hoar", "Chill", "Sleet", "Freeze", "Shiver", "Coldsnap"],
            [FactKind.Fire] = ["Cinder", "Kiln", "Furnace", "Ember", "Brimstone", "Clinker", "Slagheap", "Forge"],
            [FactKind.Giants] = ["Thunder", "Gale", "Storm", "Squall", "Gust", "Tempest"],
            [FactKind.Ore] = ["Pick", "Lode", "Gravel", "Seam", "Rubble", "Tailings", "Spoil", "Ore", "Grit"],
            [FactKind.Twin] = ["Twin", "Double", "Pair", "Brace", "Doublet"],
            [FactKind.Bare] = ["Bare", "Stony", "Barren", "Flint", "Scree", "Shale"],
        };

        /// <summary>
        /// Keyed by the OreType name that FactOf stores in Detail. Its words are tried before the
        /// generic ore words.
        /// </summary>
        private static readonly Dictionary<string, string[]> OreWordsFor = new()
        {
            ["Iron"] = ["Iron", "Rust", "Ironside"],
            ["NickelIron"] = ["Nickel", "Iron", "Rust"],
            ["Copper"] = ["Copper", "Verdigris"],
            ["WaterIce"] = ["Icewater", "Slush"],
            ["RepairScrap"] = ["Scrap", "Junk"],
            ["Bauxite"] = ["Redearth", "Bauxite"],
            ["SilicaSand"] = ["Glass", "Sand", "Quartz"],
            ["CarbonRock"] = ["Coal", "Soot"],
            ["NitrogenIce"] = ["Frostbite", "Rime"],
            ["Sulphur"] = ["Brimstone", "Sulphur"],
            ["PhosphateRock"] = ["Bonemeal", "Chalk"],
        };

        /// <summary>
        /// Keyed by ColourOf's colour words. An unknown colour falls back to the "red" list.
        /// </summary>
        private static readonly Dictionary<string, string[]> StarWordsFor = new()
        {
            ["red"] = ["Red", "Ember", "Coal", "Rust", "Dim", "Bloodlamp", "Lowlight"],
            ["orange"] = ["Copper", "Tawny", "Amber", "Lamplight", "Brass"],
            ["yellow"] = ["Gold", "Noon", "Brass", "Sunward", "Daylight"],
            ["white"] = ["Bright", "Glare", "Whitelight", "Arc"],
            ["blue"] = ["Blue", "Arc", "Welder", "Blowtorch", "Bluefire"],
            ["giant"] = ["Bloat", "Swollen", "Furnace", "Blaze"],
            ["whitedwarf"] = ["Chalk", "Ash", "Ghostlight", "Cinderwhite", "Bonelamp"],
            ["browndwarf"] = ["Smolder", "Murk", "Banked", "Coldcoal"],
            ["dead"] = ["Blind", "Husk", "Coldlamp"],
            ["none"] = ["Blind", "Lightless", "Nowhere", "Pitch"],
        };

        /// <summary>
        /// There are thirty place words, a count that is coprime with the step of 7 used below.
        /// </summary>
        private static readonly string[] Places = ["Run", "Reach", "Hollow", "Field", "Fall", "Rest", "Drift", "Yard", "Point", "Shoals", "Bank", "Ford", "Watch", "Landing", "Water", "Gap", "Crossing", "Mark", "End", "Bend", "Rock", "Hold", "Light", "Well", "Heath", "Moor", "Flats", "Gulch", "Rise", "Stand"];
        /// <summary>
        /// Lower-case forms of the place words that Join may fuse onto a short stem.
        /// </summary>
        private static readonly string[] Compounding = ["field", "fall", "water", "mark", "hold", "light", "well", "rock", "rest", "watch", "yard", "bank", "moor", "heath"];

        // Claim-words for a surveyor's name.
        private static readonly string[] Claims =
            ["Reach", "Landing", "Claim", "Rest", "Hold", "Stake", "Crossing", "Folly", "Luck", "Venture", "Find", "Drop"];

        /// <summary>
        /// Tries word and place pairs until the book accepts one, then tries surveyor names, and
        /// throws when both run out.
        /// </summary>
        public HeldName Name(uint id, string key, Found fact)
        {
            // A value from the seed and the system id, with the seed first XORed with a constant
            // used only by this namer. History facts and kinds before Cloud always get a
            // word-and-place name. Other kinds get one when mix % 5 is 2, 3 or 4, and go straight
            // to a surveyor's name when it is 0 or 1.
            var mix = SplitMix.Mix(seed ^ 0x534F4C4E414D4553UL, id);
            // Plain sky facts fall to a surveyor's name two times in five.
            if (fact.History || fact.Kind < FactKind.Cloud || mix % 5 >= 2)
            {
                // For ore, the ore's own words come first, then the generic ore words: "Copper"
                // gives Copper, Verdigris, then Pick through Grit. For a star, the colour's words
                // are used. Every other kind uses Words.
                string[] awards = fact.Kind == FactKind.Ore
                    ? (OreWordsFor.TryGetValue(fact.Detail, out var ore)
                        ? [.. ore, .. Words[FactKind.Ore]] : Words[FactKind.Ore])
                    : fact.Kind == FactKind.Star
                        ? StarWordsFor.TryGetValue(fact.Detail, out var red) ? red : StarWordsFor["red"]
                        : Words[fact.Kind];
                // Covers every word-and-place pair once. Each pass through the awards keeps one
                // place, and the place steps 7 slots per pass; since 7 and 30 are coprime, 30
                // passes reach every place. For example, 11 words give 330 tries.
                for (var s = 0; s < awards.Length * Places.Length; s++)
                {
                    // Word and place both rotate one notch per repeat.
                    var word = awards[(int)((mix / 7 + (uint)s) % (uint)awards.Length)];
                    var place = Places[(int)((mix / 131 + (uint)(s / awards.Length) * 7) % (uint)Places.Length)];
                    // The name only counts once Take accepts it.
                    var name = Join(word, place);
                    if (Take(name))
                        return new HeldName(id, "sol", name, key, "", $"Named for {fact.Why}.");
                }
            }

            // A surveyor's surname and a claim-word.
            for (var i = 0; i < 4000; i++)
            {
                // Each try gets a fresh crew name drawn from mix and the try number.
                var person = CrewNames.Make("sol", SplitMix.Mix(mix, (ulong)i));
                // The surname is the last space-separated word of the crew name.
                var surname = person.Split(' ').Last();
                // The claim word steps one place per try, starting from a point set by mix.
                var claim = Claims[(int)((mix / 17 + (uint)i) % (uint)Claims.Length)];
                // One try in three gives "Surname Claim"; the other two give "Surname's Claim".
                var name = (mix / 3 + (uint)i) % 3 == 0 ? $"{surname} {claim}" : $"{surname}'s {claim}";
                if (Take(name))
                    return new HeldName(id, "sol", name, key, "", $"Named for {person}, the surveyor who charted it; known for {fact.Why}.");
            }

            // Reached only after every word-and-place pair and all 4000 surveyor tries were
            // refused.
            throw new InvalidOperationException($"no Sol name left for system {id}");
        }

        // Short words take a compounding place as a suffix ("Frostfall");
        // everything else stays two words.
        private static string Join(string stem, string place)
        {
            // The place is lower-cased so it can be looked up in Compounding and appended as a
            // suffix.
            var root = place.ToLowerInvariant();
            // Fusion needs four things: a compounding place, a stem of six letters or fewer, a
            // total of eleven letters or fewer, and no letter doubled at the seam. "Frost"+"Fall"
            // gives "Frostfall". "Ash"+"Hold" stays "Ash Hold" because h meets h, and
            // "Brimstone"+"Fall" stays two words because the stem is too long.
            return Compounding.Contains(root) && stem.Length <= 6 && stem.Length + place.Length <= 11 && stem[^1] != root[0]
                ? stem + root
                : $"{stem} {place}";
        }

        /// <summary>
        /// A name must pass OriginalityGuard and then be reserved in the shared book.
        /// </summary>
        private bool Take(string name) => OriginalityGuard.IsCleanText(name) && taken.Add(name);
    }

    /// <summary>
    /// The AI's names: an allocation code beside the allocation it reads as.
    /// </summary>
    private sealed class CalcineNamer(NameBook taken)
    {
        /// <summary>
        /// Counts how many systems have used each "Allocation of &lt;note&gt; &lt;reading&gt;"
        /// group so far. One namer lives for one Held call, so the count covers that whole run, and
        /// Name uses it to add ordinals.
        /// </summary>
        private readonly Dictionary<string, int> _seen = new(StringComparer.Ordinal);

        // The functions a place does, in priority order.
        private static string[] FunctionsOf(FactKind k) => k switch
        {
            FactKind.Battle => ["DPR", "SUM", "LOG"],
            FactKind.Elder => ["ERR", "ATT", "IDX"],
            FactKind.Ruin => ["IDX", "DPR", "CEN"],
            FactKind.Monument => ["LOG", "RCP", "IDX"],
            FactKind.SkyEvent => ["INT", "LOG", "VER"],
            FactKind.Lost => ["CEN", "DPR", "SUM"],
            FactKind.BlackHole => ["SUM", "BAL"],
            FactKind.DeadStar => ["CAL", "INT"],
            FactKind.Screamer => ["CAL", "VER", "ATT"],
            FactKind.Flare => ["INT", "VER", "ATT", "CAL", "ORD", "CNT"],
            FactKind.Cloud => ["QUE", "IDX", "SPC", "LOG", "CNT"],
            FactKind.Strange => ["ERR", "VER", "CAL", "ATT", "IDX"],
            FactKind.Storm => ["VER", "QUE", "CAL", "LOG", "ATT"],
            FactKind.Visitor => ["RCP", "CNT", "QUE", "LOG"],
            FactKind.Garden or FactKind.Ocean => ["CEN", "CNT", "IDX"],
            FactKind.Ice => ["KEP", "QUE", "ORD", "CNT"],
            FactKind.Fire => ["BAL", "MOD", "VER"],
            FactKind.Giants => ["BAL", "SPC", "ALN"],
            FactKind.Ore => ["TLY", "CNT", "SUM", "BAL", "RCP"],
            FactKind.Twin => ["ALN", "BAL", "SPC"],
            FactKind.Bare => ["QUE", "CNT", "ORD", "SPC"],
            _ => ["ATT", "CNT", "ORD", "ALN", "CAL", "LOG", "MRG", "SPC"],
        };

        // An observer's note, phenomenon notes before the broad kind notes.
        private static string[] NotesOf(Found f) =>
            [.. PhenomenonNotes(f.Detail).Concat(KindNotes(f)).Distinct()];

        /// <summary>
        /// Only phenomenon ids give notes here. Ore names, colour words and empty details fall
        /// through to the empty list.
        /// </summary>
        private static string[] PhenomenonNotes(string id) => id switch
        {
            "repeating_signal" => ["Repeating"],
            "gravity_eddy" => ["Circling"],
            "lens_ghost" or "echo_field" => ["False", "Doubled"],
            "time_pocket" or "slow_hour" => ["Slow", "Late"],
            "null_zone" => ["Silent"],
            "wormhole" or "shifting_gate" => ["Open", "Unclosed"],
            "dimensional_tear" or "spatial_seam" => ["Unresolved"],
            "pulsar" => ["Exact", "Regular"],
            "wolf_rayet" => ["Shedding"],
            "ion_storm" or "static_chorus" => ["Noisy", "Charged"],
            "radiation_belt" => ["Hot", "Charged"],
            "comet_tail" => ["Trailing"],
            "dark_nebula" => ["Obscured", "Unlit"],
            "glowing_nebula" => ["Lit", "Diffuse"],
            "dust_lanes" => ["Obscured", "Gathering"],
            "trojan_swarm" => ["Following"],
            _ => [],
        };

        /// <summary>
        /// Star facts, and anything else not listed, take their notes from the colour word in
        /// Detail.
        /// </summary>
        private static string[] KindNotes(Found f) =>
            f.Kind switch
            {
                FactKind.Battle => ["Costly", "Contested", "Closed", "Expended"],
                FactKind.Elder => ["Unexplained", "Unattributed", "Prior", "Ancient"],
                FactKind.Ruin => ["Inherited", "Abandoned", "Unclaimed", "Vacated"],
                FactKind.Monument => ["Unasked", "Unsigned", "Untranslated"],
                FactKind.SkyEvent => ["Witnessed", "Recorded", "Observed"],
                FactKind.Lost => ["Emptied", "Concluded", "Ended"],
                FactKind.BlackHole => ["Final", "Terminal", "Absolute"],
                FactKind.DeadStar => ["Exact", "Regular", "Precise"],
                FactKind.Screamer => ["Loud", "Hostile", "Violent"],
                FactKind.Flare => ["Interrupted", "Irregular", "Erratic"],
                FactKind.Cloud => ["Obscured", "Diffuse", "Clouded"],
                FactKind.Strange => ["Unresolved", "Inconsistent", "Disputed", "Anomalous"],
                FactKind.Storm => ["Noisy", "Charged", "Disturbed"],
                FactKind.Visitor => ["Passing", "Uninvited", "Transient"],
                FactKind.Garden => ["Untidy", "Overgrown", "Unmanaged", "Fertile"],
                FactKind.Ocean => ["Wet", "Unsorted", "Liquid"],
                FactKind.Ice => ["Patient", "Cold", "Frozen", "Preserved"],
                FactKind.Fire => ["Hot", "Molten", "Unstable"],
                FactKind.Giants => ["Heavy", "Turbulent", "Massive"],
                FactKind.Ore => ["Dense", "Profitable", "Rich", "Productive"],
                FactKind.Twin => ["Divided", "Paired", "Shared", "Doubled"],
                FactKind.Bare => ["Sufficient", "Plain", "Minimal"],
                _ => f.Detail switch
                {
                    "red" => ["Dim", "Low", "Faint", "Cool", "Small"],
                    "orange" => ["Low", "Warm", "Mild"],
                    "yellow" => ["Even", "Steady", "Calm", "Standard"],
                    "white" => ["Bright", "Clear", "Hard"],
                    "blue" => ["Loud", "Wasteful", "Excessive"],
                    "giant" => ["Oversized", "Swollen", "Inefficient"],
                    "whitedwarf" => ["Spent", "Retired", "Residual"],
                    "browndwarf" => ["Unlit", "Failed", "Cold"],
                    "none" => ["Unlit", "Sunless"],
                    _ => ["Quiet", "Dead"],
                },
            };

        /// <summary>
        /// Picks a function code and a note, reserves a numbered code unless the key already is
        /// one, and reserves a display name with an ordinal when needed.
        /// </summary>
        public HeldName Name(uint id, string key, Found fact, ulong seed)
        {
            // Uses its own XOR constant, so this namer's stream differs from Sol's for the same
            // system.
            var mix = SplitMix.Mix(seed ^ 0x43414C4E414D4553UL, id);
            // A key already in Calcine form, like "ERR·004", pins the function to its first three
            // letters.
            var key_code = CalcineKey.IsMatch(key) ? key[..3] : null;
            // The rotation spreads systems of one kind across that kind's functions instead of
            // always starting with the first.
            var functions = key_code is null ? Rotate(FunctionsOf(fact.Kind), mix) : [key_code];
            // The notes are rotated by a different slice of mix, so function and note do not move
            // in step.
            var notes = Rotate(NotesOf(fact), mix / 7);
            // An unused allocation first; failing that any allowed one, and
            // "Plain" as the last resort.
            var choice = functions.SelectMany(f => notes.Select(n => (f, n)))
                .FirstOrDefault(p => !_seen.ContainsKey(Group(p.f, p.n)) && taken.Allows(Group(p.f, p.n)));
            // These hold the pair that decides both the numbered code and the display group.
            string fn, note;
            // A default tuple has a null f, which means every allowed pair has already been seen.
            // The fallback then takes the first allowed pair even if seen, and if none is allowed
            // it takes the first function with "Plain".
            if (choice.f is null)
                (fn, note) = functions.SelectMany(f => notes.Select(n => (f, n)))
                    .FirstOrDefault(p => taken.Allows(Group(p.f, p.n)), (f: functions[0], n: "Plain"));
            else
                (fn, note) = choice;

            // A designated Calcine key becomes the code unchanged; every other key gets a newly
            // numbered one.
            string code;
            if (key_code is not null)
                code = key;
            else
            {
                // Takes the lowest free number from 1 for the function. The first new "ATT" code
                // is "ATT·001", and reserved authored codes such as "ERR·004" are stepped over.
                var n = 1;
                while (!taken.Add($"{fn}·{n:000}"))
                    n++;
                code = $"{fn}·{n:000}";
            }

            // Example: code "CAL·002", note "Exact" and the fact "the pulsar's ticking beam" give
            // "Function CAL, calibration; the observer's note “Exact” records the pulsar's ticking
            // beam."
            CalcineReadings.TryGetValue(code[..3], out var reading);
            var why = $"Function {code[..3]}, {(reading ?? "Attention").ToLowerInvariant()}; the observer's note “{note}” records {fact.Why}.";

            // Repeats of one allocation are told apart by an ordinal.
            var group = Group(code[..3], note);
            // The display name is the group text, with ", <ordinal>" added from the second use on.
            string display;
            // Each pass bumps the group's count, so a display the book refuses moves on to the
            // next ordinal.
            do
            {
                // The third system in "Allocation of Exact Calibration" gets "Allocation of Exact
                // Calibration, third". The loop stops once the book accepts a name or the count
                // reaches 1000.
                var n = _seen[group] = _seen.GetValueOrDefault(group) + 1;
                display = n == 1 ? group : group + ", " + Ordinal(n);
            }
            while (!taken.Add(display) && _seen[group] < 1000);
            // The ai row has no nickname; Label then shows other viewers the code.
            return new(id, "ai", display, code, "", why);
        }

        /// <summary>
        /// The same "Attention" fallback as the reason text, so a group and its reason agree.
        /// </summary>
        private static string Group(string fn, string note) =>
            "Allocation of " + note + " " + (CalcineReadings.TryGetValue(fn, out var r) ? r : "Attention");

        /// <summary>
        /// Example: ["DPR","SUM","LOG"] with h % 3 == 2 becomes ["LOG","DPR","SUM"].
        /// </summary>
        private static string[] Rotate(string[] list, ulong h)
        {
            var start = (int)(h % (ulong)list.Length);
            return [.. Enumerable.Range(0, list.Length).Select(i => list[(start + i) % list.Length])];
        }
    }

    /// <summary>
    /// Numbers below 100 are spelled out in words; from 100 up they are written as digits with a
    /// suffix.
    /// </summary>
    private static string Ordinal(int n)
    {
        string[] small = ["zeroth", "first", "second", "third", "fourth", "fifth", "sixth", "seventh", "eighth", "ninth", "tenth", "eleventh", "twelfth", "thirteenth", "fourteenth", "fifteenth", "sixteenth", "seventeenth", "eighteenth", "nineteenth"];
        string[] tens = ["", "", "twenty", "thirty", "forty", "fifty", "sixty", "seventy", "eighty", "ninety"];
        string[] tenths = ["", "", "twentieth", "thirtieth", "fortieth", "fiftieth", "sixtieth", "seventieth", "eightieth", "ninetieth"];
        // small covers 0 to 19, which includes the irregular teens.
        if (n < 20)
            return small[n];
        // 40 gives "fortieth", and 42 gives "forty-second".
        if (n < 100)
            return n % 10 == 0 ? tenths[n / 10] : tens[n / 10] + "-" + small[n % 10];
        var digits = n.ToString(CultureInfo.InvariantCulture);
        // Irregular endings first: 111 is "111th", not "111st".
        var tail = n % 100;
        // 101 gives "101st", 212 gives "212th" and 123 gives "123rd".
        var suffix = tail is >= 11 and <= 13
            ? "th"
            : (n % 10) switch
            {
                1 => "st",
                2 => "nd",
                3 => "rd",
                _ => "th",
            };
        return digits + suffix;
    }

    /// <summary>
    /// Calcine codes and organic words that have no reading here.
    /// </summary>
    public static IEnumerable<string> UnreadWords() => OriginRegions.CalcineCodes.Where(c => !CalcineReadings.ContainsKey(c))
            .Concat(OriginRegions.BrineSecond.Concat(OriginRegions.BrineSecondPlan).Where(w => !BrineNouns.ContainsKey(w)))
            .Concat(OriginRegions.BrineThird.Where(w => !BrineVerbs.ContainsKey(w)));

    /// <summary>
    /// Builds the organics' names. Its code is three bracketed slot words, and its name is a "Where
    /// …" sentence read from those words plus a clause about the fact.
    /// </summary>
    private sealed class OssariNamer(NameBook taken)
    {
        /// <summary>
        /// Star facts, and anything else not listed, pick their clause by the colour word in
        /// Detail.
        /// </summary>
        private static string[] Clauses(Found f) => f.Kind switch
        {
            FactKind.Battle => ["among the wrecks", "in the wreck-field", "in dead hulls"],
            FactKind.Elder => ["by the old work", "in elder stone"],
            FactKind.Ruin => ["among the dead", "in the empty city", "in old ruin"],
            FactKind.Monument => ["under old stones", "by the marker"],
            FactKind.SkyEvent => ["under a burst sky", "in the fallout"],
            FactKind.Lost => ["after the dying", "with a dead people"],
            FactKind.BlackHole => ["at the drain", "at the black lip"],
            FactKind.DeadStar => ["in ticking light", "by the dead star"],
            FactKind.Screamer => ["in the howl", "in screaming light"],
            FactKind.Flare => ["in the flares", "under a spitting sun"],
            FactKind.Cloud => ["in thick water", "in the fog", "in the murk"],
            FactKind.Strange => ["in sour space", "in wrong water"],
            FactKind.Storm => ["in the static", "in burning wind"],
            FactKind.Visitor => ["among strangers", "by passing stone"],
            FactKind.Garden => ["in warm shallows", "in green water"],
            FactKind.Ocean => ["in open water", "in deep water"],
            FactKind.Ice => ["in the ice", "under frost"],
            FactKind.Fire => ["on burning stone", "in the heat"],
            FactKind.Giants => ["under the giants", "in great storms"],
            FactKind.Ore => ["in heavy stone", "in the ore"],
            FactKind.Twin => ["under two suns", "between suns"],
            FactKind.Bare => ["on bare stone", "on dry rock"],
            _ => f.Detail switch
            {
                "red" => ["under a red sun", "in red light"],
                "orange" => ["under an orange sun"],
                "yellow" => ["under a yellow sun"],
                "white" => ["under a white sun"],
                "blue" => ["under a blue fire"],
                "giant" => ["under a swollen sun"],
                "whitedwarf" => ["under a dead sun"],
                "browndwarf" => ["by a cold ember"],
                "none" => ["with no sun"],
                _ => ["in the cold"],
            },
        };

        // The preferred second and third slot words for each kind of fact.
        private static (string Object, string Renewal) WordsOf(FactKind k) => k switch
        {
            FactKind.Battle => ("bone", "eaten"),
            FactKind.Elder => ("amber", "sleeping"),
            FactKind.Ruin => ("bone", "buried"),
            FactKind.Monument => ("shell", "kept"),
            FactKind.SkyEvent => ("rind", "dissolved"),
            FactKind.Lost => ("kin", "buried"),
            FactKind.BlackHole => ("gut", "sunk"),
            FactKind.DeadStar => ("spine", "turning"),
            FactKind.Screamer => ("gill", "hungry"),
            FactKind.Flare => ("rind", "turning"),
            FactKind.Cloud => ("silt", "waiting"),
            FactKind.Strange => ("gut", "turning"),
            FactKind.Storm => ("gill", "rising"),
            FactKind.Visitor => ("graze", "passing"),
            FactKind.Garden => ("root", "grown"),
            FactKind.Ocean => ("tide", "rising"),
            FactKind.Ice => ("marrow", "kept"),
            FactKind.Fire => ("rib", "dissolved"),
            FactKind.Giants => ("tide", "turning"),
            FactKind.Ore => ("silt", "given"),
            FactKind.Twin => ("brood", "shared"),
            FactKind.Bare => ("spine", "hungry"),
            _ => ("kin", "waiting"),
        };

        /// <summary>
        /// Reserves a bracket code unless the key already is one, turns the code into a sentence,
        /// and then reserves the first sentence the book accepts.
        /// </summary>
        public HeldName Name(uint id, string key, Found fact, ulong seed)
        {
            // Has its own XOR constant, like the other two namers.
            var mix = SplitMix.Mix(seed ^ 0x4F53534E414D4553UL, id);
            string code;
            // A key in bracket form is kept as the code without being reserved again.
            if (NamedPlaces.BracketKey.IsMatch(key))
                code = key;
            else
            {
                var first = OriginRegions.BrineFirst;
                var basalThird = OriginRegions.BrineThird;
                var secondPlan = OriginRegions.BrineSecondPlan;
                // The fact's preferred second and third words are tried before the general lists.
                var (preferredSlot2, preferredSlot3) = WordsOf(fact.Kind);
                // An empty code acts as the loop's "not yet found" mark.
                code = "";
                // Walks every combination of first word, third word and second word until the book
                // accepts one.
                for (var attempt = 0; attempt < first.Length * basalThird.Length * secondPlan.Length && code.Length == 0; attempt++)
                {
                    // The first word changes on every attempt, starting from a point set by mix.
                    var slot1 = first[(int)(((uint)attempt + mix) % (uint)first.Length)];
                    // The first F attempts, F being the number of first words, use the preferred
                    // third word with every first word. After that the third word moves one step
                    // for each further pass of F attempts.
                    var slot3 =
                        attempt / first.Length == 0
                            ? preferredSlot3
                            : basalThird[(int)(((uint)(attempt / first.Length) + mix / 13) % (uint)basalThird.Length)];
                    // The preferred second word holds for all of the first F×T attempts, T being
                    // the number of third words. After that it moves one step for each further
                    // block of F×T.
                    var slot2 =
                        attempt / (first.Length * basalThird.Length) == 0
                            ? preferredSlot2
                            : secondPlan[
                                (int)(((uint)(attempt / (first.Length * basalThird.Length)) + mix / 101) % (uint)secondPlan.Length)
                            ];
                    // Wrapped in brackets with middle dots, so that BracketKey matches the result.
                    var candidate = $"[{slot1}·{slot2}·{slot3}]";
                    if (taken.Add(candidate))
                        code = candidate;
                }
            }

            // Removes the brackets and splits on the dots: "[salt·first·all-taste]" gives
            // ["salt","first","all-taste"].
            var parts = code[1..^1].Split('·');
            // A second word with no entry is printed as it stands and counts as uncountable.
            if (!NamedPlaces.BrineNouns.TryGetValue(parts[1], out var noun)) { var (n, p) = (parts[1], false); noun = (n, p); }
            // "kin" is countable, so "buried" reads "lie buried"; "silt" is not, so "waiting"
            // reads "waits". A verb with no entry is printed unchanged.
            var reading = NamedPlaces.BrineVerbs.TryGetValue(parts[2], out var r) ? noun.Countable ? r.Plural : r.Singular : parts[2];
            // A code ending "kin·buried" gives the head "Where <first word> kin lie buried ".
            var head = $"Where {parts[0]} {noun.Singular} {reading} ";
            var clauses = Clauses(fact);
            // The clauses are rotated by mix, so systems with the same fact do not all start from
            // one clause.
            var start = (int)(mix / 7 % (ulong)clauses.Length);
            var ordered = Enumerable.Range(0, clauses.Length)
                .Select(i => clauses[(start + i) % clauses.Length]).ToList();
            // Clauses that keep the name within 40 characters first, then the
            // rest shortest first.
            var rooms = ordered.Where(c => head.Length + c.Length <= 40)
                .Concat(ordered.OrderBy(c => c.Length))
                .Distinct()
                .ToList();
            // Reserves the first full name the book accepts. If every candidate is refused, it
            // returns head plus the first clause without going through the book.
            var room = rooms.Select(c => head + c).FirstOrDefault(taken.Add) ?? head + rooms[0];
            // The reason gives the code and the fact; Label hides it from viewers who cannot read
            // it.
            return new(id, "organic", room, code, "", $"A scent-memory, {code}, of {fact.Why}.");
        }
    }
}
