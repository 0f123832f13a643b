using System.Numerics;
using So.Client.Gfx;
using So.Assets;
using So.Sim;
using Vortice.Direct3D11;

namespace So.Client;

/// <summary>Per-ship live state for rendering: smoothed bank/pitch, a short trail of engine-exit positions, and a stable LED
/// strobe phase. Ships are only a few hundred so this lives in a dictionary by ship id and is pruned when ships leave the snapshot.</summary>
sealed class ShipVisuals
{
    /// <summary>
    /// 16 samples at 1/30 s span about 0.53 s, more than TrailSeconds, so a trail is normally cut
    /// by age before it runs out of samples.
    /// </summary>
    const double TrailSeconds = 0.45, TrailStep = 1.0 / 30.0;
    const int TrailSamples = 16;
    const int MaxNozzles = 8;
    /// <summary>A contrail only begins on a hull this many pixels long.</summary>
    public const float TrailPixels = 24f;

    sealed class Pose
    {
        public float Bank, Pitch, Thrust;
        public double LastSeen;
        public readonly double[] Times = new double[TrailSamples];
        // Exit positions per sample: MaxNozzles slots per entry, allocated once for the whole table.
        public readonly Vector3[] Points = new Vector3[TrailSamples * MaxNozzles];
        /// <summary>
        /// Head -1 means nothing has been recorded yet; Count never exceeds TrailSamples.
        /// </summary>
        public int Head = -1, Count;
        public int Nozzles;

        // The eased angle each movable mount is held at, as offsets from rest. Indexed by the mount's order in the model.
        public readonly float[] Aim = new float[ShipVisuals.MaxAims];

        // The model last drawn, and the one being cross-faded out of while a new level of detail takes over.
        public ShipModel? Model, From;
        public double FadeStart;
        // The last tick on which a mesh was drawn: a fade neither starts on a model never drawn, nor one interrupted for a while.
        public double DrawnAt = double.NegativeInfinity;
    }

    readonly Dictionary<uint, Pose> _poses = [];
    readonly List<uint> _stale = [];
    readonly Vector3[] _nozzles = new Vector3[MaxNozzles];
    // Two posed chains of the aims: the level being drawn, and the one fading out.
    public const int MaxAims = 24;
    const float YawRate = 2.6f, PitchRate = 1.6f;
    /// <summary>
    /// These hold only the chains of the ship drawn most recently.
    /// </summary>
    readonly Matrix4x4[] _aimPose = new Matrix4x4[MaxAims], _fromAimPose = new Matrix4x4[MaxAims];

    public const float LedMetres = 0.14f;
    public const float LedMinPixels = 1.1f;
    public const float NavLedGain = 2.4f;
    public const float StrobeLedGain = 3.2f;
    public const float StrobeLedBoost = 0.8f;
    public const float PortLedGain = 1.6f;

    public bool Crossfade { get; set; } = true;

    /// <summary>Level of detail: which ships keep a cross-fade, plume, trail and lights; <c>null</c> for every one.</summary>
    public CrowdBudget? Budget { get; set; }
    int _fadingBefore, _fadesStarted;
    /// <summary>
    /// NaN compares unequal to every tick, so the first call always resets the counts.
    /// </summary>
    double _countedAt = double.NaN;
    /// <summary>Meshes drawn blended between two levels of detail last frame.</summary>
    public int ShipsFading { get; private set; }
    /// <summary>Ship meshes drawn last frame and in view.</summary>
    public int ShipsDrawn { get; private set; }

    public Vector3 EngineColour { get; set; } = new(0.35f, 0.65f, 1.6f);

    /// <summary>The eased aim angle of each movable mount on a ship; empty for a ship not drawn yet.</summary>
    public ReadOnlySpan<float> AimOf(uint id) => _poses.TryGetValue(id, out var p) ? p.Aim : ReadOnlySpan<float>.Empty;

