using System;
using So.Sim.Social;

namespace So.Sim.Logistics;

/// <summary>
/// The Sundered Standard, an independent chapter about a fleet that never surrendered and
/// got a different order instead.
///
/// The hook sits in a system that is reached only after <see cref="HookJumps"/> jumps. The
/// outside steps read the pocket's edge and its archive at the full 12000 units. The inside
/// steps keep to the alignment clock (<see cref="Alignment"/>), which opens every
/// <see cref="PeriodSeconds"/> for <see cref="WindowSeconds"/>.
/// </summary>
public static class SunderedStandard
{
    /// <summary>
    /// Used as the id of Line below. The alignment lookup uses WindowKey, not this id.
    /// </summary>
    public const string LineId = "sundered_standard";
    /// <summary>
    /// Matches the q9 prefix carried by the five anomaly ids.
    /// </summary>
    public const int QuestLine = 9;

    // Five anomalies: outside, the edge and the archive and the fleet itself; inside, the
    // mark and the port behind the volley.
    public const string Edge = "q9edge", Archive = "q9archive", Fleet = "q9fleet",
        Mark = "q9mark", Port = "q9port";
    /// <summary>
    /// Holds all five anomaly ids in declaration order: the three outside ones, then Mark and Port.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlyList<string> Places =
        [Edge, Archive, Fleet, Mark, Port];

    // Drawn targets.
    public const string ShapeTarget = "standardshape", ArchiveTarget = "standardarchive",
        MarkTarget = "standardmark", EntryTarget = "standardentry", BreakTarget = "standardbreak",
        EscortTarget = "standardescorts", BridgeTarget = "standardbridge";

    // Art hooks. The emblem is the Standard on the bulkhead, a cut frame of plate and cloth
    // that is an order and not a flag.
    public const string Overlay = "enc.overlay.warscar",
        Emblem = "enc.emblem.sundered_standard", Title = "enc.title.standard_bearer",
        TitleOrder = "enc.title.last_order";

    // Core tag.
    public const string Core = "core:module/frozen_core_m";

    // Step indices.
    public const int Shape = 1, Latch = 2, TheAlignment = 3, TheOrder = 4, Escorts = 5,
        Decks = 6, Bridge = 7, Out = 8;

    // Step 7's choice: the Standard or the core.
    public const int TakeStandard = 0, TakeCore = 1;

    // Step 4's outcomes: hold the mark or break the line.
    public const int Hold = 0, Break = 1;

    /// <summary>Jumps to the hook. The pocket is reached only by the road, which is the
    /// point of the hook.</summary>
    public const int HookJumps = 6, MinTier = 4;

    // The alignment: every 4 days for 40 minutes, placed per system.
    public const long PeriodSeconds = 345600, WindowSeconds = 2400;

    // A landing timer for the return: what the frozen pilot sees before the controller takes
    // the ship off them.
    public const long ThawSeconds = 30;

    /// <summary>
    /// Alignment hands this key to SceneWindow together with the system id, so both Alignment and
    /// Open read their window through it.
    /// </summary>
    public const string WindowKey = "sundered_standard.8";

    // Timings.
    public const double ReadSeconds = 30, HoldLineSeconds = 45, DeckSeconds = 60,
        EntryMetres = 3500, MarkMetres = 4000, BreakMetres = 1500;
    /// <summary>
    /// EscortCount is the count the Escorts step asks for. EscortsWhenObeyed is one fewer.
    /// </summary>
    public const int EscortCount = 3, EscortsWhenObeyed = 2;
    public const double WakeShare = 0.06;

    /// <summary>Five minutes in is the threshold, not the mark itself.</summary>
    public const long LootSeconds = 300, TightenEverySeconds = 10;
    /// <summary>
    /// Goes with TightenEverySeconds. Each minute past LootSeconds spans six ten-second intervals.
    /// </summary>
    public const double TightenShare = 0.03;

    public const long OrderSeconds = 60;
    public const double OrderHullShare = 0.25;

