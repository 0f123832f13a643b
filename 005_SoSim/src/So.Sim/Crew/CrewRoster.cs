/*
 * Picks named crew from a roster in seed-fixed order and signs them onto an encounter account.
 * SignOn returns null for anyone Joined already finds, remembers them, asks CrewRules for a place,
 * then joins them.
 */
namespace So.Sim.Crew;

/// <summary>The data-driven half of crew.</summary>
public static class CrewRoster
{
    public const string KeyPrefix = "named.";

    /// <summary>
    /// Order comes from mixing the seed with each key's seed, with the key as ordinal tie-break;
    /// count is clamped, so negatives give an empty list.
    /// </summary>
    public static IReadOnlyList<NamedCrew> Pick(IReadOnlyList<NamedCrew> roster, ulong seed, int count)
        => roster.OrderBy(n => SplitMix.Mix(seed, Logistics.StoryVerbs.Seed(n.Key), 0))
                 .ThenBy(n => n.Key, StringComparer.Ordinal)
                 .Take(Math.Clamp(count, 0, roster.Count))
                 .ToList();

    public static bool Joined(Encounters.EncounterAccount a, NamedCrew n) =>
        a.Npcs.Any(x => x.Key == KeyPrefix + n.Key && x.Crew is not null);

    public static Encounters.EncounterNpc? SignOn(
        Encounters.EncounterAccount a, NamedCrew n,
        int seats, long now, string how, uint system, uint body)
    {
        if (Joined(a, n)) return null;
        string key = KeyPrefix + n.Key;
        a.Remember(key, n.Name, 1.0, "survivor", now);
        string place = CrewRules.PlaceFor(a, seats);
        var joined = CrewRules.Join(a, new CrewCandidate
        {
            Key = key, Name = n.Name, Role = n.Role, People = n.People,
            Portrait = n.Portrait, Quirk = n.Story, Level = n.Level, Source = how
        }, place.Length > 0 ? place : "waiting", now, how);
        // An empty place means the crew joined as "waiting", so they are pinned to the given
        // system and body.
        if (place.Length == 0) (joined.Crew!.System, joined.Crew.Body) = (system, body);
        return joined;
    }
}
