using System;

namespace So.Contracts;

// Cloak verb: switch the acting ship's cloak on or off. The outcome is reported
// back to the acting player.

// The toggle. CommandId correlates the outcome.
[Message(3110)]
public sealed record CloakCommand
{
    /// <summary>
    /// Echoed in CloakStatus.CommandId so the sender can match each outcome to the request that
    /// caused it.
    /// </summary>
    [Field(1)] public required Guid CommandId { get; init; }
    /// <summary>
    /// The requested state: true asks to engage the cloak, false to drop it.
    /// </summary>
    [Field(2)] public required bool On { get; init; }
}

// The outcome of a cloak command, and the notice sent when a cloak detaches.
[Message(3111)]
public sealed record CloakStatus
{
    /// <summary>
    /// Carries the CommandId of the CloakCommand this status answers.
    /// </summary>
    [Field(1)] public required Guid CommandId { get; init; }
    // Why the toggle was refused, or the accepted outcome -- a code, never text.
    [Field(2)] public required CloakOutcomeCode Outcome { get; init; }
    // Final cloak state after the command.
    [Field(3)] public required bool Cloaked { get; init; }
    // Why an active cloak detached, or none when the ship wasn't cloaked.
    [Field(4)] public required CloakRevealCode Reveal { get; init; }
    // The tick at which the cloak will re-engage on its own, 0 = none.
    [Field(5)] public required long RecloakTick { get; init; }
    // The engaged cloak's strength, 0..1.
    [Field(6)] public required double Strength { get; init; }
}
