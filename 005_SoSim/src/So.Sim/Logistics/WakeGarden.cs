using So.Sim.Social;

namespace So.Sim.Logistics;

/// <summary>
/// The Wake Garden (q14). A second place, a second class, and the loop's
/// last four steps, settled in the campaign's fourteenth feature release
/// (brief 088, `factor_sim-session-s088.md`). The loop opens open-ended
/// here. The Gaps (q13) is the arc's last keyed step with a fixed past on
/// it: three picks, eight outcomes, and every fourth decade budgeted to the
/// storyteller (brief 086). This arc's own open question costs nothing a
/// reader sees and is never answered in it: what the herd is eating.
///
/// Because something is still being eaten somewhere.
///
/// The Vaulted Fields (q07) is the arc's first act of repair, and 084
/// decided the arithmetic that fits a repair on one planet: take one from
/// here, rebuild there. This line is that arithmetic taken down one level of
/// matter. Between two places there are rows of things growing in front of
/// the stars, eating the star-field behind them and dropping seed, and the
/// same two answers fit here: cut one down and bank it, or plant one in a
/// place where nothing has decayed enough to need it yet. The repair is the
/// same repair, on a different piece of ground. The product is grain.
///
/// Class-3 language again, and most of it is in the pictures (brief 084's own
/// example of a field: pictures on both sides, this time in the other
/// direction).
/// </summary>
public static class WakeGarden
{
    /// <summary>The tag written to every record this line produces.</summary>
    public const string LineId = "the_wake_garden";

    /// <summary>Added at the tail of the enum. Honored later than any other.</summary>
    public const int QuestLine = 14;

    /// <summary>
    /// The two places the loop's first two steps fire around, and accept one
    /// dismissal. Their own credits, not a target: these distances are not
    /// reachable from anywhere a player can reach (see <see cref="Garden"/>
    /// and <see cref="Next"/>), and they are NOT the ring's footprint either
    /// (see <see cref="GapMetres"/>, brief 088).
    /// </summary>
    public const string Garden = "q14garden";

    /// <summary>
    /// The second place, laid down at the line's first firing from
    /// <c>Mars (286)</c> and a fixed bearing (brief 089). <c>Garden</c>'s own
    /// place id, until a player declines the first offer there: a step carries
    /// no target of its own (brief 088).
    /// </summary>
    public const string Next = "q14next";

    /// <summary>The two places the line might ever be offered from, in content order.</summary>
    public static readonly IReadOnlyList<string> Places = [Garden, Next];

    /// <summary>Steps 3-6 stand on the garden vault.</summary>
    public const string GardenTarget = "gardenvault";

    /// <summary>Step 2's fly-through is of a track past the next vault, not of a vault.</summary>
    public const string NextTarget = "gardennext";

    /// <summary>Step 2's ribbed body, when the dev server's fallback altitude is the one that spawns.</summary>
    public const string LaneTarget = "gardenlane";

    /// <summary>Step 3's three loose pods (brief 089, brief 086's target vocabulary).</summary>
    public const string StrayTarget = "gardenstray";

    /// <summary>Step 5's split pod in the near row (brief 089).</summary>
    public const string HarvestTarget = "gardenharvest";

    /// <summary>Step 7's three arrivals on three days (brief 089).</summary>
    public const string WaitTarget = "gardenwait";

    /// <summary>Step 8's cargo, handed over where the line began (brief 089).</summary>
    public const string MessageTarget = "gardenmessage";

    /// <summary>Step 8's title and seam overlay, on <c>FlagGreedy</c>'s record's face (brief 089).</summary>
    public const string Overlay = "enc.overlay.moss_lattice";

    /// <summary>The plume overlay, conditional on step 5's <c>FlagGreedy</c> mark (brief 089).</summary>
    public const string Trail = "enc.trail.green_spore";

    /// <summary>The single title step 7 completes under (brief 086).</summary>
    public const string Title = "enc.title.gardener";

    /// <summary>The Ancestor Seed (brief 089 sets the item set).</summary>
    public const string Seed = "mat.ancestor_seed";

    /// <summary>A pod's haul (brief 089), a good with nothing else that is true of it.</summary>
    public const string PodStock = "good.seed_stock";

    /// <summary>The size of the arc's only kernels.</summary>
    public const double PodTonnes = 12d;

    // ---- step 1: the tick ------------------------------------------------

    /// <summary>The quest's headline tick, at the Vaulted Fields' pace.</summary>
    public const int TheTick = 1;

    // ---- step 2: walking pace --------------------------------------------

    /// <summary>The lane flown through. Same shape as The Fourth Star's step 2.</summary>
    public const int TheLane = 2;

    // ---- step 3: strays --------------------------------------------------

    /// <summary>Three pods, all drifting. Three-cut-to-a-tug is an established ratio (080's five shots).</summary>
    public const int Strays = 3;

