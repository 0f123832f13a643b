using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace So.Sim.Secrets;

/// <summary>Secret seeds under a fixed key, for fixtures: a keyed HMAC-SHA256 over the discovery, the actor and the time, so a test supplies the whole key and can expect exact bytes.</summary>
public sealed class FixedSecretSeeds(byte[] key) : ISecretSeeds
{
    byte[] Key { get; } = key;

    public ulong Seed(SecretTier tier, int chapter, string secret, Guid account)
    {
        var (discovery, actor, at) = SecretSeeds.Key(tier, chapter, secret, account);
        // Layout is ASCII discovery, 16 Guid bytes, then 8-byte little-endian time; a 5-character
        // discovery gives 29 bytes.
        var message = new byte[discovery.Length + 16 + sizeof(long)];
        Encoding.ASCII.GetBytes(discovery, message);
        actor.TryWriteBytes(message.AsSpan(discovery.Length));
        BinaryPrimitives.WriteInt64LittleEndian(message.AsSpan(discovery.Length + 16), at);
        // The seed is the first 8 of the 32 digest bytes, read little-endian.
        return BinaryPrimitives.ReadUInt64LittleEndian(HMACSHA256.HashData(Key, message));
    }
}
