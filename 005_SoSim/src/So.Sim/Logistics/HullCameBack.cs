/*
 * Defines one story line, hull_came_back, as constants, small text builders and a single assembled
 * StoryLineDef. The constants name the places, flags and timings the steps reuse. The builder
 * methods drop hauler, port, day and percent values into narrative strings. Log and Whisper index
 * their tables with clamped or wrapped numbers, so any int lands on an entry. Line builds nine
 * numbered steps, using the private Scan helper for ring surveys and SecondDeck for step 3. The
 * flags set by step 7's two alternatives reappear as keys on the scenes of steps 8 and 9. Nothing
 * here is mutable: every member is const, static readonly or a pure method.
 */
using System;
using So.Sim.History;
using So.Sim.Social;

namespace So.Sim.Logistics;

/// <summary>
/// The Hull That Came Back: a Sol survey hauler lost with nine aboard
/// eleven years ago, drifting out of a dead ring with every lamp lit and
/// hailing in a loop. Destroy her, tow her in, or fly her through.
/// </summary>
public static class HullCameBack
{
    /// <summary>Story-line id.</summary>
    public const string LineId = "hull_came_back";

    public const int QuestLine = 1;

    /// <summary>
    /// Location of every Scan step (1, 3, 5 and 7) and of the Fly Her Through alternative.
    /// </summary>
    public const string Ring = "q1ring";

    /// <summary>
    /// Location of step 4's Leave Before Dark alternative, steps 6 and 8, and the Tow Her In
    /// alternative.
    /// </summary>
    public const string Port = "q1port";

    public const string Scene = "dead.hull_came_back";

    public const string DeadSite = "hull_came_back";

    /// <summary>
    /// Step 7 grants both Overlay and Title. The tow alternative lists only Overlay, while the
    /// through alternative lists both.
    /// </summary>
    public const string Overlay = "enc.overlay.bloodspatter";

    public const string Title = "enc.title.came_back";

    public const string FlagWatched = "enc.hull_came_back.watched";

    /// <summary>
    /// EndingFlag returns this for every branch other than 1 or 2, so it is the fallback ending.
    /// </summary>
    public const string FlagDestroyed = "enc.hull_came_back.destroyed";
    public const string FlagTowed = "enc.hull_came_back.towed";
    public const string FlagThrough = "enc.hull_came_back.through";

    public const string FlagExtraVoice = "enc.hull_came_back.extra_voice";

    public const int HookJumps = 3;

    public const double ReadingSeconds = 15;

    public const double ArmourShare = 0.05;

    /// <summary>
    /// Log clamps the reading number to 1..Readings and then subtracts one. Each row of Logs holds
    /// exactly six entries, so raising this without lengthening every row would index past the end.
    /// </summary>
    public const int Readings = 6;

    /// <summary>
    /// SecondDeck converts this to 7 * 24 * 60 = 10080 minutes. WalkAwayText prints it as "7", so
    /// both stay in step when it changes.
    /// </summary>
    public const double ReopenDays = 7;

    /// <summary>
    /// Step 4 uses this as its quantity; 600 seconds is the "ten minutes" its text promises, and
    /// that text does not update if the number changes.
    /// </summary>
    public const double WatchSeconds = 600;

    public const string NextRing = "q1next";

    /// <summary>
    /// Matches the number of step 8 in Line, so renumbering the steps means updating this too.
    /// </summary>
    public const int EpilogueStep = 8;

    /// <summary>
    /// Matches the number of step 9, the Another Ring survey at NextRing.
    /// </summary>
    public const int RepeatStep = 9;

    /// <summary>
    /// Quantity of the Fly Her Through alternative in step 7, in place of the main path's 20.
    /// </summary>
    public const double ProbeSeconds = 30;

    public const double ThroughDays = 3;

    public const string FlagGoingThrough = "enc.hull_came_back.going_through";

    /// <summary>
    /// These are const strings, not interpolated ones, so {crew} stays in the text as a literal
    /// token.
    /// </summary>
    public const string ProbeLaunchText = "{crew} puts a probe out on the ring's line. It goes slowly, as if the dark in the throat were thick. Hold the scan until it is through.";

    public const string ProbeThroughText = "The probe crosses the ring's plane and the telemetry goes clean and slow. Frames are coming back from somewhere the ring does not lead.";

