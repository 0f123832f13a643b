using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using So.Sim.History;
using So.Sim.World;

namespace So.Sim.Social;

/// <summary>
/// The factions the player holds standing with. <see cref="All"/> lists the static ones (the majors, the independents
/// and the pirate factions); <see cref="Register"/>, <see cref="RegisterMinorPowers"/>, <see cref="RegisterCiv"/> and
/// <see cref="RegisterGang"/> add the player-founded empire, the history's minor powers, civilizations and petty gangs.
/// </summary>
public static class Factions
{
    // the static factions' ids, and the words each uses for its nine standing levels
    public const string Sol = "sol";
    public const string League = "league";
    public const string Independent = "independent";
    public const string Tithers = "tithers";
    /// <summary>
    /// Books and NPC faction strings match on the string value, so "ai" and "organic" are the ids,
    /// not Calcine and Ossari.
    /// </summary>
    public const string Calcine = "ai";
    public const string Ossari = "organic";
    public const string Hush = "hush";
    public const string Glints = "glints";

    /// <summary>
    /// Words for levels 1 to 9, read at index level−1.
    /// </summary>
    private static readonly string[] Plain = ["Wanted", "Barred", "Unwelcome", "Listed", "Known", "Trusted", "Bonded", "Sworn", "Chartered"];
    private static readonly string[] CalcineWords = ["Struck", "Filtered", "Deferred", "Logged", "Noted", "Weighted", "Allocated", "Attended", "Even"];
    private static readonly string[] OssariWords = ["Blight", "Sour", "Bitter", "Arm's-length", "Tasted", "Fed", "Shared", "Kin", "Deep-kin"];

    /// <summary>A distant power's mission board <see cref="FactionDef.OtherBoardGain"/>s its standing by this fraction of what completing one for it is worth.</summary>
    public const double DistantMajorGain = 0.8;

    /// <summary>Book-id prefixes: an alliance's empire, a minor power, a civilization and a petty gang.</summary>
    public const string EmpirePrefix = "e:";
    /// <summary>
    /// These prefixes are matched with ordinal StartsWith, so none may be a prefix of another.
    /// </summary>
    public const string MinorPrefix = "m:";
    public const string CivPrefix = "c:";
    public const string GangPrefix = "g:";

    /// <summary>The word a book uses for a standing level: its own nine words if it has them, else the plain ones.</summary>
    public static string LevelWordFor(string book, StandingLevel level)
    {
        // Levels outside 1..9, including 0, clamp to the first or last word. A book's own words
        // are used only when it has exactly nine.
        int index = Math.Clamp((byte)level - 1, 0, Plain.Length - 1);
        string[]? words = Find(book)?.LevelWords;
        return words is { Length: 9 } ? words[index] : Plain[index];
    }

    /// <summary>The title a charter rank earns: the empire's own titles, the Calcine's weights, the Ossari's guest ranks, else the common ladder topped by the faction's highest level word.</summary>
    public static string RankTitle(string faction, int rank)
    {
        if (rank <= 0) return "";
        // A rank past the end of the title list takes the last title. For example, rank 7 with
        // five titles gives index 4.
        if (IsEmpire(faction)) return EmpireRules.Default.RankTitles[Math.Min(rank, EmpireRules.Default.RankTitles.Length) - 1];
        return faction switch
        {
            Calcine => rank == 5 ? "Even Hand" : $"Weight {rank}",
            Ossari => rank switch
            {
                1 => "Guest",
                2 => "Fed-guest",
                3 => "Taster",
                4 => "Deep-taster",
                _ => "Tide-voice",
            },
            _ => rank switch
            {
                1 => "Associate",
                2 => "Member",
                3 => "Agent",
                4 => "Commander",
                _ => Find(faction)?.LevelWords is { Length: >= 9 } words ? words[8] : "Chartered",
            },
        };
    }

