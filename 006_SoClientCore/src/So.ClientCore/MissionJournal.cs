using So.Contracts;
using So.Sim.Logistics;
using So.Sim.Social;
using So.Sim.World;
using static So.ClientCore.ClientText;

namespace So.ClientCore;

/// <summary>
/// The mission journal. Every way of working the galaxy - deliveries, freight
/// sales and crafting, charters, passengers, combat, salvage, surveys,
/// expeditions, rescue, medical relief, data couriering - shows in its own
/// category, with the same shape: what to do, where things are, where they go,
/// how much room it needs and how much time is left. Cards from the codex
/// appear too.
///
/// Pure: it takes the offered jobs and the galaxy and says what to show, so the
/// wording, the ordering and the full-to-capacity warnings are testable.
/// </summary>
public static class MissionJournal
{
    /// <summary>The category a job is filed under: celebrity and event jobs as
    /// events, the intro chain as story, a player's crafted job by its own text;
    /// everything else by job kind.</summary>
    public static MissionCategory CategoryOf(JobInfo j)
    {
        // Checked first, so celebrity and "evt." jobs count as events even when they are intro
        // jobs or a kind that maps elsewhere.
        if (j.Item.StartsWith("celebrity.", StringComparison.Ordinal) || j.Id.StartsWith("evt.", StringComparison.Ordinal))
        {
            return MissionCategory.Event;
        }
        if (IntroChain.IsIntro(j.Id))
        {
            return MissionCategory.Story;
        }
        // A crafted job is filed by its own text; the kind-only overload's mapping to Exploration
        // applies only where there is no job.
        if (j.Kind is JobKindCode.PlayerCraft)
        {
            return MissionTexts.Category(j);
        }
        return CategoryOf(j.Kind);
    }

    /// <summary>The category a job kind is filed under.</summary>
    public static MissionCategory CategoryOf(JobKindCode k) => k switch
    {
        JobKindCode.PlayerCraft => MissionCategory.Exploration,
        JobKindCode.Delivery or JobKindCode.Supply or JobKindCode.Mining
        or JobKindCode.DataCourier or JobKindCode.ColonyRun
        or JobKindCode.Sell
        or JobKindCode.Craft or JobKindCode.BlockadeRun => MissionCategory.Cargo,
        JobKindCode.Passenger or JobKindCode.Evacuation or JobKindCode.Rescue => MissionCategory.Passengers,
        JobKindCode.Hunt or JobKindCode.Escort or JobKindCode.Bounty or JobKindCode.Patrol => MissionCategory.Combat,
        JobKindCode.StoryStep or JobKindCode.Training or JobKindCode.Escape => MissionCategory.Story,
        JobKindCode.Smuggling => MissionCategory.Crime,
        JobKindCode.EncounterStep => MissionCategory.Event,
        _ => MissionCategory.Exploration
    };

    public static string CategoryName(MissionCategory c) => c switch
    {
        MissionCategory.Cargo => T("Cargo"),
        MissionCategory.Passengers => T("Passengers"),
        MissionCategory.Combat => T("Combat"),
        MissionCategory.Story => T("Story and chains"),
        MissionCategory.Exploration => T("Exploration"),
        MissionCategory.Crime => T("Crime"),
        _ => T("Events")
    };

    /// <summary>What to have floor space and cabins for. The journal only warns
    /// about what could be fixed by clearing the hold or leaving cabins empty;
    /// hull size cannot change with the cargo.</summary>
    public readonly record struct Capacity(double HoldTonnes, double HoldUsed, int Cabins, int DataUnits)
    {
        /// <summary>
        /// Never negative, even when the hold is loaded past its rating.
        /// </summary>
        public double HoldFree => Math.Max(0, HoldTonnes - HoldUsed);
    }

