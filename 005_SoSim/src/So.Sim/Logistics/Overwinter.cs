/*
 * Defines the Overwinter story: a nine-step line at a frozen outpost, a one-step watch line for
 * keeping the winter, and the constants, text templates and seat bookkeeping both rely on. TableOf
 * draws the nine people at the table for a site and season, picking one of two candidates per
 * seat. Walk replays the player's (step, option) answers through Choices, then any absence losses,
 * to decide which seats empty, and never goes below Floor. NeverAsked checks the same answers
 * against each choice's Asks flag. WeekAt and OpensAtWeek handle timing, where one "week" is
 * 86,400 seconds.
 */
using So.Sim.History;
using So.Sim.Social;

namespace So.Sim.Logistics;

/// <summary>
/// Holds only static members, so the tables below are shared by every caller and are never changed
/// after type initialisation.
/// </summary>
public static class Overwinter
{
    // --- The line itself ----------------------------------------------------

    public const string LineId = "overwinter";

    /// <summary>
    /// Id of WatchLine, the separate one-step line that tracks the seven-week keep rather than the
    /// decisions.
    /// </summary>
    public const string WatchLineId = "overwinter_watch";

    public const int QuestLine = 5;

    /// <summary>
    /// Place ids used as step and alternate locations in Line; Unasked is used only by the "Set the
    /// Table" ending at the thaw.
    /// </summary>
    public const string Outpost  = "q5outpost";
    public const string Relay    = "q5relay";
    public const string DeadAir  = "q5deadair";
    public const string Unasked  = "q5unasked";

    /// <summary>
    /// The four place ids above, in declaration order.
    /// </summary>
    public static readonly IReadOnlyList<string> Places = new[] { Outpost, Relay, DeadAir, Unasked };

    /// <summary>What the line changes in the world it closes.</summary>
    public const string Overlay = "enc.overlay.frost_rime";
    /// <summary>
    /// Overlay, Trail and Title are bundled into ThawGrants, so all three thaw endings pass the
    /// same three grants.
    /// </summary>
    public const string Trail   = "enc.trail.pale_frost";
    public const string Title  = "enc.title.overwintered";

    /// <summary>
    /// Flag id passed by the "Set the Table" alternate at the Thaw step.
    /// </summary>
    public const string FlagNeverAsked = "enc.overwinter.never_asked";

    // --- Timing --------------------------------------------------------------

    public const long WeekSeconds = 24 * 60 * 60;

    /// <summary>The winter is seven weeks.</summary>
    public const int Weeks = 7;

    public const double CheckInDays = 7.0;

    /// <summary>
    /// 7 × 86,400 + 60 = 604,860 seconds, which is 60 seconds more than the vigil target WatchLine
    /// passes to StoryVerbs.VigilTarget.
    /// </summary>
    public const double WinterSeconds = Weeks * WeekSeconds + 60;

    public const double SeasonDays = Weeks * 2.0;

    // --- The pace of the place ----------------------------------------------

    public const int PingJumps = 5;

    /// <summary>Four tonnes of winter stores, winched down on the first run.</summary>
    public const double StoresTonnes = 4;

    /// <summary>Six tonnes of food more, for a full table.</summary>
    public const double FoodTonnes = 6;

    /// <summary>
    /// Food is the cargo id named by the Rations step; both ids are plain strings matched
    /// elsewhere.
    /// </summary>
    public const string Stores = "keep.winter_stores";
    public const string Food   = "good.food";
    /// <summary>
    /// Clamps any hull tier into 2..3, so tier 1 pays as band 2 and tier 5 as band 3; Pay clamps
    /// again to the rate table's bounds.
    /// </summary>
    public static int Band(int hullTier) => Math.Clamp(hullTier, 2, 3);

    /// <summary>Minutes of work at the band's pay rate.</summary>
    public static long Pay(double minutes, int band)
        => (long)Math.Round(minutes * JobBoards.PaidRate[
            Math.Clamp(band, 0, JobBoards.PaidRate.Length - 1)]);

    /// <summary>
    /// Durations in seconds for step verbs: the winch for the first-run hover, the line for the
    /// Generator survive, rescue for Whisper, watch for its door-watch alternate, and reactor (five
    /// minutes) for the Heat hold.
    /// </summary>
    public const double WinchSeconds         = 30;
    public const double LineSeconds          = 180;
    public const double RescueSeconds        = 120;
    public const double WatchSeconds         = 90;
    public const double ReactorSeconds       = 300;

    /// <summary>
    /// RescueArmourShare is 0.03, which is three percent.
    /// </summary>
    public const double RescueBeatSeconds    = 30;
    public const double RescueArmourShare    = 0.03;
    public const double JitterSeconds  = 9;
    public const double JitterSpeed    = 18;
    public const double JitterDegrees  = 4;
    /// <summary>
    /// StayFee turns these 15 minutes into credits at the band's rate.
    /// </summary>
    public const double StayFeeMinutes = 15;

