/*
 * Defines the Unsated story line: its site kinds, step and branch numbers, flag strings, texts and
 * boss tuning, ending in the nine-step Line built from them. Numbers turns a tier, party size,
 * learned traits and other modifiers into a BossNumbers record. Tuned, HullSeconds,
 * HullDamagePerSecond and SacShare read that record to shape the creature and estimate the fight.
 * Seeded helpers (ColonyOf, SacPoint, DeadOf, DeadCount) derive fixed per-site choices from the
 * site seed, so the same site gives the same results. Static fields initialise in textual order,
 * so Moves and BountyPay must stay above Line, which reads both.
 */
namespace So.Sim.Logistics;

using So.Sim.Creatures;
using So.Sim.Encounters;
using So.Sim.Fitting;
using So.Sim.History;
using So.Sim.Social;

/// <summary>
/// The Unsated: a nine-step story line and its boss. The trail runs through the hollowed herd, the
/// dead colony and three stations whose logs are heard or burned; then the bait, the low-water hunt
/// and one of three endings (kill, capture the sac, or let it feed).
/// </summary>
public static class Unsated
{
    public const string LineId = "the_unsated";
    public const int QuestLine = 2;
    /// <summary>
    /// Holds the same strings as the site-kind constants below, written out as literals, so
    /// renaming a site kind means changing both places.
    /// </summary>
    public static readonly IReadOnlyList<string> Places = ["q2herd", "q2colony", "q2kill1", "q2kill2", "q2kill3",
                                                           "q2port", "q2moot", "q2buyer", "q2bait", "q2sackill", "q2saccut", "q2outpost"];

    // Site kinds.
    public const string Herd = "q2herd";       // the hollowed grazer herd
    public const string Colony = "q2colony";   // the station that stopped answering: the trail begins
    public const string Kill1 = "q2kill1";     // the second station
    public const string Kill2 = "q2kill2";     // the third station
    public const string Kill3 = "q2kill3";     // the last station, with a freighter at its dock
    public const string Port = "q2port";       // the Tidepool envoy
    public const string Moot = "q2moot";       // the breeders: the capture ending
    public const string Buyer = "q2buyer";     // the buyer of the log: the feed ending
    public const string Bait = "q2bait";       // the low-water hunt
    public const string SacKill = "q2sackill"; // the boss itself
    public const string SacCut = "q2saccut";   // the sac, cut loose: the capture ending
    public const string Outpost = "q2outpost"; // where it feeds: the feed ending

    /// <summary>
    /// Step 1 targets HerdTarget and the capture alternative targets SacTarget; the other steps and
    /// alternatives pass the literal "body" or null.
    /// </summary>
    public const string HerdTarget = "herd";
    public const string SacTarget = "sac";

    // Step numbers:
    public const int HollowHerd = 1;
    /// <summary>
    /// The Line definition and BeatsOf use the literals 1 to 9 rather than these constants, so
    /// renumbering a step here does not move them.
    /// </summary>
    public const int ColonyStep = 2;
    public const int DoorsStep = 3;
    public const int LampsStep = 4;
    public const int RoomsStep = 5;
    public const int LanternStep = 6;
    public const int LowWater = 7;
    public const int Choice = 8;
    public const int NextTime = 9;
    /// <summary>
    /// ListenBranch and KillBranch are both 0, so BeatsOf's kill-site entries keyed on KillBranch
    /// serve the listen branch; the burn branch (1) falls through to an empty list.
    /// </summary>
    public const int ListenBranch = 0;
    public const int BurnBranch = 1;
    /// <summary>
    /// EndingFlag and OssariCredits switch on these constants, while EndingName matches the
    /// literals 1 and 2, which only agree while these values stay 1 and 2.
    /// </summary>
    public const int KillBranch = 0, CaptureBranch = 1, FeedBranch = 2;
    public const int Hull = 1, Corridor = 2, Sac = 3, Over = 4;
    public const int NotLearned = 0, Dull = 1, Sharp = 2;
    public const int HookJumps = 3;
    public const int TrailJumps = 8;
    public const int MootReach = 12;

