using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using So.ClientCore;
using So.Contracts;
using So.Sim;
using So.Sim.Creatures;
using Catalogue = So.Client.ShipCatalogue;
using Gfx = So.Client.Gfx;

namespace So.Client;

// the wildlife in this patch on screen: every beast is drawn with a catalogue
// ship model, at its own extrapolated position and facing.
internal sealed class FaunaVisuals
{
    // id base for the shared per-id model cache, kept apart from the ship ids;
    // each fauna owns 64 ids from here (one per swarm body).
    private const uint DrawIdBase = 0xFA000000;
    /// <summary>
    /// Must stay at or below 64, the ids each fauna owns. Above that, bodies would take the next
    /// fauna's ids.
    /// </summary>
    private const int SwarmBodies = 40;

    // a mimic has no species of its own: its body is this ship's hull, or failing
    // that the first proper ship of the catalogue.
    private const string MimicFace = "sol_25_freighter";

    // its own extrapolated position: its state arrives on the fauna tick, so it
    // moves on from there at its last velocity.
    private static Vec2 Present(GameClient online, FaunaInfo f, double alpha)
    {
        // Whole ticks since the fauna's update, plus the frame fraction, converted to seconds. A
        // fauna tick 3 behind with alpha 0.5 moves on by 3.5 ticks' worth of its velocity.
        var seconds = (online.Tick - online.FaunaTickOf(f.Id) + alpha) / SimConstants.SimulationTickHz;
        return new Vec2(f.X + f.VX * seconds, f.Y + f.VY * seconds);
    }

    internal static CatalogueShip ArtFor(Catalogue catalogue, FaunaInfo f)
    {
        var fauna = f.Species.Length > 0 ? FaunaCatalog.FindAny(f.Species) : null;
        if (fauna is null)
        {
            // Null makes the callers skip the beast.
            if (!f.Mimic) return null;
            // May still be null when the catalogue has no entry outside starter and craft.
            return catalogue.Named(MimicFace) ?? catalogue.All.FirstOrDefault(c => c.Faction is not ("starter" or "craft"));
        }

        return catalogue.Named(fauna.Model) ?? catalogue.Named(fauna.StandIn);
    }

    public static IEnumerable<FocusTarget> Targets(GameClient online, double alpha)
    {
        // a dead body has nothing left to lock on to.
        return online.Fauna.Where(f => f.State != FaunaStateCode.Dead).Select(f =>
            new FocusTarget(GameClient.FaunaName(f), Present(online, f, alpha),
                Math.Max(20, f.Kind == FaunaKindCode.Formation ? f.Reach : f.Size * 0.5), FocusKind.Fauna, f.Id));
    }

    private readonly List<Shown> _shown = new();

    private readonly record struct Shown(FaunaInfo Info, Vec2 At, Vec2 Facing);

    // the tint every beast is painted with; its W carries the damage taken.
    private static readonly Vector4 Dark = new(0.32f, 0.3f, 0.34f, 0f);

