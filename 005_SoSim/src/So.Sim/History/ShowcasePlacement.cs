using So.Sim.World;

namespace So.Sim.History;

// The showcase records on their own star systems (globular.md § 9): each peopled record is given
// a home and a sphere by a rule of its own, and the event pass then does to them only what it
// does to every other species — live as a living one, be left to the pass as a dormant one, and
// pin a collapse's ruins the way it pins everyone's. No place of theirs is drawn, anywhere. A
// species placed here is never a candidate for anything but its ruins, and never anchors an
// event as the *other* side of one: an anchor's place is drawn from its region's ruins, which a
// named world is not — so an elder-home record's former colonies are only ever real empty systems
// of the run's own, and an orbital record's are whole run worlds it bought.
internal static class ShowcasePlacement
{
    // Family numbers are this module's own, clear of every number already handed out.
    public const int FamilyBase = 1000;

    // A seeded home is kept at least this many jumps clear of every living species' home, while
    // there is room for it (globular § 9.4).
    public const int SpacingJumps = 2;

    // A seeded home is also kept this many jumps clear of every sky object the record holds,
    // while there is room for it (globular section 9.3).
    public const int SkyKeepJumps = 3;

    /// <summary>
    /// A record linked to an earlier one shares that record's family number. An unlinked record
    /// keeps its own, as does one linking to a later record or to an id no record has.
    /// </summary>
    private static uint FamilyOf(IReadOnlyList<ShowcaseRecord> records, ShowcaseRecord r)
    {
        // One the record names by id, or its earlier half — not a contour's, which nothing on a
        // seeded world names.
        var before = r.LanguageLink.Length > 0
            ? records.FirstOrDefault(o => o.Id == r.LanguageLink) : null;
        // Example: ordinal 5 linking to ordinal 2 gives 1002, the same as ordinal 2's own number.
        return (uint)(FamilyBase + (before == null ? r.Ordinal : Math.Min(r.Ordinal, before.Ordinal)));
    }

    /// <summary>
    /// Records go in ordinal order, so species and event ids come out the same for the same seed. A
    /// showcase already among the species is skipped, so a second call adds nothing twice. Only
    /// records whose InElderHulk matches hulk are placed here, and with hulk set every one of them
    /// gets hulkSystem as its home.
    /// </summary>
    public static void Place(HistoryRecord record, Galaxy galaxy, ulong seed, bool hulk,
        int hulkSystem, Func<int, StarClass> starOf, Action<HistorySpecies> nameIt)
    {
        var records = ShowcaseRecords.Records;
        foreach (var r in records.Where(r => r.IsPeople && r.InElderHulk == hulk).OrderBy(r => r.Ordinal))
            if (!record.Species.Any(s => s.Showcase == r.Ordinal))
                AddPeople(record, galaxy, seed, records, r, hulk ? hulkSystem : -1, starOf, nameIt);
    }

    // Everything already placed, so the seeded species take the systems no one else has; every
    // ruin, too, not only the living's own homes (globular section 9.4's goal of neither
    // re-founding nor roof-colonizing on a ruin's own ground): every settled place and every
    // pinned site is taken before a record's own arrival, so none of them can land on them.
    private static HashSet<int> Taken(HistoryRecord record)
    {
        // An extinct species blocks only its home; any other species blocks its home and its whole
        // sphere.
        var taken = new HashSet<int>();
        foreach (var s in record.Species)
        {
            if (s.Status == SpeciesStatus.Extinct) taken.Add(s.Home);
            else { taken.Add(s.Home); taken.UnionWith(s.Sphere); }
        }
        foreach (var site in record.Sites) taken.Add(site.System);
        return taken;
    }

    /// <summary>
    /// Breadth-first walk marking every system within hops jumps of from, from included; hops 0
    /// marks from alone. mark must cover every system id the walk reaches.
    /// </summary>
    private static void Mark(Galaxy galaxy, int from, int hops, bool[] mark)
    {
        var frontier = new List<int> { from };
        var seen = new HashSet<uint> { (uint)from };
        mark[from] = true;
        for (int hop = 0; hop < hops; hop++)
        {
            var next = new List<int>();
            foreach (var sys in frontier)
                foreach (var n in galaxy.JumpNeighbours((uint)sys))
                    if (seen.Add(n)) { mark[n] = true; next.Add((int)n); }
            frontier = next;
        }
    }