    public const double MovesDays = 7.0;
    public const double RepeatDays = 30.0;
    /// <summary>
    /// Both tide values go to StoryVerbs.WindowTarget as step 7's target, a 1800-second period and
    /// 420 seconds of low water.
    /// </summary>
    public const double TidePeriodSeconds = 1800.0;
    public const double TideLowSeconds = 420.0;
    public const double LureSeconds = 20.0;
    public const double HerdSeconds = 30.0;
    public const double ColonySeconds = 45.0;  // Hold on the dead station, reading its logs
    /// <summary>
    /// KillSite uses this as the hold time of each kill site's main step; BurnSeconds is the hold
    /// time of its burn alternative.
    /// </summary>
    public const double ListenSeconds = 40.0; // Hold on a station's logs
    public const double BurnSeconds = 15.0;
    /// <summary>
    /// The capture alternative in step 8 passes a literal 45 rather than this constant, so changing
    /// CutSeconds alone does not change that hold.
    /// </summary>
    public const double CutSeconds = 45.0;
    /// <summary>
    /// Used as the hold time of the Feed It alternative in step 8.
    /// </summary>
    public const double FeedSeconds = 60.0;    // Hold at the outpost
    public const double CloseScanMetres = 2500.0;

    /// <summary>
    /// Numbers multiplies its third computed value by this when readBack is set, so 2.0 becomes
    /// 1.5, and that value lands in the DrillEvery slot.
    /// </summary>
    public const double ReadBackDrill = 0.75;
    public const int GlandsPerHusk = 5;
    /// <summary>
    /// Step 6's task text writes "20 grazer glands" as a literal, so a change here must also be
    /// made in that text.
    /// </summary>
    public const int GlandsNeeded = 20;        // lantern cargo
    /// <summary>
    /// SacShare subtracts MercyShare once and WoundShare per wound from BoardShare, then floors at
    /// SacFloor. With BoardShare 0.55 and 2 wounds: 0.55 - 0.16 - 0.10 = 0.29. With 3 wounds the
    /// result would be 0.21, so it becomes 0.22.
    /// </summary>
    public const double MercyShare = 0.10;
    public const double WoundShare = 0.08;
    public const double SacFloor = 0.22;
    public const double InsideBurn = 0.02;
    public const double InsideFloor = 0.20;

    public const long SceneAgainSeconds = 60;

    public const string Overlay = "enc.overlay.acid_etch";
    public const string Beam = "enc.beam.bile_green";
    public const string Pup = "enc.drone.unsated_pup";
    public const string Rib = "keep.unsated_rib";
    public const string SacItem = "keep.unsated_sac";
    public const string Gland = "mat.grazer_gland";
    public const string Lantern = "keep.lantern_cargo";
    public const string LanternRecipe = "craft.lantern_cargo";
    public const string Boss = "unsated";
    public const string Brood = "unsated_brood";
    public const string SacBody = "unsated_sac";
    public const string HollowGrazer = "hollowed_grazer";
    public const string CorridorScene = "setpiece.unsated_corridor";

    // Flags:
    public const string TraitPrefix = "enc.unsated.trait.";
    public const string WoundPrefix = "enc.unsated.wound.";
    public const string FlagCorridorDone = "enc.unsated.corridor.done";
    public const string FlagKilled = "enc.unsated.killed";
    public const string FlagCaptured = "enc.unsated.captured";
    public const string FlagFed = "enc.unsated.fed";
    public const string FlagImproved = "enc.unsated.improved";
    public const string FlagDead = "enc.unsated.boss_dead";
    public const string FlagRib = "enc.unsated.rib";
    public const string DeadRecordPrefix = "unsated.dead.";

    public const double FeedOssari = -200.0;
    public const double FeedGlints = 150.0;
    /// <summary>
    /// ColonyOf indexes this array with the site's roster pick over its length, so its length and
    /// order fix which colony a seed gives.
    /// </summary>
    public static readonly string[] Colonies = ["Corbel Nine", "Tamsin's Reach", "Marrow Rest", "Ansel Four", "Long Lintel", "Harrow Dock", "Pier Sixty", "Oake Station", "Lath and Sill", "Wicker Six", "Stair End", "Coldframe"];

    /// <summary>What the creature has learned at a kill site.</summary>
    public enum Trait
    {
        /// <summary>
        /// TraitFlag builds flag strings from the lowercased member name, so renaming a member
        /// changes the stored flag text.
        /// </summary>
        Doors = 0,
        Lamps = 1,
        LitRooms = 2,
    }

    /// <summary>
    /// Lowercases the trait name and appends the state, e.g. (Trait.LitRooms, Sharp) gives
    /// "enc.unsated.trait.litrooms.2".
    /// </summary>
    public static string TraitFlag(Trait t, int state) => $"{TraitPrefix}{t.ToString().ToLowerInvariant()}.{state}";

