using So.Assets;
using So.Client.Gfx;
using So.Sim;
using So.Sim.Traffic;
using So.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace So.Client;

/// <summary>
/// One docked ship at one moment. Lean runs from 0 to 1 and scales the station's tilt. Visit is the
/// floor of (clock + lane offset) / cycle, so it changes once per cycle.
/// </summary>
internal readonly record struct DockShipPose(Vector3 At, double Heading, float Lean, float Thrust, long Visit,
    DockPhase Phase);

// Capital ships berthed at a station's docking bays and arms. They are authored, not simulated: each
// lane runs a fixed cycle (arrive, settle, stay, lift, leave, then an empty gap) driven by the clock
// and a per-lane offset, so every frame recomputes the same poses.
//
// Scenes hold no client state, so the poses live here, recomputed from the clock each frame.
internal sealed class CapitalDocks
{
    // Model variant ids for docked ships count up from here, sixteen per lane.
    public const uint BaseId = 0xFFF70000u;

    // Phase lengths in seconds: a ship drifts in, not warps.
    public const double ArriveSeconds = 46;
    public const double SettleSeconds = 14;
    public const double LiftSeconds = 11;
    public const double LeaveSeconds = 40;

    // Depth below the hangar where arriving ships start and leaving ships end their run.
    public const float DeepBelow = 16000f;

    private DockLane[] _lanes = [];
    private Vec2 _seatAt;
    private string _origin = "";
    private ShipModel? _model;
    private Matrix4x4 _world;
    private bool _placed;

    /// <summary>
    /// Placed must be called again every frame. Otherwise _placed stays false and both draw methods
    /// return without drawing.
    /// </summary>
    public void BeginFrame() => _placed = false;

    // Tilt of the station in degrees; hulls lean with it as they settle.
    private float _tilt;

    public void Placed(ShipModel model, in Matrix4x4 world, float tiltDegrees,
        string origin, Vec2 seatAt)
    {
        // Lanes are rebuilt only when the sockets list instance, world, origin or seat changes. A
        // tilt change alone keeps the lanes. A new list with the same contents still forces a
        // rebuild.
        if (!ReferenceEquals(model.Sockets, _model?.Sockets) || world != _world
            || origin != _origin || seatAt != _seatAt)
            _lanes = LanesOf(model.Sockets, world, origin, seatAt);
        (_model, _world, _placed, _tilt, _origin, _seatAt) =
            (model, world, true, tiltDegrees, origin, seatAt);
    }

    // Hull pools per origin: one ship per role lives at the bays and the plain arm berths; the wider
    // muster, less those residents, supplies the freighter berths.
    public static (string[] Bays, string[] Freighters, string[] Arms) HullsOf(string origin)
    {
        var residents = Muster.Query(origin, NpcRole.Trader, 1).Select(e => e.Model)
            .Concat(Muster.Query(origin, NpcRole.Guard, 1).Select(e => e.Model))
            .Distinct().ToArray();
        var freighters = Muster.Query(origin, NpcRole.Trader, 6).Select(e => e.Model)
            .Concat(Muster.Query(origin, NpcRole.Guard, 6).Select(e => e.Model))
            .Distinct().Except(residents).ToArray();
        // When every wider-muster hull is already a resident, the freighter berths fall back to
        // the resident pool. Bays and arms share one array.
        return (residents, freighters.Length > 0 ? freighters : residents, residents);
    }