    private static int WebOfOrigin(Galaxy galaxy, string origin)
    {
        // An origin that no web carries falls back to web 0.
        for (int t = 0; t < galaxy.Webs; t++) if (galaxy.WebOrigin(t) == origin) return t;
        return 0;
    }

    // Band thirds: a record's preferred_band asks for its neighbourhood's own third, its
    // neighbourhood being the run side of its own origin web — the same outward perpendicular
    // line the generator grows a pole's webs along (GalaxyGenerator.PolarWeb).
    private static ShowcaseBand ThirdOf(int band, int max) =>
        band * 3 <= max ? ShowcaseBand.Near : band * 3 <= max * 2 ? ShowcaseBand.Middle : ShowcaseBand.Deep;

    private static int ChooseHome(HistoryRecord record, Galaxy galaxy, ulong seed,
        ShowcaseRecord r, HashSet<int> taken, bool[] near, bool[] sky)
    {
        int web = r.Region.Origin.Length == 0 ? 0 : WebOfOrigin(galaxy, r.Region.Origin);
        var candidates = galaxy.OpenSpaceOf(web)
            .Where(id => id != galaxy.Frontier.UndertowNode).ToList();
        // The deepest band among the candidates; the thirds are measured against it, and it is 0
        // when there are none.
        int max = candidates.Count == 0 ? 0 : candidates.Max(id => galaxy.OpenBand(id));

        // Third filter and proximity filter both relax together before a record is set down with
        // no place of its own — the harder of the two yields first (globular section 9.3: a
        // freer choice beats no home). The final relaxation keeps only the distance rule's own
        // absolute floor, never section 9.3's two soft filters (the clear rings and the
        // preferred band), which in the no-room case are exactly what leaves a community to
        // found no living place of its own at all.
        for (int relax = 0; relax <= 3; relax++)
        {
            // Example with max 9: bands 0 to 3 are near, 4 to 6 middle, 7 to 9 deep. Relaxation 3
            // drops the band filter.
            bool InWant(uint id) => relax >= 3 || ThirdOf(galaxy.OpenBand(id), max) is var t
                && (r.Region.From == ShowcaseBand.Any || (t >= r.Region.From && t <= r.Region.To));
            // Relaxation 1 drops the spacing ring and 2 the sky ring; a taken system stays out at
            // every level.
            bool Wild(uint id) => !taken.Contains((int)id)
                && (relax >= 1 || !near[id]) && (relax >= 2 || !sky[id]);

            var ok = candidates.Where(id => InWant(id) && Wild(id)).ToList();
            if (ok.Count > 0)
            {
                int prefer = r.Region.PreferredBand;
                // The system nearest the preferred band comes first when one is set. Ties, and
                // every candidate when no band is set, are broken by a hash of seed and ordinal,
                // so the same seed always picks the same home.
                return (int)ok.OrderBy(id => prefer > 0 ? Math.Abs(galaxy.OpenBand(id) - prefer) : 0)
                    .ThenBy(id => SplitMix.Mix(seed, 1473UL, SplitMix.Mix((ulong)r.Ordinal, id, 0)))
                    .First();
            }
        }
        // Reached only when every candidate is taken, and the first candidate is returned anyway.
        // First throws if the web has no open space at all.
        return (int)candidates.First();
    }

