namespace So.Sim.Logistics;

// Who speaks a mission's own side of a thread.
public enum StoryWho : byte { Origin, Outsider, Anyone, Members,
    /// <summary>
    /// Values follow declaration order from Origin at 0. Inserting a member renumbers every member
    /// after it.
    /// </summary>
    StoryKeeper, Player, AnyPlayer, Faction, Independent, NamedPerson, Sim, Announcer, AtTidepool, Entity,
    Fleet, Group, RandomNpc, Sonic }
