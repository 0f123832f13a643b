using System.Numerics;
using So.Client.Gfx;
using So.Contracts;
using So.Sim;
using So.Sim.Fitting;
using So.Sim.Net;
using So.UI;

namespace So.Client;

/// <summary>Weapon and tether effects, drawn on the ground plane.</summary>
static class WeaponFx
{
    /// <summary>
    /// Only the colour is multiplied by k. The alpha a is set as given and never scaled.
    /// </summary>
    static Vector4 V(Vector3 c, float k = 1f, float a = 1f) => new Vector4(c * k, a);

    /// <summary>
    /// A tether's colour, read off its kind: a mooring is violet, an orbit green,
    /// a sap olive, a grip orange, anything else pale blue.
    /// </summary>
    public static void Tether(FxBatch fx, Vec2 from, Vec2 to, TackleLinkKind kind, double now)
    {
        // Sim coordinates land on the ground plane at height 1, with Y flipped into -Z, so (3, 4)
        // draws at (3, 1, -4). Every method here uses this mapping.
        var a = new Vector3((float)from.X, 1, (float)-from.Y);
        var b = new Vector3((float)to.X, 1, (float)-to.Y);
        // Grip is tested as a bit, while the other kinds must match exactly. Any kind carrying the
        // Grip bit that is not exactly Mooring, Orbit or Sap draws orange.
        bool grip = (kind & TackleLinkKind.Grip) != 0;
        // A mooring returns early: a thin line, plus a marker at the far end that swells between 5
        // and 9 about every 1.6 s. It gets none of the travelling sprites below.
        if (kind == TackleLinkKind.Mooring)
        {
            fx.Streak(a, b, 1.2f, 1.2f, V(new Vector3(0.62f, 0.5f, 1f) * 0.7f), V(new Vector3(0.62f, 0.5f, 1f) * 0.7f));
            fx.Sprite(b, 7 + 2 * (float)Math.Sin(now * 4), V(new Vector3(0.62f, 0.5f, 1f)));
            return;
        }
        var colour = kind == TackleLinkKind.Orbit ? new Vector3(0.32f, 0.9f, 0.55f)
            : kind == TackleLinkKind.Sap ? new Vector3(0.58f, 0.72f, 0.16f)
            : grip ? new Vector3(1f, 0.62f, 0.18f) : new Vector3(0.55f, 0.82f, 1f);
        // A wide, faint underlay at 12% of the colour, with the brighter 2.4-wide line drawn over
        // it.
        fx.Streak(a, b, 9, 9, V(colour * 0.12f), V(colour * 0.12f));
        fx.Streak(a, b, 2.4f, 2.4f, V(colour * 0.8f), V(colour * 0.8f));
        // The phase runs 0..1 once every 1/0.6 ≈ 1.67 s.
        float steam = (float)(now * 0.6 % 1);
        for (int k = 0; k < 3; k++)
        {
            // Three sprites sit a third apart, and each wraps back to the start at the end. At
            // phase 0.9 they sit at 0.9, 0.23 and 0.57.
            float u = (steam + k / 3f) % 1;
            fx.Sprite(Vector3.Lerp(a, b, u), 9, V(colour));
        }
    }