    /// <summary>Draws a ship from its model meshes. <paramref name="tintDamage"/>: rgb albedo tint (health) + a = damage flash.
    /// <paramref name="still"/>: the ship rests level, with no bank or pitch.
    /// <paramref name="aimAt"/>: where the ship's movable mounts are being aimed this frame, in world space.</summary>
    public Matrix4x4 Draw(
        Renderer renderer, ShipModel model, uint id, Vec2 position, double headingRad, double turnRate, bool thrusting, double now, double frameDt,
        bool still = false, Vector4? tintDamage = null, Vec2? aimAt = null, float scale = 1f)
        => Draw(renderer, model, id, position, headingRad, turnRate, thrusting ? 1f : 0f, now, frameDt, still, tintDamage, aimAt, scale);

    /// <summary>How far a ship may be out from under the pointer and still be picked: half its scaled long axis, or ten metres,
    /// whichever is more.</summary>
    public const double MinPickMetres = 10d;
    /// <summary>
    /// A 30 m hull 12 m wide at scale 1 picks within 15 m; a 12 m hull falls back to the 10 m
    /// floor.
    /// </summary>
    public static double PickRadius(double length, double width, float scale) => Math.Max(MinPickMetres, 0.5 * Math.Max(length, width) * scale);

    /// <summary>How high above the plane the ship <paramref name="id"/> hovers at <paramref name="now"/>: a slow drift about its own
    /// hold, in both directions. The phase comes out of its id, so a ship keeps its own rhythm for the whole time it is watched.</summary>
    public static float Lift(uint id, double now, bool craft)
    {
        // Multiplicative hash of the id, so two adjacent ids start nowhere near alike.
        double unit = (id * 2654435761u >> 16) / 65536.0;
        double phase = unit * 2 * Math.PI;
        // Craft cycle every 7 to 11 s and other ships every 13 to 19 s. The two sines together
        // reach at most 1.35 times the height: ±18.9 for craft.
        double period = craft ? 7 + id % 5 : 13 + id % 7;
        double height = craft ? 14 : 6;
        return (float)
        (
            height * Math.Sin(2 * Math.PI * now / period + phase)
            // A smaller, slower swell at twice the phase, so the sum doesn't repeat as one plain sine.
            + height * 0.35 * Math.Sin(2 * Math.PI * now / (period * 2.7) + 2 * phase)
        );
    }

