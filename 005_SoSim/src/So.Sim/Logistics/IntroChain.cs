namespace So.Sim.Logistics;

/// <summary>
/// The introductory job chain: five steps that walk a new pilot through mining, selling,
/// crafting, combat basics and docking. This class holds the chain's ids, its steps in each
/// presentation order, and the reading of where a pilot stands from the stored rows.
/// </summary>
public static class IntroChain
{
    /// <summary>The step-offer id prefix.</summary>
    public const string Prefix = "intro.";

    /// <summary>The small cargo pod step three asks the pilot to build.</summary>
    public const string CraftRecipe = "craft.cargo_pod_s";

    /// <summary>Total steps in the chain.</summary>
    public const int Steps = 5;

    /// <summary>The standing the chain pays.</summary>
    public const double StandingBonus = 200;

    /// <summary>The faction the chain pays standing at.</summary>
    public const string Faction = "sol";

    /// <summary>The body that issues the chain's offers.</summary>
    public const uint IssuerBody = 1;

    /// <summary>Stage flag of a declined row that closes the chain as skipped.</summary>
    public const int Skipped = 8;

    public const int Keeps = 16;

    public const double KXp = 1.5;

    /// <summary>The lessons, in <c>intro.*</c> order.</summary>
    public static readonly IReadOnlyList<IntroStep> All =
    [
        new(1, IntroVerb.Mine, 10, 10, 3_000, "scan_and_mine", "Scanning and mining"),

        new(2, IntroVerb.Sell, 10, 5, 1_000, "selling", "Selling at a port"),

        new(3, IntroVerb.Craft, 1, 15, 2_500, "crafting", "Crafting"),

        new(4, IntroVerb.Bounty, 1, 10, 3_000, "combat", "Combat basics"),

        new(5, IntroVerb.Deliver, 2, 5, 1_500, "docking", "Docking and the port tiles"),
    ];

    /// <summary>The job kind each lesson verb is run as.</summary>
    public static JobKind KindOf(IntroVerb verb) => verb switch
    {
        IntroVerb.Mine => JobKind.Mining,
        IntroVerb.Sell => JobKind.Sell,
        IntroVerb.Craft => JobKind.Craft,
        IntroVerb.Bounty => JobKind.Hunt,
        _ => JobKind.Delivery,
    };

    /// <summary>The lesson verb a job kind stands for, or null if none does.</summary>
    public static IntroVerb? VerbOf(JobKind kind) => kind switch
    {
        JobKind.Mining => IntroVerb.Mine,
        JobKind.Sell => IntroVerb.Sell,
        JobKind.Craft => IntroVerb.Craft,
        JobKind.Hunt => IntroVerb.Bounty,
        JobKind.Delivery => IntroVerb.Deliver,
        _ => null,
    };

    /// <summary>Whether an id belongs to this chain.</summary>
    public static bool IsIntro(string jobId) => StepOf(jobId) > 0;

    /// <summary>The lesson with the given number, or null outside 1..5.</summary>
    public static IntroStep? Step(int number)
    {
        // Lesson numbers are 1-based, so lesson 1 is All[0].
        if (number < 1 || number > Steps)
            return null;
        return All[number - 1];
    }

    /// <summary>The lesson numbers in the order a variant presents them.</summary>
    public static IReadOnlyList<int> Rows(IntroOrder order) => order switch
    {
        IntroOrder.B => [5, 1, 2, 3, 4],
        IntroOrder.C => [4, 3, 5, 1, 2],
        _ => [1, 2, 3, 4, 5],
    };

    /// <summary>The lesson at a position of the given order, or null outside 1..5.</summary>
    public static IntroStep? Step(int position, IntroOrder order)
    {
        if (position < 1 || position > Steps)
            return null;
        // The position picks a lesson number from the order, and that number picks the lesson. In
        // order B, position 1 is lesson 5, which is All[4].
        return All[Rows(order)[position - 1] - 1];
    }