    // ---- step 4: rest ----------------------------------------------------

    /// <summary>
    /// A qualitative beat rather than a payload (brief 084). The before/after
    /// is a <see cref="MedicalEncounterResult"/> on the hurt
    /// <see cref="CrewMember"/>'s <see cref="CrewMember.Medical"/> record
    /// (brief 080), on the scan tick: the first sim primitive anything in the
    /// world reads back as healing.
    /// </summary>
    public const int TheRest = 4;

    // ---- step 5: the harvest ---------------------------------------------

    public const int Harvest = 5;

    // ---- step 6: the pattern ---------------------------------------------

    /// <summary>
    /// The Vaulted Fields needed two vaults a whole system apart for two
    /// seconds once the herd noticed one (brief 085). Here the second sighting
    /// is a bearing, not a place to go: a direction to follow until the far
    /// end of it turns out to be normal (the sixth sighting of brief 086).
    /// </summary>
    public const int ThePattern = 6;

    // ---- step 7: the wait -------------------------------------------------

    /// <summary>
    /// Once and done (brief 086). Three dated arrivals, at
    /// <see cref="VisitGapSeconds"/> of each other, comment once a day
    /// (<see cref="DialogAgainSeconds"/>) and count once.
    /// </summary>
    public const int TheWait = 7;

    // ---- step 8: the epilogue --------------------------------------------

    /// <summary>Repeating; conditional on step 5's <c>FlagGreedy</c> mark, which is only ever set once (brief 086).</summary>
    public const int Epilogue = 8;

    // ---- quest-wide ------------------------------------------------------

    /// <summary>One ship enters at a time; the hold already has an item in it (<see cref="Seed"/>).</summary>
    public const int TakeOne = 0;

    /// <summary>"Take Two" (brief 089) is the greedy path's own move, run once, not an encounter-side repeat (brief 086).</summary>
    public const int TakeTwo = 1;

    /// <summary>
    /// Hops given at a dismissal. Two, not the Vaulted Fields' one: this
    /// ladder offers to the whole of the fleet and anyone can have started
    /// it, so SHA.md's fleetwide three-versus-five presumption does not
    /// apply here. What <c>HooksOut</c> exists to stop either way is noticed
    /// twice in nine days.
    /// </summary>
    public const int HookJumps = 2;

    /// <summary>
    /// <see cref="TheRest"/>'s <c>MinStanding</c>, and the cost floor (brief
    /// 089, brief 088's closing note). No Ossari-facing faction exists yet,
    /// so the floor is the My Lady tier of brief 067, spelled once. Free stays
    /// free: a row with a cost floor is a star with a decline hook.
    /// </summary>
    public const int MinTier = 2;

    // ---- attempt shapes --------------------------------------------------

    /// <summary>
    /// Every <see cref="Strand.LastScanAt"/> tick between accept and
    /// resolve must land on or inside the circle, or the attempt does not
    /// count for <em>this step's own set</em> (Parameters, brief 088).
    /// </summary>
    public const double TickSeconds = 30d;

    /// <summary>40 s, so two ticks at 30 s guaranteed a fix inside (86).</summary>
    public const double LaneSeconds = 40d;

    /// <summary>60 s, so at least one dialog's 120 s re-emit interval has room.</summary>
    public const double RestSeconds = 60d;

    /// <summary>40 s, two ticks (brief 089).</summary>
    public const double PatternSeconds = 40d;

    /// <summary>
    /// 60 m/s absolute, not expressed off
    /// <see cref="So.Sim.Hull.Chassis.ThrustPower"/>: a fixed number is
    /// simpler in v1 and no ship in the campaign's catalog has a low enough
    /// cap to make the fraction form the easier target (brief 089).
    /// </summary>
    public const double CapSpeed = 60d;

    /// <summary>Measured scenario-side for steps 1-4 (brief 089).</summary>
    public const double ZoneMetres = 4000d;

    /// <summary>500 m from the pod: inside, but at <see cref="CapSpeed"/> the same stale-fix rule admits it (brief 089).</summary>
    public const double StrayMetres = 500d;

    /// <summary>
    /// Seconds the leaning ship must stay inside <see cref="StrayMetres"/>
    /// and under <see cref="CapSpeed"/>, continuously, not on one tick (89).
    /// </summary>
    public const int StrayHold = 15;

    /// <summary>Three pods, 086's step 3.</summary>
    public const int StrayCount = 3;

    /// <summary>Three arrivals: 086's step 7, one a day.</summary>
    public const int Visits = 3;

    /// <summary>Twenty hours between arrivals (086), a clean day's gap.</summary>
    public const long VisitGapSeconds = 20 * 3600L;

    /// <summary>
    /// The true ring radius (the sixth sighting's new measure). The loop's
    /// first two steps' own credits are larger so a live fix is not
    /// knife-edge; the record of how far the squeeze went stays here.
    /// </summary>
    public const double RingMetres = 900d;

