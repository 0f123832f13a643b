using So.Sim.Economy;

namespace So.Sim.Logistics;

/// <summary>
/// Player-posted delivery contracts as they appear on the job boards: the
/// job id scheme and the offer a contract is listed as.
/// </summary>
public static class PlayerContracts
{
    /// <summary>
    /// JobId, IsJobId and ContractOf all depend on this prefix. Changing it changes every job key,
    /// and keys built with the old prefix would then fail IsJobId and map to null in ContractOf.
    /// </summary>
    public const string IdPrefix = "pc.";
    /// <summary>How many jumps a Hunter contract reaches.</summary>
    public const int HunterReach = 2;

    /// <summary>The job kind a contract kind is listed as.</summary>
    public static JobKind JobKindOf(ContractKind k) => k switch
    {
        ContractKind.Supply => JobKind.Supply,
        ContractKind.Hunter or ContractKind.Bounty => JobKind.Bounty,
        _ => JobKind.Delivery
    };

    /// <summary>The JobOffer a contract is listed as. Only a delivery takes a
    /// deposit.</summary>
    public static JobOffer OfferOf(DeliveryContract c, Func<string, double> unitTonnes, long now) =>
        new(Id: JobId(c.Id), Kind: JobKindOf(c.Kind),
            IssuerSystem: c.System,
            IssuerBody: c.Body,
            TargetSystem: c.Kind == ContractKind.Bounty ? c.System : c.ToSystem,
            TargetBody: c.Kind switch
            {
                ContractKind.Hunter => 0u,
                ContractKind.Bounty => c.Body,
                _ => c.ToBody
            },
            Item: c.Kind is ContractKind.Hunter or ContractKind.Bounty ? c.TargetName : c.Item,
            Quantity: c.Kind == ContractKind.Delivery ? Math.Round(Tonnes(c, unitTonnes), 3)
                : c.Kind == ContractKind.Supply ? c.Quantity : 1,
            Reward: c.Reward,
            Deposit: c.Kind == ContractKind.Delivery ? MarketRules.ContractDeposit(c.Reward) : 0,
            PlannerMinutes: Math.Max(1, (c.Ends - now) / 60.0),
            Urgency: 0, Danger: 0, PartySize: 1,
            Window: JobBoards.WindowAt(now),
            Faction: "independent", SiteX: 0, SiteY: 0, Tier: 1);

    /// <summary>
    /// The "N" format writes 32 hex digits with no hyphens, so a key is "pc." plus 32 characters,
    /// 35 in all. ContractOf parses exactly those 32 characters after the prefix and ignores
    /// anything that follows.
    /// </summary>
    public static string JobId(Guid contract) => IdPrefix + contract.ToString("N");

    /// <summary>Whether a job key belongs to a player contract.</summary>
    public static bool IsJobId(string id) => id.StartsWith(IdPrefix, StringComparison.Ordinal);

    /// <summary>The contract a job key is a posting of, or null.</summary>
    public static Guid? ContractOf(string jobId) =>
        IsJobId(jobId) && jobId.Length >= IdPrefix.Length + 32
            && Guid.TryParseExact(jobId.AsSpan(IdPrefix.Length, 32), "N", out Guid g) ? g : null;

    /// <summary>The contract's tonnage: quantity times the unit tonnes,
    /// floored just above zero.</summary>
    public static double Tonnes(DeliveryContract c,
        Func<string, double> unitTonnes) =>
        c.Quantity * Math.Max(1e-9, unitTonnes(c.Item));
}
