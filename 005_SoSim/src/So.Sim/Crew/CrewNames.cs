namespace So.Sim.Crew;

/// <summary>
/// Naming and portraits for crew.
///
/// Every name is composed from fixed banks (given, family, callsign) by a
/// deterministic recipe, so the same seed always produces the same name.
///
/// People: <c>human</c> (default), <c>calcine</c>, <c>ossari</c>, or any
/// people whose voice pack has a <c>Names</c> list. Bandits are named by
/// <see cref="Pirate"/>. Portraits are <c>crew_{id}_{NN}</c>.
/// </summary>
public static class CrewNames
{
    /// <summary>Every letter the raw Ossari form is built from.</summary>
    public const string RawLetters = "KkQqXxTtSsZzGgRrHhDdCcVvaeuo-'";

    /// <summary>People ids we know how to name. "human" is the default.</summary>
    public static string Group(string people) => people switch
    {
        "ai" => "calcine",          // legacy saves
        "organic" => "ossari",      // legacy saves
        _ when PortraitSlots.Any(p => p.Group == people) => people,
        _ => "human"
    };

    public static string Make(string people, ulong seed)
    {
        // a and b read two separate parts of the seed, so given and family names vary
        // independently. For example, seed 2000 gives a = 6 and b = 2, which produces Given[6]
        // Family[2], "Gale Calloway".
        int a = (int)(seed % 997);
        int b = (int)((seed / 997) % 991);
        switch (Group(people))
        {
            // The numeric suffix always falls between 2 and 999 and comes from a third part of the
            // seed.
            case "calcine": return CalcineStems[a % CalcineStems.Length] + "-" + (2 + (int)((seed / 987000) % 998));
            case "ossari": return OssariTastes[a % OssariTastes.Length] + " " + OssariTails[b % OssariTails.Length];
            case "human": return Given[a % Given.Length] + " " + Family[b % Family.Length];
            // This branch is reached only for peoples in PortraitSlots other than the three above,
            // because Group maps every other id to "human".
            default:
                {
                    // Other peoples: the names of their voice pack, if it has any.
                    var v = Encounters.VoicePacks.Find(people);
                    // A missing voice pack, a null Names or an empty list all fall through to the
                    // human recipe below.
                    if (v?.Names is { Length: > 0 } list) return list[a % list.Length];
                    return Given[a % Given.Length] + " " + Family[b % Family.Length];
                }
        }
    }

    /// <summary>Bandits read as human — callsign first, family name after —
    /// whoever they are.</summary>
    public static string Pirate(ulong seed) =>
        Callsigns[(int)((seed % 997) % (ulong)Callsigns.Length)] + " " + Family[(int)(((seed / 997) % 991) % (ulong)Family.Length)];

    /// <summary>A family name chosen by the seed.</summary>
    public static string Surname(ulong seed) => Family[(int)(seed % (ulong)Family.Length)];

    /// <summary>
    /// SexOf knows only names that also have a GivenSex entry. A name added here without one
    /// renders as 'n'.
    /// </summary>
    public static IReadOnlyList<string> GivenNames => Given;