    /// <summary>Nozzle exhaust + light positions are world-space alongside the model and drawn via the renderer's Fx batch.</summary>
    public Matrix4x4 Draw(
        Renderer renderer, ShipModel model, uint id, Vec2 position, double headingRad, double turnRate, float thrustLevel, double now, double frameDt,
        bool still = false, Vector4? tintDamage = null, Vec2? aimAt = null, float scale = 1f,
        float lift = 0f, ShipMark mark = default, ShipLights lights = default, ShipMarkings? markings = null, Matrix4x4? lean = null, bool cold = false)
    {
        // The per-frame counts start over on the first ship drawn at a new tick.
        if (now != _countedAt)
        {
            // Keeps last frame's fading count; the budget is checked against it because
            // ShipsFading restarts at zero here.
            _fadingBefore = ShipsFading;
            _fadesStarted = 0;
            ShipsDrawn = 0;
            ShipsFading = 0;
            _countedAt = now;
        }

        if (!_poses.TryGetValue(id, out var p)) _poses[id] = p = new Pose();
        p.LastSeen = now;

        // A still ship holds its rest attitude: only the thrust cycle (flicker, exhaust) still animates.
        var thrust = Math.Clamp(thrustLevel, 0, 1);
        // Bank is 0.17 rad per rad/s of turn, capped at ±0.62 rad; a turn of 2 rad/s banks 0.34,
        // and anything past about 3.65 hits the cap.
        float targetBank = still ? 0f : (float)Math.Clamp(turnRate * 0.17, -0.62, 0.62);
        float targetPitch = still ? 0f : 0.075f * thrust;      // a faint nose-down as it accelerates
        // Frame-rate independent easing: k = 1 - e^(-5·dt), about 0.080 at 60 fps. A zero or
        // negative dt snaps straight to the target.
        float k = frameDt <= 0 ? 1f : 1 - (float)Math.Exp(-frameDt * 5);
        p.Bank += (targetBank - p.Bank) * k;
        p.Pitch += (targetPitch - p.Pitch) * k;
        // Rising thrust eases at rate 14 and falling thrust at rate 8: about 0.21 and 0.125 of the
        // gap per frame at 60 fps.
        float kt = frameDt <= 0 ? 1f : 1 - (float)Math.Exp(-frameDt * (thrust > p.Thrust ? 14 : 8));
        p.Thrust += (thrust - p.Thrust) * kt;               // exhaust brightens/grows quickly, decays a little slower

        // Scale applies before world rotation, so bounds, nozzles, mounts and the rendered mesh all share the same scaled model space.
        var modelXform = (scale == 1f ? Matrix4x4.Identity : Matrix4x4.CreateScale(scale))
            * Matrix4x4.CreateRotationZ(p.Bank) * Matrix4x4.CreateRotationX(p.Pitch) * Matrix4x4.CreateRotationY((float)headingRad);
        // Sim Y maps to -Z and lift is the height; lean goes between the ship's own rotation and
        // the translation.
        var world = modelXform * (lean ?? Matrix4x4.Identity) * Matrix4x4.CreateTranslation((float)position.X, lift, (float)(-position.Y));

        // At most MaxNozzles exits get glow and trails; any more are ignored.
        int nz = Math.Min(model.Nozzles.Length, MaxNozzles);
        // The same offset time drives light positions and mesh timelines, so ships that are
        // otherwise in sync do not animate together.
        double animTime = now + AnimOffset(id);
        for (int i = 0; i < nz; i++)
        {
            // Nozzles are placed through LightAt at this ship's offset time, so a nozzle on an
            // animated part follows it.
            var local = model.LightAt(model.Nozzles[i], animTime);
            _nozzles[i] = Vector3.Transform(local, world);
        }

        // Reset history if nozzle count changes (e.g. variant edit live)
        if (p.Nozzles != nz) { p.Nozzles = nz; p.Count = 0; }
        // A new sample is taken on the first call, once TrailStep has passed, or when the clock
        // has gone back; without that last test a rewound clock would never pass the step test and
        // the trail would freeze. Count == 0 short-circuits, so Times[-1] is never read while Head
        // is still -1.
        if (p.Count == 0 || (now - p.Times[p.Head] >= TrailStep) || now < p.Times[p.Head])
        {
            p.Head = (p.Head + 1) % TrailSamples;
            p.Count = Math.Min(p.Count + 1, TrailSamples);
            p.Times[p.Head] = now;
            // Only the first nz slots of the entry are written; slots past nz keep old values and
            // are never read, since the trail loop stops at nz.
            _nozzles.AsSpan(0, nz).CopyTo(p.Points.AsSpan(p.Head * MaxNozzles));
        }

        // Frustum cull
        float drawLen = MathF.Max(model.Length, model.Width) * 0.75f * scale + 2f;
        // The cull comes after the trail is sampled, so history keeps up while the ship is off
        // screen, and the world matrix is returned either way.
        if (!renderer.InView(new Vector3((float)position.X, lift, (float)(-position.Y)), drawLen)) return world;

        ShipsDrawn++;

        var tint = tintDamage ?? new Vector4(1, 1, 1, 0);

        // A per-id offset in seconds, so strobes of different ships fall out of step.
        float strobePhase = (float)id * 0.37f;

        // Each movable mount turns by the same eased angle no matter what mesh rides it, so the
        // chain is built here once and read back by every mesh drawn with it.
        var aims = model.Aims;
        // _aimPose is shared by every ship, so this ship's chain has to be built here, after the
        // cull and before DrawLevel and DrawOverlay read it. A ship out of view does not ease its
        // mounts.
        if (aims.Length > 0) Aim(p, aims, world, aimAt, (float)frameDt);

        // A change of model starts a cross-fade from the previous level of detail, if that one was drawn only just now.
        if (p.Model != model)
        {
            // A fade starts only if the old model was drawn within the last 0.1 s and not later
            // than now, so a clock that has gone back or a ship long out of view switches at once.
            var animCrossfade = p.Model != null && frameDt > 0 && now >= p.DrawnAt && now - p.DrawnAt <= 0.1;
            // The budget sees last frame's fading count plus the fades started so far this frame,
            // so the cap is not reset to zero on each new tick.
            p.From = Crossfade && animCrossfade && p.Model!.Fades && model.Fades && (Budget?.Fades(id, _fadingBefore + _fadesStarted) ?? true) ? p.Model : null;
            if (p.From != null) _fadesStarted++;
            p.FadeStart = now;
            p.Model = model;
        }
        p.DrawnAt = now;
        // (progress, facing) of the dissolve: the outgoing level draws with facing -1, the new one with +1, so the two masks complement.
        var blend = Vector2.Zero;

        // The prior level, faded out through the mask over a quarter second.
        if (p.From is { } from)
        {
            // Progress runs over 0.25 s, so 0.1 s in gives 0.4. The fade ends at 1, on a negative
            // value from a rewound clock, or when dt is zero or negative.
            var progress = (float)((now - p.FadeStart) / 0.25);
            if (progress >= 1 || progress < 0 || frameDt <= 0) p.From = null;
            else
            {
                blend = new(progress, 1);
                // The outgoing level is drawn first with facing -1, and the new level is drawn
                // after it with +1.
                DrawLevel(renderer, from, p, in world, tint, strobePhase, animTime, fade: new(progress, -1), mark, id, current: false, lights.Look);
                ShipsFading++;
            }
        }
        DrawLevel(renderer, model, p, in world, tint, strobePhase, animTime, blend, mark, id, current: true, lights.Look);
        if (markings != null && model.Decals.Count > 0 && model.Tier == ShipTier.Mesh && renderer.HasMarkingAtlas)
        {
            var hullPixels = model.Length * scale * renderer.PixelsPerMetre;
            if (ShipMarkings.Fade(hullPixels) > 0)
                foreach (var decal in model.Decals)
                    if (markings.Constants(decal.Box, hullPixels) is { } decalConstants)
                        foreach (var mesh in decal.Meshes) renderer.DrawDecal(mesh, in world, tint, decalConstants, blend, lights.Look);
        }
        if (lights.Overlay is { } hullOverlay && model.Tier == ShipTier.Mesh)
            DrawOverlay(renderer, model, in world, tint, animTime, blend, OverlayLooks.ForHull(hullOverlay, markings?.Kills ?? 0));

        // Icons get no engine or light effects, but their trail history above is still kept.
        if (model.Tier == ShipTier.Icon) return world;

        // Hull length on screen (pixels): a trail and a plume only on a hull big enough to carry them.
        float shipLenPx = model.Length * scale * renderer.PixelsPerMetre;

        // The jet hangs off the nozzle, pushed a little way out along the ship's aft axis.
        var nozzleRadius = model.NozzleRadius * scale;
        // Normalized because world carries the scale.
        var aft = Vector3.Normalize(Vector3.TransformNormal(Vector3.UnitZ, world));
        // Cold engines show no glow at the nozzles.
        var thrustGlow = cold ? 0f : 0.25f + 0.75f * p.Thrust;

        var fx = renderer.Fx;
        // Built once, so every nozzle and the trail share the same colours.
        var engine = lights.Engine ?? model.EngineColour ?? EngineColour;
        var trailColour = lights.Trail ?? engine;
        var trailBrightness = lights.Trail == null ? 0.55f : StrobeLedBoost;
        // The reactor's own throb under the exhaust, each ship keeping its own phase.
        var reactor = 0.92f + 0.08f * MathF.Sin((float)(now * 61.0 + id * 1.7));
        // Only a hull large enough on screen gets a plume or trail, and the budget may drop either, or the lights, per ship.
        bool art = shipLenPx >= TrailPixels;
        bool plume = art && (Budget?.Plumes(id) ?? true);
        bool drawTrail = art && (Budget?.Trails(id) ?? true);
        bool nearby = Budget?.Lights(id) ?? true;
        for (int i = 0; i < nz; i++)
        {
            // Small push along the jet.
            var pNow = _nozzles[i] + aft * nozzleRadius * 0.3f;

            // Glowing flame point + outer haze (3D billboards).
            fx.Sprite(pNow, nozzleRadius * (0.55f + 0.25f * thrustGlow),
                new Vector4(engine * 2.5f + new Vector3(2.2f), 1f) * thrustGlow * reactor);
            fx.Sprite(pNow, nozzleRadius * (1.3f + 0.7f * thrustGlow), new Vector4(engine * 1.3f, 1f) * thrustGlow);
            fx.Sprite(pNow, nozzleRadius * (2.4f + 1.4f * thrustGlow), new Vector4(engine, 0.2f) * thrustGlow);

            // Below 2% thrust no plume is drawn at all.
            if (plume && p.Thrust > 0.02f)
            {
                // An outer streak and a hotter, shorter core, both growing with thrust and throbbing with the reactor.
                var width = MathF.Max(nozzleRadius * 1f, model.Length * 0.04f);
                var plumeLength = model.Length * (0.22f + 0.38f * p.Thrust) * reactor;
                fx.Streak(pNow, pNow + aft * plumeLength, width, width * 0.35f,
                    new Vector4(engine * 1.5f, 1f) * p.Thrust, new Vector4(engine * 0.6f, 0f));
                fx.Streak(pNow, pNow + aft * plumeLength * 0.45f, width * 0.32f, width * 0.12f,
                    new Vector4(engine * 1.8f + new Vector3(0.5f), 1f) * p.Thrust, new Vector4(engine, 0f));
            }

            if (drawTrail)
            {
                // Brightness tapers down the trail so the tail-off is clearly visible
                var trailLen = model.Length * 2.2f;
                float traveled = 0f;
                var prevPt = _nozzles[i];
                double prevT = now;
                for (int s = 0; s < p.Count && traveled < trailLen; s++)
                {
                    // Walks the ring from newest to oldest; adding TrailSamples keeps the index
                    // non-negative. With Head 2 and s 5 this gives (2 - 5 + 16) % 16 = 13.
                    int gi = (p.Head - s + TrailSamples) % TrailSamples;
                    double t = p.Times[gi];
                    // Samples older than TrailSeconds end the trail even if the ring holds more.
                    if (now - t > TrailSeconds) break;
                    var pt = p.Points[gi * MaxNozzles + i];
                    float dist = Vector3.Distance(prevPt, pt);
                    // A zero-length step is skipped without moving prevPt, which also keeps the
                    // clip below from dividing by zero. The newest sample usually sits on the
                    // current exit point, so it is skipped.
                    if (dist < 1e-4f) continue;
                    // The last segment is cut so the trail ends exactly at trailLen. With trailLen
                    // 22, traveled 20 and dist 5, the point lands 2/5 of the way along and dist
                    // becomes 2.
                    if (traveled + dist > trailLen)
                    {
                        pt = prevPt + (pt - prevPt) * ((trailLen - traveled) / dist);
                        dist = trailLen - traveled;
                    }
                    // Fades with distance along the trail and with the sample's age, widening toward the tail,
                    // and scaled by how hard the engine burns now.
                    float bw = 1f - traveled / trailLen, be = 1f - (traveled + dist) / trailLen;
                    // prevT starts at now, so the first segment starts fully lit.
                    float aw = 1f - (float)((now - prevT) / TrailSeconds), ae = 1f - (float)((now - t) / TrailSeconds);
                    float lit = 0.25f + 0.75f * p.Thrust;
                    fx.Streak(prevPt, pt, nozzleRadius * (1.1f + 0.9f * (1f - bw)), nozzleRadius * (1.1f + 0.9f * (1f - be)),
                        new Vector4(trailColour, bw * bw * aw * trailBrightness * lit), new Vector4(trailColour, be * be * ae * trailBrightness * lit));
                    traveled += dist;
                    prevPt = pt;
                    prevT = t;
                }
            }
        }

        // A ship the budget keeps no lights for still gets its glow, plume and trail, but no LEDs.
        if (!nearby) return world;

        // Emitter ports glow in the ship's weapon colour, pulsing slowly.
        if (model.EmitterPorts.Count > 0)
        {
            var colour = PortGlow(model, lights.Beam);
            var pulse = 0.75f + 0.25f * MathF.Sin((float)(now * 1.7 + id * 0.9));
            // Sized as the hull's own scale would have them, with the same pixel floor as the nav lights.
            var glow = Led(renderer.PixelsPerMetre / MathF.Max(scale, 0.001f)) * scale;
            foreach (var local in model.EmitterPorts) LedSprite(fx, Vector3.Transform(local, world), glow, colour * (PortLedGain * pulse));
        }

        // LED nav lights in world space with strobe flicker — held at a constant world size, never below a minimum on screen.
        var led = Led(renderer.PixelsPerMetre);
        var strobeOn = StrobeOn(now + strobePhase);
        var strobePulse = strobeOn ? 1f : 0f;
        Vector3 P(Vector3 m) => Vector3.Transform(m, world);
        foreach (var m in model.PortLights) LedSprite(fx, P(model.LightAt(m, animTime)), led, new Vector3(1f, 0.04f, 0.02f) * (NavLedGain + strobePulse * StrobeLedBoost));
        foreach (var m in model.StarboardLights) LedSprite(fx, P(model.LightAt(m, animTime)), led, new Vector3(0.02f, 1f, 0.05f) * (NavLedGain + strobePulse * StrobeLedBoost));
        if (strobeOn)
            // A lamp colour of its own takes over the strobes; without one they flash cool white.
            foreach (var m in model.StrobeLights)
                LedSprite(fx, P(model.LightAt(m, animTime)), led, lights.Lamp is { } lamp ? lamp * StrobeLedGain : new Vector3(1f, 1f, LedMinPixels) * StrobeLedGain);
        if (lights.Lamp is { } color)
        {
            // The lamp sits on the first strobe if there is one, otherwise above the hull.
            var at = model.StrobeLights.Length > 0 ? model.LightAt(model.StrobeLights[0], animTime) : LampPoint(model);
            var wink = 0.9f + 0.1f * MathF.Sin((float)(now * 1.1 + id * 0.7));
            LedSprite(fx, P(at), led * 1.2f, color * (NavLedGain * wink));
        }

        return world;
    }

