using System.Diagnostics.CodeAnalysis;

namespace So.Sim.Territory;

/// <summary>The player jumpgate rules: building and linking a pair 40–100 jumps apart, gate status,
/// tolls split between the controlling side and the owner, maintenance and arrears, two-hour war bans
/// after a conquest, abandonment and claims, and when a side counts as defeated.</summary>
public static class Jumpgates
{
    public const int MinLegJumps = 40, MaxLegJumps = 100;
    public const double WarBanSeconds = 7200;               // two hours per conquered system
    /// <summary>
    /// For example, a base toll of 200 with 3 escorts gives 200 × 1.3 = 260, and Split hands 130 to
    /// each party.
    /// </summary>
    public const double EscortTollShare = 0.1;              // per escort, of the base
    public const double OwnerTollShare = 0.5;
    public const double MaintenancePer30Days = 0.005;       // of the build cost
    /// <summary>
    /// This is also the 30-day divisor in Maintenance. For example, a build cost of 1,000,000 over
    /// 30 days accrues 5,000.
    /// </summary>
    public const double DormantArrearsSeconds = 2_592_000;  // 30 days
    public const double DefeatHeldSeconds = 86_400;         // holdings zero, no loss for a day
    public const double DefeatOfflineSeconds = 5_184_000;   // every member of the side offline 60 days
    /// <summary>
    /// For example, a build cost of 1,000,000 costs 200,000 to claim.
    /// </summary>
    public const double ClaimShare = 0.2;                   // of the build cost being claimed
    public const double Clearance = 2000;
    public const int BuildRank = 3;                         // engineering rank 3 builds

    /// <summary>Whether a gate pair may be built: engineering rank, control of both systems, leg length,
    /// and clearance at both ends.</summary>
    public static GateRefusal CanBuild(bool controlsA, bool controlsB, int jumps, bool clearA, bool clearB,
        int gateEngineering, int minJumps = MinLegJumps, int maxJumps = MaxLegJumps)
        => gateEngineering < BuildRank ? GateRefusal.Skill
            : !controlsA || !controlsB ? GateRefusal.NotControlled
            : jumps < minJumps || jumps > maxJumps ? GateRefusal.LegLength
            : !clearA || !clearB ? GateRefusal.TooClose
        : GateRefusal.None;

    /// <summary>The rank's discount on a build: engineering 4 and 5 shave 10% and 20%.</summary>
    public static double BuildCostFactor(int gateEngineering) => gateEngineering >= 5 ? 0.8 : gateEngineering >= 4 ? 0.9 : 1;

    /// <summary>
    /// Order sets priority: abandoned, then building, then damaged, then dormant. So a gate counts
    /// as dormant only when it is otherwise intact, either because its side lost the system or
    /// because its arrears reached 30 days.
    /// </summary>
    public static GateStatus Status(Jumpgate g, bool sideControlsSystem)
        => g.Abandoned ? GateStatus.Abandoned
        : g.Build != null ? GateStatus.Building
        : GateWorks.IsDamaged(g) ? GateStatus.Damaged
        : !sideControlsSystem || g.Arrears >= DormantArrearsSeconds ? GateStatus.Dormant
        : GateStatus.Active;

    /// <summary>The jump fee: the base times (1 + 0.1 per escort). A negative base reads as zero, not a payout.</summary>
    public static double Toll(double baseToll, int escorts) => Math.Max(0, baseToll) * (1 + EscortTollShare * Math.Max(0, escorts));

    /// <summary>The guard's half and the owner's remainder.</summary>
    public static (double Guard, double Owner) Split(double toll) => (toll * OwnerTollShare, toll - toll * OwnerTollShare);

    /// <summary>A missed stretch's defaults accrued to an NPC pocket, by tier and the jumps it saves a freighter.</summary>
    public static double NpcDefaultToll(int tier, int jumpsSaved) => Math.Round(30 * Math.Pow(2.2, tier) * Math.Pow(Math.Max(1, jumpsSaved), 0.6));

    /// <summary>Maintenance prorated for the given seconds.</summary>
    public static double Maintenance(Jumpgate g, double seconds) => g.BuildCost * MaintenancePer30Days * seconds / DormantArrearsSeconds;

    /// <summary>Whether a hull may take this leg: linked, both endpoints active, and not
    /// barred by a war cut on this side.</summary>
    public static GateRefusal CanTransit(Jumpgate from, bool fromControlled, Jumpgate to, bool toControlled, Guid side, double now)
    {
        // Both ends must name each other. A gate cut on one end only by OnLeft still refuses here
        // as NotLinked.
        if (from.Link != to.Id || to.Link != from.Id) return GateRefusal.NotLinked;
        var (a, b) = (Status(from, fromControlled), Status(to, toControlled));
        // Either end's worst status decides, with the same priority as Status. An empty side is
        // never war-banned.
        return a == GateStatus.Abandoned || b == GateStatus.Abandoned ? GateRefusal.Abandoned
            : a == GateStatus.Building || b == GateStatus.Building ? GateRefusal.Building
            : a == GateStatus.Damaged || b == GateStatus.Damaged ? GateRefusal.Damaged
            : a == GateStatus.Dormant || b == GateStatus.Dormant ? GateRefusal.Dormant
            : side != Guid.Empty && (Banned(from, side, now) || Banned(to, side, now)) ? GateRefusal.WarBan : GateRefusal.None;
    }

    /// <summary>
    /// A ban holds while now is strictly before Until. Clock drops it once Until ≤ now, so the two
    /// agree at the boundary.
    /// </summary>
    public static bool Banned(Jumpgate g, Guid side, double now) => g.WarBans.Any(b => b.Side == side && now < b.Until);

