namespace So.Sim.History;

// A body-plan family, not a species. Persisted by name — keep order stable.
public enum Biology : byte {
    /// <summary>
    /// Per-biology tallies are indexed by value, so values must stay contiguous from zero.
    /// </summary>
    Radial, Colonial, Lithic, Mantled, Gliding, Burrowing, Floating, Plated,
    Rooted, Basking, Filtering, Electric, Biped, Tetrapod, Serpentine,
    Striding, PackHunting, Undulating,
}