    // The species' own close, walkable surroundings: its borders' BFS rim of the open space,
    // alongside its home, path and all — the same motion GalaxyGenerator.Grow makes for any
    // other species' footprint, without the war and the frontier rules that go with one. A
    // single-system record keeps just its home.
    private static List<int> GatherSphere(Galaxy galaxy, ShowcaseRecord r, int home,
        HashSet<int> taken, bool[] near)
    {
        var sphere = new List<int> { home };
        if (r.Systems <= 1) return sphere;

        var seen = new HashSet<int> { home };
        var frontier = new List<int> { home };
        var open = new List<(int Dist, int Sys)>();
        // Walks out at most 12 jumps and stops after the ring in which three times the wanted
        // count was found, so the list can overshoot.
        for (int dist = 1; dist <= 12 && open.Count < r.Systems * 3; dist++)
        {
            var next = new List<int>();
            foreach (var sys in frontier)
                foreach (var n in galaxy.JumpNeighbours((uint)sys))
                    if (seen.Add((int)n))
                    {
                        next.Add((int)n);
                        // Closed or taken systems are still walked through, only not kept.
                        if (galaxy.IsOpenSpace(n) && !taken.Contains((int)n)) open.Add((dist, (int)n));
                    }
            frontier = next;
        }

        // A two-system record takes its second system two jumps out whenever one is open there;
        // every other record takes the nearest open systems it found.
        var one = r.Systems == 2 && open.Any(o => o.Dist == 2)
            ? (IEnumerable<(int Dist, int Sys)>)open.Where(o => o.Dist == 2).OrderBy(o => o.Sys).Take(1)
            : open.OrderBy(o => o.Dist).ThenBy(o => o.Sys).Take(r.Systems - 1);
        // May add fewer than Systems - 1 systems when the walk found too few open ones.
        sphere.AddRange(one.Select(o => o.Sys));
        return sphere;
    }