    /// <summary>
    /// Formation speed over the first firing (brief 088): the scenario
    /// places the filaments tangent to a parabola that started opened
    /// shut, so they sweep the ring rather than teleport onto it.
    /// </summary>
    public const double RingFormSeconds = 40d;

    /// <summary>
    /// NOT <see cref="RingMetres"/>'s square: a fix seven metres from the
    /// centre of a 900 m ring must still read "outside" (the sixth
    /// sighting's own edge is brief 086's step 6; brief 088 inherits the
    /// number). 300 m is the HoldingMargin and the TrailMargin: roughly
    /// five crossings by a ship covering 60 m per 30 s tick, so a live
    /// fix cannot walk through unseen.
    /// </summary>
    public const double GapMetres = 300d;

    /// <summary>
    /// Fix-refresh ceiling, Strand's own basis (brief 086). At 60 m/s a
    /// 30 s tick covers half of <see cref="GapMetres"/>, so the tick's
    /// "five crossings per tick" is a claim about the SHIP's speed, not
    /// the stale-fix bound. Both are respected: the tick is 30 s and the
    /// step's speed cap is 60 m/s.
    /// </summary>
    public const double StillSpeed = 20d;

    /// <summary>60 s, so two consecutive ticks at 30 s are guaranteed to land (86).</summary>
    public const int WakeHold = 60;

    /// <summary>
    /// A week, because the lesson is that it comes back on its own (86). The
    /// loop's honest first firing. Measured FROM the cut: Rule 4's own basis,
    /// so the dev server's presume-a-year clock prints the new era rather than
    /// waiting 52 real weeks for it.
    /// </summary>
    public const long WitherSeconds = 7 * 86400L;

    /// <summary>
    /// 86400 s (86).
    /// </summary>
    public const long PodSeconds = 24L * 3600L;

    /// <summary>Twenty, one more than a 30 s tick at the 60 m/s cap crosses - the ceiling rule (88).</summary>
    public const int PodHold = 20;

    /// <summary>
    /// Two ticks: the talk gating INSIDE a step is this, not
    /// <see cref="So.Sim.Orders.Engine.EncounterRepeatSeconds"/>'s
    /// fleetwide half-hour (brief 089). Brief 086's early-depart edge: a
    /// dialog lives exactly <c>TickSeconds * Watches</c> = 120 s on the
    /// FIRST-COMPLETION path and at most
    /// <see cref="DialogAgainSeconds"/> longer on the advancing paths
    /// below, because <see cref="StoryLines"/>'s per-line liveness
    /// tombstone advances only inside the completed-attempt loop (88).
    /// </summary>
    public const int DialogAgainSeconds = 120;

    /// <summary>Half an hour: "they only ask the once, and it does not feel like asking" (brief 089).</summary>
    public const long GreetAgainSeconds = 30L * 60L;

    /// <summary><see cref="So.Spec.Ships.Ossari.Gunship"/>, the existing warband-and-NPC hull (085's assignment pool).</summary>
    public const string KeeperModel = "sol_05_gunship";

    // ---- records: single source of truth ---------------------------------
    //
    // Every one of these is a credited record AND the flag the next
    // DoNot-for-repetition check reads (the reframe). Spelled once, here.

    /// <summary>A place this record has been laid down at (<see cref="Place"/>).</summary>
    public const string SiteKey = "enc.garden.site.";

    /// <summary>Step 7's open or complete attempt (brief 089).</summary>
    public const string VisitKey = "enc.garden.visit.";

    /// <summary>Step 6's move: every next move is a VISIT to a <c>site</c> (brief 089).</summary>
    public const string WitherKey = "enc.garden.wither.";

    /// <summary>Step 5's carried after-pick, for the template (brief 089).</summary>
    public const string PodKey = "enc.garden.pod.";

    /// <summary>One use of a given pick (brief 089).</summary>
    public const string OwedKey = "enc.garden.owed.";

    /// <summary><c>One</c>, <c>Two</c> or <c>Bloom</c>: the fork (brief 089).</summary>
    public const string PickPrefix = "enc.garden.pick.";

    /// <summary>The greedy path's mark (brief 089): a flag (85), not a credit.</summary>
    public const string FlagGreedy = "enc.garden.greedy";

    /// <summary>Colours <c>green</c>-to-<c>gardener</c> on conditional closure (84).</summary>
    public const string FlagHarvested = "enc.garden.harvested";

    /// <summary>Step 6 completed: step 8 is not offered without this (brief 089).</summary>
    public const string FlagTrail = "enc.garden.trail";

    /// <summary>
    /// One pick per slot. <c>Lean</c> (step 3) is NOT a fork and writes no
    /// pick flag: step 5's own edge. The pod at hand is asked about, not
    /// carried out of step 3.
    /// </summary>
    public const int PickOne = 0;