    /// <summary>Draws one level's meshes with their animation chains, each aim part evaluated from <paramref name="pose"/>. With
    /// <paramref name="current"/> off the chain is the old level's eased pose, rebuilt here, so the two drawn over one another move as
    /// one and neither snaps back to its bind while it fades out.</summary>
    void DrawLevel(
        Renderer renderer, ShipModel model, Pose pose, in Matrix4x4 world, Vector4 tint, float strobePhase,
        double animTime, Vector2 fade, ShipMark mark, uint id, bool current, float light = 0)
    {
        if (model.Tier == ShipTier.Impostor)
        {
            renderer.DrawImpostor(model.Impostor, in world, tint, fade);
            return;
        }
        if (model.Tier == ShipTier.Icon)
        {
            renderer.DrawIcon(in world, model.Impostor, IconMarks.ClassOf(model.Length), mark, id, fade);
            return;
        }
        var aims = model.Aims;
        var chain = current ? _aimPose : _fromAimPose;
        // Only the fading level is rebuilt here; the current chain was already built by Aim this
        // frame.
        if (!current) PoseAims(pose, aims);
        foreach (var g in model.Meshes)
        {
            if (g.Ship == null) renderer.Draw(g, world, strobePhase: strobePhase);
            else
            {
                var wc = world;
                if (g.Anim is { } anim)
                {
                    // An aim part turns through the chain, under whatever timeline part carries it; any other part plays its own timeline.
                    int k = anim.IsAim ? Array.IndexOf(aims, anim) : -1;
                    // Row-vector order: the mount's turn, then any timeline ancestor's motion,
                    // then the world.
                    wc = (k < 0 ? anim.Evaluate(animTime) : chain[k] * RideOf(anim, animTime)) * world;
                }
                renderer.DrawShip(g, in wc, tint, strobePhase, fade, light);
            }
        }
    }

