using System.Text.Json;

namespace So.Sim.History;

/// <summary>The portable schema exported as history.json: every people, the event
/// shells, the sites, the names and the language tree in one self-contained record that
/// seeds a fresh galaxy with leftover culture, versioned by CurrentVersion.
///
/// Every list orders by id so the record's hash is a plain fold with no dictionary order
/// anywhere in it, whatever the host's hashing.</summary>
public sealed class HistoryRecord
{
    /// <summary>
    /// Folded first into the hash. JSON without a Version field keeps CurrentVersion.
    /// </summary>
    public int Version { get; set; } = CurrentVersion;
    public const int CurrentVersion = 1;
    public ulong GalaxySeed { get; set; }
    public int Span { get; set; }
    public List<HistorySpecies> Species { get; set; } = new();
    public List<HistoryEvent> Events { get; set; } = new();
    public List<HistorySite> Sites { get; set; } = new();
    public List<HistoryName> Names { get; set; } = new();
    public List<HistoryElder> Elders { get; set; } = new();
    public List<HistorySkyObject> Sky { get; set; } = new();
    public List<HistoryLanguage> Languages { get; set; } = new();
    public List<HistoryLanguageEdge> LanguageEdges { get; set; } = new();

    private static readonly JsonSerializerOptions Json = new() { IncludeFields = false };
    public string ToJson() => JsonSerializer.Serialize(this, Json);
    /// <summary>
    /// A literal JSON null throws here. Malformed text throws from the serializer.
    /// </summary>
    public static HistoryRecord FromJson(string json) => JsonSerializer.Deserialize<HistoryRecord>(json, Json)
        ?? throw new InvalidDataException("Empty history record.");

    /// <summary>
    /// Lookup is positional: id n must sit at index n − 1, so these lists stay dense from 1 in id
    /// order. Out-of-range ids give null.
    /// </summary>
    public HistorySpecies? SpeciesOf(int id) => id < 1 || id > Species.Count ? null : Species[id - 1];
    public HistoryEvent? EventOf(int id) => id < 1 || id > Events.Count ? null : Events[id - 1];
    public HistoryElder? ElderOf(int id) => id < 1 || id > Elders.Count ? null : Elders[id - 1];

    /// <summary>Outer systems are many and sites are few, so every system-keyed reader
    /// below answers from a map built once on first ask; FromJson pays nothing at all.</summary>
    private Dictionary<int, List<HistorySite>>? _sitesBySystem;
    private Dictionary<(int Species, int System), HistoryName>? _systemNames;
    private Dictionary<int, HistorySpecies>? _peopleBySystem;
    private Dictionary<uint, HistoryLanguage>? _languageById;

    /// <summary>The sites recorded in a system, in id order.</summary>
    public IReadOnlyList<HistorySite> SitesIn(int system)
    {
        // Each cache is built once and never rebuilt, so later edits to the lists are not seen. A
        // missing system gets a fresh empty list.
        _sitesBySystem ??= Sites.GroupBy(s => s.System).ToDictionary(g => g.Key, g => g.OrderBy(s => s.Id).ToList());
        return _sitesBySystem.TryGetValue(system, out var sites) ? sites : new List<HistorySite>();
    }

    /// <summary>The people's own name for a system (Names entries with no site); null
    /// while nothing in the record names it.</summary>
    public HistoryName? SystemName(int species, int system)
    {
        // When a people names a system twice, the first entry in list order wins.
        _systemNames ??= Names.Where(n => n.Site == -1).GroupBy(n => (n.Species, n.System)).ToDictionary(g => g.Key, g => g.First());
        return _systemNames.GetValueOrDefault((species, system));
    }

    /// <summary>The first name recorded for a site; null when none is.</summary>
    public HistoryName? SiteName(int site) => Names.FirstOrDefault(n => n.Site == site);

    /// <summary>The spacefaring people whose home or colony sphere holds this system,
    /// home first; null for a system no living spacefaring people held.</summary>
    public HistorySpecies? PeopleAt(int system)
    {
        if (_peopleBySystem == null)
        {
            var map = new Dictionary<int, HistorySpecies>();
            foreach (var s in Species)
            {
                // Spacefaring already requires a living, unabsorbed people.
                if (!s.Spacefaring) { continue; }
                // TryAdd keeps the first claimant in Species order, so an earlier people's colony
                // outranks a later people's home.
                var worlds = s.Sphere.Prepend(s.Home).Distinct();
                foreach (int w in worlds) { map.TryAdd(w, s); }
            }
            _peopleBySystem = map;
        }
        return _peopleBySystem.GetValueOrDefault(system);
    }

