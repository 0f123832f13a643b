namespace So.Sim.World;

/// <summary>Builds a galaxy plan from a seed: the plan builder's attempts in turn, until one places its origins.</summary>
public static class GalaxyPlanner
{
    public static GalaxyPlan Build(ulong seed, int systems, CoreStamp sol, Action<string>? log = null)
    {
        for (int attempt = 0; ; attempt++)
            if (new PlanBuilder(seed, systems, attempt, sol, log ?? (_ => { })).Run() is { } plan)
                return plan;
    }
}
