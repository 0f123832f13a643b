using System;
using System.Collections.Generic;
using System.Numerics;
using System.Text.Json.Nodes;

namespace So.Assets;

/// <summary>
/// One part's live animation, read from glTF node extras at bake time.
/// Rates are rad/s and limits are radians.
/// </summary>
public sealed class PartAnim
{
    public required string Name { get; init; }
    public required PartAnimKind Kind { get; init; }
    public required Vector3 Pivot { get; init; }
    /// <summary>The unit direction the part's own motion turns about (or moves along, for drift).</summary>
    public Vector3 Axis { get; init; } = Vector3.UnitY;
    /// <summary>Spin: radians/s.</summary>
    public float Rate { get; init; }
    /// <summary>Swing: the angle each way. Pulse: the scale amplitude. Drift: the distance each way.</summary>
    public float Amplitude { get; init; }
    /// <summary>Swing: seconds per cycle. Orbit: seconds per orbit. Drift: seconds per bob.</summary>
    public float Period { get; init; } = 1f;
    public float Phase { get; init; }
    /// <summary>Orbit: the point the part circles, model-local.</summary>
    public Vector3 Centre { get; init; }
    /// <summary>Orbit: where the part sits at phase 0, relative to Centre.</summary>
    public Vector3 Offset { get; init; }
    /// <summary>
    /// Aiming turret (<see cref="PartAnimKind.AimYaw"/> / <see cref="PartAnimKind.AimPitch"/>):
    /// which way is "straight ahead" before it has moved. Unused for other kinds.
    /// </summary>
    public Vector3 Forward { get; init; } = -Vector3.UnitZ;
    /// <summary>Aiming turret: the travel limits in radians; ±infinity is free traverse.</summary>
    public float Min { get; init; } = float.NegativeInfinity;
    public float Max { get; init; } = float.PositiveInfinity;

    /// <summary>The animation this part's motion rides on, if any.</summary>
    public PartAnim Parent { get; set; }

    /// <summary>Whether this part is an aiming yaw or pitch joint.</summary>
    public bool IsAim => Kind is PartAnimKind.AimYaw or PartAnimKind.AimPitch;

    /// <summary>The offset that turns this part through <paramref name="angle"/> radians about its
    /// own axis, with the pivot fixed.</summary>
    public Matrix4x4 Turn(float angle) => AboutPivot(Matrix4x4.CreateFromAxisAngle(Axis, angle));

    /// <summary>The angle about <paramref name="axis"/> that turns <paramref name="forward"/> toward
    /// <paramref name="target"/> as seen from <paramref name="pivot"/>, clamped to the travel limits.</summary>
    public float AimAngle(Vector3 target, Vector3 pivot, Vector3 axis, Vector3 forward)
    {
        Vector3 toTarget = target - pivot;
        Vector3 side = Vector3.Cross(axis, forward);
        // Only the components across the axis count: the atan2 of the side and forward parts gives
        // a signed angle in [-π, π], positive toward axis × forward. Math.Clamp throws when Min
        // exceeds Max, so limits must keep Min ≤ Max; the default infinities leave the angle
        // unchanged.
        return Math.Clamp(MathF.Atan2(Vector3.Dot(toTarget, side), Vector3.Dot(toTarget, forward)), Min, Max);
    }

