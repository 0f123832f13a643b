/*
 * A seam that returns a 64-bit seed for a tier, chapter, secret and account, and the rumour kinds
 * stored in a byte.
 */
using So.Sim.Logistics;

namespace So.Sim.Secrets;

// Per-tier seed lookup for secrets.
public interface ISecretSeeds {
    ulong Seed(SecretTier tier, int chapter, string secret, System.Guid account);
}

public enum RumourKind : byte { Charted, Phenomenon, Remains, Contact, Deposit }
