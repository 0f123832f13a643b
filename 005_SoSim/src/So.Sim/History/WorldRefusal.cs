namespace So.Sim.History;

// Why a world act was refused.
public enum WorldRefusal : byte {
    /// <summary>
    /// None is 0; values follow declaration order across the wrapped lines.
    /// </summary>
    None, NotPrimitive, AlreadyDonated, NoPatronPlace, NotNeeded, TooSmall,
    Enslaved, NotReceptive,
    NoBase,
    AlreadyRuled, Absorbed,
    NotRuler, NotRuled,
    KillOnSight,
    ConfirmFirst,
}
