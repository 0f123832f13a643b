using So.Sim.Combat;
using So.Sim.Flight;
using So.Sim.Mining;

namespace So.Sim.Net;

/// <summary>
/// The own-ship half of a snapshot: everything the receiver needs that does
/// NOT live in the <see cref="BubbleView"/> presentation vocabulary — own
/// ship id, kinematic state, defensive layers, and flags (<see cref="ShipFlags"/>).
/// </summary>
/// <param name="Tick">Simulation tick at which the snapshot was taken.</param>
/// <param name="Slack">
/// Cells the receiver's bubble DETECTION radius extends past its RENDER
/// radius. Header-carried so that each content def can choose the slack
/// that fits its own density.
/// </param>
/// <param name="OwnShipId">The receiving player's own ship id in this body.</param>
/// <param name="Own">
/// Own-ship kinematics, or <c>null</c> before the receiver's ship has been
/// spawned.
/// </param>
/// <param name="OwnDefenses">Own-ship defensive layers (zero when absent).</param>
/// <param name="OwnFlags">
/// Own-ship persisted flag bits (<see cref="ShipFlags"/>); bits defined
/// outside the core are carried opaquely.
/// </param>
/// <param name="OwnTarget">Own-ship locked-target body id, 0 = none.</param>
/// <param name="OwnDockedBody">Native-scope body id this ship is docked to, 0 = not docked.</param>
/// <param name="OwnOre">Own-ship ore hold (empty when absent).</param>
/// <param name="CoarseOrigin">
/// World position of coarse-grid cell (0,0) at this snapshot's <see cref="Tick"/>
/// — the frame every <see cref="BubbleView.CoarseCellCoords"/> is expressed
/// in, and what the client renders to place its coarse layer.
/// </param>
public readonly record struct SnapshotHead(
    long Tick,
    int Slack,
    uint OwnShipId,
    ShipState? Own,
    Defenses OwnDefenses,
    ShipFlags OwnFlags,
    uint OwnTarget,
    uint OwnDockedBody,
    OreHold OwnOre,
    Vec2 CoarseOrigin
);
