namespace So.Sim.Balance;

/// <summary>How an escape fight starts and when the runner goes.</summary>
public enum EscapeMode : byte
{
    None,
    Run,
    Sight,
    Cold,
    Bail,
    Deny,
    Clean,
    Cornered,
}
