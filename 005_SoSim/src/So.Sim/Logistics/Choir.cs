/*
 * Defines one complete story line as static data: place and item ids, step numbers, flag names,
 * timings, text and the assembled StoryLineDef. The seeded helpers are pure functions of a seed
 * and a step, so a given run always gets the same picks. LostFor draws six ship names, AskedIndex
 * gives each of the three wrecks a different one of those six, DecoyIndex picks another, and
 * BranchOfSlot shuffles which choice slot holds which branch at a wreck. In Line, steps 1–3 and 7
 * hold in the seam's dead air, steps 4–6 jump to the wrecks, and step 8 docks at the port, where
 * the scene shown depends on the flag set by the choice.
 */
namespace So.Sim.Logistics;

using So.Sim.Social;

/// <summary>
/// The Choir in the Dead Air: a story line in a dead-air seam. The wrecks in the seam
/// read out their last logs and ask for a name; at the end the voice asks for yours,
/// and you answer, stay silent or sing it back.
/// </summary>
public static class Choir
{
    /// <summary>
    /// Passed as the first argument of Line, so it identifies the whole line.
    /// </summary>
    public const string LineId = "choir_dead_air";
    public const int QuestLine = 13;

    public const string Seam = "q13seam";
    public const string Port = "q13port";
    public const string Wreck1 = "q13wreck1";
    public const string Wreck2 = "q13wreck2";
    public const string Wreck3 = "q13wreck3";
    /// <summary>
    /// All five place ids, in the order seam, port, then the three wrecks.
    /// </summary>
    public static readonly IReadOnlyList<string> Places = new[] { Seam, Port, Wreck1, Wreck2, Wreck3 };

    /// <summary>
    /// WreckTarget is the target of every wreck step and AtWreck alt. DeadAir is the target of
    /// every seam hold, both the main steps and the Hold alts.
    /// </summary>
    public const string WreckTarget = "choirwreck";
    public const string DeadAir = "null_zone";

    /// <summary>
    /// Grant ids: TheChoice grants Beam, its Stay Silent alt grants Title, and Epilogue grants
    /// Tone.
    /// </summary>
    public const string Beam = "enc.beam.choir_violet";
    public const string Tone = "enc.comm.choir_hail";
    public const string Title = "enc.title.heard_the_choir";

    /// <summary>
    /// These must match the step numbers given to each StoryStepDef in Line. IsWreck depends on
    /// 4..6 being contiguous, and AskedIndex and BranchOfSlot compute offsets as step minus
    /// FirstWreck.
    /// </summary>
    public const int OneTone = 1;
    public const int TheHail = 2;
    public const int TheRoster = 3;
    public const int FirstWreck = 4;
    public const int SecondWreck = 5;
    public const int ThirdWreck = 6;
    public const int TheChoice = 7;
    public const int Epilogue = 8;

    /// <summary>
    /// Line up with a wreck step's main action and its two alts in listed order: say the asked
    /// ship, say another ship, say one of your own.
    /// </summary>
    public const int RightName = 0;
    public const int WrongName = 1;
    public const int CrewName = 2;

    /// <summary>
    /// The hail step's main action and its single Cut the Comm alt.
    /// </summary>
    public const int PressHail = 0;
    public const int CutComm = 1;

    /// <summary>The choice's three branches: 0 answer, 1 stay silent, 2 sing it back.</summary>
    public const int AnswerBranch = 0, SilentBranch = 1, SingBranch = 2;
    /// <summary>
    /// Passed into Line right after the announcer.
    /// </summary>
    public const int HookJumps = 3;
    /// <summary>
    /// Size of the drawn roster. In DecoyIndex, LostCount - 1 = 5 gives offsets 1..5, so the decoy
    /// can never be the asked name. For example, asked 4 with a mix remainder of 3 gives (4+1+3)%6
    /// = 2.
    /// </summary>
    public const int LostCount = 6;