    /// <summary>The slow water's own pace.</summary>
    public const double BoltSpeed = 40, BoltDamage = 150;
    /// <summary>
    /// With inner below outer, the volley band is 2500 units deep.
    /// </summary>
    public const double VolleyInner = 900, VolleyOuter = 3400;
    public const int BoltTicks = 1200;

    /// <summary>The frozen hulls in the pocket.</summary>
    public const int FrozenHulls = 8;

    // Keys.
    public const string SiteKey = "enc.standard.site.";
    /// <summary>
    /// These are plain flags, used whole rather than as prefixes.
    /// </summary>
    public const string FlagObeyed = "enc.standard.obeyed", FlagInside = "enc.standard.inside";
    public const string BoardKey = "enc.standard.boarded.";
    public const string FlagTightened = "enc.standard.tightened";
    public const string FlagRead = "enc.standard.read";
    public const string ReadingKey = "enc.standard.reading.";

    // Pick flags, one per slot.
    public static string PickFlag(int slot) => PickPrefix + slot;
    /// <summary>
    /// PickFlag appends the slot number, so slot 2 gives "enc.standard.pick.2".
    /// </summary>
    public const string PickPrefix = "enc.standard.pick.";
    /// <summary>
    /// PickFlag(PickRead) gives "enc.standard.pick.2".
    /// </summary>
    public const int PickRead = 2;

    // Return scenes.
    public const string BridgeScene = "standard.bridge",
        BridgeReadScene = "standard.bridge_read";
    public const int DialogAgainSeconds = 120;

    /// <summary>
    /// Standard bearer, record face.
    /// </summary>
    public const uint RecordTextId = 0x51390001;
    /// <summary>
    /// Eight, the same line count that the Bridge step's scene gives for the script on the frame.
    /// </summary>
    public const int InscriptionLines = 8;

    // What was in the pocket: the frozen fleets, each by name, flagship, escort and hulls.
    public static readonly FrozenFleet[] Fleets =
    [
        new("the Line of the Ninth Latch", "ai_13_cruiser", "ai_05_gunship",
            ["ai_05_gunship", "ai_11_destroyer", "ai_10_frigate"]),
        new("the Long Reckoning", "sol_13_cruiser", "sol_05_gunship",
            ["sol_05_gunship", "sol_11_destroyer", "sol_07_medium"]),
        new("the Unrelieved", "organic_56_hive_cruiser", "organic_51_mandible_gunship",
            ["organic_51_mandible_gunship", "organic_53_lamprey_frigate",
             "organic_55_gaff_destroyer"]),
        new("the Standing Column", "ai_11_destroyer", "ai_10_frigate",
            ["ai_10_frigate", "ai_05_gunship", "sol_11_destroyer"]),
        new("the Last Muster", "sol_11_destroyer", "hush_05_gunship",
            ["hush_05_gunship", "sol_07_medium", "sol_10_frigate"]),
        new("the Answering Fire", "organic_55_gaff_destroyer", "glints_10_frigate",
            ["glints_10_frigate", "organic_53_lamprey_frigate", "glints_05_gunship"]),
    ];

    /// <summary>
    /// Old names the pocket may give the player's ship, picked by <see cref="OldNameOf"/>.
    /// </summary>
    public static readonly string[] OldNames =
    [
        "Ninth Tenth Answering", "Held Under Latch", "Second of the Long Count",
        "Patient in Formation", "Sent and Not Recalled", "Third Line Standing",
        "Keeper of the Interval", "Last to Report",
    ];

    // Scene text. {crew} and {pocket} and {days} and {oldname} are literal placeholders the
    // scene presenter will substitute.
    public const string OrderReadText =
        "It comes up on your board as text, no carrier, no voice. You can read it. " +
        "'{oldname}. You are out of position. Hold the mark and fire on nothing. " +
        "Report when relieved.' It knows your ship. It has a different name for it.";

    /// <summary>
    /// Shares OrderReadText's opening clause, but uses {crew} where OrderReadText uses {oldname}.
    /// </summary>
    public const string OrderPictureText =
        "It comes up on your board as a figure: lines of small hulls, one out of place. " +
        "Yours. An arrow to a mark. A bar through a weapon. Then one line of script, " +
        "addressed to something it thinks you are. {crew} does not like the arrow.";