    // One lane per bay socket and per arm socket that holds a berth. Stays and offsets are spread
    // by the lane's index, so neighbouring berths never move in step.
    public static DockLane[] LanesOf(IReadOnlyList<ShipSocketDef> sockets, in Matrix4x4 world,
        string origin = "sol", Vec2? seat = null)
    {
        var hulls = HullsOf(origin);
        var centre = Vector3.Transform(Vector3.Zero, world);
        // Without a seat, the station centre is used, with world Z negated into map Y.
        Vec2 seatAt = seat ?? new Vec2(centre.X, -centre.Z);

        Vector3 up = Vector3.Normalize(Vector3.TransformNormal(Vector3.UnitY, world));
        var lanes = new List<DockLane>();
        int count = 0;
        foreach (var socket in sockets)
        {
            const string fleet = "dock_bay_", arm = "dock_arm_";
            bool isBay = socket.Name.StartsWith(fleet, StringComparison.Ordinal);
            if (!isBay && !socket.Name.StartsWith(arm, StringComparison.Ordinal)) continue;
            // Bays and arm names whose suffix does not parse get -1. In C#, -1 % 4 and -1 % 8 are
            // both -1, so an unparsed arm fails the next test and is skipped.
            int n = isBay || !int.TryParse(socket.Name.AsSpan(arm.Length), out var i) ? -1 : i;
            // Arms 0, 1, 3, 4, 7, 8, 9, 11 are kept. Arms 2, 5, 6 and 10 are dropped.
            if (!isBay && n % 4 is not (0 or 3) && n % 8 != 1) continue;

            var point = Vector3.Transform(socket.Position, world);
            // This is the direction from the centre to the socket with the station-up part
            // removed. A socket on the up axis through the centre has no such direction.
            var outward = Vector3.Normalize(point - centre - up * Vector3.Dot(point - centre, up));
            var hover = point + (isBay ? up * 120f : outward * 190f + up * 14f);
            // Bays carry n = -1, so they are never freight.
            bool freight = n % 4 == 0;
            // Stays in seconds: bays 34/53/72/91, freight 240 to 420 in 45s, plain arms
            // 150/180/210.
            int stay = isBay ? 34 + 19 * (count % 4)
                : freight ? 240 + 45 * (count % 5)
                : 150 + 30 * (count % 3);
            // The fractional golden-ratio step spreads offsets across one active cycle. Bay count
            // 1: stay 53, 0.618034 × 164 ≈ 101.4 s. The 60 is ArriveSeconds + SettleSeconds and
            // must track them.
            double offset = count * 0.618034 % 1 * (60 + stay + LiftSeconds + LeaveSeconds);
            lanes.Add(new DockLane(point, hover, outward, up, isBay, offset, stay,
                isBay ? hulls.Bays : freight ? hulls.Freighters : hulls.Arms, seatAt));
            // Only kept sockets advance count, so spreading follows lane order, not socket order.
            count++;
        }
        return [.. lanes];
    }

    /// <summary>
    /// The active phases fill nine tenths of the cycle. The last tenth is the empty gap. Stay 34:
    /// 145 s active, cycle ≈ 161.1 s, about 16.1 s empty.
    /// </summary>
    public static double Cycle(in DockLane lane) => (60 + lane.Stay + LiftSeconds + LeaveSeconds) * 10.0 / 9;

    // Where the lane's ship is at a moment, or null while the berth stands empty between visits.
    public static DockShipPose? PoseAt(in DockLane lane, double now, float reach)
    {
        double cycle = Cycle(lane), t = now + lane.Offset;
        // Floor keeps `at` in [0, cycle) even when now + offset is negative.
        long visit = (long)Math.Floor(t / cycle);
        double at = t - visit * cycle;
        // Reach pushes arm berths out by half a hull. Bays pass 0.
        var berth = lane.Berth + lane.Outward * reach;
        var hover = lane.Hover + lane.Outward * reach;
        // The bow faces inward, against Outward.
        double heading = HeadingOf(-lane.Outward);

        if (at < ArriveSeconds)
        {
            float u = (float)(at / ArriveSeconds), k = 1 - u;
            // Cubic ease-out: the ship comes in fast and slows into the hover point.
            float eased = 1 - k * k * k;
            var (from, c1, c2) = Inbound(lane, hover, visit, lane.Seat);
            var position = Bezier(from, c1, c2, hover, eased);
            // The bow direction is sampled just ahead on the curve. At eased = 1 the difference is
            // zero, which the u > 0.97 branch covers.
            var turn = Bezier(from, c1, c2, hover, MathF.Min(1, eased + 2e-3f)) - position;
            return new DockShipPose(At: position,
                // The bow follows the curve until the last stretch, which takes the berth heading.
                Heading: u > 0.97f ? heading : HeadingOf(turn),
                Lean: eased * eased * eased * eased,
                Thrust: u < 0.75f ? 1 : 0.3f,
                Visit: visit,
                Phase: DockPhase.Arriving);
        }
        // Each phase length is subtracted in turn, so `at` is always the time within the current
        // phase.
        at -= ArriveSeconds;
        if (at < SettleSeconds)
            return new DockShipPose(At: Vector3.Lerp(hover, berth, Smooth((float)(at / SettleSeconds))),
                Heading: heading, Lean: 1, Thrust: 0.18f, Visit: visit, Phase: DockPhase.Settling);
        at -= SettleSeconds;
        if (at < lane.Stay)
            return new DockShipPose(At: berth, Heading: heading, Lean: 1, Thrust: 0, Visit: visit,
                Phase: DockPhase.Berthed);
        at -= lane.Stay;
        if (at < LiftSeconds)
            return new DockShipPose(At: Vector3.Lerp(berth, hover, Smooth((float)(at / LiftSeconds))),
                Heading: heading, Lean: 1, Thrust: 0.3f, Visit: visit, Phase: DockPhase.Lifting);
        at -= LiftSeconds;
        if (at < LeaveSeconds)
        {
            float u = (float)(at / LeaveSeconds), k = u * u * u;
            // Departure runs the next visit's arrival curve backwards, with its control points
            // reversed. The ship leaves along the path the next visit will arrive on.
            var (from, c1, c2) = Inbound(lane, hover, visit + 1, lane.Seat);
            var position = Bezier(hover, c2, c1, from, k);
            var turn = Bezier(hover, c2, c1, from, MathF.Min(1, k + 2e-3f)) - position;
            // The bow swings from the berth heading to the path heading over the first fifth of
            // the leave.
            float swing = Smooth(MathF.Min(1, u * 5));
            double to = HeadingOf(turn), h = heading + AngleBetween(heading, to) * swing;
            return new DockShipPose(At: position, Heading: h, Lean: (1 - k) * (1 - k) * (1 - k) * (1 - k),
                Thrust: 0.4f + 0.6f * MathF.Min(1, u * 3), Visit: visit,
                Phase: DockPhase.Leaving);
        }
        return null; // between visits the berth stands empty
    }