    public const string ProbeLostText = "The probe dies short of the ring. The scan has nothing to read. {crew} readies another. The ring waits; it has always been good at that.";

    /// <summary>
    /// Used in step 9 as the scene with a null key, listed after the flag-keyed ones.
    /// </summary>
    public const string RepeatDestroyed = "The scorch of your charges is still on her plates, every seam of it, every lamp lit through the burn. Her hail has one more name in it now. Yours. Entry closed, the registry says, for the second time, and does not sound sure.";

    /// <summary>
    /// Step 9's scene keyed by FlagTowed, the flag the Tow Her In alternative carries.
    /// </summary>
    public const string RepeatTowed = "She is in the yard where you left her. She is also here, lamps lit, turning slowly at a ring a long way from that yard. Her hail has learned one new word. It is your ship's name, said the way a crew says home.";

    /// <summary>
    /// Step 9's scene keyed by FlagThrough. The escaped quotes are part of the dialogue, and {ship}
    /// remains a literal token.
    /// </summary>
    public const string RepeatThrough = "Her hail comes in on your own band, in your own voice, a half-beat before you speak. \"Nine aboard, all well.\" A pause. \"Ten,\" it corrects itself. \"Requesting berth beside {ship}.\"";

    /// <summary>
    /// Target passed by Scan to every survey step, and also used by step 9 and the Fly Her Through
    /// alternative.
    /// </summary>
    public const string RingTarget = "site:ring";
    public const string HullId = "core:hull/sol_ninefold_return";
    /// <summary>
    /// Same text as Haulers[0], but the two are separate literals, so editing one leaves the other
    /// unchanged.
    /// </summary>
    public const string HullName = "Ninefold Return";

    /// <summary>
    /// In this interpolated string, {days:0} rounds to a whole number: 2.6 prints "3", and
    /// ThroughDays (3) prints "3".
    /// </summary>
    public static string ThroughText(string hauler, string port, double days)
        => $"The {hauler} takes your ship into the ring with her, lamps lit. You wake at your nearest hangar with no memory of the dock. The registry lists your ship as away: due at {port} in {days:0} days, by its own clock. A starter is signed out to you.";

    /// <summary>
    /// Plain concatenation, so a null port is inserted as an empty string rather than throwing.
    /// </summary>
    public static string BackText(string port)
        => "Your ship is in the berth at " + port + ", docked, as if it never left. Its clock says three days. Its log says nine aboard, then ten. The galley is warm. Somebody has made your bunk.";

    /// <summary>
    /// Carries the same registry facts as step 9's description, but with the hauler and system
    /// filled in directly.
    /// </summary>
    public static string AlmanacText(string hauler, string system)
        => $"Almanac feed: a contact at the dead ring in {system}. A Sol survey hauler is coming out of the ring under her own lamps. Registry: {hauler}, nine crew, lost with all hands eleven years ago. Entry closed. Insurance paid.";

    /// <summary>
    /// Uses the same branch numbering as EndingName: 1 is towed, 2 is through, and anything else
    /// (0, -1, 3) is destroyed. Change both switches together.
    /// </summary>
    public static string EndingFlag(int branch) => branch switch
    {
        1 => FlagTowed,
        2 => FlagThrough,
        _ => FlagDestroyed,
    };

    /// <summary>The ending's display name.</summary>
    public static string EndingName(int branch) => branch switch
    {
        1 => "Tow Her In",
        2 => "Fly Her Through",
        _ => "Destroy Her",
    };

    /// <summary>The site's name for the hauler, picked from <see cref="Haulers"/>.</summary>
    public static string HaulerOf(QuestSite site)
        => Haulers[site.RosterPick(Haulers.Length)];

    // ---- reading loops: pure functions of the restart count and the reading number

    public static string Log(int restarts, int reading)
        => Logs[Math.Clamp(restarts, 0, Logs.Length - 1)][Math.Clamp(reading, 1, Readings) - 1];

    /// <summary>
    /// Any percent of zero or below gives the "nothing left" line. For example, 5 gives "Your
    /// armour gives 5% while you read".
    /// </summary>
    public static string ArmourText(int percent)
        => percent <= 0
            ? "Your hull creaks while you read, and settles, and there is nothing left in it to give."
            : $"Your armour gives {percent}% while you read, the plates easing apart, the way a house makes room for someone staying.";