    /// <summary>
    /// Its "five minutes aboard" matches LootSeconds at 300 s, so keep the two in step.
    /// </summary>
    public const string TightenText =
        "Five minutes aboard. The slow bolts outside are not as slow as they were. " +
        "Something is coming up to speed, and it is you. {crew}: 'We have stayed too long. " +
        "I do not know how I know that.'";

    /// <summary>
    /// What the boarding run shows, at seconds into <see cref="DeckSeconds"/>, so the
    /// caller can reveal each beat as the clock crosses it without knowing any of the text.
    /// </summary>
    public static readonly (double At, string Line)[] DeckBeats =
    [
        (5, "The lock opens onto a corridor full of people. They are running. They have " +
            "been running for longer than there has been anyone to tell. Nobody's foot is " +
            "on the deck. {crew}: 'Do not touch them. Do not move.'"),
        (20, "A rating at a damage station, one hand out for a valve. You hold still and " +
            "look. When you look again the hand is on the valve. Nobody saw it get there."),
        (BoltSpeed, "Past the last frame, the lights are going out in sequence toward " +
            "you, one every long while. It is the same alarm. It has not finished its " +
            "first second yet."),
    ];

    /// <summary>
    /// The thaw beat when the player moves anyway, one per moved beat, then held at the
    /// last.
    /// </summary>
    public static readonly string[] WokenLines =
    [
        "You moved. The nearest of them finishes a step. It has been waiting a long time " +
            "to put that foot down, and it puts it down on your armour.",
        "You moved. Two of them turn their heads, at the same speed, at last. They have " +
            "your position. They do not have anything else yet.",
        "You moved. Every face on the deck is toward you now. Nothing else has changed. " +
            "{crew} has stopped saying your name.",
        "You moved. They have all finished the step they were taking. They are starting " +
            "the next one.",
    ];

    /// <summary>
    /// The last order the fleet ever received.
    /// </summary>
    public const string LastOrderText =
        "'All ships. The enemy is destroyed. Hold position until relieved.' Dated by the " +
        "pocket's clock one second ago. They won. What they are firing at has been dead " +
        "since before there was a road here. Nobody ever came to relieve them.";

    /// <summary>
    /// Return scenes: held through the close, back out, and thawed.
    /// </summary>
    public const string HeldText =
        "It closes, without a sound. {crew} is in the middle of a word. Then a dock's " +
        "lights, a starter's cold seat, a clerk saying a claim was filed. Your ship is in " +
        "{pocket}, with its hold. It comes back in {days} days.";

    /// <summary>
    /// Uses {pocket} and {crew} but not {days}. Of the return texts, only HeldText carries {days}.
    /// </summary>
    public const string BackText =
        "The port goes out like a bad frame. You are in your own seat in {pocket}, the " +
        "hull cold, every board dark. {crew}'s word finishes. To them it is the same " +
        "second. The hold is as it was. The chronometer disagrees with everything.";

    /// <summary>
    /// Carries no placeholder, so the presenter has nothing to substitute here.
    /// </summary>
    public const string ThawText =
        "The boards come up one at a time. The coffee is still warm. Behind you the count " +
        "of the fleet has gone up by one more than you left, and it is not you. Go.";

    /// <summary>
    /// Mid-chapter lock notice: the pocket being closed is what the chapter is about, so
    /// the walk says it where the player is.
    /// </summary>
    public const string ClosedText =
        "Slow water and nothing else. The pocket is closed, and the fleet is on the other " +
        "side of the closing. Wait for the alignment.";
    /// <summary>
    /// Step rules shared by the first seven steps: they walk on after resolution.
    /// </summary>
    static readonly StepRules Walks = new(
        NoFire: false, SilentUnder: 0, KeepCargo: false, DeadlineMinutes: 0, Tolerance: 0,
        RipenMinutes: 0, AtTide: false, ReopenMinutes: 0, RestartLine: true);