    /// <summary>One burst, whatever caused it: each source's own mark.</summary>
    public static void Burst(FxBatch fx, in BurstInfo b, double age)
    {
        var at = new Vector3(b.X, 1, -b.Y);
        var violet = new Vector3(0.62f, 0.5f, 1f);
        switch (b.Style)
        {
            case BurstStyleCode.Cojam: // a rising ring
                // Each style has its own lifetime. Past it, the burst draws nothing.
                if (age > 0.5) break;
                // cu runs 0..1 over the half second, and the radius goes from 1.5 to 1 times
                // (Radius + 18). With Radius 10 that is 42 down to 28.
                float cu = (float)(age / 0.5), cr = (b.Radius + 18) * (1.5f - 0.5f * cu);
                for (int k = 0; k < 12; k++)
                {
                    // Twelve sprites 30° apart. Adding cu turns the ring one radian over its life.
                    float ang = k * 6.2831855f / 12 + cu;
                    fx.Sprite(at + new Vector3(MathF.Cos(ang) * cr, 0, MathF.Sin(ang) * cr), 5, V(violet, 1 - cu));
                }
                break;
            case BurstStyleCode.Tempest: // flare pop
                if (age >= 0.2) break;
                fx.Sprite(at, (b.Radius + 18) * 2.2f, V(violet, 0.35f * (1 - (float)(age / 0.2))));
                break;
            case BurstStyleCode.Cyclone: // a slow green puff
                if (age >= 1.0) break;
                // The Max(10, ...) floor keeps a zero-radius puff visible. It grows from 0.8 to
                // 1.2 times over the second while its alpha falls from 0.4 to 0.
                fx.Sprite(at, Math.Max(10, b.Radius) * (0.8f + (float)age * 0.4f),
                    V(new Vector3(0.50f, 0.62f, 0.14f), 0.4f * (1 - (float)age)));
                break;
            case BurstStyleCode.Husk: // a small pop
                if (age >= 0.2) break;
                fx.Sprite(at, 10, V(new Vector3(0.72f, 0.9f, 0.2f), 1 - (float)(age / 0.2)));
                break;
            case BurstStyleCode.Capsule: // a little sparkle
                if (age >= 0.4) break;
                fx.Sprite(at, (b.Radius + 12) * 1.8f, V(new Vector3(0.62f, 0.7f, 0.12f), 0.3f * (1 - (float)(age / 0.4))));
                break;
            case BurstStyleCode.Exchange: // an orange pop
                if (age >= 0.5) break;
                fx.Sprite(at, (b.Radius + 10) * 1.5f, V(new Vector3(1f, 0.46f, 0.1f), 0.5f * (1 - (float)(age / 0.5))));
                break;
            case BurstStyleCode.Gga: // its own flash
                if (age >= 0.25) break;
                fx.Sprite(at, 22, V(violet, 1 - (float)(age / 0.25)));
                break;
            default: // warhead / flak
                if (age >= 0.4) break;
                // Grows from 1 to 1.8 times over 0.4 s, fading from 0.6. Flak picks the paler
                // colour.
                fx.Sprite(at, Math.Max(10, b.Radius) * (1 + (float)age * 2),
                    V(b.Flak ? new Vector3(0.9f, 0.9f, 0.85f) : new Vector3(1, 0.7f, 0.35f),
                      0.6f * (1 - (float)(age / 0.4))));
                break;
        }
    }

    /// <summary>
    /// Charging gets its own look. The glow swells and brightens with the
    /// fraction, a crackle of sparks flies off it, and a release adds one
    /// flash.
    /// </summary>
    /// <param name="charge">0..1 while energy is short.</param>
    /// <param name="flare">1 at the instant of report, fading.</param>
    public static void Charge(FxBatch fx, Vec2 at, float charge, float flare, in WeaponLook look, float size, double now, uint seed)
    {
        // Nothing is drawn unless the charge or the flare is live.
        if (charge <= 0 && flare <= 0) return;
        var point = new Vector3((float)at.X, 1, (float)-at.Y);
        if (charge > 0)
        {
            // Squaring keeps early charge small: half charged gives e = 0.25, so the glow mostly
            // builds near the end.
            float e = charge * charge;
            // A fast flicker between 0.6 and 1.0. The seed offsets its phase so guns side by side
            // do not pulse together.
            float rise = 0.8f + 0.2f * MathF.Sin((float)(now * 53 + seed * 1.7));
            fx.Sprite(point, (0.9f + 1.1f * e) * size, V(look.Haze, 0.6f * e));
            fx.Sprite(point, (0.35f + 0.6f * e) * size, V(look.Glow, 0.85f * e * rise));
            fx.Sprite(point, (0.1f + 0.22f * e) * size, V(look.Core, 1.3f * e * rise));
            // the crackle: streaks on a 20 Hz clock, hot at the mouth
            uint spin = (uint)(now * 20) * 2654435761u ^ seed * 40503u;
            // spin changes only when now crosses a 1/20 s step, so the sparks hold still for 50 ms
            // and then jump. The seed term keeps different guns' sparks apart.
            for (int k = 0; k < 3; k++)
            {
                // The odd multipliers 1, 3 and 5 give each spark its own hash from the same spin.
                uint h = spin * (uint)(k * 2 + 1) * 2246822519u;
                // The low 16 bits pick the heading over a full turn.
                float angle = (h & 0xFFFF) / 65536f * MathF.PI * 2;
                // Bits 16 to 23 scale the reach by 0.6 to 1.0, on top of the charge's 0.25 to 0.95
                // of size.
                float reach = (0.25f + 0.7f * e) * size * (0.6f + 0.4f * ((h >> 16 & 0xFF) / 255f));
                // Each spark bends. A first leg runs 0.6 rad off its heading at 0.45 of the reach,
                // then a tapering leg runs to the end, which is lifted 0.15 off the plane.
                var tip = new Vector3(MathF.Cos(angle + 0.6f), 0, MathF.Sin(angle + 0.6f)) * reach * 0.45f;
                var end = point + new Vector3(MathF.Cos(angle), 0.15f, MathF.Sin(angle)) * reach;
                fx.Streak(point, point + tip, 0.05f * size, 0.04f * size, V(look.Core, 0.9f * e), V(look.Glow, 0.8f * e));
                fx.Streak(point + tip, end, 0.04f * size, 0.01f * size, V(look.Glow, 0.8f * e), V(look.Glow, 0));
            }
        }
        if (flare > 0)
        {
            float g = Access.Flash(flare);
            // The core grows from 0.3 to 0.8 of size as the flare fades from 1 to 0.
            fx.Sprite(point, (0.3f + 0.5f * (1 - flare)) * size, V(look.Core, 1.4f * g));
            fx.Sprite(point, 1.1f * size, V(look.Glow, 0.6f * g));
            if (Access.ReduceFlashing) return; // the swell above already said it
            // the report: four rays, two long and two short, racing outward
            float turn = (seed % 8) * MathF.PI / 16;
            for (int k = 0; k < 4; k++)
            {
                float angle = turn + k * MathF.PI / 2;
                // Even rays reach 2.4 times size and odd ones 1.4, both shrinking with the flare.
                float reach = (k % 2 == 0 ? 2.4f : 1.4f) * size * flare;
                fx.Streak(point, point + new Vector3(MathF.Cos(angle), 0, MathF.Sin(angle)) * reach,
                    0.07f * size, 0.01f * size, V(look.Core, g), V(look.Glow, 0));
            }
        }
    }

