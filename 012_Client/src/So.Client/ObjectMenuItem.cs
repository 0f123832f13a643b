using So.ClientCore;
using So.Contracts;
using So.Sim.Survey;
using So.Sim.World;

namespace So.Client;

/// <summary>One row of the right-click menu: its verb, its words, and what blocks it
/// (null when the row is live).</summary>
public readonly record struct ObjectMenuItem(ObjectVerb Verb, string Label, string? Reason)
{
    /// <summary>
    /// Only a null Reason enables the row; an empty string still disables it.
    /// </summary>
    public bool Enabled => Reason is null;
}

/// <summary>What the client knows when the menu opens, for <see cref="ObjectMenu.Build"/>:
/// connection and dock state, whether the target is a live contact and already the target,
/// the distance to its edge (<see cref="Gap"/>) against the scanner's reach, what the
/// target offers to land, mine and scan, and the flight-assist locks that hold a verb back.</summary>
public readonly record struct ObjectMenuState
{
    public bool Online { get; init; }
    public bool Docked { get; init; }
    public bool Live { get; init; }
    public bool IsTarget { get; init; }
    public bool DockableHere { get; init; }
    public LandingClass Landing { get; init; }
    public bool AutoMine { get; init; }
    public bool MiningLaser { get; init; }
    public ScanOffer Offer { get; init; }
    /// <summary>
    /// Gap and ScanRange share a unit: Scan compares them directly and shows ScanRange divided by
    /// 1000 as km. Dock reads a positive Gap as "too far".
    /// </summary>
    public double Gap { get; init; }
    public double ScanRange { get; init; }
    /// <summary>
    /// These lock strings are null when there is no lock; otherwise the text becomes the row's
    /// reason.
    /// </summary>
    public string? TravelLocked { get; init; }
    public string? FollowLocked { get; init; }
    public string? SampleLocked { get; init; }
}