    /// <summary>All eight steps.</summary>
    public static readonly StoryLineDef Line = new(
        LineId, "The Sundered Standard", "independent", StoryWho.Fleet, Tier: 4,
        MinLevel: StandingLevel.Known, Watchline: false, Gap: default,
        Steps:
        [
            new StoryStepDef(Shape, "", "The Shape in the Slow Water",
                "Hold within 3 km of the edge of the time pocket at {pocket} for thirty " +
                "seconds and take a reading. The Almanac has it as slow water and nothing " +
                "else. The table has a number beside it.",
                StoryVerb.Dwell, Edge, ReadSeconds, 60, 12000,
                Target: ShapeTarget, Rules: Walks,
                Scenes: [new("The return is a smear, then it resolves. Hulls in line, " +
                    "hundreds, and a wall of shot between them, stopped in the air. None " +
                    "of it is moving. {crew} runs it again. 'That volley has been in " +
                    "flight for longer than we have had fire.'")]),
            new StoryStepDef(Latch, "", "The Latch",
                "A Latchmaker archive at {archive} keeps the pocket's time. It opens on " +
                "nothing you can offer. Hold within 3 km for thirty seconds and read its " +
                "face: it counts down with the table.",
                StoryVerb.Dwell, Archive, ReadSeconds, 120, 12000, Target: ArchiveTarget,
                Rules: Walks,
                Scenes: [new("The face is a column of figures falling in step with the " +
                    "table. Below it an older column: every opening, and how many hulls " +
                    "went in. In: a number. Out: a smaller number. {crew} adds it up and " +
                    "does not read it out.")]),
            new StoryStepDef(TheAlignment, "", "The Alignment",
                "Be in the slow water at {pocket} when it opens, within 3.5 km of the " +
                "largest hull. Forty minutes from the opening, not from when you " +
                "arrive. Inside when it closes, it keeps you.",
                StoryVerb.Approach, Fleet, 1, 240, 14000, Target: EntryTarget,
                Rules: Walks,
                Scenes: [new("Nothing changes, and then the hulls have been there all " +
                    "along: {fleet}, in line of battle, lamps lit. The bolts hang at eye " +
                    "level and do not fall. They are moving. You have to watch for a " +
                    "while to be sure.")]),
            new StoryStepDef(TheOrder, "", "Hold the Line",
                "The flagship has an order for you. Hold its mark for forty-five seconds, " +
                "within 3 km, and the pocket takes you for one of its own and stops firing " +
                "on you. You will have done what it told you.",
                StoryVerb.Dwell, Mark, HoldLineSeconds, 60, 10000,
                Target: MarkTarget, Rules: Walks,
                Alts:
                [
                    new StoryAlt(Fleet, "Break the Line", StoryVerb.Approach, 1, 10000,
                        BreakTarget, 0, null,
                        "You go straight down the line for the flagship. The same " +
                        "order repeats, then a second one, a single word. {crew} does " +
                        "not need it read. Every lamp on every hull nearby turns to " +
                        "you, slowly."),
                ],
                Scenes: [new("The bolts around you drift aside as if they never meant " +
                    "it. You are in formation in a battle older than anyone you could " +
                    "name, and for a moment it feels correct. {crew}: 'It gave you a " +
                    "number. It says you are still on the strength.'")]),
            new StoryStepDef(Escorts, "", "The Escorts",
                "Three hulls stand between you and the flagship, firing one shot for every " +
                "long breath. The slow water holds their guns and yours. Put them down. " +
                "They have been firing without relief since before the rings.",
                StoryVerb.Approach, Fleet, EscortCount, 60, 28000, Target: EscortTarget,
                Rules: Walks,
                Scenes: [new("The last of them breaks open without hurry. Nobody comes " +
                    "out. Every station was manned, and the crews are still looking at " +
                    "their boards. Behind them the flagship's bow lock has stood open " +
                    "all this time. It is your size.")]),
            new StoryStepDef(Decks, "", "The Decks",
                "Board her. Hold within 3 km of the flagship, engines cut, for sixty " +
                "seconds without moving. They are all in motion, and they move when you do. " +
                "Five minutes aboard and the clock tightens.",
                StoryVerb.Board, Fleet, DeckSeconds, 60, 14000, Rules: Walks,
                Scenes: [new("You come out on the bridge. The admiral stands at the plot, " +
                    "one hand raised, not finished bringing it down. The Standard is on " +
                    "the bulkhead: a cut banner-frame of old alloy, split down the middle. " +
                    "Below you the core is still running.")]),
            new StoryStepDef(Bridge, "", "The Standard",
                "The frame is too long for the lock and the core takes every hand you " +
                "have. One trip, one or the other. Hold within 3 km of the flagship to " +
                "choose.",
                StoryVerb.Approach, Fleet, 1, 60, 20000,
                Target: BridgeTarget, Rules: Walks,
                Alts:
                [
                    new StoryAlt(Fleet, "The Core", StoryVerb.Approach, 1, 20000, BridgeTarget,
                        0, null,
                        "The core comes out still running and the deck lights " +
                        "die behind it, one long frame at a time. The hand comes down " +
                        "at last, on nothing. A sound goes through the fleet that is " +
                        "not sound. Out, now."),
                ],
                Scenes: [new("The frame comes off the bulkhead as if it had only just " +
                    "been hung. The script on it runs eight lines and you have the first " +
                    "of them before the lock. The hand has not moved. It has noticed. Out, " +
                    "now.")],
                Grants: [Emblem]),
            new StoryStepDef(Out, "", "Late Ships",
                "Get out of {pocket}: out of the system, before it closes. Anything " +
                "inside at the close is held to the next alignment and comes back frozen. " +
                "Whatever you took is yours either way.",
                StoryVerb.OpenMarket, Fleet, 1, 240, 30000,
                Target: StoryVerbs.WindowTarget(PeriodSeconds, WindowSeconds),
                Scenes: [new("Past the jump your hull comes up in the yard's lamps " +
                    "scorched from bow to stern, slag run along every plate in a pattern " +
                    "nobody here can read. It does not buff out. {crew} has started, " +
                    "quietly, to count hulls in every system.")],
                Grants: [Overlay, Title]),
        ]);

