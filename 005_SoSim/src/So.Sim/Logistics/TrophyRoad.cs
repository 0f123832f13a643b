/*
 * Holds the fixed data and small rules of a seven-step story line: place ids, targets, record
 * flags, reward ids, text templates, and the StoryLineDef that strings the steps together. Steps
 * one to six share one StepRules value. Step six branches into three outcomes through its own
 * scene and two StoryAlt entries. Step seven lists its closing scenes keyed by the flags those
 * outcomes name. Text templates carry brace tokens such as {hunter} and {crew}, and the class
 * never fills them itself. The helpers at the end read only their arguments and constants: a
 * hunter name by seed, a hunter hull by tier, the Hall line reached for a progress value, and the
 * marked, broken and duel-ground tests.
 */
using So.Sim.Social;
using So.Sim.World;

namespace So.Sim.Logistics;

/// <summary>
/// The Trophy Road: a seven-step story line. A Glint hunter marks the
/// player with a buoy, speaks to them in colours and runs them across three
/// jumps. It then shows them its Hall and meets them at a nameplate rigged
/// on a wreck. The duel there ends one of three ways: hang it, count it or
/// be taken. The road closes at Bonfire, where the beam tints are granted.
/// </summary>
public static class TrophyRoad
{
    /// <summary>
    /// Passed as the first argument of Line below, so it is the id the whole definition is
    /// registered under.
    /// </summary>
    public const string LineId = "trophy_road";

    /// <summary>
    /// Passed to Line as its quest line number; the place ids and HunterKey below carry the same 3
    /// in their q3 prefix.
    /// </summary>
    public const int QuestLine = 3;

    /// <summary>
    /// Steps one and two both happen at BuoyPlace, steps four and five at HallPlace, and step six
    /// and both of its alts at FieldPlace.
    /// </summary>
    public const string BuoyPlace = "q3buoy";
    public const string RunPlace = "q3run";
    public const string HallPlace = "q3hall";
    public const string PortPlace = "q3port";
    /// <summary>
    /// Only fields whose Kind is Gas or Eddy pass DuelGround at the end of the class; every other
    /// kind returns false.
    /// </summary>
    public const string FieldPlace = "q3field";
    public const string BonfirePlace = "q3bonfire";

    /// <summary>Every place the road uses.</summary>
    public static readonly IReadOnlyList<string> Places = new[]
    {
        BuoyPlace, RunPlace, HallPlace, PortPlace, FieldPlace, BonfirePlace,
    };

    /// <summary>
    /// Steps one and two share BuoyTarget, and step six and both of its alts share DuelTarget. Step
    /// seven sets no target, since its verb is Dock.
    /// </summary>
    public const string BuoyTarget = "trophybuoy";
    public const string RunTarget = "trophyrun";
    public const string HallTarget = "trophyhall";
    public const string DuelTarget = "trophyduel";
    public const string PlateTarget = "name plate";

    /// <summary>The beam tints granted at the end of the road.</summary>
    public const string BeamGold = "enc.beam.challenge_gold";
    /// <summary>
    /// Step seven grants both tints together with Overlay in one Grants array. None of its scenes
    /// or flags change that grant, so every finished road gives both.
    /// </summary>
    public const string BeamGreen = "enc.beam.hunter_green";

    /// <summary>
    /// Granted only by step seven, next to the two beam tints.
    /// </summary>
    public const string Overlay = "enc.overlay.hunter_tally";
    public const string Emblem = "enc.emblem.trophy_hook";
    /// <summary>
    /// Granted only by the Be Taken alt of step six.
    /// </summary>
    public const string TitleTrophy = "enc.title.trophy";
    /// <summary>
    /// Granted both by step six itself (hang it) and by its Count It alt, so two of the three duel
    /// outcomes carry this title.
    /// </summary>
    public const string TitleTaker = "enc.title.hall_taker";

    public const string Spotter = "core:module/glint_spotter_s";

    /// <summary>The step numbers, then the three ways the duel can end.</summary>
    public const int Mark = 1, Colours = 2, Run = 3, Hall = 4,
        Plate = 5, Duel = 6, Ceremony = 7, Spare = 0, Kill = 1, Taken = 2;

    public const int HookJumps = 4;

    /// <summary>The hull kills that mark the player in place of an Ossari
    /// kill.</summary>
    public const int MarkKills = 5;