    // Where a visit comes in from and leaves to, with the Bezier's control points. Every third visit
    // starts from a point on a ring around the seat; the others run far out along the lane's own
    // heading, bent a little. Seeded from the visit, so every frame rebuilds the same lane.
    static (Vector3 Outer, Vector3 C1, Vector3 C2) Inbound(in DockLane lane, Vector3 hover, long visit, Vec2 seatAt)
    {
        // Mixing the berth position into the visit seed gives lanes different paths on the same
        // visit.
        uint r = (uint)(visit * 0x9E3779B1) ^ (uint)(lane.Berth.X * 7 + lane.Berth.Z * 13);
        Vector3 outer;
        if (visit % 3 == 0)
        {
            // Angle 0 to 6.27 rad in hundredths. Radius 150 to 599.
            float ang = (r >> 3) % 628 / 100f;
            uint rad = 150 + (r >> 13) % 450;
            outer = new((float)seatAt.X + MathF.Cos(ang) * rad, -DeepBelow,
                (float)(-seatAt.Y) + MathF.Sin(ang) * rad);
        }
        else
        {
            // Bend ranges from -0.60 to 0.59 rad.
            float bend = ((int)((r >> 3) % 120) - 60) / 100f;
            var run = Vector3.Normalize(Vector3.Transform(
                lane.Outward with { Y = 0 }, Matrix4x4.CreateRotationY(bend)));
            outer = hover + run * 7000f;
            outer.Y = -DeepBelow;
        }
        var c1 = hover + lane.Outward * 460f + lane.Up * 70f;
        var c2 = hover + lane.Outward * 1100f - lane.Up * 1400f;
        // Returned as (outer, c2, c1). The deep point c2 becomes the first control after the outer
        // start, and c1, just off the hover, becomes the control nearest the hover.
        return (outer, c2, c1);
    }

    /// <summary>
    /// Heading 0 faces -Z. Facing -X gives π/2.
    /// </summary>
    public static double HeadingOf(Vector3 way) => Math.Atan2(-way.X, -way.Z);

    /// <summary>
    /// IEEERemainder keeps the result in [-π, π], so turns take the short way. From 3 to -3 rad
    /// gives ≈ 0.28.
    /// </summary>
    static float AngleBetween(double from, double to) => (float)Math.IEEERemainder(to - from, Math.Tau);
    /// <summary>
    /// Smoothstep: 0, 0.5 and 1 map to themselves, with zero slope at both ends.
    /// </summary>
    static float Smooth(float t) => t * t * (3 - 2 * t);

    static Vector3 Bezier(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float t)
    {
        float k = 1 - t;
        return a * (k * k * k) + b * (3 * k * k * t) + c * (3 * k * t * t) + d * (t * t * t);
    }