    private static void AddPeople(HistoryRecord record, Galaxy galaxy, ulong seed,
        IReadOnlyList<ShowcaseRecord> records, ShowcaseRecord r, int forcedHome,
        Func<int, StarClass> starOf, Action<HistorySpecies> nameIt)
    {
        int n = galaxy.AllCount;
        // Everything already in the record's own tail gets no seeded home and no section 9.8
        // injury space (globular section 9.2's roof comparison reads both): a section 9.1 world's
        // run-side communities and any earlier showcase dwelling's event materialization are the
        // living species' own sphere, a ruin's footprint spans it, and a sky install is a tail
        // species of its own (globular section 9.3's forcing rule: needs_sky).
        var taken = Taken(record);
        // Only homes of species that are not extinct cast a spacing ring; an extinct home is still
        // taken.
        var near = new bool[n];
        foreach (var s in record.Species.Where(s => s.Status != SpeciesStatus.Extinct))
            Mark(galaxy, s.Home, SpacingJumps, near);
        // And every sky community's own space — a containment ring section's is a whole community
        // too (globular section 4).
        var sky = new bool[n];
        // Sky objects outside the galaxy's system range are skipped, so Mark never indexes past
        // the arrays.
        foreach (var o in record.Sky.Where(o => o.System >= 0 && o.System < n))
            Mark(galaxy, o.System, SkyKeepJumps, sky);

        // A forced home is used as given, without the taken or ring checks.
        int home = forcedHome >= 0 ? forcedHome : ChooseHome(record, galaxy, seed, r, taken, near, sky);
        var sphere = GatherSphere(galaxy, r, home, taken, near);

        int id = record.Species.Count + 1;
        // Salt 1472 here and 1473 in ChooseHome keep the culture stream apart from the home
        // tie-break.
        ulong cultureSeed = SplitMix.Mix(seed, 1472UL, (ulong)r.Ordinal);
        var dnaRng = new SplitMix(SplitMix.Mix(cultureSeed, 786805UL, 0));
        // A record holds colonies — its sphere bar its home — once it spans more than one system
        // or has reached interplanetary stage.
        var colonies = (byte)r.Stage < (byte)Stage.Spacefaring && r.Systems <= 1
            ? Array.Empty<int>()
            : sphere.Where(x => x != home).ToArray();
        var dna = CultureLibrary.Dna(r.Biology, r.Habitat, starOf(home), false,
            colonies.Length, r.Stage, ref dnaRng);
        // An orbital record's authored trait gets the crude note appended, unless it already
        // mentions crude.
        if (r.DnaTrait.Length > 0)
            dna.Trait = r.DnaTrait + (r.Stage == Stage.Orbital
                && !r.DnaTrait.Contains("crude", StringComparison.Ordinal) ? "; crude (new to space)" : "");
        // Authored colours come first, then generated ones, capped at three.
        if (r.Palette.Length != 0)
            dna.Palette = r.Palette.Concat(dna.Palette).Take(3).ToArray();
        bool fell = r.FellYearsAgo > 0;

        // Dormant when the peak stands two or more stages above the current stage. Temperament,
        // society and sense each take three bits of the culture seed, from bits 8, 16 and 20, so
        // each of those tables needs at least eight entries.
        var species = new HistorySpecies
        {
            Id = id, Parent = -1, Anchored = false, CultureSeed = cultureSeed, Home = home,
            FoundedYearsAgo = r.FoundedYearsAgo, Stage = r.Stage, Peak = r.Peak,
            Status = r.Peak >= r.Stage + 2 ? SpeciesStatus.Dormant : SpeciesStatus.Alive,
            FellYearsAgo = r.FellYearsAgo,
            Biology = r.Biology, Habitat = r.Habitat,
            Temperament = CultureLibrary.Temperaments[(int)(cultureSeed >> 8 & 7)],
            Society = CultureLibrary.Societies[(int)(cultureSeed >> 16 & 7)],
            Sense = r.Sense.Length > 0 ? r.Sense : CultureLibrary.Senses[(int)(cultureSeed >> 20 & 7)],
            NamingFocus = r.NamingFocus,
            Natural = Own(r, "natural"), Human = Own(r, "human"), Quirk = Own(r, "quirk"),
            Nickname = r.Nickname,
            Family = FamilyOf(records, r),
            ToProto = r.LanguageLink.Length > 0 ? 0.9 : 1,
            Dna = dna,
            Showcase = r.Ordinal, Traits = r.Traits,
            Sphere = fell || (byte)r.Stage < (byte)Stage.Spacefaring && r.Systems <= 1
                ? new[] { home } : sphere.Order().ToArray(),
            Colonies = colonies.Order().ToArray()
        };
        // Added before its events and before the specialty draw, both of which read the record.
        record.Species.Add(species);
        // Span is at least 60 years. Example: founded 1000 and fell 400 gives a span of 600.
        int span = Math.Max(60, r.FoundedYearsAgo - r.FellYearsAgo);

        // The species' own past, as the showcase's own once through: emergence, the peak's
        // milestone events, each settlement's own, the fall if there was one — and a collapse's
        // footprint of ruins, the same shape GalaxyGenerator.Promote pins one with.
        Event(record, EventKind.Emergence, id, -1, home, (byte)r.Stage, r.FoundedYearsAgo);
        // The emergence event already exists when naming runs.
        nameIt(species);

        // Worked through: with a fall and a span of 600, first orbit comes at 1000 - 360 = 640
        // years ago. With no fall and a span of 1000, it comes at 1000 - 750 = 250. Every
        // milestone is floored at 10 years ago.
        if ((byte)r.Peak >= (byte)Stage.Orbital)
            Event(record, EventKind.FirstOrbit, id, -1, home, (byte)Stage.Orbital,
                Math.Max(10, r.FoundedYearsAgo - (int)(span * (fell ? 0.6 : 0.75))));
        if ((byte)r.Peak >= (byte)Stage.Spacefaring)
            Event(record, EventKind.NaturalMotif, id, -1, home, (byte)Stage.Spacefaring,
                Math.Max(10, r.FoundedYearsAgo - (int)(span * (fell ? 0.8 : 0.875))));
        if ((byte)r.Peak >= (byte)Stage.MinorPower)
            Event(record, EventKind.StageUp, id, -1, home, (byte)Stage.MinorPower,
                Math.Max(10, r.FoundedYearsAgo - (int)(span * 0.92)));
        // With a fall, every colony settles at the same time, 0.875 of the span after founding;
        // without one, at an eighth of the founding age.
        foreach (var s in colonies)
            Event(record, EventKind.Settle, id, -1, s, 0, Math.Max(10, fell
                ? r.FoundedYearsAgo - (int)(span * 0.875) : r.FoundedYearsAgo / 8));

        if (fell)
        {
            // Magnitude is the number of stages fallen from the peak, and ev - 1 is the index of
            // the collapse just added.
            int ev = Event(record, EventKind.Collapse, id, -1, home, (byte)r.Peak - (byte)r.Stage, r.FellYearsAgo);
            record.Events[ev - 1].Cause = CultureLibrary.CollapseCause.CivilWar;
            // The debris ring sits on the home, with size 1, built at half the founding age; its
            // hint is the culture seed's low 16 bits.
            Pin(record, SiteKind.DebrisRing, home, species, r.FoundedYearsAgo / 2, r.FellYearsAgo,
                ev, 1, (uint)(cultureSeed & 0xFFFF));
            // Six former colonies for a spacefaring peak, three otherwise; the clamps leave both
            // values unchanged.
            int footprint = Math.Min(6, Math.Max(2, (byte)r.Peak >= (byte)Stage.Spacefaring ? 6 : 3));
            foreach (var s in FormerColonies(galaxy, home, taken, footprint))
                Pin(record, SiteKind.AbandonedColony, s, species, r.FoundedYearsAgo / 3,
                    r.FellYearsAgo, ev, 2, (uint)(SplitMix.Mix(cultureSeed, (ulong)s, 0) & 0xFFFF));
        }

        // A record authored with its own specialty (globular § 6.9) keeps it — the defining
        // articles' own answer (globular § 6.3's own closing clause) is not whatever a seeded
        // species' own grounds-roll would have drawn.
        species.Specialties = AuthoredSpecialty(record, r, species)
            ?? Specialties.Draw(species, record.Events);
    }