    /// <summary>Surface overlay pass over the lit hull, drawn in ship space so the pattern is a field on the hull,
    /// tinted like the hull itself.</summary>
    void DrawOverlay(Renderer renderer, ShipModel model, in Matrix4x4 world, Vector4 tint, double animTime, Vector2 fade, OverlayLook look)
    {
        // A world that cannot be inverted gets no overlay.
        if (!Matrix4x4.Invert(world, out var toShip)) return;
        var shader = renderer.OverlayMap(look);
        // Row-major packing matches HLSL mul(v, ToShip). Ship-space position then drives the
        // tiling phase, so the pattern is a field on the hull (not a square world billboard over it).
        var constants = new OverlayConstants
        {
            ToShip = toShip,
            Params = new Vector4(OverlayLooks.TileFor(look, model.Length), look.Strength, look.Roughness, look.Recess),
            Extra = new(look.Metal, 1f, 0, 0),
        };
        var aims = model.Aims;
        foreach (var g in model.Meshes)
        {
            // Only ship meshes that are not Field meshes get the overlay.
            if (g.Ship == null || g.Field) continue;
            var wc = world;
            if (g.Anim is { } anim)
            {
                // Same chain as the lit pass, so a battery's overlay turns with it.
                int k = anim.IsAim ? Array.IndexOf(aims, anim) : -1;
                wc = (k < 0 ? anim.Evaluate(animTime) : _aimPose[k] * RideOf(anim, animTime)) * world;
            }
            renderer.DrawOverlay(g, in wc, tint, shader, in constants, fade);
        }
    }

