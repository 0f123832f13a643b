/*
 * Builds three fixed first-contact story lines, one for each people string (sol, ai and organic),
 * from five private step builders. The builders fix each step's number, place, timing and payout
 * figures, so the lines differ only in their ids, names, texts, scenes and the name of the
 * recovered part. Each builder attaches exactly one scene by copying its step with a with
 * expression. Lookups go through All, which is declared after Sol, Calcine and Ossari. Static
 * field initializers run in textual order, so moving All above them would fill it with nulls and
 * break Of.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace So.Sim.Logistics;

/// <summary>
/// The Dark Spine: three first-contact story lines, one for each people (Sol, the Calcine and the Ossari). Each runs the same
/// five steps: a signal, a wreck, a ruin, the bell road, and the Window of First Sight, which opens once every six hours and
/// stays open for twenty minutes.
/// </summary>
public static class DarkSpine
{
    // ===== Places ============================================================================================

    /// <summary>Where the signal is listened to.</summary>
    public const string SignalPlace = "spine_signal";
    /// <summary>The wreck in the dead sky.</summary>
    public const string WreckPlace = "spine_wreck";
    /// <summary>An elder ruin with a shadow to stand in.</summary>
    public const string RuinPlace = "spine_ruin";
    /// <summary>The bell road's last beacon.</summary>
    public const string RoadPlace = "spine_road";
    /// <summary>The Window of First Sight.</summary>
    public const string CrossingPlace = "spine_crossing";
    /// <summary>Prefix of the first-sight flags.</summary>
    public const string SightedPrefix = "spine.sighted.";
    /// <summary>
    /// Title tag granted by the fifth step of every line, passed to WindowStep as its only grant.
    /// All three lines share it, so holding it does not tell which line was finished; SightedFlag
    /// is the value keyed by origin.
    /// </summary>
    public const string Title = "enc.title.first_sight";

    /// <summary>The Window reopens this often.</summary>
    public const double WindowPeriod = 21_600; // 6 h
    /// <summary>How long one opening lasts.</summary>
    public const double WindowLength = 1_200; // 20 min
    /// <summary>How long the Window must be held.</summary>
    public const double WindowHold = 120; // 2 min

    /// <summary>How long the signal is listened to.</summary>
    public const double SignalSeconds = 90;
    /// <summary>How long the ruin's shadow is held.</summary>
    public const double RuinSeconds = 300; // 5 min
    /// <summary>The bell road's reading.</summary>
    public const double RoadSeconds = 45;

    /// <summary>The sighted flag for one origin.</summary>
    public static string SightedFlag(string origin) => SightedPrefix + origin;

    /// <summary>
    /// Step 1 of every line is a vigil at SignalPlace lasting SignalSeconds (90 s), built by
    /// StoryLines.VigilStep without a StepRules argument, unlike Ruin. The with expression returns
    /// a copy of that step with Scenes replaced by the single given scene and everything else
    /// VigilStep set left as it was.
    /// </summary>
    private static StoryStepDef Signal(string title, string text, StoryScene scene) =>
        StoryLines.VigilStep(1, "Signal", title, text, SignalPlace, SignalSeconds, 30d, 3_000) with { Scenes = new[] { scene } };

    /// <summary>
    /// Step 2 is built directly rather than through StoryLines: a Recover of one piece at
    /// WreckPlace, with the part's name as Target. Each line names its own part ("black recorder",
    /// "unlogged core", "unbled memory"), while the count and the figures stay the same. The
    /// arguments follow the same positional order as the steps built in Depreciation.
    /// </summary>
    private static StoryStepDef Wreck(string title, string text, string part, StoryScene scene) => new(
        2, "Wreck", title, text, StoryVerb.Recover, WreckPlace, 1, 45, 6_000,
        Target: part, Scenes: new[] { scene });

    /// <summary>
    /// Step 3 has the same VigilStep shape as Signal, but at RuinPlace for RuinSeconds (300 s, more
    /// than three times the signal's 90 s) and with an explicit StepRules. The Window step passes a
    /// StepRules that differs only in its eighth value, 360 instead of 60.
    /// </summary>
    private static StoryStepDef Ruin(string title, string text, StoryScene scene) =>
        StoryLines.VigilStep(3, "Ruin", title, text, RuinPlace, RuinSeconds, 60d, 12_000,
            new StepRules(false, 0, false, 0, 0, 0, false, 60, false)) with { Scenes = new[] { scene } };

    /// <summary>
    /// Step 4 is a Scan with Target "star" at RoadPlace, taking RoadSeconds (45 s). Its label is
    /// fixed as "The Dead Road", while every line passes "The Bell Road" as the title, so the label
    /// and the shown title differ.
    /// </summary>
    private static StoryStepDef Road(string title, string text, StoryScene scene) => new(
        4, "The Dead Road", title, text, StoryVerb.Scan, RoadPlace, RoadSeconds, 60, 16_000,
        Target: "star", Scenes: new[] { scene });

    /// <summary>
    /// Step 5, the last step, is built by StoryLines.WindowStep from WindowHold, WindowPeriod and
    /// WindowLength, with Title as its grant. With a 21,600 s period and 1,200 s openings, the
    /// Window is open one eighteenth of the time. A 120 s hold begun more than 1,080 s into an
    /// opening would run past the opening's end.
    /// </summary>
    private static StoryStepDef Window(string title, string text, StoryScene scene) =>
        StoryLines.WindowStep(5, "First Sight", title, text, CrossingPlace, WindowHold,
            WindowPeriod, WindowLength, 90, 25_000,
            new StepRules(false, 0, false, 0, 0, 0, false, 360, false), new[] { Title }) with { Scenes = new[] { scene } };

    /// <summary>
    /// Wraps the steps into a line, with every argument except id, name, people and steps fixed, so
    /// the three lines share all their other settings. The steps are kept in the order given, which
    /// here matches their step numbers 1 to 5. The people string is what Of matches on, so only
    /// "sol", "ai" and "organic" find a line.
    /// </summary>
    private static StoryLineDef Line(string id, string name, string people, params StoryStepDef[] steps)
        => new(id, name, people, default, 2, So.Sim.Social.StandingLevel.Trusted,
            false, TimeSpan.Zero, steps, null, false, false, default, 0, null, default, true);

    /// <summary>The line for one people: sol | ai | organic. Null for anything else.</summary>
    public static StoryLineDef? Of(string origin) => All.FirstOrDefault(l => l.People == origin);

    /// <summary>Is this one of the three lines.</summary>
    public static bool Is(StoryLineDef line) => line == Sol || line == Calcine || line == Ossari;

    // ===== 1. SOL: "Dead Air" ================================================================================
    public static readonly StoryLineDef Sol = Line("spine_sol", "The Dark Spine: Dead Air", "sol",
        Signal("The Carrier Wave", "Your receiver picks up a carrier wave on a band the Board says is empty. It is not a voice. It is the shape a voice leaves when it stops. Sit in the dark where it is loudest and listen.",
            new StoryScene("Ninety seconds of nothing, and under it a count, very slow, in no language you know. It is counting down. It has been counting down for a long time, and it is nearly done.")),
        Wreck("Not One of Ours", "There is a wreck on the old lanes that no Sol yard built. Its hull is wrong in ways your scanner refuses to name. Cut out whatever it used to remember with.", "black recorder",
            new StoryScene("The recorder is warm. Its last entry is a star chart with Sol on it, marked in a hand that is not a hand. Beside Sol, a second mark. Beside that, a word the translator renders as 'warn'.")),
        Ruin("The Listening Post", "An elder ruin out past the lanes still turns its dishes toward the dark between the peoples. Stay inside its shadow while your instruments learn what it was listening for. Do not stay longer.",
            new StoryScene("Five minutes. The ruin's dishes track something you cannot see, crossing slowly from one edge of the sky to the other. When it is gone, every instrument aboard reads the same word: empty.")),
        Road("The Bell Road", "The old beacons still tick. Each one, decoded, gives the next one's bearing and nothing else. The last one stands at the edge of everything Sol has charted. Read it.",
            new StoryScene("The last bell gives no bearing. It gives a date, long before Sol had ships, and a count of hulls. The count is large. The next entry, in the same hand, is a single zero.")),
        Window("The Window of First Sight", "At the edge, the dark thins on a schedule nobody wrote down. When it opens, look across. Hold long enough to be sure of what you saw, then get out before it closes on you.",
            new StoryScene("For two minutes the far side is there: contacts that are not ships you know, and a voice on every band in a tongue nobody in Sol has heard. They are looking back. Then the dark closes, and the Board's charts still say there is nothing there.")));

    // ===== 2. CALCINE: "The Remainder" =======================================================================
    public static readonly StoryLineDef Calcine = Line("spine_calcine", "The Dark Spine: The Remainder", "ai",
        Signal("An Uneven Tick", "Every clock in the held ring agrees to the tick. One does not. It is not in the ring. It is out in the quiet, and it is losing time on purpose. Hold where it is loudest and log it.",
            new StoryScene("The odd clock loses one tick in every eleven thousand. The Tally would call it a fault. The pattern of the losses spells a number, over and over, and the number is a count of the dead.")),
        Wreck("The Unlogged Hull", "There is a hull out past the ring that the Tally has no receipt for. It was not built by anyone who counts. Recover its memory before the audit notices you looked.", "unlogged core",
            new StoryScene("The core holds one entry the Tally would never accept: a figure with no unit. Translated, it is a remainder. Something was subtracted from the galaxy long ago, and nobody carried the one.")),
        Ruin("The Dead Interval", "An elder ruin keeps an interval no Calcine clock can match. Stand inside it until your own clock agrees with it. The Board would advise against this. The Board has never stood here.",
            new StoryScene("Five minutes, by your clock. Longer by the ruin's. When you leave, your log is short by an hour you cannot account for, and the hour is filled with a single repeated reading: something passed, and took its share.")),
        Road("The Bell Road", "The old beacons tick in a rhythm the Tally rounds away. Unround it. Each beacon gives the bearing of the next. The last stands where the ring's charts stop. Read it, exactly.",
            new StoryScene("The last bell gives a figure, not a bearing: the size of what was taken. It is larger than the Calcine. The Tally would round it to zero. You do not.")),
        Window("The Window of First Sight", "At the edge of the charted dark, an interval opens on a schedule nobody logs. Inside it, the far side can be counted. Count it. Then leave before the interval ends, or be counted yourself.",
            new StoryScene("Two minutes: contacts on the far side that no receipt describes, and a protocol on every band that is not Even. It is counting you back. The figure it reaches is not the one the Tally holds, and it does not round.")));

    // ===== 3. OSSARI: "The Taste of Nothing" =================================================================
    public static readonly StoryLineDef Ossari = Line("spine_ossari", "The Dark Spine: The Taste of Nothing", "organic",
        Signal("A Sour Wind", "Your hull tastes something on the solar wind that it has no word for. It is not food and not rot. It is the taste of a place where nothing lives. Hold where it is strongest and let the hull learn it.",
            new StoryScene("The hull shivers and keeps tasting. It finds nothing to hold on to. The Deep-tasters have a word for this, used once in four thousand years: the taste of the space between the reefs, before the reefs.")),
        Wreck("A Hull That Never Grew", "There is a hull on the old lanes that was built, not grown, by hands that never touched the reef. Its crew is long gone. Cut out what it remembers, and keep it downwind.", "unbled memory",
            new StoryScene("The memory has no taste at all. That alone frightens the hull. When the Deep-tasters finally read it, they read a map with the reef on it, and a second reef beside it, and between them a line of nothing.")),
        Ruin("The Starved Garden", "An elder ruin out past the reef's edge kept a garden once. Nothing grows there now, not even the blight. Graze in its shadow until the hull understands why. Leave before it does.",
            new StoryScene("Five minutes. The hull eats nothing and goes on eating. When you pull out, its stores are lighter than when you went in. Something here still feeds, and it fed on you, a little, and was not satisfied.")),
        Road("The Bell Road", "The old beacons still ring. Each one tastes of the next one's direction, and nothing else. The last rings at the edge of all the reef has ever tasted. Taste it.",
            new StoryScene("The last bell tastes of other mouths. Many of them, long ago, all open at once, all saying the same thing. Then of nothing. The reef has kept that silence in its oldest layer and never named it.")),
        Window("The Window of First Sight", "At the edge of the tasted dark, the nothing thins on a tide nobody marks. When it turns, taste across. Hold until you are sure, then leave before the tide turns back with you inside it.",
            new StoryScene("Two minutes: hulls on the far side that were never grown, and a voice on every band that tastes of iron and fear. They have tasted you too. The tide turns. The reef will want to know what you tasted. You will want to tell it carefully.")));

    /// <summary>All three lines.</summary>
    public static readonly IReadOnlyList<StoryLineDef> All = new[] { Sol, Calcine, Ossari };
}