    /// <summary>A second pod at hand changes nothing (brief 089).</summary>
    public const int PickTwo = 1;

    /// <summary>"Leave it": Patience plus some, no Seed, and the line out loses <c>requires=</c>.</summary>
    public const int PickBloom = 2;

    /// <summary>
    /// Encounter records are not repeatable: every record's second label,
    /// once per pick, distinguished by its own scene names (88). The
    /// description stays against <c>EncountersLine</c> on the first write;
    /// renaming a record that already exists silently duplicates a frozen
    /// string exactly as changing a template do.
    /// </summary>
    public const int PickFirst = 10;

    /// <summary>As <see cref="PickFirst"/>.</summary>
    public const int PickSecond = 20;

    /// <summary>Two bonus flags, not one: <c>pick.two_plus</c> and <c>patience_plus</c>, disjoint (89).</summary>
    public const int PickThird = 30;

    // ---- the messenger's own cargo scenes --------------------------------
    //
    // Carried out of step 6 in the triggered ship's OWN STATE, not as a
    // flag or a credit (brief 086): `cargo.scenes` is BuildOut's 071
    // append-only seam, read only by the delivery template.

    /// <summary>"Come within 3 km of the ring and leave what you have to leave" (88).</summary>
    public const string HarvestScene = "garden.harvest";

    /// <summary>The bloom variant's own engraving - different from the bead scene's words.</summary>
    public const string BloomScene = "garden.bloom";

    /// <summary>The messenger's scene, in the template (brief 089).</summary>
    public const string MessageScene = "garden.message";

    /// <summary>Prefix for the vault's own notes in the dust (69's shape, frozen strings).</summary>
    public const string NotePrefix = "garden.note.";

    /// <summary>
    /// One picture per slot, first through third. The FIRST picture's
    /// <em>subject</em> is what brief 086's are-you-using-them?: a seed for the
    /// harvest (step 5) and the trail-leavers (step 7, "what the herd has been
    /// following is the gardener's trail"); Take Two bloomed the first pod
    /// before the cut (<c>FlagGreedy</c>'s own mechanics); the bloom path is
    /// the one with none.
    /// </summary>
    public static readonly string[] FirstPictures = [
        "A seed", "A closed hand", "An open hand", "A star"];

    /// <summary>
    /// The second picture IS the class 3 subject: the rows, and the gap only
    /// when whoever is holding the pen was shown it.
    /// </summary>
    public static readonly string[] SecondPictures = [
        "the ring", "the gap", "a small ship", "the one lying down"];

    /// <summary>Vault, earlier visit, this one: the count that is never "a thousand".</summary>
    public static readonly string[] ThirdPictures = [
        "a count", "an empty row", "a second seed", "nothing"];

    /// <summary>The named keeper, never the Order's cohort-2 one-word names.</summary>
    public static readonly string[] Keepers = [
        "Odile Marsh", "Tomasz Reve", "Anneke Holt", "Ibrahim Sael",
        "Ruth Okonkwo", "Dov Lindqvist"];

    // ---- the template's own texts ----------------------------------------
    //
    // `{keeper}` is the overlay's only real token. `{herd}` is counted
    // off the SCANNER (volunteered): 84's most consequential collision,
    // and 080 step 7's own `Kills` habit, which a scan has outlived.
    // Randomness enters ONLY through a seed (59, DeriveSeed), never a
    // template token that ticks: the greeter and, below, which keeper
    // any given dialog shows. Spelled HERE and referenced by the
    // scenarios, so a test asserts against the same strings BuildAt
    // wrote (88).

    /// <summary>"Slow down" (brief 089), the template's own line.</summary>
    public const string SlowText =
        "An old band, no call sign. '{keeper}. Slow down. Under sixty. They only ask the once, and it does not feel like asking.'";

    /// <summary>Too fast near them. The brief's refusal, and the only Greedy's prerequisite.</summary>
    public const string TurnText =
        "Every filament on the nearest of them comes round to point at you. Then the pulse. Your shields go down by a third and the ship is somewhere else. {keeper}: 'Sixty. I did say.'";

    /// <summary>Too low, too high up, was slow: sunward (88's orientation rule).</summary>
    public const string PodSunText =
        "{keeper}: 'That one is falling sunward. Nothing wrong with it but gravity. Get between it and the star and lean. Slowly. It has been falling for a while and it can wait.'";

    /// <summary>The other orientation, by pod index (88).</summary>
    public const string PodOutText =
        "{keeper}: 'That one has come off the end of the row. Get round the far side of it, the outside, and walk it home. It weighs more than your whole family has ever owned.'";

    /// <summary>Fast seventeen m/s toward the star (86's is 280): the iron law.</summary>
    public const string WrongSideText =
        "The shell rolls the wrong way under your bow, a very long way, without any sound. {keeper}: 'Other side. You are pushing it where it was already going.'";