    /// <summary>A locked beam: haze, glow, the live white core, and a hot impact mark.</summary>
    public static void Beam(FxBatch fx, Vec2 from, Vec2 to) =>
        Beam(fx, from, to, WeaponLooks.Default);

    public static void Beam(FxBatch fx, Vec2 from, Vec2 to, in WeaponLook look)
    {
        var a = new Vector3((float)from.X, 1, (float)-from.Y);
        var b = new Vector3((float)to.X, 1, (float)-to.Y);
        float w = look.Width;
        // Three layers run from wide and dim to narrow and hot: 1.8, 0.5 and 0.11 of the look's
        // Width.
        fx.Streak(a, b, 1.8f * w, 1.8f * w, V(look.Haze), V(look.Haze));
        fx.Streak(a, b, 0.5f * w, 0.5f * w, V(look.Glow), V(look.Glow));
        fx.Streak(a, b, 0.11f * w, 0.11f * w, V(look.Core), V(look.Core));
        // reduced flashing takes the white-hot core spark
        if (Access.ReduceFlashing)
        {
            // One wider, softer glow at the impact stands in for the four sprites below.
            fx.Sprite(b, 1.4f * look.Impact, V(look.Glow, 0.6f));
            return;
        }
        fx.Sprite(b, 0.6f * look.Impact, V(look.Core, 0.8f));
        fx.Sprite(b, 2.2f * look.Impact, V(look.Glow, 0.9f));
        // These last two sprites mark the muzzle end, a.
        fx.Sprite(a, 0.5f * look.Impact, V(look.Core, 0.6f));
        fx.Sprite(a, 1.4f * look.Impact, V(look.Glow, 0.6f));
    }

    /// <summary>Whether a ship's gunfire is drawn from its firing flag alone.</summary>
    /// <remarks>Only when neither our own slug nor a beam is already drawn for it, and the ship
    /// holds no lock.</remarks>
    public static bool ShowsDistantFire(ShipFlags flags, bool ownSlugShown, bool beamDrawn) =>
        (flags & ShipFlags.Firing) != 0 && !ownSlugShown && !beamDrawn
            && (flags & (ShipFlags.Towing | ShipFlags.Beaming | ShipFlags.Held)) == 0;

    /// <summary>The muzzle flash one gun makes, on its own strobe.</summary>
    public static float DistantMuzzle(double now, uint id) =>
        Access.Flash(Access.Strobe(((now * 8 + id * 0.37) % 1d) < 0.5 ? 1f : 0.3f, 0.65f));

    /// <summary>Gunfire for a ship known only by its firing flag: a hot muzzle at
    /// the bow and a bolt crossing forward.</summary>
    public static void DistantFire(FxBatch fx, Vec2 at, Vec2 forward, double now, uint id) =>
        DistantFire(fx, at, forward, now, id, WeaponLooks.Default);

    public static void DistantFire(FxBatch fx, Vec2 at, Vec2 forward, double now, uint id, in WeaponLook look)
    {
        // Scales forward by 12, so the muzzle sits 12 units ahead only when forward has unit
        // length.
        var muzzle = at + forward * 12;
        var mp = new Vector3((float)muzzle.X, 1, (float)-muzzle.Y);
        fx.Sprite(mp, 2.4f * look.Impact, V(look.Glow, 2.6f * DistantMuzzle(now, id)));
        // a bolt travelling, offset per ship so they do not share a clock
        float u = (float)((now / 0.3 + id * 0.61) % 1.0);
        // One bolt every 0.3 s, 14 units long, bright end leading. At u = 0.5 it spans 104 down to
        // 90 units past the muzzle.
        var from = muzzle + forward * (14 + 180 * u);
        var to = muzzle + forward * (180 * u);
        // Fades linearly to nothing as it nears 180 units out.
        float fade = (1 - u) * Access.Flash(1);
        fx.Streak(new Vector3((float)from.X, 1, (float)-from.Y), new Vector3((float)to.X, 1, (float)-to.Y),
            0.8f * look.Width, 0.1f, V(look.Glow, 2.3f * fade), V(look.Haze, 1, 0));
    }