    /// <summary>
    /// Step 3 maps to Doors and step 4 to Lamps; every other step, including 5 and non-kill steps
    /// such as 1 or 9, maps to LitRooms, so callers should gate with IsKillSite.
    /// </summary>
    public static Trait TraitOf(int step) => step switch { DoorsStep => Trait.Doors, LampsStep => Trait.Lamps, _ => Trait.LitRooms };

    /// <summary>
    /// True for steps 3, 4 and 5 inclusive, the three stations built by KillSite.
    /// </summary>
    public static bool IsKillSite(int step) => step >= DoorsStep && step <= RoomsStep;

    /// <summary>The colony the site fell over, picked by the site's roster pick.</summary>
    public static string ColonyOf(QuestSite site) => Colonies[site.RosterPick(Colonies.Length)];
    /// <summary>
    /// Computed once at type initialisation: the tier-4 bounty times 1.5, rounded to the nearest
    /// hundred. Step 8 of Line reads it as its reward, so it must stay declared above Line.
    /// </summary>
    public static readonly long BountyPay = (long)System.Math.Round(LawRules.Bounty(4, 1.0) * 1.5 / 100.0) * 100L;
    public const string ReadBackText = "You were told not to scan it this close. The trace comes back with something added. It has had a look at how you look at things. It is working faster now.";
    public const string ClungText = "Something lands on the hull. It does not bounce. Then it walks, aft to fore, in no hurry, and {crew} looks up at the ceiling and follows it along with their eyes. Turrets only, and only when it opens.";
    public const string OpeningText = "It stops drilling. It is opening. Two seconds.";
    public const string OpenText = "It is open and it is eating. Fire now. Everything you have that can bear.";
    public const string ShutText = "It has shut. Fire goes off its back like rain. Burn hard to tear it loose, or wait.";
    public const string ShakenText = "It comes off the hull and tumbles aft, mouth first, already turning back. A fixed gun can reach it now, and only now.";
    public const string RoomText = "It is through into a room. The lamp in there is still on. {crew} is hurt, and is shouting something, and the voice on the intercom is shouting it back a little before they do.";
    /// <summary>
    /// Both beats keep their {colony} and {crew} tokens; nothing in this class fills them in.
    /// </summary>
    public static readonly string[] WallBeats = [
        "The intercom opens by itself. A voice shouts a name you do not know, once, wetly, with breath behind it. It is from {colony}. It is reading the names down a list.",
        "The intercom again. It shouts {crew}, in {crew}'s own voice, from last Tuesday, asking who had the watch. {crew} is standing next to you. Neither of you says anything."];
    public const string BoardedText = "The drilling stops. The aft lock cycles, from the outside, the proper way, the way you would. It knows doors.";
    public const string FleesText = "It comes out through the plating, trailing what it has left, and it runs: not from you. There is a grazer hulk on the far side of this system with something in it that it wants to get back to. Follow it.";
    public const string MercyText = "It stops. It curls round the sac and looks at you through the tears in its own ribs, and the light in them is low. It will not fight now. {ship} is the only thing moving. Decide.";
    public const string GoneBackText = "It lets go at the first sign you are leaving, and it goes under the dark like something going under water. It was only ever here for the lamp. It will come to low water again.";
    public const string TideTurnedText = "The tide is turning. The lantern is still burning in the water, and nothing has come. Nothing is lost. It knows where the lamp was. Be here at the next low water.";
    public const string NoLanternText = "Low water, and nothing to bring it with. It does not come for an empty hold. Render the glands: lantern cargo, in your hold.";
    public const string InWaterText = "The lantern cargo goes over the side. It is a soft, sick, even light, and it carries a long way. The water is as low as it gets.";
    public const string LogText = "Your log has them by name, every one you heard: {dead}.";
    public const string LogBurnedText = "Your log has a count where the names should be. You burned the rest.";
    public const string KilledText = "It takes a long time to stop. The light in the ribs goes out from the bottom up. Somewhere in the sac something answers it, and then that stops too. Report it. They will want to pay you first.";
    public const string CutText = "The sac comes loose in one piece, heavy and warm, and goes into your hold. It lets you. The thing round it follows as far as the lock, and waits there, and you close it.";
    public const string FedText = "It feeds. There is nobody on the outpost, and it feeds anyway, on the walls and the old recordings. You log everything: how it opens, how it learns. There is a buyer who wants the log. It watches you go.";
    public const string BurnBeat = "You put the torch through the junction boxes. The intercom gets out half a name before it goes. The next one is a different voice, and the next. It takes longer than you thought and you do not get to stop hearing them.";