    /// <summary>
    /// Only plain text, no tokens. It reads the same whichever keeper the seed picked.
    /// </summary>
    public const string PodHomeText =
        "It settles back. A shell that size does not notice being moved. You have now done, once, the only job anything here has ever had.";

    /// <summary>
    /// The entries are worded for successive days ("First day", "Second day"). {herd} and {crew}
    /// appear only in the second.
    /// </summary>
    public static readonly string[] VisitTexts = [
        "{keeper}: 'First day. It is a door, of a kind. It does not open for being knocked on. Go away and come back. Tomorrow will do. It has not noticed you yet.'",
        "{keeper}: 'Second day. There were more of them when I came. {herd} now. They do not breed, I have never seen a calf. Go away again.' {crew} counts them, and then wishes they had not.",
        ];

    /// <summary>
    /// "Thirty-one years" here, in RingBrokenText and in step 6's text is the keeper's one span of
    /// time. Keep all three equal. {herd} is the scanner's count, as the template note above
    /// describes.
    /// </summary>
    public const string RingText =
        "They have stopped grazing. All {herd} of them are coming round, from every side, into a line about a point. It has taken a minute for you to understand that it is a ring, and that there is a place in it with nobody there. {keeper}: 'Well. Go on, then.'";

    /// <summary>
    /// This is the failure counterpart to RingText and uses only {keeper}, so it reads the same
    /// whatever the herd count was.
    /// </summary>
    public const string RingBrokenText =
        "The ring comes apart round you, not in any hurry. Every filament is on you. {keeper}: 'Thirty-one years and it has never done that for me. Try again, and try being nobody.'";

    /// <summary>0:00 / 0:20 / 0:40 (brief 088).</summary>
    public static readonly (int Time, string Text)[] WakeBeats = [
        (1, "You are in the gap. Nothing at all happens. Nothing on either side of you moves. Cut your plant. {crew} takes their hands off the board and does not know where to put them."),
        (20, "Twenty seconds. There is something you should be doing, and you go on looking for it. The nearest of them is two thousand years older than your language, and is not looking at you."),
        (40, "Forty. Nobody aboard has said a word. You notice you have lowered your head in a ship with nobody to see it. Something in the middle of the ring is coming up out of the dark, very slowly."),
        ];

    /// <summary>
    /// "A week" is WitherSeconds (7 × 86400 s). The wording and that constant have to move
    /// together.
    /// </summary>
    public const string WitherText =
        "The rows you cut from have gone grey as far out as you can read. The herd has gone round the far side and your scanner cannot find it. {keeper}: 'A week. It comes back. Nobody here is angry, nobody here is keeping track of you.'";

    /// <summary>
    /// This repeats "the week" for a return visit before WitherSeconds has run out, so it is tied
    /// to the same constant as WitherText.
    /// </summary>
    public const string WitheredText =
        "Still grey. Nothing is ripe and the herd does not come round. {keeper}: 'Give it the week. It has had worse than you. It had a war once. You can see the rows they lost.'";

    /// <summary>
    /// {keeper}'s "One" is the Take One pick. The text assumes the single-pod path.
    /// </summary>
    public const string ThriveText =
        "The rows have filled in where you cut. It would have done that if you had never come, and if nobody ever had. {keeper}: 'One. Good. You can count. Most do it once and then find they have to think about it.'";

    /// <summary>
    /// This uses only {keeper} and is worded for the herd returning after the withered period.
    /// </summary>
    public const string BackText =
        "The grey has gone out of the rows. The herd comes back round at the same pace, on the same line. {keeper}: 'There. It has already forgotten. Have you?'";

    /// <summary>
    /// "Twenty seconds, under sixty" spells out PodHold (20) and CapSpeed (60). If either constant
    /// changes, this wording no longer matches the rule it describes.
    /// </summary>
    public const string PodReadyText =
        "One pod in the near row has split down its seam. It was not ripe yesterday. Lie against it for twenty seconds, under sixty, and take what it lets go.";

    /// <summary>
    /// The two sentences step 5's beat exists from (89): the money passes at
    /// this beat, not two beats later. No spent count: a defeat keeps its
    /// pod's particular refusal (brief 086's owed list).
    /// </summary>
    public const string PodText =
        "The shell gives up its kernels, cold and hard as shot. It will be another day before the next one. {keeper}: 'Sell it, plant it, I do not care. It was never for you. It was never for anyone who is still around.'";

    public const string PodNoRoomText =
        "The kernels drift off your bow and go on drifting. You have no room for them. {keeper}: 'Clear your hold. There is plenty of time. It is the only thing there is plenty of.'";

    /// <summary>
    /// This is the flavour line for the Seed item ("mat.ancestor_seed"). {crew} is its only token.
    /// </summary>
    public const string SeedText =
        "A single Ancestor Seed, in your hold, in a kernel like a black river stone. Whatever is in it died out before your star had planets. {crew} wants it strapped down, and is not sure why.";