    /// <summary>
    /// Passed to step two in the same argument slot that step three fills with RunJumps and step
    /// four with a plain 80.
    /// </summary>
    public const double ColoursSeconds = 30;

    /// <summary>Seconds per line of the Hall's reading.</summary>
    public const double HallLineSeconds = 10;

    /// <summary>
    /// A double because it fills that same numeric step slot. CountWord at the end works on an int
    /// jumpsLeft. It returns One. for 1 and Two. for 2, and for any other value, 3 and 0 included,
    /// it falls back to the {ship}. token.
    /// </summary>
    public const double RunJumps = 3;

    /// <summary>The hull fraction at or below which a hull with no armour
    /// left counts as broken.</summary>
    public const double BrokenHull = 0.5;

    public const double DecoySeconds = 20;
    public const double SpareSeconds = 30;

    public const long TakenSeconds = 600;

    public const long TakenCountSeconds = 120;

    public const double CaughtPay = 0.25;

    public const double ReleasedHull = 0.25;

    /// <summary>Days for the eighth hook to read empty again after a walk.</summary>
    public const double ReopenDays = 7;

    /// <summary>
    /// Matches the eight entries of RackLines and the literal cap of 8 in LineAt. Those three are
    /// not tied in code, so a change to one must be made to all.
    /// </summary>
    public const int RackCount = 8;

    /// <summary>Record flags the road sets and reads.</summary>
    public const string FlagCaught = "enc.trophy.caught";
    /// <summary>
    /// FlagKilled is passed by the Count It alt and keys the first closing scene of step seven.
    /// FlagCaught keys the first scene of step three.
    /// </summary>
    public const string FlagKilled = "enc.trophy.killed";
    /// <summary>
    /// Passed by the Be Taken alt and keys the second closing scene of step seven.
    /// </summary>
    public const string FlagTaken = "enc.trophy.taken";
    /// <summary>
    /// Marked at the end tests killedOssari or hullKills at least need, which defaults to
    /// MarkKills. With no Ossari kill, 4 hull kills gives false and 5 gives true; an Ossari kill
    /// gives true even at 0.
    /// </summary>
    public const string FlagMarked = "enc.trophy.marked";

    /// <summary>Record key prefixes.</summary>
    public const string SiteKey = "enc.trophy.site.";

    /// <summary>
    /// Like SiteKey, these end in a dot so that they act as prefixes for a key suffix.
    /// </summary>
    public const string BuoyKey = "enc.trophy.buoy.";
    public const string HangingKey = "enc.trophy.hanging.";

    public const string HunterKey = "q3_hunter";
    /// <summary>
    /// Used as the faction id in the standing changes of step six: -150 on Count It and +60 on Be
    /// Taken.
    /// </summary>
    public const string GlintPeople = "glints";
    public const string BuoyModel = "glints_02_scout";
    /// <summary>
    /// The hunter's own duel hull comes from MasterModel instead. Tier 2 or lower, negatives
    /// included, gives glints_05_gunship, tier 3 the frigate, and 4 or more the destroyer.
    /// </summary>
    public const string BoatModel = "glints_01_light";
    /// <summary>
    /// Seven models for seven hooks. The eighth hook is the player's own hull, as the last
    /// RackLines entry says.
    /// </summary>
    public static readonly string[] RackModels =
    {
        "organic_56_hive_cruiser", "sol_05_gunship", "ai_05_gunship",
        "organic_53_lamprey_frigate", "sol_07_medium", "hush_05_gunship",
        "organic_51_mandible_gunship",
    };

    /// <summary>The hunters' names, picked per seed by HunterOf.</summary>
    public static readonly string[] Hunters =
    {
        "Twice Red", "Ochre Ochre Black", "Green Over Gold", "Three Greys",
        "Gold Gold Red", "Blue Under Red", "Black Then Gold", "Red Ochre Red",
    };

    /// <summary>
    /// The {hunter}, {ship} and {tally} tokens stay literal here. HookText at the end differs: it
    /// puts the hunter name straight into the string. Names for {hunter} can come from HunterOf,
    /// which takes seed modulo the eight Hunters, so seed 10 gives index 2, Green Over Gold.
    /// </summary>
    public const string CountText =
        "Open channel, in colour, rendered by every translator in the "
            + "system: {hunter} counts {ship}. {tally}";

