/*
 * Defines the fixed content of a two-part story: place and target keys, tuning numbers, flags,
 * titles, narrative texts, a nine-step main line and a one-step tithe line that follows it. It
 * also has a few small pure helpers over the per-game record CrownState. WarlordOf picks a name
 * from a seed and a round. RepairFactor scales the fort's repair while its convoys have been
 * raided. Screens reports whether the anchor ring still shields the fort. Hang returns a new
 * CrownState whose Taken history holds at most TakenMax entries: it keeps the newest 23, appends
 * one `id|name` entry, and replaces any `|` in the name with a space. CrownState is immutable, so
 * each change is a `with` copy that the caller must keep.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using So.Catalog;
using So.Sim.Encounters;
using So.Sim.Social;

namespace So.Sim.Logistics;

/// <summary>The Crown of Hulls story line and the tithe line that follows it.</summary>
/// <remarks>
/// A hostile keyed fort. Gibbets on the lane in, the convoy that feeds the fort's repair, the
/// warlord's offer, then the frame: a ring of captive hulls held to the hub by five anchors that must
/// be cut in order before the fort can be broken. Then the warlord's own flagship comes out, and the
/// throne goes up for grabs.
/// </remarks>
public static class CrownOfHulls
{
    /// <summary>
    /// LineId names the nine-step Line below and TitheLineId the one-step TitheLine; each is passed
    /// as the first argument of its StoryLineDef.
    /// </summary>
    public const string LineId = "crown_of_hulls";
    public const string TitheLineId = "crown_tithe";
    public const int QuestLine = 11;

    /// <summary>
    /// The fort place hosts Gibbets, Tithes, Siege, LastStand, Aftermath and the tithe step. The
    /// ring place hosts Offer, Infiltrate, Crown and the Kneel alt. The port place hosts Throne,
    /// its two alts, and the hull-for-the-Crown alt of Infiltrate.
    /// </summary>
    public const string FortPlace = "q11fort";
    public const string RingPlace = "q11ring";
    public const string PortPlace = "q11port";

    /// <summary>
    /// Target keys passed to steps and alts. HubTarget is shared by Offer, Infiltrate and the Kneel
    /// alt. ThroneTarget is shared by Throne, both of its alts and the Infiltrate alt. RaidTarget
    /// is used only by the tithe line, and Aftermath has no target.
    /// </summary>
    public const string GibbetTarget = "crowngibbet";
    public const string ConvoyTarget = "crownconvoy";
    public const string HubTarget = "crownhub";
    public const string RingTarget = "crownring";
    public const string BreachTarget = "crownbreach";
    public const string BountyTarget = "crownbounty";
    public const string LordTarget = "crownlord";
    public const string ThroneTarget = "crownthrone";
    public const string RaidTarget = "crownraid";

    /// <summary>
    /// The three place keys in fort, ring, port order.
    /// </summary>
    public static readonly IReadOnlyList<string> Places = [FortPlace, RingPlace, PortPlace];
    /// <summary>
    /// Twelve model ids, the same count as RingHulls.
    /// </summary>
    public static readonly string[] RingModels =
    {
        "sol_05_gunship", "organic_53_lamprey_frigate", "ai_05_gunship", "sol_07_medium",
        "organic_56_hive_cruiser", "hush_05_gunship", "glints_05_gunship", "sol_13_cruiser",
        "ai_10_frigate", "tithers_05_gunship", "organic_51_mandible_gunship", "sol_10_frigate"
    };
    /// <summary>
    /// Eight names; WarlordOf indexes this array modulo its length, so any seed and round land on a
    /// valid entry.
    /// </summary>
    public static readonly string[] Warlords =
    {
        "Collector Ansgar Vail", "the Reeve of Lot Nine", "Mother Harrow", "Pawnbroker Sefton",
        "Old Tally Oduya", "the Second Receiver", "Dame Cassilde Roan", "Bailiff Ten"
    };
    /// <summary>Step 1.</summary>
    public const int Gibbets = 1;
    /// <summary>Step 2.</summary>
    public const int Tithes = 2;
    /// <summary>Step 3. The offer.</summary>
    public const int Offer = 3;
    /// <summary>Step 4, the long way round. As long as it takes.</summary>
    public const int Infiltrate = 4;
    /// <summary>Step 5. <see cref="RingLines"/> read off it, at <see cref="RingLineSeconds"/> a line.</summary>
    public const int Crown = 5;
    /// <summary>Step 6. The five anchors in order, then the fort.</summary>
    public const int Siege = 6;
    /// <summary>Step 7. The warlord's hull, and if it lives, the boarding action.</summary>
    public const int LastStand = 7;
    /// <summary>Step 8. The throne.</summary>
    public const int Throne = 8;
    /// <summary>Step 9.</summary>
    public const int Aftermath = 9;

    /// <summary>The main road of <see cref="Throne"/>: break it.</summary>
    public const int Topple = 0;
    /// <summary>Alt 1 of <see cref="Throne"/>: serve. Lieutenant.</summary>
    public const int Serve = 1;
    /// <summary>Alt 2 of <see cref="Throne"/>: sit down. Lord.</summary>
    public const int Inherit = 2;

    /// <summary>
    /// Minimum tier, passed to both StoryLineDef constructors.
    /// </summary>
    public const int MinTier = 4;

    public const int HookJumps = 6;

    /// <summary>
    /// GibbetCount and ConvoyCount are the required counts of the Gibbets and Tithes steps.
    /// BountyShips is the count of the Keep the Crown alt. Plates also has exactly GibbetCount
    /// entries.
    /// </summary>
    public const int GibbetCount = 3;
    public const int ConvoyCount = 2;
    public const int BountyShips = 3;
    public const double GibbetSeconds = 5;

    public const double GibbetMetres = 14000;
    public const double ConvoyMetres = 11000;
    public const double AnchorMetres = 2100;
    public const double RingMetres = 2400;
    /// <summary>
    /// The Crown step holds for RingLines.Length * RingLineSeconds. With the eight lines below that
    /// is 8 × 8 = 64 seconds, so adding a line lengthens the hold by 8 seconds.
    /// </summary>
    public const double RingLineSeconds = 8;
    public const double RingSpeed = 8;
    public const double BoardSeconds = 15;
    public const double BoardMetres = 1500;
    public const double LordReach = 15000;
    public const double LordHailSeconds = 12;

    public const string Raider = "core:module/crown_boarding_clamp_s";

    /// <summary>
    /// Screens compares AnchorsCut against AnchorCount. At 5 or more cut, the ring no longer
    /// screens.
    /// </summary>
    public const int AnchorCount = 5;
    public const int RingHulls = 12;
    /// <summary>
    /// Hang keeps the newest TakenMax - 1 = 23 entries before appending. A 24-entry history
    /// therefore drops its oldest entry and stays at 24.
    /// </summary>
    public const int TakenMax = 24;
    public const double StarvedDays = 7;
    public const double RepairShare = 0.5;
    public const double RisesDays = 14;
    /// <summary>
    /// RetryDays is the TimeSpan given to TitheLine, so that line gets 7 days where the main Line
    /// passes default.
    /// </summary>
    public const double RetryDays = 7;
    public const int LordBounty = -2500;

    /// <summary>
    /// Credit cost of the Pay the Tenth alt, which is the alternative to fighting the raid.
    /// </summary>
    public const long TitheCost = 150_000;
    public const string Scorch = "enc.overlay.conquerors_scorch";
    public const string Emblem = "enc.emblem.crown_ring";
    /// <summary>
    /// These flags link the alts. The hull-for-the-Crown alt sets FlagServed, and Keep the Crown
    /// names FlagServed in its last argument. Keep the Crown sets FlagKept, and Kneel names
    /// FlagKept in turn. Kneel sets FlagKnelt, and Serve names FlagKnelt. Inherit sets FlagLord and
    /// names FlagDueled. Aftermath picks its scene by FlagLord, then FlagKnelt, then the unflagged
    /// scene.
    /// </summary>
    public const string FlagServed = "enc.crown.served";
    public const string FlagKept = "enc.crown.kept";
    public const string FlagKnelt = "enc.crown.knelt";
    public const string FlagDueled = "enc.crown.dueled";
    public const string FlagLord = "enc.crown.lord";
    public const string SiteKey = "enc.crown.site.";
    /// <summary>
    /// TitleLieutenant is granted by the Serve alt and TitleLord by the Inherit alt. TitleBreaker
    /// is listed in the Throne step's own Grants, the main road.
    /// </summary>
    public const string TitleLieutenant = "enc.title.crown_lieutenant";
    public const string TitleLord = "enc.title.crown_lord";
    public const string TitleBreaker = "enc.title.crown_breaker";

    /// <summary>
    /// The gibbets and the anchors use the same hull model.
    /// </summary>
    public const string GibbetModel = "sol_23_wrecker";
    public const string AnchorModel = "sol_23_wrecker";
    public const string ConvoyModel = "tithers_07_medium";
    public const string BountyModel = "pirate_05_gunship";

    /// <summary>The fort's own power's destroyer.</summary>
    public static string FlagshipModel(string power) => power switch
    {
        "the Hush Trade" => "hush_11_destroyer",
        "the Glints" => "glints_11_destroyer",
        _ => "tithers_11_destroyer",
    };

    /// <summary>
    /// Sums the seed and the round, then reduces the result modulo the eight names. For example,
    /// seed 10 and round 3 give 13 % 8 = 5, which is "the Second Receiver". Consecutive rounds on
    /// the same seed step through the list in order and wrap after eight.
    /// </summary>
    public static string WarlordOf(ulong seed, int round)
        => Warlords[(seed + (ulong)round) % (ulong)Warlords.Length];

    /// <summary>
    /// The factor is 1 once `now` reaches StarvedUntil, or when there are no raids. Otherwise it is
    /// 0.5 to the power of Raided, floored at 0.25. One raid gives 0.5; two give 0.25; three would
    /// give 0.125 but are clamped to 0.25, so raids past the second change nothing.
    /// </summary>
    public static double RepairFactor(CrownState c, double now)
        => now >= c.StarvedUntil || c.Raided <= 0 ? 1 : Math.Max(0.25, Math.Pow(0.5, c.Raided));

    /// <summary>
    /// Screening holds only while Ending is Standing and fewer than AnchorCount anchors are cut.
    /// Any other ending, or all five cuts, turns it off.
    /// </summary>
    public static bool Screens(CrownState c) => c.Ending is CrownEnding.Standing && c.AnchorsCut < AnchorCount;

    /// <summary>
    /// The thing the pilot took, hung on the frame: a history kept as <c>id|name</c>, trimmed at
    /// <see cref="TakenMax"/>.
    /// </summary>
    public static CrownState Hang(CrownState c, string hullId, string name)
        => c with
        {
            Taken = c.Taken.Skip(Math.Max(0, c.Taken.Length - (TakenMax - 1))).Append($"{hullId}|{name.Replace('|', ' ')}").ToArray(),
        };

    /// <summary>
    /// These are plain constants, not interpolated strings. Their braces, such as {fort}, {crew},
    /// {warlord} and {count}, stay in the text as literal placeholders to be filled elsewhere.
    /// </summary>
    public const string ConvoyText = "Tithe haulers on a slow burn for {fort}, riding low. Whatever they carry, the fort has been eating it. {crew}: 'That's somebody's whole year in those holds.'";
    public const string RaidedText = "The hauler opens up and the tithe floats out in sealed crates, each one labelled with a name and a balance. At {fort} the repair lamps go down a shade. Somebody on the ring will have noticed. He counts.";
    public const string HailText = "{warlord}, on every band, in no hurry: 'Fourteen, fifteen. Forgive me, I was counting. Bring me one hull of your own for the Crown and I will give you a captain's seat. You will find I keep my accounts. Sixteen.'";
    public const string AnchorCutText = "Anchor {count} parts with a shudder you can feel through open space. A whole section of the ring lurches and swings out, and every light on it dims and comes back. On a suit band, somebody has started to cry and cannot say why.";
    public const string WrongAnchorText = "That anchor was not next. It grows back along its own weld in front of you, the frame crawling. {warlord}: 'In order, please. We are not animals.'";
    public const string OpenText = "The last anchor goes. The Crown stops turning for the first time in years and the fort's layers show bare behind it. {warlord}: 'Well. Now you may knock.'";
    public const string FortFellText = "The hub cracks and the guns go out by sectors. On the ring every cabin light comes up at once, full white. They know. {warlord}, still counting, quite calm: 'That is a very great deal of money. Stay there. I will come to you.'";
    public const string WipedText = "Your wreck goes on the frame before it has finished cooling. A cutting crew takes your face from the file picture. {warlord}: 'You are the first thing today that has added up. Come back in a week. It will have repaired.'";
    public const string LordArrivesText = "{warlord}'s flagship comes off the back of the throne, under a pilot flag and his own colours, and stops where everyone can see. 'My own hands. I find it keeps the books honest. You may begin when I have finished counting.'";
    public const string LordFightsText = "{warlord}: 'A hundred and four. There. Now.'";
    public const string LordDownText = "The flagship goes dark, drifting, its guns slewing at nothing. Come alongside and go in. There is a chair by the throne for this, and he has had it kept clean.";
    public const string BoardedText = "It is a short walk through a very clean ship, and the crew stand aside for you, counting under their breath. The duel takes less time than the walk. His last word is a number. You check it afterward. It is what you owe.";
    public const string SettledText = "Someone has already answered for the Crown. What you came for is settled, and you are in the room when it is.";
    public const string RoseText = "A new voice on the recruitment band, in the same clerk's cadence. {warlord} sits at {fort} now. The frame has been repaired. It has room.";
    public const string LordText = "It is yours: the fort, its wreck or its guns, the world under it, and the bill. A Navy clerk posts the bounty before you have left the chair, and the Tithers want their tenth by the week. The tithe is due at {fort}.";
    public const string RaidersText = "A hard-faced little fleet out of nowhere: somebody's bounty paper with your fort's name on it. You keep what you can hold.";

    /// <summary>
    /// Unlike the constant texts, this one is interpolated. It takes the warlord and fort names as
    /// arguments and bakes them in at call time.
    /// </summary>
    public static string HookText(string warlord, string fort)
        => $"A gibbet buoy on the lane in to {fort}, and a recruitment call on every band, in a clerk's voice: {warlord} is hiring. Under it, on the Navy's frequency: a bounty, no upper limit, no takers yet. The buoy's cage is not empty.";

    /// <summary>
    /// Eight lines, in reading order. Their count drives the Crown step's hold time through
    /// RingLineSeconds, and some still carry {crew} and {warlord} placeholders.
    /// </summary>
    public static readonly string[] RingLines =
    {
        "The frame is older than the fort. Every hull on it is held by the keel, nose inward, in a ring that turns about as fast as a man walks. It has no purpose but to be looked at.",
        "All of them are lit from inside. There are no lamps on most of these classes where the light is coming from. It takes {crew} a long moment to say it: that's cabin lighting. Somebody keeps the cabin lighting on.",
        "Some of the viewports have faces in them. Those are the plates: casts, in hull steel, of whoever flew the ship, set so they look at the hub. They have been made carefully. They have been made from life.",
        "A navy hull, a Calcine lattice with its one eye taped shut, an Ossari elder dying slowly on its keel-pin and still trying to grow round it. He does not care who you were. Only that you are on the ring now.",
        "Twelve bearings hold the frame to the hub, and five of them are what you came for: hull anchors, each with a number painted on it. The numbers are in order. Whoever cuts them will cut them in order, or the Crown grows them back.",
        "Some of the hulls answer on suit bands. Crewed. The feeds are good and the air is good and somebody is resupplying them. They are polite. They ask what year it is.",
        "One of them has been calling you for a minute before you notice. 'Cut the anchor. Please. Cut the anchor, cut the anchor. You have to cut the...' A long pause on the open band. 'I'm sorry. Who is this? Have you come about the count?'",
        "At the hub, under a dome of welded canopies, a chair. Its back is forty faces high. {warlord}, somewhere, very pleasantly: 'You may look as long as you like. Everyone does. It's what it is for.'",
    };
    /// <summary>
    /// Three plate texts, one for each of the GibbetCount gibbets.
    /// </summary>
    public static readonly string[] Plates =
    {
        "The plate reads: Ilse Marrow, master, the Good Intent. Under it, stamped: Declined the seat. The cage is built to hold a hull upright. Something has been keeping her lamps charged.",
        "The plate reads: Teodor Vane, escort pilot, nine years' clean record. Under it, stamped: Accepted the seat. Failed to count. Someone has welded his name to the canopy, on the inside.",
        "The plate reads: name removed. Under it, stamped: Offered in error. The whole crew pod is still bolted in place and the seals are good. On a low band, something inside is tapping out a number, and the number goes up.",
    };

    /// <summary>
    /// Line_ and Retry differ only in one argument, 1440 against 10080, and 10080 is seven times
    /// 1440. Retry is given to the Siege and LastStand steps; every other step of the main line
    /// uses Line_.
    /// </summary>
    private static readonly StepRules Line_ = new StepRules(false, 0, false, 0, 0, 0, false, 1440, false);
    private static readonly StepRules Retry = new StepRules(false, 0, false, 0, 0, 0, false, 10080, false);

    /// <summary>
    /// Nine steps in story order, numbered with the Gibbets..Aftermath constants. Infiltrate,
    /// Siege, LastStand and Throne carry Alts, and a step without Scenes in its constructor sets
    /// them in its initializer. The Crown step's hold length is computed from RingLines, not
    /// written as a literal. The trailing arguments match TitheLine except for the final TimeSpan,
    /// which is default here.
    /// </summary>
    public static readonly StoryLineDef Line = new StoryLineDef(LineId, "Crown of Hulls", "sol", StoryWho.Player, MinTier, StandingLevel.Listed, false, TimeSpan.Zero,
    [
        new StoryStepDef(Gibbets, "", "Gibbets",
            "Three gibbet buoys hang on the lanes in to {fort}, each with a named hull in its cage. Go to each and hold close enough to read the plate.",
            StoryVerb.Engage, FortPlace, GibbetCount, 240, 14000, null, null, GibbetTarget, Line_, null, null,
            [new StoryScene("Three names. {crew} has stopped reading them out. Every one of those cages was built to be seen from the lane, by somebody exactly like you, on the way in.", null)],
            null),
        new StoryStepDef(Tithes, "", "Strip the Tithe",
            "Tithe convoys feed {fort}. Disable or destroy two of them. Every hold you open starves its repair crews for a week.",
            StoryVerb.Engage, FortPlace, ConvoyCount, 240, 18000, null, null, ConvoyTarget, Line_, null, null,
            [new StoryScene("The crates float. The names on them are real, and there are far too many. {warlord}, as you pull away: 'Two entries. I will write them down in your name.'", null)],
            null),
        new StoryStepDef(Offer, "", "The Offer",
            "{warlord} has asked for you by name. Hold within 3 km of the ring at {fort} and let him finish counting.",
            StoryVerb.Hold, RingPlace, 30, 120, 8000, null, null, HubTarget, Line_, null, null,
            [new StoryScene("He has asked for one thing, and he said it pleasantly. {crew}: 'He's not lying, is he. About the seat.' No. He keeps his accounts. Think about that.", null)],
            null),
        new StoryStepDef(Infiltrate, "", "A Raider's Look",
            "Get the fort's layout. Hold within 3 km of the hub at {fort}, under its guns, as long as it takes to draw it. Or bring him what he asked for.",
            StoryVerb.Hold, RingPlace, 60, 240, 12000, null, null, HubTarget, Line_, null, null, null, null)
        {
            Alts =
            [
                new StoryAlt(PortPlace, "A Hull for the Crown", StoryVerb.Visit, 1, 6000, ThroneTarget, 0, FlagServed,
                    "One of your own, sent in under its crew, on your order. They do not know what the frame is until they are close. The hull goes up nose first. {warlord}: 'Captain. Do come and see where we have put them.'",
                    [new StandingDelta("sol", -200)], null, null, null),
            ],
            Scenes = [new StoryScene("You have the bearings and the guns and the numbers on the anchors. You have also, on the feed, a very clear look at the chair. {crew} does not want that part kept.", null)],
        },
        new StoryStepDef(Crown, "", "The Crown",
            "Hold within 3 km of the ring and read it, all the way round. It will take a while. You should know what you are about to cut.",
            StoryVerb.Hold, RingPlace, RingLines.Length * RingLineSeconds, 240, 14000, null, null, RingTarget, Line_, null, null,
            [new StoryScene("The ring turns on. Nothing on it fired on you. {crew}, after a long time: 'They're all still paying, aren't they. That's what it is. He's got them all still paying.'", null)],
            null),
        new StoryStepDef(Siege, "", "The Breach",
            "Cut the Crown's five hull anchors in their order, then break the fort behind them: declare your attack on its card. It wants a fleet of four or more. Die here and you hang here.",
            StoryVerb.Engage, FortPlace, 1, 480, 34000, null, null, BreachTarget, Retry, null, null, null, null)
        {
            Alts =
            [
                new StoryAlt(FortPlace, "Keep the Crown", StoryVerb.Engage, BountyShips, 22000, BountyTarget, 0, FlagKept,
                    "Three hulls on bounty paper, burning at the frame. You hang them yourself. {warlord}: 'Captain, those are entered to your credit. You may notice how the ring looks from this side.'",
                    null, null, null, FlagServed),
            ],
            Scenes = [new StoryScene("The frame is cut. The fort is a wreck over its world. Behind you the crewed hulls are calling on every band they have, and for the first time some of them are getting the year right.", null)],
        },
        new StoryStepDef(LastStand, "", "The Last Stand",
            "{warlord} will come out himself. Disable the flagship or break it, and if it still floats, hold alongside and go aboard.",
            StoryVerb.Engage, FortPlace, 1, 480, 20000, null, null, LordTarget, Retry, null, null, null, null)
        {
            Alts =
            [
                new StoryAlt(RingPlace, "Kneel", StoryVerb.Hold, 30, 10000, HubTarget, 0, FlagKnelt,
                    "You hold at the hub with your guns cold while he reads your account aloud to the whole ring. It balances. You did not know until now how much you wanted it to.",
                    null, null, null, FlagKept),
            ],
            Scenes = [new StoryScene("He is dead by the throne, and nothing on the ring has stopped turning. Someone is going to have to say what happens to all of this. It seems to be you.", null)],
        },
        new StoryStepDef(Throne, "", "Topple It",
            "Answer for the Crown at {port}, where every crew in the region is waiting to hear it: break the frame and let them out, or sit down. This one is done with the warlord dead.",
            StoryVerb.Visit, PortPlace, 1, 480, 26000, null, null, ThroneTarget, Line_, null, null, null, null)
        {
            Alts =
            [
                new StoryAlt(PortPlace, "Serve", StoryVerb.Visit, 1, 18000, ThroneTarget, 0, null,
                    "New plating goes on the fort at your order. A second chair goes up, a step below the first, and it fits. {warlord}: 'Lieutenant. Do not look so grim. Everyone on that frame would change places with you. They have told me so.'",
                    [new StandingDelta("tithers", 300), new StandingDelta("sol", -300)], null, [TitleLieutenant], FlagKnelt),
                new StoryAlt(PortPlace, "Inherit", StoryVerb.Visit, 1, 22000, ThroneTarget, 0, FlagLord,
                    "You sit. The chair has been kept warm by something. Forty faces at your back and a clerk at your elbow already, who does not look up, and says the first number.",
                    null, null, [TitleLord], FlagDueled),
            ],
            Grants = [TitleBreaker],
            Scenes = [new StoryScene("The frame comes apart hull by hull and the pods go out in a long thin line, every one calling for somebody. Some of them will be collected. A few, asked their names, give a number instead. Nobody can tell them it's over. You try.", null)],
        },
        new StoryStepDef(Aftermath, "", "The New Tithe",
            "Go back to {fort} and see what you did. The power it answered to has already sent someone to do the sums.",
            StoryVerb.Visit, FortPlace, 1, 480, 16000, null, null, null, Line_, null, null,
            [
                new StoryScene("Your name is on the frame's first bearing, in gilt, and the fort has your flag. The bounty is real and so is the bill. The next tithe is yours to collect, and to pay.", FlagLord),
                new StoryScene("The hub flies your colours under his. The crews look at you the way they look at him, a little more carefully each week. Your share comes in sealed crates, labelled with a name and a balance.", FlagKnelt),
                new StoryScene("The wreck has its lamps out and the frame is scrap, and there is a new toll buoy on the lane already: a smaller one, freshly painted, from the power that owned him. It has a blank line on its plate. They are hiring.", null),
            ],
            null),
    ], null, false, true, StoryRoad.None, 0, null, default, false);

    /// <summary>
    /// A single step on the "tithers" side. Its main road is an Engage at the fort against
    /// RaidTarget. The step uses 10080 where the main line's steps use 240 or 480, and it passes
    /// null rules where they pass Line_ or Retry. The line ends with a RetryDays TimeSpan.
    /// </summary>
    public static readonly StoryLineDef TitheLine = new StoryLineDef(TitheLineId, "The Lord's Tenth", "tithers", StoryWho.Player, MinTier, StandingLevel.Listed, false, TimeSpan.Zero,
    [
        new StoryStepDef(1, "", "Refuse the Tenth",
            "The power your throne answers to wants its tenth. Refuse it at {fort} and meet who it sends. Or pay.",
            StoryVerb.Engage, FortPlace, 1, 10080, 30000, null, null, RaidTarget, null, null, null, null, null)
        {
            // Paying is a Visit at the fort with count 1, distance 0, no target and TitheCost as
            // its cost. It sets no flag and grants no title, so only the refuse road reaches the
            // step's scene.
            Alts =
            [
                new StoryAlt(FortPlace, "Pay the Tenth", StoryVerb.Visit, 1, 0, null, TitheCost, null,
                    "A clerk you have never met counts it twice in front of you and writes a receipt. It lists you as a debtor, in good standing. Nobody on the frame looks round.",
                    null, null, null, null),
            ],
            Scenes = [new StoryScene("You kept it. There are more of them on the frame this week. It looks better than it did, and you notice yourself thinking so.", null)],
        },
    ], null, false, true, StoryRoad.None, 0, null, TimeSpan.FromDays(RetryDays), false);
}

/// <summary>The story's own record for one game.</summary>
public sealed record CrownState
{
    /// <summary>The record of a game not on the crown at all: nothing hung, nothing cut.</summary>
    public static readonly CrownState OffCrown = new();
    /// <summary>
    /// Defaults describe a game not on the story: an empty warlord name, zero counters, an empty
    /// Taken history. These defaults are exactly what OffCrown holds, since it is built with no
    /// initializers.
    /// </summary>
    public string Warlord { get; init; } = "";
    /// <summary>
    /// Round is a plain stored number; WarlordOf takes a round of the same int type alongside a
    /// seed.
    /// </summary>
    public int Round { get; init; }
    /// <summary>
    /// Compared with AnchorCount by Screens; reaching 5 turns the ring's screening off.
    /// </summary>
    public int AnchorsCut { get; init; }
    public bool WarlordDown { get; init; }
    /// <summary>
    /// Screens reads Ending and requires Standing. An OffCrown record holds the enum's default
    /// value here.
    /// </summary>
    public CrownEnding Ending { get; init; }
    public Guid Lord { get; init; }
    /// <summary>
    /// The exponent in RepairFactor; zero or below leaves repair at full speed.
    /// </summary>
    public int Raided { get; init; }
    /// <summary>
    /// A time on the same scale as the `now` passed to RepairFactor; the raid penalty applies only
    /// while `now` is before it.
    /// </summary>
    public double StarvedUntil { get; init; }
    /// <summary>Hulls hung on the frame, as <c>id|name</c>. Trimmed at <see cref="CrownOfHulls.TakenMax"/>.</summary>
    public string[] Taken { get; init; } = Array.Empty<string>();
    public double RisesAt { get; init; }
}