    /// <summary>
    /// {ReopenDays:0} prints "7", the same span SecondDeck stores in minutes.
    /// </summary>
    public static string WalkAwayText(string hauler)
        => $"You leave her with the log open. Behind you the {hauler} turns, gently, and drifts back into the ring with every lamp still lit. She will be back in {ReopenDays:0} days. She has the time.";

    /// <summary>
    /// When mine is true, holder is never read. Otherwise the name appears twice in the sentence.
    /// </summary>
    public static string CupText(string holder, bool mine)
        => mine
            ? "The tenth cup is in your hand. You stayed aboard longest. You choose for all of you."
            : $"The tenth cup is in {holder}'s hand. {holder} stayed aboard longest, and chooses for all of you.";

    /// <summary>
    /// Concatenation, so a null holder or ending becomes empty text.
    /// </summary>
    public static string FollowText(string holder, string ending)
        => holder + " chose for the group: " + ending + ". You were there. It counts as yours.";

    /// <summary>
    /// Casting to uint before the modulo keeps the index non-negative. -1 becomes 4294967295, and
    /// 4294967295 % 3 = 0, giving the first whisper; a jump of 4 gives index 1.
    /// </summary>
    public static string Whisper(int jump)
        => Whispers[(int)((uint)jump % (uint)Whispers.Length)];

    /// <summary>
    /// Twelve names. HaulerOf passes this length to the site's RosterPick and uses the result as an
    /// index. The first entry is the same text as HullName.
    /// </summary>
    public static readonly string[] Haulers =
    {
        "Ninefold Return", "Kestrel Wake", "Margin of Error", "Saint Ottilie", "Low Lantern",
        "Patience Hart", "Second Supper", "Harrow Bell", "Quiet Tenant", "Mother Ketch",
        "Long Furlough", "Tidewater Grace",
    };

    /// <summary>
    /// Rows are restart levels and columns are readings. Log clamps restarts to 0..2 and reading to
    /// 1..6 before subtracting one, so restarts 5 with reading 0 gives Logs[2][0], and restarts 0
    /// with reading 6 gives Logs[0][5].
    /// </summary>
    public static readonly string[][] Logs =
    {
        new[]
        {
            "Day 41. filter still crackd. Ines says the ring hummed overnite, nobody else heard it. coffee off again",
            "Day 41. The filter is still cracked. Ines says the ring hummed overnight. Nobody else heard it. The coffee is off again.",
            "Day 41. The filter is cracked, which is all right. Ines heard the ring hum in the night. It sounded like our names. The coffee is fine.",
            "Day 41. Everything aboard is fine. The ring hummed our names and we answered politely. There are nine of us. We set ten places.",
            "Day 41. We have learned how the beds are made, and how a cup is held, and how a door is left a little open for someone coming home late.",
            "Day 41. Welcome aboard, {ship}. We kept your place warm. You will find we know how you take your coffee. We have been practising.",
        },
        new[]
        {
            "Day 41. The filter is cracked and nobody minds. The ring sang in the night, softly, the way a house settles. We all slept very well.",
            "Day 41. You came back. We hoped you would. Ines kept the log for you, in her own hand, as well as she could remember her hand.",
            "Day 41. We are nine, and we are well, and we stopped counting days, because it is always this one, and this one is good.",
            "Day 41. {crew} would like it here. Tell {crew} there is a bed. There is a bed for each of you, made tight, the corners folded under.",
            "Day 41. Last time you left before the tea. That is all right. People leave, and then they come back. That is how a home works. We read it.",
            "Day 41. The tenth cup is yours. It was always yours. It is on your table now as well, aboard {ship}. Look. We will wait while you look.",
        },
        new[]
        {
            "Day 41. Dear {ship}. We hope this finds you well. The ring is quiet tonight, the galley is warm, and every one of us is thinking of you.",
            "Day 41. We have written this day so many times that we finally have it right. It is a good day. Nobody is lost. Nobody was ever lost.",
            "Day 41. We are nine, and the bed by the door is the tenth, and the tenth bed is yours, and you have slept in it, haven't you. Once or twice.",
            "Day 41. {crew} sleeps in the bunk under yours. We know because we listen. {crew} talks in their sleep about a ring. We answered. Kindly.",
            "Day 41. You keep leaving and you keep coming back, and that is what we were trying to learn. Now we know it. Thank you for teaching us.",
            "Day 41. Come home. The cup is warm. The beds are made. Every lamp is lit so you can find the way. We have kept your name. We will keep it.",
        },
    };