    /// <summary>The same animation expressed through <paramref name="m"/>: the pivot (and the orbit
    /// centre) map by <paramref name="m"/>, the directions by its linear part, and a drift distance
    /// is scaled by <paramref name="metres"/>.</summary>
    public PartAnim Transformed(Matrix4x4 m, Dictionary<PartAnim, PartAnim> done = null, float metres = 1f)
    {
        // Near-zero vectors are passed through unnormalized, because normalizing zero gives NaN.
        Vector3 Unit(Vector3 v) => v.LengthSquared() > 1e-12f ? Vector3.Normalize(v) : v;
        done ??= new Dictionary<PartAnim, PartAnim>(ReferenceEqualityComparer.Instance);
        if (done.TryGetValue(this, out PartAnim cached)) return cached; // chain shared by siblings is one chain
        PartAnim copy = new()
        {
            Name = Name, Kind = Kind,
            Pivot = Vector3.Transform(Pivot, m),
            Axis = Unit(Vector3.TransformNormal(Axis, m)),
            Rate = Rate,
            // A drift amplitude is a distance, so it follows the change of units.
            Amplitude = Kind == PartAnimKind.Drift ? Amplitude * metres : Amplitude,
            Period = Period, Phase = Phase,
            Centre = Vector3.Transform(Centre, m),
            Offset = Vector3.TransformNormal(Offset, m),
            Forward = Unit(Vector3.TransformNormal(Forward, m)),
            Min = Min, Max = Max
        };
        // Registered before the parent is copied, so a parent shared by several parts maps to one
        // copy, and a Parent chain that loops back returns the copy in progress instead of
        // recursing.
        done[this] = copy;
        copy.Parent = Parent is { } p ? p.Transformed(m, done, metres) : null;
        return copy;
    }

    public Matrix4x4 Local(double t)
    {
        switch (Kind)
        {
            // Aim poses are resolved from a target elsewhere; on their own they do not move.
            case PartAnimKind.AimYaw:
            case PartAnimKind.AimPitch:
                return Matrix4x4.Identity;
            case PartAnimKind.Spin:
                // Wrapping into [-π, π] before the float cast keeps precision at long run times.
                // For example, at t = 1e6 s a float angle could not hold fractions of a radian.
                return AboutPivot(Matrix4x4.CreateFromAxisAngle(Axis, (float)Math.IEEERemainder(Rate * t, 2 * Math.PI)));
            case PartAnimKind.Swing:
            case PartAnimKind.SwayChain:
                return AboutPivot(Matrix4x4.CreateFromAxisAngle(Axis, Amplitude * Wave(t)));
            case PartAnimKind.Orbit:
            {
                // Periods at or below zero are treated as 0.001 s, so a zero period spins 1000
                // times a second rather than dividing by zero.
                float theta = (float)Math.IEEERemainder(2 * Math.PI * t / Math.Max(Period, 0.001) + Phase, 2 * Math.PI);
                // Move the part from its pivot to its offset, turn about the axis, then place it at the centre.
                return Matrix4x4.CreateTranslation(Offset - Pivot)
                     * Matrix4x4.CreateFromAxisAngle(Axis, theta)
                     * Matrix4x4.CreateTranslation(Centre);
            }
            case PartAnimKind.Drift:
                // Drift moves the part along its axis and ignores the pivot.
                return Matrix4x4.CreateTranslation(Axis * (Amplitude * Wave(t)));
            case PartAnimKind.PulseScale:
            default:
                // Any unlisted kind also lands here. An amount of 0.05 scales the part between
                // 0.95 and 1.05 about its pivot.
                return Matrix4x4.CreateScale(1f + Amplitude * Wave(t), Pivot);
        }
    }

    public Matrix4x4 Evaluate(double t)
    {
        // System.Numerics multiplies row vectors as v * M, so the left matrix acts first: the
        // part's own motion, then each ancestor's in turn outward.
        Matrix4x4 local = Local(t);
        // The chain is part of the motion: a child turning on its own axis also follows
        // its parent's motion.
        for (PartAnim p = Parent; p is not null; p = p.Parent) local *= p.Local(t);
        return local;
    }

    private float Wave(double t)
        => (float)Math.Sin(Math.IEEERemainder(2 * Math.PI * t / Math.Max(Period, 0.001) + Phase, 2 * Math.PI));

    /// <summary>Applies <paramref name="rotation"/> with the pivot held fixed.</summary>
    private Matrix4x4 AboutPivot(Matrix4x4 rotation)
        => Matrix4x4.CreateTranslation(-Pivot) * rotation * Matrix4x4.CreateTranslation(Pivot);