    /// <summary>Rebuilds the fading level's chain from this pose's eased angles: each aim turned about its own pivot and carried on its
    /// parent's. A parent comes before its part in the list, so it is already posed when its part is.</summary>
    void PoseAims(Pose pose, PartAnim[] aims)
    {
        for (int k = 0; k < aims.Length; k++)
        {
            var part = aims[k];
            int p = part.Parent != null ? Array.IndexOf(aims, part.Parent) : -1;
            // A parent must be posed earlier in the list; if it is not, the part is posed as if it
            // had no parent, so this never reads a slot not yet written this frame.
            var carried = p >= 0 && p < k ? _fromAimPose[p] : Matrix4x4.Identity;
            // Pose.Aim and the two chains hold MaxAims entries, so a model may not have more aim
            // parts than that.
            _fromAimPose[k] = part.Turn(pose.Aim[k]) * carried;
        }
    }

    /// <summary>The motion a mesh rides if it hangs under a timeline part: the nearest non-aim ancestor's evaluated pose.
    /// Identity if no timeline part sits above it.</summary>
    internal static Matrix4x4 RideOf(PartAnim part, double animTime)
    {
        for (var a = part.Parent; a != null; a = a.Parent)
            if (!a.IsAim) return a.Evaluate(animTime);
        return Matrix4x4.Identity;
    }

