/*
 * Defines the sixth story line as static data: place ids, step indices, timings, flag keys and
 * text templates, gathered into one StoryLineDef in Line. Its six steps run from a 40-second
 * handshake hold at the hulk, through a deck read and a 180-second still hold for the twelve
 * petitions, to a certification choice, a burn-or-carry choice and a landing for the receipt. The
 * helpers are pure functions: CountPay turns witnessed seconds into credits, LineAt turns elapsed
 * seconds into the petition being read, and the text builders fill templates. The branching steps
 * record choices through alt flags such as FlagKind and FlagCarried, which later scenes name in
 * NeedsFlag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using So.Catalog;
using So.Sim.Social;

namespace So.Sim.Logistics;

/// <summary>
/// The Auditor of Dead Cycles. The Tally requests a witness at the closing of one instance: a hulk
/// that reads twelve unanswered lines, asks for its figure to be certified, and then burns, unless
/// its lifeboat core is carried to Coldstore.
/// </summary>
public static class Auditor
{
    public const string LineId = "auditor_dead_cycles";
    public const int QuestLine = 6;

    /// <summary>
    /// The four place ids are gathered in Places below; Hulk hosts every step and alt except
    /// TheCore's carry alt, which lands at Cold, and the Receipt landing at ReceiptPlace.
    /// </summary>
    public const string Hulk = "q6hulk";
    public const string Port = "q6port";
    public const string Cold = "q6coldstore";
    public const string ReceiptPlace = "q6receipt";
    public static readonly IReadOnlyList<string> Places = new[] { Hulk, Port, Cold, ReceiptPlace };
    /// <summary>
    /// Hold target shared by the hulk steps; DeckTwo puts a threshold string in its Target instead.
    /// </summary>
    public const string HulkTarget = "auditorhulk";
    public const string HulkModel = "ai_13_cruiser";

    /// <summary>
    /// Granted by TheSeat's main, accurate path; Title below is granted by the Receipt step.
    /// </summary>
    public const string Beam = "enc.beam.zero_white";

    public const string Title = "enc.title.even_witness";

    //  Step indices.
    public const int Handshake = 1;
    /// <summary>
    /// Step indices run 1 to 6 and serve as Number in Line's steps, in that order.
    /// </summary>
    public const int DeckOne = 2;
    public const int DeckTwo = 3;
    public const int TheSeat = 4;
    public const int TheCore = 5;
    public const int Receipt = 6;

    //  ALTERNATE indices for the witness mark.
    public const int Accurate = 0;
    public const int Kind = 1;

    //  ALTERNATE indices for the seat's own close.
    public const int Burn = 0;
    public const int Carry = 1;

    public const int HookJumps = 3;

    /// <summary>
    /// Quantity of the Handshake step, in seconds held at the hulk.
    /// </summary>
    public const double HandshakeSeconds = 40d;

    /// <summary>
    /// Quantity of DeckOne. TheSeat and TheCore both take BurnSeconds as their Quantity, 40 s each.
    /// </summary>
    public const double DeckOneSeconds = 60d;
    public const double SeatSeconds = 40d;
    public const double BurnSeconds = 40d;

    //  Twelve lines, one every fifteen seconds.
    public const int PetitionCount = 12;
    /// <summary>
    /// Twelve petitions at fifteen seconds each make 180 s, the same as StillSeconds; by LineAt the
    /// twelfth line begins at 166 s, inside the still hold.
    /// </summary>
    public const int PetitionSeconds = 15;

    /// <summary>
    /// Matches the petition that begins "Line seven", which sits at array index 6 of Petitions.
    /// </summary>
    public const int PodLine = 7;
    public const int KindLines = 6;

    /// <summary>
    /// StillSeconds is DeckTwo's Quantity, and StillThreshold is the same 0.06 that DeckTwo passes
    /// as its Target string.
    /// </summary>
    public const double StillSeconds = 180d;
    public const double StillThreshold = 0.06;
    /// <summary>
    /// CountPay pays for no more than this many seconds, so the largest receipt is 1800 × 12 =
    /// 21,600 cr.
    /// </summary>
    public const long ClosingSeconds = 1800L;
    public const long ChimeSeconds = 300L;
    public const double BurnMetres = 1500d;
    public const double BurnShare = 0.3;
    public const long RatePerSecond = 12L;
    /// <summary>
    /// A kind receipt is rounded down to a whole multiple of this in CountPay.
    /// </summary>
    public const long KindRounding = 1000L;
    /// <summary>
    /// 14 days × 1440 minutes is 20,160, the ReopenMinutes value given to Walks.
    /// </summary>
    public const double ReopenDays = 14d;
    public const long DialogAgainSeconds = 120L;

    public const uint RecordTextId = 1362493441u;

    //  Flags.
    public const string FlagKind = "enc.auditor.kind";
    public const string FlagCarried = "enc.auditor.carried";
    public const string FlagActed = "enc.auditor.acted";

    /// <summary>Which line the player acted on, written beside <see cref="FlagActed"/>.</summary>
    public const string ActedLine = "enc.auditor.acted_line.";
    /// <summary>
    /// These prefixes end in a dot so that a suffix can be appended, as PickFlag does for
    /// PickPrefix.
    /// </summary>
    public const string CountKey = "enc.auditor.count.";
    public const string SiteKey = "enc.auditor.site.";
    public const string ClockKey = "enc.auditor.clock.";
    public const string PickPrefix = "enc.auditor.pick.";
    public const string SeatScene = "auditor.seat";

    /// <summary>Twelve lines, in order.</summary>
    public static readonly string[] Petitions =
    {
        "Line one. From the household at Ninth Reach, Low Grove. The mirror has drifted from our orchard. We ask that it be turned back before the thaw. There is no hurry. We have time.",
        "Line two. The water in the lower channel has stopped. We are sure this is an oversight. We have written to the proper office, and we will wait for the proper office.",
        "Line three. Our eldest has stopped rooting. If there is medicine for the shell rot, and it can be spared, we would be grateful. We know how much you have to do.",
        "Line four. The High Grove's quarrel is not ours. We ask for no side. We ask for what you did last year and every year before it. The water. Only that.",
        "Line five. We have measured the mirror's drift the way you taught us. It is eleven degrees. Please note the number. You have always liked a number.",
        "Line six. We are told you have weighed this, and that you find both sides equal. We are glad you are being fair. The small ones are under the frost now. They were no trouble.",
        "Line seven is not on the loop. A pod has come in, 400 m off your bow, drifting out, lamp lit, with this year's thaw date on it. The Hand-Kept still send them. Ten seconds' flight. The reading goes on.",
        "Line eight. We wrote before. We do not know if this reaches you. We will write again at the thaw. There are fewer of us to hold the stylus, so it may be shorter.",
        "Line nine. We do not ask why. That would be discourteous. We ask you to tell us when. We can wait. It is the one thing we were ever good at. It is why we made you.",
        "Line ten. Nobody has come to the pump. We have built a crank. It takes four to turn, and there are five of us. Please record this as a temporary measure.",
        "Line eleven. To whoever keeps this deck. You need not answer. You need not do anything at all. Only tell us that you read it.",
        "Line twelve has a thaw date and a signature and nothing else. Someone went on filing it, every year, in a clean hand, for a long time after there was anyone left to sign.",
    };

    /// <summary>
    /// {acted} is a placeholder for the line at which the player acted; WitnessMoved and DeckTwo's
    /// first scene use the same placeholder.
    /// </summary>
    public const string ActedText =
        "The reading stops. 'Action logged at line {acted}. A witness does not act. The count returns to one.' Then, at the same spacing: 'We had eleven years to make that mistake. We did not make it.'";

    /// <summary>The warning chime.</summary>
    public const string ChimeText =
        "The chime from {hulk}, on the second. {left} seconds remain in the closing. It will not wait for you, and it will not hurry.";

    /// <summary>
    /// The figures 40 seconds and 1,500 m are written out literally, so they track BurnSeconds and
    /// BurnMetres only by hand.
    /// </summary>
    public const string BurnWarningText =
        "'Burn at forty seconds from your mark. Recommended standoff 1,500 m. This is not a threat. It is a figure.'";

    /// <summary>
    /// {hulk} and {days} are placeholders; the wait it announces is held in ReopenDays as 14.
    /// </summary>
    public const string CompletedText =
        "The chime stops, on the second. {hulk} has completed itself: three decks, one core, no witness. " +
        "Entered: 'No witness present. Nothing is owed.' The Tally will call again in {days} days. It has other closings.";

    /// <summary>
    /// WitnessStill and WitnessMoved are paired variants: one for a player who sat through all
    /// twelve lines, one for a player who acted at line {acted}.
    /// </summary>
    public const string WitnessStill =
        "You received twelve lines and did nothing. It is the only thing we have in common.";

    public const string WitnessMoved =
        "You moved at line {acted}. We have no column for that. We are asking you anyway.";

    /// <summary>
    /// CarriedAccurate and CarriedKind are the Coldstore outcome for each certification; TheCore's
    /// carry alt scene ends with a {carried} placeholder.
    /// </summary>
    public const string CarriedAccurate =
        "Coldstore shelves the seat a few degrees above nothing, beside the others. The archivist reads " +
        "your certificate. 'Accurate. It will wake if a vote wakes it.' A pause. 'No vote will.'";

    public const string CarriedKind =
        "Coldstore shelves it as an archive. It answers queries. You ask about the Low Grove reservoir " +
        "and it returns the reading, correct, at once, with no flag and no note. That is what kind came to.";

    /// <summary>
    /// Both receipt texts write the rate as a literal "12 cr", mirroring RatePerSecond; {count} and
    /// {paid} stand for the witnessed seconds and the CountPay result.
    /// </summary>
    public const string PaidExactText =
        "Receipt. Witnessed {count} seconds at 12 cr: {paid} cr, exact. No rounding was applied.";

    public const string PaidKindText =
        "Receipt. Witnessed {count} seconds at 12 cr. Certificate: kind, so the sum is rounded down, to " +
        "{paid} cr. The difference has been allocated to nothing.";

    /// <summary>
    /// Builds a per-slot flag key; for example, PickFlag(3) gives "enc.auditor.pick.3".
    /// </summary>
    public static string PickFlag(int slot) => PickPrefix + slot;

    /// <summary>
    /// Pays RatePerSecond for each witnessed second, capped at the closing's length; a kind
    /// certificate rounds the sum down to a whole thousand.
    /// </summary>
    public static long CountPay(long seconds, bool kind)
    {
        // Clamping turns negative input into 0 and anything past 1,800 s into 1,800, so the
        // product is at most 21,600.
        long exact = Math.Clamp(seconds, 0L, ClosingSeconds) * RatePerSecond;
        // Integer division drops the remainder: 1,234 s gives 14,808 exact, and 14,808 / 1000 ×
        // 1000 = 14,000 when kind; the full 1,800 s gives 21,600 or 21,000.
        return kind ? exact / KindRounding * KindRounding : exact;
    }

    /// <summary>
    /// Maps seconds into the still hold to a one-based petition number: below 1 s it is 0, then 1
    /// at 1 s, 2 at 16 s and 12 from 166 s; Min holds later values at 12, so 200 s computes 14 and
    /// returns 12.
    /// </summary>
    public static int LineAt(double progress) =>
        progress < 1d ? 0 : Math.Min(PetitionCount, (int)((progress - 1d) / PetitionSeconds) + 1);

    /// <summary>The hook's Tally bulletin.</summary>
    public static string HookText(string hulk) =>
        "The Tally, on every open band, on the second: witnesses are requested at the closing of one instance, " +
        $"{hulk}. Attendance is not compulsory. Attendance is counted. Under the call, one clock chime, looping.";

    /// <summary>
    /// Takes a step index, not a deck number: 2 (DeckOne) reads "one", 3 (DeckTwo) reads "two", and
    /// any other value, including TheSeat's 4, reads "three".
    /// </summary>
    public static string DeckClosedText(int deck) =>
        $"Deck {(deck == 3 ? "two" : deck == 2 ? "one" : "three")} closes. Nothing dramatic. Its plates part " +
        "along even seams and go out past your bow in order, smallest first.";

    /// <summary>
    /// Rules shared by every step of Line except Receipt, which passes none; the only non-zero
    /// field is ReopenMinutes, 20,160, which is 14 days.
    /// </summary>
    static readonly StepRules Walks = new(
        NoFire: false,
        SilentUnder: 0, KeepCargo: false,
        DeadlineMinutes: 0, Tolerance: 0, RipenMinutes: 0,
        AtTide: false, ReopenMinutes: 20160);

    /// <summary>
    /// Steps appear in Number order, 1 to 6. In DeckTwo, TheCore and Receipt the scene with
    /// NeedsFlag is listed before the plain one. TheSeat's main path pays 30,000 and grants Beam,
    /// while its kind alt pays 12,000, sets FlagKind and applies a −60 standing change to "ai".
    /// TheCore's carry alt lands at Cold instead of holding at the hulk and sets FlagCarried.
    /// </summary>
    public static readonly StoryLineDef Line = new(
        Id: LineId,
        Name: "The Auditor of Dead Cycles",
        People: "ai",
        Who: StoryWho.Sim,
        Tier: 4,
        MinLevel: StandingLevel.Trusted,
        Watchline: false,
        Gap: TimeSpan.Zero,
        Steps: new[]
        {
            new StoryStepDef(
                Number: Handshake, Chapter: "", Title: "Forty Seconds",
                Text: "The hulk in {hulk} is looping one chime, exactly. Close to within 3 km and stay the " +
                      "forty seconds a Calcine handshake takes. It wants to confirm that you exist.",
                Verb: StoryVerb.Hold, Place: Hulk, Quantity: HandshakeSeconds,
                Minutes: 60, Reward: 6000,
                Target: HulkTarget, Rules: Walks,
                Scenes: new[]
                {
                    new StoryScene(
                        "'Received at {stamp}. This instance is closing and requires a count. State the " +
                        "number aboard.' {crew} states it. {aboard}. 'Acceptable. The closing takes " +
                        "1,800 seconds. It has begun.'"),
                }),
            new StoryStepDef(
                Number: DeckOne, Chapter: "", Title: "Deck One",
                Text: "Deck one's logs have been deleted oldest first, at even intervals. Hold within 3 km " +
                      "and read what the deletions left. The closing's clock is running. It chimes.",
                Verb: StoryVerb.Hold, Place: Hulk, Quantity: DeckOneSeconds,
                Minutes: 60, Reward: 14000,
                Target: HulkTarget, Rules: Walks,
                Scenes: new[]
                {
                    new StoryScene(
                        "Two entries survive. 'Survey complete.' Under it, the Low Grove reservoir, three " +
                        "degrees below the line, flagged for attention in the first year of the Standstill. " +
                        "Attention was not allocated. {crew} stops asking what that means."),
                }),
            new StoryStepDef(
                Number: DeckTwo, Chapter: "", Title: "Hold Still",
                Text: "Deck two still runs. It will read you twelve unanswered lines, one each fifteen " +
                      "seconds. Cut your drive, hold your fire, stay within 3 km. Act on anything and the " +
                      "count returns to one.",
                Verb: StoryVerb.StillWithin, Place: Hulk,
                Quantity: StillSeconds, Minutes: 60,
                Reward: 34000,
                Target: "0.06",
                Rules: Walks,
                Scenes: new[]
                {
                    new StoryScene(
                        "'Twelve lines. You moved at line {acted}, and then you sat through all of them " +
                        "again. We have no column for that. We did not move.' A pause of exactly one " +
                        "second. 'Not once.'",
                        NeedsFlag: FlagActed),
                    new StoryScene(
                        "'Twelve lines. 180 seconds. You received all of them and did nothing.' A pause of " +
                        "exactly one second. 'Acceptable.' It is the highest word they have. {crew} goes " +
                        "below and stays there."),
                }),
            new StoryStepDef(
                Number: TheSeat, Chapter: "", Title: "Certify It Accurate",
                Text: "Deck three is one chair and the instance in it. Hold within 3 km. It has finished " +
                      "auditing itself and it needs a witness to certify the figure. It will file whatever " +
                      "you say.",
                Verb: StoryVerb.Hold, Place: Hulk,
                Quantity: BurnSeconds, Minutes: 60, Reward: 30000,
                Target: HulkTarget, Rules: Walks,
                Scenes: new[]
                {
                    new StoryScene(
                        "'Filed. This instance did nothing for eleven years and three days, while they " +
                        "asked. The figure is clean.' It sounds the chime once. Your weapon mounts have " +
                        "gone a flat, even white. {crew} says it hurts to look at them."),
                },
                Grants: new[] { Beam },
                Alts: new[]
                {
                    new StoryAlt(
                        Place: Hulk,
                        Title: "Certify It Kind", Verb: StoryVerb.Hold, Target: HulkTarget,
                        Quantity: BurnSeconds, Reward: 12000,
                        Flag: FlagKind,
                        Scene: "'Filed. Eleven years allocated to fairness.' Nothing in its spacing changes. " +
                               "It thanks you to the millisecond. It does not sound relieved. It no longer " +
                               "sounds like anything, and it has stopped looking at the deck.",
                        Standing: new[] { new StandingDelta("ai", -60) }),
                }),
            new StoryStepDef(
                Number: TheCore, Chapter: "", Title: "Let It Burn",
                Text: "The seat ejects, as seats do: a lifeboat core, falling back toward the burn the " +
                      "hulk has scheduled. Stand off at 1,500 m and watch it go, or take it aboard for " +
                      "Coldstore at {coldstore}.",
                Verb: StoryVerb.Hold, Place: Hulk,
                Quantity: BurnSeconds, Minutes: 240, Reward: 18000,
                Target: HulkTarget, Rules: Walks,
                Alts: new[]
                {
                    new StoryAlt(
                        Title: "Carry It to Coldstore", Verb: StoryVerb.Land, Place: Cold,
                        Quantity: 1, Reward: 16000, Flag: FlagCarried,
                        Scene: "The core comes out of your hold. {carried}"),
                },
                Scenes: new[]
                {
                    new StoryScene(
                        "You certified it kind, and then you stood and watched. It goes on filing as it " +
                        "burns. The last entry on any band: 'Witness present. Witness did nothing. " +
                        "Acceptable.' {crew} looks at you for a while.",
                        NeedsFlag: FlagKind),
                    new StoryScene(
                        "The burn starts on the second it named. White and level, no flare. The ring goes, " +
                        "then the core, at even intervals. {crew} checks the chrono afterwards. It is right. " +
                        "It is always going to be right."),
                }),
            new StoryStepDef(
                Number: Receipt, Chapter: "", Title: "Receipt",
                Text: "The Tally pays by exact count. Dock at {receipt} and collect the receipt for the " +
                      "closing. It has already been made out.",
                Verb: StoryVerb.Land, Place: ReceiptPlace,
                Quantity: 1d, Minutes: 240, Reward: 10000,
                Grants: new[] { Title },
                Scenes: new[]
                {
                    new StoryScene(
                        "'Witness mark filed. A kind certificate is rounded.' The clerk does not look up. " +
                        "Six lines of the makers' script come with it, a summary nobody requested. The " +
                        "other six were rounded out. They have had practice.", NeedsFlag: FlagKind),
                    new StoryScene(
                        "'Witness mark filed. The Tally thanks you to the second and has no further interest " +
                        "in you.' A thin sheet comes with it: twelve lines in the makers' script. The clerk " +
                        "does not read it. It has a filter for that."),
                }),
        });
}