    /// <summary>Level k per integer schedule level (clamped to 3-5).</summary>
    public static (double K, double N) Reference(int tier)
    {
        // Tiers below 3 use the tier-3 pair and tiers above 5 use the tier-5 pair; tier 4 gives K
        // 1074 and N 26831.
        var stats = System.Math.Clamp(tier, 3, 5) switch { 3 => (315, 5_783), 4 => (1_074, 26_831), _ => (2_491, 79_849) };
        return (stats.Item1, stats.Item2);
    }

    /// <summary>
    /// The record is built positionally, so the local values land as Health = dps, OpenSeconds =
    /// strokes, ClosedSeconds = throughAt, DrillEvery = damage, DrillDamage = moot and Bite =
    /// rooms_. For tier 4, party 1, no traits: Health 96,660, OpenSeconds 8, ClosedSeconds 12,
    /// DrillEvery 2, DrillDamage about 156.5, Bite about 447.2.
    /// </summary>
    public static BossNumbers Numbers(int tier, int party, int doors, int lamps, int rooms,
                                      int moved = 0, bool improved = false, bool readBack = false)
    {
        // Improved overrides whatever trait levels were passed, setting all three to 2 before
        // anything else reads them.
        if (improved) { doors = 2; lamps = 2; rooms = 2; }
        var (K, N) = Reference(System.Math.Clamp(tier, 3, 5));
        // Each extra party member adds 0.7 of the base and each move adds 5%. For tier 4 and a
        // party of 3: 1074 * 90 * 2.4 = 231,984, then * 1.25 if improved.
        var dps = K * 90.0 * (1.0 + 0.7 * System.Math.Max(0, party - 1))
                  * (1.0 + 0.05 * moved) * (improved ? 1.25 : 1.0);
        // Each lamps level takes one off 8, and improved takes one more; improved forces lamps to
        // 2, so it gives 5.
        var strokes = 8 - lamps - (improved ? 1 : 0);
        var throughAt = 12.0;
        var damage = 2.0 * (readBack ? ReadBackDrill : 1.0);
        // Each extra party member adds half the base. At tier 4 with one pilot: 26831 / 240 is
        // about 111.8; the value stored as Bite is four times that, and the value stored as
        // DrillDamage is bite * damage * 0.7.
        var bite = N / 240.0 * (1.0 + 0.5 * System.Math.Max(0, party - 1));
        var rooms_ = bite * 4.0;
        var moot = bite * damage * 0.7;
        // Doors level 1 gives 0.62, level 2 gives 0.70, and any other value gives 0.55. Each lamps
        // level adds 25% to SenseFactor. StrokesPerModule is 5 minus the rooms level. Both flags
        // are true only at rooms level 2.
        return new BossNumbers(dps, strokes, throughAt, damage, moot, rooms_,
                               BoardShare: doors == 1 ? 0.62 : doors == 2 ? 0.70 : 0.55,
                               SenseFactor: 1.0 + 0.25 * lamps,
                               StrokesPerModule: 5 - rooms, BurnsThrough: rooms == 2,
                               RoomsAtRisk: rooms == 2);
    }

    /// <summary>The body with these numbers, and the clinging tuned to match.</summary>
    public static FaunaSpecies Tuned(FaunaSpecies body, BossNumbers n, double gripMetres, bool cling = true) =>
        body with
        {
            Health = n.Health,
            Damage = cling ? n.Bite : n.Bite * 0.5,
            Sense = body.Sense * n.SenseFactor,
            Cling = !cling ? null : body.Cling! with
            {
                // The cling fields are copied from the BossNumbers record over a copy of the
                // body's own Cling. When cling is true, body.Cling must be set, because the
                // with-expression is applied to it directly. When cling is false, Cling becomes
                // null and Damage is half the bite.
                OpenSeconds = n.OpenSeconds,
                ClosedSeconds = n.ClosedSeconds,
                DrillEvery = n.DrillEvery,
                DrillDamage = n.DrillDamage,
                BoardShare = n.BoardShare,
                GripMetres = gripMetres,
            },
        };

    /// <summary>Seconds to the hull share's cut at sustained fire, averaged over the open/closed
    /// cycle.</summary>
    public static double HullSeconds(BossNumbers n, double dps) =>
        n.Health * (1.0 - n.BoardShare) / (dps * n.OpenSeconds / (n.OpenSeconds + n.ClosedSeconds));

