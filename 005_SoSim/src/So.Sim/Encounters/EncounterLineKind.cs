namespace So.Sim.Encounters;

// What an encounter's aftermath does to the save.
public enum EncounterLineKind : byte {
    /// <summary>
    /// Credits is 0; appending new kinds at the end keeps earlier byte values.
    /// </summary>
    Credits,
    Cargo,
    Fuel,
    Standing,
    Damage,
    Wanted,
    Later,
    Flag,
    NoRoom,
    Job,
    Hostiles,
    NoJob,
    Rider,
    Npc,
    Cosmetic,
    Language,
    Hull,
    Knowledge,
    Crew,
    Recruit,
}
