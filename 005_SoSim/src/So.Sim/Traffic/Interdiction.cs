using So.Sim.Fitting;

namespace So.Sim.Traffic;

/// What an NPC hull can carry for interdiction (ADR-0027 L5): for faction/country patrol warships only.
/// A station defense grid and any freighter are never interdicting. Owned fleet Patrol ships carry nothing here.
public static class Interdiction
{
    /// The Sol patrol hull.
    public const string PatrolCutter = "sol_21_patrol_cutter";

    /// A patrol ship carries its own faction's field: class M by default, L or XL on larger hulls. Persistent defense
    /// grids are modeled as Station hulls and never pass the Patrol role gate.
    public static InterdictionStats? CarriedBy(Npc n)
    {
        // Owned ships and every non-Patrol role carry no field.
        if (n.Owned || n.Role != NpcRole.Patrol)
            return null;
        // Organic and AI patrols carry their own faction's field; every other faction flies Sol's.
        string faction = n.Faction is "organic" or "ai" ? n.Faction : "sol";
        // Eligible patrols are responders, the Sol patrol cutter, or an organic patrol that is not
        // a garrison and has no agent.
        bool countryFile = n.Responder || n.Hull == PatrolCutter
            || faction == "organic" && !n.Garrison && n.Agent is null;
        if (!countryFile)
            return null;
        // An unknown hull counts as tier 2 and gets size m.
        int tier = HullCatalog.ForModel(n.Hull)?.Tier ?? 2;
        string size = tier <= 2 ? "m" : tier == 3 ? "l" : "xl";
        string module = (faction == "organic" ? "core:module/snare_bloom_" : faction == "ai" ? "core:module/protocol_interdiction_field_" : "core:module/interdiction_field_") + size;
        // Tier 2 or below allows class 2, tier 3 allows class 3, and anything higher allows class
        // 4.
        int maxClass = tier <= 2 ? 2 : tier == 3 ? 3 : 4;
        // Falls back to Sol's field of the same size, and returns null when neither module exists.
        InterdictionStats? carried = Modules.Find(module)?.Interdiction
            ?? Modules.Find("core:module/interdiction_field_" + size)?.Interdiction;
        return carried is null ? null : carried with { MaxSizeClass = maxClass };
    }
}