    public void DrawShips(Renderer renderer, ShipVisuals visuals, ShipCatalogue catalogue, double now,
        double frameTime)
    {
        // Culls the whole station on an 1800 m sphere around its origin.
        if (!_placed || !renderer.InView(Vector3.Transform(Vector3.Zero, _world), 1800))
            return;

        // Degrees become radians. Lean of 1 gives the full station tilt, negated.
        float sign = -_tilt * MathF.PI / 180;
        for (int i = 0; i < _lanes.Length; i++)
        {
            var lane = _lanes[i];
            long visit = (long)Math.Floor((now + lane.Offset) / Cycle(lane));
            if (lane.Hulls.Length == 0) continue;
            var hull = catalogue.Named(lane.Hulls[(int)((visit + i) % lane.Hulls.Length)]);
            if (hull == null) continue;
            // Each lane steps through sixteen cached model variants, one per visit.
            uint variant = BaseId + (uint)(i * 16) + (uint)(visit & 15);
            var model = catalogue.Model(renderer, hull, renderer.PixelsPerMetre, variant);
            if (model == null) continue;

            // Arm berths hold the hull clear of the arm by half its length.
            float reach = lane.Bay ? 0 : MathF.Max(0, model.Length / 2 - 4);

            if (PoseAt(in lane, now, reach) is not { } pose) continue;
            // Drawn in map space (X, -Z), with world height passed as lift.
            visuals.Draw(renderer, model, variant, new(pose.At.X, -pose.At.Z), pose.Heading, 0,
                pose.Thrust, now, frameTime, still: pose.Phase == DockPhase.Berthed,
                lift: pose.At.Y, lean: Matrix4x4.CreateRotationX(sign * pose.Lean));
        }
    }

    public void DrawLights(FxBatch fx, double time)
    {
        if (!_placed || _model is not { } model) return;
        bool still = Access.ReduceFlashing;

        // Bays glow amber, dimmer while empty; plain berths show a small lamp while a ship is berthed.
        foreach (var lane in _lanes)
        {
            // Reach moves only the position, never the phase, so 0 gives the right phase for arm
            // berths too.
            var lit = PoseAt(lane, time, 0);
            if (lane.Bay)
            {
                bool armed = lit?.Phase is DockPhase.Settling or DockPhase.Berthed or DockPhase.Lifting;
                float cabinet = armed ? 1 : 0.55f;
                // Berth.X offsets each bay's breathing so bays do not pulse together.
                float breathe = still ? 1 : 0.94f + 0.06f * MathF.Sin((float)time * 1.7f + lane.Berth.X);
                fx.Sprite(lane.Berth - lane.Up * 2f - lane.Outward * 4f, 34,
                    new Vector4(1.5f, 0.78f, 0.26f, 0.16f) * cabinet * breathe);
                // Six lamps walk the lane between hover point and berth while a ship comes or goes;
                // they run back while it lifts.
                if (lit?.Phase is not (DockPhase.Settling or DockPhase.Lifting)
                    && !(lit?.Phase == DockPhase.Arriving && lit.Value.Lean > 0.3f)) continue;
                int dir = lit?.Phase == DockPhase.Lifting ? -1 : 1;
                for (int m = 0; m < 6; m++)
                {
                    // Adding 6 and taking the modulo again keeps t in [0, 1) when dir is -1. For m
                    // = 0 at time 10: -9 → 3 → 0.5.
                    float t = (float)((m + dir * time * 0.9) % 6 + 6) % 6 / 6;
                    fx.Sprite(Vector3.Lerp(lane.Hover, lane.Berth, t), 1.7f,
                        new Vector4(3.4f, 1.9f, 0.6f, 0.9f) * MathF.Sin(MathF.PI * t));
                }
                continue;
            }
            if (lit?.Phase != DockPhase.Berthed) continue;
            fx.Sprite(lane.Berth + lane.Up * 3f, 7, new Vector4(1.6f, 0.85f, 0.3f, 0.28f));
        }

        // Port lights blink once every 1.6 s; with Reduce Flashing they stay lit.
        bool blinking = still || time % 1.6 < 0.14;
        foreach (var port in model.PortLights)
            if (blinking) fx.Sprite(Vector3.Transform(port, _world), 12, new(4.2f, 0.2f, 0.1f, 0.5f));

        if (ShipVisuals.StrobeOn(time + 1_588_919_680))
            foreach (var flash in model.StrobeLights)
                fx.Sprite(Vector3.Transform(flash, _world), 8, new(4f, 4.2f, 4.6f, 0.35f));
    }
}
