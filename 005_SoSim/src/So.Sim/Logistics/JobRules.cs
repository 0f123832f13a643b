/*
 * Holds the per-kind rules for jobs: what a job loads when accepted, where it is handed in, what a
 * lost ship takes with it, how visible it is, what XP it pays and where its skills come from.
 * JobOffer describes one posted job and gets its deadline and skill trees from these rules. Most
 * answers come from a switch on JobKind. For Mission jobs, the answer comes from MissionCatalog
 * instead, keyed by the offer's Item. Grade changes meaning with the kind: for Training it is cast
 * to TrainingKind, for StoryStep it selects a story verb, and for Passenger and Smuggling it
 * scales visibility.
 */
namespace So.Sim.Logistics;

/// <summary>
/// For Mission offers, Item is the MissionCatalog key that deadline, skill trees, cargo and hand-in
/// rules look up. For other kinds, Item and Grade only matter where JobRules reads them. Urgency is
/// used as an index into JobBoards.UrgencyS, so it must lie inside that array.
/// </summary>
public sealed record JobOffer(string Id, JobKind Kind, uint IssuerSystem, uint IssuerBody,
    uint TargetSystem, uint TargetBody, string Item, double Quantity, long Reward, long Deposit,
    double PlannerMinutes, int Urgency, int Tier, double Danger, long Window,
    string Faction = "sol", double SiteX = 0, double SiteY = 0, int Grade = 0, int PartySize = 1)
{
    /// <summary>
    /// Recomputed on every read. Nothing is cached, so a change in the catalog or board tables
    /// shows up at once.
    /// </summary>
    public double DeadlineMinutes
    {
        get
        {
            // A mission template whose DeadlineMinutes is zero or negative does not count as
            // fixed, so it falls through to the planner formula below.
            if (Kind == JobKind.Mission
                && MissionCatalog.Of(Item) is { Rules.DeadlineMinutes: > 0 } mm)
                return mm.Rules.DeadlineMinutes;
            // Planner time is scaled by the urgency multiplier, then a flat 20 minutes is added.
            // For example, 30 planner minutes with a multiplier of 1.5 gives 30 × 1.5 + 20 = 65
            // minutes.
            return PlannerMinutes * JobBoards.UrgencyS[Urgency] + 20;
        }
    }
    /// <summary>
    /// Grade and Item are passed through so that Training, StoryStep and Mission offers get their
    /// specific trees. Each property calls Trees separately, so reading both evaluates the switch
    /// twice.
    /// </summary>
    public string PrimaryTree => JobRules.Trees(Kind, Grade, Item).p;
    public string SupportTree => JobRules.Trees(Kind, Grade, Item).s;
}

// What a job loads, where it hands in, what losses cost, and where its skills come from.
public static class JobRules
{
    /// <summary>
    /// Item ids put aboard at accept, chosen by LoadedItem. Passengers is returned as a loaded item
    /// even though CargoAtAccept gives passenger jobs no tonnage.
    /// </summary>
    public const string Parcel = "mission.parcel";
    public const string Data = "mission.data";
    /// <summary>Courier passengers — a counted cabin need, not a cargo item.</summary>
    public const string Passengers = "mission.passengers";
    public const string Colonists = "mission.colonist_pods";
    public const string Contraband = "mission.contraband";
    public const string SalvageItem = "mission.salvage";
    public const string Survivors = "mission.survivors";
    public const string Readings = "mission.readings";
    public const string Evacuees = "mission.evacuees";
    public const string ReliefGoods = "mission.relief_goods";
    public const string Artifact = "mission.artifact";

    public const string SamplePrefix = "sample:";
    /// <summary>
    /// Tuning values whose units follow the name: minutes, metres or seconds, with the counts left
    /// unitless.
    /// </summary>
    public const double SamplingMinutes = 1.5;
    public const int DataUnits = 4;
    public const int BaseCarryContracts = 2;
    public const int MaxActive = 16;
    public const double AlongsideMetres = 150;
    public const double AlongsideSeconds = 20;
    public const double SurveySeconds = 60;
    public const double LessonSeconds = 5;
    public const double GateMetres = 250;
    public const int PrisonerGrade = 3;

