namespace So.Sim.Fitting;

// Universal counters: named kinds a hazard can name, matched to modules.
public enum CounterKind : byte {
    /// <summary>
    /// Plain sequential values, not flags, so each value names exactly one counter.
    /// </summary>
    RadiationShielding,
    FieldHardening,
    InertialCompensator,
    SensorFilter,
    StormBaffle,
    HeatSink,
    JumpStabilizer,
    ArmourCoating,
}