    /// <summary>Build the journal. <paramref name="inHold"/> says how much of a
    /// good is already in the hold (so a delivery that tops up a haul is not
    /// warned as oversize); pass null to offer none. <paramref name="codex"/>
    /// adds its standing cards as story entries; <paramref name="viewer"/>
    /// names places as the captain knows them.</summary>
    public static List<MissionEntry> Build(IReadOnlyList<JobInfo> jobs, Galaxy galaxy,
        uint here, long nowUnix, Capacity room, Func<string, double>? inHold = null, CodexView? codex = null,
        GameClient? viewer = null)
    {
        // With no known current system every job gets an empty hop table, so every jump count
        // comes out as -1.
        var hops = galaxy.Exists(here) ? galaxy.Hops(here) : Array.Empty<int>();
        var list = new List<MissionEntry>(jobs.Count + 4);
        // Cabins are summed over every carried job, so each job's cabin warning compares the whole
        // passenger load with the hull, not that job alone.
        int cabinsUsed = jobs.Where(j => !j.Shared).Sum(j => j.Cabins);
        foreach (var j in jobs)
        {
            var goal = JobWaypoints.For(j);
            uint target = goal?.System ?? j.TargetSystem;
            // The hop table is indexed by system id; a target beyond it gives -1, which sorts last
            // by distance.
            int jumps = target < (ulong)hops.Length ? hops[target] : -1;
            string place = PlaceName(galaxy, goal, j, viewer);
            var (step, steps) = Steps(j);
            var warnings = Warnings(j, room, cabinsUsed, inHold);
            // Minutes become seconds; 90 minutes gives 5400.
            double deadline = j.DeadlineMinutes * 60d;
            // An end time of zero or less means no deadline, and long.MaxValue puts such jobs last
            // when sorting by deadline. Past the end time this goes negative.
            long left = j.UntilUnixSeconds > 0 ? j.UntilUnixSeconds - nowUnix : long.MaxValue;
            var placeJob = JobBoards.PlaceOf(j.Id);
            list.Add(new MissionEntry(j.Id, CategoryOf(j), j.Kind, Title(j, placeJob), GameClient.ObjectiveText(j, 1, viewer: viewer),
                goal, place, jumps, j.CargoTonnes, j.Cabins, j.DataUnits, left, deadline, j.Reward,
                Giver(galaxy, j, placeJob, viewer), step, steps,
                !j.Shared && j.Status == JobStatusCode.Active, warnings, StopoversOf(j, goal),
                placeJob?.Desk ?? MissionTexts.Desk(j), placeJob?.Line ?? MissionTexts.Line(j), j.Shared,
                Note: ChoiceNote(j.Id) ?? ""));
        }

        if (codex is not null)
        {
            foreach (var d in codex.Cards.Where(c => c.Kind == CodexCardCode.Standing))
            {
                var s = galaxy.Find(d.System);
                // Codex cards are never marked as active and carry no warnings or stopovers; leg 1
                // shows as step 0 of the card's legs.
                list.Add(new MissionEntry("hunt." + d.Key, MissionCategory.Story, JobKindCode.StoryStep,
                    CodexTexts.Title(d), CodexTexts.Text(d, _ => s is null ? "" : viewer?.PlaceName(s.Id) ?? s.Name),
                    null, T("Unknown: follow the clue"), -1,
                    0, 0, 0, long.MaxValue, 0, 0,
                    T("A rumour"), Math.Max(0, d.Leg - 1), d.Legs, false,
                    Array.Empty<string>(), Array.Empty<uint>(), "", "", false, ""));
            }
        }
        return list;
    }

    /// <summary>The journal's line for a job: the kind's name, or the story
    /// line's name (with the choice a branch makes), or the intro chain's; then
    /// the desk of the board it came from.</summary>
    public static string Title(JobInfo j, PlaceJob? place)
    {
        string kind = j.Kind is JobKindCode.PlayerCraft ? MissionTexts.Name(j) : KindName(j.Kind);
        // A branch id takes precedence over an offer id and the intro chain.
        if (StoryLines.ParseBranch(j.Id) is var (chain, cstep, ending) && StoryLines.Find(chain) is { } line)
        {
            kind = Name(line.Name);
            if (ChoiceStep(line, cstep) is { } choice)
            {
                // The ending index is zero-based; ending 0 of a three-way step reads "choice 1 of
                // 3".
                kind = F("{0}  ·  choice {1} of {2}: {3}", kind, ending + 1, choice.Endings, Name(choice.Ending(ending).Title));
            }
        }
        else if (StoryLines.OfferOf(j.Id) is var (offered, _))
        {
            kind = Name(offered.Name);
        }
        else if (IntroChain.IsIntro(j.Id))
        {
            kind = T("The intro chain");
        }
        return place is null ? kind : $"{kind}  ·  {T(place.Desk)}";
    }

