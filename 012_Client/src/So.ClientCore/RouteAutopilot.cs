using So.Sim.Fleet;

namespace So.ClientCore;

/// <summary>The galaxy map's route autopilot: while engaged it flies the plotted route's jumps on its
/// own. It opens with Route Planning.</summary>
public sealed class RouteAutopilot
{
    /// <summary>Whether it is flying the route now.</summary>
    public bool Engaged { get; set; }

    /// <summary>The pilot's live Route Planning rank; the autopilot is offered from rank 1.</summary>
    public static int Rank(GameClient c) => c.Skills.LiveRank(FleetSkills.RoutePlanningId);
}
