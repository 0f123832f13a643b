namespace So.Sim.History;

// Persisted by name — keep order stable.
public enum Habitat : byte { Ocean, UnderIce, Desert, Garden, Tundra, GasGiant, Twilight, HighGravity, Caverns, Volcanic,
    /// <summary>
    /// The hash folds each habitat as its byte value, so new habitats belong at the end.
    /// </summary>
    Stratosphere, IceMoon, Hull, Circumbinary }
