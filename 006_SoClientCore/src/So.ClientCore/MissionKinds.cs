namespace So.ClientCore;

/// <summary>The journal's groups, in the order <see cref="JournalSort.Type"/> lists them
/// (<see cref="MissionJournal.CategoryName"/>); the later ones are the board's.</summary>
public enum MissionCategory
{
    Cargo, Passengers, Combat, Story, Exploration, Crime, Event,
    Mining, Collection, Salvage, Special, Mission, Logistics, Supply, Hunt, Other,
}

/// <summary>How the journal is ordered; reward is the fallback.</summary>
public enum JournalSort { Deadline, Distance, Type, Reward }
