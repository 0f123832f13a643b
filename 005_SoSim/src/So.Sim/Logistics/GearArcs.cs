/*
 * Defines sixteen story lines as static StoryLineDef records, gathers them in All, and maps each
 * finished line to the module it pays out through Rewards. Steps are built either by the
 * StoryLines factories (SalvageStep, SilentStep, SurviveStep, ScanStep, WitnessStep) or by three
 * local shorthands for deliver, visit and bounty steps. Every line here is given to
 * StoryWho.StoryKeeper with Watchline false. All and Rewards read the line fields when the class
 * is initialised, so they depend on those fields being set first. Rewards also names five line ids
 * that have no definition in this class.
 */
using System;
using System.Collections.Generic;
using So.Sim.Social;

namespace So.Sim.Logistics;

// ============================================================
// GEAR ARCS - story lines that end in a module
// ============================================================

public static class GearArcs
{
    /// <summary>
    /// Public constant keys for other code to use. Because they are const, their text is compiled
    /// into every assembly that references them, so changing a value here takes effect only after
    /// those callers are rebuilt.
    /// </summary>
    public const string LongCountRecord = "long_count.";
    public const string Clockbreaker    = "core:module/clockbreaker_s";
    /// <summary>
    /// The enc. and keep. prefixes are part of each stored value, not a separate namespace, so any
    /// lookup must match the whole string exactly.
    /// </summary>
    public const string HushLanesFlag   = "enc.hush.lanes";
    public const string ElderHuntFlag   = "enc.elder.hunted";
    public const string DissentRider    = "keep.dissent_instance";
    public const string ElderTrophy     = "keep.elder_trophy";

    #region step helpers

    /// <summary>
    /// Shorthand for a Deliver step. It passes an empty string as the second argument and puts t in
    /// the slot that V fixes at 1 and B fills with kills. It is the only shorthand that forwards
    /// alt and altTitle. For example, D(4, ..., "far", t: 1, min: 50, cr: 6000) gives a Deliver
    /// step to "far" with amount 1, min 50, cr 6000 and no alternative, since alt and altTitle stay
    /// null.
    /// </summary>
    private static StoryStepDef D(int n, string title, string text, string place,
        double t = 1, double min = 40, long cr = 6000,
        string alt = null, string altTitle = null)
        => new(n, "", title, text, StoryVerb.Deliver, place, t,
               min, cr, alt, altTitle);

    /// <summary>
    /// Shorthand for a Visit step with the amount fixed at 1 and no alternative. Positional calls
    /// bind the same way as the named ones: V(1, ..., "near", 30, 5000) means min 30 and cr 5000.
    /// </summary>
    private static StoryStepDef V(int n, string title, string text, string place,
        double min = 30, long cr = 5000)
        => new(n, "", title, text, StoryVerb.Visit, place, 1,
               min, cr);

    /// <summary>
    /// Shorthand for a Bounty step in which kills fills the amount slot, defaulting to 3. The other
    /// defaults are min 40 and cr 8000, larger than D's cr 6000 and V's cr 5000.
    /// </summary>
    private static StoryStepDef B(int n, string title, string text, string place,
        int kills = 3, double min = 40, long cr = 8000)
        => new(n, "", title, text, StoryVerb.Bounty, place, kills,
               min, cr);
    #endregion

    #region 1. Closing the Books

