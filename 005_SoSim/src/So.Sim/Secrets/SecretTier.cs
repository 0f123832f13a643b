/*
 * Three secret tiers stored in a byte; Player is the zero default.
 */
namespace So.Sim.Secrets;

public enum SecretTier : byte { Player, Chapter, Myth }
