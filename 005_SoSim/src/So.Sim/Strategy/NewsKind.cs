namespace So.Sim.Strategy;

/// <summary>What a strategic headline reports.</summary>
public enum NewsKind : byte
{
    WarDeclared,
    Peace,
    PactSigned,
    AllianceJoins,
    BlocJoin,
    FrontShifted,
    Conquest,
    Breakaway,
    Uprising,
    Fallen,
    Crushed,
    Concessions,
    Colony,
    Abandoned,
    Hardship,
    PortOpened,
    YardOpened,
    AssaultCalledUp,
    Celebrity,
    Superpower,
    Milestone,
    Awakening,
    Spacefarers,
    HistoryEvent,
}