    /// <summary>Eases every aim part on this pose's ship toward <paramref name="aimAt"/>, stepping through the mounts above it
    /// already posed, at a limited turn rate. <paramref name="aimAt"/> is the world-space point aimed at; without it the mounts
    /// return to rest.</summary>
    void Aim(Pose pose, PartAnim[] aims, in Matrix4x4 world, Vec2? aimAt, float dt)
    {
        var inv = Matrix4x4.Identity;
        // If world cannot be inverted, the mounts ease back to rest as if nothing were aimed at.
        bool aimable = aimAt.HasValue && Matrix4x4.Invert(world, out inv);
        // The aim point lies on the plane at height zero, with sim Y mapped to -Z, like the ship's
        // translation.
        var aimLocal = aimable ? Vector3.Transform(new Vector3((float)aimAt!.Value.X, 0, (float)-aimAt.Value.Y), inv) : Vector3.Zero;
        for (int i = 0; i < aims.Length; i++)
        {
            var part = aims[i];
            int p = part.Parent != null ? Array.IndexOf(aims, part.Parent) : -1;
            var carried = p >= 0 && p < i ? _aimPose[p] : Matrix4x4.Identity;
            float target = 0f;
            if (aimable) target = part.AimAngle(aimLocal, Vector3.Transform(part.Pivot, carried),
                Vector3.TransformNormal(part.Axis, carried), Vector3.TransformNormal(part.Forward, carried));

            float angle = pose.Aim[i];
            float delta = target - angle;
            // An infinite Max marks an unlimited azimuth. The remainder folds delta into [-π, π],
            // so a target of 3.0 from an angle of -3.0 turns by about -0.28 rather than +6.0.
            if (float.IsInfinity(part.Max)) delta = MathF.IEEERemainder(delta, 2 * MathF.PI);  // an azimuth takes the short way round
            // Turn rates are in rad/s: a yaw mount turns at most 2.6 · 1/60 ≈ 0.043 rad in a 60
            // fps frame.
            float rate = (part.Kind == PartAnimKind.AimYaw ? YawRate : PitchRate) * dt;
            // A zero or negative dt puts the mount straight onto its target.
            angle = dt <= 0 ? target : angle + Math.Clamp(delta, -rate, rate);
            // Keeps an azimuth wrapped, so it never grows without bound over many turns.
            if (float.IsInfinity(part.Max)) angle = MathF.IEEERemainder(angle, 2 * MathF.PI);
            pose.Aim[i] = angle;
            _aimPose[i] = part.Turn(angle) * carried;
        }
    }