    private static FactionDef[] BuildAll()
    {
        // The books of the pirate powers raised from an origin; these become that faction's wars.
        string[] PiratesOf(string origin) => PiratePowers.All.Where(p => p.Origin == origin).Select(p => p.Book).ToArray();
        var factions = new List<FactionDef>
        {
            new(Sol, "Sol Compact", FactionKind.Major, PiratesOf(Sol), 1.0, 1.0, true, Plain),
            new(League, "Colony League", FactionKind.League, PiratesOf(Sol), 1.0, 1.0, true, Plain),
            new(Independent, "Independents", FactionKind.Minor, [], 1.0, 1.0, false, Plain),
            new(Calcine, "the Calcine", FactionKind.Major, PiratesOf(Calcine), 1.0, 1.0, true, CalcineWords),
            new(Ossari, "the Ossari", FactionKind.Major, PiratesOf(Ossari), 1.0, 1.0, true, OssariWords),
        };
        // Each pirate power is at war with its origin. One from Sol is at war with the League too.
        foreach (var p in PiratePowers.All)
            factions.Add(new FactionDef(p.Book, p.Name, FactionKind.Pirate, p.Origin == Sol ? new[] { Sol, League } : new[] { p.Origin },
                GainMult: 1.2, LossMult: 1.5, Law: false, p.LevelWords));
        // Ids found in this order come first. Every other book sorts after them, and because
        // OrderBy is stable those keep their insertion order.
        var order = new[] { Sol, League, Independent, Tithers, Calcine, Ossari, Hush };
        return factions.OrderBy(f => { int i = Array.IndexOf(order, f.Id); return i < 0 ? order.Length : i; }).ToArray();
    }

    /// <summary>
    /// Static fields initialise in declaration order, so the word arrays above are already set when
    /// BuildAll runs. Declared above them, these books would get null level words.
    /// </summary>
    public static readonly IReadOnlyList<FactionDef> All = BuildAll();

    /// <summary>
    /// Books added at run time, keyed by id; entries can be replaced or removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, FactionDef> _registered = new(StringComparer.Ordinal);
    /// <summary>
    /// Minor-power id → the minor-power ids it is at war with; rebuilt by each RegisterMinorPowers.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string[]> _historyWars = new(StringComparer.Ordinal);
    /// <summary>
    /// Holder string → civ book its gigs credit.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> _civHolders = new(StringComparer.Ordinal);

    /// <summary>Whether two factions share a side: the same faction, or both pirate factions.</summary>
    public static bool Allied(string a, string b)
    {
        // Null never allies, even with null.
        if (a == null || b == null) return false;
        if (a == b) return true;
        // Two distinct factions are allied only when both are known pirate books.
        return (Find(a)?.Kind == FactionKind.Pirate) && (Find(b)?.Kind == FactionKind.Pirate);
    }

    /// <summary>Whether an NPC faction string or book id answers to a pirate faction.</summary>
    public static bool IsPirateBook(string npcOrBook) => npcOrBook is { Length: > 0 } s && Find(Serves(s))?.Kind == FactionKind.Pirate;

    /// <summary>Every pirate faction, static and registered.</summary>
    public static IEnumerable<FactionDef> PirateBooks => All.Concat(_registered.Values).Where(f => f.Kind == FactionKind.Pirate);

    /// <summary>The player is some pirate faction's <i>friend</i> — membership, or a <see cref="StandingLevel.Trusted"/> standing with at least one — unless <paramref name="here"/> names a faction that has them Wanted.</summary>
    public static bool PirateFriend(StandingBook book, string? here = null) => PirateFriend(book.LevelOf, book.IsMember, here);

    public static bool PirateFriend(Func<string, StandingLevel> level, Func<string, bool> member, string? here = null)
    {
        // Anything at or below Wanted counts as wanted here.
        if (here != null && (byte)level(here) <= (byte)StandingLevel.Wanted) return false;   // wanted here — nobody's friend
        return PirateBooks.Any(b => member(b.Id) || (byte)level(b.Id) >= (byte)StandingLevel.Trusted);
    }

    /// <summary>
    /// The static list is searched first, so a registered book reusing a static id is never
    /// returned. A null id gives null.
    /// </summary>
    public static FactionDef? Find(string id)
        => id == null ? null : (All.FirstOrDefault(f => f.Id == id) ?? _registered.GetValueOrDefault(id));

    /// <summary>Static plus registered, in display order — the Standings page's books list.</summary>
    public static IEnumerable<FactionDef> Books => All.Concat(_registered.Values.OrderBy(f => f.Id, StringComparer.Ordinal));

    /// <summary>
    /// The last 12 hex digits of the 32-digit "N" form, so an id is 14 characters.
    /// </summary>
    public static string EmpireId(Guid alliance) => EmpirePrefix + alliance.ToString("N")[20..];

    public static bool IsEmpire(string? id) => id?.StartsWith(EmpirePrefix, StringComparison.Ordinal) == true;

    public static FactionDef Register(Guid alliance, string name, string[] levelWords)
    {
        var def = new FactionDef(EmpireId(alliance), name, FactionKind.Empire, [], 1.0, 1.0, false, levelWords);
        // Registering again for the same alliance replaces its book.
        _registered[def.Id] = def;
        return def;
    }

