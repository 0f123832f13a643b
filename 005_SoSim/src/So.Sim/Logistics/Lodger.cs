/*
 * Holds every fixed value for one story line set at a hulk: place and target ids, step and answer
 * ids, timings, session key names, the texts it shows, and the `StoryLineDef` in `Line` that wires
 * these into eight steps. The few methods are small pure helpers that turn a day count or an
 * elapsed time into text, or build a session key or a text from their arguments. Brace tokens such
 * as {crew}, {guest}, {hulk} and {port} are left unexpanded here, so whoever shows a text must
 * fill them in.
 */
namespace So.Sim.Logistics;

/// <summary>
/// The Lodger at the Landlady: the arc's places, steps, session keys and the lines it says.
/// This file is pure. It knows no session, catalog or world.
/// </summary>
public static class Lodger
{
    /// <summary>
    /// Passed as the id of `Line`.
    /// </summary>
    public const string LineId = "the_lodger";
    public const int QuestLine = 12;

    /// <summary>
    /// Every step and answer in `Line` is placed at `Hulk`, except `TheCache`, which is placed at
    /// `Ring`.
    /// </summary>
    public const string Hulk = "q12hulk";
    /// <summary>The dead ring the fittings are in.</summary>
    public const string Ring = "q12ring";
    /// <summary>The port whose factor signs things in gloves.</summary>
    public const string Port = "q12port";
    /// <summary>
    /// Keeps the order `Hulk`, `Ring`, `Port`.
    /// </summary>
    public static readonly IReadOnlyList<string> Places = [Hulk, Ring, Port];

    /// <summary>
    /// In `Line`, `ArmTarget` is used by `Occupied` and `Epilogue`, and `ChoiceTarget` by `Choice`
    /// and its Stay answer. `RoomsTarget` is used only by the Cut Him Out answer. `FirstGuest`
    /// passes no target.
    /// </summary>
    public const string ArmTarget = "lodgerarm";
    public const string WallTarget = "lodgerwall";
    public const string TableTarget = "lodgertable";
    public const string CountTarget = "lodgercount";
    public const string ChoiceTarget = "lodgerchoice";
    public const string RoomsTarget = "lodgerrooms";

    /// <summary>The fittings.</summary>
    public const string Cache = "sealed fittings";

    /// <summary>
    /// `Overlay` and `Title` are the two ids handed to `Epilogue` as its closing list.
    /// </summary>
    public const string Overlay = "enc.overlay.lodger_sigil";
    public const string Berth = "enc.backdrop.lodger_berth";
    public const string BerthAsset = "backdrop.lodger_berth";
    public const string Title = "enc.title.guest_of_the_lodger";

    /// <summary>
    /// `GiftText` speaks of two ingots, which matches `GiftUnits`.
    /// </summary>
    public const string Gift = "relic.old_maker_alloy";

    /// <summary>Step ids.</summary>
    public const int Occupied = 1, Table = 2, TheCache = 3, TheWall = 4, TheCount = 5, FirstGuest = 6, Choice = 7, Epilogue = 8;

    /// <summary>Alternative ids: the player's answers.</summary>
    public const int Leave = 0, Stay = 1, Free = 2;

    public const int HookJumps = 3, HearingJumps = 8;

    /// <summary>
    /// Passed to `Line` as its tier argument.
    /// </summary>
    public const int MinTier = 4;

    /// <summary>
    /// `CacheParts` is the count on the `TheCache` refine step, matching the "three sealed
    /// fittings" in its text.
    /// </summary>
    public const int CacheParts = 3, GiftUnits = 2;

    /// <summary>
    /// These are the hold counts of the timed steps. `GreetSeconds` is for `Occupied`,
    /// `WallSeconds` for `TheWall`, `GuestSeconds` for `FirstGuest` and `LastSeconds` for
    /// `Epilogue`.
    /// </summary>
    public const double GreetSeconds = 30, WallSeconds = 60, GuestSeconds = 60, LastSeconds = 20;