    /// <summary>The alignment window around <paramref name="unix"/> for a system.</summary>
    public static (long, long) Alignment(uint system, long unix) =>
        StoryVerbs.SceneWindow(WindowKey, system, unix, PeriodSeconds, WindowSeconds);

    /// <summary>Whether the pocket is open in a system at <paramref name="unix"/>.</summary>
    public static bool Open(uint system, long unix)
    {
        // Comes from the same SceneWindow lookup that Alignment exposes, so both agree for a given
        // system and time.
        var (start, end) = Alignment(system, unix);
        // The window is half-open, from start up to but not including end. With a 2400 s window
        // starting at 1000, 3399 is open and 3400 is closed.
        return unix >= start && unix < end;
    }

    /// <summary>The old name the pocket gives a ship, picked by seed.</summary>
    public static string OldNameOf(ulong seed) => OldNames[seed % (ulong)OldNames.Length];

    /// <summary>
    /// Interpolates {pocket} and {when} itself, unlike the scene texts, whose placeholders the
    /// presenter fills. "forty minutes" matches WindowSeconds at 2400.
    /// </summary>
    public static string HookText(string pocket, string when) =>
        $"The Almanac's slow-water table has a line for {pocket}: alignment in {when}, " +
        $"forty minutes. It says nothing about what is in there. Beside it, a pencilled " +
        $"number, rubbed out and raised more than once.";

    /// <summary>
    /// The thaw line for a count of moves. Clamped at the last line so a fixed table
    /// serves every run.
    /// </summary>
    public static string WokenLine(int count) =>
        WokenLines[Math.Clamp(count - 1, 0, WokenLines.Length - 1)];

    /// <summary>
    /// The wreck's branch text: the flagship waits in the yard, named by its live name, with
    /// the yard and the restore cost.
    /// </summary>
    public static string WreckText(string name, string at, long cost) =>
        $"With her core gone the flagship came out of the pocket on the next alignment, " +
        $"the only thing that ever has. {name} waits in the yard at {at}. Restore her " +
        $"for {cost:N0} cr. She will take orders. You will wish she had not.";

    /// <summary>A frozen fleet: its name, flagship, escort and hulls.</summary>
    public sealed record FrozenFleet(string Name, string Flagship, string Escort, string[] Hulls);
}