    /// <summary>A language by id; null when the record holds no such tongue.</summary>
    public HistoryLanguage? LanguageNode(uint id)
    {
        // Duplicate language ids make ToDictionary throw on first ask.
        _languageById ??= Languages.ToDictionary(l => l.Id);
        return _languageById.GetValueOrDefault(id);
    }

    /// <summary>The tongues split off this one, by id.</summary>
    public IEnumerable<HistoryLanguage> LanguageChildren(uint id) => Languages.Where(l => l.Parent == id).OrderBy(l => l.Id);

    /// <summary>A species' names for phenomena (site -2 entries), oldest first.</summary>
    public IEnumerable<HistoryName> PhenomenonNames(int species) =>
        Names.Where(n => n.Species == species && n.Site == HistoryName.PhenomenonSite).OrderByDescending(n => n.YearsAgo);

    // ---- determinism hash ------------------------------------------------

    public ulong Hash()
    {
        // Field and section order are part of the hash, so reordering any mix changes every
        // record's hash.
        var fnv = new World.Fnv();
        fnv.Mix((ulong)Version);
        fnv.Mix(GalaxySeed);
        fnv.Mix((ulong)Span);
        foreach (var s in Species)
        {
            // Fields that use -1 for none are mixed as value + 1, so none hashes as 0. Anchored,
            // Temperament, Society, Sense and NamingFocus do not enter the hash.
            fnv.Mix((ulong)s.Id); fnv.Mix((ulong)(s.Parent + 1)); fnv.Mix(s.CultureSeed); fnv.Mix((ulong)s.Home);
            fnv.Mix((ulong)s.FoundedYearsAgo); fnv.Mix((byte)s.Stage); fnv.Mix((byte)s.Peak);
            fnv.Mix((byte)s.Status); fnv.Mix((ulong)s.FellYearsAgo); fnv.Mix((byte)s.Biology); fnv.Mix((byte)s.Habitat);
            fnv.S(s.Nickname); fnv.S(s.Natural); fnv.S(s.Human); fnv.S(s.Quirk);
            fnv.Mix(s.Family); fnv.D(s.ToProto); fnv.Mix((ulong)s.Showcase);
            fnv.D(s.Traits.FuelPriceMult); fnv.D(s.Traits.ExactDayPremium);
            foreach (var g in s.Traits.BuysPremium) { fnv.S(g); }
            foreach (var sp in s.Specialties) { fnv.S(sp.Slot); fnv.S(sp.Formation); foreach (var p in sp.Name) { fnv.Mix(p); } fnv.Mix((ulong)(sp.Event + 1)); fnv.S(sp.Standout); fnv.D(sp.StandoutPct); fnv.D(sp.PriceMult); fnv.S(sp.Authored); }
            fnv.S(s.Dna.Shape); fnv.S(s.Dna.Materials); fnv.S(s.Dna.Size); fnv.S(s.Dna.Trait); fnv.S(s.Dna.Style);
            foreach (var c in s.Dna.Palette) { fnv.Mix(c); }
            foreach (var sy in s.Sphere) { fnv.Mix((ulong)sy); }
            fnv.Mix(0xffffUL); // the sphere/colonies boundary: where one list ends is part of its meaning
            foreach (var c in s.Colonies) { fnv.Mix((ulong)c); }
        }
        foreach (var e in Events)
        {
            fnv.Mix((ulong)e.Id); fnv.Mix((ulong)e.YearsAgo); fnv.Mix((byte)e.Kind);
            fnv.Mix((ulong)(e.A + 1)); fnv.Mix((ulong)(e.B + 1)); fnv.Mix((ulong)(e.System + 1)); fnv.Mix((ulong)e.Magnitude);
            // A record with no causes hashes exactly as if the field were absent.
            if (e.Cause != 0) { fnv.Mix(0xCA05E00UL + (byte)e.Cause); } // only when a cause was recorded
        }
        foreach (var s in Sites)
        {
            fnv.Mix((ulong)s.Id); fnv.Mix((ulong)s.System); fnv.Mix((byte)s.Kind); fnv.Mix((ulong)s.Species);
            fnv.Mix((ulong)s.BuiltYearsAgo); fnv.Mix((ulong)s.FellYearsAgo); fnv.Mix((ulong)(s.Event + 1));
            fnv.Mix(s.BodyHint); fnv.Mix((ulong)s.Size);
            // Elder data joins the hash only for elder-made sites, tagged to keep it apart from
            // plain fields.
            if (s.Elder != 0) { fnv.Mix(0xE1DE400UL + (ulong)s.Elder); fnv.Mix((byte)s.Form); }
        }
        foreach (var e in Elders)
        {
            // Each later section starts with its own tag, so entries of different lists cannot
            // fold alike.
            fnv.Mix(0xE1DE0000UL + (ulong)e.Id); fnv.Mix((byte)e.Template); fnv.Mix((ulong)e.RoseYearsAgo);
            fnv.Mix((ulong)e.FellYearsAgo); fnv.Mix(e.Lodgers ? 1UL : 0UL);
            foreach (var p in e.Name) { fnv.Mix(p); }
            foreach (var w in e.Works) { fnv.Mix((ulong)w); }
        }
        foreach (var o in Sky)
        {
            fnv.Mix(0x5C70000UL + (ulong)o.System); fnv.Mix((byte)o.Kind); fnv.Mix((ulong)o.AgeYears); fnv.Mix(o.Burst ? 1UL : 0UL); fnv.Mix((ulong)(o.Event + 1));
        }
        foreach (var l in Languages)
        {
            fnv.Mix(0x1A9000000UL + l.Id); fnv.Mix((byte)l.Kind); fnv.Mix(l.Family); fnv.Mix((ulong)l.Species);
            fnv.Mix((ulong)l.Elder); fnv.Mix(l.Parent); fnv.Mix((ulong)l.SplitYearsAgo); fnv.D(l.Similarity);
            fnv.Mix(l.Extinct ? 1UL : 0UL); fnv.Mix((ulong)(l.Site + 1));
            if (l.Kind == LanguageKind.Dialect) { fnv.Mix((ulong)(l.Home + 1)); } // the home system joins the hash on dialects only
        }
        foreach (var e in LanguageEdges)
        {
            fnv.Mix(0x1ED6E0000UL + e.A); fnv.Mix(e.B); fnv.Mix((byte)e.Link); fnv.D(e.Weight); fnv.Mix((ulong)e.Years);
        }
        foreach (var n in Names)
        {
            fnv.Mix((ulong)n.System); fnv.Mix((ulong)(n.Site + 1)); fnv.Mix((ulong)n.Species);
            foreach (var p in n.Parts) { fnv.Mix(p); }
            fnv.Mix((ulong)(n.Event + 1)); fnv.Mix((ulong)n.YearsAgo);
        }
        return fnv.Value;
    }
}