    /// <summary>Seven days, in minutes.</summary>
    public const double SealedMinutes = 7 * 24 * 60;

    public const double BiteArmour = 0.35, BiteHull = 0.10;

    /// <summary>
    /// `YearDays` drives `DueText` and is the day of the last `YearBeats` entry. `FreeRooms` equals
    /// both the count of 4 on the Cut Him Out answer and the length of `RoomModels`.
    /// </summary>
    public const int YearDays = 365, FreeRooms = 4, YearRooms = 2;
    /// <summary>
    /// 10 × 60 = 600 seconds.
    /// </summary>
    public const long RoomsSeconds = 10 * 60;
    public const int DialogAgainSeconds = 120;
    /// <summary>
    /// 30 × 60 = 1800 seconds.
    /// </summary>
    public const long GreetAgainSeconds = 30 * 60;

    /// <summary>
    /// Four entries alternating between two models, one for each of the `FreeRooms` rooms.
    /// </summary>
    public static readonly string[] RoomModels = ["sol_05_gunship", "sol_10_frigate", "sol_05_gunship", "sol_10_frigate"];

    public const string HulkModel = "ai_13_cruiser";

    public const uint RecordTextId = 1362886657u;

    public const int WallLines = 8;

    // Session keys.
    public const string SiteKey = "enc.lodger.site.", MarkKey = "enc.lodger.mark.", BeatKey = "enc.lodger.beat.";
    /// <summary>
    /// `FlagStayed` and `FlagFreed` are the flags set by the Stay and Cut Him Out answers of
    /// `Choice`. They also gate the first two `Epilogue` scenes.
    /// </summary>
    public const string FlagBitten = "enc.lodger.bitten", FlagTagged = "enc.lodger.tagged", FlagInsulted = "enc.lodger.insulted",
        FlagLeft = "enc.lodger.left", FlagStayed = "enc.lodger.stayed", FlagFreed = "enc.lodger.freed",
        FlagSent = "enc.lodger.sent", FlagGiftOwed = "enc.lodger.gift";

    /// <summary>
    /// Joined with a slot number by `PickFlag`.
    /// </summary>
    public const string PickPrefix = "enc.lodger.pick.";
    /// <summary>
    /// Slots run from 0 to 8 with no gaps, so each one gives a distinct key.
    /// </summary>
    public const int PickSoup = 0, PickMeat = 1, PickLast = 2, PickRefuse = 3, PickSoft = 4, PickWall = 5,
        PickLeave = 6, PickStay = 7, PickFree = 8;

    public const string TableScene = "lodger.table", SoftScene = "lodger.table_soft", WallScene = "lodger.count",
        ChoiceScene = "lodger.choice";

    /// <summary>
    /// For example, `PickFlag(PickStay)` gives "enc.lodger.pick.7".
    /// </summary>
    public static string PickFlag(int slot) => PickPrefix + slot;

    /// <summary>
    /// Counts whole days since the mark by integer division, floors the result at zero and adds
    /// one, so the mark's own day is day 1. For example, 90000 s after the mark gives 90000 / 86400
    /// = 1, so day 2. Any time before the mark gives day 1.
    /// </summary>
    public static int DayOf(long markUnix, long unix) => (int)Math.Max(0, (unix - markUnix) / 86400L) + 1;

    /// <summary>
    /// Picks the first threshold that fits. 200000 s gives "2 days", 100000 s gives "a day" and
    /// 10000 s gives "2 hours". Anything under 7200 s, negative values included, gives "an hour or
    /// less".
    /// </summary>
    public static string AgoText(long seconds) => seconds >= 2L * 86400L ? $"{seconds / 86400L} days" :
        seconds >= 86400L ? "a day" : seconds >= 2 * 3600L ? $"{seconds / 3600L} hours" : "an hour or less";