    /// <summary>The steps, in order.</summary>
    public const int FirstRun = 1;
    /// <summary>
    /// Step numbers run 1 to 9 with no gaps, and EndingName relies on this to index Line.Steps at
    /// step - 1.
    /// </summary>
    public const int Rations  = 2;
    public const int Heat      = 3;
    public const int Rota   = 4;

    /// <summary>
    /// Generator and the later steps open at set weeks of the winter; see OpensAtWeek.
    /// </summary>
    public const int Generator = 5;
    public const int Hoard = 6;

    /// <summary>The fee for a stay, at the band's pay rate.</summary>
    public static long StayFee(int band) => Pay(StayFeeMinutes, band);

    /// <summary>
    /// Only steps Rations through Medic have Choices entries, so FirstRun and Thaw never empty a
    /// seat in Walk.
    /// </summary>
    public const int Whisper = 7, Medic = 8, Thaw = 9;

    // --- The nine, in seat order --------------------
    public const int Warden = 0, Engineer = 1, Keeper = 2, Listener = 3, Cook = 4,
        Youngest = 5, Chaplain = 6, Driller = 7, OldHand = 8;

    // --- The chairs, and the fewest left at the table ------------------------
    public const int Chairs = 9;
    /// <summary>
    /// Walk stops removing people once three remain, so a table never shows fewer than three
    /// living.
    /// </summary>
    public const int Floor = 3;

    /// <summary>The two who can take each seat.</summary>
    public static readonly IReadOnlyList<IReadOnlyList<Winterer>> Seats = new[]
    {
        new[] { new Winterer(Warden,    "Ilse Harrow",   "Harrow",   "Harrow: 'I count plates. Plates do not lie to you and they do not ask for anything.'",
                "Harrow's book stops in the middle of a line. Her last entry is a number, and it is correct."),
                new Winterer(Warden,   "Bram Kestler",  "Kestler",  "Kestler: 'Third winter. First one I kept the book. Second I kept the book and the key. Ask me nothing.'",
                "Kestler's key is on the table with the book squared beside it. He left the door unlocked. He was that kind of careful.") },
        new[] { new Winterer(Engineer,  "Tomasz Oyelaran", "Oyelaran", "Oyelaran: 'She is not broken. She is sulking. There is a difference, and the difference is about nine degrees.'",
                "Oyelaran's tools are still laid out by size. The wrench he was reaching for is out on the line."),
                new Winterer(Engineer, "Greta Sandoval", "Sandoval", "Sandoval: 'Don't thank me. Thank the bearing. The bearing has about a week in it. So have I.'",
                "Sandoval's last work order reads: replace bearing. Signed and dated, in advance.") },
        new[] { new Winterer(Keeper,      "Milo Quist",    "Quist",    "Quist: 'Two hundred and six tins. Two hundred and four. You saw nothing. Two hundred and four.'",
                "Quist's inventory is the neatest document at the outpost. The last page lists him, under consumables."),
                new Winterer(Keeper,   "Ansa Dray",     "Dray",     "Dray: 'I am not hoarding. I am keeping. One day you will be glad somebody kept.'",
                "They find Dray's box open, empty and clean. She had eaten nothing from it. She had only been keeping it.") },
        new[] { new Winterer(Listener,     "Ren Achterberg", "Achterberg", "Achterberg: 'Channel nine is dead. Channel ten is dead. Eleven is dead and it knows my mother's maiden name.'",
                "Achterberg's headset is still warm a week on. Nobody has worn it. Nobody has moved it."),
                new Winterer(Listener, "Sefa Lund",     "Lund",     "Lund: 'It is not a voice. It is the gap where a voice goes. I can tell you whose by the shape.'",
                "Lund left the receiver on and the volume up. Everyone hears it now, and everyone says they do not.") },
        new[] { new Winterer(Cook,     "Dorrit Pask",   "Pask",     "Pask: 'Soup. It was soup on Monday as well, only more so. Eat it hot. It's the hot you're eating.'",
                "Pask's ladle hangs on its hook. The soup is worse now, and nobody has said so."),
                new Winterer(Cook,     "Emeka Stroud",  "Stroud",   "Stroud: 'The recipe is simple. Whatever there was, less of it, twice as long.'",
                "Stroud's last pot is still on the ring. Somebody turns the heat off, and then, after a while, on again.") },
        new[] { new Winterer(Youngest, "Juno Wray",     "Wray",     "Wray: 'How many winters did the last lot do? Why is there only the one photo? Who is the tall one?' Nobody answers. She has started to stop asking.",
                "Wray's questions are still chalked on the back of the bunk door. Somebody has begun answering them, in a hand nobody knows."),
                new Winterer(Youngest, "Perrin Hale",   "Hale",     "Hale: 'I only signed for the pay. I was going to buy my mum a window.'",
                "Hale's pay slip is pinned over the bunk, every week crossed through to the thaw. He filled it in ahead. He was sure.") },
        new[] { new Winterer(Chaplain,     "Brother Aurel Finch", "Finch", "Brother Finch: 'I say the office for nine. If the count changes I do not change the office. They can hear it or not.'",
                "Finch's office book has a ribbon at today. Somebody goes on moving it."),
                new Winterer(Chaplain, "Sister Tamsin Oake",  "Oake", "Sister Oake: 'I used to ask for things. Now I only read out the names, and not loud.'",
                "Oake's list of names is folded in her sleeve. Hers is the last one, in her own hand, already struck.") },
        new[] { new Winterer(Driller,    "Hanne Rusk",    "Rusk",     "Rusk: 'Ice is ice. Drill it, melt it, drink it. Ice does not whisper. That is not the ice.'",
                "Rusk's drill still has her gloves on it. They froze to the grips. They left them."),
                new Winterer(Driller,  "Joss Tarrant",  "Tarrant",  "Tarrant: 'Eleven metres down there is a boot print. I have stopped drilling that hole.'",
                "Tarrant's hole is capped and marked in paint: NO. Nobody has gone to ask why, and the paint is fresh.") },
        new[] { new Winterer(OldHand,    "Old Cobb Merrin", "Merrin",   "Old Merrin: 'Fourth winter. There's a trick to it. You stop being hungry about week five. Don't trust that.'",
                "Merrin's plate is wiped clean. He had been passing it under the table since week two. He told nobody. That was the trick."),
                new Winterer(OldHand,  "Nan Vesper",   "Vesper", "Nan Vesper: 'We buried ours under the floor the second year. It kept the floor warm longer than you'd think.'",
                "Nan Vesper is found in her chair with her boots off and her hands folded. She had moved the rug back herself.") },
    };