    /// <summary>
    /// This echoes step 4's own scene ("which nobody here did, and which nobody thinks to log").
    /// Rewording one without the other leaves the two beats out of agreement.
    /// </summary>
    public const string RestedText =
        "Nobody says anything for a minute, on any ship in the system. Whoever aboard was hurt is not hurt now. Nobody here did that. Nobody thinks to log it.";

    /// <summary>
    /// {notes} is its only token. NotesText returns whole sentences ending in full stops, which is
    /// the shape this lead-in takes after it.
    /// </summary>
    public const string NotesHeardText =
        "In the dust in the gap, cut by others who have stood there. {notes}";

    /// <summary>
    /// This carries {crew} only. It is the words for the plume that the Trail overlay stands for.
    /// </summary>
    public const string TrailText =
        "When you start your drive the plume runs a dull green, thick with spores that should not live in hard vacuum. They have got into the bells. {crew} says it will burn out. It does not burn out.";

    /// <summary>The hook's copy for each variant of brief 080's overlay (84).</summary>
    public const string NoChartText =
        "The bearing runs on past the charts you carry, toward nothing anyone has written down. {crew} rules the line off anyway. Somebody ought to have it.";

    // ---- notes in the dust -----------------------------------------------

    /// <summary>The pick flag for one slot.</summary>
    public static string PickFlag(int slot) => PickPrefix + slot.ToString();

    /// <summary>The record a note cut in the dust of <paramref name="system"/> is kept under.</summary>
    public static string NoteRecord(uint system, int first, int second, int third) =>
        $"{NotePrefix}{system}.{first}.{second}.{third}";

    /// <summary>Reads a <see cref="NoteRecord"/> back; null for anything else.</summary>
    public static (uint System, int First, int Second, int Third)? ParseNote(string record)
    {
        // The comparison is ordinal, so the prefix match does not depend on the current culture. A
        // null record throws here rather than returning null.
        if (!record.StartsWith(NotePrefix, StringComparison.Ordinal))
        {
            // Records under any other prefix are not notes.
            return null;
        }

        // Only the text after the prefix is split. "garden.note.7.0.1.2" gives the four parts "7",
        // "0", "1", "2".
        string[] parts = record[NotePrefix.Length..].Split('.');
        // Exactly four dot-separated numbers are accepted, so a trailing dot or an extra field
        // returns null. The system must parse as unsigned, but the three picture slots are plain
        // ints and are not range-checked here. A parsed note can therefore still hold a slot that
        // NoteText rejects.
        if (parts.Length != 4
            || !uint.TryParse(parts[0], out uint system)
            || !int.TryParse(parts[1], out int first)
            || !int.TryParse(parts[2], out int second)
            || !int.TryParse(parts[3], out int third))
        {
            // Any malformed tail is treated the same as a record that was never a note.
            return null;
        }

        // The values come back unchecked against the picture tables. Callers that show text go
        // through NoteText for that check.
        return (system, first, second, third);
    }

    /// <summary>The three pictures of a note, or null when a slot is out of range.</summary>
    public static string? NoteText(int first, int second, int third)
    {
        // Each slot is checked against its own table, so the three picture lists can grow
        // independently without this check going stale. A single out-of-range slot voids the whole
        // note.
        if (first < 0 || first >= FirstPictures.Length
            || second < 0 || second >= SecondPictures.Length
            || third < 0 || third >= ThirdPictures.Length)
        {
            // Null, not a partial sentence, so a note with a bad slot is never shown half-drawn.
            return null;
        }

        // NoteText(0, 1, 3) gives "A seed, the gap, nothing". There is no trailing full stop,
        // because NotesText adds one per note.
        return $"{FirstPictures[first]}, {SecondPictures[second]}, {ThirdPictures[third]}";
    }

    /// <summary>The two newest notes, and how many older ones lie under them.</summary>
    public static string NotesText(IReadOnlyList<string> newestFirst)
    {
        // An empty list still yields a sentence, so the {notes} slot of NotesHeardText is never
        // left blank.
        if (newestFirst.Count == 0)
        {
            // This is a fixed sentence rather than an empty string, so a garden where nobody has
            // cut anything still reads as a finished line.
            return "Nothing. The dust in the gap has never been cut.";
        }

        // The list must arrive newest first, because Take(2) keeps the head of it. Each note gets
        // its own full stop, so notes should be passed without one.
        string shown = string.Join(" ", newestFirst.Take(2).Select(n => n + "."));
        // With one or two notes there is nothing older to mention.
        if (newestFirst.Count <= 2)
        {
            // Two notes read as "X. Y." with no count appended.
            return shown;
        }

        // Five notes show the newest two and end "And 3 older."
        return $"{shown} And {newestFirst.Count - 2} older.";
    }