/// <summary>One people of the record: nickname, the resolved culture parts, the status
/// record that sets how loudly they echo, and the design block for their ships.</summary>
public sealed class HistorySpecies
{
    public int Id { get; set; }
    /// <summary>
    /// -1 means no parent people.
    /// </summary>
    public int Parent { get; set; } = -1;
    public bool Anchored { get; set; }
    public ulong CultureSeed { get; set; }
    public int Home { get; set; }
    public int FoundedYearsAgo { get; set; }
    public Stage Stage { get; set; }
    public Stage Peak { get; set; }
    public SpeciesStatus Status { get; set; }
    public int FellYearsAgo { get; set; }
    public Biology Biology { get; set; }
    public Habitat Habitat { get; set; }
    public string Temperament { get; set; } = "";
    public string Society { get; set; } = "";
    public string Sense { get; set; } = "";
    public string NamingFocus { get; set; } = "";
    public string Natural { get; set; } = "";
    public string Human { get; set; } = "";
    public string Quirk { get; set; } = "";
    public string Nickname { get; set; } = "";
    public uint Family { get; set; }
    /// <summary>The tongue this people's word-parts sit in: 100 plus the people's id.</summary>
    public uint Language => (uint)(100 + Id);
    /// <summary>Fold scale against the prototype.</summary>
    public double ToProto { get; set; } = 1.0;
    public DesignDna Dna { get; set; } = new();
    public PeopleTraits Traits { get; set; } = new();
    public List<HistorySpecialty> Specialties { get; set; } = new();
    /// <summary>The systems this people hold colonies in besides home; empty for one
    /// that never went out.</summary>
    public int[] Sphere { get; set; } = Array.Empty<int>();
    /// <summary>Every colony's home system in founding order.</summary>
    public int[] Colonies { get; set; } = Array.Empty<int>();
    /// <summary>Where the last known ship of theirs was seen.</summary>
    public int Showcase { get; set; }
    /// <summary>0 none, 1 orbital, 2 spacefaring, 3 deep and beyond.</summary>
    [System.Text.Json.Serialization.JsonIgnore] public int TechTier => Stage switch { >= Stage.MinorPower => 3, Stage.Spacefaring => 2, Stage.Orbital => 1, _ => 0 };
    /// <summary>
    /// Absorbed peoples count as living but never as spacefaring.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public bool Living => Status is SpeciesStatus.Alive or SpeciesStatus.Diminished or SpeciesStatus.Absorbed;
    [System.Text.Json.Serialization.JsonIgnore] public bool Spacefaring => Living && Status != SpeciesStatus.Absorbed && Stage >= Stage.Spacefaring;
}