    /// <summary>
    /// Three salvage steps each want one "lien ledger". The first is taken from "wreck" and the
    /// other two from "farwreck", and cr rises 7000, 8000, 9000 across them. A final D step to
    /// "far" at min 50 closes the line. Rewards grants a module for this line at completed count 0.
    /// </summary>
    public static readonly StoryLineDef ClosingTheBooks = new(
        Id: "closing_the_books",
        Name: "Closing the Books",
        People: "ai",
        Who: StoryWho.StoryKeeper,
        Tier: 3,
        MinLevel: StandingLevel.Trusted,
        Watchline: false,
        Gap: TimeSpan.Zero,
        Steps: new[]
        {
            StoryLines.SalvageStep(1, "", "The First Slip",
                "A Quiet Yards slip failed owing more than it was worth, and its hulls " +
                "were scattered to cover the debt. The first lies in the nearest graveyard " +
                "of wrecks. Cut its lien ledger out of the keel; the ledger counts every " +
                "gram it is owed.",
                "wreck", "lien ledger", want: 1, min: 40, cr: 7000),
            StoryLines.SalvageStep(2, "", "The Second Slip",
                "The second hull is further out. Its crew stayed aboard to guard the " +
                "ledger until the air ran out, because the books said they still owed " +
                "the air.",
                "farwreck", "lien ledger", want: 1, min: 40, cr: 8000),
            StoryLines.SalvageStep(3, "", "The Third Slip",
                "The last hull. Its ledger has been ticking alone in the dark for longer " +
                "than the Yards have existed under that name. The columns still balance.",
                "farwreck", "lien ledger", want: 1, min: 40, cr: 9000),
            D(4, "Close the Books",
                "Carry the three ledgers to an auditor's port and have the slip closed. " +
                "The books close. The debt does not vanish; somebody has to carry it, " +
                "and the auditor writes your name in the last column.",
                "far", t: 1, min: 50, cr: 6000),
        });
    #endregion

    #region 2. The Silence Between Beacons

    /// <summary>
    /// Three silent steps, in which seconds rise 60, 75, 90 while coldCeiling falls 0.25, 0.2,
    /// 0.15, so each beacon asks for a longer and tighter hold. Min and cr stay at 40 and 7000
    /// throughout. Rewards has no entry for this line, so completing it grants no module from this
    /// table.
    /// </summary>
    public static readonly StoryLineDef SilenceBetweenBeacons = new(
        Id: "silence_between_beacons",
        Name: "The Silence Between Beacons",
        People: "independent",
        Who: StoryWho.StoryKeeper,
        Tier: 2,
        MinLevel: StandingLevel.Trusted,
        Watchline: false,
        Gap: TimeSpan.Zero,
        Steps: new[]
        {
            StoryLines.SilentStep(1, "", "The First Beacon",
                "A Hush runner will meet you past the next beacon, if nothing follows " +
                "you there. Drift in on nothing louder than your own breathing.",
                "near", seconds: 60, coldCeiling: 0.25, min: 40, cr: 7000),
            StoryLines.SilentStep(2, "", "The Second Beacon",
                "The second beacon is listened to. Something counts every engine that " +
                "passes it and keeps the count somewhere nobody has found. Pass it as " +
                "if you were already dead.",
                "far", seconds: 75, coldCeiling: 0.2, min: 40, cr: 7000),
            StoryLines.SilentStep(3, "", "Between",
                "Between the beacons there is a lane the Hush do not chart, because " +
                "charting it would be noise. Hold still in it long enough to be told " +
                "where it goes.",
                "near", seconds: 90, coldCeiling: 0.15, min: 40, cr: 7000),
        });
    #endregion

    #region 3. What the Dark Remembers