    /// <summary>The step a kept choice belongs to, or null if it belongs to none.</summary>
    static StoryStepDef? ChoiceStep(StoryLineDef def, int step)
        => step >= 1 && step <= def.Steps.Count && def.Steps[step - 1] is { Endings: > 1 } s ? s : null;

    /// <summary>A note on a story branch that is one of several endings:
    /// handing one in closes the rest. Null for any other job.</summary>
    public static string? ChoiceNote(string jobId)
        => StoryLines.ParseBranch(jobId) is var (chain, step, _)
            && StoryLines.Find(chain) is { } def
            && ChoiceStep(def, step) is { } choice
                ? choice.Endings == 2
                    ? T("A choice: handing in one ending closes the other.")
                    : T("A choice: handing in one ending closes the others.")
                : null;

    public static string KindName(JobKindCode k) => k switch
    {
        JobKindCode.Delivery => T("Delivery"),
        JobKindCode.Supply => T("Supply contract"),
        JobKindCode.Mining => T("Mining contract"),
        JobKindCode.Sell => T("Sell order"),
        JobKindCode.Craft => T("Crafting job"),
        JobKindCode.Hunt => T("Hunt contract"),
        JobKindCode.DataCourier => T("Data courier"),
        JobKindCode.Passenger => T("Passengers"),
        JobKindCode.Escort => T("Escort"),
        JobKindCode.Bounty => T("Wanted bounty"),
        JobKindCode.Patrol => T("Patrol"),
        JobKindCode.Survey => T("Survey"),
        JobKindCode.Salvage => T("Salvage"),
        JobKindCode.Rescue => T("Rescue"),
        JobKindCode.FuelRelief => T("Fuel relief"),
        JobKindCode.ColonyRun => T("Colony run"),
        JobKindCode.HazardData => T("Hazard data"),
        JobKindCode.Smuggling => T("Smuggling"),
        JobKindCode.Training => T("Training contract"),
        JobKindCode.StoryStep => T("Story step"),
        JobKindCode.EncounterStep => T("Encounter"),
        JobKindCode.Evacuation => T("Evacuation"),
        JobKindCode.BlockadeRun => T("Blockade run"),
        JobKindCode.Resurvey => T("Resurvey"),
        JobKindCode.ExpeditionLeg => T("Expedition leg"),
        JobKindCode.Archaeology => T("Archaeology"),
        JobKindCode.Tow => T("Tow"),
        JobKindCode.Escape => T("The escape"),
        _ => k.ToString()
    };

    /// <summary>Where all the way: the goal body named, then in which system.
    /// Without a body it says whether the place is the system's industrial site,
    /// an asteroid belt, or anywhere the port there will do.</summary>
    static string PlaceName(Galaxy galaxy, JobGoal? goal, JobInfo j, GameClient? viewer = null)
    {
        if (goal is not { } g)
        {
            return T("Any port");
        }
        var s = galaxy.Find(g.System);
        // The system name falls back from the viewer's name, to the galaxy's name, to the goal's
        // target name, to "system N".
        string sys = (s is null ? null : viewer?.PlaceName(s.Id) ?? s.Name) ?? (g.TargetName.Length > 0 ? g.TargetName : F("system {0}", g.System));
        // Body 0 means no body; a body id not found in the system falls through to the site, belt
        // or plain system wording.
        if (g.Body != 0 && s?.Bodies.FirstOrDefault(b => b.Id == g.Body) is { } body)
        {
            return (viewer?.BodyName(g.System, body.Name) ?? body.Name) + ", " + sys;
        }
        if (g.Site)
        {
            return F("Job site, {0}", sys);
        }
        if (g.Belt)
        {
            return F("Asteroid belt, {0}", sys);
        }
        return sys;
    }