    public const string BuoyBrokenText =
        "The buoy comes apart. Another one lights in the same place. "
            + "{hunter}, in colour: 'Clumsy [...] whole. A hull is "
            + "worth [...] whole.' The number has not changed.";

    /// <summary>
    /// {crew} is another token left for the caller, as in the step scenes.
    /// </summary>
    public const string CacheText =
        "A fast boat drops in behind you, and a cache lamp lights on your "
            + "plot. It is exactly as far off your line as you can afford. "
            + "{crew} wants to know who told them that.";

    public const string CaughtText =
        "The boat stops firing the second your armour is gone and comes "
            + "alongside. A cutting arm takes your emblem off the plate, "
            + "cleanly, with the paint round it. It leaves. {crew}: 'That's "
            + "all it took. Why's that all it took?'";

    /// <summary>
    /// {hall} is the same token that steps four and five use for the Hall's place in their texts.
    /// </summary>
    public const string BearingText =
        "The last cache is empty but for a chart, cut by hand, one bearing "
            + "on it: {hall}. Nobody has ever held this chart who was meant "
            + "to do anything but come.";

    /// <summary>
    /// LineAt turns a progress value into a 1-based line number for this list. It returns 0 below
    /// progress 1, and after that (progress - 1) / HallLineSeconds, truncated, plus one, capped at
    /// 8. Progress 25 gives 24 / 10 = 2, plus 1 = 3. Step four's amount of 80 passes the cap: from
    /// progress 71 on, 70 / 10 + 1 = 8.
    /// </summary>
    public static readonly string[] RackLines =
    {
        "One. An Ossari elder on hooks. Fresh paint, this week's. Under it "
            + "the hull has grown back again, and it is still trying to "
            + "taste the frame.",
        "Two. A Navy gunship with her lamps lit. Someone changes the "
            + "batteries. Her crew pods are gone, opened from outside, "
            + "stacked and numbered by the door.",
        "Three. A Calcine lattice, one cold eye. It has asked the same "
            + "question at the same interval since it was hung. Nothing "
            + "here answers.",
        "Four. Ossari, young. Whoever took it took it cleanly, and the "
            + "Hall's colour for that hangs on a plate under it.",
        "Five. A freighter. Nobody fights for a freighter. It hangs here "
            + "because its pilot would not stop running for eleven days. "
            + "The plate says so, in full.",
        "Six. Hush, matte, hard to look at. The hook goes through the one "
            + "place a cloak does not work. Someone found that place and "
            + "wrote it on the plate.",
        "Seven. Ossari. The wall is dim behind this one. It was taken by "
            + "the hunter's mother, who is dead now, at nine, which is old.",
        "Eight. The hull on the eighth hook is yours: your model, your "
            + "scoring, cut by hand from what the buoy saw. The plate "
            + "reads {ship}, and under it, {tally}. There is a gap in the "
            + "paint where you go.",
    };

    public const string EmblemBackText =
        "Your emblem is on the eighth hook with a Glint cutting hook through "
            + "its centre. {hunter}: 'Returned. Nobody takes [...] from a "
            + "hull they are not finished with.' You can wear it. It will "
            + "always show the hole.";

    /// <summary>
    /// ArrivesText, ReadText, DownText, BrokeText and StolenText are the duel's narration, all
    /// keyed on the {hunter} token. None of the step definitions below refers to them directly.
    /// </summary>
    public const string ArrivesText =
        "{hunter} comes in slow through the drag and stops at the wreck with "
            + "your name on it. Its panels go over the plate colour by "
            + "colour. It is reading. You will not have this long again.";

    public const string ReadText =
        "The colours stop. {hunter}, on the open channel, in no hurry at "
            + "all: 'Read. Now [...] you.'";

    public const string DownText =
        "{hunter} goes dark and drifts. Its skin comes up slow, a small "
            + "white. You know that one now: count me or hang me. Hold your "
            + "fire and it hangs. Fire and it is counted.";

    /// <summary>
    /// Broken at the end needs both no armour and hull at or below BrokenHull of its maximum.
    /// Armour 0 and hull 40 of 100 gives true, since 40 &lt;= 50. Any armour above 0 gives false
    /// whatever the hull.
    /// </summary>
    public const string BrokeText =
        "{hunter}, on the open channel: 'Broken. A waste, and you [...] "
            + "wasted it. Mend. Come back. The hook keeps.'";

