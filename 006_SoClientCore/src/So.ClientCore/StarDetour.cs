using So.Sim;
using So.Sim.World;

namespace So.ClientCore;

/// <summary>The flying client's read of the stars' no-fly discs: a straight course to a goal whose
/// segment runs through a star's disc is redirected to <see cref="Waypoint"/>, a point outside
/// the disc at <see cref="Clearance"/> times its no-fly radius. Empty star sets cost nothing.</summary>
public static class StarDetour
{
	/// <summary>The waypoint's distance from the star, as a multiple of its no-fly radius.</summary>
	public const double Clearance = 1.3;

	/// <summary>The path to <paramref name="goal"/> from <paramref name="from"/> past the bodies
	/// in play: the goal itself when its segment misses every disc (or the goal lies inside one);
	/// otherwise a point outside the first disc the segment meets, on the segment's side of it.
	/// One pass per call: the next request goes through it again, so a second disc on the
	/// course redirects then.</summary>
	public static Vec2 Waypoint(IReadOnlyList<StarBody> stars, Vec2 from, Vec2 goal)
	{
		if (stars == null || stars.Count == 0) return goal;
		foreach (var star in stars)
		{
			double edge = star.NoFlyRadius;
			// A goal inside this disc cannot be reached from outside it, so this star is skipped.
			if ((goal - star.Centre).Length < edge) continue;
			var start = from - star.Centre;
			if (start.Length < edge)
				// Begun inside the disc: step out radially, straight up when at the very centre.
				return (star.Centre + (start.Length < 1e-6 ? new Vec2(0, 1) : start * (1 / start.Length)) * edge * Clearance);
			var delta = goal - from;
			double length = delta.Length;
			// When from and goal coincide there is no course to cross.
			if (length < 1e-6) continue;
			var axis = delta * (1 / length);
			// along is how far down the course the point nearest the centre lies.
			double along = -(start.X * axis.X + start.Y * axis.Y);
			// If the nearest point lies before the start or past the goal, the endpoints are
			// nearest, and both are outside the disc.
			if (along <= 0 || along >= length) continue;
			var perp = start + axis * along;
			if (perp.Length >= edge) continue;
			// With the centre exactly on the course, the left-hand normal is used.
			var side = perp.Length > 1e-6 ? perp * (1 / perp.Length)
				: new Vec2(-axis.Y, axis.X);
			// For example, a no-fly radius of 10 puts the waypoint 13 from the centre.
			return star.Centre + side * edge * Clearance;
		}
		return goal;
	}
}
