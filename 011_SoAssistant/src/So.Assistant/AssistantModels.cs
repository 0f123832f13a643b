using System.Threading;
using System.Threading.Tasks;
using So.Contracts;

namespace So.Assistant;

/// Which assistant tier serves a request.
public enum AssistantTier
{
    /// <summary>
    /// Free is the zero value, so a tier left unset reads as Free.
    /// </summary>
    Free,

    Plus,
}

/// Which result shape a model reply must fill.
public enum ModelOutcome
{
    Ok,
    NoTool,
    Invalid,
    Refusal,
    Error,
    Timeout,
}

/// Which intent a sentence maps to; the same finite list every backend must answer with.
public enum IntentKind
{
    /// <summary>
    /// None is the zero value, so an intent left unset maps to no intent.
    /// </summary>
    None,
    Buy,
    Sell,
    Craft,
    Fit,
    LoadLayout,
    Jump,
    Recall,
    FleetJob,
    Refuel,
    Repair,
    Claim,
    AttackHolding,
    StopAttack,
    ColonySupply,
    ColonyCollect,
    ColonySettle,
    ColonyTerraform,
    ColonyTrade,
    Recruit,
    OpenPanel,
    Tutorial,
    Help,
    Status,
    Refuse,
    Translate,
    Insure,
    PayFine,
    ReturnHome,
    PodStatus,
    CancelOrder,
}

/// An intent backend.
public interface IIntentModel
{
    string Name { get; }

    Task<ModelResult> InterpretAsync(PromptContext context, CancellationToken ct);
}