    /// <summary>The hull's average damage per second over the cycle: the bite, plus one drill every
    /// DrillEvery seconds of the closed share.</summary>
    public static double HullDamagePerSecond(BossNumbers n)
    {
        // Spreads one bite plus the whole drills that fit in the closed time over one open/closed
        // period. With the tier-4 numbers: floor(12 / 2) = 6 drills, and (447.2 + 6 * 156.5) / 20
        // is about 69.3 per second.
        var period = n.OpenSeconds + n.ClosedSeconds;
        return (n.Bite + n.DrillDamage * System.Math.Floor(n.ClosedSeconds / n.DrillEvery)) / period;
    }

    /// <summary>The sac's grip share: less the mercy share and a share per wound, never under the floor.</summary>
    public static double SacShare(BossNumbers n, int wounds) =>
        System.Math.Max(SacFloor, n.BoardShare - WoundShare * wounds - MercyShare);

    /// <summary>Drill order over a fit: weapons first, then shields and armour, then sensors.</summary>
    public static IReadOnlyList<string> DrillOrder(Fit fit)
    {
        // A module with a beam or driver ranks 0 even if it also boosts shields or armour. Shield
        // or armour boosters rank 1. Anything else that passed the filter, which can only be a
        // detection module, ranks 2.
        int rank(Mounted m) => m.Module.Beam is not null || m.Module.Driver is not null ? 0
            : m.Module.ShieldBoost != 0 || m.Module.ArmourBoost != 0 ? 1 : 2;
        // Modules with none of the four properties are left out. Ties within a rank are broken by
        // ordinal name order, so the list is stable across runs; duplicate names are kept.
        return fit.Modules.Where(m => m.Module.Beam is not null || m.Module.Driver is not null
                                      || m.Module.ShieldBoost != 0 || m.Module.ArmourBoost != 0
                                      || m.Module.DetectionKm > 0)
                          .OrderBy(rank)
                          .ThenBy(m => m.Name, StringComparer.Ordinal)
                          .Select(m => m.Name).ToList();
    }

    /// <summary>Site position: one seeded point in the sector disc, fixed for the quest.</summary>
    public static Vec2 SacPoint(QuestSite site, double sectorRadius)
    {
        // The generator is seeded only from the site seed and a fixed constant, so the same site
        // always gets the same point.
        var rng = new SplitMix(SplitMix.Mix(site.Seed, 23232UL, 0UL));
        var ang = rng.NextDouble() * 6.283185307179586;
        // The radius is drawn between 0.45 and 0.70 of the sector radius, so the point lies in a
        // ring rather than near the centre or rim. Both coordinates are rounded to whole units.
        var r = sectorRadius * (0.45 + 0.25 * rng.NextDouble());
        return new Vec2(System.Math.Round(System.Math.Cos(ang) * r), System.Math.Round(System.Math.Sin(ang) * r));
    }

    /// <summary>
    /// Mixes the site seed with the system and body, so each system-body pair at a site gets its
    /// own fixed roster.
    /// </summary>
    public static IReadOnlyList<string> DeadOf(QuestSite site, uint system, uint body) =>
        StoryText.Roster(SplitMix.Mix(site.Seed, system, body), 3, "sol");

    /// <summary>
    /// Mixes with body + 7 so it draws from a different value than DeadOf. The remainder over 60
    /// plus 11 gives a count from 11 to 70 inclusive.
    /// </summary>
    public static int DeadCount(QuestSite site, uint system, uint body) =>
        11 + (int)(SplitMix.Mix(site.Seed, system, body + 7u) % 60UL);

    /// <summary>
    /// Scales the reward by the tier's rate over the tier-4 rate, then rounds to hundreds, so tier
    /// 4 keeps the reward. Math.Round rounds halves to even, so 22,050 gives 220.5, which becomes
    /// 220 and then 22,000. Zero or negative rewards return 0.
    /// </summary>
    public static long Priced(long reward, int tier) =>
        reward > 0 ? (long)System.Math.Round(reward * Rates.Nph[System.Math.Clamp(tier, 3, 5)] / Rates.Nph[4] / 100.0) * 100L : 0L;

    /// <summary>
    /// The colony name is inserted directly, twice in the unimproved text and once in the improved
    /// one.
    /// </summary>
    public static string HookText(string colony, bool improved) =>
        improved
            ? "A Tidepool notice, warm, first thing, on every band you have. 'We have done better. It got out. It is so much better. We are so sorry, and we are feeding you first. " + colony + " has stopped answering.'"
            : "A herd has gone off the chart near " + colony + ", and " + colony + " has stopped answering. A Tidepool bounty, warm, on every band: 'The Unsated is the fault in our work. We will pay. Do not scan it at close range. It reads you back.'";