    /// <summary>
    /// The longer form of the silence run. Across five steps seconds climb by 15 from 60 to 120,
    /// and coldCeiling falls 0.2, 0.17, 0.14, 0.12, 0.10. The steps alternate between "near" and
    /// "far". Rewards pays the veil stitch module at completed count 0.
    /// </summary>
    public static readonly StoryLineDef WhatTheDarkRemembers = new(
        Id: "what_the_dark_remembers",
        Name: "What the Dark Remembers",
        People: "independent",
        Who: StoryWho.StoryKeeper,
        Tier: 3,
        MinLevel: StandingLevel.Trusted,
        Watchline: false,
        Gap: TimeSpan.Zero,
        Steps: new[]
        {
            StoryLines.SilentStep(1, "", "Cold Water",
                "Brother Candle's people want a thing carried through a system where " +
                "the dark is said to remember engines. Prove you can be forgotten first.",
                "near", seconds: 60, coldCeiling: 0.2, min: 40, cr: 7000),
            StoryLines.SilentStep(2, "", "The Listening Lane",
                "There are hulks along this lane with their reactors still warm and " +
                "nobody aboard. They went silent too late.",
                "far", seconds: 75, coldCeiling: 0.17, min: 40, cr: 7000),
            StoryLines.SilentStep(3, "", "Something Turns Over",
                "Hold position in the dark while something very large decides you are " +
                "not there.",
                "near", seconds: 90, coldCeiling: 0.14, min: 40, cr: 7000),
            StoryLines.SilentStep(4, "", "The Stitchers",
                "The Hush stitchers work in a system with no lights at all. They will " +
                "not speak to you. They will only watch whether you make a sound.",
                "far", seconds: 105, coldCeiling: 0.12, min: 40, cr: 7000),
            StoryLines.SilentStep(5, "", "What It Remembers",
                "The last silence. When it is over the stitchers give you the veil, and " +
                "take back every favour you were owed: silence is paid for in the only " +
                "coin the Hush trust.",
                "near", seconds: 120, coldCeiling: 0.10, min: 40, cr: 7000),
        });
    #endregion

    #region 4. The Fed Beam

    /// <summary>
    /// The only line here with a nonzero Gap, set at seven days. It is also the only line whose
    /// Rewards entries sit above count 0: counts 1, 2 and 3 map to three different fed_beam
    /// modules, and there is no entry at 0. Its V step overrides cr to 4000, below V's default of
    /// 5000.
    /// </summary>
    public static readonly StoryLineDef FedBeam = new(
        Id: "the_fed_beam",
        Name: "The Fed Beam",
        People: "independent",
        Who: StoryWho.StoryKeeper,
        Tier: 3,
        MinLevel: StandingLevel.Trusted,
        Watchline: false,
        Gap: TimeSpan.FromDays(7),
        Steps: new[]
        {
            StoryLines.SurviveStep(1, "", "It Wakes",
                "The projector you dragged out of the wreck is warm. It was not warm " +
                "when you found it. Take it into a hazard and stay there while it " +
                "drinks.",
                "hazard", seconds: 120, min: 40, cr: 6000),
            StoryLines.SalvageStep(2, "", "It Reads",
                "A week on, it hums at night. It wants a wreck: carry it to one and let " +
                "it read what is left of the crew's last minutes. Bring the reading " +
                "back.",
                "wreck", "wreck's last minutes", want: 1, min: 40, cr: 7000),
            V(3, "It Is Paid",
                "Another week. It has stopped humming and started waiting. Whatever is " +
                "in your hold when you report this step, it takes. All of it. It does " +
                "not give anything back.",
                "fence", min: 30, cr: 4000),
        });
    #endregion

    #region 5. The Dimming

    /// <summary>
    /// Three scan steps on a "star" target, the first at "near" and the rest at "far". Seconds rise
    /// 45, 60, 75, while min stays at 30 and cr at 5000. Rewards grants a single module at
    /// completed count 0.
    /// </summary>
    public static readonly StoryLineDef Dimming = new(
        Id: "the_dimming",
        Name: "The Dimming",
        People: "independent",
        Who: StoryWho.StoryKeeper,
        Tier: 2,
        MinLevel: StandingLevel.Trusted,
        Watchline: false,
        Gap: TimeSpan.Zero,
        Steps: new[]
        {
            StoryLines.ScanStep(1, "", "Pulses",
                "A star near here dims in pulses that keep no rhythm a star should " +
                "keep. Hold close and record a pulse.",
                "near", "star", seconds: 45, min: 30, cr: 5000),
            StoryLines.ScanStep(2, "", "Not Dust",
                "The dust explanation fails: the pulses come from inside the light. " +
                "Record another star in the same pattern, further out.",
                "far", "star", seconds: 60, min: 30, cr: 5000),
            StoryLines.ScanStep(3, "", "What Is Under It",
                "The third pulse is the same shape as the first two, and closer. It " +
                "is not a star problem. Record it, and do not stay.",
                "far", "star", seconds: 75, min: 30, cr: 5000),
        });
    #endregion