    /// <summary>The seats each (step, option) empties, and whether it counts as asking.</summary>
    public static readonly IReadOnlyDictionary<(int Step, int Value), Choice> Choices =
        new Dictionary<(int, int), Choice>
        {
            // Read against Line, option 0 is the step's own outcome and 1 and 2 are its alternates
            // in listed order. Each entry empties as many seats as that text has {lostN} slots;
            // for example, "Feed the Rota" names {lost1} and {lost2}, and (Rations, 2) empties
            // OldHand and Chaplain. Heat has no asking option, so it never spoils NeverAsked.
            [(Rations, 0)] = new(System.Array.Empty<int>(), false),
            [(Rations, 1)] = new(new[] { OldHand },           false),
            [(Rations, 2)] = new(new[] { OldHand, Chaplain }, true),

            [(Heat, 0)] = new(System.Array.Empty<int>(), false),
            [(Heat, 1)] = new(new[] { Driller },       false),
            [(Heat, 2)] = new(new[] { Driller, Cook }, false),

            [(Rota, 0)] = new(System.Array.Empty<int>(), true),
            [(Rota, 1)] = new(new[] { Chaplain },           false),
            [(Rota, 2)] = new(new[] { Chaplain, Youngest }, true),

            [(Generator, 0)] = new(new[] { Engineer },          false),
            [(Generator, 1)] = new(new[] { Engineer, Driller }, true),

            [(Hoard, 0)] = new(new[] { Keeper },               true),
            [(Hoard, 1)] = new(System.Array.Empty<int>(), true),
            [(Hoard, 2)] = new(new[] { Cook },                 false),

            [(Whisper, 0)] = new(System.Array.Empty<int>(), true),
            [(Whisper, 1)] = new(new[] { Listener },             false),

            [(Medic, 0)] = new(new[] { Youngest },             true),
            [(Medic, 1)] = new(System.Array.Empty<int>(), true),
            [(Medic, 2)] = new(new[] { Youngest },             false),
        };

    /// <summary>Who is taken when the wanted seat is already empty.</summary>
    public static readonly int[] FallbackOrder = { OldHand, Driller, Chaplain, Youngest, Cook, Listener, Keeper, Engineer, Warden };

    /// <summary>Outpost names, drawn by the site's roster pick.</summary>
    public static readonly IReadOnlyList<string> Outposts = new[] {
        "Carrow Dome", "Tern Station", "Sallow Dome", "Greywater Landing", "Fennick Station",
        "Cold Ostler", "Wick Station", "Ledger Dome", "Hollin Landing", "Stake Nine",
        "Pale Ostend", "Marl Station",
    };


    /// <summary>
    /// Fixed narration strings; the ones with braces hold {outpost}, {relay}, {warden} and {named}
    /// slots that are filled outside this class.
    /// </summary>
    public const string CommLossText = "Static takes the band at the edge of the dead air. Your nav " +
        "drifts a degree, corrects, drifts back. Every voice you have ever had on the comm goes " +
        "quiet at once.";

    public const string CratesText = "The crates go down on a winch cable you cannot see the end of. " +
        "Far below, a hand signal in a lit doorway. Then the door shuts, to keep the heat.";

