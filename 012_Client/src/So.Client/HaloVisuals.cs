using System;
using System.Numerics;
using So.ClientCore;
using So.Sim;
using So.Sim.Encounters;
using So.Sim.World;
using Gfx = So.Client.Gfx;

namespace So.Client;

// visible halo weather: a star's halo burst, while one runs in this system
// ============================================================================
// The burst's timing comes from So.Sim.World.HaloBurst; this draws it: a
// glow building at the star while it focuses, then sweeping lances.
// ============================================================================
internal static class HaloVisuals
{
    public static void Draw(Gfx.FxBatch fx, GameClient online)
    {
        if (!online.Flying) return;
        // Maps an angle onto the XZ plane with Z negated, the same flip as the origin below: angle
        // 0 points along +X and π/2 along −Z.
        Vector3 Dir(double t) => new((float)Math.Cos(t), 0, (float)-Math.Sin(t));
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
        // The event lookup takes whole seconds, while the pulse below gets the fractional time so
        // the sweep moves smoothly between seconds.
        var running = RegionalEvents.At(online.Galaxy, online.SystemId, (long)now, null);
        if (running is not { Def.Kind: "halo_burst" }
            || running.PhaseAt((long)now) is not { } phase
            || phase.Def is not { Witness: true })
            return;

        var pulse = HaloBurst.At(running.Key, phase.Start, now);
        if (pulse.Phase == HaloPhase.Quiet) return;

        var centre = online.Stars.Count > 0 ? online.Stars[0].Centre : Vec2.Zero;
        // A system missing from the galaxy still draws, with lances 60000 units long.
        var halfLength = (float)(online.Galaxy.Find(online.SystemId)?.SectorRadius ?? 60000);
        var origin = new Vector3((float)centre.X, 0, (float)-centre.Y);

        if (pulse.Phase == HaloPhase.Warning)
        {
            // Assumes a 30 s warning: 30 s left gives progress 0, and 15 s left gives 0.5, a
            // 3750-unit glow at half brightness.
            var progress = 1 - (float)(pulse.SecondsLeft / 30.0);
            fx.Sprite(origin + Dir(pulse.Angle) * 2500, 2500 + 2500 * progress,
                new Vector4(2.4f, 1.1f, 0.4f, 1f) * (0.25f + 0.5f * progress));
            return;
        }

        // the pass itself: a warm lance along each edge and a dim fan between them.
        var warm = new Vector4(3f, 1.3f, 0.45f, 1f);
        var hulls = new[] { -HaloBurst.HalfAngle, HaloBurst.HalfAngle };
        foreach (var offset in hulls)
            fx.Streak(origin, origin + Dir(pulse.Angle + offset) * halfLength, 60, 400, warm, warm * 0.3f);
        for (var i = 1; i < 8; i++)
        {
            // i runs 1..7, giving seven rays evenly inside the wedge. The two edges are left out
            // because the lances above already draw them.
            var angle = pulse.Angle - HaloBurst.HalfAngle + 2 * HaloBurst.HalfAngle * i / 8;
            fx.Streak(origin, origin + Dir(angle) * halfLength, 30, 900, warm * 0.12f, warm * 0.03f);
        }
    }
}
