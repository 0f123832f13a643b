using System.Numerics;
using So.Client.Gfx;
using So.Sim;
using So.Sim.Flight;
using So.Sim.World;

namespace So.Client;

/// <summary>
/// The offline attract scene: a handful of scripted hulls flying the same
/// <see cref="Piloting.Step"/> the player does, and an optional crowd of ships
/// circling an anchor.
/// </summary>
sealed class Showcase
{
    /// <summary>
    /// One scripted hull; Previous and State are the two ticks a frame interpolates between, so
    /// both must be kept.
    /// </summary>
    public sealed class Npc
    {
        public required uint Id;
        public ShipState Previous, State;
        public PilotState Pilot;
        public required Func<int, ShipInput> Script;
        /// <summary>The flame, which has to be last tick's truth - the script, not the ship.</summary>
        public bool Thrusting;
    }

    /// <summary>
    /// A bystander. They rotate about <see cref="CrowdAnchor"/> and never despawn.
    /// </summary>
    public readonly record struct CrowdShip(uint Id, Vec2 Centre, double Radius, double Omega,
        double Phase, bool Thrusting);

    /// <summary>Where the crowd's orbits are centred.</summary>
    public Vec2 CrowdAnchor { get; set; }

    /// <summary>The attract's clock - the scripts key off this, not player input.</summary>
    public int Tick { get; private set; }

    /// <summary>Where the player's own hull starts in the showcase.</summary>
    public static ShipState OwnStart =>
        new ShipState(new Vec2(-806, 5470), new Vec2(52, 30), Heading(-60), 0);

    /// <summary>The player's own hull's script while the showcase runs.</summary>
    public static ShipInput OwnScript(int tick) =>
        new ShipInput(tick > 48, tick > 64 && tick < 76 ? 1 : 0, false);

    /// <summary>
    /// Heading is 16.16 turns where an up-thrust hull points along <c>(sin h, -cos h)</c>;
    /// these degrees read as a clockwise compass.
    /// </summary>
    static int Heading(double degrees) =>
        (int)Math.Round(((degrees % 360 + 360) % 360) / 360d * 65536d) % 65536;

    public List<Npc> Ships { get; } = new List<Npc>();

    public List<CrowdShip> Crowd { get; } = new List<CrowdShip>();

    public Showcase(int crowd = 0)
    {
        // A fixed seed, so the crowd is laid out the same on every run.
        var rng = new Random(2000);
        for (int n = 0; n < crowd; n++)
        {
            // Each centre is offset from the anchor by up to 1100 sideways and 600 vertically.
            var at = new Vec2((rng.NextDouble() * 2 - 1) * 1100, (rng.NextDouble() * 2 - 1) * 600);
            double r = 40 + rng.NextDouble() * 200;
            // Speed runs from 20 to 140, and the sign picks the direction of travel. Omega is
            // speed over radius, so 100 on a radius of 50 gives 2 rad/s.
            double speed = (20 + rng.NextDouble() * 120) * (rng.Next(2) == 0 ? 1 : -1);
            // Crowd ids start at 1000, above the scripted 101 to 105. Two in three bystanders show
            // a flame.
            Crowd.Add(new CrowdShip(1000 + (uint)n, at, r, speed / r,
                rng.NextDouble() * Math.PI * 2, rng.Next(3) > 0));
        }

        // Same velocity and heading as OwnStart, with thrust staggered around its tick 48, so
        // these hulls fly in loose formation with the player.
        Add(101, new Vec2(-770, 5405), new Vec2(52, 30), -60, t => new ShipInput(t > 44, t > 66 && t < 74 ? 1 : 0, false));
        var cyclone = new Vec2(-860, 5500);
        Add(102, cyclone, new Vec2(52, 30), -60, t => new ShipInput(t > 52, t > 62 && t < 76 ? 1 : 0, false));

        // These scripts use modulo on the tick, so they repeat forever. For example, 103 thrusts
        // for 8 ticks out of every 40.
        Add(103, new Vec2(-560, 5650), new Vec2(-25, 5), 140, t => new ShipInput(t % 40 < 8, t % 45 < 14 ? 1 : 0, false));
        Add(104, new Vec2(-520, 5600), new Vec2(-15, -5), 95, t => new ShipInput(t % 30 < 6, t % 50 < 9 ? -1 : 0, false));
        Add(105, new Vec2(-470, 5700), new Vec2(-20, -10), 120, t => new ShipInput(t % 36 < 7, t % 60 < 12 ? 1 : 0, false));
    }