    /// <summary>
    /// The offer id for a step: the first asking is the bare id, later attempts carry a suffix.
    /// </summary>
    public static string JobId(int step, int attempt) =>
        attempt > 0 ? $"{Prefix}{step}.{attempt}" : $"{Prefix}{step}";

    /// <summary>
    /// Which lesson an id means, or 0. <c>intro.3.2</c> is lesson 3 at any attempt.
    /// </summary>
    public static int StepOf(string jobId)
    {
        // The comparison is ordinal, so culture rules cannot make another id match. Any id without
        // the prefix reads as 0.
        if (!jobId.StartsWith(Prefix, StringComparison.Ordinal))
            return 0;
        var rest = jobId.AsSpan(Prefix.Length);
        // Only the text before the first dot is the lesson, so intro.3 and intro.3.2 both give 3.
        var dot = rest.IndexOf('.');
        // The range check turns intro.0 and intro.6 into 0, as it does any text that does not
        // parse.
        return int.TryParse(dot < 0 ? rest : rest[..dot], out var n) && n is >= 1 and <= Steps
            ? n : 0;
    }

    /// <summary>
    /// Where the chain stands: the highest completed lesson, the next lesson to offer (0 when
    /// the chain is finished, skipped or has one running) and how often that lesson was offered.
    /// </summary>
    public static State Read(IEnumerable<Row> rows)
    {
        var done = 0;
        var started = false;
        var submitted = false;
        // This array is indexed by lesson number, so slot 0 is never used.
        var asked = new int[Steps + 1];
        foreach (var row in rows)
        {
            var step = StepOf(row.JobId);
            if (step == 0) continue;
            // Every row of a lesson counts as one asking, whatever its status, and that includes
            // declined rows.
            asked[step]++;
            switch (row.Status)
            {
                // Status 1 marks a running lesson. For status 2, done keeps the highest number
                // seen, so rows may arrive in any order.
                case 1: started = true; break;
                case 2: done = Math.Max(done, step); break;
                // A declined row closes the chain only when it carries the Skipped stage bit.
                // Other declines only add to the asking count.
                case 3 when (row.Stage & Skipped) != 0: submitted = true; break;
            }
        }
        var finished = done >= Steps;
        // Nothing is offered while a lesson runs or once the chain is closed. Otherwise the lesson
        // after the highest done is offered: done 2 gives next 3.
        var next = finished || submitted || started ? 0 : done + 1;
        // Attempt is the number of earlier rows for the next lesson. Passed to JobId, a first
        // offer gives intro.3 and an offer after one earlier row gives intro.3.1.
        return new(finished, submitted, started, done, next,
            next == 0 ? 0 : asked[next]);
    }

    /// <summary>The snapshot row shape <see cref="Read"/> consumes.</summary>
    public readonly record struct Row(string JobId, int Status, int Stage);

    /// <summary>Where the chain stands, from one read.</summary>
    public readonly record struct State(bool Finished, bool Skipped, bool Active, int Done, int Next, int Attempt)
    {
        /// <summary>The chain is finished or skipped.</summary>
        public bool Closed => Finished || Skipped;
    }

    /// <summary>The recipes offered at the crafting step.</summary>
    public static readonly IReadOnlyList<string> CraftChoices = [CraftRecipe, "craft.fuel_tank_s"];

    public static readonly TimeSpan StepTime = TimeSpan.FromDays(7);

    public static long TotalReward => All.Sum(s => s.Reward);

    public static double TotalMinutes => All.Sum(s => s.Minutes);

    /// <summary>The graduation gift, by origin.</summary>
    public static (string Id, int Levels) GraduationGift(string origin) => origin switch
    {
        "ai" => ("weapons.beam_discipline", 2),
        "organic" => ("science.graft_tending", 3),
        _ => ("flight.light_hulls", 2),
    };
}