    /// <summary>
    /// Inverse of SampleKindOf. "plasma" becomes "sample:plasma" and back again. The prefix check
    /// is ordinal, so "Sample:plasma" yields null.
    /// </summary>
    public static string SampleStep(string kind) => SamplePrefix + kind;
    /// <summary>Sample catalog kind from its step condition ("sample:plasma"),
    /// else null.</summary>
    public static string SampleKindOf(string item) =>
        item.StartsWith(SamplePrefix, StringComparison.Ordinal) ? item[SamplePrefix.Length..] : null;

    /// <summary>Primary + support skill tree.</summary>
    public static (string p, string s) Trees(JobKind k, int grade = 0, string item = "") => k switch
    {
        JobKind.Mission => MissionCatalog.KindOfItem(item) is { } km
            ? (km.Primary, km.Support) : ("commerce", "flight"),
        JobKind.Delivery or JobKind.Supply or JobKind.Passenger
            or JobKind.Evacuation or JobKind.BlockadeRun => ("commerce", "flight"),
        JobKind.DataCourier or JobKind.Smuggling => ("commerce", "survey"),
        JobKind.ColonyRun => ("commerce", "manufacturing"),
        JobKind.Escort or JobKind.Patrol => ("leadership", "weapons"),
        JobKind.Hunt or JobKind.Bounty => ("weapons", "flight"),
        JobKind.Survey or JobKind.HazardData or JobKind.Resurvey
            or JobKind.ExpeditionLeg => ("survey", "flight"),
        JobKind.Archaeology => ("survey", "salvage"),
        JobKind.Salvage or JobKind.Tow => ("salvage", "flight"),
        JobKind.Rescue => ("flight", "salvage"),
        JobKind.FuelRelief => ("flight", "commerce"),
        JobKind.Mining => ("mining", "commerce"),
        JobKind.Training => (TrainingKind)(byte)grade switch
        {
            TrainingKind.HaulingRun => ("commerce", "flight"),
            TrainingKind.Exercise => ("weapons", "flight"),
            _ => ("flight", "survey"),
        },
        JobKind.Sell => ("commerce", "mining"),
        JobKind.Craft => ("manufacturing", "commerce"),
        // Verb-indexed by grade.
        JobKind.StoryStep => StoryLines.VerbOfGrade(grade) is { } sv ? sv switch
        {
            StoryVerb.Deliver => ("commerce", "flight"),
            StoryVerb.Visit or StoryVerb.Scan or StoryVerb.Witness or StoryVerb.Count => ("survey", "flight"),
            StoryVerb.Bounty or StoryVerb.Escort => ("weapons", "flight"),
            StoryVerb.Survive or StoryVerb.Silent or StoryVerb.Hold => ("flight", "survey"),
            StoryVerb.Salvage => ("salvage", "flight"),
            _ => ("commerce", "flight"),
        } : ("commerce", "flight"),
        _ => ("commerce", "flight"),
    };

    /// <summary>Visibility K factor by kind: commodity/mining/sell 0.9, default 1.</summary>
    public static double KType(JobKind k, int grade) => k switch
    {
        JobKind.Hunt or JobKind.ColonyRun => 1.1,
        JobKind.Supply or JobKind.Mining or JobKind.Sell => 0.9,
        JobKind.Passenger => 1.05 * grade switch { 1 => 1.15, 2 => 1.35, 3 => 1.5, _ => 1.0 },
        JobKind.Patrol => 1.05,
        JobKind.Survey or JobKind.Salvage => 0.95,
        JobKind.Rescue or JobKind.FuelRelief => 1.2,
        JobKind.HazardData => 1.35,
        JobKind.Smuggling => 1.4 * So.Sim.Social.LawRules.ClassK(grade),
        JobKind.Training => 0.8,
        JobKind.StoryStep => 1.5,
        JobKind.Evacuation or JobKind.ExpeditionLeg => 1.25,
        JobKind.BlockadeRun => 1.3,
        JobKind.Resurvey => 0.9,
        JobKind.Archaeology => 1.2,
        JobKind.Tow => 1.15,
        _ => 1.0,
    };

