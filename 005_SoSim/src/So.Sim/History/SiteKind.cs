/*
 * Site kinds stored in a byte, numbered in two consecutive runs.
 */
namespace So.Sim.History;

// Persisted by name — keep order stable.
public enum SiteKind : byte {
    DeadHomeworld, AbandonedColony, BattleWrecks, LoneDerelict,
    ArchiveVault, Monument, Probe, DebrisRing,
    BuriedCity, ElderMegasite, ElderWork, ElderBeacon, GateRing,
    /// <summary>
    /// LivingColony is pinned at 20, so no member takes 13 to 19; members after it count up from
    /// there, giving Homeworld 21 and PeopleStation 22.
    /// </summary>
    LivingColony = 20, Homeworld, PeopleStation,
    BoundTown, ElderRubble, Church, CityProper, Ruin, DeepRuinA, DeepRuinB, Fleet, Wreck,
    LostTechCache, GraveFleet, GraveFleetOutboundPath, MakerMegasite, Feeding, MutyPassage, Maze,
    Origin, WreckParaphrase, WreckDetail,
}
