namespace So.Sim.World;

using System;
using System.Collections.Generic;
using System.Linq;
using So.Sim.Social;

/// <summary>Hangs each web's capital yard off the station its origin's start port belongs to.</summary>
public static class CapitalLandmarks
{
    /// <summary>The length above which a yard hangs off its seat rather than standing clear beside it.</summary>
    public const double HangsOver = 400.0;

    /// <summary>How much larger than its prefab length a yard's footprint is drawn.</summary>
    public const double DrawnScale = 1.5;

    /// <summary>Bow up one way, stern down the other, the way a yard sits in its sling rather than floating flat beside the port.</summary>
    public const double Tilt = 15.0;

    /// <summary>How far out a yard longer than <see cref="HangsOver"/> hangs, as a share of its seat's radius.</summary>
    public const double HungReach = 0.38;

    /// <summary>How far the bearing is turned aside from the star when the seat has bodies of its own.</summary>
    public const double TurnDegrees = 34.0;

    /// <summary>The least gap kept between a yard and its seat or a neighbouring station.</summary>
    public const double Clearance = 150.0;

    public static readonly IReadOnlyList<CapitalModel> Models =
    [
        new CapitalModel("sol", "station_earth_docks", 667.0, ["station_sol_port"]),
        new CapitalModel("ai", "station_ai_capital", 450.0, ["fort_protocol_citadel", "station_ai_hub"]),
        new CapitalModel("organic", "station_organic_capital_seat", 650.0, ["station_organic_fort_citadel", "station_organic_capital", "station_organic_hub"]),
    ];

    public static IEnumerable<PlacedLandmark> Of(Galaxy galaxy)
    {
        for (var web = 0; web < galaxy.Webs; web++)
        {
            var origin = Origins.Of(galaxy.WebOrigin(web));
            // Origins with no row in Models get no capital yard. If two rows share an origin, the
            // first wins.
            var model = Models.FirstOrDefault(m => m.Origin == origin.Id);
            if (model is null)
            {
                continue;
            }

            // A web is skipped if its capital system is not found or lacks the origin's start
            // port.
            var system = galaxy.Find(galaxy.WebCapital(web));
            if (system is null)
            {
                continue;
            }

            var port = system.Bodies.FirstOrDefault(b => b.Name == origin.StartPort);
            if (port is null)
            {
                continue;
            }

            // The station the port belongs to; a port without a parent is its own seat.
            var station = port.Parent is not 0
                ? system.Bodies.FirstOrDefault(b => b.Id == port.Parent) ?? port
                : port;

            var landmark = new Landmark(
                origin.Id,
                system.Name,
                station.Name,
                LandmarkKind.Capital,
                model.Model,
                model.Length,
                model.StandIns,
                OffsetFor(station, system.Bodies, model.Length),
                false,
                model.Length > HangsOver ? Tilt : 0.0,
                true);

            // Cached so the map does not walk the whole system for every yard on every frame.
            var parent = station.Parent is not 0
                ? system.Bodies.FirstOrDefault(b => b.Id == station.Parent)?.Position ?? Vec2.Zero
                : Vec2.Zero;

            yield return new PlacedLandmark(landmark, system.Id, station.Id, station.Kind, station.Position, parent);
        }
    }

    /// <summary>Where the yard's pivot sits, from the seat's centre.
    /// <para>
    /// A yard up to <see cref="HangsOver"/> clears the seat's radius and then its whole footprint, so it stands beside its seat rather than through it. A longer yard sits a share of the seat's radius out, and the rest of it runs past the seat. The bearing faces the star, turned aside from the nearest body orbiting the seat, and stepped on further while the nose still lands on a station.
    /// </para>
    /// </summary>
    public static Vec2 OffsetFor(SystemBody seat, IReadOnlyList<SystemBody> bodies, double length)
    {
        var footprint = length * DrawnScale;
        var hangs = length > HangsOver;

        // For example, a seat of radius 1000 with a 300 yard gives a footprint of 450, a distance
        // of 1000 + 450 + 150 = 1600 and a reach of 450. A 667 yard hangs at 380 with a reach of
        // 333.5.
        var distance = hangs
            ? seat.Radius * HungReach
            : seat.Radius + footprint + Clearance;

        var reach = hangs
            ? footprint / 2.0
            : footprint;

        // The sun sits at the origin, so the bearing toward it is the seat's position turned round; a seat at the origin faces straight up.
        var sun = seat.Position.Length < 1e-6
            ? -Math.PI / 2.0
            : Math.Atan2(-seat.Position.Y, -seat.Position.X);

        // The seat is left out even if its own parent id points back at itself.
        var sisters = bodies.Where(b => b.Parent == seat.Id && b.Id != seat.Id).ToList();

        var bearing = sun;

        // Turn away from the side the nearest body's bearing leans to, measured off the sun.
        var turn = sisters.Count > 0
            ? sisters
                .Select(c => Wrap(Math.Atan2(c.Position.Y - seat.Position.Y, c.Position.X - seat.Position.X) - sun))
                .OrderBy(Math.Abs)
                .First() >= 0.0 ? -1 : 1
            : 0;

        bearing = sun + (turn * TurnDegrees * Math.PI / 180.0);

        // And fifteen degrees more if the nose still lands on a station: there it is something to avoid.
        for (var step = 0; step < 24; step++)
        {
            var at = new Vec2(Math.Cos(bearing), Math.Sin(bearing)) * distance;

            // With no bodies orbiting the seat there is nothing to avoid, so the first bearing is
            // kept.
            if (!sisters.Any(s => s.Kind is BodyKind.Station && (s.Position - seat.Position - at).Length < reach + s.Radius + Clearance)
                || turn is 0)
            {
                // Offsets are rounded to whole units.
                return new(Math.Round(at.X), Math.Round(at.Y));
            }

            bearing += turn * (Math.PI / 12.0);
        }

        // After all twenty-four steps the bearing has come round by 360 degrees, so this returns
        // the first bearing tried.
        return new(Math.Round(Math.Cos(bearing) * distance), Math.Round(Math.Sin(bearing) * distance));
    }

    /// <summary>Wrap an angle into ±π. IEEERemainder does it without a loop: the subtraction above is bounded by 2π either way.</summary>
    static double Wrap(double angle) => Math.IEEERemainder(angle, 2.0 * Math.PI);
}