    public const string StoresAgainText = "The relay's clerk marks the lost crates against your name and " +
        "loads four more tonnes. 'They will still be hungry when you get there.'";

    /// <summary>
    /// Says "a week is a day out here", which matches WeekSeconds being one day of seconds.
    /// </summary>
    public const string WinterText = "Seven weeks of winter, the way {outpost} counts them: a week is a day out " +
        "here. Come when you can, at any hour. A login over the outpost or docked at {relay} counts. " +
        "Seven days with nobody, and it is gone.";

    public const string NeverText = "You never asked. Not once. At first light {warden} sets nine places without " +
        "being told, stands by the door, and does not look at you. There is one more line on your " +
        "list than there should be.";

    /// <summary>
    /// Narration for a lost outpost. The 14 days in this text is only words and is not read by any
    /// code here.
    /// </summary>
    public const string LostText = "{outpost} has stopped answering. The next hull through finds the door open, " +
        "the table laid, frost on the plates, and all the chairs. The relay strikes the name and " +
        "posts a new muster in 14 days.";

    public const string RenamedText = "{named}. The lamps are out. The name is still burned into the door frame, " +
        "and the frost has started on it.";

    /// <summary>
    /// Counts whole elapsed weeks, treating a time before the start as zero. For example, 100,000
    /// seconds after the start gives 100,000 / 86,400 = 1 by integer division, so it is week 1.
    /// </summary>
    public static int WeekAt(long startUnix, long unix)
        => (int)(Math.Max(0L, unix - startUnix) / WeekSeconds);

    /// <summary>
    /// The week at which each decision step becomes available. Generator opens at week 1, the Thaw
    /// at week 7, and any step not listed (FirstRun, Rations, Heat, Rota) at week 0.
    /// </summary>
    public static int OpensAtWeek(int step) => step switch
    {
        Generator => 1,
        Hoard     => 2,
        Whisper   => 4,
        Medic     => 5,
        Thaw      => 7,
        _        => 0,
    };

    // --- The table ------------------------------------------------------------

    /// <summary>One line a week, in order.</summary>
    public static readonly IReadOnlyList<string> WeekBeats = new[]
    {
        "Week one at {outpost}. {table} at breakfast. The rota: {rota}.",
        "Week two. {table} at breakfast. The rota: {rota}. The generator has started to knock.",
        "Week three. {table} at breakfast. The rota: {rota}. The plates come out one short and nobody looks up.",
        "Week four. {table} at breakfast. The rota: {rota}. Someone has stopped winding the clock.",
        "Week five. {table} at breakfast. The rota: {rota}. The headset in the comms room is warm when nobody has worn it.",
        "Week six. {table} at breakfast. The rota: {rota}. There is frost on the inside of the mess door.",
        "Week seven. {table} at breakfast. The rota: {rota}. The ice has started to sound different. Nobody says the word.",
    };

    /// <summary>
    /// Builds the nine-person table for one site and season, one Winterer per seat in seat order,
    /// so the index into the result is the seat number.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<Winterer> TableOf(ulong siteSeed, int season)
    {
        // The parity of the mixed value plus the season picks candidate 0 or 1. Adding one more
        // season flips the parity, so every seat swaps to its other candidate each season.
        // Negative seasons count as 0.
        return Seats.Select((two, seat) =>
            two[(int)((ulong)((long)SplitMix.Mix(siteSeed, (ulong)seat, 20903UL)
                      + Math.Max(0, season)) % 2UL)]).ToList();
    }

    /// <summary>
    /// Turns neglected weeks into lost chairs: one per three whole weeks unkept, with weeks passed
    /// capped at seven. For example, 9 passed and 1 kept gives (7 - 1) / 3 = 2, and 2 passed and 5
    /// kept gives 0.
    /// </summary>
    public static int AbsenceChairs(int weeksPassed, int weeksKept)
        => Math.Max(0, Math.Min(weeksPassed, Weeks) - Math.Max(0, weeksKept)) / 3;