    /// <summary>
    /// When untagged, the day is ignored. When tagged, day 370 gives "5 days late", day 1 gives
    /// "364 days" and day 365 gives "0 days".
    /// </summary>
    public static string DueText(int day, bool tagged) => tagged
        ? day > YearDays ? $"'You are {day - YearDays} days late. Your room has been kept aired. That is all right.'"
          : $"'{YearDays - day} days. There is no hurry.'"
        : "'You brought your own. So it will be slower. It is the same wall.'";

    /// <summary>How many of the year's beats are due by <paramref name="day"/>.</summary>
    public static int BeatsDue(int day) => YearBeats.Count(b => b.Day <= day);

    /// <summary>
    /// True only when tagged and none of stayed, freed or rows-open is set.
    /// </summary>
    public static bool Claimed(bool tagged, bool stayed, bool freed, bool rowsOpen) => tagged && !stayed && !freed && !rowsOpen;

    /// <summary>
    /// Fills the {guest} and {guestship} tokens used in the texts below.
    /// </summary>
    public sealed record Guest(string Captain, string Ship);

    /// <summary>
    /// There are six guests to draw from. Nothing in this file picks one.
    /// </summary>
    public static readonly Guest[] Guests =
    [
        new("Josef Halloran", "Second Helping"),
        new("Ines Varga", "Ask Again Later"),
        new("Wren Adeyemi", "Fair Exchange"),
        new("Bram Okoye", "Modest Margin"),
        new("Teodor Lund", "Late Supper"),
        new("Hana Sorrel", "Paid In Full"),
    ];
    public const string GuestHull = "core:hull/sol_bi96_bulk_carrier";

    /// <summary>
    /// Like most texts here, these carry a {crew} token for the caller to fill.
    /// </summary>
    public const string ShieldsText = "Your shields come up by themselves, cleanly, with nobody at the board. " +
        "{crew}: 'I did not do that.' Nobody at the table looks round.";
    public const string ArmourText = "The plates the arm split are lying flat again. {crew} goes down to look with a torch and " +
        "comes back without saying what they saw.";
    public const string HullText = "Your hull reads whole. It reads better than it did when you came in. Something in your " +
        "own mouth tastes of the ship. The frame across from you folds every joint it has into the shape of a smile. " +
        "It learned that from a recording too.";
    public const string BiteText = "The dock arm takes you before you have asked, and shuts. Every alarm aboard goes at once. " +
        "Plates split, the shields go out like a lamp. Then it is very quiet and the lock is open, and someone is holding a towel.";
    /// <summary>
    /// The "seven days" here matches `SealedMinutes`, which the `SealedTable` rules use on the
    /// `Table` step.
    /// </summary>
    public const string SealedText = "Nobody raises a voice. The dish goes back. Ithe folds its frame down to your height. " +
        "'You were not hungry. We will remember that, and in seven days we will ask again.' The arm opens and you are outside " +
        "with your hull still split.";