    /// <summary>One slug: a hot head and a short smear trailing back along its travel.</summary>
    public static void Slug(FxBatch fx, Vec2 at, Vec2 velocity) =>
        Slug(fx, at, velocity, WeaponLooks.Default);

    public static void Slug(FxBatch fx, Vec2 at, Vec2 velocity, in WeaponLook look)
    {
        var p = new Vector3((float)at.X, 1, (float)-at.Y);
        var v = new Vector3((float)velocity.X, 0, (float)-velocity.Y);
        // A near-zero velocity falls back to +X, so Normalize never sees a zero vector.
        var d = v.LengthSquared() > 1e-4f ? Vector3.Normalize(v) : Vector3.UnitX;
        // Reduced flashing swaps the white core for a stronger glow.
        fx.Sprite(p, 1.4f * look.Width, Access.ReduceFlashing ? V(look.Glow, 1.2f) : V(look.Core, 0.55f));
        // The smear trails 9 × Impact behind the head, opposite the travel.
        fx.Streak(p, p - d * (9f * look.Impact), 0.7f * look.Width, 0.1f, V(look.Glow, 1.8f), V(look.Haze, 1, 0));
    }

    /// <summary>One projectile, drawn by its kind, not by who fired it.</summary>
    /// <param name="id">Offsets the projectile's own strobe.</param>
    public static void Shot(FxBatch fx, Vec2 at, Vec2 velocity, ShotKind kind, double now, uint id = 0) =>
        Shot(fx, at, velocity, kind, now, id, WeaponLooks.Default);

    public static void Shot(FxBatch fx, Vec2 at, Vec2 velocity, ShotKind kind, double now, uint id, in WeaponLook look)
    {
        // Slugs share the Slug drawing and take none of the cases below.
        if (kind == ShotKind.Slug)
        {
            Slug(fx, at, velocity, look);
            return;
        }
        var p = new Vector3((float)at.X, 1, (float)-at.Y);
        var v = new Vector3((float)velocity.X, 0, (float)-velocity.Y);
        var d = v.LengthSquared() > 1e-4f ? Vector3.Normalize(v) : Vector3.UnitX;
        float w = look.Width;
        // A kind matched by no case draws nothing.
        switch (kind)
        {
            case ShotKind.Bolt:
                fx.Sprite(p, 2 * w, Access.ReduceFlashing ? V(look.Glow, 1.4f) : V(look.Core, 0.6f));
                fx.Streak(p, p - d * (14f * look.Impact), 1.1f * w, 0.2f, V(look.Glow, 2.2f), V(look.Haze, 1, 0));
                break;
            // a fat hot ball trailing a long smooth flare
            case ShotKind.Rocket:
                // Rocket and missile heads use fixed colours, not the look's hue. Gain scales all
                // four components, alpha included.
                fx.Sprite(p, 2 * w, new Vector4(8f, 4f, 1.2f, 1f) * look.Gain);
                fx.Sprite(p, 3 * w, V(look.Glow, 0.6f, 0.6f));
                // The trail cools to a dim grey at zero alpha, 22 × Impact behind.
                fx.Streak(p, p - d * (22f * look.Impact), 1.3f * w, 0.6f,
                    new Vector4(3, 1.6f, 0.6f, 0.9f), new Vector4(0.25f, 0.22f, 0.2f, 0f));
                break;
            // a silver tracer
            case ShotKind.Missile:
                fx.Sprite(p, 2.6f * w, new Vector4(9f, 8f, 6f, 1f) * look.Gain);
                fx.Sprite(p, 3.6f * w, V(look.Glow, 0.6f, 0.6f));
                fx.Streak(p, p - d * (45f * look.Impact), 1f * w, 0.8f,
                    new Vector4(5, 3.8f, 2.5f, 1f), new Vector4(0.3f, 0.3f, 0.32f, 0f));
                break;
            // a pulsing glob on a hard strobe
            case ShotKind.Mine:
                // Pulses between 0.2 and 1.0 at 3.1 rad/s. id % 7 shifts the phase by whole
                // radians so nearby mines do not pulse in step.
                float e = 0.6f + 0.4f * MathF.Sin((float)(now * 3.1 + id % 7u));
                e = Access.Strobe(e, 0.8f);
                // The size runs from 2 to 6.5 times Width.
                fx.Sprite(p, (4.5f * e + 2) * w, V(look.Glow, 0.9f * e, 0.9f));
                break;
        }
    }
}
