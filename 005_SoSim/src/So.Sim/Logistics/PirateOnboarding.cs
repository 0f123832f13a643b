using So.Sim.Social;

namespace So.Sim.Logistics;

/// <summary>
/// Pirate onboarding: the Tithers' four-step line that walks a captain into
/// outlaw work - a courier run, a fence job, a hijack, and the mark painted
/// on the hull at the end.
/// </summary>
public static class PirateOnboarding
{
    /// <summary>
    /// The done flag below spells this id out as literal text rather than building it from Id, so
    /// renaming the id leaves the flag unchanged.
    /// </summary>
    public const string Id = "pirate_onboarding";

    /// <summary>The pirate base.</summary>
    public const string Base = "base";
    /// <summary>The den the test run delivers to.</summary>
    public const string Den = "den";
    /// <summary>The freighter to prey on.</summary>
    public const string Prey = "prey";
    /// <summary>The hijack target's payload id.</summary>
    public const string HijackTarget = "hijack";

    /// <summary>The flag that marks the line as done.</summary>
    public const string DoneFlag = "enc.pirate_onboarding.done";

    /// <summary>The markings the last step paints on the hull.</summary>
    public const string ColoursTitle = "enc.title.gang_colours",
        ColoursEmblem = "enc.emblem.tithers_colours";

    /// <summary>Law's ceiling for outlaw patrons.</summary>
    public const StandingLevel LawCeiling = StandingLevel.Listed;

    /// <summary>The line's step ids.</summary>
    public const int TestRun = 1, FenceJob = 2, Hijack = 3, Mark = 4;

    /// <summary>
    /// Step ids come from TestRun through Mark, so the line runs 1 to 4. Rewards total 4000 + 6000
    /// + 12000 + 8000 = 30000, and the minutes total 40 + 40 + 60 + 20 = 160. The two cargo runs
    /// keep their cargo, and only the Mark step grants the title and emblem. The level argument is
    /// written out as Listed rather than read from LawCeiling, so changing LawCeiling does not
    /// change it. "lawfence" is a literal and not one of the named places above.
    /// </summary>
    public static readonly StoryLineDef Line = new(
        Id, "The Gang's Colours", "tithers", StoryWho.Faction, 1, StandingLevel.Listed, false, TimeSpan.Zero,
        [
            // Step 1: carry a sealed box to the den without being stopped.
            new StoryStepDef(TestRun, "", "The Test Run", Verb: StoryVerb.Light,
                Place: Den, Quantity: 1, Minutes: 40, Reward: 4000,
                Cargo: "keep.unmarked_box",
                Text: "DRAFT. A box with a seal nobody here will admit to. " +
                    "\"Take it to the den named. Do not open it, do not lose it, do not get stopped with it. We only want to see if you come back.\"",
                Rules: new StepRules(KeepCargo: true)),
            // Step 2: sell the gang's stims to a fence in law space.
            new StoryStepDef(FenceJob, "", "The Fence Job", Verb: StoryVerb.Light,
                Place: "lawfence", Quantity: 2, Minutes: 40, Reward: 6000,
                Cargo: "good.banned_stims",
                Text: "DRAFT. Two tonnes of what the gang calls medicine, for a counter in law space. " +
                    "\"The fence pays. You hand the money over. Count it in front of us.\"",
                Rules: new StepRules(KeepCargo: true)),
            // Step 3: the hijack.
            new StoryStepDef(Hijack, "", "The Hijack", Verb: StoryVerb.Hijack,
                Place: Prey, Quantity: 1, Minutes: 60, Reward: 12000,
                Target: HijackTarget,
                Text: "DRAFT. \"{freighter} runs the lane named, heavy and slow. " +
                    "Cut her drive. Board her. Bring her home to us under your own crew. " +
                    "What happens to hers is your business.\""),
            // Step 4: the gang's colours go on the hull.
            new StoryStepDef(Mark, "", "The Mark", Verb: StoryVerb.Encounter,
                Place: Base, Quantity: 1, Minutes: 20, Reward: 8000,
                Text: "DRAFT. \"Come back to the base. We have something for your hull, " +
                    "and you will not be able to take it off.\"",
                Scenes:
                [
                    new StoryScene("DRAFT. They paint it on while you watch: the gang's colours, " +
                        "a debt mark over a broken seal. Every law picket from here to Sol will " +
                        "read it. So will everyone they protect.")
                ],
                Grants: [ColoursTitle, ColoursEmblem])
        ],
        null, false, true, default, 0, null, default, false);
}