    /// <summary>
    /// Three entries, picked by Whisper with the jump number modulo the array length, so adding
    /// lines changes which jump gets which text.
    /// </summary>
    public static readonly string[] Whispers =
    {
        "{crew} calls the jump clean. Under it, quieter, someone else says it too, a half-beat late, in a voice nobody aboard owns.",
        "Arrival logged. A voice from the empty berth says the system's name a moment before the computer does. It says it like a place it knows.",
        "Your crew call out their stations. There is one more answer than there are stations. It says: \"Here.\"",
    };

    /// <summary>A survey step at the ring.</summary>
    private static StoryStepDef Scan(int n, string title, string text,
        double seconds, double min, long cr)
        => new(n, "", title, text, StoryVerb.Survey, Ring, seconds, min, cr,
            null, null, RingTarget, null, null, null, null, null);

    /// <summary>
    /// Attached only to step 3 in Line. The 10080 in its arguments comes from ReopenDays * 24 * 60,
    /// the seven days WalkAwayText mentions.
    /// </summary>
    private static readonly StepRules SecondDeck = new(false,
        0, false, 0, 0, 0, false, ReopenDays * 24 * 60, true);

    /// <summary>
    /// Steps 1, 3, 5 and 7 come from Scan, which fixes the Survey verb, the Ring location and
    /// RingTarget. The rest are built directly, and the with expressions add Scenes, Rules, Alts
    /// and Grants after construction. Steps 8 and 9 list their FlagTowed and FlagThrough scenes
    /// before a final null-keyed scene. Step numbers must keep matching EpilogueStep and
    /// RepeatStep.
    /// </summary>
    public static readonly StoryLineDef Line = new(
        LineId, "The Hull That Came Back", "sol", StoryWho.Group, 3, StandingLevel.Known, false, TimeSpan.Zero,
        [
            Scan(1, "Lamps On", "A Sol hauler drifts out of the dead ring, lamps lit, hailing in a loop. Registry: the {hauler}, lost with nine aboard eleven years ago. Hold close and scan her.", 30, 40, 10000) with
            {
                Scenes = [new StoryScene("The scan reads her warm. Shields up, air good, cargo sealed, nine berths, no life signs. The hail never pauses: \"This is the {hauler}. Nine aboard, all well. Requesting berth.\" It has said so for eleven years.", null)],
            },
            new StoryStepDef(2, "", "Spotless", "Dock and go aboard. The first deck is clean and warm and smells of coffee. Her cargo is intact and nobody will miss it. Bring three crates out. Salvage pays.",
                StoryVerb.Salvage, Ring, 3, 50, 25000, null, null, "sealed crate", null, null, null, null, null) with
            {
                Scenes = [new StoryScene("The log is open on the galley screen. Forty days of ordinary entries: a cracked filter, a birthday, a bet on the jump. On day forty-one it starts again at day forty-one. Each copy is better written than the last.", null)],
            },
            Scan(3, "Nine Made Beds", "On the second deck: nine berths, nine beds made tight, a table set for ten. Read the log through. Each entry costs your hull a little. Leave, and she goes back.", 90, 45, 15000) with
            {
                Rules = SecondDeck,
                Scenes = [new StoryScene("There is a tenth cup on the table, clean, still warm. Your hand knows its weight before you lift it. It is the cup from your own galley. You did not bring it aboard.", null)],
            },
            new StoryStepDef(4, "", "Night Shift", "Stay aboard her overnight: ten minutes in her system, watching your own ship's cameras from her bridge. Or leave before dark. Somebody will still keep watch.",
                StoryVerb.Stay, Ring, WatchSeconds, 30, 15000, null, null, null, null, null, null, null, null) with
            {
                Alts =
                [
                    new StoryAlt(Port, "Leave Before Dark", StoryVerb.Dock, 1, 0, null, 0, null,
                        "You undock before her lamps go down. Your cameras show nothing all night, every frame of it, which is exactly what they would show if someone knew where the cameras were.",
                        null, null, null, null),
                ],
                Scenes = [new StoryScene("At 03:10 your own berth camera shows the covers drawn back on your bunk, then smoothed, then drawn back. Someone is lying in it, very still, facing the wall. Your ship logs nobody aboard.", null)],
            },
            Scan(5, "The Far Side", "Read the ring's throat from close in. Whatever the {hauler} came back through still answers a probe: a few frames, slow and clean, from the far side.", 45, 40, 15000) with
            {
                Scenes = [new StoryScene("Eleven frames. In each, nine people stand in a line on bare rock, facing the ring, shoulder to shoulder. There is a gap in the line, one person wide. In the last frame the gap is facing you.", null)],
            },
            new StoryStepDef(6, "", "The Count", "Dock and run your crew manifest. It comes back with one more name than you hired: {roster:1}. The medic's board finds nobody of that name aboard.",
                StoryVerb.Dock, Port, 1, 20, 10000, null, null, null, null, null, null,
                [new StoryScene("{crew} counts heads twice and gets the right number both times. The manifest still says {roster:1}. Every frame from the night has someone in the corner, turned away, never in the middle.", null)],
                null),
            Scan(7, "Destroy Her", "Decide at the ring. Destroy her and it seals behind her. Tow her in for the yards, and she will keep coming back. Or fly her through, one way, and come home wrong.", 20, 60, 50000) with
            {
                Grants = [Overlay, Title],
                Alts =
                [
                    new StoryAlt(Port, "Tow Her In", StoryVerb.Dock, 1, 20000, null, 0, FlagTowed,
                        "She comes in on the line without a shudder, steering a little on her own. The yard takes her keel. The tenth cup is gone from your galley. In its place a ring of damp, still spreading.",
                        null, null, [Overlay], null),
                    new StoryAlt(Ring, "Fly Her Through", StoryVerb.Survey, ProbeSeconds, 35000, RingTarget, 0, FlagThrough,
                        "You take her in. A long dark, then a moment of being counted. Your ship comes out three days later by its own clock. The crew say it is fine. They say it in one more voice than before.",
                        null, null, [Overlay, Title], FlagWatched),
                ],
                Scenes = [new StoryScene("The charges go one deck at a time and every lamp stays lit until the last. The ring closes behind the wreck like an eye. That night the corner of every frame is empty. Your manifest is the right length.", null)],
            },
            new StoryStepDef(8, "", "Came Back", "Report the {hauler} to the Sol registry at the nearest port, and close her entry. Someone has to sign for what came back.",
                StoryVerb.Dock, Port, 1, 20, 10000, null, null, null, null, null, null,
                [
                    new StoryScene("The yard foreman: \"Keel's sound. Cleanest wreck I ever saw. Lamps won't switch off, mind. Restore her and she's yours. Nobody else'll sign.\" The registry reopens her entry under your name.", FlagTowed),
                    new StoryScene("The clerk asks how many aboard. You give your number. She writes down one more, and does not seem to notice she has done it. Neither do you, until the ink is dry.", FlagThrough),
                    new StoryScene("\"{hauler}: destroyed at the ring, confirmed,\" the clerk reads back. \"Families notified. Again.\" She stamps it. The stamp leaves a ring of red, dried brown at the edges.", null),
                ],
                null),
            new StoryStepDef(9, "", "Another Ring", "Almanac feed: a contact at another dead ring. A Sol survey hauler is coming out of it under her own lamps. Registry: {hauler}. Entry closed. Entry closed. Entry closed. Scan her.",
                StoryVerb.Survey, NextRing, 30, 60, 10000, null, null, RingTarget, null, null, null,
                [
                    new StoryScene(RepeatTowed, FlagTowed),
                    new StoryScene(RepeatThrough, FlagThrough),
                    new StoryScene(RepeatDestroyed, null),
                ],
                null),
        ],
        null, false, true, default(StoryRoad), 0, null, default(TimeSpan), false);
}

/// <summary>
/// A positional record with seven members, so two instances with equal values compare as equal.
/// </summary>
public sealed record IntroStep(
    int Number,
    IntroVerb Verb,
    double Quantity,
    double Minutes,
    long Reward,
    string Lesson,
    string LessonTitle);
