namespace So.Sim.History;

// Persisted by name — keep order stable.
public enum SiteKind : byte {
    DeadHomeworld, AbandonedColony, BattleWrecks, LoneDerelict,
    ArchiveVault, Monument, Probe, DebrisRing,
    BuriedCity, ElderMegasite, ElderWork, ElderBeacon, GateRing,
    LivingColony = 20, Homeworld, PeopleStation,
}