    /// <summary>XP factor by kind.</summary>
    public static double KXp(JobKind k, string item = "") => k switch
    {
        JobKind.Rescue or JobKind.FuelRelief => 1.10,
        JobKind.HazardData => 1.20,
        JobKind.StoryStep => 1.5,
        JobKind.Mission => MissionCatalog.KindOfItem(item)?.KXp ?? 1.0,
        _ => 1.0,
    };

    /// <summary>Kinds that put something on board at accept.</summary>
    public static bool IsCarry(JobKind k, string item = "") => k switch
    {
        JobKind.Delivery or JobKind.DataCourier or JobKind.Passenger
            or JobKind.ColonyRun or JobKind.Smuggling or JobKind.Evacuation or JobKind.BlockadeRun => true,
        JobKind.Mission => MissionCatalog.KindOfItem(item)?.Carry ?? false,
        _ => false,
    };

    /// <summary>Mission templates that carry freight.</summary>
    private static bool MissionFreight(JobKind k, string item)
        => k == JobKind.Mission && MissionCatalog.Of(item) is { Cargo: not null } t;

    /// <summary>
    /// Decides which kind and grade pairs carry a generic parcel. Beyond the four freight kinds,
    /// these are Training at grade 1, StoryStep at the Deliver verb's grade, and EncounterStep at
    /// grade 1. CargoAtAccept, LoadedItem, HandInAtTarget and FreightLostWithShip all consult this,
    /// so changing it shifts all four together.
    /// </summary>
    private static bool Parcels(JobKind k, int grade)
        => k is JobKind.Delivery or JobKind.ColonyRun or JobKind.Smuggling or JobKind.BlockadeRun
            || (k == JobKind.Training && grade == 1)
            || (k == JobKind.StoryStep && grade == StoryLines.GradeOf(StoryVerb.Deliver))
            || (k == JobKind.EncounterStep && grade == 1);   // escape: low-value parcel

    /// <summary>
    /// Tonnes put in the hold when the job is accepted. Cabins and data units are counted apart, by
    /// CabinsFor and DataFor.
    /// </summary>
    public static double CargoAtAccept(JobKind k, double qty, int grade = 0, string item = "")
    {
        // Parcel jobs load the offer quantity itself as tonnes, so a Delivery for 12 loads 12.
        if (Parcels(k, grade)) return qty;
        // Mission freight loads the template's fixed tonnage and ignores qty. Fetching templates
        // load nothing here, and so does a missing template or one without cargo.
        if (k == JobKind.Mission && MissionCatalog.Of(item) is { Cargo: { } c } t && !t.Fetches)
            return c.Tonnes;
        // Passenger, DataCourier and every non-parcel kind fall here. CabinsFor and DataFor
        // subtract 1e-9 before rounding up, so 3.0000000001 still needs 3 while 2.5 needs 3.
        return 0;
    }
    /// <summary>Cabin need: one per passenger, rounded up.</summary>
    public static int CabinsFor(JobKind k, double qty)
        => k is JobKind.Passenger or JobKind.Rescue or JobKind.Evacuation
           ? (int)Math.Ceiling(qty - 1e-9) : 0;

    /// <summary>
    /// Seven ascending counts. Any index past 6 throws.
    /// </summary>
    public static readonly int[] Cabins = [2, 4, 10, 30, 80, 200, 500];

    /// <summary>Data units carried (DataCourier qty rounded up; scans/hazard 1).</summary>
    public static int DataFor(JobKind k, double qty) => k switch
    {
        JobKind.DataCourier => (int)Math.Ceiling(qty - 1e-9),
        JobKind.Survey or JobKind.HazardData or JobKind.Resurvey or JobKind.ExpeditionLeg => 1,
        _ => 0,
    };