    /// <summary>
    /// Replays answers in step order and returns who is still seated, who is gone in the order they
    /// were taken, and the seats each answer actually took. For example, (Rations, 2) then (Rota,
    /// 2) takes OldHand and Chaplain. Rota then wants Chaplain again, falls back to Driller, and
    /// takes Youngest, leaving seats 0 to 4.
    /// </summary>
    public static TableState Walk(IEnumerable<(int Step, int Keep)> choices, int absence = 0)
    {
        // Every seat starts filled; ids are the seat constants 0 to 8.
        var alive = Enumerable.Range(0, Chairs).ToList();
        var gone  = new List<int>();

        // Removes one person. It prefers the wanted seat, or the first still-seated one in
        // FallbackOrder if that seat is empty or none is wanted, and returns null once the floor
        // is reached.
        int? Take(int? wanted)
        {
            // At the floor the removal is dropped, not deferred, so later losses simply do not
            // happen.
            if (alive.Count <= Floor) return null;
            // FallbackOrder lists all nine seats, and this line only runs with more than three
            // seated, so First always finds a match and cannot throw.
            var seat = wanted is { } w && alive.Contains(w) ? w : FallbackOrder.First(alive.Contains);
            alive.Remove(seat);
            gone.Add(seat);
            return seat;
        }

        // Keyed by the answer, so a duplicate (step, option) pair is applied twice but only its
        // last result is recorded.
        var takenBy = new Dictionary<(int Step, int Keep), IReadOnlyList<int>>();
        // OrderBy is stable, so answers given for the same step are applied in the order they were
        // supplied. Pairs with no Choices entry, such as FirstRun, Thaw or an unknown option, are
        // skipped and get no TakenBy entry.
        foreach (var (step, choice) in choices.OrderBy(c => c.Step))
            if (Choices.TryGetValue((step, choice), out var table))
            {
                // May end up shorter than Empties when the floor cuts removals off partway
                // through.
                var took = new List<int>();
                foreach (var want in table.Empties)
                {
                    // Records the seat really removed, which can differ from the one wanted after
                    // a fallback.
                    var seat = Take(want);
                    if (seat is { } s) took.Add(s);
                }
                // An answer that took nobody still gets an entry, as an empty list.
                takenBy[(step, choice)] = took;
            }

        // Absence losses come after all decisions, so they draw only from whoever the choices left
        // and are never recorded in TakenBy.
        for (var i = 0; i < absence; i++) Take(null);   // the weeks gone carry their own missing

        // Alive stays in ascending seat order because removal never reorders the list.
        return new TableState(alive, gone, takenBy);
    }

    /// <summary>True when every step from the rations to the berth was answered, none of them
    ///  by asking.</summary>
    public static bool NeverAsked(IEnumerable<(int Step, int Keep)> choices)
    {
        // Only steps 2 to 8 count, so FirstRun and Thaw answers are ignored here.
        var all = choices.Where(c => c.Step is >= Rations and <= Medic).ToList();
        // Enumerable.Range(Rations, 7) yields steps 2 through 8, and any step without an answer
        // means the player did not finish and the result is false.
        if (!Enumerable.Range(Rations, 7).All(step => all.Any(c => c.Step == step))) return false;
        // An answer missing from Choices counts as asking, so an unknown option also makes this
        // false. Duplicates for one step must all be non-asking.
        return all.All(c => Choices.TryGetValue(c, out var t) && !t.Asks);
    }

    /// <summary>
    /// The same array instance is passed to the Thaw step and both of its alternates.
    /// </summary>
    private static readonly string[] ThawGrants = { Overlay, Trail, Title };

    /// <summary>
    /// Spelled-out counts up to nine, with "No one" for zero. Larger or negative numbers fall back
    /// to invariant-culture digits, so "10" never picks up a locale separator.
    /// </summary>
    public static string Word(int n) => n switch
    {
        0 => "No one", 1 => "One", 2 => "Two", 3 => "Three", 4 => "Four", 5 => "Five",
        6 => "Six", 7 => "Seven", 8 => "Eight", 9 => "Nine",
        _ => n.ToString(System.Globalization.CultureInfo.InvariantCulture),
    };

    /// <summary>No Oxford comma.</summary>
    public static string RotaOf(IReadOnlyList<Winterer> table, IEnumerable<int> alive)
        => string.Join(", ", alive.Select(s => table[s].Surname));

    /// <summary>
    /// Indexes Outposts with the site's roster pick, so the same site always gets the same name
    /// when RosterPick is fixed for that site.
    /// </summary>
    public static string OutpostOf(QuestSite site)
        => Outposts[site.RosterPick(Outposts.Count)];

    /// <summary>
    /// Door-name forms: 0 gives "Harrow's Rest", 1 gives "Harrow's Watch", and any other form
    /// ignores the surname and gives "Nine Chairs".
    /// </summary>
    public static string NameFor(string surname, int form) => form switch
    {
        0     => surname + "'s Rest",
        1     => surname + "'s Watch",
        _     => "Nine Chairs",
    };


    /// <summary>
    /// A season above zero gives the re-muster text for a later winter at the same outpost; season
    /// 0 or below gives the first distress call.
    /// </summary>
    public static string PingText(string outpost, string relay, int season)
        => season > 0
            ? $"The relay at {relay} has a new muster posted for {outpost}: nine names, none you know. Stores for half a " +
              "winter. The clerk does not mention the last nine, and looks at you until you do not " +
              "either."
            : "Distress ping, on a band that is mostly static, from " + outpost + ": the " +
              "dead air has flared and closed the lanes. Stores for half a " +
              "winter, hands for all of it. Whoever hears this: we ask a winter of company.";