    public const string StolenText =
        "{hunter} comes apart under guns that are not yours. Nobody counts "
            + "it. The plate stays bare, and on the open channel a voice "
            + "you know says only: 'Not yours to give. Come back to the "
            + "wreck. I will read you again.'";

    /// <summary>
    /// Five lines, told in list order, with HangingCount as the closing line that follows them.
    /// </summary>
    public static readonly string[] HangingLines =
    {
        "You come round with no thrust and no guns. Hooks in your "
            + "hardpoints. Your hull is the eighth. It takes the ship, not "
            + "the pilot, and nobody has told you what that means for the "
            + "pilot.",
        "{hunter} reads your kills to the wall, one at a time, in order, "
            + "with the ship names where it has them. It has all of them.",
        "They are painting you. You can hear it through the hull: a soft "
            + "dry drag, in strokes, along the plating. {crew} has stopped "
            + "trying the comm.",
        "Something on the wall answers in pale green and the whole Hall "
            + "changes colour after it. You have been judged. You will not "
            + "be told how.",
        "{hunter}, close enough to feel in the seal: 'Two years. I have "
            + "two years. You are the last I will [...] take for the wall. "
            + "Hold still. It is nearly done.'",
    };

    /// <summary>
    /// Eight of eight matches the seven RackModels plus the player's hull.
    /// </summary>
    public const string HangingCount = "Hung. Eight of eight.";

    /// <summary>
    /// {days} is left as a token here. ReopenDays holds the seven-day value as a double, so the
    /// caller chooses how it is written.
    /// </summary>
    public const string WalkedText =
        "You stop answering. The buoys go dark along the whole road. "
            + "{hunter} does not hunt what will not run. The eighth hook "
            + "stays empty for {days} days, and then someone starts counting "
            + "you again.";

    /// <summary>The rules shared by the first six steps.</summary>
    private static readonly StepRules Walks = new(
        false, 0, false, 0, 0, 0, false,
        10080, true);

