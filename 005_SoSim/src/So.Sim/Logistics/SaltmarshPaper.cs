/*
 * Holds the Saltmarsh story line as static data, plus three small pure functions that read its
 * outcome. The seven steps in Line run from a parts delivery through a scan, a salt run home, an
 * escort and a no-fire meeting to the step 6 choice. That choice's own combat and its two
 * alternatives each carry an ending flag. FlagOf names the flag for a choice branch, EndingOf
 * later reads the flags back into one SaltEnding, and Terms turns that ending into a SaltTerms
 * record. For example, a world with only enc.saltmarsh.brokered set yields Brokered, whose terms
 * set Seen to 0.7 and Discount to 0.02.
 */
using So.Sim.Social;

namespace So.Sim.Logistics;

/// <summary>
/// The Saltmarsh line: the co-op's brine salt comes home a tenth short, and
/// the Tithers' collector at Pickle Jar is why. At step 6 the player fights,
/// pays, or brokers a deal:
/// <list type="bullet">
///   <item>Fight (<c>enc.saltmarsh.fought</c>).</item>
///   <item>Pay (<c>enc.saltmarsh.paid</c>): Tithers standing rises.</item>
///   <item>Broker (<c>enc.saltmarsh.brokered</c>): Tithers and Sol standing
///   rise.</item>
/// </list>
/// <see cref="EndingOf"/> reads the ending from the flags and
/// <see cref="Terms"/> turns it into the salt run's terms.
/// </summary>
public static class SaltmarshPaper
{
    /// <summary>
    /// Line is built with this id, but Is compares a definition against Line itself rather than
    /// against this string.
    /// </summary>
    public const string LineId = "saltmarsh_paper";

    // --- Named destinations -----------------------------------------

    public const string Saltmarsh = "saltmarsh";      // the co-op's world
    /// <summary>
    /// Jar and JarSystem are kept apart: steps 1 and 4 and the Broker alternative go to Jar, while
    /// the collector meeting, the combat and the Pay alternative go to JarSystem. Saltmarsh and
    /// CoopPlace hold the same string, so either one names the co-op's world.
    /// </summary>
    public const string Jar = "jar";                  // Pickle Jar, the salt moon
    /// <summary>
    /// Only step 2's scan targets Pans, with a quantity of 30.
    /// </summary>
    public const string Pans = "pans";                // the brine pans on Pickle Jar
    public const string JarSystem = "jarsystem";      // Pickle Jar's system

    /// <summary>The line's named destinations.</summary>
    public static readonly IReadOnlyList<string> Places =
        [Saltmarsh, Jar, Pans, JarSystem];

    /// <summary>The co-op's marker.</summary>
    public const string CoopPlace = "saltmarsh";

    public const int MaxJumps = 8;

    // --- The three endings -------------------------------------------

    public const string FlagFought = "enc.saltmarsh.fought";
    /// <summary>
    /// Set by the Pay alternative and also given as NeedsFlag on the first step 7 scene, so one
    /// flag both selects the paid terms and gates that scene.
    /// </summary>
    public const string FlagPaid = "enc.saltmarsh.paid";
    /// <summary>
    /// Set by the Broker alternative and gating the second step 7 scene. It ranks last in EndingOf,
    /// so it only counts when neither the fought nor the paid flag is set.
    /// </summary>
    public const string FlagBrokered = "enc.saltmarsh.brokered";

    // --- Step indices --------------------------------------------------

    public const int TheChoice = 6;
    /// <summary>
    /// Branch numbers for FlagOf: 0 is the step's own combat, and 1 and 2 follow the order of the
    /// Pay and Broker alternatives in step 6's Alts list. Any value other than 1 or 2, such as 0, 5
    /// or -1, maps to the fought flag.
    /// </summary>
    public const int Fight = 0, Pay = 1, Broker = 2;

    // --- Numbers -------------------------------------------------------

    /// <summary>What paying the collector costs.</summary>
    public const long PayCost = 6000L;
    /// <summary>
    /// Standing changes as passed to StandingDelta. PayTithers goes into the Pay alternative's
    /// delta list, while BrokerTithers and BrokerSol both go into the Broker one. Brokering
    /// therefore gives 20 to the Tithers and 40 to Sol, where paying gives 60 to the Tithers alone.
    /// </summary>
    public const double FightTithers = -150d, PayTithers = 60d, BrokerTithers = 20d, BrokerSol = 40d;