    /// <summary>
    /// Arm order matters. A StoryStep at the Deliver grade with a row item loads that item. Without
    /// one it falls to the next arm and loads Parcel. Training or StoryStep at any non-parcel grade
    /// returns null, as does EncounterStep even at its parcel grade. For StoryStep, rowItem must be
    /// non-null because its Length is read. A Mission returns its template's cargo item, or null
    /// when the template is missing or has no cargo.
    /// </summary>
    public static string LoadedItem(JobKind k, int grade = 0, string rowItem = "") => k switch
    {
        JobKind.Delivery => Parcel,
        JobKind.ColonyRun => Colonists,
        JobKind.Smuggling => Contraband,
        JobKind.DataCourier => Data,
        JobKind.Passenger => Passengers,
        JobKind.Evacuation => Evacuees,
        JobKind.BlockadeRun => ReliefGoods,
        // Row carries the cargo item
        JobKind.StoryStep when rowItem.Length > 0 && Parcels(k, grade) => rowItem,
        JobKind.Training or JobKind.StoryStep when Parcels(k, grade) => Parcel,
        JobKind.Mission => MissionCatalog.Of(rowItem)?.Cargo?.Item,
        _ => null,
    };

    /// <summary>Single-drop kinds hand in at the destination body.</summary>
    public static bool HandInAtTarget(JobKind k, int grade = 0, string item = "")
        => k is JobKind.Delivery or JobKind.Supply or JobKind.DataCourier
            or JobKind.Passenger or JobKind.Escort
            or JobKind.ColonyRun or JobKind.Smuggling
            or JobKind.Evacuation or JobKind.BlockadeRun or JobKind.Tow
            || (k is JobKind.Training or JobKind.StoryStep && Parcels(k, grade))
            || (k == JobKind.Mission && MissionCatalog.KindOfItem(item)?.HandIn == "target");

    /// <summary>Whatever is carried goes down with the ship.</summary>
    public static bool FreightLostWithShip(JobKind k, int grade = 0, string item = "")
        => k is JobKind.DataCourier or JobKind.Passenger or JobKind.Evacuation
            || Parcels(k, grade) || MissionFreight(k, item);

    /// <summary>Kinds whose gathered progress goes down with the ship.</summary>
    public static bool ProgressLostWithShip(JobKind k)
        => k is JobKind.Survey or JobKind.Salvage or JobKind.Mining or JobKind.HazardData
            or JobKind.Resurvey or JobKind.ExpeditionLeg or JobKind.Archaeology;

    /// <summary>Kinds offered on public job boards.</summary>
    public static bool OnBoards(JobKind k) => k is not (
        JobKind.StoryStep or JobKind.Mission or JobKind.EncounterStep or JobKind.Escape
        or JobKind.Sell or JobKind.Craft);

    /// <summary>Only Training may be retried after failing.</summary>
    public static bool RetryAllowed(JobKind k) => k == JobKind.Training;

    /// <summary>Kinds with no standing/record consequence.</summary>
    public static bool NoStandingRisk(JobKind k, string item = "") => k
        is JobKind.Training or JobKind.StoryStep
        || k == JobKind.EncounterStep || k == JobKind.Escape
        || (k == JobKind.Mission && MissionCatalog.KindOfItem(item)?.StandingRisk == false);

    /// <summary>Time-critical kinds never hand in late.</summary>
    public static bool NoLateHandIn(JobKind k)
        => k is JobKind.Evacuation or JobKind.EncounterStep;

    /// <summary>Per-loss pay retention: full, 75%, 50%, nothing.</summary>
    public static double ReplacementPay(int losses) => losses switch
    { 0 => 1.0, 1 => 0.75, 2 => 0.50, _ => 0.0 };

    /// <summary>Kinds whose losses cannot be replaced.</summary>
    public static bool NoReplacement(JobKind k) => k is JobKind.Passenger
        or JobKind.ColonyRun or JobKind.Smuggling or JobKind.Evacuation
        or JobKind.EncounterStep;
}