    #region 6. The Long Count

    /// <summary>
    /// Unlike the other lines, this one passes numeric arguments to WitnessStep and ScanStep by
    /// position. Their meaning therefore follows those factories' parameter order. The other
    /// ScanStep calls name the same values seconds, min and cr. All three steps use "relay" as the
    /// place. Rewards holds no entry for this line.
    /// </summary>
    public static readonly StoryLineDef LongCount = new(
        Id: "the_long_count",
        Name: "The Long Count",
        People: "ai",
        Who: StoryWho.StoryKeeper,
        Tier: 3,
        MinLevel: StandingLevel.Trusted,
        Watchline: false,
        Gap: TimeSpan.Zero,
        Steps: new[]
        {
            StoryLines.WitnessStep(1, "", "The First Relay",
                "A Calcine clock has drifted by one tick in eleven thousand years, and " +
                "a beacon somewhere has started counting down. Be at the relay when it " +
                "speaks.",
                "relay", 60, 6000),
            StoryLines.ScanStep(2, "", "The Second Piece",
                "The second piece of the message arrived at a different relay, encoded " +
                "in the star's own flicker. Read it.",
                "relay", "star", 60, 30, 5000),
            StoryLines.WitnessStep(3, "", "The Count",
                "The last relay speaks once. Everyone who heard the first two pieces " +
                "knows what the number is counting down to. Nobody says it aloud.",
                "relay", 60, 6000),
        });
    #endregion

    #region 7. Mordant's Sidearm

    /// <summary>
    /// A two-step line in which a default-shaped D delivery to "far" is followed by a V pickup at
    /// "fence". That pickup's cr is lowered to 3000, the pattern that also closes the Trophy,
    /// Terms, Tappers and Low Choir lines.
    /// </summary>
    public static readonly StoryLineDef MordantsSidearm = new(
        Id: "mordants_sidearm",
        Name: "Mordant's Sidearm",
        People: "tithers",
        Who: StoryWho.StoryKeeper,
        Tier: 2,
        MinLevel: StandingLevel.Trusted,
        Watchline: false,
        Gap: TimeSpan.Zero,
        Steps: new[]
        {
            D(1, "The Box",
                "The widow's voice wants a box carried. It is warm and heavy and " +
                "something inside it is counting under its breath.",
                "far", t: 1, min: 40, cr: 5000),
            V(2, "Paid in Iron",
                "Collect your pay. The child's voice hands you a gun across the " +
                "counter. It pulls to one side, it says, like its owner did. It does " +
                "not say where the owner is.",
                "fence", min: 30, cr: 3000),
        });
    #endregion

    #region 8. The Elder's Grudge

    /// <summary>
    /// The only step in this file that fills D's alt and altTitle, offering "fence" with the title
    /// "Keep the Trophy" as a second choice besides "far". Its cr of 2000 is the lowest in the
    /// file. The bounty before it uses three kills at "near" with cr 9000.
    /// </summary>
    public static readonly StoryLineDef EldersGrudge = new(
        Id: "elders_grudge",
        Name: "The Elder's Grudge",
        People: "organic",
        Who: StoryWho.StoryKeeper,
        Tier: 3,
        MinLevel: StandingLevel.Trusted,
        Watchline: false,
        Gap: TimeSpan.Zero,
        Steps: new[]
        {
            B(1, "The Brood",
                "A bounty board pays for the brood an Ossari elder seeded in a lane it " +
                "does not own. The brood is hungry and very young. Put it down.",
                "near", kills: 3, min: 40, cr: 9000),
            D(2, "Buy a Truce",
                "The elder knows what you did. Its hunters taste your wake in every " +
                "lane. Carry the brood's remains to an Ossari port as the price of a " +
                "truce, and be tasted.",
                "far", t: 1, min: 60, cr: 2000,
                alt: "fence", altTitle: "Keep the Trophy"),
        });
    #endregion

