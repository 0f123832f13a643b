namespace So.Sim;

/// <summary>The role a holder plays in the holder table.</summary>
public enum HolderRole : byte
{
    /// <summary>The unowned frontier.</summary>
    Unclaimed,
    /// <summary>One of the three major powers (Sol, Calcine, Ossari).</summary>
    Major,
    /// <summary>A power aligned with a major one (the Colony League, Calcine/Ossari Aligned).</summary>
    Aligned,
    /// <summary>
    /// Stored as a byte in declaration order, so inserting a role anywhere but the end renumbers
    /// every role after it.
    /// </summary>
    Independent,
    PiratePower,
    Gang,
    /// <summary>A civ book's holder.</summary>
    Civ,

    // The names other callers give the same roles.
}