    /// <summary>The per-through name line.</summary>
    public static string ThroughText(string module, string socket) =>
        $"It is through: your {module} ({socket}) is running at a quarter. Docking will put that right. It has already moved on to the next one.";

    public static string BoardedOtherText(string pilot) =>
        $"It is inside {pilot}'s ship. Their comm is open. You can hear someone calling your name in there, and it is not {pilot}, and it knows you are listening.";

    /// <summary>
    /// LostText and MovedText differ only in their opening sentence; both insert the next colony
    /// and the dead line verbatim.
    /// </summary>
    public static string LostText(string next, string dead) =>
        $"They will find your wreck by the mouth-marks. By the time they do, it will have moved on. {next} stops answering within the week. {dead}. Their names are in your log with the others.";

    public static string MovedText(string next, string dead) =>
        $"You left it to its work. Within the week {next} stops answering. {dead}. Their names are in your log with the others. The trail will start again from there.";

    /// <summary>The dead list, in words: the names, then the count of the others.</summary>
    public static string DeadLine(IReadOnlyList<string> names, int count) =>
        $"{string.Join(", ", names)} and {count} more";

    /// <summary>
    /// Uses DeadLine, so names ["A", "B"] and count 40 give "The Unsated at Corbel Nine: A, B and
    /// 40 more". An empty name list leaves a leading space before "and".
    /// </summary>
    public static string RecordSubject(string colony, IReadOnlyList<string> names, int count) =>
        "The Unsated at " + colony + ": " + DeadLine(names, count);

    /// <summary>The burn-all branch's record: the count, named as burned.</summary>
    public static string BurnedRecordSubject(string colony, int count) =>
        $"The Unsated at {colony}: {count} dead. The names were burned with the walls.";

    /// <summary>
    /// Plain concatenation; the ending is expected as a finished phrase, such as the one EndingName
    /// returns.
    /// </summary>
    public static string FollowText(string chooser, string ending) =>
        chooser + " chose for your company: " + ending + ". You fought it together. It counts as yours.";

    /// <summary>The name of the ending a branch settled.</summary>
    public static string EndingName(int branch) => branch switch { 1 => "Capture the Sac", 2 => "Feed It", _ => "Kill It" };

    /// <summary>
    /// Steps 1 and 2 ignore the branch. Steps 3 to 5 have beats only for branch 0. Any other step
    /// or branch returns an empty list rather than null.
    /// </summary>
    public static IReadOnlyList<string> BeatsOf(int step, int branch) => (step, branch) switch
    {
        (1, _) => new[]
        {
            "They are all still here. That is the first thing. Every animal is in its place in the herd, whole, with its outline intact, drifting slowly on the old current. Then the lamp goes through one, and comes out the other side.",
        },
        (2, _) => new[]
        {
            "{colony} is lit and pressurised. There is nobody on it and there are no bodies. The inside of every wall is wet, in long marks going up, and the marks stop at the intercom panels.",
            "The log has it in order. First the night shift stops answering. Then the intercom starts shouting the night shift's names, in their own voices. People went to see who was calling. It was very good at that.",
            "The station's intercom opens on your channel. A man shouts, 'Is anyone on the ring?' It is a recording. There is breath behind it now that was not on the recording. It says it again.",
        },
        (3, KillBranch) => new[]
        {
            "The recordings are from the first day, when they thought it was a pressure fault. A woman reads a door code over the intercom. Then a second voice, the same voice, a little wetter, reads it back to her.",
            "Every door on the station has been opened from the inside, properly, with the right code, one after another. It takes eleven hours. You can hear them listening to it. It is learning how a door feels when it gives.",
        },
        (4, KillBranch) => new[]
        {
            "They worked it out on the third day: it came to the lights. So they turned the lights off, deck by deck. The recordings get quieter. Someone is whispering a name over and over so the others can find each other.",
            "Then one lamp comes on, on a deck with no power. Then another, further in, the way you would leave a lamp on for somebody. The whispering goes toward it. Nobody on the recording says anything about it being wrong.",
        },
        (5, KillBranch) => new[]
        {
            "The last station understood it best. There is a technician's voice, quite calm: 'It isn't hunting the crew. It's going room to room. It thinks the station is a lot of small rooms with the lamps on and something warm in each.'",
            "A docked freighter tried to leave, and there is a long, ordinary recording of it undocking. Then, on the freighter's channel, the sound you have heard on your own hull. 'Ships,' the technician says. 'Oh. It thinks ships are lit rooms too.'",
        },
        _ => [],
    };