    void Add(uint id, Vec2 at, Vec2 velocity, double headingDeg, Func<int, ShipInput> script)
    {
        var state = new ShipState(at, velocity, Heading(headingDeg), 0);
        // Previous equals State, so the first frame has nothing to interpolate away from.
        Ships.Add(new Npc { Id = id, Previous = state, State = state, Script = script });
    }

    public void Step(HullStats hull, IReadOnlyList<Body> bodies)
    {
        foreach (var s in Ships)
        {
            // The flame is taken from the input fed into this step, not read back from the
            // resulting state.
            var input = s.Script(Tick);
            s.Thrusting = input.Thrust;
            // This must be copied before Step overwrites State, or interpolation has no start
            // point.
            s.Previous = s.State;
            (s.State, s.Pilot) = Piloting.Step(s.State, s.Pilot, input, hull, bodies);
        }
        // The tick advances once after all hulls, so every script sees the same value within a
        // step.
        Tick++;
    }

    /// <param name="aimAt">
    /// Where the player's cursor points, or null while nobody does. The first hull
    /// aims at the third one instead.
    /// </param>
    public void Draw(
        Renderer renderer, ShipVisuals visuals, Func<uint, ShipModel> modelFor, double alpha, double now,
        double frameDt, Vec2? aimAt = null)
    {
        // Indexes the third hull. The constructor always adds five, so it is there.
        var ownTarget = Ships[2].Previous.Position + (Ships[2].State.Position - Ships[2].Previous.Position) * alpha;
        foreach (var s in Ships)
        {
            var pos = s.Previous.Position + (s.State.Position - s.Previous.Position) * alpha;
            double heading = s.Previous.Heading + FixedAngle.Delta(s.Previous.Heading, s.State.Heading) * alpha;
            // radians per second, from the turns delta over one 30 Hz tick
            double angVel = FixedAngle.Delta(s.Previous.Heading, s.State.Heading) * (2 * Math.PI / 65536) / (1d / 30);
            visuals.Draw(renderer, modelFor(s.Id), s.Id, pos, heading * 2 * Math.PI / 65536, angVel, s.Thrusting,
                now, frameDt, false, null, ReferenceEquals(s, Ships[0]) ? ownTarget : aimAt);
        }

        // The crowd circles its anchor, heading along its orbit.
        foreach (var c in Crowd)
        {
            // The crowd runs on wall time, not Tick, so it moves independently of the sim steps.
            double angle = c.Phase + c.Omega * now;
            var pos = c.Centre + CrowdAnchor + new Vec2(Math.Cos(angle), Math.Sin(angle)) * c.Radius;
            // The tangent is scaled by Omega, so a negative Omega flips it and the heading still
            // follows the direction of travel.
            var tangent = new Vec2(-Math.Sin(angle), Math.Cos(angle)) * (c.Omega * c.Radius);
            double heading = Math.Atan2(-tangent.X, tangent.Y);
            visuals.Draw(renderer, modelFor(c.Id), c.Id, pos, heading, c.Omega, c.Thrusting, now, frameDt,
                false, null, aimAt);
        }
    }

    /// <summary>
    /// The showcase gunfire: a locked beam, a volley of slugs and a recurring explosion.
    /// </summary>
    public void DrawCombat(Renderer renderer, double alpha, double now)
    {
        Vec2 At(int i) => Ships[i].Previous.Position + (Ships[i].State.Position - Ships[i].Previous.Position) * alpha;

        var look = WeaponLooks.Default;
        WeaponFx.Beam(renderer.Fx, At(0), At(2), look); // the first hull locks a beam onto the third
        // the second hull fires a volley of five slugs
        Npc fires = Ships[1];
        var forward = fires.State.Forward;
        for (int k = 0; k < 5; k++)
        {
            // u cycles from 0 to 1 four times a second. The 0.2 offsets space the five slugs
            // evenly along 8 to 228 units ahead.
            double u = (now * 4 + k * 0.2) % 1.0;
            var muzzle = At(1) + forward * (8 + u * 220);
            WeaponFx.Slug(renderer.Fx, muzzle, forward * 400 + fires.State.Velocity, look);
        }

        // and an explosion on its own beat
        float blastT = (float)((now % 2.2) / 1.1);
        if (blastT < 1)
            CombatEffects.Explosion(renderer.Fx, new Vector3(-560, 3, -1520), blastT, 5);
    }
}