    /// <summary>
    /// Reads a node's glTF extras: either a flat block whose <c>anim</c> is the type name, or
    /// {"anim": {"type": "spin"|"swing"|"sway_chain"|"pulse_scale"|"aim_yaw"|"aim_pitch",
    /// "axis"?, "dps", "amplitude"|"amount", "period", "phase", "forward"?, "min"?, "max"?}}.
    /// </summary>
    public static PartAnim FromExtras(string name, JsonNode extras, Matrix4x4 world, bool flatPhaseInRadians = false, Vector3 parentOrigin = default)
    {
        // The flat form, where "anim" is a type-name string, is checked first. The nested form
        // below needs "anim" to be an object.
        if (extras is JsonObject flat && flat["anim"] is JsonValue flatType
            && flatType.TryGetValue<string>(out string flatT))
            return FromFlatExtras(name, flat, flatT, world, flatPhaseInRadians, parentOrigin);
        if (extras is not JsonObject root || root["anim"] is not JsonObject anim) return null;
        PartAnimKind? kind = anim["type"]?.ToString() switch
        {
            "spin" => PartAnimKind.Spin,
            "swing" => PartAnimKind.Swing,
            "sway_chain" => PartAnimKind.SwayChain,
            "pulse_scale" => PartAnimKind.PulseScale,
            "aim_yaw" => PartAnimKind.AimYaw,
            "aim_pitch" => PartAnimKind.AimPitch,
            _ => null
        };
        if (kind is null) return null;
        // Missing or non-numeric entries take the fallback.
        float Num(string key, float fallback) => (anim[key] as JsonValue)?.TryGetValue<double>(out double d) == true ? (float)d : fallback;
        Vector3 Dir(string key, Vector3 fallback)
        {
            // The array must have exactly three entries; otherwise the fallback is used.
            Vector3 v = anim[key] is JsonArray a && a.Count == 3
                ? new Vector3((float)a[0].GetValue<double>(), (float)a[1].GetValue<double>(), (float)a[2].GetValue<double>())
                : fallback;
            v = Vector3.TransformNormal(v, world);
            // If the world transform collapses the direction, the untransformed fallback is
            // returned.
            return v.LengthSquared() > 1e-12f ? Vector3.Normalize(v) : fallback;
        }
        // The pulse amount is a unitless scale, while the other angles are authored in degrees.
        // Infinite limits stay infinite after the conversion.
        return new PartAnim
        {
            Name = name,
            Kind = kind.Value,
            Pivot = world.Translation,
            Axis = Dir("axis", Vector3.UnitY),
            Rate = Num("dps", 0f) * (float)(Math.PI / 180), // authored degrees; engine runs rad/s
            Amplitude = kind == PartAnimKind.PulseScale ? Num("amount", 0.05f) : Num("amplitude", 0f) * (float)(Math.PI / 180),
            Period = Num("period", 1f),
            Phase = Num("phase", 0f),
            Forward = Dir("forward", -Vector3.UnitZ),
            Min = Num("min", float.NegativeInfinity) * (float)(Math.PI / 180),
            Max = Num("max", float.PositiveInfinity) * (float)(Math.PI / 180)
        };
    }

    private static PartAnim FromFlatExtras(string name, JsonObject o, string type, Matrix4x4 world, bool phaseInRadians, Vector3 parentOrigin)
    {
        // Parts marked as one-shot carry no looping animation.
        if (o["one_shot"] is JsonValue os && os.TryGetValue<bool>(out bool once) && once) return null;
        PartAnimKind? kind = type switch
        {
            "spin" => PartAnimKind.Spin,
            "swing" => PartAnimKind.Swing,
            "sway_chain" => PartAnimKind.SwayChain,
            "pulse_scale" => PartAnimKind.PulseScale,
            "orbit" => PartAnimKind.Orbit,
            "drift" => PartAnimKind.Drift,
            _ => null
        };
        if (kind is null) return null;
        Vector3 axis;
        // Only "x" and "z" are recognized. Anything else, including no entry, means Y.
        switch (o["axis"]?.ToString())
        {
            case "x": axis = Vector3.UnitX; break;
            case "z": axis = Vector3.UnitZ; break;
            default: axis = Vector3.UnitY; break;
        }
        axis = Vector3.TransformNormal(axis, world);
        axis = axis.LengthSquared() > 1e-12f ? Vector3.Normalize(axis) : Vector3.UnitY;
        // For orbit and drift, the parent's origin becomes the orbit centre.
        if (kind is PartAnimKind.Orbit or PartAnimKind.Drift)
            return FieldHeld(name, kind.Value, world.Translation, axis, parentOrigin, Num);
        // "rpm" wins over "dps" when present. One rpm is 2π/60, about 0.105 rad/s. A phase given
        // as a fraction is scaled to radians, so 0.25 becomes π/2.
        return new PartAnim
        {
            Name = name,
            Kind = kind.Value,
            Pivot = world.Translation,
            Axis = axis,
            Rate = (o["rpm"] is not null ? Num("rpm", 0f) * 2f * (float)Math.PI / 60f : Num("dps", 0f) * (float)(Math.PI / 180)),
            Amplitude = kind == PartAnimKind.PulseScale ? Num("amount", 0.05f) : Num("deg", 0f) * (float)(Math.PI / 180),
            Period = Num("period", 1f),
            Phase = phaseInRadians ? Num("phase", 0f) : Num("phase", 0f) * 2f * (float)Math.PI
        };

        float Num(string key, float fallback) => (o[key] as JsonValue)?.TryGetValue<double>(out double d) == true ? (float)d : fallback;
    }

