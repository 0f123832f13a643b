/*
 * Immutable value grouping one docking lane's points, axes, hull names and seat.
 */
namespace So.Client;

using System.Numerics;
using So.Sim;

internal readonly record struct DockLane(Vector3 Berth, Vector3 Hover, Vector3 Outward, Vector3 Up, bool Bay, double Offset, double Stay, string[] Hulls, Vec2 Seat);