    #region 9. The Accord Lattice

    /// <summary>
    /// A V call with positional min 30 and cr 5000, equal to V's defaults, followed by a 90-second
    /// scan on a "star" at "fence".
    /// </summary>
    public static readonly StoryLineDef AccordLattice = new(
        Id: "the_accord_lattice",
        Name: "The Accord Lattice",
        People: "ai",
        Who: StoryWho.StoryKeeper,
        Tier: 3,
        MinLevel: StandingLevel.Trusted,
        Watchline: false,
        Gap: TimeSpan.Zero,
        Steps: new[]
        {
            V(1, "Locked",
                "A Strikework weapon array drifts dead in the lane, its last target " +
                "still locked: a hull that left eleven years ago. Board it.",
                "near", 30, 5000),
            StoryLines.ScanStep(2, "", "Held",
                "The lattice will only release its lock to someone who holds one as " +
                "long. Hold on the star until it lets go.",
                "fence", "star", seconds: 90, min: 30, cr: 5000),
        });
    #endregion

    #region 10. The Trophy Line

    /// <summary>
    /// A bounty of four kills, one more than B's default, followed by a V pickup at "fence".
    /// </summary>
    public static readonly StoryLineDef TrophyLine = new(
        Id: "the_trophy_line",
        Name: "The Trophy Line",
        People: "independent",
        Who: StoryWho.StoryKeeper,
        Tier: 3,
        MinLevel: StandingLevel.Trusted,
        Watchline: false,
        Gap: TimeSpan.Zero,
        Steps: new[]
        {
            B(1, "Witnessed",
                "A Glints hunter offers you the gun from its trophy rack if you kill " +
                "where it can watch. It watches everything.",
                "near", kills: 4, min: 40, cr: 8000),
            V(2, "The Rack",
                "Collect the gun. Every mark on its grip was somebody. The hunter tells " +
                "you what each one cost, and what yours will.",
                "fence", min: 30, cr: 3000),
        });
    #endregion

    #region 11. The Ribcage Choir

    /// <summary>
    /// The only line here with MinLevel set to StandingLevel.Known instead of Trusted. It salvages
    /// one "singing rib" and then delivers to "far" at min 50.
    /// </summary>
    public static readonly StoryLineDef RibcageChoir = new(
        Id: "the_ribcage_choir",
        Name: "The Ribcage Choir",
        People: "organic",
        Who: StoryWho.StoryKeeper,
        Tier: 3,
        MinLevel: StandingLevel.Known,
        Watchline: false,
        Gap: TimeSpan.Zero,
        Steps: new[]
        {
            StoryLines.SalvageStep(1, "", "The Singing Wreck",
                "A grown hull died singing, and its ribs have not stopped. The Ossari " +
                "who trust you say where it lies. Cut the choir loose.",
                "wreck", "singing rib", want: 1, min: 40, cr: 7000),
            D(2, "Grafted",
                "Carry the ribs to an Ossari port to be grown to your socket. They " +
                "cry out the whole way.",
                "far", t: 1, min: 50, cr: 5000),
        });
    #endregion

    #region 12. Terms and Conditions

