namespace So.Sim.World;

/// <summary>
/// An analysed medium's RESIST factors on your exposure to each
/// mechanism. 1 is neutral; below 1 is your edge; above 1 is trouble;
/// 0 is total immunity. The fixed neutral None exists so a medium
/// without a gift stays the magic it was.
/// </summary>
public readonly record struct HazardResist(double Radiation, double Push, double Drain)
{
    // What you can see coming into a pocket: ForecastTicks only
    // lengthens the base horizon (§4.2 D4).
    public const long BaseForecastTicks = 54000;
    /// <summary>
    /// The extra factors default to 1, so any that an init leaves out stay neutral.
    /// </summary>
    public double Shield { get; init; } = 1.0;
    public double Dust { get; init; } = 1.0;
    public double Heat { get; init; } = 1.0;
    public double Tidal { get; init; } = 1.0;
    public double Drag { get; init; } = 1.0;
    public double Clutter { get; init; } = 1.0;
    public double Misjump { get; init; } = 1.0;
    public double Gravity { get; init; } = 1.0;
    public double CurrentGain { get; init; } = 1.0;
    public double DiskHeat { get; init; } = 1.0;
    public double NebulaClutter { get; init; } = 1.0;
    public double Corrosion { get; init; } = 1.0;
    public bool CorrosionClock { get; init; }                  // Reckoning 1.2, else in label
    public double BeamEdge { get; init; } = 1.0;   // Edge Runner's Hoagland kit, Kepler chart 8b §5
    public double LaneDrag { get; init; } = 1.0;   // Highway Stocked, chart 8c: what we walk is ours
    public double AllDrag { get; init; } = 1.0;    // Cruiser, chart 8c E7: a faster boat through any medium
    public double TidalReach { get; init; } = 1.0; // Bellbound, chart 8c E10: the measured reach past the rim
    public long ForecastTicks { get; init; }                   // Scout's Tell, frontier chart §4.2 D4
    public bool DosePath { get; init; }            // the reading shows MATH, chart 8 §5 N7
    /// <summary>
    /// This uses record equality over every field, so a value with all factors at 1 is still not
    /// None if it has ForecastTicks or either flag set.
    /// </summary>
    public bool IsNone
        => this == None;
    /// <summary>Two mediums in one pocket: a system seeded buffeted
    /// AND chilled carries both factors. Neutral is 1, so every gift
    /// composes by product and stays absent-tolerant.</summary>
    public HazardResist Times(HazardResist o)
    {
        // Multiplying by 1 is exact, so these shortcuts return what the full product would.
        if (o.IsNone) return this;
        if (IsNone) return o;
        // Factors compose by product, so a 0 (immunity) on either side stays 0. For example, Drag
        // 0.8 × 0.5 gives 0.4. Ticks add and flags OR.
        return new HazardResist(Radiation * o.Radiation, Push * o.Push, Drain * o.Drain)
        {
            Shield = Shield * o.Shield, Dust = Dust * o.Dust, Heat = Heat * o.Heat,
            Tidal = Tidal * o.Tidal, Drag = Drag * o.Drag, Clutter = Clutter * o.Clutter,
            Misjump = Misjump * o.Misjump,
            Gravity = Gravity * o.Gravity, CurrentGain = CurrentGain * o.CurrentGain,
            BeamEdge = BeamEdge * o.BeamEdge,
            LaneDrag = LaneDrag * o.LaneDrag,
            AllDrag = AllDrag * o.AllDrag, TidalReach = TidalReach * o.TidalReach,
            DiskHeat = DiskHeat * o.DiskHeat, NebulaClutter = NebulaClutter * o.NebulaClutter,
            Corrosion = Corrosion * o.Corrosion,
            ForecastTicks = ForecastTicks + o.ForecastTicks, DosePath = DosePath || o.DosePath,
            CorrosionClock = CorrosionClock || o.CorrosionClock,
        };
    }
    /// <summary>
    /// For example, a ForecastTicks of 6000 gives a horizon of 60000.
    /// </summary>
    public long ForecastHorizon => BaseForecastTicks + ForecastTicks;
    /// <summary>
    /// Every factor is 1, ForecastTicks is 0 and both flags are false.
    /// </summary>
    public static HazardResist None { get; } = new(1.0, 1.0, 1.0);
}