    private static PartAnim FieldHeld(string name, PartAnimKind kind, Vector3 pivot, Vector3 axis, Vector3 centre, Func<string, float, float> num)
    {
        // Orbit and drift phases are written as fractions of one turn.
        float phase = num("phase", 0f) * 2f * (float)Math.PI;
        // Drift defaults to a 0.5 distance each way over an 8 s period.
        if (kind == PartAnimKind.Drift)
            return new PartAnim
            {
                Name = name, Kind = kind,
                Pivot = pivot, Axis = axis,
                Amplitude = num("amp", 0.5f), Period = num("period", 8f), Phase = phase
            };
        Vector3 rim = pivot - centre;
        float height = Vector3.Dot(rim, axis);
        Vector3 broad = rim - axis * height;
        // The pivot is split into a height along the axis and an in-plane part. With centre at the
        // origin, axis Y and pivot (3, 2, 4), the height is 2 and the radius is 5. Offset then
        // comes back to (3, 2, 4), so phase 0 starts where the part was authored unless "radius"
        // overrides it.
        float radius = num("radius", broad.Length());
        Vector3 seed;
        if (broad.LengthSquared() > 1e-8f)
            seed = Vector3.Normalize(broad);
        else
        {
            // A pivot on the axis gives no in-plane direction, so X with its axis component
            // removed is used instead. Z is the fallback when the axis lies along X.
            seed = Vector3.UnitX - axis * Vector3.Dot(Vector3.UnitX, axis);
            if (seed.LengthSquared() < 1e-6f)
                seed = Vector3.UnitZ - axis * Vector3.Dot(Vector3.UnitZ, axis);
            seed = Vector3.Normalize(seed);
        }
        return new PartAnim
        {
            Name = name, Kind = kind,
            Pivot = pivot, Axis = axis,
            Period = num("period", 20f),
            Phase = phase,
            Centre = centre,
            Offset = seed * radius + axis * height
        };
    }

    /// <summary>
    /// Whether a model's flat phases are written in radians rather than as fractions of a
    /// turn: true when any flat animation other than an orbit or drift carries a phase
    /// larger in magnitude than <see cref="FractionPhaseLimit"/>.
    /// </summary>
    public static bool FlatPhasesInRadians(IEnumerable<JsonNode> extras)
    {
        foreach (JsonNode e in extras)
        {
            // Orbit and drift are skipped because their phases are always read as fractions.
            if (e is JsonObject o && o["anim"] is JsonValue av && av.TryGetValue<string>(out string t)
                && t is not ("orbit" or "drift")
                && o["phase"] is JsonValue pv && pv.TryGetValue<double>(out double v)
                // Past the limit the number cannot be a turn fraction, so it carries radians.
                && Math.Abs(v) > FractionPhaseLimit)
                return true;
        }
        return false;
    }
    /// <summary>The largest phase magnitude still read as a fraction of a turn.</summary>
    public const double FractionPhaseLimit = 1.1;
}
