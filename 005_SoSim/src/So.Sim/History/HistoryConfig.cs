/*
 * Gathers the history engine's settings into a record whose init-only properties carry defaults.
 * The static Plan preset starts from those defaults and replaces only the values in its
 * initializer, so every other property keeps the default shown beside it.
 */
namespace So.Sim.History;

// Every tunable of the history engine in one place. "Plan" is the tuned preset.
public sealed record HistoryConfig
{
    // ------------------------------------------------ the run
    public int Span { get; init; } = 100_000;
    public int RecentStart { get; init; } = 10_000;
    public int LivingStart { get; init; } = 500;
    public int OldStep { get; init; } = 1_000;
    public int RecentStep { get; init; } = 100;
    public int LivingStep { get; init; } = 10;
    /// <summary>
    /// Written as 1.0 / 14 so the division happens in double and gives about 0.0714, where 1 / 14
    /// would be integer division giving 0.
    /// </summary>
    public double FoundingPerSystem { get; init; } = 1.0 / 14;
    public double EmergencePerSystem { get; init; } = 1.0 / 22;
    public int HomeSpacing { get; init; } = 3;
    // ------------------------------------------------ contact spheres
    public int SphereCapS8 { get; init; } = 10;
    public int SphereCapS9 { get; init; } = 30;
    public int S9Needs { get; init; } = 8;
    public int CapS9 { get; init; } = 2;
    public int CapS8 { get; init; } = 8;
    public int CapS7 { get; init; } = 4;
    /// <summary>
    /// This has no initializer, so it defaults to 0, as NearRosterFirstSpacefarer defaults to (0,
    /// 0); Plan sets 80 and (16, 19).
    /// </summary>
    public int NearRosterJumps { get; init; }
    public int NearRosterS7Jumps { get; init; } = 25;
    public (int S, int P) NearRosterFirstSpacefarer { get; init; }
    // ------------------------------------------------ transport
    public int HumanArrival { get; init; } = 310;
    public int ContactRange { get; init; } = 2;
    // ------------------------------------------------ evolution
    public int[] Median { get; init; } = [0, 40_000, 5_000, 1_500, 150, 80, 60, 800, 1_500, 0];
    public int[] Hazard { get; init; } = [0, 2, 2, 2, 40, 60, 80, 50, 35, 25];
    public int[] StartWeights { get; init; } = [38, 20, 12, 7, 5, 5, 6, 5, 2];
    public int WallPercent { get; init; } = 30;
    public double ContactSpeedup { get; init; } = 0.30;
    public int RulePercent { get; init; } = 10;
    public int AbsorbPrimitivePercent { get; init; } = 5;
    public int ExtinctPercent { get; init; } = 15;
    public double TwinChance { get; init; } = 0.005;
    // ------------------------------------------------ sky
    public IReadOnlyList<SkyObject> Sky { get; init; }

    /// <summary>
    /// Because the properties are init-only, a variant such as Plan with { ContactRange = 2 }
    /// leaves Plan unchanged.
    /// </summary>
    public static HistoryConfig Plan { get; } = new()
    {
        FoundingPerSystem = 0.011,
        HomeSpacing = 4,
        SphereCapS8 = 30,
        SphereCapS9 = 250,
        S9Needs = 12,
        NearRosterJumps = 80,
        NearRosterFirstSpacefarer = (16, 19),
        EmergencePerSystem = 0.027,
        CapS9 = 8,
        CapS8 = 23,
        CapS7 = 37,
        Median = [0, 8_000, 12_000, 10_000, 6_000, 6_000, 4_000, 800, 1_500, 0],
        Hazard = [0, 2, 2, 2, 60, 70, 100, 50, 35, 25],
        WallPercent = 50,
        ContactRange = 3,
        RulePercent = 5,
        AbsorbPrimitivePercent = 85,
        ExtinctPercent = 30,
    };
}