    /// <summary>
    /// A two-step line: a D delivery to "far" at its default values, then a V at "fence" with cr
    /// 3000. Rewards pays an _l module for this line, the only suffix of that kind in the table.
    /// </summary>
    public static readonly StoryLineDef TermsAndConditions = new(
        Id: "terms_and_conditions",
        Name: "Terms and Conditions",
        People: "independent",
        Who: StoryWho.StoryKeeper,
        Tier: 3,
        MinLevel: StandingLevel.Trusted,
        Watchline: false,
        Gap: TimeSpan.Zero,
        Steps: new[]
        {
            D(1, "The Advance",
                "Hollis lends against anything, and you have a ship. Carry his paper " +
                "to a far port and sign.",
                "far", t: 1, min: 40, cr: 6000),
            V(2, "The Collar",
                "Collect the collar. The contract says Hollis takes a tenth of every " +
                "bounty you are paid for as long as you wear it. It is very well written.",
                "fence", min: 30, cr: 3000),
        });
    #endregion

    #region 13. The Refusal

    /// <summary>
    /// A positional V at "wreck" with min 30 and cr 5000, followed by a salvage of one "refusal
    /// plate" from the same kind of place. Both steps therefore draw on "wreck".
    /// </summary>
    public static readonly StoryLineDef Refusal = new(
        Id: "the_refusal",
        Name: "The Refusal",
        People: "independent",
        Who: StoryWho.StoryKeeper,
        Tier: 3,
        MinLevel: StandingLevel.Trusted,
        Watchline: false,
        Gap: TimeSpan.Zero,
        Steps: new[]
        {
            V(1, "A Maker's Ruin",
                "A dead people from the deep history left a wreck with one door still " +
                "shut. The door refuses everything. Go and stand in front of it.",
                "wreck", 30, 5000),
            StoryLines.SalvageStep(2, "", "The Plate",
                "Cut one plate from the door. It refuses the cutter twice before it " +
                "lets the third cut through.",
                "wreck", "refusal plate", want: 1, min: 40, cr: 8000),
        });
    #endregion

    #region 14. The Tithe

    /// <summary>
    /// The only D call with an amount other than 1 (t: 5). Here the delivery goes to "fence", and
    /// the closing V happens at "near", the reverse of the fence-last order used by the other
    /// lines.
    /// </summary>
    public static readonly StoryLineDef Tithe = new(
        Id: "the_tithe",
        Name: "The Tithe",
        People: "tithers",
        Who: StoryWho.StoryKeeper,
        Tier: 3,
        MinLevel: StandingLevel.Trusted,
        Watchline: false,
        Gap: TimeSpan.Zero,
        Steps: new[]
        {
            D(1, "What Is Owed",
                "A Tithers collector pays in tools for ore that was never declared. " +
                "Carry it to his fence.",
                "fence", t: 5, min: 40, cr: 6000),
            V(2, "The Reaper",
                "He gives you the laser his crews call the Reaper. It cuts like " +
                "nothing else. It also takes its tithe, he says, and laughs.",
                "near", min: 30, cr: 3000),
        });
    #endregion

    #region 15. The Tappers' Grudge

    /// <summary>
    /// A 90-second survive step in a "hazard", followed by a V at "fence" with cr 3000. Tier 2
    /// makes this one of the four lines below tier 3.
    /// </summary>
    public static readonly StoryLineDef TappersGrudge = new(
        Id: "the_tappers_grudge",
        Name: "The Tappers' Grudge",
        People: "independent",
        Who: StoryWho.StoryKeeper,
        Tier: 2,
        MinLevel: StandingLevel.Trusted,
        Watchline: false,
        Gap: TimeSpan.Zero,
        Steps: new[]
        {
            StoryLines.SurviveStep(1, "", "The Hot Seam",
                "The Tappers hold a grudge against an ice field that killed a whole " +
                "family of them. Sit in the hazard while their drill learns its " +
                "shape.",
                "hazard", seconds: 90, min: 40, cr: 6000),
            V(2, "The Grudge",
                "They give you the drill. It runs hot because it is angry, they say. " +
                "They are not joking.",
                "fence", min: 30, cr: 3000),
        });
    #endregion

    #region 16. The Low Choir