    /// <summary>
    /// Steps are numbered 1 to 7 in list order, matching the Mark to Ceremony constants. Every step
    /// gets the Walks rules except step seven, which passes Rules as null. Where a step has more
    /// than one scene, the flag-keyed scenes are listed before the unkeyed one: step three has one
    /// of each, and step seven has two keyed scenes and one without a key.
    /// </summary>
    public static readonly StoryLineDef Line = new(
        LineId,
        "The Trophy Road",
        "organic",
        StoryWho.Entity,
        QuestLine,
        StandingLevel.Known,
        false,
        TimeSpan.Zero,
        new[]
        {
            // ---------------- Step 1: your call sign -------------
            new StoryStepDef(
                1,
                "",
                "Your Call Sign",
                "The buoy at {buoy} is armed and it has your name. Disable it. Do not "
                    + "break it. A hunter reads what a hull does to a thing it could "
                    + "have killed.",
                StoryVerb.Disable,
                BuoyPlace,
                1,
                240,
                6000,
                null,
                null,
                Target: BuoyTarget,
                Rules: Walks,
                Scenes: new[]
                {
                    new StoryScene(
                        "The buoy goes dark at six percent and stays that way, held "
                            + "there by something on the inside. {crew}: 'It let you. "
                            + "It wanted to see if you'd stop.'"),
                }),

            // ---------------- Step 2: colours --------------------
            new StoryStepDef(
                2,
                "",
                "Colours",
                "The dead buoy's lamps have come back on, and they are speaking. Hold "
                    + "within 3 km and let your translator take what it can. It will "
                    + "not take much.",
                StoryVerb.Observe,
                BuoyPlace,
                ColoursSeconds,
                60,
                6000,
                null,
                null,
                Target: BuoyTarget,
                Rules: Walks,
                Scenes: new[]
                {
                    new StoryScene(
                        "The pidgin gets a third: '{hunter} [...] Greetings. You are "
                            + "well made. I have a Hall, [...] one hook, two years to "
                            + "fill it. You may run. It is better [...] if you run. "
                            + "Please begin.' Then, in plain lettering: 'Thank you.'"),
                }),

            // ---------------- Step 3: three jumps ----------------
            new StoryStepDef(
                3,
                "",
                "Three Jumps",
                "Run. Any three jumps, any direction. A fast boat waits at every "
                    + "arrival and a cache lamp burns off your line. It stops when "
                    + "your armour is gone: it wants the hull whole.",
                StoryVerb.Disable,
                RunPlace,
                RunJumps,
                40,
                16000,
                null,
                null,
                Target: RunTarget,
                Rules: Walks,
                Scenes: new[]
                {
                    new StoryScene(
                        "There is a clean bright square on the plate where your "
                            + "emblem was. {crew} keeps looking at it on the feed. "
                            + "The chart it left is still warm. Nobody says "
                            + "anything about the bearing, and you set course for "
                            + "it.", FlagCaught),
                    new StoryScene(
                        "Three jumps and it never touched you. That was not an "
                            + "accident, and you both know it. The boat turns over "
                            + "and goes home in no hurry, its skin lit the buoy's "
                            + "colour for well made."),
                }),

            // ---------------- Step 4: the Hall -------------------
            new StoryStepDef(
                4,
                "",
                "The Hall",
                "The Hall at {hall} is on no chart but yours. Hold within 3 km of "
                    + "the rack and read it. It will tell you the count.",
                StoryVerb.Observe,
                HallPlace,
                80,
                240,
                10000,
                null,
                null,
                Target: HallTarget,
                Rules: Walks,
                Scenes: new[]
                {
                    new StoryScene(
                        "Nothing fires on you. A hundred small panels in the dark "
                            + "go one colour for a moment. It is not hostile, which "
                            + "is worse. It is how you look at something in a shop. "
                            + "{crew}: 'Can we leave?' You can. Think about that."),
                }),

            // ---------------- Step 5: your name on a plate -------
            new StoryStepDef(
                5,
                "",
                "Your Name on a Plate",
                "It stops to read hulls. Cut the nameplate off the eighth hull at "
                    + "{hall} and take it to the yard at {port}. Rigged on a wreck in "
                    + "the drag of {field}, a hunter will stop for it.",
                StoryVerb.Salvage,
                HallPlace,
                1,
                240,
                8000,
                null,
                null,
                Target: PlateTarget,
                Rules: Walks,
                Scenes: new[]
                {
                    new StoryScene(
                        "The yard rigs it to a stripped frame and sets a beacon "
                            + "running your call sign. The rigger asks what it's "
                            + "for, looks at the cut on the back of the plate, and "
                            + "takes half what he quoted. He wants it out of his "
                            + "yard."),
                }),

            // ---------------- Step 6: at the plate ---------------
            // Three outcomes, each with its own standing and title: hang
            // it, count it, or be taken.
            new StoryStepDef(
                6,
                "",
                "Hang It",
                "It is coming to the plate in {field}. The drag takes its speed, "
                    + "and speed is what it has. Disable it, then hold your fire "
                    + "until it stops asking. The price of mercy is that it lives.",
                StoryVerb.Disable,
                FieldPlace,
                1,
                240,
                20000,
                null,
                null,
                Target: DuelTarget,
                Rules: Walks,
                Grants: new[] { TitleTaker })
            {
                // Both alts work on the same place, verb, target and amount as the step, and each
                // passes a flag for step seven's scenes to key on. Count It passes FlagKilled,
                // adds 100 organic standing, takes 150 Glint standing and grants TitleTaker. Be
                // Taken passes FlagTaken, adds 60 Glint standing and grants TitleTrophy. The
                // step's own scene passes a null flag, and its text tells the hang ending.
                Alts = new[]
                {
                    new StoryAlt(
                        FieldPlace,
                        "Count It",
                        StoryVerb.Disable,
                        1,
                        30000,
                        DuelTarget,
                        0,
                        FlagKilled,
                        Scene:
                            "The hull splits and the water in it boils for "
                                + "longer than you would think. A dark shape turns "
                                + "slowly in a cloud of ice. Two years, it said. "
                                + "The colour goes out on every band, one panel at "
                                + "a time.",
                        Standing: new[]
                        {
                            new StandingDelta("organic", 100),
                            new StandingDelta(GlintPeople, -150),
                        },
                        Grants: new[] { TitleTaker }),
                    new StoryAlt(
                        FieldPlace,
                        "Be Taken",
                        StoryVerb.Disable,
                        1,
                        8000,
                        DuelTarget,
                        0,
                        FlagTaken,
                        Scene:
                            "The hooks let go. Nothing is missing. Your hull "
                                + "is painted end to end in colours you cannot "
                                + "read. {hunter}: 'Counted. Go. You are mine "
                                + "wherever you fly, and I will be dead soon, and "
                                + "that will not change it.'",
                        Standing: new[]
                        {
                            new StandingDelta(GlintPeople, 60),
                        },
                        Grants: new[] { TitleTrophy }),
                },
                Scenes = new[]
                {
                    new StoryScene(
                        "It hangs there, running a small white, until the panels "
                            + "steady. {hunter}: 'You could [...]. You did not. I "
                            + "will have to tell them that, for two years.' It "
                            + "sounds like the worse end of the trade. It may be.",
                        null),
                },
            },

            // ---------------- Step 7: the Hall counts ------------
            new StoryStepDef(
                7,
                "",
                "The Colours Change",
                "Bonfire keeps the count. Dock at {bonfire}, where the "
                    + "hulls hang round a blue-white star. Do not count aloud. "
                    + "They will read you in.",
                StoryVerb.Dock,
                BonfirePlace,
                1,
                240,
                12000,
                null,
                null,
                Rules: null,
                Scenes: new[]
                {
                    new StoryScene(
                        "The racks go dark as you dock. A very old Glint "
                            + "is carried to the lock, and it reads you, and "
                            + "states one colour. Your lasers fire gold now, "
                            + "or green. A tally is scratched down your hull. "
                            + "Every kill will add to it.",
                        FlagKilled),
                    new StoryScene(
                        "At the lock they read your paint and go quiet. "
                            + "Someone repaints a hand's width and steps back. "
                            + "Your lasers fire gold now, or green. You are on "
                            + "the list at Bonfire, under a family's name. You do "
                            + "not ask whose hull it is now.", FlagTaken),
                    new StoryScene(
                        "The racks dim as you dock. An old Glint reads "
                            + "you, then says it twice: a hunter alive, a hook "
                            + "in its Hall with your name, empty for good. Your "
                            + "lasers fire gold now, or green. A tally is "
                            + "scratched down your hull. Every kill adds to it.")
                },
                Grants: new[] { BeamGold, BeamGreen, Overlay })
        });