    public const int Days = 19;
    /// <summary>
    /// Hold durations in seconds for the seam steps, the wreck steps and their alts. The choice
    /// alts reuse ChoiceSeconds, so every branch of a step takes the same time.
    /// </summary>
    public const double ToneSeconds = 20, HailSeconds = 30, RosterSeconds = 45, WreckSeconds = 30, ChoiceSeconds = 30;
    public const long DialogAgainSeconds = 120;
    /// <summary>
    /// ReopenDays times 24 times 60 is 4320, the ReopenMinutes value in Walks. RepeatDays becomes
    /// the final TimeSpan argument of Line.
    /// </summary>
    public const double ReopenDays = 3, RepeatDays = 30;
    /// <summary>
    /// 600 seconds is ten minutes.
    /// </summary>
    public const long CopyAfterSeconds = 600;
    public const double AnsweredMinutes = 20;
    public const double FollowDays = 1;
    /// <summary>
    /// 1500 seconds is 25 minutes, and 21600 seconds is six hours.
    /// </summary>
    public const long FollowEverySeconds = 1500;
    public const long MarkEverySeconds = 21600;
    /// <summary>
    /// EndingFlag maps the choice's branches onto these three flags. The Epilogue scenes are keyed
    /// by FlagAnswered and FlagSilent, and the third scene has no flag.
    /// </summary>
    public const string FlagAnswered = "enc.choir.answered", FlagSilent = "enc.choir.silent", FlagSang = "enc.choir.sang";
    public const string FlagJitter = "enc.choir.jitter", FlagFollowed = "enc.choir.followed", FlagMarked = "enc.choir.marked";
    /// <summary>
    /// Ends with a dot, so a suffix is appended to it as with the prefixes below.
    /// </summary>
    public const string FlagCopy = "enc.choir.copy.";
    public const string PickPrefix = "enc.choir.pick.", SaidPrefix = "enc.choir.said.";
    public const string SangRecordPrefix = "choir.sang.", CopyScene = "choir.copy";
    /// <summary>
    /// PickFlag(4, 2) yields "enc.choir.pick.4.2", and SangRecord(7) yields "choir.sang.7".
    /// </summary>
    public static string PickFlag(int step, int slot) => PickPrefix + step + "." + slot;
    public static string SangRecord(uint system) => SangRecordPrefix + system;

    /// <summary>
    /// Only steps 2, 4, 5, 6 and 7 have a scene key; any other step gets an empty string.
    /// </summary>
    public static string SceneOf(int step) => step switch
    {
        TheHail => "choir.hail",
        FirstWreck => "choir.wreck_master",
        SecondWreck => "choir.wreck_counter",
        ThirdWreck => "choir.wreck_doctor",
        TheChoice => "choir.answer",
        _ => "",
    };

    /// <summary>
    /// BranchOfSlot rotates slots only for these steps. If the remainder at step 5 is 2, slot 0
    /// holds branch 2, slot 1 holds branch 0 and slot 2 holds branch 1. SlotOfBranch inverts this
    /// by searching the three slots.
    /// </summary>
    public static bool IsWreck(int step) => step is >= FirstWreck and <= ThirdWreck;
    /// <summary>
    /// Any step that is not the first or second wreck, including non-wreck steps, maps to Wreck3.
    /// </summary>
    public static string WreckPlace(int step) => step switch
    {
        FirstWreck => Wreck1,
        SecondWreck => Wreck2,
        _ => Wreck3,
    };

    /// <summary>The lost ships; a seed picks six of them.</summary>
    public static readonly string[] LostShips =
    [
        "Patient Margin", "Anna Vey", "Second Harvest", "Kindly Light", "Tolliver's Due",
        "Small Mercy", "The Long Way Round", "Ninth of Ambry", "Hester Coyle", "Good Weather",
        "Quiet Word", "Three Sisters", "Fair Copy", "Marrow Line", "Dorothy Ash",
        "Slow Return", "Plain Dealing", "Lamplighter", "Ask Me Tomorrow", "Ruth and Sons",
        "Old Reckoning", "Salt Daughter", "Civil Answer", "Everyone Aboard",
    ];

    /// <summary>
    /// Sorts all 24 names by a seeded hash of each name and takes the first six. The ordinal ThenBy
    /// settles equal hashes, so the same seed always yields the same six in the same order.
    /// AskedIndex, DecoyIndex and the {lost1}..{lost6} text positions index into this list.
    /// </summary>
    public static IReadOnlyList<string> LostFor(ulong seed) =>
        [.. LostShips.OrderBy(n => SplitMix.Mix(seed, StoryVerbs.Seed(n), 0)).ThenBy(n => n, StringComparer.Ordinal).Take(LostCount)];

    /// <summary>The name the voice asks for at each wreck: one of the six, never the same twice.</summary>
    public static int AskedIndex(ulong seed, int step)
        => Enumerable.Range(0, LostCount).OrderBy(i => SplitMix.Mix(seed, 50177, (ulong)i)).ThenBy(i => i).ToArray()[Math.Clamp(step - FirstWreck, 0, 2)];