    // --- Cargo --------------------------------------------------------

    public const string PartsOut = "good.machine_parts";      // pump parts out, to the pans
    /// <summary>
    /// Step 3 carries six units of this home, and step 1 carries four units of PartsOut out. Both
    /// steps set KeepCargo in their rules.
    /// </summary>
    public const string SaltHome = "good.industrial_chemicals"; // brine salt back home, to the co-op
    /// <summary>
    /// Cargo of the Broker alternative, a Light step at Jar that passes 0 where the Pay alternative
    /// passes PayCost.
    /// </summary>
    public const string Gin = "good.saltmarsh_gin";            // the broker's gift, to the collector

    /// <summary>
    /// Step numbers run from 1 to 7, with the choice step numbered by TheChoice so FlagOf's callers
    /// and the definition agree. Rewards across the seven steps total 35,500, before the Pay
    /// alternative's 6,000 cost. The line belongs to the sol faction at Trusted standing. Unlike
    /// the other two, step 7's third scene names no NeedsFlag.
    /// </summary>
    public static readonly StoryLineDef Line = new(
        LineId, "Saltmarsh Paper", "sol", StoryWho.Faction, 1, StandingLevel.Trusted, false, TimeSpan.Zero,
        [
            new StoryStepDef(1, "The Run", "Empty Casks",
                "The Saltmarsh Co-op hauls brine salt from Pickle Jar, a moon past the core. " +
                "Its haulers come back light, or not at all. Take pump parts out to the pans " +
                "and look around.",
                Verb: StoryVerb.Light, Place: Jar, Quantity: 4, Minutes: 30, Reward: 3000,
                Cargo: PartsOut, Rules: new StepRules(KeepCargo: true),
                Scenes:
                [
                    new StoryScene("The pan crews unload in silence and do not meet your eye. A " +
                        "Tithers mark is burned into the dock rail, fresh, over three older ones.")
                ]),
            new StoryStepDef(2, "The Run", "Short Barrels",
                "Scan the brine pans. The co-op's count says every barrel leaves the moon full.",
                Verb: StoryVerb.Scan, Place: Pans, Quantity: 30, Minutes: 30, Reward: 3500,
                Target: "body",
                Scenes:
                [
                    new StoryScene("Every barrel is a tenth short. The tenth is skimmed at the " +
                        "pans, before the seal, by someone the crews will not name out loud.")
                ]),
            new StoryStepDef(3, "The Run", "Salt Home",
                "Carry this season's salt back to Saltmarsh. Whatever was skimmed, the rest " +
                "still has to get home.",
                Verb: StoryVerb.Light, Place: Saltmarsh, Quantity: 6, Minutes: 40, Reward: 4000,
                Cargo: SaltHome, Rules: new StepRules(KeepCargo: true),
                Scenes:
                [
                    new StoryScene("The co-op weighs your load twice. It comes up a tenth short, " +
                        "as it always does. An old woman writes the number in a book full of the " +
                        "same number.")
                ]),
            new StoryStepDef(4, "The Run", "The Hauler",
                "The co-op's hauler runs the salt road to Pickle Jar. The last one did not " +
                "arrive. Fly with this one.",
                Verb: StoryVerb.Shadow, Place: Jar, Quantity: 1, Minutes: 45, Reward: 5000),
            new StoryStepDef(5, "The Collector", "The Collector",
                "The Tithers collector at Pickle Jar wants to meet the pilot who keeps flying " +
                "the co-op's run. Go. Do not fire. He wants to see if you will.",
                Verb: StoryVerb.Encounter, Place: JarSystem, Quantity: 1, Minutes: 30, Reward: 4000,
                Rules: new(NoFire: true),
                Scenes:
                [
                    new StoryScene("He is younger than you expected, and very calm. He names his " +
                        "tenth, then a tenth of yours. Behind him two of his crew watch your " +
                        "guns, not your face.")
                ]),
            new StoryStepDef(TheChoice, "The Collector", "Put Them Down",
                "Pay him, put down his crew at the pans, or carry him a cut in gin and make it " +
                "a contract. The co-op will live under whatever you choose.",
                Verb: StoryVerb.Combat, Place: JarSystem, Quantity: 3, Minutes: 60, Reward: 7000,
                Scenes:
                [
                    new StoryScene("His crew die at the pans. He does not; he was never there. " +
                        "By morning every Tithers channel on the run carries your hull's name.")
                ],
                Alts:
                [
                    new StoryAlt(JarSystem, "Pay Him", StoryVerb.Encounter, 1.0, null, null,
                        PayCost, FlagPaid,
                        "He counts it in front of the crews, so they see the price. " +
                        "'The run is quiet now,' he says. 'Quiet costs. Ask them.'",
                        [new StandingDelta("tithers", PayTithers)],
                        null, null, null),
                    new StoryAlt(Jar, "Broker a Deal", StoryVerb.Light, 2.0, null, null,
                        0L, FlagBrokered,
                        "He tastes the gin and spits. 'A fixed cut, every season, and " +
                        "nobody counts barrels.' He signs. The crews watch him do it and believe " +
                        "none of it.",
                        [new StandingDelta("tithers", BrokerTithers),
                         new StandingDelta("sol", BrokerSol)],
                        Gin, null, null)
                ]),
            new StoryStepDef(7, "The Paper", "Saltmarsh Paper",
                "Go back to the co-op's table at Saltmarsh. They will write down what you did, " +
                "and live under it.",
                Verb: StoryVerb.Encounter, Place: Saltmarsh, Quantity: 1, Minutes: 45, Reward: 9000,
                Scenes:
                [
                    new StoryScene("The co-op writes the tithe into its books as a cost of doing " +
                        "business. It has a line of its own now. Nobody at the table thanks you.",
                        NeedsFlag: FlagPaid),
                    new StoryScene("The co-op pins the paper to the wall: a cut in gin, every " +
                        "season. The old woman crosses out her tenth and writes a new number " +
                        "under it.",
                        NeedsFlag: FlagBrokered),
                    new StoryScene("The co-op pays its haulers danger money now, and buries the " +
                        "ones it cannot pay. The old woman draws a line under the tenth. The run " +
                        "remembers who started this.")
                ])
        ],
        null, false, false, default, 0, null, default, true);