    /// <summary>The fields a duel can be fought in.</summary>
    public static bool DuelGround(World.SpaceField f) =>
        f.Kind is World.FieldKind.Gas or World.FieldKind.Eddy;

    /// <summary>The hunter's hull model for the player's tier.</summary>
    public static string MasterModel(int tier) => tier switch
    {
        _ when tier <= 2 => "glints_05_gunship",
        3 => "glints_10_frigate",
        _ => "glints_11_destroyer",
    };

    /// <summary>The hunter's name for a seed.</summary>
    public static string HunterOf(ulong seed) =>
        Hunters[seed % (ulong)Hunters.Length];

    /// <summary>
    /// Whether the player is marked: either they killed an Ossari or they
    /// have at least the needed number of hull kills.
    /// </summary>
    public static bool Marked(
        bool killedOssari, int hullKills, int need = MarkKills) =>
        killedOssari || hullKills >= need;

    /// <summary>
    /// Broken means no armour left and the hull at or below half its
    /// maximum.
    /// </summary>
    public static bool Broken(double armour, double hull, double hullMax) =>
        armour <= 0 && hull <= hullMax * BrokenHull;

    /// <summary>
    /// The Hall line reached for the given progress. It is zero before the
    /// first second, then one more line for each HallLineSeconds, capped
    /// at eight.
    /// </summary>
    public static int LineAt(double progress) =>
        progress < 1 ? 0 : Math.Min(8, (int)((progress - 1) / HallLineSeconds) + 1);

    /// <summary>The count word for the jumps left.</summary>
    public static string CountWord(int jumpsLeft) => jumpsLeft switch
    {
        1 => "One.",
        2 => "Two.",
        _ => "{ship}.",
    };

    /// <summary>The hook's text, naming the hunter.</summary>
    public static string HookText(string hunter) =>
        "A buoy on your way in, on no list. It flashes in colour, slowly, "
            + "for a slow reader: " + hunter + ". Then your call sign, in "
            + "plain lettering, and a number. Three.";
}