    /// <summary>A kill site: hold and hear the station's logs, or burn what it left.</summary>
    static StoryStepDef KillSite(int step, string title, string text, string place, string listened, string burned) =>
        new(step, "The Trail", title, text, StoryVerb.Hold, place, ListenSeconds, Minutes: 30,
            Reward: 22_000, Target: "body", Rules: Moves)
        {
            Alts = new[]
            {
                new StoryAlt(place, "Burn What It Left", StoryVerb.Hold, BurnSeconds, Reward: 16_000, Target: "body", Flag: null, Scene: burned),
            },
            Scenes = [new StoryScene(listened)],
        };

    /// <summary>The ending flag each choice maps to.</summary>
    public static string EndingFlag(int branch) => branch switch
    {
        CaptureBranch => FlagCaptured,
        FeedBranch => FlagFed,
        _ => FlagKilled,
    };

    /// <summary>False only for the feed branch at the choice step.</summary>
    public static bool OssariCredits(int step, int branch) => step != Choice || branch != FeedBranch;

    /// <summary>
    /// Read by every step of Line and by KillSite, so it must be initialised before Line; static
    /// initialisers run in declaration order, and declaring it below Line would leave the steps
    /// holding null.
    /// </summary>
    private static readonly StepRules Moves = new(false, 0.0, false, 0.0, 0.0, 0.0, false, 10080.0, false);