    // what this patch's beasts bring to the solid pass: a model lookup and how
    // to paint it is all there is to a kind.
    public void DrawSolid(
        Gfx.Renderer renderer,
        Catalogue catalogue,
        ShipVisuals visuals,
        GameClient online,
        double alpha,
        double now,
        double frameTime,
        double pixelsPerMetre)
    {
        // DrawEffects reads _shown, so it must run after DrawSolid in the same frame. Lamps and
        // dead beasts are added before the skips so their effects still draw.
        _shown.Clear();
        foreach (var f in online.Fauna)
        {
            var at = Present(online, f, alpha);
            var facing = new Vec2(Math.Cos(f.Facing), Math.Sin(f.Facing));
            _shown.Add(new(f, at, facing));
            if (f.Lamp) continue; // a lamp is only light (DrawEffects), not a hull
            // A dead anchor keeps its hull. Other dead kinds vanish.
            if (f.State == FaunaStateCode.Dead && f.Kind != FaunaKindCode.Anchor) continue;

            var art = ArtFor(catalogue, f);
            if (art is null) continue;

            // Facing (1, 0) gives yaw -π/2.
            var yaw = Math.Atan2(-facing.X, facing.Y);
            if (f.Kind == FaunaKindCode.Formation)
            {
                // a swarm has no body of its own: it is a number of small bodies
                // circling inside its reach.
                int bodies = Math.Min(SwarmBodies, Math.Max(1, f.Members / 5));
                for (var n = 0; n < bodies; n++)
                {
                    // The seed sets each swarm's starting angle. n % 3 spins the bodies at 0.2,
                    // 0.25 or 0.3 rad/s.
                    var angle = f.Seed % 997 * 0.01 + n * 2.399963 + now * (0.2 + 0.05 * (n % 3));
                    // The square root spaces bodies evenly by area. With 4 bodies, body 0 sits at
                    // 0.354 of the reach.
                    var radius = f.Reach * Math.Sqrt((n + 0.5) / bodies);
                    var at_n = at + new Vec2(Math.Cos(angle), Math.Sin(angle)) * radius;
                    var model_n = catalogue.Model(renderer, art, pixelsPerMetre, DrawIdBase + f.Id * 64 + (uint)n);
                    // break, not continue: one missing model stops the rest of this swarm's
                    // bodies.
                    if (model_n is null || model_n.Length <= 0) break;

                    visuals.Draw(
                        renderer,
                        model_n,
                        DrawIdBase + f.Id * 64 + (uint)n,
                        at_n,
                        angle + Math.PI / 2,
                        0,
                        0f,
                        now,
                        frameTime,
                        true,
                        Dark,
                        null,
                        (float)(f.Size / model_n.Length));
                }
                continue;
            }

            var model = catalogue.Model(renderer, art, pixelsPerMetre, DrawIdBase + f.Id * 64);
            if (model is null || model.Length <= 0) continue;

            // A mimic skips the tint, damage and attack glow below.
            if (f.Mimic)
            {
                // the hull it impersonates, untinted and at its own size
                visuals.Draw(renderer, model, DrawIdBase + f.Id * 64, at, yaw, 0, 0, now, frameTime, true);
                continue;
            }

            // Health is clamped to 0-1, so burst runs from 0 at full health to 1. Health 0.25
            // gives 0.75.
            var burst = 1 - Math.Clamp(f.Health, 0, 1); // what the hits have cost it
            var engaged = f.State == FaunaStateCode.Attack ? 1f : 0f;
            // A clinging beast is drawn with no attack value and with the lift, unlike the general
            // draw below.
            if (f.Species.Length > 0 && FaunaCatalog.FindAny(f.Species)?.Cling is not null)
            {
                // a clinging beast sits lifted off what it clings to
                var lift = ClingLift(f.Size);
                visuals.Draw(
                    renderer,
                    model,
                    DrawIdBase + f.Id * 64,
                    at,
                    yaw,
                    0,
                    0f,
                    now,
                    frameTime,
                    true,
                    Dark with { W = (float)burst },
                    null,
                    (float)(f.Size / model.Length),
                    lift);
                continue;
            }

            visuals.Draw(
                renderer,
                model,
                DrawIdBase + f.Id * 64,
                at,
                yaw,
                0,
                engaged,
                now,
                frameTime,
                true,
                Dark with { W = (float)burst },
                null,
                (float)(f.Size / model.Length));
        }
    }

    // how far a clinging beast stands off what it clings to, in proportion to its size.
    internal static float ClingLift(double size) => (float)(size * 0.45);

    // the lights of a clinging beast: a ring of small flickering specks, and
    // when it is open a bright core with a wide glow above it.
    internal static void ClingLight(Gfx.FxBatch fx, Vector3 at, float size, bool open, double now, uint seed)
    {
        // ClingLift is shared with DrawSolid so the lights stay on the lifted model.
        at += Vector3.UnitY * ClingLift(size); // the lights stand off with the model
        // Flicker swings between 0.5 and 1.0. The seed offsets its phase per beast.
        var flicker = 0.75f + 0.25f * MathF.Sin((float)now * 7.3f + seed % 100 * 0.1f);
        for (var i = 0; i < 5; ++i)
        {
            var angle = seed % 360 * 0.0174f + i * 1.257f;
            var radius = size * 0.22f;
            var at_i = at + new Vector3(MathF.Cos(angle) * radius, 6, MathF.Sin(angle) * radius);
            fx.Sprite(at_i, open ? size * 0.11f : size * 0.05f, new Vector4(0.9f, 1.9f, 0.5f, 1f) * (open ? flicker * 0.8f : 0.22f));
        }

        if (!open) return;

        fx.Sprite(at + Vector3.UnitY * 7, size * 0.2f, new Vector4(1.4f, 2.8f, 0.7f, 1f) * flicker);
        fx.Sprite(at + Vector3.UnitY * 7, size * 0.55f, new Vector4(0.1f, 0.26f, 0.05f, 1f) * flicker * 0.45f);
    }