    /// <summary>
    /// The same shape as the Tappers line, but with 120 seconds in the "hazard" and cr 7000 on the
    /// first step.
    /// </summary>
    public static readonly StoryLineDef LowChoir = new(
        Id: "the_low_choir",
        Name: "The Low Choir",
        People: "independent",
        Who: StoryWho.StoryKeeper,
        Tier: 3,
        MinLevel: StandingLevel.Trusted,
        Watchline: false,
        Gap: TimeSpan.Zero,
        Steps: new[]
        {
            StoryLines.SurviveStep(1, "", "The Deep Song",
                "A Bellows choir sings to the gas at the bottom of a giant. Sit in the " +
                "storm with them while they tune the scoop's bladders.",
                "hazard", seconds: 120, min: 40, cr: 7000),
            V(2, "The Scoop",
                "They give you the scoop. It sings when it draws. Things in the deep " +
                "gas sing back.",
                "fence", min: 30, cr: 3000),
        });
    #endregion

    /// <summary>
    /// Lists the lines in the order they are declared above. Static field initialisers run in
    /// textual order, so this list must stay below every line field. Placed any higher, it would
    /// capture nulls for lines not yet built.
    /// </summary>
    public static readonly IReadOnlyList<StoryLineDef> All = new[]
    {
        ClosingTheBooks, SilenceBetweenBeacons, WhatTheDarkRemembers, FedBeam,
        Dimming, LongCount, MordantsSidearm, EldersGrudge, AccordLattice,
        TrophyLine, RibcageChoir, TermsAndConditions, Refusal, Tithe,
        TappersGrudge, LowChoir,
    };

    // (line, completed index) -> module granted at that exact completed count.
    public static readonly IReadOnlyDictionary<(string, int), string> Rewards =
        new Dictionary<(string, int), string>
        {
            // Keys use value-tuple equality, with ordinal, case-sensitive comparison of the id, so
            // a misspelt literal id simply never matches. Most (id, count) pairs are absent, and
            // the indexer throws KeyNotFoundException for them, so lookups should go through
            // TryGetValue. In indexer-style initialisers a repeated key silently overwrites the
            // earlier entry instead of failing. Reading .Id here requires each line field above to
            // be already initialised; placed earlier, this would throw NullReferenceException
            // during type initialisation.
            [(ClosingTheBooks.Id, 0)]           = "core:module/quiet_yards_reckoner_m",
            [(WhatTheDarkRemembers.Id, 0)]      = "core:module/hush_veil_stitch_m",
            [(FedBeam.Id, 1)]                   = "core:module/fed_beam_m",
            [(FedBeam.Id, 2)]                   = "core:module/fed_beam_fed_m",
            [(FedBeam.Id, 3)]                   = "core:module/fed_beam_sated_m",
            [(Dimming.Id, 0)]                   = "core:module/flicker_lens_s",
            [(MordantsSidearm.Id, 0)]           = "core:module/mordants_sidearm_s",
            [(AccordLattice.Id, 0)]             = "core:module/calcine_accord_lattice_m",
            [(TrophyLine.Id, 0)]                = "core:module/glints_trophy_taker_m",
            [(RibcageChoir.Id, 0)]              = "core:module/ossari_ribcage_choir_m",
            [(TermsAndConditions.Id, 0)]        = "core:module/hollis_lien_collar_l",
            [(Refusal.Id, 0)]                   = "core:module/old_maker_refusal_plate_m",
            [(Tithe.Id, 0)]                     = "core:module/reapers_tithe_m",
            [(TappersGrudge.Id, 0)]             = "core:module/tappers_grudge_s",
            [(LowChoir.Id, 0)]                  = "core:module/low_choir_scoop_m",
            [("second_sour", 0)]                = "core:module/quarantine_gland_m",
            [("depreciation", 0)]               = "core:module/writeoff_cell_m",
            [("trophy_road", 0)]                = "core:module/glint_spotter_s",
            [("crown_of_hulls", 0)]             = "core:module/crown_boarding_clamp_s",
            [("sundered_standard", 0)]          = "core:module/frozen_core_m",
        };
}
