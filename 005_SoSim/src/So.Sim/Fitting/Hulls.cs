using So.Sim.Combat;

namespace So.Sim.Fitting;

/// <summary>
/// The hulls, read from HullCatalog, and the coded hulls.
/// </summary>
public static class Hulls
{
    // The coded hulls, ten in all.
    internal static IReadOnlyList<HullDef> Coded { get; } =
    [
        HullDef.Starter, HullDef.LightCarrier, HullDef.InterceptorCraft, HullDef.CombatDrone,
        HullDef.LightMiningDrone, HullDef.MediumMiningDrone, HullDef.HeavyMiningDrone,
        HullDef.SalvageDrone, HullDef.MediumSalvageDrone, HullDef.HeavySalvageDrone
    ];

    /// <summary>The catalog's hulls.</summary>
    public static IReadOnlyList<HullDef> All => HullCatalog.AllHulls;

    /// <summary>The catalog's hull with this id.</summary>
    public static HullDef? Find(string id) => HullCatalog.FindHull(id);
}

/// <summary>One slot of a ship's fit: which socket, and the module seated in it.</summary>
public readonly record struct LayoutEntry(string Socket, string Module);

/// <summary>
/// A ship's full configuration — which hull, and the socket assignments.
/// </summary>
public sealed record ShipLayout(string HullId, IReadOnlyList<LayoutEntry> Entries)
{
    /// <summary>
    /// The default fit is the starter hull's own factory entries, so it tracks whatever
    /// HullDef.Starter declares. It is built once, when the type is first used.
    /// </summary>
    public static ShipLayout Starter { get; } = new(HullDef.Starter.Id, HullDef.Starter.Factory);
}

/// <summary>
/// A refused fit: the error and its detail.
/// </summary>
public sealed class FitException(FitError error, string detail)
    : Exception($"{error}: {detail}")
{
    /// <summary>
    /// The error is kept apart from the message, which reads "{error}: {detail}", so callers can
    /// branch on it without parsing text.
    /// </summary>
    public FitError Error { get; } = error;
    public string Detail { get; } = detail;
}

/// <summary>A fitted module bound to its socket.</summary>
public readonly record struct Mounted(int SocketIndex, SocketDef Socket, ModuleDef Module,
                                      string? Entry = null)
{
    /// <summary>
    /// The mount type comes from the socket, not from the module.
    /// </summary>
    public Mount Mount => Socket.Mount;
    /// <summary>The entry's name, or else the socket's.</summary>
    public string Name => Entry ?? Socket.Name;
}