    /// <summary>
    /// Zero or negative percentages get a separate line so the text never reports "0% of your
    /// armour".
    /// </summary>
    public static string RescueArmourText(int percent) => percent <= 0
        ? "There is no warmth left in your plates to take. Somewhere behind you, " +
          "something says your name correctly, and waits."
        : $"The dead air takes the warmth out of your plates. {percent}% of your armour " +
          "crazes and lifts. Somewhere behind you, something says your " +
          "name correctly.";

    /// <summary>
    /// Both arguments are joined as given, with no checks for empty or null.
    /// </summary>
    public static string FollowText(string chooser, string ending)
        => chooser + " answered for the table: " + ending + ". One rota, one answer. It counts as yours.";

    /// <summary>The name of the ending the chooser's answer led to.</summary>
    public static string EndingName(int step, int branch)
        => Line.Steps[step - 1].Ending(branch).Title;

    /// <summary>
    /// Positional rules shared by every decision step from Rations to the Thaw and by WatchLine's
    /// single step.
    /// </summary>
    private static readonly StepRules Winter = new StepRules(false, 0, false, 0, 0, 0, false, 20160, true);

    /// <summary>
    /// The nine steps are listed in step-number order because EndingName indexes this array at step
    /// - 1. Every reward uses Pay at band 3, so step payouts do not scale with the player's hull
    /// tier.
    /// </summary>
    public static readonly StoryLineDef Line = new StoryLineDef(LineId, "Overwinter", "independent",
        StoryWho.Independent, 3, StandingLevel.Listed, false, TimeSpan.Zero,
        new[]
        {
            new StoryStepDef(FirstRun, "", "First Run",
                "Four tonnes of winter stores are in your hold. Take them into the dead air over {outpost} and hold " +
                "low while they winch the crates down. Your comm will go. Your nav will lie. Report at {relay}.",
                StoryVerb.Hover, Outpost, WinchSeconds, 15, Pay(15, 3), null, null, "body", null, null, null,
                [new StoryScene("{warden} signs for the crates by hand and counts the faces twice. 'Nine. You make a " +
                    "tenth until the thaw. One rule out here. You count plates. You never ask who is missing.' " +
                    "Nobody laughs.", null)],
                null),

            new StoryStepDef(Rations, "", "Full Table",
                "{cook} has the stores laid out on the long table. A full table needs six more tonnes of food, " +
                "brought to {relay}. Short commons will cost someone. Feed only the rota, and you choose who.",
                StoryVerb.Dock, Relay, 1, 12, Pay(12, 3), null, null, Food, Winter, null, null, null, null)
            {
                Alts =
                [
                    new StoryAlt(Relay, "Short Commons", StoryVerb.Dock, 1, Pay(4, 3), null, 0, null,
                        "A quarter off every plate. By the second week the spoon goes one way only, from the old to " +
                        "the young, when they think you are not looking. It takes {lost1}. Nobody saw it happen. " +
                        "Everybody watched.", null, null, null, null),
                    new StoryAlt(Relay, "Feed the Rota", StoryVerb.Dock, 1, Pay(2, 3), null, 0, null,
                        "Who works, eats. {warden} chalks it on the door. {lost1} reads it, nods, and goes to lie " +
                        "down. {lost2} reads it and says the words for both of them, early, to save the strength.",
                        null, null, null, null),
                ],
                Scenes = [new StoryScene("{cook} lays the places and ladles from the new crates. 'Eat. I measured it " +
                    "for everyone and I will go on measuring.' It is the last time anyone at {outpost} has seconds.", null)],
            },

            new StoryStepDef(Heat, "", "Whole Dome",
                "The dome is losing heat too fast. Tie your reactor into {outpost}'s grid and hold five minutes. Or " +
                "seal the outer ring with what is in it. Or pull them all into the boiler room and let the rest freeze.",
                StoryVerb.Hold, Outpost, ReactorSeconds, 10, Pay(10, 3), null, null, null, Winter, null, null, null, null)
            {
                Alts =
                [
                    new StoryAlt(Outpost, "Seal the Ring", StoryVerb.Dock, 1, Pay(4, 3), null, 0, null,
                        "They seal the outer ring at shift change. The door is on a timer and the one who went back " +
                        "for a kit bag is {lost1}. There is knocking for a while. {warden} writes the hour in the book.",
                        null, null, null, null),
                    new StoryAlt(Relay, "Core Only", StoryVerb.Dock, 1, Pay(2, 3), null, 0, null,
                        "Everyone in one boiler room, in shifts, breathing each other. The lagging fails in the same " +
                        "week as {lost1}, and then {lost2}. Nobody can say which gave out first. They keep the door shut.",
                        null, null, null, null),
                ],
                Scenes = [new StoryScene("Your reactor takes the load and every lamp at {outpost} steadies. {engineer} " +
                    "pats the junction box like a horse. 'That is one winter off your plates, that is. Thanks. She " +
                    "will still kill us.'", null)],
            },

            new StoryStepDef(Rota, "", "Names on the Wall",
                "The rota decides who sleeps warm and who walks the cold rings. Write it up with names and read it on " +
                "the band each morning. Draw lots, no names, and say nothing. Or cut it down to those worth the food.",
                StoryVerb.Dock, Outpost, 1, 6, Pay(6, 3), null, null, null, Winter, null, null, null, null)
            {
                Alts =
                [
                    new StoryAlt(Outpost, "Draw Lots", StoryVerb.Dock, 1, Pay(6, 3), null, 0, null,
                        "Washers in a tin, no names. Nobody reads anything out. The first cold shift falls on " +
                        "{lost1}, whose chest was already bad. Nobody says so. Nobody comes back from it to say so either.",
                        null, null, null, null),
                    new StoryAlt(Relay, "Cut the Rota", StoryVerb.Dock, 1, Pay(2, 3), null, 0, null,
                        "You cross out two lines over the band. {warden} reads the rest back with no inflection. " +
                        "{lost1} and {lost2} hear it in the mess. They finish what is on their plates. Nobody stops them.",
                        null, null, null, null),
                ],
                Scenes = [new StoryScene("{warden} reads the rota out on the band at first light. {table} names. The " +
                    "dead air takes each one and holds it a little too long before it lets the next one through. " +
                    "Nobody sleeps badly. Nobody sleeps.", null)],
            },

            new StoryStepDef(Generator, "", "Walk the Line",
                "The generator at {outpost} has stopped. The fault is out on the line, inside the dead air. Hold your " +
                "lamps on the crew for three minutes: no shields back, no jump, half your guns. Or send them out alone.",
                StoryVerb.Survive, DeadAir, LineSeconds, 12, Pay(12, 3), null, null, "null_zone", Winter, null, null, null, null)
            {
                Alts =
                [
                    new StoryAlt(Relay, "Send Them Alone", StoryVerb.Dock, 1, Pay(2, 3), null, 0, null,
                        "{lost1} goes out with {lost2} on the second tether. The lamps come up at the hour they said. " +
                        "The tethers are still paying out. They have been paying out for a week.",
                        null, null, null, null),
                ],
                Scenes = [new StoryScene("You hold your lamps on them for three minutes. The power comes back. One suit " +
                    "does not. {lost1}'s tether comes in clean, the clip closed, nothing on it. {warden} writes the " +
                    "hour in the book.", null)],
            },

            new StoryStepDef(Hoard, "", "Open the Box",
                "The count is short and the plates are not. {keeper} sleeps on a locked box, and everyone has seen it. " +
                "Open it in front of them all. Share it round without saying whose. Or say nothing, as you were told.",
                StoryVerb.Dock, Outpost, 1, 5, Pay(5, 3), null, null, null, Winter, null, null, null, null)
            {
                Alts =
                [
                    new StoryAlt(Outpost, "Share It Out", StoryVerb.Dock, 1, Pay(5, 3), null, 0, null,
                        "The tins go round with nothing said, and everyone knows anyway. {keeper} eats last, looking " +
                        "at the table. Nobody has spoken to them since. There is a lot of winter left to not speak in.",
                        null, null, null, null),
                    new StoryAlt(Outpost, "Say Nothing", StoryVerb.Dock, 1, Pay(5, 3), null, 0, null,
                        "You say nothing. The box stays locked. {lost1} stops coming to breakfast, and the plates come " +
                        "out even again. {warden} counts them and looks at you for a long time. You do not ask.",
                        null, null, null, null),
                ],
                Scenes = [new StoryScene("The box holds eleven tins and a child's shoe. Nobody explains the shoe. They " +
                    "put {lost1} out at shift change, with one of the tins. At breakfast nobody takes that chair, and " +
                    "nobody moves it.", null)],
            },

            new StoryStepDef(Whisper, "", "Go After Them",
                "The dead air whispers in the dome now. Tonight {listener} said 'they are asking for me by name' and " +
                "walked out of the airlock. Go in after them, calling. Or watch, and keep your name to yourself.",
                StoryVerb.Survive, DeadAir, RescueSeconds, 10, Pay(10, 3), null, null, "null_zone", Winter, null, null, null, null)
            {
                Alts =
                [
                    new StoryAlt(Outpost, "Watch from the Door", StoryVerb.Hold, WatchSeconds, Pay(6, 3), null, 0, null,
                        "{lost1} walks until the lamps stop reaching, and does not hurry. They stop once, turn as if " +
                        "someone spoke, and nod. You hold your tongue. So does everything else. The door is closed at " +
                        "the hour.", null, null, null, null),
                ],
                Scenes = [new StoryScene("You call {listener} on every band until something answers in the right voice " +
                    "from the wrong direction. You find them at the edge, suit half sealed, smiling. On the way back it " +
                    "tries {crew}'s name, as if practising.", null)],
            },

            new StoryStepDef(Medic, "", "Give Up the Berth",
                "A tramp hull has come through the dead air with one berth. Its medic, Ines Caldera, wants it. " +
                "{youngest} has a fever she could treat, or a berth could. Send them out. Pay her to stay. Or say nothing.",
                StoryVerb.Dock, Outpost, 1, 6, Pay(6, 3), null, null, null, Winter, null, null, null, null)
            {
                Alts =
                [
                    new StoryAlt(Outpost, "Pay Her to Stay", StoryVerb.Dock, 1, Pay(6, 3), null, 0, null,
                        "Caldera counts your credits twice and lets the hull go empty. 'This buys a winter,' she says. " +
                        "'It does not buy me liking any of you.' She breaks the fever that week. She leaves before the thaw.",
                        null, null, null, null),
                    new StoryAlt(Outpost, "Say Nothing", StoryVerb.Dock, 1, Pay(6, 3), null, 0, null,
                        "Nobody asks. Caldera takes the berth because nobody says not to, and leaves her bag for " +
                        "whoever can read the labels. {lost1}'s fever breaks the hard way. {warden} sets the plate out " +
                        "anyway, then takes it back.", null, null, null, null),
                ],
                Scenes = [new StoryScene("{lost1} goes up the ramp in two coats, waving at nobody. Caldera stays and does " +
                    "not forgive you. 'That chair is empty either way,' she says. 'At least this one can write.' No " +
                    "letter ever comes.", null)],
            },

            new StoryStepDef(Thaw, "", "Remember the Dead",
                "The thaw. {table} at the table. Empty chairs: {chairs}. The outpost wants a name. Give it {gone}, the " +
                "first chair empty. Or {keeper2}, who is still here to be blamed.",
                StoryVerb.Dock, Outpost, 1, 12, Pay(12, 3), null, null, null, Winter, null, null, null, ThawGrants)
            {
                Alts =
                [
                    new StoryAlt(Outpost, "Remember the Living", StoryVerb.Dock, 1, Pay(12, 3), null, 0, null,
                        "{keeper2} reads the name off your message and laughs once, which nobody there has heard " +
                        "before. It goes on the door as {named}. A place, they say, should be called after someone who " +
                        "can still be blamed.", null, null, ThawGrants, null),
                    new StoryAlt(Unasked, "Set the Table", StoryVerb.Dock, 1, Pay(20, 3), null, 0, FlagNeverAsked,
                        "Nine places. The door opens at first light and they come in off the ice, one at a time, cold " +
                        "to the touch, and sit. {gone} takes the chair by the stove. Nobody asks. It goes on no door. " +
                        "They call it Nine Chairs, and eat.", null, null, ThawGrants, null),
                ],
                Scenes = [new StoryScene("They burn {named} into the door frame with a cutting torch. The lanes open on " +
                    "the day. {table} walk out to the landing field and none of them look back at the chairs. Your " +
                    "charts will call it that now.", null)],
            },
        },
        null, false, true, StoryRoad.None, 0, null, default, false);

