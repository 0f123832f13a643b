using System;
using System.Collections.Generic;
using System.Linq;
using So.Sim.World;

namespace So.Sim.Territory;

/// <summary>Bridge gates — the works that turn a bridge STREET from a question mark into
/// a usable line, raised like a Terminus and held like a Terminus, so Strongholds governs
/// it because Strongholds governs every system that can hold anything (327C4).</summary>
public static class BridgeGates
{
    /// <summary>Virtual holding ids — site of REAL things, never a jumpNode body.</summary>
    public const uint IdBase = 0x3000_0000;
    /// <summary>The single holder bridge-gate holdings carry — a Terminus file rule:
    /// public, no claim, no POI, never upkeep-funded.</summary>
    public const string Holder = "bridge";

    /// <summary>
    /// The range spans 0x0100_0000 ids, from IdBase up to but not including 0x3100_0000. Anything
    /// at or above 0x3100_0000 is not a bridge id.
    /// </summary>
    public static bool IsBridgeId(uint id) => id >= IdBase && id < IdBase + 0x0100_0000;
    /// <summary>
    /// Each bridge takes two adjacent ids: the even one for the from side and the odd one for the
    /// to side. For example, bridge 3 gives 0x3000_0006 and 0x3000_0007. A negative bridge, or one
    /// at 0x80_0000 or above, wraps or overruns to an id that IsBridgeId rejects.
    /// </summary>
    public static uint IdOf(int bridge, bool toSide) => IdBase + (uint)(2 * bridge + (toSide ? 1 : 0));

    /// <summary>Scale applied to the gate works' material bill.</summary>
    public const double MaterialFactor = 0.5;
    /// <summary>The credit line of the bill.</summary>
    public const long CreditBill = 14_700_000;

    /// <summary>
    /// A fresh build is stamped with the current factor and credit bill.
    /// </summary>
    public static GateBuild NewBuild() => new()
    {
        MaterialFactor = MaterialFactor,
        CreditBill = CreditBill
    };

    /// <summary>The whole bill — the gate works' material lines plus the credit line.</summary>
    public static IReadOnlyList<GateLine> Bill() =>
        [.. GateWorks.Bill(MaterialFactor), new("credits", Tier: 0, CreditBill)];

    /// <summary>Deliveries within this many hops of the holder count — the soul's own reach.</summary>
    public const int DonationReachJumps = 40;
    /// <summary>One patron delivers 2% a day, so ~50 deliveries refund a completed build.</summary>
    public const double DonationShare = 0.02;

    /// <summary>40 × sqrt(asked/100k) — the bigger the build you asked for, the farther a
    /// delivery may come from.</summary>
    public static int DonationReach(int askedSystems) =>
        (int)Math.Round(DonationReachJumps * Math.Sqrt(askedSystems / 100_000.0), MidpointRounding.ToEven);

    /// <summary>Whether a plan power pays into a bridge's build — every power but None,
    /// Pirate and Gang.</summary>
    public static bool Donates(PlanPower power) =>
        power is not (PlanPower.None or PlanPower.Pirate or PlanPower.Gang);

    /// <summary>A stable donor id derived from the power's name — the namespace salt is
    /// what keeps it from colliding with a holder's.</summary>
    public static Guid DonorId(string power)
    {
        // This is 64-bit FNV-1a over the UTF-16 code units of the name. The same name always
        // yields the same hash.
        ulong Fnv(string s) { ulong h = 1469598103934665603UL; foreach (char c in s) h = (h ^ c) * 1099511628211UL; return h; }
        // The length is mixed in alongside the hash, so the first half depends on both.
        var a = SplitMix.Mix(0x4252_4447_4544_4F4EUL, (ulong)power.Length, Fnv(power));
        // The second half is chained from the first, so all 16 bytes follow from the name alone.
        var b = SplitMix.Mix(a, 0x0052_4734UL, 0UL);
        var bytes = new byte[16];
        BitConverter.TryWriteBytes(bytes.AsSpan(0, 8), a);
        BitConverter.TryWriteBytes(bytes.AsSpan(8, 8), b);
        // The Guid byte constructor reads bytes 6–7 as a little-endian field, so byte 7's high
        // nibble is where the version sits.
        bytes[7] = (byte)((bytes[7] & 0x0F) | 0x80);    // version 8: namespaced, custom
        return new Guid(bytes);
    }

    /// <summary>A day's build contribution — 2% of every line the bill asks, raw material
    /// into Delivered and a funded tick's Credits as a drop; the build cares which soul sent
    /// it, never which pot it came out of.</summary>
    public static GateBuild Donate(GateBuild b, Guid donor, int days)
    {
        // A build at stage 4 or beyond, or a call with no positive days, is returned unchanged.
        if (b.Stage >= 4 || days <= 0) return b;
        foreach (var line in Bill())
        {
            // A tiered line is fed with the first raw item of its tier. The credit line, tier 0,
            // uses its own item.
            var item = line.Tier > 0 ? Crafting.TierLines.RawOf(line.Tier)[0] : line.Item;
            // For a tiered line, whatever is delivered anywhere in that tier counts toward it. The
            // shortfall never goes below 0.
            var have = line.Tier > 0
                ? Math.Max(0, line.Quantity - b.Delivered.Where(kv => Crafting.TierLines.TierOf(kv.Key) == line.Tier).Sum(kv => kv.Value))
                : GateWorks.Wanted(b, item);
            // The gift is 2% of the line per day, rounded to 3 places and capped by the shortfall.
            // For example, a 1000-unit line over 3 days gives 60, or less if only less remains.
            var give = Math.Min(have, Math.Round(line.Quantity * DonationShare * days, 3));
            // Lines already met, or left with only floating-point residue, are skipped.
            if (give <= 1e-9) continue;
            b = GateWorks.Record(b, item, give, donor);
        }
        return b;
    }
}
