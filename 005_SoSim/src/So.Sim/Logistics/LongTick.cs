using So.Sim.Combat;
using So.Sim.Economy;
using So.Sim.Fleet;
using So.Sim.History;
using So.Sim.Social;

namespace So.Sim.Logistics;

/// <summary>
/// The Long Tick is an Independent line built on the line catalog. A line is companies, stages and
/// arcs, and the engine plays it. It reuses the two step shapes the drones already play.
///
/// The Long Tick is a courier's long trip: set a signal going across most of the universe, have it
/// returned, ride it until it leads somewhere, enter a ruin nobody charts and speak to whatever is
/// awake there. It is the Independent's identity in one chain: journeys rather than conflict,
/// science rather than allegiance.
/// </summary>
public static class LongTick
{
    /// <summary>
    /// The id the line is known by in the catalog. Is checks against Line itself, not against this
    /// string.
    /// </summary>
    public const string LineId = "long_tick";
    /// <summary>A courier's deliverable rather than a Watch item: the recording, told apart by its quest id.</summary>
    public const string Signal = "ticksignal";
    /// <summary>The two spots the near pulse is heard from.</summary>
    public const string EarA = "tickear1", EarB = "tickear2";
    /// <summary>Where the two bearings cross: a ruin the star charts carry nothing for.</summary>
    public const string Ruin = "tickruin";
    /// <summary>
    /// A key prefix. The trailing dot means appending a suffix yields a dotted key under the line's
    /// signal keys.
    /// </summary>
    public const string SignalKey = "enc.long_tick.signal.";
    /// <summary>The title the last step grants.</summary>
    public const string Title = "enc.title.long_tick";
    /// <summary>The courier's minimum tier.</summary>
    public const int MinTier = 2;
    /// <summary>How far the Ruin sits: 12 jumps.</summary>
    public const int RuinJumps = 12;
    /// <summary>How far each Ear sits, from the system it is heard in.</summary>
    public const int EarJumps = 2;
    /// <summary>The cycle's period (seconds).</summary>
    public const double CycleSeconds = 720;
    /// <summary>Time to record at an Ear.</summary>
    public const double EarSeconds = 120;
    /// <summary>How long the courier must stay quiet at the ruin.</summary>
    public const double ColdSeconds = 180;
    /// <summary>How long the last read at the mast takes.</summary>
    public const double ReadSeconds = 90;
    /// <summary>How many sightings the last read needs before it is all there.</summary>
    public const int TheLastRead = 6;

    /// <summary>The site kinds a ruin may be.</summary>
    public static bool RuinKinds(SiteKind k) => k is SiteKind.DeadHomeworld or SiteKind.AbandonedColony
        or SiteKind.ArchiveVault or SiteKind.Monument or SiteKind.BuriedCity;

    /// <summary>Every place, in the order playing the line reaches them.</summary>
    public static readonly IReadOnlyList<string> Places =
        new[] { Signal, EarA, EarB, Ruin };

    /// <summary>
    /// Six steps, played in order. Step 1 records at Signal for a full CycleSeconds (720 s). Steps
    /// 2 and 3 record at EarA and EarB for EarSeconds (120 s) each. Steps 4 to 6 all happen at
    /// Ruin, which is why Places lists it once. Step 4 is a 30 s scan, step 5 a silent wait of
    /// ColdSeconds (180 s) under a 0.25 ceiling, and step 6 a scan of ReadSeconds (90 s). The timed
    /// parts add up to 720 + 120 + 120 + 30 + 180 + 90 = 1260 s. Credits rise every step, from 5000
    /// to 14000 for 48000 in all. Only the last step grants Title.
    /// </summary>
    public static readonly StoryLineDef Line = new(LineId, "The Long Tick",
        "independent", StoryWho.Player, MinTier, StandingLevel.Listed, false, TimeSpan.Zero,
        [
        StoryLines.VigilStep(1, "The Signal", "The Long Tick",
            "The tick you decoded is not a beacon. Something past the core keeps time with it. " +
            "Sit in its system through a full cycle and record every pulse.",
            Signal, seconds: CycleSeconds, min: 30, cr: 5000) with
        {
            Scenes = [new("Each pulse arrives late, by the same amount, every time. " +
                "Something is counting slowly, and has been for longer than your people have had ships.")]
        },
        StoryLines.VigilStep(2, "The Signal", "Second Ear",
            "One recording gives a pulse, not a direction. Record it again from the next system out.",
            EarA, seconds: EarSeconds, min: 30, cr: 5000) with
        {
            Scenes = [new("From here the pulse is louder, not fainter. Whatever sends it is not where " +
                "the signal seemed to be. It never was.")]
        },
        StoryLines.VigilStep(3, "The Signal", "Third Ear",
            "Record it once more from another side. Where the bearings cross is where it comes from.",
            EarB, seconds: EarSeconds, min: 30, cr: 6000) with
        {
            Scenes = [new("The bearings cross on a dead world nobody charts for trade. " +
                "The pulse stops for one cycle while you plot it. Then it starts again.")]
        },
        StoryLines.ScanStep(4, "The Ruin", "Where It Points",
            "Fly to the ruin the bearings cross on and scan it. Its makers are long gone. " +
            "Something there still keeps the count.",
            Ruin, target: "star", seconds: 30, min: 45, cr: 8000) with
        {
            Scenes = [new("The ruin is a city laid out round a single mast. Every street faces it. " +
                "Every door was sealed from outside. The mast is still warm.")]
        },
        StoryLines.SilentStep(5, "The Ruin", "Go Cold",
            "The ruin only speaks to the quiet. Shut down what you can and drift. " +
            "Keep your emissions down until it answers.",
            Ruin, seconds: ColdSeconds, coldCeiling: 0.25, min: 45, cr: 10000) with
        {
            Scenes = [new("In the cold it stops ticking and starts talking: one voice, in a tongue no " +
                "living mouth uses, saying one short phrase over the dead city.")]
        },
        StoryLines.ScanStep(6, "The Ruin", "Heard",
            "Hold close to the mast and record the voice until you have all of it. Then leave. " +
            "It knows you listened.",
            Ruin, target: "star", seconds: ReadSeconds, min: 60, cr: 14000) with
        {
            Grants = [Title],
            Scenes = [new("You have it: a language, Heard for the first time in an age. The last phrase " +
                "is a warning. The voice speaks it in your own accent.")]
        }
        ]);

    /// <summary>Whether a step plays this line at all: the fallback and the hand-in read this to know
    /// which journey the courier is on.</summary>
    public static bool Is(StoryLineDef line) => line == Line;

}