    static string Giver(Galaxy galaxy, JobInfo j, PlaceJob? place, GameClient? viewer = null)
    {
        if (j.Kind == JobKindCode.EncounterStep)
        {
            return T("A chance encounter");
        }
        if (j.Kind == JobKindCode.Escape)
        {
            return T("The Io Penal Works, Gate Nine");
        }
        var faction = Factions.Find(j.Faction)?.ShortName ?? "";
        var issuerSystem = galaxy.Find(j.IssuerSystem);
        string body = issuerSystem?.Bodies.FirstOrDefault(b => b.Id == j.IssuerBody)?.Name
            is { Length: > 0 } bodyName ? (viewer?.BodyName(j.IssuerSystem, bodyName) ?? bodyName) + ", " + (viewer?.PlaceName(issuerSystem!.Id) ?? issuerSystem!.Name)
                 : (issuerSystem is null ? "" : viewer?.PlaceName(issuerSystem.Id) ?? issuerSystem.Name);
        // The board's desk where the job came from a board, the faction's short
        // name otherwise, followed by where it was issued.
        string board = place is not null ? T(place.Desk) : faction;
        // The separator is added only when both parts are present, so a missing part leaves no
        // stray dot.
        string giver = board.Length > 0 && body.Length > 0 ? $"{board}  ·  {body}" : board + body;
        // Only a shared job with a named holder shows who took it.
        return j is { Shared: true, Holder.Length: > 0 } ? F("{0} (taken by {1})", giver, j.Holder) : giver;
    }

    /// <summary>Which step of its course a job is at and how many steps the
    /// course has: five for the intro chain, a story line's own length, an
    /// offered line's length, or an expedition's legs.</summary>
    public static (int Step, int Steps) Steps(JobInfo j)
    {
        int intro = IntroChain.StepOf(j.Id);
        if (intro > 0)
        {
            // The intro step is 1-based and 0 means not an intro job, so step 3 shows as index 2
            // of 5.
            return (intro - 1, 5);
        }
        if (StoryLines.Parse(j.Id) is var (chain, step, _) && StoryLines.Find(chain) is { } def)
        {
            // Clamped so a step of 0 does not show as -1.
            return (Math.Max(0, step - 1), def.Steps.Count);
        }
        if (StoryLines.OfferOf(j.Id) is var (offered, s))
        {
            return (s.Number - 1, offered.Steps.Count);
        }
        if (j.Kind == JobKindCode.ExpeditionLeg)
        {
            // Progress past the leg count is capped; 5 legs done of 4 shows as 4 of 4.
            return ((int)Math.Min(j.Progress, j.Quantity), (int)j.Quantity);
        }
        return (0, 0);
    }

    /// <summary>The expedition legs still ahead, in order, without the system
    /// of the current goal.</summary>
    static uint[] StopoversOf(JobInfo j, JobGoal? goal)
    {
        if (j.Kind != JobKindCode.ExpeditionLeg)
        {
            return Array.Empty<uint>();
        }
        var legs = JobBoards.ExpeditionLegs(j.Item);
        // Clamped to between 0 and the leg count, so negative or excess progress still gives a
        // valid skip count.
        int done = (int)Math.Min(legs.Length, Math.Max(0, j.Progress));
        // The current goal is shown separately, so its system is left out; with no goal every
        // remaining leg stays.
        return legs.Skip(done).Where(s => goal is not { } g || s != g.System).ToArray();
    }

    /// <summary>The full-to-capacity warnings: replacement freight that will
    /// not fit the hold, a supply or mining run's remainder that will not,
    /// cabins too few for the parties, and a next story step's load. Clearing
    /// the hold or leaving cabins empty is the whole of the fix, so the journal
    /// says so and gives the numbers.</summary>
    public static List<string> Warnings(JobInfo j, Capacity room, int cabinsNeeded,
        Func<string, double>? inHold)
    {
        var list = new List<string>();
        // A shared course is never carried: nothing comes out of the hold for
        // it, and several can be taken off one board at once.
        if (j.Shared)
        {
            return list;
        }
        // The 1e-6 tolerance keeps a load that exactly fills the free space from warning after
        // floating-point sums.
        if ((j.Stage & 2) != 0 && j.CargoTonnes > room.HoldFree + 1e-6)
        {
            list.Add(F("Hold too full for the replacement freight: {0:0.#} t needed, {1:0.#} t free.", j.CargoTonnes, room.HoldFree));
        }
        if (j.Kind is JobKindCode.Supply or JobKindCode.Mining
            && j.Item.Length > 0 && inHold is not null)
        {
            // What is already aboard counts toward the order. 40 t ordered with 25 t aboard needs
            // 15 t; with 10 t free that warns. More aboard than ordered makes this negative, and
            // then there is never a warning.
            double need = j.Quantity - inHold(j.Item);
            if (need > room.HoldFree + 1e-6)
            {
                list.Add(F("The hold cannot take the {0:0.#} t still needed ({1:0.#} t free).", need, room.HoldFree));
            }
        }
        // Only jobs that take cabins warn, but against the total of all carried jobs.
        if (j.Cabins > 0 && cabinsNeeded > room.Cabins)
        {
            list.Add(F("Not enough cabins: {0} needed, this hull has {1}.", cabinsNeeded, room.Cabins));
        }
        // The next step's free space counts this job's cargo as unloaded at hand-in. With 5 t
        // free, 10 t carried and a next step loading 20 t, 15 t will be free, so it warns.
        if (StoryLines.Parse(j.Id) is var (chain, sstep, _)
            && StoryLines.Find(chain)?.Steps.FirstOrDefault(s => s.Number == sstep + 1) is { Verb: StoryVerb.Load } sl
            && sl.Quantity > room.HoldFree + j.CargoTonnes + 1e-6)
        {
            list.Add(F("The next step loads {0:0.#} t; the hold will have {1:0.#} t free.", sl.Quantity, room.HoldFree + j.CargoTonnes));
        }
        return list;
    }

