using So.Sim.Social;

namespace So.Sim.Traffic;

/// <summary>The hulls a roaming agent may fly: the classes of the traffic role his kind takes, from a pirate
/// power's families for pirates and rebels' raiders, else from his origin's own.</summary>
public static class RoleHulls
{
    public static IReadOnlyList<string> ForAgent(AgentKind kind, string origin)
    {
        var role = TrafficSim.AgentRole(kind);
        IReadOnlyList<string> peoples = kind == AgentKind.Pirate
            ? Muster.PirateFamilies(PiratePowers.OfOrigin(origin) ?? PiratePowers.Tithers)
            : kind == AgentKind.Rebel ? ["rebel", origin] : [origin];
        return Muster.ForClasses(peoples, Muster.ClassesOf(role), true);
    }
}
