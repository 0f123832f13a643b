/*
 * Draws the herd from the client's latest herd snapshot and moves each grazer forward by its
 * velocity for the ticks since that snapshot. DrawSolid culls grazers against the view, draws the
 * visible ones as scaled copies of one shared sphere mesh, and records a Pose for each of them.
 * DrawEffects then reads only those poses for its sprites, streaks and puffs. So DrawSolid must
 * run first in a frame, or the effects use the poses from the previous frame.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using So.Client.Gfx;
using So.ClientCore;
using So.Contracts;
using So.Sim;

namespace So.Client;

/// <summary>The grazing herd: each grazer is a few flattened spheres (head, body, tail and a
/// wide thin fin), with rows of glowing spots, trailing tendrils, dust puffs while grazing and
/// an expanding ring when it pulses.</summary>
sealed class GrazerVisuals {
    /// <summary>
    /// Length of one simulation tick in seconds, used to turn tick differences into time.
    /// </summary>
    const double TickSeconds = 1.0 / SimConstants.SimulationTickHz;

    /// <summary>
    /// Lateral signs for the left and right rows of back spots.
    /// </summary>
    static readonly float[] Sides = { -1f, 1f };

    /// <summary>
    /// The mesh is rebuilt whenever the renderer's device differs from the one it was made on.
    /// </summary>
    GpuMesh?         _body;
    object?          _device;

    /// <summary>
    /// Filled by DrawSolid and read by DrawEffects.
    /// </summary>
    readonly List<Pose> _poses = new();

    void Ensure(Renderer renderer) {
        if (_body != null && _device == (object) renderer.Device) return;
        _body = ModelLoader.Sphere(renderer.Device, 1f, new(0.2f, 0.25f, 0.28f), segments: 32);
        _body.Specular     = 0.22f;
        _body.Gloss        = 18f;
        _device = renderer.Device;
    }

    public void DrawSolid(Renderer renderer, GameClient online, double alpha, double now) {
        _poses.Clear();
        GrazerHerdState? herd = online.Herd;
        if (herd == null) return;
        Ensure(renderer);
        // Snapshot age in seconds: ticks since the server tick, plus the interpolation fraction
        // alpha.
        float elapsed = (float) ((online.Tick - herd.ServerTick + alpha) * TickSeconds);

        foreach (GrazerInfo g in herd.Grazers) {
            // Simulation Y maps to negative world Z, and every grazer sits at a fixed height of
            // -6.
            Vector3 at    = new((float) (g.X + g.VX * elapsed), -6f, (float) -(g.Y + g.VY * elapsed));
            Vector3 vel   = new((float) g.VX, 0f, (float) -g.VY);
            // Below a speed of 0.5 (squared 0.25) the velocity direction is unreliable, so a fixed
            // heading from the seed is used instead.
            Vector3 fwd   = vel.LengthSquared() > 0.25f ? Vector3.Normalize(vel) : Heading(g.Seed);
            // Forward rotated a quarter turn in the XZ plane.
            Vector3 right = new(fwd.Z, 0f, -fwd.X);
            float size    = (float) g.Size;
            if (!renderer.InView(at, size)) continue;

            // Fleeing grazers animate about 3.5 times faster. The seed adds a phase offset of 0 to
            // 9.99 cycles so grazers do not move in step.
            float phase = (float) (now * (g.Mood == GrazerMood.Flee ? 1.6 : 0.45) + g.Seed % 1000u * 0.01);
            _poses.Add(new Pose(at, fwd, right, size, phase, g));

            // Head and tail are scaled by breathe and the body is divided by it, so they swell in
            // opposite phase.
            float breathe = 1f + 0.06f * MathF.Sin(phase * MathF.Tau);
            Vector3 tint  = Tint(g.Seed);
            Vector3 glow  = Glow(g) * 0.3f;
            // Head, body, tail, then the wide flat fin.
            Segment(renderer, at + fwd * (size * 0.24f), fwd, right, size * 0.2f, size * 0.15f * breathe, size * 0.08f, tint * 1.1f, glow);
            Segment(renderer, at, fwd, right, size * 0.3f, size * 0.21f / breathe, size * 0.12f, tint, glow * 1.6f);
            Segment(renderer, at - fwd * (size * 0.3f), fwd, right, size * 0.24f, size * 0.09f * breathe, size * 0.05f, tint * 0.85f, glow);
            Segment(renderer, at - fwd * (size * 0.02f), fwd, right, size * 0.12f,
                    size * (0.42f + 0.05f * MathF.Sin(phase * MathF.Tau)), size * 0.012f, tint * 0.7f, glow * 0.6f);
        }
    }

    void Segment(Renderer renderer, Vector3 at, Vector3 fwd, Vector3 right, float length, float width, float height,
                 Vector3 colour, Vector3 glow) {
        // Each axis row scales the unit sphere, so length, width and height are half-extents along
        // forward, right and up, and the last row places it at the given position.
        Matrix4x4 world = new(right.X * width, 0f, right.Z * width, 0f,
                              0f, height, 0f, 0f,
                              fwd.X * length, 0f, fwd.Z * length, 0f,
                              at.X, at.Y, at.Z, 1f);
        // The one shared mesh gets its colour set right before each draw.
        _body!.BaseColor = colour;
        renderer.Draw(_body, world, glow, 0f);
    }

    public void DrawEffects(FxBatch fx, GameClient online, double now) {
        if (online.Herd == null) return;

        foreach (Pose pose in _poses) {
            GrazerInfo g = pose.Info;
            Vector3 tint = Tint(g.Seed);
            // Spot colour comes from the tint and grows with fullness, from 0.35 times when empty
            // to 1.75 times when full.
            Vector4 light = new Vector4(tint.X * 2.5f + 0.4f, tint.Y * 3.5f + 0.8f, tint.Z * 4f + 1.2f, 1f)
                          * (0.35f + 1.4f * (float) g.Fullness);

            // Two rows of blinking spots along the back.
            for (int row = 0; row < 7; row++) {
                // Rows run from 0.32 down to -0.28 of the size along forward. The lateral offset
                // narrows with distance from centre, for example 0.106 at the front row and 0.166
                // at 0.02.
                float along = 0.32f - row * 0.1f;
                // Each row lags the previous one by 0.12 of a cycle, so the blink travels
                // backward.
                float blink = 0.5f + 0.5f * MathF.Sin((pose.Phase - row * 0.12f) * MathF.Tau);
                foreach (float side in Sides) {
                    Vector3 spot = pose.At + pose.Forward * (pose.Size * along)
                                 + pose.Right * (side * pose.Size * (0.17f - MathF.Abs(along) * 0.2f))
                                 + Vector3.UnitY * (pose.Size * 0.13f);
                    fx.Sprite(spot, pose.Size * 0.028f, light * (0.2f + 0.45f * blink));
                }
            }

            // Trailing tendrils.
            for (int t = 0; t < 5; t++) {
                // Five roots spread from -0.18 to 0.18 of the size across the tail.
                float offset = (t - 2) * 0.09f;
                Vector3 root = pose.At - pose.Forward * (pose.Size * 0.45f) + pose.Right * (offset * pose.Size);
                Vector3 prev = root;
                for (int k = 1; k <= 8; k++) {
                    // Sway grows linearly with the segment index, so the tips swing most.
                    float sway   = MathF.Sin(pose.Phase * MathF.Tau * 0.7f + k * 0.8f + t) * pose.Size * 0.03f * k;
                    Vector3 next = root - pose.Forward * (pose.Size * 0.11f * k) + pose.Right * sway;
                    // Fade falls from 8/9 at the first segment to 1/9 at the eighth, thinning and
                    // dimming toward the tip.
                    float fade   = 1f - k / 9f;
                    fx.Streak(prev, next, pose.Size * 0.006f * fade, pose.Size * 0.004f * fade, light * 0.12f * fade, light * 0.06f * fade);
                    prev = next;
                }
            }

            if (g.Mood == GrazerMood.Graze && g.Fullness > 0.2) {
                for (int u = 1; u <= 3; u++) {
                    // Three puffs sit 1.25, 1.6 and 1.95 sizes behind, each larger than the last.
                    fx.Puff(pose.At - pose.Forward * (pose.Size * (0.9f + 0.35f * u)), pose.Size * (0.28f + 0.08f * u),
                            new Vector3(0.05f, 0.12f, 0.12f) * (float) g.Fullness, (g.Seed % 97u) * 0.1f + u);
                }
            }

            // A PulseTick of zero means no pulse.
            if (g.PulseTick > 0) {
                float age = (float) ((online.Tick - g.PulseTick) * TickSeconds);
                if (age >= 0f && age < 1.2f) {
                    // The ring reaches 800 units over 1.2 seconds. At 0.6 s, for example, the
                    // radius is 400, the fade is 0.5 and the width is 5.
                    float radius = 800f * age / 1.2f;
                    float fade   = 1f - age / 1.2f;
                    Vector4 ring = new Vector4(0.6f, 2.4f, 3.2f, 1f) * fade;
                    for (int s = 0; s < 40; s++) {
                        float a0 = s / 40f * MathF.Tau;
                        float a1 = (s + 1) / 40f * MathF.Tau;
                        Vector3 p0 = pose.At + new Vector3(MathF.Cos(a0), 0f, MathF.Sin(a0)) * radius;
                        Vector3 p1 = pose.At + new Vector3(MathF.Cos(a1), 0f, MathF.Sin(a1)) * radius;
                        fx.Streak(p0, p1, 6f * fade + 2f, 6f * fade + 2f, ring, ring);
                    }
                }
            }

            if (g.Mood == GrazerMood.Calling)
                fx.Sprite(pose.At + Vector3.UnitY * (pose.Size * 0.15f), pose.Size * 0.45f, new Vector4(0.2f, 0.8f, 1.1f, 1f) * 0.35f);
        }
    }

    static Vector3 Glow(GrazerInfo g) {
        // Calling grazers get a fixed bright glow; all others glow more strongly as they get
        // fuller.
        if (g.Mood != GrazerMood.Calling) return new Vector3(0.05f, 0.25f, 0.3f) * (0.3f + (float) g.Fullness);
        return new Vector3(0.2f, 1.2f, 1.6f);
    }

    static Vector3 Tint(uint seed) {
        // The low byte of the seed blends between two grey-blue shades, and the next byte adds a
        // purple cast.
        float a = (seed & 255u) / 255f;
        float b = (seed >> 8 & 255u) / 255f;
        return Vector3.Lerp(new Vector3(0.24f, 0.29f, 0.33f), new Vector3(0.16f, 0.3f, 0.31f), a)
             + new Vector3(0.08f, 0f, 0.1f) * b;
    }

    static Vector3 Heading(uint seed) {
        // The seed modulo 360 gives whole degrees.
        float angle = (seed % 360u) * MathF.PI / 180f;
        return new Vector3(MathF.Cos(angle), 0f, MathF.Sin(angle));
    }

    readonly record struct Pose(Vector3 At, Vector3 Forward, Vector3 Right, float Size, float Phase, GrazerInfo Info);
}