    /// <summary>
    /// Empty when the showcase has no entry for that side.
    /// </summary>
    private static string Own(ShowcaseRecord r, string side) =>
        CultureLibrary.OfShowcase(r.Ordinal).FirstOrDefault(e => e.Side == side)?.Id ?? "";

    private static int Event(HistoryRecord record, EventKind kind, int a, int b, int system,
        int magnitude, int yearsAgo)
    {
        // Event ids are one-based: the list count plus one at append.
        int id = record.Events.Count + 1;
        record.Events.Add(new HistoryEvent
        {
            Id = id, YearsAgo = yearsAgo, Kind = kind, A = a, B = b, System = system, Magnitude = magnitude
        });
        return id;
    }

    /// <summary>
    /// MakerStage records the species' peak, not its current stage.
    /// </summary>
    private static void Pin(HistoryRecord record, SiteKind kind, int system, HistorySpecies maker,
        int built, int fell, int ev, int size, uint hint) =>
        record.Sites.Add(new HistorySite
        {
            Id = record.Sites.Count + 1, System = system, Kind = kind, Species = maker.Id,
            BuiltYearsAgo = built, FellYearsAgo = fell, Event = ev, BodyHint = hint,
            Size = size, MakerStage = maker.Peak
        });

    // The former colonies a collapse's ruins are spread across (globular § 9.08): whole empty
    // systems of the species' own ground, nearest its home first — never a body of any
    // settlement or ruin that already exists (globular § 9.2 made good on for a living record's
    // own doing).
    private static List<int> FormerColonies(Galaxy galaxy, int home, HashSet<int> taken, int count)
    {
        var found = new List<int>();
        var seen = new HashSet<int> { home };
        var frontier = new List<int> { home };
        // Rings go out to 6 jumps in neighbour order and stop once count systems are found. The
        // result may hold fewer and never holds the home.
        for (int dist = 1; dist <= 6 && found.Count < count; dist++)
        {
            var next = new List<int>();
            foreach (var sys in frontier)
                foreach (var n in galaxy.JumpNeighbours((uint)sys))
                    if (seen.Add((int)n))
                    {
                        next.Add((int)n);
                        if (galaxy.IsOpenSpace(n) && !taken.Contains((int)n) && found.Count < count)
                            found.Add((int)n);
                    }
            frontier = next;
        }
        return found;
    }

    // A record authored with its own specialty (globular § 6.9) keeps it: endurance/engine_work
    // travel with no event at all (§ 6.3's own three readings), and chemistry's "a found recipe"
    // site is the record's own authored reading of the dead.
    private static List<HistorySpecialty>? AuthoredSpecialty(HistoryRecord record, ShowcaseRecord r,
        HistorySpecies species)
    {
        // Null when the record has no authored specialty, its formation is unknown, or its slot is
        // empty; the caller then draws one instead.
        if (r.Specialty is not { } s) return null;
        var formation = Specialties.Find(s.Formation);
        if (formation == null || s.Slot.Length == 0) return null;
        // Seeded from the culture seed alone, so the same species always gets the same draw.
        var drawRng = new SplitMix(SplitMix.Mix(species.CultureSeed, 23023UL, 0));
        return new List<HistorySpecialty> { Specialties.Make(
            species, formation, record.Events, ref drawRng, s.Name, s.Slot) };
    }
}