    /// <summary>
    /// Hold at the outpost for WinterSeconds, against a vigil target of exactly seven WeekSeconds.
    /// It uses id 1 for its one step, apart from the main line's numbering.
    /// </summary>
    public static readonly StoryLineDef WatchLine = new StoryLineDef(WatchLineId, "Overwinter: the Long Dark", "independent",
        StoryWho.Independent, 3, StandingLevel.Listed, false, TimeSpan.Zero,
        new[]
        {
            new StoryStepDef(1, "", "The Long Dark",
                "Keep the winter at {outpost}. Seven days, at any hour you like. A visit over it or a dock at {relay} " +
                "counts, and so does logging in at either. Seven days with nobody, and it is lost.",
                StoryVerb.Hold, Outpost, WinterSeconds, 20, Pay(20, 3), null, null,
                StoryVerbs.VigilTarget(Weeks * WeekSeconds), Winter, null, null,
                [new StoryScene("Seven weeks by the outpost's count. {warden} sends the last rota down the band: " +
                    "{rota}. They wait to hear what you will call it.", null)],
                null),
        },
        null, false, true, StoryRoad.None, 0, null, TimeSpan.FromMinutes(1), false);

    /// <summary>
    /// Empties lists seat ids to remove, in the order Walk tries them. Asks marks whether that
    /// answer breaks the never-asked condition.
    /// </summary>
    public sealed record Choice(int[] Empties, bool Asks);

    /// <summary>
    /// Result of Walk: Alive and Gone are seat ids, and TakenBy maps each applied answer to the
    /// seats it actually removed.
    /// </summary>
    public sealed record TableState(IReadOnlyList<int> Alive, IReadOnlyList<int> Gone,
        IReadOnlyDictionary<(int Step, int Keep), IReadOnlyList<int>> TakenBy)
    {
        /// <summary>
        /// The number still seated, which is never below Floor from losses alone.
        /// </summary>
        public int Count => Alive.Count;
    }
}