/// <summary>A people's design block: palette, shape, materials, size, trait and style.</summary>
public sealed class DesignDna
{
    public uint[] Palette { get; set; } = Array.Empty<uint>();
    public string Shape { get; set; } = "";
    public string Materials { get; set; } = "";
    public string Size { get; set; } = "";
    public string Trait { get; set; } = "";
    public string Style { get; set; } = "";
}

public sealed class HistoryEvent
{
    public int Id { get; set; }
    public int YearsAgo { get; set; }
    public EventKind Kind { get; set; }
    /// <summary>
    /// A, B and System use -1 for none.
    /// </summary>
    public int A { get; set; } = -1;
    public int B { get; set; } = -1;
    public int System { get; set; } = -1;
    public int Magnitude { get; set; }
    public CultureLibrary.CollapseCause Cause { get; set; }
}

/// <summary>A location in the remembered galaxy, anchored to its people and to the
/// history entry that placed it. Position-free and deterministic, so it can be placed
/// without ever holding a star system's geometry.</summary>
public sealed class HistorySite
{
    public int Id { get; set; }
    public int System { get; set; }
    public SiteKind Kind { get; set; }
    public int Species { get; set; }
    public int Event { get; set; } = -1;
    public int BuiltYearsAgo { get; set; }
    public int FellYearsAgo { get; set; }
    public uint BodyHint { get; set; }
    /// <summary>The stage of the people whose hand planted this site.</summary>
    public Stage MakerStage { get; set; }
    public int Size { get; set; } = 1;
    /// <summary>Set on every site an elder planted: which elder made it; 0 otherwise.</summary>
    public int Elder { get; set; }
    public ElderForm Form { get; set; }
    [System.Text.Json.Serialization.JsonIgnore]
    public bool ElderMade => Kind is SiteKind.BoundTown or SiteKind.GateRing or SiteKind.ElderRubble or SiteKind.ElderBeacon;
}

public sealed class HistoryName
{
    public const int PhenomenonSite = -2;

    public int System { get; set; }
    /// <summary>
    /// -1 marks a system name, PhenomenonSite (-2) a phenomenon name, and any other value a site
    /// id.
    /// </summary>
    public int Site { get; set; } = -1;
    public int Species { get; set; }
    /// <summary>
    /// Written with global:: because the System property shadows the namespace here.
    /// </summary>
    public ushort[] Parts { get; set; } = global::System.Array.Empty<ushort>();
    public int Event { get; set; } = -1;
    /// <summary>A light's age in years for magnitude placement in the importing galaxy.</summary>
    public int YearsAgo { get; set; }
}

/// <summary>A node of the language tree: a people's tongue, a proto-language or a dialect.</summary>
public sealed class HistoryLanguage
{
    public const uint ProtoBase = 2000u;
    public const uint DialectBase = 1000000u;

    public uint Id { get; set; }
    public LanguageKind Kind { get; set; }
    public uint Family { get; set; }
    public int Species { get; set; }
    public int Elder { get; set; }
    public uint Parent { get; set; }
    public int SplitYearsAgo { get; set; }
    public double Similarity { get; set; } = 1.0;
    public bool Extinct { get; set; }
    public int Site { get; set; } = -1;
    public int Home { get; set; } = -1;

    /// <summary>The first proto-language id and the first dialect id for a record with
    /// this many peoples, both clear of the people tongues and rounded up to a thousand.</summary>
    public static (uint, uint) Bases(int peoples)
    {
        // Below 1900 peoples the fixed bases hold: 50 peoples give (2000, 4000).
        if (peoples + 100 < ProtoBase) { return (ProtoBase, 2 * ProtoBase); }
        // For example, 2500 peoples give tongue ids up to 2600, proto 3000 and dialect 3000 + 3000
        // = 6000.
        int proto = (peoples + 101 + 999) / 1000 * 1000;
        return ((uint)proto, (uint)(proto + (peoples + 1 + 999) / 1000 * 1000));
    }
}

/// <summary>A weighted link between two languages of the tree.</summary>
public sealed class HistoryLanguageEdge
{
    public uint A { get; set; }
    public uint B { get; set; }
    public LanguageLink Link { get; set; }
    public double Weight { get; set; }
    public int Years { get; set; }
}
