namespace So.Sim.World;

/// <summary>
/// What a system's weather does to whatever is out in it: a push in AU/s² by extent, shield drain, probe regen, laser
/// strength, detection clutter, and a dead jump - folded straight from the system's fields.
/// A ship's remembered resistances soften those numbers through the `...For` helpers.
/// </summary>
public struct FieldEffect
{
    /// <summary>The field's pull or push on a free body, accel in AU/s² (gravity toward the core, currents along the jet).</summary>
    public Vec2 Accel;

    /// <summary>Extra drag added to a free body's own.</summary>
    public double Drag;

    /// <summary>A ship's shield loss rate here, before its resistances.</summary>
    public double ShieldDps;

    /// <summary>Probe `eff`-delta/s - regen in nebulae and outside the lane, degradation in the core.</summary>
    public double Regen;

    /// <summary>Laser damage multiplier.</summary>
    public double Lasers;

    /// <summary>No jumping in or out here.</summary>
    public bool NoJump;

    /// <summary>Misjump roll.</summary>
    public double Misjump;

    /// <summary>Detection clutter, 0..1 - nebula and debris make contacts stale.</summary>
    public double Clutter;

    /// <summary>Time beat factor - 1 at rest.</summary>
    public double TimeRate;

    /// <summary>What lies at this patch.</summary>
    public FieldZone Zone;

    /// <summary>Which field shapes the patch - null off one.</summary>
    public SpaceField? Field;

    /// <summary>Probe hull loss and energy drain, per second, radiation weather.</summary>
    public double RadDps;

    /// <summary>How much of <see cref="RadDps"/> is the gas cloud, that field alone.</summary>
    public double GasRadDps;

    /// <summary>A star's glow, shields and probes alike - a ship's shield memory trims it by its own radiation resist.</summary>
    public double GlowDps;

    /// <summary>A spin hole's drain, shields and probes alike - the ship's own drain resist slows it, a probe pays all of it.</summary>
    public double DrainDps;

    /// <summary>The push part of the accel, AU/s² - a ship's push resist trims it.</summary>
    public Vec2 Push;

    /// <summary>Chance a burn detour lands mid-field.</summary>
    public double Lensing;

    /// <summary>Optical scintillation, 0..1.</summary>
    public double Ink;

    /// <summary>Sensor storm, 0..1.</summary>
    public double Storm;

    /// <summary>Shield drain, per second - the duststorm field.</summary>
    public double DustDps;

    /// <summary>Drag added to comets specifically.</summary>
    public double CometDrag;

    /// <summary>Lane-wall drag added to free bodies.</summary>
    public double LaneDrag;

    /// <summary>The laser field's edge radiation, per second.</summary>
    public double BeamEdgeRad;

    /// <summary>A field current's part of the accel, AU/s² - scaled by a ship's gravity and current memories.</summary>
    public Vec2 Current;

    /// <summary>The nebula's share of the clutter, 0..1.</summary>
    public double NebulaClutter;

    /// <summary>The clutter that isn't the nebula's, 0..1.</summary>
    public double OtherClutter;

    /// <summary>Corrosion of a ship's walls, per second.</summary>
    public double CorrodeDps;

    /// <summary>Thermal hull burn, per second, at a hot star's doorstep.</summary>
    public double HeatDps;

    /// <summary>No field in force - no push, no drag, every multiplier at rest.</summary>
    public static FieldEffect Calm => new() { Regen = 1, Lasers = 1, TimeRate = 1 };

    /// <summary>A ship's shield rate here with its memories in force - glow, drain and dust each trimmed by their resist.</summary>
    public readonly double ShieldDpsFor(HazardResist r) => r.IsNone
        ? ShieldDps
        : (Math.Max(0, ShieldDps - (GlowDps * (1 - r.Radiation)) - (DrainDps * (1 - r.Drain)) - (DustDps * (1 - r.Dust))) * r.Shield);

    /// <summary>A ship's radiation damage here with its memories in force - the laser field's edge remembers its sweep too.</summary>
    public readonly double RadDpsFor(HazardResist r) => r.IsNone ? RadDps : ((RadDps - (BeamEdgeRad * (1 - r.BeamEdge))) * r.Radiation);

    /// <summary>A probe's radiation loss, under its own remembered cap.</summary>
    public readonly double GasRadDpsFor(HazardResist r) => Math.Min(RadDpsFor(r), r.IsNone ? GasRadDps : GasRadDps * r.Radiation);

    /// <summary>A ship's wall corrosion here, under its own remembered resistance.</summary>
    public readonly double CorrodeDpsFor(HazardResist r) => r.IsNone ? CorrodeDps : CorrodeDps * r.Corrosion;

    /// <summary>A ship's burn damage here, under its own remembered resistance.</summary>
    public readonly double HeatDpsFor(HazardResist r) => r.IsNone ? HeatDps : HeatDps * r.Heat;

    /// <summary>A ship's accel here with its memories in force - push trimmed, the current scaled by gravity and current gain.</summary>
    public readonly Vec2 AccelFor(HazardResist r) => r.IsNone ? Accel : (Accel - (Push * (1 - r.Push))) + (Current * ((r.Gravity * r.CurrentGain) - 1));

    /// <summary>A ship's drag here with its memories in force - comet drag and lane drag each trimmed, then all of it scaled.</summary>
    public readonly double DragFor(HazardResist r) => r.IsNone ? Drag
        : (r.LaneDrag == 1 && r.AllDrag == 1) ? Drag - (CometDrag * (1 - (r.Drag * r.LaneDrag)))
        : (Drag - (CometDrag * (1 - (r.Drag * r.LaneDrag))) - (LaneDrag * (1 - r.LaneDrag))) * r.AllDrag;

    /// <summary>Detection with nebula and debris-field clutter - the sensor truth in force at this patch.</summary>
    public readonly double DetectionFactor => 1 - (0.6 * Math.Clamp(Clutter, 0, 1));

    /// <summary>Detection with clutter knowledge in force - nebula named one way, the rest named the other (0.6 over).</summary>
    public readonly double DetectionFactorFor(HazardResist r) => r.IsNone ? DetectionFactor
        : 1 - (0.6 * Math.Clamp(((r.NebulaClutter is 1 ? Clutter : Math.Max(OtherClutter, NebulaClutter * r.NebulaClutter)) * r.Clutter), 0, 1));
}