    /// <summary>Drops ships not seen for a few seconds (left the snapshot) and their Fx state.</summary>
    public void Prune(double now)
    {
        _stale.Clear();
        foreach (var (id, p) in _poses)
            if (now - p.LastSeen > 2.0) _stale.Add(id);
        // Removals go through _stale because the dictionary cannot change while it is enumerated;
        // the list is reused so pruning allocates nothing.
        foreach (var id in _stale) _poses.Remove(id);
    }

    /// <summary>Stable per-ship animation phase, so synced ships don't strobe together.</summary>
    public static double AnimOffset(uint id) => ((id * 2654435769u) >> 8) / (double)0x1000000 * 600.0;

    /// <summary>A faction's hull tint over the model's albedo: neutral white, or a slightly darker, warmer cast for pirates.</summary>
    public static Vector4 FactionTint(string faction) => faction == "pirate"
        ? new Vector4(0.96f, 0.92f, 0.88f, 0f)
        : new Vector4(1f, 1f, 1f, 0f);

    /// <summary>The glow of an emitter port: the laser turret look of the people the model's family belongs to,
    /// tinted by <paramref name="beam"/> when one is given.</summary>
    internal static Vector3 PortGlow(ShipModel model, Vector3? beam = null)
    {
        var people = WeaponLooks.PeopleOfFaction(ModuleKits.FamilyOf(model.ArtName));
        return WeaponLooks.Tinted(WeaponLooks.For("laser_turret", 1, people.GetValueOrDefault()), beam).Glow;
    }

    /// <summary>An LED nav light's world radius: held at <see cref="LedMetres"/>, never below <see cref="LedMinPixels"/>
    /// screen pixels however far out the camera is.</summary>
    public static float Led(float pixelsPerMetre) => MathF.Max(LedMetres, LedMinPixels / MathF.Max(pixelsPerMetre, 1e-4f));

    /// <summary>One LED: a bright dot and a dimmer glow round it.</summary>
    internal static void LedSprite(FxBatch fx, Vector3 at, float radius, Vector3 colour)
    {
        fx.Sprite(at, radius, new Vector4(colour, 1));
        fx.Sprite(at, radius * 2.2f, new Vector4(colour * 0.25f, 0.25f));
    }

    /// <summary>Where a ship's lamp hangs when it has no strobe position: just above the highest point of its meshes,
    /// a little aft of the origin.</summary>
    internal static Vector3 LampPoint(ShipModel model)
    {
        float top = 0;
        // top starts at 0, so the lamp never sits lower than 0.2 above the model origin.
        foreach (var g in model.Meshes) { top = MathF.Max(top, g.BoundsMax.Y); }
        return new(0, top + 0.2f, -model.Length * 0.1f);
    }

    /// <summary>A double-flash strobe on a 1.4 second cycle; always off for a user who asked for reduced flashing.</summary>
    public static bool StrobeOn(double t)
        => !So.UI.Access.ReduceFlashing && t % 1.4 is < 0.08 or (> 0.2 and < 0.26);
}
