/*
 * Builds a seeded asteroid mesh: a radius is computed for every direction of a geodesic unit
 * sphere, then turned into vertices with normals, per-vertex shading data and coarser levels of
 * detail. Build draws a shape envelope and warped noise for one archetype, stamps craters, smooths
 * the radii and soft-clamps them into bounds. It then raises the surface along branching ore
 * seams, adds ore nodules beside them and rescales so the mean radius is 1. Every random choice
 * comes from one Rng read in a fixed order, so the same inputs rebuild the same rock. Adding,
 * removing or reordering a draw changes every value drawn after it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace So.Assets.Procedural;

/// <summary>
/// Carves an asteroid out of stone.
///
/// A seed selects one of a handful of rock archetypes, and each archetype has its own
/// silhouette. Within an archetype the seed picks the parameters and the crater field.
/// Ore runs in continuous seams with branches, with nodules seated along them.
/// </summary>
public static class AsteroidGenerator
{
    /// <summary>
    /// MinShapeRadius and MaxShapeRadius are the bounds FitBounds pulls the relative radii into.
    /// MaxRadius is the hard cap on the final radius once ore is added, after the last
    /// renormalisation.
    /// </summary>
    public const float MinShapeRadius = 0.8f;
    public const float MaxShapeRadius = 1.18f;
    public const float MaxRadius = 1.22f;

    /// <summary>
    /// Vein distance is measured in seam widths and capped at this value. It also divides that
    /// distance into the [0,1] shading channel, and it widens each chord's cull cone so that
    /// vertices within this many widths are tested.
    /// </summary>
    public const float VeinRange = 8f;

    // [0] is the most detailed.
    public static readonly int[] LodSubdivisions = [5, 4, 3];

    /// <summary>
    /// Which silhouette a seed makes on its own, from the seed alone.
    /// </summary>
    public static RockArchetype ArchetypeFor(uint seed)
    {
        // The hash is reduced to 0..99 and split into buckets: 0–34 Cratered (35%), 35–59 Smooth
        // (25%), 60–84 Angular (25%) and 85–99 ContactBinary (15%). The other archetypes arise
        // only when a caller passes one in.
        uint r = Mix(seed ^ 0xA5u) % 100u;
        if (r < 35u)
            return RockArchetype.Cratered;
        if (r < 60u)
            return RockArchetype.Smooth;
        if (r < 85u)
            return RockArchetype.Angular;
        return RockArchetype.ContactBinary;
    }

    /// <summary>
    /// A null archetype means "not stamped yet": it is derived from the seed through
    /// ArchetypeFor.
    /// </summary>
    public static AsteroidModel Build(uint seed, RockMineral mineral, RockArchetype? archetype = null, float? richness = null,
        int finest = 5, int lods = 3)
    {
        // An explicit archetype wins. The archetype is not part of the Rng seed, so forcing a
        // different archetype reads the same random stream through a different branch.
        var archetype_ = archetype ?? ArchetypeFor(seed);
        // The mineral is folded into the Rng seed. The same seed with another mineral therefore
        // gives a different shape and different veins, even though ArchetypeFor ignores the
        // mineral.
        var rng = new Rng(seed * 2654435761u + 0x9E3779B9u + (byte)mineral * 0x632BE5ABu);
        // The ?? covers the whole sum, so rng.Unit() is drawn only when richness is null, giving a
        // value in [0.35, 1). A supplied richness skips that draw, which shifts every later draw,
        // so the rock differs from the one made with the derived value.
        float rich = Math.Clamp(richness ?? 0.35f + 0.65f * rng.Unit(), 0f, 1f);
        // Sphere.Level clamps finest into 0..6. A level s hull has 10·4^s + 2 vertices; for
        // example, 10242 at the default of 5.
        var hull = Sphere.Level(finest);
        var pos = hull.Positions;
        int n = pos.Length;

        // radius holds the distance from the centre along each unit direction. ridged is a 0..1
        // mark for planar faces, fresh rims and crust domes, clamped later into the W data
        // channel.
        var radius = new float[n];
        var ridged = new float[n];
        // The noise lattice is seeded by one draw from the same stream, so the noise also depends
        // on seed and mineral.
        var noise = new Noise(rng.Next());

        // One warp per model, not per octave.
        Vector3 shift = rng.Vec(40f);
        // Warp returns a displaced sample point, not a direction. The input is scaled by freq and
        // shifted, then pushed by three 2-octave Fbm lookups taken at offset positions so the axes
        // differ. amount scales that push.
        Vector3 Warp(Vector3 d, float freq, float amount)
        {
            var s = d * freq + shift;
            return s + new Vector3(noise.Fbm(s + new Vector3(17.1f, 0, 0), 2),
                                   noise.Fbm(s + new Vector3(0, 31.7f, 0), 2),
                                   noise.Fbm(s + new Vector3(0, 0, 47.3f), 2)) * amount;
        }
        // crust is set only by the DrusCrust branch. Every branch assigns smoothing, which the
        // compiler requires before its use after the switch.
        var craters = new List<Crater>();
        float[]? crust = null;
        int smoothing;

        // Each branch fills radius (and some fill ridged), queues craters and chooses the number
        // of neighbour-smoothing passes. Any value without its own case, including ContactBinary,
        // falls to the default branch.
        switch (archetype_)
        {
            // A gently warped blob. Its few craters get a wear argument below 1, so their Fresh is
            // 0 and they add no ridged mark. Ten smoothing passes soften the whole surface.
            case RockArchetype.Smooth:
                for (int i = 0; i < n; i++)
                {
                    var d = Warp(pos[i], 1.1f, 0.6f);
                    radius[i] = 1 + 0.30f * noise.Fbm(d, 3) + 0.04f * noise.Fbm(d * 2.7f, 2);
                }
                AddCraters(craters, rng, 2 + rng.Below(3), minSize: 0.18f, maxSize: 0.42f,
                    depthRatio: 0.10f, wear: 0.35f);
                smoothing = 10;
                break;

            // Three crater tiers: 2–3 large, 6–10 medium and 26–45 small. Only one smoothing pass
            // is used, so the rims keep their edges.
            case RockArchetype.Cratered:
                for (int i = 0; i < n; i++)
                {
                    var d = Warp(pos[i], 1.3f, 0.5f);
                    radius[i] = 1 + 0.24f * noise.Fbm(d, 4) + 0.03f * noise.Ridged(d * 3.1f, 3);
                }
                AddCraters(craters, rng, 2 + rng.Below(2), 0.32f, 0.55f, 0.30f, 0.9f);
                AddCraters(craters, rng, 6 + rng.Below(5), 0.13f, 0.28f, 0.42f, 1.0f);
                AddCraters(craters, rng, 26 + rng.Below(20), 0.05f, 0.12f, 0.50f, 1.0f);
                smoothing = 1;
                break;

            case RockArchetype.Angular:
                // The envelope is the support function of a convex polyhedron, evaluated
                // analytically. Pit planes mark the faces that read as fractures.
                var planes = new List<(Vector3 n, float p, bool pit)>();
                // 10–14 ordinary faces, plus 2–3 pit planes that sit closer to the centre
                // (0.72–0.82 against 0.8–1.0) and so cut deeper where they win.
                int faces = 10 + rng.Below(5);
                for (int k = 0; k < faces; k++)
                {
                    // A jittered Fibonacci direction spreads the faces over the sphere
                    float y = 1f - 2f * (k + 0.5f) / faces;
                    float ring = MathF.Sqrt(1f - y * y);
                    float theta = k * 2.3999631f;
                    var dir = new Vector3(MathF.Cos(theta) * ring, y, MathF.Sin(theta) * ring) + rng.UnitVec() * 0.35f;
                    planes.Add((Vector3.Normalize(dir), MinShapeRadius + rng.Unit() * 0.20f, pit: false));
                }
                for (int k = 2 + rng.Below(2); k > 0; k--)
                    planes.Add((rng.UnitVec(), 0.72f + rng.Unit() * 0.10f, pit: true));
                // The random vector and scalar become the quaternion's x, y, z and w as they
                // stand. Normalising yields a random rotation that is applied to every plane
                // normal.
                var spin = Quaternion.Normalize(new Quaternion(rng.UnitVec(), 1.5f + rng.Unit()));
                for (int i = 0; i < n; i++)
                {
                    var d = pos[i];
                    // 1.7 caps the radius in directions that no plane faces from the front.
                    var envelope = 1.7f;
                    bool flaw = false;
                    foreach (var (normal, radius_, isPit) in planes)
                    {
                        var cos = Vector3.Dot(d, Vector3.Transform(normal, spin));
                        // Along a unit direction d, the plane with normal n' at distance p is
                        // reached at p/cos. For example, p = 0.9 gives 0.9 head-on and 1.5 at cos
                        // 0.6. Taking the minimum over planes traces the convex polyhedron. Planes
                        // facing away (cos ≤ 0.001) are skipped.
                        if (cos > 1e-3f && radius_ / cos < envelope)
                        {
                            envelope = radius_ / cos;
                            // flaw follows the plane that currently bounds this direction, so only
                            // vertices on a pit face are marked.
                            flaw = isPit;
                        }
                    }

                    // High frequency, low amplitude: the faces stay readable as planes
                    var w = Warp(d, 2.2f, 0.4f);
                    // The detail multiplies the envelope, so its relative size is the same on near
                    // and far faces.
                    radius[i] = envelope * (1 + 0.022f * noise.Ridged(w * 1.6f, 3) + 0.012f * noise.Fbm(w * 5f, 2))
                            + 0.04f * noise.Fbm(w * MinShapeRadius, 2);
                    ridged[i] = flaw ? 1f : 0f;
                }
                AddCraters(craters, rng, 3 + rng.Below(4), 0.07f, 0.16f, 0.22f, 1f);
                smoothing = 0;
                break;

            case RockArchetype.RubblePile:
                // A union of spheres with a smooth maximum between them
                var spheres = new List<(Vector3 c, float r)> { (Vector3.Zero, 0.58f) };
                for (int k = 7 + rng.Below(4); k > 0; k--)
                    spheres.Add((rng.UnitVec() * (0.32f + 0.38f * rng.Unit()), 0.30f + 0.22f * rng.Unit()));
                for (int i = 0; i < n; i++)
                {
                    var d = pos[i];
                    float exit = 0;
                    foreach (var (c, r) in spheres)
                        exit = SmoothMax(exit, RayExit(d, c, r), 0.05f);
                    var w = Warp(d, 3.0f, 0.30f);
                    radius[i] = exit * (1 + 0.05f * noise.Fbm(w, 3));
                }
                AddCraters(craters, rng, 4 + rng.Below(5), 0.07f, 0.16f, 0.20f, MinShapeRadius);
                smoothing = 1;
                break;

            case RockArchetype.Slab:
                // A superellipsoid: one axis shorter, high exponents so the faces stay flat
                var flat = rng.UnitVec();
                // Crossing with UnitY is swapped for UnitX when flat is nearly vertical, so the
                // cross product never collapses. u2 is unit length because flat and u1 are
                // orthogonal unit vectors.
                var u1 = Vector3.Normalize(Vector3.Cross(flat,
                    MathF.Abs(flat.Y) < 0.9f ? Vector3.UnitY : Vector3.UnitX));
                var u2 = Vector3.Cross(flat, u1);
                float axA = 1.14f + 0.10f * rng.Unit();
                float axB = 1.0f + 0.10f * rng.Unit();
                float axF = 0.74f + 0.08f * rng.Unit();
                for (int i = 0; i < n; i++)
                {
                    var d = pos[i];
                    var a = MathF.Abs(Vector3.Dot(d, u1) / axA);
                    var b = MathF.Abs(Vector3.Dot(d, u2) / axB);
                    var c = MathF.Abs(Vector3.Dot(d, flat) / axF);
                    // This is the superellipsoid radial distance 1/(a⁸+b⁸+c⁸)^(1/8). a, b and c
                    // are the direction's components divided by the semi-axes: 1.14–1.24, 1.0–1.1
                    // and 0.74–0.82 along flat.
                    float env = 1f / MathF.Pow(MathF.Pow(a, 8) + MathF.Pow(b, 8) + MathF.Pow(c, 8), 1f / 8);
                    var w = Warp(d, 2.4f, 0.3f);
                    radius[i] = env * (1 + 0.02f * noise.Ridged(w * 1.4f, 3) + 0.012f * noise.Fbm(w * 4f, 2));

                    // The flat faces are the cleave
                    ridged[i] = c > 0.97f * MathF.Max(a, b) ? 0.6f : 0f;
                }
                AddCraters(craters, rng, 3 + rng.Below(4), 0.06f, 0.15f, 0.20f, 1f);
                smoothing = 0;
                break;

            case RockArchetype.Spindle:
                // An elongated ellipsoid with lobes around the long axis, fading toward the ends
                var sp = rng.UnitVec();
                var su1 = Vector3.Normalize(Vector3.Cross(sp,
                    MathF.Abs(sp.Y) < 0.9f ? Vector3.UnitY : Vector3.UnitX));
                var su2 = Vector3.Cross(sp, su1);
                float spAxis = 1.4f + 0.15f * rng.Unit();
                int lobes = 5 + rng.Below(3);
                float phase = rng.Unit() * 6.28f;
                for (int i = 0; i < n; i++)
                {
                    var d = pos[i];
                    var ax = Vector3.Dot(d, sp) / spAxis;
                    var ox = Vector3.Dot(d, su1);
                    var oy = Vector3.Dot(d, su2);
                    // The radial distance to an ellipsoid with semi-axis spAxis along sp and 0.8
                    // across it. That is the r for which r²(ax² + (ox²+oy²)/0.64) = 1.
                    float env = 1f / MathF.Sqrt(ax * ax + (ox * ox + oy * oy) / (0.8f * 0.8f));
                    float angle = MathF.Atan2(oy, ox);

                    var w = Warp(d, 1.6f, 0.35f);
                    // A squared cosine repeats every π. Its argument sweeps lobes·π per turn about
                    // the axis, giving lobes crests, shifted by phase and by noise. The factor 1 −
                    // ax² shrinks the crests toward the long axis.
                    float lobe = MathF.Pow(MathF.Abs(MathF.Cos(angle * lobes * 0.5f
                        + phase + 0.5f * noise.Fbm(w, 2))), 2) * (1 - ax * ax);
                    radius[i] = env * (1 + 0.06f * lobe + 0.07f * noise.Fbm(w, 3));
                }
                AddCraters(craters, rng, 5 + rng.Below(5), 0.07f, 0.20f, 0.25f, 0.9f);
                smoothing = 2;
                break;

            case RockArchetype.Pitted:
                // Many small craters, deep for their size, plus a few larger ones
                for (int i = 0; i < n; i++)
                {
                    var d = Warp(pos[i], 1.2f, 0.45f);
                    radius[i] = 1 + 0.22f * noise.Fbm(d, 3) + 0.02f * noise.Fbm(d * 3f, 2);
                }
                // 70–99 small craters with a high depth ratio, then 8–12 larger and shallower
                // ones.
                AddCraters(craters, rng, 70 + rng.Below(30), 0.035f, 0.085f, 0.75f, 1f);
                AddCraters(craters, rng, 8 + rng.Below(5), 0.10f, 0.17f, 0.6f, 1f);
                smoothing = 1;
                break;

            case RockArchetype.Grooved:
                // Parallel rounded troughs along one grain direction
                var grain = rng.UnitVec();
                float grooves = 8f + 3f * rng.Unit();
                float gphase = rng.Unit() * 6.28f;
                for (int i = 0; i < n; i++)
                {
                    var d = pos[i];
                    var w = Warp(d, 1.2f, 0.45f);
                    // The dot spans [−1, 1], so with 8–11 grooves the phase sweeps about 16–22
                    // radians across the body, roughly three troughs, bent by the noise term.
                    var a = Vector3.Dot(d, grain) * grooves + 1.4f * noise.Fbm(w * 1.5f, 2) + gphase;
                    // The eighth power keeps only the narrow crests of the cosine, so each trough
                    // is a rounded channel and most of the surface is untouched.
                    float trough = MathF.Pow(MathF.Max(0f, MathF.Cos(a)), 8f);
                    radius[i] = 1 + 0.16f * noise.Fbm(w, 3)
                        - 0.11f * trough;
                    ridged[i] = trough > 0.5f ? 0.35f : 0f;
                }
                AddCraters(craters, rng, 3 + rng.Below(4), 0.08f, 0.20f, 0.25f, MinShapeRadius);
                smoothing = 1;
                break;

            case RockArchetype.Cleaved:
                // One side cut off flat, with a soft trough pressed in across the body
                var cutF = rng.UnitVec();
                float cutD = 0.66f + 0.08f * rng.Unit();
                var cutT = Vector3.Normalize(Vector3.Cross(cutF, rng.UnitVec()));
                for (int i = 0; i < n; i++)
                {
                    var d = pos[i];
                    var w = Warp(d, 1.2f, 0.45f);
                    float cut = 1 + 0.20f * noise.Fbm(w, 3);
                    float along = Vector3.Dot(d, cutF);
                    // The same ray–plane cut as the Angular branch, with one plane at distance
                    // 0.66–0.74. The cut replaces the noisy radius only where it is nearer.
                    if (along > 1e-3f && cutD / along < cut)
                    {
                        cut = cutD / along;
                        ridged[i] = 1f;                      // the sheared face is planar
                    }

                    // across measures distance from the great circle perpendicular to cutT in
                    // units of 0.11. The Gaussian presses a soft band across the body, up to about
                    // 0.26·(0.8 + 0.2·noise) deep.
                    var across = Vector3.Dot(d, cutT) / 0.11f;
                    float lobe = MathF.Exp(-across * across) * (MinShapeRadius + 0.2f * noise.Fbm(w * 2, 2));
                    radius[i] = cut - 0.26f * lobe;
                    if (lobe > 0.25f) ridged[i] = MathF.Max(ridged[i], 0.55f);
                }
                AddCraters(craters, rng, 3 + rng.Below(4), 0.07f, 0.17f, 0.25f, 0.9f);
                smoothing = 0;
                break;

            case RockArchetype.Trilobe:
                var tb = rng.UnitVec();
                var tu1 = Vector3.Normalize(Vector3.Cross(tb,
                    MathF.Abs(tb.Y) < 0.9f ? Vector3.UnitY : Vector3.UnitX));
                var tu2 = Vector3.Cross(tb, tu1);
                float tPhase = rng.Unit() * 6.28f;
                var lobesT = new (Vector3 c, float r)[3];
                for (int k = 0; k < 3; k++)
                {
                    // 2.0944 is about 2π/3, so the three lobes sit 120° apart around tb at 0.5
                    // from the centre, with a small jitter along tb.
                    float ang = tPhase + k * 2.0944f;
                    lobesT[k] = ((tu1 * MathF.Cos(ang) + tu2 * MathF.Sin(ang)) * 0.5f
                        + tb * (rng.Unit() - 0.5f) * 0.15f,
                        0.62f + 0.12f * rng.Unit());
                }
                for (int i = 0; i < n; i++)
                {
                    var d = pos[i];
                    // Each lobe's centre lies about 0.5 from the origin, inside its radius of
                    // 0.62–0.74. Every RayExit here is therefore positive, and the 0.16 blend
                    // rounds the joins.
                    float exit = RayExit(d, lobesT[0].c, lobesT[0].r);
                    for (int k = 1; k < 3; k++)
                        exit = SmoothMax(exit, RayExit(d, lobesT[k].c, lobesT[k].r), 0.16f);
                    var w = Warp(d, 1.5f, 0.4f);
                    radius[i] = exit * (1 + 0.07f * noise.Fbm(w, 4) + 0.015f * noise.Ridged(w * 3f, 2));
                }
                AddCraters(craters, rng, 7 + rng.Below(6), 0.06f, 0.20f, 0.22f, 1f);
                smoothing = 2;
                break;

            case RockArchetype.DrusCrust:
                // A convex boulder wearing a crust of small domes
                var family = new List<(Vector3 c, float r)>();
                // 8–11 faces spiralled and jittered like the Angular ones, but unrotated and
                // without pit planes.
                int fn = 8 + rng.Below(4);
                for (int k = 0; k < fn; k++)
                {
                    float y = 1f - 2f * (k + 0.5f) / fn;
                    float ring = MathF.Sqrt(1f - y * y);
                    float theta = k * 2.3999631f;
                    var dir = new Vector3(MathF.Cos(theta) * ring, y, MathF.Sin(theta) * ring) + rng.UnitVec() * 0.30f;
                    family.Add((Vector3.Normalize(dir), 0.82f + rng.Unit() * 0.18f));
                }
                for (int i = 0; i < n; i++)
                {
                    float env = 1.7f;
                    foreach (var (normal, radius_) in family)
                    {
                        float cos = Vector3.Dot(pos[i], normal);
                        // Ray–plane clamp as above: the nearest face plane bounds the radius, and
                        // 1.7 is the cap.
                        if (cos > 1e-3f && radius_ / cos < env) env = radius_ / cos;
                    }
                    var w = Warp(pos[i], 2.2f, 0.35f);
                    radius[i] = env * (1 + 0.015f * noise.Fbm(w * 4f, 2));
                }

                // The crust is added after the shape is fitted to its bounds
                crust = new float[n];
                // 14–22 domes with angular radius 0.10–0.19 rad and height 0.20–0.34. Where domes
                // overlap the taller one wins, and the dome's own fade sets the ridged mark.
                for (int k = 14 + rng.Below(9); k > 0; k--)
                {
                    var centre = rng.UnitVec();
                    float size = 0.1f + 0.09f * rng.Unit();
                    float height = 0.2f + 0.14f * rng.Unit();
                    float cosReach = MathF.Cos(size);
                    for (int i = 0; i < n; i++)
                    {
                        float dot = Vector3.Dot(pos[i], centre);
                        if (dot < cosReach) continue;
                        float t = MathF.Acos(Math.Clamp(dot, -1f, 1f)) / size;
                        // t runs from 0 at the dome centre to 1 at its edge. The (1 − t)^1.3
                        // profile gives a pointed cap, and it is zero at the edge, so the crust
                        // meets the boulder without a step.
                        float dome = height * MathF.Pow(1 - t, 1.3f);
                        if (dome > crust[i])
                        {
                            crust[i] = dome;
                            ridged[i] = MathF.Max(ridged[i], 0.8f * (1 - t));
                        }
                    }
                }
                smoothing = 0;
                break;

            default:
                // A contact binary: two lobes joined by a smooth neck
                var neckAxis = rng.UnitVec();
                // Two lobes: the one named S has radius 1 and the other 0.7–0.85. kN is the
                // distance between their centres.
                float rS = 1.0f;
                float rL = 0.7f + 0.15f * rng.Unit();
                float kN = 0.75f + 0.2f * rng.Unit();
                // Centres are split by the other lobe's radius, so the radius-1 lobe sits nearer
                // the origin. For example, rL = 0.8 and kN = 0.85 give 0.378 and −0.472. Both
                // distances stay below their lobe's radius, so both RayExit values are positive.
                var lobeS = neckAxis * kN * rL / (rS + rL);
                var lobeL = -neckAxis * kN * rS / (rS + rL);
                for (int i = 0; i < n; i++)
                {
                    var d = pos[i];
                    float a = RayExit(d, lobeS, rS);
                    float bb = RayExit(d, lobeL, rL);
                    var w = Warp(d, 1.4f, 0.5f);
                    radius[i] = SmoothMax(a, bb, 0.22f) * (1f + 0.09f * noise.Fbm(w, 4) + 0.02f * noise.Ridged(w * 3f, 2));
                }
                AddCraters(craters, rng, 8 + rng.Below(8), 0.06f, 0.24f, 0.22f, 1f);
                // Three passes widen the neck blend made by SmoothMax with k = 0.22.
                smoothing = 3;
                break;
        }

        // Craters: a bowl inside the rim, a raised ejecta apron just beyond it. The worn floor
        // is also recorded for shading.
        var wear = new float[n];
        // t is the angle from the crater centre in crater radii. The test reaches out to 1.8 radii
        // so the ejecta apron is included.
        foreach (var c in craters)
        {
            float cosReach = MathF.Cos(MathF.Min(MathF.PI, c.Size * 1.8f));
            for (int i = 0; i < n; i++)
            {
                float dot = Vector3.Dot(pos[i], c.Centre);
                if (dot < cosReach) continue;
                float t = MathF.Acos(Math.Clamp(dot, -1f, 1f)) / c.Size;
                // floor here is the bowl depth, size × DepthRatio. Crater.Floor is the fraction of
                // that depth at which the bowl bottom is flattened.
                float floor = c.Size * c.DepthRatio;

                // Inside the rim, t² − 1 runs from −1 at the centre to 0 at the rim, clipped at
                // −Floor. For example, Floor = 0.55 flattens the bottom wherever t < 0.67.
                float bowl = t < 1f ? MathF.Max(t * t - 1f, -c.Floor) * floor : 0f;

                // A Gaussian ring peaking at the rim (t = 1), about 0.28 radii wide and 0.34 of
                // the depth high. It also adds a little inside the rim.
                float ejecta = 0.34f * floor * MathF.Exp(-MathF.Pow((t - 1f) / 0.28f, 2));

                // Wear scales both the bowl and the apron. Contributions add, so overlapping
                // craters stack.
                radius[i] += (bowl + ejecta) * c.Wear;
                if (t < 1f)
                {
                    // wear accumulates the inner-bowl weight and later darkens the cavity channel.
                    // Fresh, which is 0 for worn batches, gives only the bowl interior a ridged
                    // mark.
                    wear[i] += (1f - t * t) * c.Wear;
                    ridged[i] = MathF.Max(ridged[i], c.Fresh * (1f - t));
                }
            }
        }

        var neighbours = hull.Neighbours;
        Smooth(radius, neighbours, smoothing);
        // Smoothing runs before bounding, so crater edges are softened first. gentle is chosen for
        // archetypes whose enum value is 4 or more, and it leaves deviations below 60% of the
        // range untouched.
        FitBounds(radius, MinShapeRadius, MaxShapeRadius, gentle: (int)archetype_ >= 4);
        if (crust != null)
        {
            for (int i = 0; i < n; i++)
                radius[i] = MathF.Min(MaxShapeRadius + 0.02f, radius[i] * 0.88f + crust[i]);
        }

        // Seams: distance to the nearest vein in units of its width; close to a seam the
        // surface is raised slightly
        var veins = Veins(rng, mineral, rich);
        var veinDistance = new float[n];
        var ore = new float[n];
        for (int i = 0; i < n; i++)
        {
            var v = pos[i];
            float nearest = VeinRange;
            foreach (var seg in veins)
            {
                // Chords whose cone does not contain this direction are skipped before the more
                // costly distance. Any vertex that is skipped keeps VeinRange as its distance.
                if (Vector3.Dot(v, seg.Mid) < seg.CosReach) continue;
                nearest = MathF.Min(nearest, SegmentDistance(v, seg.A, seg.B) / seg.Width);
            }
            veinDistance[i] = nearest;
            // The bump falls linearly from 0.012·(0.6 + 0.4·rich) at the seam centre line to 0 at
            // 1.6 widths. It comes after FitBounds, so it can exceed the shape bounds until the
            // final cap.
            if (nearest < 1.6f)
                radius[i] += 0.012f * (1f - nearest / 1.6f) * (0.6f + 0.4f * rich);
        }

        // ore is kept apart from radius so it can be capped and written into its own channel.
        // Where nodules overlap, the taller swell wins.
        foreach (var nodule in Nodules(rng, veins, mineral, rich))
        {
            float cosReach = MathF.Cos(nodule.Size);
            for (int i = 0; i < n; i++)
            {
                float dot = Vector3.Dot(pos[i], nodule.Centre);
                if (dot < cosReach) continue;
                float t = MathF.Acos(Math.Clamp(dot, -1f, 1f)) / nodule.Size;
                // Ice nodules use a pointed (1 − t)^1.15 profile. Other minerals use a rounded (1
                // − t²)^1.4 dome.
                float swell = mineral == RockMineral.WaterIce
                    ? nodule.Height * MathF.Pow(1 - t, 1.15f)
                    : nodule.Height * MathF.Pow(MathF.Max(0, 1 - t * t), 1.4f);
                ore[i] = MathF.Max(ore[i], swell);
            }
        }

        // Renormalise so the mean radius including the ore is 1, capped at MaxRadius
        double sum = 0;
        for (int i = 0; i < n; i++) sum += radius[i] + ore[i];
        // n / sum is the reciprocal of the mean of radius + ore, so after scaling that mean is 1
        // before capping.
        float scale = (float)(n / sum);
        var positions = new Vector3[n];
        for (int i = 0; i < n; i++)
        {
            float baseRadius = radius[i] * scale;
            // top is capped at MaxRadius, and ore is recomputed as the part left visible above the
            // base. Example: base 1.15 with ore 0.12 gives top 1.22 and ore 0.07. A base already
            // above the cap leaves ore at 0. Capping can pull the mean slightly below 1.
            float top = MathF.Min(MaxRadius, baseRadius + ore[i] * scale);
            ore[i] = MathF.Max(0f, top - baseRadius);
            positions[i] = pos[i] * top;
        }

        var heights = new float[n];
        for (int i = 0; i < n; i++) heights[i] = positions[i].Length();
        var smoothed = (float[])heights.Clone();
        // Six passes give a local average height. Where it exceeds the actual height the vertex
        // sits in a hollow.
        Smooth(smoothed, neighbours, passes: 6);

        var data = new Vector4[n];
        for (int i = 0; i < n; i++)
        {
            // 0.5 is neutral. A hollow 0.01 below its surroundings adds 0.3, a bump subtracts, and
            // worn crater floors add up to 0.12 per unit of wear. The sum is clamped to [0,1].
            float cavity = Math.Clamp(0.5f + (smoothed[i] - heights[i]) * 30f + wear[i] * 0.12f, 0f, 1f);
            // Channels: X is vein distance scaled to [0,1], with 1 meaning no seam within
            // VeinRange. Y is ore height, Z is cavity and W is the ridged mark.
            data[i] = new Vector4(MathF.Min(1f, veinDistance[i] / VeinRange), ore[i], cavity,
                Math.Clamp(ridged[i], 0f, 1f));
        }

        // Coarser levels reuse the leading vertices of the finest hull
        var levels = new AsteroidMesh[Math.Max(1, lods)];
        for (int level = 0; level < levels.Length; level++)
        {
            int sub = Math.Max(0, finest - level);
            var tris = Sphere.Level(sub).Triangles;
            // Subdivision only appends vertices, so a coarser hull's vertices are the leading
            // count entries of the finest one. Its triangles index straight into positions and
            // data.
            int count = Sphere.Level(sub).Positions.Length;
            // Normals are rebuilt from each level's own triangles, so coarse levels shade by their
            // coarser faces.
            levels[level] = new AsteroidMesh(WithNormals(positions, data, count, tris), tris);
        }

        return new AsteroidModel(seed, archetype_, mineral, rich, levels);
    }

    // ---------------------------------------------------------------- craters ---

    private readonly record struct Crater(Vector3 Centre, float Size, float DepthRatio, float Floor, float Wear, float Fresh);

    /// <summary>
    /// Appends count craters to list, drawing six or seven values per crater; the Fresh draw
    /// happens only when wear ≥ 1. Each crater gets a random centre on the unit sphere.
    /// </summary>
    private static void AddCraters(List<Crater> list, Rng rng, int count,
        float minSize, float maxSize, float depthRatio, float wear)
    {
        var made = new List<Crater>();
        for (int i = 0; i < count; i++)
        {
            // Big holes stay rare, the floor of the range stays populated
            float size = minSize * MathF.Pow(maxSize / minSize, rng.Unit() * rng.Unit());

            // Big craters have gone flat, small ones are deep
            float floor = size > 0.25f ? 0.55f : 0.9f;
            // Each crater keeps 60–100% of the batch wear. DepthRatio is jittered by ±20% on the
            // next line.
            float w = wear * (0.6f + 0.4f * rng.Unit());
            made.Add(new Crater(rng.UnitVec(), size, depthRatio * (0.8f + 0.4f * rng.Unit()),
                floor, w, wear >= 1f ? 0.25f + 0.5f * rng.Unit() : 0f));
        }

        // Large first, so a small crater sitting inside a big one is applied on top of it
        list.AddRange(made.OrderByDescending(c => c.Size));
    }

    // --------------------------------------------------------------- deposits ---

    // A continuous vein walked over the sphere as a sequence of straight chords.
    private readonly record struct Segment(Vector3 A, Vector3 B, Vector3 Mid, float Width, float CosReach);

    /// <summary>
    /// Returns every chord of every seam, branches included, in walk order. The chords are both the
    /// distance field's input and the places where Nodules seats its clusters.
    /// </summary>
    private static List<Segment> Veins(Rng rng, RockMineral mineral, float rich)
    {
        var chords = new List<Segment>();
        // Walk steps p along the sphere in 0.045 chords and recurses for branches. Branch calls
        // draw from rng partway through the parent walk, so the draws of parent and branch
        // interleave.
        void Walk(Vector3 p, Vector3 dir, float width, int steps, int depth)
        {
            // A slowly drifting axis the heading is nudged toward
            var axis = rng.UnitVec();
            for (int i = 0; i < steps; i++)
            {
                axis = Vector3.Normalize(axis + rng.UnitVec() * 0.5f);
                // The heading is bent 0.35 toward the drifting axis and re-projected into the
                // tangent plane at p. It always points along the surface.
                dir = Tangent(p, dir + Tangent(p, axis) * 0.35f);
                // Stepping along the tangent leaves the sphere, so the point is normalised back
                // onto it. Each chord is therefore slightly shorter than 0.045 in arc.
                var next = Vector3.Normalize(p + dir * 0.045f);

                // The seam tapers toward its end
                float w = width * (0.75f + 0.25f * MathF.Sin(i * 0.7f + depth))
                    * (1 - 0.5f * i / steps);

                // The cone half-angle covers the chord's own length plus VeinRange widths around
                // it. The angle is capped at π so the cosine stays valid.
                float cosReach = MathF.Cos(MathF.Min(MathF.PI, w * VeinRange + 0.045f));
                chords.Add(new Segment(p, next, Vector3.Normalize(p + next), w, cosReach));
                p = next;

                // Branches thicken the lode into a web
                if (depth < 2 && rng.Unit() < 0.09f)
                {
                    var side = Vector3.Normalize(Vector3.Cross(p, dir))
                        * (rng.Unit() < 0.5f ? -1 : 1);
                    Walk(p, Tangent(p, dir + side * 1.2f), w * 0.65f, steps / 2 + rng.Below(4), depth + 1);
                }
            }
        }

        // Example: rich = 0.35 gives 2 + 1 + 0..1, that is 3–4 seams. rich = 1 gives 5–6 seams.
        int seams = 2 + (int)MathF.Round(rich * 3) + rng.Below(2);
        float baseWidth = mineral == RockMineral.WaterIce ? 0.045f : 0.042f;
        for (int s = 0; s < seams; s++)
        {
            var start = rng.UnitVec();
            Walk(start, Tangent(start, rng.UnitVec()), baseWidth * (0.8f + 0.5f * rng.Unit()),
                 steps: 20 + rng.Below(22), depth: 0);
        }
        return chords;
    }

    /// <summary>
    /// One ore swell: Centre is a unit direction, Size its angular radius in radians, and Height
    /// its peak before the final scale.
    /// </summary>
    private readonly record struct Nodule(Vector3 Centre, float Size, float Height);

    // Clusters of nodules seated along the seams
    private static List<Nodule> Nodules(Rng rng, List<Segment> veins, RockMineral mineral, float rich)
    {
        var made = new List<Nodule>();
        // With no chords there is nothing to anchor to, so the nodule list is empty.
        if (veins.Count == 0) return made;
        // Example: rich = 0.5 gives 2 + 3 + 0..2, that is 5–7 clusters, each anchored at a random
        // point on a random chord.
        int count = 2 + (int)MathF.Round(rich * 6) + rng.Below(3);
        bool ice = mineral == RockMineral.WaterIce;

        for (int n = 0; n < count; n++)
        {
            var seam = veins[rng.Below(veins.Count)];
            var anchor = Vector3.Normalize(Vector3.Lerp(seam.A, seam.B, rng.Unit()));

            // The first piece sits on the anchor and may be larger; the rest scatter near it
            int pieces = ice ? 4 + rng.Below(4) : 3 + rng.Below(4);
            for (int k = 0; k < pieces; k++)
            {
                // The first piece sits on the anchor. The others are pushed 0.03–0.10 along a
                // random tangent direction.
                var offset = Tangent(anchor, rng.UnitVec()) * (k == 0 ? 0 : 0.03f + 0.07f * rng.Unit());
                // The first piece's random size term is scaled by 1.4, so it can be the largest of
                // its cluster.
                float size = (ice ? 0.045f : 0.050f) + 0.050f * rng.Unit() * (k == 0 ? 1.4f : 1.0f);
                float height = size * (ice ? 0.9f + 0.6f * rng.Unit() : 0.45f + 0.35f * rng.Unit())
                    * (0.6f + 0.4f * rich);
                made.Add(new Nodule(Vector3.Normalize(anchor + offset), size, height));
            }
        }
        return made;
    }

    /// <summary>
    /// Projects d onto the tangent plane at p, taking p as unit length. When d is parallel to p the
    /// projection vanishes, so a fixed tilted axis crossed with p gives a usable tangent instead.
    /// </summary>
    private static Vector3 Tangent(Vector3 p, Vector3 d)
    {
        var t = d - p * Vector3.Dot(d, p);
        return t.LengthSquared() > 1e-8f
            ? Vector3.Normalize(t)
            : Vector3.Normalize(Vector3.Cross(p, Vector3.UnitY + new Vector3(0.3f, 0f, 0.1f)));
    }

    /// <summary>
    /// The nearest point is clamped to the segment ends. The 1e-9 floor keeps a zero-length segment
    /// from dividing by zero, so the distance falls back to the distance to a.
    /// </summary>
    private static float SegmentDistance(Vector3 p, Vector3 a, Vector3 b)
    {
        var ab = b - a;
        float t = Math.Clamp(Vector3.Dot(p - a, ab) / MathF.Max(1e-9f, ab.LengthSquared()), 0f, 1f);
        return Vector3.Distance(p, a + ab * t);
    }

    // Distance along ray v from the hull centre to the surface of the sphere (centre, radius)
    private static float RayExit(Vector3 v, Vector3 centre, float radius)
    {
        // For unit v, |tv − c|² = r² gives t = b ± √(b² − |c|² + r²) with b = v·c. The far root is
        // the exit, and a miss (det ≤ 0) returns 0.
        float bCo = Vector3.Dot(v, centre);
        float det = bCo * bCo - centre.LengthSquared() + radius * radius;
        return det > 0 ? bCo + MathF.Sqrt(det) : 0f;
    }

    private static float SmoothMax(float a, float b, float k)
    {
        // This is a polynomial smooth maximum. When |a − b| ≥ k it returns the larger value
        // exactly. When a = b it returns a + k/4, so the result is never below max(a,b).
        float h = Math.Clamp(0.5f + 0.5f * (a - b) / k, 0f, 1f);
        return b + (a - b) * h + k * h * (1 - h);
    }

    // ----------------------------------------------------------------- shape ---

    private static void Smooth(float[] r, int[][] neighbours, int passes)
    {
        // Each pass reads only r and writes next, so a vertex's update never sees a neighbour's
        // value from the same pass. Each vertex keeps 40% of itself and takes 60% of its neighbour
        // mean. Zero passes leave r as it is.
        var next = new float[r.Length];
        for (int pass = 0; pass < passes; pass++)
        {
            for (int i = 0; i < r.Length; i++)
            {
                float mean = 0f;
                foreach (int j in neighbours[i]) mean += r[j];
                next[i] = r[i] * 0.4f + 0.6f * mean / neighbours[i].Length;
            }
            Array.Copy(next, r, r.Length);
        }
    }

    // Soft-clamp the radii relative to their mean into [lo, hi], then renormalise so the
    // mean radius is 1. gentle leaves small deviations untouched.
    private static void FitBounds(float[] r, float lo, float hi, bool gentle = false)
    {
        // Compresses a deviation g into (0, range) with tanh. Gentle mode passes g through
        // unchanged up to 60% of range and compresses only above that. Example: range 0.18 and g =
        // 0.05 gives 0.049 when not gentle, and 0.05 when gentle.
        float Soft(float g, float range, bool gentle)
        {
            if (!gentle) return range * MathF.Tanh(g / range);
            float knee = 0.6f * range;
            return g <= knee ? g : knee + (range - knee) * MathF.Tanh((g - knee) / (range - knee));
        }

        // Each pass re-measures the mean it rescales against, and the clamping moves that mean, so
        // several passes let the two settle.
        for (int pass = 0; pass < 3; pass++)
        {
            float mean = r.Average();
            for (int i = 0; i < r.Length; i++)
            {
                var rel = r[i] / mean;
                r[i] = rel >= 1f ? 1f + Soft(rel - 1f, hi - 1f, gentle)
                                 : 1f - Soft(1f - rel, 1f - lo, gentle);
            }
        }
        float m = r.Average();
        // The final divide brings the mean back to about 1. The hard clamp then guarantees [lo,
        // hi] even where the soft passes left a slight overshoot.
        for (int i = 0; i < r.Length; i++) r[i] = Math.Clamp(r[i] / m, lo, hi);
    }

    /// <summary>
    /// Uses only the first count positions and data entries. Every index in tris must be below
    /// count, which the prefix layout of the hull levels provides.
    /// </summary>
    private static AsteroidVertex[] WithNormals(Vector3[] pos, Vector4[] data, int count, uint[] tris)
    {
        // Outward normals accumulated from the face normals
        var normalSums = new Vector3[count];
        // The cross product's length is twice the triangle area, so larger faces weigh more in
        // each vertex normal.
        for (int t = 0; t < tris.Length; t += 3)
        {
            var face = Vector3.Cross(pos[tris[t + 1]] - pos[tris[t]], pos[tris[t + 2]] - pos[tris[t]]);
            normalSums[tris[t]] += face;
            normalSums[tris[t + 1]] += face;
            normalSums[tris[t + 2]] += face;
        }

        var vertices = new AsteroidVertex[count];
        for (int i = 0; i < count; i++)
        {
            // A vertex with no face contribution falls back to its radial direction. Any normal
            // pointing inward is flipped, whatever the triangle winding.
            var n = normalSums[i].LengthSquared() > 0 ? Vector3.Normalize(normalSums[i]) : Vector3.Normalize(pos[i]);
            if (Vector3.Dot(n, pos[i]) < 0) n = -n;
            vertices[i] = new AsteroidVertex(pos[i], n, data[i]);
        }
        return vertices;
    }

    // --------------------------------------------------------------- noise ---

    private static uint Mix(uint h)
    {
        // The shifts and odd multipliers spread every input bit over the whole output.
        // ArchetypeFor, Rng and Noise each use this as their hash.
        h ^= h >> 16;
        h *= 0x7FEB352Du;
        h ^= h >> 15;
        h *= 0x846CA68Bu;
        h ^= h >> 16;
        return h;
    }

    /// <summary>
    /// A xorshift generator whose output is passed through Mix. Draws happen only on calls, so the
    /// order of calls alone fixes every value it returns.
    /// </summary>
    private sealed class Rng(uint seed)
    {
        /// <summary>
        /// xorshift maps a state of 0 to 0 for ever, and setting the low bit keeps the state from
        /// starting there.
        /// </summary>
        private uint _state = Mix(seed) | 1;

        public uint Next()
        {
            _state ^= _state << 13;
            _state ^= _state >> 17;
            _state ^= _state << 5;
            return Mix(_state);
        }

        // A 24-bit [0,1) sample
        public float Unit() => (Next() >> 8) / 16_777_216f;

        /// <summary>
        /// n must be positive; an n of 0 throws a divide-by-zero. The modulo favours small
        /// remainders very slightly when n does not divide 2^32.
        /// </summary>
        public int Below(int n) => (int)(Next() % (uint)n);

        /// <summary>
        /// Each component lies in [0, scale), so the offset is not centred on zero.
        /// </summary>
        public Vector3 Vec(float scale) => new Vector3(Unit(), Unit(), Unit()) * scale;

        // Rejection sampling inside the unit ball before normalising, so the direction
        // is uniform over the sphere.
        public Vector3 UnitVec()
        {
            Vector3 v;
            float l;
            do
            {
                v = new Vector3(Unit() * 2 - 1, Unit() * 2 - 1, Unit() * 2 - 1);
                l = v.Length();
            } while (l <= 0.1f || l > 1f);
            return v / l;
        }
    }

    /// <summary>
    /// Seeded gradient noise on an integer lattice. Fbm and Ridged sum its samples over several
    /// octaves.
    /// </summary>
    private sealed class Noise(uint seed)
    {
        private readonly uint _seed = Mix(seed);

        /// <summary>
        /// Hashes the lattice corner with the seed and picks one of 12 edge gradients, returning
        /// its dot with the offset f from that corner. The integer products may overflow, which
        /// wraps in the default unchecked context.
        /// </summary>
        private float Grad(int x, int y, int z, Vector3 f)
        {
            var h = Mix((uint)(x * 73856093 ^ y * 19349663 ^ z * 83492791) ^ _seed) % 12;
            return h switch
            {
                0 => f.X + f.Y, 1 => -f.X + f.Y, 2 => f.X - f.Y, 3 => -f.X - f.Y,
                4 => f.X + f.Z, 5 => -f.X + f.Z, 6 => f.X - f.Z, 7 => -f.X - f.Z,
                8 => f.Y + f.Z, 9 => -f.Y + f.Z, 10 => f.Y - f.Z, _ => -f.Y - f.Z,
            };
        }

        // Gradient (Perlin-style) noise with quintic interpolation
        public float Sample(Vector3 p)
        {
            int x = (int)MathF.Floor(p.X), y = (int)MathF.Floor(p.Y), z = (int)MathF.Floor(p.Z);
            var f = p - new Vector3(x, y, z);
            // This is the quintic fade 6f⁵ − 15f⁴ + 10f³, whose first and second derivatives are
            // zero at cell boundaries, so no seams show.
            var t = f * f * f * (f * (f * 6 - new Vector3(15)) + new Vector3(10));

            float L(float a, float b, float w) => a + (b - a) * w;
            // The eight corners are blended along x in four pairs, then along y, then along z.
            // Each corner's offset is f minus that corner's unit step.
            float x0 = L(Grad(x, y, z, f),      Grad(x + 1, y, z, f - Vector3.UnitX),                 t.X);
            float x1 = L(Grad(x, y + 1, z, f - Vector3.UnitY),      Grad(x + 1, y + 1, z, f - new Vector3(1, 1, 0)), t.X);
            float x2 = L(Grad(x, y, z + 1, f - Vector3.UnitZ),      Grad(x + 1, y, z + 1, f - new Vector3(1, 0, 1)), t.X);
            float x3 = L(Grad(x, y + 1, z + 1, f - new Vector3(0, 1, 1)), Grad(x + 1, y + 1, z + 1, f - Vector3.One), t.X);
            return L(L(x0, x1, t.Y), L(x2, x3, t.Y), t.Z);
        }

        /// <summary>
        /// Each octave doubles (×2.03) the frequency, moves the point by a fixed offset and halves
        /// the weight. The sum is divided by the total weight so the range does not grow with
        /// octaves. octaves must be at least 1, or the result is 0/0.
        /// </summary>
        public float Fbm(Vector3 p, int octaves)
        {
            float sum = 0, amp = 1, norm = 0;
            for (int i = 0; i < octaves; i++)
            {
                sum += Sample(p) * amp;
                norm += amp;
                p = p * 2.03f + new Vector3(5.2f, 1.3f, 7.7f);
                amp *= 0.5f;
            }
            return sum / norm;
        }

        /// <summary>
        /// Folding |noise| into 1 − 1.6|n| and squaring peaks sharply where the noise crosses zero,
        /// giving crests. The weighted mean is then mapped by ×2 − 1.
        /// </summary>
        public float Ridged(Vector3 p, int octaves)
        {
            float sum = 0, amp = 1, norm = 0;
            for (int i = 0; i < octaves; i++)
            {
                float n = 1 - MathF.Abs(Sample(p)) * 1.6f;
                sum += n * n * amp;
                norm += amp;
                p = p * 2.11f + new Vector3(3.1f, 8.4f, 2.6f);
                amp *= 0.5f;
            }
            return sum / norm * 2 - 1;
        }
    }

    // ------------------------------------------------------------- geodesic ---

    private sealed class Sphere
    {
        /// <summary>
        /// Seven hull levels (0–6) are each built on first use and then shared by all calls. Lazy's
        /// default mode builds a level once even under concurrent callers.
        /// </summary>
        private static readonly Lazy<Sphere>[] Levels = Enumerable.Range(0, 7).Select(s => new Lazy<Sphere>(() => Make(s))).ToArray();
        public required Vector3[] Positions { get; init; }
        public required uint[] Triangles { get; init; }
        public required int[][] Neighbours { get; init; }

        /// <summary>
        /// Out-of-range requests are clamped rather than rejected. A subdivision level above 6
        /// returns level 6.
        /// </summary>
        public static Sphere Level(int subdivisions) => Levels[Math.Clamp(subdivisions, 0, Levels.Length - 1)].Value;

        private static Sphere Make(int subdivisions)
        {
            float phi = (1 + MathF.Sqrt(5)) / 2;
            // The 12 vertices of an icosahedron, normalised onto the unit sphere. The list below
            // holds its 20 faces.
            var positions = new List<Vector3> { new(-1, phi, 0), new(1, phi, 0), new(-1, -phi, 0), new(1, -phi, 0), new(0, -1, phi), new(0, 1, phi), new(0, -1, -phi), new(0, 1, -phi), new(phi, 0, -1), new(phi, 0, 1), new(-phi, 0, -1), new(-phi, 0, 1) };
            for (int i = 0; i < positions.Count; i++) positions[i] = Vector3.Normalize(positions[i]);
            var triangles = new List<int> { 0, 11, 5, 0, 5, 1, 0, 1, 7, 0, 7, 10, 0, 10, 11, 1, 5, 9, 5, 11, 4, 11, 10, 2, 10, 7, 6, 7, 1, 8, 3, 9, 4, 3, 4, 2, 3, 2, 6, 3, 6, 8, 3, 8, 9, 4, 9, 5, 2, 4, 11, 6, 2, 10, 8, 6, 7, 9, 8, 1 };

            for (int pass = 0; pass < subdivisions; pass++)
            {
                var midpoints = new Dictionary<long, int>();
                int Mid(int a, int b)
                {
                    // The smaller index goes in the high half, so both orders of an edge give one
                    // key. The two triangles sharing an edge therefore reuse a single midpoint.
                    long key = ((long)Math.Min(a, b) << 32) | (uint)Math.Max(a, b);
                    if (midpoints.TryGetValue(key, out var i)) return i;
                    // Midpoints are projected onto the sphere and appended. Earlier indices never
                    // move, which is what lets a coarser level be a prefix of a finer one.
                    positions.Add(Vector3.Normalize((positions[a] + positions[b]) / 2));
                    return midpoints[key] = positions.Count - 1;
                }

                var next = new List<int>(triangles.Count * 4);
                for (int t = 0; t < triangles.Count; t += 3)
                {
                    int x = triangles[t], y = triangles[t + 1], zc = triangles[t + 2];
                    int ab = Mid(x, y), bc = Mid(y, zc), ca = Mid(zc, x);
                    // Each triangle becomes three corner triangles and a centre one, so the face
                    // count quadruples each pass.
                    next.AddRange([x, ab, ca, y, bc, ab, zc, ca, bc, ab, bc, ca]);
                }
                triangles = next;
            }

            // Neighbours come from triangle edges, deduplicated by the sets. The original 12
            // vertices have 5 neighbours and all others have 6.
            var adjacency = Enumerable.Range(0, positions.Count).Select(_ => new HashSet<int>()).ToArray();
            for (int t = 0; t < triangles.Count; t += 3)
            {
                int x = triangles[t], y = triangles[t + 1], zc = triangles[t + 2];
                adjacency[x].Add(y); adjacency[x].Add(zc);
                adjacency[y].Add(x); adjacency[y].Add(zc);
                adjacency[zc].Add(x); adjacency[zc].Add(y);
            }

            return new Sphere
            {
                Positions = [.. positions],
                Triangles = [.. triangles.Select(i => (uint)i)],
                Neighbours = [.. adjacency.Select(s => s.Order().ToArray())],
            };
        }
    }
}