    /// <summary>The journal filtered by category and goal system, sorted by
    /// deadline, distance, type or otherwise by reward; ties keep their
    /// original order.</summary>
    public static List<MissionEntry> View(IEnumerable<MissionEntry> entries, JournalSort sort,
        MissionCategory? only = null, uint? inSystem = null)
    {
        // The position in the input is kept as the final tie-breaker, so equal keys keep their
        // incoming order.
        var filtered = entries.Select((x, i) => (x, i))
            .Where(p => (only is null || p.x.Category == only)
                && (inSystem is null || p.x.Goal is { } g && g.System == inSystem));
        var ordered = sort switch
        {
            JournalSort.Deadline => filtered.OrderBy(p => p.x.SecondsLeft).ThenBy(p => p.i),
            JournalSort.Distance => filtered
                .OrderBy(p => p.x.Jumps < 0 ? int.MaxValue : p.x.Jumps)
                .ThenBy(p => p.x.SecondsLeft).ThenBy(p => p.i),
            JournalSort.Type => filtered.OrderBy(p => p.x.Category).ThenBy(p => p.x.Kind).ThenBy(p => p.i),
            _ => filtered.OrderByDescending(p => p.x.Reward).ThenBy(p => p.i)
        };
        return ordered.Select(p => p.x).ToList();
    }

    /// <summary>The map's markers per system: the category of the first entry
    /// there, whether any entry there is urgent, and how many there are.</summary>
    public static Dictionary<uint, (MissionCategory Category, bool Urgent, int Count)> MapMarks(IEnumerable<MissionEntry> entries)
    {
        var marks = new Dictionary<uint, (MissionCategory, bool, int)>();
        foreach (var e in entries)
        {
            foreach (uint sys in e.MapSystems)
            {
                // The first entry seen fixes the marker's category, one urgent entry makes the
                // whole system urgent, and every entry adds to the count. An entry listing the
                // same system twice counts twice.
                marks[sys] = marks.TryGetValue(sys, out var m)
                    ? (m.Item1, m.Item2 || e.Urgent, m.Item3 + 1)
                    : (e.Category, e.Urgent, 1);
            }
        }
        return marks;
    }

    /// <summary>Time left as a journal reads it.</summary>
    public static string TimeLeft(MissionEntry e)
    {
        if (!e.HasDeadline)
        {
            return T("no deadline");
        }
        // Overdue time is negative, so its magnitude is shown and "late" is added instead. -5400
        // reads "late 1 h 30".
        long ago = Math.Abs(e.SecondsLeft);
        // Smaller units are truncated, not rounded: 200000 s reads "2 d 7 h" and 119 s reads "1
        // min".
        string when = ago < 3600 ? F("{0} min", ago / 60)
            : ago < 86400 ? F("{0} h {1:00}", ago / 3600, ago % 3600 / 60)
            : F("{0} d {1} h", ago / 86400, ago % 86400 / 3600);
        return e.Late ? F("late {0}", when) : when;
    }
}