    /// <summary>Drop a dissolved faction, and the holders that credited their gigs to it.</summary>
    public static bool Retire(string id)
    {
        if (!_registered.ContainsKey(id)) return false;
        // Civ holders pointing at this book are unmapped too, so CivBookOfHolder stops answering
        // with it.
        foreach (var (holder, book) in _civHolders)
            if (book == id) _civHolders.TryRemove(holder, out _);
        return _registered.TryRemove(id, out _);
    }

    /// <summary>
    /// The invariant culture keeps ids the same under every locale, for example "m:12".
    /// </summary>
    public static string MinorPowerId(int species) => MinorPrefix + species.ToString(CultureInfo.InvariantCulture);

    public static bool IsMinorPower(string? id) => id?.StartsWith(MinorPrefix, StringComparison.Ordinal) == true;

    /// <summary>The history's minor species behind a book id, or null.</summary>
    public static int? MinorSpeciesOf(string book) => IsMinorPower(book)
        && int.TryParse(book.AsSpan(MinorPrefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out int id) ? id : null;

    /// <summary>
    /// Build one book per "minor power" in the history — every living spacefaring species, wars or not — each at war
    /// with the minor powers <see cref="MinorEnemies"/> names. Books of species no longer listed are dropped.
    /// Returns the ids of the books built.
    /// </summary>
    public static IReadOnlyList<string> RegisterMinorPowers(HistoryRecord history)
    {
        var ids = new List<string>();
        // Cleared first so that wars from a previous history do not linger. This must run before
        // the loop below, which reads it through HistoryWars.
        _historyWars.Clear();
        foreach (var (id, wars) in MinorEnemies(history)) _historyWars[MinorPowerId(id)] = wars.Select(MinorPowerId).ToArray();
        foreach (var s in history.Species.Where(s => s.Spacefaring).OrderBy(s => s.Id))
        {
            string key = MinorPowerId(s.Id);
            // A species with an empty nickname is named "a minor power".
            _registered[key] = new FactionDef(key, s.Nickname.Length > 0 ? s.Nickname : "a minor power", FactionKind.MinorPower, HistoryWars(key),
                GainMult: 1.0, LossMult: 1.0, Law: true, Plain);
            ids.Add(key);
        }
        // The keys are copied first, then minor-power books not rebuilt this time are removed.
        foreach (var k in _registered.Keys.Where(k => IsMinorPower(k) && !ids.Contains(k)).ToArray())
            _registered.TryRemove(k, out _);
        return ids;
    }

    private static string[] HistoryWars(string id) => _historyWars.TryGetValue(id, out var w) ? w : [];

    /// <summary>Each living spacefaring species' foes: its old foe, plus every species whose last war-or-peace event with it was a war. Species without foes are left out.</summary>
    public static IReadOnlyDictionary<int, int[]> MinorEnemies(HistoryRecord history)
    {
        var living = history.Species.Where(s => s.Spacefaring).Select(s => s.Id).ToHashSet();
        var pairs = new HashSet<(int, int)>();
        // Pairs are stored as (low, high) so each is kept once. Self-pairs and species that are
        // not living are ignored.
        void Add(int a, int b) { if (a != b && living.Contains(a) && living.Contains(b)) pairs.Add((Math.Min(a, b), Math.Max(a, b))); }
        foreach (int s in living) Add(s, LocalHistory.OldFoe(history, s));
        // every war and peace, oldest first: the later event overrides
        var state = new Dictionary<(int, int), bool>();
        // YearsAgo descending means oldest first, with ties broken by Id. The last event written
        // for a pair decides whether it is at war.
        foreach (var e in history.Events.OrderByDescending(e => e.YearsAgo).ThenBy(e => e.Id))
            if (e.Kind is EventKind.War or EventKind.Peace && e.A >= 1 && e.B >= 1 && e.A != e.B) state[(Math.Min(e.A, e.B), Math.Max(e.A, e.B))] = e.Kind == EventKind.War;
        // Only pairs whose final event is a war are added. A later peace never removes an old-foe
        // pair added above.
        foreach (var ((a, b), at) in state)
            if (at) Add(a, b);
        var wars = new SortedDictionary<int, int[]>();
        foreach (int id in living.Order())
        {
            // For example, with pairs (2,5) and (3,5), the foes of 5 are [2,3].
            int[] foes = pairs.Where(p => p.Item1 == id || p.Item2 == id).Select(p => p.Item1 == id ? p.Item2 : p.Item1).Order().ToArray();   // fixed order
            if (foes.Length != 0) wars[id] = foes;
        }
        return wars;
    }

    /// <summary>The registered minor-power books, by id.</summary>
    public static IReadOnlyList<FactionDef> MinorPowers => Registered.Where(f => f.Kind == FactionKind.MinorPower).ToArray();

    /// <summary>Every registered book, by id.</summary>
    public static IReadOnlyList<FactionDef> Registered => _registered.Values.OrderBy(f => f.Id, StringComparer.Ordinal).ToArray();

    /// <summary>The book id of a civilization.</summary>
    public static string CivId(int civ) => CivPrefix + civ.ToString(CultureInfo.InvariantCulture);

    public static bool IsCiv(string? id) => id?.StartsWith(CivPrefix, StringComparison.Ordinal) == true;

    public static FactionDef RegisterCiv(string id, string name, string holder, FactionKind kind, string[]? wars = null)
    {
        bool pirate = kind == FactionKind.Pirate;
        // a pirate power takes standing losses harder and gains nothing from other boards
        var def = new FactionDef(id, name, kind, kind == FactionKind.MinorPower ? HistoryWars(id) : (wars ?? []),
            GainMult: pirate ? 1.2 : 1.0, LossMult: pirate ? 1.5 : 1.0, Law: !pirate, Plain);
        _registered[id] = def;
        // An empty holder registers the book without mapping any holder to it.
        if (holder.Length > 0) _civHolders[holder] = id;   // the holder's gigs credit this book
        return def;
    }

    /// <summary>The book id of a petty gang; its book is a pirate faction at war with the given wars.</summary>
    public static string GangId(int gang) => GangPrefix + gang.ToString(CultureInfo.InvariantCulture);

    public static bool IsGang(string? id) => id?.StartsWith(GangPrefix, StringComparison.Ordinal) == true;

    public static FactionDef RegisterGang(string id, string name, string[] wars, string[]? levelWords)
    {
        // A gang without its own level words uses the plain ones.
        var def = new FactionDef(id, name, FactionKind.Pirate, wars, GainMult: 1.2, LossMult: 1.5, Law: false, levelWords ?? Plain);
        _registered[id] = def;
        return def;
    }

    /// <summary>Drop every petty-gang book.</summary>
    public static void RetireGangs()
    {
        // The keys are copied before removing, so the dictionary is not changed mid-query.
        foreach (var k in _registered.Keys.Where(IsGang).ToArray()) _registered.TryRemove(k, out _);
    }

    /// <summary>The book a holder's power credits its gigs to, or null.</summary>
    public static string? CivBookOfHolder(string? holder)
        => holder != null && _civHolders.TryGetValue(holder, out string? book) && _registered.ContainsKey(book) ? book : null;

    /// <summary>The book a spawned ship answers to: its own book if that is known, else by its NPC faction string, else by the civ holding that string.</summary>
    public static string? OfShip(string? npcFaction, string? book)
        => book != null && Find(book) != null ? book : (OfNpc(npcFaction) ?? CivBookOfHolder(npcFaction));

    /// <summary>Whether <paramref name="a"/> is at war with <paramref name="b"/>: b is on a's war list, or b is a gang or a pirate civilization that lists a among its wars.</summary>
    public static bool AtWar(string a, string b)
        => Find(a)?.Wars.Contains(b) == true
            || ((IsGang(b) || (IsCiv(b) && Find(b)?.Kind == FactionKind.Pirate)) && Find(b)?.Wars.Contains(a) == true);

    /// <summary>Which book a system's authority answers; null where <see cref="Holders"/> has no row.</summary>
    public static string? OfSystem(StarSystem? s) => OfHolder(s?.Faction);

    /// <summary>The book a holder's authority answers to, or null.</summary>
    public static string? OfHolder(string? holder) => Holders.Of(holder)?.Book;

    /// <summary>The book an NPC faction string answers to: <see cref="OfNpc"/> first, then its holder, then as a book id, then the civ holding it.</summary>
    public static string? Serves(string? npcFaction) => OfNpc(npcFaction) ?? OfHolder(npcFaction) ?? Find(npcFaction)?.Id ?? CivBookOfHolder(npcFaction);

    /// <summary>The book a named NPC faction string stands for, or null.</summary>
    public static string? OfNpc(string? npcFaction) => npcFaction switch
    {
        Sol => Sol,
        "pirate" => Tithers,           // "pirate" is the word for a pirate of unknown shade
        Hush => Hush,
        Glints => Glints,
        Calcine => Calcine,
        Ossari => Ossari,
        _ when IsMinorPower(npcFaction) || IsCiv(npcFaction) => _registered.ContainsKey(npcFaction) ? npcFaction : null,   // only a registered book counts; an orphaned civ/minor tag is unknown
        _ => null,
    };
}