    /// <summary>
    /// The offsets 5, 25 and 45 rise in order and all fall inside the 60 seconds of `GuestSeconds`.
    /// </summary>
    public static readonly (double Seconds, string Text)[] GuestBeats =
    [
        (5,  "Below the last stair the deck is warm and has a face in it. 'Is that a ship? A real one? {guest}, master " +
            "of the {guestship}. I would get up.' He laughs. He has been saving that one for a long time."),
        (25, "'Eighty years, they tell me. It felt like a long dinner. Do they still brew at the Reach?' His arm goes " +
            "into the plate at the elbow, and it moves when the pressure door moves. 'They are very good to me. They " +
            "do always ask first.'"),
        (45, "'Every family moves down a room in spring. Somebody has to be the last room, to keep the air in. That " +
            "is all this is.' He looks at your hand on the rail for a while. 'You are next door to me. I had them air it.'"),
    ];
    /// <summary>
    /// Entries are in rising day order. `BeatsDue` counts those with `Day` at or below a given day:
    /// day 29 gives 0, day 100 gives 2, day 364 gives 5 and day 365 gives all 6.
    /// </summary>
    public static readonly (int Day, string Text)[] YearBeats =
    [
        (30,  "A note in your log that nobody filed, in a maker's script. You can read it now, which you did not ask " +
            "for. 'Day thirty. The window is lit. Wipe your feet.'"),
        (100, "'Day one hundred. A family on the Seventh Threshold has moved down. There is one room fewer above yours.' " +
            "{crew} has stopped asking who keeps writing to the ship."),
        (200, "'Day two hundred. {guest} asks after you. He has lost the use of the name of his ship, but he asks.' It is " +
            "in your log with the fuel figures. It always was."),
        (300, "'Day three hundred. We have begun to warm the deck. It takes some time.' That night the plating under your " +
            "bunk is a little warmer than the plating round it. {crew} will not sleep on that side."),
        (364, "'Tomorrow. We do not want you to feel hurried. Please do not trouble to pack.'"),
        (YearDays, "'Your year. The room is ready and the house has sent to help you with your things.' The hull's own " +
            "carrier, very close, and polite. 'Occupied,' it says. 'Occupied. Occupied.'"),
    ];

    public const string SentText = "Two pieces of the Landlady have come out of the dark under their own power, whole " +
        "compartments with the lights on, and someone is standing in each lit door. They have brought a towel. " +
        "Nobody here is angry. Run or kill them.";
    public const string RoomsText = "The deck lets go of {guest} with a sound like a tooth. The lights go down in " +
        "the order they move in spring, and the hull begins to come apart, politely, room by room. Each room has " +
        "someone in it and each one is coming for you.";
    public const string RoomsGoneText = "The rooms go home, one lit door after another. They were never in a hurry. " +
        "{guest} is back in his deck when you look. 'Don't,' he says. 'It is all right. You tried. Sit a minute.'";
    public const string GiftText = "Ithe's parting gift has been sitting in your lock for some time. Two ingots of " +
        "old-maker alloy in a clean cloth, folded in a way nobody on your ship knows how to fold. It is warm.";

    /// <summary>
    /// One hail for each outcome. Only `HailStayed` has a token to fill.
    /// </summary>
    public const string HailLeft = "'Occupied,' says the carrier, as it says to anyone. Then, on a band nobody else has: " +
        "'Your room is aired. Your feet are not wiped. Good evening.'";
    public const string HailStayed = "'Welcome home,' says the carrier, without being asked, and there is a voice behind it " +
        "talking at a table. You know the voice. It is asking someone to pass the salt. {crew} turns it down and does not " +
        "look at you.";
    public const string HailFreed = "The lit window goes dark as you come into range and stays dark until you leave. The " +
        "carrier says one word, once, and it is not the polite one. There is a room's width of hull missing, and the " +
        "household has already closed up round it.";

    /// <summary>
    /// The system name is put in as given, with no token step.
    /// </summary>
    public static string HookText(string system) =>
        "Your language pass catches a carrier off " + system + ": one word, polite, repeating. The lexicon reads it, in a " +
        "maker's tongue filed as no speakers. The word means 'occupied'. One window is lit, on nine kilometres of dead " +
        "hull.";

    /// <summary>
    /// Only `who` is put in here. The {crew} token is still left for the caller.
    /// </summary>
    public static string SharedFoodText(string who) => "A covered plate comes across on " + who + "'s account, through " +
        "your own lock, with nobody carrying it. Your boards come up. {crew} has eaten before you can say anything. 'It " +
        "was just there.'";

    public static string WreckText(string ship, string at) => $"The {ship} was still clamped to the arm, eighty years " +
        $"cold. It comes away with him. She waits in the yard at {at} for the rebuild bill. What is left of her master " +
        "is on your medical bench, asking what year it is.";