    /// <summary>A conquering side adds (or renews) a two-hour war cut over the gate; expired cuts drop.
    /// Nothing changes for an empty side or the owner's own.</summary>
    public static Jumpgate OnConquest(Jumpgate g, Guid conquerorSide, double now)
    {
        // An owner never bans its own gate.
        if (conquerorSide == Guid.Empty || conquerorSide == g.Owner) return g;
        // Canonical side order — WarBans persists, so it must not depend on enumeration order.
        var bans = g.WarBans.Where(b => b.Until > now && b.Side != conquerorSide)
            .Append(new GateWarBan(conquerorSide, now + WarBanSeconds)).OrderBy(b => b.Side).ToArray();
        // The conqueror's earlier ban was filtered out above, so a renewal restarts the two hours
        // instead of stacking.
        return g with { WarBans = bans };
    }

    /// <summary>Advances the clock: expired bans drop, unpaid gates accrue arrears and paid ones reset.
    /// Only finite nonnegative time advances; anything else leaves the gate unchanged.</summary>
    public static Jumpgate Clock(Jumpgate g, double seconds, double now, bool paid)
    {
        // NaN fails the >= test and infinity fails IsFinite, so neither touches arrears.
        if (!(seconds >= 0) || !double.IsFinite(seconds)) return g;
        var bans = g.WarBans.Where(b => b.Until > now).ToArray();
        // Payment clears all accrued arrears, not just this tick's share.
        var arrears = paid ? 0 : g.Arrears + seconds;
        // The same instance comes back when nothing changed.
        return bans.Length == g.WarBans.Length && arrears == g.Arrears ? g : g with { WarBans = bans, Arrears = arrears };
    }

    /// <summary>A side is defeated once it holds no systems and has had no loss for a day, or all its
    /// members have been offline for 60 days.</summary>
    public static bool Defeated(int holdingsLeft, double sinceLastLoss, double allOffline)
        => (holdingsLeft == 0 && sinceLastLoss >= DefeatHeldSeconds) || allOffline >= DefeatOfflineSeconds;

    /// <summary>Abandonment marks the gate abandoned and cancels its war bans.</summary>
    public static Jumpgate Abandon(Jumpgate g) => g.Abandoned ? g : g with { Abandoned = true, WarBans = [] };

    /// <summary>A claim: the abandoned gate passes to the claimant, who must reach its CreatorRank and
    /// control the system. The link, war bans, arrears and toll schedule are cleared and the toll is reset.</summary>
    public static (Jumpgate Gate, GateRefusal Refusal) Claim(Jumpgate g, Guid claimant, bool claimantControlsSystem,
        int gateEngineering, double baseToll)
        => !g.Abandoned ? (g, GateRefusal.NotAbandoned)
            : claimant == Guid.Empty ? (g, GateRefusal.Anonymous)
            : !claimantControlsSystem ? (g, GateRefusal.NotControlled)
            : gateEngineering < Math.Max(1, g.CreatorRank) ? (g, GateRefusal.Skill)
            : (g with { Owner = claimant, Npc = "", Abandoned = false, Link = 0, WarBans = [], Arrears = 0,
                BaseToll = Math.Max(0, baseToll), Schedule = null }, GateRefusal.None);

    /// <summary>The claim payment: a set fraction of the build cost.</summary>
    public static double ClaimCost(Jumpgate g) => g.BuildCost * ClaimShare;

    /// <summary>Pair two gates of one owner or one side, with a leg of 40–100 jumps.</summary>
    public static (Jumpgate A, Jumpgate B, GateRefusal) Connect(Jumpgate a, Jumpgate b, int jumps, bool sameSide)
        => a.Owner != b.Owner && !sameSide ? (a, b, GateRefusal.WrongSide)
            : a.Abandoned || b.Abandoned ? (a, b, GateRefusal.Abandoned)
            : jumps < MinLegJumps || jumps > MaxLegJumps ? (a, b, GateRefusal.LegLength)
            : (a with { Link = b.Id }, b with { Link = a.Id }, GateRefusal.None);

    /// <summary>A member leaving a side: a link between the leaver's gate and a former fellow member's
    /// gate is cut on this end.</summary>
    public static Jumpgate OnLeft(Jumpgate g, Func<uint, Guid?> ownerOf, Guid leaver, IReadOnlySet<Guid> formerMembers)
    {
        // A link to the gate's own owner, or to a gate whose owner is unknown, is left alone.
        if (g.Link == 0 || ownerOf(g.Link) is not { } other || other == g.Owner) return g;
        // Only this end is cleared. The partner gate needs its own call, and until then CanTransit
        // refuses the leg.
        return g.Owner == leaver && formerMembers.Contains(other) || other == leaver && formerMembers.Contains(g.Owner)
            ? g with { Link = 0 } : g;
    }

    /// <summary>A side controls a system when every holding in it is a player of the side and it holds at least one.</summary>
    public static bool SideControls(IEnumerable<(bool InSystem, Holder Holder)> holdings, Func<Guid, bool> inSide)
    {
        // Holdings outside the system are skipped. An NPC holder or a player outside the side
        // denies control at once, and a system with no holdings is never controlled.
        var any = false;
        foreach (var (inSystem, holder) in holdings)
        { if (!inSystem) continue; if (!holder.IsPlayer || !inSide(holder.Account)) return false; any = true; }
        return any;
    }

    /// <summary>The jump leg at navigation rank 2 or more: 20% faster.</summary>
    public static double TransitSeconds(double baseSeconds, int gateNavigation) => baseSeconds * (gateNavigation >= 2 ? 0.8 : 1);
}