    /// <summary>
    /// The ending, from the world flags. "Fought" outranks "paid" outranks
    /// "brokered".
    /// </summary>
    public static SaltEnding EndingOf(Func<string, bool> hasFlag) =>
        hasFlag(FlagFought) ? SaltEnding.Fought
        : hasFlag(FlagPaid) ? SaltEnding.Paid
        : hasFlag(FlagBrokered) ? SaltEnding.Brokered
        : SaltEnding.None;

    /// <summary>
    /// What each ending means for the salt run.
    /// </summary>
    public static SaltTerms Terms(SaltEnding ending) => ending switch
    {
        SaltEnding.Paid => new SaltTerms(PiratesIgnore: true, Seen: 1.0,
            NoProtection: false, RecordIgnored: false, Discount: -0.05),
        SaltEnding.Brokered => new SaltTerms(PiratesIgnore: false, Seen: 0.7,
            NoProtection: false, RecordIgnored: false, Discount: 0.02),
        SaltEnding.Fought => new SaltTerms(PiratesIgnore: false, Seen: 1.0,
            NoProtection: true, RecordIgnored: true, Discount: 0.05),
        _ => SaltTerms.None,
    };

    /// <summary>
    /// The flag a choice branch sets; any branch other than Pay or Broker is
    /// the fight.
    /// </summary>
    public static string FlagOf(int branch) => branch switch
    {
        Pay => FlagPaid,
        Broker => FlagBrokered,
        _ => FlagFought
    };

    /// <summary>Is <paramref name="line"/> this line.</summary>
    public static bool Is(StoryLineDef line) => line == Line;
}

/// <summary>
/// One ending's effect on the salt run.
/// </summary>
public sealed record SaltTerms(
    bool PiratesIgnore,
    double Seen,
    bool NoProtection,
    bool RecordIgnored,
    double Discount)
{
    /// <summary>The terms before any ending.</summary>
    public static readonly SaltTerms None = new(
        PiratesIgnore: false, Seen: 1.0, NoProtection: false,
        RecordIgnored: false, Discount: 0.0);
}