    /// <summary>A decoy from the other five, never the asked one.</summary>
    public static int DecoyIndex(ulong seed, int step)
        => (AskedIndex(seed, step) + 1 + (int)(SplitMix.Mix(seed, 50178, (ulong)step) % (LostCount - 1))) % LostCount;

    /// <summary>
    /// Index 0..5 names a position in the drawn roster. Ordinal clamps out-of-range values to
    /// "first" or "sixth" rather than throwing.
    /// </summary>
    static readonly string[] Ordinals = ["first", "second", "third", "fourth", "fifth", "sixth"];
    public static string Ordinal(int index) => Ordinals[Math.Clamp(index, 0, LostCount - 1)];

    /// <summary>At a wreck the seed rotates which branch each slot holds; elsewhere slot and branch are the same.</summary>
    public static int BranchOfSlot(ulong seed, int step, int slot)
        => IsWreck(step) ? (slot + (int)(SplitMix.Mix(seed, 50179, (ulong)step) % 3)) % 3 : slot;
    /// <summary>The slot that holds a branch.</summary>
    public static int SlotOfBranch(ulong seed, int step, int branch) => Enumerable.Range(0, 3).First(slot => BranchOfSlot(seed, step, slot) == branch);

    /// <summary>
    /// The port and seam names are interpolated here by C#. The brace tokens in the other texts are
    /// plain characters, left in the strings for substitution elsewhere.
    /// </summary>
    public static string HookText(string port, string seam)
        => $"From the traffic log at {port}: every ship through {seam} drops off comm for the same eleven minutes. Nobody has filed it. The last three who went to look filed nothing at all.";

    /// <summary>The beats read out during a step.</summary>
    public static IReadOnlyList<string> BeatsOf(int step) => step switch
    {
        TheRoster =>
        [
            "The first: {lost1}. The second: {lost2}. {crew} says those are ships, not people. Nobody asked {crew}.",
            "The third: {lost3}. The fourth: {lost4}. A stranger's cadence says the fourth one twice, as if the first time did not take.",
            "The fifth: {lost5}. The sixth: {lost6}. Then all of them together, very low, asking for something. It sounds like please. It is in no language you have.",
        ],
        TheChoice =>
        [
            "'{ship},' it says, in your voice, with no question in it. Nobody aboard has said your ship's name since you came in.",
            "'{days} days,' it says. That is all of it. You ask {crew} what it said and {crew} tells you the number before you have finished asking.",
        ],
        _ => [],
    };

    /// <summary>An alt held in the seam's dead air.</summary>
    static StoryAlt Hold(string title, double seconds, long reward, string scene, IReadOnlyList<string>? grants = null)
        => new(Seam, title, StoryVerb.InField, seconds, reward, DeadAir, Scene: scene, Grants: grants);

    /// <summary>An alt at one of the wrecks.</summary>
    static StoryAlt AtWreck(string place, string title, long reward, string scene)
        => new(place, title, StoryVerb.Jump, WreckSeconds, reward, WreckTarget, Scene: scene);

    /// <summary>The flag a branch of the choice ends the line on.</summary>
    public static string EndingFlag(int branch) => branch == SingBranch ? FlagSang : branch == SilentBranch ? FlagSilent : FlagAnswered;

    /// <summary>
    /// Fixed texts for the ways out of the line. WalkAwayText's three days matches ReopenDays.
    /// </summary>
    public const string DebrisText = "Small pieces of hull turn slowly round the wreck. Nothing here has been salvaged. Everyone who came this far had something else to do.";
    public const string WalkAwayText = "The comm comes back on the way out. Your log says you were never hailed. Something kept what it had: a second of your voice, your ship's ID, how you press the key. In three days {seam} will be calling again.";
    /// <summary>
    /// Three alternative lines that still carry unfilled {ship} and {crew} tokens.
    /// </summary>
    public static readonly string[] Hallucination =
    [
        "A second {ship} on your scope, off your wing, matching you. It is gone on the next sweep. The log has it for an hour.",
        "{crew} is calling a count and you have been answering. You do not know for how long. {crew} says you started it.",
        "You count the voices on the comm. It is switched off. There is one more than yesterday, and it is very near the set.",
    ];
    /// <summary>
    /// Five lines using {crew}, {crew:2}, {lost1}..{lost3}, {ship}, {days} and {seam}, so the first
    /// three roster names must be available wherever these are filled.
    /// </summary>
    public static readonly string[] FollowLines =
    [
        "{crew} says your name on an empty channel. {crew} is asleep two decks down. '{days} days,' it adds, in {crew}'s voice, helpfully.",
        "{lost1}. {lost2}. {lost3}. Read out in {crew:2}'s voice, on no band at all, while {crew:2} sits across from you eating.",
        "The comm clears its throat. '{ship},' it says. 'We can wait. You have {days} days.' It said that yesterday. It will say it tomorrow.",
        "Someone keeps thanking you, a long way off, for something you did not do. {crew} has started to answer on your behalf.",
        "A hail from {seam}, relayed through three stations that have no record of it. It is only breathing. The breath is in the wrong places.",
    ];
    /// <summary>
    /// Text for a wrong or incomplete song, the quiet seam and the record, all still holding a
    /// {seam} token.
    /// </summary>
    public const string MarkText = "The dead air here knows the tune. Something hums the first bar as you come in, and stops when you listen.";
    public const string QuietText = "The dead air at {seam} draws in. Not far. Every pilot after you will find the edge is not where it was, and will not know why. It is in the Almanac now, with your name and not the seam's.";
    public const string WrongSongText = "It sings your three names back to you, better than you did. One of them was never asked for. The dead air at {seam} does not move, and something in it thanks you for the new one.";
    public const string RecordSubject = "a dead-air seam, sung smaller";

