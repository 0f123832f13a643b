using System.Numerics;
using So.Client.Gfx;
using So.ClientCore;
using So.Contracts;
using So.Sim;
using So.Sim.World;
using BodyKind = So.Sim.World.BodyKind;

namespace So.Client;

// What the sovereign station looks like while the server reports one.
internal static class SovereignVisuals
{
    public const uint BodyId = 0x50AE_0001;       // the station's body id
    private const uint DrawId = 0xFA50_0000;      // the model it wears, distinct from the hull's

    /// <summary>The heap of bodies worth drawing: the map's, plus the station the sector does not have.</summary>
    public static IReadOnlyList<Body> Bodies(IReadOnlyList<Body> bodies, GameClient online, ShipCatalogue catalogue)
    {
        var v = online?.Sovereign;
        // If the catalogue has the named hull, the map's list comes back untouched. Otherwise a
        // nameless station body is appended. online may be null here.
        if (v is null || catalogue.Named("station_pale_sovereign") is not null) return bodies;   // the catalogue brings its own
        return [.. bodies, new Body(BodyId, "", new Vec2(v.StationX, v.StationY), v.StationRadius, BodyKind.Station)];
    }

    /// <summary>The carrier's own terrain: every surface colour burnt down to a fraction of itself,
    /// with no ice and no atmosphere left.</summary>
    public static void Darken(ref PlanetConstants look)
    {
        look.Deep *= 0.12f;
        look.Shallow *= 0.12f;
        look.Low *= 0.12f;
        look.High *= 0.12f;
        look.Ice = Vector4.Zero;
        look.Atmosphere = Vector4.Zero;
    }

    public static void DrawSolid(Renderer renderer, ShipCatalogue catalogue, ShipVisuals visuals, GameClient online, double now, double frameTime, double pixelsPerMetre)
    {
        var v = online.Sovereign;
        if (v is null || catalogue.Named("station_pale_sovereign") is not { } hull) return;
        var model = catalogue.Model(renderer, hull, pixelsPerMetre, DrawId);
        // The length check also keeps the scale below from dividing by zero.
        if (model is null || model.Length <= 0) return;
        // Makes the model's length span the station's diameter: radius 500 and length 250 give
        // scale 4.
        var scale = (float)(v.StationRadius * 2 / model.Length);
        visuals.Draw(renderer, model, DrawId, new Vec2(v.StationX, v.StationY), 0, 0, 0, now, frameTime, scale: scale);
    }

    private static Vector3 Crater(SovereignView v)
    {
        var m = new Vec2(v.StationX, v.StationY);          // toward the crater: from the station toward the map's centre
        // Unit vector pointing at the origin. A station within 1 unit of it falls back to -X.
        var dir = m.Length > 1 ? m * (-1.0 / m.Length) : new Vec2(-1, 0);
        var side = new Vec2(-dir.Y, dir.X);
        // Crater offset is 0.42 R toward the centre and 0.23 R to the left of that line; radius
        // 1000 gives 420 and 230.
        var at = m + (dir * 0.42 + side * 0.23) * v.StationRadius;   // just beside the far line, not under it
        // Map Y becomes -Z in the effect space, as for the shot and vault below. The crater sits
        // 0.3 R up.
        return new Vector3((float)at.X, (float)(v.StationRadius * 0.3), -(float)at.Y);
    }

    /// <summary>The crater, the shot, the open vault and the cube turned out on the floor — the dressings the
    /// station's own plates cannot carry.</summary>
    public static void DrawEffects(FxBatch fx, GameClient online, double now)
    {
        var v = online.Sovereign;
        if (v is null) return;
        var r = (float)v.StationRadius;
        // Stage is clamped to 0..4; stage 4 and above flicker between 0.9 and 1.9.
        var stage = Math.Clamp(v.Stage, 0, 4);
        // The crater burns with the stage: dim early on, brighter with each stage, and flickering once past the third.
        var burn = stage switch { 0 => 0.15f, 1 => 0.35f, 2 => 0.6f, 3 => 0.9f, _ => 1.4f + 0.5f * MathF.Sin((float)now * 9) };
        var crater = Crater(v);
        var rim = new Vector4(0.75f, 0.85f, 1f, 1);        // the crater's own colour sits between; this is the rim

        fx.Sprite(crater, r * 0.10f, rim * (2.4f * burn));   // the rim: the breach seen edge on, always bright
        // The lake grows from 0.25 R at stage 0 to 0.65 R at stage 4.
        fx.Sprite(crater, r * (0.25f + 0.10f * stage), rim * (0.35f * burn)); // the lake behind it, growing with the on-screen stage

        // The shot: a bright line from where it was fired to where it struck, fading over 3 s.
        var age = (online.Tick - v.ShotTick) * (1.0 / SimConstants.SimulationTickHz);
        // ShotTick 0 means no shot. A shot tick ahead of the client's tick draws nothing. k fades
        // from 1 to 0.
        if (v.ShotTick > 0 && age >= 0 && age < 3)
        {
            var k = (float)(1 - age / 3);
            var from = new Vector3((float)v.ShotFromX, 20, -(float)v.ShotFromY);
            var to = new Vector3((float)v.ShotToX, 20, -(float)v.ShotToY);
            fx.Streak(from, to, 90 * k, 40 * k, rim * (3 * k), new Vector4(0.3f, 0.32f, 0.4f, 1) * k);
        }

        // The vault, where it was dug in: a dim, slowly pulsing ring while it stands open and nobody carries the cube.
        var at = new Vector3((float)v.VaultX, 0, -(float)v.VaultY);
        if (v.VaultOpen && !v.Carrying)
        {
            // Brightness swings 0.2..0.8 with a period of about 4.8 s.
            var ember = 0.5f + 0.3f * MathF.Sin((float)now * 1.3f);
            for (var i = 0; i < 40; i++)
            {
                var a0 = i / 40f * MathF.Tau;
                var a1 = (i + 1) / 40f * MathF.Tau;
                // Fixed radius, not scaled with the station.
                var rad = 250f;
                fx.Streak(at + new Vector3(MathF.Cos(a0), 0, MathF.Sin(a0)) * rad, at + new Vector3(MathF.Cos(a1), 0, MathF.Sin(a1)) * rad, 3, 3, new Vector4(0.6f, 0.62f, 0.7f, 1) * ember * 0.4f, new Vector4(0.6f, 0.62f, 0.7f, 1) * ember * 0.4f);
            }
        }

        // The cube turned out where it fell: a heap on the station's side of the vault, so the first bearing is the right way.
        var away = new Vec2(v.StationX - v.VaultX, v.StationY - v.VaultY);
        var toStation = Math.Atan2(away.Y, away.X);
        for (var i = 0; i < 90; i++)
        {
            // Golden-ratio steps spread 90 angles over the half circle facing the station, from
            // -90° to +90° of its bearing.
            var a = toStation - Math.PI / 2 + Math.PI * (i * 0.618034 % 1);
            // Radius is 2600 ± 350, so 2250..2950. Sprite sizes cycle 6, 9, 12, 15.
            var rad = 2600 + 350 * (i * 0.414214 % 1 * 2 - 1);
            fx.Sprite(new Vector3((float)(v.VaultX + Math.Cos(a) * rad), 3, -(float)(v.VaultY + Math.Sin(a) * rad)), 6 + i % 4 * 3, new Vector4(0.42f, 0.4f, 0.38f, 1) * 0.35f);
        }
    }
}