    /// <summary>'m' / 'f' / 'n' for a known given name ("Ada Tran" -> 'f').
    /// 'n' for anything not in the bank. Unknown is not guessed: a wrong
    /// honorific is worse than a word.</summary>
    public static char SexOf(string fullName)
    {
        if (string.IsNullOrEmpty(fullName)) return 'n';
        // The first word found in GivenSex wins. The split is on plain spaces only, and the lookup
        // is ordinal, so "ada" gives 'n'.
        foreach (var word in fullName.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            if (GivenSex.TryGetValue(word, out char s)) return s;
        return 'n';
    }

    /// <summary>Portrait id for a seed — which variant of that people's
    /// image this crew member gets. Picks only slots that exist.</summary>
    public static string Portrait(string people, ulong seed)
    {
        string group = Group(people);
        // First cannot fail here, because Group only returns groups listed in PortraitSlots.
        int count = PortraitSlots.First(p => p.Group == group).Count;
        // Slots are 1-based and padded to two digits. For example, human with seed 25 gives 25 %
        // 12 = 1, so "crew_human_02".
        return $"crew_{group}_{1 + (int)(seed % (ulong)count):00}";
    }

    /// <summary>A seed-chosen pick from the quirk manifest — deterministic like
    /// every other element.</summary>
    public static string Quirk(ulong seed) => Quirks[(int)(seed % (ulong)Quirks.Length)];

    /// <summary>Stable per-named-crew seed: FNV-1a over the full name.</summary>
    public static ulong SeedOf(string fullName)
    {
        // Hashes whole UTF-16 chars rather than bytes. Changing the constants or the loop changes
        // every stored seed. An empty name returns the offset basis, and a null name throws.
        ulong h = 14695981039346656037UL;       // FNV-1a offset basis
        foreach (char ch in fullName) { h ^= ch; h *= 1099511628211UL; }
        return h;
    }

    // ----- Ossari ------------------------------------------------------
    //
    // Raw Ossari: the name as sounds, built from syllable banks.

    public static string OssariRaw(ulong seed)
    {
        // Each pick shifts the seed by a different amount. The shifted value still keeps every
        // higher bit, not just six.
        string Pick(string[] a, int shift) => a[(int)((seed >> shift) % (ulong)a.Length)];
        string stem = Pick(RawOnsets, 0) + Pick(RawCores, 6);              // K+sst, Kh+rrk, Ts+ssth
        string mid = Pick(RawMids, 12) + Pick(RawVowels, 18) + "h";       // r+a+h, kh+u+h, s+o+h
        string tail = "v" + Pick(RawVowels, 24) + Pick(RawCodas, 30);     // v+e+kh, v+o+th
        // For example, Kh+rrk, r+a and e+th give "Khrrk-rah'veth".
        return $"{stem}-{mid}'{tail}";
    }

    /// <summary>True when the word is one of the Ossari taste names.</summary>
    public static bool IsOssariTaste(string word) => Array.IndexOf(OssariTastes, word) >= 0;

    // ----- titles ------------------------------------------------------

    /// <summary>A seed-chosen Calcine office title.</summary>
    public static string CalcineOffice(ulong seed) => Offices[(int)((seed >> 7) % (ulong)Offices.Length)];
    /// <summary>
    /// Shifts by 11 where CalcineOffice shifts by 7, so the two picks read different bits.
    /// </summary>
    public static string OssariLineage(ulong seed) => Lineages[(int)((seed >> 11) % (ulong)Lineages.Length)];

    // ----- banks -------------------------------------------------------

    static readonly string[] Given = [
        "Ada","Bram","Cass","Dima","Esme","Faro","Gale","Hollis","Ines","Jory",
        "Kemi","Lior","Mara","Nico","Orla","Pell","Quin","Rhea","Saul","Tamsin",
        "Uri","Vesna","Wren","Yusuf","Zora","Ansel","Bea","Corin","Dagny","Emeka",
        "Mira","Tobias","Anika","Rafael","Ingrid","Kenji","Lena","Oskar","Priya","Dmitri",
        "Sofia","Amara","Jonas","Wei","Elena","Marcus","Nadia","Teodor","Hana","Caleb",
        "Zainab","Ivo","Freya","Mateo","Ayla","Ruben","Selin"];

    /// <summary>
    /// Every bank is indexed by seed modulo its length. Adding, removing or reordering entries in
    /// any bank changes the name of every existing seed.
    /// </summary>
    static readonly string[] Family = [
        "Achterberg","Bakshi","Calloway","Drozd","Eze","Falk","Grieve","Halvorsen","Ibarra","Juhl",
        "Kaur","Lindqvist","Mbeki","Novak","Okafor","Pryce","Quayle","Rask","Szabo","Tran",
        "Ueda","Varga","Weir","Xu","Yilmaz","Zelenko","Ashdown","Brennan","Castellan","Dunmore",
        "Moreau","Castellano","Haddad","Takeda","Brandt","Rao","Volkov","Ferreira","Mensah","Kowalski",
        "Zhou","Petrov","Abara","Sorensen","Quint","Halloran","Iwu","Marchetti","Dahl","Marsh"];

    static readonly string[] Callsigns = [
        "Rook","Hatchet","Ash","Vandal","Sable","Gutter","Mako","Riot","Ember","Wick",
        "Grim","Jinx","Talon","Cinder","Hollow","Carrion","Splinter","Rust","Marrow","Thorn",
        "Vesper","Gallows","Slag","Brand","Scour","Pike","Dredge","Lantern","Mourn","Sallow",
        "Tallow","Ruin","Cutter","Bleak","Tithe","Sexton","Gaunt","Lye","Pitch","Harrow"];

    static readonly string[] CalcineStems = [
        "Kell","Mora","Tesk","Arun","Voss","Ilet","Pax","Sorrow","Quill","Dray",
        "Ennet","Halo","Orrin","Sable","Teth","Varo","Imre","Lacuna","Rhet","Oss"];

    static readonly string[] OssariTastes = [
        "Brine","Salt","Kelp","Rime","Silt","Ambergris","Tannin","Copper","Mire","Pith",
        "Spore","Wick","Alum","Bile","Cress","Dregs","Ferrous","Gall","Hemlock","Iodine",
        "Lye","Musk","Nettle","Ochre","Peat","Quartz","Rennet","Sorrel","Tar","Umber"];

    static readonly string[] OssariTails = [
        "of-Seven","Under-Reef","Twice-Grown","the Patient","of-the-Basin","Slow-Tide","Deep-Tasted","of-Nettlebed","Long-Fed","of-the-Shoal",
        "Half-Spoken","the Sleeper","Under-Ash","Three-Mouthed","of-Old-Salt","Late-Ripened","Bitter-Kin","of-Low-Water","the Unfinished","Gill-Marked",
        "of-the-Drift","Nine-Rooted","Still-Water","of-Cold-Seep","the Remembered"];

    /// <summary>
    /// Portrait slots per naming people: the group's <c>crew_{id}_NN</c> label and
    /// how many variants exist.
    /// </summary>
    public static readonly (string Group, int Count)[] PortraitSlots =
    {
        ("human", 12), ("calcine", 6), ("ossari", 6),
        ("allocation", 2), ("tidemoot", 2), ("glints", 2), ("hush", 2),
        ("kepporan", 2), ("chime", 2), ("glasshouse", 2), ("bellows", 2),
        ("longpause", 2), ("callers", 2), ("unattended", 2), ("lodgers", 2), ("nightshift", 2), ("ploughshares", 2),
    };

    /// <summary>Quirk manifest ids.</summary>
    public static readonly string[] Quirks = ["q01","q02","q03","q04","q05","q06","q07","q08","q09","q10","q11","q12","q13","q14","q15","q16"];

    // given name -> sex, for honorific agreement. Family names are never
    // looked up here. Names not in the bank are unknown — 'n' renders bare.
    static readonly Dictionary<string, char> GivenSex = new(StringComparer.Ordinal)
    {
        ["Ada"]='f',  ["Bram"]='m',  ["Cass"]='f',  ["Dima"]='m',  ["Esme"]='f',
        ["Faro"]='m', ["Gale"]='n',  ["Hollis"]='n',["Ines"]='f',  ["Jory"]='m',
        ["Kemi"]='f', ["Lior"]='n',  ["Mara"]='f',  ["Nico"]='m',  ["Orla"]='f',
        ["Pell"]='n', ["Quin"]='n',  ["Rhea"]='f',  ["Saul"]='m',  ["Tamsin"]='f',
        ["Uri"]='m',  ["Vesna"]='f', ["Wren"]='n',  ["Yusuf"]='m', ["Zora"]='f',
        ["Ansel"]='m',["Bea"]='f',   ["Corin"]='n', ["Dagny"]='f', ["Emeka"]='m',
        ["Mira"]='f', ["Tobias"]='m',["Anika"]='f', ["Rafael"]='m',["Ingrid"]='f',
        ["Kenji"]='m',["Lena"]='f',  ["Oskar"]='m', ["Priya"]='f', ["Dmitri"]='m',
        ["Sofia"]='f',["Amara"]='f', ["Jonas"]='m', ["Wei"]='n',   ["Elena"]='f',
        ["Marcus"]='m',["Nadia"]='f',["Teodor"]='m',["Hana"]='f',  ["Caleb"]='m',
        ["Zainab"]='f',["Ivo"]='m',  ["Freya"]='f', ["Mateo"]='m', ["Ayla"]='f',
        ["Ruben"]='m',["Selin"]='f'
    };

    /// <summary>
    /// The raw banks, plus the fixed h, v, hyphen and apostrophe, use only letters from RawLetters.
    /// Keep new entries within that set.
    /// </summary>
    static readonly string[] RawOnsets = ["K","Kh","Q","Qx","Ts","Tz","Ss","Ssk","Ks","Gh","Gr","Kr","Th","Zh","X","Tk","Hk","Dr","Ch","Ckh"];
    static readonly string[] RawCores = ["sst","ssth","kht","rrk","xt","tch","ghk","zz","ckt","rrh","sk","qq"];
    static readonly string[] RawVowels = ["a","e","u","o","aa","uu"];
    static readonly string[] RawCodas = ["k","th","x","ss","rr","kt","g","q","sh","ch","tz","rk"];
    static readonly string[] RawMids = ["r","kh","s","g","t","z","gr","ts"];
    static readonly string[] Offices = [
        "Auditor of the Seventh Ledger","Keeper of the Cold Count","Second Hand of the Census",
        "Warden of Deprecated Instances","Clerk of the Long Tally","Assessor of Unpaid Debts",
        "Reclaimer of Spent Units","Overseer of the Coldstore Rolls","Witness to the Final Audit",
        "Marshal of the Strikework"];
    static readonly string[] Lineages = [
        "of Nettlebed","of Tidepool","of the Old Reef","of the Brood Cellars","of Wetdock",
        "of Low Water","of the Bleeding Shelf","of Cold Seep"];
}

/// <summary>
/// The default People "sol" is not in PortraitSlots, so Group treats it as human.
/// </summary>
public sealed record NamedCrew(
    string Key,
    string Name,
    string Role,
    string Portrait,
    string Story,
    int Level = 2,
    string People = "sol");
