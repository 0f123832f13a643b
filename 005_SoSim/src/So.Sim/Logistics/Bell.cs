/*
 * Defines the eighth story line as static data, plus the timing math for its long wait at the
 * crossing. Its eight steps read three beacons, land at the port, hold at a fourth mark and at the
 * crossing, and run a 1,200 s Sync at the crossing. The line ends either by sealing the chart at
 * the port or, through an alt that sets FlagRung, by holding at the crossing to ring it on. During
 * the Sync, Ticks holds the ever-closer beacon ticks, Beats the timed narration, and StrikeSecond
 * the single stroke; TicksBetween, BeatsDue and StrikesBetween each report what falls within a
 * span of elapsed seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using So.Catalog;
using So.Sim.Social;

namespace So.Sim.Logistics;

/// <summary>
/// The Bell That Rings Late. Three beacons tick one second apart, a fourth points to a crossing,
/// and after twenty minutes there one stroke arrives. The chart that comes of it is kept, or rung
/// on down the road.
/// </summary>
public static class Bell
{
    public const string LineId = "bell_rings_late";
    public const int QuestLine = 8;

    /// <summary>
    /// Each beacon hosts one read step, and all three reads hold on BeaconTarget.
    /// </summary>
    public const string Beacon1 = "q8beacon1";
    public const string Beacon2 = "q8beacon2";
    public const string Beacon3 = "q8beacon3";
    public const string Port = "q8port";

    /// <summary>
    /// Marks for TheFourth and TheCrossing; Crossing also hosts the Sync step and the Ring It On
    /// alt.
    /// </summary>
    public const string Fourth = "q8fourth";
    public const string Crossing = "q8cross";

    public static readonly IReadOnlyList<string> Places = new[] { Beacon1, Beacon2, Beacon3, Port, Fourth, Crossing };
    public const string BeaconTarget = "bellbeacon";
    public const string FourthTarget = "bellfourth";
    public const string CrossingTarget = "bellcross";

    public const string Trail = "enc.trail.bell_bronze";
    public const string Beam = "enc.beam.bell_bronze";

    public const string Title = "enc.title.chime_hearer";

    /// <summary>
    /// Step numbers 1 to 8, in the order Line lists them.
    /// </summary>
    public const int FarTick = 1;
    public const int NextTick = 2;
    public const int ThirdTick = 3;
    public const int PhaseChart = 4;
    public const int TheFourth = 5;
    public const int TheCrossing = 6;
    public const int TheChime = 7;
    public const int TheChart = 8;
    /// <summary>
    /// Keep and RingOn number the two ways TheChart can close: the main landing at Port and its
    /// single alt at the crossing.
    /// </summary>
    public const int Keep = 0;
    public const int RingOn = 1;

    public const int HookJumps = 3;

    /// <summary>
    /// Matches the three read steps FarTick, NextTick and ThirdTick.
    /// </summary>
    public const int ReadBeacons = 3;

    /// <summary>
    /// Matches the three bearings named in TheChart's text.
    /// </summary>
    public const int ChartSites = 3;

    public const int ChartJumps = 24;

    /// <summary>
    /// Hold time for each of the three beacon reads.
    /// </summary>
    public const double ReadSeconds = 30d;

    public const double FourthSeconds = 60d;

    public const double CrossingSeconds = 20d;

    /// <summary>
    /// Quantity of TheChart's Ring It On alt.
    /// </summary>
    public const double RingSeconds = 40d;

    /// <summary>
    /// Sync length of TheChime, twenty minutes: the strike comes 60 s before the end, and the last
    /// beat at 1,170 s.
    /// </summary>
    public const double ChimeSeconds = 1200d;

    /// <summary>
    /// Every tick from BuildTicks lands before this second, because 0.92^n never reaches zero.
    /// </summary>
    public const double StrikeSecond = 1140d;

    public const double StrokeSpeed = 14d;

    /// <summary>
    /// Each gap between ticks is this fraction of the one before: 91.2 s, then about 83.9 s, and so
    /// on.
    /// </summary>
    public const double TickRatio = 0.92;

    /// <summary>
    /// Smallest gap BuildTicks will accept; the first gap that would fall under it ends the series.
    /// </summary>
    public const double LastGap = 0.75;

    public const string SiteKey = "enc.bell.site.";

    /// <summary>
    /// Set by TheChart's Ring It On alt.
    /// </summary>
    public const string FlagRung = "enc.bell.rung";

    /// <summary>
    /// BuildTicks reads only constants, so its place among the static initialisers does not change
    /// the result.
    /// </summary>
    public static readonly double[] Ticks = BuildTicks();

    /// <summary>
    /// True only for a window that starts before 1,140 s and reaches it, so the adjacent windows
    /// (1130, 1140] and (1140, 1150] report the strike once, in the first.
    /// </summary>
    public static bool StrikesBetween(double from, double to) => from < StrikeSecond && to >= StrikeSecond;

    /// <summary>
    /// Entries must stay in ascending order of at, because BeatsDue stops at the first entry later
    /// than progress; this is why the strike beat sits between 1,100 and 1,170.
    /// </summary>
    public static readonly (double at, string text)[] Beats =
    {
        (5, "You cut the drive. All four ticks on one speaker now, a long way apart. {crew}: 'Do we do anything?' There is nothing to do. That has been the plan for a very long time."),
        (180, "{crew} has it worked out. A bell rang forty light years from here, somewhere no chart keeps, and the beacons were laid out to hand the note along. Each one holds it, then passes it on. The whole road is one sound, going slowly."),
        (420, "{crew} runs it again. 'Forty years by light. But they hold it. Every relay holds it.' So it did not ring forty years ago. It rang before anyone on Earth had a word for bell, and it is only arriving now."),
        (660, "There are {beacons} of them left in this world, ticking for nobody. You did not put them here. You have no idea who they meant this for. You are quite sure it was not you."),
        (840, "The ticks have closed up enough to count on one hand. {crew} turns the speaker down and then, without saying anything, turns it back up."),
        (1000, "The ship's clocks have started to agree with the beacons, by a hair, as if something large has gone by and taken them along. Nobody touches them. Nobody is sure which one is right any more."),
        (1100, "Nearly one note. The frames have started to ring with it, faintly, from the keel. {crew} has one hand flat on the bulkhead and has not noticed."),
        (StrikeSecond, "It arrives. It is not loud. It is the lowest thing you have ever felt through a hull, one stroke, and it goes through you and on. Every loose thing in {cross} leans away from where you are. Nobody rang it for you."),
        (1170, "Then the echoes, late, from three places the map calls empty. Something out there is solid enough to answer. {crew} marks the bearings with an unsteady hand and does not ask what they are."),
    };

    /// <summary>
    /// Counts the beats due by progress as a prefix: at 200 s the beats at 5 and 180 are due,
    /// giving 2; at 1,140 s the count is 8, with the strike included.
    /// </summary>
    public static int BeatsDue(double progress)
    {
        int n = 0;
        while (n < Beats.Length && Beats[n].at <= progress) n++;
        return n;
    }

    /// <summary>Ascending: each interval is 8% shorter than the last, until two ticks would fall
    /// closer together than <see cref="LastGap"/>.</summary>
    static double[] BuildTicks()
    {
        // Tick n falls at 1140 × (1 − 0.92^n): 0, 91.2, about 175.1, and so on. The gap from tick
        // 58 to tick 59 would be about 0.72 s, under LastGap, so the array ends with 59 ticks, the
        // last near 1,131 s.
        var ticks = new List<double>();
        for (int n = 0; ; n++)
        {
            double t = StrikeSecond * (1d - Math.Pow(TickRatio, n));
            // The n > 0 check guards ticks[^1], which would throw on the still-empty list during
            // the first pass.
            if (n > 0 && t - ticks[^1] < LastGap) return ticks.ToArray();
            ticks.Add(t);
        }
    }

    /// <summary>How many of the ticks a half-open (from, to] window strikes.</summary>
    public static int TicksBetween(double from, double to) => to <= from ? 0 : Ticks.Count(t => t > from && t <= to);

    /// <summary>
    /// Rules shared by every step of Line; every field is zero or false, so ReopenMinutes is 0
    /// here.
    /// </summary>
    static readonly StepRules Walks = new(
        NoFire: false,
        SilentUnder: 0, KeepCargo: false,
        DeadlineMinutes: 0, Tolerance: 0, RipenMinutes: 0,
        AtTide: false, ReopenMinutes: 0);

    /// <summary>
    /// far and next name the two beacons whose ticks the scope logs; they are joined in as given.
    /// </summary>
    public static string HookText(string far, string next) =>
        "Your scope logs a tick from " + far + ", the way it logs any old beacon. Then one " +
        "from " + next + ". They have kept the same period since before anyone logged them. They " +
        "are exactly one second apart, and that is not how old things drift.";

    /// <summary>
    /// who and system fill the report of a chart rung on by someone else; NewsText below takes the
    /// same pair.
    /// </summary>
    public static string RungOnText(string who, string system) =>
        $"A chart comes over the old beacon band from {system}, with no hail on it: three deep bearings, " +
        $"already in your log. {who} rang it on. Nobody asked them to.";

    public static string NewsText(string who, string system) =>
        $"The Bellmakers' road: {who} heard the chime at {system} and rang its chart on down the beacons " +
        "for anyone listening";

    /// <summary>
    /// Fixed text with no placeholders, for a hold with no room left for the chart sheets.
    /// </summary>
    public const string NoRoomText =
        "Three sheets and no room in the hold for one more sheet of anything. " +
        "Cade looks at your manifest, reads the bearings into your log instead, " +
        "and burns the sheets. 'Now it is only you who knows. Try not to die.'";

    /// <summary>
    /// Tier 3, with "independent" as People. Steps 1 to 3 each hold ReadSeconds at one beacon;
    /// PhaseChart and TheChart land at Port; TheChime is the only Sync step and grants Trail, Beam
    /// and Title together. TheChart's alt swaps the landing for a RingSeconds hold at the crossing
    /// and sets FlagRung, at the same 5,000 reward.
    /// </summary>
    public static readonly StoryLineDef Line = new(
        Id: LineId,
        Name: "The Bell That Rings Late",
        People: "independent",
        Who: StoryWho.Sim,
        Tier: 3,
        MinLevel: StandingLevel.Trusted,
        Watchline: false,
        Gap: TimeSpan.Zero,
        Steps: new[]
        {
            new StoryStepDef(
                Number: FarTick, Chapter: "", Title: "The Far Tick",
                Text: "The beacon at {beacon1} still ticks, as the Bellmakers' beacons do, for nobody. Hold " +
                      "within 3 km for thirty seconds and take its phase against your own clock.",
                Verb: StoryVerb.Hold, Place: Beacon1, Quantity: ReadSeconds,
                Minutes: 30, Reward: 5000,
                Target: BeaconTarget, Rules: Walks,
                Scenes: new[]
                {
                    new StoryScene("Reading: +3.000 s against the pattern. {crew} runs it twice. " +
                                   "'Our clock is fine. It is the beacon that is out, by exactly three " +
                                   "seconds. Nothing is exactly anything out here.'"),
                }),
            new StoryStepDef(
                Number: NextTick, Chapter: "", Title: "The Next Tick",
                Text: "The next beacon along is at {beacon2}. Thirty seconds, within 3 km. If this one is " +
                      "three seconds out as well, it is a fault in your clock and you can go home.",
                Verb: StoryVerb.Hold, Place: Beacon2, Quantity: ReadSeconds,
                Minutes: 30, Reward: 5000,
                Target: BeaconTarget, Rules: Walks,
                Scenes: new[]
                {
                    new StoryScene("Reading: +2.000 s. It has not drifted by anything you can measure in " +
                                   "all the time it has been here. {crew} has stopped calling it an error " +
                                   "and has started calling it a count."),
                }),
            new StoryStepDef(
                Number: ThirdTick, Chapter: "", Title: "The Third Tick",
                Text: "The third is at {beacon3}, closer in. Thirty seconds, within 3 km. Two points make " +
                      "a line. Three make something you have to take to someone.",
                Verb: StoryVerb.Hold, Place: Beacon3, Quantity: ReadSeconds,
                Minutes: 30, Reward: 5000,
                Target: BeaconTarget, Rules: Walks,
                Scenes: new[]
                {
                    new StoryScene("Reading: +1.000 s. Three beacons, one second apart, falling toward a " +
                                   "zero no chart has on it. {crew}: 'What is it counting down to?' A " +
                                   "while later: 'How long has it been counting?'"),
                }),
            new StoryStepDef(
                Number: PhaseChart, Chapter: "", Title: "The Phase Chart",
                Text: "Three numbers are not a chart. Dock at {bellport} and have the phases drawn on a " +
                      "Site Chart by the keeper there, Imre Cade, who is paid to doubt you and does it " +
                      "for free as well.",
                Verb: StoryVerb.Land, Place: Port, Quantity: 1d,
                Minutes: 120, Reward: 9000,
                Rules: Walks,
                Scenes: new[]
                {
                    new StoryScene("Cade does not look up. 'Three ticks. Everybody brings me three ticks.' " +
                                   "He draws them anyway. The pencil stops. 'There is a fourth. Not in my " +
                                   "books, and my books are good. {fourth}. Go and be wrong there.'"),
                }),
            new StoryStepDef(
                Number: TheFourth, Chapter: "", Title: "The Fourth Beacon",
                Text: "Cade's chart puts a fourth beacon at a mark in {fourth}, where every survey ever " +
                      "filed shows nothing. Go to the mark and hold within 3 km for sixty seconds. If he " +
                      "is wrong you have lost a day.",
                Verb: StoryVerb.Hold, Place: Fourth, Quantity: FourthSeconds,
                Minutes: 120, Reward: 12000,
                Target: FourthTarget, Rules: Walks,
                Scenes: new[]
                {
                    new StoryScene("Dark, no lamp, no return until you are on it. Phase +0.000 s. Scratched " +
                                   "in the housing: 'T. Orn, survey. Worked it out. Fuel for the crossing or " +
                                   "fuel for home. Going home. Somebody stand there for me.' No date. No " +
                                   "Orn on file."),
                }),
            new StoryStepDef(
                Number: TheCrossing, Chapter: "", Title: "The Crossing",
                Text: "From four phases there is one place where they all read zero at once: a patch of " +
                      "nothing in {cross}. Go and stand in it. Twenty seconds at the mark tells you that " +
                      "you have the right nothing.",
                Verb: StoryVerb.Hold, Place: Crossing, Quantity: CrossingSeconds,
                Minutes: 120, Reward: 5000,
                Target: CrossingTarget, Rules: Walks,
                Scenes: new[]
                {
                    new StoryScene("No wreck, no buoy, no dust worth naming. {crew} puts the four ticks on " +
                                   "one speaker. 'It is coming here. Whatever it is, it has been on the " +
                                   "road for longer than there have been people, and it is coming here.'"),
                }),
            new StoryStepDef(
                Number: TheChime, Chapter: "", Title: "The Chime",
                Text: "Stay in {cross} for twenty minutes, real ones. There is nothing to do and nobody to " +
                      "do it for. If you must go, the count waits for you. It is the only thing out here " +
                      "that will.",
                Verb: StoryVerb.Sync, Place: Crossing, Quantity: ChimeSeconds,
                Minutes: 60, Reward: 20000,
                Rules: Walks,
                Grants: new[] { Trail, Beam, Title },
                Scenes: new[]
                {
                    new StoryScene("It goes out over about a minute. Your engine wash has gone the colour " +
                                   "of old bronze and your mounts throw the same light. It does not clean " +
                                   "off. Next jump {crew} says: 'We are the only ones who know what it " +
                                   "sounded like.'"),
                }),
            new StoryStepDef(
                Number: TheChart, Chapter: "", Title: "Keep the Chart",
                Text: "Three bearings, three deep sites no survey holds. Seal them at {bellport} and they " +
                      "are yours alone, to read or to sell. Or hold 40 s at the crossing and ring them " +
                      "on down the road.",
                Verb: StoryVerb.Land, Place: Port, Quantity: 1d,
                Minutes: 240, Reward: 5000,
                Rules: Walks,
                Scenes: new[]
                {
                    new StoryScene("Cade seals three sheets. He glances at your mounts. 'I will not ask " +
                                   "what it sounded like.' He waits. 'I will not.' He waits a while " +
                                   "longer, then goes back to his books, which are not as good as they " +
                                   "were."),
                },
                Alts: new[]
                {
                    new StoryAlt(
                        Place: Crossing,
                        Title: "Ring It On", Verb: StoryVerb.Hold, Target: CrossingTarget,
                        Quantity: RingSeconds, Reward: 5000, Flag: FlagRung,
                        Scene: "You send it out on the beacon band. The road takes it as it takes " +
                               "everything, with no sign it noticed. Somewhere a scope will show three " +
                               "new marks. {crew}: 'Orn would have.' That is all anyone says about it."),
                }),
        });
}