    public static string NewsText(string who, string system) => $"The Lodgers at {system} have a new name on the wall. " +
        $"{who} took a room. {who}'s ship has been seen flying since, which nobody at the Landlady has remarked on";

    /// <summary>
    /// `Walks` is used by `Occupied`, `TheCache`, `TheWall`, `TheCount` and `FirstGuest`. It
    /// differs from `SealedTable` only in the eighth argument (0 here, `SealedMinutes` there) and
    /// in the last flag.
    /// </summary>
    static readonly StepRules Walks = new(false, 0, false, 0, 0, 0, false, 0, true);

    static readonly StepRules SealedTable = new(false, 0, false, 0, 0, 0, false, SealedMinutes, false);

    /// <summary>
    /// The steps run in id order from `Occupied` to `Epilogue`. The verb decides how each count is
    /// read: Listen and Stop steps take seconds, Arrive steps take 1, and the Refine step takes
    /// `CacheParts`. `Choice` and `Epilogue` pass null rules. `Choice` adds two answers beside its
    /// own default one: Stay sets `FlagStayed`, and Cut Him Out sets `FlagFreed` with a count of 4
    /// at `RoomsTarget`. `Epilogue` lists three scenes: the first is gated on `FlagFreed`, the
    /// second on `FlagStayed`, and the last carries no flag.
    /// </summary>
    public static readonly StoryLineDef Line = new(LineId, "The Lodger", "independent", StoryWho.Player, MinTier,
        Social.StandingLevel.Listed, false, TimeSpan.Zero,
        [
            new(Occupied, "", "Occupied",
                "A hull off {hulk} answers to nothing on any chart but the traders', who call her the Landlady. Hold " +
                "within 3 km for thirty seconds and listen to what she is saying. Do not answer yet.",
                StoryVerb.Listen, Hulk, GreetSeconds, 60, 12000, null, null, ArmTarget, Walks, null, null,
                [new StoryScene("The recording stops. A live voice says it again, with the recording's own " +
                    "hiss in it, because that is how it learned. 'Occupied. Please wipe your feet. We have set a place.' " +
                    "{crew}: 'Who for?' Your first word of it: seravan, the household.")], null),
            new(Table, "", "The Table",
                "They have set a place. Come within 3 km of the long dock arm. House manners, as the traders tell it: wipe " +
                "your feet, ask before you cut, and do not leave food on the plate.",
                StoryVerb.Arrive, Hulk, 1, 120, 15000, null, null, TableTarget, SealedTable, null, null, null, null),
            new(TheCache, "", "What They Cannot Touch",
                "Ithe asks a small service. A dead ring at {ring} keeps three sealed fittings the household will not " +
                "touch. Bring them to their factor at {port}, who signs in gloves and does not ask you in.",
                StoryVerb.Refine, Ring, CacheParts, 300, 28000, null, null, Cache, Walks, null, null,
                [new StoryScene("The factor takes them with tongs. 'From the ring? They are grateful.' He is " +
                    "human, or was hired as one. He does not look up. 'Have you eaten there? Then do not sign anything " +
                    "else.' Your next word: the one for a debt that is not owed yet.")], null),
            new(TheWall, "", "The Wall",
                "You have done them a service, and a service earns a line. Hold within 3 km of the arm for sixty seconds " +
                "while they read to you. Your own gear does the rest. It is the only living mouth that tongue has left.",
                StoryVerb.Listen, Hulk, WallSeconds, 120, 14000, null, null, WallTarget, Walks, null, null,
                [new StoryScene("A hall of the wall's script, and they read it the way you would read a menu. " +
                    "It goes into your ship's data as a record, and some of it has stayed in your head. It is all manners. " +
                    "Please. Thank you. Mind the step. After you. You first.")], null),
            new(TheCount, "", "The Count",
                "There is a wall you have not been shown. Ithe would like you to see it, now that you can read it. Come " +
                "within 3 km of the arm. Nobody has made you. It would simply be rude.",
                StoryVerb.Arrive, Hulk, 1, 60, 10000, null, null, CountTarget, Walks, null, null,
                [new StoryScene("You go back to the ship and look it up. The date and the place are in your " +
                    "own log, in your own hand, and you remember the day. It was an ordinary day. {crew}: 'Who told them?' " +
                    "Nobody told them. Your drive did.")], null),
            new(FirstGuest, "", "The Last Room",
                "Someone below has asked for you by name. The stairs run out at the bottom of the house. Hold within " +
                "3 km of the arm for sixty seconds, drive cut, while you go down. Do not run your engines near him. It " +
                "hurts him.",
                StoryVerb.Stop, Hulk, GuestSeconds, 60, 14000, null, null, null, Walks, null, null,
                [new StoryScene("You stay until he has run out of questions, which takes longer than you " +
                    "have. He thanks you. He means it. He cannot see you to the door. 'Come back up here and tell me " +
                    "what you decided. You will have to decide. They all do.'")], null),
            new(Choice, "", "Leave",
                "Hold within 3 km of the arm and answer. Leave, with a gift and the count still running. Stay, and the " +
                "count stops. Or cut {guest} out of the deck, and the house will not ask first.",
                StoryVerb.Arrive, Hulk, 1, 120, 16000, null, null, ChoiceTarget, null, null, null, null, null)
            {
                Alts =
                [
                    new StoryAlt(Hulk, "Stay", StoryVerb.Arrive, 1, 10000, ChoiceTarget, 0, FlagStayed,
                        "A year goes by on the wall in one more course. Then you are walking to your ship. " +
                        "Part of you is still at the table, with your name and your manners. It will be there after you are " +
                        "dead. You are not sure which of you left.", null, null, null, null),
                    new StoryAlt(Hulk, "Cut Him Out", StoryVerb.Arrive, 4, 24000, RoomsTarget, 0, FlagFreed,
                        "The last room lands on your bow, its door still lit. {guest} comes away with a square of " +
                        "warm deck in him that nobody can take out. Behind you the household is closing up, one room down, in a " +
                        "hurry for the first time in its history.", null, null, null, null),
                ],
                Scenes =
                [
                    new StoryScene("Ithe walks you to the lock. 'You are always welcome. You will be.' It presses a cloth into " +
                        "your hands. {crew} counts the days on the bridge chronometer, and then stops, because the number is " +
                        "only going one way."),
                ],
            },
            new(Epilogue, "", "What the House Says",
                "One last thing, and then you can go. Hold within 3 km of the arm for twenty seconds and hear how the " +
                "Landlady speaks to you now. She will never say it the old way again.",
                StoryVerb.Listen, Hulk, LastSeconds, 120, 20000, null, null, ArmTarget, null, null, null,
                [
                    new StoryScene("Nothing answers. Gilt has come up along your plates where the arm held you, in rows, in " +
                        "the hand of the wall. It is a house mark. It says this one owed and did not pay. {guest} says " +
                        "something from your medical bench. It is 'sorry'. It is not to you.", FlagFreed),
                    new StoryScene("'Welcome home.' There is gilt along your plates where the arm held you, in the hand of " +
                        "the wall. It reads as your name, spelled the way they say it. On the hangar screen your berth has " +
                        "begun to look like a room you know. Mind the step.", FlagStayed),
                    new StoryScene("'Occupied,' she says, in a mouth that has learned you. 'For now.' Gilt has come up along " +
                        "your plates where the arm held you, in the hand of the wall. The cloth holds two ingots of " +
                        "old-maker alloy, still warm. {crew} will not carry them."),
                ],
                [Overlay, Title]),
        ], null, false, true, default(StoryRoad), 0, null, default(TimeSpan), false);
}