    // ---- the ring ----------------------------------------------------------

    /// <summary>
    /// Slot <paramref name="i"/> of a ring of <paramref name="members"/>, spaced
    /// as if there were one more: the spare slot is the gap.
    /// </summary>
    public static Vec2 RingSlot(int i, int members, Vec2 centre, double bearing)
    {
        // Dividing the full turn by members + 1 leaves exactly one spare slot, and index `members`
        // is that slot, which is what GapPoint asks for. With five members each slot is 60 degrees
        // apart (Tau / 6), slots 0 to 4 hold the herd and slot 5 sits at bearing + 300 degrees.
        // With zero members there is one slot, at the bearing itself, and it is the gap. The
        // bearing is in radians, as Math.Cos and Math.Sin take it, and members is expected to be
        // zero or more.
        double angle = bearing + i * Math.Tau / (members + 1);
        // Every slot lies exactly RingMetres (900 m) from the centre. With bearing 0, slot 0 of
        // any ring is centre + (900, 0).
        return centre + new Vec2(Math.Cos(angle), Math.Sin(angle)) * RingMetres;
    }

    /// <summary>The empty place in the ring.</summary>
    public static Vec2 GapPoint(int members, Vec2 centre, double bearing) =>
        RingSlot(members, members, centre, bearing);

    /// <summary>How far the ring has formed, eased over <see cref="RingFormSeconds"/>.</summary>
    public static double RingBlend(double seconds)
    {
        // Seconds are clamped into 0 to 1 of RingFormSeconds. Negative time reads as unformed, and
        // anything past 40 s reads as fully formed.
        double t = Math.Clamp(seconds / RingFormSeconds, 0d, 1d);
        // The smoothstep curve 3t² - 2t³ has zero slope at both ends, so filaments start moving
        // and settle into place without a jump. At 10 s, t is 0.25 and the blend is 0.156. At 20 s
        // it is exactly 0.5.
        return t * t * (3d - 2d * t);
    }

    // ---- strays ------------------------------------------------------------

    /// <summary>Every stray falls sunward except pod 1, which has come off the end of the row.</summary>
    public static bool Sunward(int pod) => pod != 1;

    /// <summary>
    /// Whether the ship leans from the side that sends the pod home: between
    /// it and the star for a sunward pod, outside it for the other.
    /// </summary>
    public static bool RightSide(int pod, Vec2 podAt, Vec2 ship, Vec2 garden)
    {
        // The offset from the pod to the ship. Its sign against the push direction below decides
        // the side.
        Vec2 toShip = ship - podAt;
        // Vec2.Zero stands for the star here, so a sunward pod is pushed from the side between it
        // and the origin. For the other pod the push comes from beyond it, on the line running out
        // from the garden through the pod.
        Vec2 pushFrom = Sunward(pod) ? Vec2.Zero - podAt : podAt - garden;
        // A positive dot product means the ship is on the pushing side. Pod at (100, 0) and ship
        // at (50, 0): toShip is (-50, 0), pushFrom is (-100, 0), so the product is 5000 and the
        // answer is true. A ship square to that line, or sitting exactly on the pod, gives zero
        // and counts as the wrong side.
        return toShip.X * pushFrom.X + toShip.Y * pushFrom.Y > 0d;
    }

    /// <summary>A bearing, not an address: the very system the line started in, by design (brief 089).</summary>
    public static string HookText(string system) =>
        "Your scanner logs a tick off " + system + ": one beat, then nothing for longer than the pass can wait. Round the same point something large is moving at the pace of a walk, in a circle. It is not feeding. The log has no word for that.";

    // ---------------------------------------------------------------------

    private static readonly StepRules Walks = new(
        NoFire: false, SilentUnder: 0d, KeepCargo: false, DeadlineMinutes: 0d,
        Tolerance: 0d, RipenMinutes: 0d, AtTide: false,
        ReopenMinutes: 0d, RestartLine: true);

