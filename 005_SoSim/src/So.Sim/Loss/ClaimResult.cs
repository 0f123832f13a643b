/*
 * Paid is zero, so a default ClaimResult reads as Paid.
 */
namespace So.Sim.Loss;

public enum ClaimResult : byte { Paid, NotPvpCovered, NoUnit }