    /// <summary>
    /// Shared rules for steps 1 through 7; Epilogue does not pass them. ReopenMinutes is three days
    /// in minutes, and RestartLine is set.
    /// </summary>
    static readonly StepRules Walks = new(NoFire: false, SilentUnder: 0, KeepCargo: false, DeadlineMinutes: 0,
        Tolerance: 0, RipenMinutes: 0, AtTide: false, ReopenMinutes: 4320, RestartLine: true);

    /// <summary>
    /// Steps run One Tone through Epilogue. Each Hold alt stays in the seam for the same seconds as
    /// its step, and each AtWreck alt pays the same 10000 as its wreck step. The Epilogue's flagged
    /// scenes come before the unflagged one.
    /// </summary>
    public static readonly StoryLineDef Line = new(
        LineId, "The Choir in the Dead Air", "independent", StoryWho.Announcer, HookJumps, StandingLevel.Known, false, TimeSpan.Zero,
        [
            new StoryStepDef(OneTone, "", "One Tone",
                "Your comm goes at the edge of the dead air in {seam}. Then one tone, held. The nav has started to wander. Go in and hold. Shields do not recover in there, and you cannot jump from it.",
                StoryVerb.InField, Seam, ToneSeconds, 8, 4000, null, null, DeadAir, Walks,
                Scenes: [new("The tone does not waver. {crew} checks the set and finds it switched off. The tone goes on. {crew} leaves the set off and does not bring it up again.", null)]),
            new StoryStepDef(TheHail, "", "Press Hail",
                "The set is off and the tone is still there, like a carrier when someone is about to speak. Hold in the dead air. You will want to press hail. You may cut the comm and go.",
                StoryVerb.InField, Seam, HailSeconds, 8, 6000, null, null, DeadAir, Walks,
                Alts: [Hold("Cut the Comm and Go", HailSeconds, 0, "The breaker comes out in your hand and the tone stops. In the silence you hear your hail go out anyway, the one you never sent. {crew} asks who you were calling.")],
                Scenes: [new("{crew} comes up from the deck below. 'Who was using my voice?' {crew:2} does not look up. 'It knew what my mother called me,' {crew:2} says. 'I never told anyone on this ship.'", null)]),
            new StoryStepDef(TheRoster,
                "",
                "The Roster", "The voices have started reading something out, one after another, with the care a clerk gives a list. Hold and listen. Remember the order if you can. None of them is on your ship.",
                StoryVerb.InField, Seam, RosterSeconds, 10, 8000, null, null, DeadAir, Walks,
                Scenes: [new("Six hulls. {crew} tries every registry in reach. They are not from the war that made this place; that war is older than people. They are ships somebody knew. One voice has stopped reading and gives you a bearing.", null)]),
            new StoryStepDef(FirstWreck,
                "",
                "Say the Ship It Asks For", "The bearing ends at a wreck no bigger than a shuttle, past the worst of the dead air. Hold near it and read its last log. It wants a name said aloud. It tells you which, in its way.",
                StoryVerb.Jump, Wreck1, WreckSeconds, 10, 10000, null, null, WreckTarget, Walks,
                Alts: [AtWreck(Wreck1, "Say Another Ship", 10000, "That was not the one. Somebody says thank you anyway, a long way off, and very pleased. The master's log starts again from the top. It is still reading when you leave."),
                       AtWreck(Wreck1, "Say One of Your Own", 10000, "The voice repeats it, carefully, practising. Down the deck {crew} stops mid-sentence and sits on the floor. There is blood in both ears. {crew} asks who called, and asks again, and then asks you to stop.")],
                Scenes: [new("The master's voice stops halfway through a word. Then, very clearly: 'Thank you.' The air on your deck tastes of old filters for a moment. {crew} has stopped speaking to you, and cannot say why.", null)]),
            new StoryStepDef(SecondWreck,
                "",
                "Say the Ship It Asks For", "The next voice leads further out, to a wreck you could tow with a mining tug. It has not stopped counting since before you were born. Hold near it and read what it left.",
                StoryVerb.Jump, Wreck2, WreckSeconds, 10, 10000, null, null, WreckTarget, Walks,
                Alts: [AtWreck(Wreck2, "Say Another Ship", 10000, "It loses its place. It has not lost its place in all this time. It goes back to one, without complaint, and starts again, and somewhere behind it another voice says thank you for the name."),
                       AtWreck(Wreck2, "Say One of Your Own", 10000, "'Forty-six,' the young voice says. 'That is {crew}. Forty-seven.' {crew} is counting under their breath at the galley table and does not know it. There is blood on the cup. They keep counting.")],
                Scenes: [new("'Forty-five,' it says. 'Forty-five. Thank you. Can I stop?' Nothing answers it. It stops. {crew:2} goes to the far side of the deck for the rest of the watch, and looks at the comm a lot.", null)]),
            new StoryStepDef(ThirdWreck,
                "",
                "Say the Ship It Asks For", "The last voice is very kind. Its wreck has a medical flash and a hatch cut open from inside. Hold near it and read what the doctor left. She has been expecting you. She says so.",
                StoryVerb.Jump, Wreck3, WreckSeconds, 10, 10000, null, null, WreckTarget, Walks,
                Alts: [AtWreck(Wreck3, "Say Another Ship", 10000, "'No,' she says, gently, in both voices. 'That is someone else's. I will see they get it.' Someone a long way off says thank you. The doctor's log goes on being kind to nobody."),
                       AtWreck(Wreck3, "Say One of Your Own", 10000, "'Oh, well done,' she says. 'We can take that one now.' {crew} is on the deck when you get there, calm, bleeding from the ears, saying it does not hurt, in a voice with no breath in it.")],
                Scenes: [new("'There,' she says. 'That is everyone. They were so good.' One of her two voices stops. The other goes on a while alone, and it is not kind at all. {crew} asks if you would turn the comm off. It is off.", null)]),
            new StoryStepDef(TheChoice,
                "",
                "Answer to It", "Every voice in {seam} has stopped but one. It is using your voice now. Go back into the dead air and hold. It has something to tell you, and then it will want a name.",
                StoryVerb.InField, Seam, ChoiceSeconds, 15, 40000, null, null, DeadAir, Walks,
                Alts: [Hold("Stay Silent", ChoiceSeconds, 30000, "You fly out with the key still warm. They do not stay behind. {crew} has stopped using the comm room when it is on, and then when it is off. You will be hearing them for a day. It will not feel like a day.", new[] { Title }),
                       Hold("Sing It Back", ChoiceSeconds, 15000, "It stops. For the first time there is nothing on the comm at all, and {crew} starts to cry and does not know it. You will carry the tune out with you. It leaves a mark, very faint, where the voice was.", null)],
                Scenes: [new("You come back with your hand on the key and eleven minutes missing. {crew} logged it: you spoke the whole time, in several voices, comm off. Your weapon mounts have a violet cast now. Nobody will go near them.", null)],
                Grants: [Beam]),
            new StoryStepDef(Epilogue, "", "A Thank You", "Your comm reads clean. It has read clean since {seam}. Dock at {port} and have someone look anyway: every hail you take now starts half a second early, on one held tone.",
                StoryVerb.Dock, Port, 1, 8, 10000,
                Scenes:
                [
                    new("The tech plays it back and turns it up. Your hails, and under each a great many people, very quietly, saying your ship's name. They do it well. You taught them. It is still {days} days. It always will be.", FlagAnswered),
                    new("The tech plays it back and frowns. Under every hail you took today, someone breathing. 'It is not on the recording,' the tech says, then, after a while, not looking at you: '{days} days. Why did I say that?'", FlagSilent),
                    new("The tech plays it back. Your hails, and under each, small and getting smaller, a voice that says thank you. It asks for nothing. The tone can be switched off. It is the first thing out there that can.", null),
                ],
                Grants: [Tone]),
        ], null, false, true, default, 0, null, TimeSpan.FromDays(RepeatDays), false);
}
