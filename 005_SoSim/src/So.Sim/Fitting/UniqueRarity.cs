namespace So.Sim.Fitting;

// Unique rarity provenance, a separate axis from tier.
public enum UniqueRarity : byte {
    /// <summary>
    /// Rare is 0, the provenance an unset value reads as.
    /// </summary>
    Rare,
    PerAccount,    // one equipped instance per account across all its characters
    PerSolver,
}
