namespace So.Contracts;

/// <summary>How much danger a route may pass through.</summary>
public enum AllowedRiskCode
{
    /// <summary>
    /// SafeOnly is zero, so an unset risk permits the least danger.
    /// </summary>
    SafeOnly = 0,
    AlliedSpace = 1,
    HostilePermitted = 2,
}