    /// <summary>The line: the nine steps, their alternatives and their scenes.</summary>
    public static readonly StoryLineDef Line = new(
        LineId, "The Unsated", "organic", StoryWho.AtTidepool,
        4, StandingLevel.Known, false,
        TimeSpan.Zero,
        new StoryStepDef[]
        {
            new(1, "The Trail", "What Is Left of the Herd", "The grazers on the chart at {herd} did not leave. Hold on their ground and read what is there. Take their glands if you can stomach it: Interact, slow, alongside.", StoryVerb.Hold, Herd, HerdSeconds, Minutes: 15, Reward: 12_000, Target: HerdTarget, Rules: Moves)
            {
                // Only step 1 targets HerdTarget. Step 7 waits on the tide window built from
                // TidePeriodSeconds and TideLowSeconds. Step 8's two alternatives set FlagCaptured
                // or FlagFed, and the feed one also moves standing by FeedOssari and FeedGlints.
                // Step 9's closing scenes are keyed on those same two flags, with a third scene
                // that carries no flag.
                Scenes = [new StoryScene("Every one of them is hollow. It takes everything but the glands, which it leaves in place, in a row, like the bones of something eaten by someone with manners. {crew} asks if you want the lights on. You say no.")],
            },
            new(2, "The Trail", "The Station That Stopped Answering", "{colony} has stopped answering. Hold off it and read its logs. Do not dock. Anything in there that calls you by name is not who you think.", StoryVerb.Hold, Colony, ColonySeconds, Minutes: 20, Reward: 18_000, Target: "body", Rules: Moves)
            {
                Scenes = [new StoryScene("You close the channel. The voice goes on for a few seconds after, the way it should not be able to. The Tidepool envoy, warmly: 'We hear it too. It is very good, is it not? It was never meant to get out. We are so sorry.'")],
            },
            KillSite(3, "What It Knows About Doors", "A second station, at {kill1}. It got in without breaching a door. Hold off and hear the recordings through, or burn them and leave it nothing to come back to.", Kill1,
                "The doors are in it now. There is a line of them in the recordings, opening one by one, and you find you have started counting them under your breath.",
                "It had come back here twice already, the walls say. It comes back to what it has left. It will not come back here. It knows doors, but not as well as it would have. {crew} asks who was on the channel. You burned that too."),
            KillSite(4, "What It Knows About Lamps", "A third, at {kill2}. What it learned at the last one it used here, and then it learned something else. Hear it out, or burn it.", Kill2,
                "It knows when it is being looked at now, and for how long. The next thing you do with a lamp, you do with a little care. You catch {crew} doing the same.",
                "You leave the station dark, and for the first time since you got here nothing in it is calling. It has lamps, but it has them badly. {crew} says thank you, quietly, to nobody, and then looks embarrassed."),
            KillSite(5, "Ships Are Lit Rooms", "The last, at {kill3}. There was a freighter at its dock. After this you stop following it and bring it to you. Hear what they worked out, or burn it.", Kill3,
                "It has been going room to room. You look at the plan of your own ship on the wall of the galley, every room lit, a small warm thing in each. {crew} sees you looking. Neither of you goes to bed.",
                "Nothing in this station knows your name now. Something somewhere still knows what a ship is, but it will have to go looking for the warm parts. In your log, where the names should be, there is only a count."),
            new(6, "The Bait", "Lantern Cargo", "It will not come for a hail. Render 20 grazer glands at a workshop (the recipe is in your hold; the herd at {herd} has the glands), and bring the lantern cargo to the envoy at {port}.", StoryVerb.Interact, Port, 1, Minutes: 25, Reward: 8_000, Target: null, Rules: Moves)
            {
                Scenes = [new StoryScene("The envoy tastes the crate through the seal, at arm's length. 'Yes. We bred it to come to this. It cannot not. Take it to {herd} at low water and put it over the side. You will want to have had a meal.'")],
            },
            new(7, "The Hunt", "Low Water", "Be at {herd} at low water with the lantern cargo aboard. It comes up the tide to the light and climbs on. Turrets when it opens. Bring company if you have any.", StoryVerb.Begin, Bait, 4, Minutes: 45, Reward: 35_000, Target: StoryVerbs.WindowTarget(TidePeriodSeconds, TideLowSeconds), Rules: Moves),
            new(8, "The Hunt", "Kill It", "It lies curled round the sac at {herd}, looking at you. Finish it (bounty, {port}). Cut the sac loose (the breeders, {moot}). Or let it feed at {outpost} and sell what you learn ({buyer}).", StoryVerb.Begin, SacKill, 1, Minutes: 20, Reward: BountyPay, Target: null, Rules: Moves)
            {
                Alts = new[]
                {
                    new StoryAlt(SacCut, "Capture the Sac", StoryVerb.Hold, 45, Reward: 130_000, Target: SacTarget, Flag: FlagCaptured, Scene: "The breeders open the crate through a membrane, warm and many. 'Oh, it has kept so much. We forgive it. We will breed it again with improvements.' A small thing is left in your hold. It is hungry. It is yours.", Standing: null, Grants: new[] { Pup }),
                    new StoryAlt(Outpost, "Feed It", StoryVerb.Hold, FeedSeconds, Reward: 150_000, Target: "body", Flag: FlagFed, Scene: "The buyer reads your log with its skin running Twice Red. How it opens. How it learns. It pays fast. 'This one will know it is being hunted,' it says. The Ossari have stopped feeding you first.",
                        Standing: new[] { new StandingDelta("organic", FeedOssari), new StandingDelta("glints", FeedGlints) }),
                },
                Scenes = [new StoryScene("The envoy pays you first, then feeds you, and it is very good. It tastes the end of it on you, at arm's length, gently. 'We are so grateful. We have kept what it learned, of course.'")],
            },
            new(NextTime, "", "We Will Do Better Next Time", "The bounty board has already taken its notice down. The envoy at {port} has something for you to carry, and something to say.", StoryVerb.Interact, Port, Quantity: 1, Minutes: 10, Reward: 5_000, null, null, null, null, null, null,
                [
                    new StoryScene("A rib of it, in a case, a bone arch for a wall. 'We will do better next time,' the envoy says. It means this as a comfort. The etching on your hull will not come off. In a month, someone at Tidepool will want a word.", FlagCaptured),
                    new StoryScene("The Ossari send the rib with no note, by a stranger, and do not meet you. The etching on your hull will not come off. The Glints have a colour for you. Somewhere on an empty outpost it is still eating.", FlagFed),
                    new StoryScene("A rib of it, in a case, a bone arch for a wall. 'We will do better next time,' the envoy says, and feeds you. The etching on your hull will not come off. You did not ask what next time means. It stays on your mind.", null),
                ],
                [Overlay, Beam]),
        }, null, false, true, StoryRoad.None, 0, null, System.TimeSpan.FromDays(30), false);

    /// <summary>The boss's tuned numbers.</summary>
    public sealed record BossNumbers(double Health, double OpenSeconds, double ClosedSeconds,
        double DrillEvery, double DrillDamage, double Bite, double BoardShare, double SenseFactor,
        int StrokesPerModule, bool BurnsThrough, bool RoomsAtRisk);
}
