/*
 * Simulates the deep history of a galaxy as one serial run. A Run object holds all state while
 * Year counts down in years ago from the configured span to zero. Draws come from SplitMix streams
 * keyed by a purpose constant and ids. Generate builds per-system tables, schedules sky events and
 * places anchored founding peoples and random foundings. Each step then admits due emergences and
 * calls Advance, Expand, Contact, Conflict, SkyEvents, CutOff and Catastrophe in that order.
 * Lineage, event and site ids are 1-based list positions, looked up as list[id - 1]. Finish
 * reshapes the nearby roster and converts the run into a HistoryRecord.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using So.Catalog;
using So.Sim.Encounters;
using So.Sim.Languages;
using So.Sim.World;

namespace So.Sim.History;

/// <summary>
/// The deep history of the galaxy, stepped serially: only what archaeology could still find.
/// </summary>
public static class DeepHistory
{
    /// <summary>Exact-match generation version of this tier. Bump on any model change.</summary>
    public const int GeneratorVersion = 9;

    // migration distances from an inhabited system
    /// <summary>Within this many jumps is sterilising.</summary>
    public const int SterilizeJumps = 1;

    /// <summary>Within this many jumps is near.</summary>
    public const int NearJumps = 3;

    /// <summary>Outer range of a sky hazard.</summary>
    public const int FarJumps = 8;

    /// <summary>Strongest hazard reading inside <see cref="NearJumps"/>.</summary>
    public const int NearHazard = 20;
    /// <summary>Reading out to <see cref="FarJumps"/>.</summary>
    public const int FarHazard = 3;

    /// <summary>The resolution window in years.</summary>
    /// <remarks>Every event magnitude and chance is per <b>window</b>.</remarks>
    public const int WindowYears = 100;

    /// <summary>Jump distance within which earlier collapse causes are remembered.</summary>
    public const int CauseSpacing = 300;

    /// <summary>Sky tier: how far a species sees stars and phenomena.</summary>
    public const int SkyJumps = 15;
    /// <summary>Min and max named constellation stars after brightness and distance ordering.</summary>
    public const int MinSkyStars = 6;
    /// <summary>
    /// Inclusive: SkyNames draws its wanted count from the seven values 6 to 12, as MinSkyStars
    /// plus a draw modulo (Max − Min + 1).
    /// </summary>
    public const int MaxSkyStars = 12;
    /// <summary>Cap of phenomenon names per species.</summary>
    public const int MaxPhenomena = 3;

    /// <summary>The tier's own seed, derived exactly once from the secrets-protected galaxy seed.</summary>
    public static ulong SeedFrom(ReadOnlySpan<byte> secret, ulong galaxySeed)
    {
        // The HMAC message is the galaxy seed as sixteen upper-case hex digits followed by
        // "/history", so seed 255 gives "00000000000000FF/history".
        var message = Encoding.UTF8.GetBytes($"{galaxySeed:X16}/history");
        Span<byte> hash = stackalloc byte[32];
        // HMAC-SHA256 keyed by the secret span fills the 32-byte stack buffer.
        HMACSHA256.HashData(secret, message, hash);
        // Only the first eight of the 32 digest bytes become the seed, read in the platform's byte
        // order.
        return BitConverter.ToUInt64(hash);
    }

    /// <summary>
    /// Relation between two lineages, stored in Run.Pacts together with the year a war ends, which
    /// is 0 for every other pact.
    /// </summary>
    private enum Pact : byte
    {
        Peace = 0,
        Trade = 1,
        War = 2,
        Quarantine = 3,
    }

    /// <summary>
    /// Mutable state of one people during the run. Id is its 1-based position in Run.Lineages. A
    /// value of -1 in Parent or RuledBy means none, which the code tests as Parent &gt; 0 and
    /// RuledBy &gt; 0 or &lt; 0.
    /// </summary>
    private sealed class Lineage
    {
        public int Id;
        public int Parent = -1;
        /// <summary>
        /// Anchored lineages come from the founding peoples: they expand only into Reserved, are
        /// never made extinct, and skip several caps and blocks.
        /// </summary>
        public bool Anchored;
        public ulong Seed;
        public int Home;
        /// <summary>
        /// Founded, Fell and BranchYear are years ago, copied from Run.Year when the event happens.
        /// </summary>
        public int Founded;
        public Stage Stage;
        public Stage Peak;
        /// <summary>
        /// Multiplier on the stage median time, drawn from Spread: above 1 slows advance, below 1
        /// speeds it.
        /// </summary>
        public double Factor = 1;
        /// <summary>
        /// Fraction of the current stage's scaled median completed; the stage rises once it reaches
        /// 1.
        /// </summary>
        public double Progress;
        public SpeciesStatus Status;
        public int Fell;
        /// <summary>
        /// When set, the step to Spacefaring stays blocked until the lineage meets a spacefarer,
        /// unless it is anchored.
        /// </summary>
        public bool Wall;
        public bool Contacted;
        /// <summary>
        /// Underdog counts battle wins taken while weaker in Power than the loser. Finish flags the
        /// DNA when it is at least 3 and at least a third of Wins.
        /// </summary>
        public int Underdog;
        public int Wins;
        /// <summary>
        /// Id of the lineage that rules or absorbed this one; a ruled lineage stops advancing.
        /// </summary>
        public int RuledBy = -1;
        public int BranchYear;
        /// <summary>
        /// Kin group shared by a lineage and every branch of it; anchors take theirs from the
        /// founding people.
        /// </summary>
        public uint Family;
        /// <summary>Similarity of this lineage's tongue to the proto tongue.</summary>
        public double ToProto = 1;
        public Biology Bio;
        public Habitat Hab;
        public string Nickname = "";
        /// <summary>
        /// Sphere is every system held; Colonies is the subset settled with an event, and those
        /// become abandoned colony sites when lost. Sorted sets keep iteration order fixed.
        /// </summary>
        public SortedSet<int> Sphere = new(), Colonies = new();
        /// <summary>
        /// For an anchored lineage, the only systems it may expand into; they are also added to
        /// Run.ReservedAll so that other lineages skip them.
        /// </summary>
        public HashSet<int> Reserved = new();

        public bool Active => Status is SpeciesStatus.Alive or SpeciesStatus.Dormant;
    }

    /// <summary>A scheduled sky event.</summary>
    private sealed class Fire
    {
        /// <summary>
        /// Year in years ago at which the event fires; it fires in the step whose window (Year −
        /// dt, Year] contains it.
        /// </summary>
        public int Year;
        public int System;
        /// <summary>
        /// Index into Run.SkyObjects, so the fired event id can be written back to its sky object.
        /// </summary>
        public int Object;
        public EventKind Kind;
        /// <summary>
        /// Jump distances from the object's system; null when that system index lies outside the
        /// neighbour table, and then the fire only logs its event.
        /// </summary>
        public HopMap? Hops;
        /// <summary>
        /// Set once fired, so later steps skip it.
        /// </summary>
        public bool Done;
    }

    /// <summary>
    /// Holds every table and list of one generation; all step methods read and mutate it, and
    /// Finish turns it into the record.
    /// </summary>
    private sealed class Run
    {
        public required Galaxy Galaxy;
        public required HistoryConfig Config;
        public required ulong Seed;
        /// <summary>
        /// Jump neighbours per system index; all distance work walks these lists.
        /// </summary>
        public required int[][] Nb;
        /// <summary>
        /// True for systems that are not open space; random homes, probe targets and non-anchored
        /// expansion avoid them.
        /// </summary>
        public required bool[] Core;
        /// <summary>
        /// True where the system's frontier node belongs to one of two named factions; HumansArrive
        /// removes alien colonies there.
        /// </summary>
        public required bool[] Human;
        public required StarClass[] Star;
        public required int[] Web;
        /// <summary>
        /// HumansArrive also treats any system index below this count as human space when checking
        /// for contact.
        /// </summary>
        public required int SolCore;
        public required int Webs;
        public readonly List<Lineage> Lineages = new();
        public readonly List<HistoryEvent> Events = new();
        public readonly List<HistorySite> Sites = new();
        public readonly List<HistoryName> Names = new();
        /// <summary>
        /// (lineage, system) pairs already named, so each people names a system only once.
        /// </summary>
        public readonly HashSet<(int, int)> Named = new();
        /// <summary>
        /// Keyed by (lower id, higher id), as Contact builds the keys with Min and Max; the int is
        /// the war's end year, 0 otherwise.
        /// </summary>
        public readonly SortedDictionary<(int, int), (Pact, int)> Pacts = new();
        /// <summary>
        /// Union of every anchored Reserved set; non-anchored expansion, captures and absorptions
        /// skip these systems.
        /// </summary>
        public readonly HashSet<int> ReservedAll = new();
        /// <summary>
        /// Every nickname handed out, compared ordinally, so Found retries until the Add succeeds.
        /// </summary>
        public readonly HashSet<string> Nicknames = new(StringComparer.Ordinal);
        /// <summary>
        /// Lineages per biology and per habitat, indexed by enum value, feeding the draw caps in
        /// NewLineage and HabCap.
        /// </summary>
        public readonly int[] BioCount = new int[Enum.GetValues<Biology>().Length];
        public readonly int[] HabCount = new int[Enum.GetValues<Habitat>().Length];
        /// <summary>
        /// Home system and picked cause of each collapse, so later collapses nearby favour a
        /// different cause.
        /// </summary>
        public readonly List<(int, CultureLibrary.CollapseCause)> Collapses = new();
        /// <summary>
        /// Next family number for an unbranched lineage; each such founding takes it and increments
        /// it.
        /// </summary>
        public uint NextFamily = 15;
        /// <summary>
        /// Count of nicknames that are agent nouns, passed to DrawForm to steer the nickname form.
        /// </summary>
        public int AgentNouns;
        /// <summary>
        /// Elder races rolled at the start; Finish copies them into the record and then places
        /// them.
        /// </summary>
        public List<HistoryElder> Elders = new();
        public readonly List<Fire> Fires = new();
        /// <summary>Every sky object, written once and referenced by all species.</summary>
        public readonly List<HistorySkyObject> SkyObjects = new();
        /// <summary>Trade pacts and the year they began.</summary>
        public readonly SortedDictionary<(int, int), int> TradeSince = new();
        /// <summary>
        /// Years of trade summed over finished trade pacts per pair; TradeSince holds the running
        /// one.
        /// </summary>
        public readonly SortedDictionary<(int, int), int> TradeYears = new();
        /// <summary>Colonies cut off from their sphere, with the year the isolation began.</summary>
        public readonly SortedDictionary<(int, int), int> Isolated = new();
        /// <summary>
        /// Distance maps per home, built on first use by HopsOf and kept for the whole run.
        /// </summary>
        public readonly Dictionary<int, HopMap> HopCache = new();
        /// <summary>
        /// Phenomena named per lineage, capped at MaxPhenomena; PhenomenonNamed stops one lineage
        /// naming the same system twice.
        /// </summary>
        public readonly Dictionary<int, int> PhenomenaNamed = new();
        public readonly HashSet<(int, int)> PhenomenonNamed = new();
        /// <summary>
        /// Year is the current years-ago and counts down. TwinDraws numbers TwinHome's calls so
        /// each gets a fresh stream. StepIndex rises each step and keys the per-step streams, so
        /// draws differ between steps.
        /// </summary>
        public int Year, TwinDraws, StepIndex;
        /// <summary>Reusable buffers for the many <see cref="Hops"/> calls of this run.</summary>
        private int[]? _scratch, _queue;
        /// <summary>
        /// Habitat cap from 25% of the current habitat total plus one, passed to the habitat draws.
        /// </summary>
        public int HabCap => CultureLibrary.CapOf(0.25, HabCount.Sum() + 1);

        /// <summary>All jump distances from one system.</summary>
        public int[] Hops(int from)
            => HopMap.Full(Nb, from, _scratch ??= new int[Nb.Length], _queue ??= new int[Nb.Length]);

        /// <summary>Every draw comes from a keyed substream of the run's seed.</summary>
        public SplitMix Rng(ulong a, ulong b = 0, ulong c = 0) => new(SplitMix.Mix(Seed ^ SplitMix.Mix(a, 0x415UL, 0), SplitMix.Mix(b, c, 0), 0));
        /// <summary>Store, returning the event identifier.</summary>
        public int Event(EventKind kind, int a, int b, int system, int magnitude = 0, int? yearsAgo = null)
        {
            // Ids are assigned as count + 1, so event n is Events[n − 1]; Collapse and SkyEvents
            // rely on that to set Cause afterwards. YearsAgo defaults to the current year, but
            // callers can back-date it.
            var e = new HistoryEvent { Id = Events.Count + 1, YearsAgo = yearsAgo ?? Year, Kind = kind, A = a, B = b, System = system, Magnitude = magnitude };
            Events.Add(e);
            return e.Id;
        }

        public void Site(SiteKind kind, int system, Lineage maker, int built, int ev, int size = 1)
        {
            // The stream is keyed by the current site count and the system, so the hint depends on
            // how many sites came before.
            var rng = Rng(0x517E, (ulong)Sites.Count, (ulong)system);
            // BodyHint is the low 16 bits of a draw, and only dead homeworlds replace it.
            var hint = (uint)(rng.Next() & 0xFFFF);
            if (kind is SiteKind.DeadHomeworld)
            {
                // Choose the stored slot from the planet itself so the renderer can rematerialize it.
                var bodies = Surfaces(system);
                if (bodies is { Count: > 0 })
                {
                    var home = CultureLibrary.HomeSlot(maker.Hab, bodies, hint);
                    // The hint is kept when it already maps to the home body under modulo,
                    // otherwise replaced by the slot itself. For 4 bodies and hint 4099, 4099 % 4
                    // = 3, so a home slot of 3 keeps 4099 and a slot of 1 stores 1.
                    if (home != hint % bodies.Count) hint = (uint)home;
                }
            }
            // The built year comes from the caller and the fell year from the current Year; size
            // is clamped to 1..3, and the maker's peak stage is recorded.
            Sites.Add(new() { Id = Sites.Count + 1, System = system, Kind = kind, Species = maker.Id, BuiltYearsAgo = built, FellYearsAgo = Year, Event = ev, BodyHint = hint, Size = Math.Clamp(size, 1, 3), MakerStage = maker.Peak });
        }

        /// <summary>The planets and moons of a system, ordered by id.</summary>
        public IReadOnlyList<SystemBody> Surfaces(int system)
            => Galaxy.Find((uint)system) is { } sys
                ? sys.Bodies.Where(b => b.Kind is BodyKind.Planet or BodyKind.Moon).OrderBy(b => b.Id).ToList()
                : Array.Empty<SystemBody>();

        /// <summary>The one body source the renderer uses.</summary>
        public IReadOnlyList<SystemBody>? BodiesOf(int system) => Galaxy.Find((uint)system)?.Bodies;
    }

    /// <summary>Runs the deep history of a galaxy from its span down to the present.</summary>
    public static HistoryRecord Generate(Galaxy galaxy, ulong seed, HistoryConfig? config = null)
    {
        config ??= new HistoryConfig();
        int n = galaxy.AllCount;
        // Per-system tables are built once from the galaxy and indexed by system number
        // 0..AllCount − 1.
        var run = new Run
        {
            Galaxy = galaxy, Config = config, Seed = seed,
            Nb = Enumerable.Range(0, n).Select(i => galaxy.JumpNeighbours((uint)i).Select(x => (int)x).ToArray()).ToArray(),
            Core = Enumerable.Range(0, n).Select(i => !galaxy.IsOpenSpace((uint)i)).ToArray(),
            Human = Enumerable.Range(0, n).Select(i => galaxy.Frontier.Node((uint)i)?.Faction is "Colony League" or "Tithers").ToArray(),
            Star = Enumerable.Range(0, n).Select(i => galaxy.StarOf((uint)i)).ToArray(),
            Web = Enumerable.Range(0, n).Select(i => galaxy.WebOf((uint)i)).ToArray(),
            SolCore = galaxy.Systems.Count,
            Webs = galaxy.Webs,
        };
        run.Year = config.Span;
        // Elders are rolled from the seed before anything else; the second argument is whether the
        // galaxy has a plan.
        run.Elders = Elders.Roll(seed, galaxy.Plan is not null);
        // Written once, whether or not a species ever sees it.
        ScheduleSky(run, config.Sky ?? SkyFeed.Of(galaxy));

        // Anchors go first so that their reserved spheres are already taken when FreeHome picks
        // homes for the random foundings.
        foreach (var p in FoundingPeoples.Place(galaxy)) Anchor(run, p);
        // The founding count is the system count times FoundingPerSystem, truncated; founding k
        // draws from its own stream keyed by k.
        int foundings = (int)(n * config.FoundingPerSystem);
        for (int k = 0; k < foundings; k++)
        {
            var rng = run.Rng(0xF0D, (ulong)k);
            var stages = config.StartWeights;
            int roll = (int)(rng.Next() % (ulong)stages.Sum());
            // Walks the cumulative StartWeights, where weight k maps to stage k + 1, capped at
            // MinorPower. With weights [5, 3, 2], rolls 0–4 give stage 1, 5–7 stage 2 and 8–9
            // stage 3.
            int stage = 1; for (int q = stages[0]; roll >= q && stage < (int)Stage.MinorPower; stage++) q += stages[stage];
            var hab = CultureLibrary.DrawHabitat(ref rng, run.HabCount, run.HabCap);
            // When FreeHome finds no home, the founding is dropped.
            if (FreeHome(run, hab, ref rng) is { } home) Found(run, home, (Stage)stage, -1, ref rng, hab);
        }

        var emergences = new List<int>();
        for (int v = 0; v < (int)(n * config.EmergencePerSystem); v++)
        {
            var rng = run.Rng(0xE3E, (ulong)v);
            double u = rng.NextDouble();
            // Squaring a uniform draw skews emergence toward the recent end: with a span of
            // 100000, u = 0.5 gives 25000 years ago. The floor of 1 keeps each above zero, so the
            // loop reaches it before it ends.
            emergences.Add(Math.Max(1, (int)(config.Span * u * u)));
        }
        // Sorted from oldest to newest so the loop consumes them in order as Year falls.
        emergences.Sort((a, b) => b.CompareTo(a));
        int ei = 0;

        while (run.Year > 0)
        {
            // Step length by era: OldStep above RecentStart, RecentStep down to LivingStart, and
            // LivingStep after that.
            int dt = run.Year > config.RecentStart ? config.OldStep : run.Year > config.LivingStart ? config.RecentStep : config.LivingStep;
            run.StepIndex++;
            // Takes every remaining emergence later than Year − dt. Earlier steps consumed all
            // older ones, so each lands in the step whose window (Year − dt, Year] holds it.
            while (ei < emergences.Count && emergences[ei] > run.Year - dt)
            {
                var rng = run.Rng(0xE3F, (ulong)ei++);
                var hab = CultureLibrary.DrawHabitat(ref rng, run.HabCount, run.HabCap);
                if (FreeHome(run, hab, ref rng) is { } home) Found(run, home, Stage.StoneAge, -1, ref rng, hab);
            }

            // The order matters. Advances set the stages Expand uses, Expand's spheres feed
            // Contact, Contact starts the wars Conflict fights, and Catastrophe reads the sky
            // fires around the current year.
            Advance(run, dt);
            Expand(run, dt);
            Contact(run, dt);
            Conflict(run, dt);
            SkyEvents(run, dt);
            CutOff(run);
            Catastrophe(run, dt);
            // True only in the one step whose window holds HumanArrival, so humans arrive once.
            if (run.Year > config.HumanArrival && run.Year - dt <= config.HumanArrival) HumansArrive(run);
            run.Year -= dt;
        }

        return Finish(run);
    }

    /// <summary>Places one of the founding peoples as an anchored lineage.</summary>
    private static void Anchor(Run run, FoundingPeople p)
    {
        // Streams are keyed by the founding people's id. The anchor starts at Farming with the
        // people's own culture seed instead of a drawn one, and takes its family, proto similarity
        // and nickname unchanged.
        var rng = run.Rng(0xA4C, p.Id);
        var l = NewLineage(run, (int)p.Home, Stage.Farming, p.CultureSeed, ref rng);
        l.Anchored = true;
        l.Family = p.Family;
        l.ToProto = p.ToProto;
        l.Nickname = p.Nickname;
        run.Nicknames.Add(p.Nickname);
        if (CultureLibrary.IsAgentNoun(p.Nickname)) run.AgentNouns++;
        // Reserved systems are recorded both on the lineage and in the run-wide set.
        foreach (int s in p.Sphere) { l.Reserved.Add(s); run.ReservedAll.Add(s); }
        Name(run, l, l.Home, -1);
        SkyNames(run, l);
    }

    /// <summary>
    /// Creates and registers a lineage. Habitat, biology, speed factor and wall are drawn here and
    /// counted in HabCount and BioCount, and the home becomes its first sphere system.
    /// </summary>
    private static Lineage NewLineage(Run run, int home, Stage stage, ulong culture, ref SplitMix rng, Habitat? want = null)
    {
        // Keep the wanted habitat only if the system's bodies suit it.
        var bodies = run.BodiesOf(home);
        // Without a wanted habitat, or when the bodies don't suit it, the habitat is drawn from
        // the home star against the current habitat counts and cap.
        var hab = want is { } w && bodies is not null && CultureLibrary.Suits(w, bodies) ? w
            : CultureLibrary.HabitatFor(run.Star[home], ref rng, bodies, run.HabCount, run.HabCap);
        run.HabCount[(int)hab]++;
        var choices = CultureLibrary.BiologiesFor(hab);
        int start = (int)(rng.Next() % (ulong)choices.Length);
        var bio = choices[start];
        // Rotates from a random start through the biologies allowed for the habitat while the
        // current one is capped and would exceed 15% of the lineage count plus one. With three
        // choices and start 2 it tries indexes 2, 0 and 1, and keeps the last tried even if that
        // is still over.
        for (int k = 1; k < choices.Length && CultureLibrary.Capped(bio) && run.BioCount[(int)bio] + 1 > CultureLibrary.CapOf(0.15, run.Lineages.Count + 1); k++)
            bio = choices[(start + k) % choices.Length];
        run.BioCount[(int)bio]++;
        var l = new Lineage
        {
            Id = run.Lineages.Count + 1, Seed = culture, Home = home, Founded = run.Year,
            Stage = stage, Peak = stage, Hab = hab, Bio = bio,
            Factor = Spread[(int)(rng.Next() % (ulong)Spread.Length)],
            Wall = rng.Next() % 100 < (ulong)run.Config.WallPercent,
        };
        // Id was set to Count + 1 before adding, so the id matches the list position plus one.
        l.Sphere.Add(home); run.Lineages.Add(l);
        return l;
    }

    /// <summary>Founds a lineage; a branch of another keeps its parent's biology, habitat and family.</summary>
    private static Lineage Found(Run run, int home, Stage stage, int parent, ref SplitMix rng, Habitat? want = null)
    {
        // The culture seed is the next draw of the caller's stream, so the same caller keys give
        // the same culture.
        var l = NewLineage(run, home, stage, rng.Next(), ref rng, want);
        l.Parent = parent;
        CultureLibrary.NicknameForm form;
        if (parent > 0)
        {
            var from = run.Lineages[parent - 1];
            // A branch takes its parent's biology: the biology count NewLineage added moves to the
            // parent's biology, and the habitat count it added is removed, so a branch adds
            // nothing to the habitat tally.
            run.BioCount[(int)l.Bio]--; run.BioCount[(int)from.Bio]++;
            run.HabCount[(int)l.Hab]--;
            (l.Bio, l.Hab, l.Family, l.BranchYear) = (from.Bio, from.Hab, from.Family, run.Year);
        }
        else l.Family = run.NextFamily++;

        // The form is drawn from the agent-noun count and the number of other lineages.
        form = CultureLibrary.DrawForm(ref rng, run.AgentNouns, run.Lineages.Count - 1);
        // Up to 50 tries: the first 25 use the drawn form, the next 25 the descriptive form, and
        // the last appends the lineage id. A candidate is kept only if the guard accepts it and it
        // is new to Nicknames; if none passes, Nickname stays empty.
        for (int attempt = 0; attempt < 50; attempt++)
        {
            // Later attempts fall back to the descriptive form; the last one appends the id.
            var candidate = CultureLibrary.Nickname(l.Bio, attempt < 25 ? form : CultureLibrary.NicknameForm.Descriptive, ref rng);
            if (attempt == 49) candidate += $" {l.Id}";
            if (OriginalityGuard.IsClean(candidate) && run.Nicknames.Add(candidate)) { l.Nickname = candidate; break; }
        }
        if (CultureLibrary.IsAgentNoun(l.Nickname)) run.AgentNouns++;
        // Emergence for a fresh people, Diaspora for a branch; the magnitude is the starting stage
        // number.
        run.Event(parent > 0 ? EventKind.Diaspora : EventKind.Emergence, l.Id, parent, home, (int)stage);
        Name(run, l, home, -1);
        SkyNames(run, l);
        return l;
    }

    /// <summary>A free home system: a twin of a lone living home, else the best of sixty draws away from every held sphere.</summary>
    private static int? FreeHome(Run run, Habitat hab, ref SplitMix rng)
    {
        // A twin home, when one is drawn, bypasses every spacing check below.
        if (TwinHome(run) is { } twin) return twin;
        int n = run.Nb.Length;
        // Taken covers each non-extinct lineage's sphere and reserve, plus all systems within
        // HomeSpacing − 1 jumps of its home, so absorbed lineages still block.
        var taken = new bool[n];
        foreach (var l in run.Lineages)
        {
            if (l.Status == SpeciesStatus.Extinct) continue;
            foreach (int s in l.Sphere) taken[s] = true;
            foreach (int s in l.Reserved) taken[s] = true;
            Mark(run, l.Home, run.Config.HomeSpacing - 1, taken);
        }
        int? any = null, habitable = null, suited = null;
        // Sixty uniform draws. A free open-space system whose bodies suit the habitat and whose
        // star favours it is returned at once; otherwise the first suited, first habitable or
        // first free draw is kept as a fallback.
        for (int k = 0; k < 60; k++)
        {
            int s = (int)(rng.Next() % (ulong)n);
            if (run.Core[s] || taken[s]) continue;
            any ??= s;
            var bodies = run.BodiesOf(s);
            if (bodies is null || !CultureLibrary.Habitable(bodies)) continue;
            habitable ??= s;
            if (!CultureLibrary.Suits(hab, bodies)) continue;
            if (CultureLibrary.StarFavours(run.Star[s], hab)) return s;
            suited ??= s;
        }
        // Null only when every draw landed on a core or taken system.
        return suited ?? habitable ?? any;
    }

    /// <summary>Sometimes a new people shares the home of a lone, living, unanchored one.</summary>
    private static int? TwinHome(Run run)
    {
        // The counter advances on every call, hit or miss, so each call has a fresh stream.
        var rng = run.Rng(0x7A1, (ulong)run.TwinDraws++);
        if (rng.NextDouble() >= run.Config.TwinChance) return null;
        // Candidates are active, unanchored lineages with a non-core home that no other active
        // lineage shares, ordered by id so the pick is reproducible.
        var lone = run.Lineages
            .Where(l => l.Active && !l.Anchored && !run.Core[l.Home] && run.Lineages.Count(o => o.Active && o.Home == l.Home) == 1)
            .OrderBy(l => l.Id).ToList();
        if (lone.Count == 0) return null;
        return lone[(int)(rng.Next() % (ulong)lone.Count)].Home;
    }

    /// <summary>Marks every system within <paramref name="hops"/> jumps of <paramref name="from"/>.</summary>
    private static void Mark(Run run, int from, int hops, bool[] mark)
    {
        // Breadth-first by rings: after h rounds every system within h jumps is marked, and hops 0
        // marks only the start. The seen set keeps each system in one ring.
        var ring = new List<int> { from };
        var seen = new HashSet<int> { from };
        mark[from] = true;
        for (int h = 0; h < hops; h++)
        {
            var next = new List<int>();
            foreach (int s in ring)
                foreach (int x in run.Nb[s])
                    if (seen.Add(x)) { mark[x] = true; next.Add(x); }
            ring = next;
        }
    }

    /// <summary>Active lineages at or above a stage, per web.</summary>
    private static int[] AtOrAbove(Run run, Stage s)
    {
        // One counter per web, indexed by the web of each active lineage's home.
        var count = new int[run.Webs];
        foreach (var l in run.Lineages)
            if (l.Active && l.Stage >= s) count[run.Web[l.Home]]++;
        return count;
    }

    /// <summary>
    /// Moves each active, unruled lineage below MinorPower along its stage, promoting it when
    /// progress reaches 1 unless a wall, a sphere need or a per-web cap blocks it.
    /// </summary>
    private static void Advance(Run run, int dt)
    {
        var cfg = run.Config;
        bool recent = run.Year <= cfg.RecentStart;
        // Per-web counts at or above each of the top three stages, taken before the loop and
        // raised as lineages promote, so the caps hold within one step.
        int[] s9 = AtOrAbove(run, Stage.MinorPower);
        int[] s8 = AtOrAbove(run, Stage.Spacefaring);
        int[] s7 = AtOrAbove(run, Stage.Orbital);
        foreach (var l in run.Lineages)
        {
            int web = run.Web[l.Home];
            if (!l.Active || l.Stage >= Stage.MinorPower || l.RuledBy > 0) continue;
            // Years for this stage are the configured median times the lineage's Factor; contact
            // between Farming and Orbital multiplies that by ContactSpeedup, and anchors in the
            // recent era by 0.1.
            double years = cfg.Median[(int)l.Stage] * l.Factor;
            if (l.Contacted && l.Stage is >= Stage.Farming and <= Stage.Orbital) years *= cfg.ContactSpeedup;
            if (l.Anchored && recent) years *= 0.1;
            // Progress adds the step's share: a 20000-year median with Factor 0.5 needs 10000
            // years, so a 1000-year step adds 0.1.
            l.Progress += dt / years;
            if (l.Progress < 1) continue;

            var next = l.Stage + 1;
            // Spacefaring is walled off for uncontacted, unanchored lineages with Wall. MinorPower
            // needs at least S9Needs sphere systems, anchored or not.
            bool blocked = next == Stage.Spacefaring && l.Wall && !l.Contacted && !l.Anchored
                || next == Stage.MinorPower && l.Sphere.Count < cfg.S9Needs;
            // The caps add up because each count includes the higher stages: Spacefaring is
            // blocked once lineages at or above it reach CapS9 + CapS8 in this web. Anchored
            // lineages skip these caps.
            if (!l.Anchored)
                blocked |= next == Stage.MinorPower ? s9[web] >= cfg.CapS9
                    : next == Stage.Spacefaring ? s8[web] >= cfg.CapS9 + cfg.CapS8
                    : next == Stage.Orbital && s7[web] >= cfg.CapS9 + cfg.CapS8 + cfg.CapS7;
            // Holding progress at 0.99 lets a blocked lineage retry at the next step instead of
            // restarting the stage.
            if (blocked) { l.Progress = 0.99; continue; }

            l.Stage = next;
            if (next == Stage.MinorPower) s9[web]++;
            else if (next == Stage.Spacefaring) s8[web]++;
            else if (next == Stage.Orbital) s7[web]++;
            // Progress beyond 1 is discarded on promotion.
            l.Progress = 0;
            if (next > l.Peak) l.Peak = next;
            // Only Orbital and above leave an event; a promotion to MinorPower is logged as
            // StageUp.
            if (next >= Stage.Orbital)
                run.Event(next switch
                {
                    Stage.Orbital => EventKind.FirstOrbit,
                    Stage.Spacefaring => EventKind.JumpInsight,
                    _ => EventKind.StageUp,
                }, l.Id, -1, l.Home, (int)next);
            // Reaching Orbital sends one probe.
            if (next == Stage.Orbital) Probe(run, l);
        }
    }

    /// <summary>A first orbital people sends a probe two to four jumps out.</summary>
    private static void Probe(Run run, Lineage l)
    {
        // Targets are non-core systems two to four jumps from home. One is picked at random and
        // gets a probe event, a probe site built now, and a name from the probing people.
        int[] hops = run.Hops(l.Home);
        var rng = run.Rng(0x9B0, (ulong)l.Id, (ulong)run.StepIndex);
        var targets = Enumerable.Range(0, hops.Length).Where(s => hops[s] is >= 2 and <= 4 && !run.Core[s]).ToList();
        if (targets.Count == 0) return;
        int target = targets[(int)(rng.Next() % (ulong)targets.Count)];
        int ev = run.Event(EventKind.Probe, l.Id, -1, target);
        run.Site(SiteKind.Probe, target, l, run.Year, ev);
        Name(run, l, target, ev);
    }

    /// <summary>
    /// Each spacefaring lineage bids for frontier systems next to its sphere. Bids are gathered
    /// first and settled per system, so two lineages never both gain one system in a step.
    /// </summary>
    private static void Expand(Run run, int dt)
    {
        // Owners are fixed at the start of the step, so systems won in this step block other bids
        // only from the next step.
        int[] owner = Owners(run);
        var claims = new List<(int System, int Id, int Rank)>();
        foreach (var l in run.Lineages)
        {
            if (!l.Active || l.Stage < Stage.Spacefaring) continue;
            int cap = Cap(run, l);
            if (l.Sphere.Count >= cap) continue;
            var rng = run.Rng(0xC1A, (ulong)l.Id, (ulong)run.StepIndex);
            // Systems per window: 2 to 6 for minor powers, 1 to 3 for spacefarers.
            int rate = l.Stage >= Stage.MinorPower ? 2 + (int)(rng.Next() % 5) : 1 + (int)(rng.Next() % 3);
            // Scaled to the step, at least 1: rate 3 over a 1000-year step gives 30.
            int count = Math.Max(1, rate * dt / WindowYears);
            // Steps shorter than a window expand only with chance about dt / 100, by integer
            // division: dt 25 gives 1 in 4, dt 30 gives 1 in 3.
            if (dt < WindowYears && rng.Next() % (ulong)(WindowYears / dt) != 0) continue;
            count = Math.Min(count, cap - l.Sphere.Count);
            // A quarter of cultures, by seed, favour dim stars.
            bool dimBias = l.Seed % 4 == 0;
            var map = HopsOf(run, l.Home);
            var frontier = new SortedSet<(int, int)>();
            foreach (int s in l.Sphere)
                foreach (int x in run.Nb[s])
                {
                    if (owner[x] != 0 || l.Sphere.Contains(x)) continue;
                    // Anchored lineages may take only their own reserved systems; others skip core
                    // systems and every reserved one.
                    if (l.Anchored ? !l.Reserved.Contains(x) : run.Core[x] || run.ReservedAll.Contains(x)) continue;
                    // Lower is better: jumps from home times 16, plus a fixed 0–15 jitter per
                    // lineage and system, minus 24 under dim-star bias. A 2-jump system with
                    // jitter 5 scores 37; a 3-jump red dwarf with jitter 0, for a dim-biased
                    // lineage, scores 24 and goes first.
                    int score = map.Get(x) * 16 + (int)(SplitMix.Mix(l.Seed, (ulong)x, 0) % 16)
                        - (dimBias && run.Star[x] is StarClass.M or StarClass.WhiteDwarf ? 24 : 0);
                    frontier.Add((score, x));
                }
            // The sorted set yields the lowest scores first. A system reached from two sphere
            // systems appears once, since its score is the same.
            foreach (var (_, x) in frontier.Take(count))
                claims.Add((x, l.Id, (int)l.Stage * WindowYears + l.Sphere.Count));
        }

        // The tuple sort groups bids by system, then id.
        claims.Sort();
        for (int i = 0, j; i < claims.Count; i = j)
        {
            for (j = i; j < claims.Count && claims[j].System == claims[i].System; j++) { }
            var best = claims[i];
            for (int k = i + 1; k < j; k++)
            {
                var c = claims[k];
                // Equal ranks are settled by a coin keyed on the two ids.
                if (c.Rank > best.Rank || c.Rank == best.Rank && run.Rng(0x71E, (ulong)best.Id, (ulong)c.Id).Next() % 2 == 1) best = c;
            }
            var winner = run.Lineages[best.Id - 1];
            winner.Sphere.Add(best.System);
            var rng = run.Rng(0x5E7, (ulong)winner.Id, (ulong)best.System);
            // Minor powers settle 80% of gains as colonies and spacefarers 30%; the rest are held
            // without a colony and named without an event.
            if (rng.NextDouble() < (winner.Stage >= Stage.MinorPower ? 0.8 : 0.3))
            {
                winner.Colonies.Add(best.System);
                Name(run, winner, best.System, run.Event(EventKind.Settle, winner.Id, -1, best.System));
            }
            else Name(run, winner, best.System, -1);
        }
    }

    /// <summary>First surviving owner of every system, 0 if none.</summary>
    private static int[] Owners(Run run)
    {
        // A system in several spheres goes to the lowest id, as lineages are in id order. Extinct
        // lineages own nothing, but absorbed ones still do.
        var owner = new int[run.Nb.Length];
        foreach (var l in run.Lineages)
        {
            if (l.Status == SpeciesStatus.Extinct) continue;
            foreach (int s in l.Sphere)
                if (owner[s] == 0) owner[s] = l.Id;
        }
        return owner;
    }

    /// <summary>
    /// Finds every pair of lineages in range of each other this step. It settles a first meeting,
    /// or may turn an ongoing peace or trade into war.
    /// </summary>
    private static void Contact(Run run, int dt)
    {
        int[] owner = Owners(run);
        // Sorted as (low id, high id, system), so each pair's first entry, the one used, has the
        // lowest-numbered border system.
        var touches = new SortedSet<(int, int, int)>();
        foreach (var l in run.Lineages)
        {
            if (!l.Active || l.Stage < Stage.Spacefaring) continue;
            var reach = new bool[run.Nb.Length];
            // Reach is every system within ContactRange jumps of any sphere system; another
            // lineage owning a reached system counts as a touch.
            foreach (int s in l.Sphere) Mark(run, s, run.Config.ContactRange, reach);
            for (int s = 0; s < reach.Length; s++)
                if (reach[s] && owner[s] != 0 && owner[s] != l.Id)
                    touches.Add((Math.Min(l.Id, owner[s]), Math.Max(l.Id, owner[s]), s));
        }

        var seen = new HashSet<(int, int)>();
        foreach (var (a, b, border) in touches)
        {
            // Each pair is handled once per step.
            if (!seen.Add((a, b))) continue;
            var la = run.Lineages[a - 1];
            var lb = run.Lineages[b - 1];
            if (!la.Active || !lb.Active) continue;
            var rng = run.Rng(0xC0C, (ulong)a, SplitMix.Mix((ulong)b, (ulong)run.StepIndex, 0));
            if (!run.Pacts.TryGetValue((a, b), out var pact))
            {
                int ev = run.Event(EventKind.Contact, a, b, border);
                Name(run, la, border, ev);
                Name(run, lb, border, ev);
                // Contacted, which speeds advance and lifts the Wall, is set only by meeting a
                // spacefarer.
                la.Contacted |= lb.Stage >= Stage.Spacefaring;
                lb.Contacted |= la.Stage >= Stage.Spacefaring;
                // 30% of first contacts leave a monument by the higher-staged side.
                if (rng.Next() % 10 < 3) run.Site(SiteKind.Monument, border, la.Stage >= lb.Stage ? la : lb, run.Year, ev);
                var strong = la.Stage >= lb.Stage ? la : lb;
                var weak = strong == la ? lb : la;
                int roll = (int)(rng.Next() % 100);
                // A primitive weak side can be ruled on a roll below RulePercent, if not yet
                // ruled, or absorbed in the next AbsorbPrimitivePercent, unless anchored. Either
                // way a Peace pact is stored, or Quarantine on a roll of 95 or more.
                if (weak.Stage <= Stage.Computing)
                {
                    int rule = run.Config.RulePercent;
                    if (roll < rule && weak.RuledBy < 0)
                    {
                        weak.RuledBy = strong.Id;
                        run.Event(EventKind.Rule, strong.Id, weak.Id, weak.Home);
                    }
                    else if (roll < rule + run.Config.AbsorbPrimitivePercent && !weak.Anchored) Absorb(run, strong, weak);
                    run.Pacts[(a, b)] = (roll >= 95 ? Pact.Quarantine : Pact.Peace, 0);
                }
                else
                {
                    // War width is 18 plus both biases, from 6 to 30. Absorption gets 14 when the
                    // stronger side's Power is over three times the weaker's, else 7.
                    int war = 18 + WarBias(la) + WarBias(lb);
                    int absorb = Power(strong) / Math.Max(1, Power(weak)) > 3 ? 14 : 7;
                    // Bands over the 0–99 roll: below 45 trade, 45–69 peace, then war, absorption
                    // and quarantine. With zero bias and width 7, war is 70–87, absorption 88–94
                    // and quarantine 95–99; width 14 makes absorption 88–99. An anchored weak side
                    // in the absorption band gets quarantine.
                    if (roll >= 70 + war && roll < 70 + war + absorb && !weak.Anchored) Absorb(run, strong, weak);
                    else StartPact(run, a, b, roll < 45 ? Pact.Trade : roll < 70 ? Pact.Peace : roll < 70 + war ? Pact.War : Pact.Quarantine, border, ref rng);
                }
            }
            else if ((pact.Item1 is Pact.Peace or Pact.Trade) && la.Stage >= Stage.Spacefaring && lb.Stage >= Stage.Spacefaring)
            {
                // Chance of war per step from peace or trade is (2 + bias sum / 10) × dt / 10000,
                // so zero bias over 1000 years gives 0.2. Both sides must be spacefaring.
                double chance = (2 + (WarBias(la) + WarBias(lb)) / 10.0) * dt / 10000.0;
                if (rng.NextDouble() < chance) StartPact(run, a, b, Pact.War, border, ref rng);
            }
        }
    }

    /// <summary>
    /// Sphere size limit: the configured caps for MinorPower and Spacefaring, otherwise only the
    /// home.
    /// </summary>
    private static int Cap(Run run, Lineage l)
        => l.Stage >= Stage.MinorPower ? run.Config.SphereCapS9 : l.Stage == Stage.Spacefaring ? run.Config.SphereCapS8 : 1;

    /// <summary>
    /// Bits 8–10 of the culture seed, the same bits Finish uses to pick the temperament. Values 1
    /// and 3 add 6, values 2 and 6 subtract 6.
    /// </summary>
    private static int WarBias(Lineage l) => ((l.Seed >> 8) & 7) switch
    {
        1 or 3 => 6,
        2 or 6 => -6,
        _ => 0,
    };

    /// <summary>
    /// Stage number squared, raised 20% per sphere system: stage 8 with 10 systems gives 64 × 3 =
    /// 192.
    /// </summary>
    private static double Power(Lineage l) => (int)l.Stage * (int)l.Stage * (1 + l.Sphere.Count / 5.0);

    private static void StartPact(Run run, int a, int b, Pact pact, int border, ref SplitMix rng)
    {
        // A war's end year lies 100 to 500 years later in whole windows, stored as years ago;
        // Conflict ends the war once Year reaches it.
        int until = pact == Pact.War ? run.Year - (WindowYears + (int)(rng.Next() % 5) * WindowYears) : 0;
        // Any new pact ends a running trade tally and adds its years to TradeYears; a new Trade
        // pact then starts a fresh one.
        if (run.TradeSince.Remove((a, b), out int since))
            run.TradeYears[(a, b)] = run.TradeYears.GetValueOrDefault((a, b)) + (since - run.Year);
        if (pact == Pact.Trade) run.TradeSince[(a, b)] = run.Year;
        run.Pacts[(a, b)] = (pact, until);
        if (pact == Pact.War) run.Event(EventKind.War, a, b, border);
    }

    /// <summary>
    /// Ends a people as Absorbed under the stronger side: its colonies become abandoned colony
    /// sites, it keeps only its home, and its wars end.
    /// </summary>
    private static void Absorb(Run run, Lineage strong, Lineage weak)
    {
        weak.Status = SpeciesStatus.Absorbed;
        weak.Fell = run.Year;
        weak.RuledBy = strong.Id;
        int ev = run.Event(EventKind.Absorption, strong.Id, weak.Id, weak.Home);
        foreach (int c in weak.Colonies) run.Site(SiteKind.AbandonedColony, c, weak, run.Year, ev);
        weak.Colonies.Clear();
        weak.Sphere.Clear();
        weak.Sphere.Add(weak.Home);
        // The stronger takes the home if room remains under its cap and the home is unreserved, or
        // if the stronger is anchored.
        if ((!run.ReservedAll.Contains(weak.Home) || strong.Anchored) && strong.Sphere.Count < Cap(run, strong))
            strong.Sphere.Add(weak.Home);
        EndPacts(run, weak.Id);
    }

    private static void EndPacts(Run run, int id)
    {
        // Only wars are ended; the keys are copied first, since the dictionary is written inside
        // the loop.
        foreach (var key in run.Pacts.Keys.Where(k => k.Item1 == id || k.Item2 == id).ToList())
            if (run.Pacts[key].Item1 == Pact.War) run.Pacts[key] = (Pact.Peace, 0);
    }

    /// <summary>
    /// Fights each current war in up to five rounds per step. Each round a weighted roll picks a
    /// winner, leaves wrecks, and either moves a border system or topples the loser's home.
    /// </summary>
    private static void Conflict(Run run, int dt)
    {
        // Keys are snapshotted because rounds can absorb or collapse lineages, which rewrites
        // Pacts.
        foreach (var (a, b) in run.Pacts.Where(p => p.Value.Item1 == Pact.War).Select(p => p.Key).ToList())
        {
            var la = run.Lineages[a - 1];
            var lb = run.Lineages[b - 1];
            // A war with a side no longer active lapses to peace without a truce event.
            if (!la.Active || !lb.Active)
            {
                run.Pacts[(a, b)] = (Pact.Peace, 0);
                continue;
            }
            // Once Year falls to the end year set in StartPact, the war ends in a truce.
            if (run.Year <= run.Pacts[(a, b)].Item2)
            {
                run.Pacts[(a, b)] = (Pact.Peace, 0);
                run.Event(EventKind.Truce, a, b, la.Home);
                continue;
            }

            // One round per window, from 1 to 5, so a 1000-year step still fights only 5.
            int rounds = Math.Clamp(dt / WindowYears, 1, 5);
            for (int i = 0; i < rounds && la.Active && lb.Active; i++)
            {
                var rng = run.Rng(0xBA7, SplitMix.Mix((ulong)a, (ulong)b, 0), SplitMix.Mix((ulong)run.StepIndex, (ulong)i, 0));
                // Each side's Power is scaled by a factor in [0.5, 1.5), so the weaker can win;
                // the first side takes ties.
                double pa = Power(la) * (0.5 + rng.NextDouble());
                double pb = Power(lb) * (0.5 + rng.NextDouble());
                var (win, lose) = pa >= pb ? (la, lb) : (lb, la);
                win.Wins++;
                if (Power(win) < Power(lose)) win.Underdog++;

                // The loser's lowest-numbered non-home system next to the winner's sphere, or -1
                // if none.
                int taken = lose.Sphere.Where(s => s != lose.Home && run.Nb[s].Any(win.Sphere.Contains)).DefaultIfEmpty(-1).First();
                // The home falls only if nothing else borders the winner, the home itself does,
                // and the loser is not an anchor in the recent era.
                bool homeFalls = taken < 0 && run.Nb[lose.Home].Any(win.Sphere.Contains)
                    && (!lose.Anchored || run.Year > run.Config.RecentStart);
                // Battle site: the captured system, else the fallen home, else the first home
                // neighbour the winner holds, else the home. The magnitude is stage minus 5, at
                // least 1.
                int at = taken >= 0 ? taken : homeFalls ? lose.Home : run.Nb[lose.Home].FirstOrDefault(win.Sphere.Contains, lose.Home);
                int ev = run.Event(EventKind.Battle, win.Id, lose.Id, at, Math.Max(1, (int)lose.Stage - 5));
                run.Site(SiteKind.BattleWrecks, at, lose, run.Year, ev, rng.Next() % 3 == 0 ? 2 : 1);
                if (taken >= 0)
                {
                    lose.Sphere.Remove(taken);
                    if (lose.Colonies.Remove(taken))
                        run.Site(SiteKind.AbandonedColony, taken, lose, run.Year, run.Event(EventKind.ColonyLost, lose.Id, win.Id, taken));
                    // The winner keeps the capture only if under its cap and the system is
                    // unreserved or in its own reserve; otherwise the system is left unheld.
                    if ((!run.ReservedAll.Contains(taken) || win.Reserved.Contains(taken)) && win.Sphere.Count < Cap(run, win))
                    {
                        win.Sphere.Add(taken);
                        Name(run, win, taken, ev);
                    }
                }
                else if (homeFalls)
                {
                    // A spacefaring winner absorbs the fallen home half the time, unless the loser
                    // is anchored. Otherwise the loser collapses with the battle as its cause,
                    // which is recorded as Defeat.
                    if (win.Stage >= Stage.Spacefaring && rng.Next() % 2 == 0 && !lose.Anchored) Absorb(run, win, lose);
                    else Collapse(run, lose, ref rng, ev);
                }
            }
        }
    }

    /// <summary>Records every sky object and schedules the events it causes.</summary>
    private static void ScheduleSky(Run run, IReadOnlyList<SkyObject> feed)
    {
        int span = run.Config.Span;
        for (int i = 0; i < feed.Count; i++)
        {
            var o = feed[i];
            run.SkyObjects.Add(new HistorySkyObject { System = o.System, Kind = o.Kind, AgeYears = o.AgeYears, Burst = o.Burst });
            // Remnants and blastwalls younger than the span mark a supernova at their age, at
            // least 1 year ago.
            if ((o.Kind is SkyKind.Remnant or SkyKind.Blastwall) && o.AgeYears <= span)
                Schedule(EventKind.Supernova, Math.Max(1, o.AgeYears));
            // Comet clouds fire at their age when it lies in (0, span], else at a random year.
            if (o.Kind == SkyKind.CometCloud)
                Schedule(EventKind.CometStorm, o.AgeYears > 0 && o.AgeYears <= span ? o.AgeYears : RandomYear(2));
            // Bursting remnants and pulsars add a gamma burst at a random year.
            if (o.Burst && o.Kind is SkyKind.Remnant or SkyKind.Pulsar)
                Schedule(EventKind.GammaBurst, RandomYear(1));

            // Random years lie between 200 and span − 200 years ago: span 10000 and a draw of 0.5
            // give 5000. The key differs per event kind, so a cloud and a burst on one object get
            // different years.
            int RandomYear(ulong key)
                => 200 + (int)(new SplitMix(SplitMix.Mix(run.Seed, 0x5C7E, SplitMix.Mix((ulong)i, key, (ulong)o.System))).NextDouble() * (span - 400));

            void Schedule(EventKind kind, int year)
            {
                // Years are clamped into 1..span so that every fire falls in some step.
                var fire = new Fire { Year = Math.Clamp(year, 1, span), System = o.System, Object = i, Kind = kind };
                if (o.System >= 0 && o.System < run.Nb.Length) fire.Hops = new HopMap(run.Nb, o.System);
                run.Fires.Add(fire);
            }
        }
    }

    /// <summary>
    /// Handles fires due in this step's window. Each logs an event at its own year and names
    /// phenomena for peoples that see it. All but comet storms also strike homes and colonies
    /// within one jump.
    /// </summary>
    private static void SkyEvents(Run run, int dt)
    {
        foreach (var f in run.Fires)
        {
            // Window (Year − dt, Year]; together with Done this fires each scheduled event at most
            // once.
            if (f.Done || f.Year > run.Year || f.Year <= run.Year - dt) continue;
            f.Done = true;
            // Gamma bursts get magnitude 2, the rest 1; the event is dated at the fire's year.
            int ev = run.Event(f.Kind, -1, -1, f.System, f.Kind == EventKind.GammaBurst ? 2 : 1, f.Year);
            var sky = run.SkyObjects[f.Object];
            if (f.Kind == EventKind.GammaBurst) sky.BurstEvent = ev;
            else sky.Event = ev;
            if (f.Hops is not { } map) continue;

            foreach (var l in run.Lineages)
            {
                if (!l.Active) continue;
                // Peoples within SkyJumps name it, but only beyond one jump unless it is a comet
                // storm; closer peoples are struck below instead.
                int hops = map.Within(l.Home, SkyJumps);
                if (hops >= 0 && (f.Kind == EventKind.CometStorm || hops > 1))
                    PhenomenonName(run, l, f.System, f.Kind switch
                    {
                        EventKind.Supernova => new[] { "Guest", "Bright" },
                        EventKind.GammaBurst => new[] { "Eye", "Fire" },
                        _ => new[] { "Lantern", "Ash" },
                    }, ev, f.Year);
            }

            if (f.Kind == EventKind.CometStorm) continue;
            var cause = CultureLibrary.CollapseCause.Supernova;
            foreach (var l in run.Lineages.ToList())
            {
                // Anchors and the extinct are spared; any other lineage, even an absorbed one, is
                // hit.
                if (l.Status == SpeciesStatus.Extinct || l.Anchored) continue;
                if (map.Within(l.Home, 1) >= 0)
                {
                    var rng = run.Rng(0x57E7, (ulong)l.Id, (ulong)ev);
                    // A home within one jump collapses with the forced cause Supernova, which also
                    // makes it extinct.
                    Collapse(run, l, ref rng, -1, cause);
                    continue;
                }
                foreach (int s in l.Colonies.Where(c => map.Within(c, 1) >= 0).ToList())
                {
                    int lost = run.Event(EventKind.ColonyLost, l.Id, -1, s, 0, f.Year);
                    run.Events[lost - 1].Cause = cause;
                    l.Colonies.Remove(s);
                    l.Sphere.Remove(s);
                    int year = run.Year;
                    // Year is moved to the fire's year for Site, so the colony falls then while
                    // its built year stays the current step year; it is restored right after.
                    run.Year = f.Year;
                    run.Site(SiteKind.AbandonedColony, s, l, year, lost);
                    run.Year = year;
                }
            }
        }
    }

    /// <summary>Hazard multiplier of a sky event at a jump distance (negative when out of range).</summary>
    public static double SkyMultiplier(EventKind kind, int hops)
        => hops < 0 ? 1
            : kind == EventKind.CometStorm ? (hops <= 2 ? 3 : 1)
            : hops <= SterilizeJumps ? 1
            : hops <= NearJumps ? NearHazard
            : hops <= FarJumps ? FarHazard
            : 1;

    /// <summary>
    /// Worst multiplier among fires from the current year back one window or one step, whichever is
    /// longer; multipliers don't compound.
    /// </summary>
    private static double SkyHazard(Run run, int home, int dt)
    {
        double worst = 1;
        foreach (var f in run.Fires)
        {
            if (f.Year < run.Year || f.Year >= run.Year + Math.Max(WindowYears, dt) || f.Hops is null) continue;
            double m = SkyMultiplier(f.Kind, f.Hops.Within(home, FarJumps));
            if (m > worst) worst = m;
        }
        return worst;
    }

    /// <summary>
    /// Rolls each active lineage for collapse once per step; survivors roll for remains instead.
    /// </summary>
    private static void Catastrophe(Run run, int dt)
    {
        bool recent = run.Year <= run.Config.RecentStart;
        foreach (var l in run.Lineages.ToList())
        {
            if (!l.Active) continue;
            var rng = run.Rng(0xCA7, (ulong)l.Id, (ulong)run.StepIndex);
            // Anchors in the recent era never collapse here.
            if (l.Anchored && recent)
            {
                Remains(run, l, dt, ref rng);
                continue;
            }
            // Base chance is the stage hazard per 10000 per century, doubled for a third of
            // cultures on red dwarfs, scaled to dt. Hazard 5 over 1000 years gives 0.005, and a
            // near sky multiplier of 20 lifts it to 0.1, capped at 1.
            double chance = run.Config.Hazard[(int)l.Stage] * (run.Star[l.Home] == StarClass.M && l.Seed % 3 == 0 ? 2 : 1) / 10000.0 * dt / 100.0;
            double sky = SkyHazard(run, l.Home, dt);
            if (sky > 1) chance = Math.Min(1, chance * sky);
            if (rng.NextDouble() < chance) Collapse(run, l, ref rng, -1);
            else Remains(run, l, dt, ref rng);
        }
    }

    /// <summary>Monuments and derelicts left by a people that endures.</summary>
    private static void Remains(Run run, Lineage l, int dt, ref SplitMix rng)
    {
        // Monuments appear at 8% per 1000 years from Farming on; spacefarers also leave derelicts
        // at 5% per century in a random sphere system. A 1000-year step gives 0.08 and 0.5.
        if (l.Stage >= Stage.Farming && rng.NextDouble() < 0.08 * dt / 1000)
            run.Site(SiteKind.Monument, l.Home, l, run.Year, run.Event(EventKind.Monument, l.Id, -1, l.Home));
        if (l.Stage >= Stage.Spacefaring && rng.NextDouble() < 0.05 * dt / 100)
        {
            int s = l.Sphere.ElementAt((int)(rng.Next() % (ulong)l.Sphere.Count));
            run.Site(SiteKind.LoneDerelict, s, l, run.Year, -1);
        }
    }

    /// <summary>
    /// Drops a lineage 1–4 stages or ends it and records a cause. It may spin a distant colony off
    /// as a branch, and turns its holdings into sites.
    /// </summary>
    private static void Collapse(Run run, Lineage l, ref SplitMix rng, int cause, CultureLibrary.CollapseCause? forced = null)
    {
        var before = l.Stage;
        int drop = 1 + (int)(rng.Next() % 4);
        // Anchors never go extinct, and a forced cause always makes others extinct; otherwise only
        // Industrial or higher risk it, at ExtinctPercent.
        bool extinct = !l.Anchored && (forced.HasValue || before >= Stage.Industrial && rng.Next() % 100 < (ulong)run.Config.ExtinctPercent);
        int ev = run.Event(extinct ? EventKind.Extinction : EventKind.Collapse, l.Id, cause, l.Home, drop);
        int[] fromHome = run.Hops(l.Home);
        // The forced cause comes first, else Defeat when a battle event id is given, else a picked
        // cause; the event's B field holds that id.
        run.Events[ev - 1].Cause = forced ?? (cause >= 0 ? CultureLibrary.CollapseCause.Defeat : CollapseCause(run, l, before, fromHome));

        var far = l.Colonies.Where(c => fromHome[c] >= 2).ToList();
        Lineage? branch = null;
        // Branches only from a spacefaring stage with colonies two or more jumps from home, 35% of
        // the time, while fewer than three lineages name it as parent, and onto a system no active
        // lineage calls home.
        if (before >= Stage.Spacefaring && far.Count > 0 && rng.Next() % 100 < 35 && run.Lineages.Count(o => o.Parent == l.Id) < 3)
        {
            int home = far[(int)(rng.Next() % (ulong)far.Count)];
            if (!run.Lineages.Any(o => o.Active && o.Home == home))
            {
                var branchRng = run.Rng(0xD1A, (ulong)l.Id, (ulong)run.StepIndex);
                // The branch restarts at Computing but keeps the parent's pre-collapse stage as
                // its peak.
                branch = Found(run, home, Stage.Computing, l.Id, ref branchRng);
                branch.Peak = before;
            }
        }

        // Every other colony becomes an abandoned site, size 2 for a fallen minor power.
        foreach (int c in l.Colonies)
            if (branch is null || c != branch.Home)
                run.Site(SiteKind.AbandonedColony, c, l, run.Year, ev, before >= Stage.MinorPower ? 2 : 1);
        l.Colonies.Clear();
        l.Sphere.Clear();
        l.Sphere.Add(l.Home);
        if (before >= Stage.Computing) run.Site(SiteKind.DebrisRing, l.Home, l, run.Year, ev);
        if (before >= Stage.PreIndustrial && !extinct && rng.Next() % 3 == 0) run.Site(SiteKind.BuriedCity, l.Home, l, run.Year, ev, 2);
        l.Fell = run.Year;
        EndPacts(run, l.Id);
        // Peoples ruled by this one are freed, except those absorbed.
        foreach (var o in run.Lineages)
            if (o.RuledBy == l.Id && o.Status != SpeciesStatus.Absorbed) o.RuledBy = -1;

        if (extinct)
        {
            l.Status = SpeciesStatus.Extinct;
            // The dead homeworld is dated as built at the founding, size 3 if the lineage ever
            // reached Spacefaring. Industrial peaks also leave an archive vault 40% of the time.
            run.Site(SiteKind.DeadHomeworld, l.Home, l, l.Founded, ev, l.Peak >= Stage.Spacefaring ? 3 : 2);
            if (l.Peak >= Stage.Industrial && rng.Next() % 10 < 4) run.Site(SiteKind.ArchiveVault, l.Home, l, run.Year, ev);
            l.Sphere.Clear();
            return;
        }
        // Stage drops by 1–4, floored at StoneAge, and progress restarts.
        l.Stage = (Stage)Math.Max((int)Stage.StoneAge, (int)before - drop);
        l.Progress = 0;
    }

    /// <summary>Picks a cause for a collapse, preferring one not yet seen nearby.</summary>
    private static CultureLibrary.CollapseCause CollapseCause(Run run, Lineage l, Stage before, int[] fromHome)
    {
        var rng = run.Rng(0xCA05E, (ulong)l.Id, (ulong)run.StepIndex);
        bool flare = run.Star[l.Home] == StarClass.M && l.Seed % 3 == 0;
        bool remnant = false;
        // Remnant is true when a neutron star or black hole lies within NearJumps of home.
        for (int s = 0; s < run.Star.Length && !remnant; s++)
            remnant = fromHome[s] is >= 0 and <= NearJumps && run.Star[s] is StarClass.NeutronStar or StarClass.BlackHole;

        var causes = CultureLibrary.CausesFor(before, flare, remnant);
        var nearby = new Dictionary<CultureLibrary.CollapseCause, int>();
        // Counts each cause recorded within CauseSpacing jumps of home.
        foreach (var (system, seen) in run.Collapses)
            if (fromHome[system] is >= 0 and <= CauseSpacing) nearby[seen] = nearby.GetValueOrDefault(seen) + 1;

        int start = (int)(rng.Next() % (ulong)causes.Count);
        var pick = causes[start];
        // From a random start, walks the causes once, keeping the least-seen nearby and stopping
        // at one never seen. With causes A, B, C, start 1 and counts A 0, B 2, C 1: B, then C,
        // then A with 0, so A.
        for (int k = 0; k < causes.Count; k++)
        {
            var c = causes[(start + k) % causes.Count];
            if (nearby.GetValueOrDefault(c) < nearby.GetValueOrDefault(pick)) pick = c;
            if (nearby.GetValueOrDefault(pick) == 0) break;
        }
        // Recorded so that later nearby collapses lean away from it.
        run.Collapses.Add((l.Home, pick));
        return pick;
    }

    /// <summary>Humans arrive: colonies on their worlds are lost, and peoples near them make contact.</summary>
    private static void HumansArrive(Run run)
    {
        // Called once, in the step holding HumanArrival.
        foreach (var l in run.Lineages)
        {
            if (!l.Active) continue;
            var rng = run.Rng(0x4A7, (ulong)l.Id);
            // Colonies on human systems are lost 10 to 299 years ago, unless they are in the
            // lineage's reserve.
            foreach (int s in l.Colonies.Where(c => run.Human[c] && !l.Reserved.Contains(c)).ToList())
            {
                int ago = 10 + (int)(rng.Next() % 290);
                int lost = run.Event(EventKind.ColonyLost, l.Id, 0, s, 0, ago);
                l.Colonies.Remove(s);
                l.Sphere.Remove(s);
                int year = run.Year;
                // Year is moved to the loss date for Site and restored afterwards, so the site
                // falls then while counting as built in the current step.
                run.Year = ago;
                run.Site(SiteKind.AbandonedColony, s, l, year, lost);
                run.Year = year;
            }
            // Orbital and above log a contact 10 to 299 years ago when a sphere system is human or
            // below SolCore, or is next to one.
            if (l.Stage >= Stage.Orbital
                && l.Sphere.Any(s => run.Human[s] || s < run.SolCore || run.Nb[s].Any(x => run.Human[x] || x < run.SolCore)))
                run.Event(EventKind.HumanContact, l.Id, 0, l.Home, 0, 10 + (int)(rng.Next() % 290));
        }
    }

    /// <summary>
    /// Brightness rank used to pick named stars; -1 leaves other classes unnamed.
    /// </summary>
    private static int Brightness(StarClass s) => s switch
    {
        StarClass.Giant => 10,
        StarClass.O => 9,
        StarClass.B => 8,
        StarClass.A => 7,
        StarClass.F => 6,
        StarClass.G => 5,
        StarClass.K => 4,
        StarClass.M => 3,
        StarClass.WhiteDwarf => 2,
        StarClass.NeutronStar => 1,
        StarClass.BrownDwarf => 0,
        _ => -1,
    };

    /// <summary>Names the brightest nearby stars of a people's sky and up to two phenomena in it.</summary>
    private static void SkyNames(Run run, Lineage l)
    {
        var rng = run.Rng(0x5C1A, (ulong)l.Id);
        // Wants 6 to 12 named stars.
        int want = MinSkyStars + (int)(rng.Next() % (ulong)(MaxSkyStars - MinSkyStars + 1));
        int[] hops = run.Hops(l.Home);
        var stars = new List<(int Score, int System)>();
        // Score is brightness times 4 minus jumps, higher first, ties by system number: a G star 3
        // jumps out scores 17 and beats a K star one jump out at 15.
        for (int s = 0; s < hops.Length; s++)
            if (s != l.Home && hops[s] is >= 1 and <= SkyJumps && Brightness(run.Star[s]) >= 0)
                stars.Add((Brightness(run.Star[s]) * 4 - hops[s], s));
        stars.Sort((x, y) => x.Score != y.Score ? y.Score.CompareTo(x.Score) : x.System.CompareTo(y.System));

        // With a plan and fewer than six candidates, tops up with unscored stars by map distance
        // from home.
        if (stars.Count < MinSkyStars && run.Galaxy.Plan is not null && run.Galaxy.Find((uint)l.Home) is { } home)
        {
            var have = stars.Select(x => x.System).ToHashSet();
            var near = new List<(double Distance, int System)>();
            for (int s = 0; s < hops.Length; s++)
                if (s != l.Home && !have.Contains(s) && Brightness(run.Star[s]) >= 0 && run.Galaxy.Find((uint)s) is { } sys)
                    near.Add(((sys.MapPosition - home.MapPosition).Length, s));
            near.Sort((x, y) => x.Distance != y.Distance ? x.Distance.CompareTo(y.Distance) : x.System.CompareTo(y.System));
            stars.AddRange(near.Take(MinSkyStars - stars.Count).Select(x => (0, x.System)));
        }

        // Named without an event, so these get formula names.
        foreach (var (_, s) in stars.Take(want)) Name(run, l, s, -1);

        int named = 0;
        // Phenomena in view: black holes always, remnants and pulsars only if already older than
        // the current year; nearest first.
        var seen = run.SkyObjects
            .Where(o => o.System >= 0 && o.System < hops.Length && hops[o.System] is >= 0 and <= SkyJumps
                && o.Kind is SkyKind.Remnant or SkyKind.Pulsar or SkyKind.BlackHole
                && (o.Kind == SkyKind.BlackHole || o.AgeYears > run.Year))
            .OrderBy(o => hops[o.System]).ThenBy(o => o.System);
        foreach (var sky in seen)
        {
            // At most two phenomena here; PhenomenonName also holds the per-lineage total to
            // MaxPhenomena.
            if (named >= 2) return;
            if (PhenomenonName(run, l, sky.System, sky.Kind == SkyKind.BlackHole ? new[] { "Hollow", "Eye" } : new[] { "Pale", "Veil" }, -1)) named++;
        }
    }

    private static bool PhenomenonName(Run run, Lineage l, int system, string[] parts, int ev, int? year = null)
    {
        // Fails when the lineage has used its quota or has already named this system. Site -2
        // marks the name as a phenomenon.
        if (run.PhenomenaNamed.GetValueOrDefault(l.Id) >= MaxPhenomena || !run.PhenomenonNamed.Add((l.Id, system))) return false;
        run.PhenomenaNamed[l.Id] = run.PhenomenaNamed.GetValueOrDefault(l.Id) + 1;
        run.Names.Add(new HistoryName
        {
            System = system, Site = -2, Species = l.Id,
            Parts = parts.Select(p => NameParts.Of(p)).ToArray(),
            Event = ev, YearsAgo = year ?? run.Year,
        });
        return true;
    }

    private static HopMap HopsOf(Run run, int home)
    {
        if (!run.HopCache.TryGetValue(home, out var map)) run.HopCache[home] = map = new HopMap(run.Nb, home);
        return map;
    }

    /// <summary>Names the home, sphere and sky of a placed showcase species as of its founding.</summary>
    private static void NameShowcase(Run run, HistorySpecies s)
    {
        // A throwaway lineage with the showcase's id, seed and home; it is not added to Lineages,
        // and Named still holds it to one name per system. Year is set to the founding so the
        // names carry that year, then restored.
        var l = new Lineage { Id = s.Id, Seed = s.CultureSeed, Home = s.Home, Founded = s.FoundedYearsAgo };
        int year = run.Year;
        run.Year = s.FoundedYearsAgo;
        Name(run, l, s.Home, -1);
        foreach (int system in s.Sphere.Where(x => x != s.Home)) Name(run, l, system, -1);
        SkyNames(run, l);
        run.Year = year;
    }

    /// <summary>A colony cut off from its sphere for long enough becomes a people of its own.</summary>
    private static void CutOff(Run run)
    {
        foreach (var l in run.Lineages.ToList())
        {
            if (!l.Active || l.Anchored || l.Stage < Stage.Spacefaring) continue;
            foreach (int c in l.Colonies.ToList())
            {
                var key = (l.Id, c);
                // Linked means next to another sphere system and under 6 jumps from home. A link
                // clears the timer; otherwise the first unlinked step records the year.
                if (run.Nb[c].Any(x => x != c && l.Sphere.Contains(x)) && HopsOf(run, l.Home).Get(c) < 6)
                    run.Isolated.Remove(key);
                else if (!run.Isolated.TryGetValue(key, out int since))
                    run.Isolated[key] = run.Year;
                else if (since - run.Year >= 500
                    && run.Lineages.Count(o => o.Parent == l.Id) < 3
                    && !run.Lineages.Any(o => o.Active && o.Home == c))
                {
                    // After 500 years cut off, with fewer than three branches and no active home
                    // there, the colony leaves the sphere and founds a Computing branch whose peak
                    // is the parent's current stage.
                    var rng = run.Rng(0xD21F, (ulong)l.Id, (ulong)c);
                    l.Colonies.Remove(c);
                    l.Sphere.Remove(c);
                    run.Isolated.Remove(key);
                    Found(run, c, Stage.Computing, l.Id, ref rng).Peak = l.Stage;
                }
            }
        }
    }

    private static void Name(Run run, Lineage l, int system, int ev)
    {
        // Only the first name per lineage and system is kept, dated at the current Year.
        if (!run.Named.Add((l.Id, system))) return;
        run.Names.Add(new HistoryName { System = system, Species = l.Id, Parts = SystemName(run, l, system, ev), Event = ev, YearsAgo = run.Year });
    }

    /// <summary>
    /// Colour word for a star class, used first in formula names and second in event names.
    /// </summary>
    public static string ColourOf(StarClass star) => star switch
    {
        StarClass.M => "Red",
        StarClass.K => "Ember",
        StarClass.G => "Gold",
        StarClass.A or StarClass.F => "White",
        StarClass.O or StarClass.B => "Blue",
        _ => "Pale",
    };

    /// <summary>The formula name a culture gives a system: its star's colour and a drawn gloss.</summary>
    public static ushort[] FormulaName(ulong culture, uint system, uint home, StarClass star)
    {
        // The home is always First Hearth.
        if (system == home) return [NameParts.Of("First"), NameParts.Of("Hearth")];
        // Seeded only from culture and system, so a culture names a given system the same way
        // every time.
        var rng = new SplitMix(SplitMix.Mix(culture, system, 1));
        // Gloss ids are 500 plus their index, leaving out People.
        var glosses = Enumerable.Range(0, NameParts.Glosses.Count)
            .Where(i => NameParts.Glosses[i] != "People")
            .Select(i => (ushort)(500 + i)).ToList();
        // The spare is drawn before the main gloss, so both draws happen in a fixed order; it
        // replaces the gloss only when that equals the colour id.
        ushort spare = glosses[(int)(rng.Next() % (ulong)glosses.Count)];
        ushort colour = NameParts.Of(ColourOf(star));
        ushort gloss = glosses[(int)(rng.Next() % (ulong)glosses.Count)];
        return gloss != colour ? [colour, gloss] : [colour, spare];
    }

    private static ushort[] SystemName(Run run, Lineage l, int system, int ev)
    {
        // Anchors, and names without an event, use the formula name; others take a word tied to
        // the event kind, then the star colour.
        if (l.Anchored || ev < 0) return FormulaName(l.Seed, (uint)system, (uint)l.Home, run.Star[system]);
        var rng = run.Rng(0x4A3E, (ulong)l.Id, (ulong)system);
        string[] words = run.Events[ev - 1].Kind switch
        {
            EventKind.Battle => new[] { "Ash", "Thorn", "Ember" },
            EventKind.Settle => new[] { "Far", "Guest", "Home" },
            EventKind.Contact => new[] { "Twin", "Gate", "Guest" },
            EventKind.Probe => new[] { "Far", "Eye", "Lantern" },
            _ => new[] { "Old", "Watch" },
        };
        string word = words[(int)(rng.Next() % (ulong)words.Length)];
        return [NameParts.Of(word), NameParts.Of(ColourOf(run.Star[system]))];
    }

    private static ushort[] SiteName(Run run, HistorySite site)
    {
        // Keyed by site id; Finish renumbers surviving sites before naming them, so names follow
        // the new ids.
        var rng = run.Rng(0x5174, (ulong)site.Id);
        string Pick(string[] options) => options[(int)(rng.Next() % (ulong)options.Length)];

        string[] parts = site.Kind switch
        {
            SiteKind.DeadHomeworld => new[] { Pick(new[] { "Old", "First", "Mother" }), "Hearth" },
            SiteKind.AbandonedColony => new[] { Pick(new[] { "Far", "Guest", "Quiet" }), Pick(new[] { "Hearth", "Shore", "Rest" }) },
            SiteKind.BattleWrecks => new[] { Pick(new[] { "Ash", "Thorn", "Ember" }), Pick(new[] { "Ring", "Gate", "Tide", "Veil" }) },
            SiteKind.LoneDerelict => new[] { Pick(new[] { "Quiet", "Hollow", "Pale" }), Pick(new[] { "Watch", "Lantern", "Gate" }) },
            SiteKind.ArchiveVault => new[] { Pick(new[] { "Deep", "Quiet", "Hollow" }), Pick(new[] { "Stone", "Veil", "Song" }) },
            SiteKind.Monument => new[] { Pick(new[] { "Song", "Crown", "Watch", "Bright" }), Pick(new[] { "Stone", "Fire", "Bloom" }) },
            SiteKind.Probe => new[] { "Far", Pick(new[] { "Eye", "Lantern", "Whisper" }) },
            SiteKind.DebrisRing => new[] { "Ring", Pick(new[] { "Ash", "Ember", "Salt" }) },
            _ => new[] { Pick(new[] { "Deep", "Old" }), Pick(new[] { "River", "Stone", "Hearth" }) },
        };
        // Size-3 sites get an Old prefix.
        if (site.Size >= 3) parts = ["Old", .. parts];
        return parts.Select(p => NameParts.Of(p)).ToArray();
    }

    /// <summary>Years in which half of a site kind's remains are lost; 0 never decays.</summary>
    public static int HalfLife(SiteKind k) => k switch
    {
        SiteKind.DeadHomeworld => 0,
        SiteKind.AbandonedColony => 15000,
        SiteKind.BattleWrecks => 3000,
        SiteKind.LoneDerelict => 2000,
        SiteKind.ArchiveVault => 100000,
        SiteKind.Monument => 10000,
        SiteKind.Probe => 20000,
        SiteKind.DebrisRing => 3000,
        SiteKind.BuriedCity => 30000,
        _ => 0,
    };

    /// <summary>Chance a site of the given age survives, halving per half-life and linear within one.</summary>
    public static double Survival(int age, int halfLife)
    {
        if (halfLife <= 0) return 1;
        double left = 1;
        // Whole half-lives halve the chance, stopping once it is below one in a million, and the
        // remainder takes off up to half linearly. Age 25000 at half-life 10000 gives 0.25 × (1 −
        // 0.5 × 0.5) = 0.1875.
        int halves = age / halfLife;
        for (int i = 0; i < halves && left > 1e-6; i++) left *= 0.5;
        double part = (double)(age % halfLife) / halfLife;
        return left * (1 - 0.5 * part);
    }

    /// <summary>Shapes the roster near the player's start, per web, and swaps the changed stages with far lineages so totals hold.</summary>
    private static void NearRoster(Run run)
    {
        // Needs a plan and a positive range.
        if (run.Config.NearRosterJumps <= 0 || run.Galaxy.Plan is not { } plan) return;
        // Distances scale with the square root of asked systems over 100000: 400000 systems give
        // scale 2, so a range of 5 becomes 10 bands.
        double scale = Math.Sqrt(plan.AskedSystems / 100000d);
        int hood = Math.Max(1, (int)Math.Round(run.Config.NearRosterJumps * scale));
        int nearS7 = Math.Max(1, (int)Math.Round(run.Config.NearRosterS7Jumps * scale));
        (Stage Stage, int Quota)[] quotas = [(Stage.MinorPower, 1), (Stage.Spacefaring, 2), (Stage.Orbital, 2)];
        var (first, last) = run.Config.NearRosterFirstSpacefarer;
        int winLo, start;
        // With no first-spacefarer window, any band from 1 counts and the search starts at the
        // edge of the hood.
        if (first <= 0)
        {
            start = hood;
            winLo = 1;
        }
        else
        {
            winLo = Math.Max(1, (int)Math.Round(first * scale));
            start = Math.Max(1, (int)Math.Round(last * scale));
        }
        // Stages before reshaping, to find which lineages changed.
        var before = run.Lineages.ToDictionary(x => x.Id, x => x.Stage);

        int Band(Lineage x) => run.Galaxy.OpenBand((uint)x.Home);
        // Highest stage first, then nearest band, then id.
        IOrderedEnumerable<Lineage> Ranked(IEnumerable<Lineage> xs) => xs.OrderByDescending(x => x.Stage).ThenBy(Band).ThenBy(x => x.Id);

        for (int web = 0; web < run.Webs; web++)
        {
            var local = run.Lineages
                .Where(x => !x.Anchored && x.Active && !run.Core[x.Home] && run.Web[x.Home] == web && Band(x) <= hood)
                .OrderBy(Band).ThenBy(x => x.Id).ToList();
            // Spacefarers closer than the window drop to Orbital.
            foreach (var l in local.Where(x => x.Stage >= Stage.Spacefaring && Band(x) < winLo)) l.Stage = Stage.Orbital;

            // Widens the window outward from start, one band per pass, until some spacefarer lies
            // in it, promoting the best-ranked lineage in reach on each pass.
            for (int top = start; top <= hood && !local.Any(x => x.Stage >= Stage.Spacefaring && Band(x) >= winLo && Band(x) <= top); top++)
            {
                var p = Ranked(local.Where(x => x.Active && Band(x) >= winLo && Band(x) <= top)).FirstOrDefault();
                if (p is null) continue;
                p.Stage = Stage.Spacefaring;
                if (p.Peak < Stage.Spacefaring) p.Peak = Stage.Spacefaring;
            }

            // Quotas run from MinorPower down, so demoted minor powers count toward the
            // spacefaring quota.
            foreach (var (stage, quota) in quotas)
            {
                var at = local.Where(x => x.Stage == stage).ToList();
                // If the first quota Orbital lineages all lie beyond nearS7, or there are none, a
                // Computing lineage within nearS7 is raised to Orbital and put first. Failing
                // that, the best-ranked lower lineage there is raised instead.
                if (stage == Stage.Orbital && at.Take(quota).All(x => Band(x) > nearS7))
                {
                    var pick = local.FirstOrDefault(x => x.Stage == Stage.Computing && x.Active && Band(x) <= nearS7)
                        ?? Ranked(local.Where(x => x.Stage < Stage.Orbital && x.Active && Band(x) <= nearS7)).FirstOrDefault();
                    if (pick is not null)
                    {
                        pick.Stage = stage;
                        if (pick.Peak < stage) pick.Peak = stage;
                        at.Insert(0, pick);
                    }
                }
                // Past the quota, lineages in band order drop one stage.
                foreach (var l in at.Skip(quota)) l.Stage = stage - 1;
                // Missing slots are filled from below, preferring lineages within two stages;
                // Spacefaring and above draw only from the window outward.
                for (int missing = quota - at.Count; missing > 0; missing--)
                {
                    int floor = stage >= Stage.Spacefaring ? winLo : 1;
                    var below = local.Where(x => x.Active && x.Stage < stage && Band(x) >= floor).ToList();
                    var up = Ranked(below.Where(x => x.Stage >= stage - 2)).FirstOrDefault() ?? Ranked(below).FirstOrDefault();
                    if (up is null) break;
                    up.Stage = stage;
                    if (up.Peak < stage) up.Peak = stage;
                }
            }
        }

        // Far lineages in a fixed seeded shuffle, ties by id.
        var far = run.Lineages
            .Where(x => !x.Anchored && x.Active && !run.Core[x.Home] && Band(x) > hood)
            .OrderBy(x => SplitMix.Mix(run.Seed, 0x524F5354, (ulong)x.Id)).ThenBy(x => x.Id).ToList();
        var used = new HashSet<int>();
        // Each changed lineage trades its old stage to one unchanged far lineage now at its new
        // stage, so per-stage totals stay as before. A lineage raised from Computing to Orbital
        // sends a far Orbital lineage down to Computing; with no match the change stands.
        foreach (var changed in run.Lineages.Where(x => before.TryGetValue(x.Id, out var old) && old != x.Stage).OrderBy(x => x.Id).ToList())
        {
            var was = before[changed.Id];
            var swap = far.FirstOrDefault(y => y.Stage == changed.Stage && !used.Contains(y.Id) && before[y.Id] == y.Stage);
            if (swap is null) continue;
            used.Add(swap.Id);
            swap.Stage = was;
            if (swap.Peak < was) swap.Peak = was;
        }
    }

    private static HistoryRecord Finish(Run run)
    {
        // Roster reshaping runs first, so the species records carry the final stages.
        NearRoster(run);
        var result = new HistoryRecord { GalaxySeed = run.Galaxy.Seed, Span = run.Config.Span };
        var foci = new Dictionary<string, int>(StringComparer.Ordinal);
        var toProto = new List<double>();
        var library = new LibraryDraw(run.Galaxy, run.Nb);

        foreach (var l in run.Lineages)
        {
            // A per-lineage stream from its seed; society, sense, focus and the library draw take
            // from it in this order.
            var rng = new SplitMix(SplitMix.Mix(l.Seed, 0xC0175, 0));
            // Anchors report their reserve as the sphere; the extinct report none, and
            // non-spacefarers or absorbed peoples only their home.
            var sphere = l.Anchored ? l.Reserved.ToList() : l.Sphere.ToList();
            if (l.Status == SpeciesStatus.Extinct) sphere.Clear();
            else if (l.Stage < Stage.Spacefaring || l.Status == SpeciesStatus.Absorbed) sphere = [l.Home];
            if (l.Anchored && !sphere.Contains(l.Home)) sphere.Insert(0, l.Home);
            int[] colonies = l.Status is SpeciesStatus.Extinct or SpeciesStatus.Absorbed || l.Stage < Stage.Spacefaring
                ? Array.Empty<int>()
                : l.Colonies.Where(x => x != l.Home).ToArray();
            // A living people two or more stages below its peak is reported Dormant.
            var status = l.Status == SpeciesStatus.Alive && l.Peak >= l.Stage + 2 ? SpeciesStatus.Dormant : l.Status;
            var dnaRng = new SplitMix(SplitMix.Mix(l.Seed, 0xD4A, 0));
            int cap = CultureLibrary.CapOf(0.15, run.Lineages.Count);
            int branchYear = l.Parent > 0 ? l.BranchYear : 0;
            // Proto similarity: anchors keep theirs, roots get 1, branches their parent's times
            // the similarity for the branch year. Parents have lower ids, so their entry is
            // already in the list, and index Id − 1 matches.
            toProto.Add(l.Anchored ? l.ToProto : l.Parent <= 0 ? 1 : toProto[l.Parent - 1] * Tongues.Similarity(branchYear));
            string society = CultureLibrary.Pick(CultureLibrary.Societies, ref rng);
            string sense = CultureLibrary.Pick(CultureLibrary.Senses, ref rng);
            string focus = CultureLibrary.PickUnderCap(CultureLibrary.NamingFoci, ref rng, foci, cap);
            var draw = library.Draw(l.Id, l.Home, l.Hab, l.Bio, sense, l.Peak, status != SpeciesStatus.Extinct, ref rng);
            // The underdog flag passed to Dna needs at least 3 underdog wins and at least a third
            // of all wins.
            result.Species.Add(new HistorySpecies
            {
                Id = l.Id, Parent = l.Parent, Anchored = l.Anchored, CultureSeed = l.Seed, Home = l.Home,
                FoundedYearsAgo = l.Founded, Stage = l.Stage, Peak = l.Peak, Status = status, FellYearsAgo = l.Fell,
                Biology = l.Bio, Habitat = l.Hab,
                Temperament = CultureLibrary.Temperaments[(int)((l.Seed >> 8) & 7)],
                Society = society, Sense = sense, NamingFocus = focus,
                Natural = draw.Natural, Human = draw.Human, Quirk = draw.Quirk,
                Nickname = l.Nickname, Family = l.Family, ToProto = toProto[l.Id - 1],
                Dna = CultureLibrary.Dna(l.Bio, l.Hab, run.Star[l.Home], l.Underdog >= 3 && l.Underdog * 3 >= l.Wins, colonies.Length, l.Stage, ref dnaRng),
                Sphere = sphere.Distinct().Order().ToArray(),
                Colonies = colonies.Order().ToArray(),
            });
        }

        result.Events.AddRange(run.Events);
        foreach (var site in run.Sites)
        {
            // Each site survives a draw against its decay over the years since it fell, keyed by
            // its original id; survivors are renumbered densely.
            if (run.Rng(0xDEC, (ulong)site.Id).NextDouble() >= Survival(site.FellYearsAgo, HalfLife(site.Kind))) continue;
            site.Id = result.Sites.Count + 1;
            result.Sites.Add(site);
        }
        result.Sky.AddRange(run.SkyObjects);
        // First showcase pass; the names it adds go into run.Names before those are copied next.
        ShowcasePlacement.Place(result, run.Galaxy, run.Seed, false, -1, s => run.Star[s], sp => NameShowcase(run, sp));
        result.Names.AddRange(run.Names);
        // Site names are dated at the site's built year.
        foreach (var site in result.Sites)
            result.Names.Add(new HistoryName { System = site.System, Site = site.Id, Species = site.Species, Parts = SiteName(run, site), Event = site.Event, YearsAgo = site.BuiltYearsAgo });
        result.Elders.AddRange(run.Elders);

        // Homes and spheres of living peoples, handed to elder placement.
        var inhabited = result.Species.Where(s => s.Living)
            .SelectMany(s => s.Spacefaring ? s.Sphere.Prepend(s.Home) : new[] { s.Home })
            .ToHashSet();
        Elders.Place(result, run.Galaxy, run.Seed, inhabited);

        // Gate rings are sites of the GateRing kind; NearRing means within 16 jumps of one.
        var rings = result.Sites.Where(p => p.Kind == SiteKind.GateRing).Select(p => p.System).ToList();
        bool NearRing(int system)
        {
            int[] d = run.Hops(system);
            return rings.Any(r => d[r] is >= 0 and <= 16);
        }
        bool OpenRegion(int system) => EncounterRegions.Placement(run.Galaxy, (uint)system) is EncounterRegion.Wilds or EncounterRegion.Deep;
        int Band(HistorySite p) => run.Galaxy.OpenBand((uint)p.System);

        // With a plan, if the lodger elder has works in web 0 but none both in an open region and
        // near a ring, one work is moved. The one with the highest band, then lowest id, goes to
        // the nearest free open-space system 1 to 16 jumps from a web-0 ring.
        if (run.Galaxy.Plan is not null && result.Elders.FirstOrDefault(e => e.Lodgers) is { } shellwrights)
        {
            var works = result.Sites
                .Where(p => p.Elder == shellwrights.Id && p.Kind == SiteKind.ElderWork && run.Galaxy.WebOf((uint)p.System) == 0)
                .ToList();
            if (works.Count > 0 && !works.Any(p => OpenRegion(p.System) && NearRing(p.System)))
            {
                var taken = result.Sites.Select(p => p.System)
                    .Concat(result.Species.Where(s => s.Living).Select(s => s.Home))
                    .ToHashSet();
                int target = rings.Where(r => run.Galaxy.WebOf((uint)r) == 0)
                    .SelectMany(r =>
                    {
                        int[] d = run.Hops(r);
                        return Enumerable.Range(0, d.Length)
                            .Where(s => d[s] is >= 1 and <= 16 && run.Galaxy.WebOf((uint)s) == 0 && run.Galaxy.IsOpenSpace((uint)s) && !taken.Contains(s) && OpenRegion(s))
                            .Select(s => (Hops: d[s], System: s));
                    })
                    .OrderBy(x => x.Hops).ThenBy(x => x.System)
                    .Select(x => x.System).DefaultIfEmpty(-1).First();
                if (target >= 0)
                    works.OrderByDescending(Band).ThenBy(p => p.Id).First().System = target;
            }
        }

        var shell = result.Elders.FirstOrDefault(e => e.Lodgers);
        // The second showcase pass is placed near a lodger work, preferring one near a ring in an
        // open region; -1 when there is no lodger elder or work.
        int showcaseNear = shell is null ? -1
            : run.Galaxy.Plan is not null
                ? result.Sites
                    .Where(p => p.Elder == shell.Id && p.Kind == SiteKind.ElderWork && run.Galaxy.WebOf((uint)p.System) == 0)
                    .OrderByDescending(p => NearRing(p.System) && OpenRegion(p.System))
                    .ThenByDescending(p => NearRing(p.System))
                    .ThenByDescending(Band)
                    .ThenBy(p => p.Id)
                    .Select(p => p.System).DefaultIfEmpty(-1).First()
                : result.Sites
                    .Where(p => p.Elder == shell.Id && run.Galaxy.WebOf((uint)p.System) == 0)
                    .OrderByDescending(p => NearRing(p.System))
                    .ThenByDescending(Band)
                    .ThenBy(p => p.Id)
                    .Select(p => p.System).DefaultIfEmpty(-1).First();
        ShowcasePlacement.Place(result, run.Galaxy, run.Seed, true, showcaseNear, s => run.Star[s], sp =>
        {
            // Names from this pass go straight into the record, since run.Names was already
            // copied.
            int count = run.Names.Count;
            NameShowcase(run, sp);
            result.Names.AddRange(run.Names.Skip(count));
        });

        // Non-showcase species away from core systems get specialties, and spacefarers also get
        // traits.
        foreach (var sp in result.Species.Where(x => x.Showcase == 0 && !run.Core[x.Home]))
        {
            if (sp.Spacefaring) sp.Traits = PeopleTraitRules.Draw(sp.Habitat, sp.Biology, sp.CultureSeed);
            sp.Specialties = Specialties.Draw(sp, result.Events);
        }

        var trade = new SortedDictionary<(int, int), int>(run.TradeYears);
        // Running trade tallies close at the present, or at the fall of an extinct partner,
        // clamped at 0: trade since 3000 with a partner dead at 1200 adds 1800.
        foreach (var ((a, b), since) in run.TradeSince)
        {
            int end = 0;
            foreach (int id in new[] { a, b })
                if (result.SpeciesOf(id) is { Status: SpeciesStatus.Extinct } gone) end = Math.Max(end, gone.FellYearsAgo);
            trade[(a, b)] = trade.GetValueOrDefault((a, b)) + Math.Max(0, since - end);
        }
        // Tongues are built last, from the species and the pairwise trade years.
        Tongues.Build(result, trade);
        return result;
    }

    /// <summary>
    /// Sixteen factors from 0.4 to 2.5, with 1 appearing twice.
    /// </summary>
    private static readonly double[] Spread = [0.4, 0.5, 0.6, 0.7, 0.8, 0.85, 0.9, 1, 1, 1.1, 1.2, 1.35, 1.5, 1.75, 2.1, 2.5];
}