    /// <summary>
    /// The loop's .cs literal, built whole (88). The scenarios own every
    /// digit and every word; this file owns nothing else except the
    /// constants above.
    /// </summary>
    public static readonly StoryLineDef Line = new(
        Id: LineId,
        Name: "The Wake Garden",
        People: "independent",
        Who: StoryWho.AnyPlayer,
        Tier: 3,
        MinLevel: StandingLevel.Known,
        false,
        TimeSpan.Zero,
        Steps:
        [
            new StoryStepDef(
                1, "", "The Tick",
                "Something at {garden} beats about as often as a mountain does. Hold within 3 km of it for thirty seconds and resolve what you are looking at. There is no hurry. There has never been.",
                StoryVerb.Scan, Garden, TickSeconds, 60d, 8000L,
                null, null, GardenTarget, Walks, null, null,
                [new StoryScene("Pods. Shells the size of small moons, thin enough to read through, in rows that were straight before anything had hands. There is something in each one and it is not asleep. {crew}: 'Who looks after this?' Then the first of the herd comes round.", null)],
                null),

            new StoryStepDef(
                2, "", "Walking Pace",
                "Come within 3 km of the herd's circle and stay there under 60 m/s for forty seconds. Do not fire, and do not hurry. Over the limit inside 4 km, they turn.",
                StoryVerb.Visit, Garden, 40d, 60d, 8000L,
                null, null, LaneTarget, Walks, null, null,
                [new StoryScene("A ribbed thing as long as a frigate goes past your bow, turns every filament on you, holds them there, and goes on. There is a space in the line now. {keeper}: 'That is a lane. Walk in it. They have no idea who you are.'", null)],
                null),

            new StoryStepDef(
                3, "", "Strays",
                "Three pods have come off the rows, and {keeper}'s drive died a long time ago. Each one needs a push from the right side. Come close, under 60 m/s, and lean for fifteen seconds. No guns. Nothing here is your enemy.",
                StoryVerb.Visit, Garden, 3d, 90d, 12000L,
                null, null, StrayTarget, Walks, null, null,
                [new StoryScene("{keeper}: 'That is the three. I used to do it with a tug. Before you ask what it is for: I have no idea. I came for a week, on a survey. I have been asked to leave by nobody at all.'", null)],
                null),

            new StoryStepDef(
                4, "", "A Minute",
                "There is nothing else to do for a minute. Stay in the system. {keeper}: 'Cut your plant if you want to hear it. There is nothing to hear. That is what you came for, you just had not been told.'",
                StoryVerb.Stay, Garden, 60d, 30d, 6000L,
                null, null, null, Walks, null, null,
                [new StoryScene("Nobody speaks for a minute. {crew} sleeps sitting up, for the first time since you have known them, and wakes up looking old. Whoever aboard was hurt is not hurt now, which nobody here did, and which nobody thinks to log.", null)],
                null),

            new StoryStepDef(
                5, "", "Take One",
                "One pod in the near row has split. Come within 3 km, under 60 m/s. {keeper}: 'One. It is on no sign and there is nobody to stop you. I am only telling you what I saw happen to the last one.'",
                StoryVerb.Visit, Garden, 1d, 60d, 12000L,
                null, null, HarvestTarget, null, null, null, null, null)
            {
                Alts =
                [
                    new StoryAlt(
                        Garden, "Take Two", StoryVerb.Visit, 1d, 12000L, HarvestTarget, 0L, FlagGreedy,
                        "You cut the second one open while the first is still in your lock. Nothing stops you. Grey goes out along the row from where you cut it, at about the speed of a person walking. {keeper} does not say anything at all.",
                        null, null, null, null),
                ],
                Scenes =
                [
                    new StoryScene("One pod. You take the kernel and leave the shell. Nothing thanks you. {keeper}: 'There will be another by tomorrow. You can have that too. Not the seed, there are not many of those. Just what is in it.'", null),
                ],
            },

            new StoryStepDef(
                6, "", "The Next Row",
                "The circle is not quite a circle. {keeper} has it plotted, thirty-one years of it: a bearing. Follow it to {nextvault}, hold within 3 km of what is there for forty seconds, and put the line on a chart.",
                StoryVerb.Scan, Next, 40d, 180d, 8000L,
                null, null, NextTarget, null, null, null,
                [new StoryScene("Another vault, sealed and cold, and no herd. A wide empty track runs round it where something walked until it stopped. The bearing goes on from here. {crew}: 'How many of these are there?' There were always more than anyone was going to need.", null)],
                null),

            new StoryStepDef(
                7, "", "The Long Wait",
                "The vault at {garden} does not open for being asked. Come back on three different days. {keeper}: 'It is not testing you. It has not noticed you. You are just going to have to be here when it does.'",
                StoryVerb.Visit, Garden, 3d, 60d, 14000L,
                null, null, WaitTarget, null, null, null, null, null),

            new StoryStepDef(
                8, "", "What You Leave",
                "The petals you read have come down in the gap. Anyone who has stood there may cut something in the dust. Pictures only. Come within 3 km of the ring and leave what you have to leave.",
                StoryVerb.Visit, Garden, 1d, 60d, 8000L,
                null, null, MessageTarget, null, null, null,
                [
                    new StoryScene("{keeper}: 'Gardener. That is what they will put on you. You pulled two kernels out of a funeral and read the card.' Something grey-green has started in your seams, in a lattice. It does not scrape off. It is not growing. It has only stopped dying.", FlagGreedy),
                    new StoryScene("{keeper}: 'Gardener. That is what they will put on you. You pulled some weeds and went to a funeral.' Something grey-green has started in your seams, in a lattice. It does not scrape off. {crew} has stopped trying.", null),
                ],
                [Overlay, Title]),
        ]);
}