    public void DrawEffects(Gfx.FxBatch fx, GameClient online, double now)
    {
        foreach (var shown in _shown)
        {
            var f = shown.Info;
            // World Y maps to negative Z, with height on Y.
            var at = new Vector3((float)shown.At.X, 0, (float)-shown.At.Y);
            var age = (float)((online.Tick - f.Since) / 30.0);

            if (f.Lamp)
            {
                // a lamp only shines while it bursts
                if (f.State == FaunaStateCode.Burst)
                {
                    var flash = 0.55f + 0.45f * MathF.Sin((float)now * 1.7f + f.Seed % 100 * 0.1f);
                    fx.Sprite(at + Vector3.UnitY * 6, 14, new Vector4(3.2f, 1.9f, 0.7f, 1f) * flash);
                    fx.Sprite(at + Vector3.UnitY * 6, 60, new Vector4(0.5f, 0.28f, 0.08f, 1f) * flash * 0.35f);
                }

                continue;
            }

            if (f.Species.Length > 0 && f.State == FaunaStateCode.Attack && FaunaCatalog.FindAny(f.Species)?.Cling is not null)
            {
                // A reach of at least 1 counts as open.
                ClingLight(fx, at, (float)f.Size, f.Reach >= 1, now, f.Seed);
            }

            if (f.Kind == FaunaKindCode.Anchor && f.Species.Length > 0)
            {
                // its eye out at its reach, and its threat ring: tight and bright
                // while it attacks, wide and dim otherwise
                var eye = at + new Vector3((float)(shown.Facing.X * f.Reach), 6, (float)(-shown.Facing.Y * f.Reach));
                if (f.State == FaunaStateCode.Burst)
                {
                    fx.Sprite(eye, 14, new Vector4(3.2f, 1.9f, 0.7f, 1f) * 0.8f);
                }

                var radius = (float)(f.Size * 0.5 + 60);
                var strength = f.State == FaunaStateCode.Attack ? 1f : 0.35f;
                // The ring is half the size plus 60. When not attacking it is pushed out a further
                // 640.
                Ring(fx, at, radius + (f.State == FaunaStateCode.Attack ? 0 : 640), new Vector4(1.6f, 0.15f, 0.1f, 1f) * strength, 4f);
            }

            if (f.Kind == FaunaKindCode.Formation)
            {
                // the swarm's specks, breathing in and out within its reach
                for (var k = 0; k < 24; k++)
                {
                    var angle = f.Seed % 991 * 0.013f + k * 2.39996f + (float)now * 0.6f;
                    var radius = (float)f.Reach * MathF.Sqrt((k + 0.5f) / 24f) * (0.85f + 0.15f * MathF.Sin((float)now * 3f + k));
                    fx.Sprite(at + new Vector3(MathF.Cos(angle) * radius, 2, MathF.Sin(angle) * radius), 3, new Vector4(0.5f, 0.48f, 0.42f, 1f) * 0.4f);
                }
            }

            // a fresh attack: a ring closing in and fading over its first seconds
            if (f.State == FaunaStateCode.Attack && age < 3.5f && f.Kind != FaunaKindCode.Drifter)
            {
                // Shrinks from 1.6 to 1.075 times the larger of size and reach over the 3.5 s.
                var r = (float)(Math.Max(f.Size, f.Reach) * (1.6 - 0.15 * age));
                Ring(fx, at, r, new Vector4(1.4f, 0.25f, 0.12f, 1f) * (1f - age / 3.5f), 3f);
            }
        }
    }

    private static void Ring(Gfx.FxBatch fx, Vector3 at, float radius, Vector4 colour, float width)
    {
        // 48 streaks. The last ends at 2π, which closes the loop.
        const int Steps = 48;
        for (var n = 0; n < Steps; n++)
        {
            var a = n / (float)Steps * MathF.PI * 2;
            var b = (n + 1) / (float)Steps * MathF.PI * 2;
            fx.Streak(at + new Vector3(MathF.Cos(a), 0, MathF.Sin(a)) * radius, at + new Vector3(MathF.Cos(b), 0, MathF.Sin(b)) * radius, width, width, colour, colour);
        }
    }

}
